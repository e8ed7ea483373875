/*
 * Tests DisableRaids, NoHostileMobs, NoArrowFire and NoSkillGain on a test host, each with the
 * rule on and again after switching it off. Shared helpers count log lines, switch rules off
 * through the options store, call non-public methods by reflection and create components on new
 * game objects. GameClient runs a second copy of the plug-in as a connected client, alternating
 * server and client frames in one process. This lets client-side effects and hellos be checked
 * against the host. Players added through host.AddPlayer have no plug-in and show how such peers
 * are treated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class RuleTests
    {
        internal const string World = "[World]\nName = Island\n";

        internal static int Count(string log, string line)
        {
            // Matches any line containing the text, so "Hostile creatures removed:" counts every
            // variant of that message.
            return log.Split('\n').Count(l => l.Contains(line));
        }

        /// <summary>
        /// Switches a rule off as the area editor saves it.
        /// </summary>
        internal static void Off(string item)
        {
            // The same string names both the item and the rule, for example "item
            // raids|raids|switch|0". The test requires Write to return null.
            Assert.Null(BraleRex.Options.Write("limit", "item " + item + "|" + item + "|switch|0"));
        }

        internal static object Call(object target, string method, params object[] args)
        {
            // Looks the method up by name on the runtime type, so private members can be called.
            return AccessTools.Method(target.GetType(), method).Invoke(target, args);
        }

        internal static T Make<T>(Vector3 position) where T : Component
        {
            var go = new GameObject(typeof(T).Name);
            go.transform.position = position;
            return go.AddComponent<T>();
        }

        [Fact]
        public void DisableRaidsResetsTheRunningRaidOnceAndBlocksNewOnesUntilSwitchedOff()
        {
            using (var host = new TestHost(World + "[Rules]\nDisableRaids = true\n"))
            {
                RandEventSystem events = RandEventSystem.instance;
                var raid = new RandomEvent { m_name = "army" };
                events.m_randomEvent = raid;
                host.Run(2f);
                // The raid already running is cleared, and its log line is written once.
                Assert.Null(events.m_randomEvent);
                Assert.Equal(1, Count(host.Log, "Raids disabled."));
                // With the rule on, a 1 s update leaves the timer at 0 and a new raid is refused.
                // Setting null still clears a raid placed by hand.
                Call(events, "UpdateRandomEvent", 1f);
                events.SetRandomEvent(raid, Vector3.zero);
                Assert.Equal(0f, events.m_eventTimer);
                Assert.Null(events.m_randomEvent);
                events.m_randomEvent = raid;
                events.SetRandomEvent(null, Vector3.zero);
                Assert.Null(events.m_randomEvent);

                Off("raids");
                host.Run(0.5f);
                Assert.Contains("Raids are allowed again.", host.Log);
                // After switching off, the same steps advance the timer to 1 and keep the raid.
                Call(events, "UpdateRandomEvent", 1f);
                events.SetRandomEvent(raid, Vector3.zero);
                Assert.Equal(1f, events.m_eventTimer);
                Assert.Same(raid, events.m_randomEvent);
            }
        }

        private static ZDO Creature(string prefab, Vector3 position, bool tamed = false)
        {
            ZDO zdo = ZDOMan.instance.CreateNewZDO(position, prefab.GetStableHashCode());
            zdo.Set(ZDOVars.s_tamed, tamed);
            return zdo;
        }

        private static void Prefab(string name, Character.Faction faction, bool boss = false, bool ai = true)
        {
            var go = new GameObject(name);
            Character character = go.AddComponent<Character>();
            character.m_faction = faction;
            character.m_boss = boss;
            // Without MonsterAI the prefab is a creature with no AI, like Deer below.
            if (ai) go.AddComponent<MonsterAI>();
            // Adding the prefab to ZNetScene lets the creature ZDOs below, made from its name
            // hash, use these components.
            ZNetScene.instance.m_prefabs.Add(go);
        }

        [Fact]
        public void NoHostileMobsRemovesUntamedMonstersAroundPlayersAndBossesOnlyWithoutKeepBosses()
        {
            using (var host = new TestHost(World + "[Rules]\nNoHostileMobs = true\n"))
            {
                Prefab("Greyling", Character.Faction.ForestMonsters);
                Prefab("Elder", Character.Faction.Boss, boss: true);
                Prefab("Ally", Character.Faction.Players);
                Prefab("Deer", Character.Faction.ForestMonsters, ai: false);
                Vector3 spawn = DedicatedServer.Spawn;
                TestHost.Player player = host.AddPlayer(5, spawn);
                ZDO near = Creature("Greyling", spawn + new Vector3(30f, 0f, 0f));
                // edge is sqrt(200² + 150²) = 250 m from spawn and is removed, while far at 260 m
                // stays.
                ZDO edge = Creature("Greyling", spawn + new Vector3(200f, 0f, -150f));
                ZDO far = Creature("Greyling", spawn + new Vector3(260f, 0f, 0f));
                ZDO tamed = Creature("Greyling", spawn, tamed: true);
                ZDO boss = Creature("Elder", spawn);
                ZDO ally = Creature("Ally", spawn);
                ZDO deer = Creature("Deer", spawn);
                host.Run(1.5f);
                Assert.False(near.IsValid());
                Assert.False(edge.IsValid());
                // Tamed creatures, the boss, the Players faction and the creature without AI all
                // stay.
                Assert.True(far.IsValid() && tamed.IsValid() && boss.IsValid() && ally.IsValid() && deer.IsValid() && player.Character.IsValid());
                Assert.Equal(1, Count(host.Log, "Hostile creatures removed: 2."));

                // Switching the bosses rule off lets the boss be removed too.
                Off("bosses");
                host.Run(2f);
                Assert.False(boss.IsValid());
                Assert.True(tamed.IsValid() && far.IsValid());
                // The boss removal is not logged within these 2 s. Its count of 1 appears once
                // within the next 60 s.
                Assert.Equal(1, Count(host.Log, "Hostile creatures removed:"));
                host.Run(60f);
                Assert.Equal(1, Count(host.Log, "Hostile creatures removed: 1."));
            }
        }

        private static float FireLeft(Skills.SkillType skill)
        {
            var hit = new HitData { m_skill = skill };
            hit.m_damage.m_fire = 5f;
            Projectile projectile = Make<Projectile>(Vector3.zero);
            // The test reads the fire left on the projectile after Setup.
            projectile.Setup(null, Vector3.forward, 0f, hit, null, null);
            return projectile.m_damage.m_fire;
        }

        private static int Cinders(Skills.SkillType skill, ProjectileType type)
        {
            Projectile projectile = Make<Projectile>(Vector3.zero);
            projectile.m_skill = skill;
            projectile.m_type = type;
            var spawner = new GameObject("cinders").AddComponent<CinderSpawner>();
            // The spawner is a child of the projectile, whose skill and type the test varies.
            spawner.transform.SetParent(projectile.transform);
            spawner.SpawnCinder();
            return spawner.m_cinders;
        }

        private static float Burnt(Skills.SkillType skill)
        {
            Character target = Make<Character>(Vector3.zero);
            var hit = new HitData { m_skill = skill };
            hit.m_damage.m_damage = 10f;
            hit.m_damage.m_fire = 5f;
            Call(target, "RPC_Damage", 2L, hit);
            // Health lost from 100: 15 when the fire lands, 10 when it is left out.
            return 100f - target.m_health;
        }

        [Fact]
        public void NoArrowFireIsSentToPeersAndStripsFireFromArrowsOnTheClientOfTheCurrentServer()
        {
            const string rpc = "SpawnIslandLock.ArrowFire";
            using (var host = new TestHost(World + "[Rules]\nNoArrowFire = true\n"))
            using (var client = new GameClient(host, 2))
            {
                // Player 5 has no plug-in and only records what the server tells it.
                TestHost.Player bare = host.AddPlayer(5, DedicatedServer.Spawn);
                var told = new List<bool>();
                bare.Client.Register<bool>(rpc, (r, on) => told.Add(on));
                client.Run(1f);
                Assert.Equal(new[] { true }, told);
                client.Run(3f);
                // The flag arrives again within the next 3 s.
                Assert.Equal(new[] { true, true }, told);
                Assert.Equal(0f, FireLeft(Skills.SkillType.Bows));
                Assert.Equal(0f, FireLeft(Skills.SkillType.Crossbows));
                // Bows and crossbows lose their fire. Elemental magic keeps all 5.
                Assert.Equal(5f, FireLeft(Skills.SkillType.ElementalMagic));
                Assert.Equal(0, Cinders(Skills.SkillType.Bows, ProjectileType.None));
                Assert.Equal(0, Cinders(Skills.SkillType.ElementalMagic, ProjectileType.Fireball));
                // Cinders stop for bows and for fireballs, but an elemental projectile of type
                // None still spawns one.
                Assert.Equal(1, Cinders(Skills.SkillType.ElementalMagic, ProjectileType.None));
                // Fire is also left out when a bow hit lands on a character: 10 instead of 15.
                Assert.Equal(10f, Burnt(Skills.SkillType.Bows));
                Assert.Equal(15f, Burnt(Skills.SkillType.Swords));

                Off("arrowfire");
                client.Run(4f);
                // Switching off sends false, and fire comes back.
                Assert.Equal(new[] { true, true, false }, told);
                Assert.Equal(5f, FireLeft(Skills.SkillType.Bows));
                Assert.Equal(1, Cinders(Skills.SkillType.Bows, ProjectileType.None));

                // Only the current server's word counts on the client.
                ZRpc old = client.Peer(2).m_rpc;
                client.Reconnect(3);
                client.Run(0.25f);
                // The earlier session's server peer sends true with no effect. The new peer's true
                // strips fire again.
                old.Invoke(rpc, true);
                Assert.Equal(5f, FireLeft(Skills.SkillType.Bows));
                client.Peer(3).m_rpc.Invoke(rpc, true);
                Assert.Equal(0f, FireLeft(Skills.SkillType.Bows));
            }
        }

        [Fact]
        public void NoSkillGainStopsRaisesAndDisconnectsClientsThatDoNotSayHello()
        {
            using (var host = new TestHost(World + "[Rules]\nNoSkillGain = true\n"))
            using (var client = new GameClient(host, 2))
            {
                TestHost.Player bare = host.AddPlayer(5, DedicatedServer.Spawn);
                int error = -1;
                bare.Client.Register<int>("Error", (r, status) => error = status);
                Skills skills = Make<Skills>(Vector3.zero);
                // At 29 s both clients are still connected, and a raise leaves no level.
                client.Run(29f);
                skills.RaiseSkill(Skills.SkillType.Swords);
                Assert.Empty(skills.m_levels);
                Assert.Equal(2, host.Net.GetPeers().Count);
                client.Run(2f);
                // Within 2 more seconds player 5 gets ErrorVersion, and only client 2 remains.
                Assert.Equal((int)ZNet.ConnectionStatus.ErrorVersion, error);
                Assert.Equal(new[] { 2L }, host.Net.GetPeers().Select(p => p.m_uid));
                Assert.Equal(1, Count(host.Log, "Client disconnected: this version of Spawn Island Lock is required to stop skill gains."));

                Off("skills");
                client.Run(0.5f);
                skills.RaiseSkill(Skills.SkillType.Swords);
                // After switching off, one raise puts Swords at level 1.
                Assert.Equal(1f, skills.m_levels[Skills.SkillType.Swords]);
            }
        }
    }

    /// <summary>
    /// A client of the test host with the plug-in: a client ZNet linked to a server peer, the
    /// plug-in loaded a second time with a graphics device, a local player and a routed RPC
    /// endpoint. Run steps the server frame, then the client frame with ZNet.instance on the client
    /// and the server plug-in paused; the statics of the plug-in are shared by both sides.
    /// </summary>
    internal sealed class GameClient : IDisposable
    {
        /// <summary>
        /// GUID under which both copies register.
        /// </summary>
        private const string Id = "renritix.spawnislandlock";
        private readonly TestHost host;
        private readonly BaseUnityPlugin server, plugin;
        internal readonly ZRoutedRpc Routed;
        internal readonly Player Local;
        internal ZNet Net;

        internal GameClient(TestHost host, long uid)
        {
            this.host = host;
            Net = host.Connect(uid);
            Routed = new ZRoutedRpc(uid, false);
            // The server's instance is saved before LoadPlugins replaces the entry for the GUID.
            server = Chainloader.PluginInfos[Id].Instance;
            string root = Paths.GameRootPath;
            // The second load sees its own game root and a Vulkan device. Both are restored right
            // after.
            Paths.GameRootPath = Path.Combine(host.Folder, "client");
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            Chainloader.LoadPlugins(new[] { typeof(Plugin) });
            plugin = Chainloader.PluginInfos[Id].Instance;
            // Puts the server back under the GUID, so lookups by GUID find the server copy.
            Chainloader.PluginInfos[Id] = server.Info;
            Paths.GameRootPath = root;
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Local = RuleTests.Make<Player>(Vector3.zero);
            // The local player is static and shared. Dispose clears it.
            Player.m_localPlayer = Local;
        }

        /// <summary>
        /// The server's peer of the given client uid.
        /// </summary>
        internal ZNetPeer Peer(long uid)
        {
            return host.Net.GetPeers().FirstOrDefault(p => p.m_uid == uid);
        }

        /// <summary>
        /// A new session with a new server peer, as after reconnecting.
        /// </summary>
        internal void Reconnect(long uid)
        {
            // The old client ZNet is destroyed before connecting with the new uid, so the server
            // sees a new peer.
            UnityEngine.Object.Destroy(Net.gameObject);
            Net = host.Connect(uid);
        }

        internal void Run(float seconds)
        {
            // Steps 0.25 s at a time until the host clock reaches end, so 1 s takes four steps and
            // 0.3 s rounds up to two.
            for (float end = host.Now + seconds; host.Now < end;)
            {
                // The client copy sits out the server frame.
                plugin.enabled = false;
                host.Run(0.25f);
                plugin.enabled = true;
                ClientFrame();
            }
        }

        /// <summary>
        /// One client frame alone, as the game runs them before the server has handled a new peer.
        /// </summary>
        internal void ClientFrame()
        {
            server.enabled = false;
            // ZNet.instance points at the client ZNet only for this frame. It is restored before
            // the server copy is enabled again.
            ZNet.instance = Net;
            MonoBehaviour.RunFrame();
            ZNet.instance = host.Net;
            server.enabled = true;
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(plugin.gameObject);
            UnityEngine.Object.Destroy(Net.gameObject);
            UnityEngine.Object.Destroy(Local.gameObject);
            Player.m_localPlayer = null;
        }
    }
}
