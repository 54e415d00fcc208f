// Stand-in for Unity's GPU buffers and readbacks: ComputeBuffer, GraphicsBuffer (data kept in memory), AsyncGPUReadback.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UnityEngine
{
    [Flags] public enum ComputeBufferType { Default = 0, Raw = 1, Append = 2, Counter = 4, Constant = 8, Structured = 16, IndirectArguments = 256 }

    public sealed class ComputeBuffer : IDisposable
    {
        internal byte[] data;
        /// <summary>
        /// The type argument is ignored in this stub and the buffer is plain memory either way. In
        /// Unity it sets the buffer's kind, so Append, Counter and IndirectArguments buffers behave
        /// differently there.
        /// </summary>
        public ComputeBuffer(int count, int stride, ComputeBufferType type = ComputeBufferType.Default)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("ComputeBuffer count and stride must be positive");
            this.count = count; this.stride = stride; data = new byte[count * stride];
        }
        public string name { get; set; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => data != null;
        public void Release() => data = null;
        public void Dispose() => data = null;
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero; // no native device behind the stand-in
        public void SetData<T>(T[] array) where T : struct => BufferBytes.Write(data, array, 0, 0, array.Length);
        public void SetData<T>(List<T> list) where T : struct => SetData(list.ToArray());
        public void SetData<T>(T[] array, int managedBufferStartIndex, int computeBufferStartIndex, int count) where T : struct =>
            BufferBytes.Write(data, array, managedBufferStartIndex, computeBufferStartIndex, count);
    }

    public sealed class GraphicsBuffer : IDisposable
    {
        [Flags] public enum Target { Vertex = 1, Index = 2, CopySource = 4, CopyDestination = 8, Structured = 16, Raw = 32, Append = 64, Counter = 128, IndirectArguments = 256, Constant = 512 }
        internal byte[] data;
        public GraphicsBuffer(Target target, int count, int stride)
        {
            if (count <= 0 || stride <= 0) throw new ArgumentException("GraphicsBuffer count and stride must be positive");
            this.target = target; this.count = count; this.stride = stride; data = new byte[count * stride];
        }
        internal GraphicsBuffer(Target target, int stride, byte[] contents) { this.target = target; this.stride = stride; count = contents.Length / Math.Max(1, stride); data = contents; }
        public string name { get; set; }
        public Target target { get; }
        public int count { get; }
        public int stride { get; }
        public bool IsValid() => data != null;
        public void Release() => data = null;
        public void Dispose() => data = null;
        public IntPtr GetNativeBufferPtr() => IntPtr.Zero;
        public void GetData<T>(T[] array) where T : struct => BufferBytes.Read(data, array, 0, 0, Math.Min(array.Length, data.Length / Marshal.SizeOf<T>()));
        public void GetData<T>(T[] array, int managedBufferStartIndex, int graphicsBufferStartIndex, int count) where T : struct =>
            BufferBytes.Read(data, array, managedBufferStartIndex, graphicsBufferStartIndex, count);
    }

    // Byte copies between managed arrays and a buffer's memory; offsets count elements of T, as Unity's do.
    static class BufferBytes
    {
        internal static void Write<T>(byte[] dst, T[] src, int srcStart, int dstStart, int count) where T : struct
        {
            if (dst == null) throw new InvalidOperationException("The buffer has been released");
            var bytes = MemoryMarshal.AsBytes(src.AsSpan(srcStart, count));
            int at = dstStart * Marshal.SizeOf<T>();
            if (at + bytes.Length > dst.Length) throw new ArgumentException("SetData: data exceeds the buffer size");
            bytes.CopyTo(dst.AsSpan(at));
        }
        internal static void Read<T>(byte[] src, T[] dst, int dstStart, int srcStart, int count) where T : struct
        {
            if (src == null) throw new InvalidOperationException("The buffer has been released");
            int size = Marshal.SizeOf<T>(), at = srcStart * size;
            if (at + count * size > src.Length) throw new ArgumentException("GetData: range exceeds the buffer size");
            src.AsSpan(at, count * size).CopyTo(MemoryMarshal.AsBytes(dst.AsSpan(dstStart, count)));
        }
        internal static byte[] Of(object buffer) => buffer switch { ComputeBuffer c => c.data, GraphicsBuffer g => g.data, _ => null };
    }
}

