using System.Collections.Generic;
using System.Text.RegularExpressions;
using Newtonsoft.Json;

namespace UltraRT;

/// <summary>
/// One rule for the emitter tint. Regexes are case-insensitive.
/// </summary>
public sealed class LightEmitterRule
{
    [JsonProperty("name", NullValueHandling = NullValueHandling.Ignore)] public string Name;
    [JsonProperty("scene", NullValueHandling = NullValueHandling.Ignore)] public string Scene;
    [JsonProperty("material", NullValueHandling = NullValueHandling.Ignore)] public string Material;
    [JsonProperty("texture", NullValueHandling = NullValueHandling.Ignore)] public string Texture;

    /// <summary>Unity Transform hierarchy path; lets a rule single out one renderer.</summary>
    [JsonProperty("path", NullValueHandling = NullValueHandling.Ignore)] public string Path;

    /// <summary>Emissive intensity scale (1 = unchanged).</summary>
    [JsonProperty("scale")] public float Scale = 1f;

    [JsonProperty("glow", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Glow;

    /// <summary>0 keeps the default.</summary>
    [JsonProperty("threshold", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Threshold;

    [JsonProperty("chroma", DefaultValueHandling = DefaultValueHandling.Ignore)] public float Chroma;
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note;

    [JsonIgnore] private Regex _scene, _material, _texture, _path;
    [JsonIgnore] private bool _compiled;

    private void Compile()
    {
        if (_compiled) return;
        // Same rule as LightRule: an empty pattern means the condition is skipped, not that it
        // must match "".
        Regex Rx(string s) => string.IsNullOrEmpty(s)
            ? null
            : new Regex(s, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.Compiled);
        _scene = Rx(Scene);
        _material = Rx(Material);
        _texture = Rx(Texture);
        _path = Rx(Path);
        _compiled = true;
    }

    /// <summary>
    /// Scene gate. A rule without a scene pattern matches every scene.
    /// </summary>
    public bool SceneMatches(string scene)
    {
        Compile();
        return _scene == null || _scene.IsMatch(scene ?? "");
    }

    /// <summary>
    /// Material/texture only; the renderer path is not checked.
    /// </summary>
    public bool MatchesMaterial(string material, string texture)
    {
        Compile();
        // A null material or texture is matched as "", so a pattern that accepts an empty string
        // also accepts a renderer without one.
        if (_material != null && !_material.IsMatch(material ?? "")) return false;
        return _texture == null || _texture.IsMatch(texture ?? "");
    }

    /// <summary>
    /// <paramref name="path"/> is the renderer's Unity hierarchy path. Given as empty it still
    /// fails a path rule.
    /// </summary>
    public bool Matches(string material, string texture, string path)
    {
        Compile();
        // Unlike material and texture, a null or empty path is not turned into "": with a path
        // rule set, it always fails.
        if (_path != null && (string.IsNullOrEmpty(path) || !_path.IsMatch(path))) return false;
        if (_material != null && !_material.IsMatch(material ?? "")) return false;
        return _texture == null || _texture.IsMatch(texture ?? "");
    }
}

public sealed class LightRulesFile
{
    /// <summary>
    /// Stays 1 when the file has no version key.
    /// </summary>
    [JsonProperty("version")] public int Version = 1;
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note;

    /// <summary>The emitter tint rules.</summary>
    [JsonProperty("emitters", NullValueHandling = NullValueHandling.Ignore)] public List<LightEmitterRule> Emitters;

    /// <summary>
    /// Keys are the names that LightRule.Class refers to. Each list or map here is null, not empty,
    /// when its key is absent, so readers must check for null.
    /// </summary>
    [JsonProperty("classes", NullValueHandling = NullValueHandling.Ignore)] public Dictionary<string, LightPolicy> Classes;
    [JsonProperty("rules", NullValueHandling = NullValueHandling.Ignore)] public List<LightRule> Rules;
}
