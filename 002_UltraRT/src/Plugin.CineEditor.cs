using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Debug = UnityEngine.Debug;
using ULTRAKILL.Portal;
using UltraRT.Bench;
using UltraRT.Cinematics;
using Object = UnityEngine.Object;

namespace UltraRT;

public partial class Plugin : BaseUnityPlugin
{
    // --- cinematic camera ----------------------------------------------------

    // Portal workaround for the cinematic camera: when the game's portal manager has the
    // free camera as its main camera and is initialized, its render setup is run again so
    // the portal views draw from that camera. A failure is logged once and left to the game.
    private void CinePortalSetup(Camera cam)
    {
        if (!_cinePortalSetup || _cinePortalSetupFailed) return;
        try
        {
            var m = MonoSingleton.GetInstance(typeof(PortalManagerV2)) as PortalManagerV2;
            if (m == null || m.render == null
                || m.Scene == null || m.mainCamera != cam || m.portalCamera == null)
                return;
            // The reflected field is looked up once and cached. If it is missing, the setup is
            // skipped quietly on every frame.
            if (_portalMgrInitialized == null)
                _portalMgrInitialized = typeof(PortalManagerV2).GetField("initialized",
                    BindingFlags.Instance | BindingFlags.NonPublic);
            if (_portalMgrInitialized == null || !(bool)_portalMgrInitialized.GetValue(m)) return;
            m.render.Setup(m.Scene, m.mainCamera, m.portalCamera);
        }
        catch (Exception e)
        {
            _cinePortalSetupFailed = true;
            Logger.LogWarning("Cinematics: portal views from the camera failed, left to the game ("
                + e.GetType().Name + ": " + e.Message + ")");
        }
    }

    private void CineUpdate()
    {
        // While a bench run is active, the camera only runs when that bench owns it.
        if (Bench.BenchSafety.Active && !_cineBench) return;
        try
        {
            if (_cineState == CineState.Off)
            {
                // Home enters the camera only with live keys, outside a bench run and when the
                // game is not paused.
                if (!Bench.BenchSafety.Active && _keysLive && KeyPressed(KeyCode.Home)
                    && !CineGamePaused()) CineEnter(false);
                return;
            }
            // Scene change (restart, another level): leave it.
            if (!CineInLevel())
            {
                CineExit();
                return;
            }
            if (SceneProxies.TracePlayerModel && GameControl.Cam != null)
                GameControl.Cam.ApplyRotations(false);
            if (CineGamePaused())
            {
                // The game is paused: a render in flight is cancelled, the free camera holds
                // still, and the hidden canvases come back so the pause menu shows.
                if (_cineState == CineState.Render)
                {
                    _cineCancel = true;
                    if (!_cineBench) Toast("Render cancelled (paused)");
                }
                if (_cineCanvasesHidden)
                {
                    foreach (var c in _cineCanvases) if (c != null) c.enabled = true;
                    _cineCanvasesHidden = false;
                }
                return;
            }
            // The canvases are hidden again whenever the game runs, including after each pause.
            if (!_cineCanvasesHidden && _cineState != CineState.Off)
            {
                foreach (var c in _cineCanvases) if (c != null) c.enabled = false;
                _cineCanvasesHidden = true;
            }
            GameControl.HideCheatPanels();
            // During a render only End is read; every other key is ignored.
            if (_cineState == CineState.Render)
            {
                if (!_cineBench && KeyPressed(KeyCode.End))
                {
                    _cineCancel = true;
                    Toast("Render: cancelled");
                }
                return;
            }
            if (_cineBench) return;          // the driver owns the camera while playing a path
            if (KeyPressed(KeyCode.Home)) { CineExit(); return; }
            if (_cineState == CineState.Play) CinePlayUpdate();
            else CineFreeUpdate();
        }
        catch (InvalidOperationException) { }
    }

