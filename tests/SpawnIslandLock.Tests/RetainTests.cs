/*
 * Tests the rule that keeps items which cannot go through portals on the server while a player is
 * outside the area, and hands them back later. Server and client use the SpawnIslandLock.Retain*
 * RPCs. The client says hello, the server sends a request with a token, the client answers with a
 * saved inventory package, and the server acks it. On return the server sends the items and waits
 * for a returned confirmation. Each kept batch is one line in a retained-items file under the
 * host's config folder; the file is renamed with a .returned- suffix once handed back. With the
 * rule on, peers that never say hello or never answer a request are disconnected.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class RetainTests
    {
        /// <summary>
        /// Area rules plus RetainNonTeleportable. Host uses this set unless given another.
        /// </summary>
        private const string Rules = TestHost.Enforced + "[Rules]\nRetainNonTeleportable = true\n";
        private static readonly Vector3 Outside = new Vector3(300f, 50f, 0f);

        /// <summary>
        /// A host whose boundary, an old area file, is a square of 21 x 21 cells around the origin.
        /// </summary>
        private static TestHost Host(string config = Rules)
        {
            var host = new TestHost(config);
            // Two leading "0" lines, then one "x,z" line per cell from -10 to 10 on both axes: 441
            // cells.
            var lines = new List<string> { "0", "0" };
            for (int x = -10; x <= 10; x++)
                for (int z = -10; z <= 10; z++)
                    lines.Add(x + "," + z);
            File.WriteAllLines(Path.Combine(host.ConfigFolder, "SpawnIslandLock.area.txt"), lines);
            return host;
        }

        private static ItemDrop.ItemData Item(string name, bool teleportable, bool equipped = false)
        {
            // Only name, teleportable and equipped are set, since these are what the tests vary.
            return new ItemDrop.ItemData { m_shared = new ItemDrop.SharedData { m_name = name, m_teleportable = teleportable }, m_equipped = equipped };
        }

        private static string[] Names(Inventory inventory)
        {
            return inventory.GetAllItems().Select(i => i.m_shared.m_name).ToArray();
        }

        /// <summary>
        /// The character of client 2 at the origin, owned by it, as the server's peer knows it.
        /// </summary>
        private static ZDO Character(GameClient client)
        {
            ZDO character = ZDOMan.instance.CreateNewZDO(Vector3.zero, "Player".GetStableHashCode());
            character.SetOwner(2);
            // Tying the ZDO to the server peer's character ID lets the server follow client 2 as
            // the tests move it with SetPosition.
            client.Peer(2).m_characterID = character.m_uid;
            return character;
        }

        [Fact]
        public void RetainNonTeleportableKeepsItemsOnTheServerBeforeSendingBackAndReturnsThem()
        {
            using (TestHost host = Host())
            using (var client = new GameClient(host, 2))
            {
                Inventory inventory = client.Local.GetInventory();
                // Wood can travel. CopperOre and Tin cannot. Bronze cannot either but is equipped.
                foreach (ItemDrop.ItemData item in new[] { Item("Wood", true), Item("CopperOre", false), Item("Tin", false), Item("Bronze", false, true) })
                    inventory.AddItem(item);
                ZDO character = Character(client);
                var teleports = new List<float>();
                // Records each time the server sends client 2 back.
                client.Routed.Register<Vector3, Quaternion, bool>("RPC_TeleportPlayer", (sender, to, rotation, distant) => teleports.Add(host.Now));
                TestHost.Player bare = host.AddPlayer(5, DedicatedServer.Spawn);
                TestHost.Player silent = host.AddPlayer(6, DedicatedServer.Spawn);
                var requests = new List<int>();
                // Player 6 records each request token but never answers with RetainData.
                silent.Client.Register<int>("SpawnIslandLock.RetainRequest", (r, token) => requests.Add(token));
                client.Run(1f);
                // Player 6 says hello so it is not dropped for a missing hello. Player 5 never
                // says it.
                silent.Client.Invoke("SpawnIslandLock.RetainHello");

                character.SetPosition(Outside);
                silent.MoveTo(Outside);
                client.Run(1f);
                string file = Path.Combine(host.ConfigFolder, "BraleRex", "retained-items", "client2-Client_2.txt");
                Assert.Single(File.ReadAllLines(file));
                Assert.Contains("Kept 2 item stack(s) that cannot travel for Client 2.", host.Log);
                // Equipped Bronze stays with Wood; only the two unequipped stacks that cannot
                // travel are kept.
                Assert.Equal(new[] { "Wood", "Bronze" }, Names(inventory));
                Assert.Equal("Items that cannot go through portals were kept on the server", client.Local.m_lastMessage);
                Assert.Single(teleports);
                // Back inside, so later runs do not send client 2 out again.
                character.SetPosition(Vector3.zero);
                Assert.Single(requests);

                // Player 6's request is still open, so within these 10 s it is dropped with the
                // could-not-keep message.
                client.Run(10f);
                Assert.Null(client.Peer(6));
                Assert.Contains("Player disconnected: items that cannot travel could not be kept before sending them back.", host.Log);
                // Player 5, which never said hello, is dropped within the further 20 s, and its
                // log line appears only once.
                client.Run(20f);
                Assert.Null(client.Peer(5));
                Assert.Equal(1, RuleTests.Count(host.Log, "Client disconnected: this version of Spawn Island Lock is required to keep items that cannot travel."));

                while (inventory.GetAllItems().Count < 31) inventory.AddItem(Item("Stone", true));
                // With the inventory filled to 31 stacks, only one of the two kept stacks fits on
                // return. The test expects CopperOre to be added and Tin to be dropped into the
                // world.
                RuleTests.Off("retain");
                client.Run(1f);
                Assert.False(File.Exists(file));
                // A handed-back file is renamed, not deleted, with a suffix after .returned-.
                Assert.Single(Directory.GetFiles(Path.GetDirectoryName(file), "client2-Client_2.txt.returned-*"));
                Assert.Equal("CopperOre", inventory.GetAllItems().Last().m_shared.m_name);
                Assert.Equal("Tin", ItemDrop.s_instances.Last().m_itemData.m_shared.m_name);
                Assert.Equal("Your kept items were returned", client.Local.m_lastMessage);
                Assert.NotNull(client.Peer(2));
            }
        }

        [Fact]
        public void ClientsWithThePluginStayWhenTheRuleIsSwitchedOnAfterTheyJoinedAndOthersAreDisconnected()
        {
            using (TestHost host = Host(TestHost.Enforced))
            using (var client = new GameClient(host, 2))
            {
                Character(client);
                TestHost.Player bare = host.AddPlayer(5, DedicatedServer.Spawn);
                // The client's first frame, and its first hello, come before the server's.
                client.ClientFrame();
                // The rule is still off here, so player 5's missing hello does not count yet.
                client.Run(65f);
                // Switches the rule on the way the area editor saves it. The test requires Write
                // to return null.
                Assert.Null(BraleRex.Options.Write("limit", "item retain|retain|switch|1"));
                // Player 5 is dropped, while client 2's hello from before the switch still counts.
                client.Run(31f);
                Assert.Null(client.Peer(5));
                Assert.NotNull(client.Peer(2));
                Assert.Equal(1, RuleTests.Count(host.Log, "Client disconnected: this version of Spawn Island Lock is required to keep items that cannot travel."));
            }
        }

        [Fact]
        public void ItemsKeptRightBeforeTheRuleIsSwitchedOffAreReturnedOnce()
        {
            using (TestHost host = Host())
            using (var client = new GameClient(host, 2))
            {
                Inventory inventory = client.Local.GetInventory();
                inventory.AddItem(Item("CopperOre", false));
                ZDO character = Character(client);
                client.Run(1f);
                character.SetPosition(Outside);
                client.Run(1f);
                // With the rule on, leaving the area takes the only stack.
                Assert.Empty(inventory.GetAllItems());

                character.SetPosition(Vector3.zero);
                // Switched off with the player back inside, the stack must come back once. One
                // file and one log line are left.
                RuleTests.Off("retain");
                client.Run(12f);
                Assert.Equal(new[] { "CopperOre" }, Names(inventory));
                Assert.Single(Directory.GetFiles(Path.Combine(host.ConfigFolder, "BraleRex", "retained-items")));
                Assert.Equal(1, RuleTests.Count(host.Log, "Kept items returned to Client 2."));
            }
        }

        [Fact]
        public void AnOpenRequestIsAnsweredBeforeItemsAreReturnedAndAnOpenReturnIsConfirmedBeforeTheNextRequest()
        {
            using (TestHost host = Host())
            {
                TestHost.Player player = host.AddPlayer(5, DedicatedServer.Spawn);
                var requests = new List<int>();
                var acks = new List<bool>();
                var returns = new List<int>();
                player.Client.Register<int>("SpawnIslandLock.RetainRequest", (r, token) => requests.Add(token));
                player.Client.Register<int, bool>("SpawnIslandLock.RetainAck", (r, token, saved) => acks.Add(saved));
                player.Client.Register<int, ZPackage>("SpawnIslandLock.RetainReturn", (r, token, items) => returns.Add(token));
                host.Run(0.5f);
                player.Client.Invoke("SpawnIslandLock.RetainHello");
                player.MoveTo(Outside);
                host.Run(0.5f);
                // Answers the first request with a package holding one CopperOre stack.
                player.Client.Invoke("SpawnIslandLock.RetainData", requests[0], new ZPackage(Saved(Item("CopperOre", false))));
                player.MoveTo(DedicatedServer.Spawn);
                host.Run(0.5f);
                // Leaving again opens a second request, requests[1].
                player.MoveTo(Outside);
                host.Run(0.5f);

                // The rule goes off while the second request is open: its answer is still saved.
                RuleTests.Off("retain");
                host.Run(0.5f);
                player.Client.Invoke("SpawnIslandLock.RetainData", requests[1], new ZPackage(Saved(Item("Tin", false))));
                Assert.Equal(new[] { true, true }, acks);
                string file = Path.Combine(host.ConfigFolder, "BraleRex", "retained-items", "host5-Player_5.txt");
                // Both answers were acked as saved, and each wrote its own line.
                Assert.Equal(2, File.ReadAllLines(file).Length);
                player.MoveTo(DedicatedServer.Spawn);
                // With the rule off and the player inside, the return is sent within 10.5 s.
                host.Run(10.5f);
                Assert.NotEmpty(returns);

                // The rule comes back on before the client confirmed the return: the server waits
                // for that confirmation, then asks again.
                Assert.Null(BraleRex.Options.Write("limit", "item retain|retain|switch|1"));
                player.MoveTo(Outside);
                host.Run(1f);
                Assert.NotNull(host.Net.GetPeers().FirstOrDefault(p => p.m_uid == 5));
                // Outside again with the rule on, the server neither drops the player nor sends a
                // third request while the return is unconfirmed.
                Assert.Equal(2, requests.Count);
                // Confirms using the last return's token. Afterwards the file is gone and the
                // third request goes out.
                player.Client.Invoke("SpawnIslandLock.RetainReturned", returns.Last());
                host.Run(0.5f);
                Assert.False(File.Exists(file));
                Assert.Equal(3, requests.Count);
            }
        }

        private static byte[] Saved(params ItemDrop.ItemData[] items)
        {
            // Saves the items into an 8 by 4 inventory and returns the bytes, in the form the
            // client sends with RetainData.
            var inventory = new Inventory("Saved", null, 8, 4);
            foreach (ItemDrop.ItemData item in items) inventory.AddItem(item);
            var package = new ZPackage();
            inventory.Save(package);
            return package.GetArray();
        }

        [Fact]
        public void KeptItemsGoToAFileKeyedByHostAndPlayerAndOnlyCountedStacksAreWritten()
        {
            using (TestHost host = Host())
            {
                TestHost.Player player = host.AddPlayer(5, DedicatedServer.Spawn);
                // The name and socket host contain characters the file name must not keep.
                player.Peer.m_playerName = "Ann Lee/..";
                player.Peer.m_socket = new ZSocket("a.b");
                // Replies in order: two stacks that cannot travel, an empty inventory, then a bare
                // two-byte package.
                var replies = new Queue<byte[]>(new[] { Saved(Item("CopperOre", false), Item("Tin", false)), Saved(), new byte[] { 1, 0 } });
                var acks = new List<bool>();
                // Answers each request at once on the same RPC, passing its token back.
                player.Client.Register<int>("SpawnIslandLock.RetainRequest", (r, token) => r.Invoke("SpawnIslandLock.RetainData", token, new ZPackage(replies.Dequeue())));
                player.Client.Register<int, bool>("SpawnIslandLock.RetainAck", (r, token, saved) => acks.Add(saved));
                host.Run(0.5f);
                player.Client.Invoke("SpawnIslandLock.RetainHello");
                for (int i = 0; i < 3; i++)
                {
                    player.MoveTo(Outside);
                    host.Run(0.5f);
                    player.MoveTo(DedicatedServer.Spawn);
                    host.Run(0.5f);
                }
                // All three answers are acked, but only the first one, which has stacks, writes a
                // line and a log entry.
                Assert.Equal(new[] { true, true, true }, acks);
                // Space, slash and dots become underscores, so "a.b" and "Ann Lee/.." give
                // a_b-Ann_Lee___.txt.
                Assert.Single(File.ReadAllLines(Path.Combine(host.ConfigFolder, "BraleRex", "retained-items", "a_b-Ann_Lee___.txt")));
                Assert.Equal(1, RuleTests.Count(host.Log, "Kept "));
                Assert.Contains("Kept 2 item stack(s) that cannot travel for Ann Lee/...", host.Log);
            }
        }
    }
}
