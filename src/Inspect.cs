/*
 * Stores a title and newline-terminated text lines, replaced by SetData or appended by AddData.
 */
using UnityEngine;

public class Inspect : MonoBehaviour
{
    public void Fullscreen()
    {
    }
    public void Windowed()
    {
    }

    string title;
    string data;
    public void SetTitle(string title)
    {
        this.title = title;
    }
    public void SetData(string data)
    {
        this.data = data + "\n";
    }
    public void AddData(string data)
    {
        // After ClearData, null concatenates as empty, so text restarts.
        this.data += data + "\n";
    }

    public void ClearData()
    {
        data = null;
    }
}
