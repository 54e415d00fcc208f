// The start: does the host's part (BepInEx, Unity, the game) for the preloader and the plug-in; see README.md.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using PluginConfig.API;
using UltraRT.Preload;
using UnityEngine;
using UnityEngine.SceneManagement;
using Object = UnityEngine.Object;

namespace UltraRT.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string game = "game", scene = "Level 0-1";
            int frames = 120;
            var presses = new Dictionary<int, List<KeyCode>>();
            var menu = new List<string>();
            // Flags that take a value read the next argument and skip it; arguments that match no
            // case are passed over.
            for (int i = 0; i < args.Length; i++)
            {
                string next = i + 1 < args.Length ? args[i + 1] : null;
                switch (args[i])
                {
                    case "--game": game = next; i++; break;
                    case "--scene": scene = next; i++; break;
                    case "--frames": frames = int.Parse(next); i++; break;
                    case "--menu": menu.Add(next); i++; break;
                    case "--no-raytracing": StandInHost.SupportsRayTracing = false; break;
                    case "--press":
                        // For example "--press 30:W+Space" holds W and Space on frame 30. Key
                        // names match KeyCode members ignoring case, and a frame named twice adds
                        // to the same list.
                        var at = next.Split(':');
                        var keys = presses.TryGetValue(int.Parse(at[0]), out var l) ? l : presses[int.Parse(at[0])] = new List<KeyCode>();
                        keys.AddRange(at[1].Split('+').Select(k => Enum.Parse<KeyCode>(k, true)));
                        i++;
                        break;
                }
            }
            var pluginDir = LayOut(game);
            // BepInEx runs the preloader's patchers before the game loads.
            HdrPreload.Initialize();
            // BepInExRootPath is the full path of game/BepInEx, so its parent is the game folder
            // and the data path becomes game/Game_Data.
            Application.dataPath = Path.Combine(Path.GetDirectoryName(Paths.BepInExRootPath), "Game_Data");
            // The plug-in is added before BuildScene is set and the scene is loaded, so it already
            // exists when Level.Build fills the scene.
            LoadPlugin(pluginDir);
            StandInHost.BuildScene = Level.Build;
            // The game's own layers, as its project settings name them.
            StandInHost.LayerNames["Environment"] = 8;
            StandInHost.LayerNames["Outdoors"] = 24;
            SceneHelper.LoadScene(scene);
            // Menu specs run after the load, so they act on a built level and a registered
            // configurator.
            foreach (var m in menu) SetMenu(m);

            string shown = "";
            // Stops early once something sets QuitRequested; Quit still runs afterwards.
            for (int f = 1; f <= frames && !StandInHost.QuitRequested; f++)
            {
                // Keys are cleared every frame, so a press lasts only the frames named for it.
                StandInHost.HeldKeys.Clear();
                if (presses.TryGetValue(f, out var held)) StandInHost.HeldKeys.UnionWith(held);
                // Integer division: with 120 frames the events fire on frame 90; with 1 frame 3/4
                // is 0, so they never fire.
                if (f == frames * 3 / 4) Level.Events();
                StandInHost.Frame();
                var text = string.Join("\n", StandInHost.ScreenText);
                // Because shown starts empty, a blank screen prints nothing until text first
                // appears.
                if (text != shown) Console.WriteLine($"[screen, frame {f}]\n{text}");
                shown = text;
            }
            StandInHost.Quit();
            return 0;
        }

        /// <summary>Lays out the game folder (BepInEx/plugins/UltraRT with the plug-in, BepInEx/config) and points BepInEx's paths at it.</summary>
        public static string LayOut(string game)
        {
            // PluginPath and ConfigPath are derived from this root, so it must be set before they
            // are read.
            Paths.BepInExRootPath = Path.GetFullPath(Path.Combine(game, "BepInEx"));
            var pluginDir = Path.Combine(Paths.PluginPath, "UltraRT");
            Directory.CreateDirectory(Paths.ConfigPath);
            // The shader bundle is installed once with the plug-in, so a bundle deleted or edited later stays so.
            bool fresh = !File.Exists(Path.Combine(pluginDir, "UltraRT.dll"));
            Directory.CreateDirectory(pluginDir);
            File.Copy(Path.Combine(AppContext.BaseDirectory, "UltraRT.dll"), Path.Combine(pluginDir, "UltraRT.dll"), true);
            if (fresh) File.Copy(Path.Combine(AppContext.BaseDirectory, "ultrart.shaders"), Path.Combine(pluginDir, "ultrart.shaders"), true);
            return pluginDir;
        }

        /// <summary>As BepInEx's chainloader does: loads the plug-in, registers it, and adds its class to the manager object.</summary>
        private static void LoadPlugin(string pluginDir)
        {
            var configurator = typeof(PluginConfigurator).Assembly;
            // PluginConfigurator is registered under its GUID with its own assembly's location, as
            // if the chainloader had loaded it.
            Chainloader.PluginInfos["com.eternalUnion.pluginConfigurator"] = new PluginInfo
            { Location = configurator.Location, Metadata = new BepInPlugin("com.eternalUnion.pluginConfigurator", "PluginConfigurator", "1.0.0") };
            var location = Path.Combine(pluginDir, "UltraRT.dll");
            // First throws if no type in the plug-in assembly carries BepInPlugin.
            var type = Assembly.LoadFrom(location).GetTypes().First(t => t.GetCustomAttribute<BepInPlugin>() != null);
            var meta = type.GetCustomAttribute<BepInPlugin>();
            // Must come before AddComponent: BaseUnityPlugin's constructor looks up Info by GUID
            // and otherwise falls back to the assembly location.
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo { Location = location, Metadata = meta };
            var manager = new GameObject("BepInEx_Manager");
            // Keeps the plug-in alive across later scene loads.
            Object.DontDestroyOnLoad(manager);
            manager.AddComponent(type);
        }

        /// <summary>"Panel/Field=value" sets a menu field as the menu does; "Panel/Button" clicks a button.</summary>
        private static void SetMenu(string spec)
        {
            // The last '=' splits: "Graphics/Quality=High" gives panel Graphics, field Quality,
            // value High; "Graphics/Reset" has no '=', so the field is Reset and the value is
            // empty.
            int slash = spec.IndexOf('/'), eq = spec.LastIndexOf('=');
            string panel = spec.Substring(0, slash), field = eq < 0 ? spec.Substring(slash + 1) : spec.Substring(slash + 1, eq - slash - 1);
            // Searches every configurator's panels with that display name; the first field whose
            // display name matches is used.
            var target = PluginConfigurator.Configurators.SelectMany(c => c.panels)
                .Where(p => p.displayName == panel).SelectMany(p => p.fields).FirstOrDefault(x => x.displayName == field);
            if (target == null) Console.WriteLine($"[host] no menu field {panel}/{field}");
            else target.SetFromUi(eq < 0 ? "" : spec.Substring(eq + 1));
        }
    }
}
