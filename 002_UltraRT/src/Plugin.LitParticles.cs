/*
 * Runs several per-frame and reporting jobs that share the plugin's camera, proxies and settings:
 * turning per-pixel motion bytes into classes for a tinted PNG and markdown noise tables,
 * snapshotting and restoring viewmodel Animator state, building light-mask bits and uploading
 * mover data, and driving lit particles. For lit particles, UpdateParticles parses settings once
 * and reloads shaders when the asset bundle changes. It activates the particle materials only
 * while TraceParticleLight has stamped _particleTracedFrame within the last 30 frames.
 * TraceParticleLight publishes the traced texture and camera globals, and UpdateParticles zeroes
 * the camera global again on deactivation. SnapshotViewmodelAnimators must run before
 * RestoreViewmodelAnimators can use its list.
 */
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltraRT;

public partial class Plugin
{
    #region Motion noise report

    /// <summary>
    /// The tests run in a fixed order, so the first matching bit wins. A byte with bits 64, 4 and 2
    /// set gives class 0, not 1.
    /// </summary>
    private static int MotionClass(byte b, int x, int y, int w, int h)
    {
        // A byte without bit 64 set has no traced surface, so it goes to class 5
        // before any other bit is looked at.
        if ((b & 64) == 0) return 5;
        if ((b & 4) != 0) return 0;
        if ((b & 2) != 0) return 1;
        if ((b & 1) != 0) return 2;
        // Pixels within w / 10 columns or h / 10 rows of any edge count as
        // border, class 3. This only applies once none of bits 4, 2 and 1 is set.
        if (x < w / 10 || x >= w - w / 10 || y < h / 10 || y >= h - h / 10) return 3;
        // This is reached only for an interior pixel that has bit 64 and none of 4, 2, 1. For
        // example, 72 (64|8) gives class 6 and plain 64 gives class 4. At w = 1920 the border band
        // is x < 192 or x >= 1728.
        if ((b & 8) == 0) return 4;
        return 6;
    }

    /// <summary>Writes the motion class of each screen pixel as a tint over the dimmed luma.</summary>
    private static void SaveClassImage(string path, byte[] motion, int tw, int th, int w, int h, int visW, int visH, int gx, int gy, byte[] luma)
    {
        // Indexed by the value MotionClass returns, 0 to 6. Entries 4 and 5 are never used as
        // tints, because those classes are drawn as plain grey below.
        var palette = new[]
        {
            new Color32(255, 255, 0, 255),
            new Color32(255, 0, 255, 255),
            new Color32(255, 64, 0, 255),
            new Color32(0, 160, 255, 255),
            new Color32(0, 0, 0, 255),
            new Color32(0, 0, 0, 255),
            new Color32(0, 255, 64, 255),
        };
        // Output is row-major at screen size, the same layout as luma, so luma must hold at least
        // w * h bytes.
        var pixels = new Color32[w * h];
        for (var y = 0; y < h; y++)
        {
            // Maps the centre of the output row into the visible part of the motion grid, then
            // adds the offset and clamps to the last row. For example, h = 1080, visH = 540, y =
            // 10 gives 10.5 * 540 / 1080 = 5.25, which becomes row 5 + gy.
            var ty = Math.Min(th - 1, (int)((y + 0.5f) * visH / h) + gy);
            for (var x = 0; x < w; x++)
            {
                var tx = Math.Min(tw - 1, (int)((x + 0.5f) * visW / w) + gx);
                // The border test gets screen coordinates, so its 10% band is measured in output
                // pixels, not motion texels.
                var cls = MotionClass(motion[ty * tw + tx], x, y, w, h);
                // Dividing luma by 3 dims the scene so the tint shows, for example 240 becomes 80.
                var grey = (byte)(luma[y * w + x] / 3);
                var tint = palette[cls];
                // Tinted classes add two-thirds of the palette colour, clamped per channel. Grey
                // 80 with yellow gives 80 + 170 = 250 red, 250 green and 80 blue.
                pixels[y * w + x] = cls == 4 || cls == 5
                    ? new Color32(grey, grey, grey, 255)
                    : new Color32((byte)Math.Min(255, grey + tint.r * 2 / 3), (byte)Math.Min(255, grey + tint.g * 2 / 3),
                        (byte)Math.Min(255, grey + tint.b * 2 / 3), 255);
            }
        }
        // Serves only as a buffer for EncodeToPNG, and is destroyed once the file is written.
        var tex = new Texture2D(w, h, TextureFormat.RGBA32, false);
        tex.SetPixels32(pixels);
        tex.Apply();
        File.WriteAllBytes(path, tex.EncodeToPNG());
        Object.Destroy(tex);
    }

