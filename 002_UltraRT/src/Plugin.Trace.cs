/*
 * Runs one frame of the ray-traced renderer. It reads the current mode from Modes[_mode] and
 * resets temporal filters when the mode kind changes, then sizes the trace targets and brings the
 * CPU-side scene proxies, lights, emitters and portal state up to date. After that it records GPU
 * work into _cmd: the acceleration-structure build, the main ray dispatch, then reflection
 * filtering, denoising and upsampling as the mode needs. A composite draw then overwrites the
 * game's frame, and volumetrics, veils and effects follow. Fields such as _lastKind,
 * _lastViewProj, _fbTex and _accumFrames carry state from one call to the next, and the
 * previous-image check assumes one call per rendered frame.
 */
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UltraRT;

public partial class Plugin
{
    /// <summary>
    /// Records the whole frame into _cmd in a fixed order: scene sync on the CPU,
    /// acceleration-structure build, main dispatch, post-passes, composite, then overlays. Each
    /// later stage reads textures that earlier stages wrote within the same buffer.
    /// </summary>
    private void Trace()
    {
        // name feeds RelightLook, and aux is reused by several stages: the shader _Mode, the
        // denoiser debug view, the reflection debug index and the cache debug view.
        var (name, kind, aux) = Modes[_mode];
        bool denoised = kind == Kind.Denoised;

        // Only the denoised kind asks for the player split.
        SetPlayerSplit(kind == Kind.Denoised);

        // Every kind except Standard is path traced. Reflection filtering is needed by both the
        // Denoised and the Reflection kinds.
        bool pathTrace = kind != Kind.Standard;
        bool needsRefl = denoised || kind == Kind.Reflection;

        // Fresh reference on the frame the denoised mode switches in.
        if (denoised && _lastKind != Kind.Denoised)
            _denoiser.Reset();
        // Light sampling history is dropped only when a traced kind follows Standard, so switching
        // between two traced kinds keeps it.
        if (pathTrace && _lastKind == Kind.Standard)
            _lightSampling.Reset();
        // Denoised and Reflection share the reflection filter, so switching between those two
        // keeps its history. It is reset only when entering from some other kind.
        if (needsRefl && _lastKind != Kind.Denoised && _lastKind != Kind.Reflection)
            _reflFilter.Reset();
        // This must stay after the three comparisons above. Updating it earlier would make every
        // test compare the kind with itself, and no reset would ever fire.
        _lastKind = kind;
        // Turning accumulation off here makes the view check further down zero _accumFrames every
        // frame. It also stops the increment at the end of the method.
        if (needsRefl) _accumulate = false;

        // Depth is fetched only for traced kinds and is null when the handler instance is missing.
        // A null depth disables upsampling below.
        RenderTexture depth = pathTrace ? MonoSingleton<PostProcessV2_Handler>.Instance?.depthBuffer : null;
        bool pathNow = PathTraceActive;
        bool rrNow = RayReconstructionFor(kind, depth);
        // Standard always traces at scale 1. Any change of scale, for example 1 to 0.5, discards
        // the light sampling history because its per-pixel state no longer lines up.
        float scale = !pathTrace ? 1f : TraceScaleFor(pathNow, rrNow);
        if (scale != _lastTraceScale)
        {
            _lastTraceScale = scale;
            _lightSampling.Reset();
        }
        // Upsampling needs all four conditions: the Denoised kind, an upsampler, its enabled
        // setting, and a depth buffer.
        bool upsample = kind == Kind.Denoised && _upsampler != null && _upsampler.Settings.enabled && depth != null;
        bool remodNow = RemodFor(pathNow, rrNow, upsample);
        // A grid of 0 means the grid path is off, and it also leaves the grid-jitter override
        // below inactive, since that override needs a grid larger than 2.
        _remodGridNow = remodNow ? RemodGrid(scale) : 0;
        // The grid passed in is _rr.ExactGrid whenever RayReconstructionFor returned true, and
        // otherwise the grid just chosen. TraceDims returns the trace size, the guard size and
        // guard scale, and the source size.
        TraceDims(
            pathTrace,
            scale,
            rrNow ? _rr.ExactGrid : _remodGridNow,
            depth,
            out int width,
            out int height,
            out int guardW,
            out int guardH,
            out _guardScale,
            out int sourceW,
            out int sourceH);

        // The jitter is chosen in three layers, and each later one overrides the earlier: the
        // upsampler's jitter first, then the grid jitter when the grid is larger than 2, then
        // _rr.NextJitter.
        _jitter = upsample && _upsampler.Settings.jitter
            ? _upsampler.NextJitter(depth.width, depth.height, sourceW, sourceH)
            : Vector2.zero;
        // _remodJitterIndex advances only on frames that use the grid jitter, so the sequence does
        // not skip phases while the grid path is off.
        if (_remodGridNow > 2 && _upsampler.Settings.jitter)
            _jitter = DlssRR.GridJitter(_remodJitterIndex++, _remodGridNow);
        if (rrNow) _jitter = _rr.NextJitter(); // the evaluated phase must match the one traced with

        // Targets are sized before any of them is bound or written later in the frame.
        EnsureTargets(width, height);

        // t0 spans the whole method and is reported as Perf.Sec.Trace at the end. The total
        // stopwatch only covers the scene sync that ends before the 600-frame report.
        long t0 = Perf.Now;
        var total = Stopwatch.StartNew();
        // New hierarchies the game instantiated since last frame.
        if (Patches.PendingHierarchies.Count > 0)
        {
            long tp = Perf.Now;
            // Each queued hierarchy is added to the proxies and, when effect geometry exists,
            // tracked as an enemy hierarchy. The queue is cleared after the loop so no hierarchy
            // is handled twice.
            foreach (var h in Patches.PendingHierarchies)
            {
                _proxies.AddHierarchy(h);
                _effectGeometry?.TrackEnemyHierarchy(h);
            }
            Patches.PendingHierarchies.Clear();
            Perf.Add(Perf.Sec.Hierarchies, tp);
        }
        if (Patches.PendingSpawns.Count > 0)
            RegisterSpawns();
        if (_proxies.DeferredCount > 0)
        {
            long tp = Perf.Now;
            // Catch up over a few frames, not all of it at once; a larger budget while the queue is long.
            _proxies.ProcessDeferred(_proxies.DeferredCount > 256 ? 2.0 : 0.75);
            Perf.Add(Perf.Sec.Hierarchies, tp);
        }
        // Spawns overflowed the queue: rescan now instead of waiting out RescanInterval.
        if (Patches.SpawnsOverflowed)
        {
            Patches.SpawnsOverflowed = false;
            // Mathf.Min pulls the next rescan forward to now without ever pushing an earlier
            // scheduled one back, so the check just below fires in this same frame.
            _nextRescan = Mathf.Min(_nextRescan, Time.realtimeSinceStartup);
        }
        if (Time.realtimeSinceStartup >= _nextRescan)
        {
            // The next rescan is scheduled from the start of this one, before the rescan runs.
            _nextRescan = Time.realtimeSinceStartup + RescanInterval;
            long tj = Perf.Now;
            Stopwatch ts = Stopwatch.StartNew();
            _proxies.Rescan();
            Perf.Add(Perf.Sec.Rescan, tj);
            Logger.LogInfo($"Rescan took {ts.Elapsed.TotalMilliseconds:F2} ms");
        }
        // A one-shot request: the flag is cleared before the re-add runs, so it happens once per
        // request.
        if (_readdDynamic)
        {
            _readdDynamic = false;
            Logger.LogInfo($"Re-added {_proxies.ReAddDynamic()} dynamic instances (diagnostic)");
        }
        // These per-frame proxy updates run before the acceleration structure is built later in
        // the method, so the build sees this frame's state.
        _proxies.SyncDynamic(false);
        _proxies.UpdateLava();
        _proxies.UpdateCaustics();
        if (_camera != null)
            _proxies.UpdateRippleCaustics(_camera.transform.position, SceneProxies.Transparents.waveFade,
                _sgBound > 0 && _sgSettings.water);
        UpdateWaterImpulses();
        _proxies.UpdateVeils();
        _proxies.UpdateFrosted();
        // Plugin settings are copied into static globals before SyncPortals and the two portal
        // passes, which run next.
        SceneProxies.PortalHops = _portalHops;
        SceneProxies.PortalUnhitTest = _portalUnhitTest;
        SceneProxies.PortalInfiniteHops = _portalInfHops;
        // Mirrors are traced when the setting is on or when the portal raster skip is active.
        SceneProxies.TraceMirrors = _rtMirrors || PortalRasterSkip.Active;
        Shader.SetGlobalFloat("_UltraRTPortalStart", _portalStart);
        DlssRR.GrazingMatch = _grazingMatch;
        DlssRR.MatchDebug = _matchDebug;
        DlssRR.ThinNear = _thinNear;
        _proxies.SyncPortals(_portals);
        PortalCrossingRemap();
        PortalViews();
        // This is 0 when the player model is not traced. Otherwise it is the player-ray bits
        // within 15, with bit 16 set while the cinematic view shows the player.
        Shader.SetGlobalInt(PlayerRaysId,
            SceneProxies.TracePlayerModel ? (_playerRays & 15) | (_cineShowPlayer ? 16 : 0) : 0);
        // The player glow and held-item settings are copied in before the update calls that
        // consume them.
        SceneProxies.PlayerEmissionGain = _v1Glow;

        SceneProxies.PlayerWeaponGlow = _v1WeaponGlow;
        SceneProxies.PlayerEyeGlow = _v1EyeGlow;
        _proxies.UpdatePlayerGlow();
        SceneProxies.PlayerHeldItem = _v1HeldItem;
        SceneProxies.PlayerHeldSize = _v1HeldSize;
        _proxies.UpdateHeldItem();
        // The eye position is passed as a point, with w set to 1.
        Vector3 eye = _camera.transform.position;
        Shader.SetGlobalVector(PlayerEyeId, new Vector4(eye.x, eye.y, eye.z, 1f));
        // When PlayerShadowBox finds no box, min is set to one and max to zero. This gives a range
        // whose minimum is above its maximum, which holds no points.
        if (_proxies.PlayerShadowBox(_camera.transform.position, out var playerBox))
        {
            Shader.SetGlobalVector(PlayerBoxMinId, playerBox.min);
            Shader.SetGlobalVector(PlayerBoxMaxId, playerBox.max);
        }
        else
        {
            Shader.SetGlobalVector(PlayerBoxMinId, Vector4.one);
            Shader.SetGlobalVector(PlayerBoxMaxId, Vector4.zero);
        }

        // Movers and effect geometry are updated after the proxy sync and before the emissive
        // update.
        UpdateMovers();
        UpdateEffectGeometry(pathTrace);

        long te = Perf.Now;
        // The emissive set gets the portal view points before Update, so that Update can use them
        // together with the camera position.
        _emissive.ViewPoints = _portalViews;
        _emissive.Update(_proxies, _camera.transform.position);
        UpdateRain();
        UpdateWet();
        UpdateDebrisGlow();
        Perf.Add(Perf.Sec.Emissive, te);

        // Only the sync section is added here. Dividing by _cpuFrames in the report gives the
        // average per frame.
        _cpuMs += total.Elapsed.TotalMilliseconds;
        _cpuFrames++;
        // The counters used below pile up over 600 frames, are reported once, and are then zeroed
        // in this block. Every "per frame" figure is a total divided by _cpuFrames.
        if (_cpuFrames >= 600)
        {
            MotionVectors mv = _proxies.Motion;
            // A tick count becomes milliseconds as ticks × 1000 / Stopwatch.Frequency. For
            // example, 6,000,000 ticks at a frequency of 10,000,000 over 600 frames gives 1 ms per
            // frame.
            Logger.LogInfo($"RT scene sync CPU avg {_cpuMs / _cpuFrames:F3} ms/frame; motion vectors {(MotionVectors.Enabled ? "on" : "off")}: " +
                $"{mv.SlotCount} slots, {mv.CopiesLastFrame} skinned pose copies/frame, {mv.SkinVertices} pose vertices, " +
                $"{(double)mv.RigidUpdates / _cpuFrames:F1} rigid updates/frame, {(double)_proxies.SkinnedTransformUpdateCount / _cpuFrames:F1} skinned transform updates/frame, " +
                $"{_proxies.NewInstancesReAdded} new rigid instances re-added ({_proxies.NewMeshInstancesReAdded} with a mesh new to the RTAS; scene total), " +
                $"{_proxies.SkinnedSettleReAdds} skinned re-added after a pose settled, motion CPU {mv.Ticks * 1000.0 / Stopwatch.Frequency / _cpuFrames:F3} ms/frame; " +
                $"deferred proxies: {_proxies.DeferredMade} made in {_proxies.DeferredMs:F1} ms (queue max {_proxies.DeferredMaxQueue}, now {_proxies.DeferredCount}), " +
                $"{_proxies.HierarchiesAdded} hierarchies ({Patches.SpawnCount} instantiated), {_proxies.Lights.Count} lights tracked ({_activeLights.Count} on); " +
                $"emissive: {_emissive.AliasBuilds} alias rebuilds ({_emissive.AliasTicks * 1000.0 / Stopwatch.Frequency:F1} ms), {_emissive.ActiveUpdates} active-set updates, " +
                $"new {_emissive.PendingTicks * 1000.0 / Stopwatch.Frequency:F1} ms, visibility {_emissive.VisibilityTicks * 1000.0 / Stopwatch.Frequency:F1} ms, transforms {_emissive.TransformTicks * 1000.0 / Stopwatch.Frequency:F1} ms; " +
                $"{_emissive.EmitterCount} emitters, {_emissive.OwnerCount} owners, {_handBuilds} handover builds; dynamic: {_proxies.DirtyEvaluations} dirty evaluations " +
                $"({_proxies.DirtyTicks * Perf.TickMs:F1} ms), active loop {_proxies.ActiveTicks * Perf.TickMs:F1} ms over {_proxies.ActiveDynamicCount}, poll {_proxies.PollTicks * Perf.TickMs:F1} ms");
            Logger.LogInfo($"Material sync ({Patches.PortalClones} portal clones registered so far): {_proxies.SyncSwaps} swaps, {_proxies.SyncStaticSwaps} static slot swaps, {_proxies.SyncBlockUpdates} property-block updates " +
                $"({_proxies.SyncHot} proxies followed), {_proxies.SyncPropertyUpdates} material property re-copies; {_proxies.SyncTicks * Perf.TickMs / _cpuFrames:F4} ms/frame " +
                $"(swap checks {_proxies.SyncSwapTicks * Perf.TickMs / _cpuFrames:F4}, blocks {_proxies.SyncHotTicks * Perf.TickMs / _cpuFrames:F4}, re-copies {_proxies.SyncCopyTicks * Perf.TickMs / _cpuFrames:F4}, static {_proxies.SyncStaticTicks * Perf.TickMs / _cpuFrames:F4})");
            // The material-sync counters are zeroed right after the log line that reports them, so
            // each report covers one window only.
            _proxies.SyncSwaps = _proxies.SyncStaticSwaps = _proxies.SyncBlockUpdates = _proxies.SyncPropertyUpdates = 0;
            _proxies.SyncTicks = _proxies.SyncSwapTicks = _proxies.SyncHotTicks = _proxies.SyncCopyTicks = _proxies.SyncStaticTicks = 0;
            // The cutout audit is always logged. The scrolling report is logged only when
            // DescribeScrolling returns one, and the player-model report only when player proxies
            // exist.
            Logger.LogInfo(_proxies.CutoutAudit());
            var scrollReport = _proxies.DescribeScrolling();
            if (scrollReport != null) Logger.LogInfo(scrollReport);
            if (_proxies.PlayerProxiesTotal > 0)
                Logger.LogInfo(_proxies.DescribePlayerModel(_camera.transform.position));
            if (_proxies.DisplacedCount > 0)
                Logger.LogInfo($"Vertex displacement ({(_displace ? "on" : "off")}): {_proxies.DisplacedCount} displaced proxies, {(double)_proxies.DisplaceDispatches / _cpuFrames:F1} dispatches/frame, " +
                    $"{(double)_proxies.DisplaceVertices / _cpuFrames:F0} vertices/frame, {(double)_proxies.DisplaceFrozen / _cpuFrames:F1} frozen/frame (range {_displaceRange} m, {_proxies.DisplaceSwitches} switches), record CPU {_proxies.DisplaceTicks * Perf.TickMs / _cpuFrames:F4} ms/frame");
            // The displacement counters are reset whether or not the report above was printed.
            _proxies.DisplaceDispatches = _proxies.DisplaceVertices = _proxies.DisplaceFrozen = _proxies.DisplaceSwitches = 0;
            _proxies.DisplaceTicks = 0;
            _proxies.DirtyEvaluations = 0;
            _proxies.DirtyTicks = _proxies.ActiveTicks = _proxies.PollTicks = 0;
            _emissive.AliasBuilds = 0;
            _emissive.AliasTicks = 0;
            _emissive.ActiveUpdates = 0;
            _emissive.PendingTicks = _emissive.VisibilityTicks = _emissive.TransformTicks = 0;
            _handBuilds = 0;
            _proxies.DeferredMade = 0;
            _proxies.DeferredMs = 0;
            _proxies.DeferredMaxQueue = 0;
            _proxies.HierarchiesAdded = 0;
            // SpawnCount is a static counter on Patches, and it is reset here along with the
            // plugin's own counters.
            Patches.SpawnCount = 0;
            mv.Ticks = 0;
            mv.RigidUpdates = 0;
            _proxies.SkinnedTransformUpdateCount = 0;
            _cpuMs = 0;
            _cpuFrames = 0;
        }

        // Dividing clip x and y by the guard scale shrinks the view inside the target. For
        // example, with _guardScale.x of 1.25, a point at clip x of 1 lands at 0.8. The composite
        // undoes this through UltraRTUVScaleId.
        Matrix4x4 viewProj = Matrix4x4.Scale(new Vector3(1f / _guardScale.x, 1f / _guardScale.y, 1f)) *
                             _camera.projectionMatrix * _camera.worldToCameraMatrix;
        // The jitter is in pixels and is turned into a clip-space offset of −2·jitter/size. For
        // example, a jitter of 0.5 at a width of 1000 shifts clip x by −0.001.
        if (_jitter != Vector2.zero)
            viewProj = Matrix4x4.Translate(new Vector3(-2f * _jitter.x / width, -2f * _jitter.y / height, 0f)) *
                       viewProj;
        // Progressive mode accumulates while the camera holds still and starts over on
        // any change; comparing 16 floats per frame is cheap next to a trace.
        if (!_accumulate || !Approximately(viewProj, _lastViewProj) || _mode != _lastMode)
            _accumFrames = 0;
        // The matrix is stored only after the comparison, so next frame compares against this
        // frame's jittered, guard-scaled matrix.
        _lastViewProj = viewProj;
        _lastMode = _mode;
        // One inverse is reused by the shader, the reflection filter, the denoiser and the
        // diagnostics.
        Matrix4x4 invViewProj = viewProj.inverse;

        // All GPU work for the frame is recorded into this single buffer, starting empty.
        _cmd.Clear();
        // The SlotTotal timer opened here is closed just before ViewmodelTraced near the end of
        // the method.
        _gpu?.Begin(_cmd, SlotTotal);
        _cmd.BeginSample(SampleBuild);
        // Displacement is recorded ahead of the acceleration-structure build in the buffer.
        if (_proxies.DisplacedCount > 0)
        {
            SceneProxies.DisplacementActive = _displace;
            SceneProxies.DisplacementRange = _displaceRange;
            _gpu?.Begin(_cmd, SlotDisplace);
            _proxies.RecordDisplacement(_cmd, _camera.transform.position);
            _gpu?.End(_cmd, SlotDisplace);
        }
        _gpu?.Begin(_cmd, SlotRtas);
        // When _rayQuery exists, its begin and end calls bracket the build.
        _rayQuery?.BeginRtasBuild(_cmd);
        _cmd.BuildRayTracingAccelerationStructure(_proxies.Rtas);
        _rayQuery?.EndRtasBuild(_cmd);
        _gpu?.End(_cmd, SlotRtas);
        _cmd.EndSample(SampleBuild);

        // The hit pass is set on the shader before the parameters are bound.
        RayTracingShader shader = MainTraceShader(pathTrace);
        shader.SetShaderPass("UltraRTHit");
        _cmd.SetRayTracingAccelerationStructure(shader, "_Scene", _proxies.Rtas);
        _cmd.SetRayTracingTextureParam(shader, "_Output", _output);
        _cmd.SetRayTracingMatrixParam(shader, "_InvViewProj", invViewProj);
        _cmd.SetRayTracingVectorParam(shader, "_CamPos", _camera.transform.position);
        // Previous frame's finished image, offered only when it was finished last frame in the same mode.
        bool prevReady = _fbTex != null && _fbTex != _output && _fbMode == _mode && _fbFrame == Time.frameCount - 1;
        // When the previous image is not ready, a black texture takes its place, and
        // _UltraRTPortalFeedback is set to 0.
        _cmd.SetRayTracingTextureParam(shader, "_UltraRTPrevImage", prevReady ? _fbTex : Texture2D.blackTexture);
        _cmd.SetRayTracingMatrixParam(shader, "_UltraRTPrevViewProj", _fbViewProj);
        _cmd.SetRayTracingFloatParam(shader, "_UltraRTPortalFeedback", prevReady ? 1f : 0f);
        _cmd.SetRayTracingIntParam(shader, "_UltraRTPortalCheapHops", Mathf.Max(0, _portalCheapHops));
        // The mode and frame are recorded now. _fbTex itself is replaced only after the composite,
        // so the next frame's check pairs that image with this mode and frame.
        _fbMode = _mode;
        _fbFrame = Time.frameCount;

        // _Mode is 0 when the reflection filter handles aux or when aux is a cache debug index.
        // Those indices are consumed by TraceCacheDebug instead.
        _cmd.SetRayTracingIntParam(shader, "_Mode", needsRefl || aux >= CacheDebugModeBase ? 0 : aux);
        _cmd.SetRayTracingFloatParam(shader, "_LightRadius", _lightRadius);
        // Relighting turns on from the mode name or the force flag. When it is off, the tonemap
        // white is set to 0.
        _relightActive = RelightLook(name) || _relightForce;
        _cmd.SetRayTracingVectorParam(shader, "_Relight", RelightParams);
        _cmd.SetGlobalFloat("_UltraRTTonemapWhite", _relightActive ? _relightWhite : 0f);
        SkyGlobals();
        _cmd.SetRayTracingFloatParam(shader, "_FixtureShadows", _fixtureShadows ? 1f : 0f);

        // The path-traced binding block. PathTraceLightsBegin and PathTraceLightsEnd bracket the
        // light sampling, emissive and path-trace bindings.
        if (pathTrace)
        {
            long lt = Perf.Now;
            // GatherLights fills the light buffers and counts before they are bound and handed to
            // light sampling.
            GatherLights();
            Perf.Add(Perf.Sec.Lights, lt);
            var ambient = RenderSettings.ambientLight;
            _cmd.SetRayTracingBufferParam(shader, "_Lights", _lightBuffer);
            _cmd.SetRayTracingBufferParam(shader, "_LightMasks", _lightMaskBuffer);
            _cmd.SetRayTracingIntParam(shader, "_LightCount", _surfLightCount);
            long ts = Perf.Now;
            PathTraceLightsBegin(pathNow, rrNow);
            // The view points are replaced each frame rather than appended to.
            _lightSampling.ViewPoints.Clear();
            _lightSampling.ViewPoints.AddRange(_portalViews);
            _lightSampling.Bind(_cmd, shader, _camera.transform.position, _packedLights, _lightData, _surfLightCount,
                _lightBuffer);
            Perf.Add(Perf.Sec.LightSampling, ts);
            // The emissive binding comes after light sampling because it takes the sampling's
            // ActiveMode.
            _emissive.Bind(_cmd, shader, _lightSampling.ActiveMode);
            _cmd.SetRayTracingIntParam(shader, "_FrameIndex", (int)_frameIndex);
            _cmd.SetRayTracingIntParam(shader, "_AccumFrames", (int)_accumFrames);
            _cmd.SetRayTracingVectorParam(shader, "_SkyColor",
                new Vector4(ambient.r, ambient.g, ambient.b, 1f));
            BindSky(shader);
            // For example, an ambient of (0.1, 0.2, 0.3) is bound as _SkyColor (0.1, 0.2, 0.3, 1)
            // and as _Ambient (0.2, 0.4, 0.6, 2), because w is scaled too.
            _cmd.SetRayTracingVectorParam(shader, "_Ambient", new Vector4(ambient.r, ambient.g, ambient.b, 1f) * 2f);
            _cmd.SetRayTracingFloatParam(shader, "_PrimaryAmbient", _primaryAmbient);
            _cmd.SetRayTracingFloatParam(shader, "_BounceAmbient", 1f);
            _cmd.SetRayTracingFloatParam(shader, "_LightScale", 1f);
            _cmd.SetRayTracingFloatParam(shader, "_EmissionScale", 1f);
            _cmd.SetRayTracingTextureParam(shader, "_Radiance", _gRadiance);
            _cmd.SetRayTracingTextureParam(shader, "_Surface", _gSurface);
            _cmd.SetRayTracingTextureParam(shader, "_Reflection", _gReflection);
            _cmd.SetRayTracingVectorParam(shader, "_ReflParams", _reflSettings.ShaderParams);
            _cmd.SetRayTracingFloatParam(shader, "_ReflMaxRadiance", Mathf.Max(0.01f, _reflSettings.maxRadiance));
            _cmd.SetRayTracingVectorParam(shader, "_ReflCache", _reflSettings.CacheParams);
            _cmd.SetRayTracingTextureParam(shader, "_NormalDepth", _gNormalDepth);
            _cmd.SetRayTracingTextureParam(shader, "_InstanceId", _gInstanceId);
            long tc = Perf.Now;
            // The radiance cache trace is recorded before the main dispatch. Its resolve is
            // recorded after the dispatch.
            TraceRadianceCache(shader, ambient);
            Perf.Add(Perf.Sec.Cache, tc);
            BindTransparents(shader, denoised, viewProj, width, height);
            BindBloodWet(shader, width, height);
            BindStains(shader, kind == Kind.Denoised || kind == Kind.Reflection);
            BindStainedGlass(shader);
            BindPathTrace(shader, pathNow, rrNow);
            PathTraceLightsEnd();
        }
        else
        {
            // Non-path-traced modes bind only the depth scale here.
            _cmd.SetRayTracingFloatParam(shader, "_DepthScale", 150);
        }

        // Path Tracing prewarm: a single 1x1 dispatch of its ray generation while another mode is active.
        if (pathTrace && !pathNow && !_ptPrewarmed && _ptSettings.prewarm && _ptPrewarmWanted)
        {
            // Setting the flag limits this to one prewarm. The else branch sets it as soon as the
            // path tracer is actually running, so no prewarm happens after that.
            _ptPrewarmed = true;
            _ptPrewarmFrame = Time.frameCount;
            _cmd.DispatchRays(shader, "RayGenPT", 1, 1, 1);
        }
        else if (pathNow)
        {
            _ptPrewarmed = true;
        }

        bool portalImages = pathTrace && PortalLightImages > 0;
        // Image chains: each is warmed once with a 1x1 dispatch.
        if (pathTrace && _ptSettings.prewarm && _portalLights)
        {
            // _imgPrewarmed is a bit mask: bit 1 marks the non-path-traced image chain and bit 2
            // the path-traced one.
            int bit = pathNow ? 2 : 1;
            // A chain is warmed only if its bit is clear, and only on the first pass through this
            // block or once portal sides exist.
            bool warm = (_imgPrewarmed & bit) == 0 &&
                        (_imgPrewarmFirst || _proxies != null && _proxies.PortalSideCount > 0);
            // On the first pass, with the path tracer wanted but not running, its image chain is
            // warmed as well.
            if (!pathNow && _imgPrewarmFirst && _ptPrewarmWanted && (_imgPrewarmed & 2) == 0)
            {
                _imgPrewarmed |= 2;
                _cmd.DispatchRays(shader, "RayGenPTImg", 1, 1, 1);
            }
            _imgPrewarmFirst = false;
            // When portal images are already on, the main dispatch below uses an image ray
            // generation anyway, so the bit is only marked.
            if (warm && !portalImages)
            {
                _imgPrewarmed |= bit;
                _cmd.DispatchRays(shader, pathNow ? "RayGenPTImg" : "RayGenImg", 1, 1, 1);
            }
            else if (portalImages)
            {
                _imgPrewarmed |= bit;
            }
        }

        _cmd.BeginSample(SampleTrace);
        _gpu?.Begin(_cmd, SlotDispatch);
        // The ray generation is chosen in this order. Standard uses RayGen, and Reference light
        // sampling uses RayGenRef. A running path tracer uses RayGenPT, or RayGenPTImg with portal
        // images. Otherwise RayGenImg is used with portal images, else RayGen.
        string gen = !pathTrace
            ? "RayGen"
            : (_lightSampling.ActiveMode == LightSamplingMode.Reference
                ? "RayGenRef"
                : pathNow ? (portalImages ? "RayGenPTImg" : "RayGenPT") : portalImages ? "RayGenImg" : "RayGen");
        // One ray per trace pixel, so the dispatch is sized by width and height.
        _cmd.DispatchRays(shader, gen, (uint)width, (uint)height, 1);
        _rtTracedFrame = Time.frameCount;
        // The mode label passed along is the path-trace mode name, "relight/pt-dn", or the kind
        // name. ", transRect off" is added when _transRect is false.
        RequestRayCounts(pathTrace, width, height,
            (pathNow ? PathTraceModeName : kind == Kind.Denoised ? "relight/pt-dn" : kind.ToString()) +
            (_transRect ? "" : ", transRect off"));
        _gpu?.End(_cmd, SlotDispatch);
        _cmd.EndSample(SampleTrace);

        // The resolve follows the dispatch so it runs after the main trace in the buffer.
        if (pathTrace) ResolveRadianceCache();

        if (_diagDispatches > 0 && pathTrace) DiagDispatches(invViewProj);

        _proxies.RecordMotionCopies(_cmd);

        // Only Kind.PathTrace draws the cache debug, using aux as its index.
        if (kind == Kind.PathTrace) TraceCacheDebug(aux, invViewProj);

        long tp2 = Perf.Now;
        if (pathTrace)
            TraceParticleLight(kind);
        Perf.Add(Perf.Sec.Particles, tp2);

        long tv = Perf.Now;
        // _displayed starts as the raw trace output. The reflection debug view or the denoised
        // image may replace it below.
        _displayed = _output;
        if (needsRefl)
        {
            var refl = new ReflectionInputs
            {
                surface = _gSurface,
                reflection = _gReflection,
                normalDepth = _gNormalDepth,
                instanceId = _gInstanceId,
                viewProj = viewProj,
                invViewProj = invViewProj,
                camPos = _camera.transform.position,
                albedo = _gAlbedo,
                emission = _gEmission,
                specular = _gSpecular,
                debug = _gReflDebug,
            };
            _cmd.BeginSample(SampleReflections);
            // aux reaches the filter only in the Reflection kind. The final argument is true only
            // when RayReconstructionFor returned true, the bypass setting is on and the kind is
            // not Reflection.
            _reflFilter.Execute(_cmd, in refl, _reflSettings, kind == Kind.Reflection ? aux : 0,
                rrNow && _reflBypassRR && kind != Kind.Reflection);
            _cmd.EndSample(SampleReflections);
            if (kind == Kind.Reflection)
                _displayed = _gReflDebug;
        }

        if (denoised)
        {
            // The target is half-float when HDR native output is live and 8-bit otherwise. It is
            // recreated, releasing the old one, whenever the size or the format differs.
            RenderTextureFormat wantFmt = HdrNativeLive ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;
            if (_denoised == null || _denoised.width != width || _denoised.height != height ||
                _denoised.format != wantFmt)
            {
                if (_denoised != null) _denoised.Release();
                _denoised = new RenderTexture(width, height, 0, wantFmt, RenderTextureReadWrite.Linear)
                {
                    enableRandomWrite = true,
                };
                _denoised.filterMode = FilterMode.Point;
                _denoised.name = "UltraRT Denoised";
                _denoised.Create();
            }

            // aux is cast directly to DenoiserDebugView.
            _denoiser.Settings.debugView = (DenoiserDebugView)aux;
            var inputs = new DenoiserInputs
            {
                radiance = _gRadiance,
                albedo = _gAlbedo,
                emission = _gEmission,
                normalDepth = _gNormalDepth,
                instanceId = _gInstanceId,
                specular = _gSpecular,
                moverFlags = _gRadiance,
                viewProj = viewProj,
                invViewProj = invViewProj,
                camPos = _camera.transform.position,
            };
            _cmd.BeginSample(SampleDenoise);
            _gpu?.Begin(_cmd, SlotDenoise);
            _denoiser.FrameTime = Time.unscaledDeltaTime;
            BindExposure();
            VfxBloomSource(kind, width, height, rrNow, depth);
            // Without the grid path the denoiser's grid targets are cleared, so targets from an
            // earlier frame are not used.
            if (remodNow)
                RemodPrepare(width, height, invViewProj);
            else
                _denoiser.RemodTarget = _denoiser.RemodDemod = null;
            HdrPrepare(kind, aux, rrNow, width, height, depth);
            // When RayReconstructionFor returned true, the denoiser, the HDR submit and the
            // exposure pass are skipped, and _displayed still points at _denoised.
            if (!rrNow) _denoiser.Execute(_cmd, in inputs, _denoised);
            if (!rrNow) HdrSubmitDenoiser();
            if (!rrNow) RunExposure(width, height);
            _gpu?.End(_cmd, SlotDenoise);
            _cmd.EndSample(SampleDenoise);
            _displayed = _denoised;
            TraceTransparents(viewProj);
        }

        BindGameDepth(pathTrace);
        // The soft-particle factor is 1/max(0.02, softDistance). A distance of 0.5 gives 2, and
        // 0.01 is clamped to 50. The vector is zero when soft particles are off or no depth copy
        // exists.
        _cmd.SetGlobalVector(SoftParticlesId,
            _depthCopy != null && pathTrace && _particleSettings.soft
                ? new Vector4(1f / Mathf.Max(0.02f, _particleSettings.softDistance), 1f, 0f, 0f)
                : Vector4.zero);

        bool upsampled = false;
        Texture upsampledImage = null;
        // If RunRayReconstruction returns false, control falls through to the ordinary upsampling
        // branch, which is still subject to its own conditions.
        if (rrNow && _depthCopy != null &&
            RunRayReconstruction(width, height, viewProj, new Vector2Int(guardW, guardH)))
        {
            upsampled = true;
            upsampledImage = _rr.Final;
        }
        else if (upsample && _displayed == _denoised && _depthCopy != null)
        {
            _gpu?.Begin(_cmd, SlotUpsample);
            // The history is treated as fresh when the denoiser generation changed or the last
            // upsample was not on the previous frame. For example, if _upsampledFrame is 41 and
            // _frameIndex is 43, a frame was skipped, so it is fresh.
            bool fresh = _denoiser.Generation != _upsamplerGen || _upsampledFrame != _frameIndex - 1;
            _upsamplerGen = _denoiser.Generation;
            _upsampledFrame = _frameIndex;
            if (remodNow)
            {
                upsampledImage = RemodUpsample(new Vector2Int(guardW, guardH), fresh);
                _cmd.SetGlobalTexture(UltraRTUpsampledId, upsampledImage);
            }
            else
            {
                // With HDR native output the upsampler runs unclamped.
                _upsampler.Unclamped = _hdrNativeNow;
                _upsampler.Execute(_cmd, _camera, _denoised, _gNormalDepth, _gInstanceId, _depthCopy, new Vector2Int(guardW, guardH), _guardScale, _jitter, fresh);
                _cmd.SetGlobalTexture(UltraRTUpsampledId, _upsampler.Output);
                upsampledImage = _upsampler.Output;
            }
            _gpu?.End(_cmd, SlotUpsample);
            upsampled = true;
        }

        Perf.Add(Perf.Sec.Denoise, tv);

        // Composite: overwrite-draw the game's own frame with the traced frame.
        _gpu?.Begin(_cmd, SlotBlit);
        // The composite reads the chosen image, undoes the guard scale through the UV scale, and
        // uses z as the upsampled flag.
        _cmd.SetGlobalTexture(UltraRTImageId, _displayed);
        _cmd.SetGlobalVector(UltraRTUVScaleId,
            new Vector4(1f / _guardScale.x, 1f / _guardScale.y, upsampled ? 1f : 0f, 0f));
        // Non-path-traced modes bind white in place of normal and depth.
        _cmd.SetGlobalTexture(UltraRTNormalDepthId, pathTrace ? _gNormalDepth : (Texture)Texture2D.whiteTexture);
        _cmd.SetGlobalTexture(UltraRTInstanceIdId, _gInstanceId);
        if (_gSurface != null)
            _cmd.SetGlobalTexture(UltraRTSurfaceId, _gSurface);
        _cmd.SetGlobalFloat(UltraRTSurfaceOnId, _gSurface != null ? 1f : 0f);
        // Three vertices are drawn with pass 0 of _compositeMat and no mesh bound.
        _cmd.DrawProcedural(Matrix4x4.identity, _compositeMat, 0, MeshTopology.Triangles, 3);
        _gpu?.End(_cmd, SlotBlit);

        // One-frame reprojection buffer: the upsampled image when there is one, else the
        // finished trace when it differs from the raw output.
        _fbTex = upsampledImage != null ? upsampledImage : (_displayed != _output ? _displayed : (Texture)null);
        // An upsampled image is paired with the camera's unjittered, unguarded matrix. The raw
        // trace is paired with this frame's viewProj, matching how it was traced.
        _fbViewProj = upsampledImage != null ? _camera.projectionMatrix * _camera.worldToCameraMatrix : viewProj;

        long tv3 = Perf.Now;
        // Volumetrics and veils are recorded after the composite, so they apply on top of it.
        TraceVolumetrics(kind, upsampled);
        TraceVeils(kind, aux);
        Perf.Add(Perf.Sec.Volumetrics, tv3);

        CopyPreAlpha();

        long td = Perf.Now;
        // The SlotTotal timer is closed after the effects pass.
        TraceVfx(kind);
        Perf.Add(Perf.Sec.Vfx, td);
        _gpu?.End(_cmd, SlotTotal);
        ViewmodelTraced(kind);
        // _frameIndex advances last, so the freshness check above compares against the value it
        // had during this frame.
        _frameIndex++;
        Perf.Add(Perf.Sec.Trace, t0);

        // The count is raised after the dispatch, so the first accumulated frame is traced with
        // _AccumFrames at 0.
        if (pathTrace && _accumulate) _accumFrames++;

        // The post-increment makes this log fire only on the first traced frame. GpuBytes >> 20
        // gives whole MiB: for example, 50,331,648 bytes becomes 48.
        if (_tracedFrames++ == 0)
            Logger.LogInfo($"First trace OK: {width}x{height}, instances={_proxies.Rtas.GetInstanceCount()}, " +
                           $"lights={_lightCount}, cache={(_radianceCache?.Active == true ? $"{_cacheSettings.mode} {_radianceCache.Capacity} slots {_radianceCache.GpuBytes >> 20} MB" : "off")}, " +
                           $"rayQuery={(_rayQuery != null ? _rayQuery.Status : "off")}");
    }
}
