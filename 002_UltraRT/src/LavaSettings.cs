/*
 * Holds the lava options: on flags, light and glow scales, and per-surface caps on triangle area
 * and triangle count.
 */
namespace UltraRT
{
    internal sealed class LavaSettings
    {
        public bool enabled = true;

        public bool active = true;

        public float lightScale = 1.5f;

        public float glow = 1f;

        public float pointLightScale = 0.15f;

        public float maxTriangleArea = 1f;

        public int maxTrianglesPerSurface = 6000;

        public float cameraGlow = 0.8f;
    }
}
