/*
 * Renders the HUD camera's viewmodel with ray-traced lighting by recording GPU work into _vmCmd.
 * Each pass rasterizes the collected draws into the viewmodel G-buffer, tagging written pixels
 * with a per-pass stamp, then traces rays at half resolution over the padded screen rect. A
 * temporal filter blends the result with ping-ponged history, optional à-trous passes follow, and
 * the result is composited into the game's colour target under a scissor. Skinned renderers get
 * motion from a previous-frame vertex copy, which needs this order: BeginViewmodelSkins, then
 * ViewmodelSkin per renderer while drawing, then CopyViewmodelSkins after the draws.
 */
using BepInEx;
using System;
using System.Linq;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Commands are only recorded here, not executed. An empty draw list or an empty rect
        /// clears _vmHistValid, so the next pass starts with identity motion deltas, no skin motion
        /// and a temporal flag of 0.
        /// </summary>
        private void RecordViewmodel(Camera hud, PostProcessV2_Handler pp)
        {
            var colorTex = pp.mainTex;                                  // the game render (gun included)
            var depthTex = pp.depthBuffer;
            // A missing texture returns before _vmHistValid is touched, so existing history stays
            // marked valid.
            if (colorTex == null || depthTex == null) return;

            // The renderer list is rebuilt at most once per real-time second, but draws are
            // collected on every call.
            if (Time.realtimeSinceStartup >= _vmNextRefresh)
            {
                _vmNextRefresh = Time.realtimeSinceStartup + 1f;
                RefreshViewmodelRenderers(hud);
            }
            CollectViewmodelDraws();

            // Log the draw list once its materials change.
            int key = 17;
            // Order-dependent hash of the source materials, and a null source adds 0. For IDs 5
            // then 9: (17*31+5)*31+9 = 16501. Overflow wraps, because C# arithmetic is unchecked
            // by default.
            foreach (var d in _vmDraws) key = key * 31 + (d.src != null ? d.src.GetInstanceID() : 0);
            // Only the first 30 changes are logged.
            if (key != _vmDrawKey && _vmDrawLogs < 30)
            {
                _vmDrawKey = key; _vmDrawLogs++;
                Logger.LogInfo("Viewmodel draws: " + string.Join(", ", _vmDraws.Select(d => $"{d.r.name}[{d.sub}] '{d.src.name}'" + (d.custom ? " custom colours" : "") + $" {_proxies?.ClassifyMaterial(d.src)}")));
            }
            if (_vmDraws.Count == 0) { _vmHistValid = false; return; }

            EnsureViewmodelTargets(depthTex);
            UploadViewmodelMaterials();
            int w = depthTex.width, h = depthTex.height;
            // Rounds up, so an odd size keeps its last column: w=1921 gives halfW=961.
            int halfW = (w + 1) / 2, halfH = (h + 1) / 2;
            var rect = ViewmodelRect(hud, w, h);
            if (rect.width <= 0 || rect.height <= 0) { _vmHistValid = false; return; }
            // Traced grid: the rect at half resolution plus one cell of padding.
            int rx = (int)rect.x / 2, ry = (int)rect.y / 2;
            // Example with halfW=960: rect x=101, width=300 gives rx=50 and rw=min(910,
            // 150+1)=151. The Min keeps the grid inside the half-resolution textures.
            int rw = Mathf.Min(halfW - rx, Mathf.CeilToInt(rect.width / 2f) + 1);
            int rh = Mathf.Min(halfH - ry, Mathf.CeilToInt(rect.height / 2f) + 1);

            _vmFrame++;
            // Cycles through 1..2000, so _vmFrame 2000 gives stamp 1 again. The stamp is set as a
            // global for the G-buffer draws and passed to the tracer, filter and composite.
            float stamp = (_vmFrame % 2000) + 1f;                       // > 0 marks valid pixels, unique per pass
            _vmLastStamp = stamp; _vmLastStampFrame = Time.frameCount;
            var cmd = _vmCmd;
            _gpu?.Begin(cmd, SlotViewmodel);
            _gpu?.Begin(cmd, SlotVmGBuffer);
            cmd.SetRenderTarget(_vmMrt, _vmDepth.depthBuffer);
            // Only depth is cleared each pass. Colour targets keep old pixels, which the stamp
            // tells apart, and the full clear through _vmClearMat runs every 1000 passes, more
            // often than the 2000-pass stamp cycle.
            cmd.ClearRenderTarget(true, false, Color.clear);
            if (_vmNeedsClear || _vmFrame % 1000 == 0)                  // on demand, and every 1000 passes
            {
                cmd.DrawProcedural(Matrix4x4.identity, _vmClearMat, 1, MeshTopology.Triangles, 3);
                _vmNeedsClear = false;
            }
            cmd.SetGlobalFloat(VmStampId, stamp);

            // Rasterize the viewmodel's draws into its own G-buffer.
            var worldToView = hud.worldToCameraMatrix;
            // Per-renderer state is recomputed only when the renderer differs from the previous
            // draw, so consecutive sub-meshes of one renderer share it.
            Renderer lastR = null;
            Matrix4x4 prevDelta = Matrix4x4.identity;
            VmSkin lastSkin = null; bool lastMotion = false;
            BeginViewmodelSkins();                                      // clear the skins this frame didn't use
            foreach (var d in _vmDraws)
            {
                if (d.r != lastR)
                {
                    lastR = d.r;
                    // Delta from last frame's model-view to this one's; identity without history.
                    var mv = worldToView * d.t.localToWorldMatrix;
                    bool had = _vmPrevMV.TryGetValue(d.r, out var prev);
                    // prev * mv⁻¹ takes a point in this frame's view space back to where it sat in
                    // last frame's view space, since prev * mv⁻¹ * mv * x = prev * x.
                    prevDelta = (_vmHistValid && had) ? prev * mv.inverse : Matrix4x4.identity;
                    // Stored after the read, so the next pass finds this pass's matrix.
                    _vmPrevMV[d.r] = mv;
                    cmd.SetGlobalMatrix(VmPrevDeltaId, prevDelta);

                    // Mesh motion: skinned renderers read last frame's copy of their vertex buffer;
                    // anything else gets a dummy buffer and the flag says so.
                    var smr = d.r as SkinnedMeshRenderer;
                    lastSkin = smr != null ? ViewmodelSkin(smr) : null;
                    // Motion needs a copy made in exactly the previous pass. A skipped pass, or a
                    // reallocated buffer whose copiedFrame is 0, turns it off.
                    lastMotion = lastSkin != null && lastSkin.prev != null && _vmHistValid && had && lastSkin.copiedFrame == _vmFrame - 1;
                    // The dummy buffer keeps the shader's buffer binding valid when there is no
                    // motion.
                    cmd.SetGlobalBuffer(VmPrevVertsId, lastMotion ? lastSkin.prev : ViewmodelDummyVerts());
                }
                // Set per draw because baseVertex differs per sub-mesh: x is the flag, y the
                // stride in bytes, z the base vertex, w the position offset.
                cmd.SetGlobalVector(VmPrevSkinId, lastMotion
                    ? new Vector4(1f, lastSkin.stride, d.baseVertex, lastSkin.posOffset)
                    : Vector4.zero);
                if (d.custom)
                {
                    // The property block overrides the material. A colour found in neither falls
                    // back to white.
                    if (_vmMpb == null) _vmMpb = new MaterialPropertyBlock();
                    d.r.GetPropertyBlock(_vmMpb);
                    foreach (var id in VmCustomIds)
                        cmd.SetGlobalColor(id, !_vmMpb.isEmpty && _vmMpb.HasColor(id) ? _vmMpb.GetColor(id) : d.src.HasProperty(id) ? d.src.GetColor(id) : Color.white);
                }
                // Draws with the draw's own material d.mat and sub-mesh index, not the renderer's
                // material.
                cmd.DrawRenderer(d.r, d.mat, d.sub);
            }

            // Must come after the draws: they read last frame's copy from prev, and this copy then
            // overwrites prev with the current vertices.
            CopyViewmodelSkins(cmd);
            _gpu?.End(cmd, SlotVmGBuffer);

            // Trace at half resolution over the padded rect.
            _gpu?.Begin(cmd, SlotVmRays);
            var vmRt = _vmRt;
            vmRt.SetShaderPass("UltraRTHit");
            cmd.SetRayTracingAccelerationStructure(vmRt, "_Scene", _proxies.Rtas);
            cmd.SetRayTracingTextureParam(vmRt, "_VMLightOut", _vmRawLight);
            cmd.SetRayTracingTextureParam(vmRt, "_VMDirectOut", _vmRawDirect);
            cmd.SetRayTracingTextureParam(vmRt, "_VMReflOut", _vmRawRefl);
            cmd.SetRayTracingTextureParam(vmRt, "_VMGeoOut", _vmRawGeo);
            cmd.SetRayTracingTextureParam(vmRt, "_VMGB0", _vmGB0);
            cmd.SetRayTracingTextureParam(vmRt, "_VMGB1", _vmGB1);
            cmd.SetRayTracingTextureParam(vmRt, "_VMGB2", _vmGB2);
            cmd.SetRayTracingBufferParam(vmRt, "_VMMaterials", _vmMatBuffer);
            cmd.SetRayTracingVectorParam(vmRt, "_VMCamPos", hud.transform.position);
            cmd.SetRayTracingVectorParam(vmRt, "_CamPos", _camera != null ? _camera.transform.position : hud.transform.position);
            cmd.SetRayTracingVectorParam(vmRt, "_VMRect", new Vector4(rx, ry, w, h));
            cmd.SetRayTracingFloatParam(vmRt, "_VMStamp", stamp);
            cmd.SetRayTracingIntParam(vmRt, "_VMLightMask", ViewmodelLightMask(hud));
            cmd.SetRayTracingIntParam(vmRt, "_VMDirectSamples", Mathf.Clamp(_vmSamples, 1, 4));
            cmd.SetRayTracingIntParam(vmRt, "_VMCheckerboard", _vmCheckerboard ? 1 : 0);
            cmd.SetRayTracingIntParam(vmRt, "_VMStableRefl", _vmStableRefl ? 1 : 0);
            cmd.SetRayTracingFloatParam(vmRt, "_VMNdlPow", Mathf.Max(1f, _vmNdlPow));
            cmd.SetRayTracingIntParam(vmRt, "_FrameIndex", (int)_frameIndex);
            cmd.SetRayTracingBufferParam(vmRt, "_Lights", _lightBuffer);
            cmd.SetRayTracingBufferParam(vmRt, "_LightMasks", _lightMaskBuffer);
            cmd.SetRayTracingIntParam(vmRt, "_LightCount", _surfLightCount);
            cmd.SetRayTracingFloatParam(vmRt, "_LightRadius", _lightRadius);
            cmd.SetRayTracingVectorParam(vmRt, "_Relight", RelightParams);
            cmd.SetRayTracingFloatParam(vmRt, "_FixtureShadows", _fixtureShadows ? 1f : 0f);
            _lightSampling.BindTables(cmd, vmRt);
            // Optional override of the RIS candidate count for the viewmodel pass.
            if (_vmCandidates > 0) cmd.SetRayTracingIntParam(vmRt, "_RisCandidates", Mathf.Clamp(_vmCandidates, 1, 64));
            _emissive.Bind(cmd, vmRt, _lightSamplingSettings.mode);
            _radianceCache.BindLookupOn(cmd, vmRt);
            var amb = RenderSettings.ambientLight;
            cmd.SetRayTracingVectorParam(vmRt, "_SkyColor", new Vector4(amb.r, amb.g, amb.b, 1f));
            // BindSky writes through _cmd, so _cmd is pointed at this buffer and restored in
            // finally, even if BindSky throws.
            var saveCmd = _cmd; _cmd = cmd;                             // the sky's builders use their own fields
            try { BindSky(vmRt); } finally { _cmd = saveCmd; }
            cmd.SetRayTracingVectorParam(vmRt, "_Ambient", new Vector4(amb.r, amb.g, amb.b, 1f) * 2f);
            cmd.SetRayTracingFloatParam(vmRt, "_PrimaryAmbient", _primaryAmbient);
            cmd.SetRayTracingFloatParam(vmRt, "_BounceAmbient", 1f);
            cmd.SetRayTracingFloatParam(vmRt, "_LightScale", 1f);
            cmd.SetRayTracingFloatParam(vmRt, "_EmissionScale", 1f);
            cmd.SetRayTracingVectorParam(vmRt, "_ReflParams", _reflSettings.ShaderParams);
            cmd.SetRayTracingFloatParam(vmRt, "_ReflMaxRadiance", Mathf.Max(0.01f, _reflSettings.maxRadiance));
            cmd.SetRayTracingVectorParam(vmRt, "_ReflCache", _reflSettings.CacheParams);
            // With _vmRayTest equal to 1, a single ray is dispatched.
            cmd.DispatchRays(vmRt, "RayGen", (uint)(_vmRayTest == 1 ? 1 : rw), (uint)(_vmRayTest == 1 ? 1 : rh), 1);
            _gpu?.End(cmd, SlotVmRays);

            // Denoise: temporal pass against the previous history.
            _gpu?.Begin(cmd, SlotVmFilter);
            // Ping-pong: with _vmHist=0 the pass reads slot 0 and writes slot 1.
            int cur = _vmHist ^ 1, prevI = _vmHist;
            var filt = _vmFilter;
            var fwd = hud.transform.forward;
            cmd.SetComputeVectorParam(filt, "_Rect", new Vector4(rx, ry, rw, rh));
            cmd.SetComputeVectorParam(filt, "_HalfDim", new Vector4(halfW, halfH, w, h));
            cmd.SetComputeVectorParam(filt, "_CamFwd", fwd);
            cmd.SetComputeVectorParam(filt, "_Stamps", new Vector4(stamp, _vmPrevStamp, 0,0));
            // x tells the filter whether the light set changed, and the three tolerances are
            // floored at 0.
            cmd.SetComputeVectorParam(filt, "_Params2", new Vector4(_lightSampling.LightSetChanged ? 1f : 0f, Mathf.Max(0f, _vmFastSigma), Mathf.Max(0f, _vmFastTol), Mathf.Max(0f, _vmFastTolChange)));
            bool stats = VmStatsOn;
            cmd.SetComputeVectorParam(filt, "_Params3", new Vector4(1f, stats ? 1f : 0f, 0f, 0f));
            // Always bound; cleared only on stats frames.
            _vmStatsBuf ??= new ComputeBuffer(4, 4) { name = "UltraRT VM stats" };
            cmd.SetComputeBufferParam(filt, _vmKTemporal, "_VMStats", _vmStatsBuf);
            if (stats) cmd.SetBufferData(_vmStatsBuf, VmStatsZero);
            cmd.SetComputeVectorParam(filt, "_Params", new Vector4(Mathf.Max(1f, _vmMaxHistory), Mathf.Max(1f, _vmMaxHistoryRefl), Mathf.Max(0.5f, _vmClampK), _vmHistValid ? 1f : 0f));
            int k = _vmKTemporal;
            cmd.SetComputeTextureParam(filt, k, "_RawLight", _vmRawLight);
            cmd.SetComputeTextureParam(filt, k, "_RawDirect", _vmRawDirect);
            cmd.SetComputeTextureParam(filt, k, "_RawRefl", _vmRawRefl);
            cmd.SetComputeTextureParam(filt, k, "_RawGeo", _vmRawGeo);
            cmd.SetComputeTextureParam(filt, k, "_HistLight", _vmHLight[prevI]);
            cmd.SetComputeTextureParam(filt, k, "_HistDirect", _vmHDirect[prevI]);
            cmd.SetComputeTextureParam(filt, k, "_HistRefl", _vmHRefl[prevI]);
            cmd.SetComputeTextureParam(filt, k, "_HistGeo", _vmHGeo[prevI]);
            cmd.SetComputeTextureParam(filt, k, "_VMGB4", _vmGB4);
            cmd.SetComputeTextureParam(filt, k, "_OutLight", _vmHLight[cur]);
            cmd.SetComputeTextureParam(filt, k, "_OutDirect", _vmHDirect[cur]);
            cmd.SetComputeTextureParam(filt, k, "_OutRefl", _vmHRefl[cur]);
            cmd.SetComputeTextureParam(filt, k, "_OutGeo", _vmHGeo[cur]);
            // One group per 8x8 tile, rounded up: rw=151 gives 19 groups.
            int gx = (rw + 7) / 8, gy = (rh + 7) / 8;
            cmd.DispatchCompute(filt, k, gx, gy, 1);
            if (stats) cmd.RequestAsyncReadback(_vmStatsBuf, r =>
            {
                if (r.hasError) return;
                var s = r.GetData<uint>(0);
                for (int i = 0; i < 4; i++) VmStatTotals[i] += s[i];
            });

            var filtLight = _vmHLight[cur]; var filtDirect = _vmHDirect[cur]; var filtRefl = _vmHRefl[cur];
            // Optional A-trous wavelet passes (edge-avoiding blur) after the temporal pass, on outputs.
            int wave = Mathf.Clamp(_vmAtrous, 0, 3);
            for (int it = 0; it < wave; it++)
            {
                // Ping-pong between two scratch pairs to keep reads/writes distinct.
                bool dst0 = (it & 1) == 0;
                var oL = dst0 ? _vmHLight[prevI] : _vmRawLight;
                var oD = dst0 ? _vmHDirect[prevI] : _vmRawDirect;
                var oR = dst0 ? _vmHRefl[prevI] : _vmRawRefl;
                k = _vmKAtrous;
                cmd.SetComputeVectorParam(filt, "_Atrous", new Vector4(1 << it, 0.1f, 0,0));
                cmd.SetComputeTextureParam(filt, k, "_RawGeo", _vmRawGeo);
                cmd.SetComputeTextureParam(filt, k, "_VMGB1", _vmGB1);
                cmd.SetComputeBufferParam(filt, k, "_VMMaterials", _vmMatBuffer);
                cmd.SetComputeTextureParam(filt, k, "_InLight", filtLight);
                cmd.SetComputeTextureParam(filt, k, "_InDirect", filtDirect);
                cmd.SetComputeTextureParam(filt, k, "_InRefl", filtRefl);
                cmd.SetComputeTextureParam(filt, k, "_OutLight", oL);
                cmd.SetComputeTextureParam(filt, k, "_OutDirect", oD);
                cmd.SetComputeTextureParam(filt, k, "_OutRefl", oR);
                cmd.DispatchCompute(filt, k, gx, gy, 1);
                // The last outputs become the filtered result exported below, wherever they live.
                filtLight = oL; filtDirect = oD; filtRefl = oR;
            }
            // Bounding rect of this pass's traced pixels, read back asynchronously.
            if (_vmBoundsBuf == null) _vmBoundsBuf = new ComputeBuffer(4, 4) { name = "UltraRT VM bounds" };
            // The buffer is reset before each bounds dispatch, because the kernel accumulates into
            // it.
            cmd.SetBufferData(_vmBoundsBuf, VmBoundsInit);
            cmd.SetComputeTextureParam(filt, _vmKBounds, "_RawGeo", _vmRawGeo);
            cmd.SetComputeBufferParam(filt, _vmKBounds, "_Bounds", _vmBoundsBuf);
            cmd.DispatchCompute(filt, _vmKBounds, gx, gy, 1);
            // Captured by value, so each callback knows which pass it belongs to.
            uint issued = _vmFrame;                                     // pass-tagged: readbacks complete out of order
            var dispatched = new RectInt(rx, ry, rw, rh);
            cmd.RequestAsyncReadback(_vmBoundsBuf, r =>
            {
                // Results from a pass older than the last one applied are dropped. A result from
                // the same pass is accepted.
                if (r.hasError || issued < _vmGpuBoundsFrame) return;
                var bnd = r.GetData<uint>(0);
                _vmGpuBoundsFrame = issued; _vmGpuDispatch = dispatched;
                // bnd holds min x, min y, max x, max y. A zero max x yields an empty rect, and the
                // stored rect is in the same half-resolution grid as the dispatch rect.
                _vmGpuBounds = bnd[2] > 0 ? new RectInt((int)bnd[0], (int)bnd[1], (int)(bnd[2] - bnd[0]), (int)(bnd[3] - bnd[1])) : new RectInt(0, 0, 0, 0);
                _vmGpuBoundsValid = true;
            });
            _gpu?.End(cmd, SlotVmFilter);

            // History advances only after every command reading the old slot has been recorded.
            _vmHist = cur;
            _vmPrevStamp = stamp;
            _vmHistValid = true;

            // Globals for later passes.
            cmd.SetGlobalTexture(VmGB0Id, _vmGB0);
            cmd.SetGlobalTexture(VmGB1Id, _vmGB1);
            cmd.SetGlobalTexture(VmGB2Id, _vmGB2);
            cmd.SetGlobalTexture(VmGB3Id, _vmGB3);
            cmd.SetGlobalTexture(VmLightId, filtLight);
            cmd.SetGlobalTexture(VmReflId, filtRefl);
            cmd.SetGlobalTexture(VmGeoId, _vmRawGeo);
            // Binds the depth sub-element of the game's depth texture for later passes.
            cmd.SetGlobalTexture(VmGameDepthId, depthTex, RenderTextureSubElement.Depth);

            // Composite into the game's colour target, inside the viewmodel rect.
            var cm = _vmCompositeMat;
            cm.SetBuffer(VmMaterialsId, _vmMatBuffer);
            // Without auto exposure, a single dummy buffer of 4 elements of 16 bytes is created
            // once and reused.
            var exposureBuf = _autoExposure?.ExposureBuffer ?? (_vmDummyExposure ??= new ComputeBuffer(4, 16) { name = "UltraRT VM dummy exposure" });
            cm.SetBuffer(VmExposureId, exposureBuf);
            cm.SetInt(VmDebugId, _vmDebug);
            cm.SetFloat(VmStampId, stamp);
            cm.SetVector(VmCamFwdId, fwd);
            // Floors keep the reflection graze value non-negative and the depth tolerance at least
            // 0.001.
            cm.SetVector(VmParamsId, new Vector4(Mathf.Max(0f, _vmReflGraze), 0f, Mathf.Max(0.001f, _vmDepthTol), 1f));
            cm.SetVector(VmRefl2Id, new Vector4(_reflSettings.specWeight, _reflSettings.reflStrength, _reflSettings.enabled ? 1f : 0f, 0f));
            _gpu?.Begin(cmd, SlotVmComposite);
            cmd.SetRenderTarget(colorTex.colorBuffer);
            // The scissor uses the full-resolution rect, not the padded half-resolution grid.
            cmd.EnableScissorRect(rect);
            // Both HDR helpers are called. Pass 2 is used for native HDR, pass 1 binds the late
            // target as random-write slot 1, and pass 0 is the plain composite.
            var late = HdrLateForViewmodel(cm);
            if (HdrNativeForViewmodel(cm))
                cmd.DrawProcedural(Matrix4x4.identity, cm, 2, MeshTopology.Triangles, 3);
            else if (late != null) { cmd.SetRandomWriteTarget(1, late); cmd.DrawProcedural(Matrix4x4.identity, cm, 1, MeshTopology.Triangles, 3); cmd.ClearRandomWriteTargets(); }
            else cmd.DrawProcedural(Matrix4x4.identity, cm, 0, MeshTopology.Triangles, 3);
            cmd.DisableScissorRect();
            // Restores the game's colour and depth targets, so commands recorded after this pass
            // draw where they expect.
            cmd.SetRenderTarget(colorTex.colorBuffer, depthTex.depthBuffer);
            _gpu?.End(cmd, SlotVmComposite);
            _gpu?.End(cmd, SlotViewmodel);

            // Summary every 20 seconds. Coverage is rect area over frame area: a 480x540 rect of
            // 1920x1080 prints 13%.
            if (Time.realtimeSinceStartup >= _vmNextLog)
            {
                _vmNextLog = Time.realtimeSinceStartup + 20f;
                Logger.LogInfo($"Viewmodel RT: {_vmDraws.Count} draws ({_vmRenderers.Count} renderers, {_vmMaterials.Count} materials), rect {rect.x}x{rect.y} {rect.width}x{rect.height} of {w}x{h} " +
                               $"({100f * rect.width * rect.height / (w * h):F0}%), light mask 0x{ViewmodelLightMask(hud):X8} (ground layer {_vmGroundLayer}), mode {_vmTraceMode}");
            }
            // Light details every 2 seconds while _vmLightLogs is below 10.
            if (Time.realtimeSinceStartup >= _vmNextLightLog && _vmLightLogs < 10)
            {
                _vmNextLightLog = Time.realtimeSinceStartup + 2f;
                LogViewmodelLights(hud);
            }
        }

        /// <summary>
        /// Handles from GetVertexBuffer are disposed one frame later, after the command buffer that
        /// used them. Clearing cur makes ViewmodelSkin fetch each renderer's buffer once per frame.
        /// </summary>
        private void BeginViewmodelSkins()
        {
            foreach (var b in _vmDisposeNext) b?.Dispose();             // handles from the previous frame
            _vmDisposeNext.Clear();
            foreach (var v in _vmSkins.Values) v.cur = null;
        }

        /// <summary>
        /// Four 4-byte raw words, created on first use and shared by all non-moving draws.
        /// </summary>
        private GraphicsBuffer ViewmodelDummyVerts() => _vmDummyVerts ??= new GraphicsBuffer(GraphicsBuffer.Target.Raw, 4, 4) { name = "UltraRT VM dummy verts" };

        // The renderer's skinned vertex buffer, its per-vertex stride and where the position starts
        // in it. Anything the kernel cannot read as a raw run of words is skipped.
        private VmSkin ViewmodelSkin(SkinnedMeshRenderer smr)
        {
            // Returns null when skinned motion is off, the copy kernel is missing or there is no
            // mesh.
            if (!_vmSkinnedMotion || _vmKCopyVerts < 0 || smr.sharedMesh == null) return null;
            if (!_vmSkins.TryGetValue(smr, out var v)) _vmSkins[smr] = v = new VmSkin();
            // cur is already set this frame, so this is a later sub-mesh of the same renderer and
            // the first fetch is reused.
            if (v.cur != null) return v;                                // two sub-meshes on one renderer
            // Adds the Raw flag so the skinned buffer can be bound as raw words.
            if ((smr.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
                smr.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
            GraphicsBuffer cur;
            try { cur = smr.GetVertexBuffer(); }
            catch (Exception e) { cur = null; if (_vmSkinLogs++ < 5) Logger.LogWarning($"Viewmodel skinned motion: {smr.name}: {e.Message}"); }
            if (cur == null) { v.copiedFrame = 0; return null; }
            // The handle is queued for disposal even when the checks below reject it.
            _vmDisposeNext.Add(cur);
            if ((cur.target & GraphicsBuffer.Target.Raw) == 0) { v.copiedFrame = 0; return null; }
            var mesh = smr.sharedMesh;
            int bytes = cur.count * cur.stride, verts = mesh.vertexCount;
            // The buffer must split evenly per vertex into at least 12 bytes, room for three
            // floats of position, and be word-aligned. For example, 48000 bytes for 1000 vertices
            // gives a stride of 48.
            if (verts <= 0 || bytes % verts != 0 || bytes / verts < 12 || (bytes & 3) != 0)
            {
                if (!v.logged) { v.logged = true; Logger.LogWarning($"Viewmodel skinned motion: {smr.name}: buffer {cur.count}x{cur.stride} for {verts} vertices, not used"); }
                v.copiedFrame = 0;
                return null;
            }
            // Position offset within stream 0; zero when positions live in another stream.
            int posOffset = mesh.GetVertexAttributeStream(VertexAttribute.Position) == 0
                ? mesh.GetVertexAttributeOffset(VertexAttribute.Position) : 0;
            // A size change reallocates prev and zeroes copiedFrame, so motion stays off until the
            // next copy.
            if (v.prev == null || v.bytes != bytes)
            {
                v.prev?.Release();
                // Sized in 4-byte words, so bytes/4 elements hold the whole vertex buffer.
                v.prev = new GraphicsBuffer(GraphicsBuffer.Target.Raw, bytes / 4, 4) { name = "UltraRT VM prev skin " + smr.name };
                v.copiedFrame = 0;
            }
            v.cur = cur; v.bytes = bytes; v.stride = bytes / verts; v.posOffset = posOffset; v.vertexCount = verts;
            if (!v.logged)
            {
                v.logged = true;
                Logger.LogInfo($"Viewmodel skinned motion: {Bench.GameControl.PathOf(smr.transform)}: {verts} vertices, {v.stride} bytes each (mesh stream 0: " +
                               $"{mesh.GetVertexBufferStride(0)}), position at {posOffset}, buffer {cur.count}x{cur.stride} {cur.target}, root bone {(smr.rootBone != null ? smr.rootBone.name : "-")}");
            }
            return v;
        }

        // Copies each skin's current vertex buffer into its previous-frame buffer.
        private void CopyViewmodelSkins(CommandBuffer cmd)
        {
            // Without the copy kernel nothing is copied, matching ViewmodelSkin, which returns
            // null in that case.
            if (_vmKCopyVerts < 0) return;
            foreach (var v in _vmSkins.Values)
                if (v.cur != null && v.prev != null)
                {
                    int words = v.bytes / 4;
                    cmd.SetComputeBufferParam(_vmFilter, _vmKCopyVerts, "_CopySrc", v.cur);
                    cmd.SetComputeBufferParam(_vmFilter, _vmKCopyVerts, "_CopyDst", v.prev);
                    cmd.SetComputeIntParam(_vmFilter, "_CopyWords", words);
                    // 256 words per group, rounded up: 12000 words gives 47 groups.
                    cmd.DispatchCompute(_vmFilter, _vmKCopyVerts, (words + 255) / 256, 1, 1);
                    // Marked at record time. The next pass accepts the copy only if its _vmFrame
                    // is exactly one more.
                    v.copiedFrame = _vmFrame;
                }
        }

        /// <summary>
        /// Releases every previous-frame buffer and disposes any pending handles, so the skin state
        /// must be rebuilt afterwards.
        /// </summary>
        private void ReleaseViewmodelSkins()
        {
            foreach (var v in _vmSkins.Values) v.prev?.Release();
            _vmSkins.Clear();
            foreach (var b in _vmDisposeNext) b?.Dispose();
            _vmDisposeNext.Clear();
        }
    }
}
