using System;
using BepInEx;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // ---------------------------------------------------------------- quality presets

        /// <summary>-ultrart-preset ultra | high | performance | competitive | custom, applied over the file values.</summary>
        private void ParsePresetArgs()
        {
            var args = Environment.GetCommandLineArgs();
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (!args[i].Equals("-ultrart-preset", StringComparison.OrdinalIgnoreCase)) continue;
                if (Enum.TryParse(args[i + 1], true, out QualityPreset p) && Enum.IsDefined(typeof(QualityPreset), p))
                {
                    _cliPreset = p;
                    _cliPresetSet = true;
                }
                else Logger.LogWarning($"-ultrart-preset '{args[i + 1]}': expected ultra | high | performance | competitive | custom");
            }
            if (!_cliPresetSet) return;
            // Custom keeps every individual setting as the file and the other flags left it.
            if (_cliPreset != QualityPreset.Custom) ApplyQualityPreset(_cliPreset);
            Logger.LogInfo("Quality preset: " + QualityPresetLabel(_cliPreset) + " (-ultrart-preset)");
        }

        /// <summary>The preset whose values ApplyQualityPreset would set, if they all hold now; otherwise Custom.</summary>
        private QualityPreset DetectQualityPreset()
        {
            var pt = _ptSettings;
            var vol = _volSettings;
            bool Near(float a, float b) => Mathf.Abs(a - b) < 0.01f;
            // Competitive turns volumetrics off and leaves their block and steps alone.
            bool Is(float scale, float ptScale, int bounces, bool singleLobe, bool volOn, int block, int steps, bool extras) =>
                Near(_scale, scale) && Near(pt.scaleRR, ptScale) && Near(pt.scale, ptScale) && pt.paths == 1
                && pt.bounces == bounces && pt.singleLobe == singleLobe && vol.enabled == volOn
                && (!volOn || vol.block == block && vol.steps == steps) && _vmEnabled
                && _particleSettings.enabled == extras && _fxgSettings.enabled == extras;
            if (Is(0.67f, 0.5f, 3, false, true, 4, 8, true)) return QualityPreset.Ultra;
            if (Is(0.5f, 0.3333f, 2, false, true, 4, 8, true)) return QualityPreset.High;
            if (Is(0.5f, 0.3333f, 1, true, true, 6, 4, true)) return QualityPreset.Performance;
            if (Is(0.5f, 0.3333f, 1, true, false, 0, 0, false)) return QualityPreset.Competitive;
            return QualityPreset.Custom;
        }

        // ---------------------------------------------------------------- portals

        /// <summary>
        /// When the camera went through a portal since the previous traced frame, every temporal
        /// history is moved by the portal's travel so it keeps reprojecting (nowToOld = travel⁻¹).
        /// Runs before the command buffer is cleared and records nothing.
        /// </summary>
        private void PortalCrossingRemap()
        {
            Vector3 cam = _camera.transform.position;
            int frame = Time.frameCount;
            SceneProxies.PortalJumpDiag = _portalJumpDiag;
            if (_portals && _portalPrevFrame == frame - 1
                && _proxies.PortalCrossing(_portalPrevCam, cam, out Matrix4x4 travel, out string name))
            {
                Matrix4x4 nowToOld = travel.inverse;
                _denoiser?.RemapHistory(nowToOld);
                _reflFilter?.RemapHistory(nowToOld);
                _upsampler?.RemapHistory(nowToOld);
                _remodUpX?.RemapHistory(nowToOld);
                _remodUpD?.RemapHistory(nowToOld);
                _rr?.RemapHistory(nowToOld);
                _volumetrics?.RemapHistory(nowToOld, travel);
                _particleLight?.RemapHistory(nowToOld, travel);
                _fbViewProj *= nowToOld;
                if (_portalCrossLogs++ < 20)
                    Logger.LogInfo($"Portal crossing through {name} at frame {frame} ({(cam - _portalPrevCam).magnitude:F1} m jump): histories moved with it");
            }
            _portalPrevCam = cam;
            _portalPrevFrame = frame;
        }

        /// <summary>
        /// Viewpoints through the portals (up to 16 within 120 m, _portalHops deep) for light and
        /// emitter importance; the first four also go to the radiance cache as view matrices.
        /// </summary>
        private void PortalViews()
        {
            var t = _camera.transform;
            if (_portals && _proxies.PortalSideCount > 0)
                _proxies.PortalViewpoints(t.position, _portalViews, 120f, 16, _portalHops, t.forward, _portalViewFwd, t.up, _portalViewUp);
            else
            {
                _portalViews.Clear();
                _portalViewFwd.Clear();
                _portalViewUp.Clear();
            }
            int n = Mathf.Min(_portalViews.Count, _portalViewRows.Length / 4);
            for (int v = 0; v < n; v++)
            {
                Vector3 f = _portalViewFwd[v].sqrMagnitude > 1e-8f ? _portalViewFwd[v] : Vector3.forward;
                Vector3 up = _portalViewUp[v].sqrMagnitude > 1e-8f ? _portalViewUp[v] : Vector3.up;
                Matrix4x4 worldToView = Matrix4x4.TRS(_portalViews[v], Quaternion.LookRotation(f, up), Vector3.one).inverse;
                for (int r = 0; r < 4; r++) _portalViewRows[v * 4 + r] = worldToView.GetRow(r);
            }
            Shader.SetGlobalVectorArray(CacheViewsId, _portalViewRows);
            Shader.SetGlobalInt(CacheViewCountId, n);
            if (_portals && _portalLights) _proxies.BeginPortalImages(t.position, _portalViews);
        }

        /// <summary>A light whose own slot is not packed (its power was handed to its surfaces) but whose image through a portal still shines.</summary>
        private sealed class PortalSource
        {
            public Vector4 D0, D1, D2, D3;
            public uint Mask;
            public int Id;
            public string Name;
        }

        /// <summary>Portal light images packed this frame (the last lights before the medium-only ones); above 0 the trace runs the image ray generations.</summary>
        private int PortalLightImages { get; set; }

        private const int PortalImageMax = 16;
        private readonly Vector4[] _portalImageExits = new Vector4[PortalImageMax * 3];
        private static readonly int PortalImageExitsId = Shader.PropertyToID("_UltraRTPortalImageExits");
        private static readonly int PortalImageRangeId = Shader.PropertyToID("_UltraRTPortalImageRange");

        /// <summary>
        /// Packed lights (and handed-over lights, as ghosts) seen through a portal become virtual
        /// lights at their image behind the exit. Each image carries its exit window
        /// (_UltraRTPortalImageExits: centre and side, then the two half axes), so its light only
        /// passes through the opening. The strongest images win, up to _portalLightMax and never
        /// into the last PortalLightReserve slots.
        /// </summary>
        private void AppendPortalLightImages()
        {
            PortalLightImages = 0;
            int first = _lightCount;
            int room = Mathf.Min(Mathf.Min(_portalLightMax, PortalImageMax), MaxLights - PortalLightReserve - first);
            if (!_portalLights || !_portals || _proxies == null || _camera == null || _proxies.PortalSideCount == 0 || room <= 0)
            {
                BindPortalImages(first);
                return;
            }
            // The sight cache belongs to one proxy set, the once-per-pair logs to one scene.
            if (!ReferenceEquals(_portalLightSightScene, _proxies))
            {
                _portalLightSightScene = _proxies;
                _portalLightSight.Clear();
                _portalLightBlocker.Clear();
                _portalOpaqueCollider.Clear();
            }
            string scene = SafeCurrentScene();
            if (!object.Equals(_portalLightLogScene, scene))
            {
                _portalLightLogScene = scene;
                _portalLightLoggedPairs.Clear();
                _portalLightLogs = _portalLightSetLogs = 0;
                _portalLightLogged = -1;
            }
            (_portalLightPrev, _portalLightNow) = (_portalLightNow, _portalLightPrev);
            _portalLightNow.Clear();

            _portalGhosts.Clear();
            foreach (var l in _handedOff)
            {
                if (l == null || l.type == LightType.Directional) continue;
                var rl = ResolveLight(l);
                float gain = (rl != null ? Mathf.Max(rl.HandedFull, 0f) : 1f) * _portalHandedGain;
                Color c = l.color * l.intensity * gain;
                var t = l.transform;
                float co = Mathf.Cos(l.spotAngle * Mathf.Deg2Rad * 0.5f), ci = Mathf.Cos(l.spotAngle * Mathf.Deg2Rad * 0.25f);
                _portalGhosts.Add(new PortalSource
                {
                    D0 = new Vector4(t.position.x, t.position.y, t.position.z, Mathf.Max(l.range, 0.0001f)),
                    D1 = new Vector4(c.r, c.g, c.b, 0f),
                    D2 = new Vector4(t.forward.x, t.forward.y, t.forward.z, 0f),
                    D3 = l.type == LightType.Spot ? new Vector4(co, 1f / Mathf.Max(ci - co, 1e-4f), 0f, 0f) : new Vector4(-1f, 1f, 0f, 0f),
                    Mask = (uint)l.cullingMask | BakedLightMask(l),
                    Id = l.GetInstanceID(),
                    Name = GameControl.PathOf(l.transform) + " (handed over)",
                });
            }

            // Candidates: every source with a position, each through up to PortalImagesPerLight
            // portal sides, scored by its brightness at the nearest view along the path.
            _portalCandidates.Clear();
            int sources = first + _portalGhosts.Count;
            for (int s = 0; s < sources; s++)
            {
                PortalSourceData(s, first, out Vector4 d0, out Vector4 d1, out Vector4 d2, out Vector4 d3, out _, out int id);
                if (d0.w <= 0f) continue;
                float lum = 0.2126f * d1.x + 0.7152f * d1.y + 0.0722f * d1.z;
                if (lum <= 0.001f) continue;
                bool shaped = d3.x < -1.5f;
                // Spots carry the cosine of the half angle in d3.x; rect and disc emitters shine
                // to the front of their normal only.
                Vector4 cone = !shaped && d3.x > -0.999f ? new Vector4(d2.x, d2.y, d2.z, d3.x) : new Vector4(0f, 0f, 0f, -1f);
                Vector3 emit = shaped && !LightOverrides.IsLine(d3) && ((uint)(Mathf.Max(d3.y, 0f) + 0.5f) & 3u) >= 2u
                    ? new Vector3(d2.x, d2.y, d2.z) : Vector3.zero;
                var p = new Vector3(d0.x, d0.y, d0.z);
                _proxies.PortalImages(p, d0.w, cone, emit, _portalImages, PortalImagesPerLight);
                foreach (var img in _portalImages)
                {
                    // Guards: a mirror-like pair sends the light back at itself, and an exit in the
                    // light's own room within the loop span is lit directly already.
                    if (_portalLightGuards && (img.MirrorLike || img.ExitFacesLight && img.Span < _portalLightLoopSpan)) continue;
                    int key = id * 31 + img.Side;
                    if (!PortalSight(key, p, img)) continue;
                    float r = 2f * d0.w, path = img.Distance + img.ExitView;
                    float score = lum * r * r / (r * r + path * path);
                    // A pair chosen last frame is kept in preference, so images don't flicker
                    // between near-equal candidates.
                    if (_portalLightPrev.Contains(key)) score *= 1.25f;
                    _portalCandidates.Add((s, img, score, key));
                }
            }
            _portalCandidates.Sort((a, b) => b.Item3.CompareTo(a.Item3));

            int n = 0;
            foreach (var (s, img, _, key) in _portalCandidates)
            {
                if (n >= room) break;
                if (!_portalLightNow.Add(key)) continue;
                PortalSourceData(s, first, out Vector4 d0, out Vector4 d1, out Vector4 d2, out Vector4 d3, out uint mask, out _);
                Vector3 axis = img.Travel.MultiplyVector(new Vector3(d2.x, d2.y, d2.z));
                if (axis.sqrMagnitude > 1e-8f) axis.Normalize();
                int slot = _lightCount, v = slot * 4;
                _lightData[v] = new Vector4(img.Pos.x, img.Pos.y, img.Pos.z, d0.w);
                _lightData[v + 1] = d1;
                _lightData[v + 2] = new Vector4(axis.x, axis.y, axis.z, d2.w);
                _lightData[v + 3] = d3;
                _lightMasks[slot] = mask;
                _packedLights[slot] = null;
                _lightIds[slot] = key;
                _lightPlaced[slot] = false;
                _portalImageExits[n * 3] = new Vector4(img.Exit.x, img.Exit.y, img.Exit.z, img.Side);
                _portalImageExits[n * 3 + 1] = img.ExitAx;
                _portalImageExits[n * 3 + 2] = img.ExitAy;
                _lightCount++;
                n++;
                if (_portalLightLoggedPairs.Add(key) && _portalLightLogs < 40)
                {
                    _portalLightLogs++;
                    string what = s >= first ? _portalGhosts[s - first].Name
                        : _packedLights[s] != null ? GameControl.PathOf(_packedLights[s].transform) : "virtual light " + _lightIds[s];
                    Logger.LogInfo($"Portal light: '{what}' through {_proxies.PortalSideName(img.Side)}: image at {img.Pos:F1}, " +
                        $"{img.Distance:F1} m to the portal, exit {img.ExitView:F1} m from the view");
                }
            }
            PortalLightImages = n;
            if (n != _portalLightLogged && _portalLightSetLogs < 40)
            {
                _portalLightSetLogs++;
                _portalLightLogged = n;
                Logger.LogInfo($"Portal lights ({scene}): {n} images packed of {_portalCandidates.Count} candidates " +
                    $"({_portalGhosts.Count} handed-over lights; {_portalLightBlocker.Count} pairs blocked)");
            }
            BindPortalImages(first);
        }

        /// <summary>Slot data of a portal light source: a packed slot below first, else a ghost.</summary>
        private void PortalSourceData(int s, int first, out Vector4 d0, out Vector4 d1, out Vector4 d2, out Vector4 d3, out uint mask, out int id)
        {
            if (s < first)
            {
                int v = s * 4;
                d0 = _lightData[v]; d1 = _lightData[v + 1]; d2 = _lightData[v + 2]; d3 = _lightData[v + 3];
                mask = _lightMasks[s];
                id = _packedLights[s] != null ? _packedLights[s].GetInstanceID() : _lightIds[s];
                return;
            }
            var g = _portalGhosts[s - first];
            d0 = g.D0; d1 = g.D1; d2 = g.D2; d3 = g.D3;
            mask = g.Mask;
            id = g.Id;
        }

        /// <summary>
        /// Whether the source sees the entry side of the image's portal: rays to the entry points
        /// matching ExitSightPoints, blocked only by colliders that draw something opaque. Cached per
        /// pair for half a second.
        /// </summary>
        private bool PortalSight(int key, Vector3 p, SceneProxies.PortalImage img)
        {
            float now = Time.realtimeSinceStartup;
            if (_portalLightSight.TryGetValue(key, out var cached) && now < cached.Item1) return cached.Item2;
            Matrix4x4 back = img.Travel.inverse;
            bool visible = false;
            string blocker = null;
            foreach (var e in ExitSightPoints)
            {
                Vector3 d = back.MultiplyPoint3x4(img.Exit + img.ExitAx * e.x + img.ExitAy * e.y) - p;
                float len = d.magnitude;
                // The ray stops 5 cm short, before the wall the portal sits on.
                string hit = len > 0.05f ? SightBlocker(p, d / len, len - 0.05f) : null;
                if (hit == null) { visible = true; break; }
                blocker ??= hit;
            }
            _portalLightSight[key] = (now + 0.5f, visible);
            if (visible) _portalLightBlocker.Remove(key);
            else _portalLightBlocker[key] = blocker;
            return visible;
        }

        private string SightBlocker(Vector3 from, Vector3 dir, float dist)
        {
            int hits = Physics.RaycastNonAlloc(from, dir, _portalSightHits, dist, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < hits; i++)
            {
                var c = _portalSightHits[i].collider;
                if (c == null) continue;
                int cid = c.GetInstanceID();
                if (!_portalOpaqueCollider.TryGetValue(cid, out bool opaque))
                {
                    // Invisible clips and glass let light through.
                    var r = c.GetComponent<Renderer>();
                    _portalOpaqueCollider[cid] = opaque = r != null && r.enabled && r.sharedMaterial != null && r.sharedMaterial.renderQueue < 2450;
                }
                if (opaque) return c.name;
            }
            return null;
        }

        private void BindPortalImages(int first)
        {
            Shader.SetGlobalVectorArray(PortalImageExitsId, _portalImageExits);
            Shader.SetGlobalVector(PortalImageRangeId, new Vector4(first, PortalLightImages, 0f, 0f));
        }

        // ---------------------------------------------------------------- player lights

        /// <summary>
        /// Marks packed lights that the player carries: lights under the player or the camera,
        /// virtual lights at the eye or inside the player box, and with -ultrart-beside scene
        /// lights right beside V1. The mark is an odd integer part of the colour's w.
        /// </summary>
        private void FlagPlayerLights()
        {
            _plCam = _camera != null ? _camera.transform : null;
            if (_plCam == null) return;
            var nm = MonoSingleton<NewMovement>.Instance;
            _plPlayer = nm != null ? nm.transform : null;
            _plEye = _plCam.position;
            _plHaveBox = _proxies != null && _proxies.PlayerShadowBox(_plEye, out _playerLightBox);
            // The hierarchy answer is kept until the active light list is rebuilt.
            if (_playerLightCacheVersion != _activeLightsVersion)
            {
                _playerLightCache.Clear();
                _playerLightCacheVersion = _activeLightsVersion;
            }
            for (int i = 0; i < _lightCount; i++)
            {
                Vector4 d0 = _lightData[i * 4];
                var pos = new Vector3(d0.x, d0.y, d0.z);
                var l = _packedLights[i];
                bool player;
                if (l != null)
                {
                    if (!_playerLightCache.TryGetValue(l, out player))
                    {
                        var t = l.transform;
                        _playerLightCache[l] = player = _plPlayer != null && t.IsChildOf(_plPlayer) || t.IsChildOf(_plCam);
                    }
                }
                else player = d0.w > 0f && ((pos - _plEye).sqrMagnitude < PlayerLightEye * PlayerLightEye || _plHaveBox && _playerLightBox.Contains(pos));
                if (!player && _besideV1 && d0.w > 0f)
                {
                    Vector3 d = pos - _plEye;
                    float flat = new Vector2(d.x, d.z).magnitude;
                    player = d.y <= BesideAbove && (flat <= BesideNear || flat <= BesideFar && d.y >= -BesideAbove);
                }
                if (!player) continue;
                Vector4 c = _lightData[i * 4 + 1];
                if (c.w - 2f * Mathf.Floor(c.w * 0.5f) < 0.75f) c.w += 1f;
                _lightData[i * 4 + 1] = c;
            }
        }

        // ---------------------------------------------------------------- rain and scrolling

        /// <summary>Follows the rain toggle and the sources' RAIN keyword (twice a second) and sets the per-frame globals of rain and scrolling textures.</summary>
        private void UpdateRain()
        {
            SceneProxies.RainEnabled = _rainOn;
            if (Time.realtimeSinceStartup >= _nextRainSync)
            {
                _nextRainSync = Time.realtimeSinceStartup + 0.5f;
                _proxies.SyncRain();
            }
            // The time wraps every hour so the float keeps its precision in long sessions.
            Shader.SetGlobalFloat(RainTimeId, _rainOn ? Time.timeSinceLevelLoad % 3600f : 0f);
            Shader.SetGlobalFloat(TexScrollId, _texScroll ? 1f : 0f);
            Shader.SetGlobalFloat(FrameDtId, Time.deltaTime);
        }

        // ---------------------------------------------------------------- path tracing

        /// <summary>While full path tracing runs with ray reconstruction, light sampling uses the path tracer's own mode and candidate count.</summary>
        private void PathTraceLightsBegin(bool pathNow, bool rrNow)
        {
            _ptLightsOverridden = pathNow && rrNow;
            if (!_ptLightsOverridden) return;
            var s = _lightSamplingSettings;
            _ptSavedLights = s.mode;
            _ptSavedCandidates = s.candidates;
            _ptSavedRisCandidates = s.risCandidates;
            s.mode = (LightSamplingMode)_ptSettings.lightsRR;
            s.candidates = s.risCandidates = Mathf.Max(1, _ptSettings.candidatesRR);
        }

        private void PathTraceLightsEnd()
        {
            if (!_ptLightsOverridden) return;
            _ptLightsOverridden = false;
            var s = _lightSamplingSettings;
            s.mode = _ptSavedLights;
            s.candidates = _ptSavedCandidates;
            s.risCandidates = _ptSavedRisCandidates;
        }

        /// <summary>Binds the path-trace settings on the trace; paths per pixel follow the denoiser (paths with RR, pathsOwn without).</summary>
        private void BindPathTrace(RayTracingShader shader, bool pathNow, bool rrNow)
        {
            var s = _ptSettings;
            int paths = Mathf.Clamp(rrNow ? s.paths : s.pathsOwn, 1, 4);
            int bounces = Mathf.Clamp(s.bounces, 1, 4);
            _cmd.SetRayTracingIntParam(shader, "_PTPaths", paths);
            _cmd.SetRayTracingIntParam(shader, "_PTBounces", bounces);
            _cmd.SetRayTracingIntParam(shader, "_PTDirectSamples", rrNow ? Mathf.Clamp(s.directSamplesRR, 1, 4) : 1);
            _cmd.SetRayTracingVectorParam(shader, "_PTParams", new Vector4(s.cacheTail ? 1f : 0f, Mathf.Max(0f, s.footprint),
                Mathf.Clamp01(s.roulette), Mathf.Max(0.01f, s.maxRadiance)));
            _cmd.SetRayTracingVectorParam(shader, "_PTFlags", new Vector4(s.specularLobes ? 1f : 0f, s.skyAtVertices ? 1f : 0f,
                s.singleLobe ? 1f : 0f, s.transparents ? s.transparentTint : -1f));
            if (!pathNow || _ptLoggedDenoiser) return;
            _ptLoggedDenoiser = true;
            Logger.LogInfo($"Path tracing: {paths} path(s) per pixel, {bounces} bounce(s), denoiser " +
                (rrNow ? "DLSS Ray Reconstruction" : "UltraRT") + $" ({s.denoiser}), cache tail {(s.cacheTail ? "on" : "off")}");
        }
    }
}
