/*
 * Runs a benchmark tour of one level and switches render settings for A/B variants. RunTour reads
 * the teleport menu, picks stops and reloads the level before every stop after the first. At each
 * stop it teleports and recovers from spots with no ground below. It then picks open headings with
 * TourYaws and saves one screenshot per view and mode through SaveScreen, filling the
 * ScenarioResult. ApplyBenchVariant parses "mode+key=value" specs into settings objects and Plugin
 * fields by reflection. SaveVariantState and RestoreVariantState snapshot and put back those
 * objects, plus the Plugin fields that ApplyBenchVariant recorded the first time it overrode them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;
using UnityEngine.UI;
using UltraRT.Bench;
using Debug = UnityEngine.Debug;

namespace UltraRT {
    public partial class Plugin : BaseUnityPlugin {
        /// <summary>
        /// Casts eight horizontal rays at 45° steps from baseYaw, each up to 80 m, and greedily
        /// keeps the longest ones that are at least 60° apart. Neighbours 45° apart always reject
        /// each other, so at most four headings come back, even when views is larger; views of zero
        /// or less counts as 1.
        /// </summary>
        private static List<float> TourYaws(Vector3 eye, float baseYaw, int views) {
            // All layers except layer 2.
            const int envMask = ~0x4;
            var ranked = new List<(float yaw, float dist)>();
            for (int i = 0; i < 8; i++) {
                float yaw = i * 45f;
                Vector3 dir = Quaternion.Euler(0, baseYaw + yaw, 0) * Vector3.forward;
                // A miss counts as the full 80 m, so directions that open onto space rank first.
                float d = Physics.Raycast(eye, dir, out var h, 80f, envMask, QueryTriggerInteraction.Ignore) ? h.distance : 80f;
                ranked.Add((yaw, d));
            }
            var sel = new List<float>();
            // Example with views=3 and distances 0°:80, 45°:80, 180°:50, 270°:40: 0 is kept, 45 is
            // dropped (45 < 60), then 180 and 270 are kept, giving offsets [0, 180, 270].
            foreach (var c in ranked.OrderByDescending(c => c.dist).ThenBy(c => c.yaw)) {
                if (sel.Count >= Mathf.Max(1, views)) break;
                if (!sel.Any(p => Mathf.Abs(Mathf.DeltaAngle(p, c.yaw)) < 60f)) sel.Add(c.yaw);
            }
            // Sorting the offsets numbers the views clockwise from the entry's heading. The
            // returned yaws are baseYaw plus the offset and are not wrapped into 0..360.
            sel.Sort();
            return sel.Select(o => baseYaw + o).ToList();
        }
        private System.Collections.IEnumerator RunTour(Scenario sc, ScenarioResult sr, string outDir) {
            var spec = sc.Tour ?? new TourSpec();
            // Returns before touching sr at all, so a run without screenshots records no tour
            // data.
            if (_benchNoShots) {
                Logger.LogInfo("Benchmark: tour '" + sc.Name + "' skipped (no screenshots in this run)");
                yield break;
            }
            sr.Load = "tour";
            sr.Tour = new List<TourStop>();
            // The key is kept because _level is replaced after every reload.
            string key = _level?.Key;
            var entries = new List<PoseLoader.TeleportEntry>();
            // Opens the menu once only to list its entries, then closes it again before any stop
            // is visited.
            yield return PoseLoader.OpenTeleportMenu(entries);
            PoseLoader.CloseTeleportMenu();
            // Stop indices refer to this sorted list, not to menu order: "First Room" comes first,
            // the rest follow in ordinal order. Only, the log and the file names all use these
            // indices.
            var names = entries.Select(e => e.Name).OrderBy(n => n == "First Room" ? 0 : 1).ThenBy(n => n, StringComparer.Ordinal).ToList();
            Logger.LogInfo($"Benchmark: tour '{sc.Name}': the teleport menu lists {names.Count} entries: "
                            + string.Join("; ", names.Select((n, i) => $"stop {i} '{n}'")));
            // "First Room" is visited only when Start is set.
            var order = Enumerable.Range(0, names.Count).Where(i => spec.Start || names[i] != "First Room").ToList();
            if (spec.Only != null && spec.Only.Count > 0) order = order.Where(spec.Only.Contains).ToList();
            if (spec.Max > 0 && order.Count > spec.Max) {
                var sub = new List<int>();
                // Picks Max indices spread evenly across order. Example: 10 candidates and Max 4
                // give positions round(i*9/3) = 0, 3, 6, 9. With Max 1 the divisor is clamped to
                // 1, so only order[0] is taken.
                for (int i = 0; i < spec.Max; i++) sub.Add(order[Mathf.RoundToInt((float)i * (order.Count - 1) / Mathf.Max(1, spec.Max - 1))]);
                order = sub.Distinct().ToList();
            }
            if (order.Count == 0) Logger.LogWarning("Benchmark: tour '" + sc.Name + "': nothing to visit");
            // The first stop uses the level the caller already loaded. Every later stop reloads it
            // first.
            bool fresh = true;
            foreach (int index in order) {
                float t0 = Time.realtimeSinceStartup;
                if (!fresh) {
                    // The scene must be rebuilt between stops
                    GameControl.ReleaseControl();
                    yield return LoadLevel(sc);
                    _level = new LevelState { Key = key, Spawn = GameControl.CurrentPose() };
                }
                fresh = false;
                // Stops navigate with the benchmark mode off. Modes are switched on only for
                // warming and shooting.
                ApplyBenchMode("off");
                yield return PoseLoader.OpenTeleportMenu(entries);
                // Resolve the entry fresh from the reloaded menu: when the same name appears more than once, skip the occurrences that come before this one
                string name = names[index];
                // Example: with names ["A", "B", "B"] and index 2, seen is 1, so the second "B"
                // entry is used.
                int seen = names.Take(index).Count(n => n == name);
                var te = entries.Where(e => e.Name == name).Skip(seen).FirstOrDefault();
                // A stop that can't be resolved or teleported to is left out of sr.Tour entirely.
                if (te == null || !PoseLoader.Teleport(te)) {
                    PoseLoader.CloseTeleportMenu();
                    Logger.LogWarning($"Benchmark: tour stop {index} '{name}' is not in the teleport menu after the reload ({string.Join("; ", entries.Select(e => e.Name))}); skipped");
                    continue;
                }
                // One frame lets the teleport take effect before the pose is read.
                yield return null;
                var pose = GameControl.CurrentPose();
                Logger.LogInfo($"Benchmark: tour stop {index}: '{name}' at ({pose.Position.x:F1}, {pose.Position.y:F1}, {pose.Position.z:F1}), facing {pose.Yaw:F0}");
                GameControl.TakeControl(pose);
                GameControl.HideLevelTitle();
                // The pose is re-applied every frame for 0.5 s plus Settle. A negative Settle
                // counts as 0.
                float until = Time.realtimeSinceStartup + 0.5f + Mathf.Max(0f, spec.Settle);
                while (Time.realtimeSinceStartup < until) {
                    GameControl.SetPose(pose);
                    GameControl.HideCheatPanels();
                    yield return null;
                }
                // An entry can lie over the void; a stop there would screenshot the backdrop.
                // Reload, give the game 40 seconds to place the player, and take the position from where it lands
                if (TourInVoid(pose.Position)) {
                    Logger.LogInfo($"Benchmark: tour stop {index}: no ground under '{name}': reloading and letting the game place the player");
                    GameControl.ReleaseControl();
                    yield return LoadLevel(sc);
                    _level = new LevelState { Key = key, Spawn = GameControl.CurrentPose() };
                    ApplyBenchMode("off");
                    // The wait is real time, capped at 40 seconds. It ends early only
                    // after more than 1 s of unbroken ground contact, and leaving the ground
                    // restarts the count.
                    float give = Time.realtimeSinceStartup + 40f;
                    // A value of -1 means the player is not touching ground. Otherwise it holds
                    // the real time when the current contact began.
                    float grounded = -1f;
                    while (Time.realtimeSinceStartup < give) {
                        GameControl.HideCheatPanels();
                        // On ground for more than a second
                        if (TourGroundBelow(GameControl.CurrentPose().Position, 3f)) {
                            if (grounded < 0f) grounded = Time.realtimeSinceStartup;
                            else if (Time.realtimeSinceStartup - grounded > 1f) break;
                        } else grounded = -1f;
                        yield return null;
                    }
                    // The stop continues from wherever the game placed the player, with the pitch
                    // flattened to level.
                    pose = GameControl.CurrentPose();
                    pose.Pitch = 0f;
                    // The stop is skipped when the 40 s ran out without contact, or when the
                    // landing spot still has no ground within 60 m.
                    if (grounded < 0f || TourInVoid(pose.Position)) {
                        Logger.LogWarning($"Benchmark: tour stop {index} '{name}' has no level around it (still no ground after 40 s); skipped");
                        continue;
                    }
                    Logger.LogInfo($"Benchmark: tour stop {index}: landed at ({pose.Position.x:F1}, {pose.Position.y:F1}, {pose.Position.z:F1})");
                    GameControl.TakeControl(pose);
                    until = Time.realtimeSinceStartup + 1.5f;
                    while (Time.realtimeSinceStartup < until) {
                        GameControl.SetPose(pose);
                        GameControl.HideCheatPanels();
                        yield return null;
                    }
                }
                // Walk a little forward from the entry's spot
                if (spec.Step > 0f) {
                    Vector3 from = pose.Position;
                    Vector3 dir = Quaternion.Euler(0, pose.Yaw, 0) * Vector3.forward;
                    for (float d = 0f; d < spec.Step; ) {
                        d = Mathf.Min(spec.Step, d + 8f * Time.unscaledDeltaTime);
                        pose.Position = from + dir * d;
                        GameControl.SetPose(pose);
                        GameControl.HideCheatPanels();
                        yield return null;
                    }
                    Logger.LogInfo($"Benchmark: tour stop {index}: stepped {spec.Step:0.#} m forward to ({pose.Position.x:F1}, {pose.Position.y:F1}, {pose.Position.z:F1})");
                    until = Time.realtimeSinceStartup + 1.5f;
                    while (Time.realtimeSinceStartup < until) {
                        GameControl.SetPose(pose);
                        GameControl.HideCheatPanels();
                        yield return null;
                    }
                }
                // Warm the proxies once per stop (not per view, not per mode): the views at one stop share a scene.
                string warmMode = sc.Modes.FirstOrDefault(m => m != "off");
                if (warmMode != null && _proxies != null) {
                    ApplyBenchMode(warmMode);
                    float stopUntil = Time.realtimeSinceStartup + 5f;
                    int frames = 0;
                    // Runs for at least 30 frames, then keeps going while proxies are deferred or
                    // spawns are pending. The 5 s limit ends the loop either way.
                    while (Time.realtimeSinceStartup < stopUntil && (frames++ < 30 || _proxies.DeferredCount > 0 || Patches.PendingSpawns.Count > 0)) {
                        GameControl.SetPose(pose);
                        GameControl.HideCheatPanels();
                        yield return null;
                    }
                    yield return WaitForRR();
                    ApplyBenchMode("off");
                }
                // Hold the eye point and sweep the heading
                Vector3 here = GameControl.Cam != null ? GameControl.Cam.transform.position : pose.Position;
                var yaws = TourYaws(here, pose.Yaw, spec.Views);
                var stop = new TourStop { Index = index, Name = name, Position = new[] { pose.Position.x, pose.Position.y, pose.Position.z } };
                // Each view: spawn the effects, then shoot every mode
                for (int vi = 0; vi < yaws.Count; vi++) {
                    // Every view uses the tour's fixed Pitch and the stop's position. Only the
                    // heading changes between views.
                    var view = new CamPose(pose.Position, yaws[vi], spec.Pitch);
                    // Example: stop 3, view 1 gives "<name>-s03-v1". The stop index is zero-padded
                    // to two digits.
                    string prefix = $"{Sanitize(sc.Name)}-s{index:00}-v{vi}";
                    GameControl.SetPose(view);
                    GameControl.HideLevelTitle();
                    if (sc.Effects != null) {
                        yield return null; // let the new pose land before spawning
                        EffectSpawner.Spawn(sc.Effects, false);
                        // Effects are spawned again for every view. The first view waits at least
                        // 1.5 s, later views wait only ShotDelay.
                        float ft = Time.realtimeSinceStartup + Mathf.Max(vi == 0 ? 1.5f : 0f, sc.Effects.ShotDelay);
                        while (Time.realtimeSinceStartup < ft) {
                            GameControl.SetPose(view);
                            GameControl.HideCheatPanels();
                            yield return null;
                        }
                    }
                    // The view probe is logged at most once per view, for the first mode that is
                    // not "off".
                    bool probedView = false;
                    foreach (string mode in sc.Modes) {
                        ApplyBenchMode(mode);
                        yield return WaitForRR();
                        for (int i = 0; i < 12; ++i) {
                            GameControl.SetPose(view);
                            GameControl.HideCheatPanels();
                            yield return null;
                        }
                        // The base mode before any "+variant" suffix decides whether auto exposure
                        // applies. If it does, 0.6 s is added so exposure can adapt.
                        float waitEnd = Time.realtimeSinceStartup + Mathf.Max(0f, sc.ShotSettle) + (AutoExposureFor(mode.Split('+')[0]) ? 0.6f : 0f); // settle + adapt
                        while (Time.realtimeSinceStartup < waitEnd) { GameControl.HideCheatPanels(); yield return null; }
                        if (AutoExposureFor(mode.Split('+')[0]))
                            Logger.LogInfo($"Benchmark: '{sc.Name}' stop {index} view {vi} {mode}: {ExposureSummary()}");
                        // Capturing after the end of the frame makes the screenshot contain the
                        // finished image.
                        yield return new WaitForEndOfFrame();
                        string file = prefix + "_0.0s_" + Sanitize(mode) + ".png";
                        SaveScreen(Path.Combine(outDir, file), spec.Scale);
                        sr.Screenshots.Add(file);
                        if (SceneProxies.ViewProbe && _proxies != null && mode != "off" && !probedView) {
                            probedView = true;
                            Logger.LogInfo($"  view probe: stop {index} view {vi}");
                            foreach (var line in _proxies.DescribeView(GameControl.Cam != null ? GameControl.Cam.cam : null, 30f, 2000f, 80))
                                Logger.LogInfo("  view probe: " + line);
                        }
                        yield return null;
                    }
                    // Yaws and view stems are recorded only once every mode of the view has been
                    // shot. A stem leaves out the mode, and each file name adds "_" plus the
                    // sanitized mode to it.
                    stop.Yaws.Add(yaws[vi]);
                    stop.Views.Add(prefix + "_0.0s");
                }
                ApplyBenchMode("off");
                // The time covers the whole stop from t0, including any reloads, waits and shots.
                stop.LoadSeconds = Time.realtimeSinceStartup - t0;
                sr.Tour.Add(stop);
            }
            // Counts only the stops that were actually added, so skipped stops don't appear.
            sr.LoadDetail = $"{sr.Tour.Count} stops, {sr.Tour.Sum(s => s.Views.Count)} views";
            WriteLightCensus(outDir);
            WriteEnemySurvey(outDir);
            sr.Lights = _lightCount;
            // Falls back to 0 when there are no proxies or no acceleration structure.
            sr.Instances = (int?)_proxies?.Rtas?.GetInstanceCount() ?? 0;
        }

        // Whether anything solid is below the point within dist (the player is excluded)
        private static bool TourGroundBelow(Vector3 p, float dist) {
            // The ray starts 0.5 m above p and reaches dist below it, so ground just above the
            // feet also counts. Triggers are ignored and every layer is tested.
            var player = GameControl.PlayerTransform;
            // The shared TourHits buffer limits how many hits are examined. Its order isn't sorted
            // by distance, so every hit is checked.
            int n = Physics.RaycastNonAlloc(p + Vector3.up * 0.5f, Vector3.down, TourHits, dist + 0.5f, ~0, QueryTriggerInteraction.Ignore);
            for (int i = 0; i < n; i++) {
                var col = TourHits[i].collider != null ? TourHits[i].collider.transform : null;
                // Hits on the player's own hierarchy are passed over. The first other collider
                // makes the result true.
                if (col == null || (player != null && col.IsChildOf(player))) continue;
                return true;
            }
            return false;
        }

        // No ground within 60 m below the point
        private static bool TourInVoid(Vector3 p) {
            return !TourGroundBelow(p, 60f);
        }

        /// <summary>
        /// The scale is clamped to 0.1–1 and each side to at least 16 px. Example: 1920×1080 at 0.5
        /// gives 960×540. At scale 1 or above, the full capture is written directly.
        /// </summary>
        private static void SaveScreen(string path, float scale) {
            var full = ScreenCapture.CaptureScreenshotAsTexture();
            try {
                int w = Mathf.Max(16, Mathf.RoundToInt(full.width * Mathf.Clamp(scale, 0.1f, 1f)));
                int h = Mathf.Max(16, Mathf.RoundToInt(full.height * Mathf.Clamp(scale, 0.1f, 1f)));
                if (w >= full.width) { File.WriteAllBytes(path, full.EncodeToPNG()); return; }
                // Downscales with a bilinear blit into a temporary render texture, reads it back,
                // then puts back the active render texture it replaced.
                var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32);
                var prev = RenderTexture.active;
                full.filterMode = FilterMode.Bilinear;
                Graphics.Blit(full, rt);
                RenderTexture.active = rt;
                var small = new Texture2D(w, h, TextureFormat.RGB24, false);
                small.ReadPixels(new Rect(0, 0, w, h), 0, 0);
                small.Apply();
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                File.WriteAllBytes(path, small.EncodeToPNG());
                UnityEngine.Object.Destroy(small);
            } finally {
                // The full-size capture is destroyed even when encoding or writing throws.
                UnityEngine.Object.Destroy(full);
            }
        }

        /// <summary>
        /// Records the value of every public instance field of each target, keyed by the same group
        /// names that ApplyBenchVariant accepts. _relightForce is stored under "relight". "dn" and
        /// "up" appear only when those components exist.
        /// </summary>
        private Dictionary<string, Dictionary<FieldInfo, object>> SaveVariantState() {
            var s = new Dictionary<string, Dictionary<FieldInfo, object>>();
            foreach (var kv in VariantTargets())
                s[kv.Key] = kv.Value.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                    .ToDictionary(f => f, f => f.GetValue(kv.Value));
            s["relight"] = new Dictionary<FieldInfo, object> { { typeof(Plugin).GetField("_relightForce", BindingFlags.Instance | BindingFlags.NonPublic), _relightForce } };
            return s;
        }
        /// <summary>
        /// Writes back only the groups present in the snapshot. It then replays and clears the
        /// Plugin fields recorded by ApplyBenchVariant, so the next variant starts its record
        /// afresh. Light variants and temporal histories are reset last.
        /// </summary>
        private void RestoreVariantState(Dictionary<string, Dictionary<FieldInfo, object>> s) {
            foreach (var kv in VariantTargets())
                if (s.TryGetValue(kv.Key, out var fields))
                    foreach (var f in fields) f.Key.SetValue(kv.Value, f.Value);
            // Expects a snapshot from SaveVariantState: the "relight" entry must exist.
            _relightForce = (bool)s["relight"].Values.First();
            foreach (var kv in _variantPluginRestore) kv.Key.SetValue(this, kv.Value);
            _variantPluginRestore.Clear();
            RestoreLightVariants();
            ResetHistories();
        }
        /// <summary>
        /// The keys are the group prefixes accepted by "&lt;group&gt;.&lt;field&gt;=" options.
        /// </summary>
        private IEnumerable<KeyValuePair<string, object>> VariantTargets() {
            yield return new KeyValuePair<string, object>("ls", _lightSamplingSettings);
            yield return new KeyValuePair<string, object>("cache", _cacheSettings);
            yield return new KeyValuePair<string, object>("refl", _reflSettings);
            yield return new KeyValuePair<string, object>("em", _emissiveSettings);
            yield return new KeyValuePair<string, object>("ae", _aeSettings);
            if (_denoiser != null) yield return new KeyValuePair<string, object>("dn", _denoiser.Settings);
            if (_upsampler != null) yield return new KeyValuePair<string, object>("up", _upsampler.Settings);
            yield return new KeyValuePair<string, object>("vol", _volSettings);
            yield return new KeyValuePair<string, object>("mat", MaterialMaps.Settings);
            yield return new KeyValuePair<string, object>("lava", SceneProxies.Lava);
            yield return new KeyValuePair<string, object>("fx", _effectSettings);
            yield return new KeyValuePair<string, object>("pl", _particleSettings);
            yield return new KeyValuePair<string, object>("shaft", _shaftSettings);
            yield return new KeyValuePair<string, object>("trans", SceneProxies.Transparents);
            yield return new KeyValuePair<string, object>("caustics", SceneProxies.Caustics);
            yield return new KeyValuePair<string, object>("water", _waterImpulseSettings);
            yield return new KeyValuePair<string, object>("wet", _wetSettings);
            yield return new KeyValuePair<string, object>("vfx", _vfxSettings);
            yield return new KeyValuePair<string, object>("ptx", _ptSettings);
            yield return new KeyValuePair<string, object>("fxg", _fxgSettings);
            yield return new KeyValuePair<string, object>("eg", _enemyGlowSettings);
            yield return new KeyValuePair<string, object>("veil", SceneProxies.Veils);
            yield return new KeyValuePair<string, object>("unlit", SceneProxies.Unlit);
            yield return new KeyValuePair<string, object>("glass", SceneProxies.Glass);
            yield return new KeyValuePair<string, object>("sg", _sgSettings);
        }
        private void ResetHistories() {
            // Null-conditional calls skip components that were never created.
            _denoiser?.Reset(); _lightSampling?.Reset(); _reflFilter?.Reset(); _volumetrics?.Reset(); _autoExposure?.Reset();
        }
        /// <summary>
        /// The spec is the mode followed by "+"-separated options, and the mode part is returned.
        /// Example: "rt+refl=0+dn.sigma=2" turns reflections off, sets the denoiser field sigma
        /// from "2" and returns "rt". A bare option such as "refl" means "1".
        /// </summary>
        private string ApplyBenchVariant(string spec) {
            var parts = spec.Split('+');
            foreach (var opt in parts.Skip(1)) {
                // Only the text between the first and second "=" is used as the value.
                var kv = opt.Split('=');
                string k = kv[0].Trim();
                string v = kv.Length > 1 ? kv[1].Trim() : "1";
                // Anything other than exactly "0", "off" or "false" counts as on. The test is
                // case-sensitive.
                bool on = v != "0" && v != "off" && v != "false";
                // Only the switch is case-insensitive. Group and field names in the default branch
                // are compared as typed.
                switch (k.ToLowerInvariant()) {
                case "lights":
                    // ReSTIR was removed; old specs fall back to ris with a warning
                    if (v == "restir") Logger.LogWarning("Burst: lights=restir: ReSTIR was removed on 2026-11-19; using ris");
                    // Any value other than "ref" selects Ris.
                    _lightSamplingSettings.mode = v == "ref" ? LightSamplingMode.Reference : LightSamplingMode.Ris;
                    break;
                case "cache":
                    // Any value other than "off" or "primary" selects Bounce.
                    if (v == "off") _cacheSettings.mode = RadianceCacheMode.Off;
                    else _cacheSettings.mode = v == "primary" ? RadianceCacheMode.Primary : RadianceCacheMode.Bounce;
                    break;
                case "refl":
                    _reflSettings.enabled = on; break;
                case "emissive":
                    _emissiveSettings.enabled = on; break;
                case "relight":
                    _relightForce = on; break;
                case "taau":
                    // Without an upsampler the option is ignored rather than failing.
                    if (_upsampler == null) break; _upsampler.Settings.enabled = on; break;
                case "vol":
                    _volSettings.enabled = on; break;
                default:
                    // Low-level overrides used by the benchmarks: lc.<field>=, plugin.<field>=, or <group>.<field>=
                    int dot = k.IndexOf('.');
                    if (dot > 0 && k.Substring(0, dot) == "lc") { ApplyLightVariant(k.Substring(dot + 1), v); break; }
                    if (dot > 0 && k.Substring(0, dot) == "plugin") {
                        var f = typeof(Plugin).GetField(k.Substring(dot + 1), BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        if (f == null) throw BenchVariantError($"no Plugin field '{k.Substring(dot + 1)}' (variant '{opt}')");
                        // Only the first override records the original value, so repeated
                        // overrides still restore the value from before the variant.
                        if (!_variantPluginRestore.ContainsKey(f)) _variantPluginRestore[f] = f.GetValue(this);
                        SetField(this, f.Name, v); break;
                    }
                    // Options without a dot have no group, land here with a null target and fail.
                    object target = dot > 0 ? VariantTargets().FirstOrDefault(t => t.Key == k.Substring(0, dot)).Value : null;
                    if (target == null) throw BenchVariantError($"unknown variant '{opt}'");
                    SetField(target, k.Substring(dot + 1), v);
                    break;
                }
            }
            ResetHistories();
            return parts[0];
        }
        /// <summary>
        /// Logs the error and returns the exception; the caller throws it.
        /// </summary>
        private Exception BenchVariantError(string message) {
            Logger.LogError("Benchmark variant: " + message + ". The scenario fails: a removed or misspelt switch would run as a no-op A/B.");
            return new ArgumentException("bench variant: " + message);
        }

        /// <summary>
        /// Supports bool, int, float, enum and string fields. Numbers are parsed with the invariant
        /// culture, so "0.5" reads the same in any locale. Enum names match case-insensitively. A
        /// bool is true unless the value is "0", "false" or "off".
        /// </summary>
        private void SetField(object o, string name, string value) {
            var f = o.GetType().GetField(name, BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
            if (f == null) throw BenchVariantError($"no field '{name}' on {o.GetType().Name}");
            object v;
            if (f.FieldType == typeof(bool)) v = value != "0" && value != "false" && value != "off";
            else if (f.FieldType == typeof(int)) v = int.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else if (f.FieldType == typeof(float)) v = float.Parse(value, System.Globalization.CultureInfo.InvariantCulture);
            else if (f.FieldType.IsEnum) v = Enum.Parse(f.FieldType, value, true);
            else if (f.FieldType == typeof(string)) v = value;
            else throw BenchVariantError($"field '{name}' has unsupported type {f.FieldType.Name}");
            f.SetValue(o, v);
        }
    }
}
