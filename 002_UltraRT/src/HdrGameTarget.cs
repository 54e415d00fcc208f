using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;

namespace UltraRT
{
    // The game renders its world into 8 bit ARGB32 targets, so scene radiance is clipped at 1.0 before
    // any HDR output sees it. With Float set, the targets PostProcessV2_Handler.SetupRTs creates become
    // ARGBHalf instead; tone mapping and grading are left untouched, and with Float off the targets stay
    // ARGB32 as before.
    internal static class HdrGameTarget
    {
        /// <summary>
        /// Read on every SetupRTs call. A change only affects targets created by the next SetupRTs
        /// run, not ones that already exist.
        /// </summary>
        public static volatile bool Float;
        public static int Patched;

        public static RenderTextureFormat GameColorFormat() =>
            Float ? RenderTextureFormat.ARGBHalf : RenderTextureFormat.ARGB32;

        public static void Patch(Harmony harmony, ManualLogSource log)
        {
            try
            {
                var setup = AccessTools.Method(typeof(PostProcessV2_Handler), "SetupRTs");
                if (setup == null)
                {
                    log.LogWarning("HDR output: PostProcessV2_Handler.SetupRTs not found: no native float HDR");
                    return;
                }

                harmony.Patch(setup,
                    transpiler: new HarmonyMethod(typeof(HdrGameTarget).GetMethod(nameof(Transpiler),
                        BindingFlags.NonPublic | BindingFlags.Static)));

                // Harmony runs Transpiler inside harmony.Patch, so Patched already holds this
                // patch's count here.
                if (Patched == 0)
                    log.LogWarning("HDR output: no ARGB32 target found in PostProcessV2_Handler.SetupRTs: no native float HDR");
                else
                    log.LogInfo($"HDR output: game target hook installed (PostProcessV2_Handler.SetupRTs, {Patched} targets)");
            }
            catch (Exception e)
            {
                // Transpiler may have set a count before the exception, so reset it to report no
                // rewritten targets.
                Patched = 0;
                log.LogWarning($"HDR output: patching PostProcessV2_Handler.SetupRTs failed ({e.GetType().Name}: {e.Message}): no native float HDR");
            }
        }

        // Replace the ARGB32 constant (0) passed as the format of every RenderTexture constructor with a
        // call to GameColorFormat().
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
        {
            var ctor = AccessTools.Constructor(typeof(RenderTexture), new[]
            {
                typeof(int), typeof(int), typeof(int), typeof(RenderTextureFormat),
            });
            var gameFormat = AccessTools.Method(typeof(HdrGameTarget), nameof(GameColorFormat));
            var list = new List<CodeInstruction>(instructions);
            var patched = 0;
            // Starts at 1 because the format argument is read from the instruction just before
            // each newobj.
            for (var i = 1; i < list.Count; i++)
            {
                if (list[i].opcode != OpCodes.Newobj || !Equals(list[i].operand, ctor))
                    continue;
                // format is the last argument: ldc.i4.0 (ARGB32) right before the newobj
                var last = list[i - 1];
                // Only a literal zero counts. A format loaded from a local, a field or another
                // constant is left alone.
                var argb32 = last.opcode == OpCodes.Ldc_I4_0 ||
                             (last.opcode == OpCodes.Ldc_I4 || last.opcode == OpCodes.Ldc_I4_S) &&
                             Convert.ToInt32(last.operand) == 0;
                if (!argb32)
                    continue;
                // The load is rewritten in place so labels and blocks attached to it stay valid. A
                // static call returning the enum pushes one int, like ldc.i4.0.
                last.opcode = OpCodes.Call;
                last.operand = gameFormat;
                patched++;
            }
            Patched = patched;
            return list;
        }
    }
}