    // The game is paused (OptionsManager.paused): the free camera holds still and no
    // editing keys apply.
    private static bool CineGamePaused()
    {
        // Any failure to read the pause state counts as not paused.
        try { var om = MonoSingleton<OptionsManager>.Instance; return om != null && om.paused; }
        catch { return false; }
    }

    // Free flight: WASD in the view frame, Q/E straight down and up, mouse aim, wheel for
    // speed, Z/C and X for roll, R/F zoom, V resets FOV. The rest are path keys.
    private void CineFreeUpdate()
    {
        CineSetSpeed(_cine.timeScale);
        float dt = Mathf.Min(Time.unscaledDeltaTime, 0.1f);   // tab-out burst guard
        bool fast = ShiftHeld();
        bool slow = CtrlHeld();
        bool zoomKeys = KeyHeld(KeyCode.LeftAlt) || KeyHeld(KeyCode.RightAlt);

        var mouse = Mouse.current;
        if (mouse != null)
        {
            Vector2 md = mouse.delta.ReadValue();
            // Aim slows as the view zooms in. At FOV 30 the factor is 30 / 105 = 0.29, and it
            // stays within 0.15..1.5.
            float look = 0.06f * _cine.lookSpeed * Mathf.Clamp(_cineCur.Fov / 105f, 0.15f, 1.5f);
            _cineYaw += md.x * look;
            // Pitch stops short of ±90 so the Euler rotation never flips over the pole.
            _cinePitch = Mathf.Clamp(_cinePitch + md.y * look, -89.5f, 89.5f);
            float wheel = mouse.scroll.ReadValue().y;
            if (Mathf.Abs(wheel) > 0.01f)
                _cine.moveSpeed = Mathf.Clamp(
                    _cine.moveSpeed * Mathf.Pow(1.15f, Mathf.Sign(wheel)), 0.25f, 60f);
        }
        if (KeyHeld(KeyCode.Z)) _cineRoll -= 30f * dt;
        if (KeyHeld(KeyCode.C)) _cineRoll += 30f * dt;
        if (KeyPressed(KeyCode.X)) _cineRoll = 0f;

        // A FOV of 1 or less counts as unset and falls back to the default.
        float fov = _cineCur.Fov > 1f ? _cineCur.Fov : CineDefaultFov();
        if (KeyHeld(KeyCode.R)) fov = Mathf.Max(5f, fov - 25f * dt * (fast ? 3f : 1f));
        if (KeyHeld(KeyCode.F)) fov = Mathf.Min(150f, fov + 25f * dt * (fast ? 3f : 1f));
        if (KeyPressed(KeyCode.V)) fov = CineDefaultFov();

        Quaternion rot = CineEulerRotation();
        Vector3 move = Vector3.zero;
        // With Ctrl held (Ctrl+S saves) WASD / Q / E don't fly.
        if (!slow)
        {
            if (KeyHeld(KeyCode.W)) move += rot * Vector3.forward;
            if (KeyHeld(KeyCode.S)) move -= rot * Vector3.forward;
            if (KeyHeld(KeyCode.D)) move += rot * Vector3.right;
            if (KeyHeld(KeyCode.A)) move -= rot * Vector3.right;
            if (KeyHeld(KeyCode.E)) move += Vector3.up;
            if (KeyHeld(KeyCode.Q)) move -= Vector3.up;
        }
        // Shift gives four times the speed and Alt a quarter; both together give the base speed.
        float speed = _cine.moveSpeed * (fast ? 4f : 1f) * (zoomKeys ? 0.25f : 1f);
        _cineCur = new CineSample
        {
            Position = _cineCur.Position + move * speed * dt,
            Rotation = rot,
            Fov = fov
        };

        if (KeyPressed(KeyCode.K)) CineAddKey();
        if (KeyPressed(KeyCode.U)) CineUpdateKey();
        if (KeyPressed(KeyCode.Delete) || KeyPressed(KeyCode.Backspace)) CineDeleteKey();
        if (KeyPressed(KeyCode.LeftArrow)) CineSelect(_cineSel - 1);
        if (KeyPressed(KeyCode.RightArrow)) CineSelect(_cineSel + 1);
        if (KeyPressed(KeyCode.UpArrow)) CineNudgeDuration(fast ? 1f : 0.25f);
        if (KeyPressed(KeyCode.DownArrow)) CineNudgeDuration(fast ? -1f : -0.25f);
        if (KeyPressed(KeyCode.T)) CineCycleEase();
        if (KeyPressed(KeyCode.G)) CineEvenSpeed();
        // Shift+P, or no selection, plays from the start; otherwise playback starts at the
        // selected key's time.
        if (KeyPressed(KeyCode.P)) CinePlay(!fast && _cineSel >= 0 ? CineSplineNow().KeyTime(_cineSel) : 0f);
        if (KeyPressed(KeyCode.S) && slow) CineSave();
        if (KeyPressed(KeyCode.L)) CineLoadNext();
        if (KeyPressed(KeyCode.N)) CineNew();
        if (KeyPressed(KeyCode.H)) { if (fast) _cineShowHelp = !_cineShowHelp; else _cineHideOverlay = !_cineHideOverlay; }
        if (KeyPressed(KeyCode.End)) CineStartRender();
    }

