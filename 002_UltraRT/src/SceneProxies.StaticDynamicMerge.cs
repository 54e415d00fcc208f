/*
 * Merges stationary renderers into combined world-space meshes, one per bucket of renderers that
 * share a watch object, layer, two-sided flag and sky-wall flag, and adds each mesh as one RTAS
 * instance. BuildStaticDynamicGroups consumes the queued candidates. It reads each source mesh
 * once, from CPU arrays or by GPU readback, bakes every renderer into a world-space slot, combines
 * the slots and registers sources and watchers. Each frame SyncStaticDynamic watches watch objects
 * for active-state changes and polls sources in turn, marking groups dirty when a source's
 * visibility changes. UpdateSdGroup then swaps a dirty group to its full mesh, a cached partial
 * mesh or a newly built one. A source whose transform moves is split out into its own dynamic
 * proxy.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        /// Bakes the queued candidates into combined proxy meshes, one per bucket of
        /// (watch object, layer, two-sided, sky wall). Buckets with fewer than two
        /// bakeable members, and members whose mesh cannot be read or baked, fall back
        /// to plain dynamic proxies.
        private void BuildStaticDynamicGroups()
        {
            if (_sdCandidates.Count == 0) return;
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Toggle targets are collected only if none are known yet, and inactive MonoBehaviours
            // are included. FindSdWatcher reads _toggles, so this must run before bucketing.
            if (_toggles.Count == 0) CollectToggleTargets(Object.FindObjectsOfType<MonoBehaviour>(true));
            // Layer, two-sided and sky-wall are all per-instance arguments to Rtas.AddInstance, so
            // only renderers that agree on them can share one combined instance.
            var buckets = new Dictionary<(GameObject Watch, uint Layer, bool Two, bool Sky), List<SdCandidate>>();
            for (int i = 0; i < _sdCandidates.Count; i++)
            {
                var c = _sdCandidates[i];
                // Candidates whose renderer has been destroyed since queuing are dropped without a
                // fallback.
                if (c.Renderer == null) continue;
                GameObject watch = FindSdWatcher(c.Renderer.transform);
                var key = (watch, c.LayerId, c.TwoSided, c.SkyWall);
                if (!buckets.TryGetValue(key, out var list)) buckets[key] = list = new List<SdCandidate>(4);
                list.Add(c);
            }
            // Shared across buckets, so a mesh used by many renderers is read once. A failed read
            // is cached as null, so it is not retried.
            var meshCache = new Dictionary<Mesh, SdMeshData>();
            int merged = 0, fallback = 0, rawRecords = 0, rawMats = 0;
            foreach (var bucket in buckets)
            {
                var list = bucket.Value;
                // A lone member gains nothing from merging and stays a normal dynamic proxy.
                if (list.Count < 2) { foreach (var c in list) { AddFallbackDynamic(c); fallback++; } continue; }
                var baked = new List<(SdCandidate Cand, SdSlot Slot)>(list.Count);
                foreach (var c in list)
                {
                    var md = GetOrReadSdMesh(c.Mesh, meshCache);
                    if (md == null) { AddFallbackDynamic(c); fallback++; continue; }
                    var slot = BakeSdSlot(c, md);
                    if (slot == null) { AddFallbackDynamic(c); fallback++; continue; }
                    baked.Add((c, slot));
                }
                // Read or bake failures can leave fewer than two members, so the size check is
                // repeated after baking.
                if (baked.Count < 2)
                {
                    foreach (var (c, _) in baked) { AddFallbackDynamic(c); fallback++; }
                    continue;
                }
                var g = new SdGroup
                {
                    Name = bucket.Key.Watch != null ? bucket.Key.Watch.name : "world",
                    LayerId = bucket.Key.Layer, TwoSided = bucket.Key.Two, SkyWall = bucket.Key.Sky,
                };
                // Index is the slot's position in g.Slots, which is the same position used in the
                // include, Shown and PartialSet arrays.
                for (int i = 0; i < baked.Count; i++)
                {
                    var s = baked[i].Slot;
                    s.Index = i; s.Group = g; g.Slots.Add(s);
                    // rawMats totals the per-slot submesh records before merging; the log compares
                    // this with the merged record count.
                    rawMats += s.Mats.Length;
                }
                // A null include builds the full mesh over all slots. If the build returns null,
                // the whole bucket falls back to dynamic proxies.
                g.Full = BuildSdMesh(g.Slots, null, "SD " + g.Name, out g.FullMats);
                if (g.Full == null)
                {
                    foreach (var (c, _) in baked) { AddFallbackDynamic(c); fallback++; }
                    continue;
                }
                g.FullRecords = g.FullMats.Length;
                // No parent transform is passed, because the slots are already baked in world
                // space.
                g.Proxy = CreateMeshProxy("SD " + g.Name + " [UltraRT]", null, g.Full, g.FullMats);
                g.Filter = g.Proxy.GetComponent<MeshFilter>();
                _sdGroups.Add(g);
                rawRecords += g.FullRecords;
                foreach (var (c, slot) in baked)
                {
                    var src = new SdSource
                    {
                        Renderer = c.Renderer, Transform = c.Renderer.transform, Object = c.Renderer.gameObject,
                        Mesh = c.Mesh, SourceMats = c.SourceMats, Slot = slot, Watch = bucket.Key.Watch,
                    };
                    // Baking used the current transform, so the change flag is reset here. Any
                    // later movement makes EvaluateSdSource split this source out.
                    src.Transform.hasChanged = false; // sync window starts here
                    _sdSources.Add(src);
                    if (src.Watch != null)
                    {
                        // One watcher per watch object. A watch object can key several buckets
                        // (different layer or flags), so the dictionary shares one watcher among
                        // them.
                        if (!_sdWatcherByGo.TryGetValue(src.Watch, out var w))
                        {
                            // Active records the state at registration; SyncStaticDynamic reacts
                            // only when activeInHierarchy differs from it.
                            w = new SdWatcher { Object = src.Watch, Active = src.Watch.activeInHierarchy };
                            _sdWatcherByGo[src.Watch] = w;
                            _sdWatchers.Add(w);
                        }
                        w.Sources.Add(src);
                    }
                    // Sets the slot's visibility from the renderer's current state before the
                    // group's first mesh swap.
                    EvaluateSdSource(src);
                    merged++;
                }
                // Marks the group dirty even if no visibility flag changed, so UpdateSdGroup
                // inserts the new group, which is not yet in the RTAS.
                MarkSdGroupDirty(g);
            }
            _sdCandidates.Clear();
            // A forced sync polls every source and rebuilds every dirty group with no budget, so
            // all groups enter the RTAS before this method returns.
            SyncStaticDynamic(true);
            _log.LogInfo($"Static-dynamic merge (C4): merged {merged} stationary renderers into {_sdGroups.Count} groups " +
                $"({_sdInstancesActive} active instances, {_sdRecordsActive}/{rawRecords} records vs {rawMats} unmerged; " +
                $"{fallback} kept dynamic, {meshCache.Count} meshes read) in {sw.Elapsed.TotalMilliseconds:F0} ms");
        }

        /// Watch object for a renderer: the nearest object in its chain (itself first)
        /// that is a toggle target or inactive, searched no higher than two levels below
        /// the scene root; otherwise that level itself.
        private GameObject FindSdWatcher(Transform tr)
        {
            // _chain is a reused buffer ordered from the renderer (index 0) up to the root (index
            // n-1).
            _chain.Clear();
            for (var x = tr; x != null; x = x.parent) _chain.Add(x);
            int n = _chain.Count;
            if (n == 0) return null;
            // With chain renderer, A, B, C, root (n = 5), the fallback is _chain[2] = B and only
            // the renderer and A are tested. With n of 3 or less, the fallback is the renderer
            // itself and the loop does not run.
            var fallback = _chain[Math.Max(0, n - 1 - 2)].gameObject;
            for (int j = 0; j < n - 1 - 2; j++)
            {
                var go = _chain[j].gameObject;
                // activeSelf is tested rather than activeInHierarchy, so only an object that is
                // itself switched off qualifies, not one hidden by an inactive parent.
                if (_toggles.Contains(go) || !go.activeSelf) return go;
            }
            return fallback;
        }

        private SdMeshData GetOrReadSdMesh(Mesh mesh, Dictionary<Mesh, SdMeshData> cache)
        {
            if (cache.TryGetValue(mesh, out var md)) return md;
            // Any exception during reading is turned into null, which sends the affected
            // candidates to the dynamic fallback.
            try { md = mesh.isReadable ? ReadSdReadable(mesh) : ReadSdGpu(mesh); }
            catch { md = null; }
            cache[mesh] = md;
            return md;
        }

        /// Fast path: plain managed arrays. Triangle indices per Triangles submesh,
        /// null for every other topology.
        private static SdMeshData ReadSdReadable(Mesh mesh)
        {
            int n = mesh.vertexCount;
            var pos = mesh.vertices;
            // Without a full position array the mesh cannot be baked. Missing normals, UVs and
            // colors below get defaults instead.
            if (pos == null || pos.Length != n) return null;
            var norm = mesh.normals; if (norm == null || norm.Length != n) { norm = new Vector3[n]; for (int i = 0; i < n; i++) norm[i] = Vector3.up; }
            var uv0 = mesh.uv; if (uv0 == null || uv0.Length != n) uv0 = new Vector2[n];
            var col = mesh.colors32; if (col == null || col.Length != n) { col = new Color32[n]; var w = new Color32(255, 255, 255, 255); for (int i = 0; i < n; i++) col[i] = w; }
            int sc = mesh.subMeshCount;
            var subs = new int[sc][];
            for (int s = 0; s < sc; s++)
                subs[s] = mesh.GetTopology(s) == MeshTopology.Triangles ? mesh.GetTriangles(s) : null;
            return new SdMeshData { Pos = pos, Norm = norm, Uv0 = uv0, Col = col, SubIndices = subs };
        }

        /// GPU readback for non-readable meshes: position, normal, uv0 and color are
        /// decoded at each stream's stride, format and dimension. A missing normal
        /// becomes Vector3.up, a missing color white.
        private static SdMeshData ReadSdGpu(Mesh mesh)
        {
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)) return null;
            int n = mesh.vertexCount, nb = mesh.vertexBufferCount;
            int pStream = mesh.GetVertexAttributeStream(VertexAttribute.Position);
            int pOff = mesh.GetVertexAttributeOffset(VertexAttribute.Position);
            var pFmt = mesh.GetVertexAttributeFormat(VertexAttribute.Position);
            int pDim = mesh.GetVertexAttributeDimension(VertexAttribute.Position);
            // An undecodable position format rejects the mesh. For the other attributes, an
            // undecodable format is treated as absent and replaced by defaults.
            if (!SdDecodable(pFmt)) return null;
            bool hasN = mesh.HasVertexAttribute(VertexAttribute.Normal) && SdDecodable(mesh.GetVertexAttributeFormat(VertexAttribute.Normal));
            int nStream = hasN ? mesh.GetVertexAttributeStream(VertexAttribute.Normal) : -1;
            int nOff = hasN ? mesh.GetVertexAttributeOffset(VertexAttribute.Normal) : 0;
            var nFmt = hasN ? mesh.GetVertexAttributeFormat(VertexAttribute.Normal) : 0;
            int nDim = hasN ? mesh.GetVertexAttributeDimension(VertexAttribute.Normal) : 0;
            bool hasU = mesh.HasVertexAttribute(VertexAttribute.TexCoord0) && SdDecodable(mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0));
            int uStream = hasU ? mesh.GetVertexAttributeStream(VertexAttribute.TexCoord0) : -1;
            int uOff = hasU ? mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0) : 0;
            var uFmt = hasU ? mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0) : 0;
            int uDim = hasU ? mesh.GetVertexAttributeDimension(VertexAttribute.TexCoord0) : 0;
            bool hasC = mesh.HasVertexAttribute(VertexAttribute.Color) && SdDecodable(mesh.GetVertexAttributeFormat(VertexAttribute.Color));
            int cStream = hasC ? mesh.GetVertexAttributeStream(VertexAttribute.Color) : -1;
            int cOff = hasC ? mesh.GetVertexAttributeOffset(VertexAttribute.Color) : 0;
            var cFmt = hasC ? mesh.GetVertexAttributeFormat(VertexAttribute.Color) : VertexAttributeFormat.UNorm8;
            int cDim = hasC ? mesh.GetVertexAttributeDimension(VertexAttribute.Color) : 0;
            var bufs = new byte[nb][];
            var strides = new int[nb];
            // Each distinct stream is fetched once; bufs[s] != null skips a stream already shared
            // with an earlier attribute, and absent attributes (-1) are skipped.
            foreach (int s in new[] { pStream, nStream, uStream, cStream })
            {
                if (s < 0 || s >= nb || bufs[s] != null) continue;
                int stride = mesh.GetVertexBufferStride(s);
                strides[s] = stride;
                if (stride <= 0) return null;
                using var gb = mesh.GetVertexBuffer(s);
                // The vertex buffer is read as whole 32-bit words, rounded up. For example, 3
                // vertices at stride 10 give 30 bytes, which is read as 8 words (32 bytes); only
                // the first 30 bytes are kept.
                var words = new uint[(n * stride + 3) / 4];
                gb.GetData(words, 0, 0, words.Length);
                var bytes = new byte[n * stride];
                Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
                bufs[s] = bytes;
            }
            uint[] idx;
            using (var ib = mesh.GetIndexBuffer())
            {
                if (mesh.indexFormat == IndexFormat.UInt32) { idx = new uint[ib.count]; ib.GetData(idx); }
                else
                {
                    // 16-bit little-endian, read through 32-bit aligned words
                    var words = new uint[(ib.count + 1) / 2];
                    ib.GetData(words, 0, 0, words.Length);
                    idx = new uint[ib.count];
                    // Even indices sit in the low half of a word and odd ones in the high half.
                    // For example, k = 3 reads word 1 shifted right by 16.
                    for (int k = 0; k < ib.count; k++) idx[k] = (words[k >> 1] >> ((k & 1) * 16)) & 0xFFFF;
                }
            }
            var pos = new Vector3[n]; var nm = new Vector3[n]; var u0 = new Vector2[n]; var col = new Color32[n];
            var white = new Color32(255, 255, 255, 255);
            for (int i = 0; i < n; i++)
            {
                // Byte offset = vertex index × stream stride + attribute offset. For example,
                // vertex 2 at stride 32 with offset 12 starts at byte 76.
                int p = i * strides[pStream] + pOff;
                // Components beyond the attribute's dimension are filled with 0.
                pos[i] = new Vector3(SdDecode(bufs[pStream], p, pFmt, 0), pDim > 1 ? SdDecode(bufs[pStream], p, pFmt, 1) : 0f, pDim > 2 ? SdDecode(bufs[pStream], p, pFmt, 2) : 0f);
                if (hasN)
                {
                    int q = i * strides[nStream] + nOff;
                    nm[i] = new Vector3(SdDecode(bufs[nStream], q, nFmt, 0), nDim > 1 ? SdDecode(bufs[nStream], q, nFmt, 1) : 0f, nDim > 2 ? SdDecode(bufs[nStream], q, nFmt, 2) : 0f);
                }
                else nm[i] = Vector3.up;
                if (hasU)
                {
                    int q = i * strides[uStream] + uOff;
                    u0[i] = new Vector2(SdDecode(bufs[uStream], q, uFmt, 0), uDim > 1 ? SdDecode(bufs[uStream], q, uFmt, 1) : 0f);
                }
                if (hasC)
                {
                    int q = i * strides[cStream] + cOff;
                    // Missing color components become 1.0. Each value is scaled to 0–255, rounded
                    // and clamped, so float colors above 1 saturate at 255.
                    col[i] = new Color32(
                        (byte)Mathf.Clamp(Mathf.RoundToInt(SdDecode(bufs[cStream], q, cFmt, 0) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((cDim > 1 ? SdDecode(bufs[cStream], q, cFmt, 1) : 1f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((cDim > 2 ? SdDecode(bufs[cStream], q, cFmt, 2) : 1f) * 255f), 0, 255),
                        (byte)Mathf.Clamp(Mathf.RoundToInt((cDim > 3 ? SdDecode(bufs[cStream], q, cFmt, 3) : 1f) * 255f), 0, 255));
                }
                else col[i] = white;
            }
            int sc = mesh.subMeshCount;
            var subs = new int[sc][];
            for (int s = 0; s < sc; s++)
            {
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var d = mesh.GetSubMesh(s);
                // Trailing indices that do not form a full triangle are dropped. For example, 7
                // indices become 6.
                int cnt = d.indexCount - d.indexCount % 3;
                if (cnt <= 0) continue;
                var t = new int[cnt];
                for (int k = 0; k < cnt; k++)
                {
                    // baseVertex is applied here. Any index outside the vertex range rejects the
                    // whole mesh.
                    int v = (int)idx[d.indexStart + k] + d.baseVertex;
                    if ((uint)v >= (uint)n) return null;
                    t[k] = v;
                }
                subs[s] = t;
            }
            return new SdMeshData { Pos = pos, Norm = nm, Uv0 = u0, Col = col, SubIndices = subs };
        }

        /// <summary>
        /// Only these six formats are accepted, matching the cases SdDecode handles; any other
        /// format would decode as 0.
        /// </summary>
        private static bool SdDecodable(VertexAttributeFormat f) =>
            f == VertexAttributeFormat.Float32 || f == VertexAttributeFormat.Float16 ||
            f == VertexAttributeFormat.UNorm8 || f == VertexAttributeFormat.SNorm8 ||
            f == VertexAttributeFormat.UNorm16 || f == VertexAttributeFormat.SNorm16;

        /// <summary>
        /// i is the component index, scaled by the format's width: 4 bytes for Float32, 2 for
        /// Float16 and the 16-bit normalized formats, 1 for the 8-bit ones. Signed normalized
        /// minimums are clamped to -1; for example, SNorm8 -128 gives -1.0079, which becomes -1.
        /// </summary>
        private static float SdDecode(byte[] b, int off, VertexAttributeFormat f, int i) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, off + i * 4),
            VertexAttributeFormat.Float16 => Mathf.HalfToFloat(BitConverter.ToUInt16(b, off + i * 2)),
            VertexAttributeFormat.UNorm8 => b[off + i] / 255f,
            VertexAttributeFormat.SNorm8 => Mathf.Max((sbyte)b[off + i] / 127f, -1f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, off + i * 2) / 65535f,
            VertexAttributeFormat.SNorm16 => Mathf.Max(BitConverter.ToInt16(b, off + i * 2) / 32767f, -1f),
            _ => 0f,
        };

        /// World-space bake of one candidate through its localToWorldMatrix; mirrored
        /// transforms get their triangle winding flipped. Null for a degenerate
        /// transform or when no submesh is usable.
        private static SdSlot BakeSdSlot(in SdCandidate c, SdMeshData md)
        {
            var l2w = c.Renderer.transform.localToWorldMatrix;
            float det = l2w.determinant;
            // A near-zero determinant, such as a zero-scaled axis, has no usable inverse for the
            // normal matrix, so the candidate falls back.
            if (Mathf.Abs(det) < 1e-10f) return null;
            bool flip = det < 0f;
            // The inverse transpose keeps normals perpendicular to surfaces under non-uniform
            // scale.
            var nm = l2w.inverse.transpose;

            var mats = new List<Material>(2); var idx = new List<int[]>(2);
            // Submeshes beyond either the proxy material list or the read index lists are ignored.
            int subs = Math.Min(c.ProxyMats.Length, md.SubIndices.Length);
            for (int s = 0; s < subs; s++)
            {
                var m = c.ProxyMats[s]; var tri = md.SubIndices[s];
                // Slots skip submeshes with no proxy material, no triangle topology or fewer than
                // three indices.
                if (m == null || tri == null || tri.Length < 3) continue;
                int[] flipped = null;
                if (flip)
                {
                    flipped = new int[tri.Length];
                    // Swapping the second and third index of each triangle restores the facing
                    // that a mirroring transform reversed.
                    for (int k = 0; k + 2 < tri.Length; k += 3) { flipped[k] = tri[k]; flipped[k + 1] = tri[k + 2]; flipped[k + 2] = tri[k + 1]; }
                }
                else flipped = (int[])tri.Clone();
                mats.Add(m); idx.Add(flipped);
            }
            if (mats.Count == 0) return null;

            int n = md.Pos.Length;
            var bp = new Vector3[n]; var bn = new Vector3[n];
            for (int i = 0; i < n; i++)
            {
                bp[i] = l2w.MultiplyPoint3x4(md.Pos[i]);
                var w = nm.MultiplyVector(md.Norm[i]);
                // Normals that vanish under the transform are replaced by up rather than
                // normalized into NaN.
                bn[i] = w.sqrMagnitude > 1e-12f ? w.normalized : Vector3.up;
            }
            // Uv0 and Col are kept as references to the cached mesh arrays. BuildSdMesh only
            // copies from them.
            return new SdSlot { Pos = bp, Norm = bn, Uv0 = md.Uv0, Col = md.Col, Mats = mats.ToArray(), Indices = idx.ToArray() };
        }

        /// One mesh for a group's visible subset (null = all slots), with one submesh
        /// per distinct material in order of first occurrence.
        private static Mesh BuildSdMesh(List<SdSlot> slots, bool[] include, string name, out Material[] materials)
        {
            int total = 0;
            var mats = new List<Material>(4); var cnt = new List<int>(4);
            // First pass: the total vertex count and, per distinct material, the index count.
            // Slots that share a material share one submesh.
            for (int i = 0; i < slots.Count; i++)
            {
                if (include != null && !include[i]) continue;
                var s = slots[i]; total += s.Pos.Length;
                for (int k = 0; k < s.Mats.Length; k++)
                {
                    int m = mats.IndexOf(s.Mats[k]);
                    if (m < 0) { m = mats.Count; mats.Add(s.Mats[k]); cnt.Add(0); }
                    cnt[m] += s.Indices[k].Length;
                }
            }
            // Yields null when nothing is included, which UpdateSdGroup avoids by handling zero
            // visible slots itself.
            if (total == 0 || mats.Count == 0) { materials = null; return null; }
            var pos = new Vector3[total]; var nm = new Vector3[total]; var uv = new Vector2[total]; var col = new Color32[total];
            var subOut = new int[mats.Count][];
            for (int s = 0; s < mats.Count; s++) subOut[s] = new int[cnt[s]];
            var fill = new int[mats.Count];
            int off = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (include != null && !include[i]) continue;
                var sl = slots[i]; int n = sl.Pos.Length;
                Array.Copy(sl.Pos, 0, pos, off, n); Array.Copy(sl.Norm, 0, nm, off, n);
                Array.Copy(sl.Uv0, 0, uv, off, n); Array.Copy(sl.Col, 0, col, off, n);
                for (int k = 0; k < sl.Mats.Length; k++)
                {
                    int m = mats.IndexOf(sl.Mats[k]);
                    var src = sl.Indices[k]; var dst = subOut[m]; int f = fill[m];
                    // Indices are shifted by the slot's start in the combined vertex array. For
                    // example, after a first slot of 100 vertices, the second slot's index 5
                    // becomes 105.
                    for (int j = 0; j < src.Length; j++) dst[f + j] = src[j] + off;
                    fill[m] = f + src.Length;
                }
                off += n;
            }
            var me = new Mesh
            {
                name = name + " [UltraRT SD]",
                indexFormat = IndexFormat.UInt32,
            };
            me.vertices = pos; me.normals = nm; me.uv = uv; me.colors32 = col;
            me.subMeshCount = mats.Count;
            // Bounds are not computed per submesh; RecalculateBounds runs once after all triangles
            // are set.
            for (int s = 0; s < mats.Count; s++) me.SetTriangles(subOut[s], s, false);
            me.RecalculateBounds();
            // Passing true releases the CPU copy, so the mesh is no longer readable. Later
            // rebuilds bake from the slots, never from this mesh.
            me.UploadMeshData(true);
            materials = mats.ToArray();
            return me;
        }

        /// Visibility of one merged source. known overrides polling (a watcher went
        /// inactive); otherwise the renderer is polled: destroyed -> dead and hidden,
        /// moved (Transform.hasChanged) -> split out into a live dynamic proxy, else
        /// visible while enabled and active in the hierarchy.
        private void EvaluateSdSource(SdSource src, bool? known = null)
        {
            // Dead and split-out are final states; such sources are never evaluated again.
            if (src.Dead || src.SplitOut) return;
            bool vis;
            // With a known value, the renderer is not polled and movement is not checked until a
            // later unforced evaluation.
            if (known.HasValue) vis = known.Value;
            else
            {
                var r = src.Renderer;
                if (r == null || src.Object == null) { src.Dead = true; vis = false; } // Destroy/DestroyImmediate
                else
                {
                    // Any transform change since the build triggers a one-way split-out, even a
                    // small one.
                    if (src.Transform.hasChanged) { SplitOutSdSource(src); return; }
                    vis = r.enabled && src.Object.activeInHierarchy;
                }
            }
            // Only an actual change dirties the group, so steady polling costs no mesh rebuilds.
            if (vis == src.Visible) return;
            src.Visible = vis; src.Slot.Visible = vis;
            MarkSdGroupDirty(src.Slot.Group);
        }

        private void SplitOutSdSource(SdSource src)
        {
            // Both flags are set, so UpdateSdGroup excludes the slot no matter what its Visible
            // flag says.
            src.SplitOut = true; src.Slot.SplitOut = true;
            // The merged copy is hidden first, so the renderer does not appear both in the group
            // and in its new proxy.
            if (src.Visible) { src.Visible = false; src.Slot.Visible = false; MarkSdGroupDirty(src.Slot.Group); }
            // If the renderer or mesh is gone, the source is only hidden, and no proxy is made.
            if (src.Renderer != null && src.Mesh != null)
            {
                int n = src.SourceMats.Length;
                var mats = new Material[n];
                for (int i = 0; i < n; i++) mats[i] = ProxyOrDisabled(src.SourceMats[i]);
                CausticVariants(src.Renderer, mats);
                PathGlowVariants(src.Renderer, src.SourceMats, mats);
                // Unlike group proxies, this proxy gets the renderer's transform, so it can follow
                // the moving object.
                var proxy = CreateMeshProxy(src.Renderer.name + " [UltraRT]", src.Renderer.transform, src.Mesh, mats);
                AddDynamic(src.Renderer, proxy, SubmeshFlags(src.SourceMats, src.Mesh.subMeshCount),
                    src.SourceMats);
                // The entry just added by AddDynamic is taken as the last one in _dynamic, so
                // these two calls must stay adjacent.
                TrackSync(_dynamic[_dynamic.Count - 1], src.SourceMats, src.Mesh);
                // Only the first 12 split-outs are logged; the counter keeps counting after that.
                if (_sdSplitOuts++ < 12) _log.LogInfo($"Static-dynamic split-out (moved): '{GameControlPath(src.Transform)}' promoted to live DynamicProxy");
            }
        }

        private void MarkSdGroupDirty(SdGroup g)
        {
            // The Dirty flag keeps a group from being queued twice. It is cleared only when
            // UpdateSdGroup succeeds.
            if (g == null || g.Dirty) return;
            g.Dirty = true; _sdDirtyGroups.Add(g);
        }

        /// Per-frame upkeep: watcher active-state edges, a round-robin poll of up to 32
        /// sources (all of them when forced), then the dirty groups are rebuilt within a
        /// budget of four new partial meshes per frame (unbounded when forced).
        private void SyncStaticDynamic(bool force)
        {
            // Nothing is tracked until BuildStaticDynamicGroups has produced at least one group.
            if (_sdGroups.Count == 0) return;
            // Watchers first: a destroyed watch object re-polls its sources and is
            // dropped; an active-state edge re-evaluates its sources (inactive hides them)
            for (int i = _sdWatchers.Count - 1; i >= 0; i--)
            {
                var w = _sdWatchers[i]; var go = w.Object;
                if (go == null)
                {
                    // Sources of a destroyed watch object are polled without an override, so those
                    // whose renderers were destroyed too become dead.
                    foreach (var src in w.Sources) EvaluateSdSource(src);
                    _sdWatcherByGo.Remove(go);
                    _sdWatchers[i] = _sdWatchers[_sdWatchers.Count - 1]; _sdWatchers.RemoveAt(_sdWatchers.Count - 1);
                    continue;
                }
                bool a = go.activeInHierarchy;
                if (a == w.Active) continue;
                w.Active = a;
                // Becoming active lets the renderer be polled, so a disabled renderer stays
                // hidden. Becoming inactive forces the sources hidden without polling.
                foreach (var src in w.Sources) EvaluateSdSource(src, a ? null : (bool?)false);
            }
            int count = _sdSources.Count;
            if (count > 0)
            {
                // Round-robin polling: with 100 sources and a batch of 32, each source is checked
                // about every fourth frame. The cursor advances before use and wraps at the
                // current count.
                int batch = Math.Min(count, force ? count : 32);
                for (int k = 0; k < batch; k++)
                {
                    _sdCursor = (_sdCursor + 1) % count;
                    EvaluateSdSource(_sdSources[_sdCursor]);
                }
            }
            if (_sdDirtyGroups.Count == 0) return;
            int budget = force ? int.MaxValue : 4; // a forced sync drains all at once
            int keep = 0;
            // In-place compaction: groups that ran out of budget keep their Dirty flag and stay
            // queued for the next frame.
            for (int gi = 0; gi < _sdDirtyGroups.Count; gi++)
            {
                var g = _sdDirtyGroups[gi];
                if (UpdateSdGroup(g, ref budget)) g.Dirty = false; else _sdDirtyGroups[keep++] = g;
            }
            _sdDirtyGroups.RemoveRange(keep, _sdDirtyGroups.Count - keep);
        }

        /// Swap a group's mesh and RTAS membership to match current visibility: all
        /// visible -> full mesh; subset -> the cached partial when it matches, else a
        /// newly baked one. Returns false when a new partial would exceed the per-frame
        /// budget.
        private bool UpdateSdGroup(SdGroup g, ref int budget)
        {
            int n = g.Slots.Count;
            int visCount = 0;
            // The comparison with the shown set is meaningful only while the group is in the RTAS
            // and a shown set exists.
            bool sameAsShown = g.InRtas && g.Shown != null;
            for (int i = 0; i < n; i++)
            {
                // A slot counts as visible only if it is visible and not split out; the same test
                // fills include below.
                bool v = g.Slots[i].Visible && !g.Slots[i].SplitOut;
                if (v) visCount++;
                if (sameAsShown && g.Shown[i] != v) sameAsShown = false;
            }
            // Zero visible slots: take the group out of the RTAS entirely (never leave a
            // zero-triangle combination mesh in it)
            if (visCount == 0) { if (g.InRtas) RemoveSdGroup(g); return true; }
            if (sameAsShown) return true; // unchanged visible set

            var include = new bool[n];
            // A new array every call, because it may be stored as Shown and PartialSet, which must
            // not change afterwards.
            for (int i = 0; i < n; i++) include[i] = g.Slots[i].Visible && !g.Slots[i].SplitOut;
            Mesh mesh; Material[] mats;
            // Neither the full mesh nor a matching cached partial costs budget; only building a
            // new partial does.
            if (visCount == n) { mesh = g.Full; mats = g.FullMats; }
            else if (g.Partial != null && SameSet(g.PartialSet, include)) { mesh = g.Partial; mats = g.PartialMats; }
            else
            {
                // Returning false leaves the group, its mesh and its RTAS instance untouched until
                // a later frame.
                if (budget <= 0) return false;
                budget--;
                var m = BuildSdMesh(g.Slots, include, "SD " + g.Name + " partial", out var pm);
                if (m == null) { mesh = g.Full; mats = g.FullMats; } // cannot happen (visCount > 0)
                else
                {
                    // The replaced partial is queued on _retired with the current frame number
                    // instead of being destroyed here.
                    if (g.Partial != null) _retired.Add((g.Partial, Time.frameCount));
                    g.Partial = mesh = m; g.PartialMats = mats = pm; g.PartialSet = include;
                }
            }
            // The group is removed before the swap, so at most one instance of it is in the RTAS.
            if (g.InRtas) RemoveSdGroup(g);
            g.Filter.sharedMesh = mesh;
            g.Proxy.sharedMaterials = mats;
            var flags = AllOn(mats);
            // Culling is requested unless the group is two-sided, and the sky-wall flag selects 2
            // instead of 1 for that argument.
            Rtas.AddInstance(g.Proxy, flags, !g.TwoSided, FrontCounterClockwise, g.SkyWall ? 2u : 1u, g.LayerId);
            g.InRtas = true; g.Shown = include;
            // Records is the number of material flags, one per submesh of the mesh now shown. It
            // is added to both the merge counters and the static counters.
            g.Records = flags.Length;
            _sdRecordsActive += g.Records;
            _sdInstancesActive++;
            StaticRecordsActive += g.Records;
            StaticInstancesActive++;
            return true;
        }
    }
}
