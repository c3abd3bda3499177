// Stand-in for Unity's UnityEngine.Texture, Texture2D, Sprite, Font, Resources and ScreenCapture.
// Pixels live in a managed array; nothing is rendered.
using System;

namespace UnityEngine
{
    /// <summary>
    /// Keeps a texture's pixels as a Color32 array of width times height. SetPixels32 copies pixels
    /// in and GetPixels32 clones them out, and both throw once Apply has made the texture
    /// unreadable.
    /// </summary>
    public enum TextureFormat
    {
        Alpha8 = 1,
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
        Clamp = 1,
        Mirror = 2,
        MirrorOnce = 3
    }

    public abstract class Texture : Object
    {
        public abstract int width { get; }

        public abstract int height { get; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public sealed class Texture2D : Texture
    {
        private Color32[] m_Pixels;
        private int m_Width;
        private int m_Height;

        public Texture2D(int width, int height)
            : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            // textureFormat and mipChain are ignored here, and no mip levels exist, unlike in
            // Unity.
            Reinitialize(width, height);
            isReadable = true;
        }

        public bool isReadable { get; private set; }

        public override int width
        {
            get { return m_Width; }
        }

        public override int height
        {
            get { return m_Height; }
        }

        public bool Reinitialize(int width, int height)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("Texture2D: width and height must be positive (" + width + "x" + height + ")");
            }
            m_Width = width;
            m_Height = height;
            m_Pixels = new Color32[width * height];
            return true;
        }

        public void SetPixels32(Color32[] colors)
        {
            CheckReadable();
            if (colors == null || colors.Length != m_Pixels.Length)
            {
                throw new ArgumentException("Texture2D.SetPixels32: array size " + (colors == null ? 0 : colors.Length)
                    + " does not match " + m_Width + "x" + m_Height);
            }
            Array.Copy(colors, m_Pixels, colors.Length);
        }

        public Color32[] GetPixels32()
        {
            CheckReadable();
            return (Color32[])m_Pixels.Clone();
        }

        public void Apply()
        {
            Apply(true, false);
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
            if (makeNoLongerReadable)
            {
                isReadable = false;
            }
        }

        private void CheckReadable()
        {
            if (!isReadable)
            {
                throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            }
        }
    }

    public sealed class Sprite : Object
    {
    }

    public sealed class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }
    }

    public static class Resources
    {
        // Unity's built-in resources (e.g. "Arial.ttf", "LegacyRuntime.ttf"): an object of that name.
        public static T GetBuiltinResource<T>(string path) where T : Object, new()
        {
            // A new object is made on each call, whereas Unity returns the same built-in asset.
            T resource = new T();
            resource.name = System.IO.Path.GetFileNameWithoutExtension(path);
            return resource;
        }
    }

    public static class ScreenCapture
    {
        // Nothing is rendered: a blank texture of the screen size.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            Texture2D tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false);
            tex.name = "Screenshot";
            return tex;
        }
    }
}
