using System;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace UltraRT.Bench;

/// <summary>
/// The scene's working levers, shared by the renderer and the bench: read the player out of
/// the engine, freeze it, pin the camera, and bring every such lever back on ReleaseControl.
/// </summary>
internal static class GameControl
{
    private const string StateKey = "ultrart-bench";

    private static bool _controlled;
    private static CamPose _pose;
    private static Behaviour[] _disabled = Array.Empty<Behaviour>();

    private static readonly FieldInfo CheatsEnabledPanel = AccessTools.Field(typeof(CheatsController), "cheatsEnabledPanel");
    private static readonly FieldInfo CheatsInfoPanel = AccessTools.Field(typeof(CheatsController), "cheatsInfoPanel");
    private static readonly FieldInfo[] LevelTitleTexts =
    {
        AccessTools.Field(typeof(LevelNamePopup), "layerText"),
        AccessTools.Field(typeof(LevelNamePopup), "nameText"),
    };

    public static NewMovement Player => NewMovement.Instance;
    public static CameraController Cam => CameraController.Instance;
    public static Transform PlayerTransform => Player ? Player.transform : null;

    /// <summary>
    /// The pose the engine has right now: the player's position and the camera's yaw and pitch.
    /// </summary>
    public static CamPose CurrentPose()
    {
        var p = Player;
        var c = Cam;
        // Requires a live player and camera. Neither is null-checked here.
        return new CamPose(p.transform.position, c.rotationY, c.rotationX);
    }

    /// <summary>
    /// Blind, invincible, monsterless — the cheats are activated and set through the cheat
    /// manager, then the cheat panels are hidden.
    /// </summary>
    public static void EnableCheats(bool blindEnemies, bool disableSpawns)
    {
        MonoSingleton<CheatsController>.Instance.ActivateCheats();
        var chm = MonoSingleton<CheatsManager>.Instance;
        chm.SetCheatActive(chm.GetCheatInstance<ULTRAKILL.Cheats.Invincibility>(), true, false);
        if (blindEnemies) chm.SetCheatActive(chm.GetCheatInstance<ULTRAKILL.Cheats.BlindEnemies>(), true, false);
        if (disableSpawns) chm.SetCheatActive(chm.GetCheatInstance<ULTRAKILL.Cheats.DisableEnemySpawns>(), true, false);
        // Activation shows the cheat panels, so they are hidden only after every cheat is set.
        HideCheatPanels();
    }

    /// <summary>Hide the layer and name texts the level name popup shows.</summary>
    public static void HideLevelTitle()
    {
        var popup = MonoSingleton<LevelNamePopup>.Instance;
        if (popup == null) return;
        // A field that was not found is skipped. The Unity null check drops texts that are already
        // destroyed.
        foreach (var field in LevelTitleTexts)
            if (field?.GetValue(popup) is Behaviour word && word != null) word.enabled = false;
    }

    /// <summary>"CHEATS ENABLED" + the cheat menu shown on every enable flip — not yours.</summary>
    public static void HideCheatPanels()
    {
        var controller = MonoSingleton<CheatsController>.Instance;
        if (controller == null) return;
        if (CheatsEnabledPanel?.GetValue(controller) is GameObject enabledPanel) enabledPanel.SetActive(false);
        if (CheatsInfoPanel?.GetValue(controller) is GameObject infoPanel) infoPanel.SetActive(false);
    }

    /// <summary>
    /// Freeze the player and pin camera + position to `pose` before every render, so the burst
    /// is fully reproducible: input locked, a kinematic rigidbody, and the movement and bounds
    /// behaviours disabled until ReleaseControl.
    /// </summary>
    public static void TakeControl(CamPose pose)
    {
        var p = Player;
        // Only the first call registers the state, freezes the body and subscribes. Later calls
        // just swap the pose. A second pass would find the behaviours already disabled, filter
        // them all out, and overwrite _disabled, so they would never be re-enabled.
        if (!_controlled)
        {
            GameStateManager.Instance.RegisterState(new GameState(StateKey)
            {
                playerInputLock = LockMode.Lock,
                cameraInputLock = LockMode.Lock,
                cursorLock = LockMode.Lock,
            });
            p.StopSlide();
            p.rb.velocity = Vector3.zero;
            p.rb.isKinematic = true;
            // Keep only behaviours that are present and currently enabled, so ReleaseControl turns
            // back on exactly what this turned off and nothing the game had off.
            _disabled = new Behaviour[]
            {
                p, p.GetComponent<KeepInBounds>(), p.GetComponent<VerticalClippingBlocker>(),
            }.Where(b => b != null && b.enabled).ToArray();
            foreach (var b in _disabled) b.enabled = false;
            // Runs the pin right before every camera render. ReleaseControl removes it, and
            // _controlled keeps it to a single subscription.
            Application.onBeforeRender += ApplyPose;
            _controlled = true;
        }
        _pose = pose;
        ApplyPose(); // so the first frame renders at the pose even before the next tick
    }

