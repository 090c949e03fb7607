/*
 * Keeps a shared static multi-hash-map from 2D cell coordinates to entities, bucketing positions
 * by X and Z into cells of CellSize. Init must run before use, and Dispose frees the map.
 */
using Unity.Collections;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

public static class EnemyGrid
{
    public static NativeParallelMultiHashMap<int2, Entity> Cells;

    // Hilfsmethode, um die Zellkoordinaten eines Punktes zu erhalten
    public static int2 GetCellIndex(float3 position)
    {
        // Floor keeps negative positions correct: x = -5 with width 20 gives floor(-0.25) = -1,
        // where a plain cast gives 0.
        return new int2(
            (int)math.floor(position.x / CellSize.x),
            (int)math.floor(position.z / CellSize.y)
        );
    }

    public static float2 CellSize = new float2(20f, 20f);

    public static void Init(int estimatedCapacity, Allocator allocator)
    {
        // Re-initialising frees the previous map first so its native memory is released.
        if (Cells.IsCreated)
        {
            Cells.Dispose();
        }

        Cells = new NativeParallelMultiHashMap<int2, Entity>(estimatedCapacity, allocator);
    }

    public static void Dispose()
    {
        if (Cells.IsCreated)
        {
            Cells.Dispose();
        }
    }
}
