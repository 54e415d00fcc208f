/*
 * Finds additive, transparent shaft meshes in the loaded scene and turns each one into data that
 * can be drawn again: a Cone for the light it belongs to, plus convex BeamHull plane sets that
 * carry per-face brightness gradients. EnsureBuilt scans the scene's MeshRenderers, inactive ones
 * included, and tries each mesh in turn against a parent spot light, then against a point or spot
 * light sitting at the cone's apex, and, when window beams are on, as a light-less beam whose
 * source end is worked out from colours, taper or tilt plus raycasts. Vertex positions come
 * through WorldVertices and Positions, whose per-mesh cache lasts for one build only, and Version
 * goes up after every build. UpdateFakes then disables the matched original renderers while the
 * feature is on. It records each renderer it turned off, so ShowFakes, Clear or a rebuild can
 * switch exactly those back on.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UltraRT.Bench;

namespace UltraRT
{
    internal sealed class LightShafts
    {
        /// <summary>
        /// Reflection handle for a non-public Renderer property that WorldVertices reads on
        /// static-batched renderers; if the lookup fails, the null-conditional call yields null and
        /// the identity matrix is used instead.
        /// </summary>
        private static readonly System.Reflection.PropertyInfo StaticBatchRoot =
            typeof(Renderer).GetProperty("staticBatchRootTransform",
                System.Reflection.BindingFlags.Instance |
                System.Reflection.BindingFlags.NonPublic);

        /// <summary>
        /// Substrings searched for in the lowercased "material name + renderer name" key; a single
        /// hit is enough, so overlapping entries such as "shaft" and "lightshaft" do no harm.
        /// </summary>
        private static readonly string[] ShaftNames = {
            "lightshaft", "lightpillar", "light shaft",
            "lightray", "light ray", "godray", "shaft",
        };

        /// <summary>
        /// One record per light. It holds the cone in world space, with Apex at the light, Axis
        /// pointing down the cone, CosHalf as the cosine of the half-angle, and Length as the
        /// farthest vertex projected on the axis. Fakes and Hulls collect every shaft mesh matched
        /// to that light.
        /// </summary>
        public sealed class Cone
        {
            public Light Light;
            public Vector3 Apex;
            public Vector3 Axis;
            /// <summary>
            /// Smaller values mean a wider cone; when several meshes feed a parented cone, the
            /// smallest (widest) value is kept.
            /// </summary>
            public float CosHalf;
            /// <summary>
            /// Reciprocal of the gap between the cosine of a narrowed inner half-angle and CosHalf,
            /// capped at 10000 by the 1e-4 floor on the gap; see Match for a worked value.
            /// </summary>
            public float Sharp;
            public float Length;
            public bool Parented;
            /// <summary>
            /// Axis expressed in the light's local frame, so WorldAxis can follow the light as it
            /// rotates; only parented cones set it.
            /// </summary>
            public Vector3 LocalAxis;
            /// <summary>
            /// Largest clamped _Color alpha among the parented beam materials; stays 0 for cones
            /// built by Match.
            /// </summary>
            public float BeamAlpha;

            /// <summary>
            /// Parented cones turn LocalAxis back into world space through the light's current
            /// transform, so the axis follows the light; other cones keep the fixed axis from build
            /// time.
            /// </summary>
            public Vector3 WorldAxis
            {
                get
                {
                    if (!Parented || Light == null)
                        return Axis;
                    return Light.transform.TransformDirection(LocalAxis);
                }
            }

            /// <summary>
            /// A parented cone counts as in place whenever its light exists. Any other cone needs
            /// the light within 0.5 m of the apex recorded at build time, since 0.25 is 0.5
            /// squared; a light that has moved further away fails the check, and its fakes are not
            /// hidden.
            /// </summary>
            public bool InPlace
            {
                get
                {
                    if (Light == null)
                        return false;
                    if (Parented)
                        return true;
                    return (Light.transform.position - Apex).sqrMagnitude <= 0.25f;
                }
            }

            /// <summary>
            /// Nearest distance along the axis at which a parented beam mesh starts, floored at
            /// 0.35 m; MaxValue means no parented mesh has set it, because only MatchParentSpot
            /// lowers it.
            /// </summary>
            public float Start = float.MaxValue;
            /// <summary>
            /// Starts black so that the first beam colour, whose largest component is at least 0,
            /// always replaces it; after that, a colour replaces it only when its brightest channel
            /// is at least as bright.
            /// </summary>
            public Color BeamColor = Color.black;
            /// <summary>
            /// Original renderers this cone stands in for; UpdateFakes hides them for non-parented
            /// cones, and hull renderers are hidden separately by UpdateBeamFakes.
            /// </summary>
            public readonly List<Renderer> Fakes = new List<Renderer>();
            public readonly List<BeamHull> Hulls = new List<BeamHull>();
        }

        /// <summary>
        /// A beam mesh reduced to a convex hull. Each entry in Planes is an outward unit normal in
        /// xyz and an offset in w, so every hull vertex satisfies dot(n, v) &lt;= w within the
        /// fitting tolerance. When Local is set, planes, Center, FaceGrad and the free-beam points
        /// are in Space's local frame; otherwise they are in world space.
        /// </summary>
        public sealed class BeamHull
        {
            public Renderer Renderer;
            public Light Light;
            /// <summary>
            /// False for static-batched renderers, whose vertices stay in world space; true hulls
            /// move with Space.
            /// </summary>
            public bool Local;
            /// <summary>
            /// The light's transform for a parented hull and the renderer's transform for a window
            /// beam; null when the hull is not Local.
            /// </summary>
            public Transform Space;
            /// <summary>
            /// Set for window beams with no light; Source, SourceEnd and FreeAxis are filled only
            /// in that case.
            /// </summary>
            public bool Free;
            /// <summary>
            /// Virtual source point placed far upstream of the beam's source end; SourceEnd is that
            /// source end and FreeAxis the direction light travels, all in Space's frame when
            /// Local.
            /// </summary>
            public Vector3 Source;
            public Vector3 SourceEnd;
            public Vector3 FreeAxis;
            public Vector4[] Planes;
            /// <summary>
            /// Centre of the distinct vertices' bounding box; Radius is the largest distance from
            /// it to a vertex, giving a bounding sphere.
            /// </summary>
            public Vector3 Center;
            public float Radius;
            public float Start;
            /// <summary>
            /// Additive colour built from material colour times normalised vertex hue times alpha,
            /// with alpha forced to 1.
            /// </summary>
            public Color Add;
            /// <summary>
            /// One linear brightness function per plane: brightness at a point p is dot(xyz, p) +
            /// w. Zero means no triangle lies on that face, and (0,0,0,1) is a constant 1 when the
            /// mesh has no vertex colours.
            /// </summary>
            public Vector4[] FaceGrad;
            /// <summary>
            /// Cleared only when the material enables the _FOG_OFF keyword.
            /// </summary>
            public bool Fog;
            /// <summary>
            /// Stay 0 unless the material enables distance fading; see the end of FitHull.
            /// </summary>
            public float FadeNear;
            public float FadeFar;
            /// <summary>
            /// Derived from the material's _Cull value. With Unity's CullMode numbering (1 = Front,
            /// 2 = Back), culling front faces drops Entry and culling back faces drops Exit.
            /// </summary>
            public bool Entry = true;
            public bool Exit = true;
            /// <summary>
            /// Frame number compared with Time.frameCount in UpdateBeamFakes. Starting at -100
            /// keeps a new hull more than 2 frames stale, so its renderer is not hidden until
            /// LastDrawn is given a recent frame.
            /// </summary>
            public int LastDrawn = -100;

            /// <summary>
            /// A hull is usable while its renderer exists and its object is active in the
            /// hierarchy. The renderer must also be enabled, unless hiddenByUs says this class
            /// disabled it. A light hull also needs its light active and enabled; a free hull needs
            /// only its Space transform when it is Local.
            /// </summary>
            public bool Live(bool hiddenByUs)
            {
                if (this.Renderer == null)
                    return false;
                bool itsLight = this.Free ? (!this.Local || this.Space != null)
                    : (this.Light != null && this.Light.isActiveAndEnabled);
                return (itsLight && this.Renderer.gameObject.activeInHierarchy
                    && (this.Renderer.enabled || hiddenByUs));
            }
        }

        /// <summary>
        /// Goes up by one after each full build in EnsureBuilt, so holders of cones or hulls can
        /// tell that the set was replaced; Clear does not change it.
        /// </summary>
        public int Version { get; private set; }

        private readonly ManualLogSource _log;
        /// <summary>
        /// Keyed by light, so several shaft meshes around one lamp share a single Cone and are all
        /// added to its Fakes.
        /// </summary>
        private readonly Dictionary<Light, Cone> _cones = new Dictionary<Light, Cone>();
        /// <summary>
        /// Positions read per shared mesh, so meshes used by many renderers are read once per
        /// build. A null result is cached as well, and EnsureBuilt clears the cache when the scan
        /// ends.
        /// </summary>
        private readonly Dictionary<Mesh, Vector3[]> _meshCache =
            new Dictionary<Mesh, Vector3[]>();
        /// <summary>
        /// Lamp fakes this class disabled; only these are switched back on, so renderers that were
        /// already off stay off.
        /// </summary>
        private readonly List<Renderer> _hidden = new List<Renderer>();
        /// <summary>
        /// Scratch list reused by WorldVertices; that method returns a copy, so callers may keep
        /// the result across later calls.
        /// </summary>
        private readonly List<Vector3> _tmp = new List<Vector3>(256);
        /// <summary>
        /// Scene object of the last build, compared by reference in EnsureBuilt.
        /// </summary>
        private object _scene;
        public LightShaftSettings Settings = new LightShaftSettings();
        /// <summary>
        /// Whether lamp fakes are currently hidden; UpdateFakes does lamp work only when the wanted
        /// state differs from this.
        /// </summary>
        private bool _hide;
        /// <summary>
        /// Real time before which EnsureBuilt skips the check for destroyed lights and renderers,
        /// limiting that scan to once a second.
        /// </summary>
        private float _nextStaleCheck;
        /// <summary>
        /// Beam renderers disabled by UpdateBeamFakes; HiddenByBeams reports membership here.
        /// </summary>
        private readonly HashSet<Renderer> _hiddenBeams = new HashSet<Renderer>();
        /// <summary>
        /// Rebuilt on every UpdateBeamFakes call as the set of beam renderers that should be hidden
        /// this frame.
        /// </summary>
        private readonly HashSet<Renderer> _beamKeep = new HashSet<Renderer>();
        private readonly List<Renderer> _tmpShow = new List<Renderer>();
        public readonly List<BeamHull> FreeHulls = new List<BeamHull>();
        /// <summary>
        /// Hit buffer for the window-beam raycasts; RaycastNonAlloc fills at most 32 entries and
        /// drops any further hits.
        /// </summary>
        private readonly RaycastHit[] _freeHits = new RaycastHit[32];
        /// <summary>
        /// Caps the window-beam rejection messages at 24 per build; reset at the start of each
        /// build.
        /// </summary>
        private int _freeRejectLogged;
        /// <summary>
        /// Window-beam setting used for the last build; EnsureBuilt rebuilds when
        /// Settings.windowBeams no longer matches it.
        /// </summary>
        private bool _builtWindowBeams;

        public LightShafts(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Re-enables every renderer this class disabled before dropping its references, so none
        /// stay off once forgotten. Clearing _scene makes the next EnsureBuilt rebuild even for the
        /// same scene.
        /// </summary>
        public void Clear()
        {
            ShowFakes();
            _cones.Clear();
            FreeHulls.Clear();
            _meshCache.Clear();
            _scene = null;
        }

        public int Count => _cones.Count;

        public bool TryGet(Light l, out Cone c)
        {
            c = null;
            return l != null && _cones.TryGetValue(l, out c);
        }

        public IEnumerable<Cone> Cones => _cones.Values;

        /// <summary>
        /// Rebuilds only for a new non-null scene, for a changed window-beam setting, or after a
        /// stale check finds a destroyed light, fake renderer or free-hull renderer. The Unity null
        /// comparison reports destroyed objects as null.
        /// </summary>
        public void EnsureBuilt(object scene, IList<Light> lights)
        {
            if (scene == null)
                return;
            if (scene == _scene && Settings.windowBeams == _builtWindowBeams)
            {
                if (Time.realtimeSinceStartup < _nextStaleCheck)
                    return;
                _nextStaleCheck = Time.realtimeSinceStartup + 1f;
                bool gone = false;
                foreach (Cone c in _cones.Values)
                {
                    if (c.Light == null) { gone = true; break; }
                    foreach (Renderer f in c.Fakes)
                        if (f == null) { gone = true; break; }
                    if (gone) break;
                }
                foreach (BeamHull b in FreeHulls)
                    if (b.Renderer == null) { gone = true; break; }
                if (!gone) return;
                _log.LogInfo("Light shafts: a matched light or cone mesh is gone; fitting again");
            }
            // Everything hidden under the old matches is shown again before the lists are cleared,
            // because after clearing nothing would switch those renderers back on.
            ShowFakes();
            _cones.Clear();
            FreeHulls.Clear();
            _meshCache.Clear();
            _scene = scene;
            _builtWindowBeams = Settings.windowBeams;
            _freeRejectLogged = 0;

            var sw = System.Diagnostics.Stopwatch.StartNew();
            int shafts = 0, rejected = 0;
            // The true argument includes inactive objects, so shafts on disabled lamps are matched
            // too. Each shaft mesh tries the light matches first; only when those fail, and window
            // beams are on, is it tried as a light-less beam.
            foreach (var m in UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true))
            {
                if (!IsShaft(m))
                    continue;
                shafts++;
                try
                {
                    if (Match(m, lights))
                        continue;
                    if (Settings.windowBeams && MatchFree(m))
                        continue;
                    rejected++;
                    // Only the first 8 rejections per build get the detailed geometry dump.
                    if (rejected <= 8)
                        LogRejected(m, lights);
                }
                catch (Exception e)
                {
                    rejected++;
                    _log.LogWarning($"Light shafts: '{m.name}': {e.Message}");
                }
            }
            // The position cache is needed only during the scan; dropping it frees the arrays and
            // makes the next build read meshes afresh.
            _meshCache.Clear();
            Version++;
            _log.LogInfo(string.Format(
                "Light shafts: {0} lights with a fake cone, {1} window beams ({2} shaft meshes, {3} left to the game) in {4:F1} ms",
                _cones.Count, FreeHulls.Count, shafts, rejected, sw.Elapsed.TotalMilliseconds));
            int n = 0;
            foreach (Cone c in _cones.Values)
            {
                // Logs at most the first 12 cones in dictionary order.
                if (n++ >= 12) break;
                _log.LogInfo(
                    $"Light shafts: '{c.Light.name}' at {c.Apex:F2} axis {c.Axis:F2} half angle " +
                    $"{Mathf.Acos(c.CosHalf) * Mathf.Rad2Deg:F0} deg length {c.Length:F1} m, " +
                    (c.Parented
                        ? $"parent spot (angle {c.Light.spotAngle:F0}, beam from {c.Start:F1} m, colour {c.BeamColor} alpha {c.BeamAlpha:F2}, {c.Hulls.Count} hulls) "
                        : "") +
                    $"range {c.Light.range:F0} intensity {c.Light.intensity:F2} colour {c.Light.color}, " +
                    $"fakes {string.Join(", ", c.Fakes.ConvertAll(f => f.name))}");
            }
        }

        /// <summary>
        /// Keeps a renderer only when its material uses the specific master shader with the
        /// TRANSPARENCY keyword and a _DstBlend of 1, which is BlendMode.One, i.e. additive. Its
        /// material-plus-renderer name must also contain one of ShaftNames. Any name containing
        /// "lava" is excluded first, even if it also contains a shaft word.
        /// </summary>
        private static bool IsShaft(MeshRenderer r)
        {
            Material m = r.sharedMaterial;
            if (m == null || m.shader == null || m.shader.name != "ULTRAKILL/Master")
                return false;
            if (!m.IsKeywordEnabled("TRANSPARENCY"))
                return false;
            if (!m.HasProperty("_DstBlend") || Mathf.RoundToInt(m.GetFloat("_DstBlend")) != 1)
                return false;
            string key = (m.name + " " + r.name).ToLowerInvariant();
            if (key.Contains("lava"))
                return false;
            foreach (string name in ShaftNames)
                if (key.Contains(name))
                    return true;
            return false;
        }

        /// <summary>
        /// Diagnostic only. It logs where the rejected mesh sits and, when a Light exists on it or
        /// an ancestor, that light's settings and the result of Fit with the light as apex, so
        /// rejected cones can be compared with accepted ones.
        /// </summary>
        private void LogRejected(MeshRenderer r, IList<Light> lights)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Light near = r.GetComponentInParent<Light>(true);
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append($"Light shafts: rejected '{GameControl.PathOf(r.transform)}' mesh '{mf?.sharedMesh?.name}' verts {mf?.sharedMesh?.vertexCount} " +
                $"static {r.isPartOfStaticBatch} bounds {r.bounds.center:F1} size {r.bounds.size:F1} scale " +
                $"{r.transform.lossyScale:F1} rot {r.transform.rotation.eulerAngles:F0}");
            if (near != null)
                sb.Append($"; parent light '{near.name}' {near.type} at {near.transform.position:F1} fwd " +
                    $"{near.transform.forward:F2} angle {near.spotAngle:F0} range {near.range:F0} int " +
                    $"{near.intensity:F2} on {near.isActiveAndEnabled} in list {lights.Contains(near)}");
            List<Vector3> vs = WorldVertices(r);
            // Runs over a one-element array, so only the parent light, when present, is tested.
            foreach (Light l in new[] { near })
            {
                if (l == null || vs == null) continue;
                bool fit = Fit(l.transform.position, vs, out Vector3 ax, out float ch, out float len, out float ad);
                float maxD = 0;
                foreach (Vector3 v in vs) maxD = Mathf.Max(maxD, (v - l.transform.position).magnitude);
                sb.Append($"; fit {fit} axis {ax:F2} half {Mathf.Acos(Mathf.Clamp(ch, -1, 1)) * Mathf.Rad2Deg:F0} len {len:F1} apexDist {ad:F2} maxD {maxD:F1}");
            }
            _log.LogInfo(sb.ToString());
        }

        /// <summary>
        /// Accepts a mesh as the fake cone of the point or spot light closest to its nearest
        /// vertex. The light must lie inside the mesh bounds grown by 2 m in size, and Fit must
        /// accept it as apex. The cone can be no longer than three times the light's range (range
        /// floored at 1), and no wider than 60 degrees in half-angle.
        /// </summary>
        private bool Match(MeshRenderer r, IList<Light> lights)
        {
            if (Settings.parentSpots && MatchParentSpot(r))
                return true;

            Bounds b = r.bounds;
            // Expand(2) adds 2 m to the box size, so a light just outside the mesh can still count
            // as its apex.
            b.Expand(2f);
            Light best = null;
            float bestErr = float.MaxValue;
            Vector3 bestAxis = default;
            float bestCos = 0, bestLen = 0;
            List<Vector3> bestVerts = null;
            foreach (Light l in lights)
            {
                if (l == null || (l.type != LightType.Point && l.type != LightType.Spot))
                    continue;
                Vector3 p = l.transform.position;
                if (!b.Contains(p))
                    continue;
                // Vertices are read lazily, only once some light lies inside the box; an
                // unreadable mesh ends the search for every light.
                if (bestVerts == null && (bestVerts = WorldVertices(r)) == null)
                    return false;
                if (!Fit(p, bestVerts, out Vector3 axis, out float cosHalf, out float len, out float err))
                    continue;
                // err is Fit's apexDist, the distance from the light to the nearest vertex, so the
                // light closest to the tip of the cone wins.
                if (err >= bestErr || len > 3f * Mathf.Max(l.range, 1f))
                    continue;
                // cos 60 degrees is 0.5, so any half-angle above 60 degrees is skipped.
                if (cosHalf < Mathf.Cos(60f * Mathf.Deg2Rad))
                    continue;
                best = l;
                bestErr = err;
                bestAxis = axis;
                bestCos = cosHalf;
                bestLen = len;
            }
            if (best == null)
                return false;
            // When the light already has a cone, its geometry is kept from the first match, and
            // the mesh is only added to Fakes.
            if (!_cones.TryGetValue(best, out Cone c))
            {
                // The softened inner half-angle is a fraction of the cone's half-angle. For a 30
                // degree cone and an edge setting of 0.8, the inner angle is 24 degrees; cos 24 =
                // 0.9135 against cos 30 = 0.8660 leaves a 0.0475 gap, so Sharp is about 21.
                float half = Mathf.Acos(bestCos) * Mathf.Clamp(Settings.edge, 0.05f, 0.99f);
                float soft = Mathf.Cos(half);
                c = new Cone
                {
                    Light = best,
                    Apex = best.transform.position,
                    Axis = bestAxis,
                    CosHalf = bestCos,
                    Sharp = 1f / Mathf.Max(soft - bestCos, 1e-4f),
                    Length = bestLen,
                };
                _cones[best] = c;
            }
            c.Fakes.Add(r);
            return true;
        }

        /// <summary>
        /// Fits a beam mesh to the spot light found on itself or an ancestor. The light's forward
        /// direction only selects the far vertices; the cone axis is the mean direction to them and
        /// must be within 20 degrees of forward. Later meshes for the same light widen and lengthen
        /// one shared cone, and each mesh also gets its own convex hull when FitHull succeeds.
        /// </summary>
        private bool MatchParentSpot(MeshRenderer r)
        {
            var light = r.GetComponentInParent<Light>(true);
            if (light == null || light.type != LightType.Spot)
                return false;
            List<Vector3> vs = WorldVertices(r);
            if (vs == null)
                return false;
            Vector3 apex = light.transform.position;
            Vector3 axis = light.transform.forward;
            float maxAxial = 0;
            foreach (Vector3 v in vs)
                maxAxial = Mathf.Max(maxAxial, Vector3.Dot(v - apex, axis));
            // A mesh reaching less than 2 m along the light's forward direction is not taken as
            // its beam.
            if (maxAxial < 2f)
                return false;
            Vector3 dir = Vector3.zero;
            foreach (Vector3 v in vs)
            {
                Vector3 d = v - apex;
                // Only vertices past half the forward reach set the direction, so the end near the
                // lamp, where vertices cluster around the apex, does not bend the axis.
                if (Vector3.Dot(d, axis) > 0.5f * maxAxial)
                    dir += d.normalized;
            }
            if (dir.sqrMagnitude < 1e-6f)
                return false;
            dir = dir.normalized;
            if (Vector3.Dot(dir, axis) < Mathf.Cos(20f * Mathf.Deg2Rad))
                return false;
            float cosHalf = 1f;
            float far = 0, need = float.MaxValue;
            foreach (Vector3 v in vs)
            {
                Vector3 d = v - apex;
                float a = Vector3.Dot(d, dir);
                far = Mathf.Max(far, a);
                // need tracks the nearest axial distance of any vertex; together with the 0.35 m
                // floor applied below, it becomes the cone's Start.
                need = Mathf.Min(need, a);
                if (a <= 0.5f * maxAxial)
                    continue;
                // The cosine is measured only on the far half, where vertex directions describe
                // the cone's opening.
                cosHalf = Mathf.Min(cosHalf, a / Mathf.Max(d.magnitude, 1e-4f));
            }
            float coneAngle = Mathf.Acos(Mathf.Clamp(cosHalf, -1f, 1f)) * Mathf.Rad2Deg;
            // The half-angle must lie between 1 and 75 degrees and may exceed half the spot angle
            // by at most 15 degrees; a 40 degree spot therefore accepts beams up to 35 degrees.
            if (coneAngle < 1f || coneAngle > 75f || coneAngle > 0.5f * light.spotAngle + 15f)
                return false;
            if (!_cones.TryGetValue(light, out Cone c))
            {
                // Axis and LocalAxis come from the first mesh matched to this light; later meshes
                // change only the angle, length, start and colour.
                c = new Cone
                {
                    Light = light,
                    Apex = apex,
                    Axis = dir,
                    CosHalf = cosHalf,
                    Length = far,
                    Parented = true,
                    LocalAxis = light.transform.InverseTransformDirection(dir),
                };
                _cones[light] = c;
            }
            c.CosHalf = Mathf.Min(c.CosHalf, cosHalf);
            c.Length = Mathf.Max(c.Length, far);
            // Sharp is recomputed because CosHalf may have just widened; the formula matches the
            // one in Match.
            float soft2 = Mathf.Cos(Mathf.Acos(c.CosHalf) * Mathf.Clamp(Settings.edge, 0.05f, 0.99f));
            c.Sharp = 1f / Mathf.Max(soft2 - c.CosHalf, 1e-4f);
            c.Start = Mathf.Min(c.Start, Mathf.Max(need, 0.35f));
            Material bm = r.sharedMaterial;
            if (bm != null && bm.HasProperty("_Color"))
            {
                Color bc = bm.GetColor("_Color");
                if (bc.maxColorComponent >= c.BeamColor.maxColorComponent)
                    c.BeamColor = new Color(bc.r, bc.g, bc.b, 1f);
                c.BeamAlpha = Mathf.Max(c.BeamAlpha, Mathf.Clamp01(bc.a));
            }
            // The mesh counts as matched even if its hull fails below; it then stays among the
            // fakes with no hull of its own.
            c.Fakes.Add(r);
            try
            {
                var hull = FitHull(r, light, vs, dir);
                if (hull != null)
                    c.Hulls.Add(hull);
            }
            catch (Exception e)
            {
                _log.LogWarning($"Light shafts: beam hull of '{r.name}': {e.Message}");
            }
            return true;
        }

        /// <summary>
        /// Wraps MatchFreeCore and logs the reason for the first 24 rejections of a build.
        /// </summary>
        private bool MatchFree(MeshRenderer r)
        {
            bool ok = MatchFreeCore(r, out string why);
            if (!ok && _freeRejectLogged++ < 24)
                _log.LogInfo($"Light shafts: no window beam from '{GameControl.PathOf(r.transform)}': {why}");
            return ok;
        }

        /// <summary>
        /// Infers a light-less beam from the mesh alone. It finds the long axis, picks the source
        /// end from a vertex-colour gradient, a taper or a downward tilt, and pushes that end past
        /// static geometry with raycasts. It then fits a hull whose virtual source lies far
        /// upstream.
        /// </summary>
        private bool MatchFreeCore(MeshRenderer r, out string why)
        {
            why = null;
            List<Vector3> vs = WorldVertices(r);
            if (vs == null || vs.Count < 5)
            {
                why = "no vertices";
                return false;
            }
            Vector3 c = Vector3.zero;
            foreach (Vector3 v in vs) c += v;
            c /= vs.Count;
            // Unnormalised covariance sums of the vertices about their centroid; only their
            // direction matters to the power iteration below.
            float cxx = 0, cxy = 0, cxz = 0, cyy = 0, cyz = 0, czz = 0;
            foreach (Vector3 v in vs)
            {
                Vector3 d = v - c;
                cxx += d.x * d.x; cxy += d.x * d.y; cxz += d.x * d.z;
                cyy += d.y * d.y; cyz += d.y * d.z; czz += d.z * d.z;
            }
            // Power iteration: repeatedly multiplying by the covariance matrix and normalising
            // turns the start vector, roughly (1,1,1) normalised, toward the direction of greatest
            // spread. Thirty-two rounds are run with no convergence test.
            Vector3 ax = new Vector3(0.577f, 0.577f, 0.577f);
            for (int i = 0; i < 32; i++)
            {
                Vector3 nx = new Vector3(
                    cxx * ax.x + cxy * ax.y + cxz * ax.z,
                    cxy * ax.x + cyy * ax.y + cyz * ax.z,
                    cxz * ax.x + cyz * ax.y + czz * ax.z);
                // The product vanishes when the vertices have no spread left along the current
                // vector, for example when they all coincide.
                if (nx.sqrMagnitude < 1e-12f)
                {
                    why = "flat";
                    return false;
                }
                ax = nx.normalized;
            }
            string basis = null;
            List<Color> cols = VertexColors(r);
            if (cols != null && cols.Count == vs.Count)
            {
                float lo = float.MaxValue, hi = float.MinValue;
                float[] bright = new float[vs.Count];
                for (int i = 0; i < vs.Count; i++)
                {
                    // Brightness is the mean of RGB scaled by alpha, the same measure FitHull uses
                    // for its face gradients.
                    bright[i] = (cols[i].r + cols[i].g + cols[i].b) / 3f * cols[i].a;
                    lo = Mathf.Min(lo, bright[i]); hi = Mathf.Max(hi, bright[i]);
                }
                if (hi - lo > 0.3f)
                {
                    // Two weighted centroids: fade weighs each vertex by its normalised brightness
                    // and so sits at the bright end, while keep weighs by the complement and sits
                    // at the dim end.
                    Vector3 fade = Vector3.zero, keep = Vector3.zero;
                    float sf = 0, sk = 0;
                    for (int i = 0; i < vs.Count; i++)
                    {
                        float w = (bright[i] - lo) / (hi - lo);
                        fade += vs[i] * w; sf += w;
                        keep += vs[i] * (1f - w); sk += 1f - w;
                    }
                    // The difference runs from the bright centroid to the dim one, which is taken
                    // as the direction light travels. Bright vertices around y = 10 and dim ones
                    // around y = 0 give a downward axis.
                    Vector3 d = keep / Mathf.Max(sk, 1e-4f) - fade / Mathf.Max(sf, 1e-4f);
                    // Centroids less than 0.5 m apart give no usable direction, so the
                    // power-iteration axis is kept.
                    if (d.magnitude > 0.5f)
                    {
                        ax = d.normalized;
                        basis = "vertex colours";
                    }
                }
            }
            // bl and bh are the extents along the axis, measured from the centroid; area is the
            // largest distance of any vertex from the axis line, i.e. a radius.
            float bl = float.MaxValue, bh = float.MinValue, area = 0;
            foreach (Vector3 v in vs)
            {
                Vector3 d = v - c;
                float a = Vector3.Dot(d, ax);
                bl = Mathf.Min(bl, a); bh = Mathf.Max(bh, a);
                area = Mathf.Max(area, (d - ax * a).magnitude);
            }
            float length = bh - bl;
            if (length < 2f)
            {
                why = $"short ({length:F1} m)";
                return false;
            }
            if (basis == null)
            {
                // Without a colour gradient, the mesh must be at least 1.5 times as long as its
                // radius before its shape is trusted to show an end.
                if (length < 1.5f * area)
                {
                    why = $"no vertex gradient (colours {cols?.Count ?? 0}) and not elongated ({length:F1} x {area:F1} m)";
                    return false;
                }
                // Compares the mean radius of the first and last quarters along the axis. A beam
                // widening by more than 15 percent is taken to start at its narrow end, and the
                // axis is flipped when needed so it points away from that end.
                float lowHalf = 0, highHalf = 0;
                int lowN = 0, highN = 0;
                foreach (Vector3 v in vs)
                {
                    Vector3 d = v - c;
                    float a = Vector3.Dot(d, ax);
                    Vector3 off = d - ax * a;
                    float rad = off.magnitude;
                    if (a < bl + 0.25f * length) { lowHalf += rad; lowN++; }
                    else if (a > bh - 0.25f * length) { highHalf += rad; highN++; }
                }
                if (lowN == 0 || highN == 0) { why = "no ends"; return false; }
                lowHalf /= lowN; highHalf /= highN;
                if (highHalf > 1.15f * lowHalf)
                    basis = "narrow end";
                else if (lowHalf > 1.15f * highHalf)
                {
                    ax = -ax; basis = "narrow end";
                }
                else if (Mathf.Abs(ax.y) > 0.25f)
                {
                    if (ax.y > 0) ax = -ax;
                    basis = "upper end";
                }
                else
                {
                    why = "no source end (no gradient, no taper, level)";
                    return false;
                }
                if (basis != null && new Vector3(ax.x, ax.y, ax.z).magnitude > 0)
                {
                    // Flipping the axis negates and swaps the extents, so bl and bh are measured
                    // again along the final direction before the source end is taken at bl.
                    bl = float.MaxValue; bh = float.MinValue;
                    foreach (Vector3 v in vs)
                    {
                        float a = Vector3.Dot(v - c, ax);
                        bl = Mathf.Min(bl, a); bh = Mathf.Max(bh, a);
                    }
                }
            }
            Vector3 platform = Vector3.zero;
            int n = 0;
            foreach (Vector3 v in vs)
                if (Vector3.Dot(v - c, ax) < bl + 0.1f * length) { platform += v; n++; }
            if (n == 0) { why = "no end vertices"; return false; }
            platform /= n;
            // Slides the mean along the axis until its axial coordinate equals bl exactly, so it
            // lies on the end plane.
            platform -= ax * (Vector3.Dot(platform - c, ax) - bl);
            float source = 0;
            float reach = 0.4f * length;
            // Ray starts are the cap centre plus up to 23 cap vertices, each pulled 10 percent of
            // the way toward the centre so the rays run just inside the beam's edge.
            var starts = new List<Vector3> { platform };
            foreach (Vector3 v in vs)
                if (Vector3.Dot(v - c, ax) < bl + 0.1f * length && starts.Count < 24)
                {
                    Vector3 on = v - ax * (Vector3.Dot(v - c, ax) - bl);
                    starts.Add(Vector3.Lerp(on, platform, 0.1f));
                }
            foreach (Vector3 s in starts)
            {
                // Each ray starts reach (40 percent of the length) downstream of the end plane,
                // casts back toward the source across all layers while ignoring triggers, and runs
                // 0.5 m past the end plane.
                int hits = UnityEngine.Physics.RaycastNonAlloc(s + ax * reach, -ax, _freeHits, reach + 0.5f,
                    ~0, QueryTriggerInteraction.Ignore);
                for (int h = 0; h < hits; h++)
                {
                    Collider col = _freeHits[h].collider;
                    // Colliders attached to a rigidbody are skipped, so moving objects do not
                    // shift the source end.
                    if (col == null || col.attachedRigidbody != null)
                        continue;
                    // A hit at distance d lies reach - d downstream of the end plane. With a 10 m
                    // beam, reach is 4 m, and a wall hit 3 m along the ray gives a source end 1 m
                    // in, which becomes 1.1 m after the 0.1 m margin; the deepest hit over all
                    // rays wins.
                    source = Mathf.Max(source, reach - _freeHits[h].distance + 0.1f);
                }
            }
            source = Mathf.Clamp(source, 0, reach);
            platform += ax * source;
            // The virtual source sits at least 60 m upstream, or four times the beam length if
            // that is further; a 20 m beam puts it 80 m back.
            float far = Mathf.Max(4f * length, 60f);
            BeamHull free = FitHull(r, null, vs, ax, platform - ax * far);
            if (free == null)
            {
                why = "no hull (logged above)";
                return false;
            }
            // Free-beam points are stored in the renderer's local frame when the hull is Local,
            // matching the frame FitHull used with no light, so they move with the object.
            var toLocal = free.Local ? r.transform.worldToLocalMatrix : Matrix4x4.identity;
            free.Free = true;
            free.Space = free.Local ? r.transform : null;
            free.Source = toLocal.MultiplyPoint3x4(platform - ax * far);
            free.SourceEnd = toLocal.MultiplyPoint3x4(platform);
            free.FreeAxis = toLocal.MultiplyVector(ax);
            FreeHulls.Add(free);
            if (FreeHulls.Count <= 12)
                _log.LogInfo($"Light shafts: window beam '{GameControl.PathOf(r.transform)}': source end at {platform:F1} ({basis}), light travels {ax:F2}, " +
                    $"{length:F1} m long, {area:F1} m wide, source end moved {source:F1} m past the window");
            return true;
        }

        /// <summary>
        /// Builds a convex hull from the renderer's vertices. Vertices are moved into the light's
        /// or the renderer's local frame unless the renderer is static-batched, merged within half
        /// the tolerance, and capped at 64 distinct points. Every supporting plane through three of
        /// them is kept, and 4 to 8 distinct planes are required. The method also derives colour,
        /// per-face brightness, culling, fog and fade from the material, and returns null whenever
        /// the shape cannot be represented.
        /// </summary>
        private BeamHull FitHull(MeshRenderer r, Light l, List<Vector3> world, Vector3 axisWorld,
            Vector3 sourceWorld = default)
        {
            bool local = !r.isPartOfStaticBatch;
            Transform space = l != null ? l.transform : r.transform;
            Matrix4x4 toLocal = local ? space.worldToLocalMatrix : Matrix4x4.identity;
            var distinct = new List<Vector3>();
            // local2 stays index-aligned with the world list and with the mesh's vertex range,
            // which Triangles and VertexColors rely on.
            var local2 = new List<Vector3>(world.Count);
            Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
            foreach (Vector3 v in world)
            {
                Vector3 p = toLocal.MultiplyPoint3x4(v);
                local2.Add(p);
                lo = Vector3.Min(lo, p);
                hi = Vector3.Max(hi, p);
            }
            float size = (hi - lo).magnitude;
            if (size <= 1e-4f)
                return null;
            // Tolerance is 0.2 percent of the bounding-box diagonal; a 10 m diagonal gives 0.02 m,
            // and vertices closer than 0.01 m are merged.
            float tol = 2e-3f * size;
            foreach (Vector3 p in local2)
            {
                bool dup = false;
                foreach (Vector3 d in distinct)
                    if ((d - p).sqrMagnitude < 0.25f * tol * tol) { dup = true; break; }
                if (!dup)
                    distinct.Add(p);
                // The plane search below tests every vertex triple against every vertex, so even
                // 64 points mean 41,664 triples.
                if (distinct.Count > 64)
                {
                    _log.LogInfo($"Light shafts: beam '{r.name}' has over 64 distinct vertices: the game draws it");
                    return null;
                }
            }
            var planes = new List<Vector4>();
            int n = distinct.Count;
            for (int i = 0; i < n; i++)
                for (int j = i + 1; j < n; j++)
                    for (int k = j + 1; k < n; k++)
                    {
                        Vector3 nn = Vector3.Cross(distinct[j] - distinct[i], distinct[k] - distinct[i]);
                        float m = nn.magnitude;
                        // Skips triples whose two edges are nearly parallel, with a sine below
                        // 0.001, since their normal would be unreliable.
                        if (m < 1e-3f * (distinct[j] - distinct[i]).magnitude * (distinct[k] - distinct[i]).magnitude)
                            continue;
                        nn /= m;
                        float d0 = Vector3.Dot(nn, distinct[i]);
                        bool above = true, below = true;
                        for (int p = 0; p < n && (above || below); p++)
                        {
                            float sd = Vector3.Dot(nn, distinct[p]) - d0;
                            if (sd > tol) above = false;
                            if (sd < -tol) below = false;
                        }
                        // A plane with vertices more than the tolerance away on both sides cuts
                        // through the shape and is not a hull face.
                        if (!above && !below) continue;
                        // Normals are flipped so they point outward, with all vertices on the
                        // negative side.
                        if (!above) { nn = -nn; d0 = -d0; }
                        bool dup = false;
                        foreach (Vector4 q in planes)
                            if (Vector3.Dot(new Vector3(q.x, q.y, q.z), nn) > 0.9999f && Mathf.Abs(q.w - d0) < tol)
                            { dup = true; break; }
                        if (!dup) planes.Add(new Vector4(nn.x, nn.y, nn.z, d0));
                    }
            if (planes.Count < 4 || planes.Count > 8)
            {
                _log.LogInfo($"Light shafts: beam '{r.name}' hull has {planes.Count} planes: the game draws it");
                return null;
            }
            // Every distinct vertex must lie on some hull plane; a vertex strictly inside the hull
            // means the mesh is not convex and is left to be drawn normally.
            foreach (Vector3 v in distinct)
            {
                bool onPlane = false;
                foreach (Vector4 pl in planes)
                    if (Mathf.Abs(Vector3.Dot(new Vector3(pl.x, pl.y, pl.z), v) - pl.w) <= tol)
                    { onPlane = true; break; }
                if (!onPlane)
                {
                    _log.LogInfo($"Light shafts: beam '{r.name}' is not convex: the game draws it");
                    return null;
                }
            }
            Vector3 bLo = Vector3.positiveInfinity, bHi = Vector3.negativeInfinity;
            foreach (Vector3 v in distinct)
            {
                bLo = Vector3.Min(bLo, v); bHi = Vector3.Max(bHi, v);
            }
            Vector3 center = 0.5f * (bLo + bHi);
            float rad = 0;
            foreach (Vector3 v in distinct)
                rad = Mathf.Max(rad, (v - center).magnitude);
            float nearAxis = float.MaxValue;
            // The hull's Start is the nearest vertex distance along the axis, measured from the
            // light or from the free beam's virtual source, and floored at 0.35 m.
            Vector3 at = l != null ? l.transform.position : sourceWorld;
            foreach (Vector3 v in world)
                nearAxis = Mathf.Min(nearAxis, Vector3.Dot(v - at, axisWorld));
            var hull = new BeamHull
            {
                Renderer = r, Light = l, Local = local, Space = local ? space : null,
                Planes = planes.ToArray(), Center = center, Radius = rad, Start = Mathf.Max(nearAxis, 0.35f),
            };
            Material bm = r.sharedMaterial;
            Color ic = bm != null && bm.HasProperty("_Color") ? bm.GetColor("_Color") : Color.white;
            float ia = Mathf.Clamp01(ic.a);
            // With a source blend factor of One, colour is added regardless of alpha, so alpha is
            // treated as 1.
            if (bm != null && bm.HasProperty("_SrcBlend") && Mathf.RoundToInt(bm.GetFloat("_SrcBlend")) == 1)
                ia = 1f;
            List<Color> cols = VertexColors(r);
            Color tint = Color.white;
            float[] vbright = null;
            if (cols != null && cols.Count == local2.Count)
            {
                vbright = new float[local2.Count];
                Color mean = Color.clear;
                for (int i = 0; i < local2.Count; i++)
                {
                    mean += cols[i];
                    vbright[i] = (cols[i].r + cols[i].g + cols[i].b) / 3f * cols[i].a;
                }
                // The mean vertex colour is divided by its own channel average to give a hue with
                // average 1: a mean of (0.6, 0.3, 0.0) becomes (2, 1, 0). Black or missing colours
                // leave white.
                tint = mean / local2.Count;
                float m = (tint.r + tint.g + tint.b) / 3f;
                if (m > 1e-4f) { tint.r /= m; tint.g /= m; tint.b /= m; }
                else tint = Color.white;
            }
            List<int> tris = Triangles(r, local2.Count);
            hull.FaceGrad = new Vector4[planes.Count];
            var faceLog = new System.Text.StringBuilder();
            for (int f = 0; f < planes.Count; f++)
            {
                Vector4 pl = planes[f];
                Vector3 nf = new Vector3(pl.x, pl.y, pl.z);
                // Without triangle data, faces cannot be told apart, so every plane gets the same
                // fit over all vertices, or a constant 1.
                if (tris == null)
                {
                    hull.FaceGrad[f] = vbright != null ? FitLinear(local2, vbright)
                        : new Vector4(0f, 0f, 0f, 1f);
                    continue;
                }
                var verts = new List<int>();
                int faceTris = 0;
                for (int t = 0; t + 2 < tris.Count; t += 3)
                {
                    bool on = true;
                    for (int e = 0; e < 3; e++)
                        if (Mathf.Abs(Vector3.Dot(nf, local2[tris[t + e]]) - pl.w) > tol) { on = false; break; }
                    if (!on) continue;
                    faceTris++;
                    for (int e = 0; e < 3; e++)
                        if (!verts.Contains(tris[t + e])) verts.Add(tris[t + e]);
                }
                // A plane with no triangles on it, such as an open end of the mesh, contributes no
                // brightness.
                if (faceTris == 0) { hull.FaceGrad[f] = Vector4.zero; faceLog.Append(" -"); continue; }
                if (vbright == null) { hull.FaceGrad[f] = new Vector4(0f, 0f, 0f, 1f); faceLog.Append($" {faceTris}t"); continue; }
                var pts = new List<Vector3>(verts.Count);
                var vals = new float[verts.Count];
                float blo = float.MaxValue, bhi = float.MinValue;
                for (int k = 0; k < verts.Count; k++)
                {
                    pts.Add(local2[verts[k]]);
                    vals[k] = vbright[verts[k]];
                    blo = Mathf.Min(blo, vals[k]);
                    bhi = Mathf.Max(bhi, vals[k]);
                }
                hull.FaceGrad[f] = FitLinear(pts, vals);
                faceLog.Append($" {faceTris}t {blo:F2}-{bhi:F2}");
            }
            hull.Add = new Color(ic.r * tint.r * ia, ic.g * tint.g * ia, ic.b * tint.b * ia, 1f);
            int cull = bm != null && bm.HasProperty("_Cull") ? Mathf.RoundToInt(bm.GetFloat("_Cull")) : 0;
            // A missing _Cull property reads as 0, which keeps both Entry and Exit.
            hull.Entry = cull != 1;
            hull.Exit = cull != 2;
            hull.Fog = bm != null && !bm.IsKeywordEnabled("_FOG_OFF");
            // Fade distances are read only when the keyword and the enabling float are both set;
            // otherwise they stay at 0.
            if (bm != null && bm.IsKeywordEnabled("DISTANCE_FADE")
                && bm.HasProperty("_CameraFadingEnabled") && bm.GetFloat("_CameraFadingEnabled") > 0.5f)
            {
                hull.FadeNear = bm.HasProperty("_CameraNearFadeDistance") ? bm.GetFloat("_CameraNearFadeDistance") : 0;
                hull.FadeFar = bm.HasProperty("_CameraFarFadeDistance") ? bm.GetFloat("_CameraFarFadeDistance") : 0;
            }
            _log.LogInfo($"Light shafts: beam hull '{GameControl.PathOf(r.transform)}' material '{bm?.name}': {planes.Count} planes, {distinct.Count} vertices, " +
                $"radius {rad:F1}, from {hull.Start:F1} m, adds ({hull.Add.r:F3}, {hull.Add.g:F3}, {hull.Add.b:F3}) per face x vertex brightness (faces:{faceLog}) (colour {ic}, vertex hue {tint}), " +
                $"cull {cull}, fog {hull.Fog}, fade {hull.FadeNear:F1}-{hull.FadeFar:F1} m, " +
                $"{(!local ? "static" : l != null ? "follows its light" : "follows its object")}");
            return hull;
        }

        /// <summary>
        /// Least-squares fit of the values as a linear function of position: the 3x3 normal
        /// equations of the centred points, augmented with the centred values, are solved by
        /// Gauss-Jordan elimination with partial pivoting. Points at x = 0 and x = 2 with values 0
        /// and 1 give a gradient of about 0.5 along x and an offset of about 0.
        /// </summary>
        private static Vector4 FitLinear(List<Vector3> pts, float[] v)
        {
            int n = pts.Count;
            Vector3 c = Vector3.zero;
            float bmean = 0;
            for (int i = 0; i < n; i++) { c += pts[i]; bmean += v[i]; }
            c /= n; bmean /= n;
            double[,] M = new double[3, 4];
            double vmax = 0;
            for (int i = 0; i < n; i++)
            {
                Vector3 d = pts[i] - c;
                double[] x = { d.x, d.y, d.z };
                for (int a = 0; a < 3; a++)
                {
                    for (int b = 0; b < 3; b++) M[a, b] += x[a] * x[b];
                    M[a, 3] += x[a] * (v[i] - bmean);
                }
                vmax += d.sqrMagnitude;
            }
            // A small ridge term, scaled by the points' spread, keeps the system solvable when the
            // points are coplanar, as face vertices are; the gradient along the face normal then
            // comes out near zero.
            for (int a = 0; a < 3; a++) M[a, a] += 1e-6 * vmax + 1e-12;
            for (int col = 0; col < 3; col++)
            {
                int piv = col;
                for (int r = col + 1; r < 3; r++)
                    if (System.Math.Abs(M[r, col]) > System.Math.Abs(M[piv, col])) piv = r;
                for (int k = 0; k < 4; k++) { double t = M[col, k]; M[col, k] = M[piv, k]; M[piv, k] = t; }
                for (int r = 0; r < 3; r++)
                    if (r != col)
                    {
                        double m = M[r, col] / M[col, col];
                        for (int k = col; k < 4; k++) M[r, k] -= m * M[col, k];
                    }
            }
            // After full elimination the matrix is diagonal, so each unknown is its right-hand
            // side divided by its pivot.
            Vector3 grad = new Vector3((float)(M[0, 3] / M[0, 0]), (float)(M[1, 3] / M[1, 1]), (float)(M[2, 3] / M[2, 2]));
            if (float.IsNaN(grad.x) || float.IsNaN(grad.y) || float.IsNaN(grad.z))
                grad = Vector3.zero;
            // The offset turns the centred fit into an absolute one, so the value at p is
            // dot(grad, p) + w.
            return new Vector4(grad.x, grad.y, grad.z, bmean - Vector3.Dot(grad, c));
        }

        /// <summary>
        /// Returns the renderer's triangle indices rebased to its vertex range, so that 0 is the
        /// first vertex WorldVertices read. It returns null when the mesh is missing, reading
        /// fails, any index falls outside rangeCount, or fewer than three indices remain.
        /// </summary>
        private static List<int> Triangles(MeshRenderer r, int rangeCount)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null)
                return null;
            int first = 0;
            int from = 0;
            int to = mesh.subMeshCount;
            int[] raw;
            // A static-batched renderer owns the submeshes from subMeshStartIndex on, one per
            // material and at least one; its vertex range starts at the first of those submeshes.
            if (r.isPartOfStaticBatch)
            {
                from = r.subMeshStartIndex;
                to = from + Math.Max(1, r.sharedMaterials.Length);
                if (from < 0 || to > mesh.subMeshCount)
                    return null;
                SubMeshDescriptor sm = mesh.GetSubMesh(from);
                first = sm.firstVertex;
            }
            try
            {
                if (mesh.isReadable)
                {
                    var all = new List<int>();
                    for (int s = from; s < to; s++)
                    {
                        if (mesh.GetTopology(s) != MeshTopology.Triangles)
                            continue;
                        // The true argument applies each submesh's base vertex, matching the
                        // manual addition in the GPU branch.
                        foreach (int i in mesh.GetIndices(s, true))
                            all.Add(i);
                    }
                    raw = all.ToArray();
                }
                else
                {
                    // Meshes without CPU access are read back from the GPU index buffer in its 16-
                    // or 32-bit format, and only the index ranges of the wanted submeshes are
                    // kept.
                    using (GraphicsBuffer buf = mesh.GetIndexBuffer())
                    {
                        int count = buf.count;
                        int[] idx = new int[count];
                        if (mesh.indexFormat == IndexFormat.UInt16)
                        {
                            ushort[] shorts = new ushort[count];
                            buf.GetData(shorts, 0, 0, count);
                            for (int i = 0; i < count; i++)
                                idx[i] = shorts[i];
                        }
                        else
                        {
                            uint[] ints = new uint[count];
                            buf.GetData(ints, 0, 0, count);
                            for (int i = 0; i < count; i++)
                                idx[i] = (int)ints[i];
                        }
                        var all = new List<int>();
                        for (int s = from; s < to; s++)
                        {
                            SubMeshDescriptor sm = mesh.GetSubMesh(s);
                            if (sm.topology != MeshTopology.Triangles)
                                continue;
                            for (int i = sm.indexStart; i < sm.indexStart + sm.indexCount && i < count; i++)
                                all.Add(idx[i] + sm.baseVertex);
                        }
                        raw = all.ToArray();
                    }
                }
            }
            catch (Exception)
            {
                return null;
            }
            var tris = new List<int>(raw.Length);
            foreach (int i in raw)
            {
                int v = i - first;
                // One out-of-range index discards the whole list, since triangles spanning
                // vertices outside the hull's list cannot be matched to positions.
                if (v < 0 || v >= rangeCount)
                    return null;
                tris.Add(v);
            }
            if (tris.Count < 3)
                return null;
            return tris;
        }

        /// <summary>
        /// Returns vertex colours over the same vertex range WorldVertices uses: the whole mesh, or
        /// the start submesh's range when static-batched. It returns null when the mesh has no
        /// colour attribute or when GPU data is in a format other than 4-component 8-bit normalised
        /// or 32-bit float.
        /// </summary>
        private static List<Color> VertexColors(MeshRenderer r)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null || !mesh.HasVertexAttribute(VertexAttribute.Color))
                return null;
            int first = 0;
            int count = mesh.vertexCount;
            if (r.isPartOfStaticBatch)
            {
                int sub = r.subMeshStartIndex;
                if (sub < 0 || sub >= mesh.subMeshCount)
                    return null;
                SubMeshDescriptor sm = mesh.GetSubMesh(sub);
                first = sm.firstVertex;
                count = sm.vertexCount;
            }
            Color[] all = null;
            if (mesh.isReadable)
            {
                all = mesh.colors;
            }
            else
            {
                VertexAttributeFormat fmt = mesh.GetVertexAttributeFormat(VertexAttribute.Color);
                if (mesh.GetVertexAttributeDimension(VertexAttribute.Color) != 4
                    || (fmt != VertexAttributeFormat.UNorm8 && fmt != VertexAttributeFormat.Float32))
                    return null;
                int stream = mesh.GetVertexAttributeStream(VertexAttribute.Color);
                int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Color);
                int stride = mesh.GetVertexBufferStride(stream);
                int verts = mesh.vertexCount;
                using (GraphicsBuffer buf = mesh.GetVertexBuffer(stream))
                {
                    // GraphicsBuffer.GetData is read into 32-bit words, rounded up to cover the
                    // whole buffer, and then copied into bytes, so each vertex can be decoded at
                    // its stride and attribute offset.
                    uint[] words = new uint[(verts * stride + 3) / 4];
                    buf.GetData(words, 0, 0, words.Length);
                    byte[] bytes = new byte[verts * stride];
                    System.Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
                    all = new Color[verts];
                    for (int i = 0; i < verts; i++)
                    {
                        int at = i * stride + offset;
                        all[i] = fmt == VertexAttributeFormat.UNorm8
                            ? new Color(bytes[at] / 255f, bytes[at + 1] / 255f, bytes[at + 2] / 255f, bytes[at + 3] / 255f)
                            : new Color(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4),
                                BitConverter.ToSingle(bytes, at + 8), BitConverter.ToSingle(bytes, at + 12));
                    }
                }
            }
            if (all == null || all.Length == 0)
                return null;
            var cols = new List<Color>(count);
            // Stops at the end of the colour array, so callers compare the count with their vertex
            // count before using the colours.
            for (int i = first; i < first + count && i < all.Length; i++)
                cols.Add(all[i]);
            return cols;
        }

        /// <summary>
        /// Tests whether point p can be the apex of a cone-shaped vertex set. The farthest vertex
        /// must be at least 2 m away, and the nearest within 1 m or 10 percent of that distance.
        /// The axis is the mean direction to the far-half vertices, and the half-angle must fall
        /// between 3 and 75 degrees. The out values are filled even on rejection, which LogRejected
        /// prints.
        /// </summary>
        private static bool Fit(Vector3 p, List<Vector3> verts, out Vector3 axis, out float cosHalf,
            out float length, out float apexDist)
        {
            axis = Vector3.down;
            cosHalf = 0f;
            length = 0f;
            apexDist = float.MaxValue;
            float maxD = 0f;
            foreach (Vector3 v in verts)
            {
                float d = (v - p).magnitude;
                if (d < apexDist) apexDist = d;
                if (d > maxD) maxD = d;
            }
            // With the farthest vertex 30 m away, the nearest must lie within 3 m of p; for
            // shorter meshes the 1 m floor applies.
            if (maxD < 2f || apexDist > Mathf.Max(1f, 0.1f * maxD))
                return false;
            Vector3 sum = Vector3.zero;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - p;
                float m = d.magnitude;
                if (m > 0.5f * maxD)
                    sum += d / m;
            }
            if (sum.sqrMagnitude < 1e-6f)
                return false;
            axis = sum.normalized;
            cosHalf = 1f;
            foreach (Vector3 v in verts)
            {
                Vector3 d = v - p;
                float m = d.magnitude;
                if (m <= 0.5f * maxD)
                    continue;
                cosHalf = Mathf.Min(cosHalf, Vector3.Dot(d / m, axis));
                length = Mathf.Max(length, Vector3.Dot(d, axis));
            }
            // cos 75 is about 0.259 and cos 3 about 0.9986, so cones narrower than 3 degrees or
            // wider than 75 degrees are rejected.
            return cosHalf > Mathf.Cos(75f * Mathf.Deg2Rad) && cosHalf < Mathf.Cos(3f * Mathf.Deg2Rad);
        }

        /// <summary>
        /// Returns a fresh list of world-space vertex positions for the renderer, or null when
        /// there is no mesh, the positions cannot be read, or the range is empty. For
        /// static-batched renderers, only the start submesh's vertex range is used, transformed by
        /// the batch root when the reflection finds one.
        /// </summary>
        private List<Vector3> WorldVertices(MeshRenderer r)
        {
            MeshFilter mf = r.GetComponent<MeshFilter>();
            Mesh mesh = mf != null ? mf.sharedMesh : null;
            if (mesh == null)
                return null;
            Vector3[] pos = Positions(mesh);
            if (pos == null)
                return null;
            _tmp.Clear();
            int first = 0;
            int count = pos.Length;
            Matrix4x4 toWorld;
            if (r.isPartOfStaticBatch)
            {
                int sub = r.subMeshStartIndex;
                if (sub < 0 || sub >= mesh.subMeshCount)
                    return null;
                SubMeshDescriptor sm = mesh.GetSubMesh(sub);
                first = sm.firstVertex;
                count = sm.vertexCount;
                Transform root = StaticBatchRoot?.GetValue(r) as Transform;
                toWorld = root != null ? root.localToWorldMatrix : Matrix4x4.identity;
            }
            else
            {
                toWorld = r.transform.localToWorldMatrix;
            }
            for (int i = first; i < first + count && i < pos.Length; i++)
                _tmp.Add(toWorld.MultiplyPoint3x4(pos[i]));
            if (_tmp.Count <= 0)
                return null;
            // Copied out because _tmp is cleared by the next call.
            return new List<Vector3>(_tmp);
        }

        /// <summary>
        /// Reads positions from the CPU copy when the mesh is readable, otherwise from the GPU
        /// vertex buffer when they are stored as 32-bit floats. Any other case yields null, and
        /// that null is cached too, so the mesh is not read again within the build.
        /// </summary>
        private Vector3[] Positions(Mesh mesh)
        {
            if (_meshCache.TryGetValue(mesh, out Vector3[] cached))
                return cached;
            Vector3[] pos = null;
            if (mesh.isReadable)
            {
                pos = mesh.vertices;
            }
            else if (mesh.HasVertexAttribute(VertexAttribute.Position)
                && mesh.GetVertexAttributeFormat(VertexAttribute.Position) == VertexAttributeFormat.Float32)
            {
                int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
                int offset = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
                int stride = mesh.GetVertexBufferStride(stream);
                int count = mesh.vertexCount;
                using (GraphicsBuffer buf = mesh.GetVertexBuffer(stream))
                {
                    uint[] words = new uint[(count * stride + 3) / 4];
                    buf.GetData(words, 0, 0, words.Length);
                    byte[] bytes = new byte[count * stride];
                    System.Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
                    pos = new Vector3[count];
                    for (int i = 0; i < count; i++)
                    {
                        int at = i * stride + offset;
                        pos[i] = new Vector3(BitConverter.ToSingle(bytes, at), BitConverter.ToSingle(bytes, at + 4),
                            BitConverter.ToSingle(bytes, at + 8));
                    }
                }
            }
            _meshCache[mesh] = pos;
            return pos;
        }

        /// <summary>
        /// Beam fakes are refreshed on every call, while lamp fakes change only when the wanted
        /// hide state flips. Lamp fakes hidden here belong only to non-parented cones whose light
        /// is still in place; parented beams are covered by UpdateBeamFakes.
        /// </summary>
        public void UpdateFakes(bool active)
        {
            // Fakes are hidden only while the caller reports the feature active, it is enabled in
            // settings, and keepFakes is off.
            bool hide = active && Settings.enabled && !Settings.keepFakes;
            UpdateBeamFakes(hide && Settings.beams);
            if (hide == _hide)
                return;
            // Turning hiding off re-enables exactly the recorded renderers; turning it on after a
            // rebuild finds _hide already false, because ShowLampFakes reset it.
            if (_hide)
                ShowLampFakes();
            _hide = hide;
            if (!hide)
                return;
            foreach (Cone c in _cones.Values)
            {
                if (!c.InPlace || c.Parented)
                    continue;
                foreach (Renderer f in c.Fakes)
                {
                    // Renderers already disabled are not recorded, so this class never turns on
                    // something it did not turn off.
                    if (f != null && f.enabled)
                    {
                        f.enabled = false;
                        _hidden.Add(f);
                    }
                }
            }
        }

        /// <summary>
        /// Keeps hidden every hull renderer whose LastDrawn is within 2 frames of the current
        /// frame: at frame 100, a hull last drawn at 98 stays hidden and one at 97 is shown again.
        /// Passing false empties the keep set, so every beam this class hid is re-enabled.
        /// </summary>
        private void UpdateBeamFakes(bool on)
        {
            int frame = Time.frameCount;
            _beamKeep.Clear();
            if (on)
            {
                foreach (Cone c in _cones.Values)
                {
                    if (!c.Parented)
                        continue;
                    foreach (BeamHull b in c.Hulls)
                        if (b.Renderer != null && frame - b.LastDrawn <= 2)
                            _beamKeep.Add(b.Renderer);
                }
                foreach (BeamHull b in FreeHulls)
                    if (b.Renderer != null && frame - b.LastDrawn <= 2)
                        _beamKeep.Add(b.Renderer);
            }
            // Renderers to show are gathered first and removed afterwards, because a HashSet
            // cannot be modified while it is being enumerated.
            _tmpShow.Clear();
            foreach (Renderer h in _hiddenBeams)
                if (!_beamKeep.Contains(h))
                    _tmpShow.Add(h);
            foreach (Renderer s in _tmpShow)
            {
                if (s != null)
                    s.enabled = true;
                // Destroyed renderers are still removed from the set even though they cannot be
                // re-enabled.
                _hiddenBeams.Remove(s);
            }
            foreach (Renderer k in _beamKeep)
            {
                // Only renderers that are enabled at this point are disabled and recorded, so
                // renderers another system turned off are left alone.
                if (!_hiddenBeams.Contains(k) && k.enabled)
                {
                    k.enabled = false;
                    _hiddenBeams.Add(k);
                }
            }
        }

        /// <summary>
        /// Tells a beam renderer disabled here from one disabled elsewhere, the distinction
        /// BeamHull.Live takes as hiddenByUs.
        /// </summary>
        public bool HiddenByBeams(Renderer r)
        {
            return _hiddenBeams.Contains(r);
        }

        private void ShowLampFakes()
        {
            foreach (Renderer f in _hidden)
                if (f != null)
                    f.enabled = true;
            _hidden.Clear();
            // Resetting _hide means the next UpdateFakes with hiding wanted runs the hide pass
            // again, which picks up cones from a new build.
            _hide = false;
        }

        /// <summary>
        /// Restores both lamp fakes and beam fakes; EnsureBuilt and Clear call it before dropping
        /// the cones and hulls that reference those renderers.
        /// </summary>
        private void ShowFakes()
        {
            ShowLampFakes();
            foreach (Renderer f in _hiddenBeams)
                if (f != null)
                    f.enabled = true;
            _hiddenBeams.Clear();
        }
    }
}
