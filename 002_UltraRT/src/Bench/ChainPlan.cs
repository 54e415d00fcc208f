using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT.Bench
{
    /// <summary>
    /// Orders benchmark scenarios so that consecutive ones on the same level can share it
    /// instead of each loading its own.
    ///
    /// Scenarios are grouped by level.  Within a group, stand-still scenarios that leave the
    /// level fresh come first.  Approach routes follow, shortest first, and each is chained
    /// after an earlier one whose route it continues.  Everything else keeps its place.
    /// </summary>
    internal static class ChainPlan
    {
        //  How far two routes may be apart at the same time.  The sample at the end of
        //  the compared stretch is allowed more.
        public const float PositionTolerance = 0.5f;
        public const float EndTolerance      = 3f;
        public const float PoseAtEnd         = 1f;     //  how close a given position must be to the route's last sample
        public const float EventTimeTolerance = 0.25f; //  how far apart in time the same event may be

        public static string LevelKey(Scenario sc)
        {
            // Picks are sorted ordinally so dictionary order cannot change the key; null and empty
            // both give an empty list.
            string picks = sc.RandomPicks == null ? ""
                : string.Join(",", sc.RandomPicks.OrderBy(kv => kv.Key, StringComparer.Ordinal).Select(kv => kv.Key + "=" + kv.Value));
            return string.Format("{0}|seed {1}|enemies {2}|picks {3}",
                sc.Scene, sc.Seed, sc.Enemies, picks);
        }

        private static readonly Dictionary<string, (bool ok, string why)> PrefixCache
            = new Dictionary<string, (bool, string)>();

        /// <summary>
        /// Order the scenarios so consecutive ones can share a level, and work out which
        /// ones can be run off the end of an earlier one instead of loading their own.
        /// Does not change what any scenario measures.
        /// </summary>
        public static List<PlanItem> Build(IList<Scenario> scenarios, Func<PathSpec, string> resolveLoad,
                                           string suiteDir, bool chain, ManualLogSource log)
        {
            // Keyed by full path, ignoring case, so each route file is loaded once per call.
            var routes = new Dictionary<string, Route>(StringComparer.OrdinalIgnoreCase);
            var items  = new List<PlanItem>();

            for (int i = 0; i < scenarios.Count; i++)
            {
                var sc = scenarios[i];
                var it = new PlanItem { Index = i, Sc = sc, Key = LevelKey(sc), Need = Need.NewLoad, Leaves = Leaves.Dirty };
                items.Add(it);
                try { Classify(it, resolveLoad, suiteDir, routes); }
                catch (Exception e)
                {
                    log?.LogWarning($"Benchmark: '{sc.Name}' not chained: {e.Message}");
                    // Restores the defaults so a scenario that failed is planned as its own load.
                    it.Need = Need.NewLoad; it.Leaves = Leaves.Dirty;
                }
            }

            // Without chaining the input order is kept and no item gets PlannedAfter.
            if (!chain) { Simulate(items, chain: false); return items; }

            var ordered = new List<PlanItem>();
            // GroupBy keeps groups, and members within them, in order of first appearance.
            foreach (var grp in items.GroupBy(x => x.Key))
            {
                var g = grp.ToList();

                //  Scenarios that need a fresh level and leave it fresh go first.
                ordered.AddRange(g.Where(x => x.Need == Need.Fresh && x.Leaves == Leaves.Fresh));

                //  Approach routes, shortest first.  Each one is appended to the section
                //  whose last route it continues (the longest such), otherwise it starts
                //  a section of its own.
                var walkers = g.Where(x => x.Route != null && x.Method == "approach-fast" && (x.Need == Need.Route || x.Sc.FreshLoad))
                               .OrderBy(x => x.Route.Duration).ThenBy(x => x.Index).ToList();
                var sections = new List<List<PlanItem>>();
                foreach (var w in walkers)
                {
                    List<PlanItem> bestSection = null;
                    // FreshLoad walkers always start their own section.
                    if (!w.Sc.FreshLoad)
                    {
                        foreach (var s in sections)
                        {
                            var prev = s[s.Count - 1];
                            // The previous route must leave the level where it ended, share every
                            // approach setting, and its whole length must be a prefix of w's.
                            if (prev.Leaves == Leaves.Route && prev.RouteSig == w.RouteSig &&
                                IsPrefix(prev.Route, prev.Route.Duration, w.Route, out _))
                            {
                                // Of several matches, the section whose last route is longest
                                // wins.
                                if (bestSection == null || prev.Route.Duration > bestSection[bestSection.Count - 1].Route.Duration)
                                    bestSection = s;
                            }
                        }
                    }
                    if (bestSection != null) bestSection.Add(w);
                    else sections.Add(new List<PlanItem> { w });
                }
                // Sections keep the order of their earliest original scenario.
                foreach (var s in sections.OrderBy(c => c.Min(x => x.Index))) ordered.AddRange(s);

                // Everything not placed above follows in original order.
                ordered.AddRange(g.Where(x => !ordered.Contains(x)));
            }

            Simulate(ordered, chain: true);
            return ordered;
        }

        private static void Classify(PlanItem it, Func<PathSpec, string> resolveLoad, string suiteDir, Dictionary<string, Route> routes)
        {
            var p     = it.Sc.Path;
            // Scenarios without a type count as spawn.
            var type  = (p.Type ?? "spawn").ToLowerInvariant();

            //  Recordings and tours always load their own level.
            if (type == "recording") return;
            if (type == "tour") return;

            it.Method = resolveLoad(p);
            if (it.Method == "approach-fast")
            {
                // Relative paths are taken from suiteDir; the full path lets different spellings
                // of one file share an entry.
                var file = Path.GetFullPath(Path.IsPathRooted(p.Approach) ? p.Approach : Path.Combine(suiteDir, p.Approach));
                if (!routes.TryGetValue(file, out var route)) routes[file] = route = new Route { File = file, Rec = Recording.Load(file) };
                // Thrown here and caught in Build, which then gives the scenario its own load.
                if (route.Rec.Samples.Count == 0) throw new InvalidDataException($"route {file} has no samples");
                it.Route    = route;
                // Routes with any differing approach setting never chain.
                it.RouteSig = $"speed {p.ApproachSpeed} x{p.FastTimeScale} kill {p.ApproachKillEnemies}" + (p.ApproachSpare != null && p.ApproachSpare.Count > 0 ? " spare " + string.Join("+", p.ApproachSpare) : "");
                it.Need     = it.Sc.FreshLoad ? Need.NewLoad : Need.Route;
                //  The level is left as the route leaves it, unless the scenario is placed
                //  somewhere other than where the route ends.
                var last   = route.Rec.Samples[route.Rec.Samples.Count - 1];
                // Without a usable three-part position, or with spawn placement, the scenario
                // stays where the route ends.
                bool wherever = type == "spawn" || p.Position == null || p.Position.Length != 3 ||
                                Dist(p.Position[0], p.Position[1], p.Position[2], last[1], last[2], last[3]) <= PoseAtEnd;
                it.Leaves   = wherever ? Leaves.Route : Leaves.Dirty;
            }
            else if (it.Method == "none")
            {
                //  A stand-still run needs a fresh level and, unless it is placed
                //  somewhere, leaves it fresh.
                it.Need     = it.Sc.FreshLoad ? Need.NewLoad : Need.Fresh;
                bool anywhere = type == "spawn" || p.Position == null || (p.Position.Length != 3);
                it.Leaves   = anywhere ? Leaves.Fresh : Leaves.Dirty;
            }
        }

        /// <summary>Can this scenario adopt the level the last one left?  Pure, for the tests.</summary>
        public static bool CanReuse(LevelState s, PlanItem it)
        {
            if (s == null || s.Key != it.Key) return false;
            switch (it.Need)
            {
                case Need.Fresh: return s.Fresh;
                // A fresh level also serves a route, which then starts from its beginning.
                // Otherwise the level must have reached RouteTime along a route this one
                // continues.
                case Need.Route: return s.Fresh || (s.Route != null && s.RouteSig == it.RouteSig && IsPrefix(s.Route, s.RouteTime, it.Route, out _));
                default:         return false;
            }
        }

        private static void Simulate(List<PlanItem> items, bool chain)
        {
            LevelState s = null;
            foreach (var it in items)
            {
                // On the first item s is null; CanReuse then returns false and a new state is
                // begun.
                if (chain && CanReuse(s, it)) it.PlannedAfter = s.Last; else s = new LevelState { Key = it.Key };
                s = s.After(it);
            }
        }

        /// <summary>
        /// Does <paramref name="b"/> follow <paramref name="a"/> for everything up to
        /// <paramref name="upTo"/> seconds - position, and the order and time of arena and
        /// checkpoint events?  Results are cached.  Pure, for the tests.
        /// </summary>
        public static bool IsPrefix(Route a, float upTo, Route b, out string why)
        {
            // The key keeps upTo in round-trip form, so two stretches that print alike at fewer
            // digits never share a cached answer.
            var key = a.File + "|" + upTo.ToString("R") + "|" + b.File;
            if (!PrefixCache.TryGetValue(key, out var result))
                PrefixCache[key] = result = (CheckPrefix(a, upTo, b, out var w), w);
            why = result.why;
            return result.ok;
        }

        private static bool CheckPrefix(Route a, float upTo, Route b, out string why)
        {
            why = null;
            // The same file is its own prefix up to its length, give or take 1 ms.
            if (a.File == b.File && upTo <= b.Duration + 1e-3f) return true;   //  the same file, not a longer one
            if (a.Rec.Scene != null && b.Rec.Scene != null && a.Rec.Scene != b.Rec.Scene) { why = "different scene"; return false; }
            //  A route shorter than the stretch asked for cannot continue it.
            if (b.Duration + 0.05f < upTo) { why = $"{b.Name} is shorter ({b.Duration:F1}s < {upTo:F1}s)"; return false; }

            var sa = a.Rec.Samples; var sb = b.Rec.Samples;
            int j = 0; int compared = 0;
            for (int i = 0; i < sa.Count; i++)
            {
                var s = sa[i];
                float t = s[0];
                if (t > upTo + 1e-4f) break;
                // Only a's final sample gets EndTolerance, and it is reached only when upTo covers
                // all of a.
                bool last = i == sa.Count - 1;
                var p = At(sb, t, ref j);
                float d = Dist(s[1], s[2], s[3], p[0], p[1], p[2]);
                float tol = last ? EndTolerance : PositionTolerance;
                if (d > tol) { why = $"diverges at {t:F1}s ({d:F1} m apart)"; return false; }
                compared++;
            }
            // Happens when a's first sample lies after upTo.
            if (compared == 0) { why = "nothing to compare"; return false; }

            //  The events up to shortly before the end must match as well.
            float cutoff = upTo - 0.1f;
            if (!SameEvents(a.Rec.Arenas, b.Rec.Arenas, cutoff, "arenas", out why)) return false;
            //  Checkpoints are compared only when both routes carry them.
            if (a.Rec.Checkpoints != null && b.Rec.Checkpoints != null &&
                !SameEvents(a.Rec.Checkpoints, b.Rec.Checkpoints, cutoff, "checkpoints", out why)) return false;
            return true;
        }

        //  Do both lists hold the same events up to <paramref name="cutoff"/>, in the same
        //  order and at about the same times?
        private static bool SameEvents(List<Recording.ArenaEvent> a, List<Recording.ArenaEvent> b, float cutoff, string what, out string why)
        {
            why = null;
            // A null list counts as empty, so arenas missing on one side still match a route with
            // none before the cutoff.
            var ea = (a ?? new List<Recording.ArenaEvent>()).Where(e => e.Time <= cutoff).OrderBy(e => e.Time).ToList();
            var eb = (b ?? new List<Recording.ArenaEvent>()).Where(e => e.Time <= cutoff).OrderBy(e => e.Time).ToList();
            if (ea.Count != eb.Count) { why = $"{what} differ ({ea.Count} vs {eb.Count} before {cutoff:F1}s)"; return false; }
            for (int i = 0; i < ea.Count; i++)
                if (ea[i].Path != eb[i].Path || Math.Abs(ea[i].Time - eb[i].Time) > EventTimeTolerance)
                { why = $"{what} differ at {ea[i].Time:F1}s ('{ea[i].Path}' vs '{eb[i].Path}' at {eb[i].Time:F1}s)"; return false; }
            return true;
        }

        /// <summary>
        /// Samples are laid out as [time, x, y, z]. Returns the position at time t, interpolated
        /// linearly and clamped to the first and last sample. Example: samples at 1 s (x 0) and 3 s
        /// (x 4) give x 2 at 2 s.
        /// </summary>
        private static float[] At(List<float[]> s, float t, ref int j)
        {
            if (s.Count == 1 || t <= s[0][0]) return new[] { s[0][1], s[0][2], s[0][3] };
            var last = s[s.Count - 1];
            if (t >= last[0]) return new[] { last[1], last[2], last[3] };
            // j is a cursor carried between calls, so times that only increase walk forward; a
            // time behind it restarts from 0.
            if (j >= s.Count - 1 || s[j][0] > t) j = 0;
            while (j < s.Count - 2 && s[j + 1][0] <= t) j++;
            var a = s[j]; var b = s[j + 1];
            // Two samples with the same time would divide by zero without the floor.
            float f = (t - a[0]) / Math.Max(b[0] - a[0], 1e-6f);
            return new[] { a[1] + (b[1] - a[1]) * f, a[2] + (b[2] - a[2]) * f, a[3] + (b[3] - a[3]) * f };
        }

        private static float Dist(float ax, float ay, float az, float bx, float by, float bz)
        {
            float dx = ax - bx, dy = ay - by, dz = az - bz;
            return (float)Math.Sqrt(dx * dx + dy * dy + dz * dz);
        }

        public static IEnumerable<string> Describe(List<PlanItem> items) =>
            items.Select((it, n) => $"{n + 1}. '{it.Sc.Name}' ({it.Sc.Scene}): "
                + (it.PlannedAfter != null ? $"chained after '{it.PlannedAfter}'" : "fresh load")
                + (it.Route != null ? $", route {it.Route.Name} {it.Route.Duration:F1}s" : "")
                + (it.Sc.FreshLoad ? ", FreshLoad" : ""));
    }
}
