using System.Collections.Generic;
using System.IO;
using UltraRT.Cinematics;

namespace UltraRT.Bench;

// The suite file (JSON, read with ObjectCreationHandling.Replace) and the results written back.
// Defaults apply to whatever a suite leaves out.

/// <summary>The root of a suite file.</summary>
internal sealed class Suite
{
    public string Name;
    public List<Scenario> Scenarios = new();
}

/// <summary>One benchmark: a level, how the player gets to the pose, the route and what is measured along it.</summary>
internal sealed class Scenario
{
    public string Name;
    /// <summary>The level as SceneHelper names it, e.g. "Level 1-1".</summary>
    public string Scene;
    public PathSpec Path = new();
    /// <summary>View modes cycled along the route: "off", any mode name, or "mode+group.field=value+...".</summary>
    public List<string> Modes = new() { "off", "relight" };
    /// <summary>Route times (s) of the screenshots.</summary>
    public List<float> Screenshots = new();
    public int Seed = 1;
    /// <summary>"blind" blinds the enemies, "none" stops their spawns; the player is invincible either way.</summary>
    public string Enemies;
    /// <summary>Random pick object name -> the entry to force.</summary>
    public Dictionary<string, string> RandomPicks;
    /// <summary>Never run on a level another scenario left.</summary>
    public bool FreshLoad;
    /// <summary>Seconds to wait once the level is live (-ultrart-bench-settle overrides).</summary>
    public float Settle = 2f;
    public int Rounds = 1;
    /// <summary>Route seconds per mode before the next mode takes over.</summary>
    public float Segment = 2f;
    /// <summary>Frames after a mode switch kept out of the statistics.</summary>
    public int SwitchSkipFrames = 10;
    public float ShotSettle;
    /// <summary>Frames of the temporal-noise burst at the first screenshot; 0 = none.</summary>
    public int Burst;
    /// <summary>Length (s) of the motion-noise window run at every screenshot; 0 = none.</summary>
    public float Motion;
    public bool LightFit;
    public int LightFitLights = 8;
    public EffectSpec Effects;
    /// <summary>1-based weapon slot to hold; 0 leaves the weapon as it is.</summary>
    public int Weapon;
    public string WeaponVariant;
    public float GunBob;
    public bool? EnemyOutlines;
    public bool KillEnemies;
    public bool ReplayArenas;
    public CinematicSpec Cinematic;
    public TourSpec Tour;
}

/// <summary>The route of a scenario and how its start is reached.</summary>
internal sealed class PathSpec
{
    /// <summary>"spawn" (default), "static", "sweep", "recording" or "tour".</summary>
    public string Type;
    /// <summary>Player position x, y, z; without it the spawn is used.</summary>
    public float[] Position;
    public float Yaw, Pitch;
    public float Duration = 10f;
    public float YawSpeed, PitchAmplitude;
    /// <summary>The recording of a "recording" route, relative to the suite folder.</summary>
    public string File;
    /// <summary>The recording window; End 0 or less runs to the end.</summary>
    public float Start, End;
    /// <summary>The approach route recording, relative to the suite folder.</summary>
    public string Approach;
    /// <summary>An area-state file, relative to the suite folder.</summary>
    public string Areas;
    /// <summary>"auto" (default), "checkpoint", "approach", "approach-fast", "areas" or "none".</summary>
    public string Load;
    public float ApproachSpeed = 1f;
    /// <summary>Game speed of the checkpoint and approach-fast loads.</summary>
    public float FastTimeScale = 4f;
    public bool ApproachKillEnemies;
    /// <summary>Enemy types (or "boss") the approach kill sweeps leave alive.</summary>
    public List<string> ApproachSpare;
    /// <summary>Hierarchy-path globs to switch on once posed.</summary>
    public List<string> Activate;
    public bool FreezeAtPose;
    /// <summary>A renderer name glob, an "a/b" path glob or "mat:name" to aim the camera at.</summary>
    public string LookAt;
    public bool LookActivate;
    public float LookDistance;
    public float? LookYaw;
    public int LookIndex;
}

/// <summary>Effects spawned in front of the camera at the screenshots and along the route.</summary>
internal sealed class EffectSpec
{
    public List<string> Kinds;
    /// <summary>The kinds spawned every Every route seconds; null uses Kinds.</summary>
    public List<string> PeriodicKinds;
    public float Every;
    public float Distance = 3f;
    public float ShotDelay;
    public bool ThroughPortals;
}

/// <summary>A tour of the teleport menu's stops.</summary>
internal sealed class TourSpec
{
    /// <summary>Include "First Room".</summary>
    public bool Start;
    /// <summary>Stop indexes to visit; null or empty visits all.</summary>
    public List<int> Only;
    /// <summary>At most this many stops, spread evenly; 0 = all.</summary>
    public int Max;
    public float Settle;
    /// <summary>Metres to walk forward from the stop.</summary>
    public float Step;
    public int Views = 2;
    public float Pitch;
    /// <summary>Screenshot scale, 0.1 to 1.</summary>
    public float Scale = 1f;
}

internal sealed class TourStop
{
    public int Index;
    public string Name;
    public float[] Position;
    public List<float> Yaws = new();
    public List<string> Views = new();
    public float LoadSeconds;
}

