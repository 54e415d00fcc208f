// Stand-in for Unity's Mesh (UnityEngine): keeps vertex streams, the index buffer and sub-meshes as Unity lays them out, so the plug-in reads back what was set.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum IndexFormat { UInt16, UInt32 }
    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3, TexCoord4, TexCoord5, TexCoord6, TexCoord7, BlendWeight, BlendIndices }
    public enum VertexAttributeFormat { Float32, Float16, UNorm8, SNorm8, UNorm16, SNorm16, UInt8, SInt8, UInt16, SInt16, UInt32, SInt32 }
    [Flags] public enum MeshUpdateFlags { Default = 0, DontValidateIndices = 1, DontResetBoneBounds = 2, DontNotifyMeshUsers = 4, DontRecalculateBounds = 8 }

    public struct VertexAttributeDescriptor
    {
        public VertexAttributeDescriptor(VertexAttribute attribute = VertexAttribute.Position, VertexAttributeFormat format = VertexAttributeFormat.Float32, int dimension = 3, int stream = 0)
        { this.attribute = attribute; this.format = format; this.dimension = dimension; this.stream = stream; }
        public VertexAttribute attribute { get; set; }
        public VertexAttributeFormat format { get; set; }
        public int dimension { get; set; }
        public int stream { get; set; }
        public override string ToString() => $"(attr={attribute} fmt={format} dim={dimension} stream={stream})";
    }

    public struct SubMeshDescriptor
    {
        public SubMeshDescriptor(int indexStart, int indexCount, MeshTopology topology = MeshTopology.Triangles) : this()
        { this.indexStart = indexStart; this.indexCount = indexCount; this.topology = topology; }
        public int indexStart { get; set; }
        public int indexCount { get; set; }
        public MeshTopology topology { get; set; }
        public int baseVertex { get; set; }
        public int firstVertex { get; set; }
        public int vertexCount { get; set; }
        public Bounds bounds { get; set; }
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public sealed class Mesh : Object
    {
        VertexAttributeDescriptor[] _attrs = Array.Empty<VertexAttributeDescriptor>(); // sorted by attribute: Unity's order inside a stream
        byte[][] _streams = Array.Empty<byte[]>();
        int _vertexCount;
        uint[] _indices = Array.Empty<uint>();
        IndexFormat _indexFormat;
        List<SubMeshDescriptor> _subs = new() { new SubMeshDescriptor(0, 0) };
        Matrix4x4[] _bindposes = Array.Empty<Matrix4x4>();

        public Bounds bounds { get; set; }
        public bool isReadable { get; private set; } = true;
        public int vertexCount => _vertexCount;
        /// <summary>
        /// Always 0 in this stub, unlike Unity, which counts the mesh's blend shapes.
        /// </summary>
        public int blendShapeCount => 0;
        public GraphicsBuffer.Target vertexBufferTarget { get; set; } = GraphicsBuffer.Target.Vertex;
        public int vertexBufferCount => _streams.Length;
        public Matrix4x4[] bindposes { get => (Matrix4x4[])_bindposes.Clone(); set => _bindposes = (Matrix4x4[])(value ?? Array.Empty<Matrix4x4>()).Clone(); }

        public IndexFormat indexFormat
        {
            get => _indexFormat;
            set
            {
                if (value == IndexFormat.UInt16 && _indices.Any(i => i > ushort.MaxValue)) throw new ArgumentException("Indices exceed the 16-bit index format");
                _indexFormat = value;
            }
        }

        public int subMeshCount
        {
            get => _subs.Count;
            set
            {
                if (value < 0) throw new ArgumentException("subMeshCount must be non-negative");
                if (value < _subs.Count) _subs.RemoveRange(value, _subs.Count - value);
                while (_subs.Count < value) _subs.Add(new SubMeshDescriptor(_indices.Length, 0));
            }
        }

        // ---- vertex layout ----
        static int FormatSize(VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 or VertexAttributeFormat.UInt32 or VertexAttributeFormat.SInt32 => 4,
            VertexAttributeFormat.UNorm8 or VertexAttributeFormat.SNorm8 or VertexAttributeFormat.UInt8 or VertexAttributeFormat.SInt8 => 1,
            _ => 2
        };
        static int Size(VertexAttributeDescriptor a) => FormatSize(a.format) * a.dimension;
        int Find(VertexAttribute a) => Array.FindIndex(_attrs, x => x.attribute == a);

        public bool HasVertexAttribute(VertexAttribute attr) => Find(attr) >= 0;
        public VertexAttributeDescriptor[] GetVertexAttributes() => (VertexAttributeDescriptor[])_attrs.Clone();
        public int GetVertexAttributeStream(VertexAttribute attr) { int i = Find(attr); return i < 0 ? -1 : _attrs[i].stream; }
        public VertexAttributeFormat GetVertexAttributeFormat(VertexAttribute attr) { int i = Find(attr); return i < 0 ? VertexAttributeFormat.Float32 : _attrs[i].format; }
        public int GetVertexAttributeDimension(VertexAttribute attr) { int i = Find(attr); return i < 0 ? 0 : _attrs[i].dimension; }
        public int GetVertexAttributeOffset(VertexAttribute attr)
        {
            int i = Find(attr);
            if (i < 0) return -1;
            int offset = 0;
            for (int k = 0; k < i; k++) if (_attrs[k].stream == _attrs[i].stream) offset += Size(_attrs[k]);
            return offset;
        }
        public int GetVertexBufferStride(int stream) => _attrs.Where(a => a.stream == stream).Sum(Size);

        // New layout and vertex count; attributes kept with the same format and size keep their data.
        void Relayout(VertexAttributeDescriptor[] attrs, int count)
        {
            attrs = attrs.OrderBy(a => a.attribute).ToArray();
            if (attrs.Select(a => a.attribute).Distinct().Count() != attrs.Length) throw new ArgumentException("Duplicate vertex attribute");
            if (attrs.Any(a => a.stream < 0 || a.stream > 3 || a.dimension < 1 || a.dimension > 4)) throw new ArgumentException("Invalid vertex attribute stream or dimension");
            var old = (attrs: _attrs, streams: _streams, count: _vertexCount, offsets: _attrs.Select(a => GetVertexAttributeOffset(a.attribute)).ToArray(),
                strides: Enumerable.Range(0, _streams.Length).Select(GetVertexBufferStride).ToArray());
            _attrs = attrs; _vertexCount = count;
            _streams = new byte[attrs.Length == 0 ? 0 : attrs.Max(a => a.stream) + 1][];
            for (int s = 0; s < _streams.Length; s++) _streams[s] = new byte[count * GetVertexBufferStride(s)];
            for (int i = 0; i < old.attrs.Length; i++)
            {
                var o = old.attrs[i];
                int n = Find(o.attribute);
                if (n < 0 || _attrs[n].format != o.format || _attrs[n].dimension != o.dimension) continue;
                int size = Size(o), offset = GetVertexAttributeOffset(o.attribute), stride = GetVertexBufferStride(_attrs[n].stream);
                for (int v = 0; v < Math.Min(count, old.count); v++)
                    Buffer.BlockCopy(old.streams[o.stream], v * old.strides[o.stream] + old.offsets[i], _streams[_attrs[n].stream], v * stride + offset, size);
            }
        }

        public void SetVertexBufferParams(int vertexCount, params VertexAttributeDescriptor[] attributes) => Relayout(attributes, vertexCount);

        public void SetVertexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, int stream = 0, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            if (stream < 0 || stream >= _streams.Length) throw new ArgumentOutOfRangeException(nameof(stream));
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            int at = meshBufferStart * Marshal.SizeOf<T>();
            if (at + bytes.Length > _streams[stream].Length) throw new ArgumentException("SetVertexBufferData: data exceeds the vertex buffer");
            bytes.CopyTo(_streams[stream].AsSpan(at));
        }

        public GraphicsBuffer GetVertexBuffer(int index)
        {
            if (index < 0 || index >= _streams.Length) throw new ArgumentOutOfRangeException(nameof(index));
            // The buffer holds a copy of the stream bytes, so writing to it leaves the mesh
            // unchanged, unlike Unity, where the returned buffer refers to the mesh's own GPU
            // vertex buffer.
            return new GraphicsBuffer(vertexBufferTarget, GetVertexBufferStride(index), (byte[])_streams[index].Clone());
        }

        // ---- component codec for the managed accessors ----
        static float Read(byte[] b, int o, VertexAttributeFormat f) => f switch
        {
            VertexAttributeFormat.Float32 => BitConverter.ToSingle(b, o),
            VertexAttributeFormat.Float16 => (float)BitConverter.ToHalf(b, o),
            VertexAttributeFormat.UNorm8 => b[o] / 255f,
            VertexAttributeFormat.SNorm8 => Math.Max(-1f, (sbyte)b[o] / 127f),
            VertexAttributeFormat.UNorm16 => BitConverter.ToUInt16(b, o) / 65535f,
            VertexAttributeFormat.SNorm16 => Math.Max(-1f, BitConverter.ToInt16(b, o) / 32767f),
            VertexAttributeFormat.UInt8 => b[o],
            VertexAttributeFormat.SInt8 => (sbyte)b[o],
            VertexAttributeFormat.UInt16 => BitConverter.ToUInt16(b, o),
            VertexAttributeFormat.SInt16 => BitConverter.ToInt16(b, o),
            VertexAttributeFormat.UInt32 => BitConverter.ToUInt32(b, o),
            _ => BitConverter.ToInt32(b, o)
        };
        static void Write(byte[] b, int o, VertexAttributeFormat f, float v)
        {
            switch (f)
            {
                case VertexAttributeFormat.Float32: BitConverter.TryWriteBytes(b.AsSpan(o), v); break;
                case VertexAttributeFormat.Float16: BitConverter.TryWriteBytes(b.AsSpan(o), (Half)v); break;
                case VertexAttributeFormat.UNorm8: b[o] = (byte)Math.Round(Math.Clamp(v, 0f, 1f) * 255f); break;
                case VertexAttributeFormat.SNorm8: b[o] = (byte)(sbyte)Math.Round(Math.Clamp(v, -1f, 1f) * 127f); break;
                case VertexAttributeFormat.UNorm16: BitConverter.TryWriteBytes(b.AsSpan(o), (ushort)Math.Round(Math.Clamp(v, 0f, 1f) * 65535f)); break;
                case VertexAttributeFormat.SNorm16: BitConverter.TryWriteBytes(b.AsSpan(o), (short)Math.Round(Math.Clamp(v, -1f, 1f) * 32767f)); break;
                case VertexAttributeFormat.UInt8: case VertexAttributeFormat.SInt8: b[o] = (byte)(int)v; break;
                case VertexAttributeFormat.UInt16: case VertexAttributeFormat.SInt16: BitConverter.TryWriteBytes(b.AsSpan(o), (short)(int)v); break;
                default: BitConverter.TryWriteBytes(b.AsSpan(o), (int)v); break;
            }
        }

        // Reads an attribute as vectors of up to 4 floats; missing components read 0 (alpha 1 for colours as Unity fills them).
        Vector4[] ReadAttribute(VertexAttribute a)
        {
            int i = Find(a);
            if (i < 0 || !isReadable) return Array.Empty<Vector4>();
            var d = _attrs[i];
            int offset = GetVertexAttributeOffset(a), stride = GetVertexBufferStride(d.stream), size = FormatSize(d.format);
            var result = new Vector4[_vertexCount];
            for (int v = 0; v < _vertexCount; v++)
            {
                var x = new Vector4(0, 0, 0, a == VertexAttribute.Color ? 1 : 0);
                for (int c = 0; c < d.dimension; c++) x[c] = Read(_streams[d.stream], v * stride + offset + c * size, d.format);
                result[v] = x;
            }
            return result;
        }

        // Writes an attribute; a new attribute joins stream 0 with the given format. Position may change the vertex count.
        void WriteAttribute(VertexAttribute a, VertexAttributeFormat format, int dimension, int count, Func<int, Vector4> value)
        {
            int i = Find(a);
            // A normals, UVs or colours array whose length differs from the vertex count throws
            // here, whereas Unity logs an error and leaves the mesh unchanged.
            if (a != VertexAttribute.Position && count != _vertexCount)
                throw new ArgumentException($"Mesh.{a}: {count} values for {_vertexCount} vertices");
            if (i < 0 || _attrs[i].dimension != dimension || count != _vertexCount)
            {
                var attrs = _attrs.Where(x => x.attribute != a).ToList();
                attrs.Add(i < 0 || _attrs[i].dimension != dimension ? new VertexAttributeDescriptor(a, format, dimension) : _attrs[i]);
                Relayout(attrs.ToArray(), count);
                i = Find(a);
            }
            var d = _attrs[i];
            int offset = GetVertexAttributeOffset(a), stride = GetVertexBufferStride(d.stream), size = FormatSize(d.format);
            for (int v = 0; v < count; v++)
            {
                var x = value(v);
                for (int c = 0; c < d.dimension; c++) Write(_streams[d.stream], v * stride + offset + c * size, d.format, x[c]);
            }
        }

        public Vector3[] vertices { get => ReadAttribute(VertexAttribute.Position).Select(v => (Vector3)v).ToArray(); set => SetVertices(value); }
        public Vector3[] normals { get => ReadAttribute(VertexAttribute.Normal).Select(v => (Vector3)v).ToArray(); set => WriteAttribute(VertexAttribute.Normal, VertexAttributeFormat.Float32, 3, value.Length, v => value[v]); }
        public Vector2[] uv { get => ReadAttribute(VertexAttribute.TexCoord0).Select(v => (Vector2)v).ToArray(); set => WriteAttribute(VertexAttribute.TexCoord0, VertexAttributeFormat.Float32, 2, value.Length, v => value[v]); }
        public Color[] colors { get => ReadAttribute(VertexAttribute.Color).Select(v => (Color)v).ToArray(); set => WriteAttribute(VertexAttribute.Color, VertexAttributeFormat.Float32, 4, value.Length, v => value[v]); }
        public Color32[] colors32 { get => colors.Select(c => (Color32)c).ToArray(); set => SetColors(value.ToList()); }

        public void SetVertices(IList<Vector3> inVertices) => WriteAttribute(VertexAttribute.Position, VertexAttributeFormat.Float32, 3, inVertices.Count, v => inVertices[v]);
        public void SetColors(List<Color32> inColors) => WriteAttribute(VertexAttribute.Color, VertexAttributeFormat.UNorm8, 4, inColors.Count, v => (Color)inColors[v]);
        /// <summary>
        /// Channel is added to TexCoord0 without a range check, so a channel above 7 lands on
        /// BlendWeight or BlendIndices, where Unity accepts only channels 0 to 7.
        /// </summary>
        public void SetUVs(int channel, List<Vector2> uvs) => WriteAttribute(VertexAttribute.TexCoord0 + channel, VertexAttributeFormat.Float32, 2, uvs.Count, v => uvs[v]);
        public void SetUVs(int channel, List<Vector3> uvs) => WriteAttribute(VertexAttribute.TexCoord0 + channel, VertexAttributeFormat.Float32, 3, uvs.Count, v => uvs[v]);

        // ---- indices and sub-meshes ----
        public void SetIndexBufferParams(int indexCount, IndexFormat format)
        {
            Array.Resize(ref _indices, indexCount);
            _indexFormat = format;
        }

        public void SetIndexBufferData<T>(T[] data, int dataStart, int meshBufferStart, int count, MeshUpdateFlags flags = MeshUpdateFlags.Default) where T : struct
        {
            var bytes = MemoryMarshal.AsBytes(data.AsSpan(dataStart, count));
            int size = _indexFormat == IndexFormat.UInt16 ? 2 : 4, first = meshBufferStart * Marshal.SizeOf<T>() / size, n = bytes.Length / size;
            if (first + n > _indices.Length) throw new ArgumentException("SetIndexBufferData: data exceeds the index buffer");
            for (int k = 0; k < n; k++)
                _indices[first + k] = size == 2 ? BitConverter.ToUInt16(bytes.Slice(k * 2, 2)) : BitConverter.ToUInt32(bytes.Slice(k * 4, 4));
        }

        public GraphicsBuffer GetIndexBuffer()
        {
            int size = _indexFormat == IndexFormat.UInt16 ? 2 : 4;
            var bytes = new byte[_indices.Length * size];
            for (int k = 0; k < _indices.Length; k++)
                if (size == 2) BitConverter.TryWriteBytes(bytes.AsSpan(k * 2), (ushort)_indices[k]);
                else BitConverter.TryWriteBytes(bytes.AsSpan(k * 4), _indices[k]);
            // Built from a copy of the indices, so writes to it do not reach the mesh, whereas
            // Unity's returned buffer is the mesh's own GPU index buffer.
            return new GraphicsBuffer(GraphicsBuffer.Target.Index, size, bytes);
        }

        SubMeshDescriptor Sub(int submesh) => submesh >= 0 && submesh < _subs.Count ? _subs[submesh] : throw new IndexOutOfRangeException($"Sub-mesh {submesh} out of range");
        public SubMeshDescriptor GetSubMesh(int index) => Sub(index);
        public MeshTopology GetTopology(int submesh) => Sub(submesh).topology;
        public uint GetIndexCount(int submesh) => (uint)Sub(submesh).indexCount;
        public uint GetIndexStart(int submesh) => (uint)Sub(submesh).indexStart;
        public uint GetBaseVertex(int submesh) => (uint)Sub(submesh).baseVertex;

        public void SetSubMesh(int index, SubMeshDescriptor desc, MeshUpdateFlags flags = MeshUpdateFlags.Default)
        {
            Sub(index);
            if (desc.indexStart < 0 || desc.indexStart + desc.indexCount > _indices.Length) throw new ArgumentException("Sub-mesh index range exceeds the index buffer");
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0 && desc.indexCount > 0)
            {
                var used = _indices.Skip(desc.indexStart).Take(desc.indexCount).Select(i => (int)i + desc.baseVertex).ToArray();
                desc.firstVertex = used.Min(); desc.vertexCount = used.Max() - desc.firstVertex + 1;
                desc.bounds = BoundsOf(used);
            }
            _subs[index] = desc;
            if ((flags & MeshUpdateFlags.DontRecalculateBounds) == 0) RecalculateBounds();
        }

        public int[] GetIndices(int submesh, bool applyBaseVertex = true)
        {
            var d = Sub(submesh);
            int add = applyBaseVertex ? d.baseVertex : 0;
            return _indices.Skip(d.indexStart).Take(d.indexCount).Select(i => (int)i + add).ToArray();
        }
        public int[] GetTriangles(int submesh) => GetTopology(submesh) == MeshTopology.Triangles ? GetIndices(submesh) : Array.Empty<int>();

        public int[] triangles
        {
            get => Enumerable.Range(0, _subs.Count).SelectMany(GetTriangles).ToArray();
            set { subMeshCount = 1; SetIndices(value, MeshTopology.Triangles, 0); }
        }

        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);

        // Replaces one sub-mesh's indices; the index buffer is rebuilt with the sub-meshes back to back.
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            Sub(submesh);
            if (indices.Any(i => i < 0 || i + baseVertex >= _vertexCount)) throw new ArgumentException("Mesh indices reference out of bounds vertices");
            var parts = Enumerable.Range(0, _subs.Count).Select(s => s == submesh ? indices.Select(i => (uint)i).ToArray() : _indices.Skip(_subs[s].indexStart).Take(_subs[s].indexCount).ToArray()).ToList();
            _indices = parts.SelectMany(p => p).ToArray();
            if (_indices.Any(i => i > ushort.MaxValue) && _indexFormat == IndexFormat.UInt16) throw new ArgumentException("Indices exceed the 16-bit index format");
            int start = 0;
            for (int s = 0; s < _subs.Count; s++)
            {
                var d = _subs[s];
                if (s == submesh) d = new SubMeshDescriptor(start, parts[s].Length, topology) { baseVertex = baseVertex };
                else d.indexStart = start;
                _subs[s] = d;
                start += parts[s].Length;
            }
            if (calculateBounds) RecalculateBounds();
        }

        Bounds BoundsOf(IEnumerable<int> vertexIds)
        {
            var p = ReadAttribute(VertexAttribute.Position);
            bool any = false; Vector3 min = default, max = default;
            foreach (int v in vertexIds)
            {
                if (v < 0 || v >= p.Length) continue;
                Vector3 x = p[v];
                min = any ? Vector3.Min(min, x) : x; max = any ? Vector3.Max(max, x) : x; any = true;
            }
            var b = new Bounds();
            b.SetMinMax(min, max);
            return b;
        }

        public void RecalculateBounds() => bounds = BoundsOf(Enumerable.Range(0, _vertexCount));

        // Area-weighted face normals summed per vertex over the triangle sub-meshes.
        public void RecalculateNormals()
        {
            var p = ReadAttribute(VertexAttribute.Position);
            var n = new Vector3[_vertexCount];
            var t = triangles;
            for (int k = 0; k + 2 < t.Length; k += 3)
            {
                Vector3 a = p[t[k]], b = p[t[k + 1]], c = p[t[k + 2]];
                var f = Vector3.Cross(b - a, c - a);
                n[t[k]] += f; n[t[k + 1]] += f; n[t[k + 2]] += f;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        internal void CopyFrom(Mesh source)
        {
            _attrs = source._attrs; _vertexCount = source._vertexCount; _indexFormat = source._indexFormat; bounds = source.bounds;
            _streams = source._streams.Select(x => (byte[])x.Clone()).ToArray();
            _indices = (uint[])source._indices.Clone();
            _subs.Clear(); _subs.AddRange(source._subs);
            _bindposes = source._bindposes;
        }
        internal override Object CloneCopy()
        {
            var copy = (Mesh)base.CloneCopy();
            copy._subs = new List<SubMeshDescriptor>();
            copy.CopyFrom(this);
            return copy;
        }

        /// <summary>
        /// Nothing is uploaded in this stub; only the readable flag changes. Unity sends the data
        /// to the GPU and, with the flag set, frees the CPU copy.
        /// </summary>
        public void UploadMeshData(bool markNoLongerReadable) { if (markNoLongerReadable) isReadable = false; }
        /// <summary>
        /// Does nothing here, while Unity marks the mesh for frequent updates.
        /// </summary>
        public void MarkDynamic() { }

        public void Clear(bool keepVertexLayout = true)
        {
            Relayout(keepVertexLayout ? _attrs : Array.Empty<VertexAttributeDescriptor>(), 0);
            _indices = Array.Empty<uint>();
            _subs.Clear(); _subs.Add(new SubMeshDescriptor(0, 0));
            bounds = default;
        }
    }
}
