using UnityEngine;

/// <summary>
/// Markiert ein Item als ausrüstbar in einem bestimmten Slot.
/// Ein Item sollte genau eine Wearable-Komponente haben (bzw. verwenden wir nur die erste).
/// </summary>
public class Wearable : MonoBehaviour
{
    [Header("Wearable")]
    [SerializeField] private EquipmentSlot slot;

    [Header("Container (eine Option wählen)")]
    [SerializeField] private bool providesContainer; // Rucksack? oder kein anziehbarer Container.
    [SerializeField] private ContainerDefinition containerDef;       // normal container
    [SerializeField] private ContainerProfile containerProfile;      // advanced container
    [SerializeField] private string containerIdSuffix = "";          // eindeutige Unit container ID

    public EquipmentSlot Slot => slot;
    public bool ProvidesContainer => providesContainer;
    public ContainerDefinition ContainerDef => containerDef;
    public ContainerProfile ContainerProfile => containerProfile;
    public string ContainerIdSuffix => containerIdSuffix;

    [SerializeField]
    private GridContainer runtimeContainer;
    public GridContainer RuntimeContainer => runtimeContainer;
    private void Awake()
    {
        // Wenn providesContainer = false bleibt, wird kein Container angelegt
        if (!providesContainer) return;

        // Nur einmal erstellen
        if (runtimeContainer != null) return;

        // Lege ein Child-GameObject an, das später den Container trägt
        var go = new GameObject("ItemContainer");
        go.transform.SetParent(transform, false);

        runtimeContainer = go.AddComponent<GridContainer>();

        // The id is the object name plus the serialized suffix, which keeps same-named wearables
        // apart.
        string uniqueId = "World." + name + containerIdSuffix;
        // Profile wins over definition; with neither, Initialize receives null and its own
        // handling applies.
        if (containerProfile != null)
            runtimeContainer.Initialize(containerProfile, uniqueId);
        else if (containerDef != null)
            runtimeContainer.Initialize(containerDef, uniqueId);
        else
            runtimeContainer.Initialize((ContainerDefinition)null, uniqueId); // Fallback
    }

    /// <summary>
    /// Falls du aus anderen Systemen (PlayerInventory, Kisten-Lootsystem, etc.)
    /// auf den Container zugreifen willst.
    /// </summary>
    public GridContainer GetContainer()
    {
        return runtimeContainer;
    }
}
