using System.Collections.Generic;
using System.Diagnostics;
using BepInEx.Logging;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UltraRT.Bench;

namespace UltraRT;

internal sealed class EffectGeometry : System.IDisposable
{
    private readonly ManualLogSource _log;
    private readonly List<Entry> _entries = new(128);
    /// <summary>
    /// Holds the instance ID of every entry in _entries, so one renderer is never tracked twice.
    /// </summary>
    private readonly HashSet<int> _ids = new();
    private readonly List<Entry> _wanted = new(128);
    private readonly MaterialPropertyBlock _mpb = new();
    private readonly List<Vector3> _verts = new(4);
    private readonly List<Vector2> _uvs = new(4);
    private readonly List<Color32> _colors = new(4);
    private readonly List<int> _tris = new(6);
    private readonly Dictionary<Sprite, SpriteGeom> _spriteCache = new();
    // Proxies get fresh glow materials carrying the effect's tint and layout, pooled per
    // (tint, layout, texture) so that proxies with the same look share one material.
    private readonly Dictionary<MatKey, Material> _matPool = new();

    private Shader _shader;
    private RayTracingAccelerationStructure _rtas;
    private GameObject _root;
    private int _logs, _addLogs;

    public EffectGeometrySettings Settings = new();

    /// <summary>Entries currently inside the RTAS.</summary>
    public int Active { get; private set; }
    /// <summary>Entries known to the glow (in and out of the RTAS).</summary>
    public int Tracked => _entries.Count;
    private int _maxActive;
    private float _nextLog;
    private long _ticks;
    private int _frames;

    private const int ViewmodelLayer = 13;
    // Frames an entry waits after its first bake before it is added to the RTAS
    private const int AddDelay = 2;

    private static readonly RayTracingSubMeshFlags[] OneEnabled = { RayTracingSubMeshFlags.Enabled };
    private static readonly int MainTexId = Shader.PropertyToID("_MainTex");
    private static readonly int TintId = Shader.PropertyToID("_Tint");
    private static readonly int ModeId = Shader.PropertyToID("_Mode");
    private static readonly int CountId = Shader.PropertyToID("_UltraRTEffects");
    private static readonly int ParamsId = Shader.PropertyToID("_UltraRTEffectParams");
    private static readonly int PortalFxId = Shader.PropertyToID("_UltraRTPortalEffects");
    private static readonly int UseVcId = Shader.PropertyToID("_UseVC");
    private static readonly string[] NotGlows = { "rain", "heat" };

    public EffectGeometry(ManualLogSource log) { _log = log; }

    public void SetShader(Shader shader)
    {
        // Existing materials and proxies were built from the old shader, so all are dropped.
        // Entries stay tracked and rebake on their next live frame.
        if (shader == _shader) return;
        foreach (var e in _entries) ReleaseObjects(e);
        ClearMatPool();
        _shader = shader;
    }

    private void ClearMatPool()
    {
        foreach (var m in _matPool.Values)
            if (m != null) Object.Destroy(m);
        _matPool.Clear();
    }

    // Shorthand for the Alpha / Additive layouts.
    private Material PooledMaterial(Color tint, bool oneOne, Texture tex, Vector2 scale, Vector2 offset)
        => PooledMaterial(tint, oneOne ? 1 : 0, false, tex, scale, offset);

    // mode is the glow material's layout (0 Alpha, 1 Additive, 2 CutOut); noVC makes the shader ignore
    // vertex colours the source mesh does not have.
    private Material PooledMaterial(Color tint, int mode, bool noVC, Texture tex, Vector2 scale, Vector2 offset)
    {
        // A missing texture and the white texture produce the same key, so they share one
        // material.
        if (tex == null) tex = Texture2D.whiteTexture;
        var key = new MatKey
        {
            Tint = tint, Mode = mode, NoVC = noVC, Tex = tex,
            St = new(scale.x, scale.y, offset.x, offset.y),
        };
        // A pooled material destroyed elsewhere compares equal to null in Unity, so it is replaced
        // rather than returned.
        if (_matPool.TryGetValue(key, out var m) && m != null) return m;
        // Past 256 materials, the whole pool is destroyed and emptied; later lookups create fresh
        // materials.
        if (_matPool.Count > 256) ClearMatPool();
        m = new Material(_shader) { name = "UltraRT effect (pooled)", hideFlags = HideFlags.HideAndDontSave };
        m.SetColor(TintId, tint);
        m.SetFloat(ModeId, mode);
        m.SetFloat(UseVcId, noVC ? 0f : 1f);
        m.SetTexture(MainTexId, tex);
        m.SetTextureScale(MainTexId, scale);
        m.SetTextureOffset(MainTexId, offset);
        _matPool[key] = m;
        return m;
    }

