using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
#if WITH_CONFIGURATOR
using PluginConfig.API;
using PluginConfig.API.Fields;
#endif

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        private void ApplyBenchMode(string mode)
        {
            if (_benchModeVariant != null) { RestoreVariantState(_benchModeVariant); _benchModeVariant = null; Denoiser.FrameTimeOverride = 0f; }
            if (mode.Contains("+"))
            {
                _benchModeVariant = SaveVariantState();
                mode = ApplyBenchVariant(mode);   // what is on is the mode; each +part on top
            }
            if (mode == "off") { _viewEnabled = false; return; }
            int i = ModeIndex(mode);
            if (i < 0) throw new ArgumentException("unknown mode '" + mode + "'");
            _mode = i;
            _viewEnabled = true;
        }

        /// <param name="p">The path from the manifest with the start pose already substituted.</param>
        /// <param name="spawn">The point the level was entered at, the fallback for fields left out.</param>
        /// <param name="suiteDir">The manifest's directory, that relative recordings resolve against.</param>
        private (CameraPath, List<Recording.ArenaEvent>) BuildPath(PathSpec p, CamPose spawn, string suiteDir)
        {
            var s = p.Position != null && p.Position.Length == 3
                ? new CamPose(new Vector3(p.Position[0], p.Position[1], p.Position[2]), p.Yaw, p.Pitch)
                : spawn;
            switch ((p.Type ?? "spawn").ToLowerInvariant())
            {
                case "spawn": return (CameraPath.Static(spawn, p.Duration), new List<Recording.ArenaEvent>());
                case "static": return (CameraPath.Static(s, p.Duration), new List<Recording.ArenaEvent>());
                case "sweep": return (CameraPath.Sweep(s, p.Duration, p.YawSpeed, p.PitchAmplitude), new List<Recording.ArenaEvent>());
                case "recording":
                {
                    string file = Path.IsPathRooted(p.File) ? p.File : Path.Combine(suiteDir, p.File);
                    var movements = Recording.Load(file);
                    float end = p.End > 0 ? p.End : float.MaxValue;
                    var arenas = movements.Arenas
                        .Where(a => a.Time >= p.Start && a.Time <= end)
                        .Select(a => { a.Time -= p.Start; return a; })
                        .OrderBy(a => a.Time).ToList();
                    return (movements.ToPath(p.Start, end), arenas);
                }
                default: throw new ArgumentException("unknown path type '" + p.Type + "'");
            }
        }

        /// <summary>
        /// Activate a trace-recorded arena (spikes, statues). The recording remembers which
        /// arena a given player trigger represents (GameControl.PathOf); failing that,
        /// activate the one nearest where the player was. An arena that is already
        /// activated is left as it is.
        /// </summary>
        private void TriggerArena(Recording.ArenaEvent e)
        {
            var arenas = FindObjectsOfType<ActivateArena>(true);
            var arena = Array.Find(arenas, a => GameControl.PathOf(a.transform) == e.Path);
            if (arena == null && e.Position != null)
            {
                var p = new Vector3(e.Position[0], e.Position[1], e.Position[2]);
                ActivateArena best = null;
                float bestD = float.MaxValue;
                foreach (var a in arenas)
                {
                    float d = (a.transform.position - p).sqrMagnitude;
                    if (d < bestD) { bestD = d; best = a; }
                }
                arena = best;
            }
            if (arena == null) { Logger.LogWarning("Benchmark: arena '" + e.Path + "' not found"); return; }
            if (!arena.activated) arena.Activate();
        }

        /// <summary>A static path aimed at a renderer: of sixteen headings around the object's bounds, tilted by the pitch, take the one that best faces the object's front at the pull distance (auto: from the bounds' size), preferring line of sight - no overlap at the eye, nothing closer than the bounds along the view ray. With LookActivate, inactive parents are switched on.</summary>
        private CameraPath LookAtPath(PathSpec p, CameraPath fallback)
        {
            var r = FindLookTarget(p, fallback.Start.Position);
            if (r == null) { Logger.LogWarning("Benchmark: LookAt '" + p.LookAt + "' found nothing"); return null; }
            if (p.LookActivate) for (var t = r.transform; t != null; t = t.parent)
                if (!t.gameObject.activeSelf) { Logger.LogInfo("Benchmark: LookAt switches on '" + GameControl.PathOf(t) + "'"); t.gameObject.SetActive(true); }
            var b = WorldBounds(r);
            var c = b.center;
            float rad = Mathf.Max(b.extents.magnitude, 0.25f);
            float dist = p.LookDistance > 0 ? p.LookDistance : Mathf.Clamp(rad * 2.6f, 1.5f, 60f);
            // the default sightline: the object's front, flattened onto the plane - quads carry
            // the particle convention (+z at the camera), faced at their own front face's glow
            float pitch = p.Pitch;
            float yaw;
            if (p.LookYaw.HasValue) yaw = p.LookYaw.Value;
            else
            {
                var mf = r.GetComponent<MeshFilter>();
                var fwd = mf != null && mf.sharedMesh != null && mf.sharedMesh.name.StartsWith("Quad") ? -r.transform.forward : r.transform.forward;
                fwd.y = 0f; if (fwd.sqrMagnitude < 1e-4f) fwd = Vector3.forward; fwd.Normalize();
                int mask = Physics.DefaultRaycastLayers;
                float bestScore = float.NegativeInfinity; yaw = 0f;
                for (int i = 0; i < 16; i++)
                {
                    float a = i * 22.5f;
                    var v = Quaternion.Euler(-pitch, a, 0f) * Vector3.forward; var cam0 = c - v * dist;
                    float score = Vector3.Dot(-new Vector3(v.x, 0f, v.z).normalized, fwd);
                    if (Physics.CheckSphere(cam0, 0.3f, mask, QueryTriggerInteraction.Ignore)) score -= 10f;
                    if (Physics.Raycast(cam0, v, out var h, dist, mask, QueryTriggerInteraction.Ignore) && h.distance < dist - rad) score -= 5f + (dist - rad - h.distance);
                    if (score > bestScore) { bestScore = score; yaw = a; }
                }
            }
            var dir = Quaternion.Euler(-pitch, yaw, 0f) * Vector3.forward;
            var cam = c - dir * dist;
            var off = GameControl.Cam != null && GameControl.Player != null
                ? GameControl.Cam.transform.position - GameControl.Player.transform.position : new Vector3(0f, 1.5f, 0f);
            if (off.sqrMagnitude > 9f) off = new Vector3(0f, 1.5f, 0f);
            var start = new CamPose(cam - off, yaw, pitch);
            Logger.LogInfo("Benchmark: LookAt '" + p.LookAt + "' -> '" + GameControl.PathOf(r.transform) + "' (" + MaterialList(r) +
                $") centre {c:F1} size {rad:F1}, camera {cam:F1} yaw {yaw:F0} pitch {pitch:F0} dist {dist:F1}{(r.gameObject.activeInHierarchy ? "" : " (inactive)")}");
            return CameraPath.Static(start, fallback.Duration);
        }

        /// <summary>The object's world bounds: the renderer's own (skinned ones include every part), else its local bounds carried through its transform.</summary>
        private static Bounds WorldBounds(Renderer r)
        {
            if (r.gameObject.activeInHierarchy && r.enabled && r.bounds.size.sqrMagnitude > 1e-6f) return r.bounds;
            var mesh = (r as SkinnedMeshRenderer)?.sharedMesh ?? r.GetComponent<MeshFilter>()?.sharedMesh;
            var local = r is SkinnedMeshRenderer sk ? sk.localBounds : mesh != null ? mesh.bounds : new Bounds(Vector3.zero, Vector3.one);
            var m = r.transform.localToWorldMatrix;
            var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
            for (int i = 0; i < 8; i++)
                b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents,
                    new Vector3((i & 1) != 0 ? 1 : -1, (i & 2) != 0 ? 1 : -1, (i & 4) != 0 ? 1 : -1))));
            return b;
        }

        /// <summary>A renderer's distinct material names (suffixes stripped) - shown in the LookAt log so a "lookat material" match can be seen, and a plain name shows what else sits on the object.</summary>
        private static string MaterialList(Renderer r)
        {
            var seen = new List<string>();
            foreach (var m in r.sharedMaterials)
            {
                if (m == null) continue;
                var n = MaterialClassifier.CleanName(m);
                if (!seen.Contains(n)) seen.Add(n);
            }
            return string.Join(", ", seen.GetRange(0, Math.Min(4, seen.Count)));
        }

        /// <summary>
        /// The renderer a lookat path matches: every active-or-not renderer (dormant objects included)
        /// named by the pattern (wildcards * and ?), active ones first, then nearest the start pose;
        /// LookIndex picks among them. "a/b" patterns match the full object path instead, "mat:n" any
        /// of the renderer's material names. Without LookActivate only active renderers count.
        /// </summary>
        private Renderer FindLookTarget(PathSpec p, Vector3 near)
        {
            var pat = p.LookAt.Trim();
            bool byMat = pat.StartsWith("mat:", StringComparison.OrdinalIgnoreCase);
            if (byMat) pat = pat.Substring(4);
            var rx = new System.Text.RegularExpressions.Regex("^" + System.Text.RegularExpressions.Regex.Escape(pat)
                .Replace("\\*", ".*").Replace("\\?", ".") + "$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            bool byPath = !byMat && pat.Contains("/");
            var all = new List<Renderer>();
            all.AddRange(FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            all.AddRange(FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None));
            var matches = all.FindAll(r => r != null && !SceneProxies.IsProxyObject(r.gameObject) &&
                (byMat ? System.Array.Exists(r.sharedMaterials, m => m != null && rx.IsMatch(MaterialClassifier.CleanName(m))) :
                rx.IsMatch(byPath ? GameControl.PathOf(r.transform) : r.name)));
            var off = matches.FindAll(r => !r.gameObject.activeInHierarchy || !r.enabled);
            if (!p.LookActivate) matches = matches.FindAll(r => r.gameObject.activeInHierarchy && r.enabled);
            matches = matches.OrderBy(r => r.gameObject.activeInHierarchy && r.enabled ? 0 : 1)
                .ThenBy(r => (WorldBounds(r).center - near).sqrMagnitude).ToList();
            Logger.LogInfo($"Benchmark: LookAt '{p.LookAt}': {matches.Count} matches" +
                (matches.Count > 0 ? ": " + string.Join("; ", matches.GetRange(0, Math.Min(12, matches.Count)).ConvertAll(r =>
                    $"#{matches.IndexOf(r)} {GameControl.PathOf(r.transform)} @{WorldBounds(r).center:F0}{(r.gameObject.activeInHierarchy ? "" : " off")}")) : "") +
                (!p.LookActivate && off.Count > 0 ? $"; {off.Count} switched off (LookActivate): " + string.Join("; ", off.GetRange(0, Math.Min(8, off.Count)).ConvertAll(r => $"{GameControl.PathOf(r.transform)} @{WorldBounds(r).center:F0}")) : ""));
            return matches.Count <= p.LookIndex ? (matches.Count > 0 ? matches[matches.Count - 1] : null) : matches[p.LookIndex];
        }

        private static UltraRT.Bench.ModeStats Stats(List<float> ms)
        {
            var s = new UltraRT.Bench.ModeStats { Frames = ms.Count };
            if (ms.Count == 0) return s;
            var sorted = new List<float>(ms); sorted.Sort();
            float Pct(double k) => sorted[Math.Min(sorted.Count - 1, (int)(sorted.Count * k))];
            s.AvgMs = ms.Average();
            s.P50Ms = Pct(0.5); s.P95Ms = Pct(0.95); s.P99Ms = Pct(0.99); s.MaxMs = sorted[sorted.Count - 1];
            s.AvgFps = 1000f / s.AvgMs;
            s.Low1Fps = 1000f / sorted.Skip((int)(sorted.Count * 0.99)).DefaultIfEmpty(sorted[sorted.Count - 1]).Average();   // 1 % low: mean of the slowest 1 %
            s.Over16 = sorted.FindAll(x => x > 1000f / 60f).Count;
            s.Over33 = sorted.FindAll(x => x > 1000f / 30f).Count;
            s.WorstMs = sorted.GetRange(Math.Max(0, sorted.Count - 5), Math.Min(5, sorted.Count));
            s.WorstMs.Reverse();
            return s;
        }

        // ---------------------------------------------------------------------------------- summary

        private static string F(float v) => v.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);

        /// <summary>
        /// Markdown: one results table per scenario (every mode a row, delta against off), a
        /// plugin-CPU table broken down by section (the Perf names), GPU and render-thread times
        /// per pass where recorded, and how each scenario was reached: fps and 1% low plus the
        /// GPU timings per mode.
        /// </summary>
        private static string Summarize(UltraRT.Bench.SuiteResult r)
        {
            var b = new System.Text.StringBuilder();
            b.AppendLine($"# UltraRT benchmark: {r.Suite}{(string.IsNullOrEmpty(r.Tag) ? "" : " (" + r.Tag + ")")}");
            b.AppendLine($"{r.Started} | {r.Gpu} | {r.Resolution} | trace scale {r.TraceScale}{(r.GpuTimer ? " | GPU timer" : "")}");
            b.AppendLine($"{r.TotalSeconds:F0} s, {r.LevelLoads} level loads for {r.Scenarios.Count} scenarios ({(r.Chaining ? "chaining" : "no chaining")})");
            if (!string.IsNullOrEmpty(r.Options)) b.AppendLine("Options: " + r.Options);
            b.AppendLine();
            b.AppendLine("| Scenario | Mode | Avg ms | fps | 1% low | p99 ms | worst ms | >16.7 ms | delta vs off | GPU ms (total/dispatch/denoise) | main ms (scripts/render) | plugin ms (avg/worst) |");
            b.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var s in r.Scenarios)
            {
                if (s.Error != null) { b.AppendLine($"| {s.Name} | **failed** | {s.Error} |||||| "); continue; }
                s.Modes.TryGetValue("off", out var off);
                foreach (var kv in s.Modes)
                {
                    var m = kv.Value;
                    string delta = off != null && kv.Key != "off"
                        ? (m.AvgMs - off.AvgMs).ToString("+0.000;-0.000") : "";
                    string gpu = m.GpuMs.Count == 0 ? "" :
                        $"{FormatF3(m.GpuMs, "total")}/{FormatF3(m.GpuMs, "dispatch")}/{FormatF3(m.GpuMs, "denoise")}";
                    b.AppendLine($"| {s.Name} | {kv.Key} | {m.AvgMs:F3} | {m.AvgFps:F0} | {m.Low1Fps:F0} | {m.P99Ms:F3} | {m.MaxMs:F1} | {m.Over16} | {delta} | {gpu} | " +
                        $"{m.ScriptsMs:F2}/{m.RenderMs:F2} | {FormatF3(m.CpuMs, "trace")}/{FormatF3(m.CpuMaxMs, "trace")} |");
                }
            }
            b.AppendLine();
            b.AppendLine("Plugin CPU per section, ms per frame, average / worst frame (Perf.cs). GC = gen-0 collections, alloc = managed heap growth per frame:");
            b.AppendLine();
            b.AppendLine("| Scenario | Mode | " + string.Join(" | ", Perf.Names) + " | GC | alloc KB/frame |");
            b.AppendLine("|---|---|" + string.Concat(System.Linq.Enumerable.Select(Perf.Names, _ => "---|")) + "---|---|");
            foreach (var s in r.Scenarios)
            {
                if (s.Error != null) continue;
                foreach (var kv in s.Modes)
                {
                    if (kv.Key == "off") continue;
                    var m = kv.Value;
                    b.AppendLine($"| {s.Name} | {kv.Key} | " + string.Join(" | ", System.Linq.Enumerable.Select(Perf.Names, n => $"{FormatF3(m.CpuMs, n)}/{FormatF3(m.CpuMaxMs, n)}"))
                        + $" | {m.GcCollections} | {m.AllocKbPerFrame:F1} |");
                }
            }
            // GPU only: the native timer per slot, and the render thread's own time (enqueue to the event's completion, which waits out
            // everything the thread does meanwhile: a starved budget shows up here, not in the GPU numbers)
            if (System.Linq.Enumerable.Any(r.Scenarios, s => s.Error == null && System.Linq.Enumerable.Any(s.Modes.Values, m => m.RenderThreadMs.Count > 0)))
            {
                var slots = System.Linq.Enumerable.ToList(System.Linq.Enumerable.Where(SlotNames, n => System.Linq.Enumerable.Any(r.Scenarios, s => s.Error == null && System.Linq.Enumerable.Any(s.Modes.Values, m => m.RenderThreadMs.ContainsKey(n) || m.GpuMs.ContainsKey(n)))));
                b.AppendLine();
                b.AppendLine("GPU ms / render-thread ms per pass (native timer: the render thread's own time between a pass's begin and end events). frame = the whole frame's rendering, the game included: its GPU time against the frame time says whether the GPU is the limit:");
                b.AppendLine();
                b.AppendLine("| Scenario | Mode | frame ms | " + string.Join(" | ", slots) + " |");
                b.AppendLine("|---|---|---|" + string.Concat(System.Linq.Enumerable.Select(slots, _ => "---|")));
                foreach (var s in r.Scenarios)
                {
                    if (s.Error != null) continue;
                    foreach (var kv in s.Modes)
                        b.AppendLine($"| {s.Name} | {kv.Key} | {kv.Value.AvgMs:F2} | " + string.Join(" | ", System.Linq.Enumerable.Select(slots, n => $"{FormatF2(kv.Value.GpuMs, n)}/{FormatF2(kv.Value.RenderThreadMs, n)}")) + " |");
                }
            }
            b.AppendLine();
            b.AppendLine($"How each scenario was reached (level loads {System.Linq.Enumerable.Sum(r.Scenarios, s => s.LevelLoadSeconds):F0} s, pose loads {System.Linq.Enumerable.Sum(r.Scenarios, s => s.LoadSeconds):F0} s in total):");
            b.AppendLine();
            b.AppendLine("| # | Scenario | Reached | Level load s | Pose load | Pose s | Scenario s |");
            b.AppendLine("|---|---|---|---|---|---|---|");
            foreach (var s in System.Linq.Enumerable.OrderBy(System.Linq.Enumerable.Where(r.Scenarios, s => s.Reached != null), s => s.Order))
                b.AppendLine($"| {s.Order} | {s.Name} | {s.Reached} | {(s.LevelLoadSeconds > 0 ? s.LevelLoadSeconds.ToString("F1") : "-")} | " +
                             $"{s.Load}{(s.LoadDetail != null ? " (" + s.LoadDetail + ")" : "")} | {s.LoadSeconds:F1} | {s.WallSeconds:F1} |");
            SummarizeBursts(b, r);
            SummarizeMotion(b, r);
            SummarizeCinematics(b, r);
            return b.ToString();
        }

        private static string Sanitize(string s)
        {
            var chars = new System.Collections.Generic.List<char>();
            foreach (char c in s) chars.Add(char.IsLetterOrDigit(c) || c == '-' ? c : '_');
            return new string(chars.ToArray());
        }
    }
}
