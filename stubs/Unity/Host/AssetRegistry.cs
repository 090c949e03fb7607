// Stand-in for Unity's asset database (engine host): the assets each Addressables label holds, and the boot reset of the world area's statics.
using System.Collections.Generic;

namespace Host
{
    public static partial class AssetRegistry
    {
        static readonly Dictionary<string, List<UnityEngine.Object>> labels = new Dictionary<string, List<UnityEngine.Object>>();

        public static void Register(string label, UnityEngine.Object asset)
        {
            if (!labels.TryGetValue(label, out var list)) labels[label] = list = new List<UnityEngine.Object>();
            list.Add(asset);
        }

        internal static IEnumerable<UnityEngine.Object> Get(string label)
            => label != null && labels.TryGetValue(label, out var list) ? list.ToArray() : new UnityEngine.Object[0];

        /// <summary>Clears the labels and the rendering statics (active render texture, temporaries, shaders, pipeline asset).</summary>
        public static void Reset()
        {
            labels.Clear();
            UnityEngine.RenderTexture.ResetStatics();
            UnityEngine.Texture2D.ResetStatics();
            UnityEngine.Shader.ResetStatics();
            UnityEngine.Rendering.GraphicsSettings.defaultRenderPipeline = null;
        }
    }
}
