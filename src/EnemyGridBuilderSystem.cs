using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using Unity.Collections;
using Unity.Transforms;
using Unity.Burst;

[UpdateInGroup(typeof(SimulationSystemGroup))]
[UpdateBefore(typeof(UnitTargetingSystem))] // iterate through enemies in SimulationSystemGroup and update the EnemyGrid
public partial struct EnemyGridBuilderSystem : ISystem
{
    // create a parallel writer to write to EnemyGrid since we need to do this in parallel
    [BurstCompile]
    [WithAll(typeof(Enemy))] // query enemies only
    [WithAll(typeof(Alive))] // enemies only able to be targeted after spawn animation is finished
    public partial struct BuildEnemyGridJob: IJobEntity
    {
        [NativeDisableParallelForRestriction]
        public NativeParallelMultiHashMap<int2, Entity>.ParallelWriter Grid; // parallel writer to grid
        [ReadOnly]
        public float2 CellSize; // size of cell per unit of grid

        // process individual enemy entities and write to grid
        void Execute(Entity entity, in LocalTransform transform) // more efficient, pass entity and local transform to prevent it from duplicating copies
        {
            float3 pos = transform.Position;
            // math.floor before the int cast keeps negative positions in the correct cell: x =
            // -0.5 with cell size 1 gives cell -1, whereas truncation would give 0 and fold two
            // cells together.
            int2 cell = new int2(
                (int)math.floor(pos.x / CellSize.x), 
                (int)math.floor(pos.z / CellSize.y)
            );
            // Several enemies can land in the same cell, so the multi-map keeps every entry under
            // one key instead of replacing the earlier one.
            Grid.Add(cell, entity);
        }
    }

    public void OnCreate(ref SystemState state)
    {
        EnemyGrid.Init(30000, Allocator.Persistent);
    }
    public void OnDestroy(ref SystemState state)
    {
        EnemyGrid.Dispose();
    }
    public void OnUpdate(ref SystemState state)
    {
        // Jobs still filling or reading the grid (the units' targeting) finish before it is cleared.
        var readerHandle = state.WorldUnmanaged.GetExistingUnmanagedSystem<UnitTargetingSystem>();
        state.WorldUnmanaged.ResolveSystemStateRef(readerHandle).Dependency.Complete();
        state.Dependency.Complete();
        // reset enemy grid
        EnemyGrid.Cells.Clear();

        var gridBuilderJob = new BuildEnemyGridJob()
        {
            Grid = EnemyGrid.Cells.AsParallelWriter(), // parallel writer for the grid
            CellSize = EnemyGrid.CellSize
        };

        // Chaining onto state.Dependency orders the job after the clear and ahead of later systems
        // that read the grid.
        state.Dependency = gridBuilderJob.ScheduleParallel(state.Dependency);
    }
}
