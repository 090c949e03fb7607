// Stand-in for Unity's SubScene and SceneSystem (engine host): an enabled SubScene streams its baked content into the default world a frame later.
using System;
using System.Linq;
using Unity.Entities;
using UnityEngine;
using Hash128 = Unity.Entities.Hash128;

namespace Unity.Scenes
{
    /// <summary>
    /// Enabling requests the load of SceneGUID in the default world; disabling/destroying unloads it (the entities it
    /// created, prefab instances included). A SubScene without a GUID gets a fresh one.
    /// </summary>
    public partial class SubScene : MonoBehaviour
    {
        [SerializeField] Hash128 _SceneGUID;

        /// <summary>Host-only: the stand-in for the baked entity scene; creates the scene's entities.</summary>
        public Action<EntityManager> BakedContent;

        public Hash128 SceneGUID
        {
            get
            {
                if (!_SceneGUID.IsValid) _SceneGUID = SceneSystem.NewGuid();
                return _SceneGUID;
            }
        }

        void OnEnable()
        {
            var w = World.DefaultGameObjectInjectionWorld;
            if (w != null) SceneSystem.LoadSceneAsync(w.Unmanaged, SceneGUID, default);
        }

        void OnDisable()
        {
            var w = World.DefaultGameObjectInjectionWorld;
            if (w != null) SceneSystem.Unload(w, SceneGUID);
        }
    }

    /// <summary>
    /// Streams requested scenes: one world update after the request it runs the Bakers under the SubScene with that
    /// GUID and its BakedContent, then reports LoadedSuccessfully (LoadedWithSectionErrors if that threw,
    /// FailedLoadingSceneHeader if no SubScene has the GUID).
    /// </summary>
    [UpdateInGroup(typeof(InitializationSystemGroup))]
    public partial struct SceneSystem : ISystem
    {
        public enum SceneStreamingState
        {
            Unloaded,
            Loading,
            LoadedSectionEntities,
            LoadedSuccessfully,
            LoadedWithSectionErrors,
            FailedLoadingSceneHeader
        }

        public partial struct LoadParameters
        {
            public SceneLoadFlags Flags;
        }

        internal sealed partial class Entry
        {
            public Hash128 Guid;
            public Entity SceneEntity;
            public SceneStreamingState State = SceneStreamingState.Loading;
            public int Wait = 1;
            public int Section;
        }

        static uint autoGuid;

        internal static void Reset() => autoGuid = 0;
        internal static Hash128 NewGuid() => new Hash128(0x5C3E, 0, 0, ++autoGuid);

        /// <summary>Starts loading the scene, or returns the scene entity of the load already made (NewInstance: always a further copy).</summary>
        public static Entity LoadSceneAsync(WorldUnmanaged world, Hash128 sceneGuid, LoadParameters parameters = default)
        {
            var w = world.World;
            if ((parameters.Flags & SceneLoadFlags.NewInstance) == 0)
            {
                var existing = GetSceneEntity(world, sceneGuid);
                if (existing != Entity.Null) return existing;
            }
            var em = w.EntityManager;
            int sec = em.CurrentSection;
            em.CurrentSection = 0;
            var entry = new Entry { Guid = sceneGuid, SceneEntity = em.CreateEntity(), Section = ++w.SectionCount };
            em.CurrentSection = sec;
            w.Scenes.Add(entry);
            return entry.SceneEntity;
        }

        public static Entity GetSceneEntity(WorldUnmanaged world, Hash128 sceneGuid) =>
            world.World.Scenes.FirstOrDefault(s => s.Guid == sceneGuid)?.SceneEntity ?? Entity.Null;

        public static SceneStreamingState GetSceneStreamingState(WorldUnmanaged world, Entity sceneEntity) =>
            world.World.Scenes.FirstOrDefault(s => s.SceneEntity == sceneEntity)?.State ?? SceneStreamingState.Unloaded;

        internal static void Unload(World w, Hash128 guid)
        {
            foreach (var s in w.Scenes.Where(s => s.Guid == guid).ToArray())
            {
                w.EntityManager.DestroySection(s.Section);
                w.EntityManager.DestroyEntity(s.SceneEntity);
                w.Scenes.Remove(s);
            }
        }

        public void OnUpdate(ref SystemState state)
        {
            foreach (var s in state.World.Scenes.ToArray())
                if (s.State == SceneStreamingState.Loading && s.Wait-- <= 0) Load(state.World, s);
        }

        static void Load(World w, Entry s)
        {
            var sub = Host.Player.Components<SubScene>(true).FirstOrDefault(c => c.SceneGUID == s.Guid);
            if (sub == null)
            {
                s.State = SceneStreamingState.FailedLoadingSceneHeader;
                return;
            }
            var em = w.EntityManager;
            em.CurrentSection = s.Section;
            try
            {
                IBaker.BakeHierarchy(em, sub.gameObject);
                sub.BakedContent?.Invoke(em);
                s.State = SceneStreamingState.LoadedSuccessfully;
            }
            catch (Exception ex)
            {
                UnityEngine.Debug.LogError($"SubScene {sub.name}: {ex}");
                s.State = SceneStreamingState.LoadedWithSectionErrors;
            }
            finally { em.CurrentSection = 0; }
        }
    }
}
