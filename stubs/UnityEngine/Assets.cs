// Stand-in for Unity's media assets (Texture2D, Sprite, RenderTexture, Cubemap, AudioClip): they hold their bytes, size and samples.
using System;

namespace UnityEngine
{
    public enum TextureFormat
    {
        Alpha8 = 1,
        RGB24 = 3,
        RGBA32 = 4,
        ARGB32 = 5,
        DXT1 = 10,
        DXT5 = 12
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        Depth = 1,
        ARGBHalf = 2,
        Default = 7,
        DefaultHDR = 9
    }

    public enum FilterMode
    {
        Point,
        Bilinear,
        Trilinear
    }

    public enum TextureWrapMode
    {
        Repeat,
        Clamp,
        Mirror,
        MirrorOnce
    }

    public class Texture : Object
    {
        public virtual int width { get; set; }

        public virtual int height { get; set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true)
        {
        }

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
        }

        public TextureFormat format { get; private set; }

        /// <summary>The encoded image the texture was loaded from (PNG or JPEG), if any.</summary>
        internal byte[] EncodedBytes { get; private set; }

        public static Texture2D whiteTexture => new Texture2D(4, 4) { name = "White" };

        public static Texture2D blackTexture => new Texture2D(4, 4) { name = "Black" };

        internal bool Load(byte[] data)
        {
            if (data == null || !TryReadSize(data, out int w, out int h))
            {
                return false;
            }

            width = w;
            height = h;
            EncodedBytes = (byte[])data.Clone();
            return true;
        }

        public void Apply()
        {
        }

        public void Apply(bool updateMipmaps, bool makeNoLongerReadable = false)
        {
        }

        public bool Reinitialize(int width, int height)
        {
            this.width = width;
            this.height = height;
            return true;
        }

        private static bool TryReadSize(byte[] data, out int width, out int height)
        {
            width = height = 0;
            if (data.Length >= 24 && data[0] == 0x89 && data[1] == 'P' && data[2] == 'N' && data[3] == 'G')
            {
                width = BigEndian(data, 16);
                height = BigEndian(data, 20);
                return width > 0 && height > 0;
            }

            if (data.Length > 4 && data[0] == 0xFF && data[1] == 0xD8)
            {
                int i = 2;
                while (i + 9 < data.Length)
                {
                    if (data[i] != 0xFF)
                    {
                        return false;
                    }

                    byte marker = data[i + 1];
                    int length = (data[i + 2] << 8) | data[i + 3];
                    if (marker >= 0xC0 && marker <= 0xCF && marker != 0xC4 && marker != 0xC8 && marker != 0xCC)
                    {
                        height = (data[i + 5] << 8) | data[i + 6];
                        width = (data[i + 7] << 8) | data[i + 8];
                        return width > 0 && height > 0;
                    }

                    i += 2 + length;
                }
            }

            return false;
        }

        private static int BigEndian(byte[] data, int offset)
            => (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
    }

    public static class ImageConversion
    {
        /// <summary>Loads a PNG or JPEG into the texture, which takes the image's size; false when the bytes are not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data) => tex.Load(data);

        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable) => tex.Load(data);

        public static byte[] EncodeToPNG(this Texture2D tex) => tex.EncodedBytes != null ? (byte[])tex.EncodedBytes.Clone() : Array.Empty<byte>();
    }

    public class RenderTexture : Texture
    {
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default)
        {
        }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
        {
            this.width = width;
            this.height = height;
            this.depth = depth;
            this.format = format;
        }

        public int depth { get; set; }

        public RenderTextureFormat format { get; set; }

        public static RenderTexture active { get; set; }

        public bool Create() => true;

        public void Release()
        {
        }
    }

    public class Cubemap : Texture
    {
    }

    public sealed class Sprite : Object
    {
        private Sprite(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit)
        {
            this.texture = texture;
            this.rect = rect;
            this.pivot = pivot;
            this.pixelsPerUnit = pixelsPerUnit;
            name = texture != null ? texture.name : "";
        }

        public Texture2D texture { get; }

        public Rect rect { get; }

        public Vector2 pivot { get; }

        public float pixelsPerUnit { get; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite(texture, rect, pivot, 100f);

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => new Sprite(texture, rect, pivot, pixelsPerUnit);
    }

    public sealed class AudioClip : Object
    {
        private float[] _data;

        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
            _data = new float[lengthSamples * channels];
        }

        public int samples { get; }

        public int channels { get; }

        public int frequency { get; }

        public float length => frequency == 0 ? 0f : (float)samples / frequency;

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip(name, lengthSamples, channels, frequency);

        public bool GetData(float[] data, int offsetSamples)
        {
            Array.Copy(_data, offsetSamples * channels, data, 0, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            Array.Copy(data, 0, _data, offsetSamples * channels, Math.Min(data.Length, _data.Length - offsetSamples * channels));
            return true;
        }
    }
}
