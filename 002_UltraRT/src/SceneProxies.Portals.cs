/*
 * Mirrors the game's planar portals into the ray tracing acceleration structure (RTAS) as per-side
 * quad proxies and keeps each side's travel transform in a row table for shading, viewpoint and
 * light-image queries. Each frame SyncPortals clears every side's Seen flag, then SyncPortal and
 * SyncSide create or refresh the sides that are still displayed, setting the quad pose, the
 * material floats and the three travel rows. After that pass, sides are added to the RTAS after a
 * delay, removed once unseen, and removed and re-added a single time after a settle window.
 * PortalViewpoints walks travel transforms outward from the camera, and BeginPortalImages caches
 * side geometry that PortalImages later tests against a light position. ApplyPortalRasterTrim
 * zeroes the raster recursion of non-mirror portals while ray tracing runs and restores the saved
 * values afterwards.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Geometry;
using UltraRT.Bench;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        // Portals: each portal side is a quad in the RTAS carrying its own material instance with the portal's
        // settings as material floats; a 3x4 travel transform per side sits in the portal rows.
        private void NotePlayerProxy(Renderer source)
        {
            // Only the most recently added dynamic proxy is checked, so this must run straight
            // after the proxy for source is created; otherwise nothing is recorded.
            var p = _dynamic.Count > 0 ? _dynamic[_dynamic.Count - 1] : null;
            if (p == null || p.Source != source)
                return;
            _playerProxies.Add(p);
            // Among skinned proxies, the one with the most skin vertices becomes the body; the
            // strict comparison keeps the earlier proxy on a tie.
            if (p.SkinnedSource != null && p.SkinVerts > _playerBodyVerts) { _playerBody = p; _playerBodyVerts = p.SkinVerts; }
        }
        private static bool IsPortalLayer(int layer)
        {
            return TracePortalLayer && layer == PortalLayer;
        }
        public int PortalSidesInRtas => _portalSidesInRtas;
        internal ComputeBuffer PortalBuffer => _portalBuffer;
        internal ComputeBuffer PortalImageQuadBuffer => _portalImageQuadBuffer;

        public bool IsPortalSideTraced(int portalInstanceId, bool exitSide)
        {
            PortalSide s;
            // The key is the instance id shifted left one bit, with the low bit set for the exit
            // side: id 5 gives 10 for enter and 11 for exit. A side counts only when it is in the
            // RTAS, was synced this frame and has had its settle re-add.
            return _portalSides.TryGetValue(((long)portalInstanceId << 1) | (exitSide ? 1L : 0L), out s)
                && s.InRtas && s.Seen && s.Settled;
        }

        // The portal's own recursion settings while the raster trim has them zeroed; falls back to
        // the component when it isn't trimmed.
        private bool OriginalAppearsInRecursions(Portal portal)
        {
            (int, bool) rec;
            // While trimmed, the saved tuple's second item holds the real flag; a null portal
            // yields false.
            return portal != null && _savedPortalRec.TryGetValue(portal, out rec) ? rec.Item2 : portal != null && portal.appearsInRecursions;
        }
        /// <summary>
        /// Returns a 1-based sky slot, so 0 means no override sky. A material already listed reuses
        /// its slot, and the first new sky gets 1.
        /// </summary>
        private int PortalSkySlot(Material m)
        {
            if (m == null || !Plugin.IsSkyMaterial(m))
                return 0;
            int i = PortalSkyMaterials.IndexOf(m);
            if (i < 0)
            {
                // Once the list holds MaxPortalSkies entries, any further sky material gets slot 0
                // and a warning.
                if (PortalSkyMaterials.Count >= MaxPortalSkies)
                { _log.LogWarning($"Portal sky: {SkyName(m)} not traced (only 1 override sky per level)"); return 0; }
                PortalSkyMaterials.Add(m);
                i = PortalSkyMaterials.Count - 1;
                _log.LogInfo($"Portal sky {i + 1}: {SkyName(m)}");
            }
            return i + 1;
        }
        private int OriginalMaxRecursions(Portal portal)
        {
            (int, bool) rec;
            // A null portal reports 0 recursions; a trimmed one reports the saved first item.
            return portal == null ? 0 : _savedPortalRec.TryGetValue(portal, out rec) ? rec.Item1 : portal.maxRecursions;
        }
        private static string SkyName(Material m)
        {
            if (m == null) return "-";
            // The HasProperty checks keep the lookup to properties the shader actually declares.
            Texture tex = m.HasProperty("_MainTex") ? m.mainTexture : null;
            Texture cube = m.HasProperty("_Cubemap") ? m.GetTexture("_Cubemap") : null;
            return $"'{m.name}'/{(m.shader != null ? m.shader.name : "?")} tex {(tex != null ? tex.name : "-")} cube {(cube != null ? cube.name : "-")} kw [{string.Join(" ", m.shaderKeywords)}]";
        }

        // While ray tracing draws the portals, the raster recursion of every non-mirror portal is zeroed;
        // the original values are saved and restored when the trim is off.
        public void ApplyPortalRasterTrim(bool rtActive)
        {
            // When ray tracing or the trim is off, values are restored only if a trim was applied.
            if (!(rtActive && PortalRasterTrim))
            { if (_portalRasterTrimmed) RestorePortalRasterTrim(); return; }
            var mgr = MonoSingleton<PortalManagerV2>.Instance;
            // The list is read by reflection; an IList that is not a List<Portal> leaves the
            // portals untouched.
            if (mgr == null || !(GetPortalList(mgr) is List<Portal> ports) || ports.Count == 0)
                return;
            for (int i = 0; i < ports.Count; i++)
            {
                Portal p = ports[i];
                if (p == null || p.mirror)   // mirrors keep their recursion
                    continue;
                // Values are saved only on the first trim; saving again after zeroing would store
                // zeros, and the restore would then lose the originals.
                if (!_savedPortalRec.ContainsKey(p))
                    _savedPortalRec[p] = (p.maxRecursions, p.appearsInRecursions);
                if (p.maxRecursions != 0)
                    p.maxRecursions = 0;
                if (p.appearsInRecursions)
                    p.appearsInRecursions = false;
            }
            // Set even when every portal was a mirror, so the next disable runs a restore over an
            // empty map.
            _portalRasterTrimmed = true;
        }
        public void RestorePortalRasterTrim()
        {
            // Destroyed portals compare equal to null and are skipped, but their entries are still
            // cleared.
            foreach (var kv in _savedPortalRec)
                if (kv.Key != null) { kv.Key.maxRecursions = kv.Value.Item1; kv.Key.appearsInRecursions = kv.Value.Item2; }
            _savedPortalRec.Clear();
            _portalRasterTrimmed = false;
        }
        public void SyncPortals(bool enabled)
        {
            // Only sides that SyncSide touches this frame become Seen again; the rest are removed
            // from the RTAS below.
            foreach (var s in _portalSideList)
                s.Seen = false;
            // Runs before this frame's row updates, so after a move the previous rows hold the old
            // travel for exactly one frame and then catch up.
            if (_portalPrevStale)
            { if (_portalRowsPrev.Length != _portalRows.Length) _portalRowsPrev = new Vector4[_portalRows.Length]; Array.Copy(_portalRows, _portalRowsPrev, _portalRows.Length); _portalPrevStale = false; _portalPrevDirty = true; }
            if (enabled && PortalShader != null && Rtas != null)
            {
                var mgr = MonoSingleton<PortalManagerV2>.Instance;
                var portals = mgr != null ? GetPortalList(mgr) as List<Portal> : null;
                if (portals != null && portals.Count > 0)
                {
                    var player = MonoSingleton<NewMovement>.Instance;
                    // Without a player the position is null, and SyncPortal then skips its
                    // disable-range test.
                    Vector3? playerPos = player != null ? player.transform.position : (Vector3?)null;
                    foreach (var p in portals)
                        SyncPortal(p, playerPos);
                    if (!_portalLayerChecked)   // once: the renderers on the portal layer
                    {
                        _portalLayerChecked = true;
                        // shown is incremented for player models too, so they use up the 24 listed
                        // entries without being printed.
                        int n = 0, nOn = 0, shown = 0;
                        var sb = new StringBuilder();
                        foreach (var r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                            if (r.gameObject.layer == PortalLayer)
                            {
                                n++;
                                bool on = r.enabled && r.gameObject.activeInHierarchy;
                                if (on)
                                    nOn++;
                                if (shown++ < 24 && !IsPlayerModel(r))
                                    sb.Append($"; '{GameControl.PathOf(r.transform)}' {r.GetType().Name}{(on ? "" : " off")}" + (r.isPartOfStaticBatch ? " static-batched (not traced)" : ""));
                            }
                        // The camera check reads bit 30 of _cameraMask.
                        _log.LogInfo($"Portals: {n} renderers on layer 30 ({nOn} active); main camera traces layer 30: {(_cameraMask >> 30 & 1) != 0}{sb}");
                    }
                }
            }

            int inRtas = 0; bool changed = false;
            foreach (var s in _portalSideList)
            {
                // With a delay of 3, a side created at frame 100 enters at frame 103 at the
                // earliest, and only if the shared quad mesh was built at least 3 frames earlier
                // as well.
                if (s.Seen && !s.InRtas && Time.frameCount - s.CreatedFrame >= PortalAddDelay && Time.frameCount - _portalQuadFrame >= PortalAddDelay)
                {
                    if (!PortalUnhitTest)   // unhit test: marked as added but left out of the RTAS
                        AddPortalSide(s);
                    // In the unhit test the side is marked added and settled at once, so it never
                    // gets the settle re-add.
                    s.InRtas = true; s.AddedFrame = Time.frameCount; s.Settled = PortalUnhitTest; changed = true;
                    if (_portalAddLogs++ < 40)
                        _log.LogInfo($"Portals: side {s.Index} '{GameControl.PathOf(s.Portal.transform)}' {(s.Exit ? "exit" : "enter")} added at frame {Time.frameCount}{(PortalUnhitTest ? " (unhit test: left out of the RTAS)" : "")}");
                }
                else if (!s.Seen && s.InRtas)
                {
                    if (s.Proxy != null && Rtas != null) Rtas.RemoveInstance(s.Proxy);
                    // Settled is cleared, so if the side is seen again it is re-added and goes
                    // through the settle window once more.
                    s.InRtas = false; s.Settled = false; changed = true;
                }
                else if (s.InRtas && !s.Settled && Time.frameCount - s.AddedFrame >= PortalAddDelay)
                {
                    // One re-add of the same instance after the settle window.
                    Rtas.RemoveInstance(s.Proxy);
                    AddPortalSide(s);
                    // Settled stops this branch from repeating, and PortalReAdds counts each
                    // re-add.
                    s.Settled = true; PortalReAdds++;
                }
                // The count includes unhit-test sides, which are marked InRtas without being
                // added.
                if (s.InRtas) inRtas++;
            }
            _portalSidesInRtas = inRtas;
            if (changed && _portalLogs++ < 40)
                _log.LogInfo($"Portals: {inRtas} portal sides in the RTAS ({_portalSideList.Count} known)");
            // Runs after RTAS membership and the travel rows are final for this frame.
            BindPortalBuffer();
        }
        /// <summary>
        /// A single enabled submesh is added under PortalMask.
        /// </summary>
        private void AddPortalSide(PortalSide s) { Rtas.AddInstance(s.Proxy, new[] { RayTracingSubMeshFlags.Enabled }, false, false, PortalMask); }
        private static System.Collections.Generic.IList<Portal> GetPortalList(PortalManagerV2 mgr)
        {
            // The FieldInfo is cached after the first successful lookup; if the field is missing,
            // the lookup repeats on every call and the method returns null.
            if (_portalListField == null)
                _portalListField = typeof(PortalManagerV2).GetField("portalComponents", BindingFlags.Instance | BindingFlags.NonPublic);
            return _portalListField?.GetValue(mgr) as System.Collections.Generic.IList<Portal>;
        }
        private void SyncPortal(Portal portal, Vector3? playerPos)
        {
            if (portal == null || !portal.isActiveAndEnabled || portal.entry == null || portal.exit == null) return;
            if (!portal.entry.gameObject.activeInHierarchy || !portal.exit.gameObject.activeInHierarchy) return;
            // Only valid plane shapes are handled; other shapes produce no side and are removed
            // when unseen.
            if (!(portal.shape is PlaneShape plane && plane.IsValid)) return;   // planar quads only
            // Skipped only when the player is farther than the range from both ends, using squared
            // distances: with range 50, a player 60 m from the entry and 40 m from the exit is
            // still synced.
            if (portal.disableRange > 0f && playerPos.HasValue && (playerPos.Value - portal.entry.position).sqrMagnitude > portal.disableRange * portal.disableRange
                && (playerPos.Value - portal.exit.position).sqrMagnitude > portal.disableRange * portal.disableRange) return;
            portal.entry.GetPositionAndRotation(out Vector3 enp, out Quaternion enr);
            // Unit scale is used, so the transform's scale is ignored; the quad size comes from
            // the plane shape.
            Matrix4x4 entry = Matrix4x4.TRS(enp, enr, Vector3.one);
            var sides = portal.renderSettings;
            if (portal.mirror)   // mirror portals have no exit; the entry quad's travel is the reflection flip
            {
                if ((sides & PortalSideFlags.DisplayEnter) != 0)
                    SyncSide(portal, false, entry, entry * MirrorFlip * entry.inverse, plane);
                return;
            }
            portal.exit.GetPositionAndRotation(out Vector3 exp, out Quaternion exr);
            Matrix4x4 exit = Matrix4x4.TRS(exp, exr, Vector3.one);
            if ((sides & PortalSideFlags.DisplayEnter) != 0)
                SyncSide(portal, false, entry, exit * PortalFlip * entry.inverse, plane);
            if ((sides & PortalSideFlags.DisplayExit) != 0)
                SyncSide(portal, true, exit, entry * PortalFlip * exit.inverse, plane);
        }
        private void SyncSide(Portal portal, bool exitSide, Matrix4x4 side, Matrix4x4 travel, PlaneShape shape)
        {
            // Same key layout as IsPortalSideTraced.
            long key = ((long)portal.GetInstanceID() << 1) | (exitSide ? 1L : 0L);
            if (!_portalSides.TryGetValue(key, out var s))
            {
                // Past MaxPortalSides, new sides are dropped silently and never become Seen.
                if (_portalSideList.Count >= MaxPortalSides) return;
                if (_portalQuad == null)
                    { _portalQuad = BuildPortalQuad(); _portalQuadFrame = Time.frameCount; }
                // Index is the side's position in _portalSideList and selects both its
                // _PortalIndex float and its three rows in _portalRows. FakeMirror is true when
                // the portal's path contains "mirror" in any letter case.
                s = new PortalSide { Portal = portal, Exit = exitSide, Index = _portalSideList.Count, CreatedFrame = Time.frameCount, FakeMirror = GameControl.PathOf(portal.transform).IndexOf("mirror", StringComparison.OrdinalIgnoreCase) >= 0 };
                // Material floats are written only here at creation, so later changes to the
                // portal's settings do not reach the material.
                s.Material = new Material(PortalShader) { name = $"UltraRT Portal {s.Index}" };
                s.Material.SetFloat("_PortalIndex", s.Index);
                // The original values are used, so a trimmed portal still passes on its own
                // recursion settings.
                s.Material.SetFloat("_PortalNoRecursion", OriginalAppearsInRecursions(portal) ? 0f : 1f);
                s.Material.SetFloat("_PortalSeesLayer", portal.canSeePortalLayer ? 1f : 0f);
                s.Material.SetFloat("_PortalMirror", portal.mirror ? 1f : 0f);
                s.Material.SetFloat("_PortalNoSelf", portal.canSeeItself ? 0f : 1f);
                s.Material.SetFloat("_PortalInfinite", portal.supportInfiniteRecursion ? 1f : 0f);
                s.Material.SetFloat("_PortalMaxRec", Mathf.Clamp(OriginalMaxRecursions(portal), 0, 255));
                s.Material.SetFloat("_PortalSky", PortalSkySlot(exitSide ? portal.overrideSkyboxExit : portal.overrideSkyboxEnter));
                s.Proxy = CreateMeshProxy(portal.name + " " + (exitSide ? "exit" : "enter") + " [UltraRT]", null, _portalQuad, new[] { s.Material });
                _portalSides[key] = s;
                _portalSideList.Add(s);
                // Only the first 64 sides are logged.
                if (s.Index < 64)
                    _log.LogInfo($"Portal side {s.Index}: '{GameControl.PathOf(portal.transform)}' {(portal.mirror ? "mirror" : exitSide ? "exit" : "enter")} " +
                        $"{shape.width:F2}x{shape.height:F2} at {side.GetColumn(3)} fwd {side.GetColumn(2)}, render {portal.renderSettings}, " +
                        $"recursions {OriginalMaxRecursions(portal)}, disableRange {portal.disableRange}, appearsInRecursions {OriginalAppearsInRecursions(portal)}, " +
                        $"infinite {portal.supportInfiniteRecursion}, sky {SkyName(exitSide ? portal.overrideSkyboxExit : portal.overrideSkyboxEnter)}, limboSky {portal.updateLimboSkybox}, " +
                        $"canSeeItself {portal.canSeeItself}, canSeePortalLayer {portal.canSeePortalLayer}, clipping {portal.clippingMethod}" +
                        (portal.enableOverrideFog ? FormattableString.Invariant($", fog override {(exitSide ? (portal.useFogExit ? "on" : "off") : (portal.useFogEnter ? "on" : "off"))} colour {(exitSide ? portal.overrideFogColorExit : portal.overrideFogColorEnter)} {(exitSide ? portal.overrideFogStartExit : portal.overrideFogStartEnter):F0}-{(exitSide ? portal.overrideFogEndExit : portal.overrideFogEndEnter):F0} m") : ""));
                // A real pose always has 1 in its bottom-right element, so it never equals the
                // zero matrix and the refresh below always runs for a new side.
                s.Pose = Matrix4x4.zero;   // force the quad transform refresh below
            }
            // Without a proxy the side is never marked Seen, so it is never added.
            if (s.Proxy == null) return;
            s.Seen = true;
            // The pose includes the scale, so the lengths of its x and y columns give the width
            // and height that BeginPortalImages reads.
            Matrix4x4 pose = side * Matrix4x4.Scale(new Vector3(shape.width, shape.height, 1f));
            if (pose != s.Pose)
            {
                s.Pose = pose;
                Transform pt = s.Proxy.transform;
                pt.SetPositionAndRotation(side.GetColumn(3), side.rotation);
                pt.localScale = new Vector3(shape.width, shape.height, 1f);
                // The RTAS transform is updated only for sides already in it; the others pick up
                // the new transform when they are added.
                if (s.InRtas) Rtas.UpdateInstanceTransform(s.Proxy);
                _portalQuadsDirty = true;
            }
            if (travel != s.Travel)
            {
                // The all-zero default Travel marks a side whose rows have never been written.
                bool fresh = s.Travel == default(Matrix4x4);
                s.Travel = travel;
                // o is one past this side's last row: index 2 uses rows 6–8 and needs length 9, so
                // a shorter array grows to 16 with its existing rows kept.
                int o = (s.Index + 1) * 3;
                if (_portalRows.Length < o) Array.Resize(ref _portalRows, Mathf.NextPowerOfTwo(o));
                if (_portalRowsPrev.Length < _portalRows.Length) Array.Resize(ref _portalRowsPrev, _portalRows.Length);
                if (fresh)   // first sight: no previous pose, the previous rows are the current ones
                { _portalRowsPrev[s.Index * 3] = travel.GetRow(0); _portalRowsPrev[s.Index * 3 + 1] = travel.GetRow(1); _portalRowsPrev[s.Index * 3 + 2] = travel.GetRow(2); _portalPrevDirty = true; }
                else { _portalPrevStale = true; PortalMoves++; }   // the old rows stay the previous rows for one frame
                _portalRows[s.Index * 3] = travel.GetRow(0);
                _portalRows[s.Index * 3 + 1] = travel.GetRow(1);
                _portalRows[s.Index * 3 + 2] = travel.GetRow(2);
                _portalRowsDirty = true;
                _portalQuadsDirty = true;
            }
        }
        /// <summary>
        /// Breadth-first expansion: each hop handles only the entries added in the previous hop
        /// (start to end), and each new viewpoint carries its summed distance. With the camera 10 m
        /// from portal A and A's exit 20 m from portal B, the second-hop viewpoint has a distance
        /// of 30.
        /// </summary>
        public void PortalViewpoints(Vector3 camPos, List<Vector3> output, float maxDistance = 120f, int max = 16, int hops = 3, Vector3 camFwd = default(Vector3), List<Vector3> fwdOutput = null, Vector3 camUp = default(Vector3), List<Vector3> upOutput = null)
        {
            output.Clear();
            if (fwdOutput != null) fwdOutput.Clear();
            if (upOutput != null) upOutput.Clear();
            _viewWork.Clear(); _viewFwd.Clear(); _viewUp.Clear();
            _viewWork.Add((camPos, 0f, 0)); _viewFwd.Add(camFwd); _viewUp.Add(camUp);
            int start = 0;
            for (int hop = 1; hop <= hops; hop++)
            {
                int end = _viewWork.Count;
                for (int i = start; i < end; i++)
                {
                    var (p, along, _) = _viewWork[i];
                    foreach (var s in _portalSideList)
                    {
                        if (!s.Seen || !s.InRtas || s.Proxy == null) continue;
                        Vector3 o = s.Pose.GetColumn(3), f = s.Pose.GetColumn(2);
                        // Only points with a non-positive dot product against the side's forward
                        // column pass.
                        if (Vector3.Dot(p - o, f) > 0f) continue;
                        float d = (p - o).magnitude;
                        if (d > maxDistance) continue;
                        var t = s.Travel.MultiplyPoint3x4(p);
                        // Travels that move the point by 1 m or less add nothing.
                        if ((t - p).sqrMagnitude <= 1f) continue;
                        bool duplicate = false;
                        foreach (var w in _viewWork)   // viewpoints within a metre of one already listed collapse
                            if ((w.Item1 - t).sqrMagnitude <= 1f) { duplicate = true; break; }
                        if (duplicate) continue;
                        // The work list is capped at 256 entries, the camera included.
                        if (_viewWork.Count >= 256) continue;
                        _viewWork.Add((t, along + d, hop));
                        // The direction lists are appended together with _viewWork, so index i
                        // matches in all three, and each direction is carried through the same
                        // travel.
                        _viewFwd.Add(s.Travel.MultiplyVector(_viewFwd[i]));
                        _viewUp.Add(s.Travel.MultiplyVector(_viewUp[i]));
                    }
                }
                start = end;
            }
            _viewOrder.Clear();
            // Starts at 1 to leave out the camera itself; List.Sort is unstable, so the order of
            // equal distances is not fixed.
            for (int i = 1; i < _viewWork.Count; i++) _viewOrder.Add(i);
            _viewOrder.Sort((a, b) => _viewWork[a].Item2.CompareTo(_viewWork[b].Item2));
            for (int j = 0; j < _viewOrder.Count && j < max; j++)
            {
                output.Add(_viewWork[_viewOrder[j]].Item1);
                if (fwdOutput != null) fwdOutput.Add(_viewFwd[_viewOrder[j]]);
                if (upOutput != null) upOutput.Add(_viewUp[_viewOrder[j]]);
            }
        }
        public int PortalSideCount => _portalSideList.Count;
        /// <summary>
        /// Reads the cache from BeginPortalImages, so that must run first for current poses.
        /// Results are sorted by distance to the nearest point on each side's rectangle and cut to
        /// max.
        /// </summary>
        public void PortalImages(Vector3 p, float reach, Vector4 cone, Vector3 emitNormal, List<PortalImage> output, int max = 4)
        {
            output.Clear();
            // ha is the spot half-angle in radians; without a cone it stays 0 and is not used.
            float ca = Mathf.Clamp(cone.w, -1f, 1f), ha = cone.w > -0.999f ? Mathf.Acos(ca) : 0f;   // cone.xyz: axis; cone.w: cosine of the spot angle, -1 or below for no cone
            for (int i = 0; i < _imageSides.Count; i++)
            {
                var s = _imageSides[i];
                // Example: an exit 100 m from its nearest view tested with a reach of 30 leaves
                // 70, which is compared against ImageViewCull.
                if (s.ExitView - reach > ImageViewCull) continue;   // no exit close enough to a view to show an image here
                float fx = p.x - s.C.x, fy = p.y - s.C.y, fz = p.z - s.C.z;
                // The point must lie at least 1 cm on the negative side of the plane along F.
                if (fx * s.F.x + fy * s.F.y + fz * s.F.z > -0.01f) continue;
                // Quick reject using a bounding sphere whose radius is the half-diagonal.
                float maxd = reach + s.Rad;
                if (fx * fx + fy * fy + fz * fz > maxd * maxd) continue;
                var d = new Vector3(fx, fy, fz);
                // Clamping the projections to the half extents gives the closest point on the
                // rectangle: for a 2x1 quad, projections (3, 0.2) clamp to (1, 0.2).
                float sx = Mathf.Clamp(Vector3.Dot(d, s.Ax), -s.Hw, s.Hw), sy = Mathf.Clamp(Vector3.Dot(d, s.Ay), -s.Hh, s.Hh);
                Vector3 nearest = s.C + s.Ax * sx + s.Ay * sy;
                float dist = (p - nearest).magnitude;
                if (dist > reach) continue;
                if (cone.w > -0.999f)   // angle from the lamp axis (bearing via the angular radius)
                {
                    float dm = d.magnitude;
                    // Passes when the angle between the axis and the direction to the side's
                    // centre is within the half-angle plus the side's angular radius: a cosine of
                    // 0.5 gives 60°, and radius 1 at 10 m adds about 5.7°.
                    if (Mathf.Acos(Mathf.Clamp(Vector3.Dot(-d / Mathf.Max(dm, 0.0001f), (Vector3)cone), -1f, 1f)) > ha + Mathf.Atan2(s.Rad, dm)) continue;
                }
                if (emitNormal != Vector3.zero)   // any corner in front of the emitting surface
                {
                    bool any = false;
                    for (int k = 0; k < 4 && !any; k++)
                    {
                        // Bit 0 of k picks the +Hw edge and bit 1 picks the +Hh edge, so the four
                        // values of k cover all four corners.
                        Vector3 corner = s.C + s.Ax * ((k & 1) != 0 ? s.Hw : -s.Hw) + s.Ay * ((k & 2) != 0 ? s.Hh : -s.Hh);
                        any = Vector3.Dot(emitNormal, corner - p) > 0f;
                    }
                    if (!any) continue;
                }
                Vector3 pos = s.Travel.MultiplyPoint3x4(p);
                if ((pos - p).sqrMagnitude <= 1f) continue;
                // Maps p through the inverse travel and measures, with the same clamping as above,
                // its distance to this side's rectangle.
                Vector3 db = s.Back.MultiplyPoint3x4(p) - s.C;
                float bx = Mathf.Clamp(Vector3.Dot(db, s.Ax), -s.Hw, s.Hw), by = Mathf.Clamp(Vector3.Dot(db, s.Ay), -s.Hh, s.Hh);
                float behind = (db - (s.Ax * bx + s.Ay * by)).magnitude;
                bool facesLight = Vector3.Dot(p - s.ExitC, s.ExitDir) > 0f;   // side of the exit plane the source lies on
                output.Add(new PortalImage { Pos = pos, Exit = s.ExitC, ExitView = s.ExitView, Travel = s.Travel, Distance = dist, ExitDistance = behind, ExitFacesLight = facesLight, ExitDir = s.ExitDir, ExitAx = s.ExitAx, ExitAy = s.ExitAy, MirrorLike = s.MirrorLike, Span = s.Span, Side = s.Index });   // Span: exit centre to this side's centre
            }
            // The sort and cut keep the max sides nearest to the point.
            output.Sort((a, b) => a.Distance.CompareTo(b.Distance));
            if (output.Count > max) output.RemoveRange(max, output.Count - max);
        }
        public void BeginPortalImages(Vector3 cam, List<Vector3> views)
        {
            // Rebuilds the per-frame cache; mirror portals, and quads with a side under 1 mm, are
            // left out.
            _imageSides.Clear();
            foreach (var s in _portalSideList)
            {
                if (!s.Seen || !s.InRtas || s.Proxy == null || s.Portal == null || s.Portal.mirror) continue;
                Vector3 c = s.Pose.GetColumn(3), f = s.Pose.GetColumn(2), x = s.Pose.GetColumn(0), y = s.Pose.GetColumn(1);
                float wx = x.magnitude, hy = y.magnitude;
                if (wx < 0.001f || hy < 0.001f) continue;
                Vector3 exitC = s.Travel.MultiplyPoint3x4(c), exitDir = s.Travel.MultiplyVector(f);
                // Ax and Ay are unit axes, Hw and Hh are half extents, and the exit axes are
                // half-extent vectors carried through the travel. A side is MirrorLike when it is
                // FakeMirror or when its exit direction lies more than 120° from F.
                _imageSides.Add(new ImageSide { Index = s.Index, C = c, F = f, Ax = x / wx, Ay = y / hy, Hw = 0.5f * wx, Hh = 0.5f * hy, Rad = 0.5f * Mathf.Sqrt(wx * wx + hy * hy), Travel = s.Travel, Back = s.Travel.inverse, ExitC = exitC, ExitDir = exitDir, Span = (exitC - c).magnitude, ExitAx = s.Travel.MultiplyVector(x * 0.5f), ExitAy = s.Travel.MultiplyVector(y * 0.5f), MirrorLike = s.FakeMirror || Vector3.Dot(exitDir, f) < -0.5f, ExitView = ExitViewDistance(exitC, cam, views) });
            }
        }
        // Distance from the exit to the camera or the nearest of the given viewpoints.
        private static float ExitViewDistance(Vector3 e, Vector3 cam, List<Vector3> views)
        {
            float d = (e - cam).magnitude;
            // With null or empty views this is just the camera distance.
            if (views != null) foreach (var v in views) d = Mathf.Min(d, (e - v).magnitude);
            return d;
        }
        /// <summary>
        /// An index out of range, or a side whose portal is gone, gives "side N".
        /// </summary>
        public string PortalSideName(int index) { return index >= 0 && index < _portalSideList.Count && _portalSideList[index].Portal != null ? $"{_portalSideList[index].Portal.name} {(_portalSideList[index].Exit ? "exit" : "enter")} ({index})" : $"side {index}"; }
    }
}
