/*
 * Turns AudioEffect request components into sound playback each presentation frame, after the
 * trail systems. One-shot requests play once at a resolved position. Loop requests get a handle
 * from AudioManager3D and a new entity that carries AudioEffectInstance. A second pass moves each
 * live loop to its follow entity's position, and stops it with its fade-out once the follow is
 * gone or has no transform. All structural changes go through one command buffer played at the
 * end, so instances created this frame are first updated on the next one.
 */
#nullable enable

using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;

[UpdateInGroup(typeof(PresentationSystemGroup))]
[UpdateAfter(typeof(TrailFollowingSystem))]
[UpdateAfter(typeof(TrailEffectSystem))]
public partial class AudioEffectPresenterSystem : SystemBase
{
    private AudioManager3D? audio;

    protected override void OnUpdate()
    {
        // The negation test also catches a reference that is non-null but converts to false, and
        // replaces it with the current Instance.
        if (audio == null || !audio) audio = AudioManager3D.Instance;
        // Until the manager is ready the whole update is skipped, and pending requests stay for a
        // later frame.
        if (audio == null || !audio.Ready) return;

        var em = EntityManager;
        var ecb = new EntityCommandBuffer(Unity.Collections.Allocator.Temp);

        // -------- Create/Play --------
        foreach (var (fx, ent) in SystemAPI.Query<AudioEffect>().WithEntityAccess())
        {
            // Position priority is the follow's LocalToWorld, then its LocalTransform, then the
            // requesting entity's own, else the offset alone. For example, a follow at (1,0,2)
            // with offset (0,1,0) plays at (1,1,2).
            float3 p = fx.offset;

            bool hasPos = false;
            if (fx.follow != Entity.Null && em.Exists(fx.follow))
            {
                if (em.HasComponent<LocalToWorld>(fx.follow))
                {
                    p = em.GetComponentData<LocalToWorld>(fx.follow).Position + fx.offset;
                    hasPos = true;
                }
                else if (em.HasComponent<LocalTransform>(fx.follow))
                {
                    p = em.GetComponentData<LocalTransform>(fx.follow).Position + fx.offset;
                    hasPos = true;
                }
            }

            if (!hasPos)
            {
                if (em.HasComponent<LocalToWorld>(ent))
                {
                    p = em.GetComponentData<LocalToWorld>(ent).Position + fx.offset;
                    hasPos = true;
                }
                else if (em.HasComponent<LocalTransform>(ent))
                {
                    p = em.GetComponentData<LocalTransform>(ent).Position + fx.offset;
                    hasPos = true;
                }
            }

            if (!hasPos)
                p = fx.offset;

            if (fx.mode == AudioEffectMode.OneShot)
            {
                audio.Play(fx.type, p);
                // Removing the request ensures each one is handled only once.
                ecb.RemoveComponent<AudioEffect>(ent);
            }
            else
            {
                int handle = audio.PlayLoopHandle(fx.type, p);
                // A non-positive handle creates no instance, so the loop is never tracked, though
                // the request is still removed.
                if (handle > 0)
                {
                    var fxEnt = ecb.CreateEntity();
                    // Fade-out is 0.1 s when stopWhenOwnerDestroyed is exactly 1, otherwise 0.05
                    // s.
                    ecb.AddComponent(fxEnt, new AudioEffectInstance
                    {
                        handle = handle,
                        follow = fx.follow,
                        offset = fx.offset,
                        fadeOut = (fx.stopWhenOwnerDestroyed == 1) ? 0.1f : 0.05f
                    });
                }

                ecb.RemoveComponent<AudioEffect>(ent);
            }
        }

        // -------- Update/Stop loops --------
        foreach (var (inst, entInst) in SystemAPI.Query<AudioEffectInstance>().WithEntityAccess())
        {
            if (inst.handle <= 0)
            {
                ecb.DestroyEntity(entInst);
                continue;
            }

            // follow 丢失 → 按策略结束
            if (inst.follow == Entity.Null || !em.Exists(inst.follow))
            {
                // Instances created from a request without a follow have a Null follow, so they
                // stop on their first update.
                audio.StopLoop(inst.handle, inst.fadeOut);
                ecb.DestroyEntity(entInst);
                continue;
            }

            float3 p;
            bool ok = false;

            // The follow exists here, but it still needs LocalToWorld or LocalTransform, otherwise
            // the loop stops.
            if (em.Exists(inst.follow) && em.HasComponent<LocalToWorld>(inst.follow))
            {
                p = em.GetComponentData<LocalToWorld>(inst.follow).Position + inst.offset;
                ok = true;
            }
            else if (em.Exists(inst.follow) && em.HasComponent<LocalTransform>(inst.follow))
            {
                p = em.GetComponentData<LocalTransform>(inst.follow).Position + inst.offset;
                ok = true;
            }
            else
            {
                // follow 丢了 → 停止循环并移除实例实体
                audio.StopLoop(inst.handle, inst.fadeOut);
                ecb.DestroyEntity(entInst);
                continue;
            }

            if (ok)
            {
                // 实时更新循环音的位置
                audio.UpdateLoop(inst.handle, p);
            }
        }

        // Playback runs after both queries finish, so no structural change happens while
        // iterating.
        ecb.Playback(em);
        ecb.Dispose();
    }
}
