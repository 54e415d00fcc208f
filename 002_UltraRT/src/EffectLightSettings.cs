/*
 * Holds a flat set of public, mutable tuning values for effect lights, each starting from the
 * default in its field initializer.
 */
namespace UltraRT;

public sealed class EffectLightSettings
{
    public bool spawnedLights = true;
    public bool virtualLights = true;
    /// <summary>
    /// No initializer, so this starts false, unlike the true defaults on the toggles around it.
    /// </summary>
    public bool virtualTrailsAndMeshes;
    public bool flicker = true;
    public int maxVirtual = 16;
    public float cullDistance = 45f;
    /// <summary>
    /// No initializer, so this defaults to 0f, while beamMedium, parryMedium and lightningMedium
    /// below all start above zero.
    /// </summary>
    public float lineMedium;
    public float intensityScale = 4f;
    public float rangePerSize = 4f;
    /// <summary>
    /// By default minRange 3 sits below maxRange 12; nothing here enforces that order, so any
    /// assignment is kept as given.
    /// </summary>
    public float minRange = 3f;
    public float maxRange = 12f;
    public float minStrength = 0.1f;
    public float coverDistance = 1f;
    public float flickerRange = 0.35f;
    public float flameRadius = 0.45f;
    public float flameMaxRadius = 0.6f;
    public float flameHue = 0.15f;
    public float flameGain = 0.5f;
    public float flameFlickerRange = 0.5f;
    public float flameVirtualGain = 1.5f;
    public float particleCoverage = 0.25f;
    public float beamLights = 1f;
    public float beamIntensity = 2f;
    public float beamRange = 6f;
    public float beamSpacing = 5f;
    public float beamFade = 0.1f;
    public bool gunFlash = true;
    public float gunFlashHold = 0.02f;
    public float gunFlashFade = 0.06f;
    public int beamMaxLights = 24;
    public bool beamLines = true;
    public float lineIntensity = 3f;
    public float lineRange = 10f;
    public int lineMaxLights = 40;
    public float lineCull = 70f;
    public float parryLight = 1f;
    public float parryIntensity = 4f;
    public float parryRange = 8f;
    public float parryHold = 0.15f;
    public float parryFade = 0.15f;
    /// <summary>
    /// These three floats are the channels of one RGB colour, defaulting to 1, 0.93 and 0.8.
    /// </summary>
    public float parryColorR = 1f;
    public float parryColorG = 0.93f;
    public float parryColorB = 0.8f;
    public float lightningFlash = 1f;
    public float lightningIntensity = 12f;
    public float lightningRangePerDistance = 2f;
    public float lightningMinRange = 30f;
    public float lightningFade = 0.18f;
    /// <summary>
    /// The only string field; by default it holds a single scene name.
    /// </summary>
    public string lightningInsideScenes = "Level P-2";
    public float lightningInsideGain = 3f;
    public float beamMedium = 0.5f;
    public float parryMedium = 0.2f;
    public float lightningMedium = 0.25f;
    public bool flashHoldsExposure = true;
    public float exposureHoldTail = 0.15f;
}
