/*
 * Checks what the plug-in sets up on a dedicated start versus a client start. The dedicated test
 * reads the generated .cfg for every default, the BraleRex limit layer left in AppDomain data, and
 * the editor page served over HTTP. After disposal it checks that the patches are gone and the
 * editor port is closed. The client test loads the plug-in through the Chainloader with
 * ZNet.instance on a client, and uses Patched to see which methods carry patches under the
 * plug-in's id.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using BepInEx.Bootstrap;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class StartTests
    {
        /// <summary>
        /// The Harmony id, the Chainloader.PluginInfos key and the .cfg file name stem all use this
        /// value.
        /// </summary>
        private const string Id = "renritix.spawnislandlock";

        [Fact]
        public void DedicatedStartBindsSettingsRegistersTheLimitLayerAndServesTheEditor()
        {
            string address;
            using (var host = new TestHost())
            {
                host.Run(1f);
                Assert.Contains("Spawn Island Lock 0.5.5 loaded on the dedicated server.", host.Log);
                string cfg = File.ReadAllText(host.ConfigFile);
                // These are substring checks on the whole file: the two Enabled entries show one
                // default on and one off, but not which section holds which.
                foreach (string key in new[] { "[General]", "Enabled = True", "[World]", "Name = ", "HideSeedText = True", "[Area]", "Enabled = False", "RequireValidBoundary = True", "File = SpawnIslandLock.area.txt",
                    "[Rules]", "DisablePortals = False", "DisableRaids = False", "NoHostileMobs = False", "KeepBosses = True", "NoArrowFire = False", "NoSkillGain = False", "RetainNonTeleportable = False",
                    "[Visual]", "NearbyBoundary = True", "[Biomes]", "MaxBiome = Meadows", "BlockDrops = False", "BlockMining = False", "BlockChests = False" })
                    Assert.Contains(key, cfg);
                Assert.Equal("limit", AppDomain.CurrentDomain.GetData("BraleRex.Layers"));
                Assert.NotNull(AppDomain.CurrentDomain.GetData("BraleRex.Check.limit"));
                Assert.StartsWith("group rules\nitem enabled|Enabled|switch|1\n", BraleRex.Options.Read("limit"));
                address = host.EditorAddress;
                // The address comes from the start-up log and is kept past the using block for the
                // closed-port check.
                Assert.StartsWith("http://localhost:29460/", address);
                Assert.True(File.Exists(Path.Combine(host.ConfigFolder, "BraleRex", "Area editor.html")));
                var page = host.Send(new HttpRequestMessage(HttpMethod.Get, address));
                Assert.Equal(200, (int)page.StatusCode);
                Assert.Contains("Island", page.Content.ReadAsStringAsync().Result);
                Assert.True(Harmony.HasAnyPatches(Id));
            }
            Assert.False(Harmony.HasAnyPatches(Id));
            Assert.ThrowsAny<Exception>(() => new TcpClient("localhost", new Uri(address).Port));
        }

        /// <summary>
        /// Patches under other owners' ids do not count, so only the plug-in's own patches make
        /// this true.
        /// </summary>
        private static bool Patched(Type type, string method)
        {
            var info = Harmony.GetPatchInfo(AccessTools.Method(type, method));
            return info != null && info.Owners.Contains(Id);
        }

        [Fact]
        public void ClientStartInstallsOnlyTheSharedPatches()
        {
            ZNet client;
            using (var host = new TestHost("[World]\nHideSeedText = true\n"))
            {
                // The client ZNet outlives the host and is destroyed in the finally block.
                client = host.Connect(2);
                Assert.Equal("SpawnIslandLock:SeedHidden", client.m_world.m_seedName);
            }
            string folder = Path.Combine(Path.GetTempPath(), "sil-" + Guid.NewGuid().ToString("N"));
            BepInEx.Paths.GameRootPath = folder;
            // TestHost sets a Null graphics device; this start uses Vulkan, with ZNet.instance on
            // the client.
            SystemInfo.graphicsDeviceType = GraphicsDeviceType.Vulkan;
            ZNet.instance = client;
            Chainloader.PluginInfos.Clear();
            Chainloader.LoadPlugins(new[] { typeof(Plugin) });
            var plugin = Chainloader.PluginInfos[Id].Instance;
            try
            {
                MonoBehaviour.RunFrame();
                Assert.True(Patched(typeof(Skills), "RaiseSkill"));
                Assert.False(Patched(typeof(RandEventSystem), "UpdateRandomEvent"));
                Assert.False(Patched(typeof(ZNet), "SendPeerInfo"));
                var terminal = new GameObject("terminal").AddComponent<Terminal>();
                terminal.TryRunCommand("printseeds");
                Assert.Equal(new[] { "This server has disabled printseeds." }, terminal.m_chatBuffer);
                // The config file exists but is empty and no BraleRex folder is made, so nothing
                // is bound or written here.
                Assert.Equal("", File.ReadAllText(Path.Combine(folder, "BepInEx", "config", Id + ".cfg")));
                Assert.False(Directory.Exists(Path.Combine(folder, "BepInEx", "config", "BraleRex")));
            }
            finally
            {
                UnityEngine.Object.Destroy(plugin.gameObject);
                UnityEngine.Object.Destroy(client.gameObject);
                Directory.Delete(folder, true);
            }
        }
    }
}