    public void Track(Renderer r)
    {
        // Objects on the viewmodel layer are never tracked.
        if (r == null || _shader == null || r.gameObject.layer == ViewmodelLayer) return;
        Kind kind;
        switch (r)
        {
            case ParticleSystemRenderer: kind = Kind.Particles; break;
            case SpriteRenderer: kind = Kind.Sprite; break;
            case LineRenderer: kind = Kind.Line; break;
            case TrailRenderer: kind = Kind.Trail; break;
            default: return;
        }
        var id = r.GetInstanceID();
        if (_ids.Contains(id)) return;
        var shared = r.sharedMaterial != null ? r.sharedMaterial.name : "";
        // The match is case-insensitive on the material name or the renderer's own name. A
        // rejected renderer never enters _ids, so it is checked again on every Track call.
        foreach (var never in NotGlows)
            if (shared.IndexOf(never, System.StringComparison.OrdinalIgnoreCase) >= 0 ||
                r.name.IndexOf(never, System.StringComparison.OrdinalIgnoreCase) >= 0) return;

        var e = new Entry { R = r, Id = id, Kind = kind, Source = r.sharedMaterial };
        switch (kind)
        {
            case Kind.Particles:
                e.PSR = (ParticleSystemRenderer)r;
                e.PS = r.GetComponent<ParticleSystem>();
                // A particle renderer without a ParticleSystem is not recorded, so a later Track
                // call checks it again.
                if (e.PS == null) return;
                break;
            case Kind.Sprite: e.SR = (SpriteRenderer)r; break;
            case Kind.Line:   e.LR = (LineRenderer)r; break;
            default:          e.TR = (TrailRenderer)r; break;
        }
        _ids.Add(id);
        _entries.Add(e);
    }

    // Glow layout for a mesh effect material, -1 when it is not one of the glows we convert: outlines and
    // anything that is not a transparent blend of the kinds below. 0 Alpha, 1 Additive, 2 CutOut.
    private readonly Dictionary<Material, int> _meshModes = new();
    private int GlowMeshMode(Material m)
    {
        if (m == null || m.shader == null) return -1;
        // Results are cached per material, including -1 and the result of a thrown exception.
        if (_meshModes.TryGetValue(m, out var cached)) return cached;
        var mode = -1;
        try
        {
            var sh = m.shader.name;
            if (m.name.ToLowerInvariant().Contains("outline")) { mode = -1; }
            else if (sh == "ULTRAKILL/Master")
            {
                // Transparent without vertex lighting: destination One is additive, destination
                // OneMinusSrcAlpha with source SrcAlpha is a plain alpha blend.
                var kw = m.shaderKeywords;
                if (System.Array.IndexOf(kw, "TRANSPARENCY") >= 0
                    && System.Array.IndexOf(kw, "VERTEX_LIGHTING") < 0
                    && m.HasProperty("_SrcBlend") && m.HasProperty("_DstBlend"))
                {
                    int src = Mathf.RoundToInt(m.GetFloat("_SrcBlend")), dst = Mathf.RoundToInt(m.GetFloat("_DstBlend"));
                    // SrcAlpha with One gives 0 and One with One gives 1. SrcAlpha with
                    // OneMinusSrcAlpha gives 2; any other pair stays -1.
                    if (dst == 1) // One, additive
                        mode = src == (int)BlendMode.SrcAlpha ? 0 : src == (int)BlendMode.One ? 1 : -1;
                    else if (dst == (int)BlendMode.OneMinusSrcAlpha && src == (int)BlendMode.SrcAlpha) mode = 2;
                }
            }
            else if (sh == "ULTRAKILL/Sprites/Default" || sh == "Sprites/Default") mode = 2;
        }
        catch (System.Exception) { mode = -1; }
        _meshModes[m] = mode;
        return mode;
    }

