/*
 * Drives three per-frame GPU features: a ray-traced glass/water layer, a "veil" layer traced
 * through portal windows, and screen effects (bloom, debris glow, shockwaves, underwater
 * detection). For the transparent layer, BindTransparents must run first. It sets _transActive,
 * which TraceTransparents needs before it binds its globals. TraceTransparents then sets
 * _transTraced, which lets CopyPreAlpha copy the scene colour for refraction. The veil and
 * screen-effect paths only run after their loaders have set the shaders, material and Vfx object.
 * VfxFrameReset, VfxBloomSource and UpdateDebrisGlow reset or rebuild their shared fields every
 * frame.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using System.Linq;
using UltraRT.Bench;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Sets _transActive and _transWater for this frame and binds the transparent ray-tracing
        /// parameters. TraceTransparents returns at once unless this has set _transActive. The
        /// layer needs all of these: a denoised frame, the transparent and reflection settings both
        /// enabled, an overlay shader, at least one active transparent proxy, and a camera that is
        /// not inside water.
        /// </summary>
        private void BindTransparents(RayTracingShader shader, bool denoised, Matrix4x4 viewProj, int w, int h)
        {
            TransparentSettings settings = TransparentCfg;
            // Logs only on a change in the count, capped at 100.
            if (_proxies != null && _proxies.ActiveTransparent != _lastActiveTransparent && _transLogs < 100)
            {
                // The counter only rises when the active count differs from the last one logged,
                // so a steady scene logs once and stops.
                _transLogs++;
                Logger.LogInfo($"Transparent instances active: {_proxies.ActiveTransparent}");
                _lastActiveTransparent = _proxies.ActiveTransparent;
            }
            _transActive = denoised && settings.enabled && _reflSettings.enabled
                           && SceneProxies.OverlayShader != null
                           && _proxies != null && _proxies.ActiveTransparent > 0
                           && !_proxies.InsideWater(_camera.transform.position);
            // The wave amplitude is scaled by the level's wave factor only when light overrides
            // and the level override are both on; otherwise the factor is 1. The .y component
            // wraps the time at 3600 s to keep the float small: 3700 s is sent as 100 s.
            float waveLevel = _lightOverrides && _aeSettings.levelOverride && _lightOv != null ? _lightOv.LevelWaterWaves : 1f;
            _transWater = new Vector4(settings.waves * waveLevel, Time.timeSinceLevelLoad % 3600f, settings.waveFade, settings.refraction);

            // The default rect reaches past the NDC range of -1..1 on both axes, so it is used
            // unchanged when rect culling is off or the layer is inactive.
            Vector4 transRect = new Vector4(-2f, -2f, 2f, 2f);
            if (_transActive && _transRect)
            {
                bool waterInView = _proxies.TransparentScreenRect(viewProj, out transRect);
                // Pads the rect by 8/w NDC units on each side (about 4 pixels, since NDC spans 2
                // units across the screen). For example, w = 1920 gives about 0.0042. Mathf.Max
                // guards against a zero size.
                float padX = 8f / Mathf.Max(w, 1);
                float padY = 8f / Mathf.Max(h, 1);
                transRect = new Vector4(transRect.x - padX, transRect.y - padY, transRect.z + padX, transRect.w + padY);
                string widestName = waterInView ? _proxies.TransparentRectWidestName : null;
                // Logs only when in-view status or the widest entry's name changes, at most 40
                // times.
                if (waterInView != _transRectLastInView || widestName != _transRectWidestLogged)
                {
                    if (_transRectLogs < 40)
                    {
                        _transRectLogs++;
                        Logger.LogInfo(waterInView
                            ? $"Transparent ray: water/glass in view, NDC rect ({transRect.x:F2}, {transRect.y:F2})-({transRect.z:F2}, {transRect.w:F2}), widest {_proxies.TransparentRectWidest}"
                            : "Transparent ray: no water/glass in view, skipped");
                    }
                }
                // The last-seen state is updated even after the log cap is reached, so later
                // comparisons use the current frame.
                _transRectLastInView = waterInView;
                _transRectWidestLogged = widestName;
                // The rect test can switch the layer off for this frame. It does so after
                // _TransRect has been computed and before _TransParams reads _transActive.
                if (!waterInView) _transActive = false;
            }
            _cmd.SetRayTracingVectorParam(shader, "_TransRect", transRect);

            // Portal glass has a looser condition than _transActive. It skips the denoised,
            // overlay-shader, in-water and rect checks, so it can be on while the main transparent
            // layer is off.
            bool pgEnabled = settings.enabled && settings.portalGlass && _reflSettings.enabled
                             && _proxies != null && _proxies.ActiveTransparent > 0;
            _cmd.SetRayTracingVectorParam(shader, "_TransParams", new Vector4(
                settings.cacheSpread,
                _transActive ? 1f : 0f, 0f, 0f));
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTPortalGlass", new Vector4(
                pgEnabled ? settings.portalGlassStrength : 0f,
                Mathf.Clamp(settings.portalGlassHits, 1, 2), 0f, 0f));
            _cmd.SetRayTracingVectorParam(shader, "_UltraRTWater", _transWater);
        }

        // Glass/water layer: binds the globals the transparent pass reads (camera, reflections,
        // water waves and absorption, level fog). Denoised frames with proxies only.
        private void TraceTransparents(Matrix4x4 viewProj)
        {
            // Does nothing unless BindTransparents enabled the layer this frame.
            if (!_transActive) return;
            TransparentSettings settings = TransparentCfg;
            Vector3 camPos = _camera.transform.position;
            // Refraction is wanted only when its strength is positive and the post-process handler
            // has a main texture. A missing handler instance gives null through ?. and so counts
            // as false.
            bool wantRefraction = settings.refraction > 0f && MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex != null;

            _cmd.SetGlobalFloat(TransOnId, 1f);
            _cmd.SetGlobalVector(TransCamId, new Vector4(camPos.x, camPos.y, camPos.z, wantRefraction ? 1f : 0f));
            _cmd.SetGlobalMatrix(TransVPId, viewProj);
            // The reflection input is the filter's transparent result when a filter exists,
            // otherwise the raw _output texture.
            _cmd.SetGlobalTexture(TransReflId, _reflFilter != null
                ? _reflFilter.ExecuteTransparent(_cmd, _output, viewProj, camPos, settings)
                : _output);
            _cmd.SetGlobalVector(TransWaterId, _transWater);
            // The third component carries the relight white value only while relighting is active;
            // otherwise it is 0.
            _cmd.SetGlobalVector(TransParamsId, new Vector4(settings.strength, settings.maxWeight, _relightActive ? _relightWhite : 0f, 0f));
            // Absorption inputs are sanitised: a non-negative rate, floor and tint clamped into
            // 0..1, and a path length of at least 0.1.
            _cmd.SetGlobalVector(WaterAbsorbId, new Vector4(
                Mathf.Max(settings.waterAbsorb, 0f),
                Mathf.Clamp01(settings.waterAbsorbFloor),
                Mathf.Clamp01(settings.waterAbsorbTint),
                Mathf.Max(settings.waterAbsorbMaxPath, 0.1f)));

            // Fog encoding: 0 = off, 1 = linear, 2 = exponential, 3 = any other mode (exponential
            // squared). TraceVeils uses the same encoding.
            float fogKind = RenderSettings.fog ? (RenderSettings.fogMode == FogMode.Linear ? 1f : RenderSettings.fogMode == FogMode.Exponential ? 2f : 3f) : 0f;
            _cmd.SetGlobalVector(TransFogId, new Vector4(fogKind, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, RenderSettings.fogDensity));

            // Only this flag lets CopyPreAlpha run, so the scene colour is copied only on frames
            // that asked for refraction.
            _transTraced = wantRefraction;
        }

        // Copies the frame's scene colour into an opaque copy the refraction bends through.
        private void CopyPreAlpha()
        {
            // Needs TraceTransparents to have set _transTraced, and a live main texture to copy
            // from.
            if (!_transTraced) return;
            RenderTexture src = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
            if (src == null) return;
            // The copy target is recreated only when it is missing or differs from the source in
            // size or format, so CopyTexture always gets matching dimensions and format. The
            // descriptor drops depth, MSAA and random-write, and point filtering reads exact
            // texels.
            if (_preAlpha == null || _preAlpha.width != src.width || _preAlpha.height != src.height || _preAlpha.format != src.format)
            {
                if (_preAlpha != null) _preAlpha.Release();
                RenderTextureDescriptor desc = src.descriptor;
                desc.depthBufferBits = 0;
                desc.msaaSamples = 1;
                desc.enableRandomWrite = false;
                _preAlpha = new RenderTexture(desc) { name = "UltraRT PreAlpha", filterMode = FilterMode.Point };
                _preAlpha.Create();
            }
            // The GPU timer slot brackets only the copy itself.
            _gpu?.Begin(_cmd, SlotPreAlpha);
            _cmd.CopyTexture(src, _preAlpha);
            _gpu?.End(_cmd, SlotPreAlpha);
            _cmd.SetGlobalTexture(PreAlphaId, _preAlpha);
        }

        /// <summary>
        /// A non-negative override wins, so a negative value means "unset". Otherwise the level's
        /// cone cover applies when light overrides are on, else 0.
        /// </summary>
        private float ConeCover() => _coneCoverOverride >= 0f ? _coneCoverOverride : (_lightOverrides && _lightOv != null ? _lightOv.LevelConeCover : 0f);

        /// <summary>
        /// All three veil shaders must be found. If any is missing, both the proxy shader and the
        /// ray-tracing shader are cleared, which makes TraceVeils return at its first check.
        /// </summary>
        private void LoadVeilShaders(AssetBundle bundle)
        {
            _veilShader = bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == "VeilTrace");
            Shader proxyShader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/VeilProxy");
            Shader compositeShader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/VeilComposite");
            // Each load creates a new composite material, so the previous one is destroyed first.
            if (_veilCompositeMat != null) Destroy(_veilCompositeMat);
            _veilCompositeMat = null;
            if (_veilShader == null || proxyShader == null || compositeShader == null)
            {
                Logger.LogWarning($"Veil shaders missing (raytrace={(_veilShader ? "ok" : "MISSING")} proxy={(proxyShader ? "ok" : "MISSING")} composite={(compositeShader ? "ok" : "MISSING")}): no veils behind portals");
                SceneProxies.VeilShader = null;
                _veilShader = null;
                return;
            }
            _veilCompositeMat = new Material(compositeShader) { name = "UltraRT Veil Composite" };
            SceneProxies.VeilShader = proxyShader;
        }

        // Reconstructs each screen pixel's world position from the game depth and traces a ray
        // through the portal windows, then composites the veil layer over the frame.
        private void TraceVeils(Kind kind, int mode)
        {
            VeilSettings settings = SceneProxies.Veils;
            // Returns early when the loaded shaders, veil settings or proxies are missing.
            if (_veilShader == null || _veilCompositeMat == null || !settings.enabled || _proxies == null) return;
            // denoised frames in mode 0 only
            if (kind != Kind.Denoised || mode != 0) return;
            // Same fog encoding as TraceTransparents: 0 = off, 1 = linear, 2 = exponential, 3 =
            // other.
            float fogActive = RenderSettings.fog ? (RenderSettings.fogMode == FogMode.Linear ? 1f : RenderSettings.fogMode == FogMode.Exponential ? 2f : 3f) : 0f;
            bool volumetrics = _volumetrics != null && _volSettings.enabled && _volSettings.gameFog;
            bool havePortalFog = _proxies.PortalFogRows(out Vector4[] portalRows);
            // Volumetrics only count when some fog source exists: a portal's own fog or level fog.
            if (!havePortalFog && fogActive == 0f) volumetrics = false;
            bool fogBehindPortals = settings.fog > 0f && volumetrics && _proxies.PortalSidesInRtas > 0;
            // Fog alone can justify the pass when a portal has its own fog, the level fog is
            // exponential (kind 2 or 3, hence > 1.5), or linear fog ends within the fogOnlyWithin
            // distance.
            bool fogOnly = fogBehindPortals && (havePortalFog || fogActive > 1.5f || RenderSettings.fogEndDistance <= settings.fogOnlyWithin);
            float coneCoverFrame = (_proxies.VeilsVisible > 0 && settings.beams) ? Mathf.Max(0f, ConeCover()) : 0f;
            // Both early returns happen before the GPU timer starts. There is no work without
            // portal sides or beam cover, nor without visible veils unless fog alone applies.
            if (_proxies.PortalSidesInRtas == 0 && coneCoverFrame <= 0f) return;
            if (_proxies.VeilsVisible == 0 && !fogOnly) return;

            // Scale is clamped to 0.25..1; for example, a 1920x1080 camera at 0.5 traces 960x540.
            float scale = Mathf.Clamp(settings.scale, 0.25f, 1f);
            int vw = Mathf.Max(1, Mathf.RoundToInt(_camera.pixelWidth * scale));
            int vh = Mathf.Max(1, Mathf.RoundToInt(_camera.pixelHeight * scale));
            EnsureGBuffer(ref _veilTex, vw, vh, RenderTextureFormat.ARGBHalf, "UltraRT Veils");
            _veilTex.filterMode = FilterMode.Bilinear;

            // The inverse view-projection lets the ray-generation shader turn depth and screen
            // position back into world positions.
            Matrix4x4 invViewProj = (_camera.projectionMatrix * _camera.worldToCameraMatrix).inverse;
            // a smaller veil acceleration structure when the game depth and guide buffers are there;
            // otherwise the full one
            bool miniRtas = _veilMiniRtas && _depthCopy != null && _gNormalDepth != null && _gInstanceId != null;
            RayTracingAccelerationStructure rtas = _proxies.Rtas;
            _gpu?.Begin(_cmd, SlotVeils);
            if (miniRtas)
            {
                // The mini structure is rebuilt and used only if it ends up with instances;
                // otherwise the pass falls back to the full scene structure.
                _proxies.UpdateVeilRtas();
                if (_proxies.VeilRtas != null && _proxies.VeilRtasInstances > 0)
                {
                    _cmd.BuildRayTracingAccelerationStructure(_proxies.VeilRtas);
                    rtas = _proxies.VeilRtas;
                }
                else miniRtas = false;
            }
            _veilShader.SetShaderPass("UltraRTHit");
            _cmd.SetRayTracingAccelerationStructure(_veilShader, "_Scene", rtas);
            _cmd.SetRayTracingTextureParam(_veilShader, "_VeilOutput", _veilTex);
            _cmd.SetRayTracingMatrixParam(_veilShader, "_VeilInvViewProj", invViewProj);
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilCamPos", _camera.transform.position);
            // gain, cover, everywhere, cone cover
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilParams", new Vector4(
                Mathf.Max(0f, settings.gain), Mathf.Max(0f, settings.cover), settings.everywhere,
                coneCoverFrame));
            float vNear = _camera.nearClipPlane, vFar = _camera.farClipPlane;
            // Builds depth-linearising constants in the layout of Unity's _ZBufferParams, with the
            // reversed-Z variant when the platform uses it. For example, near 0.1 and far 1000
            // give far/near = 10000, so the non-reversed x is -9999 and y is 10000.
            Vector4 vZParams = SystemInfo.usesReversedZBuffer
                ? new Vector4(-1f + vFar / vNear, 1f, (-1f + vFar / vNear) / vFar, 1f / vFar)
                : new Vector4(1f - vFar / vNear, vFar / vNear, (1f - vFar / vNear) / vFar, vFar / vNear / vFar);
            // Mini mode: 0 = full structure, 1 = mini structure with portal sides, 2 = mini
            // structure used only for cone cover.
            float miniMode = !miniRtas ? 0f : _proxies.PortalSidesInRtas > 0 ? 1f : 2f;
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilMini", new Vector4(miniMode, _guardScale.x, _guardScale.y, 0f));
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilZParams", vZParams);
            // The optional guide textures are bound only when they exist; miniRtas was already
            // cleared if any were missing.
            if (_depthCopy != null) _cmd.SetRayTracingTextureParam(_veilShader, "_VeilGameDepth", _depthCopy);
            if (_gNormalDepth != null) _cmd.SetRayTracingTextureParam(_veilShader, "_VeilNormalDepth", _gNormalDepth);
            if (_gInstanceId != null) _cmd.SetRayTracingTextureParam(_veilShader, "_VeilInstanceId", _gInstanceId);

            Color fc = RenderSettings.fogColor;
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilFog", new Vector4(fogActive, RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, RenderSettings.fogDensity));
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilFogColor", new Vector4(fc.r, fc.g, fc.b, fogBehindPortals ? Mathf.Clamp01(settings.fog) : 0f));
            Vector3 vf = _camera.transform.forward;
            _cmd.SetRayTracingVectorParam(_veilShader, "_VeilCamFwd", new Vector4(vf.x, vf.y, vf.z, fogActive > 0f ? 1f : 0f));
            // The fog buffer only grows, never shrinks. The stride of 16 bytes is one Vector4 per
            // portal row.
            if (_veilFogBuffer == null || _veilFogBuffer.count < portalRows.Length)
            {
                _veilFogBuffer?.Release();
                _veilFogBuffer = new ComputeBuffer(portalRows.Length, 16, ComputeBufferType.Structured) { name = "UltraRT Portal Fog" };
            }
            _veilFogBuffer.SetData(portalRows);
            _cmd.SetRayTracingBufferParam(_veilShader, "_VeilPortalFog", _veilFogBuffer);

            // Rays are dispatched at the scaled veil resolution. The composite then reads _veilTex
            // through the global set next, with bilinear filtering set above.
            _cmd.DispatchRays(_veilShader, "RayGen", (uint)vw, (uint)vh, 1, null);
            _cmd.SetGlobalTexture(VeilTexId, _veilTex);
            // Draws three procedural vertices with no mesh, using the composite material to blend
            // the veil texture over the frame.
            _cmd.DrawProcedural(Matrix4x4.identity, _veilCompositeMat, 0, MeshTopology.Triangles, 3);
            _gpu?.End(_cmd, SlotVeils);

            // Changes to this key trigger the log. The counter only increments when the key
            // differs, because of short-circuiting, so at most 12 lines are written.
            string veilState = $"{_proxies.VeilsVisible > 0}/{fogBehindPortals}/{havePortalFog}/{coneCoverFrame}/{miniRtas}";
            if (veilState != _veilLogged && _veilLogs++ < 12)
            {
                _veilLogged = veilState;
                Logger.LogInfo($"Veil pass: {_proxies.VeilsVisible} veil proxies, {_proxies.PortalSidesInRtas} portal sides ({(miniRtas ? $"mini RTAS {_proxies.VeilRtasInstances} inst" : "full RTAS")}), {vw}x{vh}, gain {settings.gain} cover {settings.cover}, cone cover {coneCoverFrame:F2}, fog behind portals {(fogBehindPortals ? $"x{settings.fog} (level fog mode {fogActive}, {RenderSettings.fogStartDistance:F0}-{RenderSettings.fogEndDistance:F0} m{(havePortalFog ? ", a portal with its own fog" : "")})" : "off")}");
            }
        }

        private void ParseVfxArgs()
        {
            // Logs the parsed settings so the active values appear in the log.
            _vfxSettings.ParseArgs();
            Logger.LogInfo($"Screen effects: {_vfxSettings}");
        }

        private void LoadVfxShaders(AssetBundle bundle)
        {
            // The old effects object is disposed first. If the shader is missing or unsupported,
            // _vfx stays null, which VfxFor and VfxOnSpawn check.
            _vfx?.Dispose();
            _vfx = null;
            Shader vfxShader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/Vfx");
            if (vfxShader == null || !vfxShader.isSupported)
            {
                Logger.LogWarning($"UltraRT/Vfx shader {(vfxShader == null ? "missing from the bundle" : "unsupported")}: bloom, heat haze, shockwaves and the underwater look are off");
                return;
            }
            _vfx = new Vfx(vfxShader, _vfxSettings);
        }

        // per-frame reset of the post-composite command buffer; a new render target object
        // re-attaches the late command buffers
        private void VfxFrameReset(Camera cam)
        {
            // ReferenceEquals detects a new render-target object, not just a destroyed one. On a
            // change, the volumetric late buffer is removed and re-added to its camera. The
            // effects buffer is detached so the code below re-attaches it.
            RenderTexture target = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
            if (!ReferenceEquals(target, _lateTarget))
            {
                _lateTarget = target;
                if (_volLateCam != null && _volLateCmd != null)
                {
                    _volLateCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _volLateCmd);
                    _volLateCam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _volLateCmd);
                }
                if (_vfxLateCam != null && _vfxLateCmd != null) _vfxLateCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _vfxLateCmd);
                _vfxLateCam = null;
            }
            if (_vfxLateCmd == null) _vfxLateCmd = new CommandBuffer { name = "UltraRT Screen effects (after transparents)" };
            // The late buffer is emptied every frame and filled again later. The HDR target is
            // also reset here, so a stale one is never reused.
            _vfxLateCmd.Clear();
            _vfxHdr = null;
            // Already attached to this camera, so there is nothing to move. A null camera leaves
            // the buffer detached.
            if (_vfxLateCam == cam) return;
            if (_vfxLateCam != null) _vfxLateCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _vfxLateCmd);
            if (cam != null) cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _vfxLateCmd);
            _vfxLateCam = cam;
        }

        // Ctrl+F2 toggles all screen effects, Shift+F2 bloom
        private void VfxHotkeys()
        {
            // Ctrl is checked before Shift, so Ctrl+Shift+F2 toggles all effects. Plain F2 does
            // nothing here.
            if (!Input.GetKeyDown(KeyCode.F2)) return;
            if (CtrlHeld())
            {
                _vfxSettings.enabled = !_vfxSettings.enabled;
                Logger.LogInfo($"Screen effects: {(_vfxSettings.enabled ? "on" : "off")}");
                Toast($"Screen effects (bloom, heat haze, shockwaves, underwater) {(_vfxSettings.enabled ? "on" : "off")} (Ctrl+F2)");
            }
            else if (ShiftHeld())
            {
                _vfxSettings.bloom = !_vfxSettings.bloom;
                Logger.LogInfo($"Bloom: {(_vfxSettings.bloom ? "on" : "off")}");
                Toast($"Bloom {(_vfxSettings.bloom ? "on" : "off")} (Shift+F2)");
            }
        }

        // screen effects run on the denoised game path only
        private bool VfxFor(Kind kind) => _vfx != null && _vfxSettings.enabled
            && kind == Kind.Denoised && Modes[_mode].sub == 0;

        // Points the denoiser's (or the RR path's) bloom source at the HDR target when bloom is
        // wanted this frame, or clears it otherwise.
        private void VfxBloomSource(Kind kind, int w, int h, bool rr, RenderTexture screenDepth)
        {
            // Resets the HDR target and scale on every call. A path that does not take over bloom
            // ends with its bloom target cleared.
            _vfxHdr = null;
            _vfxHdrScale = Vector2.one;
            // Without a denoiser, nothing is changed, including the target on _rr.
            if (_denoiser == null) return;
            bool takeover = VfxFor(kind) && kind == Kind.Denoised && _vfxSettings.bloom && _vfxSettings.bloomStrength > 0f;
            VfxSettings s = _vfxSettings;
            // Keeps the emission high bound at least 0.001 above the low bound. For example, low
            // 0.5 and high 0.2 become high 0.501, so the range never has zero width.
            Vector4 bloomParams = new Vector4(Mathf.Max(0f, s.bloomExcess), Mathf.Max(0f, s.bloomEmission), s.bloomEmissionLo, Mathf.Max(s.bloomEmissionHi, s.bloomEmissionLo + 0.001f));
            if (rr)
            {
                // On the RR path the denoiser's target is cleared and the HDR target is sized from
                // the screen depth. With no screen depth, _rr gets a null target.
                _denoiser.BloomTarget = null;
                if (_rr == null) return;
                // sized from the screen depth's dimensions
                if (takeover && screenDepth != null) _vfxHdr = _vfx.EnsureHdr(screenDepth.width, screenDepth.height);
                _rr.BloomTarget = _vfxHdr;
                _rr.BloomParams = bloomParams;
                return;
            }
            if (_rr != null) _rr.BloomTarget = null;
            if (takeover)
            {
                _vfxHdr = _vfx.EnsureHdr(w, h);
                // The HDR scale is the reciprocal of _guardScale; for example, 1.25 gives 0.8.
                _vfxHdrScale = new Vector2(1f / _guardScale.x, 1f / _guardScale.y);
            }
            _denoiser.BloomTarget = _vfxHdr;
            _denoiser.BloomParams = bloomParams;
        }

        // glow of explosion debris fading after the last burst; pending debris renderers are
        // marked as hot for up to 90 frames after they spawn
        private void UpdateDebrisGlow()
        {
            VfxSettings s = _vfxSettings;
            float sinceBurst = Time.time - _debrisTime;
            Vector4 glow = Vector4.zero;
            if (s.enabled && s.debrisGlow && sinceBurst >= 0f && sinceBurst < 6f * s.debrisCoolTime)
            {
                float intensity = Mathf.Max(0f, s.debrisIntensity) * Mathf.Pow(1f / 3f, sinceBurst / Mathf.Max(0.05f, s.debrisCoolTime));
                // Colour shifts from (1, 0.55, 0.12) to (1, 0.12, 0.01) times intensity over three
                // cool times. The cool time is floored at 0.05 s to avoid dividing by zero.
                float t = Mathf.Clamp01(sinceBurst / (3f * Mathf.Max(0.05f, s.debrisCoolTime)));
                glow = new Vector4(intensity, intensity * Mathf.Lerp(0.55f, 0.12f, t),
                                   intensity * Mathf.Lerp(0.12f, 0.01f, t), 0f);
            }
            Shader.SetGlobalVector(DebrisGlowId, glow);

            // Without proxies, the queued renderers are dropped rather than kept.
            if (_proxies == null) { _debrisPending.Clear(); return; }
            _proxies.PruneHotDebris();
            // Iterates backwards so that RemoveAt does not shift entries not yet visited.
            for (int i = _debrisPending.Count - 1; i >= 0; i--)
            {
                (Renderer r, int frame) = _debrisPending[i];
                // An entry is finished when its renderer is destroyed or more than 90 frames old.
                // Otherwise it is retried each frame until MarkHotDebris returns true.
                bool done = r == null || Time.frameCount - frame > 90;
                if (!done && _proxies.MarkHotDebris(r)) { done = true; _debrisMarked++; }
                if (done) _debrisPending.RemoveAt(i);
            }
            // Logs once the queue has drained, at most five times, then resets the marked count.
            if (_debrisMarked > 0 && _debrisPending.Count == 0 && _debrisLogs < 5)
            {
                _debrisLogs++;
                Logger.LogInfo($"Screen effects: {_debrisMarked} explosion chunks glow");
                _debrisMarked = 0;
            }
        }

        // one call per spawned object: explosion chunks queue their renderers for the debris glow,
        // explosions add a shockwave sized by their largest radius
        private void VfxOnSpawn(GameObject go)
        {
            // Explosion chunks take this branch and never reach the shockwave code. The queue is
            // capped at 256 renderers, and the glow timer restarts on every chunk.
            if (go.TryGetComponent<ExplosionChunk>(out _))
            {
                if (!_vfxSettings.enabled || !_vfxSettings.debrisGlow) return;
                MeshRenderer[] mrs = go.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < mrs.Length; i++)
                    if (mrs[i] != null && _debrisPending.Count < 256) _debrisPending.Add((mrs[i], Time.frameCount));
                _debrisTime = Time.time;
                return;
            }
            if (_vfx == null || !_vfxSettings.enabled || !_vfxSettings.shockwaves) return;
            // Reuses the _vfxExplosions list. It is cleared after reading, so the next spawn
            // starts empty.
            go.GetComponentsInChildren(true, _vfxExplosions);
            if (_vfxExplosions.Count == 0) return;
            float size = 0f;
            foreach (Explosion e in _vfxExplosions)
                if (e != null) size = Mathf.Max(size, e.maxSize);
            _vfxExplosions.Clear();
            // Only explosions with a positive largest size add a shockwave.
            if (size <= 0f) return;
            _vfx.AddShock(go.transform.position, size, Time.time);
            // Logging is throttled to once every 2 seconds of real time.
            if (Time.realtimeSinceStartup >= _vfxNextLog)
            {
                _vfxNextLog = Time.realtimeSinceStartup + 2f;
                Logger.LogInfo(FormattableString.Invariant($"Screen effects: shockwave for '{go.name}' at {go.transform.position} size {size:F1}"));
            }
        }

        // while the game reports the player in water: `surface` is the top of the water collider
        // holding the camera, else the topmost collider of that water volume
        private bool VfxUnderwater(Vector3 cam, out float surface, out Color color)
        {
            // The outputs default to a zero surface and a blue colour, which callers see whenever
            // this returns false.
            surface = 0f;
            color = new Color(0f, 0.5f, 1f);
            UnderwaterController uw = null;
            // Any exception from fetching the instance is swallowed and treated as no controller.
            try { uw = MonoSingleton<UnderwaterController>.Instance; } catch { }
            // Leaving the water clears the cached volume, so re-entering rebuilds the collider
            // list.
            if (uw == null || !uw.inWater) { _vfxWater = null; return false; }

            Water best = null;
            // Takes the first non-null entry of the set; HashSet order is not defined.
            if (TouchingWatersField?.GetValue(uw) is HashSet<Water> waters)
                foreach (Water w in waters)
                    if (w != null) { best = w; break; }
            if (best == null) return false;

            // Collider lists are cached per water object and rebuilt only when the chosen volume
            // changes.
            if (!ReferenceEquals(best, _vfxWater))
            {
                _vfxWater = best;
                _vfxWaterColliders = best.GetComponentsInChildren<Collider>();
            }
            // Example: a slab with y from 0 to 10 and a camera at y = 10.3 inside its x and z
            // range (within 0.5) gives contTop = 10. If no slab contains the camera, the topmost
            // slab's top is used.
            float contTop = float.NegativeInfinity, topmost = float.NegativeInfinity;
            foreach (Collider slab in _vfxWaterColliders)
            {
                if (slab == null || !slab.enabled) continue;
                Bounds b = slab.bounds;
                topmost = Mathf.Max(topmost, b.max.y);
                // the camera counts as inside a collider within a 0.5 m slop on every axis
                if (cam.x < b.min.x - 0.5f || cam.x > b.max.x + 0.5f) continue;
                if (cam.z < b.min.z - 0.5f || cam.z > b.max.z + 0.5f) continue;
                if (cam.y > b.max.y + 0.5f || cam.y < b.min.y - 0.5f) continue;
                contTop = Mathf.Max(contTop, b.max.y);
            }
            surface = !float.IsNegativeInfinity(contTop) ? contTop : topmost;
            // No enabled colliders leaves both values at negative infinity, so there is no
            // surface.
            if (float.IsNegativeInfinity(surface)) return false;

            _vfxWaterSurface = surface;
            color = best.clr;
            return true;
        }

        // one line per water volume (bench safety only), once per proxy set
        private void VfxLogWater()
        {
            // Logs once per proxy-set object, and only while bench safety is active.
            if (ReferenceEquals(_vfxWaterLogged, _proxies)) return;
            if (!BenchSafety.Active) return;
            _vfxWaterLogged = _proxies;
            int n = 0;
            foreach (Water w in UnityEngine.Object.FindObjectsOfType<Water>())
            {
                if (w == null) continue;
                // Logs at most 12 volumes.
                if (n++ >= 12) break;
                Bounds u = default;
                bool first = false;
                foreach (Collider slab in w.GetComponentsInChildren<Collider>())
                {
                    // Bounds are the union of all child collider bounds. A volume with no
                    // colliders logs the default zero bounds.
                    if (!first) { u = slab.bounds; first = true; }
                    else u.Encapsulate(slab.bounds);
                }
                Logger.LogInfo(FormattableString.Invariant($"Screen effects: water '{GameControl.PathOf(w.transform)}' {u.min}..{u.max} colour {w.clr}"));
            }
        }
    }
}
