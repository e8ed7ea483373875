/*
 * Moves items that cannot pass through portals off a player and into a per-player file on the
 * server, then sends them back on a later visit. On the server, per-connection state lives in
 * peers. ReadyToSendBack sends a request under a fresh token, the client answers with a saved
 * inventory, and Store appends it and acknowledges. Only after that acknowledgement does the
 * client remove the items. ReturnTick sends every stored line back, and Returned renames the file
 * once the client confirms. The client side is static and tied to the current server connection.
 * The server tracks every connection on first sight, whatever the rule, and the client repeats its
 * hello every 5 seconds during its first minute. Forget drops state for closed connections.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx.Logging;
using UnityEngine;

namespace SpawnIslandLock
{
    // Items that cannot travel by portal are taken out of the player's inventory
    // and kept as a file on the server, one line per batch. When the same player
    // is back, the files are sent to the client and the items put back.
    //
    // The client holds the items until the server confirms it saved them, so an
    // old server or a failed write cannot lose anything.
    internal sealed class RetainItems
    {
        private const string HelloRpc = "SpawnIslandLock.RetainHello";
        private const string RequestRpc = "SpawnIslandLock.RetainRequest";
        private const string DataRpc = "SpawnIslandLock.RetainData";
        private const string AckRpc = "SpawnIslandLock.RetainAck";
        private const string ReturnRpc = "SpawnIslandLock.RetainReturn";
        private const string ReturnedRpc = "SpawnIslandLock.RetainReturned";
        /// <summary>
        /// Seconds a newly seen connection has to send its hello before it counts as lacking the
        /// client side.
        /// </summary>
        private const float ClientTimeout = 30f;

        private readonly ManualLogSource log;
        private readonly string folder;

        /// <summary>
        /// Token is the number the open request or return was sent under, and zero when none is
        /// open. RequestedAt is when the request went out, Done is set once a batch is saved, and
        /// ReturnAt is the earliest time ReturnTick may send again.
        /// </summary>
        private sealed class Peer
        {
            public float Joined;
            public bool Supported;
            public int Token;
            public float RequestedAt;
            public bool Done;
            public float ReturnAt;
        }

        private readonly Dictionary<ZRpc, Peer> peers = new Dictionary<ZRpc, Peer>();
        private int nextToken = 1;

        internal RetainItems(ManualLogSource log, string folder)
        {
            this.log = log;
            this.folder = folder;
        }

        /// <summary>
        /// Joins the host name and the player name and turns every character other than letters,
        /// digits, '-' and '_' into '_'. For example, host "a.b" and player "Ann Lee" give
        /// "a_b-Ann_Lee".
        /// </summary>
        private static string Key(ZNetPeer peer)
        {
            string host = peer.m_socket != null ? peer.m_socket.GetHostName() : "unknown";
            var text = new System.Text.StringBuilder();
            string name = host + "-" + peer.m_playerName;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                text.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            }
            return text.ToString();
        }

        private string FileFor(ZNetPeer peer)
        {
            return Path.Combine(folder, Key(peer) + ".txt");
        }

        /// <summary>
        /// Creates state the first time a connection is seen and registers the three server
        /// handlers on it once; later calls just return the stored entry. Each handler looks its
        /// sender up again, so a message from a connection already forgotten does nothing.
        /// </summary>
        private Peer Track(ZNetPeer peer, float now)
        {
            Peer info;
            if (!peers.TryGetValue(peer.m_rpc, out info))
            {
                info = new Peer { Joined = now };
                peers[peer.m_rpc] = info;
                // "m_rpc" is the other end of the connection, so replies go to the
                // session that asked, whatever its id is.
                var rpc = peer.m_rpc;
                rpc.Register(HelloRpc, delegate(ZRpc r)
                {
                    Peer asking;
                    if (peers.TryGetValue(r, out asking)) asking.Supported = true;
                });
                rpc.Register<int, ZPackage>(DataRpc, delegate(ZRpc r, int token, ZPackage items)
                {
                    Store(r, token, items);
                });
                rpc.Register<int>(ReturnedRpc, delegate(ZRpc r, int token)
                {
                    Returned(r, token);
                });
            }
            return info;
        }

        /// <summary>
        /// True when the peer is not ready yet, has said hello, or is still within 30 seconds of
        /// being first seen.
        /// </summary>
        internal bool CheckSupport(ZNetPeer peer, float now)
        {
            if (!peer.IsReady() || peer.m_rpc == null) return true;
            Peer info = Track(peer, now);
            return info.Supported || now - info.Joined < ClientTimeout;
        }

        /// <summary>
        /// Polled until it returns true, which happens only after a batch was saved. It sets failed
        /// when the client has not said hello within 30 seconds, or has not said hello after a
        /// request was already sent. It also sets failed when a sent request stays unanswered for
        /// more than 10 seconds. While a return is open, it asks only after the client confirmed it.
        /// </summary>
        internal bool ReadyToSendBack(ZNetPeer peer, float now, out bool failed)
        {
            failed = false;
            Peer info = Track(peer, now);
            if (info.Done) return true;
            if (!info.Supported)
            {
                failed = now - info.Joined >= ClientTimeout || info.RequestedAt > 0f;
                return false;
            }
            // Trace: the first call, with Token at 0, sends request 1 at time t. Calls up to t+10
            // just wait. After that, with Token still 1, failure is reported instead of asking
            // again. A token with RequestedAt at 0 is an open return, and calls wait for its
            // confirmation.
            if (info.Token == 0 || (info.RequestedAt > 0f && now - info.RequestedAt > 10f))
            {
                if (info.Token != 0)
                {
                    // Asked but never answered.
                    failed = true;
                    return false;
                }
                info.Token = nextToken++;
                info.RequestedAt = now;
                peer.m_rpc.Invoke(RequestRpc, info.Token);
            }
            return false;
        }

        /// <summary>
        /// Clears the request state, so the next ReadyToSendBack starts a new request under a new
        /// token. Supported and Joined are kept, and so is the token of an open return.
        /// </summary>
        internal void Reset(ZNetPeer peer)
        {
            Peer info;
            if (peer.m_rpc != null && peers.TryGetValue(peer.m_rpc, out info))
            {
                info.Done = false;
                if (info.RequestedAt > 0f) info.Token = 0;
                info.RequestedAt = 0f;
            }
        }

        /// <summary>
        /// Acts only for a known connection and the token currently open, so late or repeated data
        /// is dropped without an ack.
        /// </summary>
        private void Store(ZRpc rpc, int token, ZPackage items)
        {
            ZNetPeer peer = FindPeer(rpc);
            Peer info;
            if (peer == null || !peers.TryGetValue(rpc, out info) || token != info.Token) return;
            bool saved;
            int count = Count(items);
            try
            {
                // An empty batch writes nothing but is still acknowledged as saved.
                if (count > 0)
                {
                    Directory.CreateDirectory(folder);
                    // Each batch is appended as one base64 line, so earlier batches stay in the
                    // file until it is returned.
                    File.AppendAllText(FileFor(peer), Convert.ToBase64String(items.GetArray()) + "\n");
                    log.LogInfo("Kept " + count + " item stack(s) that cannot travel for " + peer.m_playerName + ".");
                }
                saved = true;
            }
            catch (Exception ex)
            {
                log.LogError("Could not keep the items of " + peer.m_playerName + " (" + ex.GetType().Name + ").");
                saved = false;
            }
            // Only once they are on disk may the client let go of them.
            rpc.Invoke(AckRpc, token, saved);
            // After a failed write Done stays false, so ReadyToSendBack keeps waiting and later
            // reports failure through its 10-second limit.
            if (saved) info.Done = true;
        }

        /// <summary>
        /// Skips the first int of the saved inventory and reads the ushort count that follows it. A
        /// package too short to read counts as zero.
        /// </summary>
        private static int Count(ZPackage items)
        {
            try
            {
                var reading = new ZPackage(items.GetArray());
                reading.ReadInt();
                return reading.ReadUShort();
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// Tracks every ready peer, so its hello handler is registered on first sight whatever the
        /// rule. It sends for every ready, supported peer that has a file, at most once every 10
        /// seconds each. The package holds the line count followed by one byte array per line, with
        /// an empty array for a blank line. This is the layout GiveBack reads.
        /// </summary>
        internal void ReturnTick(ZNet net, float now)
        {
            bool stored = Directory.Exists(folder);
            foreach (var current in new List<ZNetPeer>(net.GetPeers()))
            {
                if (!current.IsReady() || current.m_rpc == null) continue;
                Peer info = Track(current, now);
                if (!stored || !info.Supported || now < info.ReturnAt) continue;
                // A request sent less than 10 seconds ago is left to be answered first, so its
                // items are saved and returned with the rest.
                if (info.RequestedAt > 0f && now - info.RequestedAt <= 10f) continue;
                string file = FileFor(current);
                if (!File.Exists(file)) continue;
                // Sent again after a while until the client confirms.
                info.ReturnAt = now + 10f;
                var package = new ZPackage();
                string[] lines = File.ReadAllLines(file);
                package.Write(lines.Length);
                foreach (string line in lines)
                {
                    if (line.Trim().Length > 0) package.Write(Convert.FromBase64String(line.Trim()));
                    else package.Write(new byte[0]);
                }
                // Each send gets a new token, so only the confirmation for the latest package
                // renames the file. The new token also replaces a request left unanswered, so
                // Reset keeps it.
                info.Token = nextToken++;
                info.RequestedAt = 0f;
                current.m_rpc.Invoke(ReturnRpc, info.Token, package);
            }
        }

        private void Returned(ZRpc rpc, int token)
        {
            ZNetPeer peer = FindPeer(rpc);
            Peer info;
            if (peer == null || !peers.TryGetValue(rpc, out info) || token != info.Token) return;
            string file = FileFor(peer);
            if (!File.Exists(file)) return;
            // A missing file means an earlier confirmation already handled it. Otherwise the file
            // is renamed with a local time stamp rather than deleted.
            string done = file + ".returned-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
            File.Move(file, done);
            info.Token = 0;
            log.LogInfo("Kept items returned to " + peer.m_playerName + ".");
        }

        /// <summary>
        /// Drops state for every connection not in the given list. A connection seen again later is
        /// tracked afresh, with a new 30-second grace period.
        /// </summary>
        internal void Forget(List<ZNetPeer> connected)
        {
            var live = new HashSet<ZRpc>();
            foreach (var peer in connected)
            {
                if (peer.m_rpc != null) live.Add(peer.m_rpc);
            }
            foreach (var rpc in new List<ZRpc>(peers.Keys))
            {
                if (!live.Contains(rpc)) peers.Remove(rpc);
            }
        }

        /// <summary>
        /// A linear search of the current peers by connection reference. It returns null once the
        /// peer has left.
        /// </summary>
        private static ZNetPeer FindPeer(ZRpc rpc)
        {
            foreach (var peer in ZNet.instance.GetPeers())
            {
                if (peer.m_rpc == rpc) return peer;
            }
            return null;
        }

        /// <summary>
        /// Gives the Portuguese text only when the selected language is Portuguese_Brazilian.
        /// Otherwise, including when no localization exists yet, it gives the English text.
        /// </summary>
        private static string Text(string english, string portuguese)
        {
            var localization = Localization.instance;
            return localization != null && localization.GetSelectedLanguage() == "Portuguese_Brazilian"
                ? portuguese : english;
        }

        // ---- client side -------------------------------------------------

        private static readonly Dictionary<int, List<ItemDrop.ItemData>> pending = new Dictionary<int, List<ItemDrop.ItemData>>();
        /// <summary>
        /// Return packages waiting for a local player. It never holds more than one entry, because
        /// each new package replaces the last.
        /// </summary>
        private static readonly List<KeyValuePair<int, ZPackage>> toReturn = new List<KeyValuePair<int, ZPackage>>();
        /// <summary>
        /// A change of this connection clears all client state and registers the handlers on the
        /// new one.
        /// </summary>
        private static ZRpc server;
        /// <summary>
        /// On the client, when the current connection was picked up and the next time the hello
        /// may be repeated. Hellos stop 60 seconds after joinedAt.
        /// </summary>
        private static float joinedAt;
        private static float helloAt;

        internal static void ClientTick(ZNet net)
        {
            var link = net ? net.GetServerPeer() : null;
            var host = link != null ? link.m_rpc : null;
            float now = Time.unscaledTime;
            if (host != server)
            {
                server = host;
                joinedAt = now;
                helloAt = now + 5f;
                pending.Clear();
                toReturn.Clear();
                if (host != null)
                {
                    host.Register<int>(RequestRpc, OnRequest);
                    host.Register<int, bool>(AckRpc, OnAck);
                    host.Register<int, ZPackage>(ReturnRpc, delegate(ZRpc r, int token, ZPackage items)
                    {
                        if (r == server)
                        {
                            // Each package holds everything kept, so only the newest counts.
                            toReturn.Clear();
                            toReturn.Add(new KeyValuePair<int, ZPackage>(token, items));
                        }
                    });
                    // The hello marks this client as supported on the server, which lets requests
                    // and returns be sent to it.
                    host.Invoke(HelloRpc);
                }
            }
            else if (host != null && now >= helloAt && now - joinedAt < 60f)
            {
                // Repeats the hello every 5 seconds within a minute of connecting, so the server
                // still gets one if an earlier hello arrived before its handler was registered.
                helloAt = now + 5f;
                host.Invoke(HelloRpc);
            }

            Player player = Player.m_localPlayer;
            // Waits until a local player exists, so a package that arrives earlier is applied
            // later. The confirmation carries the token of the package just applied.
            if (player && toReturn.Count > 0 && server != null)
            {
                foreach (var pair in toReturn)
                {
                    GiveBack(player, pair.Value);
                }
                server.Invoke(ReturnedRpc, toReturn[toReturn.Count - 1].Key);
                toReturn.Clear();
            }
        }

        /// <summary>
        /// Collects every item that is neither teleportable nor equipped, without removing any of
        /// them. Clones go into a scratch 8 by 32 inventory, and its saved form is sent. The chosen
        /// originals are kept under the token until the ack arrives.
        /// </summary>
        private static void OnRequest(ZRpc rpc, int token)
        {
            Player player = Player.m_localPlayer;
            if (rpc != server || !player) return;
            var chosen = new List<ItemDrop.ItemData>();
            var copy = new Inventory("SpawnIslandLock", null, 8, 32);
            var inventory = player.GetInventory();
            foreach (var item in inventory.GetAllItems())
            {
                if (item.m_shared == null || item.m_shared.m_teleportable || item.m_equipped) continue;
                chosen.Add(item);
                copy.AddItem(item.Clone());
            }
            pending[token] = chosen;
            var package = new ZPackage();
            copy.Save(package);
            rpc.Invoke(DataRpc, token, package);
        }

        /// <summary>
        /// Only a known token from the current server counts, and it is used up either way. On a
        /// failed save, or with no player, the items stay put, and the message appears only when
        /// something was removed.
        /// </summary>
        private static void OnAck(ZRpc rpc, int token, bool ok)
        {
            List<ItemDrop.ItemData> chosen;
            if (rpc != server || !pending.TryGetValue(token, out chosen)) return;
            pending.Remove(token);
            Player player = Player.m_localPlayer;
            if (!ok || !player || chosen.Count == 0) return;
            Inventory inventory = player.GetInventory();
            foreach (var item in chosen) inventory.RemoveItem(item);
            player.Message(MessageHud.MessageType.Center, Text(
                "Items that cannot go through portals were kept on the server",
                "Itens que não passam por portal ficaram guardados no servidor"));
        }

        /// <summary>
        /// Each non-empty line is loaded into its own scratch inventory and its items are moved
        /// over. An item the inventory cannot take is dropped about a step ahead of the player and
        /// raised one unit.
        /// </summary>
        private static void GiveBack(Player player, ZPackage package)
        {
            Inventory inventory = player.GetInventory();
            int count = package.ReadInt();
            for (int i = 0; i < count; i++)
            {
                byte[] bytes = package.ReadByteArray();
                if (bytes.Length == 0) continue;
                var copy = new Inventory("SpawnIslandLock", null, 8, 32);
                copy.Load(new ZPackage(bytes));
                foreach (var item in new List<ItemDrop.ItemData>(copy.GetAllItems()))
                {
                    if (inventory.CanAddItem(item) && inventory.AddItem(item)) continue;
                    ItemDrop.DropItem(item, item.m_stack, player.transform.position + player.transform.forward + Vector3.up, Quaternion.identity);
                }
            }
            player.Message(MessageHud.MessageType.Center, Text(
                "Your kept items were returned", "Seus itens guardados foram devolvidos"));
        }
    }
}
