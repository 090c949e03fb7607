// Stand-in for Unity's UI Toolkit (engine host): UIDocument builds its tree from a UXML file on enable and drops it on disable.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public partial class UIDocument : MonoBehaviour
    {
        VisualTreeAsset asset;
        VisualElement root;

        // Setting another asset while the document is shown rebuilds its tree.
        public VisualTreeAsset visualTreeAsset
        {
            get => asset;
            set { asset = value; if (root != null) { OnDisable(); Build(); } }
        }

        // Built on first use while enabled too, as the real component enables before other scripts.
        public VisualElement rootVisualElement
        {
            get { if (root == null && enabled && gameObject.activeInHierarchy) Build(); return root; }
        }

        void OnEnable() { if (root == null) Build(); }
        void OnDisable() { root?.RemoveFromHierarchy(); root = null; }

        void Build()
        {
            root = new TemplateContainer { name = gameObject.name + "-container", fillsParent = true, pickingMode = PickingMode.Ignore };
            asset?.CloneTree(root);
            // Appended after any document already shown, so the last one built is picked over the
            // others; Unity orders documents on a panel by their sortingOrder, which this stub
            // lacks.
            Panel.Shared.visualTree.Add(root);
        }
    }

    public partial class VisualTreeAsset : UnityEngine.Object
    {
        XElement xml;
        string folder; // the UXML file's folder, where a <Style src="…"/> is looked up

        // Host-only: reads a UXML file (path relative to the program's folder, e.g. "UI/Options.uxml").
        public static VisualTreeAsset FromFile(string path)
        {
            var full = Path.Combine(AppContext.BaseDirectory, path);
            return new VisualTreeAsset { xml = XDocument.Load(full).Root, folder = Path.GetDirectoryName(full) };
        }

        public TemplateContainer Instantiate() { var t = new TemplateContainer(); CloneTree(t); return t; }

        public void CloneTree(VisualElement target)
        {
            if (xml != null) AddChildren(target, xml);
        }

        // A <Style src="…"/> gives its stylesheet's class rules to the element it stands in (the target at the top).
        void AddChildren(VisualElement into, XElement parent)
        {
            foreach (var x in parent.Elements())
                if (x.Name.LocalName == "Style") ReadStyleSheet(into, (string)x.Attribute("src"));
                else { var e = Create(x); if (e != null) into.Add(e); }
        }

        // Only `rotate` in degrees under a single class selector is read, as whole quarter turns.
        void ReadStyleSheet(VisualElement into, string src)
        {
            var uss = File.ReadAllText(Path.Combine(folder, src));
            into.sheetTurns ??= new Dictionary<string, int>();
            foreach (Match m in Regex.Matches(uss, @"\.([\w-]+)\s*\{[^}]*?\brotate\s*:\s*(-?[\d.]+)deg"))
                into.sheetTurns[m.Groups[1].Value] = (int)MathF.Round(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture) / 90f);
        }

        VisualElement Create(XElement x)
        {
            string A(string n) => (string)x.Attribute(n);
            float F(string n, float d) => A(n) != null ? float.Parse(A(n), CultureInfo.InvariantCulture) : d;
            VisualElement e;
            switch (x.Name.LocalName)
            {
                // A Template declaration is dropped, and Instance or any other tag not listed
                // below becomes a plain VisualElement holding its XML children, so templates are
                // never instantiated as they are in Unity.
                case "Template": return null;
                case "Label": e = new Label(A("text") ?? ""); break;
                case "Button": e = new Button { text = A("text") ?? "" }; break;
                case "TextElement": e = new TextElement { text = A("text") ?? "" }; break;
                case "Slider":
                    var s = new Slider { label = A("label"), lowValue = F("low-value", 0), highValue = F("high-value", 10) };
                    s.SetValueWithoutNotify(F("value", 0)); e = s; break;
                case "ProgressBar":
                    var pb = new ProgressBar { title = A("title") ?? "" };
                    pb.SetValueWithoutNotify(F("value", 0)); e = pb; break;
                case "Toggle":
                    var t = new Toggle { label = A("label") };
                    t.SetValueWithoutNotify(A("value") == "true"); e = t; break;
                case "Foldout":
                    var f = new Foldout { text = A("text") ?? "" };
                    f.SetValueWithoutNotify(A("value") != "false"); e = f; break;
                case "DropdownField":
                    var d = new DropdownField { label = A("label") };
                    if (A("choices") != null) d.choices = A("choices").Split(',').Select(c => c.Trim()).ToList();
                    d.SetValueWithoutNotify(A("value") ?? (A("index") != null && int.TryParse(A("index"), out int i) && i >= 0 && i < d.choices.Count ? d.choices[i] : null));
                    e = d; break;
                case "ScrollView": e = new ScrollView(); break;
                default: e = new VisualElement(); break;
            }
            e.name = A("name");
            if (A("class") != null) foreach (var c in A("class").Split(' ', StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (A("picking-mode") == "Ignore") e.pickingMode = PickingMode.Ignore;
            if (A("style") != null) ApplyStyle(e.style, A("style"));
            AddChildren(e, x);
            return e;
        }

        // Inline style: position, left, top, width, height (px or %), display, visibility, flex-direction.
        static void ApplyStyle(IStyle st, string css)
        {
            // Only the properties in the switch below are applied, and all others, such as margins
            // or colours, are ignored, while Unity applies every inline property; a length such as
            // auto makes float.Parse throw instead of being accepted.
            foreach (var decl in css.Split(';'))
            {
                var kv = decl.Split(':');
                if (kv.Length != 2) continue;
                string k = kv[0].Trim(), v = kv[1].Trim();
                StyleLength L() => v.EndsWith("%") ? Length.Percent(float.Parse(v.TrimEnd('%'), CultureInfo.InvariantCulture))
                                                   : (StyleLength)float.Parse(v.Replace("px", ""), CultureInfo.InvariantCulture);
                switch (k)
                {
                    case "position": st.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "left": st.left = L(); break;
                    case "top": st.top = L(); break;
                    case "width": st.width = L(); break;
                    case "height": st.height = L(); break;
                    case "display": st.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": st.visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "flex-direction": st.flexDirection = v == "row" ? FlexDirection.Row : FlexDirection.Column; break;
                }
            }
        }
    }
}
