/*
 * Extension helpers for UI Toolkit. GetRoot returns a UIDocument's root element, either directly
 * or through the UIDocument on a GameObject or component. The other four methods attach a UI sound
 * to an element's click or pointer-enter event.
 */
using UnityEngine;
using UnityEngine.UIElements;

public static class UIToolkitExtension
{
    public static VisualElement GetRoot(this UIDocument dc)
    {
        return dc.rootVisualElement;
    }
    public static VisualElement GetRoot(this GameObject obj)
    {
        return GetRoot(obj.GetComponent<UIDocument>());
    }
    public static VisualElement GetRoot(this Component ct)
    {
        return GetRoot(ct.GetComponent<UIDocument>());
    }

    public static void Click(this VisualElement bt)
    {
        // AudioManager.Instance is read once, when the handler is registered, not on each click.
        var audio = AudioManager.Instance;
        bt.RegisterCallback<ClickEvent>(evt => audio.Play(UISoundType.ButtonClick));
    }
    public static void Hover(this VisualElement bt)
    {
        var audio = AudioManager.Instance;
        bt.RegisterCallback<PointerEnterEvent>(evt => audio.Play(UISoundType.ButtonHover));
    }
    public static void Confirm(this VisualElement bt)
    {
        var audio = AudioManager.Instance;
        bt.RegisterCallback<ClickEvent>(evt => audio.Play(UISoundType.Confirm));
    }
    public static void Cancel(this VisualElement bt)
    {
        var audio = AudioManager.Instance;
        bt.RegisterCallback<ClickEvent>(evt => audio.Play(UISoundType.Cancel));
    }
}
