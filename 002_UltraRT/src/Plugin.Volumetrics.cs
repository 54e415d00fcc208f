/*
 * Drives the ray-traced volumetric lighting for each frame, logs what the volumetrics and
 * viewmodel traces see, and feeds water ripple impulses to the shaders. ParseVolumetricsArgs reads
 * the settings, and LoadVolumetricsShaders builds the Volumetrics instance and composite material
 * from an asset bundle. Each frame, VolumetricsFrameReset clears the late command buffer and moves
 * it to the current camera. TraceVolumetrics then picks a sun, fills a VolumetricsFrame, and
 * records the march into _cmd and optionally that late buffer. Most methods read the shared packed
 * light table, where each light takes four Vector4 entries in _lightData (position and range,
 * colour, cone, extra) alongside _lightMasks and _packedLights, for _lightCount lights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using UltraRT.Bench;
using HarmonyLib;
using Newtonsoft.Json;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using UltraRT.Config;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds a per-pixel mask of where the viewmodel stamp landed. It returns null unless the
        /// stamp was written this frame into a _vmGB2 of exactly w by h pixels, because any other
        /// buffer would be indexed wrongly.
        /// </summary>
        private bool[] ViewmodelCoverage(int w, int h)
        {
            if (_vmLastStampFrame != Time.frameCount || _vmGB2 == null || _vmGB2.width != w || _vmGB2.height != h)
                return null;
            var req = AsyncGPUReadback.Request(_vmGB2);
            // Synchronous readback: the CPU stalls here until the GPU has finished the copy.
            req.WaitForCompletion();
            if (req.hasError) return null;
            var data = req.GetData<ushort>();
            // Four half-float channels per pixel, with the stamp in the fourth. For example, w=4
            // and h=2 need at least 32 values, and pixel 5 reads its stamp at index 23.
            if (data.Length < w * h * 4) return null;
            var cov = new bool[w * h];
            long top = 0, bottom = 0;
            for (int i = 0; i < w * h; i++)
                if (Mathf.HalfToFloat(data[i * 4 + 3]) == _vmLastStamp)
                {
                    cov[i] = true;
                    // Indices below w*h/2 are the first half of the rows as read, and the rest are
                    // the second half. The two counts decide the flip below.
                    if (i < w * h / 2) top++; else bottom++;
                }
            // Flip the rows when more coverage lands in the second half of the readback.
            bool flipped = bottom > top;
            if (flipped)
            {
                var f = new bool[w * h];
                // Row y of the result takes row h-1-y of the readback. With h=3, output row 0
                // comes from row 2 and row 1 stays in place.
                for (int y = 0; y < h; y++)
                    Array.Copy(cov, (h - 1 - y) * w, f, y * w, w);
                cov = f;
            }
            // The post-increment lets this log appear only on the first two successful readbacks.
            if (_vmCoverageLogs++ < 2) Logger.LogInfo($"Viewmodel coverage readback: {top + bottom} px ({(top + bottom) * 100.0 / (w * h):F1}%), rows {(flipped ? "flipped" : "as read")}");
            return cov;
        }

        /// <summary>The viewmodel trace's own account of what it sees at the camera: every light in
        /// the packed table on its mask with a visible contribution at the camera, strongest eight
        /// first.</summary>
        private void LogViewmodelLights(Camera hud)
        {
            int vmMask = ViewmodelLightMask(hud);
            var camPos = hud.transform.position;
            var seen = new System.Collections.Generic.List<System.Collections.Generic.KeyValuePair<float, string>>();
            for (int i = 0; i < _lightCount; i++)
            {
                uint m = _lightMasks[i];
                // A zero mask drops the light, and so does any mask sharing no bit with the
                // viewmodel mask.
                if (m == 0 || (m & (uint)vmMask) == 0) continue;  // the game's per-source layers
                var pos = _lightData[i * 4]; var col = _lightData[i * 4 + 1];
                var cone = _lightData[i * 4 + 2]; var extra = _lightData[i * 4 + 3];
                // The player flag is the parity of col.w's integer part: col.w=3 gives 3-2*1=1,
                // which counts as player, while col.w=2 gives 0.
                bool player = col.w - 2f * Mathf.Floor(col.w * 0.5f) > 0.75f;
                if (player && (m & (1u << 13)) == 0) continue;  // player light without the layer-13 bit
                // The game's own term, evaluated where the trace evaluates it.
                float shape = 1f, lightDist = 0f, coneFactor = 1f;
                // A zero range marks an unranged light. It keeps shape 1, cone 1 and distance 0,
                // so its contribution is its luminance alone.
                if (pos.w != 0f)
                {
                    var d = camPos - new Vector3(pos.x, pos.y, pos.z);
                    lightDist = d.magnitude;
                    float r = pos.w;
                    // Falloff that reaches zero at twice the range. For example, r=10 and dist=5
                    // give 1/(1+25*25/100)=0.138, times clamp01(1.5)=1, so 0.138.
                    shape = (1f / (1f + 25f * lightDist * lightDist / (r * r))) * Mathf.Clamp01(2f - lightDist / r);
                    // A spot has extra.x above -0.5; a point light keeps cone 1. The distance
                    // check prevents a division by zero in d / lightDist.
                    if (extra.x > -0.5f && lightDist > 1e-4f)
                        coneFactor = Mathf.Clamp01((Vector3.Dot(d / lightDist, new Vector3(cone.x, cone.y, cone.z)) - extra.x) * extra.y);
                }
                // Rec. 709 luminance of the colour times intensity, scaled by the falloff and the
                // cone.
                float contribution = (0.2126f * col.x + 0.7152f * col.y + 0.0722f * col.z) * shape * coneFactor;
                if (contribution < 0.02f) continue;  // invisible at this range either way
                var unityLight = _packedLights[i];
                // The second test uses Unity's overloaded bool, so a destroyed light also counts
                // as virtual.
                string what = unityLight != null && unityLight ? GameControl.PathOf(unityLight.transform) + $" [{unityLight.type}, angle {(unityLight.type == LightType.Spot ? unityLight.spotAngle : 0f):F0}]" : "(virtual)";
                seen.Add(new System.Collections.Generic.KeyValuePair<float, string>(contribution,
                    $"{what}: colour x intensity {col.x:F2},{col.y:F2},{col.z:F2} range {pos.w:F1} dist {lightDist:F2} " +
                    $"game falloff {shape:F2} cone {coneFactor:F2} mask 0x{m:X8}{(((m >> 13) & 1u) != 0u ? " (lights layer 13)" : "")} player {(player ? 1 : 0)} fill {extra.z:F2}"));
            }
            // Nothing visible means no log line, and _vmLightLogs is not advanced.
            if (seen.Count == 0) return;
            _vmLightLogs++;
            var sb = new System.Text.StringBuilder($"Viewmodel lights at the camera (mask 0x{vmMask:X8}, mode {_vmTraceMode}):");
            // Only the eight strongest contributions are printed, strongest first.
            foreach (var s in seen.OrderByDescending(s => s.Key).Take(8)) sb.Append($"\n  {s.Key:F2} {s.Value}");
            Logger.LogInfo(sb.ToString());
        }

        private void ParseVolumetricsArgs()
        {
            // The config entry is read first so that ParseArgs below can replace it with
            // command-line values.
            _volSettings.enabled = Config.Bind("Volumetrics", "Enabled", true,
                "Ray-traced volumetric lighting (sun shafts, light halos) and the game's distance fog on ray-traced pixels, in relight and pt-dn (docs/volumetrics.md). Overridden by -ultrart-volumetrics on|off; Ctrl+F6 toggles in game.").Value;
            _volSettings.ParseArgs();
            Logger.LogInfo($"Volumetrics: {_volSettings}");
        }

        private void LoadVolumetricsShaders(AssetBundle bundle)
        {
            // Any previous instance is disposed up front. If a shader is missing, _volumetrics
            // stays null, and VolumetricsFor then reports false for every mode.
            _volumetrics?.Dispose();
            _volumetrics = null;
            var rt = bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == "Volumetrics");
            var march = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "Volumetrics");
            var comp = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/VolumetricsComposite");
            if (!rt || !march || !comp)
            {
                Logger.LogWarning($"Volumetrics shaders missing (raytrace={(rt ? "ok" : "MISSING")} compute={(march ? "ok" : "MISSING")} composite={(comp ? "ok" : "MISSING")}): volumetrics off");
                return;
            }
            // Destroying the old material first keeps a reload from leaving it alive.
            if (_volCompositeMat != null) Destroy(_volCompositeMat);
            _volCompositeMat = new Material(comp) { name = "UltraRT Volumetrics Composite" };
            _volumetrics = new Volumetrics(rt, march, _volSettings);
        }

        /// <summary>
        /// Keeps one late command buffer, cleared every frame and registered after the forward
        /// transparents on only one camera at a time.
        /// </summary>
        private void VolumetricsFrameReset(Camera cam)
        {
            if (_volLateCmd == null) { _volLateCmd = new CommandBuffer { name = "UltraRT Volumetrics (after transparents)" }; }
            _volLateCmd.Clear();
            // The same camera as before needs only the clear. A different camera moves the buffer,
            // and a null camera just detaches it.
            if (_volLateCam == cam) return;
            if (_volLateCam != null) _volLateCam.RemoveCommandBuffer(CameraEvent.AfterForwardAlpha, _volLateCmd);
            if (cam != null) cam.AddCommandBuffer(CameraEvent.AfterForwardAlpha, _volLateCmd);
            _volLateCam = cam;
        }

        /// <summary>Lights carried by the player, packed into a bitmask the march leaves out unless
        /// player lights are on: a light under the player's or the camera's transform within reach
        /// of the eye, or any light within half a metre of it.</summary>
        private ComputeBuffer VolumetricsSkipMask()
        {
            // The buffer is made once at the length of _volSkip, one uint per 32 lights.
            if (_volSkipBuffer == null) _volSkipBuffer = new ComputeBuffer(_volSkip.Length, sizeof(uint)) { name = "UltraRT Volumetrics Skip" };
            Array.Clear(_volSkip, 0, _volSkip.Length);
            var player = MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.transform : null;
            var eye = _camera != null ? _camera.transform : null;
            var eyePos = eye != null ? eye.position : Vector3.zero;
            for (int i = 0; i < _lightCount; i++)
            {
                var packed = _lightData[i * 4];
                // Only ranged lights can be marked as carried, so the sun and other unranged
                // lights always light the air.
                if (packed.w == 0f) continue;
                var unityLight = _packedLights[i];
                float d2 = (new Vector3(packed.x, packed.y, packed.z) - eyePos).sqrMagnitude;
                // Transform test anywhere on the player, range test at the eye.
                bool carried = d2 < _volSettings.attachedReach * _volSettings.attachedReach
                    && unityLight != null
                    && ((player != null && unityLight.transform.IsChildOf(player))
                        || (eye != null && unityLight.transform.IsChildOf(eye)));
                bool atEye = d2 < 0.5f * 0.5f;  // a torch's footprint at the hands, wherever held
                // Bit i lives in word i>>5 at bit i&31. Light 37, for example, sets bit 5 of word
                // 1.
                if ((carried || atEye) && !_volSettings.playerLights) _volSkip[i >> 5] |= 1u << (i & 31);
                // Diagnostics covering lights under the player or camera within 5 m, capped at 24
                // lines in total.
                if (_volSkipLogs < 24 && unityLight != null && d2 < 25f && ((player != null && unityLight.transform.IsChildOf(player)) || (eye != null && unityLight.transform.IsChildOf(eye))))
                {
                    // Key is the name plus the distance in half-metre steps, so a light at 1.3 m
                    // gives key 'name:3' and logs again only when it moves to another step.
                    string key = unityLight.name + ":" + Mathf.RoundToInt(Mathf.Sqrt(d2) * 2f);
                    if (_volSkipLogged.Add(key)) { _volSkipLogs++; Logger.LogInfo($"Volumetrics: carried light '{unityLight.name}' packed {Mathf.Sqrt(d2):F2} m from the eye (transform {(unityLight.transform.position - eyePos).magnitude:F2} m): {(carried || atEye ? "skipped" : "lights the air")}"); }
                }
            }
            // The upload is recorded into _cmd, so the GPU sees the mask when that command buffer
            // runs.
            _cmd.SetBufferData(_volSkipBuffer, _volSkip);
            return _volSkipBuffer;
        }

        private void VolumetricsHotkeys()
        {
            if (!Input.GetKeyDown(KeyCode.F6) || !CtrlHeld()) return;
            _volSettings.enabled = !_volSettings.enabled;
            // Toggling drops the march history so stale frames are not blended in when it turns
            // back on.
            _volumetrics?.Reset();
            Logger.LogInfo("Volumetrics: " + (_volSettings.enabled ? "on" : "off"));
            Toast("Volumetric lighting " + (_volSettings.enabled ? "on" : "off") + " (Ctrl+F6)");
        }

        /// <summary>
        /// True only when the shaders loaded, volumetrics are enabled, and the mode is a relight
        /// look, or pt-dn with its own setting on.
        /// </summary>
        private bool VolumetricsFor(Kind kind, string name)
            => _volumetrics != null && _volSettings.enabled && (RelightLook(name) || (name == "pt-dn" && _volSettings.ptDn));

        private void TraceVolumetrics(Kind kind, bool upsampled)
        {
            string name = Modes[_mode].name;
            // Haze metering is zeroed before any early return, so a skipped frame leaves no stale
            // haze in auto exposure.
            if (_autoExposure != null) _autoExposure.HazeParams = Vector4.zero;
            if (!VolumetricsFor(kind, name) || _depthCopy == null || _proxies?.Rtas == null || _camera == null) return;
            var target = MonoSingleton<PostProcessV2_Handler>.Instance?.mainTex;
            // The post-process colour target must match the depth copy's size, otherwise the march
            // would mix two resolutions.
            if (target == null || target.width != _depthCopy.width || target.height != _depthCopy.height) return;
            // History restarts after a gap of more than two frames.
            if (Time.frameCount - _volLastFrame > 2) _volumetrics.Reset();
            _volLastFrame = Time.frameCount;
            // The sun: the brightest light without a range on the packed table that is not a fill
            // light. -1 when there is none.
            int medium = -1;
            float mediumLum = 0f;
            // The comparison is strict and starts from 0, so a light with zero luminance is never
            // chosen, and ties keep the earlier index.
            for (int i = 0; i < _lightCount; i++)
            {
                if (_lightData[i * 4].w != 0f || _lightData[i * 4 + 3].z > 0.5f) continue;  // ranged lights and fill lights
                var c = _lightData[i * 4 + 1];
                float lum = 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;
                if (lum <= mediumLum) continue;
                mediumLum = lum;
                medium = i;
            }
            // Scale of the light in the medium: relight's exposure while relight is active.
            float shaftScale = _relightActive ? _relightExposure : 1f;
            var sun = Vector4.zero;
            var sunCol = Color.black;
            if (medium >= 0)
            {
                var pos = _lightData[medium * 4];
                // The w component is the cosine of the sun's angular size, with negative angles
                // clamped to 0, which gives a cosine of 1.
                sun = new Vector4(pos.x, pos.y, pos.z, Mathf.Cos(Mathf.Max(0f, _sunAngle) * Mathf.Deg2Rad));
                var col = _lightData[medium * 4 + 1] * shaftScale;
                float strength = Mathf.Max(0f, _lightMedium[medium]);
                // Each channel is raised to the power 2.2 and then scaled by the light's medium
                // strength. A channel of 0.5 becomes about 0.218 times that strength.
                sunCol = new Color(Mathf.Pow(Mathf.Max(0f, col.x), 2.2f) * strength, Mathf.Pow(Mathf.Max(0f, col.y), 2.2f) * strength, Mathf.Pow(Mathf.Max(0f, col.z), 2.2f) * strength);
            }
            // The skip, cone and beam helpers run here while the frame is filled, so their buffer
            // uploads are recorded into _cmd before the march.
            var frame = new VolumetricsFrame
            {
                camera = _camera,
                gameDepth = _depthCopy,
                target = target,
                rtas = _proxies.Rtas,
                lights = _lightBuffer,
                skip = VolumetricsSkipMask(),
                cones = VolumetricsConeBuffer(),
                beams = VolumetricsBeamBuffer(out int beamCount),
                beamCount = beamCount,
                // x = samples, y = atrous passes, z = shadow taps, w = strength.
                beamParams = new Vector4(_shaftSettings.beamSamples, _shaftSettings.beamAtrous, _shaftSettings.beamShadows, Mathf.Max(0f, _shaftSettings.beamStrength)),
                drawBeamMeshes = _shaftSettings.beamMeshes > 0 && beamCount > 0 ? new Action<CommandBuffer>(DrawBeamMeshes) : null,
                cameraDepth = BeamCameraTargets(),
                cameraTargets = _beamCamTargets,
                lightCount = _lightCount,
                sunDir = sun,
                sunColor = sunCol,
                // x = relight's own falloff while relight is active, y = the light scale.
                falloff = new Vector4(_relightActive ? _relightFalloff : 0f, shaftScale,
                    1f, 0f),
                localLightCount = _lightCount,
                applyGameFog = upsampled,
                autoExposure = AutoExposureFor(name),
                exposure = _autoExposure?.ExposureBuffer,
                composite = _volCompositeMat,
                frameIndex = _frameIndex,
                rayQuery = _rayQuery,
                // The refraction scene trace, only when glass was bound this frame.
                sceneHasGlass = _sgBound > 0 && _proxies != null && _proxies.HasGlass && SceneProxies.Glass.enabled && SceneProxies.Glass.gain > 0f,
                preLinearLights = _preLinearLights && LinearActive,
                emissive = _emissive,
            };
            // The march's compute dispatches inside Gpu/9.
            _gpu?.Begin(_cmd, SlotVolumetrics);
            // Emissive data is bound to the ray-tracing shader before Execute, which dispatches
            // it.
            _emissive.Bind(_cmd, _volumetrics.RtShader, _lightSamplingSettings.mode);
            // With the late buffer on this camera, the march hands part of its work to it, after
            // the transparents.
            bool later = _volLateCmd != null && _volLateCam == _camera;
            if (later) _gpu?.Begin(_volLateCmd, SlotVolLate);
            // Passing null for the late buffer keeps all the work in _cmd.
            _volumetrics.Execute(_cmd, later ? _volLateCmd : null, in frame);
            if (later) _gpu?.End(_volLateCmd, SlotVolLate);
            _gpu?.End(_cmd, SlotVolumetrics);
            // Metering: auto exposure gets the marched haze too.
            if (_autoExposure != null && _volSettings.meterHaze > 0f)
            {
                // The marched result and its size go to the exposure meter, weighted by the
                // volumetric strength times meterHaze.
                _autoExposure.Haze = _volumetrics.Result;
                _autoExposure.HazeParams = new Vector4(_volumetrics.ResultSize.x, _volumetrics.ResultSize.y,
                    Mathf.Max(0f, _volSettings.strength) * _volSettings.meterHaze, 1f);
            }
            // Light survey at most once a second, when the camera has moved two metres or the
            // ten-second log is due.
            if (Time.realtimeSinceStartup >= _volNextSurvey)
            {
                // The survey runs only when the camera has moved more than 2 m since the last one,
                // or when the ten-second log is due.
                if ((_camera.transform.position - _volSurveyPos).sqrMagnitude > 2f * 2f || Time.realtimeSinceStartup >= _volNextLog)
                {
                    _volNextSurvey = Time.realtimeSinceStartup + 1f;
                    _volSurveyPos = _camera.transform.position;
                    LogVolumetricLights();
                }
            }
            if (Time.realtimeSinceStartup >= _volNextLog)
            {
                // The ten-second summary reports the medium density, the chosen sun, the beam hull
                // count and the ray-query state.
                _volNextLog = Time.realtimeSinceStartup + 10f;
                var m = _volumetrics.Medium;
                string sunDesc = medium >= 0 ? FormattableString.Invariant($"#{medium} ({sunCol.r:F2}, {sunCol.g:F2}, {sunCol.b:F2})") : "none";
                Logger.LogInfo(FormattableString.Invariant($"Volumetrics: medium {m.x:F4}/m (fog {_volumetrics.MediumSource}, colour {RenderSettings.fogColor}), tint ({m.y:F2}, {m.z:F2}, {m.w:F2}), ") +
                    $"sun {sunDesc}, {_lightCount} lights, game fog {(frame.applyGameFog && _volSettings.gameFog ? "on" : "off")}, {beamCount} beam hulls, " +
                    $"rq={(_rayQuery != null ? $"ready={_rayQuery.Ready}/tlas={_rayQuery.HasTlas}/vol={_rayQuery.VolDispatches}" : "off")}");
            }
        }

        // The ranged lights that reach the view ray, sorted by an estimate of their glow along it;
        // the top six with their share of the total.
        private void LogVolumetricLights()
        {
            var camPos = _camera.transform.position;
            var camFwd = _camera.transform.forward;
            var survey = new System.Text.StringBuilder();
            var order = new List<(float est, int i)>();
            for (int i = 0; i < _lightCount; i++)
            {
                var packed = _lightData[i * 4];
                if (packed.w == 0f) continue;
                var color = _lightData[i * 4 + 1];
                float lum = 0.2126f * color.x + 0.7152f * color.y + 0.0722f * color.z;
                // Closest approach of the camera ray to the light, and the stretch of the ray inside
                // twice its range, clamped to 100 m.
                var center = new Vector3(packed.x, packed.y, packed.z);
                // The glow test reaches twice the packed range, the same distance at which the
                // game's falloff hits zero.
                float range = 2f * packed.w;
                // Distance along the forward axis to the light's closest point on the view line,
                // followed by the squared perpendicular offset.
                float along = Vector3.Dot(center - camPos, camFwd);
                float perp = (center - (camPos + camFwd * along)).sqrMagnitude;
                // Squared half-chord of the sphere cut by the view line. For example, range 10 and
                // perp 36 give 64, so the half-chord is 8; with along=20, the clamped span is 12
                // to 28.
                float half2 = range * range - perp;
                if (half2 <= 0f || lum <= 0f) continue;
                float halfChord = Mathf.Sqrt(half2), t0 = Mathf.Max(along - halfChord, 0f), t1 = Mathf.Min(along + halfChord, 100f);
                if (t1 <= t0) continue;
                // Integrated glow: atan antiderivative over the clamped ray, with a 5 cm floor on
                // the offset.
                float d = Mathf.Max(Mathf.Sqrt(perp), 0.05f);
                // The integral of 1/(d²+(t-along)²) over [t0,t1] is
                // (atan((t1-along)/d)-atan((t0-along)/d))/d, scaled by luminance and a quarter of
                // the squared range.
                float est = lum * 0.25f * packed.w * packed.w * (Mathf.Atan((t1 - along) / d) - Mathf.Atan((t0 - along) / d)) / d;
                order.Add((est, i));
            }
            // Sorted by estimate, largest first, and the shares below are taken against the sum of
            // all of them.
            order.Sort((a, b) => b.est.CompareTo(a.est));
            float total = 0f;
            foreach (var o in order) total += o.est;
            survey.Append(FormattableString.Invariant($"Volumetrics lights at {camPos} ({_lightCount} lights, {order.Count} reach the view ray):"));
            for (int k = 0; k < Mathf.Min(6, order.Count); k++)
            {
                int i = order[k].i;
                var packed = _lightData[i * 4]; var color = _lightData[i * 4 + 1];
                var light = _packedLights[i];
                string name = light != null ? light.name : "effect";
                string kind = _lightData[i * 4 + 3].x > -0.5f ? "spot" : "point";
                float dist = Vector3.Distance(camPos, new Vector3(packed.x, packed.y, packed.z));
                // Percent of the summed estimate, with a tiny floor so an all-zero total cannot
                // divide by zero.
                survey.Append(FormattableString.Invariant($" [{100f * order[k].est / Mathf.Max(total, 1e-9f):F0}% '{name}' {kind} range {packed.w:F1} col ({color.x:F2},{color.y:F2},{color.z:F2}) dist {dist:F1}]"));
            }
            Logger.LogInfo(survey.ToString());
        }

        /// <summary>Back onto the camera's own targets after the beam hull pass: the game's colour,
        /// buffer and view-normal targets with its depth, or the camera target when those are
        /// gone.</summary>
        private void RestoreCameraTargets(CommandBuffer cmd)
        {
            // Besides returning depth, this call refreshes the three entries of _beamCamTargets
            // that SetRenderTarget binds.
            var depth = BeamCameraTargets();
            if (depth != null)
                cmd.SetRenderTarget(_beamCamTargets, depth);
            else
                cmd.SetRenderTarget(BuiltinRenderTextureType.CameraTarget);
        }

        /// <summary>The camera's color + depth + view-normal targets by reference, or null when the
        /// buffers are not alive yet (a scene change frees them).</summary>
        private RenderTexture BeamCameraTargets()
        {
            var pp = MonoSingleton<PostProcessV2_Handler>.Instance;
            if (pp == null || pp.mainTex == null || pp.depthBuffer == null ||
                pp.reusableBufferA == null || pp.viewNormal == null)
                return null;
            // The slot order sets which colour target each shader output writes: main colour,
            // reusable buffer, then view normals.
            _beamCamTargets[0] = pp.mainTex;
            _beamCamTargets[1] = pp.reusableBufferA;
            _beamCamTargets[2] = pp.viewNormal;
            return pp.depthBuffer;
        }

        /// <summary>
        /// Turns game splash events and an optional test pattern into ripple rings. The live ones
        /// are packed into two global vector arrays and a count that the water shaders read.
        /// </summary>
        private void UpdateWaterImpulses()
        {
            var o = _waterImpulseSettings;
            bool active = o.impulses > 0f && _proxies != null && _camera != null;
            // The splash hooks record events only while ripples are active.
            WaterSplashHooks.Collect = active;
            // A new proxy set, such as after a scene change, drops all rings, queued splashes and
            // the once-per-scene log flags.
            if (_waterRingProxies != _proxies)
            {
                _waterRingProxies = _proxies;
                _waterRingCount = 0;
                _waterRingLogs = 0;
                _waterTestLogged = false;
                WaterSplashHooks.Clear();
                if (_proxies != null)
                    Logger.LogInfo($"Water ripples: strength {o.impulses:F2}, game splash hooks {(WaterSplashHooks.Hooked ? "on" : "off")}{(WaterSplashHooks.HookError != null ? " (" + WaterSplashHooks.HookError + ")" : "")}{(o.testRipple ? ", test ring" : "")}");
            }

            float now = Time.time;
            int shown = 0;

            if (active)
            {
                var eye = _camera.transform.position;
                foreach (var e in WaterSplashHooks.Pending)
                {
                    // Events older than 0.5 s, or stamped in the future, are dropped instead of
                    // spawning a ring.
                    if (now - e.Time >= 0.5f || now < e.Time) continue;   // older than the drift cap
                    WaterRingFromSplash(e, eye, now);
                }
                // The queue is emptied every frame, including while inactive, so events never
                // build up.
                WaterSplashHooks.Pending.Clear();

                if (o.testRipple && TestRingPosition(out var testAt))
                {
                    // The test pattern fills slots before the live rings, so the rings left for
                    // splashes are MaxWaterRings minus this count.
                    int ringsCap = Mathf.Clamp(o.testRings, 1, MaxWaterRings);
                    for (int i = 0; i < ringsCap; i++)
                    {
                        // Test rings lie on a spiral, 2.4 rad apart with radius 1.6·√i: ring 0
                        // sits at the centre, ring 1 at 1.6 m and ring 4 at 3.2 m.
                        float ang = 2.4f * i, rad = 1.6f * Mathf.Sqrt(i);
                        _waterRingA[shown] = new Vector4(testAt.x + rad * Mathf.Cos(ang), testAt.z + rad * Mathf.Sin(ang),
                            Mathf.Max(o.testAge, 0f), o.testAmplitude * o.impulses);
                        // Same layout as the live rings: height, speed, wavelength and decay, here
                        // fixed at 2, 0.7 and 1.6.
                        _waterRingB[shown] = new Vector4(testAt.y, 2f, 0.7f, 1.6f);
                        shown++;
                    }
                }

                // Expire finished rings, then pack the live ones, up to 16.
                for (int i = _waterRingCount - 1; i >= 0; i--)
                {
                    var r = _waterRings[i];
                    float age = now - r.Born;
                    // A ring expires past five decay times, or once its decayed amplitude drops
                    // below 0.004. For example, Amp 1 and Decay 1 fall below that after about 5.5
                    // s, so the five-decay limit ends it first.
                    if (age < 0f || age > 5f * r.Decay || r.Amp * Mathf.Exp(-age / r.Decay) < 0.004f)
                        _waterRings[i] = _waterRings[--_waterRingCount];
                }
                // Live rings fill the slots after any test rings and stop when the array is full.
                for (int i = 0; i < _waterRingCount && shown < MaxWaterRings; i++, shown++)
                {
                    var r = _waterRings[i];
                    _waterRingA[shown] = new Vector4(r.X, r.Z, now - r.Born, r.Amp * o.impulses);
                    _waterRingB[shown] = new Vector4(r.Y, r.Speed, r.Lambda, r.Decay);
                }
            }
            else
            {
                WaterSplashHooks.Pending.Clear();
            }

            // No ring and none left over from before: leave the globals alone.
            if (shown == 0 && _waterRingsUploaded == 0) return;
            // Unused slots are zeroed so the shaders never read rings from an earlier frame.
            for (int i = shown; i < MaxWaterRings; i++) { _waterRingA[i] = Vector4.zero; _waterRingB[i] = Vector4.zero; }
            Shader.SetGlobalVectorArray(WaterImpulsesId, _waterRingA);
            Shader.SetGlobalVectorArray(WaterImpulses2Id, _waterRingB);
            Shader.SetGlobalVector(WaterImpulseId, new Vector4(shown, 0f, 0f, 0f));
            // The uploaded count is remembered, so a frame that drops to zero rings still uploads
            // once to clear the globals, and later empty frames return early.
            _waterRingsUploaded = shown;
        }

        private bool TestRingPosition(out Vector3 p)
        {
            // p stays default when no ray finds water.
            p = default;
            var t = _camera.transform;
            // Probe the view ray and rays tilted in 3 degree steps up to 21 degrees for water
            // between 3 m and 40 m; keep the hit nearest to 6 m from the camera.
            float bestErr = float.MaxValue;
            int bestTilt = -1;
            // Eight rays, 0 to 21 degrees, rotated about the camera's right axis, so positive
            // tilts pitch downward from the view direction.
            for (int tilt = 0; tilt <= 21; tilt += 3)
            {
                var dir = Quaternion.AngleAxis(tilt, t.right) * t.forward;
                if (!_proxies.WaterAlongRay(t.position, dir.normalized, 3f, 40f, out var spot)) continue;
                // Error is the distance from 6 m: a hit at 9 m scores 3 and loses to a hit at 5 m,
                // which scores 1.
                float err = Mathf.Abs(Vector3.Distance(spot, t.position) - 6f);
                if (err < bestErr) { bestErr = err; p = spot; bestTilt = tilt; }
            }
            // The result is logged once per proxy set, since the flag is reset when the proxies
            // change.
            if (!_waterTestLogged)
            {
                _waterTestLogged = true;
                if (bestTilt >= 0)
                    Logger.LogInfo(FormattableString.Invariant($"Water ripples: test ring at ({p.x:F2}, {p.y:F2}, {p.z:F2}), {Vector3.Distance(p, t.position):F1} m from the camera, view tilted {bestTilt} deg"));
                else
                    Logger.LogWarning("Water ripples: test ring: no water surface in front of the camera");
            }
            return bestTilt >= 0;
        }
    }

}
