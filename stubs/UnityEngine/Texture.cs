// Stand-in for UnityEngine's Texture, Texture2D and Font (not the real engine): a texture is a plain pixel buffer in
// memory (no GPU); a font is a named asset.
using System;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public partial class Texture : Object
    {
        protected int _width;
        protected int _height;

        public int width => _width;
        public int height => _height;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; } = TextureWrapMode.Repeat;
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            format = textureFormat;
            _pixels = new Color[width * height];
        }

        public TextureFormat format { get; }

        private int Index(int x, int y)
        {
            if (wrapMode == TextureWrapMode.Clamp)
                return Math.Clamp(y, 0, _height - 1) * _width + Math.Clamp(x, 0, _width - 1);
            int px = ((x % _width) + _width) % _width, py = ((y % _height) + _height) % _height;
            return py * _width + px;
        }

        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;
        public Color GetPixel(int x, int y) => _pixels[Index(x, y)];
        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public void SetPixels(Color[] colors)
        {
            if (colors.Length != _pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, _pixels, colors.Length);
        }

        // No GPU here: the pixel buffer is the texture, so there is nothing to upload.
        public void Apply() { }
        public void Apply(bool updateMipmaps) { }
    }

    public partial class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }
}
