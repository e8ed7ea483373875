/*
 * Holds the named areas of one world, each with a layer, a name and a set of 8 m ground cells, and
 * merges them into one cell set per layer for fast point tests. Parse reads the text format and
 * checks every line against the size of the world. Write produces that format with each row's
 * cells packed into runs, and Save replaces the file by way of a temporary copy. Areas is edited
 * directly, but byLayer follows it only after Rebuild; Parse calls Rebuild itself, and other code
 * must call it after adding or removing areas.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace BraleRex
{
    /// <summary>One captured region: a layer, a name, and occupied ground cells.</summary>
    internal sealed class Area
    {
        internal string Layer;
        internal string Name;
        /// <summary>
        /// Keys packed by AreaMap.Key.
        /// </summary>
        internal readonly HashSet<long> Cells = new HashSet<long>();
    }

    /// <summary>
    /// Areas of the world: named regions with a reason behind them
    /// (limit, construction, fire).
    ///
    /// Each captured region is saved whole. Reading the file merges the regions
    /// into one ground map per layer.
    ///
    /// The text format, one area at a time:
    ///
    ///   bralerex 1
    ///   area limit Spawn island
    ///   r -14 -14--13
    ///   r -13 -14--13
    ///   end
    ///   area fire Raid 3
    ///   r -31 31
    ///   end
    /// </summary>
    internal sealed class AreaMap
    {
        // ground cell: 8x8 m
        internal const float CellSize = 8f;
        /// <summary>
        /// Largest cell coordinate accepted in either direction: ±1500 cells, which is ±12000 m.
        /// </summary>
        internal const int MaxCell = 1500;
        /// <summary>
        /// Limit on cells summed over the whole file while parsing, counted before duplicate cells
        /// merge.
        /// </summary>
        internal const int MaxCells = 2000000;
        private const string Header = "bralerex 1";

        /// <summary>
        /// Packs x into the high 32 bits and z into the low ones. The uint cast stops a negative z
        /// from sign-extending over x: Key(1, -1) is 0x00000001FFFFFFFF, from which KeyX gives 1
        /// and KeyZ gives -1.
        /// </summary>
        internal static long Key(int x, int z)
        {
            return ((long)x << 32) | (uint)z;
        }
        internal static int KeyX(long k) { return (int)(k >> 32); }
        internal static int KeyZ(long k) { return (int)k; }

        /// <summary>
        /// Floors rather than truncates, so negative positions land in the right cell: -3 m gives
        /// cell -1, not 0.
        /// </summary>
        internal static int CellOf(float v)
        {
            return (int)Math.Floor(v / CellSize);
        }

        // layer names from older files map to the current ones
        internal const string Build = "build";
        internal const string Limit = "limit";
        internal const string Fire = "fire";

        /// <summary>
        /// Unknown names pass through unchanged; every lookup by layer goes through here.
        /// </summary>
        internal static string LayerId(string layer)
        {
            switch (layer)
            {
                case "obra": return Build;
                case "limite": return Limit;
                case "fogo": return Fire;
                default: return layer;
            }
        }

        internal readonly List<Area> Areas = new List<Area>();
        /// <summary>
        /// Merged cells per layer, rebuilt from Areas; out of date until Rebuild runs.
        /// </summary>
        private readonly Dictionary<string, HashSet<long>> byLayer =
            new Dictionary<string, HashSet<long>>(StringComparer.Ordinal);

        /// <summary>True when (x, z) is inside a captured area of the layer.</summary>
        internal bool Contains(string layer, float x, float z)
        {
            HashSet<long> set;
            return byLayer.TryGetValue(LayerId(layer), out set)
                && set.Contains(Key(CellOf(x), CellOf(z)));
        }

        /// <summary>True when at least one area exists for the layer.</summary>
        internal bool HasLayer(string layer)
        {
            HashSet<long> set;
            // An area with no cells still creates an empty set in Rebuild, and that set does not
            // count.
            return byLayer.TryGetValue(LayerId(layer), out set) && set.Count > 0;
        }

        internal int Count(string layer)
        {
            HashSet<long> set;
            return byLayer.TryGetValue(LayerId(layer), out set) ? set.Count : 0;
        }

        internal List<string> Layers()
        {
            // Lists every layer Rebuild met, including one whose areas are all empty.
            return new List<string>(byLayer.Keys);
        }

        /// <summary>A copy of the ground of one layer, for checks before saving.</summary>
        internal HashSet<long> Cells(string layer)
        {
            HashSet<long> set;
            // A copy, so a check can change it without touching the map.
            return byLayer.TryGetValue(LayerId(layer), out set)
                ? new HashSet<long>(set) : new HashSet<long>();
        }

        // recompute the merged ground per layer after the areas changed
        internal void Rebuild()
        {
            byLayer.Clear();
            foreach (var a in Areas)
            {
                HashSet<long> set;
                // Uses the layer as stored in the area, without LayerId, so areas added by code
                // need normalised names.
                if (!byLayer.TryGetValue(a.Layer, out set))
                    byLayer[a.Layer] = set = new HashSet<long>();
                set.UnionWith(a.Cells);
            }
        }

        private static bool ValidLayer(string s)
        {
            // Layer names are 1 to 24 characters of lowercase letters, digits or dashes, so they
            // stay a single word in the file.
            if (string.IsNullOrEmpty(s) || s.Length > 24) return false;
            foreach (char c in s)
                if (!((c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-'))
                    return false;
            return true;
        }

        /// <summary>
        /// Reads a whole file or throws InvalidDataException naming the line. The first line must
        /// be the header; blank lines and lines starting with # are skipped. Areas cannot nest, "r"
        /// rows count only inside an area, and anything else is rejected.
        /// </summary>
        internal static AreaMap Parse(TextReader reader)
        {
            var map = new AreaMap();
            string line = reader.ReadLine();
            if (line == null || line.Trim() != Header)
                throw new InvalidDataException("Not an area file.");
            Area current = null;
            int total = 0;
            // n counts file lines with the header included, so errors give the line as a text
            // editor shows it.
            int n = 1;
            while ((line = reader.ReadLine()) != null)
            {
                n++;
                line = line.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                if (line.StartsWith("area ", StringComparison.Ordinal))
                {
                    if (current != null)
                        throw new InvalidDataException("Line " + n + ": area without end.");
                    var rest = line.Substring(5).Trim();
                    int space = rest.IndexOf(' ');
                    // Old layer names are mapped before validation, so "obra" is accepted as
                    // build.
                    var layer = LayerId(space < 0 ? rest : rest.Substring(0, space));
                    if (!ValidLayer(layer))
                        throw new InvalidDataException("Line " + n + ": invalid layer.");
                    current = new Area
                    {
                        Layer = layer,
                        Name = space < 0 ? "" : rest.Substring(space + 1).Trim(),
                    };
                    // Names over 60 characters are cut short rather than rejected.
                    if (current.Name.Length > 60) current.Name = current.Name.Substring(0, 60);
                }
                else if (line == "end")
                {
                    if (current == null)
                        throw new InvalidDataException("Line " + n + ": end without area.");
                    // Areas with no cells are dropped.
                    if (current.Cells.Count > 0) map.Areas.Add(current);
                    current = null;
                }
                else if (line.StartsWith("r ", StringComparison.Ordinal) && current != null)
                {
                    var parts = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    // Row format is "r z x0-x1 x ...": z is the row, followed by single cells or
                    // inclusive runs of x.
                    int z = ParseInt(parts[1], n);
                    for (int i = 2; i < parts.Length; i++)
                    {
                        // Searching for the dash from index 1 skips a leading minus: in "-14--13"
                        // it finds index 3, giving x0 -14 and x1 -13.
                        int dash = parts[i].IndexOf('-', 1);
                        int x0 = ParseInt(dash < 0 ? parts[i] : parts[i].Substring(0, dash), n);
                        int x1 = dash < 0 ? x0 : ParseInt(parts[i].Substring(dash + 1), n);
                        if (x1 < x0 || Math.Abs(z) > MaxCell || Math.Abs(x0) > MaxCell
                            || Math.Abs(x1) > MaxCell)
                            throw new InvalidDataException("Line " + n + ": cell outside the world.");
                        // Counting before adding limits the work on huge runs; the "Too many
                        // cells" error names no line.
                        total += x1 - x0 + 1;
                        if (total > MaxCells)
                            throw new InvalidDataException("Too many cells.");
                        for (int x = x0; x <= x1; x++) current.Cells.Add(Key(x, z));
                    }
                }
                else
                    throw new InvalidDataException("Line " + n + ": not understood.");
            }
            if (current != null)
                throw new InvalidDataException("The last area has no end.");
            map.Rebuild();
            return map;
        }

        private static int ParseInt(string s, int line)
        {
            int v;
            // Accepts only an optional sign and digits; no spaces, decimals or thousands
            // separators.
            if (!int.TryParse(s, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out v))
                throw new InvalidDataException("Line " + line + ": bad number.");
            return v;
        }

        /// <summary>
        /// Produces the format Parse reads. Areas without cells are left out, and line breaks in a
        /// name become spaces so a name cannot start a new line.
        /// </summary>
        internal string Write()
        {
            var sb = new StringBuilder();
            sb.Append(Header).Append('\n');
            foreach (var area in Areas)
            {
                if (area.Cells.Count == 0) continue;
                sb.Append("area ").Append(area.Layer);
                var name = (area.Name ?? "").Replace('\n', ' ').Replace('\r', ' ').Trim();
                if (name.Length > 0) sb.Append(' ').Append(name);
                sb.Append('\n');
                // Rows come out in ascending z with each row's x values sorted, so equal maps
                // always write the same text.
                var byZ = new SortedDictionary<int, List<int>>();
                foreach (var k in area.Cells)
                {
                    List<int> xs;
                    if (!byZ.TryGetValue(KeyZ(k), out xs)) byZ[KeyZ(k)] = xs = new List<int>();
                    xs.Add(KeyX(k));
                }
                foreach (var row in byZ)
                {
                    row.Value.Sort();
                    sb.Append("r ").Append(row.Key.ToString(CultureInfo.InvariantCulture));
                    int start = row.Value[0], prev = row.Value[0];
                    // Loops to one past the end so the last run is written. With xs 3, 4, 5, 7 it
                    // writes "3-5 7".
                    for (int i = 1; i <= row.Value.Count; i++)
                    {
                        if (i < row.Value.Count && row.Value[i] == prev + 1)
                        {
                            prev = row.Value[i];
                            continue;
                        }
                        sb.Append(' ').Append(start.ToString(CultureInfo.InvariantCulture));
                        if (prev != start) sb.Append('-').Append(prev.ToString(CultureInfo.InvariantCulture));
                        if (i < row.Value.Count) start = prev = row.Value[i];
                    }
                    sb.Append('\n');
                }
                sb.Append("end\n");
            }
            return sb.ToString();
        }

        internal void Save(string path)
        {
            var folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder)) Directory.CreateDirectory(folder);
            // write to a temporary file first: a crash during the write leaves either
            // the previous file or the new one, never half a file
            var temp = path + ".tmp";
            File.WriteAllText(temp, Write(), new UTF8Encoding(false));
            // The file being replaced is kept as .previous, and any older backup is deleted first.
            // File.Replace moves the new file in with one rename, so the path is never empty.
            if (File.Exists(path))
            {
                var backup = path + ".previous";
                if (File.Exists(backup)) File.Delete(backup);
                File.Replace(temp, path, backup);
            }
            else File.Move(temp, path);
        }

        internal static AreaMap Load(string path)
        {
            // Read and parse errors propagate to the caller; AreaService.Poll then keeps the
            // previous map.
            using (var reader = new StreamReader(path, Encoding.UTF8))
                return Parse(reader);
        }
    }
}
