/*
 * Holds the per-instance state of the Plugin partial class and the default value of each field.
 * The other parts of Plugin read and write these fields, so every member here is shared across
 * them within one instance. Most fields are feature switches and tuning numbers, caches keyed by
 * Unity objects, preallocated arrays and lists reused between calls, and counters that start at
 * sentinel values. Field initializers run before any Plugin method body, so each default below is
 * already in place when a method first reads it. The readonly collections keep the same instance
 * unless a constructor reassigns them, so later code can only clear or refill them.
 */
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// A Dictionary allows one Colour per Material key, so storing a material a second time
        /// needs an indexer write, because Add would throw on the duplicate key.
        /// </summary>
        readonly Dictionary<Material, Color> _coneOriginal = new Dictionary<Material, Color>();
        float _coneApplied = 1f;
        readonly List<BenchRun> _benchRuns = new List<BenchRun>();
        /// <summary>
        /// The negative start value differs from any non-negative time reading, so it can be told
        /// apart from a real timestamp.
        /// </summary>
        float _benchSettle = -1f;
        float _benchIdleMin = 20f;
        /// <summary>
        /// The value tuple names its elements fp and img, so code can read entry.fp and entry.img
        /// instead of Item1 and Item2; each LoadCheck key holds at most one pair.
        /// </summary>
        readonly Dictionary<Bench.LoadCheck, (Bench.SceneFingerprint fp, Color32[] img)> _validateRefs = new Dictionary<Bench.LoadCheck, (Bench.SceneFingerprint fp, Color32[] img)>();
        /// <summary>
        /// Values are typed as object so that fields of any type fit in the one map; value-type
        /// field values are boxed when stored here.
        /// </summary>
        readonly Dictionary<System.Reflection.FieldInfo, object> _variantPluginRestore = new Dictionary<System.Reflection.FieldInfo, object>();
        readonly RadianceCacheSettings _cacheSettings = new RadianceCacheSettings();
        readonly CineSettings _cine = new CineSettings();
        readonly List<Cinematics.CineKey> _cineKeys = new List<Cinematics.CineKey>();
        /// <summary>
        /// Starts true, so the first read finds the flag already set without any earlier step
        /// setting it.
        /// </summary>
        bool _cineSplineDirty = true;
        /// <summary>
        /// -1 is not a valid list index, so using this value to index _cineKeys before a selection
        /// is made would throw.
        /// </summary>
        int _cineSel = -1;
        bool _cineShowHelp = true;
        /// <summary>
        /// -1 is outside every valid index, the same as _cineSel.
        /// </summary>
        int _cineLoadIndex = -1;
        Quaternion _cinePrevRot = Quaternion.identity;
        /// <summary>
        /// int.MinValue is far outside the range of ordinary small mask values, so it stands apart
        /// from any mask value actually saved.
        /// </summary>
        int _cineSavedHudMask = int.MinValue;
        bool _cineSavedPlayerModel = true;
        readonly List<Canvas> _cineCanvases = new List<Canvas>();
        float _cineSavedSpeed = 1f;
        Vector3 _cineEye = new Vector3(0f, 1f, 0f);
        /// <summary>
        /// float.MaxValue is greater than every other finite float, so any finite value compares
        /// below this starting value.
        /// </summary>
        float _cinePlayerLastT = float.MaxValue;
        readonly List<Collider> _cineShopTriggers = new List<Collider>();
        readonly List<GameObject> _cineShopCanvases = new List<GameObject>();
        readonly List<Renderer> _cineHiddenPlayerRenderers = new List<Renderer>();
        bool _cinePortalSetup = true;
        float _primaryAmbient = 0.5f;

        /// <summary>
        /// Holds 1024 entries, four times the 256 slots used by the per-light arrays below; the
        /// field is not readonly, so the array can be replaced as well as refilled.
        /// </summary>
        Vector4[] _lightData = new Vector4[1024];
        /// <summary>
        /// Same length as _lightData; the two arrays are separate instances, so writing into one
        /// leaves the other unchanged.
        /// </summary>
        Vector4[] _lightDataGpu = new Vector4[1024];
        /// <summary>
        /// 256 masks of 32 bits each, one per slot in the 256-entry light arrays.
        /// </summary>
        uint[] _lightMasks = new uint[256];
        bool _preLinearLights = true;
        /// <summary>
        /// The initial capacity of 256 lets the list hold that many lights before it has to
        /// reallocate.
        /// </summary>
        List<Light> _activeLights = new List<Light>(256);
        bool _viewEnabled = true;
        float _scale = 0.5f;
        int _lastMode = -1;
        /// <summary>
        /// Starting ten frames below zero makes the gap to frame 0 equal to 10 rather than 0.
        /// </summary>
        int _ptPrewarmFrame = -10;
        bool _imgPrewarmFirst = true;
        readonly ReflectionSettings _reflSettings = new ReflectionSettings();
        readonly long[] _glTicks = new long[12];
        readonly List<Light> _mediumOnly = new List<Light>();
        readonly float[] _lightMedium = new float[256];
        readonly Dictionary<Light, Vector4> _fixtureLifts = new Dictionary<Light, Vector4>();
        int _fixtureLiftVersion = -1;
        bool _fixtureLift = true;
        float _orbLightScale = 0.5f;
        /// <summary>
        /// Copied from SceneProxies.OrbShellGain when the instance is created; changing this field
        /// later does not alter that source value.
        /// </summary>
        float _orbShellGain = SceneProxies.OrbShellGain;
        int _rtTracedFrame = -100;
        /// <summary>
        /// Shares the 256 length of _lightMedium, _packedLights, _lightIds and _lightMasks, so one
        /// index addresses matching slots in all of them.
        /// </summary>
        readonly bool[] _lightPlaced = new bool[256];
        readonly HashSet<Light> _loggedOn = new HashSet<Light>();
        readonly List<Light> _loggedOff = new List<Light>();
        readonly EmissiveLightSettings _emissiveSettings = new EmissiveLightSettings();
        readonly Light[] _packedLights = new Light[256];
        readonly LightSamplingSettings _lightSamplingSettings = new LightSamplingSettings();
        Vector4 _lastSkyTint = Vector4.one;
        Vector4 _lastSkyParams = Vector4.zero;
        bool _displace = true;
        float _displaceRange = 40f;
        bool _portals = true;
        int _portalHops = 3;
        int _portalCheapHops = 4;
        Matrix4x4 _fbViewProj = Matrix4x4.identity;
        int _fbMode = -1;
        int _fbFrame = -10;
        int _portalInfHops = 12;
        bool _portalRasterTrim = true;
        bool _portalRasterSkip = true;
        bool _warmHitGroups = true;
        int _playerRays = 15;
        float _v1Glow = 2.5f;
        float _v1WeaponGlow = 1f;
        float _v1EyeGlow = 2.5f;
        bool _v1HeldItem = true;
        float _v1HeldSize = 0.35f;
        int _recordedFrame = -1;
        /// <summary>
        /// 0xFFFFFFFE equals uint.MaxValue minus one, so in unchecked arithmetic adding 1 gives
        /// uint.MaxValue and adding 2 wraps around to 0.
        /// </summary>
        uint _upsampledFrame = 0xFFFFFFFEu;
        bool _reflBypassRR = true;
        bool _mergeStaticDynamic = true;
        float _lightRadius = 0.15f;
        float _relightFalloff = 1f;
        float _relightFillCut = 1f;
        float _relightAmbientCut = 1f;
        float _relightExposure = 1.5f;
        float _relightWhite = 3f;
        bool _fixtureShadows = true;
        public int _auxEvery = 1;
        float _guardX = 0.04f;
        bool _guardActive = true;
        Vector2 _guardScale = Vector2.one;
        /// <summary>
        /// Maps each source texture to one RenderTexture; a RenderTexture holds GPU memory that the
        /// garbage collector does not reclaim promptly, so entries removed from this map still need
        /// their textures released.
        /// </summary>
        readonly Dictionary<Texture, RenderTexture> _skyLatLong = new Dictionary<Texture, RenderTexture>();
        readonly Dictionary<Texture, RenderTexture> _cubeLatLong = new Dictionary<Texture, RenderTexture>();
        readonly HashSet<GameObject> _spawnSeen = new HashSet<GameObject>();
        float _lastTraceScale = -1f;
        bool _cutoutPass = true;
        bool _rrOwnList = true;
        bool _rrSpecHit = true;
        bool _rrLinear = true;
        float _rrJitterSign = -1f;
        float _rrOutScale = 1f;
        int _rrJitterPhases = 64;
        int _rrGen = -1;
        /// <summary>
        /// The same 0xFFFFFFFE start as _upsampledFrame, with the same wrap-around behaviour.
        /// </summary>
        uint _rrFrame = 0xFFFFFFFEu;
        bool _rrRemodulate = true;
        float _rrDemodSharpness = 30f;
        float _rrDemodMaxWeight = 4f;
        bool _rrFrontEmitters = true;
        bool _rrEmitOutside = true;
        bool _rrWarm = true;
        float _rrWarmSince = -1f;
        readonly EffectGeometrySettings _fxgSettings = new EffectGeometrySettings();
        readonly EffectLightSettings _effectSettings = new EffectLightSettings();
        readonly int[] _lightIds = new int[256];
        bool _effectLightsEnabled = true;
        readonly EnemyGlowSettings _enemyGlowSettings = new EnemyGlowSettings();
        readonly List<GlowPart> _glowParts = new List<GlowPart>();
        /// <summary>
        /// The key pairs a mesh with a material, so one mesh drawn with two different materials
        /// gets two separate GlowInfo entries.
        /// </summary>
        readonly Dictionary<KeyValuePair<Mesh, Material>, GlowInfo> _glowInfo = new Dictionary<KeyValuePair<Mesh, Material>, GlowInfo>();
        readonly List<SceneProxies.TracedSubmesh> _glowSubs = new List<SceneProxies.TracedSubmesh>();
        readonly List<SkinnedMeshRenderer> _glowSources = new List<SkinnedMeshRenderer>();
        readonly List<KeyValuePair<float, GlowPart>> _glowNear = new List<KeyValuePair<float, GlowPart>>();
        string _glowKey = "";
        bool _enemyOutlines = true;
        bool _enemyOutlinesDefault = true;
        readonly AutoExposureSettings _aeSettings = new AutoExposureSettings();
        int _denoiseCompositeKernel = -1;
        int _aeLastFrame = -10;
        float _tonemapCurve = 2f;
        float _tonemapSat = 0.8f;
        float _tonemapKnee = 0.75f;
        float _tonemapHue = 0.5f;
        float _tonemapToe = 0.6f;
        float _tonemapToeEnd = 0.25f;
        bool _outputDither = true;
        bool _smoothGlow = true;
        readonly Dictionary<Texture, FilterMode> _glowTexOriginal = new Dictionary<Texture, FilterMode>();
        readonly HashSet<Texture> _glowTextures = new HashSet<Texture>();
        int _glowSpriteScene = -1;
        readonly Dictionary<Light, HandedLight> _handed = new Dictionary<Light, HandedLight>();
        readonly Dictionary<KeyValuePair<Transform, string>, Vector3> _handPower = new Dictionary<KeyValuePair<Transform, string>, Vector3>();
        readonly Dictionary<KeyValuePair<Transform, string>, float> _handAir = new Dictionary<KeyValuePair<Transform, string>, float>();
        /// <summary>
        /// OrdinalIgnoreCase makes names that differ only in letter case, such as "Arm" and "arm",
        /// the same key.
        /// </summary>
        readonly Dictionary<string, List<KeyValuePair<Bounds, Vector4>>> _handBaked = new Dictionary<string, List<KeyValuePair<Bounds, Vector4>>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Case-insensitive like _handBaked, so adding a name in another casing does not grow the
        /// set.
        /// </summary>
        readonly HashSet<string> _handParts = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        int _handKeyOvVersion = -1;
        int _handKeyToggle = -1;
        int _handKeyLights = -1;
        /// <summary>
        /// NaN compares unequal to every float, including another NaN, so an equality test against
        /// this starting value always fails until a real number is stored.
        /// </summary>
        float _handKeyGain = float.NaN;
        /// <summary>
        /// NaN start, the same as _handKeyGain.
        /// </summary>
        float _handKeyTint = float.NaN;
        int _handLightsCount = -1;
        readonly HashSet<Light> _handSeen = new HashSet<Light>();
        readonly HashSet<Light> _handRuled = new HashSet<Light>();
        bool _handoverOn = true;
        float _handoverGain = 1f;
        float _handoverTint = 0.85f;
        readonly Dictionary<string, PartTint> _handTintParts = new Dictionary<string, PartTint>(StringComparer.OrdinalIgnoreCase);
        readonly List<KeyValuePair<Material, Color>> _handTintPending = new List<KeyValuePair<Material, Color>>();
        readonly Dictionary<Material, Color> _handTinted = new Dictionary<Material, Color>();
        bool _hdrHighlights = true;
        float _hdrEmissive = 2f;
        float _hdrGameSurfaces = 2f;
        float _hdrSky = 1f;
        float _hdrEffects = 2.5f;
        /// <summary>
        /// Six double slots, filled in place rather than reallocated.
        /// </summary>
        double[] _hdrInfo = new double[6];
        /// <summary>
        /// A fixed 8192-byte buffer that is reused; the readonly field keeps the same array for the
        /// life of the instance.
        /// </summary>
        readonly byte[] _hdrLogBuf = new byte[8192];
        /// <summary>
        /// Two fields declared on one line: _hdrFxLo starts at 0.6 and _hdrFxHi at 1.
        /// </summary>
        float _hdrFxLo = 0.6f, _hdrFxHi = 1f;
        float _hdrBloom = 1f;
        float _hdrGainMax = 16f;
        float _hdrSaturation = 0.3f;
        bool _hdrGamma22 = true;
        bool _hdrNative = true;
        float _hdrNativeTolLo = 0.025f;
        float _hdrNativeTolHi = 0.08f;
        float _hdrToneMode = 3f;
        float _hdrToneTail = 1.5f;
        int _hdrNativeFrame = -1;
        int _hdrSceneKernel = -1;
        int _hdrLateFrameNo = -1;
        bool _keysLive = true;
        readonly HashSet<Light> _lavaLights = new HashSet<Light>();
        readonly List<(Bounds, Color)> _lavaZones = new List<(Bounds, Color)>();
        int _lavaLightsVersion = -1;
        int _lavaLightsCount = -1;
        readonly Dictionary<Light, LightResolved> _resolved = new Dictionary<Light, LightResolved>();
        readonly List<Light> _resolvedDrop = new List<Light>();
        int _resolvedFixtureVersion = -1;
        int _resolvedToggleVersion = -1;
        int _resolvedPowerVersion = -1;
        /// <summary>
        /// A list of pairs rather than a dictionary, so it can hold the same name more than once
        /// and keeps insertion order.
        /// </summary>
        readonly List<KeyValuePair<string, float>> _classToggles = new List<KeyValuePair<string, float>>();
        /// <summary>
        /// Policy names are matched without regard to case, as in the other OrdinalIgnoreCase maps.
        /// </summary>
        readonly Dictionary<string, LightPolicy> _variantPolicies = new Dictionary<string, LightPolicy>(StringComparer.OrdinalIgnoreCase);
        readonly HashSet<string> _censusDone = new HashSet<string>();
        readonly List<KeyValuePair<string, float>> _variantEmitters = new List<KeyValuePair<string, float>>();
        readonly List<KeyValuePair<string, Vector2>> _variantGlow = new List<KeyValuePair<string, Vector2>>();
        string _emitterKey = "";
        readonly Dictionary<Material, bool> _pathGlowMaterials = new Dictionary<Material, bool>();
        readonly Dictionary<string, List<FitPose>> _fitPoses = new Dictionary<string, List<FitPose>>();
        bool _lightOverrides = true;
        int _ovCacheVersion = -1;
        /// <summary>
        /// Each light maps to one (string, Vector3) value tuple; reading an entry copies both parts
        /// out.
        /// </summary>
        readonly Dictionary<Light, (string, Vector3)> _lightIdentity = new Dictionary<Light, (string, Vector3)>();
        readonly Dictionary<string, Renderer> _addBind = new Dictionary<string, Renderer>();
        int _addBindVersion = -1;
        int _addBindHierVersion = -1;
        bool _editShowAll = true;
        float _editSaveAt = -1f;
        bool _movers = true;
        bool _moverOthers = true;
        float _lowSideLightDeg = 10f;
        readonly Vector4[] _moverData = new Vector4[32];
        bool _playerSplit = true;
        bool _eyeLightsUnshadowed = true;
        readonly HashSet<Light> _globalLights = new HashSet<Light>();
        int _particleSoftKinds = 7;
        bool _particleSoftScanned = true;
        readonly PathTraceSettings _ptSettings = new PathTraceSettings();
        readonly Dictionary<Light, bool> _playerLightCache = new Dictionary<Light, bool>();
        int _playerLightCacheVersion = -1;
        bool _rainOn = true;
        bool _texScroll = true;
        bool _portalLights = true;
        int _portalLightMax = 16;
        float _portalLightLoopSpan = 100f;
        bool _portalLightGuards = true;
        float _portalHandedGain = 1f;
        readonly List<SceneProxies.PortalImage> _portalImages = new List<SceneProxies.PortalImage>();
        readonly List<(int, SceneProxies.PortalImage, float, int)> _portalCandidates = new List<(int, SceneProxies.PortalImage, float, int)>();
        /// <summary>
        /// Not readonly, unlike the sets around it, so this reference and _portalLightNow can be
        /// reassigned to other set instances.
        /// </summary>
        HashSet<int> _portalLightPrev = new HashSet<int>();
        HashSet<int> _portalLightNow = new HashSet<int>();
        readonly HashSet<int> _portalLightLoggedPairs = new HashSet<int>();
        int _portalLightLogged = -1;
        readonly List<PortalSource> _portalGhosts = new List<PortalSource>();
        readonly List<Light> _handedOff = new List<Light>();
        readonly Dictionary<int, (float, bool)> _portalLightSight = new Dictionary<int, (float, bool)>();
        readonly Dictionary<int, string> _portalLightBlocker = new Dictionary<int, string>();
        readonly Dictionary<int, bool> _portalOpaqueCollider = new Dictionary<int, bool>();
        /// <summary>
        /// A fixed buffer of 16 hits; a non-allocating Unity physics query that writes into it can
        /// return at most 16 results.
        /// </summary>
        readonly RaycastHit[] _portalSightHits = new RaycastHit[16];
        float _grazingMatch = 0.02f;
        readonly List<Vector3> _portalViews = new List<Vector3>();
        readonly List<Vector3> _portalViewFwd = new List<Vector3>();
        readonly List<Vector3> _portalViewUp = new List<Vector3>();
        readonly Vector4[] _portalViewRows = new Vector4[16];
        int _portalPrevFrame = -10;
        QualityPreset _cliPreset = QualityPreset.Custom;
        readonly double[] _rayCountSum = new double[8];
        string _rayCountLabel = "";
        int _kRemodDemod = -1;
        int _kRemodFinish = -1;
        readonly LightShaftSettings _shaftSettings = new LightShaftSettings();
        /// <summary>
        /// 512 Vector4 entries, preallocated so that filling the array does not allocate.
        /// </summary>
        readonly Vector4[] _volCone = new Vector4[512];
        int _shaftsFrame = -100;
        int _housingVersion = -1;
        /// <summary>
        /// 672 Vector4 entries, a different length from _volCone, so the two arrays cannot share
        /// index bounds.
        /// </summary>
        readonly Vector4[] _volBeams = new Vector4[672];
        readonly List<(float d, LightShafts.BeamHull h)> _beamPick = new List<(float d, LightShafts.BeamHull h)>();
        readonly List<LightShafts.BeamHull> _beamDrawn = new List<LightShafts.BeamHull>();
        readonly Dictionary<Shader, int> _beamPass = new Dictionary<Shader, int>();
        /// <summary>
        /// Three render target identifiers are held in one preallocated array.
        /// </summary>
        readonly RenderTargetIdentifier[] _beamCamTargets = new RenderTargetIdentifier[3];
        bool _relightLinear = true;
        float _sunAngle = 0.5f;
        bool _skySampling = true;
        float _skyScale = 1f;
        float _relightRef = 0.3f;
        bool _skyGI = true;
        float _lastLinear = -1f;
        readonly StainedGlassSettings _sgSettings = new StainedGlassSettings();
        readonly List<SgWindow> _sgWindows = new List<SgWindow>();
        /// <summary>
        /// Starts as an empty array and is not readonly, so it has to be replaced before any
        /// element can be stored.
        /// </summary>
        Vector4[] _sgData = new Vector4[0];
        readonly List<(float key, SgWindow win)> _sgOrder = new List<(float key, SgWindow win)>();
        float _sgSkyLuma = -1f;
        float _sgDayLogged = -1f;
        /// <summary>
        /// The key is a (Texture, Color) value tuple, so the same texture paired with two different
        /// colours gives two separate entries.
        /// </summary>
        readonly Dictionary<(Texture, Color), bool> _sgColourful = new Dictionary<(Texture, Color), bool>();
        int _kStainClear = -1;
        int _kStainInsert = -1;
        readonly Vector4[] _stainViews = new Vector4[8];
        float _stainSide = -1f;
        int _lastActiveTransparent = -1;
        bool _transRect = true;
        bool _transRectLastInView = true;
        string _transRectWidestLogged = "";
        float _coneCoverOverride = -1f;
        bool _veilMiniRtas = true;
        readonly VfxSettings _vfxSettings = new VfxSettings();
        Vector2 _vfxHdrScale = Vector2.one;
        int _vfxLastFrame = -10;
        readonly List<(Bounds, Color)> _vfxLava = new List<(Bounds, Color)>();
        readonly List<Vector4> _vfxFlames = new List<Vector4>();
        readonly List<Explosion> _vfxExplosions = new List<Explosion>(4);
        readonly List<(Renderer, int)> _debrisPending = new List<(Renderer, int)>();
        /// <summary>
        /// -1e9 sits far below any real time value, so the gap from it to the current time is very
        /// large.
        /// </summary>
        float _debrisTime = -1e9f;
        bool _vmEnabled = true;
        int _vmSamples = 1;
        float _vmMaxHistory = 32f;
        float _vmMaxHistoryRefl = 12f;
        float _vmClampK = 3f;
        float _vmFastSigma = 3f;
        float _vmFastTol = 0.3f;
        float _vmFastTolChange = 0.1f;
        int _vmCandidates = 16;
        int _vmAtrous = 3;
        float _vmDepthTol = 0.03f;
        bool _vmCheckerboard = true;
        bool _vmStableRefl = true;
        float _vmReflGraze = 0.5f;
        bool _vmSkinnedMotion = true;
        float _vmNdlPow = 2.2f;
        int _vmTraceFrame = -1;
        bool _vmNeedsClear = true;
        /// <summary>
        /// Unity layer indices run from 0 to 31, and 24 falls inside that range.
        /// </summary>
        int _vmGroundLayer = 24;
        /// <summary>
        /// One VmSkin per SkinnedMeshRenderer, keyed by the renderer object.
        /// </summary>
        readonly Dictionary<SkinnedMeshRenderer, VmSkin> _vmSkins = new Dictionary<SkinnedMeshRenderer, VmSkin>();
        /// <summary>
        /// Holds GraphicsBuffer objects, which own GPU memory that the garbage collector does not
        /// free promptly.
        /// </summary>
        readonly List<GraphicsBuffer> _vmDisposeNext = new List<GraphicsBuffer>();
        int _vmKCopyVerts = -1;
        readonly List<Renderer> _vmRenderers = new List<Renderer>();
        readonly List<VmDraw> _vmDraws = new List<VmDraw>();
        readonly Dictionary<Renderer, Matrix4x4> _vmPrevMV = new Dictionary<Renderer, Matrix4x4>();
        readonly Dictionary<Material, Material> _vmMaterials = new Dictionary<Material, Material>();
        readonly List<Vector4> _vmMatTable = new List<Vector4>();
        bool _vmMatDirty = true;
        /// <summary>
        /// Two slots per history texture; _vmHDirect, _vmHRefl and _vmHGeo use the same two-slot
        /// layout.
        /// </summary>
        readonly RenderTexture[] _vmHLight = new RenderTexture[2];
        readonly RenderTexture[] _vmHDirect = new RenderTexture[2];
        readonly RenderTexture[] _vmHRefl = new RenderTexture[2];
        readonly RenderTexture[] _vmHGeo = new RenderTexture[2];
        /// <summary>
        /// Five render target identifiers are preallocated for a multiple-render-target binding.
        /// </summary>
        readonly RenderTargetIdentifier[] _vmMrt = new RenderTargetIdentifier[5];
        /// <summary>
        /// Declared internal, so any code in the assembly can read these four running totals, not
        /// only Plugin.
        /// </summary>
        internal readonly long[] VmStatTotals = new long[4];
        int _vmLastStampFrame = -1;
        readonly VolumetricsSettings _volSettings = new VolumetricsSettings();
        int _volLastFrame = -10;
        readonly uint[] _volSkip = new uint[8];
        /// <summary>
        /// An x coordinate of 1e9 places this start position very far from typical scene
        /// coordinates near the origin.
        /// </summary>
        Vector3 _volSurveyPos = new Vector3(1e9f, 0f, 0f);
        readonly HashSet<string> _volSkipLogged = new HashSet<string>();
        readonly WaterImpulseSettings _waterImpulseSettings = new WaterImpulseSettings();
        /// <summary>
        /// The three ring arrays share the MaxWaterRings length, so any index that is valid in one
        /// is valid in the others.
        /// </summary>
        readonly WaterRing[] _waterRings = new WaterRing[MaxWaterRings];
        int _waterRingsUploaded = -1;
        readonly Vector4[] _waterRingA = new Vector4[MaxWaterRings];
        readonly Vector4[] _waterRingB = new Vector4[MaxWaterRings];
        /// <summary>
        /// The initial capacity of 4 lets the list hold four explosions before it has to
        /// reallocate.
        /// </summary>
        readonly List<Explosion> _waterExplosions = new List<Explosion>(4);
        readonly WetSettings _wetSettings = new WetSettings();
    }
}
