/*
 * Patch installs four independent Harmony hooks on game methods: one for parries and three for
 * kinds of lightning strike. Each hook checks its static switch (Parry or Lightning) on every
 * call, then adds the event to a size-capped collection on CombatLights and bumps a counter. The
 * switches can therefore be flipped at any time after Patch without repatching. Every hook body
 * swallows its own exceptions, so a failure inside one never reaches the patched game method.
 */
using HarmonyLib;
using System;
using UnityEngine;

namespace UltraRT
{
    // Reaction-light pickup: parries and lightning strikes are queued for
    // CombatLights. Each hook is patched on its own and reports into Hooked/Errors.
    internal static class CombatHooks
    {
        /// <summary>
        /// When false, events are dropped outright and are not counted.
        /// </summary>
        public static bool Parry, Lightning;
        /// <summary>
        /// Hooked grows as "parry, bolt, …" and Errors as " label: reason;" entries; neither is
        /// ever cleared here.
        /// </summary>
        public static string Hooked = "", Errors = "";
        /// <summary>
        /// Incremented only for queued events; events dropped by a switch or a full queue leave
        /// these untouched.
        /// </summary>
        public static int Parries, Strikes;

        public static void Patch(Harmony harmony)
        {
            Try(harmony, typeof(TimeController), "ParryFlash", "ParryFlashPostfix", false, "parry");
            Try(harmony, typeof(LightningStrikeDecorative_Animated), "FlashStart", "FlashStartPostfix", false, "bolt");
            // The only prefix hook, so the position is captured before the original Start body
            // runs.
            Try(harmony, typeof(LightningStrikeExplosive), "Start", "ExplosiveStartPrefix", true, "strike");
            Try(harmony, typeof(LightningStrikeDecorative), "FlashStart", "DecorFlashStartPostfix", false, "decorative bolt");
        }

        // PatchAll is all-or-nothing; a field rename then costs every other hook.
        static void Try(Harmony harmony, Type type, string method, string hook, bool prefix, string label)
        {
            try
            {
                var original = AccessTools.Method(type, method);
                if (original == null)
                {
                    Errors += " " + label + ": " + type.Name + "." + method + " not found;";
                    return;
                }
                // The hook is resolved by name among this class's private static methods, so each
                // hook string must match a method below exactly.
                var patch = new HarmonyMethod(typeof(CombatHooks).GetMethod(hook,
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static));
                if (prefix) harmony.Patch(original, prefix: patch);
                else harmony.Patch(original, postfix: patch);
                // Reached only after harmony.Patch returns without throwing, so a label never
                // appears in both Hooked and Errors.
                Hooked += (Hooked.Length > 0 ? ", " : "") + label;
            }
            catch (Exception error) { Errors += " " + label + ": " + error.Message + ";"; }
        }

        static void ParryFlashPostfix()
        {
            try
            {
                // At most four parries wait at once; further parries are discarded, not deferred.
                if (!Parry || CombatLights.PendingParries.Count >= 4) return;
                Parries++;
                CombatLights.PendingParries.Add(CombatLights.ParryPoint(1.2f));
            }
            catch (Exception) { }
        }

        static void FlashStartPostfix(LightningStrikeDecorative_Animated __instance)
        {
            try
            {
                // Capped at eight, and an instance already armed is skipped, so a repeated
                // FlashStart on one bolt queues it once and counts once.
                if (!Lightning || __instance == null || CombatLights.Armed.Count >= 8
                    || CombatLights.Armed.Contains(__instance)) return;
                Strikes++;
                CombatLights.Armed.Add(__instance);
            }
            catch (Exception) { }
        }

        static void DecorFlashStartPostfix(LightningStrikeDecorative __instance)
        {
            try
            {
                // Same duplicate rule as the animated bolt, but with a cap of four.
                if (!Lightning || __instance == null || CombatLights.PendingDecor.Count >= 4
                    || CombatLights.PendingDecor.Contains(__instance)) return;
                Strikes++;
                CombatLights.PendingDecor.Add(__instance);
            }
            catch (Exception) { }
        }

        static void ExplosiveStartPrefix(LightningStrikeExplosive __instance)
        {
            try
            {
                // Positions are stored instead of instances, so there is no duplicate check here,
                // only the cap of four.
                if (!Lightning || __instance == null || CombatLights.PendingStrikes.Count >= 4) return;
                Strikes++;
                CombatLights.PendingStrikes.Add(__instance.transform.position);
            }
            catch (Exception) { }
        }
    }
}
