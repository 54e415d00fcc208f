using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT;

/// <summary>
/// Light classification rules (<c>_rules.json</c> plus per-level files): class priors,
/// pattern rules, emitter rules and handover rules, with a change check for hot reload.
/// </summary>
public sealed class LightClasses
{
    /// <summary>
    /// Core and layer rules for all scenes. They are filtered by scene into _active on each Load.
    /// </summary>
    private readonly System.Collections.Generic.List<LightRule> _global = new();

    /// <summary>
    /// Class names are matched case-insensitively, like ClassIs.
    /// </summary>
    private readonly System.Collections.Generic.Dictionary<string, LightPolicy> _globalClasses =
        new(StringComparer.OrdinalIgnoreCase);

    public LightClasses(BepInEx.Logging.ManualLogSource log) => _log = log;

    private readonly BepInEx.Logging.ManualLogSource _log;

    public const string RulesFileName = "_rules.json";

    /// <summary>Gain applied to a handover transfer.</summary>
    public const float HandoverGain = 0.25f;

    // Built-in class names. Rules files may use other names as well.
    public const string Sun = "sun";
    public const string SkyFill = "skyfill";
    public const string Player = "player";
    public const string Effect = "effect";
    public const string Enemy = "enemy";
    public const string Item = "item";
    public const string Lava = "lava";
    public const string Other = "other";

    /// <summary>True if enabled handover rules exist — switches on the per-frame transfer.</summary>
    public bool HasHandovers { get; private set; }

    /// <summary>
    /// Level rules, then global rules, both filtered to the current scene. Match returns the first
    /// hit.
    /// </summary>
    private readonly System.Collections.Generic.List<LightRule> _active = new();

    /// <summary>
    /// True if some effective handover rule names this material as its part.
    /// </summary>
    public bool IsHandoverPart(string material) {
        // Without handovers the walk is skipped entirely. Null or empty material is never a part.
        if (!HasHandovers || string.IsNullOrEmpty(material)) return false;
        foreach (var r in _active) {
            try {
                // A bad pattern is skipped without logging here. EmitterScale and EmitterGlow log
                // the same fault.
                if (r.Handover != null && r.Handover.PartMatches(material)) return true;
            } catch (ArgumentException) { }
        }

        return false;
    }

    private readonly System.Collections.Generic.List<LightEmitterRule> _globalEmitters = new();
    /// <summary>
    /// Effective emitter order: level, then layer and core, then synthesized handover parts.
    /// </summary>
    private readonly System.Collections.Generic.List<LightEmitterRule> _emitters = new();

    /// <summary>Number of rules currently effective.</summary>
    public int ActiveRuleCount => _active.Count;

    /// <summary>
    /// Emitter scale for a material from the first matching emitter rule, 1 if none.
    /// <paramref name="rule"/> names the winning rule.
    /// </summary>
    public float EmitterScale(string material, string texture, string path, out string rule) {
        foreach (var r in _emitters) {
            try {
                if (r.Matches(material, texture, path)) {
                    rule = r.Name ?? "(unnamed)";
                    // A negative scale is clamped to 0. No match returns 1, meaning unchanged
                    // size.
                    return Mathf.Max(0f, r.Scale);
                }
            } catch (ArgumentException e) {
                _log.LogError($"Emitter rule '{r.Name}': bad pattern: {e.Message}");
            }
        }

        rule = null;
        return 1f;
    }


    /// <summary>
    /// The matching emitter's authored glow as x = lift, y = threshold; zero lift means
    /// no authored glow. A rule with chroma passes y as 1 + chroma instead.
    /// </summary>
    public Vector2 EmitterGlow(string material, string texture, string path = null) {
        foreach (var r in _emitters) {
            try {
                // With chroma set, y = 1 + clamp01(chroma), so it lies in (1, 2] and can't be
                // mistaken for a threshold in [0, 1]. For example, chroma 0.3 gives y = 1.3, and
                // chroma 4 clamps to 2.
                if (r.Matches(material, texture, path))
                    return new Vector2(Mathf.Max(0f, r.Glow), r.Chroma > 0 ? 1f + Mathf.Clamp01(r.Chroma) : Mathf.Clamp01(r.Threshold));
            } catch (ArgumentException e) {
                _log.LogError($"Emitter rule '{r.Name}': bad pattern: {e.Message}");
            }
        }

        // Zero lift here means no rule matched, which reads the same as a matching rule with no
        // glow.
        return Vector2.zero;
    }

