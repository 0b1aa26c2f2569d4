// Stand-in for UnityEngine's Texture and Texture2D (not the real engine): a texture is a plain pixel buffer in memory
// (no GPU).
namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public partial class Texture : Object
    {
        protected int _width;
        protected int _height;
    }

    public partial class Texture2D : Texture
    {
        private Color[] _pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            _width = width;
            _height = height;
            _pixels = new Color[width * height];
        }

        // Coordinates wrap around (repeat).
        private int Index(int x, int y)
        {
            int px = ((x % _width) + _width) % _width, py = ((y % _height) + _height) % _height;
            return py * _width + px;
        }

        public void SetPixel(int x, int y, Color color) => _pixels[Index(x, y)] = color;

        // No GPU here: the pixel buffer is the texture, so there is nothing to upload.
        public void Apply() { }
    }
}
