using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraRT.Cinematics
{
    /// <summary>
    /// The spline through the keys, pure math (no engine state).
    ///
    /// Three things the raw keys get wrong, fixed here:
    ///  1. Tangents. A Catmull-Rom segment needs its neighbours; at the ends and next
    ///     to a cut, a mirrored phantom point stands in for the missing one.
    ///  2. Constant speed. Parameter time is not arc length, so uniform-in-time keys
    ///     accelerate through corners. Each segment carries an arc-length table and
    ///     travels at equal spacing in real distance.
    ///  3. Shortest-path quaternion splines (squad). Each key is flipped into the
    ///     hemisphere of its predecessor so rotations do not take the long way round.
    ///     Cut segments break the q / -q continuity chain.
    /// </summary>
    public sealed class CineSpline
    {
        public float DefaultFov = 105f;

        public float Duration { get; }
        public int Count { get { return _k.Count; } }
        public float KeyTime(int i)
        {
            // The index is clamped, and an empty path reports 0.
            return _k.Count == 0 ? 0f : _start[Mathf.Clamp(i, 0, _k.Count - 1)];
        }

        private readonly List<CineKey> _k;
        private readonly float[] _start;
        private readonly Quaternion[] _q;       // per-key rotation, continuity-chained
        private readonly Quaternion[] _a;       // per-key squad inner control point
        private readonly float[][] _arc;        // per segment: cumulative distance per sample
        private const int ArcSteps = 48;

        public CineSpline(List<CineKey> keys, float defaultFov)
        {
            _k = keys ?? throw new ArgumentNullException("keys");
            DefaultFov = defaultFov;
            int n = _k.Count;

            // Key start times accumulate the durations of the keys before them, and the last key's
            // Duration is never used. For example, durations 2, 3, 4, x give starts 0, 2, 5, 9 and
            // Duration 9.
            _start = new float[Math.Max(1, n)];
            float t = 0f;
            for (int i = 0; i < n; i++)
            {
                _start[i] = t;
                if (i < n - 1) t += Mathf.Max(0.05f, _k[i].Duration);
            }
            Duration = t;

            // Rotation chain: flip each key to the hemisphere of its predecessor so
            // neither squad nor the linear lerp takes the long way round.
            _q = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                Quaternion q = CineKey.Normalize(_k[i].Rot);
                // The key after a cut keeps its stored sign, so the rotation chain restarts there.
                if (i > 0 && !IsCut(i - 1) && Dot(_q[i - 1], q) < 0f) q = Neg(q);
                _q[i] = q;
            }
            // Squad control points. Degenerate neighbourhoods fall back to the key
            // itself, which reduces squad to a plain rotation spline there.
            _a = new Quaternion[n];
            for (int i = 0; i < n; i++)
            {
                int p = Prev(i), nx = Next(i);
                // At path ends and beside cuts there is no neighbour on one side, so the control
                // point equals the key.
                if (p == i || nx == i) { _a[i] = _q[i]; continue; }
                Quaternion inv = Quaternion.Inverse(_q[i]);
                Quaternion lp = _q[p], ln = _q[nx];
                // a_i = q_i * exp(-(log(q_i^-1 q_prev) + log(q_i^-1 q_next)) / 4), which keeps the
                // angular velocity continuous through key i.
                Quaternion sum = Add(Log(inv * lp), Log(inv * ln));
                _a[i] = CineKey.Normalize(_q[i] * Exp(Scale(sum, -0.25f)));
            }

            // There are n-1 segments, each sampled with 48 chords. len[0] is 0 and len[ArcSteps]
            // is the segment length.
            _arc = new float[Math.Max(0, n - 1)][];
            for (int s = 0; s < n - 1; s++)
            {
                var len = new float[ArcSteps + 1];
                Vector3 last = SegmentPosition(s, 0f);
                for (int i = 1; i <= ArcSteps; i++)
                {
                    Vector3 p = SegmentPosition(s, i / (float)ArcSteps);
                    len[i] = len[i - 1] + Vector3.Distance(last, p);
                    last = p;
                }
                _arc[s] = len;
            }
        }

        /// <summary>Arc length of segment s (world units), for speed reporting.</summary>
        public float SegmentLength(int s) { return s >= 0 && s < _arc.Length ? _arc[s][ArcSteps] : 0f; }

        private bool IsCut(int seg)
        {
            return seg >= 0 && seg < _k.Count - 1 && _k[seg].EaseMode == CineEase.Cut;
        }
        private int Prev(int i) { return i <= 0 || IsCut(i - 1) ? i : i - 1; }
        private int Next(int i) { return i >= _k.Count - 1 || IsCut(i) ? i : i + 1; }

        public CineSample Sample(float t)
        {
            int n = _k.Count;
            if (n == 0) return new CineSample { Rotation = Quaternion.identity, Fov = DefaultFov };
            // Before the start, or with a single key, the path returns the first key exactly, with
            // no spline evaluation.
            if (n == 1 || t <= 0f) return KeySample(0);
            if (t >= Duration) return KeySample(n - 1);

            int s = Segment(t);
            // This uses the same 0.05 floor as the start-time table, so raw reaches 1 exactly at
            // the next key's start.
            float dt = Mathf.Max(0.05f, _k[s].Duration);
            float raw = Mathf.Clamp01((t - _start[s]) / dt);

            CineEase ease = _k[s].EaseMode;
            if (ease == CineEase.Cut) return KeySample(s);       // instant, held to its end

            float g = Ease(ease, raw);                           // retimes profile + rotation
            float u = ArcToParam(s, g);                          // retimes position only
            return new CineSample
            {
                Position = SegmentPosition(s, u),
                Rotation = Squad(s, g),
                Fov = SegmentFov(s, g),
            };
        }

        public CineSample KeySample(int i)
        {
            // This needs at least one key. Sample returns before calling it when the list is
            // empty.
            CineKey k = _k[Mathf.Clamp(i, 0, _k.Count - 1)];
            return new CineSample
            {
                Position = k.Pos,
                Rotation = CineKey.Normalize(k.Rot),
                Fov = k.Fov > 1f ? k.Fov : DefaultFov,
            };
        }

        /// <summary>Segment containing t, by binary search over the key start times.</summary>
        public int Segment(float t)
        {
            int n = _k.Count;
            if (n < 2) return 0;
            // The search finds the last segment whose start is <= t, so a time on a boundary
            // belongs to the later segment. For starts 0, 2, 5, t = 2 gives segment 1.
            int lo = 0, hi = n - 2;
            while (lo < hi)
            {
                // Rounding mid upward keeps the loop moving when hi = lo + 1.
                int mid = (lo + hi + 1) / 2;
                if (_start[mid] <= t) lo = mid; else hi = mid - 1;
            }
            return lo;
        }

        public static float Ease(CineEase e, float f)
        {
            switch (e)
            {
                case CineEase.Smooth: return f * f * (3f - 2f * f);        // smoothstep
                case CineEase.In:     return f * f;
                case CineEase.Out:    return 1f - (1f - f) * (1f - f);
                // Sample returns before easing a cut segment. This value only holds a caller at
                // the segment's first key.
                case CineEase.Cut:    return 0f;
                default:              return f;
            }
        }

        /// <summary>Map eased time f in [0,1] to position parameter via the arc table.</summary>
        private float ArcToParam(int s, float frac)
        {
            float[] len = _arc[s];
            float total = len[ArcSteps];
            // A segment with zero length has nothing to equalise, so eased time is used directly.
            if (total < 1e-4f) return frac;
            float target = frac * total;
            int lo = 0, hi = ArcSteps;
            while (hi - lo > 1)
            {
                int mid = (lo + hi) / 2;
                // This finds the first table entry >= target, then interpolates within that chord.
                // Halfway between len[10] and len[11] gives u = 10.5 / 48.
                if (len[mid] < target) lo = mid; else hi = mid;
            }
            float a = len[hi] - len[lo];
            float lerp = a > 1e-6f ? (target - len[lo]) / a : 0f;
            return (lo + lerp) / ArcSteps;
        }

        /// <summary>
        /// Centripetal Catmull-Rom (alpha 0.5), evaluated with the Barry/Goldman pyramid.
        /// Centripetal is picked because the uniform form overshoots and self-intersects
        /// at large positional gaps between keys.
        /// </summary>
        private Vector3 SegmentPosition(int s, float u)
        {
            Vector3 p1 = _k[s].Pos, p2 = _k[s + 1].Pos;
            int pp = Prev(s), nn = Next(s + 1);
            // A missing neighbour is replaced by the reflection 2*p1 - p2 (or 2*p2 - p1), so the
            // end tangent points along the segment itself.
            Vector3 p0 = pp == s ? p1 + (p1 - p2) : _k[pp].Pos;
            Vector3 p3 = nn == s + 1 ? p2 + (p2 - p1) : _k[nn].Pos;

            // A segment with coincident keys holds position. Its knot intervals would all sit at
            // the 0.001 floor.
            if ((p2 - p1).sqrMagnitude < 1e-8f) return p1;   // coincident keys

            const float t0 = 0f;
            float t1 = t0 + Knot(p0, p1);
            float t2 = t1 + Knot(p1, p2);
            float t3 = t2 + Knot(p2, p3);
            float t = Mathf.Lerp(t1, t2, u);

            Vector3 a1 = Lerp(p0, p1, t0, t1, t);
            Vector3 a2 = Lerp(p1, p2, t1, t2, t);
            Vector3 a3 = Lerp(p2, p3, t2, t3, t);
            Vector3 b1 = Lerp(a1, a2, t0, t2, t);
            Vector3 b2 = Lerp(a2, a3, t1, t3, t);
            return Lerp(b1, b2, t1, t2, t);
        }

        /// <summary>Centripetal knot: distance to the power alpha, alpha = 0.5.</summary>
        private static float Knot(Vector3 a, Vector3 b)
        {
            // The floor keeps each knot interval positive when neighbouring points coincide.
            return Mathf.Max(0.001f, Mathf.Sqrt(Vector3.Distance(a, b)));
        }

        private static Vector3 Lerp(Vector3 a, Vector3 b, float ta, float tb, float t)
        {
            if (tb - ta < 1e-6f) return a;   // repeated control point, no information in (t - ta)/(tb - ta)
            return a * ((tb - t) / (tb - ta)) + b * ((t - ta) / (tb - ta));
        }

        private float SegmentFov(int s, float u)
        {
            float F(int i) { return _k[i].Fov > 1f ? _k[i].Fov : DefaultFov; }
            float f1 = F(s), f2 = F(s + 1);
            int pp = Prev(s), nn = Next(s + 1);
            // FOV does not mirror its missing neighbours. It repeats the endpoint, so the end
            // tangent is half the segment's change.
            float fp = pp != s ? F(pp) : f1;
            float fn = nn != s + 1 ? F(nn) : f2;
            float u2 = u * u, u3 = u2 * u;
            // This is uniform Catmull-Rom on the FOV values. u = 0 gives f1 and u = 1 gives f2
            // exactly.
            float f = 0.5f * ((2f * f1) + (-fp + f2) * u
                            + (2f * fp - 5f * f1 + 4f * f2 - fn) * u2
                            + (-fp + 3f * f1 - 3f * f2 + fn) * u3);
            // overshoot guard: stay within 5 degrees of the segment's end values
            return Mathf.Clamp(f, Mathf.Min(f1, f2) - 5f, Mathf.Max(f1, f2) + 5f);
        }

        private Quaternion Squad(int s, float h)
        {
            Quaternion q1 = _q[s];
            Quaternion q2 = _q[s + 1];
            if (Dot(q1, q2) < 0f) q2 = Neg(q2);
            Quaternion a = SlerpRaw(q1, q2, h);
            Quaternion b = SlerpRaw(_a[s], _a[s + 1], h);
            // The blend weight 2h(1-h) is 0 at both ends, so keys are hit exactly, and it peaks at
            // 0.5 mid-segment.
            return CineKey.Normalize(SlerpRaw(a, b, 2f * h * (1f - h)));
        }

        private static float Dot(Quaternion a, Quaternion b) { return a.x * b.x + a.y * b.y + a.z * b.z + a.w * b.w; }
        private static Quaternion Neg(Quaternion q) { return new Quaternion(-q.x, -q.y, -q.z, -q.w); }
        private static Quaternion Scale(Quaternion q, float s) { return new Quaternion(q.x * s, q.y * s, q.z * s, q.w * s); }
        private static Quaternion Add(Quaternion a, Quaternion b) { return new Quaternion(a.x + b.x, a.y + b.y, a.z + b.z, a.w + b.w); }

        private static Quaternion SlerpRaw(Quaternion a, Quaternion b, float t)
        {
            float cos = Mathf.Clamp(Dot(a, b), -1f, 1f);
            // When the quaternions are nearly parallel (under about 1.8 degrees apart in 4D),
            // sin(theta) approaches 0, so a normalised lerp is used instead.
            if (cos > 0.9995f)
                return CineKey.Normalize(Add(Scale(a, 1f - t), Scale(b, t)));
            float theta = Mathf.Acos(cos);
            float sin = Mathf.Sin(theta);
            return Add(Scale(a, Mathf.Sin((1f - t) * theta) / sin),
                       Scale(b, Mathf.Sin(t * theta) / sin));
        }

        // Quaternion ln / exp for the squad control points.
        private static Quaternion Log(Quaternion q)
        {
            // q and -q are the same rotation. Choosing w >= 0 keeps the returned angle within [0,
            // pi/2].
            if (q.w < 0f) q = Neg(q);
            float vlen = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            // Identity has a zero logarithm. Exp maps zero back to identity.
            if (vlen < 1e-6f) return new Quaternion(0f, 0f, 0f, 0f);
            float k = Mathf.Atan2(vlen, q.w) / vlen;
            return new Quaternion(q.x * k, q.y * k, q.z * k, 0f);
        }
        private static Quaternion Exp(Quaternion q)
        {
            float vlen = Mathf.Sqrt(q.x * q.x + q.y * q.y + q.z * q.z);
            if (vlen < 1e-6f) return Quaternion.identity;
            float k = Mathf.Sin(vlen) / vlen;
            return new Quaternion(q.x * k, q.y * k, q.z * k, Mathf.Cos(vlen));
        }
    }
}
