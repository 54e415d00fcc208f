// Stand-in for Unity's textures (UnityEngine): Texture, Texture2D (pixels kept, PNG/JPG through Stb), arrays, cubes, RenderTexture, ImageConversion, ScreenCapture.
using System;
using System.Buffers.Binary;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20, R8 = 63 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16, ARGBInt = 17, RGB111110Float = 22 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum CubemapFace { Unknown = -1, PositiveX, NegativeX, PositiveY, NegativeY, PositiveZ, NegativeZ }
    public enum RenderTextureSubElement { Color, Depth, Stencil, Default }

    public class Texture : Object
    {
        internal Color[] pixels; // level 0, rows bottom-up, as GetPixels returns them; null when never written
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public virtual TextureDimension dimension { get; set; } = TextureDimension.Tex2D;
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public virtual int mipmapCount => 1;
        public virtual GraphicsFormat graphicsFormat => GraphicsFormat.R8G8B8A8_UNorm;
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero; // no native device behind the stand-in

        internal Color[] Pixels() => pixels ??= new Color[Math.Max(0, width * height)];

        // Nearest-neighbour copy of another texture's kept pixels through uv * scale + offset (what a plain Blit shows here).
        internal void CopyFrom(Texture source, Vector2? scale = null, Vector2? offset = null)
        {
            if (source?.pixels == null) { pixels = null; return; }
            Vector2 s = scale ?? Vector2.one, o = offset ?? Vector2.zero;
            static int At(float uv, int size) => Math.Clamp((int)((uv - MathF.Floor(uv)) * size), 0, size - 1);
            var dst = new Color[width * height];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    dst[y * width + x] = source.pixels[At((y + 0.5f) / height * s.y + o.y, source.height) * source.width + At((x + 0.5f) / width * s.x + o.x, source.width)];
            pixels = dst;
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white, _black, _gray;
        public TextureFormat format { get; private set; }
        readonly int _mips;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear = false)
        {
            this.width = width; this.height = height; format = textureFormat;
            _mips = mipChain ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
        }

        public static Texture2D whiteTexture => _white ??= Filled("UnityWhite", Color.white);
        public static Texture2D blackTexture => _black ??= Filled("UnityBlack", new Color(0, 0, 0, 0));
        public static Texture2D grayTexture => _gray ??= Filled("UnityGrey", new Color(0.5f, 0.5f, 0.5f, 0.5f));
        static Texture2D Filled(string name, Color c)
        {
            var t = new Texture2D(4, 4) { name = name };
            Array.Fill(t.Pixels(), c);
            return t;
        }

        public override int mipmapCount => _mips;
        public override GraphicsFormat graphicsFormat => GraphicsFormats.Of(format);

        public Color[] GetPixels() => (Color[])Pixels().Clone();
        public Color32[] GetPixels32() => Array.ConvertAll(Pixels(), c => (Color32)c);
        /// <summary>
        /// Any array length is taken as the new pixels. Unity checks the length against width *
        /// height for the mip level instead.
        /// </summary>
        public void SetPixels(Color[] colors) => pixels = (Color[])colors.Clone();
        public void SetPixels32(Color32[] colors) => pixels = Array.ConvertAll(colors, c => (Color)c);
        /// <summary>
        /// Coordinates are neither clamped nor repeated, as Unity does according to wrapMode. An x
        /// past the width lands on the next row, and an index outside the array throws.
        /// </summary>
        public void SetPixel(int x, int y, Color color) => Pixels()[y * width + x] = color;
        /// <summary>
        /// Readers use the kept pixels directly, so changes show without Apply. In Unity, the GPU
        /// copy changes only on Apply, and makeNoLongerReadable makes later pixel reads fail; here
        /// it has no effect.
        /// </summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }

        // Copies the region of RenderTexture.active (its kept pixels, else black) into this texture at (destX, destY).
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            var src = RenderTexture.active;
            var dst = Pixels();
            for (int y = 0; y < (int)source.height; y++)
                for (int x = 0; x < (int)source.width; x++)
                {
                    int sx = (int)source.x + x, sy = (int)source.y + y, dx = destX + x, dy = destY + y;
                    if (dx < 0 || dy < 0 || dx >= width || dy >= height) continue;
                    dst[dy * width + dx] = src?.pixels != null && sx < src.width && sy < src.height ? src.pixels[sy * src.width + sx] : new Color(0, 0, 0, 1);
                }
        }

        // Level 0 of the raw data in the texture's format becomes its pixels.
        public void LoadRawTextureData(byte[] data) => pixels = GraphicsFormats.Decode(data, Math.Min(width * height, data.Length / GraphicsFormats.Size(graphicsFormat)), graphicsFormat);

        internal void Load(int w, int h, byte[] rgba)
        {
            width = w; height = h; format = TextureFormat.RGBA32;
            pixels = new Color[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int o = ((h - 1 - y) * w + x) * 4;
                    pixels[y * w + x] = new Color32(rgba[o], rgba[o + 1], rgba[o + 2], rgba[o + 3]);
                }
        }

        byte[] Rows(int components)
        {
            var px = Pixels();
            var data = new byte[width * height * components];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    Color32 c = px[y * width + x];
                    int o = ((height - 1 - y) * width + x) * components;
                    data[o] = c.r; data[o + 1] = c.g; data[o + 2] = c.b;
                    if (components == 4) data[o + 3] = c.a;
                }
            return data;
        }

        public byte[] EncodeToPNG()
        {
            using var s = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(Rows(4), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, s);
            return s.ToArray();
        }

        public byte[] EncodeToJPG(int quality = 75)
        {
            using var s = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WriteJpg(Rows(3), width, height, StbImageWriteSharp.ColorComponents.RedGreenBlue, s, quality);
            return s.ToArray();
        }
    }

    public static class ImageConversion
    {
        // Raw texels, rows bottom-up as textures hold them, to PNG; 16-bit formats give a 16-bit PNG.
        public static byte[] EncodeArrayToPNG(byte[] array, GraphicsFormat format, uint width, uint height, uint rowBytes = 0)
        {
            int w = (int)width, h = (int)height, pixel = GraphicsFormats.Size(format), row = rowBytes > 0 ? (int)rowBytes : w * pixel;
            if (format == GraphicsFormat.R16G16B16A16_UNorm) return Png.Write16(array, w, h, row);
            // 8-bit texels (grey, RGB or RGBA by the format's size) straight to Stb, rows flipped to PNG's top-down order; no Unity object, so any thread may call it.
            var data = new byte[w * h * pixel];
            for (int y = 0; y < h; y++) Array.Copy(array, y * row, data, (h - 1 - y) * w * pixel, w * pixel);
            using var s = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(data, w, h, (StbImageWriteSharp.ColorComponents)pixel, s);
            return s.ToArray();
        }

        // Decodes PNG/JPG bytes into the texture (resized to the image); false for bytes that are no image.
        public static bool LoadImage(Texture2D tex, byte[] data, bool markNonReadable = false)
        {
            try
            {
                var img = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha);
                tex.Load(img.Width, img.Height, img.Data);
                return true;
            }
            catch (Exception) { return false; }
        }
    }

    // Minimal PNG writer for 16-bit RGBA (Stb writes 8-bit only): unfiltered rows top-down, zlib-compressed, big-endian samples.
    static class Png
    {
        static readonly uint[] Crc = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        internal static byte[] Write16(byte[] data, int w, int h, int rowBytes)
        {
            var packed = new MemoryStream();
            using (var z = new ZLibStream(packed, CompressionLevel.Fastest, true))
            {
                var line = new byte[1 + w * 8];
                for (int y = h - 1; y >= 0; y--)
                {
                    for (int i = 0; i < w * 4; i++) { int o = y * rowBytes + i * 2; line[1 + i * 2] = data[o + 1]; line[2 + i * 2] = data[o]; }
                    z.Write(line);
                }
            }
            var header = new byte[13];
            BinaryPrimitives.WriteInt32BigEndian(header, w);
            BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), h);
            header[8] = 16; header[9] = 6; // bit depth, colour type RGBA
            var png = new MemoryStream();
            png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
            Chunk(png, "IHDR", header);
            Chunk(png, "IDAT", packed.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var body = Encoding.ASCII.GetBytes(type).Concat(data).ToArray();
            uint crc = 0xFFFFFFFF;
            foreach (var b in body) crc = Crc[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var number = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(number, data.Length); s.Write(number);
            s.Write(body);
            BinaryPrimitives.WriteUInt32BigEndian(number, ~crc); s.Write(number);
        }
    }

    public class Texture2DArray : Texture
    {
        public Texture2DArray(int width, int height, int depth, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width; this.height = height;
            dimension = TextureDimension.Tex2DArray;
        }
        /// <summary>
        /// Pixels, depth and format are not stored, so SetPixels32 and Apply leave the array empty.
        /// Unity stores the colours in the given slice and mip level.
        /// </summary>
        public void SetPixels32(Color32[] colors, int arrayElement, int miplevel = 0) { }
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public class Cubemap : Texture { }

    public struct RenderBuffer { internal RenderTexture owner; }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits) : this()
        {
            this.width = width; this.height = height; this.colorFormat = colorFormat; this.depthBufferBits = depthBufferBits;
            dimension = TextureDimension.Tex2D; volumeDepth = 1; msaaSamples = 1; sRGB = colorFormat == RenderTextureFormat.ARGB32;
            graphicsFormat = GraphicsFormats.Of(colorFormat, sRGB);
        }
        public int width { get; set; }
        public int height { get; set; }
        public int volumeDepth { get; set; }
        public int msaaSamples { get; set; }
        public int depthBufferBits { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public GraphicsFormat graphicsFormat { get; set; }
        public GraphicsFormat depthStencilFormat => depthBufferBits > 0 ? GraphicsFormat.D24_UNorm_S8_UInt : GraphicsFormat.None;
        public TextureDimension dimension { get; set; }
        public bool enableRandomWrite { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
        public bool sRGB { get; set; }
    }

    public class RenderTexture : Texture
    {
        RenderTextureDescriptor _desc;
        bool _created;
        static RenderTexture _active;

        public RenderTexture(RenderTextureDescriptor desc) { _desc = desc; dimension = desc.dimension; }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : this(width, height, depth, format, RenderTextureReadWrite.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite)
            : this(new RenderTextureDescriptor(width, height, format, depth) { sRGB = readWrite == RenderTextureReadWrite.sRGB }) { }
        public RenderTexture(int width, int height, int depth, GraphicsFormat format)
            : this(new RenderTextureDescriptor(width, height, RenderTextureFormat.Default, depth) { graphicsFormat = format }) { }

        public static RenderTexture active { get => _active; set { _active = value; value?.Create(); } }

        /// <summary>
        /// Each call makes a new texture. Unity returns a pooled texture left by an earlier
        /// ReleaseTemporary when the settings match, and ReleaseTemporary gives it back to that
        /// pool rather than destroying it.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default,
            RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new(width, height, depthBuffer, format, readWrite) { name = "TempBuffer" };
        public static void ReleaseTemporary(RenderTexture temp) { temp?.Release(); Destroy(temp); }

        public RenderTextureDescriptor descriptor => _desc;
        public override int width { get => _desc.width; set => _desc.width = value; }
        public override int height { get => _desc.height; set => _desc.height = value; }
        public override TextureDimension dimension { get => _desc.dimension; set => _desc.dimension = value; }
        public int volumeDepth { get => _desc.volumeDepth; set => _desc.volumeDepth = value; }
        public int antiAliasing { get => _desc.msaaSamples; set => _desc.msaaSamples = value; }
        public RenderTextureFormat format { get => _desc.colorFormat; set { _desc.colorFormat = value; _desc.graphicsFormat = GraphicsFormats.Of(value, _desc.sRGB); } }
        public override GraphicsFormat graphicsFormat => _desc.graphicsFormat;
        public GraphicsFormat depthStencilFormat => _desc.depthStencilFormat;
        public bool enableRandomWrite { get => _desc.enableRandomWrite; set => _desc.enableRandomWrite = value; }
        public bool useMipMap { get => _desc.useMipMap; set => _desc.useMipMap = value; }
        public bool autoGenerateMips { get => _desc.autoGenerateMips; set => _desc.autoGenerateMips = value; }
        public override int mipmapCount => useMipMap ? 1 + (int)Math.Floor(Math.Log2(Math.Max(1, Math.Max(width, height)))) : 1;
        public RenderBuffer colorBuffer => new() { owner = this };
        public RenderBuffer depthBuffer => new() { owner = this };

        public bool Create() { _created = true; return true; }
        public bool IsCreated() => _created;
        public void Release() { _created = false; pixels = null; }
        /// <summary>
        /// No mip levels are kept beyond level 0, so there is nothing to fill. Unity computes the
        /// lower levels from level 0 on the GPU.
        /// </summary>
        public void GenerateMips() { }
    }

    public static class ScreenCapture
    {
        // Nothing is drawn by the stand-in, so the screen is black.
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var t = new Texture2D(Math.Max(1, Screen.width), Math.Max(1, Screen.height), TextureFormat.RGBA32, false);
            Array.Fill(t.Pixels(), new Color(0, 0, 0, 1));
            return t;
        }
        public static void CaptureScreenshotIntoRenderTexture(RenderTexture renderTexture) => Array.Fill(renderTexture.Pixels(), new Color(0, 0, 0, 1));
        public static void CaptureScreenshot(string filename)
        {
            var t = CaptureScreenshotAsTexture();
            // The file is written at once. Unity captures at the end of the current frame, so
            // there the file appears only later.
            File.WriteAllBytes(filename, t.EncodeToPNG());
            Object.Destroy(t);
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum TextureDimension { Unknown = -1, None = 0, Any = 1, Tex2D = 2, Tex3D = 3, Cube = 4, Tex2DArray = 5, CubeArray = 6 }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum GraphicsFormat
    {
        None, R8_UNorm, R8G8B8_SRGB, R8G8B8_UNorm, R8G8B8A8_SRGB, R8G8B8A8_UNorm, R16_SFloat, R16G16_SFloat, R16G16B16A16_SFloat, R16G16B16A16_UNorm,
        R32_SFloat, R32G32_SFloat, R32G32B32A32_SFloat, R32G32_UInt, R32G32B32A32_SInt, B10G11R11_UFloatPack32, D24_UNorm_S8_UInt
    }
    public enum DefaultFormat { LDR, HDR }

    // Maps the classic format enums to GraphicsFormat, and converts texels between colours and a format's bytes
    // (unorm 8/16 bit, half and float channels; integer and packed formats read as zero).
    static class GraphicsFormats
    {
        internal static GraphicsFormat Of(TextureFormat f) => f switch
        {
            TextureFormat.RHalf => GraphicsFormat.R16_SFloat, TextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat,
            TextureFormat.RGBAHalf => GraphicsFormat.R16G16B16A16_SFloat, TextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            TextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat, TextureFormat.RGBAFloat => GraphicsFormat.R32G32B32A32_SFloat,
            TextureFormat.R8 => GraphicsFormat.R8_UNorm, TextureFormat.RGB24 => GraphicsFormat.R8G8B8_UNorm, _ => GraphicsFormat.R8G8B8A8_UNorm
        };
        internal static GraphicsFormat Of(RenderTextureFormat f, bool sRGB) => f switch
        {
            RenderTextureFormat.ARGBHalf or RenderTextureFormat.DefaultHDR => GraphicsFormat.R16G16B16A16_SFloat,
            RenderTextureFormat.ARGBFloat => GraphicsFormat.R32G32B32A32_SFloat, RenderTextureFormat.RGFloat => GraphicsFormat.R32G32_SFloat,
            RenderTextureFormat.RGHalf => GraphicsFormat.R16G16_SFloat, RenderTextureFormat.RFloat => GraphicsFormat.R32_SFloat,
            RenderTextureFormat.RHalf => GraphicsFormat.R16_SFloat, RenderTextureFormat.R8 => GraphicsFormat.R8_UNorm,
            RenderTextureFormat.ARGBInt => GraphicsFormat.R32G32B32A32_SInt, RenderTextureFormat.RGB111110Float => GraphicsFormat.B10G11R11_UFloatPack32,
            RenderTextureFormat.Depth => GraphicsFormat.None,
            _ => sRGB ? GraphicsFormat.R8G8B8A8_SRGB : GraphicsFormat.R8G8B8A8_UNorm
        };

        // Channels, bytes per channel and kind: 'u' unorm, 'h' half, 'f' float, 'i' not converted.
        static (int channels, int size, char kind) Layout(GraphicsFormat f) => f switch
        {
            GraphicsFormat.R8_UNorm => (1, 1, 'u'), GraphicsFormat.R8G8B8_SRGB or GraphicsFormat.R8G8B8_UNorm => (3, 1, 'u'),
            GraphicsFormat.R16_SFloat => (1, 2, 'h'), GraphicsFormat.R16G16_SFloat => (2, 2, 'h'), GraphicsFormat.R16G16B16A16_SFloat => (4, 2, 'h'),
            GraphicsFormat.R16G16B16A16_UNorm => (4, 2, 'u'), GraphicsFormat.R32_SFloat => (1, 4, 'f'), GraphicsFormat.R32G32_SFloat => (2, 4, 'f'),
            GraphicsFormat.R32G32B32A32_SFloat => (4, 4, 'f'), GraphicsFormat.R32G32_UInt => (2, 4, 'i'), GraphicsFormat.R32G32B32A32_SInt => (4, 4, 'i'),
            GraphicsFormat.B10G11R11_UFloatPack32 or GraphicsFormat.D24_UNorm_S8_UInt or GraphicsFormat.None => (1, 4, 'i'),
            _ => (4, 1, 'u')
        };
        internal static int Size(TextureFormat f) => Size(Of(f));
        internal static int Size(GraphicsFormat f) { var l = Layout(f); return l.channels * l.size; }

        internal static byte[] Encode(Color[] pixels, GraphicsFormat f)
        {
            var (channels, size, kind) = Layout(f);
            var bytes = new byte[pixels.Length * channels * size];
            if (kind == 'i') return bytes;
            for (int p = 0, o = 0; p < pixels.Length; p++)
                for (int c = 0; c < channels; c++, o += size)
                {
                    float v = pixels[p][c];
                    var at = bytes.AsSpan(o);
                    if (kind == 'h') BitConverter.TryWriteBytes(at, (Half)v);
                    else if (kind == 'f') BitConverter.TryWriteBytes(at, v);
                    else if (size == 2) BitConverter.TryWriteBytes(at, (ushort)MathF.Round(Math.Clamp(v, 0f, 1f) * 65535f));
                    else bytes[o] = (byte)MathF.Round(Math.Clamp(v, 0f, 1f) * 255f);
                }
            return bytes;
        }

        internal static Color[] Decode(byte[] bytes, int count, GraphicsFormat f)
        {
            var (channels, size, kind) = Layout(f);
            var pixels = new Color[count];
            for (int p = 0, o = 0; p < count; p++)
            {
                var c = new Color(0, 0, 0, 1);
                for (int k = 0; k < channels; k++, o += size)
                    c[k] = kind switch
                    {
                        'h' => (float)BitConverter.ToHalf(bytes, o), 'f' => BitConverter.ToSingle(bytes, o), 'i' => 0f,
                        _ => size == 2 ? BitConverter.ToUInt16(bytes, o) / 65535f : bytes[o] / 255f
                    };
                pixels[p] = c;
            }
            return pixels;
        }
    }
}
