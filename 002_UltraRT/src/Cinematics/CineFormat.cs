using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using UnityEngine;
using UnityEngine.Experimental.Rendering;
using Debug = UnityEngine.Debug;

namespace UltraRT.Cinematics
{
    internal static class CineFormat
    {
        // Formatting only.
        public static string Time(float s) { return s < 60f ? s.ToString("F1", CultureInfo.InvariantCulture) + "s" : string.Format("{0}m{1:00}s", (int)(s / 60f), (int)(s % 60f)); }
    }

    /// <summary>
    /// Readback and disk I/O off the simulation thread.
    ///
    /// The main thread only requests readbacks and hands over the buffers, a writer
    /// thread accumulates the samples of each movie frame, and the thread pool
    /// filters, encodes and writes finished frames to disk. Pending counts frames
    /// that are begun but not yet on disk, so callers can hold the game until there
    /// is room instead of dropping frames.
    /// </summary>
    internal sealed class FrameSink : System.IDisposable
    {
        public readonly string Dir;
        public readonly int SrcW, SrcH, OutW, OutH;
        public readonly int SamplesPerFrame;
        public readonly bool Sixteen, FlipY;
        public string LastError;

        /// <summary>Upper bound on frames read back but not yet written.</summary>
        public const int MaxPending = 3;

        private RenderTexture _grab;
        // Producer/consumer queue between the readback callbacks and the writer thread.
        private readonly System.Collections.Concurrent.BlockingCollection<Job> _jobs =
            new System.Collections.Concurrent.BlockingCollection<Job>(new System.Collections.Concurrent.ConcurrentQueue<Job>());
        private readonly System.Collections.Concurrent.ConcurrentBag<byte[]> _pool = new System.Collections.Concurrent.ConcurrentBag<byte[]>();
        private readonly Thread _worker;
        private int _written;
        private int _pendingFrames;
        private long _encodeTicks;
        private Frame _current;                 // main thread only

        public int Written { get { return _written; } }
        public int Pending { get { return _pendingFrames; } }
        public double EncodeMs { get { return _encodeTicks * 1000.0 / Stopwatch.Frequency; } }

        // ------------- main thread -------------

        public FrameSink(string dir, int srcW, int srcH, float outScale, int samplesPerFrame, bool sixteen)
        {
            Dir = dir;
            Directory.CreateDirectory(dir);
            SrcW = srcW; SrcH = srcH;
            // Output sizes are rounded to even numbers because yuv420p needs even dimensions.
            // Scale is capped at 1, so there is no upscaling. For example, 1921 at 0.5 gives 960.
            OutW = Math.Max(2, (int)Math.Round(srcW * Mathf.Clamp(outScale, 0.1f, 1f) / 2.0) * 2);
            OutH = Math.Max(2, (int)Math.Round(srcH * Mathf.Clamp(outScale, 0.1f, 1f) / 2.0) * 2);
            SamplesPerFrame = Math.Max(1, samplesPerFrame);
            Sixteen = sixteen;
            // WriteFrame stores rows in reverse order when this is set.
            FlipY = SystemInfo.graphicsUVStartsAtTop;

            // The readback below is requested as RGBA32, which is 4 bytes per pixel. Consume and
            // WriteFrame index it with that stride.
            _grab = new RenderTexture(srcW, srcH, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.Default)
            { name = "UltraRT Cine Grab" };
            _grab.Create();

            _worker = new Thread(Work) { IsBackground = true, Name = "UltraRT cine writer" };
            _worker.Start();
        }

        /// <summary>Main thread: reset the per-image sample accumulator.</summary>
        public void BeginFrame(int index)
        {
            _current = new Frame { Index = index, Expected = SamplesPerFrame };
            // Every BeginFrame must be balanced by one decrement, either when the frame is written
            // or in AbandonFrame. Drain and the MaxPending gate depend on this.
            Interlocked.Increment(ref _pendingFrames);
        }

