/*
 * Builds diagnostic text for renderers and their ray-traced proxies, copies scrolling and rain
 * material state from source materials onto proxy materials, and decides whether a static mesh
 * renderer can be queued for merging. DescribeRenderer builds one description from
 * DescribeProxyState, DescribeProps and MeanVertexColour, reusing the shared ProbeBlock for every
 * property-block read. ApplyScrolling feeds the ScrollingMaterials counter and _scrollLog, which
 * LogScrolling writes out and empties. RegisterRain and RegisterRainVariant fill _rainBySource and
 * _rainByProxy, which SyncRain walks on each call, with Apply doing the property copying.
 * TryQueueStaticDynamic appends accepted renderers to _sdCandidates, and AddFallbackDynamic turns
 * one candidate into a standalone dynamic proxy.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;

namespace UltraRT
{
    internal sealed partial class SceneProxies : IDisposable
    {
        /// <summary>
        /// Appends sections in a fixed order. Proxy details come first when bySource has r.
        /// Otherwise static-slot and original-material details appear if r is statically batched,
        /// or " NO PROXY" if not. Then come particle or skinned extras, and finally one line per
        /// shared material. dist is only printed.
        /// </summary>
        private string DescribeRenderer(Renderer r, float dist, Dictionary<Renderer, DynamicProxy> bySource)
        {
            var b = new StringBuilder();
            // The header shows path, renderer type, layer, distance, bounds size, static batching
            // and whether _known already holds r.
            b.Append(string.Format("'{0}' {1} L{2} d={3:F1} size={4:F1} static={5} ",
                GameControlPath(r.transform), r.GetType().Name, r.gameObject.layer, dist,
                r.bounds.size.magnitude, r.isPartOfStaticBatch)
                + string.Format("known={0}", _known.Contains(r)));
            if (bySource.TryGetValue(r, out var dp))
            {
                // "-" stays when the proxy is gone, has no MeshFilter or no mesh; otherwise the
                // mesh name, readability and mean vertex colour are shown.
                string meshInfo = "-";
                if (dp.Proxy != null)
                {
                    var mf = dp.Proxy.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null)
                    {
                        meshInfo = mf.sharedMesh.name + " readable=" + mf.sharedMesh.isReadable
                            + MeanVertexColour(mf.sharedMesh);
                    }
                }
                // Null proxy materials print as "-"; with no proxy the list is empty rather than
                // "-".
                string matNames = dp.Proxy != null
                    ? string.Join(",", dp.Proxy.sharedMaterials.Select(m => m != null ? m.name : "-"))
                    : "";
                // det is the determinant of the source's localToWorld matrix, so a negative value
                // marks a mirrored transform.
                b.Append(string.Format(" proxy[visible={0} mask=0x{1:X} twoSided={2} det={3:F2} scale={4:F2} ",
                    dp.Visible, dp.Mask, dp.TwoSided, r.transform.localToWorldMatrix.determinant, r.transform.lossyScale)
                    + string.Format("pos={0:F2} proxyPos={1:F2} ", r.transform.position,
                        dp.Proxy != null ? dp.Proxy.transform.position : Vector3.zero)
                    + "mesh=" + meshInfo
                    + " mats=" + matNames
                    + " " + DescribeProxyState(dp)
                    + "]");
            }
            else if (r.isPartOfStaticBatch)
            {
                b.Append(" (static slot)");
                // Linear search of _staticSources; a miss yields null and the slot listing is
                // skipped.
                var src = _staticSources.FirstOrDefault(x => x.Renderer == r);
                if (src?.SlotByMat != null)
                {
                    for (int i = 0; i < src.SlotByMat.Length; i++)
                    {
                        var slot = src.SlotByMat[i];
                        // Null slots are skipped, but the printed index is still the material
                        // index, so gaps stay visible.
                        if (slot == null)
                        {
                            continue;
                        }
                        b.Append(string.Format("\n      slot[{0}] sub={1} part={2} kind={3} visible={4} proxy='{5}' shader='{6}'",
                            i, slot.Sub, slot.Part, slot.Kind, slot.VisibleSources,
                            slot.Material?.name, slot.Material?.shader?.name));
                    }
                }
                // Original materials are only listed for MeshRenderers registered in
                // OriginalMaterials; the index column shows -1 when indices is null or shorter
                // than orig.
                if (r is MeshRenderer mr && OriginalMaterials.TryGet(mr, out var orig, out var indices, out var kind))
                {
                    for (int i = 0; i < orig.Length; i++)
                    {
                        if (orig[i] == null)
                        {
                            continue;
                        }
                        b.Append(string.Format("\n      orig[{0}] ({1}, {2} idx) '{3}' shader='{4}' ",
                            i, kind, indices != null && i < indices.Length ? indices[i] : -1,
                            orig[i].name, orig[i].shader?.name)
                            + "kw=[" + string.Join(" ", orig[i].shaderKeywords) + "] props{"
                            + DescribeProps(orig[i], null) + "}");
                    }
                }
            }
            else
            {
                b.Append(" NO PROXY");
            }
            // The particle section needs a ParticleSystem on the same object; startSize is printed
            // as constant..constantMax. A ParticleSystemRenderer without one falls to the else
            // branch and gets only its position.
            if (r is ParticleSystemRenderer psr && r.GetComponent<ParticleSystem>() is ParticleSystem ps)
            {
                b.Append(string.Format(" particles[mode={0} align={1} count={2} size={3:F2}..{4:F2} pos={5:F2}]",
                    psr.renderMode, psr.alignment, ps.particleCount,
                    ps.main.startSize.constant, ps.main.startSize.constantMax, r.transform.position));
            }
            else if (!(r is MeshRenderer) && !(r is SkinnedMeshRenderer))
            {
                b.Append(string.Format(" pos={0:F2}", r.transform.position));
            }
            if (r is SkinnedMeshRenderer smr)
            {
                // Counts null entries in the bone array.
                int nullBones = smr.bones.Count(x => x == null);
                var anim = r.GetComponentInParent<Animator>();
                b.Append(string.Format(" skinned[mesh={0} root={1} bones={2} null={3} offscreen={4} ",
                    smr.sharedMesh?.name, smr.rootBone?.name, smr.bones.Length, nullBones, smr.updateWhenOffscreen)
                    + "anim=" + (anim != null
                        ? string.Format("{0} enabled={1} cull={2} ctrl={3}",
                            anim.name, anim.enabled, anim.cullingMode, anim.runtimeAnimatorController?.name)
                        : "-")
                    + "]");
            }
            b.Append(string.Format(" hasMPB={0}", r.HasPropertyBlock()));
            var shared = r.sharedMaterials;
            for (int i = 0; i < shared.Length; i++)
            {
                var m = shared[i];
                if (m == null)
                {
                    b.Append(string.Format("\n      [{0}] null", i));
                    continue;
                }
                b.Append(string.Format("\n      [{0}] '{1}' shader='{2}' q={3} traceable={4} transp={5} lava={6} kw=[{7}]",
                    i, m.name, m.shader?.name, m.renderQueue, Traceable(m),
                    TransparentClassifier.Of(m), LavaClassifier.IsLava(m), string.Join(" ", m.shaderKeywords)));
                b.Append(" props{" + DescribeProps(m, null) + "}");
                // Reads the block for material index i into the shared ProbeBlock, overwriting it
                // each pass. Overrides are described through m's shader property list, so
                // overridden names the shader lacks are not shown.
                r.GetPropertyBlock(ProbeBlock, i);
                if (!ProbeBlock.isEmpty)
                {
                    b.Append(" mpb[" + i + "]{" + DescribeProps(m, ProbeBlock) + "}");
                }
            }
            // Then the renderer-wide block, described with the first material's shader; skipped
            // when there are no materials or the first is null.
            r.GetPropertyBlock(ProbeBlock);
            if (!ProbeBlock.isEmpty && shared.Length != 0 && shared[0] != null)
            {
                b.Append("\n      mpb{" + DescribeProps(shared[0], ProbeBlock) + "}");
            }
            return b.ToString();
        }

        /// <summary>
        /// Returns "proxy=null" early. Otherwise it reports how many _dynamic entries share this
        /// source, the proxy's activity and ray tracing mode, and placedAt. placedAt is the
        /// translation column of CurM. The mesh layout is added when a mesh is found.
        /// </summary>
        private string DescribeProxyState(DynamicProxy dp)
        {
            var proxy = dp.Proxy;
            if (proxy == null)
            {
                return "proxy=null";
            }
            // Linear scan of _dynamic; a count above 1 means several entries track the same
            // source.
            int entries = _dynamic.Count(x => x.Source == dp.Source);
            var b = new StringBuilder(string.Format("entries={0} active={1} enabled={2} rt={3} layer={4} ",
                entries, proxy.gameObject.activeInHierarchy, proxy.enabled, proxy.rayTracingMode, proxy.gameObject.layer)
                + string.Format("placedAt={0:F2} hasChanged={1} ", (Vector3)dp.CurM.GetColumn(3), dp.SourceTransform.hasChanged)
                + string.Format("parentIsSource={0} flags=[{1}]", proxy.transform.parent == dp.Source.transform,
                    string.Join(",", dp.Flags.Select(f => ((int)f).ToString()))));
            // Skinned proxies carry their own mesh; other proxies read it from a MeshFilter, and a
            // missing filter gives null.
            var mesh = proxy is SkinnedMeshRenderer skinned
                ? skinned.sharedMesh
                : proxy.GetComponent<MeshFilter>()?.sharedMesh;
            if (mesh != null)
            {
                // The position format prints as format and dimension, e.g. "Float32x3". topo lists
                // each submesh as topology:indexCount, e.g. "Triangles:36".
                b.Append(string.Format(" verts={0} idx={1} sub={2} pos={3} ",
                    mesh.vertexCount, mesh.indexFormat, mesh.subMeshCount,
                    mesh.HasVertexAttribute(VertexAttribute.Position)
                        ? mesh.GetVertexAttributeFormat(VertexAttribute.Position) + "x"
                            + mesh.GetVertexAttributeDimension(VertexAttribute.Position)
                        : "none")
                    + string.Format("streams={0} topo=[{1}]", mesh.vertexBufferCount,
                        string.Join(",", Enumerable.Range(0, mesh.subMeshCount)
                            .Select(s => mesh.GetTopology(s) + ":" + mesh.GetSubMesh(s).indexCount))));
            }
            return b.ToString();
        }

        // Without a block: the material's values for properties worth reading.
        // With a block: only what the block overrides.
        private static string DescribeProps(Material m, MaterialPropertyBlock block)
        {
            var shader = m.shader;
            if (shader == null)
            {
                // A material without a shader yields an empty property list.
                return "";
            }
            var props = new List<string>();
            for (int i = 0, n = shader.GetPropertyCount(); i < n; i++)
            {
                var name = shader.GetPropertyName(i);
                switch (shader.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color:
                    case ShaderPropertyType.Vector:
                        if (block != null)
                        {
                            // Colours and vectors are both tested with HasVector and HasColor and
                            // read back with GetVector, so either setter is caught.
                            if (block.HasVector(name) || block.HasColor(name))
                            {
                                props.Add(string.Format("{0}={1:F3}", name, block.GetVector(name)));
                            }
                        }
                        else if (Interesting(name))
                        {
                            props.Add(string.Format("{0}={1:F3}", name, m.GetVector(name)));
                        }
                        break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                        if (block != null)
                        {
                            if (block.HasFloat(name))
                            {
                                props.Add(string.Format("{0}={1:F3}", name, block.GetFloat(name)));
                            }
                        }
                        else if (Interesting(name))
                        {
                            props.Add(string.Format("{0}={1:F3}", name, m.GetFloat(name)));
                        }
                        break;
                    case ShaderPropertyType.Texture:
                        if (block != null)
                        {
                            if (block.HasTexture(name))
                            {
                                // Block textures print only their name; a null texture prints
                                // "name=" with nothing after it.
                                props.Add(name + "=" + block.GetTexture(name)?.name);
                            }
                        }
                        else
                        {
                            // Without a block, textures bypass Interesting and are listed whenever
                            // the material has one, with dimension, size and filter mode.
                            var tex = m.GetTexture(name);
                            if (tex != null)
                            {
                                props.Add(string.Format("{0}={1}({2} {3}x{4} {5})",
                                    name, tex.name, tex.dimension, tex.width, tex.height, tex.filterMode));
                            }
                        }
                        break;
                }
            }
            return string.Join(" ", props);
        }

        /// <summary>
        /// Matches names by case-insensitive substring, except _Cutoff and _CullMode, which must
        /// match exactly. For example "_EmissionColor" passes and "_Glossiness" does not.
        /// </summary>
        private static bool Interesting(string name) =>
            name.IndexOf("Color", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Emissi", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Opac", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Fill", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Blend", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Mesh", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Alpha", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Surface", StringComparison.OrdinalIgnoreCase) >= 0
            || name == "_Cutoff"
            || name == "_CullMode"
            || name.IndexOf("Clip", StringComparison.OrdinalIgnoreCase) >= 0
            || name.IndexOf("Intensity", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Averages colors32 into 0..1 channels. It returns "" for a null or unreadable mesh and
        /// for any exception, and " vcol=none" when the mesh has no colours.
        /// </summary>
        private static string MeanVertexColour(Mesh m)
        {
            try
            {
                if (m == null || !m.isReadable)
                {
                    return "";
                }
                var colours = m.colors32;
                if (colours == null || colours.Length == 0)
                {
                    return " vcol=none";
                }
                var sum = Vector4.zero;
                foreach (var c in colours)
                {
                    sum += new Vector4(c.r, c.g, c.b, c.a);
                }
                // The sums are bytes, so dividing by 255 times the vertex count gives the mean:
                // two vertices with r 255 and 0 give 255/(255·2) = 0.50.
                sum /= 255f * colours.Length;
                // Invariant formatting keeps '.' as the decimal separator whatever the culture.
                return FormattableString.Invariant($" vcol=({sum.x:F2}, {sum.y:F2}, {sum.z:F2}, {sum.w:F2})");
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// A running total of materials ApplyScrolling has set up; nothing in this file resets it.
        /// </summary>
        public int ScrollingMaterials { get; private set; }

        /// <summary>
        /// Only acts when the source has the SCROLLING keyword and a scroll speed property. It sets
        /// the proxy's scrolling flag to 1, copies speed and offset (zero when absent), and counts
        /// the material.
        /// </summary>
        private void ApplyScrolling(Material src, Material proxy)
        {
            if (src == null || !src.IsKeywordEnabled("SCROLLING") || !src.HasProperty(IdScrollSpeed))
            {
                return;
            }
            var speed = src.GetVector(IdScrollSpeed);
            var offset = src.HasProperty(IdScrollOffset) ? src.GetVector(IdScrollOffset) : Vector4.zero;
            proxy.SetFloat(IdScrolling, 1f);
            proxy.SetVector(IdScrollSpeed, speed);
            proxy.SetVector(IdScrollOffset, offset);
            // Velocity starts at the baked speed; ScrollVelocity computes the traced speed, which
            // can add a ScrollingTexture component's speed.
            proxy.SetVector(IdScrollVelocity, speed);
            ScrollingMaterials++;
            // Only the first 16 materials are logged, but ScrollingMaterials
            // counts all of them. LogScrolling clears the log and leaves the counter alone.
            if (_scrollLog.Count < 16)
            {
                _scrollLog.Add(string.Format(
                    "'{0}' speed ({1:G3}, {2:G3}) offset ({3:G3}, {4:G3}) tex {5} ST {6} kw [{7}]",
                    src.name, speed.x, speed.y, offset.x, offset.y,
                    src.mainTexture != null ? src.mainTexture.name : "-", src.mainTextureScale,
                    string.Join(" ", src.shaderKeywords)));
            }
        }

        // Speed the proxy actually traces with: the material's baked speed plus
        // the source's ScrollingTexture speed, looked up once per sync state.
        private static Vector4 ScrollVelocity(SyncState sync, Renderer source, Material shared)
        {
            // ScrollLooked is set even when no ScrollingTexture exists, so GetComponent runs at
            // most once per sync state.
            if (!sync.ScrollLooked)
            {
                sync.ScrollLooked = true;
                sync.ScrollTex = source != null
                    ? source.GetComponent<ScrollingTexture>() : null;
            }
            // Example: baked speed x 0.1 plus scrollSpeedX 0.2 gives x 0.3; z and w stay as baked.
            var v = shared.GetVector(IdScrollSpeed);  // source baked speed
            if (sync.ScrollTex != null)
            {
                v.x += sync.ScrollTex.scrollSpeedX;
                v.y += sync.ScrollTex.scrollSpeedY;
            }
            return v;
        }

        /// <summary>
        /// The flag is a float, so above 0.5 counts as on; ApplyScrolling writes 1.
        /// </summary>
        private static bool ProxyScrolls(Material m) =>
            m != null && m.HasProperty(IdScrolling) && m.GetFloat(IdScrolling) > 0.5f;

        /// <summary>
        /// The number of rain sources found on during the last SyncRain.
        /// </summary>
        public int RainyMaterials { get; private set; }

        /// <summary>
        /// Only materials with a _RainDrops property take part. A new target holding this one proxy
        /// replaces any earlier entry for the same source, and its first state follows the RAIN
        /// keyword and the global toggle.
        /// </summary>
        private void RegisterRain(Material src, Material proxy)
        {
            if (src == null || !src.HasProperty("_RainDrops"))
            {
                return;
            }
            var target = new RainTarget { Source = src };
            target.Proxies.Add(proxy);
            _rainBySource[src] = target;
            _rainByProxy[proxy] = target;
            Apply(target, src.IsKeywordEnabled("RAIN") && RainEnabled);
        }

        /// <summary>
        /// A variant of an atlas proxy joins that proxy's target; an unregistered atlasProxy is
        /// ignored. Apply is forced because On does not change, yet the new variant still needs the
        /// current state.
        /// </summary>
        private void RegisterRainVariant(Material atlasProxy, Material variant)
        {
            if (!_rainByProxy.TryGetValue(atlasProxy, out var target))
            {
                return;
            }
            target.Proxies.Add(variant);
            _rainByProxy[variant] = target;
            Apply(target, target.On, true);
        }

        // Follows each rain source's RAIN keyword and the global toggle,
        // updating its proxies when the state changes.
        public void SyncRain()
        {
            int raining = 0;
            foreach (var target in _rainBySource.Values)
            {
                // Sources that have been destroyed are skipped and not counted.
                if (target.Source == null)
                {
                    continue;
                }
                bool on = RainEnabled && target.Source.IsKeywordEnabled("RAIN");
                if (on != target.On)
                {
                    Apply(target, on);
                }
                if (target.On)
                {
                    raining++;
                }
            }
            // Logs only when the count of raining sources differs from the last call's.
            if (raining != RainyMaterials)
            {
                _log.LogInfo(string.Format("Rain: {0} of {1} rain-capable proxy sources raining now",
                    raining, _rainBySource.Count));
            }
            RainyMaterials = raining;
        }

        /// <summary>
        /// Skips work only when the state is unchanged, not forced, and the first proxy's rain flag
        /// already matches. A first proxy whose flag was changed by other code therefore triggers a
        /// full rewrite. With no proxies the check fails, and only On is updated.
        /// </summary>
        private static void Apply(RainTarget t, bool on, bool force = false)
        {
            if (on == t.On && !force && t.Proxies.Count > 0
                && t.Proxies[0].GetFloat(RainId) == (on ? 1f : 0f))
            {
                return;
            }
            t.On = on;
            var src = t.Source;
            foreach (var proxy in t.Proxies)
            {
                if (proxy == null)
                {
                    continue;
                }
                proxy.SetFloat(RainId, on ? 1f : 0f);
                // Turning rain off only clears the flag; copied rain properties stay on the proxy.
                if (!on)
                {
                    continue;
                }
                // Turning on copies each listed float, colour and non-null texture the source
                // actually has.
                foreach (var name in RainFloats)
                {
                    if (src.HasProperty(name))
                    {
                        proxy.SetFloat(name, src.GetFloat(name));
                    }
                }
                foreach (var name in RainColors)
                {
                    if (src.HasProperty(name))
                    {
                        proxy.SetColor(name, src.GetColor(name));
                    }
                }
                foreach (var name in RainTextures)
                {
                    if (src.HasProperty(name))
                    {
                        var tex = src.GetTexture(name);
                        if (tex != null)
                        {
                            proxy.SetTexture(name, tex);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Looks at active proxies whose source is a MeshRenderer with a ScrollingTexture. It
        /// counts all of them but describes only the first six, comparing the game-side offset with
        /// the proxy material's offset and velocity. It returns null when none are found.
        /// </summary>
        public string DescribeScrolling()
        {
            var found = new List<string>();
            int scrolling = 0;
            var block = new MaterialPropertyBlock();
            foreach (var dp in _active)
            {
                if (dp.Source == null || dp.Proxy == null)
                {
                    continue;
                }
                var mr = dp.Source as MeshRenderer;
                if (mr == null)
                {
                    continue;
                }
                var st = mr.GetComponent<ScrollingTexture>();
                if (st == null)
                {
                    continue;
                }
                scrolling++;
                if (found.Count >= 6)
                {
                    continue;
                }
                mr.GetPropertyBlock(block);
                // An empty property block gives a zero offset instead of a read.
                var inst = block.isEmpty
                    ? Vector4.zero
                    : block.GetVector(IdScrollOffset);
                var pm = dp.Proxy.sharedMaterial;
                var gpu = pm != null && pm.HasProperty(IdScrollOffset)
                    ? pm.GetVector(IdScrollOffset) : Vector4.zero;
                var vel = pm != null && pm.HasProperty(IdScrollVelocity)
                    ? pm.GetVector(IdScrollVelocity) : Vector4.zero;
                found.Add(string.Format(
                    "'{0}' speed ({1:G3}, {2:G3}) offset game ({3:F3}, {4:F3}) rt ({5:F3}, {6:F3}) velocity rt ({7:G3}, {8:G3}) proxy scrolls {9} hot {10}",
                    mr.name, st.scrollSpeedX, st.scrollSpeedY,
                    inst.x, inst.y, gpu.x, gpu.y, vel.x, vel.y,
                    ProxyScrolls(pm), dp.Sync?.Hot));
            }
            if (scrolling == 0)
            {
                return null;
            }
            return string.Format("Scrolling textures: {0} active ScrollingTexture renderers: {1}", scrolling, string.Join("; ", found));
        }

        /// <summary>
        /// Writes nothing while no scrolling material has been counted.
        /// </summary>
        private void LogScrolling()
        {
            if (ScrollingMaterials == 0)
            {
                return;
            }
            _log.LogInfo(string.Format("Scrolling textures: {0} traced SCROLLING materials: {1}",
                ScrollingMaterials, string.Join("; ", _scrollLog)));
            _scrollLog.Clear();
        }

        // True when the type name contains one of the dynamic substrings; cached per type.
        private static bool IsDynamicComponentType(Type t)
        {
            if (t == null)
            {
                return false;
            }
            // Negative results are cached too, so each component type's name is scanned only once.
            if (SdTypeDynamicCache.TryGetValue(t, out var cached))
            {
                return cached;
            }
            var name = t.Name;
            bool dyn = false;
            for (int i = 0; i < SdDynamicComponentSubstrings.Length; i++)
            {
                if (name.IndexOf(SdDynamicComponentSubstrings[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    dyn = true;
                    break;
                }
            }
            SdTypeDynamicCache[t] = dyn;
            return dyn;
        }

        // Queues a static mesh renderer for merging; anything that moves,
        // animates, glows or needs per-instance state stays its own dynamic proxy.
        private bool TryQueueStaticDynamic(MeshRenderer r, Mesh mesh,
            Material[] mats, bool player, bool portalLayer)
        {
            // Merging is turned off globally, and player and portal-layer renderers are never
            // merged.
            if (!MergeStaticDynamic || player || portalLayer)
            {
                return false;
            }
            // Accepts only meshes with 1 to SdMaxMeshVerts vertices and at least one submesh.
            if (mesh.vertexCount <= 0 || mesh.vertexCount > SdMaxMeshVerts
                || mesh.subMeshCount <= 0)
            {
                return false;
            }
            if (r.HasPropertyBlock())
            {
                // a property block is per-instance state of its own
                return false;
            }
            if (IsLightFixture(r) || IsGlowing(r))
            {
                return false;
            }
            // Walks r's own transform and every ancestor; any such component anywhere up the chain
            // keeps the renderer dynamic.
            for (var t = r.transform; t != null; t = t.parent)
            {
                if (t.GetComponent<Rigidbody>() != null
                    || t.GetComponent<Animator>() != null
                    || t.GetComponent<Animation>() != null)
                {
                    return false;
                }
                // gameplay objects that move, break or change state
                if (t.GetComponent<EnemyIdentifier>() != null
                    || t.GetComponent<Door>() != null
                    || t.GetComponent<Breakable>() != null
                    || t.GetComponent<Glass>() != null
                    || t.GetComponent<ItemIdentifier>() != null
                    || t.GetComponent<CheckPoint>() != null)
                {
                    return false;
                }
                // any behaviour whose type name marks it as dynamic
                foreach (var c in t.GetComponents<MonoBehaviour>())
                {
                    if (c != null && IsDynamicComponentType(c.GetType()))
                    {
                        return false;
                    }
                }
            }
            var proxies = new Material[mats.Length];
            bool anyTraceable = false, anyTwoSided = false, anySky = false;
            // Only pairs with both a material and a submesh are checked. Extra materials keep null
            // proxy slots and extra submeshes are ignored.
            int count = Math.Min(mats.Length, mesh.subMeshCount);
            for (int i = 0; i < count; i++)
            {
                var m = mats[i];
                if (!Traceable(m))
                {
                    // An untraceable material leaves its slot null but does not reject the
                    // renderer.
                    continue;
                }
                if (SourceAlphaTested(m))
                {
                    // From here, one unsuitable traceable material rejects the whole renderer, not
                    // just its slot.
                    return false;
                }
                if (m.IsKeywordEnabled("EMISSIVE") || m.IsKeywordEnabled("_EMISSION"))
                {
                    return false;
                }
                if (m.IsKeywordEnabled("VERTEX_DISPLACEMENT")
                    || m.IsKeywordEnabled("BLOOD_FILLER")
                    || m.IsKeywordEnabled("CUSTOM_COLORS")
                    || m.IsKeywordEnabled("TRANSPARENCY")
                    || m.IsKeywordEnabled("SCROLLING"))
                {
                    return false;
                }
                // AtlasPartWanted is optional; a true result or a thrown exception both reject the
                // renderer.
                if (AtlasPartWanted != null)
                {
                    try
                    {
                        if (AtlasPartWanted(m))
                        {
                            return false;
                        }
                    }
                    catch
                    {
                        return false;
                    }
                }

                // index topology must be a triangle list
                if (mesh.GetTopology(i) != MeshTopology.Triangles)
                {
                    return false;
                }
                var proxy = Proxy(m);
                if (proxy == null)
                {
                    // A null proxy only empties this slot, as with untraceable materials.
                    continue;   // untraceable this material alone
                }
                // Proxy-side checks use thresholds: intensities and transmission reject above 0.
                // _CausticMode rejects from 2 upward, so 0 and 1 pass. The float flags reject
                // above 0.5.
                if (proxy.HasProperty("_EmissiveIntensity")
                    && proxy.GetFloat("_EmissiveIntensity") > 0f)
                {
                    return false;
                }
                if (proxy.HasProperty("_Transmit")
                    && proxy.GetFloat("_Transmit") > 0f)
                {
                    return false;
                }
                if (proxy.HasProperty("_CausticMode")
                    && proxy.GetFloat("_CausticMode") > 1.5f)
                {
                    return false;
                }
                if (proxy.HasProperty("_HotDebris")
                    && proxy.GetFloat("_HotDebris") > 0.5f)
                {
                    return false;
                }
                if (proxy.HasProperty("_Scrolling")
                    && proxy.GetFloat("_Scrolling") > 0.5f)
                {
                    return false;
                }
                if (proxy.HasProperty("_CameraSkip")
                    && proxy.GetFloat("_CameraSkip") > 0.5f)
                {
                    return false;
                }
                proxies[i] = proxy;
                anyTraceable = true;
                if (IsTwoSided(proxy))
                {
                    anyTwoSided = true;
                }
                if (IsSkyWall(proxy))
                {
                    anySky = true;
                }
            }
            // At least one slot must carry a proxy material, or there is nothing to merge.
            if (!anyTraceable)
            {
                return false;
            }
            // TwoSided and SkyWall are set if any slot needs them; the layer number is stored
            // unsigned.
            _sdCandidates.Add(new SdCandidate
            {
                Renderer = r,
                Mesh = mesh,
                SourceMats = mats,
                ProxyMats = proxies,
                TwoSided = anyTwoSided,
                SkyWall = anySky,
                LayerId = (uint)r.gameObject.layer,
            });
            return true;
        }

        // A queued candidate that could not be merged becomes its own dynamic proxy.
        private void AddFallbackDynamic(in SdCandidate cand)
        {
            // The candidate's renderer may have been destroyed since queuing; then nothing is
            // built.
            var r = cand.Renderer;
            if (r == null)
            {
                return;
            }
            var sourceMats = cand.SourceMats;
            var mesh = cand.Mesh;
            // Unlike queuing, every source material gets a slot here through ProxyOrDisabled,
            // whatever the submesh count.
            var proxyMats = new Material[sourceMats.Length];
            for (int i = 0; i < sourceMats.Length; i++)
            {
                proxyMats[i] = ProxyOrDisabled(sourceMats[i]);
            }
            // The proxy array goes to the caustic and path-glow steps before the proxy object is
            // created from it.
            CausticVariants(r, proxyMats);
            PathGlowVariants(r, sourceMats, proxyMats);
            var proxy = CreateMeshProxy(r.name + " [UltraRT]", r.transform, mesh, proxyMats);
            AddDynamic(r, proxy, SubmeshFlags(sourceMats, mesh.subMeshCount), sourceMats, null, null);
            // Takes the last _dynamic entry as this renderer's, so it must run straight after
            // AddDynamic.
            TrackSync(_dynamic[_dynamic.Count - 1], sourceMats, mesh);
        }
    }
}
