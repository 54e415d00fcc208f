/*
 * Captures the player's camera path through a level as timed pose samples, plus arena and
 * checkpoint events, and writes them as JSON files into one directory. Two captures run side by
 * side. One is a session that Toggle starts and stops, timed from its start. The other is a trace
 * that restarts on every scene change, timed from scene entry, which SaveApproach and SaveAreas
 * write out on demand. Update must be called each frame to advance both captures. Harmony patches
 * on checkpoint and arena activation feed events into whichever captures exist, reaching the
 * recorder through the static Current instance.
 */
using System;
using System.IO;
using System.Linq;
using HarmonyLib;
using UltraRT.Cinematics;
using UnityEngine;

namespace UltraRT.Bench;

/// <summary>
/// Records the camera path, arena activations and checkpoints of a level to JSON.
/// Next to an explicit recording session, an always-on trace of the current scene is kept so the approach
/// and the area state can be saved after the fact.
/// </summary>
internal sealed class Recorder
{
    private readonly string _dir;
    private readonly BepInEx.Logging.ManualLogSource _log;
    private Recording _rec;
    private float _t0;
    private float _nextSample;
    /// <summary>
    /// The constructor sets this so the static Harmony patches can reach the newest recorder; while
    /// it is null the patches do nothing.
    /// </summary>
    public static Recorder? Current { get; private set; }

    public bool IsRecording => _rec != null;
    public string? LastSavedName { get; private set; }
    /// <summary>
    /// Seconds since Start, measured with realtimeSinceStartup so time scaling doesn't stretch it;
    /// reads 0 when no session runs.
    /// </summary>
    public float Elapsed => _rec != null ? UnityEngine.Time.realtimeSinceStartup - _t0 : 0;

    public Recorder(string dir, BepInEx.Logging.ManualLogSource log)
    {
        _dir = dir;
        _log = log;
        Directory.CreateDirectory(dir);
        Current = this;
    }

    public void Toggle()
    {
        if (_rec == null) Start();
        else Stop();
    }

    private void Start()
    {
        // With no player or camera there is no pose to sample, so no session begins.
        if (GameControl.Player == null || GameControl.Cam == null)
        {
            _log.LogWarning("Recorder: no player in this scene");
            return;
        }
        _rec = new Recording
        {
            Scene = SceneHelper.CurrentScene,
            Created = DateTime.Now.ToString("s"),
        };
        _t0 = UnityEngine.Time.realtimeSinceStartup;
        // Zero makes the first Update after Start take a sample at once.
        _nextSample = 0;
        _log.LogInfo("Recording started in " + _rec.Scene);
    }

    public void Stop()
    {
        if (_rec == null) return;
        // The name is the sanitized scene plus a local timestamp to the second, so two saves of
        // one scene in the same second get the same name.
        var name = string.Format("{0}_{1:yyyyMMdd-HHmmss}.json", Sanitize(_rec.Scene), DateTime.Now);
        var path = Path.Combine(_dir, name);
        _rec.Save(path);
        LastSavedName = name;
        _log.LogInfo($"Recording saved: {path} ({_rec.Samples.Count} samples, {Elapsed:F1}s, {_rec.Arenas.Count} arena events)");
        // Clearing _rec ends the session, after which Elapsed reads 0, so the log above must use
        // Elapsed before this line.
        _rec = null;
    }

    // Always-on trace: the player's path at 30Hz since entering the current scene.
    private Recording? _trace;
    private string _traceScene;
    private float _traceT0, _traceNext;
    private const float TraceRate = 30;
    private AreaState.Snapshot _areaBaseline;

    private void UpdateTrace()
    {
        var scene = SceneHelper.CurrentScene;
        // Without a player the trace is dropped, so SaveApproach and SaveAreas return null until a
        // player exists again.
        if (GameControl.Player == null || GameControl.Cam == null) { _trace = null; return; }
        // A new scene discards the old trace and its events, then restarts the timer and the area
        // baseline.
        if (_trace == null || _traceScene != scene)
        {
            _trace = new Recording { Scene = scene, Created = DateTime.Now.ToString("s"), SampleRate = TraceRate };
            _traceScene = scene;
            _traceT0 = UnityEngine.Time.realtimeSinceStartup;
            _traceNext = 0;
            _areaBaseline = AreaState.Snapshot.Take();   // the baseline SaveAreas diffs against
        }
        var now = UnityEngine.Time.realtimeSinceStartup - _traceT0;
        if (now < _traceNext) return;
        // The next sample is due 1/30 s (about 0.033 s) later; frames arriving sooner are skipped,
        // so a slow frame rate yields fewer samples.
        _traceNext = now + 1f / TraceRate;
        var p = GameControl.CurrentPose();
        // Each sample is laid out as [time, x, y, z, yaw, pitch].
        _trace.Samples.Add(new float[] { now, p.Position.x, p.Position.y, p.Position.z, p.Yaw, p.Pitch });
    }

