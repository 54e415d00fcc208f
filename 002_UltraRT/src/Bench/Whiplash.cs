using System;
using System.Reflection;
using ULTRAKILL.Cheats;
using UnityEngine;

namespace UltraRT.Bench;

/// <summary>
/// The whiplash, WITHOUT PLAYING IT: the press is written straight into the input action's
/// state — performed frame, performed time and the pressed flag — and released again once the
/// hold has run out.
/// </summary>
internal sealed class BenchWhiplash : MonoBehaviour
{
    private static readonly PropertyInfo PerformedFrame = typeof(InputActionState).GetProperty("PerformedFrame");
    private static readonly PropertyInfo PerformedTime = typeof(InputActionState).GetProperty("PerformedTime");
    private static readonly PropertyInfo IsPressed = typeof(InputActionState).GetProperty("IsPressed");

    /// <summary>Which action the keyframe presses.</summary>
    public enum Action { Hook, Punch }

    private static BenchWhiplash _instance;
    private Action _held;
    private float _release = -1f;

    private static InputActionState State(Action a) => MonoSingleton<InputManager>.Instance?.InputSource is PlayerInput p
        ? (a == Action.Hook ? p.Hook : p.Punch) : null;

    public static void Press(Action a, float hold)
    {
        // Throws when there is no InputManager or its source is not a PlayerInput.
        var s = State(a) ?? throw new InvalidOperationException("no InputManager / Hook action");
        // One host object, kept across scene loads so a pending release still fires.
        if (_instance == null)
        {
            var root = new GameObject("UltraRT bench whiplash");
            DontDestroyOnLoad(root);
            _instance = root.AddComponent<BenchWhiplash>();
        }
        // mark the action as performed on the next frame, now; switching keys releases the
        // old one first.
        PerformedFrame.SetValue(s, Time.frameCount + 1);
        PerformedTime.SetValue(s, Time.time);
        IsPressed.SetValue(s, true);
        // _release >= 0 means a press is still held.
        if (_instance._release >= 0 && _instance._held != a)
        {
            var old = State(_instance._held);
            if (old != null) IsPressed.SetValue(old, false);
        }
        _instance._held = a;
        // Holds shorter than 0.02 s, including zero or negative, become 0.02 s. This is measured
        // in scaled time, so the release waits while timeScale is 0.
        _instance._release = Time.time + Mathf.Max(0.02f, hold);
    }

    private void Update()
    {
        if (_release < 0 || Time.time < _release) return;
        _release = -1f;
        var s = State(_held);
        if (s != null) IsPressed.SetValue(s, false);
    }
}

/// <summary>
/// A short flash: a light that climbs to Peak over Rise seconds, fades out over Fall seconds,
/// and then destroys its object.
/// </summary>
internal sealed class BenchLightFade : MonoBehaviour
{
    public float Peak, Rise, Fall;
    private float _age;
    private Light _light;

    private void Update()
    {
        // The Light is expected on this same object.
        if (_light == null) _light = GetComponent<Light>();
        _age += Time.deltaTime;
        // Example: Peak 10, Rise 0.1, Fall 0.5. Age 0.05 gives 5, age 0.35 gives 1 - 0.25/0.5 =
        // 0.5, which is 5, and from age 0.6 the object is destroyed. With Rise 0 the climb is
        // skipped. Fall is floored at 0.001 to avoid division by zero.
        var v = _age < Rise
            ? _age / Rise
            : 1f - (_age - Rise) / Mathf.Max(Fall, 0.001f);
        if (v <= 0f) { Destroy(gameObject); return; }
        _light.intensity = Peak * Mathf.Clamp01(v);
    }
}
