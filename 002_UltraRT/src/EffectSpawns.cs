using System.Collections.Generic;
using UnityEngine;

namespace UltraRT
{
    /// <summary>Spawn queue for the effect lights: every instantiated object while Enabled, drained by
    /// EffectLights.ProcessSpawns. Separate from Patches.PendingSpawns, which feeds the scene proxies.</summary>
    internal static class EffectSpawns
    {
        public const int MaxPending = 4096;
        public static bool Enabled;
        public static readonly List<GameObject> Pending = new List<GameObject>();
        /// <summary>Spawns refused because the queue was full.</summary>
        public static int Dropped;

        // Runs inside the Instantiate postfix, so it never throws.
        public static void OnSpawn(Object result)
        {
            if (!Enabled || result == null) return;
            try
            {
                GameObject go = result as GameObject;
                // A component result is attributed to its GameObject.
                if (go == null && result is Component comp) go = comp.gameObject;
                if (go == null) return;
                if (Pending.Count >= MaxPending) { Dropped++; return; }
                Pending.Add(go);
            }
            catch (System.Exception) { }
        }
    }
}
