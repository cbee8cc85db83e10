/*
 * Builds a translucent vertical light beam as a child of a world object from one shared two-quad
 * mesh, one shared generated alpha texture and one material per neon colour, each material copied
 * from a single source material. Attach turns the given colour into a high-saturation,
 * full-brightness colour and looks up or creates the material for it. Only once a material exists
 * does it create the child with a renderer and the spin component. The mesh, texture, source
 * material and per-colour materials are static caches, filled lazily on first use and kept for the
 * process lifetime, so later beams cost only a GameObject. If no source material can be found,
 * Attach does nothing and the warning is logged once.
 */
using EquivalentExchange.Core;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace EquivalentExchange.Drops
{
    // Полупрозрачный медленно вращающийся вертикальный световой столб в неоновом
    // цвете биома над лежащим в мире предметом — как в Epic Loot.
    // Полностью процедурный: два скрещённых квада и сгенерированная текстура.
    // Отсутствие шейдера — столбы отключаются с одним предупреждением.
    public static class LootBeam
    {
        /// <summary>
        /// Name of the child object; Attach looks it up to avoid adding a second beam, and the
        /// shared mesh reuses it as its name.
        /// </summary>
        private const string BeamName = "EEV_LootBeam";

        // Геометрия: ширина 0.55 м у основания, высота 3.5 м, верх — 0.7 ширины основания.
        // Поднят на 2 см над поверхностью.
        private const float Width = 0.55f;
        private const float Height = 3.5f;
        /// <summary>
        /// TopWidth is a ratio, not metres: the top edge is 0.55 × 0.7 = 0.385 m wide.
        /// </summary>
        private const float TopWidth = 0.7f;
        private const float BaseLift = 0.02f;

        // Неоновый цвет: насыщенность не ниже порога; ахроматичным цветам даётся нейтральный оттенок.
        private const float MinSaturation = 0.90f;
        private const float AchromaticHue = 0.50f;

        /// <summary>
        /// Materials keyed by the neon colour packed as 0xRRGGBB from its Color32 form; alpha is
        /// not part of the key because Neon always sets it to 1.
        /// </summary>
        private static readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
        private static Mesh _mesh;   // общий для всех столбов
        private static Texture2D _texture;
        private static Material _sourceMaterial;
        /// <summary>
        /// Keeps the missing-shader warning to a single log line even though every later Attach
        /// retries the lookup.
        /// </summary>
        private static bool _shaderMissingLogged;

        public static void Attach(GameObject root, Color biomeColor)
        {
            if (root == null)
            {
                return;
            }
            // The check only looks at direct children by name, so a root that already carries a
            // beam gets no second one.
            if (root.transform.Find(BeamName) != null)
            {
                return; // идемпотентно: повторный вызов не создаёт второй столб
            }
            // The colour is normalised before the lookup, so different biome colours that map to
            // the same neon RGB share one material.
            Material material = GetMaterial(root, Neon(biomeColor));
            if (material == null)
            {
                return;
            }

            GameObject beam = new GameObject(BeamName, typeof(MeshFilter), typeof(MeshRenderer), typeof(LootBeamSpin));
            // With worldPositionStays false the beam takes the root's local space; the next two
            // lines reset its position and world rotation, and LootBeamSpin overwrites the
            // rotation every frame.
            beam.transform.SetParent(root.transform, false);
            beam.transform.localPosition = Vector3.zero;
            beam.transform.rotation = Quaternion.identity;

            beam.GetComponent<MeshFilter>().sharedMesh = GetMesh();
            MeshRenderer renderer = beam.GetComponent<MeshRenderer>();
            renderer.sharedMaterial = material;
            // Shadows are off because the beam is a translucent glow, not a solid object.
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }

        // Материал на цвет: копия исходного материала частиц с текстурой столба и цветом
        // в _Color/_TintColor; кешируется по RGB.
        private static Material GetMaterial(GameObject root, Color color)
        {
            Color32 key = color;
            // Example: key (255, 0, 128) packs to 0xFF0080, which also gives the material name
            // EEV_LootBeam_FF0080.
            int packed = (key.r << 16) | (key.g << 8) | key.b;
            // The null test also catches a material that Unity has destroyed while it is still in
            // the dictionary; such an entry is rebuilt and overwritten below.
            if (_materials.TryGetValue(packed, out Material cached) && cached != null)
            {
                return cached;
            }

            Material source = ResolveSource(root);
            if (source == null)
            {
                if (!_shaderMissingLogged)
                {
                    _shaderMissingLogged = true;
                    Plugin.Instance?.Log.LogWarning("Столбы: не найден шейдер частиц — световые столбы отключены.");
                }
                return null;
            }

            // The new material keeps the source's shader and settings; only the texture and colour
            // properties the shader actually has are set, so shaders using either _Color or
            // _TintColor get tinted.
            Material material = new Material(source);
            material.name = "EEV_LootBeam_" + packed.ToString("X6");
            if (material.HasProperty("_MainTex"))
            {
                material.SetTexture("_MainTex", GetTexture());
            }
            if (material.HasProperty("_Color"))
            {
                material.SetColor("_Color", color);
            }
            if (material.HasProperty("_TintColor"))
            {
                material.SetColor("_TintColor", color);
            }

            _materials[packed] = material;
            return material;
        }

        // Исходный материал: материал частиц предмета, иначе первый найденный стандартный шейдер.
        private static Material ResolveSource(GameObject root)
        {
            // The first material resolved becomes the source for every later colour, whichever
            // root supplied it.
            if (_sourceMaterial != null)
            {
                return _sourceMaterial;
            }
            // Prefers the particle material already on the item; the particle system's renderer is
            // looked up on the same object as the particle system.
            ParticleSystem particles = root.GetComponent<ParticleSystem>();
            ParticleSystemRenderer renderer = particles != null ? particles.GetComponent<ParticleSystemRenderer>() : null;
            if (renderer != null && renderer.sharedMaterial != null)
            {
                return _sourceMaterial = renderer.sharedMaterial;
            }
            // Fallback shader names are tried in order; the first one found creates a fresh
            // material, which is then cached.
            string[] names = { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Particles/Standard Unlit", "Sprites/Default" };
            foreach (string name in names)
            {
                Shader shader = Shader.Find(name);
                if (shader != null)
                {
                    return _sourceMaterial = new Material(shader);
                }
            }
            return null;
        }

        private static Color Neon(Color color)
        {
            // The value component is discarded because the result always uses full brightness.
            Color.RGBToHSV(color, out float h, out float s, out float _);
            // Below 5% saturation the hue from RGBToHSV carries no colour, so grey and white get
            // hue 0.5; mid-grey becomes about (0.1, 1, 1), a cyan.
            if (s < 0.05f) // белый/серый: нейтральный оттенок
            {
                h = AchromaticHue;
            }
            // A dull green with saturation 0.5 and value 0.4 comes out with saturation 0.9 and
            // value 1; colours already above 0.9 keep their saturation.
            Color neon = Color.HSVToRGB(h, Mathf.Max(s, MinSaturation), 1f);
            neon.a = 1f;
            return neon;
        }

        // Текстура столба: белая, альфа гаснет от основания к верху и от середины к краям;
        // общая прозрачность — BeamOpacity.
        private static Texture2D GetTexture()
        {
            if (_texture != null)
            {
                return _texture;
            }
            const int W = 64;  // поперёк столба
            const int H = 256; // вдоль столба
            Texture2D texture = new Texture2D(W, H, TextureFormat.RGBA32, false);
            texture.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[W * H];
            // Opacity is read only when the texture is first built; because the texture is cached,
            // later changes to the setting do not reach any beam in this process.
            float opacity = MobLootConfig.BeamOpacity;
            for (int y = 0; y < H; y++)
            {
                // t is 0 on the bottom row and 1 on the top row; the mesh maps v = 0 to the base,
                // so row 0 lies at the ground.
                float t = (float)y / (H - 1);
                // The power curve gives 1 at the base, about 0.33 at half height and 0 at the top.
                float vertical = Mathf.Pow(1f - t, 1.6f);
                // The lowest 4% fades in linearly from zero so there is no hard edge at the
                // ground; at t = 0.04 the value is about 0.94.
                if (t < 0.04f)
                {
                    vertical *= t / 0.04f;
                }
                for (int x = 0; x < W; x++)
                {
                    // edge is 0 at the centre column and 1 at both outer columns; 1 − edge² stays
                    // near 1 in the middle and falls to 0 at the sides.
                    float edge = Mathf.Abs((float)x / (W - 1) - 0.5f) * 2f;
                    float horizontal = Mathf.Clamp01(1f - edge * edge);
                    // With the default opacity of 0.10, the brightest pixel is about 0.094, which
                    // is stored as alpha 23.
                    float alpha = vertical * horizontal * opacity;
                    pixels[y * W + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            // Uploads without building mipmaps and makes the texture non-readable, releasing the
            // CPU copy of the pixels.
            texture.Apply(false, true);
            _texture = texture;
            return texture;
        }

        // Два скрещённых двусторонних квада, сужающихся кверху.
        private static Mesh GetMesh()
        {
            if (_mesh != null)
            {
                return _mesh;
            }

            // With these constants, the half widths are 0.275 m at the base and 0.1925 m at the
            // top, and the quads span heights from 0.02 to 3.52 m.
            float halfBase = Width * 0.5f;
            float halfTop = halfBase * TopWidth;
            float bottom = BaseLift;
            float top = BaseLift + Height;

            List<Vector3> vertices = new List<Vector3>();
            List<Vector2> uv = new List<Vector2>();
            List<int> triangles = new List<int>();
            // The first quad lies in the XY plane and the second in the YZ plane, so the beam
            // looks alike from every side as it turns.
            AddQuad(vertices, uv, triangles,
                new Vector3(-halfBase, bottom, 0f), new Vector3(halfBase, bottom, 0f),
                new Vector3(-halfTop, top, 0f), new Vector3(halfTop, top, 0f));
            AddQuad(vertices, uv, triangles,
                new Vector3(0f, bottom, -halfBase), new Vector3(0f, bottom, halfBase),
                new Vector3(0f, top, -halfTop), new Vector3(0f, top, halfTop));

            // White, opaque vertex colours leave the material colour unchanged for shaders that
            // multiply by vertex colour.
            Color32[] colors = new Color32[vertices.Count];
            for (int i = 0; i < colors.Length; i++)
            {
                colors[i] = new Color32(255, 255, 255, 255);
            }

            Mesh mesh = new Mesh();
            mesh.name = BeamName;
            mesh.SetVertices(vertices);
            mesh.SetUVs(0, uv);
            mesh.SetTriangles(triangles, 0);
            mesh.colors32 = colors;
            mesh.RecalculateBounds();
            _mesh = mesh;
            return mesh;
        }

        // Квад с треугольниками на обе стороны.
        private static void AddQuad(List<Vector3> v, List<Vector2> uv, List<int> tris, Vector3 bl, Vector3 br, Vector3 tl, Vector3 tr)
        {
            // Indices are offset by the vertices already in the list, so several quads can share
            // one set of lists.
            int start = v.Count;
            v.Add(bl);
            v.Add(br);
            v.Add(tl);
            v.Add(tr);
            uv.Add(new Vector2(0f, 0f));
            uv.Add(new Vector2(1f, 0f));
            uv.Add(new Vector2(0f, 1f));
            uv.Add(new Vector2(1f, 1f));
            // The first two triangles face one way and the last two repeat them with reversed
            // winding, so the quad shows from both sides even with back-face culling.
            tris.Add(start);
            tris.Add(start + 2);
            tris.Add(start + 1);
            tris.Add(start + 1);
            tris.Add(start + 2);
            tris.Add(start + 3);
            tris.Add(start);
            tris.Add(start + 1);
            tris.Add(start + 2);
            tris.Add(start + 1);
            tris.Add(start + 3);
            tris.Add(start + 2);
        }
    }
}
