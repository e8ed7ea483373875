/*
 * Enforces a biome cap on pickups, mining and containers, and keeps every client on the same
 * rules. On the server, Tick copies the configured cap and rule mask into shared static fields.
 * CheckClients then pushes them to each ready peer and disconnects any peer that does not echo
 * them back within 30 seconds. On a client, ReceivePolicy stores the server's policy in those
 * fields and acknowledges it. The Harmony prefixes added by Install read the fields and skip the
 * game's method when the target stands in a biome above the cap.
 */
using System;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SpawnIslandLock
{
    internal sealed class BiomeRules
    {
        private const string PolicyRpc = "SpawnIslandLock.Biomes.040";
        private const string AckRpc = "SpawnIslandLock.BiomesAck.040";
        private const int Drops = 1, Mining = 2, Chests = 4;
        private const float ClientTimeout = 30f;
        /// <summary>
        /// These are static so the static Harmony prefixes can read them; Tick sets them on the
        /// server and ReceivePolicy sets them on a client.
        /// </summary>
        private static int activeRules, maxRank;
        private readonly int serverRules, serverRank;
        private readonly ManualLogSource log;
        /// <summary>
        /// A biome's index here is its rank; biomes missing from the array, except Ocean, always
        /// count as above the cap.
        /// </summary>
        private static readonly Heightmap.Biome[] Progression =
        {
            Heightmap.Biome.Meadows, Heightmap.Biome.BlackForest, Heightmap.Biome.Swamp,
            Heightmap.Biome.Mountain, Heightmap.Biome.Plains, Heightmap.Biome.Mistlands,
            Heightmap.Biome.AshLands, Heightmap.Biome.DeepNorth
        };
        private ZNet session;
        private ZRpc server;
        private float checkAt;
        private bool announced;
        private sealed class Client { public float Joined, SendAt; public bool Confirmed; }
        private readonly Dictionary<ZRpc, Client> clients = new Dictionary<ZRpc, Client>();
        internal BiomeRules(ConfigFile config, ManualLogSource log)
        {
            this.log = log;
            if (config == null) return;
            Heightmap.Biome configured = config.Bind("Biomes", "MaxBiome", Heightmap.Biome.Meadows,
                "Highest allowed biome. Order: Meadows, BlackForest, Swamp, Mountain, Plains, Mistlands, AshLands, DeepNorth. Ocean is unrestricted. Restart to apply.").Value;
            serverRank = Array.IndexOf(Progression, configured);
            bool drops = config.Bind("Biomes", "BlockDrops", false,
                "Blocks manual pickup, auto-pickup, and harvesting above the biome cap.").Value;
            bool mining = config.Bind("Biomes", "BlockMining", false,
                "Blocks mining damage above the biome cap.").Value;
            bool chests = config.Bind("Biomes", "BlockChests", false,
                "Blocks opening and looting containers above the biome cap.").Value;
            // Returning here leaves serverRules at 0, so no rule is ever active and no handshake
            // runs.
            if (serverRank < 0) { log.LogError("Invalid MaxBiome. Biome restrictions are inactive."); return; }
            serverRules = (drops ? Drops : 0) | (mining ? Mining : 0) | (chests ? Chests : 0);
        }

        internal void Clear()
        {
            activeRules = 0;
            maxRank = 0;
            clients.Clear();
            server = null;
        }

        internal void Tick(ZNet net, bool configuredWorld)
        {
            // A new or vanished ZNet starts over: all tracking and static rules are dropped and
            // the client check is due at once.
            if (!ReferenceEquals(session, net)) { Clear(); session = net; checkAt = 0f; }
            if (net == null) return;
            if (net.IsServer())
            {
                activeRules = configuredWorld ? serverRules : 0;
                maxRank = serverRank;
                // While rules are active, clients are checked every half second; returning here
                // keeps the switch-off branch below from running.
                if (activeRules != 0 && Time.unscaledTime >= checkAt)
                { checkAt = Time.unscaledTime + 0.5f; CheckClients(net); announced = true; return; }
                // When rules turn off after having been announced, each ready peer is sent the
                // configured mask with the highest rank and then a zero mask, which leaves a
                // client with no active rules; tracking is then reset.
                if (activeRules == 0 && announced)
                {
                    announced = false;
                    foreach (ZNetPeer peer in new List<ZNetPeer>(net.GetPeers()))
                        if (peer.IsReady() && peer.m_rpc != null)
                        {
                            if (serverRules != 0) peer.m_rpc.Invoke(PolicyRpc, serverRules, Progression.Length - 1);
                            peer.m_rpc.Invoke(PolicyRpc, 0, serverRank);
                        }
                    clients.Clear();
                }
                return;
            }
            // A client binds the policy handler to its current server connection; a new connection
            // resets the rules to 0 until a policy arrives.
            ZNetPeer serverPeer = net.GetServerPeer();
            ZRpc rpc = serverPeer == null ? null : serverPeer.m_rpc;
            if (!ReferenceEquals(server, rpc))
            { activeRules = 0; server = rpc; if (rpc != null) rpc.Register<int, int>(PolicyRpc, ReceivePolicy); }
        }

        private void ReceivePolicy(ZRpc rpc, int rules, int rank)
        {
            if (ReferenceEquals(rpc, server) && rules == 0) { activeRules = 0; return; }
            // Anything from another connection, with unknown bits, or with a rank outside
            // Progression is ignored, so the previous rules stay.
            if (!ReferenceEquals(rpc, server) || rules < 0 || (rules & ~(Drops | Mining | Chests)) != 0
                || rank < 0 || rank >= Progression.Length) return;
            activeRules = rules; maxRank = rank; rpc.Invoke(AckRpc, rules, rank);
        }

        private void Confirm(ZRpc rpc, int rules, int rank)
        {
            Client client;
            // Only an echo equal to the server's own mask and rank, from a tracked peer, confirms
            // it; a mismatch leaves the peer to time out.
            if (rules == serverRules && rank == serverRank && clients.TryGetValue(rpc, out client)) client.Confirmed = true;
        }

        private void CheckClients(ZNet net)
        {
            float now = Time.unscaledTime;
            HashSet<ZRpc> present = new HashSet<ZRpc>();
            foreach (ZNetPeer peer in new List<ZNetPeer>(net.GetPeers()))
            {
                if (!peer.IsReady() || peer.m_rpc == null) continue;
                ZRpc rpc = peer.m_rpc;
                present.Add(rpc);
                Client client;
                if (!clients.TryGetValue(rpc, out client))
                { client = new Client { Joined = now }; clients.Add(rpc, client); rpc.Register<int, int>(AckRpc, Confirm); }
                if (client.Confirmed) continue;
                // An unconfirmed peer gets a version error and is disconnected after 30 seconds;
                // until then the policy is resent every 2 seconds.
                if (now - client.Joined >= ClientTimeout)
                {
                    clients.Remove(rpc);
                    log.LogWarning("Client disconnected: Spawn Island Lock is required for biome restrictions.");
                    rpc.Invoke("Error", (int)ZNet.ConnectionStatus.ErrorVersion);
                    net.Disconnect(peer);
                }
                else if (now >= client.SendAt)
                {
                    client.SendAt = now + 2f;
                    rpc.Invoke(PolicyRpc, activeRules, maxRank);
                }
            }
            // Tracking is dropped for peers no longer connected or ready, so a returning peer
            // starts a new timer.
            foreach (ZRpc rpc in new List<ZRpc>(clients.Keys)) if (!present.Contains(rpc)) clients.Remove(rpc);
        }

        internal void Install(Harmony harmony)
        {
            // Each prefix is looked up by name on this class; a Harmony prefix that returns false
            // skips the game's method, so a blocked call does nothing.
            Patch(harmony, typeof(Humanoid), "Pickup", "AllowPickup");
            Patch(harmony, typeof(ItemDrop), "CanPickup", "AllowDropInteraction");
            Patch(harmony, typeof(ItemDrop), "RequestOwn", "AllowDropInteraction");
            Patch(harmony, typeof(Pickable), "Interact", "AllowDropInteraction");
            Patch(harmony, typeof(Pickable), "RPC_Pick", "AllowDropInteraction");
            Patch(harmony, typeof(PickableItem), "Interact", "AllowDropInteraction");
            Patch(harmony, typeof(PickableItem), "RPC_Pick", "AllowDropInteraction");
            Patch(harmony, typeof(MineRock), "RPC_Hit", "AllowMining");
            Patch(harmony, typeof(MineRock5), "RPC_Damage", "AllowMining");
            Patch(harmony, typeof(Destructible), "RPC_Damage", "AllowPickaxeDamage");
            Patch(harmony, typeof(Container), "Interact", "AllowChest");
            Patch(harmony, typeof(Container), "TakeAll", "AllowChest");
            Patch(harmony, typeof(Container), "RPC_RequestOpen", "AllowChestRequest");
            Patch(harmony, typeof(Container), "RPC_RequestTakeAll", "AllowChestRequest");
            Patch(harmony, typeof(Container), "RPC_OpenResponse", "AllowChest");
            Patch(harmony, typeof(Container), "RPC_TakeAllResponse", "AllowChest");
        }

        private static void Patch(Harmony harmony, Type type, string name, string prefix)
        {
            harmony.Patch(AccessTools.Method(type, name), prefix: new HarmonyMethod(typeof(BiomeRules), prefix));
        }

        private static bool IsAboveCeiling(Heightmap.Biome biome, int ceiling)
        {
            // Ocean is never above the cap. With ceiling 2 (Swamp), Mountain has rank 3 and is
            // blocked, BlackForest has rank 1 and is allowed, and an unlisted biome gets rank -1
            // and is blocked.
            if (biome == Heightmap.Biome.Ocean) return false;
            int rank = Array.IndexOf(Progression, biome);
            return rank < 0 || rank > ceiling;
        }

        private static bool Blocks(int rule, UnityEngine.Vector3 position)
        {
            // A rule applies only when its bit is set and the world generator exists; before the
            // generator exists nothing is blocked.
            return (activeRules & rule) != 0 && WorldGenerator.instance != null
                && IsAboveCeiling(WorldGenerator.instance.GetBiome(position), maxRank);
        }

        /// <summary>
        /// __0 is the first argument of Humanoid.Pickup, the object being picked up; a null object
        /// is let through.
        /// </summary>
        private static bool AllowPickup(UnityEngine.GameObject __0) { return __0 == null || !Blocks(Drops, __0.transform.position); }
        private static bool AllowDropInteraction(UnityEngine.Component __instance) { return !Blocks(Drops, __instance.transform.position); }
        private static bool AllowMining(UnityEngine.Component __instance) { return !Blocks(Mining, __instance.transform.position); }
        private static bool AllowPickaxeDamage(Destructible __instance, HitData __1) { return __1 == null || __1.m_skill != Skills.SkillType.Pickaxes || AllowMining(__instance); }
        private static bool AllowChest(Container __instance) { return !Blocks(Chests, __instance.transform.position); }

        private static bool AllowChestRequest(Container __instance, long __0, System.Reflection.MethodBase __originalMethod)
        {
            if (AllowChest(__instance)) return true;
            // When a request is blocked, the owner of the container's network view answers the
            // sender __0 with the response RPC that matches the refused request, passing false;
            // either way the original handler is skipped.
            ZNetView view = __instance.GetComponent<ZNetView>();
            if (view != null && view.IsValid() && view.IsOwner())
            {
                string response = __originalMethod.Name == "RPC_RequestOpen" ? "RPC_OpenResponse" : "RPC_TakeAllResponse";
                view.InvokeRPC(__0, response, false);
            }
            return false;
        }
    }
}
