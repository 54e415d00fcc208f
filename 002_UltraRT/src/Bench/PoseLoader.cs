/*
 * Sets up repeatable benchmark starting states in the game. PickCheckpoint chooses the checkpoint
 * a recorded route starts from, and Jump puts the level into that checkpoint's state and returns a
 * camera pose above it. The teleport helpers run the game's cheat teleport menu across several
 * frames as a coroutine, collect its buttons by reflection, click one and close the menu.
 * InstallDeterminism hooks the game's random picks so that BeforeRandomize either forces a pinned
 * entry or seeds Unity's generator from Seed and the object's path. Pins and Log are public static
 * fields that are read here but never assigned.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Events;
using HarmonyLib;

namespace UltraRT.Bench
{
    // How benchmark poses are established. A camera route starts at a checkpoint: the last one the recording
    // touched, reached by jumping there the way the game's own checkpoint respawn does. The level's random picks
    // are either pinned to a named entry or seeded from their path, so a scene comes out the same every run.
    internal static class PoseLoader
    {
        // Slack around a checkpoint's trigger colliders, so a position standing just outside still touches it.
        private const float PlayerReach = 1.75f;
        // Random pick name -> the entry to force active.
        public static Dictionary<string, string> Pins;
        /// <summary>
        /// Optional: every use goes through ?., so leaving it null just silences the messages.
        /// </summary>
        public static ManualLogSource Log;

        /// <summary>
        /// Private members reached by reflection. AccessTools yields null when a name is absent,
        /// and each use guards with ?.
        /// </summary>
        private static readonly System.Reflection.FieldInfo TeleportTemplate = AccessTools.Field(typeof(TeleportCheat), "buttonTemplate");
        private static readonly System.Reflection.MethodInfo TeleportGenerate = AccessTools.Method(typeof(TeleportCheat), "GenerateList");

        // Mixed with each random pick's path hash, so every run rolls the same scene.
        public static int Seed = 1;

        /// <summary>
        /// Written together with timeScaleModifier in SetGameSpeed, so the game's own speed state
        /// matches Time.timeScale.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SlowDown = AccessTools.Field(typeof(TimeController), "slowDown");

        // The checkpoint a route starts from, the route time it was touched and how it was found.
        public sealed class Pick
        {
            public CheckPoint Checkpoint;
            /// <summary>
            /// Seconds into the route, taken from the checkpoint event's Time or from sample[0].
            /// </summary>
            public float Time;
            public string How;
        }

        /// <summary>
        /// One generated button of the teleport menu, with its label text stripped of rich-text
        /// tags.
        /// </summary>
        public sealed class TeleportEntry
        {
            public string Name;
            /// <summary>
            /// Found by its type name, so it is held as a plain Component, and Teleport reaches its
            /// onClick through reflection.
            /// </summary>
            public Component Button;
        }

        public static Pick PickCheckpoint(Recording route)
        {
            // Includes inactive objects, but only checkpoints that have rooms to activate.
            var all = UnityEngine.Object.FindObjectsOfType<CheckPoint>(true).Where(c => c.toActivate != null).ToList();
            // Returns null when there is no usable checkpoint or the route has no samples.
            if (all.Count == 0 || route == null || route.Samples.Count == 0) return null;

            // The last checkpoint the recording logged, matched to the nearest trigger within 3 m...
            if (route.Checkpoints != null && route.Checkpoints.Count > 0)
            {
                var last = route.Checkpoints[route.Checkpoints.Count - 1];
                // Position holds world x, y, z. Only a checkpoint within 3 m of the logged touch
                // is accepted.
                var nearest = Nearest(all, new Vector3(last.Position[0], last.Position[1], last.Position[2]), 3f);
                if (nearest != null)
                    return new Pick { Checkpoint = nearest, Time = last.Time, How = "recorded" };
            }

            // ...else the latest track sample whose position it touches
            for (int i = route.Samples.Count - 1; i >= 0; i--)
            {
                var s = route.Samples[i];
                var p = new Vector3(s[1], s[2], s[3]);
                foreach (var cp in all)
                    if (Touches(cp, p)) return new Pick { Checkpoint = cp, Time = s[0], How = "route" };
            }
            return null;
        }

        public static CheckPoint Nearest(IEnumerable<CheckPoint> all, Vector3 p, float maxDistance)
        {
            CheckPoint best = null;
            // Compares squared distances, starting from the limit squared (3 m gives 9). Because
            // the test is <=, a tie goes to the checkpoint enumerated later.
            float bestD = maxDistance * maxDistance;
            foreach (var cp in all)
            {
                float d = (cp.transform.position - p).sqrMagnitude;
                if (d <= bestD) { bestD = d; best = cp; }
            }
            return best;
        }

        // Every checkpoint in the map that has rooms to activate.
        public static CheckPoint Nearest(Vector3 p, float maxDistance)
        {
            // Scans the scene again on every call.
            return Nearest(UnityEngine.Object.FindObjectsOfType<CheckPoint>(true).Where(c => c.toActivate != null), p, maxDistance);
        }

        /// <summary>
        /// Tests the point against each trigger collider, grown by PlayerReach in world units.
        /// </summary>
        private static bool Touches(CheckPoint cp, Vector3 p)
        {
            // Cheap early rejection of anything more than 60 m from the checkpoint.
            if ((cp.transform.position - p).sqrMagnitude > 60f * 60f) return false;
            bool any = false;
            foreach (var col in cp.GetComponentsInChildren<Collider>(true))
            {
                if (!col.isTrigger) continue;
                any = true;
                var local = col.transform.InverseTransformPoint(p);
                var s = col.transform.lossyScale;
                // Reach is divided by the collider's scale, so it is still 1.75 world units once
                // applied in local space. With a scale of 2 it becomes 0.875 local. The 1e-3 clamp
                // prevents division by zero.
                var reach = new Vector3(
                    PlayerReach / Mathf.Max(Mathf.Abs(s.x), 1e-3f),
                    PlayerReach / Mathf.Max(Mathf.Abs(s.y), 1e-3f),
                    PlayerReach / Mathf.Max(Mathf.Abs(s.z), 1e-3f));
                if (col is BoxCollider box)
                {
                    var d = local - box.center;
                    var half = box.size * 0.5f + reach;
                    if (Mathf.Abs(d.x) <= half.x && Mathf.Abs(d.y) <= half.y && Mathf.Abs(d.z) <= half.z) return true;
                }
                else if (col is SphereCollider sphere)
                {
                    // The world radius uses the largest absolute scale axis. For example, radius 1
                    // with scale (2, 1, 1) gives 2 + 1.75 = 3.75.
                    float r = sphere.radius * Mathf.Max(Mathf.Abs(s.x), Mathf.Abs(s.y), Mathf.Abs(s.z)) + PlayerReach;
                    if ((col.transform.TransformPoint(sphere.center) - p).sqrMagnitude <= r * r) return true;
                }
                else if ((cp.transform.position - p).sqrMagnitude <= 3f * 3f) return true;
            }
            // With no trigger colliders at all, this falls back to 3 m from the checkpoint's
            // origin. If triggers exist but none matched, the result is false.
            return any ? false : (cp.transform.position - p).sqrMagnitude <= 3f * 3f;
        }

        // Jumping onto a checkpoint the way the game's own checkpoint respawn does: re-activate its rooms, unlock
        // and open its doors, fire its restart event, and re-activate the rooms of the first room's main door.
        public static CamPose Jump(CheckPoint cp)
        {
            // May be null. The main-door rooms step checks for that.
            var prefab = UnityEngine.Object.FindObjectOfType<FirstRoomPrefab>();
            var t = cp.transform;
            // A little above the checkpoint, so the start lands on its room's floor.
            var atCp = t.position + t.up * 1.25f;
            // Yaw comes from the checkpoint's facing and pitch is level.
            var pose = new CamPose(atCp, t.rotation.eulerAngles.y + 0.01f, 0);
            MonoSingleton<PlayerTracker>.Instance.LevelStart();
            cp.toActivate.SetActive(true);
            if (cp.doorsToUnlock != null)
                foreach (var d in cp.doorsToUnlock)
                {
                    if (d == null) continue;
                    if (d.locked) d.Unlock();
                    if (d.startOpen) d.Open(false, false);
                }
            cp.onRestart?.Invoke();
            if (prefab != null && prefab.mainDoor != null && prefab.mainDoor.activatedRooms != null)
                foreach (var room in prefab.mainDoor.activatedRooms)
                    if (room != null) room.SetActive(true);
            return pose;
        }

        // Opens the game's teleport menu and collects its buttons, waiting up to ten frames for the list template.
        public static IEnumerator OpenTeleportMenu(List<TeleportEntry> into)
        {
            // The list is cleared first, so on any failure the caller gets an empty list.
            into.Clear();
            var cheats = MonoSingleton<CheatsController>.Instance;
            if (cheats == null) yield break;
            cheats.ShowTeleportPanel();
            TeleportCheat menu = null;
            GameObject template = null;
            // Each pass waits one frame, up to 10. An inactive template means the menu has already
            // built its list.
            for (int frame = 0; frame < 10; frame++)
            {
                if (menu == null)
                    menu = cheats.cheatsTeleportPanel != null ? cheats.cheatsTeleportPanel.GetComponentInChildren<TeleportCheat>(true) : null;
                if (menu == null)
                    menu = UnityEngine.Object.FindObjectOfType<TeleportCheat>(true);
                if (menu != null && template == null)
                    template = TeleportTemplate?.GetValue(menu) as GameObject;
                if (template != null && !template.activeSelf) break;
                yield return null;
            }

            // The template is hidden once the list is built; build it directly if the menu never did.
            if (menu != null && template != null && template.activeSelf)
            {
                Log?.LogInfo(string.Format("Benchmark: teleport menu built directly (panel active {0}, in hierarchy {1})",
                    menu.gameObject.activeSelf, menu.gameObject.activeInHierarchy));
                try
                {
                    // Reflection wraps exceptions thrown inside GenerateList, which is why the
                    // handler reports InnerException.
                    TeleportGenerate?.Invoke(menu, null);
                }
                catch (Exception ex)
                {
                    Log?.LogWarning("Benchmark: the teleport menu's GenerateList failed: " + (ex.InnerException ?? ex).Message);
                }
            }
            // Checked again after the direct build. A template that is still active means no list
            // was produced.
            if (menu == null || template == null || template.activeSelf)
            {
                Log?.LogWarning("Benchmark: the game's teleport menu did not build its list (menu " + (menu != null ? "found" : "missing")
                    + ", template " + (template != null ? "found" : "missing") + ")");
                yield break;
            }

            // The generated buttons are the template's siblings. Inactive ones and the template
            // itself are skipped.
            foreach (Transform child in template.transform.parent)
            {
                if (child.gameObject == template || !child.gameObject.activeSelf) continue;
                // Any component whose class is named Button qualifies.
                var button = child.GetComponentsInChildren<Component>(true).FirstOrDefault(c => c != null && c.GetType().Name == "Button");
                if (button == null) continue;
                var label = child.GetComponentsInChildren<Component>(true).FirstOrDefault(c => c != null
                    && c.GetType().GetProperty("text") != null && c.GetType().Name.StartsWith("TextMeshPro"));
                string text = label != null ? label.GetType().GetProperty("text").GetValue(label) as string : child.name;
                // The non-greedy pattern removes each tag separately, so "<b>Room 1</b>" becomes
                // "Room 1". The child's name is used when no label text exists.
                into.Add(new TeleportEntry { Name = Regex.Replace(text ?? child.name, "<.*?>", "").Trim(), Button = button });
            }
        }

        /// <summary>
        /// Returns false when the entry, its button, onClick or a parameterless Invoke is missing.
        /// Otherwise it fires the click.
        /// </summary>
        public static bool Teleport(TeleportEntry e)
        {
            var onClick = e?.Button != null ? e.Button.GetType().GetProperty("onClick")?.GetValue(e.Button) as UnityEventBase : null;
            var invoke = onClick?.GetType().GetMethod("Invoke", Type.EmptyTypes);
            if (invoke == null) return false;
            invoke.Invoke(onClick, null);
            return true;
        }

        public static void CloseTeleportMenu()
        {
            var menu = UnityEngine.Object.FindObjectOfType<TeleportCheat>(true);
            // Only an open menu is hidden and the game unfrozen, so calling this twice does
            // nothing the second time.
            if (menu != null && menu.gameObject.activeSelf)
            {
                menu.gameObject.SetActive(false);
                MonoSingleton<OptionsManager>.Instance?.UnFreeze();
            }
        }

        public static string Describe(CheckPoint cp)
        {
            var p = cp.transform.position;
            return string.Format("'{0}' at ({1:F1}, {2:F1}, {3:F1}) rooms '{4}'",
                GameControl.PathOf(cp.transform), p.x, p.y, p.z, cp.toActivate != null ? cp.toActivate.name : "-");
        }

        /// <summary>
        /// Diagnostic lines for every checkpoint in the scene, produced lazily. route must not be
        /// null. With no samples the reported distance is the square root of float.MaxValue.
        /// </summary>
        public static IEnumerable<string> DescribeAll(Recording route)
        {
            foreach (var cp in UnityEngine.Object.FindObjectsOfType<CheckPoint>(true))
            {
                float closest = float.MaxValue;
                float at = 0f;
                foreach (var s in route.Samples)
                {
                    float d = (new Vector3(s[1], s[2], s[3]) - cp.transform.position).sqrMagnitude;
                    if (d < closest) { closest = d; at = s[0]; }
                }
                string colliders = string.Join(",", cp.GetComponentsInChildren<Collider>(true)
                    .Where(c => c.isTrigger)
                    .Select(c => c is BoxCollider box ? string.Format("box{0}*{1}", box.size, c.transform.lossyScale) : c.GetType().Name));
                yield return string.Format("checkpoint {0} active={1} colliders=[{2}] route came within {3:F1} m at {4:F1}s",
                    Describe(cp), cp.gameObject.activeInHierarchy, colliders, Mathf.Sqrt(closest), at);
            }
        }

        public static void InstallDeterminism(Harmony harmony)
        {
            // Looked up by name, so renaming BeforeRandomize makes this null.
            var prefix = new HarmonyMethod(typeof(PoseLoader).GetMethod("BeforeRandomize", BindingFlags.NonPublic | BindingFlags.Static));
            foreach (var type in new[] { typeof(Randomness.RandomSetActive), typeof(Randomness.RandomInstantiate) })
            {
                var method = AccessTools.DeclaredMethod(type, "RandomizeWithCount");
                // A type that does not declare RandomizeWithCount is silently left unpatched.
                if (method != null) harmony.Patch(method, prefix);
            }
        }

        // A pinned pick activates its named entry and skips the game's roll; any other pick is seeded from its path.
        private static bool BeforeRandomize(MonoBehaviour __instance)
        {
            // Returning true runs the game's own randomization unchanged outside benchmarks.
            if (!BenchSafety.Active) return true;
            // "(Clone)" is stripped so an instantiated copy hashes and logs like the scene object
            // it came from.
            string path = GameControl.PathOf(__instance.transform).Replace("(Clone)", "");
            // Pins are looked up by object name, not full path, so every pick sharing a name gets
            // the same pin.
            if (Pins != null && __instance is Randomness.RandomSetActive setActive && setActive.entries != null
                && Pins.TryGetValue(__instance.name.Replace("(Clone)", ""), out var want))
            {
                var entry = setActive.entries.FirstOrDefault(e => e.targetObject != null && e.targetObject.name.Replace("(Clone)", "") == want);
                if (entry != null)
                {
                    // Mirrors the component's own reset, so only the pinned entry ends up active.
                    if (setActive.resetStatesOnRandomize)
                        foreach (var other in setActive.entries)
                            if (other.targetObject != null) other.targetObject.SetActive(false);
                    entry.targetObject.SetActive(true);
                    Log?.LogInfo("Benchmark: random pick '" + path + "' forced to '" + want + "'");
                    // false makes Harmony skip the original roll.
                    return false;
                }
                // When the pinned name matches no entry, this falls through to seeding, so the
                // pick still comes out the same each run.
                Log?.LogWarning("Benchmark: random pick '" + path + "' has no entry '" + want + "' (entries: "
                    + string.Join(", ", setActive.entries.Where(e => e.targetObject != null).Select(e => e.targetObject.name)) + ")");
            }

            // 32-bit FNV-1a over the path's UTF-16 chars. Each char is XORed whole, then
            // multiplied by the FNV prime with wraparound.
            uint hash = 2166136261u;
            foreach (char ch in path)
                hash = (hash ^ ch) * 16777619u;
            // The cast keeps the bit pattern. Seed mixes in, so changing Seed rerolls every pick
            // at once.
            UnityEngine.Random.InitState(Seed ^ (int)hash);
            string entries = __instance is Randomness.RandomSetActive pick && pick.entries != null
                ? string.Join(", ", pick.entries.Where(e => e.targetObject != null).Select(e => e.targetObject.name))
                : "";
            Log?.LogInfo("Benchmark: random pick '" + path + "' seeded"
                + (entries.Length > 0 ? " (entries: " + entries + "; pin one with RandomPicks)" : ""));
            // The original then rolls from the seeded state.
            return true;
        }

        /// <summary>
        /// Scales game speed relative to the controller's current timeScale, not by setting it
        /// outright.
        /// </summary>
        public static void SetGameSpeed(float scale)
        {
            var time = MonoSingleton<TimeController>.Instance;
            if (time != null)
            {
                time.timeScaleModifier = scale;
                SlowDown?.SetValue(time, time.timeScale * scale);
                Time.timeScale = time.timeScale * scale;
                return;
            }
            // Without a TimeController, the engine's time scale is set directly.
            Time.timeScale = scale;
        }
    }
}
