/*
 * Decides whether a material is lava-like. It must use the ULTRAKILL/Master shader with
 * TRANSPARENCY on, DISTANCE_FADE off and blend mode 3, and its cleaned name must match one of the
 * lava words. Results are cached per material. A proxy counts as a lava emitter when SceneProxies
 * marks it or its name matches.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UltraRT
{
    internal static class LavaClassifier
    {
        private static readonly Regex Name = new Regex("Lava|Acid|Magma|Molten", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        private static readonly Dictionary<Material, bool> Cache = new Dictionary<Material, bool>();

        public static bool IsLava(Material m)
        {
            if (m == null)
            {
                return false;
            }
            bool result;
            if (Cache.TryGetValue(m, out result))
            {
                return result;
            }
            // The whole cache is dropped once it passes 20000 entries, which bounds its size.
            // Entries are then classified again on demand.
            if (Cache.Count > 20000)
            {
                Cache.Clear();
            }
            return Cache[m] = Classify(m);
        }

        private static bool Classify(Material m)
        {
            if (m.shader == null || m.shader.name != "ULTRAKILL/Master")
            {
                return false;
            }
            if (!m.IsKeywordEnabled("TRANSPARENCY") || m.IsKeywordEnabled("DISTANCE_FADE"))
            {
                return false;
            }
            // The float is rounded first, so a stored 2.9 still counts as 3.
            if (!m.HasProperty("_BlendMode") || Mathf.RoundToInt(m.GetFloat("_BlendMode")) != 3)
            {
                return false;
            }
            return Name.IsMatch(MaterialClassifier.CleanName(m));
        }

        public static bool IsLavaEmitter(Material proxy)
        {
            return proxy != null && (SceneProxies.IsLavaProxy(proxy) || Name.IsMatch(proxy.name));
        }
    }
}
