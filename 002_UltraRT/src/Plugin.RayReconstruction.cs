/*
 * Holds the Plugin's diagnostic ray dispatches, whole-frame GPU timing hooks, scripted benchmark
 * and capture runs, the cutout pass switch and the DLSS Ray Reconstruction glue. RR is created
 * lazily and only once through EnsureRR; each frame RayReconstructionFor decides whether RR
 * handles the frame and pushes the current settings into _rr. While the native feature is still
 * being built in the background, that method returns false so UltraRT's denoiser stands in. After
 * more than 5 s without use, the feature is released. RunRayReconstruction dereferences _rr
 * without a null check, then executes it and runs auto exposure on the result. DlssUpdate handles
 * the toggle key, the start-up warm probe and the native log, and shares the _rrWasActive,
 * _rrLastUsed and _rrWarmSince state with these methods.
 */
using System;
using System.Collections;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;
using BepInEx;
using UltraRT.Bench;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ----- diagnostics ---------------------------------------------------

        void DiagDispatches(Matrix4x4 invViewProj)
        {
            // Without the debug shader nothing is recorded; the 1x1 target is created once on
            // first use and then reused.
            if (_debugShader == null) return;
            if (_diagTarget == null)
            {
                // Every dispatch below is 1x1x1, so a single texel is all the output needs; random
                // write is enabled so the ray-gen shader can write it.
                _diagTarget = new RenderTexture(1, 1, 0, RenderTextureFormat.ARGBHalf)
                {
                    enableRandomWrite = true,
                    name = "UltraRT Diag"
                };
                _diagTarget.Create();
            }
            // _diagNoHit swaps the UltraRTHit pass name for a different one, so the same
            // dispatches run with hit shaders looked up under that other pass.
            _debugShader.SetShaderPass(_diagNoHit ? "UltraRTDiagNoSuchPass" : "UltraRTHit");
            _cmd.SetRayTracingAccelerationStructure(_debugShader, "_Scene", _proxies.Rtas);
            _cmd.SetRayTracingTextureParam(_debugShader, "_Output", _diagTarget);
            _cmd.SetRayTracingMatrixParam(_debugShader, "_InvViewProj", invViewProj);
            _cmd.SetRayTracingVectorParam(_debugShader, "_CamPos", _camera.transform.position);
            _cmd.SetRayTracingIntParam(_debugShader, "_Mode", 1);
            _cmd.SetRayTracingFloatParam(_debugShader, "_DepthScale", 150f);
            // The parameters are bound once and the single-ray dispatch is then repeated
            // _diagDispatches times; zero or a negative count records no dispatch.
            for (int i = 0; i < _diagDispatches; i++)
                _cmd.DispatchRays(_debugShader, "RayGen", 1, 1, 1, null);
        }

        // Whole-frame GPU timing: one command buffer at render start, one at render end.
        void InstallFrameSlot()
        {
            // Both command buffers are recorded once here and replayed every frame by the Perf
            // callbacks, so they capture the _gpu instance that exists at this point.
            Perf.InstallFrameMarkers();
            _frameBeginCmd = new CommandBuffer { name = "UltraRT frame begin" };
            _gpu.Begin(_frameBeginCmd, SlotFrame);
            _frameEndCmd = new CommandBuffer { name = "UltraRT frame end" };
            _gpu.End(_frameEndCmd, SlotFrame);
            // EndFrame is recorded after SlotFrame is closed, so the frame slot is complete before
            // the frame is finalised.
            _gpu.EndFrame(_frameEndCmd);
            Perf.OnRenderStart = () =>
            {
                // Both callbacks do nothing while _gpu is null, which stops frame timing without
                // unhooking Perf.
                if (_gpu != null) Graphics.ExecuteCommandBuffer(_frameBeginCmd);
            };
            Perf.OnRenderEnd = () =>
            {
                if (_gpu == null) return;
                Graphics.ExecuteCommandBuffer(_frameEndCmd);
            };
        }

        /// <summary>
        /// Compares all 16 entries against an absolute tolerance of 0.0001, e.g. 1.00000 and
        /// 1.00005 count as equal, but 1.0 and 1.0002 do not.
        /// </summary>
        static bool Approximately(Matrix4x4 a, Matrix4x4 b)
        {
            for (int i = 0; i < 16; i++)
                if (Mathf.Abs(a[i] - b[i]) > 0.0001f) return false;
            return true;
        }

        // ----- scripted runs -------------------------------------------------

        IEnumerator AutoRun()
        {
            // Both timeouts measure from this one start time, so the 180 s limit is a total that
            // includes the up to 120 s spent reaching the menu.
            float t0 = Time.realtimeSinceStartup;
            bool skippedIntro = false;
            // Waits until the main menu is current with no load pending; while SceneHelper throws,
            // SafeCurrentScene gives "?", so the wait simply continues.
            while (SafeCurrentScene() != "Main Menu" || SceneHelper.PendingScene != null)
            {
                // The intro is skipped at most once, and only when no other scene load is pending.
                if (!skippedIntro && SafeCurrentScene() == "Intro" && SceneHelper.PendingScene == null)
                {
                    skippedIntro = true;
                    SceneHelper.LoadScene("Main Menu", false);
                }
                if (Time.realtimeSinceStartup - t0 > 120f)
                {
                    Logger.LogError("Timed out waiting for main menu");
                    yield break;
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(3f);
            SceneHelper.LoadScene(_autoScene, false);
            yield return null;
            // Waits for the level load to finish and for _proxies to exist; this timeout logs and
            // then continues the run with break, whereas the menu timeout ends it.
            while (SceneHelper.PendingScene != null || _proxies == null)
            {
                if (Time.realtimeSinceStartup - t0 > 180f)
                {
                    Logger.LogError("Timed out waiting for level/RT setup");
                    break;
                }
                yield return null;
            }
            yield return new WaitForSecondsRealtime(4f);
            // _capturePose holds comma-separated invariant-culture floats: x, y, z, then two more
            // values for CamPose, e.g. "10,2,-5,15,90". Fewer than five values, or text that is
            // not a number, throws and ends the coroutine.
            if (!string.IsNullOrEmpty(_capturePose))
            {
                var pose = _capturePose.Split(',')
                    .Select(s => float.Parse(s, CultureInfo.InvariantCulture))
                    .ToArray();
                GameControl.TakeControl(new CamPose(new Vector3(pose[0], pose[1], pose[2]), pose[3], pose[4]));
                yield return new WaitForSecondsRealtime(1f);
            }
            // Yielding the IEnumerator runs SpawnTestEnemy as a nested coroutine to completion
            // before the quit step.
            if (_spawnTest)
                yield return SpawnTestEnemy();
            if (_quit)
            {
                yield return new WaitForSecondsRealtime(1f);
                Application.Quit();
            }
        }

        // Wakes a dormant enemy in front of the camera (skinned ones first) and saves
        // the normals view of it.
        IEnumerator SpawnTestEnemy()
        {
            // Prefers the camera named "Main Camera", falls back to Camera.main, and the null
            // check below covers both being missing.
            var cam = Camera.allCameras.FirstOrDefault(c => c.name == "Main Camera") ?? Camera.main;
            // FindObjectsOfTypeAll also returns inactive objects and assets; the scene check drops
            // anything not in a loaded scene, and only inactive ones remain. The OrderBy key is 0
            // when a skinned renderer exists, so skinned enemies come first, and ties keep their
            // found order.
            var enemy = Resources.FindObjectsOfTypeAll<EnemyIdentifier>()
                .Where(e => e != null && e.gameObject.scene.IsValid() && !e.gameObject.activeInHierarchy)
                .OrderBy(e => e.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length == 0 ? 1 : 0)
                .FirstOrDefault();
            if (enemy == null || cam == null)
            {
                Logger.LogWarning("Spawn test: no dormant enemy found");
                yield break;
            }
            var t = enemy.transform;
            // Detaching keeps the world pose and makes the enemy a root, so SetActive below is
            // enough to activate it even if its former parent is inactive.
            t.SetParent(null, true);
            // Forward is flattened onto the ground plane, so the enemy stands 7 units ahead
            // horizontally and 1.5 below the camera, facing back toward it.
            var forward = Vector3.ProjectOnPlane(cam.transform.forward, Vector3.up).normalized;
            t.position = cam.transform.position + forward * 7f + Vector3.down * 1.5f;
            t.rotation = Quaternion.LookRotation(-forward, Vector3.up);
            enemy.gameObject.SetActive(true);
            Logger.LogInfo(string.Format("Spawn test: activated '{0}' ({1}) with {2} skinned renderers",
                enemy.name, enemy.enemyType, enemy.GetComponentsInChildren<SkinnedMeshRenderer>(true).Length));
            yield return new WaitForSecondsRealtime(1.5f);
            int prevMode = _mode;
            // The view is switched to the normals mode for the captures, and the previous mode is
            // restored after the loop.
            _mode = Array.FindIndex(Modes, m => m.Item1 == "normals");
            // Turns the scene name into a file-name tag, e.g. "Level 1-1" becomes "Level_1_1".
            var tag = new string(_autoScene.Select(c => char.IsLetterOrDigit(c) ? c : '_').ToArray());
            for (int i = 0; i < 2; i++)
            {
                // One frame plus end-of-frame passes before each read, so the capture shows a
                // frame rendered in the new mode; this writes skin-<tag>-0.png and
                // skin-<tag>-1.png, 0.3 s apart.
                yield return null;
                yield return new WaitForEndOfFrame();
                SaveOutput(Path.Combine(_outDir, $"skin-{tag}-{i}.png"));
                yield return new WaitForSecondsRealtime(0.3f);
            }
            _mode = prevMode;
        }

        void SaveOutput(string path)
        {
            // Prefers _displayed, which RunRayReconstruction sets to the RR result, over the raw
            // _output.
            var source = _displayed != null ? _displayed : _output;
            if (source == null)
            {
                Logger.LogWarning("No RT output to save");
                return;
            }
            // ReadPixels copies from RenderTexture.active, so the source is made active for the
            // read and the previous target is restored afterwards.
            var prev = RenderTexture.active;
            RenderTexture.active = source;
            // Reads back to RGBA32 without mipmaps whatever the source format; the temporary
            // texture is destroyed once the PNG bytes are written.
            var tex = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false);
            tex.ReadPixels(new Rect(0f, 0f, source.width, source.height), 0, 0);
            tex.Apply();
            RenderTexture.active = prev;
            File.WriteAllBytes(path, tex.EncodeToPNG());
            Destroy(tex);
        }

        /// <summary>
        /// Swallows any exception from SceneHelper and returns "?", a value that matches none of
        /// the scene names AutoRun compares against.
        /// </summary>
        static string SafeCurrentScene()
        {
            try
            {
                return SceneHelper.CurrentScene;
            }
            catch
            {
                return "?";
            }
        }

        // ----- cutout pass ---------------------------------------------------

        void LoadCutoutShader(AssetBundle bundle)
        {
            _cutoutShader = bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == "CutoutTrace");
            if (_cutoutShader == null)
                Logger.LogWarning("CutoutTrace shader missing: no cutout pass (grass blades keep the game's pixel)");
            // _cutoutBound limits the config binding and argument parsing to the first call; later
            // bundle loads only refresh the shader.
            if (_cutoutBound) return;
            _cutoutBound = true;
            // The config value is read first and the command line overrides it; any value other
            // than "off" turns the pass on, the last occurrence wins, and a trailing flag with no
            // value is ignored.
            _cutoutPass = Config.Bind("PathTrace", "CutoutPass", true,
                "Grass blades, grates and leaf cards the trace missed are drawn traced instead of as the game's own pixel (DLSS RR only; one extra ray per unmatched screen pixel while cutouts are in view; docs/path-tracing.md, \"Cutout pass\"). Overridden by -ultrart-cutout-pass on|off.").Value;
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i].ToLowerInvariant() == "-ultrart-cutout-pass")
                    _cutoutPass = args[i + 1] != "off";
        }

        void CutoutPassFrame()
        {
            // Without an RR instance the cutout state stays untouched, since only _rr consumes it.
            if (_rr == null) return;
            int inView = 0;
            if (_proxies != null && _cutoutPass)
            {
                // Cutouts are only updated and counted while the pass is enabled, so inView stays
                // 0 when it is off.
                _proxies.UpdateCutouts(_camera);
                inView = _proxies.CutoutsInView;
            }
            var rtas = _proxies?.CutoutRtas;
            // The cutout acceleration structure is built on _cmd only on frames that trace it, but
            // _rr still receives the shader and RTAS with CutoutOn false.
            bool cutout = _cutoutPass && _cutoutShader != null && rtas != null && inView > 0;
            if (cutout) _cmd.BuildRayTracingAccelerationStructure(rtas);
            _rr.CutoutShader = _cutoutShader;
            _rr.CutoutRtas = rtas;
            _rr.CutoutOn = cutout;
            _rr.CutoutDebug = _cutoutDebug;
            _rr.CutoutFlip = _cutoutFlip;
            // "idle" means the pass is enabled but has nothing to trace this frame.
            var state = cutout ? "on" : _cutoutPass ? "idle" : "off";
            // Logs only state changes; because && short-circuits, the counter advances only on a
            // change, capping the output at 20 lines.
            if (state != _cutoutLogged && _cutoutLogs++ < 20)
            {
                _cutoutLogged = state;
                Logger.LogInfo(string.Format("Cutout pass: {0} ({1} cutout instances in its RTAS{2})",
                    state, _proxies?.CutoutInstances ?? 0, cutout || !_cutoutPass ? "" : ", none in view"));
            }
        }

        // ----- DLSS Ray Reconstruction -----------------------------------------

        void ParseDlssArgs()
        {
            // The config value comes first and command-line flags then override it, with later
            // flags winning over earlier ones.
            _rrEnabled = Config.Bind("DLSS", "RayReconstruction", false,
                "Experimental: NVIDIA DLSS Ray Reconstruction replaces UltraRT's denoiser and upsampler in relight / pt-dn. Needs nvngx_dlssd.dll next to UltraRT.Native.dll (docs/dlss.md). Ctrl+F8 toggles in game.").Value;
            var args = Environment.GetCommandLineArgs();
            int i = 0;
            // Next advances the shared index, so a flag's value is consumed and not read again as
            // a flag. At the end of args it returns null, TryParse then fails and writes 0, e.g. a
            // bad "-ultrart-rr-preset abc" sets preset 0.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            for (; i < args.Length; i++)
            {
                // Arguments that are not recognised fall through the switch unchanged.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-rr": _rrEnabled = true; break;
                    case "-ultrart-norr": _rrEnabled = false; break;
                    case "-ultrart-rr-preset": int.TryParse(Next(), out _rrPreset); break;
                    case "-ultrart-rr-unitylist": _rrOwnList = false; break;
                    case "-ultrart-rr-nohitdist": _rrSpecHit = false; break;
                    case "-ultrart-rr-gamma": _rrLinear = false; break;
                    case "-ultrart-rr-noremod": _rrRemodulate = false; break;
                    case "-ultrart-rr-nofrontemitters": _rrFrontEmitters = false; break;
                    case "-ultrart-rr-emit-inside": _rrEmitOutside = false; break;
                    case "-ultrart-rr-nowarm": _rrWarm = false; break;
                    case "-ultrart-rr-jitter-sign":
                        float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out _rrJitterSign);
                        break;
                }
            }
            Logger.LogInfo(string.Format("DLSS Ray Reconstruction: {0} (preset {1}, {2} command list)",
                _rrEnabled ? "on" : "off", _rrPreset, _rrOwnList ? "own" : "Unity's"));
        }

        void LoadDlssShader(AssetBundle bundle)
        {
            // Both shaders are looked up by name; a missing RR shader keeps RR off, because
            // RayReconstructionFor requires _rrShader.
            _rrShader = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "RayReconstruction");
            _rrUpsampleShader = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Upsample");
            if (_rrShader == null)
                Logger.LogWarning("RayReconstruction compute shader missing from bundle: DLSS RR unavailable");
            // Rebinds the shaders when _rr already exists; otherwise EnsureRR binds them when it
            // creates the instance.
            _rr?.SetShader(_rrShader, _rrUpsampleShader);
        }

        void DlssUpdate()
        {
            try
            {
                // Input throws InvalidOperationException when the legacy input manager is
                // disabled; the catch lets the rest of this update still run.
                if (_keysLive && Input.GetKeyDown(KeyCode.F8) && CtrlHeld())
                {
                    _rrEnabled = !_rrEnabled;
                    // Turning RR on calls EnsureRR straight away, so the toast reports whether it
                    // is actually available.
                    var state = _rrEnabled
                        ? (EnsureRR() ? "on" : "unavailable: " + (_rr?.Status ?? "see log"))
                        : "off (UltraRT denoiser)";
                    Logger.LogInfo("DLSS Ray Reconstruction: " + state);
                    Toast("DLSS Ray Reconstruction " + state + " (Ctrl+F8)");
                }
            }
            catch (InvalidOperationException)
            {
            }

            // Frame times of the first frames after a view-mode switch.
            var mode = _viewEnabled ? Modes[_mode].name : "off";
            // On a mode change, any unfinished log is flushed marked "(cut short)" and a new one
            // starts, except for the first mode seen, when the previous mode is still null. The
            // next 6 frames append their times, e.g. "View mode relight -> pt-dn at frame 500:
            // frame ms 16.7 33.1 …", and the line is logged on the sixth.
            if (mode != _switchLogMode)
            {
                if (_switchLogLeft > 0)
                    Logger.LogInfo(_switchLogText + " (cut short)");
                if (_switchLogMode != null)
                {
                    _switchLogLeft = 6;
                    _switchLogText = string.Format("View mode {0} -> {1} at frame {2}: frame ms",
                        _switchLogMode, mode, Time.frameCount);
                }
                _switchLogMode = mode;
            }
            else if (_switchLogLeft > 0)
            {
                _switchLogText += string.Format(" {0:F1}", Time.unscaledDeltaTime * 1000f);
                if (--_switchLogLeft == 0)
                    Logger.LogInfo(_switchLogText + (RRWarmingNow ? " (RR warming)" : ""));
            }

            // The first frame after _ptPrewarmFrame builds the message with its own time, and the
            // second frame appends its time and logs it.
            if (Time.frameCount == _ptPrewarmFrame + 1)
                _prewarmLogText = string.Format("Path tracing: RayGenPT pipeline compiled at frame {0} (Warm-up); frame ms {1:F1}",
                    _ptPrewarmFrame, Time.unscaledDeltaTime * 1000f);
            else if (Time.frameCount == _ptPrewarmFrame + 2)
                Logger.LogInfo(string.Format("{0} {1:F1}", _prewarmLogText, Time.unscaledDeltaTime * 1000f));

            // The start-up warm runs at most once: after frame 2, only on Direct3D 12, and only
            // when RR is enabled or the path tracer's denoiser is not UltraRT. EnsureRR comes
            // last, so it creates nothing unless the other conditions hold, and a creation by an
            // earlier toggle skips the warm because _rrInitTried is already set.
            if (_rrWarm && !_rrInitTried && Time.frameCount > 2
                && (_rrEnabled || _ptSettings.denoiser != PathTraceDenoiser.UltraRT)
                && SystemInfo.graphicsDeviceType == GraphicsDeviceType.Direct3D12 && EnsureRR())
            {
                _rr.WarmInit();
                _rrProbe = true;
            }
            // Once the probe's feature exists and the native side is idle, it is released again,
            // unless RR has already been used for real, in which case the feature is kept.
            if (_rrProbe && _rr != null && !_rr.Busy && _rr.HasFeature && !_rrWasActive)
            {
                _rr.ReleaseNow();
                _rrProbe = false;
                Logger.LogInfo($"[RR] start-up probe released on the render thread (frame {Time.frameCount})");
            }

            // Native log text arrives as one block, which is split into separate prefixed lines.
            var log = _rr?.TakeLog();
            if (log != null)
                foreach (var line in log.Split('\n'))
                    Logger.LogInfo("[RR] " + line);

            // The status is polled every 60 frames and logged only when it differs from the last
            // one logged.
            if (_rr != null && Time.frameCount % 60 == 0)
            {
                var status = _rr.Status;
                if (status != _rrStatusLogged)
                {
                    _rrStatusLogged = status;
                    Logger.LogInfo(string.Format("[RR] status: {0} (state {1}, {2} evaluations)",
                        status, _rr.State, _rr.Evaluations));
                }
            }
        }

        /// <summary>
        /// True while warming was flagged this frame or the previous one, or while the native side
        /// reports busy.
        /// </summary>
        bool RRWarmingNow =>
            (_rrWarming && Time.frameCount - _rrWarmingFrame <= 1) || (_rr != null && _rr.Busy);

        IEnumerator WaitForRR()
        {
            // Skips two frames first, then waits up to 20 s while RR is busy or a warm-up is still
            // open (_rrWarmSince >= 0), hiding the cheat panels each frame; a wait is logged only
            // if it exceeds 50 ms.
            for (int f = 0; f < 2; f++)
                yield return null;
            float until = Time.realtimeSinceStartup + 20f;
            float t0 = Time.realtimeSinceStartup;
            int f0 = Time.frameCount;
            while (_rr != null && (_rr.Busy || _rrWarmSince >= 0f) && Time.realtimeSinceStartup < until)
            {
                GameControl.HideCheatPanels();
                yield return null;
            }
            float waited = Time.realtimeSinceStartup - t0;
            if (waited > 0.05f)
                Logger.LogInfo(string.Format("Benchmark: waited {0:F0} ms ({1} frames) for DLSS RR{2}",
                    waited * 1000f, Time.frameCount - f0, Time.realtimeSinceStartup >= until ? " (gave up)" : ""));
        }

        bool EnsureRR()
        {
            // Once created, usability follows the native State, where values of 0 and above count;
            // a failed creation is never retried, because _rrInitTried stays set.
            if (_rr != null) return _rr.State >= 0;
            if (_rrInitTried) return false;
            _rrInitTried = true;
            var pluginDir = Path.GetDirectoryName(Info.Location) ?? "";
            var ngxDir = Path.Combine(Paths.BepInExRootPath, "ultrart", "ngx");
            if (!DlssRR.TryCreate(pluginDir, ngxDir, out _rr, out var error))
            {
                Logger.LogWarning("DLSS Ray Reconstruction unavailable: " + error);
                // Clears whatever TryCreate left in _rr, so later calls take the _rrInitTried path
                // and report false.
                _rr = null;
                return false;
            }
            _rr.SetShader(_rrShader, _rrUpsampleShader);
            Logger.LogInfo("DLSS Ray Reconstruction: native side loaded (" + _rr.Status + "); NGX initialises on the first frame");
            return true;
        }

        // Whether this frame goes through RR; while the feature is still being created
        // in the background, UltraRT's own denoiser stands in.
        bool RayReconstructionFor(Kind kind, RenderTexture depthBuf)
        {
            var mode = Modes[_mode].name;
            bool pathTrace = mode == PathTraceModeName;
            // Path-trace mode follows PathTraceWantsRR; other modes need _rrEnabled and relight or
            // pt-dn. Every case also needs the Denoised kind, a depth buffer and the RR compute
            // shader.
            bool use = (pathTrace ? PathTraceWantsRR : _rrEnabled && (mode == "relight" || mode == "pt-dn"))
                && kind == Kind.Denoised && depthBuf != null && _rrShader != null;
            // EnsureRR runs only after the other conditions pass, so the native side is created on
            // the first frame that wants RR.
            if (use) use = EnsureRR() && _rr.HasShader;

            bool warming = false;
            if (use)
            {
                _rrWasActive = true;
                _rrLastUsed = Time.realtimeSinceStartup;
            }
            else if (_rrWasActive && _rr != null && Time.realtimeSinceStartup - _rrLastUsed > 5f)
            {
                // More than 5 s without use releases the feature through a one-off command buffer
                // executed immediately; clearing _rrWasActive makes this happen only once. Warming
                // frames refresh _rrLastUsed as well, so a feature still being built is not
                // released.
                var release = new CommandBuffer { name = "UltraRT RR release" };
                _rr.ReleaseFeature(release);
                Graphics.ExecuteCommandBuffer(release);
                release.Release();
                _rrWasActive = false;
            }

            if (use)
            {
                // All settings are copied into _rr on every frame RR is used, so changes take
                // effect on the next such frame.
                _rr.Preset = _rrPreset;
                _rr.OwnCommandList = _rrOwnList;
                _rr.JitterSign = _rrJitterSign;
                _rr.SpecularHitDistance = _rrSpecHit;
                _rr.Linearize = _rrLinear;
                _rr.OutScale = _rrOutScale;
                _rr.Remodulate = _rrRemodulate;
                // The scale is clamped at 0.05, so inverseScale is at most 20. ExactGrid is set
                // only with remodulation and an inverse scale within 0.02 of an integer from 2 to
                // 5, e.g. scale 0.333 gives 3.003 and grid 3, while scale 0.4 gives 2.5 and grid
                // 0.
                float inverseScale = 1f / Mathf.Max(0.05f, pathTrace ? _ptSettings.scaleRR : _scale);
                int grid = Mathf.RoundToInt(inverseScale);
                _rr.ExactGrid = _rrRemodulate && grid >= 2 && grid <= 5 && Mathf.Abs(inverseScale - grid) < 0.02f ? grid : 0;
                _rr.RenderGuard = _rrGuard;
                _rr.DemodSharpness = _rrDemodSharpness;
                _rr.DemodMaxWeight = _rrDemodMaxWeight;
                DlssRR.FinishDebug = _rrFinishDebug;
                _rr.FrontEmitters = _rrFrontEmitters;
                _rr.EmissionOutside = _rrEmitOutside;
                // With path tracing, the phase count is at least ceil(8 / scaleRR²), e.g. scaleRR
                // 0.5 gives 32 and 1.0 gives 8; the squared scale is floored at 0.04, capping this
                // at 200.
                _rr.JitterPhases = pathTrace
                    ? Mathf.Max(_rrJitterPhases, Mathf.CeilToInt(8f / Mathf.Max(0.04f, _ptSettings.scaleRR * _ptSettings.scaleRR)))
                    : _rrJitterPhases;
                if (_rrWarm)
                {
                    TraceDims(true, TraceScaleFor(pathTrace, true), _rr.ExactGrid, depthBuf,
                        out var renderW, out var renderH, out var guardX, out var guardY,
                        out var guardScale, out _, out _);
                    // EnsureFeatureAsync returns false while the feature is still being created at
                    // this size, which marks this frame as warming.
                    warming = !_rr.EnsureFeatureAsync(renderW, renderH, new Vector2Int(guardX, guardY),
                        guardScale, depthBuf.width, depthBuf.height);
                }
            }

            _rrWarming = warming;
            // Warming frames log once at the start and then at most once a second, and the method
            // returns false so UltraRT's denoiser renders the frame.
            if (warming)
            {
                _rrWarmingFrame = Time.frameCount;
                if (_rrWarmSince < 0f) _rrWarmSince = Time.realtimeSinceStartup;
                if (!_rrWarmLogged)
                {
                    _rrWarmLogged = true;
                    _rrWarmNextLog = Time.realtimeSinceStartup + 1f;
                    Logger.LogInfo(string.Format("DLSS Ray Reconstruction: creating the feature in the background; UltraRT's denoiser until it is ready (frame {0}; {1})",
                        Time.frameCount, _rr.WaitReason));
                }
                else if (Time.realtimeSinceStartup >= _rrWarmNextLog)
                {
                    _rrWarmNextLog = Time.realtimeSinceStartup + 1f;
                    Logger.LogInfo(string.Format("DLSS Ray Reconstruction: still warming up after {0:F0} ms (frame {1}; {2})",
                        (Time.realtimeSinceStartup - _rrWarmSince) * 1000f, Time.frameCount, _rr.WaitReason));
                }
                _rrLastUsed = Time.realtimeSinceStartup;
                return false;
            }
            // Any frame that does not use RR clears the warm timer; the first RR frame after a
            // warm-up logs how long it took and resets the log flag.
            if (!use) _rrWarmSince = -1f;
            if (use && _rrWarmSince >= 0f)
            {
                Logger.LogInfo(string.Format("DLSS Ray Reconstruction: ready after {0:F0} ms of warm-up (frame {1})",
                    (Time.realtimeSinceStartup - _rrWarmSince) * 1000f, Time.frameCount));
                _rrWarmSince = -1f;
                _rrWarmLogged = false;
            }
            return use;
        }

        // Trace size that is an exact 1/n of the screen with an even overhang on both
        // axes; left unchanged when no such size exists.
        void ExactGridTrace(int n, int screenW, int screenH, int gx, int gy,
            ref int w, ref int h, ref Vector2 guardScale)
        {
            // Grids of 2 or less keep the caller's size unchanged.
            if (n <= 2) return;
            int tw = Mathf.CeilToInt((float)screenW / n);
            int th = Mathf.CeilToInt((float)screenH / n);
            // Pads the size by one when the overhang is odd, e.g. width 1919 with n=3:
            // 640×3−1919=1, so tw becomes 641 and the overhang is 4. For an even n the parity
            // cannot change, so an odd screen size with n=4 leaves everything unchanged.
            if ((tw * n - screenW) % 2 != 0) tw++;
            if ((th * n - screenH) % 2 != 0) th++;
            if ((tw * n - screenW) % 2 != 0 || (th * n - screenH) % 2 != 0) return;
            w = tw + 2 * gx;
            h = th + 2 * gy;
            // Ratio of the padded trace, scaled up by n, to the screen, e.g. 1920 wide with n=3
            // and gx=8 gives w=656 and 656×3/1920=1.025.
            guardScale = new Vector2((float)w * n / screenW, (float)h * n / screenH);
        }

        bool RunRayReconstruction(int w, int h, Matrix4x4 viewProj, Vector2Int guardPx)
        {
            // RR history is reset when the denoiser's generation changed or when at least one
            // frame passed without an RR run.
            if (_denoiser.Generation != _rrGen || _rrFrame != _frameIndex - 1)
                _rr.Reset();
            _rrGen = _denoiser.Generation;
            _rrFrame = _frameIndex;
            // litWeight is given the same surface texture as surface.
            var inputs = new DlssRR.Inputs
            {
                radiance = _gRadiance,
                albedo = _gAlbedo,
                emission = _gEmission,
                specular = _gSpecular,
                normalDepth = _gNormalDepth,
                instanceId = _gInstanceId,
                surface = _gSurface,
                reflection = _gReflection,
                litWeight = _gSurface,
                gameDepth = _depthCopy,
                camera = _camera,
                viewProj = viewProj,
                guardPx = guardPx,
                guardScale = _guardScale,
                reflParams = _reflSettings.ShaderParams,
                exposure = _autoExposure?.ExposureBuffer,
                frameTime = Denoiser.FrameTimeOverride > 0f ? Denoiser.FrameTimeOverride : Time.unscaledDeltaTime
            };
            // The cutout settings are updated before Execute, so this frame's evaluation sees
            // them.
            CutoutPassFrame();
            _gpu?.Begin(_cmd, SlotRR);
            bool ok = _rr.Execute(_cmd, in inputs, _gpu, SlotRREval);
            _gpu?.End(_cmd, SlotRR);
            // _vfxHdr is dropped when RR failed or did not write bloom, so nothing stale is used
            // downstream.
            if (!ok || !_rr.BloomWritten) _vfxHdr = null;
            if (!ok) return false;

            // On success, the RR result is submitted to HDR, bound globally as the upsampled image
            // and recorded in _displayed, which SaveOutput reads.
            HdrSubmitRR();
            _cmd.SetGlobalTexture(UltraRTUpsampledId, _rr.Final);
            _displayed = _rr.Final;
            if (AutoExposureFor(Modes[_mode].name))
            {
                // A gap of more than 2 frames since the last exposure run resets adaptation rather
                // than continuing from an old value.
                if (Time.frameCount - _aeLastFrame > 2) _autoExposure.Reset();
                _aeLastFrame = Time.frameCount;
                _gpu?.Begin(_cmd, SlotExposure);
                _rr.ExposureInput(_cmd, in inputs, out var exposureColor, out var exposureDepth);
                float dt = Denoiser.FrameTimeOverride > 0f ? Denoiser.FrameTimeOverride : Time.unscaledDeltaTime;
                // While CombatFlashHoldsExposure is true, a zero time step is passed to auto
                // exposure.
                if (CombatFlashHoldsExposure()) dt = 0f;
                BindGameMatch();
                _autoExposure.Execute(_cmd, _aeSettings, exposureColor, exposureDepth, null,
                    _gNormalDepth, _gSurface, w, h, dt);
                _gpu?.End(_cmd, SlotExposure);
            }
            return true;
        }
    }
}
