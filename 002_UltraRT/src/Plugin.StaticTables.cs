/*
 * Holds the plugin's fixed lookup data: cached shader property IDs, reflection handles into game
 * and engine types, label tables for render modes, timing slots, ray kinds and editor parameters,
 * lowercase keyword lists, and small data classes for bench commands and pose loading. Alongside
 * these sit a few helpers. A component logs which cameras render an object each frame, and another
 * helper writes a ready file. Others summarize sample series, format numbers, read command-line
 * values, bind native exports, and get and set cinematic settings on _cine, rounding or clamping
 * some of them. Every static table is built once when the Plugin type initializes and is shared by
 * all instances, so anything written into the arrays or buffers is seen by every user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT;

public partial class Plugin : BepInEx.BaseUnityPlugin
{
    /// <summary>
    /// Names one benchmark run: the suite to run and where its output goes.
    /// </summary>
    private sealed class BenchRun
    {
        public string Suite;
        public string Out;
    }

    /// <summary>
    /// One server request. Settle starts at -1 and Runs starts as an empty list rather than null,
    /// so code reading a command never has to null-check the run list.
    /// </summary>
    private sealed class ServerCommand
    {
        public string Id;
        public bool Quit;
        public string Tag;
        public string Load;
        public bool NoChain;
        public bool Validate;
        public bool NoShots;
        public bool NoBursts;
        public string ValidateMethods;
        public float Settle = -1f;
        public List<BenchRun> Runs = new();
    }

    private sealed class Reach
    {
        public string How;
        public string After;
        public float LevelSeconds;
        public float RouteFrom;
    }

    private sealed class PoseLoad
    {
        public UltraRT.Bench.CamPose Spawn;
        public string Method;
        public string Detail;
        public float Seconds;
    }

    /// <summary>
    /// Logs, for a limited number of frames, every camera that renders the object this component
    /// sits on, along with the global _PortalClipPlane value at that moment. Rendering callbacks
    /// add entries for the current frame, and the list is written out once the frame number moves
    /// on. Each written frame uses up one unit of Frames.
    /// </summary>
    internal sealed class ProbeWillRender : MonoBehaviour
    {
        /// <summary>
        /// Frames still to log. At zero or below the probe goes idle, and each Flush that writes a
        /// line lowers it by one; for example, 3 logs three frames in which the object rendered at
        /// least once.
        /// </summary>
        public int Frames;
        public ManualLogSource Log;
        /// <summary>
        /// Frame number whose cameras are being collected; -1 means nothing has been collected yet,
        /// and Flush treats that as empty.
        /// </summary>
        private int _frame = -1;
        private readonly List<string> _cams = new();

        /// <summary>
        /// Unity calls this once for each camera that renders the object, so one frame can add
        /// several entries, such as a main camera plus portal or reflection cameras.
        /// </summary>
        private void OnWillRenderObject()
        {
            if (Frames <= 0 || Log == null)
            {
                return;
            }

            // On the first call of a new frame, the previous frame's list is written before
            // collection restarts, so entries from two frames never mix in one line.
            if (_frame != Time.frameCount)
            {
                Flush();
                _frame = Time.frameCount;
            }

            // Camera.current can be null outside a camera's render, which is logged as "null"
            // instead of throwing.
            var cam = Camera.current;
            _cams.Add((cam != null ? cam.name : "null")
                      + string.Format(" clip {0:G4}", Shader.GetGlobalVector("_PortalClipPlane")));
        }

        /// <summary>
        /// LateUpdate of frame N+1 runs before that frame renders, while _frame still holds N. This
        /// writes out frame N's list even when the object stops rendering, so the last frame is not
        /// left unlogged.
        /// </summary>
        private void LateUpdate()
        {
            if (Frames > 0 && _frame >= 0 && _frame != Time.frameCount)
            {
                Flush();
            }
        }

        /// <summary>
        /// Writes one line listing the object's name, the frame and the collected cameras, then
        /// clears the list. It does nothing when no frame has been recorded or the list is already
        /// empty, so a second call in the same frame does not use up Frames.
        /// </summary>
        private void Flush()
        {
            if (_frame < 0 || _cams.Count == 0)
            {
                return;
            }

            Log.LogInfo(string.Format("  probe: will render '{0}' frame {1}: cameras [{2}]", name, _frame, string.Join(",", _cams)));
            _cams.Clear();
            // This is the only place Frames decreases. Once it reaches zero, the guard in
            // OnWillRenderObject stops all further collection.
            Frames--;
        }
    }

    private static readonly HashSet<string> KilledTypes = new();
    /// <summary>
    /// Names accepted as validate methods; the set is fixed when the type loads.
    /// </summary>
    private static readonly string[] ValidateMethods =
        {"approach", "checkpoint", "approach-fast", "areas", "none", "chain"};

    /// <summary>
    /// Reused hit buffer with room for 32 results. Because it is static, every caller shares it, so
    /// results must be read before another query fills it again.
    /// </summary>
    private static readonly RaycastHit[] TourHits = new RaycastHit[32];

    /// <summary>
    /// Resolved once through Harmony's AccessTools, which gives null if the cheat type has no field
    /// named "_lastInstance". Users must be ready for a null FieldInfo.
    /// </summary>
    private static readonly System.Reflection.FieldInfo BlindLast =
        HarmonyLib.AccessTools.Field(typeof(ULTRAKILL.Cheats.BlindEnemies), "_lastInstance");
    private static readonly System.Reflection.FieldInfo InvincibleLast =
        HarmonyLib.AccessTools.Field(typeof(ULTRAKILL.Cheats.Invincibility), "_lastInstance");

    /// <summary>
    /// Each entry is "keys|description", with the text left of the bar naming the keys and the text
    /// right of it describing what they do.
    /// </summary>
    static readonly string[] CineKeybinds = {
        "Home|cinematic camera on / off (docs/cinematics.md)",
        "Cinematic: WASD, Q/E, mouse|fly (Shift fast, Alt slow; wheel: speed); Z/C roll, X level; R/F zoom, V reset zoom",
        "Cinematic: K / U / Delete|add key after the selected / update it / delete it",
        "Cinematic: Left / Right|select key and jump to it; Up/Down: segment duration (Shift: x4); T: easing; G: even speed",
        "Cinematic: P / Shift+P|play from the selected key / from the start; Ctrl+S save, L load next, N N new, H overlay",
        "Cinematic: End|render the path offline (End again cancels)",
    };

    /// <summary>
    /// Maps each mode name to a render kind and a sub-index within that kind. Several names can
    /// share one pair: "pt-dn", "relight" and "pathtrace" all map to (Denoised, 0). Sub-indices are
    /// not in table order; for example, "refl" uses 2 while "refl-raw" uses 1.
    /// </summary>
    static readonly (string name, Kind kind, int sub)[] Modes = {("pt-dn", Kind.Denoised, 0),
                                                                ("relight", Kind.Denoised, 0),
                                                                ("pathtrace", Kind.Denoised, 0),
                                                                ("dn-lighting", Kind.Denoised, 1),
                                                                ("dn-variance", Kind.Denoised, 3),
                                                                ("dn-history", Kind.Denoised, 4),
                                                                ("pt", Kind.PathTrace, 0),
                                                                ("pt-direct", Kind.PathTrace, 1),
                                                                ("pt-indirect", Kind.PathTrace, 2),
                                                                ("lit", Kind.Debug, 0),
                                                                ("albedo", Kind.Debug, 1),
                                                                ("normals", Kind.Debug, 2),
                                                                ("depth", Kind.Debug, 3),
                                                                ("instance", Kind.Debug, 4),
                                                                ("uv", Kind.Debug, 5),
                                                                ("emission", Kind.Debug, 6),
                                                                ("primitive", Kind.Debug, 7),
                                                                ("refl", Kind.Reflection, 2),
                                                                ("refl-raw", Kind.Reflection, 1),
                                                                ("refl-spec", Kind.Reflection, 3),
                                                                ("refl-history", Kind.Reflection, 4),
                                                                ("materials", Kind.Debug, 8),
                                                                ("spec-params", Kind.Debug, 9),
                                                                ("cache", Kind.PathTrace, 101),
                                                                ("cache-cells", Kind.PathTrace, 104),
                                                                ("dn-boost", Kind.Denoised, 6),
                                                                ("motion", Kind.Denoised, 7)};

    /// <summary>
    /// Shader.PropertyToID gives the same integer for the same name for the whole session, so
    /// caching the IDs here avoids hashing strings on every set call.
    /// </summary>
    static readonly int UltraRTLinearLightsId = Shader.PropertyToID("_UltraRTLinearLights");

    /// <summary>
    /// Evaluated once at type initialization. Any argument that starts with "-ultrart-bench", in
    /// any letter case, switches this on, including longer arguments that merely begin with that
    /// text.
    /// </summary>
    private static readonly bool BenchLaunch =
        Environment.GetCommandLineArgs().Any(x => x.StartsWith("-ultrart-bench", StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// Step labels. The last two open and close a parenthesis, so they only read as one phrase when
    /// printed next to each other in this order.
    /// </summary>
    private static readonly string[] GlStepNames = {"scan", "fixtures", "sun", "pack", "lava", "added", "effect",
                                                     "enemyGlow", "portalImages", "medium+upload",
                                                     "(of effect: spawns", "append)"};

    private static readonly int UltraRTImageId = Shader.PropertyToID("_UltraRTImage");
    private static readonly int UltraRTNormalDepthId = Shader.PropertyToID("_UltraRTNormalDepth");
    private static readonly int UltraRTInstanceIdId = Shader.PropertyToID("_UltraRTInstanceId");
    private static readonly int UltraRTSurfaceId = Shader.PropertyToID("_UltraRTSurface");
    private static readonly int UltraRTSurfaceOnId = Shader.PropertyToID("_UltraRTSurfaceOn");
    private static readonly int UltraRTAlbedoId = Shader.PropertyToID("_UltraRTAlbedo");
    private static readonly int UltraRTSpecularId = Shader.PropertyToID("_UltraRTSpecular");
    private static readonly int PortalOwnId = Shader.PropertyToID("_UltraRTPortalOwn");
    private static readonly int PlayerRaysId = Shader.PropertyToID("_UltraRTPlayerRays");
    private static readonly int PlayerBoxMinId = Shader.PropertyToID("_UltraRTPlayerBoxMin");
    private static readonly int PlayerBoxMaxId = Shader.PropertyToID("_UltraRTPlayerBoxMax");
    private static readonly int PlayerEyeId = Shader.PropertyToID("_UltraRTPlayerEye");
    private static readonly int UltraRTUpsampledId = Shader.PropertyToID("_UltraRTUpsampled");
    private static readonly int UltraRTGameDepthId = Shader.PropertyToID("_UltraRTGameDepth");
    private static readonly int SoftParticlesId = Shader.PropertyToID("_UltraRTSoft");
    private static readonly int UltraRTDepthParamsId = Shader.PropertyToID("_UltraRTDepthParams");
    private static readonly int UltraRTUVScaleId = Shader.PropertyToID("_UltraRTUVScale");
    private static readonly int PortalSkyTexId = Shader.PropertyToID("_PortalSkyTex");
    private static readonly int PortalSkyId = Shader.PropertyToID("_PortalSky");
    private static readonly int LimboSkyShowsId = Shader.PropertyToID("_UltraRTLimboSkyShows");

    /// <summary>
    /// Twenty-four timing slot labels.
    /// </summary>
    private static readonly string[] SlotNames = {"total", "rtas", "dispatch", "denoise", "blit", "cache", "exposure",
                                                  "prealpha", "upsample", "volumetrics", "vollate", "viewmodel",
                                                  "vm-gbuffer", "vm-rays", "vm-filter", "vm-composite", "particles",
                                                  "rr", "rr-eval", "vfx", "vfxlate", "displace", "frame", "veils"};

    /// <summary>
    /// Private field read through reflection. GetField gives null if PostProcessV2_Handler has no
    /// non-public instance field named "outlineCB".
    /// </summary>
    private static readonly FieldInfo PpOutlineCb =
        typeof(PostProcessV2_Handler).GetField("outlineCB", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly int UltraRTAutoExposureId = Shader.PropertyToID("_UltraRTAutoExposure");
    private static readonly int UltraRTTonemapParamsId = Shader.PropertyToID("_UltraRTTonemapParams");
    private static readonly int UltraRTTonemapHueId = Shader.PropertyToID("_UltraRTTonemapHue");
    private static readonly int DitherStrengthId = Shader.PropertyToID("_DitherStrength");
    private static readonly int OutDitherId = Shader.PropertyToID("_UltraRTOutDither");
    private static readonly int HdrNativeId = Shader.PropertyToID("_UltraRTHdrNative");
    private static readonly int HdrSceneSrcId = Shader.PropertyToID("_HdrSceneSrc");
    private static readonly int HdrSceneOutId = Shader.PropertyToID("_HdrSceneOut");
    private static readonly int HdrSceneDimId = Shader.PropertyToID("_HdrSceneDim");
    private static readonly int HdrSceneToneId = Shader.PropertyToID("_HdrSceneTone");
    private static readonly int GameGammaId = Shader.PropertyToID("_Gamma");
    private static readonly int ColorPrecisionId = Shader.PropertyToID("_ColorPrecision");
    private static readonly int VmHdrEmId = Shader.PropertyToID("_VMHdrEm");
    private static readonly int VmHdrTopId = Shader.PropertyToID("_VMHdrTop");

    /// <summary>
    /// Same lookup pattern as PpOutlineCb, and likewise null when the field is absent.
    /// </summary>
    private static readonly FieldInfo PpReinit =
        typeof(PostProcessV2_Handler).GetField("reinitializeTextures", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly int LavaCameraId = Shader.PropertyToID("_UltraRTLavaCamera");

    /// <summary>
    /// All keyword lists are lowercase. "light" appears both here and in LampWords, and
    /// LampParentWords is LampWords without "light".
    /// </summary>
    private static readonly string[] ScriptWords = {"flicker", "light", "blink", "pulse", "fade", "toggle", "switch",
                                                    "day", "night", "color", "colour", "intensity", "anim", "lerp"};
    private static readonly string[] TorchWords = {"torch", "brazier", "fire", "candle", "flame", "campfire", "bonfire"};
    private static readonly string[] LampWords = {"lamp", "light", "lantern", "bulb", "chandelier", "sconce", "fluor",
                                                  "neon", "fixture"};
    private static readonly string[] BallWords = {"sphere", "orb", "ball", "globe"};
    private static readonly string[] LampParentWords = {"lamp", "lantern", "bulb", "chandelier", "sconce", "fluor",
                                                        "neon", "fixture"};
    private static readonly string[] WindowWords = {"window", "skylight"};
    private static readonly string[] ScreenWords = {"screen", "monitor", "tv", "display", "terminal"};
    private static readonly string[] TasteWords = {"secret", "boss", "arena", "final"};

    /// <summary>
    /// Public, mutable and static, so any code can change these values at runtime, and a change
    /// applies to every user. FitMin and FitMax form a lower and an upper bound.
    /// </summary>
    public static int FitSettleFrames = 50;
    public static int FitMeasureFrames = 16;
    public static float FitMin = 0.5f;
    public static float FitMax = 2f;
    public static float FitLambda = 0.03f;
    public static float FitHue = 0.15f;

    /// <summary>
    /// Sixteen editor parameter labels. Some are full phrases, so the text is for display as it
    /// stands.
    /// </summary>
    private static readonly string[] EditParams = {"Intensity", "Red", "Green", "Blue", "Range", "Shadows", "Disabled",
                                                   "Shape", "Width", "Height", "Move X", "Move Y", "Move Z",
                                                   "Reach (1 relight falloff, 0 capped at the game's)",
                                                   "Air only (no light on surfaces)", "Air (haze strength)"};
    private static readonly string[] MotionClassNames = {"thin", "edge", "fresh", "screen edge", "interior", "none", "young"};

    private static readonly int PlayerModelMinId = Shader.PropertyToID("_UltraRTPlayerModelMin");
    private static readonly int PlayerModelMaxId = Shader.PropertyToID("_UltraRTPlayerModelMax");
    private static readonly int PlayerSplitId = Shader.PropertyToID("_UltraRTPlayerSplit");
    private static readonly int MoversId = Shader.PropertyToID("_UltraRTMovers");
    private static readonly int MoverCountId = Shader.PropertyToID("_UltraRTMoverCount");
    private static readonly int RainTimeId = Shader.PropertyToID("_UltraRTRainTime");
    private static readonly int TexScrollId = Shader.PropertyToID("_UltraRTTexScroll");
    private static readonly int FrameDtId = Shader.PropertyToID("_UltraRTFrameDt");

    /// <summary>
    /// Five 2D offsets: the center plus the four diagonal corners at plus or minus 0.6.
    /// </summary>
    private static readonly Vector2[] ExitSightPoints =
    {
        Vector2.zero, new Vector2(-0.6f, -0.6f), new Vector2(0.6f, -0.6f), new Vector2(-0.6f, 0.6f), new Vector2(0.6f, 0.6f)
    };

    private static readonly int CacheViewsId = Shader.PropertyToID("_UltraRTCacheViews");
    private static readonly int CacheViewCountId = Shader.PropertyToID("_UltraRTCacheViewCount");

    private static readonly string[] RayCountKinds = {"camera", "shadow", "V1 shadow", "bounce", "reflection",
                                                      "transparent", "effects", "portal segments"};

    /// <summary>
    /// Non-public Renderer property read through reflection; it is null if the property does not
    /// exist. SgStaticBatchRoot resolves the same property.
    /// </summary>
    private static readonly PropertyInfo StaticBatchRootProp =
        typeof(Renderer).GetProperty("staticBatchRootTransform", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly int UltraRTLinearId = Shader.PropertyToID("_UltraRTLinear");

    private static readonly PropertyInfo SgStaticBatchRoot =
        typeof(Renderer).GetProperty("staticBatchRootTransform", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly int IdSgTex = Shader.PropertyToID("_SGTex");
    private static readonly int IdSgTexSt = Shader.PropertyToID("_SGTex_ST");
    private static readonly int IdSgColor = Shader.PropertyToID("_SGColor");
    private static readonly int IdSgOrigin = Shader.PropertyToID("_SGOrigin");
    private static readonly int IdSgU = Shader.PropertyToID("_SGU");
    private static readonly int IdSgV = Shader.PropertyToID("_SGV");
    private static readonly int IdSgN = Shader.PropertyToID("_SGN");

    /// <summary>
    /// Shared 16-entry hit buffer, with the same single-user rule as TourHits.
    /// </summary>
    private static readonly RaycastHit[] SgHits = new RaycastHit[16];

    private static readonly int TransOnId = Shader.PropertyToID("_UltraRTTransOn");
    private static readonly int TransCamId = Shader.PropertyToID("_UltraRTTransCam");
    private static readonly int TransVPId = Shader.PropertyToID("_UltraRTTransVP");
    private static readonly int TransReflId = Shader.PropertyToID("_UltraRTTransRefl");
    private static readonly int TransParamsId = Shader.PropertyToID("_UltraRTTransParams");
    private static readonly int TransFogId = Shader.PropertyToID("_UltraRTFog");
    private static readonly int TransWaterId = Shader.PropertyToID("_UltraRTWater");
    private static readonly int PreAlphaId = Shader.PropertyToID("_UltraRTPreAlpha");
    private static readonly int WaterAbsorbId = Shader.PropertyToID("_UltraRTWaterAbsorb");
    private static readonly int VeilTexId = Shader.PropertyToID("_VeilTex");
    private static readonly int DebrisGlowId = Shader.PropertyToID("_UltraRTDebrisGlow");

    /// <summary>
    /// Private list on UnderwaterController reached through reflection; it is null if the field is
    /// missing.
    /// </summary>
    private static readonly FieldInfo TouchingWatersField =
        typeof(UnderwaterController).GetField("touchingWaters", BindingFlags.Instance | BindingFlags.NonPublic);

    private static readonly uint[] VmBoundsInit = {65535u, 65535u, 0u, 0u};

    private static readonly int VmPrevVertsId = Shader.PropertyToID("_VMPrevVerts");
    private static readonly int VmPrevSkinId = Shader.PropertyToID("_VMPrevSkin");
    /// <summary>
    /// Index i holds the ID of _CustomColor(i+1), so index 0 is _CustomColor1.
    /// </summary>
    private static readonly int[] VmCustomIds =
    {
        Shader.PropertyToID("_CustomColor1"), Shader.PropertyToID("_CustomColor2"), Shader.PropertyToID("_CustomColor3")
    };
    private static readonly int VmStampId = Shader.PropertyToID("_VMStamp");
    private static readonly int VmPrevDeltaId = Shader.PropertyToID("_VMPrevDelta");
    private static readonly int VmGB0Id = Shader.PropertyToID("_VMGB0");
    private static readonly int VmGB1Id = Shader.PropertyToID("_VMGB1");
    private static readonly int VmGB2Id = Shader.PropertyToID("_VMGB2");
    private static readonly int VmGB3Id = Shader.PropertyToID("_VMGB3");
    private static readonly int VmLightId = Shader.PropertyToID("_VMLight");
    private static readonly int VmReflId = Shader.PropertyToID("_VMRefl");
    private static readonly int VmGeoId = Shader.PropertyToID("_VMGeo");
    private static readonly int VmGameDepthId = Shader.PropertyToID("_VMGameDepth");
    private static readonly int VmMaterialsId = Shader.PropertyToID("_VMMaterials");
    private static readonly int VmDebugId = Shader.PropertyToID("_VMDebug");
    private static readonly int VmCamFwdId = Shader.PropertyToID("_VMCamFwd");
    private static readonly int VmParamsId = Shader.PropertyToID("_VMParams");
    private static readonly int VmRefl2Id = Shader.PropertyToID("_VMRefl2");
    private static readonly int VmExposureId = Shader.PropertyToID("_UltraRTExposureGlobal");

    /// <summary>
    /// Shared array of four zero values. Writing into it would change what every other user reads.
    /// </summary>
    private static readonly uint[] VmStatsZero = new uint[4];

    private static readonly int WaterImpulseId = Shader.PropertyToID("_UltraRTWaterImpulse");
    private static readonly int WaterImpulsesId = Shader.PropertyToID("_UltraRTWaterImpulses");
    private static readonly int WaterImpulses2Id = Shader.PropertyToID("_UltraRTWaterImpulses2");
    private static readonly int WetId = Shader.PropertyToID("_UltraRTWet");
    private static readonly int Wet2Id = Shader.PropertyToID("_UltraRTWet2");
    private static readonly int Wet3Id = Shader.PropertyToID("_UltraRTWet3");

    /// <summary>
    /// Math.Round with two digits uses round-half-to-even, so 0.125 becomes 0.12 rather than 0.13.
    /// </summary>
    internal static float Round2(float v) => (float)Math.Round(v, 2);

    /// <summary>
    /// Overwrites ready.json in dir on each call. It records the process id, the given state, the
    /// local time in sortable "s" form, and the plugin DLL's last write time in UTC ticks, which
    /// identifies the loaded build by its file timestamp.
    /// </summary>
    private void WriteReady(string dir, string state)
    {
        var ready = new
        {
            pid = Process.GetCurrentProcess().Id,
            state,
            time = DateTime.Now.ToString("s"),
            dll = File.GetLastWriteTimeUtc(Info.Location).Ticks
        };
        File.WriteAllText(Path.Combine(dir, "ready.json"), JsonConvert.SerializeObject(ready));
    }

    /// <summary>
    /// Rooted paths come back unchanged; for example, "run.json" with suiteDir "suites" becomes
    /// "suites/run.json" using the platform's separator.
    /// </summary>
    private static string ResolveCommand(string f, string suiteDir)
        => Path.IsPathRooted(f) ? f : Path.Combine(suiteDir, f);

    /// <summary>
    /// Gives "-" when the key is missing. The number uses the current culture, so the decimal
    /// separator can differ between machines.
    /// </summary>
    internal static string FormatF3(Dictionary<string, float> d, string k)
        => d.TryGetValue(k, out var value) ? value.ToString("F3") : "-";

    internal static string FormatF2(Dictionary<string, float> d, string k)
        => d.TryGetValue(k, out var value) ? value.ToString("F2") : "-";

    /// <summary>
    /// Summarizes one value pulled from each sample, from index start to the end. It reports the
    /// mean, the population standard deviation (mean of squares minus square of mean, clamped at 0
    /// against rounding), the min and max, and the average absolute change between neighboring
    /// samples. For values 1, 3, 2 the result is "+2.000 sd 0.816 [+1.000,+3.000] step 1.5000".
    /// </summary>
    private static string SeriesSummary(Func<(Vector4 info, Vector4 ae), float> get, List<(Vector4 info, Vector4 ae)> samples, int start)
    {
        double sum = 0d, sumSquares = 0d, stepSum = 0d;
        float min = float.MaxValue, max = float.MinValue, previous = float.NaN;
        int count = 0;
        // When start is at or past the end, count stays 0, the mean and sd come out NaN, step is
        // 0, and min and max keep their starting extremes.
        for (int idx = start; idx < samples.Count; idx++)
        {
            float v = get(samples[idx]);
            sum += v;
            sumSquares += v * v;
            count++;
            min = Mathf.Min(min, v);
            max = Mathf.Max(max, v);
            // previous starts as NaN, so the first sample adds no step; only count-1 differences
            // are summed, which matches the divisor below.
            if (!float.IsNaN(previous))
            {
                stepSum += Mathf.Abs(v - previous);
            }

            previous = v;
        }

        double mean = sum / count;
        double sd = Math.Sqrt(Math.Max(0d, sumSquares / count - mean * mean));
        double step = count > 1 ? stepSum / (count - 1) : 0d;
        // The "+0.000;-0.000" format always prints a sign, and invariant culture keeps the decimal
        // point fixed whatever the machine's locale.
        return FormattableString.Invariant($"{mean:+0.000;-0.000} sd {sd:F3} [{min:+0.000;-0.000},{max:+0.000;-0.000}] step {step:F4}");
    }

    private CineRenderMode GetCineMode() => _cine.mode;
    private void SetCineMode(CineRenderMode v) => _cine.mode = v;

    private float GetCineFps() => _cine.fps;
    /// <summary>
    /// Rounded to a whole number with no range limit, so 29.6 becomes 30.
    /// </summary>
    private void SetCineFps(float v) => _cine.fps = Mathf.Round(v);

    private float GetCineSamples() => _cine.samples;
    /// <summary>
    /// Mathf.RoundToInt rounds halves to even before clamping to 1..255, so 0.4 becomes 1 and 300
    /// becomes 255.
    /// </summary>
    private void SetCineSamples(float v) => _cine.samples = Mathf.Clamp(Mathf.RoundToInt(v), 1, 255);

    private float GetCineAa() => _cine.aa;
    /// <summary>
    /// Clamped to 1..64 after rounding.
    /// </summary>
    private void SetCineAa(float v) => _cine.aa = Mathf.Clamp(Mathf.RoundToInt(v), 1, 64);

    private float GetCinePaths() => _cine.paths;
    /// <summary>
    /// Paths and bounces are both clamped to 1..4 after rounding.
    /// </summary>
    private void SetCinePaths(float v) => _cine.paths = Mathf.Clamp(Mathf.RoundToInt(v), 1, 4);

    private float GetCineBounces() => _cine.bounces;
    private void SetCineBounces(float v) => _cine.bounces = Mathf.Clamp(Mathf.RoundToInt(v), 1, 4);

    private bool GetCineCacheTail() => _cine.cacheTail;
    private void SetCineCacheTail(bool v) => _cine.cacheTail = v;

    private float GetCineOutputScale() => _cine.outputScale;
    private void SetCineOutputScale(float v) => _cine.outputScale = v;

    private bool GetCineMotionBlur() => _cine.motionBlur;
    private void SetCineMotionBlur(bool v) => _cine.motionBlur = v;

    private float GetCineShutter() => _cine.shutter;
    private void SetCineShutter(float v) => _cine.shutter = v;

    private CineExposure GetCineExposure() => _cine.exposure;
    private void SetCineExposure(CineExposure v) => _cine.exposure = v;

    private float GetCineTimeScale() => _cine.timeScale;
    private void SetCineTimeScale(float v) => _cine.timeScale = v;

    private bool GetCinePng16() => _cine.png16;
    private void SetCinePng16(bool v) => _cine.png16 = v;

    private bool GetCineEncode() => _cine.encode;
    private void SetCineEncode(bool v) => _cine.encode = v;

    private float GetCineCrf() => _cine.crf;
    /// <summary>
    /// Rounded to an integer with no clamp, unlike samples, aa, paths and bounces.
    /// </summary>
    private void SetCineCrf(float v) => _cine.crf = Mathf.RoundToInt(v);

    private float GetCineMoveSpeed() => _cine.moveSpeed;
    private void SetCineMoveSpeed(float v) => _cine.moveSpeed = v;

    private float GetCineLookSpeed() => _cine.lookSpeed;
    private void SetCineLookSpeed(float v) => _cine.lookSpeed = v;

    private bool GetCineProtectPlayer() => _cine.protectPlayer;
    private void SetCineProtectPlayer(bool v) => _cine.protectPlayer = v;

    private bool GetCineTracePlayer() => _cine.tracePlayer;
    /// <summary>
    /// Always stores the flag. Only while the cinematic state is not the default does it also
    /// update SceneProxies.TracePlayerModel, which stays off unless _cineSavedPlayerModel is set,
    /// and resync the player model. Outside cinematic mode only the stored setting changes.
    /// </summary>
    private void SetCineTracePlayer(bool v)
    {
        _cine.tracePlayer = v;
        if (_cineState != default(CineState))
        {
            SceneProxies.TracePlayerModel = v && _cineSavedPlayerModel;
            CineSyncPlayerModel();
        }
    }

    /// <summary>
    /// From the default state this enters cinematic mode. From any other state except Render it
    /// exits. While rendering, this toggle does nothing; the keybind table gives End as the render
    /// cancel.
    /// </summary>
    private void ToggleCinematic()
    {
        if (_cineState == default(CineState))
        {
            CineEnter(false);
            return;
        }

        if (_cineState != CineState.Render)
        {
            CineExit();
        }
    }

    /// <summary>
    /// Passes 0 as the start to CinePlay.
    /// </summary>
    private void CinePlayFromStart() => CinePlay(0f);

    /// <summary>
    /// Returns the next argument and moves i onto it, but only if one exists and it does not start
    /// with "-". Otherwise it returns null and leaves i alone. A negative number such as "-1"
    /// therefore counts as the next flag, not as a value.
    /// </summary>
    private static string NextArg(string[] args, ref int i)
    {
        if (i + 1 >= args.Length || args[i + 1].StartsWith("-"))
        {
            return null;
        }

        i++;
        return args[i];
    }

    /// <summary>
    /// v is 0 whenever this returns false. i still moves forward when a non-flag token fails to
    /// parse; for example, {"-fov","abc"} at i=0 leaves i at 1 and returns false. Parsing uses
    /// invariant culture, so "1.5" is read the same on any locale.
    /// </summary>
    private static bool NextFloat(out float v, string[] args, ref int i)
    {
        v = 0f;
        var text = NextArg(args, ref i);
        return text != null && float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
    }

    /// <summary>
    /// Looks up the export named name in module through GetProcAddress and wraps the address as a
    /// delegate of type T. A zero address throws EntryPointNotFoundException carrying the name. T
    /// must match the native function's signature, since the marshaller cannot check it.
    /// </summary>
    private static T NativeFunction<T>(IntPtr module, string name) where T : Delegate
    {
        IntPtr address = GetProcAddress(module, name);
        if (address == IntPtr.Zero)
        {
            throw new EntryPointNotFoundException(name);
        }

        return Marshal.GetDelegateForFunctionPointer<T>(address);
    }
}
