using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>UI-facing shaft settings — built along with the renderer, maintained by UltraRT.cs.</summary>
public sealed class LightShaftSettings
{
    /// <summary>
    /// Nothing here checks ranges, so each value is passed on as set.
    /// </summary>
    public bool enabled = true;
    public float strength = 3f;            // dispatch-resolution scale on the transmittance NOISE only; fog and surfaces always apply
    public float edge = 0.75f;             // window silhouette softness, jittered offset (sun/sky only)
    public bool parentSpots = true;        // spots' conic gate uses the parent transform's slope
    public bool beams = true;              // analytic 4-face beams for collider-less proxies
    public float beamStrength = 1f;        // all adds of the beam reach fit (fog / disc int / facebase), not just transmittance
    public float beamShadows = 1f;         // per-beacon disc-occlusion strength
    public int beamAtrous = 2;             // disc sweeps on noisier beam voxels (bigger metric, conservative)
    public int beamSamples = 1;            // pitch-dithered shadow probes per beam beacon voxel (each another tile shadow read)
    public int maxBeamHulls = 32;          // spot/window volumes handed to the GPU per frame (0 = unlimited)
    public int beamMeshes = 1;             // proxies traced per beam (fix-upgrade ladder — keep parity with LightShafts.hlsl)
    public bool housings = true;           // shade lamp housings so animated fixtures' aim and looms are visible
    public bool keepFakes;                 // escape hatch: fakes keep their scene GameObjects (debugging)
    public int beamFaces;                  // debug override: cone faces per beam-spot light, 0 = quarter density
    public bool windowBeams;               // debug only: window portal rectangles resolve as volumes instead of detour aims
}
