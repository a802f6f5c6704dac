// Stand-in for the Unity engine: textures hold a size and pixels (blank unless written); PNG in and out.
using System;
using System.IO;
using System.IO.Compression;

namespace UnityEngine
{
    public enum TextureFormat
    {
        RGB24 = 3,
        RGBA32 = 4,
        RGBAHalf = 17,
    }

    public enum RenderTextureFormat
    {
        ARGB32 = 0,
        ARGBHalf = 2,
    }

    public enum FilterMode
    {
        Point = 0,
        Bilinear = 1,
        Trilinear = 2,
    }

    public enum CubemapFace
    {
        Unknown = -1,
        PositiveX = 0,
        NegativeX = 1,
        PositiveY = 2,
        NegativeY = 3,
        PositiveZ = 4,
        NegativeZ = 5,
    }

    /// <summary>Pixels are kept bottom row first, as Unity's GetPixels gives them.</summary>
    public class Texture : Object
    {
        internal static int s_AnisoMin = 1, s_AnisoMax = 16;

        internal int _width, _height;
        internal bool _eightBit = true, _hasAlpha = true;

        public virtual int width { get => _width; set => _width = value; }
        public virtual int height { get => _height; set => _height = value; }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public int anisoLevel { get; set; } = 1;

        /// <summary>
        /// In this stub the two limits are only stored and nothing reads them back for sampling,
        /// unlike Unity, where they clamp the anisotropic level textures are filtered with.
        /// </summary>
        public static void SetGlobalAnisotropicFilteringLimits(int forcedMin, int globalMax)
        {
            s_AnisoMin = forcedMin;
            s_AnisoMax = globalMax;
        }

        /// <summary>The pixels the GPU side holds (what a blit or camera reads); null when there are none.</summary>
        internal virtual Color[] GpuPixels => null;

        /// <summary>A value as the texture's storage keeps it: 8-bit channels are quantised, a missing alpha reads 1.</summary>
        internal Color Store(Color c)
        {
            if (_eightBit) c = (Color32)c;
            if (!_hasAlpha) c.a = 1f;
            return c;
        }
    }

    public sealed class Texture2D : Texture
    {
        internal Color[] _pixels, _uploaded;
        TextureFormat _format;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }

        /// <summary>
        /// The mipChain argument is ignored here, so only one level of pixels is ever kept, unlike
        /// Unity, which allocates a full mip chain when it is true.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Init(width, height, textureFormat);
        }

        internal void Init(int width, int height, TextureFormat textureFormat)
        {
            if (width < 0 || height < 0) throw new ArgumentException("Texture dimensions must be positive.");
            _width = width;
            _height = height;
            _format = textureFormat;
            _eightBit = textureFormat != TextureFormat.RGBAHalf;
            _hasAlpha = textureFormat != TextureFormat.RGB24;
            _pixels = new Color[width * height];
            for (int i = 0; i < _pixels.Length; i++) _pixels[i] = Store(new Color(0, 0, 0, 0));
            _uploaded = null;
        }

        public override int width { get => _width; set => throw new NotSupportedException("Texture2D width is read-only."); }
        public override int height { get => _height; set => throw new NotSupportedException("Texture2D height is read-only."); }
        public TextureFormat format => _format;

        internal override Color[] GpuPixels => _uploaded;

        public Color[] GetPixels() => (Color[])_pixels.Clone();

        public Color32[] GetPixels32()
        {
            var result = new Color32[_pixels.Length];
            for (int i = 0; i < result.Length; i++) result[i] = _pixels[i];
            return result;
        }

        public void SetPixels(Color[] colors)
        {
            if (colors == null || colors.Length != _pixels.Length)
                throw new ArgumentException("Texture2D.SetPixels: size of data to be filled was larger than the size of data available in the source array.");
            for (int i = 0; i < colors.Length; i++) _pixels[i] = Store(colors[i]);
        }

        /// <summary>Copies the source rectangle (from the bottom left) of the active render texture to (destX, destY).</summary>
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var active = RenderTexture.active;
            int sw = active != null ? active.width : Screen.width, sh = active != null ? active.height : Screen.height;
            Color[] from = active?.GpuPixels;
            int x0 = (int)source.x, y0 = (int)source.y, w = (int)source.width, h = (int)source.height;
            if (x0 < 0 || y0 < 0 || x0 + w > sw || y0 + h > sh)
            {
                Debug.LogError("Trying to read pixel out of bounds");
                return;
            }
            for (int y = 0; y < h; y++)
            {
                int ty = destY + y;
                if (ty < 0 || ty >= _height) continue;
                for (int x = 0; x < w; x++)
                {
                    int tx = destX + x;
                    if (tx < 0 || tx >= _width) continue;
                    // With no render texture active, this stub writes transparent black for every
                    // pixel in range, unlike Unity, which reads the pixels from the screen.
                    Color c = from != null ? from[(y0 + y) * sw + x0 + x] : new Color(0, 0, 0, 0);
                    _pixels[ty * _width + tx] = Store(c);
                }
            }
        }

        /// <summary>Hands the CPU pixels to the GPU side.</summary>
        public void Apply() => _uploaded = (Color[])_pixels.Clone();

        internal void Resize(int width, int height, TextureFormat textureFormat, Color[] pixels)
        {
            Init(width, height, textureFormat);
            SetPixels(pixels);
            Apply();
        }
    }

    public struct RenderTextureDescriptor
    {
        public RenderTextureDescriptor(int width, int height, RenderTextureFormat colorFormat, int depthBufferBits)
        {
            this.width = width;
            this.height = height;
            this.colorFormat = colorFormat;
            this.depthBufferBits = depthBufferBits;
            msaaSamples = 1;
            useMipMap = false;
            autoGenerateMips = true;
        }

        public int width { get; set; }
        public int height { get; set; }
        public RenderTextureFormat colorFormat { get; set; }
        public int depthBufferBits { get; set; }
        public int msaaSamples { get; set; }
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; }
    }

    public sealed class RenderTexture : Texture
    {
        RenderTextureDescriptor _descriptor;
        Color[] _pixels;

        public static RenderTexture active { get; set; }

        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.ARGB32) { }

        public RenderTexture(int width, int height, int depth, RenderTextureFormat format)
            : this(new RenderTextureDescriptor(width, height, format, depth)) { }

        public RenderTexture(RenderTextureDescriptor desc)
        {
            if (desc.msaaSamples < 1) desc.msaaSamples = 1;
            _descriptor = desc;
            _width = desc.width;
            _height = desc.height;
            _eightBit = desc.colorFormat == RenderTextureFormat.ARGB32;
        }

        public RenderTextureDescriptor descriptor => _descriptor;

        public override int width
        {
            get => _width;
            set { if (NotWhileCreated("width")) { _width = value; _descriptor.width = value; } }
        }

        public override int height
        {
            get => _height;
            set { if (NotWhileCreated("height")) { _height = value; _descriptor.height = value; } }
        }

        public int antiAliasing
        {
            get => _descriptor.msaaSamples;
            set { if (NotWhileCreated("antiAliasing")) _descriptor.msaaSamples = value; }
        }

        bool NotWhileCreated(string what)
        {
            if (_pixels == null) return true;
            Debug.LogError("Setting " + what + " of already created render texture is not supported!");
            return false;
        }

        /// <summary>Allocates blank (transparent black) pixels.</summary>
        public bool Create()
        {
            if (_width <= 0 || _height <= 0)
            {
                Debug.LogError("RenderTexture.Create failed: width & height must be larger than 0");
                return false;
            }
            if (_pixels == null) _pixels = new Color[_width * _height];
            return true;
        }

        public bool IsCreated() => _pixels != null;

        public void Release()
        {
            _pixels = null;
            if (active == this) active = null;
        }

        /// <summary>Using a texture that is not created creates it, as the engine does.</summary>
        internal override Color[] GpuPixels
        {
            get
            {
                if (_pixels == null) Create();
                return _pixels;
            }
        }

        internal void Fill(Color color)
        {
            var pixels = GpuPixels;
            if (pixels == null) return;
            Color stored = Store(color);
            for (int i = 0; i < pixels.Length; i++) pixels[i] = stored;
        }
    }

    public sealed class Cubemap : Texture
    {
        readonly Color[][] _faces = new Color[6][];
        readonly Color[][] _uploaded = new Color[6][];
        bool _readable = true;

        /// <summary>
        /// The mipChain argument is ignored, so each face holds a single width by width level,
        /// unlike Unity, which builds mip levels when it is true.
        /// </summary>
        public Cubemap(int width, TextureFormat textureFormat, bool mipChain)
        {
            _width = _height = width;
            _eightBit = textureFormat != TextureFormat.RGBAHalf;
            _hasAlpha = textureFormat != TextureFormat.RGB24;
            for (int i = 0; i < 6; i++) _faces[i] = new Color[width * width];
        }

        public void SetPixels(Color[] colors, CubemapFace face)
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            if (face < CubemapFace.PositiveX || face > CubemapFace.NegativeZ) throw new ArgumentException("Invalid cubemap face.");
            var target = _faces[(int)face];
            if (colors == null || colors.Length != target.Length) throw new ArgumentException("Cubemap.SetPixels: wrong number of pixels.");
            for (int i = 0; i < colors.Length; i++) target[i] = Store(colors[i]);
        }

        /// <summary>Hands the faces to the GPU side; makeNoLongerReadable drops the CPU copy.</summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable)
        {
            if (!_readable) throw new InvalidOperationException("Texture '" + name + "' is not readable.");
            for (int i = 0; i < 6; i++) _uploaded[i] = (Color[])_faces[i].Clone();
            if (makeNoLongerReadable)
            {
                _readable = false;
                for (int i = 0; i < 6; i++) _faces[i] = null;
            }
        }
    }

    public static class Graphics
    {
        /// <summary>
        /// Makes dest the active target and copies the source's pixels into it (nearest sample) when the
        /// source holds any; a material's shader is not run, so a material blit with no source leaves dest.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat)
        {
            RenderTexture.active = dest;
            // A null dest only clears the active target and draws nothing in this stub, unlike
            // Unity, which blits to the screen when dest is null.
            if (dest == null) return;
            Color[] from = source?.GpuPixels, to = dest.GpuPixels;
            if (from == null || to == null) return;
            int sw = source.width, sh = source.height, dw = dest.width, dh = dest.height;
            for (int y = 0; y < dh; y++)
            {
                int sy = Math.Min(sh - 1, y * sh / dh);
                for (int x = 0; x < dw; x++)
                    to[y * dw + x] = dest.Store(from[sy * sw + Math.Min(sw - 1, x * sw / dw)]);
            }
        }
    }

    /// <summary>PNG: 8-bit RGB or RGBA, not interlaced.</summary>
    public static class ImageConversion
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static uint[] s_CrcTable;

        static uint Crc32(byte[] data, int offset, int count)
        {
            if (s_CrcTable == null)
            {
                var table = new uint[256];
                for (uint n = 0; n < 256; n++)
                {
                    uint c = n;
                    for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                    table[n] = c;
                }
                s_CrcTable = table;
            }
            uint crc = 0xFFFFFFFFu;
            for (int i = offset; i < offset + count; i++) crc = s_CrcTable[(crc ^ data[i]) & 0xFF] ^ (crc >> 8);
            return crc ^ 0xFFFFFFFFu;
        }

        static void WriteUInt32(Stream s, uint v)
        {
            s.WriteByte((byte)(v >> 24)); s.WriteByte((byte)(v >> 16)); s.WriteByte((byte)(v >> 8)); s.WriteByte((byte)v);
        }

        static void WriteChunk(Stream s, string type, byte[] data)
        {
            WriteUInt32(s, (uint)data.Length);
            var body = new byte[4 + data.Length];
            for (int i = 0; i < 4; i++) body[i] = (byte)type[i];
            Buffer.BlockCopy(data, 0, body, 4, data.Length);
            s.Write(body, 0, body.Length);
            WriteUInt32(s, Crc32(body, 0, body.Length));
        }

        /// <summary>RGB for a texture without alpha, RGBA otherwise; rows top first.</summary>
        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            int w = tex.width, h = tex.height, channels = tex._hasAlpha ? 4 : 3;
            var raw = new byte[h * (1 + w * channels)];
            int p = 0;
            for (int y = h - 1; y >= 0; y--)
            {
                raw[p++] = 0;
                for (int x = 0; x < w; x++)
                {
                    Color32 c = tex._pixels[y * w + x];
                    raw[p++] = c.r; raw[p++] = c.g; raw[p++] = c.b;
                    if (channels == 4) raw[p++] = c.a;
                }
            }
            byte[] compressed;
            using (var buffer = new MemoryStream())
            {
                using (var z = new ZLibStream(buffer, CompressionLevel.Optimal, true)) z.Write(raw, 0, raw.Length);
                compressed = buffer.ToArray();
            }
            var header = new byte[13];
            header[0] = (byte)(w >> 24); header[1] = (byte)(w >> 16); header[2] = (byte)(w >> 8); header[3] = (byte)w;
            header[4] = (byte)(h >> 24); header[5] = (byte)(h >> 16); header[6] = (byte)(h >> 8); header[7] = (byte)h;
            header[8] = 8; header[9] = (byte)(channels == 4 ? 6 : 2);
            using (var png = new MemoryStream())
            {
                png.Write(Signature, 0, Signature.Length);
                WriteChunk(png, "IHDR", header);
                WriteChunk(png, "IDAT", compressed);
                WriteChunk(png, "IEND", Array.Empty<byte>());
                return png.ToArray();
            }
        }

        /// <summary>Decodes a PNG into tex (resizing it); false when the data is not a PNG this reader takes.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data)
        {
            // Only PNG data is accepted here, and any JPEG input returns false, unlike Unity's
            // LoadImage, which also decodes JPEG.
            if (data == null || data.Length < Signature.Length + 25) return false;
            for (int i = 0; i < Signature.Length; i++) if (data[i] != Signature[i]) return false;
            int pos = Signature.Length, w = 0, h = 0, colorType = -1;
            var idat = new MemoryStream();
            bool header = false;
            while (pos + 12 <= data.Length)
            {
                int length = (data[pos] << 24) | (data[pos + 1] << 16) | (data[pos + 2] << 8) | data[pos + 3];
                if (length < 0 || pos + 12 + length > data.Length) return false;
                string type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                uint crc = (uint)((data[pos + 8 + length] << 24) | (data[pos + 9 + length] << 16) | (data[pos + 10 + length] << 8) | data[pos + 11 + length]);
                if (Crc32(data, pos + 4, 4 + length) != crc) return false;
                int d = pos + 8;
                if (type == "IHDR")
                {
                    if (length != 13) return false;
                    w = (data[d] << 24) | (data[d + 1] << 16) | (data[d + 2] << 8) | data[d + 3];
                    h = (data[d + 4] << 24) | (data[d + 5] << 16) | (data[d + 6] << 8) | data[d + 7];
                    int bitDepth = data[d + 8], compression = data[d + 10], filter = data[d + 11], interlace = data[d + 12];
                    colorType = data[d + 9];
                    if (bitDepth != 8 || (colorType != 2 && colorType != 6) || compression != 0 || filter != 0 || interlace != 0) return false;
                    if (w <= 0 || h <= 0) return false;
                    header = true;
                }
                else if (type == "IDAT") idat.Write(data, d, length);
                else if (type == "IEND") break;
                pos += 12 + length;
            }
            if (!header) return false;
            int channels = colorType == 6 ? 4 : 3, stride = w * channels;
            var raw = new byte[(long)h * (stride + 1)];
            try
            {
                idat.Position = 0;
                using var z = new ZLibStream(idat, CompressionMode.Decompress);
                int read = 0;
                while (read < raw.Length)
                {
                    int n = z.Read(raw, read, raw.Length - read);
                    if (n == 0) return false;
                    read += n;
                }
            }
            catch (InvalidDataException) { return false; }
            var current = new byte[stride];
            var previous = new byte[stride];
            var pixels = new Color[w * h];
            for (int row = 0; row < h; row++)
            {
                int start = row * (stride + 1), filter = raw[start];
                for (int i = 0; i < stride; i++)
                {
                    int x = raw[start + 1 + i], a = i >= channels ? current[i - channels] : 0, b = previous[i], c = i >= channels ? previous[i - channels] : 0;
                    switch (filter)
                    {
                        case 0: break;
                        case 1: x += a; break;
                        case 2: x += b; break;
                        case 3: x += (a + b) / 2; break;
                        case 4:
                            int pa = Math.Abs(b - c), pb = Math.Abs(a - c), pc = Math.Abs(a + b - 2 * c);
                            x += pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
                            break;
                        default: return false;
                    }
                    current[i] = (byte)x;
                }
                int y = h - 1 - row;
                for (int px = 0; px < w; px++)
                {
                    int o = px * channels;
                    pixels[y * w + px] = new Color32(current[o], current[o + 1], current[o + 2], channels == 4 ? current[o + 3] : (byte)255);
                }
                var swap = previous; previous = current; current = swap;
            }
            tex.Resize(w, h, channels == 4 ? TextureFormat.RGBA32 : TextureFormat.RGB24, pixels);
            return true;
        }
    }
}
