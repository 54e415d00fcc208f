using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    // ---- game materials ---------------------------------------------------------------------

    /// <summary>A material's 2D texture under name; null when it has none or it is a cube or array.</summary>
    private static Texture Tex2D(Material m, string name)
    {
        if (m == null || !m.HasProperty(name)) return null;
        var t = m.GetTexture(name);
        return t != null && t.dimension == TextureDimension.Tex2D ? t : null;
    }

    /// <summary>The game material draws both faces (_CullMode or _Cull set to Off).</summary>
    private static bool SourceTwoSided(Material m)
        => m != null && (m.HasProperty("_CullMode") && Mathf.RoundToInt(m.GetFloat("_CullMode")) == (int)CullMode.Off
                         || m.HasProperty("_Cull") && Mathf.RoundToInt(m.GetFloat("_Cull")) == (int)CullMode.Off);

    /// <summary>A Limbo sky wall (LIMBO_WALLS): an image box that shows the sky and hides the world behind it.</summary>
    private static bool SourceSkyWall(Material m) => m != null && HasKeyword(m, "LIMBO_WALLS");

    /// <summary>The game material clips by alpha: the alpha-test keyword or flag, or the alpha-test queue with a cutoff.</summary>
    internal static bool SourceAlphaTested(Material m)
        => m != null && (HasKeyword(m, "_ALPHATEST_ON") || HasKeyword(m, "ALPHA_CLIPPING")
                         || m.HasProperty(IdAlphaTestProp) && m.GetFloat(IdAlphaTestProp) > 0.5f
                         || m.renderQueue >= 2450 && m.renderQueue < 2500 && m.HasProperty("_Cutoff"));

    /// <summary>Proxy materials that trace both faces.</summary>
    private bool IsTwoSided(Material proxy) => proxy != null && _twoSidedProxies.Contains(proxy);

    /// <summary>Proxy materials of sky walls (SkyWallMask).</summary>
    private bool IsSkyWall(Material proxy) => proxy != null && _skyWallProxies.Contains(proxy);

    /// <summary>
    /// The shared proxy material of a traceable game material, made once: the game's textures,
    /// colour, emission, alpha clip and scrolling on UltraRT/Proxy, with the classifier's surface
    /// parameters, the lit weight, transmission, caustics, rain and detail maps. Registered for
    /// runtime sync so colour and emission changes follow the source.
    /// </summary>
    private Material Proxy(Material src)
    {
        if (_materialCache.TryGetValue(src, out var m) && m != null) return m;
        m = new Material(_proxyShader) { name = src.name + " [UltraRT]" };
        var main = Tex2D(src, "_MainTex");
        if (main != null)
        {
            m.SetTexture(IdMainTex, main);
            m.SetTextureScale(IdMainTex, src.GetTextureScale(IdMainTex));
            m.SetTextureOffset(IdMainTex, src.GetTextureOffset(IdMainTex));
        }
        m.SetColor(IdColor, ColorOf(src, IdColor));
        m.SetFloat("_VertexColors", src.IsKeywordEnabled("_VERTEXCOLORS_ON") || src.IsKeywordEnabled("VERTEX_COLORS") ? 1f : 0f);
        // Emission: the game's EMISSIVE terms, else Standard's _EMISSION; the intensity stays
        // above 0 so runtime sync keeps following it.
        m.SetFloat(IdEmissiveIntensity, 0f);
        if (src.IsKeywordEnabled("EMISSIVE") && src.HasProperty(IdEmissiveColor))
        {
            m.SetColor(IdEmissiveColor, src.GetColor(IdEmissiveColor));
            m.SetFloat(IdEmissiveIntensity, src.HasProperty(IdEmissiveIntensity) ? Mathf.Max(src.GetFloat(IdEmissiveIntensity), 0.0001f) : 1f);
            var emissive = Tex2D(src, "_EmissiveTex");
            m.SetTexture(IdEmissiveTexG, emissive != null ? emissive : Texture2D.whiteTexture);
            m.SetFloat(IdEmissiveMaskG, src.HasProperty(IdEmissiveMaskG) && src.GetFloat(IdEmissiveMaskG) > 0.5f ? 1f : 0f);
            bool albedo = src.IsKeywordEnabled("_USEALBEDOASEMISSIVE_ON") || src.HasProperty(IdAlbedoEmissiveG) && src.GetFloat(IdAlbedoEmissiveG) > 0.5f;
            m.SetFloat(IdAlbedoEmissiveG, albedo ? 1f : 0f);
            if (albedo) LitAlbedoEmissionMaterials++;
        }
        else if (src.IsKeywordEnabled("_EMISSION") && src.HasProperty("_EmissionColor"))
        {
            m.SetColor(IdEmissiveColor, src.GetColor("_EmissionColor"));
            m.SetFloat(IdEmissiveIntensity, 1f);
            var map = Tex2D(src, "_EmissionMap");
            m.SetTexture(IdEmissiveTexG, map != null ? map : Texture2D.whiteTexture);
        }
        if (SourceAlphaTested(src))
        {
            m.SetFloat(IdAlphaTestProp, 1f);
            m.SetFloat("_Cutoff", src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f);
            AlphaTestedMaterials++;
            if (!_loggedMasterAlpha && src.shader.name == "ULTRAKILL/Master")
            {
                _loggedMasterAlpha = true;
                _log.LogInfo($"Alpha-tested Master material '{src.name}': cutoff {(src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f):G3}, queue {src.renderQueue}, keywords [{string.Join(" ", src.shaderKeywords)}]");
            }
        }
        // Vertex blending: the second texture, weighted by vertex colour alpha.
        if (VertexBlendTextures && HasKeyword(src, "VERTEX_BLENDING") && Tex2D(src, "_BlendTex") is Texture blend)
        {
            m.SetTexture("_BlendTex", blend);
            m.SetTextureScale("_BlendTex", src.GetTextureScale("_BlendTex"));
            m.SetTextureOffset("_BlendTex", src.GetTextureOffset("_BlendTex"));
            m.SetFloat("_VertexBlend", 1f);
            VertexBlendMaterials++;
        }
        if (NoFog(src)) m.SetFloat(IdNoFog, 1f);
        var p = _classifier.Classify(src, out var secondary);
        _classifier.Count(p);
        MaterialParams.Apply(m, p, secondary);
        ApplyLitWeight(src, m);
        ApplyTransmit(src, m);
        ApplyScrolling(src, m);
        ApplyCaustics(src, m);
        ApplyCubeSun(src, m);
        ApplyEmitterGlow(src, m);
        RegisterRain(src, m);
        if (SourceTwoSided(src)) _twoSidedProxies.Add(m);
        if (SourceSkyWall(src)) _skyWallProxies.Add(m);
        // Baked ("Stationary") atlas materials get their detail from the atlas pass; the others
        // bind their own detail maps.
        if (src.shader.name.Contains("Stationary"))
        {
            _atlasProxies.Add(m);
            Maps.AddAtlasMaterial(main, m);
        }
        else Maps.Bind(m, src, p);
        _materialCache[src] = m;
        NoteProxyMaterial(src, m);
        return m;
    }

    /// <summary>A renderer that glows: an emissive material, or one the light rules give a glow.</summary>
    private bool IsGlowing(Renderer r)
    {
        if (r == null) return false;
        foreach (var m in r.sharedMaterials)
        {
            if (!Traceable(m)) continue;
            if (m.IsKeywordEnabled("EMISSIVE") && m.HasProperty(IdEmissiveIntensity) && m.GetFloat(IdEmissiveIntensity) > 0f
                && (!m.HasProperty(IdEmissiveColor) || m.GetColor(IdEmissiveColor).maxColorComponent > 0f))
                return true;
            if (m.IsKeywordEnabled("_EMISSION") && m.HasProperty("_EmissionColor") && m.GetColor("_EmissionColor").maxColorComponent > 0f)
                return true;
            if (EmitterGlowOf != null && EmitterGlowOf(m).x > 0f) return true;
        }
        return false;
    }

    // ---- light fixtures ---------------------------------------------------------------------

    /// <summary>Bumped whenever FixtureBounds, StaticEnclosed or the orb fixtures change.</summary>
    public int FixtureVersion { get; private set; }
    public int FixtureCount => _fixtureRenderers.Count;
    readonly Dictionary<Renderer, bool> _fixtureOf = new();
    readonly HashSet<Renderer> _fixtureRenderers = new();
    float _pointLightsAt = float.MinValue;

    /// <summary>
    /// Whether a renderer houses a point or spot light: the light sits in its bounds (or within
    /// half a metre of them) and the housing is no bigger than HousingMaxSize. Each light
    /// records its housing bounds; a light inside a static-batched housing is enclosed, and a
    /// small round housing centred on its light is an orb. Answered once per renderer.
    /// </summary>
    private bool IsLightFixture(Renderer r)
    {
        if (r == null) return false;
        if (_fixtureOf.TryGetValue(r, out bool known)) return known;
        RefreshPointLights();
        Bounds b = r.bounds;
        bool fixture = false;
        if (b.size.magnitude <= HousingMaxSize)
        {
            Bounds near = b;
            near.Expand(1f);
            Vector3Int lo = LightCellOf(near.min), hi = LightCellOf(near.max);
            _lightCandidates.Clear();
            for (int x = lo.x; x <= hi.x; x++)
                for (int y = lo.y; y <= hi.y; y++)
                    for (int z = lo.z; z <= hi.z; z++)
                        if (_lightGrid.TryGetValue(new Vector3Int(x, y, z), out var cell))
                            foreach (var l in cell)
                                if (l != null && !_lightCandidates.Contains(l) && near.Contains(l.transform.position))
                                    _lightCandidates.Add(l);
            foreach (var l in _lightCandidates)
            {
                fixture = true;
                Vector3 p = l.transform.position;
                FixtureBounds[l] = FixtureBounds.TryGetValue(l, out var fb) ? Union(fb, b) : b;
                if (r.isPartOfStaticBatch && b.Contains(p)) StaticEnclosed.Add(l);
                Vector3 e = b.extents;
                float small = Mathf.Min(e.x, Mathf.Min(e.y, e.z)), large = Mathf.Max(e.x, Mathf.Max(e.y, e.z));
                if (OrbEmitters && large > 0f && large < 1.5f * small && large < 1f && (b.center - p).magnitude < 0.5f * large)
                {
                    NoteOrbLight(r, l);
                    OrbFixtures[r] = b;
                    OrbVersion++;
                }
            }
        }
        _fixtureOf[r] = fixture;
        if (fixture)
        {
            _fixtureRenderers.Add(r);
            FixtureVersion++;
        }
        return fixture;
    }

    private static Vector3Int LightCellOf(Vector3 p)
        => new Vector3Int(Mathf.FloorToInt(p.x / LightCell), Mathf.FloorToInt(p.y / LightCell), Mathf.FloorToInt(p.z / LightCell));

    /// <summary>Every point and spot light of the scene in the LightCell hash; refreshed at most once a second.</summary>
    private void RefreshPointLights()
    {
        if (_pointLights != null && Time.realtimeSinceStartup - _pointLightsAt < 1f) return;
        _pointLightsAt = Time.realtimeSinceStartup;
        _pointLights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        _lightGrid.Clear();
        foreach (var l in _pointLights)
        {
            if (l == null || l.type == LightType.Directional) continue;
            var key = LightCellOf(l.transform.position);
            if (!_lightGrid.TryGetValue(key, out var cell)) _lightGrid[key] = cell = new List<Light>(2);
            cell.Add(l);
        }
    }
}