namespace UnityEngine.Rendering
{
    // A readback's result: buffers give their kept bytes, textures their kept pixels or zeroed texels of the right size (nothing is drawn).
    public struct AsyncGPUReadbackRequest
    {
        sealed class State { public byte[] data; public int width, height, layers; public bool done, error; public Action<AsyncGPUReadbackRequest> callback; }
        State _s;

        internal static AsyncGPUReadbackRequest OfBuffer(object buffer, int size, int offset, Action<AsyncGPUReadbackRequest> callback)
        {
            var bytes = BufferBytes.Of(buffer);
            var s = new State { callback = callback, layers = 1, height = 1, error = bytes == null };
            if (bytes != null)
            {
                if (size < 0) size = bytes.Length - offset;
                s.error = offset < 0 || offset + size > bytes.Length;
                if (!s.error) s.data = bytes.AsSpan(offset, size).ToArray();
                s.width = size;
            }
            return new AsyncGPUReadbackRequest { _s = s };
        }

        // A single 2D level 0 with kept pixels reads back those pixels in the requested format; anything else reads zeros.
        internal static AsyncGPUReadbackRequest OfTexture(Texture tex, int mip, GraphicsFormat format, Action<AsyncGPUReadbackRequest> callback)
        {
            var s = new State { callback = callback, error = tex == null || mip < 0 || mip >= tex.mipmapCount };
            if (!s.error)
            {
                s.width = Math.Max(1, tex.width >> mip); s.height = Math.Max(1, tex.height >> mip);
                int slices = tex is RenderTexture rt && rt.dimension != TextureDimension.Tex2D ? Math.Max(1, rt.volumeDepth) : 1;
                bool array = tex.dimension == TextureDimension.Tex2DArray;
                s.layers = array ? slices : 1;
                s.data = mip == 0 && slices == 1 && tex.pixels != null ? GraphicsFormats.Encode(tex.pixels, format)
                    : new byte[s.width * s.height * slices * GraphicsFormats.Size(format)];
            }
            return new AsyncGPUReadbackRequest { _s = s };
        }

        public bool hasError => _s == null || _s.error;
        public int width => _s?.width ?? 0;
        public int height => _s?.height ?? 0;
        public int layerCount => _s?.layers ?? 0;
        public int layerDataSize => _s?.data == null ? 0 : _s.data.Length / Math.Max(1, _s.layers);

        public NativeArray<T> GetData<T>(int layer = 0) where T : struct
        {
            if (_s == null || !_s.done || _s.error) throw new InvalidOperationException("Cannot access the data of a readback that is not done or has failed");
            int size = layerDataSize;
            // Here the returned array is a fresh copy that stays usable for as long as the caller
            // keeps it. In Unity the array points into memory owned by the request and becomes
            // invalid once the frame ends.
            return new NativeArray<T>(MemoryMarshal.Cast<byte, T>(_s.data.AsSpan(layer * size, size)).ToArray());
        }

        public void WaitForCompletion() => Complete();

        internal void Complete()
        {
            if (_s == null || _s.done) return;
            _s.done = true;
            var callback = _s.callback; _s.callback = null;
            callback?.Invoke(this);
        }
    }

    public static class AsyncGPUReadback
    {
        static readonly List<AsyncGPUReadbackRequest> Pending = new();

        static AsyncGPUReadbackRequest Queue(AsyncGPUReadbackRequest r) { Pending.Add(r); return r; }
        public static AsyncGPUReadbackRequest Request(ComputeBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Queue(AsyncGPUReadbackRequest.OfBuffer(src, -1, 0, callback));
        public static AsyncGPUReadbackRequest Request(GraphicsBuffer src, Action<AsyncGPUReadbackRequest> callback = null) => Queue(AsyncGPUReadbackRequest.OfBuffer(src, -1, 0, callback));
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex = 0, Action<AsyncGPUReadbackRequest> callback = null) =>
            Queue(AsyncGPUReadbackRequest.OfTexture(src, mipIndex, src ? src.graphicsFormat : GraphicsFormat.R8G8B8A8_UNorm, callback));
        public static AsyncGPUReadbackRequest Request(Texture src, int mipIndex, TextureFormat dstFormat, Action<AsyncGPUReadbackRequest> callback = null) =>
            Queue(AsyncGPUReadbackRequest.OfTexture(src, mipIndex, GraphicsFormats.Of(dstFormat), callback));

        public static void WaitAllRequests() => CompletePending();

        // Completes every request made since the last frame (the host's frame end).
        internal static void CompletePending()
        {
            var now = Pending.ToArray();
            Pending.Clear();
            foreach (var r in now) r.Complete();
        }
    }
}
