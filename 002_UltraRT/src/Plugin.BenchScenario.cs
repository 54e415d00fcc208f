/*
 * Runs one benchmark scenario as a Unity coroutine. It loads a start pose, builds a camera path,
 * optionally equips a weapon and warms the render modes. It then drives the camera along the path,
 * cycling modes in fixed time segments and recording per-frame timings. At each screenshot instant
 * route time stops while every mode is captured at that pose; bursts, light fits and motion-noise
 * runs may follow. Per-mode sums of frame, CPU-section, GPU, render-thread, GC and allocation
 * figures are keyed by mode string and averaged into sr.Modes after all rounds, a per-frame CSV
 * goes to outDir, and mode "off" is applied last. Tour and cinematic scenarios hand off to their
 * own coroutines and return early.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace UltraRT;

public partial class Plugin
{
    /// <summary>
    /// Does nothing unless iterated as a coroutine. sr is filled in place. sc.Modes needs at least
    /// one entry, because the segment mode index is taken modulo its count.
    /// </summary>
    private IEnumerator RunScenario(Bench.Scenario sc, Bench.ScenarioResult sr, string suiteDir, string outDir, string method, float routeFrom)
    {
        // Set for every scenario, so a scenario without its own value falls back to the default
        // rather than keeping the previous scenario's value.
        _enemyOutlines = sc.EnemyOutlines ?? _enemyOutlinesDefault;
        // A null path type counts as empty, so it is not "tour". A tour returns before any of the
        // fields below are set, including the load fields on sr.
        if ((sc.Path.Type ?? "").ToLowerInvariant() == "tour") { yield return RunTour(sc, sr, outDir); yield break; }
        PoseLoad load = new PoseLoad();
        // A coroutine cannot return a value, so LoadPose reports method, seconds, detail and spawn
        // through the shared load object.
        yield return LoadPose(sc, method, suiteDir, load, _level.Spawn, routeFrom);
        if (sc.Path.Activate != null && sc.Path.Activate.Count > 0)
        {
            ActivateObjects(sc.Path.Activate);
            yield return new WaitForSecondsRealtime(0.5f);  // let the splashes spawn + re-bind before we shoot
        }
        if (sc.Path.FreezeAtPose)
        {
            // Game speed 0 freezes game time only. The measuring loop advances on
            // Time.unscaledDeltaTime, so route time still moves.
            Bench.PoseLoader.SetGameSpeed(0f);
            Logger.LogInfo("Benchmark: game time frozen at the pose (FreezeAtPose)");
        }
        sr.Load = load.Method; sr.LoadSeconds = load.Seconds; sr.LoadDetail = load.Detail;
        var spawn = load.Spawn;
        // Needs load.Spawn, so it must run after LoadPose. The arenas returned here are the
        // recorded triggers replayed during round 0 when ReplayArenas is set.
        var (path, arenas) = BuildPath(sc.Path, spawn, suiteDir);
        // A null result from LookAtPath keeps the unmodified path.
        if (!string.IsNullOrEmpty(sc.Path.LookAt)) path = LookAtPath(sc.Path, path) ?? path;
        sr.Duration = path.Duration;
        Bench.GameControl.TakeControl(path.Start);
        Bench.GameControl.GunBob = sc.GunBob; Bench.GameControl.BobTime = 0f;
        // sc.Weapon is a 1-based slot number, and 0 or below skips weapon handling. For example,
        // Weapon 3 reads slots[2] and needs at least 3 slots, with the third one non-empty.
        if (sc.Weapon > 0)
        {
            var gcw = MonoSingleton<GunControl>.Instance;
            if (gcw != null && gcw.slots.Count >= sc.Weapon && gcw.slots[sc.Weapon - 1].Count > 0)
            {
                // -1 means "no variant chosen". That value falls through to the plain slot switch
                // further down.
                int variant = -1;
                if (!string.IsNullOrEmpty(sc.WeaponVariant))
                {
                    var slot = gcw.slots[sc.Weapon - 1];
                    for (int i = 0; i < slot.Count; i++)
                        if (slot[i] != null && slot[i].name.StartsWith(sc.WeaponVariant,
                            StringComparison.OrdinalIgnoreCase)) { variant = i; break; }
                    if (variant < 0)
                        Logger.LogWarning($"Benchmark: no '{sc.WeaponVariant}' in weapon slot {sc.Weapon}");
                }
                if (variant >= 0)
                {
                    // Switches only when a different weapon is held, so no switch animation plays
                    // for the weapon already in hand.
                    if (gcw.currentWeapon != gcw.slots[sc.Weapon - 1][variant])
                        gcw.SwitchWeapon(sc.Weapon, variant, false, false, false);
                }
                else if (gcw.currentSlotIndex != sc.Weapon)
                    gcw.SwitchWeapon(sc.Weapon, null, false, false, false);
                Logger.LogInfo($"Benchmark: holding weapon slot {sc.Weapon}: {(gcw.currentWeapon != null ? gcw.currentWeapon.name : "none")}");
                yield return new WaitForSecondsRealtime(1f);  // switch anim + charge pose settle
            }
            else Logger.LogWarning($"Benchmark: no weapon in slot {sc.Weapon}");
        }
        yield return new WaitForSecondsRealtime(0.5f);
        {
            // Warm-up uses the first mode that is not "off". If every mode is "off", or there are
            // no proxies, the whole warm-up is skipped.
            string warmMode = sc.Modes.FirstOrDefault(m => m != "off");
            if (warmMode != null && _proxies != null)
            {
                ApplyBenchMode(warmMode);
                float until = Time.realtimeSinceStartup + 5f;   // hard ceiling only
                var warmFrames = 0;
                // Runs at least 30 frames. It keeps running while proxy work is deferred or spawns
                // are pending, but never past the 5-second real-time ceiling.
                while (Time.realtimeSinceStartup < until
                       && (warmFrames++ < 30 || _proxies.DeferredCount > 0 || Patches.PendingSpawns.Count > 0))
                {
                    // Re-applied each frame so the camera stays at the path start throughout the
                    // warm-up.
                    Bench.GameControl.SetPose(path.Start);
                    Bench.GameControl.HideCheatPanels();
                    yield return null;
                }

                // Second pass: each path-trace mode, and any mode string containing
                // "_rrEnabled=1", is applied and left to WaitForRR before measuring starts. Other
                // modes get no extra warm-up.
                foreach (string m in sc.Modes)
                {
                    if (m == "off") continue;
                    if (!m.StartsWith(PathTraceModeName) && !m.Contains("_rrEnabled=1")) continue;
                    ApplyBenchMode(m);
                    Bench.GameControl.SetPose(path.Start);
                    yield return WaitForRR();
                }
                // Measuring starts from "off", so the first segment's mode is re-applied as a real
                // switch.
                ApplyBenchMode("off");
            }
        }
        // Cinematic scenarios run after the warm-up but skip the measuring loop below.
        if (sc.Cinematic != null) { yield return RunCinematicScenario(sc, sr, suiteDir, outDir, path, arenas); yield break; }
        // Every accumulator is keyed by the exact mode string. A mode listed twice makes
        // ToDictionary throw.
        var frames = sc.Modes.ToDictionary(m => m, _ => new List<float>(8192));
        var gpuSum = sc.Modes.ToDictionary(m => m, _ => new double[Plugin.SlotCount]);
        var gpuN = sc.Modes.ToDictionary(m => m, _ => new int[Plugin.SlotCount]);
        var rtSum = sc.Modes.ToDictionary(m => m, _ => new double[Plugin.SlotCount]);   // render-thread stamps
        var rtN = sc.Modes.ToDictionary(m => m, _ => new int[Plugin.SlotCount]);
        bool wantBurst = sc.Burst > 0 && !_benchNoBursts;
        // Times are sorted so Peek always gives the earliest. The queue is empty only when shots
        // are off and no burst is wanted. With shots off but bursts wanted, the times still
        // trigger bursts while the capture block is skipped.
        var shots = new Queue<float>(_benchNoShots && !wantBurst ? new List<float>() : sc.Screenshots.OrderBy(x => x));
        // Only the first Perf.Sec.Count Perf sections are timed; Perf.Names must have at least
        // this many entries for the CSV columns and CpuMs keys.
        const int nSec = (int)Perf.Sec.Count;
        // Reused each frame: Perf.Take overwrites it with the latest section times.
        var secMs = new float[nSec];
        var cpuSum = sc.Modes.ToDictionary(m => m, _ => new double[nSec]);
        var cpuMax = sc.Modes.ToDictionary(m => m, _ => new float[nSec]);
        var mainSum = sc.Modes.ToDictionary(m => m, _ => new double[2]);
        var gcCount = sc.Modes.ToDictionary(m => m, _ => 0);
        var allocSum = sc.Modes.ToDictionary(m => m, _ => 0.0);
        var windows = sc.Modes.ToDictionary(m => m, _ => new List<double[]>());
        bool windowOpen = false;
        // Header order must match the per-frame append order below: time, mode, frame, scripts,
        // render, GC, allocation, each Perf section, then the three proxy counts.
        var csv = new StringBuilder("t,mode,dt_ms,scripts_ms,render_ms,gc0,alloc_kb," + string.Join(",", Perf.Names.Select(n => n + "_ms")) + ",instances,static_records,dyn_active\n");
        // Baselines for the per-frame GC and heap deltas, updated after every frame.
        var gc0 = GC.CollectionCount(0);
        var heap = GC.GetTotalMemory(false);
        float nextKill = 0f;
        Perf.Take(null);

        // Runs Max(1, Rounds) rounds, with warmFrames as the round index here. Screenshots and
        // arena replay happen only in round 0. All accumulators span every round, so later rounds
        // add to the same averages.
        for (var warmFrames = 0; warmFrames < Math.Max(1, sc.Rounds); warmFrames++)
        {
        int nextArena = 0;
        string current = null;
        int sinceSwitch = 0;
        float routeTime = 0f;
        // The first periodic effect fires at 0.5 s route time. Without Effects, or with Every at 0
        // or below, MaxValue keeps it from ever firing.
        float nextEffect = sc.Effects != null && sc.Effects.Every > 0 ? 0.5f : float.MaxValue;
        // GPU timings are only taken when ResolvedFrames moves past this value, so a stale result
        // is never counted twice.
        long lastResolved = _gpu?.ResolvedFrames ?? 0;
        // routeTime is route time, advanced only by real frame time. Time spent on screenshots,
        // settles and bursts does not advance it.
        while (routeTime <= path.Duration)
        {
            // An if, not a loop: when several shots are due at once, they are taken on successive
            // iterations.
            if (warmFrames == 0 && shots.Count > 0 && routeTime >= shots.Peek())
            {
                var at = shots.Dequeue();
                if (!_benchNoShots)
                {
                var lightsAtShot = FindObjectsOfType<Light>().Where(l => l.isActiveAndEnabled && l.intensity > 0).ToList();
                Logger.LogInfo($"Benchmark: '{sc.Name}' @ {at:F1}s ambient={RenderSettings.ambientLight} lights: "
                    + string.Join(", ", lightsAtShot.GroupBy(l => l.type).Select(g => $"{g.Key}={g.Count()}"))
                    + string.Concat(lightsAtShot.Where(l => l.type == LightType.Directional)
                        .Select(l => $" | sun '{l.name}' I={l.intensity:F2} mask=0x{l.cullingMask:X8}")));
                LogAreaLighting(sc.Name);
                var camPos = Bench.GameControl.Cam != null ? Bench.GameControl.Cam.transform.position : Vector3.zero;
                foreach (var r in FindObjectsOfType<Renderer>())
                {
                    if (!r.enabled) continue;
                    var mat = r.sharedMaterial;
                    // Renderers using this plugin's own "UltraRT/" shaders are left out of the
                    // survey.
                    if (mat == null || mat.shader == null || mat.shader.name.StartsWith("UltraRT/", StringComparison.Ordinal)) continue;
                    var texes = mat.GetTexturePropertyNames().Select(n => (n, mat.GetTexture(n))).Where(x => x.Item2 != null).ToList();
                    bool isRT = texes.Any(x => x.Item2 is RenderTexture);
                    bool skyShader = mat.shader.name.IndexOf("Sky", StringComparison.OrdinalIgnoreCase) >= 0;
                    // SqrDistance is 0 inside the bounds. For example, a box with a 200-unit
                    // diagonal and the camera inside it counts as enclosing the camera.
                    bool enclosesCam = r.bounds.size.magnitude > 150f && r.bounds.SqrDistance(camPos) < 1f;
                    // Logged when the bounds bottom is more than 8 units above the camera and the
                    // wider horizontal side exceeds 60 units.
                    if (r.bounds.min.y > camPos.y + 8f && Mathf.Max(r.bounds.size.x, r.bounds.size.z) > 60f)
                        Logger.LogInfo($"  overhead renderer '{Bench.GameControl.PathOf(r.transform)}' bounds "
                            + $"{r.bounds.min:F0}..{r.bounds.max:F0} layer={r.gameObject.layer} "
                            + $"shader='{mat.shader.name}' mat='{mat.name}' static={r.isPartOfStaticBatch}");
                    if (!(isRT || skyShader || enclosesCam)) continue;
                    Logger.LogInfo($"  sky-ish renderer '{Bench.GameControl.PathOf(r.transform)}' "
                        + $"size={r.bounds.size.magnitude:F0} layer={r.gameObject.layer} "
                        + $"shader='{mat.shader.name}' mat='{mat.name}' queue={mat.renderQueue} kw=[{string.Join(" ", mat.shaderKeywords)}] "
                        + "tex=[" + string.Join(", ", texes.Select(x => x.n + "=" + x.Item2.name + (x.Item2 is RenderTexture ? "(RT)" : ""))) + "] "
                        + $"why={(isRT ? "RT " : "")}{(skyShader ? "skyshader " : "")}{(enclosesCam ? "encloses-camera" : "")}");
                }
                // Each probe runs once per shot, on the first mode that is not "off".
                bool probed = false, skinProbed = false;
                foreach (var m in sc.Modes)
                {
                    // Each mode is captured in turn at the same pose. Route time does not advance
                    // during capture.
                    ApplyBenchMode(m);
                    yield return WaitForRR();
                    for (int f = 0; f < 12; f++) { Bench.GameControl.HideCheatPanels(); yield return null; }
                    if (sc.ShotSettle > 0f)
                    {
                        float settleUntil = Time.realtimeSinceStartup + sc.ShotSettle;
                        while (Time.realtimeSinceStartup < settleUntil) { Bench.GameControl.HideCheatPanels(); yield return null; }
                    }
                    // Let auto-exposure settle on this frame before measuring it.
                    if (AutoExposureFor(m.Split('+')[0]))
                    {
                        float settleUntil = Time.realtimeSinceStartup + 0.6f;
                        while (Time.realtimeSinceStartup < settleUntil) { Bench.GameControl.HideCheatPanels(); yield return null; }
                        Logger.LogInfo($"Benchmark: '{sc.Name}' @ {at:F1}s {m}: {ExposureSummary()}");
                    }
                    if (m != "off") Logger.LogInfo($"Benchmark: '{sc.Name}' @ {at:F1}s {m}: {RadianceStats()}");
                    if (sc.Effects != null)
                    {
                        Bench.EffectSpawner.Spawn(sc.Effects, false);
                        // The effect delay is clamped to zero or more, so a negative ShotDelay
                        // means no wait.
                        float settleUntil = Time.realtimeSinceStartup + Mathf.Max(0f, sc.Effects.ShotDelay);
                        while (Time.realtimeSinceStartup < settleUntil) { Bench.GameControl.HideCheatPanels(); yield return null; }
                    }
                    // Once, on the first RT mode: what the proxy volumes are for the actual view.
                    if (SceneProxies.ViewProbe && _proxies != null && m != "off" && !probed)
                    {
                        probed = true;
                        foreach (var line in _proxies.DescribeView((Bench.GameControl.Cam != null ? Bench.GameControl.Cam.cam : null), 30f, 40f, 60))
                            Logger.LogInfo("  view probe: " + line);
                        foreach (var line in _proxies.DescribeRtasExtremes(12))
                            Logger.LogInfo("  rtas probe: " + line);
                    }
                    // Once, on the first RT mode: where a named object's skinned proxy volume actually is.
                    if (SceneProxies.SkinProbeFilter != null && _proxies != null && m != "off" && !skinProbed)
                    {
                        skinProbed = true;
                        var skCam = (Bench.GameControl.Cam != null ? Bench.GameControl.Cam.cam : null);
                        foreach (var line in _proxies.DescribeMatching(SceneProxies.SkinProbeFilter, skCam, 12))
                            Logger.LogInfo("  skin probe: " + line);
                        _proxies.ProbeSkinnedExtents(SceneProxies.SkinProbeFilter, line => Logger.LogInfo("  skin probe: " + line), 12);
                    }
                    // With effects on: the weapon's own light stack.
                    if (m != "off" && _vmCam != null && sc.Effects != null) LogViewmodelLights(_vmCam);
                    // Waits for end of frame so the capture follows a fully rendered frame.
                    yield return new WaitForEndOfFrame();
                    var shotFile = $"{Sanitize(sc.Name)}_{at:F1}s_{Sanitize(m)}.png";
                    ScreenCapture.CaptureScreenshot(Path.Combine(outDir, shotFile));
                    HdrCapture(Path.Combine(outDir, shotFile));
                    sr.Screenshots.Add(shotFile);
                    // The raw output image is saved only for modes other than "off".
                    if (m != "off")
                    {
                        var raw = $"{Sanitize(sc.Name)}_{at:F1}s_{Sanitize(m)}_raw.png";
                        SaveOutput(Path.Combine(outDir, raw));
                        sr.Screenshots.Add(raw);
                    }
                    yield return null;
                }
                }
                // At most one burst per scenario: once sr.Bursts has any entry, later shots skip
                // it.
                if (wantBurst && sr.Bursts.Count == 0)
                    yield return RunBurst(sc, sr, outDir, path, routeTime);
                if (sc.LightFit && !_benchNoShots)
                    yield return RunLightFit(sc);
                if (sc.Motion > 0)
                    yield return RunMotionNoise(sc, sr, outDir, path, at);
                // The capture loop left the last captured mode applied. Clearing current forces
                // the segment's mode to be re-applied on the next frame.
                current = null;
            }
            // Modes cycle in fixed segments of route time, with at least 0.05 s per segment.
            // Example: Segment 2, modes [off, rt], routeTime 5.1 → 5.1/2 = 2 → 2 % 2 = 0 → "off".
            var mode = sc.Modes[(int)(routeTime / Mathf.Max(sc.Segment, 0.05f)) % sc.Modes.Count];
            if (mode != current)
            {
                // A switch resets the skip counter and closes the recording window, so the frames
                // right after it are logged but not counted.
                ApplyBenchMode(mode);
                current = mode;
                sinceSwitch = 0;
                windowOpen = false;
            }
            // Every scripted trigger due at this instant, in recorded order.
            if (sc.ReplayArenas && warmFrames == 0)
                while (nextArena < arenas.Count && arenas[nextArena].Time <= routeTime)
                    TriggerArena(arenas[nextArena++]);
            // Set every frame to keep vsync off and frame rate uncapped, so dt reflects rendering
            // cost rather than a frame cap.
            QualitySettings.vSyncCount = 0;
            Application.targetFrameRate = -1;
            Bench.GameControl.SetPose(path.Sample(routeTime));
            Bench.GameControl.BobTime = routeTime;
            Bench.GameControl.HideCheatPanels();
            // Fires at most every 0.25 s of game time.
            if (sc.KillEnemies && Time.time >= nextKill) { nextKill = Time.time + 0.25f; KillEnemies(null); }
            // The next due time counts from the current route time, not from the previous due
            // time, so a late spawn pushes back the ones after it.
            if (routeTime >= nextEffect) { Bench.EffectSpawner.Spawn(sc.Effects, true); nextEffect = routeTime + sc.Effects.Every; }
            yield return null;
            // Read after the yield, so dt covers the frame just rendered. The pose for that frame
            // was sampled at the route time before this increment.
            var dt = Time.unscaledDeltaTime;
            routeTime += dt;
            Perf.Take(secMs); Perf.LastFrame(out var scr, out var bridge);
            var gcc = GC.CollectionCount(0);
            var heapNow = GC.GetTotalMemory(false);
            var gcDelta = gcc - gc0;
            // Allocation is estimated from heap growth only on frames without a gen-0 collection;
            // collection frames record 0. For example, a heap going from 10,240,000 to 10,342,400
            // bytes gives 102,400 / 1024 = 100 KB.
            var allocKb = gcDelta == 0 ? Math.Max(0L, heapNow - heap) / 1024f : 0f;
            gc0 = gcc;
            heap = heapNow;
            // For example, with SwitchSkipFrames 3, frames 1–3 after a switch are skipped and the
            // 4th is recorded. Frames are also skipped while RR is warming. Skipped rows are still
            // written, with "*" after the mode.
            bool record = ++sinceSwitch > sc.SwitchSkipFrames && !RRWarmingNow;
            csv.Append(routeTime.ToString("F3", CultureInfo.InvariantCulture)).Append(',').Append(current).Append(record ? "" : "*")
                .Append(',').Append(F(dt * 1000)).Append(',').Append(F(scr)).Append(',').Append(F(bridge))
                .Append(',').Append(gcDelta).Append(',').Append(F(allocKb));
            for (int s = 0; s < nSec; s++) csv.Append(',').Append(F(secMs[s]));
            csv.Append(',').Append(_proxies?.Rtas?.GetInstanceCount() ?? 0).Append(',').Append(_proxies?.StaticRecordsActive ?? 0).Append(',').Append(_proxies?.ActiveDynamicCount ?? 0).Append('\n');
            // Any skipped frame ends the window, so the next recorded frame opens a new one.
            if (!record) windowOpen = false;
            if (record)
            {
                // Window times are Unix-epoch seconds. A new window starts at t − dt so it covers
                // the whole first frame.
                double t = (DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
                var w = windows[current];
                if (!windowOpen) { w.Add(new[] { t - dt, t }); windowOpen = true; }
                else w[w.Count - 1][1] = t;
                for (int s = 0; s < nSec; s++) { cpuSum[current][s] += secMs[s]; cpuMax[current][s] = Math.Max(cpuMax[current][s], secMs[s]); }
                mainSum[current][0] += scr; mainSum[current][1] += bridge;
                gcCount[current] += gcDelta; allocSum[current] += allocKb;
                frames[current].Add(dt * 1000);
                if (_gpu != null && _gpu.ResolvedFrames != lastResolved)
                {
                    lastResolved = _gpu.ResolvedFrames;
                    for (int s = 0; s < Plugin.SlotCount; s++)
                    {
                        // GPU samples count only when above 0 ms, render-thread samples when 0 ms
                        // or more. Each slot is averaged over its own sample count.
                        if (_gpu.TryGetMs(s, out var ms) && ms > 0f) { gpuSum[current][s] += ms; gpuN[current][s]++; }
                        if (_gpu.TryGetCpuMs(s, out var rtMs) && rtMs >= 0f) { rtSum[current][s] += rtMs; rtN[current][s]++; }
                    }
                }
            }
        }
        // Cleared at the end of each round, so the next round re-applies its first mode.
        current = null;
        }
        foreach (var m in sc.Modes)
        {
            var st = Stats(frames[m]);
            for (int s = 0; s < Plugin.SlotCount; s++)
            {
                // GPU and render-thread figures are averaged per slot over the frames that
                // produced a sample, not over all recorded frames.
                if (gpuN[m][s] > 0) st.GpuMs[SlotNames[s]] = (float)(gpuSum[m][s] / gpuN[m][s]);
                if (rtN[m][s] > 0) st.RenderThreadMs[SlotNames[s]] = (float)(rtSum[m][s] / rtN[m][s]);
            }
            // CPU, scripts, render and allocation averages divide by the recorded frame count,
            // with a floor of 1. A mode with no recorded frames therefore reports zeros instead of
            // dividing by zero.
            int f = Math.Max(1, st.Frames);
            for (int s = 0; s < nSec; s++) { st.CpuMs[Perf.Names[s]] = (float)(cpuSum[m][s] / f); st.CpuMaxMs[Perf.Names[s]] = cpuMax[m][s]; }
            st.ScriptsMs = (float)(mainSum[m][0] / f); st.RenderMs = (float)(mainSum[m][1] / f);
            st.GcCollections = gcCount[m]; st.AllocKbPerFrame = (float)(allocSum[m] / f);
            st.WindowsUtc = windows[m];
            sr.Modes[m] = st;
        }
        WriteLightCensus(outDir);
        WriteEnemySurvey(outDir);
        // A failed write is only logged, so the instance and light counts below are still filled
        // in.
        try { File.WriteAllText(Path.Combine(outDir, "frames_" + Sanitize(sc.Name) + ".csv"), csv.ToString()); }
        catch (Exception e) { Logger.LogWarning("Benchmark: frame log not written: " + e.Message); }
        sr.Instances = (int)(_proxies?.Rtas?.GetInstanceCount() ?? 0);
        sr.Lights = _lightCount;
        // Leaves the game in "off" mode once the scenario is done.
        ApplyBenchMode("off");
    }
}