    /// <summary>
    /// True when an emitter rule with glow and a path pattern matches the material.
    /// </summary>
    public bool HasPathGlow(string material, string texture) {
        foreach (var r in _emitters) {
            // Only glowing rules that have a path pattern count. The match itself checks material
            // and texture, not the path.
            if (r.Glow <= 0 || string.IsNullOrEmpty(r.Path)) continue;
            try {
                if (r.MatchesMaterial(material, texture)) return true;
            } catch (ArgumentException) { }
        }

        return false;
    }

    /// <summary>
    /// Fingerprint of the *effective* emitter set (name + sizing fields, load order)
    /// and the handover rules.
    /// </summary>
    public string EmitterKey { get; private set; } = "";

    private string _path;

    /// <summary>Write time of the rules file(s), for the hot-reload check.</summary>
    private DateTime _stamp;

    private string _layerPath;

    private DateTime _layerStamp;

    /// <summary>True since the last load if either file changed (or one appeared).</summary>
    public bool Changed => _path != null && (Stamp(_path) != _stamp ||
                                             _layerPath != null && Stamp(_layerPath) != _layerStamp);

    /// <summary>
    /// Reads one rules file into the global rule/emitter lists (skipped silently when
    /// the file is missing). <paramref name="first"/> inserts before the core file's
    /// rules — what the light-design layer needs, so its emitters win per
    /// material over the core's catch-all (first match wins).
    /// </summary>
    private void ReadRules(string path, bool first) {
        // A null or missing path is not an error. That layer just contributes nothing.
        if (path == null || !File.Exists(path)) return;
        try {
            // The whole file is parsed before anything is added, so a parse failure adds nothing
            // from that file and leaves the other file's rules in place.
            var f = JsonConvert.DeserializeObject<LightRulesFile>(File.ReadAllText(path));
            if (f?.Rules != null) {
                // A rule with no class verdict is skipped.
                var rs = f.Rules.Where(r => r != null && !string.IsNullOrEmpty(r.Class)).ToList();
                if (first) _global.InsertRange(0, rs); else _global.AddRange(rs);
            }

            if (f?.Classes != null)
                foreach (var kv in f.Classes)
                    if (kv.Value != null) _globalClasses[kv.Key] = kv.Value;

            if (f?.Emitters != null) {
                var em = f.Emitters.Where(r => r != null).ToList();
                if (first) _globalEmitters.InsertRange(0, em); else _globalEmitters.AddRange(em);
            }
        } catch (Exception e) {
            _log.LogError($"Light rules: can't read {path}: {e.Message}");
        }
    }

