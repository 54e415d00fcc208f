/*
 * Connects the traced renderer to the game each frame. It binds the auto-exposure and tonemap
 * shader globals, and it runs the exposure measurement using a copy of the game's post input and
 * its fog settings. While tracing it pauses the game's global dither, and it switches glow-named
 * sprite textures to bilinear filtering; both are restored later. For light handover it registers
 * the lights that have rules, finds their lamp mesh parts, computes each light's power budget, and
 * plans per-part colour tints that multiply proxy material colours and keep the build values for
 * restoring. Process-wide shader state changed here (dither strength, the output dither vector and
 * the portal skip flag) is put back in OnDestroy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;
using TMPro;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // "Is shift/ctrl held?" check.

        static bool ShiftHeld()
        {
            // Input.GetKey throws InvalidOperationException when the legacy Input Manager is
            // disabled in player settings, so that case counts as the key not being held.
            try { return Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift); }
            catch (InvalidOperationException) { return false; }
        }

        /// <summary>
        /// Uses the same guard as ShiftHeld, checking either Control key.
        /// </summary>
        static bool CtrlHeld()
        {
            try { return Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl); }
            catch (InvalidOperationException) { return false; }
        }

        // True when auto exposure applies to the given mode.

        bool AutoExposureFor(string mode) => _autoExposure != null && _aeSettings.enabled
            && (RelightLook(mode) || (_aeSettings.ptDn && mode == "pt-dn"));

        // Bind the exact AutoExposure buffer consumed by tonemap and composite.

        void BindExposure()
        {
            string mode = Modes[_mode].name;
            // Starts from the mode and settings check, but the buffer test below can still force
            // this off.
            bool aeLive = AutoExposureFor(mode);
            // With the composite kernel present but no exposure buffer, aeLive drops to false so
            // the global flag does not claim exposure is live. With no denoise shader the mode
            // check result stands unchanged.
            if (_denoiseShader != null && _denoiseCompositeKernel >= 0)
            {
                var buffer = _autoExposure != null ? _autoExposure.ExposureBuffer : null;
                if (buffer != null)
                {
                    AutoExposure.BindComposite(_cmd, _denoiseShader, _denoiseCompositeKernel,
                        buffer, _gSurface);
                    _cmd.SetGlobalBuffer("_UltraRTExposureGlobal", buffer);
                }
                else aeLive = false;
            }
            // Shaders get the live state as 1 or 0.
            _cmd.SetGlobalFloat(UltraRTAutoExposureId, aeLive ? 1f : 0f);
            // The final tonemap white is used when relight is active or exposure is live, and is 0
            // otherwise. _hdrToneWhite keeps the same value on the CPU side.
            bool finalTonemap = _relightActive || aeLive;
            _cmd.SetGlobalFloat("_UltraRTTonemapWhite", finalTonemap ? _relightWhite : 0f);
            _hdrToneWhite = finalTonemap ? _relightWhite : 0f;
            _hdrToneKnee = _tonemapKnee;
            // The x component packs the curve choice. For curve values above 1.5 it becomes 2 plus
            // the saturation clamped to [0.05, 0.98], so it stays strictly between 2 and 3; for
            // example saturation 1.2 gives 2.98. Lower curves pass through as they are, so curve 1
            // gives 1.
            _cmd.SetGlobalVector(UltraRTTonemapParamsId, new Vector4(
                _tonemapCurve > 1.5f ? 2f + Mathf.Clamp(_tonemapSat, 0.05f, 0.98f) : _tonemapCurve,
                _tonemapKnee, _tonemapToe,
                // Keep the toe endpoint at or below the shoulder.
                Mathf.Min(_tonemapToeEnd, _tonemapKnee)));
            // Hue is sent only for that same high curve and is 0 otherwise; HDR saturation is
            // always clamped to [0, 1].
            _cmd.SetGlobalVector(UltraRTTonemapHueId, new Vector4(
                _tonemapCurve > 1.5f ? Mathf.Clamp01(_tonemapHue) : 0f,
                Mathf.Clamp01(_hdrSaturation), 0f, 0f));
        }

        // Measure the filtered lighting and update the exposure for this frame.

        void RunExposure(int w, int h)
        {
            // Nothing is measured when exposure does not apply to the mode or the denoiser has no
            // filtered lighting yet.
            if (!AutoExposureFor(Modes[_mode].name) || _denoiser.FilteredLighting == null) return;
            // A gap of more than two frames resets adaptation so a stale level is not carried
            // over. For example, last run at frame 100 and now 103 resets; at 102 it does not.
            if (Time.frameCount - _aeLastFrame > 2) _autoExposure.Reset();
            _aeLastFrame = Time.frameCount;
            _gpu?.Begin(_cmd, SlotExposure);
            float dt = Denoiser.FrameTimeOverride > 0f ? Denoiser.FrameTimeOverride : Time.unscaledDeltaTime;
            // A dt of 0 holds the current exposure still while a combat flash is on.
            if (CombatFlashHoldsExposure()) dt = 0f;
            // The gate may change dt, or veto this frame completely.
            if (!CineExposureGate(ref dt))
            {
                // The frame stamp is still updated when the gate vetoes, so skipped frames do not
                // cause a reset on the next run. The GPU timer slot is closed here to match the
                // Begin above.
                _aeLastFrame = Time.frameCount;
                _gpu?.End(_cmd, SlotExposure);
                return;
            }
            _aeSettings.hdrActive = HdrActive;
            // Sets the game colour copy, map and fog on the exposure object before Execute runs
            // this frame.
            BindGameMatch();
            _autoExposure.Execute(_cmd, _aeSettings, _denoiser.FilteredLighting, _gAlbedo, _gSpecular,
                _gNormalDepth, _gSurface, w, h, dt);
            _gpu?.End(_cmd, SlotExposure);
        }

        // Log the HDR display state: headroom and paper white.

        void LogHdrDisplay()
        {
            // The whole probe runs inside a try; any exception only produces a warning.
            try
            {
                var hs = HDROutputSettings.main;
                // Active is only reported true when the display is also available.
                string info = $"HDR display: available={hs.available} active={hs.available && hs.active} "
                    + $"displays={HDROutputSettings.displays?.Length ?? 0} supportFlags={SystemInfo.hdrDisplaySupportFlags} "
                    + $"backbuffer={SystemInfo.GetGraphicsFormat(DefaultFormat.HDR)}/"
                    + $"{SystemInfo.GetGraphicsFormat(DefaultFormat.LDR)}";
                // Gamut and luminance details are read only from an available HDR display.
                if (hs.available)
                {
                    info += $" gamut={hs.displayColorGamut} format={hs.graphicsFormat} paperWhite={hs.paperWhiteNits} "
                        + $"maxLum={hs.maxToneMapLuminance} maxFullFrame={hs.maxFullFrameToneMapLuminance} minLum={hs.minToneMapLuminance}";
                }
                Logger.LogInfo(info);
            }
            catch (Exception ex) { Logger.LogWarning($"HDR display probe failed: {ex.GetType().Name}: {ex.Message}"); }
        }

        // Summarise exposure, the game match and the colour match.

        string ExposureSummary()
        {
            if (_autoExposure == null) return "auto exposure unavailable";
            Vector4 r = _autoExposure.Last;
            Vector4 m = _autoExposure.LastMatch;
            // Invariant formatting keeps '.' as the decimal sign in every locale, and the
            // +0.00;-0.00 format always shows a sign. r.z is treated as log2 luminance, so for
            // example -2 prints as 0.250.
            return FormattableString.Invariant($"exposure x{r.x:F3} ({r.y:+0.00;-0.00} EV, target {r.w:+0.00;-0.00}), mean lum {Mathf.Pow(2f, r.z):F3}, {_autoExposure.LastCount:F0} px; ")
                + FormattableString.Invariant($"game match: game {m.x:+0.00;-0.00} vs RT {m.y:+0.00;-0.00} log2 over {m.w:F0} near px, correction {m.z:+0.00;-0.00} EV; ")
                + FormattableString.Invariant($"colour match gain ({_autoExposure.LastBalance.x:F2}, {_autoExposure.LastBalance.y:F2}, {_autoExposure.LastBalance.z:F2})");
        }
        // Publish the capture-time game post input and fog parameters.

        void BindGameMatch()
        {
            var s = _aeSettings;
            // The game frame is only needed when at least one match strength is positive.
            bool gameMatch = s.gameMatchUp > 0f || s.gameMatchDown > 0f || s.colorMatch > 0f;
            RenderTexture gameTex = gameMatch
                ? PostProcessV2_Handler.Instance?.mainTex
                : null;
            // Clearing GameColor means a frame without a source never reuses an old copy.
            if (gameTex == null) { _autoExposure.GameColor = null; return; }
            // The copy target is reallocated only when size or format changes, and the old one is
            // released first.
            if (_aeGameCopy == null || _aeGameCopy.width != gameTex.width
                || _aeGameCopy.height != gameTex.height || _aeGameCopy.format != gameTex.format)
            {
                if (_aeGameCopy != null) _aeGameCopy.Release();
                var desc = gameTex.descriptor;
                // The copy keeps the source size and format but drops depth, MSAA and random
                // write.
                desc.depthBufferBits = 0; desc.msaaSamples = 1; desc.enableRandomWrite = false;
                _aeGameCopy = new RenderTexture(desc) { name = "UltraRT AE GameColor" };
                _aeGameCopy.filterMode = FilterMode.Point;
                _aeGameCopy.Create();
            }
            // Recorded into the command buffer, so the copy happens when _cmd runs and not right
            // now.
            _cmd.CopyTexture(gameTex, _aeGameCopy);
            _autoExposure.GameColor = _aeGameCopy;
            _autoExposure.GameMap = new Vector4(_guardScale.x, _guardScale.y, 0f, 1f);

            // Fog is packed as x = enabled, y = mode code (1 linear, 2 exponential, 3 for any
            // other mode), z = start distance for linear or density otherwise, w = end distance.
            var gfm = RenderSettings.fogMode;
            _autoExposure.GameFog = new Vector4(RenderSettings.fog ? 1f : 0f,
                gfm == FogMode.Linear ? 1f : (gfm == FogMode.Exponential ? 2f : 3f),
                gfm == FogMode.Linear ? RenderSettings.fogStartDistance : RenderSettings.fogDensity,
                RenderSettings.fogEndDistance);
        }

        // Route dither: the RT output pass dithers; the game's shared instance would add grain too.

        void UpdateGameDither(bool traced)
        {
            float now = Shader.GetGlobalFloat(DitherStrengthId);
            // Game dither is suppressed only while traced, and only when _gameDither does not ask
            // to keep it.
            bool should = traced && !_gameDither;
            // x turns on output-pass dither only if it is also enabled and native HDR is not live.
            // y is the frame count mod 64; for example frame 130 gives 2.
            Shader.SetGlobalVector(OutDitherId, new Vector4(
                should && _outputDither && !HdrNativeLive ? 1f : 0f,
                Time.frameCount & 63, 0f, 0f));
            if (should)
            {
                // When the marker is already set, the saved game strength stays as it is.
                if (now == DitherMarker) return;
                // Logs only on the first hold or when the game's strength has changed since it was
                // saved.
                if (!_ditherHeld || now != _gameDitherValue)
                    Logger.LogInfo($"Game dither: off while traced (the game's strength {now:0.###})");
                _gameDitherValue = now;
                _ditherHeld = true;
                // The game's value is replaced by the marker, so a later read can tell the plugin
                // wrote it.
                Shader.SetGlobalFloat(DitherStrengthId, DitherMarker);
            }
            else ReleaseGameDither();
        }

        void ReleaseGameDither()
        {
            // Does nothing unless the plugin currently holds the dither.
            if (!_ditherHeld) return;
            _ditherHeld = false;
            // Restores only while the marker is still set, so a value the game wrote in the
            // meantime is not overwritten.
            if (Shader.GetGlobalFloat(DitherStrengthId) == DitherMarker)
                Shader.SetGlobalFloat(DitherStrengthId, _gameDitherValue);
            Logger.LogInfo($"Game dither: restored ({_gameDitherValue:0.###})");
        }

        // Restore the process-wide dither and portal state on destruction.

        void OnDestroy()
        {
            // Puts back global state that would otherwise outlive the plugin.
            ReleaseGameDither();
            Shader.SetGlobalVector(OutDitherId, Vector4.zero);
            PortalRasterSkip.Active = false;
        }

        // "Glow" sprites and how we find them

        // Glow is a naming convention.

        static bool IsGlowSprite(Texture tex) => tex.name.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0;

        // Smooth glow sprites while traced: rescan on scene changes and apply bilinear filtering.

        void UpdateGlowSprites(bool rtTraced)
        {
            // When tracing or smoothing is off, all changed textures get their original filter
            // back.
            if (!rtTraced || !_smoothGlow)
            {
                if (_glowTexOriginal.Count > 0) RestoreGlowSprites();
                return;
            }
            // Rescans when the scene handle changes and otherwise every 5 seconds, because new
            // sprites can appear.
            int scene = SceneManager.GetActiveScene().handle;
            if (scene != _glowSpriteScene || Time.realtimeSinceStartup >= _glowNextScan)
            {
                _glowSpriteScene = scene;
                // Rescan every 5 seconds.
                _glowNextScan = Time.realtimeSinceStartup + 5f;
                ScanGlowSprites();
            }
            foreach (var tex in _glowTextures)
            {
                // Textures that are already bilinear are never recorded, so restore leaves them
                // alone. The ContainsKey check keeps the first (original) mode when the loop runs
                // on later frames.
                if (tex == null || tex.filterMode == FilterMode.Bilinear) continue;
                if (!_glowTexOriginal.ContainsKey(tex))
                    _glowTexOriginal[tex] = tex.filterMode;
                tex.filterMode = FilterMode.Bilinear;
            }
        }

        void ScanGlowSprites()
        {
            // Times the scan for the log line.
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // texture -> (count, is-glow, first renderer path)
            var found = new Dictionary<Texture, (int count, bool glow, string path)>();
            // Covers active objects only. Textures found in earlier scans stay in _glowTextures
            // until they are destroyed.
            foreach (var sr in FindObjectsByType<SpriteRenderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                var tex = sr.sprite != null ? sr.sprite.texture : null;
                if (tex == null) continue;
                bool glow = IsGlowSprite(tex);
                if (glow) _glowTextures.Add(tex);
                // A new entry reads as (0, false, null), so its count starts at 1 and the path
                // comes from the first renderer seen.
                found.TryGetValue(tex, out var e);
                found[tex] = (e.count + 1, glow, e.path ?? ShortPathOf(sr.transform));
            }
            // Drops textures that Unity has destroyed, for example on scene unload.
            _glowTextures.RemoveWhere(t => t == null);
            // Takes the 24 most used textures and shows each one's original filter where it
            // was changed.
            string summary = string.Join(", ", System.Linq.Enumerable.Select(
                System.Linq.Enumerable.Take(System.Linq.Enumerable.OrderByDescending(found, kv => kv.Value.count), 24),
                kv => $"{kv.Key.name} {kv.Key.width}x{kv.Key.height} {(_glowTexOriginal.TryGetValue(kv.Key, out var f) ? f : kv.Key.filterMode)}{(kv.Value.glow ? " GLOW" : "")} x{kv.Value.count} ('{kv.Value.path}')"));
            // Logs only when the summary text changes, so periodic rescans do not repeat the same
            // line.
            if (summary != _glowSpriteLogged)
            {
                _glowSpriteLogged = summary;
                Logger.LogInfo($"Glow sprites ({sw.Elapsed.TotalMilliseconds:F2} ms scan): {_glowTextures.Count} "
                    + $"texture(s) smoothed; sprite textures in the scene: {(summary.Length > 0 ? summary : "none")}");
            }
        }

        void RestoreGlowSprites()
        {
            // Destroyed textures are skipped, and the map is cleared either way.
            foreach (var kv in _glowTexOriginal)
                if (kv.Key != null) kv.Key.filterMode = kv.Value;
            _glowTexOriginal.Clear();
        }

        // A short hierarchy path identifies a glow sprite's holder.

        static string ShortPathOf(Transform t)
        {
            var parts = new List<string>();
            // Collects at most four names from leaf to root, then reverses them. For example
            // Root/Level/Props/Lamp/Glow gives "Level/Props/Lamp/Glow".
            for (int i = 0; t != null && i < 4; i++, t = t.parent) parts.Add(t.name);
            parts.Reverse();
            return string.Join("/", parts);
        }

        // The handover settings as a key for the variant cache.

        string HandoverVariantKey => (_handoverOn ? "on" : "off")
            + _handoverGain.ToString(System.Globalization.CultureInfo.InvariantCulture)
            + "t" + _handoverTint.ToString(System.Globalization.CultureInfo.InvariantCulture);

        // The atlas slots a handover light drives.

        static void HandoverParts(Light l, LightHandover h,
            List<KeyValuePair<Renderer, string>> parts)
        {
            // Cleared first, so every early return leaves the list empty.
            parts.Clear();
            // Climb up to three ancestors to find the lamp's root.
            var t = l.transform.parent;
            // Searches the light's parent and up to two more ancestors, nearest first.
            for (int depth = 0; depth < 3 && t != null; depth++, t = t.parent)
            {
                // Includes inactive children.
                var renderers = t.GetComponentsInChildren<MeshRenderer>(true);
                if (renderers.Length == 0) continue;      // a pivot with no geometry - keep climbing
                // A root with more than 24 renderers is part of the level geometry, not a lamp.
                if (renderers.Length > 24) return; // empty parts
                foreach (var r in renderers)
                {
                    if (r == null) continue;
                    string last = null;
                    // An atlased renderer is matched by its original materials, not its replaced list.
                    var relit = r.sharedMaterials;
                    // The captured originals are used only when the capture exists and its list is
                    // not null.
                    if (OriginalMaterials.IsCaptured(r) &&
                        OriginalMaterials.TryGet(r, out var origMats, out _, out _) &&
                        origMats != null) relit = origMats;
                    foreach (var m in relit)
                    {
                        if (m == null) continue;
                        var name = CleanMaterialName(m.name);
                        // Skips material slots that repeat the previous slot's name, and names the
                        // handover does not match.
                        if (name == last || !h.PartMatches(name)) continue;
                        // A linear check keeps each (renderer, name) pair in the list only once.
                        if (!parts.Any(p => p.Key == r && p.Value == name)) parts.Add(new KeyValuePair<Renderer, string>(r, name));
                        last = name;
                    }
                }
                // Stops at the first level that yields parts; higher ancestors are not searched.
                if (parts.Count > 0) return;              // the nearest lamp root carries the material
            }
        }

        // The handover's light budget power for one light (0 when its authored gate closes).

        Vector3 HandoverPowerOf(Light l, LightResolved rb, LightHandover h)
        {
            // A toggle of 0 gives zero power.
            float inten = rb.Intensity * rb.Toggle;
            Color c = l.color * l.intensity;
            Vector3 budgetC = new Vector3(c.r * rb.Color.x * inten, c.g * rb.Color.y * inten,
                c.b * rb.Color.z * inten);
            // If the brightest channel is over HandoverMaxGamma, all channels are scaled by the
            // same factor so the hue is kept. A burst of twice the cap halves each channel.
            float burst = Mathf.Max(budgetC.x, Mathf.Max(budgetC.y, budgetC.z));
            if (burst > HandoverMaxGamma) budgetC *= HandoverMaxGamma / burst;
            // Gamma 2.2 linearisation.
            Vector3 radiance = new Vector3(
                Mathf.Pow(Mathf.Max(budgetC.x, 0f), 2.2f),
                Mathf.Pow(Mathf.Max(budgetC.y, 0f), 2.2f),
                Mathf.Pow(Mathf.Max(budgetC.z, 0f), 2.2f));
            // Clamped to at least 0.01 so a zero range still gives a small, non-zero area.
            float dist = Mathf.Max(l.range * rb.Range, 0.01f);
            // For a spot light, this is the fraction of the sphere its cone covers. A 90° spot
            // uses a 45° half angle, giving 0.5·(1−0.707) ≈ 0.146. Point lights use 1.
            float cone = l.type == LightType.Spot
                ? 0.5f * (1f - Mathf.Cos(l.spotAngle * 0.5f * Mathf.Deg2Rad)) : 1f;
            // A non-positive handover gain counts as 1.
            float gain = LightClasses.HandoverGain * (h.Gain > 0f ? h.Gain : 1f) * _handoverGain;
            // Power grows with the square of the range, so doubling the range quadruples it.
            return radiance * (gain * Mathf.PI * HandoverK * dist * dist * cone);
        }

        // Registers point and spot lights not seen before that carry a handover rule.
        // Returns whether any were added.

        bool HandoverLightsChanged()
        {
            // Reports no change unless proxies, light overrides, handover and handover rules are
            // all present.
            if (_proxies == null || !_lightOverrides || !_handoverOn
                || !_lightOv.Classes.HasHandovers) return false;
            bool any = false;
            // Drop destroyed lights.
            _handRuled.RemoveWhere(l => l == null);
            _handSeen.RemoveWhere(l => l == null);
            foreach (var l in _proxies.Lights)
            {
                // Add returns false for lights seen before, so each light is resolved only once.
                // Lights without a rule are also marked seen and are not checked again.
                if (l == null || !_handSeen.Add(l)) continue;
                if (l.type != LightType.Point && l.type != LightType.Spot) continue;
                // Only point and spot lights whose resolved rule has a handover are added.
                if (BuildResolved(l, false).RuleObject?.Handover != null) { _handRuled.Add(l); any = true; }
            }
            return any;
        }

        // Accumulates a light's colour on a handover part, with the part's source materials.

        void NoteTintPart(Renderer r, string name, Vector3 chroma, float weight)
        {
            // Entries are keyed by the cleaned material name, so renderers sharing that name add
            // to one entry.
            if (!_handTintParts.TryGetValue(name, out var p)) _handTintParts[name] = p = new PartTint();
            // The per-channel min and max track how far apart the colours of the contributing
            // lights are.
            p.Min = Vector3.Min(p.Min, chroma);
            p.Max = Vector3.Max(p.Max, chroma);
            // Weights are floored at 1e-6 so a zero weight still adds a tiny amount and the
            // average stays defined.
            float w = Mathf.Max(weight, 1e-6f);
            p.Sum += chroma * w;
            p.Weight += w;
            p.Renderers.Add(r);
            // Only materials whose cleaned name equals the part name count as sources.
            foreach (var m in r.sharedMaterials)
                if (m != null && CleanMaterialName(m.name) == name) p.Sources.Add(m);
        }

        void PlanHandoverTints()
        {
            // Nothing happens when tinting is off or no parts were noted.
            if (_handoverTint <= 0f || _handTintParts.Count == 0) return;
            // The user count of each material is rebuilt only when the _proxies instance changes.
            // It covers inactive renderers and leaves out proxy objects.
            if (_handMatUsers == null || _handMatUsersScene != _proxies)
            {
                _handMatUsersScene = _proxies;
                _handMatUsers = new Dictionary<Material, int>();
                foreach (var mr in FindObjectsByType<MeshRenderer>(
                    FindObjectsInactive.Include, FindObjectsSortMode.None))
                {
                    if (mr == null || SceneProxies.IsProxyObject(mr.gameObject)) continue;
                    foreach (var m in mr.sharedMaterials)
                        if (m != null)
                        {
                            _handMatUsers.TryGetValue(m, out int u);
                            _handMatUsers[m] = u + 1;
                        }
                }
            }
            var kept = new List<string>();
            foreach (var e in _handTintParts)
            {
                var p = e.Value;
                var span = p.Max - p.Min;
                var avg = p.Sum / Mathf.Max(p.Weight, 1e-6f);
                float minCh = Mathf.Min(avg.x, Mathf.Min(avg.y, avg.z));
                string reason = null;
                // Reasons are checked in order: colour spread, then a pale average, then each
                // source for emissive keywords or extra users. The first reason found keeps the
                // part untinted.
                if (Mathf.Max(span.x, Mathf.Max(span.y, span.z)) > HandoverTintSpread)
                    reason = "lights of several colours";
                else if (minCh > HandoverTintMinChroma)
                    reason = $"pale light (min channel {minCh:F2})";
                else
                    foreach (var src in p.Sources)
                    {
                        if (src.IsKeywordEnabled("EMISSIVE") || src.IsKeywordEnabled("_EMISSION"))
                        { reason = "emissive in the game"; break; }
                        int total = _handMatUsers.TryGetValue(src, out int c) ? c : 0;
                        // More users across the scene than renderers noted for the part means the
                        // material is also used elsewhere.
                        if (total > p.Renderers.Count)
                        { reason = $"{total - p.Renderers.Count} other renderer(s) use '{src.name}'"; break; }
                    }
                if (reason != null) { kept.Add($"'{e.Key}' kept ({reason})"); continue; }  // ambiguous - leave untinted
                // The tint is blended from white toward the average colour. With tint 0.5 and
                // average (1, 0.4, 0.2) it gives (1, 0.7, 0.6).
                var tint = Vector3.Lerp(Vector3.one, avg, Mathf.Clamp01(_handoverTint));
                var tcol = new Color(tint.x, tint.y, tint.z, 1f);
                foreach (var src in p.Sources)
                    _handTintPending.Add(new KeyValuePair<Material, Color>(src, tcol));
                kept.Add($"'{e.Key}' x ({tint.x:F2}, {tint.y:F2}, {tint.z:F2}) on {p.Renderers.Count} part(s)");
            }
            if (kept.Count > 0)
                Logger.LogInfo($"Handover ({_lightOv.Scene}) part colour: {string.Join("; ", kept)}");
            // Applies at once to proxies that already exist; the rest wait in the queue.
            ApplyHandoverTints();
        }

        // Applies pending handover tints to existing proxies only.

        void ApplyHandoverTints()
        {
            if (_handTintPending.Count == 0 || _proxies == null) return;
            // Walks backward so RemoveAt does not skip entries.
            for (int i = _handTintPending.Count - 1; i >= 0; i--)
            {
                var pair = _handTintPending[i];
                if (pair.Key == null) { _handTintPending.RemoveAt(i); continue; }
                var pm = _proxies.ProxyMaterialOf(pair.Key);
                // Entries with no proxy material, or one without _Color, stay queued for a later
                // call.
                if (pm == null || !pm.HasProperty("_Color")) continue;   // not built yet
                // Only the first tint per proxy material is applied. A later entry for the same
                // material is removed without multiplying again.
                if (!_handTinted.ContainsKey(pm))
                {
                    var c = pm.GetColor("_Color");
                    _handTinted[pm] = c;                  // the build value, restored later
                    pm.SetColor("_Color", new Color(c.r * pair.Value.r, c.g * pair.Value.g,
                        c.b * pair.Value.b, c.a));
                }
                _handTintPending.RemoveAt(i);
            }
        }

        // Restores every tinted proxy material and drops pending tints.

        void RestoreHandoverTints()
        {
            // Writes back the saved build colours, skipping destroyed materials.
            foreach (var e in _handTinted)
                if (e.Key != null) e.Key.SetColor("_Color", e.Value);
            _handTinted.Clear();
            _handTintPending.Clear();
        }

        // Luminance-weighted mix of two air fractions.

        static float MixAir(Vector3 had, float hadAir, Vector3 add, float addAir)
        {
            // Rec. 709 luminance weights.
            float wh = had.x * 0.2126f + had.y * 0.7152f + had.z * 0.0722f;
            float wa = add.x * 0.2126f + add.y * 0.7152f + add.z * 0.0722f;
            // The negated test also catches NaN and falls back to addAir. For example, luminance 3
            // with air 0.2 mixed with luminance 1 with air 0.6 gives (0.6+0.6)/4 = 0.3.
            return !((wh + wa) > 1e-12f) ? addAir : (wh * hadAir + wa * addAir) / (wh + wa);
        }

        // The proxy's power for the captured source renderer - radiant flux belongs
        // to the renderer that donated the material, never to the atlas composite.

        Vector4 HandoverPower(Material proxyMaterial, Transform source)
        {
            if (!_lightOverrides || !_handoverOn || _lightOv == null || proxyMaterial == null
                || !_lightOv.Classes.HasHandovers) return Vector4.zero;
            // Overrides loaded for a different scene give no power.
            if (_lightOv.Scene != SafeCurrentScene()) return Vector4.zero;
            // Handover data must be ready before the lookups below.
            EnsureHandover();
            string name = CleanMaterialName(proxyMaterial.name);
            if (source == null) return Vector4.zero;
            var key = new KeyValuePair<Transform, string>(source, name);
            // Keyed by the source transform and the cleaned name, so each donating renderer gets
            // its own power.
            if (!_handPower.TryGetValue(key, out var plus)) return Vector4.zero;
            // w = 1 + air fraction (1 when none is recorded).
            return new Vector4(plus.x, plus.y, plus.z,
                1f + (_handAir.TryGetValue(key, out float air) ? air : 1f));
        }

        // Whether the emissive feed has reported power for any of this handover's
        // lights or object parts.
        bool HandoverFulfilled(HandedLight hl)
        {
            // With no emissive feed, or nothing reported yet, the handover is not fulfilled.
            if (_emissive == null) return false;
            var set = _emissive.PowerFulfilled;
            if (set.Count == 0) return false;
            // Direct key hits are checked first.
            foreach (var k in hl.Keys)
                if (set.Contains(k)) return true;
            // Object parts need a scan of the whole set for each part, comparing transforms and
            // cleaned names.
            foreach (var op in hl.ObjectParts)
                foreach (var o in set)
                    if (o is KeyValuePair<Transform, string> pk && pk.Key == op.Key
                        && CleanMaterialName(pk.Value) == op.Value) return true;
            return false;
        }

        // Whether a proxy material bakes a handover part.
        bool HandoverIsPart(Material proxyMaterial)
        {
            // Uses the same gates as HandoverPower; any failure means the material is not a part.
            if (!_lightOverrides || !_handoverOn || _lightOv == null || proxyMaterial == null
                || !_lightOv.Classes.HasHandovers) return false;
            if (_lightOv.Scene != SafeCurrentScene()) return false;
            EnsureHandover();
            // Uses the atlas part name, so an atlased proxy counts when its slot is a part.
            return _handParts.Count > 0 && _handParts.Contains(PartNameOf(proxyMaterial));
        }

        // The atlas part name on an atlased proxy; its own name on a 1:1 one.
        string PartNameOf(Material proxyMaterial) =>
            _proxies?.AtlasPartName(proxyMaterial) ?? CleanMaterialName(proxyMaterial.name);

        // Whether an ORIGINAL material would bake an atlas slot right now.
        bool AtlasPartWanted(Material original) =>
            _lightOverrides && _lightOv != null && original != null
            && (EmitterGlow(original).x > 0f
                || (_lightOv.Classes.HasHandovers && _lightOv.Classes.IsHandoverPart(CleanMaterialName(original.name))));

        // The baked power for a part, looked up by part name alone; null when there is none.
        List<KeyValuePair<Bounds, Vector4>> HandoverBakedPower(Material proxyMaterial)
        {
            // Returns null under the same gates as HandoverPower.
            if (!_lightOverrides || !_handoverOn || _lightOv == null || proxyMaterial == null
                || !_lightOv.Classes.HasHandovers) return null;
            if (_lightOv.Scene != SafeCurrentScene()) return null;
            EnsureHandover();
            // Only the part name is used as the key, so every instance of a part gets the same
            // list.
            return _handBaked.TryGetValue(PartNameOf(proxyMaterial), out var b) ? b : null;
        }
    }
}
