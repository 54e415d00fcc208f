/*
 * Holds the reflection pass tunables as public fields and packs some of them into two shader
 * parameter vectors.
 */
using UnityEngine;

namespace UltraRT;

/// <summary>
/// Tunables for the reflection pass, with their packed shader parameter vectors.
/// </summary>
public sealed class ReflectionSettings
{
    public bool enabled = true;
    public float specWeight = 0.5f;
    public float reflStrength = 1f;
    public float threshold = 0.015f;
    public float maxRadiance = 8f;
    public bool temporal = true;
    public bool spatial = true;
    public float alphaMirror = 0.3f;
    public float alphaRough = 0.08f;
    public float clampMirror = 1.25f;
    public float clampRough = 2.5f;
    public int maxHistory = 32;
    public float reprojNormalTolerance = 0.9f;
    public float reprojPlaneTolerance = 0.01f;
    public float spatialMinRoughness = 0.08f;
    public int cacheShading = 1;
    public float cacheFootprint = 0.35f;

    public Vector4 ShaderParams
        => new Vector4(enabled ? 1f : 0f, specWeight, reflStrength, threshold);
    public Vector4 CacheParams
        => new Vector4(Mathf.Clamp(cacheShading, 0, 2), Mathf.Max(0f, cacheFootprint), 0f, 0f);
}
