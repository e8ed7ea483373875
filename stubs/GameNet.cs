/*
 * Stand-in for the game's network layer, which cannot be had here: packages, the two ends of a
 * connection, routed calls between peers, the session object with its peers and world, and the
 * matchmaking registrations. Calls really go through packages as bytes. The host links a
 * server-side end to a client-side end with ZRpc.Link.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

public sealed class ZPackage
{
    private readonly MemoryStream stream;
    private readonly BinaryWriter writer;
    private readonly BinaryReader reader;

    public ZPackage() : this(new byte[0]) { }
    public ZPackage(byte[] data)
    {
        stream = new MemoryStream();
        stream.Write(data, 0, data.Length);
        stream.Position = 0;
        writer = new BinaryWriter(stream);
        reader = new BinaryReader(stream);
    }

    public byte[] GetArray() { return stream.ToArray(); }

    public void Write(int v) { writer.Write(v); }
    public void Write(uint v) { writer.Write(v); }
    public void Write(long v) { writer.Write(v); }
    public void Write(float v) { writer.Write(v); }
    public void Write(bool v) { writer.Write(v); }
    public void Write(string v) { writer.Write(v); }
    public void Write(ushort v) { writer.Write(v); }
    public void Write(byte[] v) { writer.Write(v.Length); writer.Write(v); }
    public void Write(Vector3 v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); }
    public void Write(Quaternion v) { writer.Write(v.x); writer.Write(v.y); writer.Write(v.z); writer.Write(v.w); }
    public void Write(ZPackage v) { Write(v.GetArray()); }

    public int ReadInt() { return reader.ReadInt32(); }
    public uint ReadUInt() { return reader.ReadUInt32(); }
    public long ReadLong() { return reader.ReadInt64(); }
    public float ReadSingle() { return reader.ReadSingle(); }
    public bool ReadBool() { return reader.ReadBoolean(); }
    public string ReadString() { return reader.ReadString(); }
    public ushort ReadUShort() { return reader.ReadUInt16(); }
    public byte[] ReadByteArray() { return reader.ReadBytes(ReadInt()); }
    public Vector3 ReadVector3() { return new Vector3(ReadSingle(), ReadSingle(), ReadSingle()); }
    public Quaternion ReadQuaternion() { return new Quaternion(ReadSingle(), ReadSingle(), ReadSingle(), ReadSingle()); }
    public ZPackage ReadPackage() { return new ZPackage(ReadByteArray()); }

    /// <summary>
    /// Writes call arguments by their runtime type; an unsupported type is a programming error.
    /// </summary>
    internal static ZPackage Pack(object[] args)
    {
        var package = new ZPackage();
        foreach (object arg in args)
        {
            switch (arg)
            {
                case int v: package.Write(v); break;
                case uint v: package.Write(v); break;
                case long v: package.Write(v); break;
                case float v: package.Write(v); break;
                case bool v: package.Write(v); break;
                case string v: package.Write(v); break;
                case ushort v: package.Write(v); break;
                case byte[] v: package.Write(v); break;
                case Vector3 v: package.Write(v); break;
                case Quaternion v: package.Write(v); break;
                case ZPackage v: package.Write(v); break;
                default: throw new ArgumentException("Unsupported RPC argument " + (arg == null ? "null" : arg.GetType().Name));
            }
        }
        package.stream.Position = 0;
        return package;
    }

    internal T Read<T>()
    {
        object value;
        Type type = typeof(T);
        if (type == typeof(int)) value = ReadInt();
        else if (type == typeof(uint)) value = ReadUInt();
        else if (type == typeof(long)) value = ReadLong();
        else if (type == typeof(float)) value = ReadSingle();
        else if (type == typeof(bool)) value = ReadBool();
        else if (type == typeof(string)) value = ReadString();
        else if (type == typeof(ushort)) value = ReadUShort();
        else if (type == typeof(byte[])) value = ReadByteArray();
        else if (type == typeof(Vector3)) value = ReadVector3();
        else if (type == typeof(Quaternion)) value = ReadQuaternion();
        else if (type == typeof(ZPackage)) value = ReadPackage();
        else throw new ArgumentException("Unsupported RPC parameter " + type.Name);
        return (T)value;
    }
}

/// <summary>
/// One end of a connection. Invoke runs the handler registered under the name on the linked end,
/// with that end as the sender; a name with no handler there is dropped. An end that a session
/// took as a peer's connection runs its handlers with ZNet.instance on that session, as the
/// process at that end would.
/// </summary>
public sealed class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, ZPackage>> handlers = new Dictionary<string, Action<ZRpc, ZPackage>>();
    private ZRpc other;
    internal ZNet session;

    public static void Link(ZRpc a, ZRpc b) { a.other = b; b.other = a; }

    public void Register(string name, Action<ZRpc> f) { handlers[name] = (r, p) => f(r); }
    public void Register<T>(string name, Action<ZRpc, T> f) { handlers[name] = (r, p) => f(r, p.Read<T>()); }
    public void Register<T, U>(string name, Action<ZRpc, T, U> f) { handlers[name] = (r, p) => f(r, p.Read<T>(), p.Read<U>()); }

    public void Invoke(string method, params object[] parameters)
    {
        if (other == null) return;
        ZPackage package = ZPackage.Pack(parameters);
        if (!other.handlers.TryGetValue(method, out var handler)) return;
        ZNet caller = ZNet.instance;
        if (other.session) ZNet.instance = other.session;
        try { handler(other, package); }
        finally { ZNet.instance = caller; }
    }
}

/// <summary>
/// Routed calls between peers: each peer's instance is known by its uid. A call runs the handler
/// on the addressed peer's instance (with no target, the server's) with the caller's uid as sender.
/// </summary>
public sealed class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    private static readonly Dictionary<long, ZRoutedRpc> peers = new Dictionary<long, ZRoutedRpc>();
    private static ZRoutedRpc server;
    private readonly Dictionary<string, Action<long, ZPackage>> handlers = new Dictionary<string, Action<long, ZPackage>>();
    public readonly long m_id;
    /// <summary>
    /// Set by a host that runs a client in the same process: calls to this instance then wait here
    /// until the host runs them in the client's frame, where the game handles them.
    /// </summary>
    public List<Action> m_held;

    public ZRoutedRpc(long id, bool isServer)
    {
        m_id = id;
        peers[id] = this;
        if (isServer) server = this;
    }

    public void Register(string name, Action<long> f) { handlers[name] = (s, p) => f(s); }
    public void Register<T>(string name, Action<long, T> f) { handlers[name] = (s, p) => f(s, p.Read<T>()); }
    public void Register<T, U, V>(string name, Action<long, T, U, V> f) { handlers[name] = (s, p) => f(s, p.Read<T>(), p.Read<U>(), p.Read<V>()); }

    public void InvokeRoutedRPC(string methodName, params object[] parameters) { Route(server, methodName, parameters); }

    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        peers.TryGetValue(targetPeerID, out var target);
        Route(target, methodName, parameters);
    }

    private void Route(ZRoutedRpc target, string methodName, object[] parameters)
    {
        ZPackage package = ZPackage.Pack(parameters);
        if (target == null || !target.handlers.TryGetValue(methodName, out var handler)) return;
        if (target.m_held != null) target.m_held.Add(() => handler(m_id, package));
        else handler(m_id, package);
    }
}

public sealed class ZSocket
{
    private readonly string host;
    public ZSocket(string host) { this.host = host; }
    public string GetHostName() { return host; }
}

public sealed class ZNetPeer
{
    public ZRpc m_rpc;
    public ZSocket m_socket;
    public long m_uid;
    public string m_playerName = "";
    public ZDOID m_characterID = ZDOID.None;
    public Vector3 m_refPos;
    public bool m_server;

    /// <summary>
    /// A peer is ready once its uid is known.
    /// </summary>
    public bool IsReady() { return m_uid != 0; }
}

public sealed class World
{
    public string m_name = "";
    public string m_seedName = "";
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public enum ConnectionStatus { None, Connecting, Connected, ErrorVersion }

    public static ZNet instance;
    public World m_world;
    public bool m_isServer = true;
    public bool m_isDedicated = true;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    /// <summary>
    /// The world of the session this process runs: on a client, the one the server sent.
    /// </summary>
    public static World World { get { return instance ? instance.m_world : null; } }

    private void Awake() { instance = this; }

    public bool IsServer() { return m_isServer; }
    public bool IsDedicated() { return m_isDedicated; }
    public List<ZNetPeer> GetPeers() { return m_peers; }

    public ZNetPeer GetServerPeer()
    {
        foreach (ZNetPeer peer in m_peers) if (peer.m_server) return peer;
        return null;
    }

    /// <summary>
    /// A client listens for the server's peer info; the server sends it to the new peer.
    /// </summary>
    public void OnNewConnection(ZNetPeer peer)
    {
        m_peers.Add(peer);
        peer.m_rpc.session = this;
        if (m_isServer) SendPeerInfo(peer.m_rpc);
        else peer.m_rpc.Register<ZPackage>("PeerInfo", RPC_PeerInfo);
    }

    public void Disconnect(ZNetPeer peer)
    {
        if (!m_peers.Remove(peer)) return;
        Console.WriteLine("Disconnected peer " + peer.m_uid + " (" + peer.m_playerName + ").");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void SendPeerInfo(ZRpc rpc)
    {
        var package = new ZPackage();
        package.Write(m_world.m_name);
        package.Write(m_world.m_seedName);
        package.Write(m_world.m_uid);
        rpc.Invoke("PeerInfo", package);
    }

    private void RPC_PeerInfo(ZRpc rpc, ZPackage package)
    {
        m_world = new World { m_name = package.ReadString(), m_seedName = package.ReadString(), m_uid = package.ReadLong() };
    }
}

public static class ZSteamMatchmaking
{
    public static string m_registeredWorld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterServer(string name, bool password, string worldName) { m_registeredWorld = worldName; }
}

public static class ZPlayFabMatchmaking
{
    public static string m_registeredWorld;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void RegisterServer(string name, bool password, string worldName) { m_registeredWorld = worldName; }
}
