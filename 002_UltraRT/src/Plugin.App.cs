/*
 * Turns the post-process scene into HDR output on frames marked for native HDR, and saves HDR data
 * next to bench captures. Gates keyboard input so hotkeys pause while ULTRAKILL's console or a
 * text field holds the keyboard, and cycles render modes. Reads command-line flags for debug
 * modes, developer hotkeys and lava tuning. Dims point lights over lava in the packed light data
 * and resolves emitter brightness and glow, checking variant entries before the rule file. Light
 * variant keys edit shared toggle state and bump _toggleVersion, which SyncEmitterScales and other
 * readers compare to notice changes; ClassifyLight reads the lava list that DimLavaLights builds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    // Stage-1 HDR: float scene -> half16 scene feeding HDR10.
    private void HdrScenePreRender(Camera cam, PostProcessV2_Handler pp)
    {
        // Runs only on a frame marked native (_hdrNativeFrame equals the current frame), only once
        // installed, and only for the handler's virtual camera; any other camera rendering this
        // frame returns here without counting as a miss.
        if (_hdrNativeFrame != Time.frameCount || !_hdrInstalled || cam == null || pp == null || cam != pp.virtualCam)
            return;
        var scene = pp.mainTex;
        // A missing or non-ARGBHalf scene, or a missing kernel, is counted in _hdrSceneMissed,
        // which HdrCapture reports.
        if (scene == null || scene.format != RenderTextureFormat.ARGBHalf || _hdrSceneCs == null || _hdrSceneKernel < 0)
        { _hdrSceneMissed++; return; }
        // The intermediate texture is rebuilt whenever the scene size changes or it is no longer
        // created, so the CopyTexture below always sees matching size and format.
        if (_hdrSceneTex == null || _hdrSceneTex.width != scene.width || _hdrSceneTex.height != scene.height
            || !_hdrSceneTex.IsCreated())
        {
            // The old texture is released before it is replaced, so its GPU memory is not left
            // allocated.
            if (_hdrSceneTex != null)
                _hdrSceneTex.Release();
            // Random write lets the compute kernel write it; point filtering fits a
            // texel-for-texel copy back into the scene.
            _hdrSceneTex = new RenderTexture(scene.width, scene.height, 0, RenderTextureFormat.ARGBHalf, RenderTextureReadWrite.Linear)
            { enableRandomWrite = true };
            _hdrSceneTex.filterMode = FilterMode.Point;
            _hdrSceneTex.name = "UltraRT HDR Scene";
            _hdrSceneTex.hideFlags = HideFlags.HideAndDontSave;
            _hdrSceneTex.Create();
            // The native pointer belongs to this allocation, so it is refreshed only here,
            // together with the texture it points to.
            _hdrScenePtr = _hdrSceneTex.GetNativeTexturePtr();
        }
        // The buffer is created once and reused; Clear drops last frame's commands before they are
        // recorded again.
        _hdrSceneCmd ??= new CommandBuffer { name = "UltraRT HDR scene" };
        var cb = _hdrSceneCmd;
        cb.Clear();
        var cs = _hdrSceneCs;
        var k = _hdrSceneKernel;
        cb.SetComputeTextureParam(cs, k, HdrSceneSrcId, scene);
        cb.SetComputeTextureParam(cs, k, HdrSceneOutId, _hdrSceneTex);
        cb.SetComputeVectorParam(cs, HdrSceneDimId, new Vector4(scene.width, scene.height, 0, 0));
        cb.SetComputeVectorParam(cs, HdrSceneToneId, _hdrSceneTone);
        // Rounding up covers the image in 8x8 tiles with partial tiles at the edges: 1920x1080
        // gives (1920+7)/8 = 240 by (1080+7)/8 = 136 groups.
        cb.DispatchCompute(cs, k, (scene.width + 7) / 8, (scene.height + 7) / 8, 1);
        // The converted result replaces the scene texture's contents, so anything that reads
        // pp.mainTex later sees it.
        cb.CopyTexture(_hdrSceneTex, scene);
        // A second dispatch of a single group follows, with the dimension vector set to zero as
        // the only parameter changed.
        cb.SetComputeVectorParam(cs, HdrSceneDimId, Vector4.zero);
        cb.DispatchCompute(cs, k, 1, 1, 1);
        // HdrSubmitMap gets this same buffer before it executes, so whatever it records runs after
        // the copy.
        HdrSubmitMap(cb, _hdrSceneTex, _hdrScenePtr, 1f, 1f, 4);
        // Executes at once, during this camera's pre-render.
        Graphics.ExecuteCommandBuffer(cb);
        // Post-increment: the log line appears only for the first native frame; the counter is
        // also reported by HdrCapture.
        if (_hdrSceneFrames++ == 0)
            Logger.LogInfo($"HDR output: native float frame {scene.width}x{scene.height} handed to the "
                + $"present pass (camera depths: main {pp.mainCam?.depth}, HUD {pp.hudCam?.depth}, "
                + $"virtual {cam.depth})");
    }

    // Bench capture also saves the HDR output beside the PNG, so a headset-free check sees what
    // the HDR path produces.
    private void HdrCapture(string pngPath)
    {
        // Mode 0 turns capture off; mode 2 also names a binary file, and any other nonzero mode
        // passes null.
        if (_hdrCaptureMode == 0 || !HdrActive)
            return;
        // The log says which path fed the frame: native float this frame, native wanted but not
        // produced this frame, or the gain map.
        Logger.LogInfo($"HDR output: capture for {Path.GetFileName(pngPath)} "
            + $"({(_hdrNativeFrame == Time.frameCount ? "native float" : _hdrNative ? "native float wanted, not this frame" : "gain map")}; "
            + $"{_hdrSceneFrames} native frames so far, {_hdrSceneMissed} missed)");
        // For example "shot.png" becomes "shot.png.hdr10.bin"; the work is done by the delegate in
        // _hdrCapture.
        _hdrCapture(_hdrCaptureMode == 2 ? pngPath + ".hdr10.bin" : null);
    }

    // Debug modes and developer hotkeys are off unless enabled or launched for a bench run.
    private bool DebugModesActive => _debugModes || BenchLaunch;
    private bool DevHotkeysActive => _devHotkeys || BenchLaunch;

    /// <summary>
    /// Both flags can only switch on, and are matched whole and case-insensitively; a missing flag
    /// never clears a value already set.
    /// </summary>
    private void ParseHotkeyArgs()
    {
        var args = Environment.GetCommandLineArgs();
        if (args.Any(a => a.Equals("-ultrart-debug-modes", StringComparison.OrdinalIgnoreCase))) _debugModes = true;
        if (args.Any(a => a.Equals("-ultrart-dev-hotkeys", StringComparison.OrdinalIgnoreCase))) _devHotkeys = true;
    }

    /// <summary>
    /// Exactly three mode names count as player modes; i must be a valid index into Modes.
    /// </summary>
    static bool IsPlayerMode(int i)
        => Modes[i].name == PathTraceModeName || Modes[i].name == "relight" || Modes[i].name == "pt-dn";

    private void CycleMode(int dir)
    {
        // Player modes first; debug modes join the rotation only with DEBUG MODES enabled. The
        // rotation is never empty: PathTraceModeName always qualifies.
        var n = Modes.Length;
        var mode = _mode;
        // At most n steps; with dir of 1 or -1, n steps lead back to the starting mode.
        for (var tries = 0; tries < n; tries++)
        {
            // The double modulo keeps the index non-negative: going back from 0 with n = 5 gives
            // (-1 % 5 + 5) % 5 = 4.
            mode = ((mode + dir) % n + n) % n;
            if (DebugModesActive || IsPlayerMode(mode)) break;
        }
        _mode = mode;
        Logger.LogInfo($"Mode: {Modes[_mode].name}");
        Toast($"UltraRT mode: {Modes[_mode].name}");
    }

    // Called every Update, before anything reads the hotkeys: tell "console just closed" (the
    // key press ENDING it must not land in the game) from "still open" (while typing, every
    // keypress and Backspace belongs to the console field).
    private void UpdateHotkeyGuard()
    {
        var busy = ConsoleOpen() || TextFieldFocused();
        // Keys are live only when nothing is busy this frame or the previous one. They are held
        // on every busy frame and on the first frame after busy ends.
        _keysLive = !busy && !_keyboardBusyPrev;
        _keyboardBusyPrev = busy;
    }

    // ULTRAKILL's own console (`), which isn't a Unity UI field, so no field focus betrays it.
    // Read through a never-inlined method so a signature change can only fail HERE, loudly once.
    private bool ConsoleOpen()
    {
        // After one failure the console check is skipped for the rest of the session and always
        // reads as closed.
        if (_consoleCheckFailed)
            return false;
        // Because GameConsoleIsOpen is compiled separately, an error binding to the game's console
        // is raised here inside the try, not when ConsoleOpen itself is compiled.
        try { return GameConsoleIsOpen(); }
        catch (Exception e)
        {
            _consoleCheckFailed = true;
            Logger.LogWarning($"Hotkeys: cannot read ULTRAKILL's console state ({e.GetType().Name}: {e.Message}); "
                + "hotkeys are not paused while it is open");
            return false;
        }
    }
    /// <summary>
    /// NoInlining keeps the GameConsole reference in its own method body, so a binding error
    /// surfaces at its call in ConsoleOpen's try.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private static bool GameConsoleIsOpen() => GameConsole.Console.IsOpen;

    // Any text field the player is typing in: an IMGUI control, a TMP or a legacy uGUI InputField.
    private static bool TextFieldFocused()
    {
        // Any exception reads as "not focused", so a failure here never blocks hotkeys.
        try
        {
            // A nonzero keyboardControl means an IMGUI control holds keyboard focus.
            if (GUIUtility.keyboardControl != 0)
                return true;
            var es = UnityEngine.EventSystems.EventSystem.current;
            var selected = es != null ? es.currentSelectedGameObject : null;
            // With no EventSystem or nothing selected, no uGUI field can be focused.
            if (selected == null)
                return false;
            var tmp = selected.GetComponent<TMPro.TMP_InputField>();
            if (tmp != null && tmp.isFocused)
                return true;
            var legacy = selected.GetComponent<UnityEngine.UI.InputField>();
            return legacy != null && legacy.isFocused;
        }
        catch (Exception) { return false; }
    }

    // A dev hotkey: fires only with DEV HOTKEYS enabled; otherwise it says so once per session,
    // in the log and as a toast.
    private bool DevKey(bool pressed, string key)
    {
        // Returns true only for a press while developer hotkeys are on; an unpressed key never
        // triggers the hint.
        if (!pressed)
            return false;
        if (DevHotkeysActive)
            return true;
        // The flag is never reset here, so the hint appears once per session.
        if (!_devKeyHintShown)
        {
            _devKeyHintShown = true;
            Logger.LogInfo($"Hotkeys: {key} is a developer hotkey and they are off "
                + "([View] DevHotkeys, -ultrart-dev-hotkeys)");
            Toast($"{key} is a developer hotkey: turn them on in UltraRT's Advanced settings (View)");
        }
        return false;
    }

    // ===== Lava proxies =============================================================
    private LavaSettings LavaCfg => SceneProxies.Lava;

    private void ParseLavaArgs()
    {
        var args = Environment.GetCommandLineArgs();
        var lava = LavaCfg;
        // The index is shared with ParseF, which advances it to consume the value after a flag;
        // the loop's i++ then steps past that value.
        var i = 0;
        // "-ultrart-lava-glow 1.5" sets glow to 1.5; when a next argument exists it is consumed
        // even if it fails to parse, and the current value is kept as fallback.
        float ParseF(float fallback)
            => i + 1 < args.Length && float.TryParse(args[++i], System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var v) ? v : fallback;
        // Flags are compared in lower case; unknown arguments are ignored.
        for (; i < args.Length; i++)
            switch (args[i].ToLowerInvariant())
            {
                case "-ultrart-nolava": lava.enabled = false; break;
                case "-ultrart-lava-light": lava.lightScale = ParseF(lava.lightScale); break;
                case "-ultrart-lava-glow": lava.glow = ParseF(lava.glow); break;
                case "-ultrart-lava-pointlights": lava.pointLightScale = ParseF(lava.pointLightScale); break;
                case "-ultrart-lava-camera": lava.cameraGlow = ParseF(lava.cameraGlow); break;
                case "-ultrart-lava-loglights": _lavaLogLights = true; break;
            }
    }

    private void LoadLavaShader(AssetBundle bundle)
    {
        // The shader is found by exact name among every shader in the bundle.
        var shader = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/LavaProxy");
        if (shader == null)
            Logger.LogWarning("LavaProxy shader missing from bundle: lava is not ray traced");
        else if (!shader.isSupported)
            Logger.LogWarning("LavaProxy shader unsupported: lava is not ray traced");
        // A missing or unsupported shader leaves LavaShader null, the state the warnings report as
        // lava not being ray traced.
        SceneProxies.LavaShader = shader != null && shader.isSupported ? shader : null;
    }

    // Point lights over lava surfaces, dimmed to -ultrart-lava-pointlights. Matched by
    // containment and hue against the active lava surfaces, not by path, so a renamed or
    // recloned light still counts.
    private void DimLavaLights()
    {
        // The camera glow global is set on every call, clamped to zero or more, even when dimming
        // is skipped below.
        Shader.SetGlobalFloat(LavaCameraId, Mathf.Max(0f, LavaCfg.cameraGlow));

        var p = _proxies;
        var f = LavaCfg.pointLightScale;
        // No proxies, no lava, or a scale of about 1 means nothing to dim; the lava list keeps its
        // last contents, which ClassifyLight still reads.
        if (p == null || p.LavaCount == 0 || Mathf.Approximately(f, 1f)) return;
        // The light list is rebuilt only when the proxies object, its lava version or its light
        // count changes; otherwise the cached list is reused.
        if (!ReferenceEquals(p, _lavaLightsOwner) || p.LavaVersion != _lavaLightsVersion
            || p.Lights.Count != _lavaLightsCount)
        {
            _lavaLightsOwner = p;
            _lavaLightsVersion = p.LavaVersion;
            _lavaLightsCount = p.Lights.Count;
            _lavaLights.Clear();
            // ActiveLava fills _lavaZones with bounds and lava colour pairs.
            p.ActiveLava(_lavaZones);
            foreach (var l in p.Lights)
            {
                if (l == null || l.type == LightType.Directional) continue;
                var pos = l.transform.position;
                var hue = l.color;
                foreach (var (b, lc) in _lavaZones)
                {
                    // Proximity within 12 units only selects which lights get a diagnostic log
                    // line; it does not affect matching.
                    var near = b.SqrDistance(pos) < 12f * 12f;
                    // The lava box is widened 2 units sideways, 1 below and 6 above: over a
                    // surface whose top is y = 0, a light at y = 5 counts and one at y = 7 does
                    // not.
                    var over = pos.x >= b.min.x - 2f && pos.x <= b.max.x + 2f
                        && pos.z >= b.min.z - 2f && pos.z <= b.max.z + 2f
                        && pos.y >= b.min.y - 1f && pos.y <= b.max.y + 6f;
                    var chroma = Chroma(hue, lc);
                    if (_lavaLogLights && near)
                        Logger.LogInfo($"Lava light check: {Bench.GameControl.PathOf(l.transform)} at {pos:F1} "
                            + $"colour {hue} I {l.intensity:F2} r {l.range:F1} "
                            + $"on {l.isActiveAndEnabled}; lava {b.min:F1}..{b.max:F1} colour {lc}: "
                            + $"over {over} chroma {chroma:F2}");
                    // Needs a colour match of at least 0.9; break adds each light at most once, at
                    // its first matching zone.
                    if (!over || chroma < 0.9f) continue;
                    _lavaLights.Add(l);
                    break;
                }
            }
            // A log line is written only while the rebuild count is below 20. At most 12
            // names are listed.
            if (_lavaLightLogs++ < 20)
                Logger.LogInfo($"Lava lights: {_lavaLights.Count} point lights over {_lavaZones.Count} "
                    + $"active lava surfaces dimmed to x{f:F2}"
                    + (_lavaLights.Count > 0
                        ? ": " + string.Join(", ", _lavaLights.Take(12).Select(
                            l => $"{l.name} ({l.intensity:F1}, r {l.range:F0})")) : ""));
        }
        if (_lavaLights.Count == 0) return;
        // Scales the second float of each matched light's four-float record; _packedLights and
        // _lightData must be indexed alike for the first _lightCount lights.
        for (var i = 0; i < _lightCount; i++)
        {
            var l = _packedLights[i];
            if (l != null && _lavaLights.Contains(l))
                _lightData[i * 4 + 1] *= f;
        }
    }

    /// <summary>
    /// Cosine between RGB vectors, so brightness does not matter: (1,0.5,0) against (2,1,0) gives
    /// 1, while red (1,0,0) against (1,0.5,0) gives 1/1.118 = 0.894, below the 0.9 lava threshold;
    /// near-black gives 0.
    /// </summary>
    private static float Chroma(Color a, Color b)
    {
        var va = new Vector3(a.r, a.g, a.b);
        var vb = new Vector3(b.r, b.g, b.b);
        var m = va.magnitude * vb.magnitude;
        return m > 1e-6f ? Vector3.Dot(va, vb) / m : 0f;
    }

    // Unity appends " (Instance)" to material names and " [UltraRT]" to our clones; exact
    // material variants are selected by clean name, not by a prefix.
    private static string CleanMaterialName(string n)
        => (n ?? "").Replace(" (Instance)", "").Replace(" [UltraRT]", "").Trim();

    /// <summary>
    /// key[6..] drops "exact.": "exact.Lamp" matches only a name equal to "lamp" in any case, while
    /// "Lamp" matches any name containing it, such as "LampGlow".
    /// </summary>
    private static bool VariantNameMatches(string name, string key)
        => key.StartsWith("exact.", StringComparison.OrdinalIgnoreCase)
            ? string.Equals(name, key[6..], StringComparison.OrdinalIgnoreCase)
            : name.IndexOf(key, StringComparison.OrdinalIgnoreCase) >= 0;

    // Emitter brightness: selected variant entries first, then the rule file.
    private float EmitterLightScale(Material m, Texture emission, Transform source)
    {
        // 1 means unscaled whenever overrides are off or not loaded.
        if (!_lightOverrides || _lightOv == null || m == null) return 1f;
        var name = CleanMaterialName(m.name);
        // The first matching variant entry in insertion order wins and hides the rule file.
        foreach (var kv in _variantEmitters)
            if (VariantNameMatches(name, kv.Key)) return kv.Value;
        return _lightOv.Classes.EmitterScale(name,
            emission != null ? emission.name : "",
            source != null ? LightOverrides.NormalizedPath(source) : "", out _);
    }

    // Emitter glow shell. Same resolution order as brightness.
    private Vector2 EmitterGlow(Material src)
    {
        // Zero glow whenever overrides are off or not loaded.
        if (!_lightOverrides || _lightOv == null || src == null) return Vector2.zero;
        var name = CleanMaterialName(src.name);
        foreach (var kv in _variantGlow)
            if (VariantNameMatches(name, kv.Key)) return kv.Value;
        // The emission texture name for rule matching comes from _MainTex here.
        var emission = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
        return _lightOv.Classes.EmitterGlow(name, emission != null ? emission.name : "", null);
    }

    // Same, with the renderer's path for path rules. Whether a material has path rules is
    // cached per (material, rule key).
    private Vector2 EmitterGlowAt(Material src, Renderer renderer)
    {
        if (!_lightOverrides || _lightOv == null || src == null || renderer == null)
            return Vector2.zero;
        // The per-material cache is valid only for one rule key; a new key empties it.
        if (_pathGlowRulesKey != _lightOv.Classes.EmitterKey)
        {
            _pathGlowRulesKey = _lightOv.Classes.EmitterKey;
            _pathGlowMaterials.Clear();
        }
        // A material already known to have no path rules exits before any name work.
        if (_pathGlowMaterials.TryGetValue(src, out var probe) && !probe)
            return Vector2.zero;
        var name = CleanMaterialName(src.name);
        foreach (var kv in _variantGlow)
            if (VariantNameMatches(name, kv.Key)) return Vector2.zero;
        var emission = src.HasProperty("_MainTex") ? src.GetTexture("_MainTex") : null;
        var emissionName = emission != null ? emission.name : "";
        // HasPathGlow runs once per material per rule key; its answer is cached, true or false.
        if (!_pathGlowMaterials.TryGetValue(src, out probe))
            _pathGlowMaterials[src] = probe = _lightOv.Classes.HasPathGlow(name, emissionName);
        if (!probe)
            return Vector2.zero;
        return _lightOv.Classes.EmitterGlow(name, emissionName,
            LightOverrides.NormalizedPath(renderer.transform));
    }

    // Emitter scale changes rebuild the emitter glow and the emissive lights.
    private void SyncEmitterScales()
    {
        // A tuple of cheap inputs is compared element by element first, so the key string is built
        // only when one of them changed.
        var quick = (_lightOverrides, (object)_lightOv.Classes.EmitterKey,
            _lightOv.Classes.HasHandovers, (object)_lightOv.Scene, _handoverOn, _handoverGain, _handoverTint, _toggleVersion,
            _variantEmitters.Count, _variantGlow.Count);
        // An empty _emitterKey means no key was ever computed, which forces the first build.
        if (_emitterKey != "" && quick.Equals(_emitterQuick))
            return;
        _emitterQuick = quick;
        // Invariant culture keeps the numbers in the key the same in every locale; scene and
        // handover variant join the key only when handovers exist, and the key is "off" when
        // overrides are disabled.
        var key = !_lightOverrides ? "off"
            : _lightOv.Classes.EmitterKey + (_lightOv.Classes.HasHandovers ? "@" + _lightOv.Scene + HandoverVariantKey : "") + "#"
                + string.Join(";", _variantEmitters.Select(kv => kv.Key + "="
                    + kv.Value.ToString(System.Globalization.CultureInfo.InvariantCulture))) + "#"
                + string.Join(";", _variantGlow.Select(kv => kv.Key + "="
                    + kv.Value.x.ToString(System.Globalization.CultureInfo.InvariantCulture) + ","
                    + kv.Value.y.ToString(System.Globalization.CultureInfo.InvariantCulture)));
        // Inputs changed but the resulting key did not, so nothing is rebuilt.
        if (key == _emitterKey) return;
        var first = _emitterKey == "";
        _emitterKey = key;
        // On the very first computation, with no rules and no variant entries, the key is recorded
        // without a rebuild.
        if (first && _lightOv.Classes.EmitterKey == "" && _variantEmitters.Count == 0 && _variantGlow.Count == 0) return;
        _proxies?.SyncEmitterGlow();
        _emissive?.Clear();
        ResetLightHistories();
        Logger.LogInfo($"Emitter scales changed ({key}): emissive lights rebuild");
    }

    // ----- Light toggles (light. prefix) --------------------------------------------------
    private bool LightTogglesActive
        => !_handoverOn || _handoverGain != 1f || _classToggles.Count > 0 || _lightToggles.Count > 0 || _classSolo != null
            || _variantPolicies.Count > 0 || _variantEmitters.Count > 0 || _variantGlow.Count > 0;

    private void ClearLightToggles()
    {
        // Already at defaults: returns without bumping _toggleVersion, so nothing downstream
        // rebuilds.
        if (!LightTogglesActive) return;
        _variantEmitters.Clear();
        _variantGlow.Clear();
        _classToggles.Clear();
        _lightToggles.Clear();
        _variantPolicies.Clear();
        _classSolo = null;
        _handoverOn = true;
        _handoverGain = 1f;
        _toggleVersion++;
    }

    // ----- Light sets + class policies (lc.set) ------------------------------------------
    private void SetVariantPolicy(string spec, string value)
    {
        // LastIndexOf splits at the final dot: "a.b.intensity" gives class "a:b" and field
        // "intensity"; no dot, or a leading one, is rejected.
        var dot = spec.LastIndexOf('.');
        if (dot <= 0) { Logger.LogWarning($"Burst: lc.set needs CLASS.FIELD, got '{spec}'"); return; }
        var cls = spec[..dot].Replace('.', ':');
        var field = spec[(dot + 1)..].ToLowerInvariant();
        // The policy is created, and the version bumped, even when the field later proves unknown.
        if (!_variantPolicies.TryGetValue(cls, out var policy))
            _variantPolicies[cls] = policy = new LightPolicy();
        // Only the exact strings "0", "off" and "false" read as off for the flag fields.
        var on = value != "0" && value != "off" && value != "false";
        var f = ParseScale(value);
        switch (field)
        {
            case "intensity": policy.Intensity = f; break;
            case "range": policy.Range = f; break;
            case "reach": policy.Reach = f; break;
            case "medium": policy.Medium = f; break;
            case "surfaces": policy.Surfaces = on; break;
            case "shadows": policy.Shadows = on; break;
            case "disabled": policy.Disabled = on; break;
            default: Logger.LogWarning($"Burst: lc.set: unknown field '{field}'"); break;
        }
        _toggleVersion++;
    }

    private LightPolicy VariantPolicy(string cls)
    {
        if (_variantPolicies.Count == 0 || string.IsNullOrEmpty(cls)) return null;
        if (_variantPolicies.TryGetValue(cls, out var p)) return p;
        // A class such as "a:b" without its own policy falls back to the policy of "a".
        var dot = cls.IndexOf(':');  // shell classes fall back to their family policy
        return dot > 0 && _variantPolicies.TryGetValue(cls[..dot], out p) ? p : null;
    }

    private void SetClassToggle(string cls, float scale)
    {
        // Replaces any earlier entry for the class, ignoring case; a scale of 1 just removes it,
        // and negative scales clamp to 0.
        _classToggles.RemoveAll(kv => string.Equals(kv.Key, cls, StringComparison.OrdinalIgnoreCase));
        if (scale != 1f)
            _classToggles.Add(new KeyValuePair<string, float>(cls, Mathf.Max(0f, scale)));
        _toggleVersion++;
    }

    // off/on/<number>; anything else reads as on.
    private static float ParseScale(string v)
    {
        // null and "" read as 1; unparsable text reads as 1; "-2" clamps to 0.
        switch ((v ?? "").ToLowerInvariant())
        {
            case "off" or "false": return 0f;
            case "on" or "true" or "": return 1f;
        }
        if (!float.TryParse(v, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var f))
            return 1f;
        return Mathf.Max(0f, f);
    }

    private void ApplyLightVariant(string key, string value)
    {
        if (key.StartsWith("class.", StringComparison.OrdinalIgnoreCase))
        {
            // Dots in the class become colons, matching the class form used by VariantPolicy.
            SetClassToggle(key[6..].Replace('.', ':'), ParseScale(value));
            return;
        }
        if (key.StartsWith("set.", StringComparison.OrdinalIgnoreCase))
        {
            SetVariantPolicy(key[4..], value);
            return;
        }
        if (key.StartsWith("emit.", StringComparison.OrdinalIgnoreCase))
        {
            // Emitter entries are appended, not replaced; with duplicate keys the earlier one
            // wins, since lookups return the first match.
            _variantEmitters.Add(new KeyValuePair<string, float>(key[5..], ParseScale(value))); _toggleVersion++;
            return;
        }
        if (key.StartsWith("glow.", StringComparison.OrdinalIgnoreCase))
        {
            // "2,0.5" gives glow (2, 0.5); a single "2" gives (2, 0).
            var v = (value ?? "").Split(',');
            _variantGlow.Add(new KeyValuePair<string, Vector2>(key[5..],
                new Vector2(ParseScale(v[0]), v.Length > 1 ? ParseScale(v[1]) : 0f)));
            _toggleVersion++;
            return;
        }
        if (key.StartsWith("light.", StringComparison.OrdinalIgnoreCase))
        {
            _lightToggles.Add(new KeyValuePair<string, float>(key[6..], ParseScale(value))); _toggleVersion++;
            return;
        }
        if (key.Equals("solo", StringComparison.OrdinalIgnoreCase))
        {
            _classSolo = string.IsNullOrEmpty(value) || value == "0" || value == "off"
                ? null : value.Replace('.', ':');
            _toggleVersion++;
            return;
        }
        if (key.Equals("handover", StringComparison.OrdinalIgnoreCase))
        {
            // Handover stays on for anything but a zero scale, so unparsable text reads as on.
            _handoverOn = ParseScale(value) > 0f;
            _toggleVersion++;
            return;
        }
        if (key.Equals("hgain", StringComparison.OrdinalIgnoreCase))
        {
            _handoverGain = ParseScale(value);
            _toggleVersion++;
            return;
        }
        if (key.Equals("layer", StringComparison.OrdinalIgnoreCase))
        {
            // EnsureLightOverrides runs first so _lightOv exists before the layer is set; this key
            // does not bump _toggleVersion.
            EnsureLightOverrides();
            _lightOv.SetLayer(value == "0" || value == "off" ? null : value);
            return;
        }
        // Any other key fails the bench variant with an error.
        throw BenchVariantError($"unknown light variant 'lc.{key}'");
    }

    private void RestoreLightVariants()
    {
        ClearLightToggles();
        // The null-conditional call tolerates overrides never having been loaded.
        _lightOv?.SetLayer(null);
    }

    // The light's class: first by what it is attached to, then by the rule file's match on
    // the light's facts.
    private string ClassifyLight(Light l, string path, out string rule)
    {
        // "code" marks classes decided by the checks below, not by a rule.
        rule = "code";
        var t = l.transform;
        if (l.type == LightType.Directional)
            return Vector3.Dot(t.forward, Vector3.down) >= -0.05f ? "sun" : "skyfill";
        if (l.type != LightType.Spot && l.type != LightType.Point) return "other";
        var player = MonoSingleton<NewMovement>.Instance != null ? MonoSingleton<NewMovement>.Instance.transform : null;
        var playerCam = _camera != null ? _camera.transform : null;
        if ((player != null && t.IsChildOf(player)) || (playerCam != null && t.IsChildOf(playerCam))) return "player";
        // true includes inactive parents in the search.
        if (l.GetComponentInParent<EnemyIdentifier>(true) != null) return "enemy";
        if (l.GetComponentInParent<ItemIdentifier>(true) != null) return "item";
        // Lights not built by the proxies are effects; only build lights reach lava and rule
        // matching.
        if (_proxies == null || !_proxies.IsBuildLight(l)) return "effect";
        // Reads the lava list kept by DimLavaLights.
        if (_lavaLights.Contains(l)) return "lava";
        var facts = new LightFacts
        {
            Path = path,
            Type = l.type == LightType.Spot ? "spot" : "point",
            Range = l.range,
            Intensity = l.intensity,
            Saturation = LightFacts.SaturationOf(l.color),
            Fixture = _proxies.FixtureBounds.ContainsKey(l),
            Lifted = _fixtureLifts.ContainsKey(l),
            Enclosed = _proxies.StaticEnclosed.Contains(l),
            Orb = _proxies.OrbLights.Contains(l) || _proxies.OrbFixtureLights.Contains(l),
        };
        // Scripted when any attached behaviour's type name passes HasWord against ScriptWords.
        foreach (var comp in l.GetComponents<MonoBehaviour>())
            if (comp != null && HasWord(comp.GetType().Name, ScriptWords)) { facts.Scripted = true; break; }
        facts.Animated = l.GetComponentInParent<Animator>() != null || l.GetComponentInParent<Animation>() != null;
        var hit = _lightOv.Classes.Match(in facts);
        // No rule match gives "other" with an empty rule, unlike the "code" of the fixed checks.
        if (hit == null)
        {
            rule = "";
            return "other";
        }
        rule = hit.Name ?? "(unnamed)";
        // _matchedRule is overwritten by each successful match.
        _matchedRule = hit;
        return hit.Class;
    }
}
