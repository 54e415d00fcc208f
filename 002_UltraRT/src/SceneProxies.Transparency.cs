/*
 * Tracks the transparent, frosted and veil surfaces of the ray-traced scene proxies.
 * Static-batched transparents are classified, counted, given overlays where possible and queued
 * for a log. Frosted surfaces get their own dynamic proxy built from cached frost copies of the
 * transparent proxy material. Lit weights are derived per material from name extras, rules and
 * shader keywords, and are re-applied to every cached copy when the Unlit settings signature
 * changes. TransparentScreenRect unions the screen rectangles of the active transparent proxies
 * and group parts. Veils and portal sides live in a separate manually managed RTAS that
 * UpdateVeilRtas updates incrementally and recreates whenever the main Rtas instance changes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyX = HarmonyLib.Harmony;
using HarmonyPatch = HarmonyLib.HarmonyPatch;
using HarmonyPrefix = HarmonyLib.HarmonyPrefix;
using HarmonyPostfix = HarmonyLib.HarmonyPostfix;
using HarmonyTranspiler = HarmonyLib.HarmonyTranspiler;
using CodeMatcher = HarmonyLib.CodeMatcher;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;
using Unity.Collections.LowLevel.Unsafe;
using PluginConfig.API;
using PluginConfig.API.Decorators;
using PluginConfig.API.Fields;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// Notes a static-batched transparent renderer at most once, keyed by _notedTransparent. An
        /// empty kinds list returns before the renderer is marked, so a later call with kinds can
        /// still note it. The late flag only suppresses the log line; counting, ripple and overlay
        /// work happen either way.
        /// </summary>
        private void NoteStaticTransparent(MeshRenderer r, IEnumerable<TransparentKind> kinds, bool late)
        {
            List<TransparentKind> list = kinds.Distinct().ToList();
            if (list.Count == 0) return;
            if (!_notedTransparent.Add(r)) return;
            // Water outranks blood and blood outranks glass. For example, {Glass, Blood} gives
            // Blood, {Blood, Water} gives Water, and a list with neither gives Glass.
            TransparentKind kind = list.Contains(TransparentKind.Water) ? TransparentKind.Water : list.Contains(TransparentKind.Blood) ? TransparentKind.Blood : TransparentKind.Glass;
            if (kind == TransparentKind.Water) _staticWater++;
            else if (kind == TransparentKind.Blood) _staticBlood++;
            else _staticGlass++;
            // Both water and blood renderers become water sources, but only water is noted for
            // ripples.
            if (kind != TransparentKind.Glass) _waterSources.Add(r);
            if (kind == TransparentKind.Water) NoteRippleWater(r);
            // Only the materials that classify as blood add their names, and the names feed the
            // blood list in LogTransparents.
            if (kind == TransparentKind.Blood)
                foreach (var m in r.sharedMaterials)
                    if (TransparentClassifier.Of(m) == TransparentKind.Blood) _bloodMaterials.Add(m.name);
            // The overlay manager is created lazily on the first renderer noted once OverlayShader
            // exists. Until then every renderer counts as having no overlay.
            if (_overlays == null && OverlayShader != null) _overlays = new TransparentOverlays(OverlayShader, Transparents);
            bool overlay = _overlays != null && _overlays.Attach(r);
            if (!overlay) _transparentNoOverlay++;
            // Water and blood lines are always logged. Glass lines stop once the log holds 40
            // entries, and entries of any kind count toward that limit.
            if (!late && (kind != TransparentKind.Glass || _transparentLog.Count < 40))
            {
                // Picks the last material accepted by TransparentSource, which may be none, hence
                // mat?.name.
                Material mat = r.sharedMaterials.LastOrDefault(TransparentSource);
                _transparentLog.Add(string.Format("  {0} (static batch, submesh {1}) '{2}' mat '{3}' at {4:F1} size {5:F1}", kind, r.subMeshStartIndex, GameControlPath(r.transform), mat?.name, r.bounds.center, r.bounds.size) + (r.gameObject.activeInHierarchy ? "" : " (inactive)") + (overlay ? "" : " NO OVERLAY"));
            }
        }

        /// <summary>
        /// Adds a second dynamic proxy over the same mesh in which only the frosted submeshes are
        /// enabled; the others get _disabledMaterial. Math.Max gives one slot even for a mesh
        /// reporting zero submeshes. Submesh i pairs with mats[i], and submeshes past the end of
        /// mats are disabled.
        /// </summary>
        private void AddFrostedScene(MeshRenderer r, Mesh mesh, Material[] mats)
        {
            var flags = new RayTracingSubMeshFlags[Math.Max(1, mesh.subMeshCount)];
            var proxyMats = new Material[flags.Length];
            for (int i = 0; i < flags.Length; i++)
            {
                var m = i < mats.Length ? mats[i] : null;
                bool frost = m != null && TransparentClassifier.Frosted(m);
                flags[i] = frost ? RayTracingSubMeshFlags.Enabled : 0;
                proxyMats[i] = frost ? FrostedProxy(m) : _disabledMaterial;
            }
            var go = CreateMeshProxy(r.name + " (frosted) [UltraRT]", r.transform, mesh, proxyMats);
            // Uses mask 8. The proxy is two-sided when any frosted material is two-sided. The new
            // proxy is then taken as the last entry of _dynamic.
            AddDynamic(r, go, flags, null, 8u, mats.Any(m => TransparentClassifier.Frosted(m) && SourceTwoSided(m)));
            _frostedProxies.Add(_dynamic[_dynamic.Count - 1]);
            _transparentFrosted++;
        }

        // The settings toggle doesn't rebuild: hidden instances drop out of the next trace.
        private bool FrostedHidden(DynamicProxy d) => !Transparents.frosted && _frostedProxies.Contains(d);
        /// <summary>
        /// Acts only when the frosted setting differs from the last applied value. With no frosted
        /// proxies _frostedOn is left unchanged, so a toggle made before any frosted proxy exists
        /// is still picked up later.
        /// </summary>
        public void UpdateFrosted()
        {
            if (_frostedProxies.Count == 0 || Transparents.frosted == _frostedOn) return;
            _frostedOn = Transparents.frosted;
            // re-emit in place: the toggle shows on the next emission, no scene rebuild
            foreach (var p in _frostedProxies) MarkDirty(p);
        }
        // Copy of the normal glass proxy with the frost flag set
        private Material FrostedProxy(Material src)
        {
            Material m;
            if (_frostedCache.TryGetValue(src, out m)) return m;
            // Copies the transparent proxy cached for this source. That cache is keyed by source
            // only, so an entry created earlier with another kind is the one copied. The copy is
            // then marked camera-skipped and its _Transparent kind is cleared to 0.
            m = new Material(TransparentProxy(src, TransparentKind.Glass)) { name = src.name + " [UltraRT frosted]" };
            m.SetFloat("_CameraSkip", 1f);
            m.SetFloat("_Transparent", 0f);
            _frostedCache[src] = m;
            return m;
        }

        // The proxy's colour tint comes from the source material's _Color.
        private Material TransparentProxy(Material src, TransparentKind kind)
        {
            Material m;
            if (_transparentCache.TryGetValue(src, out m)) return m;
            // Each source gets one proxy on _proxyShader. The texture, its scale and its offset
            // are copied only when the source has _MainTex and Tex2D returns a texture.
            m = new Material(_proxyShader) { name = src.name + " [UltraRT transparent]" };
            if (src.HasProperty("_MainTex"))
            {
                Texture tex = Tex2D(src, "_MainTex");
                if (tex != null)
                {
                    m.SetTexture("_MainTex", tex);
                    m.SetTextureScale("_MainTex", src.GetTextureScale("_MainTex"));
                    m.SetTextureOffset("_MainTex", src.GetTextureOffset("_MainTex"));
                }
            }
            if (src.HasProperty("_Color")) m.SetColor("_Color", src.GetColor("_Color"));
            // _Opacity takes precedence, then _OpacScale, otherwise fully opaque at 1.
            float opacity = src.HasProperty("_Opacity") ? src.GetFloat("_Opacity")
                : src.HasProperty("_OpacScale") ? src.GetFloat("_OpacScale") : 1f;
            m.SetFloat("_TransOpacity", opacity);
            // Water details are logged only while the cache holds fewer than 64
            // entries.
            if (kind == TransparentKind.Water && _transparentCache.Count < 64)
                _log.LogInfo(FormattableString.Invariant($"Transparent proxy: water '{src.name}' colour {(src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white)}, opacity {opacity:F2}, texture '{(m.mainTexture != null ? m.mainTexture.name : "-")}', {(src.IsKeywordEnabled("VERTEX_LIGHTING") ? "vertex lit" : "fullbright")}, keywords [{string.Join(" ", src.shaderKeywords)}]"));
            // The kind's parameters are taken from the current Transparents settings when the
            // material is created.
            MaterialParams.Apply(m, TransparentClassifier.Params(kind, Transparents), null);
            m.SetFloat("_Transparent", (float)kind); // 1 glass, 2 water, 3 blood
            ApplyTransmit(src, m);
            // Two-sided sources register their proxy material in _twoSidedProxies.
            if (SourceTwoSided(src)) _twoSidedProxies.Add(m);
            _transparentCache[src] = m;
            return m;
        }
        private void LogTransparents()
        {
            // Nothing is logged when every listed counter is zero. The no-overlay and frosted
            // counts don't gate the log.
            if (_transparentWater + _transparentGlass + _transparentBlood + _staticWater + _staticGlass + _staticBlood + _transparentStatic == 0) return;
            _log.LogInfo(
                $"Transparent surfaces: {_transparentWater} water, {_transparentBlood} blood ({string.Join(", ", _bloodMaterials)}) and {_transparentGlass} glass renderers traced (mask 0x{TransparentMask:x}), " +
                $"static-batched {_staticWater} water, {_staticBlood} blood, {_staticGlass} glass; " +
                $"overlays {_overlays?.Count ?? 0}{(OverlayShader == null ? " (overlay shader missing)" : "")}, without overlay {_transparentNoOverlay}, " +
                $"skipped static-batched {_transparentStatic}, frosted (ice) also in the scene {_transparentFrosted}");
            // The detail lines follow the summary and are then cleared, so the next call doesn't
            // repeat them.
            foreach (string l in _transparentLog) _log.LogInfo(l);
            _transparentLog.Clear();
        }
        /// <summary>
        /// Destroys the transparent and frost proxy materials, which are separate Material
        /// instances, and empties both caches. Among the counters, only ActiveTransparent is reset.
        /// </summary>
        private void DisposeTransparents()
        {
            _overlays?.Dispose();
            _overlays = null;
            foreach (var m in _transparentCache.Values) if (m != null) UnityEngine.Object.Destroy(m);
            _transparentCache.Clear();
            foreach (var m in _frostedCache.Values) if (m != null) UnityEngine.Object.Destroy(m);
            _frostedCache.Clear();
            _waterSources.Clear();
            _rippleWater.Clear();
            ActiveTransparent = 0;
        }
        /// <summary>
        /// Counts unconditionally, unlike the overload below, which counts only proxies carrying
        /// TransparentMask.
        /// </summary>
        private void CountTransparent(bool added) => ActiveTransparent += added ? 1 : -1;

        /// <summary>
        /// Starts from an inverted rectangle (min 1, max -1) so the first contribution replaces it.
        /// Nothing added leaves x=1 &gt; z=-1, so the result is false. A union lying fully off to
        /// one side, such as x from -3 to -2, fails z &gt;= -1. The widest contributor is tracked
        /// alongside.
        /// </summary>
        public bool TransparentScreenRect(Matrix4x4 viewProj, out Vector4 rect)
        {
            rect = new Vector4(1, 1, -1, -1);
            float bestArea = 0f;
            TransparentRectWidestName = null;
            _widestArea = 0f;
            foreach (DynamicProxy d in _active)
            {
                // transparent members carry the mask; veil proxies share it but are left out
                if (d.Mask != TransparentMask || _veilProxySet.Contains(d)) continue;
                Renderer renderer = d.Source;
                if (renderer == null) continue;
                AddRect(renderer.bounds, viewProj, ref rect, renderer.name, ref bestArea);
            }
            // Each group has 8 parts. A part counts only when it is in the RTAS, transparent, and
            // has a mesh.
            foreach (Group g in _groups)
                for (int m = 0; m < 8; m++)
                {
                    GroupPart p = g.Parts[m];
                    if (p?.InRtas != true || !p.Transparent || p.Filter == null || p.Filter.sharedMesh == null) continue;
                    // each visible slot's transformed bounds; slots without bounds fall back to the whole mesh
                    Matrix4x4 tr = p.Proxy.transform.localToWorldMatrix;
                    List<Slot> ds = g.Slots[m];
                    bool fallback = ds == null || ds.Count == 0;
                    if (!fallback)
                    {
                        foreach (Slot s in ds)
                        {
                            // A slot without bounds switches to the whole mesh bounds. Slots added
                            // before the break stay in the rectangle, and those after it are
                            // skipped.
                            if (!s.HasBounds) { fallback = true; break; }
                            // Slots with no visible sources add nothing.
                            if (s.VisibleSources > 0) AddRect(TransformBounds(s.LocalBounds, tr), viewProj, ref rect, s.Source != null ? s.Source.name : p.Proxy.name, ref bestArea);
                        }
                    }
                    if (fallback) AddRect(TransformBounds(p.Filter.sharedMesh.bounds, tr), viewProj, ref rect, p.Proxy.name, ref bestArea);
                }
            return rect.x <= 1 && rect.y <= 1 && rect.z >= -1 && rect.w >= -1 && rect.x <= rect.z;
        }
        /// <summary>
        /// The full view spans 2 by 2 NDC units, an area of 4, so area/4 is the fraction of the
        /// view. For example, an area of 1 shows as 25%.
        /// </summary>
        public string TransparentRectWidest => TransparentRectWidestName == null ? "-" : $"'{TransparentRectWidestName}' {_widestArea / 4f:P0} of the view";
        public string TransparentRectWidestName { get; private set; }

        private void AddRect(Bounds b, Matrix4x4 viewProj, ref Vector4 rect, string name, ref float bestArea)
        {
            Vector4 r = new Vector4(1, 1, -1, -1);
            if (!NdcRect(b, viewProj, ref r)) return;
            // The area is clipped to the [-1,1] square, so off-screen parts don't make a proxy the
            // widest, while the union in rect stays unclipped.
            float a = Mathf.Max(0f, Mathf.Min(r.z, 1f) - Mathf.Max(r.x, -1f)) * Mathf.Max(0f, Mathf.Min(r.w, 1f) - Mathf.Max(r.y, -1f));
            if (a > bestArea) { bestArea = a; _widestArea = a; TransparentRectWidestName = name; }
            rect = new Vector4(Mathf.Min(rect.x, r.x), Mathf.Min(rect.y, r.y), Mathf.Max(rect.z, r.z), Mathf.Max(rect.w, r.w));
        }
        /// <summary>
        /// Projects the 8 box corners with the bits of i choosing max or min for x (1), y (2) and z
        /// (4), into the static _boxH buffer shared by every call. Corners with w above 0.05 are
        /// projected directly. For each of the 12 edges whose ends straddle w = 0.05, the crossing
        /// point is added instead, so boxes partly behind the camera don't flip across the screen.
        /// </summary>
        private static bool NdcRect(Bounds b, Matrix4x4 viewProj, ref Vector4 rect)
        {
            Vector3 mn = b.min, mx = b.max;
            for (int i = 0; i < 8; i++)
                _boxH[i] = viewProj * new Vector4((i & 1) != 0 ? mx.x : mn.x, (i & 2) != 0 ? mx.y : mn.y, (i & 4) != 0 ? mx.z : mn.z, 1f);
            bool any = false;
            for (int i = 0; i < 8; i++)
            {
                Vector4 a = _boxH[i];
                if (a.w > 0.05f) { Grow(ref rect, a); any = true; }
                for (int axis = 1; axis <= 4; axis <<= 1)
                {
                    int j = i ^ axis;
                    if (j < i) continue; // each edge once
                    Vector4 b2 = _boxH[j];
                    if ((a.w > 0.05f) != (b2.w > 0.05f))
                    {
                        // For example, a.w = -1 and b2.w = 1 give t = 1.05 / 2 = 0.525, a point
                        // whose w is exactly 0.05.
                        float t = (0.05f - a.w) / (b2.w - a.w);
                        Grow(ref rect, a + (b2 - a) * t); // the crossing where w == 0.05 on this edge
                        any = true;
                    }
                }
            }
            return any;
        }
        private static void Grow(ref Vector4 rect, Vector4 h)
        {
            // Callers pass only points with w of at least 0.05, so the divide stays finite.
            float x = h.x / h.w, y = h.y / h.w;
            rect.x = Mathf.Min(rect.x, x);
            rect.y = Mathf.Min(rect.y, y);
            rect.z = Mathf.Max(rect.z, x);
            rect.w = Mathf.Max(rect.w, y);
        }
        /// <summary>
        /// Finds the world-aligned box of a transformed box by summing the absolute components of
        /// the three transformed half-extent axes. For example, a 90° turn about y swaps the x and
        /// z extents.
        /// </summary>
        private static Bounds TransformBounds(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center);
            Vector3 e = b.extents;
            Vector3 ax = m.MultiplyVector(new Vector3(e.x, 0, 0)), ay = m.MultiplyVector(new Vector3(0, e.y, 0)), az = m.MultiplyVector(new Vector3(0, 0, e.z));
            Vector3 hx = new Vector3(Mathf.Abs(ax.x) + Mathf.Abs(ay.x) + Mathf.Abs(az.x), Mathf.Abs(ax.y) + Mathf.Abs(ay.y) + Mathf.Abs(az.y), Mathf.Abs(ax.z) + Mathf.Abs(ay.z) + Mathf.Abs(az.z));
            return new Bounds(c, 2f * hx);
        }
        private void CountTransparent(DynamicProxy d, bool added)
        {
            if (d.Mask == TransparentMask) ActiveTransparent += added ? 1 : -1;
        }

        // Remembers the enemy type of every enemy material, for the per-enemy lit weights.
        private void NoteEnemyMaterials(Renderer r, Material[] mats)
        {
            // The first pass avoids GetComponentInParent when no unrecorded ENEMY material is
            // present.
            bool any = false;
            foreach (Material m in mats)
                if (m != null && !_enemyTypeOf.ContainsKey(m) && m.IsKeywordEnabled("ENEMY")) { any = true; break; }
            if (!any) return;
            string type = null;
            try
            {
                EnemyIdentifier eid = r.GetComponentInParent<EnemyIdentifier>(true);
                // A failed lookup is swallowed and leaves the type null, which summaries show as
                // "?". Each material keeps the first type recorded for it.
                if (eid != null) type = eid.enemyType.ToString();
            }
            catch (Exception) { }
            foreach (Material m in mats)
                if (m != null && !_enemyTypeOf.ContainsKey(m) && m.IsKeywordEnabled("ENEMY")) _enemyTypeOf[m] = type;
        }

        // Lit weight per proxy material: extra names first, then the rules, then the shader's own lighting.
        private float LitWeightOf(Material src, out bool byRule)
        {
            byRule = false;
            if (src == null || !Unlit.fullbright) return 1f;
            if (!string.IsNullOrEmpty(Unlit.extra) && Unlit.Extra(MaterialClassifier.CleanName(src)) is float extra)
            {
                byRule = true;
                return extra;
            }
            if (Unlit.rules && _classifier.LitOf(src) is float rule)
            {
                byRule = true;
                return rule;
            }
            if (IsCubeSun(src) && CubeToLatLong != null) return 0f;
            if (src.shader == null || src.shader.name != "ULTRAKILL/Master" || src.IsKeywordEnabled("VERTEX_LIGHTING")) return 1f;
            if (!src.IsKeywordEnabled("ENEMY")) return 0f;
            _enemyTypeOf.TryGetValue(src, out string type);
            return Unlit.EnemyWeight(type);
        }
        private void ProbeLit(string what, Material src, string detail)
        {
            // The counter check passes while the counter is 0 to 200, so at most 201 probe lines
            // are logged.
            if (LitProbe == null || src == null || _litProbeLogged > 200 || !LitProbe.IsMatch(MaterialClassifier.CleanName(src))) return;
            _litProbeLogged++;
            string keywords = string.Join(" ", src.shaderKeywords);
            _log.LogInfo($"Lit probe: {what} '{MaterialClassifier.CleanName(src)}' ({(src.shader != null ? src.shader.name : "-")}; {keywords}) q{src.renderQueue}: {detail}");
        }
        private void ApplyLitWeight(Material src, Material proxy)
        {
            bool byRule;
            float lit = LitWeightOf(src, out byRule);
            ProbeLit("proxy", src, $"lit weight {lit:0.##}{(byRule ? " (rule)" : "")}{(src.shader != null && src.shader.name.Contains("Stationary") ? " (atlas: vertex alpha)" : "")}");
            proxy.SetFloat(IdUnlit, 1f - lit);
            // A weight of 0 or below counts as fullbright, and weights between 0 and 1 count as
            // partial.
            if (lit <= 0f) _unlitFull++;
            else if (lit < 1f) _unlitPartial++;
            if (byRule) _unlitByRule++;
        }
        /// <summary>
        /// Returns -1 when there is no rule, the same value RefreshUnlitIfChanged writes to clear
        /// an atlas override.
        /// </summary>
        private float AtlasLitOf(Material original) => Unlit.fullbright && Unlit.rules && original != null && _classifier.LitOf(original) is float f ? f : -1f;
        private void RefreshUnlitIfChanged()
        {
            int sig = Unlit.Signature();
            if (sig == _unlitSignature) return;
            // int.MinValue marks that no signature has been seen yet. The first call only records
            // the signature and changes no material.
            bool first = _unlitSignature == int.MinValue;
            _unlitSignature = sig;
            if (first) return;
            foreach (KeyValuePair<Material, Material> c in _materialCache) // proxy lit weight
            {
                // Atlas proxies are skipped here and handled by the _atlasLit loop below.
                if (c.Key == null || c.Value == null || IsAtlasProxy(c.Value)) continue;
                bool byRule;
                c.Value.SetFloat(IdUnlit, 1f - LitWeightOf(c.Key, out byRule));
            }
            // Reads the proxy values just rewritten above, so this loop must run after that one.
            // For example, a slider of 0.5 and a proxy unlit value of 0.8 give 0.4.
            foreach (KeyValuePair<Material, Material> c in _playerMaterialCache) // player copies scale with the player model slider
                if (c.Key != null && c.Value != null && _materialCache.TryGetValue(c.Key, out Material src) && src != null)
                    c.Value.SetFloat(IdUnlit, Mathf.Clamp01(PlayerModelUnlit) * src.GetFloat(IdUnlit));
            foreach (KeyValuePair<Material, float> c in _atlasLit) // atlas proxies follow their rule (or lose it)
                if (c.Key != null) c.Key.SetFloat(IdLitOverride, Unlit.fullbright && Unlit.rules ? c.Value : -1f);
            // Per-proxy material copies take their value from the shared materials, which were
            // updated first.
            foreach (DynamicProxy d in _dynamic) // own material copies follow the shared proxy material
            {
                Material[] own = d.Sync?.Own;
                if (own == null || d.Sync.Shared == null) continue;
                for (int i = 0; i < own.Length && i < d.Sync.Shared.Length; i++)
                    if (own[i] != null && d.Sync.Shared[i] != null)
                        own[i].SetFloat(IdUnlit, d.Sync.Shared[i].GetFloat(IdUnlit));
            }
            _log.LogInfo($"Lit weights re-applied ({Unlit})");
        }
        private string UnlitSummary() => $"Lit weights ({Unlit}): {_unlitFull} proxy materials fullbright, {_unlitPartial} partial, {_unlitByRule} set by a \"lit\" rule, " +
            $"{_atlasLit.Count} atlas variants with a rule; enemy types seen: " + string.Join(", ", new SortedSet<string>(EnemyTypesSeen()));
        private IEnumerable<string> EnemyTypesSeen()
        {
            foreach (KeyValuePair<Material, string> e in _enemyTypeOf) if (e.Key != null) yield return (e.Value ?? "?") + "/" + MaterialClassifier.CleanName(e.Key) + " " + Unlit.EnemyWeight(e.Value).ToString("0.##");
        }

        // -----------------------------------------------------------------
        // Veils
        // -----------------------------------------------------------------

        public int VeilCount => _veils.Count;
        public int VeilsVisible { get; private set; }
        // The own veil RTAS: visible veil proxies and the portal sides, rebuilt in UpdateVeilRtas.
        public RayTracingAccelerationStructure VeilRtas { get; private set; }
        public int VeilRtasInstances => _veilIn.Count;

        /// <summary>
        /// Returns with no main Rtas, and discards the veil RTAS when the main one was replaced.
        /// _veilIn maps each instance renderer to a seen flag. Every flag is cleared, visible veils
        /// and in-RTAS portal sides set theirs, and renderers still unseen afterwards are removed.
        /// </summary>
        public void UpdateVeilRtas()
        {
            if (Rtas == null) return;
            if (_veilRtasOwner != Rtas) DisposeVeilRtas();
            _veilRtasOwner = Rtas;
            if (VeilRtas == null)
                VeilRtas = new RayTracingAccelerationStructure(new RayTracingAccelerationStructure.RASSettings(
                    RayTracingAccelerationStructure.ManagementMode.Manual, RayTracingAccelerationStructure.RayTracingModeMask.Everything, -1));
            // everything starts unseen; what is still unseen after the scan leaves the RTAS
            _veilGone.Clear();
            // Keys are copied into _veilGone first, so _veilIn is not written while its Keys are
            // enumerated.
            foreach (Renderer r in _veilIn.Keys) _veilGone.Add(r);
            foreach (Renderer r in _veilGone) _veilIn[r] = false;
            foreach (VeilEntry v in _veils)
            {
                DynamicProxy d = v.Proxy;
                if (!d.Visible || d.Proxy == null) continue;
                if (_veilIn.ContainsKey(d.Proxy))
                {
                    _veilIn[d.Proxy] = true;
                    // Veil transforms are refreshed only when the proxy moved, while portal sides
                    // below are refreshed every call.
                    if (d.Moved) VeilRtas.UpdateInstanceTransform(d.Proxy);
                }
                else
                {
                    TraceSkin("veil add", d);
                    // Triangle culling is on unless the veil is two-sided, with the proxy's id and
                    // TransparentMask.
                    VeilRtas.AddInstance(d.Proxy, d.Flags, !d.TwoSided, InstanceCcw(d), TransparentMask, d.Id);
                    _veilIn[d.Proxy] = true;
                }
            }
            foreach (PortalSide p in _portalSideList)
            {
                if (!p.InRtas || p.Proxy == null) continue;
                if (_veilIn.ContainsKey(p.Proxy))
                {
                    _veilIn[p.Proxy] = true;
                    VeilRtas.UpdateInstanceTransform(p.Proxy);
                }
                else
                {
                    // Portal sides go in without culling, with PortalMask and instance id 0.
                    VeilRtas.AddInstance(p.Proxy, VeilPortalFlags, false, false, PortalMask, 0u);
                    _veilIn[p.Proxy] = true;
                }
            }
            _veilGone.Clear();
            foreach (KeyValuePair<Renderer, bool> e in _veilIn)
                if (!e.Value) _veilGone.Add(e.Key);
            foreach (Renderer r in _veilGone)
            {
                // A destroyed renderer can't be removed from the RTAS, but its entry is still
                // dropped. Removal errors are swallowed.
                if (r != null)
                {
                    try { VeilRtas.RemoveInstance(r); }
                    catch (Exception) { }
                }
                _veilIn.Remove(r);
            }
        }
        /// <summary>
        /// Clearing the owner and the instance map makes the next UpdateVeilRtas start from a fresh
        /// RTAS.
        /// </summary>
        private void DisposeVeilRtas()
        {
            VeilRtas?.Dispose();
            VeilRtas = null;
            _veilIn.Clear();
            _veilRtasOwner = null;
        }
        // Comma-separated name parts of veil materials to leave out.
        private static bool VeilSkipped(Material m)
        {
            // Matches are case-insensitive substrings, and empty parts are ignored. For example,
            // "glow,,mist" matches "BlueMist".
            if (string.IsNullOrEmpty(Veils.skip)) return false;
            foreach (string part in Veils.skip.Split(','))
                if (part.Length > 0 && m.name.IndexOf(part, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }
        /// <summary>
        /// A static batch shares one combined mesh, and this renderer's materials map to the
        /// submeshes from subMeshStartIndex onward. For example, start 5 with 2 materials enables
        /// at most submeshes 5 and 6. Meshes with 0 or more than 4096 submeshes are rejected.
        /// </summary>
        private bool TryAddStaticVeil(MeshRenderer r, Mesh mesh, Material[] mats)
        {
            int count = mesh.subMeshCount;
            int start = r.subMeshStartIndex;
            if (count == 0 || count > 4096) return false;
            var flags = new RayTracingSubMeshFlags[count];
            var proxyMats = new Material[count];
            var veilMats = new Material[count];
            for (int i = 0; i < count; i++)
            {
                flags[i] = RayTracingSubMeshFlags.Disabled;
                proxyMats[i] = _disabledMaterial;
            }
            bool any = false;
            Material first = null;
            for (int i = 0; i < mats.Length && start + i < count; i++)
            {
                Material m = mats[i];
                if (!PortalVeil(m) || VeilSkipped(m)) continue;
                // Only veil submeshes are enabled, each with unique any-hit calls. veilMats keeps
                // nulls elsewhere so it stays indexed by submesh.
                flags[start + i] = RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.UniqueAnyHitCalls;
                proxyMats[start + i] = veilMats[start + i] = VeilProxyMaterial(m);
                first = first ?? m;
                any = true;
            }
            if (!any) return false;
            // The proxy is parented to the static batch root, which may be null when
            // StaticBatchRoot is unavailable.
            var go = CreateMeshProxy(r.name + " (static veil) [UltraRT]", StaticBatchRoot?.GetValue(r) as Transform, mesh, proxyMats);
            AddDynamic(r, go, flags, null, TransparentMask, true);
            _veils.Add(new VeilEntry { Source = r, Proxy = _dynamic[_dynamic.Count - 1], Materials = veilMats });
            // _veilProxySet lets TransparentScreenRect leave this proxy out even though it carries
            // TransparentMask.
            _veilProxySet.Add(_dynamic[_dynamic.Count - 1]);
            if (_veilLog.Count < 24)
                _veilLog.Add(string.Format("  static-batched '{0}' mat '{1}' submesh {2} of {3} in '{4}' size {5:F0}", GameControlPath(r.transform), first.name, start, count, mesh.name, r.bounds.size));
            return true;
        }
    }
}