    private void CineAddKey()
    {
        float dur = 2f;
        // The duration is estimated from the distance to the selected key at half the fly speed,
        // clamped to 1..8 s. For example, 12 m at 8 m/s gives 12 / 4 = 3 s. The Max(1) floor keeps
        // slow fly speeds from stretching it.
        if (_cineSel >= 0 && _cineSel < _cineKeys.Count)
            dur = Mathf.Clamp(Vector3.Distance(_cineKeys[_cineSel].Pos, _cineCur.Position)
                / Mathf.Max(1f, _cine.moveSpeed * 0.5f), 1f, 8f);
        // With no valid selection the key is appended; otherwise it goes right after the selected
        // key.
        int at = _cineSel >= 0 && _cineSel < _cineKeys.Count ? _cineSel + 1 : _cineKeys.Count;
        // Appending: the old last key now starts a segment and takes the estimated duration. The
        // new last key gets 2 s, which only matters once another key follows it.
        if (at > 0 && at == _cineKeys.Count)
        {
            _cineKeys[at - 1].Duration = dur;     // the old last key now ends a segment
            _cineKeys[at - 1].Store();
        }
        var key = CineKey.From(_cineCur.Position, _cineCur.Rotation, _cineCur.Fov,
            at == _cineKeys.Count ? 2f : dur, CineEase.Linear);
        _cineKeys.Insert(at, key);
        _cineSel = at;
        _cineSplineDirty = true;
        Toast($"Key {at + 1} of {_cineKeys.Count} added");
    }

    private void CineUpdateKey()
    {
        if (_cineSel < 0 || _cineSel >= _cineKeys.Count) { Toast("No key selected (Left / Right selects, K adds)"); return; }
        var k = _cineKeys[_cineSel];
        k.Pos = _cineCur.Position;
        k.Rot = _cineCur.Rotation;
        k.Fov = _cineCur.Fov;
        k.Store();
        _cineSplineDirty = true;
        Toast($"Key {_cineSel + 1} updated");
    }

    private void CineDeleteKey()
    {
        if (_cineSel < 0 || _cineSel >= _cineKeys.Count) return;
        _cineKeys.RemoveAt(_cineSel);
        // The selection stays at the same index, which is now the following key, or the last key
        // when the last one was deleted. An empty path gives -1.
        _cineSel = Mathf.Min(_cineSel, _cineKeys.Count - 1);
        _cineSplineDirty = true;
        Toast(_cineKeys.Count == 0 ? "Path empty" : $"Key deleted ({_cineKeys.Count} left)");
    }

    private void CineSelect(int i)
    {
        if (_cineKeys.Count == 0) { Toast("No keys yet (K adds one)"); return; }
        // Selection clamps at the ends: Left on the first key stays on it.
        _cineSel = Mathf.Clamp(i, 0, _cineKeys.Count - 1);
        var s = CineSplineNow().KeySample(_cineSel);
        _cineCur = s;
        // Euler angles are synced to the key so the next mouse movement starts from the key's
        // view.
        CineSetEuler(s.Rotation);
        CineCut();
    }

