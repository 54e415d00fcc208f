using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT;

/// <summary>
/// Particle effects - blood, dust, smoke, gibs, splashes - are pointed at a lit particle shader so
/// they take the scene's lights, while unlit families keep their own shaders. Reversible at any time:
/// each material remembers its original shader, queue and keywords.
///
/// Classification is by shader name plus keywords in the material and texture names.
/// </summary>
internal sealed class LitParticles {
    private static readonly string[] Wanted = {
        "blood", "smoke", "dust", "dirt", "debris", "splash", "drip", "wet", "mud", "gib", "gore", "chunk",
        "shard", "rubble", "ash", "spray", "mist", "feather", "paper", "leaf" };
    // Effects that carry no light or shadow and read as colour, trails and holograms rather than
    // surfaces - kept at their authored brightness.
    private static readonly string[] Unwanted = {
        "fire", "flame", "flash", "muzzle", "spark", "glow", "light", "beam", "laser", "charge", "explosion",
        "electric", "energy", "plasma", "magic", "halo", "lightning", "heat", "skull", "ghost", "holo", "shock",
        "trail glow", "projectile" };
    // Fire, flame and explosion materials take the soft (depth-faded) pass instead.
    private static readonly string[] SoftGlowNames = { "fire", "flame", "explosion" };
    private static readonly string[] SmokeNames = { "smoke", "dust", "mist", "steam", "fog" };

    private readonly ManualLogSource _log;
    private Shader _shader;
    private readonly Dictionary<Material, Saved> _lit = new();
    private readonly HashSet<int> _decided = new();
    private readonly Dictionary<string, Saved> _byName = new();
    public ParticleLightSettings Settings;
    private float _classLit = 1f;
    private float _classScroll = 0f;
    private readonly MaterialPropertyBlock _noSoftBlock = new();
    private static readonly int NoSoftId = Shader.PropertyToID("_PLNoSoft");
    /// <summary>
    /// (-1, -1) never matches a real version, so the first KeepOrbGlows call always runs.
    /// </summary>
    private (int Version, int Sources) _orbScanned = (-1, -1);
    /// <summary>Glow renderers marked to skip the soft fade by the last KeepOrbGlows pass.</summary>
    public int OrbGlows { get; private set; }
    public int OrbPasses;
    public double LastFindMs;
    public double LastClassifyMs;
    public double LastAtmosMs;
    public double LastOrbMs;
    public int LastMaterials;
    public int LastNew;
    private readonly Dictionary<ParticleSystemRenderer, Material[]> _atmos = new();
    private readonly List<Material> _atmosCopies = new();
    private readonly HashSet<int> _atmosChecked = new();
    private int _glowSources;

    public int Count => _lit.Count;
    public bool Active { get; private set; }

    public LitParticles(ManualLogSource log) { _log = log; }

    /// <summary>
    /// Deactivate runs while _shader is still the old shader, so its restore and leftover checks
    /// compare against the shader that was actually applied.
    /// </summary>
    public void SetShader(Shader s) {
        if (Active) Deactivate();
        _shader = s;
    }

    /// <summary>
    /// This is a plain case-sensitive substring test. Callers pass lowercase names, and every key
    /// is lowercase.
    /// </summary>
    private static bool Any(string s, string[] keys) { foreach (string k in keys) if (s.Contains(k)) return true; return false; }

