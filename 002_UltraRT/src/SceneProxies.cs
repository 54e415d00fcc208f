using System;
using System.Collections.Generic;
using System.Linq;
using UltraRT.Bench;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// Copies game scene meshes into the acceleration structure as our own static objects.
    /// Unity's partial rebuilds under-create TLAS instance space, which silently drops late
    /// additions (statues, wood props from a scene still drawing its ground) - so scene geometry
    /// lives in a tracer-owned structure built once after a settle period and never partially
    /// built again. Child meshes get their own proxy hierarchy, replaced whole when their source
    /// changes (a visibility flip or a streamed-in child), or immediately on a mesh change
    /// (deformable cables, moving platforms). Every proxy carries the original material asset, so
    /// textures, transparency and emission pick up material parameter changes without a rebuild.
    sealed partial class SceneProxies : IDisposable
    {
        const int MaxCausticVolumes = 64;
        const int CausticRefreshFrames = 30;
        static ComputeBuffer _causticBuffer;
        int _causticRefresh;
        const int MaxRipplePlanes = 32;
        static ComputeBuffer _rippleBuffer;
        int _rippleLogs;
        const int ExcludedLayers = (1 << 13) | (1 << 30);
        public static bool SkinnedProxiesVisible;
        public static bool FrontCounterClockwise;
        public static bool DumpMaterialClasses;
        readonly MaterialClassifier _classifier;
        int _atlasSlotsHook, _atlasSlotsFootstep, _atlasSlotsUnknown;
        readonly ManualLogSource _log;
        readonly Shader _proxyShader;
        readonly int _cameraMask;
        readonly Material _disabledMaterial;
        public int DirtyEvaluations, HierarchiesAdded, ProxiesFromHierarchies;
        public long DirtyTicks, ActiveTicks, PollTicks;
        public Func<Material, Renderer, Vector2> EmitterGlowAt;
        public int AtlasPathGlowVariants;
        public Func<Material, bool> AtlasPartWanted;
        int _proxyClones;
        public int DeferredMade, DeferredMaxQueue;
        public double DeferredMs;
        Vector3? _playerPos;      // for the atlases' radial fog curve
        public static bool NoSubmeshMerge;   // UltraRT.bench: keep every submesh as its own record
        int _pollCursor;          // scene-hierarchy renderer poll, spread over frames
        int _enabledPhase;        // delayed re-add after a component was switched back on
        public int SkinnedTransformUpdateCount; // reskins since the system came up
        public static string TraceFilter;        // bench: log every finite hit whose instance path contains this (main thread)
        public static bool TraceSkinned;
        public const int NewInstanceReAddDelay = 2;
        public int NewInstancesReAdded, NewMeshInstancesReAdded;
        public const int SettleFrames = 3;       // skinned parts stay parentless this long, so a render blackout ends before they appear
        public int SkinnedSettleReAdds;
        int _layerHiddenLogs, _scaleLogs;
        public static bool MotionProbe;   // bench: per-move logging of which skinned bone moved
        public static string MotionProbeFilter;
        int _probeFrames, _probeCount;
        public Func<Texture, Texture> CubeToLatLong;   // registered by the sky code; baked scene cubemaps go to the shader as lat-long so RGB stays meaningful
        public int CubeSunMaterials;
        public const uint GeometryMask = 1u;   // geometry and fixtures trace together; the mask separates what shading may emit through
        public const uint SkyWallMask = 2u;    // image boxes that occlude the world behind them
        public const uint FixtureMask = 4u;    // colour-carrying third-party light fixtures (the statue orb): rtas-only emitters
        public const uint EmitterMask = 8u;    // all unlit sources: inspectable, one debug toggle off
        const float FixtureSupportGap = 0.5f;  // within this of a .Support dome's surface the shell holds the immersion sphere - part of it
        const float OrbCentre = 0.34f;         // local height of the orb inside its shell, by asset measurement
        bool _fixtureOrb;
        public int OrbVersion;       // bumped when an orb is added or removed, for the DDGI atlas dirty check
        Light[] _pointLights;        // every enabled point light now and then, for the shell test below
        const float LightCell = 4f;  // spatial hash of them, so the per-renderer lookups stay cheap with a hundred lights
        bool _loggedMasterAlpha;
        RayTracingAccelerationStructure _cutOwner;
        int _cutBoundsCursor;
        const float DisplaceRangeHysteresis = 5f;
        const int DisplaceRefreshPerFrame = 4;  // per prepare pass; the set is small and a scatter plates over, so this keeps every saddle fresh in well under a second
        int _dispRefreshCursor;
        const int ParamsPerSlot = 5;
        const VertexAttribute RestChannelNormal = (VertexAttribute)10, RestChannelPosition = (VertexAttribute)11;
        MaterialPropertyBlock _dispBlock;
        ComputeShader _displaceCs;
        public int DisplacedStaticSkipped, DisplacedSkinnedSkipped, DisplacedFailed;
        public long DisplaceTicks;
        public int DisplaceDispatches, DisplaceVertices, DisplaceFrozen, DisplaceSwitches;
        public int GlassMaterials, GlassAtlasSlots, GlassTransparentInstances, TranslucentMaterials;
        public Func<Material, Vector2> EmitterGlowOf;
        public int PathGlowProxies;
        Transform _playerLeftHand;
        ItemIdentifier _heldItem;
        HeldMirror _heldShown;
        int _heldItemLogs;
        public const uint LavaMask = 8u;
        public static Shader LavaShader;
        int _lavaStatic;
        static MaterialPropertyBlock _lavaBlock;
        int _lavaVisibleMask;
        Bounds _playerMoverPrev;
        bool _playerMoverValid;
        int _playerMoverHold;
        const float OrbHolderMaxSize = 14f, HousingMaxSize = 64f;
        bool _orbShellsOn;
        public const uint PlayerMask = 128u;
        Transform _playerModelRoot;
        Animator _playerAnimator;
        AnimatorCullingMode _playerAnimatorCulling;
        bool _playerAnimatorChanged;
        DynamicProxy _playerBody;
        int _playerBodyVerts;
        GameObject _glowWeapon;
        bool _glowWeaponSeen;
        public const uint PortalMask = 32u;        // portal quads only: hit testing touches nothing else
        public const uint PortalLayerMask = 64u;   // the portal layer bit: a layer test here proves make-before-break without a hit test
        public const int PortalLayer = 30;
        public const int MaxPortalSides = 1024;    // per ring
        public static Shader PortalShader;
        ComputeBuffer _portalBuffer;          // corners at the destination, for shading
        ComputeBuffer _portalPrevBuffer;      // the previous tracing frame's, for screen motion vectors: the transform read moves the corners onto the destination side
        ComputeBuffer _portalQuadBuffer;      // second ring: the image quad, still drawn after its Portal goes idle
        ComputeBuffer _portalImageQuadBuffer; // image quad's own history copy: blotted writes must not advance what frozen images project their motion from
        Mesh _portalQuad;
        int _portalQuadFrame;
        public static bool PortalUnhitTest;
        static System.Reflection.FieldInfo _portalListField;
        public static bool TraceMirrors;   // bench: map every newly seen Mirror and its neighbours
        int _portalLogs;
        bool _portalLayerChecked;
        int _portalSidesInRtas;
        bool _portalRasterTrimmed;
        public const int MaxPortalSkies = 1;       // one non-opaque anyhit has no acceptable hardware limit on this GPU
        int _portalAddLogs;
        public int PortalReAdds;
        public const float ImageViewCull = 150f;   // real-texture images reuse the god-rays cull distance
        public int PortalMoves;   // destination changed; the portal leaves the rtas for a frame, so its hit-and-miss pattern is gone
        int _portalJumpLogs;
        public static bool PortalJumpDiag;   // bench: how many frames the transform matches the previous latest within 0.2 m
        public static bool ViewProbe;        // bench: project a known path on demand
        public static string SkinProbeFilter;
        const int SdMaxMeshVerts = 4096;   // the deformed-vertex buffer layout anyhit.glsl decodes; big skinned meshes fall back to the animator's box
        const int SdPollPerFrame = 32;
        const int SdMaxPartialBuildsPerFrame = 4;    // batching keeps this near one; the surplus defers in SceneProxies rather than clearing and rebuilding the same structure repeatedly
        int _sdCursor;
        int _sdSplitOuts;
        int _sdRecordsActive;
        int _sdInstancesActive;
        // Emitter pixel sync: re-samples lit sources' glow atlas pixels as their atlases repaint.
        const int SyncEntriesPerFrame = 16;
        const int SyncMaterialsPerFrame = 4;
        const int HotPerFrame = 8;
        const int MaxHot = 256;
        const float EmitterRefreshSeconds = 1f;   // a budget rather than a pace
        int _syncCursor;
        int _syncMatCursor;
        int _hotCursor;
        public int SyncSwaps, SyncStaticSwaps, SyncBlockUpdates, SyncPropertyUpdates, SyncHot;
        public long SyncTicks, SyncSwapTicks, SyncHotTicks, SyncCopyTicks, SyncStaticTicks;
        public const uint TransparentMask = 16u;   // transparent renderers only: bias-sorted, anyhit-answered (TransparentPart.cs)
        const int TransparentPart = 4;             // glslang part index of transparentAnyHit/transparentIntersection in these modules
        public static Shader OverlayShader;
        TransparentOverlays _overlays;
        int _transparentWater, _transparentGlass, _transparentStatic, _transparentNoOverlay, _transparentBlood, _staticWater, _staticGlass, _staticBlood, _transparentFrosted;
        float _widestArea;   // summary diagnostics - the widest tracer-owned surface found, in m^2

        int _unlitFull, _unlitPartial, _unlitByRule;
        public static System.Text.RegularExpressions.Regex LitProbe;
        int _litProbeLogged;   // log-spam guard for the probe's first miss
        public static Shader VeilShader;
        static MaterialPropertyBlock _veilBlock;
        RayTracingAccelerationStructure _veilRtasOwner;          // the RTAS the veil was hidden in
        Mesh _warmQuad;            // retained only for GPU-warmup submesh splits
        public MotionVectors Motion { get; }

        // Records, bottom-up by rectangular bucket. One record per (parent, mesh, part group at
        // submesh >= WatchDepth); artist submesh layout is exactly the set of material swap boundaries.
        public const int WatchDepth = 2;
        const int MinGroupTris = 96;
        const int MaxWatchers = 1500;
        const int StaticPollPerFrame = 256;
        const int MaxPartialBuildsPerFrame = 4;   // batching leaves this slack; the overflow defers rather than clearing one structure repeatedly
        const int RetireFrames = 4;
        const int SummaryFrames = 600;
        const int Levels = 5;   // 2, 4, 8, 16, 32; one huge folder at 2 u already splits into ~1500 records, so coarser levels only group the merge's small leftovers
        const int PartCount = 8;   // opaque, emitting, glass, blood-decal, water, faded blood-decal, frosted, sky wall; one fade per part, frosted kept apart because its fade is by glancing angle again
        int _staticCursor;        // watcher round-robin, spread over several frames
        int _deadSources;         // watchers whose mesh asset was destroyed
        int _staticFrames;
        int _groupLevel;          // hysteresis state of the current mesh's chosen level
        int _watchMode;           // hysteresis state for the hardest call in this file: groups-continue (0) vs descend-to-atoms (1)
        int _staticRecordsTotal, _staticPartsTotal;
        int _sumWatcherFlips, _sumSourceFlips, _sumPartial, _sumReused, _sumAddRemove, _sumLate, _sumDeferred;
        double _sumPartialMs, _maxPartialMs;
        int _loggedPartial;
        // Atlas coverage: span sections redirected by range, whole-mesh, or skipped because every span is already redirected.
        int _atlasSpansRanged, _atlasSpansWhole, _atlasSpansSkipped;
        // Lifted animated part set: animated parts clipped off the atlas into real-mesh proxies.
        int _liftedProxies;                 // proxies built from lifted transforms
        int _liftedFailed;                  // lifts whose mesh could not be converted (kept on the atlas)
        int _liftedOpaque;                  // proxy-makers skipping a glass/transparent part while lifted (atlas clip suppressed)
        public int CausticMaterials { get; private set; }
        public int CausticVolumesActive => Mathf.Max(_causticCount, 0);

        /// <summary>
        /// Only the game's Master shader with both caustic properties qualifies. The keyword is
        /// checked as enabled and also as listed, since either alone is accepted.
        /// </summary>
        static bool HasCaustics(Material src) => src != null && src.shader != null
            && src.shader.name == "ULTRAKILL/Master" && src.HasProperty(IdCausticColor)
            && src.HasProperty("_Cells")
            && (src.IsKeywordEnabled("CAUSTICS") || src.shaderKeywords.Contains("CAUSTICS")); // the material's own switch; mode is consulted per renderer, like _Refraction
        void ApplyCaustics(Material src, Material proxy)
        {
            if (!HasCaustics(src)) return;
            // A missing _CausticMode counts as 0; a fractional value is rounded to the nearest
            // mode.
            float mode = src.HasProperty("_CausticMode") ? Mathf.Round(src.GetFloat("_CausticMode")) : 0f; // 0 GroundOnly, 2 triplanar-by-normal, 3 linecast
            var cells = src.GetTexture("_Cells");
            var perlin = src.HasProperty("_Perlin") ? src.GetTexture("_Perlin") : null;
            // Both textures must exist and be plain 2D. Otherwise the material keeps no caustic
            // parameters and is not counted.
            if (cells == null || perlin == null || cells.dimension != TextureDimension.Tex2D || perlin.dimension != TextureDimension.Tex2D)
            {
                _causticLog.Add($"'{src.name}' skipped: cells {cells?.name ?? "-"} perlin {perlin?.name ?? "-"}");
                return;
            }
            // Missing properties fall back to straight up and to 1 for scale, speed and falloff.
            var dir = src.HasProperty("_CausticsDirection") ? (Vector3)src.GetVector("_CausticsDirection") : Vector3.up;
            float scale = src.HasProperty("_Scale") ? src.GetFloat("_Scale") : 1f;
            float speed = src.HasProperty("_Speed") ? src.GetFloat("_Speed") : 1f;
            float falloff = src.HasProperty("_Falloff") ? src.GetFloat("_Falloff") : 1f;
            var color = src.GetColor(IdCausticColor);
            // The patch's _CausticParams.w selects the game's depth cone, which reconstructs the
            // sample point from the camera depth texture; there is no such texture here. Ride the
            // triplanar branch with no bounds stream and worldspace sampling instead, so every
            // surface including steep ones gets the pattern by its projected weights.
            proxy.SetFloat(IdCaustics, mode + 1f);
            proxy.SetColor(IdCausticColor, color);
            proxy.SetVector(IdCausticDir, new Vector4(dir.x, dir.y, dir.z, 0f));
            proxy.SetVector(IdCausticParams, new Vector4(scale, speed, falloff, 0f));
            proxy.SetVector(IdCausticBounds, Vector4.zero); // worldspace sampling until the renderer's ObjectBoundsToShader supplies its box
            proxy.SetTexture(IdCausticCells, cells);
            proxy.SetTexture(IdCausticPerlin, perlin);
            CausticMaterials++;
            // Detail lines stop once 24 entries are queued; LogCaustics empties the queue.
            if (_causticLog.Count < 24) _causticLog.Add(FormattableString.Invariant(
                $"'{src.name}' mode {mode:0} scale {scale:G3} speed {speed:G3} falloff {falloff:G3} colour ({color.r:F2}, {color.g:F2}, {color.b:F2}) dir ({dir.x:F2}, {dir.y:F2}, {dir.z:F2}) cells {cells.name} {cells.filterMode}"));
        }
        /// <summary>
        /// True only for proxies whose game caustic mode was 2, because ApplyCaustics writes mode +
        /// 1.
        /// </summary>
        static bool ProxyCausticMode2(Material proxy)
            => proxy != null && proxy.HasProperty(IdCaustics) && Mathf.Abs(proxy.GetFloat(IdCaustics) - 3f) < 0.5f;
        Material CausticVariant(Material proxy, Renderer source)
        {
            // Only mode-2 proxies on renderers that carry an ObjectBoundsToShader get a
            // per-renderer copy. Everything else shares the proxy unchanged.
            if (source == null || !ProxyCausticMode2(proxy) || source.GetComponent<ObjectBoundsToShader>() == null)
                return proxy;
            // One variant per (proxy material, renderer) pair, made once and reused, so a
            // renderer's own bounds never leak into another renderer's material.
            if (_causticVariants.TryGetValue((proxy, source), out var variant)) return variant;
            variant = new Material(proxy) { name = proxy.name + " / caustics " + source.name };
            // The two-sided and sky-wall sets hold material instances, so the new copy has to join
            // them itself to keep the same treatment.
            if (IsTwoSided(proxy)) _twoSidedProxies.Add(variant);
            if (IsSkyWall(proxy)) _skyWallProxies.Add(variant);
            RegisterRainVariant(proxy, variant);   // rain coverage follows the renderer's own box, not the world bounds
            _causticVariants[(proxy, source)] = variant;
            var entry = new CausticRenderer { Source = source, Variant = variant, Bounds = Vector4.zero };
            RefreshCausticBounds(entry);
            _causticRenderers.Add(entry);
            return variant;
        }
        void CausticVariants(Renderer source, Material[] proxyMats)
        {
            // With no CAUSTICS proxy material, no entry can be mode 2, so the array is left as it
            // is.
            if (CausticMaterials == 0 || source == null) return;
            for (int i = 0; i < proxyMats.Length; i++) proxyMats[i] = CausticVariant(proxyMats[i], source);
        }
        void RefreshCausticBounds(CausticRenderer e)
        {
            if (e.Source == null || e.Variant == null) return;
            e.Source.GetPropertyBlock(_causticBlock);
            var bounds = !_causticBlock.isEmpty && _causticBlock.HasVector(IdGameBounds) ? _causticBlock.GetVector(IdGameBounds) : Vector4.zero;
            // w is 1 only when the renderer's block carries the game bounds. A renderer without
            // them packs to all zero, which equals the initial state, so no write happens.
            var packed = new Vector4(bounds.x, bounds.y, bounds.z, _causticBlock.HasVector(IdGameBounds) ? 1f : 0f);
            // The write is skipped when nothing changed, so the 30-frame sweep costs only
            // GetPropertyBlock for steady renderers.
            if (packed == e.Bounds) return;
            e.Bounds = packed; // ULTRAKILL's material boxes do not always move with their game object; the shader turns zero into a worldspace marker.
            e.Variant.SetVector(IdCausticBounds, packed);
        }
        /// Uploads every active caustic volume's position, radii and tinted colour for the traced
        /// CAUSTICS materials, and refreshes the mode-2 renderers' bounds now and then.
        public void UpdateCaustics()
        {
            if (_causticBuffer == null)
            {
                // Stride 16 is one Vector4, and each volume takes two: centre with near radius,
                // then tinted colour with far radius. 64 volumes take 128 entries, 2048 bytes.
                _causticBuffer = new ComputeBuffer(2 * MaxCausticVolumes, 16);
                _causticBuffer.SetData(_causticUploaded);
            }
            int n = 0;
            if (CausticMaterials > 0 && Caustics.strength > 0f)
            {
                var manager = MonoSingleton<CausticVolumeManager>.Instance;
                if (manager != null && manager.causticVolumes != null)
                {
                    foreach (var volume in manager.causticVolumes)
                    {
                        // Volumes past the cap are skipped, not counted, so at most 64 are
                        // uploaded and later ones are lost whatever their distance.
                        if (volume == null || !volume.isActiveAndEnabled || n >= MaxCausticVolumes) continue;
                        var c = volume.transform.position;
                        var tint = volume.color * volume.intensity;
                        _causticData[2 * n] = new Vector4(c.x, c.y, c.z, volume.nearRadius);
                        _causticData[2 * n + 1] = new Vector4(tint.r, tint.g, tint.b, volume.farRadius);
                        n++;
                    }
                }
                // Upload only when the count or any uploaded vector differs, so a static scene
                // costs no SetData per frame.
                bool changed = n != _causticCount;
                for (int i = 0; !changed && i < 2 * n; i++) changed = _causticData[i] != _causticUploaded[i];
                if (changed)
                {
                    Array.Copy(_causticData, _causticUploaded, 2 * n);
                    // With no volumes, two stale entries are still uploaded. The shader is told
                    // the count is zero through the global vector, so it does not read them.
                    _causticBuffer.SetData(_causticUploaded, 0, 0, Mathf.Max(2 * n, 2)); // never zero: the hardware rejects a zero-size SetData
                    // At most one summary line per 60 frames, however often the data changes.
                    if (Time.frameCount - _causticLogFrame > 60)
                    {
                        _causticLogFrame = Time.frameCount;
                        _log.LogInfo($"Caustics: {n} active volume(s), {CausticMaterials} CAUSTICS proxy material(s), {_causticRenderers.Count} mode-2 renderer(s) "
                            + $"({_causticRenderers.Count(r => r.Bounds.w > 0f)} with the game's bounds centre)");
                    }
                }
                // Bounds are re-read every 30 frames, but only while caustics are on. With
                // strength 0 the counter stands still.
                if (++_causticRefresh >= CausticRefreshFrames)
                {
                    _causticRefresh = 0;
                    foreach (var r in _causticRenderers) RefreshCausticBounds(r);
                }
            }
            // This is written even when caustics are off, so n is 0 then. After DisposeCaustics
            // sets -1, the next call always differs and re-uploads.
            _causticCount = n;
            Shader.SetGlobalBuffer(IdCausticVolumes, _causticBuffer);
            // x is the strength, zeroed when no proxy material has CAUSTICS; y is the volume
            // count; z is the shadows switch as 0 or 1.
            Shader.SetGlobalVector(IdCausticGlobal, new Vector4(CausticMaterials > 0 ? Mathf.Max(Caustics.strength, 0f) : 0f, n, Caustics.shadows ? 1f : 0f, 0f));
        }
        /// Registers a water renderer for the ripple caustics, unless its water material is tinted
        /// red like a lava or blood surface.
        void NoteRippleWater(Renderer r)
        {
            // Repeated calls for one renderer are ignored, so the set holds each renderer once.
            if (r == null || _rippleWater.Contains(r)) return;
            // When several materials classify as water, the last one decides the tint.
            Material waterMat = System.Linq.Enumerable.LastOrDefault(r.sharedMaterials, x => TransparentClassifier.Of(x) == TransparentKind.Water);
            var tint = waterMat != null && waterMat.HasProperty("_Color") ? waterMat.GetColor("_Color") : Color.white;
            // Rejects a tint whose red exceeds twice its stronger other channel. For example,
            // (0.9, 0.3, 0.2) is rejected because 0.9 > 0.6, and white passes. A renderer with no
            // water material counts as white and is kept.
            if (tint.r > 2f * Mathf.Max(tint.g, tint.b)) return;
            _rippleWater.Add(r);
        }
        /// Rebuilds the water planes nearest the camera. The list is small and sorted by distance
        /// in one pass.
        public void UpdateRippleCaustics(Vector3 cam, float fadeDistance, bool forStainedGlass = false)
        {
            if (_rippleBuffer == null)
            {
                _rippleBuffer = new ComputeBuffer(2 * MaxRipplePlanes, 16);
                _rippleBuffer.SetData(_rippleUploaded);
            }
            var s = Caustics; int n = 0;
            // Clamped to the buffer size, so a larger setting cannot write past the 32 planes the
            // buffer holds.
            int requested = Mathf.Clamp(s.ripplePlanes, 0, MaxRipplePlanes);
            // The stained-glass sub-pass draws the same ripples even with the terrain caustics
            // themselves off, since there the planes carry glass and floor caustics only.
            if ((s.ripple > 0f || forStainedGlass) && requested > 0 && _rippleWater.Count > 0 && !InsideWater(cam))
            {
                // Planes are kept up to 5 m past the fade distance. SqrDistance is 0 inside the
                // box, so a surface around the camera counts as 0 m away.
                float limit = fadeDistance + 5f;
                foreach (var r in _rippleWater)
                {
                    if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                    var b = r.bounds;
                    float d = Mathf.Sqrt(b.SqrDistance(cam));
                    if (d > limit) continue;
                    // Scan back to the insertion index. Equal distances keep the earlier plane in
                    // front, so ties go to the earlier renderer in the set.
                    int i = n; while (i > 0 && _rippleDist[i - 1] > d) i--;
                    // The plane would land past the last wanted slot, so it is farther than every
                    // kept plane and is skipped.
                    if (i >= requested) continue;
                    // Insertion into the distance-sorted list. With requested 2, slots [3 m, 7 m]
                    // and a new plane at 5 m, i is 1 and no shift runs because k starts at min(2,
                    // 1). Slot 1 becomes 5 m and the 7 m plane is dropped, so n stays at
                    // requested.
                    for (int k = Mathf.Min(n, requested - 1); k > i; k--) // shift the tail; the last slot drops off at capacity
                    {
                        _rippleDist[k] = _rippleDist[k - 1];
                        _rippleData[2 * k] = _rippleData[2 * k - 2];
                        _rippleData[2 * k + 1] = _rippleData[2 * k - 1];
                    }
                    var lo = b.min; var hi = b.max;
                    // A box taller than 1 m lights receivers down to a quarter metre below its
                    // bottom. A flat box measures down from its top instead: a box at y 10..10.2
                    // with rippleDepth 4 gives a floor of 6.2.
                    float floorY = b.size.y > 1f ? lo.y - 0.25f : hi.y - s.rippleDepth; // a flat box draws from almost under its own plane
                    _rippleDist[i] = d;
                    // Layout per plane is two Vector4s: (min x, min z, max x, max z), then
                    // (surface y = box top, receiver floor y, 0, 0). The log below reads the
                    // nearest plane back from this layout.
                    _rippleData[2 * i] = new Vector4(lo.x, lo.z, hi.x, hi.z);
                    _rippleData[2 * i + 1] = new Vector4(hi.y, floorY, 0f, 0f);
                    // n grows only while below requested. At capacity the insert has already
                    // overwritten the farthest slot.
                    if (n < requested) n++;
                }
            }
            bool changed = n != _rippleCount;
            for (int i = 0; !changed && i < 2 * n; i++) changed = _rippleData[i] != _rippleUploaded[i];
            if (changed)
            {
                Array.Copy(_rippleData, _rippleUploaded, 2 * n);
                // Nothing is uploaded for zero planes. The shader sees a plane count of 0 in the
                // Ripple global's y.
                if (n > 0) _rippleBuffer.SetData(_rippleUploaded, 0, 0, 2 * n);
                // Logs only when the plane count changes, not when planes move, and stops after 40
                // lines.
                if (n != _rippleCount && _rippleLogs < 40)
                {
                    _rippleLogs++;
                    var tp = n > 0
                        ? FormattableString.Invariant($", nearest surface y {_rippleUploaded[1].x:F2} over x {_rippleUploaded[0].x:F1}..{_rippleUploaded[0].z:F1} z {_rippleUploaded[0].y:F1}..{_rippleUploaded[0].w:F1}, receivers down to y {_rippleUploaded[1].y:F2}")
                        : "";
                    _log.LogInfo($"Ripple caustics: {n} water plane(s) of {_rippleWater.Count}{tp}"); // logs every added or removed plane, so an appearing effect at range has a named surface in the log
                }
            }
            _rippleCount = n;
            Shader.SetGlobalBuffer(IdWaterPlanes, _rippleBuffer);
            Shader.SetGlobalVector(IdRipple,
                new Vector4(n > 0 ? Mathf.Max(s.ripple, 0f) : 0f, n, Mathf.Max(s.rippleGain, 0f), Mathf.Max(s.rippleDepth, 0.5f)));
        }
        /// The top of the registered water surface nearest p in height, among those whose box
        /// covers p in x and z within margin and whose top lies within maxDy of p.
        public bool WaterSurfaceAt(Vector3 p, float maxDy, float margin, out float surfaceY)
        {
            surfaceY = 0f;
            float bestDy = float.MaxValue;
            foreach (var r in _rippleWater)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                // The margin widens the box in x and z only. The surface height is always the box
                // top.
                if (p.x < b.min.x - margin || p.x > b.max.x + margin || p.z < b.min.z - margin || p.z > b.max.z + margin) continue;
                float dy = Mathf.Abs(p.y - b.max.y);
                // A strictly smaller gap is needed to replace the best, so ties keep the earlier
                // renderer. A negative maxDy matches nothing.
                if (dy > maxDy || dy >= bestDy) continue;
                bestDy = dy;
                surfaceY = b.max.y;
            }
            // False leaves surfaceY at 0.
            return bestDy < float.MaxValue;
        }
        /// The first registered water surface crossing the downward ray from o between minT and
        /// maxT.
        public bool WaterAlongRay(Vector3 o, Vector3 d, float minT, float maxT, out Vector3 hit)
        {
            hit = Vector3.zero;
            float limit = maxT;
            // Rays with d.y above -0.001, including horizontal and upward ones, never report a
            // hit, so the division below never sees zero.
            if (d.y > -0.001f) return false; // the window is one-sided
            foreach (var r in _rippleWater)
            {
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
                var b = r.bounds;
                // The test is strict, so an origin exactly on a plane still gives t = 0, accepted
                // when minT is 0 or less.
                if (o.y < b.max.y) continue; // the origin is below this surface's plane
                // t is in units of d, not metres: from y 10 to a surface at y 4 with d.y = -2, t
                // is 3.
                float t = (b.max.y - o.y) / d.y;
                if (t >= limit || t < minT) continue;
                var p = o + d * t;
                if (p.x < b.min.x || p.x > b.max.x || p.z < b.min.z || p.z > b.max.z) continue;
                // Shrinking the limit makes later planes beat this one only if nearer, so the
                // closest crossing wins regardless of set order.
                limit = t;
                hit = p;
            }
            // False leaves hit at zero.
            return limit < maxT;
        }
        void LogCaustics()
        {
            if (_causticLog.Count == 0) return;
            _log.LogInfo($"Caustics: {CausticMaterials} traced CAUSTICS material(s), {_causticRenderers.Count} mode-2 renderer variant(s): {string.Join("; ", _causticLog)}");
            _causticLog.Clear();
        }
        void DisposeCaustics()
        {
            // The variants were created here with new Material, so they are destroyed here. The
            // proxies they copied are left alone.
            foreach (var variant in _causticVariants.Values) if (variant != null) UnityEngine.Object.Destroy(variant);
            _causticVariants.Clear();
            _causticRenderers.Clear();
            // -1 is never a real count, so the next update treats any result, including zero, as a
            // change. CausticVolumesActive clamps it to 0 for display.
            _causticCount = -1;
            CausticMaterials = 0;
            // The shaders see zero strength until the next update runs.
            Shader.SetGlobalVector(IdCausticGlobal, Vector4.zero);
            _rippleWater.Clear();
            // Same as the caustic count: forces the next ripple update to rewrite and log.
            _rippleCount = -1;
            Shader.SetGlobalVector(IdRipple, Vector4.zero);
        }

        public int AlphaTestedMaterials { get; private set; }
        public int LitAlbedoEmissionMaterials { get; private set; }
        public int VertexBlendMaterials { get; private set; }
        /// <summary>
        /// Either form of the keyword counts.
        /// </summary>
        static bool HasKeyword(Material m, string keyword) => m.IsKeywordEnabled(keyword) || Array.IndexOf(m.shaderKeywords, keyword) >= 0;

        void MarkDirty(DynamicProxy d) { if (d != null) _dirty.Add(d); }
        public IEnumerable<string> DescribeVisibleAround(Vector3 p)
        {
            foreach (var d in _dynamic)
            {
                if (!d.Visible || d.Proxy == null) continue;
                // Only visible proxies whose bounds contain p are listed.
                if (!d.Proxy.bounds.Contains(p)) continue;
                var src = d.Source != null ? d.Source.sharedMaterial : null;
                yield return $"{(d.SourceTransform != null ? GameControl.PathOf(d.SourceTransform) : "?")} size {d.Proxy.bounds.size} "
                    + $"layer {(d.SourceObject != null ? d.SourceObject.layer : -1)} mask {d.Mask} src enabled {d.Source != null && d.Source.enabled} "
                    + $"mat {(src != null ? src.name + " / " + src.shader.name : "-")}";
            }
        }

        /// Bench aid for a reported miss: every skinned renderer near p, with its layer and whether
        /// a proxy visually contains it. A renderer that no proxy covers was never scanned.
        public IEnumerable<string> DescribeSkinnedNear(Vector3 p, float radius)
        {
            var bySource = new Dictionary<Renderer, DynamicProxy>();
            // If two proxies share a source, the later one in _dynamic is reported.
            foreach (var d in _dynamic) if (d.Source != null) bySource[d.Source] = d;
            foreach (var s in UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>())
            {
                // Renderers whose name ends in [UltraRT] are left out of the report.
                if (s.name.EndsWith("[UltraRT]")) continue;
                // Distance is measured to the bounds centre, so a large renderer reaching p can
                // still be left out.
                if ((s.bounds.center - p).magnitude > radius) continue;
                string note;
                if (!bySource.TryGetValue(s, out var d)) note = _known.Contains(s) ? "known, no proxy (skipped)" : "NO PROXY (never scanned)";
                else
                {
                    // -1 m marks a proxy without a mesh renderer.
                    float off = d.Proxy != null ? (d.Proxy.bounds.center - s.bounds.center).magnitude : -1f;
                    // Reported as 0 while the proxy is hidden.
                    float anchorMove = d.Visible && d.Root != null ? (d.Root.position - d.AddedRootPos).magnitude : 0f;
                    note = $"proxy visible {d.Visible} offset {off:F2} m mask {d.Mask} root moved {anchorMove:F2} m since added";
                }
                yield return $"{GameControl.PathOf(s.transform)} L{s.gameObject.layer} enabled {s.enabled}/{s.gameObject.activeInHierarchy} at {s.bounds.center}: {note}";
            }
        }

        public RayTracingAccelerationStructure Rtas { get; private set; }
        public int ActiveDynamicCount => _active.Count;
        public int SkinnedCount { get; private set; }
    }
}
