/*
 * Stand-in for the portal network plug-in, which cannot be had here. It holds the members that
 * Plugin.Start reflects on: the portal predicate, the two methods that call it directly and act on
 * its answer, and the record of players parked while they travel.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx;
using UnityEngine;

namespace PortalNetwork
{
    [BepInPlugin("br.com.melrimex.portalnetwork.multiplayer", "Portal Network", "1.0.0")]
    public sealed class PortalNetworkPlugin : BaseUnityPlugin
    {
        public sealed class ServerTravel
        {
            public ZDOID Origin;
            public Vector3 ParkingPosition;
            public float LastSeen;
        }

        public readonly Dictionary<long, ServerTravel> _serverTravels = new Dictionary<long, ServerTravel>();

        /// <summary>
        /// True for the game's own portals.
        /// </summary>
        public static bool IsVanillaPortal(ZDO zdo)
        {
            return zdo != null && ZDOMan.instance.GetPortalList().Contains(zdo);
        }

        /// <summary>
        /// The portals a client is shown when it asks for the network.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<ZDO> OnSnapshotRequest(long sender)
        {
            var portals = new List<ZDO>();
            foreach (ZDO zdo in ZDOMan.instance.GetPortalList())
                if (IsVanillaPortal(zdo)) portals.Add(zdo);
            return portals;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public ZDO GetLivePortal(ZDOID id)
        {
            ZDO zdo = ZDOMan.instance.GetZDO(id);
            return IsVanillaPortal(zdo) ? zdo : null;
        }
    }
}
