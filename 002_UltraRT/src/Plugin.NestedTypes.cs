/*
 * Nested helper types for the plugin. Most are bare field holders with no behaviour of their own.
 * CensusRow carries JSON attributes for Newtonsoft serialization, and LightResolved can turn its
 * non-default values into a LightPolicy string. SkyTable has the real logic. Update is called with
 * the current sky texture and tint and asks for a rebuild when either changes. Request queues a
 * blit, mip generation and an async GPU readback, and OnReadback turns the reduced image into an
 * alias table in a compute buffer. Buffer serves a one-cell flat buffer until that table exists.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;
using Newtonsoft.Json;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;


namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        private sealed class GlowPart
        {
            public SkinnedMeshRenderer Source;
            public Func<bool> Visible;
            public Transform Bone;
            public Vector3 Local, LocalNormal;
            public float Radius;
            public Vector3 Power;
            public bool Lit;
            public int Id;
            public string Name;
        }

        private sealed class GlowInfo
        {
            public bool Ok;
            public Vector3 Centre, Normal, Power;
            public float Radius;
            public int BoneIndex;
        }

        private sealed class HandedLight
        {
            public LightRule Rule;
            public int Parts;
            public bool Baked;
            public readonly List<object> Keys = new List<object>();
            public readonly List<KeyValuePair<Transform, string>> ObjectParts = new List<KeyValuePair<Transform, string>>();
        }

        private sealed class PartTint
        {
            public Vector3 Sum;
            public float Weight;
            /// <summary>
            /// Min starts above and Max below every component in the range -9 to 9, so a running
            /// min/max update replaces each of them on the first such sample.
            /// </summary>
            public Vector3 Min = Vector3.one * 9, Max = Vector3.one * -9;
            public readonly HashSet<Material> Sources = new HashSet<Material>();
            public readonly HashSet<Renderer> Renderers = new HashSet<Renderer>();
        }

        private sealed class LightResolved
        {
            public string Class = "other", Rule = "";
            /// <summary>
            /// The multipliers start at 1 and Color at white, the values PolicyText treats as no
            /// change.
            /// </summary>
            public float Intensity = 1, Range = 1, Reach = 1, Medium = 1, Toggle = 1;
            public Vector3 Color = Vector3.one;
            public bool Surfaces = true;
            public LightOverrideEntry Entry;
            public bool Disabled;
            public bool? Shadows;
            public bool Changes;
            public LightRule RuleObject;
            public string Handed;
            public float HandedLinear, HandedFull = -1;
            /// <summary>
            /// Only values that differ from their defaults are set; the rest stay null. For
            /// example, Intensity 2 with everything else default sets only Intensity. Surfaces is
            /// emitted only when false, Disabled only when true, and Shadows is passed through as
            /// it is.
            /// </summary>
            public string PolicyText() => new LightPolicy
            {
                Intensity = Intensity == 1 ? (float?)null : Intensity,
                Range = Range == 1 ? (float?)null : Range,
                Reach = Reach == 1 ? (float?)null : Reach,
                Medium = Medium == 1 ? (float?)null : Medium,
                Color = Color != Vector3.one ? new[] { Color.x, Color.y, Color.z } : null,
                Surfaces = Surfaces ? (bool?)null : false,
                Shadows = Shadows,
                Disabled = Disabled ? (bool?)true : null
            }.ToString();
        }

        private sealed class CensusRow
        {
            [JsonProperty("path")] public string Path;
            [JsonProperty("pos")] public float[] Pos;
            [JsonProperty("type")] public string Type;
            /// <summary>
            /// Dir, Angle, Entry, Fixture and Handover are left out of the JSON when null. The
            /// other fields are always written, even when null.
            /// </summary>
            [JsonProperty("dir", NullValueHandling = NullValueHandling.Ignore)] public float[] Dir;
            [JsonProperty("angle", NullValueHandling = NullValueHandling.Ignore)] public float? Angle;
            [JsonProperty("range")] public float Range;
            [JsonProperty("intensity")] public float Intensity;
            [JsonProperty("color")] public float[] Color;
            [JsonProperty("active")] public bool Active;
            [JsonProperty("class")] public string Class;
            [JsonProperty("rule")] public string Rule;
            [JsonProperty("policy")] public string Policy;
            [JsonProperty("entry", NullValueHandling = NullValueHandling.Ignore)] public string Entry;
            [JsonProperty("fixture", NullValueHandling = NullValueHandling.Ignore)] public string[] Fixture;
            [JsonProperty("handover", NullValueHandling = NullValueHandling.Ignore)] public string Handover;
        }

        private sealed class LightInfo
        {
            public Light Light;
            public string Path, Class, Fix, Note;
            public float Confidence;
            public LightOverrideEntry Entry;
            public readonly List<string> Tags = new List<string>();
        }

        private sealed class FitLight
        {
            public string Key, Path, Name, Type;
            public Vector3 Pos, Contribution;
        }

        private sealed class FitPose
        {
            public string Name;
            public Vector3 Base, Game, BaseEnd, BaseStart, DispRt, DispGame, Target;
            public List<FitLight> Lights = new List<FitLight>();
        }

        private sealed class EditTarget
        {
            public Light Light;
            public LightAddEntry Added;
            public bool IsAdded => Added != null;
        }

        private sealed class MotionRecord
        {
            /// <summary>
            /// Sum and Cnt are parallel arrays of the length given to the constructor.
            /// </summary>
            public readonly double[] Sum;
            public readonly long[] Cnt;
            public double BlockSum;
            public long Blocks, Considered, MaskedOut, Clipped;
            public double VmSum, VmBlockSum;
            public long VmCnt, VmBlocks, VmClipped;

            public MotionRecord(int n)
            {
                Sum = new double[n];
                Cnt = new long[n];
            }

            /// <summary>
            /// Divides the summed Sum by the summed Cnt over every slot except index 5, and returns
            /// 0 when no counts were recorded. Example: Sum {2,4} and Cnt {1,3} give 6/4 = 1.5.
            /// With fewer than six slots nothing is skipped.
            /// </summary>
            public double SurfaceMse
            {
                get
                {
                    double total = 0;
                    long count = 0;
                    for (int i = 0; i < Sum.Length; i++)
                    {
                        if (i == 5) continue;
                        total += Sum[i];
                        count += Cnt[i];
                    }
                    return count > 0 ? total / count : 0;
                }
            }
        }

        private sealed class AnimSnap
        {
            public Animator animator;
            public int[] hash;
            public float[] time;
            public AnimatorControllerParameter[] pars;
            public float[] values;
        }

        private sealed class SkyTable
        {
            /// <summary>
            /// Mip 3 of the 512x256 render target is 64x32, which matches W and H; OnReadback
            /// rejects any other size.
            /// </summary>
            const int W = 64, H = 32, Mip = 3;
            ComputeBuffer _table, _flat;
            bool _built;
            RenderTexture _rt;
            Texture _source;
            Color _tint;
            bool _pending;
            int _requestId;

            /// <summary>
            /// Returns the one-cell flat buffer until a full table has been built and Width equals
            /// W, so callers always get a valid buffer.
            /// </summary>
            public ComputeBuffer Buffer => _built && Width == W ? _table : _flat;
            public int Width { get; private set; }
            public int Height { get; private set; }
            public string LastBuild = "none";

            public SkyTable()
            {
                // Each cell takes 16 bytes, four uints, matching the layout BuildAlias packs.
                _table = new ComputeBuffer(W * H, 16);
                _flat = new ComputeBuffer(1, 16);
                // The flat cell is probability 1, index and alias 0 (the cell aliases itself), and
                // both stored probabilities 1.
                _flat.SetData(new uint[] { Bits(1f), 0u, Bits(1f), Bits(1f) });
            }

            /// <summary>
            /// Reinterprets the float's bits as a uint so floats can sit in the uint-packed buffer.
            /// </summary>
            static uint Bits(float f) => BitConverter.ToUInt32(BitConverter.GetBytes(f), 0);

            /// <summary>
            /// Width and Height are 0 when the sky is not wanted, or when there is no texture and
            /// the flat colour is nearly black. They are 1 for a flat colour or while the first
            /// table is pending, and W by H once built. A texture or tint change that arrives
            /// during a pending readback still differs from _source, so a later call requests it.
            /// An older built table stays in use until then.
            /// </summary>
            public void Update(CommandBuffer cmd, Texture tex, Color tint, Color flat, bool wanted)
            {
                if (!wanted) { Width = Height = 0; return; }
                if (tex == null)
                {
                    bool any = flat.r + flat.g + flat.b > 0.0001f;
                    Width = Height = any ? 1 : 0;
                    return;
                }
                if ((tex != _source || tint != _tint) && !_pending) Request(cmd, tex, tint);
                Width = _built ? W : 1;
                Height = _built ? H : 1;
            }

            void Request(CommandBuffer cmd, Texture tex, Color tint)
            {
                // The target is created lazily once and reused. It is a linear half-float texture
                // whose mips are generated explicitly by GenerateMips.
                if (_rt == null)
                {
                    _rt = new RenderTexture(512, 256, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
                    {
                        useMipMap = true,
                        autoGenerateMips = false,
                        filterMode = FilterMode.Bilinear,
                        wrapMode = TextureWrapMode.Repeat,
                        name = "UltraRT SkyTable"
                    };
                    _rt.Create();
                }
                _source = tex;
                _tint = tint;
                _pending = true;
                // The id is captured in the callback so that a readback superseded by a newer
                // request is ignored.
                int id = ++_requestId;
                cmd.Blit(tex, new RenderTargetIdentifier(_rt));
                cmd.GenerateMips(_rt);
                cmd.RequestAsyncReadback(_rt, Mip, TextureFormat.RGBAFloat, r => OnReadback(r, id, tint, tex.name));
            }

            void OnReadback(AsyncGPUReadbackRequest r, int id, Color tint, string name)
            {
                // _pending is cleared before any check, so a stale or failed readback does not
                // block later requests. A failure leaves the previous table and _built unchanged.
                _pending = false;
                // _table is null after Dispose, so a callback arriving late does nothing.
                if (id != _requestId || _table == null) return;
                if (r.hasError || r.width != W || r.height != H)
                {
                    LastBuild = string.Format("readback failed ({0}x{1})", r.width, r.height);
                    return;
                }

                NativeArray<Vector4> texels = r.GetData<Vector4>(0);
                var weights = new double[W * H];
                double total = 0;
                for (int y = 0; y < H; y++)
                {
                    // Solid angle of one cell in row y of an equirectangular map whose rows run
                    // from -90 to +90 degrees: 2π/W times the difference of the sines of the row's
                    // edges. Row 16 spans 0 to π/32, giving about 0.0982 × 0.0980 ≈ 0.0096 sr.
                    // Over all cells this sums to 4π.
                    double solid = 2 * Math.PI / W * (Math.Sin(((y + 1.0) / H - 0.5) * Math.PI) - Math.Sin((y / (double)H - 0.5) * Math.PI));
                    for (int x = 0; x < W; x++)
                    {
                        Vector4 t = texels[y * W + x];
                        // Rec. 709 luminance of the tinted texel with each channel raised to the
                        // power 2.2. Negative channels are clamped to 0 and NaN becomes 0, so no
                        // weight can be negative or NaN.
                        double lum = 0.2126 * Math.Pow(Math.Max(0f, t.x * tint.r), 2.2)
                                   + 0.7152 * Math.Pow(Math.Max(0f, t.y * tint.g), 2.2)
                                   + 0.0722 * Math.Pow(Math.Max(0f, t.z * tint.b), 2.2);
                        weights[y * W + x] = (double.IsNaN(lum) ? 0 : lum) * solid;
                        total += weights[y * W + x];
                    }
                }
                // The negated test also catches a NaN total. An all-black or invalid image falls
                // back to uniform weights.
                if (!(total > 0))
                {
                    for (int i = 0; i < weights.Length; i++) weights[i] = 1;
                    total = weights.Length;
                }

                // The floor spreads 2% of the total over the sphere by solid angle, so every cell
                // keeps a nonzero chance of being sampled. Example: total 100 adds 2 overall,
                // giving sum 102.
                double floor = 0.02 * total / (4 * Math.PI);
                double sum = 0;
                for (int y = 0; y < H; y++)
                {
                    double solid = 2 * Math.PI / W * (Math.Sin(((y + 1.0) / H - 0.5) * Math.PI) - Math.Sin((y / (double)H - 0.5) * Math.PI));
                    for (int x = 0; x < W; x++)
                    {
                        weights[y * W + x] += floor * solid;
                        sum += weights[y * W + x];
                    }
                }

                // The table is uploaded before _built is set, so Buffer never hands out an
                // unfilled table.
                _table.SetData(BuildAlias(weights, sum));
                _built = true;

                int brightest = 0;
                for (int i = 1; i < weights.Length; i++)
                    if (weights[i] > weights[brightest]) brightest = i;
                double upper = 0;
                // Rows from H/2 upward hold positive elevations, so this sums the share of light
                // above the horizon.
                for (int i = W * H / 2; i < weights.Length; i++) upper += weights[i];

                // The elevation is computed from the brightest cell's row centre. Example: row 31
                // gives (31.5/32 - 0.5) × 180 ≈ 87 degrees.
                LastBuild = string.Format(CultureInfo.InvariantCulture,
                    "'{0}' {1}x{2}, upper hemisphere {3:P0} of the light, brightest cell at elevation {4:F0} deg",
                    name, W, H, upper / sum, ((brightest / W + 0.5) / H - 0.5) * 180);
            }

            /// <summary>
            /// Builds an alias table with Vose's method. The weights are scaled so their mean is 1,
            /// and each cell below 1 is paired with one above 1 that donates its shortfall.
            /// Example: weights {1,3} scale to {0.5,1.5}. Cell 0 gets prob 0.5 with alias 1, and
            /// cell 1 drops to exactly 1. Under standard alias sampling the cells are then picked
            /// 1/4 and 3/4 of the time.
            /// </summary>
            static uint[] BuildAlias(double[] w, double total)
            {
                int n = w.Length;
                var prob = new double[n];
                var alias = new int[n];
                var scaled = new double[n];
                var small = new Stack<int>();
                var large = new Stack<int>();
                for (int i = 0; i < n; i++)
                {
                    scaled[i] = w[i] / total * n;
                    alias[i] = i;
                    (scaled[i] < 1 ? small : large).Push(i);
                }
                while (small.Count > 0 && large.Count > 0)
                {
                    int s = small.Pop();
                    int l = large.Pop();
                    prob[s] = scaled[s];
                    alias[s] = l;
                    scaled[l] = scaled[l] + scaled[s] - 1;
                    (scaled[l] < 1 ? small : large).Push(l);
                }
                // Leftover cells on either stack are kept whole with probability 1 and alias
                // themselves.
                while (large.Count > 0)
                {
                    int l = large.Pop();
                    prob[l] = 1;
                    alias[l] = l;
                }
                while (small.Count > 0)
                {
                    int s = small.Pop();
                    prob[s] = 1;
                    alias[s] = s;
                }

                var packed = new uint[n * 4];
                for (int i = 0; i < n; i++)
                {
                    packed[i * 4] = Bits((float)prob[i]);
                    // The index and alias share one uint at 16 bits each, which fits the 2048
                    // cells of this table.
                    packed[i * 4 + 1] = (uint)(i | alias[i] << 16);
                    // Slots 2 and 3 hold the normalized probability of the cell and of its alias.
                    packed[i * 4 + 2] = Bits((float)(w[i] / total));
                    packed[i * 4 + 3] = Bits((float)(w[alias[i]] / total));
                }
                return packed;
            }

            public void Dispose()
            {
                _table?.Release();
                _table = null;
                _flat?.Release();
                _flat = null;
                if (_rt != null)
                {
                    _rt.Release();
                    _rt = null;
                }
            }
        }

        private sealed class SgWindow
        {
            public MeshRenderer Renderer;
            public string Path, Material;
            public Mesh BakeMesh, SourceMesh;
            public int SourceSub;
            public Matrix4x4 ToWorld;
            public Texture Tex;
            public Vector4 TexSt;
            public Color Color;
            public bool Atlas;
            public Vector3 Centre, U, V, Normal, Dir;
            public float HalfW, HalfH;
            public int Slice;
            public string Key;
            public bool Baker;
            public Vector3 N0;
            public float Facing;
            public bool Decided, Dead;
            public string Tag;
            public int Tris;
            public string How;
            /// <summary>
            /// True only when the renderer still exists, is enabled and its GameObject is active in
            /// the hierarchy.
            /// </summary>
            public bool Live => Renderer != null && Renderer.enabled && Renderer.gameObject.activeInHierarchy;
        }

        private sealed class SgMeshData
        {
            /// <summary>
            /// Raw vertex bytes per stream. PS, PO and PF give the position's stream, byte offset
            /// and format, and US, UO and UF do the same for the UV. US of -1 means there is no UV.
            /// </summary>
            public byte[][] Streams;
            public int[] Strides;
            public VertexAttributeDescriptor[] Attrs;
            public uint[] Idx;
            public int VertexCount;
            public int PS, PO;
            public VertexAttributeFormat PF;
            public int US = -1, UO;
            public VertexAttributeFormat UF;

            /// <summary>
            /// Byte offset = v × stream stride + attribute offset, e.g. stride 32, offset 24,
            /// vertex 3 → 120. Half and float32 UVs are decoded; any other format, or a missing UV,
            /// gives zero.
            /// </summary>
            public Vector2 Uv(int v)
            {
                if (US < 0) return Vector2.zero;
                byte[] s = Streams[US];
                int o = v * Strides[US] + UO;
                if (UF == VertexAttributeFormat.Float16)
                    return new Vector2(Mathf.HalfToFloat(BitConverter.ToUInt16(s, o)), Mathf.HalfToFloat(BitConverter.ToUInt16(s, o + 2)));
                if (UF == VertexAttributeFormat.Float32)
                    return new Vector2(BitConverter.ToSingle(s, o), BitConverter.ToSingle(s, o + 4));
                return Vector2.zero;
            }

            /// <summary>
            /// Float16 positions are decoded as halves; every other format is read as three float32
            /// values.
            /// </summary>
            public Vector3 Position(int v)
            {
                byte[] s = Streams[PS];
                int o = v * Strides[PS] + PO;
                if (PF == VertexAttributeFormat.Float16)
                    return new Vector3(Mathf.HalfToFloat(BitConverter.ToUInt16(s, o)), Mathf.HalfToFloat(BitConverter.ToUInt16(s, o + 2)), Mathf.HalfToFloat(BitConverter.ToUInt16(s, o + 4)));
                return new Vector3(BitConverter.ToSingle(s, o), BitConverter.ToSingle(s, o + 4), BitConverter.ToSingle(s, o + 8));
            }
        }

        private sealed class VmSkin
        {
            public GraphicsBuffer prev, cur;
            public int bytes, stride, posOffset, vertexCount;
            public uint copiedFrame;
            public bool logged;
        }
    }
}
