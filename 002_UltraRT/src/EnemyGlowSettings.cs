namespace UltraRT
{
    /// <summary>
    /// Settings for the glowing parts of enemies as small area lights (AppendEnemyGlowLights): the
    /// nearest max parts within maxDistance each become one light.
    /// </summary>
    public sealed class EnemyGlowSettings
    {
        public bool enabled = true;
        /// <summary>Skip parts of an enemy that carries an enabled Light of its own.</summary>
        public bool skipLit = true;
        /// <summary>Camera range in metres.</summary>
        public float maxDistance = 40f;
        public int max = 8;
        /// <summary>Packed light range in metres, floored to 1.</summary>
        public float range = 10f;
        public float minRadius = 0.05f;
        public float maxRadius = 0.5f;
        public float gain = 1f;
        /// <summary>Peak channel after the 1/2.2 power.</summary>
        public float maxGamma = 1.5f;
    }
}
