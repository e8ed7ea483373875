/*
 * Checks that changes written to the .cfg while the server runs take effect, and that leftover
 * folders, files and settings are moved or removed at start. Edit rewrites key lines in place, and
 * RunUntil steps frames until the change's log line shows. Keys and Edges register client-end
 * handlers that record what the server sends one player. The first test turns the plug-in off and
 * back on and follows curtain hints, global keys, teleports, a boss ZDO and raids. The second
 * fills a game folder with old paths and settings before DedicatedServer.Start.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class SwitchTests
    {
        /// <summary>
        /// Sets keys in the .cfg file as a user would, e.g. "General", "Enabled", "false".
        /// </summary>
        internal static void Edit(TestHost host, params string[] changes)
        {
            string[] lines = File.ReadAllLines(host.ConfigFile);
            string section = "";
            for (int i = 0; i < lines.Length; i++)
            {
                if (lines[i].StartsWith("[")) section = lines[i];
                // Changes come in section, key, value triples, and a line is replaced only under
                // the matching header when it starts with the key and " =". For example, General,
                // Enabled, false changes the Enabled line under [General] but not the one under
                // [Area], and a key missing from the file is not added.
                for (int c = 0; c < changes.Length; c += 3)
                    if (section == "[" + changes[c] + "]" && lines[i].StartsWith(changes[c + 1] + " =")) lines[i] = changes[c + 1] + " = " + changes[c + 2];
            }
            File.WriteAllLines(host.ConfigFile, lines);
        }

        /// <summary>
        /// Runs frames until the log holds the text, for up to five seconds of real time, so the
        /// file watcher can report.
        /// </summary>
        internal static void RunUntil(TestHost host, string text)
        {
            // Wall-clock time bounds the loop; each pass adds a quarter second of game time, and
            // the 10 ms sleep gives the watcher real time.
            var clock = Stopwatch.StartNew();
            while (!host.Log.Contains(text) && clock.ElapsedMilliseconds < 5000)
            {
                host.Run(0.25f);
                System.Threading.Thread.Sleep(10);
            }
            Assert.Contains(text, host.Log);
        }

        /// <summary>
        /// The global key lists the player's client end receives.
        /// </summary>
        internal static List<string[]> Keys(TestHost.Player player)
        {
            var lists = new List<string[]>();
            // Each message is read as a count and then that many strings, so every key list adds
            // one array and the last entry is the newest.
            player.Client.Register<ZPackage>("GlobalKeys", (rpc, keys) => lists.Add(Enumerable.Range(0, keys.ReadInt()).Select(i => keys.ReadString()).ToArray()));
            return lists;
        }

        /// <summary>
        /// The edge counts of the curtain hints the player receives.
        /// </summary>
        internal static List<int> Edges(TestHost.Player player)
        {
            var counts = new List<int>();
            player.Routed.Register<ZPackage>("SpawnIslandLock.BoundaryEdges", (sender, edges) => counts.Add(edges.ReadInt()));
            return counts;
        }

        [Fact]
        public void EnabledWrittenInTheFileTurnsThePluginOffAndOnWithRaidsAndBosses()
        {
            using (var host = new TestHost(TestHost.Enforced + "[Rules]\nDisablePortals = true\nNoHostileMobs = true\n"))
            {
                BoundaryTests.Limit(host);
                var viewer = host.AddPlayer(2, new Vector3(40f, 50f, 0f));
                // Teleports are collected for the player at x 200, and keys and edge counts for
                // the one at x 40.
                var outside = host.AddPlayer(3, new Vector3(200f, 40f, 0f));
                var keys = Keys(viewer);
                var edges = Edges(viewer);
                var teleports = BoundaryTests.Teleports(host, outside);
                var boss = new GameObject("Boss");
                boss.AddComponent<Character>().m_boss = true;
                boss.AddComponent<MonsterAI>();
                ZNetScene.instance.m_prefabs.Add(boss);
                // A boss prefab with MonsterAI is registered and a ZDO of it placed, so the
                // KeepBosses change can later be seen removing it.
                ZDO bossZdo = ZDOMan.instance.CreateNewZDO(new Vector3(30f, 50f, 0f), "Boss".GetStableHashCode());
                host.Run(1f);
                viewer.Routed.InvokeRoutedRPC("SpawnIslandLock.BoundaryHello");
                host.Run(1f);
                // After the viewer's BoundaryHello, exactly one positive edge count has arrived,
                // and NoHostileMobs adds nothing to the key list.
                Assert.True(edges.Single() > 0);
                Assert.Equal(new[] { "noportals" }, keys.Single());
                Assert.NotEmpty(teleports);

                Edit(host, "General", "Enabled", "false");
                RunUntil(host, "Spawn Island Lock turned off. Gameplay is back to normal for everyone.");
                // Turning off sends a second edge count of 0 and an empty key list. Twenty-five
                // seconds later no teleport has been added, both peers stay connected and the boss
                // ZDO remains.
                Assert.Equal(new[] { 0 }, edges.Skip(1));
                Assert.Empty(keys.Last());
                int sent = teleports.Count;
                host.Run(25f);
                Assert.Equal(sent, teleports.Count);
                Assert.Equal(2, host.Net.GetPeers().Count);
                Assert.True(bossZdo.IsValid());

                // Three triples go in one write, so the plug-in comes back on with KeepBosses off
                // and DisableRaids on.
                Edit(host, "General", "Enabled", "true", "Rules", "KeepBosses", "false", "Rules", "DisableRaids", "true");
                RunUntil(host, "Spawn Island Lock turned on.");
                Assert.Contains("Raids will be disabled while the mod is on.", host.Log);
                host.Run(1f);
                Assert.True(teleports.Count > sent);
                // With KeepBosses now false, the boss ZDO is gone after a second of frames.
                Assert.False(bossZdo.IsValid());
                Assert.Equal(new[] { "noportals" }, keys.Last());
                // A raid set directly is dropped, leaving no current event.
                RandEventSystem.instance.SetRandomEvent(new RandomEvent { m_name = "army" }, Vector3.zero);
                Assert.Null(RandEventSystem.instance.m_randomEvent);
            }
        }

        [Fact]
        public void OldFoldersFilesAndSettingsAreMovedOrRemovedAtTheStart()
        {
            string root = Path.Combine(Path.GetTempPath(), "sil-" + Guid.NewGuid().ToString("N"));
            string config = Path.Combine(root, "BepInEx", "config");
            string[] old = { Path.Combine(config, "SpawnIslandLock.draft-Island.txt"), Path.Combine(config, "SpawnIslandLock.world-1.txt"), Path.Combine(config, "SpawnIslandLock.active-1.txt"),
                Path.Combine(config, "SpawnIslandLock Area Editor.html"), Path.Combine(root, "BepInEx", "SpawnIslandLock", "notes.txt") };
            Directory.CreateDirectory(Path.Combine(config, "SpawnIslandLock", "retained"));
            Directory.CreateDirectory(Path.Combine(root, "BepInEx", "SpawnIslandLock"));
            File.WriteAllText(Path.Combine(config, "SpawnIslandLock", "retained", "host2-Ann.txt"), "items");
            foreach (string file in old) File.WriteAllText(file, "old");
            // The old cfg holds an EditorPort key and a Draft section, and lacks
            // RequireValidBoundary.
            File.WriteAllText(Path.Combine(config, "renritix.spawnislandlock.cfg"), "[Area]\nEditorPort = 29460\nEnabled = false\n[Draft]\nCells = 12\n");
            DedicatedServer server = DedicatedServer.Start(root, "Island", false);
            try
            {
                Assert.Equal("items", File.ReadAllText(Path.Combine(config, "BraleRex", "retained-items", "host2-Ann.txt")));
                Assert.False(Directory.Exists(Path.Combine(config, "SpawnIslandLock")));
                Assert.False(Directory.Exists(Path.Combine(root, "BepInEx", "SpawnIslandLock")));
                Assert.DoesNotContain(old, File.Exists);
                string cfg = File.ReadAllText(Path.Combine(config, "renritix.spawnislandlock.cfg"));
                Assert.DoesNotContain("Draft", cfg);
                Assert.DoesNotContain("EditorPort", cfg);
                Assert.Contains("RequireValidBoundary = True", cfg);
            }
            finally
            {
                server.Stop();
                Directory.Delete(root, true);
            }
        }
    }
}