        /// <summary>Main thread: request one readback (resolves later, on a callback).</summary>
        public void CaptureSample()
        {
            Frame f = _current ?? throw new System.InvalidOperationException("BeginFrame first");
            // Captured counts requested samples on the main thread, which AbandonFrame uses to
            // decide who releases the pending count.
            f.Captured++;
            ScreenCapture.CaptureScreenshotIntoRenderTexture(_grab);
            UnityEngine.Rendering.AsyncGPUReadback.Request(_grab, 0, TextureFormat.RGBA32, r =>
            {
                if (r.hasError)
                {
                    LastError = "GPU readback failed";
                    // Still queue an empty job so the frame's sample count completes.
                    try { _jobs.Add(new Job { Frame = f, Data = null }); } catch (System.InvalidOperationException) { }
                    return;
                }
                var d = r.GetData<byte>();
                byte[] b;
                // A pooled buffer of a different size is discarded rather than reused.
                if (!_pool.TryTake(out b) || b.Length != d.Length) b = new byte[d.Length];
                // The readback's NativeArray is only valid during the callback, so the bytes are
                // copied into a managed buffer.
                d.CopyTo(b);
                try { _jobs.Add(new Job { Frame = f, Data = b }); }
                catch (System.InvalidOperationException) { }   // shutting down, nothing to wait for
            });
        }

        /// <summary>Main thread: BeginFrame ran but the capture was abandoned; drop the gate count.</summary>
        public void AbandonFrame()
        {
            Frame f = _current;
            _current = null;
            // Once every sample has been requested, the worker releases the count when the last
            // one arrives. Decrementing here as well would count the frame twice.
            if (f != null && f.Captured < f.Expected) Interlocked.Decrement(ref _pendingFrames);
        }

        // ------------- worker thread -------------

        private void Work()
        {
            // A failing job still releases one pending count so Drain is not held by it.
            foreach (Job job in _jobs.GetConsumingEnumerable()) { try { Consume(job); } catch (System.Exception e) { LastError = e.Message; Interlocked.Decrement(ref _pendingFrames); } }
        }

        private void Consume(Job job)
        {
            Frame f = job.Frame;
            if (job.Data != null)
            {
                // With one sample, the readback buffer itself is kept until the write finishes. It
                // returns to the pool after WriteFrame.
                if (f.Expected == 1) { f.Single = job.Data; f.Valid++; }
                else
                {
                    // The accumulator holds 3 floats per pixel with alpha dropped, summing raw
                    // 0..255 values. 16 samples reach at most 4080 per channel.
                    if (f.Accum == null) f.Accum = new float[SrcW * SrcH * 3];
                    float[] acc = f.Accum;
                    byte[] d = job.Data;
                    for (int si = 0, bi = 0; si < acc.Length; si += 3, bi += 4)
                    { acc[si] += d[bi]; acc[si + 1] += d[bi + 1]; acc[si + 2] += d[bi + 2]; }
                    _pool.Add(d);                   // return the buffer before the (slow) write
                    f.Valid++;
                }
            }
            // Received also counts failed readbacks, so a frame completes even when some samples
            // fail. Valid counts only real data.
            if (++f.Received < f.Expected) return;  // accumulate; many readbacks per frame

            // Consume runs only on the single writer thread. After the last sample the frame is
            // handed off whole, and the pool thread is its sole user.
            ThreadPool.QueueUserWorkItem(_ =>       // box-filter + PNG + write, off every other thread
            {
                long t0 = Stopwatch.GetTimestamp();
                // If every sample failed, no file is written, but the frame still counts as
                // written and releases its pending slot.
                try { if (f.Valid > 0) WriteFrame(f); }
                catch (System.Exception e) { LastError = e.Message; }
                Interlocked.Add(ref _encodeTicks, Stopwatch.GetTimestamp() - t0);
                if (f.Single != null) { _pool.Add(f.Single); f.Single = null; }
                f.Accum = null;
                Interlocked.Increment(ref _written);
                Interlocked.Decrement(ref _pendingFrames);
            });
        }

