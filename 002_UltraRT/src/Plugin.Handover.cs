using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace UltraRT
{
    public partial class Plugin
    {
        // (Re)builds the handover tables: for each light with a handover rule, its fixture parts and the
        // power each part emits in its place. Rebuilt only when the rules, toggles, handover settings,
        // scene or the set of ruled lights change.
        void EnsureHandover()
        {
            if (_proxies == null || _lightOv == null || _handBuilding) return;
            // A new rule set, toggle set or scene judges every light again.
            if (_handKeyOvVersion != _lightOv.Version || _handKeyToggle != _toggleVersion || !ReferenceEquals(_handScene, _proxies))
            {
                _handSeen.Clear();
                _handRuled.Clear();
            }
            if (HandoverLightsChanged()) _handLightsVersion++;
            if (ReferenceEquals(_handScene, _proxies) && _handKeyScene == _lightOv.Scene && _handKeyOverrides == _lightOverrides
                && _handKeyOn == _handoverOn && _handKeyOvVersion == _lightOv.Version && _handKeyToggle == _toggleVersion
                && _handKeyLights == _handLightsVersion && _handKeyGain == _handoverGain && _handKeyTint == _handoverTint
                && _handLightsCount == _handRuled.Count) return;
            _handBuilding = true;
            try
            {
                _handScene = _proxies;
                _handKeyScene = _lightOv.Scene;
                _handKeyOverrides = _lightOverrides;
                _handKeyOn = _handoverOn;
                _handKeyOvVersion = _lightOv.Version;
                _handKeyToggle = _toggleVersion;
                _handKeyLights = _handLightsVersion;
                _handKeyGain = _handoverGain;
                _handKeyTint = _handoverTint;
                _handLightsCount = _handRuled.Count;
                _handBuilds++;
                RestoreHandoverTints();
                _handed.Clear(); _handPower.Clear(); _handAir.Clear(); _handBaked.Clear(); _handParts.Clear(); _handTintParts.Clear();
                var parts = new List<KeyValuePair<Renderer, string>>();
                // Per rule: handed, hybrid, without a part.
                var counts = new Dictionary<string, int[]>();
                foreach (var l in _handRuled)
                {
                    if (l == null) continue;
                    var rb = BuildResolved(l, handover: false);
                    var h = rb.RuleObject?.Handover;
                    if (h == null) continue;
                    string rule = rb.RuleObject.Name ?? rb.Rule;
                    if (!counts.TryGetValue(rule, out var c)) counts[rule] = c = new int[3];
                    HandoverParts(l, h, parts);
                    // Proxy copies sit under their sources; the power belongs to the source renderer.
                    parts.RemoveAll(p => SceneProxies.IsProxyObject(p.Key.gameObject));
                    // No part: ApplyHandover reports "no part" and the light stays as it is.
                    if (parts.Count == 0) { c[2]++; continue; }
                    c[h.Keep > 0f ? 1 : 0]++;
                    // The power is shared evenly by the parts; air is the share of it that lights the medium.
                    Vector3 share = HandoverPowerOf(l, rb, h) / parts.Count;
                    float air = Mathf.Clamp01(rb.Medium);
                    Color lc = l.color * new Color(rb.Color.x, rb.Color.y, rb.Color.z);
                    float peak = Mathf.Max(lc.r, Mathf.Max(lc.g, lc.b));
                    Vector3 chroma = peak > 1e-5f ? new Vector3(lc.r, lc.g, lc.b) / peak : Vector3.one;
                    var hl = new HandedLight { Rule = rb.RuleObject, Parts = parts.Count };
                    foreach (var p in parts)
                    {
                        _handParts.Add(p.Value);
                        if (p.Key is MeshRenderer captured && OriginalMaterials.IsCaptured(captured))
                        {
                            // Atlas-baked: the power goes to the part's triangles inside the renderer's bounds. The
                            // entry itself is the key the emissive lights report once they emit it.
                            if (!_handBaked.TryGetValue(p.Value, out var list)) _handBaked[p.Value] = list = new List<KeyValuePair<Bounds, Vector4>>();
                            var entry = new KeyValuePair<Bounds, Vector4>(p.Key.bounds, new Vector4(share.x, share.y, share.z, 1f + air));
                            list.Add(entry);
                            hl.Baked = true;
                            hl.Keys.Add(entry);
                        }
                        else
                        {
                            var kv = new KeyValuePair<Transform, string>(p.Key.transform, p.Value);
                            _handPower.TryGetValue(kv, out var had);
                            _handAir.TryGetValue(kv, out float hadAir);
                            _handAir[kv] = MixAir(had, hadAir, share, air);
                            _handPower[kv] = had + share;
                            hl.ObjectParts.Add(kv);
                            hl.Keys.Add(kv);
                        }
                        NoteTintPart(p.Key, p.Value, chroma, 0.2126f * share.x + 0.7152f * share.y + 0.0722f * share.z);
                    }
                    _handed[l] = hl;
                }
                PlanHandoverTints();
                if (counts.Count > 0)
                    Logger.LogInfo($"Handover ({_lightOv.Scene}): {string.Join("; ", counts.Select(DescribeHandedCounts))}; " +
                        $"{_handPower.Count} object parts, {_handBaked.Values.Sum(BoundsListCount)} baked parts");
            }
            finally { _handBuilding = false; }
        }
    }
}
