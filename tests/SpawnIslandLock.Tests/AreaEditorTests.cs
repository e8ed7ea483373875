/*
 * Drives the area editor's HTTP endpoints on a running test host and checks the areas file and
 * plugin config on disk afterwards. The Areas helpers build the requests. Post sets an Origin and
 * the page's header so that a test can leave either one out. Text folds the status code and body
 * into one string, so a whole reply fits one assertion. The first test walks the page, map and
 * options endpoints in order, each step relying on the file the earlier save left. The second
 * checks when a saved limit layer turns the Area boundary setting on.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using BraleRex;
using Xunit;

namespace SpawnIslandLock.Tests
{
    /// <summary>
    /// Helpers for the area tests: the world's .areas file and requests to the editor.
    /// </summary>
    internal static class Areas
    {
        /// <summary>
        /// Creates the BraleRex folder under the host's config folder when it is missing, and names
        /// the file after the running world's uid, so each world has its own areas file.
        /// </summary>
        internal static string File(TestHost host)
        {
            string folder = Path.Combine(host.ConfigFolder, "BraleRex");
            Directory.CreateDirectory(folder);
            return Path.Combine(folder, "Island-" + ZNet.World.m_uid + ".areas");
        }

        internal static HttpResponseMessage Get(TestHost host, string path)
        {
            return host.Send(new HttpRequestMessage(HttpMethod.Get, host.EditorAddress + path));
        }

        /// <summary>
        /// A POST as the page sends it, or without the page's header, or from another origin.
        /// </summary>
        internal static HttpResponseMessage Post(TestHost host, string path, string text, bool header = true, string origin = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, host.EditorAddress + path) { Content = new StringContent(text, Encoding.UTF8, "text/plain") };
            // Without an explicit origin, the editor's own scheme, host and port are sent, as the
            // page itself would send them; passing another origin tests the cross-origin refusal.
            request.Headers.Add("Origin", origin ?? new Uri(host.EditorAddress).GetLeftPart(UriPartial.Authority));
            if (header) request.Headers.Add("X-BraleRex", "1");
            return host.Send(request);
        }

        internal static string Text(HttpResponseMessage reply)
        {
            // Reads the body synchronously, so a successful save comes out as "200 saved".
            return (int)reply.StatusCode + " " + reply.Content.ReadAsStringAsync().Result;
        }
    }

    public class AreaEditorTests
    {
        // The host's spawn (12, -20) lies in cell (1, -3).
        private const string SpawnIsland = "bralerex 1\narea limit Spawn island\nr -3 0-2\nend\n";

        [Fact]
        public void EditorServesThePageAndAreasSavesOrRefusesThemAndEditsTheRules()
        {
            using (var host = new TestHost())
            {
                host.Run(1f);
                string page = Areas.Text(Areas.Get(host, ""));
                Assert.StartsWith("200 <!DOCTYPE html>", page);
                Assert.Contains("<title>Areas - Island</title>", page);
                Assert.Contains("const LAYERS = \"limit\".split", page);
                Assert.Contains("const LOCKED = \"\",", page);
                // With no areas file yet, the editor answers with the header line alone, an empty
                // map.
                Assert.Equal("200 bralerex 1\n", Areas.Text(Areas.Get(host, "areas")));

                Assert.Equal("200 saved", Areas.Text(Areas.Post(host, "areas", SpawnIsland)));
                Assert.Equal(SpawnIsland, File.ReadAllText(Areas.File(host)));
                Assert.Equal("200 " + SpawnIsland, Areas.Text(Areas.Get(host, "areas")));
                // The log counts the saved areas per layer, here one limit area.
                Assert.Contains("Areas saved from the editor: 1 limit", host.Log);

                // A limit area at row 40, column 40 misses the spawn cell, so the save is refused
                // with 400 and the file keeps the earlier text, as checked below.
                Assert.Equal("400 Include the world spawn in the Limit area before saving.", Areas.Text(Areas.Post(host, "areas", "bralerex 1\narea limit Far\nr 40 40\nend\n")));
                Assert.Equal("400 The areas were not saved: Line 2: invalid layer.", Areas.Text(Areas.Post(host, "areas", "bralerex 1\narea Limit\nend\n")));
                // A missing X-BraleRex header and a foreign Origin both get the same generic
                // refusal, even though the body is a valid empty map.
                Assert.Equal("400 Invalid save request.", Areas.Text(Areas.Post(host, "areas", "bralerex 1\n", header: false)));
                Assert.Equal("400 Invalid save request.", Areas.Text(Areas.Post(host, "areas", "bralerex 1\n", origin: "http://example.com")));
                Assert.Equal(SpawnIsland, File.ReadAllText(Areas.File(host)));
                Assert.Equal("404 Not found.", Areas.Text(Areas.Get(host, "map.jpg")));
                // A layer without options answers 404, while a layer whose options reader throws
                // answers 500 further down.
                Assert.Equal("404 No options.", Areas.Text(Areas.Get(host, "options/build")));

                // Each option line reads item key|setting|kind|value; posting lines back in the
                // same form writes the setting into the config file.
                Assert.Contains("\nitem raids|DisableRaids|switch|0\n", Areas.Text(Areas.Get(host, "options/limit")));
                Assert.Equal("200 saved", Areas.Text(Areas.Post(host, "options/limit", "item raids|DisableRaids|switch|1\nitem skills|NoSkillGain|switch|0")));
                Assert.Contains("DisableRaids = True", File.ReadAllText(host.ConfigFile));
                Assert.Contains("\nitem raids|DisableRaids|switch|1\n", Areas.Text(Areas.Get(host, "options/limit")));

                // A layer whose options reader fails gets an error, and the editor keeps answering.
                Options.Register("broken", () => { throw new FormatException("Options unreadable."); }, text => null);
                Assert.Equal("500 Options unreadable.", Areas.Text(Areas.Get(host, "options/broken")));
                Assert.Equal("200 " + SpawnIsland, Areas.Text(Areas.Get(host, "areas")));
            }
        }

        [Fact]
        public void LimitLayerLoadedAtStartChangesNoSettingAndEveryLaterOneFromTheEditorSwitchesTheBoundaryOn()
        {
            using (var host = new TestHost())
            {
                File.WriteAllText(Areas.File(host), "bralerex 1\narea limit Spawn island\nr -3 1\nend\n");
                host.Run(2f);
                Assert.Contains("Limit area loaded. Cells: 1.", host.Log);
                // The regex stays inside the [Area] section, because [^\[] cannot run into the
                // next section header; a limit layer loaded at start leaves Enabled false.
                Assert.Matches(@"\[Area\][^\[]*Enabled = False", File.ReadAllText(host.ConfigFile));

                Assert.Equal("200 saved", Areas.Text(Areas.Post(host, "areas", SpawnIsland)));
                // A save from the editor counts as an update: it turns the boundary on and writes
                // the world name, Island, into the config.
                Assert.Contains("Limit area updated from the area editor. Cells: 3.", host.Log);
                string cfg = File.ReadAllText(host.ConfigFile);
                Assert.Contains("Name = Island", cfg);
                Assert.Matches(@"\[Area\][^\[]*Enabled = True", cfg);
            }
            // A world without a limit layer: the first one saved from the editor is an update too.
            using (var host = new TestHost())
            {
                host.Run(1f);
                Assert.Equal("200 saved", Areas.Text(Areas.Post(host, "areas", SpawnIsland)));
                // The extra run gives the host time to activate the boundary after the save.
                host.Run(0.5f);
                Assert.Contains("Limit area updated from the area editor. Cells: 3.", host.Log);
                Assert.Contains("Area boundary active.", host.Log);
                Assert.Contains("Name = Island", File.ReadAllText(host.ConfigFile));
            }
        }
    }
}
