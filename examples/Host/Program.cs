// The start: does the host's part for the preloader and the plug-in (see README.md).
using System;
using System.IO;
using BepInEx;
using UltraRT.Preload;

namespace UltraRT.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = "game";
            for (int i = 0; i < args.Length; i++)
                if (args[i] == "--game" && i + 1 < args.Length) game = args[++i];
            LayOut(game);
            // BepInEx runs the preloader's patchers before the game loads.
            HdrPreload.Initialize();
            return 0;
        }

        /// <summary>Lays out the game folder (BepInEx/plugins/UltraRT, BepInEx/config) and points BepInEx's paths at it.</summary>
        public static string LayOut(string game)
        {
            var root = Path.GetFullPath(Path.Combine(game, "BepInEx"));
            Paths.BepInExRootPath = root;
            var pluginDir = Path.Combine(Paths.PluginPath, "UltraRT");
            Directory.CreateDirectory(pluginDir);
            Directory.CreateDirectory(Paths.ConfigPath);
            return pluginDir;
        }
    }
}