    /// <summary>Track an enemy's glowing meshes once it is loaded: each mesh in the hierarchy whose material
    /// is one of the converted glows gets a proxy refreshed every frame.</summary>
    public void TrackEnemyHierarchy(GameObject root)
    {
        if (root == null || _shader == null || !Settings.enemyMeshes) return;
        // Only hierarchies with an EnemyIdentifier somewhere above or below the root are scanned.
        if (root.GetComponentInParent<EnemyIdentifier>(true) == null
            && root.GetComponentInChildren<EnemyIdentifier>(true) == null) return;
        if (_meshModes.Count > 4096) _meshModes.Clear();
        root.GetComponentsInChildren(true, _hierScratch);
        foreach (var r in _hierScratch)
        {
            if (r == null || r.gameObject.layer == ViewmodelLayer) continue;
            if (r is not MeshRenderer && r is not SkinnedMeshRenderer) continue;
            // Skips our own objects, which carry this suffix.
            if (r.name.EndsWith("[UltraRT]", System.StringComparison.Ordinal)) continue;
            var m = r.sharedMaterial;
            if (GlowMeshMode(m) < 0) continue;
            var id = r.GetInstanceID();
            if (_ids.Contains(id)) continue;
            var e = new Entry { R = r, Id = id, Kind = Kind.Mesh, Source = m, SMR = r as SkinnedMeshRenderer };
            e.SourceMesh = e.SMR != null ? e.SMR.sharedMesh : r.GetComponent<MeshFilter>()?.sharedMesh;
            if (e.SourceMesh == null) continue;
            _ids.Add(id);
            _entries.Add(e);
            if (_meshLogs++ < 24)
                _log.LogInfo($"Effect geometry: enemy glow mesh '{GameControl.PathOf(r.transform)}' mat '{m.name}' / '{m.shader.name}' mode {GlowMeshMode(m)}, {e.SourceMesh.vertexCount} verts");
        }
        // Cleared so the scratch list holds no references to renderers between calls.
        _hierScratch.Clear();
    }
    private int _meshLogs;

    private readonly List<Renderer> _hierScratch = new(64);

