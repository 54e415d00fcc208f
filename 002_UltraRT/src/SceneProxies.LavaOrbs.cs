using System;
using System.Collections.Generic;
using System.Linq;

using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

// Held-item viewmodel mirrors: each frame a copy of the held item is placed at the player's hand
// with the item's rotation and in-hand scale, and its visible parts follow the item's current
// shared materials and property blocks.
internal sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Places one mirror per call: scale first, then rotation and position, then each part's
    /// visibility, materials and property block.
    /// </summary>
    private void PlaceHeldMirror(HeldMirror m)
    {
        // Without the root, the item or the hand there is nothing to place against, so the copy is
        // left where it last was.
        if (m.Root == null || m.Item == null || _playerLeftHand == null)
            return;

        Transform item = m.Item.transform;
        Transform root = m.Root.transform;

        // Copy localScale = item world scale / hand world scale.
        Vector3 iw = HeldScale(m, item.lossyScale);
        Vector3 hw = _playerLeftHand.lossyScale;
        // The item's world scale comes from `HeldScale` and is divided per axis by the hand's
        // world scale. For example, an item scale of 0.5 under a hand scale of 2 gives a local
        // scale of 0.25.
        Vector3 scale = new Vector3(SafeDiv(iw.x, hw.x), SafeDiv(iw.y, hw.y), SafeDiv(iw.z, hw.z));
        // Each transform write is guarded by a comparison, so a copy that has not moved is not
        // written again.
        if (root.localScale != scale) root.localScale = scale;

        // Copy position = held point at the hand - item world rotation * CentreLocal * item world scale,
        // rotation = item world rotation.
        Quaternion rot = item.rotation;
        // Subtracting the rotated and scaled `CentreLocal` puts that point of the copy on the held
        // point, not its pivot.
        Vector3 pos = _playerLeftHand.TransformPoint(PlayerHeldOffset) - rot * Vector3.Scale(m.CentreLocal, iw);
        if (root.rotation != rot) root.rotation = rot;
        if (root.position != pos) root.position = pos;

        // Copy every visible part at the same transform with the item's current shared materials.
        foreach ((Renderer src, MeshRenderer part) in m.Parts)
        {
            // A source or copy that has been destroyed is skipped, and the rest of the parts still
            // update.
            if (src == null || part == null)
                continue;
            // A part counts as visible only if its renderer is enabled and its object is active in
            // the hierarchy. Copies of hidden parts are deactivated and keep their stale materials
            // until they show again.
            bool visible = src.enabled && src.gameObject.activeInHierarchy;
            if (part.gameObject.activeSelf != visible)
                part.gameObject.SetActive(visible);
            if (!visible)
                continue;
            // The two reused lists avoid allocating every frame. A new material array is assigned
            // only when the lists differ in length or in any slot by reference.
            src.GetSharedMaterials(_heldSrcMats);
            part.GetSharedMaterials(_heldCopyMats);
            bool same = _heldSrcMats.Count == _heldCopyMats.Count;
            for (int i = 0; same && i < _heldSrcMats.Count; i++)
                same = ReferenceEquals(_heldSrcMats[i], _heldCopyMats[i]);
            if (!same)
                part.sharedMaterials = _heldSrcMats.ToArray();
            // The source's property block is copied across. If the source has none, a block left
            // on the copy is cleared with `null`.
            if (src.HasPropertyBlock())
            {
                src.GetPropertyBlock(_heldBlock);
                part.SetPropertyBlock(_heldBlock);
            }
            else if (part.HasPropertyBlock())
                part.SetPropertyBlock(null);
        }

        // Logs at most three times in all, and only on frames that are multiples of 120.
        if (_heldItemLogs < 3 && Time.frameCount % 120 == 0)
        {
          _heldItemLogs++;
          Camera mainCam = Camera.main;
          _log.LogInfo($"V1 held item: '{m.Item.name}' copy at {root.position:F2} (hand {_playerLeftHand.position:F2}{(mainCam != null ? $", camera {mainCam.transform.position:F2}" : "")}), " +
            $"scale {root.lossyScale:F3}, viewmodel item at {item.position:F2} scale {item.lossyScale:F3}");
        }
    }

    // Lava visibility
    private bool LavaHidden(DynamicProxy d) => !Lava.active && _lavaProxies.Contains(d);
    public static bool IsLavaProxy(Material m) => m != null && LavaProxies.Contains(m);
    public int LavaCount => _lava.Count;
    public int LavaVersion { get; private set; }

    // The lava sources that should emit this frame (proxy alive and visible).
    // Caller owns the list.
    public void ActiveLava(List<(Bounds bounds, Color emission)> output)
    {
        // The output is cleared first, so a caller can reuse one list every frame.
        output.Clear();
        foreach (LavaEntry lv in _lava)
            if (lv.Proxy.Visible && lv.Source != null)
            {
                // Emission is `_Color` plus `_GameEmissive` of the first non-null proxy material,
                // or white if there is none. With `VERTEX_LIGHTING` the proxy's `_Color` is black,
                // so only the game emissive term adds in.
                Material m = lv.Materials.FirstOrDefault(x => x != null);
                Color e = m != null ? m.GetColor("_Color") + m.GetColor("_GameEmissive") : Color.white;
                output.Add((lv.Source.bounds, e));
            }
    }

    /// <summary>
    /// Returns true only when a proxy was created and registered. Disabled lava, a missing shader,
    /// no lava material and static batching all return false.
    /// </summary>
    private bool TryAddLava(MeshRenderer r, Mesh mesh)
    {
        if (!Lava.enabled || LavaShader == null) return false;
        Material[] mats = r.sharedMaterials;
        if (!mats.Any(LavaClassifier.IsLava)) return false; // Not a lava mesh

        // Static-batched renderers are counted and logged but not traced.
        if (r.isPartOfStaticBatch)
        {
            _lavaStatic++;
            if (_lavaLog.Count < 40)
                _lavaLog.Add($"  skipped static-batched '{GameControlPath(r.transform)}' mat '{mats.First(LavaClassifier.IsLava).name}'");
            return false;
        }

        // There is at least one flag slot even for a mesh that reports zero submeshes. Submesh j
        // takes material j, and slots beyond the material array get `null`.
        RayTracingSubMeshFlags[] flags = new RayTracingSubMeshFlags[Math.Max(1, mesh.subMeshCount)];
        Material[] traced = new Material[flags.Length];
        Material[] own = new Material[flags.Length];
        bool any = false;
        for (int j = 0; j < flags.Length; j++)
        {
            Material m = j < mats.Length ? mats[j] : null;
            bool lava = LavaClassifier.IsLava(m);
            // Only lava submeshes are traced. Each gets its own proxy material, and the others are
            // disabled and given `_disabledMaterial`.
            flags[j] = lava ? RayTracingSubMeshFlags.Enabled : RayTracingSubMeshFlags.Disabled;
            if (lava)
            {
                own[j] = LavaProxyMaterial(m);
                any = true;
            }
            traced[j] = lava ? own[j] : _disabledMaterial;
        }
        if (!any)
            return false;

        // `own` keeps just the lava proxy materials, with `null` in the non-lava slots, so that
        // `UpdateLava` and `DisposeLava` touch only materials this code created.
        MeshRenderer copy = CreateMeshProxy(r.name + " (lava) [UltraRT]", r.transform, mesh, traced);
        AddDynamic(r, copy, flags, null, LavaMask, false);
        // AddDynamic just appended this source's proxy — pair it by index, not by renderer order.
        _lava.Add(new LavaEntry { Source = r, Proxy = _dynamic[^1], Materials = own });
        _lavaProxies.Add(_dynamic[^1]);
        if (_lavaLog.Count < 40)
        {
            Material m = mats.First(LavaClassifier.IsLava);
            _lavaLog.Add($"  '{GameControlPath(r.transform)}' mat '{m.name}' layer {r.gameObject.layer} at {r.bounds.center:F1} size {r.bounds.size:F1}"
                + (r.gameObject.activeInHierarchy ? "" : " (inactive)") + (r.GetComponent("ScrollingTexture") != null ? " scrolling" : ""));
        }
        return true;
    }

    // Textured emissive variant of a lava material: its own albedo, tint scaled by the colour's alpha
    // and opacity, albedo used as emission, scroll speed matching the source.
    private Material LavaProxyMaterial(Material src)
    {
        // Each call makes a new material, so every lava submesh of every renderer gets its own
        // instance and its own scroll offset.
        Material m = new(LavaShader) { name = src.name + " [UltraRT lava]" };
        // Usage is the colour's alpha times `_Opacity`. For example, `_Color` (1, 0.5, 0.2, 0.8)
        // with `_Opacity` 0.5 gives a usage of 0.4 and a tint of (0.4, 0.2, 0.08, 1).
        float usage = src.HasProperty("_Color") ? src.GetColor("_Color").a : 1f;
        if (src.HasProperty("_Opacity"))
            usage *= src.GetFloat("_Opacity");
        if (src.HasProperty("_MainTex"))
        {
            Texture tex = Tex2D(src, "_MainTex");
            if (tex != null)
            {
                m.SetTexture("_MainTex", tex);
                m.SetTextureScale("_MainTex", src.GetTextureScale("_MainTex"));
                m.SetTextureOffset("_MainTex", src.GetTextureOffset("_MainTex"));
            }
        }
        bool lit = src.IsKeywordEnabled("VERTEX_LIGHTING");
        Color brightness = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
        m.SetColor("_Color", lit ? Color.black : new Color(brightness.r * usage, brightness.g * usage, brightness.b * usage, 1f));
        if (src.IsKeywordEnabled("EMISSIVE") && src.HasProperty("_EmissiveColor"))
        {
            if (src.HasProperty("_EmissiveTex"))
            {
                Texture tex = Tex2D(src, "_EmissiveTex");
                if (tex != null)
                {
                    m.SetTexture("_EmissiveTex", tex);
                    m.SetTextureScale("_EmissiveTex", src.GetTextureScale("_EmissiveTex"));
                    m.SetTextureOffset("_EmissiveTex", src.GetTextureOffset("_EmissiveTex"));
                }
            }
            Color e = src.GetColor("_EmissiveColor") * (src.HasProperty("_EmissiveIntensity") ? src.GetFloat("_EmissiveIntensity") : 1f) * usage;
            m.SetColor("_GameEmissive", new Color(e.r, e.g, e.b, 1f));
        }
        m.SetColor("_EmissiveColor", Color.white);
        // The floor of 0.0001 keeps the intensity above zero even when the glow setting is zero or
        // negative.
        m.SetFloat("_EmissiveIntensity", Mathf.Max(0.0001f, Lava.glow));
        m.SetFloat("_UseAlbedoAsEmissive", 1f);
        if (src.HasProperty("_ScrollSpeed"))
            m.SetVector("_ScrollSpeed", src.GetVector("_ScrollSpeed"));
        m.SetFloat("_MatClass", 21f);
        // Adding the material to the static `LavaProxies` set is what lets `IsLavaProxy` recognise
        // it. `DisposeLava` removes it again.
        LavaProxies.Add(m);
        return m;
    }

    // Per-frame: re-mark the proxies when lava is toggled, push scroll offsets, time and glow,
    // and publish the visibility signature.
    public void UpdateLava()
    {
        // Nothing is pushed and `LavaVersion` stays put while no lava is registered.
        if (_lava.Count == 0)
            return;
        // Toggling lava marks every lava proxy dirty once, on the frame the setting changes, not
        // every frame.
        if (Lava.active != _lavaActive)
        {
            _lavaActive = Lava.active;
            foreach (LavaEntry lv in _lava)
                MarkDirty(lv.Proxy);
        }
        // The block is created lazily and reused as a read buffer for the source's property block.
        _lavaBlock ??= new MaterialPropertyBlock();
        float now = Time.timeSinceLevelLoad;
        float glow = Mathf.Max(0.0001f, Lava.glow);
        int mask = 0;
        for (int i = 0; i < _lava.Count; i++)
        {
            LavaEntry lv = _lava[i];
            if (!lv.Proxy.Visible || lv.Source == null)
                continue;
            // The mask is a rolling hash of the visible entry indices in order, and it wraps on
            // overflow under C#'s default unchecked arithmetic. For example, visible entries 0 and
            // 2 give 1, then 1 × 31 + 3 = 34.
            mask = mask * 31 + i + 1;
            Vector4 offset = Vector4.zero;
            // The scroll offset comes from the source's property block, or zero if it has none.
            // Hidden entries are skipped, so their materials keep their last values.
            if (lv.Source.HasPropertyBlock())
            {
                lv.Source.GetPropertyBlock(_lavaBlock);
                offset = _lavaBlock.GetVector(ScrollOffsetId);
            }
            foreach (Material m in lv.Materials)
            {
                if (m == null)
                    continue;
                m.SetVector(ScrollOffsetId, offset);
                m.SetFloat(ScrollTimeId, now);
                m.SetFloat(EmissiveIntensityId, glow);
            }
        }
        // `LavaVersion` goes up only when the set of visible emitters changes, so consumers can
        // rebuild when it does.
        if (mask != _lavaVisibleMask)
        {
            _lavaVisibleMask = mask;
            LavaVersion++;
        }
    }

    /// <summary>
    /// Logs only if some lava was traced or skipped. The detail lines are cleared once written, so
    /// each batch is printed only once.
    /// </summary>
    private void LogLava()
    {
        if (_lava.Count + _lavaStatic != 0)
        {
            _log.LogInfo($"Lava surfaces: {_lava.Count} renderers traced as emitters (mask 0x{LavaMask:X2}), " +
                $"skipped static-batched {_lavaStatic}{(LavaShader == null ? " (lava shader missing)" : "")}");
            foreach (string line in _lavaLog) _log.LogInfo(line);
            _lavaLog.Clear();
        }
    }

    /// <summary>
    /// Destroys only the lava proxy materials and unregisters them. `LavaVersion` goes up so
    /// consumers see an empty lava set.
    /// </summary>
    private void DisposeLava()
    {
        foreach (LavaEntry lv in _lava)
            foreach (Material m in lv.Materials)
                if (m != null)
                {
                    LavaProxies.Remove(m);
                    UnityEngine.Object.Destroy(m);
                }
        _lava.Clear();
        _lavaProxies.Clear();
        _lavaStatic = 0;
        _lavaVisibleMask = 0;
        LavaVersion++;
    }

    /// <summary>
    /// Null when no player proxy is visible. Otherwise it holds the union of their source bounds
    /// from the last `CollectMovers` call.
    /// </summary>
    public Bounds? PlayerModelBounds { get; private set; }

    /// <summary>
    /// Squared lengths are compared, so no square root is taken. A shift of the centre or extents
    /// beyond `MoverEpsilon` counts as movement.
    /// </summary>
    private static bool BoundsMoved(Bounds a, Bounds b)
        => (a.center - b.center).sqrMagnitude > MoverEpsilon * MoverEpsilon
        || (a.extents - b.extents).sqrMagnitude > MoverEpsilon * MoverEpsilon;
    /// <summary>
    /// `Bounds` is a struct, so `a` is a copy and encapsulating it leaves the caller's value
    /// unchanged.
    /// </summary>
    private static Bounds Union(Bounds a, Bounds b) { a.Encapsulate(b); return a; }

    // Fills data (pairs of world bounds min/max, up to MaxMovers), nearest the view first.
    public int CollectMovers(Vector3 camPos, Vector4[] data)
    {
        // Each mover takes two slots, min and max. For example, an array of length 10 allows at
        // most 5 boxes, further capped by `MaxMovers`.
        int cap = Mathf.Min(MaxMovers, data.Length / 2);
        int n = 0;

        {
            // The player model: the union of its visible proxies, reported while it moves and for
            // MoverHoldFrames after, spanning its previous and current bounds.
            bool first = false;
            // `first` is true once a bounds value has been seeded. The first visible proxy's
            // bounds replace the default box, so the union never takes in the origin.
            Bounds b = default;
            foreach (DynamicProxy d in _playerProxies)
            {
                if (!d.Visible || d.Source == null)
                    continue;
                Bounds wb = d.Source.bounds;
                if (first)
                    b.Encapsulate(wb);
                else
                {
                    b = wb;
                    first = true;
                }
            }
            PlayerModelBounds = first ? b : null;
            if (first)
            {
                // A move resets the hold to `MoverHoldFrames`. Each report uses up one frame of
                // it, so a stopped player is still reported until the hold runs out.
                if (_playerMoverValid && BoundsMoved(b, _playerMoverPrev))
                    _playerMoverHold = MoverHoldFrames;
                // No report is made on the first frame that bounds appear, because there is no
                // previous box to span yet.
                if (_playerMoverValid && _playerMoverHold > 0 && n < cap)
                {
                    Bounds uv = Union(b, _playerMoverPrev);
                    data[2 * n] = uv.min;
                    data[2 * n + 1] = uv.max;
                    n++;
                    _playerMoverHold--;
                }
                // The previous box is stored every frame, so the next union spans just one frame
                // of motion.
                _playerMoverPrev = b;
                _playerMoverValid = true;
            }
            else
                _playerMoverValid = false;
        }

        // When others are off or the player filled the array, only the player's box is returned.
        if (!MoverOthers || n >= cap)
            return n;

        // Other moving proxies within MoverRange of the camera, held for MoverHoldFrames after they stop
        _moverCandidates.Clear();
        float rangeSq = MoverRange * MoverRange;
        foreach (DynamicProxy d in _active)
        {
            // Player-masked proxies are left out here because the player's union above already
            // covers them.
            if (d.Source == null || d.Mask == PlayerMask)
                continue;
            // A skinned proxy also counts as moving when its current and previous matrices differ.
            bool moved = d.Moved
                || (d.SkinnedProxy != null && d.CurM != d.PrevM);
            bool tracked = _moverState.TryGetValue(d, out (Bounds Prev, int Hold) st);
            if (!moved && !tracked)
                continue;
            Bounds wb = d.Source.bounds;
            // Oversized bounds are skipped before the hold is counted down, so their tracking
            // entry is left as it was.
            if (wb.size.x > MoverMaxSize || wb.size.y > MoverMaxSize || wb.size.z > MoverMaxSize)
                continue;
            // A fresh move restarts the hold, and a tracked object that did not move counts down
            // one. Entries that reach zero are removed after the loop, so the dictionary is not
            // changed while it is being read.
            int hold = moved ? MoverHoldFrames : st.Hold - 1;
            if (hold <= 0)
            {
                _moverGone.Add(d);
                continue;
            }
            // Tracked boxes span the previous and the current bounds, and the candidate's range is
            // measured on that union.
            Bounds track = tracked ? Union(wb, st.Prev) : wb;
            _moverState[d] = (wb, hold);
            float d2 = PortalView.SqrDistance(track, camPos);
            if (d2 <= rangeSq)
                _moverCandidates.Add((d2, track));
        }
        foreach (DynamicProxy d in _moverGone)
            _moverState.Remove(d);
        _moverGone.Clear();
        if (_moverState.Count > 512)
            _moverState.Clear(); // keep the tracking state bounded

        // Nearest candidates first
        _moverCandidates.Sort((a, b) => a.Item1.CompareTo(b.Item1));
        foreach ((float _, Bounds b) in _moverCandidates)
        {
            if (n >= cap)
                break;
            data[2 * n] = b.min;
            data[2 * n + 1] = b.max;
            n++;
        }
        return n;
    }

    // Orb holders: renderers that house an orb light are re-masked from the light mask (1) to the
    // fixture mask (4).
    public int OrbHolderCount => _orbHolders.Count;

    /// <summary>
    /// Records each light once per fixture renderer and creates the list on the first light.
    /// </summary>
    private void NoteOrbLight(Renderer r, Light l)
    {
        if (!_orbLightsByFixture.TryGetValue(r, out List<Light> list))
            _orbLightsByFixture[r] = list = new List<Light>(1);
        if (!list.Contains(l))
            list.Add(l);
    }

    /// <summary>
    /// Only geometry-masked proxies of known holders change, to `FixtureMask`. Every other mask
    /// passes through unchanged.
    /// </summary>
    private uint OrbHolderMask(Renderer source, uint mask)
    {
        if (!OrbHolders || mask != GeometryMask || source == null)
            return mask;
        return _orbHolders.Contains(source) ? FixtureMask : mask;
    }

    public void UpdateOrbHolders()
    {
        // Rescans only when `OrbVersion` has changed since the last scan.
        if (!OrbHolders || OrbVersion == _orbHoldersVersion)
            return;
        _orbHoldersVersion = OrbVersion;

        int added = 0;
        foreach ((Renderer fixture, List<Light> lights) in _orbLightsByFixture)
        {
            if (fixture == null)
                continue;
            foreach (Light l in lights)
            {
                if (l == null)
                    continue;
                // The search root is the nearest transform that holds both the fixture and the
                // light. Pairs from separate hierarchies are skipped.
                Transform root = CommonAncestor(fixture.transform, l.transform);
                if (root == null)
                    continue;

                // If the bounds are too large, their holder is not inside
                Renderer[] rs = root.GetComponentsInChildren<Renderer>(true);
                // The box starts as a zero-size point at the fixture's centre and grows by every
                // mesh renderer under the root. Its diagonal length is tested against
                // `OrbHolderMaxSize`.
                Bounds inclusive = new(fixture.bounds.center, Vector3.zero);
                foreach (Renderer r in rs)
                    if (r is MeshRenderer or SkinnedMeshRenderer)
                        inclusive.Encapsulate(r.bounds);
                if (inclusive.size.magnitude > OrbHolderMaxSize)
                    continue;

                OrbLights.Add(l);
                OrbFixtureLights.Add(l);
                // The fixture itself is not made a holder. `HashSet.Add` returning true counts
                // only renderers that were new holders.
                foreach (Renderer r in rs)
                    if (r != fixture && r is MeshRenderer or SkinnedMeshRenderer && _orbHolders.Add(r))
                        added++;
            }
        }
        // When no renderer was new, the remask and the logs are skipped.
        if (added == 0)
            return;

        int remasked = RemaskHolders();
        _log.LogInfo($"Orb holders: {_orbHolders.Count} renderers hold {OrbLights.Count} orb lights ({remasked} proxies re-masked as fixtures)");
        // Logs up to four skinned holders, with their scales and bounds.
        int sample = 0;
        foreach (Renderer r in _orbHolders)
            if (sample < 4 && r is SkinnedMeshRenderer sk && sk != null)
            {
                sample++;
                Transform root = sk.rootBone != null ? sk.rootBone : sk.transform;
                _log.LogInfo($"Orb holder '{GameControlPath(sk.transform)}': transform scale {sk.transform.lossyScale:F3}, root '{root.name}' scale {root.lossyScale:F3}, bounds {sk.bounds.center:F2} size {sk.bounds.size:F2}");
            }
    }

    // Light housings: meshes under the light's grandparent whose bounds (expanded by half a metre)
    // contain the light and are no bigger than HousingMaxSize become orb holders; each housing is logged.
    public bool AddHousing(Light l, ICollection<Renderer> exclude)
    {
        // Needs a parent transform, because the search root is the light's grandparent or, failing
        // that, its parent.
        if (!OrbHolders || l == null || l.transform.parent == null)
            return false;
        Transform root = l.transform.parent.parent != null ? l.transform.parent.parent : l.transform.parent;
        Vector3 at = l.transform.position;
        List<Renderer> housing = new();
        List<string> report = new();
        // Includes inactive children. Renderers in `exclude` and proxy objects are never taken as
        // housing.
        foreach (Renderer r in root.GetComponentsInChildren<Renderer>(true))
        {
            if (r is not (MeshRenderer or SkinnedMeshRenderer))
                continue;
            if (exclude.Contains(r) || IsProxyObject(r.gameObject))
                continue;
            Material mat = r.sharedMaterial;
            if (mat != null && mat.renderQueue >= 2500) // transparent materials are not housing
                continue;
            Bounds b = r.bounds;
            b.Expand(0.5f); // up to half a metre short of the light still holds it
            // A renderer holds the light only if its expanded bounds contain the light's position
            // and its unexpanded diagonal is within `HousingMaxSize`.
            if (!b.Contains(at) || r.bounds.size.magnitude > HousingMaxSize)
            {
                // The report keeps the first six renderers checked, with "-" for rejected and "+"
                // for accepted.
                if (report.Count < 6)
                    report.Add($"-{r.name} ({r.bounds.size.magnitude:F1} m)");
                continue;
            }
            housing.Add(r);
            if (report.Count < 6)
                report.Add($"+{r.name} ({r.bounds.size.magnitude:F1} m)");
        }
        if (housing.Count == 0)
        {
            _log.LogInfo($"Light housing: '{GameControlPath(l.transform)}': none ({string.Join(", ", report)})");
            return false;
        }
        // Unlike `UpdateOrbHolders`, this adds the light to `OrbLights` only and not to
        // `OrbFixtureLights`.
        OrbLights.Add(l);
        foreach (Renderer r in housing)
            _orbHolders.Add(r);
        int remasked = RemaskHolders();
        _log.LogInfo($"Light housing: '{GameControlPath(l.transform)}' in {housing.Count} renderers ({string.Join(", ", report)}), {remasked} proxies re-masked as fixtures");
        return true;
    }

    /// <summary>
    /// Already re-masked proxies no longer match `GeometryMask`, so repeat calls count only newly
    /// matched ones.
    /// </summary>
    private int RemaskHolders()
    {
        int remasked = 0;
        foreach (DynamicProxy d in _dynamic)
        {
            if (d.Source != null && d.Mask == GeometryMask && _orbHolders.Contains(d.Source))
            {
                d.Mask = FixtureMask;
                remasked++;
                if (d.Visible && d.Proxy != null) // visible proxies are re-added with the new mask
                {
                    Rtas.RemoveInstance(d.Proxy);
                    Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), d.Mask | d.ShadowMask, d.Id);
                }
            }
        }
        return remasked;
    }

    /// <summary>
    /// Walks up from `a` and returns the first transform that `b` lies under, which may be `a`
    /// itself, since `IsChildOf` is true for the same transform.
    /// </summary>
    private static Transform CommonAncestor(Transform a, Transform b)
    {
        for (Transform t = a; t != null; t = t.parent)
            if (b.IsChildOf(t))
                return t;
        return null;
    }

    // Opaque orb shells: meshes with the "Light" material around a point light, next to a
    // Cerb_Apple renderer, are drawn as an additive glow tinted by the light's colour while traced.
    public int OrbShellCount => _orbShells.Count;

    /// <summary>
    /// All of these must hold: the option is on, the renderer is a `MeshRenderer` matching
    /// `ShellName`, and its first material is opaque and named "Light" once the instance suffix is
    /// stripped. It also needs a point light among its children, and a "Cerb_Apple" renderer
    /// somewhere under its parent.
    /// </summary>
    private static bool IsOpaqueOrbShell(Renderer r, out Light light)
    {
        light = null;
        if (!OrbShells || r == null || r is not MeshRenderer || !ShellName.IsMatch(r.name))
            return false;
        Material mat = r.sharedMaterial;
        if (mat == null || mat.name.Replace(" (Instance)", "") != "Light" || mat.renderQueue >= 2500)
            return false;
        light = r.GetComponentInChildren<Light>(true);
        if (light == null || light.type != LightType.Point)
            return false;
        // a sibling Cerb_Apple renderer marks the orb
        Transform container = r.transform.parent;
        if (container == null)
            return false;
        foreach (Renderer sib in container.GetComponentsInChildren<Renderer>(true))
            if (sib != r && sib.name == "Cerb_Apple")
                return true;
        return false;
    }

    /// <summary>
    /// Returns true for a renderer already noted, without searching again.
    /// </summary>
    private bool NoteOrbShell(Renderer r)
    {
        if (_orbShellRenderers.Contains(r))
            return true;
        if (!IsOpaqueOrbShell(r, out Light light))
            return false;
        Color c = light.color;
        // Dividing by the largest channel keeps the hue at full strength. For example, (0.5, 0.25,
        // 0) becomes (1, 0.5, 0). The 0.001 floor keeps a black light from dividing by zero.
        float m = Mathf.Max(c.r, c.g, Mathf.Max(c.b, 0.001f));
        OrbShell shell = new()
        {
            Renderer = r,
            Original = r.sharedMaterials,
            Tint = new Color(c.r / m, c.g / m, c.b / m, 1f) // brightness is the global gain; the colour keeps the light's hue
        };
        _orbShells.Add(shell);
        _orbShellRenderers.Add(r);
        _log.LogInfo($"White orb shell: '{GameControlPath(r.transform)}' (light colour {c}), drawn as a glow while traced");
        if (_orbShellsOn)
            ApplyShell(shell, true);
        return true;
    }

    // Switching the shells on re-applies shells swapped at another gain, so the gain retunes
    // without toggling
    public void SetOrbShells(bool on)
    {
        if (_orbShells.Count == 0)
        {
            _orbShellsOn = on; // shells found later apply the toggle via NoteOrbShell
            return;
        }
        // A gain change only counts when switching on. Clearing the cached arrays makes
        // `ApplyShell` rebuild them at the new gain.
        bool regain = on && _orbShellGainApplied != OrbShellGain;
        if (on == _orbShellsOn && !regain)
            return;
        _orbShellsOn = on;
        if (regain)
            foreach (OrbShell s in _orbShells)
                s.Swapped = null;
        _orbShellGainApplied = on ? OrbShellGain : _orbShellGainApplied;
        // Iterating backwards lets destroyed renderers be removed during the loop.
        for (int i = _orbShells.Count - 1; i >= 0; i--)
        {
            OrbShell s = _orbShells[i];
            if (s.Renderer == null)
            {
                _orbShells.RemoveAt(i);
                continue;
            }
            ApplyShell(s, on);
        }
    }

    /// <summary>
    /// Switching off restores the materials captured when the shell was noted. Switching on builds
    /// the swapped array once and reuses it until a gain change clears it.
    /// </summary>
    private void ApplyShell(OrbShell s, bool on)
    {
        if (s.Renderer == null)
            return;
        if (!on)
        {
            s.Renderer.sharedMaterials = s.Original;
            return;
        }
        if (s.Swapped == null)
        {
            s.Swapped = new Material[s.Original.Length];
            for (int i = 0; i < s.Original.Length; i++)
            {
                Material m = s.Original[i];
                if (m == null)
                    continue;
                // Copies of each original material are drawn in the transparent queue without
                // depth writes. Null slots stay null.
                Material swapped = new(m) { name = m.name + " [UltraRT orb shell]", renderQueue = (int)RenderQueue.Transparent };
                swapped.EnableKeyword("TRANSPARENCY");
                swapped.DisableKeyword("_ZWRITE_ON");
                if (swapped.HasProperty("_ZWrite"))
                    swapped.SetFloat("_ZWrite", 0f);
                if (swapped.HasProperty("_BlendMode"))
                    swapped.SetFloat("_BlendMode", 3f);
                // Source and destination factors of 1 are One and One in Unity's `BlendMode`,
                // which gives additive blending.
                if (swapped.HasProperty("_SrcBlend"))
                    swapped.SetFloat("_SrcBlend", 1f);
                if (swapped.HasProperty("_DstBlend"))
                    swapped.SetFloat("_DstBlend", 1f);
                // The tint is scaled by the current gain. For example, a tint of (1, 0.5, 0) at a
                // gain of 4 gives (4, 2, 0, 1).
                if (swapped.HasProperty("_Color"))
                    swapped.SetColor("_Color", new Color(s.Tint.r * OrbShellGain, s.Tint.g * OrbShellGain, s.Tint.b * OrbShellGain, 1f));
                s.Swapped[i] = swapped;
            }
        }
        s.Renderer.sharedMaterials = s.Swapped;
    }
}
