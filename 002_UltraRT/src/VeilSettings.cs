/*
 * Holds the veil options: on flags, an everywhere integer, gain, cover, fog values, scale and a
 * skip string.
 */
namespace UltraRT
{
    internal sealed class VeilSettings
    {
        public bool enabled = true;

        public int everywhere;

        public float gain = 1f;

        public float cover = 0.6f;

        public float fog = 1f;

        public float fogOnlyWithin = 20000f;

        public float scale = 0.5f;

        public string skip = "";

        public bool beams = true;
    }
}
