/*
 * Tests how the plugin starts. A 90-frame host run must load the bundle, build the scene and trace
 * without failures or stack traces. Several starts must leave the plugin idle, each with its own
 * screen notice or none. An old relight default must move to pathtrace once. Out-of-range
 * auto-exposure flags must be clamped. StartupNotice.Reason is also called directly, with
 * StandInHost.SupportsRayTracing switched and restored afterwards.
 */
using System.IO;
using UnityEngine;
using Xunit;

namespace UltraRT.Tests
{
    public class StartTests
    {
        [Fact]
        public void StartBuildsTheSceneAndTracesEveryFrame()
        {
            var output = HostRun.Run(HostRun.NewGame(), "--frames", "90");
            Assert.Contains("Bundle loaded: DebugView=ok", output);
            Assert.Contains("Instantiate hooks installed", output);
            Assert.Contains("Settings menu: PluginConfigurator page created", output);
            Assert.Contains("Scene RT setup took", output);
            // The test scene is expected to yield exactly one dynamic emitter of 12 triangles.
            Assert.Contains("Emissive lights: 1 emitters (0 static, 1 dynamic; 0 handover parts, 0 lava), 12 triangles", output);
            Assert.Contains("First trace OK", output);
            Assert.Contains("Screen effects: shockwave for 'Explosion(Clone)'", output);
            Assert.DoesNotContain("Trace failed", output);
            Assert.DoesNotContain("Proxy build failed", output);
            // A .NET stack trace prints lines beginning "   at ", so any logged exception would
            // fail here.
            Assert.DoesNotContain("\n   at ", output);
        }

        [Theory]
        [InlineData("--no-raytracing", false, "UltraRT is off: this GPU or driver has no DirectX 12 ray tracing (DXR)")]
        [InlineData("-ultrart-minimal", false, null)]
        [InlineData("", true, "UltraRT is off: its shader file is missing or damaged")]
        public void IdleStartsSayWhyOnScreen(string flag, bool deleteBundle, string notice)
        {
            var game = HostRun.NewGame();
            if (deleteBundle)
            {
                HostRun.Run(game, "--frames", "0");
                File.Delete(Path.Combine(game, "BepInEx", "plugins", "UltraRT", "ultrart.shaders"));
            }
            // In the deleted-bundle case the flag is "", which is passed through as an empty
            // argument.
            var output = HostRun.Run(game, "--frames", "5", flag);
            Assert.Contains("UltraRT is idle", output);
            Assert.DoesNotContain("Scene RT setup took", output);
            // The minimal flag idles without any screen notice. The other cases must show theirs
            // on frame 1.
            if (notice == null) Assert.DoesNotContain("[screen", output);
            else Assert.Contains("[screen, frame 1]\n" + notice, output);
        }

        [Fact]
        public void OldRelightDefaultMovesToPathTraceOnceWhenRayReconstructionIsInstalled()
        {
            var game = HostRun.NewGame();
            HostRun.Run(game, "--frames", "0");
            var plugin = Path.Combine(game, "BepInEx", "plugins", "UltraRT");
            // Both files are empty. The test relies only on their presence for ray reconstruction
            // to count as installed.
            File.WriteAllText(Path.Combine(plugin, "nvngx_dlssd.dll"), "");
            File.WriteAllText(Path.Combine(plugin, "UltraRT.Native.dll"), "");
            var cfg = Path.Combine(game, "BepInEx", "config", "ooo.pelnolor.ultrart.cfg");
            File.WriteAllText(cfg, "[View]\nDefaultMode = relight\n");
            Assert.Contains("DefaultMode was the old default (relight): now pathtrace", HostRun.Run(game, "--frames", "0"));
            // The migrated mode is written back to the file.
            Assert.Contains("DefaultMode = pathtrace", File.ReadAllText(cfg));
            // Once migrated, a relight chosen again stays.
            File.WriteAllText(cfg, File.ReadAllText(cfg).Replace("DefaultMode = pathtrace", "DefaultMode = relight"));
            Assert.DoesNotContain("old default", HostRun.Run(game, "--frames", "0"));
            Assert.Contains("DefaultMode = relight", File.ReadAllText(cfg));
        }

        [Fact]
        public void AutoExposureFlagsAreClamped()
        {
            // The flags give key 5, min 1, max 2 and an unparseable brightness "x".
            var output = HostRun.Run(HostRun.NewGame(), "--frames", "0", "-ultrart-relight-autoexposure", "off",
                "-ultrart-ae-key", "5", "-ultrart-ae-min", "1", "-ultrart-ae-max", "2", "-ultrart-rt-brightness", "x");
            // The log shows key 1, an EV range of 0..2 and a brightness of 0.5 instead.
            Assert.Contains("Relight: auto exposure off (key 1, EV 0..2, RT brightness 0.5,", output);
        }

        [Fact]
        public void IdleReasonNamesTheMissingRayTracingBeforeTheBundle()
        {
            try
            {
                StandInHost.SupportsRayTracing = false;
                // With both a missing bundle and no ray tracing, the ray-tracing reason comes
                // first.
                Assert.Contains("no DirectX 12 ray tracing", StartupNotice.Reason(true, "b").title);
                StandInHost.SupportsRayTracing = true;
                Assert.Contains("shader file is missing", StartupNotice.Reason(true, "b").title);
                // With false as the first argument there is no title, whatever the host supports.
                Assert.Null(StartupNotice.Reason(false, "b").title);
            }
            finally { StandInHost.SupportsRayTracing = true; }
        }
    }
}
