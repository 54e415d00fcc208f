/*
 * Keeps two groups of ray-traced proxies in step with the scene each frame: alpha-tested ones in a
 * separate cutout acceleration structure, and meshes with vertex displacement that are rebuilt as
 * copies a compute shader deforms. UpdateCutouts walks the dynamic proxies and the group parts,
 * adds the ones with cutout materials to CutoutRtas, and drops entries that were not visited this
 * pass. TryDisplace calls BuildDisplaced to make a writable mesh plus a rest-pose buffer, and on
 * success swaps it onto the proxy. Each frame RecordDisplacement picks a state for every displaced
 * mesh by camera distance, refreshes shader parameters in turns, and dispatches the Displace
 * kernel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace UltraRT;

internal sealed partial class SceneProxies : IDisposable
{
    public void UpdateCutouts(Camera camera)
    {
        // Cleared first so every early return reports zero cutouts in view.
        CutoutsInView = 0;
        if (camera == null || Rtas == null)
        {
            return;
        }
        // A new main structure means the cutout structure and its bookkeeping belong to the old
        // one, so all of it is rebuilt from nothing.
        if (_cutOwner != Rtas)
        {
            DisposeCutoutRtas();
        }
        _cutOwner = Rtas;
        CutoutRtas ??= new RayTracingAccelerationStructure(
            new RayTracingAccelerationStructure.RASSettings(RayTracingAccelerationStructure.ManagementMode.Manual,
                RayTracingAccelerationStructure.RayTracingModeMask.Everything, -1));
        // Seen flags start false each pass; any entry still false after both loops below is
        // removed.
        foreach (var c in _cutIn.Values)
        {
            c.Seen = false;
        }
        GeometryUtility.CalculateFrustumPlanes(camera, _cutPlanes);
        Vector3 cam = camera.transform.position;
        // Only 32 dynamic cutouts get a turn per frame: the window is
        // entries 0..31, then 32..63. n counts only entries that pass the filter.
        int from = _cutBoundsCursor, until = _cutBoundsCursor + 32, n = 0, inView = 0;
        foreach (DynamicProxy d in _active)
        {
            if (!d.Visible || !d.Cutout || d.Mask == TransparentMask || d.SkinnedProxy != null || d.Proxy == null)
            {
                continue;
            }
            MeshFilter? filter = d.Proxy.GetComponent<MeshFilter>();
            CutKeep(d.Proxy, filter != null ? filter.sharedMesh : null, d.Flags, d.Flags, !d.TwoSided, InstanceCcw(d),
                d.Id, smear: true);
            // The window is checked against n after filtering. For example, with 70 qualifying
            // proxies the cursor goes 0, 32, 64, then back to 0.
            bool turn = n >= from && n < until;
            n++;
            // inView is only a 0/1 flag: once one cutout is found in view, later proxies skip the
            // visibility test entirely.
            if (inView == 0 && CutoutInView(d.Proxy, cam, turn))
            {
                inView++;
            }
        }
        // The cursor wraps to 0 once the window has covered the last counted entry.
        _cutBoundsCursor = until >= n ? 0 : until;
        foreach (Group group in _groups)
        {
            for (int i = 0; i < PartCount; i++)
            {
                GroupPart? part = group.Parts[i];
                if (part == null || !part.InRtas || part.Transparent || part.Proxy == null)
                {
                    continue;
                }
                Material[]? mats = part.FullMaterials;
                // Materials are compared by array reference, so alpha testing is only rescanned
                // when the part gets a different array, not when a material inside it changes.
                if (part.CutoutChecked != mats)
                {
                    part.CutoutChecked = mats;
                    part.HasCutout = false;
                    if (mats != null)
                    {
                        foreach (Material? m in mats)
                        {
                            part.HasCutout |= ProxyAlphaTested(m);
                        }
                    }
                }
                if (!part.HasCutout)
                {
                    continue;
                }
                // Group parts use the combined group's id and never pass a default flags set,
                // unlike the dynamic proxies above.
                CutKeep(part.Proxy, part.Filter != null ? part.Filter.sharedMesh : null, part.Shown, defaultFlags: null,
                    (i & 1) == 0, FrontCounterClockwise, group.Combined.Id, smear: false);
                if (inView == 0 && CutoutInView(part.Proxy, cam, temporalsOnly: false))
                {
                    inView++;
                }
            }
        }
        // Entries that were not walked this frame have left.
        _cutGone.Clear();
        foreach (KeyValuePair<Renderer, CutEntry> kv in _cutIn)
        {
            if (!kv.Value.Seen)
            {
                _cutGone.Add(kv.Key);
            }
        }
        // Removal goes through a separate list because _cutIn cannot be changed while it is being
        // enumerated. Errors from RemoveInstance are ignored so the dictionary entry is still
        // dropped.
        foreach (Renderer r in _cutGone)
        {
            if (r != null)
            {
                try { CutoutRtas.RemoveInstance(r); } catch (Exception) { }
            }
            _cutIn.Remove(r);
        }
        // _cutBounds is only capped here: past 50000 entries it is emptied in one go rather than
        // trimmed.
        if (_cutBounds.Count > 50000)
        {
            _cutBounds.Clear();
        }
        CutoutsInView = _cutIn.Count > 0 ? inView : 0;
    }

    /// <summary>
    /// Leaves CutoutRtas null, so the next UpdateCutouts creates a fresh structure and refills it
    /// from the scene.
    /// </summary>
    private void DisposeCutoutRtas()
    {
        CutoutRtas?.Dispose();
        CutoutRtas = null;
        _cutIn.Clear();
        _cutBounds.Clear();
        _cutOwner = null;
    }

    /// <summary>
    /// Original puts the source mesh back. Frozen keeps the displaced mesh but marks it static, so
    /// it keeps its last deformed shape. Only Moving uses dynamic geometry.
    /// </summary>
    private void SetDisplacedState(Displaced disp, DispState want)
    {
        DynamicProxy d = disp.Entry;
        var filter = d.Proxy.GetComponent<MeshFilter>();
        if (filter != null)
        {
            filter.sharedMesh = want == DispState.Original ? disp.Original : disp.Dst;
        }
        d.Proxy.rayTracingMode =
            want == DispState.Moving ? RayTracingMode.DynamicGeometry : RayTracingMode.Static;
        if (want != DispState.Moving)
        {
            // Pulls LastFrame down to at most 0. This makes DisplacedMotion treat the next frame
            // as not fresh, and RecordDisplacement's frozen test still passes because 0 is not
            // negative.
            disp.LastFrame = Math.Min(disp.LastFrame, 0);
        }
        disp.State = want;
        // Visible instances are removed and added again so the structure picks up the swapped mesh
        // and ray tracing mode.
        if (d.Visible)
        {
            Rtas.RemoveInstance(d.Proxy);
            Rtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, FrontCounterClockwise, d.Mask | d.ShadowMask, d.Id);
        }
        DisplaceSwitches++;
    }

    public void SetDisplaceShader(ComputeShader? cs)
    {
        _displaceCs = cs;
        // A kernel index of -1 turns off both TryDisplace and RecordDisplacement.
        _kDisplace = cs != null && cs.HasKernel("Displace") ? cs.FindKernel("Displace") : -1;
    }

    public int DisplacedCount => _displaced.Count;

    public static bool HasDisplacement(Material? m) =>
        m != null && m.shader != null && m.shader.name == "ULTRAKILL/Master" &&
        m.IsKeywordEnabled("VERTEX_DISPLACEMENT");

    private static bool AnyDisplacement(Material[]? mats)
    {
        if (mats != null)
        {
            foreach (Material m in mats)
            {
                if (HasDisplacement(m))
                {
                    return true;
                }
            }
        }
        return false;
    }

    /// <summary>
    /// Counts and logs renderers whose displacement materials cannot be followed, so they keep
    /// their rest pose. For static batches, materials that WillLift accepts are filtered out first.
    /// </summary>
    private void NoteUndisplaced(Renderer r, Material[]? mats, bool staticBatch)
    {
        if (staticBatch)
        {
            mats = mats.Where(m => !WillLift(r, m)).ToArray();
        }
        if (!AnyDisplacement(mats))
        {
            return;
        }
        if (staticBatch)
        {
            DisplacedStaticSkipped++;
        }
        else
        {
            DisplacedSkinnedSkipped++;
        }

        // Only the first 12 skipped renderers, static and skinned together, are logged; the
        // counters keep going after that.
        if (DisplacedStaticSkipped + DisplacedSkinnedSkipped <= 12)
        {
            _log.LogInfo($"Vertex displacement: '{GameControlPath(r.transform)}' " +
                         $"({(staticBatch ? "static batch" : "skinned")}) keeps the rest pose; " +
                         $"materials {string.Join(", ", mats.Where(HasDisplacement).Select(m => m.name))}");
        }
    }

    private void TryDisplace(DynamicProxy d, Material[]? mats)
    {
        if (!DisplacementBuild || _kDisplace < 0)
        {
            return;
        }
        // Only a MeshRenderer source with a MeshRenderer proxy qualifies.
        if (d.Source is not MeshRenderer || d.Proxy is not MeshRenderer pr || !AnyDisplacement(mats))
        {
            return;
        }
        var filter = pr.GetComponent<MeshFilter>();
        Mesh src = filter != null ? filter.sharedMesh : null;
        if (src == null)
        {
            return;
        }
        Displaced? disp = null;
        try
        {
            disp = BuildDisplaced(d, src, mats);
        }
        catch (Exception e)
        {
            _log.LogWarning($"Vertex displacement: '{GameControlPath(d.SourceTransform)}' " +
                            $"mesh '{src.name}' failed: {e.Message}");
        }
        // A null result covers both an exception and a mesh with no displaced submesh, and both
        // count as failed.
        if (disp == null)
        {
            DisplacedFailed++;
            return;
        }
        // From here the proxy draws the writable copy as dynamic geometry; SkinVerts takes its
        // vertex count.
        filter!.sharedMesh = disp.Dst;
        pr.rayTracingMode = RayTracingMode.DynamicGeometry;
        d.Disp = disp;
        d.SkinVerts = disp.Vertices;
        _displaced.Add(disp);
        // Only the first 24 displaced meshes are logged, with one description per slot in slot
        // order.
        if (_displaced.Count <= 24)
        {
            string slots = string.Join("; ", disp.SlotSubmesh.Select(
                sm => DescribeDisplacement(sm < mats.Length ? mats[sm] : null)));
            _log.LogInfo($"Vertex displacement: '{disp.Path}' mesh '{src.name}' " +
                         $"{disp.Vertices} verts, {src.subMeshCount} submeshes, " +
                         $"readable {src.isReadable}, normals {(disp.NrmOffset >= 0 ? "written" : "not written")}, " +
                         $"mask {d.Mask}: {slots}");
        }
    }

    private static string DescribeDisplacement(Material? m)
    {
        if (m == null)
        {
            return "-";
        }
        // Missing properties show as NaN for floats and zero for vectors, so absent values stand
        // out in the log.
        float F(int id) => m.HasProperty(id) ? m.GetFloat(id) : float.NaN;
        Vector4 V(int id) => m.HasProperty(id) ? m.GetVector(id) : Vector4.zero;
        Texture? tex = m.HasProperty(PNoiseTex) ? m.GetTexture(PNoiseTex) : null;
        return $"{m.name} mode {F(PMode)} amp {F(PAmplitude)} speed {F(PNoiseSpeed)} scale {F(PNoiseScale)} " +
               $"flow {V(PFlow)} reverse {F(PReverse)} " +
               $"uv {V(PUvScale).x},{V(PUvScale).y} / {V(PUvSpeed).x},{V(PUvSpeed).y} " +
               $"local {F(PLocalOffset)} recalc {F(PRecalc)} normalOffset {F(PNormalOffset)} " +
               $"preventClip {F(PPreventClip)} vcol {F(PVColStrength)} " +
               $"tex {(tex != null ? $"{tex.name} {tex.width}x{tex.height} {tex.wrapMode}" : "none")} " +
               $"kw [{string.Join(" ", m.shaderKeywords)}]";
    }

    /// <summary>New mesh with the same topology, vertex count and bounds as the source, plus the rest
    /// pose the displacement shader starts from each frame.</summary>
    private Displaced? BuildDisplaced(DynamicProxy d, Mesh src, Material[]? mats)
    {
        int count = src.vertexCount;
        if (count == 0)
        {
            return null;
        }
        // The compute pass writes positions as three 32-bit floats, so any other position layout
        // is rejected.
        if (!src.HasVertexAttribute(VertexAttribute.Position) ||
            src.GetVertexAttributeFormat(VertexAttribute.Position) != VertexAttributeFormat.Float32 ||
            src.GetVertexAttributeDimension(VertexAttribute.Position) < 3)
        {
            throw new Exception("position is not float3");
        }
        for (int i = 0; i < src.subMeshCount; i++)
        {
            if (src.GetTopology(i) != MeshTopology.Triangles)
            {
                throw new Exception($"submesh {i} is not triangles");
            }
        }
        var rest = new RestVertex[count];
        var idx = new int[src.subMeshCount][];
        // Rest normal and position go into UV channels 6 and 7 only when the mesh does not already
        // use them.
        bool writeTags = !src.HasVertexAttribute(VertexAttribute.TexCoord6) &&
                         !src.HasVertexAttribute(VertexAttribute.TexCoord7);
        Mesh dst;
        if (src.isReadable)
        {
            var pos = src.vertices;
            var nrm = src.normals;
            var col = src.colors;
            var uv = src.uv;
            for (int i = 0; i < count; i++)
            {
                rest[i].Pos = pos[i];
                // Attributes missing or of the wrong length fall back to normal up, white colour
                // and zero uv.
                rest[i].Nrm = nrm.Length == count ? nrm[i] : Vector3.up;
                rest[i].Col = col.Length == count ? (Vector4)col[i] : Vector4.one;
                rest[i].Uv = uv.Length == count ? uv[i] : Vector2.zero;
            }
            for (int i = 0; i < src.subMeshCount; i++)
            {
                idx[i] = src.GetIndices(i);
            }
            dst = Object.Instantiate(src);
            if (writeTags)
            {
                dst.SetUVs(6, rest.Select(r => r.Nrm).ToList());
                dst.SetUVs(7, rest.Select(r => r.Pos).ToList());
            }
        }
        else
        {
            const MeshUpdateFlags noChecks = MeshUpdateFlags.DontValidateIndices |
                                             MeshUpdateFlags.DontNotifyMeshUsers |
                                             MeshUpdateFlags.DontRecalculateBounds;
            // The mesh cannot be read on the CPU, so the GPU vertex and index buffers are copied
            // back instead.
            var buffers = new byte[src.vertexBufferCount][];
            for (int i = 0; i < buffers.Length; i++)
            {
                int stride = src.GetVertexBufferStride(i);
                if (stride <= 0)
                {
                    continue;
                }
                using GraphicsBuffer gb = src.GetVertexBuffer(i);
                // The data is read in whole 4-byte words, rounded up, and then trimmed to the
                // exact size. For example, 3 vertices with stride 14 give 42 bytes, read as 11
                // words (44 bytes), of which 42 are copied.
                var words = new uint[(count * stride + 3) / 4];
                gb.GetData(words, 0, 0, words.Length);
                buffers[i] = new byte[count * stride];
                Buffer.BlockCopy(words, 0, buffers[i], 0, buffers[i].Length);
            }
            uint[] triangles;
            using (GraphicsBuffer ib = src.GetIndexBuffer())
            {
                if (src.indexFormat == IndexFormat.UInt32)
                {
                    triangles = new uint[ib.count];
                    ib.GetData(triangles);
                }
                else
                {
                    // 16-bit indices are packed two to a word. Index i sits in word i>>1, low half
                    // when i is even, high half when odd; for example index 5 is the upper 16 bits
                    // of word 2.
                    var words = new uint[(ib.count + 1) / 2];
                    ib.GetData(words, 0, 0, words.Length);
                    triangles = new uint[ib.count];
                    for (int i = 0; i < ib.count; i++)
                    {
                        triangles[i] = (words[i >> 1] >> ((i & 1) << 4)) & 0xFFFF;
                    }
                }
            }
            for (int i = 0; i < count; i++)
            {
                rest[i].Pos = (Vector3)Read(src, buffers, VertexAttribute.Position, i, Vector4.zero);
                rest[i].Nrm = (Vector3)Read(src, buffers, VertexAttribute.Normal, i, new Vector4(0, 1, 0, 0));
                rest[i].Col = Read(src, buffers, VertexAttribute.Color, i, Vector4.one);
                rest[i].Uv = (Vector2)Read(src, buffers, VertexAttribute.TexCoord0, i, Vector4.zero);
            }
            for (int i = 0; i < src.subMeshCount; i++)
            {
                SubMeshDescriptor desc = src.GetSubMesh(i);
                var part = new int[desc.indexCount];
                for (int k = 0; k < part.Length; k++)
                {
                    // baseVertex is added so the indices point straight into rest, which is
                    // indexed by absolute vertex.
                    part[k] = (int)triangles[desc.indexStart + k] + desc.baseVertex;
                }
                idx[i] = part;
            }
            dst = new Mesh { name = src.name, indexFormat = src.indexFormat };
            var attributes = src.GetVertexAttributes().ToList();
            int first = buffers.Length;
            // Unity meshes allow at most four vertex streams, so if the source already uses four
            // there is no room for the tag stream and the tags are skipped.
            if (writeTags && first >= 4)
            {
                writeTags = false;
            }
            else if (writeTags)
            {
                // Both tags share a new stream. Normal comes first at offset 0 and position right
                // after it, which matches the interleaved data array below.
                attributes.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord6, VertexAttributeFormat.Float32, 3, first));
                attributes.Add(new VertexAttributeDescriptor(VertexAttribute.TexCoord7, VertexAttributeFormat.Float32, 3, first));
            }
            dst.SetVertexBufferParams(count, attributes.ToArray());
            for (int i = 0; i < buffers.Length; i++)
            {
                if (buffers[i] != null)
                {
                    dst.SetVertexBufferData(buffers[i], 0, 0, buffers[i].Length, i, noChecks);
                }
            }
            if (writeTags)
            {
                var data = new Vector3[count * 2];
                for (int i = 0; i < count; i++)
                {
                    data[2 * i] = rest[i].Nrm;
                    data[2 * i + 1] = rest[i].Pos;
                }
                dst.SetVertexBufferData(data, 0, 0, data.Length, first, noChecks);
            }
            // The index buffer and submesh descriptors are copied unchanged, so indexStart and
            // baseVertex stay valid against the copied indices.
            dst.SetIndexBufferParams(triangles.Length, src.indexFormat);
            if (src.indexFormat == IndexFormat.UInt32)
            {
                dst.SetIndexBufferData(triangles, 0, 0, triangles.Length, noChecks);
            }
            else
            {
                dst.SetIndexBufferData(triangles.Select(x => (ushort)x).ToArray(), 0, 0, triangles.Length, noChecks);
            }
            dst.subMeshCount = src.subMeshCount;
            for (int i = 0; i < src.subMeshCount; i++)
            {
                dst.SetSubMesh(i, src.GetSubMesh(i), noChecks);
            }
        }
        dst.name = $"{src.name} (displaced) [UltraRT]";
        dst.hideFlags = HideFlags.HideAndDontSave;
        // Bounds are copied from the source, not recalculated.
        dst.bounds = src.bounds;
        for (int i = 0; i < count; i++)
        {
            // uint.MaxValue marks a vertex with no displacement slot.
            rest[i].Slot = uint.MaxValue;
        }
        var slots = new List<int>();
        // Slots are numbered only over submeshes that have a displacing material and are not
        // disabled. For example, if submeshes 1 and 2 qualify, the slots are [1, 2]: submesh 1's
        // vertices get slot 0 and submesh 2's get slot 1. A vertex shared by both keeps the later
        // slot.
        for (int sm = 0; sm < idx.Length; sm++)
        {
            if (HasDisplacement(sm < mats.Length ? mats[sm] : null) &&
                (sm >= d.Flags.Length || d.Flags[sm] != RayTracingSubMeshFlags.Disabled))
            {
                uint slot = (uint)slots.Count;
                slots.Add(sm);
                foreach (int t in idx[sm])
                {
                    // The unsigned cast also rejects negative indices.
                    if ((uint)t < (uint)count)
                    {
                        rest[t].Slot = slot;
                    }
                }
            }
        }
        if (slots.Count == 0)
        {
            Object.Destroy(dst);
            return null;
        }
        // Raw access lets the compute kernel write positions straight into the vertex buffer.
        dst.vertexBufferTarget |= GraphicsBuffer.Target.Raw;
        int stream = dst.GetVertexAttributeStream(VertexAttribute.Position);
        int nrmOff = -1;
        // Normals are only written when they share the position stream as float3 or wider;
        // otherwise NrmOffset stays -1.
        if (dst.HasVertexAttribute(VertexAttribute.Normal) &&
            dst.GetVertexAttributeStream(VertexAttribute.Normal) == stream &&
            dst.GetVertexAttributeFormat(VertexAttribute.Normal) == VertexAttributeFormat.Float32 &&
            dst.GetVertexAttributeDimension(VertexAttribute.Normal) >= 3)
        {
            nrmOff = dst.GetVertexAttributeOffset(VertexAttribute.Normal);
        }
        var disp = new Displaced
        {
            Entry = d,
            Path = GameControlPath(d.SourceTransform),
            Dst = dst,
            Original = src,
            DstVB = dst.GetVertexBuffer(stream),
            Vertices = count,
            Stride = dst.GetVertexBufferStride(stream),
            PosOffset = dst.GetVertexAttributeOffset(VertexAttribute.Position),
            NrmOffset = nrmOff,
            SlotSubmesh = slots.ToArray(),
            ParamData = new Vector4[slots.Count * ParamsPerSlot],
            ParamUploaded = new Vector4[slots.Count * ParamsPerSlot],
        };
        if (!disp.DstVB.target.HasFlag(GraphicsBuffer.Target.Raw))
        {
            disp.DstVB.Dispose();
            Object.Destroy(dst);
            throw new Exception("vertex buffer is not raw");
        }
        // The stride, 52 bytes, equals the fields set above: position 12, normal 12, colour 16, uv
        // 8 and slot 4.
        disp.Rest = new ComputeBuffer(count, 3 * 16 + 4, ComputeBufferType.Structured) { name = "UltraRT Displaced Rest" };
        disp.Rest.SetData(rest);
        disp.Params = new ComputeBuffer(disp.ParamData.Length, 16, ComputeBufferType.Structured) { name = "UltraRT Displaced Params" };
        // NaN never compares equal, so every slot uploads on first use.
        for (int k = 0; k < disp.ParamUploaded.Length; k++)
        {
            disp.ParamUploaded[k] = new Vector4(float.NaN, 0, 0, 0);
        }
        return disp;
    }

    /// <summary>
    /// Decodes one vertex attribute from the copied bytes at i times stride plus the attribute
    /// offset. Components past the attribute's dimension keep the fallback value, so a float3
    /// normal keeps the fallback w of 0.
    /// </summary>
    private static Vector4 Read(Mesh mesh, byte[][] streams, VertexAttribute a, int i, Vector4 fallback)
    {
        if (!mesh.HasVertexAttribute(a))
        {
            return fallback;
        }
        int stream = mesh.GetVertexAttributeStream(a);
        byte[]? data = streams[stream];
        if (data == null)
        {
            return fallback;
        }
        int at = i * mesh.GetVertexBufferStride(stream) + mesh.GetVertexAttributeOffset(a);
        int dim = mesh.GetVertexAttributeDimension(a);
        var format = mesh.GetVertexAttributeFormat(a);
        var v = fallback;
        for (int j = 0; j < dim && j < 4; j++)
        {
            float f;
            switch (format)
            {
                case VertexAttributeFormat.Float32: f = BitConverter.ToSingle(data, at + j * 4); break;
                case VertexAttributeFormat.Float16: f = Mathf.HalfToFloat(BitConverter.ToUInt16(data, at + j * 2)); break;
                case VertexAttributeFormat.UNorm8: f = data[at + j] / 255f; break;
                // -128/127 falls just below -1, so the signed formats are clamped to -1.
                case VertexAttributeFormat.SNorm8: f = Mathf.Max(-1f, (sbyte)data[at + j] / 127f); break;
                case VertexAttributeFormat.UNorm16: f = BitConverter.ToUInt16(data, at + j * 2) / 65535f; break;
                case VertexAttributeFormat.SNorm16: f = Mathf.Max(-1f, BitConverter.ToInt16(data, at + j * 2) / 32767f); break;
                // An unsupported format drops any components already decoded and returns the whole
                // fallback.
                default: return fallback;
            }
            v[j] = f;
        }
        return v;
    }

    /// <summary>
    /// Writes the parameter vectors for one slot into ParamData. A slot whose material no longer
    /// displaces gets zeros and mode -1.
    /// </summary>
    private void FillParams(Displaced disp, int slot, Material m, MaterialPropertyBlock? block)
    {
        int i = slot * ParamsPerSlot;
        if (!HasDisplacement(m))
        {
            for (int k = 0; k < ParamsPerSlot; k++)
            {
                disp.ParamData[i + k] = Vector4.zero;
            }
            disp.ParamData[i + 1] = new Vector4(-1, 0, 0, 0);
            return;
        }
        // The property block, when it has anything, is what the renderer actually draws
        // through. Material values underneath either way.
        bool hasBlock = block != null && !block.isEmpty;
        float F(int id) => hasBlock && block!.HasFloat(id) ? block.GetFloat(id) : m.GetFloat(id);
        Vector4 V(int id) => hasBlock && block!.HasVector(id) ? block.GetVector(id) : m.GetVector(id);
        // Layout per slot: flow; then mode, reverse, noise scale, colour strength; then uv scale
        // and uv speed; then noise speed, amplitude, local offset, recalc; then normal offset and
        // clip prevention.
        Vector4 sc = V(PUvScale), sp = V(PUvSpeed);
        disp.ParamData[i] = V(PFlow);
        disp.ParamData[i + 1] = new Vector4(F(PMode), F(PReverse), F(PNoiseScale), F(PVColStrength));
        disp.ParamData[i + 2] = new Vector4(sc.x, sc.y, sp.x, sp.y);
        disp.ParamData[i + 3] = new Vector4(F(PNoiseSpeed), F(PAmplitude), F(PLocalOffset), F(PRecalc));
        disp.ParamData[i + 4] = new Vector4(F(PNormalOffset), F(PPreventClip), 0, 0);
    }

    private void DisplacedMotion(DynamicProxy d)
    {
        // The previous pose at SkinBase is only offered when this mesh was dispatched on the frame
        // just before; otherwise -1 is passed.
        bool fresh = d.SkinBase >= 0 && d.Disp!.LastFrame == Time.frameCount - 1;
        // PrevM times the inverse of CurM maps current world positions back to last frame's. If
        // the object moved +1 on x, this matrix shifts by -1. Identity is used when the matrices
        // are equal.
        Motion.SetMotion(d.Slot, d.PrevM == d.CurM ? Matrix4x4.identity : d.PrevM * d.CurM.inverse,
            fresh ? d.SkinBase : -1);
    }

    public void RecordDisplacement(CommandBuffer cmd, Vector3 cameraPos)
    {
        if (_displaced.Count == 0 || _kDisplace < 0)
        {
            return;
        }
        long t0 = Perf.Now;
        float ts = Time.timeSinceLevelLoad;
        // Packs time as t/20, t, 2t and 3t, the same layout as Unity's built-in _Time.
        cmd.SetComputeVectorParam(_displaceCs, IdGameTime, new Vector4(ts / 20f, ts, ts * 2f, ts * 3f));
        cmd.SetComputeVectorParam(_displaceCs, IdCameraPos, cameraPos);
        cmd.SetComputeIntParam(_displaceCs, IdDEnabled, DisplacementActive ? 1 : 0);
        cmd.SetComputeBufferParam(_displaceCs, _kDisplace, IdPrevPose, Motion.PoseBuffer);
        _dispBlock ??= new MaterialPropertyBlock();
        int cycle = _displaced.Count;
        // The refresh window moves DisplaceRefreshPerFrame entries each frame, wrapping over the
        // list.
        _dispRefreshCursor = (_dispRefreshCursor + DisplaceRefreshPerFrame) % cycle;
        // The loop runs backwards so RemoveAt does not skip the next entry.
        for (int i = _displaced.Count - 1; i >= 0; i--)
        {
            Displaced disp = _displaced[i];
            DynamicProxy e = disp.Entry;
            if (e.Source == null || e.Proxy == null)
            {
                ReleaseDisplaced(disp);
                _displaced.RemoveAt(i);
                continue;
            }
            if (!e.Visible)
            {
                continue;
            }
            // With a negative range displacement is off. Otherwise a mesh freezes beyond the
            // range, and a moving mesh only freezes past range plus hysteresis. For example, with
            // range 50 and hysteresis 10, a moving mesh freezes past 60 and starts again at 50 or
            // closer.
            DispState want = DisplacementRange < 0f
                ? DispState.Original
                : Mathf.Sqrt(e.Proxy.bounds.SqrDistance(cameraPos)) > DisplacementRange + (disp.State == DispState.Moving ? DisplaceRangeHysteresis : 0f) && disp.LastFrame >= 0
                    ? DispState.Frozen
                    : DispState.Moving;
            if (want != disp.State)
            {
                SetDisplacedState(disp, want);
            }
            if (disp.State != DispState.Moving)
            {
                DisplaceFrozen++;
                continue;
            }
            // The double modulo keeps negative differences in range. With cycle 10, cursor 8 and 3
            // per frame, entries 8, 9 and 0 refresh; for i = 0, -8 becomes 2.
            if (disp.Fresh || ((i - _dispRefreshCursor) % cycle + cycle) % cycle < DisplaceRefreshPerFrame)
            {
                RefreshDisplacedParams(disp, cmd);
            }
            disp.Meta[0] = disp.Vertices;
            disp.Meta[1] = disp.Stride;
            disp.Meta[2] = disp.PosOffset;
            disp.Meta[3] = disp.NrmOffset;
            disp.Meta2[0] = e.SkinBase;
            cmd.SetComputeMatrixParam(_displaceCs, IdO2W, e.CurM);
            cmd.SetComputeIntParams(_displaceCs, IdMeta, disp.Meta);
            cmd.SetComputeIntParams(_displaceCs, IdMeta2, disp.Meta2);
            cmd.SetComputeBufferParam(_displaceCs, _kDisplace, IdRest, disp.Rest);
            cmd.SetComputeBufferParam(_displaceCs, _kDisplace, IdParams, disp.Params);
            cmd.SetComputeBufferParam(_displaceCs, _kDisplace, IdDst, disp.DstVB);
            cmd.SetComputeTextureParam(_displaceCs, _kDisplace, IdNoiseTex,
                disp.Tex != null ? disp.Tex : Texture2D.grayTexture);
            // One thread group per 64 vertices, rounded up, so 100 vertices dispatch 2 groups.
            cmd.DispatchCompute(_displaceCs, _kDisplace, (disp.Vertices + 63) / 64, 1, 1);
            // Recorded so the frozen test and DisplacedMotion's fresh check can see when this mesh
            // last deformed.
            disp.LastFrame = Time.frameCount;
            DisplaceDispatches++;
            DisplaceVertices += disp.Vertices;
        }
        DisplaceTicks += Perf.Now - t0;
    }
}
