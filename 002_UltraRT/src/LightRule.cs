using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace UltraRT;

/// <summary>What a live Unity Light looks like to the rule engine.</summary>
public struct LightFacts
{
    public string Path;
    public string Type;
    public float Range;
    public float Intensity;
    public float Saturation;

    /// <summary>Structural-fixture component found above this light.</summary>
    public bool Fixture;

    /// <summary>Far from the ground, not a table or shelf lamp.</summary>
    public bool Lifted;

    /// <summary>Has any renderer above it in the hierarchy (a bulb glass, a dish, a panel).</summary>
    public bool Enclosed;

    /// <summary>A sphere renderer sits right on it (a floating orb body).</summary>
    public bool Orb;

    /// <summary>A MonoBehaviour other than the ignored set is attached above the light.</summary>
    public bool Scripted;
    public bool Animated;

    public bool Has(string signal)
    {
        // Signal names are case-insensitive. An unknown name reads as false, so "!name" with it
        // always passes and the bare name always fails.
        switch (signal.ToLowerInvariant())
        {
            case "fixture": return Fixture;
            case "lifted": return Lifted;
            case "enclosed": return Enclosed;
            case "orb": return Orb;
            case "scripted": return Scripted;
            case "animated": return Animated;
            default: return false;
        }
    }

    public static float SaturationOf(UnityEngine.Color c)
    {
        float max = UnityEngine.Mathf.Max(c.r, UnityEngine.Mathf.Max(c.g, c.b));
        float min = UnityEngine.Mathf.Min(c.r, UnityEngine.Mathf.Min(c.g, c.b));
        // Spread over the brightest channel: (1, 0.5, 0.5) gives 0.5, and grey gives 0. Near-black
        // returns 0 instead of dividing by almost zero.
        return max > 1e-5f ? (max - min) / max : 0f;
    }
}

/// <summary>
/// One rule. <c>set</c> overrides only the fields that are present, <c>class</c> applies a named
/// policy first and then these overrides. Conditions are AND across fields; a field left out
/// matches everything. Signals under <c>signals</c> are true/false per light, <c>"!name"</c>
/// requires false.
/// </summary>
public sealed class LightRule
{
    [JsonProperty("name")] public string Name;
    [JsonProperty("scene", NullValueHandling = NullValueHandling.Ignore)] public string Scene;
    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public string Path;
    [JsonProperty("notPath", NullValueHandling = NullValueHandling.Ignore)] public string NotPath;
    [JsonProperty("type", NullValueHandling = NullValueHandling.Ignore)] public string Type;
    [JsonProperty("rangeMin", NullValueHandling = NullValueHandling.Ignore)] public float? RangeMin;
    [JsonProperty("rangeMax", NullValueHandling = NullValueHandling.Ignore)] public float? RangeMax;
    [JsonProperty("intensityMin", NullValueHandling = NullValueHandling.Ignore)] public float? IntensityMin;
    [JsonProperty("intensityMax", NullValueHandling = NullValueHandling.Ignore)] public float? IntensityMax;
    [JsonProperty("saturationMin", NullValueHandling = NullValueHandling.Ignore)] public float? SaturationMin;
    [JsonProperty("saturationMax", NullValueHandling = NullValueHandling.Ignore)] public float? SaturationMax;
    [JsonProperty("signals", NullValueHandling = NullValueHandling.Ignore)] public string[] Signals;
    [JsonProperty("class")] public string Class;
    [JsonProperty("set", NullValueHandling = NullValueHandling.Ignore)] public LightPolicy Set;

    /// <summary>Fixture identity to preserve when a policy disables the source light.</summary>
    [JsonProperty("handover", NullValueHandling = NullValueHandling.Ignore)] public LightHandover Handover;
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note;

    [JsonIgnore] private Regex _scene, _path, _notPath;
    [JsonIgnore] private bool _compiled;

    /// <summary>
    /// An empty pattern is treated like an absent one: no regex, so the condition is skipped.
    /// </summary>
    private static Regex Rx(string s)
        => string.IsNullOrEmpty(s) ? null : new Regex(s, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Scene gate. A rule without a scene pattern matches every scene.
    /// </summary>
    public bool SceneMatches(string scene)
    {
        Compile();
        return _scene == null || _scene.IsMatch(scene ?? "");
    }

    /// <summary>
    /// Patterns are compiled once, on the first use that succeeds; changes to Scene, Path or
    /// NotPath after that are not seen.
    /// </summary>
    private void Compile()
    {
        if (_compiled) return;
        _scene = Rx(Scene);
        _path = Rx(Path);
        _notPath = Rx(NotPath);
        _compiled = true;
    }

    public bool Matches(in LightFacts f)
    {
        Compile();
        // Type is compared case-insensitively. All range bounds are inclusive, and the cheap
        // checks run before any regex.
        if (Type != null && !string.Equals(Type, f.Type, StringComparison.OrdinalIgnoreCase)) return false;
        if (RangeMin.HasValue && f.Range < RangeMin.Value) return false;
        if (RangeMax.HasValue && f.Range > RangeMax.Value) return false;
        if (IntensityMin.HasValue && f.Intensity < IntensityMin.Value) return false;
        if (IntensityMax.HasValue && f.Intensity > IntensityMax.Value) return false;
        if (SaturationMin.HasValue && f.Saturation < SaturationMin.Value) return false;
        if (SaturationMax.HasValue && f.Saturation > SaturationMax.Value) return false;
        if (Signals != null)
        {
            foreach (string s in Signals)
            {
                // Empty entries are skipped, and so is a lone "!" beyond its check.
                if (string.IsNullOrEmpty(s)) continue;
                bool wantFalse = s[0] == '!';
                // The rule fails when the signal equals wantFalse: "!orb" fails on an orb, "orb"
                // fails on a non-orb.
                if (f.Has(wantFalse ? s.Substring(1) : s) == wantFalse) return false;
            }
        }
        // f.Path must be non-null whenever path or notPath is set, because Regex.IsMatch rejects
        // null.
        if (_path != null && !_path.IsMatch(f.Path)) return false;
        // notPath excludes a light even when path matched it.
        if (_notPath != null && _notPath.IsMatch(f.Path)) return false;
        return true;
    }
}

/// <summary>
/// Preserve a fixture's identity without preserving its light: names the part (by material)
/// that takes over the glow when a rule disables the light.
/// </summary>
public sealed class LightHandover
{
    [JsonProperty("part")] public string Part;
    [JsonProperty("glow", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Glow;
    [JsonProperty("threshold", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Threshold;
    [JsonProperty("keep", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Keep;
    [JsonProperty("keepMedium", NullValueHandling = NullValueHandling.Ignore)] public float? KeepMedium;
    [JsonProperty("gain", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Gain = 1f;
    [JsonIgnore] private Regex _part;
    [JsonIgnore] private bool _compiled;
    public bool PartMatches(string material)
    {
        if (!_compiled)
        {
            _compiled = true;
            _part = string.IsNullOrEmpty(Part)
                ? null
                : new Regex(Part, RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }
        // Unlike rule patterns, a missing or empty part matches no material at all.
        return _part != null && _part.IsMatch(material ?? "");
    }

    /// <summary>A compact stable value for the per-light attachment verdict.</summary>
    public string Key => string.Format(CultureInfo.InvariantCulture,
        "{0}|g{1}t{2}x{3}k{4}", Part, Glow, Threshold, Gain, Keep);
}
