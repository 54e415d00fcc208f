using System;
using System.IO;
using System.Runtime.InteropServices;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>
/// Reads per-slot GPU milliseconds out of <b>UltraRT.Native.dll</b> through Unity's native
/// plugin render events. Begin/End bracket a slot on a command buffer, EndFrame closes the frame.
///
/// All GetProcAddress / marshalling stuff lives in this one file. Do not P/Invoke UltraRT.Native.dll
/// anywhere else.
/// </summary>
internal sealed class GpuTimer : IDisposable
{
    public const string DllName = "UltraRT.Native.dll";

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr PtrFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int IntFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate IntPtr StatusFn();
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate int GetTimingsFn([Out] float[] outMs, int maxSlots);
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)] private delegate long LongFn();

    private readonly IntPtr _eventFunc;
    private readonly int _eventBase;
    private readonly GetTimingsFn _getTimings;
    private readonly GetTimingsFn _getCpuTimings;
    private readonly IntFn _isReady;
    private readonly StatusFn _getStatus;
    private readonly LongFn _resolvedFrames;
    private readonly LongFn _droppedFrames;
    private readonly float[] _ms;
    private readonly float[] _cpuMs;
    private int _cachedCount;
    private int _cachedCpuCount;
    private int _cachedFrame = -1;
    private bool _disposed;

    /// <summary>The actual capacity, read from the DLL.</summary>
    public int MaxSlots { get; }

    [DllImport("kernel32", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern IntPtr LoadLibraryW(string path);

    [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true, SetLastError = true)]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    private GpuTimer(IntPtr module)
    {
        // Resolved once here; every IssuePluginEventAndData call passes this same pointer, and
        // only the event id and data change.
        _eventFunc = Get<PtrFn>(module, "GetRenderEventAndDataFunc")();
        // The native side chooses the id range: base marks a slot's begin, base+1 its end and
        // base+2 closes the frame.
        _eventBase = Get<IntFn>(module, "UltraRT_GetEventBase")();
        MaxSlots = Get<IntFn>(module, "UltraRT_GetMaxSlots")();
        _getTimings = Get<GetTimingsFn>(module, "UltraRT_GetTimings");
        // CPU timings are an optional export. Probing first lets a DLL without it still load,
        // because Get would throw on the missing name.
        _getCpuTimings = GetProcAddress(module, "UltraRT_GetCpuTimings") != IntPtr.Zero
            ? Get<GetTimingsFn>(module, "UltraRT_GetCpuTimings")
            : null;
        _isReady = Get<IntFn>(module, "UltraRT_IsReady");
        _getStatus = Get<StatusFn>(module, "UltraRT_GetStatus");
        _resolvedFrames = Get<LongFn>(module, "UltraRT_GetResolvedFrameCount");
        _droppedFrames = Get<LongFn>(module, "UltraRT_GetDroppedFrameCount");
        // Both buffers are sized from the DLL's own capacity, and their lengths are passed back on
        // every read, so native writes stay within them.
        _ms = new float[MaxSlots];
        _cpuMs = new float[MaxSlots];

        // This check runs after every export has resolved, and the throw is caught by TryCreate.
        if (_eventFunc == IntPtr.Zero)
            throw new InvalidOperationException("GetRenderEventAndDataFunc returned null");
    }

    /// <summary>
    /// Loads the DLL and initializes it. Any failure is reported through
    /// <paramref name="error"/>, GPU timing is best-effort and must never take the renderer down.
    /// </summary>
    public static bool TryCreate(string nativeDllPath, out GpuTimer timer, out string error)
    {
        timer = null;
        error = null;
        try
        {
            // Only Direct3D12 is accepted; on any other API the plugin events are never issued.
            if (SystemInfo.graphicsDeviceType != UnityEngine.Rendering.GraphicsDeviceType.Direct3D12)
            {
                error = $"graphics API is {SystemInfo.graphicsDeviceType}, GPU timer needs Direct3D12";
                return false;
            }

            if (!File.Exists(nativeDllPath))
            {
                error = $"{nativeDllPath} not found";
                return false;
            }

            // The full path makes LoadLibraryW load this exact file rather than search for the
            // name.
            IntPtr module = LoadLibraryW(Path.GetFullPath(nativeDllPath));
            if (module == IntPtr.Zero)
            {
                // This error code is available only because LoadLibraryW is declared with
                // SetLastError.
                error = $"LoadLibrary({nativeDllPath}) failed: Win32 error {Marshal.GetLastWin32Error()}";
                return false;
            }

            // UltraRT_Init is resolved and the constructor resolves every other export before init
            // runs. A DLL missing any export therefore never gets initialised, and the wrapper
            // already exists to report Status if init fails.
            var init = Get<IntFn>(module, "UltraRT_Init");
            var t = new GpuTimer(module);
            if (init() == 0)
            {
                error = $"native init failed: {t.Status}";
                return false;
            }

            timer = t;
            return true;
        }
        catch (Exception e)
        {
            error = $"{e.GetType().Name}: {e.Message}";
            return false;
        }
    }

    private static T Get<T>(IntPtr module, string name) where T : Delegate
    {
        IntPtr p = GetProcAddress(module, name);
        if (p == IntPtr.Zero)
            throw new EntryPointNotFoundException($"{DllName} has no export '{name}'");
        return Marshal.GetDelegateForFunctionPointer<T>(p);
    }

    public bool IsReady => !_disposed && _isReady() != 0;

    /// <summary>
    /// A null status pointer gives an empty string.
    /// </summary>
    public string Status => Marshal.PtrToStringAnsi(_getStatus()) ?? "";

    public long ResolvedFrames => _resolvedFrames();

    public long DroppedFrames => _droppedFrames();

    public void Begin(CommandBuffer cmd, int slot)
    {
        // The uint cast rejects negative slots in the same compare: -1 becomes 4294967295, which
        // is never below MaxSlots.
        if (_disposed || (uint)slot >= (uint)MaxSlots) return;
        // The slot number travels as the data value itself, not as an address.
        cmd.IssuePluginEventAndData(_eventFunc, _eventBase, (IntPtr)slot);
    }

    public void End(CommandBuffer cmd, int slot)
    {
        if (_disposed || (uint)slot >= (uint)MaxSlots) return;
        cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 1, (IntPtr)slot);
    }

    public void EndFrame(CommandBuffer cmd)
    {
        if (_disposed) return;
        cmd.IssuePluginEventAndData(_eventFunc, _eventBase + 2, IntPtr.Zero);
    }

    /// <summary>
    /// The most recent resolved reading for a slot. False until the first query pair for it
    /// has resolved.
    /// </summary>
    public bool TryGetMs(int slot, out float ms)
    {
        ms = 0f;
        if (_disposed || (uint)slot >= (uint)MaxSlots) return false;

        Refresh();
        // Entries at or past the returned count are left over from earlier reads, and a negative
        // value means the slot has no resolved reading.
        if (slot >= _cachedCount || _ms[slot] < 0f) return false;
        ms = _ms[slot];
        return true;
    }

    /// <summary>CPU-side reading for a slot. False until the first CPU pair resolves, or when the DLL has no CPU timings.</summary>
    public bool TryGetCpuMs(int slot, out float ms)
    {
        ms = 0f;
        if (_disposed || _getCpuTimings == null || (uint)slot >= (uint)MaxSlots) return false;
        Refresh();
        if (slot >= _cachedCpuCount || _cpuMs[slot] < 0f) return false;
        ms = _cpuMs[slot];
        return true;
    }

    private void Refresh()
    {
        // Reads native timings at most once per Unity frame, however many slots are queried. The
        // initial -1 cache value guarantees the first call reads.
        int frame = Time.frameCount;
        if (_cachedFrame == frame) return;
        _cachedFrame = frame;
        _cachedCount = _getTimings(_ms, _ms.Length);
        // A count of 0 makes TryGetCpuMs return false when the export is absent.
        _cachedCpuCount = _getCpuTimings != null ? _getCpuTimings(_cpuMs, _cpuMs.Length) : 0;
    }

    /// <summary>
    /// Marks the wrapper dead so no further events are issued. Does not free the DLL.
    /// </summary>
    public void Dispose()
    {
        // The module stays loaded, so the resolved delegates remain callable.
        _disposed = true;
    }
}
