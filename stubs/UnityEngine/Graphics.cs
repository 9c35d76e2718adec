// Stand-in for Unity's graphics (no renderer here): textures with real pixels, sprites, meshes, materials, renderers, lights, cameras, text assets, plain-text asset bundles.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace UnityEngine;

public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RGBAHalf = 17, RGBAFloat = 20 }
public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
public enum LightType { Spot, Directional, Point, Area, Disc }
public enum LightShadows { None, Hard, Soft }

public class Texture : Object
{
    public int width { get; protected set; }
    public int height { get; protected set; }
    public TextureWrapMode wrapMode { get; set; }
}

// Pixels are kept; 8-bit formats store them quantized to bytes as Unity does (RGB24 drops alpha).
public class Texture2D : Texture
{
    Color[] px;
    public TextureFormat format { get; }
    public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
    /// <summary>
    /// mipChain is ignored in this stub, so no mipmap levels exist, while Unity builds a mip chain
    /// when it is true.
    /// </summary>
    public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) { this.width = width; this.height = height; format = textureFormat; px = new Color[width * height]; }
    protected override Object CloneSelf() { var t = (Texture2D)base.CloneSelf(); t.px = (Color[])px.Clone(); return t; }
    Color Store(Color c)
    {
        if (format == TextureFormat.RGBAFloat || format == TextureFormat.RGBAHalf) return c;
        c = (Color32)c;
        if (format == TextureFormat.RGB24) c.a = 1f;
        return c;
    }
    public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < width && y < height) px[y * width + x] = Store(color); }
    int Wrap(int i, int n) => wrapMode == TextureWrapMode.Repeat ? ((i % n) + n) % n : Mathf.Clamp(i, 0, n - 1);
    public Color GetPixel(int x, int y) => px.Length == 0 ? default : px[Wrap(y, height) * width + Wrap(x, width)];
    /// <summary>
    /// Does nothing in this stub: pixels set by SetPixel are already what GetPixel reads. In Unity,
    /// Apply uploads the changed pixels to the GPU and can rebuild mipmaps.
    /// </summary>
    public void Apply(bool updateMipmaps = true, bool makeNoLongerReadable = false) { }
}

// pivot is in pixels from the rect's corner, as Unity reports it (Create takes it normalized).
public class Sprite : Object
{
    public Texture2D texture { get; private set; }
    public Rect rect { get; private set; }
    public Vector2 pivot { get; private set; }
    public float pixelsPerUnit { get; private set; }
    public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit = 100f) =>
        new Sprite { texture = texture, rect = rect, pivot = Vector2.Scale(pivot, rect.size), pixelsPerUnit = pixelsPerUnit };
}

public struct BoneWeight { public int boneIndex0; public float weight0; }

// Arrays are never changed in place (setters replace them), so copies may share them; the submesh list is copied.
public class Mesh : Object
{
    Vector3[] v = new Vector3[0];
    BoneWeight[] w = new BoneWeight[0];
    List<int[]> subs = new List<int[]> { new int[0] };
    public Vector3[] vertices { get => (Vector3[])v.Clone(); set => v = (Vector3[])value.Clone(); }
    public BoneWeight[] boneWeights { get => (BoneWeight[])w.Clone(); set => w = (BoneWeight[])value.Clone(); }
    public int vertexCount => v.Length;
    public int subMeshCount
    {
        get => subs.Count;
        set { while (subs.Count < value) subs.Add(new int[0]); if (value >= 0 && value < subs.Count) subs.RemoveRange(value, subs.Count - value); }
    }
    public int[] triangles { get => subs.SelectMany(s => s).ToArray(); set => subs = new List<int[]> { (int[])value.Clone() }; }
    public int[] GetTriangles(int submesh) => (int[])subs[submesh].Clone();
    public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0)
    {
        if (submesh < 0 || submesh >= subs.Count) { Debug.LogError("Failed setting triangles. Submesh index is out of bounds."); return; }
        // Indices are stored without checking them against vertexCount in this stub, unlike Unity,
        // which logs an error and rejects indices that point past the vertex array.
        subs[submesh] = triangles.Select(i => i + baseVertex).ToArray();
    }
    protected override Object CloneSelf() { var m = (Mesh)base.CloneSelf(); m.subs = subs.ToList(); return m; }
    internal void CopyTo(Mesh m) { m.v = v; m.w = w; m.subs = subs.ToList(); }
}

