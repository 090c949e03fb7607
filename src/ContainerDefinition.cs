using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// A container of one grid (section "Main"), in cells.
/// </summary>
[CreateAssetMenu(menuName = "Item/Container/Definition", fileName = "ContainerDefinition")]
public class ContainerDefinition : ScriptableObject
{
    [SerializeField, Min(1)] private int width = 4;
    [SerializeField, Min(1)] private int height = 4;

    public Vector2Int Size => new Vector2Int(Mathf.Max(1, width), Mathf.Max(1, height));
}

/// <summary>
/// A container of several named grids, e.g. a vest with a main part and a quick-use part.
/// </summary>
[CreateAssetMenu(menuName = "Item/Container/Profile", fileName = "ContainerProfile")]
public class ContainerProfile : ScriptableObject
{
    [Serializable]
    public class SectionDef
    {
        public string id = "Main";
        [Min(1)] public int width = 4;
        [Min(1)] public int height = 4;
        public bool quickUse;
    }

    [SerializeField] private List<SectionDef> sections = new List<SectionDef>();

    public IReadOnlyList<SectionDef> Sections => sections;
}
