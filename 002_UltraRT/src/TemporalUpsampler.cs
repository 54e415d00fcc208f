using System;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

/// <summary>
/// The Upsample mode's resolve. A compute pass at display resolution accumulates the jittered
/// low-resolution trace (color, normal+depth, instance id) together with the game depth into a
/// ping-pong history, reprojected with the previous frame's view-projection.
/// </summary>
internal sealed class TemporalUpsampler : IDisposable
{
    // Ping-pong history at display resolution plus a matching depth history.
    private readonly RenderTexture[] _hist = new RenderTexture[2], _depth = new RenderTexture[2];
    private readonly ComputeShader _shader;
    private readonly int _kernel;
    /// <summary>
    /// _cur is the history slot written this frame; the other slot is read.
    /// </summary>
    private int _cur;
    private bool _historyValid;
    private Matrix4x4 _prevScreenVP;
    private uint _jitterIndex;

    /// <summary>
    /// Re-expresses the stored previous view-projection by multiplying it with
    /// <paramref name="nowToOld"/>.
    /// </summary>
    public void RemapHistory(Matrix4x4 nowToOld) => _prevScreenVP *= nowToOld;

    /// <summary>Final display-resolution history (after this frame's resolve dispatch).</summary>
    public RenderTexture Output { get; private set; }

    public UpsamplerSettings Settings = UpsamplerSettings.FromCommandLine();
    public bool Unclamped;
    /// <summary>
    /// Passed to the shader as the fourth component of _Params4 (clamped at 0).
    /// </summary>
    public float ExactReplace;
    private static readonly int IdColor = Shader.PropertyToID("_Color");
    private static readonly int IdNormalDepth = Shader.PropertyToID("_NormalDepth");
    private static readonly int IdInstanceId = Shader.PropertyToID("_InstanceId");
    private static readonly int IdGameDepth = Shader.PropertyToID("_GameDepth");
    private static readonly int IdHistIn = Shader.PropertyToID("_HistIn");
    private static readonly int IdHistDepthIn = Shader.PropertyToID("_HistDepthIn");
    private static readonly int IdHistOut = Shader.PropertyToID("_HistOut");
    private static readonly int IdHistDepthOut = Shader.PropertyToID("_HistDepthOut");
    private static readonly int IdOutDim = Shader.PropertyToID("_OutDim");
    private static readonly int IdTraceDim = Shader.PropertyToID("_TraceDim");
    private static readonly int IdTraceMap = Shader.PropertyToID("_TraceMap");
    private static readonly int IdJitter = Shader.PropertyToID("_Jitter");
    private static readonly int IdTraceRay = Shader.PropertyToID("_TraceRay");
    private static readonly int IdZParams = Shader.PropertyToID("_ZParams");
    private static readonly int IdInvScreenVP = Shader.PropertyToID("_InvScreenVP");
    private static readonly int IdPrevScreenVP = Shader.PropertyToID("_PrevScreenVP");
    private static readonly int IdCamPos = Shader.PropertyToID("_CamPos");
    private static readonly int IdCamFwd = Shader.PropertyToID("_CamFwd");
    private static readonly int IdParams = Shader.PropertyToID("_Params");
    private static readonly int IdParams2 = Shader.PropertyToID("_Params2");
    private static readonly int IdParams3 = Shader.PropertyToID("_Params3");
    private static readonly int IdParams4 = Shader.PropertyToID("_Params4");

    public TemporalUpsampler(ComputeShader shader)
    {
        if (!shader) throw new ArgumentNullException(nameof(shader));
        _shader = shader;
        _kernel = shader.FindKernel("Taau");
    }

    /// <summary>
    /// The next Execute treats the history as empty.
    /// </summary>
    public void Reset() => _historyValid = false;

    /// <summary>
    /// The jitter pattern cursor; settable so a caller can carry it over.
    /// </summary>
    public uint JitterIndex { get => _jitterIndex; set => _jitterIndex = value; }

