/*
 * Drives a panel's indicator lights from a bit-flag state: each light lists the states it answers
 * to and shows an emissive material while any of them is set, a base material otherwise. Awake
 * builds both materials for each light from its renderer's shared material, and Start then applies
 * the serialized start state. Every change goes through the State setter, which ignores equal
 * values and repaints all lights; AddFlag and RemoveFlag combine flags with the current value.
 * Trigger fires the serialized event only when the state is exactly Ready plus Powered.
 */
using UnityEngine;
using UnityEngine.Events;

public class ControlPanel : MonoBehaviour
{
    private PanelLightState currentState = PanelLightState.None;  

    [System.Serializable]
    public class LightEntry
    {
        public GameObject lightObject;
        public MeshRenderer meshRenderer;
        public PanelLightState supportedStates;

        public Material baseMaterial;
        public Material emissionMaterial;
    }

    [SerializeField] private LightEntry[] lights;

    [SerializeField]
    private UnityEvent trigger;

    [SerializeField]
    PanelLightState startState = PanelLightState.Ready | PanelLightState.Powered;

    public PanelLightState State
    {
        get => currentState;
        set
        {
            if (currentState == value)
                return;

            currentState = value;
            UpdateLights();
        }
    }

    public void AddFlag(PanelLightState flag)
    {
        // Returns only when every bit of flag is already set; a multi-bit flag with just some bits
        // set still goes through the OR.
        if ((currentState & flag) == flag)
            return;

        State = currentState | flag;
    }

    public void RemoveFlag(PanelLightState flag)
    {
        // Returns only when none of flag's bits are set; if any are, all of them get cleared.
        if ((currentState & flag) == 0)
            return;

        State = currentState & ~flag;
    }

    private void Awake()
    {
        foreach (var light in lights)
        {
            // Falls back to the renderer on the light object itself when none was assigned.
            if (light.lightObject != null && light.meshRenderer == null)
            {
                light.meshRenderer = light.lightObject.GetComponent<MeshRenderer>();
                if (light.meshRenderer == null)
                    Debug.LogWarning($"[{name}] Kein MeshRenderer bei: {light.lightObject.name}");
            }

            if (light.meshRenderer != null)
            {
                Material original = light.meshRenderer.sharedMaterial;

                if (original != null)
                {
                    // Both are copies, so switching a light never edits the shared asset other
                    // renderers may use.
                    light.baseMaterial = new Material(original);
                    light.emissionMaterial = new Material(original);
                    light.emissionMaterial.name = "Emissioned";
                    light.emissionMaterial.EnableKeyword("_EMISSION");

                    // Where the shader has _On, it is 1 on the emissive copy and 0 on the base
                    // copy.
                    if (light.emissionMaterial.HasProperty("_On"))
                        light.emissionMaterial.SetFloat("_On", 1f);

                    if (light.baseMaterial.HasProperty("_On"))
                        light.baseMaterial.SetFloat("_On", 0f);
                }
            }
        }

        UpdateLights();
    }

    private void Start()
    {
        State = startState;
    }

    private void UpdateLights()
    {
        foreach (var light in lights)
        {
            if (light.lightObject == null || light.meshRenderer == null)
                continue;

            // Any overlap counts: a light supporting Ready lights up under Ready | Powered.
            bool shouldBeActive = (light.supportedStates & currentState) != 0;

            light.meshRenderer.material = shouldBeActive
                ? light.emissionMaterial
                : light.baseMaterial;

            light.lightObject.SetActive(true);
        }
    }

    public void Trigger()
    {
        PanelLightState requiredState = PanelLightState.Ready | PanelLightState.Powered;
        // Exact equality, so Ready | Powered | InUse does not fire the event.
        if (State != requiredState)
            return;

        trigger.Invoke();
    }

    /// <summary>
    /// Context-menu shortcuts that replace the whole state rather than adding flags.
    /// </summary>
    [ContextMenu("Test: Set Ready")]
    public void Ready() => State = PanelLightState.Ready;

    [ContextMenu("Test: Set Offline")]
    public void Offline() => State = PanelLightState.Offline;

    [ContextMenu("Test: Set InUse")]
    public void InUse() => State = PanelLightState.InUse | PanelLightState.Powered;

    [ContextMenu("Test: Set Powered")]
    public void Powered() => State = PanelLightState.Powered;

    [ContextMenu("Test: Ready + Powered")]
    public void ReadyAndPowered() => State = PanelLightState.Ready | PanelLightState.Powered;
}
