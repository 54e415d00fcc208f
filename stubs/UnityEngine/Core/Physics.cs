// Stand-in for Unity's physics (UnityEngine): colliders, Rigidbody, LayerMask and Physics queries tested against the colliders' world bounds.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum QueryTriggerInteraction { UseGlobal, Ignore, Collide }

    public struct LayerMask
    {
        public int value;
        static readonly string[] builtIn = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        public static int NameToLayer(string layerName) { int i = Array.IndexOf(builtIn, layerName); return i >= 0 && layerName != "" ? i : StandInHost.LayerNames.TryGetValue(layerName, out var l) ? l : -1; }
        public static int GetMask(params string[] layerNames) { int m = 0; foreach (var n in layerNames) { int l = NameToLayer(n); if (l >= 0) m |= 1 << l; } return m; }
        public static implicit operator int(LayerMask mask) => mask.value;
        public static implicit operator LayerMask(int value) => new() { value = value };
    }

    public class Collider : Component
    {
        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();
        protected virtual Bounds LocalBounds => new(Vector3.zero, Vector3.zero);
        // World-space box around the collider's local shape.
        public Bounds bounds
        {
            get
            {
                var local = LocalBounds; var m = transform.localToWorldMatrix;
                var b = new Bounds(m.MultiplyPoint3x4(local.center), Vector3.zero);
                for (int i = 0; i < 8; i++) b.Encapsulate(m.MultiplyPoint3x4(local.center + Vector3.Scale(local.extents, new Vector3((i & 1) == 0 ? -1 : 1, (i & 2) == 0 ? -1 : 1, (i & 4) == 0 ? -1 : 1))));
                return b;
            }
        }
        /// <summary>
        /// Returns the nearest point on the world bounds box, so for a SphereCollider or a rotated
        /// shape it can lie off the surface that Unity's ClosestPoint would give.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 position) => bounds.ClosestPoint(position);
    }
    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
        protected override Bounds LocalBounds => new(center, size);
    }
    public class SphereCollider : Collider
    {
        public Vector3 center { get; set; }
        public float radius { get; set; } = 0.5f;
        protected override Bounds LocalBounds => new(center, Vector3.one * (radius * 2));
    }
    public class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }
        protected override Bounds LocalBounds => sharedMesh ? sharedMesh.bounds : base.LocalBounds;
    }

    public class Rigidbody : Component
    {
        /// <summary>
        /// No physics step runs here, so velocity, gravity and mass never move the body, where
        /// Unity's simulation integrates them each fixed step.
        /// </summary>
        public Vector3 velocity { get; set; }
        public bool isKinematic { get; set; }
        public bool useGravity { get; set; } = true;
        public float mass { get; set; } = 1;
        public Vector3 position { get => transform.position; set => transform.position = value; }
        /// <summary>
        /// Changes velocity at once, even on a kinematic body; Unity ignores forces on kinematic
        /// bodies and applies the rest in the next physics step.
        /// </summary>
        public void AddForce(Vector3 force, ForceMode mode) => velocity += mode switch { ForceMode.Impulse => force / mass, ForceMode.VelocityChange => force, ForceMode.Acceleration => force * Time.fixedDeltaTime, _ => force / mass * Time.fixedDeltaTime };
    }
    public enum ForceMode { Force = 0, Acceleration = 5, Impulse = 1, VelocityChange = 2 }

    public struct RaycastHit
    {
        internal Collider hitCollider;
        public Vector3 point { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public Collider collider => hitCollider;
        /// <summary>
        /// Gives the collider's own transform; Unity's gives the attached Rigidbody's transform
        /// when there is one.
        /// </summary>
        public Transform transform => hitCollider ? hitCollider.transform : null;
        public Rigidbody rigidbody => hitCollider ? hitCollider.attachedRigidbody : null;
    }

    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2), AllLayers = ~0, IgnoreRaycastLayer = 1 << 2;

        static IEnumerable<Collider> Candidates(int layerMask, QueryTriggerInteraction triggers)
        {
            // UseGlobal is treated as Collide, whatever Unity's global queriesHitTriggers setting
            // would say.
            bool hitTriggers = triggers != QueryTriggerInteraction.Ignore;
            foreach (var c in Object.Find<Collider>(typeof(Collider), false))
                if (c.enabled && (hitTriggers || !c.isTrigger) && (layerMask & (1 << c.gameObject.layer)) != 0) yield return c;
        }
        static List<RaycastHit> Cast(Ray ray, float maxDistance, int layerMask, QueryTriggerInteraction triggers)
        {
            var hits = new List<RaycastHit>();
            foreach (var c in Candidates(layerMask, triggers))
            {
                var b = c.bounds;
                if (!b.IntersectRay(ray, out float d) || d > maxDistance) continue;
                var p = ray.GetPoint(d); var local = p - b.center; var n = Vector3.zero; float best = -1;
                for (int i = 0; i < 3; i++) { float f = b.extents[i] > 0 ? Math.Abs(local[i]) / b.extents[i] : 1; if (f > best) { best = f; n = Vector3.zero; n[i] = Math.Sign(local[i]) == 0 ? -Math.Sign(ray.direction[i]) : Math.Sign(local[i]); } }
                hits.Add(new RaycastHit { hitCollider = c, point = p, normal = n, distance = d });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(origin, direction, out _, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask, queryTriggerInteraction);
        public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(ray, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.Count > 0 ? hits[0] : default;
            return hits.Count > 0;
        }
        public static int RaycastNonAlloc(Vector3 origin, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(new Ray(origin, direction), maxDistance, layerMask, queryTriggerInteraction);
            // Hits come sorted nearest first and are cut to the array's length; Unity gives
            // RaycastNonAlloc results in no set order.
            int n = Math.Min(hits.Count, results.Length);
            hits.CopyTo(0, results, 0, n);
            return n;
        }
        public static Collider[] OverlapSphere(Vector3 position, float radius, int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var list = new List<Collider>();
            foreach (var c in Candidates(layerMask, queryTriggerInteraction)) if (c.bounds.SqrDistance(position) <= radius * radius) list.Add(c);
            return list.ToArray();
        }
        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => OverlapSphere(position, radius, layerMask, queryTriggerInteraction).Length > 0;
    }
}