    private void CineNudgeDuration(float d)
    {
        // The last key has no segment after it, so its duration and easing are not editable.
        if (_cineSel < 0 || _cineSel >= _cineKeys.Count - 1) { Toast("Select a key that has a segment after it"); return; }
        var k = _cineKeys[_cineSel];
        k.Duration = Mathf.Clamp(k.Duration + d, 0.25f, 120f);
        _cineSplineDirty = true;
    }

    private void CineCycleEase()
    {
        if (_cineSel < 0 || _cineSel >= _cineKeys.Count - 1) { Toast("Select a key that has a segment after it"); return; }
        var k = _cineKeys[_cineSel];
        // Easing wraps around through five modes.
        k.EaseMode = (CineEase)(((int)k.EaseMode + 1) % 5);
        k.Store();
        _cineSplineDirty = true;
    }

    // G: spread the path's total duration over its segments in proportion to their lengths
    // (Cut segments keep their durations). After this every non-cut segment moves at about
    // the path's average linear speed.
    private void CineEvenSpeed()
    {
        // With two keys there is only one segment, so nothing can be redistributed.
        if (_cineKeys.Count < 3) return;
        var sp = CineSplineNow();
        float total = 0f, len = 0f;
        for (int i = 0; i < _cineKeys.Count - 1; i++)
        {
            // Cut segments keep their time, so they count in neither sum.
            if (_cineKeys[i].EaseMode == CineEase.Cut) continue;
            total += _cineKeys[i].Duration;
            len += sp.SegmentLength(i);
        }
        if (len < 0.001f) return;          // no movement
        // Example: a total of 6 s over lengths of 10 m and 20 m gives 2 s and 4 s, about 5 m/s on
        // both.
        for (int i = 0; i < _cineKeys.Count - 1; i++)
            if (_cineKeys[i].EaseMode != CineEase.Cut)
                _cineKeys[i].Duration = Mathf.Max(0.25f, total * sp.SegmentLength(i) / len);
        _cineSplineDirty = true;
        Toast($"Segments re-timed to an even speed ({len / total:F1} m/s)");
    }

    // N (twice, the second within two seconds): an empty path, same level. A fresh path does
    // not keep the loaded file's name: the next save names itself with a timestamp, so saving
    // a different path after loading one no longer overwrites the file just loaded.
    private void CineNew()
    {
        // The first press arms a two-second window. Setting the window to 0 after a confirmed
        // press makes the next N arm it again.
        if (Time.realtimeSinceStartup > _cineNewArmed)
        {
            _cineNewArmed = Time.realtimeSinceStartup + 2f;
            Toast("Press N again to start a new, empty path");
            return;
        }
        _cineNewArmed = 0f;
        _cineKeys.Clear();
        _cineSel = -1;
        _cineName = null;
        _cineMeta = null;
        _cineSplineDirty = true;
        Toast("New path");
    }

    // Play: the camera drives along the spline from the given time at the configured game
    // speed. P again stops where it is.
    private void CinePlay(float from)
    {
        if (_cineState == CineState.Off) CineEnter(false);
        // Entering can leave the state Off, so it is checked again after the attempt.
        if (_cineState == CineState.Off || _cineState == CineState.Render) return;
        if (_cineKeys.Count < 2) { Toast("A path needs two keys (K adds one)"); return; }
        _cinePlayT = Mathf.Clamp(from, 0f, CineSplineNow().Duration);
        _cineCur = CineSplineNow().Sample(_cinePlayT);
        _cineState = CineState.Play;
        CineCut();
    }

