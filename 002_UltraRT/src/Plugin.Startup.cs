using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using Unity.Profiling;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        void Awake()
        {
            var dir = Path.GetDirectoryName(Info.Location) ?? "";
            Logger.LogInfo("UltraRT 0.3.0 in " + dir);

            bool nvidia = SystemInfo.graphicsDeviceVendor.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0;
            bool noRtGpu = nvidia && IsNonRtxNvidia(SystemInfo.graphicsDeviceName);
            bool rrPresent = nvidia && !noRtGpu
                && File.Exists(Path.Combine(dir, "nvngx_dlssd.dll"))
                && File.Exists(Path.Combine(dir, "UltraRT.Native.dll"));
            if (noRtGpu)
                Logger.LogInfo(SystemInfo.graphicsDeviceName +
                    ": no RTX, so no DLSS Ray Reconstruction; the default view mode is relight");

            // RR is a meaningful image on RTX cards, so path tracing is the default mode there.
            _mode = Mathf.Max(0, Array.FindIndex(Modes, m => m.name == (rrPresent ? PathTraceModeName : "relight")));
            InitSettings();
            var defaultMode = Config.Bind("View", "DefaultMode", rrPresent ? PathTraceModeName : "relight",
                "View mode at startup: " + string.Join(", ", Modes.Select(m => m.name)) +
                ". Cycle in game with Page Up / Page Down.");
            _configVersion = Config.Bind("View", "ConfigVersion", 0,
                "Internal: which default migrations this file has had. Do not edit.");
            if (_configVersion.Value < 1 && !BenchLaunch)
            {
                if (rrPresent && defaultMode.Value.Equals("relight", StringComparison.OrdinalIgnoreCase))
                {
                    defaultMode.Value = PathTraceModeName;
                    Logger.LogInfo("Config: [View] DefaultMode was the old default (relight): now pathtrace. Set it back in the settings menu to keep relight.");
                }
                _configVersion.Value = 1;
            }
            var m0 = ModeIndex(defaultMode.Value);
            if (m0 >= 0) _mode = m0;
            ParseArgs();
            ParseHotkeyArgs();
            ParseCacheArgs();
            ParseExposureArgs();
            ParseDlssArgs();
            ParsePathTraceArgs();
            var allArgs = Environment.GetCommandLineArgs();
            _ptPrewarmWanted = Modes[_mode].name == PathTraceModeName
                || allArgs.Any(a => a == "-ultrart-bench" || a == "-ultrart-bench-server");
            ParseTransparentArgs();
            ParseSkyArgs();
            ParseVolumetricsArgs();
            ParseMaterialArgs();
            ParseLavaArgs();
            ParseViewmodelArgs();
            ParseVfxArgs();
            ParseWetArgs();
            _outDir = Path.Combine(Paths.BepInExRootPath, "ultrart");
            Directory.CreateDirectory(_outDir);

            Logger.LogInfo($"API={SystemInfo.graphicsDeviceType} supportsRayTracing={SystemInfo.supportsRayTracing} colorSpace={QualitySettings.activeColorSpace}");

            bool minimal = Environment.GetCommandLineArgs().Any(a =>
                a.Equals("-ultrart-minimal", StringComparison.OrdinalIgnoreCase));
            if (!SystemInfo.supportsRayTracing || minimal)
            {
                // No ray tracing support: UltraRT is idle, not an error. Every
                // event handler still fires, so the game opens and closes cleanly.
                if (minimal) Logger.LogWarning("-ultrart-minimal: UltraRT is idle.");
                else StayIdle(bundleMissing: false);
                if (_host == null) IdleHost();
                _noScene = true;
                SceneManager.sceneUnloaded += s => Logger.LogInfo($"sceneUnloaded '{s.name}'");
                SceneManager.activeSceneChanged += (_, to) =>
                    Logger.LogInfo($"Scene -> {to.name} ({SafeCurrentScene()})");
                StartBenchIfRequested();
                return;
            }

            _bundlePath = Path.Combine(dir, "ultrart.shaders");
            SceneProxies.MaterialOverrideFolders = new[] { dir, Paths.ConfigPath };
            if (!LoadShaders())
            {
                StayIdle(bundleMissing: true);
                return;
            }
            Logger.LogInfo("BLAS scratch guard: " + UnityBlasPatch.Apply(Path.Combine(dir, "UltraRT.Native.dll")));
            if (_useGpuTimer)
            {
                if (GpuTimer.TryCreate(Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "UltraRT.Native.dll"), out _gpu, out var gerr))
                {
                    Logger.LogInfo($"GPU timer: {_gpu.Status}");
                    InstallFrameSlot();
                }
                else Logger.LogWarning("GPU timer unavailable: " + gerr);
            }
            if (RayQueryBridge.TryCreate(Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "UltraRT.Native.dll"), out _rayQuery, out var qerr))
            {
                Logger.LogInfo($"RayQuery bridge: {_rayQuery.Status}");
                RayQueryBridge.RestoreTargets = RestoreCameraTargets;
            }
            else
                Logger.LogInfo("RayQuery bridge unavailable (using .raytrace fallback): " + qerr);
            if (!_noHook)
            {
                Patches.Apply(Info.Metadata.GUID);
                Logger.LogInfo(BloodWet.Hooked
                    ? "Wet blood: stain hook installed (BloodsplatterManager.CreateBloodstain)"
                    : $"Wet blood: stain hook missing ({BloodWet.HookError}): stains stay dry");
                Logger.LogInfo(Patches.GenericInstantiateHooked
                    ? "Instantiate hooks installed (incl. generic Instantiate<T>)"
                    : $"Instantiate hooks installed; generic Instantiate<T> not hooked ({Patches.GenericInstantiateError}), the periodic rescan covers it");
                Logger.LogInfo(Patches.PortalClonesHooked
                    ? "Portal clone hook installed (PortalAwareRenderer.CreateClone)"
                    : $"Portal clones not hooked: {Patches.PortalClonesError}");
                PortalRasterSkip.Patch(new Harmony(Info.Metadata.GUID + ".portalskip"));
                Logger.LogInfo(PortalRasterSkip.Hooked
                    ? "Portal raster skip hook installed (PortalRenderV2.Render)"
                    : $"Portal raster skip not hooked: {PortalRasterSkip.Error}");
                if (_hdrInstalled)
                    HdrGameTarget.Patch(new Harmony(Info.Metadata.GUID + ".hdr"), Logger);
            }

            _cmd = new CommandBuffer { name = "UltraRT" };
            _lightBuffer = new ComputeBuffer(1024, 16);
            _lightMaskBuffer = new ComputeBuffer(MaxLights, sizeof(uint));
            _lightSampling = new LightSampling(MaxLights) { Settings = _lightSamplingSettings };
            _lightSampling.SetGridShader(_lightGridCs);
            _emissive = new EmissiveLights(Logger)
            {
                Settings = _emissiveSettings,
                LightScaleOf = EmitterLightScale,
                PowerOf = HandoverPower,
                BakedPowerOf = HandoverBakedPower,
                IsPowerPart = HandoverIsPart,
                IsAtlasPart = m => _proxies != null && _proxies.AtlasPartName(m) != null,
            };

            var go = new GameObject("UltraRT.Host") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _host = go.AddComponent<CoroutineHost>();
            _host.OnUpdate = OnUpdate;
            _host.OnGui = DrawHud;
            AttachSettings();
            ParsePresetArgs();

            SceneManager.sceneUnloaded += s => Logger.LogInfo($"sceneUnloaded '{s.name}'");
            SceneManager.activeSceneChanged += (_, to) =>
            {
                Logger.LogInfo($"Scene -> {to.name} ({SafeCurrentScene()})");
                CineOnSceneChanged();
                ResetScene();
                _host.StartCoroutine(BuildWhenLoaded());
            };
            if (!_noHook) Camera.onPreRender += OnCameraPreRender;

            if (!StartBenchIfRequested() && !string.IsNullOrEmpty(_autoScene))
                _host.StartCoroutine(AutoRun());
        }

        GameObject IdleHost()
        {
            var go = new GameObject("UltraRT.Host") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(go);
            _host = go.AddComponent<CoroutineHost>();
            return go;
        }

        void StayIdle(bool bundleMissing)
        {
            var (headline, body) = StartupNotice.Reason(bundleMissing, _bundlePath);
            var message = headline ?? "UltraRT is off";
            var detail = headline == null ? "" : body;
            Logger.LogWarning(message + ". UltraRT is idle. " + detail.Replace("\n\n", " ").Replace('\n', ' '));

            if (_host == null) IdleHost();
            // A real player should see why their card fell back instead of finding
            // out through a black window later. A bench launch keeps its output
            // unchanged unless the notice is asked for.
            var commandLine = Environment.GetCommandLineArgs();
            var forceNotice = commandLine.Any(a => a.Equals("-ultrart-startup-notice", StringComparison.OrdinalIgnoreCase));
            if (!BenchLaunch || forceNotice) StartupNotice.Show(_host.gameObject, message, detail);
        }

        void ParseArgs()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string Next() => ++i < args.Length ? args[i] : null;
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-scene": _autoScene = Next(); break;
                    case "-ultrart-view":
                        var v = Next(); if (int.TryParse(v, out int vi)) { _mode = vi; break; }
                        var fromName = ModeIndex(v); _mode = fromName >= 0 ? fromName : _mode; break;
                    case "-ultrart-scale":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _scale); break;
                    case "-ultrart-accumulate": _accumulate = true; break;
                    case "-ultrart-quit": _quit = true; break;
                    case "-ultrart-off": _viewEnabled = false; break;
                    case "-ultrart-skinned-visible": SceneProxies.SkinnedProxiesVisible = true; break;
                    case "-ultrart-skinned-noupdate": SceneProxies.SkinnedTransformUpdates = false; break;
                    case "-ultrart-nodisplace": SceneProxies.DisplacementBuild = false; break;
                    case "-ultrart-nostaticlift": SceneProxies.LiftStaticDisplaced = false; break;
                    case "-ultrart-nostaticlift-opaque": SceneProxies.LiftStaticOpaque = false; break;
                    case "-ultrart-displace-range":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _displaceRange); break;
                    case "-ultrart-spawn-test": _spawnTest = true; break;
                    case "-ultrart-gputimer": _useGpuTimer = true; break;
                    case "-ultrart-nomerge": SceneProxies.NoSubmeshMerge = true; break;
                    case "-ultrart-ccw": SceneProxies.FrontCounterClockwise = true; break;
                    case "-ultrart-relight-falloff":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _relightFalloff); break;
                    case "-ultrart-relight-fill":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _relightFillCut); break;
                    case "-ultrart-relight-ambient":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _relightAmbientCut); break;
                    case "-ultrart-relight-exposure":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _relightExposure); break;
                    case "-ultrart-relight-white":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _relightWhite); break;
                    case "-ultrart-light-radius":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _lightRadius); break;
                    case "-ultrart-nofixtureshadows": _fixtureShadows = false; break;
                    // Values 1..4
                    case "-ultrart-aux-every":
                        if (int.TryParse(Next(), out int ae)) _auxEvery = Mathf.Clamp(ae, 1, 4);
                        break;
                    case "-ultrart-nofixturelift": _fixtureLift = false; break;
                    case "-ultrart-noorbemitters": SceneProxies.OrbEmitters = false; break;
                    case "-ultrart-beside": _besideV1 = true; break;
                    case "-ultrart-noorbholders": SceneProxies.OrbHolders = false; break;
                    case "-ultrart-noorbshells": SceneProxies.OrbShells = false; break;
                    case "-ultrart-orb-light":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _orbLightScale); break;
                    case "-ultrart-nolightoverrides": _lightOverrides = false; break;
                    case "-ultrart-classify-lights": _classifyLights = true; break;
                    case "-ultrart-lights-preview": _lightsPreview = true; break;
                    case "-ultrart-noenemyglow": _enemyGlowSettings.enabled = false; break;
                    case "-ultrart-noveils": SceneProxies.Veils.enabled = false; break;
                    case "-ultrart-enemy-survey": _enemySurvey = true; break;
                    case "-ultrart-light-census": _lightCensus = true; break;
                    case "-ultrart-logfixtures": _logFixtures = true; break;
                    case "-ultrart-log-light-toggles": _logLightToggles = true; break;
                    case "-ultrart-noportals": _portals = false; break;
                    case "-ultrart-noportallayer": SceneProxies.TracePortalLayer = false; break;
                    case "-ultrart-portal-hops": int.TryParse(Next(), out _portalHops); break;
                    case "-ultrart-rtmirrors": _rtMirrors = true; break;
                    case "-ultrart-portal-raster-skip":
                        string rsMode = (Next() ?? "").ToLowerInvariant();
                        _portalRasterSkip = rsMode != "off" && rsMode != "0" && rsMode != "false";
                        break;
                    case "-ultrart-merge-static-dynamic":
                        string msMode = (Next() ?? "").ToLowerInvariant();
                        _mergeStaticDynamic = msMode != "off" && msMode != "0" && msMode != "false";
                        break;
                    case "-ultrart-portal-lights":
                        string plMode = (Next() ?? "").ToLowerInvariant();
                        _portalLights = plMode != "off" && plMode != "0" && plMode != "false";
                        break;
                    case "-ultrart-noplayer": SceneProxies.TracePlayerModel = false; break;
                    case "-ultrart-v1-unlit":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out SceneProxies.PlayerModelUnlit); break;
                    case "-ultrart-player-rays": int.TryParse(Next(), out _playerRays); break;
                    case "-ultrart-v1-glow":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _v1Glow); break;
                    case "-ultrart-v1-noheld": _v1HeldItem = false; break;
                    case "-ultrart-v1-held-size":
                        if (float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out float heldSize))
                            _v1HeldSize = Mathf.Max(0f, heldSize);
                        break;
                    case "-ultrart-v1-eye-glow":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _v1EyeGlow); break;
                    case "-ultrart-v1-weapon-glow":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _v1WeaponGlow); break;
                    case "-ultrart-handover-tint":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _handoverTint); break;
                    case "-ultrart-norain": _rainOn = false; break;
                    case "-ultrart-notexscroll": _texScroll = false; break;
                    case "-ultrart-player-noanimate": SceneProxies.PlayerAlwaysAnimate = false; break;
                    case "-ultrart-lights":
                        var la = (Next() ?? "").ToLowerInvariant();
                        switch (la)
                        {
                            case "ref": _lightSamplingSettings.mode = LightSamplingMode.Reference; break;
                            case "ris": _lightSamplingSettings.mode = LightSamplingMode.Ris; break;
                            case "restir":
                                Logger.LogWarning("-ultrart-lights restir: ReSTIR was removed on 2026-11-19 (docs/light-sampling.md); using ris");
                                _lightSamplingSettings.mode = LightSamplingMode.Ris;
                                break;
                            default: Logger.LogWarning($"-ultrart-lights '{la}': expected ref | ris; keeping {_lightSamplingSettings.mode}"); break;
                        }
                        break;
                    case "-ultrart-ris-m": int.TryParse(Next(), out _lightSamplingSettings.candidates); break;
                    case "-ultrart-noemissive": _emissiveSettings.enabled = false; break;
                    case "-ultrart-emissive-scale":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float,
                            System.Globalization.CultureInfo.InvariantCulture, out _emissiveSettings.lightScale); break;
                    case "-ultrart-static-always": SceneProxies.StaticActivation = false; break;
                    case "-ultrart-static-level": if (int.TryParse(Next(), out int sl)) SceneProxies.ForceGroupLevel = sl; break;
                    case "-ultrart-static-budget": if (int.TryParse(Next(), out int sb)) SceneProxies.StaticRecordBudget = sb; break;
                    case "-ultrart-nohook": _noHook = true; break;
                    case "-ultrart-pose": _capturePose = Next(); break;
                    case "-ultrart-gputimer-flags": Environment.SetEnvironmentVariable("ULTRART_GPUTIMER_FLAGS", Next()); break;
                    case "-ultrart-noreflections": _reflSettings.enabled = false; break;
                    case "-ultrart-refl-strength":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _reflSettings.reflStrength); break;
                    case "-ultrart-spec-weight":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _reflSettings.specWeight); break;
                    case "-ultrart-refl-cache":
                        var rc = Next(); _reflSettings.cacheShading = rc == "off" ? 0 : rc == "always" ? 2 : 1; break;
                    case "-ultrart-matdump": SceneProxies.DumpMaterialClasses = true; break;
                    case "-ultrart-viewprobe": SceneProxies.ViewProbe = true; break;
                    case "-ultrart-skin-probe": SceneProxies.SkinProbeFilter = Next(); break;
                    case "-ultrart-glow-smooth": _smoothGlow = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase); break;
                    case "-ultrart-nomatsync": SceneProxies.MaterialSync = false; break;
                    case "-ultrart-novertexblend": SceneProxies.VertexBlendTextures = false; break;
                    case "-ultrart-nomotion": MotionVectors.Enabled = false; break;
                    case "-ultrart-guard":
                        float.TryParse(Next(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _guardX);
                        _guardY = _guardX;
                        if (i + 1 < args.Length && float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float gyv)) { _guardY = gyv; i++; }
                        break;
                    case "-ultrart-motion-probe": SceneProxies.MotionProbe = true; break;
                    case "-ultrart-motion-probe-filter": SceneProxies.MotionProbe = true; SceneProxies.MotionProbeFilter = Next(); break;
                    case "-ultrart-trace-proxies": SceneProxies.TraceFilter = Next(); break;
                    case "-ultrart-trace-skinned": SceneProxies.TraceSkinned = true; break;
                    case "-ultrart-noblaspatch": UnityBlasPatch.Enabled = false; break;
                    case "-ultrart-game-dither":
                        string dm = (Next() ?? "").ToLowerInvariant();
                        _gameDither = dm != "off" && dm != "0" && dm != "false"; break;
                    case "-ultrart-enemy-outlines":
                        string em = (Next() ?? "").ToLowerInvariant();
                        _enemyOutlines = _enemyOutlinesDefault = em != "off" && em != "0" && em != "false"; break;
                    case "-ultrart-output-dither":
                        string om = (Next() ?? "").ToLowerInvariant();
                        _outputDither = om != "off" && om != "0" && om != "false"; break;
                }
            }
            _scale = Mathf.Clamp(_scale, 0.1f, 1f);
            _mode = Mathf.Clamp(_mode, 0, Modes.Length - 1);
        }
    }
}
