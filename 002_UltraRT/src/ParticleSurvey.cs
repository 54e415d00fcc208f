/*
 * logs which shaders and materials visible particle-like renderers use. Update tallies each kind
 * every 0.5 s of unscaled time into a dictionary that only grows, and every 10 s writes the 120
 * highest-ranked kinds. the first call does both, because both timers start at zero. blood and oil
 * stain materials are logged once, as soon as the blood manager exists.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT;

// what lives in the particle layers: census of visible particle-like renderers by
// shader+material every 0.5s, totals every 10s, and (once) the blood and oil stain materials.
internal sealed class ParticleSurvey
{
	private readonly ManualLogSource _log;
	private float _nextCensus, _nextTotals;
	private bool _bloodLogged;
	/// <summary>
	/// per key, Frames counts the censuses in which the kind appeared, Max the largest count in one
	/// census, Now the count in the current census, and Example the nearest instance, whose
	/// distance is in Dist.
	/// </summary>
	private sealed class Agg { public int Frames, Max, Now; public string Example; public float Dist = float.MaxValue; }
	private readonly Dictionary<string, Agg> _totals = new();

	public ParticleSurvey(ManualLogSource log) { _log = log; }

	/// <summary>
	/// the float with at most two decimals, or "-" when the material lacks the property.
	/// </summary>
	private static string F(Material m, string p) => m.HasProperty(p) ? m.GetFloat(p).ToString("0.##") : "-";
	private static string C(Color c) => $"({c.r:F2},{c.g:F2},{c.b:F2},{c.a:F2})";

	/// <summary>
	/// the whole description becomes part of the census key, so materials that differ in any listed
	/// value count as separate kinds; null yields "null material".
	/// </summary>
	public static string Describe(Material m)
	{
		if (m == null) return "null material";
		var sb = new StringBuilder();
		sb.Append($"'{m.shader?.name}' mat '{m.name}' q {m.renderQueue}");
		sb.Append(" blend " + F(m, "_SrcBlend") + "/" + F(m, "_DstBlend") + " bm " + F(m, "_BlendMode") + " mode " + F(m, "_Mode") + " zw " + F(m, "_ZWrite"));
		if (m.HasProperty("_Color")) sb.Append(" col " + C(m.GetColor("_Color")));
		if (m.HasProperty("_TintColor")) sb.Append(" tint " + C(m.GetColor("_TintColor")));
		if (m.HasProperty("_EmissionColor")) sb.Append(" emis " + C(m.GetColor("_EmissionColor")));
		if (m.HasProperty("_EmissiveIntensity")) sb.Append(" emI " + F(m, "_EmissiveIntensity"));
		string[] kw = m.shaderKeywords;
		if (kw.Length > 0) sb.Append(" kw [" + string.Join(" ", kw) + "]");
		Texture t = m.HasProperty("_MainTex") ? m.GetTexture("_MainTex") : null;
		if (t != null) sb.Append($" tex '{t.name}' {t.width}x{t.height}");
		return sb.ToString();
	}

	/// <summary>
	/// the object name plus up to two ancestors, e.g. "grand/parent/child", each passed through
	/// EffectSurvey.BaseName.
	/// </summary>
	private static string Root(Transform t)
	{
		string n = EffectSurvey.BaseName(t.name);
		var p = t.parent;
		for (int i = 0; i < 2 && p != null; i++, p = p.parent)
			n = EffectSurvey.BaseName(p.name) + "/" + n;
		return n;
	}

	public void Update(Camera cam)
	{
		if (cam == null) return;
		float now = Time.unscaledTime;
		if (!_bloodLogged) LogBlood();
		if (now >= _nextCensus)
		{
			_nextCensus = now + 0.5f;
			// zeroed before counting so that kinds absent this time add nothing to Frames.
			foreach (var a in _totals.Values) a.Now = 0;
			Vector3 cp = cam.transform.position;
			foreach (var r in UnityEngine.Object.FindObjectsOfType<Renderer>())
			{
				if (r == null || !r.enabled || !r.isVisible) continue;
				// these renderer types always count; other renderers count only for materials with
				// queue 2501 or above, or with a shader name containing Particle, Sprite or
				// Additive.
				bool ps = r is ParticleSystemRenderer || r is SpriteRenderer || r is LineRenderer || r is TrailRenderer;
				var mats = r.sharedMaterials;
				for (int i = 0; i < mats.Length; i++)
				{
					var m = mats[i];
					if (m == null || m.shader == null) continue;
					string sn = m.shader.name;
					bool likely = m.renderQueue >= 2501 || sn.Contains("Particle") || sn.Contains("Sprite") || sn.Contains("Additive");
					if (!ps && !likely) continue;
					string extra = "";
					if (r is ParticleSystemRenderer psr)
					{
						// index 1 matching the trail material is labelled trail; any other
						// particle material carries the render mode.
						if (i == 1 && psr.trailMaterial == m) extra = " trail";
						else extra = $" {psr.renderMode}";
					}
					string key = $"{r.GetType().Name}{extra} L{r.gameObject.layer} {Describe(m)}";
					if (!_totals.TryGetValue(key, out var agg)) _totals[key] = agg = new Agg();
					agg.Now++;
					float d = Vector3.Distance(cp, r.bounds.center);
					// keeps the closest instance seen over the whole session, since Dist is never
					// reset.
					if (agg.Example == null || d < agg.Dist) { agg.Example = $"'{Root(r.transform)}' at {d:F1} m"; agg.Dist = d; }
				}
			}
			foreach (var a in _totals.Values) { if (a.Now > 0) a.Frames++; a.Max = Math.Max(a.Max, a.Now); }
		}
		if (now >= _nextTotals)
		{
			_nextTotals = now + 10f;
			var sb = new StringBuilder($"particle survey totals ({_totals.Count} kinds, scene '{UnityEngine.SceneManagement.SceneManager.GetActiveScene().name}'):");
			// ranked by Frames*4+Max, e.g. 5 censuses with a peak of 3 score 23 and beat 2
			// censuses with a peak of 10, which score 18.
			foreach (var kv in _totals.OrderByDescending(k => k.Value.Frames * 4 + k.Value.Max).Take(120))
				sb.Append($"\n  censuses {kv.Value.Frames} max {kv.Value.Max} | {kv.Key} | e.g. {kv.Value.Example}");
			_log.LogInfo(sb.ToString());
		}
	}

	private void LogBlood()
	{
		var bm = MonoSingleton<BloodsplatterManager>.Instance;
		// without the blood manager the flag stays false and the next Update retries; once it is
		// set, the oil stains are looked up only this once.
		if (bm == null) return;
		_bloodLogged = true;
		_log.LogInfo($"particle survey: blood stains {Describe(bm.stainMat)}; composite {Describe(bm.bloodCompositeMaterial)}; compute {bm.usedComputeShadersAtStart}");
		var svm = MonoSingleton<StainVoxelManager>.Instance;
		if (svm != null)
			_log.LogInfo("particle survey: oil stains " + Describe(svm.gasStainMat) + "; composite " + Describe(svm.gasolineCompositeMaterial));
	}
}
