// Stand-in for Unity's UI Toolkit (engine host): the controls (text, buttons, value fields, containers) and the painter.
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace UnityEngine.UIElements
{
    public partial class TextElement : VisualElement
    {
        public virtual string text { get; set; } = "";
        internal override string ScreenLine => text;
    }

    public partial class Label : TextElement
    {
        public Label(string text = "") { this.text = text; }
    }

    public partial class Button : TextElement
    {
        public event Action clicked;
        public Button(Action clickEvent = null)
        {
            clicked += clickEvent;
            RegisterCallback<ClickEvent>(e => clicked?.Invoke());
        }
    }

    public partial interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static partial class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (!(control is VisualElement ve)) return false;
            ve.RegisterCallback(callback);
            return true;
        }
    }

    // A value field: setting value sends ChangeEvent<T> (when it changes), SetValueWithoutNotify does not.
    public abstract partial class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;
        public string label { get; set; }
        internal virtual TValueType Coerce(TValueType v) => v;
        public virtual TValueType value
        {
            get => current;
            set
            {
                var v = Coerce(value);
                if (EqualityComparer<TValueType>.Default.Equals(current, v)) return;
                current = v;
                // Unity fills the event's previousValue as well as newValue, but here only
                // newValue is set.
                Dispatch(this, new ChangeEvent<TValueType> { newValue = v });
            }
        }
        public virtual void SetValueWithoutNotify(TValueType newValue) => current = Coerce(newValue);
        internal string ValueText => Convert.ToString(current, CultureInfo.InvariantCulture);
        internal override string ScreenLine => string.IsNullOrEmpty(label) ? ValueText : label + ": " + ValueText;
    }

    public partial class Slider : BaseField<float>
    {
        public float lowValue { get; set; } = 0f;
        public float highValue { get; set; } = 10f;
        internal override float Coerce(float v) => Math.Clamp(v, Math.Min(lowValue, highValue), Math.Max(lowValue, highValue));
    }

    public partial class Toggle : BaseField<bool>
    {
        public Toggle() { RegisterCallback<ClickEvent>(e => value = !value); }
    }

    public partial class DropdownField : BaseField<string>
    {
        public List<string> choices { get; set; } = new List<string>();
    }

    // Expanded while value is true; a click on its header (the foldout itself) flips it.
    public partial class Foldout : BaseField<bool>
    {
        public string text { get; set; } = "";
        public Foldout()
        {
            SetValueWithoutNotify(true);
            RegisterCallback<ClickEvent>(e => { if (e.target == this) value = !value; });
        }
        internal override bool ShowsChildren => value;
        internal override string ScreenLine => text;
    }

    public partial class ProgressBar : BaseField<float>
    {
        public string title { get; set; } = "";
        internal override string ScreenLine => string.IsNullOrEmpty(title) ? ValueText : title + ": " + ValueText;
    }

    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }

    public partial class ScrollView : VisualElement
    {
        public ScrollView(ScrollViewMode scrollViewMode = ScrollViewMode.Vertical) { mode = scrollViewMode; }
        public ScrollViewMode mode { get; set; }
    }

    public partial class TemplateContainer : VisualElement { }

    // Drawing records nothing: the painter just accepts the calls.
    public partial class MeshGenerationContext
    {
        public Painter2D painter2D { get; } = new Painter2D();
    }

    public partial class Painter2D
    {
        public float lineWidth { get; set; }
        public Color strokeColor { get; set; }
        public void BeginPath() { }
        public void MoveTo(Vector2 pos) { }
        public void LineTo(Vector2 pos) { }
        public void ClosePath() { }
        public void Stroke() { }
    }
}
