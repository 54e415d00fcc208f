using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UltraRT.Bench;
using UnityEngine;
using UnityEngine.Rendering;

namespace UltraRT;

public partial class Plugin
{
    private const int BurstBlock = 8;          // frames per block mean
    private const int BurstSettleFrames = 30;  // frames at the pose before a burst records
    private const int MotionLeadFrames = 30;   // frames at the window start before each replay
    private const float MotionStep = 1f / 60f; // route time per replayed frame
    private const int MotionMaskLuma = 2;      // luma the two 'off' replays may differ by and still count as still

    /// <summary>
    /// The command-folder server. ready.json tells a client the state ("ready", "busy:id",
    /// "done:id", "quit"); a command is a command*.json file in the folder (ServerCommand), oldest
    /// first, read, deleted and run with its own flags, relative paths taken from the folder. Quits on
    /// a Quit command, or after _benchIdleMin minutes without a command (0 or less: never).
    /// </summary>
    private IEnumerator ServeBenchCommands()
    {
        var dir = Path.GetFullPath(_benchServerDir);
        Directory.CreateDirectory(dir);
        WriteReady(dir, "ready");
        Logger.LogInfo("Benchmark server: waiting for commands in " + dir);
        float idleSince = Time.realtimeSinceStartup;
        while (true)
        {
            var file = Directory.GetFiles(dir, "command*.json").OrderBy(f => File.GetLastWriteTimeUtc(f)).FirstOrDefault();
            // A half-written file reads as null and is tried again on the next poll.
            var cmd = file != null ? TryReadCommand(file) : null;
            if (cmd == null)
            {
                if (_benchIdleMin > 0f && Time.realtimeSinceStartup - idleSince > _benchIdleMin * 60f)
                {
                    Logger.LogInfo($"Benchmark server: no command for {_benchIdleMin:0.#} min, quitting");
                    break;
                }
                yield return new WaitForSecondsRealtime(0.25f);
                continue;
            }
            File.Delete(file);
            Logger.LogInfo($"Benchmark server: command '{cmd.Id}' from {Path.GetFileName(file)}: {cmd.Runs.Count} runs{(cmd.Quit ? ", then quit" : "")}");
            _benchTag = cmd.Tag;
            _benchLoad = cmd.Load;
            _benchNoChain = cmd.NoChain;
            _benchValidate = cmd.Validate;
            _benchNoShots = cmd.NoShots;
            _benchNoBursts = cmd.NoBursts;
            _benchSettle = cmd.Settle;
            _benchValidateMethods = string.IsNullOrEmpty(cmd.ValidateMethods) ? null : cmd.ValidateMethods.Split(',');
            WriteReady(dir, "busy:" + cmd.Id);
            foreach (var run in cmd.Runs)
                yield return RunOneSuite(new BenchRun { Suite = ResolveCommand(run.Suite, dir), Out = run.Out != null ? ResolveCommand(run.Out, dir) : null },
                    Time.realtimeSinceStartup);
            if (cmd.Quit) break;
            WriteReady(dir, "done:" + cmd.Id);
            idleSince = Time.realtimeSinceStartup;
        }
        WriteReady(dir, "quit");
        Application.Quit();
    }

