/*
 * Two coroutines prepare a benchmark scenario. Bench_SettleReady loads and settles the level, and
 * Bench_LoadPose moves the player to the scenario's start. Bench_SettleReady seeds PoseLoader and
 * Unity's random generator before it starts the load, so random choices made while the scene loads
 * follow the scenario's seed. Bench_LoadPose reports through the PoseLoad object it is given,
 * filling in Method, Spawn, Detail and Seconds, and the caller reads them afterwards. Both
 * coroutines throw TimeoutException rather than wait forever, and Bench_LoadPose shares
 * _host.OnFixed and KilledTypes with the rest of the plugin.
 */
using System;
using System.Collections;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using UltraRT.Bench;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Loads the scenario's level with its seeded random picks, waits until the
        // scene is live, lets it settle and then applies the scenario's enemy cheats.
        private IEnumerator Bench_SettleReady(Scenario sc)
        {
            // The watch subscribes to sceneLoaded before the load starts, so it sees the event for
            // this scene.
            var watch = new SceneLoadWatch { sc = sc };
            _levelLoads++;
            // The seed and pins are set before ResetScene and LoadScene so that anything drawing
            // on them during the load uses this scenario's values.
            PoseLoader.Seed = sc.Seed;
            PoseLoader.Pins = sc.RandomPicks;
            UnityEngine.Random.InitState(sc.Seed);
            SceneManager.sceneLoaded += watch.OnSceneLoaded;
            ResetScene();
            SceneHelper.LoadScene(sc.Scene, false);
            yield return null;

            float started = Time.realtimeSinceStartup;
            // The scene counts as live only when no load is pending, proxies exist (unless there
            // is no scene) and the expected scene is current. The timeout is 120 s.
            while (SceneHelper.PendingScene != null || (_proxies == null && !_noScene) || SafeCurrentScene() != sc.Scene)
            {
                // The timer uses real time, so the 120 s limit does not depend on the game's time
                // scale.
                if (Time.realtimeSinceStartup - started > 120f)
                    throw new TimeoutException("loading " + sc.Scene);
                yield return null;
            }

            // A non-negative _benchSettle overrides every scenario's own Settle; a negative value
            // falls back to sc.Settle.
            yield return new WaitForSecondsRealtime(_benchSettle >= 0f ? _benchSettle : sc.Settle);
            // "blind" sets only the first flag and "none" only the second; any other Enemies value
            // passes false for both.
            GameControl.EnableCheats(sc.Enemies == "blind", sc.Enemies == "none");
            yield return null;
        }

        // Puts the player at the scenario's start: area state, a checkpoint jump and/or
        // a replay of the recorded approach route, depending on the load method.
        private IEnumerator Bench_LoadPose(string suiteDir, PoseLoad res, string method, CamPose spawn, float routeFrom, Scenario sc)
        {
            float started = Time.realtimeSinceStartup;
            res.Method = method;
            res.Spawn = spawn;
            // Only approach-fast can resume partway; for example, routeFrom 12 with "approach"
            // throws before anything is changed.
            if (routeFrom > 0f && method != "approach-fast")
                throw new InvalidOperationException("cannot resume a route with Load '" + method + "'");

            PathSpec path = sc.Path;
            // Area state applies only to areas and approach, so checkpoint and approach-fast skip
            // it even when Areas is set.
            if (!string.IsNullOrEmpty(path.Areas) && (method == "areas" || method == "approach"))
            {
                var (changes, missing) = AreaState.Load(ResolveCommand(path.Areas, suiteDir)).Apply();
                res.Detail = string.Format("area state: {0} changes, {1} not found", changes, missing);
                Logger.LogInfo(string.Format("Benchmark: area state applied ({0} changes, {1} not found)", changes, missing));
                yield return new WaitForSecondsRealtime(1f);
            }

            if (method == "checkpoint" || method == "approach" || method == "approach-fast")
            {
                var replay = new ApproachReplay();
                Recording recording = Recording.Load(ResolveCommand(path.Approach, suiteDir));
                // Converts the whole recording, from 0 to float.MaxValue, into the route.
                replay.route = recording.ToPath(0f, float.MaxValue);
                // Flooring the speed at 0.1 keeps the deadline's divisor positive.
                replay.speed = Mathf.Max(0.1f, path.ApproachSpeed);
                // "approach" replays at normal game speed; checkpoint and approach-fast use
                // FastTimeScale, but never below 1.
                float gameSpeed = method == "approach" ? 1f : Mathf.Max(1f, path.FastTimeScale);
                // For example, routeFrom 50 on a 40 s route gives 40, and the replay loop below
                // then does not run.
                float from = Mathf.Clamp(routeFrom, 0f, replay.route.Duration);
                ApplyBenchMode("off");
                if (from > 0f)
                    res.Detail = string.Format("resumed at {0:F1}s: {1:F1}s of the {2:F1}s route", from, replay.route.Duration - from, replay.route.Duration);

                if (method == "checkpoint")
                {
                    PoseLoader.Pick pick = PoseLoader.PickCheckpoint(recording);
                    foreach (string line in PoseLoader.DescribeAll(recording))
                        Logger.LogInfo("Benchmark:   " + line);

                    if (pick == null)
                    {
                        res.Detail = "no checkpoint on the route; whole route fast-forwarded";
                        Logger.LogInfo("Benchmark: " + res.Detail);
                    }
                    else
                    {
                        Logger.LogInfo(string.Format("Benchmark: jumping to checkpoint {0} ({1}, route time {2:F1}s of {3:F1}s)",
                            PoseLoader.Describe(pick.Checkpoint), pick.How, pick.Time, replay.route.Duration));
                        string checkpointName = pick.Checkpoint.toActivate.name;
                        GameControl.TakeControl(PoseLoader.Jump(pick.Checkpoint));
                        // For half a second of real time, the cheat panels are hidden again on
                        // every frame.
                        float until = Time.realtimeSinceStartup + 0.5f;
                        while (Time.realtimeSinceStartup < until)
                        {
                            GameControl.HideCheatPanels();
                            yield return null;
                        }
                        // The checkpoint's route time replaces any resume point, and the replay
                        // continues from there.
                        from = Mathf.Clamp(pick.Time, 0f, replay.route.Duration);
                        res.Detail = string.Format("checkpoint '{0}' ({1}), then {2:F1}s of the {3:F1}s route",
                            checkpointName, pick.How, replay.route.Duration - from, replay.route.Duration);
                    }
                }

                GameControl.TakeControl(replay.route.Sample(from));
                Logger.LogInfo(string.Format("Benchmark: approach {0:F1}s of route at {1}x, game speed {2}x", replay.route.Duration - from, replay.speed, gameSpeed));
                int killed = 0;
                KilledTypes.Clear();   // kills before the replay (pose checks, routes) are not its own
                replay.at = from;
                // The deadline allows four times the expected duration plus 30 s: 40 s left at
                // speed 1 and game speed 4 gives 40/4*4+30 = 70 s.
                float deadline = Time.realtimeSinceStartup + (replay.route.Duration - from) / (replay.speed * gameSpeed) * 4f + 30f;
                try
                {
                    // When the game is sped up, FixedStep advances the replay, and this loop only
                    // reasserts the game speed each frame.
                    if (gameSpeed > 1f)
                        _host.OnFixed = replay.FixedStep;
                    float nextKill = 0f;
                    while (replay.at < replay.route.Duration)
                    {
                        if (Time.realtimeSinceStartup > deadline)
                            throw new TimeoutException(string.Format("approach replay stalled at {0:F1}s of {1:F1}s", replay.at, replay.route.Duration));
                        if (gameSpeed > 1f)
                        {
                            PoseLoader.SetGameSpeed(gameSpeed);
                        }
                        else
                        {
                            // At normal speed, the replay advances by unscaled frame time times
                            // the replay speed.
                            replay.at += Time.unscaledDeltaTime * replay.speed;
                            GameControl.SetPose(replay.route.Sample(replay.at));
                        }
                        GameControl.HideCheatPanels();
                        // Kills repeat every 0.25 s of scaled game time, so a faster game speed
                        // makes them more frequent in real time.
                        if (path.ApproachKillEnemies && Time.time >= nextKill)
                        {
                            nextKill = Time.time + 0.25f;
                            killed += KillEnemies(path.ApproachSpare);
                        }
                        yield return null;
                    }
                }
                finally
                {
                    // Runs even when the timeout throws, so the fixed-step hook and game speed are
                    // always restored.
                    _host.OnFixed = null;
                    if (gameSpeed > 1f)
                        PoseLoader.SetGameSpeed(1f);
                }

                if (killed > 0 || KilledTypes.Count > 0)
                    Logger.LogInfo(string.Format("Benchmark: approach killed {0} enemies ({1})", killed, string.Join(", ", KilledTypes)));
                // Cleared so that later kills are not counted against this approach.
                KilledTypes.Clear();
                // The spawn becomes the route's end pose, replacing the spawn that was passed in.
                res.Spawn = replay.route.Sample(replay.route.Duration);
                GameControl.SetPose(res.Spawn);
                yield return new WaitForSecondsRealtime(1.5f);
            }

            // The total includes every wait above: the area pause, the checkpoint wait, the replay
            // and the final 1.5 s.
            res.Seconds = Time.realtimeSinceStartup - started;
            Logger.LogInfo(string.Format("Benchmark: pose loaded via {0} in {1:F1}s{2}", method, res.Seconds,
                res.Detail == null ? "" : " (" + res.Detail + ")"));
        }
    }
}
