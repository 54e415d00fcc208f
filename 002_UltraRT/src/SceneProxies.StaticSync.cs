/*
 * Keeps static scene geometry in the ray tracing acceleration structure in step with the game, and
 * lifts displaced static submeshes out into standalone meshes. Each SyncStatic call does several
 * jobs in order. It destroys meshes retired a few frames earlier and queues rooms newly listed by
 * checkpoints. It then re-checks watched objects and a round-robin slice of sources, and rebuilds
 * dirty groups under a build budget. Visibility flows from source to slot counters to the dirty
 * group list, and UpdatePart then chooses a full, cached partial or freshly built mesh and re-adds
 * the instance. Lifted slots are keyed by combined mesh and submesh index and become dynamic
 * proxies in AddLiftedTransparents. DisposeStatic and DisposeLifted destroy owned meshes and clear
 * all state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Passing force flushes retired meshes of any age, scans every source instead of at most 256,
    /// and removes the group build budget. When no groups exist it returns right after the dynamic
    /// sync, leaving counters and the retired list untouched.
    /// </summary>
    private void SyncStatic(bool force)
    {
        SyncStaticDynamic(force);

        if (_groups.Count == 0)
        {
            return;
        }

        _staticFrames++;
        // A retired mesh is destroyed only once more than 4 frames have passed, e.g. retired on
        // frame 100, destroyed on frame 105 or later. Walking backwards keeps indices valid across
        // RemoveAt.
        for (var i = _retired.Count - 1; i >= 0; i--)
        {
            if (Time.frameCount - _retired[i].Frame > 4 || force)
            {
                if (_retired[i].Mesh != null)
                {
                    UnityEngine.Object.Destroy(_retired[i].Mesh);
                }

                _retired.RemoveAt(i);
            }
        }

        if (StaticActivation)
        {
            // Each watch compares the checkpoint's newRooms with the snapshot from its previous
            // check and queues only rooms absent from that snapshot. A watch whose checkpoint is
            // gone is dropped.
            for (var i = _checkpoints.Count - 1; i >= 0; i--)
            {
                var watch = _checkpoints[i];
                if (watch.Checkpoint == null)
                {
                    _checkpoints.RemoveAt(i);
                    continue;
                }

                var refs = watch.Checkpoint.newRooms;
                if (refs != null && !SameRefs(refs, watch.Last))
                {
                    foreach (var r in refs)
                    {
                        if (r != null && Array.IndexOf(watch.Last, r) < 0)
                        {
                            _pendingRoots.Add(r);
                        }
                    }

                    // Copying to an array freezes the snapshot, so later edits to the live list
                    // still show up in SameRefs.
                    watch.Last = refs.ToArray();
                }
            }

            if (_pendingRoots.Count > 0)
            {
                // Iterating a copy keeps this loop independent of _pendingRoots while the roots
                // are registered.
                var roots = _pendingRoots.ToArray();
                _pendingRoots.Clear();
                foreach (var root in roots)
                {
                    if (root != null)
                    {
                        RegisterRoot(root);
                    }
                }
            }

            for (var i = _watchers.Count - 1; i >= 0; i--)
            {
                var observed = _watchers[i];
                var go = observed.Object;
                // For a destroyed object, its sources are re-read without a known value, so
                // EvaluateStatic can find them gone and mark them dead. Removal swaps in the last
                // watcher. This is safe for the backwards loop because the moved entry was already
                // visited.
                if (go == null)
                {
                    foreach (var source in observed.Sources)
                    {
                        EvaluateStatic(source);
                    }

                    _watcherByObject.Remove(go);
                    _watchers[i] = _watchers[^1];
                    _watchers.RemoveAt(_watchers.Count - 1);
                    _sumWatcherFlips++;
                    continue;
                }

                // Going inactive passes false, since an inactive object hides all its sources.
                // Going active passes null, so each source still checks its own renderer and
                // activeInHierarchy.
                var now = go.activeInHierarchy;
                if (now != observed.Active)
                {
                    observed.Active = now;
                    _sumWatcherFlips++;
                    foreach (var source in observed.Sources)
                    {
                        EvaluateStatic(source, now ? null : false);
                    }
                }
            }

            // Scans at most 256 sources per frame starting after _staticCursor, or all of them
            // when forced. With 1000 sources a full pass takes 4 frames. With zero sources the
            // bound is 0, so the modulo never runs.
            var total = _staticSources.Count;
            for (var k = 0; k < Math.Min(total, force ? total : 256); k++)
            {
                _staticCursor = (_staticCursor + 1) % total;
                var source = _staticSources[_staticCursor];
                EvaluateStatic(source);

                if (MaterialSync && !source.Dead && source.Mats != null)
                {
                    CheckStaticSwap(source);
                }
            }

            // Compaction waits until dead sources exceed 1024 and make up more than half
            // the list.
            if (_deadSources > 1024 && _deadSources * 2 > _staticSources.Count)
            {
                CompactSources();
            }
        }

        if (_dirtyGroups.Count > 0)
        {
            // Groups that run out of budget are packed to the front with write index w, which
            // keeps their order. Their Dirty flag stays true, so MarkGroupDirty cannot add them
            // twice, and w counts them as deferred.
            var budget = force ? int.MaxValue : 4;
            var w = 0;
            for (var i = 0; i < _dirtyGroups.Count; i++)
            {
                var g = _dirtyGroups[i];
                if (UpdateGroup(g, ref budget))
                {
                    g.Dirty = false;
                }
                else
                {
                    _dirtyGroups[w++] = g;
                }
            }

            _sumDeferred += w;
            _dirtyGroups.RemoveRange(w, _dirtyGroups.Count - w);
        }

        // Logs only if some watcher flip, source flip or late source occurred, but resets every
        // counter either way.
        if (_staticFrames >= SummaryFrames)
        {
            if (_sumWatcherFlips + _sumSourceFlips + _sumLate > 0)
            {
                _log.LogInfo(
                    $"Static activation (level {_groupLevel}): {StaticInstancesActive}/{_staticPartsTotal} " +
                    $"instances, {StaticRecordsActive}/{_staticRecordsTotal} records in RTAS; " +
                    $"last {_staticFrames} frames: {_sumWatcherFlips} watcher flips, " +
                    $"{_sumSourceFlips} source flips, {_sumAddRemove} add/remove, " +
                    $"{_sumPartial} partial builds ({_sumPartialMs:F2} ms, max {_maxPartialMs:F2}), " +
                    $"{_sumReused} cached partials, {_sumDeferred} deferred, " +
                    $"+{_sumLate} late sources; {_staticSources.Count} sources, {_watchers.Count} watchers");
            }

            _sumWatcherFlips = _sumSourceFlips = _sumPartial = _sumReused = _sumAddRemove =
                _sumLate = _sumDeferred = 0;
            (_sumPartialMs, _maxPartialMs) = (0, 0);

            _staticFrames = 0;
        }
    }

    /// <summary>
    /// The comparison is order-sensitive, so the same rooms in a new order count as changed. That
    /// only triggers a rescan that queues nothing, because each room is already in the snapshot.
    /// </summary>
    private static bool SameRefs(List<GameObject> a, GameObject[] b)
    {
        if (a.Count != b.Length)
        {
            return false;
        }

        for (var i = 0; i < b.Length; i++)
        {
            if (!ReferenceEquals(a[i], b[i]))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// A non-null known gives the visibility without reading the renderer. A missing renderer or
    /// object marks the source dead once and counts it toward compaction. On a flip, each slot's
    /// VisibleSources moves by one, so a slot shared by several sources stays shown while any of
    /// them is visible.
    /// </summary>
    private void EvaluateStatic(StaticSource s, bool? known = null)
    {
        if (s.Dead)
        {
            return;
        }

        bool vis;
        if (known.HasValue)
        {
            vis = known.Value;
        }
        else
        {
            var r = s.Renderer;
            if (r == null || s.Object == null)
            {
                s.Dead = true;
                ++_deadSources;
                vis = false;
            }
            else
            {
                vis = r.enabled && s.Object.activeInHierarchy;
            }
        }

        if (vis == s.Visible)
        {
            return;
        }

        s.Visible = vis;
        _sumSourceFlips++;
        foreach (var slot in s.Slots)
        {
            slot.VisibleSources += vis ? 1 : -1;
            MarkGroupDirty(slot.Group);
        }
    }

    /// <summary>
    /// The Dirty flag keeps a group from entering _dirtyGroups more than once.
    /// </summary>
    private void MarkGroupDirty(Group g)
    {
        if (g == null || g.Dirty)
        {
            return;
        }

        g.Dirty = true;
        _dirtyGroups.Add(g);
    }

    /// <summary>
    /// Resetting the cursor restarts the round-robin scan, because indices shift after removal.
    /// </summary>
    private void CompactSources()
    {
        _staticSources.RemoveAll(s => s.Dead);

        foreach (var w in _watchers)
        {
            w.Sources.RemoveAll(static s => s.Dead);
        }

        _deadSources = 0;
        _staticCursor = 0;
    }

    /// <summary>
    /// A group has up to 8 parts indexed by flag bits: 1 two-sided, 2 sky-wall, 4 transparent. Each
    /// present part is tried even after one defers, so parts needing no build still update. Returns
    /// true only if none deferred.
    /// </summary>
    private bool UpdateGroup(Group g, ref int budget)
    {
        var done = true;
        for (var p = 0; p < 8; p++)
        {
            if (g.Parts[p] != null && !UpdatePart(g, p, ref budget))
            {
                done = false;
            }
        }

        return done;
    }

    private bool UpdatePart(Group g, int p, ref int budget)
    {
        var members = g.Slots[p];
        var gp = g.Parts[p];
        var c = g.Combined;

        var n = members.Count;
        var visible = 0;
        // Starts as unchanged only for a part already in RTAS with a recorded shown set, and is
        // cleared at the first member whose visibility differs.
        var unchanged = gp.InRtas && gp.Shown != null;
        for (var k = 0; k < n; k++)
        {
            var on = members[k].VisibleSources > 0;
            if (on)
            {
                visible++;
            }

            if (unchanged && gp.Shown[k] != on)
            {
                unchanged = false;
            }
        }

        // With nothing visible, the part leaves RTAS if it was there and counts as done.
        if (visible == 0)
        {
            if (gp.InRtas)
            {
                RemovePart(gp);
                _sumAddRemove++;
            }

            return true;
        }

        if (unchanged)
        {
            return true;
        }

        // A fresh array is needed because it is stored as gp.Shown and possibly PartialSet, and
        // reusing one would alter those cached sets.
        bool[] shown = new bool[n];
        for (var k = 0; k < n; k++)
        {
            shown[k] = members[k].VisibleSources > 0;
        }

        Mesh mesh;
        Material[] mats;
        RayTracingSubMeshFlags[] masks;
        // Flags mode keeps the combined mesh and hides submeshes by leaving their flags zero. Only
        // visible members get SubmeshOn for their submesh's material, with no build and no budget
        // spent.
        if (c.FlagsMode)
        {
            mesh = c.Mesh;
            mats = c.SubMaterials;
            masks = new RayTracingSubMeshFlags[c.Mesh.subMeshCount];
            for (var k = 0; k < n; k++)
            {
                if (shown[k])
                {
                    masks[members[k].Sub] = SubmeshOn(mats[members[k].Sub]);
                }
            }
        }
        else if (visible == n)
        {
            // When all members are visible the full mesh is used, and rebuilt only if FullStale,
            // at one budget unit. A failed rebuild still clears FullStale and keeps the previous
            // full mesh. A replaced mesh is retired unless it is the combined mesh itself.
            if (gp.FullStale)
            {
                if (budget <= 0)
                {
                    return false;
                }

                budget--;
                try
                {
                    var fullMesh = BuildGroupMesh(c, members, null, c.Name + " " + g.Name, out var fullMats);

                    if (gp.Full != null && gp.Full != c.Mesh)
                    {
                        _retired.Add((gp.Full, Time.frameCount));
                    }

                    gp.Full = fullMesh;
                    gp.FullMaterials = fullMats;
                    gp.FullRecords = fullMats.Length;
                }
                catch (Exception e)
                {
                    _log.LogWarning($"Group rebuild after a material swap failed for '{c.Name}' / '{g.Name}': {e.Message}");
                }

                gp.FullStale = false;
            }

            mesh = gp.Full;
            mats = gp.FullMaterials;
            masks = AllOn(mats);
        }
        else if (gp.Partial != null && SameSet(gp.PartialSet, shown))
        {
            mesh = gp.Partial;
            mats = gp.PartialMaterials;
            masks = AllOn(mats);
            _sumReused++;
        }
        else if (gp.Partial2 != null && SameSet(gp.PartialSet2, shown))
        {
            (gp.Partial, gp.Partial2) = (gp.Partial2, gp.Partial);
            (gp.PartialMaterials, gp.PartialMaterials2) = (gp.PartialMaterials2, gp.PartialMaterials);
            (gp.PartialSet, gp.PartialSet2) = (gp.PartialSet2, gp.PartialSet);
            mesh = gp.Partial;
            mats = gp.PartialMaterials;
            masks = AllOn(mats);
            _sumReused++;
        }
        else
        {
            // On a cache miss a partial is built for one budget unit, or false is returned to
            // defer. On success the old Partial moves to Partial2 and the old Partial2 is retired.
            // On failure the full mesh is shown instead.
            if (budget <= 0)
            {
                return false;
            }

            budget--;
            var sw = Stopwatch.StartNew();
            Mesh built = null;
            Material[] builtMats = null;
            try
            {
                built = BuildGroupMesh(c, members, shown, c.Name + " " + g.Name + " partial", out builtMats);
            }
            catch (Exception e)
            {
                _log.LogWarning(
                    $"Partial rebuild of '{c.Name}' / '{g.Name}' failed, showing the whole group: {e.Message}");
            }

            if (built == null)
            {
                mesh = gp.Full;
                mats = gp.FullMaterials;
            }
            else
            {
                if (gp.Partial2 != null)
                {
                    _retired.Add((gp.Partial2, Time.frameCount));
                }

                gp.Partial2 = gp.Partial;
                gp.PartialMaterials2 = gp.PartialMaterials;
                gp.PartialSet2 = gp.PartialSet;
                gp.Partial = mesh = built;
                gp.PartialMaterials = mats = builtMats;
                gp.PartialSet = shown;

                var ms = sw.Elapsed.TotalMilliseconds;
                _sumPartial++;
                _sumPartialMs += ms;
                _maxPartialMs = Math.Max(_maxPartialMs, ms);
                // Only the first 12 partial builds are logged.
                if (_loggedPartial++ < 12)
                {
                    _log.LogInfo(
                        $"Partial group mesh '{c.Name}' / '{g.Name}'{PartName(p)}: {visible}/{n} submeshes, {mesh.vertexCount:N0} verts, {ms:F2} ms");
                }
            }

            masks = AllOn(mats);
        }

        // An instance already in RTAS is removed before being re-added with the new mesh, so the
        // add/remove counter counts only fresh additions.
        if (gp.InRtas)
        {
            RemovePart(gp);
        }
        else
        {
            _sumAddRemove++;
        }

        gp.Filter.sharedMesh = mesh;
        gp.Proxy.sharedMaterials = mats;

        uint eligibility = gp.Transparent ? GlassShadowBit(masks, mats) : 0u;
        // The third argument is true for parts without the two-sided bit. The mask is
        // TransparentMask for transparent parts, otherwise 2 for sky-wall and 1 for the rest. For
        // example p=3 gives mask 2 and false. Transparent parts also OR in the glass shadow bit.
        Rtas.AddInstance(gp.Proxy, masks, (p & 1) == 0, FrontCounterClockwise,
            (gp.Transparent ? TransparentMask : (p & 2) != 0 ? 2u : 1u) | eligibility, c.Id);
        gp.InRtas = true;
        if (gp.Transparent)
        {
            CountTransparent(true);
        }

        gp.Shown = shown;
        // Records counts submeshes with nonzero flags, e.g. flags mode with 3 of 5 submeshes
        // visible gives 3.
        gp.Records = masks.Count(static f => f != 0);
        StaticRecordsActive += gp.Records;
        StaticInstancesActive++;
        return true;
    }

    /// <summary>
    /// A null cached set never matches, so an empty cache slot is never reused.
    /// </summary>
    private static bool SameSet(bool[] a, bool[] b)
    {
        if (a is not { Length: var n } || n != b.Length)
        {
            return false;
        }

        for (var i = 0; i < n; i++)
        {
            if (a[i] != b[i])
            {
                return false;
            }
        }

        return true;
    }

    private static string PartName(int p) =>
        ((p & 1) != 0 ? " two-sided" : "") + ((p & 2) != 0 ? " sky-wall" : "") + ((p & 4) != 0 ? " transparent" : "");

    /// <summary>
    /// Every submesh gets SubmeshOn for its material, for meshes built to contain only shown
    /// members.
    /// </summary>
    private static RayTracingSubMeshFlags[] AllOn(Material[] mats)
    {
        var f = new RayTracingSubMeshFlags[mats.Length];
        for (var k = 0; k < mats.Length; k++)
        {
            f[k] = SubmeshOn(mats[k]);
        }

        return f;
    }

    /// <summary>
    /// The transparent count drops only if the part was in RTAS, so InRtas must still be set at
    /// that check.
    /// </summary>
    private void RemovePart(GroupPart gp)
    {
        if (gp.Proxy != null)
        {
            Rtas.RemoveInstance(gp.Proxy);
        }

        if (gp.InRtas && gp.Transparent)
        {
            CountTransparent(false);
        }

        gp.InRtas = false;
        StaticRecordsActive -= gp.Records;
        StaticInstancesActive--;
        gp.Records = 0;
    }

    /// <summary>
    /// Retired meshes are destroyed at once here, whatever their age.
    /// </summary>
    private void DisposeStatic()
    {
        DisposeStaticDynamic();
        foreach (var g in _groups)
        {
            foreach (var gp in g.Parts)
            {
                if (gp == null)
                {
                    continue;
                }

                // A flags-mode part aliases the combined mesh.
                if (gp.Full != null && !g.Combined.FlagsMode)
                {
                    UnityEngine.Object.Destroy(gp.Full);
                }

                if (gp.Partial != null)
                {
                    UnityEngine.Object.Destroy(gp.Partial);
                }

                if (gp.Partial2 != null)
                {
                    UnityEngine.Object.Destroy(gp.Partial2);
                }
            }
        }

        foreach (var r in _retired)
        {
            if (r.Mesh != null)
            {
                UnityEngine.Object.Destroy(r.Mesh);
            }
        }

        _retired.Clear();
        DisposeLifted();
        _groups.Clear();
        _combined.Clear();
        _staticSources.Clear();
        _watchers.Clear();
        _watcherByObject.Clear();
        _dirtyGroups.Clear();
        _toggles.Clear();
        _checkpoints.Clear();
        _pendingRoots.Clear();
        _foldedSlots.Clear();
        StaticInstancesActive = _staticRecordsTotal = _staticPartsTotal = 0;
        StaticRecordsActive = 0;
    }

    // ------------------------------------------------------------------
    //  Static displaced transparents: lifted to RT dynamic proxies

    public int LiftedSlots => _lifted.Count;

    /// <summary>
    /// Transparent materials also need TransparentCandidate, while opaque ones need
    /// LiftStaticOpaque and Traceable.
    /// </summary>
    private bool WillLift(Renderer r, Material m) =>
        LiftStaticDisplaced && DisplacementBuild && HasDisplacement(m)
        && ((TransparentClassifier.Of(m) != 0 && TransparentCandidate(r, r.sharedMaterials)) || (LiftStaticOpaque && Traceable(m)));

    /// <summary>
    /// A slot's part bit 4 decides transparent versus opaque. The material index is the slot index
    /// minus the source's subMeshStartIndex. A lifted slot is nulled and given the disabled
    /// material so the combined mesh no longer shows it, while a failed extraction leaves the slot
    /// in place.
    /// </summary>
    private void LiftDisplacedTransparents(Combined c)
    {
        if (!LiftStaticDisplaced || !DisplacementBuild || c.Streams == null || c.Indices == null)
        {
            return;
        }

        for (var si = 0; si < c.Slots.Length; si++)
        {
            var slot = c.Slots[si];
            if (slot == null || slot.Source == null)
            {
                continue;
            }

            var liftOpaque = (slot.Part & 4) == 0;
            if (liftOpaque && !LiftStaticOpaque)
            {
                continue; // opaque displaced sources lift under their own flag
            }

            var mats = slot.Source.sharedMaterials;
            var sub = si - slot.Source.subMeshStartIndex;
            var m = sub >= 0 && sub < mats.Length ? mats[sub] : null;
            if (!HasDisplacement(m))
            {
                continue;
            }

            Mesh mesh;
            try
            {
                mesh = ExtractSlotMesh(c, slot, $"{c.Name} sub {si}");
            }
            catch (Exception e)
            {
                _liftedFailed++;
                _log.LogWarning(
                    $"Static displaced transparent: '{GameControlPath(slot.Source.transform)}' submesh {si} of '{c.Name}' not lifted (rest pose): {e.Message}");
                continue;
            }

            c.Slots[si] = null;
            c.SubMaterials[si] = _disabledMaterial;
            _lifted[(c.Mesh, si)] = new LiftedSlot
            {
                Mesh = mesh, Kind = slot.Kind, Opaque = liftOpaque,
                Material = slot.Material, Source = GameControlPath(slot.Source.transform),
            };
        }
    }

    /// <summary>
    /// Copies vertices VMin through VMax inclusive and rebases each index by BaseVertex minus VMin.
    /// For example, with VMin 100, VMax 199 and BaseVertex 40, there are 100 vertices and index 70
    /// becomes 10.
    /// </summary>
    private static Mesh ExtractSlotMesh(Combined c, Slot slot, string name)
    {
        var vertexCount = slot.VMax - slot.VMin + 1;
        if (vertexCount <= 0 || slot.IndexCount <= 0)
        {
            throw new Exception("empty slot");
        }

        var indices = new int[slot.IndexCount];
        var vertexBase = slot.BaseVertex - slot.VMin;
        for (var i = 0; i < indices.Length; i++)
        {
            indices[i] = (int)c.Indices[slot.IndexStart + i] + vertexBase;
        }

        // 16-bit indices are used only when the vertex count fits below 65536.
        var mesh = new Mesh { name = name + " [UltraRT lifted]", indexFormat = vertexCount > 65535 ? IndexFormat.UInt32 : IndexFormat.UInt16, hideFlags = HideFlags.HideAndDontSave | HideFlags.DontSaveInEditor | HideFlags.DontSaveInBuild };
        try
        {
            mesh.SetVertexBufferParams(vertexCount, c.Attributes);
            for (var si = 0; si < c.Streams.Length; si++)
            {
                var stride = c.Strides[si];
                if (stride == 0)
                {
                    continue;
                }

                var data = new byte[vertexCount * stride];
                // Each stream is copied from byte VMin times stride, and streams with stride 0 are
                // skipped.
                Buffer.BlockCopy(c.Streams[si], slot.VMin * stride, data, 0, data.Length);
                mesh.SetVertexBufferData(data, 0, 0, data.Length, si, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
            }

            mesh.SetIndices(indices, MeshTopology.Triangles, 0, calculateBounds: false);
            mesh.RecalculateBounds();
        }
        catch
        {
            // The partly built mesh is destroyed before rethrowing, so a failed lift leaves no
            // mesh behind.
            UnityEngine.Object.Destroy(mesh);
            throw;
        }

        return mesh;
    }

    /// <summary>
    /// Looks up each material under the same key that LiftDisplacedTransparents used, combined mesh
    /// plus absolute submesh index. Overlay and null materials are skipped. Returns only the kinds
    /// of transparent lifts.
    /// </summary>
    private List<TransparentKind> AddLiftedTransparents(MeshRenderer r, Combined c)
    {
        var added = new List<TransparentKind>();
        if (_lifted.Count == 0 || r == null || c == null)
        {
            return added;
        }

        var mats = r.sharedMaterials;
        for (var k = 0; k < mats.Length; k++)
        {
            if (TransparentOverlays.IsOverlay(mats[k]))
            {
                continue;
            }

            if (!_lifted.TryGetValue((c.Mesh, r.subMeshStartIndex + k), out var lifted))
            {
                continue;
            }

            if (mats[k] == null)
            {
                continue;
            }

            if (lifted.Opaque)
            {
                var opaque = CreateMeshProxy(r.name + " (static, displaced) [UltraRT]", c.Root, lifted.Mesh, new[] { lifted.Material });
                AddDynamic(r, opaque, new[] { SubmeshOn(mats[k]) }, new[] { mats[k] });
                // Reads the last _dynamic entry as the proxy just added, for the log line.
                var dp0 = _dynamic[^1];
                _liftedProxies++;
                _liftedOpaque++;
                if (_liftedProxies <= 12)
                {
                    _log.LogInfo(
                        $"Static displaced opaque: '{GameControlPath(r.transform)}' '{mats[k].name}' submesh {r.subMeshStartIndex + k} of '{c.Name}' " +
                        $"lifted, {lifted.Mesh.vertexCount} verts, {(dp0.Disp != null ? "displaced" : "NOT displaced (rest pose)")}");
                }
            }
            else
            {
                var kind = TransparentClassifier.Of(mats[k]);
                if (kind == 0)
                {
                    // Falls back to the kind recorded at lift time when the current material
                    // classifies as zero.
                    kind = lifted.Kind;
                }

                var flags = new[] { RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.ClosestHitOnly };
                var liftMats = new[] { TransparentProxy(mats[k], kind) };
                var proxy = CreateMeshProxy($"{r.name} (static, displaced {kind}) [UltraRT]", c.Root,
                    lifted.Mesh, liftMats);
                AddDynamic(r, proxy, flags, new[] { mats[k] }, TransparentMask, SourceTwoSided(mats[k]));
                var dp = _dynamic[^1];
                // The shadow mask is set on the new dynamic entry from the proxy material's glass
                // shadow bit.
                dp.ShadowMask = GlassShadowBit(flags, liftMats);
                _liftedProxies++;
                if (_liftedProxies <= 12)
                {
                    _log.LogInfo(
                        $"Static displaced transparent: '{GameControlPath(r.transform)}' {kind} '{mats[k].name}' submesh {r.subMeshStartIndex + k} of '{c.Name}' " +
                        $"lifted, {lifted.Mesh.vertexCount} verts, {(dp.Disp != null ? "displaced" : "NOT displaced (rest pose)")}");
                }

                added.Add(kind);
            }
        }

        return added;
    }

    /// <summary>
    /// Destroys every extracted mesh and resets the lift counters and the noted-transparent set.
    /// </summary>
    private void DisposeLifted()
    {
        foreach (var l in _lifted.Values)
        {
            if (l.Mesh != null)
            {
                UnityEngine.Object.Destroy(l.Mesh);
            }
        }

        _lifted.Clear();
        _notedTransparent.Clear();
        _liftedProxies = _liftedFailed = _liftedOpaque = 0;
    }
}
