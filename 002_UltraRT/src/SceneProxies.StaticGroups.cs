/*
 * Reads a combined static mesh back from the GPU into CPU index and vertex arrays. Those arrays
 * then give each slot its vertex range and bounds, feed the atlas cell spans, and let compact
 * per-group meshes be built with one submesh per material. Renderers are tied to slots as static
 * sources; each source's watch object and grouping keys come from its transform chain and from
 * toggle targets gathered by reflection over event fields. TryReadCombined must succeed before
 * AddAtlasCells or BuildGroupMesh, because they read the Indices, Streams, Attributes and slot
 * ranges it fills. CoalesceTinyGroups fills _foldedSlots, which GroupKey reads, so it must run
 * before CountRecords and CreateGroups for their level-0 keys to include the folding.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// Registers atlas spans for slots drawn with an atlas proxy material, using each vertex's
        /// TexCoord1 as its atlas cell rect. A missing readback (null Indices) or unavailable Maps
        /// skips everything.
        /// </summary>
        void AddAtlasCells(Combined c)
        {
            if (!Maps.Available || c.Indices == null) return;

            VertexAttributeReader cell = null;
            foreach (var at in c.Attributes)
            {
                if (at.attribute != VertexAttribute.TexCoord1) continue;
                // A TexCoord1 in any other format aborts the whole mesh, not just this attribute,
                // because the reader decodes only 16- or 32-bit floats.
                if (at.format != VertexAttributeFormat.Float16 && at.format != VertexAttributeFormat.Float32) return;
                cell = new VertexAttributeReader(
                    c.Streams[at.stream], c.Strides[at.stream], c.Mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord1), at.dimension,
                    at.format == VertexAttributeFormat.Float16);
            }
            if (cell == null) return;
            var spans = new List<MaterialMaps.AtlasSpan>();
            foreach (var slot in c.Slots)
            {
                if (slot == null || slot.Source == null || !IsAtlasProxy(slot.BaseMaterial)) continue;
                Texture atlas = slot.BaseMaterial.GetTexture("_MainTex");
                // Slots whose source renderer has no recorded original materials get no span.
                if (!OriginalMaterials.TryGet(slot.Source, out var mats, out var subs, out _)) continue;
                spans.Clear();
                // Ranges are honored only when the mapped ranges actually
                // distinguish regions.
                bool havePartition = false;
                // A partition is tried only when there are several originals, one index count per
                // original, and those counts add up to exactly this slot's index count. For
                // example, counts 30 and 60 for a 90-index slot give ranges starting at IndexStart
                // and IndexStart+30.
                if (subs != null && subs.Length == mats.Length && subs.Sum(x => (long)x) == slot.IndexCount && mats.Length > 1)
                {
                    int pos = slot.IndexStart;
                    havePartition = true;
                    for (int i = 0; i < mats.Length && havePartition; i++)
                    {
                        // Each count is cut to whole triangles (31 becomes 30), and pos advances
                        // by that cut count.
                        int cnt = subs[i] - subs[i] % 3;
                        // Originals rejected by TracedNonAtlas get no span, but pos still advances
                        // past their indices.
                        if (cnt > 0 && TracedNonAtlas(mats[i]))
                        {
                            // each submesh must be single-region or its
                            // triangle cells would mix regions
                            havePartition = DistinctRects(c, cell, pos, cnt, slot.BaseVertex) == 1;
                            spans.Add(new MaterialMaps.AtlasSpan
                            {
                                Original = mats[i],
                                Params = _classifier.Classify(mats[i], out _),
                                IndexStart = pos, IndexCount = cnt, BaseVertex = slot.BaseVertex,
                            });
                        }
                        pos += cnt;
                    }
                    // On success the slot is done. Otherwise the partial spans are dropped and the
                    // slot falls through to the whole-range path below.
                    if (havePartition) { _atlasSpansRanged++; Maps.AddAtlasSlot(atlas, cell, c.Indices, spans); continue; }
                    spans.Clear();
                }
                // Whole-range path: one original is chosen by OriginalMaterials.Dominant among
                // those passing TracedNonAtlas, and null means there is nothing to map.
                Material orig = OriginalMaterials.Dominant(mats, subs, TracedNonAtlas);
                if (orig == null) continue;
                // With at most one traced original, the range is mapped whole even if it covers
                // several rects.
                if (mats.Count(TracedNonAtlas) > 1 && DistinctRects(c, cell, slot.IndexStart, slot.IndexCount, slot.BaseVertex) != 1)
                {
                    // Two regions in one merged submesh whose slot range did
                    // not line up with any mapped renderer: skipped.
                    _atlasSpansSkipped++; continue;
                }
                spans.Add(new MaterialMaps.AtlasSpan
                {
                    Original = orig,
                    Params = _classifier.Classify(orig, out _),
                    IndexStart = slot.IndexStart, IndexCount = slot.IndexCount, BaseVertex = slot.BaseVertex,
                });
                _atlasSpansWhole++;
                Maps.AddAtlasSlot(atlas, cell, c.Indices, spans);
            }
        }

        /// <summary>
        /// Counts distinct TexCoord1 values, sampling only the first vertex of each triangle, so
        /// each triangle is taken to lie within one cell. Values compare exactly as Vector4s: a
        /// count of 9 samples t = 0, 3 and 6, and a count below 3 returns 0.
        /// </summary>
        static int DistinctRects(Combined c, VertexAttributeReader uv1, int start, int count, int baseVertex)
        {
            var seen = new HashSet<Vector4>();
            for (int t = 0; t + 2 < count; t += 3)
                seen.Add(uv1.Read4((int)c.Indices[start + t] + baseVertex));
            return seen.Count;
        }

        // Leaves the vertex attributes and per-stream bytes for grouped rebuilds.
        bool TryReadCombined(Combined c)
        {
            // Copies the index buffer and every vertex stream to managed arrays and fills each
            // slot's index range and referenced vertex range. Any exception leaves Streams and
            // Indices null and returns false.
            Mesh m = c.Mesh;
            try
            {
                uint[] indices;
                using (GraphicsBuffer ib = m.GetIndexBuffer())
                {
                    if (m.indexFormat == IndexFormat.UInt32)
                    {
                        // 32-bit meshes copy indices directly. ib.count is the number of indices
                        // in either format.
                        indices = new uint[ib.count];
                        ib.GetData(indices);
                    }
                    else
                    {
                        // A ushort mesh reads back through its 32-bit view.
                        var packed = new uint[(ib.count + 1) / 2];
                        ib.GetData(packed, 0, 0, packed.Length);
                        indices = new uint[ib.count];
                        // Each word holds two indices, low half first. With ib.count 5, three
                        // words are read, and index 3 is the high half of word 1.
                        for (int i = 0; i < ib.count; i++) indices[i] = (packed[i >> 1] >> ((i & 1) * 16)) & 0xffff;
                    }
                }
                int vertexCount = m.vertexCount;
                foreach (var slot in c.Slots)
                {
                    if (slot == null) continue;
                    var sub = m.GetSubMesh(slot.Sub);
                    slot.IndexStart = sub.indexStart;
                    // Trailing indices that do not complete a triangle are dropped, so 100 becomes
                    // 99.
                    slot.IndexCount = sub.indexCount - sub.indexCount % 3;
                    slot.BaseVertex = sub.baseVertex;
                    // lo and hi track the lowest and highest vertex the slot's triangles reach
                    // after BaseVertex is added. BuildGroupMesh and SlotBounds later copy or scan
                    // exactly this inclusive range.
                    int lo = int.MaxValue, hi = -1;
                    for (int i = 0; i < slot.IndexCount; i++)
                    {
                        int v = (int)indices[slot.IndexStart + i] + slot.BaseVertex;
                        if (v < lo) lo = v;
                        if (v > hi) hi = v;
                    }
                    // An empty slot, or one reaching outside the vertex buffer, throws and sends
                    // the whole mesh to the catch below.
                    if (slot.IndexCount == 0 || lo < 0 || hi >= vertexCount) throw new Exception($"submesh {slot.Sub} indices out of range");
                    slot.VMin = lo;
                    slot.VMax = hi;
                }
                c.Attributes = m.GetVertexAttributes();
                c.Streams = new byte[m.vertexBufferCount][];
                c.Strides = new int[m.vertexBufferCount];
                // Index bytes count as 4 per index even for 16-bit meshes, because they are kept
                // as uint.
                long total = indices.Length * 4L;
                for (int s = 0; s < m.vertexBufferCount; s++)
                {
                    int stride = m.GetVertexBufferStride(s);
                    c.Strides[s] = stride;
                    // A zero-stride stream holds no data and gets an empty array, so Streams stays
                    // indexed by stream number.
                    if (stride == 0) { c.Streams[s] = new byte[0]; continue; }
                    using GraphicsBuffer buf = m.GetVertexBuffer(s);
                    // The buffer is read in 4-byte words, rounded up. For example, 7 vertices of
                    // stride 6 are 42 bytes, read as 11 words, of which BlockCopy keeps only the
                    // first 42 bytes.
                    var words = new uint[(vertexCount * stride + 3) / 4];
                    buf.GetData(words, 0, 0, words.Length);
                    var bytes = new byte[vertexCount * stride];
                    Buffer.BlockCopy(words, 0, bytes, 0, bytes.Length);
                    c.Streams[s] = bytes;
                    total += bytes.Length;
                }
                // Indices is set only after every stream has been read, because AddAtlasCells
                // treats a null Indices as no readback.
                c.Indices = indices;
                c.CpuBytes = total;
                // SlotBounds needs Attributes, Streams and each slot's VMin/VMax, all of which are
                // set above.
                SlotBounds(c);
                return true;
            }
            catch (Exception e)
            {
                _log.LogWarning($"Readback failed for '{m.name}', using submesh flags (more shader-table records): {e.Message}");
                c.Streams = null;
                c.Indices = null;
                return false;
            }
        }

        /// <summary>
        /// Computes each slot's local bounds from the position of every vertex in its inclusive
        /// VMin..VMax range, which can include vertices its triangles do not use. A position format
        /// other than 16- or 32-bit float leaves every slot without bounds.
        /// </summary>
        static void SlotBounds(Combined c)
        {
            VertexAttributeReader pos = null;
            foreach (var at in c.Attributes)
            {
                if (at.attribute != VertexAttribute.Position) continue;
                if (at.format != VertexAttributeFormat.Float16 && at.format != VertexAttributeFormat.Float32) return;
                pos = new VertexAttributeReader(
                    c.Streams[at.stream], c.Strides[at.stream], c.Mesh.GetVertexAttributeOffset(VertexAttribute.Position), at.dimension,
                    at.format == VertexAttributeFormat.Float16);
            }
            if (pos == null) return;
            foreach (var slot in c.Slots)
            {
                // Slots with no recorded range (VMax below VMin) keep HasBounds unset.
                if (slot == null || slot.VMax < slot.VMin) continue;
                Vector3 lo = Vector3.positiveInfinity, hi = Vector3.negativeInfinity;
                for (int v = slot.VMin; v <= slot.VMax; v++)
                {
                    Vector3 p = pos.Read4(v);
                    lo = Vector3.Min(lo, p);
                    hi = Vector3.Max(hi, p);
                }
                slot.LocalBounds.SetMinMax(lo, hi);
                slot.HasBounds = true;
            }
        }

        /// <summary>
        /// Builds the static source for one renderer of the combined mesh by mapping its material i
        /// to combined slot subMeshStartIndex + i. Returns null when no slot maps.
        /// </summary>
        StaticSource CreateSource(Combined c, MeshRenderer r)
        {
            Material[] liveMats = r.sharedMaterials;
            var slots = new List<Slot>(liveMats.Length);
            // Skipped overlay transparents must not become null gaps in the slot list.
            var byMat = new Slot[liveMats.Length];
            bool trans = false;
            for (int i = 0; i < liveMats.Length; i++)
            {
                int gi = r.subMeshStartIndex + i;
                // Overlay materials and indices outside the combined slots leave byMat[i] null,
                // which keeps byMat aligned with sharedMaterials.
                if (TransparentOverlays.IsOverlay(liveMats[i])) continue;
                if (gi < 0 || gi >= c.Slots.Length || c.Slots[gi] == null) continue;
                slots.Add(c.Slots[gi]);
                // trans becomes true when any kept slot uses a base material that is not an atlas
                // proxy and lacks Part bit 4. Only then are the live materials kept in Mats.
                trans |= !IsAtlasProxy(c.Slots[gi].BaseMaterial) && (c.Slots[gi].Part & 4) == 0;
                byMat[i] = c.Slots[gi];
            }
            if (slots.Count == 0) return null;

            _chain.Clear();
            // _chain runs from the renderer itself up to the top of its hierarchy, so its last
            // entry is the topmost transform.
            for (Transform t = r.transform; t != null; t = t.parent) _chain.Add(t);
            int n = _chain.Count;
            // AtDepth counts down from the top. With a chain of renderer, p1, p2, p3, top (n = 5),
            // depth 0 is top and depth 2 is p2, and chains that are too short clamp to the
            // renderer.
            GameObject AtDepth(int depth) => _chain[Math.Max(0, n - 1 - depth)].gameObject;
            var root = AtDepth(2);

            GameObject deep = null, shallow = null;
            // Scans only objects below depth 2 (the renderer and p1 when n = 5). An object counts
            // as a toggle point if it is a gathered toggle target or is itself inactive; deep
            // keeps the one nearest the renderer and shallow the one nearest the top.
            for (int i = 0; i < n - 1 - 2; i++)
            {
                var o = _chain[i].gameObject;
                if (_toggles.Contains(o) || !o.activeSelf)
                {
                    deep ??= o;
                    shallow = o;
                }
            }
            // Without any toggle point, both watch objects fall back to the depth-2 ancestor. Keys
            // holds the grouping key per level: 0 is the watch object, 1 is depth 2, 2 is depth 1,
            // 3 is the top, and 4 is null.
            var s = new StaticSource
            {
                Renderer = r,
                Object = r.gameObject,
                Slots = slots.ToArray(),
                WatchDeep = deep ?? root,
                WatchShallow = shallow ?? root,
                Keys = new[] { null, root, AtDepth(1), AtDepth(0), null }
            };
            s.Mats = trans ? liveMats : null;
            s.SlotByMat = byMat;
            s.Keys[0] = s.Watch = WatchFor(s, _watchMode);
            // A slot shared by several renderers keeps the first source that claimed it, and that
            // is the source KeyAt reads.
            foreach (var slot in slots) slot.Owner ??= s;
            return s;
        }

        /// <summary>
        /// True when any material of the renderer maps to a combined slot with Part bit 4. Unlike
        /// CreateSource, overlay materials are not skipped here.
        /// </summary>
        static bool HasTransparentSlot(Combined c, MeshRenderer r)
        {
            Material[] mats = r.sharedMaterials;
            for (int i = 0; i < mats.Length; i++)
            {
                int gi = r.subMeshStartIndex + i;
                if (gi >= 0 && gi < c.Slots.Length && c.Slots[gi] != null && (c.Slots[gi].Part & 4) != 0) return true;
            }
            return false;
        }

        void NoteStaticTransparent(StaticSource s, bool late)
        {
            if (s.Renderer == null) return;
            // Collects the Kind of each slot with Part bit 4 and reports only if there is at least
            // one.
            var kinds = s.Slots.Where(x => (x.Part & 4) != 0).Select(x => x.Kind).ToList();
            if (kinds.Count > 0) NoteStaticTransparent(s.Renderer, kinds, late);
        }

        /// <summary>
        /// Mode 1 watches the toggle point nearest the top, mode 0 the one nearest the renderer,
        /// and any other mode the depth-2 ancestor.
        /// </summary>
        static GameObject WatchFor(StaticSource s, int mode) =>
            mode == 1 ? s.WatchShallow : mode == 0 ? s.WatchDeep : s.Keys[1];

        /// <summary>
        /// Reads the key from the slot's first owning source.
        /// </summary>
        static GameObject KeyAt(Slot slot, int level) => slot.Owner.Keys[level];

        // Groups whose whole combined mesh is smaller than the floor are
        // re-pointed one hierarchy level up; returns how many instances collapsed.
        int CoalesceTinyGroups(List<Combined> all)
        {
            // Sums triangles per (combined mesh, level-0 key), leaving out combined meshes in
            // flags mode. Two slots of 30 and 60 indices in one group total 10 + 20 = 30
            // triangles.
            var trisByGroup = new Dictionary<(Combined, GameObject), int>();
            foreach (var c in all)
                foreach (var slot in c.Slots)
                    if (slot != null && !c.FlagsMode)
                    {
                        var key = (c, KeyAt(slot, 0));
                        trisByGroup.TryGetValue(key, out int t);
                        trisByGroup[key] = t + slot.IndexCount / 3;
                    }
            var tiny = new HashSet<(Combined, GameObject)>();
            foreach (var c in all)
                foreach (var slot in c.Slots)
                    if (slot != null && !c.FlagsMode)
                    {
                        var key = (c, KeyAt(slot, 0));
                        // A group is tiny below MinGroupTris triangles, unless its key already
                        // equals the depth-2 key, where folding would change nothing. Every slot
                        // of a tiny group is added to _foldedSlots, which is not cleared here.
                        if (trisByGroup[key] < MinGroupTris && key.Item2 != slot.Owner.Keys[1])
                        {
                            tiny.Add(key);
                            _foldedSlots.Add(slot);
                        }
                    }
            return tiny.Count;
        }

        // In the shallowest pass a folded slot shares the key one level up.
        GameObject GroupKey(Combined c, Slot slot, int level)
        {
            // Flags-mode meshes and levels 4 and above return null, which CreateGroups turns into
            // one group named "all" per combined mesh.
            if (c.FlagsMode || level >= 4) return null;
            if (level == 0 && _foldedSlots.Contains(slot)) return KeyAt(slot, 1);
            return KeyAt(slot, level);
        }

        // Size planning without building: total records at a hierarchy level.
        int CountRecords(List<Combined> all, int level, bool useBase = false)
        {
            // A record is one distinct (combined, key, part, material) tuple, matching the one
            // submesh per distinct material that BuildGroupMesh makes for each group part.
            // Flags-mode meshes count one record per slot, as CreateGroups does, and useBase
            // counts by BaseMaterial instead.
            var keys = new HashSet<(Combined, GameObject, int, Material)>();
            int flags = 0;
            foreach (var c in all)
                foreach (var slot in c.Slots)
                    if (slot != null)
                    {
                        if (c.FlagsMode) flags++;
                        else keys.Add((c, GroupKey(c, slot, level), slot.Part, useBase ? slot.BaseMaterial : slot.Material));
                    }
            return keys.Count + flags;
        }

        void CreateGroups(List<Combined> all, int level)
        {
            // First pass: each slot goes into a group per (combined, key) and, inside that group,
            // into a list per part index, with the slot's Group set along the way.
            var built = new Dictionary<(Combined, GameObject), Group>();
            foreach (var c in all)
            {
                foreach (var slot in c.Slots)
                {
                    if (slot == null) continue;
                    var key = (c, GroupKey(c, slot, level));
                    if (!built.TryGetValue(key, out var g))
                    {
                        built[key] = g = new Group { Combined = c, Name = key.Item2 != null ? key.Item2.name : "all" };
                        _groups.Add(g);
                    }
                    (g.Slots[slot.Part] ??= new List<Slot>()).Add(slot);
                    slot.Group = g;
                }
            }
            int groupIndex = 0;
            // Second pass: builds one proxy per non-empty part of every group in _groups.
            // groupIndex numbers the groups in list order for the mesh and proxy names.
            foreach (var g in _groups)
            {
                var c = g.Combined;
                for (int p = 0; p < 8; p++)
                {
                    var slots = g.Slots[p];
                    if (slots == null) continue;
                    // Part bit 4 marks the transparent parts.
                    var gp = new GroupPart { Transparent = (p & 4) != 0 };
                    if (c.FlagsMode)
                    {
                        // Flags mode reuses the whole combined mesh and its submesh materials,
                        // counting one record per slot.
                        gp.Full = c.Mesh;
                        gp.FullMaterials = c.SubMaterials;
                        gp.FullRecords = slots.Count;
                    }
                    else
                    {
                        // Otherwise a compact mesh is built from just these slots, with one record
                        // per distinct material.
                        gp.Full = BuildGroupMesh(c, slots, null, $"{c.Name} #{groupIndex} {g.Name}", out gp.FullMaterials);
                        gp.FullRecords = gp.FullMaterials.Length;
                    }
                    gp.Proxy = CreateMeshProxy($"{c.Name} #{groupIndex} {g.Name}{PartName(p)} [UltraRT]", c.Root, gp.Full, gp.FullMaterials);
                    gp.Filter = gp.Proxy.GetComponent<MeshFilter>();
                    g.Parts[p] = gp;
                    _staticRecordsTotal += gp.FullRecords;
                    _staticPartsTotal++;
                }
                groupIndex++;
            }
        }

        /// <summary>
        /// Builds a mesh holding only the vertices the given slots use, with one submesh per
        /// distinct Material in first-seen order. When include is given, it runs parallel to slots
        /// and drops the entries marked false.
        /// </summary>
        Mesh BuildGroupMesh(Combined c, List<Slot> slots, bool[] include, string name, out Material[] materials)
        {
            var mats = new List<Material>(4);
            var members = new List<List<Slot>>(4);
            var ranges = new List<Vector2Int>(slots.Count);
            int indexCount = 0;
            for (int i = 0; i < slots.Count; i++)
            {
                if (include != null && !include[i]) continue;
                var slot = slots[i];
                int m = mats.IndexOf(slot.Material);
                if (m < 0) { m = mats.Count; mats.Add(slot.Material); members.Add(new List<Slot>()); }
                members[m].Add(slot);
                indexCount += slot.IndexCount;
                ranges.Add(new Vector2Int(slot.VMin, slot.VMax));
            }
            // Ranges are sorted by start, then overlapping or adjacent ones merge into runs packed
            // back to back. For example, [0,9], [5,14] and [20,29] become run [0,14] at offset 0
            // and run [20,29] at offset 15, with vc = 25.
            ranges.Sort((a, b) => a.x.CompareTo(b.x));
            var los = new List<int>(); var his = new List<int>(); var offs = new List<int>();
            int vc = 0;
            foreach (var r in ranges)
            {
                int last = his.Count - 1;
                if (last >= 0 && r.x <= his[last] + 1)
                {
                    // A range that lies inside the current run adds nothing; one that reaches past
                    // it extends both the run and vc by the overhang.
                    if (r.y > his[last]) { vc += r.y - his[last]; his[last] = r.y; }
                }
                else
                {
                    los.Add(r.x); his.Add(r.y); offs.Add(vc); vc += r.y - r.x + 1;
                }
            }
            var indices = new int[indexCount];
            var descs = new SubMeshDescriptor[mats.Count];
            int w = 0;
            for (int m = 0; m < mats.Count; m++)
            {
                int first = w;
                foreach (var slot in members[m])
                {
                    // Finds the run holding the slot: an exact start match, or else the run with
                    // the largest start below VMin. Each slot's range lies within one run, because
                    // merging only ever widens runs.
                    int i = los.BinarySearch(slot.VMin);
                    if (i < 0) i = ~i - 1;
                    // shift maps an original index into the packed buffer. For example, slot
                    // vertex 22 in run [20,29] at offset 15 becomes 22 - 20 + 15 = 17.
                    int shift = slot.BaseVertex + offs[i] - los[i];
                    for (int t = 0; t < slot.IndexCount; t++) indices[w++] = (int)c.Indices[slot.IndexStart + t] + shift;
                }
                // Every submesh spans all vc vertices and takes the combined mesh's bounds rather
                // than bounds of its own.
                descs[m] = new SubMeshDescriptor(first, w - first, MeshTopology.Triangles)
                {
                    firstVertex = 0,
                    vertexCount = vc,
                    bounds = c.Bounds,
                };
            }
            // Indices are always 32-bit, whatever the source format was.
            var mesh = new Mesh { name = $"{name} [UltraRT merged]", indexFormat = IndexFormat.UInt32 };
            try
            {
                // The original attribute layout is reused, so each stream's stride matches the
                // bytes copied into it.
                mesh.SetVertexBufferParams(vc, c.Attributes);
                for (int s = 0; s < c.Streams.Length; s++)
                {
                    int stride = c.Strides[s];
                    if (stride == 0) continue;
                    var stream = new byte[vc * stride];
                    for (int i = 0; i < los.Count; i++)
                        Buffer.BlockCopy(c.Streams[s], los[i] * stride, stream, offs[i] * stride, (his[i] - los[i] + 1) * stride);
                    // Validation and bounds recalculation are skipped; bounds are set explicitly
                    // below.
                    mesh.SetVertexBufferData(stream, 0, 0, stream.Length, s, MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                }
                mesh.SetIndexBufferParams(indices.Length, IndexFormat.UInt32);
                mesh.SetIndexBufferData(indices, 0, 0, indices.Length, MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                mesh.subMeshCount = descs.Length;
                for (int m = 0; m < descs.Length; m++) mesh.SetSubMesh(m, descs[m], MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices | MeshUpdateFlags.DontRecalculateBounds);
                mesh.bounds = c.Bounds;
                // Free the managed snapshot once uploaded.
                mesh.UploadMeshData(true);
            }
            catch
            {
                // A failed build destroys the half-made mesh before rethrowing, so the caller
                // never receives it.
                UnityEngine.Object.Destroy(mesh);
                throw;
            }
            materials = mats.ToArray();
            return mesh;
        }

        /// <summary>
        /// Returns, and caches per type, the fields that may point at toggled objects: any event
        /// field, plus GameObject fields whose names are in ToggleFieldNames. Only types from the
        /// assembly defining UltrakillEvent are scanned; every other type caches an empty array.
        /// </summary>
        static FieldInfo[] ToggleFields(Type type)
        {
            if (ToggleFieldCache.TryGetValue(type, out var cached)) return cached;
            var fields = new List<FieldInfo>();
            if (type.Assembly == typeof(UltrakillEvent).Assembly)
            {
                // Walks the base types up to MonoBehaviour, and DeclaredOnly keeps a field from
                // being found again through a subclass.
                for (var t = type; t != null && t != typeof(MonoBehaviour); t = t.BaseType)
                {
                    foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly))
                    {
                        var ft = f.FieldType;
                        if (ft == typeof(UltrakillEvent) || ft == typeof(UltrakillEvent[]) || ft == typeof(List<UltrakillEvent>) ||
                            ((ft == typeof(GameObject) || ft == typeof(GameObject[]) || ft == typeof(List<GameObject>)) && ToggleFieldNames.Contains(f.Name))) fields.Add(f);
                    }
                }
            }
            return ToggleFieldCache[type] = fields.ToArray();
        }

        void CollectToggleTargets(MonoBehaviour[] behaviours)
        {
            foreach (var mb in behaviours)
            {
                if (mb == null) continue;
                foreach (FieldInfo f in ToggleFields(mb.GetType()))
                {
                    // A field whose read throws is skipped.
                    object v; try { v = f.GetValue(mb); } catch { continue; }
                    AddToggleValue(v);
                }
            }
        }

        /// <summary>
        /// Flattens a field value into _toggles, following events into their activate and
        /// deactivate lists. Null values match no case and add nothing.
        /// </summary>
        void AddToggleValue(object value)
        {
            switch (value)
            {
                // The != null checks also drop destroyed Unity objects.
                case GameObject g: if (g != null) _toggles.Add(g); break;
                case GameObject[] a: foreach (var g in a) if (g != null) _toggles.Add(g); break;
                case List<GameObject> l: foreach (var g in l) if (g != null) _toggles.Add(g); break;
                case UltrakillEvent ue: AddToggleValue(ue.toActivateObjects); AddToggleValue(ue.toDisActivateObjects); break;
                case UltrakillEvent[] arr: foreach (var ue in arr) AddToggleValue(ue); break;
                case List<UltrakillEvent> list: foreach (var ue in list) AddToggleValue(ue); break;
            }
        }

        void RegisterSource(SceneProxies.StaticSource s)
        {
            _staticSources.Add(s);
            // Sources watching the same object share one Watcher, whose Active state starts from
            // the object's current activeInHierarchy.
            if (!_watcherByObject.TryGetValue(s.Watch, out var w))
            {
                w = new Watcher { Object = s.Watch, Active = s.Watch.activeInHierarchy };
                _watcherByObject[s.Watch] = w;
                _watchers.Add(w);
            }
            w.Sources.Add(s);
            EvaluateStatic(s, null);
        }

        /// <summary>
        /// Handles a renderer seen after setup whose mesh is a known combined mesh: lifted
        /// transparents are collected first, then a source is made from the remaining slots.
        /// Returns false when static activation is off, the mesh is unknown, or neither step yields
        /// anything; otherwise _sumLate goes up by one.
        /// </summary>
        bool AddLateStaticSource(MeshRenderer r, Mesh mesh)
        {
            if (!StaticActivation || !_combined.TryGetValue(mesh, out var c)) return false;
            var lifted = AddLiftedTransparents(r, c);
            var s = CreateSource(c, r);
            if (s == null && lifted.Count == 0) return false;
            if (s != null)
            {
                RegisterSource(s);
                NoteStaticTransparent(s, late: true);
            }
            if (lifted.Count > 0) NoteStaticTransparent(r, lifted, late: true);
            _sumLate++;
            return true;
        }

        void TrackCheckpoint(CheckPoint cp)
        {
            // Each checkpoint is tracked once. Last holds a copy of newRooms as it is at tracking
            // time, or an empty array when newRooms is null.
            if (cp == null || _checkpoints.Any(w => w.Checkpoint == cp)) return;
            _checkpoints.Add(new CheckpointWatch { Checkpoint = cp, Last = cp.newRooms?.ToArray() ?? new GameObject[0] });
        }

        /// <summary>
        /// Prepares a newly cloned room: the root and every reflected toggle target join _toggles,
        /// and its checkpoints are tracked, before AddHierarchy runs, so the sources it creates see
        /// those toggle points.
        /// </summary>
        void RegisterRoot(GameObject root)
        {
            long begin = Perf.Now;
            int pendingBefore = _sumLate, deferredBefore = DeferredCount;
            _toggles.Add(root);
            var behaviours = root.GetComponentsInChildren<MonoBehaviour>(true);
            CollectToggleTargets(behaviours);
            foreach (var cp in root.GetComponentsInChildren<CheckPoint>(true)) TrackCheckpoint(cp);
            long checkTaken = Perf.Now;
            AddHierarchy(root);
            // The log reports how much _sumLate and DeferredCount changed across the call, plus
            // the time of both phases converted from Perf ticks.
            _log.LogInfo($"Room clone '{root.name}': {behaviours.Length} behaviours scanned for toggle points in {(checkTaken - begin) * Perf.TickMs:F1} ms, " +
                $"+{_sumLate - pendingBefore} late static sources and {DeferredCount - deferredBefore} renderers queued in {(Perf.Now - checkTaken) * Perf.TickMs:F1} ms");
        }
    }
}
