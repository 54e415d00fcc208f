/*
 * Keeps a per-slot 3x4 transform table and a pool of previous skinned-vertex positions on the GPU,
 * and publishes both as global shader buffers. Callers allocate slots with AllocSlot and pose
 * regions with AllocSkin, write transforms through SetMotion, and record compute copies of a
 * skinned mesh's current vertex positions with RecordCopy. Upload then sends only changed slots,
 * binds both buffers, rolls the copy counter and disposes the vertex buffers gathered since the
 * last Upload. Slot 0 stays identity and is the fallback slot.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed class MotionVectors : IDisposable
    {
        /// <summary>
        /// When false, SetMotion stores identity and CanCopySkin turns false, so no skin copies are
        /// recorded.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Caps slot count; MaxSlots * 256 (16,777,216) also bounds total pose vertices, and the
        /// constructor sizes the first pose buffer to MaxSlots vertices.
        /// </summary>
        public const int MaxSlots = 65536;

        private static readonly int IdMotion = Shader.PropertyToID("_UltraRTMotion");
        private static readonly int IdPrevSkin = Shader.PropertyToID("_UltraRTPrevSkin");
        private static readonly int IdSkinSrc = Shader.PropertyToID("_SkinSrc");
        private static readonly int IdCopyDst = Shader.PropertyToID("_PrevSkin");
        private static readonly int IdCount = Shader.PropertyToID("_Count");
        private static readonly int IdStride = Shader.PropertyToID("_Stride");
        private static readonly int IdOffset = Shader.PropertyToID("_Offset");
        private static readonly int IdDstBase = Shader.PropertyToID("_DstBase");

        private readonly ComputeShader _copy;
        private readonly int _kCopy = -1;
        /// <summary>
        /// Four rows per slot: three rows of the transform, then a mode row (skinBase, 1, 0, 0).
        /// The 1024 starting rows hold 256 slots, matching _isDirty.
        /// </summary>
        private Vector4[] _rows = new Vector4[1024];
        private int _slotCount = 1;
        private ComputeBuffer _slotBuffer;
        private ComputeBuffer _skin;
        private int _skinCapacity;
        private int _skinUsed;
        /// <summary>
        /// _dirty lists changed slots for the next Upload, and _isDirty keeps any slot from being
        /// listed twice.
        /// </summary>
        private readonly List<int> _dirty = new List<int>();
        private bool[] _isDirty = new bool[256];
        /// <summary>
        /// Freed pose regions are keyed by exact vertex count, so a region is only reused for a
        /// request of the same size.
        /// </summary>
        private readonly Dictionary<int, Stack<int>> _freeRegions = new Dictionary<int, Stack<int>>();
        private readonly List<GraphicsBuffer> _pending = new List<GraphicsBuffer>();

        /// <summary>
        /// Bumped each time the pose buffer is replaced; the new buffer does not carry over earlier
        /// positions.
        /// </summary>
        public int Generation { get; private set; }
        public bool CanCopySkin { get { return _kCopy >= 0 && Enabled; } }
        public int SlotCount { get { return _slotCount; } }
        public int SkinVertices { get { return _skinUsed; } }
        public ComputeBuffer PoseBuffer { get { return _skin; } }
        public long Ticks;
        public int RigidUpdates;
        public int CopiesLastFrame { get; private set; }
        private int _copies;

        public MotionVectors(ComputeShader copy)
        {
            _copy = copy;
            if (copy != null && copy.HasKernel("CopyPositions"))
                _kCopy = copy.FindKernel("CopyPositions");
            SetIdentity(0);
            EnsureSlotBuffer();
            EnsureSkin(MaxSlots);
        }

        public int AllocSlot()
        {
            // Once full, returns slot 0, the identity slot that SetMotion ignores.
            if (_slotCount >= MaxSlots) return 0;
            int slot = _slotCount++;
            // _rows doubles, or grows just enough for the new slot, and _isDirty follows; the
            // larger GPU buffer is built by EnsureSlotBuffer at the next Upload.
            if (_rows.Length < _slotCount * 4)
            {
                Array.Resize(ref _rows, Math.Max(_rows.Length * 2, _slotCount * 4));
                Array.Resize(ref _isDirty, _rows.Length / 4);
            }
            SetIdentity(slot);
            return slot;
        }

        public void SetIdentity(int slot) { SetRows(slot, Matrix4x4.identity, -1); }

        public void SetMotion(int slot, in Matrix4x4 w, int skinBase)
        {
            if (slot <= 0) return;
            if (!Enabled) { SetRows(slot, Matrix4x4.identity, -1); return; }
            SetRows(slot, w, skinBase);
        }

        private void SetRows(int slot, in Matrix4x4 m, int skinBase)
        {
            int o = slot * 4;
            Vector4 mode = new Vector4(skinBase, 1f, 0f, 0f);
            var r0 = m.GetRow(0);
            var r1 = m.GetRow(1);
            var r2 = m.GetRow(2);
            // Unchanged contents return early, so writing the same transform each frame costs no
            // upload.
            if (_rows[o + 3] == mode && _rows[o] == r0 && _rows[o + 1] == r1 && _rows[o + 2] == r2) return;
            _rows[o] = r0;
            _rows[o + 1] = r1;
            _rows[o + 2] = r2;
            _rows[o + 3] = mode;
            if (!_isDirty[slot]) { _isDirty[slot] = true; _dirty.Add(slot); }
        }

        public int AllocSkin(int vertices)
        {
            if (vertices <= 0) return -1;
            Stack<int> pool;
            // A freed region of exactly this size is reused first; otherwise space comes from the
            // end of the buffer, and _skinUsed never shrinks.
            if (_freeRegions.TryGetValue(vertices, out pool) && pool.Count > 0) return pool.Pop();
            if ((long)_skinUsed + vertices > MaxSlots * 256) return -1;
            int b = _skinUsed;
            _skinUsed += vertices;
            // Growing replaces the buffer: capacity 65536 with _skinUsed at 70000 gives a new
            // 131072-vertex buffer and a new Generation.
            if (_skinUsed > _skinCapacity)
                EnsureSkin(Math.Max(_skinCapacity * 2, _skinUsed));
            return b;
        }

        public void FreeSkin(int b, int vertices)
        {
            if (b < 0 || vertices <= 0) return;
            Stack<int> pool;
            if (!_freeRegions.TryGetValue(vertices, out pool))
                _freeRegions[vertices] = pool = new Stack<int>();
            // The caller must pass the base and size AllocSkin returned, once each; a region
            // pushed twice would be handed out twice.
            pool.Push(b);
        }

        public void Upload()
        {
            long t0 = Stopwatch.GetTimestamp();
            // Runs first because AllocSlot may have grown _rows; a rebuilt buffer uploads every
            // row and empties the dirty list.
            EnsureSlotBuffer();
            if (_dirty.Count > 0)
            {
                // Sorted slots merge into runs with gaps of at most 4, so dirty {3, 5, 12} sends
                // rows 12-23 (slots 3-5) and then rows 48-51.
                _dirty.Sort();
                int run0 = _dirty[0], prev = run0;
                for (int i = 1; i <= _dirty.Count; i++)
                {
                    if (i < _dirty.Count && _dirty[i] - prev <= 4)
                    {
                        prev = _dirty[i];
                        continue;
                    }
                    _slotBuffer.SetData(_rows, run0 * 4, run0 * 4, (prev - run0 + 1) * 4);
                    if (i < _dirty.Count) run0 = prev = _dirty[i];
                }
                foreach (int d in _dirty) _isDirty[d] = false;
                _dirty.Clear();
            }
            Ticks += Stopwatch.GetTimestamp() - t0;
            Shader.SetGlobalBuffer(IdMotion, _slotBuffer);
            Shader.SetGlobalBuffer(IdPrevSkin, _skin);
            CopiesLastFrame = _copies;
            _copies = 0;
            foreach (var b in _pending) b.Dispose();
            _pending.Clear();
        }

        public bool RecordCopy(CommandBuffer cmd, SkinnedMeshRenderer smr, int dstBase, int vertices, out GraphicsBuffer source)
        {
            source = null;
            if (!CanCopySkin || dstBase < 0 || smr == null) return false;
            GraphicsBuffer src;
            try { src = smr.GetVertexBuffer(); }
            catch (Exception) { return false; }
            if (src == null) return false;
            // Added before the checks, so even refused buffers are disposed by the next Upload or
            // Dispose.
            _pending.Add(src);
            if ((src.target & GraphicsBuffer.Target.Raw) == 0 ||
                src.stride <= 0) return false;
            int count = Math.Min(vertices, src.count);
            if (count <= 0) return false;
            var mesh = smr.sharedMesh;
            // Byte offset of the position attribute inside each vertex, clamped at zero.
            int posOffset = mesh != null ? Math.Max(0, mesh.GetVertexAttributeOffset(VertexAttribute.Position)) : 0;
            cmd.SetComputeBufferParam(_copy, _kCopy, IdSkinSrc, src);
            cmd.SetComputeBufferParam(_copy, _kCopy, IdCopyDst, _skin);
            cmd.SetComputeIntParam(_copy, IdCount, count);
            cmd.SetComputeIntParam(_copy, IdStride, src.stride);
            cmd.SetComputeIntParam(_copy, IdOffset, posOffset);
            cmd.SetComputeIntParam(_copy, IdDstBase, dstBase);
            // 64 vertices per thread group: 1000 vertices dispatch 16 groups.
            cmd.DispatchCompute(_copy, _kCopy, (count + 63) / 64, 1, 1);
            _copies++;
            source = src;
            return true;
        }

        public void RequestPoseReadback(CommandBuffer cmd, int vertex, Action<Vector3> done)
        {
            // Reads one 12-byte float3 at the vertex's place in the pose buffer; a failed readback
            // never calls done.
            cmd.RequestAsyncReadback(_skin, 12, vertex * 12, r =>
            {
                if (!r.hasError) done(r.GetData<Vector3>()[0]);
            });
        }

        private void EnsureSlotBuffer()
        {
            int rows = _rows.Length;
            if (_slotBuffer != null && _slotBuffer.count >= rows) return;
            _slotBuffer?.Release();
            _slotBuffer = new ComputeBuffer(rows, sizeof(float) * 4, ComputeBufferType.Structured)
            { name = "UltraRT Motion Slots" };
            _slotBuffer.SetData(_rows);
            foreach (int d in _dirty) _isDirty[d] = false;
            _dirty.Clear();
        }

        private void EnsureSkin(int vertices)
        {
            _skin?.Release();
            _skinCapacity = vertices;
            _skin = new ComputeBuffer(vertices, sizeof(float) * 3, ComputeBufferType.Structured)
            { name = "UltraRT Previous Skinned Positions" };
            Generation++;
        }

        public void Dispose()
        {
            foreach (var b in _pending) b.Dispose();
            _pending.Clear();
            _slotBuffer?.Release();
            _slotBuffer = null;
            _skin?.Release();
            _skin = null;
        }
    }
}
