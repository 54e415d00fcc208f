using UnityEngine;

namespace UltraRT
{
    internal static class PortalView
    {
        // Every world position a portal sample can originate from besides the main camera.
        public static readonly System.Collections.Generic.List<Vector3> Points = new System.Collections.Generic.List<Vector3>();

        public static readonly System.Collections.Generic.List<Vector3> Forwards = new System.Collections.Generic.List<Vector3>();
        public static readonly System.Collections.Generic.List<Vector3> Ups = new System.Collections.Generic.List<Vector3>();

        // Squared distance from a point to the nearest sample origin, the main camera included.
        // `out nearest` names the origin's index in Points, or -1 for the main camera.
        public static float SqrDistance(Vector3 p, Vector3 cam)
        {
            // With Points empty this is just the squared camera distance. Compare it against a
            // squared radius: 80 m is 6400.
            var best = (p - cam).sqrMagnitude;
            for (var i = 0; i < Points.Count; i++)
                best = Mathf.Min(best, (p - Points[i]).sqrMagnitude);
            return best;
        }

        /// <summary>
        /// The comparison is strict, so on a tie the main camera, then the lowest index, is kept.
        /// </summary>
        public static float SqrDistance(Vector3 p, Vector3 cam, out int nearest)
        {
            var best = (p - cam).sqrMagnitude;
            nearest = -1;
            for (var i = 0; i < Points.Count; i++)
            {
                var d = (p - Points[i]).sqrMagnitude;
                if (d < best)
                {
                    best = d;
                    nearest = i;
                }
            }
            return best;
        }

        public static float SqrDistance(Bounds b, Vector3 cam)
        {
            // Bounds.SqrDistance is 0 for an origin inside the box, so the result is 0 when any
            // origin is inside it.
            var best = b.SqrDistance(cam);
            for (var i = 0; i < Points.Count; i++)
                best = Mathf.Min(best, b.SqrDistance(Points[i]));
            return best;
        }
    }
}
