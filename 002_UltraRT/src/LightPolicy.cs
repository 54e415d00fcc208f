/*
 * Holds optional per-light overrides read from JSON, where a null field means the light keeps that
 * property as it is. IsEmpty tells whether any override is set, and ToString builds a short
 * summary that reads the same in every culture.
 */
using System.Collections.Generic;
using System.Globalization;
using Newtonsoft.Json;

namespace UltraRT;

/// <summary>Per-light overrides; a field left out keeps the light as it is.</summary>
public sealed class LightPolicy
{
    [JsonProperty("intensity", NullValueHandling = NullValueHandling.Ignore)] public float? Intensity;
    /// <summary>
    /// Treated as RGB from its first three entries; ToString skips a shorter array, yet IsEmpty
    /// still counts any non-null one.
    /// </summary>
    [JsonProperty("color", NullValueHandling = NullValueHandling.Ignore)] public float[] Color;
    [JsonProperty("range", NullValueHandling = NullValueHandling.Ignore)] public float? Range;
    [JsonProperty("reach", NullValueHandling = NullValueHandling.Ignore)] public float? Reach;
    [JsonProperty("surfaces", NullValueHandling = NullValueHandling.Ignore)] public bool? Surfaces;
    [JsonProperty("medium", NullValueHandling = NullValueHandling.Ignore)] public float? Medium;
    [JsonProperty("shadows", NullValueHandling = NullValueHandling.Ignore)] public bool? Shadows;
    [JsonProperty("disabled", NullValueHandling = NullValueHandling.Ignore)] public bool? Disabled;
    [JsonProperty("note", NullValueHandling = NullValueHandling.Ignore)] public string Note;

    /// <summary>
    /// Note is not checked, so a policy carrying only a note counts as empty.
    /// </summary>
    [JsonIgnore]
    public bool IsEmpty => !Intensity.HasValue && Color == null && !Range.HasValue && !Reach.HasValue
        && !Surfaces.HasValue && !Medium.HasValue && !Shadows.HasValue && !Disabled.HasValue;

    public override string ToString()
    {
        var parts = new List<string>();
        // Only an explicit true prints here; Disabled false or Surfaces true add no text, so the
        // summary can read "unchanged" while IsEmpty is false.
        if (Disabled == true) parts.Add("off");
        // "0.##" drops trailing zeros: 1.5 prints x1.5, 2 prints x2, 0.333 prints x0.33.
        if (Intensity.HasValue) parts.Add("x" + Intensity.Value.ToString("0.##", CultureInfo.InvariantCulture));
        if (Color != null && Color.Length >= 3)
            parts.Add(string.Format(CultureInfo.InvariantCulture, "rgb {0:0.##} {1:0.##} {2:0.##}", Color[0], Color[1], Color[2]));
        if (Range.HasValue) parts.Add("range x" + Range.Value.ToString("0.##", CultureInfo.InvariantCulture));
        if (Reach.HasValue) parts.Add("reach " + Reach.Value.ToString("0.##", CultureInfo.InvariantCulture));
        if (Surfaces == false) parts.Add("air only");
        if (Medium.HasValue) parts.Add("air x" + Medium.Value.ToString("0.##", CultureInfo.InvariantCulture));
        if (Shadows.HasValue) parts.Add(Shadows.Value ? "shadows" : "no shadows");
        return parts.Count > 0 ? string.Join(", ", parts) : "unchanged";
    }
}