    private void CinePlayUpdate()
    {
        CineSetSpeed(_cine.timeScale);
        var sp = CineSplineNow();
        if (KeyPressed(KeyCode.P))
        {
            CineStopPlay();
            return;
        }
        if (KeyPressed(KeyCode.H)) _cineHideOverlay = !_cineHideOverlay;
        // Playback advances in real time, so the game speed set for the path does not stretch the
        // path's own timing.
        _cinePlayT += Time.unscaledDeltaTime;
        // At the end the camera is placed exactly on the last sample before stopping, so it does
        // not stop a frame short.
        if (_cinePlayT >= sp.Duration)
        {
            _cinePlayT = sp.Duration;
            _cineCur = sp.Sample(_cinePlayT);
            CineStopPlay();
            return;
        }
        _cineCur = sp.Sample(_cinePlayT);
    }

    private void CineStopPlay()
    {
        _cineState = CineState.Free;
        // The free camera's yaw, pitch and roll are taken from where playback left off, so mouse
        // look continues from there.
        CineSetEuler(_cineCur.Rotation);
        // After playback the key whose segment the camera stopped in becomes the selection.
        _cineSel = Mathf.Clamp(CineSplineNow().Segment(_cinePlayT), 0, _cineKeys.Count - 1);
    }

    // --- saved paths ----------------------------------------------------------

    // Ctrl+S: write the keys to <name>.json in the level's path folder. An unnamed path is
    // named after the scene and the current time.
    private void CineSave()
    {
        if (_cineKeys.Count == 0) { Toast("Nothing to save (K adds a key)"); return; }
        string scene = SafeCurrentScene();
        // Once named, the path keeps its name, so later saves overwrite the same file.
        if (string.IsNullOrEmpty(_cineName))
            _cineName = $"{CineSanitize(scene)}_{DateTime.Now:yyyyMMdd-HHmmss}";
        var f = new CinePathFile
        {
            Name = _cineName, Scene = scene, Created = DateTime.Now.ToString("s"),
            Keys = _cineKeys,
            EyeOffset = new[] { _cineEye.x, _cineEye.y, _cineEye.z },
        };
        // The recorder's approach and areas snapshot go with the path; without them the
        // loaded file's are kept.
        f.Approach = _recorder?.SaveApproach() ?? _cineMeta?.Approach;
        f.Areas = _recorder?.SaveAreas() ?? _cineMeta?.Areas;
        // And the last checkpoint, so a re-render can start from the same one.
        f.Checkpoint = _recorder?.LastCheckpoint?.Path ?? _cineMeta?.Checkpoint;
        string path = Path.Combine(CineDir(scene), _cineName + ".json");
        try
        {
            f.Save(path);
            // The metadata is kept only after a successful write.
            _cineMeta = f;
            Logger.LogInfo($"Cinematic path saved: {path} ({_cineKeys.Count} keys, {CineSplineNow().Duration:F1}s, approach {f.Approach ?? "none"}, areas {f.Areas ?? "none"})");
            Toast($"Saved {_cineName} ({_cineKeys.Count} keys){(f.Approach != null ? " + level state" : "")}");
        }
        catch (Exception e)
        {
            Logger.LogError($"Cinematic path save failed: {e}");
            Toast("Save failed (see the log)");
        }
    }

    // The current scene's saved paths, by file name.
    private string[] CineSavedPaths()
    {
        string dir = CineDir(SafeCurrentScene());
        if (!Directory.Exists(dir)) return Array.Empty<string>();
        // A case-insensitive sort keeps the L cycle order stable.
        return Directory.GetFiles(dir, "*.json").OrderBy(f => f, StringComparer.OrdinalIgnoreCase).ToArray();
    }

    // L: cycle through this level's saved paths.
    private void CineLoadNext()
    {
        var list = CineSavedPaths();
        if (list.Length == 0) { Toast("No saved paths for " + SafeCurrentScene() + " (Ctrl+S saves one)"); return; }
        // The index wraps around; if files were added or removed, it just continues from its old
        // position modulo the new count.
        _cineLoadIndex = (_cineLoadIndex + 1) % list.Length;
        CineLoad(list[_cineLoadIndex]);
    }

