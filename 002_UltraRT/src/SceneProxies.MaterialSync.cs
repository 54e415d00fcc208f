/*
 * Keeps ray-traced proxy materials in step with their source renderers during play. SyncMaterials
 * runs a bounded round-robin each frame over three lists: live dynamic proxies (checked for
 * material swaps and relevant property blocks), a capped hot list whose blocks are re-applied, and
 * registered material pairs whose color, emission and main texture are copied over. Swaps and
 * emission-affecting block changes append TracedSubmesh change records, which callers drain
 * through TakeMaterialChanges. Per-slot private material copies live in _ownMaterials until
 * released, then wait in a retired list for a few frames before being destroyed. Static sources
 * get their own throttled swap check, and transparent renderers are registered as dynamic proxies
 * with per-slot transparent materials.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Takes a static-dynamic group out of the acceleration structure and subtracts its records and
    /// one instance from both the local and the static counters; Records is zeroed after it has
    /// been subtracted.
    /// </summary>
    private void RemoveSdGroup(SdGroup g)
    {
        if (g.Proxy != null) Rtas.RemoveInstance(g.Proxy);
        g.InRtas = false;
        _sdRecordsActive -= g.Records;
        _sdInstancesActive--;
        StaticRecordsActive -= g.Records;
        StaticInstancesActive--;
        g.Records = 0;
    }

    /// <summary>Tears down the static-dynamic groups: their composite meshes are destroyed and every list is cleared.</summary>
    private void DisposeStaticDynamic()
    {
        foreach (var g in _sdGroups)
        {
            if (g.Full != null) UnityEngine.Object.Destroy(g.Full);
            if (g.Partial != null) UnityEngine.Object.Destroy(g.Partial);
        }
        _sdCandidates.Clear();
        _sdGroups.Clear();
        _sdSources.Clear();
        _sdWatchers.Clear();
        _sdWatcherByGo.Clear();
        _sdDirtyGroups.Clear();
        // Cursor and counters go back to zero so a later rebuild starts its accounting fresh.
        _sdCursor = _sdSplitOuts = _sdRecordsActive = _sdInstancesActive = 0;
    }

    /// <summary>
    /// Registers a source/proxy pair for per-frame copying in SyncMaterials; sources whose shader
    /// name contains "Stationary" are not registered. Property presence is probed once here, so
    /// ReadMaterial never queries a property the source lacks.
    /// </summary>
    private void NoteProxyMaterial(Material src, Material proxy)
    {
        if (src.shader != null && src.shader.name.Contains("Stationary")) return;
        var e = new SyncedMaterial
        {
            Src = src,
            Proxy = proxy,
            HasColor = src.HasProperty(IdColor),
            HasEmissive = src.HasProperty(IdEmissiveColor) && src.HasProperty(IdEmissiveIntensity),
            HasMain = src.HasProperty(IdMainTex),
        };
        // This first read is only the baseline snapshot: nothing is written to the proxy now, and
        // SyncMaterials writes only values that later differ from it.
        ReadMaterial(e, out e.Color, out e.Emissive, out e.Intensity, out e.Main, out e.Scale, out e.Offset);
        _syncList.Add(e);
    }

    /// <summary>Live material state for a registered source.</summary>
    private static void ReadMaterial(SyncedMaterial e, out Color color, out Color emissive, out float intensity,
        out Texture main, out Vector2 scale, out Vector2 offset)
    {
        // Missing properties read as neutral defaults (white color, black emission, zero
        // intensity, no texture, unit scale, zero offset), so a material without them compares
        // equal to its snapshot on every visit.
        var m = e.Src;
        color = e.HasColor ? m.GetColor(IdColor) : Color.white;
        emissive = e.HasEmissive ? m.GetColor(IdEmissiveColor) : Color.black;
        intensity = e.HasEmissive ? m.GetFloat(IdEmissiveIntensity) : 0f;
        main = e.HasMain ? m.GetTexture(IdMainTex) : null;
        scale = e.HasMain ? m.GetTextureScale(IdMainTex) : Vector2.one;
        offset = e.HasMain ? m.GetTextureOffset(IdMainTex) : Vector2.zero;
    }

    /// <summary>
    /// The white fallback matches the color default used by ReadMaterial.
    /// </summary>
    private static Color ColorOf(Material m, int id) => m.HasProperty(id) ? m.GetColor(id) : Color.white;

    /// <summary>Gives a proxy the runtime sync it needs when its source can change materials or property blocks.</summary>
    private void TrackSync(DynamicProxy d, Material[] mats, Mesh mesh)
    {
        // HasUv2 is true only for a TexCoord2 channel with at least three components; it must be
        // set before SetSyncMaterials, which uses it to decide BloodFill.
        d.Sync = new SyncState
        {
            HasUv2 = mesh != null && mesh.HasVertexAttribute(UnityEngine.Rendering.VertexAttribute.TexCoord2)
                     && mesh.GetVertexAttributeDimension(UnityEngine.Rendering.VertexAttribute.TexCoord2) >= 3,
        };
        SetSyncMaterials(d.Sync, mats);
    }

    /// <summary>
    /// Rebuilds the per-slot arrays to match mats. Slots whose material fails Traceable keep null
    /// in Shared and false in BloodFill, and ApplyBlocks skips null slots; for three materials with
    /// the second untraceable, Shared is [proxy0, null, proxy2].
    /// </summary>
    private void SetSyncMaterials(SyncState sync, Material[] mats)
    {
        sync.SrcMats = mats;
        sync.Shared = new Material[mats.Length];
        sync.BloodFill = new bool[mats.Length];
        for (var i = 0; i < mats.Length; i++)
            if (Traceable(mats[i]))
            {
                sync.Shared[i] = Proxy(mats[i]);
                sync.BloodFill[i] = sync.HasUv2 && mats[i].IsKeywordEnabled("BLOOD_FILLER");
            }
    }

    /// <summary>
    /// Hands every pending change record to the caller and empties the list, so each record is
    /// delivered once.
    /// </summary>
    public void TakeMaterialChanges(List<TracedSubmesh> output)
    {
        output.AddRange(_materialChanges);
        _materialChanges.Clear();
    }

    /// <summary>Each frame a few live proxies are checked for a material swap or a property-block change, the hot list gets its
    /// blocks applied, and a few registered materials follow their sources; hits get a change record.</summary>
    private void SyncMaterials()
    {
        if (!MaterialSync) return;
        var t0 = Perf.Now;
        var count = _active.Count;
        // The cursor advances before use and persists across frames; with 10 active entries, a
        // limit of 4 and the cursor at 8, this frame visits 9, 0, 1, 2. With no active entries the
        // loop body never runs, so the modulo never divides by zero.
        for (int n = Math.Min(count, SyncEntriesPerFrame), i = 0; i < n; i++)
        {
            _syncCursor = (_syncCursor + 1) % count;
            var d = _active[_syncCursor];
            if (d.Sync == null || d.Source == null || d.Proxy == null) continue;
            CheckSwap(d);
            // A non-hot entry is checked for relevant blocks at most once every 120 frames, and
            // only when its renderer has a property block at all.
            if (!d.Sync.Hot && Time.frameCount - d.Sync.BlockCheckFrame > 120 && d.Source.HasPropertyBlock()) CheckBlockRelevant(d);
        }
        var tSwap = Perf.Now;
        SyncSwapTicks += tSwap - t0;
        // Hot list: renderers whose property blocks matter
        for (int n = Math.Min(_hot.Count, 8), i = 0; i < n && _hot.Count > 0; i++)
        {
            // Up to eight hot entries per frame. A dead source or proxy clears Hot and is removed
            // by swapping in the last entry, so order is not kept and the loop re-checks the count
            // because removals can empty the list mid-pass.
            _hotCursor = (_hotCursor + 1) % _hot.Count;
            var d = _hot[_hotCursor];
            if (d.Source == null || d.Proxy == null) { d.Sync.Hot = false; _hot[_hotCursor] = _hot[_hot.Count - 1]; _hot.RemoveAt(_hot.Count - 1); continue; }
            if (d.Visible) ApplyBlocks(d);
        }
        // Exposes the hot list size after this frame's removals.
        SyncHot = _hot.Count;
        var tHot = Perf.Now;
        SyncHotTicks += tHot - tSwap;
        // Registered materials: color, emission and main texture follow the source material.
        for (int n = Math.Min(_syncList.Count, 4), i = 0; i < n && _syncList.Count > 0; i++)
        {
            // Up to four registered pairs per frame, using the same swap-with-last removal for
            // destroyed sources or proxies.
            _syncMatCursor = (_syncMatCursor + 1) % _syncList.Count;
            var e = _syncList[_syncMatCursor];
            if (e.Src == null || e.Proxy == null) { _syncList[_syncMatCursor] = _syncList[_syncList.Count - 1]; _syncList.RemoveAt(_syncList.Count - 1); continue; }
            ReadMaterial(e, out var color, out var emissive, out var intensity, out var main, out var scale, out var offset);
            // An unchanged read does nothing and is not counted as an update.
            if (color == e.Color && emissive == e.Emissive && intensity == e.Intensity && main == e.Main
                && scale == e.Scale && offset == e.Offset) continue;
            if (color != e.Color) e.Proxy.SetColor(IdColor, color);
            // Emission is pushed only to proxies that already emit; intensity is floored at
            // 0.0001, so a source dimming to 0 leaves the proxy at 0.0001, still positive, and
            // later brightening is still copied.
            if (e.Proxy.GetFloat(IdEmissiveIntensity) > 0f)
            {
                if (emissive != e.Emissive || intensity != e.Intensity)
                {
                    e.Proxy.SetColor(IdEmissiveColor, emissive);
                    e.Proxy.SetFloat(IdEmissiveIntensity, Mathf.Max(intensity, 0.0001f));
                }
            }
            // Only 2D textures are handed to the proxy.
            if (main != e.Main && main != null && main.dimension == TextureDimension.Tex2D)
                e.Proxy.SetTexture(IdMainTex, main);
            if (scale != e.Scale) e.Proxy.SetTextureScale(IdMainTex, scale);
            if (offset != e.Offset) e.Proxy.SetTextureOffset(IdMainTex, offset);
            // The snapshot takes every read value, including ones not written (emission on a
            // non-emitting proxy, a non-2D texture), so the same difference is not acted on again
            // at the next visit.
            e.Color = color; e.Emissive = emissive; e.Intensity = intensity;
            e.Main = main; e.Scale = scale; e.Offset = offset;
            SyncPropertyUpdates++;
        }
        var t1 = Perf.Now;
        SyncCopyTicks += t1 - tHot;
        SyncTicks += t1 - t0;
    }

    /// <summary>
    /// False whenever no overlay shader is loaded.
    /// </summary>
    private static bool IsOverlayMat(Material m) => m != null && OverlayShader != null && m.shader == OverlayShader;

    private void CheckSwap(DynamicProxy d)
    {
        var last = d.Sync.SrcMats;
        // Single-material fast path: a reference compare against the one stored material avoids
        // filling the list.
        if (last.Length == 1 && ReferenceEquals(d.Source.sharedMaterial, last[0])) return;
        // Trailing overlay slots get no proxy slot and are left out of the comparison.
        d.Source.GetSharedMaterials(_syncMats);
        // n shrinks past trailing overlay materials; sources [A, B, overlay] compare against
        // stored [A, B] and count as unchanged.
        var n = _syncMats.Count;
        while (n > 0 && IsOverlayMat(_syncMats[n - 1])) n--;
        var same = n == last.Length;
        for (int i = 0; same && i < n; i++) same = ReferenceEquals(_syncMats[i], last[i]);
        if (same) return;
        var mats = new Material[n];
        for (int i = 0; i < n; i++) mats[i] = _syncMats[i];
        NoteEnemyMaterials(d.Source, mats);
        // The new flags keep the previous sub-mesh count, so only the first count slots are
        // compared below.
        var count = d.Flags.Length;
        var flags = SubmeshFlags(mats, count);
        // Player proxies use the player variant for each slot; other masks also get caustic and
        // path-glow variant passes over the new array.
        var shared = new Material[mats.Length];
        for (int i = 0; i < mats.Length; i++)
            shared[i] = d.Mask == PlayerMask ? PlayerProxyOrDisabled(mats[i]) : ProxyOrDisabled(mats[i]);
        if (d.Mask != PlayerMask)
            CausticVariants(d.Source, shared);
        if (d.Mask != PlayerMask)
            PathGlowVariants(d.Source, mats, shared);
        ReleaseOwn(d);   // per-material property copies no longer belong to the new material set
        d.Proxy.sharedMaterials = shared;
        SetSyncMaterials(d.Sync, mats);
        // Signature 0 forces the next ApplyBlocks to recompute, since BlockSignature never returns
        // 0; a BlockCheckFrame of -1000 lets the 120-frame block check pass on the next visit.
        d.Sync.Signature = 0;
        d.Sync.BlockCheckFrame = -1000;
        var changed = false;
        // The instance is re-added with the new flags only when a flag differs and the proxy is
        // visible.
        for (int i = 0; i < count; i++) changed |= flags[i] != d.Flags[i];
        d.Flags = flags;
        d.Cutout = HasCutoutSubmesh(flags, mats);
        if (changed && d.Visible)
        {
            Rtas.RemoveInstance(d.Proxy);
            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), d.Mask | d.ShadowMask, d.Id);
        }
        // Bumping MatGen makes the Visible callbacks of earlier change records return false, so
        // consumers drop them.
        d.MatGen++;
        NoteDynamicChange(d);
        SyncSwaps++;
    }

    /// <summary>
    /// Empty blocks never count. Only color, emission, fill amount and scroll offset make a block
    /// relevant; mesh scale alone does not.
    /// </summary>
    private static bool BlockRelevant(MaterialPropertyBlock b) => !b.isEmpty
        && (b.HasColor(IdColor) || b.HasVector(IdColor) || b.HasColor(IdEmissiveColor) || b.HasVector(IdEmissiveColor)
            || b.HasFloat(IdEmissiveIntensity) || b.HasFloat(IdFillAmount) || b.HasVector(IdScrollOffset));

    /// <summary>Checks a renderer's property blocks: a block that might matter promotes the entry to the hot list.</summary>
    private void CheckBlockRelevant(DynamicProxy d)
    {
        // Stamping the frame here restarts the 120-frame wait whether or not the entry becomes
        // hot.
        var sync = d.Sync;
        sync.BlockCheckFrame = Time.frameCount;
        d.Source.GetPropertyBlock(_syncBlock);
        var relevant = BlockRelevant(_syncBlock);
        // Each slot's block is tried after the renderer-wide one; the first relevant slot switches
        // the entry to per-slot mode and ends the scan.
        for (int i = 0; i < sync.SrcMats.Length; i++)
        {
            d.Source.GetPropertyBlock(_syncBlock, i);
            if (!BlockRelevant(_syncBlock)) continue;
            relevant = true;
            sync.PerSlotBlocks = true;
            break;
        }
        // The hot list is capped at 256; an entry refused here stays non-hot and is tried again
        // after the next 120-frame wait.
        if (!relevant || _hot.Count >= 256) return;
        sync.Hot = true;
        _hot.Add(d);
        ApplyBlocks(d);
    }

    /// <summary>Shared-slot properties follow the source block's renderer-wide block unless the renderer uses per-slot blocks.</summary>
    private void ApplyBlocks(DynamicProxy d)
    {
        var sync = d.Sync;
        var src = sync.SrcMats;
        // The signature starts at 17 and folds in the renderer-wide block, or each proxied slot's
        // block in per-slot mode, so unchanged blocks cost only reads and a compare.
        var signature = 17;
        if (!sync.PerSlotBlocks)
        {
            d.Source.GetPropertyBlock(_syncBlock);
            signature = BlockSignature(_syncBlock, signature);
        }
        else for (int i = 0; i < src.Length; i++)
            if (sync.Shared[i] != null) { d.Source.GetPropertyBlock(_syncBlock, i); signature = BlockSignature(_syncBlock, signature); }
        if (signature == sync.Signature) return;
        sync.Signature = signature;
        var changed = false;
        Material[] fixSlots = null;   // slots needing a new material after a private copy was made
        // In renderer-wide mode the block is read once for all slots; in per-slot mode each slot
        // reads its own block inside the loop.
        if (!sync.PerSlotBlocks) d.Source.GetPropertyBlock(_syncBlock); // else per-slot read below
        for (int i = 0; i < src.Length; i++)
        {
            var shared = sync.Shared[i];
            if (shared == null) continue;
            if (sync.PerSlotBlocks) d.Source.GetPropertyBlock(_syncBlock, i);
            var block = _syncBlock;
            var mat = src[i];
            // Writes go to the slot's private copy if one exists; otherwise to the shared proxy,
            // which is replaced by a copy below before anything is written.
            var target = sync.Own != null && sync.Own[i] != null ? sync.Own[i] : shared;
            // Color comes from the block as a color, then as a vector, then from the source
            // material, then white.
            var color = block.HasColor(IdColor) ? block.GetColor(IdColor)
                : block.HasVector(IdColor) ? (Color)block.GetVector(IdColor) : ColorOf(mat, IdColor);
            // Whether the slot emits is judged by the shared proxy's intensity; non-emitting slots
            // compute black and 0 and never have emission written.
            var hadEmissive = shared.GetFloat(IdEmissiveIntensity) > 0f;
            var emissive = hadEmissive ? block.HasColor(IdEmissiveColor) ? block.GetColor(IdEmissiveColor)
                : block.HasVector(IdEmissiveColor) ? (Color)block.GetVector(IdEmissiveColor) : shared.GetColor(IdEmissiveColor) : Color.black;
            var intensity = hadEmissive
                ? block.HasFloat(IdEmissiveIntensity) ? Mathf.Max(block.GetFloat(IdEmissiveIntensity), 0.0001f) : shared.GetFloat(IdEmissiveIntensity)
                : 0f;
            // Fill is read only on slots flagged BloodFill; blood scale is the z of the mesh-scale
            // vector, 1 when absent.
            var fill = sync.BloodFill[i] && block.HasFloat(IdFillAmount) ? block.GetFloat(IdFillAmount) : 0f;
            var bloodScale = block.HasVector(IdMeshScale) ? block.GetVector(IdMeshScale).z : 1f;
            var scrolls = ProxyScrolls(shared);
            var scroll = scrolls ? block.HasVector(IdScrollOffset) ? block.GetVector(IdScrollOffset) : shared.GetVector(IdScrollOffset) : Vector4.zero;
            // Emissive is written only where the slot already has light.
            var emissiveChanged = hadEmissive && (target.GetColor(IdEmissiveColor) != emissive || target.GetFloat(IdEmissiveIntensity) != intensity);
            // A slot whose target already holds every value is skipped; blood scale is compared
            // only when fill is positive and scroll only when the proxy scrolls.
            if (!emissiveChanged
                && target.GetColor(IdColor) == color
                && target.GetFloat(IdBloodFill) == fill
                && (!(fill > 0f) || target.GetFloat(IdBloodScale) == bloodScale)
                && (!scrolls || target.GetVector(IdScrollOffset) == scroll)) continue;
            // The first differing write on a shared slot clones the shared proxy, registers the
            // clone and records it in Own, so other renderers using the same shared proxy are
            // unaffected.
            if (ReferenceEquals(target, shared))
            {
                // block values need a registered private copy of the shared material
                target = new Material(shared) { name = shared.name + " (block)" };
                _ownMaterials.Add(target);
                (sync.Own ??= new Material[src.Length])[i] = target;
                // The proxy's material array is fetched once and collects every new copy, then is
                // assigned once after the loop.
                fixSlots ??= d.Proxy.sharedMaterials;
                if (i < fixSlots.Length) fixSlots[i] = target;
                // A clone of a two-sided proxy joins the two-sided set like its shared original.
                if (IsTwoSided(shared)) _twoSidedProxies.Add(target);
            }
            // Only emission changes set changed; color, fill or scroll changes refresh records
            // only when a private copy was made.
            changed |= emissiveChanged;
            target.SetColor(IdColor, color);
            if (hadEmissive) { target.SetColor(IdEmissiveColor, emissive); target.SetFloat(IdEmissiveIntensity, intensity); }
            target.SetFloat(IdBloodFill, fill); target.SetFloat(IdBloodScale, bloodScale);
            if (scrolls)
            {
                target.SetVector(IdScrollOffset, scroll);
                target.SetVector(IdScrollVelocity, ScrollVelocity(sync, d.Source, shared));
            }
        }
        if (fixSlots != null) d.Proxy.sharedMaterials = fixSlots;
        // Counts every ApplyBlocks call that got past the signature compare.
        SyncBlockUpdates++;
        // Emission changes and new private copies refresh the change records, at most once a second.
        if (changed || fixSlots != null)
            if (Time.realtimeSinceStartup - sync.LastEmitterRefresh >= 1f) { sync.LastEmitterRefresh = Time.realtimeSinceStartup; d.MatGen++; NoteDynamicChange(d); }
    }

    /// <summary>
    /// Mixes each present property into h with the multiplier 31; an empty block still multiplies
    /// h, so an empty slot shifts the result in per-slot mode.
    /// </summary>
    private static int BlockSignature(MaterialPropertyBlock b, int h)
    {
        if (b.isEmpty) return h * 31;
        // Color is hashed through GetVector whether it was set as a color or a vector.
        if (b.HasColor(IdColor) || b.HasVector(IdColor)) h = h * 31 + b.GetVector(IdColor).GetHashCode();
        if (b.HasColor(IdEmissiveColor) || b.HasVector(IdEmissiveColor)) h = h * 31 + b.GetVector(IdEmissiveColor).GetHashCode();
        if (b.HasFloat(IdEmissiveIntensity)) h = h * 31 + b.GetFloat(IdEmissiveIntensity).GetHashCode();
        if (b.HasFloat(IdFillAmount)) h = h * 31 + b.GetFloat(IdFillAmount).GetHashCode();
        if (b.HasVector(IdMeshScale)) h = h * 31 + b.GetVector(IdMeshScale).GetHashCode();
        if (b.HasVector(IdScrollOffset)) h = h * 31 + b.GetVector(IdScrollOffset).GetHashCode();
        // 0 is mapped to 1 so that 0 can mean "not computed yet" in SyncState.Signature.
        return h != 0 ? h : 1;
    }

    public bool MarkHotDebris(Renderer src)
    {
        DynamicProxy d = null;
        // Only the newest 1024 dynamic entries are searched, newest first. A renderer
        // found nowhere among them returns false.
        for (int i2 = _dynamic.Count - 1, b = 0; i2 >= 0 && b < 1024; i2--, b++)
            if (ReferenceEquals(_dynamic[i2].Source, src)) { d = _dynamic[i2]; break; }
        // Also false when the entry has no sync state, no proxy or no shared slots.
        if (d == null || d.Sync == null || d.Proxy == null || d.Sync.Shared == null) return false;
        var sync = d.Sync;
        var prox = d.Proxy.sharedMaterials;
        // Every proxied slot gets a private copy, reusing an existing one, and each copy has its
        // hot-debris value set to 1.
        sync.Own ??= new Material[sync.Shared.Length];
        for (int i = 0; i < sync.Shared.Length; i++)
        {
            var proxy = sync.Shared[i];
            if (proxy == null) continue;
            var own = sync.Own[i];
            if (own == null)
            {
                own = new Material(proxy) { name = proxy.name + " (debris)" };
                _ownMaterials.Add(own);
                sync.Own[i] = own;
                if (i < prox.Length) prox[i] = own;
                if (IsTwoSided(proxy)) _twoSidedProxies.Add(own);
            }
            own.SetFloat(IdHotDebris, 1f);
        }
        d.Proxy.sharedMaterials = prox;
        // Entries added here are released by PruneHotDebris once their source is destroyed.
        _hotDebris.Add(d);
        return true;
    }

    public void PruneHotDebris()
    {
        // Walks backwards so RemoveAt does not skip the next entry; a destroyed source has its
        // private copies released.
        for (int i = _hotDebris.Count - 1; i >= 0; i--)
            if (_hotDebris[i].Source == null) { ReleaseOwn(_hotDebris[i]); _hotDebris.RemoveAt(i); }
    }

    /// <summary>Drops a sync's per-slot material copies: they leave the registered list and are destroyed a few frames later by
    /// RetireMaterials.</summary>
    private void ReleaseOwn(DynamicProxy d)
    {
        var own = d.Sync?.Own;
        if (own == null) return;
        // Each copy is stamped with the current frame so RetireMaterials can delay its
        // destruction.
        foreach (var m in own)
            if (m != null) { _ownMaterials.Remove(m); _retiredMaterials.Add((m, Time.frameCount)); }
        d.Sync.Own = null;
    }

    /// <summary>
    /// With all set, every retired material is destroyed now; otherwise only those retired more
    /// than 4 frames ago, so a copy retired at frame 100 is destroyed at frame 105 or later.
    /// </summary>
    private void RetireMaterials(bool all)
    {
        for (int i = _retiredMaterials.Count - 1; i >= 0; i--)
            if (all || Time.frameCount - _retiredMaterials[i].Item2 > 4)
            {
                if (_retiredMaterials[i].Item1 != null) UnityEngine.Object.Destroy(_retiredMaterials[i].Item1);
                _retiredMaterials.RemoveAt(i);
            }
    }

    private void NoteDynamicChange(DynamicProxy d)
    {
        // Skinned, transparent and player proxies produce no change records, and neither does any
        // proxy that is not a MeshRenderer with a mesh.
        if (d.SkinnedProxy != null || d.Mask == TransparentMask || d.Mask == PlayerMask) return;
        if (d.Proxy is not MeshRenderer proxy) return;
        var mesh = proxy.GetComponent<MeshFilter>()?.sharedMesh;
        if (mesh == null) return;
        // gen is captured so each record's Visible returns false once MatGen moves on, the proxy
        // is gone or the entry is hidden.
        var gen = d.MatGen;
        var mats = proxy.sharedMaterials;
        for (int i = 0; i < mats.Length && i < d.Flags.Length; i++)
            if (d.Flags[i] != RayTracingSubMeshFlags.Disabled && mats[i] != null)
            {
                var p = d;
                var twoSided = IsTwoSided(mats[i]);
                // A mask value of 2u also marks the record SkyWall.
                var skyWall = IsSkyWall(mats[i]) || d.Mask == 2u;
                _materialChanges.Add(new TracedSubmesh { Material = mats[i], Mesh = mesh, SubMesh = i, Space = proxy.transform, Source = d.SourceTransform,
                    Owner = d, Static = false, TwoSided = twoSided, SkyWall = skyWall,
                    Visible = () => p.Visible && p.Proxy != null && p.MatGen == gen });
            }
    }

    private void DisposeSync()
    {
        // Registered copies are destroyed at once, then every retired copy is flushed without the
        // frame delay.
        DisposeEyeMasks();
        foreach (var m in _ownMaterials)
        {
            if (m != null) UnityEngine.Object.Destroy(m);
        }
        _ownMaterials.Clear();
        RetireMaterials(true);
        _hot.Clear();
        _syncList.Clear();
        _materialChanges.Clear();
    }

    /// <summary>Statics never move, so this only reacts to a material swap on the source renderer.</summary>
    private void CheckStaticSwap(StaticSource s)
    {
        var r = s.Renderer;
        if (s.Mats == null || r == null) return;
        var t0 = Perf.Now;
        // The finally block still adds the elapsed ticks when the core check throws.
        try { CheckStaticSwapCore(s, r); }
        finally { SyncStaticTicks += Perf.Now - t0; }
    }

    private void CheckStaticSwapCore(StaticSource s, MeshRenderer r)
    {
        // With SwapPhase at 0 the full check runs, at 1, 2 and 3 it returns, and at 4 it runs
        // again.
        if (s.Mats.Length == 1) { if (ReferenceEquals(r.sharedMaterial, s.Mats[0])) return; }
        // Multi-slot: a material swap is rare, so the full GetSharedMaterials check runs on every fourth call per source.
        // The single-material branch above keeps the per-call reference compare.
        else if ((s.SwapPhase++ & 3) != 0) return;
        r.GetSharedMaterials(_syncMats);
        var mats = _syncMats;
        // Only slots present in both arrays are compared, so an added or removed trailing slot is
        // not a change.
        var n = Math.Min(mats.Count, s.Mats.Length);
        var changed = false;
        for (int i = 0; i < n; i++) changed |= !ReferenceEquals(mats[i], s.Mats[i]);
        if (!changed) return;
        for (int i = 0; i < n; i++)
        {
            var m = mats[i];
            if (ReferenceEquals(m, s.Mats[i])) continue;
            // The stored material is updated before any skip below, so a skipped slot does not
            // trigger again at the next check.
            s.Mats[i] = m;
            var slot = s.SlotByMat[i];
            // Slots with no slot record, an untraceable material or bit value 4 set in Part keep
            // their current proxy.
            if (slot == null || !Traceable(m) || (slot.Part & 4) != 0) continue;
            var proxy = Proxy(m);
            // Atlas proxies and a proxy already in place are left alone.
            if (IsAtlasProxy(proxy) || slot.Material == proxy) continue;
            slot.Material = proxy;
            slot.BaseMaterial = proxy;
            slot.MatGen++;
            var c = slot.Group?.Combined;
            if (c != null) c.SubMaterials[slot.Sub] = proxy;
            var g = slot.Group;
            var groupPart = g != null ? g.Parts[slot.Part] : null;
            if (groupPart != null)
            {
                // Cached partial meshes are retired with a frame stamp rather than destroyed here,
                // and the group is marked dirty for a rebuild.
                groupPart.FullStale = true;   // the full mesh and cached partials are rebuilt
                if (groupPart.Partial != null) { _retired.Add((groupPart.Partial, Time.frameCount)); groupPart.Partial = null; groupPart.PartialSet = null; }
                if (groupPart.Partial2 != null) { _retired.Add((groupPart.Partial2, Time.frameCount)); groupPart.Partial2 = null; groupPart.PartialSet2 = null; }
                groupPart.Shown = null;
                MarkGroupDirty(g);
            }
            if (c != null) NoteStaticChange(c, slot);
            SyncStaticSwaps++;
        }
    }

    /// <summary>Change record for a static slot whose proxy material changed during play: the
    /// path tracer re-reads the baked mesh's sub-mesh for this record alone.</summary>
    private void NoteStaticChange(Combined c, Slot slot)
    {
        // gen is captured so the record stops being visible once the slot's MatGen moves on or it
        // has no visible sources; Part bits 1 and 2 give TwoSided and SkyWall, and in FlagsMode no
        // stream data is attached.
        var gen = slot.MatGen;
        var s = slot;
        _materialChanges.Add(new TracedSubmesh { Material = s.Material, Mesh = c.Mesh, SubMesh = s.Sub, Space = c.Root,
            Owner = c, Static = true, TwoSided = (s.Part & 1) != 0, SkyWall = (s.Part & 2) != 0,
            Visible = () => s.VisibleSources > 0 && s.MatGen == gen,
            Streams = c.FlagsMode ? null : c.Streams, Strides = c.FlagsMode ? null : c.Strides, Indices = c.FlagsMode ? null : c.Indices });
    }

    // ---------------------------------------------------------- transparency

    public void SetFlatWaterFade(bool on) => _overlays?.SetFlatFade(on);

    /// <summary>True when the point lies inside the bounds of an active water or blood source.</summary>
    public bool InsideWater(Vector3 p)
    {
        // Skips the scan when ActiveTransparent is zero or less; otherwise every enabled, active
        // water or blood renderer's world bounds are tested.
        if (ActiveTransparent <= 0) return false;
        foreach (var r in _waterSources)
            if (r != null && r.enabled && r.gameObject.activeInHierarchy && r.bounds.Contains(p)) return true;
        return false;
    }

    public int ActiveTransparent { get; private set; }

    private static bool TransparentSource(Material m) => TransparentClassifier.Of(m) != TransparentKind.None;

    /// <summary>Renderers under a skybox hierarchy are never traced as transparents.</summary>
    private bool TransparentCandidate(Renderer r, Material[] mats)
    {
        // Any ancestor whose name contains "Skybox", in any letter case, rules the renderer out.
        if (!Transparents.enabled || !mats.Any(TransparentSource)) return false;
        for (var t = r.transform; t != null; t = t.parent)
            if (t.name.IndexOf("Skybox", StringComparison.OrdinalIgnoreCase) >= 0) return false;
        return true;
    }

    private bool TryAddTransparent(MeshRenderer r, Mesh mesh)
    {
        var mats = r.sharedMaterials;
        if (r.isPartOfStaticBatch || !TransparentCandidate(r, mats)) return false;
        // At least one slot is made even for a mesh reporting no sub-meshes; slots past the
        // material array classify a null material.
        var subFlags = new RayTracingSubMeshFlags[Math.Max(1, mesh.subMeshCount)];
        var proxyMats = new Material[subFlags.Length];
        var kind = TransparentKind.None;
        for (int i = 0; i < subFlags.Length; i++)
        {
            var m = i < mats.Length ? mats[i] : null;
            var k = TransparentClassifier.Of(m);
            subFlags[i] = k != TransparentKind.None ? RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly : RayTracingSubMeshFlags.Disabled;
            // Every non-transparent slot gets the disabled material
            proxyMats[i] = k != TransparentKind.None ? TransparentProxy(m, k) : _disabledMaterial;
            // kind ends as the kind of the last transparent slot.
            if (k != TransparentKind.None) kind = k;
        }
        if (kind == TransparentKind.None) return false;
        var p = CreateMeshProxy(r.name + " (transparent) [UltraRT]", r.transform, mesh, proxyMats);
        var twoSided = mats.Any(m => TransparentSource(m) && SourceTwoSided(m));
        AddDynamic(r, p, subFlags, null, TransparentMask, twoSided);
        // The new entry is read as the last item of _dynamic right after AddDynamic.
        _dynamic[_dynamic.Count - 1].ShadowMask = GlassShadowBit(subFlags, proxyMats);
        if (kind == TransparentKind.Water)
        {
            _transparentWater++;
            _waterSources.Add(r);
            NoteRippleWater(r);
        }
        if (kind == TransparentKind.Blood)
        {
            _transparentBlood++;
            _waterSources.Add(r);
            foreach (var m in r.sharedMaterials)
                if (TransparentClassifier.Of(m) == TransparentKind.Blood) _bloodMaterials.Add(m.name);
        }
        else _transparentGlass++;

        if (mats.Any(TransparentClassifier.Frosted)) AddFrostedScene(r, mesh, mats);
        // The overlay manager is created on the first transparent when an overlay shader exists;
        // renderers it cannot attach are counted.
        if (_overlays == null && OverlayShader != null) _overlays = new TransparentOverlays(OverlayShader, Transparents);
        if (_overlays == null || !_overlays.Attach(r)) _transparentNoOverlay++;
        // The diagnostic log keeps at most 40 lines and names the last transparent material.
        if (_transparentLog.Count < 40) _transparentLog.Add($"  {kind} '{GameControlPath(r.transform)}' mat '{mats.Last(TransparentSource).name}' at {r.bounds.center:F1} size {r.bounds.size:F1}"
            + (r.gameObject.activeInHierarchy ? "" : " (inactive)"));
        return true;
    }
}
