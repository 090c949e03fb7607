/*
 * Keeps the player's input binding overrides and camera sensitivity in two binary files: a default
 * one written at every start and a custom one holding the player's changes. Start writes the
 * default snapshot, then loads the custom file if it exists. Loading fills loadedOverrides inside
 * FileManager's read callback and sets applyPending, and the next Update applies the entries to
 * PlayerInput's actions. Rebinding and sensitivity changes rewrite the custom file, and
 * ResetToDefault deletes it and reloads the default. Both files share one layout: a ushort entry
 * count, camera X and Y as floats, then per entry the action name, the binding part as an int and
 * the override path.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Utilities;

public class ControlManager : MonoBehaviour
{
    /// <summary>
    /// Set by the first Awake; any later copy removes itself, so this keeps pointing at the first
    /// instance.
    /// </summary>
    public static ControlManager instance;

    [SerializeField] private InputSettings inputSettings;
    [SerializeField] private PlayerInput playerInput;

    /// <summary>
    /// Rewritten at every start from the bindings as they are at that moment, and read back only by
    /// ResetToDefault.
    /// </summary>
    [SerializeField] private FileManager defaultMapping = new FileManager();
    [SerializeField] private FileManager customMapping = new FileManager();

    public InputSettings Settings => inputSettings;
    public PlayerInput PlayerInput => playerInput;

    /// <summary>
    /// Set at the end of the load callback, which FileManager runs inside Task.Run, and cleared by
    /// Update, so the override calls happen in Update rather than in that callback.
    /// </summary>
    private bool applyPending = false;
    /// <summary>
    /// Holds the entries from the latest load and is replaced wholesale on each load; entries with
    /// an empty action name or path are never added.
    /// </summary>
    private List<(string actionName, BindingPart part, string overridePath)> loadedOverrides
    = new List<(string, BindingPart, string)>();


    private void Awake()
    {
        if (instance == null)
            instance = this;
        else
        {
            Debug.LogError("ControlManager darf nur einmal existieren.");
            // Only this component is destroyed, not its GameObject.
            Destroy(this);
        }
    }

    private void Start()
    {
        // The snapshot is taken before the custom file is loaded, so it records the bindings and
        // sensitivity as they are before saved changes apply.
        SaveDefaultMapping();
        if (!customMapping.Exists) return;

        LoadMapping(customMapping);
    }

    private void Update()
    {

        if(applyPending)
        {
            // Cleared before applying, so each load is applied once.
            applyPending = false;
            ApplyLoadedOverrides();
        }
    }

    /// <summary>
    /// Fire-and-forget; Start does not wait for the write, so the file may still be in progress
    /// when LoadMapping begins; what it writes is taken before the await.
    /// </summary>
    private async void SaveDefaultMapping()
    {
        if (defaultMapping.Exists)
            defaultMapping.Delete();

        // The snapshot and both sensitivities are read here, before the await, so the file
        // reflects the state at the time of this call.
        var overrides = BuildOverrideSnapshot();
        float camX = inputSettings.CameraSensX, camY = inputSettings.CameraSensY;

        await defaultMapping.SaveAsync(writer =>
        {
            // The count is cast to ushort, and LoadMapping reads the fields in exactly this order.
            writer.Write((ushort)overrides.Count);
            writer.Write(camX);
            writer.Write(camY);
            foreach (var (actionName, part, overridePath) in overrides)
            {
                writer.Write(actionName);
                writer.Write((int)part);
                // An empty path marks a binding without an override; LoadMapping skips such
                // entries.
                writer.Write(overridePath ?? "");
            }
        });
    }

    private async void LoadMapping(FileManager manager)
    {
        // Cleared first so that Update does not apply a list this load is about to replace.
        applyPending = false;
        await manager.LoadAsync(reader =>
        {
            ushort count = reader.ReadUInt16();
            float camX = reader.ReadSingle();
            float camY = reader.ReadSingle();
            // Sensitivity takes effect at once during the read, while the bindings wait for
            // Update.
            inputSettings.SetSensitivity(camX, camY);

            loadedOverrides.Clear();
            for (int i = 0; i < count; i++)
            {
                string actionName = reader.ReadString();
                BindingPart part = (BindingPart)reader.ReadInt32();   // <-- Int lesen
                string overridePath = reader.ReadString();

                // For example, an entry saved with path "" is dropped here, so its binding keeps
                // the asset's value once ApplyLoadedOverrides clears all overrides.
                if (string.IsNullOrEmpty(actionName) || string.IsNullOrEmpty(overridePath))
                    continue;

                loadedOverrides.Add((actionName, part, overridePath));
            }
            applyPending = true;
        });
    }

    private void ApplyLoadedOverrides()
    {
        // All overrides are removed first, so any binding not listed in the file falls back to the
        // binding defined in the actions asset.
        playerInput.actions.RemoveAllBindingOverrides();

        foreach (var (actionName, part, savedPath) in loadedOverrides)
        {
            if (string.IsNullOrEmpty(savedPath))
                continue;

            var action = playerInput.actions.FindAction(actionName, throwIfNotFound: false);
            if (action == null)
                continue;

            // Actions or parts that no longer resolve are skipped without stopping the remaining
            // entries.
            int bindingIndex = GetBindingIndex(action, part);
            if (bindingIndex < 0 || bindingIndex >= action.bindings.Count)
                continue;

            action.ApplyBindingOverride(bindingIndex, savedPath);
        }

        Debug.Log("Input overrides applied from file.");
    }

    public async void SaveCustomMapping()
    {
        // Unlike SaveDefaultMapping, the sensitivities are read inside the write callback, so they
        // are the values at write time.
        var overrides = BuildOverrideSnapshot();

        await customMapping.SaveAsync(writer =>
        {
            writer.Write((ushort)overrides.Count);
            writer.Write(inputSettings.CameraSensX);
            writer.Write(inputSettings.CameraSensY);
            foreach (var (actionName, part, overridePath) in overrides)
            {
                writer.Write(actionName);
                writer.Write((int)part);
                writer.Write(overridePath ?? "");
            }
        });
    }

    public void ResetToDefault()
    {
        // With the custom file gone, the next start loads no custom mapping.
        if (customMapping.Exists)
            customMapping.Delete();

        if (!defaultMapping.Exists)
        {
            Debug.LogWarning("Default mapping does not exist.");
            // With no default file there is nothing to load, so overrides are just cleared and the
            // sensitivity stays unchanged.
            playerInput.actions.RemoveAllBindingOverrides();
            return;
        }

        // The load runs asynchronously, so the bindings change on a later Update, after this log
        // line.
        LoadMapping(defaultMapping);
        Debug.Log("Bindings reset to default.");
    }

    public void RebindAction(string actionName, string compositePart, System.Action onComplete = null)
    {
        if (playerInput == null || playerInput.actions == null)
        {
            Debug.LogError("PlayerInput oder Actions fehlen.");
            return;
        }

        var action = playerInput.actions.FindAction(actionName, false);
        if (action == null)
        {
            Debug.LogWarning($"Action '{actionName}' nicht gefunden im PlayerInput.");
            return;
        }
        // A null or empty compositePart selects the first binding that is not part of a composite;
        // otherwise the composite part whose name equals compositePart exactly.
        int index;

        if (string.IsNullOrEmpty(compositePart))
            index = FindBindingIndex(action);
        else
            index = FindCompositeBindingIndex(action, compositePart);

        if (index == -1)
        {
            Debug.LogWarning($"Binding für '{compositePart ?? "default"}' in '{actionName}' nicht gefunden.");
            return;
        }

        // The action stays disabled during the interactive rebind and is re-enabled on completion
        // only if it was enabled before.
        bool wasEnabled = action.enabled;
        if (wasEnabled) action.Disable();


        // The operation targets the chosen binding index, so the result becomes an override on
        // that binding.
        var rebind = action.PerformInteractiveRebinding(index)
            .WithTargetBinding(index)
            .OnComplete(op =>
            {
                op.Dispose();
                if (wasEnabled) action.Enable();   // nur aktivieren, wenn es vorher an war
                // Each completed rebind rewrites the whole custom file from a fresh snapshot.
                SaveCustomMapping();
                onComplete?.Invoke();
            });

        rebind.Start();
    }

    public void SetMouseSensitivity(float camX, float camY)
    {
        inputSettings.SetSensitivity(camX, camY);
        // This saves the whole custom file, binding overrides included, not just the sensitivity.
        SaveCustomMapping();
    }



    /// <summary>
    /// Maps a saved BindingPart to an index: None gives the first binding that is not part of a
    /// composite; any other member matches a composite part whose name equals the member name in
    /// lower case; -1 if nothing matches.
    /// </summary>
    private int GetBindingIndex(InputAction action, BindingPart part)
    {
        string partName = part == BindingPart.None ? null : part.ToString().ToLower();

        for (int i = 0; i < action.bindings.Count; i++)
        {
            var b = action.bindings[i];
            if (part == BindingPart.None && !b.isPartOfComposite) return i;
            if (part != BindingPart.None && b.isPartOfComposite && b.name == partName) return i;
        }
        return -1;
    }

    private int FindBindingIndex(InputAction action)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            if (!action.bindings[i].isPartOfComposite)
                return i;
        }
        return -1;
    }

    private int FindCompositeBindingIndex(InputAction action, string partName)
    {
        for (int i = 0; i < action.bindings.Count; i++)
        {
            if (action.bindings[i].isPartOfComposite && action.bindings[i].name == partName)
                return i;
        }
        return -1;
    }

    /// <summary>
    /// Builds one entry per inputSettings.buttonBindings item whose action and binding resolve,
    /// with the binding's current override path or "" if it has none. Unresolved items are skipped,
    /// and items whose bindings throw are skipped with a log.
    /// </summary>
    private List<(string actionName, BindingPart part, string overridePath)> BuildOverrideSnapshot()
    {
        var list = new List<(string, BindingPart, string)>();

        if (playerInput == null || playerInput.actions == null)
            return list;

        for (int i = 0; i < inputSettings.buttonBindings.Count; i++)
        {
            var entry = inputSettings.buttonBindings[i];
            var action = playerInput.actions.FindAction(entry.actionName, false);
            if (action == null)
                continue;

            int bindingIndex = GetBindingIndex(action, entry.bindingPart);
            if (bindingIndex < 0)
                continue;

            try
            {
                var bindings = action.bindings;
                if (bindingIndex >= bindings.Count)
                {
                    Debug.LogWarning($"[ControlManager] BuildOverrideSnapshot: index {bindingIndex} >= bindings.Count {bindings.Count} für '{entry.actionName}'");
                    continue;
                }

                string overridePath = bindings[bindingIndex].overridePath ?? "";
                list.Add((entry.actionName, entry.bindingPart, overridePath));
            }
            catch (System.Exception ex)
            {
                Debug.LogError($"[ControlManager] BuildOverrideSnapshot: Konnte Bindings für '{entry.actionName}' nicht lesen: {ex}");
            }
        }

        return list;
    }

    private struct SavedBinding
    {
        public string actionName;
        public BindingPart part;
        public string path;
    }
}
