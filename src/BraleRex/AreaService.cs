/*
 * Keeps the areas of the open world in memory, reloads them when the file on disk changes, fills
 * missing layers from registered seeds and, in the one hosting assembly, runs the local editor
 * server. Update drives everything: it notices a world opening or closing, polls the file every 2
 * seconds, runs the seeds and then the editor. Each assembly has its own copy of this class, so
 * the layer list, the host choice and the save checks are passed as AppDomain data under fixed
 * keys. Edits posted from the editor go through Apply, which parses them, keeps the locked limit
 * areas, runs the registered checks and saves. The stamp records each of this class's own writes,
 * so the next poll does not load that file again.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using BepInEx;
using BepInEx.Bootstrap;
using BepInEx.Logging;
using UnityEngine;

namespace BraleRex
{
    internal static class AreaService
    {
        // only one instance hosts the editor; the others see the file
        private const string HostKey = "BraleRex.EditorHost";
        /// <summary>
        /// First of ten consecutive ports that Host tries for the editor server; the first one that
        /// opens is kept.
        /// </summary>
        private const int FirstPort = 29460;

        /// <summary>
        /// A registered source of cells for one layer; OpenWorld clears Done on every seed, so each
        /// seed can run again for each world.
        /// </summary>
        private sealed class Seed
        {
            internal string Layer;
            internal string Name;
            /// <summary>
            /// Returns the cells to add, null while the answer is not yet known, or an empty set to
            /// add nothing.
            /// </summary>
            internal Func<HashSet<long>> Cells;
            internal bool Done;
            internal bool Restore;  // re-run the seed if its layer was lost with the file
        }

        /// <summary>
        /// Holds only the seeds registered in this assembly; RunSeeds walks them for every world.
        /// </summary>
        private static readonly List<Seed> seeds = new List<Seed>();

        // the mods communicate through the application domain: each assembly
        // has its own copy of these classes
        private const string LayersKey = "BraleRex.Layers";
        private const string CheckPrefix = "BraleRex.Check.";

        /// <summary>
        /// Appends the layer to the comma-separated list shared by all assemblies, at most once.
        /// Wrapping both sides in commas matches whole names only: with the list "build,fire",
        /// adding "fire" finds ",fire," and stops, while "fir" finds no match and is appended to
        /// give "build,fire,fir".
        /// </summary>
        private static void OnSeedAdded(string layer)
        {
            string layers;
            // Every copy of the class locks the same Type object, so two assemblies cannot read
            // the same list and each write back a version that lacks the other's layer.
            lock (typeof(AppDomain))
            {
                layers = AppDomain.CurrentDomain.GetData(LayersKey) as string ?? "";
                if (("," + layers + ",").Contains("," + layer + ","))
                    return;
                AppDomain.CurrentDomain.SetData(LayersKey,
                    layers.Length == 0 ? layer : layers + "," + layer);
            }
        }

        private static bool Announced(string layer)
        {
            var layers = AppDomain.CurrentDomain.GetData(LayersKey) as string ?? "";
            return ("," + layers + ",").Contains("," + layer + ",");
        }

        /// <summary>
        /// Evaluated on every call, so the result follows limit seeds that are registered later.
        /// </summary>
        private static bool LimitLocked()
        {
            // the spawn island mod keeps its own file when it does not seed the limit
            // layer itself; the editor then shows that file and does not save over it
            return !Announced("limit")
                && Chainloader.PluginInfos.ContainsKey(
                    "renritix.spawnislandlock");
        }

        /// <summary>
        /// Gives the layer list to the editor page and adds limit while it is locked, so the page
        /// still shows that layer: "build" becomes "build,limit".
        /// </summary>
        private static string LayersShown()
        {
            var layers = AppDomain.CurrentDomain.GetData(LayersKey) as string ?? "";
            if (LimitLocked())
                layers = layers.Length == 0 ? "limit" : layers + ",limit";
            return layers;
        }

        /// <summary>
        /// Stores the check as AppDomain data under its normalised layer, so Apply finds it in
        /// whichever assembly hosts the editor. The check returns null to allow a save or a reason
        /// to refuse it. A second registration for the same layer replaces the first.
        /// </summary>
        internal static void RegisterCheck(string layer,
            Func<HashSet<long>, string> check)
        {
            AppDomain.CurrentDomain.SetData(CheckPrefix + AreaMap.LayerId(layer), check);
        }

        /// <summary>
        /// Points the render cache and the locked-file watch at the new world; the MinValue stamp
        /// makes PollLocked read the locked file again.
        /// </summary>
        private static void OnWorldOpened(string key)
        {
            cacheBase = Path.Combine(Path.Combine(folder, "cache"), key);
            lockedPath = Path.Combine(Paths.ConfigPath, "SpawnIslandLock.area.txt");
            lockedStamp = DateTime.MinValue;
        }

        private static void OnWorldClosed()
        {
            // Drops the previous world's map path until Host sets the one for the new world.
            if (server != null) server.MapPath = null;
        }

        private static void OnAreasText()
        {
            // Copies the saved file into the editor after each load or seed save; a missing file
            // leaves the text the editor already has.
            if (server != null && File.Exists(areasPath))
                server.AreasText = File.ReadAllText(areasPath);
        }

        /// <summary>
        /// Runs after every Poll. While the lock holds it refreshes the locked limit text;
        /// otherwise it empties that text and resets the stamp, so a later lock reads the file
        /// again.
        /// </summary>
        private static void OnPoll()
        {
            if (server == null) return;
            if (LimitLocked()) PollLocked();
            else
            {
                server.LockedText = "";
                lockedStamp = DateTime.MinValue;
            }
        }

        private static World htmlWorld;
        private static string cacheBase;
        private static string lockedPath;
        private static DateTime lockedStamp;
        /// <summary>
        /// Earliest unscaled time for the next attempt to render the map; attempts are spaced 30
        /// seconds apart.
        /// </summary>
        private static float nextRender;

        /// <summary>
        /// Chooses the host once, and from then on only the host runs the server on each update.
        /// </summary>
        private static void EditorUpdate()
        {
            if (!hostChecked) ChooseHost();
            if (isHost) Host();
        }

        /// <summary>
        /// Releases the port and, if this assembly was the host, the host key. Clearing hostChecked
        /// makes this assembly choose again on its next update, and clearing htmlWorld gives the
        /// next server its page.
        /// </summary>
        private static void EditorStop()
        {
            if (server != null)
            {
                server.Dispose();
                server = null;
            }
            htmlWorld = null;
            if (isHost) try { AppDomain.CurrentDomain.SetData(HostKey, null); } catch { }
            isHost = false;
            hostChecked = false;
        }

        private static EditorServer server;
        private static WorldMapRenderer renderer;
        private static bool hostChecked;
        private static bool isHost;

        /// <summary>
        /// The first assembly that finds the key empty writes its mod name into it. Every assembly
        /// then compares the stored name with its own, so one of them becomes host. Checking and
        /// writing under the shared lock stops two assemblies from both seeing the key empty.
        /// </summary>
        private static void ChooseHost()
        {
            hostChecked = true;
            var domain = AppDomain.CurrentDomain;
            lock (typeof(AppDomain))
            {
                if (domain.GetData(HostKey) == null) domain.SetData(HostKey, mod);
                isHost = (domain.GetData(HostKey) as string) == mod;
            }
        }

        /// <summary>
        /// Starts the server on the first call, rebuilds the page when the world changes, supplies
        /// the map and passes posted edits to Apply.
        /// </summary>
        private static void Host()
        {
            if (server == null)
            {
                // A constructor that throws, for example on a port already in use, moves the loop
                // on to the next port.
                for (int port = FirstPort; port < FirstPort + 10; port++)
                {
                    try
                    {
                        server = new EditorServer(port, Path.Combine(folder, "editor.token"));
                        break;
                    }
                    catch (Exception) { server = null; }
                }
                if (server == null)
                {
                    log.LogWarning("Area editor not started: no free local port.");
                    // Giving up hosting stops further attempts in this assembly until EditorStop
                    // resets the choice.
                    isHost = false;
                    return;
                }
                // A new file is shown as just the header, which Parse accepts as an empty map.
                server.AreasText = File.Exists(areasPath) ? File.ReadAllText(areasPath) : "bralerex 1\n";
                WriteShortcut();
                log.LogInfo("Area editor ready at " + server.Address);
            }
            // The reference comparison rebuilds the page once for each opened world, filling in
            // its name, the layers shown and the locked layer.
            if (!ReferenceEquals(htmlWorld, world))
            {
                htmlWorld = world;
                server.Html = EditorHtml()
                    .Replace("__WORLD__", WebUtility.HtmlEncode(world.m_name))
                    .Replace("__LAYERS__", LayersShown())
                    .Replace("__LOCKED__", LimitLocked() ? "limit" : "");
            }
            // A finished cache is served directly. Otherwise a render starts only when none has
            // run yet or the last one has finished, and at most once every 30 seconds. Without a
            // minimap the timer still moves forward, so the next attempt waits another 30 seconds.
            if (WorldMapRenderer.Cached(cacheBase))
                server.MapPath = cacheBase;
            else if (renderer == null
                || (renderer.Finished && Time.unscaledTime >= nextRender))
            {
                if (Time.unscaledTime >= nextRender)
                {
                    nextRender = Time.unscaledTime + 30f;
                    if (Minimap.instance != null)
                        renderer = WorldMapRenderer.Start(cacheBase, log);
                }
            }
            server.Tick(Apply);
        }

        /// <summary>
        /// Reads the page embedded in this assembly. A missing resource gives a null stream, the
        /// reader throws, and a one-line placeholder page is served instead.
        /// </summary>
        private static string EditorHtml()
        {
            try
            {
                using (var stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("BraleRex.editor.html"))
                using (var reader = new StreamReader(stream, Encoding.UTF8))
                    return reader.ReadToEnd();
            }
            catch (Exception e)
            {
                log.LogWarning("Area editor page missing: " + e.Message);
                return "Area editor page missing.";
            }
        }

        /// <summary>
        /// Writes a small page in the config folder that redirects to the server address, so the
        /// editor can be opened from a file; failures are only logged.
        /// </summary>
        private static void WriteShortcut()
        {
            try
            {
                Directory.CreateDirectory(folder);
                var page = "<!DOCTYPE html><meta charset=\"utf-8\">" +
                    "<title>Area editor</title>" +
                    "<meta http-equiv=\"refresh\" content=\"0;url=" + server.Address + "\">" +
                    "<a href=\"" + server.Address + "\">Open the area editor</a>";
                File.WriteAllText(Path.Combine(folder, "Area editor.html"),
                    page, new UTF8Encoding(false));
            }
            catch (Exception e)
            {
                log.LogWarning("Area editor shortcut: " + e.Message);
            }
        }

        /// <summary>
        /// Reads the locked file again only when its write time changes; a missing file empties the
        /// locked text. Errors from LockedAsAreas land in the catch and leave the previous text in
        /// place.
        /// </summary>
        private static void PollLocked()
        {
            try
            {
                if (!File.Exists(lockedPath))
                {
                    server.LockedText = "";
                    return;
                }
                var stamp = File.GetLastWriteTimeUtc(lockedPath);
                if (stamp == lockedStamp) return;
                lockedStamp = stamp;
                server.LockedText = LockedAsAreas(File.ReadAllLines(lockedPath));
            }
            catch (Exception e)
            {
                log.LogWarning("Limit area not read: " + e.Message);
            }
        }

        /// <summary>
        /// Turns the spawn island file into area text. The first two lines give the x and z origin,
        /// and each later line is an "i,j" pair of 8 m steps from that origin. Each step is sampled
        /// 1 m inside, so a corner that lies on a cell edge still falls in its own cell: with rx
        /// -112 and i 2, -112 + 16 + 1 = -95, and CellOf(-95) = floor(-11.875) = -12. A file with
        /// fewer than three lines gives no text.
        /// </summary>
        private static string LockedAsAreas(string[] lines)
        {
            if (lines.Length < 3) return "";
            float rx = float.Parse(lines[0].Trim(), CultureInfo.InvariantCulture);
            float rz = float.Parse(lines[1].Trim(), CultureInfo.InvariantCulture);
            var area = new Area { Layer = "limit", Name = "Spawn island" };
            for (int i = 2; i < lines.Length; i++)
            {
                var line = lines[i].Trim();
                int comma = line.IndexOf(',');
                // Lines with no comma, or with a comma as the first character, are skipped.
                if (comma <= 0) continue;
                int li = int.Parse(line.Substring(0, comma), CultureInfo.InvariantCulture);
                int lj = int.Parse(line.Substring(comma + 1), CultureInfo.InvariantCulture);
                area.Cells.Add(AreaMap.Key(
                    AreaMap.CellOf(rx + li * 8f + 1f),
                    AreaMap.CellOf(rz + lj * 8f + 1f)));
            }
            var map = new AreaMap();
            map.Areas.Add(area);
            return map.Write();
        }

        /// <summary>
        /// Returns null when the text was saved and otherwise the reason shown in the editor. The
        /// order matters: parse, put back the locked limit areas, rebuild the merged layers, run
        /// each layer's registered check, and only then save.
        /// </summary>
        private static string Apply(string text)
        {
            AreaMap map;
            try { map = AreaMap.Parse(new StringReader(text)); }
            catch (Exception e) { return "The areas were not saved: " + e.Message; }
            // while the limit layer is locked, saving keeps the limit areas already in place
            if (LimitLocked())
            {
                // Posted limit areas are dropped and the current ones copied in; with no current
                // map, the limit layer ends up empty.
                map.Areas.RemoveAll(a => a.Layer == "limit");
                if (Current != null)
                    map.Areas.AddRange(Current.Areas.FindAll(a => a.Layer == "limit"));
            }
            map.Rebuild();
            // Layer names come from Rebuild after Parse has normalised them, so they match the
            // keys RegisterCheck uses. The first refusal stops the save and leaves the file
            // unchanged.
            foreach (var layer in map.Layers())
            {
                if (AppDomain.CurrentDomain.GetData(CheckPrefix + layer)
                    is Func<HashSet<long>, string> check)
                {
                    string reason;
                    // Each check gets its own copy of the layer's cells.
                    try { reason = check(map.Cells(layer)); }
                    catch (Exception e) { reason = "The areas were not saved: " + e.Message; }
                    if (reason != null) return reason;
                }
            }
            try { map.Save(areasPath); }
            catch (Exception e) { return "The areas were not saved: " + e.Message; }
            // Recording the new write time stops the next Poll from loading the file just written;
            // Current takes this map directly.
            stamp = File.GetLastWriteTimeUtc(areasPath);
            Current = map;
            // The editor gets the file as Write produced it, not the text that was posted.
            server.AreasText = File.ReadAllText(areasPath);
            log.LogInfo("Areas saved from the editor: " + Summary(map));
            return null;
        }

        /// <summary>
        /// The map in use for the open world. It is null while no world is open and until the first
        /// Poll. Poll and Apply replace it whole, so readers copy the reference once.
        /// </summary>
        internal static AreaMap Current { get; private set; }

        private static ManualLogSource log;
        private static string mod;
        private static World world;
        private static string folder;
        private static string areasPath;
        private static DateTime stamp;
        private static float nextPoll;

        /// <summary>
        /// Must run first: Update returns at once while log is null.
        /// </summary>
        internal static void Init(string modName, ManualLogSource logSource)
        {
            mod = modName;
            log = logSource;
            folder = Path.Combine(Paths.ConfigPath, "BraleRex");
        }

        internal static void AddSeed(string layer, string name, Func<HashSet<long>> cells)
        {
            AddSeed(layer, name, cells, false);
        }

        /// <summary>
        /// Normalises the layer, so old names seed the current one, and announces it to the other
        /// assemblies; once limit is announced, the limit lock is lifted. Restore makes the seed
        /// run again if its layer later disappears from the file.
        /// </summary>
        internal static void AddSeed(string layer, string name,
            Func<HashSet<long>> cells, bool restore)
        {
            layer = AreaMap.LayerId(layer);
            seeds.Add(new Seed { Layer = layer, Name = name, Cells = cells, Restore = restore });
            OnSeedAdded(layer);
        }

        /// <summary>True when p is inside a captured area of the layer. Server only.</summary>
        internal static bool Inside(string layer, Vector3 p)
        {
            // Reading Current once keeps the test on a single map, even if a poll replaces it in
            // the meantime.
            var map = Current;
            return map != null && map.Contains(layer, p.x, p.z);
        }

        internal static bool HasLayer(string layer)
        {
            var map = Current;
            return map != null && map.HasLayer(layer);
        }

        /// <summary>
        /// Called on each update. Off a server, or with no world, it forgets the open world once
        /// and returns. A different World object opens the new world.
        /// </summary>
        internal static void Update()
        {
            if (log == null) return;
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZNet.World == null)
            {
                if (world != null)
                {
                    world = null;
                    Current = null;
                    OnWorldClosed();
                }
                return;
            }
            if (!ReferenceEquals(world, ZNet.World)) OpenWorld(ZNet.World);
            if (Time.unscaledTime >= nextPoll)
            {
                // Polls the area file at most once every 2 seconds of unscaled time.
                nextPoll = Time.unscaledTime + 2f;
                Poll();
            }
            RunSeeds();
            EditorUpdate();
        }

        /// <summary>
        /// "My World!" becomes "My_World_"; a null or empty name becomes "world".
        /// </summary>
        private static string Sanitize(string s)
        {
            // the world name becomes a file name: nothing that could escape the folder
            var sb = new StringBuilder();
            foreach (char c in s ?? "")
                sb.Append(char.IsLetterOrDigit(c) || c == '-' || c == '_' ? c : '_');
            return sb.Length == 0 ? "world" : sb.ToString();
        }

        private static void OpenWorld(World w)
        {
            world = w;
            // the name alone is not enough: the uid keeps a new world of the same name apart
            var key = Sanitize(w.m_name) + "-" + w.m_uid.ToString(CultureInfo.InvariantCulture);
            areasPath = Path.Combine(folder, key + ".areas");
            // The MinValue stamp and the null Current make Poll load this world's file fresh, and
            // the cleared seeds run again for it.
            stamp = DateTime.MinValue;
            Current = null;
            foreach (var seed in seeds) seed.Done = false;
            nextPoll = 0f;
            OnWorldOpened(key);
            Poll();
        }

        /// <summary>
        /// Loads the file only when its write time differs from the stamp of the last load or of
        /// this class's own save.
        /// </summary>
        private static void Poll()
        {
            try
            {
                if (File.Exists(areasPath))
                {
                    var file = File.GetLastWriteTimeUtc(areasPath);
                    if (file != stamp)
                    {
                        stamp = file;
                        Current = AreaMap.Load(areasPath);
                        log.LogInfo("Areas loaded: " + Summary(Current));
                        OnAreasText();
                    }
                }
                else if (Current == null)
                    Current = new AreaMap();
            }
            catch (Exception e)
            {
                // keep the last good map
                log.LogWarning("Area file not read (" + e.Message
                    + "); keeping the previous areas.");
            }
            // Runs even when loading failed, so the locked limit text is still refreshed.
            OnPoll();
        }

        /// <summary>
        /// Counts areas per layer in name order, for example "2 fire, 1 limit"; an empty map gives
        /// "none".
        /// </summary>
        private static string Summary(AreaMap map)
        {
            var counts = new SortedDictionary<string, int>();
            foreach (var a in map.Areas)
            {
                counts.TryGetValue(a.Layer, out int n);
                counts[a.Layer] = n + 1;
            }
            var parts = new List<string>();
            foreach (var c in counts) parts.Add(c.Value + " " + c.Key);
            return parts.Count == 0 ? "none" : string.Join(", ", parts.ToArray());
        }

        /// <summary>
        /// Adds one area for each seed whose layer is missing from the current map, then saves once
        /// if anything was added.
        /// </summary>
        private static void RunSeeds()
        {
            var map = Current;
            if (map == null) return;
            bool changed = false;
            foreach (var seed in seeds)
            {
                bool has = map.HasLayer(seed.Layer);
                // A finished seed is skipped unless it restores and its layer is gone again.
                if (seed.Done && !(seed.Restore && !has)) continue;
                // A layer that is already present, from the file or an earlier run, marks the seed
                // done and leaves the layer as it is.
                if (has) { seed.Done = true; continue; }
                HashSet<long> cells;
                try { cells = seed.Cells(); }
                catch (Exception e)
                {
                    log.LogWarning("Area seed " + seed.Layer + ": " + e.Message);
                    // A seed that throws is given up for this world.
                    seed.Done = true;
                    continue;
                }
                if (cells == null) continue;     // no certain value yet, ask again next tick
                seed.Done = true;
                // An empty answer counts as done and adds nothing, so the layer stays missing.
                if (cells.Count == 0) continue;
                var area = new Area { Layer = seed.Layer, Name = seed.Name };
                area.Cells.UnionWith(cells);
                map.Areas.Add(area);
                changed = true;
                log.LogInfo("Areas: started layer " + seed.Layer + " with " + seed.Name
                    + " (" + cells.Count + " cells).");
            }
            if (!changed) return;
            // Rebuild makes the added areas visible to HasLayer and Contains before the save.
            map.Rebuild();
            try
            {
                map.Save(areasPath);
                // Same reason as in Apply: the next Poll must not load this write again.
                stamp = File.GetLastWriteTimeUtc(areasPath);
                OnAreasText();
            }
            catch (Exception e) { log.LogWarning("Area file not saved: " + e.Message); }
        }

        internal static void Stop()
        {
            EditorStop();
        }
    }
}
