using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Which binding of an action an entry means: the plain binding or a composite part.</summary>
public enum BindingPart
{
    None,
    Positive,
    Negative,
    Up,
    Down,
    Left,
    Right
}

/// <summary>One rebindable entry of the controls page.</summary>
[Serializable]
public class ButtonBinding
{
    public string actionName;
    public string displayName;
    public BindingPart bindingPart;
}

/// <summary>
/// Control settings: camera sensitivity and the list of rebindable bindings (in page order).
/// </summary>
[CreateAssetMenu(menuName = "Settings/Input Settings")]
public class InputSettings : ScriptableObject
{
    [field: SerializeField] public float CameraSensX { get; private set; } = 1f;
    [field: SerializeField] public float CameraSensY { get; private set; } = 1f;

    public List<ButtonBinding> buttonBindings = new List<ButtonBinding>();

    public void SetSensitivity(float x, float y)
    {
        CameraSensX = x;
        CameraSensY = y;
    }
}
