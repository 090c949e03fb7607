using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;

/// <summary>
/// Game-wide state of the persistent core scene: save path, global volume, main-menu flag,
/// player lock (interactions set it, an open menu holds it too), gravity and the scene-loaded event.
/// </summary>
public class GameManager : MonoBehaviour
{
    public static GameManager instance;

    [SerializeField] private Volume globalVolume;

    [Tooltip("Inventory that picked-up items go to.")]
    public PlayerInventory defaultInventory;

    [Tooltip("While set, the player's controls ignore new move, jump and look input; a key held from before keeps him moving.")]
    [SerializeField] private bool locked;

    // Held apart from locked, so closing a menu does not end an interaction's hold and the reverse.
    private bool menuOpen;

    /// <summary>
    /// While true, PlayerControl ignores new move, jump and look input; a key held from before keeps
    /// the player moving. Set by timed interactions; also true while a menu is open (UIManager.OnMenuStateChanged).
    /// </summary>
    public bool Locked { get => locked || menuOpen; set => locked = value; }

    [Tooltip("Vertical acceleration, negative = down.")]
    public float gravity = -9.81f;

    [Tooltip("Fired by LevelManager when a level and its SubScenes are ready.")]
    public UnityEvent SceneLoaded = new UnityEvent();

    private bool mainMenu;

    /// <summary>Root folder of all save files (FileManager resolves under it).</summary>
    public string persistentPath => Application.persistentDataPath;

    void Awake()
    {
        if (instance != null && instance != this)
        {
            Debug.LogError("GameManager darf nur einmal existieren.");
            Destroy(this);
        }
        else
            instance = this;
    }

    void Start()
    {
        UIManager.instance.OnMenuStateChanged += open => menuOpen = open;
    }

    public Volume GetGlobalVolume() => globalVolume;

    public void SetMainMenu(bool value) => mainMenu = value;
    public bool IsMainMenu() => mainMenu;
}
