/*
 * Packs portal data for shaders, detects camera jumps through portals, builds the portal quad
 * mesh, tears portal state down, and writes diagnostic text about RTAS proxies and scene
 * renderers. Portal methods share _portalSideList, where each PortalSide owns a slot chosen by its
 * Index, so its rows sit at Index*2 in the fog array and Index*3 in the quad arrays. Three dirty
 * flags gate GPU uploads in BindPortalBuffer, and DisposePortals sets them all back to true so the
 * next bind re-uploads everything. The diagnostic methods are lazy iterators or log callbacks
 * built over the _dynamic proxy list.
 */
using System;
using System.Collections.Generic;
using ULTRAKILL.Portal;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// Writes two rows per side: a fog colour with a flag in w, then start and end distances.
        /// It returns true only when a side with override fog is in the RTAS. The array is kept
        /// between calls and handed out by reference, so the caller sees the next call's writes.
        /// </summary>
        public bool PortalFogRows(out Vector4[] rows)
        {
            // At least two rows even with no sides; each side's Index must stay below half the
            // array length. For example, 3 sides want 6 rows, and the array grows to 8.
            int wanted = Mathf.Max(1, _portalSideList.Count) * 2;
            if (_portalFogRows.Length < wanted)
                _portalFogRows = new Vector4[Mathf.NextPowerOfTwo(wanted)];
            bool any = false;
            foreach (PortalSide s in _portalSideList)
            {
                Portal p = s.Portal;
                Vector4 a = Vector4.zero, b = Vector4.zero;
                if (p != null && p.enableOverrideFog)
                {
                    // Exit sides read the portal's exit-side settings, the rest the enter-side
                    // ones.
                    bool on = s.Exit ? p.useFogExit : p.useFogEnter;
                    Color c = s.Exit ? p.overrideFogColorExit : p.overrideFogColorEnter;
                    // w is 1 when this side uses the override and 2 when override fog is enabled
                    // but this side's is off. Sides left at zero have no override at all.
                    a = new Vector4(c.r, c.g, c.b, on ? 1f : 2f);
                    b = new Vector4(s.Exit ? p.overrideFogStartExit : p.overrideFogStartEnter,
                        s.Exit ? p.overrideFogEndExit : p.overrideFogEndEnter, 0f, 0f);
                    // A side counts toward the return value only if it is in the RTAS, though rows
                    // are written for every side.
                    any |= s.InRtas;
                }
                _portalFogRows[s.Index * 2] = a;
                _portalFogRows[s.Index * 2 + 1] = b;
            }
            rows = _portalFogRows;
            return any;
        }

        /// <summary>The travel transform of a portal the camera crossed since last frame, or
        /// false if none - in which case the caller keeps its position. Found by taking each
        /// side the previous position stood before and keeping the one whose travel lands
        /// nearest the new position.</summary>
        public bool PortalCrossing(Vector3 prevCam, Vector3 cam, out Matrix4x4 travel,
            out string name)
        {
            travel = Matrix4x4.identity;
            name = null;
            Vector3 delta0 = cam - prevCam;
            float step = delta0.magnitude;
            // Below 1.5 units no crossing is looked for, so ordinary movement never matches.
            if (step < 1.5f) return false;   // stationary or a small step: nothing to settle
            // a travel has to land within this distance of the new position to count
            float limit = Mathf.Min(0.9f * step, 12f);
            bool matched = false;
            foreach (PortalSide s in _portalSideList)
            {
                // Mirrors are skipped, since only real travel should move the camera.
                if (!s.Seen || s.Portal == null || s.Portal.mirror) continue;
                // The previous position in the side's pose frame must lie close to the opening, in
                // that frame's own units.
                Vector3 local = s.Pose.inverse.MultiplyPoint3x4(prevCam);
                if (Mathf.Abs(local.x) > 0.75f || Mathf.Abs(local.y) > 0.75f ||
                    Mathf.Abs(local.z) > 8f) continue;   // crossed far from the opening, or not at all
                // Where this side's travel would carry the previous position, compared with where
                // the camera actually is.
                Vector3 delta = s.Travel.MultiplyPoint3x4(prevCam) - cam;
                float dist = delta.magnitude;
                // The limit shrinks to each match, so the side landing nearest wins. With a limit
                // of 4.5, a side 3 off is taken, and a later side 3.5 off is ignored.
                if (dist < limit) { limit = dist; travel = s.Travel; name = s.Proxy != null ? s.Proxy.name : "?"; matched = true; }
            }
            // Diagnostic logging, at most 24 messages per instance. It uses a wider window (3
            // across, 30 deep) so near misses show up too.
            if (PortalJumpDiag && _portalJumpLogs < 24)
            {
                var lines = new List<string>();
                foreach (PortalSide s in _portalSideList)
                {
                    if (!s.Seen || s.Portal == null || s.Portal.mirror) continue;
                    Vector3 local = s.Pose.inverse.MultiplyPoint3x4(prevCam);
                    if (Mathf.Abs(local.z) > 30f || Mathf.Abs(local.x) > 3f || Mathf.Abs(local.y) > 3f) continue;
                    Vector3 d = s.Travel.MultiplyPoint3x4(prevCam) - cam;
                    lines.Add($"{(s.Proxy != null ? s.Proxy.name : "?")} local ({local.x:F2}, {local.y:F2}, {local.z:F1}) lands {d.magnitude:F1} m off");
                }
                // The counter only advances when a message is actually written.
                if (lines.Count > 0 && _portalJumpLogs++ < 24)
                    _log.LogInfo($"Portal crossing: a {step:F1} m camera jump from {prevCam:F1} to {cam:F1} ({(matched ? "matched " + name : "no match")}); sides: {string.Join("; ", lines)}");
            }
            return matched;
        }

        /// <summary>
        /// Each GPU buffer is recreated when smaller than its CPU array and never shrinks.
        /// Recreation marks it dirty, so it is uploaded only after a change. A stride of 16 bytes
        /// holds one Vector4 per element.
        /// </summary>
        private void BindPortalBuffer()
        {
            if (_portalBuffer == null || _portalBuffer.count < _portalRows.Length)
            {
                _portalBuffer?.Release();
                _portalBuffer = new ComputeBuffer(_portalRows.Length, 16, ComputeBufferType.Structured)
                { name = "UltraRT Portals" };
                _portalRowsDirty = true;
            }
            if (_portalRowsDirty) { _portalBuffer.SetData(_portalRows); _portalRowsDirty = false; }
            Shader.SetGlobalBuffer(IdPortals, _portalBuffer);
            if (_portalPrevBuffer == null || _portalPrevBuffer.count < _portalRowsPrev.Length)
            {
                _portalPrevBuffer?.Release();
                _portalPrevBuffer = new ComputeBuffer(_portalRowsPrev.Length, 16, ComputeBufferType.Structured)
                { name = "UltraRT Portals Prev" };
                _portalPrevDirty = true;
            }
            if (_portalPrevDirty)
            {
                _portalPrevBuffer.SetData(_portalRowsPrev);
                _portalPrevDirty = false;
            }
            Shader.SetGlobalBuffer(IdPortalsPrev, _portalPrevBuffer);

            // Quad arrays follow _portalRows' length and are grown, never shrunk. Growing forces a
            // rewrite of every side's rows.
            if (_portalQuadRows.Length < _portalRows.Length)
            {
                _portalQuadRows = new Vector4[_portalRows.Length];
                _portalQuadsDirty = true;
            }
            if (_portalImageQuadRows.Length < _portalRows.Length)
            {
                _portalImageQuadRows = new Vector4[_portalRows.Length];
                _portalQuadsDirty = true;
            }
            if (_portalQuadBuffer == null || _portalQuadBuffer.count < _portalQuadRows.Length)
            {
                _portalQuadBuffer?.Release();
                _portalQuadBuffer = new ComputeBuffer(_portalQuadRows.Length, 16, ComputeBufferType.Structured)
                { name = "UltraRT Portal Quads" };
                _portalQuadsDirty = true;
            }
            if (_portalImageQuadBuffer == null || _portalImageQuadBuffer.count < _portalImageQuadRows.Length)
            {
                _portalImageQuadBuffer?.Release();
                _portalImageQuadBuffer = new ComputeBuffer(_portalImageQuadRows.Length, 16, ComputeBufferType.Structured)
                { name = "UltraRT Portal Image Quads" };
                _portalQuadsDirty = true;
            }
            // Three rows per side, at Index*3: the first three rows of an inverse matrix, enough
            // to map a world point into the side's local frame.
            if (_portalQuadsDirty)
            {
                foreach (PortalSide s in _portalSideList)
                {
                    // Sides whose three rows would not fit in the array are left out.
                    if (s.Index * 3 + 2 >= _portalQuadRows.Length) continue;
                    Matrix4x4 inverse = s.Pose.inverse;
                    _portalQuadRows[s.Index * 3] = inverse.GetRow(0);
                    _portalQuadRows[s.Index * 3 + 1] = inverse.GetRow(1);
                    _portalQuadRows[s.Index * 3 + 2] = inverse.GetRow(2);

                    // A default (all-zero) Travel means no travel is set, so the plain inverse is
                    // used. Otherwise the point is first taken back through the inverse travel,
                    // then into the pose frame.
                    Matrix4x4 imageInverse = s.Travel == default ? inverse : inverse * s.Travel.inverse;
                    _portalImageQuadRows[s.Index * 3] = imageInverse.GetRow(0);
                    _portalImageQuadRows[s.Index * 3 + 1] = imageInverse.GetRow(1);
                    _portalImageQuadRows[s.Index * 3 + 2] = imageInverse.GetRow(2);
                }
                _portalQuadBuffer.SetData(_portalQuadRows);
                _portalImageQuadBuffer.SetData(_portalImageQuadRows);
                _portalQuadsDirty = false;
            }
            Shader.SetGlobalBuffer(IdPortalQuads, _portalQuadBuffer);
            Shader.SetGlobalBuffer(IdPortalImageQuads, _portalImageQuadBuffer);
            // Hop counts are clamped to 0..8 and 1..32 before reaching shaders.
            Shader.SetGlobalInt(IdPortalHops, Mathf.Clamp(PortalHops, 0, 8));
            Shader.SetGlobalInt(IdPortalInfHops, Mathf.Clamp(PortalInfiniteHops, 1, 32));
            Shader.SetGlobalInt(IdMirrors, TraceMirrors ? 1 : 0);
        }

        /// <summary>
        /// A unit quad centred on the origin in the XY plane, spanning ±0.5 and facing -Z. It is
        /// built from two triangles, 0-1-2 and 0-2-3.
        /// </summary>
        private static Mesh BuildPortalQuad()
        {
            var m = new Mesh { name = "UltraRT Portal Quad" };
            m.vertices = new[] {
                new Vector3(-.5f, -.5f, 0f), new Vector3(.5f, -.5f, 0f),
                new Vector3( .5f,  .5f, 0f), new Vector3(-.5f,  .5f, 0f) };
            m.normals = new[] { Vector3.back, Vector3.back, Vector3.back, Vector3.back };
            m.triangles = new[] { 0, 1, 2, 0, 2, 3 };
            m.RecalculateBounds();
            // keep the CPU copy so the mesh stays readable
            m.UploadMeshData(false);
            return m;
        }

        /// <summary>
        /// Materials are destroyed before the list is cleared, because clearing drops the only
        /// references shown here.
        /// </summary>
        private void DisposePortals()
        {
            RestorePortalRasterTrim();
            foreach (PortalSide s in _portalSideList)
                if (s.Material != null) UnityEngine.Object.Destroy(s.Material);
            _portalSideList.Clear();
            _portalSides.Clear();
            _portalBuffer?.Release();
            _portalBuffer = null;
            _portalQuadBuffer?.Release();
            _portalQuadBuffer = null;
            _portalImageQuadBuffer?.Release();
            _portalImageQuadBuffer = null;
            _portalPrevBuffer?.Release();
            _portalPrevBuffer = null;
            // Marking everything dirty makes the next BindPortalBuffer upload fresh data into the
            // new buffers.
            _portalPrevStale = _portalPrevDirty = _portalQuadsDirty = true;
            if (_portalQuad != null) UnityEngine.Object.Destroy(_portalQuad);
            _portalQuad = null;
        }

        /// Every proxy in the RTAS checked for a non-finite transform or bounds, followed by
        /// the largest ones by bounds size.
        public IEnumerable<string> DescribeRtasExtremes(int max = 12)
        {
            // Being an iterator, it yields NON-FINITE lines while scanning, before the summary and
            // the size-sorted list.
            var rows = new List<(float size, string line)>();
            int n = 0, bad = 0;
            foreach (DynamicProxy dp in _dynamic)
            {
                if (!dp.Visible || dp.Proxy == null) continue;
                n++;
                Matrix4x4 m = dp.Proxy.localToWorldMatrix;
                Bounds b = dp.Proxy.bounds;
                bool ok = true;
                for (int i = 0; i < 16; i++)
                    if (float.IsNaN(m[i]) || float.IsInfinity(m[i])) ok = false;
                foreach (Vector3 v in new[] { b.center, b.size })
                    if (float.IsNaN(v.x + v.y + v.z) || float.IsInfinity(v.x + v.y + v.z)) ok = false;
                float size = b.size.magnitude;
                string line = $"{(dp.SourceTransform != null ? Bench.GameControl.PathOf(dp.SourceTransform) : "?")} "
                    + $"{dp.Proxy.GetType().Name} mask 0x{dp.Mask:X} "
                    + $"bounds centre {b.center} size {b.size} scale {dp.Proxy.transform.lossyScale} finite {ok}";
                if (!ok) { bad++; yield return "NON-FINITE " + line; }
                // A NaN size is ranked as MaxValue so it sorts first among the largest.
                rows.Add((float.IsNaN(size) ? float.MaxValue : size, line));
            }
            yield return $"{n} dynamic instances in the RTAS, {bad} non-finite; largest:";
            foreach ((_, string line) in System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderByDescending(rows, e => e.size), max))
                yield return line;
        }

        /// <summary>Every renderer the camera faces, nearest first, each described by
        /// DescribeRenderer.</summary>
        public IEnumerable<string> DescribeView(Camera cam, float coneDeg = 30f, float maxDist = 40f, int max = 60)
        {
            // A null camera yields nothing.
            if (cam == null) yield break;
            // Maps each game renderer to the first proxy made from it, for DescribeRenderer.
            var bySource = new Dictionary<Renderer, DynamicProxy>();
            foreach (DynamicProxy dp in _dynamic)
            {
                if (dp.Source != null && !bySource.ContainsKey(dp.Source)) bySource[dp.Source] = dp;
            }
            Vector3 pos = cam.transform.position;
            Vector3 fwd = cam.transform.forward;
            // coneDeg is the angle off the forward axis, so the default 30 admits a 60-degree
            // cone.
            float cosHalf = Mathf.Cos(coneDeg * Mathf.Deg2Rad);
            var hits = new List<(float dist, Renderer r)>();
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Exclude, FindObjectsSortMode.None))
            {
                if (!r.enabled || IsProxyObject(r.gameObject)) continue;
                Bounds b = r.bounds;
                Vector3 closest = b.ClosestPoint(pos);
                float dist = (closest - pos).magnitude;
                // Beyond maxDist, a renderer is kept only if the forward ray hits its bounds and
                // it lies within four times maxDist. With 40, one 100 away is kept only on a ray
                // hit, and one 170 away never is.
                if (dist > maxDist && (dist > 4 * maxDist || !b.IntersectRay(new Ray(pos, fwd)))) continue;
                Vector3 toCentre = b.center - pos;
                // Kept if the camera is at or inside the bounds, if the centre or nearest point
                // lies inside the cone, or if the forward ray hits the bounds.
                if (dist < 0.01f || Vector3.Dot(toCentre.normalized, fwd) > cosHalf
                    || (dist > 0.01f && Vector3.Dot((closest - pos) / dist, fwd) > cosHalf)
                    || b.IntersectRay(new Ray(pos, fwd)))
                    hits.Add((dist, r));
            }
            // Nearest first, at most max entries.
            foreach ((float dist, Renderer r) in System.Linq.Enumerable.Take(
                System.Linq.Enumerable.OrderBy(hits, h => h.dist), max))
            {
                yield return DescribeRenderer(r, dist, bySource);
            }
        }

        // Every active renderer in the scene whose hierarchy path contains the filter, with the
        // state that decides whether it reaches the RTAS: active, enabled, isVisible, camera
        // mask and frustum, plus its fog inputs. Inactive matches are only counted.
        public IEnumerable<string> DescribeMatching(string filter, Camera cam, int max = 80)
        {
            var bySource = new Dictionary<Renderer, DynamicProxy>();
            foreach (DynamicProxy dp in _dynamic)
            {
                if (dp.Source != null && !bySource.ContainsKey(dp.Source)) bySource[dp.Source] = dp;
            }
            // Without a camera, distances are measured from the origin and inCamMask and inFrustum
            // read false.
            Vector3 pos = cam != null ? cam.transform.position : Vector3.zero;
            Plane[] planes = cam != null ? GeometryUtility.CalculateFrustumPlanes(cam) : null;
            int n = 0, inactive = 0;
            foreach (Renderer r in UnityEngine.Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (r == null || IsProxyObject(r.gameObject)) continue;
                string path = GameControlPath(r.transform);
                // Case-insensitive substring match on the hierarchy path.
                if (path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // Inactive matches are counted but not listed. Matches after the break below are
                // not counted.
                if (!r.gameObject.activeInHierarchy) { inactive++; continue; }
                // The post-increment leaves n at max+1 when a further match exists, which the
                // summary line tests.
                if (n++ >= max) break;
                Bounds b = r.bounds;
                string line = $"enabled={r.enabled} active={r.gameObject.activeInHierarchy} "
                    + $"isVisible={r.isVisible} forceOff={r.forceRenderingOff} "
                    + $"inCamMask={cam != null && ((cam.cullingMask >> r.gameObject.layer) & 1) != 0} "
                    + $"inFrustum={planes != null && GeometryUtility.TestPlanesAABB(planes, b)} "
                    + $"bounds=({b.center:F2} size {b.size:F2}) ";
                // Fills the shared ProbeBlock with this renderer's property block before FogInput
                // reads it.
                r.GetPropertyBlock(ProbeBlock);

                // Fog inputs, if set by the game at some point
                UnityEngine.Material m0 = r.sharedMaterial;
                // A per-renderer value wins over the material's. "-" means neither is set, or
                // there is no shared material.
                string FogInput(string property) => m0 == null ? "-" : (ProbeBlock.HasVector(property) ? ProbeBlock.GetVector(property).ToString() : m0.HasProperty(property) ? m0.GetVector(property).ToString() : "-");
                line += "fog[" + $"start {FogInput("unity_FogStart")} " + $"end {FogInput("unity_FogEnd")} " + $"height {FogInput("_HeightFog")}; " + $"RenderSettings {UnityEngine.RenderSettings.fog} {UnityEngine.RenderSettings.fogMode} {UnityEngine.RenderSettings.fogStartDistance:G4}..{UnityEngine.RenderSettings.fogEndDistance:G4} {UnityEngine.RenderSettings.fogColor}] ";

                // Skinned renderers also report local bounds and their root bone's position and
                // scale, falling back to their own transform.
                var sk = r as SkinnedMeshRenderer;
                if (sk != null)
                {
                    line += $"localBounds=({sk.localBounds.center:F2} size {sk.localBounds.size:F2}) " +
                            $"root='{(sk.rootBone != null ? sk.rootBone.name : "-")}' " +
                            $"rootPos={(sk.rootBone != null ? sk.rootBone.position : r.transform.position):F2} " +
                            $"rootScale={(sk.rootBone != null ? sk.rootBone.lossyScale : r.transform.lossyScale):F3} ";
                }
                yield return line + DescribeRenderer(r, (b.ClosestPoint(pos) - pos).magnitude, bySource);
            }
            yield return $"{n} active renderer(s) listed{(n > max ? " (more not listed)" : "")}, {inactive} inactive ones matching '{filter}' not listed";
        }

        // Per skinned pair matching the filter: read back the current and previous frames'
        // vertex streams of both the game renderer and the proxy, and log their extents.
        public void ProbeSkinnedExtents(string filter, Action<string> log, int max = int.MaxValue)
        {
            int probed = 0;
            foreach (DynamicProxy dp in _dynamic)
            {
                if (dp.SkinnedSource == null || dp.SkinnedProxy == null) continue;
                if (!dp.SkinnedSource.gameObject.activeInHierarchy) continue;
                string path = GameControlPath(dp.SkinnedSource.transform);
                if (path.IndexOf(filter, StringComparison.OrdinalIgnoreCase) < 0) continue;
                // At most max pairs are probed.
                if (probed++ >= max) break;

                Transform root = dp.Root != null ? dp.Root : dp.SkinnedSource.transform;
                // Unit scale: the world box reflects root position and rotation but not root
                // scale.
                Matrix4x4 rootM = Matrix4x4.TRS(root.position, root.rotation, Vector3.one);
                Mesh mesh = dp.SkinnedSource.sharedMesh;
                // Byte offset of the position in each vertex. A negative offset, meaning no
                // position attribute, is treated as 0.
                int posOffset = mesh != null ? Mathf.Max(0, mesh.GetVertexAttributeOffset(VertexAttribute.Position)) : 0;
                // True only when both bone arrays have the same length and hold the same
                // transforms in the same order.
                bool sameBones = dp.SkinnedProxy.bones.Length == dp.SkinnedSource.bones.Length
                    && System.Linq.Enumerable.All(System.Linq.Enumerable.Zip(dp.SkinnedProxy.bones, dp.SkinnedSource.bones,
                        (a, b) => a == b), x => x);
                Animator anim = dp.SkinnedSource.GetComponentInParent<Animator>();
                string animText = anim != null
                    ? $"{anim.cullingMode} enabled={anim.enabled} hasTransformHierarchy={anim.hasTransformHierarchy}"
                    : "-";
                string head = $"skin '{path}' enabled={dp.SkinnedSource.enabled} mesh={mesh?.name}/{dp.SkinnedProxy.sharedMesh?.name} " +
                              $"sameBones={sameBones} quality={dp.SkinnedSource.quality}/{dp.SkinnedProxy.quality} " +
                              $"motionVectors={dp.SkinnedSource.skinnedMotionVectors} root='{root.name}' " +
                              $"bones={dp.SkinnedSource.bones.Length}/{dp.SkinnedProxy.bones.Length} " +
                              $"anim={animText} " +
                              $"isVisible={dp.SkinnedSource.isVisible}/{dp.SkinnedProxy.isVisible} inRtas={dp.Visible} " +
                              $"placedAt={(Vector3)dp.CurM.GetColumn(3):F2} rootAt={root.position:F2}";

                // Four readbacks per pair: the current and previous skinned vertex streams of the
                // game renderer and of the proxy.
                foreach ((string which, SkinnedMeshRenderer smr, bool prev) in new[]
                    { ("game", dp.SkinnedSource, false), ("proxy", dp.SkinnedProxy, false),
                      ("game prev", dp.SkinnedSource, true), ("proxy prev", dp.SkinnedProxy, true) })
                {
                    GraphicsBuffer buf = null;
                    // Declared inside the loop so each readback callback captures its own stride.
                    int stride = 0;
                    // A throwing call is logged, then buf stays null and the "no skinned buffer"
                    // line follows as well.
                    try { buf = prev ? smr.GetPreviousVertexBuffer() : smr.GetVertexBuffer(); }
                    catch (Exception e) { log(head + " " + which + ": GetVertexBuffer: " + e.Message); }
                    if (buf == null) { log(head + " " + which + ": no skinned buffer this frame"); continue; }
                    stride = buf.stride;
                    GraphicsBuffer localBuf = buf;
                    // The readback completes later. The buffer is disposed in the callback's
                    // finally, whether or not the readback failed.
                    UnityEngine.Rendering.AsyncGPUReadback.Request(buf, r => {
                        try {
                            if (r.hasError) {
                                log(head + " " + which + ": readback failed");
                                return;
                            }
                            var data = r.GetData<byte>(0);
                            // Vertex count comes from the byte length. For example, 4,800 bytes at
                            // stride 48 gives 100 vertices.
                            int n = data.Length / stride;
                            // The boxes start inverted, so with no vertices the logged extents
                            // stay at ±MaxValue.
                            Vector3 min = new Vector3(float.MaxValue, float.MaxValue, float.MaxValue), max = -min;
                            Vector3 wmin = min, wmax = -min;
                            for (int i = 0; i < n; i++)
                            {
                                int o = i * stride + posOffset;
                                // Three consecutive 4-byte floats starting at the position offset,
                                // decoded in the machine's byte order.
                                var v = new Vector3(
                                    BitConverter.ToSingle(new[] { data[o], data[o + 1], data[o + 2], data[o + 3] }, 0),
                                    BitConverter.ToSingle(new[] { data[o + 4], data[o + 5], data[o + 6], data[o + 7] }, 0),
                                    BitConverter.ToSingle(new[] { data[o + 8], data[o + 9], data[o + 10], data[o + 11] }, 0));
                                min = Vector3.Min(min, v); max = Vector3.Max(max, v);
                                // Root space becomes world space through the root's position and
                                // rotation only.
                                Vector3 w = rootM.MultiplyPoint3x4(v);
                                wmin = Vector3.Min(wmin, w); wmax = Vector3.Max(wmax, w);
                            }
                            log($"{head} {which}: {n} verts (stride {stride}), root-space box {min:F3}..{max:F3} (size {(max - min).magnitude:F3}), world box {wmin:F2}..{wmax:F2}");
                        } finally { localBuf.Dispose(); }
                    });
                }
            }
        }
    }
}
