/*
 * Holds particle-lighting options with built-in defaults; ParseArgs overrides some of them from
 * the process command line, and ToString renders a summary with invariant culture.
 */
using System;
using System.Globalization;

namespace UltraRT
{
    public sealed class ParticleLightSettings
    {
        public bool enabled = true;
        public bool ptDn = true;
        public bool additiveSmoke = true;
        public float strength = 1.0f;
        public float additiveScale = 0.5f;
        public float additiveMax = 0.6f;
        public int gridX = 64;
        public int gridY = 36;
        public int gridZ = 32;
        public float near = 0.5f;
        public float far = 96.0f;
        public int candidates = 8;
        public float alpha = 0.12f;
        public float fastAlpha = 0.5f;
        public int fastFrames = 3;
        public float spatial = 0.5f;
        public float maxSample = 24.0f;
        public bool indirect = true;
        public bool soft = true;
        public int softKinds = 0x7;
        public float softDistance = 0.6f;

        public float atmosphereSize = 30.0f;
        public bool rayQuery = true;
        public int debugView;

        /// <summary>
        /// Flags match case-insensitively, unknown arguments are skipped, and fields with no case
        /// here keep their defaults.
        /// </summary>
        public void ParseArgs()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Consumes the following argument by advancing i, so a flag's value is not scanned
                // again as a flag; returns null at the end.
                string Next() => i + 1 < args.Length ? args[++i] : null;
                // Parses with invariant culture; an unparsable value keeps the current setting but
                // is still consumed.
                float F(float def) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : def;
                switch (args[i].ToLowerInvariant())
                {
                    // Any value other than off, including a missing one, turns the option on.
                    case "-ultrart-particles": enabled = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase); break;
                    case "-ultrart-particles-strength": strength = F(strength); break;
                    case "-ultrart-particles-additive":
                        additiveSmoke = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase); break;
                    // Needs exactly three comma-separated integers such as 64,36,32; otherwise all
                    // three dimensions stay unchanged.
                    case "-ultrart-particles-grid":
                        var dims = (Next() ?? "").Split(',');
                        if (dims.Length == 3 && int.TryParse(dims[0], out var gx) &&
                            int.TryParse(dims[1], out var gy) && int.TryParse(dims[2], out var gz))
                        {
                            gridX = gx; gridY = gy; gridZ = gz;
                        }
                        break;
                    case "-ultrart-particles-far": far = F(far); break;
                    case "-ultrart-particles-additive-max": additiveMax = F(additiveMax); break;
                    case "-ultrart-particles-additive-scale": additiveScale = F(additiveScale); break;
                    case "-ultrart-particles-alpha": alpha = F(alpha); break;
                    // Takes no value, so the next argument is still read as a flag.
                    case "-ultrart-particles-noindirect": indirect = false; break;
                    case "-ultrart-particles-soft": soft = !string.Equals(Next(), "off", StringComparison.OrdinalIgnoreCase); break;
                    case "-ultrart-particles-soft-distance": softDistance = F(softDistance); break;
                    case "-ultrart-particles-atmosphere": atmosphereSize = F(atmosphereSize); break;
                }
            }
        }

        /// <summary>
        /// Only some fields appear; the soft-particle, temporal and debug settings are left out.
        /// </summary>
        public override string ToString() =>
            FormattableString.Invariant($"{(enabled ? "on" : "off")}, strength {strength} (pt-dn {(ptDn ? "on" : "off")}), additive smoke {(additiveSmoke ? "on" : "off")} (x{additiveScale}, max {additiveMax}), grid {gridX}x{gridY}x{gridZ} {near}-{far} m, {candidates} candidates, alpha {alpha}, indirect {(indirect ? "on" : "off")}, atmosphere from {atmosphereSize} m");
    }
}
