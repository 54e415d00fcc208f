/*
 * Keeps the ray-tracing acceleration structure (Rtas) in step with the scene's moving, toggling
 * and re-posing renderers through hidden proxy objects. SyncDynamic drives each sync pass: it
 * syncs static proxies, re-evaluates dirty sources, walks the active list to push transform,
 * blend-shape and motion-vector updates, polls hidden sources, and uploads motion data last.
 * Evaluate alone moves a proxy into or out of the RTAS and the _active list, and sets up its
 * motion slot and skin history segment; queued and settle re-adds later remove and re-add
 * instances that are already in. RecordMotionCopies is called separately with a command buffer to
 * copy posed skinned vertices into the motion history, and can also run probe diagnostics.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Experimental.Rendering;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    /// <summary>
    /// Returns true when the renderer's own name, or its direct parent's name, contains
    /// "OutOfBounds" in any case. It also returns true when the bounds diagonal is over 1000 and
    /// contains the last known player position: bounds of size (800,800,800) have a diagonal of
    /// about 1386, so they qualify if they contain the player. Each exclusion is logged.
    /// </summary>
    private bool IsBackdrop(Renderer r)
    {
        Bounds b = r.bounds;
        var n = r.name;
        // Only one parent level is checked; a grandparent named "OutOfBounds" does not count.
        bool nameMatch = n.IndexOf("OutOfBounds", StringComparison.OrdinalIgnoreCase) >= 0
                         || (r.transform.parent != null
                             && r.transform.parent.name.IndexOf("OutOfBounds", StringComparison.OrdinalIgnoreCase) >= 0);
        // Anything very large that contains the player is a backdrop, not level geometry.
        bool enclosing = b.size.magnitude > 1000f && _playerPos.HasValue && b.Contains(_playerPos.Value);
        // Without a known player position, only a name match can exclude a renderer.
        if (!nameMatch && !enclosing) return false;
        _log.LogInfo($"Excluded backdrop '{GameControlPath(r.transform)}' size={b.size.magnitude:F0} "
                     + $"({(nameMatch ? "named" : "encloses player")})");
        return true;
    }

    /// <summary>
    /// Builds a slash-joined path by prepending each ancestor's name. A transform "Gun" under
    /// "Player/Arm" gives "Player/Arm/Gun". Here it feeds log text and the TraceFilter and
    /// MotionProbeFilter substring matches.
    /// </summary>
    private static string GameControlPath(Transform t)
    {
        string s = t.name;
        for (Transform p = t.parent; p != null; p = p.parent) s = p.name + "/" + s;
        return s;
    }

    // Our proxies are hide-flagged objects named with a marker. Anything reading "the scene" has to skip them.
    public static bool IsProxyObject(GameObject go)
        => (go.hideFlags & HideFlags.HideInHierarchy) != 0 && go.name.EndsWith("[UltraRT]", StringComparison.Ordinal);

    /// <summary>
    /// The name is used exactly as passed. IsProxyObject only recognises the object if the caller's
    /// name ends with "[UltraRT]".
    /// </summary>
    private MeshRenderer CreateMeshProxy(string name, Transform parent, Mesh mesh, Material[] materials)
    {
        var go = NewProxyObject(name, parent);
        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.sharedMaterials = materials;
        mr.shadowCastingMode = ShadowCastingMode.Off;
        mr.receiveShadows = false;
        // TLAS only: the proxies pay no raster cost.
        mr.forceRenderingOff = true;
        _known.Add(mr);
        return mr;
    }

    // One per skinned renderer (not per material).
    private SkinnedMeshRenderer CreateSkinnedProxy(SkinnedMeshRenderer src, Material[] mats, bool player)
    {
        // The suffix lets IsProxyObject recognise the proxy. Parenting it to the source makes it
        // follow the source's transform.
        var go = NewProxyObject(src.name + " [UltraRT]", src.transform);
        var smr = go.AddComponent<SkinnedMeshRenderer>();
        smr.sharedMesh = src.sharedMesh;
        // Sharing the source's bones and root bone makes the proxy pose from the same skeleton as
        // the visible character.
        smr.bones = src.bones;
        smr.rootBone = src.rootBone;
        smr.localBounds = src.localBounds;
        // Keep posing while offscreen, or a moving character's pose freezes.
        smr.updateWhenOffscreen = true;
        // Each material is mapped one for one, so the array stays aligned with submeshes.
        // Untraceable materials become _disabledMaterial, and the player gets the lit-variant
        // path.
        smr.sharedMaterials = mats.Select(player ? (Func<Material, Material>)PlayerProxyOrDisabled : ProxyOrDisabled).ToArray();
        smr.shadowCastingMode = ShadowCastingMode.Off;
        smr.receiveShadows = false;
        // DynamicGeometry makes the RTAS take the skinned, deformed vertices rather than the bind
        // pose.
        smr.rayTracingMode = RayTracingMode.DynamicGeometry;
        // The |= keeps any buffer targets already set and adds Raw, so the skinned vertex buffer
        // can be read as a raw buffer.
        smr.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
        // Unlike mesh proxies, skinned proxies can be drawn when SkinnedProxiesVisible is set.
        smr.forceRenderingOff = !SkinnedProxiesVisible;
        _known.Add(smr);
        return smr;
    }

    private GameObject NewProxyObject(string name, Transform parent)
    {
        // HideInHierarchy is one half of the IsProxyObject test, so it must stay.
        var go = new GameObject(name) { hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable };
        // worldPositionStays=false gives the proxy an identity local transform, so it sits exactly
        // on its parent.
        if (parent != null) go.transform.SetParent(parent, false);
        // Same layer as the source.
        go.layer = parent != null ? parent.gameObject.layer : 0;
        _proxyObjects.Add(go);
        return go;
    }

    public void SyncDynamic(bool force = false)
    {
        RefreshUnlitIfChanged();
        long t0 = Perf.Now;
        SyncStatic(force);
        Perf.Add(Perf.Sec.Static, t0);
        long t1 = Perf.Now;
        // On demand: evaluate everything once.
        if (force) foreach (var d in _dynamic) _dirty.Add(d);
        // Otherwise only sources flagged dirty get re-evaluated.
        if (_dirty.Count > 0)
        {
            // Counts every dirty evaluation, including ones forced by force=true.
            DirtyEvaluations += _dirty.Count;
            foreach (var d in _dirty) Evaluate(d);
            _dirty.Clear();
        }
        // Runs after dirty evaluation. Instances added this pass join the queue with a later due
        // frame, so they are not re-added in the same pass unless the delay is zero or less.
        if (_reAddQueue.Count > 0) ProcessReAdds();
        long t2 = Perf.Now;
        DirtyTicks += t2 - t1;

        // A quarter of the active set is rechecked each pass for a lost proxy, a disabled source or a
        // hidden layer.
        _enabledPhase = (_enabledPhase + 1) & 3;
        // Walks backwards because Evaluate may remove the entry from _active. Removing at or after
        // index i leaves the entries still to visit in place.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var d = _active[i];
            // A destroyed source is evaluated on every pass. The other checks run only when the
            // index's low two bits equal the phase: with phase 2, only indices 2, 6, 10 and so on
            // are rechecked.
            if (d.Source == null || (((i & 3) == _enabledPhase)
                && (d.Proxy == null || !d.Source.enabled || HeldHidden(d))))
                Evaluate(d);
            else
            {
                if (d.SkinnedProxy != null)
                {
                    // Copies the first BlendShapes weights from the source each pass, so a proxy
                    // with no blend shapes skips the loop.
                    for (int j = 0; j < d.BlendShapes; j++)
                        d.SkinnedProxy.SetBlendShapeWeight(j, d.SkinnedSource.GetBlendShapeWeight(j));
                    // For skinned proxies this matrix ignores the root's scale, so a scale-only
                    // change leaves curMotion equal to CurM and is caught by the next branch
                    // instead.
                    Matrix4x4 curMotion = MotionMatrix(d);
                    if (SkinnedTransformUpdates && curMotion != d.CurM)
                    {
                        Rtas.UpdateInstanceTransform(d.Proxy);
                        SkinnedTransformUpdateCount++;
                        // Re-recording RootWorld after a move keeps the scale branch from also
                        // firing on the next pass.
                        if (d.Root) d.RootWorld = d.Root.localToWorldMatrix;
                    }
                    else if (d.Root && d.Root.localToWorldMatrix != d.RootWorld)
                    {
                        var m = d.Root.localToWorldMatrix;
                        // Mirroring is detected when the determinant's sign differs from the
                        // stored one. A root going from scale (1,1,1) to (-1,1,1) turns a positive
                        // determinant negative.
                        bool mirrored = (m.determinant < 0f) != (d.RootWorld.determinant < 0f);
                        // Scale-change logs are capped at twelve in total.
                        if (_scaleLogs < 12)
                        {
                            _scaleLogs++;
                            _log.LogInfo($"Skinned root scale changed without moving: '{GameControlPath(d.Source.transform)}' "
                                         + $"(root '{d.Root.name}' scale {d.Root.lossyScale:F3}{(mirrored ? ", mirrored: re-added" : "")})");
                        }
                        // A mirrored root flips the triangle facing: re-add so the instance takes the new
                        // front winding.
                        d.RootWorld = m;
                        if (mirrored)
                        {
                            TraceSkin("mirror re-add", d);
                            Rtas.RemoveInstance(d.Proxy);
                            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d),
                                             d.Mask | d.ShadowMask, d.Id);
                        }
                        else
                            Rtas.UpdateInstanceTransform(d.Proxy);
                        SkinnedTransformUpdateCount++;
                    }
                    // Runs on every pass for active skinned proxies, whether or not the transform
                    // moved, because posing alone changes bounds.
                    SettleReAdd(d);
                    long mt0 = Stopwatch.GetTimestamp();
                    // The motion written is PrevM times the inverse of the current matrix, which
                    // is identity when nothing moved. The skin history base is passed only when
                    // the last copy succeeded under the current Motion.Generation; otherwise -1
                    // tells Motion there is no valid previous pose.
                    d.PrevM = d.CurM; d.CurM = curMotion;
                    Motion.SetMotion(d.Slot, d.PrevM * curMotion.inverse,
                                     (d.SkinPrevValid && d.SkinGen == Motion.Generation) ? d.SkinBase : -1);
                    Motion.Ticks += Stopwatch.GetTimestamp() - mt0;
                }
                else if (d.SourceTransform.hasChanged)
                {
                    Rtas.UpdateInstanceTransform(d.Proxy);
                    d.SourceTransform.hasChanged = false;
                    long mt0 = Stopwatch.GetTimestamp();
                    // Same motion matrix the skinned path uses.
                    Matrix4x4 cur = MotionMatrix(d);
                    d.PrevM = d.CurM; d.CurM = cur;
                    Motion.SetMotion(d.Slot, d.PrevM * cur.inverse, -1);
                    d.Moved = true;
                    Motion.RigidUpdates++;
                    Motion.Ticks += Stopwatch.GetTimestamp() - mt0;
                }
                else if (d.Moved)
                {
                    // at rest again: clear the motion slot once
                    d.PrevM = d.CurM;
                    Motion.SetIdentity(d.Slot);
                    d.Moved = false;
                }
                // Displaced proxies get their extra motion handling whichever branch ran above.
                if (d.Disp != null) DisplacedMotion(d);
            }
        }
        long t3 = Perf.Now;
        ActiveTicks += t3 - t2;

        // Hidden candidates get polled a few at a time for "appeared again".
        int pn = _dynamic.Count;
        // Checks 64 entries per pass with a wrapping cursor. When there are fewer than 64 entries,
        // some are checked more than once: with 10 entries, each is visited six or seven times.
        if (pn > 0)
            for (int j = 0; j < 64; j++)
            {
                _pollCursor = (_pollCursor + 1) % pn;
                var d = _dynamic[_pollCursor];
                // Only hidden entries whose source is enabled and active in the hierarchy are
                // evaluated. Evaluate still applies the lava, frosted and layer checks.
                if (!d.Visible && d.Source != null && d.Source.enabled && d.SourceObject.activeInHierarchy) Evaluate(d);
            }
        PollTicks += Perf.Now - t3;

        // Material sync and retirement run before Motion.Upload, and Upload runs last so every
        // motion write from this pass is included.
        SyncMaterials();
        RetireMaterials(force);
        Perf.Add(Perf.Sec.Dynamic, t1);
        long t4 = Perf.Now;
        Motion.Upload();
        Perf.Add(Perf.Sec.Motion, t4);
    }

    // Skinned-RT triage log: what the RT side believes about one proxy.
    private void TraceSkin(string what, DynamicProxy d)
    {
        // ReferenceEquals tests for a true null. A proxy Unity has destroyed still gets traced,
        // reported with alive false.
        if (!TraceSkinned || ReferenceEquals(d.SkinnedProxy, null)) return;
        // Any exception while formatting is logged instead of propagating into the sync pass.
        try
        {
            var smr = d.SkinnedProxy;
            bool alive = smr != null;
            var sm = alive ? smr.sharedMesh : null;
            _log.LogInfo($"SkinTrace f{Time.frameCount} {what} r{smr.GetInstanceID()} alive {alive} "
                         + $"mode {(alive ? smr.rayTracingMode.ToString() : "-")} "
                         + $"mesh {(sm != null ? $"{sm.GetInstanceID()} '{sm.name}' v{sm.vertexCount} sub{sm.subMeshCount}" : "null")} "
                         + $"flags [{(d.Flags != null ? string.Join(",", d.Flags) : "-")}] "
                         + $"src '{(d.Source != null ? GameControlPath(d.Source.transform) : "null")}'");
        }
        catch (Exception e) { _log.LogInfo($"SkinTrace f{Time.frameCount} {what}: {e.Message}"); }
    }

    // Once per non-skinned instance, queue a re-add two frames after it was first added. With
    // ReAddNewMeshesOnly, meshes already in the RTAS for two frames or more are skipped.
    private void QueueReAdd(DynamicProxy d)
    {
        // Runs its body once per proxy. Skinned proxies are only marked, because SettleReAdd
        // re-adds them instead.
        if (d.EverAdded || d.SkinnedProxy != null) { d.EverAdded = true; return; }
        d.EverAdded = true;
        var mesh = d.Proxy.GetComponent<MeshFilter>()?.sharedMesh;
        // HashSet.Add returns true only the first time a mesh is seen, so fresh means this mesh
        // has never been added before.
        bool fresh = mesh != null && _meshesInRtas.Add(mesh);
        d.NewMesh = fresh;
        if (mesh != null && fresh) _meshFirstFrame[mesh] = Time.frameCount;
        int seenAt;
        // With ReAddNewMeshesOnly, a mesh first seen at frame 100 is skipped at frame 102 or later
        // (102 - 100 = 2) but still queued at frame 101.
        if (ReAddNewMeshesOnly && mesh != null && !fresh
            && _meshFirstFrame.TryGetValue(mesh, out seenAt) && Time.frameCount - seenAt >= 2)
            return;
        // Each entry stores the frame at which it becomes due.
        _reAddQueue.Enqueue((d, Time.frameCount + NewInstanceReAddDelay));
    }

    private void ProcessReAdds()
    {
        // Stops at the first entry that is not yet due, so entries behind it wait even if their
        // own frame has passed.
        while (_reAddQueue.Count > 0 && _reAddQueue.Peek().Item2 <= Time.frameCount)
        {
            var d = _reAddQueue.Dequeue().Item1;
            // Entries that have since been hidden or destroyed are dropped without a re-add.
            if (!d.Visible || d.Proxy == null) continue;
            Rtas.RemoveInstance(d.Proxy);
            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d),
                             d.Mask | d.ShadowMask, d.Id);
            NewInstancesReAdded++;
            if (d.NewMesh) NewMeshInstancesReAdded++;
        }
    }

    // Once a skinned proxy's bounds have stopped changing for three frames after a pose change,
    // re-add it from the settled pose.
    private void SettleReAdd(DynamicProxy d)
    {
        // Example: bounds change at frame 10, setting PoseChangedFrame to 10 and settling on. At
        // frames 11 and 12 the gaps are 1 and 2, both under 3. At frame 13 the proxy is re-added.
        // Any further bounds change restarts the count.
        var b = d.SkinnedProxy.bounds;
        if (b != d.PoseBounds)
        {
            // The first bounds seen after an add, when PoseBounds is still default with zero size,
            // are only recorded. The pose at add time does not start a settle.
            bool first = d.PoseBounds.size == Vector3.zero;
            d.PoseBounds = b; d.PoseChangedFrame = Time.frameCount;
            d.PoseSettling = !first;
            return;
        }
        if (!d.PoseSettling || Time.frameCount - d.PoseChangedFrame < 3) return;
        d.PoseSettling = false;
        TraceSkin("settle re-add", d);
        Rtas.RemoveInstance(d.Proxy);
        Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), d.Mask | d.ShadowMask, d.Id);
        SkinnedSettleReAdds++;
        // The trace line is written only when TraceFilter is set and matches the source path.
        if (!string.IsNullOrEmpty(TraceFilter)
            && GameControlPath(d.Source.transform).IndexOf(TraceFilter, StringComparison.OrdinalIgnoreCase) >= 0)
            _log.LogInfo($"Trace '{GameControlPath(d.Source.transform)}': pose settled, re-added at frame {Time.frameCount}");
    }

    // Re-adds every active proxy. Returns how many were re-added.
    public int ReAddDynamic()
    {
        // Iterating _active with foreach is fine here because the remove and add calls only touch
        // the RTAS, not the list.
        int n = 0;
        foreach (var d in _active)
        {
            if (d.Proxy == null) continue;
            Rtas.RemoveInstance(d.Proxy);
            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), d.Mask | d.ShadowMask, d.Id);
            n++;
        }
        return n;
    }

    // Non-player sources on a layer the camera does not draw (and not a portal layer) leave the RTAS.
    private bool HeldHidden(DynamicProxy d)
    {
        // Player-mask sources and ones without a source object are never held hidden by layer.
        if (d.Mask == PlayerMask || d.SourceObject == null) return false;
        int layer = d.SourceObject.layer;
        bool wrongLayer = !LayerIncluded(layer) && !IsPortalLayer(layer);
        // Logs only when a visible proxy is about to leave, and at most twelve times in total.
        if (wrongLayer && d.Visible && _layerHiddenLogs < 12)
        {
            _layerHiddenLogs++;
            _log.LogInfo($"Hidden by layer: '{GameControlPath(d.SourceObject.transform)}' is on layer {layer} now, which the camera does not draw: out of the RTAS");
        }
        return wrongLayer;
    }

    private void Evaluate(DynamicProxy d)
    {
        // The proxy should show only if the source and proxy exist, the object is active, the
        // renderer is enabled, and none of the lava, frosted or layer checks hide it.
        bool shouldShow = d.Source != null && d.Proxy != null
                          && d.SourceObject.activeInHierarchy && d.Source.enabled && !LavaHidden(d) && !FrostedHidden(d) && !HeldHidden(d);
        // Returns early when visibility is unchanged, so repeated calls from the polling and phase
        // checks cost only this test.
        if (shouldShow == d.Visible) return;
        if (!string.IsNullOrEmpty(TraceFilter) && d.Source != null
            && GameControlPath(d.Source.transform).IndexOf(TraceFilter, StringComparison.OrdinalIgnoreCase) >= 0)
        {
            var mf = d.Proxy != null ? d.Proxy.GetComponent<MeshFilter>() : null;
            string meshId = mf != null && mf.sharedMesh != null ? mf.sharedMesh.GetInstanceID().ToString() : "-";
            _log.LogInfo($"Trace '{GameControlPath(d.Source.transform)}': {(shouldShow ? "add" : "remove")} at frame {Time.frameCount} (proxy made {d.CreatedFrame}), pos {d.SourceTransform.position:F2}, " +
                         $"source visible {d.Source.isVisible}, mesh {meshId}");
        }
        if (shouldShow)
        {
            TraceSkin("add", d);
            // Back-face culling is requested unless the material is two-sided. The winding comes
            // from InstanceCcw, so mirrored skinned roots get flipped facing.
            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), d.Mask | d.ShadowMask, d.Id);
            QueueReAdd(d); // out and straight back in once, so offscreen-added instances become visible
            // Clearing hasChanged stops the add itself from being read as motion on the next pass.
            d.SourceTransform.hasChanged = false; _active.Add(d);
            // Setting PrevM and CurM to the same matrix makes the first motion vector identity.
            d.CurM = d.PrevM = MotionMatrix(d);
            if (d.Root) d.RootWorld = d.Root.localToWorldMatrix;
            if (d.Root) d.AddedRootPos = d.Root.position;
            CountTransparent(d, true);
            d.Moved = false; //idle until it moves
            d.SkinPrevValid = false;
            d.PoseBounds = default; d.PoseSettling = false; // fresh stats for the settle check at (re)show
            if ((d.SkinnedProxy != null || d.Disp != null))
            {
                // One history segment per proxy while visible.
                if (d.SkinBase < 0)
                    d.SkinBase = Motion.AllocSkin(d.SkinVerts);
            }
            // Starts the motion slot at rest.
            Motion.SetIdentity(d.Slot);
        }
        else
        {
            TraceSkin(d.Proxy != null ? "remove" : "remove (proxy destroyed: not removed)", d);
            if (d.Proxy != null) Rtas.RemoveInstance(d.Proxy); // destroyed proxy = already gone
            // Frees the skin history segment and marks it unallocated, so the next show allocates
            // a fresh one.
            _active.Remove(d); CountTransparent(d, false); Motion.FreeSkin(d.SkinBase, d.SkinVerts);
            d.SkinBase = -1; d.SkinPrevValid = false;
        }
        d.Visible = shouldShow;
    }

    private bool InstanceCcw(DynamicProxy d)
    {
        // Only skinned proxies whose root has a negative determinant get the opposite winding. All
        // other proxies use FrontCounterClockwise.
        if (d.SkinnedProxy == null || d.Root == null || d.Root.localToWorldMatrix.determinant >= 0f)
            return FrontCounterClockwise;
        // Logs once per proxy, and stops logging once eight proxies are in the set.
        if (_mirroredLogged.Add(d) && _mirroredLogged.Count <= 8)
            _log.LogInfo($"Mirrored skinned proxy '{GameControlPath(d.Source.transform)}' (root '{d.Root.name}' " +
                         $"scale {d.Root.lossyScale:F2}): front winding flipped");
        return !FrontCounterClockwise;
    }

    /// <summary>
    /// Skinned proxies use the root's position and rotation with unit scale. Rigid proxies use the
    /// proxy's full localToWorld, and a missing root or proxy gives identity.
    /// </summary>
    private static Matrix4x4 MotionMatrix(DynamicProxy d)
        => d.SkinnedProxy
            ? (d.Root ? Matrix4x4.TRS(d.Root.position, d.Root.rotation, Vector3.one) : Matrix4x4.identity)
            : (d.Proxy ? d.Proxy.transform.localToWorldMatrix : Matrix4x4.identity);

    // Per-frame copies of every visible skinned proxy's posed vertices into the motion history.
    public void RecordMotionCopies(CommandBuffer cmd)
    {
        // Does nothing when Motion cannot copy skin. The finally records the time even if a copy
        // throws.
        if (!Motion.CanCopySkin) return;
        long t0 = Stopwatch.GetTimestamp();
        try { RecordMotionCopiesCore(cmd); }
        finally { Perf.Add(Perf.Sec.Motion, t0); }
    }

    private void RecordMotionCopiesCore(CommandBuffer cmd)
    {
        long ct0 = Stopwatch.GetTimestamp();
        for (int i = 0; i < _active.Count; i++)
        {
            var d = _active[i];
            // Skips rigid proxies and skinned ones without a history segment.
            if (d.SkinnedProxy == null || d.SkinBase < 0) continue;
            bool ok = Motion.RecordCopy(cmd, d.SkinnedProxy, d.SkinBase, d.SkinVerts, out var vb);
            // SkinPrevValid and SkinGen are what SyncDynamic checks before passing SkinBase to
            // Motion.SetMotion.
            d.SkinPrevValid = ok;
            d.SkinGen = Motion.Generation;
            if (ok && MotionProbe && ProbeWanted(d)) { _probeCount++; ProbeSkinSpace(cmd, d, vb); }
        }
        Motion.Ticks += Stopwatch.GetTimestamp() - ct0;
    }

    // Without a filter: up to six probes, on every 97th candidate. With a filter: after 300 candidates,
    // once per proxy whose path matches.
    private bool ProbeWanted(DynamicProxy d)
    {
        // Worked counts: without a filter, calls 97, 194 and so on return true until six probes
        // have been taken. With a filter, nothing is chosen before the 300th call, at most sixteen
        // probes are taken, and each matching proxy is chosen only once.
        if (string.IsNullOrEmpty(MotionProbeFilter))
        {
            if (_probeCount >= 6) return false;
            return (++_probeFrames) % 97 == 0;
        }
        if (_probeCount >= 16 || ++_probeFrames < 300 || _probed.Contains(d)) return false;
        if (GameControlPath(d.SkinnedSource.transform).IndexOf(MotionProbeFilter, StringComparison.OrdinalIgnoreCase) < 0)
            return false;
        _probed.Add(d);
        return true;
    }

    // Diagnostics: logs a baked vertex of the source next to the copied pose and the raw vertex buffer.
    private void ProbeSkinSpace(CommandBuffer cmd, DynamicProxy d, GraphicsBuffer vb)
    {
        var smr = d.SkinnedSource;
        // Vertex 0 is baked twice, without and with scale, to compare the two spaces; the
        // temporary mesh is destroyed afterwards.
        var bake = new Mesh();
        smr.BakeMesh(bake, false);
        Vector3 baked = bake.vertexCount > 0 ? bake.vertices[0] : Vector3.zero;
        smr.BakeMesh(bake, true);
        Vector3 bakedScaled = bake.vertexCount > 0 ? bake.vertices[0] : Vector3.zero;
        UnityEngine.Object.Destroy(bake);
        Vector3 worldNoScale = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one)
            .MultiplyPoint3x4(baked);
        Vector3 worldScaledBake = Matrix4x4.TRS(smr.transform.position, smr.transform.rotation, Vector3.one)
            .MultiplyPoint3x4(bakedScaled);
        var pt = d.Proxy.transform;
        string place = $"bakeNoScale={baked:F4} bakeScale={bakedScaled:F4} worldScaledBake={worldScaledBake:F4} smrPos={smr.transform.position:F3} rootPos={d.Root.position:F3} "
                     + $"proxyScale={pt.lossyScale:F3} proxyPos={pt.position:F3} bounds={smr.bounds.center:F2}/{smr.bounds.size:F2} proxyBounds={d.Proxy.bounds.center:F2}/{d.Proxy.bounds.size:F2} "
                     + $"rootParentScale={(d.Root.parent != null ? d.Root.parent.lossyScale : Vector3.one):F3} smrLocalScale={smr.transform.localScale:F3}";
        var root = d.Root;
        string name = smr.name;
        var rootNoScale = Matrix4x4.TRS(root.position, root.rotation, Vector3.one)
            .inverse.MultiplyPoint3x4(worldNoScale);
        var rootLocal = root.InverseTransformPoint(worldNoScale);
        var smrLocal = smr.transform.InverseTransformPoint(worldNoScale);
        var log = _log;
        // Values are copied into locals because the readback callbacks run later, when the proxy
        // may have changed.
        int stride = vb.stride, slot = d.Slot;
        // Uses the same product SyncDynamic passes to Motion.SetMotion.
        var w = d.PrevM * d.CurM.inverse; // the vector the shader derives for this frame
        Motion.RequestPoseReadback(cmd, d.SkinBase,
                                   v => log.LogInfo($"Motion probe '{name}': copied pose vertex 0 = {v:F4} (base {d.SkinBase})"));
        // Reads the first 12 bytes (one Vector3) of the raw vertex buffer at offset 0.
        cmd.RequestAsyncReadback(vb, 12, 0, r =>
        {
            if (r.hasError) { log.LogWarning("Motion probe: readback failed"); return; }
            var v = r.GetData<Vector3>(0)[0];
            log.LogInfo($"Motion probe '{name}': raw={v:F4} slot={slot} W.t={w.GetColumn(3):F4} world={worldNoScale:F4} rootNoScale={rootNoScale:F4} rootLocal={rootLocal:F4} smrLocal={smrLocal:F4} rootScale={root.lossyScale:F3} smrScale={smr.transform.lossyScale:F3} root='{root.name}' stride={stride} {place}");
        });
    }

    // A cubemap sun becomes a fullbright lat-long albedo on the proxy material.
    private bool ApplyCubeSun(Material src, Material m)
    {
        // Returns false, leaving the material untouched, when the source is not a cubemap sun or
        // no converter is set.
        if (!IsCubeSun(src) || CubeToLatLong == null) return false;
        Texture cube = src.GetTexture("_Cubemap");
        Texture latLong = null;
        // A throwing converter is logged and treated the same as one that returns null.
        try { latLong = CubeToLatLong.Invoke(cube); }
        catch (Exception e) { _log.LogWarning($"Cubemap sun '{src.name}': {e.Message}"); }
        if (latLong == null)
        {
            _log.LogInfo($"Cubemap sun '{src.name}': cubemap '{cube?.name}' not converted; stays as it was");
            return false;
        }
        // Scale and offset are reset and the colour set to white so the lat-long texture covers
        // the surface once, without a tint.
        m.SetTexture("_MainTex", latLong);
        m.SetTextureScale("_MainTex", Vector2.one);
        m.SetTextureOffset("_MainTex", Vector2.zero);
        m.SetColor("_Color", Color.white);
        CubeSunMaterials++;
        _log.LogInfo($"Cubemap sun '{src.name}' ({src.shader.name}): cubemap '{cube.name}' as a lat-long albedo, fullbright");
        return true;
    }

    /// <summary>
    /// Requires the exact shader name and a _Cubemap texture that really is a Cubemap.
    /// </summary>
    private static bool IsCubeSun(Material src)
        => src != null && src.shader != null && src.shader.name == "ULTRAKILL/Sun"
           && src.HasProperty("_Cubemap") && src.GetTexture("_Cubemap") is Cubemap;

    private Material ProxyOrDisabled(Material src)
        => Traceable(src) ? Proxy(src) : _disabledMaterial;

    // The player model can get a copy of an unlit proxy with its unlit amount scaled down.
    private Material PlayerProxyOrDisabled(Material src)
    {
        if (!Traceable(src)) return _disabledMaterial;
        var proxy = Proxy(src);
        // The shared proxy is returned unchanged unless PlayerModelLit is on and the proxy has a
        // positive _Unlit.
        if (!PlayerModelLit || !proxy.HasProperty("_Unlit") || proxy.GetFloat("_Unlit") <= 0f) return proxy;
        // Cached per source material; a destroyed cached copy is rebuilt.
        if (_playerMaterialCache.TryGetValue(src, out var lit) && lit != null) return lit;
        lit = new Material(proxy) { name = proxy.name + " (V1 lit)" };
        // Example: PlayerModelUnlit 0.25 and a proxy _Unlit of 1 give 0.25. The factor is clamped
        // to the 0–1 range first.
        lit.SetFloat("_Unlit", Mathf.Clamp01(PlayerModelUnlit) * proxy.GetFloat("_Unlit"));
        _playerMaterialCache[src] = lit;
        NoteProxyMaterial(src, lit);
        // The copy inherits the two-sided status of the proxy it was made from.
        if (IsTwoSided(proxy)) _twoSidedProxies.Add(lit);
        return lit;
    }

    // Opaque submeshes are closest-hit only; alpha-tested and transmissive ones keep any-hit.
    internal static RayTracingSubMeshFlags SubmeshOn(Material m)
        => RayTracingSubMeshFlags.Enabled
           | (IsAlphaTested(m) || Transmits(m) ? RayTracingSubMeshFlags.Disabled : RayTracingSubMeshFlags.ClosestHitOnly);

    private static bool IsAlphaTested(Material m)
    {
        // Proxy-shader materials carry their own _AlphaTest value, where above 0.5 means
        // alpha-tested. Other materials are judged by SourceAlphaTested.
        if (m == null) return false;
        if (m.HasProperty("_AlphaTest") && m.shader != null && m.shader.name == "UltraRT/Proxy")
            return m.GetFloat("_AlphaTest") > 0.5f;
        return SourceAlphaTested(m);
    }

    /// <summary>
    /// Returns only the classification; the optional out value is discarded.
    /// </summary>
    internal MaterialParams ClassifyMaterial(Material m)
        => _classifier.Classify(m, out MaterialParams? _);

    /// <summary>
    /// A null material counts as fogged.
    /// </summary>
    internal static bool NoFog(Material m)
        => m != null && m.IsKeywordEnabled("_FOG_OFF");
}
