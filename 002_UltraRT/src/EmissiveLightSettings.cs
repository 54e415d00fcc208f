namespace UltraRT
{
    /// <summary>Settings for the emissive-surface light source (EmissiveLights).</summary>
    public sealed class EmissiveLightSettings
    {
        /// <summary>
        /// Public fields, not properties: bench variants set them by reflection ("em.field=v") and
        /// the launch parser writes lightScale through an out argument.
        /// </summary>
        public bool enabled = true;
        public float lightScale = 1f;
        // Weight triangles by distance to the camera and the portal views (RIS mode only).
        public bool importance = true;
        // Share of the pdf that follows power alone, so far emitters keep some samples.
        public float uniformMix = 0.2f;
        // Camera travel (m) that rebuilds the importance-weighted alias table.
        public float rebuildDistance = 2f;
        public int maxTriangles = 262144;
    }
}
