/*
 * Exposes one method that asks the UI manager to open the research screen.
 */
using UnityEngine;

public class SimpleResearchSetup : MonoBehaviour
{
    public void OnResearch()
    {
        UIManager.instance.OpenResearch();
    }
}
