/*
 * Builds two lighting outputs for a scene as JSON override files plus Markdown reports under the
 * BepInEx root. WriteClassification turns classifier results into an override file of fixes and a
 * summary. RunLightFit is a coroutine that picks the brightest in-view lights and renders the view
 * several times. It renders once with all lights, once with each chosen light skipped through
 * _fitSkip, and once more with all lights. Each render is averaged by FitMeasure from traces the
 * auto-exposure pass records. The differences become per-light contributions in a pose stored per
 * scene, and SolveLightFit fits per-light linear RGB scales across all stored poses and folds them
 * into the current overrides.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using TMPro;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Only infos with a non-null Entry become fixes in the JSON; the rest appear in the report
        /// only, as counts and, when they carry a Note, in the notes list.
        /// </summary>
        void WriteClassification(string scene, List<LightInfo> infos, int emissiveTris, double ms)
        {
            var dir = Path.Combine(Paths.BepInExRootPath, "ultrart", "lights", "classified");
            Directory.CreateDirectory(dir);
            var file = new LightOverrideFile
            {
                Scene = scene,
                Note = $"Light classifier output (UltraRT {DateTime.Now:yyyy-MM-dd}; docs/lighting-overrides.md). Mechanical fixes only; review before shipping.",
                Lights = infos.Where(i => i.Entry != null).Select(i => i.Entry).OrderBy(e => e.Path, StringComparer.Ordinal).ToList()
            };
            // The classifier and the fit use the same FileName but write to different folders,
            // classified and fit, so neither output replaces the other.
            string jsonPath = Path.Combine(dir, LightOverrides.FileName(scene));
            File.WriteAllText(jsonPath, LightOverrides.Serialize(file));

            var sb = new StringBuilder();
            sb.AppendLine($"# Light classification: {scene}");
            sb.AppendLine();
            sb.AppendLine($"{infos.Count} lights tracked, {emissiveTris} emissive triangles; {file.Lights.Count} fixes; {ms:F0} ms.");
            sb.AppendLine();
            sb.AppendLine("| Class | Lights | Fixed | Off at load | Scripted | Taste |");
            sb.AppendLine("|---|---|---|---|---|---|");
            // Groups by Class with null shown as "?", largest group first; the Scripted column
            // counts any tag starting with "scripted" plus the exact tag "animated".
            foreach (var g in infos.GroupBy(i => i.Class ?? "?").OrderByDescending(g => g.Count()))
                sb.AppendLine($"| {g.Key} | {g.Count()} | {g.Count(i => i.Entry != null)} | {g.Count(i => i.Tags.Contains("off-at-load"))} | {g.Count(i => i.Tags.Any(t => t.StartsWith("scripted") || t == "animated"))} | {g.Count(i => i.Tags.Contains("taste"))} |");
            sb.AppendLine();
            sb.AppendLine("## Changes");
            sb.AppendLine();
            sb.AppendLine("| Light | Class | Change | Confidence | Tags |");
            sb.AppendLine("|---|---|---|---|---|");
            foreach (var i in infos.Where(i => i.Entry != null).OrderBy(i => i.Class).ThenBy(i => i.Path))
                sb.AppendLine($"| `{i.Path}` | {i.Class} | {i.Fix} | {i.Confidence:F2} | {string.Join(", ", i.Tags)} |");
            sb.AppendLine();
            sb.AppendLine("## Unchanged (notes)");
            sb.AppendLine();
            // Leaves out lights that got a fix, lights with no note and class "player/effect",
            // then keeps the first 400 after sorting by class and path.
            foreach (var i in infos.Where(i => i.Entry == null && i.Note != null && i.Class != "player/effect").OrderBy(i => i.Class).ThenBy(i => i.Path).Take(400))
                sb.AppendLine($"- `{i.Path}` ({i.Class}): {i.Note}" + (i.Tags.Count > 0 ? $" [{string.Join(", ", i.Tags)}]" : ""));
            File.WriteAllText(Path.Combine(dir, scene + ".report.md"), sb.ToString());

            // Uses the same grouping and order as the summary table, condensed into one log line.
            string mix = string.Join(", ", infos.GroupBy(i => i.Class ?? "?").OrderByDescending(g => g.Count()).Select(g => $"{g.Key} {g.Count()}"));
            Logger.LogInfo($"Light classifier '{scene}': {infos.Count} lights ({mix}); {file.Lights.Count} fixes -> {jsonPath} ({ms:F0} ms)");
            Toast($"Classified {infos.Count} lights: {file.Lights.Count} fixes -> {jsonPath}");
        }

        /// <summary>
        /// Must run as a coroutine, because each FitMeasure is yielded so its frames render between
        /// readings. The scenario's LightFitLights sets how many lights are measured.
        /// </summary>
        IEnumerator RunLightFit(Bench.Scenario sc)
        {
            // Measure under whichever relight mode the scenario picked (normally "relight").
            string fitMode = sc.Modes.FirstOrDefault(m => m.Split('+', StringSplitOptions.None)[0] == "relight") ?? "relight";
            // fitMode is the scenario's first mode whose part before '+' is "relight", applied
            // whole, such as "relight+x"; plain "relight" is used only when none matches.
            ApplyBenchMode(fitMode);
            // Lets the new mode settle for 10 frames before the camera checks below.
            for (int i = 0; i < 10; i++) { Bench.GameControl.HideCheatPanels(); yield return null; }
            // Stops with a warning instead of measuring, since FitMeasure needs _autoExposure to
            // record its trace.
            if (_camera == null || _autoExposure == null) { Logger.LogWarning("Light fit: no camera / auto exposure"); yield break; }
            string scene = SafeCurrentScene();

            var pose = new FitPose { Name = sc.Name };
            Vector3 camPos = _camera.transform.position;
            var planes = GeometryUtility.CalculateFrustumPlanes(_camera);
            var near = new List<(Light, float)>();
            for (int j = 0; j < _lightCount; j++)
            {
                var l = _packedLights[j];
                // The cull and falloff below need a centre and a range, so directional lights are
                // left out.
                if (l == null || l.type == LightType.Directional) continue;
                if (_proxies != null && !_proxies.IsBuildLight(l)) continue;
                // Each light owns four consecutive Vector4 entries in _lightData; a w above 0.5 in
                // the second one excludes the light from measurement.
                if (_lightData[j * 4 + 1].w > 0.5f) continue;
                var d0 = _lightData[j * 4];
                // Range is twice the stored w, and the frustum test uses a box that reaches range
                // in every direction from the centre.
                var range = 2f * d0.w;
                var center = new Vector3(d0.x, d0.y, d0.z);
                if (!GeometryUtility.TestPlanesAABB(planes, new Bounds(center, Vector3.one * 2f * range))) continue;
                var d1 = _lightData[j * 4 + 1];
                // Estimates on-screen strength as the Rec. 709 luminance of the colour times
                // range² / (range² + gap²), where gap is the camera's distance beyond the range.
                // For range 5 at distance 15 the gap is 10 and the factor is 25 / 125 = 0.2;
                // inside the range the factor is 1.
                float apparent = (0.2126f * d1.x + 0.7152f * d1.y + 0.0722f * d1.z) * range * range / (range * range + Mathf.Max(0f, Vector3.Distance(center, camPos) - range) * Mathf.Max(0f, Vector3.Distance(center, camPos) - range));
                near.Add((l, apparent));
            }
            // Brightest estimate first; at least one light is measured even when LightFitLights is
            // zero or negative.
            var chosen = near.OrderByDescending(x => x.Item2).Take(Math.Max(1, sc.LightFitLights)).Select(x => x.Item1).ToList();
            Logger.LogInfo($"Light fit '{sc.Name}': {near.Count} lights reach the view, measuring {chosen.Count}");

            // A one-element array carries the reading back, since an iterator method cannot take
            // an out parameter.
            var mbox = new Vector3[1];
            yield return FitMeasure(mbox);
            pose.Base = mbox[0];
            // Game and the display values come from the fields set by the base run just above;
            // later FitMeasure calls overwrite those fields, but this method does not read them
            // again.
            pose.Game = _fitGame;
            pose.DispRt = _fitDispRt;
            pose.DispGame = _fitDispGame;

            var without = new List<(Light, Vector3)>();
            foreach (var l in chosen)                      // one extra render each, not N+2
            {
                if (l == null) continue;
                // _fitSkip names the one light left out while FitMeasure renders, and it is
                // cleared before the next light, so no more than one light is missing at a time.
                _fitSkip = l;
                yield return FitMeasure(mbox);
                _fitSkip = null;
                without.Add((l, mbox[0]));
            }

            // Measure again with every light back on; the repeat shows how far the base drifted.
            yield return FitMeasure(mbox);
            pose.BaseEnd = mbox[0];

            // The base runs sit at both ends of the sequence, so with three lights they fall at
            // slots 0 and 4 and the skipped runs at slots 1 to 3. Light i therefore reads the
            // interpolated base at fraction (i + 1) / 4.
            for (int i = 0; i < without.Count; i++)
            {
                var (l, skippedReading) = without[i];
                if (l == null) continue;
                // The base drifts while the lights are measured one by one: interpolate it to each
                // measurement's own time.
                Vector3 at = Vector3.Lerp(pose.Base, pose.BaseEnd, (i + 1f) / (without.Count + 1f));
                var (path, pos) = LightIdentity(l);
                // The deficit is what the light adds at its current scale: the base at that moment
                // minus the reading taken without it.
                var deficit = at - skippedReading;
                pose.Lights.Add(new FitLight { Key = LightOverrides.KeyOf(path, pos), Path = path,
                    Name = LightOverrides.NormalizedName(l.name), Type = l.type.ToString().ToLowerInvariant(), Pos = pos, Contribution = deficit });
                Logger.LogInfo(FormattableString.Invariant($"Light fit '{sc.Name}': {path} share ({deficit.x:F4}, {deficit.y:F4}, {deficit.z:F4}) of ({at.x:F4}, {at.y:F4}, {at.z:F4})"));
            }
            // BaseStart keeps the first run for the drift column; Base becomes the midpoint of
            // both runs, and the target and the solve use that midpoint.
            pose.BaseStart = pose.Base;
            pose.Base = 0.5f * (pose.Base + pose.BaseEnd);

            // The on-screen ratio of game to RT is raised to gamma 2.2 to give a linear target per channel;
            // channels too dark to measure fall back to the luminance ratio.
            float gray = Lum(pose.DispGame) / Mathf.Max(Lum(pose.DispRt), 1e-4f);
            // gray is the Lum ratio of game to RT on screen. As an example, display game 0.5 and
            // RT 0.4 give a ratio of 1.25 and a target of base × 1.25^2.2 ≈ 1.63 × base. Ratios
            // are clamped to 0.05–20 before the power.
            for (int ch = 0; ch < 3; ch++)
            {
                float exp = (pose.DispRt[ch] > 0.004f && pose.DispGame[ch] > 0.004f) ? pose.DispGame[ch] / pose.DispRt[ch] : gray;
                pose.Target[ch] = pose.Base[ch] * Mathf.Pow(Mathf.Clamp(exp, 0.05f, 20f), 2.2f);
            }
            Logger.LogInfo(FormattableString.Invariant($"Light fit '{sc.Name}': base ({pose.Base.x:F4}, {pose.Base.y:F4}, {pose.Base.z:F4}), again ({pose.BaseEnd.x:F4}, {pose.BaseEnd.y:F4}, {pose.BaseEnd.z:F4}), game ({pose.Game.x:F4}, {pose.Game.y:F4}, {pose.Game.z:F4}) (linear); display RT ({V(pose.DispRt)}) game ({V(pose.DispGame)}); target ({V(pose.Target)})"));

            // Poses build up per scene across runs, and a rerun of the same scenario name replaces
            // its old pose. The solve uses every pose stored for the scene.
            if (!_fitPoses.TryGetValue(scene, out var list)) _fitPoses[scene] = list = new List<FitPose>();
            list.RemoveAll(p => p.Name == pose.Name);
            list.Add(pose);
            // A failing solve is logged and does not end the coroutine with an exception.
            try { SolveLightFit(scene, list); }
            catch (Exception e) { Logger.LogError($"Light fit solve failed: {e}"); }
        }

        /// <summary>
        /// _autoExposure appends Vector4 samples to FitTrace while it is set, and they are
        /// averaged. Element 0 is returned through result, element 1 goes to _fitGame, and elements
        /// 2 and 3 go to the display RT and game fields.
        /// </summary>
        IEnumerator FitMeasure(Vector3[] result)
        {
            // Clearing light histories and the accumulation count keeps frames rendered under the
            // previous light set out of this reading; the settle frames let the new render
            // converge first.
            ResetLightHistories();
            _accumFrames = 0;
            for (int i = 0; i < FitSettleFrames; i++) { Bench.GameControl.HideCheatPanels(); yield return null; }
            var trace = new List<Vector4[]>();
            _autoExposure.FitTrace = trace;
            for (int i = 0; i < FitMeasureFrames; i++) { Bench.GameControl.HideCheatPanels(); yield return null; }
            _autoExposure.FitTrace = null;
            for (int i = 0; i < 4; i++) yield return null;     // render + readback + mean pass for the last saved frames
            // With no samples the result is zero and the _fit fields keep the values of the
            // previous call.
            if (trace.Count == 0) { result[0] = Vector3.zero; yield break; }
            Vector3 box = Vector3.zero, game = Vector3.zero, dispRt = Vector3.zero, dispGame = Vector3.zero;
            foreach (Vector4[] t in trace) { box += (Vector3)t[0]; game += (Vector3)t[1]; dispRt += (Vector3)t[2]; dispGame += (Vector3)t[3]; }
            _fitDispRt = dispRt / trace.Count;
            _fitDispGame = dispGame / trace.Count;
            result[0] = box / trace.Count;
            _fitGame = game / trace.Count;
        }

        /// <summary>
        /// Fits a linear scale m per light and channel so that base plus (m - 1) times each
        /// contribution matches each pose's target. It uses weighted least squares with a ridge
        /// toward 1 and a hue penalty, solved by bounded coordinate descent.
        /// </summary>
        void SolveLightFit(string scene, List<FitPose> poses)
        {
            var keys = new List<string>();
            var byKey = new Dictionary<string, FitLight>();
            foreach (var p in poses) foreach (var l in p.Lights)
                if (!(Lum(l.Contribution) / Mathf.Max(Lum(p.Base), 1e-5f) < 0.02f) && !byKey.ContainsKey(l.Key))   // a starved light has no solve to offer
                {
                    // The first pose where a light's share reaches 2% of the base supplies its
                    // FitLight (path, name, position); later entries with that key are ignored.
                    byKey[l.Key] = l;
                    keys.Add(l.Key);
                }
            int L = keys.Count;
            var idx = keys.Select((k, i) => (k, i)).ToDictionary(x => x.k, x => x.i);
            // Dividing by target Lum makes each error relative, so bright poses do not outweigh
            // dim ones.
            Func<FitPose, float> w = p => 1f / Mathf.Max(Lum(p.Target), 1e-4f);   // relative error, luminance basis

            var m = new float[L, 3];
            for (int i = 0; i < L; i++) for (int ch = 0; ch < 3; ch++) m[i, ch] = 1f;
            // FitMin and FitMax bound the gamma-space scale; raising them to 2.2 gives the
            // matching linear bounds for m.
            float lo = Mathf.Pow(FitMin, 2.2f), hi = Mathf.Pow(FitMax, 2.2f);

            // Linear residual of a pose (prediction minus target) under the current scales.
            Vector3 Residual(FitPose pose)
            {
                // At scale 1 a pose reads its measured base, so only (m - 1) times the
                // contribution is added.
                var pred = pose.Base;
                foreach (var fl in pose.Lights) if (idx.TryGetValue(fl.Key, out int k))
                        for (int c = 0; c < 3; c++) pred[c] += (m[k, c] - 1f) * fl.Contribution[c];
                return pred - pose.Target;
            }

            // Runs at most 200 sweeps, and each new scale is used at once by the Residual calls
            // that follow in the same sweep.
            for (int iter = 0; iter < 200; iter++)
            {
                float maxStep = 0f;
                for (int i = 0; i < L; i++) for (int ch = 0; ch < 3; ch++)
                {
                    // Each step minimises, in this one scale, Σ(w·r)² + lambda·(m - 1)² + hue·(m -
                    // channel mean)². The residual has slope a in m and the hue term slope 2/3,
                    // and their squares are the quadratic coefficients collected in denom.
                    float denom = FitLambda + FitHue * (2f / 3f) * (2f / 3f);
                    float num = 0f;
                    float cur = m[i, ch];
                    foreach (var p in poses)
                    {
                        // Only the first entry for this light in a pose counts; poses without the
                        // light add nothing.
                        var light = p.Lights.FirstOrDefault(x => idx.TryGetValue(x.Key, out int j) && j == i);
                        if (light == null) continue;
                        float wp = w(p);
                        float a = light.Contribution[ch] * wp;
                        float r = Residual(p)[ch] * wp;
                        denom += a * a;
                        // r - cur·a is the weighted residual with this scale's own term taken out,
                        // which is its value at m = 0.
                        num += a * (r - cur * a);
                    }
                    // Hue penalty: pull each channel toward the other two.
                    float aHue = 0f;
                    for (int q = 0; q < 3; q++) if (q != ch) aHue += m[i, q];
                    num += FitHue * (2f / 3f) * (-aHue / 3f);
                    // Ridge toward a unit scale.
                    num += -FitLambda * 1f;
                    // Coordinate step toward the unconstrained minimiser, clamped to the bounds.
                    float mj = Mathf.Clamp(-num / denom, lo, hi);
                    // maxStep holds the largest change in the sweep; below 1e-5 the loop stops
                    // early.
                    maxStep = Mathf.Max(maxStep, Mathf.Abs(mj - cur));
                    m[i, ch] = mj;
                }
                if (maxStep < 1e-5f) break;
            }

            // Predicted reading of each pose with the scales just fitted.
            var sb = new StringBuilder();
            sb.AppendLine($"# Light fit: {scene}");
            sb.AppendLine();
            sb.AppendLine($"{poses.Count} poses, {L} lights fitted (bounds x{FitMin}-x{FitMax}, lambda {FitLambda}, hue {FitHue}). Linear mean colour at the near pixels, pre-exposure.");
            sb.AppendLine();
            sb.AppendLine("| Pose | RT / game on screen (display, near px) | predicted | RT linear before | target | predicted | base repeat drift |");
            sb.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var p in poses)
            {
                var pred = p.Base;
                foreach (var l in p.Lights) if (idx.TryGetValue(l.Key, out int j))
                        for (int ch = 0; ch < 3; ch++) pred[ch] += ((m[j, ch] - 1f) * l.Contribution[ch]);
                // Here gray is the measured RT-to-game display ratio, the inverse of the one used
                // for the target. predS scales it by the Lum ratio of prediction to base, taken
                // back to display with the 1/2.2 power.
                float gray = Lum(p.DispRt) / Mathf.Max(Lum(p.DispGame), 1e-5f);
                float predS = gray * Mathf.Pow(Mathf.Max(Lum(pred), 1e-6f) / Mathf.Max(Lum(p.Base), 1e-6f), 1f / 2.2f);
                // The last column is the percentage change in Lum between the pose's first and
                // second base runs.
                sb.AppendLine(FormattableString.Invariant($"| {p.Name} | {gray:F2} | {predS:F2} | {V(p.Base)} | {V(p.Target)} | {V(pred)} | {(Lum(p.BaseEnd) / Mathf.Max(Lum(p.BaseStart), 1e-5f) - 1f) * 100f:F1} % |"));
            }

            sb.AppendLine();
            sb.AppendLine("| Light | intensity | colour (r, g, b) | share at poses |");
            sb.AppendLine("|---|---|---|---|");
            var file = new LightOverrideFile
            {
                Scene = scene,
                Note = $"Light fit (UltraRT {DateTime.Now:yyyy-MM-dd}; docs/lighting-overrides.md). Current overrides with the fitted scales multiplied in; review before shipping."
            };
            // Overrides already in force pass through unless this fit measured the same light.
            EnsureLightOverrides();
            // freshKeys holds the keys written by this fit, so the pass-through below skips them.
            var freshKeys = new HashSet<string>();
            for (int i = 0; i < L; i++)
            {
                var entry = byKey[keys[i]];
                // The fit is linear; the stored values are gamma, so convert back and split the
                // scale into intensity (the mean) and colour (the ratio to it).
                var g = new Vector3(Mathf.Pow(m[i, 0], 1f / 2.2f), Mathf.Pow(m[i, 1], 1f / 2.2f), Mathf.Pow(m[i, 2], 1f / 2.2f));
                // For example, m = (1.5, 1.0, 0.8) gives g ≈ (1.20, 1.00, 0.90), gAvg ≈ 1.035 and
                // col ≈ (1.16, 0.97, 0.87).
                float gAvg = (g.x + g.y + g.z) / 3f;
                var col = g / Mathf.Max(gAvg, 1e-4f);
                // A prior override for the same light is cloned, so the fitted scale multiplies
                // its intensity and colour instead of replacing them.
                var prior = _lightOv.Find(entry.Path, entry.Name, entry.Pos);
                var e = prior != null
                    ? prior.Clone()
                    : new LightOverrideEntry { Path = entry.Path, Name = entry.Name,
                        Pos = new[] { LightOverrides.Round(entry.Pos.x), LightOverrides.Round(entry.Pos.y), LightOverrides.Round(entry.Pos.z) },
                        Type = entry.Type };
                e.Intensity = LightOverrides.Round((e.Intensity ?? 1f) * gAvg);
                var baseCol = e.Color != null && e.Color.Length >= 3 ? new Vector3(e.Color[0], e.Color[1], e.Color[2]) : Vector3.one;
                var fitCol = Vector3.Scale(baseCol, col);
                // A colour within 0.01 of white on every channel is stored as null rather than as
                // an array.
                e.Color = Mathf.Abs(fitCol.x - 1f) < 0.01f && Mathf.Abs(fitCol.y - 1f) < 0.01f && Mathf.Abs(fitCol.z - 1f) < 0.01f
                    ? null : new[] { LightOverrides.Round(fitCol.x), LightOverrides.Round(fitCol.y), LightOverrides.Round(fitCol.z) };
                // A prior non-fit source and its note are kept, with the fit's text appended. A
                // prior whose source is exactly "fit" is replaced, so fits repeated on the same
                // light do not stack their notes.
                e.Source = prior != null && prior.Source != null && prior.Source != "fit" ? prior.Source + "+fit" : "fit";
                e.Note = (prior != null && prior.Note != null && prior.Source != "fit" ? prior.Note + "; " : "")
                    + FormattableString.Invariant($"fit x{gAvg:F2} ({col.x:F2}, {col.y:F2}, {col.z:F2}) over {poses.Count(p => p.Lights.Any(x => x.Key == entry.Key))} poses");
                file.Lights.Add(e);
                freshKeys.Add(e.Key);
                string hits = string.Join(", ", poses.Select(p => (p, p.Lights.FirstOrDefault(x => x.Key == entry.Key))).Where(x => x.Item2 != null)
                    .Select(x => FormattableString.Invariant($"{x.Item1.Name} {Lum(x.Item2.Contribution) / Mathf.Max(Lum(x.Item1.Base), 1e-5f) * 100f:F0} %")));
                sb.AppendLine(FormattableString.Invariant($"| `{entry.Path}` | x{gAvg:F2} | ({col.x:F2}, {col.y:F2}, {col.z:F2}) | {hits} |"));
            }
            foreach (var e in CurrentEntries()) if (!freshKeys.Contains(e.Key)) file.Lights.Add(e);   // prior overrides the fit did not re-measure
            file.Lights = file.Lights.OrderBy(e => e.Path, StringComparer.Ordinal).ToList();
            file.Added = _lightOv.Added.ToList();     // additions pass through; the fit measures existing lights
            var dir = Path.Combine(Paths.BepInExRootPath, "ultrart", "lights", "fit");
            Directory.CreateDirectory(dir);
            string jsonPath = Path.Combine(dir, LightOverrides.FileName(scene));
            File.WriteAllText(jsonPath, LightOverrides.Serialize(file));
            File.WriteAllText(Path.Combine(dir, scene + ".fit.md"), sb.ToString());
            // The log line also carries the whole report text.
            Logger.LogInfo($"Light fit '{scene}': {L} lights over {poses.Count} poses -> {jsonPath}\n{sb}");
        }
    }
}
