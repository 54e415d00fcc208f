// Stand-in for Unity's CommandBuffer (UnityEngine.Rendering): accepts every call; only state a caller can read back is replayed at execution (globals, buffer data, copies, readbacks, RTAS builds).
using System;
using System.Collections.Generic;
using UnityEngine.Experimental.Rendering;

namespace UnityEngine.Rendering
{
    public struct GraphicsFence { }

    public enum CameraEvent
    {
        BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer,
        BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque,
        BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha,
        BeforeImageEffects, AfterImageEffects, AfterEverything, BeforeReflections, AfterReflections, BeforeHaloAndLensFlares, AfterHaloAndLensFlares
    }
    public enum BuiltinRenderTextureType { CameraTarget = 2, CurrentActive = 1, None = 0 }

    public readonly struct RenderTargetIdentifier
    {
        internal readonly Texture texture;
        public RenderTargetIdentifier(Texture tex) { texture = tex; }
        /// <summary>
        /// This stub keeps only the texture and drops the mip level, cube face and depth slice,
        /// which Unity uses to target that one subresource.
        /// </summary>
        public RenderTargetIdentifier(Texture tex, int mipLevel, CubemapFace cubeFace, int depthSlice) { texture = tex; }
        /// <summary>
        /// Built-in targets such as CameraTarget carry no texture here, so blits, copies and global
        /// textures aimed at them do nothing.
        /// </summary>
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { texture = null; }
        public static implicit operator RenderTargetIdentifier(Texture tex) => new(tex);
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new(type);
        public static implicit operator RenderTargetIdentifier(RenderBuffer buffer) => new(buffer.owner);
    }

    public class CommandBuffer : IDisposable
    {
        readonly List<Action> _replay = new();

        public string name { get; set; } = "";
        public void Clear() => _replay.Clear();
        public void Release() => _replay.Clear();
        public void Dispose() => _replay.Clear();

        // Runs what was recorded, in order (Graphics.ExecuteCommandBuffer, or a camera render for attached buffers).
        internal void Execute() { foreach (var step in _replay.ToArray()) step(); }

