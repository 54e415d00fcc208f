/*
 * Loads the ray-tracing shader bundle and hands its shaders to the plugin's helpers. It also runs
 * the per-frame updates and hotkeys, tears down and rebuilds the ray-traced scene proxies, and
 * packs the scene's Unity lights into the GPU light buffer. ReloadShaders resets the scene before
 * it unloads the old bundle. LoadShaders then fills the fields again, and the BuildWhenLoaded
 * coroutine rebuilds the proxies once no scene load is pending. In dev builds OnUpdate polls the
 * bundle file's write time and takes that same reload path. GatherLights times GatherLightsBody in
 * ten marked steps, and GatherLightsBody writes four Vector4 per light through PackSceneLight,
 * surface lights first and medium-only lights after _surfLightCount.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using UltraRT.Bench;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;

namespace UltraRT
{
    public partial class Plugin
    {
        // ---------------------------------------------------------------- shaders

        private bool LoadShaders()
        {
            // A missing file returns false before any field is touched, so the caller starts no
            // scene build.
            if (!File.Exists(_bundlePath))
            {
                Logger.LogError("Shader bundle missing: " + _bundlePath);
                return false;
            }
            var bundle = AssetBundle.LoadFromMemory(File.ReadAllBytes(_bundlePath));
            if (bundle == null)
            {
                Logger.LogError("Could not load shader bundle at " + _bundlePath);
                return false;
            }
            // Shaders are matched by exact asset name, so a renamed asset is reported as MISSING
            // below.
            var rtShaders = bundle.LoadAllAssets<RayTracingShader>();
            var debugView = rtShaders.FirstOrDefault(s => s.name == "DebugView");
            var pathTrace = rtShaders.FirstOrDefault(s => s.name == "PathTrace");
            var shaders = bundle.LoadAllAssets<Shader>();
            var proxy = shaders.FirstOrDefault(s => s.name == "UltraRT/Proxy");
            var composite = shaders.FirstOrDefault(s => s.name == "UltraRT/Composite");
            _skyConvertShader = shaders.FirstOrDefault(s => s.name == "Hidden/UltraRT/SkyConvert");
            // This runs right after _skyConvertShader is replaced, so sky data cached from the
            // previous bundle is dropped along with the old shader.
            ReleaseSkyLatLong();
            // The portal shader is optional: a null value only logs a warning and does not fail
            // the load.
            SceneProxies.PortalShader = shaders.FirstOrDefault(s => s.name == "UltraRT/Portal");
            if (SceneProxies.PortalShader == null)
                Logger.LogWarning("UltraRT/Portal missing from the bundle: portals are not traced");
            var denoise = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Denoise");
            var reflections = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Reflections");
            Logger.LogInfo("Bundle loaded: DebugView=" + (debugView ? "ok" : "MISSING")
                + " PathTrace=" + (pathTrace ? "ok" : "MISSING")
                + " proxy=" + (proxy ? (proxy.isSupported ? "ok" : "UNSUPPORTED") : "MISSING")
                + " Denoise=" + (denoise ? "ok" : "MISSING")
                + " Composite=" + (composite ? "ok" : "MISSING")
                + " Reflections=" + (reflections ? "ok" : "MISSING"));
            // Six shaders are required. If any is absent, the bundle is unloaded with its assets
            // and false is returned before the composite material, denoiser and filters are
            // replaced, so those keep their previous objects.
            if (debugView == null || pathTrace == null || proxy == null || denoise == null || composite == null || reflections == null)
            {
                bundle.Unload(true);
                return false;
            }

            // Unity materials are not garbage collected, so the previous composite material is
            // destroyed before a new one is made.
            if (_compositeMat != null) Destroy(_compositeMat);
            _compositeMat = new Material(composite) { name = "UltraRT Composite" };

            // The denoiser settings are read before Dispose and copied onto the new instance
            // further down, so user tweaks survive a reload.
            var denoiserSettings = _denoiser?.Settings;
            _denoiser?.Dispose();
            _denoiser = new Denoiser(denoise);
            _hdrSceneCs = denoise;
            // A value of -1 means this Denoise shader has no HdrScene kernel.
            _hdrSceneKernel = denoise.HasKernel("HdrScene") ? denoise.FindKernel("HdrScene") : -1;

            var upsample = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Upsample");
            var upsamplerSettings = _upsampler?.Settings;
            _upsampler?.Dispose();
            // The upsampler is optional: without it the field is null, and saved settings carry
            // over only when both the old and new upsamplers exist.
            _upsampler = upsample != null ? new TemporalUpsampler(upsample) : null;
            if (_upsampler == null)
                Logger.LogWarning("Upsample compute shader missing from bundle: replace modes use the 2x2 depth-guided composite");
            else if (upsamplerSettings != null)
                _upsampler.Settings = upsamplerSettings;

            _motionCopy = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "MotionCopy");
            if (_motionCopy == null)
                Logger.LogWarning("MotionCopy compute shader missing from bundle: skinned meshes get root motion only");

            _displaceCs = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Displace");
            if (_displaceCs == null)
                Logger.LogWarning("Displace compute shader missing from bundle: VERTEX_DISPLACEMENT geometry traces its rest pose");
            // A proxy set that is already built gets the new displacement shader. The
            // null-conditional covers the case where no scene exists yet.
            _proxies?.SetDisplaceShader(_displaceCs);

            _lightGridCs = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "LightGrid");
            if (_lightGridCs == null)
                Logger.LogWarning("LightGrid compute shader missing from bundle: RIS uses global alias table only");
            _lightSampling?.SetGridShader(_lightGridCs);

            // The denoiser settings saved above are restored here, onto the Denoiser created
            // earlier in this method.
            if (denoiserSettings != null) _denoiser.Settings = denoiserSettings;
            _reflFilter?.Dispose();
            _reflFilter = new ReflectionFilter(reflections);

            // The remaining loaders each pull their own shaders from the same bundle;
            // LoadEffectShaders instead takes the Shader array already loaded above.
            LoadCacheShaders(bundle);
            LoadExposureShader(bundle, denoise);
            LoadTransparentShaders(bundle);
            LoadLavaShader(bundle);
            LoadVolumetricsShaders(bundle);
            LoadVeilShaders(bundle);
            LoadCutoutShader(bundle);
            LoadViewmodelShaders(bundle);
            LoadDlssShader(bundle);
            LoadEffectShaders(shaders);
            LoadVfxShaders(bundle);
            LoadWetShaders(bundle);
            LoadStainShader(bundle);
            LoadStainedGlassShader(bundle);

            // The bundle and core shaders are stored only after every loader has run. _bundleStamp
            // keeps the file time that OnUpdate compares against to detect a changed bundle.
            _bundle = bundle;
            _debugShader = debugView;
            _ptShader = pathTrace;
            _ptCountShader = rtShaders.FirstOrDefault(s => s.name == "PathTraceCount");
            _proxyShader = proxy;
            _bundleStamp = File.GetLastWriteTimeUtc(_bundlePath);
            return true;
        }

        /// <summary>
        /// The order matters: ResetScene disposes the proxies built with the old shaders before the
        /// old bundle and its assets are unloaded.
        /// </summary>
        private void ReloadShaders()
        {
            Logger.LogInfo("Reloading shader bundle...");
            ResetScene();
            if (_bundle != null) _bundle.Unload(true);
            _bundle = null;
            _ptCountShader = null;
            _debugShader = _ptShader = null;
            _proxyShader = null;
            // If loading fails, the shader fields stay null and no rebuild is started.
            if (LoadShaders())
                _host.StartCoroutine(BuildWhenLoaded());
        }

        // ---------------------------------------------------------------- update

        private void OnUpdate()
        {
            // These updates run outside the try block, so they still run each frame even when the
            // guarded calls below throw.
            UpdateHotkeyGuard();
            UpdateRecorder();
            CineUpdate();
            UpdateEffects();
            UpdateShaftFakes();
            UpdateParticles();
            UpdateConeGain();
            MaterialsUpdate();
            HdrTick();
            // An InvalidOperationException from the hotkeys, light editor, classifier or DLSS
            // update is swallowed, so the menu update and bundle check still run that frame.
            try
            {
                if (_keysLive) PlayerAndDevHotkeys();
                LightEditorUpdate();
                LightClassifierUpdate();
                DlssUpdate();
            }
            catch (InvalidOperationException)
            {
            }
            _menu?.Update();

            // Dev builds reload the shader bundle when it changes on disk.
            if (DevHotkeysActive && Time.realtimeSinceStartup >= _nextBundleCheck)
            {
                // The file check is throttled to once every half second of real time.
                _nextBundleCheck = Time.realtimeSinceStartup + 0.5f;
                try
                {
                    var stamp = File.GetLastWriteTimeUtc(_bundlePath);
                    // A reload needs a new write time and a file older than 0.5 s. Example: a
                    // write at T is skipped by a check at T+0.3 and reloaded at T+0.8, so a file
                    // still being written is not read early.
                    if (stamp != _bundleStamp && (DateTime.UtcNow - stamp).TotalSeconds > 0.5)
                        ReloadShaders();
                }
                catch (IOException)
                {
                }
            }
        }

        private void PlayerAndDevHotkeys()
        {
            // The temporal helpers are reset on toggle so that history gathered before the switch
            // is not blended in.
            if (Input.GetKeyDown(KeyCode.F7) && !CtrlHeld() && !ShiftHeld())
            {
                _viewEnabled = !_viewEnabled;
                _denoiser?.Reset();
                _lightSampling?.Reset();
                _reflFilter?.Reset();
                Logger.LogInfo("View " + (_viewEnabled ? "on" : "off"));
            }
            ExposureHotkeys();
            // F4 only rules out Ctrl, so Shift+F4 also toggles reflections.
            if (Input.GetKeyDown(KeyCode.F4) && !CtrlHeld())
            {
                _reflSettings.enabled = !_reflSettings.enabled;
                _reflFilter?.Reset();
                Logger.LogInfo("Reflections: " + (_reflSettings.enabled ? "on" : "off"));
                Toast("Reflections " + (_reflSettings.enabled ? "on" : "off") + " (F4)");
            }
            SkyHotkeys();
            if (Input.GetKeyDown(KeyCode.F5) && !CtrlHeld())
            {
                _emissiveSettings.enabled = !_emissiveSettings.enabled;
                _lightSampling?.Reset();
                _denoiser?.Reset();
                Logger.LogInfo("Emissive lights: " + (_emissiveSettings.enabled ? "on" : "off"));
            }
            VolumetricsHotkeys();
            ViewmodelHotkeys();
            VfxHotkeys();
            // Dev-only keys pass through DevKey together with their key name.
            if (DevKey(Input.GetKeyDown(KeyCode.F6) && !CtrlHeld(), "F6"))
            {
                // Modulo 2 cycles through the first two LightSamplingMode values: 0 to 1, then
                // back to 0.
                _lightSamplingSettings.mode = (LightSamplingMode)(((int)_lightSamplingSettings.mode + 1) % 2);
                _lightSampling?.Reset();
                Logger.LogInfo($"Light sampling: {_lightSamplingSettings.mode}");
            }
            if (Input.GetKeyDown(KeyCode.PageDown)) CycleMode(1);
            if (Input.GetKeyDown(KeyCode.PageUp)) CycleMode(-1);
            if (DevKey(Input.GetKeyDown(KeyCode.F9) && !CtrlHeld(), "F9")) ReloadShaders();
            // This toggle is ignored when the bundle had no Upsample shader.
            if (DevKey(Input.GetKeyDown(KeyCode.F2) && !CtrlHeld() && !ShiftHeld(), "F2") && _upsampler != null)
            {
                _upsampler.Settings.enabled = !_upsampler.Settings.enabled;
                string state = _upsampler.Settings.enabled ? "on" : "off (2x2 depth-guided)";
                Logger.LogInfo("Temporal upsampling: " + state);
                Toast("Temporal upsampling " + state + " (F2)");
            }
            CacheHotkeys();
        }

        // ---------------------------------------------------------------- scene proxies

        private void ResetScene()
        {
            // Everything tied to the built scene is cleared here, so a later BuildWhenLoaded
            // starts from empty state.
            _effectGeometry?.SceneReset(null);
            if (_proxies != null)
            {
                var sw = Stopwatch.StartNew();
                Logger.LogInfo("ResetScene: disposing RT scene...");
                _proxies.Dispose();
                Logger.LogInfo($"ResetScene: disposed in {sw.Elapsed.TotalMilliseconds:F1} ms");
            }
            _proxies = null;
            // The PortalRasterSkip statics are cleared so they do not keep pointing at the
            // disposed proxies.
            PortalRasterSkip.Active = false;
            // The slow-log counters are reset so each scene gets its own log budget.
            _glSlowLogs = 0;
            _longFrameLogs = 0;
            PortalRasterSkip.Proxies = null;
            // Spawn collection stops until the next build turns it back on. The queue, cursor and
            // seen set are cleared together so the cursor stays a valid index into the queue.
            Patches.CollectSpawns = false;
            Patches.PendingSpawns.Clear();
            _spawnCursor = 0;
            _spawnSeen.Clear();
            _accumFrames = 0;
            _denoiser?.Reset();
            _lightSampling?.Reset();
            _reflFilter?.Reset();
            _emissive?.Clear();
            _radianceCache?.Reset();
            _autoExposure?.Reset();
            _volumetrics?.Reset();
            _lightShafts?.Clear();
            _vfx?.Reset();
            ViewmodelReset();
            LightOverridesReset();
            SgClear();
            _sgBuiltFor = null;
        }

        private IEnumerator BuildWhenLoaded()
        {
            // Wait a frame, then for the pending scene to finish loading.
            yield return null;
            while (SceneHelper.PendingScene != null) yield return null;
            // The extra wait uses real time, so it is unaffected by Time.timeScale.
            yield return new WaitForSecondsRealtime(1.0f);
            // The coroutine exits when a scene is already built, for example by an earlier
            // coroutine, or when the proxy shader did not load.
            if (_proxies != null || _proxyShader == null) yield break;
            if (_noScene)
            {
                Logger.LogInfo("RT scene build skipped (ray tracing unavailable or -ultrart-minimal)");
                yield break;
            }
            try
            {
                var sw = Stopwatch.StartNew();
                // The game's CameraController camera is preferred, then a camera named Main
                // Camera, then Camera.main. Its culling mask picks the traced layers, and -1 (all
                // layers) is used when no camera is found.
                var mainCam = MonoSingleton<CameraController>.Instance != null ? MonoSingleton<CameraController>.Instance.cam : null;
                var cam = mainCam != null ? mainCam : (Camera.allCameras.FirstOrDefault(c => c.name == "Main Camera") ?? Camera.main);
                Logger.LogInfo($"RT layer mask from {(cam != null ? Bench.GameControl.PathOf(cam.transform) : "none")}: 0x{(cam != null ? cam.cullingMask : -1):X8}");
                SceneProxies.MergeStaticDynamic = _mergeStaticDynamic;
                SceneProxies.WarmHitGroups = _warmHitGroups;
                // The warm-up shader list is rebuilt on every build, so it holds the shaders of
                // the current bundle.
                SceneProxies.WarmHitShaders.Clear();
                SceneProxies.WarmHitShaders.Add(_proxyShader);
                SceneProxies.WarmHitShaders.Add(_effectProxyShader);
                SceneProxies.WarmHitShaders.Add(SceneProxies.LavaShader);
                SceneProxies.WarmHitShaders.Add(SceneProxies.PortalShader);
                // The callbacks are set in the object initializer, so they are in place before
                // Build runs.
                _proxies = new SceneProxies(Logger, _proxyShader, cam != null ? cam.cullingMask : -1, _motionCopy)
                {
                    EmitterGlowOf = EmitterGlow,
                    AtlasPartWanted = AtlasPartWanted,
                    CubeToLatLong = CubeLatLong,
                    EmitterGlowAt = EmitterGlowAt,
                };
                _proxies.SetDisplaceShader(_displaceCs);
                _proxies.Build();
                _emissive.Build(_proxies);
                // Enemies already present when the scene is built are tracked here; later spawns
                // arrive through the spawn queue.
                if (_effectGeometry != null)
                    foreach (var enemy in FindObjectsByType<EnemyIdentifier>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
                        _effectGeometry.TrackEnemyHierarchy(enemy.gameObject);
                // Clear any spawns queued during level load.
                Patches.PendingSpawns.Clear();
                _spawnCursor = 0;
                _spawnSeen.Clear();
                // Collection is turned on only after the clear, so spawns queued during level load
                // are dropped and later ones are kept.
                Patches.CollectSpawns = true;
                _nextRescan = Time.realtimeSinceStartup + RescanInterval;
                Logger.LogInfo($"Scene RT setup took {sw.Elapsed.TotalMilliseconds:F0} ms");
                LogLightingEnvironment();
            }
            catch (Exception ex)
            {
                // On failure ResetScene disposes any partial proxies and leaves _proxies null, so
                // a later build can try again.
                Logger.LogError($"Proxy build failed: {ex}");
                ResetScene();
            }
        }

        // ---------------------------------------------------------------- lights

        private void GlMark(int step, ref long t)
        {
            // The time since t is added to slot step, then t moves to now, so consecutive marks
            // split the call into back-to-back intervals.
            long now = Perf.Now;
            _glTicks[step] += now - t;
            t = now;
        }

        private void GatherLights()
        {
            // The per-step counters are zeroed on every call, so the slow log shows only this
            // frame's timings.
            Array.Clear(_glTicks, 0, _glTicks.Length);
            long t = Perf.Now;
            long gt0 = t;
            GatherLightsBody(ref t);
            double total = (Perf.Now - gt0) * Perf.TickMs;
            // Calls over 4 ms are logged, at most 40 times per scene, because ResetScene zeroes
            // _glSlowLogs.
            if (total > 4 && _glSlowLogs < 40)
            {
                _glSlowLogs++;
                var sb = new StringBuilder();
                sb.Append($"Lights section slow: {total:F2} ms at frame {Time.frameCount} ({_activeLights.Count} active of {_proxies.Lights.Count} tracked, {_glPacked} scene lights packed, {_lightCount} in all, enemy glow {EnemyGlowLights}):");
                for (int i = 0; i < _glTicks.Length; i++)
                    sb.Append($" {GlStepNames[i]} {_glTicks[i] * Perf.TickMs:F2}");
                Logger.LogInfo(sb.ToString());
            }
        }

        private void GatherLightsBody(ref long gt)
        {
            // ---- Sky material, for the sun.
            if (Time.realtimeSinceStartup >= _nextLightScan)
            {
                // Once a second of real time, stale lights are pruned and the sky material is
                // looked up again near the camera.
                _nextLightScan = Time.realtimeSinceStartup + 1.0f;
                _proxies.PruneLights();
                _skyMaterial = FindSkyMaterial(_proxies.SkyRenderers, _camera != null ? _camera.transform.position : (Vector3?)null);
                // The sky material is logged only when it changes, and at most 16 times.
                if (_skyMaterial != _skyLogged && _skyLogs < 16)
                {
                    _skyLogs++;
                    _skyLogged = _skyMaterial;
                    LogSkyMaterial(_skyMaterial);
                }
            }
            // The active list is rebuilt every 0.25 s, or at once when _proxies is a different
            // object, so lights from a disposed scene are never used. The version bump tells
            // readers the list has changed.
            if (Time.realtimeSinceStartup >= _nextActiveLights || !ReferenceEquals(_activeLightsOwner, _proxies))
            {
                _nextActiveLights = Time.realtimeSinceStartup + 0.25f;
                _activeLightsOwner = _proxies;
                _activeLights.Clear();
                _activeLightsVersion++;
                foreach (var l in _proxies.Lights)
                    if (l != null && l.isActiveAndEnabled) _activeLights.Add(l);
                if (_logLightToggles) LogLightToggles();
            }
            GlMark(0, ref gt);

            UpdateFixtureLifts();

            // Every 3 s, log the scene lights near the camera.
            if (_logFixtures && _camera != null && Time.realtimeSinceStartup > _nextLightDump)
            {
                _nextLightDump = Time.realtimeSinceStartup + 3f;
                Logger.LogInfo($"--- lights near camera {_camera.transform.position}");
                LogLightsNear(_camera.transform.position, 25f);
                LogEnclosing(_camera.transform.position);
                if (_proxies != null)
                    foreach (var c in _proxies.DescribeVisibleAround(_camera.transform.position))
                        Logger.LogInfo("proxy around camera: " + c);
                if (_proxies != null)
                    foreach (var s in _proxies.DescribeSkinnedNear(_camera.transform.position, 30f))
                        Logger.LogInfo("skinned near camera: " + s);
            }

            // The count and per-light medium factors are reset each frame before packing begins.
            _lightCount = 0;
            for (int i = 0; i < _lightMedium.Length; i++) _lightMedium[i] = 1f;
            BeginLightOverrides();
            _proxies.UpdateOrbHolders();
            GlMark(1, ref gt);

            // The brightest directional light that does not shine upward is the sun.
            Light mainSun = null;
            float sunBest = -1f;
            foreach (var l in _activeLights)
            {
                if (l == null || l.type != LightType.Directional || !l.isActiveAndEnabled || l.intensity <= 0f) continue;
                // Here -forward.y is the height of the direction toward the light. A light
                // pointing straight down gives 1 and is kept; a light with forward.y of 0.5 gives
                // -0.5 and is skipped because it shines upward.
                if (-l.transform.forward.y < -0.05f)
                    continue;
                // The weight is Rec. 709 luminance times intensity, so white at intensity 2 weighs
                // 2.0.
                float w = (0.2126f * l.color.r + 0.7152f * l.color.g + 0.0722f * l.color.b) * l.intensity;
                if (w > sunBest) { sunBest = w; mainSun = l; }
            }

            _mediumOnly.Clear();
            _handedOff.Clear();
            GlMark(2, ref gt);
            foreach (var l in _activeLights)
            {
                // Once MaxLights is reached, the remaining lights in list order are dropped for
                // this frame.
                if (_lightCount >= MaxLights) break;
                if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f) continue;
                var rl = ResolveLight(l);
                // Disabled, zero-toggled, solo-hidden and fit-skipped lights are not packed. Those
                // whose override is still enabled, with Toggle > 0, HandedFull > 0 and Surfaces
                // set, are recorded in _handedOff.
                if (rl != null && (rl.Disabled || rl.Intensity * rl.Toggle <= 0f) || SoloHides(l) || ReferenceEquals(l, _fitSkip))
                {
                    if (rl != null && !rl.Disabled && rl.Toggle > 0f && rl.HandedFull > 0f && rl.Surfaces && !SoloHides(l) && !ReferenceEquals(l, _fitSkip))
                        _handedOff.Add(l);
                    continue;
                }
                // A light that does not light surfaces is kept for the second pass only when
                // Medium > 0; otherwise it is dropped.
                if (rl != null && !rl.Surfaces)
                {
                    // Medium-only lights are packed after the surface lights.
                    if (rl.Medium > 0f) _mediumOnly.Add(l);
                    continue;
                }
                // Lights owned by the effect-light set are not packed as scene lights.
                if (_effectLights != null && _effectLights.OwnsLight(l)) continue;
                PackSceneLight(l, rl, mainSun);
            }
            // _glPacked counts only the scene lights from this loop, for the slow-frame log.
            _glPacked = _lightCount;
            GlMark(3, ref gt);
            DimLavaLights();
            GlMark(4, ref gt);
            AppendAddedLights();
            GlMark(5, ref gt);
            AppendEffectLights();
            GlMark(6, ref gt);
            AppendEnemyGlowLights();
            GlMark(7, ref gt);
            AppendPortalLightImages();
            GlMark(8, ref gt);
            // Slots below _surfLightCount hold surface lights; the medium-only lights are packed
            // from this index on.
            _surfLightCount = _lightCount;
            foreach (var l in _mediumOnly)
            {
                if (_lightCount >= MaxLights) break;
                PackSceneLight(l, ResolveLight(l), mainSun);
            }

            FlagPlayerLights();

            // n is at least 1, so every upload sends at least one entry even when no light was
            // packed.
            int n = Math.Max(1, _lightCount);
            // In linear mode the GPU copy of the light colors is converted to
            // linear space; the CPU data stays as it is.
            if (_preLinearLights && LinearActive)
            {
                // The whole range is copied first, then only the colors at i*4+1 are raised to the
                // power 2.2, with alpha kept. For example, 0.5 becomes about 0.218, and a value of
                // zero or less becomes 0.
                Array.Copy(_lightData, _lightDataGpu, n * 4);
                for (int i = 0; i < _lightCount; i++)
                {
                    var col = _lightDataGpu[i * 4 + 1];
                    _lightDataGpu[i * 4 + 1] = new Vector4(
                        col.x > 0f ? Mathf.Pow(col.x, 2.2f) : 0f,
                        col.y > 0f ? Mathf.Pow(col.y, 2.2f) : 0f,
                        col.z > 0f ? Mathf.Pow(col.z, 2.2f) : 0f,
                        col.w);
                }
                _lightBuffer.SetData(_lightDataGpu, 0, 0, n * 4);
                // The global flag tells the shaders whether the colors they read are already
                // linear.
                Shader.SetGlobalFloat(UltraRTLinearLightsId, 1f);
            }
            else
            {
                _lightBuffer.SetData(_lightData, 0, 0, n * 4);
                Shader.SetGlobalFloat(UltraRTLinearLightsId, 0f);
            }
            // BakedLayerBits runs over the same n entries before the masks are uploaded.
            BakedLayerBits(n);
            _lightMaskBuffer.SetData(_lightMasks, 0, 0, n);
            GlMark(9, ref gt);
        }

        /// <summary>
        /// Writes one light at slot _lightCount: four Vector4 in _lightData (position and range, or
        /// negated direction; color times intensity; forward plus lift; type parameters), plus its
        /// mask, Light reference and placed flag. Only after that is _lightCount advanced.
        /// </summary>
        private void PackSceneLight(Light l, LightResolved rl, Light mainSun)
        {
            var ov = rl != null ? rl.Entry : null;
            var t = l.transform;
            Vector3 dir = t.forward;
            Color c = l.color * l.intensity;
            Vector3 pos = t.position;
            float lift = 0f;
            // An override offset takes precedence. Otherwise a fixture-lift entry adds its y to
            // the position and uses its w as the lift, or an enclosed static light gets
            // EnclosedLightRadius when fixture lift is on.
            if (ov != null) pos += LightOverrides.Vec(ov.Offset, Vector3.zero);
            else if (_fixtureLifts.TryGetValue(l, out var fz)) { pos.y += fz.y; lift = fz.w; }
            else if (_fixtureLift && _proxies.StaticEnclosed.Contains(l)) lift = EnclosedLightRadius;

            Vector4 d0, d1;
            switch (l.type)
            {
                case LightType.Directional:
                    // A directional light stores the direction toward the light with w 0. d1.z is
                    // 1 for an upward-shining light, 0.75 when suns are unshadowed or LowSideLight
                    // holds, and 0 otherwise.
                    d0 = new Vector4(-dir.x, -dir.y, -dir.z, 0f);
                    d1 = new Vector4(-1f, 1f,
                        -dir.y < -0.05f ? 1f : (_sunsUnshadowed || LowSideLight(l, mainSun) ? 0.75f : 0f), 0f);
                    break;
                case LightType.Spot:
                    // The range is clamped to 0.0001 so that a zero range is never stored.
                    d0 = new Vector4(pos.x, pos.y, pos.z, Mathf.Max(l.range, 0.0001f));
                    float oa = l.spotAngle * Mathf.Deg2Rad;
                    // Spot d1 holds the cosine of the half angle and the reciprocal of the gap to
                    // the quarter-angle cosine. For a 60° spot that gives 0.866 and
                    // 1/(0.966-0.866), about 10.
                    float co = Mathf.Cos(oa * 0.5f), ci = Mathf.Cos(oa * 0.25f);
                    d1 = new Vector4(co, 1f / Mathf.Max(ci - co, 1e-4f), 0f, 0f);
                    break;
                case LightType.Point:
                    d0 = new Vector4(pos.x, pos.y, pos.z, Mathf.Max(l.range, 0.0001f));
                    d1 = new Vector4(-1f, 1f, EyeLight(pos) ? 0.75f : 0f, 0f);
                    break;
                // Other light types return without writing anything, so _lightCount is not
                // advanced.
                default:
                    return;
            }

            int i = _lightCount * 4;
            _lightData[i] = d0;
            _lightData[i + 1] = new Vector4(c.r, c.g, c.b, 0f);
            _lightMasks[_lightCount] = (uint)l.cullingMask | BakedLightMask(l);
            _packedLights[_lightCount] = l;
            _lightData[i + 2] = new Vector4(dir.x, dir.y, dir.z, lift);
            _lightData[i + 3] = d1;
            // The orb shadow flag is set only when no other d1.z flag was written.
            if (d1.z == 0f && SceneProxies.OrbHolders && _proxies.OrbLights.Contains(l))
                _lightData[i + 3].z = OrbLightShadowFlag;
            // Overrides are applied after the base data is written, so ApplyResolved edits this
            // slot.
            if (rl != null) { if (rl.Changes || rl.Toggle != 1f) ApplyResolved(rl, l, _lightCount); }
            // The orb scale is applied after ApplyResolved, so it multiplies the overridden color.
            if (_orbLightScale != 1f && SceneProxies.OrbHolders && _proxies.OrbFixtureLights.Contains(l))
            {
                var lc = _lightData[i + 1];
                _lightData[i + 1] = new Vector4(lc.x * _orbLightScale, lc.y * _orbLightScale, lc.z * _orbLightScale, lc.w);
            }
            // A slot counts as placed when an override entry exists for the light.
            _lightPlaced[_lightCount] = ov != null;
            _lightCount++;
        }
    }
}
