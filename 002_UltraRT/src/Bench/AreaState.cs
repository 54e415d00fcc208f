using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using UnityEngine;
using Object = UnityEngine.Object;

namespace UltraRT.Bench;

/// <summary>
/// Which objects of a level are switched on or off, and which lights, compared with how the
/// level started: saved next to a pose (F11) so a benchmark can put the level back that way
/// without walking there. Objects are keyed by hierarchy path; a repeated path gets "#2", "#3"...
/// </summary>
internal sealed class AreaState
{
    public sealed class ObjectEntry
    {
        public string Path;
        public bool Active;
    }

    public sealed class LightEntry
    {
        public string Path;
        public bool Enabled;
    }

    public int Version = 1;
    public string Scene;
    public string Created;
    public List<ObjectEntry> Objects = new();
    public List<LightEntry> Lights = new();

    /// <summary>
    /// Every object of the loaded scenes with its activeSelf, and every light with its enabled
    /// flag. The player, enemies, gore and the renderer's own objects are left out: they come
    /// and go by themselves.
    /// </summary>
    public sealed class Snapshot
    {
        public readonly Dictionary<string, Transform> Nodes = new();
        public readonly Dictionary<string, bool> Active = new();
        public readonly Dictionary<string, bool> Enabled = new();

        public static Snapshot Take()
        {
            var s = new Snapshot();
            var player = GameControl.PlayerTransform;
            // Roots by name and children in sibling order, so a repeated path numbers the same way every load.
            var roots = Object.FindObjectsByType<Transform>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                .Where(t => t != null && t.parent == null && t.gameObject.scene.IsValid())
                .OrderBy(t => t.name, StringComparer.Ordinal).ToList();
            foreach (var root in roots) s.Walk(root, root.name, player);
            return s;
        }

        private void Walk(Transform t, string path, Transform player)
        {
            if (t == player || t.name.Contains("(Clone)") || SceneProxies.IsProxyObject(t.gameObject)
                || t.GetComponent<EnemyIdentifier>() != null
                || t.name.Contains("Gore Zone") || t.name.Contains("Gib Zone") || t.name.Contains("Deleted Limb Zone"))
                return;
            var key = path;
            for (int n = 2; Nodes.ContainsKey(key); n++) key = path + "#" + n;
            Nodes[key] = t;
            Active[key] = t.gameObject.activeSelf;
            var light = t.GetComponent<Light>();
            if (light != null) Enabled[key] = light.enabled;
            foreach (Transform child in t) Walk(child, path + "/" + child.name, player);
        }
    }

    /// <summary>The objects and lights whose state differs between the two snapshots, as they are now.</summary>
    public static AreaState Diff(Snapshot baseline, Snapshot now, string scene)
    {
        var diff = new AreaState { Scene = scene, Created = DateTime.Now.ToString("s") };
        foreach (var kv in now.Active)
            if (baseline.Active.TryGetValue(kv.Key, out var was) && was != kv.Value)
                diff.Objects.Add(new ObjectEntry { Path = kv.Key, Active = kv.Value });
        foreach (var kv in now.Enabled)
            if (baseline.Enabled.TryGetValue(kv.Key, out var was) && was != kv.Value)
                diff.Lights.Add(new LightEntry { Path = kv.Key, Enabled = kv.Value });
        return diff;
    }

    /// <summary>Puts each listed object and light into its recorded state; returns how many changed and how many were not found.</summary>
    public (int changes, int missing) Apply()
    {
        var now = Snapshot.Take();
        int changes = 0, missing = 0;
        foreach (var o in Objects)
        {
            if (!now.Nodes.TryGetValue(o.Path, out var t)) { missing++; continue; }
            if (t.gameObject.activeSelf == o.Active) continue;
            t.gameObject.SetActive(o.Active);
            changes++;
        }
        foreach (var l in Lights)
        {
            var light = now.Nodes.TryGetValue(l.Path, out var t) ? t.GetComponent<Light>() : null;
            if (light == null) { missing++; continue; }
            if (light.enabled == l.Enabled) continue;
            light.enabled = l.Enabled;
            changes++;
        }
        return (changes, missing);
    }

    public void Save(string path) => File.WriteAllText(path, JsonConvert.SerializeObject(this, Formatting.Indented));

    public static AreaState Load(string path) => JsonConvert.DeserializeObject<AreaState>(File.ReadAllText(path));
}
