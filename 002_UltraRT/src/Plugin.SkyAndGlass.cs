using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Resources = UnityEngine.Resources;
using Random = System.Random;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // The experimental relight sky/GI arguments from the command line. CultureInfo.InvariantCulture:
        // a culture with a decimal comma would misread "0.5".
        private void ParseSkyArgs()
        {
            // A missing value, when the switch is the last argument, counts as on. Anything but
            // "0", "off" or "false" is on.
            bool On(string v) => v == null || (v != "0" && !v.Equals("off", StringComparison.OrdinalIgnoreCase)
                                               && !v.Equals("false", StringComparison.OrdinalIgnoreCase));
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Next() advances i past the value it returns, so that value is never read as a
                // switch itself.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-relight-linear": _relightLinear = On(Next()); break;
                    case "-ultrart-sky-sampling": _skySampling = On(Next()); break;
                    case "-ultrart-sun-angle": float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out _sunAngle); break;
                    case "-ultrart-sky-scale": float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out _skyScale); break;
                    case "-ultrart-relight-ref": float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out _relightRef); break;
                }
            }
            Logger.LogInfo($"Relight sky/GI: linear {_relightLinear}, sun {_sunAngle} deg, sky sampling {_skySampling}, sky scale {_skyScale}, light reference {_relightRef} of the range");
        }

        // Ctrl+F5 flips the experimental sky/GI switches and resets the denoiser and light sampling.
        private void SkyHotkeys()
        {
            if (!Input.GetKeyDown(KeyCode.F5) || !CtrlHeld()) return;
            _skyGI = !_skyGI;
            _denoiser?.Reset();
            _lightSampling?.Reset();
            Logger.LogInfo("Relight sky/GI (linear transport, sky sampling, sun disk): " + (_skyGI ? "on" : "off"));
            Toast("Relight sky/GI " + (_skyGI ? "on" : "off") + " (Ctrl+F5)");
        }

        /// <summary>Linear transport: on only with relighting, the sky/GI switch and the linear flag.</summary>
        private bool LinearActive => _relightActive && _skyGI && _relightLinear;

        /// <summary>
        /// x is the linear flag, y the sun angle in radians (for example, 0.5 deg gives 0.00873), z
        /// the sky sampling flag and w the sky scale. When off, the scale is 1 and everything else
        /// is 0.
        /// </summary>
        private Vector4 SkyLightParams => (_relightActive && _skyGI)
            ? new Vector4(_relightLinear ? 1 : 0,
                          Mathf.Max(0f, _sunAngle) * Mathf.Deg2Rad,
                          _skySampling ? 1 : 0,
                          Mathf.Max(0f, _skyScale))
            : new Vector4(0, 0, 0, 1);

        // The light range reference, clamped to [0.05, 1]: the bounce gain is A^2 / (1 + 25*A*A)^2.2.
        private float RelightLinearK
        {
            get
            {
                // The clamp keeps a*a at 0.0025 or more, so the gain never reaches 0.
                float a = Mathf.Clamp(_relightRef, 0.05f, 1f);
                return Mathf.Pow(1f / (1f + 25f * a * a), 2.2f) * a * a;
            }
        }

        // Publishes the linear-mode flag; a change after the first write resets the radiance cache
        // and the light sampling.
        private void SkyGlobals()
        {
            float lin = LinearActive ? 1f : 0f;
            _cmd.SetGlobalFloat(UltraRTLinearId, lin);
            if (lin != _lastLinear)
            {
                // A negative _lastLinear means nothing has been published yet. The first write
                // only records the value, and only a later flip resets the cache and the light
                // sampling.
                if (_lastLinear >= 0f) { _radianceCache?.Reset(); _radianceCache?.NotifyLightsChanged(); _lightSampling?.Reset(); }
                _lastLinear = lin;
            }
        }

        // Binds the sky alias table and the sky/GI parameters for the ray tracing shader.
        private void BindSkyLight(RayTracingShader shader, Vector4 skyParams, Texture tex, Color tint, Color flat)
        {
            _skyTable = _skyTable ?? new SkyTable();
            _skyTable.Update(_cmd, tex, tint, flat, _relightActive && _skyGI && _skySampling);
            // The table's size replaces the caller's z and w, so those two inputs are ignored.
            skyParams.z = _skyTable.Width;
            skyParams.w = _skyTable.Height;
            _cmd.SetRayTracingVectorParam(shader, "_SkyParams", skyParams);
            _cmd.SetRayTracingBufferParam(shader, "_SkyAlias", _skyTable.Buffer);
            _cmd.SetRayTracingVectorParam(shader, "_SkyLight", SkyLightParams);
            _cmd.SetRayTracingFloatParam(shader, "_RelightLinearK", RelightLinearK);
        }

        // The g-buffer radiance averaged per surface class (up/side/down by normal), as numbers,
        // with the sky and fullbright shares. Blocks on the GPU readback.
        private string RadianceStats()
        {
            Vector4 H4(NativeArray<ushort> a, int n) => new Vector4(Mathf.HalfToFloat(a[n * 4]), Mathf.HalfToFloat(a[n * 4 + 1]),
                                                                    Mathf.HalfToFloat(a[n * 4 + 2]), Mathf.HalfToFloat(a[n * 4 + 3]));
            if (_gRadiance == null || _gNormalDepth == null) return "no g-buffer";
            // Both readbacks are requested before either wait, so they run together. The wait
            // stalls the frame.
            var rr = AsyncGPUReadback.Request(_gRadiance);
            var rn = AsyncGPUReadback.Request(_gNormalDepth);
            rr.WaitForCompletion();
            rn.WaitForCompletion();
            if (rr.hasError || rn.hasError) return $"readback failed (radiance {rr.hasError}, normal {rn.hasError})";
            var rad = rr.GetData<ushort>(0);
            var nor = rn.GetData<ushort>(0);
            int n2 = rad.Length / 4;
            if (nor.Length / 4 != n2) return $"readback size mismatch {rad.Length} {nor.Length}";
            // Buckets by normal: 0 up (floors), 1 sideways (walls), 2 down (ceilings), 3 all;
            // sky and fullbright pixels are counted apart.
            var sum = new Vector3[4];
            var cnt = new int[4];
            int hole = 0, full = 0, total = n2;
            for (int p = 0; p < n2; p++)
            {
                var nd = H4(nor, p);
                // A negative w in the normal-depth buffer marks a pixel with no surface, and it is
                // counted as sky.
                if (nd.w < 0) { hole++; continue; }
                // half-float 1.0 in all three channels
                if (rad[p * 4] == 15360 && rad[p * 4 + 1] == 15360 && rad[p * 4 + 2] == 15360) { full++; continue; }
                // 0.7 is about 45.6 degrees from vertical.
                int k = nd.y > 0.7f ? 0 : (nd.y < -0.7f ? 2 : 1);
                var s = H4(rad, p);
                // Skipped pixels stay in total, so the shares need not add up to 100%.
                if (float.IsNaN(s.x) || float.IsInfinity(s.x) || float.IsNaN(s.y) || float.IsNaN(s.z)) continue;
                sum[k] += new Vector3(s.x, s.y, s.z);
                cnt[k]++;
            }
            for (int k = 0; k < 3; k++)
            {
                sum[3] += sum[k];
                cnt[3] += cnt[k];
            }
            bool lin = LinearActive;
            // In linear mode also the gamma-encoded luma, Y^(1/2.2).
            string Part(string name, int k)
            {
                // An empty bucket prints "-" instead of dividing by zero.
                if (cnt[k] == 0) return $"{name} -";
                var m = sum[k] / cnt[k];
                float luma = 0.2126f * m.x + 0.7152f * m.y + 0.0722f * m.z;
                // For example, luma 0.18 gives G≈0.459.
                string g = lin ? string.Format(CultureInfo.InvariantCulture, " G={0:F3}", Mathf.Pow(Mathf.Max(luma, 0f), 1f / 2.2f)) : "";
                // The share is taken of all pixels, sky and fullbright included.
                return string.Format(CultureInfo.InvariantCulture, "{0} {1:P0} L={2:F3}{6} ({3:F2},{4:F2},{5:F2})", name, (float)cnt[k] / total, luma, m.x, m.y, m.z, g);
            }
            return $"sky table {_skyTable?.LastBuild ?? "-"}; radiance{(lin ? " (linear)" : "")}: {Part("all", 3)} | {Part("up", 0)} | {Part("side", 1)} | {Part("down", 2)} | sky {(float)hole / total:P0} fullbright {(float)full / total:P0}";
        }

        // The stained-glass bake shader comes from the asset bundle. Without it there is no
        // projection, and the log says so.
        private void LoadStainedGlassShader(AssetBundle bundle)
        {
            _sgBakeShader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "Hidden/UltraRT/StainedGlassBake");
            // The old material is destroyed before a reload replaces it.
            if (_sgBakeMat != null) UnityEngine.Object.Destroy(_sgBakeMat);
            _sgBakeMat = _sgBakeShader != null && _sgBakeShader.isSupported
                ? new Material(_sgBakeShader) { name = "UltraRT Stained Glass Bake" }
                : null;
            if (_sgBakeMat == null) Logger.LogWarning("StainedGlassBake shader missing or unsupported: no stained-glass projection");
            // Clearing this forces SgEnsureBuilt to rebuild on the next bind.
            _sgBuiltFor = null;
        }

        // Stained-glass command-line arguments: '-ultrart-stained-glass' sets the strength (a number,
        // or 'off'), '-ultrart-stained-glass-tilt' the tilt, '-ultrart-stained-glass-dump' the dump flag.
        private void ParseStainedGlassArgs()
        {
            var settings = _sgSettings;
            var args = Environment.GetCommandLineArgs();
            // The loop stops one short of the end, so a switch given last has no value and is
            // ignored. Values are also examined as switch names.
            for (int i = 0; i + 1 < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                string v = args[i + 1];
                bool num = float.TryParse(v, NumberStyles.Float, CultureInfo.InvariantCulture, out float f);
                switch (a)
                {
                    // The "off" match is case-sensitive. A non-number keeps the previous strength,
                    // and a negative number gives 0.
                    case "-ultrart-stained-glass": settings.strength = v == "off" ? 0f : (num ? Mathf.Max(0f, f) : settings.strength); break;
                    case "-ultrart-stained-glass-tilt": if (num) settings.tilt = f; break;
                    // Anything but "off" or "0" turns dumping on.
                    case "-ultrart-stained-glass-dump": settings.dump = v != "off" && v != "0"; break;
                }
            }
            Logger.LogInfo($"Stained-glass projection: {settings}");
        }

        // Binds the stained-glass windows (light through coloured windows) to the ray tracing shader;
        // a failure switches the projection off.
        private void BindStainedGlass(RayTracingShader shader)
        {
            var settings = _sgSettings;
            int count = 0;
            if (settings.strength > 0f && _proxies != null && _sgBakeMat != null)
            {
                try
                {
                    SgEnsureBuilt();
                    count = SgPack();
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Stained-glass projection failed, switching it off: {e}");
                    settings.strength = 0f;
                    count = 0;
                }
            }
            // The shader always needs a buffer and a texture array bound; when off, a one-record
            // dummy and count 0.
            if (_sgDummyBuffer == null)
            {
                // Five 16-byte records form one window, the same layout SgPack writes. The zero
                // data is never read while the count is 0.
                _sgDummyBuffer = new ComputeBuffer(5, 16) { name = "UltraRT Stained Glass (none)" };
                _sgDummyBuffer.SetData(new Vector4[5]);
                _sgDummyTex = new Texture2DArray(1, 1, 1, TextureFormat.RGBA32, false) { name = "UltraRT Stained Glass Tex (none)" };
                _sgDummyTex.SetPixels32(new[] { new Color32(0, 0, 0, 0) }, 0, 0);
                // No mips are built, and the CPU copy is dropped because the texel never changes.
                _sgDummyTex.Apply(false, true);
            }
            // Below this point, a projection that is off, empty or failed binds the dummies with
            // strength 0.
            bool active = count > 0;
            _cmd.SetRayTracingBufferParam(shader, "_UltraRTStainedGlass", active ? _sgBuffer : _sgDummyBuffer);
            _cmd.SetRayTracingIntParam(shader, "_UltraRTStainedGlassCount", count);
            _cmd.SetRayTracingTextureParam(shader, "_UltraRTStainedGlassTex", active ? (Texture)_sgArray : _sgDummyTex);
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTStainedGlassParams", new Vector4(
                active ? settings.strength : 0f,
                Mathf.Clamp(settings.leadFloor, 0f, 0.95f),
                Mathf.Max(0f, settings.saturation),
                settings.noShadow ? Mathf.Max(1, settings.debug) : settings.debug));
            // Water absorption along the stained-glass path: the scene's absorb settings scaled by
            // the profile, and the blur/shift pair.
            var ws = SceneProxies.Transparents;
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTStainedGlassWater", new Vector4(
                Mathf.Max(ws.waterAbsorb, 0f) * Mathf.Max(settings.waterAbsorbScale, 0f),
                Mathf.Clamp01(ws.waterAbsorbFloor), Mathf.Max(ws.waterAbsorbMaxPath, 0.1f),
                active && settings.water ? 1f : 0f));
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTStainedGlassWater2", new Vector4(
                Mathf.Max(settings.waterBlur, 0f), Mathf.Max(settings.waterShift, 0f), 0f, 0f));
            // The daylight factor on the stained-glass shine, and the soft-shadow pair: softness and its cap.
            float day = active ? SgDayFactor() : 0f;
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTStainedGlassParams2",
                    new Vector4(day, Mathf.Max(settings.softness, 0f), Mathf.Max(settings.maxSoftness, 0f), 0f));
            if (count != _sgBound)
            {
                Logger.LogInfo($"Stained-glass projection: {count} windows bound (was {_sgBound})");
            }
            _sgBound = count;
        }

        // Remembers the current skybox texture and tint for the daylight measure.
        private void SgNoteSky(Texture tex, Color tint)
        {
            _sgSkyTex = tex;
            _sgSkyTint = tint;
        }

        // The daylight factor: a fixed override, else the measured sky luma against the full-day
        // luma, floored at night; without a sky or a measure the profile's no-sky value.
        private float SgDayFactor()
        {
            var settings = _sgSettings;
            // A negative day means measure the sky. Any value of 0 or more is a fixed override.
            if (settings.day >= 0f) return Mathf.Clamp01(settings.day);
            float day;
            if (_sgSkyTex == null) day = settings.noSky;
            else
            {
                // A new measure is taken when the sky texture instance or the tint differs from
                // the one last sent. While a readback is pending no new one starts, and a sky
                // change during that time is measured on a later call.
                if (!ReferenceEquals(_sgSkyTex, _sgSkyLumTex) || _sgSkyTint != _sgSkyLumTint)
                {
                    if (!_sgSkyPending)
                    {
                        SgMeasureSky(_sgSkyTex, _sgSkyTint);
                    }
                }
                // While a readback is out, the luma is -1 and the profile's no-sky value applies.
                // For example, luma 0.5 with dayLuma 2 gives 0.25, and luma 0.05 gives 0.025,
                // raised to a nightFloor of 0.1. The 0.001 floor keeps the division finite.
                day = _sgSkyLuma < 0f ? settings.noSky
                    : Mathf.Clamp(_sgSkyLuma / Mathf.Max(settings.dayLuma, 0.001f), Mathf.Clamp01(settings.nightFloor), 1f);
            }
            day = Mathf.Clamp01(day);
            // Only a move of more than 0.02 from the last logged factor is logged, and only with
            // logging on.
            if (Mathf.Abs(day - _sgDayLogged) > 0.02f && settings.log)
            {
                _sgDayLogged = day;
                Logger.LogInfo($"Stained-glass daylight: x{day:0.###} (sky '{(_sgSkyTex != null ? _sgSkyTex.name : "none")}', upper-hemisphere luma "
                    + $"{(_sgSkyLuma >= 0f && _sgSkyTex != null ? _sgSkyLuma.ToString("0.###", CultureInfo.InvariantCulture) : "-")}, full at {settings.dayLuma:0.##})");
            }
            return day;
        }

        // Measures the sky: blit into a small linear target, mip it down and read back the 32x16
        // mip asynchronously; the cos-weighted luma of the upper hemisphere is the result. A newer
        // request supersedes an older one.
        private void SgMeasureSky(Texture tex, Color tint)
        {
            try
            {
                if (_sgSkyRT == null)
                {
                    _sgSkyRT = new RenderTexture(256, 128, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                    { useMipMap = true, autoGenerateMips = false, filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat, name = "UltraRT Stained Glass Sky" };
                    _sgSkyRT.Create();
                }
                _sgSkyLumTex = tex;
                _sgSkyLumTint = tint;
                // With the luma at -1, SgDayFactor falls back to the no-sky value until the result
                // arrives.
                _sgSkyLuma = -1f; // the shine gates off while the readback is out
                _sgSkyPending = true;
                int id = ++_sgSkyReq;
                Graphics.Blit(tex, _sgSkyRT);
                _sgSkyRT.GenerateMips();
                // Mip 3 of the 256x128 target is 32x16 (256/8 by 128/8), the size the callback
                // checks before indexing d[v*32+u].
                AsyncGPUReadback.Request(_sgSkyRT, 3, TextureFormat.RGBAFloat, r =>
                {
                    // The callback captures its own request id, so a readback that finishes after
                    // a newer request returns without touching the pending flag or the luma.
                    if (id != _sgSkyReq) return; // superseded: the newer pass owns the gate
                    _sgSkyPending = false;
                    // The size check keeps the indexing inside 32*16 texels.
                    if (r.hasError || r.width != 32 || r.height != 16)
                    {
                        _sgSkyLuma = -1f;
                        Logger.LogWarning($"Stained-glass daylight: sky readback failed ({r.width}x{r.height})");
                        return;
                    }
                    var d = r.GetData<Vector4>(0);
                    double lum = 0, wsum = 0;
                    for (int v = 8; v < 16; v++) // v 8..15 = the upper hemisphere (v 0 looks down)
                    {
                        // The row's solid angle, cos(latitude): the sky's mean luma, not its zenith.
                        double wRow = Math.Cos(((v + 0.5) / 16.0 - 0.5) * Math.PI);
                        // Row weights run from cos(0.03125π)≈0.995 at v=8, near the horizon, down
                        // to cos(0.46875π)≈0.098 at v=15, near the top, so horizon rows weigh
                        // most.
                        for (int u = 0; u < 32; u++)
                        {
                            var t = d[v * 32 + u];
                            // Rec. 709 luma of the tinted texel.
                            double l = 0.2126 * Math.Max(0f, t.x * tint.r) + 0.7152 * Math.Max(0f, t.y * tint.g)
                                     + 0.0722 * Math.Max(0f, t.z * tint.b);
                            if (double.IsNaN(l) || double.IsInfinity(l)) continue;
                            lum += l * wRow;
                            wsum += wRow;
                        }
                    }
                    // wsum is 0 only when every texel was skipped, and -1 then means no measure.
                    _sgSkyLuma = wsum > 0 ? (float)(lum / wsum) : -1f;
                });
            }
            catch (Exception e)
            {
                // Clearing the flag lets the next call retry.
                _sgSkyPending = false;
                _sgSkyLuma = -1f;
                Logger.LogWarning("Stained-glass daylight: " + e.Message);
            }
        }

        // The window set is rebuilt when the proxies or the settings' build key change, or when a
        // window's renderer was destroyed (checked every two seconds).
        private void SgEnsureBuilt()
        {
            StainedGlassSettings settings = _sgSettings;
            bool needed = _sgBuiltFor != _proxies || _sgBuiltKey != settings.BuildKey;
            // Destroyed renderers compare equal to null. The scan runs only when no rebuild is
            // already due.
            if (!needed && Time.realtimeSinceStartup >= _sgNextCheck)
            {
                _sgNextCheck = Time.realtimeSinceStartup + 2f;
                foreach (var w in _sgWindows)
                    if (w.Renderer == null)
                    {
                        needed = true;
                        Logger.LogInfo("Stained-glass projection: a window renderer was destroyed, finding the windows again");
                        break;
                    }
            }
            if (!needed) return;
            _sgBuiltFor = _proxies;
            _sgBuiltKey = settings.BuildKey;
            _sgNextCheck = Time.realtimeSinceStartup + 2f;
            SgBuild();
        }

        // Drops the baked window meshes and the window texture array.
        private void SgClear()
        {
            foreach (var w in _sgWindows)
            {
                if (w.BakeMesh != null) UnityEngine.Object.Destroy(w.BakeMesh);
            }
            _sgWindows.Clear();
            if (_sgArray != null)
            {
                _sgArray.Release();
                UnityEngine.Object.Destroy(_sgArray);
                _sgArray = null;
            }
        }

        // Orders the live windows by the distance from the camera (and the portal views) to their
        // projection segment, nearest first, and packs up to the profile's cap into the buffer: centre
        // and slice, U and V with their scales, direction and reach, normal and a texel's fade width.
        private int SgPack()
        {
            StainedGlassSettings settings = _sgSettings;
            if (_sgWindows.Count == 0 || _sgArray == null)
            {
                return 0;
            }
            // The 64 upper bound matches the 64*5 records the buffer is allocated with.
            int cap = Mathf.Clamp(settings.maxWindows, 1, 64);
            Vector3 cameraPosition = _camera.transform.position;
            _sgOrder.Clear();
            StringBuilder listing = new StringBuilder();
            foreach (SgWindow w in _sgWindows)
            {
                // An undecided window is decided here on first use and may turn dead.
                if (!w.Live || w.Dead) continue;
                if (!w.Decided)
                {
                    SgDecide(w, listing);
                    if (w.Dead) continue;
                }
                float reach = Mathf.Max(1f, settings.reach);
                // The sort key is the nearest distance from the camera or any portal view to the
                // window's projection segment, less the larger half extent. Large windows
                // therefore rank nearer, and the key can go negative.
                float key = SgSegmentDistance(cameraPosition, w.Centre, w.Centre + w.Dir * reach);
                foreach (Vector3 view in _portalViews)
                {
                    key = Mathf.Min(key, SgSegmentDistance(view, w.Centre, w.Centre + w.Dir * reach));
                }
                key -= Mathf.Max(w.HalfW, w.HalfH);
                _sgOrder.Add((key, w));
            }
            if (listing.Length > 0 && settings.log) Logger.LogInfo("Stained-glass windows live:\n" + listing);
            if (_sgOrder.Count == 0) return 0;
            _sgOrder.Sort((a, b) => a.key.CompareTo(b.key));
            int n = Mathf.Min(cap, _sgOrder.Count);
            // Grow the record array to the cap when it is too small.
            if (_sgData.Length < n * 5)
            {
                _sgData = new Vector4[cap * 5];
            }
            for (int i = 0; i < n; i++)
            {
                SgWindow w = _sgOrder[i].win;
                int b = i * 5;
                _sgData[b] = new Vector4(w.Centre.x, w.Centre.y, w.Centre.z, w.Slice);
                // The scale 0.5/HalfW maps an offset of -HalfW..HalfW to uv 0..1 after adding 0.5.
                // With HalfW 2 the scale is 0.25, so an offset of 2 gives uv 1.
                _sgData[b + 1] = new Vector4(w.U.x, w.U.y, w.U.z, 0.5f / w.HalfW);
                _sgData[b + 2] = new Vector4(w.V.x, w.V.y, w.V.z, 0.5f / w.HalfH);
                _sgData[b + 3] = new Vector4(w.Dir.x, w.Dir.y, w.Dir.z, Mathf.Max(1f, settings.reach));
                _sgData[b + 4] = new Vector4(w.Normal.x, w.Normal.y, w.Normal.z,
                    2f * Mathf.Max(w.HalfW, w.HalfH) / Mathf.Max(1, _sgArray.width)); // fade, a texel of the map
            }
            if (_sgBuffer == null || _sgBuffer.count < cap * 5)
            {
                _sgBuffer?.Release();
                // The buffer always holds 64 windows of 5 records, the top of the cap's range, so
                // a later rise in the cap up to 64 needs no reallocation.
                _sgBuffer = new ComputeBuffer(64 * 5, 16) { name = "UltraRT Stained Glass" };
            }
            // Only the n*5 used records are uploaded.
            _cmd.SetBufferData(_sgBuffer, _sgData, 0, 0, n * 5);
            if (settings.debug > 0 && Time.realtimeSinceStartup >= _sgNextProbe)
            {
                _sgNextProbe = Time.realtimeSinceStartup + 2f;
                SgProbe(n);
            }
            if (Time.realtimeSinceStartup >= _sgNextLog)
            {
                _sgNextLog = Time.realtimeSinceStartup + 30f;
                Logger.LogInfo($"Stained-glass projection: {n} of {_sgOrder.Count} live windows bound ({_sgWindows.Count} found), nearest "
                    + string.Join(", ", _sgOrder.Take(Mathf.Min(n, 4)).Select(x => $"'{x.win.Path}' {x.key:F1} m")));
            }
            return n;
        }

        // Debug probe: raycasts under the crosshair and logs, for each bound window, how the
        // projection maps the hit point (n.l, denominator, distance along the ray and the window uv).
        private void SgProbe(int n)
        {
            Transform ct = _camera.transform;
            if (!Physics.Raycast(ct.position, ct.forward, out RaycastHit hit, 200f, ~0, QueryTriggerInteraction.Ignore))
            {
                Logger.LogInfo("SG probe: nothing under the crosshair");
                return;
            }
            var sb = new StringBuilder($"SG probe: hit {hit.point:F2} normal {hit.normal:F2} '{hit.collider.name}', {n} bound:");
            for (int i = 0; i < n; ++i)
            {
                Vector4 b0 = _sgData[i * 5], b1 = _sgData[i * 5 + 1], b2 = _sgData[i * 5 + 2],
                        b3 = _sgData[i * 5 + 3], b4 = _sgData[i * 5 + 4];
                Vector3 pixToWin = -(Vector3)b3, winNormal = (Vector3)b4;
                float ndl = Vector3.Dot(hit.normal, pixToWin), denom = Vector3.Dot(pixToWin, winNormal);
                // This is the distance along pixToWin from the hit to the window plane. A
                // direction parallel to the plane gives denom 0, and the logged t and uv become
                // infinite or NaN.
                float t = Vector3.Dot((Vector3)b0 - hit.point, winNormal) / denom;
                Vector3 d = hit.point + pixToWin * t - (Vector3)b0;
                sb.Append($"\n  [{i}] slice {b0.w} centre {(Vector3)b0:F1} dir {(Vector3)b3:F2} in {winNormal:F2}: ndl {ndl:F2} denom {denom:F2} t {t:F1} uv ({Vector3.Dot(d, (Vector3)b1) * b1.w + 0.5f:F2}, {Vector3.Dot(d, (Vector3)b2) * b2.w + 0.5f:F2})");
            }
            Logger.LogInfo(sb.ToString());
        }

        // Distance from a point to the segment a-b.
        private static float SgSegmentDistance(Vector3 p, Vector3 a, Vector3 b)
        {
            Vector3 ab = b - a;
            // The 1e-6 floor keeps a zero-length segment finite. For example, p=(0,1,0), a=0 and
            // b=(2,0,0) give t=0 and a distance of 1.
            float t = Mathf.Clamp01(Vector3.Dot(p - a, ab) / Mathf.Max(1e-6f, ab.sqrMagnitude));
            return Vector3.Distance(p, a + ab * t);
        }
    }
}
