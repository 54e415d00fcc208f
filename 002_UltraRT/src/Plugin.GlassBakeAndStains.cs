/*
 * Bakes stained-glass windows into a 2D texture array, with each baking window drawn into the
 * slice recorded on it. It then reads the baked slices back on the CPU and marks windows as Dead
 * when their slice shows too little colour, and can optionally write the slices out as PNGs. For
 * blood stains in ray-traced reflections, it loads the StainGrid compute shader and, on each bind,
 * either records Clear and Insert dispatches on _cmd from the game's bloodsplatter buffers or
 * binds small dummy buffers. Debug probes read those buffers back asynchronously and log them. It
 * also reads transparent-surface launch flags, loads the overlay shader and resets the per-frame
 * transparency flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Unity.Collections;
using UnityEngine.SceneManagement;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // Stained glass: every baking window is drawn into its own slice of the projection array.
        private void SgBake(int sliceCount)
        {
            var s = _sgSettings;
            // Raises the setting to at least 16, snaps it to the nearest power of two and caps it
            // at 1024. For example, 300 becomes 256, 5 becomes 16, and 3000 snaps to 2048 and is
            // then clamped to 1024.
            int res = Mathf.Clamp(Mathf.ClosestPowerOfTwo(Mathf.Max(16, s.resolution)), 16, 1024);
            // The array has sliceCount layers and no depth buffer, mips or MSAA, and its colour is
            // stored as linear ARGB32.
            var desc = new RenderTextureDescriptor(res, res, RenderTextureFormat.ARGB32, 0)
            {
                dimension = TextureDimension.Tex2DArray, volumeDepth = sliceCount, useMipMap = false,
                autoGenerateMips = false, sRGB = false, msaaSamples = 1
            };
            _sgArray = new RenderTexture(desc)
            {
                name = "UltraRT Stained Glass Windows",
                filterMode = FilterMode.Point,
                wrapMode = TextureWrapMode.Clamp
            };
            _sgArray.Create();
            using (var cmd = new CommandBuffer { name = "UltraRT stained glass bake" })
            {
                // The bake setting is checked inside the loop, so turning it off skips every draw
                // but still leaves a freshly created array in place.
                for (int n = 0; n < _sgWindows.Count; n++)
                {
                    var w = _sgWindows[n];
                    if (!w.Baker || !_sgSettings.bake) continue;
                    // Targets mip 0 of layer w.Slice. Each window clears its layer before drawing,
                    // so when two baking windows share a slice, the later window's draw replaces
                    // the earlier one.
                    cmd.SetRenderTarget(new RenderTargetIdentifier(_sgArray, 0, CubemapFace.Unknown, w.Slice));
                    cmd.ClearRenderTarget(false, true, Color.clear);
                    // With identity view and projection matrices, the clip-space positions are
                    // whatever the bake material outputs, and the window's frame travels in the
                    // property block below.
                    cmd.SetViewProjectionMatrices(Matrix4x4.identity, Matrix4x4.identity);
                    var props = new MaterialPropertyBlock();
                    // Falls back to a white texture when the window has none, so the tint alone
                    // colours the slice.
                    props.SetTexture(IdSgTex, w.Tex != null ? w.Tex : Texture2D.whiteTexture);
                    props.SetVector(IdSgTexSt, w.TexSt);
                    props.SetColor(IdSgColor, w.Color);
                    // Finds the window's corner. With centre (0,0,0), U=(1,0,0), HalfW=2,
                    // V=(0,1,0) and HalfH=1, the origin is (-2,-1,0).
                    Vector3 origin = w.Centre - w.U * w.HalfW - w.V * w.HalfH;
                    // The w component flags atlas windows with 1 and others with 0.
                    props.SetVector(IdSgOrigin, new Vector4(origin.x, origin.y, origin.z, w.Atlas ? 1f : 0f));
                    // Scales U so that an offset of the full width (2·HalfW) along it dots to 1.
                    // With HalfW=2, an offset of 4 times 0.25 gives 1.
                    props.SetVector(IdSgU, w.U * (0.5f / w.HalfW));
                    props.SetVector(IdSgV, w.V * (0.5f / w.HalfH));
                    // The w component carries 0.08 alongside the normal.
                    props.SetVector(IdSgN, new Vector4(w.Normal.x, w.Normal.y, w.Normal.z, 0.08f));
                    // A dedicated bake mesh is drawn with submesh 0. Otherwise the source mesh is
                    // drawn with the window's own submesh index.
                    if (w.BakeMesh != null)
                        cmd.DrawMesh(w.BakeMesh, w.ToWorld, _sgBakeMat, 0, 0, props);
                    else
                        cmd.DrawMesh(w.SourceMesh, w.ToWorld, _sgBakeMat, w.SourceSub, 0, props);
                }
                // Runs every recorded draw immediately, before the readbacks below need the
                // results.
                Graphics.ExecuteCommandBuffer(cmd);
            }
            // The dump runs before rejection, so the PNGs include slices that are about to be
            // dropped.
            if (_sgSettings.dump) SgDump(sliceCount);
            SgRejectPlain();
        }

        // A texture and tint pair counts as stained glass when its mean chroma or its
        // brightness spread is high enough; the answer is cached per pair.
        private bool SgColourful(Texture tex, Color col)
        {
            var s = _sgSettings;
            // A minChroma of zero or less turns the test off: every pair counts as colourful and
            // nothing is cached.
            if (s.minChroma <= 0f) return true;
            // The key is the texture reference plus the tint, so the same texture with a different
            // tint is tested separately.
            var key = (tex, col);
            if (_sgColourful.TryGetValue(key, out bool known)) return known;
            bool colourful;
            var rt = RenderTexture.GetTemporary(32, 32, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var readback = new Texture2D(32, 32, TextureFormat.RGBA32, false, true);
            var previous = RenderTexture.active;
            try
            {
                // The blit scales the whole texture down to 32×32, so the statistics below come
                // from 1024 samples. ReadPixels reads from the active render texture, which is set
                // on the next line.
                Graphics.Blit(tex, rt);
                RenderTexture.active = rt;
                readback.ReadPixels(new Rect(0f, 0f, 32f, 32f), 0, 0, false);
                double chroma = 0d, luma = 0d, luma2 = 0d;
                Color32[] pixels = readback.GetPixels32();
                foreach (Color32 p in pixels)
                {
                    // The tint multiplies each channel, and alpha plays no part in the test.
                    float r = p.r / 255f * col.r;
                    float g = p.g / 255f * col.g;
                    float b = p.b / 255f * col.b;
                    // Chroma is the largest channel minus the smallest. A pixel of (1, 0.2, 0.2)
                    // adds 0.8, while grey adds 0.
                    chroma += Mathf.Max(r, Mathf.Max(g, b)) - Mathf.Min(r, Mathf.Min(g, b));
                    // These are the Rec. 709 luminance weights.
                    float l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                    luma += l;
                    luma2 += l * l;
                }
                float meanChroma = (float)(chroma / pixels.Length);
                float meanLuma = (float)(luma / pixels.Length);
                // Takes the standard deviation as sqrt(E[l²] − mean²), and Max guards against a
                // small negative value from rounding. If half the pixels have luma 0 and half 0.4,
                // the mean is 0.2, E[l²] is 0.08 and the spread is 0.2, so even a grey pattern
                // passes the 0.08 threshold.
                float spread = Mathf.Sqrt(Mathf.Max(0f, (float)(luma2 / pixels.Length) - meanLuma * meanLuma));
                colourful = meanChroma >= s.minChroma || spread >= 0.08f;
            }
            catch (Exception)
            {
                // A failed test counts as colourful, and because the cache write comes after the
                // finally block, that answer is stored and not retried.
                colourful = true;
            }
            finally
            {
                // Restores the previously active render texture before the temporary one goes back
                // to the pool.
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(readback);
            }
            _sgColourful[key] = colourful;
            return colourful;
        }

        // Reads every baked slice back and drops the windows whose bake came out plain.
        private void SgRejectPlain()
        {
            var s = _sgSettings;
            // Without a baked array, or with the chroma test turned off, no window is dropped.
            if (_sgArray == null || s.minChroma <= 0f) return;
            int res = _sgArray.width;
            // Samples about 64 points per row. At res 1024 the step is 16, giving a 64×64 grid,
            // and at res 16 every pixel is read.
            int step = Mathf.Max(1, res / 64);
            var rt = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
            var readback = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
            var previous = RenderTexture.active;
            // Results are keyed by slice. The first baking window seen for a slice decides its
            // fate, and later windows on that slice skip the readback.
            var keep = new Dictionary<int, bool>();
            var slices = new StringBuilder();
            try
            {
                foreach (var w in _sgWindows)
                {
                    if (!w.Baker || keep.ContainsKey(w.Slice)) continue;
                    // Copies mip 0 of the window's layer into the temporary 2D render texture,
                    // which matches it in size and format.
                    Graphics.CopyTexture(_sgArray, w.Slice, 0, rt, 0, 0);
                    RenderTexture.active = rt;
                    readback.ReadPixels(new Rect(0f, 0f, res, res), 0, 0, false);
                    Color32[] pixels = readback.GetPixels32();
                    double chroma = 0d, luma = 0d, luma2 = 0d;
                    int count = 0;
                    for (int y = 0; y < res; y += step)
                        for (int x = 0; x < res; x += step)
                        {
                            Color32 p = pixels[y * res + x];
                            // Fully transparent pixels, such as those left by the bake's clear to
                            // Color.clear, are skipped, so only the painted area is measured.
                            if (p.a == 0) continue;
                            float r = p.r / 255f;
                            float g = p.g / 255f;
                            float b = p.b / 255f;
                            chroma += Mathf.Max(r, Mathf.Max(g, b)) - Mathf.Min(r, Mathf.Min(g, b));
                            float l = 0.2126f * r + 0.7152f * g + 0.0722f * b;
                            luma += l;
                            luma2 += l * l;
                            count++;
                        }
                    float meanChroma = count > 0 ? (float)(chroma / count) : 0f;
                    // Uses the same variance formula as SgColourful, with means taken over the
                    // counted pixels only.
                    float spread = count > 0 ? Mathf.Sqrt(Mathf.Max(0f, (float)(luma2 / count - luma / count * (luma / count)))) : 0f;
                    // A slice with no painted pixels at all is dropped.
                    bool colourful = count > 0 && (meanChroma >= s.minChroma || spread >= 0.08f);
                    keep[w.Slice] = colourful;
                    // Adds one bracketed entry per examined slice to the log, marking dropped ones
                    // with DROP.
                    slices.Append(string.Format(" [{0} chroma {1:F2} spread {2:F2}{3}]", w.Slice, meanChroma, spread, colourful ? "" : " DROP"));
                }
            }
            finally
            {
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(readback);
            }
            int dropped = 0;
            foreach (var w in _sgWindows)
            {
                // Every window on a rejected slice is marked Dead, including non-baking windows.
                // Windows that were already dead are not counted again, and slices absent from
                // keep are left alone.
                if (keep.TryGetValue(w.Slice, out bool kept) && !kept && !w.Dead)
                {
                    w.Dead = true;
                    dropped++;
                }
            }
            Logger.LogInfo($"Stained-glass projection: {dropped} windows without stained-glass colour dropped; slices:{slices}");
        }

        private void SgDump(int sliceCount)
        {
            try
            {
                // Files go under the BepInEx root, in ultrart/stained-glass, and the folder is
                // created if needed.
                string dir = Path.Combine(Paths.BepInExRootPath, "ultrart", "stained-glass");
                Directory.CreateDirectory(dir);
                string scene = SceneManager.GetActiveScene().name;
                int res = _sgArray.width;
                var rt = RenderTexture.GetTemporary(res, res, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Linear);
                var readback = new Texture2D(res, res, TextureFormat.RGBA32, false, true);
                var previous = RenderTexture.active;
                foreach (var w in _sgWindows)
                {
                    if (!w.Baker) continue;
                    Graphics.CopyTexture(_sgArray, w.Slice, 0, rt, 0, 0);
                    RenderTexture.active = rt;
                    readback.ReadPixels(new Rect(0f, 0f, res, res), 0, 0, false);
                    readback.Apply(false);
                    // Names each file after the scene and the slice padded to three digits, such
                    // as Level_007.png, so windows sharing a slice write the same file.
                    File.WriteAllBytes(Path.Combine(dir, string.Format("{0}_{1:D3}.png", scene, w.Slice)), readback.EncodeToPNG());
                }
                RenderTexture.active = previous;
                RenderTexture.ReleaseTemporary(rt);
                UnityEngine.Object.Destroy(readback);
                Logger.LogInfo($"Stained-glass projection: {sliceCount} slices written to {dir}");
            }
            catch (Exception e)
            {
                // Any failure while dumping is logged as a warning and does not stop the bake.
                Logger.LogWarning("Stained-glass dump failed: " + e.Message);
            }
        }

        // Blood stains in reflections: the compute-built grid + record buffers and their dummies.
        private void LoadStainShader(AssetBundle bundle)
        {
            // Kernel indices stay at -1 when the shader is absent, and BindStains checks
            // _stainShader before any dispatch.
            _stainShader = bundle.LoadAllAssets<ComputeShader>().FirstOrDefault(s => s.name == "StainGrid");
            _kStainClear = _stainShader != null ? _stainShader.FindKernel("Clear") : -1;
            _kStainInsert = _stainShader != null ? _stainShader.FindKernel("Insert") : -1;
            if (_stainShader == null) Logger.LogWarning("StainGrid compute shader missing from bundle: no blood stains in reflections");
        }

        private void BindStains(RayTracingShader shader, bool wanted)
        {
            var s = _wetSettings;
            bool live = false;
            BloodsplatterManager bsm = null;
            // Portal stains need the portal stain setting, portals switched on and at least one
            // portal view.
            bool portals = s.stainPortals && _portals && _portalViews.Count > 0;
            if (wanted && (s.stainReflections || portals) && _stainShader != null)
            {
                try
                {
                    bsm = MonoSingleton<BloodsplatterManager>.Instance;
                    // Stains are live only when the game's manager has used compute shaders and
                    // has both buffers, the material, the mesh and a non-empty instance buffer.
                    // Any exception thrown while reading the singleton counts as not live.
                    live = bsm != null && bsm.usedComputeShadersAtStart && bsm.instanceBuffer != null
                        && bsm.parentBuffer != null && bsm.stainMat != null && bsm.optimizedBloodMesh != null
                        && bsm.instanceBuffer.count > 0;
                }
                catch (Exception)
                {
                    live = false;
                }
            }
            if (live)
            {
                try
                {
                    // Only records commands on _cmd. The dispatches run whenever _cmd is executed.
                    BuildStainGrid(bsm, s);
                }
                catch (Exception e)
                {
                    Logger.LogWarning($"Blood stains in reflections failed, switching them off: {e}");
                    // A failed build switches stainReflections off in the settings for later
                    // frames, while the portal stain mode keeps whatever value it had.
                    s.stainReflections = false;
                    live = false;
                }
            }
            // Dummies are created once so the shader always has buffers bound. The 33 zeroed uints
            // form one empty bucket: a count word followed by 32 entries, matching the layout that
            // ProbeStainGrid reads.
            if (_stainDummyGrid == null)
            {
                _stainDummyGrid = new ComputeBuffer(33, 4) { name = "UltraRT Stain Grid (none)" };
                _stainDummyGrid.SetData(new uint[33]);
                _stainDummyRecords = new ComputeBuffer(1, StainRecordBytes) { name = "UltraRT Stain Records (none)" };
            }
            _cmd.SetRayTracingBufferParam(shader, "_StainGrid", live ? _stainGrid : _stainDummyGrid);
            _cmd.SetRayTracingBufferParam(shader, "_StainRecords", live ? _stainRecords : _stainDummyRecords);
            // The splatter atlas is taken only from a live manager's material, and white is bound
            // otherwise.
            Texture atlas = live && bsm.stainMat.HasProperty("_SplatterAtlas") ? bsm.stainMat.GetTexture("_SplatterAtlas") : null;
            _cmd.SetRayTracingTextureParam(shader, "_StainAtlas", atlas != null ? atlas : Texture2D.whiteTexture);
            Vector2 fade = StainFade();
            // x is 0 when stains are off, 1 when on and 2 in debug mode. y is the blood darkening
            // clamped to 0–1, or 0 without blood. z and w hold the fog fade range.
            _cmd.SetRayTracingVectorParam(shader, "_StainParams", new Vector4(live ? (s.stainDebug ? 2f : 1f) : 0f,
                s.blood ? Mathf.Clamp01(s.bloodDarken) : 0f, fade.x, fade.y));
            _cmd.SetRayTracingVectorParam(shader, "_StainCamPos", _camera.transform.position);
            // x and y tell the shader whether reflection stains and portal stains are on.
            _cmd.SetRayTracingVectorParam(shader, "_StainModes", new Vector4(s.stainReflections ? 1f : 0f, portals ? 1f : 0f, 0f, 0f));
        }

        // Stains fade out with the scene's fog; without fog they stay visible.
        private static Vector2 StainFade()
        {
            // Without fog, stains fade from 0 to 1e6 m.
            if (!RenderSettings.fog) return new Vector2(0f, 1e6f);
            // Keeps the end at least 1 m past the start. A start of 50 with an end of 40 gives
            // (50, 51), so the range is never zero or reversed.
            return new Vector2(RenderSettings.fogStartDistance,
                Mathf.Max(RenderSettings.fogStartDistance + 1f, RenderSettings.fogEndDistance));
        }

        private void BuildStainGrid(BloodsplatterManager bsm, WetSettings s)
        {
            // The records buffer gets one entry per instance slot of the manager.
            int slots = bsm.instanceBuffer.count;
            // The grid has a fixed size of StainBuckets × 33 uints and is allocated once.
            if (_stainGrid == null)
                _stainGrid = new ComputeBuffer(StainBuckets * 33, 4) { name = "UltraRT Stain Grid" };
            // Records are reallocated only when the manager's slot count changes.
            if (_stainRecords == null || _stainRecords.count != slots)
            {
                _stainRecords?.Release();
                _stainRecords = new ComputeBuffer(slots, StainRecordBytes) { name = "UltraRT Stain Records" };
            }
            ComputeShader cs = _stainShader;
            ComputeBuffer birth = _bloodWet?.BirthBuffer;
            // Wetness uses the birth buffer only when it exists, matches the slot count and blood
            // is on. Otherwise a one-element dummy is bound and the wet flag is sent as 0.
            bool wet = birth != null && birth.count == slots && s.blood;
            if (_stainDummyBirth == null)
            {
                _stainDummyBirth = new ComputeBuffer(1, 4) { name = "UltraRT Stain Birth (none)" };
                _stainDummyBirth.SetData(new[] { -1e9f });
            }
            // The stain half-size comes from the mesh's x extent, with a floor of 0.01.
            float halfSize = Mathf.Max(0.01f, bsm.optimizedBloodMesh.bounds.extents.x);
            _cmd.SetComputeBufferParam(cs, _kStainClear, "_StainGridOut", _stainGrid);
            // Clear is recorded before Insert on the same command buffer, so each build fills a
            // freshly cleared grid.
            _cmd.DispatchCompute(cs, _kStainClear, StainBuckets / 64, 1, 1);
            int insert = _kStainInsert;
            _cmd.SetComputeBufferParam(cs, insert, "instanceBuffer", bsm.instanceBuffer);
            _cmd.SetComputeBufferParam(cs, insert, "parentBuffer", bsm.parentBuffer);
            _cmd.SetComputeBufferParam(cs, insert, "_BloodBirth", wet ? birth : _stainDummyBirth);
            _cmd.SetComputeBufferParam(cs, insert, "_StainGridOut", _stainGrid);
            _cmd.SetComputeBufferParam(cs, insert, "_StainRecordsOut", _stainRecords);
            // Packs the slot count, the stain distance (at least 1), the global _StainWarping
            // value and the current time.
            _cmd.SetComputeVectorParam(cs, "_StainBuild", new Vector4(slots, Mathf.Max(1f, s.stainDistance),
                Shader.GetGlobalFloat("_StainWarping"), Time.time));
            // Packs the wet and dry times, with the dry time kept at 0.1 or more, along with the
            // wet flag and the half-size.
            _cmd.SetComputeVectorParam(cs, "_StainBuild2", new Vector4(Mathf.Max(0f, s.bloodWetTime),
                Mathf.Max(0.1f, s.bloodDryTime), wet ? 1f : 0f, halfSize));
            Vector3 cam = _camera.transform.position;
            _cmd.SetComputeVectorParam(cs, "_StainCam", new Vector4(cam.x, cam.y, cam.z, StainMeshSide(bsm.optimizedBloodMesh)));
            // The number of portal views is capped by the array length, and the remaining entries
            // are zeroed so no stale views from an earlier build stay in place.
            int views = s.stainPortals && _portals ? Mathf.Min(_portalViews.Count, _stainViews.Length) : 0;
            for (int i = 0; i < _stainViews.Length; i++)
                _stainViews[i] = i < views ? (Vector4)_portalViews[i] : Vector4.zero;
            _cmd.SetComputeVectorArrayParam(cs, "_StainViews", _stainViews);
            _cmd.SetComputeIntParam(cs, "_StainViewCount", views);
            // Uses one 64-thread group per 64 slots, rounded up, so 1000 slots need 16 groups.
            _cmd.DispatchCompute(cs, insert, (slots + 63) / 64, 1, 1);
            // Debug probes run at most every 2 s of real time, and the summary log is written at
            // most every 30 s.
            if (s.stainDebug && Time.realtimeSinceStartup >= _stainNextProbe)
            {
                _stainNextProbe = Time.realtimeSinceStartup + 2f;
                ProbeStains(bsm);
            }
            if (Time.realtimeSinceStartup >= _stainNextLog)
            {
                _stainNextLog = Time.realtimeSinceStartup + 30f;
                Vector2 fade = StainFade();
                Logger.LogInfo(string.Format("Blood stains in reflections: {0} slots, mesh bounds {1}, fade {2:F0}-{3:F0} m, wet {4}, portal views {5}",
                    slots, bsm.optimizedBloodMesh.bounds, fade.x, fade.y, wet ? "on" : "off", views));
            }
        }

        // Which way the stain mesh faces, taken from its first normal; -1 when unreadable.
        private float StainMeshSide(Mesh m)
        {
            // The result is cached per mesh reference, so the normals are read and logged only
            // when the mesh changes.
            if (m == _stainSideMesh) return _stainSide;
            _stainSideMesh = m;
            _stainSide = -1f;
            try
            {
                if (m.isReadable)
                {
                    Vector3[] normals = m.normals;
                    // The side is 1 only when the first normal has a positive z. An unreadable
                    // mesh, an empty normals array or an exception leaves it at -1.
                    if (normals.Length != 0 && normals[0].z > 0f) _stainSide = 1f;
                }
            }
            catch (Exception)
            {
            }
            Logger.LogInfo($"Blood stains in reflections: mesh '{m.name}' readable {m.isReadable}, side {_stainSide}");
            return _stainSide;
        }

        private void ProbeStains(BloodsplatterManager bsm)
        {
            Vector3 cam = _camera.transform.position;
            Texture atlas = bsm.stainMat.HasProperty("_SplatterAtlas") ? bsm.stainMat.GetTexture("_SplatterAtlas") : null;
            ComputeBuffer inst = bsm.instanceBuffer;
            ComputeBuffer recs = _stainRecords;
            ComputeBuffer grid = _stainGrid;
            ComputeBuffer parents = bsm.parentBuffer;
            // The readback completes later. The callback uses buffer references captured now, not
            // whatever the fields hold by then.
            _cmd.RequestAsyncReadback(inst, ri =>
            {
                if (ri.hasError)
                {
                    Logger.LogWarning("Stain probe: instance readback failed");
                    return;
                }
                NativeArray<float> data = ri.GetData<float>();
                var used = new List<int>();
                for (int i = 0; i < inst.count; i++)
                    if (data[i * 8 + 4] != 0f || data[i * 8 + 5] != 0f || data[i * 8 + 6] != 0f)
                        used.Add(i);
                var sb = new StringBuilder(string.Format("Stain probe: camera {0:F2}, {1} stains in {2} slots, parents {3}, atlas {4}",
                    cam, used.Count, inst.count, parents.count,
                    atlas != null ? string.Format("{0} {1}x{2} {3}", atlas.name, atlas.width, atlas.height, atlas.graphicsFormat) : "none"));
                // Copies the data into a managed array because the readback's NativeArray is valid
                // only inside the callback, while the grid probe continues asynchronously.
                float[] instances = data.ToArray();
                if (recs != null && grid != null)
                {
                    // ProbeStainGrid logs the builder itself, so this path returns here to avoid
                    // logging twice.
                    ProbeStainGrid(recs, grid, used, instances, sb);
                    return;
                }
                Logger.LogInfo(sb.ToString());
            });
        }

        private void ProbeStainGrid(ComputeBuffer recs, ComputeBuffer grid, List<int> used, float[] inst, StringBuilder sb)
        {
            // Chains the grid readback and then the records readback, and writes the log once, at
            // whichever step finishes the chain.
            AsyncGPUReadback.Request(grid, rg =>
            {
                if (rg.hasError)
                {
                    Logger.LogInfo(sb?.ToString() + " (grid readback failed)");
                    return;
                }
                NativeArray<uint> cells = rg.GetData<uint>();
                long entries = 0L;
                int full = 0;
                int filled = 0;
                for (int i = 0; i < StainBuckets; i++)
                {
                    // Each bucket is 33 uints with its count first. A bucket is counted as full
                    // once its count reaches 32.
                    uint count = cells[i * 33];
                    entries += count;
                    if (count > 0u) filled++;
                    if (count >= 32u) full++;
                }
                sb.Append(string.Format("; grid {0} entries in {1} buckets ({2} full)", entries, filled, full));
                AsyncGPUReadback.Request(recs, rr =>
                {
                    if (rr.hasError)
                    {
                        Logger.LogInfo(sb?.ToString() + " (record readback failed)");
                        return;
                    }
                    NativeArray<float> rec = rr.GetData<float>();
                    // Shows at most four used slots, starting from the highest used index.
                    for (int shown = 0, i = used.Count - 1; i >= 0 && shown < 4; i--, shown++)
                    {
                        int slot = used[i];
                        // Each record takes 16 floats.
                        int r = slot * 16;
                        sb.Append(string.Format("\n  slot {0}: pos ({1:F2}, {2:F2}, {3:F2}) parent {4} ",
                                slot, inst[slot * 8], inst[slot * 8 + 1], inst[slot * 8 + 2],
                                BitConverter.ToInt32(BitConverter.GetBytes(inst[slot * 8 + 3]), 0))
                            + string.Format("norm ({0:F2}, {1:F2}, {2:F2}) clip {3} -> ",
                                inst[slot * 8 + 4], inst[slot * 8 + 5], inst[slot * 8 + 6],
                                BitConverter.ToInt32(BitConverter.GetBytes(inst[slot * 8 + 7]), 0))
                            + string.Format("centre ({0:F2}, {1:F2}, {2:F2}) halfZ {3:F2} ax ({4:F2}, {5:F2}, {6:F2}) uvScale {7:F3} ",
                                rec[r], rec[r + 1], rec[r + 2], rec[r + 3], rec[r + 4], rec[r + 5], rec[r + 6], rec[r + 7])
                            + string.Format("az ({0:F2}, {1:F2}, {2:F2}) cell {3:F1} flags {4:F2}",
                                rec[r + 12], rec[r + 13], rec[r + 14], rec[r + 11], rec[r + 15]));
                    }
                    Logger.LogInfo(sb.ToString());
                });
            });
        }

        // Transparents (water and stained glass): launch options tune them once at startup.
        private TransparentSettings TransparentCfg => SceneProxies.Transparents;

        private void ParseTransparentArgs()
        {
            string[] argv = Environment.GetCommandLineArgs();
            var t = TransparentCfg;
            int i = 0;
            // Val advances i onto the next argument even when parsing fails, so
            // "-ultrart-water-waves abc" keeps the old value and skips "abc". Invariant culture
            // means "0.5" is always read with a dot.
            float Val(float fallback)
            { float v; return i + 1 < argv.Length && float.TryParse(argv[++i], NumberStyles.Float,
                CultureInfo.InvariantCulture, out v) ? v : fallback; }
            for (; i < argv.Length; i++)
                switch (argv[i].ToLowerInvariant())
                {
                    case "-ultrart-notransparent": t.enabled = false; break;
                    case "-ultrart-nofrosted": t.frosted = false; break;
                    case "-ultrart-transparent-strength": t.strength = Val(t.strength); break;
                    case "-ultrart-water-waves": t.waves = Val(t.waves); break;
                    case "-ultrart-water-refraction": t.refraction = Val(t.refraction); break;
                    case "-ultrart-caustics": SceneProxies.Caustics.strength = Val(SceneProxies.Caustics.strength); break;
                    case "-ultrart-caustics-noshadow": SceneProxies.Caustics.shadows = false; break;
                    case "-ultrart-ripple-caustics": SceneProxies.Caustics.ripple = Val(SceneProxies.Caustics.ripple); break;
                    case "-ultrart-water-absorb": t.waterAbsorb = Val(t.waterAbsorb); break;
                    // Negative impulse values are raised to 0.
                    case "-ultrart-water-impulses": _waterImpulseSettings.impulses = Mathf.Max(Val(_waterImpulseSettings.impulses), 0f); break;
                }
        }

        private void LoadTransparentShaders(AssetBundle bundle)
        {
            var sh = bundle.LoadAllAssets<Shader>().FirstOrDefault(s => s.name == "UltraRT/TransparentOverlay");
            if (sh == null) Logger.LogWarning("TransparentOverlay shader missing from bundle: water and glass are not ray traced");
            else if (!sh.isSupported) Logger.LogWarning("TransparentOverlay shader unsupported: water and glass are not ray traced");
            // A missing or unsupported shader leaves OverlayShader null, and the warnings above
            // say water and glass are not ray traced.
            SceneProxies.OverlayShader = sh != null && sh.isSupported ? sh : null;
        }

        private void TransparentFrameReset()
        {
            // Sets the global transparency float to 0 and clears both flags, so shaders see
            // transparents as off until other code sets them again.
            Shader.SetGlobalFloat(TransOnId, 0f);
            _transTraced = false;
            _transActive = false;
        }
    }
}
