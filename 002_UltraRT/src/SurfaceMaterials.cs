/*
 * Works out reflection parameters for each material, in two layers. MaterialClassifier reads rule
 * files from the given folders when it is built and compiles their globs. Classify first derives
 * base values from the shader name, its keywords and the material name, then applies each matching
 * rule in load order, so later rules win. It caches the result per Material and records a dump
 * line. LitOf and TransmitOf scan the same rules for other fields, each with its own cache.
 * MaterialParams.Apply and GameReflection.Apply write results onto a proxy material, while Count,
 * Summary and Dump report what was seen.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using Newtonsoft.Json;
using UnityEngine;

namespace UltraRT
{
    // One object's resolved params. .Source is the rule name behind the
    // numbers so the dump says where every parameter came from.
    struct MaterialParams : IEquatable<MaterialParams>
    {
        public SurfaceClass Class;
        public ReflMode Mode;
        public float Roughness, Metalness, F0, Weight, ReflStrength;
        /// <summary>
        /// Source and the two detail weights below take no part in Equals or GetHashCode.
        /// </summary>
        public string Source;
        /// <summary>
        /// Stays null until a matching rule sets a detail weight; Apply does not write either
        /// detail field.
        /// </summary>
        public float? DetailNormal;
        public float? DetailRoughness;

        public bool HasReflection { get { return Mode != ReflMode.None; } }

        /// <summary>
        /// Clamps to 0..1 and scales to 0..255, so 0.45 becomes 115; 1.2 and 1.0 both become 255
        /// and compare equal.
        /// </summary>
        static int Q(float x) { return Mathf.RoundToInt(Mathf.Clamp01(x) * 255f); }

        // 8-bit granularity: a stray float everywhere would fork every hash shape.
        public bool Equals(MaterialParams o)
        {
            // Because only quantized values are compared, two params that differ only in Source or
            // detail weights are equal. Base relies on this to drop a secondary type that matches
            // the primary.
            return Class == o.Class && Mode == o.Mode && Q(Roughness) == Q(o.Roughness)
                && Q(Metalness) == Q(o.Metalness) && Q(F0) == Q(o.F0) && Q(Weight) == Q(o.Weight)
                && Q(ReflStrength) == Q(o.ReflStrength);
        }

        public override bool Equals(object obj) { return obj is MaterialParams && Equals((MaterialParams)obj); }

        public override int GetHashCode()
        {
            // Mixes class and mode, then XORs the quantized floats into separate byte positions.
            // It uses only fields that Equals compares, so equal params always hash alike;
            // collisions between unequal params are allowed.
            return (((((int)Class * 31) + (int)Mode) * 16777619) ^ Q(Roughness)
                ^ (Q(Metalness) << 8) ^ (Q(F0) << 16) ^ (Q(Weight) << 24) ^ (Q(ReflStrength) * 7919));
        }

        public override string ToString()
        {
            // Blend and Additive share the default branch, which shows strength and roughness
            // instead of the specular terms.
            switch (Mode)
            {
                case ReflMode.Specular:
                    return string.Format("{0} specular r={1:0.##} m={2:0.##} f0={3:0.###} w={4:0.##}",
                        Class, Roughness, Metalness, F0, Weight);
                case ReflMode.None:
                    return string.Format("{0} none", Class);
                default:
                    return string.Format("{0} {1} rs={2:0.###} r={3:0.##}",
                        Class, Mode.ToString().ToLowerInvariant(), ReflStrength, Roughness);
            }
        }

        // A surface that reflects nothing (the masked cube, unlit walls).
        public static MaterialParams None(SurfaceClass c, string source)
        {
            // Metalness, Weight and ReflStrength stay at 0.
            return new MaterialParams { Class = c, Mode = ReflMode.None, Roughness = 1f, F0 = 0.02f, Source = source };
        }

        public static MaterialParams Spec(SurfaceClass c, float roughness, float metalness, float f0,
            float weight, string source)
        {
            return new MaterialParams
            {
                Class = c, Mode = ReflMode.Specular, Roughness = roughness, Metalness = metalness,
                F0 = f0, Weight = weight, Source = source,
            };
        }

        /// <summary>
        /// Mode and class go to the shader as floats. The secondary set has no reflection strength.
        /// When there is no secondary, only _Secondary is cleared, and earlier *2 values stay on
        /// the material.
        /// </summary>
        public static void Apply(Material m, MaterialParams p, MaterialParams? secondary)
        {
            m.SetFloat("_Roughness", p.Roughness);
            m.SetFloat("_Metalness", p.Metalness);
            m.SetFloat("_F0", p.F0);
            m.SetFloat("_SpecWeight", p.Weight);
            m.SetFloat("_ReflMode", (float)p.Mode);
            m.SetFloat("_ReflStrength", p.ReflStrength);
            m.SetFloat("_MatClass", (float)p.Class);

            if (secondary.HasValue)
            {
                var s = secondary.Value;
                m.SetFloat("_Secondary", 1f);
                m.SetFloat("_Roughness2", s.Roughness);
                m.SetFloat("_Metalness2", s.Metalness);
                m.SetFloat("_F02", s.F0);
                m.SetFloat("_SpecWeight2", s.Weight);
                m.SetFloat("_ReflMode2", (float)s.Mode);
                m.SetFloat("_MatClass2", (float)s.Class);
            }
            else
            {
                m.SetFloat("_Secondary", 0f);
            }
        }
    }

    // The game's own cubemap reflection (ULTRAKILL/Master, REFLECTION keyword).
    static class GameReflection
    {
        /// <summary>
        /// Anchored only at the start and case-insensitive, so "swordcubemap_big" also matches.
        /// </summary>
        static readonly Regex PatternCube = new Regex(@"^(Diamond|Sword)Cubemap", RegexOptions.IgnoreCase);

        public static bool IsPatternCube(Texture cube)
        {
            return cube != null && PatternCube.IsMatch(cube.name);
        }

        // Copies the material's game cubemap reflection onto the proxy, each
        // property probed. Returns false when there is no cube reflection.
        public static bool Apply(Material proxy, Material src)
        {
            // Resets first, so every false return leaves the proxy with a zero _GameRefl and cube
            // lighting off. _GameCube and _GameReflMask are not cleared.
            proxy.SetVector("_GameRefl", Vector4.zero);
            proxy.SetFloat("_GameCubeLit", 0f);

            if (src == null || src.shader == null || src.shader.name != "ULTRAKILL/Master"
                || !src.IsKeywordEnabled("REFLECTION")) return false;

            Cubemap cube = null;
            // The "as" cast yields null for a non-cube texture, so a 2D texture here counts as no
            // reflection.
            if (src.HasProperty("_CubeTex")) cube = src.GetTexture("_CubeTex") as Cubemap;
            if (cube == null) return false;

            // A missing strength property counts as full strength, 1.
            float strength = src.HasProperty("_ReflectionStrength") ? src.GetFloat("_ReflectionStrength") : 1f;
            // Zero strength = the surface opted out.
            if (strength <= 0f) return false;

            // Any nonzero _CubeMode counts as additive here.
            bool additive = src.HasProperty("_CubeMode") && src.GetFloat("_CubeMode") != 0f;
            // Both contributions default to 0 when the property is absent.
            float lighting = src.HasProperty("_LightingContribution") ? src.GetFloat("_LightingContribution") : 0f;
            float color = src.HasProperty("_ColorContribution") ? src.GetFloat("_ColorContribution") : 0f;

            proxy.SetTexture("_GameCube", cube);

            if (src.HasProperty("_ReflectionMask"))
            {
                var mask = src.GetTexture("_ReflectionMask");
                // Only a 2D mask is copied; any other dimension leaves the proxy's previous mask
                // in place.
                if (mask != null && mask.dimension == UnityEngine.Rendering.TextureDimension.Tex2D)
                    proxy.SetTexture("_GameReflMask", mask);
            }

            // Packs mode (2 additive, 1 blend), the unclamped strength, and lighting and color
            // clamped to 0..1. For example, strength 1.5 with lighting 2 gives (1, 1.5, 1, …).
            proxy.SetVector("_GameRefl", new Vector4(additive ? 2f : 1f, strength,
                Mathf.Clamp01(lighting), Mathf.Clamp01(color)));
            proxy.SetFloat("_GameCubeLit", IsPatternCube(cube) ? 1f : 0f);
            return true;
        }
    }

    // Classifies every reflective material in a level and assigns it
    // MaterialParams. Rules from ultrart-materials.json files are applied on
    // top of defaults derived from the shader, its keywords and surface type.
    sealed class MaterialClassifier
    {
        /// <summary>
        /// Matches a top-level JSON object whose "rules" array holds Rule entries.
        /// </summary>
        internal sealed class OverrideFile
        {
            [JsonProperty("rules")]
            public List<Rule> Rules;
        }

        // null = field not set. material/texture/shader: globs (* ?,
        // case-insensitive, matched against the de-Instance-ed material name /
        // _MainTex name / shader name); every one present must match.
        // Later rules override earlier ones.
        internal sealed class Rule
        {
            [JsonProperty("material")]   public string Material;
            [JsonProperty("texture")]    public string Texture;
            [JsonProperty("shader")]     public string Shader;
            [JsonProperty("class")]      public string Class;
            [JsonProperty("roughness")]  public float? Roughness;
            [JsonProperty("metalness")]  public float? Metalness;
            [JsonProperty("f0")]         public float? F0;
            [JsonProperty("specWeight")] public float? SpecWeight;
            [JsonProperty("reflMode")]   public string ReflMode;
            [JsonProperty("reflStrength")] public float? ReflStrength;
            [JsonProperty("detail")]     public float? Detail;
            [JsonProperty("detailRoughness")] public float? DetailRoughness;
            [JsonProperty("lit")]        public float? Lit;
            [JsonProperty("transmit")]   public float? Transmit;
            [JsonProperty("note")]       public string Note;

            /// <summary>
            /// Compiled at load by Glob; a null or empty pattern leaves the regex null, and the
            /// match loops treat null as matching anything.
            /// </summary>
            [JsonIgnore] public Regex MaterialRx, TextureRx, ShaderRx;
            /// <summary>
            /// Built as last folder name, file name and index, for example
            /// "plugins/ultrart-materials.json#3". The index counts only kept rules.
            /// </summary>
            [JsonIgnore] public string Origin;
        }

        public const string FileName = "ultrart-materials.json";

        /// <summary>
        /// Spec weight for marble, glass and wet.
        /// </summary>
        public const float DielectricWeight = 0.6f;

        public static MaterialClassifier Current;

        readonly ManualLogSource _log;
        readonly List<Rule> _rules = new List<Rule>();
        /// <summary>
        /// Keyed by Material reference and holding the primary params and the optional secondary.
        /// Nothing in this class removes entries, so results last as long as the instance does.
        /// </summary>
        readonly Dictionary<Material, Tuple<MaterialParams, MaterialParams?>> _cache
            = new Dictionary<Material, Tuple<MaterialParams, MaterialParams?>>();
        /// <summary>
        /// Null results are stored too, so materials that no rule matched are not scanned again.
        /// </summary>
        readonly Dictionary<Material, float?> _litCache = new Dictionary<Material, float?>();
        readonly Dictionary<Material, float> _transmitCache = new Dictionary<Material, float>();
        /// <summary>
        /// One tab-separated line per material on its first Classify; cache hits add nothing.
        /// </summary>
        readonly List<string> _dump = new List<string>();

        public string RuleSources { get; private set; } = "none";
        public int TransmitHits { get; private set; }
        /// <summary>
        /// Count clamps class indices into these 23 slots. Mode slots 0..3 are labelled none,
        /// specular, blend and additive by Summary.
        /// </summary>
        readonly int[] _classCounts = new int[23];
        readonly int[] _modeCounts = new int[4];

        /// <summary>
        /// Folders are scanned in the given order after empty and duplicate entries are dropped,
        /// and all rules land in one list. Rules from later folders therefore override earlier
        /// ones. A missing file is skipped silently; a file that fails to read or parse is logged
        /// and skipped.
        /// </summary>
        public MaterialClassifier(ManualLogSource log, IEnumerable<string> folders)
        {
            _log = log;
            var found = new List<string>();

            foreach (string folder in folders.Where(d => !string.IsNullOrEmpty(d)).Distinct())
            {
                string path = Path.Combine(folder, FileName);
                if (!File.Exists(path)) continue;
                try
                {
                    var f = JsonConvert.DeserializeObject<OverrideFile>(File.ReadAllText(path));
                    int count = 0;
                    foreach (var rule in f?.Rules ?? new List<Rule>())
                    {
                        // A rule with no selector is dropped and not counted, so Origin indexes
                        // skip it.
                        if (rule == null || (rule.Material == null && rule.Texture == null && rule.Shader == null)) continue;
                        rule.MaterialRx = Glob(rule.Material);
                        rule.TextureRx = Glob(rule.Texture);
                        rule.ShaderRx = Glob(rule.Shader);
                        rule.Origin = string.Format("{0}/{1}#{2}", Path.GetFileName(folder), FileName, count);
                        SurfaceClass cls;
                        // Unknown class or reflMode names are only warned about. The rule is still
                        // kept, and its other fields still apply.
                        if (rule.Class != null && !Enum.TryParse(rule.Class, true, out cls))
                            _log.LogWarning(path + ": unknown class '" + rule.Class + "'");
                        ReflMode reflMode;
                        if (rule.ReflMode != null && !Enum.TryParse(rule.ReflMode, true, out reflMode))
                            _log.LogWarning(path + ": unknown reflMode '" + rule.ReflMode + "'");
                        _rules.Add(rule);
                        count++;
                    }
                    found.Add($"{path} ({count} rules)");
                }
                catch (Exception e) { _log.LogWarning("Material overrides " + path + " not loaded: " + e.Message); }
            }

            // Stays "none" when no file was found or loaded.
            if (found.Count > 0) RuleSources = string.Join(", ", found);
        }

        // "LightDoor_01 (Instance)" -> "LightDoor_01"
        public static string CleanName(Material m)
        {
            // A null material yields "". The loop strips repeated suffixes, so "Wall (Instance)
            // (Instance)" becomes "Wall"; 11 is the length of " (Instance)".
            string n = m != null ? m.name : "";
            while (n.EndsWith(" (Instance)", StringComparison.Ordinal)) n = n.Substring(0, n.Length - 11);
            return n;
        }

        // Default parameters per surface class.
        public static MaterialParams ClassDefaults(SurfaceClass c, string source)
        {
            // Mirror is the only class that gets Blend mode, with metalness and weight left at 0.
            // Classes without a case, such as Generic and Other, reflect nothing.
            switch (c)
            {
                case SurfaceClass.Wood: case SurfaceClass.WoodThin:
                    return MaterialParams.Spec(c, 0.75f, 0f, 0.03f, 0.3f, source);
                case SurfaceClass.Flesh:
                    return MaterialParams.Spec(c, 0.45f, 0f, 0.03f, 0.36f, source);
                case SurfaceClass.Marble:
                    return MaterialParams.Spec(c, 0.25f, 0f, 0.04f, DielectricWeight, source);
                case SurfaceClass.Glass:
                    return MaterialParams.Spec(c, 0.05f, 0f, 0.04f, DielectricWeight, source);
                case SurfaceClass.Wet:
                    return MaterialParams.Spec(c, 0.1f, 0f, 0.03f, DielectricWeight, source);
                case SurfaceClass.MetalHigh:
                    return MaterialParams.Spec(c, 0.2f, 1f, 0.04f, 1f, source);
                case SurfaceClass.MetalLow:
                    return MaterialParams.Spec(c, 0.35f, 0.8f, 0.04f, 1f, source);
                case SurfaceClass.MetalThin:
                    return MaterialParams.Spec(c, 0.3f, 0.7f, 0.04f, 1f, source);
                case SurfaceClass.MetalStumpy: case SurfaceClass.MetalGrill:
                    return MaterialParams.Spec(c, 0.4f, 0.6f, 0.04f, 1f, source);
                case SurfaceClass.Mirror:
                    return new MaterialParams { Class = c, Mode = ReflMode.Blend, Roughness = 0f, F0 = 0.04f,
                        ReflStrength = 0.6f, Source = source };
                default:
                    return MaterialParams.None(c, source);
            }
        }

        static bool IsMirrorName(string n)
        {
            // Exact whole-name matches, ignoring case; Base also uses a looser substring test for
            // "Mirror".
            return n.Equals("Mirror", StringComparison.OrdinalIgnoreCase)
                || n.Equals("MirrorTexture", StringComparison.OrdinalIgnoreCase)
                || n.Equals("GlassReflective", StringComparison.OrdinalIgnoreCase);
        }

        static bool IsWaterName(string n) { return WaterName.IsMatch(n); }
        /// <summary>
        /// Case-sensitive: "Water" at the start or after a space or underscore, not followed by a
        /// capital. "Water_01" and "Lake Water" match, while "WaterFall" and "UnderWater" do not;
        /// any name containing "WaterUps" matches.
        /// </summary>
        static readonly Regex WaterName = new Regex(@"(^|[\s_])Water(?![A-Z])|WaterUps",
            RegexOptions.CultureInvariant);

        static SurfaceClass TypeOf(Material m, string prop)
        {
            // A missing property gives Generic. The float is rounded, so 3.6 becomes 4, and
            // anything outside 0..20 also gives Generic.
            if (!m.HasProperty(prop)) return SurfaceClass.Generic;
            int v = Mathf.RoundToInt(m.GetFloat(prop));
            return v >= 0 && v <= 20 ? (SurfaceClass)v : SurfaceClass.Generic;
        }

        /// <summary>
        /// Checks run in a fixed order and the first that applies wins: sky walls, the game's own
        /// reflection, mirror name, water name, Master surface types, Standard gloss, and finally
        /// none.
        /// </summary>
        MaterialParams Base(Material m, out MaterialParams? secondary)
        {
            secondary = null;
            string shader = m.shader != null ? m.shader.name : "";
            string n = CleanName(m);
            bool master = shader == "ULTRAKILL/Master";
            bool mirror = IsMirrorName(n), water = IsWaterName(n);

            // LIMBO_WALLS surfaces never reflect.
            if (master && m.IsKeywordEnabled("LIMBO_WALLS"))
                return MaterialParams.None(SurfaceClass.Other, "sky wall");

            // The game's own cubemap reflection, detected by the REFLECTION keyword.
            if (master && m.IsKeywordEnabled("REFLECTION") && m.HasProperty("_ReflectionStrength"))
            {
                float ext = m.GetFloat("_ReflectionStrength");
                // Pattern cubes reflect nothing here but keep the material's surface type as
                // class.
                if (ext > 0f && m.HasProperty("_CubeTex") && GameReflection.IsPatternCube(m.GetTexture("_CubeTex")))
                    return MaterialParams.None(TypeOf(m, "_SurfaceType"), "pattern cube");
                if (ext > 0f)
                {
                    // Only a _CubeMode that rounds to 1 selects Additive; anything else is Blend.
                    // When ext is 0 or less, the code falls through to the name checks.
                    bool world = m.HasProperty("_CubeMode") && Mathf.RoundToInt(m.GetFloat("_CubeMode")) == 1;
                    // Stronger reflections get sharper: ext 0.3 or more gives roughness 0.02, 0.1
                    // to 0.3 gives 0.08 (so 0.2 gives 0.08), and below 0.1 gives 0.15. Mirror and
                    // water names give 0.
                    float v = mirror || water ? 0f : ext >= 0.3f ? 0.02f : ext >= 0.1f ? 0.08f : 0.15f;
                    var cls = n.IndexOf("Mirror", StringComparison.OrdinalIgnoreCase) >= 0
                        ? SurfaceClass.Mirror : TypeOf(m, "_SurfaceType");
                    return new MaterialParams { Class = cls,
                        Mode = world ? ReflMode.Additive : ReflMode.Blend,
                        Roughness = v, F0 = 0.04f, ReflStrength = Mathf.Clamp01(ext), Source = "REFLECTION" };
                }
            }

            // Reached only when no active game reflection returned earlier.
            if (mirror) return ClassDefaults(SurfaceClass.Mirror, "mirror name");
            // Applies only on the Master shader; water on other shaders falls through to the later
            // checks.
            if (water && master) return MaterialParams.Spec(TypeOf(m, "_SurfaceType"), 0f, 0f, 0.02f, DielectricWeight, "water name");

            // Master: vertex-lit materials take their surface type's defaults,
            // plus a secondary type when vertex blending.
            if (master)
            {
                // An unlit material still carries its surface type as class, so Count tallies it
                // under that type.
                if (!m.IsKeywordEnabled("VERTEX_LIGHTING")) return MaterialParams.None(TypeOf(m, "_SurfaceType"), "unlit");
                MaterialParams primary = ClassDefaults(TypeOf(m, "_SurfaceType"), "SurfaceType");
                if (m.IsKeywordEnabled("VERTEX_BLENDING") && m.HasProperty("_SecondarySurfaceType"))
                {
                    var sec = ClassDefaults(TypeOf(m, "_SecondarySurfaceType"), "SecondarySurfaceType");
                    // Kept only when it differs from the primary under quantized Equals.
                    if (!sec.Equals(primary)) secondary = sec;
                }
                return primary;
            }

            // Standard materials reflect only when metallic is above 0.5 or gloss above 0.7.
            // Metallic 0.2 with gloss 0.8 gives roughness about 0.2 and metalness 0.2.
            if (shader == "Standard" && m.HasProperty("_Metallic") && m.HasProperty("_Glossiness"))
            {
                float metallic = m.GetFloat("_Metallic"), gloss = m.GetFloat("_Glossiness");
                if (metallic > 0.5f || gloss > 0.7f)
                    return MaterialParams.Spec(SurfaceClass.Other, Mathf.Clamp01(1f - gloss), Mathf.Clamp01(metallic),
                        0.04f, 1f, "Standard");
            }
            return MaterialParams.None(SurfaceClass.Other, "other shader");
        }

        /// <summary>
        /// Classify does not call this, so callers decide which results get counted.
        /// </summary>
        public void Count(MaterialParams p)
        {
            _classCounts[Mathf.Clamp((int)p.Class, 0, 22)]++;
            _modeCounts[(int)p.Mode]++;
        }

        public MaterialParams Classify(Material src, out MaterialParams? secondary)
        {
            if (src == null) { secondary = null; return MaterialParams.None(SurfaceClass.Other, "null"); }

            Tuple<MaterialParams, MaterialParams?> cached;
            // A hit returns the first result unchanged; rules are not re-run and no dump line is
            // added.
            if (_cache.TryGetValue(src, out cached)) { secondary = cached.Item2; return cached.Item1; }

            MaterialParams p = Base(src, out secondary);
            string n = CleanName(src);
            // With no main texture the name is "", which only a texture glob of "*" can match.
            string tex = src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null
                ? src.GetTexture("_MainTex").name : "";
            string shader = src.shader != null ? src.shader.name : "";

            foreach (var rule in _rules)
            {
                if (rule.MaterialRx != null && !rule.MaterialRx.IsMatch(n)) continue;
                if (rule.TextureRx != null && !rule.TextureRx.IsMatch(tex)) continue;
                if (rule.ShaderRx != null && !rule.ShaderRx.IsMatch(shader)) continue;

                // A rule that sets no surface field only carries detail weights.
                if (rule.Class == null && rule.Roughness == null && rule.Metalness == null
                    && rule.F0 == null && rule.SpecWeight == null && rule.ReflStrength == null && rule.ReflMode == null)
                {
                    if (rule.Detail != null || rule.DetailRoughness != null)
                    {
                        if (rule.Detail != null) p.DetailNormal = Mathf.Max(0f, rule.Detail.Value);
                        if (rule.DetailRoughness != null) p.DetailRoughness = Mathf.Max(0f, rule.DetailRoughness.Value);
                        var sDet = secondary;
                        if (sDet.HasValue) { var s = sDet.Value; s.DetailNormal = p.DetailNormal; s.DetailRoughness = p.DetailRoughness; secondary = s; }
                        OverrideHits++;
                    }
                    continue;
                }

                // Unknown class: warned at load, ignored here.
                if (rule.Class != null && Enum.TryParse(rule.Class, true, out SurfaceClass cls))
                    p = ClassDefaults(cls, rule.Origin);
                if (rule.Roughness != null) p.Roughness = Mathf.Clamp01(rule.Roughness.Value);
                if (rule.Metalness != null) p.Metalness = Mathf.Clamp01(rule.Metalness.Value);
                if (rule.F0 != null) p.F0 = Mathf.Clamp01(rule.F0.Value);
                if (rule.SpecWeight != null) p.Weight = Mathf.Clamp01(rule.SpecWeight.Value);
                if (rule.ReflStrength != null) p.ReflStrength = Mathf.Clamp01(rule.ReflStrength.Value);
                if (rule.ReflMode != null && Enum.TryParse(rule.ReflMode, true, out ReflMode reflMode))
                    p.Mode = reflMode;
                if (rule.Detail != null) p.DetailNormal = Mathf.Max(0f, rule.Detail.Value);
                if (rule.DetailRoughness != null) p.DetailRoughness = Mathf.Max(0f, rule.DetailRoughness.Value);
                // A rule that switches a None base to "specular" would otherwise keep weight 0. In
                // that case the weight becomes 1, unless the rule set it itself.
                if (p.Mode == ReflMode.Specular && p.Weight <= 0f && rule.SpecWeight == null) p.Weight = 1f;
                p.Source = rule.Origin;
                // Any rule that sets a surface field drops the secondary type, so the rule's
                // values cover the whole material.
                secondary = null;
                OverrideHits++;
            }

            // Results are cached even when no rule matched.
            _cache[src] = Tuple.Create(p, secondary);
            _dump.Add($"{n}\t{shader}\t{tex}\t{p}\t{p.Source}" + (secondary.HasValue ? $"\tsecondary: {secondary.Value}" : ""));
            return p;
        }

        // Lit weight from the last matching rule that sets one; null when none does.
        public float? LitOf(Material src)
        {
            if (src == null) return null;
            float? cached;
            if (_litCache.TryGetValue(src, out cached)) return cached;

            float? lit = null;
            string n = CleanName(src);
            string tex = src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null
                ? src.GetTexture("_MainTex").name : "";
            string shader = src.shader != null ? src.shader.name : "";

            foreach (var rule in _rules)
            {
                if (rule.Lit == null) continue;
                if (rule.MaterialRx != null && !rule.MaterialRx.IsMatch(n)) continue;
                if (rule.TextureRx != null && !rule.TextureRx.IsMatch(tex)) continue;
                if (rule.ShaderRx != null && !rule.ShaderRx.IsMatch(shader)) continue;
                lit = Mathf.Clamp01(rule.Lit.Value);
            }

            if (lit != null) LitHits++;
            _litCache[src] = lit;
            return lit;
        }
        public int LitHits { get; private set; }
        public int OverrideHits { get; private set; }

        /// <summary>
        /// Static and shared across instances; it is matched against the cleaned material name
        /// only.
        /// </summary>
        public static Regex TransmitExtra;

        // Transmission from the last matching rule that sets one; materials
        // named by TransmitExtra get at least 1.
        public float TransmitOf(Material src)
        {
            if (src == null) return 0f;
            float cached;
            if (_transmitCache.TryGetValue(src, out cached)) return cached;

            float t = 0f;
            string n = CleanName(src);
            string tex = src.HasProperty("_MainTex") && src.GetTexture("_MainTex") != null
                ? src.GetTexture("_MainTex").name : "";
            string shader = src.shader != null ? src.shader.name : "";

            foreach (var rule in _rules)
            {
                if (rule.Transmit == null) continue;
                if (rule.MaterialRx != null && !rule.MaterialRx.IsMatch(n)) continue;
                if (rule.TextureRx != null && !rule.TextureRx.IsMatch(tex)) continue;
                if (rule.ShaderRx != null && !rule.ShaderRx.IsMatch(shader)) continue;
                // Floored at 0 but not capped, so values above 1 pass through.
                t = Mathf.Max(0f, rule.Transmit.Value);
            }
            // A rule value of 0.5 on a name matching TransmitExtra gives 1, while a rule value of
            // 2 stays 2.
            if (TransmitExtra != null && TransmitExtra.IsMatch(n)) t = Mathf.Max(t, 1f);

            if (t > 0f) TransmitHits++;
            _transmitCache[src] = t;
            return t;
        }

        /// <summary>
        /// Writes a header and then the dump lines sorted without case, replacing any existing
        /// file.
        /// </summary>
        public void Dump(string path)
        {
            var sb = new StringBuilder("# material\tshader\ttexture\tparams\tsource\n");
            foreach (var line in _dump.OrderBy(s => s, StringComparer.OrdinalIgnoreCase)) sb.AppendLine(line);
            File.WriteAllText(path, sb.ToString());
        }

        public string Summary()
        {
            // Lists only classes that were seen, busiest first; the sort is stable, so ties keep
            // enum order.
            var parts = Enumerable.Range(0, _classCounts.Length).Where(i => _classCounts[i] > 0)
                .OrderByDescending(i => _classCounts[i])
                .Select(i => $"{(SurfaceClass)i} {_classCounts[i]}");
            return "by class: " + string.Join(", ", parts) +
                $"; reflection modes: none {_modeCounts[0]}, specular {_modeCounts[1]}, " +
                $"blend {_modeCounts[2]}, additive {_modeCounts[3]}; override hits {OverrideHits}, " +
                $"lit-weight rules matched {LitHits} materials, transmit rules {TransmitHits} (rules: {RuleSources})";
        }

        /// <summary>
        /// Escapes the pattern, then turns the escaped * and ? back into wildcards and anchors both
        /// ends. "Metal*" matches "metal" and "MetalPlate", and "?" stands for exactly one
        /// character.
        /// </summary>
        static Regex Glob(string pattern)
        {
            if (string.IsNullOrEmpty(pattern)) return null;
            return new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        }
    }
}
