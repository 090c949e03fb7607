// Stand-in for Unity's pointer (engine host): moves the mouse and sends UI Toolkit pointer events to the picked element; sets a named slider or dropdown as a drag or a pick does.
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

namespace Host
{
    public static partial class Devices
    {
        static Vector2 pointerAt;
        static VisualElement pointerHovered, pointerPressed;

        internal static void ResetPointer() { pointerAt = new Vector2(0, 0); pointerHovered = pointerPressed = null; }

        static Vector3 PointerAt3 => new Vector3(pointerAt.x, pointerAt.y, 0);
        static VisualElement PointerPicked => Panel.Shared.Pick(pointerAt);

        // Moves the mouse; the element under it gets PointerMove, and Enter/Leave when that element changes.
        public static void Point(float x, float y)
        {
            pointerAt = new Vector2(x, y);
            SetValue("<Mouse>/position", x, y);
            var now = PointerPicked;
            if (now != pointerHovered)
            {
                var before = PointerChain(pointerHovered); var after = PointerChain(now);
                foreach (var e in before) if (!after.Contains(e)) VisualElement.Dispatch(e, new PointerLeaveEvent { position = PointerAt3 });
                for (int i = after.Count - 1; i >= 0; i--) if (!before.Contains(after[i])) VisualElement.Dispatch(after[i], new PointerEnterEvent { position = PointerAt3 });
                pointerHovered = now;
            }
            if (now != null) VisualElement.Dispatch(now, new PointerMoveEvent { position = PointerAt3 });
        }

        // Finds the named element (or a button by its text) on the shown documents (last enabled first), points at its centre and clicks it.
        public static bool Click(string elementName)
        {
            var el = Shown(elementName);
            if (el == null) return false;
            var c = el.worldBound.center;
            Point(c.x, c.y);
            PointerDownOn(el);
            PointerUpOn(el);
            return true;
        }

        // Sets the named slider to a number or picks the named dropdown's choice by its text, through the value setter (ChangeEvent).
        public static bool Set(string elementName, string value)
        {
            var el = Shown(elementName);
            if (el is Slider slider && float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var v)) slider.value = v;
            else if (el is DropdownField dropdown && dropdown.choices.Contains(value)) dropdown.value = value;
            else return false;
            return true;
        }

        static VisualElement Shown(string elementName)
        {
            var docs = Panel.Shared.visualTree.kids.ToArray();
            for (int i = docs.Length - 1; i >= 0; i--)
            {
                var el = docs[i].Query<VisualElement>(elementName).ToList().Find(e => e.ShownInHierarchy())
                    ?? docs[i].Query<Button>().ToList().Find(b => b.text == elementName && b.ShownInHierarchy()); // an unnamed button by its text
                if (el != null) return el;
            }
            return null;
        }

        static void PointerDownOn(VisualElement target)
        {
            pointerPressed = target;
            if (target != null) VisualElement.Dispatch(target, new PointerDownEvent { position = PointerAt3 });
        }

        static void PointerUpOn(VisualElement target)
        {
            if (target == null) { pointerPressed = null; return; }
            VisualElement.Dispatch(target, new PointerUpEvent { position = PointerAt3 });
            if (target == pointerPressed) VisualElement.Dispatch(target, new ClickEvent { position = PointerAt3 });
            pointerPressed = null;
        }

        static List<VisualElement> PointerChain(VisualElement e)
        {
            var l = new List<VisualElement>();
            for (; e != null; e = e.parent) l.Add(e);
            return l;
        }
    }
}