    private static void SummarizeMotion(StringBuilder sb, Bench.SuiteResult r)
    {
        // Writes nothing at all when no scenario has a motion noise entry.
        if (!r.Scenarios.Any(s => s.MotionNoise.Count > 0)) return;
        sb.AppendLine();
        sb.AppendLine("Motion noise (screen luma 0-255; sigma = RMS difference between replays of the same path window / sqrt 2, over traced surfaces; block = the same on 4x4 pixel means; per class: sigma / share of pixels / share of the squared error; none = pixels without a traced surface, not in sigma):");
        sb.AppendLine();
        // Class 6 is printed between 2 and 3. Class 5 is left out here because it gets its own
        // "none" column, which is not part of sigma.
        int[] order = { 0, 1, 2, 6, 3, 4 };
        sb.AppendLine("| Scenario | Window | Mode | sigma | block4 | " + string.Join(" | ", order.Select(k => MotionClassNames[k])) +
            " | none | offset / dropped frames |");
        // The five fixed columns, one per ordered class, then the none and offset columns. This
        // must match the header's column count.
        sb.AppendLine("|---|---|---|---|---|" + string.Concat(order.Select(_ => "---|")) + "---|---|");
        foreach (var s in r.Scenarios)
            foreach (var m in s.MotionNoise)
                sb.AppendLine($"| {s.Name} | {m.Window:F1}s | {m.Mode} | {m.Sigma:F2} | {m.SigmaBlock:F2} | " +
                    string.Join(" | ", order.Select(k => k < m.ClassSigma.Count
                        ? $"{m.ClassSigma[k]:F2} / {m.ClassShare[k] * 100f:F0}% / {m.ClassEnergy[k] * 100f:F0}%"
                        : "-")) +
                    $" | {(m.ClassSigma.Count > 5 ? $"{m.ClassSigma[5]:F2} / {m.ClassShare[5] * 100f:F0}%" : "-")} | {m.Offset:F2} / {m.Dropped} |");

        // The viewmodel table appears only if some entry has a positive VmShare, and rows with
        // zero share are skipped.
        if (!r.Scenarios.Any(s => s.MotionNoise.Any(m => m.VmShare > 0f))) return;
        sb.AppendLine();
        sb.AppendLine("Viewmodel motion noise (MotionViewmodel: the same measure over the pixels the viewmodel pass covers):");
        sb.AppendLine();
        sb.AppendLine("| Scenario | Window | Mode | sigma | block4 | share of screen | history: bilinear hit / rejected |");
        sb.AppendLine("|---|---|---|---|---|---|---|");
        foreach (var s in r.Scenarios)
            foreach (var m in s.MotionNoise)
                if (m.VmShare > 0f)
                    sb.AppendLine($"| {s.Name} | {m.Window:F1}s | {m.Mode} | {m.VmSigma:F2} | {m.VmBlock:F2} | {m.VmShare * 100f:F1}% | " +
                        $"{m.VmHistHit * 100f:F1}% / {m.VmHistMiss * 100f:F2}% |");
    }

    #endregion

    #region Viewmodel animators

