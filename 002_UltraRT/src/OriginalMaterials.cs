/*
 * Records each mesh renderer's materials and per-submesh index counts, and answers which materials
 * a renderer had and which one covers most of its mesh. Lookups use captured entries first; a
 * renderer without one falls back to the GameObject held in the private matchingObject field of
 * its PhysicsSceneStateEnforcer, read by reflection. Dominant then weights the materials by those
 * index counts.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace UltraRT
{
    internal static class OriginalMaterials
    {
        private struct Entry
        {
            public Material[] Materials;
            public int[] IndexCounts;
        }

        /// <summary>
        /// Keyed by renderer; destroyed renderers stay as keys comparing equal to null until Prune
        /// removes them.
        /// </summary>
        private static readonly Dictionary<MeshRenderer, Entry> Captured =
            new Dictionary<MeshRenderer, Entry>();

        /// <summary>
        /// Null if the field does not exist, in which case the fallback lookup always fails.
        /// </summary>
        private static readonly FieldInfo MatchingObject = typeof(PhysicsSceneStateEnforcer).GetField(
            "matchingObject", BindingFlags.NonPublic | BindingFlags.Instance);

        public static int CapturedCount { get { return Captured.Count; } }

        public static bool IsCaptured(MeshRenderer r) { return r != null && Captured.ContainsKey(r); }

        public static void Capture(List<MeshRenderer> renderers)
        {
            if (renderers == null) return;
            foreach (var r in renderers)
            {
                if (r == null) continue;
                var mf = r.GetComponent<MeshFilter>();
                // Capturing again overwrites the entry; without a MeshFilter or mesh the counts
                // are null.
                Captured[r] = new Entry { Materials = r.sharedMaterials, IndexCounts = IndexCounts(mf != null ? mf.sharedMesh : null) };
            }
        }

        public static void Prune()
        {
            var dead = new List<MeshRenderer>();
            foreach (var r in Captured.Keys) if (r == null) dead.Add(r);
            foreach (var r in dead) Captured.Remove(r);
        }

        private static int[] IndexCounts(Mesh mesh)
        {
            if (mesh == null) return null;
            try
            {
                var counts = new int[mesh.subMeshCount];
                // Any exception while reading the mesh gives null counts rather than failing the
                // capture.
                for (int i = 0; i < counts.Length; i++) counts[i] = (int)mesh.GetIndexCount(i);
                return counts;
            }
            catch { return null; }
        }

        public static bool TryGet(MeshRenderer r, out Material[] materials, out int[] indexCounts, out string source)
        {
            materials = null;
            indexCounts = null;
            source = null;
            if (r == null) return false;

            Entry entry;
            if (Captured.TryGetValue(r, out entry))
            {
                materials = entry.Materials;
                indexCounts = entry.IndexCounts;
                source = "hook";
                // An entry with no materials reports false instead of trying the fallback.
                return materials != null && materials.Length > 0;
            }

            try
            {
                var enforcer = r.GetComponent<PhysicsSceneStateEnforcer>();
                var matching = enforcer != null && MatchingObject != null
                    ? MatchingObject.GetValue(enforcer) as GameObject
                    : null;
                var realRenderer = matching != null ? matching.GetComponent<MeshRenderer>() : null;
                if (realRenderer == null) return false;

                materials = realRenderer.sharedMaterials;
                Mesh mesh = null;
                // The collider's mesh is preferred over the MeshFilter's for the index counts.
                if (matching.TryGetComponent<MeshCollider>(out var realCollider)) mesh = realCollider.sharedMesh;
                if (mesh == null && matching.TryGetComponent<MeshFilter>(out var realFilter)) mesh = realFilter.sharedMesh;
                indexCounts = IndexCounts(mesh);
                source = "footstep";
                return materials != null && materials.Length > 0;
            }
            catch (Exception) { return false; }
        }

        public static Material Dominant(Material[] materials, int[] indexCounts, Func<Material, bool> usable)
        {
            Material dominant = null;
            long largest = -1;
            for (int i = 0; i < materials.Length; i++)
            {
                var m = materials[i];
                if (m == null || !usable(m)) continue;
                // Weight is the submesh index count, or 0 when counts are missing, and ties keep
                // the earlier material: counts {300, 900} pick the second, and with no counts the
                // first usable material wins. Returns null if none is usable.
                long weight = indexCounts != null && i < indexCounts.Length ? indexCounts[i] : 0;
                if (weight > largest) { dominant = m; largest = weight; }
            }
            return dominant;
        }
    }
}