    private static float Get(Material m, string p, float def) => m.HasProperty(p) ? m.GetFloat(p) : def;
    // The effect's tint: _TintColor doubled on additive-kind materials, otherwise _Color.
    public static Color EffectTint(Material m) =>
        m.HasProperty("_PLKind") ? (Mathf.RoundToInt(m.GetFloat("_PLKind")) == 5
            ? m.GetColor("_TintColor") * 2f : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white))
        : (m.HasProperty("_TintColor") ? m.GetColor("_TintColor") * 2f
           : (m.HasProperty("_Color") ? m.GetColor("_Color") : Color.white));
    /// <summary>
    /// True when the source blend is One. It prefers the _PLSrcBlend written by Scan, then the
    /// material's own _SrcBlend, and gives -1 (so false) when neither exists.
    /// </summary>
    public static bool EffectSrcOne(Material m) =>
        (m.HasProperty("_PLSrcBlend") ? Mathf.RoundToInt(m.GetFloat("_PLSrcBlend")) : (m.HasProperty("_SrcBlend") ? Mathf.RoundToInt(m.GetFloat("_SrcBlend")) : -1)) == 1;

    // A material's family (kind name, kind code and render state), or null when it keeps its own shader.
    // kind, code, src, dst, zwrite, cull, premultiply, alphatest, color mode, fog, vertex color, fade
    // kind codes: 0 standard, 1 psx, 2 sprite, 3 mobile, 4 master, 5 additive, 6 multiply
    private (string, float, float, float, float, float, float, float, float, float, float, float)? Classify(Material m) {
        // Classify hands the lit and scroll flags back through these fields. They are reset on
        // every call so one material's values never leak into the next. Scan must read them before
        // it calls Classify again.
        _classLit = 1f; _classScroll = 0f;
        if (m == null || m.shader == null) return null;
        string shader = m.shader.name;
        string name = m.name.ToLowerInvariant();
        string tex = m.mainTexture != null ? m.mainTexture.name.ToLowerInvariant() : "";
        string info = name + " " + tex;
        // The soft pass runs before the Unwanted check on purpose. "fire", "flame" and "explosion"
        // are also in Unwanted, so these materials can only be changed through the soft pass.
        var soft = ClassifySoftGlow(m, shader, name);
        if (soft != null) return soft;
        if (Any(info, Unwanted)) return null;
        // materials named after a particle shader preset rather than after the effect
        bool ok = Any(info, Wanted) || name == "alpha blended" || name.StartsWith("alpha blended ", System.StringComparison.Ordinal);
        bool smoke = Any(info, SmokeNames);
        if (!ok) return null;
        switch (shader) {
            case "psx/unlit/alphatest/nocull":
                return ("psx", 1,
                    (float)UnityEngine.Rendering.BlendMode.One, (float)UnityEngine.Rendering.BlendMode.Zero, 1, 0, 0, 1, 0, 1, 1, 0);
            case "ULTRAKILL/Particles/Standard Unlit":
            case "Particles/Standard Unlit": {
                if (m.IsKeywordEnabled("_ALPHAMODULATE_ON")) return null;
                // materials with their own emission keep their own shader
                if (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor") && m.GetColor("_EmissionColor").maxColorComponent > 0.01f) return null;
                float src = Get(m, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                float dst = Get(m, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
                bool additive = Mathf.RoundToInt(dst) == (int)UnityEngine.Rendering.BlendMode.One;
                // Additive Standard Unlit materials are only changed when they are smoke and
                // additive smoke is enabled.
                if (additive && !(Settings.additiveSmoke && smoke)) return null; // additive only for smoke, when enabled
                float color = m.IsKeywordEnabled("_COLOROVERLAY_ON") ? 1 : m.IsKeywordEnabled("_COLORCOLOR_ON") ? 2 : m.IsKeywordEnabled("_COLORADDSUBDIFF_ON") ? 3 : 0;
                return ("standard", 0,
                    src, dst,
                    Get(m, "_ZWrite", 0), Get(m, "_Cull", (float)UnityEngine.Rendering.CullMode.Off),
                    m.IsKeywordEnabled("_ALPHAPREMULTIPLY_ON") ? 1 : 0,
                    m.IsKeywordEnabled("_ALPHATEST_ON") ? 1 : 0, color, additive ? 2f : 1f, 1, m.IsKeywordEnabled("_FADING_ON") ? 1 : 0);
            }
            case "ULTRAKILL/Legacy Shaders/Particles/Multiply (Double)":
            case "Legacy Shaders/Particles/Multiply (Double)":
                // only with the soft pass and its multiply kind enabled; drawn unlit
                if (!(Settings.soft && (Settings.softKinds & 4) != 0)) return null;
                _classLit = 0f;
                return ("multiply", 6,
                    (float)UnityEngine.Rendering.BlendMode.DstColor, (float)UnityEngine.Rendering.BlendMode.SrcColor, 0, 0, 0, 0, 0, 1, 1, 0);
            case "Mobile/Particles/Alpha Blended":
            case "Legacy Shaders/Particles/Alpha Blended":
                return ("mobile", 3,
                    (float)UnityEngine.Rendering.BlendMode.SrcAlpha, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha, 0, 0, 0, 0, 0, 1, 1, 0);
            case "ULTRAKILL/SplashSprite-Default": case "ULTRAKILL/Sprites/Default":
            case "ULTRAKILL/SplashSprite-VertexLit": case "Sprites/Default":
                // Materials whose names start with "sprites-default" keep their own shader.
                if (name.StartsWith("sprites-default", System.StringComparison.Ordinal)) return null;
                return ("sprite", 2,
                    (float)UnityEngine.Rendering.BlendMode.One, (float)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha,
                    0, 0, 1, 0, 0, 0, 1, 0);
            // ULTRAKILL Master family: transparent additive smoke only, and none of the geometry keywords
            case "ULTRAKILL/Master": {
                if (!(Settings.additiveSmoke && smoke && m.IsKeywordEnabled("TRANSPARENCY"))) return null;
                foreach (string k in new[] { "EMISSIVE", "VERTEX_DISPLACEMENT", "SCROLLING", "FRESNEL", "REFLECTION",
                    "DISTANCE_FADE", "LIMBO_WALLS", "CYBER_GRIND" })
                    if (m.IsKeywordEnabled(k)) return null;
                float src = Get(m, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
                float dst = Get(m, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
                // Master materials are changed only when the destination blend is One, that is,
                // additive.
                if (Mathf.RoundToInt(dst) != (int)UnityEngine.Rendering.BlendMode.One) return null;
                return ("master", 4, src, dst, 0, Get(m, "_CullMode", (float)UnityEngine.Rendering.CullMode.Off), 0, 0, 0, 2,
                    m.IsKeywordEnabled("_VERTEXCOLORS_ON") ? 1 : 0, 0);
            }
            default:
                return null;
        }
    }

    // Soft pass: fire, flame and explosion materials in the additive and Master families.
    private (string, float, float, float, float, float, float, float, float, float, float, float)? ClassifySoftGlow(
        Material m, string shader, string name)
    {
        // When this returns null, Classify goes on. Fire-named materials are then rejected by
        // Unwanted.
        if (!Settings.soft || !Any(name, SoftGlowNames)) return null;
        switch (shader)
        {
            case "ULTRAKILL/Additive":
                // softKinds is a bit set: 1 Master glow, 2 additive, 4 multiply.
                if ((Settings.softKinds & 2) == 0) return null;
                _classLit = 0f;
                return ("additive", 5, 5, 1, 0, 2, 0, 0, 0, 0, 1, 0);
            case "ULTRAKILL/Legacy Shaders/Particles/Additive":
            case "Legacy Shaders/Particles/Additive":
                if ((Settings.softKinds & 2) == 0) return null;
                _classLit = 0f;
                return ("additive", 5, 5, 1, 0, 0, 0, 0, 0, 2, 1, 0);
            case "ULTRAKILL/Master":
                break;
            default:
                return null;
        }
        if (!m.IsKeywordEnabled("TRANSPARENCY") || (Settings.softKinds & 1) == 0) return null;
        foreach (string k in new[] { "EMISSIVE", "VERTEX_DISPLACEMENT", "VERTEX_LIGHTING", "FRESNEL", "REFLECTION",
            "DISTANCE_FADE", "LIMBO_WALLS", "CYBER_GRIND", "CAUSTICS", "VERTEX_BLENDING" })
            if (m.IsKeywordEnabled(k)) return null;
        float src = Get(m, "_SrcBlend", (float)UnityEngine.Rendering.BlendMode.SrcAlpha);
        float dst = Get(m, "_DstBlend", (float)UnityEngine.Rendering.BlendMode.One);
        // Only additive Master materials that do not write depth take the soft pass.
        if (Mathf.RoundToInt(dst) != (int)UnityEngine.Rendering.BlendMode.One || Get(m, "_ZWrite", 0f) > 0.5f) return null;
        _classLit = 0f;
        _classScroll = m.IsKeywordEnabled("SCROLLING") ? 1 : 0;
        return ("master glow", 4, src, dst, 0, Get(m, "_CullMode", (float)UnityEngine.Rendering.CullMode.Back), 0, 0, 0, 2,
            Get(m, "_VertexColors", 1) > 0.5f ? 1 : 0, 0);
    }

    public void Scan() {
        if (_shader == null) return;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        int added = 0;
        var mats = Resources.FindObjectsOfTypeAll<Material>();
        long t1 = System.Diagnostics.Stopwatch.GetTimestamp();
        LastMaterials = mats.Length; LastNew = 0;
        foreach (Material m in mats)
        {
            // HashSet.Add returns false for an instance ID already seen. A material is therefore
            // never classified again until Reclassify clears _decided, even if the settings
            // change.
            if (m == null || !_decided.Add(m.GetInstanceID())) continue; // each material classified once
            LastNew++;
            if (m.shader == _shader) { Adopt(m); continue; } // already on the lit shader; adopt it, don't parse its blend state
            var k = Classify(m);
            if (k == null) continue;
            var (kind, code, src, dst, zw, cull, prem, aTest, color, fog, vtx, fade) = k.Value;
            if (kind == "master glow") _glowSources++;
            // The original shader, queue and keywords are captured before any swap. These are what
            // Deactivate and the atmosphere copies restore.
            var s = new Saved { Shader = m.shader, Queue = m.renderQueue, Keywords = m.shaderKeywords, Kind = kind };
            _lit[m] = s;
            // The first material with a given name wins, and later ones with the same name never
            // replace its saved state.
            if (!_byName.ContainsKey(m.name)) _byName[m.name] = s; // spawn-fresh instances share the source's name
            // _PLLit and _PLScroll take the values Classify just left in the fields. This depends
            // on nothing calling Classify in between.
            s.Props = new[] {
                ("_PLKind", (float)code), ("_PLSrcBlend", src), ("_PLSrcOne", Mathf.RoundToInt(src) == (int)UnityEngine.Rendering.BlendMode.One ? 1f : 0f),
                ("_PLDstBlend", dst), ("_PLZWrite", zw), ("_PLCull", cull), ("_PLPremultiply", prem), ("_PLAlphaTest", aTest),
                ("_PLColorMode", color), ("_PLFog", fog), ("_PLVertexColor", vtx), ("_PLFade", fade), ("_PLLit", _classLit),
                ("_PLScroll", _classScroll) };
            // The properties are written at scan time, and Swap writes them again after changing
            // the shader.
            ApplyProps(m, s);
            if (kind == "master") _log.LogInfo($"Lit particles: '{m.name}' custom fog "
                + (m.IsKeywordEnabled("_USECUSTOMFOGDISTS_ON") ? "on" : "off")
                + $" emissive fog {Get(m, "_EmissiveFogStart", -1):F1}..{Get(m, "_EmissiveFogEnd", -1):F1}, opacity {Get(m, "_Opacity", -1):F2}, "
                + $"emissive intensity {Get(m, "_EmissiveIntensity", -1):F2}, colour {(m.HasProperty("_Color") ? m.GetColor("_Color").ToString() : "-")}");
            // While active, a newly found material is switched at once. Otherwise it waits for the
            // next Activate.
            if (Active) Swap(m, s);
            added++;
        }
        if (added > 0) _log.LogInfo($"Lit particles: {added} new materials ({_lit.Count} in all): " + string.Join(", ",
            _lit.Take(40).Select(kv => $"{kv.Key.name} ({kv.Value.Shader.name}, {kv.Value.Kind})")));
        long t2 = System.Diagnostics.Stopwatch.GetTimestamp();
        ScanAtmosphere();
        long t3 = System.Diagnostics.Stopwatch.GetTimestamp();
        // Converts stopwatch ticks to milliseconds. At a Frequency of 10,000,000, one tick is
        // 0.0001 ms.
        double msPer = 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        LastFindMs = (t1 - t0) * msPer; LastClassifyMs = (t2 - t1) * msPer; LastAtmosMs = (t3 - t2) * msPer;
    }

    /// <summary>
    /// Glow renderers on "master glow" materials whose bounds contain an orb fixture's centre and are
    /// at least 0.8 of its size are marked to skip the soft fade. Runs again only when the orb set
    /// version or the number of glow sources changes.
    /// </summary>
    public void KeepOrbGlows(System.Collections.Generic.IReadOnlyDictionary<Renderer, Bounds> orbs,
        int version, System.Collections.Generic.IReadOnlyList<MeshRenderer> candidates = null) {
        // The pass is skipped only when both the orb set version and the glow source count are
        // unchanged. New "master glow" materials found by Scan force another pass.
        if (orbs == null || (version == _orbScanned.Version && _glowSources == _orbScanned.Sources)) return;
        // This is recorded before the empty check, so an empty orb set is not rescanned on every
        // call.
        _orbScanned = (version, _glowSources);
        if (orbs.Count == 0) return;
        long t0 = System.Diagnostics.Stopwatch.GetTimestamp();
        OrbPasses++;
        int count = 0;
        IEnumerable<MeshRenderer> renderers = candidates ?? Object.FindObjectsOfType<MeshRenderer>(true);
        foreach (var mr in renderers) {
            if (mr == null) continue;
            var b = mr.bounds;
            bool overOrb = false;
            foreach (var ob in orbs.Values)
                if (b.Contains(ob.center) && b.size.magnitude >= 0.8f * ob.size.magnitude) { overOrb = true; break; }
            if (!overOrb) continue;
            Material m = mr.sharedMaterial;
            if (m == null) continue;
            // First the exact material is tried, then the name with " (Instance)" removed, because
            // renderer.material clones carry that suffix.
            if (!_lit.TryGetValue(m, out var saved) && !_byName.TryGetValue(m.name.Replace(" (Instance)", ""), out saved))
                continue; // spawn-fresh instances share the source material's name
            if (saved.Kind != "master glow") continue;
            foreach (var ob in orbs.Values)
                if (b.Contains(ob.center)
                    && b.size.magnitude >= 0.8f * ob.size.magnitude) {
                    mr.GetPropertyBlock(_noSoftBlock); // the renderer may already carry others' block properties
                    _noSoftBlock.SetFloat(NoSoftId, 1f);
                    mr.SetPropertyBlock(_noSoftBlock);
                    count++;
                    break; // one mark per renderer
                }
        }
        // Only a change in the count is logged, so repeated passes stay quiet.
        if (count != OrbGlows)
            _log.LogInfo($"Lit particles: {count} glow spheres around orb fixtures keep their hard edge (no soft fade)");
        OrbGlows = count;
        LastOrbMs = (System.Diagnostics.Stopwatch.GetTimestamp() - t0) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
    }

    private static float EmitterSize(ParticleSystem ps) {
        var sh = ps.shape;
        if (!sh.enabled) return 0;
        var scale = ps.transform.lossyScale;
        // The absolute value of lossyScale is used so that mirrored (negative) scale does not make
        // the size negative.
        Vector3 scaled = Vector3.Scale(sh.scale, new Vector3(Mathf.Abs(scale.x), Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        float bound = Mathf.Max(scaled.x, Mathf.Max(scaled.y, scaled.z));
        switch (sh.shapeType) {
            case ParticleSystemShapeType.Box:
            case ParticleSystemShapeType.BoxShell:
            case ParticleSystemShapeType.BoxEdge:
            case ParticleSystemShapeType.Rectangle:
                // Box scale (10,3,4) under a lossy scale of 2 gives 20.
                return bound; // box-like shapes: the scale is the size
            case ParticleSystemShapeType.Mesh:
                if (sh.mesh == null) return 0;
                // The mesh bounds are scaled per axis, and their diagonal length is used.
                return Vector3.Scale(sh.mesh.bounds.size, scaled).magnitude;
            case ParticleSystemShapeType.MeshRenderer:
                if (sh.meshRenderer == null) return 0;
                return sh.meshRenderer.bounds.size.magnitude;
            case ParticleSystemShapeType.SkinnedMeshRenderer:
                if (sh.skinnedMeshRenderer == null) return 0;
                return sh.skinnedMeshRenderer.bounds.size.magnitude;
            default:
                // Diameter times the largest scaled axis. Radius 5 with scale (1,2,1) gives 2*5*2
                // = 20.
                return 2f * sh.radius * bound; // radius-based shapes
        }
    }

    /// <summary>
    /// Large emitters whose shape and bounds both reach Settings.atmosphereSize keep the game's own
    /// look: their renderers get copies of the lit materials back on the original shaders.
    /// </summary>
    private void ScanAtmosphere() {
        // With no settings, or a size of zero or less, the atmosphere carve-out is off.
        float cutoff = Settings != null ? Settings.atmosphereSize : 0;
        if (cutoff <= 0) return;
        foreach (var rend in Object.FindObjectsOfType<ParticleSystemRenderer>()) {
            // A renderer already carved out, or already rejected, is skipped.
            if (rend == null || _atmos.ContainsKey(rend) || _atmosChecked.Contains(rend.GetInstanceID())) continue;
            var ps = rend.GetComponent<ParticleSystem>();
            if (ps == null) { _atmosChecked.Add(rend.GetInstanceID()); continue; }
            float size = EmitterSize(ps);
            // A shape that is too small is marked as checked for good. Its shape size is not
            // looked at again until RestoreAtmosphere clears the set.
            if (size < cutoff) { _atmosChecked.Add(rend.GetInstanceID()); continue; }
            var b = rend.bounds.size;
            if (Mathf.Max(b.x, Mathf.Max(b.y, b.z)) < cutoff) continue; // bounds may still grow; check again later
            _atmosChecked.Add(rend.GetInstanceID());
            var mats = rend.sharedMaterials;
            Material[] copies = null;
            for (int i = 0; i < mats.Length; i++) {
                var m = mats[i];
                if (m == null || !_lit.TryGetValue(m, out var saved)) continue;
                // The material array is cloned only once a lit material is found, so renderers
                // with none are left untouched.
                if (copies == null) copies = (Material[])mats.Clone();
                // DontSave keeps the copy out of saved scenes. DontUnloadUnusedAsset keeps
                // Resources.UnloadUnusedAssets from freeing it while a renderer still uses it.
                var copy = new Material(m) {
                    name = m.name + " (UltraRT atmosphere)", hideFlags = HideFlags.DontSave | HideFlags.DontUnloadUnusedAsset };
                copy.shader = saved.Shader; copy.renderQueue = saved.Queue; copy.shaderKeywords = saved.Keywords;
                // The copy's ID goes into _decided so that Scan never picks the copy up and moves
                // it back onto the lit shader.
                _decided.Add(copy.GetInstanceID());
                _atmosCopies.Add(copy);
                copies[i] = copy;
            }
            if (copies == null) continue;
            _atmos[rend] = mats;       // remember before mutating
            rend.sharedMaterials = copies;
            var bs = rend.bounds.size;
            _log.LogInfo(System.FormattableString.Invariant(
                $"Lit particles: '{PathOf(rend.transform)}' keeps the game's look (atmosphere: {ps.shape.shapeType} emitter {size:F0} m, bounds {bs.x:F0}x{bs.y:F0}x{bs.z:F0} m, ")
                + string.Join(", ", mats.Where(m => m != null && _lit.ContainsKey(m)).Select(m => m.name)) + ")");
        }
    }

    private static string PathOf(Transform t) {
        var parts = new List<string>();
        // At most four levels are collected, leaf first. After the reverse, the path reads from
        // ancestor to leaf.
        for (int i = 0; t != null && i < 4; i++, t = t.parent) parts.Add(t.name);
        parts.Reverse();
        return string.Join("/", parts);
    }

    /// <summary>Puts the original materials back on the atmosphere renderers and destroys the copies.</summary>
    public void RestoreAtmosphere() {
        // Renderers get their materials back before the copies are destroyed, so no renderer is
        // left pointing at a destroyed material.
        foreach (var kv in _atmos)
            if (kv.Key != null) kv.Key.sharedMaterials = kv.Value;
        _atmos.Clear();
        // Clearing the checked set lets the next Scan judge every emitter again.
        _atmosChecked.Clear();
        foreach (var c in _atmosCopies)
            if (c != null) Object.Destroy(c);
        _atmosCopies.Clear();
    }

    private void Adopt(Material m) {
        // The name without " (Instance)" is tried first, then the full name.
        string baseName = m.name.Replace(" (Instance)", "");
        if (_byName.TryGetValue(baseName, out var s) || _byName.TryGetValue(m.name, out s)) _lit[m] = s;
    }

    private static void ApplyProps(Material m, Saved s) {
        if (s.Props == null) return;
        foreach (var (p, v) in s.Props) m.SetFloat(p, v);
    }

    private void Swap(Material m, Saved s) {
        m.shader = _shader;
        // multiply materials draw one queue step after their original position
        m.renderQueue = s.Kind == "multiply" ? s.Queue + 1 : s.Queue;
        ApplyProps(m, s);
    }

    public void Activate() {
        // Without a shader, Activate does nothing and Active stays false.
        if (Active || _shader == null) return;
        Active = true;
        foreach (var kv in _lit) if (kv.Key != null) Swap(kv.Key, kv.Value);
    }

    public void Deactivate() {
        if (!Active) return;
        Active = false;
        // Catch materials that took the lit shader since the last scan.
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            if (m != null && m.shader == _shader && !_lit.ContainsKey(m)) Adopt(m);
        int remaining = 0;
        foreach (var kv in _lit) {
            var m = kv.Key;
            if (m == null) continue;
            m.shader = kv.Value.Shader;
            m.renderQueue = kv.Value.Queue;
            m.shaderKeywords = kv.Value.Keywords;
        }
        foreach (var m in Resources.FindObjectsOfTypeAll<Material>())
            if (m != null && m.shader == _shader) remaining++;
        if (remaining > 0) _log.LogWarning($"Lit particles: {remaining} materials still use the lit shader after restoring");
    }

    /// <summary>Restores, clears and re-scans, so every material is classified again under the
    /// current settings.</summary>
    public void Reclassify() {
        // Deactivate must run before _lit is cleared, because the saved originals live only in
        // _lit.
        bool wasActive = Active;
        if (wasActive) Deactivate();
        RestoreAtmosphere();
        _lit.Clear();
        // Clearing _decided and _byName lets Scan classify every material from scratch.
        // _glowSources is reset because Scan counts it again.
        _decided.Clear();
        _byName.Clear();
        _glowSources = 0;
        _orbScanned = (-1, -1); // orb-glow carve-out set is rebuilt with the materials
        Scan();
        if (wasActive) Activate();
    }

    /// <summary>
    /// Removes entries for destroyed materials and renderers, and destroys atmosphere copies no
    /// live renderer uses any more.
    /// </summary>
    public void Prune() {
        // ToList takes a snapshot so entries can be removed. Unity's == null is also true for
        // destroyed objects.
        foreach (var k in _lit.Keys.Where(k => k == null).ToList()) _lit.Remove(k);
        var dead = _atmos.Keys.Where(k => k == null).ToList();
        foreach (var k in dead) _atmos.Remove(k);
        // Copies are only checked when an atmosphere renderer has gone. Each copy still in use by
        // a remaining renderer is kept.
        if (dead.Count > 0) {
            var live = new HashSet<Material>(_atmos.Keys.SelectMany(r => r.sharedMaterials).Where(m => m != null));
            // The loop runs backwards so RemoveAt does not shift entries that are still to be
            // visited.
            for (int i = _atmosCopies.Count - 1; i >= 0; i--)
                if (_atmosCopies[i] == null || !live.Contains(_atmosCopies[i])) {
                    if (_atmosCopies[i] != null) Object.Destroy(_atmosCopies[i]);
                    _atmosCopies.RemoveAt(i);
                }
        }
    }

    /// <summary>
    /// Per-material original state, plus the _PL properties derived from its classification.
    /// </summary>
    private sealed class Saved {
        public Shader Shader;
        public int Queue;
        public string[] Keywords;
        public string Kind;
        public (string, float)[] Props;
    }
}
