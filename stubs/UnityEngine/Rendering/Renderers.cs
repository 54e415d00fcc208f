// Stand-in for Unity's renderers (UnityEngine): Renderer and its kinds, MeshFilter, Sprite, Gradient; settings and bounds kept, bakes give the geometry the stand-in knows.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
}

namespace UnityEngine
{
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public class Renderer : Component
    {
        Material[] _materials = Array.Empty<Material>();
        MaterialPropertyBlock _block;
        readonly Dictionary<int, MaterialPropertyBlock> _materialBlocks = new();

        public bool enabled { get; set; } = true;
        /// <summary>
        /// This takes no account of cameras. Unity's isVisible is true only when some camera,
        /// including the scene view, did not cull the renderer. Here it only says whether the
        /// renderer could be drawn at all.
        /// </summary>
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public RayTracingMode rayTracingMode { get; set; } = RayTracingMode.DynamicTransform;
        public bool isPartOfStaticBatch => false; // the stand-in does no static batching
        public int subMeshStartIndex => 0;
        Transform staticBatchRootTransform => null; // read by reflection, as Unity's internal property

        public Material[] sharedMaterials { get => (Material[])_materials.Clone(); set => _materials = (Material[])(value ?? Array.Empty<Material>()).Clone(); }
        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set { if (_materials.Length == 0) _materials = new Material[1]; _materials[0] = value; }
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(_materials); }

