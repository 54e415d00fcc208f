using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace UltraRT;

/// <summary>Direct-light candidate selection for the ray-traced lighting.
///
/// Every frame the CPU splits the light list into fill lights (listed separately, never sampled
/// by RIS) and RIS lights. It weights the RIS lights by an importance estimate (luminance over
/// distance to the camera and to the extra view points), mixes that with a uniform floor, and
/// builds a Vose alias table over the resulting pdf. Each alias entry packs the threshold, its own
/// and its partner's light index, and both pdfs.
///
/// Grid (RIS only): with more than 12 RIS lights and a build shader set, a compute
/// pass fills a 32x16x32 grid of 4m cells centred (snapped) on the camera. The shaders then use
/// its per-cell lists, and the primary candidate count is limited by the grid setting. Cells with
/// no lights hold uint.MaxValue.
///
/// Light-set changes (ids that appear or disappear between frames) are counted for diagnostics.
/// Entries without a Light component take their ids from VirtualIds.</summary>
internal sealed class LightSampling : IDisposable
{
    /// <summary>
    /// VirtualIds is indexed by light position; a position past its end, or a zero entry, gives the
    /// light no id.
    /// </summary>
    public int SetChangeFrames; public int[] VirtualIds;  // counters + virtual-id table, read/written by UltraRT.cs bookkeeping

    public int RisLightCount { get; private set; }
    public int FillLightCount { get; private set; }
    // Alias table: 4 uints per RIS light (threshold, own | partner index, own pdf, partner pdf).
    internal ComputeBuffer AliasBuffer => _alias;
    internal ComputeBuffer FillBuffer => _fill; // fill-light index list

    public bool LightSetChanged { get; private set; } // rebuild ran with a different light-id set
    /// <summary>
    /// Reading the stats also resets the frame counter and the name list, so each call reports only
    /// what happened since the previous call.
    /// </summary>
    public string TakeChangeStats()
    {
        string s = $"{SetChangeFrames} frames with light-set changes [{string.Join(", ", _changeNames)}]";
        SetChangeFrames = 0; _changeNames.Clear();
        return s;
    }

    public LightSamplingSettings Settings = new LightSamplingSettings();
    public LightSamplingMode ActiveMode { get; private set; } = LightSamplingMode.Ris;
    public readonly List<Vector3> ViewPoints = new List<Vector3>(); // extra view origins for the importance weight
    readonly List<string> _changeNames = new List<string>();

    /// <summary>
    /// The grid spans 16384 cells, which is 128 x 64 x 128 m at 4 m per cell.
    /// </summary>
    const int GridX = 32, GridY = 16, GridZ = 32;   // 32·16·32 cells, 16 bytes each
    const float GridCell = 4f;
    const int GridCells = GridX * GridY * GridZ;
    readonly int _maxLights;
    readonly ComputeBuffer _alias, _fill, _gridBuf, _risIdxBuf, _globalPdfBuf;
    readonly uint[] _aliasData, _fillData, _risIdxData;
    readonly float[] _prob, _globalPdfData;
    readonly int[] _risLights, _small, _large, _aliasIdx;
    readonly float[] _threshold;
    ComputeShader _gridCs;
    int _kBuildGrid = -1;
    Vector4 _gridOrigin;
    bool _gridBuiltThisFrame;
    readonly int[] _prevIds;
    int _prevCount;
    readonly HashSet<int> _ids = new HashSet<int>();
    readonly HashSet<int> _prevIdSet = new HashSet<int>();
    static readonly int IdLightSampling = Shader.PropertyToID("_LightSampling");
    static readonly int IdRisCandidates = Shader.PropertyToID("_RisCandidates");
    static readonly int IdBounceCandidates = Shader.PropertyToID("_BounceCandidates");
    static readonly int IdRisLightCount = Shader.PropertyToID("_RisLightCount");
    static readonly int IdLightAlias = Shader.PropertyToID("_LightAlias");
    static readonly int IdFillCount = Shader.PropertyToID("_FillCount");
    static readonly int IdFillLights = Shader.PropertyToID("_FillLights");
    static readonly int IdLightGrid = Shader.PropertyToID("_LightGrid");
    static readonly int IdLightGlobalPdf = Shader.PropertyToID("_LightGlobalPdf");
    static readonly int IdLightGridOn = Shader.PropertyToID("_LightGridOn");
    static readonly int IdLightsCs = Shader.PropertyToID("_Lights");
    static readonly int IdRisLightIdxCs = Shader.PropertyToID("_RisLightIdx");
    static readonly int IdGridOriginCs = Shader.PropertyToID("_GridOrigin");
    static readonly int IdGridDimsCs = Shader.PropertyToID("_GridDims");
    static readonly int IdRisCandidatesFar = Shader.PropertyToID("_RisCandidatesFar");
    static readonly int IdLightGridOrigin = Shader.PropertyToID("_LightGridOrigin");

