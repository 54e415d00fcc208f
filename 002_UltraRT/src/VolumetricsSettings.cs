/*
 * Volumetric lighting tuning is kept as plain public fields with defaults. ParseArgs overrides a
 * subset of them from the process command line. ToString formats a one-line summary with invariant
 * culture, so decimals always use a dot.
 */
using System;
using System.Globalization;
using System.Runtime.CompilerServices;

namespace UltraRT
{
    public sealed class VolumetricsSettings
    {
        /// <summary>
        /// These four fields have no initializer, so they start at false or 0.
        /// </summary>
        public bool playerLights;
        public float core;
        public float meterHaze;
        public int debugView;

        public bool enabled = true;
        public bool shadowPass = true;
        public bool ptDn = true;
        /// <summary>
        /// The divisor of render resolution, shown as "1/{block} res" in ToString.
        /// </summary>
        public int block = 4;
        public int steps = 8;
        public float maxDistance = 100f;

        public float densityScale = 1f;
        public float minDensity = 0.002f;
        public float maxDensity = 0.005f;
        public float strength = 0.65f;
        public float maxAdd = 0.25f;
        public float darkFog = 0.25f;
        public float clearAir = 0.25f;
        public float toe = 0.002f;

        public float anisotropy = 0.4f;
        public float tint = 0.5f;

        public float lights = 1f;
        /// Lights considered per pixel.
        public int lightCandidates = 8;
        public int lightSamples = 1;
        public int emissiveSamples = 1;
        public float attachedReach = 2.5f;
        public float hazeRange = 20f;
        public float sun = 1f;
        public float emissive = 0.5f;
        public float emitterMedium = 1f;

        /// Per-sample luminance cap (0 = off).
        public float maxSample = 2f;

        /// Whether the game's own fog is included; `-ultrart-vol-nofog` turns it off.
        public bool gameFog = true;

        // ---- temporal accumulation -
        public float alphaMin = 0.03f;
        public float maxHistory = 64f;
        public float spatialSigma = 1.5f;   // world units
        public float clipSigma = 3f;
        public float depthTolerance = 0.1f;
        public float spatialDepthSigma = 0.05f;
        public int atrous = 3;
        public float atrousLumSigma = 4f;
        public float atrousDepthSigma = 0.1f;
        public float prefilterSamples = 8f;
        public float momentsAlpha = 0.1f;
        public bool rayQuery = true;

        public void ParseArgs()
        {
            // Flags are matched case-insensitively. A flag's value is read by advancing i, so the
            // consumed token is never treated as a flag itself.
            string[] args = System.Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                string a = args[i].ToLowerInvariant();
                // These local functions capture i, so each call to Next moves the outer loop
                // forward past the token it returns.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                // A missing or unparsable value keeps the current setting, but the token is still
                // consumed. For example, "-ultrart-vol-density abc" leaves densityScale unchanged
                // and skips "abc".
                float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : fallback;
                // Unlike F, this parse uses the current culture.
                int I(int fallback) => int.TryParse(Next(), out int v) ? v : fallback;
                switch (a)
                {
                    case "-ultrart-volumetrics":
                        // Whatever token follows is taken as the value, even another flag. "off",
                        // "0" or "false" disable volumetrics, and anything else, including no
                        // value at all, enables them.
                        string m = (Next() ?? "").ToLowerInvariant();
                        enabled = m != "off" && m != "0" && m != "false";
                        break;
                    case "-ultrart-vol-density": densityScale = F(densityScale); break;
                    case "-ultrart-vol-min-density": minDensity = F(minDensity); break;
                    case "-ultrart-vol-strength": strength = F(strength); break;
                    case "-ultrart-vol-steps": steps = I(steps); break;
                    case "-ultrart-vol-block": block = I(block); break;
                    case "-ultrart-vol-g": anisotropy = F(anisotropy); break;
                    case "-ultrart-vol-lights": lights = F(lights); break;
                    case "-ultrart-vol-emissive": emissive = F(emissive); break;
                    case "-ultrart-vol-emitter-medium": emitterMedium = F(emitterMedium); break;
                    case "-ultrart-vol-distance": maxDistance = F(maxDistance); break;
                    // This flag takes no value and only ever disables game fog.
                    case "-ultrart-vol-nofog": gameFog = false; break;
                }
            }
        }

        public override string ToString() =>
            FormattableString.Invariant($"{(enabled ? "on" : "off")}, 1/{block} res, {steps} steps, {maxDistance} m, density x{densityScale} (min {minDensity}/m), ") +
            FormattableString.Invariant($"strength {strength}, g {anisotropy}, lights {lights} ({lightSamples} spp, {lightCandidates} candidates), emissive {emissive} ({emissiveSamples} spp), ") +
            FormattableString.Invariant($"a-trous {atrous}, game fog {(gameFog ? "on" : "off")}"); 
    }
}
