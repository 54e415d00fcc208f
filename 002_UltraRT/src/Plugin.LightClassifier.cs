/*
 * Classifies each light that `_proxies.Lights` lists for the scene and, where a case applies,
 * builds an override entry for it, then hands all results to `WriteClassification`. An entry can
 * dim the light, reshape it into an area light on nearby glowing geometry, or step it out of a
 * wall. Two spatial hash grids are built once per call: emissive triangles in 2 m cells and small
 * mesh renderers in 4 m cells. Each light then runs through a first-match chain of cases.
 * `FixtureToArea` and `FixtureToDisc` fill in an entry's shape fields, and `NewEntry` creates the
 * base entry they share.
 */
using BepInEx;
using HarmonyLib;
using Newtonsoft.Json;
using PluginConfig.API;
using PluginConfig.API.Fields;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Runs once per call over a snapshot of the proxy lights. Every non-null light yields
        /// exactly one `LightInfo` in `infos`, even when it leaves early through a `continue`, so
        /// the written output lists skipped lights too.
        /// </summary>
        private void ClassifyLights(string scene)
        {
            // The elapsed time is read only at the very end and passed to `WriteClassification`,
            // so it covers both grid builds and all raycasts.
            var sw = Stopwatch.StartNew();

            // Either transform stays null when there is no player or camera, and the player/effect
            // test below then skips that check.
            var mover = NewMovement.Instance != null ? NewMovement.Instance.transform : null;
            var camT = _camera != null ? _camera.transform : null;

            // Emissive world grid in 2 m cells by centroid.
            var tris = _emissive.WorldTriangles();
            // Floor division rounds negatives downward, not toward zero. For example, (3.1, -0.5,
            // 5.9) lands in cell (1, -1, 2).
            Vector3Int Cell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / 2), Mathf.FloorToInt(p.y / 2), Mathf.FloorToInt(p.z / 2));
            var grid = new Dictionary<Vector3Int, List<int>>();
            // Each triangle index goes into the one cell holding its centroid. A large triangle is
            // therefore found only through its centroid, not through the rest of its surface.
            for (int i = 0; i < tris.Count; i++)
            {
                var c = Cell(tris[i].Centroid);
                if (!grid.TryGetValue(c, out var l)) grid[c] = l = new List<int>(4);
                l.Add(i);
            }

            // Renderer grid in 4 m cells (only small ones:
            // fixture bodies are small, big objects are rooms or walls).
            bool isMesh(Renderer r) => r is MeshRenderer;
            var rgrid = new Dictionary<Vector3Int, List<Renderer>>();
            Vector3Int RCell(Vector3 p) => new Vector3Int(Mathf.FloorToInt(p.x / 4), Mathf.FloorToInt(p.y / 4), Mathf.FloorToInt(p.z / 4));
            // Passing true also includes renderers on inactive objects.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>(true))
            {
                if (r == null || !isMesh(r)) continue;
                // The bounds diagonal must be at most 6 m; larger renderers never enter `rgrid`.
                if (r.bounds.size.magnitude > 6f) continue;
                var c = RCell(r.bounds.center);
                if (!rgrid.TryGetValue(c, out var l)) rgrid[c] = l = new List<Renderer>(4);
                l.Add(r);
            }

            // Visits every 2 m cell that overlaps the cube of half-size `radius` around `p`, then
            // keeps only centroids inside the sphere. For example, radius 1.2 at the origin spans
            // cells (-1,-1,-1) to (0,0,0), which is 8 cells.
            List<int> TrisNear(Vector3 p, float radius)
            {
                var res = new List<int>();
                var lo = Cell(p - Vector3.one * radius); var hi = Cell(p + Vector3.one * radius);
                for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                for (int z = lo.z; z <= hi.z; z++)
                {
                    if (!grid.TryGetValue(new Vector3Int(x, y, z), out var l)) continue;
                    foreach (var i in l) if ((tris[i].Centroid - p).sqrMagnitude <= radius * radius) res.Add(i);
                }
                return res;
            }

            // Always searches a cube of ±4 m in 4 m cells, whatever `pad` is. A renderer counts
            // when its bounds, grown by `pad` in size, contain `p`; with 0.25 that is 0.125 m per
            // side.
            List<Renderer> RenderersAround(Vector3 p, float pad)
            {
                var res = new List<Renderer>();
                var lo = RCell(p - Vector3.one * 4); var hi = RCell(p + Vector3.one * 4);
                for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                for (int z = lo.z; z <= hi.z; z++)
                {
                    if (!rgrid.TryGetValue(new Vector3Int(x, y, z), out var l)) continue;
                    foreach (var r in l)
                    {
                        var b = r.bounds; b.Expand(pad);
                        if (b.Contains(p)) res.Add(r);
                    }
                }
                return res;
            }

            var infos = new List<LightInfo>();
            var dirs = new List<Vector3>();
            // Each index maps to an offset whose components are in -1..1; for example, i = 5 gives
            // (1, 0, -1). The zero offset is skipped, and each offset is normalised so diagonals
            // also have length 1.
            for (int i = 0; i < 26; i++)
            {
                var d = new Vector3(i % 3 - 1, i / 3 % 3 - 1, i / 9 - 1);
                if (d != Vector3.zero) dirs.Add(d.normalized);
            }
            // Every layer except layer 2, Unity's Ignore Raycast layer, is hit by the raycasts and
            // overlap checks below.
            int mask = ~(1 << 2);
            // `ToList` iterates over a copy of the list.
            foreach (var l in _proxies.Lights.ToList())
            {
                if (l == null) continue;
                var info = new LightInfo { Light = l, Path = LightOverrides.NormalizedPath(l.transform) };
                infos.Add(info);
                var t = l.transform;
                var p = t.position;
                // Rec. 709 luma of the raw colour times intensity: white at intensity 1 gives 1.0.
                // The fill test compares this value with 1.2.
                var col = l.color; float lum = (0.2126f * col.r + 0.7152f * col.g + 0.0722f * col.b) * l.intensity;

                if (l.type == LightType.Directional)
                {
                    // A forward vector pointing upward (forward.y above 0.05) marks the light as
                    // fill; everything else counts as the sun.
                    info.Class = -t.forward.y < -0.05f ? "fill-directional" : "sun";
                    info.Note = "directional lights are left alone";
                    continue;
                }
                // Any type other than point or spot, for example area lights, stops here as
                // "other".
                if (l.type != LightType.Point && l.type != LightType.Spot) { info.Class = "other"; continue; }
                // Lights that `IsBuildLight` rejects, and lights parented under the player or the
                // camera, are never changed.
                if (!_proxies.IsBuildLight(l) || (mover != null && t.IsChildOf(mover)) || (camT != null && t.IsChildOf(camT)))
                { info.Class = "player/effect"; continue; }
                // Parent components or path words mark lights that travel with a moving object.
                if (l.GetComponentInParent<EnemyIdentifier>(true) != null || l.GetComponentInParent<ItemIdentifier>(true) != null
                    || HasWord(info.Path, "spawneffect", "/enemies/", "projectile wave"))
                { info.Class = "enemy/item"; info.Note = "on an enemy, a pickup or a spawn effect: moves with it"; continue; }

                // Animated or scripted lights: own their intensity.
                var scripts = l.GetComponents<MonoBehaviour>().Where(b => b != null).Select(b => b.GetType().Name)
                    .Where(n => HasWord(n, "flicker", "light", "blink", "pulse", "fade", "toggle", "switch", "day", "night", "color", "colour", "intensity", "anim", "lerp")).ToList();
                // Only parents are searched, so an `Animator` on a sibling object does not count.
                bool animated = l.GetComponentInParent<Animator>() != null || l.GetComponentInParent<Animation>() != null;
                if (scripts.Count > 0) info.Tags.Add("scripted:" + string.Join("+", scripts.Distinct()));
                if (animated) info.Tags.Add("animated");
                if (!l.gameObject.activeInHierarchy) info.Tags.Add("off-at-load");
                // Path words or the scene names 7-3 and P-2 set "taste", which later stops fill
                // dimming.
                bool taste = HasWord(info.Path, TasteWords) || scene.Contains("7-3") || scene.Contains("P-2");
                if (taste) info.Tags.Add("taste");

                // Lava lights: the lava system dims them.
                if (_lavaLights.Contains(l)) { info.Class = "lava"; info.Note = "the lava system dims it (docs/lava.md)"; continue; }

                // Context around the light: nearby small renderers and the parent path name the fixture.
                bool isFixtureish = _proxies.FixtureBounds.TryGetValue(l, out var fb);
                // `fb` is filled only when `isFixtureish` is true; later uses of `fb` are guarded
                // by that flag or by the radius choice below.
                bool enclosed = _proxies.StaticEnclosed.Contains(l);
                var inside = RenderersAround(p, 0.25f).Where(r => r.bounds.size.magnitude <= 6f).ToList();
                // Renderer names and material names are joined into one text that the word lists
                // are matched against.
                string fixtureText = string.Join(" ", inside.Select(r => r.name + " " + string.Join(" ", r.sharedMaterials.Where(m => m != null).Select(m => m.name))));
                // Keeps the path up to its last slash, so "a/b/light" becomes "a/b". A path with
                // no slash, or with one only at index 0, gives "".
                string pathDir = info.Path.LastIndexOf('/') > 0 ? info.Path.Substring(0, info.Path.LastIndexOf('/')) : "";
                // The order sets the priority: torch, then window, then screen, then lamp. Lamp
                // words are matched in renderer text only, and lamp parent words in the path only.
                string lamp = HasWord(fixtureText + " " + pathDir, TorchWords) ? "torch"
                    : HasWord(fixtureText + " " + pathDir, WindowWords) ? "window"
                    : HasWord(fixtureText + " " + pathDir, ScreenWords) ? "screen"
                    : HasWord(fixtureText, LampWords) || HasWord(pathDir, LampParentWords) ? "lamp" : null;

                // Emissive surfaces near the light.
                var nearIdx = TrisNear(p, isFixtureish ? Mathf.Max(1.2f, fb.extents.magnitude + 0.3f) : 1.2f);
                float area = 0f, psum = 0f; Vector3 nSum = Vector3.zero; Vector3 cSum = Vector3.zero;
                Bounds eb = default; bool have = false;
                foreach (int i in nearIdx)
                {
                    var tr = tris[i];
                    // Each channel of `Le` is raised to 2.2 before the luma weights, so `psum` is
                    // area-weighted luma of those powered colours.
                    var e = new Color(Mathf.Pow(tr.Le.r, 2.2f), Mathf.Pow(tr.Le.g, 2.2f), Mathf.Pow(tr.Le.b, 2.2f));
                    float pw = tr.Area * (0.2126f * e.r + 0.7152f * e.g + 0.0722f * e.b);
                    // `nSum` and `cSum` are area-weighted, so `|nSum|`/`area` later measures how
                    // one-sided the glow is, and `cSum` becomes its weighted centre.
                    area += tr.Area; psum += pw; nSum += tr.Normal * tr.Area; cSum += tr.Centroid * tr.Area;
                    var tb = new Bounds(tr.P0, Vector3.zero); tb.Encapsulate(tr.P0 + tr.E1); tb.Encapsulate(tr.P0 + tr.E2);
                    // `eb` stays at default until the first triangle; `have` prevents it from
                    // encapsulating the origin.
                    if (!have) { eb = tb; have = true; } else eb.Encapsulate(tb);
                }
                // With no triangles nearby, `cSum` stays zero, but every consumer of it requires
                // `area` > 0.004.
                if (area > 0) cSum /= area;

                // Walls and ceilings: rays in 26 directions; solid hits closer than 0.3 m
                // push the open direction away from them.
                float wd = float.MaxValue; Vector3 open = Vector3.zero; int hits = 0;
                foreach (var dir in dirs)
                {
                    // Rays reach 3 m. Only colliders whose bounds diagonal exceeds 4 m count, so
                    // small props do not set `wd` or `open`.
                    if (Physics.Raycast(p, dir, out var rh, 3f, mask, QueryTriggerInteraction.Ignore) && rh.collider != null)
                    {
                        var cb = rh.collider.bounds;
                        if (cb.size.magnitude > 4f) // solid walls only
                        {
                            hits++;
                            if (rh.distance < wd) wd = rh.distance;
                            // The push weight is 0.3 minus the distance: a hit at 0.1 m pushes 0.2
                            // opposite that ray, and hits at 0.3 m or more add nothing.
                            if (rh.distance < 0.3f) open -= dir * (0.3f - rh.distance);
                        }
                    }
                }
                // True when `p` lies within 5 cm of a large collider, which means the light sits
                // in or against a wall.
                bool bad = Physics.CheckSphere(p, 0.05f, mask, QueryTriggerInteraction.Ignore)
                    && Physics.OverlapSphere(p, 0.05f, mask, QueryTriggerInteraction.Ignore).Any(c => c.bounds.size.magnitude > 4f);

                // Brightness: the light's own strength vs what the emissive surfaces give.
                var srcCol = l.color * l.intensity * 1.5f;
                // Estimates the light's own output: range squared times 0.00673 times luma of the
                // powered colour. For example, white at intensity 1 and range 10 gives srcCol 1.5,
                // 1.5^2.2 ≈ 2.44, and ≈ 1.64.
                float litAtSelf = 0.00673f * l.range * l.range * (0.2126f * Mathf.Pow(srcCol.r, 2.2f) + 0.7152f * Mathf.Pow(srcCol.g, 2.2f) + 0.0722f * Mathf.Pow(srcCol.b, 2.2f));
                // The emissive estimate on the same scale, compared with `litAtSelf` below.
                float emAtPt = psum * _emissiveSettings.lightScale / Mathf.PI;

                // A fixture that has a lift entry, is not enclosed, and has no lamp word is also
                // treated as a torch.
                if (lamp == "torch" || (isFixtureish && !enclosed && _fixtureLifts.ContainsKey(l) && lamp == null))
                { info.Class = "fixture:torch"; info.Note = _fixtureLifts.ContainsKey(l) ? "open fire: the fixture lift puts it above the bowl (docs/relight.md, Light fixtures)" : "open fire"; info.Confidence = 0.8f; }
                else if (isFixtureish || enclosed || (lamp != null && inside.Count > 0))
                {
                    // Without a lamp word, the fixture class defaults to lamp. The sub-cases are
                    // tried in order: shade, area light, housing disc, orb, and plain.
                    info.Class = "fixture:" + (lamp ?? "lamp");
                    // Enclosed by a static shade but without its own fixture bounds.
                    if (enclosed && !isFixtureish)
                    { info.Class += "/shade"; info.Note = "inside a static lamp shade: light escapes through its openings (left as is)"; info.Confidence = 0.6f; }
                    else if (area >= 0.004f && area <= 12f && lamp != "window")
                    {
                        // The emissive surface IS the source (eyes, monitor glow): area light on it.
                        FixtureToArea(info, l, cSum, nSum, eb, area, emAtPt, litAtSelf);
                    }
                    else if (isFixtureish && !_fixtureLifts.ContainsKey(l) && HasWord(fixtureText, LampParentWords) && !HasWord(fixtureText, BallWords)
                             && fb.size.y <= 1.2f * Mathf.Max(fb.size.x, fb.size.z) && p.y > fb.center.y - 0.25f * fb.size.y)
                    {
                        // Lamp housings: a downward disc just under the housing.
                        FixtureToDisc(info, l, fb);
                    }
                    else if (isFixtureish && HasWord(fixtureText + " " + pathDir, BallWords))
                    { info.Class = "fixture:orb"; info.Note = "inside a glowing ball (statue orbs): left as is"; info.Confidence = 0.5f; }
                    else { info.Note = "fixture without an emissive part; the lift handles it"; info.Confidence = 0.5f; }
                }
                else if (area > 0.004f)
                {
                    // Glowing geometry nearby but no fixture: the light is only dimmed when the
                    // glow dominates.
                    info.Class = "emissive";
                    info.Note = string.Format("next to an emissive surface ({0:F2} m2; emitter / light intensity {1:F2})", area, emAtPt / Mathf.Max(litAtSelf, 1e-6f));
                    info.Confidence = 0.6f;
                    // When the emissive surface already gives most of the light, dim the light
                    // so the two don't add up twice.
                    if (emAtPt > 0.75f * litAtSelf && litAtSelf > 0f)
                    {
                        // The dim factor is 1 minus half the glow-to-light ratio, clamped to
                        // 0.5..0.85. A ratio of 0.8 gives 0.6, and a ratio of 2 gives 0, which is
                        // clamped to 0.5.
                        float k = Mathf.Clamp(1f - 0.5f * emAtPt / litAtSelf, 0.5f, 0.85f);
                        info.Entry = NewEntry(l, info); info.Entry.Intensity = LightOverrides.Round(k);
                        info.Fix = string.Format("dedupe: intensity x{0:F2} (the emissive surface emits {1:F1}x the light)", k, emAtPt / litAtSelf);
                    }
                }
                else if (lamp != null)
                { info.Class = "fixture:" + lamp + "/named"; info.Note = "named like a fixture but no fixture geometry found around it: left as is"; info.Confidence = 0.4f; }
                // A wide, dim, unscripted light with open air around it is fill light that the
                // bounce lighting covers: dim it; confidence grows with range, dimness and openness.
                else if (!info.Tags.Any(tag => tag.StartsWith("scripted")) && l.range >= 12f && lum <= 1.2f && wd >= 1f)
                {
                    info.Class = "fill";
                    // Example: range 20, lum 0.5, no wall hits gives 0.4 + 0.2 + 0.14 + 0.1 =
                    // 0.84. Range and dimness terms can push the value past 1, which `Clamp01`
                    // caps.
                    float conf = Mathf.Clamp01(0.4f + (l.range - 12f) / 40f + (1.2f - lum) * 0.2f + (hits == 0 ? 0.1f : 0f));
                    info.Confidence = conf;
                    info.Note = string.Format("no source within reach, range {0:F0} m, intensity {1:F2}, {2:F1} m from walls", l.range, lum, wd);
                    if (taste) { info.Note += "; taste call (mood lighting?): not dimmed"; }
                    else
                    {
                        info.Entry = NewEntry(l, info);
                        // Confidence at or above 0.7 halves the light; lower confidence scales it
                        // to 0.7.
                        float f = conf >= 0.7f ? 0.5f : 0.7f;
                        info.Entry.Intensity = f;
                        info.Fix = string.Format("fill: intensity x{0:F2} (bounce covers it)", f);
                    }
                }
                else info.Class = "point";

                // Light inside a wall: step it into the open. Entries that own their
                // geometry stay where they are.
                if (info.Entry != null && info.Entry.OwnsGeometry) { }
                else if (bad || wd < 0.15f)
                {
                    // Needs a nonzero push, meaning some wall within 0.3 m. Fixtures and enclosed
                    // lights are never moved.
                    if (open.sqrMagnitude > 1e-6f && !(isFixtureish || enclosed))
                    {
                        // The step length is 0.35 m minus the wall distance, held to 0.1..0.4. For
                        // example, a wall at 0.1 m gives 0.25 m. When only `bad` fired and `wd` ≥
                        // 0.3, the 0.05 result is raised to 0.1.
                        var step = open.normalized * Mathf.Clamp(0.3f - Mathf.Min(wd, 0.3f) + 0.05f, 0.1f, 0.4f);
                        // The move is made only if the new spot is itself clear; otherwise the
                        // light is tagged "wall:no-room".
                        if (!Physics.CheckSphere(p + step, 0.05f, mask, QueryTriggerInteraction.Ignore))
                        {
                            // Keeps an existing dim entry, so a light can be both dimmed and
                            // moved.
                            info.Entry = info.Entry ?? NewEntry(l, info);
                            info.Entry.Offset = new[] { LightOverrides.Round(step.x), LightOverrides.Round(step.y), LightOverrides.Round(step.z) };
                            info.Fix = (info.Fix != null ? info.Fix + "; " : "") + string.Format("wall: moved {0:F2} m into the room", step.magnitude);
                            info.Tags.Add("wall"); info.Confidence = Mathf.Max(info.Confidence, 0.6f);
                        }
                        else info.Tags.Add("wall:no-room");
                    }
                    // Fixtures a few centimetres inside a wall are built that way.
                }

                // The class, confidence and note are copied last, so they include the wall step
                // and every tag added before this point.
                if (info.Entry != null)
                {
                    info.Entry.Class = info.Class;
                    info.Entry.Confidence = LightOverrides.Round(info.Confidence);
                    info.Entry.Note = info.Fix + (info.Tags.Count > 0 ? " [" + string.Join(", ", info.Tags) + "]" : "");
                }
            }

            // Receives every light's info, including lights with no entry.
            WriteClassification(scene, infos, tris.Count, sw.Elapsed.TotalMilliseconds);
        }

        // A new override entry for the light, at its current position.
        static LightOverrideEntry NewEntry(Light l, LightInfo info)
        {
            // Stores the current world position rounded, the type in lower case such as "point" or
            // "spot", and "classifier" as the source.
            var p = l.transform.position;
            return new LightOverrideEntry { Path = info.Path, Name = LightOverrides.NormalizedName(l.name), Pos = new[] { LightOverrides.Round(p.x), LightOverrides.Round(p.y), LightOverrides.Round(p.z) }, Type = l.type.ToString().ToLowerInvariant(), Source = "classifier" };
        }

        // Area light shaped like the emissive surface(s) around the source: a disc or a
        // rectangle when the surface faces one way, a sphere otherwise.
        private void FixtureToArea(LightInfo info, Light l, Vector3 c, Vector3 nSum, Bounds b, float area, float emI, float lightI)
        {
            // Always replaces any existing entry. `c` and `nSum` are the area-weighted centre and
            // normal sum; `b` is the union of the triangles' bounds.
            var p = l.transform.position;
            var e = info.Entry = NewEntry(l, info);
            // Ratio of 1 means every triangle faces the same way; two equal opposite faces give 0.
            // At 0.6 or above the glow is treated as flat.
            if (nSum.magnitude / Mathf.Max(area, 1e-6f) >= 0.6f)
            {
                var n = nSum.normalized;
                // Around the face normal: the widest world axis that is not (nearly) along it
                Vector3[] axes = { Vector3.right, Vector3.up, Vector3.forward };
                float[] ext = { b.size.x, b.size.y, b.size.z };
                int best = -1; float be = -1;
                for (int i = 0; i < 3; i++)
                    if (1f - Mathf.Abs(Vector3.Dot(axes[i], n)) >= 0.5f && ext[i] > be) { be = ext[i]; best = i; }
                // The chosen axis is projected into the face plane. When no axis qualifies, which
                // happens with normals near a cube diagonal, `DefaultTangent` supplies the
                // tangent.
                Vector3 tan = best >= 0 ? (axes[best] - n * Vector3.Dot(axes[best], n)).normalized : LightOverrides.DefaultTangent(n);
                Vector3 bit = Vector3.Cross(n, tan);
                // The width and height are the box size measured along |tan| and |bit|, each
                // clamped to 0.05..4 m.
                float w = Mathf.Abs(Vector3.Dot(b.size, new Vector3(Mathf.Abs(tan.x), Mathf.Abs(tan.y), Mathf.Abs(tan.z))));
                float h = Mathf.Abs(Vector3.Dot(b.size, new Vector3(Mathf.Abs(bit.x), Mathf.Abs(bit.y), Mathf.Abs(bit.z))));
                w = Mathf.Clamp(w, 0.05f, 4f); h = Mathf.Clamp(h, 0.05f, 4f);
                // The disc test: sides within 15% of each other and the glow covering less than
                // 85% of w × h. A unit disc (0.785 m²) in a 1 × 1 box becomes a disc; a full
                // square becomes a rect.
                bool round = Mathf.Abs(w - h) < 0.15f * Mathf.Max(w, h) && area < 0.85f * w * h;
                e.Shape = round ? "disc" : "rect";
                e.Size = round ? new[] { LightOverrides.Round(Mathf.Max(w, h)), LightOverrides.Round(Mathf.Max(w, h)) } : new[] { LightOverrides.Round(w), LightOverrides.Round(h) };
                e.Normal = new[] { LightOverrides.Round(n.x), LightOverrides.Round(n.y), LightOverrides.Round(n.z) };
                e.Tangent = new[] { LightOverrides.Round(tan.x), LightOverrides.Round(tan.y), LightOverrides.Round(tan.z) };
                // The area light sits 3 cm out from the glow's area-weighted centre
                // along its normal. The offset is relative to the light.
                var off = c + n * 0.03f - p; // just off the glowing surface, outward
                e.Offset = new[] { LightOverrides.Round(off.x), LightOverrides.Round(off.y), LightOverrides.Round(off.z) };
                info.Fix = string.Format("{0} {1:F2} x {2:F2} m on its glowing part (moved {3:F2} m)", e.Shape, e.Size[0], e.Size[1], off.magnitude);
            }
            else
            {
                // Round or blobby glow (eyes, a bulb): a sphere around it.
                float r = Mathf.Clamp(0.5f * Mathf.Min(b.size.x, Mathf.Min(b.size.y, b.size.z)), 0.04f, 0.5f);
                // A flat box clamps to 0.04, so the radius falls back to half the diagonal over
                // √3. A 0.3 × 0.3 × 0 box gives 0.12 m.
                if (r < 0.05f) r = Mathf.Clamp(0.5f * b.size.magnitude / 1.732f, 0.04f, 0.5f);
                e.Shape = "sphere";
                e.Size = new[] { LightOverrides.Round(2 * r), LightOverrides.Round(2 * r) };
                // An offset is written only when the glow centre is more than 2 cm from the light.
                var off = c - p; if (off.magnitude > 0.02f) e.Offset = new[] { LightOverrides.Round(off.x), LightOverrides.Round(off.y), LightOverrides.Round(off.z) };
                info.Fix = string.Format("sphere r {0:F2} m at its glowing part", r);
            }
            info.Confidence = 0.7f;
            // Same dimming rule as for plain emissive lights, with confidence lowered to 0.6.
            if (lightI > 0f && emI > 0.75f * lightI)
            {
                float kk = Mathf.Clamp(1f - 0.5f * emI / lightI, 0.5f, 0.85f);
                e.Intensity = LightOverrides.Round(kk);
                info.Fix += string.Format("; dedupe: intensity x{0:F2} (its glowing part emits {1:F1}x the light)", kk, emI / lightI);
                info.Confidence = 0.6f;
            }
        }

        // Lamp housings: a downward disc or rectangle just under the housing.
        private void FixtureToDisc(LightInfo info, Light l, Bounds fb)
        {
            // Always replaces any existing entry; only the x and z footprint of `fb` sets the
            // size.
            var p = l.transform.position;
            var e = info.Entry = NewEntry(l, info);
            // Takes 80% of each footprint side, clamped to 0.05..3 m. For example, 1.0 × 0.9 gives
            // 0.8 × 0.72, which is within 15%, so it becomes a 0.8 m disc.
            float w = Mathf.Clamp(fb.size.x * 0.8f, 0.05f, 3f);
            float h = Mathf.Clamp(fb.size.z * 0.8f, 0.05f, 3f);
            bool round = Mathf.Abs(w - h) < 0.15f * Mathf.Max(w, h);
            e.Shape = round ? "disc" : "rect";
            e.Size = round ? new[] { LightOverrides.Round(Mathf.Max(w, h)), LightOverrides.Round(Mathf.Max(w, h)) } : new[] { LightOverrides.Round(w), LightOverrides.Round(h) };
            // Always faces straight down with an x tangent, whatever the housing's rotation.
            e.Normal = new[] { 0f, -1f, 0f };
            e.Tangent = new[] { 1f, 0f, 0f };
            // Centred under the housing's footprint, 3 cm below its bottom.
            var off = new Vector3(fb.center.x - p.x, fb.min.y - 0.03f - p.y, fb.center.z - p.z);
            e.Offset = new[] { LightOverrides.Round(off.x), LightOverrides.Round(off.y), LightOverrides.Round(off.z) };
            info.Fix = string.Format("{0} {1:F2} m under its housing (moved {2:F2} m)", e.Shape, e.Size[0], off.magnitude);
            // The lowest confidence among the geometry cases.
            info.Confidence = 0.45f;
        }
    }
}