    /// <summary>
    /// Temporal noise at one pinned pose: per mode, sc.Burst frames of screen luma once the view
    /// has settled, giving per-pixel std-dev, the std-dev of BurstBlock-frame means and the drift
    /// between the halves. 'off' runs first: the pixels the game itself moves there are left out
    /// of the masked figures.
    /// </summary>
    private IEnumerator RunBurst(Scenario sc, ScenarioResult sr, string outDir, CameraPath path, float at)
    {
        var pose = path.Sample(at);
        int frames = Math.Max(4, sc.Burst);
        int block = Math.Min(BurstBlock, frames / 2);
        float[] mask = null;
        Logger.LogInfo($"Burst '{sc.Name}' @ {at:F1}s: {frames} frames per mode, blocks of {block}");
        try
        {
            foreach (var m in new[] { "off" }.Concat(sc.Modes.Where(x => x != "off")))
            {
                ApplyBenchMode(m);
                GameControl.SetPose(pose);
                yield return WaitForRR();
                // A fixed frame time keeps the temporal filters where they are at 60 fps, however slow the capture runs.
                Denoiser.FrameTimeOverride = 1f / 60f;
                var trace = new List<(Vector4 info, Vector4 ae)>();
                if (_autoExposure != null) _autoExposure.Trace = trace;
                for (int f = 0; f < BurstSettleFrames; f++) { GameControl.SetPose(pose); GameControl.HideCheatPanels(); yield return null; }
                int captureStart = trace.Count;

                int w = 0, h = 0, n = 0, blocks = 0, half = frames / 2, firstN = 0;
                double[] sum = null, sumSq = null, bSum = null, bSumSq = null, first = null;
                float[] blockSum = null;
                Color32[] last = null;
                for (int f = 0; f < frames; f++)
                {
                    GameControl.SetPose(pose);
                    GameControl.HideCheatPanels();
                    yield return new WaitForEndOfFrame();
                    var shot = ScreenCapture.CaptureScreenshotAsTexture();
                    var px = shot.GetPixels32();
                    if (sum == null)
                    {
                        w = shot.width; h = shot.height;
                        sum = new double[w * h]; sumSq = new double[w * h]; bSum = new double[w * h]; bSumSq = new double[w * h];
                        first = new double[w * h]; blockSum = new float[w * h];
                    }
                    UnityEngine.Object.Destroy(shot);
                    if (px.Length != w * h) continue;
                    for (int i = 0; i < px.Length; i++)
                    {
                        float l = 0.2126f * px[i].r + 0.7152f * px[i].g + 0.0722f * px[i].b;
                        sum[i] += l; sumSq[i] += l * l; blockSum[i] += l;
                        if (f < half) first[i] += l;
                    }
                    n++;
                    if (f < half) firstN++;
                    if (n % block == 0)
                    {
                        for (int i = 0; i < blockSum.Length; i++)
                        {
                            double b = blockSum[i] / block;
                            bSum[i] += b; bSumSq[i] += b * b; blockSum[i] = 0f;
                        }
                        blocks++;
                    }
                    last = px;
                }
                if (_autoExposure != null) _autoExposure.Trace = null;
                if (m != "off") LogExposureTrace(sc.Name, m, trace, captureStart);
                if (n < 2 || firstN == 0 || firstN == n) { Logger.LogWarning($"Burst '{sc.Name}' {m}: only {n} frames captured"); continue; }

                var sigma = new float[w * h]; var sigmaB = new float[w * h]; var drift = new float[w * h]; var mean = new float[w * h];
                for (int i = 0; i < sigma.Length; i++)
                {
                    double mu = sum[i] / n;
                    mean[i] = (float)mu;
                    sigma[i] = (float)Math.Sqrt(Math.Max(0d, sumSq[i] / n - mu * mu));
                    double bm = blocks > 0 ? bSum[i] / blocks : 0d;
                    sigmaB[i] = blocks > 1 ? (float)Math.Sqrt(Math.Max(0d, bSumSq[i] / blocks - bm * bm)) : 0f;
                    drift[i] = (float)Math.Abs(first[i] / firstN - (sum[i] - first[i]) / (n - firstN));
                }
                // What the game moves by itself without the tracer marks the pixels left out below.
                if (m == "off") mask = sigma;
                var st = new BurstStats { Mode = m, Frames = n, Block = block };
                FillBurst(st, sigma, sigmaB, drift, mean, null);
                FillBurst(st, sigma, sigmaB, drift, mean, mask);
                var (hl, hc, hr) = Laplacian(last, w, h);
                st.HfLeft = (float)hl; st.HfCenter = (float)hc; st.HfRight = (float)hr;
                // A 3x3 grid of screen regions, top row first (the capture's rows run bottom up).
                var rs = new double[9]; var rb = new double[9]; var rn = new int[9];
                for (int y = 0; y < h; y++)
                    for (int x = 0; x < w; x++)
                    {
                        int r = (2 - y * 3 / h) * 3 + x * 3 / w, i = y * w + x;
                        rs[r] += sigma[i]; rb[r] += sigmaB[i]; rn[r]++;
                    }
                for (int r = 0; r < 9; r++)
                {
                    st.RegionSigma.Add((float)(rs[r] / Math.Max(1, rn[r])));
                    st.RegionBlock.Add((float)(rb[r] / Math.Max(1, rn[r])));
                }
                string stem = Path.Combine(outDir, $"{Sanitize(sc.Name)}_burst_{Sanitize(m)}");
                SaveHeat(stem + "_sigma.png", sigma, w, h, 16f);
                SaveHeat(stem + "_block.png", sigmaB, w, h, 16f);
                Logger.LogInfo($"Burst '{sc.Name}' {m}: {n} frames, sigma {st.SigmaMasked:F2} (all {st.Sigma:F2}), block {st.SigmaBlockMasked:F2}, drift {st.DriftMasked:F2}, "
                    + $"mean luma {st.MeanLuma:F1}, still share {st.MaskedShare:P0}");
                if (m != "off" || sc.Modes.Contains("off")) sr.Bursts.Add(st);
            }
        }
        finally
        {
            Denoiser.FrameTimeOverride = 0f;
            if (_autoExposure != null) _autoExposure.Trace = null;
        }
    }

