/*
 * Keeps the fire-stripping switch in step between the server and its clients, so the patches act
 * the same on both. The server calls ServerTick with the lock state: it stores the state in the
 * shared active flag and pushes it to every ready peer over a named RPC. Each client calls
 * ClientTick, which binds to its current server connection and takes the flag from it. The Harmony
 * patches that Install sets up only read active. On a client they follow whatever the server last
 * sent, and they drop back to off whenever the connection changes.
 */
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace SpawnIslandLock
{
    // While the lock is on, fire damage is removed from arrows and bolts, so they
    // still hit but set nothing on fire.
    //
    // It is covered in three places: the projectile when it is set up
    // (Projectile.Setup), the cinders it would spawn (CinderSpawner.SpawnCinder),
    // and the hit when it is applied (RPC_Damage on the objects fire can reach).
    // Every use checks the bow and crossbow skills, so other weapons still burn.
    internal static class ArrowFire
    {
        private const string Rpc = "SpawnIslandLock.ArrowFire";

        /// <summary>
        /// Shared by the patches and the ticks. While false, every patch lets fire through
        /// unchanged.
        /// </summary>
        private static volatile bool active;
        /// <summary>
        /// The client's current server connection, compared by reference so that a reconnect is
        /// noticed and messages from an older connection are ignored.
        /// </summary>
        private static ZRpc server;
        /// <summary>
        /// Unscaled time after which the server sends the on state to every peer again; this
        /// happens every 3 seconds while the lock is on.
        /// </summary>
        private static float resendAt;

        /// <summary>
        /// The last state sent to each peer uid, so that the server sends only on a change and
        /// sends an explicit off only to peers last told on.
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<long, bool> told = new System.Collections.Generic.Dictionary<long, bool>();

        internal static void Install(Harmony harmony)
        {
            harmony.Patch(AccessTools.Method(typeof(Projectile), "Setup"), postfix: new HarmonyMethod(typeof(ArrowFire), "StripProjectile"));
            harmony.Patch(AccessTools.Method(typeof(CinderSpawner), "SpawnCinder"), prefix: new HarmonyMethod(typeof(ArrowFire), "BlockEmbers"));

            System.Type[] targets = { typeof(WearNTear), typeof(Character), typeof(Destructible), typeof(TreeBase), typeof(TreeLog), typeof(MineRock5) };
            for (int i = 0; i < targets.Length; i++)
            {
                var type = targets[i];
                var method = AccessTools.Method(type, "RPC_Damage");
                // A target type without RPC_Damage is skipped, and the other patches are still
                // installed.
                if (method == null) continue;
                harmony.Patch(method, prefix: new HarmonyMethod(typeof(ArrowFire), "StripHit"));
            }
        }

        private static bool FromArrow(Skills.SkillType skill)
        {
            return skill == Skills.SkillType.Bows || skill == Skills.SkillType.Crossbows;
        }

        private static void StripProjectile(Projectile __instance)
        {
            if (active && FromArrow(__instance.m_skill))
            {
                __instance.m_damage.m_fire = 0f;
            }
        }

        /// <summary>
        /// Returning false skips SpawnCinder, so no cinder appears, and true lets it run. Arrows
        /// and bolts are blocked, and so are projectiles of the two fireball types. A spawner with
        /// no Projectile above it always runs.
        /// </summary>
        private static bool BlockEmbers(CinderSpawner __instance)
        {
            if (!active || __instance == null) return true;
            var projectile = __instance.GetComponentInParent<Projectile>();
            return projectile == null || (!FromArrow(projectile.m_skill)
                && projectile.m_type != ProjectileType.Fireball && projectile.m_type != ProjectileType.FireballLarge);
        }

        /// <summary>
        /// Harmony's __1 is the second argument of each RPC_Damage, the HitData. Zeroing its fire
        /// before the original runs means the hit applies no fire.
        /// </summary>
        private static void StripHit(HitData __1)
        {
            if (active && __1 != null && FromArrow(__1.m_skill))
            {
                __1.m_damage.m_fire = 0f;
            }
        }

        internal static void ServerTick(ZNet net, bool on)
        {
            active = on;
            // Example: with resendAt at 10 and the time at 10.5, refresh is true and the next
            // resend is due at 13.5. While the lock is off, refresh stays false and resendAt is
            // left alone.
            bool refresh = on && Time.unscaledTime >= resendAt;
            if (refresh) resendAt = Time.unscaledTime + 3f;
            var connected = new System.Collections.Generic.HashSet<long>();
            foreach (var peer in net.GetPeers())
            {
                if (peer.IsReady() && peer.m_rpc != null)
                {
                    connected.Add(peer.m_uid);
                    bool sent, known = told.TryGetValue(peer.m_uid, out sent);
                    // While on, a peer is sent true on each refresh, or when it has never been
                    // told true. While off, only peers last told true get one false, and after
                    // that they are left alone.
                    if (on ? (refresh || !known || !sent) : (known && sent))
                    {
                        peer.m_rpc.Invoke(Rpc, on);
                        told[peer.m_uid] = on;
                    }
                }
            }
            // The keys are copied first because entries are removed inside the loop. Dropping a
            // departed uid means that a returning peer counts as never told.
            var gone = new System.Collections.Generic.List<long>(told.Keys);
            foreach (var uid in gone)
            {
                if (!connected.Contains(uid)) told.Remove(uid);
            }
        }

        internal static void ClientTick(ZNet net)
        {
            var link = net ? net.GetServerPeer() : null;
            var host = link != null ? link.m_rpc : null;
            // Work is needed only when the connection changes, including to or from none. After
            // that, the handler alone sets active.
            if (host == server) return;

            server = host;
            // Stays off until the new server says otherwise, so an on state never outlives its
            // connection.
            active = false;
            if (host != null)
            {
                host.Register<bool>(Rpc, delegate(ZRpc sender, bool on)
                {
                    // A message from any connection other than the current one is ignored.
                    if (sender == server) active = on;
                });
            }
        }
    }
}