        public bool HasPropertyBlock() => _block != null && !_block.isEmpty || _materialBlocks.Values.Any(b => !b.isEmpty);
        public void GetPropertyBlock(MaterialPropertyBlock properties) { if (_block != null) properties.CopyFrom(_block); else properties.Clear(); }
        public void GetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) { if (_materialBlocks.TryGetValue(materialIndex, out var b)) properties.CopyFrom(b); else properties.Clear(); }
        public void SetPropertyBlock(MaterialPropertyBlock properties) { if (properties == null) _block = null; else (_block ??= new()).CopyFrom(properties); }
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex)
        {
            if (properties == null) _materialBlocks.Remove(materialIndex);
            else { if (!_materialBlocks.TryGetValue(materialIndex, out var b)) _materialBlocks[materialIndex] = b = new(); b.CopyFrom(properties); }
        }

        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        Bounds? _localBounds;
        public Bounds localBounds { get => _localBounds ?? MeshBounds; set => _localBounds = value; }
        internal virtual Bounds MeshBounds => default;
        public Bounds bounds => WorldBounds;
        internal virtual Bounds WorldBounds => Transformed(localBounds, localToWorldMatrix);

        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            var world = new Bounds(m.MultiplyPoint3x4(b.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                world.Encapsulate(m.MultiplyPoint3x4(b.center + Vector3.Scale(b.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
            return world;
        }
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public sealed class MeshRenderer : Renderer
    {
        internal override Bounds MeshBounds { get { var m = GetComponent<MeshFilter>()?.sharedMesh; return m ? m.bounds : default; } }
    }

    public sealed class SkinnedMeshRenderer : Renderer
    {
        readonly Dictionary<int, float> _blendWeights = new();
        public Mesh sharedMesh { get; set; }
        public Transform rootBone { get; set; }
        public Transform[] bones { get; set; } = Array.Empty<Transform>();
        public bool updateWhenOffscreen { get; set; }
        public bool skinnedMotionVectors { get; set; } = true;
        public SkinQuality quality { get; set; }
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        internal override Bounds MeshBounds => sharedMesh ? sharedMesh.bounds : default;
        internal override Bounds WorldBounds => Transformed(localBounds, rootBone ? rootBone.localToWorldMatrix : localToWorldMatrix);
        public float GetBlendShapeWeight(int index) => _blendWeights.TryGetValue(index, out var w) ? w : 0f;
        public void SetBlendShapeWeight(int index, float value) => _blendWeights[index] = value;

        // Nothing animates the bones here, so the skinned result is the mesh in its bind pose.
        public void BakeMesh(Mesh mesh, bool useScale = false)
        {
            // useScale is ignored here. In Unity it decides whether the renderer's Transform scale
            // is baked into the vertices.
            if (sharedMesh) mesh.CopyFrom(sharedMesh); else mesh.Clear(false);
        }
        /// <summary>
        /// This hands out the mesh's own first vertex buffer, which holds the unskinned bind pose,
        /// and GetPreviousVertexBuffer returns the same buffer. Unity gives the skinning output of
        /// the current and previous frames, and null before the renderer has been skinned once.
        /// </summary>
        public GraphicsBuffer GetVertexBuffer() => sharedMesh && sharedMesh.vertexBufferCount > 0 ? sharedMesh.GetVertexBuffer(0) : null;
        public GraphicsBuffer GetPreviousVertexBuffer() => GetVertexBuffer();
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public float pixelsPerUnit { get; private set; }
        Vector2 _pivot; // in pixels from the rect's corner
        /// <summary>
        /// The result is always the full rect as a quad, offset by the pivot and scaled to units.
        /// Unity returns the sprite's generated mesh, which for tight sprites follows the outline,
        /// not the rect.
        /// </summary>
        public Vector2[] vertices => new[] { new Vector2(0, 0), new Vector2(0, rect.height), new Vector2(rect.width, rect.height), new Vector2(rect.width, 0) }
            .Select(p => (p - _pivot) / pixelsPerUnit).ToArray();
        public Vector2[] uv => new[] { new Vector2(rect.xMin, rect.yMin), new Vector2(rect.xMin, rect.yMax), new Vector2(rect.xMax, rect.yMax), new Vector2(rect.xMax, rect.yMin) }
            .Select(p => new Vector2(p.x / Math.Max(1, texture.width), p.y / Math.Max(1, texture.height))).ToArray();
        public ushort[] triangles => new ushort[] { 0, 1, 2, 2, 3, 0 };
        public Bounds bounds { get { var min = -_pivot / pixelsPerUnit; var b = new Bounds(); b.SetMinMax(min, min + new Vector2(rect.width, rect.height) / pixelsPerUnit); return b; } }

    }

    public sealed class SpriteRenderer : Renderer
    {
        public Sprite sprite { get; set; }
        public Color color { get; set; } = Color.white;
        public bool flipX { get; set; }
        public bool flipY { get; set; }
        internal override Bounds MeshBounds => sprite ? sprite.bounds : default;
    }

    public struct GradientColorKey { public Color color; public float time; public GradientColorKey(Color col, float time) { color = col; this.time = time; } }
    public struct GradientAlphaKey { public float alpha, time; public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; } }

    public class Gradient
    {
        GradientColorKey[] _colors = { new(Color.white, 0), new(Color.white, 1) };
        GradientAlphaKey[] _alphas = { new(1, 0), new(1, 1) };
        public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys) { _colors = colorKeys.OrderBy(k => k.time).ToArray(); _alphas = alphaKeys.OrderBy(k => k.time).ToArray(); }

        // Linear blend between the keys around t, colour and alpha separately.
        public Color Evaluate(float time)
        {
            static T Blend<T>(T[] keys, float t, Func<T, float> at, Func<T, T, float, T> lerp)
            {
                if (t <= at(keys[0])) return keys[0];
                for (int i = 1; i < keys.Length; i++)
                    if (t <= at(keys[i])) return lerp(keys[i - 1], keys[i], (t - at(keys[i - 1])) / Math.Max(1e-6f, at(keys[i]) - at(keys[i - 1])));
                return keys[^1];
            }
            var c = Blend(_colors, time, k => k.time, (a, b, f) => new GradientColorKey(Color.Lerp(a.color, b.color, f), 0)).color;
            c.a = Blend(_alphas, time, k => k.time, (a, b, f) => new GradientAlphaKey(Mathf.Lerp(a.alpha, b.alpha, f), 0)).alpha;
            return c;
        }
    }

    // Stand-in only (Unity derives both from Renderer). Line and trail renderers: a polyline with a width and a colour gradient; BakeMesh gives the camera-facing ribbon in world space.
    public abstract class PolylineRenderer : Renderer
    {
        internal List<Vector3> points = new();
        // A copy draws its own line.
        internal override Object CloneCopy()
        {
            var copy = (PolylineRenderer)base.CloneCopy();
            copy.points = new List<Vector3>(points);
            return copy;
        }
        public float widthMultiplier { get; set; } = 1f;
        public Gradient colorGradient { get; set; } = new();
        public Color startColor { get => colorGradient.Evaluate(0); set => SetEnds(value, endColor); }
        public Color endColor { get => colorGradient.Evaluate(1); set => SetEnds(startColor, value); }
        void SetEnds(Color start, Color end) => colorGradient.SetKeys(new[] { new GradientColorKey(start, 0), new GradientColorKey(end, 1) }, new[] { new GradientAlphaKey(start.a, 0), new GradientAlphaKey(end.a, 1) });
        public int positionCount => points.Count;
        internal virtual Vector3 World(Vector3 p) => p;
        internal override Bounds WorldBounds
        {
            get
            {
                if (points.Count == 0) return new Bounds(transform.position, Vector3.zero);
                var b = new Bounds(World(points[0]), Vector3.zero);
                foreach (var p in points) b.Encapsulate(World(p));
                b.Expand(widthMultiplier);
                return b;
            }
        }

        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false)
        {
            mesh.Clear(false);
            if (points.Count < 2) return;
            var eye = camera ? camera.transform.position : Vector3.zero;
            var verts = new List<Vector3>();
            var colors = new List<Color32>();
            var uvs = new List<Vector2>();
            var tris = new List<int>();
            for (int i = 0; i < points.Count; i++)
            {
                Vector3 p = World(points[i]), along = World(points[Math.Min(i + 1, points.Count - 1)]) - World(points[Math.Max(i - 1, 0)]);
                var side = Vector3.Cross(along, p - eye).normalized * (widthMultiplier * 0.5f);
                float t = i / (float)(points.Count - 1);
                verts.Add(p - side); verts.Add(p + side);
                Color32 c = colorGradient.Evaluate(t);
                colors.Add(c); colors.Add(c);
                uvs.Add(new Vector2(t, 0)); uvs.Add(new Vector2(t, 1));
                if (i > 0) tris.AddRange(new[] { 2 * i - 2, 2 * i - 1, 2 * i, 2 * i, 2 * i - 1, 2 * i + 1 });
            }
            mesh.SetVertices(verts);
            mesh.SetColors(colors);
            mesh.SetUVs(0, uvs);
            mesh.SetTriangles(tris, 0);
        }
    }

    public sealed class LineRenderer : PolylineRenderer
    {
        public bool useWorldSpace { get; set; } = true;
        public new int positionCount
        {
            get => points.Count;
            set { while (points.Count > value) points.RemoveAt(points.Count - 1); while (points.Count < value) points.Add(Vector3.zero); }
        }
        public Vector3 GetPosition(int index) => points[index];
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        internal override Vector3 World(Vector3 p) => useWorldSpace ? p : transform.TransformPoint(p);
    }

    // Trail points come from the object's movement in Unity, which nothing simulates here: the trail stays empty.
    public sealed class TrailRenderer : PolylineRenderer { }
}
