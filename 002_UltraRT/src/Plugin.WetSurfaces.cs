/*
 * Feeds the ray tracing shader the data it needs for wet surfaces: a fresh-blood mask and its
 * parameters, global rain and puddle vectors, and a bounded list of water ripple rings. Splash and
 * wake events and spawned objects carrying explosions are filtered by the water impulse settings
 * and camera distance. They are then placed on a water surface found through the proxies and
 * turned into ring amplitude, speed, wavelength and decay. AddWaterRing is the single entry into
 * the shared ring array and its count. LoadWetShaders must create the blood helper before
 * BindBloodWet can render its mask into the shared command buffer.
 */
using System;
using UnityEngine;
using UnityEngine.Experimental.Rendering;

namespace UltraRT
{
        // ============ Wet surfaces ============
        //   1. Blood: BloodWet renders the fresh stains into a mask that the ray tracing
        //      shader uses to make them look wet.
        //   2. Rain: while it rains, global shader vectors switch on wetness and puddles.
        //   3. Ripples: splashes, wakes and explosions on water add decaying rings to a
        //      fixed list that the shader reads.

    public partial class Plugin
    {
        // --- Water ripples ---
        private void WaterRingFromSplash(WaterSplashHooks.Event e, Vector3 cam, float now)
        {
            WaterImpulseSettings settings = _waterImpulseSettings;
            // Wakes and splashes have separate toggles, so either kind can be switched off alone.
            if (e.Wake ? !settings.wakes : !settings.splashes) return;
            if (e.Enemy && !settings.enemies) return;
            if ((e.Position - cam).sqrMagnitude > settings.maxDistance * settings.maxDistance) return;

            // Size is clamped, then mapped to a scale: size 1 gives 0.4, size 5 clamps to 4 and
            // gives 1.6, clamped to 1.2.
            float size = Mathf.Clamp(e.Size, 0.2f, 4f);
            float scale = Mathf.Clamp(size / 2.5f, 0.3f, 1.2f);
            // Where the water is; a wake without a known surface rides at its own height,
            // anything else without water makes no ring.
            float pondY;
            // The search radius is fixed for wakes but grows with splash size. NaN marks a splash
            // that has no water under it.
            if (!_proxies.WaterSurfaceAt(e.Position, e.Wake ? 1.5f : size + 2f, 1f, out pondY))
                pondY = e.Wake ? e.Position.y : float.NaN;
            if (float.IsNaN(pondY)) return;
            Vector2 groundVelocity = new Vector2(e.Velocity.x, e.Velocity.z);
            float speed = groundVelocity.magnitude;

            if (e.Wake)
            {
                // A wake: a thin, slow ring that grows a little with speed, weaker for enemies.
                float amp = Mathf.Clamp(0.025f + 0.003f * speed, 0.025f, 0.09f) * scale * (e.Enemy ? 0.7f : 1f);
                AddWaterRing(e.Position.x, e.Position.z, pondY, now, amp, 1.5f, 0.5f, 0.9f, cam, null);
                return;
            }

            // A body fell in: a ring that grows with the fall speed, with a floor for big splashes.
            float fallSpeed = Mathf.Abs(e.Velocity.y) + 0.25f * speed;
            float circleAmp = Mathf.Clamp(0.05f + 0.006f * fallSpeed, 0.05f, 0.24f) * scale;
            if (e.Big) circleAmp = Mathf.Max(circleAmp, 0.2f * scale);
            // The lower bound lifts the smallest size (0.2 gives 0.424) to 0.45. Size 4 gives
            // 0.88.
            float lineAmp = Mathf.Clamp(0.4f + 0.12f * size, 0.45f, 0.9f);
            AddWaterRing(e.Position.x, e.Position.z, pondY, now, circleAmp, Mathf.Min(1.8f + 0.02f * fallSpeed, 2.6f), lineAmp, 1.6f, cam,
                e.Player ? (e.Big ? "big splash (V1)" : "splash (V1)") : (e.Enemy ? "splash (enemy)" : "splash"));
        }

