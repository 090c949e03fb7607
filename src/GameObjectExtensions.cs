/*
 * Searches root and all its descendants, inactive ones included, for an exact case-sensitive name
 * and returns the first match, or null if none is found.
 */
using UnityEngine;

public static class GameObjectExtensions
{
    public static GameObject FindInChildrenByName(this GameObject root, string targetName)
    {
        foreach (var t in root.GetComponentsInChildren<Transform>(true))
        {
            if (t.gameObject.name == targetName) return t.gameObject;
        }
        return null;
    }
}
