using System;
using System.Collections;
using System.Reflection;
using System.IO;
using System.Net.Http;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

// The plug-in, the stand-ins and the host keep static state, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SpawnIslandLock.Tests
{
    /// <summary>
    /// Starts the example host's dedicated server in a fresh game folder, captures what it prints
    /// and runs frames at a test-controlled time. The map render is left out unless asked for.
    /// </summary>
    internal sealed class TestHost : IDisposable
    {
        internal readonly string Folder = Path.Combine(Path.GetTempPath(), "sil-" + Guid.NewGuid().ToString("N"));
        internal readonly DedicatedServer Server;
        internal readonly ZNet Net;
        /// <summary>
        /// The clock goes on across tests, as in one long-running process.
        /// </summary>
        private static float clock = 1f;
        internal float Now { get { return clock; } set { clock = value; } }
        private readonly StringWriter log = new StringWriter();
        private readonly TextWriter console = Console.Out;

        /// <param name="config">Lines written into the .cfg before the start, e.g. "[Rules]\nNoSkillGain = true".</param>
        internal TestHost(string config = null, bool portalNetwork = false, bool map = false, string world = "Island")
        {
            Directory.CreateDirectory(ConfigFolder);
            if (config != null) File.WriteAllText(ConfigFile, config);
            Console.SetOut(TextWriter.Synchronized(log));
            // The seeds of plug-ins destroyed by earlier tests stay in the area service's static
            // list and would seed their boundary into the new world, so they are dropped.
            ((IList)typeof(BraleRex.AreaService).GetField("seeds", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
            Server = DedicatedServer.Start(Folder, world, portalNetwork);
            Net = ZNet.instance;
            if (!map) AssetBundle.loaded.Clear();
        }

        /// <summary>
        /// The boundary switched on for the running world, as the editor leaves it.
        /// </summary>
        internal const string Enforced = "[World]\nName = Island\n[Area]\nEnabled = true\n";

        internal string ConfigFolder { get { return Path.Combine(Folder, "BepInEx", "config"); } }
        internal string ConfigFile { get { return Path.Combine(ConfigFolder, "renritix.spawnislandlock.cfg"); } }
        internal string Log { get { return log.ToString(); } }

        /// <summary>
        /// Runs frames a quarter second apart until the given seconds have passed.
        /// </summary>
        internal void Run(float seconds)
        {
            for (float end = Now + seconds; Now < end;)
            {
                Now += 0.25f;
                Server.Step(Now);
            }
        }

        /// <summary>
        /// The area editor's address, as printed at the start.
        /// </summary>
        internal string EditorAddress
        {
            get
            {
                const string ready = "Area editor ready at ";
                string text = Log;
                int at = text.IndexOf(ready);
                return at < 0 ? null : text.Substring(at + ready.Length, text.IndexOf('\n', at) - at - ready.Length).Trim();
            }
        }

        /// <summary>
        /// A request to the editor; frames keep running so that saves are applied.
        /// </summary>
        internal HttpResponseMessage Send(HttpRequestMessage request)
        {
            using (var client = new HttpClient())
            {
                var reply = client.SendAsync(request);
                while (!reply.Wait(20)) Run(0.25f);
                return reply.Result;
            }
        }

        /// <summary>
        /// Adds a player as the game would: a ready peer whose connection is linked to a client
        /// end, a routed RPC endpoint for it, and its character owned by it with the player prefab.
        /// </summary>
        internal Player AddPlayer(long uid, Vector3 position)
        {
            var player = new Player { Uid = uid, Server = new ZRpc(), Client = new ZRpc(), Routed = new ZRoutedRpc(uid, false) };
            ZRpc.Link(player.Server, player.Client);
            player.Character = ZDOMan.instance.CreateNewZDO(position, "Player".GetStableHashCode());
            player.Character.SetOwner(uid);
            player.Peer = new ZNetPeer { m_rpc = player.Server, m_uid = uid, m_playerName = "Player " + uid, m_socket = new ZSocket("host" + uid), m_characterID = player.Character.m_uid, m_refPos = position };
            Net.OnNewConnection(player.Peer);
            return player;
        }

        /// <summary>
        /// A client session of this server: a client ZNet whose server peer is linked to a new
        /// peer on the server. ZNet.instance is left on the server.
        /// </summary>
        internal ZNet Connect(long uid)
        {
            var serverEnd = new ZRpc();
            var clientEnd = new ZRpc();
            ZRpc.Link(serverEnd, clientEnd);
            ZNet client = new GameObject("client").AddComponent<ZNet>();
            client.m_isServer = false;
            client.m_isDedicated = false;
            client.OnNewConnection(new ZNetPeer { m_rpc = clientEnd, m_uid = DedicatedServer.SessionID, m_server = true });
            ZNet.instance = Net;
            Net.OnNewConnection(new ZNetPeer { m_rpc = serverEnd, m_uid = uid, m_playerName = "Client " + uid, m_socket = new ZSocket("client" + uid) });
            return client;
        }

        public void Dispose()
        {
            Server.Stop();
            Console.SetOut(console);
            try { Directory.Delete(Folder, true); } catch (IOException) { }
        }

        internal sealed class Player
        {
            internal long Uid;
            internal ZNetPeer Peer;
            internal ZRpc Server, Client;
            internal ZRoutedRpc Routed;
            internal ZDO Character;

            internal void MoveTo(Vector3 position)
            {
                Character.SetPosition(position);
                Peer.m_refPos = position;
            }
        }
    }
}
