/*
 * Turns per-entity play and stop requests into spawned, started, stopped and finally destroyed
 * visual-effect entities. Each update first builds two temporary maps, one from trail type to
 * template entity and one from a packed (source, type) key to an existing instance. It then
 * handles play requests, either restarting a stopped instance or instantiating the template's
 * prefab at the source's world pose, and after that handles stop requests. Every processed request
 * is removed through a command buffer. Next it stops playing instances whose source is gone, lacks
 * LocalToWorld or is Disabled, and destroys instances stopped longer than their persistSeconds.
 * The stop time stored on each instance links the stop paths to that cleanup.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Transforms;         // LocalToWorld, LocalTransform, Parent
using UnityEngine;
using UnityEngine.VFX;          // VisualEffect, SendEvent

/// <summary>
/// ECS 拖尾特效系统。
///
/// 工作流程：
/// 1. 其他系统向目标实体写入 TrailPlayRequest / TrailStopRequest。
/// 2. 本系统每帧扫描这两类 Request：
///    - PlayRequest → 查找或实例化对应 VFX，添加 TrailVFXInstance
///    - StopRequest → 查找已有实例，标记停止（TrailVFXInstance.playing = false）
/// 3. 停止中的实例在 persistSeconds 后销毁；同时跟踪仍在播放的 VFX 源实体是否存活，
///    若源实体被销毁则自动开始计时。
/// </summary>
[UpdateInGroup(typeof(SimulationSystemGroup))]
public partial class TrailEffectSystem : SystemBase
{
    // ── 查询 ─────────────────────────────────────────────────────────────────
    private EntityQuery playQ;
    /// <summary>
    /// Matches only entities with TrailPlayRequest and LocalTransform, so a play request on an
    /// entity without LocalTransform is never picked up or removed.
    /// </summary>
    private EntityQuery stopQ;
    private EntityQuery tplQ;
    private EntityQuery instQ;

    protected override void OnCreate()
    {
        playQ = GetEntityQuery(
            ComponentType.ReadOnly<TrailPlayRequest>(),
            ComponentType.ReadOnly<LocalTransform>());

        stopQ = GetEntityQuery(
            ComponentType.ReadOnly<TrailStopRequest>());

        tplQ = GetEntityQuery(
            ComponentType.ReadOnly<TrailVFXTemplate>());

        // Instances without LocalTransform are left out of this query, so they never enter the
        // lookup map and cannot be restarted or stopped by request.
        instQ = GetEntityQuery(
            ComponentType.ReadOnly<TrailVFXInstance>(),
            ComponentType.ReadOnly<LocalTransform>());

        // With no template in the world the system does not run, and pending requests stay on
        // their entities until one exists.
        RequireForUpdate<TrailVFXTemplate>();
    }

    protected override void OnUpdate()
    {
        var em   = EntityManager;
        // Elapsed world time in seconds is used as the stop timestamp and compared with
        // stopStartTime + persistSeconds during cleanup.
        double now = CheckedStateRef.WorldUnmanaged.Time.ElapsedTime;

        // ════════════════════════════════════════════════════════════════════
        // 步骤 0：建立 Template 映射（TrailType → VFX prefab entity）
        // ════════════════════════════════════════════════════════════════════
        using var tplEntities = tplQ.ToEntityArray(Allocator.Temp);
        var templateMap = new NativeHashMap<byte, Entity>(tplEntities.Length, Allocator.Temp);
        foreach (var tpl in tplEntities)
        {
            var tplData = em.GetComponentData<TrailVFXTemplate>(tpl);
            // TryAdd keeps the first template found for a type, so later duplicates of the same
            // type are ignored.
            templateMap.TryAdd((byte)tplData.type, tpl);
        }

        // ════════════════════════════════════════════════════════════════════
        // 步骤 1：建立已有 VFX 实例的 (sourceEntity + type) 快速索引
        // ════════════════════════════════════════════════════════════════════
        using var vfxEntities = instQ.ToEntityArray(Allocator.Temp);
        using var vfxData     = instQ.ToComponentDataArray<TrailVFXInstance>(Allocator.Temp);

        // Capacity is only a starting size, for example 3 instances give 14, and the map can still
        // grow.
        var existingMap = new NativeHashMap<ulong, Entity>(
            vfxEntities.Length * 2 + 8, Allocator.Temp);

        for (int i = 0; i < vfxEntities.Length; i++)
        {
            ulong key = MakeKey(vfxData[i].sourceEntity, vfxData[i].type);
            // If two instances share a key, the first one in query order is the one that requests
            // will act on.
            if (!existingMap.ContainsKey(key))
            {
                existingMap.Add(key, vfxEntities[i]);
            }
        }

        // ════════════════════════════════════════════════════════════════════
        // 步骤 2：处理 Play / Stop Request
        //   - Play：主线程直接处理 VFX 查找 / 实例化
        //   - Stop：主线程直接设置 TrailVFXInstance
        //   Request 的移除通过 ECB 统一回放。
        // ════════════════════════════════════════════════════════════════════
        var ecb = new EntityCommandBuffer(Allocator.Temp);

        // ── Play ─────────────────────────────────────────────────────────────
        if (!playQ.IsEmptyIgnoreFilter)
        {
            using var playEntities = playQ.ToEntityArray(Allocator.Temp);
            using var playData     = playQ.ToComponentDataArray<TrailPlayRequest>(Allocator.Temp);

            for (int i = 0; i < playEntities.Length; i++)
            {
                Entity source  = playEntities[i];
                var req        = playData[i];

                // 无 Template → 只清除 Request
                if (!templateMap.TryGetValue((byte)req.type, out var templateEntity))
                {
                    // A request whose type has no template is dropped rather than kept for later
                    // frames.
                    ecb.RemoveComponent<TrailPlayRequest>(source);
                    continue;
                }

                ulong key = MakeKey(source, req.type);

                if (existingMap.TryGetValue(key, out var existingVfx))
                {
                    // 已有实例 → 如果不在播放状态则重新触发 Play
                    var vfx = em.GetComponentData<TrailVFXInstance>(existingVfx);
                    // A playing instance is left untouched, so a repeated play request does not
                    // resend the Play event.
                    if (!vfx.playing)
                    {
                        vfx.playing = true;
                        // Resetting to 0 lets the next stop record a fresh timestamp, because the
                        // stop paths only write the time when it is 0 or less.
                        vfx.stopStartTime = 0;
                        em.SetComponentData(existingVfx, vfx);
                        SendVFXEvent(existingVfx, "Play");
                    }
                    ecb.RemoveComponent<TrailPlayRequest>(source);
                    continue;
                }

                // 新建 VFX 实例
                var tpl = em.GetComponentData<TrailVFXTemplate>(templateEntity);
                // A template with a null prefab also consumes the request without creating
                // anything.
                if (tpl.prefab == Entity.Null)
                {
                    ecb.RemoveComponent<TrailPlayRequest>(source);
                    continue;
                }

                // The prefab is expected to carry LocalTransform, because GetComponentData below
                // reads it from the new entity.
                Entity vfxInstance = em.Instantiate(tpl.prefab);

                // 移除 Parent，直接设置世界 Transform
                if (em.HasComponent<Parent>(vfxInstance))
                    em.RemoveComponent<Parent>(vfxInstance);

                // Only position and rotation are copied from the source's world matrix, and the
                // prefab's own scale is kept. Without LocalToWorld on the source the prefab's
                // transform stays as it was.
                if (em.HasComponent<LocalToWorld>(source))
                {
                    var srcLTW = em.GetComponentData<LocalToWorld>(source);
                    var lt = em.GetComponentData<LocalTransform>(vfxInstance);
                    lt.Position = srcLTW.Position;
                    lt.Rotation = srcLTW.Rotation;
                    em.SetComponentData(vfxInstance, lt);
                }

                // This instance is not added to existingMap, so a stop request handled in the same
                // update for this source and type finds no entry and is simply removed.
                em.AddComponentData(vfxInstance, new TrailVFXInstance
                {
                    sourceEntity   = source,
                    type           = req.type,
                    persistSeconds = tpl.persistSeconds,
                    stopStartTime  = 0,
                    playing        = true,
                });

                SendVFXEvent(vfxInstance, "Play");

                ecb.RemoveComponent<TrailPlayRequest>(source);
            }
        }

        // ── Stop ─────────────────────────────────────────────────────────────
        if (!stopQ.IsEmptyIgnoreFilter)
        {
            using var stopEntities = stopQ.ToEntityArray(Allocator.Temp);
            using var stopData     = stopQ.ToComponentDataArray<TrailStopRequest>(Allocator.Temp);

            for (int i = 0; i < stopEntities.Length; i++)
            {
                Entity source = stopEntities[i];
                var stopReq   = stopData[i];
                // Stop requests reuse the TrailType stored on the request, so a stop only affects
                // the instance of that one type.
                ulong key     = MakeKey(source, stopReq.type);

                if (existingMap.TryGetValue(key, out var vfxInst))
                {
                    var vfx = em.GetComponentData<TrailVFXInstance>(vfxInst);
                    if (vfx.playing)
                    {
                        vfx.playing = false;
                        // A stop time that is already set is kept, so repeated stops do not push
                        // back the destruction time.
                        if (vfx.stopStartTime <= 0)
                            vfx.stopStartTime = now;
                        em.SetComponentData(vfxInst, vfx);
                        SendVFXEvent(vfxInst, "Stop");
                    }
                }

                // The request is removed even when no matching instance exists.
                ecb.RemoveComponent<TrailStopRequest>(source);
            }
        }

        // Plays back the queued request removals. This happens only after both loops, since it
        // runs after the play and stop loops have read the request arrays.
        ecb.Playback(em);
        ecb.Dispose();

        // ════════════════════════════════════════════════════════════════════
        // 步骤 3：检查源实体存活 / 清理过期特效
        // ════════════════════════════════════════════════════════════════════
        foreach (var (inst, vfxEntity) in
                 SystemAPI.Query<RefRW<TrailVFXInstance>>()
                     .WithEntityAccess())
        {
            ref var vfx = ref inst.ValueRW;

            // Stopped instances are skipped here because their timer is already running, and
            // cleanup handles them.
            if (!vfx.playing)
                continue;

            // A source counts as gone if it was destroyed, lost LocalToWorld, or was disabled. Any
            // of these stops the effect as if a stop request had arrived.
            bool sourceAlive = em.Exists(vfx.sourceEntity)
                            && em.HasComponent<LocalToWorld>(vfx.sourceEntity)
                            && !em.HasComponent<Disabled>(vfx.sourceEntity);

            if (!sourceAlive)
            {
                vfx.playing = false;
                if (vfx.stopStartTime <= 0)
                    vfx.stopStartTime = now;
                SendVFXEvent(vfxEntity, "Stop");
            }
        }

        // 清理过期的非播放实例
        RunCleanup(now);

        // These maps are not declared with using and must be disposed by hand at the end of the
        // update.
        templateMap.Dispose();
        existingMap.Dispose();
    }

    // ────────────────────────────────────────────────────────────────────────
    // 清理过期的非播放实例（销毁 entity）
    // ────────────────────────────────────────────────────────────────────────
    private void RunCleanup(double now)
    {
        var em = EntityManager;
        var ecb = new EntityCommandBuffer(Allocator.Temp);

        foreach (var (vfx, entity) in
                 SystemAPI.Query<RefRO<TrailVFXInstance>>()
                     .WithEntityAccess())
        {
            var v = vfx.ValueRO;
            // An instance is destroyed only after it has stopped and has a positive stop time. For
            // example, with a stop at 10.0 and persistSeconds 2.5, it is destroyed on the first
            // update where now is 12.5 or later.
            if (!v.playing && v.stopStartTime > 0 && now >= v.stopStartTime + v.persistSeconds)
            {
                // Destruction is queued instead of done at once, because the entities are still
                // being iterated.
                ecb.DestroyEntity(entity);
            }
        }

        ecb.Playback(em);
        ecb.Dispose();
    }

    // ────────────────────────────────────────────────────────────────────────
    // 发送 VFX 事件（managed，必须在主线程执行）
    // ────────────────────────────────────────────────────────────────────────
    private void SendVFXEvent(Entity inst, string evt)
    {
        // Entities without a managed VisualEffect component get no event, but their play state is
        // still updated by the callers.
        if (EntityManager.HasComponent<VisualEffect>(inst))
        {
            var v = EntityManager.GetComponentObject<VisualEffect>(inst);
            v?.SendEvent(evt);
        }
    }

    // ────────────────────────────────────────────────────────────────────────
    // 生成稳定的字典键（源实体 Index + Version + TrailType）
    // ────────────────────────────────────────────────────────────────────────
    private static ulong MakeKey(Entity src, TrailType type)
    {
        // The index and version are cast through uint first, so a negative int widens to its
        // 32-bit pattern instead of sign-extending.
        ulong eIdx = (uint)src.Index;
        ulong eVer = (uint)src.Version;
        ulong t    = (byte)type;
        // Since | binds looser than ^, the type is XORed into the top byte of the shifted version
        // and the index is ORed into the low 32 bits. For example, index 5, version 1 and type 2
        // give 0x0200000100000005.
        return eIdx | (eVer << 32) ^ (t << 56);
    }
}
