// Stand-in for Unity's ComputeShader and ray tracing types (RayTracingShader, RayTracingAccelerationStructure and their enums): kernels and instances kept, nothing executed.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class ComputeShader : Object
    {
        readonly List<string> _kernels;
        internal ComputeShader(string name, IEnumerable<string> kernels) { this.name = name; _kernels = kernels.ToList(); }

        public bool HasKernel(string name) => _kernels.Contains(name);
        public int FindKernel(string name)
        {
            int index = _kernels.IndexOf(name);
            return index >= 0 ? index : throw new ArgumentException($"Kernel '{name}' not found.");
        }
    }
}

namespace UnityEngine.Experimental.Rendering
{
    public enum RayTracingMode { Off, Static, DynamicTransform, DynamicGeometry }
    [Flags] public enum RayTracingSubMeshFlags { Disabled = 0, Enabled = 1, ClosestHitOnly = 2, UniqueAnyHitCalls = 4 }

    public sealed class RayTracingShader : Object
    {
        readonly List<string> _rayGens;
        internal RayTracingShader(string name, IEnumerable<string> rayGenerationShaders) { this.name = name; _rayGens = rayGenerationShaders.ToList(); }
        internal string pass { get; private set; }
        public void SetShaderPass(string passName) => pass = passName;
        // Unity reports an unknown ray generation shader on the console and skips the dispatch.
        internal void CheckRayGen(string rayGenName) { if (!_rayGens.Contains(rayGenName)) Debug.LogError($"DispatchRays: ray generation shader '{rayGenName}' not found in '{name}'."); }
    }

    public sealed class RayTracingAccelerationStructure : IDisposable
    {
        public enum ManagementMode { Manual, Automatic }
        [Flags] public enum RayTracingModeMask { Nothing = 0, Static = 2, DynamicTransform = 4, DynamicGeometry = 8, Everything = 14 }
        // Only manual management is used: instances are exactly those added, so the settings need not be kept.
        public struct RASSettings
        {
            public RASSettings(ManagementMode sceneManagementMode, RayTracingModeMask rayTracingModeMask, int layerMask) { }
        }

        readonly Dictionary<Renderer, (int handle, RayTracingSubMeshFlags[] flags)> _instances = new();
        int _nextHandle = 1;
        bool _disposed;

        public RayTracingAccelerationStructure(RASSettings settings) { }

        void Alive() { if (_disposed) throw new ObjectDisposedException(nameof(RayTracingAccelerationStructure)); }

        /// <summary>
        /// The triangle culling, winding, mask and id arguments are not stored. In Unity they
        /// decide which rays see the instance and what ID shaders read for it.
        /// </summary>
        public int AddInstance(Renderer targetRenderer, RayTracingSubMeshFlags[] subMeshFlags, bool enableTriangleCulling = true, bool frontTriangleCounterClockwise = false, uint mask = 0xFF, uint id = 0xFFFFFFFF)
        {
            Alive();
            if (!targetRenderer) throw new ArgumentNullException(nameof(targetRenderer));
            _instances[targetRenderer] = (_nextHandle, (RayTracingSubMeshFlags[])subMeshFlags.Clone());
            return _nextHandle++;
        }
        public void RemoveInstance(Renderer targetRenderer) { Alive(); if (targetRenderer is not null) _instances.Remove(targetRenderer); }
        public void RemoveInstance(int handle) { Alive(); foreach (var kv in _instances.Where(kv => kv.Value.handle == handle).ToList()) _instances.Remove(kv.Key); }
        public void UpdateInstanceTransform(Renderer renderer) => Alive();
        public ulong GetInstanceCount() => (ulong)_instances.Count;

        // Memory a build would take: a header per instance plus positions and indices of its enabled sub-meshes.
        public ulong GetSize()
        {
            ulong bytes = 0;
            foreach (var kv in _instances)
            {
                var mesh = (kv.Key as MeshRenderer)?.GetComponent<MeshFilter>()?.sharedMesh ?? (kv.Key as SkinnedMeshRenderer)?.sharedMesh;
                bytes += 64;
                if (!mesh) continue;
                bytes += (ulong)mesh.vertexCount * 12;
                for (int s = 0; s < Math.Min(mesh.subMeshCount, kv.Value.flags.Length); s++)
                    if (kv.Value.flags[s] != RayTracingSubMeshFlags.Disabled) bytes += mesh.GetIndexCount(s) * 4;
            }
            return bytes;
        }

        // Drops instances whose renderer was destroyed, as a build of the real structure would fail on them.
        public void Build()
        {
            Alive();
            foreach (var gone in _instances.Keys.Where(r => !r).ToList()) _instances.Remove(gone);
        }
        public void Release() => Dispose();
        public void Dispose() { _instances.Clear(); _disposed = true; }
    }
}
