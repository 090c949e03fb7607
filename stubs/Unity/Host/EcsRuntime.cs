// Stand-in for Unity's default world bootstrap (engine host): creates the default ECS world at boot and updates it once per frame.
using Unity.Entities;

namespace Host
{
    public static partial class EcsRuntime
    {
        /// <summary>Disposes the previous default world and creates a new one with every ISystem/SystemBase of the loaded assemblies.</summary>
        public static void Boot()
        {
            World.DefaultGameObjectInjectionWorld?.Dispose();
            SystemState.Current = null;
            Unity.Scenes.SceneSystem.Reset();
            var world = new World("Default World");
            World.DefaultGameObjectInjectionWorld = world;
            world.CreateSystems(TypeScan.Systems());
        }

        /// <summary>One update of the default world (Initialization, Simulation, Presentation).</summary>
        public static void Update() => World.DefaultGameObjectInjectionWorld?.Update();
    }
}