    /// <summary>
    /// Frame index i maps to Halton(2,3) of (i &amp; 7) + 1, minus 0.5 pixels: an 8-tap pattern.
    /// At exactly 2x upscaling a fixed 4-tap pattern is used instead.
    /// </summary>
    public Vector2 NextJitter(int screenW, int screenH, int traceVisW, int traceVisH)
    {
        // The cursor advances on every call, whether or not the jitter is used.
        uint i = _jitterIndex++;
        // The 2x test uses the visible trace size, with the guard excluded.
        if (screenW == 2 * traceVisW && screenH == 2 * traceVisH)
        {
            // Exact 4-frame pattern {(-.25,-.25),(+.25,+.25),(+.25,-.25),(-.25,+.25)}.
            return (i & 3u) switch
            {
                0 => new Vector2(-0.25f, -0.25f),
                1 => new Vector2(0.25f, 0.25f),
                2 => new Vector2(0.25f, -0.25f),
                _ => new Vector2(-0.25f, 0.25f),
            };
        }
        // Only 8 taps are used; n runs 1..8. For i = 0, n = 1 gives (0.5 - 0.5, 1/3 - 0.5) = (0,
        // -0.167).
        uint n = (i & 7u) + 1u;
        return new Vector2(Halton(n, 2) - 0.5f, Halton(n, 3) - 0.5f);
    }

    private static float Halton(uint i, uint b)
    {
        float f = 1f, r = 0f;
        // This writes the base-b digits of i mirrored behind the point. For example, Halton(2,2) =
        // 0.25 and Halton(3,2) = 0.75.
        while (i > 0) { f /= b; r += f * (i % b); i /= b; }
        return r;
    }

    /// <summary>
    /// Records the resolve dispatch (8x8 display pixels per thread group). Sources are the trace
    /// buffers; <paramref name="guardPx"/> is the one-sided trace guard in trace texels,
    /// <paramref name="guardScale"/> scales the traced view's ray. The camera must be the one that
    /// produced the trace.
    /// </summary>
    public void Execute(CommandBuffer cmd, Camera cam, RenderTexture color, RenderTexture normalDepth,
        RenderTexture instanceId, RenderTexture gameDepth, Vector2Int guardPx, Vector2 guardScale,
        Vector2 jitter, bool resetHistory, Vector4? traceMap = null)
    {
        // Display resolution comes from the game depth, not from the trace.
        int W = gameDepth.width, H = gameDepth.height;
        EnsureTargets(W, H);
        // This is applied after EnsureTargets, which may already have invalidated history on a
        // resize.
        if (resetHistory) _historyValid = false;

        var s = Settings;
        var shader = _shader;
        int k = _kernel;
        int prev = _cur ^ 1;
        var proj = cam.projectionMatrix;
        var screenVP = proj * cam.worldToCameraMatrix;
        // LinearEyeDepth coefficients (Unity _ZBufferParams convention).
        float n = cam.nearClipPlane, f = cam.farClipPlane;
        // For near 0.1 and far 1000 with reversed Z, this gives x = 9999 and y = 1.
        var zParams = SystemInfo.usesReversedZBuffer
            ? new Vector4(-1f + f / n, 1f, (-1f + f / n) / f, 1f / f)
            : new Vector4(1f - f / n, f / n, (1f - f / n) / f, f / n / f);
        int traceW = color.width, traceH = color.height;
        // The guard sits on both sides. A 1000-texel trace with a 20-texel guard leaves 960
        // visible.
        int traceVisW = traceW - 2 * guardPx.x, traceVisH = traceH - 2 * guardPx.y;
        float sharp = Mathf.Max(0f, s.sharpness);
        // The spatial sigma is given in trace texels and scaled to display pixels.
        float sigma = Mathf.Max(0.05f, s.spatialSigma) * W / Mathf.Max(1, traceVisW);
        cmd.SetComputeVectorParam(shader, IdOutDim, new Vector4(W, H, 1f / W, 1f / H));
        cmd.SetComputeVectorParam(shader, IdTraceDim, new Vector4(traceW, traceH, 1f / traceW, 1f / traceH));
        cmd.SetComputeVectorParam(shader, IdTraceMap, traceMap ??
            new Vector4(traceVisW / (float)W, traceVisH / (float)H, guardPx.x, guardPx.y));
        cmd.SetComputeVectorParam(shader, IdJitter, jitter);
        // m00 and m11 are 1/tan of the half field of view, so this is the guard-scaled tangent
        // extent.
        cmd.SetComputeVectorParam(shader, IdTraceRay, new Vector4(guardScale.x / proj.m00, guardScale.y / proj.m11, 0f, 0f));
        cmd.SetComputeVectorParam(shader, IdZParams, zParams);
        cmd.SetComputeMatrixParam(shader, IdInvScreenVP, screenVP.inverse);
        // Without valid history, the current matrix is passed so reprojection maps each pixel onto
        // itself.
        cmd.SetComputeMatrixParam(shader, IdPrevScreenVP, _historyValid ? _prevScreenVP : screenVP);
        cmd.SetComputeVectorParam(shader, IdCamPos, cam.transform.position);
        cmd.SetComputeVectorParam(shader, IdCamFwd, cam.transform.forward);
        cmd.SetComputeVectorParam(shader, IdParams, new Vector4(
            sharp, Mathf.Max(0.1f, s.maxWeight), 0.5f / (sigma * sigma), _historyValid ? 1f : 0f));
        cmd.SetComputeVectorParam(shader, IdParams2, new Vector4(
            Mathf.Max(0f, s.depthTolerance), Mathf.Max(0f, s.depthToleranceAbs),
            Mathf.Max(0f, s.clipPadding), Mathf.Max(0, s.clipMinSamples)));
        cmd.SetComputeVectorParam(shader, IdParams3, new Vector4(
            Mathf.Max(0f, s.reprojTolerance), s.catmullRom ? 1f : 0f,
            Mathf.Max(0.001f, s.spatialWeight), s.debugView));
        cmd.SetComputeVectorParam(shader, IdParams4, new Vector4(
            Mathf.Max(0.001f, s.holdMinWeight), Mathf.Clamp01(s.holdDecay),
            Unclamped ? 1f : 0f, Mathf.Max(0f, ExactReplace)));
        cmd.SetComputeTextureParam(shader, k, IdColor, color);
        cmd.SetComputeTextureParam(shader, k, IdNormalDepth, normalDepth);
        cmd.SetComputeTextureParam(shader, k, IdInstanceId, instanceId);
        cmd.SetComputeTextureParam(shader, k, IdGameDepth, gameDepth, 0, RenderTextureSubElement.Depth);
        cmd.SetComputeTextureParam(shader, k, IdHistIn, _hist[prev]);
        cmd.SetComputeTextureParam(shader, k, IdHistDepthIn, _depth[prev]);
        cmd.SetComputeTextureParam(shader, k, IdHistOut, _hist[_cur]);
        cmd.SetComputeTextureParam(shader, k, IdHistDepthOut, _depth[_cur]);
        // Rounding up covers partial tiles. 1366 wide needs 171 groups.
        cmd.DispatchCompute(shader, k, Mathf.CeilToInt(W / 8f), Mathf.CeilToInt(H / 8f), 1);

        // Output must be taken before _cur flips. After the flip, _cur names the slot read this
        // frame, which is overwritten next frame.
        Output = _hist[_cur];
        _prevScreenVP = screenVP;
        _historyValid = true;
        _cur = prev;
    }

