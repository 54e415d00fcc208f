using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>What the path tracer draws with.</summary>
public enum CineRenderMode
{
    /// <summary>Full path-traced global illumination.</summary>
    Pathtrace = 0,

    /// <summary>Relit image that tracks the camera.</summary>
    Relight = 1,

    /// <summary>The game's own frame.</summary>
    Current = 2,

    /// <summary>No post process at all.</summary>
    Off = 3,

    /// <summary>Path traced, temporally accumulated.</summary>
    Live = 4,
}

/// <summary>Exposure source when compositing the traced frame.</summary>
public enum CineExposure
{
    /// <summary>
    /// Auto is 0, so an unset field reads as Auto.
    /// </summary>
    Auto = 0,
    Locked = 1,
}

/// <summary>Which temporal denoiser drives cine renders.</summary>
public enum PathTraceDenoiser
{
    /// <summary>
    /// Zero, so an unset PathTraceDenoiser field means Auto.
    /// </summary>
    Auto = 0,

    /// <summary>The built-in temporal denoiser.</summary>
    UltraRT = 1,

    RayReconstruction = 2,
}

/// <summary>Visualises one internal denoiser buffer instead of the resolved image.</summary>
public enum DenoiserDebugView
{
    /// <summary>The normal resolved image.</summary>
    Final = 0,

    /// <summary>Temporally filtered lighting.</summary>
    FilteredLighting,

    /// <summary>This frame's lighting estimate before denoising.</summary>
    RawLighting,

    /// <summary>The denoiser's estimated variance.</summary>
    Variance,

    /// <summary>How much history each pixel has accumulated.</summary>
    HistoryLength,

    /// <summary>Areas where history was rejected.</summary>
    Disocclusion,

    /// <summary>The spatial filter contribution.</summary>
    SpatialBoost,

    /// <summary>The screen-space motion vectors used for reprojection.</summary>
    Motion,
}

/// <summary>Which lighting component goes into the denoiser's cache.</summary>
public enum DenoiserCacheChannel
{
    /// <summary>
    /// None is 0 and is the default value.
    /// </summary>
    None = 0,
    Total,
    Indirect,
}

/// <summary>Runtime radiance cache.</summary>
public enum RadianceCacheMode
{
    /// <summary>
    /// Off is 0 and is the default value.
    /// </summary>
    Off = 0,
    Bounce,
    Primary,
}

/// <summary>Debug views of the radiance cache.</summary>
public enum RadianceCacheDebug
{
    None = 0,
    Radiance,
    Lighting,
    Indirect,
    Cells,
    Samples,
}

public enum LightSamplingMode
{
    /// <summary>
    /// Reference is 0 and the default, and Ris follows as 1.
    /// </summary>
    Reference = 0,
    Ris,
}

public enum QualityPreset
{
    /// <summary>
    /// Ultra is 0, so an unset preset reads as Ultra, not Custom.
    /// </summary>
    Ultra = 0,
    High,
    Performance,
    Competitive,
    Custom,
}

/// <summary>
/// Values are implicit, numbered in order from Generic = 0 to Mirror = 22. Inserting a member
/// shifts every later number.
/// </summary>
internal enum SurfaceClass
{
    Generic = 0,
    Carpet,
    Flesh,
    Glass,
    Grass,
    Gravel,
    Hologram,
    Marble,
    MetalStumpy,
    MetalGrill,
    MetalThin,
    Rubble,
    Sand,
    Wet,
    Wood,
    WoodThin,
    MetalHigh,
    MetalLow,
    Dirt,
    Crunchy,
    Snow,
    Other,
    /// <summary>
    /// Mirror is 22. New classes go after it to keep the existing numbers.
    /// </summary>
    Mirror,
}

/// <summary>
/// The texture fields are class references, so copies of this struct share the same textures rather
/// than duplicates.
/// </summary>
public struct DenoiserInputs
{
    public RenderTexture radiance;
    public RenderTexture albedo;
    public RenderTexture emission;
    public RenderTexture normalDepth;
    public RenderTexture instanceId;
    public RenderTexture specular;
    public RenderTexture moverFlags;
    public Matrix4x4 viewProj;
    public Matrix4x4 invViewProj;
    public Matrix4x4 prevViewProj;
    public Vector3 camPos;
    public Vector3 prevCamPos;
}

public struct ReflectionInputs
{
    public RenderTexture surface;
    public RenderTexture reflection;
    public RenderTexture normalDepth;
    public RenderTexture instanceId;
    public Matrix4x4 viewProj;
    public Matrix4x4 invViewProj;
    public Vector3 camPos;
    public RenderTexture albedo;
    public RenderTexture emission;
    public RenderTexture specular;
    public RenderTexture debug;
}

/// <summary>
/// Holds reference types, so copies share the buffers and the cacheViews list. A change to the list
/// shows in every copy.
/// </summary>
internal struct ParticleLightFrame
{
    public Camera camera;
    public RayTracingAccelerationStructure rtas;
    public uint frameIndex;
    public float indirectScale;
    public Color ambient;
    public bool lightsChanged;
    public bool linear;
    public RayQueryBridge rayQuery;
    public ComputeBuffer lights;
    public ComputeBuffer lightMasks;
    public int lightCount;
    public LightSampling lightSampling;
    public EmissiveLights emissive;
    public RadianceCache cache;
    public Texture skyTex;
    public Vector4 skyColor;
    public Vector4 skyTint;
    public Vector4 skyParams;
    public Vector4 skyLight;
    public Vector4 relight;
    public float lightRadius;
    public float fixtureShadows;
    public ComputeBuffer portalQuads;
    public ComputeBuffer portalTravels;
    public bool portalImagesOn;
    public List<Vector3> cacheViews;
}

internal struct VfxFrame
{
    public Camera camera;
    public Texture target;
    public RenderTexture pre;
    public Texture preHaze;
    public RenderTexture hdr;
    public Vector2 hdrScale;
    public RenderTexture hdrGain;
    public Vector4 hdrFx;
    public Vector4 hdrTop;
    public bool native;
    public float time;
    public bool underwater;
    public float waterSurface;
    public Color waterColor;
    public Vector3 waterLightDir;
}

internal struct VolumetricsFrame
{
    public Camera camera;
    public RenderTexture gameDepth;
    public Texture target;
    public RayTracingAccelerationStructure rtas;
    public ComputeBuffer lights;
    public ComputeBuffer skip;
    public ComputeBuffer cones;
    public ComputeBuffer beams;
    public int beamCount;
    public Vector4 beamParams;
    /// <summary>
    /// A delegate, so the struct carries caller code that runs later against a CommandBuffer.
    /// </summary>
    public Action<CommandBuffer> drawBeamMeshes;
    public RenderTexture cameraDepth;
    public RenderTargetIdentifier[] cameraTargets;
    public int lightCount;
    public Vector4 sunDir;
    public Color sunColor;
    public Vector4 falloff;
    public float localLightCount;
    public bool applyGameFog;
    public bool autoExposure;
    public ComputeBuffer exposure;
    public Material composite;
    public uint frameIndex;
    public RayQueryBridge rayQuery;
    public bool sceneHasGlass;
    public bool preLinearLights;
    public EmissiveLights emissive;
}
