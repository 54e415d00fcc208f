/*
 * Holds radiance-cache, water-impulse and wetness settings, and hooks the game's water so splashes
 * and wakes are queued as events. Patch attaches postfixes to Water.TrySpawnSplash and
 * Water.UpdateContinuousSplash; while Collect is set, each postfix filters the water object and
 * appends an Event to Pending, up to 64. LastWake spaces out wakes per rigidbody, and Clear
 * empties both collections. WetSettings can be overridden from the command line by ParseArgs and
 * summarized by ToString.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.Bootstrap;
using HarmonyLib;
using PluginConfig;
using PluginConfig.API;
using PluginConfig.API.Fields;
using Unity.Collections;
using ULTRAKILL.Portal;
using ULTRAKILL.Portal.Native;
using UltraRT.Native;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;

namespace UltraRT
{
    public sealed class RadianceCacheSettings
    {
        public bool enabled = true;
        public RadianceCacheMode mode = RadianceCacheMode.Bounce;
        public RadianceCacheDebug debugView;
        public float cellSize = 0.5f;
        public float lodDistance = 10f;
        public float normalOffset = 0.5f;
        public int updateStride = 4;
        public float historyFrames = 32f; // history-length cap
        public float changeHistoryFrames = 4f; // cap right after a cell's radiance changes
        public int changeFrames = 4;
        public int staleFrames = 120;
        public float feedback = 0.8f;
        public float albedoMax = 0.95f;
        public float maxSample = 64f;
        public float minSamples = 2f;
        public float queryJitter = 1f;
        public bool levelFallback = true;
        public int capacityLog2 = 20;
    }

    public sealed class WaterImpulseSettings
    {
        public bool testRipple;
        public float impulses = 1f;
        public bool splashes = true;
        public bool wakes = true;
        public bool explosions = true;
        public bool enemies = true;
        public float maxDistance = 80f;
        public float testAge = 0.65f;
        public float testAmplitude = 0.25f;
        public int testRings = 1;
    }

    // Hooks for splash discovery and wake emission. The postfixes only record events while Collect is
    // set; the patched methods behave exactly as vanilla.
    internal static class WaterSplashHooks
    {
        public static bool Collect;
        public static bool Hooked;
        public static string HookError;
        /// <summary>
        /// The postfixes stop adding once it holds 64 events, so later events are dropped until it
        /// is emptied.
        /// </summary>
        public static readonly List<Event> Pending = new List<Event>(64);
        /// <summary>
        /// Maps a rigidbody instance id to the Time.time of its last wake, so ContinuousPostfix can
        /// space wakes per body.
        /// </summary>
        private static readonly Dictionary<int, float> LastWake = new Dictionary<int, float>();

        public struct Event
        {
            /// <summary>
            /// Set only for events from ContinuousPostfix; Big is never set on those.
            /// </summary>
            public bool Wake;
            public bool Player, Enemy, Big;
            public Vector3 Position;
            public Vector3 Velocity;
            public float Size;
            public float Time;
        }

        public static void Patch(Harmony harmony)
        {
            try
            {
                var trySplash = AccessTools.Method(typeof(Water), "TrySpawnSplash", new[] { typeof(WaterObject) });
                var updateSplash = AccessTools.Method(typeof(Water), "UpdateContinuousSplash",
                    new[] { typeof(WaterObject), typeof(Vector3), typeof(bool) });
                // Without TrySpawnSplash nothing is patched and Hooked stays false; a missing
                // UpdateContinuousSplash only loses wakes, and Hooked still becomes true with
                // HookError set.
                if (trySplash == null)
                {
                    HookError = "Water.TrySpawnSplash not found";
                    return;
                }
                harmony.Patch(trySplash, postfix: new HarmonyMethod(
                    typeof(WaterSplashHooks).GetMethod(nameof(SplashPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                if (updateSplash != null)
                    harmony.Patch(updateSplash, postfix: new HarmonyMethod(
                        typeof(WaterSplashHooks).GetMethod(nameof(ContinuousPostfix), BindingFlags.NonPublic | BindingFlags.Static)));
                else
                    HookError = "Water.UpdateContinuousSplash not found (no wakes)";
                Hooked = true;
            }
            catch (Exception e)
            {
                HookError = e.Message;
            }
        }

        /// <summary>
        /// Also forgets wake times, so the next wake of any body is not throttled.
        /// </summary>
        public static void Clear()
        {
            Pending.Clear();
            LastWake.Clear();
        }

        private static void SplashPostfix(WaterObject wObj)
        {
            try
            {
                // Exceptions are swallowed below, so a failure while recording never propagates
                // into the patched method.
                if (!Collect || wObj == null || wObj.IsUWC || Pending.Count >= 64)
                    return;
                var rb = wObj.Rb;
                if (rb == null)
                    return;
                var velocity = rb.velocity;
                // A hit counts as big when velocity.y is below -25 or the layer is 11, the mass is
                // at least 1, and the layer is not 9 or 10; for example velocity.y -30, mass 2 and
                // layer 0 give big.
                var big = (velocity.y < -25f || wObj.Layer == 11) && rb.mass >= 1f &&
                          wObj.Layer != 10 && wObj.Layer != 9;
                // Kinematic bodies are recorded only when big.
                if (!big && rb.isKinematic)
                    return;
                // Size is the diagonal of the collider's world bounds, or 1 without a collider;
                // Position is the body's transform, not the splash point.
                Pending.Add(new Event
                {
                    Player = wObj.IsPlayer,
                    Enemy = wObj.IsEnemy,
                    Big = big,
                    Position = rb.transform.position,
                    Velocity = velocity,
                    Size = wObj.Col != null ? wObj.Col.bounds.size.magnitude : 1f,
                    Time = Time.time,
                });
            }
            catch (Exception)
            {
            }
        }

        private static void ContinuousPostfix(WaterObject wObj, Vector3 surfacePoint, bool isSubmerged)
        {
            try
            {
                if (!Collect || isSubmerged || wObj == null || wObj.IsUWC || Pending.Count >= 64)
                    return;
                var rb = wObj.Rb;
                if (rb == null)
                    return;
                var velocity = rb.velocity;
                var flat = new Vector2(velocity.x, velocity.z);
                // Skips bodies whose horizontal speed is under 1.5, compared squared as 2.25 to
                // avoid a square root.
                if (velocity.x * velocity.x + velocity.z * velocity.z < 2.25f)
                    return;
                var id = rb.GetInstanceID();
                var now = Time.time;
                // Minimum spacing between wakes shrinks with horizontal speed: 0.2 s at rest,
                // 0.175 s at 10, and 0.15 s from 20 upward.
                var interval = Mathf.Lerp(0.2f, 0.15f, Mathf.Clamp01(flat.magnitude / 20f));
                // The throttle applies only when the stored time is not later than now; if it is
                // later, a wake is emitted and the time overwritten.
                if (LastWake.TryGetValue(id, out var last) && now - last < interval && now >= last)
                    return;
                // The map is wiped whole once it passes 256 entries, which also lifts throttling
                // for every body until each wakes again.
                if (LastWake.Count > 256)
                    LastWake.Clear();
                LastWake[id] = now;
                Pending.Add(new Event
                {
                    Wake = true,
                    Player = wObj.IsPlayer,
                    Enemy = wObj.IsEnemy,
                    Position = surfacePoint,
                    Velocity = velocity,
                    Size = wObj.Col != null ? wObj.Col.bounds.size.magnitude : 1f,
                    Time = now,
                });
            }
            catch (Exception)
            {
            }
        }
    }

    public sealed class WetSettings
    {
        public bool rain = true;
        public float rainWetness = 0.8f;
        public float puddles = 0.45f;
        public float puddleSize = 5f;
        public float puddleMargin;
        public float ripples = 1f;
        public float rippleTilt = 0.12f;
        public float puddleEdge = 0.12f;
        public float wetRoughness = 0.3f;
        public float wetWeight = 0.5f;
        public bool soft = true;
        public bool blood = true;
        public bool bloodFullRes;
        public float bloodWetTime = 6f;
        public float bloodDryTime = 40f;
        public float bloodWetness = 1f;
        public float bloodDarken = 0.3f;
        public float bloodRoughness = 0.12f;
        public float bloodF0 = 0.12f;
        public float bloodWeight = 1f;
        public int bloodMaxStains = 4096;
        public bool stainReflections = true;
        public bool stainPortals = true;
        public bool stainDebug;
        public float stainDistance = 80f;

        // unknown arguments are ignored
        public void ParseArgs()
        {
            // Each flag reads its value through Next, which advances the shared index i, so the
            // loop skips the consumed value; flags match case-insensitively and only the eight
            // shown can change fields.
            var args = Environment.GetCommandLineArgs();
            var i = 0;
            string Next() => i + 1 < args.Length ? args[++i] : null;
            // Numbers parse with the invariant culture, so 0.5 is read as one half in any locale;
            // a missing or unparsable value keeps the current field.
            float F(float fallback) => float.TryParse(Next(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v) ? v : fallback;
            // Only off, 0 or false turn a switch off; a missing value counts as on, and so does a
            // following flag, which is then consumed: -ultrart-wet-rain -ultrart-wet-soft off sets
            // rain on and leaves soft unchanged.
            bool On()
            {
                var value = (Next() ?? "").ToLowerInvariant();
                return value != "off" && value != "0" && value != "false";
            }
            for (; i < args.Length; i++)
                switch (args[i].ToLowerInvariant())
                {
                    case "-ultrart-wet-rain": rain = On(); break;
                    case "-ultrart-wet-rain-strength": rainWetness = F(rainWetness); break;
                    case "-ultrart-wet-puddles": puddles = F(puddles); break;
                    case "-ultrart-wet-soft": soft = On(); break;
                    case "-ultrart-wet-blood": blood = On(); break;
                    case "-ultrart-wet-blood-dry": bloodDryTime = F(bloodDryTime); break;
                    case "-ultrart-stain-reflections": stainReflections = On(); break;
                    case "-ultrart-stain-portals": stainPortals = On(); break;
                }
        }

        /// <summary>
        /// Invariant formatting keeps a dot as decimal separator, so rainWetness 0.8 prints as 0.8
        /// in any locale.
        /// </summary>
        public override string ToString() => FormattableString.Invariant(
            $"rain {(rain ? "on" : "off")} (wetness {rainWetness}, puddles {puddles}), blood {(blood ? "on" : "off")} (wet {bloodWetTime} s, dry after {bloodDryTime} s), stains in reflections {(stainReflections ? "on" : "off")}, through portals {(stainPortals ? "on" : "off")}");
    }
}
