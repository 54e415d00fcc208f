/*
 * Holds the plugin's per-instance state and three runtime features. The first scales light pillar
 * cone colors while the view is ray traced. The second reads benchmark options from the command
 * line and starts a benchmark suite. The third polls the recorder hotkeys. UpdateConeGain and
 * RestoreCones share the saved-color map and the applied-gain value, so any scaled color can be
 * rebuilt from its saved original. StartBenchIfRequested parses arguments and creates the recorder
 * first; only when a run or server directory was given does it install Harmony save protection,
 * set BenchSafety.Active and start RunSuite. UpdateRecorder stays idle while that flag is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UltraRT.Bench;
using UltraRT.Cinematics;

namespace UltraRT
{
    [BepInPlugin("ooo.pelnolor.ultrart", "UltraRT", "0.3.0")]
    [BepInDependency("com.eternalUnion.pluginConfigurator", BepInDependency.DependencyFlags.SoftDependency)]
    public partial class Plugin : BaseUnityPlugin
    {
        private bool _relightForce;
        private Dictionary<string, Dictionary<FieldInfo, object>> _benchModeVariant;
        private const int CacheDebugModeBase = 100;
        private RadianceCache _radianceCache;
        private bool _cacheDue;
        private CineState _cineState;
        private CineSpline _cineSpline;
        private string _cineName;
        private CinePathFile _cineMeta;
        private bool _cineHideOverlay;
        private float _cineNewArmed;
        private CineSample _cineCur;
        private float _cineYaw;
        private float _cinePitch;
        private float _cineRoll;
        private Vector2 _cineJitter;
        private bool _cineProjSet;
        private float _cinePlayT;
        private bool _cineHooked;
        private bool _cineOwnsControl;
        private bool _cineBench;
        private Vector3 _cinePrevPos;
        private CamPose _cineSavedPose;
        private float _cineSavedFov;
        private Vector3 _cineSavedCamLocalPos;
        private Quaternion _cineSavedCamLocalRot;
        private Camera _cineHudCam;
        private bool _cineSavedVm;
        private bool _cineCanvasesHidden;
        private bool _cineSpeedSet;
        private object _cineSavedBlind;
        private object _cineSavedInvincible;
        private bool _cineCheatsSet;
        private bool _cinePlayerDriven;
        private bool _cineShowPlayer;
        private bool _cineShowPlayerMask;
        private bool _cinePlayerRestart;
        private Vector3 _cinePlayerVel;
        private Animator _cinePlayerAnimator;
        private const int PlayerModelLayer = 30;
        private bool _cineHideGui;
        /// <summary>
        /// Static, so every Plugin instance shares the same cached reflection handle.
        /// </summary>
        private static FieldInfo _portalMgrInitialized;
        private bool _cinePortalSetupFailed;
        private GUIStyle _cineStyle;
        private GUIStyle _cineSmall;
        private bool _cineCancel;
        private bool _cineRendering;
        private bool _cinePreroll;
        private bool _cinePairedLive;
        private bool _cineMeterFrame;
        private float _cineMeterDt;
        private string _cineProgress;
        private Action<float> _cineOnTime;
        private bool _cineFrozen;
        private const int LivePending = 12;
        private const int MaxLights = 256;
        private string _bundlePath;
        private DateTime _bundleStamp;
        private float _nextBundleCheck;
        private AssetBundle _bundle;
        private RayTracingShader _debugShader;
        private RayTracingShader _ptShader;
        private Shader _proxyShader;
        private SceneProxies _proxies;
        private RenderTexture _output;
        private ComputeBuffer _lightBuffer;
        private ComputeBuffer _lightMaskBuffer;
        private int _lightCount;
        private float _nextLightScan;
        private float _nextActiveLights;
        private int _activeLightsVersion;
        private SceneProxies _activeLightsOwner;
        private CommandBuffer _cmd;
        private Camera _camera;
        private CoroutineHost _host;
        private int _mode;
        private uint _frameIndex;
        private uint _accumFrames;
        private bool _accumulate;
        private Matrix4x4 _lastViewProj;
        private int _tracedFrames;
        private bool _ptPrewarmed;
        private bool _ptPrewarmWanted;
        private int _imgPrewarmed;
        private string _autoScene;
        private bool _quit;
        private string _outDir;
        private ConfigEntry<int> _configVersion;
        private Denoiser _denoiser;
        private ReflectionFilter _reflFilter;
        private RenderTexture _denoised;
        private RenderTexture _displayed;
        private Kind _lastKind;
        private int _glSlowLogs;
        private int _glPacked;
        private int _surfLightCount;
        private SceneProxies _fixtureLiftSource;
        private const float OrbLightShadowFlag = 0.25f;
        private bool _readdDynamic;
        private bool _logFixtures;
        private bool _logLightToggles;
        private float _nextLightDump;
        private const float EnclosedLightRadius = 0.03f;
        private const float FixtureLiftAbove = 0.15f;
        private const float FixtureLiftMax = 1.5f;
        private const float FixtureRadiusMin = 0.08f;
        private const float FixtureRadiusMax = 0.75f;
        private CameraEvent _attachedEvent;
        private Camera _attachedCam;
        private LightSampling _lightSampling;
        private EmissiveLights _emissive;
        private ComputeShader _motionCopy;
        private ComputeShader _displaceCs;
        private ComputeShader _lightGridCs;
        private RayQueryBridge _rayQuery;
        private Texture _lastSkyTex;
        private bool _portalUnhitTest;
        private Texture _fbTex;
        private bool _rtMirrors;
        private int _camSwitchLogs;
        private Material _compositeMat;
        private TemporalUpsampler _upsampler;
        private int _upsamplerGen;
        private Vector2 _jitter;
        private int _longFrameLogs;
        private int _lfLastInstances;
        private int _lfPrevInstances;
        private RenderTexture _gRadiance;
        private RenderTexture _gAlbedo;
        private RenderTexture _gEmission;
        private RenderTexture _gNormalDepth;
        private RenderTexture _gInstanceId;
        private RenderTexture _gSurface;
        private RenderTexture _gReflection;
        private RenderTexture _gSpecular;
        private RenderTexture _gReflDebug;
        private string _capturePose;
        private bool _relightActive;
        private RenderTexture _depthCopy;
        private float _guardY;
        private bool _noScene;
        private bool _noHook;
        private Material _skyMaterial;
        private Shader _skyConvertShader;
        private Material _skyConvertMat;
        private Material _limboCheckMat;
        private bool _limboSky;
        private Material _skyLogged;
        private int _skyLogs;
        private float _nextRescan;
        private const float RescanInterval = 120f;
        private int _spawnCursor;
        private const double SpawnBudgetMs = 0.5;
        private double _cpuMs;
        private int _cpuFrames;
        private bool _spawnTest;
        private int _diagDispatches;
        private bool _diagNoHit;
        private RenderTexture _diagTarget;
        /// <summary>
        /// The four Sample strings share the "UltraRT." prefix, so the names of this plugin's
        /// sections stand apart from other names in the same list.
        /// </summary>
        private const string SampleBuild = "UltraRT.BuildRTAS";
        private const string SampleTrace = "UltraRT.DispatchRays";
        private const string SampleDenoise = "UltraRT.Denoise";
        private const string SampleReflections = "UltraRT.Reflections";
        /// <summary>
        /// The Slot constants are spread through this class, but together they use each index from
        /// 0 to 23 exactly once. That is why SlotCount is 24. A new slot needs a free index and a
        /// matching increase of SlotCount.
        /// </summary>
        private const int SlotTotal = 0;
        private const int SlotRtas = 1;
        private const int SlotDispatch = 2;
        private const int SlotDenoise = 3;
        private const int SlotBlit = 4;
        private const int SlotCache = 5;
        private const int SlotExposure = 6;
        private const int SlotPreAlpha = 7;
        private const int SlotUpsample = 8;
        private const int SlotVolumetrics = 9;
        private const int SlotVolLate = 10;
        private const int SlotDisplace = 21;
        private const int SlotFrame = 22;
        private const int SlotVeils = 23;
        private const int SlotCount = 24;
        private bool _useGpuTimer;
        private GpuTimer _gpu;
        private CommandBuffer _frameBeginCmd;
        private CommandBuffer _frameEndCmd;
        private RayTracingShader _cutoutShader;
        private bool _cutoutDebug;
        private bool _cutoutFlip;
        private bool _cutoutBound;
        private int _cutoutLogs;
        private string _cutoutLogged;
        private DlssRR _rr;
        private bool _rrEnabled;
        private bool _rrInitTried;
        private bool _rrWasActive;
        private int _rrPreset;
        private float _rrLastUsed;
        private string _rrStatusLogged;
        private ComputeShader _rrShader;
        private ComputeShader _rrUpsampleShader;
        private int _rrFinishDebug;
        private bool _rrGuard;
        private const int SlotRR = 17;
        private const int SlotRREval = 18;
        private bool _rrWarmLogged;
        private bool _rrProbe;
        private bool _rrWarming;
        private int _rrWarmingFrame;
        private float _rrWarmNextLog;
        private EffectLights _effectLights;
        private CombatLights _combatLights;
        private EffectGeometry _effectGeometry;
        private Shader _effectProxyShader;
        private EffectSurvey _effectSurvey;
        private bool _effectArgsParsed;
        private bool _effectSurveyEnabled;
        private const int CombatLightReserve = 8;
        private object _glowScene;
        private int _glowCursor;
        private int _glowLogged;
        private bool _outlinesRemoved;
        private bool _enemySurvey;
        private AutoExposure _autoExposure;
        private ComputeShader _denoiseShader;
        private bool _hdrRequested;
        private RenderTexture _aeGameCopy;
        private bool _gameDither;
        private const float DitherMarker = 1e-20f;
        private bool _ditherHeld;
        private float _gameDitherValue;
        private float _glowNextScan;
        private string _glowSpriteLogged;
        private SceneProxies _handScene;
        private bool _handBuilding;
        private string _handKeyScene;
        private bool _handKeyOverrides;
        private bool _handKeyOn;
        private int _handLightsVersion;
        private int _handBuilds;
        private const float HandoverTintMinChroma = 0.5f;
        private const float HandoverTintSpread = 0.15f;
        private Dictionary<Material, int> _handMatUsers;
        private SceneProxies _handMatUsersScene;
        private const float HandoverK = 0.003205f;
        private const float HandoverMaxGamma = 3f;
        private bool _hdrInstalled;
        private HdrIntFn _hdrGetState;
        private HdrInfoFn _hdrGetInfo;
        private HdrSetParamsFn _hdrSetParams;
        private HdrSetFrameFn _hdrSetFrame;
        private HdrCaptureFn _hdrCapture;
        private HdrTakeLogFn _hdrTakeLog;
        private IntPtr _hdrEventFunc;
        private int _hdrEvent;
        private int _hdrRing;
        private int _hdrSlot;
        private float _hdrNextLog;
        private bool _hdrLoggedActive;
        private float _hdrPaperWhite;
        private float _hdrPeak;
        private RenderTexture _hdrLateTex;
        private IntPtr _hdrLatePtr;
        private float _hdrWhite;
        private float _hdrSdrBoost;
        private float _hdrGainMode;
        private bool _hdrDebug;
        private int _hdrCaptureMode;
        private HdrParams _hdrSent;
        private bool _hdrNativeNow;
        private float _hdrToneWhite;
        private float _hdrToneKnee;
        private Vector4 _hdrSceneTone;
        private int _hdrNativeReinits;
        private int _hdrNativeNextReinit;
        private bool _hdrNativeTargetLogged;
        private int _hdrSceneFrames;
        private int _hdrSceneMissed;
        private ComputeShader _hdrSceneCs;
        private RenderTexture _hdrSceneTex;
        private IntPtr _hdrScenePtr;
        private CommandBuffer _hdrSceneCmd;
        private RenderTexture _hdrGainTex;
        private RenderTexture _hdrGameCopy;
        private IntPtr _hdrGainPtr;
        private RenderTexture _hdrLateFrameTex;
        private Vector4 _hdrLateTop;
        private bool _debugModes;
        private bool _devHotkeys;
        private bool _keyboardBusyPrev;
        private bool _consoleCheckFailed;
        private bool _devKeyHintShown;
        private SceneProxies _lavaLightsOwner;
        private int _lavaLightLogs;
        private bool _lavaLogLights;
        private SceneProxies _resolvedScene;
        private string _classSolo;
        private int _toggleVersion;
        private bool _lightCensus;
        private (bool, object, bool, object, bool, float, float, int, int, int) _emitterQuick;
        private object _pathGlowRulesKey;
        private LightRule _matchedRule;
        private bool _classifyLights;
        private string _classifiedScene;
        private Light _fitSkip;
        private Vector3 _fitGame;
        private Vector3 _fitDispRt;
        private Vector3 _fitDispGame;
        private bool _lightsPreview;
        private LightOverrides _lightOv;
        private bool _ovActiveThisFrame;
        private int _addBindRetries;
        private string _addBindScene;
        private float _nextAddBindScan;
        private bool _editorOn;
        private bool _editSolo;
        private bool _editorBenchShow;
        private EditTarget _editSel;
        private int _editParam;
        private float _editRepeatAt;
        private KeyCode _editRepeatKey;
        private GUIStyle _editStyle;
        private GUIStyle _editSmall;
        private bool _motionJitterRotate;
        private bool[] _exclusion;
        private int _exclusionW;
        private int _exclusionH;
        private Scenario _exclusionFor;
        private const float MotionClip = 40f;
        private ComputeBuffer _moverBuffer;
        private bool _sunsUnshadowed;
        private int _moverCount;
        private float _nextChangeLog;
        private object _globalLightsOwner;
        private const int SlotParticles = 16;
        private bool _particlesOff;
        private const string PathTraceModeName = "pathtrace";
        private bool _ptLoggedDenoiser;
        private LightSamplingMode _ptSavedLights;
        private int _ptSavedCandidates;
        private int _ptSavedRisCandidates;
        private bool _ptLightsOverridden;
        private const float PlayerLightEye = 0.75f;
        private bool _besideV1;
        private const float BesideNear = 1.5f;
        private const float BesideFar = 3f;
        private const float BesideAbove = 0.25f;
        private Bounds _playerLightBox;
        private Transform _plPlayer;
        private Transform _plCam;
        private Vector3 _plEye;
        private bool _plHaveBox;
        private float _nextRainSync;
        private const int PortalLightReserve = 8;
        private const int PortalImagesPerLight = 4;
        private int _portalLightLogs;
        private object _portalLightLogScene;
        private int _portalLightSetLogs;
        private object _portalLightSightScene;
        private bool _matchDebug;
        private float _thinNear;
        private float _portalStart;
        private bool _portalJumpDiag;
        private Vector3 _portalPrevCam;
        private int _portalCrossLogs;
        private bool _cliPresetSet;
        private bool _rayCounts;
        private RayTracingShader _ptCountShader;
        private int _rayCountPending;
        private int _rayCountReads;
        private int _rayCountLogs;
        private long _rayCountPixels;
        private float _rayCountNextLog;
        private RenderTexture _remodDemod;
        private RenderTexture _remodX;
        private RenderTexture _remodFinal;
        private TemporalUpsampler _remodUpX;
        private TemporalUpsampler _remodUpD;
        private ComputeShader _remodShaderBound;
        private uint _remodJitterIndex;
        private bool _remodLogged;
        private int _remodGridNow;
        private LightShafts _lightShafts;
        private ComputeBuffer _volConeBuffer;
        private bool _shaftArgsParsed;
        private ComputeBuffer _volBeamBuffer;
        private object _housingScene;
        private const int MaxBeamHulls = 32;
        private const int BeamFloat4 = 21;
        private MaterialPropertyBlock _beamMpb;
        private SkyTable _skyTable;
        private const int SgStride = 5;
        private const int SgMaxSlices = 96;
        private Shader _sgBakeShader;
        private Material _sgBakeMat;
        private object _sgBuiltFor;
        private string _sgBuiltKey;
        private float _sgNextCheck;
        private RenderTexture _sgArray;
        private ComputeBuffer _sgBuffer;
        private ComputeBuffer _sgDummyBuffer;
        private Texture2DArray _sgDummyTex;
        private float _sgNextLog;
        private int _sgBound;
        private Texture _sgSkyTex;
        private Texture _sgSkyLumTex;
        private Color _sgSkyTint;
        private Color _sgSkyLumTint;
        private RenderTexture _sgSkyRT;
        private bool _sgSkyPending;
        private int _sgSkyReq;
        private float _sgNextProbe;
        private const int StainBuckets = 16384;
        private const int StainBucket = 32;
        private const int StainRecordBytes = 64;
        private ComputeShader _stainShader;
        private ComputeBuffer _stainGrid;
        private ComputeBuffer _stainRecords;
        private ComputeBuffer _stainDummyGrid;
        private ComputeBuffer _stainDummyRecords;
        private ComputeBuffer _stainDummyBirth;
        private float _stainNextLog;
        private float _stainNextProbe;
        private Mesh _stainSideMesh;
        private RenderTexture _preAlpha;
        private bool _transTraced;
        private int _transLogs;
        private bool _transActive;
        private Vector4 _transWater;
        private int _transRectLogs;
        private RayTracingShader _veilShader;
        private Material _veilCompositeMat;
        private RenderTexture _veilTex;
        private string _veilLogged;
        private int _veilLogs;
        private ComputeBuffer _veilFogBuffer;
        private Vfx _vfx;
        private CommandBuffer _vfxLateCmd;
        private Camera _vfxLateCam;
        private Texture _lateTarget;
        private RenderTexture _vfxHdr;
        private float _vfxNextHeat;
        private float _vfxNextLog;
        private float _vfxNextSummary;
        private const int SlotVfx = 19;
        private const int SlotVfxLate = 20;
        private int _debrisMarked;
        private int _debrisLogs;
        private Water _vfxWater;
        private float _vfxWaterSurface;
        private Collider[] _vfxWaterColliders;
        private SceneProxies _vfxWaterLogged;
        private int _vmDebug;
        private int _vmLightMask;
        private bool _vmFullScreen;
        private int _vmRayTest;
        private int _vmKBounds;
        private ComputeBuffer _vmBoundsBuf;
        private RectInt _vmGpuBounds;
        private RectInt _vmGpuDispatch;
        private uint _vmGpuBoundsFrame;
        private bool _vmGpuBoundsValid;
        private RayTracingShader _vmRt;
        private ComputeShader _vmFilter;
        private Shader _vmGbShader;
        private Material _vmCompositeMat;
        private Material _vmClearMat;
        private int _vmKTemporal;
        private int _vmKAtrous;
        private CommandBuffer _vmCmd;
        private Camera _vmCam;
        private Kind _vmTraceKind;
        private string _vmTraceMode;
        private uint _vmFrame;
        private bool _vmHistValid;
        private int _vmHist;
        private float _vmPrevStamp;
        private float _vmNextRefresh;
        private float _vmNextLog;
        private int _vmLogs;
        private const int SlotViewmodel = 11;
        private const int SlotVmGBuffer = 12;
        private const int SlotVmRays = 13;
        private const int SlotVmFilter = 14;
        private const int SlotVmComposite = 15;
        private GraphicsBuffer _vmDummyVerts;
        private int _vmSkinLogs;
        private MaterialPropertyBlock _vmMpb;
        private int _vmDrawKey;
        private int _vmDrawLogs;
        private ComputeBuffer _vmMatBuffer;
        private ComputeBuffer _vmDummyExposure;
        private RenderTexture _vmGB0;
        private RenderTexture _vmGB1;
        private RenderTexture _vmGB2;
        private RenderTexture _vmGB3;
        private RenderTexture _vmGB4;
        private RenderTexture _vmDepth;
        private RenderTexture _vmRawLight;
        private RenderTexture _vmRawDirect;
        private RenderTexture _vmRawRefl;
        private RenderTexture _vmRawGeo;
        /// <summary>
        /// Internal rather than private, so other types in this assembly can switch the statistics
        /// on or off.
        /// </summary>
        internal bool VmStatsOn;
        private ComputeBuffer _vmStatsBuf;
        private float _vmNextLightLog;
        private int _vmLightLogs;
        private float _vmLastStamp;
        private int _vmCoverageLogs;
        private Volumetrics _volumetrics;
        private Material _volCompositeMat;
        private float _volNextLog;
        private float _volNextSurvey;
        private CommandBuffer _volLateCmd;
        private Camera _volLateCam;
        private ComputeBuffer _volSkipBuffer;
        private int _volSkipLogs;
        private const int MaxWaterRings = 16;
        private int _waterRingCount;
        private int _waterRingLogs;
        private float _waterRingNextLog;
        private SceneProxies _waterRingProxies;
        private bool _waterTestLogged;
        private BloodWet _bloodWet;
        private float _bloodNextLog;
        /// <summary>
        /// Same string as the soft dependency declared on the class attribute; keep both equal, or
        /// the dependency and the lookup by this constant will disagree.
        /// </summary>
        internal const string PluginConfiguratorGuid = "com.eternalUnion.pluginConfigurator";
        private SettingsMenu _menu;

        /// <summary>
        /// GetModuleHandleW returns the handle of a module already loaded into the process and does
        /// not load it. Paired with GetProcAddress below, it can resolve an exported native
        /// function by name.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetModuleHandleW", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandleW(string name);

        /// <summary>
        /// ExactSpelling stops the runtime from probing A/W suffixed names. Ansi matches
        /// GetProcAddress, which takes export names as narrow strings.
        /// </summary>
        [DllImport("kernel32", EntryPoint = "GetProcAddress", ExactSpelling = true, CharSet = CharSet.Ansi)]
        private static extern IntPtr GetProcAddress(IntPtr module, string name);

        // ---- cone gain from lights -------------------------------------------
        // Light pillar cones are additive materials. While the view is traced,
        // their color is scaled by a gain: the override if set, otherwise the
        // level's light-override gain, otherwise 1.
        private string _coneScene;
        /// <summary>
        /// Zero means no scan is pending; a positive value is the realtime deadline of the single
        /// scan queued by a scene change.
        /// </summary>
        private float _coneNextScan;
        /// <summary>
        /// Only a value above zero is used as the gain, so the default -1, or a zero override,
        /// falls through to the level gain.
        /// </summary>
        private float _coneGainOverride = -1f;

        private void UpdateConeGain()
        {
            // Scene identity is compared by its string name, so the reset below runs once per
            // transition, not every frame.
            var scene = SafeCurrentScene();
            if (scene != _coneScene)
            {
                // Scene change: put the previous scene's cones back before
                // the new scene's materials get saved as "originals".
                RestoreCones();
                // Dropping the old entries means the scan cannot later restore or scale materials
                // from a scene that is gone.
                _coneOriginal.Clear();
                _coneScene = scene;
                // Two seconds of realtime, so a paused or slowed game clock does not delay the
                // scan.
                _coneNextScan = Time.realtimeSinceStartup + 2f;
            }
            // "Traced" needs a trace within the last 30 frames. For example, if _rtTracedFrame is
            // 1000, frame 1029 still counts and frame 1030 does not. Brief gaps in tracing
            // therefore do not make the cones flicker back to their original colors.
            bool traced = _viewEnabled && _proxies?.Rtas != null &&
                Time.frameCount - _rtTracedFrame < 30;
            // Precedence is: not traced gives 1; otherwise a positive override; otherwise the
            // level gain when overrides are on and loaded; otherwise 1.
            float gain = !traced ? 1f
                : _coneGainOverride > 0f ? _coneGainOverride
                : (_lightOverrides && _lightOv != null) ? _lightOv.LevelConeGain
                : 1f;

            // One scan ~2 s after a scene change (scene objects spawn over a
            // few seconds); nothing fires while idle.
            if (gain != 1f && _coneNextScan > 0f &&
                Time.realtimeSinceStartup >= _coneNextScan)
            {
                // Cleared first, so the scan runs once per scene change. If the gain is still 1 at
                // the deadline, the scan stays pending until a gain other than 1 is first needed.
                _coneNextScan = 0f;
                // Restoring before re-reading means any materials already scaled go back to their
                // saved colors. Otherwise a scaled color could be saved as an original and then
                // scaled again.
                RestoreCones();
                _coneOriginal.Clear();
                // FindObjectsOfTypeAll also returns assets that are not in use by a live object,
                // so unused pillar materials are saved and scaled too.
                foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
                {
                    // Destroyed materials and materials without a shader are skipped before any
                    // name or property is read.
                    if (m == null || m.shader == null || m.shader.name != "ULTRAKILL/Master")
                        continue;
                    // transparent queue, "LightPillar" name and additive blend mode
                    if (m.renderQueue < 3000 || m.renderQueue >= 4000)
                        continue;
                    // The name test ignores case, so "lightpillar..." matches as well.
                    if (!m.name.StartsWith("LightPillar",
                            StringComparison.OrdinalIgnoreCase)) continue;
                    // The blend mode float is rounded before the compare, so a stored 2.9999 still
                    // counts as 3.
                    if (!m.HasProperty("_Color") || !m.HasProperty("_BlendMode") ||
                        Mathf.RoundToInt(m.GetFloat("_BlendMode")) != 3)
                        continue;
                    // The indexer overwrites, so a material returned twice is stored once.
                    _coneOriginal[m] = m.GetColor("_Color");
                }
                // Logged once per scan, with the material count and the gain that triggered it.
                Logger.LogInfo($"Light cones ({scene}): {_coneOriginal.Count} materials, " +
                    $"gain {gain:F2} while traced");
                // force the reapply below (materials were just saved fresh)
                _coneApplied = 1f;
            }

            // Before the first scan the map is empty, so an earlier pass only recorded the gain.
            // The scan's reset of _coneApplied to 1 is what makes the freshly saved materials get
            // scaled here.
            if (gain == _coneApplied)
                return;
            // A gain of exactly 1 writes the saved colors back instead of computing a scaled color
            // equal to them.
            if (gain == 1f)
            {
                RestoreCones();
            }
            else
            {
                foreach (var kv in _coneOriginal)
                {
                    // A material destroyed since the scan is skipped; Unity's overloaded null test
                    // catches it.
                    if (kv.Key == null) continue;
                    Color c = kv.Value;
                    // Scaling uses the saved color, not the current one, so repeated gain changes
                    // never compound.
                    float a2 = Mathf.Min(1f, c.a * gain);
                    // alpha is capped at 1; if the cap binds, scale the RGB
                    // further so the brightness (color x alpha) still follows the gain
                    float boost = c.a > 0f ? gain * c.a / Mathf.Max(a2, 1e-4f) : gain;
                    kv.Key.SetColor("_Color", new Color(
                        c.r * boost, c.g * boost, c.b * boost, a2));
                }
            }
            // Recorded so the next frame with the same gain returns early and does not rewrite
            // every material.
            _coneApplied = gain;
        }

        /// <summary>
        /// Writes each saved color back but keeps the map, so a later gain change can rescale from
        /// the same originals.
        /// </summary>
        private void RestoreCones()
        {
            foreach (var kv in _coneOriginal)
            {
                if (kv.Key != null) kv.Key.SetColor("_Color", kv.Value);
            }
            // Resetting to 1 makes the next frame with any other gain reapply the scaling.
            _coneApplied = 1f;
        }

        // ---- in-game benchmarking ------------------------------------------
        // Flags: -ultrart-bench <suite.json> -ultrart-bench-out <dir>
        // Save, prefs and stats writes are blocked while a benchmark runs.
        private string _benchSuitePath;
        private bool _benchNoShots;
        private bool _benchNoBursts;
        private string _benchServerDir;
        private string _benchLoad;
        private bool _benchValidate;
        private string[] _benchValidateMethods;
        private const int ValidateMissing = 3;
        private const float ValidateImagePct = 25f;
        private string _benchOut;
        private string _benchTag;
        private bool _benchNoChain;
        private LevelState _level;
        private int _levelLoads;

        private void ParseBenchArgs()
        {
            // Read directly from the process arguments, so these options work without any config
            // file.
            var args = Environment.GetCommandLineArgs();
            // Boolean switches are matched anywhere in the argument list and ignore case; they
            // take no value.
            _benchValidate = args.Any(x => x.Equals("-ultrart-bench-validate", StringComparison.OrdinalIgnoreCase));
            _benchNoChain = args.Any(x => x.Equals("-ultrart-bench-nochain", StringComparison.OrdinalIgnoreCase));
            _benchNoShots = args.Any(x => x.Equals("-ultrart-bench-noshots", StringComparison.OrdinalIgnoreCase));
            _benchNoBursts = args.Any(x => x.Equals("-ultrart-bench-noburst", StringComparison.OrdinalIgnoreCase));
            // The loop stops one short of the end so args[i + 1] always exists. An option given as
            // the very last argument has no value and is ignored.
            for (int i = 0; i < args.Length - 1; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    // Each -ultrart-bench adds a separate run, so several suites can be queued in
                    // one launch, in command-line order.
                    case "-ultrart-bench": _benchRuns.Add(new BenchRun { Suite = args[i + 1] }); break;
                    // -ultrart-bench-out applies to the most recent run, so it must follow its
                    // -ultrart-bench. Given before any run, it is dropped.
                    case "-ultrart-bench-out": if (_benchRuns.Count > 0) _benchRuns[_benchRuns.Count - 1].Out = args[i + 1]; break;
                    // For single-value options like this one, a later occurrence overwrites an
                    // earlier one.
                    case "-ultrart-bench-tag": _benchTag = args[i + 1]; break;
                    case "-ultrart-bench-load": _benchLoad = args[i + 1]; break;
                    // Split on commas only; spaces around names are kept as part of each name.
                    case "-ultrart-bench-validate-methods": _benchValidateMethods = args[i + 1].Split(','); break;
                    // Invariant culture makes "1.5" parse the same on every system locale. On a
                    // parse failure TryParse writes 0 into the field rather than leaving its
                    // previous value.
                    case "-ultrart-bench-settle": float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _benchSettle); break;
                    case "-ultrart-bench-server": _benchServerDir = args[i + 1]; break;
                    case "-ultrart-bench-idle": float.TryParse(args[i + 1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out _benchIdleMin); break;
                }
            }
        }

        private bool StartBenchIfRequested()
        {
            // Arguments are parsed on every call, including launches without a benchmark.
            ParseBenchArgs();
            // the recorder is used outside benchmarks too, so it is created
            // before the early return
            _recorder = new Recorder(System.IO.Path.Combine(_outDir, "recordings"), Logger);
            // A server directory alone is enough to enter benchmark mode, even with no suite run
            // queued.
            if (_benchRuns.Count == 0 && string.IsNullOrEmpty(_benchServerDir))
                return false;
            // A separate Harmony id, derived from the plugin GUID, keeps these benchmark patches
            // apart from the plugin's other patches.
            var harmony = new Harmony(Info.Metadata.GUID + ".bench");
            // A negative count signals that protection could not be installed. Returning here
            // leaves BenchSafety.Active false and starts no suite.
            int blocked = BenchSafety.Install(harmony, Logger);
            if (blocked < 0)
            {
                Logger.LogError("Benchmark aborted: could not install save protection.");
                return false;
            }
            // Set before the suite starts, so UpdateRecorder and any other checks of this flag see
            // benchmark mode from the first frame of the run.
            BenchSafety.Active = true;
            // keep running when the game window loses focus
            UnityEngine.Application.runInBackground = true;
            // Frame markers and pose determinism are installed only in benchmark mode, and after
            // save protection succeeded.
            Perf.InstallFrameMarkers();
            PoseLoader.Log = Logger;
            EffectSpawner.Log = Logger;
            // Uses the same Harmony instance as the save protection.
            PoseLoader.InstallDeterminism(harmony);
            Logger.LogInfo($"Benchmark: save/prefs/stats writes blocked ({blocked} hooks)");
            // The suite runs as a coroutine on _host, so this method returns at once and the run
            // proceeds over later frames.
            _host.StartCoroutine(RunSuite());
            return true;
        }

        private Recorder _recorder;
        private string _toast;
        private float _toastUntil;
        private GUIStyle _hudStyle;
        private string _switchLogMode, _switchLogText, _prewarmLogText;
        private int _switchLogLeft;

        private void UpdateRecorder()
        {
            // Hotkeys and the recorder's own update are both skipped during a benchmark, or before
            // StartBenchIfRequested has created the recorder.
            if (BenchSafety.Active || _recorder == null) return;
            // Only InvalidOperationException from key polling is swallowed. Any other exception
            // propagates, and then _recorder.Update below does not run.
            try
            {
                // _keysLive is tested first, so no key is polled and DevKey is not reached while
                // hotkeys are not live.
                if (_keysLive && UnityEngine.Input.GetKeyDown(KeyCode.F10))
                {
                    // starting a recording needs the dev key; stopping always works
                    if (_recorder.IsRecording || DevKey(true, "F10"))
                    {
                        // The state before Toggle is kept so the toast appears only on a
                        // recording-to-stopped change, not when a recording starts.
                        bool was = _recorder.IsRecording;
                        _recorder.Toggle();
                        if (was && !_recorder.IsRecording)
                            Toast("Recording saved (" + _recorder.LastSavedName + ")");
                    }
                }
                // F11 saves the current camera pose
                if (_keysLive && DevKey(UnityEngine.Input.GetKeyDown(KeyCode.F11), "F11")) SavePose();
            }
            catch (InvalidOperationException) { }
            // Runs every frame outside the try, so the recorder keeps going when key polling threw
            // the swallowed exception.
            _recorder.Update();
        }
    }
}
