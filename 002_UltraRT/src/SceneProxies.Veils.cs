/*
 * Builds ray-tracing proxies for portal veils, hidden warm-up hit groups and statically batched
 * geometry. TryAddVeil picks a renderer's visible veil submeshes and gives each its own material
 * from VeilProxyMaterial. It registers the result as a dynamic proxy in the transparent mask and
 * records it in _veils, where UpdateVeils pushes scroll offset and level time into the materials
 * and DisposeVeils destroys them. AddWarmHitGroups adds one tiny hidden instance per distinct
 * warm-up shader name. BuildStaticGroups turns each batch mesh into a Combined through
 * CreateCombined, then picks a watch mode and hit-group level against their budgets, creates the
 * groups and logs a summary, while veil log lines gather in _veilLog until LogVeilProxies flushes
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using UnityEngine.SceneManagement;

namespace UltraRT
{
    // Renderers with Unity's static batching (MeshFilter.sharedMesh is one of the auto-generated
    // combined meshes, "Root of ..."): ray tracing bypasses batching, so without proxies all of
    // these vanish. The source renderers are disabled and an identical proxy is traced instead.
    internal sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// Number of distinct shader names that got a hidden instance in the last AddWarmHitGroups;
        /// DisposeWarmHitGroups resets it to 0.
        /// </summary>
        public int WarmHitGroupCount { get; private set; }

        // Portal veils get a dynamic proxy in the transparent mask; statically batched ones go through TryAddStaticVeil.
        private bool TryAddVeil(MeshRenderer r, Mesh mesh)
        {
            var mats = r.sharedMaterials;
            // A false result means no proxy was made for this renderer.
            if (!Veils.enabled || VeilShader == null) return false;
            if (!mats.Any(PortalVeil)) return false;
            if (r.isPartOfStaticBatch) return TryAddStaticVeil(r, mesh, mats);
            // At least one entry, so a mesh that reports zero submeshes is still handled as a
            // single submesh.
            var flags = new RayTracingSubMeshFlags[Math.Max(1, mesh.subMeshCount)];
            var slotMats = new Material[flags.Length];
            var proxyMats = new Material[flags.Length];
            bool any = false;
            for (int i = 0; i < flags.Length; i++)
            {
                // A renderer can have fewer materials than the mesh has submeshes; the extra
                // submeshes get a null material here.
                var m = i < mats.Length ? mats[i] : null;
                bool visible = PortalVeil(m) && !VeilSkipped(m);
                // Visible veil submeshes ask for unique any-hit calls, so a veil triangle is
                // blended once per ray rather than possibly twice. Every other submesh is
                // slotMats.
                flags[i] = visible ? RayTracingSubMeshFlags.Enabled | RayTracingSubMeshFlags.UniqueAnyHitCalls : RayTracingSubMeshFlags.Disabled;
                if (visible) { proxyMats[i] = VeilProxyMaterial(m); any = true; }
                // Hidden submeshes get the shared _disabledMaterial so every slot has a material,
                // while proxyMats stays null there; UpdateVeils and DisposeVeils skip those nulls,
                // so the shared material is never destroyed with a veil.
                slotMats[i] = visible ? proxyMats[i] : _disabledMaterial;
            }
            // No proxy is made when every veil submesh was skipped, and no veil material was
            // created in that case.
            if (!any) return false;
            var proxy = CreateMeshProxy($"{r.name} (veil) [UltraRT]", r.transform, mesh, slotMats);
            AddDynamic(r, proxy, flags, null, TransparentMask, true);
            // The proxy is read back as the last entry of _dynamic, so this relies on AddDynamic
            // having appended it there.
            _veils.Add(new VeilEntry { Source = r, Proxy = _dynamic[_dynamic.Count - 1], Materials = proxyMats });
            // Kept in step with _veils; DisposeVeils clears both together.
            _veilProxySet.Add(_dynamic[_dynamic.Count - 1]);
            // TryAddVeil and VeilProxyMaterial check the same cap before adding, so at most 24
            // lines gather until LogVeilProxies clears the list.
            if (_veilLog.Count < 24)
            {
                // At least one material matches, because the earlier Any check with PortalVeil
                // passed.
                var m = mats.First(PortalVeil);
                _veilLog.Add($"  '{GameControlPath(r.transform)}' mat '{m.name}' layer {r.gameObject.layer} size {r.bounds.size:F0}" + (r.gameObject.activeInHierarchy ? "" : " (inactive)") + (r.GetComponent<ScrollingTexture>() != null ? " scrolling" : ""));
            }
            return true;
        }

        private Material VeilProxyMaterial(Material src)
        {
            // A fresh material for each veil submesh; it is owned by the VeilEntry and destroyed
            // in DisposeVeils.
            var veil = new Material(VeilShader) { name = src.name + " [UltraRT veil]" };
            if (src.HasProperty("_MainTex"))
            {
                var tex = Tex2D(src, "_MainTex");
                // ReferenceEquals bypasses Unity's overloaded null test, so only a true null
                // reference skips the texture copy.
                if (!ReferenceEquals(tex, null)) { veil.SetTexture("_MainTex", tex); veil.SetTextureScale("_MainTex", src.GetTextureScale("_MainTex")); veil.SetTextureOffset("_MainTex", src.GetTextureOffset("_MainTex")); }
            }
            var tint = src.HasProperty("_Color") ? src.GetColor("_Color") : Color.white;
            // Opacity scales the alpha: a _Color alpha of 0.8 with _Opacity 0.5 gives 0.4.
            if (src.HasProperty("_Opacity")) tint.a *= src.GetFloat("_Opacity");
            // A beam material whose _BlendMode rounds to 3 is drawn additively.
            bool beamAdd = BeamVeil(src) && Mathf.RoundToInt(src.GetFloat("_BlendMode")) == 3;
            // Non-additive beams divide alpha by Veils.cover, floored at 0.05, and cap it at 1:
            // alpha 0.3 with cover 0.5 gives 0.6, and with cover 0 it gives 6, which is capped to
            // 1.
            if (BeamVeil(src) && !beamAdd) tint.a = Mathf.Min(1f, tint.a / Mathf.Max(0.05f, Veils.cover)); // volume stacking luminosity
            veil.SetFloat("_Additive", beamAdd ? 1f : 0f);
            veil.SetColor("_Tint", tint);
            // Vertex colours: by keyword, or by the beam shader's _VertexColors toggle.
            bool vertexColors = src.IsKeywordEnabled("_VERTEXCOLORS_ON") || src.IsKeywordEnabled("VERTEX_COLORS")
                || BeamVeil(src) && src.HasProperty("_VertexColors") && src.GetFloat("_VertexColors") > 0.5f;
            veil.SetFloat("_VertexColors", vertexColors ? 1f : 0f);
            // The scroll speed is copied only when the source has the SCROLLING keyword; otherwise
            // the veil material keeps its shader default.
            if (src.IsKeywordEnabled("SCROLLING") && src.HasProperty(IdScrollSpeed))
                veil.SetVector(IdScrollSpeed, src.GetVector(IdScrollSpeed));
            if (_veilLog.Count < 24)
                _veilLog.Add("  material " + DescribeVeilMaterial(src) + $" [keywords: {string.Join(" ", src.shaderKeywords)}; vertex colours {(vertexColors ? "on" : "off")}]");
            return veil;
        }

        // Property dump of a veil source material for the log.
        private static string DescribeVeilMaterial(Material src)
        {
            // Invariant culture keeps a dot as the decimal separator whatever the system locale.
            var inv = CultureInfo.InvariantCulture;
            var parts = new List<string>();
            var shader = src.shader;
            for (int i = 0; i < shader.GetPropertyCount(); i++)
            {
                var name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                    case ShaderPropertyType.Vector:
                        var v = src.GetVector(name);
                        // Vectors equal to all zeros or all ones are left out to keep the dump
                        // short.
                        if (v != Vector4.zero && v != Vector4.one) parts.Add($"{name}=({v.x.ToString("G3", inv)},{v.y.ToString("G3", inv)},{v.z.ToString("G3", inv)},{v.w.ToString("G3", inv)})");
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        var f = src.GetFloat(name);
                        // Zero floats are skipped, and floats stop being added once the list holds
                        // 60 entries, though vectors and textures may still be appended after
                        // that.
                        if (f != 0f && parts.Count < 60) parts.Add($"{name}={f.ToString("G3", inv)}");
                        break;
                    case ShaderPropertyType.Texture:
                        var t = src.GetTexture(name);
                        // Only the texture scale is logged, not its offset.
                        if (t != null) parts.Add($"{name}='{t.name}' {t.width}x{t.height} ST ({src.GetTextureScale(name).x.ToString("G3", inv)},{src.GetTextureScale(name).y.ToString("G3", inv)})");
                        break;
                }
            }
            return $"'{src.name}': " + string.Join(" ", parts);
        }

        public void UpdateVeils()
        {
            // Reset on every call, then counts entries whose proxy is visible and whose source
            // still exists.
            VeilsVisible = 0;
            if (_veils.Count == 0) return;
            // Created once and reused for every source on later calls.
            if (_veilBlock == null) _veilBlock = new MaterialPropertyBlock();
            float time = Time.timeSinceLevelLoad;
            foreach (var v in _veils)
            {
                // Unity's null test also catches source renderers that have been destroyed.
                if (!v.Proxy.Visible || v.Source == null) continue;
                VeilsVisible++;
                Vector4 scroll = Vector4.zero;
                // The scroll offset comes from the source renderer's property block; a renderer
                // without a block gives a zero offset.
                if (v.Source.HasPropertyBlock()) { v.Source.GetPropertyBlock(_veilBlock); scroll = _veilBlock.GetVector(ScrollOffsetId); }
                foreach (var m in v.Materials)
                {
                    if (m == null) continue;
                    // All materials of one veil get the same offset and the same time value.
                    m.SetVector(ScrollOffsetId, scroll);
                    m.SetFloat(ScrollTimeId, time);
                }
            }
        }

        private void LogVeilProxies()
        {
            // Nothing is logged when there are no veils and no pending lines.
            if (_veils.Count == 0 && _veilLog.Count == 0) return;
            _log.LogInfo($"Veil proxies: {_veils.Count} renderers (mask 0x{TransparentMask:X2}, collected behind portals by the veil pass)"
                + (VeilShader == null ? " (veil shader missing)" : ""));
            foreach (var line in _veilLog) _log.LogInfo(line);
            // Clearing the list lets the 24-line cap apply afresh to the next batch of veils.
            _veilLog.Clear();
        }

        private void DisposeVeils()
        {
            DisposeVeilRtas();
            foreach (var v in _veils)
                foreach (var m in v.Materials)
                    if (m != null) UnityEngine.Object.Destroy(m);
            _veils.Clear();
            _veilProxySet.Clear();
            // Cleared here so it reads 0 until UpdateVeils counts again.
            VeilsVisible = 0;
        }

        // Hidden tiny instances (mask 0), one per warm-up shader, so the RT pipelines never change mid-level.
        private void AddWarmHitGroups()
        {
            // Nothing is added when warm hit groups are off or there is no acceleration structure.
            if (!WarmHitGroups || Rtas == null) return;
            var names = new List<string>();
            foreach (var shader in WarmHitShaders)
            {
                // Deduplicated by name, so two shader objects with the same name yield a single
                // instance.
                if (shader == null || names.Contains(shader.name)) continue;
                // The quad is built once, a 1 mm square of two triangles, and shared by every warm
                // instance.
                if (_warmQuad == null)
                {
                    _warmQuad = new Mesh { name = "UltraRT warm hit group quad" };
                    _warmQuad.vertices = new[] { new Vector3(0f, 0f, 0f), new Vector3(0.001f, 0f, 0f), new Vector3(0.001f, 0.001f, 0f), new Vector3(0f, 0.001f, 0f) };
                    _warmQuad.triangles = new[] { 0, 1, 2, 0, 2, 3 };
                    _warmQuad.RecalculateNormals();
                    _warmQuad.RecalculateBounds();
                    // Passing false keeps the CPU copy of the mesh readable after upload.
                    _warmQuad.UploadMeshData(false);
                }
                var mat = new Material(shader) { name = "UltraRT warm " + shader.name };
                _warmMaterials.Add(mat);
                var proxy = CreateMeshProxy("UltraRT warm " + shader.name + " [UltraRT]", null, _warmQuad, new[] { mat });
                Rtas.AddInstance(proxy, new[] { RayTracingSubMeshFlags.Enabled }, true, false, 0u, 0u);
                names.Add(shader.name);
            }
            // Counts distinct names only; null and duplicate shaders are not included.
            WarmHitGroupCount = names.Count;
            _log.LogInfo($"Warm hit groups: {names.Count} hidden instances (mask 0) so the RT pipelines never change mid-level: {string.Join(", ", names)}");
        }

        private void DisposeWarmHitGroups()
        {
            foreach (var m in _warmMaterials)
                if (m != null) UnityEngine.Object.Destroy(m);
            _warmMaterials.Clear();
            // Set to null so a later AddWarmHitGroups builds the quad again.
            if (_warmQuad != null) UnityEngine.Object.Destroy(_warmQuad);
            _warmQuad = null;
            WarmHitGroupCount = 0;
        }

        public int StaticRecordsActive { get; private set; }
        public int StaticInstancesActive { get; private set; }

        private void BuildStaticGroups(Dictionary<Mesh, List<MeshRenderer>> batches)
        {
            var clock = System.Diagnostics.Stopwatch.StartNew();
            // Toggle targets are rebuilt from scratch on each build, and the scan includes
            // inactive objects.
            _toggles.Clear();
            CollectToggleTargets(UnityEngine.Object.FindObjectsOfType<MonoBehaviour>(true));
            foreach (var cp in UnityEngine.Object.FindObjectsOfType<CheckPoint>(true)) TrackCheckpoint(cp);
            // Time spent scanning toggle targets and checkpoints.
            double scanMs = clock.Elapsed.TotalMilliseconds;

            var sources = new List<StaticSource>();
            var extras = new List<(MeshRenderer r, List<TransparentKind> kinds)>(); // beams/rays over already-combined meshes
            foreach (var kvp in batches)
            {
                // A batch with no usable slot gives null and is left out of _combined.
                var c = CreateCombined(kvp.Key, kvp.Value);
                if (c == null) continue;
                _combined[kvp.Key] = c;
                foreach (var r in kvp.Value)
                {
                    var s = CreateSource(c, r);
                    if (s != null) sources.Add(s);
                    // Beams and rays lifted over this renderer are remembered for
                    // NoteStaticTransparent after the groups are built.
                    var lifted = AddLiftedTransparents(r, c);
                    if (lifted.Count > 0) extras.Add((r, lifted));
                }
            }
            // Count batched transparents that got neither a transparent slot nor a lifted proxy.
            foreach (var kvp in batches)
                foreach (var r in kvp.Value)
                    if (TransparentCandidate(r, r.sharedMaterials))
                    { if (!_combined.TryGetValue(kvp.Key, out var c) || !HasTransparentSlot(c, r)) if (!extras.Any(e => e.r == r)) _transparentStatic++; }
            // The atlas counters in the following log are filled while the sources and combined
            // meshes above are built.
            Maps.BuildAtlases();
            if (Maps.Available) _log.LogInfo($"Material maps: atlas slots mapped per original submesh {_atlasSpansRanged}, by dominant material {_atlasSpansWhole}, "
                + $"skipped (several materials, ranges unknown) {_atlasSpansSkipped}");
            // Covers everything from the end of the scan until after the atlases, including
            // CreateCombined's CPU reads of the batch meshes.
            double readbackMs = clock.Elapsed.TotalMilliseconds - scanMs;

            // The watch mode rises from 0 until the distinct watch keys fit MaxWatchers, stopping
            // at 2 even if that mode still exceeds the limit.
            _watchMode = 0;
            while (_watchMode < 2 && sources.Select(s => WatchFor(s, _watchMode)).Distinct().Count() > MaxWatchers) _watchMode++;
            // Keys[0] and Watch must hold the same key for the chosen mode.
            foreach (var s in sources) s.Keys[0] = s.Watch = WatchFor(s, _watchMode);

            // Hit groups: tiny-part coalescing runs first so any level benefits from it; then the
            // finest level whose record count fits the budget is used (level 4 if none does).
            var combinedList = _combined.Values.ToList();
            int tinyGroups = CoalesceTinyGroups(combinedList);
            var fullCounts = new int[5];
            // Record counts for every level are kept for the log; knownCounts is the version
            // logged as without atlas variants.
            for (int lv = 0; lv < 5; lv++) fullCounts[lv] = CountRecords(combinedList, lv, false);
            var knownCounts = new int[5];
            for (int lv = 0; lv < 5; lv++) knownCounts[lv] = CountRecords(combinedList, lv, true);
            int level = 4;
            // A ForceGroupLevel from 0 to 4 overrides the budget; otherwise the first fitting
            // level wins, so with counts 900/600/300/200/100 and a budget of 500, level 2 is
            // chosen.
            if (ForceGroupLevel >= 0 && ForceGroupLevel < 5) level = ForceGroupLevel;
            else
                for (int cand = 0; cand < 5; cand++)
                    if (fullCounts[cand] <= StaticRecordBudget) { level = cand; break; }
            _groupLevel = level;
            CreateGroups(combinedList, level);
            // With activation off, every slot is marked as having one visible source, so all of
            // the static geometry stays in use.
            if (StaticActivation) foreach (var s in sources) RegisterSource(s);
            else foreach (var c in combinedList) foreach (var sl in c.Slots) if (sl != null) sl.VisibleSources = 1;
            // Every group is marked dirty so its instances are rebuilt on the next update.
            foreach (var g in _groups) MarkGroupDirty(g);
            foreach (var s in sources) NoteStaticTransparent(s, false);
            foreach (var (r, kinds) in extras) NoteStaticTransparent(r, kinds, false);
            if (_lifted.Count > 0 || _liftedFailed > 0)
                _log.LogInfo($"Static displaced slots: {_lifted.Count} lifted out of the static groups ({_lifted.Values.Count(l => l.Opaque)} opaque), {_liftedProxies} dynamic proxies ({_liftedOpaque} opaque), {_liftedFailed} failed");

            // Summed in bytes and shown in MB (1048576 bytes each) in the log below.
            long cpuBytes = combinedList.Sum(c => c.CpuBytes);
            int flagsModeCount = combinedList.Count(c => c.FlagsMode);
            _log.LogInfo($"Static activation groups: level {level} ({LevelNames[level]}), {_groups.Count} groups, {_staticPartsTotal} part instances, "
                + $"{_staticRecordsTotal} records (budget {StaticRecordBudget}; by level {string.Join("/", fullCounts)}), "
                + $"{_watchers.Count} watchers ({WatchModeNames[_watchMode]}), {_toggles.Count} toggle targets, {sources.Count} sources, {tinyGroups} tiny groups folded, "
                + $"{flagsModeCount} combined meshes in flags mode, CPU copy {cpuBytes / 1048576.0:F1} MB, "
                + $"took {clock.Elapsed.TotalMilliseconds:F0} ms (toggle scan {scanMs:F0} ms, readback {readbackMs:F0} ms)" + (StaticActivation ? "" : " [activation OFF]"));
            if (_atlasVariants.Count > 0)
                _log.LogInfo($"Reflection material variants: {_atlasVariants.Count} atlas variants; static records at level {level}: {fullCounts[level]} "
                    + $"(without variants {knownCounts[level]}; by level {string.Join("/", knownCounts)})");
            // Logs the 8 groups with the most indices; triangles are index count divided by 3.
            foreach (var g in _groups.OrderByDescending(g => g.Slots.Where(l => l != null).Sum(l => l.Sum(s => s.IndexCount))).Take(8))
                _log.LogInfo($"  group '{g.Combined.Name}' / '{g.Name}': {g.Slots.Where(l => l != null).Sum(l => l.Count)} submeshes, "
                    + $"{g.Slots.Where(l => l != null).Sum(l => l.Sum(s => s.IndexCount)) / 3:N0} tris, {g.Parts.Where(p => p != null).Sum(p => p.FullRecords)} records");
        }

        private Combined CreateCombined(Mesh combined, List<MeshRenderer> sources)
        {
            int sub = combined.subMeshCount;
            // The batch root and the instance id are taken from the first source renderer, so the
            // list must not be empty.
            var c = new Combined
            {
                Mesh = combined, Name = combined.name,
                // the batch's root transform, read via reflection
                Root = StaticBatchRoot?.GetValue(sources[0]) as Transform,
                Id = (uint)sources[0].gameObject.layer,
                Slots = new Slot[sub], SubMaterials = Enumerable.Repeat<Material>(_disabledMaterial, sub).ToArray(),
                Bounds = combined.bounds,
            };
            bool any = false;
            // renderers with captured original materials first; a slot keeps the first material it gets
            foreach (var renderer in sources.OrderBy(r => OriginalMaterials.IsCaptured(r) ? 0 : 1))
            {
                var mats = renderer.sharedMaterials;
                bool rend = TransparentCandidate(renderer, mats);
                for (int i = 0; i < mats.Length; i++)
                {
                    // The slot is the renderer's first submesh in the batch plus the material
                    // index: start 5 with the third material gives slot 7.
                    int s = renderer.subMeshStartIndex + i;
                    // Out-of-range slots are skipped, as are slots already claimed by an earlier
                    // renderer, which keeps the first material.
                    if (s < 0 || s >= sub || c.Slots[s] != null) continue;
                    // Only triangle submeshes can be traced.
                    if (combined.GetTopology(s) != MeshTopology.Triangles) continue;
                    var kind = rend ? TransparentClassifier.Of(mats[i]) : TransparentKind.None;
                    if (kind != TransparentKind.None)
                    {
                        // transparent slot: its own transparent proxy material, no atlas
                        var trans = TransparentProxy(mats[i], kind);
                        // Part bits: 4 marks a transparent slot, 1 two-sided, and 2 a sky wall,
                        // which is set only for opaque slots.
                        c.Slots[s] = new Slot { Sub = s, Material = trans, BaseMaterial = trans, Source = renderer, Kind = kind, Part = 4 | (IsTwoSided(trans) ? 1 : 0) };
                        c.SubMaterials[s] = trans;
                        any = true;
                        continue;
                    }
                    // Untraceable materials leave the slot null, and its sub-material stays
                    // _disabledMaterial.
                    if (!Traceable(mats[i])) continue;
                    var proxy = Proxy(mats[i]);
                    var material = IsAtlasProxy(proxy) ? AtlasVariant(proxy, renderer) : CausticVariant(proxy, renderer);
                    c.Slots[s] = new Slot { Sub = s, Material = material, BaseMaterial = proxy, Source = renderer,
                        Part = (IsTwoSided(proxy) ? 1 : 0) | (IsSkyWall(proxy) ? 2 : 0) };
                    c.SubMaterials[s] = material;
                    any = true;
                }
            }
            // Null when no submesh received a transparent or traceable material.
            if (!any) return null;
            // Log each distinct vertex attribute layout of the batched meshes once.
            if (_loggedLayouts.Add(string.Join(",", combined.GetVertexAttributes().Select(a => a.attribute))))
                _log.LogInfo($"Vertex layout of '{combined.name}': "
                    + string.Join(", ", combined.GetVertexAttributes().Select(a => $"{a.attribute}:{a.format}x{a.dimension}@s{a.stream}")) + " | sources' shader: " + sources[0].sharedMaterial?.shader?.name);
            bool cpuOk = TryReadCombined(c);
            if (cpuOk) LiftDisplacedTransparents(c);
            // Flags mode is used when submesh merging is turned off or the CPU read failed;
            // lifting and atlas cells need a successful read.
            c.FlagsMode = NoSubmeshMerge || !cpuOk;
            if (cpuOk) AddAtlasCells(c);
            return c;
        }
    }
}
