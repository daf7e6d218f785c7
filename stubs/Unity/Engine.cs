// Stand-in for Unity's rendering, audio, particle, physics and asset classes: they keep the values
// set on them and draw, play and simulate nothing (engine work, not rebuilt). Physics queries test
// the sphere, capsule and box colliders of active objects in plain geometry; prefabs the game's
// network scene keeps are assets outside the scene and are not hit.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
namespace UnityEngine
{
    public class ScriptableObject : Object { public static T CreateInstance<T>() where T : ScriptableObject, new() => new T(); }
    public class Shader : Object
    {
        /// <summary>
        /// Always true in this stub; Unity reports whether the shader can run on the current
        /// graphics device.
        /// </summary>
        public bool isSupported => true;
        /// <summary>
        /// Never null here, even for an unknown name, unlike Unity, whose Find returns null when no
        /// shader has that name.
        /// </summary>
        public static Shader Find(string name) => new Shader { name = name };
        public static int PropertyToID(string name) => name.GetHashCode();
    }
    public class Texture : Object { public int width { get; set; } public int height { get; set; } public TextureWrapMode wrapMode { get; set; } public FilterMode filterMode { get; set; } }
    public class Texture2D : Texture
    {
        Color[] pixels;
        public Texture2D(int width, int height) { Reinitialize(width, height); }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height) { }
        public bool Reinitialize(int width, int height) { this.width = width; this.height = height; pixels = new Color[width * height]; return true; }
        /// <summary>
        /// Builds a new 4x4 texture on each read, where Unity hands back one shared built-in
        /// texture.
        /// </summary>
        public static Texture2D whiteTexture { get { var t = new Texture2D(4, 4); for (int i = 0; i < 16; i++) t.pixels[i] = Color.white; return t; } }
        public void SetPixel(int x, int y, Color c) => pixels[y * width + x] = c;
        public Color GetPixel(int x, int y) => pixels[y * width + x];
        public void SetPixels(Color[] c) => pixels = (Color[])c.Clone();
        public Color[] GetPixels() => (Color[])pixels.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }
    public enum TextureFormat { RGBA32 = 4, ARGB32 = 5 }
    public enum TextureWrapMode { Repeat, Clamp }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>
        /// The pivot is dropped here, and the overload below also drops pixelsPerUnit, both of
        /// which Unity keeps on the sprite.
        /// </summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect };
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot);
    }
    public class Material : Object
    {
        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source) { shader = source.shader; foreach (var v in source.values) values[v.Key] = v.Value; name = source.name; renderQueue = source.renderQueue; }
        public Shader shader { get; set; }
        public int renderQueue { get; set; }
        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        /// <summary>
        /// True only for properties already set on this material, whereas Unity answers from the
        /// shader's declared properties.
        /// </summary>
        public bool HasProperty(string p) => values.ContainsKey(p);
        public void SetColor(string p, Color c) => values[p] = c;
        public Color GetColor(string p) => values.TryGetValue(p, out var v) && v is Color c ? c : Color.white;
        public void SetFloat(string p, float f) => values[p] = f;
        public float GetFloat(string p) => values.TryGetValue(p, out var v) && v is float f ? f : 0f;
        public void SetInt(string p, int i) => values[p] = (float)i;
        public void SetVector(string p, Vector4 v) => values[p] = v;
        public Vector4 GetVector(string p) => values.TryGetValue(p, out var v) && v is Vector4 x ? x : default;
        public void SetTexture(string p, Texture t) => values[p] = t;
        public Texture GetTexture(string p) => values.TryGetValue(p, out var v) ? v as Texture : null;
        public void EnableKeyword(string k) { }
        public void DisableKeyword(string k) { }
    }
    public class Mesh : Object
    {
        public Vector3[] vertices { get; set; } = new Vector3[0];
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public Color[] colors { get; set; } = new Color[0];
        public int[] triangles { get; set; } = new int[0];
        public int subMeshCount { get; set; } = 1;
        public Bounds bounds { get; set; }
        public bool isReadable => true;
        /// <summary>
        /// Leaves normals, uv and colors in place, unlike Unity's Clear, which drops all vertex
        /// data.
        /// </summary>
        public void Clear() { vertices = new Vector3[0]; triangles = new int[0]; }
        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetColors(List<Color> c) => colors = c.ToArray();
        /// <summary>
        /// The channel is ignored and every call overwrites uv, where Unity writes channel 1 to uv2
        /// and so on.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> u) => uv = u.ToArray();
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void SetTriangles(int[] t, int submesh) => triangles = t;
        public void RecalculateNormals() { }
        public void RecalculateBounds()
        {
            if (vertices.Length == 0) { bounds = default; return; }
            var b = new Bounds(vertices[0], Vector3.zero);
            foreach (var v in vertices) b.Encapsulate(v);
            bounds = b;
        }
        public void MarkDynamic() { }
    }
    /// <summary>
    /// The mesh getter returns the shared mesh itself, while Unity copies it to a per-renderer
    /// instance on first access.
    /// </summary>
    public class MeshFilter : Component { public Mesh sharedMesh { get; set; } public Mesh mesh { get => sharedMesh; set => sharedMesh = value; } }
    public class Renderer : Component
    {
        Material[] shared = new Material[0];
        public bool enabled { get; set; } = true;
        public Material sharedMaterial { get => shared.Length > 0 ? shared[0] : null; set => shared = value == null ? new Material[0] : new[] { value }; }
        public Material[] sharedMaterials { get => (Material[])shared.Clone(); set => shared = (Material[])value.Clone(); }
        /// <summary>
        /// Returns the shared material, where Unity instantiates a copy for this renderer on first
        /// read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        public ShadowCastingMode shadowCastingMode { get; set; }
        public bool receiveShadows { get; set; }
        public Bounds bounds { get { var f = GetComponent<MeshFilter>(); var m = f != null && f.sharedMesh != null ? f.sharedMesh.bounds : default; return new Bounds(transform.TransformPoint(m.center), Vector3.Scale(transform.lossyScale, m.size)); } }
        public int sortingOrder { get; set; }
        // No renderer here; an enabled renderer on an active object counts as seen.
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }
    public class MeshRenderer : Renderer { }
    public class SkinnedMeshRenderer : Renderer { public Mesh sharedMesh { get; set; } }
    public class LineRenderer : Renderer
    {
        Vector3[] points = new Vector3[0];
        public int positionCount { get => points.Length; set => Array.Resize(ref points, value); }
        public bool useWorldSpace { get; set; } = true;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public void SetPosition(int i, Vector3 p) => points[i] = p;
        public Vector3 GetPosition(int i) => points[i];
        public void SetPositions(Vector3[] p) { points = (Vector3[])p.Clone(); }
        public int GetPositions(Vector3[] p) { int n = Math.Min(p.Length, points.Length); Array.Copy(points, p, n); return n; }
    }
    public enum LineTextureMode { Stretch, Tile }
    public enum LineAlignment { View, TransformZ }
    public class TrailRenderer : Renderer
    {
        readonly List<Vector3> points = new List<Vector3>();
        public float time { get; set; } = 5f;
        public float startWidth { get; set; }
        public float endWidth { get; set; }
        public AnimationCurve widthCurve { get; set; }
        public float widthMultiplier { get; set; } = 1f;
        public Color startColor { get; set; }
        public Color endColor { get; set; }
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool autodestruct { get; set; }
        public bool emitting { get; set; } = true;
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineTextureMode textureMode { get; set; }
        public LineAlignment alignment { get; set; }
        public int positionCount => points.Count;
        public void Clear() => points.Clear();
        public void AddPosition(Vector3 p) => points.Add(p);
        public Vector3 GetPosition(int i) => points[i];
        public int GetPositions(Vector3[] result) { int n = Math.Min(result.Length, points.Count); points.CopyTo(0, result, 0, n); return n; }
    }
    public class Camera : Behaviour
    {
        /// <summary>
        /// A plain field that stays null until set, where Unity looks up the enabled camera tagged
        /// MainCamera.
        /// </summary>
        public static Camera main;
        public int cullingMask { get; set; } = -1;
    }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    /// <summary>
    /// Fixed at Linear, where Unity reports the project's color space setting.
    /// </summary>
    public static class QualitySettings { public static ColorSpace activeColorSpace => ColorSpace.Linear; }
    public class Light : Behaviour { public float range { get; set; } = 10f; public float intensity { get; set; } = 1f; public Color color { get; set; } = Color.white; public LightType type { get; set; } }
    public enum LightType { Spot, Directional, Point }
    public struct LOD { public float screenRelativeTransitionHeight; public Renderer[] renderers; public LOD(float h, Renderer[] r) { screenRelativeTransitionHeight = h; renderers = r; } }
    public class LODGroup : Behaviour { LOD[] lods = new LOD[0]; public LOD[] GetLODs() => lods; public void SetLODs(LOD[] l) => lods = l; }
    public class Rigidbody : Component { public Vector3 velocity { get; set; } public bool isKinematic { get; set; } public bool useGravity { get; set; } = true; }
    /// <summary>
    /// bounds has zero size at the transform position and ClosestPoint always gives that position,
    /// where Unity works both out from the collider's shape.
    /// </summary>
    public class Collider : Component { public bool enabled { get; set; } = true; public bool isTrigger { get; set; } public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>(); public Bounds bounds => new Bounds(transform.position, Vector3.zero); public Vector3 ClosestPoint(Vector3 p) => transform.position; internal static readonly List<Collider> s_all = new List<Collider>(); internal override void OnAdded() => s_all.Add(this); }
    public class SphereCollider : Collider { public float radius { get; set; } = 0.5f; public Vector3 center { get; set; } }
    public class CapsuleCollider : Collider { public float radius { get; set; } = 0.5f; public float height { get; set; } = 2f; public Vector3 center { get; set; } }
    public class BoxCollider : Collider { public Vector3 size { get; set; } = Vector3.one; public Vector3 center { get; set; } }
    public class MeshCollider : Collider { public Mesh sharedMesh { get; set; } }
    public struct RaycastHit
    {
        public Collider collider { get; set; }
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Transform transform => collider?.transform;
    }
    /// <summary>A cast finds what a sphere of its radius (0 for a ray) meets along its path, each
    /// capsule taken as a sphere about its axis point nearest the path and a box's faces widened by
    /// the radius. As in Unity, a ray starting inside a collider misses it and a sphere starting
    /// inside meets it at distance 0.</summary>
    public static class Physics
    {
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float distance, int mask) => SphereCastAll(origin, 0f, direction, distance, mask);
        public static RaycastHit[] SphereCastAll(Vector3 origin, float radius, Vector3 direction, float distance, int mask)
        {
            var hits = new List<RaycastHit>();
            direction = direction.normalized;
            foreach (var c in Live(mask))
            {
                float t = Cast(c, origin, radius, direction, out var normal);
                if (t >= 0f && t <= distance) hits.Add(new RaycastHit { collider = c, distance = t, normal = normal, point = origin + direction * t - normal * radius });
            }
            return hits.ToArray();
        }
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance, int mask)
        { hit = RaycastAll(origin, direction, distance, mask).OrderBy(h => h.distance).FirstOrDefault(); return hit.collider != null; }
        /// <summary>
        /// With radius 0, Cast returns -1 for an origin inside a collider, so no collider is found
        /// here; Unity reports every collider that contains the point.
        /// </summary>
        public static Collider[] OverlapSphere(Vector3 p, float r, int mask) => Live(mask).Where(c => Cast(c, p, r, Vector3.forward, out _) == 0f).ToArray();
        /// <summary>
        /// Triggers are always left out here, while Unity's queries hit triggers by default.
        /// </summary>
        static List<Collider> Live(int mask)
        {
            Collider.s_all.RemoveAll(c => !c);
            return Collider.s_all.Where(c => c.enabled && !c.isTrigger && c.gameObject.activeInHierarchy && (mask & 1 << c.gameObject.layer) != 0
                && !(ZNetScene.instance && ZNetScene.instance.m_prefabs.Contains(c.transform.root.gameObject))).ToList();
        }
        // Distance along d at which the sphere first meets the collider, or -1 for a miss.
        static float Cast(Collider c, Vector3 o, float r, Vector3 d, out Vector3 n)
        {
            var t = c.transform; var s = t.lossyScale; n = -d;
            if (c is BoxCollider box)
            {
                var q = Quaternion.Inverse(t.rotation);
                Vector3 lo = q * (o - t.TransformPoint(box.center)), ld = q * d;
                float near = float.NegativeInfinity, far = float.PositiveInfinity; int axis = 0;
                for (int i = 0; i < 3; i++)
                {
                    float h = Mathf.Abs(box.size[i] * s[i]) / 2f + r;
                    if (ld[i] == 0f) { if (Mathf.Abs(lo[i]) > h) return -1f; continue; }
                    float a = (-h - lo[i]) / ld[i], b = (h - lo[i]) / ld[i];
                    if (Mathf.Min(a, b) > near) { near = Mathf.Min(a, b); axis = i; }
                    far = Mathf.Min(far, Mathf.Max(a, b));
                }
                if (near > far || far < 0f) return -1f;
                if (near < 0f) return r > 0f ? 0f : -1f;
                var ln = Vector3.zero; ln[axis] = -Mathf.Sign(ld[axis]);
                n = t.rotation * ln;
                return near;
            }
            float R, h2 = 0f; Vector3 at, up = t.up;
            if (c is SphereCollider sphere) { R = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)); at = t.TransformPoint(sphere.center); }
            else if (c is CapsuleCollider capsule) { R = capsule.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.z)); h2 = Mathf.Max(0f, capsule.height * Mathf.Abs(s.y) / 2f - R); at = t.TransformPoint(capsule.center); }
            else return -1f;
            R += r;
            var inside = at + up * Mathf.Clamp(Vector3.Dot(o - at, up), -h2, h2);
            if ((o - inside).sqrMagnitude <= R * R) return r > 0f ? 0f : -1f;
            var axisPoint = at + up * Mathf.Clamp(Vector3.Dot(o + d * Mathf.Max(0f, Vector3.Dot(at - o, d)) - at, up), -h2, h2);
            var m = o - axisPoint; float bm = Vector3.Dot(m, d), qm = m.sqrMagnitude - R * R;
            if (bm > 0f || bm * bm < qm) return -1f;
            float hit = -bm - Mathf.Sqrt(bm * bm - qm);
            n = (o + d * hit - axisPoint).normalized;
            return hit;
        }
    }
    public class AudioClip : Object
    {
        float[] data = new float[0];
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency == 0 ? 0f : (float)samples / frequency;
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, data = new float[lengthSamples * channels] };
        public bool SetData(float[] d, int offset) { Array.Copy(d, 0, data, offset, Math.Min(d.Length, data.Length - offset)); return true; }
        public bool GetData(float[] d, int offset) { Array.Copy(data, offset, d, 0, Math.Min(d.Length, data.Length - offset)); return true; }
    }
    public enum AudioRolloffMode { Logarithmic, Linear, Custom }
    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public bool loop { get; set; }
        public bool playOnAwake { get; set; } = true;
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop is called, where in Unity it turns false once a
        /// non-looping clip ends.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
        /// <summary>
        /// Does nothing and leaves isPlaying unchanged.
        /// </summary>
        public void PlayOneShot(AudioClip c) { }
    }
    /// <summary>Bundle stand-in: the placeholder data lists asset names, one per line.</summary>
    public class AssetBundle : Object
    {
        readonly HashSet<string> assets = new HashSet<string>();
        public static AssetBundle LoadFromMemory(byte[] data)
        {
            if (data == null) return null;
            var bundle = new AssetBundle();
            foreach (var line in System.Text.Encoding.UTF8.GetString(data).Split('\n')) if (line.Trim().Length > 0) bundle.assets.Add(line.Trim());
            return bundle;
        }
        public T LoadAsset<T>(string name) where T : Object
        {
            if (!assets.Contains(name)) return null;
            // Creates a new instance on each call, where Unity returns the same loaded asset.
            var asset = (T)Activator.CreateInstance(typeof(T), true);
            asset.name = System.IO.Path.GetFileNameWithoutExtension(name);
            return asset;
        }
        public string[] GetAllAssetNames() => assets.ToArray();
        public void Unload(bool all) { }
    }
    /// <summary>
    /// Settable and set to Null by default, unlike Unity, where this property is read-only and
    /// names the device actually in use.
    /// </summary>
    public static class SystemInfo { public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Null; }
}
namespace UnityEngine.Audio { public class AudioMixerGroup : Object { } }
namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum BlendMode { Zero = 0, One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }
}
