/*
 * Each frame, after TrailEffectSystem, copies the world position and rotation of every playing
 * trail's source entity onto the trail's LocalTransform, ignoring the source's parents and scale.
 * A read-only LocalToWorld lookup is created once, refreshed on every update and handed to a
 * parallel job, and the system runs only while some entity has TrailVFXInstance.
 */
using Unity.Burst;
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;

/// <summary>
/// 飞弹拖尾粒子系统根节点
/// 忽略飞弹自身的所有父级层级与缩放，永远严格吸附并跟随飞弹的 LocalToWorld (世界坐标)。
/// </summary>
[BurstCompile]
[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateAfter(typeof(TrailEffectSystem))]
public partial struct TrailFollowingSystem : ISystem
{
    private ComponentLookup<LocalToWorld> ltwLookup;

    public void OnCreate(ref SystemState state)
    {
        ltwLookup = state.GetComponentLookup<LocalToWorld>(true);
        state.RequireForUpdate<TrailVFXInstance>();
    }

    public void OnUpdate(ref SystemState state)
    {
        // The lookup must be refreshed each update before scheduling, because a lookup kept from
        // an earlier frame is invalid after structural changes.
        ltwLookup.Update(ref state);

        new FollowJob
        {
            LTW = ltwLookup
        }.ScheduleParallel();
    }

    /// <summary>
    /// 核心跟随任务
    /// 将拖尾粒子系统的绝对世界位置完全跟随目标飞弹的 LocalToWorld 中心点
    /// </summary>
    [BurstCompile]
    [WithAll(typeof(TrailVFXInstance))]
    private partial struct FollowJob : IJobEntity
    {
        [ReadOnly] public ComponentLookup<LocalToWorld> LTW;

        private void Execute(
            ref LocalTransform trailLt,
            in TrailVFXInstance iv)
        {
            if (!iv.playing) return;

            // If the source no longer exists or lacks LocalToWorld, the trail is left at its last
            // copied pose.
            if (LTW.HasComponent(iv.sourceEntity))
            {
                LocalToWorld ltw = LTW[iv.sourceEntity];
                trailLt.Position = ltw.Position;
                trailLt.Rotation = ltw.Rotation;
            }
        }
    }
}
