/*
 * Drives VisualEffect events and a fire sound for each WeaponVFX entity from the state of the
 * weapon found by climbing its Parent chain to the first ancestor holding EntityWeapon. It runs as
 * a main-thread presentation system because it touches managed VisualEffect objects and the audio
 * manager. Per entity it resolves the effect and owner, pushes the fire rate, then branches on
 * mode; isPlaying and cooldown on WeaponVFX carry state between frames so start and stop events
 * fire once per transition.
 */
using Unity.Entities;
using Unity.Mathematics;
using Unity.Transforms;
using UnityEngine;
using UnityEngine.VFX;

/// <summary>
/// 纯 DOTS 武器特效播放系统（ECS 主线程系统）
///
/// 遍历所有 WeaponVFX 实体，沿父级链向上查找持有 EntityWeapon 的所属武器，
/// 根据其攻击状态与射速驱动 VisualEffect 的事件（OnPlay / OnStop / Firing / Flame），
/// 并在连续模式下按射速播放开火音效。
/// </summary>
[UpdateInGroup(typeof(PresentationSystemGroup))]
public partial class WeaponEffectPlaybackSystem : SystemBase
{
    protected override void OnUpdate()
    {
        EntityManager em = EntityManager;
        float dt = CheckedStateRef.WorldUnmanaged.Time.DeltaTime;

        AudioManager3D am = AudioManager3D.Instance;
        // Checked once per frame; while audio is not ready, the continuous-mode sound cooldown
        // does not advance.
        bool audioReady = am != null && am.Ready;

        foreach ((RefRW<WeaponVFX> vfx, Entity e) in SystemAPI.Query<RefRW<WeaponVFX>>().WithEntityAccess())
        {
            // 条件 1：只处理装备了托管粒子组件的实体 (极速 HasComponent 检查)
            if (!em.HasComponent<VisualEffect>(e)) continue;
            if (!EntityManagerExtensions.TryGetComponentObjectSafe(em, e, out VisualEffect eff)) continue;

            // 条件 2：向上查找所属的实体武器
            Entity weaponEntity = e;
            Entity ownerEntity = Entity.Null;

            // 沿父级链逐层向上查找
            while (em.HasComponent<Parent>(weaponEntity))
            {
                // Only ancestors are tested, never the effect entity itself; at a root without
                // Parent the loop ends with ownerEntity still Null.
                weaponEntity = em.GetComponentData<Parent>(weaponEntity).Value;
                if (em.HasComponent<EntityWeapon>(weaponEntity))
                {
                    ownerEntity = weaponEntity;
                    break;
                }
            }

            // 条件 3：只要在父级中找到持有 EntityWeapon 的实体，就进入播放判定
            if (ownerEntity == Entity.Null) continue;
            EntityWeapon ew = em.GetComponentData<EntityWeapon>(ownerEntity);

            // 动态同步射速参数
            eff.SetFloat("FireRate", ew.fireRate);
            // Read once and used as the sound's play position.
            Vector3 position = eff.transform.position;

            switch (vfx.ValueRO.mode)
            {
                case WeaponVFXMode.Continuous:
                    // 连续模式：通过发 OnPlay / OnStop 离散事件开关特效
                    if (ew.attacking && !vfx.ValueRO.isPlaying)
                    {
                        eff.SendEvent("OnPlay");
                        vfx.ValueRW.isPlaying = true;
                        vfx.ValueRW.cooldown = 0f; // 瞬间同步起步冷却
                    }
                    else if (!ew.attacking && vfx.ValueRO.isPlaying)
                    {
                        // Cooldown is reset on stop as well, so the next burst's sound timing
                        // starts from zero.
                        eff.SendEvent("OnStop");
                        vfx.ValueRW.isPlaying = false;
                        vfx.ValueRW.cooldown = 0f;
                    }

                    // 独立开火音效冷却驱动
                    if (ew.attacking && audioReady && vfx.ValueRO.fireSfxType != SoundType.None)
                    {
                        vfx.ValueRW.cooldown += dt;
                        // fireRate is treated as shots per minute and clamped to at least 1, so
                        // 600 gives 0.1 s and zero or negative gives 60 s.
                        float targetInterval = 60f / math.max(1f, ew.fireRate);
                        if (vfx.ValueRO.cooldown >= targetInterval)
                        {
                            am.Play(vfx.ValueRO.fireSfxType, position);
                            // The remainder keeps the overshoot, so the average rhythm matches the
                            // rate: 0.13 s with a 0.1 s interval leaves 0.03 s.
                            vfx.ValueRW.cooldown %= targetInterval;
                        }
                    }
                    break;

                case WeaponVFXMode.EventTrigger:
                    // 事件模式：定时触发 Firing 脉冲事件
                    if (!ew.attacking)
                    {
                        // Resetting while idle makes the first pulse of a new burst wait a full
                        // interval.
                        vfx.ValueRW.cooldown = 0f;
                    }
                    else
                    {
                        vfx.ValueRW.cooldown += dt;
                        float interval = 60f / math.max(1f, ew.fireRate);
                        if (vfx.ValueRW.cooldown >= interval)
                        {
                            eff.SendEvent("Firing");
                            // Unlike the continuous sound, the overshoot is discarded, so with dt
                            // 0.03 s and interval 0.1 s a pulse fires at 0.12 s and timing
                            // restarts from zero.
                            vfx.ValueRW.cooldown = 0f;
                        }
                    }
                    break;

                case WeaponVFXMode.Flame:
                    // 喷火模式：通过发 Flame / OnStop 离散事件开关火焰
                    if (ew.attacking && !vfx.ValueRO.isPlaying)
                    {
                        // Flame mode only toggles the effect; it neither uses cooldown nor plays a
                        // sound.
                        eff.SendEvent("Flame");
                        vfx.ValueRW.isPlaying = true;
                    }
                    else if (!ew.attacking && vfx.ValueRO.isPlaying)
                    {
                        eff.SendEvent("OnStop");
                        vfx.ValueRW.isPlaying = false;
                    }
                    break;
            }
        }
    }
}
