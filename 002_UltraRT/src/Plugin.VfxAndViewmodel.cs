/*
 * Drives two per-frame features: full-screen effects (heat haze, underwater tint, bloom and HDR
 * output) and ray-traced lighting for the first-person viewmodel. TraceVfx gates on camera, late
 * command buffer and target size, refreshes heat sources at most every 0.2 s, builds a VfxFrame
 * and hands it to _vfx, copying the target first when bloom or HDR needs the unmodified image. The
 * viewmodel path starts from settings, parsed once, and shaders loaded from a bundle. It records
 * onto the HUD camera's buffer only when ViewmodelTraced ran in the same frame. Renderers visible
 * only to the HUD camera become draws with cached G-buffer materials, whose surface parameters
 * share one table uploaded to a compute buffer.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using Newtonsoft.Json;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        void VfxGatherHeat(Vector3 cam)
        {
            // The lava/fire scans walk the scene; every 0.2 s is plenty for data that changes on spawn/cull.
            if (Time.realtimeSinceStartup < _vfxNextHeat)
            {
                return;
            }
            // The timer advances before the heatHaze check, so with haze off the list is still
            // cleared once per interval and stays empty.
            _vfxNextHeat = Time.realtimeSinceStartup + 0.2f;
            _vfx.ClearHeat();

            if (!_vfxSettings.heatHaze)
            {
                return;
            }

            const float flameRange = 30f;
            // Compared against squared distances, so the range is squared once here; a heatRange
            // of 40 gives r = 1600.
            float r = _vfxSettings.heatRange * _vfxSettings.heatRange;
            if (_proxies != null && _proxies.LavaCount > 0 && SceneProxies.Lava.active)
            {
                _proxies.ActiveLava(_vfxLava);
                // Nearest first, so boxes are added in increasing distance; anything at or beyond
                // r is skipped below with continue, not break.
                _vfxLava.Sort((a, b) => a.Item1.SqrDistance(cam).CompareTo(b.Item1.SqrDistance(cam)));
                foreach ((Bounds b, Color c) in _vfxLava)
                {
                    if (b.SqrDistance(cam) >= r)
                    {
                        continue;
                    }
                    _vfx.AddHeatBox(b, 1f);
                }
            }
            if (_effectLights != null)
            {
                _vfxFlames.Clear();
                // Flames use a fixed 30-unit radius rather than heatRange; each entry packs
                // position in xyz and the value passed as the point's second argument in w.
                _effectLights.CollectFlames(_vfxFlames, cam, flameRange);
                foreach (Vector4 f in _vfxFlames)
                {
                    _vfx.AddHeatPoint(new Vector3(f.x, f.y, f.z), f.w);
                }
            }
        }

        void TraceVfx(Kind kind)
        {
            // Effects are recorded into the late buffer, so they only run when that buffer is
            // attached to the current main camera.
            if (!VfxFor(kind) || _camera == null || _vfxLateCmd == null || _vfxLateCam != _camera)
            {
                return;
            }
            
            RenderTexture target = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
            // The target must match _depthCopy in size, since the effects sample depth at the same
            // pixel coordinates.
            if (target == null || _depthCopy == null || target.width != _depthCopy.width || target.height != _depthCopy.height)
            {
                return;
            }
            // Zeroing the timer makes the next VfxGatherHeat rescan immediately instead of waiting
            // out the 0.2 s interval.
            if (Time.frameCount - _vfxLastFrame > 2)
            {
                // A gap (resume-to-menu, lost focus): the heat list describes somewhere the player isn't looking.
                _vfxNextHeat = 0;
            }
            _vfxLastFrame = Time.frameCount;

            Vector3 c = _camera.transform.position;
            VfxGatherHeat(c);
            VfxLogWater();

            VfxFrame frame = new VfxFrame
            {
                camera = _camera,
                target = target,
                preHaze = _volumetrics != null && _volumetrics.PreHazeFrame == Time.frameCount && _volumetrics.PreHazeCopy != null && _volumetrics.PreHazeCopy.width == target.width && _volumetrics.PreHazeCopy.height == target.height ? _volumetrics.PreHazeCopy : null,
                hdr = _vfxHdr,
                hdrScale = _vfxHdrScale,
                time = Time.time,
                waterLightDir = Vector3.up,
            };
            // When the underwater setting is off, VfxUnderwater is not called, so waterSurface and
            // waterColor keep their default values.
            frame.underwater = _vfxSettings.underwater && VfxUnderwater(c, out frame.waterSurface, out frame.waterColor);
            if (frame.underwater)
            {
                // _lightData holds four Vector4 rows per light; the first light matching all three
                // tests below supplies the direction, else it stays Vector3.up.
                for (int i = 0; i < _lightCount; i++)
                {
                    Vector4 p0 = _lightData[i * 4];
                    Vector4 p3 = _lightData[i * 4 + 3];
                    if (p0.w == 0 && p3.z <= 0.5f && p0.y >= 0.3f)
                    {
                        frame.waterLightDir = new Vector3(p0.x, p0.y, p0.z);
                        break;
                    }
                }
            }
            
            if (HdrLateFrame(out frame.hdrFx, out frame.hdrTop))
            {
                frame.hdrGain = _vfx.EnsureHdrGain(target);
            }
            else if (_hdrNativeNow)
            {
                frame.native = true;
                // z is forced at least 0.001 above y so the range never collapses; with lo 0.5 and
                // hi 0.4, z becomes 0.501. x subtracts one from _hdrEffects and floors at zero.
                frame.hdrFx = new Vector4(Mathf.Max(0, _hdrEffects - 1f), _hdrFxLo, Mathf.Max(_hdrFxHi, _hdrFxLo + 0.001f), _hdrBloom);
                frame.hdrTop = new Vector4(HdrTopDisplay(), _hdrGainMax, 0, 0);
            }
            // Wanted is asked after HDR and underwater are known, so the frame may still run for
            // HDR alone with every effect off.
            if (!_vfx.Wanted(frame))
            {
                return;
            }
            if (Time.realtimeSinceStartup >= _vfxNextSummary)
            {
                // Logs at most once every 10 seconds of real time.
                _vfxNextSummary = Time.realtimeSinceStartup + 10;
                Logger.LogInfo($"Screen effects: {VfxSummary()}; HDR source {(_vfxHdr != null ? $"{_vfxHdr.width}x{_vfxHdr.height}" : "none (displayed image)")}");
            }

            bool bloom = _vfxSettings.bloom && _vfxSettings.bloomStrength > 0;
            _gpu?.Begin(_cmd, SlotVfx);
            // The copy goes into _cmd, which is timed separately and runs before the late buffer,
            // so frame.pre holds the image before any effect writes to the target.
            if (bloom || frame.hdrGain != null || frame.native)
            {
                frame.pre = _vfx.EnsurePre(target);
                _cmd.CopyTexture(target, frame.pre);
            }
            _gpu?.End(_cmd, SlotVfx);
            _gpu?.Begin(_vfxLateCmd, SlotVfxLate);
            _vfx.Execute(_vfxLateCmd, frame);
            _gpu?.End(_vfxLateCmd, SlotVfxLate);
            if (frame.hdrGain != null)
            {
                // Gain is submitted after Execute, on the same late buffer, so it sees the
                // finished effects.
                HdrSubmitLate(_vfxLateCmd, frame.hdrGain, frame.hdrTop);
            }
        }

        string VfxSummary()
        {
            return _vfx == null
                ? "screen effects unavailable"
                : $"{_vfxSettings}; heat boxes {_vfx.HeatBoxes}, fires {_vfx.HeatPoints}, shockwaves {_vfx.ActiveShocks}, underwater {(_vfxWater != null ? FormattableString.Invariant($"yes (surface {_vfxWaterSurface:F1}, colour {_vfxWater.clr})") : "no")}";
        }
        
        void ParseViewmodelArgs()
        {
            // The config value is the default; any matching command-line switch below overrides
            // it.
            _vmEnabled = Config.Bind("Viewmodel", "Enabled", true,
                "Ray-traced lighting for the first-person arms and guns in relight, pt-dn and pathtrace (docs/viewmodel.md). Overridden by -ultrart-viewmodel on|off; Ctrl+F7 toggles in game.").Value;
            string[] args = Environment.GetCommandLineArgs();
            for (int i = 0; i < args.Length; i++)
            {
                // Next advances the shared loop index, so a consumed value is not treated as
                // another switch; at the end of the array it returns an empty string.
                string Next()
                {
                    return i + 1 < args.Length ? args[++i] : "";
                }
                bool On()
                {
                    string v = Next().ToLowerInvariant();
                    // Anything but off, 0 or false counts as on, including a missing value, so a
                    // bare -ultrart-viewmodel enables it.
                    return v != "off" && v != "0" && v != "false";
                }
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-viewmodel":
                        _vmEnabled = On();
                        break;
                    case "-ultrart-vm-debug":
                        // TryParse writes 0 on failure, so a malformed value zeroes the field
                        // instead of keeping its previous value.
                        int.TryParse(Next(), out _vmDebug);
                        break;
                    case "-ultrart-vm-samples":
                        int.TryParse(Next(), out _vmSamples);
                        break;
                    case "-ultrart-vm-history":
                        float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out _vmMaxHistory);
                        break;
                    case "-ultrart-vm-lightmask":
                        // Hex digits only, e.g. ff gives 255; a value that does not parse as hex
                        // leaves 0.
                        int.TryParse(Next(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out _vmLightMask);
                        break;
                    case "-ultrart-vm-fullscreen":
                        // Unlike the other switches this one takes no value and never consumes the
                        // next argument.
                        _vmFullScreen = true;
                        break;
                    case "-ultrart-vm-skinned":
                        _vmSkinnedMotion = On();
                        break;
                }
            }
            Logger.LogInfo($"Viewmodel RT: {(_vmEnabled ? "on" : "off")}");
        }

        void LoadViewmodelShaders(AssetBundle bundle)
        {
            _vmRt = bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == "Viewmodel");
            _vmFilter = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "ViewmodelFilter");
            Shader[] all = bundle.LoadAllAssets<Shader>();
            _vmGbShader = all.FirstOrDefault(s => s.name == "UltraRT/ViewmodelGBuffer");
            Shader compositeShader = all.FirstOrDefault(s => s.name == "UltraRT/ViewmodelComposite");
            // Cached viewmodel materials were built from the old G-buffer shader, so they are
            // discarded before the new shaders are used.
            ViewmodelReset();
            if (_vmCompositeMat != null)
            {
                UnityEngine.Object.Destroy(_vmCompositeMat);
            }
            if (_vmClearMat != null)
            {
                UnityEngine.Object.Destroy(_vmClearMat);
            }
            _vmCompositeMat = _vmClearMat = null;
            if (_vmRt == null || _vmFilter == null || _vmGbShader == null || compositeShader == null)
            {
                Logger.LogWarning($"Viewmodel shaders missing (raytrace={(_vmRt ? "ok" : "MISSING")} filter={(_vmFilter ? "ok" : "MISSING")} gbuffer={(_vmGbShader ? "ok" : "MISSING")} composite={(compositeShader ? "ok" : "MISSING")}): viewmodel RT off");
                // Clearing _vmRt is enough to turn the feature off, since ViewmodelWanted rejects
                // a null ray-tracing shader.
                _vmRt = null;
                return;
            }
            _vmCompositeMat = new Material(compositeShader) { name = "UltraRT Viewmodel Composite" };
            _vmClearMat = new Material(_vmGbShader) { name = "UltraRT Viewmodel Clear" };
            _vmKTemporal = _vmFilter.FindKernel("Temporal");
            _vmKAtrous = _vmFilter.FindKernel("Atrous");
            _vmKBounds = _vmFilter.FindKernel("Bounds");
            // CopyVerts is optional; -1 marks it absent while the other three kernels are
            // required.
            _vmKCopyVerts = _vmFilter.HasKernel("CopyVerts") ? _vmFilter.FindKernel("CopyVerts") : -1;
        }

        void ViewmodelHotkeys()
        {
            if (Input.GetKeyDown(KeyCode.F7) && CtrlHeld())
            {
                _vmEnabled = !_vmEnabled;
                // History from before the toggle would mix into the first frame after it, so it is
                // invalidated.
                _vmHistValid = false;
                Logger.LogInfo($"Viewmodel RT: {(_vmEnabled ? "on" : "off")}");
                Toast($"Viewmodel ray tracing {(_vmEnabled ? "on" : "off")} (Ctrl+F7)");
            }
        }

        void ViewmodelTraced(Kind kind)
        {
            // ViewmodelWanted only accepts the current frame number, so this must run earlier in
            // the same frame than the HUD camera's pre-render.
            _vmTraceFrame = Time.frameCount;
            _vmTraceKind = kind;
            _vmTraceMode = Modes[_mode].name;
        }

        void ViewmodelReset()
        {
            foreach (Material m in _vmMaterials.Values)
            {
                if (m != null)
                {
                    UnityEngine.Object.Destroy(m);
                }
            }
            _vmMaterials.Clear();
            // Slots are assigned in table order, so the table and the material cache must be
            // cleared together or indices would point at wrong rows.
            _vmMatTable.Clear();
            _vmMatDirty = true;
            _vmRenderers.Clear();
            _vmDraws.Clear();
            _vmPrevMV.Clear();
            ReleaseViewmodelSkins();
            // Zero lets the next refresh check pass immediately.
            _vmNextRefresh = 0;
            _vmHistValid = false;
            // Requests a clear before the next history is built, since old contents no longer
            // match.
            _vmNeedsClear = true;
            _vmLogs = 0;
        }

        bool ViewmodelWanted()
        {
            if (!_vmEnabled || _vmRt == null || _vmTraceFrame != Time.frameCount || _proxies?.Rtas == null || _radianceCache == null)
            {
                return false;
            }
            if (RelightLook(_vmTraceMode))
            {
                return true;
            }
            // Besides relight-style modes, only pt-dn gets viewmodel tracing.
            return _vmTraceMode == "pt-dn";
        }
        
        void ViewmodelPreRender(Camera cam)
        {
            PostProcessV2_Handler h = MonoSingleton<PostProcessV2_Handler>.Instance;
            // Runs for every camera but acts only for the HUD camera that draws the arms and guns.
            if (h == null || cam != h.hudCam)
            {
                return;
            }
            if (_vmCmd == null)
            {
                _vmCmd = new CommandBuffer { name = "UltraRT Viewmodel" };
            }
            if (_vmCam != cam)
            {
                // A new HUD camera instance (scene change, resume): move the buffer over.
                if (_vmCam != null)
                {
                    _vmCam.RemoveCommandBuffer(CameraEvent.AfterForwardOpaque, _vmCmd);
                }
                // The buffer runs after opaque forward geometry on the HUD camera, so viewmodel
                // surfaces are already drawn when it executes.
                cam.AddCommandBuffer(CameraEvent.AfterForwardOpaque, _vmCmd);
                _vmCam = cam;
                _vmHistValid = false;
                // Once per camera instance.
                Logger.LogInfo($"Viewmodel RT attached to {Bench.GameControl.PathOf(cam.transform)}: depth {cam.depth} (main {(_camera != null ? _camera.depth : float.NaN)}), " +
                               $"clear {cam.clearFlags}, fov {cam.fieldOfView:F1} (main {(_camera != null ? _camera.fieldOfView : 0):F1}), near {cam.nearClipPlane} far {cam.farClipPlane}, " +
                               $"mask 0x{cam.cullingMask:X8} (main 0x{(_camera != null ? _camera.cullingMask : 0):X8}), local pos {cam.transform.localPosition} rot {cam.transform.localEulerAngles} scale {cam.transform.localScale}, " +
                               $"target {(cam.targetTexture != null ? cam.targetTexture.name : "buffers")}, {cam.pixelWidth}x{cam.pixelHeight}, rendering path {cam.actualRenderingPath}");
            }
            // Cleared every frame so commands from an earlier frame are never replayed when this
            // frame records nothing.
            _vmCmd.Clear();
            if (!ViewmodelWanted())
            {
                _vmHistValid = false;
                return;
            }
            long t = Perf.Now;
            try
            {
                RecordViewmodel(cam, h);
                Perf.Add(Perf.Sec.Viewmodel, t);
            }
            catch (Exception e)
            {
                // Drops any half-recorded commands; the feature stays off until Ctrl+F7 or a new
                // config load turns it back on.
                _vmCmd.Clear();
                Logger.LogError($"Viewmodel RT failed, disabling it: {e}");
                _vmEnabled = false;
            }
        }

        void RefreshViewmodelRenderers(Camera hud)
        {
            _vmRenderers.Clear();
            // Without a known main camera, the HUD camera's parent is tried as the main camera.
            Camera main = _camera != null ? _camera : hud.transform.parent?.GetComponent<Camera>();
            Transform viewmodel = main != null ? main.transform : hud.transform.parent;
            if (viewmodel == null)
            {
                return;
            }
            int mainMask = main != null ? main.cullingMask : 0;
            foreach (Renderer r in viewmodel.GetComponentsInChildren<Renderer>(true))
            {
                if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
                {
                    continue;
                }
                int l = r.gameObject.layer;
                // Keeps only layers the HUD camera draws and the main camera does not; layer 13 in
                // the HUD mask but not the main mask is included.
                if ((hud.cullingMask >> l & 1) == 0 || (mainMask >> l & 1) != 0)
                {
                    continue;
                }
                _vmRenderers.Add(r);
                if (_vmSkinnedMotion && r is SkinnedMeshRenderer sk && (sk.vertexBufferTarget & GraphicsBuffer.Target.Raw) == 0)
                {
                    // Adds raw access to the skinned vertex buffer so compute shaders can read the
                    // skinned vertices; only done when skinned motion is enabled.
                    sk.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
                }
            }
            // Only the first three refreshes after a reset are logged, each listing at most 80
            // renderers.
            if (_vmLogs < 3)
            {
                _vmLogs++;
                var sb = new System.Text.StringBuilder($"Viewmodel renderers under {viewmodel.name}: {_vmRenderers.Count}");
                foreach (Renderer r in _vmRenderers.Take(80))
                {
                    sb.Append($"\n  {Bench.GameControl.PathOf(r.transform)} [{r.GetType().Name}, layer {r.gameObject.layer}, {(r.enabled && r.gameObject.activeInHierarchy ? "on" : "off")}]");
                    foreach (Material m in r.sharedMaterials)
                    {
                        if (m == null)
                        {
                            continue;
                        }
                        MaterialParams? cls = _proxies?.ClassifyMaterial(m);
                        sb.Append($"\n     '{m.name}' {(m.shader != null ? m.shader.name : "?")} q{m.renderQueue} [{string.Join(" ", m.shaderKeywords)}] " +
                                  $"tex {(m.HasProperty("_MainTex") && m.mainTexture ? m.mainTexture.name : "-")} id {(m.HasProperty("_IDTex") && m.GetTexture("_IDTex") ? m.GetTexture("_IDTex").name : "-")} -> {cls}");
                    }
                }
                Logger.LogInfo(sb.ToString());
            }
        }

        static bool VmSkipShader(Material m)
        {
            if (m == null || m.shader == null)
            {
                return true;
            }
            // Transparent and later queues (3000 and up) are skipped, along with particle,
            // additive, sprite and UI/ shaders.
            if (m.renderQueue >= (int)RenderQueue.Transparent)
            {
                return true;
            }
            string n = m.shader.name;
            return n.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.IndexOf("Sprite", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   n.StartsWith("UI/", StringComparison.Ordinal);
        }

        Material ViewmodelMaterial(Material src)
        {
            // One generated material per source material; the table row is added only on this
            // first miss, so each source keeps one slot until ViewmodelReset.
            if (_vmMaterials.TryGetValue(src, out Material mat))
            {
                return mat;
            }
            mat = new Material(_vmGbShader) { name = src.name + " [UltraRT VM]" };
            Texture tex = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
            // Only 2D textures are copied; other dimensions would not bind to the 2D sampler, so
            // the material falls back to its defaults.
            if (tex != null && tex.dimension == TextureDimension.Tex2D)
            {
                mat.SetTexture("_MainTex", tex);
                mat.SetTextureScale("_MainTex", src.GetTextureScale("_MainTex"));
                mat.SetTextureOffset("_MainTex", src.GetTextureOffset("_MainTex"));
            }
            if (src.HasProperty("_Color"))
            {
                mat.SetColor("_Color", src.GetColor("_Color"));
            }
            mat.SetFloat("_VMVertexColors", src.IsKeywordEnabled("_VERTEXCOLORS_ON") ? 1 : 0);

            Texture idTex = src.HasProperty("_IDTex") ? src.GetTexture("_IDTex") : null;
            if (src.IsKeywordEnabled("CUSTOM_COLORS") && idTex != null && idTex.dimension == TextureDimension.Tex2D)
            {
                mat.SetTexture("_IDTex", idTex);
                mat.SetFloat("_VMCustom", 1);
            }

            if (SceneProxies.SourceAlphaTested(src))
            {
                mat.SetFloat("_AlphaTest", 1);
                // Sources without a _Cutoff property get 0.5.
                mat.SetFloat("_Cutoff", src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f);
            }

            Texture emissive = src.HasProperty("_EmissiveTex") ? src.GetTexture("_EmissiveTex") : null;
            if (src.IsKeywordEnabled("EMISSIVE") && emissive != null && emissive.dimension == TextureDimension.Tex2D)
            {
                mat.SetTexture("_EmissiveTex", emissive);
            }
            if (src.IsKeywordEnabled("EMISSIVE"))
            {
                if (src.HasProperty("_EmissiveColor"))
                {
                    mat.SetColor("_EmissiveColor", src.GetColor("_EmissiveColor"));
                }
                // Intensity is floored at 0.0001, so a zero setting stays slightly above zero.
                mat.SetFloat("_EmissiveIntensity", src.HasProperty("_EmissiveIntensity") ? Mathf.Max(src.GetFloat("_EmissiveIntensity"), 0.0001f) : 1);
                bool albedo = src.IsKeywordEnabled("_USEALBEDOASEMISSIVE_ON") || src.HasProperty("_UseAlbedoAsEmissive") && src.GetFloat("_UseAlbedoAsEmissive") > 0.5f;
                mat.SetFloat("_UseAlbedoAsEmissive", albedo ? 1 : 0);
            }
            else if (src.IsKeywordEnabled("_EMISSION") && src.HasProperty("_EmissionColor"))
            {
                Texture map = src.HasProperty("_EmissionMap") ? src.GetTexture("_EmissionMap") : null;
                if (map != null && map.dimension == TextureDimension.Tex2D)
                {
                    mat.SetTexture("_EmissiveTex", map);
                }
                mat.SetColor("_EmissiveColor", src.GetColor("_EmissionColor"));
                mat.SetFloat("_EmissiveIntensity", 1);
            }
            bool skinnedLit = src.shader != null && src.shader.name == "ULTRAKILL/Master" && !src.IsKeywordEnabled("VERTEX_LIGHTING");
            // _VMLit is 0 only for ULTRAKILL/Master without VERTEX_LIGHTING; every other shader
            // gets 1.
            mat.SetFloat("_VMLit", skinnedLit ? 0 : 1);

            MaterialParams p = _proxies != null ? _proxies.ClassifyMaterial(src) : MaterialParams.None(SurfaceClass.Other, "none");
            // Slot 0 is a reserved default row pair, so the first real material lands in slot 1.
            if (_vmMatTable.Count == 0)
            {
                _vmMatTable.Add(new Vector4(1, 0, 0.02f, 0));
                _vmMatTable.Add(Vector4.zero);
            }
            // Two Vector4 rows per material: with 4 rows already present, the new material gets
            // slot 2 and its rows are 4 and 5.
            int slot = _vmMatTable.Count / 2;
            _vmMatTable.Add(new Vector4(p.Roughness, p.Metalness, p.F0, p.Weight));
            _vmMatTable.Add(new Vector4((float)p.Mode, p.ReflStrength, (float)p.Class, 0));
            _vmMatDirty = true;
            mat.SetFloat("_VMMatIndex", slot);
            _vmMaterials[src] = mat;
            return mat;
        }

        void UploadViewmodelMaterials()
        {
            // The same default pair as in ViewmodelMaterial, so the buffer is never empty before
            // any material exists.
            if (_vmMatTable.Count == 0)
            {
                _vmMatTable.Add(new Vector4(1, 0, 0.02f, 0));
                _vmMatTable.Add(Vector4.zero);
            }
            if (_vmMatBuffer == null || _vmMatBuffer.count < _vmMatTable.Count)
            {
                // Power of two so a new material a frame rarely reallocates.
                _vmMatBuffer?.Release();
                // Stride 16 is one Vector4 per element. Five rows allocate 8, but never fewer than
                // 64 elements.
                _vmMatBuffer = new ComputeBuffer(Mathf.Max(64, Mathf.NextPowerOfTwo(_vmMatTable.Count)), 16) { name = "UltraRT Viewmodel materials" };
                // A new buffer holds no data, so it is marked dirty to force a full upload below.
                _vmMatDirty = true;
            }
            if (!_vmMatDirty)
            {
                return;
            }
            // The whole table is uploaded, not just new rows; rows past its end in the buffer are
            // left unwritten.
            _vmMatBuffer.SetData(_vmMatTable);
            _vmMatDirty = false;
        }

        void CollectViewmodelDraws()
        {
            _vmDraws.Clear();
            foreach (Renderer r in _vmRenderers)
            {
                // Renderers are gathered at refresh time and may be destroyed, disabled or hidden
                // since, so each is checked again per collection.
                if (r == null || !r.enabled || !r.gameObject.activeInHierarchy || r.forceRenderingOff)
                {
                    continue;
                }
                Mesh mesh = r is SkinnedMeshRenderer sk ? sk.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                if (mesh == null)
                {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                // Skinned meshes use their root bone's transform when present; others use the
                // renderer's own transform.
                Transform t = r is SkinnedMeshRenderer s && s.rootBone != null ? s.rootBone : r.transform;
                // Materials beyond the submesh count, or submeshes beyond the material count, are
                // ignored.
                int n = Mathf.Min(mats.Length, mesh.subMeshCount);
                for (int sub = 0; sub < n; sub++)
                {
                    if (VmSkipShader(mats[sub]))
                    {
                        continue;
                    }
                    Material vm = ViewmodelMaterial(mats[sub]);
                    // custom is read back from the generated material, so it is set only when the
                    // source had CUSTOM_COLORS and a 2D _IDTex.
                    _vmDraws.Add(new VmDraw { r = r, sub = sub, mat = vm, src = mats[sub], t = t, custom = vm.GetFloat("_VMCustom") > 0.5f, baseVertex = (int)mesh.GetBaseVertex(sub) });
                }
            }
        }
    }
}