        /// <summary>
        /// Downscale, (optionally) flip V, and encode one movie frame.
        ///
        /// The writer runs on a thread-pool thread, so ImageConversion.EncodeArrayToPNG
        /// is used: it can be called from non-main threads, unlike EncodeToPNG(), and
        /// needs no Texture2D.
        /// </summary>
        private void WriteFrame(Frame f)
        {
            int bpp = Sixteen ? 4 : 3, chan = Sixteen ? 2 : 1;
            byte[] raw = new byte[OutW * OutH * bpp * chan];
            // Dividing by Valid rather than Expected keeps failed samples from darkening the
            // average. With 8 expected and 6 valid, the sums are divided by 6.
            float inv = 1f / Math.Max(1, f.Valid);
            // With outScale <= 1 the ratios are >= 1. For 1920 to 960, sx = 2, and each output
            // pixel averages a 2x2 block with weight 4.
            float sx = (float)SrcW / OutW, sy = (float)SrcH / OutH;
            bool exact = OutW == SrcW && OutH == SrcH;
            float[] acc = f.Accum; byte[] one = f.Single;
            float Src(int px, int py, int c)
            {
                if (acc == null) return one[(py * SrcW + px) * 4 + c];
                return acc[(py * SrcW + px) * 3 + c] * inv;
            }
            for (int y = 0; y < OutH; y++)
            {
                int sy2 = FlipY ? OutH - 1 - y : y;
                for (int x = 0; x < OutW; x++)
                {
                    float r, g, bl;
                    if (exact) { r = Src(x, y, 0); g = Src(x, y, 1); bl = Src(x, y, 2); }
                    else
                    {
                        // Box filter over the source pixels covered by this output pixel.
                        float x0 = x * sx, x1 = x0 + sx, y0 = y * sy, y1 = y0 + sy;
                        float sr = 0, sg = 0, sb = 0, w = 0;
                        for (int py = (int)y0; py < Mathf.Min(SrcH, Mathf.CeilToInt(y1)); py++)
                        {
                            // Partial coverage is weighted by overlap. With sx = 1.5, output x = 1
                            // covers [1.5, 3.0), so px 1 weighs 0.5 and px 2 weighs 1.
                            float wy = Mathf.Min(py + 1, y1) - Mathf.Max(py, y0);
                            for (int px = (int)x0; px < Mathf.Min(SrcW, Mathf.CeilToInt(x1)); px++)
                            {
                                float ww = wy * (Mathf.Min(px + 1, x1) - Mathf.Max(px, x0));
                                sr += Src(px, py, 0) * ww; sg += Src(px, py, 1) * ww; sb += Src(px, py, 2) * ww; w += ww;
                            }
                        }
                        r = sr / w; g = sg / w; bl = sb / w;
                    }
                    // 16-bit output uses 4 channels of 2 bytes, which is 8 bytes per pixel with
                    // opaque alpha. 8-bit output uses 3 bytes with no alpha.
                    int o = (sy2 * OutW + x) * bpp * chan;
                    if (Sixteen)
                    {
                        Put16(raw, o, r); Put16(raw, o + 2, g); Put16(raw, o + 4, bl);
                        raw[o + 6] = raw[o + 7] = 255;
                    }
                    else
                    {
                        raw[o] = (byte)Mathf.Clamp(Mathf.RoundToInt(r), 0, 255);
                        raw[o + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(g), 0, 255);
                        raw[o + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(bl), 0, 255);
                    }
                }
            }
            GraphicsFormat fmt = Sixteen ? GraphicsFormat.R16G16B16A16_UNorm : GraphicsFormat.R8G8B8_SRGB;
            // The row stride passed to the encoder is the output row width in bytes.
            byte[] png = ImageConversion.EncodeArrayToPNG(raw, fmt, (uint)OutW, (uint)OutH, (uint)(OutW * bpp * chan));
            File.WriteAllBytes(FramePath(f.Index), png);
        }

        private static void Put16(byte[] b, int o, float v8)
        {
            // Multiplying by 257 maps 255 to 65535 exactly and 128 to 32896. The low byte is
            // stored first.
            int v = Mathf.Clamp(Mathf.RoundToInt(v8 * 257f), 0, 65535);
            b[o] = (byte)(v & 255); b[o + 1] = (byte)(v >> 8);
        }

        /// <summary>
        /// Five-digit padding matches the frame_%05d input pattern in EncodeArgs.
        /// </summary>
        public string FramePath(int i) { return Path.Combine(Dir, $"frame_{i:00000}.png"); }