    // Loads the most recently written path for this level, without a toast.
    private void CineLoadLatest()
    {
        var list = CineSavedPaths();
        if (list.Length == 0) return;
        string latest = list.OrderBy(f => File.GetLastWriteTimeUtc(f)).Last();
        // Pointing the load index at the latest file makes the next L continue after it.
        _cineLoadIndex = Array.IndexOf(list, latest);
        CineLoad(latest, quiet: true);
    }

    // Returns false if the file could not be read (the caller decides what to do about it).
    private bool CineLoad(string path, bool quiet = false)
    {
        try
        {
            // Everything that can throw runs before the current keys are cleared, so a failed load
            // leaves the path being edited as it was.
            var f = CinePathFile.Load(path);
            // Without a player the file's own eye offset resolves the keys.
            Vector3 eye = f.EyeOffset != null && f.EyeOffset.Length >= 3 && GameControl.Player == null
                ? new Vector3(f.EyeOffset[0], f.EyeOffset[1], f.EyeOffset[2])
                : _cineEye;
            foreach (var k in f.Keys) k.Resolve(eye);
            _cineKeys.Clear();
            _cineKeys.AddRange(f.Keys);
            _cineMeta = f;
            // A file without a name takes its file name, so saving again overwrites that file.
            _cineName = string.IsNullOrEmpty(f.Name) ? Path.GetFileNameWithoutExtension(path) : f.Name;
            _cineSel = _cineKeys.Count > 0 ? 0 : -1;
            _cineSplineDirty = true;
            // A path from another scene still loads; only a warning is logged.
            if (!string.IsNullOrEmpty(f.Scene) && f.Scene != SafeCurrentScene())
                Logger.LogWarning($"Cinematic path '{_cineName}' was saved in {f.Scene}, this is {SafeCurrentScene()}");
            Logger.LogInfo($"Cinematic path loaded: {path} ({_cineKeys.Count} keys, {CineSplineNow().Duration:F1}s)");
            if (!quiet) Toast($"Loaded {_cineName}: {_cineKeys.Count} keys, {CineSplineNow().Duration:F1}s");
            return true;
        }
        catch (Exception e)
        {
            Logger.LogError($"Cinematic path load failed ({path}): {e.Message}");
            if (!quiet) Toast("Load failed (see the log)");
            return false;
        }
    }

    // --- overlay ---------------------------------------------------------------

