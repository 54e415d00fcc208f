/*
 * Checks that reaching a benchmark pose through different load methods produces the same scene.
 * CheckPose is a coroutine that holds the camera at the path's start pose and records a renderer
 * and light fingerprint plus a screenshot into the method's result. When _validateRefs has no
 * entry yet for the LoadCheck, this capture is stored there as the reference; otherwise it is
 * scored against that reference by renderer set differences and a downscaled pixel comparison.
 * Shrink produces the small comparison images, and SummarizeValidation turns all checks into a
 * Markdown table.
 */
using System;
using System.IO;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using BepInEx;
using UnityEngine;
using HarmonyLib;
using Newtonsoft.Json;
using Logger = BepInEx.Logging.Logger;
using Object = UnityEngine.Object;
using Debug = UnityEngine.Debug;
using UltraRT.Bench;

namespace UltraRT
{
    public partial class Plugin : BaseUnityPlugin
    {
        // A pose reached through a load method: records fingerprint and image; later methods are compared with the first.
        private IEnumerator CheckPose(Scenario sc, LoadCheck check, LoadCheckMethod m, PoseLoad load, string suiteDir, string outDir)
        {
            CameraPath path = BuildPath(sc.Path, load.Spawn, suiteDir).Item1;
            CamPose pose = path.Start;

            // For three seconds the pose is reapplied every frame, enemies are killed and cheat
            // panels are hidden, so the fingerprint and screenshot capture a settled scene.
            ApplyBenchMode("off");
            GameControl.TakeControl(pose);
            float until = Time.realtimeSinceStartup + 3f;
            while (Time.realtimeSinceStartup < until)
            {
                KillEnemies(null);
                GameControl.SetPose(pose);
                GameControl.HideCheatPanels();
                yield return null;
            }

            // The fingerprint is centred on the camera's actual position, falling back to the pose
            // position when there is no camera.
            SceneFingerprint fp = SceneFingerprint.Take(GameControl.Cam != null ? GameControl.Cam.transform.position : pose.Position);
            m.Renderers = fp.Count;
            m.NearRenderers = fp.NearCount;
            m.Lights = fp.Lights;
            m.Instances = (int)(_proxies?.Rtas?.GetInstanceCount() ?? 0);
            // Unity expects ScreenCapture.CaptureScreenshotAsTexture to be called after the frame
            // has finished rendering.
            yield return new WaitForEndOfFrame();
            Texture2D shot = ScreenCapture.CaptureScreenshotAsTexture();
            // The file name includes the check's current method count, which separates shots taken
            // for the same scenario and load.
            m.Screenshot = Sanitize(sc.Name) + "_" + check.Methods.Count + "_" + Sanitize(m.Load) + ".jpg";
            File.WriteAllBytes(Path.Combine(outDir, m.Screenshot), shot.EncodeToJPG(85));
            var img = Shrink(shot, 160, 90);
            // Only the 160x90 copy is kept, so the full-size texture is destroyed once it has been
            // encoded and shrunk.
            UnityEngine.Object.Destroy(shot);

            if (!_validateRefs.TryGetValue(check, out var reference))
            {
                _validateRefs[check] = (fp, img);
                m.Match = true;
            }
            else
            {
                // Near renderers are matched against the other side's full renderer set, so a
                // renderer that only moved out of near range is not counted as missing or extra.
                var missing = SceneFingerprint.Missing(reference.fp.Near, fp.Renderers);
                var extra = SceneFingerprint.Missing(fp.Near, reference.fp.Renderers);
                m.MissingNear = missing.Count;
                m.ExtraNear = extra.Count;
                m.Missing = SceneFingerprint.Missing(reference.fp.Renderers, fp.Renderers).Count;
                m.Extra = SceneFingerprint.Missing(fp.Renderers, reference.fp.Renderers).Count;
                m.MissingNearSamples = missing.Take(12).ToList();
                m.ExtraNearSamples = extra.Take(12).ToList();

                // Each pixel's difference is its largest channel difference. For example,
                // reference (100,100,100) against (110,140,95) gives 40, which adds to the total
                // and counts as over because it exceeds 32.
                long total = 0;
                int over = 0;
                for (int i = 0; i < img.Length; i++)
                {
                    int d = Math.Max(Math.Abs(img[i].r - reference.img[i].r), Math.Max(Math.Abs(img[i].g - reference.img[i].g), Math.Abs(img[i].b - reference.img[i].b)));
                    total += d;
                    if (d > 32) over++;
                }
                m.ImageDiff = (float)total / img.Length;
                m.ImageDiffPct = 100f * over / img.Length;
                // A pose matches when missing near renderers stay within ValidateMissing and the
                // share of off pixels is below ValidateImagePct. Extra renderers do not affect the
                // result.
                m.Match = m.MissingNear <= ValidateMissing && m.ImageDiffPct < ValidateImagePct;
            }
            Logger.LogInfo($"Benchmark: validate '{sc.Name}' {m.Load}: {m.LoadSeconds:F1}s, renderers {m.Renderers} (near {m.NearRenderers}), " +
                $"missing near {m.MissingNear}, extra near {m.ExtraNear}, image diff {m.ImageDiff:F1} / {m.ImageDiffPct:F1}% -> {(m.Match ? "match" : "DIFFERENT")}");
        }