    /// <summary>
    /// Records, per active Animator under the camera, the current state hash and normalized time of
    /// each layer plus every parameter value. RestoreViewmodelAnimators uses these to put each
    /// viewmodel back to the same pose before each pass. It returns an empty list when there is no
    /// camera.
    /// </summary>
    private List<AnimSnap> SnapshotViewmodelAnimators()
    {
        var list = new List<AnimSnap>();
        if (_camera == null) return list;
        foreach (var anim in _camera.GetComponentsInChildren<Animator>())
        {
            // Skips disabled animators and those without a controller, since they have no state to
            // capture.
            if (anim == null || !anim.isActiveAndEnabled || anim.runtimeAnimatorController == null) continue;
            // The parameters array is kept with the snapshot so restore walks the same list and
            // the same index order as values.
            var snap = new AnimSnap { animator = anim, hash = new int[anim.layerCount], time = new float[anim.layerCount], pars = anim.parameters };
            for (var layer = 0; layer < anim.layerCount; layer++)
            {
                var state = anim.GetCurrentAnimatorStateInfo(layer);
                snap.hash[layer] = state.fullPathHash;
                snap.time[layer] = state.normalizedTime;
            }
            snap.values = new float[snap.pars.Length];
            for (var p = 0; p < snap.pars.Length; p++)
            {
                var par = snap.pars[p];
                // Ints and bools are packed into floats, with a bool stored as 1 or 0. Triggers
                // and any other type are stored as 0 and are not read back.
                snap.values[p] = par.type == AnimatorControllerParameterType.Float ? anim.GetFloat(par.nameHash)
                    : par.type == AnimatorControllerParameterType.Int ? anim.GetInteger(par.nameHash)
                    : par.type == AnimatorControllerParameterType.Bool ? (anim.GetBool(par.nameHash) ? 1f : 0f)
                    : 0f;
            }
            list.Add(snap);
        }
        Logger.LogInfo($"Motion noise: {list.Count} viewmodel animators reset at every pass ({string.Join(", ", list.Select(x => x.animator.name))})");
        return list;
    }

    /// <summary>
    /// Tolerates a null list and skips animators that were destroyed or disabled since the
    /// snapshot.
    /// </summary>
    private static void RestoreViewmodelAnimators(List<AnimSnap> list)
    {
        if (list == null) return;
        foreach (var snap in list)
        {
            var anim = snap.animator;
            if (anim == null || !anim.isActiveAndEnabled) continue;
            for (var p = 0; p < snap.pars.Length; p++)
            {
                var par = snap.pars[p];
                switch (par.type)
                {
                    case AnimatorControllerParameterType.Float: anim.SetFloat(par.nameHash, snap.values[p]); break;
                    case AnimatorControllerParameterType.Int: anim.SetInteger(par.nameHash, (int)snap.values[p]); break;
                    // The 0.5 threshold turns the stored 1 or 0 back into the bool.
                    case AnimatorControllerParameterType.Bool: anim.SetBool(par.nameHash, snap.values[p] > 0.5f); break;
                    // Triggers are cleared rather than restored, so a trigger set after the
                    // snapshot does not fire on the next pass.
                    case AnimatorControllerParameterType.Trigger: anim.ResetTrigger(par.nameHash); break;
                }
            }
            for (var layer = 0; layer < snap.hash.Length; layer++)
                anim.Play(snap.hash[layer], layer, snap.time[layer]);
            // A zero-length update applies the restored state and parameters now, without
            // advancing time.
            anim.Update(0f);
        }
    }

    #endregion

    #region Light masks and movers

    /// <summary>
    /// True for a light other than the main sun, when a sun exists, whose downward component is
    /// below the sine of the threshold angle. At 20 degrees the limit is about 0.342, so a light
    /// tilted 10 degrees down (about 0.174) counts, as does any light pointing upward.
    /// </summary>
    private bool LowSideLight(Light l, Light mainSun) =>
        l != mainSun && mainSun != null && -l.transform.forward.y < Mathf.Sin(_lowSideLightDeg * Mathf.Deg2Rad);

