using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltraRT.Bench
{
    // What is loaded: enabled mesh and skinned renderers counted by their hierarchy path, level-wide and within
    // NearDistance of the camera, plus the lit lights. The player, live enemies and gore zones are left out.
    internal sealed class SceneFingerprint
    {
        public int Count, NearCount, Lights;
        public const float NearDistance = 120f;

        public readonly Dictionary<string, int> Renderers = new Dictionary<string, int>();
        public readonly Dictionary<string, int> Near = new Dictionary<string, int>();

        public static SceneFingerprint Take(Vector3 camera)
        {
            var f = new SceneFingerprint();
            var player = GameControl.Player != null ? GameControl.Player.transform : null;
            // Finds only active objects.
            foreach (var r in Object.FindObjectsOfType<Renderer>())
            {
                if ((!(r is MeshRenderer) && !(r is SkinnedMeshRenderer)) || !r.enabled || SceneProxies.IsProxyObject(r.gameObject)) continue;
                if (player != null && r.transform.IsChildOf(player)) continue; // the player
                if (r.GetComponentInParent<EnemyIdentifier>() != null) continue; // live enemies
                // Gore, gib and deleted-limb zones are left out too.
                var path = GameControl.PathOf(r.transform);
                if (path.Contains("Gore Zone") || path.Contains("Gib Zone") || path.Contains("Deleted Limb Zone")) continue;
                // Copies of one object share a key, so the value counts them.
                string key = path.Replace("(Clone)", "");
                Add(f.Renderers, key);
                f.Count++;
                // Distance to the bounds, zero when the camera is inside them.
                if (r.bounds.SqrDistance(camera) <= NearDistance * NearDistance) { Add(f.Near, key); f.NearCount++; }
            }
            // Counts lights that are on and have positive intensity.
            f.Lights = Object.FindObjectsOfType<Light>().Count(l => l.isActiveAndEnabled && l.intensity > 0f);
            return f;
        }

        // One entry per renderer of a key that the baseline has and the current count lacks
        public static List<string> Missing(Dictionary<string, int> baseline, Dictionary<string, int> now)
        {
            // Baseline 3 and now 1 for a key adds that key twice; a key absent now counts as 0;
            // extra renderers now are ignored.
            var edge = new List<string>();
            foreach (var kv in baseline)
            {
                now.TryGetValue(kv.Key, out int n);
                for (int i = n; i < kv.Value; i++) edge.Add(kv.Key);
            }
            return edge;
        }

        private static void Add(Dictionary<string, int> d, string k)
        {
            d.TryGetValue(k, out int n); d[k] = n + 1;
        }
    }
}
