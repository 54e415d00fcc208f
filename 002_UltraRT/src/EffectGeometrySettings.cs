using UnityEngine;

namespace UltraRT
{
    /// <summary>
    /// Settings for the effects geometry bridge: which effect kinds are gathered,
    /// with distance, instance, particle and quad caps.
    /// </summary>
    public sealed class EffectGeometrySettings
    {
        /// <summary>
        /// All fields are public and mutable, so any code holding this instance can change them.
        /// </summary>
        public bool enabled = true;
        public float coverFade = 0.00f;
        public float smoothBelow = 0.20f;
        public float roughWeight = 1.00f;
        public int maxInstances = 48;
        public float maxDistance = 80.0f;
        /// <summary>
        /// Defaults to a tighter range than maxDistance: 35 against 80.
        /// </summary>
        public float maxSpriteDistance = 35.0f;
        public int maxParticles = 400;
        public int maxQuads = 1200;
        public float glow = 1.0f;
        public bool trails = true;
        public bool portalEffects = true;
        public bool enemyMeshes = true;
    }
}
