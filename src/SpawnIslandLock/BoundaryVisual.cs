/*
 * Holds shared constants for the boundary display: two prefixed message-name strings and an
 * eight-unit cell size.
 */
using HarmonyLib;
using UnityEngine;

namespace SpawnIslandLock
{
    internal static class BoundaryVisual
    {
        internal const string HelloRpc = "SpawnIslandLock.BoundaryHello";
        internal const string EdgesRpc = "SpawnIslandLock.BoundaryEdges";
        internal const float CellSize  = 8f;
    }
}
