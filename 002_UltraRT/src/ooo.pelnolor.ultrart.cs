/*
 * Sets rendering quality, gathers ray-count diagnostics, recombines path-traced lighting with
 * surface detail at output size, and builds the per-frame buffers for volumetric lamp cones and
 * light beams. A quality preset rewrites the scale, path-tracing, volumetric and effect fields,
 * then clears the temporal state of each subsystem. Remodulation runs in order: RemodPrepare
 * demodulates at trace resolution and hands both targets to the denoiser, then RemodUpsample
 * upsamples both and recombines them at the size of _depthCopy. VolumetricsConeBuffer parses the
 * shaft options once, creates the LightShafts object and stamps _shaftsFrame, which
 * UpdateShaftFakes and VolumetricsBeamBuffer both depend on. VolumetricsBeamBuffer fills
 * _beamDrawn, and DrawBeamMeshes then draws exactly those beams.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Each known preset overwrites the same group of fields. The temporal state is then reset
        /// so that no filter blends history gathered under the old scales or bounce counts.
        /// </summary>
        internal void ApplyQualityPreset(QualityPreset preset)
        {
            switch (preset)
            {
                // Ultra is the only preset with an output scale of 0.67 and a trace scale of 0.5.
                // Every other preset uses 0.5 and 0.3333, which is the value RemodGrid accepts as
                // an exact 3x grid.
                case QualityPreset.Ultra:
                    _scale = 0.67f;
                    _ptSettings.scaleRR = 0.50f;
                    _ptSettings.scale = 0.50f;
                    _ptSettings.paths = 1; _ptSettings.bounces = 3;
                    _ptSettings.singleLobe = false;
                    _volSettings.enabled = true; _volSettings.block = 4; _volSettings.steps = 8;
                    _vmEnabled = true;
                    _particleSettings.enabled = true; _fxgSettings.enabled = true;
                    break;

                case QualityPreset.High:
                    _scale = 0.50f;
                    _ptSettings.scaleRR = 0.3333f;
                    _ptSettings.scale = 0.3333f;
                    _ptSettings.paths = 1; _ptSettings.bounces = 2;
                    _ptSettings.singleLobe = false;
                    _volSettings.enabled = true; _volSettings.block = 4; _volSettings.steps = 8;
                    _vmEnabled = true;
                    _particleSettings.enabled = true; _fxgSettings.enabled = true;
                    break;

                case QualityPreset.Performance:
                    _scale = 0.50f;
                    _ptSettings.scaleRR = 0.3333f;
                    _ptSettings.scale = 0.3333f;
                    _ptSettings.paths = 1; _ptSettings.bounces = 1;
                    _ptSettings.singleLobe = true;
                    _volSettings.enabled = true; _volSettings.block = 6; _volSettings.steps = 4;
                    _vmEnabled = true;
                    _particleSettings.enabled = true; _fxgSettings.enabled = true;
                    break;

                // Competitive turns volumetrics, particles and the effects group off but leaves
                // the volumetric block and step values as the previous preset set them.
                case QualityPreset.Competitive:
                    _scale = 0.50f;
                    _ptSettings.scaleRR       = 0.3333f;
                    _ptSettings.scale         = 0.3333f;
                    _ptSettings.paths         = 1;
                    _ptSettings.bounces       = 1;
                    _ptSettings.singleLobe    = true;
                    _volSettings.enabled      = false;
                    _vmEnabled                = true;
                    _particleSettings.enabled = false;
                    _fxgSettings.enabled      = false;
                    break;

                // An unknown preset returns before the resets, so nothing changes at all.
                default:
                    return;
            }

            // Any of these subsystems may not exist yet, so each reset is skipped when it is null.
            // The view-motion history is marked invalid either way.
            _denoiser?.Reset();
            _lightSampling?.Reset();
            _reflFilter?.Reset();
            _volumetrics?.Reset();
            _particleLight?.Reset();
            _vmHistValid = false;
        }

        // The trace shader: the debug shader outside path tracing, the counting variant when ray
        // counts are on and available.
        RayTracingShader MainTraceShader(bool pt) =>
            !pt ? _debugShader : _rayCounts && _ptCountShader != null ? _ptCountShader : _ptShader;

        // Ray-count diagnostics: read back the count channels of the trace outputs, sum them over
        // the view and log the per-pixel averages at most every two seconds.
        void RequestRayCounts(bool pt, int w, int h, string label)
        {
            // Only on frames that are a multiple of 10, and never with a readback pair
            // still outstanding.
            if (!_rayCounts || !pt || _ptCountShader == null || _rayCountPending > 0
                || Time.frameCount % 10 != 0)
                return;
            // Both textures must cover the whole w by h area that RayCountsArrived sums. Otherwise
            // the request is dropped and nothing is marked pending.
            if (_output == null || _gRadiance == null || _output.width < w || _output.height < h
                || _gRadiance.width < w || _gRadiance.height < h)
                return;                                  // geometry not built yet / stale size

            // Two readbacks are issued, and each callback decrements this counter. A new request
            // waits until both have arrived.
            _rayCountPending = 2;
            // A change of label, such as a different trace mode, restarts the accumulation so that
            // averages never mix two configurations.
            if (label != _rayCountLabel) { Array.Clear(_rayCountSum, 0, _rayCountSum.Length);
                _rayCountPixels = 0; _rayCountReads = 0; }
            _rayCountLabel = label;
            // _output supplies count channels 0 to 3 and _gRadiance supplies channels 4 to 7. The
            // second argument is that offset into _rayCountSum.
            _cmd.RequestAsyncReadback(_output, r => RayCountsArrived(r, 0, w, h));
            _cmd.RequestAsyncReadback(_gRadiance, r => RayCountsArrived(r, 4, w, h));
        }

        void RayCountsArrived(AsyncGPUReadbackRequest r, int first, int w, int h)
        {
            // The counter is decremented before any error check, so a failed readback cannot leave
            // the pair pending forever.
            _rayCountPending = Mathf.Max(0, _rayCountPending - 1);
            if (r.hasError || r.layerCount < 1) return;
            // Each pixel is four half floats read as raw ushorts, so a row takes 4 * width
            // entries.
            var d = r.GetData<ushort>();
            // The readback width can exceed w when the texture is larger than the view. Rows are
            // therefore stepped by rw, and only the top-left w by h region is summed.
            int rw = r.width;
            // This checks that h full rows of stride rw fit in the data before indexing.
            if (d.Length < rw * h * 4) return;

            var sum = new double[4];
            for (int yy = 0; yy < h; yy++)
            {
                int baseIdx = yy * rw * 4;
                for (int xx = 0; xx < w; xx++)
                {
                    int pi = baseIdx + xx * 4;
                    sum[0] += Mathf.HalfToFloat(d[pi]);
                    sum[1] += Mathf.HalfToFloat(d[pi + 1]);
                    sum[2] += Mathf.HalfToFloat(d[pi + 2]);
                    sum[3] += Mathf.HalfToFloat(d[pi + 3]);
                }
            }
            for (int k = 0; k < 4; k++) _rayCountSum[first + k] += sum[k];
            // Pixels and frames are counted only by the first readback of a pair, so each frame
            // adds w*h once. For example, 1920x1080 adds 2,073,600.
            if (first == 0) { _rayCountPixels += (long)w * h; _rayCountReads++; }

            // A log is written only once both readbacks of the pair are in, at most once every two
            // seconds and no more than 400 times in all.
            if (_rayCountPending == 0 && Time.realtimeSinceStartup >= _rayCountNextLog
                && _rayCountPixels > 0 && _rayCountLogs < 400)
            {
                _rayCountNextLog = Time.realtimeSinceStartup + 2f;
                _rayCountLogs++;
                var sb = new System.Text.StringBuilder();
                double rays = 0;
                // The total covers channels 0 to 6. Channel 7 is printed separately as a subset
                // that is already included, so it is not added again.
                for (int k = 0; k < 7; k++) rays += _rayCountSum[k];
                sb.Append($"Ray counts ({_rayCountLabel}, {w}x{h}, {_rayCountReads} frames): "
                    + $"{rays / _rayCountPixels:F2} rays per trace pixel =");
                for (int k = 0; k < 7; k++) sb.Append($" {RayCountKinds[k]} {_rayCountSum[k] / _rayCountPixels:F3}");
                sb.Append($"; {RayCountKinds[7]} {_rayCountSum[7] / _rayCountPixels:F3} (included above)");
                Logger.LogInfo(sb.ToString());
                // Clearing after each log makes every line an average over the frames read since
                // the previous line.
                Array.Clear(_rayCountSum, 0, _rayCountSum.Length);
                _rayCountPixels = 0; _rayCountReads = 0;
            }
        }

        // ---- Remodulation -------------------------------------------------------------------------

        bool RemodFor(bool full, bool rr, bool taau) =>
            full && !rr && !_rrWarming && taau && _ptSettings.remodulate
                && _rrShader != null && _rrUpsampleShader != null && EnsureRemodKernels();

        /// <summary>
        /// Kernel lookups are cached per bound _rrShader. On a cache hit the result depends only on
        /// whether RemodFinish exists. A shader change, or a missing Demod kernel, leads to a fresh
        /// lookup.
        /// </summary>
        bool EnsureRemodKernels()
        {
            if (_remodShaderBound == _rrShader && _kRemodDemod >= 0) return _kRemodFinish >= 0;
            _remodShaderBound = _rrShader;
            _kRemodDemod  = _rrShader.HasKernel("Demod")       ? _rrShader.FindKernel("Demod")       : -1;
            _kRemodFinish = _rrShader.HasKernel("RemodFinish") ? _rrShader.FindKernel("RemodFinish") : -1;
            // The two upsamplers are rebuilt on every fresh lookup. When either kernel is missing,
            // both stay null and the method returns false, so RemodFor turns remodulation off.
            _remodUpX?.Dispose();
            _remodUpD?.Dispose();
            _remodUpX = _remodUpD = null;
            if (_kRemodDemod < 0 || _kRemodFinish < 0) return false;

            // The channels are lighting, not color: no clamp.
            _remodUpX = new TemporalUpsampler(_rrUpsampleShader) { Unclamped = true,
                Settings = new UpsamplerSettings() };
            // The demodulation upsampler differs from the lighting one only by its ExactReplace
            // value. Its other settings are set each frame in RemodUpsample.
            _remodUpD = new TemporalUpsampler(_rrUpsampleShader) { Unclamped = true,
                ExactReplace = 0.08f, Settings = new UpsamplerSettings() };
            return true;
        }

        // The exact grid: only scales of (almost exactly) 1/3 and 1/5 qualify; 0 otherwise.
        int RemodGrid(float scale)
        {
            // The exact grid is returned only when remodExactGrid is on. Otherwise the result is
            // 0, which RemodUpsample treats as the linear mapping.
            if (!_ptSettings.remodExactGrid) return 0;
            // The floor of 0.05 avoids a division by zero and caps inv at 20.
            float inv = 1f / Mathf.Max(0.05f, scale);
            int g = Mathf.RoundToInt(inv);
            // Some traced examples: scale 0.3333 gives inv 3.0003, so g is 3 and the result is 3.
            // Scale 0.34 gives inv 2.94, off by 0.06, so the result is 0. Scale 0.5 gives g = 2,
            // which is rejected.
            return (g == 3 || g == 5) && Mathf.Abs(inv - g) < 0.02f ? g : 0;
        }

        // Demodulates the G-buffer at trace resolution and hands the demodulation and the lighting
        // target to the denoiser.
        void RemodPrepare(int w, int h, Matrix4x4 invViewProj)
        {
            // Both targets are half-float RGBA at trace resolution. _remodX receives the denoised
            // lighting that RemodUpsample later reads.
            EnsureGBuffer(ref _remodDemod, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Remod Demod");
            EnsureGBuffer(ref _remodX, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Remod Lighting");

            var cs = _rrShader; int k = _kRemodDemod;
            _cmd.SetComputeVectorParam(cs, "_Dim", new Vector4(w, h, 1f / w, 1f / h));
            _cmd.SetComputeVectorParam(cs, "_CamPos", _camera.transform.position);
            _cmd.SetComputeMatrixParam(cs, "_InvViewProj", invViewProj);
            _cmd.SetComputeVectorParam(cs, "_ReflParams", _reflSettings.ShaderParams);
            _cmd.SetComputeTextureParam(cs, k, "_Albedo", _gAlbedo);
            _cmd.SetComputeTextureParam(cs, k, "_Emission", _gEmission);
            _cmd.SetComputeTextureParam(cs, k, "_Specular", _gSpecular);
            _cmd.SetComputeTextureParam(cs, k, "_NormalDepth", _gNormalDepth);
            _cmd.SetComputeTextureParam(cs, k, "_Surface", _gSurface);
            _cmd.SetComputeTextureParam(cs, k, "_DemodOut", _remodDemod);
            // The kernel runs in 8x8 groups, rounded up so edge pixels are covered. For example, w
            // = 641 gives 81 groups.
            _cmd.DispatchCompute(cs, k, Mathf.CeilToInt(w / 8f), Mathf.CeilToInt(h / 8f), 1);

            // _denoiser is used here without a null check, so it must already exist whenever
            // remodulation is active.
            _denoiser.RemodDemod = _remodDemod;
            _denoiser.RemodTarget = _remodX;

            // The configuration is logged only on the first call.
            if (!_remodLogged)
            {
                _remodLogged = true;
                Logger.LogInfo(
                    $"Path tracing: UltraRT denoiser with remodulation at {w}x{h} (exact grid {_remodGridNow})");
            }
        }

        // Upsamples the demodulation and the denoised lighting from trace resolution (guard region
        // excluded) to the output size, then remodulates them there into the final texture.
        RenderTexture RemodUpsample(Vector2Int guardPx, bool reset)
        {
            // The output size comes from _depthCopy. The trace size comes from _remodX, which
            // still includes the guard border on each side.
            var traceRT = _depthCopy;
            int outW = traceRT.width, outH = traceRT.height;
            int tw = _remodX.width, th = _remodX.height;

            // The exact grid maps N output pixels onto each traced pixel, centered on the guarded
            // area; other scales map the guarded area linearly onto the output.
            int N = _remodGridNow;
            Vector4? traceMap = null;
            // N is 3 or 5 when the exact grid is active, and 0 otherwise.
            if (N > 2)
            {
                int lw = tw - 2 * guardPx.x, lh = th - 2 * guardPx.y;        // lower-res guarded area
                // The division happens on integers before the Vector2 is built. For example, tw =
                // 660 with guard 10 gives lw = 640 and 640*3 = 1920. With outW = 1900 the
                // difference 20 halves to b.x = 10, and the map offset becomes 10 + 10/3.
                var b = new Vector2((lw * N - outW) / 2, (lh * N - outH) / 2);
                traceMap = new Vector4(1f / N, 1f / N,
                    guardPx.x + b.x / N, guardPx.y + b.y / N);
            }

            // Two upsamples: the demodulation sharp with a tight weight cap, the lighting with the
            // configured sharpness and weight cap.
            var pt = _ptSettings;
            // The demodulation is upsampled with a fixed sharpness of 30, a weight cap of 4 and a
            // tiny spatial weight.
            var upD = _remodUpD.Settings;
            upD.sharpness = 30f; upD.maxWeight = 4f; upD.spatialWeight = 0.001f;
            var upX = _remodUpX.Settings;
            // The configured lighting sharpness and weight cap are floored at 0.05 and 0.5, so a
            // zero setting still gives a usable filter.
            upX.sharpness = Mathf.Max(0.05f, pt.remodSharpness);
            upX.maxWeight = Mathf.Max(0.5f, pt.remodMaxWeight);
            // Both upsamplers share the same guides, guard, jitter, reset flag and mapping.
            // traceMap is null outside the exact grid.
            _remodUpD.Execute(_cmd, _camera, _remodDemod, _gNormalDepth, _gInstanceId, traceRT, guardPx,
                _guardScale, _jitter, reset, traceMap);
            _remodUpX.Execute(_cmd, _camera, _remodX, _gNormalDepth, _gInstanceId, traceRT, guardPx,
                _guardScale, _jitter, reset, traceMap);

            // The final target is reallocated only when the output size changes. It has random
            // write enabled for the compute kernel and uses point filtering.
            if (_remodFinal == null || _remodFinal.width != outW || _remodFinal.height != outH)
            {
                if (_remodFinal != null) _remodFinal.Release();
                _remodFinal = new RenderTexture(outW, outH, 0, RenderTextureFormat.ARGBHalf,
                    RenderTextureReadWrite.Linear) { enableRandomWrite = true,
                    filterMode = FilterMode.Point, name = "UltraRT Remod Final" };
                _remodFinal.Create();
            }

            var cs = _rrShader; int k = _kRemodFinish;
            // Without the exact grid, the guarded area maps linearly onto the output. For example,
            // tw = 980 with guard 10 and outW = 1920 gives a scale of 960/1920 = 0.5 and an offset
            // of 10.
            Vector4 map = traceMap ?? new Vector4((float)(tw - 2 * guardPx.x) / outW,
                                                      (float)(th - 2 * guardPx.y) / outH,
                                                      guardPx.x, guardPx.y);
            _cmd.SetComputeVectorParam(cs, "_Dim", new Vector4(tw, th, 1f / tw, 1f / th));
            _cmd.SetComputeVectorParam(cs, "_OutDim", new Vector4(outW, outH, 1f / outW, 1f / outH));
            _cmd.SetComputeVectorParam(cs, "_TraceMap", map);
            _cmd.SetComputeVectorParam(cs, "_Jitter", new Vector4(_jitter.x, _jitter.y, 0, 0));
            _cmd.SetComputeTextureParam(cs, k, "_RemodX", _remodUpX.Output);
            _cmd.SetComputeTextureParam(cs, k, "_DemodHi", _remodUpD.Output);
            // RemodFinish reads both upsampled textures plus the demodulation at trace resolution,
            // and writes the recombined result into _remodFinal.
            _cmd.SetComputeTextureParam(cs, k, "_DemodTex", _remodDemod);
            _cmd.SetComputeTextureParam(cs, k, "_Final", _remodFinal);
            _cmd.DispatchCompute(cs, k, Mathf.CeilToInt(outW / 8f), Mathf.CeilToInt(outH / 8f), 1);

            // The same texture is returned on each call and is overwritten by the next one.
            return _remodFinal;
        }

        // ============================================================ Volumetrics

        /// <summary>Beams uploaded in the last beam buffer (diagnostic).</summary>
        public int VolBeamCount { get; private set; }

        // ---- Light shafts --------------------------------------------------------------------

        void ParseShaftArgs()
        {
            // The flag is set first, so the options are read at most once per plugin instance.
            _shaftArgsParsed = true;
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Next consumes the following argument by advancing i, so a value is never re-read
                // as a switch. It returns null when there is no following argument.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                // Switch names match case-insensitively. Unknown arguments are ignored.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-shafts":
                        // Any value other than "off", including a missing one, turns the cones on.
                        _shaftSettings.enabled = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "-ultrart-shaft-strength":
                        // Parsing uses the invariant culture, so the decimal point is always '.'.
                        // An unparsable value leaves the strength unchanged.
                        if (float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float ss))
                            _shaftSettings.strength = ss;
                        break;
                    case "-ultrart-shaft-keepfakes":
                        _shaftSettings.keepFakes = true;
                        break;
                    case "-ultrart-beams":
                        // The beam channel follows the same rule as the cones: it is off only for
                        // "off".
                        _shaftSettings.beams = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase);
                        break;
                    case "-ultrart-window-beams":
                        // Window beams work the other way round: only "on" enables them, so a
                        // missing value disables them.
                        _shaftSettings.windowBeams = string.Equals(Next(), "on", StringComparison.OrdinalIgnoreCase);
                        break;
                }
            }
            Logger.LogInfo($"Lamp cones: {(_shaftSettings.enabled ? "on" : "off")}, strength {_shaftSettings.strength}"
                + $"{(_shaftSettings.keepFakes ? ", fakes kept" : "")}, beam channel {(_shaftSettings.beams ? "on" : "off")}");
        }

        void UpdateShaftFakes()
        {
            if (_lightShafts == null) return;
            // The scene counts as active only if VolumetricsConeBuffer ran within the last two
            // frames and the view is enabled.
            bool inScene = Time.frameCount - _shaftsFrame <= 2 && _viewEnabled;
            // A failure here is logged as a warning instead of stopping the frame.
            try { _lightShafts.UpdateFakes(inScene); }
            catch (Exception e) { Logger.LogWarning("Lamp cones: " + e.Message); }
        }

        /// <summary>
        /// The per-beam buffer: the nearest live beam hulls within 300 units (up to the configured
        /// cap) with their color, bounds, source, axis, fades, clip planes and face gradients.
        /// Always returns the buffer; <paramref name="count"/> is the number of beams uploaded.
        /// </summary>
        ComputeBuffer VolumetricsBeamBuffer(out int count)
        {
            // The buffer is created once at full capacity, with 16 bytes for each float4.
            if (_volBeamBuffer == null)
                _volBeamBuffer = new ComputeBuffer(MaxBeamHulls * BeamFloat4, 16)
                    { name = "UltraRT Volumetrics Beams" };
            count = 0;
            _beamPick.Clear();
            _beamDrawn.Clear();
            // Every one of these conditions must hold. Otherwise the count stays 0, and only the
            // minimal upload below happens.
            if (_shaftSettings.enabled && _shaftSettings.beams && _lightShafts != null && _camera != null)
            {
                Vector3 camPos = _camera.transform.position;
                foreach (var c in _lightShafts.Cones)
                {
                    // Only parented cones contribute hulls here. Free hulls are added below when
                    // window beams are on.
                    if (!c.Parented) continue;
                    foreach (var h in c.Hulls)
                    {
                        if (!h.Live(_lightShafts.HiddenByBeams(h.Renderer))) continue;
                        Vector3 wc = h.Local ? h.Space.TransformPoint(h.Center) : h.Center;
                        // The distance is measured to the surface of the hull's bounding sphere,
                        // with local radii scaled by the largest axis scale. It is 0 inside the
                        // sphere. For example, a center 310 units away with radius 20 gives 290,
                        // which passes the 300 limit.
                        float wr = h.Local ? h.Radius * MaxScale(h.Space.lossyScale) : h.Radius;
                        float d = Mathf.Max(0f, Vector3.Distance(camPos, wc) - wr);
                        if (d > 300f) continue;
                        _beamPick.Add((d, h));
                    }
                }
                if (_shaftSettings.windowBeams)
                {
                    foreach (var h in _lightShafts.FreeHulls)
                    {
                        if (!h.Live(_lightShafts.HiddenByBeams(h.Renderer))) continue;
                        Vector3 wc = h.Local ? h.Space.TransformPoint(h.Center) : h.Center;
                        float wr = h.Local ? h.Radius * MaxScale(h.Space.lossyScale) : h.Radius;
                        float d = Mathf.Max(0f, Vector3.Distance(camPos, wc) - wr);
                        if (d > 300f) continue;
                        _beamPick.Add((d, h));
                    }
                }
                // Sorting nearest first means the cap keeps the closest beams.
                _beamPick.Sort((a, b) => a.d.CompareTo(b.d));
                // The configured cap is clamped to the buffer's capacity.
                int cap = Mathf.Clamp(_shaftSettings.maxBeamHulls, 0, MaxBeamHulls);
                float beamStrength = Mathf.Max(0f, _shaftSettings.beamStrength);
                foreach (var pick in _beamPick)
                {
                    var h = pick.h;
                    if (count >= cap) break;
                    // Local hulls use their own space. For the rest, both matrices are identity,
                    // so their data is already in world space.
                    var space = h.Local ? h.Space
                        : h.Light != null ? h.Light.transform : null;
                    Matrix4x4 l2w = h.Local ? space.localToWorldMatrix : Matrix4x4.identity;
                    Matrix4x4 w2l = h.Local ? space.worldToLocalMatrix : Matrix4x4.identity;
                    Vector3 wc = l2w.MultiplyPoint3x4(h.Center);
                    float wmax = h.Local ? h.Radius * MaxScale(space.lossyScale) : h.Radius;
                    Vector3 axis; Vector3 src; float far = h.Start;
                    if (h.Free)
                    {
                        axis = l2w.MultiplyVector(h.FreeAxis).normalized;
                        src = l2w.MultiplyPoint3x4(h.Source);
                        // A free hull's far distance is the projection of its source end onto the
                        // axis, floored at 0.35. An end 2 units along the axis gives 2, and an end
                        // behind the source gives 0.35.
                        far = Mathf.Max(Vector3.Dot(l2w.MultiplyPoint3x4(h.SourceEnd) - src, axis), 0.35f);
                    }
                    else
                    {
                        // A cone hull starts from the light's forward direction. It takes the
                        // cone's world axis when the light has a registered cone.
                        axis = h.Light.transform.forward;
                        if (_lightShafts.TryGet(h.Light, out var cone)) axis = cone.WorldAxis;
                        src = h.Light.transform.position;
                    }
                    // Each beam takes 21 float4s: five header records, eight clip planes from slot
                    // 5, and eight face gradients from 13.
                    int o = count * BeamFloat4;
                    // beamFaces 1 or 2 forces that face mode. Any other value takes bit flags from
                    // the hull: entry adds 1, exit adds 2. Fog then adds 4, so entry plus exit
                    // plus fog gives 7.
                    float faces = _shaftSettings.beamFaces == 1 ? 1f
                        : _shaftSettings.beamFaces == 2 ? 2f
                        : (h.Entry ? 1f : 0f) + (h.Exit ? 2f : 0f);
                    _volBeams[o + 0] = new Vector4(h.Add.r * beamStrength, h.Add.g * beamStrength,
                        h.Add.b * beamStrength, faces + (h.Fog ? 4f : 0f));
                    _volBeams[o + 1] = new Vector4(wc.x, wc.y, wc.z, wmax);
                    _volBeams[o + 2] = new Vector4(src.x, src.y, src.z, h.FadeNear);
                    _volBeams[o + 3] = new Vector4(axis.x, axis.y, axis.z, far);
                    _volBeams[o + 4] = new Vector4(h.FadeFar, 0, 0, 0);
                    var eye = (Vector3)w2l.GetColumn(3);   // the world origin in local space
                    for (int k = 0; k < 8; k++)
                    {
                        // Unused plane slots get a zero normal with w = -1, and their gradients
                        // are zeroed.
                        if (k >= h.Planes.Length)
                        {
                            _volBeams[o + 5 + k] = new Vector4(0, 0, 0, -1f);
                            _volBeams[o + 13 + k] = Vector4.zero;
                            continue;
                        }
                        // The local-space plane becomes a world plane: normal transformed by the
                        // inverse transpose, the on-plane point by the local-to-world matrix.
                        var P = h.Planes[k];
                        var n = new Vector3(P.x, P.y, P.z);
                        // The normal is renormalized after the inverse-transpose transform, so the
                        // stored w is a true world distance along a unit normal.
                        var wn = w2l.transpose.MultiplyVector(n).normalized;
                        var wq = l2w.MultiplyPoint3x4(n * P.w);
                        _volBeams[o + 5 + k] = new Vector4(
                            wn.x, wn.y, wn.z, Vector3.Dot(wn, wq));
                        // The face gradient takes the same transform; its offset absorbs the origin term.
                        var dg = h.FaceGrad[k];
                        var g = new Vector3(dg.x, dg.y, dg.z);
                        // The gradient is deliberately not normalized, since its length is its
                        // rate. For local point p = A x + eye, g·p + w equals (A^T g)·x + g·eye +
                        // w, which gives the stored offset.
                        var wg = w2l.transpose.MultiplyVector(g);
                        _volBeams[o + 13 + k] = new Vector4(wg.x, wg.y, wg.z,
                            dg.w + Vector3.Dot(g, eye));
                    }
                    // Stamping the frame and recording the hull lets DrawBeamMeshes draw exactly
                    // the beams uploaded here.
                    h.LastDrawn = Time.frameCount;
                    _beamDrawn.Add(h);
                    count++;
                }
            }
            VolBeamCount = count;
            // At least one beam's worth of float4s is uploaded even when the count is 0, so the
            // upload size is never zero.
            _cmd.SetBufferData(_volBeamBuffer, _volBeams, 0, 0, Math.Max(1, count) * BeamFloat4);
            return _volBeamBuffer;
        }

        /// <summary>
        /// Draws the meshes of the beams uploaded this frame into the given command buffer, each
        /// material with its forward pass and the renderer's own property block.
        /// </summary>
        void DrawBeamMeshes(CommandBuffer cmd)
        {
            // One property block is reused and cleared for each renderer, so no values leak from
            // one beam mesh to the next.
            if (_beamMpb == null) _beamMpb = new MaterialPropertyBlock();
            foreach (var h in _beamDrawn)
            {
                // Only mesh renderers with a shared mesh are drawn; any other hull is skipped.
                var mr = h.Renderer as MeshRenderer;
                var mf = mr != null ? mr.GetComponent<MeshFilter>() : null;
                var mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) continue;
                var mats = mr.sharedMaterials;
                _beamMpb.Clear();
                // The renderer's own property block is copied so that the draw sees the same
                // per-renderer values.
                if (mr.HasPropertyBlock()) mr.GetPropertyBlock(_beamMpb);
                // Statically batched renderers draw their submesh range of the combined mesh with
                // the batch root's transform.
                int first = 0;
                Matrix4x4 ltw;
                // For a statically batched renderer, the shared mesh is the combined mesh. The
                // draw therefore starts at the renderer's submesh index and uses the root's matrix
                // found through StaticBatchRootOf, or identity when there is no root.
                if (mr.isPartOfStaticBatch)
                {
                    first = mr.subMeshStartIndex;
                    var root = StaticBatchRootOf(mr);
                    ltw = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
                }
                else ltw = mr.localToWorldMatrix;
                // The loop stops at whichever runs out first, materials or submeshes past the
                // start index. Null materials are skipped.
                for (int s = 0; s < mats.Length && first + s < mesh.subMeshCount; s++)
                {
                    var mat = mats[s];
                    if (mat == null) continue;
                    cmd.DrawMesh(mesh, ltw, mat, first + s, ForwardPass(mat.shader), _beamMpb);
                }
            }
        }

        /// <summary>
        /// The root is read through the reflected StaticBatchRootProp. The result is null when that
        /// property is null or returns no Transform.
        /// </summary>
        static Transform StaticBatchRootOf(Renderer r) =>
            StaticBatchRootProp?.GetValue(r) as Transform;

        /// <summary>
        /// The pass is cached per shader: the first pass whose LightMode is ForwardBase or Always,
        /// otherwise pass 0. Each shader is logged once. A null shader returns 0 and is not cached.
        /// </summary>
        int ForwardPass(Shader sh)
        {
            if (sh == null) return 0;
            if (_beamPass.TryGetValue(sh, out int p)) return p;
            p = 0;
            var key = new ShaderTagId("LightMode");
            for (int i = 0; i < sh.passCount; i++)
            {
                string v = sh.FindPassTagValue(i, key).name;
                if (v == "ForwardBase" || v == "Always") { p = i; break; }
            }
            _beamPass[sh] = p;
            Logger.LogInfo($"Light shafts: beam meshes drawn with pass {p} of '{sh.name}' "
                + $"({sh.passCount} passes, LightMode '{sh.FindPassTagValue(p, key).name}')");
            return p;
        }

        /// <summary>
        /// Absolute values make mirrored axes count by their magnitude. For example, (1, -3, 2)
        /// gives 3, enough to cover the hull's scaled radius.
        /// </summary>
        static float MaxScale(Vector3 s) => Mathf.Max(Mathf.Abs(s.x), Mathf.Max(Mathf.Abs(s.y), Mathf.Abs(s.z)));

        /// <summary>
        /// The per-frame cone lane: every packed light gets a (axis, cos half-angle) cone record and a
        /// (medium gain, sharpness, 0, 0) gain record. Lights without an in-place cone keep the empty
        /// cone (w = -1) and their plain medium gain; cone gains are scaled by the shaft strength and
        /// divided by the haze distance attenuation 1 / (1 + (dist / range)^3).
        /// </summary>
        ComputeBuffer VolumetricsConeBuffer()
        {
            // The first call parses the options and creates LightShafts. VolumetricsBeamBuffer
            // finds no beams until that has happened.
            if (!_shaftArgsParsed) ParseShaftArgs();
            if (_lightShafts == null) _lightShafts = new LightShafts(Logger) { Settings = _shaftSettings };
            // The cone buffer is sized to the whole _volCone array, which holds two float4s per
            // light slot.
            if (_volConeBuffer == null)
                _volConeBuffer = new ComputeBuffer(_volCone.Length, 16) { name = "UltraRT Volumetrics Cones" };

            // Build the cones for the current scene and, when it changed, register the housings.
            if (_shaftSettings.enabled && _proxies != null)
            {
                try
                {
                    // Housings are registered only when the cone set's version or the proxy scene
                    // changes, so no housing is added twice for the same build.
                    _lightShafts.EnsureBuilt(_proxies, _proxies.Lights);
                    if (_lightShafts.Version != _housingVersion || _housingScene != _proxies)
                    {
                        _housingVersion = _lightShafts.Version;
                        _housingScene = _proxies;
                        if (_shaftSettings.housings)
                            foreach (var c in _lightShafts.Cones)
                                if (c.Parented && c.Light != null) _proxies.AddHousing(c.Light, c.Fakes);
                    }
                }
                catch (Exception e) { Logger.LogWarning("Lamp cones: build failed: " + e.Message); }
            }
            // This stamp is what UpdateShaftFakes checks to decide whether the scene is active.
            _shaftsFrame = Time.frameCount;

            float range = Mathf.Max(0f, _volSettings.hazeRange);
            // Only the first MaxLights packed lights get records.
            int pack = Math.Min(_lightCount, MaxLights);
            for (int li = 0; li < pack; li++)
            {
                // The defaults are written first, so every light skipped below keeps the empty
                // cone and its plain medium gain.
                _volCone[li * 2 + 0] = new Vector4(0f, 0f, 0f, -1f);
                _volCone[li * 2 + 1] = new Vector4(_lightMedium[li], 0f, 0f, 0f);
                var light = _packedLights[li];
                // The cast test catches a true null reference, and the Unity comparison catches a
                // destroyed light.
                if (!_shaftSettings.enabled || (object)light == null || light == null) continue;
                if (!_lightShafts.TryGet(light, out var cone) || !cone.InPlace) continue;
                // Parented cones with beam hulls are drawn by the beam lane instead.
                if (cone.Parented && _shaftSettings.beams && cone.Hulls.Count > 0) continue;
                // The distance is the w component of the light's first float4 in _lightData, where
                // each light takes four.
                float dist = _lightData[li * 4 + 0].w;
                float attenuation = 1f;
                // A range of 0 turns attenuation off. Otherwise, for example, dist 20 with range
                // 10 gives q = 2 and attenuation 1/9, so the gain is multiplied by 9.
                if (range > 0f)
                {
                    float q = dist / range;
                    attenuation = 1f / (1f + q * q * q);
                }
                var axis = cone.WorldAxis;
                _volCone[li * 2 + 0] = new Vector4(axis.x, axis.y, axis.z, cone.CosHalf);
                _volCone[li * 2 + 1] = new Vector4(_lightMedium[li] * Mathf.Max(0f, _shaftSettings.strength)
                    / Mathf.Max(attenuation, 0.001f), cone.Sharp, 0f, 0f);
            }
            // Two float4s are uploaded per packed light, and at least two when no light is packed.
            _cmd.SetBufferData(_volConeBuffer, _volCone, 0, 0, Math.Max(1, pack) * 2);
            return _volConeBuffer;
        }
    }
}
