namespace UltraRT;

/// <summary>
/// Settings for transparent surfaces: water, glass, blood, frosted glass and portal glass.
/// </summary>
internal sealed class TransparentSettings
{
    /// <summary>
    /// These are defaults only; nothing in this class checks their ranges.
    /// </summary>
    public bool enabled = true;
    public float strength = 1f;
    public float maxWeight = 0.85f;
    public float waves = 1f;
    public float waveFade = 60f;
    public float refraction = 1f;
    public float cacheSpread = 1000f;

    // Per-surface F0 for the fresnel term.
    public float waterF0 = 0.12f;
    public float glassF0 = 0.08f;
    public float bloodF0 = 0.06f;
    public float bloodWeight = 0.4f;
    public float bloodAbsorb = 0.9f;

    // Frosted glass.
    public float frostedWeight = 0.25f;
    public bool frosted = true;
    // Temporal filtering.
    public bool temporal = true;
    public float temporalAlpha = 0.2f;
    public float temporalClip = 1.5f;
    // Portal-screen glass.
    public bool portalGlass = true;
    public float portalGlassStrength = 1f;
    public int portalGlassHits = 2;
    // Water absorption.
    public float waterAbsorb = 0.35f;
    public float waterAbsorbFloor = 0.35f;
    public float waterAbsorbTint = 0.6f;
    /// <summary>1/e path length in metres.</summary>
    public float waterAbsorbMaxPath = 20f;
}