    /// <summary>
    /// Effective rule set = the level's own <c>rules</c>, then the light-design layer's
    /// file (inserted first), then the shared core file. Class priors from the level files
    /// are kept apart from the global ones. Emitter rules follow the same order per scene:
    /// level wins per material. Unmatched surfaces fall through to the scene classifier.
    /// </summary>
    public void Load(string rulesPath, string layerRulesPath, string scene,
        System.Collections.Generic.IEnumerable<LightOverrideFile> levelFiles) {
        _path = rulesPath;
        // Stamps are taken before the files are read, so a write that lands during the read still
        // differs on the next Changed check.
        _stamp = Stamp(rulesPath);
        _layerPath = layerRulesPath;
        // MinValue matches what Stamp returns for a missing file, so a layer file that appears
        // after load reads as a change.
        _layerStamp = layerRulesPath != null ? Stamp(layerRulesPath) : DateTime.MinValue;

        _global.Clear();
        _globalClasses.Clear();
        _globalEmitters.Clear();
        ReadRules(rulesPath, false);
        // The layer file is read after the core file but inserted at the front, so rules end up
        // layer then core. Its class priors overwrite the core's for the same key because they are
        // assigned second.
        ReadRules(layerRulesPath, true);

        _active.Clear();
        _levelClasses.Clear();
        var levelRules = new System.Collections.Generic.List<LightRule>();
        var levelEmitters = new System.Collections.Generic.List<LightEmitterRule>();
        foreach (var lf in levelFiles) {
            if (lf == null) continue;
            if (lf.Emitters != null)
                levelEmitters.InsertRange(0, lf.Emitters.Where(r => r != null));
            if (lf.Rules != null)
                levelRules.InsertRange(0, lf.Rules.Where(r => r != null && !string.IsNullOrEmpty(r.Class)));
            if (lf.Classes != null)
                foreach (var kv in lf.Classes)
                    if (kv.Value != null) _levelClasses[kv.Key] = kv.Value;
        }

        // A bad scene pattern is logged and ends this step. Level rules are enumerated first, so a
        // fault in one of them also keeps the global rules from being walked.
        try {
            // Level rules first (they win per-surface), then the shared core file.
            _active.AddRange(levelRules.Where(r => r.SceneMatches(scene)));
            _active.AddRange(_global.Where(r => r.SceneMatches(scene)));
        } catch (ArgumentException e) {
            _log.LogError($"Light rules: bad pattern: {e.Message}");
        }

        _emitters.Clear();
        try {
            _emitters.AddRange(levelEmitters.Where(r => r.SceneMatches(scene)));
            _emitters.AddRange(_globalEmitters.Where(r => r.SceneMatches(scene)));
        } catch (ArgumentException e) {
            _log.LogError($"Emitter rules: bad pattern: {e.Message}");
        }

        // A handover's glow value also sizes its destination part: added here as a
        // synthesized emitter rule for that part, after the authored ones. First match
        // wins — EmitterScale walks this list in order.
        foreach (var r in _active) {
            var h = r.Handover;
            if (h == null || h.Glow <= 0 || string.IsNullOrEmpty(h.Part)) continue;
            _emitters.Add(new LightEmitterRule {
                Name = r.Name, Material = h.Part, Glow = h.Glow, Threshold = h.Threshold
            });
        }

        // Invariant culture keeps the key the same on every locale, so 0.5 never appears as "0,5"
        // and a language change never looks like a rule edit. The glow segment is added only when
        // Glow > 0, so glow, threshold and chroma on a non-glowing rule don't change the key.
        EmitterKey = string.Join(";", _emitters.Select(r =>
            $"{r.Material}|{r.Texture}|{r.Path}|{r.Scale.ToString(System.Globalization.CultureInfo.InvariantCulture)}" +
            (r.Glow > 0
                ? $"|g{r.Glow.ToString(System.Globalization.CultureInfo.InvariantCulture)}t{r.Threshold.ToString(System.Globalization.CultureInfo.InvariantCulture)}c{r.Chroma.ToString(System.Globalization.CultureInfo.InvariantCulture)}"
                : ""))) + "#h:" +
                   string.Join(";", _active.Where(r => r.Handover != null)
                       .Select(r => r.Path + "|" + r.Handover.Key));
        // This is set from the scene-filtered set, so handovers that belong only to other scenes
        // don't switch the transfer on.
        HasHandovers = _active.Any(r => r.Handover != null);
    }

    // Class priors from the level files; later files override earlier ones.
    private readonly Dictionary<string, LightPolicy> _levelClasses =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>First matching rule of the effective set, or null.</summary>
    public LightRule Match(in LightFacts f) {
        foreach (var r in _active) {
            try {
                if (r.Matches(in f))
                    return r;
            } catch (ArgumentException e) {
                _log.LogError($"Light rule '{r.Name}': bad pattern: {e.Message}");
            }
        }

        return null;
    }

