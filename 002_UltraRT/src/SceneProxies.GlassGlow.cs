/*
 * Keeps ray-traced proxies in step with the scene: it logs and refreshes vertex-displacement
 * proxies, gathers traced submeshes for callers, marks glass and emitter glow on proxy materials,
 * and shows a copy of the player's held item under the hand. Displacement parameters are rebuilt
 * from the source renderer's materials and property block, then sent to the GPU only when they
 * differ from the last upload. The Collect methods return the current dynamic proxy count, so a
 * caller can pass it back as `from` and scan only proxies added since. Glow is first set when
 * proxies are made, and SyncEmitterGlow reapplies it to cached, atlas and per-path proxy
 * materials. UpdateHeldItem builds a mirror for each held item once, caches it per item, and
 * places the current one on every call.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        void LogDisplacementInventory()
        {
            // Nothing is logged when no proxy was displaced, skipped or failed.
            if (_displaced.Count + DisplacedStaticSkipped + DisplacedSkinnedSkipped + DisplacedFailed == 0) return;
            // Proxies are counted by mask; "other" covers every mask that is not the geometry,
            // transparent or lava mask.
            _log.LogInfo($"Vertex displacement: {_displaced.Count} displaced proxies ({_displaced.Sum(x => x.Vertices)} vertices; " +
                         $"{_displaced.Count(x => x.Entry.Mask == GeometryMask)} geometry, {_displaced.Count(x => x.Entry.Mask == TransparentMask)} water/glass, " +
                         $"{_displaced.Count(x => x.Entry.Mask == LavaMask)} lava, {_displaced.Count(x => x.Entry.Mask != GeometryMask && x.Entry.Mask != TransparentMask && x.Entry.Mask != LavaMask)} other), " +
                         $"{DisplacedStaticSkipped} static-batched and {DisplacedSkinnedSkipped} skinned renderers keep the rest pose, {DisplacedFailed} failed" +
                         (DisplacementBuild ? "" : " (off: -ultrart-nodisplace)") + (_kDisplace < 0 ? " (Displace.compute missing)" : ""));
        }

        /// <summary>
        /// Reuses the shared _dispMats list and _dispBlock instead of allocating each call. Each
        /// slot's parameters come from FillParams with that slot's material and the renderer's
        /// property block. The noise texture comes from the first slot whose material has
        /// displacement, and the block's texture is preferred over the material's.
        /// </summary>
        void RefreshDisplacedParams(Displaced disp, CommandBuffer cmd)
        {
            var src = disp.Entry.Source;
            src.GetSharedMaterials(_dispMats);
            bool hasBlock = src.HasPropertyBlock();
            if (hasBlock) src.GetPropertyBlock(_dispBlock);
            Texture tex = null;
            for (int s = 0; s < disp.SlotSubmesh.Length; s++)
            {
                int sub = disp.SlotSubmesh[s];
                // A submesh index past the end of the material list gives a null material, which
                // is still passed to FillParams.
                var mat = sub < _dispMats.Count ? _dispMats[sub] : null;
                FillParams(disp, s, mat, hasBlock ? _dispBlock : null);
                // Once a texture is found, later slots do not replace it.
                if (tex == null && HasDisplacement(mat))
                    tex = hasBlock && _dispBlock.HasTexture(PNoiseTex) ? _dispBlock.GetTexture(PNoiseTex) : mat.GetTexture(PNoiseTex);
            }
            disp.Tex = tex;
            disp.Fresh = false;
            bool changed = false;
            // The scan stops at the first difference: ParamData [1,2,3] against ParamUploaded
            // [1,2,4] is found changed at index 2.
            for (int i = 0; i < disp.ParamData.Length && !changed; i++) changed = disp.ParamData[i] != disp.ParamUploaded[i];
            if (!changed) return;
            // The copy is made before the upload, so the next call compares against what was
            // actually sent.
            Array.Copy(disp.ParamData, disp.ParamUploaded, disp.ParamData.Length);
            cmd.SetBufferData(disp.Params, disp.ParamData);
        }

        /// <summary>
        /// Each resource is released and then nulled, and the null checks let this run again on the
        /// same entry without error. The mesh goes through Object.Destroy, which Unity carries out
        /// later in the frame.
        /// </summary>
        static void ReleaseDisplaced(Displaced disp)
        {
            disp.DstVB?.Dispose(); disp.DstVB = null;
            disp.Rest?.Release(); disp.Rest = null;
            disp.Params?.Release(); disp.Params = null;
            if (disp.Dst != null) UnityEngine.Object.Destroy(disp.Dst);
            disp.Dst = null;
        }

        /// <summary>
        /// Releases every entry before clearing the list, so no GPU buffer is left without an
        /// owner.
        /// </summary>
        void DisposeDisplaced()
        {
            foreach (var d in _displaced) ReleaseDisplaced(d);
            _displaced.Clear();
        }

        public int DynamicProxyCount => _dynamic.Count;

        /// <summary>
        /// Part bit 4 excludes a slot, bit 1 marks it two-sided and bit 2 marks it a sky wall.
        /// Combined meshes in FlagsMode pass no streams, strides or indices.
        /// </summary>
        public void CollectStaticSubmeshes(Func<Material, bool> filter, List<TracedSubmesh> output)
        {
            foreach (var combined in _combined.Values)
            {
                if (combined.Slots == null) continue;
                foreach (var slot in combined.Slots)
                {
                    if (slot == null || (slot.Part & 4) != 0) continue;
                    if (!filter(slot.Material)) continue;
                    var sl = slot;
                    // Snapshot of the slot's material generation; the Visible closure turns false
                    // once MatGen moves on, so a stale entry drops out rather than being traced
                    // with an old material.
                    int gen = sl.MatGen;
                    output.Add(new TracedSubmesh
                    {
                        Material = sl.Material, Mesh = combined.Mesh, SubMesh = sl.Sub, Space = combined.Root, Owner = combined, Static = true, TwoSided = (sl.Part & 1) != 0,
                        SkyWall = (sl.Part & 2) != 0,
                        Visible = () => sl.VisibleSources > 0 && sl.MatGen == gen,
                        Streams = combined.FlagsMode ? null : combined.Streams, Strides = combined.FlagsMode ? null : combined.Strides,
                        Indices = combined.FlagsMode ? null : combined.Indices
                    });
                }
            }
        }

        /// <summary>
        /// Only skinned proxies are taken; transparent and player proxies are left out. Each added
        /// submesh also appends its SkinnedMeshRenderer to `sources`, so both lists grow in step
        /// during this call. The returned count is the `from` for the next incremental call.
        /// </summary>
        public int CollectSkinnedSubmeshes(Func<Material, bool> filter, int from, List<TracedSubmesh> output, List<SkinnedMeshRenderer> sources)
        {
            // A negative `from` is treated as 0.
            for (int i = Math.Max(0, from); i < _dynamic.Count; i++)
            {
                var p = _dynamic[i];
                if (p.SkinnedProxy == null || p.SkinnedSource == null || p.Mask == TransparentMask || p.Mask == PlayerMask) continue;
                var mesh = p.SkinnedSource.sharedMesh;
                if (mesh == null) continue;
                var mats = p.SkinnedProxy.sharedMaterials;
                // The slot count is the smallest of materials, flags and submeshes: 3 materials, 4
                // flags and 2 submeshes give 2 slots.
                int slots = Math.Min(mats.Length, Math.Min(p.Flags.Length, mesh.subMeshCount));
                for (int slot = 0; slot < slots; slot++)
                {
                    if (p.Flags[slot] == RayTracingSubMeshFlags.Disabled || !filter(mats[slot])) continue;
                    var dp = p;
                    // Space stays null for skinned entries, and their visibility does not check a
                    // material generation.
                    output.Add(new TracedSubmesh
                    {
                        Material = mats[slot], Mesh = mesh, SubMesh = slot, Space = null, Source = p.SourceTransform, Owner = p, Static = false, TwoSided = IsTwoSided(mats[slot]),
                        Visible = () => dp.Visible && dp.Proxy != null
                    });
                    sources.Add(p.SkinnedSource);
                }
            }
            return _dynamic.Count;
        }

        /// <summary>
        /// Same cursor scheme as the skinned pass, but for non-skinned proxies that have a
        /// MeshRenderer with a MeshFilter mesh. Space is the proxy's own transform, and visibility
        /// also requires the proxy's MatGen to be unchanged since collection.
        /// </summary>
        public int CollectDynamicSubmeshes(Func<Material, bool> filter, int from, List<TracedSubmesh> output)
        {
            for (int i = Math.Max(0, from); i < _dynamic.Count; i++)
            {
                var p = _dynamic[i];
                if (p.SkinnedProxy != null || p.Mask == TransparentMask || p.Mask == PlayerMask) continue;
                var mr = p.Proxy as MeshRenderer;
                // A proxy that is not a MeshRenderer yields no mesh and is skipped.
                var mesh = mr != null ? mr.GetComponent<MeshFilter>()?.sharedMesh : null;
                if (mesh == null) continue;
                var mats = mr.sharedMaterials;
                // Unlike the skinned pass, the slot count is not capped by the mesh's submesh
                // count.
                int slots = Math.Min(mats.Length, p.Flags.Length);
                for (int slot = 0; slot < slots; slot++)
                {
                    if (p.Flags[slot] == RayTracingSubMeshFlags.Disabled || !filter(mats[slot])) continue;
                    var dp = p;
                    int gen = p.MatGen;
                    output.Add(new TracedSubmesh
                    {
                        Material = mats[slot], Mesh = mesh, SubMesh = slot, Space = mr.transform, Source = p.SourceTransform, Owner = p, Static = false, TwoSided = IsTwoSided(mats[slot]),
                        SkyWall = IsSkyWall(mats[slot]) || p.Mask == SkyWallMask,
                        Visible = () => dp.Visible && dp.Proxy != null && dp.MatGen == gen
                    });
                }
            }
            return _dynamic.Count;
        }

        /// <summary>
        /// True when any glass counter is above zero.
        /// </summary>
        public bool HasGlass => GlassMaterials + GlassAtlasSlots + GlassTransparentInstances > 0;

        /// <summary>
        /// Vector x is the glass gain, clamped to zero or more and 0 when glass is disabled; y is 1
        /// when the scene has glass; z and w are unused zeros.
        /// </summary>
        public static void SetGlassGlobals(bool sceneHasGlass)
        {
            Shader.SetGlobalVector(IdGlobalGlass, new Vector4(Glass.enabled ? Mathf.Max(0f, Glass.gain) : 0f, sceneHasGlass ? 1f : 0f, 0f, 0f));
        }

        // A material is translucent when its TRANSMISSION keyword is enabled or listed among its shader keywords.
        internal static bool SourceTranslucent(Material m) =>
            m != null && (m.IsKeywordEnabled("TRANSMISSION") || Array.IndexOf(m.shaderKeywords ?? Array.Empty<string>(), "TRANSMISSION") >= 0);

        /// <summary>
        /// The translucent flag is set even when glass is off. The counters go up on every call, so
        /// they count calls rather than distinct materials.
        /// </summary>
        void ApplyTransmit(Material src, Material proxy)
        {
            if (src == null || proxy == null) return;
            bool translucent = SourceTranslucent(src);
            if (translucent) { proxy.SetFloat(IdTranslucent, 1f); TranslucentMaterials++; }
            if (!Glass.enabled) return;
            float t = _classifier.TransmitOf(src);
            // A translucent sheet with no classified transmission gets full transmission: t = 0
            // with TRANSMISSION becomes 1, while t = 0 without it leaves the proxy unchanged.
            if (t <= 0f && translucent) t = 1f;
            if (t <= 0f) return;
            proxy.SetFloat(IdTransmit, t); GlassMaterials++;
            ProbeLit("glass", src, $"transmit {t:0.##}{(translucent ? " (translucent sheet)" : "")}");
        }

        /// <summary>
        /// Proxy materials are judged by their own transmit property; any other material is judged
        /// by the current classifier, and gives false when there is none.
        /// </summary>
        static bool Transmits(Material m)
        {
            if (m == null || !Glass.enabled) return false;
            if (m.shader != null && m.shader.name == "UltraRT/Proxy") return m.HasProperty(IdTransmit) && m.GetFloat(IdTransmit) > 0f;
            return MaterialClassifier.Current != null && MaterialClassifier.Current.TransmitOf(m) > 0f;
        }

        // When any traced slot transmits, clears ClosestHitOnly on every traced slot and returns 1.
        uint GlassShadowBit(RayTracingSubMeshFlags[] flags, Material[] mats)
        {
            // Returns 0 when glass is off or either array is null.
            if (!Glass.enabled || flags == null || mats == null) return 0u;
            bool any = false;
            // The search stops at the shorter array, but the clearing loop below covers every
            // enabled flag.
            for (int i = 0; i < flags.Length && i < mats.Length; i++)
                if (flags[i] != RayTracingSubMeshFlags.Disabled && Transmits(mats[i])) { any = true; break; }
            if (!any) return 0u;
            for (int i = 0; i < flags.Length; i++)
                if (flags[i] != RayTracingSubMeshFlags.Disabled)
                    flags[i] &= ~RayTracingSubMeshFlags.ClosestHitOnly;
            // Counts one transparent instance per call that found a transmitting slot.
            GlassTransparentInstances++;
            return 1u;
        }

        /// <summary>
        /// Builds the one-line glass report from the counters and the glass settings.
        /// </summary>
        string GlassSummary() =>
            $"Stained glass ({Glass}): {GlassMaterials} proxy materials and {GlassAtlasSlots} atlas variants transmit, " +
            $"{GlassTransparentInstances} transparent instances (re)added with the geometry bit; {TranslucentMaterials} translucent sheets (TRANSMISSION)";

        public int GlowMaterials => _glowProxies.Count;
        /// <summary>
        /// Glow comes from the explicit argument, else from EmitterGlowOf, else zero. A material is
        /// taken over only when it is already in _glowProxies or has no emissive intensity of its
        /// own, so authored emission is left alone. Example: g = (3, 2.5) gives intensity 3 and
        /// threshold 2.
        /// </summary>
        void ApplyEmitterGlow(Material src, Material m, Vector2? glow = null)
        {
            var g = glow ?? (EmitterGlowOf != null ? EmitterGlowOf(src) : Vector2.zero);
            bool ours = _glowProxies.Contains(m);
            // g.x is the intensity; g.y is the threshold, clamped to the range 0 to 2.
            if (g.x > 0f && (ours || m.GetFloat("_EmissiveIntensity") <= 0f))
            {
                m.SetColor("_EmissiveColor", Color.white);
                m.SetFloat("_EmissiveIntensity", g.x);
                m.SetFloat("_UseAlbedoAsEmissive", 1f);
                m.SetFloat("_EmissiveMask", 0f);
                m.SetFloat(IdEmissiveThreshold, Mathf.Clamp(g.y, 0f, 2f));
                _glowProxies.Add(m);
            }
            else if (ours)
            {
                // Glow has dropped to zero on a material this code set up, so its emission is
                // switched off and it leaves the set.
                m.SetFloat("_EmissiveIntensity", 0f);
                m.SetFloat("_UseAlbedoAsEmissive", 0f);
                m.SetFloat(IdEmissiveThreshold, 0f);
                _glowProxies.Remove(m);
            }
        }

        /// <summary>
        /// Swaps in a private copy of the proxy material for each slot that glows on this
        /// particular renderer. Copies are keyed by (proxy, glow), so renderers with the same proxy
        /// and glow share one copy. The change is made in place in proxyMats.
        /// </summary>
        void PathGlowVariants(Renderer source, Material[] srcMats, Material[] proxyMats)
        {
            if (EmitterGlowAt == null || source == null || srcMats == null) return;
            for (int i = 0; i < proxyMats.Length && i < srcMats.Length; i++)
            {
                var src = srcMats[i];
                var proxy = proxyMats[i];
                // Disabled slots and atlas proxies keep their shared material.
                if (src == null || proxy == null || proxy == _disabledMaterial || _atlasProxies.Contains(proxy)) continue;
                Vector2 g;
                // An exception from the glow lookup skips just that slot.
                try { g = EmitterGlowAt(src, source); } catch { continue; }
                if (g.x <= 0f) continue;

                var key = (proxy, g);
                // A destroyed copy compares equal to null and is made again.
                if (!_pathGlowProxies.TryGetValue(key, out var made) || made == null)
                {
                    made = new Material(proxy) { name = proxy.name };
                    _pathGlowProxies[key] = made;
                    // Records the original material and renderer so SyncEmitterGlow can look up
                    // this copy's glow again.
                    _pathGlowSources[made] = (src, source);
                    if (IsTwoSided(proxy)) _twoSidedProxies.Add(made);
                    if (IsSkyWall(proxy)) _skyWallProxies.Add(made);
                    _ownMaterials.Add(made);
                    ApplyEmitterGlow(src, made, g);
                    PathGlowProxies++;
                    _log.LogInfo($"Emitter glow by path: '{GameControlPath(source.transform)}' slot {i} '{src.name}' glows x{g.x:0.##} (own proxy material)");
                }
                proxyMats[i] = made;
            }
        }

        /// <summary>
        /// Works in three passes: cached non-atlas proxies use EmitterGlowOf, while atlas parts and
        /// per-path copies first ask EmitterGlowAt for their renderer. When that per-renderer glow
        /// is zero, `part` stays null and ApplyEmitterGlow falls back to the material-wide lookup.
        /// </summary>
        public void SyncEmitterGlow()
        {
            foreach (var kv in _materialCache)
                if (kv.Key != null && kv.Value != null && !_atlasProxies.Contains(kv.Value))
                    ApplyEmitterGlow(kv.Key, kv.Value);
            foreach (var kv in _atlasPartOriginals)
            {
                if (kv.Key == null || kv.Value == null) continue;
                // Null means no per-renderer glow was found.
                Vector2? part = default;
                if (_atlasPartSources.TryGetValue(kv.Key, out var source) && source != null && EmitterGlowAt != null)
                {
                    var g = EmitterGlowAt(kv.Value, source);
                    if (g.x > 0f) part = g;
                }
                ApplyEmitterGlow(kv.Value, kv.Key, part);
            }
            foreach (var kv in _pathGlowSources)
            {
                if (kv.Key == null || kv.Value.Item1 == null) continue;
                Vector2? part = default;
                if (kv.Value.Item2 != null && EmitterGlowAt != null)
                {
                    var g = EmitterGlowAt(kv.Value.Item1, kv.Value.Item2);
                    if (g.x > 0f) part = g;
                }
                ApplyEmitterGlow(kv.Value.Item1, kv.Key, part);
            }
        }

        /// <summary>
        /// Clears all held-item state first, so a null or armless model leaves nothing shown. The
        /// arm is read from a private field through reflection, and any failure is logged as a
        /// warning.
        /// </summary>
        void FindPlayerHand(PlayerAnimations anims)
        {
            _playerLeftHand = null;
            _heldMirrors.Clear();
            _itemGroundScale.Clear();
            _heldItem = null; _heldShown = null;
            if (anims == null) return;
            Transform left = null;
            try { left = AccessTools.Field(typeof(PlayerAnimations), "leftArm")?.GetValue(anims) as Transform; }
            catch (Exception e) { _log.LogWarning("V1 held item: no PlayerAnimations.leftArm: " + e.Message); }
            if (left == null) { _log.LogInfo("V1 held item: no left arm on the third-person model; held items are not shown"); return; }
            // Breadth-first search under the arm for a transform named like a hand; failing that, follow
            // first children down until one of this mod's own objects.
            Transform hand = null;
            var q = new Queue<Transform>(); q.Enqueue(left);
            // Breadth-first, so the shallowest transform with "hand" in its name wins; the arm
            // itself is excluded even if its name matches.
            while (q.Count > 0 && hand == null)
            {
                var t = q.Dequeue();
                if (t != left && t.name.IndexOf("hand", StringComparison.OrdinalIgnoreCase) >= 0) { hand = t; break; }
                for (int i = 0; i < t.childCount; i++) q.Enqueue(t.GetChild(i));
            }
            if (hand == null)
            {
                hand = left;
                // Stops at a transform with no children, or before a first child whose name
                // carries the marker.
                while (hand.childCount > 0 && hand.GetChild(0).name.IndexOf("[UltraRT]", StringComparison.Ordinal) < 0)
                    hand = hand.GetChild(0);
            }
            _playerLeftHand = hand;
            var chain = new List<string>();
            // Logs at most 8 names, following first children down from the arm.
            for (Transform t = left; t != null && chain.Count < 8; t = t.childCount > 0 ? t.GetChild(0) : null) chain.Add(t.name);
            _log.LogInfo($"V1 held item: left arm '{GameControlPath(left)}' (chain {string.Join(" > ", chain)}), hand '{hand.name}' scale {hand.lossyScale:F3}");
            // Includes inactive items. Their scale is recorded at this point, when they are not
            // yet held, for use by HeldScale and the log.
            foreach (var ii in UnityEngine.Object.FindObjectsByType<ItemIdentifier>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                if (ii != null && ii.gameObject.layer != 13) _itemGroundScale[ii] = ii.transform.lossyScale;
        }

        /// <summary>
        /// An item counts as held only when the option is on and a hand was found.
        /// </summary>
        public void UpdateHeldItem()
        {
            ItemIdentifier held = null;
            if (PlayerHeldItem && _playerLeftHand != null)
            {
                var fc = MonoSingleton.GetInstance(typeof(FistControl)) as FistControl;
                if (fc != null && fc.heldObject != null) held = fc.heldObject;
            }
            // Compares references rather than using Unity's overloaded equality, so a destroyed
            // item still counts as a different object from null.
            if (!ReferenceEquals(held, _heldItem))
            {
                // Records the scale of the item being let go, unless it is on layer 13.
                if (_heldItem != null && _heldItem.gameObject.layer != 13) _itemGroundScale[_heldItem] = _heldItem.transform.lossyScale;
                if (_heldShown != null && _heldShown.Root != null) _heldShown.Root.SetActive(false);
                _heldShown = null; _heldItem = held;
                if (held != null)
                {
                    // Mirrors are cached per item and rebuilt only when the cached root has been
                    // destroyed.
                    if (!_heldMirrors.TryGetValue(held, out var m) || m.Root == null) _heldMirrors[held] = m = BuildHeldMirror(held);
                    _heldShown = m;
                    // Part-less mirrors (no traced renderer under the item) stay inactive.
                    if (m != null && m.Parts.Count > 0) m.Root.SetActive(true);
                }
            }
            // Runs every call, so the mirror follows the hand each update.
            if (_heldShown != null) PlaceHeldMirror(_heldShown);
        }

        /// <summary>
        /// The root starts inactive under the hand and on the hand's layer. Each traceable
        /// MeshRenderer in the item becomes a child copy placed relative to the item, with its own
        /// proxy registered under the player mask. The bounds of the active parts, in the item's
        /// local space, set the centre and size that HeldScale uses.
        /// </summary>
        HeldMirror BuildHeldMirror(ItemIdentifier item)
        {
            var itemTf = item.transform;
            var m = new HeldMirror { Item = item };
            var root = new GameObject(item.name + " in V1's hand") { hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable };
            root.SetActive(false);
            root.layer = _playerLeftHand.gameObject.layer;
            root.transform.SetParent(_playerLeftHand, false);
            _proxyObjects.Add(root); m.Root = root;
            Bounds? traced = null;
            var skipped = new List<string>();
            foreach (var mr in item.GetComponentsInChildren<MeshRenderer>(true))
            {
                // Proxy objects and names ending with the marker are skipped, so the mirror never
                // copies its own proxies.
                if (mr == null || IsProxyObject(mr.gameObject) || mr.name.EndsWith("[UltraRT]", StringComparison.Ordinal)) continue;
                var mesh = mr.GetComponent<MeshFilter>()?.sharedMesh;
                var mats = mr.sharedMaterials;
                if (mesh == null || !AnyTraceable(mats)) { skipped.Add("'" + mr.name + "' skipped (" + (mesh == null ? "no mesh" : "not traced") + ")"); continue; }
                var go = new GameObject(mr.name) { hideFlags = HideFlags.HideInHierarchy | HideFlags.NotEditable };
                go.layer = root.layer;
                go.transform.SetParent(root.transform, false);
                go.transform.localPosition = itemTf.InverseTransformPoint(mr.transform.position);
                go.transform.localRotation = Quaternion.Inverse(itemTf.rotation) * mr.transform.rotation;
                var rs = itemTf.lossyScale; var ms = mr.transform.lossyScale;
                // Scale is the part's world scale divided by the item's: a part at 2 under an item
                // at 0.5 gets local scale 4.
                go.transform.localScale = new Vector3(SafeDiv(ms.x, rs.x), SafeDiv(ms.y, rs.y), SafeDiv(ms.z, rs.z));
                go.AddComponent<MeshFilter>().sharedMesh = mesh;
                // Copies the source part's active state at build time only.
                go.SetActive(mr.enabled && mr.gameObject.activeInHierarchy);
                var r = go.AddComponent<MeshRenderer>();
                r.sharedMaterials = mats;
                r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false;
                // The copy is never rasterised; it only drives the traced proxy.
                r.forceRenderingOff = true;
                _known.Add(r);
                var proxyMats = mats.Select(ProxyOrDisabled).ToArray();
                var proxy = CreateMeshProxy(go.name + " [UltraRT]", go.transform, mesh, proxyMats);
                AddDynamic(r, proxy, SubmeshFlags(mats, mesh.subMeshCount), mats, PlayerMask);
                // Takes the last dynamic entry as the one AddDynamic just added, so nothing may be
                // appended between these two calls.
                var dyn = _dynamic[_dynamic.Count - 1];
                TrackSync(dyn, mats, mesh);
                _playerProxies.Add(dyn);
                m.Parts.Add((mr, r));
                if (mr.enabled && mr.gameObject.activeInHierarchy)
                {
                    // Union of the mesh bounds' corners, expressed in the item's local space.
                    var b = mesh.bounds;
                    // Bits of c choose each corner's sign: c = 5 gives +x, -y, +z.
                    for (int c = 0; c < 8; c++)
                    {
                        var p = b.center + Vector3.Scale(b.extents,
                            new Vector3((c & 1) != 0 ? 1 : -1, (c & 2) != 0 ? 1 : -1, (c & 4) != 0 ? 1 : -1));
                        var lp = itemTf.InverseTransformPoint(mr.transform.TransformPoint(p));
                        // The first corner starts a zero-size box; later corners enlarge it.
                        if (traced == null) traced = new Bounds(lp, Vector3.zero); else { var tb = traced.Value; tb.Encapsulate(lp); traced = tb; }
                    }
                }
                // The accepted part is also added to this list with its material names, so the log
                // shows both skipped and used parts.
                skipped.Add("'" + mr.name + "' [" + string.Join(", ", mats.Select(x => x != null ? x.name : "null")) + "]");
            }
            // Size is the largest dimension of the bounds; with no active traced part, centre and
            // size are zero.
            m.CentreLocal = traced.HasValue ? traced.Value.center : Vector3.zero;
            m.SizeLocal = traced.HasValue ? Mathf.Max(traced.Value.size.x, Mathf.Max(traced.Value.size.y, traced.Value.size.z)) : 0f;
            bool hadGround = _itemGroundScale.TryGetValue(item, out var g0);
            // The ground size in metres is SizeLocal times the ground scale's x, or the current
            // scale's x when no ground scale was recorded.
            _log.LogInfo($"V1 held item: '{GameControlPath(itemTf)}' ({item.itemType}) {m.Parts.Count} part(s) in the hand: {string.Join("; ", skipped)}; " +
                $"held scale {itemTf.lossyScale:F3}, ground scale {(hadGround ? g0.ToString("F3") : "unknown")}, centre {m.CentreLocal:F3}, " +
                $"size {m.SizeLocal:F3} local = {m.SizeLocal * (hadGround ? g0.x : itemTf.lossyScale.x):F2} m on the ground, {HeldScale(m, Vector3.one).x * m.SizeLocal:F2} m in V1's hand");
            if (m.Parts.Count == 0) root.SetActive(false);
            return m;
        }

        // Scale ratio with a zero guard; a degenerate denominator returns the numerator unchanged.
        static float SafeDiv(float a, float b) => !(Mathf.Abs(b) > 1e-6f) ? a : a / b;

        // The copy's held scale: the traced size fit to PlayerHeldSize when both are known, else the item's ground scale.
        Vector3 HeldScale(HeldMirror m, Vector3 fallback) =>
            PlayerHeldSize > 0f && m.SizeLocal > 0.0001f ? Vector3.one * (PlayerHeldSize / m.SizeLocal) :
            (m.Item != null && _itemGroundScale.TryGetValue(m.Item, out var g) ? g : fallback);
    }
}
