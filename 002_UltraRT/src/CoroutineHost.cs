using System;
using UnityEngine;

namespace UltraRT;

// The plug-in's own scene-independent object (DontDestroyOnLoad): runs its coroutines and hands the
// per-frame messages to the plug-in. The idle host leaves the delegates null.
internal sealed class CoroutineHost : MonoBehaviour
{
    public Action OnUpdate;
    public Action OnGui;
    /// <summary>Fixed-step work of a bench replay; null when none runs.</summary>
    public Action OnFixed;

    private void Update() => OnUpdate?.Invoke();

    private void FixedUpdate() => OnFixed?.Invoke();

    private void OnGUI() => OnGui?.Invoke();
}
