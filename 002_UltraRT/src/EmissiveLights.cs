using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// <summary>Emissive surfaces as a light source.
    ///
    /// Every traced submesh whose proxy material emits, or whose part takes over a light's power
    /// (handover), is decoded into triangles in the space of its owner (a combined static group or
    /// a dynamic proxy). Each triangle carries its linear radiance: the material's emission (colour
    /// x intensity x texture mean) times the emitter scale of the light rules, plus the handed-over
    /// power spread over its area. Lava surfaces are split into small triangles and scaled by the
    /// lava light setting. Owners carry their local-to-world matrix, refreshed as they move.
    ///
    /// The visible emitters form the active set. An alias table over its triangles picks one with
    /// probability proportional to its power, mixed in RIS mode with a distance weight to the camera
    /// and the portal views.
    ///
    /// GPU layout: tris = 4 float4 per triangle (p0 + owner index, e1 + two-sided, e2 + world area,
    /// radiance + medium weight); owners = float4x4 local-to-world; alias = 4 uints per active slot
    /// (threshold, partner slot, own pdf, partner pdf); active = triangle index per slot.</summary>
    internal sealed class EmissiveLights
    {
        public EmissiveLightSettings Settings = new EmissiveLightSettings();
        /// <summary>Brightness scale of an emitter from the light rules: (material, emission texture, source).</summary>
        public Func<Material, Texture, Transform, float> LightScaleOf;
        /// <summary>Handover power of a 1:1 part: xyz power, w = 1 + air fraction.</summary>
        public Func<Material, Transform, Vector4> PowerOf;
        /// <summary>Handover power of an atlas-baked part: world bounds with power (xyz) and 1 + air (w).</summary>
        public Func<Material, List<KeyValuePair<Bounds, Vector4>>> BakedPowerOf;
        public Func<Material, bool> IsPowerPart, IsAtlasPart;
        /// <summary>Extra view origins (portals) for the importance weight.</summary>
        public IList<Vector3> ViewPoints;

        // Stats, zeroed by the caller.
        public int AliasBuilds, ActiveUpdates;
        public long AliasTicks, PendingTicks, VisibilityTicks, TransformTicks;

        public ComputeBuffer TrisBuffer => _tris;
        public ComputeBuffer OwnersBuffer => _owners;
        public ComputeBuffer AliasBuffer => _alias;
        public ComputeBuffer ActiveBuffer => _active;
        /// <summary>Values of the last Bind: (active slots, triangles, light scale, sampling mode); zero when off.</summary>
        public Vector4 BoundParams { get; private set; }
        /// <summary>Active (sampled) triangles at the last Bind.</summary>
        public int BoundCount { get; private set; }
        /// <summary>Triangles in the tris buffer at the last Bind.</summary>
        public int BoundTriCount { get; private set; }
        /// <summary>True on a frame whose active emitters or their power changed.</summary>
        public bool SetChanged { get; private set; }
        /// <summary>Bumps whenever the set of fulfilled handover keys changes.</summary>
        public int PowerVersion { get; private set; }
        /// <summary>Handover keys whose power is emitted now: (source transform, raw material name) for 1:1
        /// parts, the baked (bounds, power) entry for atlas parts.</summary>
        public ICollection<object> PowerFulfilled => _fulfilled;
        public int EmitterCount => _emitters.Count;
        public int OwnerCount => _ownerList.Count;

        /// <summary>One emissive material group, for the light census.</summary>
        public sealed class Group
        {
            public string Material, Texture;
            public int Triangles, Visible;
            public float Area, Lum;
        }

        /// <summary>An emissive triangle in world space; Le is the emitted colour in display gamma.</summary>
        public struct Tri
        {
            public Vector3 P0, E1, E2, Centroid, Normal;
            public float Area;
            public Color Le;
        }

        sealed class Owner
        {
            public Transform Space;
            public bool Static, Dead;
            public Matrix4x4 M = Matrix4x4.identity;
        }

        sealed class Emitter
        {
            public SceneProxies.TracedSubmesh Sub;
            public (object, int, Material) Key;
            public int Owner, First, Count;
            public Vector3[] Local;          // 3 vertices per triangle, owner space
            public float[] Area, Weight;     // world area and sampling power per triangle
            public Vector4[] Radiance;       // linear radiance + medium weight per triangle
            public Vector3 Colour, Lin;      // surface emission (display gamma), linear radiance with the scale
            public float Scale = 1f, AreaSum, Power, LastSeen;
            public string Texture;
            public bool PowerPart, Lava, Active, Drop;
            public Vector4 Handed;
            public List<KeyValuePair<Bounds, Vector4>> Baked;
            public readonly List<object> Fulfils = new List<object>();
            public Bounds LocalBounds;
        }

        static readonly int IdTris = Shader.PropertyToID("_EmissiveTris");
        static readonly int IdOwners = Shader.PropertyToID("_EmissiveOwners");
        static readonly int IdAlias = Shader.PropertyToID("_EmissiveAlias");
        static readonly int IdActive = Shader.PropertyToID("_EmissiveActive");
        static readonly int IdCount = Shader.PropertyToID("_EmissiveCount");
        static readonly int IdTriCount = Shader.PropertyToID("_EmissiveTriCount");
        static readonly int IdParams = Shader.PropertyToID("_EmissiveParams");

        readonly ManualLogSource _log;
        ComputeBuffer _tris, _owners, _alias, _active;
        int _trisCap = 1, _ownersCap = 1, _aliasCap = 1, _activeCap = 1;
        readonly List<Emitter> _emitters = new List<Emitter>();
        readonly Dictionary<(object, int, Material), Emitter> _byKey = new Dictionary<(object, int, Material), Emitter>();
        readonly List<Owner> _ownerList = new List<Owner>();
        readonly Dictionary<object, int> _ownerIndex = new Dictionary<object, int>();
        readonly Dictionary<(Mesh, int), Vector3[]> _positions = new Dictionary<(Mesh, int), Vector3[]>();
        readonly List<SceneProxies.TracedSubmesh> _pending = new List<SceneProxies.TracedSubmesh>();
        readonly List<SceneProxies.TracedSubmesh> _changes = new List<SceneProxies.TracedSubmesh>();
        HashSet<object> _fulfilled = new HashSet<object>(), _fulfilledNext = new HashSet<object>();
        Vector4[] _triData = new Vector4[4];
        Matrix4x4[] _ownerData = new Matrix4x4[1];
        uint[] _aliasData = new uint[4], _slotTri = new uint[1];
        float[] _prob = new float[1], _power = new float[1], _threshold = new float[1];
        int[] _small = new int[1], _large = new int[1], _partner = new int[1];
        SceneProxies _proxies;
        bool _built, _forceChanged = true, _aliasDirty = true, _ownersDirty;
        int _triCount, _activeCount, _dynCursor, _skipped, _decodeFails, _dirtyFrom = int.MaxValue, _dirtyTo;
        float _nextPower, _nextPrune;
        LightSamplingMode _mode = LightSamplingMode.Ris, _aliasMode;
        Vector3 _aliasCam;

        public EmissiveLights(ManualLogSource log)
        {
            _log = log;
            // One-element buffers, so every buffer exists before anything emits.
            _tris = new ComputeBuffer(4, 16) { name = "UltraRT EmissiveTris" };
            _owners = new ComputeBuffer(1, 64) { name = "UltraRT EmissiveOwners" };
            _alias = new ComputeBuffer(1, 16) { name = "UltraRT EmissiveAlias" };
            _active = new ComputeBuffer(1, 4) { name = "UltraRT EmissiveActive" };
        }

        /// <summary>Drops every emitter; the next Update builds again and reports a changed set.</summary>
        public void Clear()
        {
            _emitters.Clear(); _byKey.Clear(); _ownerList.Clear(); _ownerIndex.Clear(); _positions.Clear();
            _triCount = _activeCount = _dynCursor = _skipped = 0;
            _built = false; _proxies = null;
            if (_fulfilled.Count > 0) { _fulfilled.Clear(); PowerVersion++; }
            _forceChanged = _aliasDirty = true;
        }

        /// <summary>Collects the static and the current dynamic emitters of a freshly built scene.</summary>
        public void Build(SceneProxies proxies)
        {
            Clear();
            if (proxies == null) return;
            var sw = Stopwatch.StartNew();
            _proxies = proxies;
            _built = true;
            var subs = new List<SceneProxies.TracedSubmesh>();
            proxies.CollectStaticSubmeshes(Emits, subs);
            int statics = subs.Count;
            _dynCursor = proxies.CollectDynamicSubmeshes(Emits, 0, subs);
            // Changes recorded so far are already in the materials just collected.
            proxies.TakeMaterialChanges(_changes);
            _changes.Clear();
            foreach (var s in subs) Add(s);
            Upload();
            _log.LogInfo($"Emissive lights: {_emitters.Count} emitters ({statics} static, {subs.Count - statics} dynamic; " +
                $"{_emitters.Count(e => e.PowerPart)} handover parts, {_emitters.Count(e => e.Lava)} lava), {_triCount} triangles, " +
                $"{_ownerList.Count} owners in {sw.Elapsed.TotalMilliseconds:F1} ms" +
                (_skipped > 0 ? $"; {_skipped} emitters over the {Settings.maxTriangles}-triangle budget left out" : ""));
        }

        /// <summary>Per traced frame: new emitters, handover power, owner transforms, visibility, alias table.</summary>
        public void Update(SceneProxies proxies, Vector3 camPos)
        {
            SetChanged = false;
            if (proxies == null) return;
            if (!_built || !ReferenceEquals(proxies, _proxies)) Build(proxies);
            bool changed = _forceChanged;
            _forceChanged = false;
            float now = Time.realtimeSinceStartup;
            long t0 = Stopwatch.GetTimestamp();
            changed |= PickUp(proxies);
            if (now >= _nextPrune) { _nextPrune = now + 5f; changed |= Prune(now); }
            if (now >= _nextPower) { _nextPower = now + 1f; changed |= RequeryPower(); }
            long t1 = Stopwatch.GetTimestamp();
            PendingTicks += t1 - t0;
            RefreshOwners();
            long t2 = Stopwatch.GetTimestamp();
            TransformTicks += t2 - t1;
            changed |= RefreshActive(now);
            VisibilityTicks += Stopwatch.GetTimestamp() - t2;
            Upload();
            float move = Mathf.Max(0.1f, Settings.rebuildDistance);
            bool importance = Settings.importance && _mode == LightSamplingMode.Ris;
            if (changed || _aliasDirty || _aliasMode != _mode || importance && (camPos - _aliasCam).sqrMagnitude > move * move)
                BuildAlias(camPos, importance);
            if (!changed) return;
            ActiveUpdates++;
            SetChanged = true;
            _fulfilledNext.Clear();
            foreach (var e in _emitters)
                if (e.Active) foreach (var k in e.Fulfils) _fulfilledNext.Add(k);
            if (!_fulfilledNext.SetEquals(_fulfilled))
            {
                (_fulfilled, _fulfilledNext) = (_fulfilledNext, _fulfilled);
                PowerVersion++;
            }
        }

        public void Bind(CommandBuffer cmd, RayTracingShader shader, LightSamplingMode mode)
        {
            // The alias table follows the mode from the next Update on.
            _mode = mode;
            bool on = Settings.enabled && _activeCount > 0;
            BoundCount = on ? _activeCount : 0;
            BoundTriCount = on ? _triCount : 0;
            BoundParams = on ? new Vector4(BoundCount, BoundTriCount, Mathf.Max(0f, Settings.lightScale), (int)_aliasMode) : Vector4.zero;
            cmd.SetRayTracingBufferParam(shader, IdTris, _tris);
            cmd.SetRayTracingBufferParam(shader, IdOwners, _owners);
            cmd.SetRayTracingBufferParam(shader, IdAlias, _alias);
            cmd.SetRayTracingBufferParam(shader, IdActive, _active);
            cmd.SetRayTracingIntParam(shader, IdCount, BoundCount);
            cmd.SetRayTracingIntParam(shader, IdTriCount, BoundTriCount);
            cmd.SetRayTracingVectorParam(shader, IdParams, BoundParams);
        }

        /// <summary>One entry per emissive material, for the light census.</summary>
        public IEnumerable<Group> Describe() =>
            _emitters.GroupBy(e => e.Sub.Material).Select(g => new Group
            {
                Material = g.Key != null ? g.Key.name : "",
                Texture = g.First().Texture,
                Triangles = g.Sum(e => e.Count),
                Visible = g.Count(e => e.Active),
                Area = g.Sum(e => e.AreaSum),
                Lum = Lum(Linear(g.First().Colour)),
            }).ToList();

        /// <summary>Every emissive triangle in world space, at the owners' current poses.</summary>
        public IList<Tri> WorldTriangles()
        {
            var list = new List<Tri>(_triCount);
            foreach (var e in _emitters)
            {
                var m = _ownerList[e.Owner].M;
                float g = Mathf.Pow(Mathf.Max(0f, e.Scale), 1f / 2.2f);
                var le = new Color(e.Colour.x * g, e.Colour.y * g, e.Colour.z * g, 1f);
                for (int t = 0; t < e.Count; t++)
                {
                    Vector3 a = m.MultiplyPoint3x4(e.Local[3 * t]), b = m.MultiplyPoint3x4(e.Local[3 * t + 1]), c = m.MultiplyPoint3x4(e.Local[3 * t + 2]);
                    Vector3 n = Vector3.Cross(b - a, c - a);
                    list.Add(new Tri { P0 = a, E1 = b - a, E2 = c - a, Centroid = (a + b + c) / 3f, Normal = n.normalized, Area = 0.5f * n.magnitude, Le = le });
                }
            }
            return list;
        }

        /// <summary>Summary of one submesh's emission in mesh space: area-weighted centre, mean normal, spread
        /// radius, area and total linear power. False when nothing emits.</summary>
        public bool Summarise(SceneProxies.TracedSubmesh sub, out Vector3 centre, out Vector3 normal, out float radius,
            out float area, out Vector3 power, out bool twoSided)
        {
            centre = normal = power = Vector3.zero;
            radius = area = 0f;
            twoSided = sub != null && sub.TwoSided;
            if (sub == null || sub.Material == null) return false;
            var colour = SurfaceColour(sub.Material, out var tex);
            Vector3 lin = Linear(colour) * (LightScaleOf != null ? LightScaleOf(sub.Material, tex, sub.Source) : 1f);
            var p = Positions(sub);
            if (Lum(lin) <= 0f || p == null || p.Length < 3) return false;
            Vector3 nSum = Vector3.zero, cSum = Vector3.zero;
            for (int i = 0; i + 2 < p.Length; i += 3)
            {
                Vector3 n = Vector3.Cross(p[i + 1] - p[i], p[i + 2] - p[i]);
                float a = 0.5f * n.magnitude;
                area += a; nSum += n * 0.5f; cSum += (p[i] + p[i + 1] + p[i + 2]) * (a / 3f);
            }
            if (area <= 0f) return false;
            centre = cSum / area;
            float spread = 0f;
            for (int i = 0; i + 2 < p.Length; i += 3)
            {
                float a = 0.5f * Vector3.Cross(p[i + 1] - p[i], p[i + 2] - p[i]).magnitude;
                spread += a * ((p[i] - centre).sqrMagnitude + (p[i + 1] - centre).sqrMagnitude + (p[i + 2] - centre).sqrMagnitude) / 3f;
            }
            radius = Mathf.Sqrt(spread / area);
            normal = nSum.sqrMagnitude > 1e-12f ? nSum.normalized : Vector3.zero;
            power = lin * (area * Mathf.PI);
            return true;
        }

        // ---- collection ------------------------------------------------------------------

        bool Emits(Material m) => m != null && (Lum(SurfaceColourCheap(m)) > 0f || IsPowerPart != null && IsPowerPart(m));

        // New dynamic proxies and material swaps since the last frame; a dropped proxy list starts over.
        bool PickUp(SceneProxies proxies)
        {
            bool changed = false;
            if (proxies.DynamicProxyCount < _dynCursor)
            {
                foreach (var e in _emitters) e.Drop |= !e.Sub.Static;
                Repack();
                _dynCursor = 0;
                changed = true;
            }
            _pending.Clear();
            _dynCursor = proxies.CollectDynamicSubmeshes(Emits, _dynCursor, _pending);
            proxies.TakeMaterialChanges(_changes);
            foreach (var c in _changes)
                if (Emits(c.Material)) _pending.Add(c);
            _changes.Clear();
            foreach (var s in _pending) changed |= Add(s);
            return changed;
        }

        bool Add(SceneProxies.TracedSubmesh s)
        {
            var key = (s.Owner ?? s.Space, s.SubMesh, s.Material);
            // The same slot and material again (a swap back): the new record takes over the triangles.
            if (_byKey.TryGetValue(key, out var known)) { known.Sub = s; return true; }
            var local = Positions(s);
            if (local == null || local.Length < 3) return false;
            int owner = OwnerOf(s);
            var m = _ownerList[owner].M;
            bool lava = LavaClassifier.IsLavaEmitter(s.Material);
            if (lava) local = Subdivide(local, m, SceneProxies.Lava.maxTriangleArea, SceneProxies.Lava.maxTrianglesPerSurface);
            int n = local.Length / 3;
            if (_triCount + n > Settings.maxTriangles) { _skipped++; return false; }
            var e = new Emitter
            {
                Sub = s, Key = key, Owner = owner, First = _triCount, Count = n, Local = local, Lava = lava,
                Area = new float[n], Weight = new float[n], Radiance = new Vector4[n], LastSeen = Time.realtimeSinceStartup,
            };
            e.Colour = SurfaceColour(s.Material, out var tex);
            e.Texture = tex != null ? tex.name : "";
            e.Scale = (LightScaleOf != null ? LightScaleOf(s.Material, tex, s.Source) : 1f) * (lava ? SceneProxies.Lava.lightScale : 1f);
            e.Lin = Linear(e.Colour) * e.Scale;
            Vector3 lo = local[0], hi = local[0];
            for (int t = 0; t < n; t++)
            {
                Vector3 a = local[3 * t], b = local[3 * t + 1], c = local[3 * t + 2];
                e.Area[t] = 0.5f * Vector3.Cross(m.MultiplyVector(b - a), m.MultiplyVector(c - a)).magnitude;
                e.AreaSum += e.Area[t];
                lo = Vector3.Min(lo, Vector3.Min(a, Vector3.Min(b, c)));
                hi = Vector3.Max(hi, Vector3.Max(a, Vector3.Max(b, c)));
            }
            e.LocalBounds = new Bounds((lo + hi) * 0.5f, hi - lo);
            e.PowerPart = IsPowerPart != null && IsPowerPart(s.Material);
            if (e.PowerPart) QueryPower(e);
            _emitters.Add(e);
            _byKey[key] = e;
            _triCount += n;
            Shade(e);
            Write(e);
            return true;
        }

        int OwnerOf(SceneProxies.TracedSubmesh s)
        {
            object key = s.Owner ?? (object)s.Space ?? this;
            if (_ownerIndex.TryGetValue(key, out int i)) return i;
            var o = new Owner { Space = s.Space, Static = s.Static };
            if (s.Space != null) o.M = s.Space.localToWorldMatrix;
            _ownerIndex[key] = i = _ownerList.Count;
            _ownerList.Add(o);
            _ownersDirty = true;
            return i;
        }

        // Dynamic emitters unseen for 30 s and emitters whose owner is gone leave the buffers.
        bool Prune(float now)
        {
            bool any = false;
            foreach (var e in _emitters)
            {
                e.Drop = _ownerList[e.Owner].Dead || !e.Sub.Static && !e.Active && now - e.LastSeen > 30f;
                any |= e.Drop;
            }
            if (any) Repack();
            return any;
        }

        // Rewrites the buffers from the emitters left after dropping, with their owners renumbered.
        void Repack()
        {
            _emitters.RemoveAll(e => e.Drop);
            var owners = _ownerList.ToList();
            var index = _ownerIndex.ToList();
            _ownerList.Clear(); _ownerIndex.Clear(); _byKey.Clear();
            var map = new Dictionary<int, int>();
            _triCount = 0;
            foreach (var e in _emitters)
            {
                if (!map.TryGetValue(e.Owner, out int o))
                {
                    map[e.Owner] = o = _ownerList.Count;
                    _ownerList.Add(owners[e.Owner]);
                }
                e.Owner = o;
                e.First = _triCount;
                _triCount += e.Count;
                _byKey[e.Key] = e;
                Write(e);
            }
            foreach (var kv in index)
                if (map.TryGetValue(kv.Value, out int o)) _ownerIndex[kv.Key] = o;
            _ownersDirty = _aliasDirty = true;
        }

        // ---- handover power --------------------------------------------------------------

        void QueryPower(Emitter e)
        {
            e.Handed = Vector4.zero;
            e.Baked = null;
            var m = e.Sub.Material;
            if (IsAtlasPart != null && IsAtlasPart(m)) e.Baked = BakedPowerOf?.Invoke(m);
            else if (PowerOf != null && e.Sub.Source != null) e.Handed = PowerOf(m, e.Sub.Source);
        }

        // The plug-in's handover tables change with the rules and the lights: re-read the parts' power.
        bool RequeryPower()
        {
            bool any = false;
            foreach (var e in _emitters)
            {
                bool part = IsPowerPart != null && e.Sub.Material != null && IsPowerPart(e.Sub.Material);
                if (!part && !e.PowerPart) continue;
                var handed = e.Handed;
                var baked = e.Baked;
                e.PowerPart = part;
                if (part) QueryPower(e);
                else { e.Handed = Vector4.zero; e.Baked = null; }
                if (e.Handed == handed && ReferenceEquals(e.Baked, baked)) continue;
                Shade(e);
                Write(e);
                any = true;
            }
            return any;
        }

        // Per-triangle radiance: the surface's own emission plus handed-over power (flux = pi x radiance x
        // area), 1:1 power over the whole submesh, baked power over the triangles inside each part's bounds.
        // The medium weight mixes 1 for own emission with the handed light's air share, by luminance.
        void Shade(Emitter e)
        {
            var m = _ownerList[e.Owner].M;
            e.Fulfils.Clear();
            Vector3 hand = Vector3.zero;
            float handAir = 0f;
            if (e.Handed.w > 0f && e.AreaSum > 0f && Lum(e.Handed) > 0f)
            {
                hand = (Vector3)e.Handed / (Mathf.PI * e.AreaSum);
                handAir = Mathf.Clamp01(e.Handed.w - 1f);
                e.Fulfils.Add(new KeyValuePair<Transform, string>(e.Sub.Source, e.Sub.Material.name));
            }
            float[] inside = null;
            if (e.Baked != null && e.Baked.Count > 0)
            {
                inside = new float[e.Baked.Count];
                for (int t = 0; t < e.Count; t++)
                    for (int k = 0; k < inside.Length; k++)
                        if (Inside(e.Baked[k].Key, m, e, t)) inside[k] += e.Area[t];
                for (int k = 0; k < inside.Length; k++)
                    if (inside[k] > 0f && Lum(e.Baked[k].Value) > 0f) e.Fulfils.Add(e.Baked[k]);
            }
            e.Power = 0f;
            for (int t = 0; t < e.Count; t++)
            {
                Vector3 l = e.Lin + hand;
                float air = Lum(e.Lin) + Lum(hand) * handAir;
                if (inside != null)
                    for (int k = 0; k < inside.Length; k++)
                    {
                        if (inside[k] <= 0f || !Inside(e.Baked[k].Key, m, e, t)) continue;
                        Vector4 p = e.Baked[k].Value;
                        Vector3 add = (Vector3)p / (Mathf.PI * inside[k]);
                        l += add;
                        air += Lum(add) * Mathf.Clamp01(p.w - 1f);
                    }
                float lum = Lum(l);
                e.Radiance[t] = new Vector4(l.x, l.y, l.z, lum > 0f ? air / lum : 1f);
                e.Weight[t] = e.Area[t] * Mathf.Max(0f, lum);
                e.Power += e.Weight[t];
            }
        }

        static bool Inside(Bounds b, Matrix4x4 m, Emitter e, int t)
        {
            b.Expand(0.1f);
            return b.Contains(m.MultiplyPoint3x4((e.Local[3 * t] + e.Local[3 * t + 1] + e.Local[3 * t + 2]) / 3f));
        }

        // ---- per frame -------------------------------------------------------------------

        void RefreshOwners()
        {
            foreach (var o in _ownerList)
            {
                if (o.Static || o.Dead || ReferenceEquals(o.Space, null)) continue;
                if (o.Space == null) { o.Dead = true; continue; }
                var m = o.Space.localToWorldMatrix;
                if (m == o.M) continue;
                o.M = m;
                _ownersDirty = true;
            }
        }

        bool RefreshActive(float now)
        {
            bool changed = false, on = Settings.enabled;
            foreach (var e in _emitters)
            {
                bool v = on && !_ownerList[e.Owner].Dead && Visible(e.Sub);
                if (v) e.LastSeen = now;
                if (v == e.Active) continue;
                e.Active = v;
                changed = true;
            }
            return changed;
        }

        static bool Visible(SceneProxies.TracedSubmesh s)
        {
            // A throwing visibility test counts as hidden.
            try { return s.Visible == null || s.Visible(); }
            catch { return false; }
        }

        void Write(Emitter e)
        {
            int need = (e.First + e.Count) * 4;
            if (_triData.Length < need) Array.Resize(ref _triData, Math.Max(need, _triData.Length * 2));
            for (int t = 0; t < e.Count; t++)
            {
                int o = (e.First + t) * 4;
                Vector3 a = e.Local[3 * t], b = e.Local[3 * t + 1] - a, c = e.Local[3 * t + 2] - a;
                _triData[o] = new Vector4(a.x, a.y, a.z, e.Owner);
                _triData[o + 1] = new Vector4(b.x, b.y, b.z, e.Sub.TwoSided ? 1f : 0f);
                _triData[o + 2] = new Vector4(c.x, c.y, c.z, e.Area[t]);
                _triData[o + 3] = e.Radiance[t];
            }
            _dirtyFrom = Math.Min(_dirtyFrom, e.First);
            _dirtyTo = Math.Max(_dirtyTo, e.First + e.Count);
            _aliasDirty = true;
        }

        void Upload()
        {
            if (_dirtyTo > _dirtyFrom)
            {
                if (Grow(ref _tris, ref _trisCap, _triCount, 4, 16, "UltraRT EmissiveTris")) _dirtyFrom = 0;
                int to = Math.Min(_dirtyTo, _triCount);
                if (to > _dirtyFrom) _tris.SetData(_triData, _dirtyFrom * 4, _dirtyFrom * 4, (to - _dirtyFrom) * 4);
                _dirtyFrom = int.MaxValue;
                _dirtyTo = 0;
            }
            if (!_ownersDirty || _ownerList.Count == 0) return;
            _ownersDirty = false;
            Grow(ref _owners, ref _ownersCap, _ownerList.Count, 1, 64, "UltraRT EmissiveOwners");
            if (_ownerData.Length < _ownerList.Count) _ownerData = new Matrix4x4[_ownersCap];
            for (int i = 0; i < _ownerList.Count; i++) _ownerData[i] = _ownerList[i].M;
            _owners.SetData(_ownerData, 0, 0, _ownerList.Count);
        }

        // Reallocates a buffer to the next power of two past need (in items of per elements); true when it did.
        static bool Grow(ref ComputeBuffer b, ref int cap, int need, int per, int stride, string name)
        {
            if (need <= cap) return false;
            while (cap < need) cap *= 2;
            b.Release();
            b = new ComputeBuffer(cap * per, stride) { name = name };
            return true;
        }

        // ---- alias table -----------------------------------------------------------------

        void BuildAlias(Vector3 camPos, bool importance)
        {
            long t0 = Stopwatch.GetTimestamp();
            AliasBuilds++;
            _aliasCam = camPos;
            _aliasMode = _mode;
            _aliasDirty = false;
            int n = 0;
            double sumPower = 0, sumWeighted = 0;
            foreach (var e in _emitters)
            {
                if (!e.Active || e.Power <= 0f) continue;
                float imp = importance ? Importance(e, camPos) : 1f;
                if (_prob.Length < n + e.Count)
                {
                    int size = Math.Max(n + e.Count, _prob.Length * 2);
                    Array.Resize(ref _prob, size); Array.Resize(ref _power, size); Array.Resize(ref _slotTri, size);
                }
                for (int t = 0; t < e.Count; t++)
                {
                    float w = e.Weight[t];
                    if (w <= 0f) continue;
                    _slotTri[n] = (uint)(e.First + t);
                    _power[n] = w;
                    _prob[n] = w * imp;
                    sumPower += w;
                    sumWeighted += w * imp;
                    n++;
                }
            }
            _activeCount = n;
            if (n > 0)
            {
                // In RIS mode a share of the pdf follows power alone, so far emitters keep samples.
                float mix = importance && sumWeighted > 0 ? Mathf.Clamp01(Settings.uniformMix) : 1f;
                for (int i = 0; i < n; i++)
                    _prob[i] = (float)((1 - mix) * (sumWeighted > 0 ? _prob[i] / sumWeighted : 0) + mix * _power[i] / sumPower);
                Vose(n);
                Grow(ref _alias, ref _aliasCap, n, 1, 16, "UltraRT EmissiveAlias");
                Grow(ref _active, ref _activeCap, n, 1, 4, "UltraRT EmissiveActive");
                _alias.SetData(_aliasData, 0, 0, n * 4);
                _active.SetData(_slotTri, 0, 0, n);
            }
            AliasTicks += Stopwatch.GetTimestamp() - t0;
        }

        // Vose alias table over _prob[0..n); entries keep a full 32-bit partner slot.
        void Vose(int n)
        {
            if (_threshold.Length < n) { _threshold = new float[_prob.Length]; _small = new int[_prob.Length]; _large = new int[_prob.Length]; _partner = new int[_prob.Length]; }
            if (_aliasData.Length < n * 4) _aliasData = new uint[_prob.Length * 4];
            int sc = 0, lc = 0;
            for (int i = 0; i < n; i++)
            {
                _threshold[i] = _prob[i] * n;
                _partner[i] = i;
                if (_threshold[i] < 1f) _small[sc++] = i; else _large[lc++] = i;
            }
            while (sc > 0 && lc > 0)
            {
                int s = _small[--sc], l = _large[--lc];
                _partner[s] = l;
                _threshold[l] += _threshold[s] - 1f;
                if (_threshold[l] < 1f) _small[sc++] = l; else _large[lc++] = l;
            }
            while (lc > 0) _threshold[_large[--lc]] = 1f;
            while (sc > 0) _threshold[_small[--sc]] = 1f;
            for (int i = 0; i < n; i++)
            {
                _aliasData[i * 4] = AsUInt(_threshold[i]);
                _aliasData[i * 4 + 1] = (uint)_partner[i];
                _aliasData[i * 4 + 2] = AsUInt(_prob[i]);
                _aliasData[i * 4 + 3] = AsUInt(_prob[_partner[i]]);
            }
        }

        // Distance weight like LightSampling's: full inside twice the emitter's size, falling with distance.
        float Importance(Emitter e, Vector3 camPos)
        {
            var m = _ownerList[e.Owner].M;
            Vector3 c = m.MultiplyPoint3x4(e.LocalBounds.center);
            float size = m.MultiplyVector(e.LocalBounds.extents).magnitude;
            float r = 2f * Mathf.Max(1f, size);
            float Weight(Vector3 p)
            {
                float d = Mathf.Max(0f, Vector3.Distance(p, c) - size);
                return r * r / (r * r + d * d);
            }
            float w = Weight(camPos);
            if (ViewPoints != null) foreach (var v in ViewPoints) w = Mathf.Max(w, Weight(v));
            return w;
        }

        // ---- materials and meshes --------------------------------------------------------

        static float Lum(Vector3 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;
        static float Lum(Vector4 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

        static Vector3 Linear(Vector3 c) =>
            new Vector3(Mathf.Pow(Mathf.Max(0f, c.x), 2.2f), Mathf.Pow(Mathf.Max(0f, c.y), 2.2f), Mathf.Pow(Mathf.Max(0f, c.z), 2.2f));

        // Emissive colour x intensity, without the texture: the filter's cheap test.
        static Vector3 SurfaceColourCheap(Material m)
        {
            if (!m.HasProperty("_EmissiveIntensity")) return Vector3.zero;
            float k = m.GetFloat("_EmissiveIntensity");
            if (k <= 0f) return Vector3.zero;
            Color c = m.HasProperty("_EmissiveColor") ? m.GetColor("_EmissiveColor") : Color.white;
            return new Vector3(c.r, c.g, c.b) * k;
        }

        // The emitted colour in display gamma: emissive colour x intensity x the mean of the texture that
        // paints the emission (the albedo for glow shells and lava, else the emission texture).
        static Vector3 SurfaceColour(Material m, out Texture tex)
        {
            tex = null;
            Vector3 c = SurfaceColourCheap(m);
            if (c == Vector3.zero) return c;
            Color mean = Color.white;
            if (m.HasProperty("_UseAlbedoAsEmissive") && m.GetFloat("_UseAlbedoAsEmissive") > 0.5f)
            {
                tex = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
                mean = TextureMean.Of(tex) * (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white);
            }
            else if (m.HasProperty("_EmissiveTex") && (tex = m.GetTexture("_EmissiveTex")) != null)
            {
                // The proxy's stand-in for "no emission texture" is white; no readback for it.
                if (tex == Texture2D.whiteTexture) tex = null;
                else mean = TextureMean.Of(tex);
            }
            return new Vector3(c.x * mean.r, c.y * mean.g, c.z * mean.b);
        }

        Vector3[] Positions(SceneProxies.TracedSubmesh s)
        {
            if (s.Mesh == null) return null;
            var key = (s.Mesh, s.SubMesh);
            if (_positions.TryGetValue(key, out var p)) return p;
            try { p = Decode(s); }
            catch (Exception ex)
            {
                p = null;
                if (_decodeFails++ < 8) _log.LogWarning($"Emissive lights: '{s.Mesh.name}' submesh {s.SubMesh} not read: {ex.Message}");
            }
            return _positions[key] = p;
        }

        // Triangle corners (3 per triangle) in mesh space, from the captured streams, the CPU mesh or a
        // readback of its GPU buffers.
        static Vector3[] Decode(SceneProxies.TracedSubmesh s)
        {
            Mesh mesh = s.Mesh;
            if (s.SubMesh < 0 || s.SubMesh >= mesh.subMeshCount || mesh.GetTopology(s.SubMesh) != MeshTopology.Triangles) return null;
            Vector3[] r;
            if (s.Streams == null && mesh.isReadable)
            {
                var v = mesh.vertices;
                var ix = mesh.GetIndices(s.SubMesh);
                r = new Vector3[ix.Length - ix.Length % 3];
                for (int i = 0; i < r.Length; i++) r[i] = v[ix[i]];
                return r;
            }
            var d = mesh.GetSubMesh(s.SubMesh);
            int stream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            var format = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
            if (stream < 0 || format != VertexAttributeFormat.Float32 && format != VertexAttributeFormat.Float16) return null;
            int stride = s.Strides != null ? s.Strides[stream] : mesh.GetVertexBufferStride(stream);
            var pos = new VertexAttributeReader(s.Streams != null ? s.Streams[stream] : ReadVertices(mesh, stream, stride), stride,
                mesh.GetVertexAttributeOffset(VertexAttribute.Position), mesh.GetVertexAttributeDimension(VertexAttribute.Position),
                format == VertexAttributeFormat.Float16);
            uint[] indices = s.Indices ?? ReadIndices(mesh);
            r = new Vector3[d.indexCount - d.indexCount % 3];
            for (int i = 0; i < r.Length; i++) r[i] = pos.Read4((int)indices[d.indexStart + i] + d.baseVertex);
            return r;
        }

        static byte[] ReadVertices(Mesh mesh, int stream, int stride)
        {
            using GraphicsBuffer buf = mesh.GetVertexBuffer(stream);
            var words = new uint[(mesh.vertexCount * stride + 3) / 4];
            buf.GetData(words, 0, 0, words.Length);
            var bytes = new byte[mesh.vertexCount * stride];
            Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
            return bytes;
        }

        static uint[] ReadIndices(Mesh mesh)
        {
            using GraphicsBuffer ib = mesh.GetIndexBuffer();
            var indices = new uint[ib.count];
            if (mesh.indexFormat == IndexFormat.UInt32) { ib.GetData(indices); return indices; }
            // 16-bit indices read through their 32-bit view, two per word, the even one low.
            var packed = new uint[(ib.count + 1) / 2];
            ib.GetData(packed, 0, 0, packed.Length);
            for (int i = 0; i < ib.count; i++) indices[i] = (packed[i >> 1] >> ((i & 1) * 16)) & 0xffff;
            return indices;
        }

        // Splits triangles larger than maxArea (world) into four at their edge midpoints, pass after pass,
        // while the surface stays within its triangle budget.
        static Vector3[] Subdivide(Vector3[] v, Matrix4x4 m, float maxArea, int budget)
        {
            if (maxArea <= 0f) return v;
            var tris = new List<Vector3>(v);
            for (bool split = true; split;)
            {
                split = false;
                int count = tris.Count / 3;
                var next = new List<Vector3>(tris.Count);
                for (int i = 0; i + 2 < tris.Count; i += 3)
                {
                    Vector3 a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    if (count + 3 <= budget && 0.5f * Vector3.Cross(m.MultiplyVector(b - a), m.MultiplyVector(c - a)).magnitude > maxArea)
                    {
                        Vector3 ab = (a + b) * 0.5f, bc = (b + c) * 0.5f, ca = (c + a) * 0.5f;
                        next.AddRange(new[] { a, ab, ca, ab, b, bc, ca, bc, c, ab, bc, ca });
                        count += 3;
                        split = true;
                    }
                    else { next.Add(a); next.Add(b); next.Add(c); }
                }
                tris = next;
            }
            return tris.ToArray();
        }

        static uint AsUInt(float f) => (uint)BitConverter.SingleToInt32Bits(f);
    }
}
