using System;
using System.Collections.Generic;
using UnityEngine;

namespace UltraRT.Bench;

/// <summary>
/// Where the player stands (its transform, not the camera eye) and where the camera looks, in
/// CameraController's terms: yaw = rotationY, pitch = rotationX in degrees, positive looks up.
/// </summary>
public struct CamPose
{
    public Vector3 Position;
    public float Yaw;
    public float Pitch;

    public CamPose(Vector3 position, float yaw, float pitch)
    {
        Position = position;
        Yaw = yaw;
        Pitch = pitch;
    }
}

/// <summary>
/// A timed player route: keys in time order, starting at 0 s. Sample interpolates between them.
/// </summary>
public sealed class CameraPath
{
    private readonly List<PathKey> _keys;

    public CameraPath(List<PathKey> keys) => _keys = keys;

    /// <summary>The time of the last key.</summary>
    public float Duration => _keys.Count > 0 ? _keys[_keys.Count - 1].Time : 0f;

    public CamPose Start => Sample(0f);

    /// <summary>One pose held for duration seconds.</summary>
    public static CameraPath Static(CamPose pose, float duration) => new CameraPath(new List<PathKey>
    {
        new PathKey { Time = 0f, Pose = pose },
        new PathKey { Time = Mathf.Max(0f, duration), Pose = pose },
    });

    /// <summary>
    /// Standing at start, turning at yawSpeed degrees per second while the pitch swings by
    /// pitchAmplitude degrees once over the duration. Keys at 30 Hz.
    /// </summary>
    public static CameraPath Sweep(CamPose start, float duration, float yawSpeed, float pitchAmplitude)
    {
        duration = Mathf.Max(0f, duration);
        int n = Mathf.Max(1, Mathf.CeilToInt(duration * 30f));
        var keys = new List<PathKey>(n + 1);
        for (int i = 0; i <= n; i++)
        {
            float t = duration * i / n;
            var pose = start;
            pose.Yaw = start.Yaw + yawSpeed * t;
            pose.Pitch = start.Pitch + (duration > 0f ? pitchAmplitude * Mathf.Sin(2f * Mathf.PI * t / duration) : 0f);
            keys.Add(new PathKey { Time = t, Pose = pose });
        }
        return new CameraPath(keys);
    }

    /// <summary>
    /// The pose at t, clamped to the route. Position and pitch are interpolated linearly, yaw the
    /// short way round, since recorded yaw may wrap.
    /// </summary>
    public CamPose Sample(float t)
    {
        if (_keys.Count == 0) throw new InvalidOperationException("the camera path has no keys (empty recording window?)");
        int last = _keys.Count - 1;
        if (t <= _keys[0].Time) return _keys[0].Pose;
        if (t >= _keys[last].Time) return _keys[last].Pose;
        int lo = 0, hi = last;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) / 2;
            if (_keys[mid].Time <= t) lo = mid; else hi = mid;
        }
        var a = _keys[lo];
        var b = _keys[hi];
        float f = (t - a.Time) / Mathf.Max(b.Time - a.Time, 1e-6f);
        return new CamPose(Vector3.Lerp(a.Pose.Position, b.Pose.Position, f),
            a.Pose.Yaw + Mathf.DeltaAngle(a.Pose.Yaw, b.Pose.Yaw) * f,
            Mathf.Lerp(a.Pose.Pitch, b.Pose.Pitch, f));
    }
}
