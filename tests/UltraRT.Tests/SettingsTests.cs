/*
 * Tests the plugin's settings. Host runs through HostRun pass launch flags, "--menu" actions and
 * "--press frame:key" presses, then check the printed output and the saved config file at Cfg.
 * Direct tests build a SettingsMenu over a temporary ConfigFile and call its rules without a game.
 * Private Plugin members (UpdateHotkeyGuard, _keysLive, DetectQualityPreset, _ptSettings) are
 * reached through reflection. Tests that touch Paths.BepInExRootPath or GUIUtility.keyboardControl
 * set those statics themselves.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using Xunit;

namespace UltraRT.Tests
{
    public class SettingsTests
    {
        private static string Cfg(string game) => Path.Combine(game, "BepInEx", "config", "ooo.pelnolor.ultrart.cfg");

        /// <summary>
        /// Splitting on part yields one more piece than there are matches. For example, "a;b;c"
        /// split on ";" gives 3 pieces, so the count is 2.
        /// </summary>
        private static int Count(string text, string part) => text.Split(part).Length - 1;

        [Fact]
        public void MenuChangeIsSavedFileValuesApplyAtStartFlagsWinAndResetRestoresDefaults()
        {
            var game = HostRun.NewGame();
            var output = HostRun.Run(game, "--frames", "60", "--menu", "UltraRT/Trace resolution=Quality (1x)");
            // The menu's main page is expected to list 18 entries, starting with the View
            // settings.
            Assert.Contains("Settings menu: main page (18): View.Enabled, View.DefaultMode", output);
            Assert.Contains("Settings: Quality.TraceScale = Quality (menu)", output);
            // The menu change is written to the config file, not just applied for this run.
            Assert.Contains("TraceScale = Quality", File.ReadAllText(Cfg(game)));

            // Editing the saved file between runs checks that file values apply at start. F5 then
            // toggles emissive lights back on.
            File.WriteAllText(Cfg(game), File.ReadAllText(Cfg(game)).Replace("EmissiveLights = true", "EmissiveLights = false"));
            // The file has Reflections on, the flag turns them off: F4 then turns them back on.
            output = HostRun.Run(game, "--frames", "3", "-ultrart-noreflections", "--press", "2:F5", "--press", "3:F4");
            Assert.Contains("Emissive lights: on", output);
            Assert.Contains("Settings: Reflections.Enabled follows the command line", output);
            Assert.Contains("Reflections: on", output);
            // A value set from the command line is reported as following the flag, not as an
            // outside change.
            Assert.DoesNotContain("Reflections.Enabled = False (changed outside the menu)", output);

            // The menu reset writes the defaults back into the file.
            HostRun.Run(game, "--frames", "50", "--menu", "UltraRT/Reset all UltraRT settings");
            var cfg = File.ReadAllText(Cfg(game));
            Assert.Contains("TraceScale = Performance", cfg);
            Assert.Contains("EmissiveLights = true", cfg);
        }

        [Fact]
        public void PresetsFromTheCommandLineAndTheMenuApplyAndShowInTheMenu()
        {
            var output = HostRun.Run(HostRun.NewGame(), "--frames", "2", "-ultrart-preset", "Performance");
            // A preset from the flag is reported as an outside change, both for the preset itself
            // and for each value it sets, such as one bounce.
            Assert.Contains("Quality preset: Performance (1 bounce, single-lobe) (-ultrart-preset)", output);
            Assert.Contains("Settings: Quality.Preset = Performance (changed outside the menu)", output);
            Assert.Contains("Settings: PathTrace.Bounces = 1 (changed outside the menu)", output);

            output = HostRun.Run(HostRun.NewGame(), "--frames", "2", "--menu", "UltraRT/Quality preset=Competitive (max FPS)");
            Assert.Contains("Settings: Quality.Preset = Competitive (menu)", output);
            // When the preset is chosen in the menu, only the preset counts as a menu change. The
            // values it sets, such as volumetrics off, are still reported as outside changes.
            Assert.Contains("Settings: Volumetrics.Enabled = False (changed outside the menu)", output);
        }

        [Fact]
        public void ViewTogglesAndModesCycle()
        {
            // Two PageDown presses cycle the mode to pathtrace and then pt-dn, each with a screen
            // notice at its frame. F7 at frame 30 turns the view off.
            var output = HostRun.Run(HostRun.NewGame(), "--press", "10:PageDown", "--press", "20:PageDown", "--press", "30:F7", "--frames", "40");
            Assert.Contains("Mode: pathtrace", output);
            Assert.Contains("[screen, frame 10]\nUltraRT mode: pathtrace", output);
            Assert.Contains("[screen, frame 20]\nUltraRT mode: pt-dn", output);
            Assert.Contains("View off", output);
            Assert.Contains("View mode pathtrace -> pt-dn at frame 20: frame ms", output);

            // The file's mode and debug views; the launch flag wins over the file's mode.
            var game = HostRun.NewGame();
            Directory.CreateDirectory(Path.GetDirectoryName(Cfg(game)));
            // This game starts from a file with pathtrace as its mode and debug modes on.
            File.WriteAllText(Cfg(game), "[View]\nDefaultMode = pathtrace\nDebugModes = true\n");
            // With debug modes on, one PageDown from pathtrace reaches dn-lighting rather than
            // pt-dn as in the first run.
            Assert.Contains("Mode: dn-lighting", HostRun.Run(game, "--frames", "2", "--press", "2:PageDown"));
            // With the flag's pt-dn as the start, one PageDown reaches relight, so the flag's mode
            // was used instead of the file's.
            Assert.Contains("Mode: relight", HostRun.Run(game, "--frames", "2", "--press", "2:PageDown", "-ultrart-view", "pt-dn"));
        }

        [Fact]
        public void FeatureHotkeysToggleOnceAndShowTheirToasts()
        {
            var keys = new[]
            {
                "F4", "LeftControl+F4", "F5", "LeftControl+F5", "LeftControl+F6", "LeftControl+F7", "LeftShift+F7",
                "LeftControl+F2", "LeftShift+F2", "LeftControl+F8", "F2", "F3", "LeftControl+F3", "F6",
            };
            var args = new System.Collections.Generic.List<string> { "--frames", "50", "-ultrart-dev-hotkeys" };
            // Keys are pressed 3 frames apart from frame 5, so the fourteenth key falls on frame 5
            // + 3 * 13 = 44, inside the 50 frames.
            for (int i = 0; i < keys.Length; i++) args.AddRange(new[] { "--press", (5 + 3 * i) + ":" + keys[i] });
            var output = HostRun.Run(HostRun.NewGame(), args.ToArray());
            foreach (var toast in new[]
            {
                "Reflections off (F4)", "Auto exposure off (Ctrl+F4)", "Relight sky/GI off (Ctrl+F5)", "Volumetric lighting off (Ctrl+F6)",
                "Viewmodel ray tracing off (Ctrl+F7)", "Lit particles off (Shift+F7)",
                "Screen effects (bloom, heat haze, shockwaves, underwater) off (Ctrl+F2)", "Bloom off (Shift+F2)",
                "DLSS Ray Reconstruction unavailable: see log (Ctrl+F8)", "Temporal upsampling off (2x2 depth-guided) (F2)",
            })
                Assert.Contains("]\n" + toast, output);
            // The test game has no native DLL, so ray reconstruction reports the path it looked
            // for.
            Assert.Matches(@"DLSS Ray Reconstruction unavailable: \S+UltraRT\.Native\.dll not found", output);
            // Each press does one thing: the Ctrl and Shift variants leave the plain key's action alone.
            Assert.Equal(1, Count(output, "Reflections: off"));
            Assert.Equal(1, Count(output, "Emissive lights: o"));
            Assert.Equal(1, Count(output, "Radiance cache: "));
            Assert.Contains("Radiance cache debug view: Radiance", output);
            Assert.Equal(1, Count(output, "Light sampling: R"));
            Assert.Equal(1, Count(output, "Temporal upsampling: "));
            Assert.Equal(1, Count(output, "Screen effects: off"));
            Assert.Equal(1, Count(output, "Bloom: o"));
            // Only the Ctrl and Shift variants of F7 are pressed, so the view must stay on.
            Assert.DoesNotContain("View off", output);
        }

        [Fact]
        public void DevHotkeysAreRefusedWithAHintUnlessTurnedOn()
        {
            // F2 and F9 are pressed without -ultrart-dev-hotkeys.
            var output = HostRun.Run(HostRun.NewGame(), "--frames", "4", "--press", "2:F2", "--press", "3:F9");
            // The refusal line is expected exactly once over the two presses.
            Assert.Equal(1, Count(output, "is a developer hotkey and they are off"));
            Assert.Contains("[screen, frame 2]\nF2 is a developer hotkey: turn them on in UltraRT's Advanced settings (View)", output);
            // F9's shader reload must not run.
            Assert.DoesNotContain("Reloading shader bundle", output);
        }

        [Fact]
        public void HotkeysStayHeldWhileTypingAndOnTheFrameTypingEnds()
        {
            // GetUninitializedObject skips every constructor and field initializer, so the Plugin
            // holds only default field values and only the hotkey guard is exercised.
            var plugin = (Plugin)System.Runtime.CompilerServices.RuntimeHelpers.GetUninitializedObject(typeof(Plugin));
            var flags = BindingFlags.NonPublic | BindingFlags.Instance;
            // Sets the IMGUI focus (0 means no control has it), runs one guard update and reads
            // whether hotkeys are live. Each call stands for one frame.
            bool Frame(int focus)
            {
                UnityEngine.GUIUtility.keyboardControl = focus;
                typeof(Plugin).GetMethod("UpdateHotkeyGuard", flags).Invoke(plugin, null);
                return (bool)typeof(Plugin).GetField("_keysLive", flags).GetValue(plugin);
            }
            // A text field takes focus on the second frame and lets it go on the fourth.
            try { Assert.Equal(new[] { true, false, false, false, true }, new[] { Frame(0), Frame(7), Frame(7), Frame(0), Frame(0) }); }
            finally { UnityEngine.GUIUtility.keyboardControl = 0; }
        }

        [Fact]
        public void ShaderReloadRebuildsTheScene()
        {
            // F9 is pressed at frame 70 of 150, after the first scene build.
            var output = HostRun.Run(HostRun.NewGame(), "-ultrart-dev-hotkeys", "--press", "70:F9", "--frames", "150");
            var reload = output.IndexOf("Reloading shader bundle...", StringComparison.Ordinal);
            Assert.True(reload > output.IndexOf("Scene RT setup took", StringComparison.Ordinal));
            // Everything after the reload line must show the scene disposed, the bundle loaded
            // again and the scene rebuilt.
            var after = output.Substring(reload);
            Assert.Contains("ResetScene: disposed in", after);
            Assert.Contains("Bundle loaded: DebugView=ok", after);
            Assert.Contains("Scene RT setup took", after);

            // The menu entry triggers the same reload as F9.
            Assert.Contains("Reloading shader bundle...", HostRun.Run(HostRun.NewGame(), "--frames", "1", "--menu", "UltraRT/Reload shaders  [F9]"));
        }

        [Fact]
        public void BundleChangedOnDiskIsReloaded()
        {
            var game = HostRun.NewGame();
            var bundle = Path.Combine(game, "BepInEx", "plugins", "UltraRT", "ultrart.shaders");
            // The host runs as a child dotnet process so the test can act on its output while it
            // is still running.
            var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = game };
            foreach (var a in new[] { typeof(Host.Program).Assembly.Location, "--game", game, "--frames", "600", "-ultrart-dev-hotkeys" })
                psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // Stderr is drained in the background while stdout is read line by line, so neither
            // pipe can fill and stall the child.
            var err = p.StandardError.ReadToEndAsync();
            var output = new StringBuilder();
            for (string line; (line = p.StandardOutput.ReadLine()) != null;)
            {
                output.AppendLine(line);
                // Once the scene is built, the bundle is written anew (an older write time settles at once).
                if (line.Contains("Scene RT setup took") && !output.ToString().Contains("Reloading"))
                    File.SetLastWriteTimeUtc(bundle, File.GetLastWriteTimeUtc(bundle).AddSeconds(-10));
            }
            p.WaitForExit();
            var after = output.ToString().Split("Reloading shader bundle...");
            // Exactly one reload gives two pieces. On failure the message carries both stdout and
            // stderr.
            Assert.True(after.Length == 2, output + err.Result);
            Assert.Contains("ResetScene: disposed in", after[1]);
            Assert.Contains("Scene RT setup took", after[1]);
        }

        // ---- the setting rules, called directly

        private sealed class Live
        {
            /// <summary>
            /// Every value starts at 1. Capture records these as the session defaults, which
            /// ResetAll returns to.
            /// </summary>
            public float Plain = 1, Flagged = 1, Legacy = 1, Session = 1, Clamped = 1, Sel = 1;
        }

        private static SettingsMenu Menu(string cfgText, out ConfigFile cfg, out Live live)
        {
            // Each call gets its own temporary BepInEx root, so every menu has a file of its own.
            Paths.BepInExRootPath = Directory.CreateTempSubdirectory("ultrart-cfg-").FullName;
            var path = Path.Combine(Paths.BepInExRootPath, "t.cfg");
            File.WriteAllText(path, cfgText);
            cfg = new ConfigFile(path, false);
            var menu = new SettingsMenu(new ManualLogSource("test"), cfg) { Group = "T" };
            var l = live = new Live();
            // Each setting reads and writes one Live field. The T-section ones go into group "T",
            // and SelRange goes into the "Lights" section.
            menu.Float("T", "Plain", "plain", 0, 8, 2, () => l.Plain, v => l.Plain = v);
            // A flag that is surely on this process's command line: its own program path.
            menu.Float("T", "Flagged", "flagged", 0, 8, 2, () => l.Flagged, v => l.Flagged = v, Environment.GetCommandLineArgs()[0]);
            menu.Float("T", "Legacy", "legacy", 0, 8, 2, () => l.Legacy, v => l.Legacy = v).Legacy();
            menu.Float("T", "Session", "session", 0, 8, 2, () => l.Session, v => l.Session = v).SessionOnly();
            // A setter that keeps something else than it is given, as the whole-number ones do.
            menu.Float("T", "Clamped", "clamped", 0, 8, 2, () => l.Clamped, v => l.Clamped = Math.Min(v, 4));
            menu.Float("Lights", "SelRange", "selection", 0, 8, 2, () => l.Sel, v => l.Sel = v);
            // Capture runs after every setting is registered and before Attach reads the file.
            menu.Capture();
            return menu;
        }

        [Fact]
        public void AttachAppliesFileValuesExceptLegacyFlaggedAndSessionOnlyOnes()
        {
            // The file holds 3 for Plain, Flagged and Legacy, and 6 for Clamped. No Session line
            // is written.
            var menu = Menu("[T]\nPlain = 3\nFlagged = 3\nLegacy = 3\nClamped = 6\n", out var cfg, out var live);
            var direct = cfg.Bind("T", "Legacy", 1f, "bound elsewhere");
            menu.Attach();
            // Only Plain takes the file's 3. Flagged and Legacy keep 1, and Clamped's setter turns
            // 6 into 4.
            Assert.Equal((3f, 1f, 1f, 4f), (live.Plain, live.Flagged, live.Legacy, live.Clamped));
            Assert.DoesNotContain("Session", File.ReadAllText(cfg.ConfigFilePath));
            // Attach uses the entry already bound for the legacy key instead of binding a new one.
            Assert.Same(direct, cfg[new ConfigDefinition("T", "Legacy")]);

            // A menu change stores what the setter kept, in the entry bound elsewhere for a legacy one.
            var settings = menu.All;
            ((FloatSetting)settings[4]).FromMenu(7);
            ((FloatSetting)settings[2]).FromMenu(5);
            // Bind on an existing key returns the existing entry, so its Value shows what was
            // stored. The 0 default plays no part.
            Assert.Equal(4f, cfg.Bind("T", "Clamped", 0f, "").Value);
            Assert.Equal(5f, direct.Value);
        }

        [Fact]
        public void ResetAllGoesBackToTheSessionDefaultsButKeepsTheLightSelection()
        {
            // The file sets Plain to 3 and the light selection to 5.
            var menu = Menu("[T]\nPlain = 3\n\n[Lights]\nSelRange = 5\n", out var cfg, out var live);
            menu.Attach();
            Assert.Equal((3f, 5f), (live.Plain, live.Sel));
            menu.ResetAll();
            // Plain returns to the captured 1, in the live value and in the file. The Lights
            // selection keeps the file's 5.
            Assert.Equal((1f, 5f), (live.Plain, live.Sel));
            Assert.Equal(1f, cfg.Bind("T", "Plain", 0f, "").Value);
        }

        [Theory]
        [InlineData(QualityPreset.Ultra)]
        [InlineData(QualityPreset.High)]
        [InlineData(QualityPreset.Performance)]
        [InlineData(QualityPreset.Competitive)]
        public void PresetIsDetectedFromTheValuesItSets(QualityPreset preset)
        {
            // Each run gives the new Plugin an empty BepInEx root of its own.
            Paths.BepInExRootPath = Directory.CreateTempSubdirectory("ultrart-bep-").FullName;
            var plugin = new Plugin();
            var detect = typeof(Plugin).GetMethod("DetectQualityPreset", BindingFlags.NonPublic | BindingFlags.Instance);
            plugin.ApplyQualityPreset(preset);
            Assert.Equal(preset, detect.Invoke(plugin, null));
            var pt = (PathTraceSettings)typeof(Plugin).GetField("_ptSettings", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(plugin);
            // Changing one value the presets set, bounces to 4, must make detection fall back to
            // Custom.
            pt.bounces = 4;
            Assert.Equal(QualityPreset.Custom, detect.Invoke(plugin, null));
        }
    }
}
