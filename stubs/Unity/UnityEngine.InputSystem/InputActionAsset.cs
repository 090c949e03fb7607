// Stand-in for Unity's Input System (engine host): action assets and maps read from .inputactions JSON.
using System;
using System.Collections.Generic;
using System.Text.Json;

namespace UnityEngine.InputSystem
{
    public partial class InputActionMap
    {
        public string name;
        internal readonly List<InputAction> m_Actions = new List<InputAction>();
        public void Enable() { foreach (var a in m_Actions) a.Enable(); }
        public void Disable() { foreach (var a in m_Actions) a.Disable(); }
    }

    public partial class InputActionAsset : ScriptableObject
    {
        internal readonly List<InputActionMap> m_Maps = new List<InputActionMap>();

        internal IEnumerable<InputAction> AllActions()
        {
            foreach (var m in m_Maps) foreach (var a in m.m_Actions) yield return a;
        }

        public void Enable() { foreach (var m in m_Maps) m.Enable(); }
        public void Disable() { foreach (var m in m_Maps) m.Disable(); }

        /// <summary>Finds "Action", "Map/Action" or an action id; case-insensitive.</summary>
        public InputAction FindAction(string actionNameOrId, bool throwIfNotFound = false)
        {
            string map = null, name = actionNameOrId ?? "";
            int slash = name.IndexOf('/');
            if (slash >= 0) { map = name.Substring(0, slash); name = name.Substring(slash + 1); }
            foreach (var m in m_Maps)
            {
                if (map != null && !string.Equals(m.name, map, StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var a in m.m_Actions)
                    if (string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase) || string.Equals(a.id, name.Trim('{', '}'), StringComparison.OrdinalIgnoreCase))
                        return a;
            }
            if (throwIfNotFound) throw new ArgumentException($"No action '{actionNameOrId}' in '{this.name}'");
            return null;
        }

        /// <summary>Host-only loader of Unity's .inputactions JSON (unknown fields ignored).</summary>
        public static InputActionAsset FromJson(string json)
        {
            // Unity's loader also reads control schemes, binding groups, interactions and
            // processors, but this one keeps only names, ids, action types, binding paths and
            // composite flags. It drops any binding whose action is not found in its own map.
            using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
            var root = doc.RootElement;
            var asset = new InputActionAsset();
            asset.name = Str(root, "name");
            if (!root.TryGetProperty("maps", out var maps)) return asset;
            foreach (var jm in maps.EnumerateArray())
            {
                var map = new InputActionMap { name = Str(jm, "name") };
                asset.m_Maps.Add(map);
                if (jm.TryGetProperty("actions", out var acts))
                    foreach (var ja in acts.EnumerateArray())
                    {
                        Enum.TryParse(Str(ja, "type") ?? "Value", true, out InputActionType t);
                        map.m_Actions.Add(new InputAction { name = Str(ja, "name"), id = Str(ja, "id"), type = t, actionMap = map });
                    }
                if (!jm.TryGetProperty("bindings", out var binds)) continue;
                var lists = new Dictionary<InputAction, List<InputBinding>>();
                foreach (var jb in binds.EnumerateArray())
                {
                    var b = new InputBinding
                    {
                        name = Str(jb, "name"), path = Str(jb, "path"), action = Str(jb, "action"),
                        isComposite = Bool(jb, "isComposite"), isPartOfComposite = Bool(jb, "isPartOfComposite"),
                    };
                    string an = b.action ?? "";
                    var a = map.m_Actions.Find(x => string.Equals(x.name, an.Substring(an.LastIndexOf('/') + 1), StringComparison.OrdinalIgnoreCase));
                    if (a == null) continue;
                    if (!lists.TryGetValue(a, out var l)) lists[a] = l = new List<InputBinding>();
                    l.Add(b);
                }
                foreach (var kv in lists) kv.Key.m_Bindings = kv.Value.ToArray();
            }
            return asset;
        }

        static string Str(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        static bool Bool(JsonElement e, string p) => e.TryGetProperty(p, out var v) && v.ValueKind == JsonValueKind.True;
    }
}
