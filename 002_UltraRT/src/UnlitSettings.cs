/*
 * Holds the unlit options and turns their text fields into lookups on demand. Extra gives a
 * material name a weight from glob rules. EnemyWeight picks a weight for an enemy type from
 * per-type entries, the keep list or the general enemy value. Parsed tables are rebuilt only when
 * the source string object changes, and Signature folds every option into one hash.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using UnityEngine;

namespace UltraRT
{
    internal sealed class UnlitSettings
    {
        public bool fullbright = true;
        public bool rules = true;
        public float enemy = 0.5f;
        public string enemyTypes = "";
        public string keepTypes = "Drone,Swordsmachine";
        public float keepWeight = 0.5f;
        public string extra = "";

        private readonly List<(Regex pattern, float weight)> _extra = new List<(Regex, float)>();
        private readonly Dictionary<string, float> _types = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> _keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private string _parsedFrom, _keepFrom, _extraFrom;

        public float? Extra(string materialName)
        {
            // The check compares references, so assigning a new string with equal text still
            // causes a reparse.
            if (!ReferenceEquals(_extraFrom, extra))
            {
                _extraFrom = extra;
                _extra.Clear();
                foreach (string part in (extra ?? "").Split(new char[] { ';', ',' }))
                {
                    // Using LastIndexOf lets the glob itself contain colons. A part with no colon,
                    // or with a colon at index 0, is skipped.
                    int colon = part.LastIndexOf(':');
                    float weight;
                    if (colon <= 0 || !float.TryParse(part.Substring(colon + 1).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out weight))
                    {
                        continue;
                    }
                    string glob = part.Substring(0, colon).Trim();
                    // Example: 'Glow*:0.3' becomes ^Glow.*$, matched ignoring case, with weight
                    // 0.3. Weights are clamped to 0..1, so 1.7 is stored as 1.
                    _extra.Add((new Regex("^" + Regex.Escape(glob).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase), Mathf.Clamp01(weight)));
                }
            }
            float? result = null;
            foreach (var rule in _extra)
            {
                // There is no break, so when several rules match, the last one in the string wins.
                if (rule.pattern.IsMatch(materialName))
                {
                    result = rule.weight;
                }
            }
            return result;
        }

        public float EnemyWeight(string type)
        {
            if (!ReferenceEquals(_parsedFrom, enemyTypes) || !ReferenceEquals(_keepFrom, keepTypes))
            {
                Parse();
            }
            float w;
            // Lookup order is an explicit type weight, then the keep list with keepWeight, then
            // enemy. A null type goes straight to enemy.
            if (type != null && _types.TryGetValue(type, out w))
            {
                return w;
            }
            if (type != null && _keep.Contains(type))
            {
                return Mathf.Clamp01(keepWeight);
            }
            return Mathf.Clamp01(enemy);
        }

        private void Parse()
        {
            _parsedFrom = enemyTypes;
            _keepFrom = keepTypes;
            _keep.Clear();
            foreach (string t in (keepTypes ?? "").Split(new char[] { ',', ';' }))
            {
                if (t.Trim().Length > 0)
                {
                    _keep.Add(t.Trim());
                }
            }
            _types.Clear();
            // An empty enemyTypes leaves the type table empty, but the keep list is still rebuilt
            // above.
            if (string.IsNullOrEmpty(enemyTypes))
            {
                return;
            }
            foreach (string part in enemyTypes.Split(new char[] { ',', ';' }))
            {
                // Example: 'Drone=0.2' and 'Drone:0.2' both set Drone to 0.2. 'a=b=1' splits into
                // three parts and is ignored.
                string[] kv = part.Split(new char[] { '=', ':' });
                float w;
                if (kv.Length == 2 && float.TryParse(kv[1].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out w))
                {
                    _types[kv[0].Trim()] = Mathf.Clamp01(w);
                }
            }
        }

        public int Signature()
        {
            // Weights enter as rounded thousandths of their clamped value, so an enemy value of
            // 0.5 contributes 500.
            return (((((fullbright ? 1 : 0) * 31 + (rules ? 1 : 0)) * 31 + Mathf.RoundToInt(Mathf.Clamp01(enemy) * 1000f)) * 31 + (enemyTypes ?? "").GetHashCode()) * 31 + (keepTypes ?? "").GetHashCode() + Mathf.RoundToInt(Mathf.Clamp01(keepWeight) * 1000f)) * 31 + (extra ?? "").GetHashCode();
        }

        public override string ToString()
        {
            return string.Format("fullbright {0}, rules {1}, enemy {2:0.##}", fullbright ? "on" : "off", rules ? "on" : "off", enemy)
                + (string.IsNullOrEmpty(enemyTypes) ? "" : ", per type '" + enemyTypes + "'")
                + (string.IsNullOrEmpty(extra) ? "" : ", extra '" + extra + "'");
        }
    }
}
