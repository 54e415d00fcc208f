/*
 * Turns lights and glowing renderers carried by the game's effects into extra entries in a packed
 * light buffer. ProcessSpawns drains EffectSpawns.Pending. It tracks each spawn's non-directional
 * lights and registers its glowing renderers as emitters. The first Append call in a new scene
 * also registers every emitter already in that scene. On each frame, Append writes the tracked
 * lights the caller's snapshot lacks and then calls AppendVirtual. Every fourth frame
 * AppendVirtual rescans the emitters and measures them from cached texture averages. It either
 * writes the strongest ones as point lights or, where a packed light sits near one, scales that
 * light's colour by the effect's output. The material, texture and sprite caches are dropped on a
 * scene change and by Clear, and Clear also empties the tracked lights and emitters.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Lighting from the game's effects. Lights that spawned effects carry are tracked and packed into the
    /// renderer's light list, and bright additive sprites, particles, lines and trails become virtual point
    /// lights whose colour and strength are read from the textures that paint them. An effect that already
    /// sits on a light of its own gets no virtual light; an effect next to a packed light makes that light
    /// flicker with it instead.
    /// </summary>
    internal sealed class EffectLights
    {
        /// <summary>Told about every glowing effect renderer that is not a mesh, as it is registered.</summary>
        public Action<UnityEngine.Renderer> GlowSink;

        /// <summary>
        /// Read afresh on every call, so a changed flag applies from the next frame. spawnedLights
        /// gates tracking and tracked output. virtualLights or flicker gate emitter registration
        /// and the virtual pass.
        /// </summary>
        public EffectLightSettings Settings = new EffectLightSettings();
        /// <summary>
        /// Invoked for each non-null spawned object after the survey and before that object's
        /// lights and renderers are read. An exception thrown here is caught with the rest of that
        /// spawn's work, so the spawn is skipped.
        /// </summary>
        public Action<GameObject> Spawned;
        /// <summary>
        /// Counts emitters whose renderer has been destroyed until the next rescan in AppendVirtual
        /// swap-removes them.
        /// </summary>
        public int EmitterCount => _emitters.Count;
        /// <summary>The number of spawned lights being tracked.</summary>
        public int TrackedLights => _trackedCount;
        /// <summary>The flame emitters that drive a covering light, with the world position and radius of each.</summary>
        public void Flames(List<KeyValuePair<Light, Vector4>> output)
        {
            foreach (var e in _flickers)
            {
                // Only flickering emitters are reported, so a flame appears here only while a
                // packed light covers it. The vector holds the centre and radius from the
                // emitter's latest Measure.
                if (e.Flame && e.CoverLight != null && e.R != null && e.Go.activeInHierarchy && e.R.enabled)
                    output.Add(new KeyValuePair<Light, Vector4>(e.CoverLight, new Vector4(e.Pos.x, e.Pos.y, e.Pos.z, e.Radius)));
            }
        }
        /// <summary>
        /// Number of covering lights ApplyFlicker moved onto a flame. It is reset at the start of
        /// each ApplyFlicker, so it keeps its last value while flicker is off.
        /// </summary>
        public int DrivenLights { get; private set; }

        /// <summary>One glowing effect renderer, keyed by instance id, with the position, radius and colour measured for it.</summary>
        private sealed class Emitter
        {
            public Renderer R; public ParticleSystem PS; public SpriteRenderer SR;
            public GameObject Go; public Transform T;
            public Kind Kind; public int Id; public Color Base, Tint;
            public bool ColourLogged;
            public string Name;
            /// <summary>
            /// Mean particle start size in world units, or -1 when unknown or not a particle
            /// system. Measure skips the area term of coverage when this is not positive.
            /// </summary>
            public float PSize = -1f;
            public bool OnLight;
            public bool OwnLogged;
            public Light OwnLight;
            /// <summary>
            /// NextCheck postpones an inactive emitter for 16 frames. CoverFrame starts far in the
            /// past so the first measured rescan always searches for a covering light.
            /// </summary>
            public int NextCheck, CoverFrame = -100000;
            public Light CoverLight;
            /// <summary>
            /// Ranking for the virtual-light selection. It is zeroed at every rescan, and a
            /// positive value from the last rescan earns a 1.5x bonus in the next one.
            /// </summary>
            public float Score;
            public bool Selected;
            /// <summary>
            /// Output used for the virtual light: it follows rises at once and decays toward lower
            /// strengths.
            /// </summary>
            public float Smoothed;
            public Vector3 Pos;
            /// <summary>
            /// Mean is a slow running average of the flicker output, with -1 meaning no sample yet,
            /// so the next sample seeds it.
            /// </summary>
            public float Radius, Mean = -1f;
            public Color Hue;
            public float Strength;
            public bool Flame;
            /// <summary>
            /// Frame the flame last drove its covering light. Within eight frames the drive
            /// position is eased rather than snapped.
            /// </summary>
            public int DriveFrame = -100000;
            public Vector3 DrivePos;
            public bool BaseLogged;
            public int BaseFrame = -100000;
            /// <summary>
            /// NaN in x marks that no surface was found under an oversized flame's anchor.
            /// </summary>
            public Vector3 Surface = new Vector3(float.NaN, 0f, 0f);
            /// <summary>
            /// A negative red channel means no average has been read yet. While an asynchronous
            /// read is pending, Measure reuses the last value only when it is non-negative.
            /// </summary>
            public Color LastSprite = new Color(-1, 0, 0, 0), LastFrame = new Color(-1, 0, 0, 0);
        }

        /// <summary>
        /// Mesh emitters are registered but feed only the virtual path when virtualTrailsAndMeshes
        /// is set, and GlowSink never sees them.
        /// </summary>
        private enum Kind : byte { Particles, Sprite, Line, Trail, Mesh }

        /// <summary>
        /// Per-material analysis. Glows is false for materials that are not additive or are
        /// excluded, and for materials whose analysis threw.
        /// </summary>
        private struct MatInfo
        {
            public bool Glows;
            public Color Color;
            public Color Tint;
        }

        /// <summary>A spawned light, with the time it switched on (for the gun flash's fade).</summary>
        private struct Tracked
        {
            public Light Light;
            /// <summary>
            /// Set when the caller's latest snapshot already contains this light, so AppendTracked
            /// leaves it to the caller.
            /// </summary>
            public bool InSnapshot;
            /// <summary>
            /// Starts true so a new light is inspected on the first pass. While false, the light is
            /// polled only every fourth frame.
            /// </summary>
            public bool On;
            public bool Gun;
            /// <summary>
            /// Time.time when the gun light was first seen on, or -1 while off. The gun flash fade
            /// is measured from this value.
            /// </summary>
            public float OnAt;
        }

        private readonly ManualLogSource _log;
        /// <summary>
        /// Dense array of the first _trackedCount entries. It grows by doubling from 256, and
        /// destroyed lights are swap-removed.
        /// </summary>
        private Tracked[] _tracked = new Tracked[256];
        private int _trackedCount;
        /// <summary>
        /// Maps each tracked light to its slot in _tracked. It is rewritten whenever a swap-removal
        /// moves an entry.
        /// </summary>
        private readonly Dictionary<Light, int> _trackedIndex = new Dictionary<Light, int>();
        /// <summary>
        /// Snapshot reference and version from the last rebuild of the InSnapshot flags.
        /// </summary>
        private IList<Light> _snapshot;
        private int _snapshotVersion = -1;
        /// <summary>
        /// Hard cap on tracked lights. Track ignores new lights once it is reached.
        /// </summary>
        private const int MaxTracked = 4096;
        private readonly List<Emitter> _emitters = new List<Emitter>(256);
        /// <summary>
        /// Instance ids of registered renderers, so a renderer is registered only once.
        /// </summary>
        private readonly HashSet<int> _emitterIds = new HashSet<int>();
        /// <summary>
        /// Virtual-light selection, kept sorted by descending Score and capped at maxVirtual.
        /// </summary>
        private readonly List<Emitter> _selected = new List<Emitter>(32);
        /// <summary>
        /// Covered sprite and particle emitters whose covering light is scaled each frame, at most
        /// MaxFlickers.
        /// </summary>
        private readonly List<Emitter> _flickers = new List<Emitter>(32);
        private readonly Dictionary<Material, MatInfo> _matCache = new Dictionary<Material, MatInfo>();
        private readonly Dictionary<Texture, Color> _texCache = new Dictionary<Texture, Color>();
        private readonly Dictionary<Sprite, Color> _spriteCache = new Dictionary<Sprite, Color>();
        /// <summary>
        /// Reused CPU-side target for synchronous reads, created lazily in the format of the first
        /// render target.
        /// </summary>
        private Texture2D _readTex;
        /// <summary>
        /// Textures are averaged through a 16x16 render target, so 256 texels per read.
        /// </summary>
        private const int TexRes = 16;
        private readonly MaterialPropertyBlock _mpb = new MaterialPropertyBlock();
        private readonly List<Light> _tmpLights = new List<Light>(16);
        private readonly List<Renderer> _tmpRenderers = new List<Renderer>(64);
        /// <summary>
        /// Scene object passed to the last Append. A different non-null value resets the caches and
        /// rescans the scene.
        /// </summary>
        private object _scene;
        private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
        /// <summary>
        /// Incremented once per Append. It drives the four-frame rescan cadence and every frame-age
        /// check.
        /// </summary>
        private int _frame;
        private readonly Stopwatch _sw = new Stopwatch();
        private double _cpuMs;
        private int _logFrames, _logAppended, _logVirtual, _logMaxVirtual, _logs;
        private const int MaxFlickers = 48;
        /// <summary>
        /// Cap on an emitter's radius, taken from its bounds extents, in world units.
        /// </summary>
        private const float MaxRadius = 6f;
        /// <summary>
        /// Keys with an asynchronous read in flight, so the same texture or sprite is not requested
        /// twice.
        /// </summary>
        private readonly HashSet<UnityEngine.Object> _pendingReads = new HashSet<UnityEngine.Object>();
        /// <summary>
        /// Oversized emitters, those with bounds extents above 12, still count only when they are
        /// flames below this extent.
        /// </summary>
        private const float MaxFlameExtent = 40f;
        private const int FlameSurfaceMask = 1 << 0 | 1 << 6 | 1 << 7 | 1 << 8 | 1 << 24;
        /// <summary>
        /// Range of flicker factors applied during the current log interval, reset after each log.
        /// </summary>
        private float _flickerMin = float.MaxValue, _flickerMax;
        private int _logFlicker, _logNear, _logCovered, _logOnLight, _logWeak, _logKind;
        private float _nextLog;
        private int _logUnmeasured, _logReads, _logSyncReads;
        private string _logUnmeasuredSample = "";
        private int _ownLightLogged;
        private int _colourLogged;
        private int _baseLogged;
        /// <summary>
        /// Emitters on this layer are never measured or lit.
        /// </summary>
        private const int ViewmodelLayer = 13;
        /// <summary>
        /// Lowercase substrings. A material whose name or main-texture name contains any of them
        /// never glows.
        /// </summary>
        private static readonly string[] Excluded =
        {
            "smoke", "dust", "gas", "fog", "cloud", "mist", "steam", "checkpoint", "water",
            "splash", "glass", "shockwave", "hole", "lava", "pillar",
        };

        public EffectLights(ManualLogSource log)
        {
            _log = log;
        }

        /// <summary>
        /// Empties tracking, emitters, selections and caches, and forces the next Append with a
        /// scene to rescan. Settings, the frame counter and the log counters are kept.
        /// </summary>
        public void Clear()
        {
            Array.Clear(_tracked, 0, _trackedCount);
            _trackedCount = 0;
            _trackedIndex.Clear();
            _snapshot = null;
            _emitters.Clear();
            _emitterIds.Clear();
            _selected.Clear();
            _flickers.Clear();
            _matCache.Clear();
            _texCache.Clear();
            _spriteCache.Clear();
            _scene = null;
        }

        /// <summary>Takes the effects spawned since the last call: tracks their lights and registers their glowing renderers.</summary>
        public void ProcessSpawns(EffectSurvey survey)
        {
            // Shared queue filled elsewhere. It is cleared only after every entry has been
            // handled.
            List<GameObject> pending = EffectSpawns.Pending;
            if (pending.Count == 0)
                return;
            _sw.Restart();
            bool trackLights = Settings.spawnedLights;
            // Emitters are needed by both virtual lights and flicker, so either setting registers
            // them.
            bool addEmitters = Settings.virtualLights || Settings.flicker;
            for (int i = 0; i < pending.Count; i++)
            {
                GameObject go = pending[i];
                // A Unity object destroyed after being queued compares equal to null and is
                // skipped.
                if (go == null)
                    continue;
                // Each spawn has its own try, so one failing object does not stop the rest of the
                // queue.
                try
                {
                    survey?.OnSpawned(go);
                    Spawned?.Invoke(go);
                    bool hasLight = false;
                    // Inactive children are included, so lights and renderers that switch on later
                    // are still found.
                    go.GetComponentsInChildren(true, _tmpLights);
                    foreach (Light l in _tmpLights)
                    {
                        if (l.type != LightType.Directional)
                        {
                            hasLight = true;
                            if (trackLights)
                                Track(l);
                        }
                    }
                    // A renderer is marked OnLight when its spawn carries any non-directional
                    // light, even one that is not tracked, so it never gets a virtual light.
                    if (addEmitters)
                    {
                        go.GetComponentsInChildren(true, _tmpRenderers);
                        foreach (Renderer r in _tmpRenderers)
                            TryAddEmitter(r, hasLight);
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning($"Effect lights: spawn of '{go.name}' failed: {e.Message}");
                }
            }
            pending.Clear();
            _sw.Stop();
            // Spawn time is added to the same CPU total that Append reports per frame.
            _cpuMs += _sw.Elapsed.TotalMilliseconds;
        }

        /// <summary>
        /// Builds a slash-separated path for log lines, walking at most six parents, so deep
        /// objects show only their last seven names.
        /// </summary>
        private static string PathOf(Transform t)
        {
            string p = t.name;
            int guard = 0;
            for (Transform c = t.parent; c != null && guard < 6; c = c.parent, guard++)
                p = c.name + "/" + p;
            return p;
        }

        private void Track(Light l)
        {
            // Duplicates and lights beyond MaxTracked are ignored without a message.
            if (_trackedIndex.ContainsKey(l) || _trackedCount >= MaxTracked)
                return;
            if (_trackedCount == _tracked.Length)
                Array.Resize(ref _tracked, _tracked.Length * 2);
            _trackedIndex[l] = _trackedCount;
            // OnAt -1 means not yet seen on, and the gun classification is computed once, at
            // tracking time.
            _tracked[_trackedCount++] = new Tracked { Light = l, On = true, Gun = IsGunLight(l), OnAt = -1f };
        }

        /// <summary>The gun's own lights: a revolver beam's or muzzle flash's light, or one whose name or root says muzzle.</summary>
        private static bool IsGunLight(Light l)
        {
            try
            {
                // Inactive parents are searched too, so a light under a disabled gun effect still
                // counts.
                if (l.GetComponentInParent<RevolverBeam>(true) != null || l.GetComponentInParent<MuzzleFlash>(true) != null)
                    return true;
                Transform root = l.transform.root;
                // Case-insensitive match on the light's own name or on its root object's name.
                return l.name.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0
                    || (root != null && root.name.IndexOf("muzzle", StringComparison.OrdinalIgnoreCase) >= 0);
            }
            catch (Exception) { return false; }
        }

        /// <summary>Whether this class packs the light itself - a tracked gun light while the gun flash is on.</summary>
        public bool OwnsLight(Light l)
        {
            // True only when the light would be appended by AppendTracked despite being in the
            // caller's snapshot, so the same condition decides both.
            return Settings.gunFlash && Settings.spawnedLights && _trackedCount > 0
                && _trackedIndex.TryGetValue(l, out int i) && _tracked[i].Gun;
        }

        /// <summary>Registers the emitters of everything already in the scene: one pass per scene, then spawns keep it current.</summary>
        private void CollectSceneEmitters()
        {
            var sw = Stopwatch.StartNew();
            int before = _emitters.Count;
            // Inactive objects are included. Only the five renderer types TryAddEmitter
            // understands are tried.
            foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>(true))
            {
                if (r is ParticleSystemRenderer || r is SpriteRenderer || r is LineRenderer || r is TrailRenderer || r is MeshRenderer)
                    TryAddEmitter(r, false);
            }
            // Groups the new emitters by kind and material name and keeps the 12 most common
            // groups for one summary log line.
            var kinds = _emitters.Skip(before)
                .GroupBy(e => $"{e.Kind} {e.Name}")
                .OrderByDescending(g => g.Count())
                .Take(12)
                .Select(g => $"{g.Key} x{g.Count()}");
            _log.LogInfo($"Effect lights: {_emitters.Count - before} glowing scene effects in {sw.Elapsed.TotalMilliseconds:F1} ms: {string.Join(", ", kinds)}");
        }

        private void TryAddEmitter(Renderer r, bool onLight)
        {
            // Renderers whose name ends in the [UltraRT] suffix are never treated as effects.
            if (r == null || r.name.EndsWith("[UltraRT]", StringComparison.Ordinal))
                return;
            Kind kind;
            ParticleSystem ps = null;
            if (r is ParticleSystemRenderer)
            {
                kind = Kind.Particles;
                ps = r.GetComponent<ParticleSystem>();
                // A particle renderer without a ParticleSystem on the same object cannot be
                // measured and is skipped.
                if (ps == null) return;
            }
            else if (r is SpriteRenderer) kind = Kind.Sprite;
            else if (r is LineRenderer) kind = Kind.Line;
            else if (r is TrailRenderer) kind = Kind.Trail;
            else if (r is MeshRenderer) kind = Kind.Mesh;
            else return;
            Material m = r.sharedMaterial;
            if (m == null) return;
            MatInfo mi = Analyse(m);
            if (!mi.Glows) return;
            // Every glowing non-mesh renderer is reported here, before the filter for trails and
            // meshes, so it reaches GlowSink even when it will get no virtual light.
            if (kind != Kind.Mesh)
                GlowSink?.Invoke(r);
            // Without virtualTrailsAndMeshes, only sprites and particles become emitters.
            if (!Settings.virtualTrailsAndMeshes && kind != Kind.Sprite && kind != Kind.Particles) return;
            Color c = mi.Color;
            if (kind == Kind.Particles)
            {
                // TwoColors start colours are averaged. Every other gradient mode uses the
                // gradient's single colour.
                var g = ps.main.startColor;
                Color sc = g.mode == ParticleSystemGradientMode.TwoColors
                    ? Color.Lerp(g.colorMin, g.colorMax, 0.5f) : g.color;
                // Each kind's own colour is premultiplied by its alpha before scaling the material
                // colour. For example, start colour (1, 0.5, 0, 0.5) turns a white material colour
                // into (0.5, 0.25, 0).
                c *= new Color(sc.r * sc.a, sc.g * sc.a, sc.b * sc.a, 1f);
            }
            else if (kind == Kind.Sprite)
            {
                var sc = ((SpriteRenderer)r).color;
                c *= new Color(sc.r * sc.a, sc.g * sc.a, sc.b * sc.a, 1f);
            }
            else if (kind == Kind.Line || kind == Kind.Trail)
            {
                // Lines and trails are sampled at the middle of their colour gradient.
                Color g = (kind == Kind.Line ? ((LineRenderer)r).colorGradient : ((TrailRenderer)r).colorGradient).Evaluate(0.5f);
                c *= new Color(g.r * g.a, g.g * g.a, g.b * g.a, 1f);
            }
            if (MaxC(c) < 0.001f) return; // below threshold, no light
            int id = r.GetInstanceID();
            // A renderer already registered, for example by both the scene pass and a spawn, is
            // ignored.
            if (!_emitterIds.Add(id)) return;
            _emitters.Add(new Emitter
            {
                R = r,
                PS = ps,
                SR = r as SpriteRenderer,
                Go = r.gameObject,
                T = r.transform,
                Kind = kind,
                Id = id,
                Base = c,
                Tint = mi.Tint,
                Name = m.name,
                PSize = ps != null ? ParticleStartSize(ps) : -1f,
                OnLight = onLight,
                Flame = IsFlame(m.name) || IsFlame(r.name) || (r.transform.parent != null && IsFlame(r.transform.parent.name)),
                OwnLight = FindOwnLight(r.transform),
            });
        }

        /// <summary>
        /// Results, including failures, are cached per material until the next scene change or
        /// Clear, so each material is analysed once.
        /// </summary>
        private MatInfo Analyse(Material m)
        {
            if (!_matCache.TryGetValue(m, out var info))
            {
                info = new MatInfo();
                try
                {
                    string shader = m.shader != null ? m.shader.name : "";
                    // The material's own blend state says additive; the shader's name is the fallback.
                    bool additive;
                    // A destination blend of 1 matches Unity's BlendMode.One, the additive factor.
                    // With the _PLDstBlend property, a _PLKind of 6 also disqualifies the
                    // material.
                    if (m.HasProperty("_PLDstBlend"))
                        additive = Mathf.RoundToInt(m.GetFloat("_PLDstBlend")) == 1 && Mathf.RoundToInt(m.GetFloat("_PLKind")) != 6;
                    else if (m.HasProperty("_DstBlend"))
                        additive = Mathf.RoundToInt(m.GetFloat("_DstBlend")) == 1;
                    else
                        additive = shader.IndexOf("Additive", StringComparison.OrdinalIgnoreCase) >= 0;
                    // Only additive materials in render queue 2450 or later that pass the name
                    // filter are considered.
                    if (additive && m.renderQueue >= 2450 && !IsExcluded(m))
                    {
                        Color tint = LitParticles.EffectTint(m);
                        Color avg = m.mainTexture != null ? TexAverage(m.mainTexture) : Color.white;
                        // The effect tint is premultiplied by its alpha. The colour then
                        // multiplies it channel by channel with the main texture's average, or
                        // with white when there is no texture.
                        info.Tint = new Color(tint.r * tint.a, tint.g * tint.a, tint.b * tint.a, 1f);
                        info.Color = new Color(info.Tint.r * avg.r, info.Tint.g * avg.g, info.Tint.b * avg.b, 1f);
                        // A material glows only when its brightest channel exceeds 0.001.
                        info.Glows = MaxC(info.Color) > 0.001f;
                    }
                }
                catch (Exception e)
                {
                    _log.LogWarning($"Effect lights: material '{m.name}': {e.Message}");
                }
                _matCache[m] = info;
            }
            return info;
        }

        private static bool IsExcluded(Material m)
        {
            string mat = m.name.ToLowerInvariant();
            string tex = m.mainTexture != null ? m.mainTexture.name.ToLowerInvariant() : "";
            foreach (string e in Excluded)
                if (mat.Contains(e) || tex.Contains(e)) return true;
            return false;
        }

        /// <summary>
        /// Synchronous and cached. The first call for a texture blocks on a GPU read.
        /// </summary>
        internal Color TexAverage(Texture tex)
        {
            return _texCache.TryGetValue(tex, out Color c) ? c : (_texCache[tex] = Downsample(tex, Vector2.one, Vector2.zero));
        }

        /// <summary>The average colour of the sprite's own rect; false while an asynchronous read is still pending.</summary>
        private bool ReadAverage(Sprite s, out Color c)
        {
            if (_spriteCache.TryGetValue(s, out c))
                return true;
            var tex = s.texture;
            if (tex == null)
            {
                c = _spriteCache[s] = Color.white;
                return true;
            }
            var rect = s.textureRect;
            // Converts the sprite's pixel rect to a UV scale and offset. A 64x64 rect at (128, 0)
            // in a 256x256 atlas gives scale (0.25, 0.25) and offset (0.5, 0), so only the
            // sprite's own texels are averaged.
            return Request(s, tex, new Vector2(rect.width / tex.width, rect.height / tex.height),
                new Vector2(rect.x / tex.width, rect.y / tex.height), out c);
        }

        private bool ReadAverage(Texture tex, out Color c)
        {
            if (_texCache.TryGetValue(tex, out c))
                return true;
            return Request(tex, tex, Vector2.one, Vector2.zero, out c);
        }

        /// <summary>Reads the texture's average colour, asynchronously where the GPU allows it; the result is cached under the key.</summary>
        private bool Request(UnityEngine.Object key, Texture tex, Vector2 scale, Vector2 offset, out Color c)
        {
            c = Color.white;
            // Without asynchronous readback, or for non-2D textures, the read happens
            // synchronously and is cached at once.
            if (!SystemInfo.supportsAsyncGPUReadback || tex.dimension != TextureDimension.Tex2D)
            {
                c = Downsample(tex, scale, offset);
                if (key is Sprite sprite)
                    _spriteCache[sprite] = c;
                else
                    _texCache[(Texture)key] = c;
                return true;
            }
            // A read for this key is already in flight, so the caller must keep using its previous
            // value.
            if (!_pendingReads.Add(key))
                return false;
            _logReads++;
            // A 16x16 half-float linear target: the blit's filtering shrinks the texture and the
            // callback averages the 256 texels.
            RenderTexture rt = RenderTexture.GetTemporary(TexRes, TexRes, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear);
            try
            {
                Graphics.Blit(tex, rt, scale, offset);
                AsyncGPUReadback.Request(rt, 0, TextureFormat.RGBAFloat, req =>
                {
                    _pendingReads.Remove(key);
                    // Unity's overloaded equality makes a destroyed sprite or texture compare
                    // equal to null, and then nothing is cached.
                    if (key == null)
                        return;
                    Color avg = Color.white;
                    if (!req.hasError)
                    {
                        NativeArray<Color> pixels = req.GetData<Color>(0);
                        Color sum = Color.clear;
                        for (int i = 0; i < pixels.Length; i++)
                        {
                            Color p = pixels[i];
                            // Texels are premultiplied by alpha before averaging. A texture that
                            // is half opaque white and half transparent averages to 0.5 grey.
                            sum += new Color(p.r * p.a, p.g * p.a, p.b * p.a, 0f);
                        }
                        // The divisor is at least 1 so an empty result cannot divide by zero. A
                        // readback error caches white.
                        avg = sum * (1f / Mathf.Max(pixels.Length, 1));
                        avg.a = 1f;
                    }
                    if (key is Sprite readSprite)
                        _spriteCache[readSprite] = avg;
                    else
                        _texCache[(Texture)key] = avg;
                });
            }
            catch (Exception e)
            {
                _pendingReads.Remove(key);
                _log.LogWarning($"Effect lights: texture '{tex.name}': {e.Message}");
                if (key is Sprite failed)
                    _spriteCache[failed] = Color.white;
                else
                    _texCache[(Texture)key] = Color.white;
                // A failed request caches white, so the caller gets a final answer and does not
                // retry.
                return true;
            }
            finally
            {
                RenderTexture.ReleaseTemporary(rt);
            }
            // The request was issued, so the result is not ready yet and the caller falls back to
            // older values.
            return false;
        }

        /// <summary>Reads the texture's average premultiplied colour synchronously, through a small render target.</summary>
        private Color Downsample(Texture tex, Vector2 scale, Vector2 offset)
        {
            Color result = Color.white;
            // Only 2D textures are read. Other dimensions average to white.
            if (tex.dimension != TextureDimension.Tex2D)
                return result;
            _logSyncReads++;
            // Prefers full float precision when the platform can render to it, otherwise half
            // floats. _readTex is created in the matching format.
            RenderTextureFormat format = SystemInfo.SupportsRenderTextureFormat(RenderTextureFormat.ARGBFloat)
                ? RenderTextureFormat.ARGBFloat : RenderTextureFormat.ARGBHalf;
            RenderTexture rt = RenderTexture.GetTemporary(TexRes, TexRes, 0, format, RenderTextureReadWrite.Linear);
            // The active render target is saved and restored in finally, so rendering that follows
            // sees the state it had before.
            RenderTexture previous = RenderTexture.active;
            try
            {
                Graphics.Blit(tex, rt, scale, offset);
                RenderTexture.active = rt;
                if (_readTex == null)
                    _readTex = new Texture2D(TexRes, TexRes,
                        format == RenderTextureFormat.ARGBFloat ? TextureFormat.RGBAFloat : TextureFormat.RGBAHalf, false, true);
                // ReadPixels copies from the active target into the CPU texture. This is the point
                // where the CPU stalls on the GPU.
                _readTex.ReadPixels(new Rect(0f, 0f, TexRes, TexRes), 0, 0, false);
                Color[] pixels = _readTex.GetPixels();
                Color sum = Color.clear;
                foreach (Color p in pixels)
                    sum += new Color(p.r * p.a, p.g * p.a, p.b * p.a, 0f);
                result = sum * (1f / pixels.Length);
                result.a = 1f;
            }
            catch (Exception e)
            {
                _log.LogWarning($"Effect lights: texture '{tex.name}': {e.Message}");
            }
            finally
            {
                // Runs on success and failure alike. A failed read still returns white.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
            }
            return result;
        }

        /// <summary>
        /// Returns an approximate particle size in world units, or -1 when it cannot be determined.
        /// </summary>
        private static float ParticleStartSize(ParticleSystem ps)
        {
            try
            {
                var main = ps.main;
                var curve = main.startSize;
                float size;
                switch (curve.mode)
                {
                    case ParticleSystemCurveMode.Constant:
                        size = curve.constant;
                        break;
                    case ParticleSystemCurveMode.TwoConstants:
                        // TwoConstants use the midpoint. Curve modes fall back to the curve
                        // multiplier as a representative size.
                        size = 0.5f * (curve.constantMin + curve.constantMax);
                        break;
                    default:
                        size = curve.curveMultiplier;
                        break;
                }
                // With 3D start size the geometric mean of the X and Y multipliers replaces it,
                // for example 2 and 0.5 give 1. Non-positive multipliers leave the earlier value.
                if (main.startSize3D)
                {
                    float x = main.startSizeXMultiplier;
                    float y = main.startSizeYMultiplier;
                    if (x > 0f && y > 0f)
                        size = Mathf.Sqrt(x * y);
                }
                // Except in Shape scaling mode, the size is multiplied by the largest absolute
                // axis of the transform's lossy scale.
                if (main.scalingMode != ParticleSystemScalingMode.Shape)
                {
                    Vector3 scale = ps.transform.lossyScale;
                    size *= Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
                }
                // Zero, negative, NaN or infinite sizes become -1, which disables the particle
                // area term in Measure.
                return size > 0f && !float.IsNaN(size) && !float.IsInfinity(size) ? size : -1f;
            }
            catch
            {
                return -1f;
            }
        }

        private static float MaxC(Color c)
        {
            return Mathf.Max(c.r, Mathf.Max(c.g, c.b));
        }

        /// <summary>A point or spot light on the renderer or up to three of its parents.</summary>
        private static Light FindOwnLight(Transform t)
        {
            // Checks the renderer's own transform and then up to three ancestors, returning the
            // nearest point or spot light.
            for (int i = 0; i < 4 && t != null; i++, t = t.parent)
            {
                Light l = t.GetComponent<Light>();
                if (l != null && (l.type == LightType.Point || l.type == LightType.Spot))
                    return l;
            }
            return null;
        }

        /// <summary>
        /// An own light counts only while it is active, enabled and has positive intensity.
        /// </summary>
        private bool OwnLightOn(Emitter e)
        {
            return e.OwnLight != null && e.OwnLight.isActiveAndEnabled && e.OwnLight.intensity > 0f;
        }

        /// <summary>
        /// Case-insensitive substring test, so any name containing one of these words marks a
        /// flame.
        /// </summary>
        private static bool IsFlame(string name)
        {
            if (string.IsNullOrEmpty(name))
                return false;
            return name.IndexOf("fire", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("flame", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("torch", StringComparison.OrdinalIgnoreCase) >= 0
                || name.IndexOf("burn", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The lit flame emitters within range of the camera, as position and radius.</summary>
        public void CollectFlames(List<Vector4> output, Vector3 camPos, float range)
        {
            float range2 = range * range;
            // Both lists are scanned. Emitters with zero strength, or with inactive or disabled
            // renderers, and those beyond range are left out.
            void Take(List<Emitter> list)
            {
                foreach (Emitter e in list)
                {
                    if (e.Flame && e.R != null && e.Strength > 0f && e.Go.activeInHierarchy && e.R.enabled
                        && (e.Pos - camPos).sqrMagnitude <= range2)
                        output.Add(new Vector4(e.Pos.x, e.Pos.y, e.Pos.z, e.Radius));
                }
            }
            Take(_flickers);
            Take(_selected);
        }

        /// <summary>Appends the tracked and virtual lights to the packed light data (four vectors per light) and returns the new count.</summary>
        public int Append(object scene, IList<Light> snapshot, int snapshotVersion, Vector4[] data, uint[] masks, Light[] packed,
            int[] ids, int count, int max, Vector3 camPos)
        {
            // Each call advances the frame counter, which drives every cadence in AppendTracked
            // and AppendVirtual.
            _sw.Restart();
            _frame++;
            int appended = 0;
            int virtualCount = 0;
            try
            {
                // A null scene never triggers a reset, so the caches survive frames without one.
                if (scene != null && scene != _scene)
                {
                    _matCache.Clear();
                    _texCache.Clear();
                    _spriteCache.Clear();
                    _ownLightLogged = 0;
                    _colourLogged = 0;
                    _baseLogged = 0;
                    _scene = scene;
                    if (Settings.virtualLights || Settings.flicker)
                        CollectSceneEmitters();
                }
                // Tracked lights are written before virtual ones, so FindCoveringLight and
                // ApplyFlicker can see them in data and packed.
                if (Settings.spawnedLights)
                {
                    int before = count;
                    count = AppendTracked(snapshot, snapshotVersion, data, masks, packed, count, max);
                    appended = count - before;
                }
                // Everything in the try shares one catch. An exception leaves count where the
                // failing step began, and entries already written past it are not counted.
                if (Settings.virtualLights || Settings.flicker)
                {
                    int before = count;
                    count = AppendVirtual(data, masks, packed, ids, count, max, camPos);
                    virtualCount = count - before;
                }
            }
            catch (Exception e)
            {
                _log.LogWarning($"Effect lights: {e}");
            }
            _sw.Stop();
            _cpuMs += _sw.Elapsed.TotalMilliseconds;
            _logFrames++;
            _logAppended += appended;
            _logVirtual += virtualCount;
            _logMaxVirtual = Math.Max(_logMaxVirtual, virtualCount);
            // Logs once every five seconds of real time. CPU is shown in microseconds per frame,
            // for example 12 ms over 600 frames reads 20.0 us/frame.
            if (Time.realtimeSinceStartup >= _nextLog)
            {
                _nextLog = Time.realtimeSinceStartup + 5f;
                _log.LogInfo(
                    $"Effect lights: CPU {_cpuMs / _logFrames * 1000d:F1} us/frame; tracked lights {_trackedCount}, appended {(double)_logAppended / _logFrames:F2}/frame; "
                    + $"virtual {(double)_logVirtual / _logFrames:F2}/frame (max {_logMaxVirtual}) from {_emitters.Count} emitters; "
                    + $"flickering lights {(double)_logFlicker / _logFrames:F1}/frame (x{(_flickerMax > 0f ? _flickerMin : 1f):F2}..{(_flickerMax > 0f ? _flickerMax : 1f):F2}); spawn queue drops {EffectSpawns.Dropped}; "
                    + $"texture reads {_logReads} async, {_logSyncReads} sync"
                    + (_logNear > 0 ? $"; candidates measured {_logNear} (covered {_logCovered}, own light {_logOnLight}, weak {_logWeak}, kind {_logKind})" : "")
                    + (_logUnmeasured > 0 && _logs < 40 ? $"; near but nothing drawn {_logUnmeasured}:{_logUnmeasuredSample}" : "")
                    + (_logs < 40 && _selected.Count > 0
                        ? "; selected now: " + string.Join(", ", _selected.Take(6).Select(e =>
                            $"{e.Kind} '{(e.Go != null ? PathOf(e.Go.transform) : "destroyed")}'/'{e.Name}' I {e.Smoothed * Settings.intensityScale * (e.Flame && e.Kind == Kind.Sprite ? Mathf.Max(0f, Settings.flameVirtualGain) : 1f):F1} "
                            + $"hue ({e.Hue.r:F2}, {e.Hue.g:F2}, {e.Hue.b:F2}) r {e.Radius:F1}"
                            + (e.PSize > 0f ? $" size {e.PSize:F2} n {(e.PS != null ? e.PS.particleCount : 0)}" : "")))
                        : "")
                    + (_logs < 40 && _flickers.Count > 0
                        ? "; flicker now: " + string.Join(", ", _flickers.Take(8).Select(e =>
                            $"{e.Kind} '{(e.Go != null ? PathOf(e.Go.transform) : "destroyed")}'/'{e.Name}' r {e.Radius:F2} -> light '{(e.CoverLight != null ? PathOf(e.CoverLight.transform) : "-")}'"
                            + (e.CoverLight != null ? $" I {e.CoverLight.intensity:F1} range {e.CoverLight.range:F1} {(e.CoverLight.transform.position - e.Pos).magnitude:F2} m" : "")))
                        : ""));
                // The detailed samples in the log line stop after 40 logs, while the summary
                // figures continue.
                _logs++;
                _cpuMs = 0d;
                _logFrames = 0;
                _logAppended = 0;
                _logVirtual = 0;
                _logMaxVirtual = 0;
                _logFlicker = 0;
                _logNear = _logCovered = _logOnLight = _logWeak = _logKind = _logUnmeasured = _logReads = _logSyncReads = 0;
                _logUnmeasuredSample = "";
                _flickerMin = float.MaxValue;
                _flickerMax = 0f;
            }
            return count;
        }

        /// <summary>
        /// Writes enabled point and spot lights that the caller's snapshot does not already
        /// contain, and fades gun lights, up to max entries.
        /// </summary>
        private int AppendTracked(IList<Light> snapshot, int snapshotVersion, Vector4[] data, uint[] masks, Light[] packed, int count, int max)
        {
            EffectLightSettings s = Settings;
            // The InSnapshot flags are rebuilt only when the snapshot reference or its version
            // changes. A light tracked after a rebuild stays unflagged until the next change.
            if (!ReferenceEquals(snapshot, _snapshot) || snapshotVersion != _snapshotVersion)
            {
                _snapshot = snapshot;
                _snapshotVersion = snapshotVersion;
                for (int i = 0; i < _trackedCount; i++)
                    _tracked[i].InSnapshot = false;
                if (snapshot != null && _trackedCount > 0)
                {
                    foreach (Light l in snapshot)
                    {
                        if ((object)l != null && _trackedIndex.TryGetValue(l, out int idx))
                            _tracked[idx].InSnapshot = true;
                    }
                }
            }
            for (int i = 0; i < _trackedCount; i++)
            {
                ref Tracked t = ref _tracked[i];
                // Lights the game already packs are left to it, except the gun's while the gun flash is on.
                if (t.InSnapshot && !(t.Gun && s.gunFlash))
                    continue;
                // Lights that were off are polled only every fourth frame, staggered by index.
                // Light 5 is checked on frames where (5 + frame) is a multiple of 4.
                if (!t.On && ((i + _frame) & 3) != 0)
                    continue;
                Light l = t.Light;
                // A destroyed light is swap-removed: the last entry moves into slot i, its index
                // is updated, and i is stepped back so the moved entry is processed this pass.
                if (l == null)
                {
                    _trackedIndex.Remove(l);
                    int last = --_trackedCount;
                    if (i != last)
                    {
                        _tracked[i] = _tracked[last];
                        _trackedIndex[_tracked[i].Light] = i;
                    }
                    _tracked[last] = default;
                    i--;
                    continue;
                }
                // A light off or at zero intensity clears OnAt, so its next switch-on restarts the
                // gun fade.
                t.On = l.isActiveAndEnabled && l.intensity > 0f;
                if (!t.On)
                {
                    t.OnAt = -1f;
                    continue;
                }
                float fade = 1f;
                if (t.Gun && s.gunFlash)
                {
                    if (t.OnAt < 0f)
                        t.OnAt = Time.time;
                    // The fade holds at full for gunFlashHold seconds and then decays
                    // exponentially with time constant gunFlashFade / 3. With a fade of 0.3 the
                    // constant is 0.1 s, so 0.2 s after the hold gives exp(-2), about 0.14.
                    float since = Time.time - t.OnAt - Mathf.Max(0f, s.gunFlashHold);
                    fade = since <= 0f ? 1f : Mathf.Exp(-since / Mathf.Max(s.gunFlashFade / 3f, 0.001f));
                    // Below 2% the light is dropped, which happens about 1.3 x gunFlashFade after
                    // the hold ends.
                    if (fade < 0.02f)
                        continue;
                }
                // Continue rather than break, so when the buffer is full the remaining lights
                // still update their state and destroyed ones are still removed.
                if (count >= max || (l.type != LightType.Point && l.type != LightType.Spot))
                    continue;
                Transform tr = l.transform;
                Vector3 pos = tr.position;
                Vector3 fwd = tr.forward;
                Color col = l.color * (l.intensity * fade);
                Vector4 spot;
                if (l.type == LightType.Spot)
                {
                    // The outer cosine comes from the half angle and the inner one from the
                    // quarter angle. A 60° spot gives 0.866 and 0.966, so spot.y is 1/0.1 = 10.
                    float angle = l.spotAngle * Mathf.Deg2Rad;
                    float outer = Mathf.Cos(angle * 0.5f);
                    float inner = Mathf.Cos(angle * 0.25f);
                    spot = new Vector4(outer, 1f / Mathf.Max(inner - outer, 0.0001f), 0f, 0f);
                }
                else
                {
                    // Points use (-1, 1, 0, 0). ApplyFlicker tests x near -1 to recognise this
                    // encoding.
                    spot = new Vector4(-1f, 1f, 0f, 0f);
                }
                // Each light takes four consecutive vectors: position and range, colour, forward
                // direction, and spot parameters.
                int o = count * 4;
                data[o] = new Vector4(pos.x, pos.y, pos.z, Mathf.Max(l.range, 0.0001f));
                data[o + 1] = new Vector4(col.r, col.g, col.b, 0f);
                data[o + 2] = new Vector4(fwd.x, fwd.y, fwd.z, 0f);
                data[o + 3] = spot;
                masks[count] = (uint)l.cullingMask;
                packed[count] = l;
                count++;
            }
            return count;
        }

        /// <summary>
        /// Selects and writes virtual point lights from the emitters and applies flicker to
        /// covering lights.
        /// </summary>
        private int AppendVirtual(Vector4[] data, uint[] masks, Light[] packed, int[] ids, int count, int max, Vector3 camPos)
        {
            EffectLightSettings s = Settings;
            float cull2 = s.cullDistance * s.cullDistance;
            // Full rescan on every fourth frame and on the first three frames. Between rescans
            // only the chosen emitters are re-measured.
            if ((_frame & 3) == 0 || _frame < 4)
            {
                foreach (Emitter e in _selected)
                    e.Selected = false;
                _selected.Clear();
                _flickers.Clear();
                // Iterates backwards, so the entry swapped in from the end during a removal has
                // already been visited.
                for (int i = _emitters.Count - 1; i >= 0; i--)
                {
                    Emitter e = _emitters[i];
                    if (e.R == null)
                    {
                        _emitterIds.Remove(e.Id);
                        _emitters[i] = _emitters[_emitters.Count - 1];
                        _emitters.RemoveAt(_emitters.Count - 1);
                        continue;
                    }
                    // The score remembered from the last rescan gives hysteresis, so a selected
                    // emitter keeps its place unless clearly beaten.
                    bool wasScored = e.Score > 0f;
                    e.Score = 0f;
                    // Only inactive emitters set NextCheck. Because checks happen on rescan
                    // frames, they return on the first rescan at least 16 frames later.
                    if (e.NextCheck > _frame)
                        continue;
                    if (!e.Go.activeInHierarchy || !e.R.enabled)
                    {
                        e.Smoothed = 0f;
                        e.Mean = -1f;
                        e.NextCheck = _frame + 16;
                        continue;
                    }
                    if (e.Go.layer == ViewmodelLayer)
                    {
                        e.Smoothed = 0f;
                        e.Mean = -1f;
                        continue;
                    }
                    // Compared with the squared cull distance. Beyond it the emitter keeps its old
                    // Smoothed and Mean and is not measured.
                    float dist2 = PortalView.SqrDistance(e.T.position, camPos);
                    if (dist2 > cull2)
                        continue;
                    // An emitter that draws nothing is counted and sampled for the log, up to 600
                    // characters of sample text.
                    if (!Measure(e))
                    {
                        _logUnmeasured++;
                        if (_logUnmeasuredSample.Length < 600)
                            _logUnmeasuredSample += $" '{PathOf(e.T)}' {e.Kind} sprite {(e.SR != null && e.SR.sprite != null ? "yes" : "no")} extents {e.R.bounds.extents.magnitude:F1};";
                        continue;
                    }
                    // The covering-light search runs when the last one is more than 60 frames old.
                    // It sees the game's and the tracked lights, but not virtual ones written this
                    // frame.
                    if (_frame - e.CoverFrame > 60)
                    {
                        e.CoverLight = FindCoveringLight(e, data, packed, count);
                        e.CoverFrame = _frame;
                    }
                    _logNear++;
                    if (e.CoverLight != null)
                    {
                        _logCovered++;
                        // A covered emitter never gets a virtual light. Only sprites and particles
                        // flicker, up to 48 of them, and other covered kinds are simply left to
                        // the light.
                        if (s.flicker && _flickers.Count < MaxFlickers && (e.Kind == Kind.Sprite || e.Kind == Kind.Particles))
                            _flickers.Add(e);
                    }
                    else if (e.OnLight || OwnLightOn(e))
                    {
                        // Effects on a light of their own get no virtual light. Only own lights,
                        // not spawn lights, are logged, eight per scene.
                        _logOnLight++;
                        if (!e.OnLight && _ownLightLogged < 8 && !e.OwnLogged)
                        {
                            e.OwnLogged = true;
                            _ownLightLogged++;
                            _log.LogInfo($"Effect lights: '{PathOf(e.T)}' {e.Kind} '{e.Name}' is on its own light '{PathOf(e.OwnLight.transform)}' "
                                + $"(I {e.OwnLight.intensity:F1}, {(e.OwnLight.transform.position - e.Pos).magnitude:F2} m from the effect's centre, cover reach {Settings.coverDistance + 0.25f * e.Radius:F2} m): no virtual light");
                        }
                    }
                    else if (e.Strength < s.minStrength)
                    {
                        _logWeak++;
                    }
                    else if (s.virtualLights)
                    {
                        if (!s.virtualTrailsAndMeshes && e.Kind != Kind.Sprite && e.Kind != Kind.Particles)
                        {
                            _logKind++;
                        }
                        else
                        {
                            // Strength times radius plus a half, attenuated by distance. With
                            // strength 0.8, radius 1.5 and 10 m squared to 100, the score is 0.8 ×
                            // 2 / 5 = 0.32, or 0.48 with the 1.5x hold bonus.
                            e.Score = e.Strength * (e.Radius + 0.5f) / (1f + dist2 / 25f) * (wasScored ? 1.5f : 1f);
                            Insert(e, Math.Max(0, s.maxVirtual));
                        }
                    }
                }
                // Selected is set after the loop, so only the final survivors of insertion carry
                // the flag.
                foreach (Emitter e in _selected)
                    e.Selected = true;
            }
            else
            {
                // Between rescans the lists stay fixed and only the active members are re-measured
                // for fresh position and strength.
                foreach (Emitter e in _selected)
                    if (e.R != null && e.Go.activeInHierarchy && e.R.enabled)
                        Measure(e);
                foreach (Emitter e in _flickers)
                    if (e.R != null && e.Go.activeInHierarchy && e.R.enabled)
                        Measure(e);
            }
            // Runs every frame, after the caller's and the tracked lights are in data, and before
            // the virtual ones are added.
            if (s.flicker)
                ApplyFlicker(data, packed, count);
            // The list is in descending score order, so a full buffer drops the weakest virtual
            // lights first.
            foreach (Emitter e in _selected)
            {
                if (count >= max)
                    break;
                if (e.R == null || !e.Go.activeInHierarchy || !e.R.enabled || e.Strength <= 0f)
                {
                    e.Smoothed = 0f;
                    continue;
                }
                // Rises are taken at once, and falls ease 35% per frame. A strength dropping from
                // 1 to 0 gives 0.65, then 0.42.
                e.Smoothed = e.Strength > e.Smoothed ? e.Strength : Mathf.Lerp(e.Smoothed, e.Strength, 0.35f);
                // Flame sprites are scaled by flameVirtualGain, never below zero. Every other
                // emitter uses the plain intensity scale.
                Color col = e.Hue * (e.Smoothed * s.intensityScale * (e.Flame && e.Kind == Kind.Sprite ? Mathf.Max(0f, s.flameVirtualGain) : 1f));
                // Range grows with the emitter's radius and is clamped to minRange through
                // maxRange.
                float range = Mathf.Clamp(e.Radius * s.rangePerSize, s.minRange, s.maxRange);
                int o = count * 4;
                data[o] = new Vector4(e.Pos.x, e.Pos.y, e.Pos.z, range);
                data[o + 1] = new Vector4(col.r, col.g, col.b, 0f);
                // Virtual lights point down. The w value is 0.4 of the radius, clamped to
                // 0.05–0.5, so radius 2 gives 0.5 and radius 0.5 gives 0.2.
                data[o + 2] = new Vector4(0f, -1f, 0f, Mathf.Clamp(e.Radius * 0.4f, 0.05f, 0.5f));
                data[o + 3] = new Vector4(-1f, 1f, 0f, 0f);
                masks[count] = uint.MaxValue;
                // A null light marks a virtual entry, so FindCoveringLight and ApplyFlicker never
                // pick it. The emitter id identifies it instead.
                packed[count] = null;
                ids[count] = e.Id;
                count++;
            }
            return count;
        }

        /// <summary>Scales each covering light with its effect's measured output; flames also move the light onto the flame and tint it.</summary>
        private void ApplyFlicker(Vector4[] data, Light[] packed, int count)
        {
            // Spreads are clamped to at most 0.9, so a covering light never drops below 10% or
            // rises above 190%.
            float range = Mathf.Clamp(Settings.flickerRange, 0f, 0.9f);
            float flameRange = Mathf.Clamp(Settings.flameFlickerRange, 0f, 0.9f);
            DrivenLights = 0;
            foreach (Emitter e in _flickers)
            {
                if (e.CoverLight == null || e.R == null || !e.Go.activeInHierarchy || !e.R.enabled || e.Strength <= 0f)
                    continue;
                bool flame = e.Flame;
                // Strength times radius squared tracks the emitter's apparent area, so growth and
                // shrinkage of the bounds also drive the flicker.
                float output = e.Strength * e.Radius * e.Radius;
                // A 3% running average per frame. The first sample seeds it, so the first factor
                // is 1.
                e.Mean = e.Mean < 0f ? output : Mathf.Lerp(e.Mean, output, 0.03f);
                float spread = flame ? flameRange : range;
                // The factor is output relative to its mean, clamped to the spread. With spread
                // 0.3, output at 1.5x the mean gives 1.3 and output at half the mean gives 0.7.
                float factor = Mathf.Clamp(output / Mathf.Max(e.Mean, 1e-06f), 1f - spread, 1f + spread);
                // Linear search for the covering light's slot. If the light is not packed this
                // frame, the emitter changes nothing.
                for (int i = 0; i < count; i++)
                {
                    if (!ReferenceEquals(packed[i], e.CoverLight))
                        continue;
                    Vector4 col = data[i * 4 + 1];
                    Vector4 spot = data[i * 4 + 3];
                    // Flames move only lights encoded as points, with spot.x near -1 as written
                    // for point lights above.
                    if (flame && spot.x > -1.5f && spot.x < -0.5f)
                    {
                        // Recent drives ease 25% per frame toward the flame's centre, and a flame
                        // not driven in the last eight frames snaps there.
                        e.DrivePos = _frame - e.DriveFrame <= 8 ? Vector3.Lerp(e.DrivePos, e.Pos, 0.25f) : e.Pos;
                        e.DriveFrame = _frame;
                        Vector4 pos = data[i * 4];
                        data[i * 4] = new Vector4(e.DrivePos.x, e.DrivePos.y, e.DrivePos.z, pos.w);
                        float size = Mathf.Clamp(e.Radius * Settings.flameRadius, 0.05f, Mathf.Max(0.05f, Settings.flameMaxRadius));
                        // The area shape sized from the flame replaces the direction and spot
                        // vectors, carrying over the old spot z and w.
                        LightOverrides.PackArea(1, Vector3.down, Vector3.right, size, size, spot.z, spot.w, out Vector4 area0, out Vector4 area1);
                        data[i * 4 + 2] = area0;
                        data[i * 4 + 3] = area1;
                        // Rec. 709 luminance weights, applied to both the light's colour and the
                        // flame's hue.
                        float lum = 0.2126f * col.x + 0.7152f * col.y + 0.0722f * col.z;
                        float hueLum = 0.2126f * e.Hue.r + 0.7152f * e.Hue.g + 0.0722f * e.Hue.b;
                        if (hueLum > 0.0001f && lum > 0f)
                        {
                            float hue = Mathf.Clamp01(Settings.flameHue);
                            // The hue is rescaled to the light's luminance before blending by
                            // flameHue, so the tint changes the colour without changing its
                            // brightness.
                            float scale = lum / hueLum;
                            col = new Vector4(Mathf.Lerp(col.x, e.Hue.r * scale, hue), Mathf.Lerp(col.y, e.Hue.g * scale, hue),
                                Mathf.Lerp(col.z, e.Hue.b * scale, hue), col.w);
                        }
                        float gain = Mathf.Max(0f, Settings.flameGain);
                        col = new Vector4(col.x * gain, col.y * gain, col.z * gain, col.w);
                        DrivenLights++;
                    }
                    // The flicker factor applies to every covering light, after any flame tint and
                    // gain.
                    data[i * 4 + 1] = new Vector4(col.x * factor, col.y * factor, col.z * factor, col.w);
                    _logFlicker++;
                    _flickerMin = Mathf.Min(_flickerMin, factor);
                    _flickerMax = Mathf.Max(_flickerMax, factor);
                    // Only the first matching slot is changed.
                    break;
                }
            }
        }

        /// <summary>Inserts the emitter into the score-sorted selection, keeping at most cap entries.</summary>
        private void Insert(Emitter e, int cap)
        {
            // A cap of zero keeps the selection empty.
            if (cap == 0)
                return;
            // Below the cap the emitter is appended. At the cap it replaces the last, weakest
            // entry only when it scores higher.
            if (_selected.Count < cap)
                _selected.Add(e);
            else if (_selected[cap - 1].Score < e.Score)
                _selected[cap - 1] = e;
            else
                return;
            // Bubbles the new entry toward the front while its predecessor scores lower. Inserting
            // 0.5 into [0.9, 0.4, 0.3] at cap 3 replaces 0.3 and ends as [0.9, 0.5, 0.4].
            for (int i = _selected.Count - 1; i > 0 && _selected[i - 1].Score < e.Score; i--)
            {
                _selected[i] = _selected[i - 1];
                _selected[i - 1] = e;
            }
        }

        /// <summary>Measures the emitter's position, radius, hue and strength this frame; false when it draws nothing.</summary>
        private bool Measure(Emitter e)
        {
            // Coverage stays 1 for sprites and meshes, which use the base or sprite colour as is.
            float coverage = 1f;
            Color col = e.Base;
            switch (e.Kind)
            {
                case Kind.Particles:
                {
                    int n = e.PS.particleCount;
                    if (n == 0)
                    {
                        e.Strength = 0f;
                        return false;
                    }
                    // Coverage from the particle count saturates quickly: 4 particles give 0.63
                    // and 20 give 0.99.
                    coverage = 1f - Mathf.Exp(-n * 0.25f);
                    float full = Settings.particleCoverage;
                    // Optional area term: 10 particles of size 0.5 in bounds of extent 2 cover 2.5
                    // / 12.57 ≈ 0.2 of the disc. With particleCoverage 0.5 that becomes 0.4.
                    if (full > 0f && e.PSize > 0f)
                    {
                        float extent = e.R.bounds.extents.magnitude;
                        if (extent > 0.001f)
                            coverage *= Mathf.Clamp01(n * e.PSize * e.PSize / (Mathf.PI * extent * extent) / full);
                    }
                    break;
                }
                case Kind.Line:
                case Kind.Trail:
                {
                    float width;
                    int points;
                    if (e.Kind == Kind.Line)
                    {
                        var line = (LineRenderer)e.R;
                        width = line.widthMultiplier;
                        points = line.positionCount;
                    }
                    else
                    {
                        var trail = (TrailRenderer)e.R;
                        width = trail.widthMultiplier;
                        points = trail.positionCount;
                    }
                    if (width <= 0f || points < 2)
                    {
                        e.Strength = 0f;
                        return false;
                    }
                    // Width sets coverage: 0.1 gives 0.4, and 0.25 or more gives full coverage.
                    coverage = Mathf.Clamp01(width * 4f);
                    break;
                }
                case Kind.Sprite:
                {
                    Sprite sprite = e.SR.sprite;
                    if (sprite == null)
                    {
                        e.Strength = 0f;
                        return false;
                    }
                    // An asynchronous read still pending falls back to the last average. With no
                    // earlier value the sprite measures as drawing nothing this frame.
                    if (ReadAverage(sprite, out Color avg))
                        e.LastSprite = avg;
                    else if (e.LastSprite.r >= 0f)
                        avg = e.LastSprite;
                    else
                    {
                        e.Strength = 0f;
                        return false;
                    }
                    Color tint = e.SR.color;
                    col = new Color(e.Tint.r * avg.r * tint.r * tint.a, e.Tint.g * avg.g * tint.g * tint.a, e.Tint.b * avg.b * tint.b * tint.a, 1f);
                    e.R.GetPropertyBlock(_mpb);
                    Texture blockTex = null;
                    // A main texture set through a property block that differs from the sprite's
                    // own texture replaces the sprite average, with the same pending-read
                    // fallback.
                    if (!_mpb.isEmpty)
                    {
                        Texture t = _mpb.GetTexture(MainTexId);
                        if (t != null && t != sprite.texture)
                        {
                            blockTex = t;
                            if (ReadAverage(t, out Color frame))
                                e.LastFrame = frame;
                            else if (e.LastFrame.r >= 0f)
                                frame = e.LastFrame;
                            else
                            {
                                e.Strength = 0f;
                                return false;
                            }
                            col = new Color(e.Tint.r * frame.r * tint.r * tint.a, e.Tint.g * frame.g * tint.g * tint.a, e.Tint.b * frame.b * tint.b * tint.a, 1f);
                        }
                    }
                    if (!e.ColourLogged && _colourLogged < 12)
                    {
                        e.ColourLogged = true;
                        _colourLogged++;
                        _log.LogInfo($"Effect lights: sprite colour '{PathOf(e.T)}' mat '{e.Name}': tint ({e.Tint.r:F2}, {e.Tint.g:F2}, {e.Tint.b:F2}), "
                            + $"sprite '{(sprite.texture != null ? sprite.texture.name : "-")}' rect average ({avg.r:F3}, {avg.g:F3}, {avg.b:F3}), colour ({tint.r:F2}, {tint.g:F2}, {tint.b:F2}, {tint.a:F2}), "
                            + $"block texture '{(blockTex != null ? blockTex.name : "-")}', collected base ({e.Base.r:F3}, {e.Base.g:F3}, {e.Base.b:F3}) -> ({col.r:F3}, {col.g:F3}, {col.b:F3})");
                    }
                    break;
                }
            }
            // Position and radius come from the world bounds of every kind. The radius is capped
            // at MaxRadius.
            Bounds bounds = e.R.bounds;
            e.Pos = bounds.center;
            e.Radius = Mathf.Min(bounds.extents.magnitude, MaxRadius);
            float peak = MaxC(col);
            // Bounds with extents above 12 are rejected unless the emitter is a flame within
            // MaxFlameExtent. Those flames are repositioned by BigFlamePos.
            bool oversized = bounds.extents.magnitude > 12f;
            if (peak <= 1e-05f || (oversized && (!e.Flame || bounds.extents.magnitude > MaxFlameExtent)))
            {
                e.Strength = 0f;
                return false;
            }
            if (oversized)
                e.Pos = BigFlamePos(e, bounds);
            // The hue is normalised so its brightest channel is 1, and brightness goes into
            // Strength.
            e.Hue = col * (1f / peak);
            // A peak of 0.25 or more saturates, so a peak of 0.2 with coverage 0.63 gives 0.8 ×
            // 0.63 ≈ 0.5.
            e.Strength = Mathf.Clamp01(peak * 4f) * coverage;
            return true;
        }

        /// <summary>An oversized flame's light sits a metre above the surface under its anchor, or low in its bounds when none is found.</summary>
        private Vector3 BigFlamePos(Emitter e, Bounds b)
        {
            // The fallback height is half the vertical extent above the bounds' bottom, capped at
            // 1.5. Bounds from y 0 with extent 8 give y 1.5.
            float baseY = b.min.y + Mathf.Min(b.extents.y * 0.5f, 1.5f);
            // The surface is re-cast at most every 30 frames and reused in between.
            if (_frame - e.BaseFrame > 30)
            {
                e.BaseFrame = _frame;
                e.Surface = new Vector3(float.NaN, 0f, 0f);
                Transform t = e.T;
                // The grandparent's position serves as the anchor when there is one, otherwise the
                // renderer's own.
                Vector3 anchor = t.parent != null && t.parent.parent != null ? t.parent.parent.position : t.position;
                // The ray starts 0.75 above the anchor and reaches 3 down, so it finds surfaces up
                // to 2.25 below the anchor on the masked layers, ignoring triggers.
                if (Physics.Raycast(new Vector3(anchor.x, anchor.y + 0.75f, anchor.z), Vector3.down, out RaycastHit hit, 3f,
                    FlameSurfaceMask, QueryTriggerInteraction.Ignore))
                    e.Surface = hit.point;
                if (!e.BaseLogged && _baseLogged < 6)
                {
                    e.BaseLogged = true;
                    _baseLogged++;
                    _log.LogInfo($"Effect lights: oversized flame '{PathOf(e.T)}': bounds y {b.min.y:F2}..{b.max.y:F2}, anchor y {anchor.y:F2}, "
                        + $"surface {(float.IsNaN(e.Surface.x) ? "none" : $"y {e.Surface.y:F2} ('{hit.collider.name}')")} -> light y {(float.IsNaN(e.Surface.x) ? baseY : e.Surface.y + 1f):F2} (bounds rule: {baseY:F2})");
                }
            }
            if (float.IsNaN(e.Surface.x))
                return new Vector3(b.center.x, baseY, b.center.z);
            // The light sits one unit above the surface but never above the bounds' top.
            return new Vector3(e.Surface.x, Mathf.Min(e.Surface.y + 1f, b.max.y), e.Surface.z);
        }

        /// <summary>The nearest packed light within the cover distance of the emitter.</summary>
        private Light FindCoveringLight(Emitter e, Vector4[] data, Light[] packed, int count)
        {
            // The reach grows with the emitter: cover distance 1 and radius 2 reach 1.5, compared
            // as 2.25 squared.
            float reach = Settings.coverDistance + 0.25f * e.Radius;
            float best = reach * reach;
            Light found = null;
            for (int i = 0; i < count; i++)
            {
                Vector4 p = data[i * 4];
                // Entries with zero range and virtual entries, which have no light, can never
                // cover an emitter.
                if (p.w == 0f || (object)packed[i] == null)
                    continue;
                float dx = p.x - e.Pos.x;
                float dy = p.y - e.Pos.y;
                float dz = p.z - e.Pos.z;
                float d2 = dx * dx + dy * dy + dz * dz;
                if (d2 < best)
                {
                    best = d2;
                    found = packed[i];
                }
            }
            return found;
        }
    }
}
