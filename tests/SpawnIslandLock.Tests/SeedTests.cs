/*
 * Checks that seed text stays private: a client session gets a placeholder seed name, matchmaking
 * swaps a name equal to the seed for the world name, and printseeds is refused on both server and
 * client. The last test installs its own transpiler on ZNet.SendPeerInfo before the host starts,
 * so the plug-in finds no seed read to replace. It then checks that start-up logs this and goes
 * on.
 */
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace SpawnIslandLock.Tests
{
    public class SeedTests
    {
        /// <summary>
        /// Tests compare whole chat buffers against this one line, so any extra console output
        /// fails them.
        /// </summary>
        private const string Refused = "This server has disabled printseeds.";

        private static List<string> Console(string command)
        {
            Terminal terminal = RuleTests.Make<Terminal>(Vector3.zero);
            terminal.TryRunCommand(command);
            return terminal.m_chatBuffer;
        }

        private static string Registered(string name)
        {
            ZSteamMatchmaking.RegisterServer("Server", false, name);
            ZPlayFabMatchmaking.RegisterServer("Server", false, name);
            // If the two services rewrite the name differently, the test fails here instead of
            // returning only the first service's result.
            Assert.Equal(ZSteamMatchmaking.m_registeredWorld, ZPlayFabMatchmaking.m_registeredWorld);
            return ZSteamMatchmaking.m_registeredWorld;
        }

        [Fact]
        public void HideSeedTextKeepsTheSeedNameOffTheNetworkAndRefusesPrintseeds()
        {
            using (var host = new TestHost(RuleTests.World + "HideSeedText = true\n"))
            using (var client = new GameClient(host, 2))
            {
                client.Run(0.5f);
                Assert.Equal("SpawnIslandLock:SeedHidden", client.Net.m_world.m_seedName);
                // A name other than the seed, such as Lobby, passes through unchanged.
                Assert.Equal("Island", Registered("SeedIsland"));
                Assert.Equal("Lobby", Registered("Lobby"));
                Assert.Equal(new[] { Refused }, Console("printseeds"));
                // With ZNet.instance on the client the refusal must still appear; the instance is
                // then put back on the host for the rest of the block.
                ZNet.instance = client.Net;
                Assert.Contains(Refused, Console("printseeds"));
                ZNet.instance = host.Net;
            }
            using (var host = new TestHost(RuleTests.World + "HideSeedText = false\n"))
            {
                Assert.Equal("SeedIsland", host.Connect(2).m_world.m_seedName);
                Assert.Equal("SeedIsland", Registered("SeedIsland"));
                Assert.Equal(new[] { "Seed: SeedIsland" }, Console("printseeds"));
            }
        }

        [Fact]
        public void PrintseedsIsMatchedOnTheFirstWordInAnyCaseAfterWhitespace()
        {
            using (var host = new TestHost(RuleTests.World))
            {
                // Leading whitespace, any case, and words or a newline after the first word still
                // count as printseeds.
                foreach (string blocked in new[] { "printseeds", "  PrintSeeds now", "\tPRINTSEEDS\n" })
                    Assert.Equal(new[] { Refused }, Console(blocked));
                // A longer word, the name in a later word, a split name and a blank line are not
                // refused.
                foreach (string passed in new[] { "printseedsx", "say printseeds", "print seeds", " " })
                    Assert.DoesNotContain(Refused, Console(passed));
            }
        }

        private static string SeedOf(World world) { return world.m_seedName; }

        /// <summary>
        /// Another patch that already rewrote the seed read leaves the plug-in nothing to replace.
        /// </summary>
        private static IEnumerable<CodeInstruction> TakeSeedReads(IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                // Each load of World.m_seedName becomes a call to SeedOf, which returns the same
                // field, so behaviour stays the same but no such load remains for the plug-in to
                // match.
                if (instruction.opcode == OpCodes.Ldfld && Equals(instruction.operand, AccessTools.Field(typeof(World), "m_seedName")))
                    yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(SeedTests), nameof(SeedOf)));
                else
                    yield return instruction;
            }
        }

        [Fact]
        public void AFailureToInstallSeedPrivacyIsLoggedAndTheStartGoesOn()
        {
            var other = new Harmony("tests.seedreads");
            MethodInfo sendPeerInfo = AccessTools.Method(typeof(ZNet), "SendPeerInfo");
            other.Patch(sendPeerInfo, transpiler: new HarmonyMethod(typeof(SeedTests), nameof(TakeSeedReads)));
            try
            {
                using (var host = new TestHost(RuleTests.World))
                {
                    Assert.Contains("Seed text privacy could not be fully installed", host.Log);
                    Assert.Contains("Spawn Island Lock 0.5.5 loaded on the dedicated server.", host.Log);
                    Assert.Equal(new[] { Refused }, Console("printseeds"));
                }
            }
            finally
            {
                other.UnpatchAll("tests.seedreads");
            }
        }
    }
}
