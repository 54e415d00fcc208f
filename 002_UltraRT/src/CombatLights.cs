using System;
using System.Collections.Generic;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace UltraRT
{
    // Attack effects that are light sources by nature but that no light component carries: ULTRAKILL's beams on
    // their line renderers (RevolverBeam and ContinuousBeam), parry bursts and the lightning-bolt prefabs.
    // Beams are lit along their trace, a chain of lights along each segment near the camera, scaled by the
    // visible width. Bolts are lit by a short flickering chain along the strike.
    internal sealed class CombatLights
    {
        private readonly ManualLogSource _log;
        public EffectLightSettings Settings;
        public Func<Texture, Color> TexAverage; // cached texture average for the sustained beams' hues

        public CombatLights(ManualLogSource log, EffectLightSettings settings)
        {
            _log = log;
            Settings = settings;
        }

        /// <summary>
        /// Null when the field can't be bound; every use checks for null and falls back.
        /// </summary>
        static AccessTools.FieldRef<T, F> SafeFieldRef<T, F>(string name) where T : class
        {
            try { return AccessTools.FieldRefAccess<T, F>(name); }
            catch (Exception) { return null; }
        }

        // ---------------------------------------------------------------------
        // Beams.

        sealed class Beam
        {
            public LineRenderer Lr;
            public RevolverBeam Rb;     // game beams decay themselves toward a zero width
            public ContinuousBeam Cb;   // continuous beams
            public float Age;           // VISUAL age, frozen while time is stopped (the light fades with the beam)
            public float RealAge;       // real seconds since appearing / since becoming ready
            public float Width0;        // the peak width once ready, or the widest width seen after — discharge normalisation
            public Color Hue;
            public float Gain;          // per-type strength, and extra punch for a strong variant
            public float RangeGain;     // per-type reach
            public int Id;
            public bool Ready;          // game beams: the beam's owner is known and its width was taken
            public string Name;
        }

        readonly List<Beam> _beams = new List<Beam>(32);
        readonly HashSet<int> _beamIds = new HashSet<int>();
        readonly List<LineRenderer> _tmpLines = new List<LineRenderer>(8);
        /// <summary>
        /// Only the first 32 points of a beam are lit. That keeps segment indices under 31, which
        /// the line-light keys rely on.
        /// </summary>
        readonly Vector3[] _pts = new Vector3[32]; // line points (the first 32 of each beam)
        const int MaxBeams = 256; // tracked beams

        public void Clear()
        {
            _beams.Clear();
            _beamIds.Clear();
            _flashes.Clear();
            _logSustained = 0;
            PendingParries.Clear();
            PendingStrikes.Clear();
            Armed.Clear();
            _armedAge.Clear();
            ForcedBolts.Clear();
            PendingDecor.Clear();
            ForcedDecor.Clear();
            _holdUntil = -1f;
            _holdStart = -1f;
        }

        // The game's beams live on child line renderers of the objects that spawn them; seeing the creations
        // catches every new beam on the spot. Continuous beams already in the scene are collected by a scene
        // scan instead (Update runs it when the active scene changes).
        public void OnSpawn(GameObject go)
        {
            if (Settings.beamLights <= 0f || go == null) return;
            // Inactive children are included, so beams spawned disabled are caught too.
            go.GetComponentsInChildren(true, _tmpLines);
            foreach (var lr in _tmpLines)
            {
                if (lr == null) continue;
                var rb = lr.GetComponent<RevolverBeam>();
                // A line renderer with both components is tracked as a game beam.
                if (rb != null) AddBeam(lr, rb, null);
                else
                {
                    var cb = lr.GetComponent<ContinuousBeam>();
                    if (cb != null) AddBeam(lr, null, cb);
                }
            }
        }

        // Continuous beams that are already in the scene; the count goes to the log.
        void CollectSceneBeams()
        {
            int sustained = 0;
            foreach (var cb in UnityEngine.Object.FindObjectsOfType<ContinuousBeam>(true))
            {
                if (cb == null || cb.gameObject.scene.IsValid() == false) continue; // skip template objects
                AddBeam(cb.GetComponent<LineRenderer>(), null, cb);
                sustained++;
            }
            if (sustained > 0) _log.LogInfo($"Combat lights: {sustained} ContinuousBeams in the scene (tracked {_beams.Count}, cap {MaxBeams})");
        }

        void AddBeam(LineRenderer lr, RevolverBeam rb, ContinuousBeam cb)
        {
            // Past 256 tracked beams, new ones are ignored until old ones expire.
            if (lr == null || _beams.Count >= MaxBeams) return;
            var id = lr.GetInstanceID();
            // The instance id guards against tracking the same line renderer twice; RemoveBeam
            // frees it again.
            if (!_beamIds.Add(id)) return;
            float gain = 1f, rangeGain = 1f;
            if (rb != null)
            {
                switch (rb.beamType)
                {
                    case BeamType.Railgun: gain = 2.5f; rangeGain = 1.5f; break;
                    case BeamType.Enemy: gain = 2f; rangeGain = 1.3f; break;
                    case BeamType.MaliciousFace: gain = 1.2f; break;
                }
                // The strong variant multiplies the type gain, e.g. a strong railgun reaches 3.5.
                if (rb.strongAlt) gain *= 1.4f;
            }
            else gain = 1.2f; // the sustained beams
            var hue = BeamHue(lr, cb != null ? TexAverage : null); // only the sustained ones are worth a texture average
            _beams.Add(new Beam { Lr = lr, Rb = rb, Cb = cb, Id = id, Gain = gain, RangeGain = rangeGain, Hue = hue, Name = lr.name });
            if (cb != null && _logSustained++ < 12)
                _log.LogInfo($"Combat lights: sustained beam '{BoltPath(lr.transform)}' width {cb.originalWidth:F2}, hue ({hue.r:F2}, {hue.g:F2}, {hue.b:F2}), " +
                    $"material '{(lr.sharedMaterial != null ? lr.sharedMaterial.name : "-")}', active {lr.gameObject.activeInHierarchy}");
        }

        // The beam's own colour: endpoint colours × tint × the material's emission, times the surface texture's
        // average chroma to the fourth power when a texture average is given. Normalised to a peak of one;
        // untextured beams are pulled a little toward white, black ones fall back to a warm white.
        static Color BeamHue(LineRenderer lr, Func<Texture, Color> texAverage = null)
        {
            Color hue = Color.white;
            bool textured = false;
            try
            {
                Color a = lr.startColor, c = lr.endColor;
                // Endpoint colours are weighted by their alpha and averaged; the result's alpha is
                // fixed at one.
                hue = new Color((a.r * a.a + c.r * c.a) * 0.5f, (a.g * a.a + c.g * c.a) * 0.5f, (a.b * a.a + c.b * c.a) * 0.5f, 1f);
                var material = lr.sharedMaterial;
                if (material != null)
                {
                    if (material.HasProperty("_TintColor")) hue *= material.GetColor("_TintColor");
                    else if (material.HasProperty("_Color")) hue *= material.GetColor("_Color");
                    if (material.HasProperty("_EmissiveColor"))
                    {
                        Color em = material.GetColor("_EmissiveColor");
                        // A near-black emission is ignored so it can't blank the hue.
                        if (Mx(em) > 0.05f) hue *= em;
                    }
                    var tex = texAverage != null ? material.mainTexture : null;
                    if (tex != null)
                    {
                        Color average = texAverage(tex);
                        float amax = Mx(average);
                        if (amax > 0.001f)
                        {
                            average *= 1f / amax;
                            // The average is normalised to a peak of one, then raised to the
                            // fourth power to push chroma apart. Example: (1, 0.8, 0.5) becomes
                            // about (1, 0.41, 0.06).
                            hue *= new Color(Mathf.Pow(average.r, 4f), Mathf.Pow(average.g, 4f), Mathf.Pow(average.b, 4f), 1f);
                            textured = true;
                        }
                    }
                }
            }
            catch (Exception) { hue = Color.white; }
            float m = Mx(hue);
            // A black hue has no usable chroma to normalise, so the warm white is used.
            if (m < 0.001f) return new Color(1f, 0.9f, 0.7f);
            hue *= 1f / m;
            if (!textured) hue = Color.Lerp(hue, Color.white, 0.15f);
            return hue;
        }

        static float Mx(Color c) => Mathf.Max(c.r, Mathf.Max(c.g, c.b));

        // A point just ahead of the camera, pulled back off a wall in front of it; zero when there is no camera.
        internal static Vector3 ParryPoint(float ahead)
        {
            var cc = MonoSingleton<CameraController>.Instance;
            Transform cam = cc != null ? cc.transform : Camera.main != null ? Camera.main.transform : null;
            if (cam == null) return Vector3.zero;
            float dist = ahead;
            if (Physics.Raycast(cam.position, cam.forward, out var hit, ahead + 0.3f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore))
                dist = Mathf.Max(0.3f, hit.distance - 0.3f);
            return cam.position + cam.forward * dist;
        }

        internal static void TriggerParry() => PendingParries.Add(ParryPoint(1.2f));

        // ---------------------------------------------------------------------
        // Transients: parry bursts and lightning bolts (each expands to a short light chain in the candidates).

        enum FlashKind : byte { Parry, Bolt }

        struct Flash
        {
            public FlashKind Kind;
            public Vector3 A, B;          // light positions / the bolt's extent
            public Color Hue;
            public float Intensity, Range, Radius;
            public float Age, RealAge;    // decay age (frozen during hitstop for bolts), real age (the expiry backstop)
            public float Seed;            // per-bolt phase / variation
            public int Id;                // base id of the chain's light ids
            public bool Unshadowed;       // the bolt flash spills through geometry: inside scenes
        }

        readonly List<Flash> _flashes = new List<Flash>(8);
        int _nextFlashId = 1;

        internal static readonly List<Vector3> PendingParries = new List<Vector3>(4);
        internal static readonly List<Vector3> PendingStrikes = new List<Vector3>(4); // explosive lightning strikes
        internal static readonly List<LightningStrikeDecorative_Animated> Armed = new List<LightningStrikeDecorative_Animated>(4);
        internal static readonly List<LightningStrikeDecorative> PendingDecor = new List<LightningStrikeDecorative>(4);
        static readonly AccessTools.FieldRef<LightningStrikeDecorative_Animated, Light> FlashField = SafeFieldRef<LightningStrikeDecorative_Animated, Light>("flash");
        static readonly AccessTools.FieldRef<LightningStrikeDecorative_Animated, AnimatedTexture> AnimField = SafeFieldRef<LightningStrikeDecorative_Animated, AnimatedTexture>("lightningAnim");
        static readonly AccessTools.FieldRef<LightningStrikeDecorative, Light> DecorFlashField = SafeFieldRef<LightningStrikeDecorative, Light>("flash");
        static readonly AccessTools.FieldRef<LightningStrikeDecorative, SpriteRenderer> DecorSpriteField = SafeFieldRef<LightningStrikeDecorative, SpriteRenderer>("lightning");
        readonly List<float> _armedAge = new List<float>(4); // real seconds an armed bolt waited in the sweep
        internal static readonly List<LightningStrikeDecorative_Animated> ForcedBolts = new List<LightningStrikeDecorative_Animated>(2);
        internal static readonly List<LightningStrikeDecorative> ForcedDecor = new List<LightningStrikeDecorative>(2);
        static readonly Color BoltHue = new Color(0.72f, 0.84f, 1f);

        void DrainPending()
        {
            var s = Settings;
            for (int i = 0; i < PendingParries.Count; i++)
            {
                // With the feature off the loop stops, but the list is still cleared below, so
                // those events are discarded rather than kept.
                if (s.parryLight <= 0f) break;
                var p = PendingParries[i];
                if (p == Vector3.zero) continue; // a zero point means "no camera"
                AddFlash(new Flash { Kind = FlashKind.Parry, A = p, B = p, Hue = new Color(s.parryColorR, s.parryColorG, s.parryColorB),
                    Radius = 0.08f });
                if (_logParries++ < 6)
                    _log.LogInfo($"Combat lights: parry burst at ({p.x:F1}, {p.y:F1}, {p.z:F1}), timeScale {Time.timeScale:F2}");
            }
            PendingParries.Clear();
            for (int i = 0; i < PendingStrikes.Count; i++)
            {
                if (s.lightningFlash <= 0f) break;
                var p = PendingStrikes[i];
                AddFlash(new Flash { Kind = FlashKind.Bolt, A = p, B = p + Vector3.up * 40f, Hue = BoltHue,
                    Radius = 0.3f, Seed = UnityEngine.Random.value });
                if (_logBolts++ < 8) _log.LogInfo($"Combat lights: explosive lightning strike at ({p.x:F1}, {p.y:F1}, {p.z:F1})");
            }
            PendingStrikes.Clear();
            // Forced bolts start at once, without waiting for their game flash as the armed ones
            // do.
            foreach (var bolt in ForcedBolts) if (bolt != null) StartBolt(bolt);
            ForcedBolts.Clear();
            foreach (var bolt in PendingDecor) if (bolt != null) StartDecorBolt(bolt);
            PendingDecor.Clear();
            foreach (var bolt in ForcedDecor) if (bolt != null) StartDecorBolt(bolt);
            ForcedDecor.Clear();
        }

        int _logParries, _logBolts, _logSustained;

        // Scene-decor diagnostic: once per scene, say what the lightning-bolt decorations in the scene look
        // like — the bounds of the visible bolt, and the game flash on them, with the path.
        void LogSceneBolts()
        {
            var decors = UnityEngine.Object.FindObjectsOfType<LightningStrikeDecorative>(true);
            var animated = UnityEngine.Object.FindObjectsOfType<LightningStrikeDecorative_Animated>(true);
            if (decors.Length == 0 && animated.Length == 0) return;
            var sb = new System.Text.StringBuilder($"Combat lights: decorative bolts in the scene: {animated.Length} animated, {decors.Length} plain");
            for (int i = 0; i < decors.Length && i < 6; i++)
            {
                var d = decors[i];
                var flash = DecorFlashField != null ? DecorFlashField(d) : null;
                var sprite = DecorSpriteField != null ? DecorSpriteField(d) : null;
                var pos = d.transform.position;
                sb.Append($"; '{BoltPath(d.transform)}' at ({pos.x:F0}, {pos.y:F0}, {pos.z:F0})");
                if (flash != null) sb.Append($" flash {flash.type} range {flash.range:F0} colour ({flash.color.r:F2}, {flash.color.g:F2}, {flash.color.b:F2}) " +
                    $"at ({flash.transform.position.x:F0}, {flash.transform.position.y:F0}, {flash.transform.position.z:F0})");
                if (sprite != null)
                {
                    var b = sprite.bounds;
                    sb.Append($" sprite y {b.min.y:F0}..{b.max.y:F0} colour ({sprite.color.r:F2}, {sprite.color.g:F2}, {sprite.color.b:F2})");
                }
            }
            for (int i = 0; i < animated.Length && i < 8; i++)
            {
                var a = animated[i];
                var flash = FlashField != null ? FlashField(a) : null;
                var pos = a.transform.position;
                sb.Append($"; animated '{BoltPath(a.transform)}' at ({pos.x:F0}, {pos.y:F0}, {pos.z:F0})");
                if (flash != null) sb.Append($" flash '{BoltPath(flash.transform)}' shadows {flash.shadows}");
            }
            _log.LogInfo(sb.ToString());
        }

        static string BoltPath(Transform t)
        {
            string p = t.name;
            for (var q = t.parent; q != null; q = q.parent) p = q.name + "/" + p;
            return p;
        }

        // A decorative bolt: flash the strike span of its visible sprite — in the game flash's colour when that
        // is clearly coloured, otherwise in the plain bolt hue.
        void StartDecorBolt(LightningStrikeDecorative bolt)
        {
            if (Settings.lightningFlash <= 0f) return;
            var sprite = DecorSpriteField != null ? DecorSpriteField(bolt) : null;
            var flash = DecorFlashField != null ? DecorFlashField(bolt) : null;
            Vector3 a, b;
            if (sprite != null)
            {
                var bounds = sprite.bounds;
                a = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                b = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            }
            else { a = bolt.transform.position; b = a + Vector3.up * 40f; }
            var hue = BoltHue;
            if (flash != null)
            {
                var c = flash.color;
                float mx = Mx(c), mn = Mathf.Min(c.r, Mathf.Min(c.g, c.b));
                // A colour counts as clearly coloured when (max − min) / max exceeds 0.25.
                // Example: (1, 0.8, 0.6) gives 0.4 and is kept; (1, 0.9, 0.85) gives 0.15 and uses
                // the bolt hue.
                if (mx > 0.001f && (mx - mn) / mx > 0.25f) hue = Color.Lerp(c * (1f / mx), Color.white, 0.15f); // coloured cast: keep it
            }
            AddFlash(new Flash { Kind = FlashKind.Bolt, A = a, B = b, Hue = hue,
                Radius = 0.5f, Seed = UnityEngine.Random.value, Unshadowed = InsideScene() });
            if (_logBolts++ < 8)
                _log.LogInfo($"Combat lights: decorative bolt '{bolt.name}' base ({a.x:F0}, {a.y:F0}, {a.z:F0}) top y {b.y:F0}, hue ({hue.r:F2}, {hue.g:F2}, {hue.b:F2}); " +
                    (flash != null ? $"game flash {flash.type} I {flash.intensity:F1} range {flash.range:F0}" : "no game flash"));
        }

        // The flash rides the strike: the anim texture's renderer bounds give the bolt's extent.
        void StartBolt(LightningStrikeDecorative_Animated bolt)
        {
            if (Settings.lightningFlash <= 0f) return;
            var anim = AnimField != null ? AnimField(bolt) : null;
            var sr = anim != null ? anim.GetComponent<Renderer>() : null;
            Vector3 a, b;
            if (sr != null)
            {
                var bounds = sr.bounds;
                a = new Vector3(bounds.center.x, bounds.min.y, bounds.center.z);
                b = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            }
            else { a = bolt.transform.position; b = a + Vector3.up * 60f; }
            bool unshadowed = InsideScene();
            AddFlash(new Flash { Kind = FlashKind.Bolt, A = a, B = b,
                Hue = BoltHue, Radius = 0.5f, Seed = UnityEngine.Random.value, Unshadowed = unshadowed });
            if (_logBolts++ < 8)
            {
                var flash = FlashField != null ? FlashField(bolt) : null;
                _log.LogInfo($"Combat lights: lightning bolt '{bolt.name}' base ({a.x:F0}, {a.y:F0}, {a.z:F0}) top y {b.y:F0}{(unshadowed ? ", unshadowed" : "")}; " +
                    (flash != null ? $"game flash {flash.type} I {flash.intensity:F1} range {flash.range:F0} colour ({flash.color.r:F2}, {flash.color.g:F2}, {flash.color.b:F2}) " +
                    $"at ({flash.transform.position.x:F0}, {flash.transform.position.y:F0}, {flash.transform.position.z:F0})" : "no game flash"));
            }
        }

        // The per-scene flag: this scene's name (the game's SceneHelper) against the scene list.
        bool InsideScene()
        {
            string list = Settings.lightningInsideScenes;
            if (string.IsNullOrEmpty(list)) return false;
            string name;
            // A failure reading the scene name counts as not inside.
            try { name = SceneHelper.CurrentScene; }
            catch (Exception) { return false; }
            foreach (var part in list.Split(','))
                if (part.Trim().Length > 0 && string.Equals(part.Trim(), name, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        void AddFlash(Flash f)
        {
            // Stride 8 per flash, so each flash's chain has its own light ids.
            f.Id = 1813643264 + (_nextFlashId++ & 0xFFFF) * 8;
            // At 8 live flashes the oldest is dropped.
            if (_flashes.Count >= 8) _flashes.RemoveAt(0);
            _flashes.Add(f);
        }

        void RemoveBeam(int i)
        {
            _beamIds.Remove(_beams[i].Id);
            _beams.RemoveAt(i);
        }

        static Vector3 Pt(LineRenderer lr, int i)
        {
            var p = lr.GetPosition(i);
            return lr.useWorldSpace ? p : lr.transform.TransformPoint(p);
        }

        int _sceneHandle = -1;

        public void Update()
        {
            var scene = UnityEngine.SceneManagement.SceneManager.GetActiveScene();
            int handle = scene.handle;
            if (handle != _sceneHandle)
            {
                // A scene change drops every tracked beam, flash and queued event, the static
                // queues included, before the new scene is scanned.
                Clear();
                _sceneHandle = handle;
                if (Settings.beamLights > 0f)
                    try { CollectSceneBeams(); } catch (Exception ex) { _log.LogWarning("Combat lights: scene beams: " + ex.Message); }
                try { LogSceneBolts(); } catch (Exception ex) { _log.LogWarning("Combat lights: scene bolts: " + ex.Message); }
            }
            float dt = Time.deltaTime, rdt = Time.unscaledDeltaTime;
            bool timeStopped = Time.timeScale <= 0f;
            var s = Settings;

            // Armed animated lightning strikes: a bolt starts on the frame its game flash turns on; one that has
            // waited more than 6 s, or lost its flash, is dropped.
            while (_armedAge.Count < Armed.Count) _armedAge.Add(0f);
            // Iterating backwards lets RemoveAt run without skipping the next entry.
            for (int i = Armed.Count - 1; i >= 0; i--)
            {
                var bolt = Armed[i];
                _armedAge[i] += rdt;
                bool drop = bolt == null || _armedAge[i] > 6f || s.lightningFlash <= 0f;
                if (!drop)
                {
                    var fl = FlashField != null ? FlashField(bolt) : null;
                    if (fl == null) drop = true;
                    else if (fl.intensity > 0f) { StartBolt(bolt); drop = true; } // the animation has turned the flash on
                }
                if (drop) { Armed.RemoveAt(i); _armedAge.RemoveAt(i); }
            }

            for (int i = _flashes.Count - 1; i >= 0; i--)
            {
                var f = _flashes[i];
                f.RealAge += rdt;
                // Parry bursts age on real time and so also fade during hit-stop. Bolts age on
                // scaled time and freeze while timeScale is zero.
                f.Age += f.Kind == FlashKind.Parry ? rdt : (timeStopped ? 0f : dt);
                float lifeMax = f.Kind == FlashKind.Parry ? (s.parryHold + s.parryFade * 2f) : (s.lightningFade * 2.5f);
                // RealAge is the backstop: max(2 × lifeMax, 1 s) of real time removes a flash
                // whose scaled age is frozen.
                if (f.Age > lifeMax || f.RealAge > Mathf.Max(lifeMax * 2f, 1f))
                    _flashes.RemoveAt(i);
                else
                    _flashes[i] = f;
            }

            for (int i = _beams.Count - 1; i >= 0; i--)
            {
                var b = _beams[i];
                // A destroyed line renderer, or one with neither beam component, ends tracking.
                if (b.Lr == null || (b.Rb == null && b.Cb == null)) { RemoveBeam(i); continue; }
                if (b.Rb != null)
                {
                    if (!b.Ready)
                    {
                        // Wait until the beam knows its owner before taking its width.
                        if (b.Rb.cc == null) // no owner: drop it rather than hold it forever
                        {
                            b.RealAge += rdt;
                            if (b.RealAge > 1f) RemoveBeam(i);
                            continue;
                        }
                        b.Ready = true;
                        b.Age = 0f;
                        b.RealAge = 0f;
                        // The width floor keeps the later width / Width0 ratio from dividing by
                        // zero.
                        b.Width0 = Mathf.Max(b.Lr.widthMultiplier, 0.0001f);
                        if (_logBeams++ < 10)
                        {
                            int pc = b.Lr.positionCount;
                            float len = pc >= 2 ? Vector3.Distance(Pt(b.Lr, 0), Pt(b.Lr, pc - 1)) : 0f;
                            _log.LogInfo($"Combat lights: beam '{b.Name}' {b.Rb.beamType}{(b.Rb.strongAlt ? " strong" : "")}{(b.Rb.fake ? " fake" : "")} " +
                                $"points {pc}, length {len:F1} m, width {b.Width0:F2}, hue ({b.Hue.r:F2}, {b.Hue.g:F2}, {b.Hue.b:F2}), material '{(b.Lr.sharedMaterial != null ? b.Lr.sharedMaterial.name : "-")}'");
                        }
                        continue;
                    }
                    b.Age += timeStopped ? 0f : dt;
                    b.RealAge += rdt;
                    // Scaled age drives the fade. Real age ends the beam after max(4 × beamFade,
                    // 0.6 s) even if time stays stopped.
                    if (b.Age > s.beamFade || b.RealAge > Mathf.Max(s.beamFade * 4f, 0.6f)) RemoveBeam(i);
                    continue;
                }
            }

            DrainPending();
        }

        int _logBeams;
        int _lastPacked;

        public int Packed => _lastPacked;
        public int ActiveBeams => _beams.Count;
        public int ActiveFlashes => _flashes.Count;

        float _holdUntil = -1f;
        // While a recent flash or beam lit the scene, the exposure is held — for at most a second at a time.
        float _holdStart = -1f;
        public bool HoldExposure
        {
            get
            {
                float nowH = Time.realtimeSinceStartup;
                // Past the tail the hold ends and the start is reset. Under steady flashing
                // _holdUntil keeps moving, so the hold still ends after 1 s and stays off until a
                // gap longer than the tail.
                if (!Settings.flashHoldsExposure || nowH > _holdUntil) { _holdStart = -1f; return false; }
                if (_holdStart < 0f) _holdStart = nowH;
                return nowH - _holdStart < 1f;
            }
        }

        // Appends beam / parry / bolt chains behind the candidates; returns the new count. `reserve` slots are
        // kept free; beams and flashes yield to that headroom.
        public int Append(Vector4[] data, uint[] masks, Light[] packed, int[] ids, float[] medium, int count, int max, int reserve, Vector3 camPos)
        {
            // Pending queues are drained here as well as at the end of Update, so events queued in
            // between are lit in the same frame.
            DrainPending();
            int first = count;
            var s = Settings;
            // The cap never drops below count, so existing candidates are never cut. Example: max
            // 64, reserve 8, count 50 gives cap 56; with count 60 the cap is 60 and nothing is
            // appended.
            int cap = Mathf.Max(count, max - Mathf.Max(0, reserve));
            bool exposureNeed = false;
            try
            {
                // ---------------------------------------------------------
                // Flashes in their order. Parry bursts: a short exponential fade at the burst point, on real time
                // so the hit-stop can't stretch it. Lightning bolts: 3 chain lights along the strike, flickering:
                // a hard flash at the start, a second one a little later, a fainter third.
                for (int i = 0; i < _flashes.Count; i++)
                {
                    var f = _flashes[i];
                    if (f.Kind == FlashKind.Parry)
                    {
                        float hold = s.parryHold, fade = s.parryFade / 3f;
                        // The time constant is a third of parryFade, so the light is at e^-3
                        // (about 5%) parryFade seconds after the hold. The life limit of hold + 2
                        // × parryFade lets it reach about e^-6 before removal.
                        float k = f.Age <= hold ? 1f : Mathf.Exp(-(f.Age - hold) / Mathf.Max(fade, 0.001f));
                        float I = k * s.parryLight * s.parryIntensity;
                        if (I < 0.02f || count >= cap) continue;
                        Pack(data, masks, packed, ids, medium, first, ref count, f.A, s.parryRange, f.Hue * I, f.Radius, f.Id, s.parryMedium);
                        exposureNeed = true;
                    }
                    else
                    {
                        float fade = Mathf.Max(s.lightningFade / 3f, 0.001f);
                        // Random.value puts the second peak in 0.055..0.085 s and the third in
                        // 0.12..0.16 s, so simultaneous bolts don't flicker in step.
                        float s1 = 0.055f + 0.03f * f.Seed, s2 = 0.12f + 0.04f * f.Seed; // second / third flicker peaks
                        float k = Mathf.Exp(-f.Age / fade);
                        // Each later peak restarts its own decay at 75% and 45%. Taking the
                        // maximum lets an earlier, brighter tail win until it falls below the
                        // newer one.
                        if (f.Age > s1) k = Mathf.Max(k, 0.75f * Mathf.Exp(-(f.Age - s1) / fade));
                        if (f.Age > s2) k = Mathf.Max(k, 0.45f * Mathf.Exp(-(f.Age - s2) / fade));
                        // A bolt spilling through geometry in an inside scene is scaled by its own gain.
                        float I = k * s.lightningFlash * s.lightningIntensity * (f.Unshadowed ? Mathf.Max(0f, s.lightningInsideGain) : 1f);
                        if (I < 0.02f) continue;
                        var mid = Vector3.Lerp(f.A, f.B, 0.35f);
                        float range = Mathf.Max(s.lightningMinRange, Vector3.Distance(mid, camPos) * s.lightningRangePerDistance);
                        for (int step = 0; step < 3 && count < cap; step++)
                        {
                            // Lights sit at 35%, 60% and 85% up the strike, each with a third of
                            // the intensity, so the chain totals I. The range is taken at the 35%
                            // point, with lightningMinRange as the floor.
                            float t = step == 0 ? 0.35f : step == 1 ? 0.6f : 0.85f;
                            Pack(data, masks, packed, ids, medium, first, ref count, Vector3.Lerp(f.A, f.B, t), range,
                                f.Hue * (I / 3f), f.Radius, f.Id + step, s.lightningMedium, f.Unshadowed);
                        }
                        exposureNeed = true;
                    }
                }

                // Continuous beams as line lights, when enabled.
                if (s.beamLights > 0f && s.beamLines)
                    PackLines(camPos, data, masks, packed, ids, medium, first, ref count,
                        Mathf.Min(cap, count + Mathf.Max(0, s.lineMaxLights)));

                // Beams as chains of point lights along their segments, newest first.
                if (s.beamLights > 0f)
                {
                float cull = s.cullDistance;
                // Beams are added to the end of the list, so walking backwards packs the newest
                // first. beamMaxLights limits this pass beyond whatever is already packed.
                for (int i = _beams.Count - 1, bcap = Mathf.Min(cap, count + Mathf.Max(0, s.beamMaxLights)); i >= 0 && count < bcap; i--)
                {
                    var b = _beams[i];
                    var lr = b.Lr;
                    // When line lights are on, continuous beams are lit only there and are not
                    // packed twice.
                    if (b.Cb != null && s.beamLines) continue; // the line-light path owns this source
                    if (lr == null || !lr.enabled || !lr.gameObject.activeInHierarchy) continue;
                    float env;
                    if (b.Rb != null)
                    {
                        if (!b.Ready) continue;
                        float fraction = Mathf.Clamp01(b.Age / Mathf.Max(s.beamFade, 0.001f));
                        // Quadratic fade over beamFade times the width ratio scaled by 1.5, so the
                        // light dims by width only once the width drops below 2/3 of its peak.
                        // Example: half of beamFade with the width at half gives 0.25 × 0.75.
                        env = (1f - fraction) * (1f - fraction) * Mathf.Clamp01(lr.widthMultiplier / b.Width0 * 1.5f);
                    }
                    else
                    {
                        // continuous beam: width/width0 is the game's fade (widest width seen serves as the scale)
                        if (b.Width0 <= 0f) b.Width0 = Mathf.Max(lr.widthMultiplier, 0.0001f);
                        // Width0 only ratchets up, so a pulsing continuous beam is measured
                        // against the widest width seen.
                        if (lr.widthMultiplier > b.Width0) b.Width0 = lr.widthMultiplier;
                        env = Mathf.Clamp01(lr.widthMultiplier / b.Width0);
                    }
                    float I = env * b.Gain * s.beamLights * s.beamIntensity;
                    if (I < 0.02f) continue;
                    int n = Mathf.Min(lr.positionCount, _pts.Length);
                    if (n < 2) continue;
                    for (int k = 0; k < n; k++) _pts[k] = Pt(lr, k);
                    // Only the game's own beams hold the exposure; sustained beams would otherwise
                    // hold it all the time.
                    if (b.Rb != null) exposureNeed = true;
                    for (int sg = 0; sg + 1 < n && count < bcap; sg++)
                        PackSegment(b, sg, _pts[sg], _pts[sg + 1], I, camPos, cull, data, masks, packed, ids, medium, first, ref count, bcap);
                }
                }
            }
            catch (Exception ex) { _log.LogWarning("Combat lights: " + ex.Message); }
            _lastPacked = count - first;
            // Every frame that packed a flash or game beam pushes the hold end to now plus the
            // tail.
            if (exposureNeed) _holdUntil = Time.realtimeSinceStartup + Mathf.Max(0f, s.exposureHoldTail);
            return count;
        }

        // ---------------------------------------------------------------------
        // Continuous beams as line lights: every segment within the cull distance is a candidate, the nearest
        // ones are packed when they don't all fit. Each line carries the beam's hue and width envelope.
        readonly float[] _lineDist = new float[MaxLineCandidates];
        readonly int[] _lineKey = new int[MaxLineCandidates];
        const int MaxLineCandidates = 512;
        int _lineLogs;
        float _nextLineLog;

        void PackLines(Vector3 camPos, Vector4[] data, uint[] masks, Light[] packed, int[] ids, float[] medium, int first, ref int count, int cap)
        {
            var s = Settings;
            // Squared distances compare without a square root per segment.
            float cull2 = s.lineCull * s.lineCull;
            int cand = 0;
            for (int bi = 0; bi < _beams.Count && cand < MaxLineCandidates; bi++)
            {
                var b = _beams[bi];
                if (b.Cb == null) continue; // only continuous beams
                var lr = b.Lr;
                if (lr == null || !lr.enabled || !lr.gameObject.activeInHierarchy) continue;
                if (lr.widthMultiplier > b.Width0) b.Width0 = lr.widthMultiplier; // widest seen
                float width0 = LineWidth0(b);
                // Below 2% of the full width the ray counts as spent and is not even a candidate.
                if (lr.widthMultiplier < width0 * 0.02f) continue; // discharged rays emit nothing
                int n = Mathf.Min(lr.positionCount, _pts.Length);
                if (n < 2) continue;
                var pp = Pt(lr, 0);
                for (int sg = 0; sg + 1 < n && cand < MaxLineCandidates; sg++)
                {
                    var q = Pt(lr, sg + 1);
                    float d2 = SegDist2(camPos, pp, q);
                    // The key packs beam index and segment as bi * 32 + sg. sg is at most 30
                    // because n is at most 32, so / 32 and % 32 recover both. Example: beam 3,
                    // segment 5 gives 101.
                    if (d2 <= cull2) { _lineDist[cand] = d2; _lineKey[cand] = bi * 32 + sg; cand++; }
                    pp = q;
                }
            }
            if (cand == 0) return;
            int startCount = count;
            // Sorting is only needed when the candidates outnumber the free slots. Array.Sort
            // reorders the keys together with the distances, so the nearest segments are packed
            // first.
            if (cand > cap - count)
                Array.Sort(_lineDist, _lineKey, 0, cand);
            for (int k = 0; k < cand && count < cap; k++)
            {
                // The decode relies on _beams being unchanged since the collection loop above,
                // which holds within this call.
                var b = _beams[_lineKey[k] / 32];
                int sg = _lineKey[k] % 32;
                var lr = b.Lr;
                float width0 = LineWidth0(b);
                float t = Mathf.Clamp01(lr.widthMultiplier / width0); // the ray's own pulse/decay envelope
                float I = t * b.Gain * s.beamLights * s.lineIntensity;
                if (I < 0.02f) continue;
                var p = Pt(lr, sg);
                var q = Pt(lr, sg + 1);
                var dv = q - p;
                // Zero-length segments give no direction for a line light and are skipped.
                if (dv.sqrMagnitude < 0.0001f) continue;
                // Reach scales with the square root of the beam's full width against 0.35, with a
                // width floor of 0.05. Example: width 0.35 gives lineRange, width 1.4 gives twice
                // lineRange, and the 0.05 floor about 0.38 times.
                float range = Mathf.Max(0.5f, s.lineRange * Mathf.Sqrt(Mathf.Max(width0, 0.05f) / 0.35f));
                LightOverrides.PackLine(p, q, 0f, 0f, 0f, out var point, out var dir, out var meta);
                // Each slot takes four Vector4 in data, so data must hold 4 × max entries and the
                // other arrays max. medium is optional and written only when it is long enough.
                int o = count * 4;
                var c = b.Hue * I;
                data[o] = new Vector4(point.x, point.y, point.z, range);
                data[o + 1] = new Vector4(c.r, c.g, c.b, 0f);
                data[o + 2] = dir;
                data[o + 3] = meta;
                masks[count] = uint.MaxValue;
                packed[count] = null;
                // The same per-segment scheme as the point chains but on a different base, so a
                // segment's line light never shares an id with its own point-chain lights.
                ids[count] = b.Id * 31 + sg * 7 + 1006632960;
                if (medium != null && count < medium.Length) medium[count] = s.lineMedium;
                count++;
            }
            // The log line comes at most every 10 s, 20 times in all.
            if (Time.realtimeSinceStartup >= _nextLineLog && _lineLogs < 20)
            {
                _nextLineLog = Time.realtimeSinceStartup + 10f;
                _lineLogs++;
                _log.LogInfo($"Combat lights: {count - startCount} line lights packed ({cand} beam segments within {s.lineCull:F0} m, " +
                    $"slots from {startCount}, cap {cap})");
            }
        }

        /// <summary>
        /// The game's originalWidth is preferred as the full width; the widest width seen is used
        /// only when it isn't positive.
        /// </summary>
        static float LineWidth0(Beam b) => Mathf.Max(b.Cb.originalWidth > 0f ? b.Cb.originalWidth : b.Width0, 0.0001f);
        static float SegDist2(Vector3 p, Vector3 a, Vector3 b)
        {
            var d = b - a;
            float l2 = d.sqrMagnitude;
            // A zero-length segment measures to its start point.
            float t = l2 > 1e-8f ? Mathf.Clamp01(Vector3.Dot(p - a, d) / l2) : 0f;
            return (a + d * t - p).sqrMagnitude;
        }

        void PackSegment(Beam b, int sg, Vector3 a, Vector3 c, float k, Vector3 camPos, float cull,
            Vector4[] data, uint[] masks, Light[] packed, int[] ids, float[] medium, int first, ref int count, int cap)
        {
            var s = Settings;
            var d = c - a;
            float len = d.magnitude;
            if (len < 0.05f) return;
            var dir = d / len;
            // Keep only the part of a beam within the cull distance of the camera. A beam that starts at the
            // camera skips its first stretch, so the light isn't packed into the muzzle.
            var m = a - camPos;
            float t = Vector3.Dot(m, dir);
            float cc = m.sqrMagnitude - cull * cull;
            float disc = t * t - cc;
            // A non-positive discriminant means the segment's line misses the sphere or only
            // touches it, so nothing of it is lit.
            if (disc <= 0f) return;
            float sq = Mathf.Sqrt(disc);
            // The stretch of the segment inside the cull sphere around the camera, solved as a
            // ray-sphere intersection along dir and clamped to [0, len]. Example: a at the camera,
            // cull 50, len 100 gives t 0, disc 2500, sq 50, so the kept stretch is 0..50.
            float t0 = Mathf.Max(0f, -t - sq), t1 = Mathf.Min(len, -t + sq);
            // Only the first segment, and only when it starts within 2 m of the camera (squared
            // distance under 4). It skips 1.5 m, or half the segment when that is shorter.
            if (sg == 0 && (a - camPos).sqrMagnitude < 4f) t0 = Mathf.Max(t0, Mathf.Min(1.5f, len * 0.5f));
            float span = t1 - t0;
            if (span <= 0.05f) return;
            // Light count grows with the kept span: under 1 m one light, under 3 m two, otherwise
            // span / spacing + 1, held to 3..6. Example: span 10, spacing 2 gives 6. The spacing
            // floor of 0.5 keeps a tiny setting from asking for huge counts.
            int n = span < 1f ? 1 : span < 3f ? 2 : Mathf.Clamp(Mathf.CeilToInt(span / Mathf.Max(s.beamSpacing, 0.5f)) + 1, 3, 6);
            float step = span / n;
            // The range is at least 1.2 times the step, so each light reaches past its neighbour's
            // position and the chain doesn't break into spots.
            float rangeBase = Mathf.Max(s.beamRange, step * 1.2f) * b.RangeGain;
            var baseHue = b.Hue * k;
            for (int i = 0; i < n && count < cap; i++)
            {
                // Each light sits at the middle of its own sub-span. Example: span 0..6 with 3
                // lights puts them at 1, 3 and 5.
                var p = a + dir * (t0 + (i + 0.5f) * step);
                // Ids per beam, segment and chain index. The index stays under 6 and so below the
                // stride of 7. The int arithmetic is unchecked and wraps rather than throwing.
                int id = b.Id * 31 + sg * 7 + i + 0x3B000000;
                Pack(data, masks, packed, ids, medium, first, ref count, p, rangeBase, baseHue, 0.12f, id, s.beamMedium);
            }
        }

        static void Pack(Vector4[] data, uint[] masks, Light[] packed, int[] ids, float[] medium, int first, ref int count,
            Vector3 p, float range, Color c, float radius, int id, float med, bool unshadowed = false)
        {
            int o = count * 4;
            data[o] = new Vector4(p.x, p.y, p.z, Mathf.Max(range, 0.1f));
            data[o + 1] = new Vector4(c.r, c.g, c.b, 0f);
            data[o + 2] = new Vector4(0f, -1f, 0f, Mathf.Max(radius, 0.01f));
            // metadata: a point light; z flags an unshadowed light.
            data[o + 3] = new Vector4(-1f, 1f, unshadowed ? 0.75f : 0f, 0f);
            masks[count] = uint.MaxValue;
            packed[count] = null;
            ids[count] = id;
            if (medium != null && count < medium.Length) medium[count] = med;
            count++;
        }
    }
}
