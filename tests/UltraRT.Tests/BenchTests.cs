/*
 * Tests for the UltraRT benchmark. The end-to-end tests start a fresh game through HostRun with
 * command-line flags, then check what it writes: results.json, per-scenario frame CSVs,
 * screenshots, summary.md, validation.json and server state files. The unit tests reach private
 * Plugin methods by reflection and check ChainPlan ordering, LevelState reuse and load-method
 * resolution directly. The helpers write the inputs these runs read into the game directory:
 * synthetic route recordings and a two-scenario suite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using UltraRT.Bench;
using Xunit;

namespace UltraRT.Tests
{
    public class BenchTests
    {
        /// <summary>Calls a private member of Plugin: a static one with target null.</summary>
        private static object Call(Plugin target, string name, params object[] args)
        {
            // The binding flags match private methods whether static or instance. The
            // TargetInvocationException from Invoke is unwrapped so tests see the method's own
            // exception, such as the ArgumentException expected from ResolveLoad.
            try { return typeof(Plugin).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance).Invoke(target, args); }
            catch (TargetInvocationException e) { throw e.InnerException; }
        }

        /// <summary>
        /// GetField without binding flags finds only public fields. It reads fields by name from
        /// objects whose type the test does not name, such as the command returned by
        /// TryReadCommand.
        /// </summary>
        private static object Field(object o, string name) => o.GetType().GetField(name).GetValue(o);

        /// <summary>A straight walk along z from (0, 1, -6), samples every 1/30 s.</summary>
        private static string Route(string dir, string name, float seconds, float bendAt = float.MaxValue)
        {
            // There are (int)(seconds * 30) + 1 samples, so 1 second gives 31 samples at t = 0 to
            // 1. Each sample is t, x, 1, -6 + t, 0, 0. The x value stays 0 until bendAt and then
            // grows 4 per second, so bendAt 0.5 over 1.5 s ends at x = 4. The first element is the
            // time that later asserts read from Samples[^1][0].
            var path = Path.Combine(dir, name);
            new Recording
            {
                Scene = "Level 0-1",
                Samples = Enumerable.Range(0, (int)(seconds * 30) + 1).Select(i => i / 30f)
                    .Select(t => new[] { t, t > bendAt ? (t - bendAt) * 4 : 0f, 1f, -6f + t, 0f, 0f }).ToList(),
            }.Save(path);
            return path;
        }

        /// <summary>
        /// Both scenarios use the same scene and modes, so "sweep" can reuse the level "still"
        /// leaves. Only "still" asks for a screenshot, bursts and motion noise, which the chained
        /// test checks on it alone.
        /// </summary>
        private static void WriteSuite(string game) => File.WriteAllText(Path.Combine(game, "suite.json"), """
            {"Name": "two", "Scenarios": [
              {"Name": "still", "Scene": "Level 0-1", "Modes": ["off", "relight"], "Screenshots": [0.5], "Segment": 1, "Burst": 4, "Motion": 0.05,
               "Path": {"Type": "static", "Duration": 2}},
              {"Name": "sweep", "Scene": "Level 0-1", "Modes": ["off", "relight"], "Segment": 1,
               "Path": {"Type": "sweep", "Position": [1, 1, -3], "Yaw": 30, "Duration": 2, "YawSpeed": 45}}]}
            """);

        /// <summary>
        /// Reads the suite result that a run writes into its output directory.
        /// </summary>
        private static SuiteResult Results(string dir) => JsonConvert.DeserializeObject<SuiteResult>(File.ReadAllText(Path.Combine(dir, "results.json")));

        [Fact]
        public void SuiteRunsItsScenariosChainedAndWritesResultsFramesAndShots()
        {
            var game = HostRun.NewGame();
            WriteSuite(game);
            // The run starts at the Main Menu, so the first scenario must load Level 0-1. The
            // LevelLoads of 1 asserted below means "sweep" ran in the level "still" left behind.
            var output = HostRun.Run(game, "--frames", "3000", "--scene", "Main Menu", "-ultrart-bench", "suite.json", "-ultrart-bench-out", "out",
                "-ultrart-bench-tag", "T", "-ultrart-bench-settle", "0.1", "-ultrart-quit");
            var outDir = Path.Combine(game, "out");
            var result = Results(outDir);
            // The Options text reflects the settle flag, and Chaining is on because
            // -ultrart-bench-nochain is absent.
            Assert.Equal(("T", "settle 0.1s", true, 1), (result.Tag, result.Options, result.Chaining, result.LevelLoads));
            var (still, sweep) = (result.Scenarios[0], result.Scenarios[1]);
            Assert.Equal(("fresh load", "chained after 'still'"), (still.Reached, sweep.Reached));
            foreach (var sr in result.Scenarios)
            {
                // The statistics count exactly the frames the log marks as recorded.
                var rows = File.ReadAllLines(Path.Combine(outDir, $"frames_{sr.Name}.csv")).Skip(1).Select(l => l.Split(',')[1]).ToList();
                // Each mode's Frames count must equal that mode's rows in the CSV, so no frame is
                // counted that the CSV does not list.
                foreach (var mode in new[] { "off", "relight" })
                    Assert.Equal(rows.Count(m => m == mode), sr.Modes[mode].Frames);
                Assert.True(sr.Modes["relight"].Frames > 0 && sr.Modes["relight"].AvgMs > 0);
            }
            // The bursts follow the scenario's Modes order. Motion noise is recorded only for
            // relight.
            Assert.Equal(new[] { "off", "relight" }, still.Bursts.Select(b => b.Mode));
            Assert.Equal("relight", Assert.Single(still.MotionNoise).Mode);
            // The screenshot at 0.5 s yields one file per mode, plus a raw file for relight.
            Assert.Equal(new[] { "still_0.5s_off.png", "still_0.5s_relight.png", "still_0.5s_relight_raw.png" }, still.Screenshots);
            Assert.All(still.Screenshots, s => Assert.True(File.Exists(Path.Combine(outDir, s))));
            var summary = File.ReadAllText(Path.Combine(outDir, "summary.md"));
            Assert.StartsWith("# UltraRT benchmark: two (T)", summary);
            Assert.Contains("| 2 | sweep | chained after 'still' |", summary);
            Assert.Contains("Temporal noise bursts", summary);
            // Scenario errors appear in the log as "' failed: ", so any failure would break this
            // test.
            Assert.DoesNotContain("' failed: ", output);
        }

        [Fact]
        public void IdleBenchLoadsEachScenarioFreshWithoutShotsOrBursts()
        {
            var game = HostRun.NewGame();
            WriteSuite(game);
            // With --no-raytracing UltraRT reports itself idle. With chaining off, each of the two
            // scenarios loads the level itself, giving LevelLoads of 2.
            var output = HostRun.Run(game, "--frames", "1500", "--no-raytracing", "--scene", "Main Menu", "-ultrart-bench", "suite.json",
                "-ultrart-bench-out", "out", "-ultrart-bench-nochain", "-ultrart-bench-noshots", "-ultrart-bench-noburst", "-ultrart-quit");
            Assert.Contains("UltraRT is idle", output);
            var result = Results(Path.Combine(game, "out"));
            // The Options text names both disabled features, and every scenario shows no
            // screenshots or bursts.
            Assert.Equal(("no screenshots, no bursts", false, 2), (result.Options, result.Chaining, result.LevelLoads));
            Assert.All(result.Scenarios, s => Assert.Equal(("fresh load", 0, 0), (s.Reached, s.Screenshots.Count, s.Bursts.Count)));
            Assert.Empty(Directory.GetFiles(Path.Combine(game, "out"), "*.png"));
        }

        [Fact]
        public void ValidationReachesThePoseWithEachMethodAndCompares()
        {
            var game = HostRun.NewGame();
            Route(game, "approach.json", 1f);
            File.WriteAllText(Path.Combine(game, "suite.json"), """
                {"Name": "val", "Scenarios": [{"Name": "walk", "Scene": "Level 0-1", "Settle": 0.1, "Modes": ["off"],
                  "Path": {"Type": "static", "Duration": 1, "Approach": "approach.json"}}]}
                """);
            // The methods are given as a comma list, and validation.json keeps them in that order,
            // as the next asserts check.
            HostRun.Run(game, "--frames", "3000", "--scene", "Main Menu", "-ultrart-bench", "suite.json", "-ultrart-bench-out", "out",
                "-ultrart-bench-validate", "-ultrart-bench-validate-methods", "approach,none,chain", "-ultrart-quit");
            var outDir = Path.Combine(game, "out");
            var check = Assert.Single(JsonConvert.DeserializeObject<List<LoadCheck>>(File.ReadAllText(Path.Combine(outDir, "validation.json"))));
            Assert.Equal(new[] { "approach", "none", "chain" }, check.Methods.Select(m => m.Load));
            Assert.All(check.Methods, m => Assert.True(m.Error == null && m.Match && m.Renderers > 0 && File.Exists(Path.Combine(outDir, m.Screenshot))));
            Assert.True(check.Methods[0].LoadSeconds >= 1f);   // the route is walked at real speed
            var summary = File.ReadAllText(Path.Combine(outDir, "summary.md"));
            Assert.Contains("| walk | approach |", summary);
            Assert.Contains("| yes | fresh load |", summary);
        }

        [Fact]
        public void ServerRunsADroppedCommandThenQuits()
        {
            var game = HostRun.NewGame();
            // The server reads command files from a folder below the game directory. The suite and
            // its "res" output both sit there.
            var dir = Directory.CreateDirectory(Path.Combine(game, "server")).FullName;
            WriteSuite(dir);
            File.WriteAllText(Path.Combine(dir, "command1.json"), """{"Id": "one", "Tag": "srv", "NoShots": true, "NoBursts": true, "Runs": [{"Suite": "suite.json", "Out": "res"}]}""");
            File.WriteAllText(Path.Combine(dir, "command2.json"), """{"Id": "bye", "Quit": true}""");
            // command1 is back-dated ten seconds so it is the older file. The output expects it
            // handled before the quit command in command2.
            File.SetLastWriteTimeUtc(Path.Combine(dir, "command1.json"), DateTime.UtcNow.AddSeconds(-10));
            var output = HostRun.Run(game, "--frames", "3000", "--scene", "Main Menu", "-ultrart-bench-server", "server");
            Assert.Contains("Benchmark server: command 'one' from command1.json: 1 runs", output);
            Assert.Contains("Benchmark server: command 'bye' from command2.json: 0 runs, then quit", output);
            Assert.Equal("srv", Results(Path.Combine(dir, "res")).Tag);
            // ready.json ends in state "quit". The last assert shows that the server removes every
            // command file it handled.
            Assert.Equal("quit", (string)JsonConvert.DeserializeObject<Dictionary<string, object>>(File.ReadAllText(Path.Combine(dir, "ready.json")))["state"]);
            Assert.Empty(Directory.GetFiles(dir, "command*.json"));
        }

        [Fact]
        public void F10RecordsTheRouteAndF11SavesThePose()
        {
            var game = HostRun.NewGame();
            // The F10 presses at frames 90 and 150 start and stop a recording, and F11 at frame
            // 170 saves a pose. The span between the F10 presses must give about one second of
            // samples.
            var output = HostRun.Run(game, "--frames", "180", "-ultrart-dev-hotkeys", "--press", "90:F10", "--press", "150:F10", "--press", "170:F11");
            Assert.Contains("● REC", output);
            Assert.Contains("Recording saved (Level_0-1_", output);
            var root = Path.Combine(game, "BepInEx", "ultrart");
            var rec = Recording.Load(Assert.Single(Directory.GetFiles(Path.Combine(root, "recordings"), "Level_0-1_*.json")));
            Assert.Equal("Level 0-1", rec.Scene);
            Assert.InRange(rec.Samples[^1][0], 0.9f, 1.1f);
            var pose = JsonConvert.DeserializeObject<Dictionary<string, object>>(Assert.Single(File.ReadAllLines(Path.Combine(root, "poses.jsonl"))));
            Assert.Equal("Level 0-1", pose["Scene"]);
            // The pose's Approach names a recording file that must exist in the recordings folder.
            Assert.True(File.Exists(Path.Combine(root, "recordings", (string)pose["Approach"])));
        }

        [Fact]
        public void AutoRunLoadsTheSceneWakesAnEnemyAndQuits()
        {
            var game = HostRun.NewGame();
            // The run switches from the Main Menu to Level 0-1, applies the given pose, activates
            // an enemy, and must save the skin screenshot checked below.
            var output = HostRun.Run(game, "--frames", "900", "--scene", "Main Menu", "-ultrart-scene", "Level 0-1",
                "-ultrart-pose", "1,1,-2,45,10", "-ultrart-spawn-test", "-ultrart-quit");
            Assert.Contains("Scene -> Level 0-1", output);
            Assert.Contains("Spawn test: activated 'Stray' (Stray)", output);
            Assert.True(File.Exists(Path.Combine(game, "BepInEx", "ultrart", "skin-Level_0_1-1.png")));
        }

        [Fact]
        public void EffectKindsSpawnFromTheLevelsWeaponsPrefabsAndPoolsAndTheEffectLightsTakeThemUp()
        {
            var game = HostRun.NewGame();
            // Every kind runs in one static scenario. The only invalid entry is the call to a
            // method that does not exist. gasignite also repeats on the Every interval.
            File.WriteAllText(Path.Combine(game, "suite.json"), """
                {"Name": "fx", "Scenarios": [{"Name": "all", "Scene": "Level 0-1", "Modes": ["relight"], "Segment": 1, "Screenshots": [1], "Weapon": 2,
                  "Path": {"Type": "static", "Position": [0, 1, -6], "Duration": 8},
                  "Effects": {"Kinds": ["revolver", "revolverbeam", "shotgun", "explosion", "superexplosion", "projectile", "firesimple", "fire", "gasoline",
                    "gasignite", "blood", "bloodstain", "bloodstainahead", "bloodstainglow", "dust", "cointoss", "coinfront", "coin", "opendoors", "flash", "blast", "holdtorch",
                    "holditem", "lightbrazier", "whiplashlong", "whiplash", "melee", "parry", "parrygame", "lightning", "boltlight", "beamchain", "railbeam",
                    "enemy:filth", "call:Managers:NoSuchMethod"], "PeriodicKinds": ["gasignite"], "Every": 2}}]}
                """);
            var output = HostRun.Run(game, "--frames", "3000", "--scene", "Main Menu", "-ultrart-bench", "suite.json", "-ultrart-bench-out", "out", "-ultrart-quit");
            // Every kind runs; only the call to a method that does not exist fails, with its own message.
            var failure = Assert.Single(output.Split('\n'), l => l.Contains("' failed: "));
            // The error text shows the method and type names in lower case.
            Assert.EndsWith("call: no public method 'nosuchmethod' without required arguments on 'managers'", failure.TrimEnd());
            Assert.Contains("Effect spawner: enemy 'filth'", output);
            Assert.Matches(@"Light sampling: .*\+Revolver Beam\(Clone\)", output);
            // The gasoline landed and the stains burn with fires from the pool, whose particles make their lights flicker.
            Assert.Contains("flicker now: Particles 'Managers/Fire(Clone)'", output);
        }

        [Fact]
        public void PlanRunsStandStillFirstAndChainsRoutesThatContinueEachOther()
        {
            var dir = HostRun.NewGame();
            // short.json is the first second of long.json. bend.json matches them until 0.5 s and
            // then moves along x, so it does not continue either one.
            Route(dir, "long.json", 2f);
            Route(dir, "short.json", 1f);
            Route(dir, "bend.json", 1.5f, bendAt: 0.5f);
            File.WriteAllText(Path.Combine(dir, "empty.json"), """{"Samples": []}""");
            Scenario Sc(string name, string approach = null, string scene = "Level 0-1")
                => new() { Name = name, Scene = scene, Path = new PathSpec { Approach = approach } };
            var scenarios = new List<Scenario> { Sc("long", "long.json"), Sc("short", "short.json"), Sc("still"), Sc("bend", "bend.json"), Sc("other", scene: "Level 0-2"), Sc("empty", "empty.json") };
            // GetUninitializedObject skips the Plugin constructor, because ResolveLoad needs only
            // an instance to be called on.
            var plugin = (Plugin)RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            Func<PathSpec, string> resolve = p => (string)Call(plugin, "ResolveLoad", p, null);

            var plan = ChainPlan.Build(scenarios, resolve, dir, true, null);
            // With chaining on, the scenario with no approach runs first. The short route follows
            // it, and the long route continues the short one. The bent and empty routes load
            // fresh, and the other scene comes last.
            Assert.Equal(new[] { "still", "short", "long", "bend", "empty", "other" }, plan.Select(it => it.Sc.Name));
            Assert.Equal(new[] { null, "still", "short", null, null, null }, plan.Select(it => it.PlannedAfter));
            Assert.Equal((Need.NewLoad, Leaves.Dirty), (plan[4].Need, plan[4].Leaves));   // a route without samples loads its own level

            // With chaining off, the plan keeps the input order and no item plans to follow
            // another.
            var unchained = ChainPlan.Build(scenarios, resolve, dir, false, null);
            Assert.Equal(scenarios.Select(s => s.Name), unchained.Select(it => it.Sc.Name));
            Assert.All(unchained, it => Assert.Null(it.PlannedAfter));
        }

        [Fact]
        public void LevelStateTracksWhatEachScenarioLeavesAndWhoMayReuseIt()
        {
            var dir = HostRun.NewGame();
            // The recording spans 1 s, which becomes the RouteTime once the walk is applied.
            var route = new Route { File = Route(dir, "r.json", 1f) };
            route.Rec = Recording.Load(route.File);
            // walk needs and leaves the route state, while still needs a fresh level and leaves it
            // dirty. Both share key "k".
            var walk = new PlanItem { Sc = new Scenario { Name = "walk" }, Key = "k", Need = Need.Route, Leaves = Leaves.Route, Route = route, RouteSig = "s" };
            var still = new PlanItem { Sc = new Scenario { Name = "still" }, Key = "k", Need = Need.Fresh, Leaves = Leaves.Dirty };
            var fresh = new LevelState { Key = "k" };

            var walked = fresh.After(walk);
            Assert.True(fresh.Fresh && fresh.Last == null);   // After leaves the old state as it was
            Assert.Equal((false, 1f, "walk"), (walked.Fresh, walked.RouteTime, walked.Last));
            // A fresh level serves both items, and a walked level serves the same route again but
            // not a scenario that needs a fresh level.
            Assert.True(ChainPlan.CanReuse(fresh, still) && ChainPlan.CanReuse(fresh, walk) && ChainPlan.CanReuse(walked, walk));
            Assert.False(ChainPlan.CanReuse(walked, still));
            // Running still after the walk clears the route and its time, so the walk can no
            // longer reuse the level. A different key is never reused.
            var dirty = walked.After(still);
            Assert.Equal((false, (Route)null, 0f), (dirty.Fresh, dirty.Route, dirty.RouteTime));
            Assert.False(ChainPlan.CanReuse(dirty, walk));
            Assert.False(ChainPlan.CanReuse(new LevelState { Key = "other" }, still));
        }

        [Fact]
        public void LoadMethodFallsBackToWhatThePathCanDo()
        {
            var plugin = (Plugin)RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            // The cases trace ResolveLoad's fallbacks. No method with an approach gives
            // "approach-fast", and "Checkpoint" with only areas gives "areas". "areas" without an
            // areas file drops to "none", and an unknown name throws.
            string Resolve(string load, string approach, string areas) => (string)Call(plugin, "ResolveLoad", new PathSpec { Load = load, Approach = approach, Areas = areas }, null);
            Assert.Equal("approach-fast", Resolve(null, "a.json", null));
            Assert.Equal("areas", Resolve("Checkpoint", null, "s.json"));
            Assert.Equal("none", Resolve("areas", "a.json", null));
            Assert.Equal("approach", Resolve("approach", "a.json", null));
            Assert.Throws<ArgumentException>(() => Resolve("teleport", "a.json", null));
        }

        [Fact]
        public void FrameStatisticsAndSummaries()
        {
            // For 1 to 100 ms the average is 50.5 and the median reported is 51. Low1Fps is 1000 /
            // 100 = 10. Frames above 16 ms are 17..100 = 84, and above 33 ms are 34..100 = 67.
            var st = (ModeStats)Call(null, "Stats", Enumerable.Range(1, 100).Select(i => (float)i).ToList());
            Assert.Equal((100, 50.5f, 51f, 100f, 10f, 84, 67), (st.Frames, st.AvgMs, st.P50Ms, st.P99Ms, st.Low1Fps, st.Over16, st.Over33));
            Assert.Equal(new[] { 100f, 99f, 98f, 97f, 96f }, st.WorstMs);
            // An empty list yields a result with zero frames instead of throwing.
            Assert.Equal(0, ((ModeStats)Call(null, "Stats", new List<float>())).Frames);

            var ok = new ScenarioResult { Name = "a", Order = 2, Reached = "chained after 'b'", Load = "none" };
            ok.Modes["off"] = (ModeStats)Call(null, "Stats", new List<float> { 10f });
            ok.Modes["relight"] = (ModeStats)Call(null, "Stats", new List<float> { 12.5f });
            var failed = new ScenarioResult { Name = "b", Order = 1, Reached = "fresh load", Error = "boom" };
            var summary = (string)Call(null, "Summarize", new SuiteResult { Suite = "s", Tag = "t", Scenarios = { ok, failed } });
            Assert.StartsWith("# UltraRT benchmark: s (t)", summary);
            // 12.5 ms gives 80 fps, and +2.500 is the difference from off's 10 ms in the same
            // scenario.
            Assert.Contains("| a | relight | 12.500 | 80 | 80 | 12.500 | 12.5 | 0 | +2.500 |", summary);
                        Assert.Contains("| b | **failed** | boom |", summary);
            // Rows are ordered by Order, not by their position in Scenarios, so "b" comes before
            // "a".
            Assert.True(summary.IndexOf("| 1 | b | fresh load |") < summary.IndexOf("| 2 | a | chained after 'b' |"));

            var check = new LoadCheck { Scenario = "p", Methods = { new() { Load = "approach" }, new() { Load = "none", Match = false, ImageDiffPct = 40f }, new() { Load = "chain", Error = "stuck" } } };
            // The first method acts as the reference row. A method that does not match shows its
            // 40% image difference and "no", and a failed method shows its error.
            var validation = (string)Call(null, "SummarizeValidation", new List<LoadCheck> { check }, "v", null, 1f, 3);
            Assert.Contains("| p | approach | 0.0 | 0 (0) | 0 | 0 | - | - | - | reference | |", validation);
            Assert.Contains("| 0.0 / 40.0% | **no** |", validation);
            Assert.Contains("| p | chain | 0.0 | 0 (0) | 0 | 0 | **failed**: stuck |||||", validation);
        }

        [Fact]
        public void ServerCommandsReadWithDefaultsAndHalfWrittenFilesWait()
        {
            var dir = HostRun.NewGame();
            var file = Path.Combine(dir, "command.json");
            // The JSON is cut off before its closing brackets, as if still being written, so
            // TryReadCommand returns null and the file can be tried again later.
            File.WriteAllText(file, """{"Id": "x", "NoChain": true, "ValidateMethods": "approach,chain", "Runs": [{"Suite": "a.json"}""");
            Assert.Null(Call(null, "TryReadCommand", file));
            File.WriteAllText(file, """{"Id": "x", "NoChain": true}""");
            var cmd = Call(null, "TryReadCommand", file);
            // Fields absent from the file take defaults: Quit is false, Settle is -1 and Runs is
            // an empty list.
            Assert.Equal(("x", true, false, -1f), ((string)Field(cmd, "Id"), (bool)Field(cmd, "NoChain"), (bool)Field(cmd, "Quit"), (float)Field(cmd, "Settle")));
            Assert.Empty((System.Collections.IList)Field(cmd, "Runs"));
        }
    }
}
