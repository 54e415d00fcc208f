/*
 * Renders volumetric haze at a reduced resolution and composites it over the camera image each
 * frame, with the medium's density and tint taken from Unity's fog settings. Execute builds a
 * low-res depth with a compute kernel, then marches the medium either through the ray-query bridge
 * or a ray tracing shader into a raw low-res texture. Filter then runs a temporal pass and
 * optional à-trous passes over it, once for the main volume and once for light beams. Temporal
 * state lives in ping-pong texture pairs indexed by _cur, plus the previous view-projection and
 * camera position, which Execute updates at its end for the next call. EnsureTargets creates the
 * GPU targets when their size changes, and Dispose frees them.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Owns every render texture and compute buffer it creates; they stay alive across frames until
    /// their size changes or Dispose is called.
    /// </summary>
    internal sealed class Volumetrics : IDisposable
    {
        /// <summary>
        /// Read afresh at the start of each Execute, so changes apply on the next frame. A changed
        /// block size changes the low-res size, which makes EnsureTargets recreate the targets and
        /// drop history.
        /// </summary>
        public VolumetricsSettings Settings;
        private readonly RayTracingShader _rt;
        private readonly ComputeShader _cs;
        /// <summary>
        /// Kernel indices looked up once in the constructor and reused for every dispatch.
        /// </summary>
        private readonly int _kDepth, _kTemporal, _kAtrous;

        /// <summary>
        /// _raw and _beamRaw receive the ray pass output and _depth the low-res depth, all at low
        /// resolution. _sceneCopy matches the full-res target, and _beamColor matches the camera
        /// depth.
        /// </summary>
        private RenderTexture _raw, _depth, _sceneCopy, _beamRaw, _beamDepthScratch, _beamColor;
        // beamDepthScratch: write target for the beam filter's history depth, so the
        // main history depth is left untouched.
        private bool _beamHistoryValid;
        /// <summary>
        /// Each pair is indexed by _cur for what this frame writes and by _cur ^ 1 for last frame's
        /// output. The filtered pairs are scratch ping-pong targets within one Filter call.
        /// </summary>
        private readonly RenderTexture[] _hist = new RenderTexture[2], _histDepth = new RenderTexture[2],
            _mom = new RenderTexture[2], _filt = new RenderTexture[2],
            _beamHist = new RenderTexture[2], _beamMom = new RenderTexture[2], _beamFilt = new RenderTexture[2];
        /// <summary>
        /// Index 0 or 1 of the slot written this frame; flipped at the end of Execute.
        /// </summary>
        private int _cur;
        /// <summary>
        /// While false, reprojection uses the current view-projection and camera position, and the
        /// temporal kernel gets a zero validity flag.
        /// </summary>
        private bool _historyValid;
        /// <summary>
        /// View-projection and camera position of the last executed frame, stored at the end of
        /// Execute and read by the next call for reprojection.
        /// </summary>
        private Matrix4x4 _prevVP;
        private Vector3 _prevCamPos;
        /// <summary>
        /// Created on first use when the frame supplies no exposure buffer.
        /// </summary>
        private ComputeBuffer _dummyExposure;

        /// <summary>
        /// Recomputed from the fog settings on every Execute: density in x, tint in yzw.
        /// </summary>
        public Vector4 Medium { get; private set; }
        public RayTracingShader RtShader => _rt;
        /// <summary>
        /// Text from MediumFromFog naming the fog mode and values; "-" until the first Execute.
        /// </summary>
        public string MediumSource { get; private set; } = "-";
        // Filtered low-res volume of the last executed frame.
        public Texture Result { get; private set; }
        /// <summary>
        /// Low-res width and height of Result.
        /// </summary>
        public Vector2 ResultSize { get; private set; }
        // Frame in which the composite last went out on the late command buffer (-1 = never).
        public int PreHazeFrame { get; private set; } = -1;
        /// <summary>
        /// Shader property IDs resolved once so that per-frame binds avoid string lookups.
        /// </summary>
        private static readonly int IdGameDepth = Shader.PropertyToID("_GameDepth");
        private static readonly int IdDepthOut = Shader.PropertyToID("_DepthOut");
        private static readonly int IdVolScreen = Shader.PropertyToID("_VolScreen");
        private static readonly int IdVolLowDim = Shader.PropertyToID("_VolLowDim");
        private static readonly int IdZParams = Shader.PropertyToID("_ZParams");
        private static readonly int IdViewRay = Shader.PropertyToID("_ViewRay");
        private static readonly int IdVolSky = Shader.PropertyToID("_VolSky");
        private static readonly int IdVolIn = Shader.PropertyToID("_VolIn");
        private static readonly int IdVolDepth = Shader.PropertyToID("_VolDepth");
        private static readonly int IdHistIn = Shader.PropertyToID("_HistIn");
        private static readonly int IdHistDepthIn = Shader.PropertyToID("_HistDepthIn");
        private static readonly int IdHistOut = Shader.PropertyToID("_HistOut");
        private static readonly int IdHistDepthOut = Shader.PropertyToID("_HistDepthOut");
        private static readonly int IdInvViewProj = Shader.PropertyToID("_InvViewProj");
        private static readonly int IdPrevViewProj = Shader.PropertyToID("_PrevViewProj");
        private static readonly int IdCamPos = Shader.PropertyToID("_CamPos");
        private static readonly int IdPrevCamPos = Shader.PropertyToID("_PrevCamPos");
        private static readonly int IdTemporalParams = Shader.PropertyToID("_TemporalParams");
        private static readonly int IdTemporalParams2 = Shader.PropertyToID("_TemporalParams2");
        private static readonly int IdVolOut = Shader.PropertyToID("_VolOut");
        private static readonly int IdVolInvViewProj = Shader.PropertyToID("_VolInvViewProj");
        private static readonly int IdVolCamPos = Shader.PropertyToID("_VolCamPos");
        private static readonly int IdVolDim = Shader.PropertyToID("_VolDim");
        private static readonly int IdVolMedium = Shader.PropertyToID("_VolMedium");
        private static readonly int IdVolParams = Shader.PropertyToID("_VolParams");
        private static readonly int IdVolSunDir = Shader.PropertyToID("_VolSunDir");
        private static readonly int IdVolSunColor = Shader.PropertyToID("_VolSunColor");
        private static readonly int IdVolLightParams = Shader.PropertyToID("_VolLightParams");
        private static readonly int IdVolFalloff = Shader.PropertyToID("_VolFalloff");
        private static readonly int IdLights = Shader.PropertyToID("_Lights");
        private static readonly int IdScene = Shader.PropertyToID("_Scene");
        private static readonly int IdSceneColor = Shader.PropertyToID("_VolSceneColor");
        private static readonly int IdVolHist = Shader.PropertyToID("_VolHist");
        private static readonly int IdVolDepthTex = Shader.PropertyToID("_VolDepthTex");
        private static readonly int IdVolExposure = Shader.PropertyToID("_VolExposure");
        private static readonly int IdVolViewRay = Shader.PropertyToID("_VolViewRay");
        private static readonly int IdVolFog = Shader.PropertyToID("_VolFog");
        private static readonly int IdVolFogColor = Shader.PropertyToID("_VolFogColor");
        private static readonly int IdVolComposite = Shader.PropertyToID("_VolComposite");
        private static readonly int IdVolMaxAdd = Shader.PropertyToID("_VolMaxAdd");
        private static readonly int IdVolToe = Shader.PropertyToID("_VolToe");
        private static readonly int IdVolEmissive = Shader.PropertyToID("_VolEmissive");
        private static readonly int IdVolClamp = Shader.PropertyToID("_VolClamp");
        private static readonly int IdVolSamples = Shader.PropertyToID("_VolSamples");
        private static readonly int IdVolLightShape = Shader.PropertyToID("_VolLightShape");
        private static readonly int IdVolSkip = Shader.PropertyToID("_VolSkip");
        private static readonly int IdVolLightCone = Shader.PropertyToID("_VolLightCone");
        private static readonly int IdVolBeams = Shader.PropertyToID("_VolBeams");
        private static readonly int IdVolBeamOut = Shader.PropertyToID("_VolBeamOut");
        private static readonly int IdVolBeamHist = Shader.PropertyToID("_VolBeamHist");
        private static readonly int IdVolBeamParams = Shader.PropertyToID("_VolBeamParams");
        private static readonly int IdVolScreenInvVP = Shader.PropertyToID("_VolScreenInvViewProj");
        private static readonly int IdVolCamPosC = Shader.PropertyToID("_VolCamPosC");
        private static readonly int IdVolBeamColor = Shader.PropertyToID("_VolBeamColor");
        private static readonly int IdMomIn = Shader.PropertyToID("_MomIn");
        private static readonly int IdMomOut = Shader.PropertyToID("_MomOut");
        private static readonly int IdTemporalParams3 = Shader.PropertyToID("_TemporalParams3");
        private static readonly int IdAtrousIn = Shader.PropertyToID("_AtrousIn");
        private static readonly int IdAtrousMom = Shader.PropertyToID("_AtrousMom");
        private static readonly int IdAtrousOut = Shader.PropertyToID("_AtrousOut");
        private static readonly int IdAtrousParams = Shader.PropertyToID("_AtrousParams");
        private static readonly int IdAtrousParams2 = Shader.PropertyToID("_AtrousParams2");
        /// <summary>
        /// Depth value written for sky pixels, passed to the depth kernel and the composite
        /// together with the far-plane threshold.
        /// </summary>
        const float SkyDistance = 10000f;

        /// <summary>
        /// Takes a ray tracing shader for the marching path and a compute shader holding the Depth,
        /// Temporal and Atrous kernels.
        /// </summary>
        public Volumetrics(RayTracingShader rt, ComputeShader cs, VolumetricsSettings settings)
        {
            // Unity's bool conversion treats a destroyed object like null, so both cases throw
            // here.
            if (!rt) throw new ArgumentNullException(nameof(rt));
            _rt = rt;
            if (!cs) throw new ArgumentNullException(nameof(cs));
            _cs = cs;
            _kDepth = cs.FindKernel("Depth");
            _kTemporal = cs.FindKernel("Temporal");
            _kAtrous = cs.FindKernel("Atrous");
            Settings = settings;
            // Initial pass only; the ray tracing path selects the pass again on every Execute from
            // Settings.shadowPass.
            rt.SetShaderPass("UltraRTHit");
        }

        /// <summary>
        /// Makes the next Execute start both main and beam accumulation from scratch and reproject
        /// against the current view.
        /// </summary>
        public void Reset() { _historyValid = false; _beamHistoryValid = false; }

        /// <summary>
        /// Moves the stored previous view-projection and camera position by the given
        /// transforms, so the history keeps reprojecting correctly.
        /// </summary>
        public void RemapHistory(Matrix4x4 nowToOld, Matrix4x4 oldToNow)
        {
            // nowToOld is multiplied on the right, so a point given in the new space is first
            // carried into the old space and then projected with the old view-projection.
            _prevVP = _prevVP * nowToOld;
            // The stored camera position goes the other way, into the new space. The two matrices
            // are applied independently, so the caller must pass a consistent pair.
            _prevCamPos = oldToNow.MultiplyPoint3x4(_prevCamPos);
        }

        /// <summary>
        /// Medium density (x) and tint (yzw) derived from the game's fog settings.
        /// </summary>
        public static Vector4 MediumFromFog(VolumetricsSettings s, out string source)
        {
            // With fog off, d stays 0 and the clamp below raises it to minDensity.
            float d = 0f;
            source = "none";
            if (RenderSettings.fog)
                switch (RenderSettings.fogMode)
                {
                    case FogMode.Linear:
                        float mid = 0.5f * (RenderSettings.fogStartDistance + RenderSettings.fogEndDistance);
                        // ln 2 divided by the midpoint makes transmittance exp(-d·mid) equal one
                        // half at the fog midpoint. For start 0 and end 200, mid = 100 and d ≈
                        // 0.006931.
                        d = mid > 0.01f ? 0.6931f / mid : 0f;
                        source = FormattableString.Invariant($"linear {RenderSettings.fogStartDistance:F0}-{RenderSettings.fogEndDistance:F0} m");
                        break;
                    case FogMode.Exponential:
                        d = RenderSettings.fogDensity;
                        source = FormattableString.Invariant($"exp {RenderSettings.fogDensity:F4}");
                        break;
                    // Covers ExponentialSquared and any other mode, using the density as given.
                    default:
                        d = RenderSettings.fogDensity;
                        source = FormattableString.Invariant($"exp2 {RenderSettings.fogDensity:F4}");
                        break;
                }
            // Scales by densityScale, then clamps into [minDensity, maxDensity], with negatives
            // floored at 0. For example, with d 0.01, scale 2, min 0.001 and max 0.015, the result
            // is 0.015. The upper bound is never below the lower one, so Clamp gets an ordered
            // range.
            d = Mathf.Clamp(d * Mathf.Max(0f, s.densityScale), Mathf.Max(0f, s.minDensity), Mathf.Max(s.minDensity, s.maxDensity));
            Color fog = RenderSettings.fogColor;
            // Brightest fog channel, used to normalise the colour to a hue and to measure
            // darkness.
            float peak = Mathf.Max(fog.r, Mathf.Max(fog.g, fog.b));
            Vector3 tint = Vector3.one; // untinted unless the fog colour is used
            // Fog colour (0.5, 0.25, 0.1) has peak 0.5 and normalises to (1, 0.5, 0.2). s.tint
            // then blends from white towards it. Near-black fog, at or below 0.02, leaves the tint
            // white so the division stays bounded.
            if (RenderSettings.fog && peak > 0.02f)
                tint = Vector3.Lerp(Vector3.one, new Vector3(fog.r / peak, fog.g / peak, fog.b / peak), Mathf.Clamp01(s.tint));
            // Scales the tint by peak / darkFog. With darkFog 0.5 and peak 0.25 the medium is
            // halved; a peak at or above darkFog leaves it unchanged.
            if (RenderSettings.fog && s.darkFog > 0f) // opt-in: darkens the medium for dark fog colours
                tint = tint * Mathf.Clamp01(peak / s.darkFog);
            // Clear-air scale applies only when fog is off; there the tint is still white, so this
            // sets a uniform level.
            if (!RenderSettings.fog)
                tint = tint * Mathf.Clamp01(s.clearAir); // fog off: clear-air scale
            // Density in x and tint in yzw; Execute multiplies the tint by the density before use.
            return new Vector4(d, tint.x, tint.y, tint.z);
        }

        /// <summary>
        /// <paramref name="lateCmd"/>: when given, the beam pass, the scene copy and the final
        /// composite go out on it instead of <paramref name="cmd"/>, and the frame is recorded
        /// in <see cref="PreHazeFrame"/>.
        /// </summary>
        public void Execute(CommandBuffer cmd, CommandBuffer lateCmd, in VolumetricsFrame f)
        {
            // One snapshot of Settings for the whole frame.
            var s = Settings;
            Camera cam = f.camera;
            // The full resolution comes from the game depth texture, not the camera.
            int W = f.gameDepth.width, H = f.gameDepth.height;
            int blk = Mathf.Clamp(s.block, 1, 8);
            // Ceiling division so partial blocks at the edges are covered. With W = 1921 and block
            // 4, w = 481.
            int w = (W + blk - 1) / blk, h = (H + blk - 1) / blk;
            // Must run before anything binds _raw, _depth or _sceneCopy, because it may recreate
            // them.
            EnsureTargets(w, h, f.target);

            Matrix4x4 proj = cam.projectionMatrix;
            Matrix4x4 curVP = proj * cam.worldToCameraMatrix;
            Matrix4x4 invVP = curVP.inverse;
            float n = cam.nearClipPlane, fFar = cam.farClipPlane;
            // Laid out like Unity's _ZBufferParams, choosing the reversed-Z form when the platform
            // uses it, so the depth kernel can linearise raw depth values.
            Vector4 zParams = SystemInfo.usesReversedZBuffer
                ? new Vector4(-1f + fFar / n, 1f, (-1f + fFar / n) / fFar, 1f / fFar)
                : new Vector4(1f - fFar / n, fFar / n, (1f - fFar / n) / fFar, fFar / n / fFar);
            Vector4 volScreen = new Vector4(W, H, blk, 0f);
            Vector4 volLowDim = new Vector4(w, h, 1f / w, 1f / h);
            // For a perspective projection these are the tangents of the half field of view
            // horizontally and vertically, used to build view rays from screen positions.
            Vector4 viewRay = new Vector4(1f / proj.m00, 1f / proj.m11, 0f, 0f);
            // Anything beyond 99.9% of the far plane counts as sky and is replaced by SkyDistance.
            float sky = fFar * 0.999f; // depths beyond this count as sky

            // Low-res depth from the game's depth buffer.
            cmd.SetComputeTextureParam(_cs, _kDepth, IdGameDepth, f.gameDepth, 0, RenderTextureSubElement.Depth);
            // Written at low resolution and read afterwards by the ray pass, both filters and the
            // composite.
            cmd.SetComputeTextureParam(_cs, _kDepth, IdDepthOut, _depth);
            cmd.SetComputeVectorParam(_cs, IdVolScreen, volScreen);
            cmd.SetComputeVectorParam(_cs, IdVolLowDim, volLowDim);
            cmd.SetComputeVectorParam(_cs, IdZParams, zParams);
            cmd.SetComputeVectorParam(_cs, IdViewRay, viewRay);
            cmd.SetComputeVectorParam(_cs, IdVolSky, new Vector4(SkyDistance, sky, 0f, 0f));
            // Rounds up to whole 8-wide groups so every low-res pixel is covered; 481 pixels give
            // 61 groups.
            cmd.DispatchCompute(_cs, _kDepth, (w + 7) / 8, (h + 7) / 8, 1);
            Medium = MediumFromFog(s, out string mediumSource);
            MediumSource = mediumSource;
            // The density serves as the scale for the medium vector below.
            float exposure = Medium.x;

            // Low-res pixel to world space.
            Matrix4x4 lowResToScreen = LowResToScreen(W, H, w, h, blk);
            // Carries low-res clip coordinates to world space, so each ray starts at the centre of
            // its block.
            Matrix4x4 invLow = invVP * lowResToScreen;
            // Density-weighted tint in xyz and raw density in w.
            Vector4 medium = new Vector4(exposure * Medium.y, exposure * Medium.z,
                exposure * Medium.w, exposure);
            // Steps are clamped to 1..64 and anisotropy to ±0.95. The frame index is masked to 20
            // bits, below 1,048,576, so it stays exact once stored in a float.
            Vector4 volParams = new Vector4(Mathf.Clamp(s.steps, 1, 64), Mathf.Max(1f, s.maxDistance),
                Mathf.Clamp(s.anisotropy, -0.95f, 0.95f), f.frameIndex & 0xFFFFF);
            // Without a valid sun (w ≤ 0), the direction falls back to straight up, and sunColor.w
            // below turns the sun off.
            Vector4 sunDir = f.sunDir.w > 0f ? f.sunDir : new Vector4(0f, 1f, 0f, 1f);
            float sunScale = Mathf.Max(0f, s.sun);
            // w flags that sunlight is on: it needs a valid direction and a positive scale.
            Vector4 sunColor = new Vector4(f.sunColor.r * sunScale, f.sunColor.g * sunScale, f.sunColor.b * sunScale,
                (f.sunDir.w > 0f && sunScale > 0f) ? 1f : 0f);
            // Haze range, core and emitter medium, floored or clamped into range; w is unused
            // here.
            Vector4 lightShape = new Vector4(
                Mathf.Max(0f, s.hazeRange), Mathf.Max(0f, s.core),
                Mathf.Clamp01(s.emitterMedium), 0f);
            // Zero when no beam buffer is supplied, otherwise at most 32. A zero count skips the
            // beam filter and composite.
            int beamCount = f.beams != null ? Mathf.Clamp(f.beamCount, 0, 32) : 0;
            // Light and emissive sample counts are clamped to 1..8. z holds the beam count and w
            // holds beamParams.x clamped to 1..4.
            Vector4 samples = new Vector4(Mathf.Clamp(s.lightSamples, 1, 8), Mathf.Clamp(s.emissiveSamples, 1, 8),
                beamCount, Mathf.Clamp(f.beamParams.x, 1f, 4f));

            // Ray query path when it is ready and the scene has no glass; ray tracing shader otherwise.
            bool useRq = s.rayQuery && !f.sceneHasGlass && f.rayQuery != null && f.rayQuery.Ready && f.rayQuery.HasTlas;

            // Local light count, candidate count clamped to 1..32, light intensity scale, and a
            // fixed 0.01.
            Vector4 lightParams = new Vector4(f.localLightCount, Mathf.Clamp(s.lightCandidates, 1, 32),
                Mathf.Max(0f, s.lights), 0.01f);
            // Ray-query path: everything is passed as native pointers in one struct. Missing
            // buffers become IntPtr.Zero, and missing emissive data gives zero counts and params.
            if (useRq)
            {
                var rqEmit = f.emissive;
                var fv = new RayQueryBridge.VolRqFrame
                {
                    depthTex = _depth.GetNativeTexturePtr(),
                    lightsBuf = f.lights != null ? f.lights.GetNativeBufferPtr() : System.IntPtr.Zero,
                    skipBuf = f.skip != null ? f.skip.GetNativeBufferPtr() : System.IntPtr.Zero,
                    coneBuf = f.cones != null ? f.cones.GetNativeBufferPtr() : System.IntPtr.Zero,
                    beamsBuf = f.beams != null ? f.beams.GetNativeBufferPtr() : System.IntPtr.Zero,
                    emTrisBuf = rqEmit != null ? rqEmit.TrisBuffer.GetNativeBufferPtr() : System.IntPtr.Zero,
                    emOwnersBuf = rqEmit != null ? rqEmit.OwnersBuffer.GetNativeBufferPtr() : System.IntPtr.Zero,
                    emAliasBuf = rqEmit != null ? rqEmit.AliasBuffer.GetNativeBufferPtr() : System.IntPtr.Zero,
                    emActiveBuf = rqEmit != null ? rqEmit.ActiveBuffer.GetNativeBufferPtr() : System.IntPtr.Zero,
                    outTex = _raw.GetNativeTexturePtr(),
                    beamOutTex = _beamRaw.GetNativeTexturePtr(),
                    width = w, height = h,
                    invViewProj = invLow, camPos = cam.transform.position, dim = volLowDim,
                    medium = medium, volParams = volParams, sunDir = sunDir, sunColor = sunColor,
                    lightParams = lightParams,
                    falloff = new Vector4(f.falloff.x, f.falloff.y, f.falloff.z, f.preLinearLights ? 1f : 0f),
                    lightShape = lightShape, samples = samples,
                    emissiveParams = rqEmit != null ? rqEmit.BoundParams : Vector4.zero,
                    misc = new Vector4(Mathf.Max(0f, s.emissive), Mathf.Max(0f, s.maxSample),
                        rqEmit != null ? rqEmit.BoundCount : 0, (float)(rqEmit != null ? rqEmit.BoundTriCount : 0)),
                };
                // Records the march into _raw and _beamRaw through the bridge on the same command
                // buffer.
                f.rayQuery.DispatchVolumetrics(cmd, ref fv);
            }
            else
            {
                // Ray tracing path: the same inputs are bound one by one to the ray tracing
                // shader, which also writes _raw and _beamRaw.
                cmd.SetRayTracingAccelerationStructure(_rt, IdScene, f.rtas);
                cmd.SetRayTracingTextureParam(_rt, IdVolOut, _raw);
                cmd.SetRayTracingTextureParam(_rt, IdVolDepth, _depth);
                cmd.SetRayTracingMatrixParam(_rt, IdVolInvViewProj, invLow);
                cmd.SetRayTracingVectorParam(_rt, IdVolCamPos, cam.transform.position);
                cmd.SetRayTracingVectorParam(_rt, IdVolDim, volLowDim);
                cmd.SetRayTracingVectorParam(_rt, IdVolMedium, medium);
                cmd.SetRayTracingVectorParam(_rt, IdVolParams, volParams);
                cmd.SetRayTracingVectorParam(_rt, IdVolSunDir, sunDir);
                cmd.SetRayTracingVectorParam(_rt, IdVolSunColor, sunColor);
                cmd.SetRayTracingVectorParam(_rt, IdVolLightShape, lightShape);
                cmd.SetRayTracingVectorParam(_rt, IdVolSamples, samples);
                cmd.SetRayTracingTextureParam(_rt, IdVolBeamOut, _beamRaw);
                cmd.SetRayTracingVectorParam(_rt, IdVolLightParams, lightParams);
                cmd.SetRayTracingVectorParam(_rt, IdVolFalloff, f.falloff);
                cmd.SetRayTracingBufferParam(_rt, IdLights, f.lights);
                cmd.SetRayTracingBufferParam(_rt, IdVolSkip, f.skip);
                cmd.SetRayTracingBufferParam(_rt, IdVolLightCone, f.cones);
                // Only bound when present; in that case beamCount is zero, so the shader gets a
                // zero beam count.
                if (f.beams != null)
                    cmd.SetRayTracingBufferParam(_rt, IdVolBeams, f.beams);
                cmd.SetRayTracingFloatParam(_rt, IdVolEmissive, Mathf.Max(0f, s.emissive));
                cmd.SetRayTracingFloatParam(_rt, IdVolClamp, Mathf.Max(0f, s.maxSample));
                // Applied directly to the shader rather than recorded, picking the shadow or hit
                // pass for this frame.
                _rt.SetShaderPass(Settings.shadowPass ? "UltraRTShadow" : "UltraRTHit");
                // One ray generation per low-res pixel.
                cmd.DispatchRays(_rt, "VolumeRayGen", (uint)w, (uint)h, 1);
            }
            // Slot holding last frame's output, read as history by both filters before _cur flips
            // below.
            int prev = _cur ^ 1;

            // Reprojection into the previous frame's low-res space.
            Matrix4x4 reprojInv = ScreenToLowRes(W, H, w, h, blk) * (_historyValid ? _prevVP : curVP);
            // Before the first valid frame, reprojection and camera position fall back to the
            // current frame, so history lookups land on the same pixel.
            Vector3 prevCam = _historyValid ? _prevCamPos : cam.transform.position;
            // The main volume writes its history depth into histDepth[_cur], which the next
            // frame's reprojection needs. Debug view 2 turns off à-trous passes so the temporal
            // result is shown unfiltered.
            Texture mainFiltered = Filter(cmd, s, _raw, _hist, _histDepth, _mom, _filt, prev, invLow, reprojInv,
                cam.transform.position, prevCam, _historyValid,
                s.debugView == 2 ? 0 : Mathf.Clamp(s.atrous, 0, 5), w, h, writeDepth: true);
            Texture beamFiltered = null;
            // The beam filter reads the main history depth but writes into scratch. It runs after
            // the main filter, whose write goes to the other slot. History counts only when both
            // the main and beam histories are valid.
            if (beamCount > 0)
                beamFiltered = Filter(cmd, s, _beamRaw, _beamHist, _histDepth, _beamMom, _beamFilt, prev, invLow, reprojInv,
                    cam.transform.position, prevCam, _historyValid && _beamHistoryValid,
                    Mathf.Clamp((int)f.beamParams.y, 0, 5), w, h, writeDepth: false);
            // A frame without beams invalidates beam history for the next frame, so stale beam
            // accumulation is never reused.
            _beamHistoryValid = beamCount > 0;

            // From here on, this frame's output is what the next call reads as prev.
            _cur = prev;
            _prevVP = curVP;
            _prevCamPos = cam.transform.position;
            _historyValid = true;

            // This frame's filtered main volume at low resolution, exposed for inspection.
            Result = mainFiltered;
            ResultSize = new Vector2(w, h);

            // Composite the filtered low-res volume over the full-res scene copy.
            var composite = f.composite;
            // Binds the low-res results, depth and full-res scene copy on the composite material,
            // which all three passes below share.
            composite.SetTexture(IdSceneColor, _sceneCopy);
            composite.SetTexture(IdVolHist, mainFiltered);
            composite.SetTexture(IdVolDepthTex, _depth);
            // The dummy buffer holds a single exposure of 1 so the shader always has a buffer to
            // read.
            composite.SetBuffer(IdVolExposure, f.exposure != null ? f.exposure : DummyExposure());
            composite.SetVector(IdVolScreen, volScreen);
            composite.SetVector(IdVolLowDim, volLowDim);
            // View ray scale plus the sky distance and threshold, matching what the depth kernel
            // used.
            composite.SetVector(IdVolViewRay, new Vector4(viewRay.x, viewRay.y, SkyDistance, sky));
            // Encodes the game fog mode as 0 off, 1 linear, 2 exponential, 3 otherwise.
            float fogMode = !RenderSettings.fog ? 0f
                : RenderSettings.fogMode == FogMode.Linear ? 1f
                : RenderSettings.fogMode == FogMode.Exponential ? 2f
                : 3f;
            // Game fog: mode, start, end, density.
            composite.SetVector(IdVolFog, new Vector4(fogMode, RenderSettings.fogStartDistance,
                RenderSettings.fogEndDistance, RenderSettings.fogDensity));
            Color gameFog = RenderSettings.fogColor;
            // w enables applying game fog only when the frame requests it, settings allow it and
            // fog is on.
            composite.SetVector(IdVolFogColor, new Vector4(gameFog.r, gameFog.g, gameFog.b,
                f.applyGameFog && s.gameFog && fogMode > 0f ? 1f : 0f));
            // Strength; auto exposure only when requested and an exposure buffer exists; a
            // constant 1; and the debug view index.
            composite.SetVector(IdVolComposite, new Vector4(Mathf.Max(0f, s.strength),
                f.autoExposure && f.exposure != null ? 1f : 0f, 1f, s.debugView));
            composite.SetFloat(IdVolMaxAdd, Mathf.Max(0f, s.maxAdd));
            composite.SetFloat(IdVolToe, Mathf.Max(0f, s.toe));

            // Pass 0 applies game fog on the main buffer; it is skipped in any debug view.
            if (f.applyGameFog && s.gameFog && fogMode > 0f && s.debugView == 0)
                cmd.DrawProcedural(Matrix4x4.identity, composite, 0, MeshTopology.Triangles, 3);

            // Beams, the scene copy and the final composite all go to the late buffer when there
            // is one.
            var latePath = lateCmd ?? cmd;
            // Light beams: the beam meshes go into their own colour target, then the filtered
            // beam volume is composited together with them.
            if (beamFiltered != null && s.debugView == 0)
            {
                // Meshes are drawn only with a draw callback, camera depth and targets all
                // present, and a non-multisampled depth. Otherwise the composite gets black and a
                // zero mesh flag.
                bool drawMeshes = f.drawBeamMeshes != null
                    && f.cameraDepth != null && f.cameraTargets != null
                    && EnsureBeamColor(f.cameraDepth);
                if (drawMeshes)
                {
                    // Draw against the camera depth, then restore the camera targets.
                    latePath.SetRenderTarget(_beamColor, f.cameraDepth);
                    // Clears colour only and keeps the camera depth, so the beam meshes are
                    // depth-tested against the scene.
                    latePath.ClearRenderTarget(false, true, Color.clear);
                    f.drawBeamMeshes(latePath);
                    // Restores the camera targets so later draws go to the camera again.
                    latePath.SetRenderTarget(f.cameraTargets, f.cameraDepth);
                }
                composite.SetTexture(IdVolBeamColor, drawMeshes ? _beamColor : Texture2D.blackTexture);
                composite.SetTexture(IdVolBeamHist, beamFiltered);
                composite.SetBuffer(IdVolBeams, f.beams);
                // Beam count, blend factor clamped to 0..1, mesh flag and beamParams.w.
                composite.SetVector(IdVolBeamParams, new Vector4(beamCount,
                    Mathf.Clamp01(f.beamParams.z), drawMeshes ? 1f : 0f, f.beamParams.w));
                composite.SetMatrix(IdVolScreenInvVP, invVP);
                composite.SetVector(IdVolCamPosC, cam.transform.position);
                // Pass 2 blends the filtered beam volume, and the beam mesh colour when drawn,
                // into the current target.
                latePath.DrawProcedural(Matrix4x4.identity, composite, 2, MeshTopology.Triangles, 3);
            }
            // Must come before pass 1, which reads _sceneCopy as the scene colour; on a single
            // buffer the copy already includes fog and beams drawn above.
            latePath.CopyTexture(f.target, _sceneCopy);          // the scene pass-through copy
            // Pass 1 composites the filtered volume over the copied scene into the current target.
            latePath.DrawProcedural(Matrix4x4.identity, composite, 1, MeshTopology.Triangles, 3);
            // Frame count is recorded only when the late buffer carried the composite.
            if (lateCmd != null) PreHazeFrame = Time.frameCount;
        }

        /// <summary>Beam colour target sized to the camera depth; multi-sampled depth is not
        /// supported.</summary>
        private bool EnsureBeamColor(RenderTexture depth)
        {
            // Multi-sampled depth returns false without touching _beamColor, and beam meshes are
            // then skipped.
            if (depth.antiAliasing > 1) return false;
            // Rebuilt when missing, resized or lost, at the camera depth's size so both can be
            // bound together.
            if (_beamColor == null || _beamColor.width != depth.width || _beamColor.height != depth.height
                || !_beamColor.IsCreated())
            {
                // Releases and clears any previous texture before replacing it.
                sl(ref _beamColor);
                _beamColor = new RenderTexture(depth.width, depth.height, 0, RenderTextureFormat.ARGBHalf,
                    RenderTextureReadWrite.Linear)
                { name = "UltraRT Volumetrics Beam Colour", filterMode = FilterMode.Point,
                  wrapMode = TextureWrapMode.Clamp, hideFlags = HideFlags.HideAndDontSave };
                _beamColor.Create();
            }
            return true;
        }

        /// <summary>
        /// Temporal accumulation followed by optional à-trous passes. It relies on _cur still
        /// naming this frame's slot, so it must run before Execute flips _cur. It returns the
        /// history texture itself when passes is 0, otherwise the last filtered target.
        /// </summary>
        private Texture Filter(CommandBuffer cmd, VolumetricsSettings s, RenderTexture raw,
            RenderTexture[] hist, RenderTexture[] histDepth, RenderTexture[] mom, RenderTexture[] filt,
            int prev, Matrix4x4 invLow, Matrix4x4 prevLow, Vector3 camPos, Vector3 prevCam,
            bool valid, int passes, int w, int h, bool writeDepth)
        {
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdVolIn, raw);
            // Current low-res depth, against which reprojected history depth is compared.
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdVolDepth, _depth);
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdHistIn, hist[prev]);
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdHistDepthIn, histDepth[prev]);
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdHistOut, hist[_cur]);
            // With writeDepth false, the depth output goes to scratch so histDepth[_cur] keeps the
            // main filter's result.
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdHistDepthOut, writeDepth ? histDepth[_cur] : _beamDepthScratch);
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdMomIn, mom[prev]);
            cmd.SetComputeTextureParam(_cs, _kTemporal, IdMomOut, mom[_cur]);
            // Moments blend factor, clamped to 0..1.
            cmd.SetComputeVectorParam(_cs, IdTemporalParams3, new Vector4(Mathf.Clamp01(s.momentsAlpha), 0, 0, 0));
            cmd.SetComputeMatrixParam(_cs, IdInvViewProj, invLow);
            cmd.SetComputeMatrixParam(_cs, IdPrevViewProj, prevLow);
            cmd.SetComputeVectorParam(_cs, IdCamPos, camPos);
            cmd.SetComputeVectorParam(_cs, IdPrevCamPos, prevCam);
            // Minimum blend, history length of at least 1, clip sigma of at least 0.5, and the
            // history validity flag.
            cmd.SetComputeVectorParam(_cs, IdTemporalParams, new Vector4(Mathf.Clamp01(s.alphaMin), Mathf.Max(1f, s.maxHistory),
                Mathf.Max(0.5f, s.clipSigma), valid ? 1f : 0f));
            // Depth tolerance and spatial depth sigma with small floors. z is 1 / (2σ²) with σ²
            // floored at 0.1; for σ 2 it is 0.125. w flags debug view 2.
            cmd.SetComputeVectorParam(_cs, IdTemporalParams2, new Vector4(Mathf.Max(0.01f, s.depthTolerance),
                Mathf.Max(0.001f, s.spatialDepthSigma), 0.5f / Mathf.Max(0.1f, s.spatialSigma * s.spatialSigma),
                s.debugView == 2 ? 1f : 0f));
            cmd.DispatchCompute(_cs, _kTemporal, (w + 7) / 8, (h + 7) / 8, 1);

            // Filtering starts from the fresh temporal result in hist[_cur].
            Texture current = hist[_cur];
            for (int i = 0; i < passes; i++)
            {
                // Alternates between the two filtered targets. Each pass reads the previous
                // output, so the input and output are never the same texture.
                RenderTexture dst = filt[i & 1];
                cmd.SetComputeTextureParam(_cs, _kAtrous, IdAtrousIn, current);
                cmd.SetComputeTextureParam(_cs, _kAtrous, IdAtrousMom, mom[_cur]);
                cmd.SetComputeTextureParam(_cs, _kAtrous, IdAtrousOut, dst);
                cmd.SetComputeTextureParam(_cs, _kAtrous, IdVolDepth, _depth);
                // Step width doubles each pass: 1, 2, 4, 8, 16 for five passes. y flags the first
                // pass, and the sigmas are floored.
                cmd.SetComputeVectorParam(_cs, IdAtrousParams, new Vector4(1 << i,
                    i == 0 ? 1f : 0f, Mathf.Max(0.1f, s.atrousLumSigma), Mathf.Max(0.01f, s.atrousDepthSigma)));
                // Prefilter samples, at least 1, and a flag for the final pass.
                cmd.SetComputeVectorParam(_cs, IdAtrousParams2, new Vector4(Mathf.Max(1f, s.prefilterSamples),
                    i == passes - 1 ? 1f : 0f, 0f, 0f));
                cmd.DispatchCompute(_cs, _kAtrous, (w + 7) / 8, (h + 7) / 8, 1);
                current = dst;
            }
            // With three passes this is filt[0]: outputs go to filt[0], filt[1], then filt[0].
            return current;
        }

        /// <summary>
        /// Full-resolution copy of the scene colour, taken before the volume composite.
        /// </summary>
        public RenderTexture PreHazeCopy => _sceneCopy;

        /// <summary>
        /// Scales low-res clip space by w·blk / W to absorb the rounded-up size, then shifts by tx
        /// and ty. Low-res pixel i lands on the centre of full-res pixel blk·i + floor(blk / 2).
        /// With blk 4 and i 0, that is pixel 2 at coordinate 2.5, and tx = 1 / W.
        /// </summary>
        private static Matrix4x4 LowResToScreen(int W, int H, int w, int h, int blk)
        {
            // Maps low-res clip space to full-res clip space, offset to the centre pixel
            // of each block.
            float sx = w * blk / (float)W, sy = h * blk / (float)H;
            // The shift is zero for odd block sizes and half a full-res pixel for even ones.
            float tx = 2f * (Mathf.Floor(blk * 0.5f) + 0.5f - 0.5f * blk) / W;
            float ty = 2f * (Mathf.Floor(blk * 0.5f) + 0.5f - 0.5f * blk) / H;
            var m = Matrix4x4.identity;
            m.m00 = sx; m.m03 = sx - 1f + tx;
            m.m11 = sy; m.m13 = sy - 1f + ty;
            return m;
        }

        /// <summary>
        /// Inverse mapping, used with a view-projection to take world points into low-res clip
        /// space.
        /// </summary>
        private static Matrix4x4 ScreenToLowRes(int W, int H, int w, int h, int blk)
            => LowResToScreen(W, H, w, h, blk).inverse;

        private ComputeBuffer DummyExposure()
        {
            if (_dummyExposure == null)
            {
                // A single 16-byte element holding an exposure of 1, created once and reused until
                // Dispose.
                _dummyExposure = new ComputeBuffer(1, 16);
                _dummyExposure.SetData(new[] { new Vector4(1f, 0, 0, 0) });
            }
            return _dummyExposure;
        }

        private void EnsureTargets(int w, int h, Texture target)
        {
            // _raw stands in for the whole low-res set; when it is missing, resized or lost, every
            // low-res texture is rebuilt together.
            if (_raw == null || _raw.width != w || _raw.height != h || !_raw.IsCreated())
            {
                ReleaseLowRes();
                _raw = Create(w, h, RenderTextureFormat.ARGBHalf, "UltraRT Volumetrics Raw");
                _depth = Create(w, h, RenderTextureFormat.RFloat, "UltraRT Volumetrics Depth");
                for (int i = 0; i < 2; i++)
                {
                    _hist[i] = Create(w, h, RenderTextureFormat.ARGBHalf, $"UltraRT Volumetrics History {i}");
                    _histDepth[i] = Create(w, h, RenderTextureFormat.RFloat, $"UltraRT Volumetrics History Depth {i}");
                    _mom[i] = Create(w, h, RenderTextureFormat.RGFloat, $"UltraRT Volumetrics Moments {i}");
                    _filt[i] = Create(w, h, RenderTextureFormat.ARGBHalf, $"UltraRT Volumetrics Filtered {i}");
                    _beamHist[i] = Create(w, h, RenderTextureFormat.ARGBHalf, $"UltraRT Volumetrics Beam History {i}");
                    _beamMom[i] = Create(w, h, RenderTextureFormat.RGFloat, $"UltraRT Volumetrics Beam Moments {i}");
                    _beamFilt[i] = Create(w, h, RenderTextureFormat.ARGBHalf, $"UltraRT Volumetrics Beam Filtered {i}");
                }
                _beamRaw = Create(w, h, RenderTextureFormat.ARGBHalf, "UltraRT Volumetrics Beam Raw");
                _beamDepthScratch = Create(w, h, RenderTextureFormat.RFloat, "UltraRT Volumetrics Beam Depth Scratch");
                // New textures hold no valid history, so both histories restart and the ping-pong
                // index goes back to 0.
                _beamHistoryValid = false;
                _cur = 0;
                _historyValid = false;
            }

            // Sized and formatted like the target — formats must match for CopyTexture.
            var targetRT = target as RenderTexture;
            // Rebuilt on a size change, or on a format change when the target is a RenderTexture.
            if (_sceneCopy == null || _sceneCopy.width != target.width || _sceneCopy.height != target.height
                || (targetRT != null && _sceneCopy.format != targetRT.format))
            {
                sl(ref _sceneCopy);
                // Non-RenderTexture targets get a plain ARGB32 descriptor at the target's size.
                var descriptor = targetRT != null
                    ? targetRT.descriptor
                    : new RenderTextureDescriptor(target.width, target.height, RenderTextureFormat.ARGB32, 0);
                // A single-sampled colour-only texture without mips or random write, matching what
                // CopyTexture and the composite's sampling need.
                descriptor.depthBufferBits = 0;
                descriptor.msaaSamples = 1;
                descriptor.enableRandomWrite = false;
                descriptor.useMipMap = false;
                descriptor.autoGenerateMips = false;
                _sceneCopy = new RenderTexture(descriptor)
                {
                    name = "UltraRT Volumetrics SceneColor", filterMode = FilterMode.Point,
                    hideFlags = HideFlags.HideAndDontSave
                };
                _sceneCopy.Create();
            }
        }

        /// <summary>
        /// Low-res targets use linear, point-sampled, clamped storage with random write enabled, so
        /// the compute kernels and ray passes can write them.
        /// </summary>
        private static RenderTexture Create(int w, int h, RenderTextureFormat format, string name)
        {
            var t = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
            {
                name = name, enableRandomWrite = true, filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp, useMipMap = false, autoGenerateMips = false,
                hideFlags = HideFlags.HideAndDontSave
            };
            t.Create();
            return t;
        }

        /// <summary>
        /// Frees every low-res texture in both pairs; the scene copy and beam colour are kept.
        /// </summary>
        private void ReleaseLowRes()
        {
            sl(ref _raw); sl(ref _depth); sl(ref _beamRaw); sl(ref _beamDepthScratch);
            for (int i = 0; i < 2; i++)
            { sl(ref _hist[i]); sl(ref _histDepth[i]); sl(ref _mom[i]); sl(ref _filt[i]);
              sl(ref _beamHist[i]); sl(ref _beamMom[i]); sl(ref _beamFilt[i]); }
        }

        /// <summary>
        /// Safe on a null reference; afterwards the reference is null, so calling it again does
        /// nothing.
        /// </summary>
        internal static void sl(ref RenderTexture t)
        {
            // Object.Destroy is deferred to the end of the frame, while Release frees the GPU
            // memory at once.
            if (t != null) { t.Release(); UnityEngine.Object.Destroy(t); t = null; }
        }

        /// <summary>
        /// All references are nulled afterwards, so a repeated call does nothing further.
        /// </summary>
        public void Dispose()
        {
            ReleaseLowRes();
            if (_sceneCopy != null) { _sceneCopy.Release(); UnityEngine.Object.Destroy(_sceneCopy); _sceneCopy = null; }
            if (_beamColor != null) { _beamColor.Release(); UnityEngine.Object.Destroy(_beamColor); _beamColor = null; }
            // A buffer never created stays null and is skipped.
            _dummyExposure?.Release();
            _dummyExposure = null;
        }
    }
}
