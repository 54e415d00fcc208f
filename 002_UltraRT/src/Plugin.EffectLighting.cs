/*
 * Connects the plugin's effect lights, combat lights, effect geometry, enemy glow lights, enemy
 * outlines, the enemy survey and the relight exposure settings to its per-frame work. The first
 * UpdateEffects call parses the command-line switches and builds the CombatLights, EffectLights
 * and EffectGeometry helpers, linking them through a spawn callback, a shared texture-averaging
 * function and a glow sink. During light gathering, AppendEffectLights and AppendEnemyGlowLights
 * write into the shared light arrays (four Vector4s per light in _lightData, plus _lightMasks,
 * _packedLights and _lightIds) and advance _lightCount up to MaxLights. Enemy glow parts are
 * summarised once per mesh/material pair and cached until the proxy scene or the emitter key
 * changes. The exposure switches and the exposure compute shader feed the tone map and
 * AutoExposure, which Ctrl+F4 toggles.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Command-line switches for the effect and combat lights, read once.
        private void ParseEffectArgs()
        {
            // The flag is set before anything else, so UpdateEffects calls this only once, even if
            // a later step throws.
            _effectArgsParsed = true;
            string[] args = Environment.GetCommandLineArgs();
            int i = 0;
            // Next advances the shared index i, so a switch's value is consumed and the loop does
            // not treat it as a switch; past the end of args it returns null.
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // Parses the next argument with the invariant culture, so "1.5" reads the same in
            // every locale; a missing or unparsable value returns the default, e.g.
            // "-ultrart-effect-scale x" leaves intensityScale unchanged.
            float F(float def) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : def;
            for (; i < args.Length; i++)
            {
                // Switches match case-insensitively; unknown arguments fall through and are
                // ignored.
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-effectsurvey":
                        _effectSurveyEnabled = true;
                        break;
                    case "-ultrart-noeffectlights":
                        _effectLightsEnabled = false;
                        break;
                    case "-ultrart-noeffectgeometry":
                        _fxgSettings.enabled = false;
                        break;
                    case "-ultrart-portal-effects":
                    {
                        string value = (Next() ?? "").ToLowerInvariant();
                        // Any value other than off, 0 or false turns portal effects on, including
                        // a missing value, which becomes the empty string.
                        _fxgSettings.portalEffects = value != "off" && value != "0" && value != "false";
                        break;
                    }
                    case "-ultrart-nospawnedlights":
                        _effectSettings.spawnedLights = false;
                        break;
                    case "-ultrart-novirtuallights":
                        _effectSettings.virtualLights = false;
                        break;
                    case "-ultrart-noflicker":
                        _effectSettings.flicker = false;
                        break;
                    case "-ultrart-effect-scale":
                        _effectSettings.intensityScale = F(_effectSettings.intensityScale);
                        break;
                    case "-ultrart-effect-max":
                        // The cast truncates toward zero, so 12.9 gives 12; no lower bound is
                        // applied to this count.
                        _effectSettings.maxVirtual = (int)F(_effectSettings.maxVirtual);
                        break;
                    case "-ultrart-beam-lights":
                        // Negative values clamp to 0, which disables the feature, because
                        // UpdateEffects and AppendEffectLights test these strengths with > 0.
                        _effectSettings.beamLights = Mathf.Max(0f, F(_effectSettings.beamLights));
                        break;
                    case "-ultrart-parry-light":
                        _effectSettings.parryLight = Mathf.Max(0f, F(_effectSettings.parryLight));
                        break;
                    case "-ultrart-lightning-flash":
                        _effectSettings.lightningFlash = Mathf.Max(0f, F(_effectSettings.lightningFlash));
                        break;
                }
            }
            // This runs after the loop, so -ultrart-noeffectlights wins over every other effect
            // and combat switch, whatever their order on the command line.
            if (!_effectLightsEnabled)
            {
                _effectSettings.spawnedLights = false;
                _effectSettings.virtualLights = false;
                _effectSettings.flicker = false;
                _effectSettings.beamLights = 0f;
                _effectSettings.parryLight = 0f;
                _effectSettings.lightningFlash = 0f;
            }
            Logger.LogInfo("Effect lights: spawned " + (_effectSettings.spawnedLights ? "on" : "off")
                + ", virtual " + (_effectSettings.virtualLights ? "on" : "off")
                + ", flicker " + (_effectSettings.flicker ? "on" : "off") + " "
                + string.Format("(max {0}, scale {1}){2}; ", _effectSettings.maxVirtual, _effectSettings.intensityScale, _effectSurveyEnabled ? ", survey on" : "")
                + string.Format("combat: beams {0:F2}, parry {1:F2}, lightning {2:F2} ", _effectSettings.beamLights, _effectSettings.parryLight, _effectSettings.lightningFlash)
                + "(hooks: " + (CombatHooks.Hooked.Length > 0 ? CombatHooks.Hooked : "none")
                + (CombatHooks.Errors.Length > 0 ? "; errors:" + CombatHooks.Errors : "") + ")");
        }

        private void UpdateEffects()
        {
            // The switches are parsed lazily here, on the first frame that reaches effects.
            if (!_effectArgsParsed) ParseEffectArgs();
            // A null _effectLights marks the first pass; the helpers are created together once and
            // wired to each other.
            if (_effectLights == null)
            {
                _combatLights = new CombatLights(Logger, _effectSettings);
                _effectLights = new EffectLights(Logger) { Settings = _effectSettings, Spawned = OnEffectSpawned };
                // Combat lights reuse the texture averaging of EffectLights, and glow found by
                // EffectLights is handed to EffectGeometry.Track, so the geometry is created
                // before GlowSink is assigned.
                _combatLights.TexAverage = _effectLights.TexAverage;
                _effectGeometry = new EffectGeometry(Logger) { Settings = _fxgSettings };
                _effectGeometry.SetShader(_effectProxyShader);
                _effectLights.GlowSink = _effectGeometry.Track;
                // Light sampling is given the same _lightIds array that the Append methods fill,
                // so it sees the ids of the lights written this frame.
                if (_lightSampling != null) _lightSampling.VirtualIds = _lightIds;
            }
            if (_effectSurveyEnabled && _effectSurvey == null) _effectSurvey = new EffectSurvey(Logger);
            // The combat hook flags mirror the current settings on every frame.
            CombatHooks.Parry = _effectSettings.parryLight > 0f;
            CombatHooks.Lightning = _effectSettings.lightningFlash > 0f;
            // Spawn tracking stays on while any consumer needs spawns: effect lights, the survey,
            // beam lights, or VFX shockwaves and debris glow.
            EffectSpawns.Enabled = _effectSettings.spawnedLights || _effectSettings.virtualLights || _effectSettings.flicker
                || _effectSurvey != null || _effectSettings.beamLights > 0f
                || (_vfx != null && _vfxSettings.enabled && (_vfxSettings.shockwaves || _vfxSettings.debrisGlow));
            // When neither the view path nor the paired cinematic path runs UpdateEffectGeometry,
            // active proxies are still updated here, with no acceleration structure and no camera.
            if (!_viewEnabled && !_cinePairedLive && _effectGeometry != null && _effectGeometry.Active > 0)
                _effectGeometry.Update(null, null);
            // Spawns are also processed again in AppendEffectLights, so effects that spawn between
            // the two calls are picked up before lights are written.
            _effectLights.ProcessSpawns(_effectSurvey);
            try
            {
                // Combat light errors are logged rather than thrown, so the survey below and the
                // rest of the frame still run.
                _combatLights.Update();
            }
            catch (Exception e)
            {
                Logger.LogWarning("Combat lights: " + e.Message);
            }
            if (_effectSurvey != null)
            {
                try
                {
                    _effectSurvey.Update(_camera);
                }
                catch (Exception e)
                {
                    Logger.LogWarning("effect survey: " + e.Message);
                }
            }
        }

        private void LoadEffectShaders(Shader[] shaders)
        {
            // The shader is chosen by its exact name. If it is absent, geometry gets a null shader
            // and the warning is logged.
            _effectProxyShader = shaders.FirstOrDefault(s => s.name == "UltraRT/EffectProxy");
            if (_effectProxyShader == null)
                Logger.LogWarning("UltraRT/EffectProxy missing from the bundle: effects are not traced");
            // Geometry may not exist yet; in that case UpdateEffects passes the stored shader when
            // it creates the geometry.
            _effectGeometry?.SetShader(_effectProxyShader);
        }

        private void UpdateEffectGeometry(bool pt)
        {
            if (_effectGeometry == null) return;
            long t = Perf.Now;
            // The acceleration structure is passed only in path-traced mode; otherwise geometry is
            // updated with null.
            _effectGeometry.Update(pt ? _proxies.Rtas : null, _camera);
            // The elapsed time is counted under the Emissive performance section.
            Perf.Add(Perf.Sec.Emissive, t);
        }

        private void OnEffectSpawned(GameObject go)
        {
            // Each spawned object is offered in turn to the VFX handler, the water impulse handler
            // and, once created, the combat lights.
            VfxOnSpawn(go);
            WaterImpulseOnSpawn(go);
            _combatLights?.OnSpawn(go);
        }

        private void AppendEffectLights()
        {
            // Nothing is appended before UpdateEffects has built the helpers, or when there is no
            // camera.
            if (_effectLights == null || _camera == null) return;
            bool effects = _effectSettings.spawnedLights || _effectSettings.virtualLights || _effectSettings.flicker;
            bool combat = _effectSettings.beamLights > 0f || _effectSettings.parryLight > 0f || _effectSettings.lightningFlash > 0f;
            // The method returns early when every effect and combat light option is off.
            if (!effects && !combat) return;
            long t = Perf.Now;
            _effectLights.ProcessSpawns(_effectSurvey);
            GlMark(10, ref t);
            if (effects)
                _lightCount = _effectLights.Append(_proxies, _activeLights, _activeLightsVersion, _lightData, _lightMasks, _packedLights, _lightIds, _lightCount, MaxLights, _camera.transform.position);
            GlMark(11, ref t);
            if (combat && _combatLights != null)
                _lightCount = _combatLights.Append(_lightData, _lightMasks, _packedLights, _lightIds, _lightMedium, _lightCount, MaxLights, CombatLightReserve, _camera.transform.position);
        }

        private bool CombatFlashHoldsExposure()
        {
            // True only while combat lights exist and report HoldExposure.
            return _combatLights != null && _combatLights.HoldExposure;
        }

        /// <summary>
        /// Written by AppendEnemyGlowLights and reset at the start of each of its calls, so it
        /// counts only the current frame's glow lights.
        /// </summary>
        internal int EnemyGlowLights { get; private set; }

        private static bool GlowMaterial(Material m)
        {
            // A material counts as glowing only if it has both emissive properties and a positive
            // intensity; null gives false.
            return m != null && m.HasProperty("_EmissiveIntensity") && m.HasProperty("_EmissiveColor") && m.GetFloat("_EmissiveIntensity") > 0f;
        }

        // Emissive submeshes of enemies, summarised once per mesh/material and tied to the nearest bone.
        private void SyncEnemyGlowParts()
        {
            if (_proxies == null || _emissive == null) return;
            // The cache restarts when the proxy scene object changes, when the emitter key
            // changes, or when the dynamic proxy count falls below the cursor, meaning proxies
            // were removed.
            if (!ReferenceEquals(_glowScene, _proxies) || _glowKey != _emitterKey || _proxies.DynamicProxyCount < _glowCursor)
            {
                _glowScene = _proxies;
                _glowKey = _emitterKey;
                _glowParts.Clear();
                _glowInfo.Clear();
                _glowCursor = 0;
            }
            // Work is incremental: only dynamic proxies added since the last call are scanned, and
            // CollectSkinnedSubmeshes returns the new cursor.
            if (_proxies.DynamicProxyCount == _glowCursor) return;
            _glowSubs.Clear();
            _glowSources.Clear();
            _glowCursor = _proxies.CollectSkinnedSubmeshes(GlowMaterial, _glowCursor, _glowSubs, _glowSources);
            for (int n = 0; n < _glowSubs.Count; n++)
            {
                SceneProxies.TracedSubmesh sub = _glowSubs[n];
                SkinnedMeshRenderer source = _glowSources[n];
                if (source == null) continue;
                EnemyIdentifier enemy = source.GetComponentInParent<EnemyIdentifier>(true);
                // Only submeshes whose renderer sits under an EnemyIdentifier become glow parts.
                if (enemy == null) continue;
                // Summaries are keyed by mesh and material, so a pair shared by many enemies of
                // one type is summarised once.
                var key = new KeyValuePair<Mesh, Material>(sub.Mesh, sub.Material);
                if (!_glowInfo.TryGetValue(key, out GlowInfo info))
                {
                    info = new GlowInfo();
                    try
                    {
                        // Summarise supplies the emitting centre, normal, spread radius and power
                        // in mesh space; the other two outputs are discarded.
                        if (_emissive.Summarise(sub, out Vector3 centre, out Vector3 normal, out float radius, out float _, out Vector3 power, out bool _))
                        {
                            info.Ok = true;
                            info.Centre = centre;
                            info.Normal = normal;
                            info.Radius = radius;
                            info.Power = power;
                            Matrix4x4[] bindposes = sub.Mesh.bindposes;
                            float best = float.MaxValue;
                            info.BoneIndex = -1;
                            // Each inverse bindpose maps a bone's origin into mesh space, and the
                            // bone nearest the emissive centre is kept. With no bindposes,
                            // BoneIndex stays -1.
                            for (int b = 0; b < bindposes.Length; b++)
                            {
                                float d = (bindposes[b].inverse.MultiplyPoint3x4(Vector3.zero) - centre).sqrMagnitude;
                                if (d < best)
                                {
                                    best = d;
                                    info.BoneIndex = b;
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // A failed summary is still cached below with Ok false, so the same pair
                        // is not retried.
                        Logger.LogWarning("Enemy glow: '" + sub.Mesh.name + "' / '" + sub.Material.name + "' failed: " + e.Message);
                    }
                    _glowInfo[key] = info;
                    // Only the first 40 new pairs are logged, to bound log output.
                    if (_glowLogged++ < 40)
                    {
                        Logger.LogInfo(info.Ok
                            ? string.Format("Enemy glow: {0} '{1}' / '{2}': output ({3:G3}, {4:G3}, {5:G3}), spread {6:F2} m, bone {7}",
                                enemy.enemyType, sub.Mesh.name, sub.Material.name, info.Power.x, info.Power.y, info.Power.z, info.Radius, info.BoneIndex)
                            : string.Format("Enemy glow: {0} '{1}' / '{2}': nothing emits", enemy.enemyType, sub.Mesh.name, sub.Material.name));
                    }
                }
                // Pairs that emit nothing stay in the cache and are skipped on every later visit.
                if (!info.Ok) continue;
                Transform[] bones = source.bones;
                Matrix4x4[] binds = sub.Mesh.bindposes;
                // The bone index comes from the mesh's bindposes, so it is checked against this
                // renderer's bone array before use.
                Transform bone = info.BoneIndex >= 0 && info.BoneIndex < bones.Length ? bones[info.BoneIndex] : null;
                // The Id is built from the renderer's instance id and the submesh index, so the
                // same part gives the same light id from frame to frame.
                var part = new GlowPart
                {
                    Source = source,
                    Visible = sub.Visible,
                    Radius = info.Radius,
                    Power = info.Power,
                    Id = source.GetInstanceID() * 31 + sub.SubMesh + 4540236,
                    Name = enemy.enemyType.ToString() + "/" + sub.Material.name
                };
                // The bindpose maps mesh space into bone space, so Local and LocalNormal follow
                // the bone as the enemy animates.
                if (bone != null && info.BoneIndex < binds.Length)
                {
                    part.Bone = bone;
                    part.Local = binds[info.BoneIndex].MultiplyPoint3x4(info.Centre);
                    part.LocalNormal = binds[info.BoneIndex].MultiplyVector(info.Normal);
                }
                else
                {
                    // Without a usable bone, the part is attached to the root bone or the renderer
                    // itself, converted through world space at the current pose.
                    part.Bone = source.rootBone != null ? source.rootBone : source.transform;
                    part.Local = part.Bone.InverseTransformPoint(source.transform.TransformPoint(info.Centre));
                    part.LocalNormal = part.Bone.InverseTransformDirection(source.transform.TransformDirection(info.Normal));
                }
                // With skipLit, an enemy that carries an enabled, self-active Light whose path
                // does not contain SpawnEffect is marked Lit. This is evaluated only when the part
                // is created, so later changes to the setting do not update parts that already
                // exist.
                if (_enemyGlowSettings.skipLit)
                {
                    foreach (Light light in enemy.GetComponentsInChildren<Light>(true))
                    {
                        if (light != null && light.enabled && light.gameObject.activeSelf
                            && PathBelow(light.transform, enemy.transform).IndexOf("SpawnEffect", StringComparison.OrdinalIgnoreCase) < 0)
                        {
                            part.Lit = true;
                            break;
                        }
                    }
                }
                _glowParts.Add(part);
            }
        }

        // The nearest visible enemy glow parts become small area lights.
        private void AppendEnemyGlowLights()
        {
            // The counter is reset before the early returns, so a disabled frame reports 0.
            EnemyGlowLights = 0;
            EnemyGlowSettings settings = _enemyGlowSettings;
            if (!settings.enabled || _camera == null || _proxies == null) return;
            SyncEnemyGlowParts();
            if (_glowParts.Count == 0) return;
            Vector3 eye = _camera.transform.position;
            _glowNear.Clear();
            float maxSqr = settings.maxDistance * settings.maxDistance;
            // The loop walks backward so that RemoveAt does not skip the next part; parts whose
            // renderer or bone was destroyed are removed.
            for (int n = _glowParts.Count - 1; n >= 0; n--)
            {
                GlowPart part = _glowParts[n];
                if (part.Source == null || part.Bone == null)
                {
                    _glowParts.RemoveAt(n);
                    continue;
                }
                if (part.Lit && settings.skipLit) continue;
                bool visible;
                try
                {
                    // A Visible callback that throws is treated as not visible.
                    visible = part.Visible();
                }
                catch
                {
                    visible = false;
                }
                if (!visible || !part.Source.enabled || !part.Source.gameObject.activeInHierarchy) continue;
                float dist = PortalView.SqrDistance(part.Bone.position, eye);
                // Parts farther than maxDistance, compared as squared distances, are dropped.
                if (!(dist > maxSqr)) _glowNear.Add(new KeyValuePair<float, GlowPart>(dist, part));
            }
            // Sorting happens only when there are more candidates than the cap. For example, with
            // max 8 and 12 candidates, the 8 nearest are kept; below the cap, candidates stay in
            // backward list order.
            if (_glowNear.Count > settings.max)
            {
                _glowNear.Sort((a, b) => a.Key.CompareTo(b.Key));
                _glowNear.RemoveRange(settings.max, _glowNear.Count - settings.max);
            }
            // The range is at least 1, which also keeps the gain division below away from zero.
            float range = Mathf.Max(1f, settings.range);
            foreach (KeyValuePair<float, GlowPart> near in _glowNear)
            {
                // When the light arrays are full, the remaining parts are skipped.
                if (_lightCount >= MaxLights) return;
                GlowPart part = near.Value;
                Matrix4x4 m = part.Bone.localToWorldMatrix;
                // The cube root of the determinant gives the bone's average scale: a uniform scale
                // of 2 gives a determinant of 8 and a scale of 2.
                float scale = Mathf.Pow(Mathf.Abs(m.determinant), 0.33333334f);
                float radius = Mathf.Clamp(part.Radius * scale, settings.minRadius, settings.maxRadius);
                Vector3 normal = m.MultiplyVector(part.LocalNormal);
                // A degenerate normal becomes zero, and the light then sits at the part's centre
                // rather than being offset.
                normal = normal.sqrMagnitude > 1e-10f ? normal.normalized : Vector3.zero;
                // The light is pushed out along the normal by its radius plus 0.05, placing it
                // just off the emitting surface.
                Vector3 pos = m.MultiplyPoint3x4(part.Local) + normal * (radius + 0.05f);
                // Gain grows with the square of scale and falls with the square of range; for
                // example, doubling the bone scale gives four times the gain.
                float gain = settings.gain * scale * scale / (0.0025172012f * range * range);
                // Each channel is clamped at zero and raised to about 1/2.2, which compresses
                // large powers.
                Vector3 color = new Vector3(
                    Mathf.Pow(Mathf.Max(part.Power.x * gain, 0f), 0.45454544f),
                    Mathf.Pow(Mathf.Max(part.Power.y * gain, 0f), 0.45454544f),
                    Mathf.Pow(Mathf.Max(part.Power.z * gain, 0f), 0.45454544f));
                float peak = Mathf.Max(color.x, Mathf.Max(color.y, color.z));
                // Lights whose brightest channel is at or below 0.001 are skipped and use no slot.
                if (peak > 0.001f)
                {
                    // All channels are scaled together, which keeps the hue; for example, a peak
                    // of 3 with maxGamma 1.5 halves every channel.
                    if (peak > settings.maxGamma) color *= settings.maxGamma / peak;
                    // Each light takes four Vector4 entries: position and range, colour, then two
                    // packed shape vectors.
                    int v = _lightCount * 4;
                    _lightData[v] = new Vector4(pos.x, pos.y, pos.z, range);
                    _lightData[v + 1] = new Vector4(color.x, color.y, color.z, 0f);
                    // The shape is packed as an area light whose width and height both equal the
                    // clamped radius.
                    LightOverrides.PackArea(1, Vector3.down, Vector3.right, radius, radius, 0f, 1f, out Vector4 shape0, out Vector4 shape1);
                    _lightData[v + 2] = shape0;
                    _lightData[v + 3] = shape1;
                    // The light has all mask bits set, no packed light source, and the part's
                    // stable id.
                    _lightMasks[_lightCount] = uint.MaxValue;
                    _packedLights[_lightCount] = null;
                    _lightIds[_lightCount] = part.Id;
                    _lightCount++;
                    EnemyGlowLights++;
                }
            }
        }

        private void UpdateEnemyOutlines()
        {
            // When outlines are wanted and were never removed, there is nothing to do.
            if (_enemyOutlines && !_outlinesRemoved) return;
            PostProcessV2_Handler handler = MonoSingleton<PostProcessV2_Handler>.Instance;
            if (handler == null || handler.mainCam == null) return;
            if (!_enemyOutlines)
            {
                // While outlines are off, the game's outline buffer is removed from the camera
                // every frame; the message is logged only the first time.
                if (PpOutlineCb?.GetValue(handler) is CommandBuffer cb)
                {
                    handler.mainCam.RemoveCommandBuffer(CameraEvent.AfterEverything, cb);
                    if (!_outlinesRemoved)
                        Logger.LogInfo("Enemy outlines: off (the game's outline buffer is off the camera)");
                    _outlinesRemoved = true;
                }
                return;
            }
            // The flag is cleared before SetupOutlines, so a failing call is attempted once and
            // not repeated every frame.
            _outlinesRemoved = false;
            try
            {
                handler.SetupOutlines(false);
                Logger.LogInfo("Enemy outlines: on again (the game's SetupOutlines)");
            }
            catch (Exception e)
            {
                Logger.LogWarning("Enemy outlines: SetupOutlines: " + e.Message);
            }
        }

        // Writes the renderers, materials and lights of one enemy of each type in the scene.
        private void WriteEnemySurvey(string outDir)
        {
            // The survey runs only when it is enabled and an output directory is given.
            if (!_enemySurvey || string.IsNullOrEmpty(outDir)) return;
            try
            {
                CultureInfo ci = CultureInfo.InvariantCulture;
                // Ordinal sorting gives a stable order of enemy types in the file.
                var byType = new SortedDictionary<string, List<EnemyIdentifier>>(StringComparer.Ordinal);
                // Inactive enemies are included.
                foreach (EnemyIdentifier enemy in UnityEngine.Object.FindObjectsByType<EnemyIdentifier>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    string type = enemy.enemyType.ToString();
                    if (!byType.TryGetValue(type, out List<EnemyIdentifier> list))
                        byType[type] = list = new List<EnemyIdentifier>();
                    list.Add(enemy);
                }
                var sb = new StringBuilder();
                foreach (KeyValuePair<string, List<EnemyIdentifier>> entry in byType)
                {
                    // Only the first enemy of each type is described; the xN field gives how many
                    // the scene holds.
                    EnemyIdentifier first = entry.Value[0];
                    sb.Append(string.Format("== {0} x{1} (first: '{2}')\n", entry.Key, entry.Value.Count, first.name));
                    foreach (Renderer r in first.GetComponentsInChildren<Renderer>(true))
                    {
                        // Only skinned and plain mesh renderers are listed.
                        if (!(r is SkinnedMeshRenderer) && !(r is MeshRenderer)) continue;
                        var skinned = r as SkinnedMeshRenderer;
                        Mesh mesh = skinned != null ? skinned.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
                        sb.Append(string.Format("  {0} '{1}' L{2} mesh {3}", r.GetType().Name, r.name, r.gameObject.layer,
                                mesh != null ? string.Format("'{0}' {1}v readable={2}", mesh.name, mesh.vertexCount, mesh.isReadable) : "-")
                            + (skinned != null ? string.Format(" bones {0}", skinned.bones.Length) : "")
                            + " size " + r.bounds.size.magnitude.ToString("F1", ci) + "\n");
                        foreach (Material mat in r.sharedMaterials)
                        {
                            if (mat == null) continue;
                            string emission = "";
                            if (mat.HasProperty("_EmissiveColor") && mat.HasProperty("_EmissiveIntensity"))
                            {
                                Color ec = mat.GetColor("_EmissiveColor");
                                emission = " emis (" + ec.r.ToString("F2", ci) + "," + ec.g.ToString("F2", ci) + "," + ec.b.ToString("F2", ci) + ") x"
                                    + mat.GetFloat("_EmissiveIntensity").ToString("F2", ci) + " tex "
                                    + (mat.HasProperty("_EmissiveTex") && mat.GetTexture("_EmissiveTex") != null ? mat.GetTexture("_EmissiveTex").name : "-");
                            }
                            string main = mat.HasProperty("_MainTex") && mat.GetTexture("_MainTex") != null ? mat.GetTexture("_MainTex").name : "-";
                            // Keywords starting with _GLITCH or _RAINCEIL are left out of the
                            // keyword list.
                            sb.Append(string.Format("    mat '{0}' {1} q{2} main {3}{4} kw [{5}]\n", mat.name, mat.shader?.name, mat.renderQueue, main, emission,
                                string.Join(" ", mat.shaderKeywords.Where(k => !k.StartsWith("_GLITCH") && !k.StartsWith("_RAINCEIL")))));
                        }
                    }
                    foreach (Light light in first.GetComponentsInChildren<Light>(true))
                    {
                        Color lc = light.color;
                        sb.Append(string.Format("  light '{0}' {1} ({2},{3},{4}) x{5} range {6}", PathBelow(light.transform, first.transform), light.type,
                                lc.r.ToString("F2", ci), lc.g.ToString("F2", ci), lc.b.ToString("F2", ci), light.intensity.ToString("F2", ci), light.range.ToString("F1", ci))
                            + string.Format(" enabled={0} active={1}\n", light.enabled, light.gameObject.activeSelf));
                    }
                }
                // There is one file per scene name, and WriteAllText overwrites it on each run.
                string path = Path.Combine(outDir, "enemies_" + SafeCurrentScene() + ".txt");
                File.WriteAllText(path, sb.ToString());
                Logger.LogInfo(string.Format("Enemy survey: {0} enemy types of '{1}' -> {2}", byType.Count, SafeCurrentScene(), path));
            }
            catch (Exception e)
            {
                // Any failure, including a file write error, is logged, and the game continues.
                Logger.LogWarning("Enemy survey failed: " + e.Message);
            }
        }

        private static string PathBelow(Transform t, Transform root)
        {
            var names = new List<string>();
            // Names are collected from t upward, stopping before root, then reversed. For example,
            // enemy/Body/Light gives "Body/Light"; t equal to root gives an empty string, and a
            // root that is not an ancestor gives the path up to the scene root.
            for (Transform cur = t; cur != null && cur != root; cur = cur.parent) names.Add(cur.name);
            names.Reverse();
            return string.Join("/", names);
        }

        private void ParseExposureArgs()
        {
            // The config value is the default; _aeSettings.ParseArgs can then override it from the
            // command line.
            _aeSettings.enabled = Config.Bind("Relight", "AutoExposure", true,
                "Relight mode: adapt exposure to the scene so sunlit outdoor areas don't clip (docs/relight.md). Overridden by -ultrart-relight-autoexposure on|off; Ctrl+F4 toggles in game.").Value;
            _aeSettings.ParseArgs();
            string[] args = Environment.GetCommandLineArgs();
            int i = 0;
            string Next() => i + 1 < args.Length ? args[++i] : null;
            bool TryF(string s, out float v) => float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out v);
            for (; i < args.Length; i++)
            {
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-relight-tonemap":
                    {
                        string[] parts = (Next() ?? "").ToLowerInvariant().Split(',');
                        // "max" selects curve code 1 and "lum" selects 0; anything else, including
                        // a missing value, selects 2, the film curve. An optional second field
                        // sets the saturation, clamped to 0.05..0.98.
                        _tonemapCurve = parts[0] == "max" ? 1f : parts[0] == "lum" ? 0f : 2f;
                        if (parts.Length > 1 && TryF(parts[1], out float sat)) _tonemapSat = Mathf.Clamp(sat, 0.05f, 0.98f);
                        break;
                    }
                    case "-ultrart-relight-hue":
                        if (TryF(Next(), out float hue)) _tonemapHue = Mathf.Clamp01(hue);
                        break;
                    case "-ultrart-relight-knee":
                        if (TryF(Next(), out float knee)) _tonemapKnee = Mathf.Clamp(knee, 0.05f, 0.99f);
                        break;
                    case "-ultrart-relight-toe":
                    {
                        // The toe value is "start[,end]"; each field is applied only if it parses,
                        // and the end is clamped to 0.01..0.7.
                        string[] parts = (Next() ?? "").Split(',');
                        if (TryF(parts[0], out float toe)) _tonemapToe = Mathf.Clamp01(toe);
                        if (parts.Length > 1 && TryF(parts[1], out float toeEnd)) _tonemapToeEnd = Mathf.Clamp(toeEnd, 0.01f, 0.7f);
                        break;
                    }
                }
            }
            InitHdr();
            // The 1.5 and 0.5 thresholds map the curve codes 2, 1 and 0 back to their names for
            // the log.
            string curve = _tonemapCurve > 1.5f
                ? string.Format("film (rolloff from {0}{1})", _tonemapSat, _tonemapHue > 0f ? string.Format(", highlight hue {0}", _tonemapHue) : "")
                : _tonemapCurve > 0.5f ? "max-channel shoulder" : "luminance shoulder";
            Logger.LogInfo(string.Format("Relight: {0}; tone map {1}, knee {2}, white {3}, toe {4} to {5}",
                _aeSettings, curve, _tonemapKnee, _relightWhite, _tonemapToe, _tonemapToeEnd));
        }

        private void LoadExposureShader(AssetBundle bundle, ComputeShader denoise)
        {
            _denoiseShader = denoise;
            // The denoise shader and its Composite kernel are stored before the exposure shader is
            // looked up.
            _denoiseCompositeKernel = denoise.FindKernel("Composite");
            // Any previous AutoExposure is disposed. If the Exposure shader is missing, it stays
            // null and the ?. calls elsewhere skip it.
            _autoExposure?.Dispose();
            _autoExposure = null;
            ComputeShader exposure = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Exposure");
            if (exposure == null)
            {
                Logger.LogWarning("Exposure compute shader missing from bundle: relight auto exposure off");
                return;
            }
            _autoExposure = new AutoExposure(exposure);
        }

        private void ExposureHotkeys()
        {
            // Only F4 pressed while Ctrl is held toggles auto exposure.
            if (!Input.GetKeyDown(KeyCode.F4) || !CtrlHeld()) return;
            _aeSettings.enabled = !_aeSettings.enabled;
            // The exposure state is reset on every toggle.
            _autoExposure?.Reset();
            Logger.LogInfo("Relight auto exposure: " + (_aeSettings.enabled ? "on" : "off"));
            Toast("Auto exposure " + (_aeSettings.enabled ? "on" : "off") + " (Ctrl+F4)");
        }
    }
}
