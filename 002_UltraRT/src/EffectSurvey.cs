using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT;

// what spawned effects carry (-ultrart-effectsurvey): each spawn is described once per base name
// (renderers with their materials, lights); a census every 0.5 s counts the live ones and the
// nearest to the camera, and totals go to the log every 10 s.
internal sealed class EffectSurvey
{
	private readonly ManualLogSource _log;
	private float _nextCensus, _nextTotals;
	private int _spawnsSinceLog;
	/// <summary>
	/// Spawns counts every spawn of the kind, Live its instances alive at the last census and Max
	/// the peak of Live; Dist is the nearest live instance seen in any census.
	/// </summary>
	private sealed class Agg { public int Spawns, Live, Max; public string What; public float Dist = float.MaxValue; }
	private readonly Dictionary<string, Agg> _kinds = new();
	private readonly List<KeyValuePair<GameObject, Agg>> _alive = new();
	private static readonly Regex Index = new Regex(@"\s*\(\d+\)\s*$");

	public EffectSurvey(ManualLogSource log) { _log = log; }

	/// <summary>The object name without Unity's clone decorations: every "(Clone)" and a trailing
	/// instance index such as " (3)".</summary>
	public static string BaseName(string name)
	{
		if (name == null) return "";
		string n = name.Replace("(Clone)", "");
		string prev;
		do { prev = n; n = Index.Replace(n, ""); } while (n != prev);
		return n.Trim();
	}

	public void OnSpawned(GameObject go)
	{
		if (go == null) return;
		string key = BaseName(go.name);
		if (!_kinds.TryGetValue(key, out var agg)) _kinds[key] = agg = new Agg { What = Describe(go) };
		agg.Spawns++;
		_spawnsSinceLog++;
		// Instances are followed until destroyed; a flood of spawns keeps only the newest 2048.
		if (_alive.Count >= 2048) _alive.RemoveAt(0);
		_alive.Add(new KeyValuePair<GameObject, Agg>(go, agg));
	}

	private static string Describe(GameObject go)
	{
		var sb = new StringBuilder();
		foreach (var r in go.GetComponentsInChildren<Renderer>(true))
		{
			if (r == null) continue;
			sb.Append($" [{r.GetType().Name} '{r.name}'");
			foreach (var m in r.sharedMaterials)
				if (m != null) sb.Append("; " + ParticleSurvey.Describe(m));
			sb.Append(']');
		}
		foreach (var l in go.GetComponentsInChildren<Light>(true))
			if (l != null) sb.Append($" [Light '{l.name}' {l.type} col ({l.color.r:F2},{l.color.g:F2},{l.color.b:F2}) I {l.intensity:0.##} range {l.range:0.#}]");
		return sb.Length > 0 ? sb.ToString() : " nothing drawn, no light";
	}

	public void Update(Camera cam)
	{
		float now = Time.unscaledTime;
		if (now >= _nextCensus && cam != null)
		{
			_nextCensus = now + 0.5f;
			Vector3 cp = cam.transform.position;
			foreach (var a in _kinds.Values) a.Live = 0;
			_alive.RemoveAll(kv => kv.Key == null);
			foreach (var kv in _alive)
			{
				if (!kv.Key.activeInHierarchy) continue;
				kv.Value.Live++;
				kv.Value.Dist = Mathf.Min(kv.Value.Dist, Vector3.Distance(cp, kv.Key.transform.position));
			}
			foreach (var a in _kinds.Values) a.Max = Math.Max(a.Max, a.Live);
		}
		if (now < _nextTotals || _spawnsSinceLog == 0) return;
		_nextTotals = now + 10f;
		var sb = new StringBuilder($"effect survey: {_spawnsSinceLog} spawns since the last report, {_kinds.Count} kinds (scene '{UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}'):");
		_spawnsSinceLog = 0;
		foreach (var kv in _kinds.OrderByDescending(k => k.Value.Spawns).Take(60))
			sb.Append($"\n  '{kv.Key}' spawns {kv.Value.Spawns} live {kv.Value.Live} (max {kv.Value.Max})"
				+ (kv.Value.Dist < float.MaxValue ? $" nearest {kv.Value.Dist:F1} m" : "") + " |" + kv.Value.What);
		_log.LogInfo(sb.ToString());
	}
}