    public void Update(RayTracingAccelerationStructure rtas, Camera cam)
    {
        var started = Stopwatch.GetTimestamp();

        // The structure is per scene and recreated when one loads, and its instance list is gone with the
        // old one: nothing of ours is in the new RTAS yet.
        if (rtas != null && rtas != _rtas) SceneReset(rtas);
        var s = Settings;
        var on = s.enabled && _shader != null && rtas != null && cam != null;
        var camPos = cam != null ? cam.transform.position : Vector3.zero;

        _wanted.Clear();
        _frame++;
        for (var i = _entries.Count - 1; i >= 0; i--)
        {
            var e = _entries[i];
            // Entries idle for a while and outside the RTAS are only re-judged on a stride, so the managed
            // cost does not grow with every effect anywhere in the scene.
            if (on && e.Idle >= IdleFrames && !e.InRtas && (i + _frame) % ColdStride != 0) continue;
            // Iterating backwards makes this swap-remove sound: the last entry moved into slot i
            // has already been judged this frame, so nothing is skipped or judged twice.
            if (e.R == null) { Release(e); _entries[i] = _entries[^1]; _entries.RemoveAt(_entries.Count - 1); continue; }

            var live = on && e.R.enabled && e.R.gameObject.activeInHierarchy;
            if (live && (e.Kind == Kind.Line || e.Kind == Kind.Trail) && !s.trails) live = false;
            if (live && e.Kind == Kind.Mesh)
            {
                // An enemy mesh whose material no longer converts stops being live but stays
                // tracked.
                live = s.enemyMeshes && e.SourceMesh != null && GlowMeshMode(e.R.sharedMaterial) >= 0;
                // For example, a 100-vertex mesh counts as 25 quads against maxQuads; a mesh with
                // fewer than 4 vertices still counts as 1.
                e.Quads = live ? Mathf.Max(1, e.SourceMesh.vertexCount / 4) : 1;
            }
            // Other kinds start at 1 quad each frame; the per-kind lines below then override it.
            if (e.Kind != Kind.Mesh) e.Quads = 1;
            if (live && e.Kind == Kind.Particles)
            {
                var count = e.PS.particleCount; // one RTAS quad per alive particle
                e.Quads = count;
                // A system over maxParticles drops out entirely rather than contributing part of
                // its particles.
                live = count > 0 && count <= s.maxParticles;
            }
            // An alpha of 0.004 is about one 8-bit step, so a sprite faded to roughly zero stops
            // glowing.
            if (live && e.Kind == Kind.Sprite) live = e.SR.sprite != null && e.SR.color.a > 0.004f;
            if (live && e.Kind == Kind.Line) e.Quads = Mathf.Max(1, e.LR.positionCount);
            if (live && e.Kind == Kind.Trail) e.Quads = Mathf.Max(1, e.TR.positionCount);
            if (live)
            {
                // Distance to effects seen through a portal is measured from their own room's camera
                e.Dist = PortalView.SqrDistance(e.R.bounds.center, camPos, out e.View);
                // A maxSpriteDistance of 0 or less means sprites use maxDistance like the other
                // kinds.
                var reach = e.Kind == Kind.Sprite && s.maxSpriteDistance > 0f
                    ? Mathf.Min(s.maxDistance, s.maxSpriteDistance) : s.maxDistance;
                // Distances are compared squared; for example, a reach of 50 m admits a Dist up to
                // 2500.
                live = e.Dist <= reach * reach;
            }
            if (live) { e.Idle = 0; _wanted.Add(e); continue; }

            // Idle stops counting at IdleFrames, so it can never overflow.
            if (e.Idle < IdleFrames) e.Idle++;
            Remove(e); // no-op outside the RTAS
        }
        if (_wanted.Count > 1)
            _wanted.Sort((a, b) => a.Dist.CompareTo(b.Dist));
        // From the nearest effect out, while the instance budget and the quad budget both still fit.
        var take = 0;
        var quads = 0;
        // Taking stops at the first effect that would overflow, so one near effect with many quads
        // keeps every farther one out, even farther ones small enough to fit.
        while (take < _wanted.Count && take < s.maxInstances && quads + _wanted[take].Quads <= s.maxQuads)
            quads += _wanted[take++].Quads;
        // Drop the rest from the structure, not just from this frame's bake
        if (take < _wanted.Count)
        {
            for (var i = take; i < _wanted.Count; i++) Remove(_wanted[i]);
            _wanted.RemoveRange(take, _wanted.Count - take);
        }

        var inserted = 0;
        foreach (var e in _wanted)
        {
            try
            {
                if (!Bake(e, cam)) { Remove(e); continue; }
                if (!e.InRtas)
                {
                    // The proxy is baked for a few frames before it is added to the structure
                    if (++e.Wait < AddDelay) continue;
                    rtas.AddInstance(e.Proxy, OneEnabled, false, false, 16u, 0u);
                    e.InRtas = true;
                    if (FirstAddFrame < 0) FirstAddFrame = Time.frameCount;
                    if (_addLogs++ < 24)
                        _log.LogInfo($"Effect geometry: + {e.Kind} '{GameControl.PathOf(e.R.transform)}' mat '{(e.Source != null ? e.Source.name + "' / '" + e.Source.shader.name : "-")}' " +
                                     $"{e.Mesh.vertexCount} verts, bounds {e.Proxy.bounds.center:F1} size {e.Proxy.bounds.size:F1}, {Mathf.Sqrt(e.Dist):F1} m away");
                }
                else rtas.UpdateInstanceTransform(e.Proxy);
                // Only entries actually in the structure are counted; entries still waiting out
                // AddDelay are baked but not counted in Active.
                inserted++;
            }
            catch (System.Exception ex)
            {
                if (_logs++ < 20) _log.LogWarning($"Effect geometry: '{(e.R != null ? e.R.name : "?")}' failed: {ex.Message}");
                Remove(e);
            }
        }

        Active = inserted;
        if (inserted > _maxActive) _maxActive = inserted;
        Shader.SetGlobalInt(CountId, inserted);
        Shader.SetGlobalInt(PortalFxId, s.portalEffects ? 1 : 0);
        Shader.SetGlobalVector(ParamsId, new Vector4(
            Mathf.Max(0f, s.glow), Mathf.Clamp(s.smoothBelow, 0f, 0.55f), Mathf.Clamp01(s.roughWeight), Mathf.Max(0f, s.coverFade)));

        _ticks += Stopwatch.GetTimestamp() - started;
        _frames++;
        if (Time.realtimeSinceStartup >= _nextLog && _frames > 0)
        {
            _nextLog = Time.realtimeSinceStartup + 10f;
            if (inserted > 0 || _entries.Count > 0)
                _log.LogInfo($"Effect geometry: {inserted} instances in the RTAS now (most {_maxActive} since the last line) of {_entries.Count} glowing effects tracked, " +
                             $"{_ticks * 1000.0 / Stopwatch.Frequency / _frames:F3} ms/frame CPU");
            _maxActive = 0; _ticks = 0; _frames = 0;
        }
    }

