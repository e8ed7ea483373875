/*
 * Checks how the area service reloads a world's areas file while the host runs, and how AreaMap
 * parses and writes the area text. The first test rewrites the file between host runs and watches
 * the log, the Inside answers and the file the service writes back. The second converts the old
 * single-layer area file. The third calls AreaMap.Parse directly and compares its error messages,
 * which name the line at fault.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using BraleRex;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class AreaServiceTests
    {
        [Fact]
        public void ChangedFilesAreLoadedBrokenOnesKeepTheMapAndTheLostLimitLayerIsRestored()
        {
            using (var host = new TestHost())
            {
                host.Run(0.5f);
                string file = Areas.File(host);
                // The point (44, 47) lies in the build cell at row 5, column 5, so Inside answers
                // true for it.
                File.WriteAllText(file, "bralerex 1\narea limit Spawn island\nr -3 0-2\nend\narea build Hall\nr 5 5\nend\n");
                host.Run(2f);
                Assert.Contains("Areas loaded: 1 build, 1 limit", host.Log);
                Assert.True(AreaService.Inside("build", new Vector3(44f, 0f, 47f)));

                // An unreadable file is logged with the parser's message, and the areas already
                // loaded stay in force.
                File.WriteAllText(file, "bralerex 1\narea build Hall\nr x\nend\n");
                host.Run(2f);
                Assert.Contains("Area file not read (Line 3: bad number.); keeping the previous areas.", host.Log);
                Assert.True(AreaService.Inside("build", new Vector3(44f, 0f, 47f)));

                // This file has no limit layer. The service puts the last limit layer back and
                // appends it to the file, and the log must show that restore exactly once.
                File.WriteAllText(file, "bralerex 1\narea build Hall\nr 6 5\nend\n");
                host.Run(4f);
                Assert.False(AreaService.Inside("build", new Vector3(44f, 0f, 47f)));
                Assert.Single(Regex.Matches(host.Log, "started layer limit with Spawn island \\(3 cells\\)"));
                Assert.Equal("bralerex 1\narea build Hall\nr 6 5\nend\narea limit Spawn island\nr -3 0-2\nend\n", File.ReadAllText(file));
            }
        }

        [Fact]
        public void OldAreaFileSeedsAnEmptyLimitLayerAndAMalformedOneLeavesItEmpty()
        {
            using (var host = new TestHost())
            {
                // Old format: two header numbers, then one cell per line; the pairs 0,0 and 1,0
                // come out as row -3, columns 1 to 2.
                File.WriteAllText(Path.Combine(host.ConfigFolder, "SpawnIslandLock.area.txt"), "12\n-20\n0,0\n1,0\n");
                host.Run(1f);
                Assert.Contains("Old area file found. Cells: 2.", host.Log);
                Assert.Contains("Limit area loaded. Cells: 2.", host.Log);
                Assert.Equal("bralerex 1\narea limit Spawn island\nr -3 1-2\nend\n", File.ReadAllText(Areas.File(host)));
            }
            using (var host = new TestHost())
            {
                File.WriteAllText(Path.Combine(host.ConfigFolder, "SpawnIslandLock.area.txt"), "12\n-20\n0;0\n");
                host.Run(1f);
                // A malformed old file leaves no limit layer and writes no areas file, and the log
                // asks for the layer to be marked in the editor.
                Assert.Contains("The old area file could not be read (FormatException). Mark the Limit layer in the area editor.", host.Log);
                Assert.False(AreaService.HasLayer("limit"));
                Assert.False(File.Exists(Areas.File(host)));
            }
        }

        private static string Error(string text)
        {
            // Returns the message of the InvalidDataException that Parse must throw; the assertion
            // fails if Parse throws another type or nothing at all.
            return Assert.Throws<InvalidDataException>(() => AreaMap.Parse(new StringReader(text))).Message;
        }

        [Fact]
        public void AreaTextRulesNameTheFaultyLineWriteRunsAndMapOldLayers()
        {
            Assert.Equal("Not an area file.", Error("area limit\n"));
            Assert.Equal("Line 5: area without end.", Error("bralerex 1\n# note\narea limit A\n\narea limit B\n"));
            Assert.Equal("Line 2: invalid layer.", Error("bralerex 1\narea Big A\nend\n"));
            Assert.Equal("Line 2: end without area.", Error("bralerex 1\nend\n"));
            Assert.Equal("Line 2: not understood.", Error("bralerex 1\nr 0 1\n"));
            Assert.Equal("Line 3: bad number.", Error("bralerex 1\narea limit\nr 0 1.5\nend\n"));
            // A reversed range such as 5-3 is reported as outside the world, as column 1501 is.
            Assert.Equal("Line 3: cell outside the world.", Error("bralerex 1\narea limit\nr 0 5-3\nend\n"));
            Assert.Equal("Line 3: cell outside the world.", Error("bralerex 1\narea limit\nr 1501 0\nend\n"));
            // Hundreds of full-width rows push the map over its cell cap, and that error names no
            // line.
            Assert.Equal("Too many cells.", Error("bralerex 1\narea limit\nr 0 -1500-1500\nr 1 -1500-1500\n" + string.Concat(Enumerable.Repeat("r 2 -1500-1500\n", 700)) + "end\n"));
            Assert.Equal("The last area has no end.", Error("bralerex 1\narea limit\nr 0 1\n"));

            // Old layer names are accepted: obra reads as build and fogo as fire. The limite area
            // has no cells and is left out, so Areas[1] is the fire area, and the spaces around
            // Camp are trimmed.
            var map = AreaMap.Parse(new StringReader("bralerex 1\narea obra Hall\nr -1 7 3-5 -14--13\nend\narea limite\nend\narea fogo  Camp  \nr 0 0\nend\n"));
            Assert.Equal(new[] { "build", "fire" }, map.Layers().ToArray());
            // The point falls in the run -14--13 of row -1, and the layer is found by its old
            // name.
            Assert.True(map.Contains("obra", -100f, -1f));
            map.Areas[1].Name = "Camp\nfire";
            // Write uses the new layer names, sorts each row's runs in ascending order, and turns
            // the newline in a name into a space.
            Assert.Equal("bralerex 1\narea build Hall\nr -1 -14--13 3-5 7\nend\narea fire Camp fire\nr 0 0\nend\n", map.Write());
        }
    }
}
