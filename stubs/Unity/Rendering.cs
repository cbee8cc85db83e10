// Stand-in for the Unity engine (UnityEngine, UnityEngine.Rendering, UnityEngine.ImageConversion): shaders,
// materials, textures, sprites, meshes and renderers hold their data and draw nothing; ImageConversion
// gives a texture a PNG's size, read from its header, and leaves it blank.
using System;
using System.Collections.Generic;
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
            // Unity's Shader.Find returns null for a name it cannot find. This stub never does.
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
            // The format and mipChain arguments are ignored here. Pixels are always kept as
            // Color32 and start out zeroed.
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

        /// <summary>
        /// UVs for any channel but 0 are dropped here. Unity keeps the higher channels as the
        /// further UV sets.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) { if (channel == 0) uv = uvs.ToArray(); }

        /// <summary>
        /// The submesh index is ignored here, and the list replaces all triangles. Unity keeps
        /// separate triangles for each submesh.
        /// </summary>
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
        /// <summary>Resizes the texture to the PNG's width and height, read from its header (big-endian at
        /// bytes 16..23), and leaves it blank: the mod only ever loads its blank placeholder icon.</summary>
        public static bool LoadImage(Texture2D tex, byte[] data)
        {
            // Unity's LoadImage also accepts JPG data and decodes the pixels. Here only the PNG
            // signature is checked, and any other data gives false.
            if (data == null || data.Length < 24 || data[1] != (byte)'P' || data[2] != (byte)'N' || data[3] != (byte)'G') return false;
            int w = (data[16] << 24) | (data[17] << 16) | (data[18] << 8) | data[19];
            int h = (data[20] << 24) | (data[21] << 16) | (data[22] << 8) | data[23];
            if (w <= 0 || h <= 0) return false;
            tex.Resize(w, h);
            return true;
        }
    }
}
