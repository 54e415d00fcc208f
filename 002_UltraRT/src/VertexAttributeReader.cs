/*
 * Decodes one attribute per vertex from an interleaved raw vertex byte array, as 32-bit floats or
 * 16-bit halves.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed class VertexAttributeReader
    {
        private readonly byte[] _data;
        private readonly int _stride, _offset, _dim;
        private readonly bool _half;

        public VertexAttributeReader(byte[] data, int stride, int offset, int dim, bool half)
        {
            _data = data;
            _stride = stride;
            _offset = offset;
            _dim = dim;
            _half = half;
        }

        public Vector4 Read4(int v)
        {
            var r = Vector4.zero;
            // Vertex 2 with stride 32 and offset 12 starts at byte 76; components beyond _dim, or
            // past four, stay zero.
            int p = v * _stride + _offset;
            for (int c = 0; c < _dim && c < 4; c++)
                r[c] = _half
                    ? Mathf.HalfToFloat(BitConverter.ToUInt16(_data, p + c * 2))
                    : BitConverter.ToSingle(_data, p + c * 4);
            return r;
        }
    }
}
