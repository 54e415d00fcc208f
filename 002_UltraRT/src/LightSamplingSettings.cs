/*
 * Plain mutable defaults for sampling dynamic light candidates: a mode, several candidate counts,
 * importance and portal-importance switches, a uniform mix fraction and a grid switch.
 */
namespace UltraRT
{
    /// <summary>Settings for sampling the dynamic light candidates.</summary>
    public sealed class LightSamplingSettings
    {
        public LightSamplingMode mode = LightSamplingMode.Ris;
        public int candidates = 8;
        public int risCandidates = 16;
        public int bounceCandidates = 4;
        public bool importance = true;
        public float uniformMix = 0.2f;
        public bool portalImportance = true;
        public bool grid = true;
        public int risCandidatesGrid = 8;
    }
}
