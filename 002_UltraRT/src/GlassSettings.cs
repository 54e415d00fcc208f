/*
 * Holds the glass options, an on flag and a gain, plus a short log string.
 */
namespace UltraRT
{
    internal sealed class GlassSettings
    {
        public bool enabled = true;

        public float gain = 1.5f;

        public override string ToString()
        {
            return string.Format("enabled {0}, gain {1:0.##}", enabled, gain);
        }
    }
}