/// <summary>What one scenario measured (results.json).</summary>
internal sealed class ScenarioResult
{
    public string Name, Scene;
    /// <summary>1-based position in the plan that ran.</summary>
    public int Order;
    public string Reached, ChainedAfter;
    public float LevelLoadSeconds, WallSeconds;
    public string Load;
    public float LoadSeconds;
    public string LoadDetail;
    public float Duration;
    public List<string> Screenshots = new();
    public Dictionary<string, ModeStats> Modes = new();
    public List<BurstStats> Bursts = new();
    public List<MotionNoiseStats> MotionNoise = new();
    public int Instances, Lights;
    public string Error;
    public List<TourStop> Tour;
    public CineRenderResult Cinematic;
    public ModeStats CinematicPlay;
    public List<CineRenderResult> CinematicTakes;
}

internal sealed class SuiteResult
{
    public string Suite, Tag, Started, Gpu, Api, Options, Resolution;
    public float TraceScale;
    public bool GpuTimer, Chaining;
    public int LevelLoads;
    public float TotalSeconds;
    public List<ScenarioResult> Scenarios = new();
}

/// <summary>Frame statistics of one mode.</summary>
internal sealed class ModeStats
{
    public int Frames;
    public float AvgMs, P50Ms, P95Ms, P99Ms, MaxMs, AvgFps, Low1Fps;
    public int Over16, Over33;
    /// <summary>The slowest frames, slowest first.</summary>
    public List<float> WorstMs = new();
    public Dictionary<string, float> GpuMs = new(), RenderThreadMs = new(), CpuMs = new(), CpuMaxMs = new();
    public float ScriptsMs, RenderMs;
    public int GcCollections;
    public float AllocKbPerFrame;
    /// <summary>[start, end] Unix seconds of the recorded stretches.</summary>
    public List<double[]> WindowsUtc = new();
}

/// <summary>Temporal noise of one mode at a pinned pose (screen luma 0-255).</summary>
internal sealed class BurstStats
{
    public string Mode;
    public int Frames, Block;
    public float Sigma, SigmaP95, SigmaBlock, SigmaBlockP95, Drift, MeanLuma;
    public float MaskedShare, SigmaMasked, SigmaP95Masked, SigmaBlockMasked, SigmaBlockP95Masked, DriftMasked, MeanLumaMasked;
    public float HfLeft, HfCenter, HfRight;
    public List<float> RegionSigma = new(), RegionBlock = new();
}

/// <summary>The difference between two replays of one route window in one mode.</summary>
internal sealed class MotionNoiseStats
{
    /// <summary>Route time (s) the window starts at.</summary>
    public float Window;
    public string Mode;
    public float Sigma, SigmaBlock;
    /// <summary>Per motion class (Plugin.MotionClass).</summary>
    public List<float> ClassSigma = new(), ClassShare = new(), ClassEnergy = new();
    /// <summary>Mean luma difference between the replays.</summary>
    public float Offset;
    public int Dropped;
    public float VmShare, VmSigma, VmBlock, VmHistHit, VmHistMiss;
}

/// <summary>One pose reached with several load methods (validation.json).</summary>
internal sealed class LoadCheck
{
    public string Scenario, Scene;
    public List<LoadCheckMethod> Methods = new();
}

internal sealed class LoadCheckMethod
{
    public string Load, Error;
    public float LoadSeconds;
    public string Detail;
    public int Renderers, NearRenderers, Lights, Instances;
    public string Screenshot;
    public bool Match;
    public int MissingNear, ExtraNear, Missing, Extra;
    public List<string> MissingNearSamples, ExtraNearSamples;
    public float ImageDiff, ImageDiffPct;
}

/// <summary>A scenario as ChainPlan orders it.</summary>
internal sealed class PlanItem
{
    /// <summary>Index into the list given to ChainPlan.Build.</summary>
    public int Index;
    public Scenario Sc;
    public string Key;
    public Need Need;
    public Leaves Leaves;
    /// <summary>The resolved load method; null for recordings and tours.</summary>
    public string Method;
    public Route Route;
    public string RouteSig;
    /// <summary>The scenario this one was planned to run after.</summary>
    public string PlannedAfter;
}

/// <summary>An approach recording shared by the scenarios that walk it.</summary>
internal sealed class Route
{
    public string File;
    public Recording Rec;
    public float Duration => Rec.Samples.Count > 0 ? Rec.Samples[Rec.Samples.Count - 1][0] : 0f;
    public string Name => Path.GetFileNameWithoutExtension(File);
}

/// <summary>What a loaded level has been through: fresh, or walked along a route up to RouteTime.</summary>
internal sealed class LevelState
{
    public string Key;
    public CamPose Spawn;
    public bool Fresh = true;
    public Route Route;
    public string RouteSig;
    public float RouteTime;
    /// <summary>The last scenario run on it.</summary>
    public string Last;

    /// <summary>The state the level is in after it; this one is left as it is.</summary>
    public LevelState After(PlanItem it)
    {
        var s = (LevelState)MemberwiseClone();
        s.Last = it.Sc.Name;
        if (it.Leaves == Leaves.Route) { s.Fresh = false; s.Route = it.Route; s.RouteSig = it.RouteSig; s.RouteTime = it.Route.Duration; }
        else if (it.Leaves == Leaves.Dirty) { s.Fresh = false; s.Route = null; s.RouteSig = null; s.RouteTime = 0f; }
        return s;
    }
}
