/*
 * Holds small static helpers for the settings menu. Some turn settings enums into keys (their
 * ToString names) and readable labels, and others test or format data. Getter and setter pairs
 * read and write static settings objects directly, clamping some floats so they are never
 * negative. The nested SettingsMenuBinding holds a Plugin and a map from ViewModeChoice to an
 * index into Modes, and forwards each menu read or write to the plugin's fields. Many of its
 * setters follow the write with Reset calls on the denoiser, light sampling or reflection filter.
 * Its scale getters turn stored floats back into enum choices using midpoint thresholds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using UnityEngine;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Identity mapping: returns the argument as given, null included.
        /// </summary>
        private static string PassThrough(string f)
        {
            return f;
        }

        private static string BenchRunSuiteName(BenchRun r)
        {
            // Path.GetFileNameWithoutExtension drops the directory and the last extension, so a
            // Suite of "benches/arena.json" gives "arena"; a null Suite gives null.
            return Path.GetFileNameWithoutExtension(r.Suite);
        }

        private static string CineRenderModeKey(CineRenderMode v)
        {
            // Keys are the enum member names from ToString, so renaming a member changes its key
            // string; the same pattern repeats for every *Key helper below.
            return v.ToString();
        }

        private static string CineRenderModeLabel(CineRenderMode v)
        {
            // A value with no case here falls through to the generic "the current view mode"
            // label.
            switch (v)
            {
                case CineRenderMode.Live:
                    return "as played (the current view mode, real-time pipeline)";
                case CineRenderMode.Off:
                    return "ray tracing off (the game's image)";
                case CineRenderMode.Relight:
                    return "relight";
                case CineRenderMode.Pathtrace:
                    // Uses the same PathTraceModeName constant as IsPathTraceMode, so this label
                    // and the mode test stay in step.
                    return PathTraceModeName;
            }
            return "the current view mode";
        }

        private static string CineExposureKey(CineExposure v)
        {
            return v.ToString();
        }

        private static string CineExposureLabel(CineExposure v)
        {
            // Every value other than Auto is labelled Locked.
            return v == CineExposure.Auto ? "Auto (adapts once per frame)" : "Locked (as when Render starts)";
        }

        private static bool IsPathTraceMode((string name, Kind kind, int sub) m)
        {
            // Matches on the name alone; kind and sub are ignored, and the comparison is ordinal
            // string equality.
            return m.name == PathTraceModeName;
        }

        private static bool IsRelightMode((string name, Kind kind, int sub) m)
        {
            // The literal "relight" has to equal the mode's name exactly for the test to hold.
            return m.name == "relight";
        }

        private static int BoundsListCount(List<KeyValuePair<Bounds, Vector4>> x)
        {
            // A null list throws NullReferenceException rather than giving 0.
            return x.Count;
        }

        private static string DescribeHandedCounts(KeyValuePair<string, int[]> kv)
        {
            // Expects Value to have at least three entries, in the order handed, hybrid, without a
            // part; a shorter array throws IndexOutOfRangeException. Example: key "arm" with [3,
            // 1, 0] gives "'arm' 3 handed, 1 hybrid, 0 without a part".
            return string.Format("'{0}' {1} handed, {2} hybrid, {3} without a part", new object[] { kv.Key, kv.Value[0], kv.Value[1], kv.Value[2] });
        }

        private static string CapitalizeFirst(string p)
        {
            // Upper-cases only the first character with invariant culture, so "relight" becomes
            // "Relight"; an empty string throws because p[0] is out of range, and null throws too.
            return char.ToUpperInvariant(p[0]).ToString() + p.Substring(1);
        }

        private static string QualityPresetKey(QualityPreset v)
        {
            return v.ToString();
        }

        private static string QualityPresetLabel(QualityPreset v)
        {
            switch (v)
            {
                case QualityPreset.Competitive:
                    return "Competitive (max FPS)";
                case QualityPreset.Performance:
                    return "Performance (1 bounce, single-lobe)";
                case QualityPreset.High:
                    return "High (default)";
                case QualityPreset.Ultra:
                    return "Ultra (0.67x, 3 bounces)";
            }
            // Custom, and any value without a case, is labelled "Custom".
            return "Custom";
        }

        private static string TraceQualityKey(TraceQuality v)
        {
            return v.ToString();
        }

        private static string TraceQualityLabel(TraceQuality v)
        {
            switch (v)
            {
                case TraceQuality.Balanced:
                    return "Balanced (0.67x)";
                case TraceQuality.Performance:
                    return "Performance (0.5x)";
            }
            // Quality and any value without a case get the 1x label.
            return "Quality (1x)";
        }

        private static string RadianceCacheModeKey(RadianceCacheMode v)
        {
            return v.ToString();
        }

        private static string RadianceCacheModeLabel(RadianceCacheMode v)
        {
            // The label is the same as the key for radiance cache modes.
            return v.ToString();
        }

        private static string LightSamplingModeKey(LightSamplingMode v)
        {
            return v.ToString();
        }

        private static string LightSamplingModeLabel(LightSamplingMode v)
        {
            // Every value other than Reference is labelled RIS.
            return v == LightSamplingMode.Reference ? "Reference (every light, slow)" : "RIS";
        }

        private static string DenoiserKey(PathTraceDenoiser v)
        {
            return v.ToString();
        }

        private static string DenoiserLabel(PathTraceDenoiser v)
        {
            switch (v)
            {
                case PathTraceDenoiser.UltraRT:
                    return "UltraRT denoiser";
                case PathTraceDenoiser.Auto:
                    return "Auto (DLSS RR if available)";
            }
            // Any value not named above, including the DLSS one, gets this label.
            return "DLSS Ray Reconstruction";
        }

        private static string RrScaleKey(PathTraceScale v)
        {
            return v.ToString();
        }

        private static string RrScaleLabel(PathTraceScale v)
        {
            switch (v)
            {
                case PathTraceScale.Performance:
                    return "Performance (1/2)";
                case PathTraceScale.UltraPerformance:
                    return "Ultra performance (1/3)";
            }
            // Balanced and any other value share the 0.67x label; PtScaleLabel below words the
            // same three values differently.
            return "Balanced (0.67x)";
        }

        private static string PtScaleKey(PathTraceScale v)
        {
            return v.ToString();
        }

        private static string PtScaleLabel(PathTraceScale v)
        {
            switch (v)
            {
                case PathTraceScale.Performance:
                    return "1/2";
                case PathTraceScale.UltraPerformance:
                    return "1/3 (with exact texels)";
            }
            return "0.67x";
        }

        private static bool GetMaterialMapsEnabled()
        {
            // MaterialMaps.Settings is static, shared state; these accessors read and write it
            // directly and restart no histories.
            return MaterialMaps.Settings.enabled;
        }

        private static void SetMaterialMapsEnabled(bool v)
        {
            MaterialMaps.Settings.enabled = v;
        }

        private static float GetNormalStrength()
        {
            return MaterialMaps.Settings.normalStrength;
        }

        private static void SetNormalStrength(float v)
        {
            MaterialMaps.Settings.normalStrength = v;
        }

        private static float GetRoughness()
        {
            return MaterialMaps.Settings.roughness;
        }

        private static void SetRoughness(float v)
        {
            MaterialMaps.Settings.roughness = v;
        }

        private static float GetFleshSss()
        {
            return MaterialMaps.Settings.fleshSss;
        }

        private static void SetFleshSss(float v)
        {
            // Negative strengths are clamped to 0, so -0.3 is stored as 0; the caustics and water
            // setters below clamp the same way.
            MaterialMaps.Settings.fleshSss = Mathf.Max(v, 0f);
        }

        private static float GetCausticsStrength()
        {
            return SceneProxies.Caustics.strength;
        }

        private static void SetCausticsStrength(float v)
        {
            SceneProxies.Caustics.strength = Mathf.Max(v, 0f);
        }

        private static bool GetCausticsShadows()
        {
            return SceneProxies.Caustics.shadows;
        }

        private static void SetCausticsShadows(bool v)
        {
            // Unlike the float setters nearby, the bool is stored as given.
            SceneProxies.Caustics.shadows = v;
        }

        private static float GetCausticsRipple()
        {
            return SceneProxies.Caustics.ripple;
        }

        private static void SetCausticsRipple(float v)
        {
            SceneProxies.Caustics.ripple = Mathf.Max(v, 0f);
        }

        private static float GetWaterAbsorb()
        {
            return SceneProxies.Transparents.waterAbsorb;
        }

        private static void SetWaterAbsorb(float v)
        {
            SceneProxies.Transparents.waterAbsorb = Mathf.Max(v, 0f);
        }

        private sealed partial class SettingsMenuBinding
        {
            /// <summary>
            /// Must be set before any member is called, since every accessor dereferences it.
            /// </summary>
            public Plugin plugin;
            /// <summary>
            /// Maps a menu choice to an index into Modes; choices without an entry are ignored by
            /// SetViewMode and shown by name elsewhere.
            /// </summary>
            public Dictionary<ViewModeChoice, int> modeOf;

            internal bool GetViewEnabled()
            {
                return plugin._viewEnabled;
            }

            internal void SetViewEnabled(bool v)
            {
                plugin._viewEnabled = v;
                // The null-conditional calls let the toggle work before these components exist;
                // each one that exists is reset after the flag changes.
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
                plugin._reflFilter?.Reset();
            }

            internal ViewModeChoice GetViewMode()
            {
                // Reverse lookup by linear search; if two choices map to the same index, the first
                // one in enumeration order is returned.
                foreach (KeyValuePair<ViewModeChoice, int> entry in modeOf)
                {
                    if (entry.Value == plugin._mode)
                    {
                        return entry.Key;
                    }
                }
                // Fallback for when the current _mode has no choice in the map.
                return ViewModeChoice.Relight;
            }

            internal void SetViewMode(ViewModeChoice v)
            {
                int index;
                // An unmapped choice leaves _mode unchanged.
                if (modeOf.TryGetValue(v, out index))
                {
                    plugin._mode = index;
                }
            }

            internal string ViewModeName(ViewModeChoice v)
            {
                int index;
                // The name comes from the Modes table when mapped, otherwise from the enum member
                // name.
                return modeOf.TryGetValue(v, out index) ? Modes[index].name : v.ToString();
            }

            internal string ViewModeLabel(ViewModeChoice v)
            {
                int index;
                switch (v)
                {
                    case ViewModeChoice.Relight:
                        return "relight (full RT)";
                    case ViewModeChoice.Pathtrace:
                        return "pathtrace (multi-bounce)";
                    case ViewModeChoice.PtDn:
                        return "pt-dn (path traced)";
                    default:
                        // Modes without a fixed label show the table name, or the enum name if
                        // unmapped.
                        return modeOf.TryGetValue(v, out index) ? Modes[index].name : v.ToString();
                }
            }

            internal bool GetGameDither()
            {
                return plugin._gameDither;
            }

            internal void SetGameDither(bool v)
            {
                plugin._gameDither = v;
            }

            internal bool GetDebugModes()
            {
                return plugin._debugModes;
            }

            internal void SetDebugModes(bool v)
            {
                plugin._debugModes = v;
            }

            internal bool GetDevHotkeys()
            {
                return plugin._devHotkeys;
            }

            internal void SetDevHotkeys(bool v)
            {
                plugin._devHotkeys = v;
            }

            internal void SetQualityPreset(QualityPreset v)
            {
                // Choosing Custom writes nothing, so the individual settings keep their current
                // values.
                if (v != QualityPreset.Custom)
                {
                    plugin.ApplyQualityPreset(v);
                }
            }

            internal TraceQuality GetTraceQuality()
            {
                // Thresholds sit midway between the stored scales: 0.585 between 0.5 and 0.67,
                // 0.835 between 0.67 and 1. So _scale 0.5 reads as Performance, 0.6 as Balanced
                // and 0.9 as Quality.
                return plugin._scale < 0.585f ? TraceQuality.Performance : plugin._scale < 0.835f ? TraceQuality.Balanced : TraceQuality.Quality;
            }

            internal void SetTraceQuality(TraceQuality v)
            {
                float scale;
                switch (v)
                {
                    case TraceQuality.Balanced:
                        scale = 0.67f;
                        break;
                    case TraceQuality.Performance:
                        scale = 0.5f;
                        break;
                    default:
                        scale = 1f;
                        break;
                }
                // The new scale is followed by the same three resets as SetViewEnabled.
                plugin._scale = scale;
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
                plugin._reflFilter?.Reset();
            }

            internal RadianceCacheMode GetCacheMode()
            {
                // A disabled cache reads as Off whatever mode is stored.
                return plugin._cacheSettings.enabled ? plugin._cacheSettings.mode : RadianceCacheMode.Off;
            }

            internal void SetCacheMode(RadianceCacheMode v)
            {
                // Any choice, Off included, sets enabled to true, so from then on Off is carried
                // by the mode value; only the denoiser is reset here.
                plugin._cacheSettings.enabled = true;
                plugin._cacheSettings.mode = v;
                plugin._denoiser?.Reset();
            }

            internal LightSamplingMode GetLightSamplingMode()
            {
                return plugin._lightSamplingSettings.mode;
            }

            internal void SetLightSamplingMode(LightSamplingMode v)
            {
                plugin._lightSamplingSettings.mode = v;
                // Only the light sampling component is reset for a sampling mode change.
                plugin._lightSampling?.Reset();
            }

            internal PathTraceDenoiser GetDenoiser()
            {
                return plugin._ptSettings.denoiser;
            }

            internal void SetDenoiser(PathTraceDenoiser v)
            {
                plugin._ptSettings.denoiser = v;
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
                plugin._reflFilter?.Reset();
            }

            internal PathTraceScale GetRrScale()
            {
                // Midpoint thresholds again: 0.42 lies between 1/3 and 0.5, and 0.585 between 0.5
                // and 0.67. So 1/3 reads as UltraPerformance, 0.5 as Performance and 0.67 as
                // Balanced.
                return plugin._ptSettings.scaleRR < 0.42f ? PathTraceScale.UltraPerformance : plugin._ptSettings.scaleRR < 0.585f ? PathTraceScale.Performance : PathTraceScale.Balanced;
            }

            internal void SetRrScale(PathTraceScale v)
            {
                PathTraceSettings settings = plugin._ptSettings;
                float scale;
                switch (v)
                {
                    case PathTraceScale.Performance:
                        scale = 0.5f;
                        break;
                    case PathTraceScale.UltraPerformance:
                        // 1f / 3f gives a third as a float, about 0.333, which is below the 0.42
                        // threshold in GetRrScale.
                        scale = 1f / 3f;
                        break;
                    default:
                        scale = 0.67f;
                        break;
                }
                // No resets follow this write, unlike SetPtScale.
                settings.scaleRR = scale;
            }

            internal PathTraceScale GetPtScale()
            {
                // Same thresholds as GetRrScale, applied to the path-trace scale.
                return plugin._ptSettings.scale < 0.42f ? PathTraceScale.UltraPerformance : plugin._ptSettings.scale < 0.585f ? PathTraceScale.Performance : PathTraceScale.Balanced;
            }

            internal void SetPtScale(PathTraceScale v)
            {
                PathTraceSettings settings = plugin._ptSettings;
                float scale;
                switch (v)
                {
                    case PathTraceScale.Performance:
                        scale = 0.5f;
                        break;
                    case PathTraceScale.UltraPerformance:
                        scale = 1f / 3f;
                        break;
                    default:
                        scale = 0.67f;
                        break;
                }
                settings.scale = scale;
                // The path-trace scale change resets the denoiser and light sampling, but not the
                // reflection filter.
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
            }

            internal bool GetRemodulate()
            {
                return plugin._ptSettings.remodulate;
            }

            internal void SetRemodulate(bool v)
            {
                plugin._ptSettings.remodulate = v;
            }

            internal float GetPaths()
            {
                return plugin._ptSettings.paths;
            }

            internal void SetPaths(float v)
            {
                // Rounds to the nearest integer (Mathf.RoundToInt picks the even integer on .5)
                // and clamps to 1..4. So 2.6 becomes 3, 2.5 becomes 2, 7 becomes 4 and 0 becomes
                // 1. The getter hands the value back as a float for the menu.
                plugin._ptSettings.paths = Mathf.Clamp(Mathf.RoundToInt(v), 1, 4);
            }

            internal float GetBounces()
            {
                return plugin._ptSettings.bounces;
            }

            internal void SetBounces(float v)
            {
                // Same rounding and 1..4 range as SetPaths.
                plugin._ptSettings.bounces = Mathf.Clamp(Mathf.RoundToInt(v), 1, 4);
            }

            internal float GetDirectSamplesRr()
            {
                return plugin._ptSettings.directSamplesRR;
            }

            internal void SetDirectSamplesRr(float v)
            {
                // Same rounding and 1..4 range as SetPaths.
                plugin._ptSettings.directSamplesRR = Mathf.Clamp(Mathf.RoundToInt(v), 1, 4);
            }

            internal bool GetCacheTail()
            {
                return plugin._ptSettings.cacheTail;
            }

            internal void SetCacheTail(bool v)
            {
                plugin._ptSettings.cacheTail = v;
            }

            internal float GetFootprint()
            {
                return plugin._ptSettings.footprint;
            }

            internal void SetFootprint(float v)
            {
                // Negative footprints are stored as 0.
                plugin._ptSettings.footprint = Mathf.Max(0f, v);
            }

            internal bool GetSkyAtVertices()
            {
                return plugin._ptSettings.skyAtVertices;
            }

            internal void SetSkyAtVertices(bool v)
            {
                plugin._ptSettings.skyAtVertices = v;
            }

            internal bool GetRrEnabled()
            {
                return plugin._rrEnabled;
            }

            internal void SetRrEnabled(bool v)
            {
                plugin._rrEnabled = v;
            }

            internal bool GetRrRemodulate()
            {
                return plugin._rrRemodulate;
            }

            internal void SetRrRemodulate(bool v)
            {
                plugin._rrRemodulate = v;
            }

            internal float GetRelightRef()
            {
                return plugin._relightRef;
            }

            internal void SetRelightRef(float v)
            {
                plugin._relightRef = v;
                // The only setter here that notifies the radiance cache, and it skips the call
                // when no cache exists.
                plugin._radianceCache?.NotifyLightsChanged();
            }

            internal float GetRelightExposure()
            {
                return plugin._relightExposure;
            }

            internal void SetRelightExposure(float v)
            {
                plugin._relightExposure = v;
            }

            internal float GetRelightFillCut()
            {
                return plugin._relightFillCut;
            }

            internal void SetRelightFillCut(float v)
            {
                plugin._relightFillCut = v;
            }

            internal bool GetSkyGI()
            {
                return plugin._skyGI;
            }

            internal void SetSkyGI(bool v)
            {
                plugin._skyGI = v;
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
            }

            internal bool GetSkySampling()
            {
                return plugin._skySampling;
            }

            internal void SetSkySampling(bool v)
            {
                // Same resets as SetSkyGI: the denoiser and light sampling, but not the reflection
                // filter.
                plugin._skySampling = v;
                plugin._denoiser?.Reset();
                plugin._lightSampling?.Reset();
            }

            internal float GetSkyScale()
            {
                return plugin._skyScale;
            }

            internal void SetSkyScale(float v)
            {
                plugin._skyScale = v;
            }

            internal float GetTonemapHue()
            {
                return plugin._tonemapHue;
            }

            internal void SetTonemapHue(float v)
            {
                // Clamp01 keeps the hue weight in 0..1, so 1.4 is stored as 1 and -0.2 as 0.
                plugin._tonemapHue = Mathf.Clamp01(v);
            }

            internal bool GetEmissiveEnabled()
            {
                return plugin._emissiveSettings.enabled;
            }

            internal void SetEmissiveEnabled(bool v)
            {
                plugin._emissiveSettings.enabled = v;
                // The emissive toggle resets light sampling and the denoiser, but not the
                // reflection filter.
                plugin._lightSampling?.Reset();
                plugin._denoiser?.Reset();
            }

            internal float GetEmissiveLightScale()
            {
                return plugin._emissiveSettings.lightScale;
            }

            internal void SetEmissiveLightScale(float v)
            {
                // Negative scales are clamped to 0. The emitters carry their radiance, so they are
                // rebuilt, and the histories restart like SetEmissiveEnabled.
                plugin._emissiveSettings.lightScale = Mathf.Max(0f, v);
                plugin._emissive?.Clear();
                plugin._lightSampling?.Reset();
                plugin._denoiser?.Reset();
            }
        }
    }
}
