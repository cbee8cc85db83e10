// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.ImageConversion): shaders,
// materials, textures, sprites, meshes and renderers hold their data and draw nothing; ImageConversion
// decodes a PNG (8-bit RGB/RGBA, non-interlaced) into a texture's pixels.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
}

namespace UnityEngine
{
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1, Mirror = 2, MirrorOnce = 3 }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> s_Shaders = new Dictionary<string, Shader>();

        /// <summary>Every name gives a shader (the same one for the same name while it lives).</summary>
        public static Shader Find(string name)
        {
            Shader s;
            if (!s_Shaders.TryGetValue(name, out s) || s == null)
                s_Shaders[name] = s = new Shader { name = name };
            return s;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> m_Properties = new Dictionary<string, object>();
        private readonly HashSet<string> m_Keywords = new HashSet<string>();

        public Material(Shader shader)
        {
            this.shader = shader;
            name = (object)shader != null ? shader.name : "";
        }

        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            foreach (var kv in source.m_Properties) m_Properties[kv.Key] = kv.Value;
            m_Keywords.UnionWith(source.m_Keywords);
        }

        public Shader shader { get; set; }

        /// <summary>The stand-in's shaders take every property.</summary>
        public bool HasProperty(string name) { return (object)shader != null; }

        public void SetColor(string name, Color value) { m_Properties[name] = value; }

        public Color GetColor(string name) { object v; return m_Properties.TryGetValue(name, out v) && v is Color c ? c : Color.white; }

        public void SetFloat(string name, float value) { m_Properties[name] = value; }

        public void SetTexture(string name, Texture value) { m_Properties[name] = value; }

        public Texture GetTexture(string name) { object v; return m_Properties.TryGetValue(name, out v) ? v as Texture : null; }

        public void EnableKeyword(string keyword) { m_Keywords.Add(keyword); }
    }

    public class Texture : Object
    {
        public int width { get; internal set; }

        public int height { get; internal set; }

        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;

        public TextureWrapMode wrapMode { get; set; }
    }

    public sealed class Texture2D : Texture
    {
        internal Color32[] m_Pixels;

        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            Resize(width, height);
        }

        internal void Resize(int width, int height)
        {
            this.width = width;
            this.height = height;
            m_Pixels = new Color32[width * height];
        }

        /// <summary>Rows run bottom to top, as in Unity.</summary>
        public void SetPixel(int x, int y, Color color) { m_Pixels[y * width + x] = color; }

        public void SetPixels32(Color32[] colors) { Array.Copy(colors, m_Pixels, m_Pixels.Length); }

        public Color32[] GetPixels32() { return (Color32[])m_Pixels.Clone(); }

        /// <summary>Nothing to upload: the pixels are the texture.</summary>
        public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }

        public Rect rect { get; private set; }

        public Vector2 pivot { get; private set; }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
        {
            return new Sprite { texture = texture, rect = rect, pivot = pivot };
        }
    }

    public sealed class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];

        public int[] triangles { get; set; } = new int[0];

        public Vector2[] uv { get; set; } = new Vector2[0];

        public Color32[] colors32 { get; set; } = new Color32[0];

        public void SetVertices(List<Vector3> inVertices) { vertices = inVertices.ToArray(); }

        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        public void SetTriangles(List<int> triangles, int submesh) { this.triangles = triangles.ToArray(); }

        /// <summary>Nothing is drawn, so no bounds are kept.</summary>
        public void RecalculateBounds() { }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public class Renderer : Component
    {
        private Material m_SharedMaterial;
        private bool m_OwnMaterial;

        public bool receiveShadows { get; set; } = true;

        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;

        public Material sharedMaterial { get { return m_SharedMaterial; } set { m_SharedMaterial = value; m_OwnMaterial = false; } }

        /// <summary>The renderer's own copy of the shared material, made on first use.</summary>
        public Material material
        {
            get
            {
                if (!m_OwnMaterial && m_SharedMaterial != null)
                {
                    m_SharedMaterial = new Material(m_SharedMaterial) { name = m_SharedMaterial.name + " (Instance)" };
                    m_OwnMaterial = true;
                }
                return m_SharedMaterial;
            }
            set { sharedMaterial = value; }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
    }

    public sealed class ParticleSystemRenderer : Renderer
    {
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (8-bit RGB or RGBA, non-interlaced) into the texture, resizing it to the image.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            try
            {
                if (data == null || data.Length < 8 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
                int w = 0, h = 0, colorType = -1;
                var idat = new MemoryStream();
                for (int p = 8; p + 8 <= data.Length;)
                {
                    int len = (data[p] << 24) | (data[p + 1] << 16) | (data[p + 2] << 8) | data[p + 3];
                    string type = System.Text.Encoding.ASCII.GetString(data, p + 4, 4);
                    int d = p + 8;
                    if (type == "IHDR")
                    {
                        w = (data[d] << 24) | (data[d + 1] << 16) | (data[d + 2] << 8) | data[d + 3];
                        h = (data[d + 4] << 24) | (data[d + 5] << 16) | (data[d + 6] << 8) | data[d + 7];
                        colorType = data[d + 9];
                        if (data[d + 8] != 8 || data[d + 12] != 0 || (colorType != 2 && colorType != 6)) return false;
                    }
                    else if (type == "IDAT") idat.Write(data, d, len);
                    else if (type == "IEND") break;
                    p = d + len + 4;
                }
                if (w <= 0 || h <= 0) return false;
                int bpp = colorType == 6 ? 4 : 3, stride = w * bpp;
                var raw = new byte[h * (stride + 1)];
                idat.Position = 0;
                using (var z = new ZLibStream(idat, CompressionMode.Decompress))
                {
                    int read = 0, n;
                    while (read < raw.Length && (n = z.Read(raw, read, raw.Length - read)) > 0) read += n;
                    if (read < raw.Length) return false;
                }
                var cur = new byte[stride];
                var prev = new byte[stride];
                tex.Resize(w, h);
                for (int y = 0; y < h; y++)
                {
                    int filter = raw[y * (stride + 1)];
                    Array.Copy(raw, y * (stride + 1) + 1, cur, 0, stride);
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0;
                        int add;
                        switch (filter)
                        {
                            case 0: add = 0; break;
                            case 1: add = a; break;
                            case 2: add = b; break;
                            case 3: add = (a + b) / 2; break;
                            case 4: add = Paeth(a, b, c); break;
                            default: return false;
                        }
                        cur[i] = (byte)(cur[i] + add);
                    }
                    // PNG rows run top to bottom, the texture's bottom to top.
                    int row = (h - 1 - y) * w;
                    for (int x = 0; x < w; x++)
                        tex.m_Pixels[row + x] = new Color32(cur[x * bpp], cur[x * bpp + 1], cur[x * bpp + 2], bpp == 4 ? cur[x * bpp + 3] : (byte)255);
                    var t = prev; prev = cur; cur = t;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