    /// <summary>
    /// Exact class name first, then the part before the first colon: "enemy:boss" falls back to
    /// "enemy", and "a:b:c" falls back to "a". A leading colon (index 0) gets no fallback, and an
    /// empty or null class gets null.
    /// </summary>
    private static LightPolicy Lookup(Dictionary<string, LightPolicy> d, string cls) {
        if (string.IsNullOrEmpty(cls)) return null;
        if (d.TryGetValue(cls, out var p)) return p;
        var i = cls.IndexOf(':');
        return i > 0 && d.TryGetValue(cls.Substring(0, i), out p) ? p : null;
    }

    public LightPolicy GlobalPolicy(string cls) => Lookup(_globalClasses, cls);

    public LightPolicy LevelPolicy(string cls) => Lookup(_levelClasses, cls);

    public int GlobalRuleCount => _global.Count;

    /// <summary>True if cls is name or extends it as "name:sub".</summary>
    public static bool ClassIs(string cls, string name) => cls != null && name != null &&
                                                           (string.Equals(cls, name, StringComparison.OrdinalIgnoreCase) ||
                                                            cls.Length > name.Length && cls[name.Length] == ':' &&
                                                            cls.StartsWith(name, StringComparison.OrdinalIgnoreCase));

    /// <summary>
    /// A missing file and an IOException both give MinValue, so a rules file that vanishes also
    /// reads as changed.
    /// </summary>
    public static DateTime Stamp(string path) {
        try {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        } catch (IOException) {
            return DateTime.MinValue;
        }
    }
}

/// <summary>
/// A light added to a level by hand, on top of the lights the level already has.
/// </summary>
public sealed class LightAddEntry {
    /// <summary>Unique within the file.</summary>
    [JsonProperty("id")]
    public string Id;

    /// <summary>Punctual type: point | spot | dir | area. Default: point.</summary>
    [JsonProperty("kind", NullValueHandling = NullValueHandling.Ignore)]
    public string Kind;

