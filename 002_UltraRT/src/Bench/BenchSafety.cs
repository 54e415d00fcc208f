using System;
using System.Linq;
using BepInEx.Logging;
using HarmonyLib;

namespace UltraRT.Bench;

/// <summary>
/// Keeps a benchmark off the player's files: while Active, the game's save-file, prefs and
/// leaderboard writes are skipped. Patched by name, so a method the game lacks is only logged;
/// without the save-file hook no benchmark may run.
/// </summary>
internal static class BenchSafety
{
    public static bool Active { get; set; }

    // The first entry is the save file, the one that must be blocked.
    private static readonly (string Type, string[] Methods)[] Targets =
    {
        ("GameProgressSaver", new[] { "WriteFile" }),
        ("PrefsManager", new[] { "SetInt", "SetFloat", "SetBool", "SetString", "SetIntLocal", "SetFloatLocal", "SetBoolLocal", "SetStringLocal" }),
        ("LeaderboardController", new[] { "SubmitLevelScore", "SubmitCyberGrindScore", "SubmitFishSize" }),
    };

    /// <summary>Returns the number of methods blocked, or -1 when the save file could not be.</summary>
    public static int Install(Harmony harmony, ManualLogSource log)
    {
        var skip = new HarmonyMethod(AccessTools.Method(typeof(BenchSafety), nameof(Skip)));
        int count = 0;
        for (int i = 0; i < Targets.Length; i++)
        {
            var type = AccessTools.TypeByName(Targets[i].Type);
            // Only void methods: a skipped method with a result would hand its caller a default.
            var methods = type == null ? new System.Reflection.MethodInfo[0]
                : AccessTools.GetDeclaredMethods(type).Where(m => Targets[i].Methods.Contains(m.Name) && m.ReturnType == typeof(void)
                    && !m.IsAbstract && !m.ContainsGenericParameters).ToArray();
            if (methods.Length == 0)
            {
                log.LogWarning($"Benchmark: no {Targets[i].Type}.{string.Join("/", Targets[i].Methods)} to block");
                if (i == 0) return -1;
                continue;
            }
            foreach (var m in methods)
            {
                try { harmony.Patch(m, prefix: skip); count++; }
                catch (Exception e)
                {
                    log.LogError($"Benchmark: cannot block {Targets[i].Type}.{m.Name}: {e.Message}");
                    if (i == 0) return -1;
                }
            }
        }
        return count;
    }

    // False skips the original.
    private static bool Skip() => !Active;
}
