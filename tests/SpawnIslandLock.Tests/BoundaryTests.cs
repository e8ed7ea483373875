/*
 * Tests the area boundary the plugin enforces on players and draws for clients, and the cell
 * helpers behind it. Limit writes an 11 by 11 cell limit layer for the host's world before the
 * host runs. Teleports records when a player is sent back to spawn. The enforcement tests advance
 * host time and watch teleports, peer lists and log lines. The curtain test alternates one server
 * frame and one client frame in a single process by swapping the game's static instances. The last
 * two tests call Boundary.Contains and the private ParseArea directly.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class BoundaryTests
    {
        /// <summary>
        /// Writes the world's areas file with a limit layer of cells -5..5 on both axes (-40 m to
        /// 48 m), which holds the spawn.
        /// </summary>
        internal static void Limit(TestHost host)
        {
            // The same path Areas.File builds, with the world uid read from host.Net.
            string folder = Path.Combine(host.ConfigFolder, "BraleRex");
            Directory.CreateDirectory(folder);
            string rows = "";
            // Each row from -5 to 5 gets the run -5-5, 121 cells in all.
            for (int z = -5; z <= 5; z++) rows += "r " + z + " -5-5\n";
            File.WriteAllText(Path.Combine(folder, "Island-" + host.Net.m_world.m_uid + ".areas"), "bralerex 1\narea limit Spawn island\n" + rows + "end\n");
        }

        /// <summary>
        /// The times at which the player was sent to 2 m above the spawn.
        /// </summary>
        internal static List<float> Teleports(TestHost host, TestHost.Player player)
        {
            var times = new List<float>();
            player.Routed.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", (sender, at, rotation, distant) =>
            {
                // Every teleport must target 2 m above the spawn; the recorded time is the host
                // clock when the RPC arrives.
                Assert.Equal(DedicatedServer.Spawn + Vector3.up * 2f, at);
                times.Add(host.Now);
            });
            return times;
        }

        private static int Count(string text, string part)
        {
            // Splitting on the part yields one more piece than there are non-overlapping matches.
            return text.Split(new[] { part }, StringSplitOptions.None).Length - 1;
        }

        [Fact]
        public void PlayersOutsideAreSentBackThenDisconnectedAndInvalidCharactersAfter45Seconds()
        {
            using (var host = new TestHost(TestHost.Enforced))
            {
                Limit(host);
                var inside = new Vector3(0f, 50f, 0f);
                var stays = host.AddPlayer(2, inside);
                var returns = host.AddPlayer(3, inside);
                var missing = host.AddPlayer(4, inside);
                // Players 4, 5 and 6 are invalid in three ways: no character id, a character owned
                // by another peer (9), and a character of the Boar prefab.
                missing.Peer.m_characterID = ZDOID.None;
                host.AddPlayer(5, inside).Character.SetOwner(9);
                host.AddPlayer(6, inside).Character.SetPrefab("Boar".GetStableHashCode());
                var stayed = Teleports(host, stays);
                var returned = Teleports(host, returns);
                host.Run(2f);
                Assert.Contains("Area boundary active.", host.Log);
                // The times below are measured from here, after the boundary is active.
                float start = host.Now;
                stays.MoveTo(new Vector3(200f, 40f, 0f));
                returns.MoveTo(new Vector3(0f, 40f, -300f));
                host.Run(5f);
                returns.MoveTo(inside);
                host.Run(14.5f);
                // The player outside is sent back 0.25 s after leaving and every 3 s after that,
                // seven times by 18.25 s.
                Assert.Equal(new[] { 0.25f, 3.25f, 6.25f, 9.25f, 12.25f, 15.25f, 18.25f }, stayed.Select(t => t - start));
                // Moving back inside at 5 s stops the teleports after the second one.
                Assert.Equal(new[] { 0.25f, 3.25f }, returned.Select(t => t - start));
                Assert.Equal(5, host.Net.GetPeers().Count);
                host.Run(1f);
                // Player 2 is dropped between 19.5 s and 20.5 s outside, while the invalid players
                // are still connected.
                Assert.Equal(new long[] { 3, 4, 5, 6 }, host.Net.GetPeers().Select(p => p.m_uid));
                Assert.Contains("Player disconnected after remaining outside the boundary.", host.Log);
                // The invalid players joined at host time 0. They are still there at 44.5 s and
                // gone by 46.5 s, with one log line each.
                host.Run(22f);
                Assert.Equal(4, host.Net.GetPeers().Count);
                host.Run(2f);
                Assert.Equal(new long[] { 3 }, host.Net.GetPeers().Select(p => p.m_uid));
                Assert.Equal(3, Count(host.Log, "Player disconnected because the server could not validate their character."));
            }
        }

        [Fact]
        public void WithoutAValidBoundaryReadyPlayersAreRejectedAndAWrongWorldIsLogged()
        {
            const string invalid = "The enabled boundary is invalid. Players will be disconnected until it is fixed.";
            using (var host = new TestHost(TestHost.Enforced))
            {
                host.AddPlayer(2, Vector3.zero);
                host.Run(0.5f);
                // With the boundary enabled but nothing valid to enforce, each joining player is
                // dropped, yet the invalid message is logged only once.
                Assert.Empty(host.Net.GetPeers());
                host.AddPlayer(3, Vector3.zero);
                host.Run(0.5f);
                Assert.Empty(host.Net.GetPeers());
                Assert.Equal(1, Count(host.Log, invalid));
            }
            using (var host = new TestHost(TestHost.Enforced))
            {
                File.WriteAllText(Path.Combine(host.ConfigFolder, "SpawnIslandLock.area.txt"), "0\n0\n0,0\n");
                ZoneSystem.instance.m_locationInstances.Clear();
                host.AddPlayer(2, Vector3.zero);
                // With the old file as the only area and the location list cleared, the player
                // stays through 89 s and is dropped by 90.5 s, with one invalid message.
                host.Run(89f);
                Assert.Contains("Old area file found. Cells: 1.", host.Log);
                Assert.Single(host.Net.GetPeers());
                host.Run(1.5f);
                Assert.Empty(host.Net.GetPeers());
                Assert.Equal(1, Count(host.Log, invalid));
            }
            // World.Name names another world, so the boundary is not applied: a player far outside
            // stays connected and the mismatch is logged once.
            using (var host = new TestHost("[World]\nName = Other\n[Area]\nEnabled = true\n"))
            {
                Limit(host);
                host.AddPlayer(2, new Vector3(200f, 40f, 0f));
                host.Run(2f);
                Assert.Single(host.Net.GetPeers());
                Assert.Equal(1, Count(host.Log, "The enabled boundary does not apply: World.Name does not match the running world."));
            }
        }

        [Fact]
        public void ClientCurtainShowsTheNearbyEdgesFadedByDistanceUntilThePluginIsTurnedOff()
        {
            using (var host = new TestHost(TestHost.Enforced))
            {
                Limit(host);
                var player = host.AddPlayer(2, new Vector3(40f, 50f, 0f));
                // A second ZNet acts as the client, joined to the server through the player's own
                // RPC endpoint.
                ZNet client = new GameObject("client").AddComponent<ZNet>();
                client.m_isServer = false;
                client.OnNewConnection(new ZNetPeer { m_rpc = player.Client, m_uid = DedicatedServer.SessionID, m_server = true });
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
                Plugin side = new GameObject("client plugin").AddComponent<Plugin>();
                SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
                var server = (Plugin)Chainloader.PluginInfos["renritix.spawnislandlock"].Instance;
                ZRoutedRpc serverRpc = ZRoutedRpc.instance;
                Player local = new GameObject("local").AddComponent<Player>();
                local.transform.position = new Vector3(50f, 50f, 0f);
                // Routed calls for the player are held in this list instead of being run, so the
                // frame below can run them under the client's statics.
                var received = player.Routed.m_held = new List<Action>();
                int answers = 0;
                // One server frame, then one client frame with the client's statics, in which the
                // client handles what the server sent it.
                Action frame = () =>
                {
                    ZNet.instance = host.Net;
                    ZRoutedRpc.instance = serverRpc;
                    // One plugin updates at a time: the client plugin is off while the host runs,
                    // and the server plugin is off during the client frame.
                    side.enabled = false;
                    host.Run(0.25f);
                    ZNet.instance = client;
                    ZRoutedRpc.instance = player.Routed;
                    Player.m_localPlayer = local;
                    // Each held call is one message the server sent to this player; answers counts
                    // them before they run.
                    answers += received.Count;
                    received.ForEach(call => call());
                    received.Clear();
                    side.enabled = true;
                    server.enabled = false;
                    MonoBehaviour.RunFrame();
                    server.enabled = true;
                };
                try
                {
                    // Eight frames, two seconds of host time, let the server send the boundary and
                    // the client build the curtain.
                    for (int i = 0; i < 8; i++) frame();
                    Mesh mesh = Traverse.Create(side).Field("curtain").Field("mesh").GetValue<Mesh>();
                    Vector3[] built = mesh.vertices;
                    Assert.NotEmpty(built);
                    // The curtain spans 6.5 m in height between the first vertices compared here,
                    // and every vertex lies within 56 m of the player at (40, 0) on the ground
                    // plane.
                    Assert.Equal(6.5f, built[2].y - built[0].y, 3);
                    Assert.All(built, v => Assert.InRange(new Vector2(v.x - 40f, v.z).magnitude, 0f, 56f));
                    for (int i = 0; i < built.Length; i += 2)
                    {
                        float distance = new Vector2(built[i].x - 50f, built[i].z).magnitude;
                        // Alpha fades with distance from the local player at (50, 0): full up to
                        // 10 m, zero from 36 m and linear in between, so 23 m gives (36 - 23) / 26
                        // = 0.5. It is read on the vertex after each even one.
                        Assert.Equal(distance <= 10f ? 1f : distance >= 36f ? 0f : (36f - distance) / 26f, mesh.colors[i + 1].a, 3);
                    }
                    Assert.Contains(mesh.colors, c => c.a == 1f);
                    Assert.Contains(mesh.colors, c => c.a == 0f);
                    // More frames without movement bring no new message, because the server sends
                    // the boundary once.
                    for (int i = 0; i < 8; i++) frame();
                    Assert.Equal(1, answers);
                    // Moving the player makes the server send a second message, and the client
                    // rebuilds the mesh.
                    player.MoveTo(new Vector3(0f, 50f, 40f));
                    for (int i = 0; i < 4; i++) frame();
                    Assert.Equal(2, answers);
                    Assert.NotEqual(built, mesh.vertices);
                    // The plugin is turned off through the config. Frames run until the log shows
                    // it, for at most 5 s of wall clock, and one more frame lets the client clear
                    // the curtain.
                    SwitchTests.Edit(host, "General", "Enabled", "false");
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    while (!host.Log.Contains("turned off") && clock.ElapsedMilliseconds < 5000) frame();
                    frame();
                    Assert.Empty(mesh.vertices);
                    Assert.False(Traverse.Create(side).Field("curtain").Field("curtain").GetValue<GameObject>().activeSelf);
                }
                finally
                {
                    // Puts the server statics back whatever happened, so later code sees the
                    // host's ZNet and routed RPC.
                    ZNet.instance = host.Net;
                    ZRoutedRpc.instance = serverRpc;
                    Player.m_localPlayer = null;
                    UnityEngine.Object.Destroy(side.gameObject);
                    UnityEngine.Object.Destroy(client.gameObject);
                }
            }
        }

        [Fact]
        public void ContainsKeepsAOneCellMarginRoundsEdgesToEvenAndRejectsNaNAndFarPoints()
        {
            var one = new HashSet<long> { Boundary.Key(1, -1) };
            // Cells 0 to 2 and -2 to 0 count; points halfway between cells round to the even one.
            Assert.True(Boundary.Contains(one, 0f, 0f, 20f, 4f));
            Assert.True(Boundary.Contains(one, 0f, 0f, -4f, -20f));
            Assert.False(Boundary.Contains(one, 0f, 0f, 28f, -8f));
            // -4.1 / 8 is just below -0.5 and rounds to -1, outside the margin.
            Assert.False(Boundary.Contains(one, 0f, 0f, -4.1f, -8f));
            // The point is measured from the first two arguments: -5 against -4 is 1 m off and
            // rounds to column 0.
            Assert.True(Boundary.Contains(one, -4f, 0f, -5f, -8f));
            // NaN and infinite coordinates are refused outright.
            Assert.False(Boundary.Contains(one, 0f, 0f, float.NaN, -8f));
            Assert.False(Boundary.Contains(one, 0f, 0f, 8f, float.PositiveInfinity));
            var far = new HashSet<long> { Boundary.Key(1252, 0) };
            // Both points fall in the stored cell, yet 10016.5 m is refused, so a distance limit
            // applies besides the cells.
            Assert.True(Boundary.Contains(far, 0f, 0f, 10016f, 0f));
            Assert.False(Boundary.Contains(far, 0f, 0f, 10016.5f, 0f));
        }

        private static HashSet<long> Parse(string text)
        {
            // ParseArea is private, so it is called by reflection, and the wrapped exception is
            // rethrown so the asserts see the parser's own exception type.
            var parse = AccessTools.Method(typeof(Plugin), "ParseArea");
            try { return (HashSet<long>)parse.Invoke(null, new object[] { new StringReader(text), 0f, 0f }); }
            catch (System.Reflection.TargetInvocationException e) { throw e.InnerException; }
        }

        [Fact]
        public void OldAreaFileTakesRawKeysAndPairsWithinBoundsWithoutDuplicates()
        {
            // After the two header numbers, lines may hold raw keys or x,z pairs, and blank lines
            // are skipped. Here the header values do not shift the cells.
            Assert.Equal(new[] { Boundary.Key(3, -2), Boundary.Key(-1250, 1250), Boundary.Key(0, -1) },
                Parse("12000\n-40\n" + Boundary.Key(3, -2) + "\n\n-1250,1250\n" + Boundary.Key(0, -1) + "\n"));
            // Pairs past 1250 on either axis, a raw key for such a cell, and a cell given twice
            // all throw InvalidDataException.
            foreach (string wrong in new[] { "1251,0", "0,-1251", Boundary.Key(0, 1251).ToString(), "3,-2\n" + Boundary.Key(3, -2) })
                Assert.Throws<InvalidDataException>(() => Parse("0\n0\n" + wrong + "\n"));
            // A first header number of 12000 is accepted and 12001 is not.
            Assert.Throws<InvalidDataException>(() => Parse("12001\n0\n0,0\n"));
            // A header without cells, empty text and a pair with the wrong separator each fail,
            // the last as a FormatException.
            Assert.Throws<InvalidDataException>(() => Parse("0\n0\n\n"));
            Assert.ThrowsAny<ArgumentException>(() => Parse(""));
            Assert.Throws<FormatException>(() => Parse("0\n0\n1;2\n"));
        }
    }
}
