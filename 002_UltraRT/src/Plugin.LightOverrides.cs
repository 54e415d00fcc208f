/*
 * Applies per-level light overrides to the packed light slots of the relighting and pathtracing
 * lane, appends extra lights defined by a level, and runs an in-game numpad editor that changes
 * and saves those overrides. Each frame BeginLightOverrides calls EnsureLightOverrides. That
 * method creates the LightOverrides store on first use, loads it on a scene change or checks it
 * for reload otherwise, then syncs resolved lights and emitter scales. ApplyResolved rewrites a
 * game light's four Vector4s in _lightData, and AppendAddedLights packs level additions after the
 * game lights through PackAdded, once ResolveAddBinds has matched bind names to renderers. The
 * editor state (_editorOn, _editSel, _editSolo) is shared with packing, so a solo selection hides
 * the other lights. Edited schedules a save two seconds ahead, and LightEditorUpdate flushes it
 * once that time has passed.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using UltraRT.Bench;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using PluginConfig.API;
using PluginConfig.API.Fields;
using PluginConfig.API.Decorators;
using PluginConfig.API.Functionals;
using Light = UnityEngine.Light;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    /// <summary>
    /// Both counters are zeroed by BeginLightOverrides each frame: the first counts slots whose
    /// resolved entry reports Changes, the second counts additions packed by AppendAddedLights.
    /// </summary>
    public int OverriddenLightCount { get; private set; }
    public int AddedLightCount { get; private set; }

    /// <summary>
    /// Yields nothing until EnsureLightOverrides has created the store.
    /// </summary>
    IEnumerable<LightOverrideEntry> CurrentEntries() =>
        _lightOv?.AllEffective() ?? Enumerable.Empty<LightOverrideEntry>();

    /// <summary>
    /// Rec. 709 luminance weights, which sum to 1, so white (1,1,1) gives 1.0.
    /// </summary>
    static float Lum(Vector3 c) => 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z;

    /// <summary>
    /// Invariant culture keeps '.' as the decimal separator on any locale, e.g. (1, 0.5, 0) becomes
    /// "1.0000, 0.5000, 0.0000".
    /// </summary>
    static string V(Vector3 v) => FormattableString.Invariant($"{v.x:F4}, {v.y:F4}, {v.z:F4}");

    void LightOverridesReset()
    {
        _lightIdentity.Clear();
        _resolved.Clear();
        _addBind.Clear();
        // -1 differs from the store's Version as long as that is never -1, so the next
        // ResolveAddBinds treats the state as a scene change and rescans.
        _addBindVersion = -1;
        _editSel = null;
    }

    /// <summary>
    /// Selected-light fields read through ParamValue(i) and write through SetParam(i) with indices
    /// 0-9 (intensity, red, green, blue, range, shadows, disabled, shape, width, height). A write
    /// only happens with a selection and a real change, more than 1e-4 for floats, so echoing the
    /// displayed value back does not call SetParam.
    /// </summary>
    void LightEditorSettings(SettingsMenu m)
    {
        m.Group = "Light editor (per-level light overrides)";
        // Accumulated lighting would otherwise still mix the old and new light setup.
        m.Bool("Lights", "Overrides", "Per-level light overrides (relight, pathtrace)", () => _lightOverrides,
            v => { _lightOverrides = v; ResetLightHistories(); }, ["-ultrart-nolightoverrides"]);
        m.Bool("Lights", "Editor", "Light editor  [Insert]", () => _editorOn,
            v => { if (v != _editorOn) SetLightEditor(v); }).SessionOnly();
        m.Float("Lights", "SelIntensity", "Selected light: intensity", 0f, 4f, 2,
            () => ParamValue(0), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(0)) > 1e-4f) SetParam(0, v); }).SessionOnly();
        m.Float("Lights", "SelRed", "Selected light: red", 0f, 2f, 2,
            () => ParamValue(1), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(1)) > 1e-4f) SetParam(1, v); }).SessionOnly();
        m.Float("Lights", "SelGreen", "Selected light: green", 0f, 2f, 2,
            () => ParamValue(2), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(2)) > 1e-4f) SetParam(2, v); }).SessionOnly();
        m.Float("Lights", "SelBlue", "Selected light: blue", 0f, 2f, 2,
            () => ParamValue(3), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(3)) > 1e-4f) SetParam(3, v); }).SessionOnly();
        m.Float("Lights", "SelRange", "Selected light: range", 0.1f, 4f, 2,
            () => ParamValue(4), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(4)) > 1e-4f) SetParam(4, v); }).SessionOnly();
        m.Bool("Lights", "SelShadows", "Selected light: shadows", () => ParamValue(5) > 0.5f,
            v => { if (_editSel != null && v != ParamValue(5) > 0.5f) SetParam(5, v ? 1 : 0); }).SessionOnly();
        m.Bool("Lights", "SelDisabled", "Selected light: disabled", () => ParamValue(6) > 0.5f,
            v => { if (_editSel != null && v != ParamValue(6) > 0.5f) SetParam(6, v ? 1 : 0); }).SessionOnly();
        // The stored code is clamped to 0..3 before casting to AreaShapeChoice.
        m.Choice("Lights", "SelShape", "Selected light: shape",
            () => (AreaShapeChoice)Mathf.Clamp((int)ParamValue(7), 0, 3),
            v => { if (_editSel != null && (int)v != (int)ParamValue(7)) SetParam(7, (int)v); },
            new Func<AreaShapeChoice, string>(v => v.ToString()), new Func<AreaShapeChoice, string>(v => v.ToString()))
            .SessionOnly();
        m.Float("Lights", "SelWidth", "Selected light: width (m)", 0.01f, 4f, 2,
            () => ParamValue(8), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(8)) > 1e-4f) SetParam(8, v); }).SessionOnly();
        m.Float("Lights", "SelHeight", "Selected light: height (m)", 0.01f, 4f, 2,
            () => ParamValue(9), v => { if (_editSel != null && Mathf.Abs(v - ParamValue(9)) > 1e-4f) SetParam(9, v); }).SessionOnly();
        // These actions set _editorOn directly instead of going through SetLightEditor, so they
        // show no editor-on toast and write no log line.
        m.Action("Light editor: select the light at the crosshair", () =>
        {
            if (_camera != null) { _editorOn = true; SelectAimedLight(); }
        });
        m.Action("Light editor: next light", () =>
        {
            if (_camera != null) { _editorOn = true; CycleLight(1); }
        });
        m.Action("Light editor: save", () => SaveLightEdits(announce: true));
    }

    void EnsureLightOverrides()
    {
        if (_lightOv == null)
        {
            // GetDirectoryName can return null, and "" then yields the relative folder "lights".
            // The user folder lives under the BepInEx root, and _lightsPreview redirects level
            // files to its "classified" subfolder.
            var levelDir = Path.Combine(Path.GetDirectoryName(Info.Location) ?? "", "lights");
            var userDir = Path.Combine(Paths.BepInExRootPath, "ultrart", "lights");
            if (_lightsPreview) levelDir = Path.Combine(userDir, "classified");
            _lightOv = new LightOverrides(Logger, levelDir, userDir);
        }
        var scene = SafeCurrentScene();
        if (_lightOv.Scene != scene)
        {
            _lightIdentity.Clear(); // new scene reuses instance ids via LoaderScene additive loads
            _lightOv.Load(scene);
            _editSel = null;        // selection touched by the previous scene's teardown
        }
        else _lightOv.CheckReload();
        // While the master switch is off, all three level exposure values are forced to 0.
        _aeSettings.levelBrightness = _lightOverrides ? _lightOv.LevelRtBrightness : 0f;
        _aeSettings.levelFollowGame = _lightOverrides ? _lightOv.LevelFollowGame : 0f;
        _aeSettings.levelFollowGameUp = _lightOverrides ? _lightOv.LevelFollowGameUp : 0f;
        // Both syncs run on every call, even when the scene did not change.
        SyncResolvedLights();
        SyncEmitterScales();
    }

    (string path, Vector3 pos) LightIdentity(Light l)
    {
        // Transform doesn't move at runtime: resolve once per light and reuse the pair every lookup.
        if (!_lightIdentity.TryGetValue(l, out var id))
            _lightIdentity[l] = id = (LightOverrides.NormalizedPath(l.transform), l.transform.position);
        // An entry stays until LightOverridesReset or a scene change clears _lightIdentity, so
        // every lookup uses the path and position seen the first time.
        return id;
    }

    // Per-frame start of this lane: load/reload per-level files (also with the master switch off, so the
    // editor always sees the current scene), reset the injected-light counters.
    void BeginLightOverrides()
    {
        EnsureLightOverrides();
        // This flag gates AppendAddedLights for the rest of the frame.
        _ovActiveThisFrame = _lightOverrides && _relightActive;
        OverriddenLightCount = 0;
        AddedLightCount = 0;
    }

    // Solo (with the editor on): hide every game light except the selected one. Directionals stay visible.
    bool SoloHides(Light l) => _editorOn && _editSolo && _editSel != null && l.type != LightType.Directional
                               && !ReferenceEquals(_editSel.Light, l);

    // Overlay one resolved entry on slot k. l = the light behind the packed slot, for entries that
    // rebuild the whole slot for an area shape (normal/tangent) or a spot cone. Also sets the slot's
    // medium coupling and shadow meta.
    void ApplyResolved(LightResolved r, Light l, int k)
    {
        // A slot is four consecutive Vector4s. As PackAdded lays them out, l0 is position and
        // range (w is 0 for directionals), l1 is color, l2 is direction or normal, and l3 holds
        // cone and shadow data (z = 0.75 for no shadows).
        int i0 = k * 4;
        var l0 = _lightData[i0];
        var l1 = _lightData[i0 + 1];
        var l2 = _lightData[i0 + 2];
        var l3 = _lightData[i0 + 3];
        // Toggle 0 blacks the light out. Intensity 2 with color (1, 0.5, 0.5) scales the packed
        // color by (2, 1, 1).
        float m = r.Intensity * r.Toggle;
        l1.x *= r.Color.x * m; l1.y *= r.Color.y * m; l1.z *= r.Color.z * m;
        // A zero range in l0.w marks a directional, so range, reach and shape changes only apply
        // to lights with a position.
        bool shaped = l0.w != 0f;
        // A packed range of 5 with Range 0.5 becomes 2.5, floored at 0.0001.
        if (shaped && r.Range != 1f) l0.w = Mathf.Max(l0.w * r.Range, 0.0001f);
        // The value is an even step from 0 to 8: Reach 1 gives 0, Reach 0 gives 8, and Reach 0.3
        // gives 2 * round(2.8) = 6.
        if (shaped) l1.w = 2f * Mathf.Round((1f - Mathf.Clamp01(r.Reach)) * 4f);
        _lightMedium[k] = r.Medium;
        // true clears l3.z to 0, false keeps an existing value above 0.9 or else writes 0.75, and
        // null leaves it alone. This runs before PackArea because PackArea receives l3.z.
        if (r.Shadows.HasValue)
            l3.z = r.Shadows.Value ? 0f : (l3.z > 0.9f ? l3.z : 0.75f);
        var e = r.Entry;
        int shape = shaped && e != null ? LightOverrides.ShapeCode(e.Shape) : 0;
        if (shape != 0)
        {
            var gd = l.transform.forward;
            // The normal defaults to the spot's forward or straight down. The size defaults to a
            // 0.3 m square, a single size value gives a square, and PackArea receives half
            // extents.
            var n = LightOverrides.Vec(e.Normal, (l.type == LightType.Spot ? gd : Vector3.down));
            var t = LightOverrides.Vec(e.Tangent, LightOverrides.DefaultTangent(n.normalized));
            float w1 = e.Size is { Length: > 0 } s ? s[0] : 0.3f;
            float h1 = e.Size is { Length: > 1 } s2 ? s2[1] : w1;
            LightOverrides.PackArea(shape, n, t, 0.5f * w1, 0.5f * h1, l3.z, l3.w, out l2, out l3);
        }
        else if (shaped && e != null && l.type == LightType.Spot)
        {
            // Without an area shape a spot only takes a normal of three or more components,
            // keeping l2.w, and rebuilds its cone when Angle is set.
            if (e.Normal is { Length: >= 3 })
            {
                var n1 = LightOverrides.Vec(e.Normal, l.transform.forward).normalized;
                l2 = new Vector4(n1.x, n1.y, n1.z, l2.w);
            }
            if (e.Angle.HasValue) SpotCone(e.Angle.Value, ref l3);
        }
        // Vector4 is a struct, so the edited copies must be written back.
        _lightData[i0] = l0; _lightData[i0 + 1] = l1; _lightData[i0 + 2] = l2; _lightData[i0 + 3] = l3;
        if (r.Changes) OverriddenLightCount++;
    }

    // Level additions: appended after the game lights, up to MaxLights, in list order.
    void AppendAddedLights()
    {
        // ResolveAddBinds must run before the loop because bound additions need a live renderer in
        // _addBind.
        if (!_ovActiveThisFrame || _lightOv.Added.Count == 0) return;
        ResolveAddBinds();
        foreach (var a in _lightOv.Added)
        {
            // Any additions past MaxLights are skipped for this frame.
            if (_lightCount >= MaxLights) break;
            if (a.Disabled ?? false) continue;
            // During solo with a selection only the selected addition packs, so no additions show
            // while a game light is soloed.
            if (_editorOn && _editSolo && _editSel != null && !ReferenceEquals(_editSel.Added, a)) continue;
            if (!string.IsNullOrEmpty(a.Bind) && !(_addBind.TryGetValue(a.Bind, out var r) && r != null
                    && r.enabled && r.gameObject.activeInHierarchy)) continue;
            PackAdded(a, _lightCount);
            _lightCount++;
            AddedLightCount++;
        }
    }

    // Spot cone packing: l3.x = cos(half angle), l3.y = 1/(cos(quarter angle) - cos(half angle)).
    // angleDeg is the full cone angle.
    static void SpotCone(float angleDeg, ref Vector4 l3)
    {
        // The angle is clamped to 1-179 degrees. For 30: cos 15° = 0.9659, cos 7.5° = 0.9914, and
        // l3.y = 1 / 0.0255 ≈ 39.2. At 1° the difference is about 2.9e-5, so the 0.0001 floor
        // gives 10000.
        float outer = Mathf.Clamp(angleDeg, 1f, 179f) * Mathf.Deg2Rad;
        float co = Mathf.Cos(outer * 0.5f), ci = Mathf.Cos(outer * 0.25f);
        l3.x = co;
        l3.y = 1f / Mathf.Max(ci - co, 0.0001f);
    }

    void PackAdded(LightAddEntry a, int k)
    {
        int idx = k * 4;
        Vector3 p = a.Position;
        // The defaults are range 10 (at least 0.05), white when Color has fewer than three
        // components, and intensity 1.
        float range = Mathf.Max(a.Range ?? 10f, 0.05f);
        Vector3 c = a.Color is { Length: >= 3 } ? new Vector3(a.Color[0], a.Color[1], a.Color[2]) : Vector3.one;
        c *= a.Intensity ?? 1f;
        _lightData[idx + 1] = new Vector4(c.x, c.y, c.z, 0f);
        // Kind is matched ignoring case. Any kind other than directional or spot, including null,
        // packs as an area light.
        if (string.Equals(a.Kind, "directional", StringComparison.OrdinalIgnoreCase))
        {
            var d = LightOverrides.Vec(a.Normal, new Vector3(0.4f, -0.5f, 0.75f)).normalized;
            // l0 holds the negated direction with w 0, which ApplyResolved reads as a directional.
            // The default direction is (0.4, -0.5, 0.75) normalized.
            _lightData[idx] = new Vector4(-d.x, -d.y, -d.z, 0f);
            _lightData[idx + 2] = new Vector4(d.x, d.y, d.z, 0f);
            _lightData[idx + 3] = new Vector4(-1f, 1f, a.Shadows == false ? 0.75f : 0f, 0f);
        }
        else if (string.Equals(a.Kind, "spot", StringComparison.OrdinalIgnoreCase))
        {
            _lightData[idx] = new Vector4(p.x, p.y, p.z, range);
            var n = LightOverrides.Vec(a.Normal, Vector3.down).normalized;
            _lightData[idx + 2] = new Vector4(n.x, n.y, n.z, 0f);
            var l3 = new Vector4(0f, 0f, a.Shadows == false ? 0.75f : 0f, 0f);
            SpotCone(a.Angle ?? 30f, ref l3);
            _lightData[idx + 3] = l3;
        }
        else
        {
            _lightData[idx] = new Vector4(p.x, p.y, p.z, range);
            // ShapeCode is raised to at least 1, so an addition without a shape still packs as an
            // area shape. The default size is a 0.5 m square.
            int sc = Mathf.Max(LightOverrides.ShapeCode(a.Shape), 1);
            var n = LightOverrides.Vec(a.Normal, Vector3.down);
            var t = LightOverrides.Vec(a.Tangent, LightOverrides.DefaultTangent(n.normalized));
            float w1 = a.Size is { Length: > 0 } s ? s[0] : 0.5f;
            float h1 = a.Size is { Length: > 1 } s2 ? s2[1] : w1;
            LightOverrides.PackArea(sc, n, t, 0.5f * w1, 0.5f * h1, a.Shadows == false ? 0.75f : 0f, 0f,
                out var l2, out var l3);
            _lightData[idx + 2] = l2;
            _lightData[idx + 3] = l3;
        }
        if (a.Medium.HasValue) _lightMedium[k] = Mathf.Max(0f, a.Medium.Value);
        uint m = uint.MaxValue;
        // Mask is parsed as hex. A parse failure leaves m at 0 through TryParse, while no mask
        // keeps all bits set.
        if (!string.IsNullOrEmpty(a.Mask))
            uint.TryParse(a.Mask, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out m);
        _lightMasks[k] = m;
        // A null entry records that no game Light stands behind this slot.
        _packedLights[k] = null;
        // Bit 30 is set and bit 31 cleared, so added-light ids are non-negative and carry that
        // bit: a hash of 0x12345678 gives 0x52345678.
        _lightIds[k] = unchecked((int)0x40000000 | (a.Id.GetHashCode() & 0x3FFFFFFF));
    }

    // Resolves every added light's bind name to a renderer in the current scene. A scan runs on a scene
    // or file change; while binds stay unresolved it reruns when the proxies' hierarchy changed, or at
    // most twice per scene as a safety net. Scans are at least 2 s apart after a scene change, 10 s
    // otherwise; the cache is cleared once per scene.
    void ResolveAddBinds()
    {
        // A new file version counts as a scene change as well.
        bool sceneChanged = _addBindVersion != _lightOv.Version || _addBindScene != _lightOv.Scene;
        int hv = _proxies != null ? _proxies.HierarchyVersion : 0;
        bool negative = false;
        foreach (var a in _lightOv.Added)
        {
            if (string.IsNullOrEmpty(a.Bind)) continue;
            // negative means at least one bind has no cached renderer or its renderer was
            // destroyed.
            if (!_addBind.TryGetValue(a.Bind, out var r) || r == null) negative = true;
        }
        // Scene change resets the rescue budget; new cache-missing binds get their own pass.
        if (sceneChanged) _addBindRetries = 0;
        // The early rescue fires when the proxies' hierarchy version moved since the last scan and
        // the scan timer has passed.
        bool earlyRescue = negative && hv != _addBindHierVersion && Time.realtimeSinceStartup >= _nextAddBindScan; // spawn visibly finished
        bool safetyNet = negative && _addBindRetries < 2 && Time.realtimeSinceStartup >= _nextAddBindScan;
        if (!sceneChanged && !earlyRescue && !safetyNet) return;
        _addBindVersion = _lightOv.Version;
        _addBindScene = _lightOv.Scene;
        _addBindHierVersion = hv;
        // Every scan outside a scene change, early rescues included, uses up the two-retry budget.
        if (!sceneChanged) _addBindRetries++;
        _nextAddBindScan = Time.realtimeSinceStartup + (sceneChanged ? 2f : 10f);
        var wanted = new HashSet<string>(_lightOv.Added.Where(a => !string.IsNullOrEmpty(a.Bind)).Select(a => a.Bind));
        if (wanted.Count == 0) return;
        if (sceneChanged) _addBind.Clear();
        // A bind like "Level/Room/Lamp" gives the leaf "Lamp", so NormalizedPath is only built for
        // renderers whose name matches a leaf.
        var leaves = new HashSet<string>(wanted.Select(w => w[(w.LastIndexOf('/') + 1)..]));
        // Passing true also returns renderers on inactive objects.
        foreach (var r in FindObjectsOfType<Renderer>(true))
        {
            if (r == null || !leaves.Contains(LightOverrides.NormalizedName(r.name))) continue;
            var p = LightOverrides.NormalizedPath(r.transform);
            if (!wanted.Contains(p)) continue;
            // Without a scene change the cache is kept, and an entry is only replaced when it is
            // gone or an active match beats an inactive one.
            if (!_addBind.TryGetValue(p, out var existing) || existing == null
                || (!existing.gameObject.activeInHierarchy && r.gameObject.activeInHierarchy))
                _addBind[p] = r; // prefer the active instance over an inactive one
        }
    }

    // -------- Light editor --------

    static bool KeyPressed(KeyCode k) { try { return Input.GetKeyDown(k); } catch (InvalidOperationException) { return false; } }
    /// <summary>
    /// Input throws InvalidOperationException when the legacy input manager is disabled; both
    /// helpers report false then.
    /// </summary>
    static bool KeyHeld(KeyCode k) { try { return Input.GetKey(k); } catch (InvalidOperationException) { return false; } }

    void LightEditorUpdate()
    {
        // The pending save is flushed before the bench and key checks, so it still happens while
        // keys are ignored.
        if (_editSaveAt > 0f && Time.realtimeSinceStartup >= _editSaveAt) SaveLightEdits(announce: false);
        if (BenchSafety.Active || !_keysLive) return;
        if (KeyPressed(KeyCode.Insert) && !CtrlHeld()) SetLightEditor(!_editorOn);
        if (!_editorOn || _camera == null) return;
        if (_lightOv == null) return;
        if (CtrlHeld())
        {
            // Class commands only apply to a selected game light; added lights have no class here.
            var curClass = _editSel != null && !_editSel.IsAdded && _editSel.Light != null ? ResolvedFor(_editSel.Light).Class : null;
            if (KeyPressed(KeyCode.KeypadDivide) && curClass != null)
            {
                _classSolo = _classSolo == null ? curClass : null;
                _toggleVersion++;
                Toast(_classSolo != null ? $"Only lights of class '{curClass}' (Ctrl+Keypad /)" : "Class solo off");
            }
            if (KeyPressed(KeyCode.Keypad0) && curClass != null)
            {
                bool off = ClassToggleFor(curClass) > 0f;
                SetClassToggle(curClass, off ? 0f : 1f);
                Toast($"Class '{curClass}' {(off ? "off" : "on")} (Ctrl+Keypad 0)");
            }
            if (KeyPressed(KeyCode.KeypadPeriod)) { ClearLightToggles(); Toast("Class switches cleared"); }
            // Returning here keeps Ctrl combinations from also running the plain numpad actions
            // below.
            return;
        }
        if (KeyPressed(KeyCode.Keypad5)) SelectAimedLight();
        if (KeyPressed(KeyCode.Keypad6)) CycleLight(1);
        if (KeyPressed(KeyCode.Keypad4)) CycleLight(-1);
        // Adding Length - 1 moves up without going negative: with 10 parameters, index 0 becomes
        // 9.
        if (KeyPressed(KeyCode.Keypad8)) _editParam = (_editParam + EditParams.Length - 1) % EditParams.Length;
        if (KeyPressed(KeyCode.Keypad2)) _editParam = (_editParam + 1) % EditParams.Length;
        if (KeyPressed(KeyCode.KeypadMultiply)) { _lightOverrides = !_lightOverrides; Toast($"Light overrides {(_lightOverrides ? "on" : "off")} (Keypad *)"); ResetLightHistories(); }
        if (KeyPressed(KeyCode.KeypadDivide)) { _editSolo = !_editSolo; Toast($"Solo {(_editSolo ? "on: only the selected light" : "off")} (Keypad /)"); ResetLightHistories(); }
        if (KeyPressed(KeyCode.KeypadPeriod)) _editShowAll = !_editShowAll;
        if (KeyPressed(KeyCode.KeypadEnter)) SaveLightEdits(announce: true);
        if (KeyPressed(KeyCode.Keypad0)) ResetSelected(ShiftHeld());
        if (KeyPressed(KeyCode.Keypad9)) AimSelected();
        if (KeyPressed(KeyCode.Keypad7)) RotateSelected(ShiftHeld() ? -15f : 15f);
        if (KeyPressed(KeyCode.Keypad1)) AddLightAtCrosshair();
        if (KeyPressed(KeyCode.Keypad3)) DeleteSelectedAdded();
        int dir = 0;
        // A press steps once and arms a 0.35 s delay, after which holding repeats every 0.05 s;
        // Shift scales each step to 0.2.
        foreach (var (k, d) in new[] { (KeyCode.KeypadPlus, 1), (KeyCode.KeypadMinus, -1) })
        {
            if (KeyPressed(k)) { dir = d; _editRepeatKey = k; _editRepeatAt = Time.realtimeSinceStartup + 0.35f; }
            else if (_editRepeatKey == k && KeyHeld(k) && Time.realtimeSinceStartup >= _editRepeatAt)
            { dir = d; _editRepeatAt = Time.realtimeSinceStartup + 0.05f; }
        }
        if (dir != 0) StepParam(_editParam, dir, ShiftHeld() ? 0.2f : 1f);
    }

    void SetLightEditor(bool on)
    {
        _editorOn = on;
        if (!on)
        {
            // Class switches are cleared too, and any pending edits are saved immediately.
            _editSolo = false;                // a solo must never survive the session
            ClearLightToggles();
            if (_editSaveAt > 0f) SaveLightEdits(false); // explicit session end: flush pending edits now
        }
        else if (_editSel == null) SelectAimedLight();
        Toast(on ? "Light editor on (Insert). Numpad: 5 aim-select, 4/6 cycle, 8/2 parameter, +/- change, Enter save" : "Light editor off");
        Logger.LogInfo($"Light editor {(on ? "on" : "off")}");
    }

    void ResetLightHistories()
    {
        // Each reset is skipped when that component does not exist.
        _lightSampling?.Reset();
        _denoiser?.Reset();
        _radianceCache?.Reset();
    }

    // Lights in editor range (game lights, added lights) sorted by distance.
    List<(EditTarget t, float d)> EditCandidates()
    {
        // Callers check _camera first. Game lights must be active, enabled, above zero intensity,
        // build lights when proxies exist, and 0.75-80 m away, while directionals get distance 1e6
        // so they sort last.
        var cam = _camera.transform.position;
        var list = new List<(EditTarget t, float d)>();
        foreach (var l in _activeLights)
        {
            if (l == null || !l.isActiveAndEnabled || l.intensity <= 0f) continue;
            if (_proxies != null && !_proxies.IsBuildLight(l)) continue;
            float d = l.type == LightType.Directional ? 1e6f : Vector3.Distance(l.transform.position, cam);
            if (d > 80f && l.type != LightType.Directional) continue;
            if (d < 0.75f) continue; // not the headlamp
            list.Add((new EditTarget { Light = l }, d));
        }
        if (_lightOv != null)
            foreach (var a in _lightOv.Added)
            {
                if (string.Equals(a.Kind, "directional", StringComparison.OrdinalIgnoreCase))
                { list.Add((new EditTarget { Added = a }, 1e6f)); continue; }
                float d = Vector3.Distance(a.Position, cam);
                if (d > 80f) continue;
                list.Add((new EditTarget { Added = a }, d));
            }
        list.Sort((x, y) => x.d.CompareTo(y.d));
        return list;
    }

    /// <summary>
    /// Additions compare by Id and game lights by reference, and a null on either side never
    /// matches.
    /// </summary>
    static bool SameTarget(EditTarget a, EditTarget b) =>
        a != null && b != null && (a.IsAdded ? b.IsAdded && a.Added.Id == b.Added.Id : ReferenceEquals(a.Light, b.Light));

    // Selects by what's on screen: cone of 12 deg around the crosshair ray, score angle + 0.05 * distance
    // (tiny lights stay reachable far away). Directionals are found with Keypad 4/6 only.
    void SelectAimedLight()
    {
        var ct = _camera.transform;
        EditTarget best = null;
        float bestScore = float.MaxValue;
        foreach (var (t, _) in EditCandidates())
        {
            if (!t.IsAdded && t.Light.type == LightType.Directional) continue;
            var to = TargetPosition(t) - ct.position;
            float ang = Vector3.Angle(ct.forward, to);
            if (ang > 12f) continue;
            // A light 4° off-axis at 20 m scores 5 and beats one 2° off-axis at 70 m, which scores
            // 5.5.
            float score = ang + 0.05f * to.magnitude;
            if (score < bestScore) { bestScore = score; best = t; }
        }
        if (best != null) { _editSel = best; Toast("Selected " + TargetName(best)); }
        else Toast("No light under the crosshair (Keypad 4/6 cycles nearby lights)");
    }

    void CycleLight(int d)
    {
        var cands = EditCandidates();
        if (cands.Count == 0) { _editSel = null; return; }
        int i = cands.FindIndex(x => SameTarget(x.t, _editSel));
        // An unknown selection starts at the nearest light going forward or the farthest going
        // back. With 5 candidates, index 0 stepping -1 becomes 4.
        i = i < 0 ? (d > 0 ? 0 : cands.Count - 1) : (i + d + cands.Count) % cands.Count;
        _editSel = cands[i].t;
    }

    Vector3 TargetPosition(EditTarget t)
    {
        if (t.IsAdded) return t.Added.Position;
        var e = EffectiveEntry(t.Light);
        // A game light's position includes its entry's Offset when it has one.
        return t.Light.transform.position + (e != null ? LightOverrides.Vec(e.Offset, Vector3.zero) : Vector3.zero);
    }

    static string TargetName(EditTarget t) => t.IsAdded ? $"added '{t.Added.Id}'" : $"'{t.Light.name}' ({t.Light.type})";

    LightOverrideEntry EffectiveEntry(Light l)
    {
        if (_lightOv == null || l == null) return null;
        var (path, pos) = LightIdentity(l);
        return _lightOv.Find(path, l.name, pos);
    }

    LightOverrideEntry EditEntryFor(Light l)
    {
        var (path, pos) = LightIdentity(l);
        // The type goes in lowercase, e.g. "spot" or "point".
        return _lightOv.EditEntry(path, l.name, pos, l.type.ToString().ToLowerInvariant());
    }
    /// <summary>
    /// Each edit pushes the autosave back to 2 s after the latest change and resets only light
    /// sampling.
    /// </summary>
    void Edited() { _lightOv.Touched(); _editSaveAt = Time.realtimeSinceStartup + 2f; _lightSampling?.Reset(); }

    // Writes the current scene's user light overrides and marks the pending edits as saved.
    void SaveLightEdits(bool announce)
    {
        // Clearing the timer first stops LightEditorUpdate from calling again, even when SaveUser
        // returns null and nothing is logged.
        _editSaveAt = -1f;
        if (_lightOv == null) return;
        var file = _lightOv.SaveUser();
        if (file != null)
        {
            Logger.LogInfo($"Light overrides saved: {file} ({_lightOv.UserCount} entries)");
            if (announce) Toast($"Saved {_lightOv.UserCount} light overrides to {file}");
        }
    }
}
