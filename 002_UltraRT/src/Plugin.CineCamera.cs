/*
 * Runs the plugin's cinematic camera: CineEnter saves the game camera's pose, FOV, HUD, viewmodel,
 * player-model and speed state, takes control of the player unless a bench run drives it, and
 * hooks CineBeforeRender onto Application.onBeforeRender. Each frame that hook writes _cineCur
 * into the game camera, with optional subpixel jitter in the projection. It also keeps shop
 * screens off, animates a path-driven player, and resets temporal filters on large jumps. CineExit
 * unhooks first and then undoes each saved change, and CineOnSceneChanged calls it and drops every
 * reference into the old scene. Helpers turn a bench route into a path, summarise cinematic
 * results as a markdown table, and build the Cinematics settings group.
 */
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using Newtonsoft.Json.Linq;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;
using ULTRAKILL.Cheats;
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UltraRT.Bench;
using UltraRT.Cinematics;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.Experimental.Rendering;
using Math = System.Math;
using Random = System.Random;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // A bench camera route as a cinematic path: evenly spaced linear keys, at least 0.05 s
        // apart, the floor CineKey.Resolve and CineSpline put on a key's duration, so the clip's
        // time stays the route's time.
        private static CinePathFile RouteAsPath(CameraPath route, string name)
        {
            // Keys are appended in time order, one per sample point, each holding the sampled
            // position, yaw and pitch.
            var file = new CinePathFile { Name = name, Scene = SafeCurrentScene() };
            // A 1 s route gives 21 keys from t = 0 to 1, 0.05 s apart; 1.01 s gives 21 keys
            // 0.0505 s apart. A zero-length route still gives two keys.
            int segments = Mathf.Max(1, Mathf.FloorToInt(route.Duration / 0.05f));
            // Dividing the duration evenly keeps every gap at least 0.05 s. At 1.01 s, 20 segments
            // give a step of 0.0505 s.
            float step = route.Duration / segments;
            for (int i = 0; i <= segments; i++)
            {
                // The Min guards against float rounding putting the last sample past the route's
                // end.
                float t = Mathf.Min(route.Duration, i * step);
                CamPose pose = route.Sample(t);
                // For the last key, end and t both equal the duration, so its Duration falls to
                // the 0.001 s floor. For a 1 s route, key 20 sits at t = 1 with 0.001 s. A
                // zero-length route gives step 0, so both keys sit at t = 0 with 0.001 s each.
                float end = Mathf.Min(route.Duration, (i + 1) * step);
                file.Keys.Add(new CineKey
                {
                    Player = new[] { pose.Position.x, pose.Position.y, pose.Position.z },
                    Yaw = pose.Yaw,
                    Pitch = pose.Pitch,
                    Duration = Mathf.Max(end - t, 0.001f),
                    Ease = "linear",
                });
            }
            return file;
        }

        private static void SummarizeCinematics(StringBuilder sb, SuiteResult r)
        {
            // A scenario counts if it has a render result or playback stats. With none, nothing is
            // appended, not even the blank line.
            List<ScenarioResult> cine = r.Scenarios.Where(s => s.Cinematic != null || s.CinematicPlay != null).ToList();
            if (cine.Count == 0)
                return;
            sb.AppendLine();
            sb.AppendLine("Cinematics (docs/cinematics.md): live playback frame times, and the offline render (s/frame = wall time per output frame, sub-frames = AA samples x accumulated frames):");
            sb.AppendLine();
            sb.AppendLine("| Scenario | Playback avg / p99 ms | Render mode | Frames | Size | Sub-frames | s/frame | ms/sub-frame | Preroll s | Writer ms/frame | Video |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (ScenarioResult sc in cine)
            {
                ModeStats play = sc.CinematicPlay;
                string playback = play != null ? $"{play.AvgMs:F2} / {play.P99Ms:F2}" : "-";
                // Playback-only scenario: one row with the render columns left blank.
                if (sc.Cinematic == null)
                {
                    sb.AppendLine("| " + sc.Name + " | " + playback + " | - | | | | | | | | |");
                    continue;
                }
                // Without a take list, the single Cinematic result is the only take. Each take
                // gets its own row that repeats the scenario name and playback times.
                List<CineRenderResult> takes = sc.CinematicTakes ?? new List<CineRenderResult> { sc.Cinematic };
                foreach (CineRenderResult take in takes)
                {
                    // The video column falls back from the file name, to the error text, to
                    // "frames only".
                    string video = take.Video != null ? Path.GetFileName(take.Video) : take.Error ?? "frames only";
                    sb.AppendLine($"| {sc.Name} | {playback} | {take.Mode} | {take.Written}/{take.Frames}{(take.Cancelled ? " (cancelled)" : "")} | {take.Width}x{take.Height} | {take.SubframesPerFrame} | "
                        + $"{take.SecondsPerFrame:F2} | {take.MsPerSubframe:F1} | {take.PrerollSeconds:F1} | {take.WriterMsPerFrame:F0} | {video} |");
                }
            }
        }

        private string CineDir(string scene)
        {
            // The output goes to <_outDir>/cinematics/<scene>, with the scene name passed through
            // CineSanitize.
            return Path.Combine(_outDir, "cinematics", CineSanitize(scene));
        }

        private static string CineSanitize(string s)
        {
            // Null becomes "unknown". Each character other than a letter, digit or '-' becomes
            // '_', so "Level 1-1" gives "Level_1-1" and the length never changes.
            return new string((s ?? "unknown").Select(c => char.IsLetterOrDigit(c) || c == '-' ? c : '_').ToArray());
        }

        private void CineSettingsMenu(SettingsMenu m)
        {
            // The SettingsMenu binds each entry to [Cinematics] in the config file and saves it.
            m.Group = "Cinematics (camera paths and offline render: docs/cinematics.md)";
            // Every entry pairs a getter with a setter, and float entries give the slider's lower
            // and upper bound.
            m.Choice("Cinematics", "Mode", "Render: view mode", GetCineMode, SetCineMode, CineRenderModeKey, CineRenderModeLabel);
            m.Float("Cinematics", "Fps", "Render: frames per second", 12f, 120f, 0, GetCineFps, SetCineFps);
            m.Float("Cinematics", "Samples", "Render: accumulated frames per AA sample (spp)", 1f, 256f, 0, GetCineSamples, SetCineSamples);
            m.Float("Cinematics", "AA", "Render: anti-aliasing / motion-blur samples per frame", 1f, 16f, 0, GetCineAa, SetCineAa);
            m.Float("Cinematics", "Paths", "Render (pathtrace): paths per pixel per frame", 1f, 4f, 0, GetCinePaths, SetCinePaths);
            m.Float("Cinematics", "Bounces", "Render (pathtrace): bounces", 1f, 4f, 0, GetCineBounces, SetCineBounces);
            m.Bool("Cinematics", "CacheTail", "Render (pathtrace): radiance cache after the last bounce", GetCineCacheTail, SetCineCacheTail);
            m.Float("Cinematics", "OutputScale", "Render: output size (below 1 = supersampled)", 0.25f, 1f, 2, GetCineOutputScale, SetCineOutputScale);
            m.Bool("Cinematics", "MotionBlur", "Render: motion blur (AA samples spread over the shutter)", GetCineMotionBlur, SetCineMotionBlur);
            m.Float("Cinematics", "Shutter", "Render: shutter (fraction of a frame)", 0.05f, 1f, 2, GetCineShutter, SetCineShutter);
            m.Choice("Cinematics", "Exposure", "Render: exposure", GetCineExposure, SetCineExposure, CineExposureKey, CineExposureLabel);
            m.Float("Cinematics", "TimeScale", "Game speed during playback / render (0 = frozen)", 0f, 2f, 2, GetCineTimeScale, SetCineTimeScale);
            m.Bool("Cinematics", "Png16", "Render: 16-bit PNG", GetCinePng16, SetCinePng16);
            m.Bool("Cinematics", "Encode", "Render: encode MP4 with ffmpeg (when found)", GetCineEncode, SetCineEncode);
            m.Float("Cinematics", "Crf", "Render: H.264 quality (CRF, lower = better)", 0f, 35f, 0, GetCineCrf, SetCineCrf);
            m.Float("Cinematics", "MoveSpeed", "Free camera speed (m/s; mouse wheel)", 0.5f, 40f, 1, GetCineMoveSpeed, SetCineMoveSpeed);
            m.Float("Cinematics", "LookSpeed", "Free camera mouse sensitivity", 0.1f, 4f, 2, GetCineLookSpeed, SetCineLookSpeed);
            // Protection changes at once only while the user's camera is on; otherwise it waits
            // for the next entry.
            m.Bool("Cinematics", "ProtectPlayer", "Enemies ignore the player while the camera is free", GetCineProtectPlayer,
                v => { SetCineProtectPlayer(v); CineProtect(v && _cineState != CineState.Off && !_cineBench); });
            m.Bool("Cinematics", "TracePlayer", "V1's reflection and shadow stay while the camera is free", GetCineTracePlayer, SetCineTracePlayer);
            // These actions call the same methods as the keys shown in their labels.
            m.Action("Cinematic camera on / off  [Home]", ToggleCinematic);
            m.Action("Cinematic: play the path  [P]", () => CineToggle(CineState.Play));
            m.Action("Cinematic: render the path  [End]", CineStartRender);
            m.Action("Cinematic: save the path  [Ctrl+S]", CineSave);
            m.Action("Cinematic: load the next saved path  [L]", CineLoadNext);
        }

        private bool CineInLevel()
        {
            // A level needs the player, the camera controller and its Camera. CineEnter refuses to
            // start without all three.
            return GameControl.Player != null && GameControl.Cam != null && GameControl.Cam.cam != null;
        }

        /// <summary>
        /// With bench set, a benchmark drives the camera. Control is not taken, enemies are not
        /// blinded, no saved path is loaded and no toasts are shown.
        /// </summary>
        private void CineEnter(bool bench = false)
        {
            // Entering twice is a no-op, so the saved camera state is never overwritten by the
            // cinematic camera's own pose.
            if (_cineState != CineState.Off)
                return;
            if (!CineInLevel())
            {
                Toast("Cinematic camera: no player in this scene");
                return;
            }
            Camera cam = GameControl.Cam.cam;
            _cineBench = bench;
            // The camera-to-player offset is kept so that CineDrivePlayer can place the player's
            // body under a path point.
            _cineEye = cam.transform.position - GameControl.Player.transform.position;
            // Pose, FOV and the camera's local transform are what CineExit puts back.
            _cineSavedPose = GameControl.CurrentPose();
            _cineSavedFov = cam.fieldOfView;
            _cineSavedCamLocalPos = cam.transform.localPosition;
            _cineSavedCamLocalRot = cam.transform.localRotation;
            // The cinematic pose starts where the game camera is, so the first frame does not
            // jump.
            _cineCur = new CineSample { Position = cam.transform.position, Rotation = cam.transform.rotation, Fov = cam.fieldOfView };
            // Yaw, pitch and roll for the editor come from the same rotation.
            CineSetEuler(cam.transform.rotation);
            // Seeding the previous pose keeps CineBeforeRender's cut test from firing on the first
            // frame.
            _cinePrevPos = _cineCur.Position;
            _cinePrevRot = _cineCur.Rotation;
            _cineOwnsControl = !bench;
            if (_cineOwnsControl)
                GameControl.TakeControl(_cineSavedPose);
            // The flag stops a second subscription, which would run CineBeforeRender twice per
            // frame.
            if (!_cineHooked)
            {
                Application.onBeforeRender += CineBeforeRender;
                _cineHooked = true;
            }
            // Save the trace setting first. V1 is traced only when the user setting is on and
            // tracing was already on.
            _cineSavedPlayerModel = SceneProxies.TracePlayerModel;
            SceneProxies.TracePlayerModel = _cine.tracePlayer && _cineSavedPlayerModel;
            // The model's renderers are disabled only when V1 is neither traced nor explicitly
            // shown.
            CineHidePlayerModel(!SceneProxies.TracePlayerModel && !_cineShowPlayer);
            // Save the viewmodel flag for CineExit and CineShowWeapon, then hide the weapon and
            // HUD.
            _cineSavedVm = _vmEnabled;
            _vmEnabled = false;
            CineHideHud(true);
            if (_cine.protectPlayer && !bench)
                CineProtect(true);
            // The state turns Free only after everything is saved, and CineBeforeRender starts
            // acting from then on.
            _cineState = CineState.Free;
            // A fresh entry with nothing loaded: bring back the last saved path.
            if (_cineKeys.Count == 0 && _cineMeta == null && !bench)
                CineLoadLatest();
            Logger.LogInfo($"Cinematic camera on at {_cineCur.Position} fov {_cineCur.Fov:F1} (eye offset {_cineEye})");
            if (!bench)
                Toast("Cinematic camera on (Home). K adds a key, P plays, End renders, H hides the help");
        }

        private void CineExit()
        {
            // A running render is told to stop, and the state then goes to Off before anything is
            // restored.
            if (_cineState == CineState.Render)
                _cineCancel = true;
            CineState was = _cineState;
            _cineState = CineState.Off;
            // Unhook first, so CineBeforeRender no longer overwrites the camera while it is
            // restored.
            if (_cineHooked)
            {
                Application.onBeforeRender -= CineBeforeRender;
                _cineHooked = false;
            }
            // Restore the camera as the game left it.
            CameraController cc = GameControl.Cam;
            try
            {
                if (cc != null && cc.cam != null)
                {
                    Camera cam = cc.cam;
                    // Drop any jittered projection left by CineBeforeRender.
                    if (_cineProjSet)
                    {
                        cam.ResetProjectionMatrix();
                        _cineProjSet = false;
                    }
                    // Only restore a valid saved FOV.
                    cam.fieldOfView = _cineSavedFov > 1f ? _cineSavedFov : cam.fieldOfView;
                    // When the Camera sits on a child transform, its saved local offsets are
                    // restored. The controller itself goes back to its defaultPos.
                    if (cam.transform != cc.transform)
                    {
                        cam.transform.localPosition = _cineSavedCamLocalPos;
                        cam.transform.localRotation = _cineSavedCamLocalRot;
                    }
                    cc.transform.localPosition = cc.defaultPos;
                    // The controller's rotation is reset to the saved yaw and pitch only when this
                    // camera took control. On a bench run, the bench's pose stays.
                    if (_cineOwnsControl)
                    {
                        cc.ResetCamera(_cineSavedPose.Yaw, _cineSavedPose.Pitch);
                        cc.ApplyRotations(false);
                    }
                }
            }
            catch (Exception e)
            {
                // A failed restore is only logged, and the rest of the cleanup below still runs.
                Logger.LogWarning($"Cinematic camera: restoring the camera failed: {e.Message}");
            }
            if (_cineOwnsControl)
            {
                GameControl.ReleaseControl();
                _cineOwnsControl = false;
            }
            // Undo the entry steps in turn: trace flag, player layer, hidden renderers, shop
            // screens, then player-drive state.
            SceneProxies.TracePlayerModel = _cineSavedPlayerModel;
            CineShowPlayer(false);
            CineHidePlayerModel(false);
            CineShopScreensOff(false);
            _cinePlayerDriven = false;
            // With MaxValue as the last time, any finite t in the next CineDrivePlayer is more
            // than 0.25 s earlier, so the first drive after exit always restarts the animation.
            _cinePlayerLastT = float.MaxValue;
            _cinePlayerAnimator = null;
            _vmEnabled = _cineSavedVm;
            CineHideHud(false);
            CineProtect(false);
            // A negative speed restores the game's own time scale modifier, if one was saved.
            CineSetSpeed(-1f);
            _cineJitter = Vector2.zero;
            _cineHideGui = false;
            // Cut, log and toast only when the camera was actually on.
            if (was != CineState.Off)
            {
                CineCut();
                Logger.LogInfo("Cinematic camera off");
                if (!_cineBench)
                    Toast("Cinematic camera off");
            }
            // The bench flag is cleared last because the toast above reads it.
            _cineBench = false;
        }

        /// <summary>
        /// The old scene's canvases, renderers, HUD camera, keys and loaded path are all dropped.
        /// int.MinValue marks "no HUD mask saved", and the spline is marked dirty so it rebuilds
        /// from the empty key list.
        /// </summary>
        private void CineOnSceneChanged()
        {
            if (_cineState != CineState.Off)
            {
                Logger.LogInfo("Cinematic camera: level changed, restoring");
                CineExit();
            }
            _cineCanvases.Clear();
            _cineCanvasesHidden = false;
            _cineHiddenPlayerRenderers.Clear();
            _cineSavedHudMask = int.MinValue;
            _cineHudCam = null;
            _cineSpeedSet = false;
            _cineKeys.Clear();
            _cineMeta = null;
            _cineName = null;
            _cineSel = -1;
            _cineLoadIndex = -1;
            _cineSplineDirty = true;
        }

        // Hide the HUD camera and every enabled screen-space root canvas. Restoring re-enables exactly
        // what was hidden.
        private void CineHideHud(bool hide)
        {
            try
            {
                PostProcessV2_Handler pp = MonoSingleton<PostProcessV2_Handler>.Instance;
                Camera hudCam = pp != null ? pp.hudCam : null;
                if (hide)
                {
                    // int.MinValue means nothing is saved yet. Saving only once keeps a second
                    // hide from recording the zeroed mask.
                    if (hudCam != null && _cineSavedHudMask == int.MinValue)
                    {
                        _cineHudCam = hudCam;
                        _cineSavedHudMask = hudCam.cullingMask;
                        hudCam.cullingMask = 0;
                    }
                    // The canvas list is refilled only when nothing is hidden, so repeated hides
                    // don't lose the canvases recorded first.
                    if (!_cineCanvasesHidden)
                    {
                        _cineCanvases.Clear();
                        foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                        {
                            // Nested, already-disabled and world-space canvases are skipped.
                            // Restoring therefore never turns on a canvas that was off.
                            if (c == null || !c.isRootCanvas || !c.enabled || c.renderMode == RenderMode.WorldSpace)
                                continue;
                            c.enabled = false;
                            _cineCanvases.Add(c);
                        }
                        _cineCanvasesHidden = true;
                    }
                }
                else
                {
                    // Put back the saved mask, then clear the sentinel so a later hide can save
                    // again.
                    if (_cineHudCam != null && _cineSavedHudMask != int.MinValue)
                        _cineHudCam.cullingMask = _cineSavedHudMask;
                    _cineSavedHudMask = int.MinValue;
                    _cineHudCam = null;
                    // Each recorded canvas is re-enabled unless it has been destroyed since.
                    foreach (Canvas c in _cineCanvases)
                    {
                        if (c != null)
                            c.enabled = true;
                    }
                    _cineCanvases.Clear();
                    _cineCanvasesHidden = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Cinematic camera: HUD {(hide ? "hide" : "restore")} failed: {e.Message}");
            }
        }

        // Bring the weapon back: restore the HUD camera's mask and hide the HUD's own canvases.
        private void CineShowWeapon()
        {
            try
            {
                // The viewmodel flag comes back even when the HUD camera can't be restored below.
                _vmEnabled = _cineSavedVm;
                // This needs CineHideHud(true) to have saved a HUD camera and its mask.
                if (_cineHudCam == null || _cineSavedHudMask == int.MinValue)
                {
                    Logger.LogWarning("Cinematic camera: no HUD camera, the weapon stays hidden");
                    return;
                }
                // The HUD camera draws the weapon and the HUD canvases together, so the mask goes
                // back and those canvases are disabled instead.
                _cineHudCam.cullingMask = _cineSavedHudMask;
                int shown = 0;
                foreach (Canvas c in UnityEngine.Object.FindObjectsOfType<Canvas>())
                {
                    if (c == null || !c.isRootCanvas || !c.enabled)
                        continue;
                    // Only root canvases drawn by the HUD camera or on layer 13 are
                    // hidden here.
                    if (c.worldCamera != _cineHudCam && c.gameObject.layer != 13)
                        continue;
                    // A shop's own canvases are left as they are.
                    if (c.GetComponentInParent<ShopZone>() != null)
                        continue;
                    c.enabled = false;
                    // Canvases hidden here go into _cineCanvases, so CineHideHud(false) re-enables
                    // them on exit.
                    _cineCanvases.Add(c);
                    shown++;
                }
                Logger.LogInfo($"Cinematic camera: weapon shown (HUD camera mask 0x{_cineSavedHudMask:X}), {shown} HUD canvas(es) hidden");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Cinematic camera: show weapon failed: {e.Message}");
            }
        }

        private void CineProtect(bool on)
        {
            try
            {
                // On first switch-on, the current values of BlindLast and InvincibleLast are
                // saved. They are replaced with new BlindEnemies and Invincibility objects whose
                // IsActive is set to true by reflection.
                if (on && !_cineCheatsSet && BlindLast != null && InvincibleLast != null)
                {
                    _cineSavedBlind = BlindLast.GetValue(null);
                    _cineSavedInvincible = InvincibleLast.GetValue(null);
                    BlindEnemies blind = new BlindEnemies();
                    AccessTools.Property(typeof(BlindEnemies), "IsActive").SetValue(blind, true);
                    Invincibility inv = new Invincibility();
                    AccessTools.Property(typeof(Invincibility), "IsActive").SetValue(inv, true);
                    BlindLast.SetValue(null, blind);
                    InvincibleLast.SetValue(null, inv);
                    _cineCheatsSet = true;
                }
                else if (!on && _cineCheatsSet)
                {
                    BlindLast.SetValue(null, _cineSavedBlind);
                    InvincibleLast.SetValue(null, _cineSavedInvincible);
                    _cineCheatsSet = false;
                }
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Cinematic camera: player protection failed: {e.Message}");
                // After a failure the flag is cleared, so a later switch-off restores nothing.
                _cineCheatsSet = false;
            }
        }

        // Show V1 in the play camera: toggle layer 30 in the camera's culling mask.
        private void CineShowPlayer(bool show)
        {
            _cineShowPlayer = show;
            CineSyncPlayerModel();
            CameraController cc = GameControl.Cam;
            Camera cam = cc != null ? cc.cam : null;
            if (cam == null)
            {
                // With no camera, the record of an added bit is forgotten.
                _cineShowPlayerMask = false;
                return;
            }
            // The layer bit is added only when it is missing, and _cineShowPlayerMask remembers
            // that it was added here. Hiding then removes only a bit this method set, and a camera
            // that already drew the layer keeps it.
            if (show && (cam.cullingMask & (1 << PlayerModelLayer)) == 0)
            {
                cam.cullingMask |= 1 << PlayerModelLayer;
                _cineShowPlayerMask = true;
            }
            else if (!show && _cineShowPlayerMask)
            {
                cam.cullingMask &= ~(1 << PlayerModelLayer);
                _cineShowPlayerMask = false;
            }
        }

        private void CineSyncPlayerModel()
        {
            // Hidden only while the camera is on and V1 is neither traced nor explicitly shown.
            CineHidePlayerModel(_cineState != CineState.Off && !SceneProxies.TracePlayerModel && !_cineShowPlayer);
        }

        // Hide V1's model from the game's cameras by disabling its enabled renderers (those on the weapon
        // layer stay); showing it again re-enables exactly those.
        private void CineHidePlayerModel(bool hide)
        {
            if (!hide)
            {
                // Nothing was hidden, so there is nothing to show.
                if (_cineHiddenPlayerRenderers.Count == 0)
                    return;
                foreach (Renderer r in _cineHiddenPlayerRenderers)
                {
                    if (r != null)
                        r.enabled = true;
                }
                Logger.LogInfo($"Cinematic camera: V1's model shown again ({_cineHiddenPlayerRenderers.Count} renderer(s))");
                _cineHiddenPlayerRenderers.Clear();
                return;
            }
            // Already hidden: a second hide leaves the recorded list intact.
            if (_cineHiddenPlayerRenderers.Count > 0)
                return;
            try
            {
                // The singleton comes first. Otherwise the first PlayerAnimations found, inactive
                // ones included, is used.
                PlayerAnimations pa = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
                if (pa == null)
                    pa = UnityEngine.Object.FindObjectsByType<PlayerAnimations>(FindObjectsInactive.Include, FindObjectsSortMode.None).FirstOrDefault();
                if (pa == null)
                    return;
                foreach (Renderer r in pa.GetComponentsInChildren<Renderer>(true))
                {
                    // Only renderers that are on get recorded, so renderers already off stay off
                    // when the model is shown again. Renderers on layer 13 are left
                    // visible.
                    if (!r.enabled || r.gameObject.layer == 13)
                        continue;
                    r.enabled = false;
                    _cineHiddenPlayerRenderers.Add(r);
                }
                Logger.LogInfo($"Cinematic camera: V1's model hidden from the game's views ({_cineHiddenPlayerRenderers.Count} renderer(s))");
            }
            catch (Exception e)
            {
                Logger.LogWarning($"Cinematic camera: hiding V1's model failed: {e.Message}");
            }
        }

        // Keep every shop screen off: the shop's trigger colliders are disabled and its canvas deactivated.
        // Turning this off re-enables the triggers that were disabled here.
        private void CineShopScreensOff(bool off)
        {
            if (!off)
            {
                foreach (Collider c in _cineShopTriggers)
                {
                    if (c != null)
                        c.enabled = true;
                }
                _cineShopTriggers.Clear();
                _cineShopCanvases.Clear();
                return;
            }
            // Already off: a second call doesn't record the triggers it disabled itself.
            if (_cineShopTriggers.Count > 0 || _cineShopCanvases.Count > 0)
                return;
            foreach (ShopZone sz in UnityEngine.Object.FindObjectsOfType<ShopZone>())
            {
                foreach (Collider c in sz.GetComponents<Collider>())
                {
                    // Only enabled trigger colliders are disabled and recorded, so only those are
                    // re-enabled later.
                    if (c.enabled && c.isTrigger)
                    {
                        c.enabled = false;
                        _cineShopTriggers.Add(c);
                    }
                }
                // The first Canvas under the zone, inactive ones included, is deactivated.
                // CineBeforeRender deactivates it again every frame.
                Canvas screen = sz.GetComponentInChildren<Canvas>(true);
                if (screen != null)
                {
                    _cineShopCanvases.Add(screen.gameObject);
                    screen.gameObject.SetActive(false);
                }
            }
            Logger.LogInfo($"Cinematic camera: {_cineShopCanvases.Count} shop screen(s) kept off ({_cineShopTriggers.Count} trigger(s))");
        }

        // Drive the player body from the path: the pose goes to the player through GameControl, and the
        // path's velocity is kept for the animator.
        private void CineDrivePlayer(CineSpline route, float t)
        {
            float duration = route.Duration;
            // Sampling uses the clamped time, but the raw t is kept for the rewind test below.
            float t0 = Mathf.Clamp(t, 0f, duration);
            CineSample here = route.Sample(t0);
            Vector3 e = here.Rotation.eulerAngles;
            // The player origin is the sample minus the eye offset, so the camera lands on the
            // path. Pitch is the negated signed euler x: an x of 350° gives a pitch of 10°.
            GameControl.SetPose(new CamPose(here.Position - _cineEye, e.y, -Mathf.DeltaAngle(0f, e.x)));
            // A central difference over +/- 1/120 s around t0.
            float eps = 1f / 120f;
            // At the ends the difference is one-sided. At t0 = 0 it spans 0 to 1/120 s.
            float ta = Mathf.Max(0f, t0 - eps);
            float tb = Mathf.Min(duration, t0 + eps);
            // A route shorter than 1e-4 s gives zero velocity instead of dividing by a near-zero
            // span.
            _cinePlayerVel = tb - ta > 1e-4f
                ? (route.Sample(tb).Position - route.Sample(ta).Position) / (tb - ta)
                : Vector3.zero;
            _cinePlayerDriven = true;
            // Going back in time by more than a quarter second restarts the animation.
            if (t < _cinePlayerLastT - 0.25f)
                _cinePlayerRestart = true;
            _cinePlayerLastT = t;
        }

        private void CineAnimatePlayer()
        {
            NewMovement nm = GameControl.Player;
            if (nm == null)
                return;
            if (_cinePlayerAnimator == null)
            {
                PlayerAnimations pa = nm.GetComponentInChildren<PlayerAnimations>(true);
                _cinePlayerAnimator = pa != null ? pa.GetComponent<Animator>() : null;
                if (_cinePlayerAnimator == null)
                    return;
            }
            // The world velocity is scaled by 1/15 and taken into the player's local space. A path
            // moving 15 m/s straight along the player's forward sets VelY to 1.
            Vector3 v = nm.transform.InverseTransformVector(_cinePlayerVel / 15f);
            Animator anim = _cinePlayerAnimator;
            if (_cinePlayerRestart)
            {
                // Restart the current state from its beginning.
                _cinePlayerRestart = false;
                // Replay layer 0's current state from normalized time 0.
                anim.Play(anim.GetCurrentAnimatorStateInfo(0).fullPathHash, 0, 0f);
            }
            // The dodge, air and slide flags are cleared every frame, so only VelX and VelY drive
            // the animation.
            anim.SetBool("Dodging", false);
            anim.SetBool("InAir", false);
            anim.SetBool("Sliding", false);
            anim.SetFloat("VelX", v.x);
            anim.SetFloat("VelY", v.z);
        }

        // Set the game speed through UltraRT.Bench.PoseLoader.SetGameSpeed, saving the game's own
        // time scale modifier first. s < 0 restores it.
        private void CineSetSpeed(float s)
        {
            TimeController tc = MonoSingleton<TimeController>.Instance;
            // A negative s restores the speed, but only if one was set since the last restore.
            if (s < 0f)
            {
                if (!_cineSpeedSet)
                    return;
                _cineSpeedSet = false;
                if (tc != null)
                    PoseLoader.SetGameSpeed(_cineSavedSpeed);
                return;
            }
            // The game's modifier is saved once, on the first change. Later speed changes don't
            // overwrite it.
            if (!_cineSpeedSet)
            {
                _cineSavedSpeed = tc != null ? tc.timeScaleModifier : 1f;
                _cineSpeedSet = true;
            }
            if (tc != null)
            {
                // Steady state is a no-op: SetGameSpeed only on an actual change.
                if (Mathf.Abs(tc.timeScaleModifier - s) > 1e-4f || Mathf.Abs(Time.timeScale - tc.timeScale * s) > 1e-4f)
                    UltraRT.Bench.PoseLoader.SetGameSpeed(s);
            }
        }

        // The game moved discontinuously (pose jump, restart): reset the temporal trails so the first
        // frames after it are not smeared with the old pose.
        private void CineCut()
        {
            // Each temporal component that exists is reset. Missing ones are skipped.
            _denoiser?.Reset();
            _reflFilter?.Reset();
            _lightSampling?.Reset();
            _rr?.Reset();
            _upsampler?.Reset();
            _volumetrics?.Reset();
        }

        // Camera orientation <-> the editor's yaw / pitch / roll (x = -pitch, y = yaw, z = roll).
        private void CineSetEuler(Quaternion q)
        {
            Vector3 e = q.eulerAngles;
            _cineYaw = e.y;
            // Pitch is the negated signed x angle. A camera looking 10° up has eulerAngles.x 350,
            // which gives a pitch of 10.
            _cinePitch = -Mathf.DeltaAngle(0f, e.x);
            // DeltaAngle maps the roll from 0..360 to -180..180.
            _cineRoll = Mathf.DeltaAngle(0f, e.z);
        }

        private Quaternion CineEulerRotation()
        {
            // Inverse of CineSetEuler: a pitch of 10 gives an x of -10.
            return Quaternion.Euler(-_cinePitch, _cineYaw, _cineRoll);
        }

        private float CineDefaultFov()
        {
            try
            {
                // The game's FOV preference is used if it is above 1, otherwise 105.
                float f = MonoSingleton<PrefsManager>.Instance.GetFloat("fieldOfView", 0f);
                return f > 1f ? f : 105f;
            }
            catch
            {
                // If the preference read throws, the FOV saved on entry is used, then 105.
                return _cineSavedFov > 1f ? _cineSavedFov : 105f;
            }
        }

        // The spline built from the current keys, rebuilt only when the keys changed.
        private CineSpline CineSplineNow()
        {
            if (_cineSpline == null || _cineSplineDirty)
            {
                // The default FOV is read only at rebuild time, so a changed game FOV applies
                // after the next key edit.
                _cineSpline = new CineSpline(_cineKeys, CineDefaultFov());
                _cineSplineDirty = false;
            }
            return _cineSpline;
        }

        // Applied after the game's camera update and just before its own render, so the camera shows
        // exactly this frame's pose.
        private void CineBeforeRender()
        {
            if (_cineState == CineState.Off)
                return;
            CameraController cc = GameControl.Cam;
            if (cc == null || cc.cam == null)
                return;
            Camera cam = cc.cam;
            var s = _cineCur;
            cam.transform.SetPositionAndRotation(s.Position, s.Rotation);
            // An FOV of 1 or less means the default. The result is then clamped to 5..170 degrees.
            cam.fieldOfView = Mathf.Clamp(s.Fov > 1f ? s.Fov : CineDefaultFov(), 5f, 170f);
            // The subpixel jitter goes into the projection only, so the pose itself stays clean.
            if (_cineJitter != Vector2.zero)
            {
                // Resetting first keeps the jitter from piling up over frames.
                cam.ResetProjectionMatrix();
                Matrix4x4 p = cam.projectionMatrix;
                // The jitter is in pixels and becomes clip space as 2·jitter/size. On a
                // 1920-pixel-wide camera, 0.5 px adds about 0.00052 to m02.
                p.m02 += 2f * _cineJitter.x / Mathf.Max(1, cam.pixelWidth);
                p.m12 += 2f * _cineJitter.y / Mathf.Max(1, cam.pixelHeight);
                cam.projectionMatrix = p;
                _cineProjSet = true;
            }
            else if (_cineProjSet)
            {
                cam.ResetProjectionMatrix();
                _cineProjSet = false;
            }
            CinePortalSetup(cam);
            // The animator is driven only once CineDrivePlayer has run since entry.
            if (_cinePlayerDriven)
                CineAnimatePlayer();
            foreach (GameObject sign in _cineShopCanvases)
            {
                // Re-disable the shop screens every frame in case something turned them back on.
                if (sign != null && sign.activeSelf)
                    sign.SetActive(false);
            }
            if (_cineState == CineState.Play)
            {
                // During playback a jump of more than 3 m or a sharp turn is a cut: reset the trails.
                if (UnityEngine.Vector3.Distance(_cinePrevPos, s.Position) > 3f
                    || UnityEngine.Quaternion.Angle(_cinePrevRot, s.Rotation) > 25f)
                {
                    CineCut();
                }
            }
            // The previous pose is updated in every state, so the first Play frame compares with
            // the frame before it.
            _cinePrevPos = s.Position;
            _cinePrevRot = s.Rotation;
        }
    }
}