    public LightSampling(int maxLights)
    {
        if (maxLights > 65535) throw new ArgumentOutOfRangeException(nameof(maxLights), "light indices are stored in 16 bits");
        _maxLights = maxLights;
        // 16-byte entries: four uints per alias entry and per grid cell.
        _alias = new ComputeBuffer(maxLights, 16) { name = "UltraRT LightAlias" };
        _fill = new ComputeBuffer(maxLights, 4) { name = "UltraRT FillLights" }; // uint light index per fill light
        _aliasData = new uint[maxLights * 4];
        _fillData = new uint[maxLights];
        _prob = new float[maxLights];
        _small = new int[maxLights]; _large = new int[maxLights]; _aliasIdx = new int[maxLights]; _threshold = new float[maxLights];
        _prevIds = new int[maxLights];
        _alias.SetData(_aliasData);
        _fill.SetData(_fillData);
        _gridBuf = new ComputeBuffer(GridCells, 16) { name = "UltraRT LightGrid" };
        _risIdxBuf = new ComputeBuffer(maxLights, 4) { name = "UltraRT RisLightIdx" };
        _risIdxData = new uint[maxLights];
        _risLights = new int[maxLights];
        _globalPdfBuf = new ComputeBuffer(maxLights, 4) { name = "UltraRT LightGlobalPdf" }; // float PDF per global light idx
        _globalPdfData = new float[maxLights];
        _risIdxBuf.SetData(_risIdxData);
        _globalPdfBuf.SetData(_globalPdfData);
        // There is one uint per field, four per cell, so cells read as empty before the first
        // build.
        var empty = new uint[GridCells * 4];
        for (int i = 0; i < empty.Length; i++) empty[i] = uint.MaxValue; // every cell empty
        _gridBuf.SetData(empty);
    }

    public void SetGridShader(ComputeShader cs)
    {
        _gridCs = cs;
        // A shader without a BuildGrid kernel leaves the index at -1, which keeps the grid off in
        // Bind.
        _kBuildGrid = cs != null && cs.HasKernel("BuildGrid") ? cs.FindKernel("BuildGrid") : -1;
    }
    public void Reset() { }