    /// <summary>
    /// Noise in motion: the route window from at (sc.Motion seconds) is replayed twice per mode
    /// at a fixed step, the viewmodel animators put back each time, and the two replays' screen
    /// luma compared pixel by pixel, grouped by the denoiser's motion class of the pixel, the
    /// viewmodel's pixels apart. Pixels that differ between two 'off' replays are the game's own
    /// motion and are left out.
    /// </summary>
    private IEnumerator RunMotionNoise(Scenario sc, ScenarioResult sr, string outDir, CameraPath path, float at)
    {
        int frames = Mathf.Max(2, Mathf.RoundToInt(Mathf.Min(sc.Motion, path.Duration - at) / MotionStep));
        var anims = SnapshotViewmodelAnimators();
        var first = new List<byte[]>();
        byte[] gameMoves = null;
        Logger.LogInfo($"Motion noise '{sc.Name}' @ {at:F1}s: {frames} frames per replay");
        try
        {
            Denoiser.FrameTimeOverride = MotionStep;
            ApplyBenchMode("off");
            yield return MotionReplay(path, at, frames, anims, (f, shot) => first.Add(ScreenLuma(shot)));
            yield return MotionReplay(path, at, frames, anims, (f, shot) =>
            {
                var l = ScreenLuma(shot);
                if (f >= first.Count || first[f].Length != l.Length) return;
                gameMoves ??= new byte[l.Length];
                for (int i = 0; i < l.Length; i++)
                    gameMoves[i] = (byte)Math.Max(gameMoves[i], Math.Abs(l[i] - first[f][i]));
            });

            foreach (var m in sc.Modes.Where(x => x != "off"))
            {
                ApplyBenchMode(m);
                yield return WaitForRR();
                Denoiser.FrameTimeOverride = MotionStep;
                if (_denoiser != null) _denoiser.ClassifyFrame = true;
                first.Clear();
                yield return MotionReplay(path, at, frames, anims, (f, shot) => first.Add(ScreenLuma(shot)));

                var rec = new MotionRecord(MotionClassNames.Length);
                int dropped = 0;
                long screenPixels = 0;
                double offset = 0d;
                short[] diff = null;
                byte[] kind = null;   // 0 left out, 1 traced surface, 2 viewmodel
                Array.Clear(VmStatTotals, 0, VmStatTotals.Length);
                VmStatsOn = true;
                yield return MotionReplay(path, at, frames, anims, (f, shot) =>
                {
                    var b = ScreenLuma(shot);
                    var cls = ReadMotionClasses(out int tw, out int th);
                    if (f >= first.Count || first[f].Length != b.Length || cls == null || gameMoves == null || gameMoves.Length != b.Length) { dropped++; return; }
                    var a = first[f];
                    int w = shot.width, h = shot.height;
                    int visW = Mathf.RoundToInt(tw / _guardScale.x), visH = Mathf.RoundToInt(th / _guardScale.y);
                    int gx = (tw - visW) / 2, gy = (th - visH) / 2;
                    var vm = ViewmodelCoverage(w, h);
                    diff ??= new short[b.Length];
                    kind ??= new byte[b.Length];
                    screenPixels += b.Length;
                    for (int y = 0; y < h; y++)
                    {
                        int ty = Math.Min(th - 1, (int)((y + 0.5f) * visH / h) + gy);
                        for (int x = 0; x < w; x++)
                        {
                            int i = y * w + x;
                            kind[i] = 0;
                            if (gameMoves[i] > MotionMaskLuma) { rec.MaskedOut++; continue; }
                            int d = b[i] - a[i];
                            bool clip = Math.Abs(d) > MotionClip;
                            d = (int)Mathf.Clamp(d, -MotionClip, MotionClip);
                            diff[i] = (short)d;
                            if (vm != null && vm[i])
                            {
                                kind[i] = 2;
                                rec.VmSum += d * d; rec.VmCnt++;
                                if (clip) rec.VmClipped++;
                                continue;
                            }
                            int tx = Math.Min(tw - 1, (int)((x + 0.5f) * visW / w) + gx);
                            int c = MotionClass(cls[ty * tw + tx], x, y, w, h);
                            rec.Sum[c] += d * d; rec.Cnt[c]++;
                            if (c == 5) continue;
                            kind[i] = 1;
                            rec.Considered++;
                            offset += b[i] - a[i];
                            if (clip) rec.Clipped++;
                        }
                    }
                    // 4x4 pixel means: blocks wholly on traced surface, or wholly on the viewmodel.
                    for (int by = 0; by + 4 <= h; by += 4)
                        for (int bx = 0; bx + 4 <= w; bx += 4)
                        {
                            int k = kind[by * w + bx], s = 0;
                            for (int y = by; y < by + 4 && k != 0; y++)
                                for (int x = bx; x < bx + 4; x++)
                                {
                                    if (kind[y * w + x] != k) { k = 0; break; }
                                    s += diff[y * w + x];
                                }
                            double mean = s / 16.0;
                            if (k == 1) { rec.BlockSum += mean * mean; rec.Blocks++; }
                            else if (k == 2) { rec.VmBlockSum += mean * mean; rec.VmBlocks++; }
                        }
                    if (f == frames / 2)
                        SaveClassImage(Path.Combine(outDir, $"{Sanitize(sc.Name)}_{at:F1}s_{Sanitize(m)}_motion.png"), cls, tw, th, w, h, visW, visH, gx, gy, b);
                });
                // The viewmodel's history counts arrive by readback a frame or two later.
                for (int f = 0; f < 4; f++) yield return null;
                VmStatsOn = false;
                if (_denoiser != null) _denoiser.ClassifyFrame = false;

                var st = new MotionNoiseStats
                {
                    Window = at, Mode = m, Dropped = dropped,
                    Sigma = (float)Math.Sqrt(rec.SurfaceMse / 2d),
                    SigmaBlock = rec.Blocks > 0 ? (float)Math.Sqrt(rec.BlockSum / rec.Blocks / 2d) : 0f,
                    Offset = rec.Considered > 0 ? (float)(offset / rec.Considered) : 0f,
                    VmShare = screenPixels > 0 ? (float)rec.VmCnt / screenPixels : 0f,
                    VmSigma = rec.VmCnt > 0 ? (float)Math.Sqrt(rec.VmSum / rec.VmCnt / 2d) : 0f,
                    VmBlock = rec.VmBlocks > 0 ? (float)Math.Sqrt(rec.VmBlockSum / rec.VmBlocks / 2d) : 0f,
                    // Totals: pixels tested, bilinear history hits, history rejected.
                    VmHistHit = VmStatTotals[0] > 0 ? (float)VmStatTotals[1] / VmStatTotals[0] : 0f,
                    VmHistMiss = VmStatTotals[0] > 0 ? (float)VmStatTotals[2] / VmStatTotals[0] : 0f,
                };
                long pixels = rec.Cnt.Sum();
                double energy = rec.Sum.Where((_, k) => k != 5).Sum();
                for (int k = 0; k < rec.Sum.Length; k++)
                {
                    st.ClassSigma.Add(rec.Cnt[k] > 0 ? (float)Math.Sqrt(rec.Sum[k] / rec.Cnt[k] / 2d) : 0f);
                    st.ClassShare.Add(pixels > 0 ? (float)rec.Cnt[k] / pixels : 0f);
                    st.ClassEnergy.Add(k != 5 && energy > 0d ? (float)(rec.Sum[k] / energy) : 0f);
                }
                sr.MotionNoise.Add(st);
                Logger.LogInfo($"Motion noise '{sc.Name}' @ {at:F1}s {m}: sigma {st.Sigma:F2}, block4 {st.SigmaBlock:F2}, offset {st.Offset:F2}; "
                    + $"{rec.Considered} surface px, {rec.Clipped} clipped at {MotionClip:0}, {rec.MaskedOut} moved by the game, {dropped} frames dropped; viewmodel {st.VmShare:P1}");
            }
        }
        finally
        {
            Denoiser.FrameTimeOverride = 0f;
            VmStatsOn = false;
            if (_denoiser != null) _denoiser.ClassifyFrame = false;
        }
    }

