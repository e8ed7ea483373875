/*
 * Exercises the biome cap on a host and on a client that both run the plugin. The host sends each
 * client a policy of two integers. The client acknowledges the policies it accepts and then blocks
 * pickups, picking, pickaxe hits and chest opening in biomes above the cap. The helpers build bare
 * game objects at fixed points and report whether the action took effect. The second test sends
 * policies by hand to check which ones the client takes.
 */
using System.Collections.Generic;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class BiomeTests
    {
        /// <summary>
        /// RPC carrying a policy as two integers, rules and rank.
        /// </summary>
        private const string Policy = "SpawnIslandLock.Biomes.040";
        /// <summary>
        /// Points the test world places in different biomes; Forest and Swamp lie above the Meadows
        /// cap, and the Ocean point is not blocked.
        /// </summary>
        private static readonly Vector3 Meadows = new Vector3(10f, 0f, 10f);
        private static readonly Vector3 Forest = new Vector3(300f, 0f, 0f);
        private static readonly Vector3 Swamp = new Vector3(0f, 0f, 600f);
        private static readonly Vector3 Ocean = new Vector3(900f, 0f, 0f);

        private static bool PickUp(Player player, Vector3 at)
        {
            ItemDrop drop = RuleTests.Make<ItemDrop>(at);
            return player.Pickup(drop.gameObject);
        }

        private static bool Mined<T>(Vector3 at, Skills.SkillType skill, string method = "RPC_Damage", params object[] more) where T : Component
        {
            T rock = RuleTests.Make<T>(at);
            // Sender 2 and a hit of 10 damage with the given skill; extra arguments follow for
            // RPCs such as RPC_Hit that take more.
            var args = new List<object> { 2L, new HitData { m_skill = skill, m_damage = new HitData.DamageTypes { m_damage = 10f } } };
            args.AddRange(more);
            RuleTests.Call(rock, method, args.ToArray());
            // Health is read by reflection; the hit counts as landed only when health fell below
            // 100.
            return (float)rock.GetType().GetField("m_health").GetValue(rock) < 100f;
        }

        private static Container Chest(Vector3 at)
        {
            Container chest = RuleTests.Make<Container>(at);
            // The chest gets a ZNetView with a new ZDO, so its open RPC has an object to work on.
            chest.gameObject.AddComponent<ZNetView>().m_zdo = ZDOMan.instance.CreateNewZDO(at, 0);
            return chest;
        }

        [Fact]
        public void BiomeRulesReachPluginClientsAndBlockTheirActionsAboveTheCap()
        {
            using (var host = new TestHost(RuleTests.World + "[Biomes]\nMaxBiome = Meadows\nBlockDrops = true\nBlockMining = true\nBlockChests = true\n"))
            using (var client = new GameClient(host, 2))
            {
                // This player connects without the plugin. It must get an ErrorVersion error and
                // be dropped, leaving only the plugin client 2.
                TestHost.Player bare = host.AddPlayer(5, DedicatedServer.Spawn);
                int error = -1;
                bare.Client.Register<int>("Error", (r, status) => error = status);
                var answers = new List<bool>();
                client.Routed.Register<bool>("RPC_OpenResponse", (sender, granted) => answers.Add(granted));
                // 31 seconds give the host time to drop the bare player, and the log line must
                // appear exactly once.
                client.Run(31f);
                Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
                Assert.Null(client.Peer(5));
                Assert.NotNull(client.Peer(2));
                Assert.Equal(1, RuleTests.Count(host.Log, "Client disconnected: Spawn Island Lock is required for biome restrictions."));

                Player player = client.Local;
                Assert.False(PickUp(player, Forest));
                Assert.True(PickUp(player, Meadows));
                // Meadows is at the cap and the Ocean point is not blocked, so both pickups
                // succeed.
                Assert.True(PickUp(player, Ocean));
                Assert.False(RuleTests.Make<ItemDrop>(Swamp).CanPickup());
                Assert.False(RuleTests.Make<Pickable>(Forest).Interact(player, false, false));
                Pickable pickable = RuleTests.Make<Pickable>(Forest);
                RuleTests.Call(pickable, "RPC_Pick", 2L, 0);
                Assert.False(pickable.m_picked);
                Assert.False(Mined<MineRock5>(Forest, Skills.SkillType.Pickaxes));
                Assert.False(Mined<MineRock>(Forest, Skills.SkillType.Pickaxes, "RPC_Hit", 0));
                Assert.False(Mined<Destructible>(Forest, Skills.SkillType.Pickaxes));
                // Only pickaxe hits count as mining: a sword hit on the same Destructible in the
                // Forest still lands.
                Assert.True(Mined<Destructible>(Forest, Skills.SkillType.Swords));
                Assert.True(Mined<MineRock5>(Meadows, Skills.SkillType.Pickaxes));
                Assert.False(Chest(Forest).Interact(player, false, false));
                // The routed open requests are answered false for the Forest chest and true for
                // the Meadows one, in that order.
                RuleTests.Call(Chest(Forest), "RPC_RequestOpen", 2L, 2L);
                RuleTests.Call(Chest(Meadows), "RPC_RequestOpen", 2L, 2L);
                Assert.Equal(new[] { false, true }, answers);

                TestHost.Player late = host.AddPlayer(6, DedicatedServer.Spawn);
                var policies = new List<string>();
                // A player who joins later receives the current policy. After the plugin is
                // switched off, clients get 7/7 and then 0/0, which lifts the blocks.
                late.Client.Register<int, int>(Policy, (r, rules, rank) => policies.Add(rules + "/" + rank));
                client.Run(1f);
                Assert.Equal(new[] { "7/0" }, policies);
                RuleTests.Off("enabled");
                client.Run(1f);
                Assert.Equal(new[] { "7/0", "7/7", "0/0" }, policies);
                Assert.True(PickUp(player, Forest));
                Assert.True(Chest(Forest).Interact(player, false, false));
            }
        }

        [Fact]
        public void AClientTakesOnlyAKnownPolicyFromItsCurrentServer()
        {
            using (var host = new TestHost())
            using (var client = new GameClient(host, 2))
            {
                client.Run(0.5f);
                var acks = new List<string>();
                ZRpc server = client.Peer(2).m_rpc;
                // Acknowledgements come back on this server connection as rules/rank pairs, one
                // for each accepted policy.
                server.Register<int, int>("SpawnIslandLock.BiomesAck.040", (r, rules, rank) => acks.Add(rules + "/" + rank));
                server.Invoke(Policy, 1, 0);
                Assert.False(PickUp(client.Local, Forest));
                // Rules 8, rank 8 and, below, rank -1 are ignored without an acknowledgement, so
                // the earlier 1/0 policy stays.
                server.Invoke(Policy, 8, 0);
                server.Invoke(Policy, 1, 8);
                Assert.False(PickUp(client.Local, Forest));
                server.Invoke(Policy, 1, -1);
                Assert.True(PickUp(client.Local, Meadows));
                // Rank 1 lets the Forest through but still blocks the Swamp.
                server.Invoke(Policy, 1, 1);
                Assert.True(PickUp(client.Local, Forest));
                Assert.False(PickUp(client.Local, Swamp));
                Assert.Equal(new[] { "1/0", "1/1" }, acks);

                // After the client reconnects to peer 3, policies from the old server are ignored.
                // Peer 3's policies apply, and their acknowledgements go to peer 3's connection,
                // so the list here does not change.
                client.Reconnect(3);
                client.Run(0.25f);
                server.Invoke(Policy, 1, 0);
                Assert.True(PickUp(client.Local, Forest));
                client.Peer(3).m_rpc.Invoke(Policy, 1, 0);
                Assert.False(PickUp(client.Local, Forest));
                // Rules 0 turns the cap off again.
                client.Peer(3).m_rpc.Invoke(Policy, 0, 0);
                Assert.True(PickUp(client.Local, Forest));
                Assert.Equal(new[] { "1/0", "1/1" }, acks);
            }
        }
    }
}
