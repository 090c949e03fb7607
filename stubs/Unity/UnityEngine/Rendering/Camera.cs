// Stand-in for Unity's Camera (engine host): no pixels; keeps its settings, and Render runs the global volumes' custom post-processes.
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.HighDefinition;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }

    public partial class Camera : Behaviour
    {
        public float fieldOfView = 60f, farClipPlane = 1000f, depth;
        public RenderTexture targetTexture;
        public CameraClearFlags clearFlags = CameraClearFlags.Skybox;
        public Color backgroundColor = new Color(0.19f, 0.3f, 0.47f, 0f);

        /// <summary>Host-readable: how often Render ran, and the commands its last run recorded.</summary>
        public int RenderCount { get; private set; }
        public CommandBuffer LastCommands { get; private set; }

        /// <summary>The first enabled camera named "MainCamera", else the first enabled camera.</summary>
        public static Camera main
        {
            get
            {
                var all = Host.Player.Components<Camera>().ToList();
                return all.FirstOrDefault(c => c.gameObject.name == "MainCamera") ?? all.FirstOrDefault();
            }
        }

        public int pixelWidth => targetTexture != null ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture != null ? targetTexture.height : Screen.height;

        float? aspectSet;
        public float aspect
        {
            get => aspectSet ?? (pixelWidth > 0 && pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 16f / 9f);
            set => aspectSet = value;
        }

        /// <summary>Runs, once set up, the active custom post-process components of the enabled global volumes
        /// (source and destination both stand for targetTexture).</summary>
        public void Render()
        {
            RenderCount++;
            var cmd = new CommandBuffer();
            var target = new RTHandle();
            var hd = new HDCamera();
            foreach (var volume in Host.Player.Components<Volume>().Where(v => v.isGlobal && v.profile != null).OrderBy(v => v.priority).ToList())
                foreach (var pp in volume.profile.components.OfType<CustomPostProcessVolumeComponent>().Where(c => c.active).ToList())
                {
                    if (!pp.setUp) { pp.setUp = true; pp.Setup(); }
                    if (pp is IPostProcessComponent ipc && !ipc.IsActive()) continue;
                    pp.Render(cmd, hd, target, target);
                }
            LastCommands = cmd;
        }
    }
}