        /// <summary>Main thread only: block (bounded) until every queued frame is on disk.</summary>
        public bool Drain(int timeoutMs)
        {
            var sw = Stopwatch.StartNew();
            while (_pendingFrames > 0 && sw.ElapsedMilliseconds < timeoutMs) Thread.Sleep(5);
            return _pendingFrames == 0;
        }

        public void Dispose()
        {
            // CompleteAdding ends the consuming loop so Join can return. Callbacks that arrive
            // later hit the caught InvalidOperationException. Drain then waits for thread-pool
            // writes still in flight.
            // Readbacks still in flight are completed first so their samples reach the queue.
            UnityEngine.Rendering.AsyncGPUReadback.WaitAllRequests();
            _jobs.CompleteAdding();
            _worker.Join(30000);
            Drain(30000);
            // Release + Destroy the grab texture, main thread only.
            if (_grab != null) { _grab.Release(); UnityEngine.Object.Destroy(_grab); _grab = null; }
        }

        // ------------- ffmpeg -------------

        /// <summary>Find ffmpeg.exe. A BepInEx process keeps its PATH from when the game
        /// was launched, so winget/choco/scoop installs are often invisible to it.</summary>
        public static string FindFfmpeg()
        {
            // PATH entries are searched first, then the fixed install locations in the order
            // added.
            var paths = (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator).ToList();
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            paths.Add(Path.Combine(local, "Microsoft", "WinGet", "Links"));
            paths.Add(@"C:\ffmpeg\bin");
            paths.Add(@"C:\Program Files\ffmpeg\bin");
            paths.Add(@"C:\ProgramData\chocolatey\bin");
            paths.Add(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "scoop", "shims"));
            foreach (string p in paths)
            {
                if (string.IsNullOrWhiteSpace(p)) continue;
                try
                {
                    // PATH entries may be quoted, and Path.Combine would keep the quotes.
                    string tag = Path.Combine(p.Trim('"'), "ffmpeg.exe");
                    if (File.Exists(tag)) return tag;
                }
                catch (System.ArgumentException) { }   // one malformed PATH entry must not abort the search for ffmpeg in every remaining directory
            }
            return null;
        }

        /// <summary>libx264 + faststart. No -vf: the frames are already the delivered
        /// resolution and orientation.</summary>
        public static string EncodeArgs(string dir, float fps, int crf, string video)
        {
            // InvariantCulture keeps the decimal point a period, e.g. 29.97 rather than 29,97,
            // which ffmpeg needs.
            return "-y -framerate " + fps.ToString(CultureInfo.InvariantCulture)
                 + " -i \"" + Path.Combine(dir, "frame_%05d.png") + "\" "
                 + $"-c:v libx264 -preset slow -crf {crf} -pix_fmt yuv420p -movflags +faststart \"{video}\"";
        }

        /// <summary>Start an encoder with its output captured to a log. Both streams are
        /// redirected and drained asynchronously so a full pipe cannot stall the process.</summary>
        public static Process StartEncode(string ffmpeg, string args, string logPath)
        {
            var psi = new ProcessStartInfo(ffmpeg, args)
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardError = true, RedirectStandardOutput = true,
            };
            var p = new Process { StartInfo = psi, EnableRaisingEvents = true };
            var log = new List<string>();
            p.ErrorDataReceived += (_, a) => { if (a.Data != null) lock (log) log.Add(a.Data); };
            p.OutputDataReceived += (_, a) => { if (a.Data != null) lock (log) log.Add(a.Data); };
            p.Exited += (_, __) =>
            {
                try { lock (log) File.WriteAllLines(logPath, log); } catch { }
            };
            // The asynchronous line readers can only begin after Start, and they are started at
            // once so neither pipe fills.
            p.Start();
            p.BeginErrorReadLine();
            p.BeginOutputReadLine();
            return p;
        }

        /// <summary>One movie frame's accumulator.</summary>
        private sealed class Frame
        {
            public int Index, Received, Valid, Expected, Captured;
            public float[] Accum;   // lazily created when more than one sample is expected
            public byte[] Single;   // the 1-sample path owns the readback buffer outright
        }
        private struct Job { public Frame Frame; public byte[] Data; }
    }
}
