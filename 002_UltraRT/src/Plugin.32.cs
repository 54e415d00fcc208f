using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Functionals;
using PluginConfig.API.Fields;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UltraRT;
using UnityEngine;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        void InitSettings()
        {
            // The menu is kept in _menu so AttachSettings can attach it later.
            var s = _menu = new SettingsMenu(Logger, Config);
            // Mode-by-name resolution for launch args, from the enum itself. The
            // UIs (everywhere but here) work from the combo and never need it.
            var modeOf = new Dictionary<ViewModeChoice, int>();
            // Each entry of Modes is matched to a ViewModeChoice member by its mode text with the
            // hyphens removed, so "pt-dn" is tried as "ptdn". The generic Enum.TryParse is
            // case-sensitive, so a member must spell that text exactly.
            for (int m = 0; m < Modes.Length; m++)
                if (Enum.TryParse(string.Concat(Modes[m].mode.Split('-').Select(p => p)), out ViewModeChoice mc))
                {
                    // If two modes reduce to the same member, the later index wins and the count
                    // drops below Modes.Length, which triggers the warning below.
                    modeOf[mc] = m;
                }
            // This warns when a mode text fails to parse or when an enum member has no mode. The
            // setter and text of the View mode choice index modeOf[v] directly, and that throws
            // KeyNotFoundException for a member that has no match.
            if (modeOf.Count != Modes.Length || modeOf.Count != Enum.GetValues(typeof(ViewModeChoice)).Length)
                Logger.LogWarning($"Settings menu: ViewModeChoice and Plugin.Modes differ " +
                    $"({Enum.GetValues(typeof(ViewModeChoice)).Length} vs {Modes.Length}); " +
                    $"modes without a match are not in the menu");

            // Each Group heading covers the options added after it, up to the next heading.
            s.Group = "View";
            // ToggleRT flips the state, so it is called only when the requested value differs.
            // Calling it with an equal value would invert the setting. The same guard comes before
            // every Toggle call below.
            s.Bool("View", "Enabled", "Ray tracing  [F7]", () => rt, v => { if (v != rt) ToggleRT(); }, "-ultrart-off").SessionOnly().Basic();
            // The new default is applied right away only while ray tracing is on and the current
            // mode is not viewModeOverride. Otherwise only the stored choice and index change.
            s.Choice("View", "DefaultMode", "View mode  [PgUp/PgDn]",
                () => defaultModeChoice,
                v => { defaultModeChoice = v; DefaultMode = modeOf[v]; if (rt && currentMode != viewModeOverride) ApplyViewMode(DefaultMode); },
                v => Localized(Label(v)),
                v => Modes[modeOf[v]].mode, "-ultrart-view").Legacy().Basic();
            s.Bool("View", "GameDither", "The game's screen dither while ray traced",
                () => gameDither, v => { gameDither = v; if (rt) UpdateGameDither(); }, "-ultrart-game-dither").Basic();
            s.Bool("View", "DebugModes", "Debug views in the Page Up / Page Down cycle",
                () => debugViewModes, v => debugViewModes = v, "-ultrart-debug-modes");
            s.Bool("View", "DevHotkeys", "Developer hotkeys (F2, F3, F6, F9, F10, F11) and shader hot reload",
                () => devKeys, v => { devKeys = v; ToggleRT(write: false); }, "-ultrart-dev-hotkeys");

            s.Group = "Quality and performance";
            // The preset is not stored anywhere. Its shown value comes from DetectQualityPreset
            // reading the current settings, and picking one applies it through ApplyQualityPreset.
            s.Choice("Quality", "Preset", "Quality preset", DetectQualityPreset, v => ApplyQualityPreset(v, announce: true),
                v => Localized($"Settings.Preset.{v}"), v => Localized($"Settings.Preset.{v}.Desc"), "-ultrart-preset").SessionOnly().Basic();
            // Textures are resized only while ray tracing is on. With it off, the new scale is
            // only stored here.
            s.Choice("Quality", "TraceScale", "Trace resolution", () => traceQuality, v => { traceQuality = v; if (rt) ResizeTraceTextures(); },
                v => Localized($"Settings.TraceScale.{v}"), v => Localized($"Settings.TraceScale.{v}.Desc"), "-ultrart-scale").Basic();
            // This option takes two launch switches.
            s.Choice("Quality", "RadianceCache", "Radiance cache  [F3]", () => cacheMode, v => SetCacheMode(v), v => Localized($"Settings.Cache.{v}"), v => Localized($"Settings.Cache.{v}.Desc"), "-ultrart-nocache", "-ultrart-cache-mode");
            s.Choice("Quality", "LightSampler", "Light sampling  [F6]", () => lightSampling, v => SetLightSampling(v), v => Localized($"Settings.Sampler.{v}"), v => Localized($"Settings.Sampler.{v}.Desc"), "-ultrart-lights");

            s.Group = "Path tracing (view mode pathtrace)";
            // Re-applying the current mode makes the new denoiser take effect at once. In any
            // other mode, the value is only stored.
            s.Choice("PathTrace", "Denoiser", "Denoiser", () => ptDenoiser, v => { ptDenoiser = v; if (rt && currentMode == ModePathTrace) ApplyViewMode(currentMode); },
                v => Localized($"Settings.PTDenoiser.{v}"), v => Localized($"Settings.PTDenoiser.{v}.Desc"), "-ultrart-pt-denoiser").Basic();
            s.Choice("PathTrace", "ScaleRR", "Render resolution with DLSS RR", () => ptScale, v => SetPtScale(v, announce: true),
                v => Localized($"Settings.PTScale.{v}"), v => Localized($"Settings.PTScale.{v}.Desc"), "-ultrart-pt-scale").Basic();
            s.Choice("PathTrace", "Scale", "Render resolution with UltraRT's denoiser", () => ptUpsample, v => SetPtUpsample(v, announce: true),
                v => Localized($"Settings.PTUpsample.{v}"), v => Localized($"Settings.PTUpsample.{v}.Desc")).Basic();
            s.Bool("PathTrace", "Remodulate", "UltraRT's denoiser: exact texels (remodulation)", () => useRemodulation, v => useRemodulation = v);
            // The (int) cast truncates toward zero, so a slider value of 2.9 stores 2 paths. The 1
            // to 4 range keeps the count at least 1. Bounces and light samples work the same way.
            s.Float("PathTrace", "Paths", "Paths per pixel", 1, 4, 0, () => ptSpp, v => ptSpp = (int)v, "-ultrart-pt-paths");
            s.Float("PathTrace", "Bounces", "Bounces per path", 1, 4, 0, () => ptBounces, v => ptBounces = (int)v, "-ultrart-pt-bounces");
            s.Float("PathTrace", "DirectSamples", "Light samples per pixel (DLSS RR)", 1, 4, 0, () => ptDirect, v => ptDirect = (int)v);
            s.Bool("PathTrace", "CacheTail", "Radiance cache after the last bounce", () => ptTailCache, v => ptTailCache = v, "-ultrart-pt-nocache");
            // The 0 to 8 range includes 0, which turns this off.
            s.Float("PathTrace", "Footprint", "End wide paths in the cache (cells; 0 = off)", 0, 8, 2, () => ptTailFootprint, v => ptTailFootprint = v, "-ultrart-pt-footprint");
            s.Bool("PathTrace", "SkyAtVertices", "Sky sample at every bounce", () => ptSkipSkyBounce, v => ptSkipSkyBounce = v);

            // After the change, the trace textures are resized only for path tracing at the Native
            // scale while ray tracing is on and forceNativeRender is off. This entry has two
            // launch switches, one to turn it on and one to turn it off.
            s.Bool("DLSS", "RayReconstruction", "DLSS RR in relight / pt-dn  [Ctrl+F8]", () => ReconActive, v => { SetReconstruction(v); if (rt && currentMode == ModePathTrace && ptScale == PathTraceScale.Native && !forceNativeRender) ResizeTraceTextures(); }, "-ultrart-rr", "-ultrart-norr").Legacy().Basic();
            // Without HasRrDlls, only the flag is stored and ApplyRemodulate is not called.
            s.Bool("DLSS", "Remodulate", "DLSS RR: exact texels (remodulation)", () => rrRemodulate, v => { rrRemodulate = v; if (HasRrDlls) ApplyRemodulate(); }, "-ultrart-rr-noremod");

            s.Group = "Lighting";
            // Every relight setter writes its field and then calls relight.Save(), so each change
            // is stored as soon as it is made.
            s.Float("Relight", "LightReference", "Light reference", 0.05f, 1.0f, 2,
                () => relight.lightRef,
                v => { relight.lightRef = v; relight.Save(); },
                "-ultrart-relight-ref");
            s.Float("Relight", "Exposure", "Light exposure", 0.25f, 4.0f, 2,
                () => relight.exposure,
                v => { relight.exposure = v; relight.Save(); },
                "-ultrart-relight-exposure");
            s.Float("Relight", "FillCut", "Fill light cut", 0f, 1f,  2,
                () => relight.fillLowCut,
                v => { relight.fillLowCut = v; relight.Save(); },
                "-ultrart-relight-fill");
            // This is one switch over two flags. It reads as on only when both skySampling and
            // linearTransport are on, and writing it sets both. If only one flag is on, it shows
            // off, and turning it off clears both.
            s.Bool("Relight", "SkyGI", "Sky + linear light  [Ctrl+F5]",
                () => relight.skySampling && relight.linearTransport,
                v => { relight.skySampling = v; relight.linearTransport = v; relight.Save(); });
            // This shares relight.skySampling with the combined switch above. Turning it off also
            // makes the combined switch read off.
            s.Bool("Relight", "SkySampling", "Sample the sky directly",
                () => relight.skySampling,
                v => { relight.skySampling = v; relight.Save(); },
                "-ultrart-sky-sampling");
            // Moving this slider always turns sky sampling on, even when it is set to 0.
            s.Float("Relight", "SkyScale", "Sky light", 0f, 3f, 2,
                () => relight.skyScale,
                v => { relight.skySampling = true; relight.skyScale = v; relight.Save(); },
                "-ultrart-sky-scale");
            s.Float("Relight", "HighlightHue", "Hot reds turn orange, not pink (0 = off)",
                0f, 1f, 2,
                () => relight.highlightHue,
                v => { relight.highlightHue = v; relight.Save(); },
                "-ultrart-relight-hue");
            s.Bool("Lighting", "EmissiveLights", "Emissive lighting  [F5]",
                () => UltraRTLights.emissiveLights,
                v => { if (v != UltraRTLights.emissiveLights) ToggleEmissiveLights(); },
                "-ultrart-noemissive");
            // The value goes through SetEmissiveScale instead of a direct field write.
            s.Float("Lighting", "EmissiveScale", "Emissive brightness", 0f, 8f, 2,
                () => UltraRTLights.emissiveScale,
                v => UltraRTLights.SetEmissiveScale(v),
                "-ultrart-emissive-scale");
            s.Bool("Lighting", "PortalLights", "Lights shine through portals (layer 8)",
                () => UltraRTLights.portalLights,
                v => { if (v != UltraRTLights.portalLights) UltraRTLights.TogglePortalLights(); },
                "-ultrart-portal-lights");

            s.Group = "Auto exposure";
            s.Bool("Relight", "AutoExposure", "Auto exposure  [Ctrl+F4]",
                () => relight.autoExposure,
                v => { relight.autoExposure = v; relight.Save(); },
                "-ultrart-relight-autoexposure").Legacy();
            s.Float("Relight", "RtBrightness", "RT brightness (0 = as the game)",
                0f, 1f, 2,
                () => relight.rtBrightness,
                v => { relight.rtBrightness = v; relight.Save(); },
                "-ultrart-rt-brightness").Basic();
            s.Float("Relight", "AutoExposureKey", "Target brightness",
                0.1f, 1.0f, 2,
                () => relight.aeKey,
                v => { relight.aeKey = v; relight.Save(); },
                "-ultrart-ae-key");
            // The minimum range ends at 0 and the maximum range starts at 0. Through this menu,
            // the darkest exposure can never exceed the brightest.
            s.Float("Relight", "AutoExposureMin", "Darkest exposure (EV)",
                -6f, 0f, 1,
                () => relight.aeMin,
                v => { relight.aeMin = v; relight.Save(); },
                "-ultrart-ae-min");
            s.Float("Relight", "AutoExposureMax", "Brightest exposure (EV)",
                0f, 3f, 1,
                () => relight.aeMax,
                v => { relight.aeMax = v; relight.Save(); },
                "-ultrart-ae-max");

            s.Group = "Effects";
            s.Bool("Volumetrics", "Enabled", "Volumetric light and fog  [Ctrl+F6]",
                () => relight.volumetrics,
                v => { relight.volumetrics = v; relight.Save(); },
                "-ultrart-volumetrics").Legacy().Basic();
            s.Float("Volumetrics", "Density", "Fog density", 0f, 4f, 2,
                () => relight.volDensity,
                v => { relight.volDensity = v; relight.Save(); },
                "-ultrart-vol-density");
            s.Float("Volumetrics", "ShaftStrength", "Light shaft strength", 0f, 4f, 2,
                () => relight.volStrength,
                v => { relight.volStrength = v; relight.Save(); },
                "-ultrart-vol-strength");
            // The detail maps are pushed with SetMaterialsNear right after saving.
            s.Bool("Materials", "Enabled", "Surface detail maps  [Ctrl+F1]", () => relight.materials, v => { relight.materials = v; relight.Save(); SetMaterialsNear(v); }, "-ultrart-materials").Legacy();
            s.Float("Materials", "NormalStrength", "Detail strength (relight, pt-dn)", 0f, 4f, 2, () => relight.materialNormal, v => { relight.materialNormal = v; relight.Save(); }, "-ultrart-materials-normal").Legacy();
            // The current on or off state is re-applied so the new roughness takes effect.
            s.Float("Materials", "Roughness", "Roughness variation", 0f, 2f, 2, () => relight.materialRough, v => { relight.materialRough = v; relight.Save(); SetMaterialsNear(relight.materials); }, "-ultrart-materials-roughness").Legacy();
            s.Float("Effects", "StainedGlassProjection", "Stained-glass light on floors and walls (strength in daylight, 0 = off)", 0f, 8f, 2, () => relight.stainedGlassProjection, v => { relight.stainedGlassProjection = v; relight.Save(); }, "-ultrart-stained-glass");
            s.Float("Materials", "FleshSubsurface", "Flesh subsurface glow (strength, 0 = off)", 0f, 2f, 2, () => relight.fleshSubsurface, v => { relight.fleshSubsurface = v; relight.Save(); SetMaterialsNear(true); }, "-ultrart-flesh-sss");
            s.Bool("Reflections", "Enabled", "Reflections  [F4]", () => UltraRTReflections.enabled, v => { if (v != UltraRTReflections.enabled) ToggleReflections(); }, "-ultrart-noreflections").Basic();
            // This value lives on UltraRTReflections and is written directly, without
            // relight.Save(). The same holds for the UltraRTLights and UltraRTScreenEffects fields
            // below.
            s.Float("Reflections", "Strength", "Reflection strength", 0f, 2f, 2, () => UltraRTReflections.strength, v => UltraRTReflections.strength = v, "-ultrart-refl-strength");
            s.Bool("Reflections", "PlayerInReflections", "V1 in reflections", () => relight.playerRays, v => { relight.playerRays = v; relight.Save(); }, "-ultrart-player-rays", "-ultrart-noplayer").Basic();
            s.Bool("Reflections", "RtMirrors", "Ray-traced mirrors", () => UltraRTMirrors.enabled, v => { if (v != UltraRTMirrors.enabled) ToggleRtMirrors(); }, "-ultrart-rtmirrors");
            s.Bool("Particles", "Lit", "Lit particles: smoke, dust, blood spray  [Shift+F7]", () => ParticlesEnabled, v => { if (v != ParticlesEnabled) ToggleParticles(); }, "-ultrart-particles").Legacy().Basic();
            s.Bool("Viewmodel", "Enabled", "Ray-traced lighting on the gun and arms  [Ctrl+F7]", () => UltraRTViewmodel.enabled, v => { if (v != UltraRTViewmodel.enabled) ToggleViewmodel(); }, "-ultrart-viewmodel").Legacy().Basic();
            s.Bool("Effects", "EffectLights", "Effect lights", () => UltraRTLights.effectLights, v => UltraRTLights.effectLights = v);
            s.Float("Effects", "BeamLights", "Combat beam lights (strength, 0 = off)", 0f, 3f, 2, () => UltraRTLights.beamLight, v => UltraRTLights.beamLight = v, "-ultrart-beam-lights");
            s.Float("Effects", "ParryLight", "Parry light burst (strength, 0 = off)", 0f, 3f, 2, () => UltraRTLights.parryLight, v => UltraRTLights.parryLight = v, "-ultrart-parry-light");
            s.Float("Effects", "LightningFlash", "Lightning flash (strength, 0 = off)", 0f, 3f, 2, () => UltraRTLights.lightningFlash, v => UltraRTLights.lightningFlash = v, "-ultrart-lightning-flash");
            s.Bool("Effects", "EffectReflections", "Fire and explosions in reflections", () => UltraRTReflections.effectGeometry, v => { if (v != UltraRTReflections.effectGeometry) ToggleEffectGeometry(); }, "-ultrart-noeffectgeometry");
            s.Bool("Effects", "Lava", "Ray-traced lava and acid", () => UltraRTLava.enabled, v => { if (v != UltraRTLava.enabled) ToggleLava(); }, "-ultrart-nolava");
            s.Float("Effects", "Caustics", "Water caustics (strength, 0 = off)", 0f, 3f, 2, () => relight.caustics, v => { relight.caustics = v; relight.Save(); }, "-ultrart-caustics");
            s.Bool("Effects", "CausticShadows", "Water caustics: shadows", () => relight.causticShadows, v => { relight.causticShadows = v; relight.Save(); }, "-ultrart-caustics-noshadow");
            s.Float("Effects", "RippleCaustics", "Ripple caustics under water (strength, 0 = off)", 0f, 2f, 2, () => relight.rippleCaustics, v => { relight.rippleCaustics = v; relight.Save(); }, "-ultrart-ripple-caustics");
            s.Float("Effects", "WaterAbsorption", "Deep water absorption (per metre, 0 = off)", 0f, 1.5f, 2, () => relight.waterAbsorption, v => { relight.waterAbsorption = v; relight.Save(); }, "-ultrart-water-absorb");
            s.Float("Effects", "InteractiveWaterRipples", "Water ripples from splashes, wakes and explosions (strength, 0 = off)", 0f, 2f, 2, () => relight.waterRipples, v => { relight.waterRipples = v; relight.Save(); }, "-ultrart-water-impulses");

            s.Group = "Screen effects";
            s.Bool("ScreenEffects", "Enabled", "Screen effects  [Ctrl+F2]",
                () => UltraRTScreenEffects.enabled,
                v => { if (v != UltraRTScreenEffects.enabled) ToggleScreenEffects(); },
                "-ultrart-vfx");
            s.Bool("ScreenEffects", "Bloom", "Bloom  [Shift+F2]",
                () => UltraRTScreenEffects.bloom,
                v => { if (v != UltraRTScreenEffects.bloom) ToggleBloom(); },
                "-ultrart-bloom");
            s.Float("ScreenEffects", "BloomStrength", "Bloom strength", 0f, 2f, 2,
                () => UltraRTScreenEffects.bloomStrength,
                v => UltraRTScreenEffects.bloomStrength = v,
                "-ultrart-bloom-strength");
            s.Bool("ScreenEffects", "SoftParticles", "Soft particles",
                () => UltraRTScreenEffects.softParticles,
                v => { if (v != UltraRTScreenEffects.softParticles) ToggleSoftParticles(); },
                "-ultrart-particles-soft");
            s.Bool("ScreenEffects", "HeatHaze", "Heat haze over lava and fire",
                () => UltraRTScreenEffects.heatHaze,
                v => { if (v != UltraRTScreenEffects.heatHaze) ToggleHeatHaze(); },
                "-ultrart-heathaze");
            s.Float("ScreenEffects", "HeatHazeStrength", "Heat haze strength", 0f, 3f, 2,
                () => UltraRTScreenEffects.hazeStrength,
                v => UltraRTScreenEffects.hazeStrength = v,
                "-ultrart-heathaze-strength");
            s.Bool("ScreenEffects", "Shockwaves", "Explosion shockwaves",
                () => UltraRTScreenEffects.shockwaves,
                v => { if (v != UltraRTScreenEffects.shockwaves) ToggleShockwaves(); },
                "-ultrart-shockwaves");
            s.Float("ScreenEffects", "ShockwaveStrength", "Shockwave strength", 0f, 3f, 2,
                () => UltraRTScreenEffects.shockwaveStrength,
                v => UltraRTScreenEffects.shockwaveStrength = v,
                "-ultrart-shockwave-strength");
            s.Bool("ScreenEffects", "DebrisGlow", "Glowing explosion debris",
                () => UltraRTScreenEffects.debrisGlow,
                v => { if (v != UltraRTScreenEffects.debrisGlow) ToggleDebrisGlow(); },
                "-ultrart-debris-glow");
            s.Bool("ScreenEffects", "Underwater", "Underwater shafts, fog and distortion",
                () => UltraRTScreenEffects.underwater,
                v => { if (v != UltraRTScreenEffects.underwater) ToggleUnderwater(); },
                "-ultrart-underwater");
            s.Bool("Wet", "Rain", "Rain wetness and puddles", () => UltraRTWet.rain, v => { if (v != UltraRTWet.rain) ToggleRain(); }, "-ultrart-wet-rain");
            s.Float("Wet", "RainWetness", "Rain wetness", 0f, 1f, 2, () => relight.rainWetness, v => { relight.rainWetness = v; relight.Save(); }, "-ultrart-wet-rain-strength");
            s.Bool("Wet", "Blood", "Wet blood (fresh stains are glossy)", () => relight.bloodWetness, v => { relight.bloodWetness = v; relight.Save(); }, "-ultrart-wet-blood");
            // The 0 in this call gives whole seconds between 5 and 180.
            s.Float("Wet", "BloodDryTime", "Blood drying time (s)", 5f, 180f, 0, () => relight.bloodDryTime, v => { relight.bloodDryTime = v; relight.Save(); }, "-ultrart-wet-blood-dry");
            s.Bool("Wet", "StainReflections", "Blood stains in reflections", () => relight.stainReflections, v => { relight.stainReflections = v; relight.Save(); }, "-ultrart-stain-reflections");
            s.Float("Wet", "Puddles", "Puddles", 0f, 1f, 2, () => relight.wetPuddles, v => { relight.wetPuddles = v; relight.Save(); }, "-ultrart-wet-puddles");

            s.Group = "HDR display";
            // The switch reads UltraRTHDR.enabled, while the setter also writes relight.hdr. The
            // shown state therefore follows the feature, not the saved flag.
            s.Bool("Display", "HDR", "HDR output (applies after a restart)", () => UltraRTHDR.enabled,
                v => { relight.hdr = v; relight.Save(); UltraRTHDR.EnableFeature(v, announce: true); },
                "-ultrart-hdr").Legacy().Basic();
            // In the 0 to 500 range, 0 means the Windows SDR white level is used, as the label
            // states.
            s.Float("Display", "HDRPaperWhiteNits", "Paper white (nits; 0 = as Windows shows SDR)", 0f, 500f, 0,
                () => relight.hdrPaperWhiteNits,
                v => { relight.hdrPaperWhiteNits = v; relight.Save(); },
                "-ultrart-hdr-paperwhite").Legacy().Basic();
            // In the 0 to 4000 range, 0 means the display's own peak is used.
            s.Float("Display", "HDRPeak", "Peak brightness (nits; 0 = the display's)", 0f, 4000f, 0,
                () => relight.hdrPeakNits,
                v => { relight.hdrPeakNits = v; relight.Save(); },
                "-ultrart-hdr-peak").Legacy().Basic();
            // These multipliers start at 1, so a class is never dimmer than in SDR. For example, 2
            // doubles its SDR brightness.
            s.Float("Display", "HDREmissive", "Glowing surfaces (x their SDR brightness)",
                1f, 4f, 2, () => relight.hdrEmissive,
                v => { relight.hdrEmissive = v; relight.Save(); },
                "-ultrart-hdr-emissive").Legacy();
            s.Float("Display", "HDRLava", "Lava and acid (x their SDR brightness)",
                1f, 4f, 2, () => relight.hdrLava,
                v => { relight.hdrLava = v; relight.Save(); },
                "-ultrart-hdr-lava").Legacy();
            s.Float("Display", "HDRSky", "Sky (x its SDR brightness)",
                1f, 4f, 2, () => relight.hdrSky,
                v => { relight.hdrSky = v; relight.Save(); },
                "-ultrart-hdr-sky").Legacy();
            s.Float("Display", "HDREffects", "Effects: fire, explosions, beams (x their SDR brightness)",
                1f, 4f, 2, () => relight.hdrEffects,
                v => { relight.hdrEffects = v; relight.Save(); },
                "-ultrart-hdr-effects").Legacy();
            s.Float("Display", "HDRBloom", "Bloom above white (room, display units)",
                0f, 4f, 2, () => relight.hdrBloom,
                v => { relight.hdrBloom = v; relight.Save(); },
                "-ultrart-hdr-bloom").Legacy();
            s.Bool("Display", "HDRHighlights", "Ray-traced highlights above white",
                () => relight.hdrHighlights,
                v => { relight.hdrHighlights = v; relight.Save(); },
                "-ultrart-hdr-highlights").Legacy();

            // Both sub-menus receive s, so their options join this same menu after the HDR group.
            LightEditorSettings(s);
            CineSettingsMenu(s);
            // This button is added without the devKeys condition, as its keybind text notes.
            s.Action("Reload shaders  [F9]", ReloadShaders);

            // Each entry is the key text, then '|', then its description. The "Developer keys"
            // entry serves as a heading for the lines after it. CineKeybinds are appended at the
            // end.
            s.Keybinds = new[]
            {
                "Page Up / Page Down|previous / next view mode (pathtrace, relight, pt-dn; the debug views too with Advanced > Debug views)",
                "F7|ray tracing on / off",
                "F4|reflections",
                "Ctrl+F4|auto exposure",
                "F5|glowing surfaces as lights",
                "Ctrl+F5|sky light and linear transport",
                "Ctrl+F6|volumetrics",
                "Ctrl+F1|surface detail maps",
                "Ctrl+F2|screen effects (bloom, heat haze, shockwaves, underwater)",
                "Shift+F2|bloom",
                "Ctrl+F7|viewmodel pass (the gun and arms traced)",
                "Shift+F7|lit particles",
                "Ctrl+F8|DLSS Ray Reconstruction (relight, pt-dn)",
                "Insert|light editor (then numpad: 5 aim-select, 4/6 cycle, 8/2 parameter, +/- change, Enter save; docs/lighting-overrides.md)",
                "Ctrl+Insert|light classifier (docs/lighting-overrides.md)",
                "Developer keys|only with Advanced > Developer hotkeys (always in bench launches):",
                "F2|temporal upsampler",
                "F3|radiance cache mode (Shift+F3: its debug view)",
                "F6|light sampling (RIS / reference)",
                "F9|reload shaders (the Reload shaders button works without the developer keys)",
                "F10|record a camera path (bench)",
                "F11|save the current pose (bench)",
            }.Concat(CineKeybinds).ToArray();
            // This is called last, after every option, the sub-menus and the keybinds are in
            // place.
            s.Capture();
        }

        void AttachSettings()
        {
            // Particle launch arguments are parsed only if they have not been already, and this
            // happens before the menu is attached.
            if (!_particleArgsParsed)
            {
                ParseParticleArgs();
            }
            // If InitSettings has not run, _menu is null and nothing is attached. No exception is
            // raised.
            _menu?.Attach();
        }
    }
}
