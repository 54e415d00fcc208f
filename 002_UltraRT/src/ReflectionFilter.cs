/*
 * Records GPU commands for two separate filtering chains built on one compute shader. Execute
 * optionally runs a temporal kernel and then a spatial kernel on a reflection image, then always
 * runs a resolve kernel that writes the albedo, emission, specular and debug outputs.
 * ExecuteTransparent runs one temporal kernel on a transparent-refraction image and returns the
 * filtered texture. Each chain keeps a two-slot ping-pong history, a validity flag and the
 * previous view-projection. That state is updated while commands are recorded, not when the GPU
 * runs them, so each command buffer must be executed in the order it was recorded. Reset,
 * RemapHistory and Dispose act on this shared state.
 */
using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT
{
    /// <summary>
    /// Owns every render texture it creates; Dispose releases both chains.
    /// </summary>
    internal sealed class ReflectionFilter : IDisposable
    {
        readonly ComputeShader _cs;
        /// <summary>
        /// Kernel indices are looked up once; _kTrans is -1 when the shader has no
        /// TransparentTemporal kernel, and ExecuteTransparent then returns its input unchanged.
        /// </summary>
        readonly int _kTemporal, _kSpatial, _kResolve, _kTrans;

        /// <summary>
        /// Size the reflection targets were created at; EnsureTargets rebuilds all of them when the
        /// requested size differs.
        /// </summary>
        int _width, _height;
        /// <summary>
        /// _hist and _geo are ping-pong pairs: slot _cur is written this frame, while slot _cur ^ 1
        /// holds the previous frame's result.
        /// </summary>
        readonly RenderTexture[] _hist = new RenderTexture[2];
        readonly RenderTexture[] _geo = new RenderTexture[2];
        RenderTexture _spatial;
        int _cur;
        /// <summary>
        /// True only after a run whose temporal pass was enabled; false tells the shader to ignore
        /// _HistIn.
        /// </summary>
        bool _historyValid;
        /// <summary>
        /// View-projection of the frame that filled the history, passed to the shader for
        /// reprojection.
        /// </summary>
        Matrix4x4 _prevViewProj;

        // ---- 透明折射的时域稳定 ----
        readonly RenderTexture[] _transHist = new RenderTexture[2];
        int _transCur;
        bool _transValid;
        Matrix4x4 _transPrevViewProj;
        Vector3 _transPrevCam;
        /// <summary>
        /// Starts at -10 so the first call can never count as the frame right after the last one,
        /// even when Time.frameCount is 0 or 1.
        /// </summary>
        int _transFrame = -10;

        public ReflectionFilter(ComputeShader cs)
        {
            if (cs == null) throw new ArgumentNullException(nameof(cs));
            _cs = cs;
            _kTemporal = cs.FindKernel("Temporal");
            _kSpatial = cs.FindKernel("Spatial");
            _kResolve = cs.FindKernel("Resolve");
            _kTrans = cs.HasKernel("TransparentTemporal")
                      ? cs.FindKernel("TransparentTemporal") : -1;
        }

        /// <summary>
        /// 分辨率/视角切换后丢弃两条链的历史，避免把旧底图拖到新尺寸上。
        /// </summary>
        public void Reset()
        {
            _historyValid = false;
            _transValid = false;
        }

        /// <summary>
        /// 传送补偿：把反射历史的 VP 右乘 now→old 的相对变换，使反射历史继续沿用
        /// 现有的重投影路径；透明折射的历史直接丢弃。
        /// </summary>
        public void RemapHistory(Matrix4x4 nowToOld)
        {
            // Right-multiplying makes a point projected with _prevViewProj pass through nowToOld
            // first and then through the old view-projection.
            _prevViewProj *= nowToOld;
            _transValid = false;
        }

        public Texture ExecuteTransparent(CommandBuffer cmd, RenderTexture raw,
                                          Matrix4x4 viewProj, Vector3 camPos,
                                          TransparentSettings s)
        {
            // When any precondition fails, raw is passed through and the history is dropped, so
            // the next enabled frame starts fresh.
            if (!s.temporal || _kTrans < 0 || raw == null) { _transValid = false; return raw; }
            int w = raw.width, h = raw.height;
            // Reallocates both history textures when they are missing, resized or no longer
            // created; their contents are undefined, so the history is invalidated.
            if (_transHist[0] == null || _transHist[0].width != w
                || _transHist[0].height != h || !_transHist[0].IsCreated())
            {
                for (int i = 0; i < 2; i++) { Release(ref _transHist[i]); _transHist[i] = CreateSized($"UltraRT Transparent History {i}", w, h, RenderTextureFormat.ARGBHalf); }
                _transValid = false;
            }
            // History counts only if the previous call ran on the frame just before; for example,
            // a last run on frame 100 followed by a call on frame 102 discards it.
            bool history = _transValid && _transFrame == Time.frameCount - 1;
            // hin is the slot written last frame; this call writes _transCur and then swaps the
            // two.
            int hin = _transCur ^ 1;
            cmd.SetComputeVectorParam(_cs, "_Dim", new Vector4(w, h, 1f / w, 1f / h));
            cmd.SetComputeVectorParam(_cs, "_CamPos", camPos);
            // Without history, the previous camera and view-projection are set to the current
            // ones, so the shader receives no stale transform.
            cmd.SetComputeVectorParam(_cs, "_PrevCamPos", history ? _transPrevCam : camPos);
            cmd.SetComputeMatrixParam(_cs, "_InvViewProj", viewProj.inverse);
            cmd.SetComputeMatrixParam(_cs, "_PrevViewProj", history ? _transPrevViewProj : viewProj);
            cmd.SetComputeIntParam(_cs, "_HistoryValid", history ? 1 : 0);
            // x is the blend weight clamped to 0.02 to 1, so 0 becomes 0.02; y is the clip amount
            // floored at 0; z and w are fixed constants.
            cmd.SetComputeVectorParam(_cs, "_TransFilter", new Vector4(
                Mathf.Clamp(s.temporalAlpha, 0.02f, 1f),
                Mathf.Max(0f, s.temporalClip), 0.05f, 0.2f));
            cmd.SetComputeTextureParam(_cs, _kTrans, "_TransCur", raw);
            cmd.SetComputeTextureParam(_cs, _kTrans, "_TransHistIn", _transHist[hin]);
            cmd.SetComputeTextureParam(_cs, _kTrans, "_TransHistOut", _transHist[_transCur]);
            // Rounds up to 8x8 groups: a 1920x1080 target dispatches 240x135 groups, and width
            // 1921 gives 241.
            cmd.DispatchCompute(_cs, _kTrans, Mathf.CeilToInt(w / 8f), Mathf.CeilToInt(h / 8f), 1);
            // Captures the written slot before the swap; it is returned now and becomes next
            // frame's input.
            var output = _transHist[_transCur];
            // Frame number, view-projection and camera position are stored at record time for the
            // next call's consecutiveness check and reprojection.
            _transCur = hin;
            _transValid = true;
            _transFrame = Time.frameCount;
            _transPrevViewProj = viewProj;
            _transPrevCam = camPos;
            return output;
        }

        /// <summary>
        /// bypassFilter=true 时跳过时域/空间滤波并丢弃历史，resolve 直接使用原始反射。
        /// </summary>
        public void Execute(CommandBuffer cmd, in ReflectionInputs inp, ReflectionSettings s,
                            int debugView, bool bypassFilter = false)
        {
            // The surface texture sets the working resolution for every dispatch below.
            int w = inp.surface.width, h = inp.surface.height;
            cmd.SetComputeVectorParam(_cs, "_Dim", new Vector4(w, h, 1f / w, 1f / h));
            cmd.SetComputeVectorParam(_cs, "_CamPos", inp.camPos);
            cmd.SetComputeMatrixParam(_cs, "_InvViewProj", inp.invViewProj);
            // History length is clamped to 1 through 255 and passed as a float.
            cmd.SetComputeFloatParam(_cs, "_MaxHistory", Mathf.Clamp(s.maxHistory, 1, 255));

            Texture filtered = inp.reflection;
            // Filtering runs only when it is not bypassed, reflections are enabled, and temporal
            // or spatial filtering is on; otherwise filtered stays the raw reflection.
            if (!bypassFilter && s.enabled && (s.temporal || s.spatial))
            {
                // May recreate the targets, which clears _historyValid before it is read just
                // below.
                EnsureTargets(w, h);
                int hin = _cur ^ 1;
                cmd.SetComputeMatrixParam(_cs, "_PrevViewProj",
                    _historyValid ? _prevViewProj : inp.viewProj);
                // In spatial-only mode the temporal kernel still runs with history disabled,
                // because it writes the _geo slot that the spatial pass reads.
                cmd.SetComputeIntParam(_cs, "_HistoryValid", (_historyValid && s.temporal) ? 1 : 0);
                cmd.SetComputeVectorParam(_cs, "_AlphaMin",
                    new Vector4(Mathf.Clamp01(s.alphaMirror), Mathf.Clamp01(s.alphaRough), 0, 0));
                cmd.SetComputeVectorParam(_cs, "_ClampSigma",
                    new Vector4(Mathf.Max(0f, s.clampMirror), Mathf.Max(0f, s.clampRough), 0, 0));
                cmd.SetComputeFloatParam(_cs, "_NormalTol", s.reprojNormalTolerance);
                cmd.SetComputeFloatParam(_cs, "_PlaneTol", Mathf.Max(0f, s.reprojPlaneTolerance));
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_Reflection", inp.reflection);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_Surface", inp.surface);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_NormalDepth", inp.normalDepth);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_InstanceId", inp.instanceId);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_PrevGeo", _geo[hin]);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_HistIn", _hist[hin]);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_HistOut", _hist[_cur]);
                cmd.SetComputeTextureParam(_cs, _kTemporal, "_GeoOut", _geo[_cur]);
                cmd.DispatchCompute(_cs, _kTemporal, Mathf.CeilToInt(w / 8f), Mathf.CeilToInt(h / 8f), 1);
                filtered = _hist[_cur];

                // The spatial pass reads this frame's temporal output and geometry and writes the
                // single _spatial target.
                if (s.spatial)
                {
                    // Recomputed every frame from the current inverse view-projection, so
                    // field-of-view and resolution changes are followed.
                    cmd.SetComputeFloatParam(_cs, "_PixelAngle", PixelAngle(inp.invViewProj, inp.camPos, w, h));
                    cmd.SetComputeFloatParam(_cs, "_PhiDepth", 1.0f);
                    cmd.SetComputeFloatParam(_cs, "_SpatialMinRoughness", s.spatialMinRoughness);
                    cmd.SetComputeTextureParam(_cs, _kSpatial, "_SpatialIn", _hist[_cur]);
                    cmd.SetComputeTextureParam(_cs, _kSpatial, "_Geo", _geo[_cur]);
                    cmd.SetComputeTextureParam(_cs, _kSpatial, "_Surface", inp.surface);
                    cmd.SetComputeTextureParam(_cs, _kSpatial, "_SpatialOut", _spatial);
                    cmd.DispatchCompute(_cs, _kSpatial, Mathf.CeilToInt(w / 8f), Mathf.CeilToInt(h / 8f), 1);
                    filtered = _spatial;
                }

                // Stores this frame's view-projection for the next reprojection; history stays
                // valid only if temporal filtering ran.
                _prevViewProj = inp.viewProj;
                _historyValid = s.temporal;
                // Swaps the slots so this frame's outputs become next frame's _HistIn and
                // _PrevGeo.
                _cur = hin;
            }
            else
            {
                // Bypassed or disabled frames leave the history stale, so the next filtered frame
                // must not blend with it.
                _historyValid = false;
            }

            // The resolve kernel always runs, even when reflections are disabled; _Enabled passes
            // that choice to it.
            cmd.SetComputeIntParam(_cs, "_Enabled", s.enabled ? 1 : 0);
            cmd.SetComputeIntParam(_cs, "_DebugView", debugView);
            cmd.SetComputeVectorParam(_cs, "_ReflParams", s.ShaderParams);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_Surface", inp.surface);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_NormalDepth", inp.normalDepth);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_Reflection", inp.reflection);
            // Depending on the path above, _Filtered is the raw reflection, the temporal history
            // or the spatial output.
            cmd.SetComputeTextureParam(_cs, _kResolve, "_Filtered", filtered);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_AlbedoOut", inp.albedo);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_EmissionOut", inp.emission);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_SpecularOut", inp.specular);
            cmd.SetComputeTextureParam(_cs, _kResolve, "_DebugOut", inp.debug);
            cmd.DispatchCompute(_cs, _kResolve, Mathf.CeilToInt(w / 8f), Mathf.CeilToInt(h / 8f), 1);
        }

        /// <summary>
        /// 屏幕水平轴上相邻两像素对应的世界方向夹角。
        /// 用 inv_viewproj 反算，所以 FOV / 视口 / 拉伸都自动跟随，无需任何假设。
        /// </summary>
        static float PixelAngle(Matrix4x4 invViewProj, Vector3 camPos, int w, int h)
        {
            Vector3 Dir(float px, float py)
            {
                // Unprojects the pixel centre at NDC depth 1; subtracting camPos scaled by w gives
                // a vector proportional to the direction from the camera without dividing by w.
                var p = invViewProj * new Vector4((px + 0.5f) / w * 2f - 1f, (py + 0.5f) / h * 2f - 1f, 1f, 1f);
                return ((Vector3)p - camPos * p.w).normalized;
            }

            // w / 2 is integer division, so an odd width picks the pixel left of centre; for
            // example, 1921 gives x = 960.
            float x = w / 2, y = h / 2;
            // Chord length between two unit vectors, which for small angles approximates the angle
            // in radians.
            float angle = (Dir(x + 1, y) - Dir(x, y)).magnitude;
            // A NaN or non-positive result falls back to 0.001, so later use of this value never
            // sees zero or NaN.
            return float.IsNaN(angle) || angle <= 0f ? 0.001f : angle;
        }

        void EnsureTargets(int w, int h)
        {
            // Reuses the targets when the size matches and _spatial still exists on the device.
            if (_spatial != null && _width == w && _height == h && _spatial.IsCreated()) return;
            ReleaseTargets();
            _width = w;
            _height = h;
            for (int i = 0; i < 2; i++)
            {
                _hist[i] = Create($"UltraRT Reflection History {i}", RenderTextureFormat.ARGBHalf);
                _geo[i] = Create($"UltraRT Reflection Geo {i}", RenderTextureFormat.ARGBInt);
            }
            _spatial = Create("UltraRT Reflection Filtered", RenderTextureFormat.ARGBHalf);
            // New targets hold no valid data, so the slot index restarts and the history is marked
            // invalid.
            _cur = 0;
            _historyValid = false;
        }

        RenderTexture Create(string name, RenderTextureFormat format)
        {
            return CreateSized(name, _width, _height, format);
        }

        static RenderTexture CreateSized(string name, int width, int height, RenderTextureFormat format)
        {
            // Linear, random-write, point-sampled, clamped and without mips, so compute kernels
            // can write texels directly.
            var rt = new RenderTexture(width, height, 0, format, RenderTextureReadWrite.Linear)
            { name = name, enableRandomWrite = true };
            rt.filterMode = FilterMode.Point;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.useMipMap = false;
            rt.autoGenerateMips = false;
            rt.hideFlags = HideFlags.HideAndDontSave;
            rt.Create();
            return rt;
        }

        static void Release(ref RenderTexture rt)
        {
            if (rt == null) return;
            rt.Release();
            // Destroys the managed object as well as its GPU memory, then nulls the caller's
            // reference.
            UnityEngine.Object.Destroy(rt);
            rt = null;
        }

        void ReleaseTargets()
        {
            for (int i = 0; i < 2; i++) { Release(ref _hist[i]); Release(ref _geo[i]); }
            Release(ref _spatial);
            _historyValid = false;
        }

        public void Dispose()
        {
            ReleaseTargets();
            // ReleaseTargets covers only the reflection chain, so the transparent histories are
            // freed here separately.
            for (int i = 0; i < 2; i++) Release(ref _transHist[i]);
        }
    }
}
