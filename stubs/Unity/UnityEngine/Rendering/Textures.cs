// Stand-in for Unity's textures (engine host): no pixels; textures keep their size.
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }

    public partial class Texture : Object
    {
        public int width { get; set; }
        public int height { get; set; }
    }

    public partial class Texture2D : Texture
    {
        public Texture2D(int width, int height, TextureFormat textureFormat = TextureFormat.RGBA32, bool mipChain = true, bool linear = false)
        {
            this.width = width; this.height = height;
        }

        /// <summary>
        /// Both are empty here: no pixels are read from the active render target or uploaded,
        /// unlike Unity, which copies and uploads them.
        /// </summary>
        public void ReadPixels(Rect source, int destX, int destY) { }
        public void Apply() { }

        static Texture2D white;
        public static Texture2D whiteTexture => white != null ? white : white = new Texture2D(4, 4) { name = "UnityWhite" };
        internal static void ResetStatics() => white = null;
    }

    public partial class RenderTexture : Texture
    {
        public int depth { get; set; }
        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) { this.width = width; this.height = height; this.depth = depth; }

        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0)
            => new RenderTexture(width, height, depthBuffer) { name = "TempBuffer" };

        public static void ReleaseTemporary(RenderTexture temp) { }

        internal static void ResetStatics() => active = null;
    }
}
