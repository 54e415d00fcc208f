/*
 * Wires the radiance cache into the plugin's frame and adds benchmark diagnostics. ParseCacheArgs
 * and CacheHotkeys change the shared _cacheSettings, and LoadCacheShaders gives the cache its
 * update and resolve shaders. Each frame, TraceRadianceCache seeds the denoiser and queues the
 * cache trace, then sets _cacheDue; ResolveRadianceCache reads that flag, so it must run after the
 * trace in the same frame. TraceCacheDebug draws a cache debug view into the output. The remaining
 * helpers measure image noise and sharpness, write heat-map PNGs and markdown tables, log exposure
 * traces, and probe which renderers sit in front of skinned meshes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PluginConfig.API;
using PluginConfig.API.Fields;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Logs one summary line for an auto-exposure trace, where info.y is EV, info.w the target,
        /// info.z the band mean log2 and ae.w the meter. Samples before captureStart count as
        /// settling, and the rest as capture. For example, 120 samples with captureStart 200 clamps
        /// to 119 settle frames and 1 capture frame.
        /// </summary>
        void LogExposureTrace(string scenario, string spec, List<(Vector4 info, Vector4 ae)> t, int captureStart)
        {
            // Returns early on an empty trace, because the clamp below would get an upper bound of
            // -1 and t[0] would throw.
            if (t.Count == 0) { Logger.LogInfo($"Burst AE '{scenario}' {spec}: no samples"); return; }
            var start = Mathf.Clamp(captureStart, 0, t.Count - 1);
            var settle = t[0].info;
            Logger.LogInfo(
                FormattableString.Invariant($"Burst AE '{scenario}' {spec}: settle {settle.y:+0.000;-0.000} -> {t[start].info.y:+0.000;-0.000} EV ({start} frames); capture {t.Count - start} frames: ") +
                $"EV {SeriesSummary(x => x.info.y, t, 0)}; target {SeriesSummary(x => x.info.w, t, 0)}; band mean log2 {SeriesSummary(x => x.info.z, t, 0)}; meter {SeriesSummary(x => x.ae.w, t, 0)}");
        }
        /// <summary>
        /// Returns the mean absolute Laplacian of Rec.709 luma in three column bands: left [0, 15%
        /// of w), centre [30%, 70%) and right [85%, w). Columns between the bands are skipped. px
        /// is read row-major with w*h entries. For w=100, the bands hold x=1..14, 30..69 and
        /// 85..98.
        /// </summary>
        static (double left, double center, double right) Laplacian(Color32[] px, int w, int h)
        {
            // HF = |4C - N - S - E - W| on every other row.
            float L(Color32 s) => 0.2126f * s.r + 0.7152f * s.g + 0.0722f * s.b;
            double l = 0, c = 0, r = 0; long nl = 0, nc = 0, nr = 0;
            int x0 = (int)(w * 0.15f), x1 = (int)(w * 0.3f), x2 = (int)(w * 0.7f), x3 = (int)(w * 0.85f);
            // Starting at 1 and stopping before h-1 and w-1 keeps all four neighbours inside the
            // array. Only odd rows are sampled, which halves the work.
            for (int y = 1; y < h - 1; y += 2)
                for (int x = 1; x < w - 1; x++)
                {
                    bool inL = x < x0, inC = x >= x1 && x < x2, inR = x >= x3;
                    if (!(inL || inC || inR)) continue;
                    int i = y * w + x;
                    float v = Mathf.Abs(4f * L(px[i]) - L(px[i - 1]) - L(px[i + 1]) - L(px[i - w]) - L(px[i + w]));
                    if (inL) { l += v; nl++; }
                    else if (inC) { c += v; nc++; }
                    else { r += v; nr++; }
                }
            // Math.Max(1, n) avoids dividing by zero when a band gets no samples, for example when
            // h < 3. Such a band reports 0.
            return (l / Math.Max(1, nl), c / Math.Max(1, nc), r / Math.Max(1, nr));
        }
        /// <summary>
        /// Reduces per-pixel burst arrays into BurstStats. With no mask it fills only the all-pixel
        /// fields. With a mask it fills only the Masked fields and MaskedShare. Every array must be
        /// at least sigma.Length long.
        /// </summary>
        static void FillBurst(BurstStats st, float[] sigma, float[] sigmaB, float[] drift, float[] mean, float[] mask)
        {
            // Nearest-rank percentile on a sorted list, with the index clamped to the last
            // element. With 200 samples, q=0.95 reads index 190; with 10 samples it reads index 9.
            float P(List<float> l, double q) => l[Math.Min(l.Count - 1, (int)(l.Count * q))];
            var all = new List<float>(sigma.Length); var allB = new List<float>(sigma.Length);
            double ss = 0, ssB = 0, sd = 0, sm = 0;
            for (int i = 0; i < sigma.Length; i++)
            {
                // Pixels with a mask value above 1 are left out; values of 1 or below are kept.
                if (mask != null && mask[i] > 1f) continue;
                all.Add(sigma[i]); allB.Add(sigmaB[i]); ss += sigma[i]; ssB += sigmaB[i]; sd += drift[i]; sm += mean[i];
            }
            // If every pixel is masked out, st is left unchanged rather than divided by zero.
            if (all.Count == 0) return;
            // Both lists must be sorted before P can index them as percentiles.
            all.Sort(); allB.Sort();
            if (mask == null)
            {
                st.Sigma = (float)(ss / all.Count); st.SigmaP95 = P(all, 0.95);
                st.SigmaBlock = (float)(ssB / all.Count); st.SigmaBlockP95 = P(allB, 0.95);
                st.Drift = (float)(sd / all.Count); st.MeanLuma = (float)(sm / all.Count);
                return;
            }
            // Fraction of pixels kept; for example, 3000 kept out of 4000 gives 0.75.
            st.MaskedShare = (float)all.Count / sigma.Length;
            st.SigmaMasked = (float)(ss / all.Count); st.SigmaP95Masked = P(all, 0.95);
            st.SigmaBlockMasked = (float)(ssB / all.Count); st.SigmaBlockP95Masked = P(allB, 0.95);
            st.DriftMasked = (float)(sd / all.Count); st.MeanLumaMasked = (float)(sm / all.Count);
        }
        /// <summary>
        /// Writes v as a colour-ramp PNG. Each value is scaled by scale/255 into t in [0,1]. t=0
        /// gives half blue, t=0.5 gives (0.5, 1, 0.5) and t=1 gives half red. v must hold w*h
        /// entries. The temporary texture is destroyed after encoding.
        /// </summary>
        static void SaveHeat(string path, float[] v, int w, int h, float scale)
        {
            var px = new Color32[w * h];
            for (int i = 0; i < px.Length; i++)
            {
                float t = Mathf.Clamp01(v[i] * scale / 255f);
                px[i] = new Color32(
                    (byte)(255 * Mathf.Clamp01(1.5f - Mathf.Abs(4f * t - 3f))),
                    (byte)(255 * Mathf.Clamp01(1.5f - Mathf.Abs(4f * t - 2f))),
                    (byte)(255 * Mathf.Clamp01(1.5f - Mathf.Abs(4f * t - 1f))), 255);
                // Values of zero or below become pure black, so they stand apart from small
                // positive values, which map to dark blue.
                if (v[i] <= 0) px[i] = new Color32(0, 0, 0, 255);
            }
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false); tex.SetPixels32(px); tex.Apply();
            File.WriteAllBytes(path, tex.EncodeToPNG());
            UnityEngine.Object.Destroy(tex);
        }

        /// <summary>
        /// Appends a markdown table with one row per burst of each scenario. It appends nothing
        /// when no scenario has bursts. The region column pairs RegionSigma[i] with RegionBlock[i],
        /// so RegionBlock must be at least as long as RegionSigma.
        /// </summary>
        static void SummarizeBursts(System.Text.StringBuilder sb, SuiteResult r)
        {
            if (!r.Scenarios.Any(s => s.Bursts.Count > 0)) return;
            sb.AppendLine();
            sb.AppendLine("Temporal noise bursts (screen luma 0-255; sigma = per-pixel std-dev over the burst, block = std-dev of N-frame means, drift = |first half mean - second half mean|; masked = pixels the game itself keeps still in 'off'):");
            sb.AppendLine();
            sb.AppendLine("| Scenario | Mode | Frames | sigma | sigma p95 | block sigma | block p95 | drift | sigma (all px) | block (all px) | mean luma | HF left/centre/right | regions sigma/block (unmasked) |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var s in r.Scenarios)
                foreach (var b in s.Bursts)
                    sb.AppendLine($"| {s.Name} | {b.Mode} | {b.Frames}/{b.Block} | {b.SigmaMasked:F2} | {b.SigmaP95Masked:F2} | {b.SigmaBlockMasked:F2} | " +
                        $"{b.SigmaBlockP95Masked:F2} | {b.DriftMasked:F2} | {b.Sigma:F2} | {b.SigmaBlock:F2} | {b.MeanLumaMasked:F1} | {b.HfLeft:F2}/{b.HfCenter:F2}/{b.HfRight:F2} | " +
                        string.Join(", ", b.RegionSigma.Select((v, i) => $"{v:F2}/{b.RegionBlock[i]:F2}")) + " |");
        }

        /// <summary>
        /// Scans the process command line and overrides fields of _cacheSettings. Options that take
        /// a value consume the next argument through Next, which advances i, so the value is never
        /// re-read as a switch. A missing or unparsable value keeps the current setting;
        /// "-ultrart-cache-cell abc" leaves cellSize unchanged and skips "abc". Floats parse with
        /// the invariant culture, while ints use int.TryParse's default culture.
        /// </summary>
        void ParseCacheArgs()
        {
            var args = Environment.GetCommandLineArgs();
            int i = 0;
            // At the end of args, Next returns null without advancing; TryParse then fails and the
            // fallback is used.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            int I(int fallback) => int.TryParse(Next(), out var v) ? v : fallback;

            for (; i < args.Length; i++)
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-nocache": _cacheSettings.enabled = false; break;
                    case "-ultrart-cache-cell": _cacheSettings.cellSize = F(_cacheSettings.cellSize); break;
                    case "-ultrart-cache-lod": _cacheSettings.lodDistance = F(_cacheSettings.lodDistance); break;
                    case "-ultrart-cache-stride": _cacheSettings.updateStride = I(_cacheSettings.updateStride); break;
                    case "-ultrart-cache-history": _cacheSettings.historyFrames = F(_cacheSettings.historyFrames); break;
                    case "-ultrart-cache-feedback": _cacheSettings.feedback = F(_cacheSettings.feedback); break;
                    case "-ultrart-cache-size": _cacheSettings.capacityLog2 = I(_cacheSettings.capacityLog2); break;
                    case "-ultrart-cache-debug":
                        // The debug view value is clamped to 1..5, and a missing or bad value
                        // gives 1.
                        _cacheSettings.debugView = (RadianceCacheDebug)Mathf.Clamp(I(1), 1, 5); break;
                    case "-ultrart-cache-mode":
                        // Any word other than "off" or "primary", including a missing value,
                        // selects Bounce.
                        switch ((Next() ?? "").ToLowerInvariant())
                        {
                            case "off":     _cacheSettings.mode = RadianceCacheMode.Off; break;
                            case "primary": _cacheSettings.mode = RadianceCacheMode.Primary; break;
                            default:        _cacheSettings.mode = RadianceCacheMode.Bounce; break;
                        }
                        break;
                }
        }

        /// <summary>
        /// Looks up each shader by exact name among all assets of that type in the bundle. When one
        /// is missing, it logs a warning and still passes the null to SetShaders.
        /// </summary>
        void LoadCacheShaders(AssetBundle bundle)
        {
            RayTracingShader Ray(string name) => bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == name);
            ComputeShader Compute(string name) => bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == name);
            var cacheUpdate = Ray("CacheUpdate");
            var cacheResolve = Compute("CacheResolve");
            if (cacheUpdate == null || cacheResolve == null)
                Logger.LogWarning($"Radiance cache shaders missing (CacheUpdate={(cacheUpdate ? "ok" : "MISSING")} CacheResolve={(cacheResolve ? "ok" : "MISSING")}): cache off");
            // ??= creates the cache only on the first call; later calls keep the same instance and
            // only replace its shaders.
            _radianceCache ??= new RadianceCache { Settings = _cacheSettings };
            _radianceCache.SetShaders(cacheUpdate, cacheResolve);
        }

        /// <summary>
        /// Points the denoiser at the cache's Total channel and sets an ambient offset of ambient *
        /// w * (_primaryAmbient + 0.5). Without relighting, w is 2. With relighting, w is 2 * (1 -
        /// clamp01(RelightParams.w)). Example: RelightParams.w 0.25 gives w = 1.5; ambient 0.2 and
        /// _primaryAmbient 0.5 then give 0.2 * 1.5 * 1.0 = 0.3 per channel. CacheSource is assigned
        /// even when _radianceCache is null.
        /// </summary>
        void ConfigureDenoiserCacheSeed(Color ambient)
        {
            if (_denoiser == null) return;
            float w = 2f * (_relightActive ? 1f - Mathf.Clamp01(RelightParams.w) : 1f);
            var amb = new Vector3(ambient.r, ambient.g, ambient.b) * w;
            _denoiser.CacheSource = _radianceCache;
            _denoiser.CacheChannel = DenoiserCacheChannel.Total;
            _denoiser.CacheOffset = amb * (_primaryAmbient + 0.5f);
        }

        void CacheHotkeys()
        {
            // F3: Off -> Primary -> Bounce; ctrl+F3 = debug view
            if (!DevKey(Input.GetKeyDown(KeyCode.F3), "F3")) return;
            // Past the DevKey gate, a key press still needs an existing cache before anything
            // changes.
            if (!Input.GetKeyDown(KeyCode.F3) || _radianceCache == null) return;
            var s = _cacheSettings;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl))
            {
                // (v % 5) + 1 steps the debug view forward and wraps 5 back to 1.
                s.debugView = (RadianceCacheDebug)(((int)s.debugView % 5) + 1);
                Logger.LogInfo($"Radiance cache debug view: {s.debugView}");
            }
            else
            {
                // Enables the cache and cycles the mode Off -> Primary -> Bounce -> Off. It also
                // resets the denoiser on each mode change.
                s.enabled = true;
                s.mode = s.mode == RadianceCacheMode.Bounce ? RadianceCacheMode.Off
                    : s.mode == RadianceCacheMode.Primary ? RadianceCacheMode.Bounce : RadianceCacheMode.Primary;
                _denoiser?.Reset();
                Logger.LogInfo($"Radiance cache: {s.mode}");
            }
        }

        /// <summary>
        /// Runs the cache step for one frame. It seeds the denoiser, tells an active cache about
        /// light or emissive set changes, asks Due whether this frame should update, and always
        /// calls Execute with that answer. _cacheDue ends up true only when an update was queued on
        /// an active cache, and ResolveRadianceCache reads it later.
        /// </summary>
        void TraceRadianceCache(RayTracingShader pathTrace, Color ambient)
        {
            ConfigureDenoiserCacheSeed(ambient);
            // The flag is cleared before the null check, so a missing cache never leaves a stale
            // true from an earlier frame.
            _cacheDue = false;
            if (_radianceCache == null) return;
            if (_radianceCache.Active && (_lightSampling.LightSetChanged || _emissive.SetChanged))
                _radianceCache.NotifyLightsChanged();
            bool update = _radianceCache.Due(_frameIndex, _auxEvery);
            _radianceCache.Execute(_cmd, pathTrace, update);
            _cacheDue = update && _radianceCache.Active;
        }

        void ResolveRadianceCache()
        {
            // Resolves only after a traced update this frame. Clearing the flag afterwards makes a
            // second call in the same frame do nothing.
            if (!_cacheDue || _radianceCache == null) return;
            // The resolve is timed in SlotCache when a GPU profiler exists.
            _gpu?.Begin(_cmd, SlotCache);
            _radianceCache.Resolve(_cmd);
            _gpu?.End(_cmd, SlotCache);
            _cacheDue = false;
        }

        /// <summary>
        /// Mode values below CacheDebugModeBase belong to other debug views and return at once. A
        /// debug view set in _cacheSettings takes precedence over one derived from the mode offset.
        /// </summary>
        void TraceCacheDebug(int mode, Matrix4x4 invViewProj)
        {
            if (mode < CacheDebugModeBase || _radianceCache == null) return;
            var view = _cacheSettings.debugView != RadianceCacheDebug.None
                ? _cacheSettings.debugView
                : (RadianceCacheDebug)(mode - CacheDebugModeBase);
            // The scene acceleration structure and relight parameters are bound to the update
            // shader only while the cache is active. DispatchDebug runs either way.
            if (_radianceCache.Active && _radianceCache.UpdateShader != null)
            {
                var shader = _radianceCache.UpdateShader;
                _cmd.SetRayTracingAccelerationStructure(shader, "_Scene", _proxies.Rtas);
                _cmd.SetRayTracingVectorParam(shader, "_Relight", RelightParams);
            }
            _radianceCache.DispatchDebug(_cmd, _output, view, invViewProj, _camera.transform.position);
        }

        /// <summary>
        /// Logs benchmark diagnostics at time t: renderers matching filter, skinned extents and the
        /// main camera's culling setup. Each non-proxy SkinnedMeshRenderer whose hierarchy path
        /// contains filter (ignoring case) gets a 4-frame ProbeWillRender hook. If it is enabled
        /// and active, the renderers whose bounds lie between the camera and it are listed. The
        /// method ends by starting the outline-mask capture.
        /// </summary>
        void CineProbe(string filter, float t, string outDir)
        {
            var mcam = PostProcessV2_Handler.Instance?.mainCam;
            Logger.LogInfo($"Benchmark: probe at {t:F2}s (frame {Time.frameCount}, traced view {_viewEnabled}), renderers matching '{filter}':");
            foreach (var line in _proxies.DescribeMatching(filter, mcam))
                Logger.LogInfo("  probe: " + line);
            _proxies.ProbeSkinnedExtents(filter, line => Logger.LogInfo("  probe: " + line));
            if (mcam != null)
                Logger.LogInfo($"  probe: main camera '{mcam.name}' useOcclusionCulling={mcam.useOcclusionCulling} cullingMask=0x{mcam.cullingMask:X} near={mcam.nearClipPlane} far={mcam.farClipPlane}");
            foreach (var sm in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
            {
                if (sm == null || SceneProxies.IsProxyObject(sm.gameObject)) continue;
                var path = GameControl.PathOf(sm.transform);
                if (path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    Logger.LogInfo($"  probe: '{path}' allowOcclusionWhenDynamic={sm.allowOcclusionWhenDynamic} enabled={sm.enabled}");
                    // An existing hook is reused rather than stacked, and its frame count is reset
                    // to 4.
                    var hook = sm.GetComponent<ProbeWillRender>() ?? sm.gameObject.AddComponent<ProbeWillRender>();
                    hook.Frames = 4; hook.Log = Logger;
                    // What's between the camera and this renderer (bounds-corner approximation)?
                    if (mcam != null && sm.enabled && sm.gameObject.activeInHierarchy)
                    {
                        var b = sm.bounds;
                        // Five sample points stand in for the bounds: the centre, the min and max
                        // corners, and two mixed corners.
                        var corners = new[] { b.center, b.min, b.max, new Vector3(b.min.x, b.max.y, b.min.z), new Vector3(b.max.x, b.min.y, b.max.z) };
                        var hits = new Dictionary<Renderer, float>();
                        foreach (var c in corners)
                        {
                            var ray = new Ray(mcam.transform.position, (c - mcam.transform.position).normalized);
                            var dist = (c - mcam.transform.position).magnitude;
                            // Every renderer is searched again for each corner, so the cost is
                            // five times the renderer count per matching mesh.
                            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
                            {
                                if (r == null || r == sm || !r.enabled || SceneProxies.IsProxyObject(r.gameObject)) continue;
                                // Renderers on layers the main camera does not draw are skipped.
                                if ((mcam.cullingMask & (1 << r.gameObject.layer)) == 0) continue;
                                // Keeps the nearest entry distance per renderer across all
                                // corners, and counts only hits closer than the sample point. It
                                // tests bounding boxes, not meshes.
                                if (r.bounds.IntersectRay(ray, out var near) && near < dist && (!hits.TryGetValue(r, out var prev) || near < prev)) hits[r] = near;
                            }
                        }
                        // Blockers are logged from nearest to farthest.
                        foreach (var h in hits.OrderBy(x => x.Value))
                        {
                            var r = h.Key;
                            Logger.LogInfo($"    in front of '{sm.name}': '{GameControl.PathOf(r.transform)}' {r.GetType().Name} L{r.gameObject.layer} d={h.Value:F1} isVisible={r.isVisible} " +
                                string.Join(" ", r.sharedMaterials.Where(m => m != null).Select(m => $"['{m.name}' {m.shader?.name} q={m.renderQueue} kw={string.Join(",", m.shaderKeywords)}]")));
                        }
                    }
                }
            }
            StartCoroutine(CineProbeMasks(t, outDir));
        }

        /// <summary>
        /// Captures reusableBufferA at the end of four consecutive frames, and stops as soon as the
        /// buffer is missing. Each capture counts mask pixels, zeroes blue, forces opaque alpha and
        /// saves a PNG. The finally block restores RenderTexture.active and destroys the texture
        /// even if a step throws.
        /// </summary>
        IEnumerator CineProbeMasks(float t, string outDir)
        {
            for (int f = 0; f < 4; f++)
            {
                // Waiting for end of frame means the buffer holds this frame's finished contents.
                yield return new WaitForEndOfFrame();
                var rt = PostProcessV2_Handler.Instance?.reusableBufferA;
                if (rt == null) yield break;
                var prev = RenderTexture.active;
                var tex = new Texture2D(rt.width, rt.height, TextureFormat.RGBA32, false);
                try
                {
                    // ReadPixels copies from RenderTexture.active, which is why the buffer is made
                    // active here.
                    RenderTexture.active = rt;
                    tex.ReadPixels(new Rect(0, 0, rt.width, rt.height), 0, 0, false);
                    var px = tex.GetPixels32();
                    int n = 0;
                    for (int i = 0; i < px.Length; i++)
                    {
                        // Since r is a byte, r >= 255 means r == 255. The sum is computed as int,
                        // so r=200 and g=100 gives 300 and is counted.
                        if (px[i].r >= 255 || px[i].r + px[i].g > 255) n++;
                        px[i].b = 0; px[i].a = 255;
                    }
                    tex.SetPixels32(px); 
                    // Including the frame count keeps the four file names distinct.
                    var name = $"probe_{t:F2}s_f{Time.frameCount}_{(_viewEnabled ? "traced" : "off")}.png";
                    File.WriteAllBytes(Path.Combine(outDir, name), tex.EncodeToPNG());
                    var m = PostProcessV2_Handler.Instance?.mainCam;
                    var cmds = m != null ? string.Join(",", m.GetCommandBuffers(CameraEvent.AfterEverything).Select(c => c.name)) : "-";
                    Logger.LogInfo($"Benchmark: probe outline mask {name}: {rt.width}x{rt.height} {rt.format}, {n} masked pixels; " +
                        $"global _OutlineTex '{Shader.GetGlobalTexture("_OutlineTex")?.name}' _OutlineTex_TexelSize {(Shader.GetGlobalVector("_OutlineTex_TexelSize")):G4}, " +
                        $"AfterEverything [{cmds}]");
                }
                finally
                {
                    RenderTexture.active = prev;
                    UnityEngine.Object.Destroy(tex);
                }
            }
        }

    }
}
