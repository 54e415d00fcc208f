/*
 * Holds the per-scene state of the proxy builder: caches of derived materials keyed by source
 * material and options, lists of tracked proxies, lights, portals and watchers, and fixed-size
 * Vector4 arrays sized for shader uploads. The constructor wires the logger, the motion-vector
 * helper, the classifier and the material maps, and derives the camera mask that LayerIncluded
 * tests against. Traceable, BlendedVeil and BeamVeil decide from shader name, render queue and
 * keywords which materials are traced and which stay with the game's own pass. The veil tests
 * memoise per material in shared static caches. LogVeils reports the veils found so far and
 * samples a few renderers that use them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
namespace UltraRT;
///Copies of the scene that the ray tracer draws from.  Static geometry comes
///straight from the loaded renderers; moving things (pickups, projectiles,
///enemies, lights) are tracked and refreshed as they change.
sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Built once in the constructor from a materials folder under the BepInEx root plus the plugin
    /// path; read-only afterwards.
    /// </summary>
    public MaterialMaps Maps { get; }

    /// <summary>
    /// Keyed by material and renderer together, so the same material on two renderers gets two
    /// separate variants.
    /// </summary>
    readonly Dictionary<(Material, Renderer), Material> _causticVariants = new();
    readonly List<CausticRenderer> _causticRenderers = new();
    readonly List<string> _causticLog = new();
    readonly MaterialPropertyBlock _causticBlock = new();
    readonly Vector4[] _causticData = new Vector4[128];
    readonly Vector4[] _causticUploaded = new Vector4[128];
    /// <summary>
    /// Starts at -1, a value no list count can have.
    /// </summary>
    int _causticCount = -1;
    int _causticLogFrame = -100000;
    readonly List<Renderer> _rippleWater = new();
    readonly Vector4[] _rippleData = new Vector4[64];
    readonly Vector4[] _rippleUploaded = new Vector4[64];
    readonly float[] _rippleDist = new float[32];
    int _rippleCount = -1;
    readonly HashSet<Material> _atlasProxies = new();
    /// <summary>
    /// Any difference in one of the seven key parts, including either MaterialParams or the
    /// nullable second one, yields a separate cached variant.
    /// </summary>
    readonly Dictionary<
        (Material, MaterialParams, MaterialParams?, bool, int, bool, int),
        Material
    > _atlasVariants = new();
    readonly Dictionary<Material, Material> _materialCache = new();
    readonly HashSet<string> _loggedLayouts = new();
    readonly List<GameObject> _proxyObjects = new();
    readonly List<DynamicProxy> _dynamic = new();
    readonly HashSet<DynamicProxy> _dirty = new();
    readonly List<DynamicProxy> _active = new();
    /// <summary>
    /// Same seven-part key as the atlas variants, extended by a string, so one atlas variant can
    /// split into several named parts.
    /// </summary>
    readonly Dictionary<
        ((Material, MaterialParams, MaterialParams?, bool, int, bool, int), string),
        Material
    > _atlasPartVariants = new();
    readonly Dictionary<Material, string> _atlasPartNames = new();
    readonly Dictionary<Material, Material> _atlasPartOriginals = new();
    readonly Dictionary<Material, Renderer> _atlasPartSources = new();
    public readonly List<MeshRenderer> GlowMeshCandidates = new();
    public readonly List<Light> Lights = new();
    readonly HashSet<Light> _lightSet = new();
    readonly List<Light> _lightScratch = new();
    public readonly List<Renderer> SkyRenderers = new();
    readonly HashSet<Light> _buildLights = new();
    readonly HashSet<Renderer> _known = new();
    readonly Queue<Renderer> _deferred = new();
    readonly Queue<(DynamicProxy, int)> _reAddQueue = new();
    readonly HashSet<Mesh> _meshesInRtas = new();
    readonly Dictionary<Mesh, int> _meshFirstFrame = new();
    readonly HashSet<DynamicProxy> _mirroredLogged = new();
    readonly HashSet<DynamicProxy> _probed = new();
    readonly Dictionary<Material, Material> _playerMaterialCache = new();
    readonly HashSet<Material> _twoSidedProxies = new();
    readonly HashSet<Material> _skyWallProxies = new();
    public readonly Dictionary<Renderer, Bounds> OrbFixtures = new();
    public readonly HashSet<Light> StaticEnclosed = new();
    readonly Dictionary<Vector3Int, List<Light>> _lightGrid = new();
    readonly List<Light> _lightCandidates = new();
    public readonly Dictionary<Light, Bounds> FixtureBounds = new();

    /// <summary>
    /// Defaults to 1 and can only be changed from inside this class.
    /// </summary>
    public float SkyWallShare { get; private set; } = 1f;

    /// <summary>
    /// Six planes, the count Unity uses for a camera frustum.
    /// </summary>
    readonly Plane[] _cutPlanes = new Plane[6];
    readonly Dictionary<Renderer, Bounds> _cutBounds = new();
    readonly Dictionary<Renderer, CutEntry> _cutIn = new();
    readonly List<Renderer> _cutGone = new();
    readonly List<Displaced> _displaced = new();
    readonly List<Material> _dispMats = new();
    int _kDisplace = -1;
    readonly HashSet<Material> _glowProxies = new();
    readonly Dictionary<(Material, Vector2), Material> _pathGlowProxies = new();
    readonly Dictionary<Material, (Material, Renderer)> _pathGlowSources = new();
    readonly Dictionary<ItemIdentifier, HeldMirror> _heldMirrors = new();
    readonly Dictionary<ItemIdentifier, Vector3> _itemGroundScale = new();
    readonly List<Material> _heldSrcMats = new(4);
    readonly List<Material> _heldCopyMats = new(4);
    readonly MaterialPropertyBlock _heldBlock = new();
    readonly List<LavaEntry> _lava = new();
    readonly HashSet<DynamicProxy> _lavaProxies = new();
    bool _lavaActive = true;
    readonly List<string> _lavaLog = new();
    readonly Dictionary<DynamicProxy, (Bounds, int)> _moverState = new();
    readonly List<(float, Bounds)> _moverCandidates = new();
    readonly List<DynamicProxy> _moverGone = new();
    public readonly HashSet<Light> OrbLights = new();
    public readonly HashSet<Light> OrbFixtureLights = new();
    readonly Dictionary<Renderer, List<Light>> _orbLightsByFixture = new();
    readonly HashSet<Renderer> _orbHolders = new();
    int _orbHoldersVersion = -1;
    readonly List<OrbShell> _orbShells = new();
    readonly HashSet<Renderer> _orbShellRenderers = new();
    float _orbShellGainApplied = -1f;
    readonly List<DynamicProxy> _playerProxies = new();
    readonly Dictionary<Material, Texture2D> _eyeMasks = new();
    readonly List<WeaponGlowLink> _glowLinks = new();
    readonly List<Material> _glowMats = new(4);
    readonly List<Material> _glowFpMats = new(4);
    readonly MaterialPropertyBlock _glowBlock = new();
    float _glowAppliedGain = -1f;
    readonly MaterialPropertyBlock _glowTpBlock = new();
    readonly Dictionary<long, PortalSide> _portalSides = new();
    readonly List<PortalSide> _portalSideList = new();
    /// <summary>
    /// Not readonly, unlike most buffers here, so the array itself may be replaced rather than only
    /// refilled.
    /// </summary>
    Vector4[] _portalRows = new Vector4[48];
    bool _portalRowsDirty = true;
    bool _portalQuadsDirty = true;
    Vector4[] _portalRowsPrev = new Vector4[48];
    bool _portalPrevStale = true;
    bool _portalPrevDirty = true;
    Vector4[] _portalQuadRows = new Vector4[48];
    Vector4[] _portalImageQuadRows = new Vector4[48];
    readonly Dictionary<ULTRAKILL.Portal.Portal, (int, bool)> _savedPortalRec = new();
    public readonly List<Material> PortalSkyMaterials = new();
    readonly List<ImageSide> _imageSides = new();
    readonly List<(Vector3, float, int)> _viewWork = new();
    readonly List<Vector3> _viewFwd = new();
    readonly List<Vector3> _viewUp = new();
    readonly List<int> _viewOrder = new();
    Vector4[] _portalFogRows = new Vector4[2];
    readonly Dictionary<Material, RainTarget> _rainBySource = new();
    readonly Dictionary<Material, RainTarget> _rainByProxy = new();
    readonly List<string> _scrollLog = new();
    readonly List<SdCandidate> _sdCandidates = new();
    readonly List<SdGroup> _sdGroups = new();
    readonly List<SdSource> _sdSources = new();
    readonly List<SdWatcher> _sdWatchers = new();
    readonly Dictionary<GameObject, SdWatcher> _sdWatcherByGo = new();
    readonly List<SdGroup> _sdDirtyGroups = new();
    readonly List<Material> _syncMats = new(8);
    readonly MaterialPropertyBlock _syncBlock = new();
    readonly List<DynamicProxy> _hot = new();
    readonly List<SyncedMaterial> _syncList = new();
    readonly List<Material> _ownMaterials = new();
    readonly List<TracedSubmesh> _materialChanges = new();
    readonly List<DynamicProxy> _hotDebris = new();
    readonly List<(Material, int)> _retiredMaterials = new();
    readonly Dictionary<Material, Material> _transparentCache = new();
    readonly HashSet<string> _bloodMaterials = new();
    readonly List<string> _transparentLog = new();
    readonly List<Renderer> _waterSources = new();
    readonly HashSet<DynamicProxy> _frostedProxies = new();
    bool _frostedOn = true;
    readonly Dictionary<Material, Material> _frostedCache = new();
    readonly HashSet<DynamicProxy> _veilProxySet = new();
    readonly Dictionary<Material, string> _enemyTypeOf = new();
    readonly Dictionary<Material, float> _atlasLit = new();
    /// <summary>
    /// Starts at int.MinValue, outside the range of likely signatures.
    /// </summary>
    int _unlitSignature = int.MinValue;
    readonly List<VeilEntry> _veils = new();
    readonly List<string> _veilLog = new();
    readonly Dictionary<Renderer, bool> _veilIn = new();
    readonly List<Renderer> _veilGone = new();
    readonly List<Material> _warmMaterials = new();
    readonly Dictionary<Mesh, Combined> _combined = new();
    readonly List<Group> _groups = new();
    readonly List<StaticSource> _staticSources = new();
    readonly List<Watcher> _watchers = new();
    readonly Dictionary<GameObject, Watcher> _watcherByObject = new();
    readonly List<Group> _dirtyGroups = new();
    readonly HashSet<GameObject> _toggles = new();
    readonly List<CheckpointWatch> _checkpoints = new();
    readonly List<GameObject> _pendingRoots = new();
    readonly List<(Mesh Mesh, int Frame)> _retired = new();
    readonly List<Transform> _chain = new(16);
    readonly HashSet<Slot> _foldedSlots = new();
    readonly Dictionary<(Mesh, int), LiftedSlot> _lifted = new();
    readonly HashSet<Renderer> _notedTransparent = new();

    /// <summary>
    /// motionCopy is optional; a null compute shader is handed straight to MotionVectors.
    /// </summary>
    public SceneProxies(
        ManualLogSource log,
        Shader proxyShader,
        int cameraCullingMask,
        ComputeShader motionCopy = null
    )
    {
        _log = log;
        Motion = new MotionVectors(motionCopy);
        _proxyShader = proxyShader;
        // Bits in ExcludedLayers are cleared from the camera's mask, so those layers fail
        // LayerIncluded unless they are layer 6 or 7.
        _cameraMask = cameraCullingMask & ~ExcludedLayers;
        // One shared material on the proxy shader, named so it is recognisable in logs and
        // debuggers.
        _disabledMaterial = new Material(proxyShader) { name = "UltraRT Disabled" };
        _classifier = new MaterialClassifier(log, MaterialOverrideFolders);
        // Published through a static so code holding no SceneProxies reference can reach the
        // classifier; a later instance overwrites it.
        MaterialClassifier.Current = _classifier;
        Maps = new MaterialMaps(
            log,
            Path.Combine(Paths.BepInExRootPath, "ultrart", "materials"),
            Paths.PluginPath
        );
    }

    /// <summary>
    /// Tests the layer's bit in the mask, but layers 6 and 7 pass regardless: with a mask of 0,
    /// layer 6 returns true and layer 5 false.
    /// </summary>
    bool LayerIncluded(int layer) =>
        ((_cameraMask >> layer) & 1) != 0 || layer == 6 || layer == 7;

    /// <summary>
    /// Returns false at the first rule that rejects the material; only a material surviving every
    /// check is traced.
    /// </summary>
    static bool Traceable(Material m)
    {
        if (m == null || m.shader == null)
            return false;
        // Queue 3000 and above is Unity's transparent range, so anything drawn there is never
        // traced.
        if (m.renderQueue >= 3000)
            return false;
        if (TransparentSource(m) || TransparentOverlays.IsOverlay(m))
            return false;
        if (BlendedVeil(m))
            return false;
        string sh = m.shader.name;
        if (sh.StartsWith("ULTRAKILL/Bloodstain"))
            return false;
        // Catches Standard materials whose name contains "Glow" in any case, such as "LampGLOW".
        if (sh == "Standard" && m.name.IndexOf("Glow", StringComparison.OrdinalIgnoreCase) >= 0)
            return false;
        // These substring tests are case-sensitive, unlike the Glow check above.
        return !sh.Contains("Particles")
            && !sh.Contains("Additive")
            && !sh.Contains("Skybox")
            && !sh.Contains("Sprite")
            && !sh.Contains("Stencil")
            && !sh.StartsWith("Hidden/ProBuilder");
    }

    ///Alpha-blended Master materials below the transparent queue that don't
    ///write depth: left to the game's own pass instead of being traced.
    internal static bool BlendedVeil(Material m)
    {
        if (m == null || m.shader == null)
            return false;
        // Result is memoised per material; later calls skip the keyword and property reads.
        if (VeilCache.TryGetValue(m, out bool veil))
            return veil;
        // Past 20000 entries the whole cache is dropped rather than trimmed, bounding memory;
        // following calls simply recompute.
        if (VeilCache.Count > 20000)
            VeilCache.Clear();
        // Queue must lie strictly between 2500 and 3000 (2501 to 2999), with transparency on,
        // depth writes and every listed alpha-test keyword off, and _BlendMode rounding to 2; lava
        // materials are excluded.
        veil =
            m.shader.name == "ULTRAKILL/Master"
            && m.renderQueue > 2500
            && m.renderQueue < 3000
            && m.IsKeywordEnabled("TRANSPARENCY")
            && !m.IsKeywordEnabled("_ZWRITE_ON")
            && !m.IsKeywordEnabled("ALPHA_TEST")
            && !m.IsKeywordEnabled("_ALPHATEST_ON")
            && !m.IsKeywordEnabled("_ALPHA_TEST")
            && m.HasProperty("_BlendMode")
            && Mathf.RoundToInt(m.GetFloat("_BlendMode")) == 2
            && !LavaClassifier.IsLava(m);
        // Logged only when freshly computed, so a material is listed at most once per cache
        // lifetime, and the list stops growing at 24 names.
        if (veil && VeilLog.Count < 24)
            VeilLog.Add($"'{m.name}' q{m.renderQueue}");
        // The assignment stores the result and returns it in one step.
        return VeilCache[m] = veil;
    }

    ///Transparent light-pillar beams, treated as veils when beam veils are on.
    internal static bool BeamVeil(Material m)
    {
        // With beam veils off the answer is false before the cache is read or written, so entries
        // cached while the switch was on return unchanged once it is turned back on.
        if (m == null || m.shader == null || !Veils.beams)
            return false;
        if (BeamVeilCache.TryGetValue(m, out bool veil))
            return veil;
        if (BeamVeilCache.Count > 20000)
            BeamVeilCache.Clear();
        // Queue 3000 to 3999 and a name starting with "LightPillar" in any case; _BlendMode may
        // round to 2 or 3, so a stored 2.6 rounds to 3 and is accepted.
        veil =
            m.shader.name == "ULTRAKILL/Master"
            && m.renderQueue >= 3000
            && m.renderQueue < 4000
            && m.name.StartsWith("LightPillar", StringComparison.OrdinalIgnoreCase)
            && m.IsKeywordEnabled("TRANSPARENCY")
            && !m.IsKeywordEnabled("_ZWRITE_ON")
            && m.HasProperty("_BlendMode")
            && (
                Mathf.RoundToInt(m.GetFloat("_BlendMode")) == 2
                || Mathf.RoundToInt(m.GetFloat("_BlendMode")) == 3
            );
        return BeamVeilCache[m] = veil;
    }

    /// <summary>
    /// True when either veil test accepts the material; both share the caching described above.
    /// </summary>
    internal static bool PortalVeil(Material m) => BlendedVeil(m) || BeamVeil(m);

    void LogVeils()
    {
        // Nothing new was recorded, so the costly scan of every renderer is skipped.
        if (VeilLog.Count == 0)
            return;
        _log.LogInfo(
            "Blended veils left to the game's own pass (not traced): " + string.Join(", ", VeilLog)
        );
        // Cleared before the scan; BlendedVeil calls in the loop below may record materials not
        // yet cached, and those wait for the next call.
        VeilLog.Clear();
        int shown = 0;
        // Includes inactive objects and skips sorting, so veils on hidden renderers are reported
        // too.
        foreach (
            Renderer r in Object.FindObjectsByType<Renderer>(
                FindObjectsInactive.Include,
                FindObjectsSortMode.None
            )
        )
        {
            Material[] mats = r.sharedMaterials;
            if (!mats.Any(BlendedVeil))
                continue;
            // The counter rises for each veil renderer but only the first six are printed; the
            // loop still visits every renderer.
            if (shown++ < 6)
                _log.LogInfo(
                    $"  veil renderer '{GameControlPath(r.transform)}' {r.GetType().Name} L{r.gameObject.layer} "
                    + $"active={r.gameObject.activeInHierarchy} enabled={r.enabled} static={r.isPartOfStaticBatch} "
                    + $"centre={r.bounds.center:F0} size={r.bounds.size:F0} mats ["
                    + string.Join(
                        ", ",
                        mats.Select(m =>
                            m != null
                                ? $"{m.name} ({m.shader?.name} q{m.renderQueue} kw {string.Join(" ", m.shaderKeywords)})"
                                : "-"
                        )
                    )
                    + "]"
                );
        }
    }
}
