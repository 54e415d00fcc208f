/*
 * Renders a camera spline to image frames as a coroutine. It records the run's settings in the
 * result object and switches the renderer to a fixed-step capture state. It then replays the scene
 * to the start time, warms up, and steps the scene one frame at a time, capturing jittered or
 * time-shifted samples into a FrameSink writer. An optional second sink records frames with the
 * view disabled, either before the main samples or interleaved with them in live mode. The finally
 * block restores every setting that was saved beforehand; afterwards the coroutine may start an
 * ffmpeg encode, then writes render.json and logs a summary.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime;
using System.Runtime.CompilerServices;
using System.Threading;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Cards;
using PluginConfig.API.Fields;
using PluginConfig.API.Functionals;
using Newtonsoft.Json;
using TMPro;
using UltraRT.Cinematics;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Runs as a coroutine, so each yield hands control back to Unity for one rendered frame; r is
    /// filled in place and is the only output, and bench only suppresses the toasts.
    /// </summary>
    private IEnumerator CineRender(CineSpline sp, CineRenderOptions o, string dir, string name, CineRenderResult r, bool bench)
    {
        string scene = SafeCurrentScene();
        r.Scene = scene;
        r.Dir = dir;
        r.Path = name;
        r.Settings = o;
        // The previous state is kept so the finally block can return to it, unless something else
        // changed _cineState during the render.
        CineState prevCine = _cineState;
        _cineState = CineState.Render;
        // A stale cancel flag from an earlier run would otherwise end this render on its first
        // sample.
        _cineCancel = false;
        // Pathtrace selects the path-trace mode, Relight the relight mode, and anything else keeps
        // the current mode (Off disables the view below). FindIndex returns -1 when no mode
        // matches, which the next check turns back into the current mode.
        int m = o.mode == CineRenderMode.Pathtrace ? Array.FindIndex(Modes, IsPathTraceMode) : o.mode == CineRenderMode.Relight ? Array.FindIndex(Modes, IsRelightMode) : _mode;
        if (m < 0)
        {
            m = _mode;
        }
        bool off = o.mode == CineRenderMode.Off;
        bool isLive = o.mode == CineRenderMode.Live;
        // Every mode except Off and Live counts as a clean render: only then are the path-trace
        // settings overridden, accumulation reset per sample and the inner pass count used.
        bool cleanDtRender = !off && !isLive;
        r.Mode = (off ? "off" : (isLive ? (Modes[m].name + " (live)") : Modes[m].name));
        // Live always takes one sample per frame; otherwise aa is clamped, so 100 becomes 64 and 0
        // becomes 1.
        int spf = (isLive ? 1 : Mathf.Clamp(o.aa, 1, 64));
        r.SamplesPerFrame = spf;
        // Inner passes repeat each sample to accumulate it; for example spf 4 and samples 8 give
        // 32 sub-frames per frame.
        int inner = (cleanDtRender ? Mathf.Clamp(o.samples, 1, 255) : 1);
        r.SubframesPerFrame = spf * inner;
        bool pairOffDir = !off && !string.IsNullOrEmpty(o.pairOffDir);
        FrameSink sinkOff = null;
        float fps = Mathf.Clamp(o.fps, 1f, 240f);
        float dt = 1f / fps;
        // With motion blur, samples are spread over the shutter fraction of one frame: at 30 fps,
        // shutter 0.5 and spf 4, subDt = 0.5 × 0.0333 / 4 ≈ 0.0042 s. With blur off, subDt is 0
        // and the samples differ only by jitter.
        float subDt = ((!o.motionBlur || spf <= 1) ? 0f : (Mathf.Clamp01(o.shutter) * dt / (float)spf));
        float timeScale = Mathf.Max(0f, o.timeScale);
        float start = Mathf.Clamp(o.renderStart, 0f, sp.Duration);
        // A renderSeconds of zero or less means render to the end of the spline.
        float end = ((!(o.renderSeconds > 0f)) ? sp.Duration : Mathf.Min(sp.Duration, start + o.renderSeconds));
        // Both endpoints are included: start 0, end 2 at 30 fps gives 60 + 1 = 61 frames. The
        // 0.001 keeps a product such as 59.9999 from flooring one frame short.
        int frames = Mathf.Max(1, Mathf.FloorToInt((end - start) * fps + 0.001f) + 1);
        r.Frames = frames;
        r.Fps = fps;
        r.PathSeconds = end - start;
        // Each value saved here is written back in the finally block, whatever way the render
        // ends.
        float savedCaptureDt = Time.captureDeltaTime;
        float savedFrameTime = Denoiser.FrameTimeOverride;
        int savedVSync = QualitySettings.vSyncCount;
        int savedFps = Application.targetFrameRate;
        var savedVariant = SaveVariantState();
        int savedMode = _mode;
        bool savedView = _viewEnabled;
        bool savedGuard = _guardActive;
        bool savedRR = _rrEnabled;
        float savedScale = _scale;
        bool wasPaused = AudioListener.pause;
        bool wasBackground = Application.runInBackground;
        bool wasUpsampler = _upsampler != null && _upsampler.Settings.enabled;
        FrameSink sinkMain = null;
        Logger.LogInfo($"Cinematic render: '{name}' in {scene}, {r.Mode}, " + $"{frames} frames at {fps:F0} fps ({start:F2}..{end:F2}s of {sp.Duration:F2}s), " + $"{spf} {((subDt > 0f) ? "motion-blur" : "AA")} x {inner} samples, paths {o.paths}, bounces {o.bounces}, " + $"output x{o.outputScale:F2}, exposure {o.exposure}, game speed {timeScale:F2} -> {dir}");
        try
        {
            _mode = m;
            _viewEnabled = !off;
            // The flags changed here are reverted in finally from the saved copies.
            if (cleanDtRender)
            {
                _scale = 1f;
                _guardActive = false;
                _rrEnabled = false;
                if (_upsampler != null)
                {
                    _upsampler.Settings.enabled = false;
                }
                PathTraceSettings pts = _ptSettings;
                pts.denoiser = PathTraceDenoiser.UltraRT;
                pts.scale = 1f;
                pts.remodulate = false;
                // Paths and bounces are clamped to 1..4, so a request for 6 bounces renders 4; the
                // path count goes to both paths and pathsOwn.
                pts.paths = pts.pathsOwn = Mathf.Clamp(o.paths, 1, 4);
                pts.bounces = Mathf.Clamp(o.bounces, 1, 4);
                pts.cacheTail = o.cacheTail;
                // The denoiser's Settings is read with ?., so a missing denoiser gives a null
                // entry, which the loop skips.
                DenoiserSettings[] denoiserSettings = { _denoiser?.Settings };
                foreach (DenoiserSettings ds in denoiserSettings)
                {
                    if (ds != null)
                    {
                        ds.iterations = 0;
                        ds.alphaMin = 0f;
                        // maxHistory 255 matches the 255 cap on inner passes per sample.
                        ds.maxHistory = 255;
                        ds.clampHistory = false;
                        ds.boostFrames = 0f;
                        ds.fireflySigma = 0f;
                        ds.historySearch = false;
                        ds.cacheSeed = 0f;
                        ds.freshSpread = 1f;
                        ds.stabilize = false;
                        ds.antilag = 0f;
                        ds.moverAntilag = 0f;
                        ds.debugView = DenoiserDebugView.Final;
                    }
                }
                ReflectionSettings refl = _reflSettings;
                refl.alphaMirror = refl.alphaRough = 0f;
                refl.clampMirror = refl.clampRough = 10000f;
                refl.maxHistory = 255;
                refl.spatial = false;
                refl.temporal = true;
            }
            if (isLive)
            {
                // In live mode the denoiser is given the fixed step dt as its frame time, not the
                // measured time.
                Denoiser.FrameTimeOverride = dt;
            }
            // With vsync off and no frame cap, frames run as fast as they render, while
            // captureDeltaTime makes game time advance by a fixed step per frame whatever the
            // wall-clock time.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            Application.runInBackground = true;
            // runInBackground keeps the coroutine running when the window loses focus.
            AudioListener.pause = true;
            CineSetSpeed(timeScale);
            _cineRendering = true;
            _cinePairedLive = isLive && pairOffDir;
            Stopwatch prerollClock = Stopwatch.StartNew();
            _cinePreroll = true;
            // Replays the game from 0 to start in dt steps at the chosen speed. For start 1.0 s at
            // 30 fps, fast is 30, so fi runs 0..30 and the last step lands on 1.0 s with time
            // frozen.
            if (_cineOnTime != null && start > 0f)
            {
                int fast = Mathf.CeilToInt(start * fps);
                for (int fi = 0; fi <= fast && !CineRenderAborted(scene); fi++)
                {
                    float t = Mathf.Min(start, (float)fi * dt);
                    _cineCur = sp.Sample(t);
                    _cineOnTime(t);
                    Time.captureDeltaTime = dt;
                    Time.timeScale = ((fi < fast) ? timeScale : 0f);
                    _cineProgress = $"Render '{name}': replaying to {start:F2}s ({t:F2}s)";
                    yield return null;
                }
            }
            // Time stays frozen while the camera is placed at the start and the cut is made.
            Time.captureDeltaTime = dt;
            Time.timeScale = 0f;
            _cineCur = sp.Sample(start);
            _cineOnTime?.Invoke(start);
            _cineJitter = Vector2.zero;
            CineCut();
            // Warm-up lasts at least max(preroll, 2) frames. It then continues, up to 600 frames,
            // while proxies still have deferred work or live RR is warming.
            for (int warm = 0; warm < Mathf.Max(o.preroll, 2) || (warm < 600 && ((_proxies != null && _proxies.DeferredCount > 0) || (isLive && RRWarmingNow))); warm++)
            {
                _cineProgress = $"Render '{name}': warming up {warm + 1}/{o.preroll}";
                Time.timeScale = 0f;
                yield return null;
                if (CineRenderAborted(scene))
                {
                    break;
                }
            }
            _cinePreroll = false;
            r.PrerollSeconds = (float)prerollClock.Elapsed.TotalSeconds;
            // The sinks are sized from the screen as it is after warm-up; the output size is read
            // back from the sink.
            sinkMain = new FrameSink(dir, Screen.width, Screen.height, o.outputScale, spf, o.png16);
            r.Width = sinkMain.OutW;
            r.Height = sinkMain.OutH;
            if (pairOffDir)
            {
                sinkOff = new FrameSink(o.pairOffDir, Screen.width, Screen.height, o.outputScale, spf, o.png16);
                r.PairedOffDir = o.pairOffDir;
            }
            Stopwatch renderClock = Stopwatch.StartNew();
            long subframes = 0L;
            for (int i = 0; i < frames && !CineRenderAborted(scene); i++)
            {
                if (isLive)
                {
                    // Live mode blocks the main thread with Thread.Sleep instead of yielding,
                    // until both queues are below LivePending, the writer reports an error, or 5 s
                    // pass.
                    Stopwatch capWait = Stopwatch.StartNew();
                    while ((sinkMain.Pending >= LivePending || (sinkOff != null && sinkOff.Pending >= LivePending)) && sinkMain.LastError == null && capWait.ElapsedMilliseconds < 5000)
                    {
                        Thread.Sleep(1);
                    }
                }
                // Back-pressure: frozen frames are yielded while the main sink holds 12 pending
                // frames for single-sample renders, 3 for multi-sample ones, or 16 in live mode.
                while (sinkMain.Pending >= ((!isLive) ? (spf == 1 ? 12 : 3) : 16) && sinkMain.LastError == null)
                {
                    Time.timeScale = 0f;
                    yield return null;
                }
                // The exception passes through the finally block and out of the coroutine, so the
                // encode, render.json and summary steps below are skipped.
                if (sinkMain.LastError != null)
                {
                    throw new IOException("frame writer: " + sinkMain.LastError);
                }
                float sceneTime = start + (float)i * dt;
                // Paired windows: the off sink records up to pairOffUntil and the main sink from
                // pairOnFrom, with 0.0001 s tolerance. Without an off sink, every frame goes to
                // the main sink only. For example, pairOffUntil 2 and pairOnFrom 1 send 1..2 s to
                // both sinks.
                bool pairOffNow = sinkOff != null && sceneTime <= o.pairOffUntil + 0.0001f;
                bool pairOnNow = sinkOff == null || sceneTime >= o.pairOnFrom - 0.0001f;
                if (pairOffNow)
                {
                    while (!isLive && sinkOff.Pending >= (spf == 1 ? 12 : 3) && sinkOff.LastError == null)
                    {
                        Time.timeScale = 0f;
                        yield return null;
                    }
                    if (sinkOff.LastError != null)
                    {
                        throw new IOException("frame writer (off): " + sinkOff.LastError);
                    }
                    sinkOff.BeginFrame(i);
                }
                if (pairOnNow)
                {
                    sinkMain.BeginFrame(i);
                }
                // Frames the main sink does not capture get a single pass per sample.
                int innerNow = (pairOnNow ? inner : 1);
                // Outside live mode, the off frame is rendered first at the frame's own time with
                // the view disabled: one settle frame, then spf jittered captures, then two frames
                // with the view back on before the main samples.
                if (pairOffNow && !isLive)
                {
                    _cineCur = sp.Sample(Mathf.Min(sceneTime, sp.Duration));
                    _cineOnTime?.Invoke(sceneTime);
                    _cineJitter = ((spf <= 1) ? Vector2.zero : CineHalton(0));
                    _viewEnabled = false;
                    Time.captureDeltaTime = dt;
                    Time.timeScale = 0f;
                    yield return null;
                    subframes++;
                    for (int s = 0; s < spf && !_cineCancel; s++)
                    {
                        _cineJitter = ((spf <= 1) ? Vector2.zero : CineHalton(s));
                        _cineHideGui = true;
                        Time.captureDeltaTime = dt;
                        Time.timeScale = 0f;
                        // WaitForEndOfFrame lets the frame finish rendering before capture; the
                        // GUI is hidden only for that frame.
                        yield return new WaitForEndOfFrame();
                        if (CineGamePaused() || CineRenderAborted(scene))
                        {
                            _cineCancel = true;
                            break;
                        }
                        sinkOff.CaptureSample();
                        _cineHideGui = false;
                        yield return null;
                        subframes++;
                    }
                    _viewEnabled = true;
                    for (int w = 0; w < 2 && !_cineCancel; w++)
                    {
                        Time.captureDeltaTime = dt;
                        Time.timeScale = 0f;
                        yield return null;
                        subframes++;
                    }
                }
                for (int j = 0; j < spf && !_cineCancel; j++)
                {
                    // For example, start 0, frame 3, sample 2 at 30 fps with subDt 0.0042 gives t2
                    // = 0.1 + 0.0083 s.
                    float t2 = start + (float)i * dt + (float)j * subDt;
                    _cineCur = sp.Sample(Mathf.Min(t2, sp.Duration));
                    _cineOnTime?.Invoke(t2);
                    _cineJitter = ((spf <= 1) ? Vector2.zero : CineHalton(j));
                    // Clean renders clear the accumulation filters before each sample, so samples
                    // at different times do not blend through history.
                    if (cleanDtRender)
                    {
                        _denoiser?.Reset();
                        _reflFilter?.Reset();
                        _lightSampling?.Reset();
                    }
                    for (int k = 0; k < innerNow && !_cineCancel; k++)
                    {
                        // Only the last inner pass advances time and is captured; earlier passes
                        // render a frozen scene and yield one frame each.
                        bool last = k == innerNow - 1;
                        // Auto exposure is metered once per frame, on the final pass of the final
                        // sample.
                        _cineMeterFrame = last && o.exposure == CineExposure.Auto && j == spf - 1;
                        _cineMeterDt = dt;
                        _cineHideGui = last;
                        // The last pass of each earlier sample advances subDt, and the last sample
                        // advances the remainder, so the frame totals dt. At 0.0333 s with spf 4
                        // and subDt 0.0042, samples 0..2 step 0.0042 each and sample 3 steps
                        // 0.0208. Without blur, only the last sample advances, by the full dt.
                        float innerDt = (last ? ((j >= spf - 1) ? (dt - (float)(spf - 1) * subDt) : subDt) : 0f);
                        Time.captureDeltaTime = ((innerDt > 0f) ? innerDt : dt);
                        // In paired live mode, time is frozen for the main capture and advances
                        // during the off capture below instead.
                        Time.timeScale = ((innerDt <= 0f || (isLive && pairOffNow)) ? 0f : (_cineFrozen ? 0f : timeScale));
                        double elapsed = renderClock.Elapsed.TotalSeconds;
                        // The average is taken over completed frames only, and the time left is
                        // that average times the frames remaining.
                        float srf = ((i <= 0) ? 0f : ((float)elapsed / (float)i));
                        _cineProgress = $"Render '{name}': frame {i + 1}/{frames}, sample {j * inner + k + 1}/{spf * inner}" + ((i <= 0) ? "" : ($"  |  {srf:F2} s/frame, {CineFormat.Time(srf * (float)(frames - i))} left")) + "  |  End cancels";
                        if (!last)
                        {
                            yield return null;
                            subframes++;
                            continue;
                        }
                        yield return new WaitForEndOfFrame();
                        // A pause or abort sets _cineCancel; the !_cineCancel conditions on the
                        // sample loops then stop the remaining samples.
                        if (CineGamePaused() || CineRenderAborted(scene))
                        {
                            _cineCancel = true;
                            break;
                        }
                        if (pairOnNow)
                        {
                            sinkMain.CaptureSample();
                        }
                        _cineHideGui = false;
                        // Paired live mode: after the main capture, the view is turned off, one
                        // frame is yielded, and the off image is captured on a frame that also
                        // advances game time.
                        if (isLive && pairOffNow)
                        {
                            _viewEnabled = false;
                            yield return null;
                            subframes++;
                            _cineHideGui = true;
                            Time.captureDeltaTime = dt;
                            Time.timeScale = (_cineFrozen ? 0f : timeScale);
                            yield return new WaitForEndOfFrame();
                            if (CineGamePaused() || CineRenderAborted(scene))
                            {
                                _cineCancel = true;
                                _viewEnabled = true;
                                break;
                            }
                            sinkOff.CaptureSample();
                            _cineHideGui = false;
                            _viewEnabled = true;
                        }
                        yield return null;
                        subframes++;
                    }
                }
                if (_logLightToggles)
                {
                    Logger.LogInfo(string.Format("Cinematic frame {0} (t {1:F3}, game t {2:F2}): {3}", i, start + (float)i * dt, Time.time, ExposureSummary()));
                }
                // Progress is logged on every tenth frame and on the last frame.
                if (i % 10 == 9 || i == frames - 1)
                {
                    Logger.LogInfo(string.Format("Cinematic render: frame {0}/{1}, {2:F3} s/frame, {3:F2} ms/subframe, writer {4} written, {5} pending", i + 1, frames, renderClock.Elapsed.TotalSeconds / (double)(i + 1), renderClock.Elapsed.TotalMilliseconds / (double)Math.Max(1L, subframes), sinkMain.Written, sinkMain.Pending));
                }
            }
            r.Cancelled = _cineCancel || CineRenderAborted(scene);
            if (r.Cancelled)
            {
                // Both sinks get AbandonFrame on cancel before the queues are drained.
                sinkMain.AbandonFrame();
                sinkOff?.AbandonFrame();
            }
            r.RenderSeconds = (float)renderClock.Elapsed.TotalSeconds;
            r.MsPerSubframe = (float)(renderClock.Elapsed.TotalMilliseconds / (double)Math.Max(1L, subframes));
            // Time stays frozen while the writers finish their queues.
            Time.timeScale = 0f;
            // Draining is bounded by 120 seconds. Frames still pending after that are
            // not counted in Written.
            float drainEnd = Time.realtimeSinceStartup + 120f;
            while ((sinkMain.Pending > 0 || (sinkOff != null && sinkOff.Pending > 0)) && sinkMain.LastError == null && Time.realtimeSinceStartup < drainEnd)
            {
                _cineProgress = $"Render '{name}': writing {sinkMain.Pending + ((sinkOff != null) ? sinkOff.Pending : 0)} frame(s)";
                yield return null;
            }
            // Written can fall short of Frames after a cancel, a writer error or a drain timeout.
            r.Written = sinkMain.Written;
            if (sinkOff != null)
            {
                r.PairedOffWritten = sinkOff.Written;
                if (sinkOff.LastError != null)
                {
                    r.Error = "off frames: " + sinkOff.LastError;
                }
            }
            // Guards against division by zero when no frame was written.
            r.SecondsPerFrame = ((r.Written <= 0) ? 0f : (r.RenderSeconds / (float)r.Written));
            r.WriterMsPerFrame = ((r.Written <= 0) ? 0f : ((float)sinkMain.EncodeMs / (float)r.Written));
            // A main-sink error replaces any off-sink error recorded just above.
            if (sinkMain.LastError != null)
            {
                r.Error = sinkMain.LastError;
            }
        }
        finally
        {
            _cineRendering = false;
            _cinePairedLive = false;
            _cinePreroll = false;
            _cineCancel = false;
            _cineProgress = "";
            _cineHideGui = false;
            _cineJitter = Vector2.zero;
            _cineMeterFrame = false;
            _cineMeterDt = 0f;
            _mode = savedMode;
            _viewEnabled = savedView;
            _guardActive = savedGuard;
            _rrEnabled = savedRR;
            _scale = savedScale;
            Time.captureDeltaTime = savedCaptureDt;
            Denoiser.FrameTimeOverride = savedFrameTime;
            QualitySettings.vSyncCount = savedVSync;
            Application.targetFrameRate = savedFps;
            AudioListener.pause = wasPaused;
            Application.runInBackground = wasBackground;
            RestoreVariantState(savedVariant);
            // A CineExit during the render (scene change, failed bench job) has the last word.
            if (_cineState == CineState.Render)
                _cineState = prevCine;
        }
        // Runs only after a normal exit from the try block, and only if at least one frame was
        // written.
        if (r.Written > 0)
        {
            string baseName = CineSanitize(name ?? scene);
            string video = Path.Combine(dir, baseName + ".mp4");
            // The same arguments are used for encode.cmd, for EncodeCommand and for the spawned
            // process.
            string args = FrameSink.EncodeArgs(dir, r.Fps, o.crf, video);
            r.EncodeCommand = "ffmpeg " + args;
            try
            {
                // A failure to write encode.cmd is ignored; the command is still logged and saved
                // in render.json.
                File.WriteAllText(Path.Combine(dir, "encode.cmd"), "@echo off\r\nrem UltraRT cinematic render: frames -> H.264\r\n" + r.EncodeCommand + "\r\n");
            }
            catch
            {
            }
            // ffmpeg is looked up only when encoding was requested.
            string ffmpeg = (o.encode ? FrameSink.FindFfmpeg() : null);
            if (o.encode && ffmpeg == null)
            {
                Logger.LogWarning("Cinematic render: ffmpeg not found on PATH; encode with: " + r.EncodeCommand + " (also in encode.cmd)");
            }
            if (ffmpeg != null)
            {
                Stopwatch encodeClock = Stopwatch.StartNew();
                Process proc = null;
                try
                {
                    proc = FrameSink.StartEncode(ffmpeg, args, Path.Combine(dir, "ffmpeg.log"));
                }
                catch (Exception ex)
                {
                    Logger.LogWarning("Cinematic render: ffmpeg did not start (" + ex.Message + "); encode.cmd has the command");
                }
                if (proc != null)
                {
                    if (!bench)
                    {
                        Toast($"Render done: {r.Written} frames; encoding...");
                    }
                    // Waits up to 600 s by yielding frames; if ffmpeg is still running at that
                    // point, it is left running and reported as timed out.
                    float encodeEnd = Time.realtimeSinceStartup + 600f;
                    while (!proc.HasExited && Time.realtimeSinceStartup < encodeEnd)
                    {
                        yield return null;
                    }
                    r.EncodeSeconds = (float)encodeClock.Elapsed.TotalSeconds;
                    // Success needs exit code 0 and an existing output file; only then is r.Video
                    // set.
                    if (proc.HasExited && proc.ExitCode == 0 && File.Exists(video))
                    {
                        r.Video = video;
                    }
                    else
                    {
                        Logger.LogWarning("Cinematic render: ffmpeg " + (proc.HasExited ? $"exit code {proc.ExitCode}" : "timed out") + ": see " + Path.Combine(dir, "ffmpeg.log"));
                    }
                }
            }
        }
        try
        {
            // render.json is written whether the render finished or was cancelled; a write failure
            // is ignored.
            File.WriteAllText(Path.Combine(dir, "render.json"), JsonConvert.SerializeObject(r, Formatting.Indented));
        }
        catch
        {
        }
        // The encode time is included only when a video was produced.
        string line = $"Cinematic render {(r.Cancelled ? "cancelled" : "done")}: {r.Written}/{r.Frames} frames {r.Width}x{r.Height} in {r.RenderSeconds:F1}s " + $"({r.SecondsPerFrame:F2} s/frame, {r.MsPerSubframe:F1} ms per sub-frame, {r.SubframesPerFrame} sub-frames per frame; preroll {r.PrerollSeconds:F1}s, " + $"writer {r.WriterMsPerFrame:F0} ms/frame on its thread{((r.Video == null) ? "" : $", encoded in {r.EncodeSeconds:F1}s")}) -> {r.Video ?? dir}" + ((r.Error == null) ? "" : ("; error: " + r.Error));
        Logger.LogInfo(line);
        if (!bench)
        {
            Toast((r.Video != null) ? ("Render done: " + r.Video) : $"Render done: {r.Written} frames in {dir}");
        }
    }
}
