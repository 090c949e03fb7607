/*
 * Queues a sound by recording, on an entity command buffer, the creation of an entity carrying a
 * SoundRequest. It works through a plain buffer or a parallel writer, whose sortKey orders
 * commands for deterministic playback. The entity exists only after the buffer is played back.
 */
using Unity.Entities;
using Unity.Mathematics;

public static class SoundRequestAPI
{
    public static void OneShot(
        ref EntityCommandBuffer ecb,
        SoundType type,
        float3 pos,
        float volume = 1f,
        float pitch  = 1f)
    {
        var e = ecb.CreateEntity();
        ecb.AddComponent(e, new SoundRequest{ type = type, position = pos, volume = volume, pitch = pitch });
    }

    //  für den sortierten Parallel-Buffer (immer sortKey angeben!)
    public static void OneShotParallel(
        EntityCommandBuffer.ParallelWriter ecb,
        int sortKey,
        SoundType type,
        float3 pos,
        float volume = 1f,
        float pitch  = 1f)
    {
        var e = ecb.CreateEntity(sortKey);
        ecb.AddComponent(sortKey, e, new SoundRequest{ type = type, position = pos, volume = volume, pitch = pitch });
    }
}
