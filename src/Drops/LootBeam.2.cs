using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;
namespace EquivalentExchange.Drops
{
public static class LootBeam
{
private const string BeamName = "EEV_LootBeam";
private const float Width = 0.55f;
private const float Height = 3.5f;
private const float TopWidth = 0.7f;
private const float BaseLift = 0.02f;
private const float Opacity = 0.5f;
private const float MinSaturation = 0.9f;
private const float AchromaticHue = 0.5f;
private static readonly Dictionary<int, Material> _materials = new Dictionary<int, Material>();
private static Mesh _mesh;
private static Texture2D _texture;
private static Material _sourceMaterial;
private static bool _shaderMissingLogged;
public static void Attach(GameObject root, Color biomeColor)
{
// A child already named EEV_LootBeam means this object has a beam, so a second Awake adds no
// second one.
if (!((Object)root == (Object)null) && !((Object)root.transform.Find("EEV_LootBeam") != (Object)null))
{
Material material = GetMaterial(root, Neon(biomeColor));
if (!((Object)material == (Object)null))
{
GameObject gameObject = new GameObject("EEV_LootBeam", typeof(MeshFilter), typeof(MeshRenderer), typeof(LootBeamSpin));
gameObject.transform.SetParent(root.transform, worldPositionStays: false);
gameObject.transform.localPosition = Vector3.zero;
gameObject.transform.rotation = Quaternion.identity;
gameObject.GetComponent<MeshFilter>().sharedMesh = GetMesh();
MeshRenderer component = gameObject.GetComponent<MeshRenderer>();
component.sharedMaterial = material;
component.shadowCastingMode = ShadowCastingMode.Off;
component.receiveShadows = false;
}
}
}
private static Material GetMaterial(GameObject root, Color color)
{
Color32 color32 = color;
// Key packs 8-bit RGB, e.g. (255,26,26) gives 0xFF1A1A; colours equal at byte precision share one
// material.
int key = (color32.r << 16) | (color32.g << 8) | color32.b;
// A cached material that Unity has destroyed is built again.
if (_materials.TryGetValue(key, out var cached) && (Object)cached != (Object)null)
{
return cached;
}
Material material = ResolveSource(root);
if ((Object)material == (Object)null)
{
// Logged once only; after that a missing shader silently returns null and no beam is made.
if (!_shaderMissingLogged)
{
_shaderMissingLogged = true;
Plugin.Instance?.Log.LogWarning((object)"Столбы: не найден шейдер частиц — световые столбы отключены.");
}
return null;
}
Material beamMaterial = new Material(material);
((Object)beamMaterial).name = "EEV_LootBeam_" + key.ToString("X6");
if (beamMaterial.HasProperty("_MainTex"))
{
beamMaterial.SetTexture("_MainTex", GetTexture());
}
if (beamMaterial.HasProperty("_Color"))
{
beamMaterial.SetColor("_Color", color);
}
if (beamMaterial.HasProperty("_TintColor"))
{
beamMaterial.SetColor("_TintColor", color);
}
_materials[key] = beamMaterial;
return beamMaterial;
}
private static Material ResolveSource(GameObject root)
{
// The first source found is kept for every later beam, even if it came from one item's own
// particle material.
if ((Object)_sourceMaterial != (Object)null)
{
return _sourceMaterial;
}
ParticleSystem component = root.GetComponent<ParticleSystem>();
ParticleSystemRenderer particleRenderer = ((!((Object)component != (Object)null)) ? null : ((Component)component).GetComponent<ParticleSystemRenderer>());
if ((Object)particleRenderer != (Object)null && (Object)((Renderer)particleRenderer).sharedMaterial != (Object)null)
{
return _sourceMaterial = ((Renderer)particleRenderer).sharedMaterial;
}
// Tried in order; the first shader found wins.
string[] array = new string[4] { "Legacy Shaders/Particles/Additive", "Particles/Additive", "Particles/Standard Unlit", "Sprites/Default" };
foreach (string name in array)
{
Shader shader = Shader.Find(name);
if ((Object)shader != (Object)null)
{
return _sourceMaterial = new Material(shader);
}
}
return null;
}
private static Color Neon(Color color)
{
Color.RGBToHSV(color, out var H, out var S, out var _);
// Grey or white has no usable hue, so it is forced to 0.5, cyan.
if (S < 0.05f)
{
H = 0.5f;
}
// Saturation at least 0.9 and full value make each biome colour vivid; alpha comes from the
// texture.
Color result = Color.HSVToRGB(H, Mathf.Max(S, 0.9f), 1f);
result.a = 1f;
return result;
}
private static Texture2D GetTexture()
{
if ((Object)_texture != (Object)null)
{
return _texture;
}
Texture2D texture = new Texture2D(64, 256, TextureFormat.RGBA32, mipChain: false)
{
wrapMode = TextureWrapMode.Clamp
};
// 64 wide by 256 high gives 16384 pixels, row-major with index i*64+j.
Color32[] array = new Color32[16384];
for (int i = 0; i < 256; i++)
{
float v = (float)i / 255f;
// Fades upward, e.g. v=0.5 gives (0.5)^1.6 ≈ 0.33.
float verticalFade = Mathf.Pow(1f - v, 1.6f);
if (v < 0.04f)
{
// Ramps in over the bottom 4% so the base has no hard edge.
verticalFade *= v / 0.04f;
}
for (int j = 0; j < 64; j++)
{
// 0 at the centre column and 1 at the edges; squaring keeps the core bright.
float value = Mathf.Abs((float)j / 63f - 0.5f) * 2f;
float horizontalFade = Mathf.Clamp01(1f - value * value);
float alpha = verticalFade * horizontalFade * 0.5f;
array[i * 64 + j] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, (byte)(alpha * 255f));
}
}
texture.SetPixels32(array);
// Second argument true makes the texture non-readable and frees its CPU copy.
texture.Apply(false, true);
_texture = texture;
return texture;
}
private static Mesh GetMesh()
{
if ((Object)_mesh != (Object)null)
{
return _mesh;
}
// Half of Width 0.55; top is BaseLift plus Height, 0.02 + 3.5.
float halfWidth = 0.275f;
float halfTopWidth = halfWidth * 0.7f;
float bottom = 0.02f;
float top = 3.52f;
List<Vector3> vertices = new List<Vector3>();
List<Vector2> uvs = new List<Vector2>();
List<int> triangles = new List<int>();
AddQuad(vertices, uvs, triangles, new Vector3(0f - halfWidth, bottom, 0f), new Vector3(halfWidth, bottom, 0f), new Vector3(0f - halfTopWidth, top, 0f), new Vector3(halfTopWidth, top, 0f));
// Second quad at right angles to the first, so the beam has width from every side.
AddQuad(vertices, uvs, triangles, new Vector3(0f, bottom, 0f - halfWidth), new Vector3(0f, bottom, halfWidth), new Vector3(0f, top, 0f - halfTopWidth), new Vector3(0f, top, halfTopWidth));
Color32[] array = new Color32[vertices.Count];
for (int i = 0; i < array.Length; i++)
{
array[i] = new Color32(byte.MaxValue, byte.MaxValue, byte.MaxValue, byte.MaxValue);
}
Mesh mesh = new Mesh
{
name = "EEV_LootBeam"
};
mesh.SetVertices(vertices);
mesh.SetUVs(0, uvs);
mesh.SetTriangles(triangles, 0);
mesh.colors32 = array;
mesh.RecalculateBounds();
_mesh = mesh;
return mesh;
}
private static void AddQuad(List<Vector3> v, List<Vector2> uv, List<int> tris, Vector3 bl, Vector3 br, Vector3 tl, Vector3 tr)
{
int count = v.Count;
v.Add(bl);
v.Add(br);
v.Add(tl);
v.Add(tr);
uv.Add(new Vector2(0f, 0f));
uv.Add(new Vector2(1f, 0f));
uv.Add(new Vector2(0f, 1f));
uv.Add(new Vector2(1f, 1f));
// Each quad is added with both windings so it shows from both sides whatever culling the shader
// uses.
tris.Add(count);
tris.Add(count + 2);
tris.Add(count + 1);
tris.Add(count + 1);
tris.Add(count + 2);
tris.Add(count + 3);
tris.Add(count);
tris.Add(count + 1);
tris.Add(count + 2);
tris.Add(count + 1);
tris.Add(count + 3);
tris.Add(count + 2);
}
}
}
