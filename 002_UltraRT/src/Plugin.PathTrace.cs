using BepInEx.Configuration;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

public partial class Plugin
{
    #region Path tracing (full-indirect ground truth)

    private PathTracer _pathTracer;
    private AssetBundle _pathTracerBundle;                          // bundle the shaders were loaded from, to notice reloads
    private GraphicsFence _pathTraceFence;                          // completion fence for the target lifetimes below
    private readonly RTTargetPool _ptPool = new();                  // release once the trace completes

    private static readonly int PRSkyId = Shader.PropertyToID("_UltraRTPRSky");
    private static readonly int TraceSourceId = Shader.PropertyToID("_UltraRTTraceSrc");
    private static readonly int TraceDenoisedId = Shader.PropertyToID("_UltraRTTraceDn");
    private static readonly int TraceExposureId = Shader.PropertyToID("_UltraRTTraceExposure");
    private static readonly int TraceScreenToColorId = Shader.PropertyToID("_UltraRTTraceFromScreen");
    private static readonly int TraceScreenToDenoisedId = Shader.PropertyToID("_UltraRTTraceToScreenDn");
    private static readonly int TraceParamsId = Shader.PropertyToID("_UltraRTTraceParams");
    private static readonly int TraceDebugId = Shader.PropertyToID("_UltraRTTraceDebug");
    private static readonly int TraceSkyId = Shader.PropertyToID("_UltraRTTraceSky");
    private static readonly int TraceSkyTintId = Shader.PropertyToID("_UltraRTTraceSkyTint");
    private static readonly int TraceSkyParamsId = Shader.PropertyToID("_UltraRTTraceSkyParams");
    private static readonly int PyramidId = Shader.PropertyToID("_UltraRTPyramid");
    private static readonly int HalfSkyId = Shader.PropertyToID("_UltraRTHalfSky");
    private static readonly int HalfSkyTintId = Shader.PropertyToID("_UltraRTHalfSkyTint");
    private static readonly int HalfSkyParamsId = Shader.PropertyToID("_UltraRTHalfSkyParams");
    private static readonly int PathRadiancePackId = Shader.PropertyToID("_UltraRTPathRadiancePack");
    private static readonly int PathHitPosDistPackId = Shader.PropertyToID("_UltraRTPathHitPosDistPack");
    private static readonly int PathHitColorPackId = Shader.PropertyToID("_UltraRTPathHitColorPack");
    private static readonly int PathNormalPackId = Shader.PropertyToID("_UltraRTPathNormalPack");

    private int _relightBuffer;                                     // safety buffer: the relight pass executes here instead of a target
    private int _relightPrev = -1;                                  // previous frame's sun lightmap - read on consecutive frames only
    private int _relightTracedFrame = -1000;                        // last trace completion frame; pooled release waits for completion
    private int _pathPrevRR = -1;                                   // radiance texture of the previous frame's trace (warm-up reference)
    private Texture _pathPrevRRTex;                                 // its texture reference - the id survives ReleaseRadiance
    private int _pathTracedFrame = -1;                              // frame of the last trace, reused across unchanged ui frames

    /// <summary>
    /// Both relight and the path-trace mode count as relight looks for lit particles.
    /// </summary>
    private static bool RelightLook(string mode) => mode == "relight" || mode == PathTraceModeName;

    /// <summary>
    /// Compares the current mode's name with the path-trace mode name.
    /// </summary>
    private bool PathTraceActive => Modes[_mode].name == PathTraceModeName;

    /// <summary>
    /// Applies -ultrart-pt-* command-line flags over the current settings. Unknown arguments are
    /// ignored.
    /// </summary>
    private void ParsePathTraceArgs()
    {
        var s = _ptSettings;
        var args = Environment.GetCommandLineArgs();
        var i = 0;
        // Advances the index, so a flag's value is never read as a flag itself. Past the last
        // argument it returns null.
        string Next() => i + 1 < args.Length ? args[++i] : null;
        // A missing or unparsable value keeps the current setting, and the next token is consumed
        // either way. The invariant culture makes "0.5" parse in every locale.
        float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
        // Ints parse with the current culture.
        int I(int fallback) => int.TryParse(Next(), out var v) ? v : fallback;
        for (; i < args.Length; i++)
        {
            switch (args[i].ToLowerInvariant())
            {
                case "-ultrart-pt-paths": s.paths = I(s.paths); break;
                case "-ultrart-pt-bounces": s.bounces = I(s.bounces); break;
                case "-ultrart-pt-nocache": s.cacheTail = false; break;
                // The footprint is the only value clamped here, to 0 or more; the other numbers
                // are taken as given.
                case "-ultrart-pt-footprint": s.footprint = Mathf.Max(0f, F(s.footprint)); break;
                case "-ultrart-pt-noprewarm": s.prewarm = false; break;
                case "-ultrart-pt-roulette": s.roulette = F(s.roulette); break;
                case "-ultrart-pt-clamp": s.maxRadiance = F(s.maxRadiance); break;
                // TraceScaleFor later clamps this to 0.2-1, so 0.1 traces at 0.2 and 1.5 at 1.
                case "-ultrart-pt-scale":
                    // Scale applies to both denoisers.
                    s.scaleRR = s.scale = F(s.scale);
                    break;
                case "-ultrart-pt-denoiser":
                    // A missing or unrecognized name selects Auto, and PathTraceWantsRR treats
                    // Auto as ray reconstruction.
                    s.denoiser = (Next() ?? "").ToLowerInvariant() switch
                    {
                        "rr" or "dlss" => PathTraceDenoiser.RayReconstruction,
                        "ultrart" or "own" or "svgf" => PathTraceDenoiser.UltraRT,
                        _ => PathTraceDenoiser.Auto
                    };
                    break;
            }
        }
    }

    /// <summary>Whether path tracing denoises with ray reconstruction: every denoiser setting except UltraRT's own.</summary>
    private bool PathTraceWantsRR => _ptSettings.denoiser != PathTraceDenoiser.UltraRT;

    /// <summary>Scale of the traced target: the game scale outside full path tracing, otherwise the path-trace
    /// scale for the chosen denoiser, clamped to 0.2-1.</summary>
    private float TraceScaleFor(bool full, bool rr) =>
        !full ? _scale : Mathf.Clamp(rr ? _ptSettings.scaleRR : _ptSettings.scale, 0.2f, 1f);
    #endregion
}
