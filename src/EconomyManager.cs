using UnityEngine;

/// <summary>
/// Holder of the economy objects; OnStartUp hides it while the main menu is shown.
/// </summary>
public class EconomyManager : MonoBehaviour
{
    public static EconomyManager Instance { get; private set; }

    void Awake()
    {
        Instance = this;
    }
}
