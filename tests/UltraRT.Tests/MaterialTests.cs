/*
 * Checks material classification and detail-map packs. Rule files named
 * MaterialClassifier.FileName assign classes to materials by glob, and the tests check glob
 * matching, rule order across folders, class defaults and base classes. Pack writes a small
 * detail-map package, and the MaterialMaps tests cover choosing a source, binding maps to proxies
 * and baking atlases. Some tests run the host process and read its output and dump file. Others
 * call the classes in process through Logged, which captures console output and points the BepInEx
 * root at a temporary folder while the body runs.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using Xunit;

namespace UltraRT.Tests
{
    public class MaterialTests
    {
        static void Rules(string folder, string json)
        {
            Directory.CreateDirectory(folder);
            File.WriteAllText(Path.Combine(folder, MaterialClassifier.FileName), json);
        }

        // A detail-map pack: marker, <source>/manifest.json and one map (roughness byte 228, slopes flat).
        static void Pack(string dir, string source, string texture, int format = 1)
        {
            Directory.CreateDirectory(Path.Combine(dir, source));
            // format is written into the marker, so a test can make a package in a format newer
            // than the reader accepts.
            File.WriteAllText(Path.Combine(dir, MaterialMaps.PackMarker), $$"""{"format":{{format}},"name":"Hand pack","version":"1"}""");
            // The manifest ties the map tiles to the texture name given, which is how a material's
            // main texture finds its map.
            File.WriteAllText(Path.Combine(dir, source, "manifest.json"), "{\"tiles\":{\"name\":\"" + texture + "\",\"w\":8,\"h\":8,\"rmean\":0.5}}");
            var map = new Texture2D(8, 8);
            map.SetPixels32(Enumerable.Repeat(new Color32(128, 128, 228, 255), 64).ToArray());
            File.WriteAllBytes(Path.Combine(dir, source, "tiles_d.png"), map.EncodeToPNG());
        }

        static Material Master(string name, params string[] keywords)
        {
            // Materials use the Master shader by name, which the classifier treats as the level's
            // base shader; keywords steer the base class it picks.
            var m = new Material(Shader.Find("ULTRAKILL/Master")) { name = name };
            foreach (var k in keywords) m.EnableKeyword(k);
            return m;
        }

        // Runs body with the log going to a string (the stand-in log source prints to the console).
        static string Logged(Action body)
        {
            // Both the console writer and the root path are global, so they are saved and restored
            // in finally even when the body throws.
            var (was, root) = (Console.Out, Paths.BepInExRootPath);
            // A fresh root per call keeps files written under one body out of the next.
            Paths.BepInExRootPath = Directory.CreateTempSubdirectory("ultrart-bep-").FullName;
            var log = new StringWriter();
            Console.SetOut(log);
            try { body(); }
            finally { Console.SetOut(was); Paths.BepInExRootPath = root; }
            return log.ToString();
        }

        [Fact]
        public void OverrideFilesClassifyTheLevelAndTheDumpShowsIt()
        {
            var game = HostRun.NewGame();
            var bep = Path.Combine(game, "BepInEx");
            // The plugin folder sets Floor to Marble, W?ll to Wood and Glow* to an unknown class
            // that should only be warned about.
            Rules(Path.Combine(bep, "plugins", "UltraRT"), """
                { "rules": [ { "material": "Floor", "class": "Marble" }, { "material": "W?ll", "class": "Wood" },
                             { "material": "Glow*", "class": "Bogus" } ] }
                """);
            // This config rule also matches Wall and wins over the plugin's W?ll rule, so the
            // summary shows no Wood.
            Rules(Path.Combine(bep, "config"), """{ "rules": [ { "material": "wall", "class": "MetalHigh" } ] }""");
            var output = HostRun.Run(game, "--frames", "90", "-ultrart-matdump");
            Assert.Contains("ultrart-materials.json: unknown class 'Bogus'", output);
            Assert.Contains(", Marble 1, MetalHigh 1; reflection modes:", output);
            var dump = File.ReadAllLines(Path.Combine(bep, "ultrart", "material-classes-Level 0-1.tsv"));
            Assert.Equal("# material\tshader\ttexture\tparams\tsource", dump[0]);
            // The last column names the rule file and the rule's index in it; Floor keeps its
            // plugin rule, since no config rule matches it.
            Assert.Contains("Floor\tULTRAKILL/Master\tFloor Tiles\tMarble specular r=0.25 m=0 f0=0.04 w=0.6\tUltraRT/ultrart-materials.json#0", dump);
            Assert.Contains("Wall\tULTRAKILL/Master\t\tMetalHigh specular r=0.2 m=1 f0=0.04 w=1\tconfig/ultrart-materials.json#0", dump);
        }

        [Fact]
        public void HandMadePackIsLoadedAndBoundUnderTheSettings()
        {
            var game = HostRun.NewGame();
            var bep = Path.Combine(game, "BepInEx");
            Pack(Path.Combine(bep, "plugins", "HandPack"), "ai", "Floor Tiles");
            // The level's materials are unlit, which takes no detail: a class gives the floor its strengths.
            Rules(Path.Combine(bep, "plugins", "UltraRT"), """{ "rules": [ { "material": "Floor", "class": "Marble" } ] }""");
            Directory.CreateDirectory(Path.Combine(bep, "config"));
            File.WriteAllText(Path.Combine(bep, "config", "ooo.pelnolor.ultrart.cfg"), "[Materials]\nRoughness = 0.25\n");
            // Maps start off from the command line, and Ctrl+F1 at frame 80 turns them on;
            // roughness x0.25 comes from the config file written above.
            var output = HostRun.Run(game, "--frames", "90", "--press", "80:LeftControl+F1", "-ultrart-materials", "off", "-ultrart-materials-normal", "0.5");
            Assert.Contains("Material maps (ai): package Hand pack 1 in ", output);
            Assert.Contains("Material maps (off, source ai, normal x0.5, roughness x0.25, ", output);
            Assert.Contains("): 1 proxy materials bound, ", output);
            Assert.Contains(" without maps, 1 textures loaded", output);
            Assert.Contains("Material maps: on", output);
            // No stack-trace lines in the output means nothing threw during loading or binding.
            Assert.DoesNotContain("\n   at ", output);
        }

        [Theory]
        [InlineData("Floor*", "floor_02 (Instance)", true)]
        [InlineData("Floor*", "MyFloor", false)]
        [InlineData("W?ll", "WALL", true)]
        [InlineData("W?ll", "Waall", false)]
        public void MaterialGlobsAreAnchoredAndIgnoreCase(string glob, string name, bool matches)
        {
            var dir = Directory.CreateTempSubdirectory("ultrart-rules-").FullName;
            Rules(dir, $$"""{ "rules": [ { "material": "{{glob}}", "class": "Wood" } ] }""");
            MaterialParams p = default;
            Logged(() => p = new MaterialClassifier(new ManualLogSource("test"), new[] { dir }).Classify(Master(name), out _));
            // Globs must match the whole name, ignoring case: "Floor*" misses "MyFloor" and "?"
            // stands for exactly one character, so "Waall" misses; an unmatched material stays
            // Generic.
            Assert.Equal(matches ? SurfaceClass.Wood : SurfaceClass.Generic, p.Class);
        }

        [Fact]
        public void ConfigRulesComeAfterPluginRulesAndUnknownNamesOnlyWarn()
        {
            var root = Directory.CreateTempSubdirectory("ultrart-rules-").FullName;
            string plugin = Path.Combine(root, "UltraRT"), config = Path.Combine(root, "config");
            Rules(plugin, """{ "rules": [ { "material": "Floor", "class": "Marble" }, { "class": "Wood" } ] }""");
            Rules(config, """{ "rules": [ { "material": "floor", "class": "Bogus", "reflMode": "Shiny", "roughness": 0.9 } ] }""");
            MaterialClassifier c = null;
            MaterialParams p = default;
            var log = Logged(() => { c = new MaterialClassifier(new ManualLogSource("test"), new[] { plugin, config }); p = c.Classify(Master("Floor"), out _); });
            Assert.Contains("unknown class 'Bogus'", log);
            Assert.Contains("unknown reflMode 'Shiny'", log);
            // The config rule matches "Floor" case-insensitively. Its unknown class and reflMode
            // are warned about and ignored, so the plugin's Marble and its Specular mode remain,
            // while its roughness 0.9 and its source win.
            Assert.Equal((SurfaceClass.Marble, ReflMode.Specular, 0.9f, "config/ultrart-materials.json#0"), (p.Class, p.Mode, p.Roughness, p.Source));
            // The rule without any material, texture or shader is dropped.
            Assert.Contains("UltraRT" + Path.DirectorySeparatorChar + "ultrart-materials.json (1 rules)", c.RuleSources);
        }

        [Theory]
        [InlineData("Generic", "None", 1f, 0f, 0f)]
        [InlineData("Wood", "Specular", 0.75f, 0f, 0.3f)]
        [InlineData("MetalGrill", "Specular", 0.4f, 0.6f, 1f)]
        [InlineData("Mirror", "Blend", 0f, 0f, 0f)]
        public void ClassDefaultsGiveEachClassItsSurface(string cls, string mode, float roughness, float metalness, float weight)
        {
            var c = Enum.Parse<SurfaceClass>(cls);
            var p = MaterialClassifier.ClassDefaults(c, "test");
            Assert.Equal((c, Enum.Parse<ReflMode>(mode), roughness, metalness, weight), (p.Class, p.Mode, p.Roughness, p.Metalness, p.Weight));
            // Only Mirror gets a nonzero ReflStrength, equal to DielectricWeight.
            Assert.Equal(c == SurfaceClass.Mirror ? MaterialClassifier.DielectricWeight : 0f, p.ReflStrength);
        }

        [Theory]
        [InlineData("Pool_Water", "", "Generic specular r=0 m=0 f0=0.02 w=0.6", "water name")]
        [InlineData("UnderWater", "", "Generic none", "unlit")]
        [InlineData("Floor", "VERTEX_LIGHTING", "Generic none", "SurfaceType")]
        [InlineData("Mirror", "", "Mirror blend rs=0.6 r=0", "mirror name")]
        [InlineData("Sky", "LIMBO_WALLS", "Other none", "sky wall")]
        public void MasterMaterialsWithoutRulesTakeTheirBaseClass(string name, string keyword, string expected, string source)
        {
            MaterialParams p = default;
            // With no rule folders, the result comes only from the name and keyword checks; the
            // source string names which check decided it.
            Logged(() => p = new MaterialClassifier(new ManualLogSource("test"), new string[0]).Classify(Master(name, keyword == "" ? new string[0] : new[] { keyword }), out _));
            Assert.Equal((expected, source), (p.ToString(), p.Source));
        }

        [Fact]
        public void RulesTurningOnSpecularGetFullWeightAndDetailOnlyRulesKeepTheBase()
        {
            var dir = Directory.CreateTempSubdirectory("ultrart-rules-").FullName;
            Rules(dir, """{ "rules": [ { "material": "Shiny", "reflMode": "Specular" }, { "material": "Rough", "detail": 2 } ] }""");
            MaterialClassifier c = null;
            Logged(() => c = new MaterialClassifier(new ManualLogSource("test"), new[] { dir }));
            var shiny = c.Classify(Master("Shiny"), out _);
            var rough = c.Classify(Master("Rough"), out _);
            // A rule that turns on Specular gets weight 1, not the smaller default weights classes
            // use.
            Assert.Equal((ReflMode.Specular, 1f), (shiny.Mode, shiny.Weight));
            // A rule setting only detail keeps the base classification, with source "unlit", but
            // records its DetailNormal of 2.
            Assert.Equal(("unlit", (float?)2f), (rough.Source, rough.DetailNormal));
            // Unlit and sky-wall sources never get detail, whatever a rule sets.
            Assert.Equal((0f, 0f), MaterialMaps.Strengths(rough));
        }

        [Fact]
        public void LocalCacheBeatsPackagesAndNewerPackFormatsAreSkipped()
        {
            var bep = Directory.CreateTempSubdirectory("ultrart-maps-").FullName;
            string plugins = Path.Combine(bep, "plugins"), local = Path.Combine(bep, "ultrart", "materials");
            // Random suffixes give each run its own source folder names.
            string first = "a" + Guid.NewGuid().ToString("N"), second = "b" + Guid.NewGuid().ToString("N");
            // The first source is offered by two packages. The nested Old one is format 1, while
            // Future declares format 2 and should be skipped with a warning.
            Pack(Path.Combine(plugins, "Old", "Nested"), first, "T");
            Pack(Path.Combine(plugins, "Future"), first, "T", format: 2);
            Pack(Path.Combine(plugins, "Other"), second, "T");
            Pack(local, second, "T");
            // The local copy of the second source has its marker deleted, yet it is still chosen
            // over the Other package.
            File.Delete(Path.Combine(local, MaterialMaps.PackMarker));
            var log = Logged(() =>
            {
                // Settings.source is static, so it is saved and restored around the two
                // constructions.
                var was = MaterialMaps.Settings.source;
                try
                {
                    MaterialMaps.Settings.source = first;
                    Assert.True(new MaterialMaps(new ManualLogSource("test"), local, plugins).Available);
                    MaterialMaps.Settings.source = second;
                    Assert.True(new MaterialMaps(new ManualLogSource("test"), local, plugins).Available);
                }
                finally { MaterialMaps.Settings.source = was; }
            });
            Assert.Contains($"Future{Path.DirectorySeparatorChar}{MaterialMaps.PackMarker} has format 2; this UltraRT reads format 1", log);
            Assert.Contains($"Material maps ({first}): package Hand pack 1 in {Path.Combine(plugins, "Old", "Nested", first)}", log);
            Assert.Contains($"Material maps ({second}): local cache {Path.Combine(local, second)}", log);
        }

        [Fact]
        public void BindGivesProxiesAndAtlasesTheMapWithTheClassStrengths()
        {
            var bep = Directory.CreateTempSubdirectory("ultrart-maps-").FullName;
            string source = "c" + Guid.NewGuid().ToString("N");
            Pack(Path.Combine(bep, "plugins", "P"), source, "Tiles");
            var was = MaterialMaps.Settings.source;
            MaterialMaps maps = null;
            Logged(() => { MaterialMaps.Settings.source = source; maps = new MaterialMaps(new ManualLogSource("test"), Path.Combine(bep, "local"), Path.Combine(bep, "plugins")); });
            MaterialMaps.Settings.source = was;
            var src = Master("Floor");
            src.SetTexture("_MainTex", new Texture2D(8, 8) { name = "Tiles" });
            var marble = MaterialClassifier.ClassDefaults(SurfaceClass.Marble, "rule");

            var proxy = new Material((Shader)null);
            maps.Bind(proxy, src, marble);
            // With Marble defaults the proxy gets params (0.4, 0.6, 0, 1) and the 8x8 map.
            Assert.Equal(new Vector4(0.4f, 0.6f, 0f, 1f), proxy.GetVector(MaterialMaps.DetailParamsId));
            Assert.Equal(8, proxy.GetTexture(MaterialMaps.DetailTexId).width);
            maps.Bind(proxy, src, MaterialParams.None(SurfaceClass.Generic, "unlit"));
            // Binding unlit params clears the params to zero. The counts show one bound proxy and
            // none missing a map, so the unlit call adds to neither.
            Assert.Equal((Vector4.zero, 1, 0), (proxy.GetVector(MaterialMaps.DetailParamsId), maps.Bound, maps.Missing));

            // Atlas: the left half of a 16x8 atlas holds the texture (uv1 = its rectangle); roughness 228 is baked at 0.6.
            var atlas = new Texture2D(16, 8) { name = "Atlas" };
            var uv1 = new byte[3 * 16];
            // Each vertex uses 16 bytes, four floats; bytes 8 and 12 hold 0.5 and 1, so with the
            // first two left at 0 the rectangle spans x 0 to 0.5 at full height.
            for (int v = 0; v < 3; v++) BitConverter.GetBytes(0.5f).CopyTo(uv1, v * 16 + 8);
            for (int v = 0; v < 3; v++) BitConverter.GetBytes(1f).CopyTo(uv1, v * 16 + 12);
            maps.AddAtlasSlot(atlas, new VertexAttributeReader(uv1, 16, 0, 4, false), new uint[] { 0, 1, 2 },
                new() { new MaterialMaps.AtlasSpan { Original = src, Params = marble, IndexCount = 3 } });
            var atlasProxy = new Material((Shader)null);
            maps.AddAtlasMaterial(atlas, atlasProxy);
            Logged(maps.BuildAtlases);
            var px = ((Texture2D)atlasProxy.GetTexture(MaterialMaps.DetailTexId)).GetPixels32();
            // The baked blue is 128 + (228 - 128) * 0.6 = 188; red and green stay 128.
            Assert.Equal(new Color32(128, 128, 188, 255), px[0]);
            // Pixel 15 is the end of the first row, in the atlas's right half outside the
            // texture's rectangle, so it is left transparent.
            Assert.Equal(0, px[15].a);
            // The strengths are already baked into the atlas map, so its proxy's params are all
            // ones.
            Assert.Equal(Vector4.one, atlasProxy.GetVector(MaterialMaps.DetailParamsId));
        }
    }
}