    private void DrawCine()
    {
        if (_cineState == CineState.Off || _cineHideGui || _camera == null) return;
        // The styles are built lazily because GUI.skin is only available inside OnGUI.
        if (_cineStyle == null)
        {
            _cineStyle = new GUIStyle(GUI.skin.label) { fontSize = 18, richText = true, normal = { textColor = Color.white } };
            _cineSmall = new GUIStyle(GUI.skin.label) { fontSize = 14, richText = true, normal = { textColor = new Color(1f, 1f, 1f, 0.9f) } };
        }
        // The path drawing changes GUI.color, so it is restored in the finally block, including
        // after the early returns.
        Color was = GUI.color;
        try
        {
            if (_cineState == CineState.Render)
            {
                CineDrawShadowed(new Rect(20, Screen.height - 70, 1600, 30), _cineProgress ?? "Rendering...", _cineStyle);
                return;
            }
            var sp = CineSplineNow();
            if (_cineState == CineState.Play)
            {
                if (!_cineHideOverlay)
                    CineDrawShadowed(new Rect(20, Screen.height - 50, 900, 30),
                        $"<b>PLAY</b> {_cinePlayT:F2} / {sp.Duration:F2} s   (P stop, H hide)", _cineSmall);
                return;
            }
            if (_cineHideOverlay) return;
            CineDrawPath(sp);
            string sel = _cineSel >= 0 && _cineSel < _cineKeys.Count
                ? $"key <b>{_cineSel + 1}</b>/{_cineKeys.Count} at {sp.KeyTime(_cineSel):F2}s" + (_cineSel < _cineKeys.Count - 1 ? $", segment {_cineKeys[_cineSel].Duration:F2}s {_cineKeys[_cineSel].EaseMode.ToString().ToLowerInvariant()}" : " (last)")
                : $"{_cineKeys.Count} keys";
            var lines = new List<string>
            {
                $"<b>CINEMATIC CAMERA</b>  path <b>{_cineName ?? "(unsaved)"}</b>  {sp.Duration:F1}s  |  {sel}",
                $"speed {_cine.moveSpeed:F1} m/s   FOV {_cineCur.Fov:F1}   roll {_cineRoll:F0}   game speed {_cine.timeScale:F2}   render {_cine.mode.ToString().ToLowerInvariant()} {Screen.width * _cine.outputScale:F0}x{Screen.height * _cine.outputScale:F0} {_cine.fps:F0} fps, {_cine.samples} spp x {_cine.aa} {(_cine.motionBlur ? "blur" : "AA")}",
            };
            if (_cineShowHelp)
            {
                lines.Add("WASD Q/E mouse fly (Shift fast, Alt slow, wheel speed)   Z/C roll, X level   R/F zoom, V reset");
                lines.Add("K add key  U update  Del delete  Left/Right select  Up/Down duration  T easing  G even speed");
                lines.Add("P play (Shift: from start)  Ctrl+S save  L load  N N new  End render  H hide (Shift+H: help)  Home exit");
            }
            for (int i = 0; i < lines.Count; i++)
                CineDrawShadowed(new Rect(20, 100 + 24 * i, 1800, 26), lines[i], i == 0 ? _cineStyle : _cineSmall);
        }
        finally { GUI.color = was; }
    }

    private static void CineDrawShadowed(Rect r, string text, GUIStyle style)
    {
        // The shared style's colour is changed for the one-pixel shadow and restored before the
        // text itself is drawn.
        Color was = style.normal.textColor;
        style.normal.textColor = new Color(0f, 0f, 0f, 0.8f);
        GUI.Label(new Rect(r.x + 1, r.y + 1, r.width, r.height), text, style);
        style.normal.textColor = was;
        GUI.Label(r, text, style);
    }

    private bool CineProject(Vector3 p, out Vector2 sp)
    {
        var v = _camera.WorldToScreenPoint(p);
        // GUI coordinates start at the top left, screen coordinates at the bottom left. Points
        // behind the camera, or more than 50 px off screen, are skipped.
        sp = new Vector2(v.x, Screen.height - v.y);
        return v.z > 0.1f && sp.x > -50 && sp.y > -50 && sp.x < Screen.width + 50 && sp.y < Screen.height + 50;
    }

    // The key positions projected on screen, small dots on the spline between them, and a
    // tick from each key in its view direction.
    private void CineDrawPath(CineSpline sp)
    {
        if (_cineKeys.Count == 0) return;
        var tex = Texture2D.whiteTexture;
        if (_cineKeys.Count >= 2)
        {
            // About 30 dots per second of path, kept within 30..600. A 4 s path gets 121 dots;
            // past 20 s the dots spread out.
            int steps = Mathf.Clamp((int)(sp.Duration * 30f), 30, 600);
            for (int i = 0; i <= steps; i++)
            {
                var s = sp.Sample(sp.Duration * i / steps);
                if (!CineProject(s.Position, out var dot)) continue;
                GUI.color = new Color(1f, 0.85f, 0.2f, 0.85f);
                GUI.DrawTexture(new Rect(dot.x - 1.5f, dot.y - 1.5f, 3f, 3f), tex);
            }
        }
        for (int i = 0; i < _cineKeys.Count; i++)
        {
            var k = _cineKeys[i];
            if (!CineProject(k.Pos, out var p)) continue;
            bool chosen = i == _cineSel;
            GUI.color = chosen ? new Color(0.3f, 1f, 0.3f, 1f) : new Color(1f, 1f, 1f, 0.9f);
            float sz = chosen ? 6f : 4f;
            GUI.DrawTexture(new Rect(p.x - sz, p.y - sz, 2 * sz, 2 * sz), tex);
            // The view tick runs to a point 1 m ahead of the key, drawn as 8 dots.
            if (CineProject(k.Pos + k.Rot * Vector3.forward * 1f, out var f))
            {
                Vector2 d = f - p;
                for (int t = 1; t <= 8; t++)
                    GUI.DrawTexture(new Rect(p.x + d.x * t / 8f - 1f, p.y + d.y * t / 8f - 1f, 2, 2), tex);
            }
            GUI.Label(new Rect(p.x + 8, p.y - 10, 60, 20), (i + 1).ToString(), _cineSmall);
        }
    }