        private void WaterImpulseOnSpawn(GameObject go)
        {
            WaterImpulseSettings settings = _waterImpulseSettings;
            if (settings.impulses <= 0f || !settings.explosions || _proxies == null || _camera == null || go == null) return;
            // Inactive children count too. The shared list is refilled here and cleared after the
            // scan.
            go.GetComponentsInChildren(true, _waterExplosions);
            if (_waterExplosions.Count == 0) return;
            float size = 0f;
            foreach (var explosion in _waterExplosions)
                if (explosion != null) size = Mathf.Max(size, explosion.maxSize);
            _waterExplosions.Clear();
            if (size <= 0f) return;
            Vector3 position = go.transform.position;
            Vector3 cam = _camera.transform.position;
            if ((position - cam).sqrMagnitude > settings.maxDistance * settings.maxDistance) return;
            float pondY;
            if (!_proxies.WaterSurfaceAt(position, 4.5f, Mathf.Min(size, 6f), out pondY)) return;
            // An explosion on the surface keeps full strength. At 2.25 m away it keeps 0.7, and at
            // 4.5 m or more it keeps 0.4.
            float dampen = 1f - 0.6f * Mathf.Clamp01(Mathf.Abs(position.y - pondY) / 4.5f);
            // Size 8 gives 0.12 + 0.12 = 0.24 before dampening.
            float amp = Mathf.Clamp(0.12f + 0.015f * size, 0.12f, 0.3f) * dampen;
            AddWaterRing(position.x, position.z, pondY, Time.time, amp,
                2.8f, Mathf.Clamp(0.6f + 0.06f * size, 0.7f, 1.4f), 2.2f, cam,
                FormattableString.Invariant($"explosion '{go.name}' size {size:F1}"));
        }

        // Adds a ring to the shader's list. When the list is full, the ring with the least
        // weight (amplitude decayed over time, lowered with distance from the camera) gives
        // way, unless the new ring is the weakest of all.
        private void AddWaterRing(float x, float z, float y, float born, float amp, float speed, float lambda,
            float decay, Vector3 cam, string what)
        {
            // With a test ripple on, the last testRings slots are kept out of the list. If those
            // fill every slot, ringMax is 0 and no ring is added.
            int ringMax = MaxWaterRings - (_waterImpulseSettings.testRipple
                ? Mathf.Clamp(_waterImpulseSettings.testRings, 1, MaxWaterRings) : 0);
            if (ringMax <= 0) return;

            float now = Time.time;
            float Weight(float ringAmp, float ringBorn, float ringDecay, float rx, float rz)
            {
                // Amplitude decays exponentially with age and is divided by 1 + horizontal
                // distance / 30. For example, amp 0.2 at an age equal to its decay gives about
                // 0.074, and at 30 m away that becomes about 0.037.
                return ringAmp * Mathf.Exp(-(now - ringBorn) / ringDecay)
                    / (1f + Mathf.Sqrt((rx - cam.x) * (rx - cam.x) + (rz - cam.z) * (rz - cam.z)) / 30f);
            }
            int index = _waterRingCount;
            if (_waterRingCount >= ringMax)
            {
                // Index -1 stands for the new ring as the weakest. Because the comparison is
                // strict, a tie keeps the existing ring and drops the new one.
                index = -1;
                float weakest = Weight(amp, born, decay, x, z);
                for (int i = 0; i < _waterRingCount; i++)
                {
                    var r = _waterRings[i];
                    float w = Weight(r.Amp, r.Born, r.Decay, r.X, r.Z);
                    if (w < weakest) { weakest = w; index = i; }
                }
                if (index < 0) return;
            }
            else _waterRingCount++;

            // Born is stored as passed in, so callers decide which clock the ring ages from.
            _waterRings[index] = new WaterRing { X = x, Z = z, Y = y, Born = born, Amp = amp, Speed = speed, Lambda = lambda, Decay = decay };
            // The first 20 rings log each time; after that at most one line every 2 s.
            if (what != null && (_waterRingLogs < 20 || Time.realtimeSinceStartup >= _waterRingNextLog))
            {
                _waterRingLogs++;
                // The next-log time moves forward on every log, including the first 20.
                _waterRingNextLog = Time.realtimeSinceStartup + 2f;
                Logger.LogInfo(FormattableString.Invariant($"Water ripples: {what} at ({x:F1}, {y:F2}, {z:F1}) slope {amp:F3}, wavelength {lambda:F2} m, {_waterRingCount} ring(s)"));
            }
        }