    // Per lighting dispatch: rebuilds the CPU tables, optionally dispatches the grid build, binds all.
    public void Bind(CommandBuffer cmd, RayTracingShader shader, Vector3 camPos,
                     IList<Light> lights, Vector4[] lightData, int lightCount, ComputeBuffer lightsBuffer = null)
    {
        var s = Settings;
        // All CPU arrays are sized by maxLights, so a larger count would overrun them; lightData
        // must still hold count * 4 vectors.
        lightCount = Mathf.Clamp(lightCount, 0, _maxLights);
        // This must run before the grid dispatch, which reads _risIdxBuf and RisLightCount as
        // filled here.
        BuildTables(lights, lightData, lightCount, camPos);
        ActiveMode = s.mode;
        // ---- light grid: built only when there are more RIS lights than the
        // 12 screen candidates ---------------------------------------------------------------
        _gridBuiltThisFrame = s.grid && s.mode == LightSamplingMode.Ris && _gridCs != null && _kBuildGrid >= 0 &&
                              lightsBuffer != null && RisLightCount > 12;
        if (_gridBuiltThisFrame)
        {
            _gridOrigin = GridOriginAt(camPos);
            cmd.SetComputeBufferParam(_gridCs, _kBuildGrid, IdLightsCs, lightsBuffer);
            cmd.SetComputeBufferParam(_gridCs, _kBuildGrid, IdRisLightIdxCs, _risIdxBuf);
            cmd.SetComputeBufferParam(_gridCs, _kBuildGrid, IdLightGrid, _gridBuf);
            cmd.SetComputeIntParams(_gridCs, IdGridDimsCs, GridX, GridY, GridZ, RisLightCount);
            cmd.SetComputeVectorParam(_gridCs, IdGridOriginCs, _gridOrigin);
            // Each dimension is rounded up to whole groups of 4: 32, 16, 32 give 8, 4, 8 groups.
            cmd.DispatchCompute(_gridCs, _kBuildGrid, (GridX + 3) / 4, (GridY + 3) / 4, (GridZ + 3) / 4);
        }

        // With the grid live the primary candidate count is capped by the grid setting; the far
        // count keeps the full RIS candidate count.
        int main = s.mode == LightSamplingMode.Ris ? (_gridBuiltThisFrame ? Mathf.Min(s.risCandidates, s.risCandidatesGrid) : s.risCandidates) : s.candidates;
        int far = _gridBuiltThisFrame ? s.risCandidates : main;
        cmd.SetRayTracingIntParam(shader, IdLightSampling, (int)s.mode);
        cmd.SetRayTracingIntParam(shader, IdRisCandidates, Mathf.Clamp(main, 1, 64));
        cmd.SetRayTracingIntParam(shader, IdRisCandidatesFar, Mathf.Clamp(far, 1, 64));
        BindShared(cmd, shader, _gridBuiltThisFrame);
    }

    // Further dispatches of the same pass reuse the tables already built, without the grid.
    public void BindTables(CommandBuffer cmd, RayTracingShader shader)
    {
        var s = Settings;
        cmd.SetRayTracingIntParam(shader, IdLightSampling, (int)s.mode);
        cmd.SetRayTracingIntParam(shader, IdRisCandidates, Mathf.Clamp(s.candidates, 1, 64));
        BindShared(cmd, shader, false);
    }

    void BindShared(CommandBuffer cmd, RayTracingShader shader, bool useGrid)
    {
        var s = Settings;
        cmd.SetRayTracingIntParam(shader, IdBounceCandidates, Mathf.Clamp(s.bounceCandidates, 1, 64));
        cmd.SetRayTracingIntParam(shader, IdRisLightCount, RisLightCount);
        cmd.SetRayTracingBufferParam(shader, IdLightAlias, _alias);
        cmd.SetRayTracingIntParam(shader, IdFillCount, FillLightCount);
        cmd.SetRayTracingBufferParam(shader, IdFillLights, _fill);
        cmd.SetRayTracingBufferParam(shader, IdLightGrid, _gridBuf);
        cmd.SetRayTracingBufferParam(shader, IdLightGlobalPdf, _globalPdfBuf);
        // A w of -1 marks the grid as off; a live origin carries the cell size (4) in w.
        cmd.SetRayTracingVectorParam(shader, IdLightGridOrigin, useGrid ? _gridOrigin : new Vector4(0, 0, 0, -1));
        cmd.SetRayTracingFloatParam(shader, IdLightGridOn, useGrid ? 1f : 0f);
    }