    // Refreshes the entry's proxy mesh/material for this point in the renderer's animation
    private bool Bake(Entry e, Camera cam)
    {
        if (e.Go == null) Create(e);
        // The source material can change at runtime, and the proxy's pooled material follows it.
        if (e.R.sharedMaterial != e.Source || e.Mat == null) { e.Source = e.R.sharedMaterial; ConfigureMaterial(e); }
        var src = e.R.transform;

        if (e.Kind == Kind.Mesh)
        {
            // This runs on every bake, but with a pooled material it costs only a dictionary
            // lookup.
            ConfigureMaterial(e); // transparency and source keywords can land after adoption
            if (e.SMR != null)
            {
                // Posed by the rig every frame
                e.SMR.BakeMesh(e.Mesh, true);
                if (e.Mesh.vertexCount < 3) return false;
                e.Go.transform.SetPositionAndRotation(src.position, src.rotation);
                e.Go.transform.localScale = Vector3.one;
            }
            else
            {
                e.Go.transform.SetPositionAndRotation(src.position, src.rotation);
                e.Go.transform.localScale = src.lossyScale;
            }
            return true;
        }

        if (e.Kind == Kind.Sprite)
        {
            var sr = e.SR;
            var color = (Color32)sr.color;
            // The sprite mesh is rebuilt only when the sprite, tint or flips change.
            if (sr.sprite != e.Sprite || !color.Equals(e.SpriteColor) || sr.flipX != e.SpriteFlipX || sr.flipY != e.SpriteFlipY)
                BuildSprite(e, color);
            // An animated sprite may swap its texture through a property block
            Texture tex = null;
            // GetPropertyBlock overwrites the shared _mpb, which holds only this sprite's block
            // until the next call.
            if (sr.HasPropertyBlock()) { sr.GetPropertyBlock(_mpb); tex = _mpb.GetTexture(MainTexId); }
            var animatedTex = tex != null ? tex : e.Sprite.texture;
            var src2 = e.Source;
            var baked = src2 != null ? LitParticles.EffectTint(src2) : Color.white;
            var oneOne = src2 != null && LitParticles.EffectSrcOne(src2);
            var mat = PooledMaterial(baked, oneOne, animatedTex, Vector2.one, Vector2.zero);
            if (e.Mat != mat) { e.Mat = mat; e.Proxy.sharedMaterial = mat; }

            e.Go.transform.SetPositionAndRotation(src.position, src.rotation);
            e.Go.transform.localScale = src.lossyScale;
            return e.Mesh.vertexCount > 0;
        }

        var bakeCam = BakeCamera(e, cam);
        if (e.Kind == Kind.Particles) e.PSR.BakeMesh(e.Mesh, bakeCam, true);
        else if (e.Kind == Kind.Line) e.LR.BakeMesh(e.Mesh, bakeCam, true);
        else e.TR.BakeMesh(e.Mesh, bakeCam, true);
        if (e.Mesh.vertexCount < 3) return false;
        e.Mesh.RecalculateBounds();

        var local = e.Mesh.bounds;
        var world = e.R.bounds;
        // Detected once per entry and kept until ReleaseObjects resets Space to -1. Ties go to
        // world space, then to position-relative.
        if (e.Space < 0)
        {
            // Whichever way makes the baked bounds lie on the source's bounds: raw world,
            // parent-position-relative, or fully parented.
            var dBox = (local.center - world.center).sqrMagnitude;
            var dPos = (local.center + src.position - world.center).sqrMagnitude;
            var dPar = (src.TransformPoint(local.center) - world.center).sqrMagnitude;
            // For example, if the baked centre is (0,1,0), the source sits at (10,0,0) and the
            // renderer's bounds centre is (10,1,0), then dPos is 0 and the proxy is placed at the
            // source's position with no rotation.
            e.Space = dBox <= dPos && dBox <= dPar ? 0 : dPos <= dPar ? 1 : 2;
            if (_logs++ < 12)
                _log.LogInfo($"Effect geometry: {e.Kind} '{GameControl.PathOf(src)}' mat '{(e.Source != null ? e.Source.name : "-")}' " +
                             $"{e.Mesh.vertexCount} verts, baked in {(e.Space == 0 ? "world" : e.Space == 1 ? "position-relative" : "local")} space " +
                             $"(offsets {Mathf.Sqrt(dBox):F2} / {Mathf.Sqrt(dPos):F2} / {Mathf.Sqrt(dPar):F2} m)");
        }
        var t = e.Go.transform;
        if (e.Space == 0) { t.SetPositionAndRotation(Vector3.zero, Quaternion.identity); t.localScale = Vector3.one; }
        else if (e.Space == 1) { t.SetPositionAndRotation(src.position, Quaternion.identity); t.localScale = Vector3.one; }
        else { t.SetPositionAndRotation(src.position, src.rotation); t.localScale = src.lossyScale; }
        return true;
    }

