// Stand-in for the game's player, camera, input, time, options and save classes (Assembly-CSharp).
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public class NewMovement : MonoSingleton<NewMovement>
{
    public Rigidbody rb;
    public GameObject impactDust;

    protected override void Awake()
    {
        base.Awake();
        if (rb == null) rb = GetComponent<Rigidbody>();
    }

    public void StopSlide() { }
}

public class KeepInBounds : MonoBehaviour { }

public class VerticalClippingBlocker : MonoBehaviour { }

// The main camera's controller: pitch turns the camera, yaw the player body it sits on (x = -pitch, y = yaw).
public class CameraController : MonoSingleton<CameraController>
{
    public Camera cam;
    public Vector3 defaultPos;
    public float rotationX, rotationY;

    protected override void Awake()
    {
        base.Awake();
        if (cam == null) cam = GetComponent<Camera>();
        defaultPos = transform.localPosition;
    }

    public void ResetCamera(float yaw, float pitch)
    {
        rotationY = yaw;
        rotationX = pitch;
    }

    public void ApplyRotations(bool smooth)
    {
        if (transform.parent == null)
        {
            transform.rotation = Quaternion.Euler(-rotationX, rotationY, 0f);
            return;
        }
        transform.parent.rotation = Quaternion.Euler(0f, rotationY, 0f);
        transform.localRotation = Quaternion.Euler(-rotationX, 0f, 0f);
    }

    public void StopShake() { }
}

public class PlayerTracker : MonoSingleton<PlayerTracker>
{
    public void LevelStart() { }

    public Transform GetTarget()
    {
        var player = MonoSingleton<NewMovement>.Instance;
        return player != null ? player.transform : null;
    }
}

public class PlayerAnimations : MonoSingleton<PlayerAnimations>
{
    public Transform leftArm;
}

public class WalkingBob : MonoBehaviour
{
    private Vector3 originalPos;

    private void Awake() => originalPos = transform.localPosition;
}

public class GunControl : MonoSingleton<GunControl>
{
    // Slot n (1-based) holds its weapon variants.
    public List<List<GameObject>> slots = new List<List<GameObject>>();
    public GameObject currentWeapon;
    public int currentSlotIndex;

    public void SwitchWeapon(int targetSlot, int? targetVariation, bool useRetainedVariation, bool cycleSlot, bool cycleVariation)
    {
        if (targetSlot < 1 || targetSlot > slots.Count || slots[targetSlot - 1].Count == 0) return;
        var variants = slots[targetSlot - 1];
        var weapon = variants[Mathf.Clamp(targetVariation ?? 0, 0, variants.Count - 1)];
        if (currentWeapon != null) currentWeapon.SetActive(false);
        weapon.SetActive(true);
        currentWeapon = weapon;
        currentSlotIndex = targetSlot;
    }
}

public enum ItemType { None, Torch, Skull, Soap }

public class ItemIdentifier : MonoBehaviour
{
    public ItemType itemType;
}

public class Torch : MonoBehaviour { }

public class FistControl : MonoSingleton<FistControl>
{
    public ItemIdentifier heldObject;
    public Punch currentPunch;

    protected override void Awake()
    {
        base.Awake();
        if (currentPunch == null) currentPunch = GetComponentInChildren<Punch>(true);
    }
}

public class Punch : MonoBehaviour
{
    // Puts the item in this hand.
    public void ForceHold(ItemIdentifier item)
    {
        var fist = MonoSingleton<FistControl>.Instance;
        if (fist != null) fist.heldObject = item;
        item.transform.SetParent(transform, false);
        item.transform.localPosition = Vector3.zero;
    }
}

public class InputManager : MonoSingleton<InputManager>
{
    public PlayerInput InputSource = new PlayerInput();
}

public class PlayerInput
{
    public InputActionState Hook { get; } = new InputActionState();
    public InputActionState Punch { get; } = new InputActionState();
}

public class InputActionState
{
    /// <summary>
    /// Nothing in this stub calls these private setters, so PerformedFrame and PerformedTime stay
    /// zero and IsPressed stays false, while the game's input state follows its bound input action.
    /// </summary>
    public int PerformedFrame { get; private set; }
    public float PerformedTime { get; private set; }
    public bool IsPressed { get; private set; }
}

public class OptionsManager : MonoSingleton<OptionsManager>
{
    public bool paused;

    public void UnFreeze() => paused = false;
}

public class PrefsManager : MonoSingleton<PrefsManager>
{
    private readonly Dictionary<string, float> floats = new Dictionary<string, float>();

    public float GetFloat(string key, float fallback = 0f) => floats.TryGetValue(key, out var value) ? value : fallback;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetFloat(string key, float value) => floats[key] = value;
}

// The player's save file (the bench blocks its writes by name).
public static class GameProgressSaver
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void WriteFile(string path, string json)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        File.WriteAllText(path, json);
    }
}

// Score uploads (the bench blocks them by name); the stand-in has no leaderboard service to send to.
public class LeaderboardController : MonoSingleton<LeaderboardController>
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SubmitLevelScore(string levelName, int difficulty, float seconds) { }
}

public class TimeController : MonoSingleton<TimeController>
{
    public float timeScale = 1f;
    public float timeScaleModifier = 1f;
    public GameObject parryLight;
    private float slowDown = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ParryFlash()
    {
        if (parryLight != null) parryLight.SetActive(true);
    }
}

public enum LockMode { None, Lock, Unlock }

public class GameState
{
    internal readonly string key;
    public LockMode playerInputLock, cameraInputLock, cursorLock;

    public GameState(string key) => this.key = key;
}

public class GameStateManager : MonoSingleton<GameStateManager>
{
    private readonly List<GameState> states = new List<GameState>();

    public void RegisterState(GameState state) => states.Add(state);

    public void PopState(string key) => states.RemoveAll(state => state.key == key);
}

namespace GameConsole
{
    public static class Console
    {
        /// <summary>
        /// Nothing in this stub sets IsOpen, so it always reads false, while in the game it is true
        /// while the console is open.
        /// </summary>
        public static bool IsOpen { get; private set; }
    }
}
