/*
 * Tests the HDR preload step in two ways. Some tests launch the host through HostRun with the
 * -ultrart-hdr flag. Others call HdrPreload.Initialize directly after pointing
 * Paths.BepInExRootPath at a fresh game folder and writing a config file. Plugin lays down empty
 * DLL files with chosen write times, so each test controls which folder looks newest. Initialize
 * returns the contents of LogOutput.log, or "" when no log was written, which lets a test assert
 * that nothing was logged at all.
 */
using System;
using System.IO;
using BepInEx;
using UltraRT.Preload;
using Xunit;

namespace UltraRT.Tests
{
    public class PreloadTests
    {
        /// <summary>
        /// Creates BepInEx/plugins/&lt;dir&gt; under the game folder and writes an empty
        /// UltraRT.Native.dll there. When withPlugin is set it also writes an empty UltraRT.dll.
        /// Both files get the same UTC write time, and the native DLL's path is returned because
        /// that is what the log is expected to name. A dir such as "a/b/new" becomes nested
        /// folders.
        /// </summary>
        private static string Plugin(string game, string dir, bool withPlugin, DateTime when)
        {
            var d = Path.Combine(game, "BepInEx", "plugins", dir);
            Directory.CreateDirectory(d);
            File.WriteAllText(Path.Combine(d, "UltraRT.Native.dll"), "");
            File.SetLastWriteTimeUtc(Path.Combine(d, "UltraRT.Native.dll"), when);
            if (withPlugin)
            {
                File.WriteAllText(Path.Combine(d, "UltraRT.dll"), "");
                File.SetLastWriteTimeUtc(Path.Combine(d, "UltraRT.dll"), when);
            }
            return Path.Combine(d, "UltraRT.Native.dll");
        }

        /// <summary>Runs Initialize as BepInEx does, with the config file as the only switch; returns what it logged.</summary>
        private static string Initialize(string game, string cfg)
        {
            Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
            Directory.CreateDirectory(Paths.ConfigPath);
            File.WriteAllText(Path.Combine(Paths.ConfigPath, "ooo.pelnolor.ultrart.cfg"), cfg);
            HdrPreload.Initialize();
            var log = Path.Combine(Paths.BepInExRootPath, "LogOutput.log");
            // An absent log gives "", so a config that leaves preload off can be checked with
            // Assert.Equal("").
            return File.Exists(log) ? File.ReadAllText(log) : "";
        }

        [Fact]
        public void FlagFindsTheNativeDllAndLogsTheLoadFailure()
        {
            var game = HostRun.NewGame();
            // The first run comes before any plugin folder exists, so the flag is seen but no DLL
            // is found.
            Assert.Contains("no UltraRT.Native.dll was found", HostRun.Run(game, "--frames", "0", "-ultrart-hdr"));
            var dll = Plugin(game, "UltraRT", true, DateTime.UtcNow);
            var output = HostRun.Run(game, "--frames", "0", "-ultrart-hdr");
            Assert.Contains("HDR output: using " + dll, output);
            // The placed DLL is an empty file, so a failed load is expected and shows up as a
            // warning.
            Assert.Contains("[Warning", output);
            // Without the flag, no line from the UltraRT.Preload log source may appear.
            Assert.DoesNotContain("UltraRT.Preload]", HostRun.Run(game, "--frames", "0"));
        }

        [Theory]
        [InlineData("off")]
        [InlineData("0")]
        [InlineData("false")]
        public void FlagValueTurnsItOff(string value)
        {
            // Each value given after the flag must switch preload off, so nothing from it is
            // logged.
            Assert.DoesNotContain("UltraRT.Preload]", HostRun.Run(HostRun.NewGame(), "--frames", "0", "-ultrart-hdr", value));
        }

        [Fact]
        public void NewestFolderWithBothDllsWinsOverNewerLooseOne()
        {
            var game = HostRun.NewGame();
            var now = DateTime.UtcNow;
            // The folders are stamped two days ago, one day ago and now. "loose" is newest but has
            // no UltraRT.dll, so "a/b/new" must win. "old" and "a/b/new" are the 2 folders
            // reported.
            Plugin(game, "old", true, now.AddDays(-2));
            var newest = Plugin(game, "a/b/new", true, now.AddDays(-1));
            Plugin(game, "loose", false, now);
            var log = Initialize(game, "[Display]\nHDR = true\n");
            Assert.Contains("HDR output: using " + newest, log);
            Assert.Contains("is in 2 folders", log);
        }

        [Fact]
        public void LooseFolderCountsOnlyWhenNoneHasBoth()
        {
            var game = HostRun.NewGame();
            var loose = Plugin(game, "loose", false, DateTime.UtcNow);
            // With no folder holding both DLLs, the lone native DLL is used.
            Assert.Contains("HDR output: using " + loose, Initialize(game, "[Display]\nHDR = true\n"));
        }

        [Fact]
        public void FirstHdrKeyInDisplayDecides()
        {
            // The first of two HDR keys (false) decides. A key under another section is ignored.
            Assert.Equal("", Initialize(HostRun.NewGame(), "[Display]\nHDR = false\nHDR = true\n"));
            Assert.Equal("", Initialize(HostRun.NewGame(), "[Other]\nHDR = true\n"));
            // A commented-out line is skipped, and [Display] is found after another section. The
            // log quotes the key it used.
            Assert.Contains("[Display] HDR = true", Initialize(HostRun.NewGame(), "[Other]\nHDR = false\n[Display]\n# HDR = false\nHDR = true\n"));
        }
    }
}