    /// <summary>
    /// The shader flag is 1 only when the option is on and the frame is denoised.
    /// </summary>
    private void SetPlayerSplit(bool denoised) =>
        Shader.SetGlobalInt(PlayerSplitId, _playerSplit && denoised ? 1 : 0);

    /// <summary>
    /// A squared distance below 0.25 means the light sits within 0.5 units of the camera.
    /// </summary>
    private bool EyeLight(Vector3 pos) =>
        _eyeLightsUnshadowed && _camera != null && (pos - _camera.transform.position).sqrMagnitude < 0.25f;

    /// <summary>Baked layer bits for lights the scene's static optimizers list as global; the list is rebuilt per proxy set.</summary>
    private uint BakedLightMask(Light l)
    {
        // The global-light set is cached per proxy-set object, compared by reference.
        // FindObjectsOfType runs only when _proxies changes, not every call.
        if (!ReferenceEquals(_globalLightsOwner, _proxies))
        {
            _globalLightsOwner = _proxies;
            _globalLights.Clear();
            foreach (var optimizer in Object.FindObjectsOfType<StaticSceneOptimizer>())
                if (optimizer != null && optimizer.globalLights != null)
                    foreach (var light in optimizer.globalLights)
                        if (light != null) _globalLights.Add(light);
        }
        // 192 sets bits 6 and 7, the same two bits BakedLayerBits derives from bits 24 and 8.
        return _globalLights.Contains(l) ? 192u : 0u;
    }

    /// <summary>
    /// Copies bit 24 of each mask into bit 6 and bit 8 into bit 7. It only ORs bits in, so
    /// existing bits stay; a mask with bit 8 set gains 128.
    /// </summary>
    private void BakedLayerBits(int count)
    {
        // count must not exceed the length of _lightMasks.
        for (var i = 0; i < count; i++)
        {
            var mask = _lightMasks[i];
            // For example, a mask with only bit 24 set, 16777216, gains 64. A mask with both bits
            // 24 and 8 set gains 192.
            _lightMasks[i] = mask | (mask >> 24 & 1u) << 6 | (mask >> 8 & 1u) << 7;
        }
    }

    /// <summary>
    /// Logs sampling change statistics every 10 s, collects up to MaxMovers moving objects near the
    /// camera, and publishes them with the player model bounds as shader globals.
    /// </summary>
    private void UpdateMovers()
    {
        if (_lightSampling != null && Time.realtimeSinceStartup >= _nextChangeLog)
        {
            _nextChangeLog = Time.realtimeSinceStartup + 10f;
            Logger.LogInfo($"Light sampling: {_lightSampling.TakeChangeStats()} in 10 s; movers {_moverCount}");
        }
        // The buffer is recreated when missing or invalid, sized to the whole _moverData array
        // with a 16-byte stride.
        if (_moverBuffer == null || !_moverBuffer.IsValid())
            _moverBuffer = new ComputeBuffer(_moverData.Length, 16) { name = "UltraRT movers" };
        SceneProxies.MoverOthers = _moverOthers;
        // Setting this to 0 disables mover collection when the option is off.
        SceneProxies.MaxMovers = _movers ? 8 : 0;
        // The count falls to 0 without proxies or a camera.
        _moverCount = _proxies != null && _camera != null ? _proxies.CollectMovers(_camera.transform.position, _moverData) : 0;
        var player = _proxies?.PlayerModelBounds;
        // Without player bounds, min is one and max is zero, an empty box whose min exceeds its
        // max.
        Shader.SetGlobalVector(PlayerModelMinId, player.HasValue ? (Vector4)player.Value.min : Vector4.one);
        Shader.SetGlobalVector(PlayerModelMaxId, player.HasValue ? (Vector4)player.Value.max : Vector4.zero);
        if (_moverCount > 0)
            _moverBuffer.SetData(_moverData, 0, 0, _moverCount * 2);
        // The buffer and count are bound even at count 0, so shaders always see a valid buffer.
        Shader.SetGlobalBuffer(MoversId, _moverBuffer);
        Shader.SetGlobalInt(MoverCountId, _moverCount);
    }

