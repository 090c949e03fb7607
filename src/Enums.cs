using System;

/// <summary>Light states of a ControlPanel; combinable, e.g. Ready | Powered arms the trigger.</summary>
[Flags]
public enum PanelLightState
{
    None = 0,
    Ready = 1 << 0,
    Powered = 1 << 1,
    Offline = 1 << 2,
    InUse = 1 << 3
}

/// <summary>The render pipeline RenderPipelineChecker reports.</summary>
public enum RenderPipelineType
{
    BuiltIn,
    HDRP,
    URP,
    Unknown
}

/// <summary>How StringPrinter builds up its text: all at once, per line, per character or by punctuation.</summary>
public enum StringPrintMode
{
    Instant,
    ByLine,
    Smart,
    ByChar
}

/// <summary>What StringPrinter shows during its pre-delay.</summary>
public enum PreDelayProgressMode
{
    None,
    Dots,
    Percent
}

/// <summary>Percent pre-delay look: the number alone or the number with a bar.</summary>
public enum PercentStyle
{
    NumberOnly,
    NumberAndBars
}

/// <summary>Directions ResourceBundle.ConvertAmmo converts between ammo sizes.</summary>
public enum AmmoConversion
{
    SmallToMedium,
    MediumToBig,
    BigToMedium,
    MediumToSmall
}

/// <summary>What the Inspector sets up around a snapshot: its own light and a background.</summary>
[Flags]
public enum Inspector_Properties
{
    light = 1 << 0,
    background = 1 << 1
}
