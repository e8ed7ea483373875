/*
 * The short host: does the loader's and the game's part for a dedicated server on the stand-ins,
 * and no more. It creates the stand-in world, loads the plug-in through the chainloader, runs
 * frames with the real clock until Ctrl+C and then destroys the plug-in. No players, commands or
 * menus. Usage: DedicatedServer [GAME_FOLDER (default ./server)] [WORLD] [--portal-network]
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.Rendering;

public sealed class DedicatedServer
{
    public const long SessionID = 1;
    public const string MapBundle = "map";
    private readonly List<GameObject> objects = new List<GameObject>();

    /// <summary>
    /// The world spawn: the start location, which the host places near the origin.
    /// </summary>
    public static readonly Vector3 Spawn = new Vector3(12f, 59f, -20f);

    public static DedicatedServer Start(string gameFolder, string worldName, bool portalNetwork)
    {
        var server = new DedicatedServer();
        Paths.GameRootPath = Path.GetFullPath(gameFolder);
        SystemInfo.graphicsDeviceType = GraphicsDeviceType.Null;
        Application.streamingAssetsPath = Path.Combine(AppContext.BaseDirectory, "StreamingAssets");
        AssetBundle.loaded.Clear();
        AssetBundle.loaded.Add(new AssetBundle { name = MapBundle });
        Chainloader.PluginInfos.Clear();

        GameObject scene = server.Create("_NetScene");
        ZNet net = scene.AddComponent<ZNet>();
        net.m_world = new World { m_name = worldName, m_seedName = "Seed" + worldName, m_uid = 1000 + (worldName.GetStableHashCode() & 0xffff) };
        ZoneSystem zone = scene.AddComponent<ZoneSystem>();
        zone.m_locationInstances.Add(new ZoneSystem.LocationInstance { m_name = "StartTemple", m_position = Spawn });
        Game game = scene.AddComponent<Game>();
        game.m_playerPrefab = server.Create("Player");
        game.m_playerPrefab.AddComponent<Player>();
        ZDOMan.instance = new ZDOMan(SessionID);
        ZRoutedRpc.instance = new ZRoutedRpc(SessionID, true);
        scene.AddComponent<ZNetScene>().m_prefabs.Add(game.m_playerPrefab);
        scene.AddComponent<RandEventSystem>();
        WorldGenerator.instance = new WorldGenerator();
        scene.AddComponent<Minimap>();
        scene.AddComponent<EnvMan>();

        var plugins = typeof(SpawnIslandLock.Plugin).Assembly.GetTypes().ToList();
        if (portalNetwork) plugins.Add(typeof(PortalNetwork.PortalNetworkPlugin));
        Chainloader.LoadPlugins(plugins);
        return server;
    }

    private GameObject Create(string name)
    {
        var go = new GameObject(name);
        objects.Add(go);
        return go;
    }

    /// <summary>
    /// Runs one frame at the given time in seconds.
    /// </summary>
    public void Step(float now)
    {
        Time.unscaledTime = now;
        Time.realtimeSinceStartup = now;
        MonoBehaviour.RunFrame();
    }

    /// <summary>
    /// Destroys the plug-ins, which then get OnDestroy, and the stand-in world.
    /// </summary>
    public void Stop()
    {
        foreach (PluginInfo info in Chainloader.PluginInfos.Values) UnityEngine.Object.Destroy(info.Instance.gameObject);
        foreach (GameObject go in objects) UnityEngine.Object.Destroy(go);
    }

    public static void Main(string[] args)
    {
        var positional = args.Where(a => !a.StartsWith("--")).ToArray();
        DedicatedServer server = Start(positional.Length > 0 ? positional[0] : "./server", positional.Length > 1 ? positional[1] : "Dedicated", args.Contains("--portal-network"));
        bool running = true;
        Console.CancelKeyPress += (sender, e) => { e.Cancel = true; running = false; };
        var clock = Stopwatch.StartNew();
        while (running)
        {
            server.Step((float)clock.Elapsed.TotalSeconds);
            Thread.Sleep(20);
        }
        server.Stop();
        Console.WriteLine("Stopped.");
    }
}
