/*
 * Stops skill levels rising while the lock is on, using the same send-on-change scheme as the
 * arrow patch plus a check on which clients take part. The server's ServerTick stores the state,
 * pushes it to ready peers and records when each connection was first seen. At that point it also
 * registers a hello handler, and CheckSupport reads what these records hold. Each client's
 * ClientTick binds to its server connection, takes the state from it, and repeats its hello every
 * 5 seconds during its first minute.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace SpawnIslandLock
{
    // While the lock is on, Skills.RaiseSkill is blocked, so no skill rises.
    // The server tells each client the current state, and clients with the mod
    // answer with a hello so the server knows they take part.
    internal static class SkillGain
    {
        private const string Rpc = "SpawnIslandLock.NoSkillGain";
        private const string HelloRpc = "SpawnIslandLock.SkillHello";
        private const float ClientTimeout = 30f;

        private static volatile bool active;
        private static ZRpc server;
        /// <summary>
        /// The server resends the on state every 3 seconds, the same schedule as in the arrow
        /// patch.
        /// </summary>
        private static float resendAt;
        /// <summary>
        /// On the client, the next time the hello may be repeated.
        /// </summary>
        private static float helloAt;
        /// <summary>
        /// On the client, when the current connection was picked up. Hellos stop 60 seconds after
        /// this.
        /// </summary>
        private static float joinedAt;

        // Last state sent to each peer, when each connection was first seen, and
        // the connections that have said hello.
        private static readonly Dictionary<long, bool> told = new Dictionary<long, bool>();
        private static readonly Dictionary<ZRpc, float> joined = new Dictionary<ZRpc, float>();
        private static readonly HashSet<ZRpc> supported = new HashSet<ZRpc>();

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Skills), "RaiseSkill"),
                prefix: new HarmonyMethod(typeof(SkillGain), "BlockRaise"));
        }

        /// <summary>
        /// Returning false stops RaiseSkill from running, so while active no skill gains anything.
        /// </summary>
        private static bool BlockRaise()
        {
            return !active;
        }

        internal static void ServerTick(ZNet net, bool on)
        {
            active = on;
            float now = Time.unscaledTime;
            bool refresh = on && now >= resendAt;
            if (refresh) resendAt = now + 3f;
            var connected = new HashSet<long>();
            var live = new HashSet<ZRpc>();
            foreach (var peer in net.GetPeers())
            {
                if (peer.IsReady() && peer.m_rpc != null)
                {
                    connected.Add(peer.m_uid);
                    live.Add(peer.m_rpc);
                    // The first sight of a connection starts its grace period and registers the
                    // hello handler exactly once.
                    if (!joined.ContainsKey(peer.m_rpc))
                    {
                        joined[peer.m_rpc] = now;
                        peer.m_rpc.Register(HelloRpc, delegate(ZRpc r) { supported.Add(r); });
                    }
                    bool sent, known = told.TryGetValue(peer.m_uid, out sent);
                    // Example: when the lock turns on, a peer last told false gets true at once
                    // and then again every 3 seconds. When the lock turns off, that peer gets a
                    // single false.
                    if (on ? (refresh || !known || !sent) : (known && sent))
                    {
                        peer.m_rpc.Invoke(Rpc, on);
                        told[peer.m_uid] = on;
                    }
                }
            }
            var gone = new List<long>(told.Keys);
            foreach (var uid in gone)
            {
                if (!connected.Contains(uid)) told.Remove(uid);
            }
            // Closed connections lose their join time and their hello, so a later connection
            // starts with a fresh grace period.
            var closed = new List<ZRpc>(joined.Keys);
            foreach (var rpc in closed)
            {
                if (!live.Contains(rpc))
                {
                    joined.Remove(rpc);
                    supported.Remove(rpc);
                }
            }
        }

        // A client counts as supported once it has said hello; until then it is
        // given a grace period after it was first seen.
        internal static bool CheckSupport(ZNetPeer peer, float now)
        {
            if (!peer.IsReady() || peer.m_rpc == null || supported.Contains(peer.m_rpc)) return true;
            float since;
            // An unseen connection also passes. With a join time of 100, a call at 129 passes, and
            // one at 130 fails unless a hello has come in.
            return !joined.TryGetValue(peer.m_rpc, out since) || now - since < ClientTimeout;
        }

        internal static void ClientTick(ZNet net)
        {
            var link = net ? net.GetServerPeer() : null;
            var host = link != null ? link.m_rpc : null;
            if (host == server)
            {
                float now = Time.unscaledTime;
                // Repeats the hello every 5 seconds within a minute of connecting, so the server
                // still gets one if an earlier hello arrived before its handler was registered.
                if (host != null && now >= helloAt && now - joinedAt < 60f)
                {
                    helloAt = now + 5f;
                    host.Invoke(HelloRpc);
                }
                return;
            }

            server = host;
            joinedAt = Time.unscaledTime;
            helloAt = joinedAt + 5f;
            // Stays off until the new server reports on.
            active = false;
            if (host != null)
            {
                host.Register<bool>(Rpc, delegate(ZRpc sender, bool on)
                {
                    if (sender == server) active = on;
                });
                host.Invoke(HelloRpc);
            }
        }
    }
}
