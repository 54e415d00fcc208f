// Stand-in for Unity's Camera (UnityEngine): real view/projection math, render callbacks and attached command buffers run each frame; nothing is drawn. Also GeometryUtility.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, SolidColor = 2, Depth = 3, Nothing = 4 }
    public enum RenderingPath { UsePlayerSettings = -1, VertexLit = 0, Forward = 1, DeferredLighting = 2, DeferredShading = 3 }

    public sealed class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreRender, onPostRender;
        public static Camera current { get; private set; }

        readonly SortedDictionary<CameraEvent, List<CommandBuffer>> _buffers = new();
        Matrix4x4? _projection;

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public bool allowHDR { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;
        public RenderingPath actualRenderingPath => RenderingPath.Forward; // the game renders forward

        public int pixelWidth => targetTexture ? targetTexture.width : Screen.width;
        public int pixelHeight => targetTexture ? targetTexture.height : Screen.height;
        float? _aspect;
        public float aspect { get => _aspect ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => _aspect = value; }

        static IEnumerable<Camera> Enabled() => Find<Camera>(typeof(Camera), false).Where(c => c.enabled);
        public static Camera main => Enabled().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Enabled().ToArray();

        // View space looks down -Z (OpenGL convention), scale ignored.
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1, 1, -1)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        public Matrix4x4 projectionMatrix { get => _projection ?? Matrix4x4.Perspective(fieldOfView, aspect, nearClipPlane, farClipPlane); set => _projection = value; }
        public void ResetProjectionMatrix() => _projection = null;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector4 view = worldToCameraMatrix * new Vector4(position.x, position.y, position.z, 1f);
            Vector4 clip = projectionMatrix * view;
            float w = Mathf.Abs(clip.w) > 1e-8f ? clip.w : 1e-8f;
            return new Vector3(clip.x / w * 0.5f + 0.5f, clip.y / w * 0.5f + 0.5f, -view.z);
        }
        // From the near plane through the point on the far plane, as Unity's rays start.
        public Ray ViewportPointToRay(Vector3 position)
        {
            var inverse = (projectionMatrix * worldToCameraMatrix).inverse;
            Vector3 At(float ndcZ) { Vector4 p = inverse * new Vector4(position.x * 2f - 1f, position.y * 2f - 1f, ndcZ, 1f); return (Vector3)p / p.w; }
            Vector3 near = At(-1f);
            return new Ray(near, (At(1f) - near).normalized);
        }
        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            var v = WorldToViewportPoint(position);
            return new Vector3(v.x * pixelWidth, v.y * pixelHeight, v.z);
        }

        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer)
        {
            if (!_buffers.TryGetValue(evt, out var list)) _buffers[evt] = list = new List<CommandBuffer>();
            list.Add(buffer);
        }
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) { if (_buffers.TryGetValue(evt, out var list)) list.RemoveAll(b => b == buffer); }
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => _buffers.TryGetValue(evt, out var list) ? list.ToArray() : Array.Empty<CommandBuffer>();

        // One render of this camera: pre-render callbacks, its command buffers by event, post-render callbacks.
        void RenderNow()
        {
            current = this;
            try
            {
                onPreRender?.Invoke(this);
                // Every attached buffer runs here, in the enum order of its event. That includes
                // GBuffer, lighting and depth-texture events, which Unity skips when it renders
                // forward or without a depth texture.
                foreach (var list in _buffers.Values.ToList())
                    foreach (var cb in list.ToArray()) cb.Execute();
                onPostRender?.Invoke(this);
            }
            finally { current = null; }
        }

        // The host's render step: every enabled camera of an active object, by depth; then the frame's readbacks complete.
        internal static void RenderAll()
        {
            foreach (var cam in Enabled().OrderBy(c => c.depth).ToList())
                if (cam && cam.isActiveAndEnabled) cam.RenderNow();
            AsyncGPUReadback.CompletePending();
        }
    }

    public static class GeometryUtility
    {
        // The six frustum planes (left, right, bottom, top, near, far), normals pointing inwards.
        public static Plane[] CalculateFrustumPlanes(Camera camera) { var planes = new Plane[6]; CalculateFrustumPlanes(camera, planes); return planes; }
        public static void CalculateFrustumPlanes(Camera camera, Plane[] planes)
        {
            var m = camera.projectionMatrix * camera.worldToCameraMatrix;
            Vector4 Row(int r) => new(m[r, 0], m[r, 1], m[r, 2], m[r, 3]);
            Vector4 r0 = Row(0), r1 = Row(1), r2 = Row(2), r3 = Row(3);
            var rows = new[] { r3 + r0, r3 - r0, r3 + r1, r3 - r1, r3 + r2, r3 - r2 };
            for (int i = 0; i < 6; i++)
            {
                var n = new Vector3(rows[i].x, rows[i].y, rows[i].z);
                planes[i] = new Plane(n, rows[i].w / n.magnitude);
            }
        }

        // False when the box lies entirely behind any plane.
        public static bool TestPlanesAABB(Plane[] planes, Bounds bounds)
        {
            foreach (var p in planes)
            {
                var e = bounds.extents;
                float r = e.x * Mathf.Abs(p.normal.x) + e.y * Mathf.Abs(p.normal.y) + e.z * Mathf.Abs(p.normal.z);
                if (p.GetDistanceToPoint(bounds.center) < -r) return false;
            }
            return true;
        }
    }
}
