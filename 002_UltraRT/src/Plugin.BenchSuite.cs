/*
 * Runs benchmark suites inside the game and also saves player poses and draws the on-screen HUD.
 * RunSuite waits for the main menu, then runs each queued BenchRun through RunOneSuite.
 * RunOneSuite reads the suite JSON and turns it into jobs: either timed scenario runs or checks of
 * load methods. It steps each job's coroutine tree by hand, so an exception fails only that job.
 * Jobs share _level, the record of the loaded level's state. EnsureLevel reads it to choose
 * between chaining onto the previous scenario's level and loading fresh, and RunStep and
 * ValidateChained advance it after each scenario.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using UltraRT.Bench;
using UnityEngine;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Appends one JSON line to poses.jsonl in _outDir, holding the scene, the local time, the
    /// current pose rounded by Round2, and whatever the recorder can add (approach, area state,
    /// last checkpoint).
    /// </summary>
    private void SavePose()
    {
        // Saving needs both a player and a camera; otherwise only a toast is shown and nothing is
        // written.
        if (GameControl.Player == null || GameControl.Cam == null) { Toast("No player in this scene"); return; }
        var p = GameControl.CurrentPose();
        // With no _recorder, approach, area and cp all stay null, and Newtonsoft writes them as
        // null fields by default.
        var approach = _recorder?.SaveApproach();
        var area = _recorder?.SaveAreas();
        var cp = _recorder?.LastCheckpoint;
        var save = new
        {
            Scene = SceneHelper.CurrentScene,
            When = System.DateTime.Now.ToString("s"),
            Approach = approach,
            Areas = area,
            Checkpoint = cp?.Path,
            CheckpointPos = cp?.Position,
            Position = new[] { Round2(p.Position.x), Round2(p.Position.y), Round2(p.Position.z) },
            Yaw = Round2(p.Yaw), Pitch = Round2(p.Pitch),
        };
        // AppendAllText creates the file if needed, and the trailing newline keeps one record per
        // line.
        File.AppendAllText(Path.Combine(_outDir, "poses.jsonl"),
            JsonConvert.SerializeObject(save) + System.Environment.NewLine);
        Logger.LogInfo("Pose saved: " + JsonConvert.SerializeObject(save));
        // The toast names which optional parts were present, e.g. "+ area state + checkpoint".
        Toast($"Pose saved: {save.Scene} ({save.Position[0]}, {save.Position[1]}, {save.Position[2]})"
              + (area != null ? " + area state" : "") + (approach != null ? " + approach" : "")
              + (cp != null ? " + checkpoint" : ""));
    }
    /// <summary>
    /// A new toast replaces any current one; it expires 3 seconds of real time later, so changes to
    /// the game speed do not stretch or shorten it.
    /// </summary>
    private void Toast(string text) { _toast = text; _toastUntil = Time.realtimeSinceStartup + 3f; }

    /// <summary>
    /// Draws nothing while _cineHideGui is set; during a suite it can show only the light editor,
    /// and only when _editorBenchShow is set.
    /// </summary>
    private void DrawHud()
    {
        if (_cineHideGui) return;
        if (BenchSafety.Active) { if (_editorBenchShow) DrawLightEditor(); return; } // a suite: only the light editor
        // The style is built on the first draw because it copies GUI.skin.label.
        if (_hudStyle == null)
        {
            _hudStyle = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold };
            _hudStyle.normal.textColor = Color.white;
        }
        if (_recorder != null && _recorder.IsRecording)
        {
            // The style is shared, so its colour is set before each label: red for recording here,
            // then back to white for the toast.
            _hudStyle.normal.textColor = Color.red;
            GUI.Label(new Rect(20, 20, 600, 40), $"● REC {_recorder.Elapsed:F1}s  (F10 to stop)", _hudStyle);
        }
        if (_toast != null && Time.realtimeSinceStartup < _toastUntil)
        {
            _hudStyle.normal.textColor = Color.white;
            GUI.Label(new Rect(20, 60, 1200, 40), _toast, _hudStyle);
        }
        DrawLightEditor();
        DrawCine();
    }

    /// <summary>
    /// The suite driver: wait for the main menu (skipping the intro), run each queued suite,
    /// then either serve bench commands or quit when asked to.
    /// </summary>
    private System.Collections.IEnumerator RunSuite()
    {
        // t0 times the 120-second wait for the menu and is also handed to the first suite, so that
        // suite's TotalSeconds includes this wait and the 2-second settle.
        var t0 = Time.realtimeSinceStartup;
        var skippedIntro = false;
        while (SafeCurrentScene() != "Main Menu" || SceneHelper.PendingScene != null)
        {
            // The intro is skipped at most once, and only when no scene load is pending, so the
            // Main Menu load is not requested again every frame.
            if (!skippedIntro && SafeCurrentScene() == "Intro" && SceneHelper.PendingScene == null)
            {
                skippedIntro = true;
                SceneHelper.LoadScene("Main Menu");
            }
            // On timeout the whole driver stops, so no suite runs and the game does not quit.
            if (Time.realtimeSinceStartup - t0 > 120f)
            {
                Logger.LogError("Benchmark: timed out waiting for main menu"); yield break;
            }
            yield return null;
        }
        yield return new WaitForSecondsRealtime(2f); // let the menu settle

        // Loops over a copy of _benchRuns, and each suite finishes before the next one starts.
        foreach (var run in _benchRuns.ToArray())
        {
            yield return RunOneSuite(run, t0);
            // Restarting t0 makes the next suite's TotalSeconds cover only that suite.
            t0 = Time.realtimeSinceStartup;
        }
        // Server mode takes precedence: when a server directory is set, the driver serves commands
        // and never reaches the quit below.
        if (!string.IsNullOrEmpty(_benchServerDir))
        {
            yield return ServeBenchCommands();
            yield break;
        }
        if (_quit)
        {
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit();
        }
    }

    /// <summary>
    /// Returns null instead of throwing when the file cannot be read or parsed; callers must handle
    /// null.
    /// </summary>
    private static Plugin.ServerCommand TryReadCommand(string file)
    {
        try { return JsonConvert.DeserializeObject<Plugin.ServerCommand>(File.ReadAllText(file)); } catch (System.Exception) { return null; }
    }

    /// <summary>One batch entry: read the suite, plan and run its scenarios (or load-method checks),
    /// and write the results and summary to disk. The level is released at the end.</summary>
    private System.Collections.IEnumerator RunOneSuite(BenchRun run, float t0)
    {
        // These fields hold the current run's suite path and output path while it runs.
        _benchSuitePath = run.Suite;
        _benchOut = run.Out;
        Suite suite;
        // With ObjectCreationHandling.Replace, lists in the JSON replace any collections that
        // Suite already created, instead of being appended to them.
        try { suite = JsonConvert.DeserializeObject<Suite>(File.ReadAllText(_benchSuitePath), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace }); }
        catch (System.Exception e) { Logger.LogError("Benchmark: cannot read suite " + _benchSuitePath + ": " + e.Message); yield break; }
        // This absolute directory of the suite file is passed to the plan builder and to every
        // job.
        var suiteDir = Path.GetDirectoryName(Path.GetFullPath(_benchSuitePath));

        // With no explicit output path, results go to bench/<yyyyMMdd-HHmmss>_<suite name> under
        // _outDir.
        var outDir = _benchOut ?? Path.Combine(_outDir, "bench", $"{System.DateTime.Now:yyyyMMdd-HHmmss}_{suite.Name}");
        Directory.CreateDirectory(outDir);
        Application.runInBackground = true;       // unfocused game instances must still run
        // With vsync off and no target frame rate, measured frame times are not locked to the
        // display refresh.
        QualitySettings.vSyncCount = 0;
        Application.targetFrameRate = -1;

        // Options lists only the active switches, e.g. "no bursts, settle 0.5s"; a negative
        // _benchSettle means no settle override.
        var result = new SuiteResult
        {
            Suite = suite.Name, Tag = _benchTag,
            Started = System.DateTime.Now.ToString("s"),
            Gpu = SystemInfo.graphicsDeviceName, Api = SystemInfo.graphicsDeviceVersion,
            TraceScale = _scale,
            GpuTimer = _gpu != null,
            Options = string.Join(", ", new[] { _benchNoShots ? "no screenshots" : null,
                _benchNoBursts ? "no bursts" : null,
                _benchSettle >= 0 ? $"settle {_benchSettle:0.##}s" : null }.Where(x => x != null))
        };
        // Each job pairs a name with a factory that builds a fresh coroutine and with a handler
        // that records an error message.
        var checks = new List<LoadCheck>();
        var jobs = new List<(string Name, System.Func<System.Collections.IEnumerator> Run, System.Action<string> OnError)>();
        // Clearing the level record makes the first job load the level fresh; _levelLoads counts
        // loads for the summary.
        _level = null;
        _levelLoads = 0;
        // Chaining is off when it is disabled or when validating, because validation checks each
        // method from a fresh load.
        result.Chaining = !_benchNoChain && !_benchValidate;

        if (_benchValidate)
        {
            // one check per distinct starting state (scene + approach + pose), shared by the scenarios that have it
            var seen = new HashSet<string>();
            var planScenarios = new List<(Scenario Sc, LoadCheck Check)>();
            foreach (var sc in suite.Scenarios)
            {
                if (string.IsNullOrEmpty(sc.Path.Approach)) continue; // only scenarios with an approach have a load to check
                // The key joins scene, approach, position, yaw and pitch, e.g.
                // "Scene|App|1,2,3|90|0". Scenarios that differ only in name share one check, and
                // only the first of them is validated.
                var key = sc.Scene + "|" + sc.Path.Approach + "|"
                        + (sc.Path.Position != null ? string.Join(",", sc.Path.Position) : "") + "|" + sc.Path.Yaw + "|" + sc.Path.Pitch;
                if (!seen.Add(key)) continue;
                var check = new LoadCheck { Scenario = sc.Name, Scene = sc.Scene };
                checks.Add(check);
                planScenarios.Add((sc, check));
                // Each loop pass gets its own sc and check, so every lambda captures its own
                // scenario.
                jobs.Add((sc.Name, () => ValidateScenario(sc, check, suiteDir, outDir), err => FailCheck(check, err)));
            }
            // A "chain" entry in the method list adds a chained check for every deduplicated
            // scenario, planned with the load forced to approach-fast.
            if ((_benchValidateMethods ?? ValidateMethods).Any(m => m.Trim().Equals("chain", System.StringComparison.OrdinalIgnoreCase)))
            {
                // it.Index refers to the list passed in, here planScenarios, so each chained job
                // reports into its scenario's shared check.
                var plan = ChainPlan.Build(planScenarios.Select(x => x.Sc).ToList(), p => ResolveLoad(p, "approach-fast"), suiteDir, true, Logger);
                Logger.LogInfo("Benchmark: chain validation plan:\n  " + string.Join("\n  ", ChainPlan.Describe(plan)));
                foreach (var it in plan)
                {
                    var check = planScenarios[it.Index].Check;
                    jobs.Add((it.Sc.Name + " (chain)", () => ValidateChained(it, check, suiteDir, outDir), err => FailCheck(check, err)));
                }
            }
        }
        else
        {
            // Results keep the suite's order, while Order records the order the plan actually runs
            // them in; it.Index refers to suite.Scenarios, which lines up with this list.
            var scenarios = suite.Scenarios.Select(sc => new ScenarioResult { Name = sc.Name, Scene = sc.Scene }).ToList();
            result.Scenarios.AddRange(scenarios);
            var plan = ChainPlan.Build(suite.Scenarios, p => ResolveLoad(p), suiteDir, result.Chaining, Logger);
            Logger.LogInfo("Benchmark: plan (" + (result.Chaining ? "chaining" : "no chaining") + "):\n  " + string.Join("\n  ", ChainPlan.Describe(plan)));
            var order = 0;
            foreach (var it in plan)
            {
                var sr = scenarios[it.Index];
                sr.Order = ++order;
                jobs.Add((it.Sc.Name, () => RunStep(it, sr, suiteDir, outDir, result.Chaining), err => sr.Error = err));
            }
        }

        // A snapshot of the variant state, restored after a failed job and between queued suites.
        var variantDefaults = SaveVariantState();
        foreach (var j in jobs)
        {
            Logger.LogInfo("Benchmark: " + (_benchValidate ? "validating" : "scenario") + " '" + j.Name + "'");
            // Nested coroutines are run on this stack instead of being handed to Unity. C# cannot
            // yield inside a try with a catch, so only MoveNext is guarded, which catches an
            // exception thrown at any depth.
            var stack = new System.Collections.Generic.Stack<System.Collections.IEnumerator>();
            stack.Push(j.Run());
            bool failed = false;
            while (stack.Count > 0)
            {
                object step;
                // When the top enumerator finishes it is popped, and the next pass resumes its
                // parent.
                try { var en = stack.Peek(); if (!en.MoveNext()) { stack.Pop(); continue; } step = en.Current; }
                catch (System.Exception e)
                {
                    // Disposing every enumerator on the stack runs their finally blocks; for
                    // example, ValidateScenario puts FastTimeScale back.
                    j.OnError(e.Message);
                    Logger.LogError($"Benchmark: scenario '{j.Name}' failed: {e}");
                    foreach (var en in stack)
                        try { if (en is System.IDisposable d) d.Dispose(); } catch { }
                    failed = true; break;
                }
                // CustomYieldInstruction, such as WaitForSecondsRealtime, is itself an IEnumerator
                // but must go to Unity. Any other yielded value is passed straight up.
                if (step is System.Collections.IEnumerator nested && !(step is UnityEngine.CustomYieldInstruction))
                    stack.Push(nested);
                else
                    yield return step;
            }
            // Done after every job, failed or not, so no fixed-step hook or altered game speed
            // carries into the next job.
            _host.OnFixed = null;
            PoseLoader.SetGameSpeed(1f);
            // A failed job may have stopped halfway, so the level record, player control,
            // bench-mode variant, cine mode, variant state and overrides are all reset.
            if (failed)
            {
                _level = null;
                GameControl.ReleaseControl();
                _benchModeVariant = null;
                CineExit();
                RestoreVariantState(variantDefaults);
                Denoiser.FrameTimeOverride = 0f;
                if (_autoExposure != null) _autoExposure.Trace = null;
            }
            // write the report after every job so a crash keeps what has run so far
            if (_benchValidate)
                File.WriteAllText(Path.Combine(outDir, "validation.json"), JsonConvert.SerializeObject(checks, Formatting.Indented));
            else
                File.WriteAllText(Path.Combine(outDir, "results.json"), JsonConvert.SerializeObject(result, Formatting.Indented));
        }
        // The player is released and the level record cleared once all jobs have run.
        GameControl.ReleaseControl();
        _level = null;

        result.LevelLoads = _levelLoads;
        result.TotalSeconds = Time.realtimeSinceStartup - t0;
        result.Resolution = $"{Screen.width}x{Screen.height}";
        var summary = _benchValidate ? SummarizeValidation(checks, suite.Name, _benchTag, result.TotalSeconds, _levelLoads) : Summarize(result);
        // results.json is rewritten so it also holds LevelLoads, TotalSeconds and Resolution,
        // which are only filled in now.
        if (!_benchValidate)
            File.WriteAllText(Path.Combine(outDir, "results.json"), JsonConvert.SerializeObject(result, Formatting.Indented));
        File.WriteAllText(Path.Combine(outDir, "summary.md"), summary);
        Logger.LogInfo("Benchmark done: " + outDir + "\n" + summary);
        // Errors during this reset are only logged, so later suites or the command server still
        // run.
        if (_proxies != null && (_benchRuns.Count > 1 || !string.IsNullOrEmpty(_benchServerDir))) // give back on-screen quality between queued suites and before the server waits for commands
            try
            {
                ApplyBenchMode("off");
                RestoreVariantState(variantDefaults);
                Denoiser.FrameTimeOverride = 0f;
            }
            catch (System.Exception e) { Logger.LogWarning("Benchmark: could not reset the view after the suite: " + e.Message); }
    }

    /// <summary>
    /// The error goes on the check's most recent method; if no method has been added yet, a
    /// placeholder method with Load "?" carries it.
    /// </summary>
    private static void FailCheck(LoadCheck check, string error)
    {
        if (check.Methods.Count == 0) check.Methods.Add(new LoadCheckMethod { Load = "?" });
        check.Methods[check.Methods.Count - 1].Error = error;
    }

    /// <summary>Bring the level to a scenario's starting state: keep it if the recorded state allows chaining to the planned predecessor,
    /// otherwise release the player and load the scene fresh.</summary>
    private System.Collections.IEnumerator EnsureLevel(PlanItem it, bool chain, Reach reach)
    {
        // When the level is reused, reach records which scenario left it and where a route should
        // resume.
        if (chain && ChainPlan.CanReuse(_level, it))
        {
            reach.After = _level.Last;
            reach.How = "chained after '" + _level.Last + "'";
            // a route resumes where the previous scenario left it, unless the level is fresh
            reach.RouteFrom = it.Need == Need.Route && !_level.Fresh ? _level.RouteTime : 0f;
            // The level is kept, so the accumulated frame count and filter histories are cleared;
            // otherwise the new scenario would start from history built during the previous one.
            ResetRtHistory();
            Logger.LogInfo($"Benchmark: '{it.Sc.Name}' reuses the level left by '{_level.Last}'" + (reach.RouteFrom > 0 ? $"; route {it.Route.Name} resumes at {reach.RouteFrom:F1}s of {it.Route.Duration:F1}s" : ""));
            yield break;
        }
        // The plan expected chaining here, but the recorded level state does not match; the
        // scenario is still run, from a fresh load.
        if (chain && it.PlannedAfter != null)
            Logger.LogWarning($"Benchmark: '{it.Sc.Name}' was planned to chain after '{it.PlannedAfter}' but the level state does not allow it; reloading");
        // Control is released and the record cleared before loading, so _level never describes a
        // level that is being replaced.
        GameControl.ReleaseControl();
        _level = null;
        var t0 = Time.realtimeSinceStartup;
        yield return LoadLevel(it.Sc);
        // The spawn pose is read straight after the load; ValidateChained later loads poses from
        // it.
        _level = new LevelState { Key = it.Key, Spawn = GameControl.CurrentPose() };
        reach.How = "fresh load";
        reach.LevelSeconds = Time.realtimeSinceStartup - t0;
    }

    /// <summary>
    /// Each component is optional; any that is null is skipped.
    /// </summary>
    private void ResetRtHistory()
    {
        _accumFrames = 0;
        _denoiser?.Reset();
        _lightSampling?.Reset();
        _reflFilter?.Reset();
        _radianceCache?.Reset();
    }

    /// <summary>
    /// WallSeconds spans the level step and the scenario together, so it includes any fresh load.
    /// </summary>
    private System.Collections.IEnumerator RunStep(PlanItem it, ScenarioResult sr, string suiteDir, string outDir, bool chain)
    {
        var t0 = Time.realtimeSinceStartup;
        var reach = new Reach();
        yield return EnsureLevel(it, chain, reach);
        sr.Reached = reach.How;
        sr.ChainedAfter = reach.After;
        sr.LevelLoadSeconds = reach.LevelSeconds;
        // The plan's method wins; ResolveLoad is used only when the plan gives none.
        yield return RunScenario(it.Sc, sr, suiteDir, outDir, it.Method ?? ResolveLoad(it.Sc.Path), reach.RouteFrom);
        // The record advances to the state this scenario leaves behind, which the next step uses
        // to decide whether to chain; a null record stays null.
        _level = _level?.After(it);
        sr.WallSeconds = Time.realtimeSinceStartup - t0;
    }

    /// <summary>Load the scenario's level seeded and settled (Bench_SettleReady), then wait for its player.</summary>
    private System.Collections.IEnumerator LoadLevel(Scenario sc)
    {
        // After settling, waits up to 20 seconds of unscaled time for both player and camera, then
        // fails the job.
        yield return Bench_SettleReady(sc);
        // The caller reads the player's pose right after.
        var waited = 0f;
        while ((GameControl.Player == null || GameControl.Cam == null) && waited < 20f) { yield return null; waited += Time.unscaledDeltaTime; }
        if (GameControl.Player == null || GameControl.Cam == null) throw new System.Exception("no player found in scene");
    }

    /// <summary>
    /// Precedence is the forced method, then _benchLoad, then the path's Load, then "auto", all
    /// lowercased. For example, "auto" with an approach gives approach-fast; "checkpoint" without
    /// an approach falls back to "areas" or "none"; an unknown name throws.
    /// </summary>
    private string ResolveLoad(PathSpec p, string forced = null)
    {
        var load = (forced ?? _benchLoad ?? p.Load ?? "auto").ToLowerInvariant();
        var hasApproach = !string.IsNullOrEmpty(p.Approach);
        var hasAreas = !string.IsNullOrEmpty(p.Areas);
        if (load == "auto")
            return !hasApproach ? (hasAreas ? "areas" : "none") : "approach-fast";
        if (load != "checkpoint" && load != "approach" && load != "approach-fast" && load != "areas" && load != "none") throw new System.ArgumentException($"unknown Load '{load}'");
        if (load is "checkpoint" or "approach" or "approach-fast" && !hasApproach) return hasAreas ? "areas" : "none";
        if (load == "areas" && !hasAreas) return "none";
        return load;
    }

    /// <summary>Bring the player to the scenario's pose with the given load method (Bench_LoadPose).</summary>
    private System.Collections.IEnumerator LoadPose(Scenario sc, string method, string suiteDir, PoseLoad res, CamPose spawn, float routeFrom = 0f)
        => Bench_LoadPose(suiteDir, res, method, spawn, routeFrom, sc);

    /// <summary>Switch on every scene object whose hierarchy path matches one of the globs ('*' matches anything),
    /// together with its parents and children.</summary>
    private void ActivateObjects(List<string> globs)
    {
        // Each glob is escaped, its "*" becomes ".*" and it is anchored, so "Level/Door*" matches
        // "level/door 2" while other characters match literally.
        var patterns = globs.Select(g => new Regex("^" + Regex.Escape(g).Replace("\\*", ".*") + "$", RegexOptions.IgnoreCase)).ToList();
        var matched = 0;
        var switchedOn = 0;
        // Inactive objects are included; transforms without a valid scene are skipped.
        foreach (var t in UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            if (t == null || !t.gameObject.scene.IsValid()) continue;
            var path = GameControl.PathOf(t);
            if (!patterns.Any(rx => rx.IsMatch(path))) continue;
            matched++;
            // Every ancestor is switched on too, since an object is only active in the hierarchy
            // when all its parents are.
            for (var p = t; p != null; p = p.parent)
                if (!p.gameObject.activeSelf) { p.gameObject.SetActive(true); switchedOn++; }
            // GetComponentsInChildren also returns t itself and includes inactive children.
            foreach (var child in t.GetComponentsInChildren<Transform>(true))
                if (!child.gameObject.activeSelf) { child.gameObject.SetActive(true); switchedOn++; }
            // Only the first six matches are logged one by one; the total is logged below.
            if (matched <= 6) Logger.LogInfo($"Benchmark: Activate '{path}' at {t.position}");
        }
        Logger.LogInfo($"Benchmark: Activate matched {matched} objects, switched on {switchedOn}");
    }

    /// <summary>Whether an enemy is of a kind in the spare list (its enemyType name, or "boss" for any boss).</summary>
    private static bool Spared(EnemyIdentifier e, List<string> spare)
    {
        // A null list spares nothing; names are compared with enemyType without regard to case.
        if (spare == null) return false;
        foreach (var s in spare)
        {
            if (string.Equals(s, "boss", System.StringComparison.OrdinalIgnoreCase) && (e.isBoss || e.GetComponent<BossHealthBar>() != null)) return true;
            if (string.Equals(s, e.enemyType.ToString(), System.StringComparison.OrdinalIgnoreCase)) return true;
        }
        return false;
    }

    /// <summary>Kill every living enemy that is not spared, noting each kind in KilledTypes; returns how many were killed.</summary>
    private static int KillEnemies(List<string> spare = null)
    {
        var killed = 0;
        var tracker = MonoSingleton<EnemyTracker>.Instance;
        if (tracker != null)
        {
            // Dead or destroyed entries are skipped; spared enemies are noted with a "spared "
            // prefix but not counted as killed.
            foreach (var e in tracker.GetCurrentEnemies().ToList())
            {
                if (e == null || e.dead) continue;
                if (Spared(e, spare)) { KilledTypes.Add("spared " + e.enemyType.ToString()); continue; }
                KilledTypes.Add(e.enemyType.ToString());
                e.InstaKill();
                killed++;
            }
        }
        return killed;
    }

    /// <summary>Check each load method on one scenario, loading the level fresh for every method.</summary>
    private System.Collections.IEnumerator ValidateScenario(Scenario sc, LoadCheck check, string suiteDir, string outDir)
    {
        // FastTimeScale is changed for each method, and the finally block restores it even when
        // the job is disposed after a failure.
        var fastScale = sc.Path.FastTimeScale;
        try
        {
            foreach (var raw in _benchValidateMethods ?? ValidateMethods)
            {
                // An entry such as "approach-fast@4" sets FastTimeScale to 4; without "@" the
                // path's own value is used, and a bad number throws, failing the job.
                var spec = raw.Split('@');
                var method = spec[0].Trim().ToLowerInvariant();
                if (method == "chain") continue;
                sc.Path.FastTimeScale = spec.Length > 1 ? float.Parse(spec[1], System.Globalization.CultureInfo.InvariantCulture) : fastScale;
                // Methods that resolve to something else are skipped, e.g. "checkpoint" on a path
                // without an approach, or "auto".
                if (ResolveLoad(sc.Path, method) != method) continue; // a method the path cannot perform, eg a checkpoint without an approach
                // The method is added before loading, so FailCheck puts a load failure on this
                // entry.
                var m = new LoadCheckMethod { Load = raw.Trim() };
                check.Methods.Add(m);
                GameControl.ReleaseControl();
                _level = null;
                yield return LoadLevel(sc);
                var load = new PoseLoad();
                // The spawn is the pose straight after this fresh load.
                yield return LoadPose(sc, method, suiteDir, load, GameControl.CurrentPose());
                m.LoadSeconds = load.Seconds;
                m.Detail = load.Detail;
                yield return CheckPose(sc, check, m, load, suiteDir, outDir);
                GameControl.ReleaseControl();
            }
        }
        finally { sc.Path.FastTimeScale = fastScale; }
    }

    /// <summary>Check a scenario reached the way the plan gives it: chained after its planned predecessor when the level state allows,
    /// otherwise from a fresh load.
    /// </summary>
    private System.Collections.IEnumerator ValidateChained(PlanItem it, LoadCheck check, string suiteDir, string outDir)
    {
        // Loads from the spawn recorded at the last fresh load, not from the current pose, because
        // a chained level has already moved the player.
        var m = new LoadCheckMethod { Load = "chain" };
        check.Methods.Add(m);
        var reach = new Reach();
        yield return EnsureLevel(it, chain: true, reach);
        var load = new PoseLoad();
        yield return LoadPose(it.Sc, it.Method, suiteDir, load, _level.Spawn, reach.RouteFrom);
        m.LoadSeconds = load.Seconds;
        m.Detail = reach.How + (load.Detail != null ? "; " + load.Detail : "");
        yield return CheckPose(it.Sc, check, m, load, suiteDir, outDir);
        // Advancing the record lets the next chained check reuse this level.
        _level = _level?.After(it);
    }
}
