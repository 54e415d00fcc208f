using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>
/// Settings for the Upsample mode's temporal resolve. Jitter, maximum weight and sharpness can be
/// overridden with -ultrart-taau-* command-line switches.
/// </summary>
public sealed class UpsamplerSettings
{
    public bool enabled = true;
    public bool jitter = true;
    public float sharpness = 4f;
    public float maxWeight = 3f;

    public float spatialSigma = 0.6f;
    public float spatialWeight = 0.05f;
    public float depthTolerance = 0.03f;    // relative depth tolerance
    public float depthToleranceAbs = 0.05f; // absolute depth tolerance floor
    public float reprojTolerance = 0.02f;
    public float clipPadding = 0.1f;
    public int clipMinSamples = 3;
    public bool catmullRom = true;
    public int debugView;                 // diagnostic view, 0 off
    public float holdMinWeight = 0.1f;
    public float holdDecay = 0.95f;
    
    /// <summary>Reads the -ultrart-taau-* switches.</summary>
    public static UpsamplerSettings FromCommandLine()
    {
        var s = new UpsamplerSettings();
        var args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // Next() advances i, so a consumed value is not read again as a switch. A switch at
            // the end yields null, and F falls back.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // The invariant culture makes "0.5" parse the same under every locale.
            float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
            // Switches are case-insensitive; unknown arguments are ignored.
            switch (args[i].ToLowerInvariant())
            {
                case "-ultrart-taau-nojitter": s.jitter = false; break;
                case "-ultrart-taau-weight": s.maxWeight = F(s.maxWeight); break;
                case "-ultrart-taau-sharpness": s.sharpness = F(s.sharpness); break;
            }
        }
        return s;
    }
}