public class Shader : Object
{
    static readonly Dictionary<string, Shader> found = new();
    static readonly List<string> ids = new();
    /// <summary>
    /// Any name yields a shader here, created and cached on first lookup, whereas Unity's
    /// Shader.Find returns null for a shader it cannot find.
    /// </summary>
    public static Shader Find(string name) => found.TryGetValue(name, out Shader s) && s ? s : found[name] = new Shader { name = name };
    public static int PropertyToID(string name) { int i = ids.IndexOf(name); if (i < 0) { ids.Add(name); i = ids.Count - 1; } return i + 1000; }
    internal static string NameOf(int id) => id >= 1000 && id - 1000 < ids.Count ? ids[id - 1000] : "";
    /// <summary>
    /// Guessed from the shader name in this stub (3000 for sprite, transparent or particle names,
    /// else 2000), while Unity reads the Queue tag declared in the shader itself.
    /// </summary>
    public int renderQueue => name.StartsWith("Sprites") || name.Contains("Transparent") || name.Contains("Particles") ? 3000 : 2000;
}

public class Material : Object
{
    Dictionary<string, object> props = new();
    HashSet<string> keywords = new();
    int queue = -1;
    public Shader shader { get; set; }
    public Material(Shader shader) { this.shader = shader; }
    public Material(Material source) { name = source.name; shader = source.shader; props = new Dictionary<string, object>(source.props); keywords = new HashSet<string>(source.keywords); queue = source.queue; }
    protected override Object CloneSelf() => new Material(this);
    public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
    public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
    public int renderQueue { get => queue >= 0 ? queue : shader ? shader.renderQueue : 2000; set => queue = value; }
    /// <summary>
    /// The shader plays no part here: _MainTex and _Color always count as present, and so does any
    /// name that was set. Unity instead asks whether the material's shader declares the property.
    /// </summary>
    public bool HasProperty(string n) => n == "_MainTex" || n == "_Color" || props.ContainsKey(n);
    T Get<T>(string n, T fallback) => props.TryGetValue(n, out object v) && v is T t ? t : fallback;
    public void SetFloat(string n, float value) => props[n] = value;
    public void SetFloat(int id, float value) => SetFloat(Shader.NameOf(id), value);
    public void SetColor(string n, Color value) => props[n] = value;
    public void SetColor(int id, Color value) => SetColor(Shader.NameOf(id), value);
    public Color GetColor(string n) => Get(n, n == "_Color" ? Color.white : Color.clear);
    public void SetTexture(string n, Texture value) => props[n] = value;
    public Texture GetTexture(string n) => Get<Texture>(n, null);
    public void EnableKeyword(string k) => keywords.Add(k);
}

public class MaterialPropertyBlock
{
    Dictionary<string, object> p = new();
    internal MaterialPropertyBlock Copy() => new MaterialPropertyBlock { p = new Dictionary<string, object>(p) };
    internal void CopyFrom(MaterialPropertyBlock other) { foreach (var kv in other.p) p[kv.Key] = kv.Value; }
    T Get<T>(string n) => p.TryGetValue(n, out object v) && v is T t ? t : default;
    public void Clear() => p.Clear();
    public void SetFloat(string n, float value) => p[n] = value;
    public float GetFloat(string n) => Get<float>(n);
    public void SetColor(string n, Color value) => p[n] = value;
    public Color GetColor(string n) => Get<Color>(n);
    public void SetTexture(string n, Texture value) => p[n] = value;
}

