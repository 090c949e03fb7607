using System;

/// <summary>
/// Equipment slots of the player. Head is the "no slot" marker (e.g. an empty hand in
/// WeaponSlotUseController); the others each hold one item.
/// </summary>
public enum EquipmentSlot
{
    Head,
    Helmet,
    GogglesMask,
    Vest,
    Suit,
    Gloves,
    Pants,
    Shoes,
    Belt,
    Backpack,
    SidePouch,
    PrimaryA,
    PrimaryB,
    SecondaryA,
    SecondaryB
}

/// <summary>
/// How a weapon is held: one-handed weapons go to the secondary slots, two-handed ones to the
/// primary slots (drawn into both hands).
/// </summary>
public enum WeaponHandType
{
    OneHand,
    TwoHand
}

/// <summary>What kind of thing an item is.</summary>
public enum ItemCategory
{
    Misc,
    Resource,
    Ammo,
    Weapon,
    Wearable,
    Consumable,
    Tool,
    Placeable
}

/// <summary>One research an item needs before it can be built, with the level it needs.</summary>
[Serializable]
public class ResearchRequirement
{
    public string researchId;
    public int level = 1;
}
