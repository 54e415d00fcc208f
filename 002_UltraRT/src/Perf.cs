using System;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.LowLevel;
using UnityEngine.PlayerLoop;

namespace UltraRT;

// Per-frame build cost per section, accumulated as Stopwatch ticks and taken
// (converted to ms and reset) once per frame.
internal static partial class Perf
{
    public enum Sec
    {
        Hierarchies, Rescan, Static, Dynamic, Motion, Emissive, Lights,
        LightSampling, Cache, Particles, Denoise, Volumetrics, Vfx, Viewmodel, Trace,
        /// <summary>
        /// Count must stay last: it sizes Ticks and bounds Take.
        /// </summary>
        Count
    }
    /// <summary>
    /// Indexed by Sec, so the order must match the enum (Count has no name).
    /// </summary>
    public static readonly string[] Names = {
        "hier", "rescan", "static", "dynamic", "motion", "emissive", "lights",
        "lightsamp", "cache", "particles", "denoise", "volumetrics", "vfx",
        "viewmodel", "trace",
    };

    static readonly long[] Ticks = new long[(int)Sec.Count];
    /// <summary>
    /// At a frequency of 10,000,000 ticks per second, one tick is 0.0001 ms.
    /// </summary>
    public static readonly double TickMs = 1000.0 / Stopwatch.Frequency;

    public static long Now => Stopwatch.GetTimestamp();
    public static void Add(Sec s, long t0) => Ticks[(int)s] += Stopwatch.GetTimestamp() - t0;
    public static void Take(float[] ms)
    {
        for (int i = 0; i < (int)Sec.Count; i++)
        {
            // A null or short array still resets every counter.
            if (ms != null && i < ms.Length) ms[i] = (float)(Ticks[i] * TickMs);
            Ticks[i] = 0;
        }
    }

    // Frame markers inserted into the player loop:
    //   Initialization  — frame start
    //   PostLateUpdate  — render start
    //   after the first PostLateUpdate.FinishFrameRendering — render end
    // Stamps are raw anchors; LastFrame() converts them.
    public static long FrameStart, RenderStart, RenderEnd;
    public static Action OnRenderStart, OnRenderEnd;
    static long _curStart, _curRender;
    static bool _installed;

    public static void InstallFrameMarkers()
    {
        // Re-running would insert the markers a second time; an early return below leaves this
        // false so a later call retries.
        if (_installed) return;
        var loop = PlayerLoop.GetCurrentPlayerLoop();
        if (loop.subSystemList == null) return;
        var systems = loop.subSystemList;
        for (int i = 0; i < systems.Length; i++)
        {
            // ref makes the assignment below replace the entry inside systems; loop is a struct
            // copy, so systems must be written back before SetPlayerLoop.
            ref var top = ref systems[i];
            if (top.type == typeof(Initialization))
                top = Insert(top, 0, typeof(MarkFrameStart),
                    () => _curStart = Stopwatch.GetTimestamp());
            else if (top.type == typeof(PostLateUpdate))
            {
                top = Insert(top, 0, typeof(MarkRenderStart), () =>
                {
                    _curRender = Stopwatch.GetTimestamp();
                    OnRenderStart?.Invoke();
                });
                // End mark goes right after the FIRST FinishFrameRendering,
                // or at the end of PostLateUpdate if there is none.
                var sub = top.subSystemList;
                // Searched after MarkRenderStart was inserted at 0, so indices already include it
                // and end + 1 lands right after FinishFrameRendering.
                int end = Array.FindIndex(sub,
                    x => x.type == typeof(PostLateUpdate.FinishFrameRendering));
                // With no match, end + 1 equals the length and Insert appends at the end.
                if (end < 0) end = sub.Length - 1;
                top = Insert(top, end + 1, typeof(MarkRenderEnd), () =>
                {
                    // FrameStart is published together with RenderStart so
                    // both stamps belong to the same frame.
                    FrameStart = _curStart;
                    RenderStart = _curRender;
                    RenderEnd = Stopwatch.GetTimestamp();
                    OnRenderEnd?.Invoke();
                });
            }
        }
        loop.subSystemList = systems;
        PlayerLoop.SetPlayerLoop(loop);
        _installed = true;
    }

    static PlayerLoopSystem Insert(PlayerLoopSystem parent, int at, Type type,
                                   PlayerLoopSystem.UpdateFunction fn)
    {
        var subs = parent.subSystemList ?? Array.Empty<PlayerLoopSystem>();
        var grown = new PlayerLoopSystem[subs.Length + 1];
        // Clamped into 0..length, so an at past the end appends instead of throwing.
        at = Math.Max(0, Math.Min(at, subs.Length));
        Array.Copy(subs, 0, grown, 0, at);
        grown[at] = new PlayerLoopSystem { type = type, updateDelegate = fn };
        Array.Copy(subs, at, grown, at + 1, subs.Length - at);
        parent.subSystemList = grown;
        return parent;
    }

    // Last frame's split in ms: frame start → render start (simulation and
    // scripts) and render start → render end. Zero when the stamps are not
    // yet valid.
    public static void LastFrame(out float scriptsMs, out float renderMs)
    {
        // A stamp of 0 means no frame has been published yet.
        scriptsMs = (RenderStart > FrameStart && FrameStart != 0)
            ? (float)((RenderStart - FrameStart) * TickMs) : 0;
        renderMs = (RenderEnd > RenderStart && RenderStart != 0)
            ? (float)((RenderEnd - RenderStart) * TickMs) : 0;
    }
}
