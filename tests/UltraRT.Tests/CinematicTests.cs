/*
 * Checks the cinematic camera in two ways. End to end, it runs the host process with scripted key
 * presses and reads the console output and the path, render and config files the host writes.
 * Directly, it builds CineSpline objects from CineKey values and samples positions, rotations, key
 * times and segments. The expected strings, frame numbers and distances are tied to the host's 60
 * frames per second and the fly, roll and zoom speeds noted in the first test, so changing either
 * side means changing both.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using UltraRT.Cinematics;
using UnityEngine;
using Xunit;

namespace UltraRT.Tests
{
    public class CinematicTests
    {
        /// <summary>
        /// Folder where the host reads and writes Level 0-1 path files; the tests write hand-made
        /// paths here and search it for saved ones.
        /// </summary>
        private static string PathDir(string game) => Path.Combine(game, "BepInEx", "ultrart", "cinematics", "Level_0-1");

        /// <summary>Host arguments: "--frames N", then each "F:KEY" or "A-B:KEY" (held from frame A to B) as --press.</summary>
        private static string[] Args(int frames, params string[] presses)
        {
            var args = new List<string> { "--frames", frames.ToString() };
            foreach (var p in presses)
            {
                // Only the text before the first colon is the frame span, so key names with '+'
                // pass through untouched.
                int colon = p.IndexOf(':');
                var span = p[..colon].Split('-').Select(int.Parse).ToArray();
                // span[^1] is the last number, so "10:Home" gives one press and
                // "14-28:LeftShift+W" gives 15 separate --press entries, frames 14 to 28
                // inclusive; one entry per frame is how a held key is expressed.
                for (int f = span[0]; f <= span[^1]; f++) args.AddRange(new[] { "--press", $"{f}:{p[(colon + 1)..]}" });
            }
            return args.ToArray();
        }

        private static void WritePath(string game, string name, string keys)
        {
            Directory.CreateDirectory(PathDir(game));
            // With $$ single braces stay literal JSON and only {{name}} and {{keys}} are filled
            // in; keys goes in verbatim, so callers pass comma-separated JSON key objects.
            File.WriteAllText(Path.Combine(PathDir(game), name + ".json"), $$"""{"Version": 1, "Name": "{{name}}", "Scene": "Level 0-1", "Keys": [{{keys}}]}""");
        }

        /// <summary>
        /// Builds a key through CineKey.From with the identity rotation unless one is given, and a
        /// fixed 60 as the third argument.
        /// </summary>
        private static CineKey Key(float x, float y, float z, float duration = 1f, CineEase ease = CineEase.Linear, Quaternion? rot = null)
            => CineKey.From(new Vector3(x, y, z), rot ?? Quaternion.identity, 60f, duration, ease);

        /// <summary>
        /// Every directly built spline uses the same second constructor argument of 105.
        /// </summary>
        private static CineSpline Spline(params CineKey[] keys) => new CineSpline(keys.ToList(), 105f);

        [Fact]
        public void FreeCameraFliesAndEditsKeysThatCtrlSSavesToThePathFile()
        {
            var game = HostRun.NewGame();
            // Shift+W flies 32 m/s: 15 frames = 8 m, 4 frames = 2.133 m. Z/C roll 30 deg/s, R zooms 25 deg/s.
            var output = HostRun.Run(game, Args(72, "10:Home", "12:K", "14-28:LeftShift+W", "30:K", "32-35:LeftShift+W", "37:K",
                "39-48:Z+R", "50:U", "52:K", "54:Delete", "56:LeftArrow", "58:LeftArrow", "60:T", "62:G", "64:LeftControl+S",
                "66:N", "68:N", "70:Home"));
            Assert.Contains("Cinematic camera on at (0.00, 1.50, -6.00)", output);
            Assert.Contains("<b>CINEMATIC CAMERA</b>  path <b>(unsaved)</b>  0.0s  |  0 keys", output);
            foreach (var toast in new[] { "Key 3 of 3 added", "Key 3 updated", "Key 4 of 4 added", "Key deleted (3 left)", "Segments re-timed to an even speed (3.4 m/s)",
                "Press N again to start a new, empty path", "New path", "Cinematic camera off" })
                Assert.Contains(toast, output);

            var file = Directory.GetFiles(PathDir(game), "*.json").Single();
            Assert.Contains($"Cinematic path saved: {file} (3 keys, 3.0s", output);
            var keys = (JArray)JObject.Parse(File.ReadAllText(file))["Keys"];
            // Trace: the camera starts at z -6 (first key), 15 frames of Shift+W add 8 m to reach
            // z 2, and 4 more frames add 2.133 m to reach 4.13. The fourth key added at frame 52
            // is then deleted, leaving these three.
            Assert.Equal(new[] { -6.0, 2.0, 4.13 }, keys.Select(k => Math.Round((double)k["Position"][2], 2)));
            // Z+R is held for 10 frames, 1/6 s: roll 30 deg/s gives 5 degrees and zoom 25 deg/s
            // gives about 4.17, so the third key ends at roll -5 and fov 60 - 4.17 = 55.83 after U
            // updates it.
            Assert.Equal(-5f, (float)keys[2]["Roll"], 1);
            Assert.Equal(55.83f, (float)keys[2]["Fov"], 1);
            // Two LeftArrow presses move the selection back to the first key before T, so only
            // that key is smooth.
            Assert.Equal(new[] { "smooth", "linear", "linear" }, keys.Select(k => (string)k["Ease"]));
            // G spreads the 2 s + 1 s over the 8 m and 2.133 m segments.
            Assert.Equal(3f * 8f / 10.133f, (float)keys[0]["Duration"], 2);
            Assert.Equal(3f * 2.133f / 10.133f, (float)keys[1]["Duration"], 2);

            // Read back, the file makes the same path: its keys at their times.
            var path = CinePathFile.Load(file);
            // Keys read from a file are resolved before the spline is built; as the last test
            // shows, Resolve is what fills Pos and Rot from the stored fields.
            path.Keys.ForEach(k => k.Resolve(Vector3.zero));
            var spline = new CineSpline(path.Keys, 105f);
            Assert.Equal(3f, spline.Duration, 2);
            Assert.Equal(4.133f, spline.Sample(spline.KeyTime(2)).Position.z, 3);
            // DeltaAngle turns the stored euler z of about 355 into a signed -5, so the roll can
            // be compared directly.
            Assert.Equal(-5f, Mathf.DeltaAngle(0f, spline.Sample(spline.Duration).Rotation.eulerAngles.z), 2);
        }

        [Fact]
        public void EnteringLoadsTheLatestPathLCyclesAndPPlaysFromTheSelectedKeyShiftPFromTheStart()
        {
            var game = HostRun.NewGame();
            WritePath(game, "b", """{"Position": [0, 2, -6], "Duration": 0.4}, {"Position": [0, 2, -4]}""");
            // b is written first but is backdated an hour, so a is the newest file and the one
            // loaded on entry; the two L presses then load b and a in turn.
            File.SetLastWriteTimeUtc(Path.Combine(PathDir(game), "b.json"), DateTime.UtcNow.AddHours(-1));
            WritePath(game, "a", """{"Position": [0, 2, -6], "Duration": 0.5}, {"Position": [0, 2, -4], "Duration": 0.5}, {"Position": [0, 2, -2]}""");
            var output = HostRun.Run(game, Args(54, "10:Home", "12:L", "14:L", "16:RightArrow", "18:P", "50:LeftShift+P", "52:P"));
            Assert.Contains($"Cinematic path loaded: {Path.Combine(PathDir(game), "a.json")} (3 keys, 1.0s)", output);
            Assert.Contains("Loaded b: 2 keys, 0.4s", output);
            Assert.Contains("Loaded a: 3 keys, 1.0s", output);
            // P plays from key 2 (0.5 s) to the end and stops there; Shift+P starts over, P stops.
            int from = output.IndexOf("<b>PLAY</b> 0.50 / 1.00 s"), end = output.IndexOf("<b>PLAY</b> 0.98 / 1.00 s");
            // The search starts at end, so it finds the free-camera line shown after playback
            // stops, with key 2 still selected.
            int free = output.IndexOf("<b>CINEMATIC CAMERA</b>  path <b>a</b>  1.0s  |  key <b>2</b>/3 at 0.50s", end);
            int again = output.IndexOf("<b>PLAY</b> 0.00 / 1.00 s");
            Assert.True(from > 0 && end > from && free > end && again > free, output);
            // Shift+P at frame 50 shows 0.00 and frame 51 shows 0.02; P at frame 52 stops
            // playback, so the third frame's 0.05 never appears.
            Assert.Contains("<b>PLAY</b> 0.02 / 1.00 s", output[again..]);
            Assert.DoesNotContain("<b>PLAY</b> 0.05 / 1.00 s", output[again..]);
        }

        [Fact]
        public void EndRendersThePathInTheMenusModeToFramesAndRenderJsonThenTheCameraIsFreeAgain()
        {
            var game = HostRun.NewGame();
            // At 12 fps this 0.1 s path gives the 2 frames the render message below expects.
            WritePath(game, "short", """{"Position": [0, 1.5, -6], "Duration": 0.1}, {"Position": [0, 1.5, -5], "Yaw": 10}""");
            // The view is pt, the menu asks for relight; End waits for the scene build (frame ~60). The
            // frames are written off the main thread, and the host's frames take no real time: the
            // render ends (render.json) after about a thousand frames here.
            var output = HostRun.Run(game, Args(3000, "10:Home", "75:End").Concat(new[] { "-ultrart-view", "pt",
                "--menu", "Advanced settings/Render: view mode=Relight", "--menu", "Advanced settings/Render: frames per second=12",
                "--menu", "Advanced settings/Render: accumulated frames per AA sample (spp)=1",
                "--menu", "Advanced settings/Render: anti-aliasing / motion-blur samples per frame=1" }).ToArray());
            Assert.Contains("Settings: Cinematics.Mode = Relight (menu)", output);
            Assert.Contains("Cinematic render: 'short' in Level 0-1, relight, 2 frames at 12 fps", output);
            // Single also asserts that exactly one render folder was made, named after the path.
            var dir = Directory.GetDirectories(Path.Combine(game, "BepInEx", "ultrart", "renders"), "short_*").Single();
            var result = JObject.Parse(File.ReadAllText(Path.Combine(dir, "render.json")));
            Assert.Equal(("relight", 2, 2, false, 1, 1), ((string)result["Mode"], (int)result["Frames"], (int)result["Written"], (bool)result["Cancelled"],
                (int)result["Settings"]["samples"], (int)result["Settings"]["aa"]));
            foreach (var frame in new[] { "frame_00000.png", "frame_00001.png" })
            {
                // PNG header: 1920 x 1080, 8 bits, colour type 2 (RGB).
                var png = File.ReadAllBytes(Path.Combine(dir, frame));
                Assert.Equal(new byte[] { 0, 0, 7, 128, 0, 0, 4, 56, 8, 2 }, png[16..26]);
            }
            // The encode script carries the frame rate chosen in the menu.
            Assert.Contains("ffmpeg -y -framerate 12 -i", File.ReadAllText(Path.Combine(dir, "encode.cmd")));
            int done = output.IndexOf("Render done: 2 frames in " + dir);
            // The free-camera status line must come after the done message: the camera is handed
            // back only after the render.
            Assert.True(done > 0 && output.IndexOf("<b>CINEMATIC CAMERA</b>  path <b>short</b>", done) > done, output);
            // The menu change to relight is saved to the plugin's config file, not just used for
            // this run.
            Assert.Contains("Mode = Relight", File.ReadAllText(Path.Combine(game, "BepInEx", "config", "ooo.pelnolor.ultrart.cfg")));
        }

        [Theory]
        [InlineData(CineEase.Linear, 2.5f)]
        [InlineData(CineEase.Smooth, 1.5625f)]
        [InlineData(CineEase.In, 0.625f)]
        [InlineData(CineEase.Out, 4.375f)]
        [InlineData(CineEase.Cut, 0f)]
        public void EaseShapesTheTimeAlongASegment(CineEase ease, float x)
        {
            var spline = Spline(Key(0, 0, 0, 1f, ease), Key(10, 0, 0));
            // Keys are 10 m apart over 1 s, sampled at t = 0.25: linear 10 * 0.25, In 10 * t² =
            // 0.625, Out 10 * (1 - (1 - t)²) = 4.375, Smooth 10 * (3t² - 2t³) = 1.5625, and Cut
            // stays on its key at 0.
            Assert.Equal(x, spline.Sample(0.25f).Position.x, 0.01f);
        }

        [Fact]
        public void CutHoldsItsKeyThenJumpsAndTheNextSegmentIgnoresKeysBeforeIt()
        {
            var spline = Spline(Key(0, 0, 0), Key(10, 50, 0, 1f, CineEase.Cut), Key(100, 0, 0), Key(110, 0, 0));
            // The cut key's segment runs from 1 s to 2 s; just before 2 s it still sits on (10,
            // 50, 0).
            Assert.Equal(new Vector3(10, 50, 0), spline.Sample(1.99f).Position);
            // At exactly 2 s it jumps to the third key, since a boundary belongs to the later
            // segment.
            Assert.True(Vector3.Distance(new Vector3(100, 0, 0), spline.Sample(2f).Position) < 0.01f);
            // Without the cut, the key at y 50 would bend this segment.
            Assert.True(Vector3.Distance(new Vector3(105, 0, 0), spline.Sample(2.5f).Position) < 0.01f);
        }

        [Fact]
        public void ArcLengthTimingKeepsTheSpeedEvenThroughACorner()
        {
            var spline = Spline(Key(0, 0, 0, 2f), Key(10, 0, 0, 2f), Key(10, 0, 10));
            // Eleven samples 0.2 s apart cover the first 2 s segment, which curves toward the
            // corner key; equal gaps between them, to one decimal, mean constant speed along the
            // curve.
            var steps = Enumerable.Range(0, 11).Select(i => spline.Sample(i * 0.2f).Position).ToArray();
            var distances = steps.Zip(steps.Skip(1), Vector3.Distance).ToArray();
            Assert.All(distances, d => Assert.Equal(distances.Average(), d, 1));
        }

        [Fact]
        public void RotationTakesTheShortWayAndKeysAreHitExactly()
        {
            var turned = Quaternion.Euler(0f, 60f, 0f);
            // The second key is stored with all signs flipped (the same rotation): still the short turn, 30 degrees halfway.
            var flipped = Spline(Key(0, 0, 0), Key(1, 0, 0, 1f, rot: new Quaternion(-turned.x, -turned.y, -turned.z, -turned.w)));
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, 30f, 0f), flipped.Sample(0.5f).Rotation) < 0.5f);
            var spline = Spline(Key(0, 0, 0, 1f, rot: Quaternion.Euler(0f, 80f, 0f)), Key(1, 0, 0, 1f, rot: Quaternion.Euler(10f, 0f, 0f)),
                Key(2, 0, 0, 1f, rot: Quaternion.Euler(0f, -60f, 20f)));
            // At each key's time the sample matches that key's rotation, even with three unrelated
            // rotations in a row.
            Assert.True(Quaternion.Angle(Quaternion.Euler(10f, 0f, 0f), spline.Sample(1f).Rotation) < 0.01f);
            Assert.True(Quaternion.Angle(Quaternion.Euler(0f, -60f, 20f), spline.Sample(2f).Rotation) < 0.01f);
        }

        [Fact]
        public void KeyTimesFloorShortSegmentsAndABoundaryBelongsToTheLaterSegment()
        {
            var spline = Spline(Key(0, 0, 0, 2f), Key(1, 0, 0, 0f), Key(2, 0, 0, 3f), Key(3, 0, 0, 99f));
            // Trace: durations 2, 0, 3 and 99. The 0 is floored to 0.05, giving times 0, 2, 2.05
            // and 5.05; the last key's 99 is never used, since no segment follows it.
            Assert.Equal(new[] { 0f, 2f, 2.05f, 5.05f }, Enumerable.Range(0, 4).Select(spline.KeyTime).Select(t => (float)Math.Round(t, 3)));
            Assert.Equal(5.05f, spline.Duration, 3);
            // 2.0 falls in segment 1 (the later one), 2.06 is in segment 2, and 9 s is past the
            // end, so it clamps to the last segment, 2.
            Assert.Equal((0, 1, 2, 2), (spline.Segment(1.99f), spline.Segment(2f), spline.Segment(2.06f), spline.Segment(9f)));
        }

        [Fact]
        public void HandWrittenKeysResolveFromPlayerOffsetsEulerAnglesAndBadValues()
        {
            var key = Newtonsoft.Json.JsonConvert.DeserializeObject<CineKey>("""{"Player": [1, 0, 2], "Yaw": 90, "Pitch": 20, "Roll": 5, "Duration": 0, "Ease": "wobbly"}""");
            key.Resolve(new Vector3(0, 1.5f, 0));
            // Player is an offset from the position passed to Resolve: (0, 1.5, 0) + (1, 0, 2) =
            // (1, 1.5, 2).
            Assert.Equal(new Vector3(1, 1.5f, 2), key.Pos);
            // An unknown ease name falls back to Linear, and a zero duration is raised to the 0.05
            // s floor.
            Assert.Equal((CineEase.Linear, 0.05f), (key.EaseMode, key.Duration));
            // Pitch is up: the camera looks above the horizon, and Store writes the same angles back.
            Assert.True((key.Rot * Vector3.forward).y > 0.3f);
            key.Store();
            Assert.Equal(new[] { 90f, 20f, 5f }, new[] { key.Yaw, key.Pitch, key.Roll }.Select(v => (float)Math.Round(v, 1)));
            // Store writes the ease back as lower-case text and clears Player, so a saved key
            // keeps its resolved position instead of the offset.
            Assert.Equal(("linear", null), (key.Ease, key.Player));
        }
    }
}
