using Newtonsoft.Json;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT.Cinematics;

/// <summary>
/// Members have implicit values: Linear is 0 and the default, and reordering renumbers them.
/// </summary>
public enum CineEase
{
    Linear,
    Smooth,
    In,
    Out,
    Cut,
}

/// <summary>
/// One camera sample. Rotation is stored as a quaternion, never euler angles: interpolating
/// eulers between keyframes is what makes naive path tools flip the camera upside down.
/// </summary>
public struct CineSample
{
    public Vector3 Position;
    public Quaternion Rotation;
    public float Fov;
}
