/*
 * Runs a GPU radiance cache and a native Direct3D12 RayQuery bridge for the ray tracing passes.
 * Each frame, Due says whether training runs, Execute sizes or clears the cache buffers and binds
 * lookup and training onto the path trace, and Resolve folds the accumulated samples into resolved
 * radiance. Other passes read the same cache through BindLookupOn, BindRayTracingLookup or
 * BindComputeLookup. State carried between calls is the pending-clear flag, the fast-fold
 * countdown after light changes, and the grid identity captured when buffers are ensured.
 * RayQueryBridge loads the native library, checks frame struct sizes, and hands each dispatch's
 * frame data over through ring slots before issuing plugin events.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>
/// GPU radiance cache: a hash-grid of world-space cells whose keys, training accumulators and
/// resolved radiance live in compute buffers.
///
/// While the cache is not active no cache buffers are allocated and the lookups are bound to small
/// stand-in buffers.  Training is bound into the path trace (one update per `updateStride` sites),
/// and the resolve dispatch runs every frame as long as buffers exist, so its history keeps
/// converging between training frames.
/// </summary>
internal sealed class RadianceCache : IDisposable
{
    // Per cache slot: one key + 8 accumulator ints + one float4 resolved entry.
    private const int BytesPerSlot = 52;
    /// <summary>
    /// Its reciprocal is passed to the resolve kernel as the fixed-point step for reading the
    /// integer accumulators.
    /// </summary>
    private const float FixedScale = 2048f; // ~±1M range at 1/2048 steps

    /// <summary>
    /// Also used as the shader for the debug view dispatch, so DispatchDebug needs it set.
    /// </summary>
    public RayTracingShader UpdateShader { get; private set; }

    public RadianceCacheSettings Settings = new RadianceCacheSettings();

    private ComputeShader _resolve;
    /// <summary>
    /// Kernel indices stay -1 until SetShaders finds them in a non-null resolve shader.
    /// </summary>
    private int _kResolve = -1;
    private int _kClear = -1;

    private ComputeBuffer _keys; // uint[capacity]
    private ComputeBuffer _accum; // int[capacity * 8]
    private ComputeBuffer _resolved; // float4[capacity]
    // Small stand-ins: keep the pass's param block valid while the cache buffers don't exist.
    private ComputeBuffer _dummyKeys;
    private ComputeBuffer _dummyAccum;
    private ComputeBuffer _dummyResolved;
    private RenderTexture _dummyTex;

    private int _capacity;
    /// <summary>
    /// Starts true so the first Execute after buffers exist clears them before any training or
    /// lookup.
    /// </summary>
    private bool _needsClear = true;
    /// <summary>
    /// Counts resolve dispatches, starting at 1 and rising by one per RunResolve, and is passed to
    /// the kernel as _CacheFrame.
    /// </summary>
    private uint _frame = 1;
    private int _fastFrames; // remaining fast-fold dispatches after a lights change
    private float _keyCell, _keyLod, _keyOffset; // grid identity the resolved cells must match

    /// <summary>
    /// Needs the enabled flag, a mode other than Off, and both shaders; buffers may still be null
    /// while this is true, until Execute runs.
    /// </summary>
    public bool Active => Settings.enabled && Settings.mode != RadianceCacheMode.Off && UpdateShader != null
                          && _resolve != null;

    public int Capacity => _capacity;
    /// <summary>
    /// Reports zero once buffers are released; for example capacity 4096 gives 4096 × 52 = 212,992
    /// bytes.
    /// </summary>
    public long GpuBytes => _keys == null ? 0L : (long)_capacity * BytesPerSlot;

    // Stable handles for the include consts: always valid while the mod is loaded.
    internal ComputeBuffer KeysBuffer => _keys ?? _dummyKeys;
    /// <summary>
    /// Falls back to the _dummy buffer after ReleaseBuffers sets the field to null.
    /// </summary>
    internal ComputeBuffer ResolvedBuffer => _resolved ?? _dummyResolved;
    /// <summary>
    /// Gives the Off value whenever any Active condition fails, even if Settings.mode is set.
    /// </summary>
    internal int ActiveModeValue => Active ? (int)Settings.mode : (int)CacheMode.Off;

    /// <summary>
    /// Packs cell size (at least 0.05), the reciprocal LOD distance (distance at least 0.5, so 20
    /// gives 0.05), the normal offset, and level fallback as 1 or 0.
    /// </summary>
    internal Vector4 GridParams => new Vector4(
        Mathf.Max(0.05f, Settings.cellSize),
        1f / Mathf.Max(0.5f, Settings.lodDistance),
        Settings.normalOffset,
        Settings.levelFallback ? 1f : 0f);
    /// <summary>
    /// Minimum sample count is floored at 1 and query jitter at 0; the last two components are
    /// unused and zero.
    /// </summary>
    internal Vector4 QueryParams => new Vector4(Mathf.Max(1f, Settings.minSamples), Mathf.Max(0f, Settings.queryJitter), 0f, 0f);

    // Global shader property ids (ours; no collision with the pass's _Path* set).
    private static readonly int IdKeys = Shader.PropertyToID("_CacheKeys");
    private static readonly int IdAccum = Shader.PropertyToID("_CacheAccum");
    private static readonly int IdResolved = Shader.PropertyToID("_CacheResolved");
    private static readonly int IdMode = Shader.PropertyToID("_CacheMode");
    private static readonly int IdCapacity = Shader.PropertyToID("_CacheCapacity");
    private static readonly int IdGrid = Shader.PropertyToID("_CacheGrid");
    private static readonly int IdQuery = Shader.PropertyToID("_CacheQuery");
    private static readonly int IdFold = Shader.PropertyToID("_CacheFold");
    private static readonly int IdDebugOut = Shader.PropertyToID("_CacheDebugOut");
    private static readonly int IdDebug = Shader.PropertyToID("_CacheDebug");
    private static readonly int IdFrame = Shader.PropertyToID("_CacheFrame");
    private static readonly int IdResolve = Shader.PropertyToID("_CacheResolve");
    private static readonly int IdInvViewProj = Shader.PropertyToID("_InvViewProj");
    private static readonly int IdCamPos = Shader.PropertyToID("_CamPos");
    private static readonly int IdEmissionScale = Shader.PropertyToID("_EmissionScale");

    /// <summary>
    /// Training interval recorded by Due and clamped to at least 1; RunResolve divides history and
    /// stale frame counts by it.
    /// </summary>
    public int Every { get; private set; } = 1;

    /// <summary>
    /// Allocates the _dummy buffers and the 1×1 random-write texture once, so lookups can be bound
    /// before any cache buffers exist; sizes match the capacity of 8 that BindLookup reports when
    /// inactive.
    /// </summary>
    public RadianceCache()
    {
        _dummyKeys = new ComputeBuffer(8, 4) { name = "UltraRT Cache keys (unused)" };
        _dummyKeys.SetData(new uint[8]);
        _dummyAccum = new ComputeBuffer(64, 4) { name = "UltraRT Cache accum (unused)" };
        _dummyAccum.SetData(new uint[64]);
        _dummyResolved = new ComputeBuffer(8, 16) { name = "UltraRT Cache resolved (unused)" };
        // The resolved _dummy buffer has 8 float4 entries, so it is zeroed with 32 uints.
        _dummyResolved.SetData(new uint[8 * 4]);
        _dummyTex = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBHalf) { enableRandomWrite = true, name = "UltraRT Cache debug (unused)" };
        _dummyTex.Create();
    }

    /// <summary>
    /// Resolves both kernel indices up front; a null resolve shader leaves them at -1, and Active
    /// then stays false.
    /// </summary>
    public void SetShaders(RayTracingShader update, ComputeShader resolve)
    {
        UpdateShader = update;
        _resolve = resolve;
        _kResolve = resolve != null ? resolve.FindKernel("Resolve") : -1;
        _kClear = resolve != null ? resolve.FindKernel("Clear") : -1;
        if (update != null)
        {
            // Selects the UltraRTHit pass as the hit shader pass for rays dispatched with this
            // shader.
            update.SetShaderPass("UltraRTHit");
        }
        // New shaders force a clear on the next Execute.
        _needsClear = true;
    }

    /// <summary>
    /// Only flags the clear; it happens on the next Execute while the cache is active.
    /// </summary>
    public void Reset() => _needsClear = true;

    /// <summary>
    /// Takes the larger value so a second notification never shortens a fast-fold window that is
    /// already running.
    /// </summary>
    public void NotifyLightsChanged() => _fastFrames = Math.Max(_fastFrames, Settings.changeFrames);

    /// <summary>
    /// Per-frame scheduling: records the training interval, and the return value says whether this
    /// frame should carry a training dispatch in the path trace.
    /// </summary>
    public bool Due(uint frameIndex, int every)
    {
        // Every is clamped, but DueNow gets the raw value; its every <= 1 test covers zero and
        // negatives before the modulo, so there is no division by zero.
        Every = Mathf.Max(1, every);
        return DueNow(frameIndex, every);
    }

    /// <summary>
    /// Training is forced while a clear is pending, during fast frames, or before buffers exist;
    /// otherwise it runs on multiples of every, e.g. every=4 trains on frames 8 and 12 but not 9.
    /// </summary>
    private bool DueNow(uint frameIndex, int every)
        => every <= 1 || _needsClear || _fastFrames > 0 || _keys == null || (frameIndex % (uint)every) == 0;

    /// <summary>
    /// Path-trace-time work: while active, (re)sizes the buffers, clears on request and binds the
    /// lookup plus the training accumulator.  Otherwise binds the stand-in buffers with training off.
    /// </summary>
    public void Execute(CommandBuffer cmd, RayTracingShader pathTrace, bool update = true)
    {
        var s = Settings;
        if (Active)
        {
            // Must run first: it may reallocate buffers or change grid identity, both of which set
            // _needsClear before it is tested.
            EnsureBuffers();
            if (_needsClear)
            {
                BindResolve(cmd);
                cmd.SetComputeIntParam(_resolve, IdCapacity, _capacity);
                // Capacity is a power of two from 4096 up, so capacity/256 is exact, e.g. 4096
                // gives 16 groups.
                cmd.DispatchCompute(_resolve, _kClear, _capacity / 256, 1, 1);
                _needsClear = false;
            }
            // Binds the real buffers; the accumulator and fold vector are set next only on this
            // path.
            BindLookup(cmd, pathTrace, true);
            cmd.SetRayTracingBufferParam(pathTrace, IdAccum, _accum);
            // Stride is kept within 1..16; the fold's x component is 0 when update is false, which
            // turns training off for this dispatch while lookups stay bound.
            int stride = Mathf.Clamp(s.updateStride, 1, 16);
            cmd.SetRayTracingVectorParam(pathTrace, IdFold, new Vector4(
                update ? stride : 0,
                Mathf.Max(0f, s.feedback),
                Mathf.Clamp01(s.albedoMax),
                Mathf.Clamp(s.maxSample, 1f, 1000f)));
        }
        else
        {
            // Buffers are released only when the cache is disabled; an enabled cache with mode Off
            // or a missing shader keeps its buffers.
            if (!s.enabled && _keys != null)
            {
                ReleaseBuffers();
            }
            // Binds the _dummy buffers with mode Off and a zero fold vector so the path trace
            // parameters stay defined.
            BindLookup(cmd, pathTrace, false);
            cmd.SetRayTracingBufferParam(pathTrace, IdAccum, _dummyAccum);
            cmd.SetRayTracingVectorParam(pathTrace, IdFold, Vector4.zero);
        }
    }

    /// <summary>
    /// Every frame while buffers exist: folds the accumulated training samples into the resolved grid.
    /// </summary>
    public void Resolve(CommandBuffer cmd)
    {
        // Buffers are created only by Execute, so a Resolve before the first active Execute does
        // nothing.
        if (!Active || _keys == null)
        {
            return;
        }
        RunResolve(cmd);
    }

    private void RunResolve(CommandBuffer cmd)
    {
        var s = Settings;
        // During a light-change window the shorter history is used so old radiance fades faster;
        // each resolve uses up one fast frame.
        float history = _fastFrames > 0 ? Mathf.Min(s.changeHistoryFrames, s.historyFrames) : s.historyFrames;
        if (_fastFrames > 0)
        {
            _fastFrames--;
        }
        BindResolve(cmd);
        cmd.SetComputeIntParam(_resolve, IdCapacity, _capacity);
        cmd.SetComputeIntParam(_resolve, IdFrame, (int)_frame);
        // History and stale counts are measured in frames and divided by Every so they count
        // training updates; e.g. historyFrames 32 with Every 4 gives 8, and staleFrames 60 gives
        // 15 in integer division.
        cmd.SetComputeVectorParam(_resolve, IdResolve, new Vector4(
            Mathf.Max(1f, history / Every),
            Mathf.Max(1, s.staleFrames / Every),
            1f / FixedScale,
            0f));
        // Same group count as the clear: capacity/256.
        cmd.DispatchCompute(_resolve, _kResolve, _capacity / 256, 1, 1);
        _frame++;
    }

    /// <summary>Renders the selected full-screen cache debug view into the target.</summary>
    public void DispatchDebug(CommandBuffer cmd, RenderTexture target, RadianceCacheDebug view, Matrix4x4 invViewProj, Vector3 camPos)
    {
        // Needs live buffers, a target and a view other than None; any one missing makes this a
        // no-op.
        if (!Active || _keys == null || target == null || view == RadianceCacheDebug.None)
        {
            return;
        }
        var shader = UpdateShader;
        // Emission scale is fixed at 1 for the debug view, and the camera matrix and position come
        // from the caller rather than the path trace.
        BindLookup(cmd, shader, true);
        cmd.SetRayTracingMatrixParam(shader, IdInvViewProj, invViewProj);
        cmd.SetRayTracingVectorParam(shader, IdCamPos, camPos);
        cmd.SetRayTracingFloatParam(shader, IdEmissionScale, 1f);
        cmd.SetRayTracingTextureParam(shader, IdDebugOut, target);
        cmd.SetRayTracingIntParam(shader, IdDebug, (int)view);
        // One ray per target pixel through the DebugRayGen generation shader.
        cmd.DispatchRays(shader, "DebugRayGen", (uint)target.width, (uint)target.height, 1);
        cmd.SetRayTracingTextureParam(shader, IdDebugOut, _dummyTex); // restore the binding
    }

    /// <summary>Public hook for other passes (reflections): bind the cache lookup on any RT pass.</summary>
    public void BindRayTracingLookup(CommandBuffer cmd, RayTracingShader shader)
        => BindLookup(cmd, shader, Active && _keys != null);

    /// <summary>
    /// Shared by the path trace, debug view and other passes; when active is false it binds the
    /// _dummy buffers with mode Off and a capacity of 8, matching their size.
    /// </summary>
    private void BindLookup(CommandBuffer cmd, RayTracingShader shader, bool active)
    {
        var s = Settings;
        cmd.SetRayTracingBufferParam(shader, IdKeys, active ? _keys : _dummyKeys);
        cmd.SetRayTracingBufferParam(shader, IdResolved, active ? _resolved : _dummyResolved);
        cmd.SetRayTracingIntParam(shader, IdMode, active ? (int)s.mode : (int)CacheMode.Off);
        cmd.SetRayTracingIntParam(shader, IdCapacity, active ? _capacity : 8);
        // Uses the grid identity captured by EnsureBuffers, not live settings, so lookups hash
        // with the same grid the stored keys were built with; before the first capture it falls
        // back to cell 0.5 and LOD distance 10.
        cmd.SetRayTracingVectorParam(shader, IdGrid, new Vector4(
            (_keyCell > 0f ? _keyCell : 0.5f), 1f / Mathf.Max(0.1f, _keyLod > 0f ? _keyLod : 10f),
            _keyOffset, s.levelFallback ? 1f : 0f));
        cmd.SetRayTracingVectorParam(shader, IdQuery, new Vector4(Mathf.Max(1f, s.minSamples), Mathf.Max(0f, s.queryJitter), 0f, 0f));
    }

    /// <summary>
    /// Binds the cache lookup onto another ray tracing pass; the stand-in buffers are bound while the
    /// cache isn't active.
    /// </summary>
    public void BindLookupOn(CommandBuffer cmd, RayTracingShader shader)
        => BindLookup(cmd, shader, Active && _keys != null);

	    // Volumetrics is a compute pass, so expose the same cache lookup directly to its
	    // ComputeShader consumer.
    public bool BindComputeLookup(CommandBuffer cmd, ComputeShader cs, int kernel)
    {
        // Returns false without binding anything, so the compute caller has to handle the no-cache
        // case itself.
        if (!Active || _keys == null)
        {
            return false;
        }
        var s = Settings;
        cmd.SetComputeBufferParam(cs, kernel, IdKeys, _keys);
        cmd.SetComputeBufferParam(cs, kernel, IdResolved, _resolved);
        // Always binds Energy mode here, whatever Settings.mode is.
        cmd.SetComputeIntParam(cs, IdMode, (int)CacheMode.Energy);
        cmd.SetComputeIntParam(cs, IdCapacity, _capacity);
        // Reads the captured grid identity directly; _keys being non-null means EnsureBuffers has
        // already set these values.
        cmd.SetComputeVectorParam(cs, IdGrid, new Vector4(
            _keyCell, 1f / Mathf.Max(0.1f, _keyLod), _keyOffset, s.levelFallback ? 1f : 0f));
        cmd.SetComputeVectorParam(cs, IdQuery, new Vector4(
            Mathf.Max(1f, s.minSamples), Mathf.Max(0f, s.queryJitter), 0f, 0f));
        return true;
    }

    /// <summary>
    /// Needs non-null buffers; its callers reach it only after EnsureBuffers or behind a _keys
    /// check.
    /// </summary>
    private void BindResolve(CommandBuffer cmd)
    {
        // Both kernels get the same three buffers, so a later clear or resolve sees whichever set
        // was allocated last.
        foreach (int k in new[] { _kResolve, _kClear })
        {
            cmd.SetComputeBufferParam(_resolve, k, IdKeys, _keys);
            cmd.SetComputeBufferParam(_resolve, k, IdAccum, _accum);
            cmd.SetComputeBufferParam(_resolve, k, IdResolved, _resolved);
        }
    }

    private void EnsureBuffers()
    {
        var s = Settings;
        // Capacity is 2^12 to 2^22 slots, i.e. 4,096 to 4,194,304, which at 52 bytes a slot is
        // about 213 KB to 218 MB.
        int cap = 1 << Mathf.Clamp(s.capacityLog2, 12, 22);
        float cell = Mathf.Clamp(s.cellSize, 0.05f, 16f);
        float lod = Mathf.Clamp(s.lodDistance, 0.5f, 1000f);
        float off = Mathf.Clamp01(s.normalOffset);
        // Grid identity changed: old cells stop meaning anything, so the cache gets cleared.
        if ((cell != _keyCell || lod != _keyLod || off != _keyOffset))
        {
            _keyCell = cell;
            _keyLod = lod;
            _keyOffset = off;
            _needsClear = true;
        }
        // Buffers are reused while capacity is unchanged; any capacity change reallocates all
        // three and forces a clear.
        if (_keys != null && cap == _capacity)
        {
            return;
        }
        ReleaseBuffers();
        _capacity = cap;
        _keys = new ComputeBuffer(cap, 4) { name = "UltraRT Cache keys" };
        // Eight ints per slot, so the accumulator holds capacity × 8 elements.
        _accum = new ComputeBuffer(cap * 8, 4) { name = "UltraRT Cache accum" };
        _resolved = new ComputeBuffer(cap, 16) { name = "UltraRT Cache resolved" };
        _needsClear = true;
    }

    /// <summary>
    /// Fields are nulled after release so the buffer properties fall back to the _dummy buffers and
    /// GpuBytes reports zero.
    /// </summary>
    private void ReleaseBuffers()
    {
        _keys?.Release();
        _keys = null;
        _accum?.Release();
        _accum = null;
        _resolved?.Release();
        _resolved = null;
    }

    /// <summary>
    /// Releases the cache buffers and then the _dummy resources; the _dummy fields are not reset to
    /// null.
    /// </summary>
    public void Dispose()
    {
        ReleaseBuffers();
        _dummyKeys?.Release();
        _dummyAccum?.Release();
        _dummyResolved?.Release();
        if (_dummyTex != null)
        {
            _dummyTex.Release();
        }
    }
}

/// <summary>
/// Bridge to UltraRT.Native.dll's Direct3D12 RayQuery support: loads and checks the native exports,
/// issues native work through CommandBuffer.IssuePluginEventAndData, and hands each dispatch's frame
/// data to the native side through a ring of slots.
/// </summary>
internal sealed class RayQueryBridge
{
    /// <summary>
    /// Sequential layout of four uints gives the 16-byte block used by the int0..int2 fields of
    /// PlRqFrame.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct UInt4 { public uint x, y, z, w; public UInt4(uint x, uint y, uint z, uint w) { this.x = x; this.y = y; this.z = z; this.w = w; } }

    // Must match the native volumetrics frame layout; the sizes are checked at startup.
    [StructLayout(LayoutKind.Sequential)]
    internal struct VolRqFrame
    {
        public IntPtr depthTex;
        public IntPtr lightsBuf;
        public IntPtr skipBuf;
        public IntPtr coneBuf;
        public IntPtr beamsBuf;
        public IntPtr emTrisBuf;
        public IntPtr emOwnersBuf;
        public IntPtr emAliasBuf;
        public IntPtr emActiveBuf;
        public IntPtr outTex;
        public IntPtr beamOutTex;
        public int width;
        public int height;
        public int pad0;
        public int pad1;
        public Matrix4x4 invViewProj;
        public Vector4 camPos;
        public Vector4 dim;
        public Vector4 medium;
        public Vector4 volParams;
        public Vector4 sunDir;
        public Vector4 sunColor;
        public Vector4 lightParams;
        public Vector4 falloff;
        public Vector4 lightShape;
        public Vector4 samples;
        public Vector4 emissiveParams;
        public Vector4 misc;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct PlRqFrame
    {
        public IntPtr lightsBuf;
        public IntPtr lightMasksBuf;
        public IntPtr lightAliasBuf;
        public IntPtr fillLightsBuf;
        public IntPtr emTrisBuf;
        public IntPtr emOwnersBuf;
        public IntPtr emAliasBuf;
        public IntPtr emActiveBuf;
        public IntPtr cacheKeysBuf;
        public IntPtr cacheResolvedBuf;
        public IntPtr skyTex;
        public IntPtr portalQuadsBuf;
        public IntPtr portalTravelsBuf;
        public IntPtr outTex;
        public int gridX, gridY, gridZ, pad0;
        public Matrix4x4 invViewProj;
        public Vector4 camPos;
        public Vector4 grid;
        public Vector4 depth;
        public Vector4 camFwd;
        public Vector4 plParams;
        public Vector4 ambient;
        public Vector4 relight;
        public Vector4 skyLight;
        public Vector4 skyColor;
        public Vector4 skyTint;
        public Vector4 skyParams;
        public Vector4 emissiveParams;
        public Vector4 cacheGrid;
        public Vector4 cacheQuery;
        public UInt4 int0;
        public UInt4 int1;
        public UInt4 int2;
        public Vector4 cv0, cv1, cv2, cv3, cv4, cv5, cv6, cv7, cv8, cv9, cv10, cv11, cv12, cv13, cv14, cv15;

        /// <summary>
        /// Indexes 0 to 15 map to cv0..cv15; any other index leaves the struct unchanged.
        /// </summary>
        public void SetCacheView(int idx, Vector4 v)
        {
            switch (idx)
            {
                case 0: cv0 = v; break; case 1: cv1 = v; break; case 2: cv2 = v; break; case 3: cv3 = v; break;
                case 4: cv4 = v; break; case 5: cv5 = v; break; case 6: cv6 = v; break; case 7: cv7 = v; break;
                case 8: cv8 = v; break; case 9: cv9 = v; break; case 10: cv10 = v; break; case 11: cv11 = v; break;
                case 12: cv12 = v; break; case 13: cv13 = v; break; case 14: cv14 = v; break; case 15: cv15 = v; break;
            }
        }
    }

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern IntPtr LoadLibraryW(string path);

    [DllImport("kernel32", ExactSpelling = true, CharSet = CharSet.Ansi, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IntFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate long LongFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr PtrFn();

    private readonly IntPtr _eventFunc;
    private readonly int _eventBase;
    /// <summary>
    /// Number of native frame slots, read once from the native side; both slot counters wrap modulo
    /// this value.
    /// </summary>
    private readonly int _ring;
    private readonly IntFn _isReady, _hasTlas;
    private readonly LongFn _volCount, _plCount;
    private readonly PtrFn _getStatus;
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetVolFn(int slot, ref VolRqFrame f);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate void SetPlFn(int slot, ref PlRqFrame f);

    private readonly SetVolFn _setVol;
    private readonly SetPlFn _setPl;
    private int _volSlot;
    private int _plSlot;
    private readonly PtrFn _getBuildThreads; // optional export; null when the native lacks it

    public bool Ready => _isReady() != 0;
    public bool HasTlas => _hasTlas() != 0;
    public long VolDispatches => _volCount();
    public long PlDispatches => _plCount();
    /// <summary>
    /// A null native pointer makes PtrToStringAnsi return null, which becomes an empty string.
    /// </summary>
    public string Status => Marshal.PtrToStringAnsi(_getStatus()) ?? "";
    public string BuildThreads => _getBuildThreads == null ? "" : (Marshal.PtrToStringAnsi(_getBuildThreads()) ?? "");

    /// <summary>
    /// Reads the event function, event base and ring size, checks both frame sizes against
    /// Marshal.SizeOf, and only then binds the remaining exports; a mismatch or a missing export
    /// throws.
    /// </summary>
    private RayQueryBridge(IntPtr module)
    {
        _eventFunc = Get<PtrFn>(module, "GetRenderEventAndDataFunc")();
        _eventBase = Get<IntFn>(module, "UltraRT_RQ_GetEventBase")();
        _ring = Get<IntFn>(module, "UltraRT_RQ_GetRingSize")();
		int volFrameSize = Get<IntFn>(module, "UltraRT_RQ_GetVolFrameSize")();
		int plFrameSize = Get<IntFn>(module, "UltraRT_RQ_GetPlFrameSize")();
        int volManagedSize = Marshal.SizeOf<VolRqFrame>();
        int plManagedSize = Marshal.SizeOf<PlRqFrame>();
        if (volFrameSize != volManagedSize)
        {
            throw new InvalidOperationException($"VolRqFrame size mismatch: native {volFrameSize}, managed {volManagedSize}");
        }
        if (plFrameSize != plManagedSize)
        {
            throw new InvalidOperationException($"PlRqFrame size mismatch: native {plFrameSize}, managed {plManagedSize}");
        }
        _isReady = Get<IntFn>(module, "UltraRT_RQ_IsReady");
        _hasTlas = Get<IntFn>(module, "UltraRT_RQ_HasTlas");
        _volCount = Get<LongFn>(module, "UltraRT_RQ_GetVolDispatches");
        _plCount = Get<LongFn>(module, "UltraRT_RQ_GetPlDispatches");
        _getStatus = Get<PtrFn>(module, "UltraRT_RQ_GetStatus");
        // Looked up with GetProcAddress rather than Get, so a missing export leaves the delegate
        // null instead of throwing.
        var tp = GetProcAddress(module, "UltraRT_RQ_GetBuildThreads");
        _getBuildThreads = tp != IntPtr.Zero ? Marshal.GetDelegateForFunctionPointer<PtrFn>(tp) : null;
        _setVol = Get<SetVolFn>(module, "UltraRT_RQ_SetVolFrame");
        _setPl = Get<SetPlFn>(module, "UltraRT_RQ_SetPlFrame");
    }

    /// <summary>
    /// Turns a missing export into EntryPointNotFoundException, which TryCreate catches and reports
    /// as its error text.
    /// </summary>
    private static T Get<T>(IntPtr module, string name) where T : Delegate
    {
        var p = GetProcAddress(module, name);
        if (p == IntPtr.Zero)
        {
            throw new EntryPointNotFoundException("UltraRT.Native.dll has no export '" + name + "'");
        }
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    /// <summary>
    /// Checks in order: Direct3D12 device, file on disk, library load, presence of the RayQuery
    /// event export, then UltraRT_Init returning non-zero; the first failure sets error and returns
    /// false with bridge left null.
    /// </summary>
    public static bool TryCreate(string nativeDllPath, out RayQueryBridge bridge, out string error)
    {
        bridge = null;
        error = null;
        try
        {
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D12)
            {
                error = $"graphics API is {SystemInfo.graphicsDeviceType}, RayQuery needs Direct3D12";
                return false;
            }
            if (!File.Exists(nativeDllPath))
            {
                error = nativeDllPath + " not found";
                return false;
            }
            var module = LoadLibraryW(Path.GetFullPath(nativeDllPath));
            if (module == IntPtr.Zero)
            {
                error = $"LoadLibrary({nativeDllPath}) failed: {Marshal.GetLastWin32Error()}";
                return false;
            }
            // Probing one RayQuery export first gives a clear message for a library without them,
            // before the throwing Get path is used.
            if (GetProcAddress(module, "UltraRT_RQ_GetEventBase") == IntPtr.Zero)
            {
                error = "UltraRT.Native.dll has no RayQuery exports (older build)";
                return false;
            }
            if (Get<IntFn>(module, "UltraRT_Init")() == 0)
            {
                error = "UltraRT_Init failed";
                return false;
            }
            bridge = new RayQueryBridge(module);
            return true;
        }
        catch (Exception e)
        {
            error = e.GetType().Name + ": " + e.Message;
            return false;
        }
    }

    /// <summary>
    /// Event ids are offsets from the native base: base for volumetrics, +1 for particle light, +2
    /// and +3 to begin and end the acceleration structure build.
    /// </summary>
    public void BeginRtasBuild(CommandBuffer cmd) => cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 2, IntPtr.Zero);
    public void EndRtasBuild(CommandBuffer cmd) => cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 3, IntPtr.Zero);

    public void DispatchVolumetrics(CommandBuffer cmd, ref VolRqFrame f)
    {
        // The slot cycles through the ring, e.g. with a ring of 3 successive dispatches use 0, 1,
        // 2, 0.
        int slot = _volSlot;
        _volSlot = (_volSlot + 1) % _ring;
        _setVol(slot, ref f);
        // The slot index travels as the event's data pointer, so the native side reads the frame
        // stored in that slot.
        cmd.IssuePluginEventAndData(_eventFunc, _eventBase, (IntPtr)slot);
        // Static hook; when no handler is assigned nothing runs after the dispatch.
        RestoreTargets?.Invoke(cmd);
    }

    /// <summary>
    /// Queues a particle-light dispatch: the frame data goes into the next native ring slot, the
    /// plugin event is issued for that slot, and Unity's render targets are restored afterwards.
    /// </summary>
    public void DispatchParticleLight(CommandBuffer cmd, ref PlRqFrame f)
    {
        int slot = _plSlot;
        _plSlot = (_plSlot + 1) % _ring;
        _setPl(slot, ref f);
        // Uses the base+1 event and its own slot counter, separate from the volumetrics ring
        // position.
        cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 1, (IntPtr)slot);
        RestoreTargets?.Invoke(cmd);
    }

    /// <summary>
    /// Shared by every bridge instance and invoked with the same command buffer right after each
    /// native dispatch.
    /// </summary>
    public static Action<CommandBuffer> RestoreTargets;
}