    /// <summary>Spot: cone angle, outer edge degrees.</summary>
    [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)]
    public float? Angle;

    /// <summary>World position, [x,y,z].</summary>
    [JsonProperty("pos", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Pos;

    /// <summary>Area shape: plane | disc | sphere | box.</summary>
    [JsonProperty("shape", NullValueHandling = NullValueHandling.Ignore)]
    public string Shape;

    /// <summary>Area size: plane/disc [width,height]; box [x,y,z]; sphere [radius].</summary>
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Size;

    /// <summary>plane/disc: visible side; default +Z.</summary>
    [JsonProperty("normal", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Normal;

    /// <summary>plane/disc: up direction; default +Y.</summary>
    [JsonProperty("tangent", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Tangent;

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Color;

    [JsonProperty("intensity", NullValueHandling = NullValueHandling.Ignore)]
    public float? Intensity;

    [JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)]
    public float? Range;

    [JsonProperty("medium", NullValueHandling = NullValueHandling.Ignore)]
    public float? Medium;

    [JsonProperty("shadows", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Shadows;

    /// <summary>Mask shape (res:name).</summary>
    [JsonProperty("mask", NullValueHandling = NullValueHandling.Ignore)]
    public string Mask;

    /// <summary>
    /// Motion link that makes the light follow an object's motion; pos becomes the
    /// resting offset.
    /// </summary>
    [JsonProperty("bind", NullValueHandling = NullValueHandling.Ignore)]
    public string Bind;

    /// <summary>Parks this entry in the file without deleting it.</summary>
    [JsonProperty("disabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Disabled;

    /// <summary>Human source or method note.</summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    public string Source;

    /// <summary>Machine confidence [0..1] when generated.</summary>
    [JsonProperty("confidence", NullValueHandling = NullValueHandling.Ignore)]
    public float? Confidence;

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    public string Note;

    /// <summary>
    /// Not read from or written to JSON.
    /// </summary>
    [JsonIgnore] public string Origin;

    /// <summary>
    /// Fewer than three values gives the origin. Extra values are ignored.
    /// </summary>
    [JsonIgnore] public Vector3 Position =>
        Pos is { Length: >= 3 } ? new Vector3(Pos[0], Pos[1], Pos[2]) : Vector3.zero;

    /// <summary>
    /// The arrays are copied too, so editing the copy never changes the original.
    /// </summary>
    public LightAddEntry Clone()
    {
        var c = (LightAddEntry)MemberwiseClone();
        c.Pos = (float[])Pos?.Clone(); c.Size = (float[])Size?.Clone(); c.Color = (float[])Color?.Clone();
        c.Normal = (float[])Normal?.Clone(); c.Tangent = (float[])Tangent?.Clone();
        return c;
    }
}

/// <summary>
/// Per-level exposure settings, stored in the per-level rules file. All optional:
/// a level with nothing authored uses the defaults.
/// </summary>
public sealed class LevelExposure {
    [JsonProperty("rtBrightness", NullValueHandling = NullValueHandling.Ignore)]
    public float? RtBrightness;

    /// <summary>How far the game's own exposure is followed.</summary>
    [JsonProperty("followGame", NullValueHandling = NullValueHandling.Ignore)]
    public float? FollowGame;

    [JsonProperty("followGameUp", NullValueHandling = NullValueHandling.Ignore)]
    public float? FollowGameUp;

    /// <summary>Atmosphere cone gain.</summary>
    [JsonProperty("coneGain", NullValueHandling = NullValueHandling.Ignore)]
    public float? ConeGain;

    /// <summary>Occlusion threshold for the atmosphere cone.</summary>
    [JsonProperty("coneCover", NullValueHandling = NullValueHandling.Ignore)]
    public float? ConeCover;

    /// <summary>Per-level water waves lift.</summary>
    [JsonProperty("waterWaves", NullValueHandling = NullValueHandling.Ignore)]
    public float? WaterWaves;

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    public string Note;
}

public sealed class LightOverrideFile
{
    /// <remarks>Schema version; files without one read as 1.</remarks>
    [JsonProperty("version")] public int Version = 1;

    [JsonProperty("scene")] public string Scene;

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    public string Note;

    /// <summary>Level exposure, when authored.</summary>
    [JsonProperty("exposure", NullValueHandling = NullValueHandling.Ignore)]
    public LevelExposure Exposure;

    /// <summary>
    /// This level's class priors — looked up apart from the global ones.
    /// </summary>
    [JsonProperty("classes", NullValueHandling = NullValueHandling.Ignore)]
    public System.Collections.Generic.Dictionary<string, LightPolicy> Classes;

    /// <summary>This level's rules (first match wins, ahead of the shared rules).</summary>
    [JsonProperty("rules", NullValueHandling = NullValueHandling.Ignore)]
    public System.Collections.Generic.List<LightRule> Rules;

    /// <summary>This level's emitter rules (first match wins, ahead of the shared ones).</summary>
    [JsonProperty("emitters", NullValueHandling = NullValueHandling.Ignore)]
    public System.Collections.Generic.List<LightEmitterRule> Emitters;

    /// <summary>
    /// A file without "lights" or "added" keeps these empty lists rather than null.
    /// </summary>
    [JsonProperty("lights")] public System.Collections.Generic.List<LightOverrideEntry> Lights = new();

    /// <summary>
    /// Light additions: lights the level does not have on its own.
    /// </summary>
    [JsonProperty("added")] public System.Collections.Generic.List<LightAddEntry> Added = new();
}

/// <summary>
/// One light's effective deltas on top of its snapshot. Unset fields keep the
/// snapshot value.
/// </summary>
public sealed class LightOverrideEntry
{
    [JsonProperty("path")] public string Path;

    // Object name, an editor aid; the key is built from path and position.
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)]
    public string Name;

    [JsonProperty("pos")] public float[] Pos;

    // Observed light type.
    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)]
    public string Type;

    [JsonProperty("intensity", NullValueHandling = NullValueHandling.Ignore)]
    public float? Intensity;

    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Color;

    /// <summary>Range override (world units).</summary>
    [JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)]
    public float? Range;

    [JsonProperty("shadows", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Shadows;

    /// <summary>true: dead light — never registered as emitter.</summary>
    [JsonProperty("disabled", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Disabled;

    [JsonProperty("reach", NullValueHandling = NullValueHandling.Ignore)]
    public float? Reach;

    [JsonProperty("surfaces", NullValueHandling = NullValueHandling.Ignore)]
    public bool? Surfaces;

    [JsonProperty("medium", NullValueHandling = NullValueHandling.Ignore)]
    public float? Medium;

    /// <summary>Emitter shape.</summary>
    [JsonProperty("shape", NullValueHandling = NullValueHandling.Ignore)]
    public string Shape;

    /// <summary>Shape emitters: plane [width,height] | disc [radius,_] | sphere [radius,_,_] | box [x,y,z].</summary>
    [JsonProperty("size", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Size;

    /// <summary>Shape emitters: plane/disc normal direction, default +Z.</summary>
    [JsonProperty("normal", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Normal;

    /// <summary>Spot: cone angle override, outer edge degrees.</summary>
    [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)]
    public float? Angle;

    /// <summary>Shape emitters: up direction; default +Y.</summary>
    [JsonProperty("tangent", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Tangent;

    /// <summary>World-space movement of the light center from its placement.</summary>
    [JsonProperty("offset", NullValueHandling = NullValueHandling.Ignore)]
    public float[] Offset;

    /// <summary>What this light is, by its own job — overrides the census inference.</summary>
    [JsonProperty("class", NullValueHandling = NullValueHandling.Ignore)]
    public string Class;

    /// <summary>Human source or method note.</summary>
    [JsonProperty("source", NullValueHandling = NullValueHandling.Ignore)]
    public string Source;

    /// <summary>Machine confidence [0..1] when generated.</summary>
    [JsonProperty("confidence", NullValueHandling = NullValueHandling.Ignore)]
    public float? Confidence;

    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)]
    public string Note;

    [JsonIgnore] public Vector3 Position =>
        Pos is { Length: >= 3 } ? new Vector3(Pos[0], Pos[1], Pos[2]) : Vector3.zero;

    /// <summary>
    /// The key is built from Position, so an entry whose pos has fewer than three values keys as if
    /// placed at the origin.
    /// </summary>
    [JsonIgnore] public string Key => LightOverrides.KeyOf(Path, Position);

    /// <summary>True when the entry changes nothing — safe to drop on write-out.</summary>
    [JsonIgnore]
    public bool IsIdentity =>
        Intensity.GetValueOrDefault(1f) == 1f &&
        (Color == null || System.Linq.Enumerable.All(Color, v => v == 1f)) &&
        Range.GetValueOrDefault(1f) == 1f &&
        !Shadows.HasValue && Disabled != true && !Reach.HasValue && !Surfaces.HasValue && !Medium.HasValue &&
        string.IsNullOrEmpty(Class) && Normal == null && !Angle.HasValue &&
        (Shape is null or "" or "point") &&
        !HasOffset;

    /// <summary>
    /// Needs at least three values with one of them nonzero. A shorter array is treated as no
    /// offset.
    /// </summary>
    [JsonIgnore] public bool HasOffset => Offset is { Length: >= 3 } && (Offset[0] != 0 || Offset[1] != 0 || Offset[2] != 0);

    /// <summary>True when the entry sets the emitter's geometry: an offset or a shape.</summary>
    [JsonIgnore] public bool OwnsGeometry => HasOffset || LightOverrides.ShapeCode(Shape) != 0;

    [JsonIgnore] public string Origin;

    /// <summary>The arrays are copied too, so editing the copy never changes the original.</summary>
    public LightOverrideEntry Clone()
    {
        var c = (LightOverrideEntry)MemberwiseClone();
        c.Pos = (float[])Pos?.Clone(); c.Color = (float[])Color?.Clone(); c.Size = (float[])Size?.Clone();
        c.Normal = (float[])Normal?.Clone(); c.Tangent = (float[])Tangent?.Clone(); c.Offset = (float[])Offset?.Clone();
        return c;
    }
}
