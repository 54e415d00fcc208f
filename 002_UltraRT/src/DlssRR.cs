/*
 * Runs a native upscaling feature from a plugin DLL that is loaded at runtime, wrapped around
 * compute and ray-tracing passes recorded into a Unity CommandBuffer. TryCreate checks the device
 * and files, loads and configures the DLL, and the constructor binds its exports and checks that
 * FrameData has the same size on both sides. Each frame, NextJitter sets the subpixel offset and
 * EnsureFeatureAsync can be polled until the native feature matches the current sizes. Execute
 * then records these steps in order: an optional Demod pass with temporal upsampling, the Prepare
 * kernel writing guide textures at render size, a plugin event that evaluates the feature from a
 * ring slot, an optional cutout ray pass, and the Finish kernel resolving to game resolution.
 * History state (_historyValid, _prevViewProj, _prevJitter), the cached render textures and their
 * native pointers are shared across these calls.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed class DlssRR : IDisposable
    {
        // Diagnostics.
        public static bool MatchDebug;
        public static int FinishDebug;
        public static float GrazingMatch = 0.02f;
        public static float SlopeTexels = 1f;
        public static float ThinNear = 0f;
        /// <summary>
        /// Each of 0..8 appears once, so nine consecutive indices visit every cell of a 3×3 grid;
        /// index 0 maps to cell 4, whose jitter works out to (0,0).
        /// </summary>
        private static readonly int[] GridOrder3 = { 4, 2, 6, 0, 8, 1, 7, 3, 5 };
        /// <summary>
        /// The cutout pass runs only when CutoutOn is set, both of these are assigned, remodulation
        /// is active and the shader has a CutoutPrep kernel; CutoutFrames counts its dispatches.
        /// </summary>
        public UnityEngine.Experimental.Rendering.RayTracingShader CutoutShader;
        public UnityEngine.Experimental.Rendering.RayTracingAccelerationStructure CutoutRtas;
        public bool CutoutOn;
        public bool CutoutDebug;
        public bool CutoutFlip;
        public int CutoutFrames;
        private int _kCutoutPrep = -1;
        /// <summary>
        /// Both cutout textures are created lazily at game resolution Ws×Hs and recreated when that
        /// size changes or the texture is lost.
        /// </summary>
        private RenderTexture _cutout;
        private RenderTexture _cutoutPrep;

        /// <summary>
        /// Render-event callback handed to IssuePluginEventAndData; event ids are offsets from
        /// _eventBase: +0 or +1 evaluate (see OwnCommandList), +2 releases the feature.
        /// </summary>
        private readonly IntPtr _eventFunc;
        private readonly int _eventBase;
        /// <summary>
        /// Number of frame-data slots; the constructor rejects values of zero or less, which also
        /// keeps the modulo in Execute from dividing by zero.
        /// </summary>
        private readonly int _ring;
        private readonly SetFrameFn _setFrame;
        private readonly IntFn _getState;
        private readonly LongFn _evalCount;
        private readonly PtrFn _getStatus;
        private readonly TakeLogFn _takeLog;
        private readonly SizesFn _warm;
        private readonly SizesFn _featureReady;
        private readonly IntFn _isBusy;

        private ComputeShader _cs;
        /// <summary>
        /// Kernel indices from SetShader; -1 means the kernel is absent or no shader is set.
        /// </summary>
        private int _kPrepare = -1, _kFinish = -1, _kExposure = -1, _kDemod = -1;
        /// <summary>
        /// _color through _hitDist are render-size (rw×rh) inputs to the native feature, _out is
        /// its W×H output, and _final is the Finish result at game size Ws×Hs.
        /// </summary>
        private RenderTexture _color, _diffuse, _specular, _normals, _depth, _motion, _hitDist, _out, _final;
        /// <summary>
        /// Exposure side outputs and _demod are sized to the traced texture, tw×th.
        /// </summary>
        private RenderTexture _aeFiltered, _aeAlbedo;
        private RenderTexture _demod;
        private TemporalUpsampler _demodUp;
        /// <summary>
        /// Native handles of the textures above, copied into FrameData each frame; EnsureTargets
        /// refreshes them every time the textures are recreated.
        /// </summary>
        private IntPtr _pColor, _pDiffuse, _pSpecular, _pNormals, _pDepth, _pMotion, _pHitDist, _pOut;
        private int _slot;
        /// <summary>
        /// Remodulation state of the previous Execute; a change invalidates history because the
        /// buffers then hold different data.
        /// </summary>
        private bool _remodWas;
        private readonly byte[] _logBuf = new byte[16384];
        /// <summary>
        /// Reused arrays referenced by FrameData.worldToView and viewToClip and overwritten in
        /// every Execute.
        /// </summary>
        private readonly float[] _w2v = new float[16];
        private readonly float[] _v2c = new float[16];
        private UInt32 _jitterIndex;
        /// <summary>
        /// When false, Execute sends reset=1 and takes the current view-projection and jitter as
        /// "previous", so motion starts from zero.
        /// </summary>
        private bool _historyValid;
        private Matrix4x4 _prevViewProj;
        private Vector2 _prevJitter;
        private bool _disposed;

        /// <summary>
        /// Grid size n for exact-multiple output; values above 2 also switch NextJitter to
        /// GridJitter, and 2 selects the four-point pattern.
        /// </summary>
        public int ExactGrid;
        public int Preset;
        /// <summary>
        /// Bloom and HDR targets are written only when their size equals the game size Ws×Hs;
        /// otherwise the 1×1 _bloomDummy is bound in their place.
        /// </summary>
        public RenderTexture BloomTarget;
        public Vector4 BloomParams;
        public RenderTexture HdrTarget;
        public Vector4 HdrParams;
        public Vector4 HdrEmissive;
        public Vector4 HdrGame;
        public RenderTexture HdrGameColor;
        public bool HdrNative;
        private RenderTexture _bloomDummy;
        /// <summary>
        /// In exact mode, renders the whole tw×th including the guard band instead of trimming
        /// guardPx on each side.
        /// </summary>
        public bool RenderGuard;

        /// <summary>
        /// Length of the Halton jitter cycle; exactly 4 selects the fixed quarter-pixel pattern
        /// instead.
        /// </summary>
        public int JitterPhases = 64;
        /// <summary>
        /// Applied only to the jitter handed to the native feature; shader passes receive the
        /// unsigned jitter.
        /// </summary>
        public float JitterSign = -1f;
        public bool OwnCommandList = true;
        /// <summary>
        /// Sets FrameData.flags bit 0 and _RRParams.w; LogStates sets flags bit 1.
        /// </summary>
        public bool SpecularHitDistance = true;
        public bool Linearize = true;
        public bool LogStates = true;
        /// <summary>
        /// Clamped to 0.25..4 wherever it is used; only a value of 1 allows exact mode and
        /// remodulation.
        /// </summary>
        public float OutScale = 1f;
        public bool Remodulate = true;
        /// <summary>
        /// Copied into the demod upsampler settings at the start of each remodulated Execute.
        /// </summary>
        public float DemodSharpness = 30f;
        public float DemodMaxWeight = 4f;
        public bool FrontEmitters = true;
        public bool EmissionOutside = true;

        /// <summary>
        /// Binds every export once; each Get throws if the export is missing. _getStatus is bound
        /// before the ring check because the Status property supplies that exception's message.
        /// </summary>
        private DlssRR(IntPtr module)
        {
            _eventFunc = Get<PtrFn>(module, "GetRenderEventAndDataFunc")();
            _eventBase = Get<IntFn>(module, "UltraRT_Dlss_GetEventBase")();
            _ring = Get<IntFn>(module, "UltraRT_Dlss_GetRingSize")();
            int fd = Get<IntFn>(module, "UltraRT_Dlss_GetFrameSize")();
            _setFrame = Get<SetFrameFn>(module, "UltraRT_Dlss_SetFrame");
            _getState = Get<IntFn>(module, "UltraRT_Dlss_GetState");
            _evalCount = Get<LongFn>(module, "UltraRT_Dlss_GetEvalCount");
            _getStatus = Get<PtrFn>(module, "UltraRT_Dlss_GetStatus");
            _takeLog = Get<TakeLogFn>(module, "UltraRT_Dlss_TakeLog");
            _warm = Get<SizesFn>(module, "UltraRT_Dlss_Warm");
            _featureReady = Get<SizesFn>(module, "UltraRT_Dlss_FeatureReady");
            _isBusy = Get<IntFn>(module, "UltraRT_Dlss_IsBusy");
            if (_ring <= 0) throw new InvalidOperationException(Status);
            // The marshaled size includes both 16-float arrays inline; it must equal the native
            // size because SetFrame passes the struct by reference.
            int ours = Marshal.SizeOf<FrameData>();
            if (fd != ours) throw new InvalidOperationException(
                $"frame struct size mismatch: native {fd}, managed {ours}");
        }

        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern IntPtr LoadLibraryW(string path);
        [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);
        /// <summary>
        /// Resolves an exported function by name and wraps it in a delegate of type T, throwing
        /// EntryPointNotFoundException if the export is missing.
        /// </summary>
        private static T Get<T>(IntPtr module, string name) where T : Delegate
        {
            IntPtr p = GetProcAddress(module, name);
            if (p == IntPtr.Zero)
                throw new EntryPointNotFoundException("UltraRT.Native.dll has no export '" + name + "' (old build?)");
            return Marshal.GetDelegateForFunctionPointer<T>(p);
        }

        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
        private delegate int ConfigureFn(string dllDir, string dataDir);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate int IntFn();
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate long LongFn();
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate IntPtr PtrFn();
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate void SetFrameFn(int slot, ref FrameData f);
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate int SizesFn(int renderW, int renderH, int outW, int outH, int preset, int quality);
        /// <summary>
        /// The native side fills the managed buffer and returns the number of bytes written.
        /// </summary>
        [UnmanagedFunctionPointer(System.Runtime.InteropServices.CallingConvention.Cdecl)]
        private delegate int TakeLogFn(byte[] buf, int size);

        /// <summary>
        /// Field order, types and the pad fields make up the marshaled layout checked by the size
        /// comparison in the constructor; reordering or adding fields changes that size.
        /// </summary>
        private struct FrameData
        {
            public IntPtr color, diffuse, specular, normals, depth, motion, specHit, output;
            public int renderW, renderH, outW, outH;
            public int reset, preset, quality, flags;
            public float jitterX, jitterY;
            public float mvScaleX, mvScaleY;
            public float frameTimeMs;
            public float pad0, pad1, pad2;
            /// <summary>
            /// ByValArray copies exactly 16 floats inline, so the assigned arrays must hold 16
            /// elements.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public float[] worldToView;
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)]
            public float[] viewToClip;
        }

        /// <summary>
        /// Returns false with a readable error rather than throwing; every step is inside a
        /// catch-all that turns exceptions into the error string. The order is: API check, file
        /// checks, LoadLibraryW, UltraRT_Init, directory creation, Configure, then construction.
        /// </summary>
        public static bool TryCreate(string pluginDir, string dataDir, out DlssRR rr, out string error)
        {
            rr = null;
            error = null;
            try
            {
                if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Direct3D12)
                {
                    error = $"graphics API is {SystemInfo.graphicsDeviceType}, RR needs Direct3D12";
                    return false;
                }
                string nativePath = Path.Combine(pluginDir, "UltraRT.Native.dll");
                if (!File.Exists(nativePath)) { error = nativePath + " not found"; return false; }
                // The second DLL is only checked for presence in pluginDir; it is not loaded here.
                if (!File.Exists(Path.Combine(pluginDir, "nvngx_dlssd.dll")))
                { error = "nvngx_dlssd.dll not found in " + pluginDir + " (scripts\\fetch-dlss.ps1, deploy)"; return false; }

                // Loading by absolute path keeps the result from depending on the current
                // directory.
                IntPtr module = LoadLibraryW(Path.GetFullPath(nativePath));
                if (module == IntPtr.Zero)
                { error = $"LoadLibrary({nativePath}) failed: Win32 error {Marshal.GetLastWin32Error()}"; return false; }
                // UltraRT_Init returns 0 on failure, and the module's status string explains why.
                if (Get<IntFn>(module, "UltraRT_Init")() == 0)
                { error = "native init failed: " + Marshal.PtrToStringAnsi(Get<PtrFn>(module, "UltraRT_GetStatus")()); return false; }

                Directory.CreateDirectory(dataDir);
                Get<ConfigureFn>(module, "UltraRT_Dlss_Configure")(Path.GetFullPath(pluginDir), Path.GetFullPath(dataDir));
                rr = new DlssRR(module);
                return true;
            }
            catch (Exception e) { error = e.GetType().Name + ": " + e.Message; return false; }
        }

        /// <summary>
        /// Looks up the Prepare, Finish and ExposureInput kernels by name; CutoutPrep and Demod are
        /// optional and stay -1 if the shader lacks them. Replaces the demod upsampler and
        /// invalidates history, since kernels and upsampler state no longer match the previous
        /// frames.
        /// </summary>
        public void SetShader(ComputeShader cs, ComputeShader upsample = null)
        {
            _cs = cs;
            _kPrepare = cs != null ? cs.FindKernel("Prepare") : -1;
            _kFinish = cs != null ? cs.FindKernel("Finish") : -1;
            _kCutoutPrep = cs != null && cs.HasKernel("CutoutPrep") ? cs.FindKernel("CutoutPrep") : -1;
            _kExposure = cs != null ? cs.FindKernel("ExposureInput") : -1;
            _kDemod = cs != null && cs.HasKernel("Demod") ? cs.FindKernel("Demod") : -1;
            _demodUp?.Dispose();
            _demodUp = upsample == null ? null : new TemporalUpsampler(upsample) { Unclamped = true, ExactReplace = 0.08f, Settings = new UpsamplerSettings() };
            _historyValid = false;
        }
        public bool HasShader => _cs != null;

        /// <summary>
        /// Returns null when the native log is empty; otherwise the bytes written are decoded as
        /// ASCII with trailing newlines trimmed.
        /// </summary>
        public string TakeLog()
        {
            int n = _takeLog(_logBuf, _logBuf.Length);
            return n > 0 ? Encoding.ASCII.GetString(_logBuf, 0, n).TrimEnd('\n') : null;
        }
        public void Reset() { _historyValid = false; }
        /// <summary>
        /// Post-multiplying makes the stored previous view-projection accept positions in the new
        /// space: nowToOld is applied first, then the old projection. The demod upsampler's history
        /// is remapped the same way.
        /// </summary>
        public void RemapHistory(Matrix4x4 nowToOld)
        {
            _prevViewProj = _prevViewProj * nowToOld;
            _demodUp?.RemapHistory(nowToOld);
        }

        public bool Busy => !_disposed && _isBusy() != 0;
        /// <summary>
        /// Fixed warm-up sizes 320×180 to 960×540 use quality 3, which matches QualityFor at a
        /// 0.333 ratio.
        /// </summary>
        public void WarmInit() { if (!_disposed) _warm(320, 180, 960, 540, Preset, 3); }

        /// <summary>
        /// Same as the overload below, discarding renderOffset.
        /// </summary>
        public void FeatureSizes(int tw, int th, Vector2Int guardPx, Vector2 guardScale, int Ws, int Hs,
            out int rw, out int rh, out int W, out int H, out bool exact, out Vector2Int outOffset, out Vector4 traceMap)
        {
            FeatureSizes(tw, th, guardPx, guardScale, Ws, Hs,
                out rw, out rh, out W, out H, out exact, out outOffset, out traceMap, out _);
        }

        /// <summary>
        /// Trims guardPx from each side of the traced size, then tests for exact mode: output must
        /// be exactly n times the render size with an even surplus, scale 1, and guardScale equal
        /// to tw·n/Ws. Example: tw=660, th=380, guard 10, Ws=1920, Hs=1080, n=3 gives rw=640,
        /// rh=360. With guardScale (1.03125, 1.0556) that is exact, so W=1920, H=1080, offset 0,
        /// traceMap (1/3, 1/3, 10, 10). With RenderGuard, rw=660 gives W=1980, H=1140, outOffset
        /// (30,30) and the same traceMap.
        /// </summary>
        public void FeatureSizes(int tw, int th, Vector2Int guardPx, Vector2 guardScale, int Ws, int Hs,
            out int rw, out int rh, out int W, out int H, out bool exact, out Vector2Int outOffset, out Vector4 traceMap,
            out Vector2Int renderOffset)
        {
            rw = tw - 2 * guardPx.x;
            rh = th - 2 * guardPx.y;
            renderOffset = guardPx;
            float scale = Mathf.Clamp(OutScale, 0.25f, 4f);
            W = Mathf.RoundToInt(Ws * scale);
            H = Mathf.RoundToInt(Hs * scale);
            int n = ExactGrid;
            // The parity checks keep outOffset, which halves the surplus, an integer.
            exact = n > 2 && Mathf.Approximately(scale, 1f) && rw * n >= Ws && rh * n >= Hs &&
                    (rw * n - Ws) % 2 == 0 && (rh * n - Hs) % 2 == 0 &&
                    Mathf.Abs(guardScale.x - tw * (float)n / Ws) < 0.0001f &&
                    Mathf.Abs(guardScale.y - th * (float)n / Hs) < 0.0001f;
            outOffset = Vector2Int.zero;
            // Non-exact mapping: render-to-game ratio plus the guard offset, e.g. 640/1920 gives
            // 0.333.
            traceMap = new Vector4((float)rw / Ws, (float)rh / Hs, guardPx.x, guardPx.y);
            if (exact)
            {
                if (RenderGuard)
                {
                    rw = tw;
                    rh = th;
                    renderOffset = Vector2Int.zero;
                }
                W = rw * n;
                H = rh * n;
                outOffset = new Vector2Int((W - Ws) / 2, (H - Hs) / 2);
                traceMap = new Vector4(1f / n, 1f / n,
                    renderOffset.x + (float)outOffset.x / n,
                    renderOffset.y + (float)outOffset.y / n);
            }
        }

        // Non-blocking: when the size changes, request a warm-up and keep
        // running until the worker finishes.
        public bool EnsureFeatureAsync(int tw, int th, Vector2Int guardPx, Vector2 guardScale, int Ws, int Hs)
        {
            // Returns true only when the native side reports a feature matching these sizes,
            // preset and quality. Otherwise WaitReason says why, and a feature still in state 2 is
            // released first so that later calls can request the new one.
            if (_disposed) return false;
            FeatureSizes(tw, th, guardPx, guardScale, Ws, Hs,
                out int rw, out int rh, out int W, out int H, out bool exact, out _, out _);
            int quality = QualityFor(rw, W);
            if (_featureReady(rw, rh, W, H, Preset, quality) != 0) return true;
            WaitReason = $"{rw}x{rh} -> {W}x{H} q{quality}: ";
            if (Busy) { WaitReason += "worker busy"; return false; }
            if (_getState() == 2)
            {
                ReleaseNow();
                WaitReason += "releasing the old feature";
                return false;
            }
            // The interpolation reads the state before calling _warm, so the reported state is the
            // one before the request.
            WaitReason += $"warm-up requested (state {_getState()}, returned {_warm(rw, rh, W, H, Preset, quality)})";
            return false;
        }
        public bool HasFeature => !_disposed && _getState() == 2;

        /// <summary>
        /// Runs the release immediately instead of recording it into a caller's buffer.
        /// </summary>
        public void ReleaseNow()
        {
            var cmd = new CommandBuffer { name = "UltraRT RR release" };
            ReleaseFeature(cmd);
            Graphics.ExecuteCommandBuffer(cmd);
            cmd.Release();
        }

        /// <summary>
        /// Advances the index on every call and stores the result in Jitter, which Execute reads,
        /// so this should run once before each Execute. The Halton index starts at 1 because index
        /// 0 would give (-0.5,-0.5); i=0 yields Halton(1,2)=0.5 and Halton(1,3)=1/3, so the jitter
        /// is (0, -0.167).
        /// </summary>
        public Vector2 NextJitter()
        {
            uint i = _jitterIndex++;
            if (ExactGrid > 2) return Jitter = GridJitter(i, ExactGrid);
            // Fixed quarter-pixel pattern for the 2×2 case, since GridJitter is used only for n
            // above 2.
            if (JitterPhases == 4 || ExactGrid == 2)
            {
                switch (i & 3u)
                {
                    case 0: Jitter = new Vector2(-0.25f, -0.25f); break;
                    case 1: Jitter = new Vector2(0.25f, 0.25f); break;
                    case 2: Jitter = new Vector2(0.25f, -0.25f); break;
                    default: Jitter = new Vector2(-0.25f, 0.25f); break;
                }
                return Jitter;
            }
            uint m = i % (uint)Mathf.Max(1, JitterPhases) + 1u;
            return Jitter = new Vector2(Halton(m, 2) - 0.5f, Halton(m, 3) - 0.5f);
        }

        /// <summary>
        /// Chooses a cell in the n×n grid and returns its centre as an offset in -0.5..0.5. For n
        /// other than 3 the order is (cell·7+3) mod n²; with n=4, index 0 gives cell 3 and jitter
        /// (0.375, -0.375).
        /// </summary>
        public static Vector2 GridJitter(uint i, int n)
        {
            int cell = (int)(i % (uint)(n * n));
            if (n == 3)
                cell = GridOrder3[cell];
            else
                cell = (int)((cell * 7L + 3L) % (n * n));
            return new Vector2((cell % n + 0.5f) / n - 0.5f, (cell / n + 0.5f) / n - 0.5f);
        }

        /// <summary>
        /// Radical inverse: mirrors the base-b digits of i behind the point. Halton(6,2): binary
        /// 110 becomes 0.011, which is 0.375.
        /// </summary>
        private static float Halton(uint i, uint b)
        {
            float f = 1f;
            float r = 0f;
            for (; i > 0u; i /= b)
            {
                f /= b;
                r += f * (i % b);
            }
            return r;
        }

        public Vector2 Jitter { get; private set; }

        public RenderTexture Final => _final;
        public bool BloomWritten { get; private set; }
        public bool HdrWritten { get; private set; }
        public string WaitReason { get; private set; } = "";
        /// <summary>
        /// -1 after Dispose; Execute refuses to run below 0, and HasFeature treats 2 as a created
        /// feature.
        /// </summary>
        public int State => _disposed ? -1 : _getState();
        public long Evaluations => _evalCount();
        public string Status => Marshal.PtrToStringAnsi(_getStatus()) ?? "";

        /// <summary>
        /// Traced textures set tw×th through radiance and game resolution Ws×Hs through gameDepth;
        /// exposure may be null, in which case a default buffer is bound.
        /// </summary>
        public struct Inputs
        {
            public RenderTexture radiance, albedo, emission, specular, normalDepth, instanceId, surface, reflection, litWeight, gameDepth;
            public Camera camera;
            public Matrix4x4 viewProj;
            public Vector2Int guardPx;
            public Vector2 guardScale;
            public Vector4 reflParams;
            public ComputeBuffer exposure;
            public float frameTime;
        }

        /// <summary>
        /// Returns false without recording anything when disposed, when no shader is set, or when
        /// the native state is negative. Otherwise records all passes into cmd and marks history
        /// valid for the next call.
        /// </summary>
        public bool Execute(CommandBuffer cmd, in Inputs i, GpuTimer gpu = null, int evalSlot = -1)
        {
            HdrWritten = false;
            if (_disposed || _cs == null || _getState() < 0) return false;

            int tw = i.radiance.width, th = i.radiance.height;
            int Ws = i.gameDepth.width, Hs = i.gameDepth.height;
            float scale = Mathf.Clamp(OutScale, 0.25f, 4f);
            FeatureSizes(tw, th, i.guardPx, i.guardScale, Ws, Hs,
                out int rw, out int rh, out int W, out int H, out bool exact, out Vector2Int off, out Vector4 traceMap,
                out Vector2Int renderOff);
            // Runs before the history checks below so that a resize-triggered reset reaches both
            // the previous-matrix setup and FrameData.reset this same frame.
            EnsureTargets(rw, rh, W, H, tw, th, Ws, Hs);
            var cs = _cs;
            var camera = i.camera;
            Vector2 jitter = Jitter;
            // Remodulation needs the Demod kernel, an upsampler, and scale 1.
            bool remod = Remodulate && _demodUp != null && _kDemod >= 0 && Mathf.Approximately(scale, 1f);
            if (remod != _remodWas) { _remodWas = remod; _historyValid = false; }
            if (!_historyValid) { _prevViewProj = i.viewProj; _prevJitter = jitter; }

            Matrix4x4 invViewProj = i.viewProj.inverse;
            int k = _kPrepare;
            cmd.SetComputeVectorParam(cs, "_Dim", new Vector4(tw, th, 1f / tw, 1f / th));
            cmd.SetComputeVectorParam(cs, "_RRParams2", new Vector4(
                remod ? 1f : 0f,
                1f,
                FrontEmitters ? 1f : 0f,
                EmissionOutside ? 1f : 0f));
            cmd.SetComputeVectorParam(cs, "_CamPos", camera.transform.position);
            cmd.SetComputeMatrixParam(cs, "_InvViewProj", invViewProj);
            cmd.SetComputeVectorParam(cs, "_ReflParams", i.reflParams);
            // Demod runs at tw×th in 8×8 groups; the upsampler then resets its own history
            // whenever ours is invalid.
            if (remod)
            {
                k = _kDemod;
                cmd.SetComputeTextureParam(cs, k, "_Albedo", i.albedo);
                cmd.SetComputeTextureParam(cs, k, "_Emission", i.emission);
                cmd.SetComputeTextureParam(cs, k, "_Specular", i.specular);
                cmd.SetComputeTextureParam(cs, k, "_NormalDepth", i.normalDepth);
                cmd.SetComputeTextureParam(cs, k, "_Surface", i.surface);
                cmd.SetComputeTextureParam(cs, k, "_DemodOut", _demod);
                cmd.DispatchCompute(cs, k, Mathf.CeilToInt(tw / 8f), Mathf.CeilToInt(th / 8f), 1);
                var ds = _demodUp.Settings;
                ds.sharpness = DemodSharpness; ds.maxWeight = DemodMaxWeight; ds.spatialWeight = 0.001f;
                _demodUp.Execute(cmd, camera, _demod, i.normalDepth, i.instanceId, i.gameDepth,
                    i.guardPx, i.guardScale, jitter, !_historyValid, traceMap);
            }
            k = _kPrepare;
            // _DemodTex is bound even without remodulation; EnsureTargets has already created it
            // at tw×th.
            cmd.SetComputeTextureParam(cs, k, "_DemodTex", _demod);
            cmd.SetComputeVectorParam(cs, "_Dim", new Vector4(tw, th, 1f / tw, 1f / th));
            cmd.SetComputeVectorParam(cs, "_CamPos", camera.transform.position);
            cmd.SetComputeVectorParam(cs, "_CamFwd", camera.transform.forward);
            cmd.SetComputeMatrixParam(cs, "_InvViewProj", invViewProj);
            cmd.SetComputeMatrixParam(cs, "_PrevViewProj", _prevViewProj);
            cmd.SetComputeVectorParam(cs, "_Jitter", new Vector4(jitter.x, jitter.y, _prevJitter.x, _prevJitter.y));
            // Render offset inside the traced inputs, and render size; Prepare covers rw×rh.
            cmd.SetComputeIntParams(cs, "_Guard", renderOff.x, renderOff.y, rw, rh);
            cmd.SetComputeVectorParam(cs, "_ReflParams", i.reflParams);
            cmd.SetComputeVectorParam(cs, "_RRParams", new Vector4(
                Linearize ? 1f : 0f, camera.farClipPlane, _historyValid ? 1f : 0f,
                SpecularHitDistance ? 1f : 0f));
            cmd.SetComputeTextureParam(cs, k, "_Radiance", i.radiance);
            cmd.SetComputeTextureParam(cs, k, "_Albedo", i.albedo);
            cmd.SetComputeTextureParam(cs, k, "_Emission", i.emission);
            cmd.SetComputeTextureParam(cs, k, "_Specular", i.specular);
            cmd.SetComputeTextureParam(cs, k, "_NormalDepth", i.normalDepth);
            cmd.SetComputeTextureParam(cs, k, "_InstanceId", i.instanceId);
            cmd.SetComputeTextureParam(cs, k, "_Surface", i.surface);
            cmd.SetComputeTextureParam(cs, k, "_Reflection", i.reflection);
            BindExposure(cmd, k, in i);
            cmd.SetComputeTextureParam(cs, k, "_OutColor", _color);
            cmd.SetComputeTextureParam(cs, k, "_OutDiffuse", _diffuse);
            cmd.SetComputeTextureParam(cs, k, "_OutSpecular", _specular);
            cmd.SetComputeTextureParam(cs, k, "_OutNormal", _normals);
            cmd.SetComputeTextureParam(cs, k, "_OutDepth", _depth);
            cmd.SetComputeTextureParam(cs, k, "_OutMotion", _motion);
            cmd.SetComputeTextureParam(cs, k, "_OutHitDist", _hitDist);
            cmd.SetComputeTextureParam(cs, k, "_RROutput", _out);
            cmd.DispatchCompute(cs, k, Mathf.CeilToInt(rw / 8f), Mathf.CeilToInt(rh / 8f), 1);

            // reset mirrors _historyValid. The flags bits come from SpecularHitDistance (1) and
            // LogStates (2). Motion scale stays at 1.
            var frame = new FrameData
            {
                color = _pColor, diffuse = _pDiffuse, specular = _pSpecular, normals = _pNormals,
                depth = _pDepth, motion = _pMotion, specHit = _pHitDist, output = _pOut,
                renderW = rw, renderH = rh, outW = W, outH = H,
                reset = _historyValid ? 0 : 1,
                preset = Preset, quality = QualityFor(rw, W),
                flags = (SpecularHitDistance ? 1 : 0) | (LogStates ? 2 : 0),
                jitterX = JitterSign * jitter.x, jitterY = JitterSign * jitter.y,
                mvScaleX = 1f, mvScaleY = 1f,
                frameTimeMs = Mathf.Max(0.1f, i.frameTime * 1000f),
            };
            // Unity's camera space looks down -Z, so flipping Z gives a +Z-forward view. p2c
            // applies the same flip on the other side, so p2c·v2c equals projection·view.
            var v2c = Matrix4x4.Scale(new Vector3(1, 1, -1)) * camera.worldToCameraMatrix;
            var p2c = camera.projectionMatrix * Matrix4x4.Scale(new Vector3(1, 1, -1));
            frame.worldToView = _w2v;
            frame.viewToClip = _v2c;
            // Unity's Matrix4x4 linear indexer is column-major, so both arrays hold column-major
            // matrices.
            for (int m = 0; m < 16; ++m) { _w2v[m] = v2c[m]; _v2c[m] = p2c[m]; }
            // The frame is stored in its slot before the event that carries that slot index is
            // recorded. Rotating slots keeps this frame from overwriting the data of up to _ring-1
            // earlier recorded frames.
            int slot = _slot;
            _slot = (_slot + 1) % _ring;
            _setFrame(slot, ref frame);
            // The GPU timer brackets only the native evaluation, and only when a timer slot is
            // given.
            if (evalSlot >= 0) gpu?.Begin(cmd, evalSlot);
            cmd.IssuePluginEventAndData(_eventFunc, _eventBase + (OwnCommandList ? 1 : 0), (IntPtr)slot);
            if (evalSlot >= 0) gpu?.End(cmd, evalSlot);

            k = _kFinish;
            // Depth linearization parameters in the layout Unity uses for _ZBufferParams. With
            // reversed Z, near 0.1 and far 1000 give (9999, 1, 9.999, 0.001), so 1/(z·d+w) at d=1
            // is 0.1.
            float near = camera.nearClipPlane, far = camera.farClipPlane;
            var zp = SystemInfo.usesReversedZBuffer
                ? new Vector4(-1f + far / near, 1f, (-1f + far / near) / far, 1f / far)
                : new Vector4(1f - far / near, far / near, (1f - far / near) / far, far / near / far);
            cmd.SetComputeVectorParam(cs, "_OutDim", new Vector4(Ws, Hs, 1f / Ws, 1f / Hs));
            // Exact mode maps output pixels one-to-one, shifted by _RROffset; otherwise the ratio
            // output/game is used, e.g. 1 when W equals Ws.
            cmd.SetComputeVectorParam(cs, "_RRMap", exact ? new Vector4(1, 1, W, H)
                : new Vector4((float)W / Ws, (float)H / Hs, W, H));
            cmd.SetComputeIntParams(cs, "_RROffset", off.x, off.y, 0, 0);
            cmd.SetComputeVectorParam(cs, "_TraceMap", traceMap);
            // m00 and m11 are untouched by the Z flip, so these equal the camera projection's
            // scale terms.
            cmd.SetComputeVectorParam(cs, "_TraceRay", new Vector4(i.guardScale.x / p2c.m00, i.guardScale.y / p2c.m11, 0, 0));
            cmd.SetComputeVectorParam(cs, "_ZParams", zp);
            cmd.SetComputeVectorParam(cs, "_Match", new Vector4(0.03f, 0.05f, GrazingMatch, SlopeTexels));
            bool cutout = CutoutOn && CutoutShader != null && CutoutRtas != null && remod
                          && _kCutoutPrep >= 0;
            if (cutout)
            {
                if (_cutout == null || _cutout.width != Ws || _cutout.height != Hs || !_cutout.IsCreated())
                {
                    Release(ref _cutout);
                    _cutout = Create(Ws, Hs, RenderTextureFormat.ARGBHalf, "UltraRT Cutout");
                }
                if (_cutoutPrep == null || _cutoutPrep.width != Ws || _cutoutPrep.height != Hs || !_cutoutPrep.IsCreated())
                {
                    Release(ref _cutoutPrep);
                    _cutoutPrep = Create(Ws, Hs, RenderTextureFormat.RFloat, "UltraRT Cutout Prep");
                }
                int kp = _kCutoutPrep;
                cmd.SetComputeVectorParam(cs, "_Match", new Vector4(0.03f, 0.05f, GrazingMatch, SlopeTexels));
                cmd.SetComputeVectorParam(cs, "_OutDim", new Vector4(Ws, Hs, 1f / Ws, 1f / Hs));
                cmd.SetComputeVectorParam(cs, "_TraceMap", traceMap);
                cmd.SetComputeVectorParam(cs, "_TraceRay", new Vector4(i.guardScale.x / p2c.m00, i.guardScale.y / p2c.m11, 0, 0));
                cmd.SetComputeVectorParam(cs, "_ZParams", zp);
                cmd.SetComputeTextureParam(cs, kp, "_GameDepth", i.gameDepth, 0, RenderTextureSubElement.Depth);
                cmd.SetComputeTextureParam(cs, kp, "_NormalDepth", i.normalDepth);
                cmd.SetComputeTextureParam(cs, kp, "_Emission", i.emission);
                cmd.SetComputeTextureParam(cs, kp, "_CutoutPrepOut", _cutoutPrep);
                cmd.DispatchCompute(cs, kp, Mathf.CeilToInt(Ws / 8f), Mathf.CeilToInt(Hs / 8f), 1);
                var crt = CutoutShader;
                // This is a call on the shader object itself, not a recorded command, so it takes
                // effect when this line runs.
                crt.SetShaderPass("UltraRTHit");
                cmd.SetRayTracingAccelerationStructure(crt, "_Scene", CutoutRtas);
                cmd.SetRayTracingTextureParam(crt, "_CutoutOut", _cutout);
                cmd.SetRayTracingTextureParam(crt, "_CutoutPrep", _cutoutPrep);
                cmd.SetRayTracingMatrixParam(crt, "_CutInvViewProj", invViewProj);
                cmd.SetRayTracingVectorParam(crt, "_CutTraceMap", traceMap);
                cmd.SetRayTracingVectorParam(crt, "_CutJitter", new Vector4(jitter.x, jitter.y, 0, 0));
                cmd.SetRayTracingVectorParam(crt, "_CutDim", new Vector4(tw, th, 1f / tw, 1f / th));
                cmd.SetRayTracingVectorParam(crt, "_CutFlags", new Vector4(
                    CutoutFlip ? 1f : 0f, 0.03f, 0.05f, 0f));
                cmd.SetRayTracingVectorParam(crt, "_CutCamPos", camera.transform.position);
                var fw = camera.transform.forward;
                cmd.SetRayTracingVectorParam(crt, "_CutCamFwd", new Vector4(fw.x, fw.y, fw.z, 0f));
                // The cutout rays run at game resolution, one per output pixel.
                cmd.DispatchRays(crt, "RayGen", (uint)Ws, (uint)Hs, 1, null);
                CutoutFrames++;
            }
            // In _Match2.z, MatchDebug (2) takes precedence over CutoutDebug (1).
            cmd.SetComputeVectorParam(cs, "_Match2", new Vector4(ThinNear, cutout ? 1f : 0f,
                MatchDebug ? 2f : CutoutDebug ? 1f : 0f, FinishDebug));
            // A black texture is bound when there is no cutout so the kernel always has a valid
            // input.
            cmd.SetComputeTextureParam(cs, k, "_Cutout", cutout ? (Texture)_cutout : Texture2D.blackTexture);
            cmd.SetComputeTextureParam(cs, k, "_RRColor", _out);
            cmd.SetComputeTextureParam(cs, k, "_GameDepth", i.gameDepth, 0, RenderTextureSubElement.Depth);
            cmd.SetComputeTextureParam(cs, k, "_NormalDepth", i.normalDepth);
            cmd.SetComputeTextureParam(cs, k, "_InstanceId", i.instanceId);
            cmd.SetComputeTextureParam(cs, k, "_Final", _final);
            cmd.SetComputeTextureParam(cs, k, "_DemodTex", _demod);
            // The upsampled demod result when remodulating, otherwise the tw×th demod texture.
            cmd.SetComputeTextureParam(cs, k, "_DemodHi", remod ? _demodUp.Output : _demod);
            // Created once and reused as the write target for bloom and HDR outputs that are
            // skipped.
            if (_bloomDummy == null)
            {
                _bloomDummy = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { enableRandomWrite = true, name = "UltraRT RR Bloom Dummy", hideFlags = HideFlags.HideAndDontSave };
                _bloomDummy.Create();
            }
            bool bloom = BloomTarget != null && BloomTarget.width == Ws && BloomTarget.height == Hs;
            cmd.SetComputeTextureParam(cs, k, "_BloomOut", bloom ? BloomTarget : _bloomDummy);
            cmd.SetComputeTextureParam(cs, k, "_Emission", i.emission);
            cmd.SetComputeVectorParam(cs, "_BloomParams", BloomParams);
            cmd.SetComputeFloatParam(cs, "_BloomOn", bloom ? 1f : 0f);
            BloomWritten = bloom;
            // The HDR target is written only on the non-native path, but HdrParams is still sent
            // when HdrNative is set; HdrWritten reports only the target write.
            bool hdr = !HdrNative && HdrTarget != null && HdrTarget.width == Ws && HdrTarget.height == Hs;
            bool hdrNative = HdrNative;
            cmd.SetComputeTextureParam(cs, k, "_HdrOut", hdr ? HdrTarget : _bloomDummy);
            cmd.SetComputeVectorParam(cs, "_HdrParams", (hdr || hdrNative) ? HdrParams : Vector4.zero);
            cmd.SetComputeVectorParam(cs, "_HdrEmissive", HdrEmissive);
            cmd.SetComputeVectorParam(cs, "_HdrGame", HdrGame);
            bool hdrGame = (hdr || hdrNative) && HdrGameColor != null
                           && HdrGameColor.width == Ws && HdrGameColor.height == Hs;
            cmd.SetComputeTextureParam(cs, k, "_HdrGameColor", hdrGame ? (Texture)HdrGameColor : Texture2D.blackTexture);
            HdrWritten = hdr;
            BindExposure(cmd, k, in i);
            cmd.DispatchCompute(cs, k, Mathf.CeilToInt(Ws / 8f), Mathf.CeilToInt(Hs / 8f), 1);

            // Stored last so that the next Execute reprojects against this frame.
            _prevViewProj = i.viewProj;
            _prevJitter = jitter;
            _historyValid = true;
            return true;
        }

        /// <summary>
        /// Reads _out and _demod from the last Execute and writes the tw×th exposure textures, so
        /// it depends on Execute having created the targets first.
        /// </summary>
        public void ExposureInput(CommandBuffer cmd, in Inputs i, out RenderTexture filtered, out RenderTexture albedo)
        {
            int k = _kExposure;
            int tw = i.radiance.width, th = i.radiance.height;
            cmd.SetComputeTextureParam(_cs, k, "_RRColor", _out);
            cmd.SetComputeTextureParam(_cs, k, "_Emission", i.emission);
            cmd.SetComputeTextureParam(_cs, k, "_DemodTex", _demod);
            cmd.SetComputeTextureParam(_cs, k, "_AEFiltered", _aeFiltered);
            cmd.SetComputeTextureParam(_cs, k, "_AEAlbedo", _aeAlbedo);
            BindExposure(cmd, k, in i);
            cmd.DispatchCompute(_cs, k, Mathf.CeilToInt(tw / 8f), Mathf.CeilToInt(th / 8f), 1);
            filtered = _aeFiltered; albedo = _aeAlbedo;
        }

        /// <summary>
        /// With an exposure buffer, binding goes through AutoExposure; otherwise the default
        /// two-float4 buffer and the raw lit-weight texture are bound.
        /// </summary>
        private void BindExposure(CommandBuffer cmd, int k, in Inputs i)
        {
            if (i.exposure != null)
            {
                AutoExposure.BindComposite(cmd, _cs, k, i.exposure, i.litWeight);
                return;
            }
            cmd.SetComputeBufferParam(_cs, k, "_UltraRTExposure", DummyBuffer());
            cmd.SetComputeTextureParam(_cs, k, "_UltraRTLitWeight", i.litWeight);
        }

        private ComputeBuffer _dummy;
        /// <summary>
        /// Created lazily: two float4 elements (16-byte stride) set to all ones and all zeros.
        /// </summary>
        private ComputeBuffer DummyBuffer()
        {
            if (_dummy == null)
            {
                _dummy = new ComputeBuffer(2, 16);
                _dummy.SetData(new[] { Vector4.one, Vector4.zero });
            }
            return _dummy;
        }

        /// <summary>
        /// Maps the render/output width ratio to a quality mode: 1920/1920 gives 5, 1280/1920
        /// (0.667) gives 2, 960/1920 (0.5) gives 0. Max(1,…) avoids dividing by zero.
        /// </summary>
        private static int QualityFor(int renderW, int outW)
        {
            float f = (float)renderW / Mathf.Max(1, outW);
            if (f > 0.9f) return 5; // DLAA
            if (f > 0.62f) return 2; // MaxQuality
            if (f > 0.54f) return 1; // Balanced
            if (f > 0.42f) return 0; // Performance
            return 3;                // UltraPerformance
        }

        /// <summary>
        /// Three groups are each keyed on one texture's size and IsCreated, so lost textures are
        /// rebuilt too. Rebuilding the input or output group refreshes the native pointers and
        /// invalidates history; rebuilding _final or the side textures does not.
        /// </summary>
        private void EnsureTargets(int rw, int rh, int W, int H, int tw, int th, int Ws, int Hs)
        {
            bool resizedIn = _color == null || _color.width != rw || _color.height != rh || !_color.IsCreated();
            bool resizedOut = _out == null || _out.width != W || _out.height != H || !_out.IsCreated();
            bool resizedSide = _aeFiltered == null || _aeFiltered.width != tw || _aeFiltered.height != th || !_aeFiltered.IsCreated();
            if (resizedIn)
            {
                Release(ref _color); Release(ref _diffuse); Release(ref _specular); Release(ref _normals); Release(ref _depth); Release(ref _motion); Release(ref _hitDist);
                _color = Create(rw, rh, RenderTextureFormat.ARGBHalf, "UltraRT RR Color");
                _diffuse = Create(rw, rh, RenderTextureFormat.ARGB32, "UltraRT RR DiffuseAlbedo");
                _specular = Create(rw, rh, RenderTextureFormat.ARGB32, "UltraRT RR SpecularAlbedo");
                _normals = Create(rw, rh, RenderTextureFormat.ARGBHalf, "UltraRT RR NormalRoughness");
                _depth = Create(rw, rh, RenderTextureFormat.RFloat, "UltraRT RR Depth");
                _motion = Create(rw, rh, RenderTextureFormat.RGHalf, "UltraRT RR Motion");
                _hitDist = Create(rw, rh, RenderTextureFormat.RHalf, "UltraRT RR SpecHitDist");
                _pColor = _color.GetNativeTexturePtr(); _pDiffuse = _diffuse.GetNativeTexturePtr();
                _pSpecular = _specular.GetNativeTexturePtr(); _pNormals = _normals.GetNativeTexturePtr();
                _pDepth = _depth.GetNativeTexturePtr(); _pMotion = _motion.GetNativeTexturePtr();
                _pHitDist = _hitDist.GetNativeTexturePtr();
                _historyValid = false;
            }
            if (resizedOut)
            {
                Release(ref _out);
                _out = Create(W, H, RenderTextureFormat.ARGBHalf, "UltraRT RR Output");
                _pOut = _out.GetNativeTexturePtr();
                _historyValid = false;
            }
            if (_final == null || _final.width != Ws || _final.height != Hs || !_final.IsCreated())
            {
                Release(ref _final);
                _final = Create(Ws, Hs, RenderTextureFormat.ARGBHalf, "UltraRT RR Final");
            }
            if (resizedSide)
            {
                Release(ref _demod);
                _demod = Create(tw, th, RenderTextureFormat.ARGBHalf, "UltraRT RR Demod");
                Release(ref _aeFiltered); Release(ref _aeAlbedo);
                _aeFiltered = Create(tw, th, RenderTextureFormat.ARGBHalf, "UltraRT RR AE Lighting");
                _aeAlbedo = Create(tw, th, RenderTextureFormat.ARGB32, "UltraRT RR AE Albedo");
            }
        }

        /// <summary>
        /// Linear, UAV-enabled, point-filtered, clamped and mip-free, since the compute kernels
        /// read and write individual texels.
        /// </summary>
        private static RenderTexture Create(int w, int h, RenderTextureFormat format, string name)
        {
            var rt = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name,
                enableRandomWrite = true,
            };
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.useMipMap = rt.autoGenerateMips = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Nulls the reference so the size checks in EnsureTargets recreate the texture.
        /// </summary>
        private static void Release(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        /// <summary>
        /// Only records the release event; it runs when cmd executes. History is invalidated right
        /// away.
        /// </summary>
        public void ReleaseFeature(CommandBuffer cmd)
        {
            if (_disposed) return;
            cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 2, IntPtr.Zero);
            _historyValid = false;
        }

        /// <summary>
        /// ReleaseFeature is called before _disposed is set because it does nothing once disposed;
        /// the release command runs immediately, then the managed textures and buffers are freed.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            var cmd = new CommandBuffer { name = "UltraRT RR release" };
            ReleaseFeature(cmd);
            Graphics.ExecuteCommandBuffer(cmd);
            cmd.Release();
            _disposed = true;
            Release(ref _color); Release(ref _diffuse); Release(ref _specular); Release(ref _normals); Release(ref _depth); Release(ref _motion); Release(ref _hitDist);
            Release(ref _out); Release(ref _final);
            Release(ref _aeFiltered); Release(ref _aeAlbedo); Release(ref _demod); Release(ref _cutout); Release(ref _cutoutPrep);
            _demodUp?.Dispose();
            _demodUp = null;
            _dummy?.Release();
            _dummy = null;
        }
    }
}
