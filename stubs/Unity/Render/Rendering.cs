// Stand-in for UnityEngine rendering types (Unity engine): Camera, Light, Renderer, Mesh, Material, Shader, Texture2D, Sprite, RenderSettings, primitives. They hold data; nothing is drawn.
using System;
using System.Collections.Generic;
using System.IO;
using StbImageWriteSharp;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum LightType { Spot = 0, Directional = 1, Point = 2 }
    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }
    public enum TextureFormat { RGB24 = 3, RGBA32 = 4 }
    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }
    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public class Camera : Behaviour
    {
        public int cullingMask = -1;
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;
        // First enabled, active camera tagged "MainCamera" (or so named); else the first enabled one.
        public static Camera main
        {
            get
            {
                Camera any = null;
                foreach (var c in FindObjectsByType<Camera>(FindObjectsSortMode.None))
                {
                    if (!c.isActiveAndEnabled) continue;
                    // Unity's Camera.main gives null when no enabled camera is tagged MainCamera.
                    // This stub also accepts a camera named "MainCamera" or "Main Camera", and
                    // otherwise falls back to the first enabled camera found.
                    if (c.gameObject.tag == "MainCamera" || c.name == "MainCamera" || c.name == "Main Camera") return c;
                    if (any == null) any = c;
                }
                return any;
            }
        }
    }

    public class Light : Behaviour
    {
        public LightType type = LightType.Point;
        public Color color = Color.white;
        public float intensity = 1f, range = 10f, spotAngle = 30f;
        public LightShadows shadows = LightShadows.None;
        public int renderingLayerMask = 1;
    }

    public class Renderer : Component
    {
        public bool enabled = true, receiveShadows = true;
        public ShadowCastingMode shadowCastingMode = ShadowCastingMode.On;
        public uint renderingLayerMask = 1;
        [SerializeField] Material[] materials = new Material[1];
        MaterialPropertyBlock block;
        public Material sharedMaterial { get => materials.Length > 0 ? materials[0] : null; set { if (materials.Length == 0) materials = new Material[1]; materials[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])materials.Clone(); set => materials = value == null ? new Material[0] : (Material[])value.Clone(); }
        public void GetPropertyBlock(MaterialPropertyBlock dest) { dest.values.Clear(); if (block != null) foreach (var kv in block.values) dest.values[kv.Key] = kv.Value; }
        public void SetPropertyBlock(MaterialPropertyBlock src) { block = new MaterialPropertyBlock(); if (src != null) foreach (var kv in src.values) block.values[kv.Key] = kv.Value; }
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public bool updateWhenOffscreen; }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public class Mesh : Object
    {
        Vector3[] verts = new Vector3[0];
        /// <summary>
        /// A plain field here, with no check on its indices. Unity rejects a triangle array that
        /// points at vertices beyond the vertex count.
        /// </summary>
        public int[] triangles = new int[0];
        public Vector3[] normals = new Vector3[0];
        public Vector2[] uv = new Vector2[0];
        public Bounds bounds;
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set { verts = value ?? new Vector3[0]; RecalculateBounds(); } }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { bounds = default; return; }
            Vector3 a = verts[0], b = verts[0];
            foreach (var v in verts) { a = Vector3.Min(a, v); b = Vector3.Max(b, v); }
            bounds = new Bounds((a + b) * 0.5f, b - a);
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, int> ids = new Dictionary<string, int>();
        static readonly Dictionary<int, float> globals = new Dictionary<int, float>();
        /// <summary>
        /// Always returns a new Shader with the given name, even if the name matches no shader.
        /// Unity returns null when no shader of that name exists.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) { lock (ids) { if (!ids.TryGetValue(name, out int id)) ids[name] = id = ids.Count + 1; return id; } }
        public static void SetGlobalFloat(int id, float v) => globals[id] = v;
        public static void SetGlobalFloat(string name, float v) => globals[PropertyToID(name)] = v;
        public static float GetGlobalFloat(int id) => globals.TryGetValue(id, out var v) ? v : 0f;
        public static float GetGlobalFloat(string name) => GetGlobalFloat(PropertyToID(name));
    }

    // Property values keyed by Shader.PropertyToID.
    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> values = new Dictionary<int, object>();
        public void SetColor(int id, Color c) => values[id] = c;
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetFloat(int id, float f) => values[id] = f;
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public Color GetColor(int id) => values.TryGetValue(id, out var v) && v is Color c ? c : default;
        public float GetFloat(int id) => values.TryGetValue(id, out var v) && v is float f ? f : 0f;
    }

    public class Material : Object
    {
        public Shader shader;
        public int renderQueue = 2000;
        Dictionary<int, object> values = new Dictionary<int, object>();
        HashSet<string> keywords = new HashSet<string>();
        Dictionary<string, string> tags = new Dictionary<string, string>();
        public Material(Shader shader) { this.shader = shader; name = shader ? shader.name : ""; }
        public Material(Material source)
        {
            shader = source.shader; name = source.name; renderQueue = source.renderQueue;
            values = new Dictionary<int, object>(source.values); keywords = new HashSet<string>(source.keywords); tags = new Dictionary<string, string>(source.tags);
        }
        public void SetColor(string n, Color c) => values[Shader.PropertyToID(n)] = c;
        public void SetFloat(string n, float f) => values[Shader.PropertyToID(n)] = f;
        public void SetInt(string n, int i) => values[Shader.PropertyToID(n)] = (float)i;
        public void SetTexture(string n, Texture t) => values[Shader.PropertyToID(n)] = t;
        public Color GetColor(string n) => values.TryGetValue(Shader.PropertyToID(n), out var v) && v is Color c ? c : default;
        public float GetFloat(string n) => values.TryGetValue(Shader.PropertyToID(n), out var v) && v is float f ? f : 0f;
        public Texture GetTexture(string n) => values.TryGetValue(Shader.PropertyToID(n), out var v) ? v as Texture : null;
        public void EnableKeyword(string k) => keywords.Add(k);
        public bool IsKeywordEnabled(string k) => keywords.Contains(k);
        public void SetOverrideTag(string tag, string val) => tags[tag] = val;
        /// <summary>
        /// Reads only tags set through SetOverrideTag and ignores searchFallbacks. Unity's GetTag
        /// also reads the tags declared by the material's shader and, when asked, its fallbacks.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks) => tags.TryGetValue(tag, out var v) ? v : "";
    }

    public class Texture : Object
    {
        public int width { get; protected set; }
        public int height { get; protected set; }
        public TextureWrapMode wrapMode;
        public FilterMode filterMode = FilterMode.Bilinear;
    }

    // Pixels are stored bottom row first, as in Unity; encoders flip them into top-down image files.
    public class Texture2D : Texture
    {
        Color32[] pixels;
        /// <summary>
        /// The format and mipChain arguments are ignored here. Every texture keeps one level of
        /// 8-bit RGBA pixels, whereas Unity honours the requested format and mip chain.
        /// </summary>
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = Math.Max(1, width); this.height = Math.Max(1, height);
            pixels = new Color32[this.width * this.height];
        }
        static Texture2D white, black;
        public static Texture2D whiteTexture => white ? white : (white = Filled(new Color32(255, 255, 255, 255)));
        public static Texture2D blackTexture => black ? black : (black = Filled(new Color32(0, 0, 0, 255)));
        static Texture2D Filled(Color32 c) { var t = new Texture2D(4, 4, TextureFormat.RGBA32, false); Array.Fill(t.pixels, c); return t; }

        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < width && y < height) pixels[y * width + x] = c; }
        /// <summary>
        /// Out-of-range coordinates are always clamped to the edge, whatever wrapMode says. Unity
        /// clamps or repeats them according to the texture's wrap mode.
        /// </summary>
        public Color GetPixel(int x, int y) => pixels[Math.Clamp(y, 0, height - 1) * width + Math.Clamp(x, 0, width - 1)];
        /// <summary>
        /// Empty here: the pixel array is the only copy, so the encoders read it directly. In
        /// Unity, Apply is what uploads changed pixels to the GPU.
        /// </summary>
        public void Apply() { }

        byte[] TopDownRgba()
        {
            var b = new byte[width * height * 4];
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    var c = pixels[(height - 1 - y) * width + x]; int i = (y * width + x) * 4;
                    b[i] = c.r; b[i + 1] = c.g; b[i + 2] = c.b; b[i + 3] = c.a;
                }
            return b;
        }
        public byte[] EncodeToPNG()
        {
            using var ms = new MemoryStream();
            new ImageWriter().WritePng(TopDownRgba(), width, height, ColorComponents.RedGreenBlueAlpha, ms);
            return ms.ToArray();
        }
        public byte[] EncodeToJPG(int quality)
        {
            using var ms = new MemoryStream();
            new ImageWriter().WriteJpg(TopDownRgba(), width, height, ColorComponents.RedGreenBlueAlpha, ms, Math.Clamp(quality, 1, 100));
            return ms.ToArray();
        }
    }

    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Vector2 pivot { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot)
            => new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), name = texture ? texture.name : "" };
    }

    public static class RenderSettings
    {
        public static Color ambientSkyColor = new Color(0.21f, 0.23f, 0.26f), ambientEquatorColor = new Color(0.11f, 0.13f, 0.13f),
            ambientGroundColor = new Color(0.05f, 0.04f, 0.04f), fogColor = new Color(0.5f, 0.5f, 0.5f);
        public static float fogDensity = 0.01f;
    }

    // GameObject.CreatePrimitive (Core) calls Primitives.Create: mesh, renderer with a default material, and the
    // matching collider, found by name so Render/ does not depend on Physics/.
    public static class Primitives
    {
        public static GameObject Create(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            var size = type == PrimitiveType.Plane ? new Vector3(10, 0, 10) : type == PrimitiveType.Quad ? new Vector3(1, 1, 0)
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? new Vector3(1, 2, 1) : Vector3.one;
            // Unlike Unity's primitives, this mesh has no vertices, normals or triangles, only
            // bounds sized to the shape. For example, a Plane gets a size of 10×0×10 and a Capsule
            // gets 1×2×1.
            go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = type.ToString(), bounds = new Bounds(Vector3.zero, size) };
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Default-Material" };
            string col = type == PrimitiveType.Cube ? "BoxCollider" : type == PrimitiveType.Sphere ? "SphereCollider"
                : type == PrimitiveType.Capsule || type == PrimitiveType.Cylinder ? "CapsuleCollider" : "MeshCollider";
            var t = Type.GetType("UnityEngine." + col);
            // Unity always attaches the collider. Here the collider is added only if a class of
            // that name is found by reflection.
            if (t != null) go.AddComponent(t);
            return go;
        }
    }
}
