/*
 * Once a second on the server, removes untamed hostile creatures from the zones around connected
 * players. Tick gathers the 7 by 7 block of zones around each ready peer's reference position, so
 * overlapping areas are scanned only once. It destroys every object in those zones whose prefab
 * IsHostile accepts and returns how many it removed.
 */
using System.Collections.Generic;
using UnityEngine;

namespace SpawnIslandLock
{
    internal sealed class HostileMobs
    {
        /// <summary>
        /// Caches the hostility verdict per prefab hash; call ClearCache after KeepBosses changes,
        /// since cached verdicts depend on it.
        /// </summary>
        private readonly Dictionary<int, bool> hostilePrefabs = new Dictionary<int, bool>();
        private readonly List<ZDO> found = new List<ZDO>();
        private readonly HashSet<long> zones = new HashSet<long>();
        private float nextSweep;
        internal bool KeepBosses = true;
        private const int ZoneRadius = 3;
        internal void ClearCache() { hostilePrefabs.Clear(); }

        internal int Tick(ZNet net, float now)
        {
            if (now < nextSweep || ZDOMan.instance == null || !ZNetScene.instance) return 0;
            nextSweep = now + 1f;
            zones.Clear();
            foreach (ZNetPeer client in net.GetPeers())
            {
                if (!client.IsReady()) continue;
                Vector2s zone = ZoneSystem.GetZone(client.m_refPos);
                for (int dx = -ZoneRadius; dx <= ZoneRadius; dx++)
                    for (int dz = -ZoneRadius; dz <= ZoneRadius; dz++)
                        zones.Add(((long)(zone.x + dx) << 32) | (uint)(zone.y + dz));
            }
            long session = ZDOMan.GetSessionID(); int deleted = 0;
            foreach (long key in zones)
            {
                // Unpacks the key: the high half is x, and the low 32 bits cast back to int
                // restore a negative y.
                Vector2s zone = new Vector2s((int)(key >> 32), (int)key);
                found.Clear(); ZDOMan.instance.FindSectorObjects(zone, default(SimulationDistance), found, null);
                foreach (ZDO zdo in found)
                {
                    if (zdo == null || !zdo.IsValid() || !IsHostile(zdo.GetPrefab()) || zdo.GetBool(ZDOVars.s_tamed)) continue;
                    // The server takes ownership with its own session id before destroying the
                    // object.
                    zdo.SetOwner(session); ZDOMan.instance.DestroyZDO(zdo); deleted++;
                }
            }
            return deleted;
        }

        private bool IsHostile(int prefab)
        {
            bool hostile;
            if (hostilePrefabs.TryGetValue(prefab, out hostile)) return hostile;
            hostile = false;
            GameObject go = ZNetScene.instance.GetPrefab(prefab);
            if (go)
            {
                Character character = go.GetComponent<Character>();
                // Hostile means a non-player character with MonsterAI outside the Players faction;
                // bosses are spared while KeepBosses is set.
                hostile = character && !(character is Player) && go.GetComponent<MonsterAI>()
                    && character.m_faction != Character.Faction.Players && (!KeepBosses || !character.m_boss);
            }
            hostilePrefabs[prefab] = hostile; return hostile;
        }
    }
}
