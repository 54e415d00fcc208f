/*
 * Turns the scene's mesh renderers, skinned renderers and lights into ray-tracing proxies held in
 * one acceleration structure. Build does the full pass: it creates a manual RTAS, scans every
 * renderer, groups static-batched renderers by shared mesh and turns the rest into dynamic
 * proxies, registers lights, adds all instances, builds the RTAS and logs statistics. Rescan and
 * AddHierarchy rerun the same scan in deferred mode, so new renderers wait in _deferred until
 * ProcessDeferred drains it within a time budget. The _known set makes every renderer enter the
 * scan once. AtlasVariant derives cached per-original material variants of atlas proxies, keyed by
 * tuple.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UltraRT;

sealed partial class SceneProxies : IDisposable
{
    public void Build()
    {
        // Manual mode means the structure holds only instances added explicitly below (static
        // groups, warm hit groups, dynamic sync); the -1 layer mask accepts every layer.
        Rtas = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.RASSettings(RayTracingAccelerationStructure.ManagementMode.Manual,
            RayTracingAccelerationStructure.RayTracingModeMask.Everything, -1));
        OriginalMaterials.Prune();
        var pm = MonoSingleton<NewMovement>.Instance;
        // Stays null when no player movement instance exists at build time.
        _playerPos = pm != null ? pm.transform.position : null;
        FindPlayerModel();

        // Keyed by shared mesh, so static-batched renderers that share a mesh collect in one list
        // and become one static batch.
        var meshRenderers = new Dictionary<Mesh, List<MeshRenderer>>();
        var stats = new ScanStats();

        // With a batches map and no deferral, static-batched renderers are grouped here and every
        // other renderer becomes a proxy immediately.
        ScanRenderers(batches: meshRenderers, stats: stats);

        // Inactive lights are included; _buildLights remembers which lights existed at build time,
        // so IsBuildLight can tell them from lights found by later rescans.
        foreach (var light in UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None))
        {
            AddLight(light);
            _buildLights.Add(light);
        }

        // Groups and dynamic instances are all added before Rtas.Build, so the first build already
        // contains them.
        if (meshRenderers.Count > 0)
            BuildStaticGroups(meshRenderers);
        if (MergeStaticDynamic)
            BuildStaticDynamicGroups();
        AddWarmHitGroups();
        SyncDynamic(force: true);

        Rtas.Build();

        // Counts enabled submeshes across active dynamic proxies; a proxy with flags [on,
        // Disabled, on] adds 2.
        var dynToggles = _active.Sum(d => d.Flags.Count(f => f != RayTracingSubMeshFlags.Disabled));
        _log.LogInfo($"Shader-table hit records (enabled submeshes): {StaticRecordsActive + dynToggles} (static {StaticRecordsActive} of {_staticRecordsTotal} " +
            $"in {StaticInstancesActive}/{_staticPartsTotal} group instances, dynamic {dynToggles} in {_active.Count} instances)");
        _log.LogInfo(
            $"Proxies: {meshRenderers.Count} static batches (from {stats.Batched} renderers), {stats.Dynamic} dynamic, {stats.Skinned} skinned; " +
            $"skipped layer={stats.SkippedLayer} material={stats.SkippedMaterial} mesh={stats.SkippedMesh} backdrop={stats.SkippedBackdrop}; " +
            $"RTAS instances={Rtas.GetInstanceCount()} size={Rtas.GetSize() / (1024.0 * 1024.0):F1} MB, proxy materials={_materialCache.Count} (alpha-tested {AlphaTestedMaterials}, lit albedo-as-emissive {LitAlbedoEmissionMaterials}, vertex-blended {VertexBlendMaterials}), light fixtures {FixtureCount}");
        _log.LogInfo(CutoutAudit());
        _log.LogInfo($"Orb fixtures (lamp balls around their light, EmitterMask{(OrbEmitters ? "" : ": off")}): " +
            $"{OrbFixtures.Count}" + (OrbFixtures.Count > 0 ? ": " + string.Join(", ", OrbFixtures.Keys.Take(8).Select(o => o != null ? GameControlPath(o.transform) : "-")) : ""));
        LogMaterialClasses();
        _log.LogInfo(UnlitSummary());
        _log.LogInfo(GlassSummary());
        LogDisplacementInventory();
        LogScrolling();
        LogCaustics();
        LogVeils();
        LogVeilProxies();
        LogTransparents();
        LogMirrorSurfaces();
        _log.LogInfo($"Material maps ({MaterialMaps.Settings}): {Maps.Bound} proxy materials bound, {Maps.Missing} without maps, " +
            $"{Maps.Loaded} textures loaded in {Maps.LoadMs:F0} ms; game main textures with mips {Maps.MainMipped}, without {Maps.MainFlat}; " +
            $"decode {MaterialMaps.MsDecode:F0} ms, readback {MaterialMaps.MsRead:F0}, mips {MaterialMaps.MsMips:F0}, upload {MaterialMaps.MsUpload:F0} (cumulative)");
        LogLava();
    }

    /// <summary>Dump of every scene material's classification for review.</summary>
    private void LogMaterialClasses()
    {
        _log.LogInfo($"Material classes: {_classifier.Summary()}");
        _log.LogInfo($"Baked (atlas) slots: {_atlasSlotsHook + _atlasSlotsFootstep + _atlasSlotsUnknown} (originals from hook {_atlasSlotsHook}, " +
            $"footstep clones {_atlasSlotsFootstep}, unknown {_atlasSlotsUnknown}; captured renderers {OriginalMaterials.CapturedCount}), " +
            $"{_atlasVariants.Count} atlas material variants{(DumpMaterialClasses ? " (all classes: -ultrart-matdump)" : "")}");
        // Only the summary lines are written unless the class dump is switched on.
        if (!DumpMaterialClasses)
            return;
        try
        {
            // One file per active scene under the BepInEx root's ultrart folder; any failure
            // becomes a warning so Build carries on.
            var tsv = System.IO.Path.Combine(Paths.BepInExRootPath, "ultrart", "material-classes-" + SceneManager.GetActiveScene().name + ".tsv");
            _classifier.Dump(tsv);
            _log.LogInfo($"Material classification written to {tsv}");
        }
        catch (Exception e)
        {
            _log.LogWarning($"Material dump failed: {e.Message}");
        }
    }

    /// <summary>The cached variant of an atlas material for one original renderer, parameterized by the dominant
    /// original material baked into it; the atlas proxy itself when no original is known or nothing differs.</summary>
    private Material AtlasVariant(Material atlasProxy, MeshRenderer source)
    {
        Material dominant = null;
        // The dominant captured original is weighted by its counts and skips untraceable materials
        // and shaders whose name contains "Stationary".
        if (OriginalMaterials.TryGet(source, out var mats, out var counts, out var via))
            dominant = OriginalMaterials.Dominant(mats, counts, m => Traceable(m)
                && !(m.shader != null && m.shader.name.Contains("Stationary")));
        // No usable original: counted as unknown and classified as Other with the "atlas" tag.
        if (dominant == null)
        {
            _atlasSlotsUnknown++;
            _classifier.Count(MaterialParams.None(SurfaceClass.Other, "atlas"));
            return atlasProxy; // no known original: the atlas proxy as it is
        }
        // Any capture route other than "hook" is counted as footstep.
        if (via == "hook")
            _atlasSlotsHook++;
        else
            _atlasSlotsFootstep++;
        var p = (_classifier.Classify(dominant, out var res));
        _classifier.Count(p);
        ProbeLit("atlas slot", dominant, "baked into '" + MaterialClassifier.CleanName(atlasProxy) + "' (lit weight = vertex alpha) via " + via + ", renderer '" + GameControlPath(source.transform) + "'");
        // Cutout when the dominant original is alpha-tested, or when the dominant among the
        // alpha-tested originals exists and is alpha-tested.
        var cutout = SourceAlphaTested(dominant) || SourceAlphaTested(OriginalMaterials.Dominant(mats, counts, SourceAlphaTested));
        var lit = AtlasLitOf(dominant);
        var nofog = NoFog(dominant);
        var transmit = Glass.enabled ? _classifier.TransmitOf(dominant) : 0f;
        var part = AtlasPartOf(dominant);
        var glow = Vector2.zero;
        // The glow delegate is optional and a throwing delegate counts as no glow; a positive glow
        // strength gives the variant a part name even when AtlasPartOf returned none.
        if (EmitterGlowAt != null)
        {
            try { glow = EmitterGlowAt(dominant, source); }
            catch { glow = Vector2.zero; }
            if (glow.x > 0f && part == null)
                part = MaterialClassifier.CleanName(dominant);
        }
        // Glow values join the part key in invariant culture, so part "lamp" with glow (1.5, 0.25)
        // keys as "lamp|glow 1.5,0.25" and differently glowing uses of one part get separate
        // variants.
        var partKey = part != null && glow.x > 0f ? (part + "|glow " + glow.x.ToString("0.###", CultureInfo.InvariantCulture) + "," + glow.y.ToString("0.###", CultureInfo.InvariantCulture)) : part;
        // Nothing would differ from the atlas proxy, so unless classes are being dumped no variant
        // is minted.
        if (!DumpMaterialClasses && !cutout && lit < 0 && !nofog && transmit <= 0 && part == null && !p.HasReflection && !(res.HasValue && res.Value.HasReflection))
            return atlasProxy;
        // Lit is quantized to 1/255 steps and transmit to hundredths: lit 0.5 keys as 128,
        // transmit 0.333 as 33, so values closer than one step share a variant.
        var key = (atlasProxy, p, res, cutout, Mathf.RoundToInt(lit * 255), nofog, Mathf.RoundToInt(transmit * 100));
        Material cached;
        // Part variants use a separate cache keyed by the part key as well, so two parts with
        // equal parameters stay distinct materials.
        if (part != null ? _atlasPartVariants.TryGetValue((key, partKey), out cached) : _atlasVariants.TryGetValue(key, out cached))
            return cached;

        var m = new Material(atlasProxy);
        // The name lists every difference from the atlas proxy, which is what the log summaries
        // show.
        m.name = $"{atlasProxy.name} / {p}{(cutout ? " / cutout" : "")}{(lit >= 0 ? $" / lit {lit:0.##}" : "")}{(nofog ? " / no fog" : "")}{(part != null ? " / part " + part : "")}{(glow.x > 0 ? $" / glow {glow.x:0.##}" : "")}";
        MaterialParams.Apply(m, p, res);
        if (nofog) m.SetFloat(IdNoFog, 1f);
        if (transmit > 0f)
        {
            m.SetFloat(IdTransmit, transmit);
            m.name += $" / transmit {transmit:0.##}";
            GlassAtlasSlots++;
        }
        // A negative lit value means no override; only non-negative values are set and recorded in
        // _atlasLit.
        if (lit >= 0f)
        {
            m.SetFloat(IdLitOverride, lit);
            _atlasLit[m] = lit;
        }
        if (cutout)
        {
            var src = SourceAlphaTested(dominant) ? dominant : OriginalMaterials.Dominant(mats, counts, SourceAlphaTested);
            m.SetFloat("_AlphaTest", 1f);
            // Cutoff comes from the alpha-tested source when it has _Cutoff, else 0.5.
            m.SetFloat("_Cutoff", src != null && src.HasProperty("_Cutoff") ? src.GetFloat("_Cutoff") : 0.5f);
            AlphaTestedMaterials++;
        }
        if (IsTwoSided(atlasProxy)) _twoSidedProxies.Add(m);
        if (IsSkyWall(atlasProxy)) _skyWallProxies.Add(m);
        Maps.AddAtlasMaterial(atlasProxy.GetTexture("_MainTex"), m);
        RegisterRainVariant(atlasProxy, m);
        if (part != null)
        {
            _atlasPartVariants[(key, partKey)] = m;
            _atlasPartNames[m] = part;
            _atlasPartOriginals[m] = dominant;
            if (glow.x > 0f)
            {
                // The source renderer is kept only for glow variants.
                _atlasPartSources[m] = source;
                AtlasPathGlowVariants++;
            }
            // Passes null glow when the part has no glow of its own.
            ApplyEmitterGlow(dominant, m, glow.x > 0f ? glow : null);
        }
        else
            _atlasVariants[key] = m;
        return m;
    }

    /// <summary>The part name a baked original gets its own variant under; null if the original has none or it
    /// isn't wanted.</summary>
    private string AtlasPartOf(Material original)
    {
        // The wanted-part delegate is optional; without it, or when it throws, no part name is
        // given.
        if (original == null || AtlasPartWanted == null) return null;
        bool want;
        try { want = AtlasPartWanted(original); }
        catch { want = false; }
        if (!want) return null;
        return MaterialClassifier.CleanName(original);
    }

    /// <summary>The part name of an atlas-derived proxy material, or null.</summary>
    public string AtlasPartName(Material proxy) => proxy != null && _atlasPartNames.TryGetValue(proxy, out var name) ? name : null;

    /// <summary>Whether proxy was minted by the atlas pass (and is still alive).</summary>
    private bool IsAtlasProxy(Material proxy) => proxy != null && _atlasProxies.Contains(proxy);

    /// <summary>Adds renderers and lights that appeared after the build; returns how many renderers were queued or
    /// late-batched.</summary>
    public int Rescan()
    {
        var s = new ScanStats();
        var t0 = Perf.Now;
        // Finding is timed separately from scanning so the log can show both costs.
        var meshRenderers = UnityEngine.Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var skinned = UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsInactive.Include, FindObjectsSortMode.None);
        var t1 = Perf.Now;
        // With no batches map and deferral on, non-static mesh renderers and all skinned renderers
        // are queued, while static-batched ones go straight to AddLateStaticSource.
        ScanRenderers(null, s, meshRenderers, skinned, true);
        foreach (var light in lights)
            AddLight(light);
        // Queue length includes renderers still pending from earlier calls, not only this scan's.
        var added = _deferred.Count + s.LateStatic;
        _log.LogInfo($"Rescan: find {(t1 - t0) * Perf.TickMs:F2} ms ({meshRenderers.Length} mesh, {skinned.Length} skinned renderers, {lights.Length} lights), " +
            $"scan {(Perf.Now - t1) * Perf.TickMs:F2} ms: +{s.LateStatic} static-batched (late sources), {_deferred.Count} queued for proxies; " +
            $"{_dynamic.Count} dynamic proxies, {_proxyClones} cloned proxies skipped, {Lights.Count} lights tracked");
        return added;
    }

    /// <summary>Scans one spawned hierarchy (prefab instance) for renderers and lights and queues them through the
    /// regular pass.</summary>
    public void AddHierarchy(GameObject root)
    {
        if (root == null) return;
        var s = new ScanStats();
        // Snapshot of the queue length, so ProxiesFromHierarchies grows only by what this
        // hierarchy enqueued.
        var queued = _deferred.Count;
        ScanRenderers(null, s, root.GetComponentsInChildren<MeshRenderer>(true), root.GetComponentsInChildren<SkinnedMeshRenderer>(true), true);
        // Fills the reusable scratch list, which is cleared after use so it holds no references
        // between calls.
        root.GetComponentsInChildren(true, _lightScratch);
        foreach (var light in _lightScratch)
            AddLight(light);
        _lightScratch.Clear();
        HierarchiesAdded++;
        HierarchyVersion++;
        ProxiesFromHierarchies += _deferred.Count - queued;
    }

    /// <summary>Bumps whenever a spawned hierarchy is scanned.</summary>
    public int HierarchyVersion { get; private set; }

    /// <summary>
    /// Glow mesh candidates are lit particles whose _PLDstBlend rounds to 1, or ULTRAKILL/Master
    /// materials at queue 3000 or above without _ZWRITE_ON whose _BlendMode rounds to 3.
    /// </summary>
    private static bool IsGlowMeshCandidate(Material m)
    {
        if (m == null || m.shader == null) return false;
        var n = m.shader.name;
        if (n == "UltraRT/Particles/Lit")
            return m.HasProperty("_PLDstBlend") && Mathf.RoundToInt(m.GetFloat("_PLDstBlend")) == 1;
        return n == "ULTRAKILL/Master" && m.renderQueue >= 3000 && !m.IsKeywordEnabled("_ZWRITE_ON")
            && m.HasProperty("_BlendMode") && Mathf.RoundToInt(m.GetFloat("_BlendMode")) == 3;
    }
    public bool IsBuildLight(Light l) => _buildLights.Contains(l);

    /// <summary>Registers a light once.</summary>
    private void AddLight(Light l) { if (l != null && _lightSet.Add(l)) Lights.Add(l); }

    /// <summary>Drops destroyed lights.</summary>
    public void PruneLights()
    {
        // Walks backwards so RemoveAt doesn't shift entries not yet visited.
        for (var i = Lights.Count - 1; i >= 0; i--)
            if (Lights[i] == null) { _lightSet.Remove(Lights[i]); Lights.RemoveAt(i); }
        // A second sweep drops destroyed entries that the set still holds after the list pass.
        _lightSet.RemoveWhere(l => l == null);
        _buildLights.RemoveWhere(l => l == null);
    }

    /// <summary>Records a renderer whose material is a sky material.</summary>
    private void NoteSky(Renderer r)
    {
        if (Plugin.IsSkyMaterial(r.sharedMaterial) && !SkyRenderers.Contains(r))
            SkyRenderers.Add(r);
    }

    // proxies created here are never scanned as sources
    private bool IsProxyClone(Renderer r)
    {
        // Only the material or name checks below add to _proxyClones; objects recognized by
        // IsProxyObject are skipped without counting.
        if (IsProxyObject(r.gameObject)) return true;
        var m = r.sharedMaterial;
        // && binds tighter than ||, so either the proxy shader or the "[UltraRT]" name suffix
        // marks a clone.
        if (m != null && m.shader == _proxyShader || r.name.EndsWith("[UltraRT]", StringComparison.Ordinal))
        {
            _proxyClones++;
            return true;
        }
        return false;
    }

    private void ScanRenderers(Dictionary<Mesh, List<MeshRenderer>> batches, ScanStats stats,
        MeshRenderer[] meshRenderers = null, SkinnedMeshRenderer[] skinnedRenderers = null, bool defer = false)
    {
        // Without arrays passed in, every renderer is found, inactive ones included.
        foreach (var r in meshRenderers ?? UnityEngine.Object.FindObjectsOfType<MeshRenderer>(true))
        {
            if (!_known.Add(r)) continue; // re-scans (rescan, spawn hooks) must not queue a renderer twice
            // Static-batched mesh renderers are never deferred; they are handled now, which in
            // rescans means the late-static path.
            if (defer && !r.isPartOfStaticBatch) { _deferred.Enqueue(r); continue; }
            ProcessMeshRenderer(r, batches, stats);
        }
        foreach (var r in skinnedRenderers ?? UnityEngine.Object.FindObjectsOfType<SkinnedMeshRenderer>(true))
        {
            if (!_known.Add(r)) continue;
            // In deferred mode skinned renderers are all queued, so stats.Skinned adds nothing to
            // SkinnedCount here.
            if (defer) { _deferred.Enqueue(r); continue; }
            ProcessSkinnedRenderer(r, stats);
        }
        SkinnedCount += stats.Skinned;
    }

    private void ProcessMeshRenderer(MeshRenderer r, Dictionary<Mesh, List<MeshRenderer>> batches, ScanStats stats)
    {
        if (IsProxyClone(r)) return;
        if (IsGlowMeshCandidate(r.sharedMaterial))
            GlowMeshCandidates.Add(r);
        // Orb shells are noted and get no proxy.
        if (NoteOrbShell(r)) return;
        NoteSky(r);
        // Player and portal renderers bypass the layer filter; a player renderer is never also
        // treated as portal.
        var player = IsPlayerModel(r);
        var portal = !player && IsPortalLayer(r.gameObject.layer);
        if (!LayerIncluded(r.gameObject.layer) && !portal && !player) { stats.SkippedLayer++; return; }
        if (IsBackdrop(r)) { stats.SkippedBackdrop++; return; }
        var mf = r.GetComponent<MeshFilter>();
        var mesh = mf != null ? mf.sharedMesh : null;
        if (mesh == null) { stats.SkippedMesh++; return; }
        var mats = r.sharedMaterials;
        NoteEnemyMaterials(r, mats);
        var addedThin = TryAddTransparent(r, mesh); // a slot may be a traceable opaque body and a veil/glass slot at once
        addedThin |= TryAddLava(r, mesh);
        addedThin |= TryAddVeil(r, mesh);
        // Static-batched water still proceeds when its slots are otherwise untraceable.
        var staticWater = r.isPartOfStaticBatch && TransparentCandidate(r, mats);
        if (!AnyTraceable(mats) && !staticWater)
        {
            // A renderer already taken as transparent, lava or veil isn't counted as skipped.
            if (!addedThin) stats.SkippedMaterial++;
            return;
        }
        // Static-batched player or portal renderers are dropped, counted as layer skips.
        if (r.isPartOfStaticBatch && (portal || player)) { stats.SkippedLayer++; return; }

        if (r.isPartOfStaticBatch)
        {
            if (AnyTraceable(mats)) IsLightFixture(r);
            // No batches map (rescan or deferred processing) means the renderer joins as a late
            // static source instead of a batch.
            if (batches == null) { if (AddLateStaticSource(r, mesh)) stats.LateStatic++; return; }
            NoteUndisplaced(r, mats, staticBatch: true);
            if (!batches.TryGetValue(mesh, out var group))
                batches[mesh] = group = new List<MeshRenderer>();
            group.Add(r);
            stats.Batched++;
            return;
        }

        // Static-dynamic queuing is tried only during the full build, when a batches map exists.
        if (batches != null && TryQueueStaticDynamic(r, mesh, mats, player, portal))
        {
            stats.Dynamic++;
            return;
        }
        // One proxy material per source slot; player renderers get player variants.
        var proxyMats = new Material[mats.Length];
        for (var i = 0; i < mats.Length; i++)
            proxyMats[i] = player ? PlayerProxyOrDisabled(mats[i]) : ProxyOrDisabled(mats[i]);
        if (!player) CausticVariants(r, proxyMats);
        if (!player) PathGlowVariants(r, mats, proxyMats);
        var proxy = CreateMeshProxy(r.name + " [UltraRT]", r.transform, mesh, proxyMats);
        // Player and portal masks are fixed here; any other renderer passes null and AddDynamic
        // chooses the mask.
        AddDynamic(r, proxy, SubmeshFlags(mats, mesh.subMeshCount), mats,
            player ? (uint?)PlayerMask : (portal ? PortalLayerMask : null));
        // AddDynamic has just appended the entry, so it is the last in _dynamic.
        TrackSync(_dynamic[_dynamic.Count - 1], mats, mesh);
        if (player) NotePlayerProxy(r);
        stats.Dynamic++;
    }

    private void ProcessSkinnedRenderer(SkinnedMeshRenderer r, ScanStats stats)
    {
        if (IsProxyClone(r)) return;
        // Unlike mesh renderers, the mesh check comes before the layer filter and there are no
        // transparent, lava or veil paths.
        if (r.sharedMesh == null) { stats.SkippedMesh++; return; }
        var player = IsPlayerModel(r);
        var portal = !player && IsPortalLayer(r.gameObject.layer);
        if (!LayerIncluded(r.gameObject.layer) && !portal && !player) { stats.SkippedLayer++; return; }
        if (IsBackdrop(r)) { stats.SkippedBackdrop++; return; }
        var mats = r.sharedMaterials;
        if (!AnyTraceable(mats)) { stats.SkippedMaterial++; return; }
        NoteEnemyMaterials(r, mats);
        NoteUndisplaced(r, mats, staticBatch: false);
        var proxy = CreateSkinnedProxy(r, mats, player);
        AddDynamic(r, proxy, SubmeshFlags(mats, r.sharedMesh.subMeshCount), mats, player ? (uint?)PlayerMask : (portal ? PortalLayerMask : null));
        TrackSync(_dynamic[_dynamic.Count - 1], mats, r.sharedMesh);
        if (player) NotePlayerProxy(r);
        stats.Skinned++;
    }

    private static bool AnyTraceable(Material[] mats)
    {
        foreach (var m in mats)
            if (Traceable(m)) return true;
        return false;
    }

    /// <summary>Renderers queued by the scan passes for later processing (per-frame budget spreading).</summary>
    public int DeferredCount => _deferred.Count;

    /// <summary>Proxies queued renderers until the time budget is spent; returns how many were dequeued.</summary>
    public int ProcessDeferred(double budgetMs)
    {
        if (_deferred.Count == 0) return 0;
        DeferredMaxQueue = Math.Max(DeferredMaxQueue, _deferred.Count);
        var t0 = Perf.Now;
        // The budget is converted from milliseconds to Perf ticks so it compares directly with
        // Perf.Now differences.
        var budget = (long)(budgetMs / Perf.TickMs);
        var s = new ScanStats();
        var n = 0;
        while (_deferred.Count > 0 && Perf.Now - t0 < budget)
        {
            var r = _deferred.Dequeue();
            n++;
            // Destroyed renderers are dequeued and counted in the result but not processed.
            if (r == null) continue;
            if (r is SkinnedMeshRenderer sk) ProcessSkinnedRenderer(sk, s);
            else if (r is MeshRenderer mr) ProcessMeshRenderer(mr, null, s);
        }
        SkinnedCount += s.Skinned;
        DeferredMade += s.Dynamic + s.Skinned;
        DeferredMs += (Perf.Now - t0) * Perf.TickMs;
        return n;
    }

    private static RayTracingSubMeshFlags[] SubmeshFlags(Material[] mats, int subMeshCount)
    {
        // At least one flag even for a zero submesh count; slots without a material are disabled,
        // so 3 submeshes with 2 materials leave the third Disabled.
        var flags = new RayTracingSubMeshFlags[Math.Max(1, subMeshCount)];
        for (var i = 0; i < flags.Length; i++)
        {
            var m = i < mats.Length ? mats[i] : null;
            flags[i] = Traceable(m) ? SubmeshOn(m) : RayTracingSubMeshFlags.Disabled;
        }
        return flags;
    }

    private void AddDynamic(Renderer source, Renderer proxy, RayTracingSubMeshFlags[] flags, Material[] mats = null, uint? mask = null, bool? twoSided = null)
    {
        // Falls back to the source's own materials when none are given.
        mats ??= source.sharedMaterials;
        var skinned = source as SkinnedMeshRenderer;
        var slot = Motion.AllocSlot();
        // Id packs the layer in the low 8 bits and the motion slot above: layer 9, slot 5 gives 9
        // | 1280 = 1289. Without an explicit mask, all-sky-wall traceable slots get SkyWallMask,
        // fixtures get EmitterMask or FixtureMask by glow, and anything else GeometryMask, each
        // passed through OrbHolderMask.
        var dyn = new DynamicProxy
        {
            Source = source, SourceTransform = source.transform, SourceObject = source.gameObject,
            Proxy = proxy, SkinnedSource = skinned, SkinnedProxy = proxy as SkinnedMeshRenderer,
            BlendShapes = skinned != null && skinned.sharedMesh != null ? skinned.sharedMesh.blendShapeCount : 0,
            Flags = flags, Id = (uint)(source.gameObject.layer | (slot << 8)), Slot = slot,
            Root = skinned != null ? (skinned.rootBone != null ? skinned.rootBone : skinned.transform) : null,
            SkinVerts = skinned != null && skinned.sharedMesh != null ? skinned.sharedMesh.vertexCount : 0,
            TwoSided = twoSided ?? mats.Any(m => Traceable(m) && SourceTwoSided(m)),
            Mask = mask ?? OrbHolderMask(source, mats.Where(Traceable).All(SourceSkyWall) ? SkyWallMask
                    : IsLightFixture(source) ? (IsGlowing(source) ? EmitterMask : FixtureMask) : GeometryMask)
        };
        dyn.CreatedFrame = Time.frameCount;
        dyn.Cutout = HasCutoutSubmesh(flags, mats);
        _dynamic.Add(dyn);
        // Displacement is tried only after the entry is in _dynamic.
        TryDisplace(dyn, mats);
        // The tracker links the proxy object back to its entry and owner.
        var tracker = proxy.gameObject.AddComponent<ProxyTracker>();
        tracker.Owner = this;
        tracker.Entry = dyn;
        // Marked dirty so the next dynamic sync picks the new proxy up.
        _dirty.Add(dyn);
    }
}