    #endregion

    #region Particle lighting (docs/particles.md)

    private ParticleLightSettings _particleSettings = new ParticleLightSettings();
    private ParticleLighting _particleLight;
    private LitParticles _litParticles;
    private AssetBundle _particleBundle;                // bundle the particle shaders were loaded from
    private bool _particleArgsParsed;
    /// <summary>
    /// Starting at -1000 makes both the 30-frame freshness test and the 2-frame gap test treat the
    /// first frames as stale.
    /// </summary>
    private int _particleTracedFrame = -1000;
    /// <summary>
    /// Realtime at which the next particle scan may run; setting it to 0 forces a scan on the next
    /// wanted frame.
    /// </summary>
    private float _particleNextScan;
    private float _particleNextLog;
    private double _particleScanMs;
    private float _particleAtmosScanned = -1f;          // atmosphereSize value the scan ran with; -1 unset
    private bool _particleSurveyEnabled;
    private ParticleSurvey _particleSurvey;

    private static readonly int PLTexId = Shader.PropertyToID("_PLTex");
    private static readonly int PLViewProjId = Shader.PropertyToID("_PLViewProj");
    private static readonly int PLCamId = Shader.PropertyToID("_PLCam");
    private static readonly int PLFwdId = Shader.PropertyToID("_PLFwd");
    private static readonly int PLDepthId = Shader.PropertyToID("_PLDepth");
    private static readonly int PLFogColorId = Shader.PropertyToID("_PLFogColor");
    private static readonly int PLFogParamsId = Shader.PropertyToID("_PLFogParams");
    private static readonly int PLAdditiveMaxId = Shader.PropertyToID("_PLAdditiveMax");

    private void ParseParticleArgs()
    {
        // Set first, so UpdateParticles calls this only once.
        _particleArgsParsed = true;
        // Config-file toggle; the -ultrart-particles* args parsed below override it.
        _particleSettings.enabled = Config.Bind("Particles", "Lit", true,
            "Lit particles: smoke, dust, blood spray, debris and splashes take their lighting from the ray-traced solution " +
            "in relight and pt-dn (docs/particles.md). Overridden by -ultrart-particles on|off; Shift+F7 toggles in game.").Value;
        _particleSettings.ParseArgs();
        // Survey mode is enabled by a case-insensitive command-line match.
        foreach (var a in Environment.GetCommandLineArgs())
            if (a.Equals("-ultrart-particlesurvey", StringComparison.OrdinalIgnoreCase))
                _particleSurveyEnabled = true;
        Logger.LogInfo("Lit particles: " + _particleSettings);
    }

