/*
 * Bakes the authoring object into an entity tagged EnemyCatalogTag with an empty EnemyTypeEntry
 * buffer, which EnemyDirector looks up by that tag and only uses once the buffer exists.
 */
using Unity.Entities;
using UnityEngine;
using UnityEngine.AddressableAssets;

[DisallowMultipleComponent]
public class EnemyCatalogAuthoring : MonoBehaviour
{
    [SerializeField]
    [Tooltip("Addressables-Label (Dropdown). Alle Gegner-Prefabs mit diesem Label werden gesammelt.")]
    private AssetLabelReference label;

    class Baker : Baker<EnemyCatalogAuthoring>
    {
        public override void Bake(EnemyCatalogAuthoring a)
        {
            // The catalog entity only carries data, so it requests no transform components.
            var e = GetEntity(TransformUsageFlags.None);
            AddComponent<EnemyCatalogTag>(e);
            // EnemyTypeEntry-Buffer anlegen (genutzt vom Director zur Wave-Planung)
            AddBuffer<EnemyTypeEntry>(e);
        }
    }
}
