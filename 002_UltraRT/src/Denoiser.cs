/*
 * Records a per-frame denoising chain of compute dispatches into a caller's CommandBuffer. A
 * temporal kernel blends the new radiance with reprojected history, a-trous iterations filter the
 * result, optional stabilize and classify kernels follow, and a composite kernel writes the
 * output. Execute is the single entry point: it sizes the internal targets from the radiance input
 * through EnsureTargets, then uploads parameters and binds textures for each kernel. Paired
 * targets are indexed by a slot that flips after every Execute, so each frame reads the previous
 * slot and writes the current one. History validity, the previous view-projection and a one-shot
 * history transform persist between calls; Reset, Dispose and a size change invalidate them.
 */
using System;
using System.Runtime.InteropServices;

using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Reconstruction denoiser for the per-pixel, single-sample lighting result.
    ///
    /// Per frame:
    ///
    ///   1. Temporal - reproject the previous history and moments, with
    ///      antilag, optional history clamping and optional cache seeding.
    ///
    ///   2. Atrous - fixed 3x3 or 5x5 edge-stopping wavelet iterations with a
    ///      doubling step; the first iteration writes the history.
    ///
    ///   3. Stabilize (optional) - temporal accumulator on the filtered result.
    ///
    ///   4. Classify (optional) - per-pixel classes from geometry and moments.
    ///
    ///   5. Composite - combine the filtered lighting with albedo and emission
    ///      into the output, optionally writing bloom, HDR and remodulate targets.
    /// </summary>
    internal sealed class Denoiser : IDisposable
    {
        /// <summary>
        /// Used only for cache seeding. Its BindComputeLookup is called only when cacheSeed is
        /// positive and CacheChannel is not None; otherwise the temporal kernel gets dummy buffers.
        /// </summary>
        internal RadianceCache CacheSource;
        /// <summary>
        /// Sent to the temporal kernel as a float in the y component of _CacheSeed. None turns
        /// seeding off even when a cache source is assigned.
        /// </summary>
        public DenoiserCacheChannel CacheChannel;
        /// <summary>
        /// Uploaded as the xyz of _CacheSeedOffset on every Execute, with w set to zero.
        /// </summary>
        public Vector3 CacheOffset;
        /// <summary>
        /// Multiplied by Settings.referenceHz in RateAlpha. It is ignored whenever
        /// FrameTimeOverride is positive.
        /// </summary>
        public float FrameTime;
        /// <summary>
        /// Static, so one value applies to every Denoiser instance. Any positive value replaces the
        /// instance FrameTime in RateAlpha.
        /// </summary>
        public static float FrameTimeOverride;

        /// <summary>
        /// Read once at the start of each Execute into a local, so every pass of a frame uses the
        /// same settings reference.
        /// </summary>
        public DenoiserSettings Settings = DenoiserSettings.FromCommandLine();

        /// <summary>
        /// Turns a per-frame blend weight into one scaled by the frame count. It computes
        /// 1-(1-alpha)^frames with frames = clamp(time*referenceHz, 0.1, 50). For example, alpha
        /// 0.1 with frames 2 gives 1-0.9^2 = 0.19, and frames 0.5 gives about 0.051. The clamp
        /// keeps the exponent inside 0.1..50.
        /// </summary>
        private float RateAlpha(float alpha)
        {
            alpha = Mathf.Clamp01(alpha);
            float currentHz = FrameTimeOverride > 0 ? FrameTimeOverride : FrameTime;
            float referenceHz = Settings.referenceHz;
            // When either factor is zero or negative there is no scale to apply, so the clamped
            // alpha is returned unchanged.
            if (referenceHz <= 0f || currentHz <= 0f) return alpha;
            float frames = Mathf.Clamp(currentHz * referenceHz, 0.1f, 50f);
            return 1f - Mathf.Pow(1f - alpha, frames);
        }
        /// <summary>
        /// Stays null until an Execute runs with ClassifyFrame set and a shader that has a Classify
        /// kernel. It is reallocated when the size changes and released with the other targets.
        /// </summary>
        public RenderTexture Classes { get; private set; }
        /// <summary>
        /// Uploaded as _ClassFresh only on frames where the classify kernel runs.
        /// </summary>
        public float ClassifyFreshFrames = 8f;
        /// <summary>
        /// Gates the classify pass for each Execute; it is not cleared after use.
        /// </summary>
        public bool ClassifyFrame;

        private readonly ComputeShader _shader;
        /// <summary>
        /// Kernel indices resolved once in the constructor. _kClassify is -1 when the shader has no
        /// Classify kernel, and Execute skips classification in that case.
        /// </summary>
        private readonly int _kTemporal, _kAtrous3, _kAtrous5, _kStabilize, _kComposite, _kClassify;

        private int _width, _height;
        /// <summary>
        /// Written by the first a-trous iteration, or by a copy when iterations is zero, and read
        /// as _HistColor by the next temporal pass.
        /// </summary>
        private RenderTexture _hist;          // temporal history
        /// <summary>
        /// The temporal pass writes its integrated result into _t0. Later a-trous iterations
        /// alternate between _t0 and _t1.
        /// </summary>
        private RenderTexture _t0, _t1;       // atrous ping-pong
        /// <summary>
        /// Each pair below is indexed by _cur for writing and by _cur^1 for reading the previous
        /// frame.
        /// </summary>
        private readonly RenderTexture[] _moments = new RenderTexture[2];  // ARGBHalf: moments
        private readonly RenderTexture[] _geo = new RenderTexture[2];      // ARGBInt: geometry
        private readonly RenderTexture[] _stable = new RenderTexture[2];   // ARGBHalf: stabilization accumulator
        private readonly RenderTexture[] _playerF = new RenderTexture[2];  // RHalf: player own-shadow factor
        private RenderTexture _boostInfo;     // ARGB32: boost info
        private readonly ComputeBuffer _dummyKeys, _dummyResolved;  // bindings when cache lookup is off
        /// <summary>
        /// Written by the temporal pass and read by the stabilize pass of the same Execute.
        /// </summary>
        private RenderTexture _reproj;        // R32G32_UInt: reprojection state
        /// <summary>
        /// Uploaded as _DnFrame and incremented after every temporal dispatch. It is cast to int
        /// for upload.
        /// </summary>
        private uint _frame;
        private int _cur;                     // ping-pong slot index
        /// <summary>
        /// Cleared by Reset, ReleaseTargets and EnsureTargets, and set at the end of every Execute.
        /// </summary>
        private bool _historyValid;
        /// <summary>
        /// Reset to identity right after it is uploaded, so a RemapHistory value affects exactly
        /// one Execute.
        /// </summary>
        private Matrix4x4 _historyXform = Matrix4x4.identity;  // current -> (old) history screen, one frame
        /// <summary>
        /// The view-projection of the last Execute. It is uploaded as _PrevViewProj only while
        /// history is valid.
        /// </summary>
        private Matrix4x4 _prevViewProj;

        /// <summary>Transform from current to previous history screen
        /// coordinates, applied to the next Execute only.</summary>
        public void RemapHistory(Matrix4x4 nowToOld) => _historyXform = nowToOld;

        /// <summary>True when the last Execute wrote into HdrTarget.</summary>
        public bool HdrWritten { get; private set; }

        /// <summary>Incremented by each Reset().</summary>
        public int Generation { get; private set; }

        /// <summary>The filtered lighting of the last Execute (after the atrous
        /// and optional stabilize passes). Null before the first Execute.</summary>
        public RenderTexture FilteredLighting { get; private set; }

        /// <summary>Optional bloom target written by the composite pass; a dummy
        /// is bound when it is null.</summary>
        public RenderTexture BloomTarget;
        /// <summary>
        /// Uploaded unchanged as _BloomParams on every Execute, even when no bloom target is
        /// assigned.
        /// </summary>
        public Vector4 BloomParams;
        /// <summary>
        /// Written only when HdrNative is false and its size equals the output size; otherwise the
        /// composite gets the dummy texture.
        /// </summary>
        public RenderTexture HdrTarget;
        /// <summary>
        /// Uploaded only when the HDR target or the native HDR path is active; otherwise zero is
        /// sent.
        /// </summary>
        public Vector4 HdrParams;
        /// <summary>
        /// Uploaded unconditionally, unlike HdrParams.
        /// </summary>
        public Vector4 HdrEmissive;
        /// <summary>
        /// Takes effect only when the output format is ARGBHalf. It also disables writing to
        /// HdrTarget.
        /// </summary>
        public bool HdrNative;
        /// <summary>
        /// A 1x1 random-write texture created on the first Execute. It fills the bloom, HDR and
        /// remodulate output slots when they are disabled.
        /// </summary>
        private RenderTexture _bloomDummy;

        /// <summary>Remodulate target and its demodulation texture. When both are
        /// assigned, the composite pass also writes RemodTarget.</summary>
        public RenderTexture RemodTarget, RemodDemod;

        /// <summary>
        /// The five required kernels are looked up directly; Classify is optional and checked with
        /// HasKernel. The two dummy buffers are filled with zeros so the temporal kernel's cache
        /// bindings stay valid when seeding is off.
        /// </summary>
        public Denoiser(ComputeShader shader)
        {
            // Unity's bool conversion also treats a destroyed shader as missing.
            if (!shader) throw new ArgumentNullException(nameof(shader));
            _shader = shader;
            _kTemporal = shader.FindKernel("Temporal");
            _kAtrous3 = shader.FindKernel("Atrous3");
            _kAtrous5 = shader.FindKernel("Atrous5");
            _kStabilize = shader.FindKernel("Stabilize");
            _kComposite = shader.FindKernel("Composite");
            _kClassify = shader.HasKernel("Classify") ? shader.FindKernel("Classify") : -1;
            _dummyKeys = new ComputeBuffer(8, 4) { name = "UltraRT Denoise cache keys (unused)" };
            _dummyKeys.SetData(new uint[8]);
            _dummyResolved = new ComputeBuffer(8, 16) { name = "UltraRT Denoise cache resolved (unused)" }; // 2 * float4
            _dummyResolved.SetData(new uint[32]);
        }

        /// <summary>Invalidate temporal history (scene switch / new per-slot accumulator).</summary>
        public void Reset()
        {
            // History textures are kept. The next Execute sends _HistoryValid = 0 and uses the
            // current view-projection as the previous one.
            _historyValid = false;
            Generation++;
        }

        /// <summary>
        /// Releases and destroys every render target, the Classes texture, both dummy buffers and
        /// the bloom dummy. The instance should not be executed afterwards.
        /// </summary>
        public void Dispose()
        {
            ReleaseTargets();
            _dummyKeys?.Release();
            _dummyResolved?.Release();
            if (_bloomDummy != null)
            {
                _bloomDummy.Release();
                UnityEngine.Object.Destroy(_bloomDummy);
                _bloomDummy = null;
            }
        }

        // ------------------------------------------------------------------

        public void Execute(CommandBuffer cmd, in DenoiserInputs inputs, RenderTexture output)
        {
            // All inputs except specular and moverFlags are required. Specular falls back to a
            // black texture, and moverFlags falls back to the radiance texture with mover antilag
            // disabled.
            if (cmd == null) throw new ArgumentNullException(nameof(cmd));
            if (output == null) throw new ArgumentNullException(nameof(output));
            if (inputs.radiance == null || inputs.albedo == null || inputs.emission == null
                || inputs.normalDepth == null || inputs.instanceId == null)
                throw new ArgumentException("Denoiser input texture missing", nameof(inputs));

            // Every internal target takes the radiance size. The output may have another size,
            // because the composite pass is dispatched over the output's dimensions.
            int w = inputs.radiance.width, h = inputs.radiance.height;
            EnsureTargets(w, h);

            var settings = Settings;
            // prev is the other ping-pong slot. The two slots swap at the end of Execute, so this
            // frame's cur becomes the next frame's prev.
            int prev = _cur ^ 1, cur = _cur;
            var s = _shader;

            cmd.SetComputeVectorParam(s, IdDim, new Vector4(w, h, 1f / w, 1f / h));
            cmd.SetComputeVectorParam(s, IdCamPos, inputs.camPos);
            cmd.SetComputeMatrixParam(s, IdInvViewProj, inputs.invViewProj);
            // Without valid history, the current matrix is sent so reprojection maps each pixel
            // onto itself.
            cmd.SetComputeMatrixParam(s, IdPrevViewProj, _historyValid ? _prevViewProj : inputs.viewProj);
            cmd.SetComputeMatrixParam(s, "_HistoryXform", _historyXform);
            _historyXform = Matrix4x4.identity;  // consumed
            // maxHistory is clamped to 1..255 before upload; most other scalar settings are
            // clamped to be non-negative.
            cmd.SetComputeFloatParam(s, IdMaxHistory, Mathf.Clamp(settings.maxHistory, 1, 255));
            cmd.SetComputeFloatParam(s, IdPhiNormal, settings.phiNormal);
            cmd.SetComputeFloatParam(s, IdPhiDepth, Mathf.Max(1e-3f, settings.phiDepth));
            cmd.SetComputeFloatParam(s, IdPixelAngle, PixelAngle(inputs.invViewProj, inputs.camPos, w, h));
            cmd.SetComputeIntParam(s, IdHistoryValid, _historyValid ? 1 : 0);
            // The minimum temporal blend weight is rate-adjusted through RateAlpha.
            cmd.SetComputeFloatParam(s, IdAlphaMin, RateAlpha(settings.alphaMin));
            cmd.SetComputeFloatParam(s, IdSpatialVarFloor, Mathf.Max(0f, settings.spatialVarianceFloor));
            cmd.SetComputeVectorParam(s, IdAntilag, new Vector4(Mathf.Max(0f, settings.antilag),
                Mathf.Max(0f, settings.antilagTolerance), Mathf.Max(0f, settings.antilagMinLength), 0f));
            cmd.SetComputeFloatParam(s, IdNormalTol, settings.reprojNormalTolerance);
            cmd.SetComputeFloatParam(s, IdPlaneTol, Mathf.Max(0f, settings.reprojPlaneTolerance));
            cmd.SetComputeIntParam(s, IdClampHistory, settings.clampHistory ? 1 : 0);
            cmd.SetComputeFloatParam(s, IdClampSigma, Mathf.Max(0f, settings.clampSigma));
            cmd.SetComputeTextureParam(s, _kTemporal, IdRadiance, inputs.radiance);
            // Mover antilag needs both a positive setting and the mover flag texture; without them
            // its strength is sent as zero while the tolerances are still uploaded.
            bool moverDualAntilag = settings.moverAntilag > 0 && inputs.moverFlags != null;
            cmd.SetComputeVectorParam(s, IdMoverAntilag,
                new Vector4(moverDualAntilag ? settings.moverAntilag : 0f,
                    Mathf.Max(0f, settings.moverAntilagTolerance),
                    Mathf.Max(0f, settings.moverAntilagMinLength), 0f));
            cmd.SetComputeTextureParam(s, _kTemporal, IdMoverSrc, inputs.moverFlags != null ? inputs.moverFlags : inputs.radiance);
            // Player shadow blending needs the mover flags and a positive blend.
            bool playerOn = inputs.moverFlags != null && settings.playerShadowBlend > 0f;
            cmd.SetComputeVectorParam(s, IdPlayerFParams,
                new Vector4(playerOn ? 1f : 0f,
                    Mathf.Clamp01(settings.playerShadowBlend), 0f, 0f));
            // The player factor is read from the previous slot and written to the current slot,
            // and the composite pass reads the current one in the same frame.
            cmd.SetComputeTextureParam(s, _kTemporal, IdPrevPlayerF, _playerF[prev]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutPlayerF, _playerF[cur]);
            cmd.SetComputeTextureParam(s, _kComposite, IdPlayerFactor, _playerF[cur]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdNormalDepth, inputs.normalDepth);
            cmd.SetComputeTextureParam(s, _kTemporal, IdInstanceId, inputs.instanceId);
            cmd.SetComputeTextureParam(s, _kTemporal, IdPrevGeo, _geo[prev]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdHistColor, _hist);
            cmd.SetComputeTextureParam(s, _kTemporal, IdPrevMoments, _moments[prev]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutIntegrated, _t0);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutMoments, _moments[cur]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutGeo, _geo[cur]);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutBoost, _boostInfo);
            cmd.SetComputeTextureParam(s, _kTemporal, IdOutReproj, _reproj);
            // Packs boost frames, boost radius clamped to 0..4, firefly sigma and a 0/1
            // history-search flag into one vector.
            cmd.SetComputeVectorParam(s, IdBoost, new Vector4(Mathf.Max(0f, settings.boostFrames),
                Mathf.Clamp(settings.boostRadius, 0f, 4f), Mathf.Max(0f, settings.fireflySigma),
                settings.historySearch ? 1f : 0f));
            // Cache seeding binds the radiance cache lookup; otherwise dummy
            // buffers keep the kernel bindings valid.
            bool seeded = settings.cacheSeed > 0f && CacheChannel != DenoiserCacheChannel.None
                && CacheSource != null && CacheSource.BindComputeLookup(cmd, s, _kTemporal);
            if (!seeded)
            {
                cmd.SetComputeBufferParam(s, _kTemporal, IdCacheKeys, _dummyKeys);
                cmd.SetComputeBufferParam(s, _kTemporal, IdCacheResolved, _dummyResolved);
                cmd.SetComputeIntParam(s, IdCacheMode, 0);
            }
            // The seed strength is zero unless the lookup was bound, so the shader can test x
            // alone.
            cmd.SetComputeVectorParam(s, IdCacheSeed,
                new Vector4(seeded ? settings.cacheSeed : 0f, (float)CacheChannel,
                    Mathf.Max(0f, settings.cacheSeedTolerance), 0f));
            cmd.SetComputeVectorParam(s, IdCacheSeedOffset,
                new Vector4(CacheOffset.x, CacheOffset.y, CacheOffset.z, 0f));
            cmd.SetComputeIntParam(s, IdDnFrame, (int)_frame++);
            // Thread groups cover 8x8 pixels, rounded up; for example, 1920x1080 gives 240x135
            // groups.
            int gx = Mathf.CeilToInt(w / 8f), gy = Mathf.CeilToInt(h / 8f);
            cmd.DispatchCompute(s, _kTemporal, gx, gy, 1);

            // Atrous.
            RenderTexture final = _t0;
            // iterations is clamped to 0..5, so the step sizes 1<<i range over 1, 2, 4, 8 and 16.
            int iterations = Mathf.Clamp(settings.iterations, 0, 5);
            if (iterations == 0)
            {
                // No filter requested: pass the integrated signal through.
                cmd.CopyTexture(_t0, _hist);
            }
            else
            {
                // wideKernel selects the 5x5 kernel over the 3x3 kernel.
                int kAtrous = settings.wideKernel ? _kAtrous5 : _kAtrous3;
                cmd.SetComputeFloatParam(s, IdPhiLuminance, Mathf.Max(1e-3f, settings.phiLuminance));
                // Geometry comes from the temporal pass.
                cmd.SetComputeTextureParam(s, kAtrous, IdGeo, _geo[cur]);
                cmd.SetComputeTextureParam(s, kAtrous, IdAtrousMoments, _moments[cur]);
                // The fresh-spread factor is clamped to 1..4 and its frame count is kept at least
                // 1.
                cmd.SetComputeVectorParam(s, IdFreshSpread, new Vector4(Mathf.Clamp(settings.freshSpread, 1f, 4f), Mathf.Max(1f, settings.freshSpreadFrames), 0f, 0f));

                RenderTexture src = _t0;
                for (int i = 0; i < iterations; i++)
                {
                    // Iteration 0 writes the history. After that the target alternates against the
                    // source: with four iterations the order is _t0 to _hist, then _hist to _t0,
                    // then _t0 to _t1, then _t1 to _t0. Reusing _t0 is valid because dispatches in
                    // one command buffer run in order.
                    RenderTexture dst = i == 0 ? _hist : (src == _t0 ? _t1 : _t0);
                    cmd.SetComputeIntParam(s, IdStep, 1 << i);
                    // Variance is prefiltered on the first iteration only.
                    cmd.SetComputeIntParam(s, IdPrefilterVariance, i == 0 ? 1 : 0);
                    cmd.SetComputeTextureParam(s, kAtrous, IdAtrousIn, src);
                    cmd.SetComputeTextureParam(s, kAtrous, IdAtrousOut, dst);
                    cmd.DispatchCompute(s, kAtrous, gx, gy, 1);
                    src = dst;
                }
                // The last written target is the filtered result: _hist for one iteration, _t0 for
                // two.
                final = src;
            }

            if (settings.stabilize)
            {
                // Packs stabilization sigma, the rate-adjusted minimum alpha, tolerance, and a
                // maximum length of at least 1.
                cmd.SetComputeVectorParam(s, IdStabilize, new Vector4(
                    Mathf.Max(0f, settings.stabilizeSigma), RateAlpha(settings.stabilizeAlphaMin),
                    Mathf.Max(0f, settings.stabilizeTolerance), Mathf.Max(1f, settings.stabilizeMaxLength)));
                cmd.SetComputeTextureParam(s, _kStabilize, IdStabSrc, final);
                cmd.SetComputeTextureParam(s, _kStabilize, IdStabMoments, _moments[cur]);
                cmd.SetComputeTextureParam(s, _kStabilize, IdReproj, _reproj);
                // The accumulator reads the previous slot and writes the current one, and the
                // written slot then replaces the filtered result.
                cmd.SetComputeTextureParam(s, _kStabilize, IdStableIn, _stable[prev]);
                cmd.SetComputeTextureParam(s, _kStabilize, IdStableOut, _stable[cur]);
                cmd.DispatchCompute(s, _kStabilize, gx, gy, 1);
                final = _stable[cur];
            }
            // Holds a reference to an internal target that later Execute calls overwrite and that
            // is replaced when targets are reallocated.
            FilteredLighting = final;

            if (ClassifyFrame && _kClassify >= 0)
            {
                // The texture is created on demand at the radiance size, because ReleaseTargets
                // destroys it on every reallocation.
                if (Classes == null || Classes.width != w || Classes.height != h)
                {
                    if (Classes != null) { Classes.Release(); UnityEngine.Object.Destroy(Classes); }
                    Classes = Init(new RenderTexture(w, h, 0, RenderTextureFormat.R8, RenderTextureReadWrite.Linear), "UltraRT Denoise Classes");
                }
                cmd.SetComputeFloatParam(s, IdClassFresh, ClassifyFreshFrames);
                cmd.SetComputeTextureParam(s, _kClassify, IdGeo, _geo[cur]);
                cmd.SetComputeTextureParam(s, _kClassify, IdMoments, _moments[cur]);
                cmd.SetComputeTextureParam(s, _kClassify, IdClassOut, Classes);
                cmd.DispatchCompute(s, _kClassify, gx, gy, 1);
            }

            // Composite for present.
            cmd.SetComputeVectorParam(s, IdOutDim, new Vector4(output.width, output.height, 0f, 0f));
            cmd.SetComputeIntParam(s, IdDebugView, (int)settings.debugView);
            cmd.SetComputeTextureParam(s, _kComposite, IdFiltered, final);
            cmd.SetComputeTextureParam(s, _kComposite, IdAlbedo, inputs.albedo);
            cmd.SetComputeTextureParam(s, _kComposite, IdEmission, inputs.emission);
            cmd.SetComputeTextureParam(s, _kComposite, IdRadiance, inputs.radiance);
            cmd.SetComputeTextureParam(s, _kComposite, IdMoments, _moments[cur]);
            // A missing specular input is bound as a black texture, and _HasSpecular tells the
            // kernel whether it is real.
            cmd.SetComputeTextureParam(s, _kComposite, IdSpecular, inputs.specular != null ? (Texture)inputs.specular : Texture2D.blackTexture);
            cmd.SetComputeIntParam(s, IdHasSpecular, inputs.specular != null ? 1 : 0);
            cmd.SetComputeTextureParam(s, _kComposite, IdBoostInfo, _boostInfo);
            cmd.SetComputeTextureParam(s, _kComposite, IdNormalDepth, inputs.normalDepth);
            cmd.SetComputeTextureParam(s, _kComposite, IdInstanceId, inputs.instanceId);
            cmd.SetComputeTextureParam(s, _kComposite, IdOutput, output);
            // The dummy is created once and then kept until Dispose.
            if (_bloomDummy == null)
            {
                _bloomDummy = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                    { enableRandomWrite = true, name = "UltraRT Bloom Dummy", hideFlags = HideFlags.HideAndDontSave };
                _bloomDummy.Create();
            }
            cmd.SetComputeTextureParam(s, _kComposite, IdBloomOut, BloomTarget != null ? BloomTarget : _bloomDummy);
            cmd.SetComputeVectorParam(s, IdBloomParams, BloomParams);
            cmd.SetComputeFloatParam(s, IdBloomOn, BloomTarget != null ? 1f : 0f);
            // The HDR target and native HDR output are mutually exclusive; a
            // disabled target gets the dummy.
            bool hdrWrite = !HdrNative && HdrTarget != null
                && HdrTarget.width == output.width && HdrTarget.height == output.height;
            // Native HDR applies only to an ARGBHalf output; with another format, and without a
            // matching HDR target, HdrParams is zeroed.
            bool hdrNative = HdrNative && output.format == RenderTextureFormat.ARGBHalf;
            cmd.SetComputeTextureParam(s, _kComposite, "_HdrOut",
                hdrWrite ? HdrTarget : _bloomDummy);
            cmd.SetComputeVectorParam(s, "_HdrParams", (hdrWrite || hdrNative) ? HdrParams : Vector4.zero);
            cmd.SetComputeVectorParam(s, "_HdrEmissive", HdrEmissive);
            // Reports whether this Execute bound the real HDR target, so callers can tell whether
            // HdrTarget holds fresh data.
            HdrWritten = hdrWrite;
            // Remodulation needs both textures. When it is off, the output goes to the dummy and a
            // white texture is bound as the demodulation source.
            bool remodOn = RemodTarget != null && RemodDemod != null;
            cmd.SetComputeTextureParam(s, _kComposite, IdRemodOut, remodOn ? RemodTarget : _bloomDummy);
            cmd.SetComputeTextureParam(s, _kComposite, IdRemodDemod, remodOn ? (Texture)RemodDemod : Texture2D.whiteTexture);
            cmd.SetComputeFloatParam(s, IdRemodOn, remodOn ? 1f : 0f);
            // Dispatched over the output size rather than the radiance size, with the same 8x8
            // rounding.
            cmd.DispatchCompute(s, _kComposite, Mathf.CeilToInt(output.width / 8f), Mathf.CeilToInt(output.height / 8f), 1);

            // Stored after all dispatches are recorded, so this frame's matrix becomes the next
            // frame's previous view-projection.
            _prevViewProj = inputs.viewProj;
            _historyValid = true;
            _cur = prev;
        }

        /// <summary>Angle between the rays of two horizontally adjacent pixels at
        /// the screen centre, used by the reprojection test.</summary>
        private static float PixelAngle(Matrix4x4 invViewProj, Vector3 camPos, int w, int h)
        {
            // Maps a pixel centre to clip space at z = 1 and transforms it with the inverse
            // view-projection. Subtracting camPos scaled by w gives a direction from the camera
            // without dividing by w.
            Vector3 Dir(float px, float py)
            {
                var c = invViewProj * new Vector4((px + 0.5f) / w * 2f - 1f, (py + 0.5f) / h * 2f - 1f, 1f, 1f);
                return ((Vector3)c - camPos * c.w).normalized;
            }
            // Compares the centre pixel with its right-hand neighbour. The distance between the
            // two unit vectors is the chord length, which for small angles is close to the angle
            // in radians.
            int cx = w / 2, cy = h / 2;
            float a = (Dir(cx + 1, cy) - Dir(cx, cy)).magnitude;
            // A degenerate matrix can give NaN or zero, so a fallback of 0.001 keeps the uploaded
            // angle positive.
            return float.IsNaN(a) || a <= 0f ? 0.001f : a;
        }

        // ------------------------------------------------------------------

        private void EnsureTargets(int w, int h)
        {
            // Nothing is reallocated when the size matches and the history texture still exists on
            // the GPU. If the history texture was lost, every target is rebuilt, not just the
            // history.
            if (_hist != null && _width == w && _height == h && _hist.IsCreated()) return;
            ReleaseTargets();
            _width = w; _height = h;

            _hist = Create("UltraRT Denoise History", RenderTextureFormat.ARGBHalf);
            _t0 = Create("UltraRT Denoise T0", RenderTextureFormat.ARGBHalf);
            _t1 = Create("UltraRT Denoise T1", RenderTextureFormat.ARGBHalf);
            for (int i = 0; i < 2; i++)
            {
                _moments[i] = Create("UltraRT Denoise Moments " + i, RenderTextureFormat.ARGBHalf);
                _geo[i] = Create("UltraRT Denoise Geo " + i, RenderTextureFormat.ARGBInt);
            }
            _boostInfo = Create("UltraRT Denoise Boost", RenderTextureFormat.ARGB32);
            _reproj = Create("UltraRT Denoise Reprojection", GraphicsFormat.R32G32_UInt);
            for (int i = 0; i < 2; i++) _stable[i] = Create("UltraRT Denoise Stable " + i, RenderTextureFormat.ARGBHalf);
            for (int i = 0; i < 2; i++) _playerF[i] = Create("UltraRT Denoise PlayerF " + i, RenderTextureFormat.RHalf);

            // New targets hold no usable history, so the slot starts at 0 and the next temporal
            // pass is told history is invalid.
            _cur = 0;
            _historyValid = false;
        }

        /// <summary>
        /// Allocates a target at the current _width and _height with linear color space; the
        /// GraphicsFormat overload below serves formats such as R32G32_UInt.
        /// </summary>
        private RenderTexture Create(string name, RenderTextureFormat format) =>
            Init(new RenderTexture(_width, _height, 0, format, RenderTextureReadWrite.Linear), name);

        private RenderTexture Create(string name, GraphicsFormat format) =>
            Init(new RenderTexture(_width, _height, 0, format), name);

        /// <summary>
        /// Each target gets random-write access for compute output, point filtering, clamping and
        /// no mips, and is created right away on the GPU.
        /// </summary>
        private static RenderTexture Init(RenderTexture rt, string name)
        {
            rt.name = name;
            rt.enableRandomWrite = true;
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.useMipMap = false;
            rt.autoGenerateMips = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        /// <summary>
        /// Frees the GPU memory, destroys the Unity object and nulls the field, so a repeated call
        /// is a no-op.
        /// </summary>
        private static void Release(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        /// <summary>
        /// Besides the per-size targets, also destroys Classes and clears history validity. The
        /// dummy buffers and the bloom dummy are left to Dispose.
        /// </summary>
        private void ReleaseTargets()
        {
            Release(ref _hist);
            Release(ref _t0);
            Release(ref _t1);
            for (int i = 0; i < 2; i++) { Release(ref _moments[i]); Release(ref _geo[i]); }
            Release(ref _boostInfo);
            Release(ref _reproj);
            for (int i = 0; i < 2; i++) Release(ref _stable[i]);
            for (int i = 0; i < 2; i++) Release(ref _playerF[i]);
            if (Classes != null) { Classes.Release(); UnityEngine.Object.Destroy(Classes); Classes = null; }
            _historyValid = false;
        }

        // Shader property IDs.
        private static readonly int IdDim = Shader.PropertyToID("_Dim");
        /// <summary>
        /// Property IDs are resolved once per type. A few parameters, such as _HistoryXform,
        /// _HdrOut, _HdrParams and _HdrEmissive, are set by name instead. Some IDs are bound by
        /// more than one kernel, for example _Geo by the a-trous and classify kernels.
        /// </summary>
        private static readonly int IdCamPos = Shader.PropertyToID("_CamPos");
        private static readonly int IdInvViewProj = Shader.PropertyToID("_InvViewProj");
        private static readonly int IdPrevViewProj = Shader.PropertyToID("_PrevViewProj");
        private static readonly int IdRadiance = Shader.PropertyToID("_Radiance");
        private static readonly int IdNormalDepth = Shader.PropertyToID("_NormalDepth");
        private static readonly int IdInstanceId = Shader.PropertyToID("_InstanceId");
        private static readonly int IdPrevGeo = Shader.PropertyToID("_PrevGeo");
        private static readonly int IdHistColor = Shader.PropertyToID("_HistColor");
        private static readonly int IdPrevMoments = Shader.PropertyToID("_PrevMoments");
        private static readonly int IdOutIntegrated = Shader.PropertyToID("_OutIntegrated");
        private static readonly int IdOutMoments = Shader.PropertyToID("_OutMoments");
        private static readonly int IdOutGeo = Shader.PropertyToID("_OutGeo");
        private static readonly int IdHistoryValid = Shader.PropertyToID("_HistoryValid");
        private static readonly int IdAlphaMin = Shader.PropertyToID("_AlphaMin");
        private static readonly int IdMaxHistory = Shader.PropertyToID("_MaxHistory");
        private static readonly int IdNormalTol = Shader.PropertyToID("_NormalTol");
        private static readonly int IdPlaneTol = Shader.PropertyToID("_PlaneTol");
        private static readonly int IdClampHistory = Shader.PropertyToID("_ClampHistory");
        private static readonly int IdClampSigma = Shader.PropertyToID("_ClampSigma");
        private static readonly int IdAtrousIn = Shader.PropertyToID("_AtrousIn");
        private static readonly int IdGeo = Shader.PropertyToID("_Geo");
        private static readonly int IdAtrousOut = Shader.PropertyToID("_AtrousOut");
        private static readonly int IdStep = Shader.PropertyToID("_Step");
        private static readonly int IdPrefilterVariance = Shader.PropertyToID("_PrefilterVariance");
        private static readonly int IdPhiNormal = Shader.PropertyToID("_PhiNormal");
        private static readonly int IdPhiDepth = Shader.PropertyToID("_PhiDepth");
        private static readonly int IdPhiLuminance = Shader.PropertyToID("_PhiLuminance");
        private static readonly int IdPixelAngle = Shader.PropertyToID("_PixelAngle");
        private static readonly int IdFiltered = Shader.PropertyToID("_Filtered");
        private static readonly int IdAlbedo = Shader.PropertyToID("_Albedo");
        private static readonly int IdEmission = Shader.PropertyToID("_Emission");
        private static readonly int IdMoments = Shader.PropertyToID("_Moments");
        private static readonly int IdOutput = Shader.PropertyToID("_Output");
        private static readonly int IdBloomOut = Shader.PropertyToID("_BloomOut");
        private static readonly int IdBloomParams = Shader.PropertyToID("_BloomParams");
        private static readonly int IdBloomOn = Shader.PropertyToID("_BloomOn");
        private static readonly int IdRemodDemod = Shader.PropertyToID("_RemodDemod");
        private static readonly int IdRemodOut = Shader.PropertyToID("_RemodOut");
        private static readonly int IdRemodOn = Shader.PropertyToID("_RemodOn");
        private static readonly int IdOutDim = Shader.PropertyToID("_OutDim");
        private static readonly int IdDebugView = Shader.PropertyToID("_DebugView");
        private static readonly int IdSpecular = Shader.PropertyToID("_Specular");
        private static readonly int IdHasSpecular = Shader.PropertyToID("_HasSpecular");
        private static readonly int IdOutBoost = Shader.PropertyToID("_OutBoost");
        private static readonly int IdBoostInfo = Shader.PropertyToID("_BoostInfo");
        private static readonly int IdBoost = Shader.PropertyToID("_Boost");
        private static readonly int IdCacheSeed = Shader.PropertyToID("_CacheSeed");
        private static readonly int IdCacheSeedOffset = Shader.PropertyToID("_CacheSeedOffset");
        private static readonly int IdDnFrame = Shader.PropertyToID("_DnFrame");
        private static readonly int IdCacheKeys = Shader.PropertyToID("_CacheKeys");
        private static readonly int IdCacheResolved = Shader.PropertyToID("_CacheResolved");
        private static readonly int IdCacheMode = Shader.PropertyToID("_CacheMode");
        private static readonly int IdOutReproj = Shader.PropertyToID("_OutReproj");
        private static readonly int IdReproj = Shader.PropertyToID("_Reproj");
        private static readonly int IdStabSrc = Shader.PropertyToID("_StabSrc");
        private static readonly int IdStabMoments = Shader.PropertyToID("_StabMoments");
        private static readonly int IdStableIn = Shader.PropertyToID("_StableIn");
        private static readonly int IdStableOut = Shader.PropertyToID("_StableOut");
        private static readonly int IdStabilize = Shader.PropertyToID("_Stabilize");
        private static readonly int IdSpatialVarFloor = Shader.PropertyToID("_SpatialVarFloor");
        private static readonly int IdClassOut = Shader.PropertyToID("_ClassOut");
        private static readonly int IdAntilag = Shader.PropertyToID("_Antilag");
        private static readonly int IdMoverAntilag = Shader.PropertyToID("_MoverAntilag");
        private static readonly int IdMoverSrc = Shader.PropertyToID("_MoverSrc");
        private static readonly int IdPrevPlayerF = Shader.PropertyToID("_PrevPlayerF");
        private static readonly int IdOutPlayerF = Shader.PropertyToID("_OutPlayerF");
        private static readonly int IdPlayerFParams = Shader.PropertyToID("_PlayerF");
        private static readonly int IdPlayerFactor = Shader.PropertyToID("_PlayerFactor");
        private static readonly int IdAtrousMoments = Shader.PropertyToID("_AtrousMoments");
        private static readonly int IdFreshSpread = Shader.PropertyToID("_FreshSpread");
        private static readonly int IdClassFresh = Shader.PropertyToID("_ClassFresh");

        /// <summary>
        /// Groups the inverse view-projection, the size and the camera position; LayoutKind.Auto
        /// lets the runtime choose the field order.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Cb
        {
            public Matrix4x4 invViewProj;
            public int w, h;
            public Vector3 camPos;
        }
    }
}