    private void LoadParticleShaders()
    {
        // The bundle is recorded before any check, so a bundle lacking the shaders is not retried
        // every frame.
        _particleBundle = _bundle;
        _litParticles?.Deactivate();
        _particleLight?.Dispose();
        _particleLight = null;
        if (_bundle == null) return;

        var rt = _bundle.LoadAllAssets<RayTracingShader>().FirstOrDefault(s => s.name == "ParticleLight");
        var cs = _bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "ParticleLight");
        var lit = _bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/Particles/Lit");
        // All three shaders are required and the lit one must be supported. Otherwise
        // _particleLight stays null and ParticlesFor returns false.
        if (rt == null || cs == null || lit == null || !lit.isSupported)
        {
            Logger.LogWarning("Lit particle shaders missing (raytrace=" + (rt ? "ok" : "MISSING") + " compute=" + (cs ? "ok" : "MISSING") +
                " shader=" + (lit ? (lit.isSupported ? "ok" : "unsupported") : "MISSING") + "): lit particles off");
            return;
        }
        _particleLight = new ParticleLighting(rt, cs, _particleSettings);
        // LitParticles is created once and kept across bundle reloads; only its shader is swapped.
        if (_litParticles == null)
            _litParticles = new LitParticles(Logger) { Settings = _particleSettings };
        _litParticles.SetShader(lit);
        _particleNextScan = 0f;             // re-scan with the new shader
    }

    /// <summary>Whether lit particles apply in this mode: always in the relight looks, in pt-dn when the
    /// settings enable it.</summary>
    private bool ParticlesFor(string name, Kind kind)
    {
        var s = _particleSettings;
        if (!s.enabled || _particlesOff || _particleLight == null) return false;
        if (RelightLook(name)) return true;
        return name == "pt-dn" && s.ptDn;
    }

    /// <summary>Frame bookkeeping independent of the mode (orb shells, flat-water fade, glow sprites, dither,
    /// enemy outlines), then lit particles: rescanned every 5 s and active while this mode's particle
    /// trace is fresh.</summary>
    private void UpdateParticles()
    {
        if (!_particleArgsParsed) ParseParticleArgs();
        if (_particleBundle != _bundle) LoadParticleShaders();
        if (_particleSurveyEnabled)
        {
            // The survey is created lazily, and its exceptions are logged so they cannot stop the
            // rest of the frame's bookkeeping.
            _particleSurvey ??= new ParticleSurvey(Logger);
            try { _particleSurvey.Update(_camera ? _camera : Camera.main); }
            catch (Exception e) { Logger.LogWarning("particle survey: " + e.Message); }
        }
        // Shift+F7 toggles lit particles (not with Ctrl held).
        if (_keysLive && Input.GetKeyDown(KeyCode.F7) && ShiftHeld() && !CtrlHeld())
        {
            // Resetting the lighting drops the previous traced image so the next activation starts
            // fresh.
            _particleSettings.enabled = !_particleSettings.enabled;
            _particleLight?.Reset();
            Logger.LogInfo("Lit particles: " + (_particleSettings.enabled ? "on" : "off"));
            Toast("Lit particles " + (_particleSettings.enabled ? "on" : "off") + " (Shift+F7)");
        }
        SceneProxies.OrbShellGain = _orbShellGain;
        // A denoised frame means the view is on, an acceleration structure exists, and the main
        // trace ran fewer than 30 frames ago.
        var denoisedFrame = _viewEnabled && _proxies?.Rtas != null && Time.frameCount - _rtTracedFrame < 30;
        _proxies?.SetOrbShells(denoisedFrame);
        _proxies?.SetFlatWaterFade(denoisedFrame);
        UpdateGlowSprites(denoisedFrame);
        UpdateGameDither(denoisedFrame);
        UpdateEnemyOutlines();
        // Everything above runs even when lit particles were never set up.
        if (_litParticles == null) return;
        var (modeName, kind, _) = Modes[_mode];
        // The 30-frame window depends on TraceParticleLight stamping _particleTracedFrame. Without
        // a recent trace, the materials deactivate.
        var want = ParticlesFor(modeName, kind) && _viewEnabled && _proxies?.Rtas != null &&
                   Time.frameCount - _particleTracedFrame < 30;
        // Not active yet: keep the lit shader inert until the trace sets the camera.
        if (want && !_litParticles.Active)
            Shader.SetGlobalVector(PLCamId, Vector4.zero);
        try
        {
            // Soft settings can change at runtime: rebuild once a change is seen.
            if (_particleSoftScanned != _particleSettings.soft || _particleSoftKinds != _particleSettings.softKinds)
            {
                _particleSoftScanned = _particleSettings.soft;
                _particleSoftKinds = _particleSettings.softKinds;
                _litParticles.Reclassify();
            }
            // The initial -1 makes this run on the first pass. Any atmosphereSize change restores
            // the atmosphere and forces an immediate rescan.
            if (_particleAtmosScanned != _particleSettings.atmosphereSize)
            {
                _particleAtmosScanned = _particleSettings.atmosphereSize;
                _litParticles.RestoreAtmosphere();
                _particleNextScan = 0f;
            }
            if (want && Time.realtimeSinceStartup >= _particleNextScan)
            {
                _particleNextScan = Time.realtimeSinceStartup + 5f;
                var sw = Stopwatch.StartNew();
                // Prune runs before Scan, and orb glows are re-applied after it using the current
                // proxy fixtures.
                _litParticles.Prune();
                _litParticles.Scan();
                if (_proxies != null)
                    _litParticles.KeepOrbGlows(_proxies.OrbFixtures, _proxies.OrbVersion, _proxies.GlowMeshCandidates);
                _particleScanMs = sw.Elapsed.TotalMilliseconds;
            }
            if (want) _litParticles.Activate();
            else if (_litParticles.Active)
            {
                _litParticles.Deactivate();
                if (!_cinePairedLive) _particleLight?.Reset();  // next activation retraces, not reuses, stale images
                Shader.SetGlobalVector(PLCamId, Vector4.zero);  // inert until the next traced frame re-arms it
            }
        }
        catch (Exception e)
        {
            // Any failure turns lit particles off through the settings; Shift+F7 can turn them
            // back on.
            Logger.LogWarning("Lit particles: " + e);
            _particleSettings.enabled = false;
        }
    }

    /// <summary>Traces the particle lighting for the denoised pass of a lit-particle mode and publishes
    /// it, with camera, fog and additive limits, to the lit particle shader.</summary>
    private void TraceParticleLight(Kind kind)
    {
        var (name, _, _) = Modes[_mode];
        // Traces only for the denoised pass of a particle mode with an acceleration structure and
        // a camera.
        if (!ParticlesFor(name, kind) || kind != Kind.Denoised || _proxies?.Rtas == null || _camera == null) return;

        // A gap of more than two frames leaves the previous result stale.
        if (Time.frameCount - _particleTracedFrame > 2) _particleLight.Reset();
        _particleTracedFrame = Time.frameCount;

        var rt = _particleLight.RtShader;
        var fbAmb = RenderSettings.ambientLight;
        // The ray-query path is used only when the setting is on and the ray query object is ready
        // with a top-level structure.
        if (!(_particleSettings.rayQuery && _rayQuery is { Ready: true, HasTlas: true }))
        {
            // Without a ready ray-query path the trace shader reads lights and sky from its own parameters.
            _cmd.SetRayTracingBufferParam(rt, "_Lights", _lightBuffer);
            _cmd.SetRayTracingBufferParam(rt, "_LightMasks", _lightMaskBuffer);
            _cmd.SetRayTracingIntParam(rt, "_LightCount", _surfLightCount);
            _cmd.SetRayTracingFloatParam(rt, "_LightRadius", _lightRadius);
            _cmd.SetRayTracingVectorParam(rt, "_Relight", RelightParams);
            _cmd.SetRayTracingFloatParam(rt, "_FixtureShadows", _fixtureShadows ? 1f : 0f);
            _lightSampling.BindTables(_cmd, rt);
            _emissive.Bind(_cmd, rt, _lightSamplingSettings.mode);
            _cmd.SetRayTracingVectorParam(rt, "_SkyColor", new Vector4(fbAmb.r, fbAmb.g, fbAmb.b, 1f));
            BindSky(rt);
            _radianceCache?.BindRayTracingLookup(_cmd, rt);
        }
        // Ambient strength is 2 without relight. With relight it is 2 * (1 - clamp01(w)), so w =
        // 0.25 gives 1.5 and w >= 1 gives 0.
        var fbStrength = 2f * (_relightActive ? 1f - Mathf.Clamp01(RelightParams.w) : 1f);
        var frame = new ParticleLightFrame
        {
            camera = _camera,
            rtas = _proxies.Rtas,
            frameIndex = _frameIndex,
            indirectScale = 1f,
            ambient = fbAmb * fbStrength,
            lightsChanged = _lightSampling.LightSetChanged || _emissive.SetChanged,
            linear = LinearActive,
            rayQuery = _rayQuery,
            lights = _lightBuffer,
            lightMasks = _lightMaskBuffer,
            lightCount = _surfLightCount,
            lightSampling = _lightSampling,
            emissive = _emissive,
            cache = _radianceCache,
            skyTex = _lastSkyTex,
            skyColor = new Vector4(fbAmb.r, fbAmb.g, fbAmb.b, 1f),
            skyTint = _lastSkyTint,
            skyParams = _lastSkyParams,
            skyLight = SkyLightParams,
            relight = new Vector4(_relightActive ? _relightFalloff : 0f, _relightActive ? _relightExposure : 1f,
                RelightLinearK, _preLinearLights && LinearActive ? 1f : 0f),
            lightRadius = _lightRadius,
            fixtureShadows = _fixtureShadows ? 1f : 0f,
            portalQuads = _proxies.PortalImageQuadBuffer,
            portalTravels = _proxies.PortalBuffer,
            portalImagesOn = PortalLightImages > 0,
            cacheViews = _portalViews,
        };
        // GPU timing brackets only the particle trace.
        _gpu?.Begin(_cmd, SlotParticles);
        _particleLight.Execute(_cmd, frame);
        _gpu?.End(_cmd, SlotParticles);

        var tr = _camera.transform;
        var strength = _particleSettings.strength;
        // Globals the lit particle shader reads at draw time.
        _cmd.SetGlobalTexture(PLTexId, _particleLight.Output);
        _cmd.SetGlobalMatrix(PLViewProjId, _particleLight.ViewProj);
        // w = 1 arms the lit shader; UpdateParticles writes zero here to disarm it.
        _cmd.SetGlobalVector(PLCamId, new Vector4(tr.position.x, tr.position.y, tr.position.z, 1f));
        // The strength goes in w, clamped to non-negative.
        _cmd.SetGlobalVector(PLFwdId, new Vector4(tr.forward.x, tr.forward.y, tr.forward.z, Mathf.Max(0f, strength)));
        _cmd.SetGlobalVector(PLDepthId, _particleLight.DepthParams);
        var fog = RenderSettings.fogColor;
        // w carries whether fog is enabled, 1 or 0.
        _cmd.SetGlobalVector(PLFogColorId, new Vector4(fog.r, fog.g, fog.b, RenderSettings.fog ? 1f : 0f));
        _cmd.SetGlobalVector(PLFogParamsId, new Vector4(RenderSettings.fogStartDistance, RenderSettings.fogEndDistance, 0f, 0f));
        _cmd.SetGlobalVector(PLAdditiveMaxId,
            new Vector4(Mathf.Max(0f, _particleSettings.additiveScale), Mathf.Max(0f, _particleSettings.additiveMax), 0f, 0f));

        if (Time.realtimeSinceStartup >= _particleNextLog)
        {
            _particleNextLog = Time.realtimeSinceStartup + 10f;
            Logger.LogInfo($"Lit particles: {(_litParticles?.Active == true ? "active" : "inactive")}, {_litParticles?.Count ?? 0} materials, " +
                $"last scan {_particleScanMs:F2} ms (list {_litParticles?.LastFindMs:F2} ms for {_litParticles?.LastMaterials}, " +
                $"classify {_litParticles?.LastClassifyMs:F2} ms for {_litParticles?.LastNew} new, atmosphere {_litParticles?.LastAtmosMs:F2} ms, " +
                $"orb glows {_litParticles?.OrbPasses} passes, last {_litParticles?.LastOrbMs:F2} ms), " +
                $"mode {name}, strength {strength}, rq={(_rayQuery != null ? $"ready={_rayQuery.Ready}/tlas={_rayQuery.HasTlas}/pl={_rayQuery.PlDispatches}; AS build threads {_rayQuery.BuildThreads}" : "off")}");
            // OrbPasses is zeroed after each log, so the logged value counts passes since the
            // previous log.
            if (_litParticles != null) _litParticles.OrbPasses = 0;
        }
    }

    #endregion
}
