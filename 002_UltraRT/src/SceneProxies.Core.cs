using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Tears the traced scene down: the game's renderers get their own state back, then every
    /// acceleration structure, proxy object, mesh, material and buffer made for the scene goes.
    /// </summary>
    public void Dispose()
    {
        RestoreOrbShells();
        RestorePlayerAnimatorCulling();
        // DisposePortals also restores the raster trim.
        DisposePortals();
        DisposeCutoutRtas();
        DisposeVeils();
        DisposeTransparents();
        DisposeLava();
        DisposeCaustics();
        DisposeDisplaced();
        DisposeStatic();
        DisposeSync();
        DisposeWarmHitGroups();
        Rtas?.Dispose();
        Rtas = null;
        foreach (var go in _proxyObjects)
            if (go != null) Object.Destroy(go);
        _proxyObjects.Clear();
        _dynamic.Clear();
        _active.Clear();
        _dirty.Clear();
        _known.Clear();
        _deferred.Clear();
        _reAddQueue.Clear();
        _meshesInRtas.Clear();
        DestroyValues(_materialCache);
        DestroyValues(_playerMaterialCache);
        DestroyValues(_atlasVariants);
        DestroyValues(_atlasPartVariants);
        DestroyValues(_pathGlowProxies);
        if (_disabledMaterial != null) Object.Destroy(_disabledMaterial);
        Maps.Dispose();
        Motion.Dispose();
    }

    private static void DestroyValues<K>(Dictionary<K, Material> cache)
    {
        foreach (var m in cache.Values)
            if (m != null) Object.Destroy(m);
        cache.Clear();
    }

    /// <summary>The proxy material made for a game material, or null before one exists.</summary>
    public Material ProxyMaterialOf(Material src)
        => src != null && _materialCache.TryGetValue(src, out var proxy) && proxy != null ? proxy : null;

    // ---- cutout structure (DLSS RR's cutout pass) -------------------------------------------
    // Alpha-tested proxies near the view, in their own acceleration structure: only their
    // cutout submeshes are traced (with any-hit), so the pass finds the texels a cutout hides.

    public RayTracingAccelerationStructure CutoutRtas { get; private set; }
    /// <summary>1 when some cutout instance is in view this frame, else 0 (UpdateCutouts stops at the first).</summary>
    public int CutoutsInView { get; private set; }
    public int CutoutInstances => _cutIn.Count;

    /// <summary>Alpha-tested proxy material: the proxy's own _AlphaTest flag.</summary>
    private static bool ProxyAlphaTested(Material m)
        => m != null && m.HasProperty(IdAlphaTestProp) && m.GetFloat(IdAlphaTestProp) > 0.5f;

    /// <summary>Whether any enabled submesh of an instance draws with an alpha-tested proxy material.</summary>
    private static bool HasCutoutSubmesh(RayTracingSubMeshFlags[] flags, Material[] mats)
    {
        if (flags == null || mats == null) return false;
        for (int i = 0; i < flags.Length && i < mats.Length; i++)
            if (flags[i] != RayTracingSubMeshFlags.Disabled && ProxyAlphaTested(mats[i])) return true;
        return false;
    }

    /// <summary>A static part: its shown submeshes stand in for the flags.</summary>
    private void CutKeep(Renderer proxy, Mesh mesh, bool[] shown, RayTracingSubMeshFlags[] defaultFlags, bool cull, bool ccw, uint id, bool smear)
    {
        if (shown == null) return;
        var flags = new RayTracingSubMeshFlags[shown.Length];
        for (int i = 0; i < shown.Length; i++) flags[i] = shown[i] ? RayTracingSubMeshFlags.Enabled : RayTracingSubMeshFlags.Disabled;
        CutKeep(proxy, mesh, flags, defaultFlags, cull, ccw, id, smear);
    }

    /// <summary>
    /// Keeps a proxy in the cutout structure for this frame: its enabled alpha-tested submeshes
    /// trace with any-hit, the others keep defaultFlags (opaque occluders) or are left out. The
    /// instance is re-added when its mesh or flags change; a smeared (moving) one follows its
    /// transform every frame.
    /// </summary>
    private void CutKeep(Renderer proxy, Mesh mesh, RayTracingSubMeshFlags[] flags, RayTracingSubMeshFlags[] defaultFlags, bool cull, bool ccw, uint id, bool smear)
    {
        if (proxy == null || mesh == null || flags == null) return;
        var mats = proxy.sharedMaterials;
        int n = Mathf.Min(mesh.subMeshCount, flags.Length);
        var cut = new RayTracingSubMeshFlags[mesh.subMeshCount];
        int key = (cull ? 1 : 0) | (ccw ? 2 : 0);
        bool any = false;
        for (int i = 0; i < cut.Length; i++)
        {
            bool on = i < n && flags[i] != RayTracingSubMeshFlags.Disabled;
            if (on && i < mats.Length && ProxyAlphaTested(mats[i]))
            {
                cut[i] = RayTracingSubMeshFlags.Enabled;
                any = true;
            }
            else cut[i] = on && defaultFlags != null && i < defaultFlags.Length ? defaultFlags[i] : RayTracingSubMeshFlags.Disabled;
            key = key * 31 + (int)cut[i];
        }
        // Without a cutout submesh the entry stays unseen and the sweep removes it.
        if (!any) return;
        if (_cutIn.TryGetValue(proxy, out var e) && e.Mesh == mesh && Equals(e.Key, key))
        {
            e.Seen = true;
            if (e.Dynamic) CutoutRtas.UpdateInstanceTransform(proxy);
            return;
        }
        if (e != null)
        {
            try { CutoutRtas.RemoveInstance(proxy); } catch (Exception) { }
        }
        CutoutRtas.AddInstance(proxy, cut, cull, ccw, 0xFFu, id);
        _cutIn[proxy] = new CutEntry { Mesh = mesh, Key = key, Dynamic = smear, Seen = true };
    }

    /// <summary>
    /// Whether a cutout proxy lies within CutoutRange and the view frustum. Bounds are cached; a
    /// moving entry (temporalsOnly: a dynamic proxy on its turn) re-reads them.
    /// </summary>
    private bool CutoutInView(Renderer r, Vector3 cam, bool temporalsOnly)
    {
        if (r == null) return false;
        if (temporalsOnly || !_cutBounds.TryGetValue(r, out var b)) _cutBounds[r] = b = r.bounds;
        return b.SqrDistance(cam) <= CutoutRange * CutoutRange && GeometryUtility.TestPlanesAABB(_cutPlanes, b);
    }

    /// <summary>One-line summary of the cutout side of the scene, for the build and periodic logs.</summary>
    public string CutoutAudit()
    {
        int dynamicCutouts = 0, staticParts = 0;
        foreach (var d in _active) if (d.Cutout && d.Visible) dynamicCutouts++;
        foreach (var g in _groups)
            foreach (var part in g.Parts)
                if (part != null && part.HasCutout) staticParts++;
        int moving = 0;
        foreach (var e in _cutIn.Values) if (e.Dynamic) moving++;
        return $"Cutouts: {AlphaTestedMaterials} alpha-tested proxy materials; {dynamicCutouts} visible dynamic proxies and " +
               $"{staticParts} static parts with a cutout submesh; cutout RTAS {(CutoutRtas != null ? $"{_cutIn.Count} instances ({moving} moving), {CutoutsInView} in view" : "not built")}";
    }
}
