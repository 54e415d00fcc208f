/*
 * Turns a list of effect names into in-game effects placed relative to the camera. Spawn picks the
 * names from an EffectSpec, lowercases each one and hands it to SpawnOne, which routes the
 * 'enemy:' and 'call:' prefixes to their own methods and switches on every other name. Most cases
 * borrow a prefab, singleton or behaviour that the running level already has, then place a copy at
 * a point from InFront or a raycast, or invoke a private game method through the cached reflection
 * handles. Spawn sets the shared ThroughPortals flag before any case runs, and Cast, InFront and
 * SpawnEnemy read it to choose between the game's physics raycast and PortalPhysicsV2. A failing
 * case throws, Spawn catches the exception for that one name, and the static counters limit how
 * many times each kind of message is logged.
 */
using System;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT.Bench
{
    /// Spawn game effects (revolver beam, shotgun shot, explosions, fires,
    /// blood, gasoline, ...) in front of the camera, for combat-mode screenshots.
    static class EffectSpawner
    {
        /// <summary>
        /// Assigned from outside this class. Every log call goes through ?., so while Log is null
        /// the messages are simply dropped.
        /// </summary>
        public static ManualLogSource Log;
        /// <summary>
        /// Counts names that threw inside Spawn across all calls. Only the first eight get a
        /// warning, and later failures pass without any message.
        /// </summary>
        static int _failures;
        /// <summary>
        /// Counts failed reflective Revolver.Shoot calls. Once it passes 3, ShootRevolver stops
        /// trying, and every later 'revolver' falls back to a spawned beam.
        /// </summary>
        static int _shootFailures;
        /// <summary>
        /// Log caps. _beamLogs is shared by the real shot and by the spawned-beam fallback, so at
        /// most two revolver messages of either sort are written in total.
        /// </summary>
        static int _beamLogs, _shotgunLogs;
        /// <summary>
        /// Copied from the spec at the start of every Spawn call, so it holds only for the batch of
        /// names in that call.
        /// </summary>
        static bool ThroughPortals;

        /// Seconds to hold the whiplash: short = a thin trace, long = a thick beam.
        public static float WhiplashHold = 0.25f;

        /// <summary>
        /// Resolved once, when the type is first used. It is null if no such private instance
        /// method exists, and ShootRevolver then reports that it cannot shoot.
        /// </summary>
        static readonly System.Reflection.MethodInfo RevolverShoot =
            typeof(Revolver).GetMethod("Shoot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Passing Type.EmptyTypes selects the parameterless overload, which is why SpawnOne can
        /// invoke it with a null argument array.
        /// </summary>
        static readonly System.Reflection.MethodInfo ShotgunShoot =
            typeof(Shotgun).GetMethod("Shoot", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic, null, Type.EmptyTypes, null);
        /// <summary>
        /// Separate log caps for portal casts, parry flashes, bolts and gasoline messages.
        /// </summary>
        static int _castLogs, _parryLogs, _boltLogs, _gasLogs;
        /// <summary>
        /// Used only by the 'lightning' case when the level has no animated bolt. Both Public and
        /// NonPublic are searched, so the method is found whatever its visibility.
        /// </summary>
        static readonly System.Reflection.MethodInfo DecorFlashStart =
            typeof(LightningStrikeDecorative).GetMethod("FlashStart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);

        // The bolt's own build-up, and the cached gasoline prefab.
        static readonly System.Reflection.MethodInfo FlashStart =
            typeof(LightningStrikeDecorative_Animated).GetMethod("FlashStart", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public);
        /// <summary>
        /// Read only to put the bolt's build-up time into a log line. When the field is missing,
        /// that line prints "?".
        /// </summary>
        static readonly System.Reflection.FieldInfo BuildupTime =
            typeof(LightningStrikeDecorative_Animated).GetField("buildupTime", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
        /// <summary>
        /// Loaded on the first 'gasoline' request and reused after that; it is reloaded only if it
        /// has become null.
        /// </summary>
        static GameObject _gasPrefab;

        /// <summary>
        /// Maps each enemy type string, as it came after 'enemy:', to the copy placed for it. A
        /// repeat request for a living copy returns early, and the number of entries sets the
        /// sideways offset of the next copy.
        /// </summary>
        static readonly Dictionary<string, GameObject> _benchEnemies = new Dictionary<string, GameObject>();
        /// <summary>
        /// Lowercased enemy types whose renderers have already been logged. HashSet.Add returns
        /// true only for a new type, so each type is dumped once.
        /// </summary>
        static readonly HashSet<string> _dumped = new HashSet<string>();
        /// <summary>
        /// Flammables that 'lightbrazier' has already set on fire. Each call therefore moves on to
        /// the next candidate, even after an earlier one has stopped burning.
        /// </summary>
        static readonly HashSet<Flammable> _lit = new HashSet<Flammable>();

        /// <summary>
        /// With periodic set, the spec's PeriodicKinds are used when present and its Kinds
        /// otherwise. A null spec, a null list or a missing CameraController ends the call before
        /// anything is spawned.
        /// </summary>
        public static void Spawn(EffectSpec spec, bool periodic = false)
        {
            // Example: periodic true with PeriodicKinds null falls back to Kinds, and periodic
            // false always uses Kinds.
            List<string> kinds = periodic && spec?.PeriodicKinds != null ? spec.PeriodicKinds : spec?.Kinds;
            if (kinds == null) return;
            CameraController cc = MonoSingleton<CameraController>.Instance;
            if (cc == null) return;
            Transform cam = cc.transform;
            // Set before the loop, because Cast and InFront read this flag instead of taking it as
            // a parameter.
            ThroughPortals = spec.ThroughPortals;

            foreach (string raw in kinds)
            {
                // A null name becomes empty and reaches the default case, which throws. Distance
                // is floored at 0.5, so a spec Distance of 0 or -3 places effects 0.5 m ahead.
                // Each name has its own try, so one failure does not stop the rest of the list.
                try { SpawnOne((raw ?? "").ToLowerInvariant(), cam, Mathf.Max(0.5f, spec.Distance)); }
                catch (Exception ex)
                {
                    // The post-increment compares the old count, so warnings are written for the
                    // first eight failures of the whole session and never again.
                    if (_failures++ < 8) Log?.LogWarning($"EffectSpawner: '{raw}' failed: {ex.GetType().Name}: {ex.Message}");
                }
            }
        }

        /// Fire the REVOLVER the way a player does: <c>Revolver.Shoot(1)</c>.
        /// Returns false when that is not possible, so the caller spawns a beam.
        static bool ShootRevolver(Revolver rev)
        {
            // Both a missing method and more than three earlier failures make this return false
            // without trying, and the caller then spawns a beam.
            if (RevolverShoot == null || _shootFailures > 3) return false;
            try
            {
                // The single argument 1 is passed to the private Shoot method as the player's shot
                // would pass it.
                RevolverShoot.Invoke(rev, new object[] { 1 });
                if (_beamLogs++ < 2)
                {
                    // The barrel position is converted to camera space, so the log reads as
                    // offsets to the right, up and forward of the view.
                    Transform cam = MonoSingleton<CameraController>.Instance.transform;
                    Log?.LogInfo($"EffectSpawner: revolver shot by {GameControl.PathOf(rev.transform)}, barrel at {Local(cam, rev.gunBarrel != null ? rev.gunBarrel.transform.position : cam.position)} (camera space)");
                }
                return true;
            }
            catch (Exception ex)
            {
                // After the fourth failure the counter exceeds 3, and the guard at the top turns
                // all later calls into immediate fallbacks.
                _shootFailures++;
                // Reflection wraps an exception thrown inside Shoot in a
                // TargetInvocationException, so the inner exception is reported whenever there is
                // one.
                Log?.LogWarning($"EffectSpawner: Revolver.Shoot failed ({(ex.InnerException ?? ex).GetType().Name}: {(ex.InnerException ?? ex).Message}), spawning the beam instead");
                return false;
            }
        }

        /// Where a world position is relative to the camera: right / up / forward.
        static Vector3 Local(Transform cam, Vector3 p) => cam.InverseTransformPoint(p);

        /// <summary>
        /// Logs the spawned beam's position and every Light under it, including inactive ones, in
        /// camera space. It is called only for the first two revolver messages.
        /// </summary>
        static void LogBeam(GameObject go, Transform cam, Revolver rev)
        {
            // A "-" stands in the barrel slot when the revolver has no gunBarrel.
            var sb = new System.Text.StringBuilder($"EffectSpawner: revolver beam '{go.name}' at {Local(cam, go.transform.position)} (camera space), barrel {(rev.gunBarrel != null ? Local(cam, rev.gunBarrel.transform.position).ToString() : "-")}; lights:");
            foreach (Light l in go.GetComponentsInChildren<Light>(true))
                sb.Append($" {l.name} {l.type} I {l.intensity:F1} range {l.range:F1} at {Local(cam, l.transform.position)} mask 0x{l.cullingMask:X8};");
            Log?.LogInfo(sb.ToString());
        }

        /// A raycast either way: the game's own, or - for beam-through-portal
        /// sources - <see cref="PortalPhysicsV2"/>, which walks the view into the
        /// other room. <paramref name="endDir"/> is the direction the beam LEAVES
        /// the last portal with, so the next segment starts correctly oriented;
        /// <paramref name="normal"/> and <paramref name="collider"/> describe the hit.
        static bool Cast(Vector3 origin, Vector3 dir, float maxDistance,
            int mask, out Vector3 end, out Vector3 endDir, out Vector3 normal, out Collider collider)
        {
            // These defaults give every out parameter a value on all paths: an up normal and a
            // null collider on a miss, and the original direction when no portal is crossed.
            normal = Vector3.up;
            collider = null;
            endDir = dir;
            // Plain path: one physics raycast that ignores trigger colliders.
            if (!ThroughPortals)
            {
                bool hit = Physics.Raycast(origin, dir, out var h, maxDistance, mask, QueryTriggerInteraction.Ignore);
                // On a miss the end is the full-length point. For example, origin (0,0,0),
                // direction forward and maxDistance 10 give an end of (0,0,10).
                end = hit ? h.point : origin + dir * maxDistance;
                if (hit)
                {
                    normal = h.normal;
                    collider = h.collider;
                }
                return hit;
            }
            // Portal path. On a miss, the fallback end point returned by PortalPhysicsV2 is used
            // as the end.
            bool any = PortalPhysicsV2.Raycast(origin, dir, maxDistance, mask, out var ph, out var portals, out Vector3 fallback, QueryTriggerInteraction.Ignore);
            // After crossing portals, endDir becomes the normalized exit direction of the last
            // portal crossed. With no portal it keeps the original dir.
            if (portals != null && portals.Length > 0) endDir = portals[portals.Length - 1].exitDirection.normalized;
            end = any ? ph.point : fallback;
            if (any)
            {
                normal = ph.normal;
                collider = ph.collider;
            }
            // Only the first twelve portal casts of the session are logged, with the portal count
            // and either the object hit or the end point.
            if (_castLogs++ < 12) Log?.LogInfo($"EffectSpawner: cast through portals from {origin:F1} dir {dir:F2}: {(portals != null ? portals.Length : 0)} portal(s), " + (any ? $"hit '{(ph.collider != null ? GameControl.PathOf(ph.collider.transform) : "-")}' at {ph.point:F1}" : $"no hit, end {fallback:F1}"));
            return any;
        }

        /// <summary>
        /// Returns a point 'distance' ahead of the camera, pulled back from any wall that stands
        /// close to or just beyond that point.
        /// </summary>
        static Vector3 InFront(Transform cam, float distance)
        {
            Vector3 forward = cam.forward;
            if (ThroughPortals)
            {
                Vector3 hitEnd, hitDir;
                // The ray reaches 0.5 m further than asked, so a wall just past the target point
                // still pulls the point back. The mask ~4 clears only bit 2.
                bool nearWall = Cast(cam.position, forward, distance + 0.5f, ~4, out hitEnd, out hitDir, out _, out _);
                // Steps back along the direction the ray ended with: 0.75 m after a hit and 0.5 m
                // after a miss. Example: distance 3 with no wall ends 3.5 m out, minus 0.5, which
                // gives 3 m.
                return hitEnd - hitDir * (nearWall ? 0.75f : 0.5f);
            }

            // Same rule without portals. A wall 1 m away gives max(0.5, 1 - 0.75) = 0.5 m, and a
            // wall 2 m away gives 1.25 m.
            if (Physics.Raycast(cam.position, forward, out var h, distance + 0.5f, ~4, QueryTriggerInteraction.Ignore))
                distance = Mathf.Max(0.5f, h.distance - 0.75f);
            return cam.position + forward * distance;
        }

        /// "Path:Method" - find an object by its hierarchy path and invoke a
        /// public method with no required arguments.
        static void CallMethod(string spec)
        {
            // LastIndexOf splits at the final colon, so the path itself may contain colons. No
            // colon, or a colon in first place, is rejected.
            int colon = spec.LastIndexOf(':');
            if (colon <= 0) throw new ArgumentException("call: needs <path>:<Method>, got '" + spec + "'");
            // Example: "canvas/door:open" gives the path "canvas/door" and the method "open".
            string path = spec.Substring(0, colon), method = spec.Substring(colon + 1);
            GameObject go = null;
            // FindObjectsOfType<Transform>() returns only active objects, so inactive ones cannot
            // be found. The first path that matches without regard to case wins.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (string.Equals(GameControl.PathOf(t), path, StringComparison.OrdinalIgnoreCase)) { go = t.gameObject; break; }
            if (go == null) throw new InvalidOperationException("call: no active object '" + path + "'");
            int n = 0;
            // Every MonoBehaviour on the object is checked, and each one that has a matching
            // method is invoked, so one call can run several methods.
            foreach (MonoBehaviour mb in go.GetComponents<MonoBehaviour>())
            {
                if (mb == null) continue;
                // Names are compared without regard to case, and only methods whose parameters are
                // all optional qualify. A method with no parameters qualifies because All is true
                // on an empty set.
                var m = System.Linq.Enumerable.FirstOrDefault(mb.GetType().GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance),
                    x => string.Equals(x.Name, method, StringComparison.OrdinalIgnoreCase) && System.Linq.Enumerable.All(x.GetParameters(), pi => pi.IsOptional));
                if (m == null) continue;
                // Each optional parameter receives its declared default value.
                m.Invoke(mb, System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Select(m.GetParameters(), pi => pi.DefaultValue)));
                n++;
                Log?.LogInfo($"EffectSpawner: called {mb.GetType().Name}.{m.Name} on '{GameControl.PathOf(go.transform)}'");
            }
            // Thrown only when no component on the object had a matching method.
            if (n == 0) throw new InvalidOperationException("call: no public method '" + method + "' without required arguments on '" + path + "'");
        }

        /// <summary>
        /// Takes an already lowercased name and signals any failure by throwing, which Spawn
        /// catches and logs per name.
        /// </summary>
        static void SpawnOne(string kind, Transform cam, float distance)
        {
            DefaultReferenceManager refs = MonoSingleton<DefaultReferenceManager>.Instance;

            // Substring(6) drops the six characters of "enemy:" and passes the rest as the enemy
            // type.
            if (kind.StartsWith("enemy:", StringComparison.OrdinalIgnoreCase))
            {
                SpawnEnemy(kind.Substring(6), cam, distance);
                return;
            }
            if (kind.StartsWith("call:", StringComparison.OrdinalIgnoreCase))
            {
                // Substring(5) drops "call:". Spawn has lowercased the whole string, and
                // CallMethod matches both the path and the method name without regard to case.
                CallMethod(kind.Substring(5));
                return;
            }

            switch (kind)
            {
                case "revolver": case "revolverbeam":
                    {
                        // The working revolver in the level gives the beam the
                        // right colour and impact effect.
                        Revolver rev = null;
                        // Inactive revolvers are included. A revolver with a beam prefab becomes
                        // the choice but is replaced by later ones until an active one is found,
                        // so the result is the first active revolver with a beam, or else the last
                        // inactive one.
                        var revs = UnityEngine.Object.FindObjectsOfType<Revolver>(true);
                        for (int r = 0; r < revs.Length; r++)
                        {
                            if (revs[r] != null && revs[r].revolverBeam != null) { rev = revs[r]; if (rev.isActiveAndEnabled) break; }
                        }
                        // Only 'revolver' tries the real shot. 'revolverbeam', an inactive
                        // revolver or a failed shot all continue to the spawned beam below.
                        if (rev == null) throw new InvalidOperationException("no Revolver with a beam prefab");

                        // The real shot when the revolver is out; otherwise a
                        // spawned beam starting at the barrel.
                        if (kind == "revolver" && rev.isActiveAndEnabled && ShootRevolver(rev)) break;

                        // The beam copy starts at the camera with the camera's rotation. The start
                        // point set below moves where its visible trace begins.
                        GameObject popped = UnityEngine.Object.Instantiate(rev.revolverBeam, cam.position, cam.rotation);
                        RevolverBeam beam = popped.GetComponent<RevolverBeam>();
                        if (beam != null)
                        {
                            beam.sourceWeapon = rev.gameObject;
                            // If the barrel is missing or hidden, a fixed point 0.35 m right, 0.3
                            // m down and 0.6 m ahead of the camera is used. 'flash', 'beamchain'
                            // and 'railbeam' use the same offset.
                            beam.alternateStartPoint = rev.gunBarrel != null && rev.gunBarrel.activeInHierarchy
                                ? rev.gunBarrel.transform.position
                                : cam.position + cam.right * 0.35f - cam.up * 0.3f + cam.forward * 0.6f;
                        }
                        // This shares its counter with ShootRevolver, so a real shot also uses up
                        // one of the two beam logs.
                        if (_beamLogs++ < 2) LogBeam(popped, cam, rev);
                        break;
                    }
                case "shotgun":
                    {
                        // The shotgun must be out (active) to be fired.
                        Shotgun shotgun = null;
                        // Passing false skips inactive objects, so only a shotgun that is
                        // currently out can be chosen.
                        var shotguns = UnityEngine.Object.FindObjectsOfType<Shotgun>(false);
                        for (int s = 0; s < shotguns.Length; s++)
                        {
                            if (shotguns[s] != null && shotguns[s].isActiveAndEnabled) { shotgun = shotguns[s]; break; }
                        }
                        if (shotgun == null) throw new InvalidOperationException("no shotgun out (scenario \"Weapon\": 2)");
                        if (ShotgunShoot == null) throw new InvalidOperationException("Shotgun.Shoot not found");
                        // Null arguments match the parameterless overload cached in ShotgunShoot.
                        ShotgunShoot.Invoke(shotgun, null);
                        if (_shotgunLogs++ < 2) Log?.LogInfo($"EffectSpawner: shotgun shot by {GameControl.PathOf(shotgun.transform)} (variation {shotgun.variation})");
                        break;
                    }
                case "explosion": case "superexplosion":
                    {
                        // A missing DefaultReferenceManager leaves the prefab null, which the next
                        // check turns into an exception.
                        GameObject prefab = kind == "explosion" ? refs?.explosion : refs?.superExplosion;
                        if (prefab == null) throw new InvalidOperationException("no explosion prefab");
                        GameObject popped = UnityEngine.Object.Instantiate(prefab, InFront(cam, distance), Quaternion.identity);
                        // Every Explosion in the copy, including those on inactive children, is
                        // set to harmless.
                        foreach (Explosion e in popped.GetComponentsInChildren<Explosion>(true)) e.harmless = true;
                        break;
                    }
                case "projectile":
                    {
                        if (refs?.projectile == null) throw new InvalidOperationException("no projectile prefab");
                        // This does not go through InFront. The projectile appears at most 2 m
                        // ahead, facing the way the camera faces.
                        UnityEngine.Object.Instantiate(refs.projectile, cam.position + cam.forward * Mathf.Min(2f, distance), cam.rotation);
                        break;
                    }
                case "firesimple": case "fire":
                    {
                        // Fires come from the game's pool rather than from a new instance.
                        FireObjectPool pool = MonoSingleton<FireObjectPool>.Instance;
                        if (pool == null) throw new InvalidOperationException("no FireObjectPool");
                        // 'firesimple' passes true and 'fire' passes false.
                        GameObject fire = pool.GetFire(kind == "firesimple");
                        // Stand the pooled fire on the floor below the point in
                        // front of the camera.
                        Vector3 pos = InFront(cam, distance);
                        // Drops the point onto a surface within 10 m below. If nothing is hit, the
                        // fire stays at the InFront point.
                        if (Physics.Raycast(pos, Vector3.down, out var fh, 10f, ~4, QueryTriggerInteraction.Ignore)) pos = fh.point;
                        // Detaches the pooled fire while keeping its world position, so that the
                        // position and scale set next are not relative to a pool parent.
                        fire.transform.SetParent(null, true);
                        fire.transform.position = pos;
                        // Doubles the scale on every axis.
                        fire.transform.localScale = Vector3.one * 2f;
                        var light = fire.GetComponent<Light>();
                        // The fire's own Light, if it has one, is switched on.
                        if (light != null) light.enabled = true;
                        break;
                    }
                case "gasoline":
                    {
                        // Drop a spread of GasolineProjectiles onto the floor in
                        // front of the camera.
                        if (_gasPrefab == null)
                            _gasPrefab = AssetHelper.LoadPrefab("Assets/Prefabs/Attacks and Projectiles/GasolineProjectile.prefab");
                        // Thrown when the prefab could not be loaded, in which case the next
                        // request tries loading it again.
                        if (_gasPrefab == null) throw new InvalidOperationException("no GasolineProjectile prefab");
                        Vector3 gp = InFront(cam, distance);
                        if (Physics.Raycast(gp, Vector3.down, out var gh, 10f, ~4, QueryTriggerInteraction.Ignore)) gp = gh.point;
                        // Drops 24 projectiles at random points inside a circle of radius 1.2 m,
                        // 1.5 m above the floor point. Each points down (90 degrees about x) and
                        // is given a speed of 8 m/s downward.
                        for (int i = 0; i < 24; i++)
                        {
                            Vector2 r = UnityEngine.Random.insideUnitCircle * 1.2f;
                            GameObject pr = UnityEngine.Object.Instantiate(_gasPrefab,
                                gp + new Vector3(r.x, 1.5f, r.y), Quaternion.Euler(90f, 0f, 0f));
                            // Activated explicitly, so a prefab stored inactive still produces
                            // live projectiles.
                            pr.SetActive(true);
                            if (pr.TryGetComponent<Rigidbody>(out var rb)) rb.velocity = Vector3.down * 8f;
                        }
                        // _gasLogs is shared with 'gasignite'. Drops are logged only while it is
                        // below 2, and ignitions while it is below 4.
                        if (_gasLogs++ < 2) Log?.LogInfo($"EffectSpawner: gasoline dropped at ({gp.x:F1}, {gp.y:F1}, {gp.z:F1})");
                        break;
                    }
                case "gasignite":
                    {
                        var svm = MonoSingleton<StainVoxelManager>.Instance;
                        if (svm == null) throw new InvalidOperationException("no StainVoxelManager");
                        // Ignites every stain that the StainVoxelManager holds, so it affects only
                        // gasoline already laid down.
                        svm.IgniteAll();
                        if (_gasLogs++ < 4) Log?.LogInfo("EffectSpawner: gasoline ignited");
                        break;
                    }
                case "blood":
                    {
                        BloodsplatterManager bm = MonoSingleton<BloodsplatterManager>.Instance;
                        if (bm == null) throw new InvalidOperationException("no BloodsplatterManager");
                        // Requests one body gore object from the manager's supply.
                        GameObject gore = bm.GetGore(GoreType.Body, false);
                        if (gore == null) throw new InvalidOperationException("no gore");
                        gore.transform.position = InFront(cam, distance);
                        // Turns the gore to face back toward the camera.
                        gore.transform.rotation = Quaternion.LookRotation(-cam.forward, Vector3.up);
                        gore.SetActive(true);
                        // Clears and then plays every particle system, including inactive
                        // children, so reused gore starts again from the beginning.
                        foreach (ParticleSystem ps in gore.GetComponentsInChildren<ParticleSystem>(true))
                        {
                            ps.Clear(true);
                            ps.Play(true);
                        }
                        break;
                    }
                case "bloodstain": case "bloodstainahead":
                    {
                        // A stain needs a gore zone with a stain parent: a zone of
                        // its own when the level has none.
                        GoreZone zone = null;
                        // Takes the first gore zone that has a stain parent.
                        var zones = UnityEngine.Object.FindObjectsOfType<GoreZone>();
                        for (int gz = 0; gz < zones.Length; gz++)
                            if (zones[gz] != null && zones[gz].stains != null) { zone = zones[gz]; break; }
                        if (zone == null)
                        {
                            // When the level has no such zone, a new one is made, and a
                            // BloodstainParent is added only if the new GoreZone did not set one
                            // itself.
                            zone = new GameObject("UltraRT bench gore zone").AddComponent<GoreZone>();
                            if (zone.stains == null) zone.stains = zone.gameObject.AddComponent<BloodstainParent>();
                        }

                        // 'made' counts stains created, and 'hit' counts rays that struck
                        // something. Both go into the failure message.
                        int made = 0, hit = 0;
                        // 'bloodstainahead' keeps every ray close to straight ahead;
                        // 'bloodstain' spreads its rays wider and lower.
                        for (int p = 0; p < 9; p++)
                        {
                            // p % 3 picks the column (-1, 0 or 1) and p / 3 picks the row (0 to
                            // 2). 'bloodstainahead' gives yaws of -5, 0 and 5 degrees with pitches
                            // of -4, 0 and 4. 'bloodstain' gives yaws of -14, 0 and 14 with
                            // pitches of 8, 20 and 32.
                            Vector3 dir = kind == "bloodstainahead"
                                ? Quaternion.AngleAxis((p % 3 - 1) * 5f, cam.up) * Quaternion.AngleAxis(-4f + (p / 3) * 4f, cam.right) * cam.forward
                                : Quaternion.AngleAxis((p % 3 - 1) * 14f, cam.up) * Quaternion.AngleAxis(8f + (p / 3) * 12f, cam.right) * cam.forward;
                            // The mask clears three layer bits from an otherwise full mask.
                            int mask = ~(4 | 4096 | 8192);
                            // Cast follows portals when ThroughPortals is set. A ray that hits
                            // nothing within 40 m is skipped.
                            if (!Cast(cam.position, dir, 40f, mask, out Vector3 point, out _, out Vector3 normal, out Collider col)) continue;
                            hit++;
                            // The gore zone that owns the surface hit is preferred, and the shared
                            // zone is used otherwise.
                            GoreZone z = col != null ? col.GetComponentInParent<GoreZone>() : null;
                            if (z == null || z.stains == null) z = zone;
                            if (z == null) continue;
                            // Places one stain at the hit point, oriented by the surface normal.
                            z.stains.CreateChild(point, normal, true, false);
                            made++;
                        }
                        // Thrown only when all nine rays failed to produce a stain.
                        if (made == 0) throw new InvalidOperationException($"no stain made ({hit} surfaces hit, gore zone {(zone != null ? zone.name : "none")})");
                        break;
                    }
                case "bloodstainglow":
                    {
                        // Cast a fan of rays from the camera THROUGH THE PORTALS and
                        // stain the glowing surfaces seen that way.
                        Camera cm = Camera.main;
                        // Uses Camera.main because the rays are built from viewport coordinates.
                        if (cm == null) throw new InvalidOperationException("no main camera");
                        GoreZone zone = null;
                        var zones = UnityEngine.Object.FindObjectsOfType<GoreZone>();
                        for (int gz = 0; gz < zones.Length; gz++)
                            if (zones[gz] != null && zones[gz].stains != null) { zone = zones[gz]; break; }
                        if (zone == null)
                        {
                            zone = new GameObject("UltraRT bench gore zone").AddComponent<GoreZone>();
                            if (zone.stains == null) zone.stains = zone.gameObject.AddComponent<BloodstainParent>();
                        }

                        var hits = new List<(Vector3 point, Vector3 normal, Collider col)>();
                        int mask = ~(4 | 4096 | 8192);
                        // A grid of 48 by 27 gives 1296 rays through cell centres. For example, x
                        // = 0 maps to 0.5 / 48, about 0.0104, and y = 26 maps to 26.5 / 27, about
                        // 0.981.
                        const int cols = 48, rows = 27;
                        for (int y = 0; y < rows; y++)
                        for (int x = 0; x < cols; x++)
                        {
                            Ray ray = cm.ViewportPointToRay(new Vector3((x + 0.5f) / cols, (y + 0.5f) / rows, 0));
                            // This case always uses PortalPhysicsV2, whatever ThroughPortals is
                            // set to, with an 80 m reach.
                            if (!PortalPhysicsV2.Raycast(ray.origin, ray.direction, 80f, mask,
                                out var h, out var portals, out _, QueryTriggerInteraction.Ignore)) continue;
                            // Only what was seen through a portal counts.
                            if (portals == null || portals.Length == 0 || h.collider == null) continue;
                            // Looks for a Renderer on the collider's own object, not on its
                            // parents or children.
                            Renderer rr = h.collider.GetComponent<Renderer>();
                            bool emissive = false;
                            if (rr != null)
                            {
                                Material[] ms = rr.sharedMaterials;
                                for (int m = 0; m < ms.Length; m++)
                                {
                                    Material mat = ms[m];
                                    // A surface counts as glowing when any of its shared materials
                                    // has the keyword "EMISSIVE" enabled.
                                    if (mat != null && mat.IsKeywordEnabled("EMISSIVE")) emissive = true;
                                }
                            }
                            if (emissive) hits.Add((h.point, h.normal, h.collider));
                        }

                        if (hits.Count == 0) throw new InvalidOperationException("no glowing surface seen through a portal");
                        // At most 12 stains are made. With fewer hits, each hit gets exactly one.
                        int made = Mathf.Min(12, hits.Count);
                        for (int p = 0; p < made; p++)
                        {
                            // Spreads the stains across the list by integer division. Example: 30
                            // hits and 12 stains use indices 0, 2, 5, 7, 10, 12, 15, 17, 20, 22,
                            // 25 and 27.
                            var g = hits[p * hits.Count / made];
                            GoreZone z = g.col.GetComponentInParent<GoreZone>();
                            if (z == null || z.stains == null) z = zone;
                            z.stains.CreateChild(g.point, g.normal, true, false);
                        }
                        // hits[0] exists here because an empty list threw earlier.
                        Log?.LogInfo($"EffectSpawner: bloodstainglow: {hits.Count} glowing hits through portals, {made} stains (first on '{GameControl.PathOf(hits[0].col.transform)}')");
                        break;
                    }
                case "dust":
                    {
                        NewMovement nm = MonoSingleton<NewMovement>.Instance;
                        // Borrows the player movement's impact dust prefab.
                        if (nm == null || nm.impactDust == null) throw new InvalidOperationException("no impact dust prefab");
                        Vector3 dp = InFront(cam, distance);
                        // Moves the dust down to a floor point within 10 m when one is hit.
                        if (Physics.Raycast(dp, Vector3.down, out var dh, 10f, ~4, QueryTriggerInteraction.Ignore)) dp = dh.point;
                        UnityEngine.Object.Instantiate(nm.impactDust, dp, Quaternion.identity);
                        break;
                    }
                case "cointoss": case "coinfront": case "coin":
                    {
                        GameObject coin = null;
                        // Takes the coin prefab from the first revolver that has one, whether
                        // active or not.
                        var revs = UnityEngine.Object.FindObjectsOfType<Revolver>(true);
                        for (int r = 0; r < revs.Length; r++)
                        {
                            if (revs[r] != null && revs[r].coin != null) { coin = revs[r].coin; break; }
                        }
                        if (coin == null) throw new InvalidOperationException("no Revolver with a coin prefab");

                        if (kind == "cointoss")
                        {
                            // The tossed coin starts half a metre below the camera.
                            var rb = UnityEngine.Object.Instantiate(coin, cam.position - cam.up * 0.5f, cam.rotation).GetComponent<Rigidbody>();
                            // VelocityChange ignores mass, so the coin leaves at 20 m/s along the
                            // view plus 15 m/s straight up.
                            if (rb != null) rb.AddForce(cam.forward * 20f + Vector3.up * 15f, ForceMode.VelocityChange);
                        }
                        else
                        {
                            // A frozen copy: 'coin' just behind the camera,
                            // 'coinfront' in front of it.
                            Vector3 p = kind == "coin"
                                ? cam.position - cam.forward * 1.5f + cam.up * 0.2f
                                : InFront(cam, distance);
                            // Freeze every rigidbody in the copy.
                            foreach (var rb in UnityEngine.Object.Instantiate(coin, p, cam.rotation).GetComponentsInChildren<Rigidbody>(true))
                            {
                                // Kinematic with no gravity, so the copy stays exactly where it
                                // was placed.
                                rb.isKinematic = true;
                                rb.useGravity = false;
                            }
                        }
                        break;
                    }
                case "opendoors":
                    {
                        // Open every FinalDoor in the level that is not already opening.
                        var doors = UnityEngine.Object.FindObjectsOfType<FinalDoor>();
                        for (int d = 0; d < doors.Length; d++)
                        {
                            FinalDoor fd = doors[d];
                            // Doors already marked aboutToOpen are skipped, so that Open is not
                            // called on them again.
                            if (fd != null && !fd.aboutToOpen) fd.Open();
                        }
                        break;
                    }
                case "flash":
                    // 'flash' is a warm light at the hand offset: peak 20, range 5, no rise, and a
                    // 0.2 s fall.
                    SpawnLight(cam.position + cam.right * 0.35f - cam.up * 0.3f + cam.forward * 0.6f,
                        new Color(1f, 0.85f, 0.6f), 20f, 5f, 0f, 0.2f);
                    break;
                case "blast":
                    // 'blast' is an orange light at the InFront point: peak 60, range 10, a 0.05 s
                    // rise and a 0.4 s fall.
                    SpawnLight(InFront(cam, distance), new Color(1f, 0.55f, 0.2f),
                        60f, 10f, 0.05f, 0.4f);
                    break;
                case "holdtorch":
                    {
                        // Hold the nearest Torch in the level (ForceHold), so the lit
                        // torch can be looked at up close with the camera still.
                        FistControl fist = MonoSingleton<FistControl>.Instance;
                        // Holding needs the current punch, which is the object that provides
                        // ForceHold.
                        if (fist == null || fist.currentPunch == null) throw new InvalidOperationException("no FistControl / punch");
                        // If a torch is already in hand, nothing is done.
                        if (fist.heldObject != null && fist.heldObject.GetComponent<Torch>() != null) break;
                        Torch best = null; float bestD = float.MaxValue;
                        // Includes inactive torches. The nearest is chosen by squared distance, so
                        // no square root is taken inside the loop.
                        var torches = UnityEngine.Object.FindObjectsOfType<Torch>(true);
                        for (int t = 0; t < torches.Length; t++)
                        {
                            Torch tc = torches[t];
                            if (tc == null) continue;
                            float d = (tc.transform.position - cam.position).sqrMagnitude;
                            if (d < bestD) { bestD = d; best = tc; }
                        }
                        if (best == null) throw new InvalidOperationException("no Torch in the level");
                        ItemIdentifier ii = best.GetComponent<ItemIdentifier>();
                        if (ii == null) throw new InvalidOperationException("Torch without ItemIdentifier");
                        // Activates the torch's own object if it was switched off.
                        if (!best.gameObject.activeSelf) best.gameObject.SetActive(true);
                        // The torch is picked up through its ItemIdentifier.
                        fist.currentPunch.ForceHold(ii);
                        // The square root is taken only here, for the distance in the log.
                        Log?.LogInfo($"EffectSpawner: holding torch '{best.name}' (was {Mathf.Sqrt(bestD):F1} m away)");
                        break;
                    }
                case "holditem":
                    {
                        // Hold the nearest item in the level when the hand is empty.
                        // Torches are left to the 'holdtorch' case.
                        FistControl fist = MonoSingleton<FistControl>.Instance;
                        if (fist == null || fist.currentPunch == null) throw new InvalidOperationException("no FistControl / punch");
                        // Any held object, including a torch, makes this case do nothing.
                        if (fist.heldObject != null) break;
                        ItemIdentifier best = null; float bestD = float.MaxValue;
                        // Only active items are considered, and torches are skipped in the loop.
                        var ids = UnityEngine.Object.FindObjectsOfType<ItemIdentifier>();
                        for (int t = 0; t < ids.Length; t++)
                        {
                            ItemIdentifier id = ids[t];
                            if (id == null || id.GetComponent<Torch>() != null) continue;
                            float d = (id.transform.position - cam.position).sqrMagnitude;
                            if (d < bestD) { bestD = d; best = id; }
                        }
                        if (best == null) throw new InvalidOperationException("no item in the level");
                        fist.currentPunch.ForceHold(best);
                        Log?.LogInfo($"EffectSpawner: holding item '{best.name}' layer {best.gameObject.layer} (was {Mathf.Sqrt(bestD):F1} m away)");
                        break;
                    }
                case "lightbrazier":
                    {
                        // Light the nearest not-yet-lit Flammable within 12 m: never an
                        // enemy-only one, anything under the camera, or layers 13 and 22.
                        Flammable best = null; float bestD = 144f;
                        var fls = UnityEngine.Object.FindObjectsOfType<Flammable>();
                        for (int t = 0; t < fls.Length; t++)
                        {
                            Flammable fl = fls[t];
                            if (fl == null || fl.enemyOnly || fl.burning || _lit.Contains(fl)) continue;
                            // IsChildOf is also true for the camera itself, so anything on or
                            // under the camera is skipped.
                            if (fl.transform.IsChildOf(cam)) continue;
                            int la = fl.gameObject.layer;
                            if (la == 13 || la == 22) continue;
                            float d = (fl.transform.position - cam.position).sqrMagnitude;
                            if (d < bestD) { bestD = d; best = fl; }
                        }
                        // With no candidate left, this returns quietly rather than throwing.
                        if (best == null) break;
                        _lit.Add(best);
                        // Starts the burn through the Flammable's own Burn method with a value of
                        // 4.
                        best.Burn(4f, false);
                        Log?.LogInfo($"EffectSpawner: lit '{best.name}' (special {best.specialFlammable}) {Mathf.Sqrt(bestD):F1} m away");
                        break;
                    }
                case "whiplashlong":
                    // 'whiplashlong' holds the hook for 1 s, 'whiplash' for WhiplashHold, and
                    // 'melee' presses punch for 0.05 s.
                    BenchWhiplash.Press(BenchWhiplash.Action.Hook, 1f);
                    break;
                case "whiplash":
                    BenchWhiplash.Press(BenchWhiplash.Action.Hook, WhiplashHold);
                    break;
                case "melee":
                    BenchWhiplash.Press(BenchWhiplash.Action.Punch, 0.05f);
                    break;
                case "parry":
                    // Triggers the parry effect in CombatLights, not the game's own flash, which
                    // 'parrygame' uses.
                    CombatLights.TriggerParry();
                    break;
                case "parrygame":
                    {
                        // Fire the game's own parry flash and log the lights at the player.
                        TimeController tc = MonoSingleton<TimeController>.Instance;
                        if (tc == null) throw new InvalidOperationException("no TimeController");
                        // Calls the game's own parry flash through the TimeController.
                        tc.ParryFlash();
                        if (_parryLogs++ < 2)
                        {
                            // The lights are looked up under the PlayerTracker's target. Without a
                            // tracker, the log lists no lights.
                            Transform pl = MonoSingleton<PlayerTracker>.Instance != null ? MonoSingleton<PlayerTracker>.Instance.GetTarget() : null;
                            var sb = new System.Text.StringBuilder("EffectSpawner: parry flash; lights at the player:");
                            if (pl != null)
                            {
                                // Inactive lights are included, and each line records whether the
                                // light is active and enabled.
                                Light[] ls = pl.GetComponentsInChildren<Light>(true);
                                for (int l = 0; l < ls.Length; l++)
                                    sb.Append($" '{ls[l].name}' {ls[l].type} I {ls[l].intensity:F1} range {ls[l].range:F1} colour ({ls[l].color.r:F2}, {ls[l].color.g:F2}, {ls[l].color.b:F2}) on {ls[l].isActiveAndEnabled};");
                            }
                            Log?.LogInfo(sb.ToString());
                        }
                        break;
                    }
                case "lightning": case "boltlight":
                    {
                        // A decorative bolt the level already has, the one most in
                        // front of the camera: 'lightning' starts its own flash,
                        // 'boltlight' hands it to the combat lights.
                        bool useHolder = kind == "boltlight";
                        LightningStrikeDecorative_Animated best = null;
                        // -2 lies below any cosine between unit vectors, so the first bolt always
                        // replaces it.
                        float bestDot = -2f;
                        var bolts = UnityEngine.Object.FindObjectsOfType<LightningStrikeDecorative_Animated>();
                        for (int t = 0; t < bolts.Length; t++)
                        {
                            LightningStrikeDecorative_Animated b = bolts[t];
                            if (b == null) continue;
                            // The cosine between the view and the direction to the bolt: 1 is
                            // straight ahead, 0 is to the side and -1 is behind.
                            float dot = Vector3.Dot((b.transform.position - cam.position).normalized, cam.forward);
                            if (dot > bestDot) { bestDot = dot; best = b; }
                        }
                        if (best == null)
                        {
                            // No animated bolt: fall back to a plain one.
                            LightningStrikeDecorative bestPlain = null;
                            var plain = UnityEngine.Object.FindObjectsOfType<LightningStrikeDecorative>();
                            for (int t = 0; t < plain.Length; t++)
                            {
                                LightningStrikeDecorative b = plain[t];
                                if (b == null) continue;
                                float dot = Vector3.Dot((b.transform.position - cam.position).normalized, cam.forward);
                                if (dot > bestDot) { bestDot = dot; bestPlain = b; }
                            }
                            if (bestPlain == null) throw new InvalidOperationException("no decorative lightning in this level");
                            if (useHolder)
                            {
                                // Hands the plain bolt to CombatLights rather than starting its
                                // flash here.
                                CombatLights.ForcedDecor.Add(bestPlain);
                            }
                            else
                            {
                                if (DecorFlashStart == null) throw new InvalidOperationException("LightningStrikeDecorative.FlashStart not found");
                                // Starts the plain bolt's own flash through reflection.
                                DecorFlashStart.Invoke(bestPlain, null);
                            }
                            if (_boltLogs++ < 3) Log?.LogInfo($"EffectSpawner: {kind} on plain bolt '{GameControl.PathOf(bestPlain.transform)}' ({Vector3.Distance(bestPlain.transform.position, cam.position):F0} m, in front {bestDot:F2})");
                            break;
                        }
                        if (useHolder)
                        {
                            // 'boltlight' adds the animated bolt to CombatLights.ForcedBolts.
                            CombatLights.ForcedBolts.Add(best);
                        }
                        else
                        {
                            if (FlashStart == null) throw new InvalidOperationException("LightningStrikeDecorative_Animated.FlashStart not found");
                            // 'lightning' starts the animated bolt's own flash, including its
                            // build-up.
                            FlashStart.Invoke(best, null);
                        }
                        // GetValue returns a boxed object, and ?? supplies "?" when the field was
                        // not found.
                        if (_boltLogs++ < 3) Log?.LogInfo($"EffectSpawner: {kind} on '{GameControl.PathOf(best.transform)}' ({Vector3.Distance(best.transform.position, cam.position):F0} m, in front {bestDot:F2}), build-up {BuildupTime?.GetValue(best) ?? "?"} s");
                        break;
                    }
                case "beamchain":
                    {
                        // The revolver's own beam prefab as fake beams: shoot, and
                        // reflect from wherever it lands, three times.
                        Revolver rev = null;
                        // The revolver is chosen the same way as in the 'revolver' case.
                        var revs = UnityEngine.Object.FindObjectsOfType<Revolver>(true);
                        for (int r = 0; r < revs.Length; r++)
                        {
                            if (revs[r] != null && revs[r].revolverBeam != null) { rev = revs[r]; if (rev.isActiveAndEnabled) break; }
                        }
                        if (rev == null) throw new InvalidOperationException("no Revolver with a beam prefab");

                        // The first beam is drawn from the hand offset, while its ray is cast from
                        // the camera, so the trace appears to leave the gun.
                        Vector3 from = cam.position + cam.right * 0.35f - cam.up * 0.3f + cam.forward * 0.6f;
                        Vector3 dir = cam.forward;
                        // Bounces are traced against the game's environment mask only.
                        int mask = LayerMaskDefaults.Get(LMD.Environment);
                        Vector3 origin = cam.position;
                        // At most three segments are drawn, and a miss ends the chain early.
                        for (int n = 0; n < 3; n++)
                        {
                            Vector3 hit; Vector3 normal = Vector3.zero;
                            // The first ray reaches 80 m and each bounce 40 m.
                            if (Physics.Raycast(origin, dir, out var h, n == 0 ? 80f : 40f, mask, QueryTriggerInteraction.Ignore))
                            {
                                hit = h.point;
                                normal = h.normal;
                            }
                            else hit = origin + dir * (n == 0 ? 80f : 40f);
                            // Each segment runs from the end of the previous one to this hit, or
                            // to the full-length point on a miss.
                            FakeBeam(rev.revolverBeam, rev.gameObject, from, hit);
                            // A miss leaves the normal at zero, so nothing is reflected and the
                            // chain stops.
                            if (normal == Vector3.zero) break;
                            // Mirrors the direction about the surface normal for the next segment.
                            dir = Vector3.Reflect(dir, normal);
                            from = hit;
                            // The next ray starts 5 cm off the surface, so that it does not hit
                            // the same surface where it starts.
                            origin = hit + normal * 0.05f;
                        }
                        break;
                    }
                case "railbeam":
                    {
                        // Any Railcannon in the level gives the beam prefab; a fake
                        // beam from the hand to the first wall ahead.
                        GameObject beamPrefab = null, ampPrefab = null;
                        // Includes inactive railcannons.
                        var rails = UnityEngine.Object.FindObjectsOfType<Railcannon>(true);
                        for (int r = 0; r < rails.Length; r++)
                        {
                            // The railcannon's own object becomes the beam's source weapon.
                            if (rails[r] != null && rails[r].beam != null) { beamPrefab = rails[r].beam; ampPrefab = rails[r].gameObject; break; }
                        }
                        if (beamPrefab == null) throw new InvalidOperationException("no Railcannon with a beam prefab (none in the save?)");
                        Vector3 from = cam.position + cam.right * 0.35f - cam.up * 0.3f + cam.forward * 0.6f;
                        // Ends at the first environment hit within 120 m, or at the 120 m point.
                        Vector3 to = Physics.Raycast(cam.position, cam.forward, out var ph, 120f, LayerMaskDefaults.Get(LMD.Environment), QueryTriggerInteraction.Ignore)
                            ? ph.point : cam.position + cam.forward * 120f;
                        FakeBeam(beamPrefab, ampPrefab, from, to);
                        break;
                    }
                default:
                    // Spawn catches this and logs it along with the raw name.
                    throw new ArgumentException("unknown effect kind");
            }
        }

        /// A FAKE revolver (or railcannon) beam from <paramref name="a"/> to
        /// <paramref name="b"/>: <c>fake</c> on, and the LineRenderer set to the
        /// start and end points.
        static void FakeBeam(GameObject prefab, GameObject source, Vector3 a, Vector3 b)
        {
            // The copy is placed at a and rotated to face b.
            GameObject go = UnityEngine.Object.Instantiate(prefab, a, Quaternion.LookRotation(b - a));
            RevolverBeam beam = go.GetComponent<RevolverBeam>();
            // The copy is destroyed before throwing, so a prefab without RevolverBeam leaves no
            // stray object.
            if (beam == null) { UnityEngine.Object.Destroy(go); throw new InvalidOperationException("'" + prefab.name + "' has no RevolverBeam"); }
            // Marks the beam as fake before its end points are set.
            beam.fake = true;
            beam.sourceWeapon = source;
            var lr = go.GetComponent<LineRenderer>();
            if (lr == null) throw new InvalidOperationException("'" + prefab.name + "' has no LineRenderer");
            // Index 0 is set to a and index 1 to b.
            lr.SetPosition(0, a);
            lr.SetPosition(1, b);
        }

        /// Spawn a live enemy of the given <see cref="EnemyType"/> (the game's enum
        /// name) a few metres in front of the camera, as a copy of one already in
        /// the level. Throws when the level has no live enemy of that type.
        static void SpawnEnemy(string type, Transform cam, float distance)
        {
            // Unity's == null is also true for destroyed objects, so a destroyed copy falls
            // through and is replaced.
            if (_benchEnemies.TryGetValue(type, out GameObject existing) && existing != null)
                return;   // already on the bench - just leave the one in front of the camera

            // Drop entries whose enemy has been destroyed.
            foreach (string key in new List<string>(_benchEnemies.Keys))
                if (_benchEnemies[key] == null) _benchEnemies.Remove(key);

            // The untrimmed request stays the dictionary key, while the trimmed form is used for
            // matching and naming.
            string requested = type;
            type = type.Trim();
            EnemyIdentifier template = null;
            // Any live enemy of this type in a loaded scene; an inactive one ends
            // the search at once.
            foreach (EnemyIdentifier ei in Resources.FindObjectsOfTypeAll<EnemyIdentifier>())
            {
                if (ei == null) continue;
                var sc = ei.gameObject.scene;
                // FindObjectsOfTypeAll also returns assets and prefabs, and the scene check keeps
                // only objects that live in a scene.
                if (!sc.IsValid()) continue;
                // Compares the enemyType enum name without regard to case, for example "filth"
                // against Filth.
                if (!string.Equals(ei.enemyType.ToString(), type, StringComparison.OrdinalIgnoreCase)) continue;
                if (ei.dead) continue;
                // When no inactive match exists, the last active living one found remains the
                // template.
                template = ei;
                if (!ei.gameObject.activeInHierarchy) break;
            }
            if (template == null) throw new InvalidOperationException("no enemy of type '" + type + "' in this level");

            // Place it a step off to one side of the camera's view, on the floor, facing
            // the camera - so consecutive spawns do not pile up on the same spot.
            Vector3 flatFwd = Vector3.ProjectOnPlane(cam.forward, Vector3.up);
            // The camera's forward direction is flattened onto the ground plane, so enemies stand
            // upright whatever the pitch.
            Vector3 fwd = flatFwd.normalized;
            // A horizontal vector at right angles to the flattened forward, used for the side
            // offset.
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            int n = _benchEnemies.Count;
            // Integer division alternates sides. With n = 0 the offset is 0, n = 1 gives -3 m, n =
            // 2 gives +3 m, n = 3 gives -6 m and n = 4 gives +6 m.
            Vector3 pos = cam.position + fwd * distance + right * (((n + 1) / 2) * 3f * ((n & 1) == 0 ? 1f : -1f));
            if (ThroughPortals)
            {
                // Follow the way to the spawn point through portals (Cast) and face
                // the direction it leaves the last one with.
                Vector3 pp, pnd;
                // Casts exactly as far as the planned spot, and its end point, possibly in another
                // room, replaces the position.
                Cast(cam.position, (pos - cam.position).normalized, (pos - cam.position).magnitude, 0, out pp, out pnd, out _, out _);
                pos = pp;
                // The facing is taken from the exit direction of the last portal crossed,
                // flattened.
                flatFwd = Vector3.ProjectOnPlane(pnd, Vector3.up);
                fwd = flatFwd.normalized;
                // A nearly vertical exit direction leaves a flattened length below about 0.71, so
                // world forward is used instead.
                if (fwd.sqrMagnitude < 0.5f) fwd = Vector3.forward;
            }
            // The floor mask is built from layer names.
            int floor = UnityEngine.LayerMask.GetMask("Environment", "Outdoors");
            // The ray starts 1 m above the point, so a point slightly below the floor still finds
            // it, and it searches 30 m down.
            if (Physics.Raycast(pos + Vector3.up * 1f, Vector3.down, out var floorHit, 30f, floor, QueryTriggerInteraction.Ignore))
                pos = floorHit.point;
            else
                pos += Vector3.down * 1.5f;

            // Facing -fwd turns the enemy back toward the camera.
            GameObject copy = UnityEngine.Object.Instantiate(template.gameObject, pos, Quaternion.LookRotation(-fwd, Vector3.up));
            copy.name = "UltraRT bench " + type;
            // Activated because the template may have been an inactive enemy.
            copy.SetActive(true);
            // Recorded under the untrimmed request, which is the key the early-return check looks
            // up.
            _benchEnemies[requested] = copy;
            Log?.LogInfo($"Effect spawner: enemy '{type}' (a copy of '{template.name}') at ({pos.x:F1}, {pos.y:F1}, {pos.z:F1})");

            // Only the first copy of each type has its renderers logged.
            if (_dumped.Add(type.ToLowerInvariant())) LogRenderers(copy);
        }

        /// Logs what each renderer of a spawned enemy draws with: mesh, bounds
        /// and materials.
        static void LogRenderers(GameObject go)
        {
            // A failure while dumping renderers only writes a warning, so it never undoes the
            // spawn.
            try
            {
                Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
                for (int i = 0; i < rs.Length; i++)
                {
                    Renderer rend = rs[i];
                    var sb = new System.Text.StringBuilder();
                    sb.Append($"Enemy renderer: {rend.GetType().Name} '{GameControl.PathOf(rend.transform)}' layer {rend.gameObject.layer} active {rend.gameObject.activeInHierarchy} enabled {rend.enabled}");

                    // Takes the mesh from a SkinnedMeshRenderer, or else from a MeshFilter on the
                    // same object.
                    Mesh mesh = rend is SkinnedMeshRenderer smr ? smr.sharedMesh : rend.GetComponent<MeshFilter>()?.sharedMesh;
                    if (mesh != null)
                        sb.Append($" mesh '{mesh.name}' {mesh.vertexCount} v, colors {(mesh.isReadable ? mesh.colors32.Length.ToString() : "unreadable")}, sub {mesh.subMeshCount}");
                    sb.Append($" bounds {rend.bounds.size:F1}");

                    Material[] mats = rend.sharedMaterials;
                    for (int j = 0; j < mats.Length; j++)
                    {
                        Material m = mats[j];
                        if (m == null)
                        {
                            sb.Append(" | null");
                            continue;
                        }

                        // Missing float properties print NaN and missing colour properties print
                        // "-", so one line layout serves every shader.
                        float F(string n) => !m.HasProperty(n) ? float.NaN : m.GetFloat(n);
                        string C(string n) => m.HasProperty(n) ? m.GetColor(n).ToString("F2") : "-";
                        sb.Append($" | mat '{m.name}' shader '{(m.shader != null ? m.shader.name : "-")}' q {m.renderQueue} src {F("_SrcBlend")} dst {F("_DstBlend")} blendMode {F("_BlendMode")} zw {F("_ZWrite")} " +
                            $"col {C("_Color")} tint {C("_TintColor")} em {C("_EmissiveColor")} emI {F("_EmissiveIntensity")} tex '{(m.HasProperty("_MainTex") && m.mainTexture != null ? m.mainTexture.name : "-")}' " +
                            $"kw [{string.Join(" ", m.shaderKeywords)}] tag '{m.GetTag("RenderType", false)}'");
                    }

                    Log?.LogInfo(sb.ToString());
                }
            }
            catch (Exception e) { Log?.LogWarning("Enemy renderer dump failed: " + e.Message); }
        }

        /// <summary>
        /// A hidden template light, built once and cloned for each flash or blast.
        /// </summary>
        static GameObject _lightTemplate;

        /// A short point light with a fade of its own, for flashes and blasts.
        static void SpawnLight(Vector3 pos, Color color, float peak, float range, float rise, float fall)
        {
            // Built on first use and kept across scene loads by DontDestroyOnLoad.
            if (_lightTemplate == null)
            {
                _lightTemplate = new GameObject("UltraRT bench light");
                _lightTemplate.SetActive(false);   // the copy must wake itself, not Awake empty here
                UnityEngine.Object.DontDestroyOnLoad(_lightTemplate);
                var l = _lightTemplate.AddComponent<Light>();
                l.type = LightType.Point;
                l.shadows = LightShadows.None;
                _lightTemplate.AddComponent<BenchLightFade>();
            }

            // The clone starts inactive like its template, so it can be configured before any of
            // its code runs.
            GameObject go = UnityEngine.Object.Instantiate(_lightTemplate, pos, Quaternion.identity);
            Light light = go.GetComponent<Light>();
            light.color = color;
            light.range = range;
            // With a rise time the light starts dark and ramps up; without one it starts at its
            // peak.
            light.intensity = rise > 0f ? 0f : peak;

            BenchLightFade fade = go.GetComponent<BenchLightFade>();
            // BenchLightFade receives its values before the copy is switched on in the next step.
            fade.Peak = peak; fade.Rise = rise; fade.Fall = fall;
            // Activation wakes the light and its fade, which then run on their own.
            go.SetActive(true);
        }
    }
}