    // The renderer draws billboards from the camera it is baked with. For effects seen through a portal a
    // camera copying that view stands in; otherwise the world camera is used.
    private Camera _viewCam;
    /// <summary>
    /// -2 differs from -1, which means no view, and from every view index, so the first use always
    /// copies.
    /// </summary>
    private int _viewCamFor = -2; // view whose camera the replica is currently copying
    private int _viewCamFrame = -1;

    private Camera BakeCamera(Entry e, Camera cam)
    {
        if (e.View < 0 || e.View >= PortalView.Points.Count
            || e.View >= PortalView.Forwards.Count || e.View >= PortalView.Ups.Count) return cam;
        var f = PortalView.Forwards[e.View];
        var u = PortalView.Ups[e.View];
        // A near-zero forward or up vector would not give a usable LookRotation, so the world
        // camera is used instead.
        if (f.sqrMagnitude < 1e-6f || u.sqrMagnitude < 1e-6f) return cam;
        if (_viewCam == null)
        {
            var go = new GameObject("UltraRT effect view [UltraRT]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(go);
            _viewCam = go.AddComponent<Camera>();
            _viewCam.enabled = false;
            _viewCamFor = -2;
        }
        // Copied once per view per frame
        if (_viewCamFor != e.View || _viewCamFrame != _frame)
        {
            _viewCamFor = e.View;
            _viewCamFrame = _frame;
            _viewCam.transform.SetPositionAndRotation(PortalView.Points[e.View], Quaternion.LookRotation(f, u));
            _viewCam.fieldOfView = cam.fieldOfView;
            _viewCam.aspect = cam.aspect;
            _viewCam.nearClipPlane = cam.nearClipPlane;
            _viewCam.farClipPlane = cam.farClipPlane;
        }
        return _viewCam;
    }

    // The sprite's own mesh with UVs, colours and flips applied
    private void BuildSprite(Entry e, Color32 c)
    {
        var sr = e.SR;
        var sprite = sr.sprite;
        e.Sprite = sprite; e.SpriteColor = c;
        e.SpriteFlipX = sr.flipX; e.SpriteFlipY = sr.flipY;
        _verts.Clear(); _uvs.Clear(); _colors.Clear(); _tris.Clear();

        if (!_spriteCache.TryGetValue(sprite, out var g))
        {
            // Past 2048 sprites the cache is emptied and refilled on demand.
            if (_spriteCache.Count > 2048) _spriteCache.Clear();
            g = new SpriteGeom
            {
                Verts = sprite.vertices,
                Uvs = sprite.uv,
                Tris = sprite.triangles,
            };
            _spriteCache[sprite] = g;
        }
        var verts = g.Verts;
        var uvs = g.Uvs;
        var tris = g.Tris;
        // Flipping mirrors vertex positions around the sprite's pivot and leaves the UVs
        // unchanged.
        var ox = sr.flipX ? -1f : 1f;
        var oy = sr.flipY ? -1f : 1f;
        for (var i = 0; i < verts.Length; i++)
        {
            _verts.Add(new Vector3(verts[i].x * ox, verts[i].y * oy, 0f));
            _uvs.Add(uvs[i]);
            _colors.Add(c);
        }
        for (var i = 0; i < tris.Length; i++) _tris.Add(tris[i]);
        e.Mesh.Clear();
        e.Mesh.SetVertices(_verts);
        e.Mesh.SetUVs(0, _uvs);
        e.Mesh.SetColors(_colors);
        e.Mesh.SetTriangles(_tris, 0);
        e.Mesh.RecalculateBounds();
    }

    private void Create(Entry e)
    {
        if (_root == null)
        {
            _root = new GameObject("UltraRT effects [UltraRT]") { hideFlags = HideFlags.HideAndDontSave };
            Object.DontDestroyOnLoad(_root);
        }
        e.Mesh = new Mesh { name = "UltraRT effect", hideFlags = HideFlags.HideAndDontSave };
        e.Mesh.MarkDynamic();
        e.Go = new GameObject(e.R.name + " (effect) [UltraRT]") { hideFlags = HideFlags.HideAndDontSave };
        e.Go.transform.SetParent(_root.transform, false);
        // Baked proxies use their own mesh; a static enemy mesh is used as is and only follows its transform.
        var keepsMesh = e.Kind != Kind.Mesh || e.SMR != null;
        // A static enemy mesh shares the source mesh, so it takes the source's lossyScale in Bake.
        // Skinned meshes and the other kinds are rebaked into e.Mesh, which is why they need
        // DynamicGeometry.
        e.Go.AddComponent<MeshFilter>().sharedMesh = keepsMesh ? e.Mesh : e.SourceMesh;
        e.Proxy = e.Go.AddComponent<MeshRenderer>();
        e.Proxy.shadowCastingMode = ShadowCastingMode.Off;
        e.Proxy.receiveShadows = false;
        // The proxy exists only for the ray-tracing structure and is never drawn by cameras.
        e.Proxy.forceRenderingOff = true;
        e.Proxy.rayTracingMode = keepsMesh ? RayTracingMode.DynamicGeometry : RayTracingMode.DynamicTransform;
        ConfigureMaterial(e);
    }

    // The proxy wears a pooled glow material built from the source material's tint, layout and texture.
    private void ConfigureMaterial(Entry e)
    {
        var src = e.Source;
        if (e.Proxy == null || _shader == null) return;
        if (e.Kind == Kind.Mesh)
        {
            // A material that no longer converts falls back to the Alpha layout here.
            var mode = Mathf.Max(0, GlowMeshMode(src));
            var tint = src != null && src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            var hasMain = src != null && src.HasProperty(MainTexId);
            // A mesh without vertex colours is shaded as if they were white
            var noVC = e.SourceMesh == null || !e.SourceMesh.HasVertexAttribute(VertexAttribute.Color);
            var mat = PooledMaterial(tint, mode, noVC,
                hasMain ? src.mainTexture : null,
                hasMain ? src.mainTextureScale : Vector2.one,
                hasMain ? src.mainTextureOffset : Vector2.zero);
            if (e.Mat != mat) { e.Mat = mat; e.Proxy.sharedMaterial = mat; }
            return;
        }
        var c = src != null ? LitParticles.EffectTint(src) : Color.white;
        var oneOne = src != null && LitParticles.EffectSrcOne(src);
        Texture texture = Texture2D.whiteTexture;
        var texScale = Vector2.one;
        var texOffset = Vector2.zero;
        // Sprites take their texture at bake time
        if (e.Kind != Kind.Sprite && src != null && src.HasProperty(MainTexId))
        {
            texture = src.mainTexture != null ? src.mainTexture : Texture2D.whiteTexture;
            texScale = src.mainTextureScale;
            texOffset = src.mainTextureOffset;
        }
        e.Mat = PooledMaterial(c, oneOne, texture, texScale, texOffset);
        e.Proxy.sharedMaterial = e.Mat;
    }

    private void Remove(Entry e)
    {
        if (e.InRtas && _rtas != null && e.Proxy != null)
        {
            try { _rtas.RemoveInstance(e.Proxy); } catch (System.Exception) { }
        }
        e.InRtas = false;
        e.Wait = 0;
    }

    private void Release(Entry e)
    {
        ReleaseObjects(e);
        _ids.Remove(e.Id);
    }

    // Leaves the entry tracked but not baked; the next frame it is live again rebakes from scratch
    private void ReleaseObjects(Entry e)
    {
        // Remove runs before the proxy is destroyed, because it needs the proxy to take the
        // instance out of the structure.
        Remove(e);
        e.Sprite = null;
        e.Space = -1;
        if (e.Go != null) Object.Destroy(e.Go);
        if (e.Mesh != null) Object.Destroy(e.Mesh);
        e.Go = null; e.Mesh = null; e.Mat = null; e.Proxy = null;
    }

    /// <summary>
    /// Old entries are not removed from the previous structure; it is gone. Clearing InRtas and
    /// Wait makes each proxy wait AddDelay again before it enters the new one.
    /// </summary>
    public void SceneReset(RayTracingAccelerationStructure next = null)
    {
        foreach (var e in _entries)
        {
            e.InRtas = false;
            e.Wait = 0;
        }
        _rtas = next;
        FirstAddFrame = -1;
        Active = 0;
        Shader.SetGlobalInt(CountId, 0);
    }

    /// <summary>
    /// Stops tracking everything; unlike Dispose, the material pool, view camera and root object
    /// are kept.
    /// </summary>
    public void Clear()
    {
        foreach (var e in _entries) Release(e);
        _entries.Clear();
        _ids.Clear();
        _wanted.Clear();
        _rtas = null;
        Active = 0;
        Shader.SetGlobalInt(CountId, 0);
    }

    public void Dispose()
    {
        Clear();
        ClearMatPool();
        if (_viewCam != null) Object.Destroy(_viewCam.gameObject);
        _viewCam = null;
        if (_root != null) Object.Destroy(_root);
        _root = null;
    }

    // Frame of the first proxy added to the RTAS; reset on scene change because the RTAS is recreated
    // per scene.
    public static int FirstAddFrame = -1;
    // Own frame counter for strided re-judging, incremented where Update actually runs
    private int _frame;
    // Idle entries outside the RTAS are re-judged once in this many frames
    private const int ColdStride = 12;
    // Frames without being live before an entry counts as idle
    private const int IdleFrames = 90;

    private sealed class Entry
    {
        public Renderer R;
        public int Id;
        public Kind Kind;
        public ParticleSystem PS;
        public ParticleSystemRenderer PSR;
        public SpriteRenderer SR;
        public LineRenderer LR;
        public TrailRenderer TR;
        public SkinnedMeshRenderer SMR;
        public Mesh SourceMesh;
        public Material Source;
        public Mesh Mesh;
        public GameObject Go;
        public MeshRenderer Proxy;
        public Material Mat;
        public bool InRtas;
        public int Wait;
        public Sprite Sprite;
        public Color32 SpriteColor;
        public bool SpriteFlipX;
        public bool SpriteFlipY;
        public float Dist;
        public int Quads;
        public int Idle;
        /// <summary>
        /// -1 means the world camera is used and distances are measured from it.
        /// </summary>
        public int View = -1;
        /// <summary>
        /// -1 undetected, 0 world, 1 relative to the source's position, 2 the source's full
        /// transform.
        /// </summary>
        public int Space = -1;
    }

    private struct MatKey : System.IEquatable<MatKey>
    {
        /// <summary>
        /// Stored as Color32, so tints that differ by less than one 8-bit step share a material.
        /// </summary>
        public Color32 Tint;
        public int Mode;
        public bool NoVC;
        /// <summary>
        /// Compared by reference, so equal-looking copies of a texture get separate materials.
        /// </summary>
        public Texture Tex;
        public Vector4 St;

        public bool Equals(MatKey o) =>
            Tint.r == o.Tint.r && Tint.g == o.Tint.g && Tint.b == o.Tint.b && Tint.a == o.Tint.a
            && Mode == o.Mode && NoVC == o.NoVC && ReferenceEquals(Tex, o.Tex) && St == o.St;

        public override bool Equals(object o) => o is MatKey k && Equals(k);

        public override int GetHashCode()
        {
            var h = (Tint.r | Tint.g << 8 | Tint.b << 16 | Tint.a << 24) ^ Mode * 0x5A5A5A5A ^ (NoVC ? 0x01234567 : 0);
            if (Tex != null) h = h * 31 + Tex.GetInstanceID();
            return h * 31 + St.GetHashCode();
        }
    }

    private enum Kind
    {
        Particles,
        Sprite,
        Line,
        Trail,
        Mesh,
    }

    private struct SpriteGeom
    {
        public Vector2[] Verts;
        public Vector2[] Uvs;
        public ushort[] Tris;
    }
}
