/*
 * Runs as a BepInEx preloader step before plugins load and decides, from the command line or the
 * config file, whether HDR output is wanted. If it is, it finds a native DLL under the plugins
 * folder, loads it with LoadLibraryW and calls its exported install function with a log path and a
 * force flag. Initialize drives the flow: Wanted gates everything, and FindNativeDll picks a
 * folder found by the depth-limited Folders walk. Each failure is logged and ends the run. Patch
 * is empty and TargetDLLs has no entries, so no game assembly is rewritten.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using BepInEx;
using BepInEx.Logging;
using Mono.Cecil;

namespace UltraRT.Preload;

/// <summary>
/// Loads the native HDR output (UltraRT.Native.dll) when the game starts.
///
/// If HDR output is off (the default) this loads nothing and costs nothing.
/// </summary>
public static class HdrPreload
{
    private const string NativeDll = "UltraRT.Native.dll";
    private const string PluginDll = "UltraRT.dll";

    // No patching.
    public static void Patch(AssemblyDefinition assembly)
    {
    }

    // Must not throw.
    public static void Initialize()
    {
        // Stays null until Wanted returns true, so no log source is created when HDR is off; the
        // catch below reuses it when it was set.
        ManualLogSource log = null;
        try
        {
            if (!Wanted(out bool force, out string why)) return;

            log = Logger.CreateLogSource("UltraRT.Preload");
            var path = FindNativeDll(log);
            if (path == null)
            {
                log.LogWarning($"HDR output asked for ({why}), but no {NativeDll} was found under " +
                               $"{Paths.PluginPath}");
                return;
            }
            log.LogInfo($"HDR output: using {path}");

            // A zero handle means failure, and GetLastWin32Error is meaningful here because the
            // import declares SetLastError.
            var module = LoadLibraryW(path);
            if (module == IntPtr.Zero)
            {
                log.LogWarning($"HDR output: LoadLibrary({path}) failed, Win32 error " +
                               $"{Marshal.GetLastWin32Error()}");
                return;
            }
            var proc = GetProcAddress(module, "UltraRT_Hdr_Install");
            if (proc == IntPtr.Zero)
            {
                log.LogWarning($"HDR output: {NativeDll} has no UltraRT_Hdr_Install (old build?)");
                return;
            }

            // The ultrart folder is created before the native call so that the native side has a
            // directory for hdr.log.
            var logDir = Path.Combine(Paths.BepInExRootPath, "ultrart");
            Directory.CreateDirectory(logDir);
            var logPath = Path.Combine(logDir, "hdr.log");
            // The native function gets the log path and 1 or 0 for force; a nonzero result is
            // reported as hooks installed.
            int ok = Marshal.GetDelegateForFunctionPointer<InstallFn>(proc)(logPath, force ? 1 : 0);
            log.LogInfo($"HDR output ({why}): swapchain hooks {(ok != 0 ? "installed" : "NOT installed")}; " +
                        $"details in {logPath}");
        }
        catch (Exception e)
        {
            // Creates a log source if the exception came before one existed; the inner empty catch
            // keeps Initialize from throwing.
            try { (log ?? Logger.CreateLogSource("UltraRT.Preload"))
                    .LogWarning($"HDR output: preload failed: {e.GetType().Name}: {e.Message}"); }
            catch { }
        }
    }

    // The newest folder holding a *matching* copy wins: UltraRT.dll and UltraRT.Native.dll are
    // installed as a pair, so a folder with the native DLL but no UltraRT.dll is only used
    // when no folder has both.
    private static string FindNativeDll(ManualLogSource log)
    {
        var matching = new List<(string path, DateTime when)>();
        var loose = new List<(string path, DateTime when)>();

        // Visits the plugins root and its subfolders down to four levels below it.
        foreach (var dir in Folders(Paths.PluginPath, 4))
        {
            var native = Path.Combine(dir, NativeDll);
            if (!File.Exists(native)) continue;

            var ultra = Path.Combine(dir, PluginDll);
            // A paired folder is dated by UltraRT.dll's write time, a loose one by the native
            // DLL's.
            if (File.Exists(ultra))
                matching.Add((dir, File.GetLastWriteTimeUtc(ultra)));
            else
                loose.Add((dir, File.GetLastWriteTimeUtc(native)));
        }

        // If folder A holds both DLLs and is older, and folder B holds only the native DLL and is
        // newer, A is still chosen.
        var candidates = matching.Count > 0 ? matching : loose;
        if (candidates.Count == 0) return null;
        // Sorting in descending UTC write time puts the newest candidate at index 0.
        candidates.Sort((a, b) => b.when.CompareTo(a.when)); // newest wins

        if (candidates.Count > 1)
        {
            var dirs = new List<string>();
            foreach (var c in candidates) dirs.Add(c.path);
            log.LogWarning($"{NativeDll} is in {candidates.Count} folders ({string.Join(", ", dirs)}): " +
                           $"using {candidates[0].path}. Keep only one UltraRT install in BepInEx\\plugins.");
        }
        return Path.Combine(candidates[0].path, NativeDll);
    }

    private static IEnumerable<string> Folders(string root, int maxDepth)
    {
        if (!Directory.Exists(root)) yield break;
        var stack = new Stack<(string dir, int depth)>();
        stack.Push((root, 0));
        while (stack.Count > 0)
        {
            // Stack order makes this depth-first with siblings reversed; the order does not
            // matter, because FindNativeDll sorts by time.
            var (dir, depth) = stack.Pop();
            yield return dir;
            // With maxDepth 4, folders at depths 0 to 4 are yielded, but those at depth 4 are not
            // expanded.
            if (depth >= maxDepth) continue;
            string[] subs;
            // A folder that cannot be listed is skipped and the walk goes on.
            try { subs = Directory.GetDirectories(dir); } catch { continue; }
            foreach (var s in subs) stack.Push((s, depth + 1));
        }
    }

    /// <summary>Decides straight from the command line / config file. No game objects involved —
    /// this runs before anything is loaded. Config file: `[Display] HDR = true`.</summary>
    private static bool Wanted(out bool force, out string why)
    {
        force = false;
        why = null;

        var args = Environment.GetCommandLineArgs();
        for (int i = 0; i < args.Length; i++)
        {
            // The first -ultrart-hdr on the command line decides, and the config file is then not
            // read.
            if (!string.Equals(args[i], "-ultrart-hdr", StringComparison.OrdinalIgnoreCase)) continue;
            // "-ultrart-hdr force" gives true with force, "-ultrart-hdr off" gives false, and a
            // trailing flag or any other value gives true without force.
            var v = i + 1 < args.Length ? args[i + 1].ToLowerInvariant() : "";
            why = "-ultrart-hdr";
            if (v == "off" || v == "0" || v == "false") return false;
            force = v == "force";
            return true;
        }

        var cfg = Path.Combine(Paths.ConfigPath, "ooo.pelnolor.ultrart.cfg");
        if (!File.Exists(cfg)) return false;
        bool inDisplay = false;
        foreach (var raw in File.ReadAllLines(cfg))
        {
            var line = raw.Trim();
            if (line.StartsWith("["))
            {
                // A section header switches matching on or off, so only keys under [Display] are
                // read.
                inDisplay = string.Equals(line, "[Display]", StringComparison.OrdinalIgnoreCase);
                continue;
            }
            if (!inDisplay || line.StartsWith("#")) continue;
            int eq = line.IndexOf('=');
            // eq <= 0 skips lines that have no '=' or have an empty key.
            if (eq <= 0 || !string.Equals(line.Substring(0, eq).Trim(), "HDR", StringComparison.OrdinalIgnoreCase)) continue;
            why = "[Display] HDR = true";
            // The first HDR key decides; any value other than true, in any case, gives false, and
            // force is never set from the file.
            return string.Equals(line.Substring(eq + 1).Trim(), "true", StringComparison.OrdinalIgnoreCase);
        }
        return false;
    }

    /// <summary>
    /// Cdecl with Unicode marshals logPath as a UTF-16 string pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl, CharSet = CharSet.Unicode)]
    private delegate int InstallFn(string logPath, int force);

    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode, EntryPoint = "LoadLibraryW")]
    private static extern IntPtr LoadLibraryW(string path);

    /// <summary>
    /// GetProcAddress takes an ANSI export name, hence the Ansi charset and ExactSpelling.
    /// </summary>
    [DllImport("kernel32", ExactSpelling = true, SetLastError = true, CharSet = CharSet.Ansi, EntryPoint = "GetProcAddress")]
    private static extern IntPtr GetProcAddress(IntPtr module, string name);

    // Cecil patcher metadata.
    public static IEnumerable<string> TargetDLLs { get; } = new string[0];
}
