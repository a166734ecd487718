// Stand-in for UnityEngine's textures, sprites, shaders and materials: they hold their values and draw nothing.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2
    }

    public enum TextureWrapMode
    {
        Repeat = 0,
        Clamp = 1
    }

    public enum SpriteMeshType
    {
        FullRect = 0,
        Tight = 1
    }

    public partial class Texture : Object
    {
        protected Texture()
        {
        }

        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
    }

    public sealed partial class Texture2D : Texture
    {
        readonly Color[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        /// <summary>
        /// mipChain is ignored and no mipmaps exist, while Unity allocates a mipmap chain when it
        /// is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color[Math.Max(0, width * height)];
        }

        public TextureFormat format { get; }

        /// <summary>
        /// Out-of-range coordinates are dropped here, whereas Unity clamps or repeats them
        /// according to wrapMode.
        /// </summary>
        public void SetPixel(int x, int y, Color color)
        {
            if (x >= 0 && y >= 0 && x < width && y < height)
                pixels[y * width + x] = color;
        }

        /// <summary>
        /// Empty, so nothing is uploaded, unlike Unity, which copies the pixels to the GPU.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false)
        {
        }
    }

    public sealed partial class Sprite : Object
    {
        Sprite()
        {
        }

        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f, uint extrude = 0, SpriteMeshType meshType = SpriteMeshType.Tight, Vector4 border = default)
        {
            return new Sprite
            {
                texture = texture,
                rect = rect,
                pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height),
                pixelsPerUnit = pixelsPerUnit,
                border = border,
                name = texture ? texture.name : ""
            };
        }
    }

    public sealed partial class Shader : Object
    {
        Shader()
        {
        }
    }

    public partial class Material : Object
    {
        public Material(Shader shader)
        {
            this.shader = shader;
            name = shader ? shader.name : "";
        }

        public Shader shader { get; set; }
    }
}