    /// <summary>Diff the area state against the baseline taken on entering the scene and save it as JSON.</summary>
    public string? SaveAreas()
    {
        // Returns null when no trace or baseline exists yet, for example before any player has
        // appeared.
        if (_areaBaseline == null || _trace == null) return null;
        var diff = AreaState.Diff(_areaBaseline, AreaState.Snapshot.Take(), _trace.Scene);
        var name = string.Format("areas_{0}_{1:yyyyMMdd-HHmmss}.json", Sanitize(_trace.Scene), DateTime.Now);
        diff.Save(Path.Combine(_dir, name));
        _log.LogInfo($"Area state saved: {name} ({diff.Objects.Count} objects, {diff.Lights.Count} lights changed)");
        return name;
    }

    /// <summary>Save the always-on trace of the current scene. It runs without a recording session, so it
    /// can be saved after the fact.</summary>
    public string? SaveApproach()
    {
        // Nothing is written until the trace has at least one sample.
        if (_trace == null || _trace.Samples.Count == 0) return null;
        // A final sample at the current pose.
        var p = GameControl.CurrentPose();
        var now = UnityEngine.Time.realtimeSinceStartup - _traceT0;
        // This closing sample stays in the trace, so later saves in the same scene include it.
        _trace.Samples.Add(new float[] { now, p.Position.x, p.Position.y, p.Position.z, p.Yaw, p.Pitch });
        var name = string.Format("approach_{0}_{1:yyyyMMdd-HHmmss}.json", Sanitize(_trace.Scene), DateTime.Now);
        _trace.Save(Path.Combine(_dir, name));
        _log.LogInfo($"Approach saved: {name} ({_trace.Samples.Count} samples, {now:F1}s, {_trace.Arenas.Count} arena events)");
        return name;
    }

    /// <summary>Advance the trace every frame, and sample the recording while a session is live.</summary>
    public void Update()
    {
        UpdateTrace();
        if (_rec == null) return;
        // Losing the player ends the session and saves it through Stop.
        if (GameControl.Player == null) { Stop(); return; }   // left the level
        var t = Elapsed;
        if (t < _nextSample) return;
        // The spacing comes from the session's own SampleRate, not the trace's fixed 30.
        _nextSample = t + 1f / _rec.SampleRate;
        var p = GameControl.CurrentPose();
        _rec.Samples.Add(new float[] { t, p.Position.x, p.Position.y, p.Position.z, p.Yaw, p.Pitch });
    }

    public void OnArenaActivated(ActivateArena arena)
    {
        if (arena == null) return;
        var p = arena.transform.position;
        var path = GameControl.PathOf(arena.transform);
        // The same event goes into both captures, each timed against its own start.
        if (_rec != null)
            _rec.Arenas.Add(new Recording.ArenaEvent
            { Time = Elapsed, Path = path, Position = new float[] { p.x, p.y, p.z } });
        if (_trace != null)
            _trace.Arenas.Add(new Recording.ArenaEvent
            {
                Time = UnityEngine.Time.realtimeSinceStartup - _traceT0,
                Path = path, Position = new float[] { p.x, p.y, p.z },
            });
    }

    public void OnCheckpointActivated(CheckPoint cp)
    {
        if (cp == null) return;
        var p = cp.transform.position;
        if (_rec != null)
            _rec.Checkpoints.Add(new Recording.ArenaEvent
            { Time = Elapsed, Path = GameControl.PathOf(cp.transform), Position = new float[] { p.x, p.y, p.z } });
        if (_trace != null)
            _trace.Checkpoints.Add(new Recording.ArenaEvent
            {
                Time = UnityEngine.Time.realtimeSinceStartup - _traceT0,
                Path = GameControl.PathOf(cp.transform), Position = new float[] { p.x, p.y, p.z },
            });
    }

    /// <summary>
    /// The most recent checkpoint reached in the current scene's trace, or null when there is no
    /// trace or no checkpoint yet.
    /// </summary>
    public Recording.ArenaEvent? LastCheckpoint
        => _trace is { Checkpoints.Count: > 0 } ? _trace.Checkpoints[_trace.Checkpoints.Count - 1] : null;

    /// <summary>
    /// Letters, digits and '-' are kept and every other character becomes '_', so "A b/c" becomes
    /// "A_b_c"; null becomes "unknown".
    /// </summary>
    private static string Sanitize(string s)
        => new string((s ?? "unknown").Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());

    [HarmonyPatch(typeof(CheckPoint), "ActivateCheckPoint")]
    private static class CheckpointPatch
    {
        private static void Postfix(CheckPoint __instance) => Current?.OnCheckpointActivated(__instance);
    }

    [HarmonyPatch(typeof(ActivateArena), "Activate")]
    private static class ArenaPatch
    {
        /// <summary>
        /// Stores whether the arena was already active before Activate ran.
        /// </summary>
        private static void Prefix(ActivateArena __instance, out bool __state) => __state = __instance.activated;
        private static void Postfix(ActivateArena __instance, bool __state)
        {
            // Only a change from inactive to active counts, so repeated Activate calls on an
            // active arena record no extra event.
            if (!__state && __instance.activated)
                Current?.OnArenaActivated(__instance);
        }
    }
}

internal enum Leaves
{
    Fresh = 0,
    Route,
    Dirty,
}

internal enum Need
{
    Fresh = 0,
    Route,
    NewLoad,
}

public struct PathKey
{
    public float Time;
    public CamPose Pose;
}