    // --- rendering --------------------------------------------------------------

    // Outside a render exposure adapts as usual. The warm-up runs at a fixed step; after
    // that only the metering frame adapts, with the dt it was metered at.
    private bool CineExposureGate(ref float dt)
    {
        if (!_cineRendering) return true;
        if (_cinePreroll) { dt = 0.1f; return true; }
        // Between metering frames exposure does not adapt at all, so the accumulated samples of
        // one frame share one exposure.
        if (!_cineMeterFrame) return false;
        dt = _cineMeterDt;
        return true;
    }

    private void CineStartRender()
    {
        if (_cineState == CineState.Off) CineEnter(false);
        // Entering can leave the state Off, so it is checked again after the attempt.
        if (_cineState == CineState.Off || _cineState == CineState.Render) return;
        if (_cineKeys.Count < 2) { Toast("A path needs two keys to render (K adds one)"); return; }
        if (_proxies == null) { Toast("The RT scene is not ready yet"); return; }
        // Each render gets its own folder, named after the path and the moment it starts.
        string scene = SafeCurrentScene();
        string path = Path.Combine(_outDir, "renders", $"{CineSanitize(_cineName ?? scene)}_{DateTime.Now:yyyyMMdd-HHmmss}");
        _host.StartCoroutine(CineRender(
            CineSplineNow(), _cine.Clone(), path, _cineName, new CineRenderResult(), false));
    }

    // A Halton (2, 3) offset in [-0.5, 0.5) for sample i.
    private static Vector2 CineHalton(int i)
    {
        static float RadicalInverse(int n, int b)
        {
            float f = 1f;
            float r = 0f;
            for (; n > 0; n /= b)
            {
                f /= b;
                r += f * (n % b);
            }
            return r;
        }
        // Sample i uses the radical inverses of i + 1, so sample 0 is not the (-0.5, -0.5) corner.
        // For i = 0 the offset is (0, -0.167); for i = 1 it is (-0.25, 0.167).
        return new Vector2(RadicalInverse(i + 1, 2) - 0.5f, RadicalInverse(i + 1, 3) - 0.5f);
    }

    private bool CineRenderAborted(string scene)
    {
        // The render stops on a cancel, on any state change, on a scene change, on leaving the
        // level, or when the RT scene goes away.
        return _cineCancel || _cineState != CineState.Render || SafeCurrentScene() != scene
            || !CineInLevel() || _proxies == null;
    }

    private int ModeIndex(string name)
    {
        // The name "hybrid" is read as "relight". An unknown name gives -1.
        if (string.Equals(name, "hybrid", StringComparison.OrdinalIgnoreCase))
        {
            Logger.LogWarning("View mode 'hybrid' was removed on 2026-11-19 (README.md, \"View modes\"); using relight");
            name = "relight";
        }
        return Array.FindIndex(Modes, m => m.Item1.Equals(name, StringComparison.OrdinalIgnoreCase));
    }

    // An NVIDIA GTX card, which has no RT cores.
    internal static bool IsNonRtxNvidia(string deviceName)
    {
        // True only for a name that contains "GTX" but not "RTX"; a null or empty name gives
        // false.
        return !string.IsNullOrEmpty(deviceName)
            && deviceName.IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0
            && deviceName.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) < 0;
    }
}