    /// <summary>
    /// Snapping to whole cells keeps cell boundaries fixed while the camera moves. Example: x = 10
    /// gives floor(2.5) * 4 = 8, minus 16 * 4 = -56, so the grid covers x from -56 to 72.
    /// </summary>
    static Vector4 GridOriginAt(Vector3 c) => new Vector4(
        Mathf.Floor(c.x / GridCell) * GridCell - GridX / 2 * GridCell,
        Mathf.Floor(c.y / GridCell) * GridCell - GridY / 2 * GridCell,
        Mathf.Floor(c.z / GridCell) * GridCell - GridZ / 2 * GridCell, GridCell);
    /// <summary>
    /// ReferenceEquals tests only for a true null, so a destroyed Light still yields its instance
    /// id. An id of 0 means no id and is never added to the set.
    /// </summary>
    int IdOf(Light l, int i) => !ReferenceEquals(l, null) ? l.GetInstanceID() : (VirtualIds != null && i < VirtualIds.Length ? VirtualIds[i] : 0);
    // --- CPU table build (every frame) ---
    void BuildTables(IList<Light> lights, Vector4[] lightData, int count, Vector3 camPos)
    {
        // Light-set change tracking for diagnostics: ids that appear or disappear between frames
        // count as a change, order changes don't.
        _ids.Clear(); for (int i = 0; i < count; i++) { int id = IdOf(i < lights.Count ? lights[i] : null, i); if (id != 0) _ids.Add(id); }
        int shared = 0; _prevIdSet.Clear();
        for (int i = 0; i < _prevCount; i++) { if (_prevIds[i] != 0 && _ids.Contains(_prevIds[i])) shared++; _prevIdSet.Add(_prevIds[i]); }
        // A frame counts as changed if an old id vanished or a new one appeared. Example: the old
        // set is {A,B} and the new one is {A,B,C}, so shared = 2 matches the old count but not the
        // new count of 3.
        LightSetChanged = shared != _prevCount || shared != count;
        // Only added lights get named, at most 6 until TakeChangeStats clears the list. Unity's !=
        // null skips destroyed lights, whose name cannot be read.
        if (LightSetChanged) { SetChangeFrames++; for (int i = 0; i < count && _changeNames.Count < 6; i++) if (i < lights.Count && !ReferenceEquals(lights[i], null) && lights[i] != null && !_prevIdSet.Contains(IdOf(lights[i], i))) _changeNames.Add("+" + lights[i].name); }
        _prevCount = count;
        // The ids are stored after the comparison, so next frame compares against this frame's
        // set.
        for (int i = 0; i < count; i++) _prevIds[i] = IdOf(i < lights.Count ? lights[i] : null, i);

        int ri = 0, fi = 0;
        double wsum = 0;
        for (int i = 0; i < count; i++)
        {
            // Each light takes four Vector4s in lightData, and a z above 0.5 in the fourth one
            // marks a fill light.
            if (lightData[i * 4 + 3].z > 0.5f) { _fillData[fi++] = (uint)i; continue; } // fill light — excluded from RIS
            _risLights[ri] = i;
            float w = Settings.importance ? ImportanceWeight(lightData, i, camPos) : 1f; // far/range-limited lights sample less
            // Taking the maximum keeps a light's weight high if it is near any view point, not
            // just the camera.
            if (Settings.importance && Settings.portalImportance) foreach (var v in ViewPoints) w = Mathf.Max(w, ImportanceWeight(lightData, i, v));
            _prob[ri] = w; wsum += w;
            ri++;
        }
        RisLightCount = ri;
        FillLightCount = fi;
        // Only the first fi entries are uploaded; when fi is 0 the buffer keeps old contents, but
        // FillCount 0 is bound.
        if (fi > 0) _fill.SetData(_fillData, 0, 0, fi);
        // With no RIS lights, the pdf and alias buffers keep their previous contents;
        // RisLightCount 0 is what gets bound.
        if (ri == 0) return;
        // Mix the importance pdf with a uniform floor over all RIS lights.
        float frac = wsum > 0 ? Mathf.Clamp01(Settings.uniformMix) : 1f; // no weight anywhere: uniform everywhere
        // Only the first count entries are cleared, and only those are uploaded.
        Array.Clear(_globalPdfData, 0, count); // fill lights keep a global pdf of 0
        for (int k = 0; k < ri; k++)
        {
            float p = (float)((1 - frac) * (wsum > 0 ? _prob[k] / wsum : 0) + frac / ri);
            _prob[k] = p; _risIdxData[k] = (uint)_risLights[k]; _globalPdfData[_risLights[k]] = p;
        }
        _risIdxBuf.SetData(_risIdxData, 0, 0, ri);
        _globalPdfBuf.SetData(_globalPdfData, 0, 0, count);

        // Vose alias table over the mixed pdf.
        int sc = 0, lc = 0;
        for (int i = 0; i < ri; i++)
        {
            // Scaling by ri makes the mean threshold 1. Entries below 1 need a partner to fill
            // their column.
            _threshold[i] = _prob[i] * ri;
            _aliasIdx[i] = i;
            if (_threshold[i] < 1f) _small[sc++] = i; else _large[lc++] = i;
        }
        while (sc > 0 && lc > 0)
        {
            int s = _small[--sc], l = _large[--lc];
            _aliasIdx[s] = l;
            // The large entry gives away the 1 - threshold[s] that the small column lacks.
            _threshold[l] = _threshold[l] + _threshold[s] - 1f;
            if (_threshold[l] < 1f) _small[sc++] = l; else _large[lc++] = l;
        }
        while (lc > 0) _threshold[_large[--lc]] = 1f;
        while (sc > 0) _threshold[_small[--sc]] = 1f;
        // Per entry: threshold bits, own | partner light index << 16, own pdf bits, partner pdf bits.
        for (int i = 0; i < ri; i++)
        {
            // Leftover entries were set to 1 to absorb float rounding, so they keep themselves as
            // partner and never pick it.
            int j = _aliasIdx[i];
            _aliasData[i * 4] = AsUInt(_threshold[i]);
            // The constructor limit of 65535 keeps both indices within 16 bits.
            _aliasData[i * 4 + 1] = (uint)(_risLights[i] | (_risLights[j] << 16)); // low = own, high = partner light idx
            _aliasData[i * 4 + 2] = AsUInt(_prob[i]);
            // Both pdfs are stored, so either outcome of the threshold test carries its own pdf.
            _aliasData[i * 4 + 3] = AsUInt(_prob[j]);
        }
        _alias.SetData(_aliasData, 0, 0, ri * 4);
    }

