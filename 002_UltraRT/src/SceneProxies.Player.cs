/*
 * Handles the player's own body in the proxy scene: finding the player model, counting and boxing
 * its proxies, and driving glow on their materials. FindPlayerModel locates the model root and
 * animator and may force the animator to always animate. RestorePlayerAnimatorCulling undoes that
 * and clears all player, glow and held-item state shared with the rest of the class. Each frame,
 * UpdatePlayerGlow scales body emission and applies cached eye masks. When the current weapon
 * changes, it rebuilds links from non-body proxies to first-person weapon renderers, then mirrors
 * their emission onto per-slot material copies. Replaced copies are retired with a frame number
 * rather than destroyed at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using UnityEngine;

namespace UltraRT
{
    internal sealed partial class SceneProxies
    {
        /// <summary>Puts the orb shells' original materials back.</summary>
        private void RestoreOrbShells()
        {
            // Renderers destroyed since the shells were captured are skipped, but both lists and
            // the flag are cleared either way, so the shell state always ends empty.
            foreach (var c in _orbShells)
                if (c.Renderer != null)
                    c.Renderer.sharedMaterials = c.Original;
            _orbShells.Clear();
            _orbShellRenderers.Clear();
            _orbShellsOn = false;
        }

        // ===== The player's own body =====

        public int PlayerProxiesActive => _playerProxies.Count(d => d.Visible);
        /// <summary>
        /// Counts every proxy, visible or not, so DescribePlayerModel can report active out of
        /// total.
        /// </summary>
        public int PlayerProxiesTotal => _playerProxies.Count;

        /// <summary>Finds the player's model through the game's PlayerAnimations and
        /// logs its renderers.</summary>
        private void FindPlayerModel()
        {
            // Root and animator are cleared first, so a failed search leaves nothing stale.
            // FindPlayerHand is called with null before any early return, and again with the found
            // component at the end.
            _playerModelRoot = null;
            _playerAnimator = null;
            FindPlayerHand(null);
            // With TracePlayerModel off, the method stops here and the root stays null, so
            // IsPlayerModel matches no renderer.
            if (!TracePlayerModel) return;

            // The singleton lookup comes first. If it yields nothing, a scene search that includes
            // inactive objects takes the first PlayerAnimations it returns, in no set order.
            var playerAnimations = MonoSingleton.GetInstance(typeof(PlayerAnimations)) as PlayerAnimations;
            if (playerAnimations == null)
                playerAnimations = UnityEngine.Object.FindObjectsByType<PlayerAnimations>(FindObjectsInactive.Include, FindObjectsSortMode.None)
                    .FirstOrDefault();
            if (playerAnimations == null)
            {
                _log.LogInfo("Player model: no PlayerAnimations in the scene; V1 is not traced");
                return;
            }
            _playerModelRoot = playerAnimations.transform;
            _playerAnimator = playerAnimations.GetComponent<Animator>();

            // Passing true includes inactive children, so the count and the log also cover
            // renderers that are currently hidden.
            var renderers = _playerModelRoot.GetComponentsInChildren<Renderer>(true);
            _log.LogInfo($"Player model: '{GameControlPath(_playerModelRoot)}' active {playerAnimations.gameObject.activeInHierarchy}, " +
                         $"layer {playerAnimations.gameObject.layer}, " +
                         $"animator {(_playerAnimator != null ? $"enabled {_playerAnimator.enabled}, culling {_playerAnimator.cullingMode}, update {_playerAnimator.updateMode}" : "none")}, " +
                         $"{renderers.Length} renderers:");
            // Only the first 40 renderers are logged, each with its material names, shader names
            // and keywords; empty material slots log as "null".
            foreach (var r in renderers.Take(40))
                _log.LogInfo($"  player renderer '{GameControlPath(r.transform)}' {r.GetType().Name} " +
                             $"layer {r.gameObject.layer} active {r.gameObject.activeInHierarchy} " +
                             $"enabled {r.enabled} mats [{string.Join(", ", r.sharedMaterials.Select(m => m == null ? "null" : $"{m.name} ({m.shader?.name}; {string.Join(" ", m.shaderKeywords)})"))}]");

            // Culling is changed only once the animator is known, and the hand search then gets
            // the found component.
            ApplyPlayerAnimatorCulling();
            FindPlayerHand(playerAnimations);
        }

        /// <summary>When enabled, keeps the player's animator animating even while the
        /// model is culled, and remembers the original culling mode.</summary>
        private void ApplyPlayerAnimatorCulling()
        {
            // Nothing is recorded when the option is off or the mode is already AlwaysAnimate, so
            // _playerAnimatorChanged stays false and the restore leaves the mode alone.
            if (_playerAnimator == null || !PlayerAlwaysAnimate || _playerAnimator.cullingMode == AnimatorCullingMode.AlwaysAnimate)
                return;
            // The original mode is saved before it is overwritten, so RestorePlayerAnimatorCulling
            // can put it back.
            _playerAnimatorCulling = _playerAnimator.cullingMode;
            _playerAnimator.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            _playerAnimatorChanged = true;
        }

        private void RestorePlayerAnimatorCulling()
        {
            // Writes the mode back only if this class changed it and the animator still exists;
            // everything after that is reset unconditionally.
            if (_playerAnimatorChanged && _playerAnimator != null)
                _playerAnimator.cullingMode = _playerAnimatorCulling;
            _playerAnimatorChanged = false;
            _playerAnimator = null;
            _playerModelRoot = null;
            _playerProxies.Clear();
            _glowLinks.Clear();
            _glowWeapon = null;
            _glowWeaponSeen = false;
            // -1 means no gain applied yet, so the first ApplyWingGain after a reset sets the gain
            // without logging a change.
            _glowAppliedGain = -1f;
            _playerBody = null;
            _playerBodyVerts = 0;
            _playerLeftHand = null;
            _heldMirrors.Clear();
            _heldItem = null;
            _heldShown = null;
        }

        /// <summary>Is this renderer part of the player's model? Renderers on layer 13
        /// are left out.</summary>
        private bool IsPlayerModel(Renderer r) =>
            _playerModelRoot != null && r.gameObject.layer != 13 && r.transform.IsChildOf(_playerModelRoot);

        /// <summary>A box around the camera grown to hold every visible player proxy
        /// except the body, each padded out. Returns whether any player proxy is
        /// visible.</summary>
        public bool PlayerShadowBox(Vector3 camPos, out Bounds box)
        {
            // The box starts as a cube centred on the camera, reaching PlayerBoxCamera along each
            // axis, so it always holds the camera. With only the body visible, it stays this cube.
            box = new Bounds(camPos, Vector3.one * (2f * PlayerBoxCamera));
            bool any = false;
            foreach (var d in _playerProxies)
            {
                if (!d.Visible || d.Proxy == null) continue;
                any = true;
                // The body proxy counts as present but stays out of the box.
                if (d == _playerBody) continue;
                var b = d.Proxy.bounds;
                // Bounds.Expand grows the full size, so 2 × padding moves each face out by
                // padding. For example, a padding of 0.5 adds 1 to each dimension.
                b.Expand(2f * PlayerBoxPadding);
                box.Encapsulate(b);
            }
            // Also true when the body is the only visible proxy, even though it added nothing to
            // the box.
            return any;
        }

        /// <summary>
        /// Builds one diagnostic line, with every position given relative to the camera. Only
        /// visible skinned proxies that have a root are listed.
        /// </summary>
        public string DescribePlayerModel(Vector3 camPos)
        {
            var sb = new StringBuilder();
            sb.Append($"Player model: {PlayerProxiesActive}/{PlayerProxiesTotal} proxies in the RTAS");
            if (_playerAnimator != null)
            {
                // Reads layer 0 only; the state is reported as its short name hash, not a name.
                var st = _playerAnimator.GetCurrentAnimatorStateInfo(0);
                sb.Append($"; animator enabled {_playerAnimator.isActiveAndEnabled}, " +
                          $"culling {_playerAnimator.cullingMode}, state {st.shortNameHash} t {st.normalizedTime:F2}");
            }
            foreach (var d in _playerProxies)
            {
                if (!d.Visible || d.SkinnedSource == null || d.Root == null) continue;
                var pb = d.Proxy != null ? d.Proxy.bounds : default;
                sb.Append($"; '{d.Source.name}' visible {d.Visible} source isVisible {d.Source.isVisible} " +
                          $"root {d.Root.name} at camera {d.Root.position - camPos:F2}, " +
                          $"proxy bounds centre {pb.center - camPos:F2} size {pb.size:F2} contains camera {pb.Contains(camPos)}");
            }
            return sb.ToString();
        }

        /// <summary>
        /// Logs dynamic renderers whose material names contain "Mirror" or "Terminal"
        /// (case-insensitive), skipping those with the transparent mask.
        /// </summary>
        private void LogMirrorSurfaces()
        {
            int logged = 0;
            foreach (var d in _dynamic)
            {
                if (d.Source == null || d.Mask == TransparentMask) continue;
                var tex = d.Source.sharedMaterials.FirstOrDefault(m => m != null &&
                          (m.name.IndexOf("Mirror", StringComparison.OrdinalIgnoreCase) >= 0 ||
                           m.name.IndexOf("Terminal", StringComparison.OrdinalIgnoreCase) >= 0));
                if (tex == null) continue;
                // At most 16 surfaces are logged.
                if (logged++ >= 16) break;
                var b = d.Source.bounds;
                _log.LogInfo($"Mirror surface '{GameControlPath(d.Source.transform)}' material '{tex.name}' " +
                             $"layer {d.SourceObject.layer} active {d.SourceObject.activeInHierarchy} " +
                             $"bounds centre {b.center:F2} size {b.size:F2} forward {d.SourceTransform.forward:F2} mask 0x{d.Mask:X2}");
            }
        }

        // ===== Weapon glow =====
        //
        // The glow follows the current first-person weapon renderer by renderer: each
        // linked proxy slot gets a copy of its proxy material whose emission tracks the
        // first-person material and property block, scaled by the weapon glow gain.

        public void UpdatePlayerGlow()
        {
            // Without player proxies, nothing runs, not even the body emission gain.
            if (_playerProxies.Count == 0) return;
            ApplyWingGain();
            GameObject weapon = null;
            // With PlayerWeaponGlow at zero or below, weapon stays null, which tears down any
            // existing links below.
            if (PlayerWeaponGlow > 0f)
            {
                var guns = MonoSingleton.GetInstance(typeof(GunControl)) as GunControl;
                if (guns != null) weapon = guns.currentWeapon;
            }
            // The object casts compare references, so switching from weapon A to B triggers a
            // rebuild. The second test uses Unity's null check, which catches the same weapon
            // having been destroyed. The links are then cleared, and because the destroyed weapon
            // counts as null, none are rebuilt.
            if ((object)weapon != (object)_glowWeapon || (weapon == null) != !_glowWeaponSeen)
            {
                ClearWeaponGlow();
                _glowWeapon = weapon;
                _glowWeaponSeen = weapon != null;
                if (weapon != null) BuildWeaponGlow(weapon);
            }
            // Runs every frame for each link, whether or not a rebuild just happened.
            for (int i = 0; i < _glowLinks.Count; i++)
                UpdateWeaponGlow(_glowLinks[i]);
        }

        private void ApplyWingGain()
        {
            if (_playerBody == null || _playerBody.Source == null) return;
            // A negative gain clamps to 0, which turns body emission off rather than inverting it.
            float mul = Mathf.Max(0f, PlayerEmissionGain);
            // Fills the reused list instead of allocating a new array each frame.
            _playerBody.Source.GetSharedMaterials(_glowMats);
            foreach (var src in _glowMats)
            {
                // Body materials without emission may still carry a glowing eye.
                if (src != null && !src.IsKeywordEnabled("EMISSIVE")) ApplyEyeGlow(src);
                // Only emissive source materials with an intensity property and a cached proxy
                // material are scaled.
                if (src == null || !src.IsKeywordEnabled("EMISSIVE") || !src.HasProperty(IdEmIntensityG)) continue;
                if (!_playerMaterialCache.TryGetValue(src, out var proxy) || proxy == null) continue;
                // For example, a source intensity of 2 with gain 1.5 gives 3 on the proxy. A zero
                // source intensity is floored to 0.0001, so the proxy still scales with the gain.
                float tex = Mathf.Max(src.GetFloat(IdEmIntensityG), 0.0001f);
                float want = tex * mul;
                // Written only when the value differs, so a steady gain costs no material writes.
                if (proxy.GetFloat(IdEmIntensityG) != want) proxy.SetFloat(IdEmIntensityG, want);
            }
            // Logs only a real change; the -1 after a reset suppresses the first entry.
            if (mul != _glowAppliedGain && _glowAppliedGain >= 0f)
                _log.LogInfo($"V1 glow: body emission x{mul:F2}");
            _glowAppliedGain = mul;
        }

        /// <summary>Points one body material's proxy at an eye mask built from the
        /// material's main texture, with white emission at the eye glow level. The mask
        /// is built once per material and cached.</summary>
        private void ApplyEyeGlow(Material src)
        {
            // Needs a cached proxy material with an intensity property; otherwise the body
            // material is left as is.
            if (!_playerMaterialCache.TryGetValue(src, out var proxy) || proxy == null || !proxy.HasProperty(IdEmIntensityG)) return;
            // A null result is cached too, so a texture with no lens is probed once until
            // DisposeEyeMasks clears the cache.
            if (!_eyeMasks.TryGetValue(src, out var mask))
                _eyeMasks[src] = mask = BuildEyeMask(src);
            if (mask == null) return;
            float want = Mathf.Max(0f, PlayerEyeGlow);
            // Skipped when the proxy already uses this mask at the current level, so repeated
            // frames do no writes.
            if (proxy.GetFloat(IdEmIntensityG) == want && proxy.GetTexture(IdEmissiveTexG) == (Texture)mask) return;
            proxy.SetTexture(IdEmissiveTexG, mask);
            proxy.SetColor(IdEmColorG, Color.white);
            // Clears the same two flags GlowCompatible reads to decide whether emission samples a
            // mask or the albedo.
            proxy.SetFloat(IdAlbedoEmissiveG, 0f);
            proxy.SetFloat(IdEmissiveMaskG, 0f);
            proxy.SetFloat(IdEmIntensityG, want);
        }

        /// <summary>Builds the lens mask for one body material from its main texture:
        /// the texel colour where it looks like a bright amber lens, black elsewhere.
        /// Returns null when no lens is found or too much of the texture matches.</summary>
        private Texture2D BuildEyeMask(Material src)
        {
            // No main texture means no mask, and that null is then cached by ApplyEyeGlow.
            var tex = Tex2D(src, "_MainTex");
            if (tex == null) return null;
            int w = tex.width, h = tex.height;
            // Textures that are empty, or wider or taller than 4096, are not probed.
            if (w <= 0 || h <= 0 || w > 4096 || h > 4096) return null;
            // Drawing the texture into a temporary render texture and reading it back makes its
            // pixels available even when the source is not CPU-readable.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            // The active render texture is saved so the finally block can restore it on every
            // path.
            var prev = RenderTexture.active;
            Texture2D pixels = null, mask = null;
            try
            {
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                pixels = new Texture2D(w, h, TextureFormat.RGBA32, false, false);
                pixels.ReadPixels(new Rect(0, 0, w, h), 0, 0, false);
                var px = pixels.GetPixels32();
                var o32 = new Color32[px.Length];
                // The bounding box starts inverted, so the first counted texel sets it; n counts
                // texels that qualify as lens.
                int n = 0, minX = w, maxX = -1, minY = h, maxY = -1;
                double SR = 0, SG = 0, SB = 0;
                for (int i = 0; i < px.Length; i++)
                {
                    float r = px[i].r / 255f, g = px[i].g / 255f, b = px[i].b / 255f;
                    // Warm (red and green well above blue) and bright, with soft edges.
                    float weight = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.25f, 0.40f, Mathf.Min(r, g) - b))
                                 * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.35f, 0.50f, Mathf.Max(r, g)));
                    // Each output texel is the source colour scaled by its weight, with full
                    // alpha. For example, (0.9, 0.6, 0.1) gets weight 1 and stays as is. (0.6,
                    // 0.5, 0.2) gives min(r,g) − b = 0.3, InverseLerp 0.33, SmoothStep 0.26, so it
                    // is dimmed to about a quarter.
                    o32[i] = new Color32((byte)(px[i].r * weight), (byte)(px[i].g * weight), (byte)(px[i].b * weight), 255);
                    // Only texels weighted 0.5 or more count toward n, the box and the mean
                    // colour; weaker ones still appear, dimmed, in the mask.
                    if (weight >= 0.5f)
                    {
                        n++;
                        // Rows are w texels long, so index i maps to column i % w and row i / w.
                        int x = i % w, y = i / w;
                        minX = Mathf.Min(minX, x); maxX = Mathf.Max(maxX, x);
                        minY = Mathf.Min(minY, y); maxY = Mathf.Max(maxY, y);
                        SR += r; SG += g; SB += b;
                    }
                }
                float share = (float)n / px.Length;
                // The n > 0 guard avoids dividing by zero; this text is only used in the log
                // lines.
                string where = n > 0 ? $"uv ({(float)minX / w:F3}, {(float)minY / h:F3})..({(float)(maxX + 1) / w:F3}, {(float)(maxY + 1) / h:F3}), mean colour ({SR / n:F2}, {SG / n:F2}, {SB / n:F2})" : "";
                // Rejects textures with no lens, or with more than 4% of texels matching. On a
                // 512×512 texture, that limit is about 10,486 texels.
                if (n == 0 || share > 0.04f)
                {
                    _log.LogInfo($"V1 eye glow: '{src.name}' texture '{tex.name}' {w}x{h}: {n} lens texels ({share * 100f:F2} %) {where}: {(n == 0 ? "none" : "too many for a lens")}, not glowing");
                    return null;
                }
                var outTex = new Texture2D(w, h, TextureFormat.RGBA32, false, false)
                {
                    name = $"{src.name} eye [UltraRT]"
                };
                // Point filtering keeps mask edges exactly on texel boundaries; the texture is
                // hidden and never saved with the scene.
                outTex.filterMode = FilterMode.Point;
                outTex.wrapMode = TextureWrapMode.Repeat;
                outTex.hideFlags = HideFlags.HideAndDontSave;
                mask = outTex;
                mask.SetPixels32(o32);
                // The false argument skips mipmap generation.
                mask.Apply(false, true); // read-only
                _log.LogInfo($"V1 eye glow: '{src.name}' texture '{tex.name}' {w}x{h}: {n} lens texels ({share * 100f:F2} %) {where}, x{PlayerEyeGlow:F2}");
                return mask;
            }
            catch (Exception ex)
            {
                _log.LogWarning($"V1 eye glow: '{src.name}': {ex.Message}");
                // mask is only assigned just before the successful return, so this destroys
                // nothing unless a failure came after that.
                if (mask != null) UnityEngine.Object.Destroy(mask);
                return null;
            }
            finally
            {
                // Runs on success, rejection and failure alike: it restores the active render
                // texture, releases the temporary one and destroys the readback copy.
                RenderTexture.active = prev;
                RenderTexture.ReleaseTemporary(rt);
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
            }
        }

        /// <summary>Destroys every mask built by BuildEyeMask so a re-probe builds fresh ones.</summary>
        private void DisposeEyeMasks()
        {
            // Clears the cached null entries as well, so textures that showed no lens are probed
            // again too.
            foreach (var m in _eyeMasks.Values)
                if (m != null) UnityEngine.Object.Destroy(m);
            _eyeMasks.Clear();
        }

        private void BuildWeaponGlow(GameObject weapon)
        {
            // Includes inactive children, so renderers of the weapon that are currently hidden can
            // still be paired.
            var pairs = weapon.GetComponentsInChildren<Renderer>(true);
            var log = new List<string>();
            foreach (var d in _playerProxies)
            {
                if (d == _playerBody) continue;
                if (d.Source == null || d.Proxy == null) continue;
                // Pair by name, preferring a renderer whose parent has the same name too.
                Renderer fpr = null;
                int best = 0;
                foreach (var r in pairs)
                {
                    if (r == null || r.name != d.Source.name) continue;
                    // A name match scores 1, or 2 if the parent names also match. Only a strictly
                    // higher score replaces the pick, so among ties the first renderer found wins.
                    int score = 1 + (r.transform.parent != null && d.SourceTransform.parent != null &&
                                     r.transform.parent.name == d.SourceTransform.parent.name ? 1 : 0);
                    if (score > best) { fpr = r; best = score; }
                }
                // A proxy with no same-named renderer in the weapon gets no link and no glow.
                if (fpr == null) continue;

                d.Source.GetSharedMaterials(_glowMats);
                fpr.GetSharedMaterials(_glowFpMats);
                // Per slot: first try the first-person material in the same slot, then
                // any compatible first-person material.
                var fpUsed = new int[_glowMats.Count];
                for (int m = 0; m < fpUsed.Length; m++)
                {
                    fpUsed[m] = -1;
                    var tpm = _glowMats[m];
                    // Pass 0 tries only the same slot index; pass 1 scans every first-person slot
                    // in order. One first-person material may serve several slots. Reasons are
                    // logged only from pass 0.
                    for (int s = 0; s < 2 && fpUsed[m] < 0; s++)
                    {
                        for (int r2 = 0; r2 < _glowFpMats.Count; r2++)
                        {
                            if (s == 0 && r2 != m) continue;
                            var fpm = _glowFpMats[r2];
                            if (!GlowCompatible(tpm, fpm, out var why))
                            {
                                if (s == 0)
                                    log.Add($"'{d.Source.name}' slot {m} '{tpm?.name}' -> '{fpm?.name}': {why}");
                                continue;
                            }
                            fpUsed[m] = r2;
                            break;
                        }
                    }
                    // A slot left at -1 still belongs to the link; UpdateWeaponGlow then treats it
                    // as non-emissive.
                    if (fpUsed[m] >= 0)
                        log.Add($"'{d.Source.name}' slot {m} '{tpm?.name}' glows as '{GameControlPath(fpr.transform)}' '{_glowFpMats[fpUsed[m]]?.name}'");
                }
                // The arrays are sized to the world material count at build time; UpdateWeaponGlow
                // walks only up to the smaller of this and the current count.
                _glowLinks.Add(new WeaponGlowLink
                {
                    D = d,
                    Fp = fpr,
                    FpSlot = fpUsed,
                    MadeFrom = new Material[fpUsed.Length],
                    Glow = new Material[fpUsed.Length],
                    LastColor = new Color[fpUsed.Length],
                    LastIntensity = new float[fpUsed.Length]
                });
            }
            // At most 16 pairing notes are joined into the log line.
            _log.LogInfo($"V1 weapon glow: '{weapon.name}' {_glowLinks.Count} linked renderer(s)" +
                         (log.Count > 0 ? ": " + string.Join("; ", log.Take(16)) : ""));
        }

        private static bool GlowCompatible(Material tp, Material fp, out string why)
        {
            why = null;
            // Failures return a short reason that BuildWeaponGlow puts into its log.
            if (tp == null || fp == null) { why = "no material"; return false; }
            if (!fp.IsKeywordEnabled("EMISSIVE") || !fp.HasProperty(IdEmColorG))
            {
                why = "viewmodel not emissive";
                return false;
            }
            // Where the emission samples a mask or the albedo, the main textures must match.
            bool mfp = fp.HasProperty(IdEmissiveMaskG) && fp.GetFloat(IdEmissiveMaskG) > 0.5f;
            bool afp = fp.IsKeywordEnabled("_USEALBEDOASEMISSIVE_ON") || (fp.HasProperty(IdAlbedoEmissiveG) && fp.GetFloat(IdAlbedoEmissiveG) > 0.5f);
            var tm = tp.HasProperty(IdMainTexG) ? tp.GetTexture(IdMainTexG) : null;
            var fm = fp.HasProperty(IdMainTexG) ? fp.GetTexture(IdMainTexG) : null;
            if ((mfp || afp) && tm != fm) { why = $"main texture '{tm?.name}' vs '{fm?.name}'"; return false; }
            // Without a mask or albedo, a first-person emissive texture lets differing main
            // textures pass. Plain emission, with no texture at all, still requires matching ones.
            if (!mfp && !afp && !(fp.HasProperty(IdEmissiveTexG) && fp.GetTexture(IdEmissiveTexG) != null) && tm != fm)
            {
                why = "untextured emission on another texture";
                return false;
            }
            return true;
        }

        /// <summary>The ID mask texture of a Custom Colors material, or null when the
        /// material does not use custom colours.</summary>
        private Texture CustomColorMask(Material src)
        {
            // Both the keyword and the property must be present; otherwise the slot is not treated
            // as custom coloured.
            if (src == null || !src.IsKeywordEnabled("CUSTOM_COLORS") || !src.HasProperty(IdIdTexG)) return null;
            return Tex2D(src, "_IDTex");
        }

        private void UpdateWeaponGlow(WeaponGlowLink l)
        {
            var d = l.D;
            // Links whose renderers are gone are skipped, and invisible proxies keep their last
            // glow state untouched.
            if (d.Source == null || d.Proxy == null || l.Fp == null) return;
            if (!d.Visible) return;

            d.Source.GetSharedMaterials(_glowMats);
            l.Fp.GetSharedMaterials(_glowFpMats);
            // Emission is read from the first-person renderer's property block.
            l.Fp.GetPropertyBlock(_glowBlock);
            // The world renderer's block is fetched lazily, only when some slot needs custom
            // colours.
            bool tpBlockLoaded = false;
            // The proxy's material array is fetched at most once per call and written back
            // whenever a slot's entry changes.
            Material[] mats = null;
            for (int i = 0; i < l.FpSlot.Length && i < _glowMats.Count; i++)
            {
                var src = _glowMats[i];
                if (src == null) continue;
                int fs = l.FpSlot[i];
                // A slot index of -1, or one beyond the current first-person materials, gives no
                // viewmodel material, so the slot counts as non-emissive.
                var fp = fs >= 0 && fs < _glowFpMats.Count ? _glowFpMats[fs] : null;
                bool emissive = fp != null && fp.IsKeywordEnabled("EMISSIVE");
                // A Custom Colors material is worth a copy even without emission.
                var idTex = CustomColorMask(src);
                if (!emissive && idTex == null)
                {
                    // The slot lost its emission: retire the glow copy.
                    if (l.Glow[i] != null)
                    {
                        if (mats == null) mats = d.Proxy.sharedMaterials;
                        // The plain proxy material is put back only if the proxy still shows this
                        // copy.
                        if (i < mats.Length && mats[i] == l.Glow[i])
                        {
                            mats[i] = PlayerProxyOrDisabled(src);
                            d.Proxy.sharedMaterials = mats;
                        }
                        RetireGlow(l.Glow[i]);
                        l.Glow[i] = null;
                        l.MadeFrom[i] = null;
                    }
                    continue;
                }
                var orig = PlayerProxyOrDisabled(src);
                // Slots mapped to the disabled material never get a glow copy.
                if (orig == _disabledMaterial) continue;
                if (mats == null) mats = d.Proxy.sharedMaterials;
                // Skips slots the proxy does not have when it holds fewer materials than its
                // source.
                if (i >= mats.Length) continue;
                var glow = l.Glow[i];
                // Follow the renderer's current material: when it changes, the copy is
                // retired and a new one made.
                bool refresh = glow == null || l.MadeFrom[i] != src;
                if (refresh)
                {
                    RetireGlow(glow);
                    glow = new Material(orig) { name = $"{orig.name} (V1 glow)" };
                    _ownMaterials.Add(glow);
                    // The copy inherits its original's two-sided status.
                    if (IsTwoSided(orig)) _twoSidedProxies.Add(glow);
                    l.Glow[i] = glow;
                    l.MadeFrom[i] = src;
                }
                // The proxy's properties are copied again every 16 frames.
                if (refresh || (Time.frameCount & 15) == 0)
                {
                    // Copying resets emission and custom colour values, so the flags and textures
                    // are set again straight after. Setting LastIntensity to -1 forces the colour
                    // and intensity below to be rewritten.
                    glow.CopyPropertiesFromMaterial(orig);
                    if (emissive)
                    {
                        bool mfp = fp.HasProperty(IdEmissiveMaskG) && fp.GetFloat(IdEmissiveMaskG) > 0.5f;
                        bool afp = fp.IsKeywordEnabled("_USEALBEDOASEMISSIVE_ON") || (fp.HasProperty(IdAlbedoEmissiveG) && fp.GetFloat(IdAlbedoEmissiveG) > 0.5f);
                        glow.SetFloat(IdEmissiveMaskG, mfp ? 1f : 0f);
                        glow.SetFloat(IdAlbedoEmissiveG, afp ? 1f : 0f);
                        var efp = fp.HasProperty(IdEmissiveTexG) ? Tex2D(fp, "_EmissiveTex") : null;
                        // When the viewmodel has no emissive texture, Texture2D.whiteTexture is
                        // set instead.
                        glow.SetTexture(IdEmissiveTexG, efp != null ? efp : Texture2D.whiteTexture);
                    }
                    glow.SetFloat(IdCustomColorsG, idTex != null ? 1f : 0f);
                    if (idTex != null) glow.SetTexture(IdIdTexG, idTex);
                    l.LastIntensity[i] = -1f;
                }
                // The array is written back only when the slot actually changes.
                if (mats[i] != glow)
                {
                    mats[i] = glow;
                    d.Proxy.sharedMaterials = mats;
                }
                // Custom colours come from the world renderer's block first, then the
                // first-person block, then the material.
                if (idTex != null)
                {
                    if (!tpBlockLoaded)
                    {
                        d.Source.GetPropertyBlock(_glowTpBlock);
                        tpBlockLoaded = true;
                    }
                    // Each colour is taken from the world block, then the first-person block, then
                    // the material, defaulting to white. Only differing values are written.
                    foreach (var id in IdCustomG)
                    {
                        var col = _glowTpBlock.HasColor(id) ? _glowTpBlock.GetColor(id)
                                : _glowBlock.HasColor(id) ? _glowBlock.GetColor(id)
                                : src.HasProperty(id) ? src.GetColor(id) : Color.white;
                        if (glow.GetColor(id) != col) glow.SetColor(id, col);
                    }
                }
                if (!emissive)
                {
                    // Slots kept only for custom colours hold an intensity of 0, written once and
                    // then remembered.
                    if (l.LastIntensity[i] != 0f) { glow.SetFloat(IdEmIntensityG, 0f); l.LastIntensity[i] = 0f; }
                    continue;
                }
                Color emM;
                float emI;
                // The block may hold the colour as a colour or as a vector; otherwise the
                // material's own colour is used.
                if (_glowBlock.HasColor(IdEmColorG)) emM = _glowBlock.GetColor(IdEmColorG);
                else if (_glowBlock.HasVector(IdEmColorG)) emM = _glowBlock.GetVector(IdEmColorG);
                else emM = fp.GetColor(IdEmColorG);
                emI = _glowBlock.HasFloat(IdEmIntensityG) ? _glowBlock.GetFloat(IdEmIntensityG)
                    : fp.HasProperty(IdEmIntensityG) ? fp.GetFloat(IdEmIntensityG) : 1f;
                // For example, a block intensity of 3 with PlayerWeaponGlow 0.5 gives 1.5.
                // Negative values on either side clamp to 0.
                emI = Mathf.Max(emI, 0f) * Mathf.Max(PlayerWeaponGlow, 0f);
                if (emM != l.LastColor[i] || emI != l.LastIntensity[i])
                {
                    glow.SetColor(IdEmColorG, emM);
                    // The material gets at least 0.0001, but the cache keeps the unfloored value,
                    // so a steady zero is not rewritten every frame.
                    glow.SetFloat(IdEmIntensityG, Mathf.Max(emI, 0.0001f));
                    l.LastColor[i] = emM;
                    l.LastIntensity[i] = emI;
                }
            }
        }

        /// <summary>A glow copy is not destroyed on the spot: it is handed to the
        /// retired materials with the current frame number.</summary>
        private void RetireGlow(Material g)
        {
            // Only copies this class still owns are retired. A second call for the same copy finds
            // it already removed and does nothing.
            if (g == null || !_ownMaterials.Remove(g)) return;
            _retiredMaterials.Add((g, Time.frameCount));
        }

        private void ClearWeaponGlow()
        {
            foreach (var l in _glowLinks)
            {
                var d = l.D;
                if (d.Source == null || d.Proxy == null) continue;
                // Slots still showing a glow copy go back to the proxy of the material it was made
                // from, or to the disabled material.
                var mats = d.Proxy.sharedMaterials;
                bool v = false;
                for (int i = 0; i < mats.Length && i < l.Glow.Length; i++)
                    if (l.Glow[i] != null && mats[i] == l.Glow[i])
                    {
                        mats[i] = l.MadeFrom[i] != null ? PlayerProxyOrDisabled(l.MadeFrom[i]) : _disabledMaterial;
                        v = true;
                    }
                if (v) d.Proxy.sharedMaterials = mats;
                // Every copy in the link is retired, including ones no longer on the proxy.
                foreach (var g in l.Glow) RetireGlow(g);
            }
            _glowLinks.Clear();
            // With the weapon forgotten, the next UpdatePlayerGlow sees a change and rebuilds for
            // whatever weapon is current.
            _glowWeapon = null;
            _glowWeaponSeen = false;
        }
    }
}
