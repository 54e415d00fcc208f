/*
 * Holds denoiser tuning as public fields with defaults and no validation. Clone returns a shallow
 * field-by-field copy, so changing the copy's fields leaves the source unchanged. FromCommandLine
 * starts from the defaults and scans the process arguments once, left to right. Each recognised
 * switch either takes the next argument as its number or just turns a feature off. Fields without
 * a switch keep their defaults.
 */
using System.Globalization;

namespace UltraRT
{
    // Live-tunable denoiser settings. The dev panel edits a clone; the
    // -ultrart-dn-* command-line switches override the defaults.
    public sealed class DenoiserSettings
    {
        /// <summary>
        /// Set from the command line through a float that is truncated, so "2.9" becomes 2.
        /// </summary>
        public int iterations = 3;
        public float alphaMin = 0.04f;
        public float spatialVarianceFloor = 2f;
        public float phiNormal = 128f;
        public float phiDepth = 1f;
        public float phiLuminance = 4f;

        public DenoiserDebugView debugView;

        // Disocclusion accept/reject.
        public float reprojNormalTolerance = 0.9f;
        public float reprojPlaneTolerance = 0.01f;
        public bool clampHistory = true;
        public float clampSigma = 2f;

        // Filter boost during the first boostFrames of camera motion.
        public float boostFrames = 8f;
        public float boostRadius = 4f;
        public bool wideKernel;

        // Firefly removal.
        public float fireflySigma = 8f;

        public bool historySearch = true;
        public float cacheSeed = 4f;
        public float cacheSeedTolerance = 0.5f;

        // Antilag.
        public float antilag = 0f;
        public float moverAntilag;
        public float antilagTolerance = 0.15f;
        public float antilagMinLength = 8f;
        public float moverAntilagTolerance = 0.1f;
        public float moverAntilagMinLength = 1f;
        public float playerShadowBlend = 0.5f;

        public float freshSpread = 2f;
        public float freshSpreadFrames = 8f;
        public bool stabilize = true;
        public float stabilizeSigma = 2f;
        public float stabilizeAlphaMin = 0.05f;
        public float stabilizeTolerance = 0.02f;
        public float stabilizeMaxLength = 32f;

        // Temporal accumulation.
        public int maxHistory = 64;

        public float referenceHz = 360f;

        public DenoiserSettings Clone()
        {
            // A fresh object with every field copied.
            return (DenoiserSettings)MemberwiseClone();
        }

        public static DenoiserSettings FromCommandLine()
        {
            var settings = new DenoiserSettings();
            // Index 0 is the executable path; it matches no case and is ignored.
            string[] args = System.Environment.GetCommandLineArgs();
            int i = 0;
            // Advances the shared loop index, so a value consumed here is skipped by the for loop;
            // at the end of args it returns null without advancing.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // A missing or unparsable value keeps the current setting. Invariant culture means
            // "0.5" parses the same under any locale. For example, "-ultrart-dn-alpha abc" leaves
            // alphaMin at 0.04 but still consumes "abc".
            float F(float fallback) =>
                float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float value) ? value : fallback;
            for (; i < args.Length; i++)
            {
                // Switch names are case-insensitive; unknown arguments fall through with no
                // effect, and a repeated switch uses its last value.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-dn-antilag": settings.antilag = F(settings.antilag); break;
                    case "-ultrart-dn-fresh-spread": settings.freshSpread = F(settings.freshSpread); break;
                    case "-ultrart-dn-alpha": settings.alphaMin = F(settings.alphaMin); break;
                    case "-ultrart-dn-spatialvar": settings.spatialVarianceFloor = F(settings.spatialVarianceFloor); break;
                    // Flag switches take no value and can only disable; nothing here re-enables
                    // stabilize, historySearch or clampHistory.
                    case "-ultrart-dn-nostabilize": settings.stabilize = false; break;
                    case "-ultrart-dn-stabilize-alpha": settings.stabilizeAlphaMin = F(settings.stabilizeAlphaMin); break;
                    case "-ultrart-dn-stabilize-sigma": settings.stabilizeSigma = F(settings.stabilizeSigma); break;
                    case "-ultrart-dn-boost": settings.boostFrames = F(settings.boostFrames); break;
                    case "-ultrart-dn-boost-radius": settings.boostRadius = F(settings.boostRadius); break;
                    case "-ultrart-dn-firefly": settings.fireflySigma = F(settings.fireflySigma); break;
                    case "-ultrart-dn-nosearch": settings.historySearch = false; break;
                    case "-ultrart-dn-cache": settings.cacheSeed = F(settings.cacheSeed); break;
                    case "-ultrart-dn-noclamp": settings.clampHistory = false; break;
                    case "-ultrart-dn-iterations": settings.iterations = (int)F(settings.iterations); break;
                }
            }
            return settings;
        }
    }
}