    // --- candidate-pick weight: range-limited lights are sampled less with distance ---
    static float ImportanceWeight(Vector4[] d, int i, Vector3 camPos)
    {
        Vector4 a = d[i * 4], c = d[i * 4 + 1]; // a: position + range, c: colour
        // These are the Rec. 709 luminance weights; the clamp stops negative colours from giving a
        // negative weight.
        float lum = Mathf.Max(0, 0.2126f * c.x + 0.7152f * c.y + 0.0722f * c.z);
        if (a.w == 0) return lum; // no range: luminance only
        // Example: range 5 gives r = 10. At 30 m, dist = 20, so the weight is lum * 100 / (100 +
        // 400) = 0.2 * lum. Within r the weight is the full luminance.
        float r = 2 * a.w;
        Vector3 lp = new Vector3(a.x, a.y, a.z);
        Vector4 ov = d[i * 4 + 3];
        // The cheap ov.x test runs before the IsLine call.
        if (ov.x < -1.5f && LightOverrides.IsLine(ov))
        {                                            // tube: clamp the distance to the segment
            Vector4 e2 = d[i * 4 + 2];
            Vector3 lt = new Vector3(e2.x, e2.y, e2.z);
            // The dot product is a distance only if lt has unit length. The clamp to +-e2.w gives
            // the nearest point on the segment.
            lp += lt * Mathf.Clamp(Vector3.Dot(camPos - lp, lt), -e2.w, e2.w);
        }
        float dist = Mathf.Max(0, Vector3.Distance(camPos, lp) - r);
        return lum * r * r / (r * r + dist * dist);
    }

    static uint AsUInt(float f) => (uint)BitConverter.SingleToInt32Bits(f);

    public void Dispose() { _alias?.Release(); _fill?.Release(); _gridBuf?.Release(); _risIdxBuf?.Release(); _globalPdfBuf?.Release(); }
}