        // Small downscale of a texture: mean of every fourth pixel in each direction per cell.
        private static Color32[] Shrink(Texture2D src, int w, int h)
        {
            var pix = src.GetPixels32();
            int sw = src.width, sh = src.height;
            var result = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    // For example, with sw=1920 and w=160, cell 0 spans x 0 to 12 and samples
                    // columns 0, 4 and 8. With sh=1080 and h=90 it also samples three rows, so
                    // n=9. The Max keeps each cell at least one pixel wide, so n is never zero.
                    int x0 = x * sw / w, x1 = Math.Max(x0 + 1, (x + 1) * sw / w);
                    int y0 = y * sh / h, y1 = Math.Max(y0 + 1, (y + 1) * sh / h);
                    long r = 0, g = 0, b = 0; int n = 0;
                    for (int yy = y0; yy < y1; yy += 4)
                        for (int xx = x0; xx < x1; xx += 4)
                        {
                            var c = pix[yy * sw + xx];
                            r += c.r; g += c.g; b += c.b; n++;
                        }
                    // Alpha is fixed at 255. Only r, g and b are averaged and compared.
                    result[y * w + x] = new Color32((byte)(r / n), (byte)(g / n), (byte)(b / n), 255);
                }
            return result;
        }

        /// <summary>
        /// Builds a Markdown report with a header, an explanation of the columns and the match
        /// rule, then one table row per method of each check.
        /// </summary>
        private static string SummarizeValidation(List<LoadCheck> checks, string suite, string tag, float totalSeconds, int levelLoads)
        {
            var sb = new StringBuilder();
            sb.AppendLine("# UltraRT pose-load validation: " + suite + (string.IsNullOrEmpty(tag) ? "" : " (" + tag + ")"));
            sb.AppendLine($"{totalSeconds:F0} s, {levelLoads} level loads");
            sb.AppendLine();
            sb.AppendLine("Each pose is reached with every load method on a fresh level load and compared with the first row. " +
                          "\"chain\" reaches the poses the way a chained benchmark does (the level and route the previous pose left, see Detail). " +
                          "Renderers = the level's mesh renderers that are on (enemies, gore, player excluded); near = within " +
                          "120 m of the camera. Missing/extra near = near renderers the reference has and this load lacks, " +
                          "and the reverse. Image = game-only screenshot at 160x90: mean difference (0-255) and share of pixels off by more than 32. " +
                          $"Match = at most {ValidateMissing} missing near (lamps flicker, props break) and under {ValidateImagePct}% of pixels off (gore and moving geometry such as 8-3's shifting hallway change up to 10% between good loads).");
            sb.AppendLine();
            sb.AppendLine("| Pose | Load | Load s | Renderers (near) | RT instances | Lights | Missing near | Extra near | Image diff | Match | Detail |");
            sb.AppendLine("|---|---|---|---|---|---|---|---|---|---|---|");
            foreach (var c in checks)
                foreach (var m in c.Methods)
                {
                    // The first method of each check is identified by reference equality and shown
                    // as the reference row. A recorded error takes precedence over this.
                    bool reference = m == c.Methods[0];
                    // A failed row writes its error and pads the remaining cells with bare pipes
                    // to keep the column count.
                    sb.AppendLine($"| {c.Scenario} | {m.Load} | {m.LoadSeconds:F1} | {m.Renderers} ({m.NearRenderers}) | {m.Instances} | {m.Lights} | " +
                        (m.Error != null ? "**failed**: " + m.Error + " |||||" :
                         reference ? "- | - | - | reference | |" :
                         $"{m.MissingNear} | {m.ExtraNear} | {m.ImageDiff:F1} / {m.ImageDiffPct:F1}% | {(m.Match ? "yes" : "**no**")} | {m.Detail} |"));
                }
            return sb.ToString();
        }
    }
}
