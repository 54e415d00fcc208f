/*
 * Runs one cinematic scenario of the benchmark as a Unity coroutine. It resolves the camera path,
 * either a saved path file or a recorded route turned into one, layers the scenario's renderer
 * overrides onto a clone of the run settings, and enters the cinematic camera. The timed
 * behaviours are chained into the single _cineOnTime callback, each wrapping the one before and
 * calling it first: posing or driving the player, camera shots, lamp holds, component calls, a
 * world freeze and probes. The path is then optionally played live for frame-time stats, rendered
 * offline once per mode, and rendered again for each named take, with results written into the
 * ScenarioResult. A finally block clears the callback, restores the lamps and leaves the cinematic
 * camera. CineCallNow is the reflection helper the timed calls go through.
 */
using System.Collections;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UltraRT.Bench;
using UltraRT.Output;
using UltraRT.Cinematics;
using UltraRT.Render;

namespace UltraRT
{
    // The camera sequence of the benchmark: fly a saved path, or follow a recording,
    // while the trace relights every frame; and render the same path offline to an
    // image sequence / video, with a trace-off twin to compare against.
    public partial class Plugin
    {
        /// <summary>
        /// Callers must iterate this coroutine to its end, or dispose it, so that the finally block
        /// restores the scene. route and arenas are only read when the scenario replays a
        /// recording, that is, when spec.File is empty.
        /// </summary>
        IEnumerator RunCinematicScenario(Scenario sc, ScenarioResult sr, string suiteDir,
                                         string outDir, CameraPath route, List<Recording.ArenaEvent> arenas)
        {
            var spec = sc.Cinematic;
            // An empty spec.File means the camera follows the recording. That is only accepted
            // when the scenario's Path is of type recording; otherwise it throws before any scene
            // state changes.
            bool recording = string.IsNullOrEmpty(spec.File);
            if (recording && !string.Equals(sc.Path.Type, "recording", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("Cinematic needs a File, or a Path of type recording to replay");

            // In recording mode the path name comes from sc.Path.File combined with suiteDir. A
            // given cinematic File is used as is when rooted, and otherwise is taken relative to
            // suiteDir.
            string pathFile = recording ? Path.Combine(suiteDir, sc.Path.File)
                                        : Path.IsPathRooted(spec.File) ? spec.File : Path.Combine(suiteDir, spec.File);
            CinePathFile meta = recording ? RouteAsPath(route, Path.GetFileNameWithoutExtension(pathFile))
                                          : CinePathFile.Load(pathFile);

            // Per-scenario renderer overrides on top of the run's.
            var cs = _cine.Clone();
            if (!string.IsNullOrEmpty(spec.Mode))
                cs.mode = (CineRenderMode)Enum.Parse(typeof(CineRenderMode), spec.Mode, true);
            if (spec.Fps.HasValue) cs.fps = spec.Fps.Value;
            if (spec.Samples.HasValue) cs.samples = spec.Samples.Value;
            if (spec.Aa.HasValue) cs.aa = spec.Aa.Value;
            if (spec.Paths.HasValue) cs.paths = spec.Paths.Value;
            if (spec.Bounces.HasValue) cs.bounces = spec.Bounces.Value;
            if (spec.CacheTail.HasValue) cs.cacheTail = spec.CacheTail.Value;
            if (spec.OutputScale.HasValue) cs.outputScale = spec.OutputScale.Value;
            if (spec.MotionBlur.HasValue) cs.motionBlur = spec.MotionBlur.Value;
            if (spec.Shutter.HasValue) cs.shutter = spec.Shutter.Value;
            if (!string.IsNullOrEmpty(spec.Exposure))
                cs.exposure = (CineExposure)Enum.Parse(typeof(CineExposure), spec.Exposure, true);
            if (spec.TimeScale.HasValue) cs.timeScale = spec.TimeScale.Value;
            if (spec.Png16.HasValue) cs.png16 = spec.Png16.Value;
            if (spec.Encode.HasValue) cs.encode = spec.Encode.Value;
            if (spec.Crf.HasValue) cs.crf = spec.Crf.Value;
            if (spec.Seconds.HasValue) cs.renderSeconds = spec.Seconds.Value;
            if (spec.Start.HasValue) cs.renderStart = spec.Start.Value;
            if (spec.Preroll.HasValue) cs.preroll = spec.Preroll.Value;

            // The trace for the whole scenario, including cache warmup.
            string live = sc.Modes.FirstOrDefault(m => m != "off") ?? "relight";
            ApplyBenchMode(live);

            CineEnter(true);
            // CineEnter may leave the state Off, and the scenario aborts then, since every later
            // step needs the cinematic camera.
            if (_cineState == CineState.Off) throw new InvalidOperationException("cinematic camera could not start (no player?)");
            // TracePlayer == true (null counts as false) puts the saved player model into the
            // trace and syncs it.
            if (spec.TracePlayer == true)
            {
                SceneProxies.TracePlayerModel = _cineSavedPlayerModel;
                CineSyncPlayerModel();
            }
            if (spec.ShowPlayer == true) CineShowPlayer(true);
            if (spec.ShopScreensOff == true) CineShopScreensOff(true);

            // A Player of "camera" rides the camera path. Any other non-empty Player names a path
            // file of its own, which is loaded, eye-resolved and turned into a spline with the
            // default field of view. Neither applies when replaying a recording.
            bool playerOnSamePath = !recording && string.Equals(spec.Player, "camera", StringComparison.OrdinalIgnoreCase);
            CineSpline playerRoute = null;
            if (!recording && !playerOnSamePath && !string.IsNullOrEmpty(spec.Player))
            {
                var pp = CinePathFile.Load(Path.IsPathRooted(spec.Player) ? spec.Player : Path.Combine(suiteDir, spec.Player));
                foreach (var k in pp.Keys) k.Resolve(_cineEye);
                playerRoute = new CineSpline(pp.Keys, CineDefaultFov());
                // A spline needs at least two keys to move along, so fewer is an error.
                if (playerRoute.Count < 2)
                    throw new InvalidOperationException($"player path {spec.Player} has {playerRoute.Count} key(s)");
            }

            // In a recording the player is posed along the route by the clip's time,
            // replaying arenas and clearing enemies as asked.
            int arenaIdx = 0;
            // Both counters live outside the lambda so they persist between frames. arenaIdx is a
            // cursor into arenas, which the loop walks in time order; nextKill throttles enemy
            // clearing.
            float nextKill = 0f;
            if (recording)
            {
                // The callback receives the clip time t each frame. Here it poses the player at
                // the recorded route's sample for t, then fires every arena event whose time has
                // passed, each at most once because arenaIdx only grows.
                _cineOnTime = t => {
                    GameControl.SetPose(route.Sample(t));
                    if (sc.ReplayArenas)
                        while (arenaIdx < arenas.Count && arenas[arenaIdx].Time <= t)
                            TriggerArena(arenas[arenaIdx++]);
                    // KillEnemies runs at most once per 0.25 s of Time.time, not per clip second.
                    if (sc.KillEnemies && Time.time >= nextKill) {
                        nextKill = Time.time + 0.25f;
                        KillEnemies(null);   // fights play out on the path otherwise
                    }
                };
                // The player model is traced during a replay too.
                SceneProxies.TracePlayerModel = _cineSavedPlayerModel;
                CineSyncPlayerModel();
            }

            // Flickering lamps (spec.Flickers): the held lights show steady for their
            // window - flickering components held on or off, steady ones switched - and
            // flicker normally again after.
            var flickers = new List<(Flicker lamp, FlickerHold hold)>();
            // Both lists are filled inside the try but declared outside it, so the finally block
            // can restore what they hold. wasOn is each light's enabled state when the scenario
            // set up.
            var steady = new List<(Light light, FlickerHold hold, bool wasOn)>();
            try
            {
                // Keys are resolved against the eye offset, then installed as the active cinematic
                // path with its name and metadata. The name falls back to the file name when the
                // path has none.
                foreach (var k in meta.Keys) k.Resolve(_cineEye);
                _cineKeys.Clear();
                _cineKeys.AddRange(meta.Keys);
                _cineName = string.IsNullOrEmpty(meta.Name) ? Path.GetFileNameWithoutExtension(pathFile) : meta.Name;
                _cineMeta = meta;
                _cineSplineDirty = true;
                var sp = CineSplineNow();
                // Throwing here happens inside the try, so the finally block still exits the
                // cinematic camera.
                if (sp.Count < 2) throw new InvalidOperationException($"path {pathFile} has {sp.Count} key(s)");
                Logger.LogInfo($"Benchmark: cinematic '{_cineName}' ({sp.Count} keys, {sp.Duration:F2}s, eye offset {_cineEye}) from {pathFile}");

                // The player rigs to the same path as the camera, or walks its own.
                if (playerOnSamePath || playerRoute != null)
                {
                    // This replaces _cineOnTime outright. The branch never runs for a recording,
                    // so no earlier callback is dropped.
                    var fly = playerOnSamePath ? sp : playerRoute;
                    _cineOnTime = t => CineDrivePlayer(fly, t);
                    SceneProxies.TracePlayerModel = _cineSavedPlayerModel;
                    CineSyncPlayerModel();
                    // With ShowPlayer unset, a player walking its own path is shown and one riding
                    // the camera is not. An explicit value wins.
                    if (spec.ShowPlayer ?? !playerOnSamePath) CineShowPlayer(true);
                    // The player is posed at clip time 0 now, so it stands at its start before the
                    // first frame.
                    CineDrivePlayer(fly, 0f);
                    Logger.LogInfo($"Benchmark: the player {(playerOnSamePath ? "rides the camera path" : $"walks {spec.Player} ({playerRoute.Duration:F2}s)")}, shown to the camera: {_cineShowPlayer}");
                }
                if (spec.ShowWeapon == true) CineShowWeapon();

                // Camera shots: the kinds burst from the camera at the named times.
                if (spec.Shots != null && spec.Shots.Count > 0)
                {
                    // The times are sorted ascending so one cursor, next, can walk them in order.
                    // The kinds default to revolver when none are given.
                    var shots = spec.Shots.OrderBy(x => x).ToList();
                    var fx = new EffectSpec { Kinds = spec.ShotKinds != null && spec.ShotKinds.Count > 0 ? spec.ShotKinds : new List<string> { "revolver" }, Every = 0f };
                    // The previous callback is captured and called first, so earlier behaviours
                    // still run. The same pattern repeats for lamps, calls, the freeze and probes.
                    Action<float> before = _cineOnTime;
                    int next = 0;
                    float last = float.MinValue;
                    _cineOnTime = t =>
                    {
                        before?.Invoke(t);
                        // A jump back of more than half a second counts as a new take from an
                        // earlier time and rewinds the cursor, so the shots fire again on each
                        // render. Small backward jitter does not rewind.
                        if (t < last - 0.5f) next = 0;   // a new take of the path
                        last = t;
                        while (next < shots.Count && shots[next] <= t)
                        {
                            // A shot only fires if it is reached within 0.25 s of its time. For
                            // example, a shot at 2.0 s with frames at 1.9 and 2.4 s is passed over
                            // (0.4 s late) but still consumed.
                            if (t - shots[next] < 0.25f) EffectSpawner.Spawn(fx, false);
                            next++;
                        }
                    };
                    Logger.LogInfo("Benchmark: cinematic shots (" + string.Join(", ", fx.Kinds) + ") at "
                                + string.Join(", ", shots.Select(x => x.ToString("F2"))) + " s");
                }

                // Lamps matched by name at the end of their hierarchy path; spec.Flickers
                // holds keep the named lamps steady over a window of the take.
                if (spec.Flickers != null && spec.Flickers.Count > 0)
                {
                    // The twelve lamps nearest the player are logged with their hierarchy paths,
                    // so hold names can be checked against the scene.
                    var all = UnityEngine.Object.FindObjectsOfType<Flicker>();
                    foreach (var lamp in all.OrderBy(f => (f.transform.position - GameControl.Player.transform.position).sqrMagnitude).Take(12))
                        Logger.LogInfo($"Benchmark: flickering lamp '{GameControl.PathOf(lamp.transform)}' at {lamp.transform.position:F1}, delay {lamp.delay:F2} +- {lamp.timeRandomizer:F2}s, quick {lamp.quickFlicker}");
                    foreach (var hold in spec.Flickers)
                    {
                        // A hold matches every Flicker whose hierarchy path ends with hold.Light,
                        // case-insensitively, so several lamps can share one hold.
                        var held = all.Where(f => GameControl.PathOf(f.transform).EndsWith(hold.Light ?? "?", StringComparison.OrdinalIgnoreCase)).ToList();
                        foreach (var lamp in held) flickers.Add((lamp, hold));
                        int steadyCount = 0;
                        // Only when no Flicker matches does the hold fall back to plain Light
                        // components, matched by the same rule, remembering their enabled state.
                        if (held.Count == 0) // fixtures flicker under Light components, not Flickers
                            foreach (var l in UnityEngine.Object.FindObjectsOfType<Light>()
                                .Where(l => GameControl.PathOf(l.transform).EndsWith(hold.Light ?? "?", StringComparison.OrdinalIgnoreCase)))
                            { steady.Add((l, hold, l.enabled)); steadyCount++; }
                        Logger.LogInfo($"Benchmark: lamp hold '{hold.Light}' {(hold.On ? "on" : "off")} {hold.From:F2}..{hold.To:F2}s: {held.Count} flickering lamp(s), {steadyCount} steady light(s)");
                    }
                    Action<float> before = _cineOnTime;
                    var heldLamps = new HashSet<Flicker>();
                    _cineOnTime = t =>
                    {
                        before?.Invoke(t);
                        // Plain lights hold steady.
                        foreach (var (l, hold, wasOn) in steady)
                            if (l != null) l.enabled = (t >= hold.From && t < hold.To) ? hold.On : wasOn;
                        // now maps each lamp that is inside a window at t to its held state. When
                        // holds on one lamp overlap, the later one in spec.Flickers wins.
                        var now = new Dictionary<Flicker, bool>();
                        foreach (var (lamp, hold) in flickers)
                            if (lamp != null && t >= hold.From && t < hold.To) now[lamp] = hold.On;
                        // Only lamps newly held or off their held state are touched, so a
                        // held lamp does not fight its Flickering loop every frame.
                        foreach (var kv in now)
                        {
                            var l2 = kv.Key.GetComponent<Light>();
                            // A lamp counts as lit when its Light has non-zero intensity; a lamp
                            // with no Light counts as off.
                            bool isOn = l2 != null && l2.intensity != 0f;
                            if (heldLamps.Add(kv.Key) || isOn != kv.Value)
                            {
                                // The lamp's scheduled Invoke calls are dropped before it is set
                                // on or off, so a pending Flickering call does not undo the hold.
                                kv.Key.CancelInvoke();
                                if (kv.Value) kv.Key.On(); else kv.Key.Off();
                            }
                        }
                        // The list is copied because heldLamps changes inside the loop. Lamps that
                        // left their window resume flickering after 0.05 s.
                        foreach (var lamp in heldLamps.Where(l => !now.ContainsKey(l)).ToList())
                        {
                            // The lamp is removed before restarting, so if it enters a window
                            // again later it is treated as newly held.
                            heldLamps.Remove(lamp);
                            if (lamp != null && lamp.isActiveAndEnabled) lamp.Invoke("Flickering", 0.05f);
                        }
                    };
                }

                // Calls into the game's own components (e.g. its lightning) at the
                // named times of the clip.
                if (spec.Calls != null && spec.Calls.Count > 0)
                {
                    // The calls are sorted by At for the cursor below.
                    var calls = spec.Calls.OrderBy(c => c.At).ToList();
                    // What each call will find here, to check the names.
                    foreach (CineCall c in calls)
                    {
                        // At setup, the number of active components with exactly this type name is
                        // logged once, which catches a misspelled Type before the take.
                        var here = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                            .Where(b => b != null && b.GetType().Name == c.Type)
                            .ToList();
                        Logger.LogInfo($"Benchmark: call {c.Type}.{c.Method} at {c.At:F2}s (index {c.Index}): {here.Count} active component(s)"
                            + string.Concat(here.Take(8).Select(b => $"; '{GameControl.PathOf(b.transform)}' at {b.transform.position:F0}")));
                        // When none match, type names that resemble lightning or weather
                        // components are listed as hints.
                        if (here.Count == 0)
                            Logger.LogInfo("Benchmark: call: components like it here: "
                                + string.Join(", ", UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                                    .Where(b => b != null && System.Text.RegularExpressions.Regex.IsMatch(b.GetType().Name, "ightning|hunder|Flash|Storm|Weather"))
                                    .Select(b => b.GetType().Name).Distinct()));
                    }
                    Action<float> before = _cineOnTime;
                    int next = 0;
                    float last = float.MinValue;
                    _cineOnTime = t =>
                    {
                        before?.Invoke(t);
                        // A jump back of more than half a second rewinds the cursor, as for shots,
                        // so each take replays the calls.
                        if (t < last - 0.5f) next = 0;
                        last = t;
                        while (next < calls.Count && calls[next].At <= t)
                        {
                            // Only the time they are due: a call can be overtaken by a
                            // skipped stretch (a big frame), and one never fires twice.
                            if (t - calls[next].At < 0.25f) CineCallNow(calls[next]);
                            next++;
                        }
                    };
                }

                // Freeze the world at FreezeAt while the camera keeps flying.
                _cineFrozen = false;
                if (spec.FreezeAt.HasValue)
                {
                    // The freeze flag is set once when t reaches at, and cleared on a rewind so
                    // that a later take freezes again at the same time. The playback loop below
                    // reads it to hold the world at speed 0.
                    float at = spec.FreezeAt.Value;
                    Action<float> before = _cineOnTime;
                    float last = float.MinValue;
                    _cineOnTime = t =>
                    {
                        before?.Invoke(t);
                        if (t < last - 0.5f) _cineFrozen = false;
                        last = t;
                        if (t >= at && !_cineFrozen)
                        {
                            _cineFrozen = true;
                            Logger.LogInfo($"Benchmark: world frozen at {t:F2}s (FreezeAt {at:F2})");
                        }
                    };
                }

                // Probes (spec.Probes): probe the scene with spec.ProbeFilter at the
                // named times, written to the output folder.
                if (spec.Probes != null && spec.Probes.Count > 0
                    && !string.IsNullOrEmpty(spec.ProbeFilter) && _proxies != null)
                {
                    var probes = spec.Probes.OrderBy(x => x).ToList();
                    Action<float> before = _cineOnTime;
                    int next = 0;
                    float last = float.MinValue;
                    _cineOnTime = t =>
                    {
                        before?.Invoke(t);
                        if (t < last - 0.5f) next = 0;
                        last = t;
                        while (next < probes.Count && probes[next] <= t)
                        {
                            // This uses the same 0.25 s lateness window as shots, and each probe
                            // writes into outDir.
                            if (t - probes[next] < 0.25f)
                                CineProbe(spec.ProbeFilter, t, outDir);
                            next++;
                        }
                    };
                }

                if (spec.Play)
                {
                    // The camera is placed at the start of the path before the state switches to
                    // Play and CineCut runs.
                    _cineCur = sp.Sample(0f);
                    _cineState = CineState.Play;
                    CineCut();

                    // A few frames on the new camera, so the measurement does not
                    // start the instant the camera jumps.
                    for (int i = 0; i < 30; i++) yield return null;

                    var ms = new List<float>(4096);
                    float t = 0f;
                    // When _benchNoShots is true, the shot counts as already taken, so no
                    // screenshot is made.
                    bool shot = _benchNoShots;
                    // Playback at the scenario's time scale, off vsync and uncapped,
                    // so the stats are the real frame cost of the live trace.
                    CineSetSpeed(cs.timeScale);
                    QualitySettings.vSyncCount = 0;
                    Application.targetFrameRate = -1;
                    // Clip time advances by real frame time, so a slower trace covers the same
                    // clip in fewer frames. For example, a 20 s path at 16 ms per frame yields
                    // about 1250 samples.
                    while (t <= sp.Duration)
                    {
                        _cineCur = sp.Sample(t);
                        _cineOnTime?.Invoke(t);
                        // FreezeAt holds the world still from its time on.
                        CineSetSpeed(_cineFrozen ? 0f : cs.timeScale);
                        // One screenshot is taken at the clip's midpoint, at the end of the frame
                        // so the rendered image is complete. Its file name is also listed in the
                        // results.
                        if (!shot && t >= sp.Duration * 0.5f)
                        {
                            shot = true;
                            yield return new WaitForEndOfFrame();
                            string f = $"{Sanitize(sc.Name)}_play_{t:F1}s_{Sanitize(live)}.png";
                            ScreenCapture.CaptureScreenshot(Path.Combine(outDir, f));
                            sr.Screenshots.Add(f);
                        }
                        yield return null;
                        float dt = Time.unscaledDeltaTime;   // real frame cost, whatever the scale
                        ms.Add(dt * 1000f);
                        t += dt;                             // the clip advances by real time
                    }
                    CineSetSpeed(-1f);
                    sr.CinematicPlay = Stats(ms);
                    sr.Duration = sp.Duration;
                    Logger.LogInfo($"Benchmark: cinematic playback in {live}: {ms.Count} frames, avg {sr.CinematicPlay.AvgMs:F2} ms, p99 {sr.CinematicPlay.P99Ms:F2} ms, worst {sr.CinematicPlay.MaxMs:F1} ms");
                    _cineState = CineState.Free;
                }

                if (spec.Render)
                {
                    // Without Modes, one take runs with the scenario's own mode (a null take).
                    // Each named mode gets its own clone of cs and its own output suffix.
                    var takes = spec.Modes?.Count > 0 ? spec.Modes : new List<string> { null };
                    foreach (var take in takes)
                    {
                        var tcs = cs.Clone();
                        if (take != null) tcs.mode = (CineRenderMode)Enum.Parse(typeof(CineRenderMode), take, true);
                        var r = new CineRenderResult();
                        // sr.Cinematic ends up holding the last take's result. With several takes,
                        // each one is also kept in CinematicTakes.
                        sr.Cinematic = r;
                        if (takes.Count > 1) (sr.CinematicTakes ??= new List<CineRenderResult>()).Add(r);
                        // For example, scenario "Hall" with take "Relight" writes to
                        // cine_Hall_relight, with both names passed through Sanitize.
                        string outFile = Path.Combine(outDir, $"cine_{Sanitize(sc.Name)}" + (take != null ? $"_{Sanitize(take.ToLowerInvariant())}" : ""));
                        // Paired: a trace-off copy of the same frames goes to
                        // cine_<scenario>_off, to compare against.
                        if (spec.Paired && tcs.mode != CineRenderMode.Off)
                        {
                            // A paired render without a named take appends the mode name, so its
                            // folder differs from the _off twin.
                            if (take == null) outFile += "_" + tcs.mode.ToString().ToLowerInvariant();
                            tcs.pairOffDir = Path.Combine(outDir, $"cine_{Sanitize(sc.Name)}_off");
                            if (spec.OnFrom.HasValue) tcs.pairOnFrom = spec.OnFrom.Value;
                            if (spec.OffUntil.HasValue) tcs.pairOffUntil = spec.OffUntil.Value;
                        }
                        // Unity runs the nested render coroutine to its end before this loop
                        // continues.
                        yield return CineRender(sp, tcs, outFile, _cineName, r, true);
                        // The first failed render stops the remaining modes and records the error
                        // on the scenario.
                        if (r.Error != null) { sr.Error = "cinematic render: " + r.Error; break; }
                        _cineState = CineState.Free;
                    }
                }

                // Named takes of one path: each renders the camera through a
                // window of the clip with its own quality, into cine_<scenario>_<name>.
                if (spec.Takes != null && spec.Takes.Count > 0 && sr.Error == null)
                {
                    foreach (var take in spec.Takes)
                    {
                        var tcs = cs.Clone();
                        if (!string.IsNullOrEmpty(take.Mode))
                            tcs.mode = (CineRenderMode)Enum.Parse(typeof(CineRenderMode), take.Mode, true);
                        if (take.Aa.HasValue) tcs.aa = take.Aa.Value;
                        if (take.Samples.HasValue) tcs.samples = take.Samples.Value;
                        if (take.Bounces.HasValue) tcs.bounces = take.Bounces.Value;
                        if (take.Start.HasValue) tcs.renderStart = take.Start.Value;
                        if (take.Seconds.HasValue) tcs.renderSeconds = take.Seconds.Value;
                        // Takes never encode video, whatever the scenario says.
                        tcs.encode = false;
                        // Each take may trace a different view; live is restored after the loop.
                        ApplyBenchMode(string.IsNullOrEmpty(take.View) ? live : take.View);
                        var r = new CineRenderResult();
                        // A single render above keeps its row next to the takes.
                        sr.CinematicTakes ??= sr.Cinematic != null ? new List<CineRenderResult> { sr.Cinematic } : new List<CineRenderResult>();
                        sr.Cinematic = r;
                        sr.CinematicTakes.Add(r);
                        // Without a Name, the folder is named from the view and mode. For example,
                        // no View with live "relight" gives "relight_" followed by the mode name.
                        string name = string.IsNullOrEmpty(take.Name) ? (take.View ?? live) + "_" + tcs.mode : take.Name;
                        string dir = Path.Combine(outDir, $"cine_{Sanitize(sc.Name)}_{Sanitize(name)}");
                        Logger.LogInfo($"Benchmark: cinematic take '{name}': {tcs.mode} of {take.View ?? live}, AA {tcs.aa}, samples {tcs.samples}, start {tcs.renderStart:F3}s, {(tcs.renderSeconds > 0 ? tcs.renderSeconds.ToString("F3") + "s" : "to the end")}");
                        yield return CineRender(sp, tcs, dir, _cineName, r, true);
                        _cineState = CineState.Free;
                        // The first failed take ends the loop and records the error under the
                        // take's name.
                        if (r.Error != null) { sr.Error = $"cinematic take '{name}': " + r.Error; break; }
                    }
                    ApplyBenchMode(live);   // back to the live view for the rest of the suite
                }
            }
            finally
            {
                // This block runs when the coroutine finishes, throws, or is disposed. It clears
                // every timed hook and the freeze before the camera leaves.
                _cineOnTime = null;
                _cineFrozen = false;
                // Plain lights go back to the enabled state they had at setup.
                foreach (var (l, _, wasOn) in steady)
                    if (l != null) l.enabled = wasOn;
                // Held lamps restart their flicker loop unless a Flickering call is already
                // scheduled, so none is left stuck on or off.
                foreach (var lamp in flickers.Select(f => f.lamp).Distinct())
                    if (lamp != null && lamp.isActiveAndEnabled && !lamp.IsInvoking("Flickering"))
                        lamp.Invoke("Flickering", 0.05f);
                CineExit();
            }
        }
        // Invoke a parameterless method by reflection on the active components of
        // the call's type, nearest to the camera first; with an index, only that one.
        void CineCallNow(CineCall c)
        {
            // Distance is measured from the main camera, or from the world origin when there is
            // none.
            Vector3 cam = Camera.main != null ? Camera.main.transform.position : Vector3.zero;
            var found = UnityEngine.Object.FindObjectsOfType<MonoBehaviour>()
                .Where(b => b != null && b.GetType().Name == c.Type)
                .OrderBy(b => (b.transform.position - cam).sqrMagnitude)
                .ToList();
            // A non-negative Index picks the Index-th nearest component (0 is the nearest), and an
            // out-of-range Index leaves none. A negative Index calls them all.
            if (c.Index >= 0) found = found.Skip(c.Index).Take(1).ToList();
            int n = 0;
            foreach (var b in found)
            {
                // Only an instance method with no parameters, public or not, is found; overloads
                // that take parameters are ignored.
                var m = b.GetType().GetMethod(c.Method, System.Reflection.BindingFlags.Instance
                    | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // A missing method on one component ends the whole call at once, without the
                // summary line.
                if (m == null) { Logger.LogWarning($"Benchmark: call: {c.Type} has no parameterless {c.Method}"); return; }
                // Reflection wraps the method's own exception, so its inner message is logged. One
                // failing component does not stop the rest, and only successful calls are counted.
                try { m.Invoke(b, null); n++; }
                catch (Exception e) { Logger.LogWarning($"Benchmark: call {c.Type}.{c.Method} on '{b.name}': " + (e.InnerException?.Message ?? e.Message)); }
            }
            Logger.LogInfo($"Benchmark: called {c.Type}.{c.Method} on {n} component(s) at {c.At:F2}s");
        }
    }
}