        /// <summary>
        /// Samples, render targets, clears, matrices, scissors, draws, mip generation and plugin
        /// events record nothing in this stub. Running the buffer therefore leaves every render
        /// target and texture unchanged, where Unity would draw into them.
        /// </summary>
        public void BeginSample(string name) { }
        public void EndSample(string name) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetRenderTarget(RenderTargetIdentifier color, RenderTargetIdentifier depth) { }
        public void SetRenderTarget(RenderTargetIdentifier[] colors, RenderTargetIdentifier depth) { }
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor, float depth = 1f) { }
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { }
        public void EnableScissorRect(Rect scissor) { }
        public void DisableScissorRect() { }
        public void SetRandomWriteTarget(int index, RenderTargetIdentifier rt) { }
        public void ClearRandomWriteTargets() { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) { }
        public void DrawMeshInstancedIndirect(Mesh mesh, int submeshIndex, Material material, int shaderPass, ComputeBuffer bufferWithArgs, int argsOffset = 0, MaterialPropertyBlock properties = null) { }
        public void DrawProcedural(Matrix4x4 matrix, Material material, int shaderPass, MeshTopology topology, int vertexCount, int instanceCount = 1, MaterialPropertyBlock properties = null) { }
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) { }
        public void GenerateMips(RenderTexture rt) { }
        public void IssuePluginEventAndData(IntPtr callback, int eventID, IntPtr data) { }

        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => _replay.Add(() => dest.texture?.CopyFrom(source.texture));
        public void CopyTexture(RenderTargetIdentifier src, RenderTargetIdentifier dst) => _replay.Add(() => Graphics.CopyTexture(src.texture, dst.texture));
        public void BuildRayTracingAccelerationStructure(RayTracingAccelerationStructure accelerationStructure) => _replay.Add(accelerationStructure.Build);

        public void SetBufferData<T>(ComputeBuffer buffer, T[] data) where T : struct => SetBufferData(buffer, data, 0, 0, data.Length);
        public void SetBufferData<T>(ComputeBuffer buffer, T[] data, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct
        {
            var copy = data.AsSpan(managedBufferStartIndex, count).ToArray();
            _replay.Add(() => buffer.SetData(copy, 0, graphicsBufferStartIndex, count));
        }

        public void RequestAsyncReadback(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback) => RequestAsyncReadback(src, -1, 0, callback);
        /// <summary>
        /// The readback is taken and its callback runs during Execute itself, in the same frame.
        /// Unity calls it only once the GPU has finished, usually a few frames later.
        /// </summary>
        public void RequestAsyncReadback(ComputeBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) =>
            _replay.Add(() => AsyncGPUReadbackRequest.OfBuffer(src, size, offset, callback).Complete());
        public void RequestAsyncReadback(GraphicsBuffer src, int size, int offset, Action<AsyncGPUReadbackRequest> callback) =>
            _replay.Add(() => AsyncGPUReadbackRequest.OfBuffer(src, size, offset, callback).Complete());
        public void RequestAsyncReadback(Texture src, Action<AsyncGPUReadbackRequest> callback) =>
            _replay.Add(() => AsyncGPUReadbackRequest.OfTexture(src, 0, src.graphicsFormat, callback).Complete());
        public void RequestAsyncReadback(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback) =>
            _replay.Add(() => AsyncGPUReadbackRequest.OfTexture(src, mipIndex, GraphicsFormats.Of(dstFormat), callback).Complete());

        public void SetGlobalFloat(ShaderPropertyRef name, float value) => _replay.Add(() => Shader.SetGlobalFloat(name.id, value));
        public void SetGlobalInt(ShaderPropertyRef name, int value) => _replay.Add(() => Shader.SetGlobalInt(name.id, value));
        public void SetGlobalVector(ShaderPropertyRef name, Vector4 value) => _replay.Add(() => Shader.SetGlobalVector(name.id, value));
        public void SetGlobalColor(ShaderPropertyRef name, Color value) => _replay.Add(() => Shader.SetGlobalColor(name.id, value));
        public void SetGlobalMatrix(ShaderPropertyRef name, Matrix4x4 value) => _replay.Add(() => Shader.SetGlobalMatrix(name.id, value));
        public void SetGlobalTexture(ShaderPropertyRef name, RenderTargetIdentifier value) => _replay.Add(() => Shader.SetGlobalTexture(name.id, value.texture));
        public void SetGlobalTexture(ShaderPropertyRef name, RenderTargetIdentifier value, RenderTextureSubElement element) => SetGlobalTexture(name, value);
        public void SetGlobalBuffer(ShaderPropertyRef name, ComputeBuffer value) => _replay.Add(() => Shader.SetGlobalBuffer(name.id, value));
        public void SetGlobalBuffer(ShaderPropertyRef name, GraphicsBuffer value) => _replay.Add(() => Shader.SetGlobalBuffer(name.id, value));

        /// <summary>
        /// No compute kernel runs in this stub and the parameter setters below are dropped, so
        /// buffers and textures a kernel would write keep their old contents.
        /// </summary>
        public void DispatchCompute(ComputeShader computeShader, int kernelIndex, int threadGroupsX, int threadGroupsY, int threadGroupsZ) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, ShaderPropertyRef name, ComputeBuffer buffer) { }
        public void SetComputeBufferParam(ComputeShader computeShader, int kernelIndex, ShaderPropertyRef name, GraphicsBuffer buffer) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, ShaderPropertyRef name, RenderTargetIdentifier rt) { }
        public void SetComputeTextureParam(ComputeShader computeShader, int kernelIndex, ShaderPropertyRef name, RenderTargetIdentifier rt, int mipLevel, RenderTextureSubElement element) { }
        public void SetComputeFloatParam(ComputeShader computeShader, ShaderPropertyRef name, float val) { }
        public void SetComputeIntParam(ComputeShader computeShader, ShaderPropertyRef name, int val) { }
        public void SetComputeIntParams(ComputeShader computeShader, ShaderPropertyRef name, params int[] values) { }
        public void SetComputeVectorParam(ComputeShader computeShader, ShaderPropertyRef name, Vector4 val) { }
        public void SetComputeVectorArrayParam(ComputeShader computeShader, ShaderPropertyRef name, Vector4[] values) { }
        public void SetComputeMatrixParam(ComputeShader computeShader, ShaderPropertyRef name, Matrix4x4 val) { }

        /// <summary>
        /// Only the ray generation name is checked when the buffer runs; no rays are traced and
        /// nothing is written, unlike Unity.
        /// </summary>
        public void DispatchRays(RayTracingShader rayTracingShader, string rayGenName, uint width, uint height, uint depth, Camera camera = null) =>
            _replay.Add(() => rayTracingShader.CheckRayGen(rayGenName));
        public void SetRayTracingAccelerationStructure(RayTracingShader rayTracingShader, ShaderPropertyRef name, RayTracingAccelerationStructure rayTracingAccelerationStructure) { }
        public void SetRayTracingBufferParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, ComputeBuffer buffer) { }
        public void SetRayTracingTextureParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, RenderTargetIdentifier rt) { }
        public void SetRayTracingFloatParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, float val) { }
        public void SetRayTracingIntParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, int val) { }
        public void SetRayTracingVectorParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, Vector4 val) { }
        public void SetRayTracingMatrixParam(RayTracingShader rayTracingShader, ShaderPropertyRef name, Matrix4x4 val) { }
    }
}
