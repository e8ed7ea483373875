/*
 * Sends each client that has said hello a list of boundary edge segments around its position. Tick
 * registers the hello handler whenever the routed RPC instance changes. At most every half second
 * per viewer, it builds the edges from the caller's allowed-cell test and sends them only if they
 * differ from the last list sent. Clear sends every viewer an empty list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpawnIslandLock
{
    internal sealed class BoundaryHints
    {
        /// <summary>
        /// LastHash starts at int.MinValue, so the first edge list differs from it and is sent,
        /// even when it is empty (hash 0).
        /// </summary>
        private sealed class PeerState { public float NextSend; public int LastHash = int.MinValue; }
        private readonly float distance;
        private ZRoutedRpc registered;
        private readonly HashSet<long> viewers = new HashSet<long>();
        private readonly Dictionary<long, PeerState> peers = new Dictionary<long, PeerState>();

        internal BoundaryHints(float distance) { this.distance = distance; }

        internal void Clear(List<ZNetPeer> connected)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            foreach (ZNetPeer peer in connected)
                if (viewers.Contains(peer.m_uid))
                {
                    ZPackage empty = new ZPackage(); empty.Write(0);
                    rpc.InvokeRoutedRPC(peer.m_uid, BoundaryVisual.EdgesRpc, empty);
                }
            // Forgetting per-peer state resets each hash, so the next Tick resends a full edge
            // list to every viewer still known.
            peers.Clear();
        }

        internal void Tick(List<ZNetPeer> connected, System.Func<ZNetPeer, Vector3?> position,
            System.Func<int, int, bool> allowed, float originX, float originZ, float now)
        {
            ZRoutedRpc rpc = ZRoutedRpc.instance;
            if (rpc == null) return;
            // A new routed RPC instance means a new session, so earlier viewers and send state are
            // discarded.
            if (!ReferenceEquals(registered, rpc))
            {
                registered = rpc;
                viewers.Clear();
                peers.Clear();
                rpc.Register(BoundaryVisual.HelloRpc, (long sender) => viewers.Add(sender));
            }
            HashSet<long> present = new HashSet<long>();
            foreach (ZNetPeer peer in connected)
            {
                present.Add(peer.m_uid);
                PeerState state;
                if (!viewers.Contains(peer.m_uid) || !peer.IsReady()) continue;
                if (!peers.TryGetValue(peer.m_uid, out state)) peers[peer.m_uid] = state = new PeerState();
                if (now < state.NextSend) continue;
                state.NextSend = now + 0.5f;
                Vector3? at = position(peer);
                if (!at.HasValue) continue;
                ZPackage package = new ZPackage();
                int hash = Write(package, at.Value, allowed, originX, originZ);
                // Unchanged edges are not resent, but the half-second throttle has already
                // restarted.
                if (hash == state.LastHash) continue;
                state.LastHash = hash;
                rpc.InvokeRoutedRPC(peer.m_uid, BoundaryVisual.EdgesRpc, package);
            }
            // Viewers and send state of disconnected peers are dropped, so a returning peer must
            // say hello again.
            viewers.RemoveWhere(delegate (long id) { return !present.Contains(id); });
            foreach (long id in new List<long>(peers.Keys))
                if (!present.Contains(id)) peers.Remove(id);
        }

        private int Write(ZPackage package, Vector3 at, System.Func<int, int, bool> allowed,
            float originX, float originZ)
        {
            const float cell = BoundaryVisual.CellSize;
            const float search = 8f;
            // The mask covers every cell within distance plus search of the player's cell, plus
            // one spare ring so the neighbour checks below stay in bounds. For example, distance
            // 40 gives radius ceil(48 / 8) = 6 and a 15 by 15 mask whose inner 13 by 13 cells are
            // tested.
            int radius = Mathf.CeilToInt((distance + search) / cell);
            int cx = Mathf.RoundToInt((at.x - originX) / cell);
            int cz = Mathf.RoundToInt((at.z - originZ) / cell);
            int size = radius * 2 + 3;
            bool[,] mask = new bool[size, size];
            for (int x = 0; x < size; x++)
                for (int z = 0; z < size; z++)
                    mask[x, z] = allowed(cx + x - radius - 1, cz + z - radius - 1);

            List<Vector4> edges = new List<Vector4>();
            // For each allowed cell close enough, every side facing a disallowed neighbour becomes
            // a segment (x1, z1, x2, z2) half a cell from the cell's centre, on the shared border.
            float inset = cell / 2f;
            float limit = (distance + search) * (distance + search);
            for (int x = 1; x < size - 1; x++)
                for (int z = 1; z < size - 1; z++)
                {
                    if (!mask[x, z]) continue;
                    float wx = originX + (cx + x - radius - 1) * cell;
                    float wz = originZ + (cz + z - radius - 1) * cell;
                    float dx = wx - at.x, dz = wz - at.z;
                    if (dx * dx + dz * dz > limit) continue;
                    if (!mask[x + 1, z]) edges.Add(new Vector4(wx + inset, wz - inset, wx + inset, wz + inset));
                    if (!mask[x - 1, z]) edges.Add(new Vector4(wx - inset, wz - inset, wx - inset, wz + inset));
                    if (!mask[x, z + 1]) edges.Add(new Vector4(wx - inset, wz + inset, wx + inset, wz + inset));
                    if (!mask[x, z - 1]) edges.Add(new Vector4(wx - inset, wz - inset, wx + inset, wz - inset));
                }
            // The hash folds in the count and each edge in order, giving a cheap fingerprint of
            // the list for the resend check.
            int hash = edges.Count;
            package.Write(edges.Count);
            foreach (Vector4 edge in edges) { package.Write(edge.x); package.Write(edge.y); package.Write(edge.z); package.Write(edge.w); hash = unchecked(hash * 31 + edge.GetHashCode()); }
            return hash;
        }
    }
}