        // --- Blood ---
        private void LoadWetShaders(AssetBundle bundle)
        {
            // Any earlier helper is disposed before a reload, and it stays null if the new shader
            // can't be used.
            _bloodWet?.Dispose();
            _bloodWet = null;
            Shader bloodWet = null;
            foreach (var shader in bundle.LoadAllAssets<Shader>())
                if (shader.name == "Hidden/UltraRT/BloodWet") bloodWet = shader;
            if (bloodWet == null || !bloodWet.isSupported)
            {
                Logger.LogWarning("BloodWet shader missing or unsupported: no wet blood");
                return;
            }
            _bloodWet = new BloodWet(Logger, bloodWet);
        }

        private void BindBloodWet(RayTracingShader shader, int traceW = 0, int traceH = 0)
        {
            var settings = _wetSettings;
            bool on = false;
            if (_bloodWet != null && settings.blood && settings.bloodWetness > 0f)
            {
                // Render reports whether a mask was produced. Zero trace sizes are passed on as
                // given.
                try { on = _bloodWet.Render(_cmd, _camera, settings, traceW, traceH); }
                catch (Exception e)
                {
                    Logger.LogWarning("Wet blood failed, switching it off: " + e);
                    settings.blood = false;
                }
            }
            // When the mask is off, a black texture and zero parameters are bound so the shader
            // still gets valid inputs.
            _cmd.SetRayTracingTextureParam(shader, "_BloodWetTex", on ? _bloodWet.Mask : (Texture)Texture2D.blackTexture);
            _cmd.SetRayTracingVectorParam(shader, "_BloodWetParams", on
                ? new Vector4(Mathf.Clamp01(settings.bloodWetness), _guardScale.x, _guardScale.y,
                    Mathf.Clamp01(settings.bloodDarken)) : Vector4.zero);
            // Gloss is bound even when the mask is off.
            _cmd.SetRayTracingVectorParam(shader, "_BloodWetGloss", new Vector4(
                Mathf.Clamp(settings.bloodRoughness, 0.02f, 1f), Mathf.Clamp01(settings.bloodF0),
                Mathf.Clamp01(settings.bloodWeight), 0f));
            if (on && Time.realtimeSinceStartup >= _bloodNextLog)
            {
                // While the mask is on, the stain count is logged at most every 10 s.
                _bloodNextLog = Time.realtimeSinceStartup + 10f;
                Logger.LogInfo($"Wet blood: {_bloodWet.FreshStains} stains still wet");
            }
        }

        private void ParseWetArgs()
        {
            _wetSettings.ParseArgs();
            Logger.LogInfo("Wet surfaces: " + _wetSettings);
        }

        // --- Rain ---
        private void UpdateWet()
        {
            WetSettings settings = _wetSettings;
            // Rain needs both the setting and the runtime rain flag, plus a positive wetness.
            bool rainy = settings.rain && _rainOn && settings.rainWetness > 0f;
            Shader.SetGlobalVector(WetId, rainy ? new Vector4(
                Mathf.Clamp01(settings.rainWetness),
                Mathf.Clamp01(settings.puddles),
                1f / Mathf.Max(0.5f, settings.puddleSize),
                Mathf.Max(0f, settings.ripples)) : Vector4.zero);
            // Soft mode replaces all four puddle and gloss values with a fixed set.
            Shader.SetGlobalVector(Wet2Id, settings.soft ? new Vector4(0.4f, 0.3f, 0.15f, 1f) : new Vector4(
                Mathf.Clamp(settings.puddleEdge, 0.01f, 1f),
                Mathf.Clamp01(settings.puddleMargin),
                Mathf.Clamp01(settings.wetRoughness),
                Mathf.Clamp01(settings.wetWeight)));
            // Only the second component carries data: the ripple tilt, clamped to 0..1.
            Shader.SetGlobalVector(Wet3Id, new Vector4(0f, Mathf.Clamp(settings.rippleTilt, 0f, 1f), 0f, 0f));
        }
    }
}