    private void EnsureTargets(int w, int h)
    {
        // Reallocate only on a size change, or when the texture has been lost and IsCreated is
        // false.
        if (_hist[0] != null && _hist[0].width == w && _hist[0].height == h && _hist[0].IsCreated()) return;
        ReleaseTargets();
        for (int i = 0; i < 2; i++)
        {
            _hist[i] = Create(w, h, RenderTextureFormat.ARGBHalf, $"UltraRT Upsample History {i}");
            _depth[i] = Create(w, h, RenderTextureFormat.RFloat, $"UltraRT Upsample Depth {i}");
        }
        _cur = 0;
        _historyValid = false;
    }

    private static RenderTexture Create(int w, int h, RenderTextureFormat format, string name)
    {
        var t = new RenderTexture(w, h, 0, format, RenderTextureReadWrite.Linear)
        { name = name, enableRandomWrite = true };
        t.filterMode = FilterMode.Point;
        t.wrapMode = TextureWrapMode.Clamp;
        t.useMipMap = false;
        t.autoGenerateMips = false;
        t.hideFlags = HideFlags.HideAndDontSave;
        t.Create();
        return t;
    }

    private void ReleaseTargets()
    {
        for (int i = 0; i < 2; i++)
        {
            // Release frees the GPU memory; Destroy frees the object itself.
            if (_hist[i] != null) { _hist[i].Release(); UnityEngine.Object.Destroy(_hist[i]); _hist[i] = null; }
            if (_depth[i] != null) { _depth[i].Release(); UnityEngine.Object.Destroy(_depth[i]); _depth[i] = null; }
        }
        Output = null;
        _historyValid = false;
    }

    public void Dispose() => ReleaseTargets();
}
