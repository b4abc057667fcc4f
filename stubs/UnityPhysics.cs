// Stand-in for Unity's physics queries, camera, rendering objects and asset loading (UnityEngine,
// UnityEngine.Rendering). Rays, sphere casts and box overlaps are computed against the colliders' shapes;
// the camera projects in perspective. No renderer is rebuilt: meshes, materials and command buffers keep
// what is set on them so that it can be read back. Only members the mod or the host call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    /// <summary>
    /// Each collider adds itself to one shared static list when it is constructed. Every physics
    /// query filters that list by activeInHierarchy and layer mask, then tests the collider's
    /// world-space triangles: exactly for rays, by sampled edges for sphere casts, and by bounds
    /// for boxes.
    /// </summary>
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct RaycastHit
    {
        public Collider collider;
        public Vector3 point;
        public float distance;
        public Transform transform => collider ? collider.transform : null;
    }

    public abstract class Collider : Component
    {
        protected Collider() => Physics.colliders.Add(this);

        // The collider's triangles in world space.
        internal abstract IEnumerable<Vector3[]> Triangles();

        public Bounds bounds => Bounds.Around(Triangles().SelectMany(t => t), transform.position);

        // A mesh's triangles, each corner taken to world space.
        protected static IEnumerable<Vector3[]> Triangles(Mesh mesh, Func<Vector3, Vector3> toWorld)
        {
            var v = mesh.vertices; var tri = mesh.triangles;
            for (int i = 0; i + 2 < tri.Length; i += 3)
                yield return new[] { toWorld(v[tri[i]]), toWorld(v[tri[i + 1]]), toWorld(v[tri[i + 2]]) };
        }

        /// <summary>
        /// Both faces count, and a ray that starts inside a box still hits its far side. Unity by
        /// default skips back faces of mesh colliders and ignores colliders that contain the ray's
        /// origin.
        /// </summary>
        internal bool Raycast(Ray ray, float maxDistance, out RaycastHit hit)
        {
            hit = new RaycastHit { collider = this, distance = float.MaxValue };
            foreach (var t in Triangles())
                if (RayTriangle(ray, t[0], t[1], t[2], out float d) && d <= maxDistance && d < hit.distance)
                {
                    hit.distance = d;
                    hit.point = ray.GetPoint(d);
                }
            return hit.distance != float.MaxValue;
        }

        // Möller–Trumbore, both faces.
        static bool RayTriangle(Ray ray, Vector3 a, Vector3 b, Vector3 c, out float t)
        {
            t = 0;
            Vector3 e1 = b - a, e2 = c - a, p = Vector3.Cross(ray.direction, e2);
            float det = Vector3.Dot(e1, p);
            if (MathF.Abs(det) < 1e-9f) return false;
            Vector3 s = ray.origin - a;
            float u = Vector3.Dot(s, p) / det;
            if (u < 0 || u > 1) return false;
            Vector3 q = Vector3.Cross(s, e1);
            float v = Vector3.Dot(ray.direction, q) / det;
            if (v < 0 || u + v > 1) return false;
            t = Vector3.Dot(e2, q) / det;
            return t >= 0;
        }
    }

    public class MeshCollider : Collider
    {
        public Mesh sharedMesh;

        internal override IEnumerable<Vector3[]> Triangles() =>
            sharedMesh == null ? Enumerable.Empty<Vector3[]>() : Triangles(sharedMesh, transform.TransformPoint);
    }

    public class BoxCollider : Collider
    {
        public Vector3 center, size = Vector3.one;

        internal override IEnumerable<Vector3[]> Triangles() => Triangles(Mesh.Box(size), p => transform.TransformPoint(center + p));
    }

    public class Rigidbody : Component
    {
        public Vector3 linearVelocity, angularVelocity;
    }

    public static class Physics
    {
        internal static readonly List<Collider> colliders = new();

        static IEnumerable<Collider> Live(int layerMask) =>
            colliders.Where(c => c && c.gameObject.activeInHierarchy && (layerMask & (1 << c.gameObject.layer)) != 0).ToList();

        public static RaycastHit[] RaycastAll(Ray ray, float maxDistance, int layerMask)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask))
                if (c.Raycast(ray, maxDistance, out var hit)) hits.Add(hit);
            // Hits are sorted nearest first, whereas Unity leaves the order of RaycastAll and
            // RaycastNonAlloc results undefined.
            return hits.OrderBy(h => h.distance).ToArray();
        }

        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance, int layerMask)
        {
            var hits = RaycastAll(ray, maxDistance, layerMask);
            hitInfo = hits.FirstOrDefault();
            return hits.Length > 0;
        }

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance, int layerMask) =>
            Fill(RaycastAll(ray, maxDistance, layerMask), results);

        // A sphere swept along the ray: a collider is hit where the ray passes through it, or where any
        // point of its edges comes within the radius of the ray.
        public static int SphereCastNonAlloc(Ray ray, float radius, RaycastHit[] results, float maxDistance, int layerMask, QueryTriggerInteraction queryTriggerInteraction)
        {
            // This approximates a sweep: a face counts only where the ray crosses it, and edges
            // only at sampled points, so a face passing within the radius whose edges lie far off
            // is missed, and queryTriggerInteraction is ignored. For example, an edge of length 2
            // with radius 0.5 gets 9 steps, which is 10 sampled points.
            var hits = new List<RaycastHit>();
            foreach (var c in Live(layerMask))
            {
                if (!c.Raycast(ray, maxDistance, out var best)) best.distance = float.MaxValue;
                foreach (var t in c.Triangles())
                    for (int e = 0; e < 3; e++)
                    {
                        Vector3 a = t[e], b = t[(e + 1) % 3];
                        int steps = Math.Min(64, (int)(Vector3.Distance(a, b) / (radius * 0.5f)) + 1);
                        for (int k = 0; k <= steps; k++)
                        {
                            Vector3 p = a + (b - a) * ((float)k / steps);
                            float along = Vector3.Dot(p - ray.origin, ray.direction);
                            if (along < 0 || along > maxDistance || along >= best.distance) continue;
                            if ((ray.GetPoint(along) - p).sqrMagnitude <= radius * radius)
                                best = new RaycastHit { collider = c, point = p, distance = along };
                        }
                    }
                if (best.distance != float.MaxValue) hits.Add(best);
            }
            return Fill(hits.OrderBy(h => h.distance).ToArray(), results);
        }

        static int Fill(RaycastHit[] hits, RaycastHit[] results)
        {
            int n = Math.Min(hits.Length, results.Length);
            Array.Copy(hits, results, n);
            return n;
        }

        // Colliders whose world bounds, seen in the box's frame, overlap the box.
        public static Collider[] OverlapBox(Vector3 center, Vector3 halfExtents, Quaternion orientation, int layerMask)
        {
            // This tests the collider's axis-aligned world bounds rather than its shape, so it can
            // report colliders that Unity's exact OverlapBox would not.
            var inverse = Quaternion.Inverse(orientation);
            return Live(layerMask).Where(c =>
            {
                Bounds b = c.bounds;
                Vector3 lo = new(float.MaxValue, float.MaxValue, float.MaxValue), hi = -lo;
                for (int i = 0; i < 8; i++)
                {
                    Vector3 local = inverse * (b.Corner(i) - center);
                    lo = Vector3.Min(lo, local); hi = Vector3.Max(hi, local);
                }
                return lo.x <= halfExtents.x && hi.x >= -halfExtents.x && lo.y <= halfExtents.y && hi.y >= -halfExtents.y
                    && lo.z <= halfExtents.z && hi.z >= -halfExtents.z;
            }).ToArray();
        }

        // No bodies are simulated here, so there are no collisions to ignore.
        public static void IgnoreLayerCollision(int layer1, int layer2, bool ignore = true) { }
    }

    public class Camera : Behaviour
    {
        internal static readonly List<Camera> all = new();
        readonly Dictionary<CameraEvent, List<CommandBuffer>> buffers = new();
        public float fieldOfView = 60f, nearClipPlane = 0.3f, farClipPlane = 1000f;

        public Camera() => all.Add(this);
        /// <summary>
        /// This takes the first live camera created, without the MainCamera tag that Unity
        /// requires.
        /// </summary>
        public static Camera main => all.FirstOrDefault(c => c && c.isActiveAndEnabled);
        public int pixelWidth => Screen.width;
        public int pixelHeight => Screen.height;
        float TanHalf => Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        float Aspect => (float)pixelWidth / pixelHeight;

        // From the camera through a screen point, one unit deep.
        Vector3 ViewDirection(Vector3 p) =>
            transform.rotation * new Vector3((p.x / pixelWidth * 2 - 1) * TanHalf * Aspect, (p.y / pixelHeight * 2 - 1) * TanHalf, 1);

        public Ray ScreenPointToRay(Vector3 p)
        {
            Vector3 dir = ViewDirection(p);
            return new Ray(transform.position + dir * nearClipPlane, dir);
        }

        public Vector3 WorldToScreenPoint(Vector3 p)
        {
            Vector3 v = Quaternion.Inverse(transform.rotation) * (p - transform.position);
            return new Vector3((v.x / (v.z * TanHalf * Aspect) + 1) / 2 * pixelWidth, (v.y / (v.z * TanHalf) + 1) / 2 * pixelHeight, v.z);
        }

        public Vector3 ScreenToWorldPoint(Vector3 p) => transform.position + ViewDirection(p) * p.z;

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!buffers.ContainsKey(evt)) buffers[evt] = new();
            buffers[evt].Add(buffer);
        }

        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (buffers.TryGetValue(evt, out var l)) l.Remove(buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.TryGetValue(evt, out var l) ? l.ToArray() : Array.Empty<CommandBuffer>();
    }

    public class Mesh : Object
    {
        public Vector3[] vertices = Array.Empty<Vector3>(), normals = Array.Empty<Vector3>();
        public Vector2[] uv = Array.Empty<Vector2>();
        public int[] triangles = Array.Empty<int>();
        public Bounds bounds;
        public int subMeshCount => 1;

        public void SetVertices(List<Vector3> v) => vertices = v.ToArray();
        public void SetNormals(List<Vector3> n) => normals = n.ToArray();
        /// <summary>
        /// The channel is ignored, so every call overwrites uv.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => uv = uvs.ToArray();
        /// <summary>
        /// Unlike Unity's SetTriangles, this does not recompute bounds, so RecalculateBounds must
        /// be called for Renderer.bounds to follow.
        /// </summary>
        public void SetTriangles(List<int> t, int submesh) => triangles = t.ToArray();
        public void RecalculateNormals() { } // normals only serve the renderer, which is not rebuilt

        public void RecalculateBounds() => bounds = Bounds.Around(vertices, Vector3.zero);

        // A box of the given size around the origin, as the engine's built-in cube.
        public static Mesh Box(Vector3 size)
        {
            var m = new Mesh { name = "Cube" };
            m.vertices = Enumerable.Range(0, 8).Select(new Bounds(Vector3.zero, size).Corner).ToArray();
            m.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
            m.RecalculateBounds();
            return m;
        }
    }

    public class Shader : Object
    {
        static readonly Dictionary<string, Shader> shaders = new();
        static readonly Dictionary<string, int> ids = new();
        /// <summary>
        /// An unknown name creates and caches a new shader, where Unity returns null.
        /// </summary>
        public static Shader Find(string name) => shaders.TryGetValue(name, out var s) ? s : shaders[name] = new Shader { name = name };
        public static int PropertyToID(string name) => ids.TryGetValue(name, out int id) ? id : ids[name] = ids.Count + 1;
    }

    public class Texture : Object { }
    public class Texture2D : Texture
    {
        public static Texture2D whiteTexture { get; } = new() { name = "white" };
    }

    public class Font : Object { }

    public class Material : Object
    {
        readonly Dictionary<int, object> properties = new();
        public Shader shader;
        public int renderQueue = 2000;
        public Material(Shader shader) { this.shader = shader; name = shader?.name; }
        public bool HasProperty(int id) => properties.ContainsKey(id);
        public void SetColor(int id, Color c) => properties[id] = c;
        public Color GetColor(int id) => properties.TryGetValue(id, out var v) ? (Color)v : default;
        public void SetFloat(int id, float f) => properties[id] = f;
        public float GetFloat(int id) => properties.TryGetValue(id, out var v) ? (float)v : 0;
        public Texture GetTexture(int id) => properties.TryGetValue(id, out var v) ? v as Texture : null;
    }

    public class MaterialPropertyBlock
    {
        internal Dictionary<int, object> properties = new();
        public void SetColor(int id, Color c) => properties[id] = c;
    }

    public class Renderer : Component
    {
        Dictionary<int, object> block = new();
        public bool enabled = true;
        public Material[] sharedMaterials = Array.Empty<Material>();
        public Material sharedMaterial { get => sharedMaterials.FirstOrDefault(); set => sharedMaterials = new[] { value }; }
        /// <summary>
        /// This returns the shared material itself, whereas Unity's material getter gives the
        /// renderer its own copy, so edits here reach every renderer sharing it.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public void GetPropertyBlock(MaterialPropertyBlock mpb) => mpb.properties = new(block);
        public void SetPropertyBlock(MaterialPropertyBlock mpb) => block = new(mpb.properties);

        public Bounds bounds
        {
            get
            {
                var mesh = GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null) return new Bounds(transform.position, Vector3.zero);
                return Bounds.Around(Enumerable.Range(0, 8).Select(i => transform.TransformPoint(mesh.bounds.Corner(i))), transform.position);
            }
        }
    }

    public class MeshRenderer : Renderer { }
    public class MeshFilter : Component { public Mesh sharedMesh; }

    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum RenderTextureFormat { ARGB32, Depth }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }

    // Assets are served under the names the host registered them with.
    public static class Resources
    {
        internal static readonly Dictionary<string, Object> assets = new();
        public static void Register(string path, Object asset) => assets[path] = asset;
        public static T Load<T>(string path) where T : Object => assets.TryGetValue(path, out var a) ? a as T : null;
        public static T GetBuiltinResource<T>(string path) where T : Object => Load<T>(path);
    }

    public class AssetBundle : Object
    {
        static readonly Dictionary<string, Object> registered = new();
        public static void Register(string name, Object asset) => registered[name] = asset;
        /// <summary>
        /// The stream is not read: every bundle serves the same statically registered assets until
        /// it is unloaded.
        /// </summary>
        public static AssetBundle LoadFromStream(Stream stream) => stream == null ? null : new AssetBundle();
        public T LoadAsset<T>(string name) where T : Object => !destroyed && registered.TryGetValue(name, out var a) ? a as T : null;
        public void Unload(bool unloadAllLoadedObjects) => destroyed = true;
    }
}

