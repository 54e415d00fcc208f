/*
 * Drives a ray-traced view from the camera pre-render hook. For the camera named "Main Camera" it
 * attaches one command buffer at the skybox or opaque stage and resets the per-frame subsystems.
 * It publishes portal trim and skip state, then records Trace into the buffer, turning the view
 * off if Trace throws. Other cameras only get the viewmodel pass and, in frames the HDR flag
 * marks, the HDR scene pass. Supporting code sizes the output and G-buffer targets, copies the
 * game's depth, picks sky materials and turns cubemaps into cached lat-long textures. Diagnostic
 * loggers cover lights, fixture lift placement and renderers around the camera.
 */
using BepInEx;
using BepInEx.Configuration;
using GBT;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using System;
using System.Collections.Generic;
using System.Linq;
using PluginConfig.API.Functionals;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Compares _activeLights with the lights already reported and logs each change. Distances are
    /// measured from the camera, or from the origin while no camera is set.
    /// </summary>
    private void LogLightToggles()
    {
        var camPos = _camera != null ? _camera.transform.position : Vector3.zero;
        // _loggedOff is a reused scratch list. Departed lights are gathered first because removing
        // them from _loggedOn while iterating it would throw.
        _loggedOff.Clear();
        foreach (var l in _loggedOn)
            if (l == null || !_activeLights.Contains(l)) _loggedOff.Add(l);
        foreach (var l in _loggedOff)
        {
            _loggedOn.Remove(l);
            Logger.LogInfo(l == null ? $"light off (destroyed) at t {Time.time:F2}" :
                FormattableString.Invariant(
                    $"light off at t {Time.time:F2}: '{GameControl.PathOf(l.transform)}' {l.type} I {l.intensity:F2} range {l.range:F0} dist {(l.transform.position - camPos).magnitude:F1}"));
        }
        // Add returns true only when the light was not yet in _loggedOn, so each light logs "on"
        // once until it leaves the active set.
        foreach (var l in _activeLights)
            if (_loggedOn.Add(l))
                Logger.LogInfo(FormattableString.Invariant(
                    $"light on at t {Time.time:F2}: '{GameControl.PathOf(l.transform)}' {l.type} col {l.color} I {l.intensity:F2} range {l.range:F0} dist {(l.transform.position - camPos).magnitude:F1} mask 0x{l.cullingMask:X8}"));
    }

    // Lifts fixture lights above their housing.
    private void UpdateFixtureLifts()
    {
        // With the lift toggle off, the map is emptied and the source is forgotten, so turning it
        // back on forces a rebuild.
        var proxies = _fixtureLift ? _proxies : null;
        if (proxies == null) { _fixtureLifts.Clear(); _fixtureLiftSource = null; return; }
        // The rebuild is skipped while the same proxies object is in use and its FixtureVersion
        // has not changed.
        if (ReferenceEquals(proxies, _fixtureLiftSource) && proxies.FixtureVersion == _fixtureLiftVersion) return;
        _fixtureLiftSource = proxies;
        _fixtureLiftVersion = proxies.FixtureVersion;
        _fixtureLifts.Clear();
        int covered = 0, overLimit = 0;
        foreach (var (l, fb) in proxies.FixtureBounds)
        {
            if (l == null) continue;
            var p = l.transform.position;
            // The radius is the smaller horizontal half-extent, clamped to FixtureRadiusMin..FixtureRadiusMax.
            // For example, extents (0.3, _, 0.2) give 0.2 when that is above the minimum.
            float radius = Mathf.Clamp(Mathf.Min(fb.extents.x, fb.extents.z), FixtureRadiusMin, FixtureRadiusMax);
            // The lift moves the light to FixtureLiftAbove over the housing top and is never
            // negative. For example, a top at 3.0 and a light at 2.8 give 0.2 plus
            // FixtureLiftAbove.
            float lift = Mathf.Max(0, fb.max.y + FixtureLiftAbove - p.y);
            // Casts 1 m upward from 2 cm above the housing top and ignores triggers. A hit means
            // something sits above the fixture, so lifting would put the light into it.
            bool hit = Physics.Raycast(new Vector3(p.x, fb.max.y + 0.02f, p.z), Vector3.up, out var rayHit, 1, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore);
            if (_logFixtures) Logger.LogInfo($"fixture light {GameControl.PathOf(l.transform)} at {p} bounds {fb.min}..{fb.max} lift {lift:F2}" +
                (hit ? $" covered by {rayHit.collider.name} at {rayHit.distance:F2} m" : ""));
            // The second test rejects housings whose top is more than 40% of their height above
            // the light. For example, with a height of 1 and the top 0.5 above, 0.5 > 0.4.
            if (lift > FixtureLiftMax || fb.max.y - p.y > 0.4f * fb.size.y)
            {
                overLimit++; // too far below the light or too deep inside it
                continue;
            }
            if (hit) { covered++; continue; }
            // y holds the upward offset and w holds the radius negated.
            _fixtureLifts[l] = new Vector4(0, lift, 0, -radius);
        }
        Logger.LogInfo($"Fixture lights: {_fixtureLifts.Count} lifted above their fixture, {covered} covered (kept), " +
            $"{overLimit} too deep in it (kept); {proxies.StaticEnclosed.Count} in a static housing (soft-shadow radius {EnclosedLightRadius} m)");
    }

    /// <summary>
    /// Logs each point or spot light within radius of c, including inactive ones, together with up
    /// to 12 nearby renderers, smallest first.
    /// </summary>
    private void LogLightsNear(Vector3 c, float radius)
    {
        var renderers = FindObjectsOfType<Renderer>();
        foreach (var light in FindObjectsOfType<Light>())
        {
            if (!(light.type == LightType.Point || light.type == LightType.Spot)) continue;
            var p = light.transform.position;
            if ((p - c).magnitude > radius) continue;
            // SqrDistance < 1 keeps renderers whose bounds lie within 1 m of the light. The
            // plugin's own "[UltraRT]" renderers are excluded. Anything with a diagonal under 12
            // passes, and so does one with render queue 2500 or higher and a diagonal under 60.
            var near = string.Join(" ; ", renderers
                .Where(r => r != null && !r.name.EndsWith("[UltraRT]") && r.bounds.SqrDistance(p) < 1f &&
                    (r.bounds.size.magnitude < 12f
                     || r.sharedMaterial is { renderQueue: >= 2500 } && r.bounds.size.magnitude < 60f))
                .OrderBy(r => r.bounds.size.magnitude).Take(12)
                .Select(r => $"{r.name}{(r.isPartOfStaticBatch ? "[static]" : "")} L{r.gameObject.layer} {r.bounds.min}..{r.bounds.max} " +
                    string.Join("+", r.sharedMaterials.Where(m => m != null)
                        .Select(m => $"{m.name}/{m.shader.name}/q{m.renderQueue}" + (m.HasProperty("_SurfaceType") ? $"/st{m.GetFloat("_SurfaceType")}" : "")))));
            Logger.LogInfo($"light near cam: {GameControl.PathOf(light.transform)} {light.type} at {p} range {light.range:F1} int {light.intensity:F2} col {light.color} " +
                $"{(light.type == LightType.Spot ? $"angle {light.spotAngle:F0} fwd {light.transform.forward:F2} " : "")}mask 0x{light.cullingMask:X8} on {light.isActiveAndEnabled} " +
                $"comps {string.Join(",", light.GetComponents<MonoBehaviour>().Where(b => b != null).Select(b => b.GetType().Name))}" +
                $" | {near}");
        }
    }

    private void LogEnclosing(Vector3 c)
    {
        // Lists large renderers (bounds diagonal at least 8) whose bounds contain c, skipping the
        // plugin's own "[UltraRT]" objects.
        foreach (var r in FindObjectsOfType<Renderer>())
            if (r != null && !r.name.EndsWith("[UltraRT]") && r.bounds.Contains(c) && r.bounds.size.magnitude >= 8f)
            {
                var m = r.sharedMaterial;
                Logger.LogInfo($"enclosing camera: {GameControl.PathOf(r.transform)} {r.GetType().Name} layer {r.gameObject.layer} " +
                    $"enabled {r.enabled}/{r.gameObject.activeInHierarchy} static {r.isPartOfStaticBatch} size {r.bounds.size} " +
                    $"mat {(m != null ? m.name + " / " + m.shader.name : "-")} queue {(m != null ? m.renderQueue : 0)}");
            }
    }

    /// <summary>(Re)creates a G-buffer target with random write enabled.</summary>
    private void EnsureGBuffer(ref RenderTexture rt, int w, int h, RenderTextureFormat format, string name)
    {
        // Only a size change rebuilds the texture. Calling again with the same size but a
        // different format keeps the old one.
        if (rt != null && rt.width == w && rt.height == h) return;
        if (rt != null) rt.Release();
        rt = new RenderTexture(w, h, 0, format) { enableRandomWrite = true, filterMode = FilterMode.Point, name = name };
        rt.Create();
    }

    /// <summary>Command buffer slot: AfterSkybox for cameras that clear to a skybox,
    /// AfterForwardOpaque for every other camera.</summary>
    private CameraEvent InjectEventFor(Camera cam)
    {
        // && binds tighter than ||, so the Skybox clear flag is required in both cases. Then
        // either a global skybox exists or the camera has an enabled Skybox component with a
        // material.
        bool usesSkybox = cam.clearFlags == CameraClearFlags.Skybox &&
            (RenderSettings.skybox != null || cam.TryGetComponent<Skybox>(out var sb) && sb.enabled && sb.material != null);
        return usesSkybox ? CameraEvent.AfterSkybox : CameraEvent.AfterForwardOpaque;
    }

    /// <summary>Runs the pipeline; called on every rendered camera, records the RT pass for the main camera.</summary>
    private void OnCameraPreRender(Camera cam)
    {
        // Without a command buffer nothing runs, not even the non-main camera passes.
        if (cam == null || _cmd == null) return;
        Shader.SetGlobalVector(SoftParticlesId, Vector4.zero);
        // Every camera other than the one named "Main Camera" takes this branch and never records
        // the RT pass.
        if (cam.name != "Main Camera")
        {
            ViewmodelPreRender(cam);
            // The HDR scene pass runs only in the frame that set _hdrNativeFrame.
            if (_hdrNativeFrame == Time.frameCount) HdrScenePreRender(cam, MonoSingleton<PostProcessV2_Handler>.Instance);
            return;
        }
        // Only the main camera drives the RT pass.
        if (_recordedFrame == Time.frameCount && cam == _attachedCam) return;
        Shader.SetGlobalVector(HdrNativeId, Vector4.zero);
        _recordedFrame = Time.frameCount;
        _camera = cam;
        var target = InjectEventFor(cam);
        // Re-attaches when the camera or the injection event changed. The buffer is removed from
        // the old camera and event first so it is not run twice.
        if (_attachedCam != cam || target != _attachedEvent)
        {
            if (_attachedCam != null) _attachedCam.RemoveCommandBuffer(_attachedEvent, _cmd);
            cam.AddCommandBuffer(target, _cmd);
            _attachedCam = cam;
            _attachedEvent = target;
            // Attachment logs stop once the counter reaches 20.
            if (_camSwitchLogs++ < 20) Logger.LogInfo(
                $"RT attached to camera {GameControl.PathOf(cam.transform)} at {target} (id {cam.GetInstanceID()}, " +
                $"clear {cam.clearFlags}, target {(cam.targetTexture != null ? cam.targetTexture.name : "screen")}, mask {cam.cullingMask:X}, " +
                $"near {cam.nearClipPlane} far {cam.farClipPlane}{(cam.farClipPlane / cam.nearClipPlane > 1e7f ? ": far plane past float precision (UltraRTCamera.hlsl)" : "")})");
        }

        // The buffer is cleared before any early return below, so on frames that skip Trace the
        // attached buffer runs empty.
        _cmd.Clear();
        TransparentFrameReset();
        VolumetricsFrameReset(cam);
        VfxFrameReset(cam);
        SceneProxies.PortalRasterTrim = _portalRasterTrim;
        // Rasterized side-wall trim: only while the denoised RT view is live.
        bool trimSession = _proxies?.Rtas != null && _viewEnabled && _ptShader != null && _compositeMat != null &&
            _proxies.Rtas.GetInstanceCount() > 0 && Modes[_mode].kind == Kind.Denoised;
        _proxies?.ApplyPortalRasterTrim(trimSession);
        // Portal draw skip: needs the trim session, the toggles, the hook and portal sides in the RTAS.
        SceneProxies.PortalRasterSkip = _portalRasterSkip;
        // PortalSidesInRtas > 0 is checked last; by then trimSession has already ensured _proxies
        // is not null.
        bool portalSkip = trimSession && _portalRasterSkip && _portals && PortalRasterSkip.Hooked && _proxies.PortalSidesInRtas > 0;
        PortalRasterSkip.Proxies = _proxies;
        PortalRasterSkip.Active = portalSkip;
        Shader.SetGlobalInt(PortalOwnId, portalSkip ? 1 : 0);
        // The portal flags above are published before this return, so frames without RT turn trim
        // and skip off.
        if (_proxies?.Rtas == null || !_viewEnabled || _ptShader == null || _compositeMat == null) return;
        if (_proxies.Rtas.GetInstanceCount() == 0) return;
        LogLongFrame();

        try { Trace(); }
        catch (Exception ex)
        {
            // Partly recorded commands are dropped. _viewEnabled stays false, so later frames
            // return early until something sets it again.
            _cmd.Clear();
            Logger.LogError($"Trace failed, disabling view: {ex}");
            _viewEnabled = false;
        }
    }

    // One log line per frame spike over 100 ms, with the RT cost counters; rate-limited.
    private void LogLongFrame()
    {
        // The RTAS instance count is cast to int for the log and the history fields.
        int inst = (int)_proxies.Rtas.GetInstanceCount();
        float ms = Time.unscaledDeltaTime * 1000f;
        // Logs at most 20 spikes over 100 ms of unscaled time for the session.
        if (ms > 100 && _longFrameLogs < 20)
        {
            _longFrameLogs++;
            Logger.LogInfo(
                $"Long frame: {ms:F1} ms at frame {Time.frameCount}, t {Time.realtimeSinceStartup:F2} s; " +
                $"RTAS instances {inst} (last frames {_lfPrevInstances}, {_lfLastInstances}); " +
                $"effect proxies {_effectGeometry?.Active ?? -1} (first added at frame {EffectGeometry.FirstAddFrame}); " +
                $"warm hit groups {_proxies.WarmHitGroupCount}; portal views skipped {PortalRasterSkip.Skipped}, run {PortalRasterSkip.RanVanilla}");
        }
        // The two-frame history shifts on every call, so a spike log shows counts from the frames
        // before it.
        _lfPrevInstances = _lfLastInstances;
        _lfLastInstances = inst;
    }

    private void EnsureTargets(int w, int h)
    {
        // The G-buffers are checked only when the output changes size, so all targets are resized
        // together.
        if (_output != null && _output.width == w && _output.height == h) return;
        if (_output != null) _output.Release();
        _output = new RenderTexture(w, h, 0, RenderTextureFormat.ARGBHalf)
            { enableRandomWrite = true, filterMode = FilterMode.Point, name = "UltraRT Output" };
        _output.Create();
        // Accumulation restarts because old history no longer matches the new resolution.
        _accumFrames = 0; // fresh history
        // Per-pixel surface G-buffers
        EnsureGBuffer(ref _gRadiance, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Radiance");
        EnsureGBuffer(ref _gAlbedo, w, h, RenderTextureFormat.ARGB32, "UltraRT Albedo");
        EnsureGBuffer(ref _gEmission, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Emission");
        EnsureGBuffer(ref _gNormalDepth, w, h, RenderTextureFormat.ARGBHalf, "UltraRT NormalDepth");
        EnsureGBuffer(ref _gInstanceId, w, h, RenderTextureFormat.RFloat, "UltraRT InstanceId");
        // Reassigned after each resize because EnsureGBuffer may have replaced the texture object.
        AutoExposure.PortalInstanceIds = _gInstanceId;
        EnsureGBuffer(ref _gSurface, w, h, RenderTextureFormat.ARGBFloat, "UltraRT Surface");
        EnsureGBuffer(ref _gReflection, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Reflection");
        EnsureGBuffer(ref _gSpecular, w, h, RenderTextureFormat.ARGBHalf, "UltraRT Specular");
        EnsureGBuffer(ref _gReflDebug, w, h, RenderTextureFormat.ARGB32, "UltraRT Reflection Debug");
    }

    /// <summary>
    /// Zero when relight is inactive. Otherwise it packs falloff, fill cut, exposure and ambient
    /// cut into x, y, z and w.
    /// </summary>
    private Vector4 RelightParams => _relightActive
        ? new Vector4(_relightFalloff, _relightFillCut, _relightExposure, _relightAmbientCut)
        : Vector4.zero;

    /// <summary>
    /// Copies the game's scene-depth target into a cache bound as the global game depth, together with
    /// the guard scale over the projection; the params are zeroed when there is no depth target.
    /// </summary>
    private void BindGameDepth(bool pt)
    {
        var ph = pt ? MonoSingleton<PostProcessV2_Handler>.Instance : null;
        // With pt false or no depth buffer, the depth params become zero and no copy is made.
        if (ph == null || ph.depthBuffer == null) { _cmd.SetGlobalVector(UltraRTDepthParamsId, Vector4.zero); return; }
        // The cache is rebuilt when the size or the depth-stencil format of the source changes.
        if (_depthCopy == null || _depthCopy.width != ph.depthBuffer.width || _depthCopy.height != ph.depthBuffer.height ||
            _depthCopy.depthStencilFormat != ph.depthBuffer.depthStencilFormat)
        {
            if (_depthCopy != null) _depthCopy.Release();
            var desc = ph.depthBuffer.descriptor;
            desc.msaaSamples = 1; // single-sample copy
            _depthCopy = new RenderTexture(desc) { name = "UltraRT GameDepth", filterMode = FilterMode.Point };
            _depthCopy.Create();
        }
        // The copy runs on the command buffer each frame, so it holds the depth available when the
        // buffer executes.
        _cmd.CopyTexture(ph.depthBuffer, _depthCopy);
        _cmd.SetGlobalTexture(UltraRTGameDepthId, _depthCopy, RenderTextureSubElement.Depth);
        var proj = _camera.projectionMatrix;
        // The guard scale is divided by the projection's m00 and m11. For example, m00 = 2 with
        // guard x = 1 gives 0.5. z = 1 separates valid params from the zeroed case.
        _cmd.SetGlobalVector(UltraRTDepthParamsId, new Vector4(_guardScale.x / proj.m00, _guardScale.y / proj.m11, 1, 0));
    }

    /// <summary>
    /// The skybox material for the RT sky: the first enabled and active candidate renderer with a sky
    /// material; when candidates disagree and a camera position is given, the renderer nearest to the
    /// camera on the horizontal plane wins. Falls back to RenderSettings.skybox.
    /// </summary>
    private static Material FindSkyMaterial(List<Renderer> candidates, Vector3? cam = null)
    {
        // anyHit is the first sky material in list order. insideHit is the material of the
        // renderer horizontally nearest the camera.
        Material anyHit = null, insideHit = null;
        bool disagree = false; // two different sky materials
        float bestDist = float.MaxValue;
        foreach (var r in candidates)
        {
            if (r == null || !r.enabled || !r.gameObject.activeInHierarchy) continue;
            var m = r.sharedMaterial;
            if (!IsSkyMaterial(m)) continue;
            if (anyHit == null) anyHit = m;
            else if (m != anyHit) disagree = true;
            if (!cam.HasValue) continue;
            var b = r.bounds; var p = cam.Value;
            // dx is the gap along x between the camera and the bounds, 0 inside. For example,
            // bounds x 0..10 and camera x 12 give 2. d is the squared horizontal gap.
            float dx = Mathf.Max(0, Mathf.Max(b.min.x - p.x, p.x - b.max.x));
            float dz = Mathf.Max(0, Mathf.Max(b.min.z - p.z, p.z - b.max.z));
            float d = dx * dx + dz * dz;
            if (d < bestDist) { bestDist = d; insideHit = m; }
        }
        // The nearest renderer wins only when materials disagree and a camera was given. Otherwise
        // the first match is returned.
        if (disagree && insideHit != null) return insideHit;
        if (anyHit != null) return anyHit;
        var skybox = RenderSettings.skybox;
        // The global skybox is used only if it passes the same sky-material test, otherwise null.
        return IsSkyMaterial(skybox) ? skybox : null;
    }

    /// <summary>
    /// Recognized sky materials: Skybox/Panoramic and ULTRAKILL/Skybox/Panoramic with a 2D main texture,
    /// and ULTRAKILL/Skybox/Skybox with the cubemap keyword enabled and a cubemap assigned.
    /// </summary>
    internal static bool IsSkyMaterial(Material m) =>
        m != null && m.shader != null && (m.shader.name == "Skybox/Panoramic" || m.shader.name == "ULTRAKILL/Skybox/Panoramic")
             && m.mainTexture != null && m.mainTexture.dimension == TextureDimension.Tex2D
         || m != null && m.shader != null && m.shader.name == "ULTRAKILL/Skybox/Skybox"
             && m.IsKeywordEnabled("_TEXMODE_CUBEMAP") && m.HasProperty("_Cubemap") && m.GetTexture("_Cubemap") is Cubemap;

    /// <summary>
    /// Converts a sky cubemap to a lat-long texture. Cached per cubemap (the cache is dropped once it
    /// holds 4 entries); null when the converter shader is missing or unsupported.
    /// </summary>
    private Texture SkyLatLong(Texture cube)
    {
        // Returns null without converting when the converter shader is absent or unsupported.
        if (cube == null || _skyConvertShader == null || !_skyConvertShader.isSupported) return null;
        if (_skyLatLong.TryGetValue(cube, out var rt) && rt != null && rt.IsCreated()) return rt;
        // When the cache holds 4 entries, all of them are released and cleared before the new one
        // is added.
        if (_skyLatLong.Count >= 4) ReleaseSkyLatLong();
        if (_skyConvertMat == null) _skyConvertMat = new Material(_skyConvertShader) { name = "UltraRT SkyConvert" };
        // 1024x512 gives the 2:1 lat-long layout. Repeat wrap lets horizontal sampling cross the
        // seam.
        rt = new RenderTexture(1024, 512, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat,
              name = "UltraRT SkyLatLong " + cube.name };
        rt.Create();
        _skyConvertMat.SetTexture("_Cube", cube);
        // A null source is blitted, and the material samples _Cube to fill the target.
        Graphics.Blit(null, rt, _skyConvertMat);
        _skyLatLong[cube] = rt;
        Logger.LogInfo($"RT sky: converted cubemap '{cube.name}' ({cube.width}px) to lat-long");
        return rt;
    }

    /// <summary>
    /// Same conversion as SkyLatLong for any cubemap, in its own cache of up to 8 entries; null once full.
    /// </summary>
    private Texture CubeLatLong(Texture cube)
    {
        if (cube == null || _skyConvertShader == null || !_skyConvertShader.isSupported) return null;
        if (_cubeLatLong.TryGetValue(cube, out var rt) && rt != null && rt.IsCreated()) return rt;
        // This cache evicts nothing. After 8 distinct cubemaps, a new one returns null.
        if (_cubeLatLong.Count >= 8) return null;
        if (_skyConvertMat == null) _skyConvertMat = new Material(_skyConvertShader) { name = "UltraRT SkyConvert" };
        rt = new RenderTexture(1024, 512, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            { filterMode = FilterMode.Bilinear, wrapMode = TextureWrapMode.Repeat,
              name = "UltraRT CubeLatLong " + cube.name };
        rt.Create();
        _skyConvertMat.SetTexture("_Cube", cube);
        Graphics.Blit(null, rt, _skyConvertMat);
        _cubeLatLong[cube] = rt;
        return rt;
    }

    private void ReleaseSkyLatLong()
    {
        // Releases the GPU memory of each cached texture before emptying the map.
        foreach (var rt in _skyLatLong.Values) if (rt != null) rt.Release();
        _skyLatLong.Clear();
    }

    /// <summary>
    /// Sky texture, tint and rotation of a sky material. Panoramic skies scale _Tint by _Exposure
    /// (times 2 in gamma space, 4.59479 otherwise); cubemap skies use _SkyColor as the tint.
    /// </summary>
    private void SkyParamsOf(Material m, out Texture tex, out Color tint, out float rot)
    {
        // These defaults are returned for materials that fail the sky test.
        tex = null; tint = Color.white; rot = 0;
        if (!IsSkyMaterial(m)) return;
        if (m.shader.name == "ULTRAKILL/Skybox/Skybox")
        {
            // Cubemap path: lat-long conversion of _Cubemap, no rotation.
            tex = SkyLatLong(m.GetTexture("_Cubemap"));
            tint = m.HasProperty("_SkyColor") ? m.GetColor("_SkyColor") : Color.white;
            return;
        }
        tex = m.mainTexture;
        var skyTint = m.HasProperty("_Tint") ? m.GetColor("_Tint") : Color.gray;
        float exposure = m.HasProperty("_Exposure") ? m.GetFloat("_Exposure") : 1;
        rot = m.HasProperty("_Rotation") ? m.GetFloat("_Rotation") : 0;
        // Example: exposure 1.3 in linear space gives 4.59479 × 1.3 ≈ 5.97, and the default gray
        // tint of 0.5 becomes about 2.99 per channel.
        float lum = (QualitySettings.activeColorSpace == ColorSpace.Gamma ? 2 : 4.59479f) * exposure;
        tint = new Color(skyTint.r * lum, skyTint.g * lum, skyTint.b * lum);
    }

    private void BindPortalSkies(RayTracingShader shader)
    {
        // Only the first portal sky material is used.
        var mats = _proxies != null ? _proxies.PortalSkyMaterials : null;
        Texture tex = null; Color tint = Color.black; float rot = 0;
        if (mats != null && mats.Count > 0) SkyParamsOf(mats[0], out tex, out tint, out rot);
        // The black texture keeps the parameter bound when no sky is available.
        _cmd.SetRayTracingTextureParam(shader, PortalSkyTexId, tex != null ? tex : Texture2D.blackTexture);
        // w < 0 marks that there is no portal sky texture.
        _cmd.SetRayTracingVectorParam(shader, PortalSkyId,
            new Vector4(tint.r, tint.g, tint.b, tex != null ? rot * Mathf.Deg2Rad : -1000));
    }

    // Whether the material instance is used by a renderer under any LimboSkybox (cached per material).
    private bool SkyIsLimbo(Material m)
    {
        // Single-entry cache keyed by reference. Asking again for the same material, including
        // null, returns the stored answer without a scene search.
        if (ReferenceEquals(m, _limboCheckMat)) return _limboSky;
        _limboCheckMat = m;
        _limboSky = false;
        if (m == null) return false;
        // Inactive LimboSkybox objects are included, and so are inactive child renderers below.
        foreach (var limbo in FindObjectsByType<LimboSkybox>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            // The sky renderer may sit under the parent object or under the LimboSkybox object itself.
            var root = limbo.transform.parent != null ? limbo.transform.parent : limbo.transform;
            foreach (var r in root.GetComponentsInChildren<Renderer>(true))
                if (r != null && r.sharedMaterial == m) { _limboSky = true; return true; }
        }
        return false;
    }
}
