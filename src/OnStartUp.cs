/*
 * Loads the MainMenu level at startup, deactivates the economy manager's object, then removes this
 * component after about 100 ms.
 */
using System;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UIElements;

public class OnStartUp : MonoBehaviour
{
    private async void Start()
    {
        LevelManager.instance.LoadLevel("MainMenu");
        EconomyManager.Instance.gameObject.SetActive(false);
        await Task.Delay(100);
        Destroy(this);
    }
}