namespace UnityEngine.Rendering
{
    public enum CameraEvent { AfterEverything }
    public enum BuiltinRenderTextureType { CameraTarget, CurrentActive }

    // Keeps the commands given to it, in order, as (name, arguments).
    public class CommandBuffer
    {
        public string name;
        public readonly List<(string Op, object[] Args)> Commands = new();
        void Add(string op, params object[] args) => Commands.Add((op, args));
        public void Clear() => Commands.Clear();
        public void Release() => Commands.Clear();
        public void GetTemporaryRT(int id, int width, int height, int depth, FilterMode filter, RenderTextureFormat format, RenderTextureReadWrite readWrite) => Add("GetTemporaryRT", id, width, height);
        public void ReleaseTemporaryRT(int id) => Add("ReleaseTemporaryRT", id);
        public void SetRenderTarget(object target) => Add("SetRenderTarget", target);
        public void ClearRenderTarget(bool depth, bool color, Color background) => Add("ClearRenderTarget", background);
        public void SetGlobalColor(int id, Color c) => Add("SetGlobalColor", id, c);
        public void SetGlobalTexture(int id, Texture t) => Add("SetGlobalTexture", id, t);
        public void SetGlobalFloat(int id, float f) => Add("SetGlobalFloat", id, f);
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => Add("DrawRenderer", renderer, material, submeshIndex);
        public void Blit(object source, object destination, Material material) => Add("Blit", source, destination, material);
    }
}
