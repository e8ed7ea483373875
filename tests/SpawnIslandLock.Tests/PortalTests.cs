/*
 * Tests the portal rules on a test host. DisablePortals must set the noportals global key only in
 * the configured world. The loaded portal network plug-in must hide portals outside the area and
 * send back parked travellers that break a parking rule. When a plug-in with the same GUID lacks
 * the needed members, the server must force noportals while the area is restricted.
 */
using System.Linq;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    /// <summary>
    /// A portal network plug-in of another version, lacking the members the filter needs.
    /// </summary>
    [BepInPlugin("br.com.melrimex.portalnetwork.multiplayer", "Portal Network", "0.1.0")]
    public sealed class OldPortalNetwork : BaseUnityPlugin
    {
        public static bool IsVanillaPortal(ZDO zdo) { return zdo != null; }
    }

    public class PortalTests
    {
        [Fact]
        public void DisablePortalsAddsTheNoPortalsKeyOnceInTheConfiguredWorldOnly()
        {
            // Each world gets its own host with the same rules, and only Island is expected to set
            // the key.
            foreach (string world in new[] { "Island", "Other" })
                using (var host = new TestHost("[World]\nName = " + world + "\n[Rules]\nDisablePortals = true\n"))
                {
                    var keys = SwitchTests.Keys(host.AddPlayer(2, Vector3.zero));
                    host.Run(3f);
                    Assert.Equal(world == "Island", ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoPortals));
                    // In Island the player must receive exactly one key batch, holding noportals.
                    // In Other it receives none.
                    Assert.Equal(world == "Island" ? new[] { new[] { "noportals" } } : new string[0][], keys);
                }
        }

        private static ZDO Portal(float x, float z, float yaw)
        {
            // Portals sit 50 up at (x, z) and are turned only around the vertical axis.
            ZDO portal = ZDOMan.instance.CreateNewZDO(new Vector3(x, 50f, z), "portal_wood".GetStableHashCode());
            portal.SetRotation(Quaternion.Euler(0f, yaw, 0f));
            return portal;
        }

        [Fact]
        public void PortalNetworkFilterLeavesOutPortalsOutsideAndLetsParkedTravellersStay()
        {
            using (var host = new TestHost(TestHost.Enforced, portalNetwork: true))
            {
                BoundaryTests.Limit(host);
                // The plug-in instance is fetched by GUID so the test can fill its travel table
                // and call its filter methods directly.
                var network = (PortalNetwork.PortalNetworkPlugin)Chainloader.PluginInfos["br.com.melrimex.portalnetwork.multiplayer"].Instance;
                // facingOut and facingIn share x = 55.5 and differ only in yaw. A yaw of 90 turns
                // the front to +x, away from the origin; -90 turns it to -x, toward the origin.
                ZDO inside = Portal(0f, 0f, 0f), outside = Portal(200f, 0f, 0f), facingOut = Portal(55.5f, 0f, 90f), facingIn = Portal(55.5f, 0f, -90f);
                // Parked by the portal network: 2 as it should be, the others each breaking one
                // rule (5 m from the parking spot, seen 181 s ago, coming from a portal outside).
                var travels = new[] { new { Uid = 2L, X = 300f, Origin = inside, Seen = 1f }, new { Uid = 3L, X = 305f, Origin = inside, Seen = 1f },
                    new { Uid = 4L, X = 300f, Origin = inside, Seen = -180f }, new { Uid = 5L, X = 300f, Origin = outside, Seen = 1f } };
                var teleports = travels.Select(t =>
                {
                    // Every record parks at (300, 40, 1) while the player stands at (X, 40, 0), so
                    // uid 3 at X = 305 is the one 5 m off.
                    network._serverTravels[t.Uid] = new PortalNetwork.PortalNetworkPlugin.ServerTravel { Origin = t.Origin.m_uid, ParkingPosition = new Vector3(300f, 40f, 1f), LastSeen = host.Now + t.Seen };
                    return BoundaryTests.Teleports(host, host.AddPlayer(t.Uid, new Vector3(t.X, 40f, 0f)));
                }).ToList();
                host.Run(2f);
                Assert.Contains("Portal network boundary filter installed on the dedicated server.", host.Log);
                // Client 2 may only see the inside portal and the one facing back in.
                Assert.Equal(new[] { inside, facingIn }, network.OnSnapshotRequest(2));
                Assert.Same(inside, network.GetLivePortal(inside.m_uid));
                Assert.Null(network.GetLivePortal(outside.m_uid));
                Assert.Null(network.GetLivePortal(facingOut.m_uid));
                // A non-empty teleport list means the player was sent back. Only uid 2 stays.
                Assert.Equal(new[] { false, true, true, true }, teleports.Select(t => t.Count > 0));
            }
        }

        [Fact]
        public void WithoutTheFilterNoPortalsIsForcedWhileTheAreaIsRestricted()
        {
            using (var host = new TestHost(TestHost.Enforced))
            {
                BoundaryTests.Limit(host);
                // Loads OldPortalNetwork under the portal network GUID, so the server finds the
                // plug-in but not the members it needs.
                Chainloader.LoadPlugins(new[] { typeof(OldPortalNetwork) });
                var keys = SwitchTests.Keys(host.AddPlayer(2, Vector3.zero));
                host.Run(2f);
                Assert.Contains("The installed portal network version is incompatible with the area filter.", host.Log);
                Assert.Equal(new[] { new[] { "noportals" } }, keys);
            }
        }
    }
}
