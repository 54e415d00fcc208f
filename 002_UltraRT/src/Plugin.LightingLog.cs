/*
 * Binds the current sky to a ray tracing shader, writes diagnostic snapshots of the scene's sky,
 * ambient, fog and light setup to the plugin logger, feeds spawned objects into the proxy set
 * under a time budget, and sizes the trace buffers. BindSky reads the sky material through
 * SkyParamsOf and caches the texture, tint and parameters it binds in the _lastSky fields.
 * RegisterSpawns keeps its cursor in a field, so a long pending list is worked through over
 * several calls. TraceDims turns the camera's pixel size and a scale into trace width and height,
 * plus optional guard bands on each side.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Binds portal skies first, then the main sky texture, tint and sky light, choosing one of
        /// two branches on whether the sky material yields a texture.
        /// </summary>
        private void BindSky(RayTracingShader shader)
        {
            BindPortalSkies(shader);
            // The limbo share comes from the proxies only when proxies exist and the sky material
            // is a limbo sky; otherwise the shader gets 1.
            _cmd.SetRayTracingFloatParam(shader, LimboSkyShowsId,
                _proxies != null && SkyIsLimbo(_skyMaterial) ? _proxies.SkyWallShare : 1f);
            SkyParamsOf(_skyMaterial, out var rtSkyTex, out var rtSkyTint, out var rtSkyRot);
            SgNoteSky(rtSkyTex, rtSkyTint);
            // The cached values mirror what is bound below; with no texture, tint falls back to
            // white and params to zero, so params.x of 1 marks a textured sky and params.y holds
            // the rotation in radians, e.g. 90 degrees gives about 1.571.
            _lastSkyTex = rtSkyTex;
            _lastSkyTint = rtSkyTex == null ? Vector4.one : new Vector4(rtSkyTint.r, rtSkyTint.g, rtSkyTint.b, 1f);
            _lastSkyParams = rtSkyTex == null ? Vector4.zero : new Vector4(1f, rtSkyRot * Mathf.Deg2Rad, 0f, 0f);
            // Without a texture, the black texture is bound and the flat ambient colour is passed
            // to BindSkyLight; with one, the sky light gets black as its ambient instead, and the
            // tint alpha is forced to 1.
            if (rtSkyTex == null)
            {
                _cmd.SetRayTracingTextureParam(shader, "_SkyTex", Texture2D.blackTexture);
                _cmd.SetRayTracingVectorParam(shader, "_SkyTint", Vector4.one);
                BindSkyLight(shader, Vector4.zero, null, Color.white, RenderSettings.ambientLight);
            }
            else
            {
                _cmd.SetRayTracingTextureParam(shader, "_SkyTex", rtSkyTex);
                _cmd.SetRayTracingVectorParam(shader, "_SkyTint", new Vector4(rtSkyTint.r, rtSkyTint.g, rtSkyTint.b, 1f));
                BindSkyLight(shader, new Vector4(1f, rtSkyRot * Mathf.Deg2Rad, 0f, 0f),
                    rtSkyTex, rtSkyTint, Color.black);
            }
        }

        private void LogSkyMaterial(Material m)
        {
            // F yields NaN for a missing property so the log line shows NaN instead of throwing;
            // it is only called after the null check below.
            float F(string n) => m.HasProperty(n) ? m.GetFloat(n) : float.NaN;
            if (m == null || m.shader == null) { Logger.LogInfo("RT sky material: none"); return; }
            SkyParamsOf(m, out var t, out var tint, out var rot);
            Logger.LogInfo($"RT sky material '{m.name}' shader '{m.shader.name}' kw [{string.Join(" ", m.shaderKeywords)}]" +
                $" _Tint {(m.HasProperty("_Tint") ? m.GetColor("_Tint").ToString("F3") : "-")} " +
                $"_Exposure {F("_Exposure")} _Rotation {F("_Rotation")} _Color {(m.HasProperty("_Color") ? m.GetColor("_Color").ToString("F3") : "-")} " +
                $"tex '{(t != null ? t.name : "-")}' -> tint {tint} rot {rot}; colour space {QualitySettings.activeColorSpace}" +
                (_camera != null ? $" (camera at {_camera.transform.position:F0})" : ""));
        }

        /// <summary>
        /// Logs materials carrying the LIMBO_WALLS keyword, each once, with colour, emission and
        /// main texture details; the cap of 8 is tested per renderer, so one renderer with several
        /// matching materials can push the count past 8.
        /// </summary>
        private void LogSkyWalls()
        {
            var seen = new HashSet<Material>();
            foreach (var r in FindObjectsOfType<Renderer>(true))
            {
                if (seen.Count >= 8) break;
                foreach (var m in r.sharedMaterials)
                {
                    if (m == null || m.shader == null) continue;
                    if (Array.IndexOf(m.shaderKeywords, "LIMBO_WALLS") < 0) continue;
                    // Materials shared by many renderers are logged only for the first renderer
                    // found.
                    if (!seen.Add(m)) continue;
                    float F(string n) => m.HasProperty(n) ? m.GetFloat(n) : float.NaN;
                    string C(string n) => m.HasProperty(n) ? m.GetColor(n).ToString("F3") : "-";
                    var t = m.HasProperty("_MainTex") ? m.mainTexture : null;
                    // A material without a main texture logs white as its mean.
                    var mean = t != null ? TextureMean.Of(t) : Color.white;
                    Logger.LogInfo($"  sky wall '{GameControl.PathOf(r.transform)}' mat '{m.name}' shader '{m.shader.name}' kw [{string.Join(" ", m.shaderKeywords)}]" +
                        $" _Color {C("_Color")} em {C("_EmissiveColor")} emI {F("_EmissiveIntensity")} " +
                        $"tex '{(t != null ? $"{t.name}' {t.width}x{t.height} filter {t.filterMode}" : "-'")} " +
                        $"st {(t != null ? $"{m.mainTextureScale}/{m.mainTextureOffset}" : "-")} mean {mean}");
                }
            }
        }

        private void LogLightingEnvironment()
        {
            var settingsSkybox = RenderSettings.skybox;
            // With no proxies the sky is null and LogSkyMaterial logs "none"; the camera position
            // is passed only when a camera exists.
            var sky = _proxies == null ? null : FindSkyMaterial(_proxies.SkyRenderers, _camera != null ? (Vector3?)_camera.transform.position : null);
            Logger.LogInfo($"RT sky: {(sky != null ? $"{sky.name} tex {sky.mainTexture?.name} {sky.mainTexture?.dimension}" : "none (flat ambient colour)")}");
            Logger.LogInfo($"Lighting env: ambientMode={RenderSettings.ambientMode} ambient={RenderSettings.ambientLight} " +
                $"sky={(settingsSkybox ? settingsSkybox.name + "/" + settingsSkybox.shader.name : "none")} " +
                $"skyTex={(settingsSkybox && settingsSkybox.HasProperty("_MainTex") && settingsSkybox.mainTexture ? settingsSkybox.mainTexture.name : "-")} " +
                $"fog={RenderSettings.fog} fogColor={RenderSettings.fogColor}");
            LogSkyMaterial(sky);
            LogSkyWalls();
            // Inactive skybox objects are included so disabled ones still show up with their
            // active flag.
            foreach (var sb in UnityEngine.Object.FindObjectsByType<LimboSkybox>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                var cam = sb.GetComponent<Camera>();
                Logger.LogInfo($"  limbo skybox '{GameControl.PathOf(sb.transform)}' active={sb.isActiveAndEnabled} fakeCamStart={(sb.fakeCamStart ? sb.fakeCamStart.position.ToString() : "-")} playerStart={(sb.playerStart ? sb.playerStart.position.ToString() : "-")} " +
                    $"fogOverrides {sb.useFogOverrides} dist {sb.overrideFogDistance} {sb.fogStart:F0}-{sb.fogEnd:F0} col {sb.overrideFogColor} {sb.fogColor} " +
                    $"cam clear {(cam ? cam.clearFlags.ToString() : "-")} bg {(cam ? cam.backgroundColor.ToString() : "-")} far {(cam ? cam.farClipPlane : 0f):F0} hdr {(cam ? cam.allowHDR : false)}");
            }
            foreach (var sb in UnityEngine.Object.FindObjectsByType<SpaceSkybox>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Logger.LogInfo($"  space skybox '{GameControl.PathOf(sb.transform)}' active={sb.isActiveAndEnabled} at {sb.transform.position}");
            // Unlike the skybox searches above, this one skips inactive objects.
            foreach (var l in FindObjectsOfType<Light>().Where(l => l.type == LightType.Directional))
                Logger.LogInfo($"  directional '{l.name}' enabled={l.isActiveAndEnabled} color={l.color} intensity={l.intensity:F2} mask=0x{l.cullingMask:X8} rot={l.transform.eulerAngles}");
        }

        /// <summary>
        /// Logs ambient, fog, global shader values and skyboxes under the given tag, then ranks
        /// nearby lights and lists unlit or emissive materials in front of the camera.
        /// </summary>
        private void LogAreaLighting(string tag)
        {
            // With no game camera, distances are measured from the world origin.
            var cam = GameControl.Cam != null ? GameControl.Cam.transform.position : Vector3.zero;
            var sb = RenderSettings.skybox;
            Logger.LogInfo(
                FormattableString.Invariant($"Area lighting '{tag}': ambientMode={RenderSettings.ambientMode} ambient={RenderSettings.ambientLight} sky/eq/gnd={RenderSettings.ambientSkyColor}/{RenderSettings.ambientEquatorColor}/{RenderSettings.ambientGroundColor} ") +
                FormattableString.Invariant($"_AmbientStrength={Shader.GetGlobalFloat("_AmbientStrength"):F2} _HeightFog={Shader.GetGlobalFloat("_HeightFog"):F0} _Gamma={Shader.GetGlobalFloat("_Gamma"):F2} ") +
                FormattableString.Invariant($"_LUT={(Shader.GetGlobalTexture("_LUT") ? Shader.GetGlobalTexture("_LUT").name : "-")} _PaletteTex={(Shader.GetGlobalTexture("_PaletteTex") ? Shader.GetGlobalTexture("_PaletteTex").name : "-")} ") +
                FormattableString.Invariant($"fog={RenderSettings.fog} {RenderSettings.fogColor} {RenderSettings.fogStartDistance:F0}-{RenderSettings.fogEndDistance:F0} ") +
                $"skybox={(sb ? sb.name + "/" + sb.shader.name : "none")} rtSky={(_skyMaterial ? _skyMaterial.name + "/" + _skyMaterial.shader.name : "none")}");
            var lights = FindObjectsOfType<Light>().Where(l => l.isActiveAndEnabled && l.intensity > 0f).ToList();
            // Reach-weighted: intensity times peak colour, falling off past the range with distance
            // to the camera.
            float lightWeight(Light l)
            {
                // Lights within range get their full intensity times peak colour; past it the
                // weight falls as r²/(r²+d²), e.g. intensity 2, colour peak 1, range 10 and camera
                // 30 away gives d = 20 and weight 2·100/500 = 0.4.
                float r = Mathf.Max(l.range, 0.01f), d = Mathf.Max(0f, (l.transform.position - cam).magnitude - r);
                return l.intensity * l.color.maxColorComponent * r * r / (r * r + d * d);
            }
            foreach (var l in lights.Where(l => l.type == LightType.Directional))
                Logger.LogInfo(FormattableString.Invariant($"  area sun '{GameControl.PathOf(l.transform)}' col {l.color} I {l.intensity:F2} fwd {l.transform.forward:F2} mask 0x{l.cullingMask:X8} shadows {l.shadows}"));
            // Directional lights are listed separately above, so ranking and total cover only the
            // other types.
            var fx = lights.Where(l => l.type != LightType.Directional).OrderByDescending(lightWeight).Take(10).ToList();
            var fxTotal = lights.Where(l => l.type != LightType.Directional).Sum(lightWeight);
            Logger.LogInfo($"  area lights: {lights.Count} on, reach-weighted top 10 of total {fxTotal:F2}:");
            // Each share is the light's weight over the total, with the total floored at 0.0001 so
            // an all-zero set does not divide by zero.
            foreach (var l in fx)
                Logger.LogInfo(FormattableString.Invariant($"    {lightWeight(l) / Mathf.Max(fxTotal, 0.0001f):P0} '{GameControl.PathOf(l.transform)}' {l.type} col {l.color} I {l.intensity:F2} range {l.range:F0} dist {(l.transform.position - cam).magnitude:F1} mask 0x{l.cullingMask:X8}"));

            var camFwd = GameControl.Cam != null ? GameControl.Cam.transform.forward : Vector3.forward;
            var nearUnlit = new HashSet<Material>();
            foreach (var r in FindObjectsOfType<Renderer>())
            {
                // The cap of 30 materials is checked per renderer, so the last renderer may add
                // several past it.
                if (nearUnlit.Count >= 30) break;
                // Renderers whose name ends in "[UltraRT]" are skipped.
                if (r == null || !r.enabled || r.name.EndsWith("[UltraRT]")) continue;
                var off = r.bounds.center - cam;
                // Keeps renderers whose bounds centre lies within 80 units and whose direction
                // from the camera is within about 53 degrees of its forward.
                if (off.magnitude > 80f || Vector3.Dot(off.normalized, camFwd) < 0.6f) continue;
                foreach (var mat in r.sharedMaterials)
                {
                    if (mat == null || mat.shader == null) continue;
                    // A case-insensitive substring match on the renderer's own name or its
                    // parent's name.
                    bool handle = r.name.IndexOf("andle", StringComparison.OrdinalIgnoreCase) >= 0 ||
                                  r.transform.parent != null && r.transform.parent.name.IndexOf("andle", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Flags ULTRAKILL/Master materials that either lack vertex lighting or have
                    // emission on.
                    bool lava = mat.shader.name == "ULTRAKILL/Master" && (!mat.IsKeywordEnabled("VERTEX_LIGHTING") || mat.IsKeywordEnabled("EMISSIVE"));
                    if ((handle || lava) && nearUnlit.Add(mat))
                    {
                        float F(string n) => mat.HasProperty(n) ? mat.GetFloat(n) : float.NaN;
                        Logger.LogInfo(
                            FormattableString.Invariant($"  area unlit '{GameControl.PathOf(r.transform)}' L{r.gameObject.layer} d {off.magnitude:F0} mat '{mat.name}' q{mat.renderQueue} col {(mat.HasProperty("_Color") ? mat.GetColor("_Color") : Color.clear)} ") +
                            FormattableString.Invariant($"fog {F("_Fog")} customDists {F("_UseCustomFogDists")} emFog {F("_EmissiveFogStart"):F0}-{F("_EmissiveFogEnd"):F0} emI {F("_EmissiveIntensity"):F2} emCol {(mat.HasProperty("_EmissiveColor") ? mat.GetColor("_EmissiveColor") : Color.clear)} ") +
                            FormattableString.Invariant($"shader {mat.shader.name} kw [{string.Join(" ", mat.shaderKeywords)}]"));
                    }
                }
            }
        }

        /// <summary>
        /// Adds hierarchies from Patches.PendingSpawns starting at _spawnCursor until the
        /// millisecond budget, converted to Perf ticks, runs out; null and already-seen objects are
        /// skipped.
        /// </summary>
        private void RegisterSpawns()
        {
            long start = Perf.Now;
            long budget = (long)(SpawnBudgetMs / Perf.TickMs);
            var pending = Patches.PendingSpawns;
            // The budget is tested before each item, so a zero budget adds nothing and the cursor
            // stays put for the next call.
            while (_spawnCursor < pending.Count && Perf.Now - start < budget)
            {
                var go = pending[_spawnCursor++];
                if (go != null && _spawnSeen.Add(go)) _proxies.AddHierarchy(go);
            }
            // Only once the whole list is consumed are list, cursor and seen set reset, so an
            // object queued again after the reset is added again.
            if (_spawnCursor >= pending.Count)
            {
                pending.Clear();
                _spawnCursor = 0;
                _spawnSeen.Clear();
            }
            // Time spent is charged to the Hierarchies section.
            Perf.Add(Perf.Sec.Hierarchies, start);
        }

        /// <summary>
        /// visW and visH keep the visible size; w and h grow by the guard bands, and guardScale is
        /// the padded-to-visible ratio per axis.
        /// </summary>
        private void TraceDims(bool pt, float scale, int grid, RenderTexture depthBuf,
            out int w, out int h, out int gxPx, out int gyPx, out Vector2 guardScale, out int visW, out int visH)
        {
            w = visW = Mathf.Max(1, Mathf.RoundToInt(_camera.pixelWidth * scale));
            h = visH = Mathf.Max(1, Mathf.RoundToInt(_camera.pixelHeight * scale));
            // Guard bands apply only to a pt trace with the guard active, each side taking up to a
            // quarter of the visible size, e.g. 960 wide at guard 0.1 gives 96 pixels per side, w
            // = 1152 and guardScale.x = 1.2.
            gxPx = pt && _guardActive ? Mathf.RoundToInt(w * Mathf.Clamp(_guardX, 0f, 0.25f)) : 0;
            gyPx = pt && _guardActive ? Mathf.RoundToInt(h * Mathf.Clamp(_guardY, 0f, 0.25f)) : 0;
            guardScale = new Vector2((w + 2 * gxPx) / (float)w, (h + 2 * gyPx) / (float)h);
            w += 2 * gxPx;
            h += 2 * gyPx;
            // With a grid above 2 and a depth buffer, ExactGridTrace receives the depth buffer's
            // size and may change w, h and guardScale by reference.
            if (grid > 2 && depthBuf != null)
                ExactGridTrace(grid, depthBuf.width, depthBuf.height, gxPx, gyPx, ref w, ref h, ref guardScale);
        }
    }
}
