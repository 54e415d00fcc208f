/*
 * Sets up HDR10 output: reads BepInEx settings and launch options, binds the exports of the
 * already loaded UltraRT.Native.dll, and then feeds that library display parameters and per-frame
 * gain maps. InitHdr must run first, and it sets _hdrInstalled only when the hooks report
 * installed and every export and struct size checks out. HdrTick pushes parameters every frame and
 * steers the game's colour target between ARGBHalf and ARGB32. HdrPrepare then picks, per frame,
 * either a native float target that the denoiser or RR pass writes into, or a gain-map texture
 * sent through HdrSubmitDenoiser or HdrSubmitRR. The game's effects and bloom go through a
 * separate late submission, and the viewmodel helpers read the frame numbers these paths record.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Rendering;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using UltraRT.Runtime;

namespace UltraRT
{
    // HDR output: settings and launch options, the native library's exports, the per-frame parameters and the gain-map submission.
    public partial class Plugin
    {
        // A light handed over to a traced part: returns the outcome ("handed", "hybrid"), why it was not handed, or null when no rule applies.
        private string ApplyHandover(Light l, LightResolved r, LightRule rule)
        {
            LightHandover handover = rule?.Handover;
            // Without a handover rule, or with handover switched off, nothing changes and the
            // caller gets null.
            if (handover == null || !_handoverOn) return null;
            EnsureHandover();
            ApplyHandoverTints();
            // Handover parts are ensured and tinted first, so the lookup below sees this frame's
            // state.
            if (!_handed.TryGetValue(l, out HandedLight handed)) return "no part";
            if (!HandoverFulfilled(handed)) return "part not traced";
            // The full intensity is saved before it is scaled down, so the traced part still has
            // the original value.
            r.HandedFull = r.Intensity;
            float keep = Mathf.Max(0f, handover.Keep);
            // For example, with Keep 0.5 and Gain 0 (treated as 1), this gives 0.5^2.2 ≈ 0.218
            // plus 0.5 × _handoverGain, and the light's own intensity is halved.
            r.HandedLinear = Mathf.Pow(keep, 2.2f) + 0.5f * (handover.Gain > 0f ? handover.Gain : 1f) * _handoverGain;
            r.Intensity *= keep;
            // The medium is only overridden in the hybrid case, and a negative KeepMedium is
            // clamped to 0.
            if (handover.Keep > 0f && handover.KeepMedium.HasValue) r.Medium = Mathf.Max(0f, handover.KeepMedium.Value);
            // A Keep of 0 or below makes the light fully handed: keep clamps to 0, so its own
            // intensity becomes zero.
            return handover.Keep > 0f ? "hybrid" : "handed";
        }

        /// <summary>
        /// State 2 is the native library's "active (HDR10)" state; see the start-up log below.
        /// </summary>
        private bool HdrActive => _hdrInstalled && _hdrGetState() == 2;

        // Settings, then launch options over them, then the native library's exports.
        private void InitHdr()
        {
            _hdrRequested = Config.Bind("Display", "HDR", false, "HDR10 display output through UltraRT's swapchain proxy (docs/hdr.md). Needs Windows HDR on for the display, and a game restart to change. -ultrart-hdr [on|off] overrides it.").Value;
            ConfigEntry<float> emissive = Config.Bind("Display", "HDREmissive", _hdrEmissive, "HDR output: how much brighter glowing surfaces (light fixtures, screens, the gun's lights) are than in SDR, where they can only be as bright as white paper. 1 = as in SDR; 2 is about 4.6x the light (display gamma).");
            ConfigEntry<float> lava = Config.Bind("Display", "HDRLava", _hdrGameSurfaces, "HDR output: the same for lava and acid, which the game draws itself (their bright parts only). 1 = as in SDR.");
            _hdrSky = Config.Bind("Display", "HDRSky", 1f, "HDR output: the same for the bright parts of the game's sky. 1 = as in SDR.").Value;
            ConfigEntry<float> effects = Config.Bind("Display", "HDREffects", _hdrEffects, "HDR output: how much brighter the bright parts of effects (explosions, fire, beams, coins) are than in SDR, where they clip at white. 1 = as in SDR; 2.5 is about 7.5x the light, rolled off towards the display's peak. Needs screen effects on.");
            // Runs once per config, unless it is a bench launch: a stored value equal to exactly
            // 1.5 (2 for effects) is moved to the current default, and the version is then raised
            // to 2, so later edits are left alone.
            if (_configVersion.Value < 2 && !BenchLaunch)
            {
                if (emissive.Value == 1.5f) emissive.Value = _hdrEmissive;
                if (lava.Value == 1.5f) lava.Value = _hdrGameSurfaces;
                if (effects.Value == 2f) effects.Value = _hdrEffects;
                Logger.LogInfo(string.Format("Config: HDR defaults of 2026-11-18 (HDREmissive {0}, HDRLava {1}, HDREffects {2})", emissive.Value, lava.Value, effects.Value));
                _configVersion.Value = 2;
            }
            // The config values are copied into the fields before the launch options are parsed,
            // so an option overrides the config for this run only.
            _hdrEmissive = emissive.Value;
            _hdrGameSurfaces = lava.Value;
            _hdrEffects = effects.Value;
            _hdrBloom = Config.Bind("Display", "HDRBloom", _hdrBloom, "HDR output: how far above SDR white bloom (the glow around lights and effects) may go, in display units (1 = up to twice SDR white in display gamma, about 4.6x the light, or the display's peak). 0 = as in SDR.").Value;
            _hdrPaperWhite = Config.Bind("Display", "HDRPaperWhiteNits", 0f, "HDR output: brightness of SDR white (the HUD, menus, and everything below the highlights), in nits. 0 = what Windows shows SDR content at on this display (its SDR content brightness), so the game is as bright as with HDR output off.").Value;
            _hdrPeak = Config.Bind("Display", "HDRPeak", 0f, "HDR output: brightest highlight in nits. 0 = the peak the display reports.").Value;
            _hdrHighlights = Config.Bind("Display", "HDRHighlights", true, "HDR output: ray-traced highlights above SDR white (relight, pathtrace). Off = the SDR image at paper white.").Value;

            // i is shared with NextArg and NextFloat, which advance it when they consume an
            // option's value, so the loop skips that value.
            string[] args = Environment.GetCommandLineArgs();
            int i;
            for (i = 0; i < args.Length; i++)
            {
                float v;
                string opt;
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-hdr":
                        // A bare -ultrart-hdr turns output on, and any value other than off, 0 or
                        // false also turns it on.
                        opt = (NextArg() ?? "on").ToLowerInvariant();
                        _hdrRequested = opt != "off" && opt != "0" && opt != "false";
                        break;
                    case "-ultrart-hdr-paperwhite":
                        if (NextFloat(out v)) _hdrPaperWhite = v;
                        break;
                    case "-ultrart-hdr-peak":
                        if (NextFloat(out v)) _hdrPeak = v;
                        break;
                    case "-ultrart-hdr-highlights":
                        opt = (NextArg() ?? "on").ToLowerInvariant();
                        // Only off or 0 turn highlights off here; any other value, or none, leaves
                        // them on.
                        _hdrHighlights = opt != "off" && opt != "0";
                        break;
                    case "-ultrart-hdr-white":
                        if (NextFloat(out v)) _hdrWhite = v;
                        break;
                    case "-ultrart-hdr-emissive":
                        if (NextFloat(out v)) _hdrEmissive = v;
                        break;
                    case "-ultrart-hdr-lava":
                        if (NextFloat(out v)) _hdrGameSurfaces = v;
                        break;
                    case "-ultrart-hdr-sky":
                        if (NextFloat(out v)) _hdrSky = v;
                        break;
                    case "-ultrart-hdr-effects":
                        if (NextFloat(out v)) _hdrEffects = v;
                        break;
                    case "-ultrart-hdr-bloom":
                        if (NextFloat(out v)) _hdrBloom = v;
                        break;
                    case "-ultrart-hdr-boost":
                        if (NextFloat(out v)) _hdrSdrBoost = v;
                        break;
                    case "-ultrart-hdr-gamma":
                        // Any value other than srgb, and a missing value, selects a 2.2 gamma
                        // curve.
                        _hdrGamma22 = (NextArg() ?? "2.2").ToLowerInvariant() != "srgb";
                        break;
                    case "-ultrart-hdr-debug":
                        _hdrDebug = true;
                        break;
                    case "-ultrart-hdr-saturation":
                        if (NextFloat(out v)) _hdrSaturation = Mathf.Clamp01(v);
                        break;
                    case "-ultrart-hdr-hue":
                        opt = (NextArg() ?? "sdr").ToLowerInvariant();
                        // floor or legacy give mode 1, channel or hdr give mode 2, and anything
                        // else, including the default sdr, gives 0. HdrPushParams turns mode 1
                        // into gainFloor.
                        _hdrGainMode = opt == "floor" || opt == "legacy" ? 1f : opt == "channel" || opt == "hdr" ? 2f : 0f;
                        break;
                    case "-ultrart-hdr-capture":
                        // raw gives mode 2; any other value, or none, gives mode 1.
                        _hdrCaptureMode = (NextArg() ?? "").ToLowerInvariant() == "raw" ? 2 : 1;
                        break;
                    case "-ultrart-hdr-native":
                        opt = (NextArg() ?? "on").ToLowerInvariant();
                        _hdrNative = opt != "off" && opt != "0" && opt != "false";
                        break;
                    case "-ultrart-hdr-tone":
                        opt = (NextArg() ?? "film").ToLowerInvariant();
                        // Matched by prefix in the order max, lum, chan, log, with any other word
                        // (the default film) giving 3. Only mode 3 uses _hdrToneTail in
                        // HdrPrepare.
                        _hdrToneMode = opt.StartsWith("max") ? 0f : opt.StartsWith("lum") ? 2f : opt.StartsWith("chan") ? 1f : opt.StartsWith("log") ? 4f : 3f;
                        break;
                    case "-ultrart-hdr-tail":
                        if (NextFloat(out v)) _hdrToneTail = Mathf.Clamp(v, 0.25f, 8f);
                        break;
                }
            }
            // A value of 0 stays 0 and means "ask the display"; any set value is clamped, so a
            // paper white of 20 becomes 40.
            if (_hdrPaperWhite > 0f) _hdrPaperWhite = Mathf.Clamp(_hdrPaperWhite, 40f, 1000f);
            if (_hdrPeak > 0f) _hdrPeak = Mathf.Clamp(_hdrPeak, 80f, 10000f);
            // These factors are multipliers over SDR, so values below 1 are raised to 1 and never
            // dim the image.
            _hdrEmissive = Mathf.Clamp(_hdrEmissive, 1f, 4f);
            _hdrGameSurfaces = Mathf.Clamp(_hdrGameSurfaces, 1f, 4f);
            _hdrSky = Mathf.Clamp(_hdrSky, 1f, 4f);
            _hdrEffects = Mathf.Clamp(_hdrEffects, 1f, 4f);
            _hdrBloom = Mathf.Clamp(_hdrBloom, 0f, 4f);
            LogHdrDisplay();

            try
            {
                // GetModuleHandleW only finds a module that is already loaded and never loads one,
                // so this depends on the preloader having loaded the native library.
                IntPtr module = GetModuleHandleW("UltraRT.Native.dll");
                IntPtr getState = module != IntPtr.Zero ? GetProcAddress(module, "UltraRT_Hdr_GetState") : IntPtr.Zero;
                // GetState returning 0 means the swapchain hooks were not installed; HDR then
                // stays off and _hdrInstalled stays false.
                if (getState == IntPtr.Zero || Marshal.GetDelegateForFunctionPointer<HdrIntFn>(getState)() == 0)
                {
                    if (_hdrRequested)
                        Logger.LogWarning("HDR output is on, but the swapchain hooks were not installed at start-up: is BepInEx\\patchers\\UltraRT\\UltraRT.Preload.dll deployed? (docs/hdr.md) Staying SDR.");
                    return;
                }
                // Export throws EntryPointNotFoundException for a missing name, which the catch
                // below turns into SDR.
                _hdrGetState = Export<HdrIntFn>("UltraRT_Hdr_GetState");
                _hdrGetInfo = Export<HdrInfoFn>("UltraRT_Hdr_GetInfo");
                _hdrSetParams = Export<HdrSetParamsFn>("UltraRT_Hdr_SetParams");
                _hdrSetFrame = Export<HdrSetFrameFn>("UltraRT_Hdr_SetFrame");
                _hdrCapture = Export<HdrCaptureFn>("UltraRT_Hdr_RequestCapture");
                _hdrTakeLog = Export<HdrTakeLogFn>("UltraRT_Hdr_TakeLog");
                _hdrEvent = Export<HdrIntFn>("UltraRT_Hdr_GetEvent")();
                _hdrRing = Export<HdrIntFn>("UltraRT_Hdr_GetRingSize")();
                int frameSize = Export<HdrIntFn>("UltraRT_Hdr_GetFrameSize")();
                int paramsSize = Export<HdrIntFn>("UltraRT_Hdr_GetParamsSize")();
                // HdrFrame and HdrParams are passed by ref to native code, so their managed sizes
                // must equal the native sizes, or the fields would be read at the wrong offsets.
                if (frameSize != Marshal.SizeOf<HdrFrame>() || paramsSize != Marshal.SizeOf<HdrParams>())
                    throw new InvalidOperationException(string.Format("struct size mismatch (frame {0}/{1}, params {2}/{3})",
                        frameSize, Marshal.SizeOf<HdrFrame>(), paramsSize, Marshal.SizeOf<HdrParams>()));
                // Without frame events _hdrEventFunc stays zero, and HdrPrepare and HdrLateFrame
                // then never produce a gain map.
                bool frameEvents = Export<HdrIntFn>("UltraRT_Init")() != 0;
                _hdrEventFunc = frameEvents ? Export<HdrPtrFn>("GetRenderEventAndDataFunc")() : IntPtr.Zero;
                // This is set before HdrNativeWanted is read on the next line, because that
                // property requires _hdrInstalled.
                _hdrInstalled = true;
                HdrGameTarget.Float = HdrNativeWanted;
                // The first push is forced, so the native side receives parameters even if they
                // equal the zeroed _hdrSent.
                HdrPushParams(true);
                HdrPumpLog();
                int state = _hdrGetState();
                Logger.LogInfo("HDR output: " + (state == 2 ? "active (HDR10)" : state == -1 ? "not used (see the lines above)" : "hooks installed, no frame presented yet") +
                               "; paper white " + (_hdrPaperWhite > 0f ? _hdrPaperWhite.ToString("F0") + " nits" : "as Windows shows SDR content") +
                               ", peak " + (_hdrPeak > 0f ? _hdrPeak.ToString("F0") + " nits" : "from the display") +
                               ", highlights " + (_hdrHighlights ? "on" : "off") + ", " + (_hdrNative ? "native float" : "gain map") +
                               (frameEvents ? "" : "; frame events unavailable: no gain map"));

                T Export<T>(string name)
                {
                    IntPtr proc = GetProcAddress(module, name);
                    if (proc == IntPtr.Zero) throw new EntryPointNotFoundException("UltraRT.Native.dll: " + name);
                    return Marshal.GetDelegateForFunctionPointer<T>(proc);
                }
            }
            catch (Exception ex)
            {
                // A failure after the flag was set, for example in HdrPushParams, also leaves
                // every later HDR path disabled.
                _hdrInstalled = false;
                Logger.LogWarning("HDR output: plugin side failed (" + ex.GetType().Name + ": " + ex.Message + "); the image stays at paper white");
            }

            // The option's value, if the next argument is one rather than another option.
            string NextArg()
            {
                // A following argument that starts with "-" is taken as the next option and never
                // consumed, so the option falls back to its default.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("-")) return null;
                return args[++i];
            }

            bool NextFloat(out float value)
            {
                value = 0f;
                string s = NextArg();
                // The invariant culture makes "1.5" parse the same in every locale. On a parse
                // failure the option is ignored, but its value is still consumed.
                return s != null && float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
            }
        }

        private float HdrPaperNits()
        {
            // A configured paper white wins. Otherwise index 5 of the info block, the Windows SDR
            // white level, is used, with 200 nits when that is 1 or less.
            if (_hdrPaperWhite > 0) return _hdrPaperWhite;
            _hdrGetInfo(_hdrInfo);
            return _hdrInfo[5] > 1 ? (float)_hdrInfo[5] : 200f;
        }

        private float HdrPeakNits()
        {
            // Same scheme for the peak: index 0, the reported display peak, with 1000 nits when
            // that is 1 or less.
            if (_hdrPeak > 0) return _hdrPeak;
            _hdrGetInfo(_hdrInfo);
            return _hdrInfo[0] > 1 ? (float)_hdrInfo[0] : 1000f;
        }

        private void HdrPushParams(bool force = false)
        {
            float gameGamma = Shader.GetGlobalFloat(GameGammaId);
            // This is max(2 − g, 0.01) for a game gamma g between 0 and 4: g = 1 gives 1, g = 1.5
            // gives 0.5, and g = 2 or more gives 0.01. Values outside that range give 1.
            float gammaFactor = gameGamma > 0f && gameGamma < 4f ? Mathf.Max(2f * (1f - gameGamma / 2f), 0.01f) : 1f;
            // The same global is read both as a float and as an int, and the larger is used, so a
            // value set either way is picked up. Only values between 0.5 and 256 are passed on;
            // anything else sends 0.
            float precision = Mathf.Max(Shader.GetGlobalFloat(ColorPrecisionId), Shader.GetGlobalInt(ColorPrecisionId));
            var p = new HdrParams
            {
                paperNits = _hdrPaperWhite, peakNits = _hdrPeak, gamma22 = _hdrGamma22 ? 1f : 0f,
                tolLo = 0.06f, tolHi = 0.25f, sdrBoost = _hdrSdrBoost,
                debug = _hdrDebug ? 1f : 0f,
                gainMax = _hdrGainMax, gainStrength = _hdrHighlights ? 1f : 0f,
                gainFloor = Mathf.Abs(_hdrGainMode - 1f) < 0.5f ? 1f : 0f,
                nativeTolLo = _hdrNativeTolLo,
                nativeTolHi = Mathf.Max(_hdrNativeTolHi, _hdrNativeTolLo + 0.001f),
                gameGamma = gammaFactor,
                colorPrecision = precision > 0.5f && precision < 256f ? precision : 0f,
            };
            // Called every frame from HdrTick, so an unchanged set is not sent again. tolLo and
            // tolHi are constants and need no comparison.
            if (!force && p.paperNits == _hdrSent.paperNits && p.peakNits == _hdrSent.peakNits && p.gamma22 == _hdrSent.gamma22 &&
                p.sdrBoost == _hdrSent.sdrBoost && p.debug == _hdrSent.debug && p.gainMax == _hdrSent.gainMax &&
                p.gainStrength == _hdrSent.gainStrength && p.gainFloor == _hdrSent.gainFloor &&
                p.nativeTolLo == _hdrSent.nativeTolLo && p.nativeTolHi == _hdrSent.nativeTolHi &&
                p.gameGamma == _hdrSent.gameGamma && p.colorPrecision == _hdrSent.colorPrecision) return;
            _hdrSent = p;
            _hdrSetParams(ref p);
        }

        private void HdrPumpLog()
        {
            // The native side copies up to the buffer length in bytes and returns the count; zero
            // or less means nothing is pending.
            int n = _hdrTakeLog(_hdrLogBuf, _hdrLogBuf.Length);
            if (n <= 0) return;
            var text = Encoding.ASCII.GetString(_hdrLogBuf, 0, n);
            // Native lines may end in CRLF, so the CR is trimmed and empty pieces from the split
            // are dropped.
            foreach (var line in text.Split('\n'))
                if (line.Length > 0) Logger.LogInfo("HDR output: " + line.TrimEnd('\r'));
        }

        // Every frame: push the frame parameters and keep the game's colour target in step. Twice a second: relay
        // UltraRT.Native.dll's log and report once when HDR output becomes active.
        private void HdrTick()
        {
            // Without installed hooks every export delegate is unset, so nothing below may run.
            if (!_hdrInstalled) return;
            HdrPushParams();
            HdrNativeTarget();
            // Real time is used rather than game time, so pausing or time scaling does not stop
            // the log relay.
            if (Time.realtimeSinceStartup < _hdrNextLog) return;
            _hdrNextLog = Time.realtimeSinceStartup + 0.5f;
            HdrPumpLog();
            // _hdrLoggedActive makes this report print only once, the first time the state reaches
            // 2.
            if (!_hdrLoggedActive && _hdrGetState() == 2)
            {
                _hdrLoggedActive = true;
                _hdrGetInfo(_hdrInfo);
                // Info indices 1 and 2 are printed as the output width and height.
                Logger.LogInfo("HDR output: active, " + _hdrInfo[1].ToString("F0") + "x" + _hdrInfo[2].ToString("F0") +
                               " HDR10, paper white " + HdrPaperNits().ToString("F0") + " nits, peak " + HdrPeakNits().ToString("F0") +
                               " nits (display reports " + _hdrInfo[0].ToString("F0") + ", Windows SDR white " + _hdrInfo[5].ToString("F0") + ")");
            }
        }

        // ----- highlight pass ------------------------------------------------------------------

        // Before a frame's denoise: hands the denoiser or the RR pass its HDR target and parameters. With a live native float
        // target the pass writes into it directly; otherwise it writes a gain map (at the screen size for RR, else w x h).
        private void HdrPrepare(Kind kind, int mode, bool rr, int w, int h, RenderTexture screenDepth)
        {
            // Targets are cleared before any early return, so a frame that takes no HDR path
            // leaves HdrTarget unset and the submit methods skip it.
            if (_denoiser != null) { _denoiser.HdrTarget = null; _denoiser.HdrNative = false; }
            if (_rr != null) { _rr.HdrTarget = null; _rr.HdrNative = false; }
            _hdrNativeNow = false;
            // Only denoised frames in mode 0 with highlights on, frame events available and HDR
            // active take part.
            if (!_hdrHighlights || kind != Kind.Denoised || mode != 0 || _hdrEventFunc == IntPtr.Zero || !HdrActive) return;
            if (rr && (screenDepth == null || _rr == null)) return;
            // When the game's target is already ARGBHalf, no gain map is made: the pass writes
            // into that target.
            if (HdrNativeLive)
            {
                float top = HdrTopDisplay();
                var hp = new Vector4(2f, top, _hdrWhite, _hdrGainMax);
                // x is the emissive boost above SDR, for example HDREmissive 2 gives 1; w carries
                // the hue mode parsed from -ultrart-hdr-hue.
                var em = new Vector4(Mathf.Max(0, _hdrEmissive - 1f), 0.5f, 0.9f, _hdrGainMode);
                _hdrNativeNow = true;
                _hdrNativeFrame = Time.frameCount;
                _cmd.SetGlobalVector(HdrNativeId, new Vector4(1f, top, 0, 0)); // the gain pass: enable flag + the top display level
                float toneEff = _hdrWhite > 0f ? _hdrWhite : _hdrToneWhite > 0f ? _hdrToneWhite : top;
                // x is the knee (0.75 unless set); z is the tail for the film mode (3) and
                // otherwise the larger of the tone white and the top level.
                _hdrSceneTone = new Vector4(_hdrToneKnee > 0f ? _hdrToneKnee : 0.75f, top,
                    _hdrToneMode > 2.5f && _hdrToneMode < 3.5f ? _hdrToneTail : Mathf.Max(toneEff, top), _hdrToneMode);
                if (rr)
                {
                    _rr.HdrNative = true; _rr.HdrParams = hp; _rr.HdrEmissive = em;
                    // On the native path the lava and sky factors are passed as they are, while
                    // the gain-map path below raises them to the power 2.2.
                    _rr.HdrGame = new Vector4(_hdrGameSurfaces, _hdrSky, 0f, 0f);
                    // The game's colour is only copied when lava or sky are boosted above SDR.
                    _rr.HdrGameColor = _hdrGameSurfaces > 1f || _hdrSky > 1f ? HdrGameCopy(screenDepth.width, screenDepth.height) : null;
                }
                else { _denoiser.HdrNative = true; _denoiser.HdrParams = hp; _denoiser.HdrEmissive = em; }
                return;
            }
            // RR writes at the screen size, and the denoiser at its own w × h, which includes the
            // guard band.
            int tw = rr ? screenDepth.width : w, th = rr ? screenDepth.height : h;
            // The texture is recreated on a size change or when it has been lost (not created),
            // and its native pointer is refreshed with it.
            if (_hdrGainTex == null || _hdrGainTex.width != tw || _hdrGainTex.height != th || !_hdrGainTex.IsCreated())
            {
                if (_hdrGainTex != null) _hdrGainTex.Release();
                // Half floats in linear space hold gains above 1, and random write lets the pass
                // write into it.
                _hdrGainTex = new RenderTexture(tw, th, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear) { enableRandomWrite = true };
                _hdrGainTex.filterMode = FilterMode.Point;
                _hdrGainTex.name = "UltraRT HDR Gain"; _hdrGainTex.hideFlags = HideFlags.HideAndDontSave;
                _hdrGainTex.Create();
                _hdrGainPtr = _hdrGainTex.GetNativeTexturePtr();
            }
            float top2 = HdrTopDisplay();
            // x is 1 here and 2 on the native path above, which tells the pass which output it is
            // writing.
            var p = new Vector4(1f, top2, _hdrWhite, _hdrGainMax);
            var e = new Vector4(Mathf.Max(0, _hdrEmissive - 1f), 0.5f, 0.9f, _hdrGainMode);
            if (rr)
            {
                _rr.HdrTarget = _hdrGainTex; _rr.HdrParams = p; _rr.HdrEmissive = e;
                // For example, HDRLava 2 becomes 2^2.2 ≈ 4.6, the linear light ratio named in the
                // settings text.
                _rr.HdrGame = new Vector4(Mathf.Pow(_hdrGameSurfaces, 2.2f), Mathf.Pow(_hdrSky, 2.2f), 0f, 0f);
                _rr.HdrGameColor = _hdrGameSurfaces > 1f || _hdrSky > 1f ? HdrGameCopy(tw, th) : null;
            }
            else { _denoiser.HdrTarget = _hdrGainTex; _denoiser.HdrParams = p; _denoiser.HdrEmissive = e; }
        }

        // The top display level: peak over paper white, in display gamma (1/2.2)
        private float HdrTopDisplay() => Mathf.Pow(Mathf.Max(1f, HdrPeakNits() / HdrPaperNits()), 1f / 2.2f);

        // A copy of the game's own colour target for this frame (reallocated when its size or format changes); null when it isn't w x h
        private RenderTexture HdrGameCopy(int w, int h)
        {
            var src = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
            if (src == null || src.width != w || src.height != h) return null;
            // A format change also triggers reallocation, because CopyTexture needs matching
            // formats.
            if (_hdrGameCopy == null || _hdrGameCopy.width != w || _hdrGameCopy.height != h || _hdrGameCopy.format != src.format)
            {
                if (_hdrGameCopy != null) _hdrGameCopy.Release();
                // The copy gets no depth, no MSAA and no random write, so it is a plain colour
                // texture that the copy can fill.
                var d = src.descriptor; d.depthBufferBits = 0; d.msaaSamples = 1; d.enableRandomWrite = false;
                _hdrGameCopy = new RenderTexture(d) { name = "UltraRT HDR GameColor", filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
                _hdrGameCopy.Create();
            }
            // Recorded into _cmd, so the copy happens when that command buffer runs, not at this
            // call.
            _cmd.CopyTexture(src, _hdrGameCopy);
            return _hdrGameCopy;
        }

        // The denoiser's gain map covers the guard-band target: scale the UVs down to the visible part
        private void HdrSubmitDenoiser()
        {
            // It is submitted only if HdrPrepare chose the gain map for the denoiser this frame
            // and the denoiser reports that it wrote it.
            if (_hdrGainTex == null || _denoiser.HdrTarget != _hdrGainTex || !_denoiser.HdrWritten) return;
            // For example, a guard scale of 1.1 gives about 0.909, so the sampled area is the
            // centred 90.9% of the map.
            HdrSubmit(1f / _guardScale.x, 1f / _guardScale.y, false);
        }

        // The RR gain map is screen-sized: no UV scale
        private void HdrSubmitRR()
        {
            // Same checks as for the denoiser, plus a null check on _rr.
            if (_hdrGainTex == null || _rr == null || _rr.HdrTarget != _hdrGainTex || !_rr.HdrWritten) return;
            HdrSubmit(1f, 1f, false);
        }

        private void HdrSubmit(float sx, float sy, bool linear)
        {
            HdrSubmitMap(_cmd, _hdrGainTex, _hdrGainPtr, sx, sy, linear ? 1 : 0);
        }

        private void HdrSubmitMap(CommandBuffer cmd, RenderTexture tex, IntPtr ptr, float sx, float sy, int flags)
        {
            // The negative Y scale flips the map vertically, and the offsets centre the scaled
            // area. With sx = sy = 1 this maps u to u and v to 1 − v; with 0.909 the offsets are
            // about 0.045 and 0.955.
            var f = new HdrFrame
            {
                gain = ptr, width = tex.width, height = tex.height, flags = flags,
                uvScaleX = sx, uvScaleY = -sy,
                uvOffsetX = 0.5f * (1f - sx), uvOffsetY = 0.5f * (1f + sy),
            };
            // Slots rotate modulo the ring size, so successive frames land in different slots up
            // to _hdrRing.
            int slot = _hdrSlot; _hdrSlot = (_hdrSlot + 1) % _hdrRing;
            // The frame data is stored in the slot now, and the slot number travels as the event's
            // data, so the render-thread event reads the matching entry when the command buffer
            // runs.
            _hdrSetFrame(slot, ref f);
            cmd.IssuePluginEventAndData(_hdrEventFunc, _hdrEvent, (IntPtr)slot);
        }

        // ----- late HDR frame (the game's own effects and bloom) -------------------------------
        // Returns false outside HDR mode (ordinary blit). fx = the effects' gain and thresholds plus bloom; top = the top display level and the gain cap.
        private bool HdrLateFrame(out Vector4 fx, out Vector4 top)
        {
            fx = top = Vector4.zero;
            // It also returns false when HdrPrepare used the native float target this frame, and
            // when neither effects nor bloom go above SDR.
            if (!_hdrHighlights || _hdrEventFunc == IntPtr.Zero || !HdrActive || _hdrNativeNow || (_hdrEffects <= 1f && _hdrBloom <= 0f)) return false;
            // For example, HDREffects 2.5 gives 2.5^2.2 − 1 ≈ 6.5, the light added above SDR; the
            // high threshold is kept at least 0.001 above the low one.
            fx = new Vector4(Mathf.Pow(_hdrEffects, 2.2f) - 1f, _hdrFxLo, Mathf.Max(_hdrFxHi, _hdrFxLo + 0.001f), _hdrBloom);
            top = new Vector4(Mathf.Pow(Mathf.Max(1f, HdrPeakNits() / HdrPaperNits()), 1f / 2.2f), _hdrGainMax, 0f, 0f);
            return true;
        }

        // The viewmodel draws its emissive highlights into this frame's late HDR target, if there is one
        private RenderTexture HdrLateForViewmodel(UnityEngine.Material mat)
        {
            if (_hdrNativeNow) return null;
            // Only the target recorded by HdrSubmitLate in this same frame is used, and only when
            // emissive is boosted.
            if (_hdrLateFrameNo != Time.frameCount || _hdrLateFrameTex == null || _hdrEmissive <= 1f) return null;
            mat.SetVector(VmHdrEmId, new Vector4(_hdrEmissive - 1f, 0.5f, 0.9f, 0f));
            mat.SetVector(VmHdrTopId, _hdrLateTop);
            return _hdrLateFrameTex;
        }

        // With a native float target this frame, the viewmodel writes its highlights straight into it
        private bool HdrNativeForViewmodel(UnityEngine.Material mat)
        {
            // _hdrNativeFrame is set by the native path of HdrPrepare, so this holds only in
            // frames that took that path.
            if (_hdrNativeFrame != Time.frameCount) return false;
            mat.SetVector(VmHdrEmId, new Vector4(Mathf.Max(0, _hdrEmissive - 1f), 0.5f, 0.9f, 0f));
            mat.SetVector(VmHdrTopId, new Vector4(HdrTopDisplay(), _hdrGainMax, 0f, 0f));
            return true;
        }

        private void HdrSubmitLate(CommandBuffer cmd, RenderTexture tex, Vector4 top)
        {
            // The target, frame number and top are recorded for HdrLateForViewmodel, which uses
            // them only within the same frame.
            _hdrLateFrameTex = tex; _hdrLateFrameNo = Time.frameCount; _hdrLateTop = top;
            // The native pointer is looked up again only when a different texture object arrives.
            if (!ReferenceEquals(tex, _hdrLateTex)) { _hdrLateTex = tex; _hdrLatePtr = tex.GetNativeTexturePtr(); }
            // Flag 2 marks this map as the late frame, unlike the 0 used for denoiser and RR maps.
            HdrSubmitMap(cmd, tex, _hdrLatePtr, 1f, 1f, 2);
        }

        // Native float target: wanted = the settings ask for it, the hooks are installed with frame events, the game's
        // target creation is patched and the platform supports ARGBHalf. Live = additionally HDR output is active and the
        // game's colour target actually is ARGBHalf.
        private bool HdrNativeWanted => _hdrInstalled && _hdrNative && _hdrHighlights && _hdrEventFunc != IntPtr.Zero
                                        && _hdrGetState() >= 1
                                        && HdrGameTarget.Patched > 0 && SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBHalf);
        private bool HdrNativeLive
        {
            get
            {
                if (!HdrNativeWanted || !HdrActive) return false;
                var srv = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
                // The format is checked on the live target, because creation may not have followed
                // the Float flag yet.
                return srv != null && srv.format == RenderTextureFormat.ARGBHalf;
            }
        }

        // Keeps the game's colour target in the wanted format: when it doesn't match, the game's render targets are
        // rebuilt (at most twice, spaced apart) so they are recreated as ARGBHalf or ARGB32.
        private void HdrNativeTarget()
        {
            bool want = HdrNativeWanted;
            // Set every frame, so the patched target creation follows the current wish, including
            // after the settings change.
            HdrGameTarget.Float = want;
            var pp = MonoSingleton<PostProcessV2_Handler>.Instance;
            var srv = pp != null ? pp.mainTex : null;
            if (srv == null) return;
            bool isFloat = srv.format == RenderTextureFormat.ARGBHalf;
            // When the format matches, it is logged on the first match and after any rebuild, and
            // the rebuild count is reset.
            if (isFloat == want) { if (_hdrNativeReinits > 0 || !_hdrNativeTargetLogged) Logger.LogInfo("HDR output: the game's colour target is " + srv.format + " " + srv.width + "x" + srv.height + " (" + (want ? "native float HDR" : "8-bit") + ")"); _hdrNativeReinits = 0; _hdrNativeTargetLogged = true; return; }
            // Rebuilds are spaced 30 frames apart, and a count of 3 stops them until
            // a match resets it.
            if (_hdrNativeReinits >= 3 || PpReinit == null || Time.frameCount < _hdrNativeNextReinit) return;
            // Each attempt pushes the next one 30 frames later.
            _hdrNativeNextReinit = Time.frameCount + 30;
            // The third attempt only logs and stops, so at most two rebuilds are requested.
            _hdrNativeReinits++; if (_hdrNativeReinits == 3) { Logger.LogWarning("HDR output: the game's colour target is still " + srv.format + " after 2 rebuilds; giving up (native float HDR stays off)"); return; }
            Logger.LogInfo("HDR output: rebuilding the game's render targets as " + (want ? "ARGBHalf (native float HDR)" : "ARGB32"));
            // Sets the handler's reinit flag through PpReinit, so the game recreates its targets
            // under the Float setting made above.
            PpReinit.SetValue(pp, true);
        }
    }
}
