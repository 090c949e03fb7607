/*
 * Turns explosion data handed in from outside into VFX Graph events. SetExplosions copies a list
 * into a persistent buffer, and each presentation update sends one event per buffered explosion to
 * the VisualEffect on the GlobalExplosionVFX entity, then empties the buffer.
 */
using Unity.Entities;
using Unity.Collections;
using UnityEngine;
using UnityEngine.VFX;

[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class ExplosionVFXSystem : SystemBase
{
    private EntityQuery _explosionVFXQuery;
    private VisualEffect _vfx;
    private NativeList<Explosion> _explosions;

    protected override void OnCreate()
    {
        // Persistent allocation keeps the buffer alive across frames until OnDestroy disposes it.
        _explosions = new(Allocator.Persistent);
        _explosionVFXQuery = GetEntityQuery(ComponentType.ReadOnly<GlobalExplosionVFX>());
        // OnUpdate is skipped while no GlobalExplosionVFX entity exists.
        RequireForUpdate(_explosionVFXQuery);
    }

    protected override void OnDestroy()
    {
        if (_explosions.IsCreated) _explosions.Dispose();
    }

    public void SetExplosions(NativeList<Explosion> list)
    {
        // Replaces any explosions not yet sent, so if this is called twice before an update, only
        // the second list is sent.
        if (_explosions.IsCreated) _explosions.Clear();
        _explosions.AddRange(list.AsArray());
    }

    protected override void OnUpdate()
    {
        if (_explosionVFXQuery.IsEmptyIgnoreFilter) return;

        // The VisualEffect is looked up once and then cached. GetSingletonEntity needs exactly one
        // matching entity.
        if (_vfx == null)
        {
            var entity = _explosionVFXQuery.GetSingletonEntity();
            _vfx = EntityManager.GetComponentObject<VisualEffect>(entity);
            if (_vfx == null)
            {
                Debug.LogWarning("Explosion VFX not found.");
                return;
            }
        }

        // One event per explosion: its values go with the event as event attributes, since exposed
        // properties apply once per update and all events of one frame would get the last ones.
        var attributes = _vfx.CreateVFXEventAttribute();
        for (int i = 0; i < _explosions.Length; i++)
        {
            var explosion = _explosions[i];
            attributes.SetVector3("Position", explosion.position);
            attributes.SetFloat("Strength", explosion.strength);
            attributes.SetInt("Type", explosion.type);
            _vfx.SendEvent("OnExplode", attributes);
        }
        // Clearing here ensures each explosion is sent only once.
        _explosions.Clear();
    }
}