    /// <summary>Swap the pinned pose, keeping the motion flags.</summary>
    public static void SetPose(CamPose pose) => _pose = pose;

    /// <summary>
    /// Head-bob amount applied to every live WalkingBob while the pose is pinned; BobTime
    /// drives its phase. The bob's own motion is its rest pose plus the offset scaled by
    /// GunBob — displacement-only.
    /// </summary>
    public static float GunBob;
    public static float BobTime;

    private static readonly FieldInfo BobOriginal = typeof(WalkingBob).GetField("originalPos",
        BindingFlags.Instance | BindingFlags.NonPublic);
    private static WalkingBob[] _bobs = Array.Empty<WalkingBob>();
    private static float _nextBobScan;

    private static void ApplyGunBob()
    {
        if (GunBob <= 0f || BobOriginal == null) return;
        // Rescan at most once per real second, or at once when a cached bob was destroyed. Real
        // time keeps the rescan going when timeScale is 0.
        if (Time.realtimeSinceStartup >= _nextBobScan
            || _bobs.Any(b => b == null))
        {
            _nextBobScan = Time.realtimeSinceStartup + 1f;
            _bobs = UnityEngine.Object.FindObjectsOfType<WalkingBob>();
        }
        // w swings between -1 and 1. With GunBob 1, w = 1 gives (0.08, -0.025, 0) and w = -1 gives
        // (-0.08, -0.025, 0), so the bob dips at both sideways extremes.
        var w = Mathf.Sin(BobTime * 9.239979f);
        foreach (var bob in _bobs)
        {
            if (bob == null || !bob.isActiveAndEnabled) continue;
            // The offset is added to the stored rest position, not the current one, so repeated
            // calls never accumulate.
            var rest = (Vector3)BobOriginal.GetValue(bob);
            bob.transform.localPosition = rest
                + new Vector3(0.08f * w, -0.025f * Mathf.Abs(w), 0f) * GunBob;
        }
    }

    /// <summary>Reposition now (scene reload), before the renderer rebinds to the scene's camera.</summary>
    public static void SetPoseNow(CamPose pose)
    {
        _pose = pose;
        var p = Player;
        if (p == null) return;
        p.transform.position = pose.Position;
        // Also sets _pose, so the next ApplyPose agrees with this jump.
        p.rb.position = pose.Position;
    }

    /// <summary>Unfreeze: restore the motion flags and release the pin.</summary>
    public static void ReleaseControl()
    {
        // Cleared even when not controlled, so a later TakeControl starts without bob.
        GunBob = 0f;
        if (!_controlled) return;
        Application.onBeforeRender -= ApplyPose;
        // Behaviours may have been destroyed by a scene change since they were disabled.
        foreach (var b in _disabled) if (b != null) b.enabled = true;
        _disabled = Array.Empty<Behaviour>();
        var p = Player;
        if (p != null) p.rb.isKinematic = false;
        GameStateManager.Instance?.PopState(StateKey);
        _controlled = false;
    }

    private static void ApplyPose()
    {
        var p = Player;
        var c = Cam;
        if (p == null || c == null) return;
        // Transform and rigidbody are both set. Setting only one would let the other pull the
        // player back.
        p.transform.position = _pose.Position;
        p.rb.position = _pose.Position;
        // Rotation, local offset and shake are all reset every frame, so nothing the game adds
        // between renders shows up.
        c.ResetCamera(_pose.Yaw, _pose.Pitch);
        c.ApplyRotations(false);
        c.transform.localPosition = c.defaultPos;
        c.StopShake();
        ApplyGunBob();
    }

    /// <summary>The full path of a GameObject — the scene catalog's catch key.</summary>
    public static string PathOf(Transform t)
    {
        var path = t.name;
        for (var p = t.parent; p != null; p = p.parent) path = p.name + "/" + path;
        return path;
    }
}
