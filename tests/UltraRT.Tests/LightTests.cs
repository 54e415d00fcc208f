/*
 * Tests the light override store, its rules and its in-game editor. The end-to-end tests start a
 * fresh game folder with HostRun and run it with command-line flags and key presses scheduled by
 * frame. They then check the console output and the JSON files the run wrote. The unit tests build
 * a store with Store, which writes the core rules, shipped and user files before Load. Core rules
 * live in _rules.json in the shipped folder. HandoverParts is private, so it is reached by
 * reflection.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using Newtonsoft.Json.Linq;
using UnityEngine;
using Xunit;

namespace UltraRT.Tests
{
    public class LightTests
    {
        /// <summary>
        /// Per-level files are named after this scene plus .json, and Store loads only this scene.
        /// </summary>
        private const string Scene = "Level 0-1";

        /// <summary>
        /// Creates the parent folders first, because a fresh game folder has no lights folders yet.
        /// </summary>
        private static string Write(string path, string text)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
            return path;
        }

        private static string ShippedDir(string game) => Path.Combine(game, "BepInEx", "plugins", "UltraRT", "lights");
        private static string UserDir(string game) => Path.Combine(game, "BepInEx", "ultrart", "lights");

        /// <summary>A light store over a fresh game folder, as the plug-in makes it; the files are written before Load.</summary>
        private static LightOverrides Store(string rules = null, string shipped = null, string user = null)
        {
            var game = HostRun.NewGame();
            Paths.BepInExRootPath = Path.Combine(game, "BepInEx");
            if (rules != null) Write(Path.Combine(ShippedDir(game), "_rules.json"), rules);
            if (shipped != null) Write(Path.Combine(ShippedDir(game), Scene + ".json"), shipped);
            if (user != null) Write(Path.Combine(UserDir(game), Scene + ".json"), user);
            // The store is built over the same two folders the files were written to, and Load
            // runs only after every file exists.
            var store = new LightOverrides(new ManualLogSource("UltraRT"), ShippedDir(game), UserDir(game));
            store.Load(Scene);
            return store;
        }

        [Fact]
        public void RulesShippedAndUserFilesChangeTheLevelsLightsInTheCensus()
        {
            var game = HostRun.NewGame();
            // The rule gives paths starting with "Point" the class fixture:lamp, which falls back
            // to the fixture policy, so the census shows x0.5. No material matches the Glow part,
            // so it reports "no part".
            Write(Path.Combine(ShippedDir(game), "_rules.json"), """
                {"classes": {"fixture": {"intensity": 0.5}},
                 "rules": [{"name": "hall lamps", "path": "^Point", "class": "fixture:lamp", "handover": {"part": "Glow"}}]}
                """);
            // The shipped entry adds range 1.5, which joins the class policy as "x0.5, range
            // x1.5".
            Write(Path.Combine(ShippedDir(game), Scene + ".json"), """{"lights": [{"path": "Point Light", "pos": [1, 3, 4], "range": 1.5}]}""");
            // The user file adds a class, a rule that matches by light type, and its own entry.
            // The Spot Light row therefore shows x2.5 with the stage colour, comes from "user",
            // and has no handover.
            Write(Path.Combine(UserDir(game), Scene + ".json"), """
                {"classes": {"stage": {"color": [1, 0.5, 0.5]}}, "rules": [{"name": "stage spots", "type": "spot", "class": "stage"}],
                 "lights": [{"path": "Spot Light", "pos": [-3, 5, 2], "intensity": 2.5}]}
                """);
            // The single scenario loads Level 0-1 from the main menu in relight mode, and the
            // census is written to out/lights_<scene>.json.
            Write(Path.Combine(game, "suite.json"), """{"Name": "census", "Scenarios": [{"Name": "hall", "Scene": "Level 0-1", "Modes": ["relight"], "Segment": 1, "Path": {"Type": "static", "Duration": 1}}]}""");
            var output = HostRun.Run(game, "--frames", "1500", "--scene", "Main Menu", "-ultrart-bench", "suite.json", "-ultrart-bench-out", "out",
                "-ultrart-light-census", "-ultrart-quit");
            Assert.Contains("Light overrides 'Level 0-1': 1 shipped + 0 added", output);
            Assert.Contains("Handover (Level 0-1): 'hall lamps' 0 handed, 0 hybrid, 1 without a part", output);
            var census = JObject.Parse(File.ReadAllText(Path.Combine(game, "out", "lights_Level 0-1.json")));
            // Each row joins five columns with " | ". A missing column gives an empty string, as
            // the Spot Light's trailing handover shows.
            var rows = census["lights"].ToDictionary(r => (string)r["path"], r => $"{r["class"]} | {r["rule"]} | {r["policy"]} | {r["entry"]} | {r["handover"]}");
            Assert.Equal("fixture:lamp | hall lamps | x0.5, range x1.5 | shipped | no part", rows["Point Light"]);
            Assert.Equal("stage | stage spots | x2.5, rgb 1 0.5 0.5 | user | ", rows["Spot Light"]);
        }

        [Fact]
        public void EditorEditIsSavedThenReadBackAddedDeletedAndDropped()
        {
            var game = HostRun.NewGame();
            // The presses at frames 70 to 76 select the aimed light, edit it and save. The saved
            // file then holds one entry with intensity 1.1.
            var output = HostRun.Run(game, "--frames", "90", "--press", "70:Insert", "--press", "72:Keypad5", "--press", "74:KeypadPlus", "--press", "76:KeypadEnter");
            var file = Path.Combine(UserDir(game), Scene + ".json");
            Assert.Contains($"Light overrides saved: {file} (1 entries)", output);
            var light = JObject.Parse(File.ReadAllText(file))["lights"].Single();
            Assert.Equal(("Point Light", 1.1f), ((string)light["path"], (float)light["intensity"]));

            // Read back (Insert selects the aimed light); with overrides off until Keypad *; drop the edit,
            // add a light and save, delete it and let the autosave write 2 s later.
            output = HostRun.Run(game, "--frames", "220", "-ultrart-nolightoverrides", "--press", "70:Insert", "--press", "72:KeypadMultiply",
                "--press", "74:Keypad0", "--press", "76:Keypad1", "--press", "78:KeypadEnter", "--press", "80:Keypad3");
            // With -ultrart-nolightoverrides, the HUD reports the overrides as OFF, yet it still
            // counts the saved user entry.
            Assert.Contains("overrides OFF (Keypad *)</color>\nLevel 0-1: 1 overrides (0 shipped, 1 yours), 0 added; this frame 0 changed", output);
            Assert.Contains("entry: user, user\n\n<color=#8f8><b>> Intensity: x1.10</b></color>", output);
            Assert.Contains("Light overrides on (Keypad *)", output);
            Assert.Contains("Your edit removed (shipped values, if any, apply again)", output);
            Assert.Contains("Added a 0.5 m rect light at the crosshair", output);
            // Exactly two saves are expected: one from KeypadEnter, and one from the autosave
            // after the Keypad3 delete. The 220 frames leave time for that autosave.
            Assert.Equal(2, output.Split('\n').Count(l => l.Contains("Light overrides saved: ")));
            Assert.Contains("Deleted 'user-", output);
            // After the edit is dropped and the added light is deleted, both lists in the file are
            // empty.
            var final = JObject.Parse(File.ReadAllText(file));
            Assert.Empty(final["lights"]);
            Assert.Empty(final["added"]);
        }

        [Fact]
        public void ClassifierWritesItsFilesAndThePreviewReloadsThemWhileRunning()
        {
            var game = HostRun.NewGame();
            // Ctrl+F9 at frame 70 runs the classifier. With -ultrart-lights-preview, the running
            // game notices the written file and reloads it.
            var output = HostRun.Run(game, "--frames", "3000", "-ultrart-lights-preview", "--press", "70:LeftControl+F9");
            // Classifier output goes under the user folder in classified/<scene>, as a .json file
            // and a .report.md file.
            var classified = Path.Combine(UserDir(game), "classified", Scene);
            Assert.Contains($"Light classifier 'Level 0-1': 4 lights (point 2, enemy/item 1, fixture:torch 1); 0 fixes -> {classified}.json", output);
            Assert.Equal(Scene, (string)JObject.Parse(File.ReadAllText(classified + ".json"))["scene"]);
            Assert.StartsWith("# Light classification: Level 0-1", File.ReadAllText(classified + ".report.md"));
            Assert.Contains($"Light overrides: {classified}.json changed, reloading", output);
        }

        /// <summary>
        /// Each case gives a path and x position, then the intensity expected, with 0 meaning no
        /// match. For example, x=2.0 is 2 m from the first Hall/Lamp and 1 m from the second, so
        /// the nearer one gives 3. At x=3.6, Moved/Lamp only shares the name and is 0.6 m away, so
        /// nothing matches.
        /// </summary>
        [Theory]
        [InlineData("Hall/Lamp", 1.0f, 2f)]    // path within 2 m
        [InlineData("Hall/Lamp", 2.0f, 3f)]    // the nearest of the lights on that path
        [InlineData("Hall/Lamp", 5.1f, 0f)]    // path 2.1 m off, name too far
        [InlineData("Moved/Lamp", 3.4f, 3f)]   // other path: name within 0.5 m
        [InlineData("Moved/Lamp", 3.6f, 0f)]
        public void EntriesAreFoundByPathWithin2mElseByNameWithinHalfAMetre(string path, float x, float intensity)
        {
            var store = Store(shipped: """
                {"lights": [{"path": "Hall/Lamp", "pos": [0, 0, 0], "intensity": 2}, {"path": "Hall/Lamp", "pos": [3, 0, 0], "intensity": 3}]}
                """);
            // A failed lookup becomes 0 through ?? 0f.
            Assert.Equal(intensity, store.Find(path, "Lamp", new Vector3(x, 0, 0))?.Intensity ?? 0f);
        }

        [Theory]
        [InlineData("Hall/Lamp", "spot", "user")]
        [InlineData("Hall/Lamp", "point", "shipped")]
        [InlineData("Hall/Torch", "point", "core")]
        public void LevelRulesUserFirstThenShippedWinOverCoreRulesFirstMatchFirst(string path, string type, string rule)
        {
            // A Torch point light skips "no class", which has no class, and "other level", whose
            // scene pattern fails, so it ends at "core". A point Hall/Lamp misses the user rule,
            // which needs a spot, so the shipped rule takes it.
            var store = Store(
                rules: """{"rules": [{"name": "no class", "path": "Torch"}, {"name": "other level", "scene": "^Level 9", "class": "x"}, {"name": "core", "class": "c"}]}""",
                shipped: """{"rules": [{"name": "shipped", "path": "Lamp", "class": "s"}]}""",
                user: """{"rules": [{"name": "user", "path": "Lamp", "type": "spot", "class": "u"}]}""");
            Assert.Equal(rule, store.Classes.Match(new LightFacts { Path = path, Type = type }).Name);
        }

        [Theory]
        [InlineData("fixture:lamp", false, 0.5f)]
        [InlineData("FIXTURE:torch", false, 2f)]
        [InlineData("lamp:fixture", false, null)]
        [InlineData("stage:left", true, 3f)]
        [InlineData("stage", false, null)]
        public void ClassPoliciesFallBackFromAColonClassToItsHead(string cls, bool level, float? intensity)
        {
            // "FIXTURE:torch" still finds fixture:torch, and "lamp:fixture" falls back only to its
            // head "lamp", which has no policy. "stage" is defined only in the level file, so the
            // global lookup returns null while the level lookup for stage:left returns 3.
            var store = Store(rules: """{"classes": {"fixture": {"intensity": 0.5}, "fixture:torch": {"intensity": 2}}}""",
                shipped: """{"classes": {"stage": {"intensity": 3}}}""");
            Assert.Equal(intensity, (level ? store.Classes.LevelPolicy(cls) : store.Classes.GlobalPolicy(cls))?.Intensity);
        }

        [Fact]
        public void AHandoverPartThatIsNotAPatternGivesNoMaterialAGlowOnTheSecondLookEither()
        {
            // "bulb(" is not a valid pattern. The first call covers the first lookup, and the
            // assertion checks that a repeated call also yields zero.
            var store = Store(rules: """{"rules": [{"name": "lamp", "class": "c", "handover": {"part": "bulb(", "glow": 2}}]}""");
            store.Classes.EmitterGlow("Wall", null);
            Assert.Equal(Vector2.zero, store.Classes.EmitterGlow("Wall", null));
        }

        [Fact]
        public void HandoverPartsAreTheMatchingMaterialsOfTheNearestAncestorThatHasAny()
        {
            // Builds a named object under a parent, with a renderer only when material names are
            // given.
            GameObject Node(string name, Transform parent, params string[] materials)
            {
                var go = new GameObject(name);
                go.transform.SetParent(parent, false);
                if (materials.Length > 0)
                    go.AddComponent<MeshRenderer>().sharedMaterials = materials.Select(m => new Material((Shader)null) { name = m }).ToArray();
                return go;
            }
            // Room's material also contains "bulb", but Lamp is the nearer ancestor with a match.
            // The empty Pivot sits between Lamp and the light.
            var room = Node("Room", null, "Bulb Wall");
            var lamp = Node("Lamp", room.transform, "Lamp Bulb (Instance)", "Lamp Metal");
            var light = Node("Light", Node("Pivot", lamp.transform).transform).AddComponent<Light>();
            var parts = new List<KeyValuePair<Renderer, string>>();
            typeof(Plugin).GetMethod("HandoverParts", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { light, new LightHandover { Part = "bulb" }, parts });
            // Only the matching material of Lamp is returned, with its " (Instance)" suffix
            // removed.
            Assert.Equal(new[] { ("Lamp", "Lamp Bulb") }, parts.Select(p => (p.Key.name, p.Value)));
        }

        [Fact]
        public void EditsOfAShippedEntryAFewCentimetresOffStayOneUserEntryAndDroppingItRestoresTheShippedValues()
        {
            // The shipped entry sits 0.12 m from the edit position, well within the 2 m path
            // match.
            var store = Store(shipped: """{"lights": [{"path": "Point Light", "pos": [1.12, 3, 4], "color": [1, 0.5, 0.5]}]}""");
            var at = new Vector3(1, 3, 4);
            var first = store.EditEntry("Point Light", "Point Light", at, "point");
            first.Color[1] = 0.9f;
            // A second edit at the same place returns the same object, so it stays one user entry.
            Assert.Same(first, store.EditEntry("Point Light", "Point Light", at, "point"));
            store.SaveUser();
            var reread = new LightOverrides(new ManualLogSource("UltraRT"), store.ShippedDir, store.UserDir);
            reread.Load(Scene);
            // A new store over the same folders reads back one user entry with the edited green
            // value.
            Assert.Equal((1, 0.9f), (reread.UserCount, reread.Find("Point Light", "Point Light", at).Color[1]));
            Assert.True(store.ResetUser(first.Key));
            // Once the user edit is removed, the lookup falls back to the shipped entry and its
            // 0.5 green.
            Assert.Equal(("shipped", 0.5f), (store.Find("Point Light", "Point Light", at).Origin, store.Find("Point Light", "Point Light", at).Color[1]));
        }
    }
}
