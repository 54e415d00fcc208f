/*
 * Works out the settings for each scene light and keeps them cached. BuildResolved classifies a
 * Light and finds its override entry. It then layers class, level, variant, rule and entry
 * policies onto a LightResolved through Merge, and finishes by folding in class and path toggles.
 * ResolvedFor caches the results in _resolved and rebuilds a carried light's result when it moves
 * to or from the player. SyncResolvedLights empties the cache when the override, scene, fixture,
 * toggle or power versions move. WriteLightCensus dumps every light to JSON, once per layer, and
 * LightClassifierUpdate runs the classifier once per scene or on Ctrl+F9.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Unity.Collections;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Overlays only the fields the policy sets, so a later call wins over an earlier one.
        /// Intensity and medium are floored at 0, range at 0.01, and reach is clamped to 0..1. A
        /// null policy changes nothing, and a color array shorter than three is ignored.
        /// </summary>
        static void Merge(LightResolved r, LightPolicy p)
        {
            if (p == null) return;
            if (p.Intensity.HasValue) r.Intensity = Mathf.Max(0f, p.Intensity.Value);
            if (p.Color != null && p.Color.Length >= 3)
                r.Color = new Vector3(p.Color[0], p.Color[1], p.Color[2]);
            if (p.Range.HasValue) r.Range = Mathf.Max(0.01f, p.Range.Value);
            if (p.Reach.HasValue) r.Reach = Mathf.Clamp01(p.Reach.Value);
            if (p.Surfaces.HasValue) r.Surfaces = p.Surfaces.Value;
            if (p.Medium.HasValue) r.Medium = Mathf.Max(0f, p.Medium.Value);
            // The nullable is kept as it is, so any policy that sets Shadows makes
            // r.Shadows.HasValue true, which later counts as a change.
            if (p.Shadows.HasValue) r.Shadows = p.Shadows;
            if (p.Disabled.HasValue) r.Disabled = p.Disabled.Value;
        }

        LightResolved BuildResolved(Light l, bool handover = true)
        {
            var (path, pos) = LightIdentity(l);
            var r = new LightResolved();
            var entry = _lightOv.Find(path, l.name, pos);
            // Cleared so that a rule left by an earlier light is not read back as this light's
            // handover rule.
            _matchedRule = null;
            r.Class = ClassifyLight(l, path, out r.Rule);
            LightRule handoverRule = _matchedRule;
            // Entries whose Source starts with "classifier" or equals "fit" are model-judged, and
            // their class never replaces the one computed here.
            bool modelJudged = entry != null && entry.Source != null &&
                (entry.Source.StartsWith("classifier", StringComparison.Ordinal) ||
                 entry.Source == "fit");
            // Any other entry with a class other than "point" replaces the computed class. Only
            // the text before the first slash is used, so "lamp/ceiling" gives "lamp", while a
            // leading slash keeps the whole string. A real change marks Rule as "entry" and drops
            // the handover rule.
            if (entry != null && !modelJudged && !string.IsNullOrEmpty(entry.Class) &&
                entry.Class != "point")
            {
                var cls = entry.Class;
                int slash = cls.IndexOf('/');
                if (slash > 0) cls = cls.Substring(0, slash);
                if (!string.Equals(cls, r.Class, StringComparison.OrdinalIgnoreCase))
                {
                    r.Class = cls;
                    r.Rule = "entry";
                    handoverRule = null;
                }
            }
            // A user entry carrying only default values and this exact reset note counts as
            // neutral. Such a light skips every merge and the handover step. An Intensity of null
            // or 1 both count as default.
            bool entryNeutral = entry != null && entry.Origin == "user" &&
                entry.Intensity.GetValueOrDefault(1f) == 1f && entry.Color == null &&
                entry.Range == null && entry.Shadows == null && !entry.Disabled.GetValueOrDefault() &&
                entry.Reach == null && entry.Surfaces == null && entry.Medium == null &&
                LightOverrides.ShapeCode(entry.Shape) == 0 && !entry.HasOffset &&
                entry.Note == "reset to the game's values";
            if (!entryNeutral)
            {
                // The order sets precedence: global class, level class, variant, matched rule and
                // then the entry, so the entry has the last word.
                Merge(r, _lightOv.Classes.GlobalPolicy(r.Class));
                Merge(r, _lightOv.Classes.LevelPolicy(r.Class));
                Merge(r, VariantPolicy(r.Class));
                Merge(r, handoverRule?.Set);
                r.RuleObject = handoverRule;
                if (entry != null)
                {
                    // The entry's fields go through Merge so that they get the same clamps as the
                    // policies.
                    Merge(r, new LightPolicy { Intensity = entry.Intensity, Color = entry.Color,
                        Range = entry.Range, Reach = entry.Reach, Surfaces = entry.Surfaces,
                        Medium = entry.Medium, Shadows = entry.Shadows, Disabled = entry.Disabled });
                    // A spot's own normal or cone angle is read from the entry as well.
                    if (entry.OwnsGeometry || entry.Normal != null || entry.Angle.HasValue) r.Entry = entry;
                }
                // Callers can pass handover false to leave Handed at its default.
                if (handover) r.Handed = ApplyHandover(l, r, handoverRule);
            }
            // Applied after every merge, so no policy can narrow a player light's reach or turn
            // off its surfaces.
            if (r.Class == "player") { r.Reach = 1f; r.Surfaces = true; }
            // Any value away from 1, white, surfaces on, no shadow override and not disabled, or
            // an attached entry, marks the light as changed.
            r.Changes = r.Entry != null || r.Intensity != 1f || r.Color != Vector3.one ||
                        r.Range != 1f || r.Reach != 1f || !r.Surfaces || r.Medium != 1f ||
                        r.Shadows.HasValue || r.Disabled;

            // Toggles multiply together. A class toggle of 0.5 and one matching path toggle of 0.5
            // give 0.25.
            float tog = ClassToggleFor(r.Class);
            foreach (var f in _lightToggles)
                if (path.IndexOf(f.Key, StringComparison.OrdinalIgnoreCase) >= 0) tog *= f.Value;
            // Solo mode zeroes every non-directional light outside the solo class, and directional
            // lights are never zeroed here.
            if (_classSolo != null && l.type != LightType.Directional &&
                !LightClasses.ClassIs(r.Class, _classSolo))
                tog = 0f;
            r.Toggle = tog;
            return r;
        }
        /// <summary>
        /// Each key is a path substring, matched case-insensitively. A list is used so that several
        /// keys can apply to one light.
        /// </summary>
        readonly List<KeyValuePair<string, float>> _lightToggles =
            new List<KeyValuePair<string, float>>();

        /// <summary>
        /// Multiplies every class toggle whose key ClassIs matches, and gives 1 when none match.
        /// </summary>
        float ClassToggleFor(string cls)
        {
            float t = 1f;
            foreach (var f in _classToggles)
                if (LightClasses.ClassIs(cls, f.Key)) t *= f.Value;
            return t;
        }

        LightResolved ResolveLight(Light l)
        {
            // Returns null on frames when overrides are inactive, so callers then get no
            // resolution.
            if (!_ovActiveThisFrame) return null;
            return ResolvedFor(l);
        }

        LightResolved ResolvedFor(Light l)
        {
            // Builds on the first request for a light and again whenever a carried light's class
            // no longer fits its place in the hierarchy.
            if (!_resolved.TryGetValue(l, out var r) || CarriedChanged(l, r))
                _resolved[l] = r = BuildResolved(l);
            return r;
        }

        bool CarriedChanged(Light l, LightResolved r)
        {
            // Only item and player lights can flip. A light under the player or the camera should
            // be "player", so an item picked up no longer matches and forces a rebuild.
            if (r.Class != "item" && r.Class != "player") return false;
            // A destroyed light keeps its cached result.
            if (l == null) return false;
            Transform t = l.transform;
            Transform p = MonoSingleton<NewMovement>.Instance != null
                ? MonoSingleton<NewMovement>.Instance.transform : null;
            Transform c = _camera != null ? _camera.transform : null;
            bool nowPlayer = (p != null && t.IsChildOf(p)) || (c != null && t.IsChildOf(c));
            return nowPlayer != (r.Class == "player");
        }

        void SyncResolvedLights()
        {
            // -1 stands for no proxies, and 0 for no emissive power source.
            int v = _proxies != null ? _proxies.FixtureVersion : -1;
            int pv = _emissive != null ? _emissive.PowerVersion : 0;
            // A power change drops only the results whose rule has a handover, and other lights
            // stay cached. Keys are collected first because a dictionary can't be changed while it
            // is enumerated.
            if (pv != _resolvedPowerVersion)
            {
                _resolvedPowerVersion = pv;
                if (_lightOv.Classes.HasHandovers)
                {
                    _resolvedDrop.Clear();
                    foreach (var kv in _resolved)
                        if (kv.Value?.RuleObject?.Handover != null) _resolvedDrop.Add(kv.Key);
                    foreach (var l in _resolvedDrop) _resolved.Remove(l);
                }
            }
            // Returns when nothing has changed. Any single change clears the whole cache.
            if (_ovCacheVersion == _lightOv.Version && _resolvedScene == _proxies &&
                _resolvedFixtureVersion == v && _resolvedToggleVersion == _toggleVersion) return;
            bool togChanged = _resolvedToggleVersion != _toggleVersion;
            _ovCacheVersion = _lightOv.Version;
            _resolvedScene = _proxies;
            _resolvedFixtureVersion = v;
            _resolvedToggleVersion = _toggleVersion;
            _resolved.Clear();
            // A toggle change also resets the per-light histories.
            if (togChanged) ResetLightHistories();
        }

        /// <summary>
        /// Looks at the parent and the grandparent. The first one that has renderers decides the
        /// result: up to eight unique "material:mode" strings, or null.
        /// </summary>
        static string[] FixtureMaterials(Light l)
        {
            Transform t = l.transform.parent;
            for (int up = 0; up < 2 && t != null; up++, t = t.parent)
            {
                var rs = t.GetComponentsInChildren<Renderer>(true);
                if (rs.Length == 0) continue;
                // Fixtures with more renderers than 24 report nothing.
                if (rs.Length > 24) return null;
                var names = new List<string>();
                foreach (var r in rs)
                {
                    if (r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                        continue;
                    foreach (var m in r.sharedMaterials)
                    {
                        if (m == null) continue;
                        // Emissive keywords win over everything else. A ULTRAKILL/Master shader
                        // without VERTEX_LIGHTING counts as unlit, and anything else counts as
                        // lit.
                        string mode = m.IsKeywordEnabled("EMISSIVE") || m.IsKeywordEnabled("_EMISSION")
                            ? "emissive"
                            : m.shader != null && m.shader.name == "ULTRAKILL/Master" &&
                              !m.IsKeywordEnabled("VERTEX_LIGHTING")
                                ? "unlit" : "lit";
                        string nm = CleanMaterialName(m.name) + ":" + mode;
                        if (!names.Contains(nm) && names.Count < 8) names.Add(nm);
                    }
                }
                // Returns here even when every renderer was skipped, giving null without climbing
                // further.
                return names.Count > 0 ? names.ToArray() : null;
            }
            return null;
        }

        void WriteLightCensus(string outDir)
        {
            if (!_lightCensus || _proxies == null) return;
            string scene = SafeCurrentScene();
            // HashSet.Add returns false for a repeat, so each output folder and scene pair is
            // written only once.
            if (!_censusDone.Add(outDir + "|" + scene)) return;
            try
            {
                EnsureLightOverrides();
                string savedLayer = _lightOv.Layer;
                // The null entry is the base layer, and each subdirectory of ShippedDir is added
                // as a named layer.
                var layers = new List<string> { null };
                if (Directory.Exists(_lightOv.ShippedDir))
                    layers.AddRange(Directory.GetDirectories(_lightOv.ShippedDir).Select(Path.GetFileName));
                foreach (var layer in layers)
                {
                    // Switching the layer changes what Find and the class policies return for the
                    // rows below.
                    _lightOv.SetLayer(layer);
                    var rows = new List<CensusRow>();
                    foreach (var l in _proxies.Lights)
                    {
                        if (l == null) continue;
                        var (path, pos) = LightIdentity(l);
                        var r = BuildResolved(l);
                        var entry = _lightOv.Find(path, l.name, pos);
                        // Fixture materials are recorded only in base-layer rows.
                        rows.Add(new CensusRow
                        {
                            Path = path,
                            Pos = new[] { LightOverrides.Round(pos.x), LightOverrides.Round(pos.y), LightOverrides.Round(pos.z) },
                            Type = l.type.ToString().ToLowerInvariant(),
                            Range = l.range,
                            Intensity = l.intensity,
                            Dir = l.type == LightType.Point ? null
                                : new[] { LightOverrides.Round(l.transform.forward.x),
                                          LightOverrides.Round(l.transform.forward.y),
                                          LightOverrides.Round(l.transform.forward.z) },
                            Angle = l.type == LightType.Spot ? l.spotAngle : (float?)null,
                            Color = new[] { LightOverrides.Round(l.color.r), LightOverrides.Round(l.color.g), LightOverrides.Round(l.color.b) },
                            Active = l.isActiveAndEnabled,
                            Class = r.Class,
                            Rule = r.Rule,
                            Policy = r.PolicyText(),
                            Entry = entry != null ? entry.Origin : null,
                            Fixture = layer == null ? FixtureMaterials(l) : null,
                            Handover = r.Handed,
                        });
                    }
                    // Stays null when there is no emissive source. Each material's scale and note
                    // come from the current layer's class rules.
                    var mats = _emissive?.Describe().Select(g =>
                    {
                        float scale = _lightOv.Classes.EmitterScale(CleanMaterialName(g.Material), g.Texture, "", out var en);
                        return new
                        {
                            Material = CleanMaterialName(g.Material),
                            g.Texture,
                            g.Triangles,
                            g.Visible,
                            Area = LightOverrides.Round(g.Area),
                            Lum = LightOverrides.Round(g.Lum),
                            Scale = scale,
                            Note = en,
                        };
                    }).ToList();
                    var doc = new
                    {
                        scene,
                        layer,
                        materials = mats,
                        lights = rows.OrderBy(x => x.Class, StringComparer.Ordinal)
                                     .ThenBy(x => x.Path, StringComparer.Ordinal).ToList(),
                    };
                    // Invalid filename characters become underscores, so scene "a:b" with layer
                    // "x" gives "lights_a_b.x.json".
                    string outPath = Path.Combine(outDir, "lights_" +
                        string.Join("_", scene.Split(Path.GetInvalidFileNameChars())) +
                        (layer != null ? "." + layer : "") + ".json");
                    // The invariant culture writes decimals with dots whatever the system locale.
                    File.WriteAllText(outPath, JsonConvert.SerializeObject(doc, Formatting.Indented, new JsonSerializerSettings
                    {
                        Culture = System.Globalization.CultureInfo.InvariantCulture,
                    }));
                    Logger.LogInfo($"Light census: {rows.Count} lights of '{scene}'" +
                        (layer != null ? " (layer " + layer + ")" : "") + " -> " + outPath);
                }
                _lightOv.SetLayer(savedLayer);
                // Cleared so that lights resolve again under the restored layer.
                _resolved.Clear();
            }
            catch (Exception e) { Logger.LogWarning("Light census failed: " + e.Message); }
        }

        void LightClassifierUpdate()
        {
            if (_proxies == null || _emissive == null) return;
            bool f9 = false;
            // The legacy Input API throws InvalidOperationException when it is disabled, and in
            // that case the hotkey simply stays off.
            try { f9 = _keysLive && Input.GetKeyDown(KeyCode.F9) && CtrlHeld(); }
            catch (InvalidOperationException) { }
            string scene = SafeCurrentScene();
            // The automatic run happens once per scene, after deferred proxies are finished and
            // four seconds have passed since the level loaded.
            bool autoRun = _classifyLights && _classifiedScene != scene &&
                _proxies.DeferredCount == 0 && Time.timeSinceLevelLoad > 4f;
            if (f9 || autoRun)
            {
                // The scene is recorded before running, so a failing run is not retried every
                // frame.
                _classifiedScene = scene;
                try { ClassifyLights(scene); }
                catch (Exception e) { Logger.LogError($"Light classifier failed: {e}"); }
            }
        }

        /// <summary>
        /// A case-insensitive substring test with words expected in lowercase, so it also matches
        /// inside longer words, as "lamp" does in "clamp".
        /// </summary>
        static bool HasWord(string s, params string[] words)
        {
            s = s.ToLowerInvariant();
            foreach (var w in words) if (s.Contains(w)) return true;
            return false;
        }
    }
}
