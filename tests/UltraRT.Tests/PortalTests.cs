/*
 * Runs a two-scenario bench suite through the host and checks the portal work in its log: portal
 * sides added to the ray-tracing structure, portal light images, a registered portal clone,
 * glowing hits spawned through portals, and a player crossing. The crossing comes from a recorded
 * walk written before the run.
 */
using System.IO;
using System.Linq;
using UltraRT.Bench;
using Xunit;

namespace UltraRT.Tests
{
    public class PortalTests
    {
        [Fact]
        public void HostPortalIsTracedLitThroughCastThroughClonedAndCrossed()
        {
            var game = HostRun.NewGame();
            // A walk at 60 samples a second into the entry (x = -4, z = 0) that goes on from the exit, as a recording
            // made while the game teleported the player holds.
            new Recording
            {
                Scene = "Level 0-1",
                Samples = Enumerable.Range(0, 121).Select(i => (t: i / 60f, z: -3.025f + 0.05f * i))
                    .Select(s => s.z < 0 ? new[] { s.t, -4f, 1f, s.z, 0f, 0f } : new[] { s.t, 4f, 1f, s.z + 3.3f, 0f, 0f }).ToList(),
            }.Save(Path.Combine(game, "cross.json"));
            File.WriteAllText(Path.Combine(game, "suite.json"), """
                {"Name": "portal", "Scenarios": [
                  {"Name": "glow", "Scene": "Level 0-1", "Modes": ["relight"], "Segment": 1, "Screenshots": [1],
                   "Path": {"Type": "static", "Position": [0, 1, -6], "Duration": 8}, "Effects": {"Kinds": ["bloodstainglow"]}},
                  {"Name": "cross", "Scene": "Level 0-1", "Modes": ["relight"], "Segment": 1, "Path": {"Type": "recording", "File": "cross.json"}}]}
                """);
            // The suite starts from the main menu and the host quits when it ends; 3000 frames
            // gives it room to finish.
            var output = HostRun.Run(game, "--frames", "3000", "--scene", "Main Menu", "-ultrart-bench", "suite.json", "-ultrart-bench-out", "out", "-ultrart-quit");
            Assert.Contains("Portals: 2 portal sides in the RTAS", output);
            Assert.Matches(@"Portal lights \(Level 0-1\): [1-9]\d* images packed", output);
            Assert.Contains("Material sync (1 portal clones registered so far)", output);
            Assert.Matches(@"EffectSpawner: bloodstainglow: [1-9]\d* glowing hits through portals", output);
            Assert.Contains("Portal crossing through Portal enter [UltraRT] at frame", output);
        }
    }
}