    /// <summary>
    /// One replay of a route window at MotionStep per frame: held at the start for the lead-in,
    /// viewmodel animators put back, then each frame's screen capture handed to onFrame.
    /// </summary>
    private IEnumerator MotionReplay(CameraPath path, float from, int frames, List<AnimSnap> anims, Action<int, Texture2D> onFrame)
    {
        ResetHistories();
        for (int i = 0; i < MotionLeadFrames; i++)
        {
            GameControl.SetPose(path.Sample(from));
            GameControl.BobTime = from;
            GameControl.HideCheatPanels();
            yield return null;
        }
        RestoreViewmodelAnimators(anims);
        for (int f = 0; f < frames; f++)
        {
            float t = from + f * MotionStep;
            GameControl.SetPose(path.Sample(t));
            GameControl.BobTime = t;
            GameControl.HideCheatPanels();
            yield return new WaitForEndOfFrame();
            var shot = ScreenCapture.CaptureScreenshotAsTexture();
            try { onFrame(f, shot); }
            finally { UnityEngine.Object.Destroy(shot); }
        }
    }

    /// <summary>Rec. 709 luma of a capture, 0-255, in the capture's row order.</summary>
    private static byte[] ScreenLuma(Texture2D shot)
    {
        var px = shot.GetPixels32();
        var l = new byte[px.Length];
        for (int i = 0; i < px.Length; i++) l[i] = (byte)((54 * px[i].r + 183 * px[i].g + 19 * px[i].b + 128) >> 8);
        return l;
    }

    /// <summary>The denoiser's per-pixel motion classes of this frame, or null without them.</summary>
    private byte[] ReadMotionClasses(out int w, out int h)
    {
        w = h = 0;
        var tex = _denoiser?.Classes;
        if (tex == null) return null;
        var req = AsyncGPUReadback.Request(tex);
        req.WaitForCompletion();
        if (req.hasError) return null;
        var data = req.GetData<byte>();
        if (data.Length < tex.width * tex.height) return null;
        w = tex.width; h = tex.height;
        var cls = new byte[w * h];
        for (int i = 0; i < cls.Length; i++) cls[i] = data[i];
        return cls;
    }
}
