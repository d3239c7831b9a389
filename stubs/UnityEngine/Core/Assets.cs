// Stand-in for Unity's texture, sprite, font, material and mesh assets (plain holders, no pixels drawn); not the real engine.
namespace UnityEngine
{
    public class Texture : Object
    {
        public int height { get; protected set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int w, int h, TextureFormat f, bool mipChain)
        {
            height = h;
        }

        /// <summary>No pixels are kept, so there is nothing to upload.</summary>
        public void Apply()
        {
        }

        /// <summary>No renderer draws here, so there are no pixels to read.</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
        }
    }

    /// <summary>A texture a camera draws into (nothing is drawn here).</summary>
    public class RenderTexture : Texture
    {
        private RenderTexture(int h) => height = h;

        public static RenderTexture active { get; set; }

        public static RenderTexture GetTemporary(int w, int h, int d, RenderTextureFormat f) => new RenderTexture(h);

        public static void ReleaseTemporary(RenderTexture t) => DestroyImmediate(t);
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public static Sprite Create(Texture2D t, Rect r, Vector2 pivot) => new Sprite { texture = t, rect = r };
    }

    public class Font : Object
    {
        /// <summary>True for a font made from the fonts of the system.</summary>
        public bool dynamic { get; private set; }

        public static Font CreateDynamicFontFromOSFont(string[] names, int size) => new Font { name = names.Length > 0 ? names[0] : "", dynamic = true };
    }

    public class Material : Object
    {
    }

    public class Mesh : Object
    {
    }

    public enum TextureFormat
    {
        RGBA32 = 4
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0
    }
}
