/*
 * Defines an asset, creatable from the editor menu, that holds one resource's icon, name and
 * integer value.
 */
using UnityEngine;

[CreateAssetMenu(menuName = "Item/Building/ResourceSO", fileName = "ResourceSO")]
public class ResourceSO : ScriptableObject
{
    public Texture resourceIcon;
    public string resourceName;
    public int resourceValue;
}
