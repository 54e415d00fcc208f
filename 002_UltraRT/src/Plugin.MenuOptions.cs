/*
 * Builds the plugin's settings menu. InitSettings creates a SettingsMenu over the BepInEx logger
 * and config, stores it in _menu and maps each view-mode enum member to its index in Modes. It
 * then registers every option under a heading as a config section and key with a label, a getter,
 * a setter and optional launch switches. Getters and setters either go through a
 * SettingsMenuBinding or touch settings fields directly, and some setters also reset a filter or
 * history. AttachSettings comes later and attaches the stored menu, so nothing is attached unless
 * InitSettings has run first.
 */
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
        /// <summary>
        /// Registers the menu entries and calls Capture at the end. The only work before the
        /// entries is building the mode map, which the binding needs for the view-mode choice.
        /// </summary>
        void InitSettings()
        {
            // The menu is kept in the _menu field so AttachSettings can reach it later. The local
            // s only shortens the many calls below.
            var s = _menu = new SettingsMenu(Logger, Config);
            // Mode-by-name resolution for launch args, from the enum itself. The
            // UIs (everywhere but here) work from the combo and never need it.
            var modeOf = new Dictionary<ViewModeChoice, int>();
            // Each entry of Modes is matched to a ViewModeChoice member by its mode text with each
            // hyphen-separated part capitalised, so "pt-dn" is tried as "PtDn".
            for (int m = 0; m < Modes.Length; m++)
                if (Enum.TryParse(string.Concat(Modes[m].name.Split('-').Select(CapitalizeFirst)), out ViewModeChoice mc))
                {
                    // This maps an enum member to its position in Modes. For example, if "pt-dn"
                    // sits at index 2, it becomes "PtDn" and gives modeOf[PtDn] = 2. If two mode
                    // texts map to the same member, the later index wins and the count falls below
                    // Modes.Length.
                    modeOf[mc] = m;
                }
            // This warns when a mode text fails to parse or when an enum member has no mode.
            if (modeOf.Count != Modes.Length || modeOf.Count != Enum.GetValues(typeof(ViewModeChoice)).Length)
                Logger.LogWarning($"Settings menu: ViewModeChoice and Plugin.Modes differ " +
                    $"({Enum.GetValues(typeof(ViewModeChoice)).Length} vs {Modes.Length}); " +
                    $"modes without a match are not in the menu");
            // The binding holds the plugin and the mode map. The view, quality, path-tracing and
            // DLSS entries below read and write through its paired Get/Set methods instead of
            // lambdas.
            var b = new SettingsMenuBinding { plugin = this, modeOf = modeOf };

            // Each block of entries below is preceded by its own Group assignment, so the order of
            // these statements decides which heading an entry is listed under.
            s.Group = "View";
            // The argument order is config section, key, menu label, getter, setter, and then any
            // number of launch switches. The text in square brackets is only part of the label,
            // naming the hotkey from the Keybinds list.
            s.Bool("View", "Enabled", "Ray tracing  [F7]", b.GetViewEnabled, b.SetViewEnabled, "-ultrart-off").SessionOnly().Basic();
            // The file holds the mode name (the Awake entry), the menu shows the label.
            s.Choice("View", "DefaultMode", "View mode  [PgUp/PgDn]", b.GetViewMode, b.SetViewMode,
                b.ViewModeName, b.ViewModeLabel, "-ultrart-view").Legacy().Basic();
            // The same section with a different key gives a separate config entry. "Enabled" and
            // "GameDither" both live under "View".
            s.Bool("View", "GameDither", "The game's screen dither while ray traced",
                b.GetGameDither, b.SetGameDither, "-ultrart-game-dither").Basic();
            s.Bool("View", "DebugModes", "Debug views in the Page Up / Page Down cycle",
                b.GetDebugModes, b.SetDebugModes, "-ultrart-debug-modes");
            s.Bool("View", "DevHotkeys", "Developer hotkeys (F2, F3, F6, F9, F10, F11) and shader hot reload",
                b.GetDevHotkeys, b.SetDevHotkeys, "-ultrart-dev-hotkeys");

            s.Group = "Quality and performance";
            // The preset reads its value through DetectQualityPreset on the plugin and writes
            // through the binding. It uses its own key and label functions, in the same way the
            // view-mode choice uses ViewModeName and ViewModeLabel.
            s.Choice("Quality", "Preset", "Quality preset", DetectQualityPreset, b.SetQualityPreset,
                QualityPresetKey, QualityPresetLabel, "-ultrart-preset").SessionOnly().Basic();
            // The trace resolution is a choice between keyed values, not a float, so only the
            // values that TraceQualityKey names can be stored.
            s.Choice("Quality", "TraceScale", "Trace resolution", b.GetTraceQuality, b.SetTraceQuality,
                TraceQualityKey, TraceQualityLabel, "-ultrart-scale").Basic();
            // The radiance cache takes two launch switches. Either one can be used to set it.
            s.Choice("Quality", "RadianceCache", "Radiance cache  [F3]", b.GetCacheMode, b.SetCacheMode,
                RadianceCacheModeKey, RadianceCacheModeLabel, "-ultrart-nocache", "-ultrart-cache-mode");
            s.Choice("Quality", "LightSampler", "Light sampling  [F6]", b.GetLightSamplingMode, b.SetLightSamplingMode,
                LightSamplingModeKey, LightSamplingModeLabel, "-ultrart-lights");

            // The heading says these entries apply to the pathtrace view mode, but the
            // path-tracing and DLSS entries that follow are registered with the menu in every
            // mode.
            s.Group = "Path tracing (view mode pathtrace)";
            s.Choice("PathTrace", "Denoiser", "Denoiser", b.GetDenoiser, b.SetDenoiser,
                DenoiserKey, DenoiserLabel, "-ultrart-pt-denoiser").Basic();
            // This entry and the next both list "-ultrart-pt-scale". The one switch is bound to
            // the DLSS RR resolution and also to the resolution used with UltraRT's denoiser.
            s.Choice("PathTrace", "ScaleRR", "Render resolution with DLSS RR", b.GetRrScale, b.SetRrScale,
                RrScaleKey, RrScaleLabel, "-ultrart-pt-scale").Basic();
            s.Choice("PathTrace", "Scale", "Render resolution with UltraRT's denoiser", b.GetPtScale, b.SetPtScale,
                PtScaleKey, PtScaleLabel, "-ultrart-pt-scale").Basic();
            s.Bool("PathTrace", "Remodulate", "UltraRT's denoiser: exact texels (remodulation)", b.GetRemodulate, b.SetRemodulate);
            // The setters round to whole counts and clamp to 1..4.
            s.Float("PathTrace", "Paths", "Paths per pixel", 1, 4, 0, b.GetPaths, b.SetPaths, "-ultrart-pt-paths");
            // Like Paths, this takes whole numbers from 1 to 4. A zero in the last numeric
            // argument goes with count entries, while most fractional entries pass 2.
            s.Float("PathTrace", "Bounces", "Bounces per path", 1, 4, 0, b.GetBounces, b.SetBounces, "-ultrart-pt-bounces");
            s.Float("PathTrace", "DirectSamples", "Light samples per pixel (DLSS RR)", 1, 4, 0, b.GetDirectSamplesRr, b.SetDirectSamplesRr);
            s.Bool("PathTrace", "CacheTail", "Radiance cache after the last bounce", b.GetCacheTail, b.SetCacheTail, "-ultrart-pt-nocache");
            // Footprint is the one path-tracing float that can be 0, which the label gives as off.
            // Its range runs to 8 cells.
            s.Float("PathTrace", "Footprint", "End wide paths in the cache (cells; 0 = off)", 0, 8, 2, b.GetFootprint, b.SetFootprint, "-ultrart-pt-footprint");
            s.Bool("PathTrace", "SkyAtVertices", "Sky sample at every bounce", b.GetSkyAtVertices, b.SetSkyAtVertices);

            // This entry has two launch switches, one to turn it on and one to turn it off.
            s.Bool("DLSS", "RayReconstruction", "DLSS RR in relight / pt-dn  [Ctrl+F8]", b.GetRrEnabled, b.SetRrEnabled,
                "-ultrart-rr", "-ultrart-norr").Legacy().Basic();
            // The key "Remodulate" is used in the PathTrace section as well. The two entries stay
            // apart because their sections differ.
            s.Bool("DLSS", "Remodulate", "DLSS RR: exact texels (remodulation)", b.GetRrRemodulate, b.SetRrRemodulate, "-ultrart-rr-noremod");

            s.Group = "Lighting";
            // A float entry takes a minimum and a maximum after the label. Here the light
            // reference runs from 0.05 to 1.0, so it can never reach zero from the menu.
            s.Float("Relight", "LightReference", "Light reference", 0.05f, 1.0f, 2, b.GetRelightRef, b.SetRelightRef, "-ultrart-relight-ref");
            s.Float("Relight", "Exposure", "Light exposure", 0.25f, 4.0f, 2, b.GetRelightExposure, b.SetRelightExposure, "-ultrart-relight-exposure");
            s.Float("Relight", "FillCut", "Fill light cut", 0f, 1f, 2, b.GetRelightFillCut, b.SetRelightFillCut, "-ultrart-relight-fill");
            s.Bool("Relight", "SkyGI", "Sky + linear light  [Ctrl+F5]", b.GetSkyGI, b.SetSkyGI);
            s.Bool("Relight", "SkySampling", "Sample the sky directly", b.GetSkySampling, b.SetSkySampling, "-ultrart-sky-sampling");
            s.Float("Relight", "SkyScale", "Sky light", 0f, 3f, 2, b.GetSkyScale, b.SetSkyScale, "-ultrart-sky-scale");
            s.Float("Relight", "HighlightHue", "Hot reds turn orange, not pink (0 = off)", 0f, 1f, 2,
                b.GetTonemapHue, b.SetTonemapHue, "-ultrart-relight-hue");
            // The switch name is a negative form, like the others in "-ultrart-no…", while the
            // entry itself is stored as a positive "enabled" value.
            s.Bool("Lighting", "EmissiveLights", "Emissive lighting  [F5]", b.GetEmissiveEnabled, b.SetEmissiveEnabled, "-ultrart-noemissive");
            s.Float("Lighting", "EmissiveScale", "Emissive brightness", 0f, 8f, 2,
                b.GetEmissiveLightScale, b.SetEmissiveLightScale, "-ultrart-emissive-scale");
            // The setter calls ResetLightHistories after storing the flag. It does so on every
            // write, even when the value does not change.
            s.Bool("Lighting", "PortalLights", "Lights shine through portals (layer 8)",
                () => _portalLights, v => { _portalLights = v; ResetLightHistories(); }, "-ultrart-portal-lights");

            // The getters and setters in this group work on _aeSettings fields directly, with no
            // binding method.
            s.Group = "Auto exposure";
            // Bound directly by ParseExposureArgs; Ctrl+F4 toggles it for the session.
            s.Bool("Relight", "AutoExposure", "Auto exposure  [Ctrl+F4]",
                () => _aeSettings.enabled, v => { _aeSettings.enabled = v; _autoExposure?.Reset(); },
                "-ultrart-relight-autoexposure").Legacy();
            // The menu range for RtBrightness is 0 to 1, and the label gives 0 as matching the
            // game's own brightness.
            s.Float("Relight", "RtBrightness", "RT brightness (0 = as the game)", 0f, 1f, 2,
                () => _aeSettings.rtBrightness, v => _aeSettings.rtBrightness = v, "-ultrart-rt-brightness").Basic();
            s.Float("Relight", "AutoExposureKey", "Target brightness", 0.1f, 1.0f, 2,
                () => _aeSettings.key, v => _aeSettings.key = v, "-ultrart-ae-key");
            // Through the menu, the darkest-exposure range (-6 to 0 EV) and the brightest-exposure
            // range (0 to 3 EV) only meet at 0. This keeps the minimum from going above the
            // maximum.
            s.Float("Relight", "AutoExposureMin", "Darkest exposure (EV)", -6f, 0f, 1,
                () => _aeSettings.minEv, v => _aeSettings.minEv = v, "-ultrart-ae-min");
            s.Float("Relight", "AutoExposureMax", "Brightest exposure (EV)", 0f, 3f, 1,
                () => _aeSettings.maxEv, v => _aeSettings.maxEv = v, "-ultrart-ae-max");

            s.Group = "Effects";
            // As with auto exposure, turning this on or off resets _volumetrics. The
            // null-conditional call makes the reset a no-op before that object exists.
            s.Bool("Volumetrics", "Enabled", "Volumetric light and fog  [Ctrl+F6]",
                () => _volSettings.enabled, v => { _volSettings.enabled = v; _volumetrics?.Reset(); },
                "-ultrart-volumetrics").Legacy().Basic();
            s.Float("Volumetrics", "Density", "Fog density", 0f, 4f, 2,
                () => _volSettings.densityScale, v => _volSettings.densityScale = v, "-ultrart-vol-density");
            s.Float("Volumetrics", "ShaftStrength", "Light shaft strength", 0f, 4f, 2,
                () => _volSettings.strength, v => _volSettings.strength = v, "-ultrart-vol-strength");
            // The material entries go through Plugin methods instead of lambdas, so any checks or
            // side effects sit in those methods.
            s.Bool("Materials", "Enabled", "Surface detail maps  [Ctrl+F1]", GetMaterialMapsEnabled, SetMaterialMapsEnabled, "-ultrart-materials").Legacy();
            s.Float("Materials", "NormalStrength", "Detail strength (relight, pt-dn)", 0f, 4f, 2, GetNormalStrength, SetNormalStrength, "-ultrart-materials-normal").Legacy();
            s.Float("Materials", "Roughness", "Roughness variation", 0f, 2f, 2, GetRoughness, SetRoughness, "-ultrart-materials-roughness").Legacy();
            s.Float("Effects", "StainedGlassProjection", "Stained-glass light on floors and walls (strength in daylight, 0 = off)", 0f, 8f, 2,
                () => _sgSettings.strength, v => _sgSettings.strength = v, "-ultrart-stained-glass");
            s.Float("Materials", "FleshSubsurface", "Flesh subsurface glow (strength, 0 = off)", 0f, 2f, 2, GetFleshSss, SetFleshSss, "-ultrart-flesh-sss");
            // Each toggle of reflections resets _reflFilter when it exists. Changing the strength
            // below does not reset it.
            s.Bool("Reflections", "Enabled", "Reflections  [F4]",
                () => _reflSettings.enabled, v => { _reflSettings.enabled = v; _reflFilter?.Reset(); }, "-ultrart-noreflections").Basic();
            s.Float("Reflections", "Strength", "Reflection strength", 0f, 2f, 2,
                () => _reflSettings.reflStrength, v => _reflSettings.reflStrength = v, "-ultrart-refl-strength");
            // V1 shows in reflections while its model is traced and some ray kinds see it.
            s.Bool("Reflections", "PlayerInReflections", "V1 in reflections",
                () => SceneProxies.TracePlayerModel && (_playerRays & 15) != 0,
                v => { SceneProxies.TracePlayerModel = v; if (v && (_playerRays & 15) == 0) _playerRays = 15; },
                "-ultrart-player-rays", "-ultrart-noplayer").Basic();
            s.Bool("Reflections", "RtMirrors", "Ray-traced mirrors", () => _rtMirrors, v => _rtMirrors = v, "-ultrart-rtmirrors");
            // Lit particles follow the same pattern: the flag is stored, then _particleLight is
            // reset if it exists.
            s.Bool("Particles", "Lit", "Lit particles: smoke, dust, blood spray  [Shift+F7]",
                () => _particleSettings.enabled, v => { _particleSettings.enabled = v; _particleLight?.Reset(); }, "-ultrart-particles").Legacy().Basic();
            // Clearing _vmHistValid on every toggle marks the viewmodel history as invalid.
            s.Bool("Viewmodel", "Enabled", "Ray-traced lighting on the gun and arms  [Ctrl+F7]",
                () => _vmEnabled, v => { _vmEnabled = v; _vmHistValid = false; }, "-ultrart-viewmodel").Legacy().Basic();
            // The getter shows on if any one of the three effect-light flags is on. The chained
            // setter writes the same value to all three and to _effectLightsEnabled. For example,
            // with only flicker on the entry reads true, and switching it off clears all four.
            s.Bool("Effects", "EffectLights", "Effect lights",
                () => _effectSettings.spawnedLights || _effectSettings.virtualLights || _effectSettings.flicker,
                v => _effectLightsEnabled = _effectSettings.spawnedLights = _effectSettings.virtualLights = _effectSettings.flicker = v,
                "-ultrart-noeffectlights");
            // Beam, parry and lightning strengths share a 0 to 3 range, and 0 turns each one off
            // as the labels say.
            s.Float("Effects", "BeamLights", "Combat beam lights (strength, 0 = off)", 0f, 3f, 2,
                () => _effectSettings.beamLights, v => _effectSettings.beamLights = v, "-ultrart-beam-lights");
            s.Float("Effects", "ParryLight", "Parry light burst (strength, 0 = off)", 0f, 3f, 2,
                () => _effectSettings.parryLight, v => _effectSettings.parryLight = v, "-ultrart-parry-light");
            s.Float("Effects", "LightningFlash", "Lightning flash (strength, 0 = off)", 0f, 3f, 2,
                () => _effectSettings.lightningFlash, v => _effectSettings.lightningFlash = v, "-ultrart-lightning-flash");
            s.Bool("Effects", "EffectReflections", "Fire and explosions in reflections",
                () => _fxgSettings.enabled, v => _fxgSettings.enabled = v, "-ultrart-noeffectgeometry");
            s.Bool("Effects", "Lava", "Ray-traced lava and acid", () => SceneProxies.Lava.enabled, v => SceneProxies.Lava.enabled = v, "-ultrart-nolava");
            // Caustics go through Plugin getter and setter methods. Water ripples, two entries
            // down, write _waterImpulseSettings directly.
            s.Float("Effects", "Caustics", "Water caustics (strength, 0 = off)", 0f, 3f, 2, GetCausticsStrength, SetCausticsStrength, "-ultrart-caustics");
            s.Bool("Effects", "CausticShadows", "Water caustics: shadows", GetCausticsShadows, SetCausticsShadows, "-ultrart-caustics-noshadow");
            s.Float("Effects", "RippleCaustics", "Ripple caustics under water (strength, 0 = off)", 0f, 2f, 2, GetCausticsRipple, SetCausticsRipple, "-ultrart-ripple-caustics");
            s.Float("Effects", "WaterAbsorption", "Deep water absorption (per metre, 0 = off)", 0f, 1.5f, 2, GetWaterAbsorb, SetWaterAbsorb, "-ultrart-water-absorb");
            s.Float("Effects", "InteractiveWaterRipples", "Water ripples from splashes, wakes and explosions (strength, 0 = off)", 0f, 2f, 2,
                () => _waterImpulseSettings.impulses, v => _waterImpulseSettings.impulses = v, "-ultrart-water-impulses");

            s.Group = "Screen effects";
            // The lambdas in this group capture the local fx, not the field. They work on what
            // _vfxSettings held when InitSettings ran, not on any later reassignment of the field.
            var fx = _vfxSettings;
            s.Bool("ScreenEffects", "Enabled", "Screen effects  [Ctrl+F2]", () => fx.enabled, v => fx.enabled = v, "-ultrart-vfx");
            s.Bool("ScreenEffects", "Bloom", "Bloom  [Shift+F2]", () => fx.bloom, v => fx.bloom = v, "-ultrart-bloom");
            s.Float("ScreenEffects", "BloomStrength", "Bloom strength", 0f, 2f, 2, () => fx.bloomStrength, v => fx.bloomStrength = v, "-ultrart-bloom-strength");
            s.Bool("ScreenEffects", "SoftParticles", "Soft particles", () => _particleSettings.soft, v => _particleSettings.soft = v, "-ultrart-particles-soft");
            s.Bool("ScreenEffects", "HeatHaze", "Heat haze over lava and fire", () => fx.heatHaze, v => fx.heatHaze = v, "-ultrart-heathaze");
            // The strengths are multiples of the default amplitudes.
            s.Float("ScreenEffects", "HeatHazeStrength", "Heat haze strength", 0f, 3f, 2,
                () => fx.heatAmplitude / VfxSettings.HeatAmplitudeDefault, v => fx.heatAmplitude = v * VfxSettings.HeatAmplitudeDefault, "-ultrart-heathaze-strength");
            s.Bool("ScreenEffects", "Shockwaves", "Explosion shockwaves", () => fx.shockwaves, v => fx.shockwaves = v, "-ultrart-shockwaves");
            // The stored amplitude is the menu value times ShockAmplitudeDefault, and the getter
            // divides it back. A menu value of 1.5 stores 1.5 times the default and reads back as
            // 1.5, while 0 stores an amplitude of 0.
            s.Float("ScreenEffects", "ShockwaveStrength", "Shockwave strength", 0f, 3f, 2,
                () => fx.shockAmplitude / VfxSettings.ShockAmplitudeDefault, v => fx.shockAmplitude = v * VfxSettings.ShockAmplitudeDefault, "-ultrart-shockwave-strength");
            s.Bool("ScreenEffects", "DebrisGlow", "Glowing explosion debris", () => fx.debrisGlow, v => fx.debrisGlow = v, "-ultrart-debris-glow");
            s.Bool("ScreenEffects", "Underwater", "Underwater shafts, fog and distortion", () => fx.underwater, v => fx.underwater = v, "-ultrart-underwater");
            // Like fx, wet is captured by the wetness lambdas below, so they work on the object
            // _wetSettings held at this point.
            var wet = _wetSettings;
            s.Bool("Wet", "Rain", "Rain wetness and puddles", () => wet.rain, v => wet.rain = v, "-ultrart-wet-rain");
            s.Float("Wet", "RainWetness", "Rain wetness", 0f, 1f, 2, () => wet.rainWetness, v => wet.rainWetness = v, "-ultrart-wet-rain-strength");
            s.Bool("Wet", "Blood", "Wet blood (fresh stains are glossy)", () => wet.blood, v => wet.blood = v, "-ultrart-wet-blood");
            // The blood drying time is set in whole seconds from 5 to 180, so it can never be
            // zero.
            s.Float("Wet", "BloodDryTime", "Blood drying time (s)", 5f, 180f, 0, () => wet.bloodDryTime, v => wet.bloodDryTime = v, "-ultrart-wet-blood-dry");
            s.Bool("Wet", "StainReflections", "Blood stains in reflections", () => wet.stainReflections, v => wet.stainReflections = v, "-ultrart-stain-reflections");
            s.Float("Wet", "Puddles", "Puddles", 0f, 1f, 2, () => wet.puddles, v => wet.puddles = v, "-ultrart-wet-puddles");

            // Every entry in this block except HDRHighlights takes a float or bool from a Plugin
            // field named _hdr….
            s.Group = "HDR display";
            // These entries are bound directly by InitHdr; a change to HDR itself applies after a
            // restart, the others on the next frame.
            s.Bool("Display", "HDR", "HDR output (applies after a restart)", () => _hdrRequested, v => _hdrRequested = v, "-ultrart-hdr").Legacy().Basic();
            // A paper-white value of 0 is a separate case, as the label says, and not a zero
            // brightness. The same holds for HDRPeak below.
            s.Float("Display", "HDRPaperWhiteNits", "Paper white (nits; 0 = as Windows shows SDR)", 0f, 500f, 0,
                () => _hdrPaperWhite, v => _hdrPaperWhite = v, "-ultrart-hdr-paperwhite").Legacy().Basic();
            s.Float("Display", "HDRPeak", "Peak brightness (nits; 0 = the display's)", 0f, 4000f, 0,
                () => _hdrPeak, v => _hdrPeak = v, "-ultrart-hdr-peak").Legacy().Basic();
            // The multipliers for glowing surfaces, lava, sky and effects are limited to the range
            // 1 to 4, so in HDR none of these can be set below its SDR brightness.
            s.Float("Display", "HDREmissive", "Glowing surfaces (x their SDR brightness)", 1f, 4f, 2,
                () => _hdrEmissive, v => _hdrEmissive = v, "-ultrart-hdr-emissive").Legacy();
            s.Float("Display", "HDRLava", "Lava and acid (x their SDR brightness)", 1f, 4f, 2,
                () => _hdrGameSurfaces, v => _hdrGameSurfaces = v, "-ultrart-hdr-lava").Legacy();
            s.Float("Display", "HDRSky", "Sky (x its SDR brightness)", 1f, 4f, 2,
                () => _hdrSky, v => _hdrSky = v, "-ultrart-hdr-sky").Legacy();
            s.Float("Display", "HDREffects", "Effects: fire, explosions, beams (x their SDR brightness)", 1f, 4f, 2,
                () => _hdrEffects, v => _hdrEffects = v, "-ultrart-hdr-effects").Legacy();
            s.Float("Display", "HDRBloom", "Bloom above white (room, display units)", 0f, 4f, 2,
                () => _hdrBloom, v => _hdrBloom = v, "-ultrart-hdr-bloom").Legacy();
            s.Bool("Display", "HDRHighlights", "Ray-traced highlights above white",
                () => _hdrHighlights, v => _hdrHighlights = v, "-ultrart-hdr-highlights").Legacy();

            // These two calls add their entries to the same menu s. Because they run after the HDR
            // block, their entries come after it.
            LightEditorSettings(s);
            CineSettingsMenu(s);
            // The reload button calls ReloadShaders directly. The keybind list notes that it works
            // without the developer hotkeys.
            s.Action("Reload shaders  [F9]", ReloadShaders);

            // Each string is a key and a description separated by "|". The "Developer keys" line
            // is written the same way and introduces the keys after it. CineKeybinds is appended
            // at the end of the list.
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
                "Ctrl+F9|light classifier (docs/lighting-overrides.md)",
                "Developer keys|only with Advanced > Developer hotkeys (always in bench launches):",
                "F2|temporal upsampler",
                "F3|radiance cache mode (Ctrl+F3: its debug view)",
                "F6|light sampling (RIS / reference)",
                "F9|reload shaders (the Reload shaders button works without the developer keys)",
                "F10|record a camera path (bench)",
                "F11|save the current pose (bench)",
            }.Concat(CineKeybinds).ToArray();
            // Capture is the last call, made only once every entry, both sub-menus and the keybind
            // list are in place.
            s.Capture();
        }

        /// <summary>
        /// Runs after InitSettings. It is where the stored menu is attached.
        /// </summary>
        void AttachSettings()
        {
            // ParseParticleArgs runs here only while _particleArgsParsed is false, and it runs
            // before the menu is attached.
            if (!_particleArgsParsed)
            {
                ParseParticleArgs();
            }
            // The null-conditional call skips Attach when InitSettings has not yet created the
            // menu.
            _menu?.Attach();
        }
    }
}
