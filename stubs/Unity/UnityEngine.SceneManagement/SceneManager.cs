// Stand-in for Unity's scene management (engine host): scenes built by the builders registered with Host.Scenes, loaded and unloaded over a few frames.
using System;
using System.Collections.Generic;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    internal sealed partial class SceneData
    {
        internal string name;
        internal bool loaded;
    }

    public partial struct Scene
    {
        internal readonly SceneData data;
        internal Scene(SceneData data) { this.data = data; }
        public string name => data?.name;
        public bool isLoaded => data != null && data.loaded;
    }

    public static partial class SceneManager
    {
        static readonly List<SceneData> scenes = new List<SceneData>();
        static readonly List<AsyncOperation> ops = new List<AsyncOperation>();
        internal const string CoreSceneName = "GameManager";

        /// <summary>Boot: only the persistent core scene, where objects are created by default.</summary>
        internal static void Reset()
        {
            scenes.Clear();
            ops.Clear();
            var core = new SceneData { name = CoreSceneName, loaded = true };
            scenes.Add(core);
            Runtime.creating = core;
        }

        /// <summary>Once a frame: advances the pending loads and unloads.</summary>
        internal static void Tick()
        {
            foreach (var op in ops.ToArray())
                if (!op.isDone) op.tick(op);
            ops.RemoveAll(o => o.isDone);
        }

        public static Scene GetSceneByName(string name) => new Scene(scenes.FindLast(s => s.name == name));

        /// <summary>Progress 0.3, 0.6, 0.9 over three frames; the fourth runs the scene's builder and completes.</summary>
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode = LoadSceneMode.Single)
        {
            var data = new SceneData { name = sceneName };
            scenes.Add(data);
            return Start(op =>
            {
                if (op.progress < 0.89f) { op.progress = Math.Min(0.9f, op.progress + 0.3f); return; }
                if (mode == LoadSceneMode.Single)
                    foreach (var s in scenes.ToArray()) if (s != data && s.loaded) Unload(s);
                var prev = Runtime.creating;
                Runtime.creating = data;
                try { Host.Scenes.Get(sceneName)?.Invoke(); }
                catch (Exception e) { Debug.LogException(e); }
                finally { Runtime.creating = prev; }
                data.loaded = true;
                op.Complete();
            });
        }

        public static AsyncOperation UnloadSceneAsync(string sceneName) => UnloadSceneAsync(GetSceneByName(sceneName));

        /// <summary>Destroys the scene's root objects (and their m_Children) on the next frame.</summary>
        public static AsyncOperation UnloadSceneAsync(Scene scene) => Start(op =>
        {
            if (scene.data != null) Unload(scene.data);
            op.Complete();
        });

        static AsyncOperation Start(Action<AsyncOperation> tick)
        {
            var op = new AsyncOperation { tick = tick };
            ops.Add(op);
            return op;
        }

        static void Unload(SceneData data)
        {
            data.loaded = false;
            scenes.Remove(data);
            foreach (var g in Runtime.objects.ToArray())
                if (!g.m_Destroyed && g.tr.m_Parent is null && g.sceneData == data) Runtime.DestroyNow(g);
        }
    }
}