public class Renderer : Component
{
    public bool enabled = true, receiveShadows = true;
    public Rendering.ShadowCastingMode shadowCastingMode = Rendering.ShadowCastingMode.On;
    internal Material[] mats = new Material[0];
    MaterialPropertyBlock block;
    public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
    public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.Copy();
    public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.Clear(); if (block != null) dest.CopyFrom(block); }
    // Stand-in: a settable local box (default empty), placed by the transform.
    public Bounds localBounds;
    public Bounds bounds => WorldBox(transform, localBounds.center, localBounds.size);
    internal static Bounds WorldBox(Transform t, Vector3 center, Vector3 size)
    {
        Vector3 s = t.lossyScale, e = Vector3.zero;
        foreach (Vector3 axis in new[] { t.right * (size.x * s.x / 2f), t.up * (size.y * s.y / 2f), t.forward * (size.z * s.z / 2f) })
            e += new Vector3(Mathf.Abs(axis.x), Mathf.Abs(axis.y), Mathf.Abs(axis.z));
        return new Bounds(t.TransformPoint(center), e * 2f);
    }
}

public class SpriteRenderer : Renderer
{
    static Material spritesDefault;
    public Sprite sprite;
    public Color color = Color.white;
    public SpriteRenderer() { if (!spritesDefault) spritesDefault = new Material(Shader.Find("Sprites/Default")) { name = "Sprites-Default" }; mats = new[] { spritesDefault }; }
}

public class MeshRenderer : Renderer { }

public class MeshFilter : Component
{
    public Mesh sharedMesh;
}

// No skinning here: a baked mesh is the shared mesh as it is (bind pose), with its weights and faces.
public class SkinnedMeshRenderer : Renderer
{
    public Mesh sharedMesh;
    public Transform[] bones = new Transform[0];
    public void BakeMesh(Mesh mesh, bool useScale) { if (sharedMesh) sharedMesh.CopyTo(mesh); else new Mesh().CopyTo(mesh); }
}

public class Light : Behaviour
{
    public LightType type = LightType.Point;
    public Color color = Color.white;
    public float range = 10f, intensity = 1f;
    public LightShadows shadows;
}

public class Camera : Behaviour
{
    public float fieldOfView = 60f;
    public static Camera[] allCameras => FindObjectsOfType<Camera>().Where(c => c.enabled).ToArray();
    public static Camera main => allCameras.FirstOrDefault(c => c.tag == "MainCamera");
}

public class TextAsset : Object
{
    public TextAsset(string text) { this.text = text ?? ""; }
    public string text { get; }
}

// Stand-in bundle: a text file, one asset a line: "GameObject <name>" or "Texture2D <name> <width> <height>";
// blank lines and lines starting with # are skipped; any other line makes the file no bundle (null).
public class AssetBundle : Object
{
    static GameObject holder;
    readonly List<Object> assets = new();

    public static AssetBundle LoadFromFile(string path)
    {
        if (!File.Exists(path)) { Debug.LogError($"Unable to open archive file: {path}"); return null; }
        var bundle = new AssetBundle { name = Path.GetFileName(path) };
        foreach (string raw in File.ReadAllLines(path))
        {
            string line = raw.Trim();
            if (line.Length == 0 || line[0] == '#') continue;
            string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (p[0] == "GameObject" && p.Length == 2) bundle.assets.Add(Prefab(p[1]));
            else if (p[0] == "Texture2D" && p.Length == 4 && int.TryParse(p[2], out int w) && int.TryParse(p[3], out int h) && w > 0 && h > 0)
                bundle.assets.Add(new Texture2D(w, h) { name = p[1] });
            else { Debug.LogError($"Failed to read data for the AssetBundle '{bundle.name}'."); return null; }
        }
        return bundle;
    }

    // Prefabs live under one inactive holder, so they never wake or tick; Instantiate gives live copies.
    static GameObject Prefab(string name)
    {
        if (!holder) { holder = new GameObject("AssetBundlePrefabs"); holder.SetActive(false); }
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        return go;
    }

    public T LoadAsset<T>(string name) where T : Object => assets.OfType<T>().FirstOrDefault(a => a && string.Equals(a.name, name, StringComparison.OrdinalIgnoreCase));
}
