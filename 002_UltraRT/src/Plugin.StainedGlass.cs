using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

// Stained-glass window projection (sg.* settings). Renderers whose materials match the sg.materials globs are
// split into flat panes. Each distinct pane gets a slice of the window array. Which side of a pane is lit is
// decided by probing the surrounding geometry with rays.
namespace UltraRT {
    public partial class Plugin {
        // Rebuild the window set: clears the current one, finds every renderer with a window material,
        // groups its triangles into panes, assigns the array slices and bakes them.
        void SgBuild() {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            SgClear();
            _sgColourful.Clear();
            var s = _sgSettings;
            var rx = SgGlobs(s.materials);
            // SgClear has already run, so with no globs the window set stays empty.
            if (rx == null) {
                return;
            }
            var datas = new Dictionary<Mesh, SgMeshData>();
            int found = 0, badMesh = 0;
            var log = new StringBuilder();
            foreach (MeshRenderer r in FindObjectsOfType<MeshRenderer>(true)) {
                // FindObjectsOfType(true) includes inactive objects. Those without a valid scene
                // are skipped.
                if (r == null || !r.gameObject.scene.IsValid()) {
                    continue;
                }
                MeshFilter mf = r.GetComponent<MeshFilter>();
                Mesh mesh = mf != null ? mf.sharedMesh : null;
                if (mesh == null) {
                    continue;
                }
                Material[] mats = r.sharedMaterials;
                // The atlas is recognised only by slot 0's shader name containing "Stationary".
                bool atlas = mats.Length > 0 && mats[0] != null && mats[0].shader != null && mats[0].shader.name.Contains("Stationary");
                Material[] use = mats;
                int[] counts = null;
                if (atlas) {
                    // The level builder gathered this renderer's per slot materials into the atlas and indexed the mesh for
                    // it, so the panes must use its materials and triangle counts, not what is on the renderer now.
                    if (!OriginalMaterials.TryGet(r, out Material[] originals, out counts, out string why)) {
                        continue;
                    }
                    if (originals == null) {
                        continue;
                    }
                    use = originals;
                }
                if (r.name.EndsWith("[UltraRT]")) {
                    continue; // our own copy of a renderer
                }
                // Tested on the current materials, not the originals.
                if (mats.Any(m => m != null && m.shader != null && m.shader.name.StartsWith("UltraRT/"))) {
                    continue; // already converted
                }
                bool any = false;
                for (int s2 = 0; s2 < use.Length; s2++) {
                    if (SgWindowMaterial(use[s2], rx)) {
                        any = true;
                        break;
                    }
                }
                if (!any) {
                    continue;
                }
                found++;
                // One failing renderer is counted and logged without ending the scan.
                try {
                    SgFromRenderer(r, mesh, use, counts, atlas, rx, datas, log);
                } catch (Exception e) {
                    badMesh++;
                    Logger.LogWarning($"Stained-glass projection: '{Bench.GameControl.PathOf(r.transform)}' failed: {e.Message}");
                }
            }
            // Sorted by area, largest first, so when there are more distinct panes than
            // SgMaxSlices, the smallest new panes are the ones that lose a slice.
            _sgWindows.Sort((a, b) => (b.HalfW * b.HalfH).CompareTo(a.HalfW * a.HalfH)); // biggest panes claim the array slices
            var slices = new Dictionary<string, int>();
            var kept = new List<SgWindow>();
            foreach (SgWindow w in _sgWindows) {
                // Windows with equal Key share one slice. Only the first of them, the largest, is
                // marked Baker. A later window with a new key past the cap is left out of kept
                // entirely.
                if (!slices.TryGetValue(w.Key, out int slice)) {
                    if (slices.Count < SgMaxSlices) {
                        slice = slices.Count;
                        slices[w.Key] = slice;
                        w.Baker = true;
                    } else {
                        if (w.BakeMesh != null) {
                            UnityEngine.Object.Destroy(w.BakeMesh); // over the cap: never baked
                        }
                        continue;
                    }
                } else if (w.BakeMesh != null) {
                    UnityEngine.Object.Destroy(w.BakeMesh); // only the first window of a slice bakes it
                    w.BakeMesh = null;
                }
                w.Slice = slice;
                kept.Add(w);
            }
            // Only windows over the cap are missing from kept, so this counts exactly those.
            int dropped = _sgWindows.Count - kept.Count;
            _sgWindows.Clear();
            _sgWindows.AddRange(kept);
            if (slices.Count > 0) {
                Logger.LogInfo($"Stained-glass projection: baking {slices.Count} slices{(s.bake ? "" : " (sg.bake=0: left empty)")}");
                SgBake(slices.Count);
                Logger.LogInfo("Stained-glass projection: baked");
            }
            Logger.LogInfo($"Stained-glass projection ({s}): {_sgWindows.Count} windows "
                + $"({slices.Count} distinct, {dropped} over the cap) from {found} renderers ({badMesh} failed) in {sw.Elapsed.TotalMilliseconds:F0} ms"
                + (_sgArray != null ? $", array {_sgArray.width}x{_sgArray.height}x{_sgArray.volumeDepth}" : ""));
            if (s.log && log.Length > 0) {
                Logger.LogInfo("Stained-glass windows:\n" + log);
            }
        }

        // A window material: drawn before the transparent queue, with a cleaned name matching the globs.
        static bool SgWindowMaterial(Material m, Regex rx)
            => m != null && m.renderQueue < 2450 && rx.IsMatch(MaterialClassifier.CleanName(m));

        // Material globs as one regex, case-insensitively and anchored either end (sg.materials).
        static Regex SgGlobs(string globs) {
            // Globs are split on commas or semicolons and trimmed. Empty entries are ignored.
            string[] ps = ((globs ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
                .Select(g => g.Trim()).Where(g => g.Length > 0).ToArray();
            if (ps.Length == 0) {
                return null;
            }
            // Only * is a wildcard. "Glass*, win" becomes ^(Glass.*|win)$.
            return new Regex("^("
                + string.Join("|", ps.Select(g => Regex.Escape(g).Replace("\\*", ".*")))
                + ")$", RegexOptions.IgnoreCase);
        }

        // CPU copy of the vertex streams, the index buffer and the attribute descriptors, so window geometry can be
        // measured and new meshes rebuilt from the same streams without a readable Mesh.
        static SgMeshData SgRead(Mesh mesh) {
            if (!mesh.HasVertexAttribute(VertexAttribute.Position)) {
                return null;
            }
            var d = new SgMeshData {
                VertexCount = mesh.vertexCount, Attrs = mesh.GetVertexAttributes(),
                PS = mesh.GetVertexAttributeStream(VertexAttribute.Position), PO = mesh.GetVertexAttributeOffset(VertexAttribute.Position),
                PF = mesh.GetVertexAttributeFormat(VertexAttribute.Position),
            };
            if (d.PF != VertexAttributeFormat.Float32 && d.PF != VertexAttributeFormat.Float16) {
                return null; // only float positions are handled
            }
            if (mesh.HasVertexAttribute(VertexAttribute.TexCoord0)) {
                d.US = mesh.GetVertexAttributeStream(VertexAttribute.TexCoord0);
                d.UO = mesh.GetVertexAttributeOffset(VertexAttribute.TexCoord0);
                d.UF = mesh.GetVertexAttributeFormat(VertexAttribute.TexCoord0);
            }
            int streamCount = mesh.vertexBufferCount;
            d.Streams = new byte[streamCount][];
            d.Strides = new int[streamCount];
            for (int i = 0; i < streamCount; i++) {
                int stride = mesh.GetVertexBufferStride(i);
                d.Strides[i] = stride;
                // Streams with no stride stay null and are skipped when copying.
                if (stride <= 0) {
                    continue;
                }
                using (GraphicsBuffer vb = mesh.GetVertexBuffer(i)) {
                    // Read as whole uints. 3 vertices of stride 14 are 42 bytes, read as 11 uints
                    // (44 bytes), of which only 42 are copied.
                    var tmp = new uint[(d.VertexCount * stride + 3) / 4];
                    vb.GetData(tmp, 0, 0, tmp.Length);
                    var bytes = new byte[d.VertexCount * stride];
                    Buffer.BlockCopy(tmp, 0, bytes, 0, bytes.Length);
                    d.Streams[i] = bytes;
                }
            }
            // 16-bit indices come packed two to a uint.
            using (GraphicsBuffer ib = mesh.GetIndexBuffer()) {
                if (mesh.indexFormat == IndexFormat.UInt32) {
                    d.Idx = new uint[ib.count];
                    ib.GetData(d.Idx);
                } else {
                    // Index i sits in word i >> 1, low half for even i. A count of 5 reads 3
                    // words, and index 3 is tmp[1] >> 16.
                    var tmp = new uint[(ib.count + 1) / 2];
                    ib.GetData(tmp, 0, 0, tmp.Length);
                    d.Idx = new uint[ib.count];
                    for (int i = 0; i < ib.count; i++) {
                        d.Idx[i] = (tmp[i >> 1] >> ((i & 1) * 16)) & 0xFFFF;
                    }
                }
            }
            return d;
        }

        // Collects the triangles of each window slot of one renderer and hands them to SgCluster. Atlas renderers
        // keep every slot in one submesh, so each slot's index range comes from the counts the level builder
        // recorded, or the whole submesh goes to the only or dominant material.
        void SgFromRenderer(MeshRenderer r, Mesh mesh, Material[] mats, int[] counts, bool atlas, Regex rx,
                            Dictionary<Mesh, SgMeshData> cache, StringBuilder log) {
            // The cache keeps null results too, so an unreadable mesh is read only once per build.
            if (!cache.TryGetValue(mesh, out SgMeshData md)) {
                md = SgRead(mesh);
                cache[mesh] = md;
            }
            if (md == null) {
                return;
            }
            string path = Bench.GameControl.PathOf(r.transform);
            // Static-batched renderers own a run of submeshes in the combined mesh, starting at
            // subMeshStartIndex.
            int firstSub = r.isPartOfStaticBatch ? r.subMeshStartIndex : 0;
            Matrix4x4 toWorld;
            if (r.isPartOfStaticBatch) {
                Transform root = SgStaticBatchRoot?.GetValue(r) as Transform;
                toWorld = root != null ? root.localToWorldMatrix : Matrix4x4.identity; // identity means combined at build time, already in world space
            } else {
                toWorld = r.localToWorldMatrix;
            }
            for (int slot = 0; slot < mats.Length; slot++) {
                Material m = mats[slot];
                if (!SgWindowMaterial(m, rx)) {
                    continue;
                }
                int sub;
                int first = 0;      // first index this slot owns, when one submesh serves every slot
                int last = -1;       // one past the last index this slot owns
                string how;
                if (atlas) {
                    sub = firstSub; // every slot lives in the same submesh
                    if (sub >= mesh.subMeshCount) {
                        continue;
                    }
                    int total = (int)mesh.GetIndexCount(sub);
                    // Recorded counts are used only when they match the slots one to one and add
                    // up to the submesh. With counts {6,3}, slot 1 owns indices 6 to 9.
                    if (counts != null && counts.Length == mats.Length && counts.Sum() == total) {
                        for (int s = 0; s < slot; s++) {
                            first += counts[s];
                        }
                        last = first + counts[slot];
                        how = $"atlas slot {slot}/{mats.Length}";
                    } else if (mats.Length == 1) {
                        last = total;
                        how = "atlas";
                    } else {
                        // Index counts unknown: the dominant original material owns the whole submesh.
                        Material dominant = OriginalMaterials.Dominant(mats, counts, x => x != null);
                        // Non-dominant window slots contribute nothing here.
                        if (dominant != m) {
                            continue;
                        }
                        last = total;
                        how = $"atlas (dominant of {mats.Length}, index counts unknown)";
                    }
                } else {
                    sub = firstSub + slot; // runtime combining keeps slot order
                    if (slot >= mesh.subMeshCount || sub >= mesh.subMeshCount) {
                        continue;
                    }
                    last = (int)mesh.GetIndexCount(sub);
                    how = r.isPartOfStaticBatch ? "static batch" : "mesh";
                }
                if (mesh.GetTopology(sub) != MeshTopology.Triangles) {
                    continue;
                }
                SubMeshDescriptor sd = mesh.GetSubMesh(sub);
                var idx = new List<int>(); // vertex indices already offset by the submesh's base vertex
                // Only whole triangles are taken. The loop stops at the end of the CPU index copy.
                for (int i = first; i + 2 < last; i += 3) {
                    int k = sd.indexStart + i;
                    if (k + 2 >= md.Idx.Length) {
                        break;
                    }
                    for (int j = 0; j < 3; j++) {
                        idx.Add((int)md.Idx[k + j] + sd.baseVertex);
                    }
                }
                // Texture, UV transform and tint come from the renderer's atlas material for atlases, else from the slot.
                Material slotMat = atlas ? r.sharedMaterials[0] : m;
                Texture tex = slotMat.HasProperty("_MainTex") ? slotMat.GetTexture("_MainTex") : null;
                if (tex != null && tex.dimension != TextureDimension.Tex2D) {
                    tex = null; // only plain 2D textures are used
                }
                // Atlas panes use the identity scale/offset.
                Vector4 st = !atlas && slotMat.HasProperty("_MainTex")
                    ? new Vector4(slotMat.GetTextureScale("_MainTex").x, slotMat.GetTextureScale("_MainTex").y,
                                  slotMat.GetTextureOffset("_MainTex").x, slotMat.GetTextureOffset("_MainTex").y)
                    : new Vector4(1, 1, 0, 0);
                Color col = slotMat.HasProperty("_Color") ? slotMat.GetColor("_Color") : Color.white;
                // Atlas slots and untextured slots skip the colour test.
                if (!atlas && tex != null && !SgColourful(tex, col)) {
                    log.AppendLine($"  '{path}' {MaterialClassifier.CleanName(m)}: texture '{tex.name}' has no stained-glass colour, skipped");
                    continue;
                }
                SgCluster(r, path, MaterialClassifier.CleanName(m), how, md, idx, toWorld, mesh, sub, tex, st, col, atlas, log);
            }
        }

        // Groups triangles into panes and registers each pane. Triangles join when they lie in the same plane
        // and their bounding boxes overlap or come within 0.3 m of each other.
        void SgCluster(MeshRenderer r, string path, string matName, string how, SgMeshData md, List<int> idx,
                       Matrix4x4 toWorld, Mesh mesh, int sub, Texture tex, Vector4 st, Color col, bool atlas, StringBuilder log) {
            int tris = idx.Count / 3;
            if (tris == 0) {
                return;
            }
            // The pairing loop below is quadratic, so 6000 triangles already mean about 18 million
            // pairs.
            const int maxTris = 6000;
            if (tris > maxTris) {
                log.AppendLine($"  '{path}' {matName}: {tris} triangles, too many: skipped");
                return;
            }
            // A negative determinant reverses the winding, so normals are flipped to keep them on
            // the same side.
            bool flip = toWorld.determinant < 0; // mirrored transforms flip the winding
            var p = new Vector3[tris * 3]; // world space triangle corners, three per triangle
            var nrm = new Vector3[tris];
            var area = new float[tris];
            var lo = new Vector3[tris];
            var hi = new Vector3[tris];
            for (int i = 0; i < tris; i++) {
                for (int j = 0; j < 3; j++) {
                    int v = idx[i * 3 + j];
                    // Out-of-range vertex indices are placed at the world origin.
                    p[i * 3 + j] = (uint)v < (uint)md.VertexCount ? toWorld.MultiplyPoint3x4(md.Position(v)) : Vector3.zero;
                }
                Vector3 n = Vector3.Cross(p[i * 3 + 1] - p[i * 3], p[i * 3 + 2] - p[i * 3]);
                if (flip) {
                    n = -n;
                }
                float m = n.magnitude;
                area[i] = 0.5f * m;
                // Degenerate triangles get a zero normal, and the area test keeps them out of the
                // grouping.
                nrm[i] = m > 1e-9f ? n / m : Vector3.zero;
                lo[i] = Vector3.Min(p[i * 3], Vector3.Min(p[i * 3 + 1], p[i * 3 + 2]));
                hi[i] = Vector3.Max(p[i * 3], Vector3.Max(p[i * 3 + 1], p[i * 3 + 2]));
            }
            int[] parent = Enumerable.Range(0, tris).ToArray();
            // Union-find with path halving. Roots are triangle indices, and each root's set
            // becomes one pane.
            int Find(int z) { while (parent[z] != z) { parent[z] = parent[parent[z]]; z = parent[z]; } return z; }
            for (int i = 0; i < tris; i++) {
                // Degenerate triangles join nothing, and the grouping pass skips them too, so they
                // belong to no pane.
                if (area[i] < 1e-6f) {
                    continue;
                }
                for (int j = i + 1; j < tris; j++) {
                    // |dot| ≥ 0.97 allows about 14° between normals and also lets back-to-back
                    // faces join. The plane test measures only j's first corner against i's plane,
                    // within 5 cm.
                    if (area[j] < 1e-6f || Mathf.Abs(Vector3.Dot(nrm[i], nrm[j])) < 0.97f
                        || Mathf.Abs(Vector3.Dot(p[j * 3] - p[i * 3], nrm[i])) > 0.05f) {
                        continue; // degenerate, or not in the same plane
                    }
                    // Per-axis gap between the two bounding boxes. Boxes spanning x 0–1 and 1.2–2
                    // give a gap of 0.2, which is within 0.3, so they join.
                    Vector3 gap = Vector3.Max(lo[i] - hi[j], lo[j] - hi[i]); // negative means overlapping
                    if (gap.x <= 0.3f && gap.y <= 0.3f && gap.z <= 0.3f) {
                        int ri = Find(i), rj = Find(j);
                        if (ri != rj) {
                            parent[ri] = rj;
                        }
                    }
                }
            }
            var tiles = new Dictionary<int, List<int>>();
            for (int i = 0; i < tris; i++) {
                if (area[i] < 1e-6f) {
                    continue;
                }
                int root = Find(i);
                if (!tiles.TryGetValue(root, out List<int> g)) {
                    tiles[root] = g = new List<int>();
                }
                g.Add(i);
            }
            foreach (var g in tiles.Values) {
                SgWindowFrom(r, path, matName, how, md, idx, p, nrm, area, g, toWorld, mesh, sub, tex, st, col, atlas, log);
            }
        }

        // Measures one pane's plane, centre, size and facing, then registers it when its size is in range.
        void SgWindowFrom(MeshRenderer r, string path, string matName, string how, SgMeshData md, List<int> idx,
                          Vector3[] p, Vector3[] nrm, float[] area, List<int> g,
                          Matrix4x4 toWorld, Mesh mesh, int sub, Texture tex, Vector4 st, Color col, bool atlas, StringBuilder log) {
            // Orientation from the largest triangle.
            int best = g[0];
            foreach (int i in g) {
                if (area[i] > area[best]) {
                    best = i;
                }
            }
            Vector3 n0 = nrm[best];
            float sum = 0, signed = 0;
            Vector3 centre = Vector3.zero;
            foreach (int i in g) {
                sum += area[i];
                // facing ranges from -1 to 1. It is +1 when all area faces along n0, and near 0
                // for a double-sided pane with equal area each way.
                signed += area[i] * Mathf.Sign(Vector3.Dot(nrm[i], n0));
                centre += (p[i * 3] + p[i * 3 + 1] + p[i * 3 + 2]) * (area[i] / 3f);
            }
            centre /= Mathf.Max(sum, 1e-6f);
            float facing = signed / Mathf.Max(sum, 1e-6f);
            // Checked after the sums because it needs the total area: under 0.3 m² of triangles is
            // not a window.
            if (sum < 0.3f) {
                return; // too small to be a window
            }
            // Local 2D frame from the normal, then the extent is measured through the pane's triangle corners.
            Vector3 v = Mathf.Abs(n0.y) < 0.9f ? Vector3.Cross(Vector3.up, n0).normalized : Vector3.Cross(n0, Vector3.forward).normalized;
            Vector3 w = Vector3.Cross(n0, v).normalized;
            float minA = float.MaxValue, maxA = float.MinValue, minB = float.MaxValue, maxB = float.MinValue;
            foreach (int i in g) {
                for (int k = 0; k < 3; k++) {
                    Vector3 d = p[i * 3 + k] - centre;
                    float a = Vector3.Dot(d, v), b = Vector3.Dot(d, w);
                    minA = Mathf.Min(minA, a); maxA = Mathf.Max(maxA, a);
                    minB = Mathf.Min(minB, b); maxB = Mathf.Max(maxB, b);
                }
            }
            float halfW = 0.5f * (maxA - minA), halfH = 0.5f * (maxB - minB);
            // Recentres on the middle of the measured extent, since the area-weighted centroid
            // need not be the centre of the box.
            Vector3 c = centre + v * (0.5f * (minA + maxA)) + w * (0.5f * (minB + maxB));
            Vector2 uMin = new Vector2(float.MaxValue, float.MaxValue), uMax = new Vector2(float.MinValue, float.MinValue);
            foreach (int i in g) {
                for (int k = 0; k < 3; k++) {
                    int vi = idx[i * 3 + k];
                    if ((uint)vi < (uint)md.VertexCount) {
                        Vector2 uv = md.Uv(vi);
                        uMin = Vector2.Min(uMin, uv); uMax = Vector2.Max(uMax, uv);
                    }
                }
            }
            string line = $"  '{path}' {matName} ({how}): {g.Count} tris, {2 * halfW:F1} x {2 * halfH:F1} m at {c:F1}, normal {n0:F2}, "
                + $"facing {facing:F2}, uv0 {uMin:F2}-{uMax:F2} st {st:F2}";
            // Panes narrower or shorter than 1.2 m, or wider or taller than 60 m, are logged and
            // dropped.
            if (halfW < 0.6f || halfH < 0.6f || halfW > 30 || halfH > 30) {
                log.AppendLine(line + ": size out of range, skipped");
                return;
            }
            var sw = new SgWindow {
                Renderer = r, Path = path, Material = matName, How = how, Atlas = atlas, Tex = tex, TexSt = st, Color = col,
                ToWorld = toWorld, Centre = c, U = v, V = w, N0 = n0, Normal = n0, Dir = -n0,
                Facing = facing, HalfW = halfW, HalfH = halfH, Tris = g.Count,
                SourceMesh = mesh, SourceSub = sub, Tag = line,
            };
            // Only this pane's triangles, referencing only the vertices they use.
            try {
                sw.BakeMesh = SgCompactMesh(md, idx, g);
            } catch (Exception ex) {
                sw.BakeMesh = null;
                log.AppendLine($"    (compact mesh failed: {ex.Message}; baking the whole submesh)");
            }
            // Centre is quantised to 5 cm (×20, rounded), so x = 1.234 gives 25. Panes at the same
            // spot with the same normal, size, texture and atlas flag collapse to one slice, which
            // also removes duplicated or double-drawn panes.
            sw.Key = $"{Mathf.Round(c.x * 20)},{Mathf.Round(c.y * 20)},{Mathf.Round(c.z * 20)}|{n0:F2}|{halfW:F2}x{halfH:F2}|"
                + $"{(tex != null ? tex.GetInstanceID() : 0)}|{atlas}";
            _sgWindows.Add(sw);
            log.AppendLine(line + (tex == null ? ", no texture (white)" : $", texture '{tex.name}'"));
        }

        // Which window side the light comes from, decided once per window. Both faces are scored by a wall right
        // in front, how enclosed the space is and which way the pane faces; panes with no room side or that
        // clearly face away from the chosen side are dropped.
        void SgDecide(SgWindow w, StringBuilder log) {
            StainedGlassSettings cfg = _sgSettings;
            // Set before any early return, so a dropped window is not decided again.
            w.Decided = true;
            // tilt is kept at 0–89°, so the beam never points straight down.
            float tilt = Mathf.Clamp(cfg.tilt, 0f, 89f) * Mathf.Deg2Rad;
            float reach = Mathf.Max(1f, cfg.reach);
            var score = new float[2];
            var dir = new Vector3[2];
            var how = new string[2];
            for (int side = 0; side < 2; side++) {
                Vector3 nn = side == 0 ? w.N0 : -w.N0;
                dir[side] = SgBeamDir(nn, tilt);
                bool wall = SgBlocked(w.Renderer, w.Centre, nn, 1.0f);
                // Starts 10 cm off the pane so the probes do not begin on its surface.
                float enclosed = SgEnclosure(w.Renderer, w.Centre + nn * 0.1f, nn, dir[side], reach);
                // Weights are -10 for a wall, up to +4 for enclosure and ±0.5 for facing. A side
                // with a wall scores at most -5.5, so a pane walled on both sides always falls to
                // "no room side".
                float s = (wall ? -10f : 0f) + enclosed * 4f + (side == 0 ? w.Facing : -w.Facing) * 0.5f;
                if (nn.y > 0.6f) {
                    // An up-facing side is strongly penalised.
                    s -= 20f;
                }
                score[side] = s;
                how[side] = $"{(side == 0 ? "+" : "-")}: wall {(wall ? "yes" : "no")}, enclosed {enclosed:F2}, score {s:F1}";
            }
            // Ties go to the side along N0.
            int win = score[0] >= score[1] ? 0 : 1;
            string verdict = null;
            if (score[win] < -5f) {
                verdict = "no room side";
            } else if (Mathf.Abs(w.Facing) > 0.6f && (win == 0) != (w.Facing > 0)) {
                // The pane clearly faces away from the chosen side.
                verdict = "back face";
            }
            if (verdict != null) {
                w.Dead = true;
                log.AppendLine($"{w.Tag}: {verdict} ({how[0]}; {how[1]}), dropped");
                return;
            }
            w.Normal = win == 0 ? w.N0 : -w.N0;
            w.Dir = dir[win];
            log.AppendLine($"{w.Tag} -> slice {w.Slice}: inward {w.Normal:F2}, beam {w.Dir:F2} ({how[0]}; {how[1]})");
        }

        // The inward normal tilted down by `tilt`, unless it already points down at least that steeply or is
        // close to vertical.
        static Vector3 SgBeamDir(Vector3 nin, float tilt) {
            Vector3 h = new Vector3(nin.x, 0f, nin.z);
            // Left alone when the normal already points down by at least sin(tilt). With tilt 30°
            // that means y ≤ -0.5. It is also left alone when the horizontal part is under 0.01
            // long.
            if (-nin.y >= Mathf.Sin(tilt) || h.sqrMagnitude < 1e-4f) {
                return nin.normalized;
            }
            h.Normalize();
            // A horizontal normal (1,0,0) with tilt 30° gives (0.866,-0.5,0). Any upward component
            // is discarded.
            return (h * Mathf.Cos(tilt) + Vector3.down * Mathf.Sin(tilt)).normalized;
        }

        // Whether something lies within `dist` in front of the pane, probed outwards from the pane and back
        // towards it from `dist` away.
        static bool SgBlocked(MeshRenderer r, Vector3 c, Vector3 dir, float dist) {
            // Probing both ways finds a surface whichever way it faces. A ray that starts inside a
            // collider, or meets a mesh face from behind, does not report it by default. The
            // return probe stops 3 cm short of the pane.
            return SgFirstHit(r, c + dir * 0.02f, dir, dist) < dist
                || SgFirstHit(r, c + dir * dist, -dir, dist - 0.03f) < dist;
        }

        // How hemmed in the local space is: the fraction of sample directions around the beam and the inward
        // normal in which something is hit within `reach`.
        static float SgEnclosure(MeshRenderer r, Vector3 o, Vector3 nin, Vector3 beam, float reach) {
            // Six directions, so the result moves in steps of 1/6. Three hits give 0.5.
            Vector3[] dirs = { beam, nin,
                Quaternion.AngleAxis(35f, Vector3.up) * beam, Quaternion.AngleAxis(-35f, Vector3.up) * beam,
                (beam + Vector3.down * 0.6f).normalized, (nin * 0.5f + beam).normalized };
            int blocked = 0;
            foreach (Vector3 d in dirs) {
                if (SgFirstHit(r, o, d, reach) < reach) {
                    blocked++;
                }
            }
            return (float)blocked / dirs.Length;
        }

        // Nearest hit within `dist`, ignoring the renderer's own subtree and the player.
        static float SgFirstHit(MeshRenderer r, Vector3 o, Vector3 dir, float dist) {
            // All layers, triggers ignored. SgHits is a shared buffer, so hits past its length are
            // lost. Non-alloc results are unordered, hence the minimum search.
            int n = Physics.RaycastNonAlloc(o, dir, SgHits, dist, ~0, QueryTriggerInteraction.Ignore);
            float best = float.MaxValue;
            for (int i = 0; i < n; i++) {
                Collider c = SgHits[i].collider;
                if (c == null) {
                    continue;
                }
                Transform t = c.transform;
                // Skips the window's own colliders and the player, so neither counts as a wall or
                // enclosure.
                if (t == r.transform || t.IsChildOf(r.transform) || c.GetComponentInParent<NewMovement>() != null) {
                    continue;
                }
                best = Mathf.Min(best, SgHits[i].distance);
            }
            // float.MaxValue when nothing is hit, so callers test with "< dist".
            return best;
        }

        // One triangle group reindexed against the source mesh's own vertex streams, with bounds large
        // enough that it is never culled.
        static Mesh SgCompactMesh(SgMeshData md, List<int> idx, List<int> group) {
            var map = new Dictionary<int, int>();
            var used = new List<int>();
            var newIdx = new int[group.Count * 3];
            for (int i = 0; i < group.Count; i++) {
                for (int j = 0; j < 3; j++) {
                    int v = idx[group[i] * 3 + j];
                    // Out-of-range indices fall back to vertex 0, mirroring the position lookup.
                    if ((uint)v >= (uint)md.VertexCount) {
                        v = 0; // out-of-range indices fall back to the first vertex
                    }
                    // New indices follow first use, so used[nv] is the source vertex for new
                    // vertex nv.
                    if (!map.TryGetValue(v, out int nv)) {
                        nv = used.Count;
                        map[v] = nv;
                        used.Add(v);
                    }
                    newIdx[i * 3 + j] = nv;
                }
            }
            var mesh = new Mesh { name = "UltraRT stained glass window" };
            // Same attribute layout as the source, so each stream's bytes are copied vertex by vertex.
            mesh.SetVertexBufferParams(used.Count, md.Attrs);
            for (int i = 0; i < md.Streams.Length; i++) {
                if (md.Streams[i] == null) {
                    continue;
                }
                int stride = md.Strides[i];
                // The same attribute layout should give the same strides. Any mismatch throws, and
                // the caller logs it and leaves BakeMesh null.
                if (mesh.GetVertexBufferStride(i) != stride) {
                    throw new InvalidOperationException($"stream {i} stride {mesh.GetVertexBufferStride(i)} != {stride}");
                }
                var bytes = new byte[used.Count * stride];
                for (int i2 = 0; i2 < used.Count; i2++) {
                    Buffer.BlockCopy(md.Streams[i], used[i2] * stride, bytes, i2 * stride, stride);
                }
                mesh.SetVertexBufferData(bytes, 0, 0, bytes.Length, i, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
            }
            // 32-bit indices whatever the vertex count.
            mesh.SetIndexBufferParams(newIdx.Length, IndexFormat.UInt32);
            mesh.SetIndexBufferData(newIdx, 0, 0, newIdx.Length, MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
            mesh.subMeshCount = 1;
            mesh.SetSubMesh(0, new SubMeshDescriptor(0, newIdx.Length), MeshUpdateFlags.DontRecalculateBounds | MeshUpdateFlags.DontNotifyMeshUsers | MeshUpdateFlags.DontValidateIndices);
            // Bounds are never recalculated, so this fixed huge box keeps the pane from ever being
            // culled.
            mesh.bounds = new Bounds(Vector3.zero, Vector3.one * 1e6f);
            return mesh;
        }
    }
}
