/*
 * Redraws the world map into a 2048-square RGB PNG and a one-bit-per-texel land bitmap, with the
 * heavy work done off the calling thread. Start runs Inputs.Collect on the calling thread to copy
 * what it needs out of live game objects, then hands the result to Run on a background thread. Run
 * loads the textures and material values from the bundle files and fills in Inputs.Colors and the
 * normal settings. It then builds the biome, mask and height grids with BaseMaps.Generate and
 * composites them layer by layer in Shade through mip-mapped Samplers. Both files are written
 * through temporary names, and Result and then Finished are set last for a polling caller.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;

namespace BraleRex
{
    // Draws the server's world map so the area editor can show the game's own map.
    //
    // The game paints its map with a shader that a server does not run, so each of the shader's
    // layers is recomputed here on the CPU. The colour map, mask and height map come from the
    // world generator; the textures and material values are read from the game's asset bundles.
    //
    // This runs on its own thread and never touches Unity: everything it needs from the game is
    // collected on the main thread first.
    internal sealed class WorldMapRenderer
    {
        // Starts the render in the background; Finished and Result report on it later.
        internal static WorldMapRenderer Start(string outputPath, ManualLogSource log)
        {
            Inputs inputs;
            var renderer = new WorldMapRenderer(log, outputPath);
            // Any failure here ends the render before a thread exists. The renderer comes back
            // already Finished with a null Result, so a caller polling Finished needs no separate
            // error path.
            try { inputs = Inputs.Collect(); }
            catch (Exception e)
            {
                log.LogWarning("The native map cannot be rendered on this server (" + e.Message + ").");
                renderer.finished = true;
                return renderer;
            }

            // IsBackground keeps an unfinished render from holding the process open at shutdown.
            // The lower priority leaves the server's own threads ahead of it.
            var thread = new Thread(() => renderer.Run(inputs)) { IsBackground = true, Name = "Bralerex map", Priority = ThreadPriority.BelowNormal };
            thread.Start();
            return renderer;
        }

        // True once the render has ended, whether or not it succeeded.
        internal bool Finished { get { return finished; } }

        // The output path (without extension) once Finished, or null if the map could not be rendered.
        internal string Result { get { return result; } }

        /// <summary>
        /// Both fields are written by the render thread and read by others, and volatile makes each
        /// write visible without a lock. Run sets result before its finally block sets finished, so
        /// a caller that sees Finished true also sees the final Result.
        /// </summary>
        private volatile string result;
        private volatile bool finished;

        private WorldMapRenderer(ManualLogSource log, string outputPath)
        {
            this.log = log;
            this.outputPath = outputPath;
        }

        /// <summary>
        /// Width and height of the output PNG in pixels. Shade renders at this size whatever the
        /// base maps' own size, and Sampler.Sample picks mip levels against the same 2048 figure.
        /// </summary>
        private const int Size = 2048;
        private readonly ManualLogSource log;
        private readonly string outputPath;

        // Everything the render thread needs from the game, collected on the main thread.
        private sealed class Inputs
        {
            public List<string> Bundles = new List<string>();         // the game's asset bundle files among the loaded bundles

            // The texture names and sizes the paint reads, captured on the main thread so no
            // Unity object is ever read off the main thread.
            public Dictionary<string, TextureKey> Wanted = new Dictionary<string, TextureKey>();
            public Dictionary<string, Vector4> Colors = new Dictionary<string, Vector4>();   // "_ForestColor" and the rest; filled from the game files by the render thread
            public Dictionary<Heightmap.Biome, Color32> BiomeColors = new Dictionary<Heightmap.Biome, Color32>();
            public Func<float, float, float, Heightmap.Biome, Color> MaskColor;
            /// <summary>
            /// Run overwrites both values from the game files and aborts if either is absent, so
            /// these starting values never reach Shade.
            /// </summary>
            public float NormalWidth = 1e-3f;
            public float NormalIntensity = 4f;
            public float WaterLevel = 30f;   // ZoneSystem.m_waterLevel; 30 is kept when it cannot be read.
            public Vector3 SunDir;
            public Vector4 SunColor, AmbientColor, SunFogColor;   // the Clear environment's day values
            /// <summary>
            /// TextureSize and PixelSize set the base map grid: Generate builds a
            /// TextureSize-square grid whose cells are PixelSize world units apart.
            /// </summary>
            public int TextureSize;
            public string MaterialName;
            public float PixelSize;

            /// <summary>
            /// Must run on the main thread because it reads Minimap, ZoneSystem, EnvMan and the
            /// loaded bundles. Each missing piece throws InvalidOperationException, and Start turns
            /// that into a finished render with no result.
            /// </summary>
            internal static Inputs Collect()
            {
                var minimap = Minimap.instance;
                if (minimap == null || minimap.m_mapImageLarge == null || WorldGenerator.instance == null) throw new InvalidOperationException("the game map is not loaded");
                var material = minimap.m_mapImageLarge.material;
                // Any other shader is refused here, since everything below reads material
                // properties by fixed names.
                if (material == null || material.shader == null || material.shader.name != "Custom/mapshader") throw new InvalidOperationException("unknown map shader");

                var inputs = new Inputs
                {
                    TextureSize = minimap.m_textureSize,
                    PixelSize = minimap.m_pixelSize,
                };
                if (ZoneSystem.instance != null) inputs.WaterLevel = ZoneSystem.instance.m_waterLevel;

                foreach (var name in PaintTextures)
                {
                    var texture = material.GetTexture(name) as Texture2D;
                    if (texture == null) throw new InvalidOperationException("missing " + name);
                    // Only the texture's name and size are kept, keyed by material property. A
                    // property without a Texture2D aborts collection, so Wanted always ends up
                    // with all eight entries.
                    inputs.Wanted[name] = new TextureKey(texture.name, texture.width, texture.height);
                }

                // These zeros only list which colour properties Run must find. Run replaces each
                // one and aborts if any is absent, so Shade never reads a zero placeholder.
                foreach (var name in new[] { "_ForestColor", "_WaterColor", "_WaterColorDeep", "_WaterColorAshlands", "_WaterColorAshlandsDeep", "_lightColor", "_ambientLightColor", "_lavaColor1", "_lavaColor2" }) inputs.Colors[name] = Vector4.zero;
                // Strips Unity's runtime-copy suffixes before the name is passed to
                // BundleTextures.Load; for example "Map (Instance)" becomes "Map".
                inputs.MaterialName = material.name.Replace("(Clone)", "").Replace(" (Instance)", "").Trim();

                foreach (var bundle in AssetBundle.GetAllLoadedAssetBundles())
                {
                    // A loaded bundle is kept only if a file of the same name exists under the
                    // streaming assets SoftRef/Bundles folder, so the render thread receives file
                    // paths rather than AssetBundle objects.
                    var candidate = Path.Combine(Path.Combine(Path.Combine(Application.streamingAssetsPath, "SoftRef"), "Bundles"), bundle.name);
                    if (File.Exists(candidate)) inputs.Bundles.Add(candidate);
                }
                if (inputs.Bundles.Count == 0) throw new InvalidOperationException("no game asset bundles found");

                // The biome colours and the mask function are read from the minimap by reflection.
                var minimapType = typeof(Minimap);
                foreach (var pair in new[]
                {
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Meadows, "m_meadowsColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.AshLands, "m_ashlandsColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.BlackForest, "m_blackforestColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.DeepNorth, "m_deepnorthColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Plains, "m_heathColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Swamp, "m_swampColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mountain, "m_mountainColor"),
                    new KeyValuePair<Heightmap.Biome, string>(Heightmap.Biome.Mistlands, "m_mistlandsColor"),
                })
                {
                    // Fields are looked up whether public or not. If any of the eight is absent,
                    // collection stops instead of leaving that biome unpainted.
                    var field = minimapType.GetField(pair.Value, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                    if (field == null) throw new InvalidOperationException("missing biome color " + pair.Value);
                    // The Color is cast to Color32 bytes, and Generate turns each byte back into a
                    // linear float with SrgbByte.
                    inputs.BiomeColors[pair.Key] = (Color32)(Color)field.GetValue(minimap);
                }

                var getMask = minimapType.GetMethod("GetMaskColor", BindingFlags.Instance | BindingFlags.NonPublic);
                if (getMask == null) throw new InvalidOperationException("missing forest mask");
                // Binds GetMaskColor to this minimap instance so Generate can call it as a plain
                // function of world x, world y, height and biome.
                inputs.MaskColor = (Func<float, float, float, Heightmap.Biome, Color>)Delegate.CreateDelegate(typeof(Func<float, float, float, Heightmap.Biome, Color>), minimap, getMask);

                EnvSetup environment = null;
                // The scan never stops early, so if several environments are named Clear the last
                // one wins. With no EnvMan or no match, the fixed fallbacks below are used.
                if (EnvMan.instance) foreach (var env in EnvMan.instance.m_environments) if (env.m_name == "Clear") environment = env;
                var sunAngle = environment != null ? environment.m_sunAngle : 45f;
                var intensity = environment != null ? environment.m_lightIntensityDay : 1.7f;
                var sunColor = environment != null ? environment.m_sunColorDay : new Color(1f, 0.772f, 0.484f);
                var ambient = environment != null ? environment.m_ambColorDay : new Color(0.463f, 0.574f, 0.706f);
                var fog = environment != null ? environment.m_fogColorSunDay : new Color(0.801f, 0.687f, 0.430f);

                // Quaternion products apply right to left: first 90° about X, then -90° about Y,
                // then the sun angle minus 90° about X. The rotated forward axis is negated before
                // Shade dots it with the surface normal.
                var rotation = Quaternion.Euler(-90f + sunAngle, 0f, 0f) * Quaternion.Euler(0f, -90f, 0f) * Quaternion.Euler(90f, 0f, 0f);
                inputs.SunDir = -(rotation * Vector3.forward);
                // The day sun colour is premultiplied by the day intensity; with the fallbacks,
                // (1, 0.772, 0.484) × 1.7 ≈ (1.7, 1.31, 0.82).
                inputs.SunColor = sunColor * intensity;
                inputs.AmbientColor = ambient;
                inputs.SunFogColor = fog;
                return inputs;
            }
        }

        // A texture the paint reads, as found on the map material.
        internal struct TextureKey
        {
            /// <summary>
            /// Holds only strings and ints, so the key can be handed to the render thread without
            /// touching the Texture2D it came from.
            /// </summary>
            public readonly string Name;
            public readonly int Width;
            public readonly int Height;

            public TextureKey(string name, int width, int height)
            {
                Name = name;
                Width = width;
                Height = height;
            }
        }

        /// <summary>
        /// Collect requires each of these on the material, and Run requires a Sampler for each
        /// before shading begins.
        /// </summary>
        private static readonly string[] PaintTextures = { "_BackgroundTex", "_FogLayerTex", "_WaterTex", "_lavaTex", "_MountainTex", "_CloudTex", "_ForestTex", "_SpaceTex" };

        // One RGBA float buffer per mip level plus its size. Each lower level is a 2x2 box
        // average of the one above; the level is chosen from the tiling scale.
        internal sealed class Sampler
        {
            /// <summary>
            /// levels[0] is the source image, and levels[i] has widths[i] × heights[i] texels of
            /// four floats each. wrap chooses repeat or edge-clamp addressing for every level.
            /// </summary>
            private readonly float[][] levels;
            private readonly int[] widths, heights;
            private readonly bool wrap;

            internal Sampler(float[] rgba, int width, int height, bool wrap, bool mips)
            {
                this.wrap = wrap;
                var list = new List<float[]> { rgba };
                var ws = new List<int> { width };
                var hs = new List<int> { height };
                // Halving continues until either side reaches 1, so a 512×256 source gives nine
                // levels ending at 2×1. With mips false only the source level exists.
                while (mips && ws[ws.Count - 1] > 1 && hs[hs.Count - 1] > 1)
                {
                    var w = ws[ws.Count - 1]; var h = hs[hs.Count - 1];
                    // Integer halving drops the last row or column of an odd size, so each new
                    // texel averages exactly the 2×2 block at (2x, 2y) and never reads past prev.
                    var nw = w / 2; var nh = h / 2;
                    var prev = list[list.Count - 1];
                    var next = new float[nw * nh * 4];
                    for (var y = 0; y < nh; y++)
                        for (var x = 0; x < nw; x++)
                            for (var c = 0; c < 4; c++)
                                next[(y * nw + x) * 4 + c] = 0.25f * (prev[(2 * y * w + 2 * x) * 4 + c] + prev[(2 * y * w + 2 * x + 1) * 4 + c] + prev[((2 * y + 1) * w + 2 * x) * 4 + c] + prev[((2 * y + 1) * w + 2 * x + 1) * 4 + c]);
                    list.Add(next);
                    ws.Add(nw);
                    hs.Add(nh);
                }
                levels = list.ToArray();
                widths = ws.ToArray();
                heights = hs.ToArray();
            }

            internal int Width { get { return widths[0]; } }

            internal void Sample(float u, float v, float scale, float[] o)
            {
                // The level is log2 of texels per output pixel, because the texture repeats scale
                // times across 2048 pixels. A 1024-wide texture tiled 40 times gives 40 × 1024 /
                // 2048 = 20, which is level ≈ 4.32. Tiled once it gives 0.5, a negative level, so
                // the source is used. The 1e-6 floor keeps Log defined when scale is zero.
                var level = levels.Length > 1 ? Mathf.Log(Mathf.Max(scale * widths[0] / 2048f, 1e-6f), 2f) : 0f;
                if (level <= 0f || levels.Length == 1) { Bilinear(0, u, v, o); return; }

                // For level 4.32 this gives idx 4, next 5 and frac 0.32. Past the smallest level
                // both indices clamp to it, and only one lookup is made.
                var idx = Mathf.Min((int)level, levels.Length - 1);
                var next = Mathf.Min(idx + 1, levels.Length - 1);
                var frac = level - (int)level;
                Bilinear(idx, u, v, o);
                if (frac <= 0f || next == idx) return;
                // The first lookup is saved because the second overwrites o. The result then moves
                // frac of the way toward the coarser level.
                var a = o[0]; var b = o[1]; var c = o[2]; var d = o[3];
                Bilinear(next, u, v, o);
                o[0] = a + (o[0] - a) * frac; o[1] = b + (o[1] - b) * frac; o[2] = c + (o[2] - c) * frac; o[3] = d + (o[3] - d) * frac;
            }

            private void Bilinear(int level, float u, float v, float[] o)
            {
                var w = widths[level];
                var h = heights[level];
                var data = levels[level];
                // Texel centres sit at half-texel offsets. On a 4-wide level, u = 0 gives px =
                // -0.5, x0 = -1 and fx = 0.5. With wrap that blends texels 3 and 0 half and half;
                // without wrap both neighbours clamp to texel 0.
                var px = u * w - 0.5f; var py = v * h - 0.5f;
                var x0 = (int)Math.Floor(px); var y0 = (int)Math.Floor(py);
                var fx = px - x0; var fy = py - y0;
                // The +1 neighbours come from the unfixed x0 and y0, so with wrap they stay
                // adjacent across the seam.
                var x1 = Fix(x0 + 1, w); var y1 = Fix(y0 + 1, h);
                x0 = Fix(x0, w); y0 = Fix(y0, h);
                var i00 = (y0 * w + x0) * 4; var i10 = (y0 * w + x1) * 4;
                var i01 = (y1 * w + x0) * 4; var i11 = (y1 * w + x1) * 4;
                for (var c = 0; c < 4; c++)
                {
                    var a = data[i00 + c] + (data[i10 + c] - data[i00 + c]) * fx;
                    var b = data[i01 + c] + (data[i11 + c] - data[i01 + c]) * fx;
                    o[c] = a + (b - a) * fy;
                }
            }

            private int Fix(int i, int n)
            {
                // In C# a negative index modulo n stays negative, hence the + n: -1 % 4 is -1,
                // which becomes 3.
                if (wrap) { i %= n; return i < 0 ? i + n : i; }
                return i < 0 ? 0 : (i >= n ? n - 1 : i);
            }
        }

        /// <summary>
        /// Row-major Size × Size grids, filled once by Generate and then only read by Shade and by
        /// the land bitmap loop in Run.
        /// </summary>
        private sealed class BaseMaps
        {
            // Main: linear RGB biome colour; Mask: the minimap's RGBA mask; Height: terrain height.
            public float[] Main, Mask, Height;
            public int Size;

            // The colour map, mask and height map, computed from the game's own generator at the
            // minimap's texture size and pixel spacing.
            internal static BaseMaps Generate(Inputs inputs)
            {
                var size = inputs.TextureSize;
                var maps = new BaseMaps { Size = size, Main = new float[size * size * 3], Mask = new float[size * size * 4], Height = new float[size * size] };

                // Linear floats of the biome colours.
                var biomeColor = new Dictionary<Heightmap.Biome, float[]>();
                foreach (var kv in inputs.BiomeColors)
                    biomeColor[kv.Key] = new[] { SrgbByte(kv.Value.r), SrgbByte(kv.Value.g), SrgbByte(kv.Value.b) };

                var fallback = new float[] { 1f, 1f, 1f };   // a biome with no paint colour
                var half = inputs.PixelSize / 2f;
                var generator = WorldGenerator.instance;
                for (var y = 0; y < size; y++)
                {
                    // These are world-space texel centres around the origin. With PixelSize 12 and
                    // size 2048, x = 0 gives -1024 × 12 + 6 = -12282 and x = 1024 gives 6.
                    var wy = (y - size / 2) * inputs.PixelSize + half;
                    for (var x = 0; x < size; x++)
                    {
                        var wx = (x - size / 2) * inputs.PixelSize + half;
                        var biome = generator.GetBiome(wx, wy, 0.02f);
                        // Height is taken for the biome just picked, so the colour, mask and
                        // height of a texel all agree.
                        float height = generator.GetBiomeHeight(biome, wx, wy, out _);
                        var index = y * size + x;
                        float[] color;
                        // A biome with no entry in BiomeColors is painted plain white.
                        if (!biomeColor.TryGetValue(biome, out color)) color = fallback;
                        maps.Main[index * 3] = color[0];
                        maps.Main[index * 3 + 1] = color[1];
                        maps.Main[index * 3 + 2] = color[2];
                        // Shade uses the mask's red for forest, green for the cloud-noise layers
                        // and blue for the Ashlands water and lava.
                        var mask = inputs.MaskColor(wx, wy, height, biome);
                        maps.Mask[index * 4] = mask.r;
                        maps.Mask[index * 4 + 1] = mask.g;
                        maps.Mask[index * 4 + 2] = mask.b;
                        maps.Mask[index * 4 + 3] = mask.a;

                        // Stored at half precision, as the game's height texture holds it.
                        // The value is rounded to a half-precision step, which is 1/64 between 16
                        // and 32, so a height of 30.01 is stored as 30.015625.
                        maps.Height[index] = Mathf.HalfToFloat(Mathf.FloatToHalf(height));
                    }
                }
                return maps;
            }
        }

        // A baked sRGB colour byte, composited by the shader in linear space.
        private static float SrgbByte(byte value) { return SrgbToLinear(value / 255f); }

        /// <summary>
        /// The sRGB curve converts a 0..1 value to linear light; for example, 0.5 becomes about
        /// 0.214.
        /// </summary>
        private static float SrgbToLinear(float c) { return c <= 0.04045f ? c / 12.92f : Mathf.Pow((c + 0.055f) / 1.055f, 2.4f); }
        /// <summary>
        /// Clamp01 bounds the result to 0..1, so Shade's ×255 + 0.5 never passes 255.5 and the byte
        /// cast stays at or below 255.
        /// </summary>
        private static float LinearToSrgb(float c) { c = Mathf.Clamp01(c); return c <= 0.0031308f ? c * 12.92f : 1.055f * Mathf.Pow(c, 1f / 2.4f) - 0.055f; }
        /// <summary>
        /// Uses the same half-texel centres as Sampler but always clamps at the edges, because the
        /// base maps cover the map once instead of repeating.
        /// </summary>
        private static float Bilinear1(float[] data, int size, float u, float v)
        {
            var px = u * size - 0.5f; var py = v * size - 0.5f;
            var x0 = (int)Math.Floor(px); var y0 = (int)Math.Floor(py);
            var fx = px - x0; var fy = py - y0;
            var x1 = Clamp(x0 + 1, size); var y1 = Clamp(y0 + 1, size);
            x0 = Clamp(x0, size); y0 = Clamp(y0, size);
            var a = data[y0 * size + x0] + (data[y0 * size + x1] - data[y0 * size + x0]) * fx;
            var b = data[y1 * size + x0] + (data[y1 * size + x1] - data[y1 * size + x0]) * fx;
            return a + (b - a) * fy;
        }

        /// <summary>
        /// Channels are interleaved per texel, and o must hold at least channels floats.
        /// </summary>
        private static void BilinearN(float[] data, int size, int channels, float u, float v, float[] o)
        {
            var px = u * size - 0.5f; var py = v * size - 0.5f;
            var x0 = (int)Math.Floor(px); var y0 = (int)Math.Floor(py);
            var fx = px - x0; var fy = py - y0;
            var x1 = Clamp(x0 + 1, size); var y1 = Clamp(y0 + 1, size);
            x0 = Clamp(x0, size); y0 = Clamp(y0, size);
            for (var c = 0; c < channels; c++)
            {
                var a = data[(y0 * size + x0) * channels + c] + (data[(y0 * size + x1) * channels + c] - data[(y0 * size + x0) * channels + c]) * fx;
                var b = data[(y1 * size + x0) * channels + c] + (data[(y1 * size + x1) * channels + c] - data[(y1 * size + x0) * channels + c]) * fx;
                o[c] = a + (b - a) * fy;
            }
        }

        private static int Clamp(int i, int n) { return i < 0 ? 0 : (i >= n ? n - 1 : i); }

        // -------------------------------------------------------------- main layers
        private static float Sat(float x) { return x < 0f ? 0f : (x > 1f ? 1f : x); }
        /// <summary>
        /// Smoothstep after saturating: 0.25 maps to 0.15625 and 0.5 to 0.5.
        /// </summary>
        private static float Smooth(float x) { x = Sat(x); return x * x * (3f - 2f * x); }
        /// <summary>
        /// Darkens when a is below 0.5 and brightens above it; at a = 0.5 both branches return b.
        /// </summary>
        private static float Overlay(float a, float b) { return a <= 0.5f ? 2f * a * b : 1f - 2f * (1f - a) * (1f - b); }
        /// <summary>
        /// Unclamped lerp, so t outside 0..1 extrapolates.
        /// </summary>
        private static float Mix(float a, float b, float t) { return a + (b - a) * t; }

        /// <summary>
        /// Composites each output pixel in linear light and returns PNG bytes. t needs a Sampler
        /// for every PaintTextures name, and inputs.Colors must already hold Run's values; a
        /// missing key throws KeyNotFoundException.
        /// </summary>
        private static byte[] Shade(Inputs inputs, Dictionary<string, Sampler> t, BaseMaps maps)
        {
            // The material values the paint reads.
            var forest = inputs.Colors["_ForestColor"];
            var water = inputs.Colors["_WaterColor"];
            var wdeep = inputs.Colors["_WaterColorDeep"];
            var wash = inputs.Colors["_WaterColorAshlands"];
            var washd = inputs.Colors["_WaterColorAshlandsDeep"];
            var lightCol = inputs.Colors["_lightColor"];
            var ambCol = inputs.Colors["_ambientLightColor"];
            var lava1 = inputs.Colors["_lavaColor1"];
            var lava2 = inputs.Colors["_lavaColor2"];
            var normW = inputs.NormalWidth;
            var normI = inputs.NormalIntensity;
            var sunDir = inputs.SunDir.normalized;
            var sun = inputs.SunColor;
            var ambient = inputs.AmbientColor;
            // Splits the water branch from the lit land branch and centres the dark shore band. It
            // is separate from inputs.WaterLevel, which only drives the land bitmap.
            const float seaLevel = 29.5f;

            var size = maps.Size;
            // The scratch arrays below are reused for every pixel, so the loop allocates nothing.
            var pixels = new byte[Size * Size * 3];
            var fog = new float[4]; var back = new float[4]; var water2 = new float[4]; var tmp = new float[4];
            var mask = new float[4]; var m = new float[3];
            const float square = 5f;

            for (var py = 0; py < Size; py++)
            {
                var v = (py + 0.5f) / Size;
                for (var px = 0; px < Size; px++)
                {
                    var u = (px + 0.5f) / Size;

                    // Every Sample call passes its tiling count as scale, so the mip level matches
                    // the tiling.
                    t["_FogLayerTex"].Sample(u * square, v * square, square, fog);

                    // u and v span 0..1 over the output, which stretches the base maps to 2048
                    // pixels.
                    BilinearN(maps.Mask, size, 4, u, v, mask);
                    float h = Bilinear1(maps.Height, size, u, v);
                    // Heights one normW step to the left and one up give finite-difference slopes.
                    var hh = Bilinear1(maps.Height, size, u - normW, v);
                    var hv = Bilinear1(maps.Height, size, u, v - normW);
                    // Below seaLevel the normal stays straight up, so water is lit as flat.
                    var nx = 0f; var ny = 1f; var nz = 0f;
                    var worldNormal = h >= seaLevel;
                    if (worldNormal)
                    {
                        // The vertical part is fixed at normI, so a larger intensity flattens the
                        // shading. For h = 40, hh = 42, hv = 40 and normI = 4, the vector (2, 4,
                        // 0) normalises to about (0.447, 0.894, 0).
                        float dx = hh - h; float dy = normI; float dz = hv - h;
                        var len = Mathf.Sqrt(dx * dx + dy * dy + dz * dz);
                        nx = dx / len; ny = dy / len; nz = dz / len;
                    }

                    // The diffuse term is clamped at zero, so faces turned from the sun get only
                    // the ambient part.
                    float diff = Mathf.Max(nx * sunDir.x + ny * sunDir.y + nz * sunDir.z, 0f);

                    var dayX = diff * sun.x * lightCol.x + ambient.x * ambCol.x;
                    var dayY = diff * sun.y * lightCol.y + ambient.y * ambCol.y;
                    var dayZ = diff * sun.z * lightCol.z + ambient.z * ambCol.z;

                    if (!worldNormal)
                    {
                        t["_BackgroundTex"].Sample(u * square, v * square, square, back);
                        // Rises from 0 at height 9.5 to 1 at 29.5; at 19.5 the colour sits halfway
                        // between the deep and the shallow colour.
                        var shoreToMid = Sat((h - 9.5f) / 20f);
                        // Equals 1 at height 15 and below and 0 at 29 and above. It only weakens
                        // the wave texture, so waves show most in shallow water.
                        var deepMix = Sat((h - 29f) * -0.071429f);
                        // A mask blue of 0.05 or more selects the Ashlands water colours outright.
                        var ashlands = Smooth(mask[2] * 20f);
                        // v is shifted by at most 0.01 by a sine of u × v, so the 80-fold tiling
                        // is not laid out on straight rows.
                        t["_WaterTex"].Sample(u * 80f, v * 80f + Mathf.Sin(u * v * 4000f) * 0.01f, 80f, water2);
                        var bump = (1f - deepMix) * water2[3];
                        for (var c = 0; c < 4; c++)
                        {
                            var baseRGB = Mix(Mix(wdeep[c], water[c], shoreToMid), Mix(washd[c], wash[c], shoreToMid), ashlands);
                            var rgb = Mix(fog[c], back[c], 0.5f) * baseRGB;
                            tmp[c] = Mix(rgb, water2[c], bump);
                        }
                    }
                    else
                    {
                        t["_BackgroundTex"].Sample(u * 40f, v * 40f, 40f, back);
                        BilinearN(maps.Main, size, 3, u, v, m);
                        // A texel whose channels differ by 0.0001 or more becomes grey at its
                        // brightest channel, so the background changes only brightness, not hue.
                        var highest = Mathf.Max(back[0], Mathf.Max(back[1], back[2]));
                        var lowest = Mathf.Min(back[0], Mathf.Min(back[1], back[2]));
                        if (highest - lowest >= 0.0001f) { back[0] = highest; back[1] = highest; back[2] = highest; }

                        // Only the red channel of each lavaTex lookup is kept, and water2 is
                        // reused as scratch.
                        t["_lavaTex"].Sample(u * 40f, v * 40f, 40f, water2);
                        var l40 = water2[0];
                        t["_lavaTex"].Sample((u - 0.5f + 0.5f) * 80f, (v - 0.5f + 0.5f) * 80f, 80f, water2);
                        var l80 = water2[0];
                        t["_lavaTex"].Sample((u - 0.5f + 0.5f) * 60f, (v - 0.5f + 0.5f) * 60f, 60f, water2);
                        var l60 = water2[0];

                        // r picks between the two lava colours. The overlay-combined noise is
                        // raised to 2.5, so a combined 0.5 gives about 0.18, and the 1e-8 floor
                        // keeps Pow away from zero.
                        var r = Mathf.Pow(Mathf.Max(Overlay(l40, Overlay(l80, l60)), 1e-8f), 2.5f);
                        // Lava needs mask blue and a height above 30.5, reaching full weight at
                        // 35.5, and l40 breaks up its edge.
                        var lava = Overlay(Sat((h - 30.5f) / 5f) * mask[2], l40);

                        for (var c = 0; c < 3; c++)
                            tmp[c] = Mix(m[c] * back[c] * 1.5f, Mix(lava1[c], lava2[c], r), lava);
                        tmp[3] = back[3] * 1.5f;
                    }

                    t["_MountainTex"].Sample(u * 70f, v * 70f, 70f, back);
                    // At height 82.5 with texture alpha 1, the mountain texture covers half.
                    var mountain = back[3] * Sat((h - 70f) / 25f);
                    for (var c = 0; c < 4; c++) tmp[c] = Mix(tmp[c], back[c], mountain);

                    // Turns high, level ground grey. The height weight runs from 0 at 80 to 1 at
                    // 100 and the slope weight from 0 at ny 0.14 to 1 at ny 0.3, minus 1.5 × the
                    // colour sum, so bright texels take less.
                    var cover = Mathf.Max(Sat((h - 80f) / 20f) * Sat((ny - 0.14f) * 6.25f) - Sat((tmp[0] + tmp[1] + tmp[2]) * 1.5f), 0f);
                    tmp[0] = dayX * Mix(tmp[0], 0.5f, cover);
                    tmp[1] = dayY * Mix(tmp[1], 0.5f, cover);
                    tmp[2] = dayZ * Mix(tmp[2], 0.5f, cover);
                    // Darkens the shore band around sea level.
                    var sediment = 1f - Mathf.Min(Mathf.Abs(h - seaLevel) / 10f, 1f);
                    // The pull is full at height 29.5, half at 24.5 or 34.5, and none beyond 10
                    // units away, on land and water alike.
                    tmp[0] = Mix(tmp[0], 0.02f, sediment); tmp[1] = Mix(tmp[1], 0.01f, sediment); tmp[2] = Mix(tmp[2], 0.01f, sediment); tmp[3] = Mix(tmp[3], 1f, sediment);

                    // Mask green: _CloudTex tiled noise, twice (at 15 and 20 repeats).
                    if (mask[1] > 0f)
                    {
                        // Sun plus ambient, without diffuse or the material light colours, so
                        // these layers ignore slope.
                        var flatSunX = sun.x + ambient.x; var flatSunY = sun.y + ambient.y; var flatSunZ = sun.z + ambient.z;
                        // The 15-repeat pass scales a tint by its alpha; the second, at 20
                        // repeats, blends a brighter tint weighted by its own alpha. Mask green
                        // scales both.
                        t["_CloudTex"].Sample(u * 15f + Mathf.Sin(v * 850f) * 0.01f, v * 15f + Mathf.Cos(u * 600f) * 0.01f, 15f, back);
                        var aDim = back[3];
                        tmp[0] = Mix(tmp[0], flatSunX * 0.7f * aDim, mask[1]);
                        tmp[1] = Mix(tmp[1], flatSunY * 0.5f * aDim, mask[1]);
                        tmp[2] = Mix(tmp[2], flatSunZ * 1.0f * aDim, mask[1]);
                        tmp[3] = Mix(tmp[3], aDim * aDim, mask[1]);
                        t["_CloudTex"].Sample(u * 20f + Mathf.Sin(v * 750f) * 0.01f, v * 20f + Mathf.Cos(u * 300f) * 0.01f, 20f, back);
                        var aBright = back[3];
                        var k = mask[1] * aBright;
                        tmp[0] = Mix(tmp[0], flatSunX * 1.2f, k);
                        tmp[1] = Mix(tmp[1], flatSunY * 0.7f, k);
                        tmp[2] = Mix(tmp[2], flatSunZ * 0.7f, k);
                        tmp[3] = Mix(tmp[3], aBright, k);
                    }

                    // Mask red: forest canopy, _ForestTex at 150x.
                    if (mask[0] > 0f)
                    {
                        t["_ForestTex"].Sample(u * 150f, v * 150f, 150f, back);
                        // The texture alpha times the forest colour's alpha, times mask red, sets
                        // how much canopy covers the ground.
                        var fr = back[0] * forest.x; var fg = back[1] * forest.y; var fb = back[2] * forest.z; var fa = back[3] * forest.w;
                        // Canopy takes 80% of the day light and keeps 20% unlit, so it stays
                        // visible on slopes facing away from the sun.
                        fr = Mix(fr, fr * dayX, 0.8f); fg = Mix(fg, fg * dayY, 0.8f); fb = Mix(fb, fb * dayZ, 0.8f);
                        var fk = mask[0] * fa;
                        tmp[0] = Mix(tmp[0], fr, fk); tmp[1] = Mix(tmp[1], fg, fk); tmp[2] = Mix(tmp[2], fb, fk);
                    }

                    // Cloud alpha moves the colour toward the sun colour times the light colour,
                    // the same everywhere.
                    t["_CloudTex"].Sample(u * 7f, v * 7f, 7f, back);
                    float cloud = back[3];
                    tmp[0] = Mix(tmp[0], lightCol.x * sun.x, cloud); tmp[1] = Mix(tmp[1], lightCol.y * sun.y, cloud); tmp[2] = Mix(tmp[2], lightCol.z * sun.z, cloud);

                    var ox = u - 0.5f; var oy = v - 0.5f;
                    // Zero up to radius 0.42 from the centre and reaching 1 by about 0.43, so the
                    // corners outside the round map show space.
                    var space = Smooth((Mathf.Sqrt(ox * ox + oy * oy) - 0.42f) * 99.9998f);
                    if (space > 0f)
                    {
                        // Tiled 0.7 times with v flipped, and scale 0.7 matches that tiling.
                        t["_SpaceTex"].Sample(u * 1000f * 700e-6f, (1f - v) * 1000f * 700e-6f, 0.7f, back);
                        for (var c = 0; c < 3; c++) tmp[c] = Mix(tmp[c], back[c], space);
                    }

                    // Rows are written bottom-up.
                    var index = ((Size - 1 - py) * Size + px) * 3;
                    // Rounded to the nearest byte; alpha is dropped because the PNG is opaque RGB.
                    pixels[index] = (byte)(LinearToSrgb(tmp[0]) * 255f + 0.5f);
                    pixels[index + 1] = (byte)(LinearToSrgb(tmp[1]) * 255f + 0.5f);
                    pixels[index + 2] = (byte)(LinearToSrgb(tmp[2]) * 255f + 0.5f);
                }
            }

            return Png.EncodeRgb(pixels, Size, Size);
        }

        // -------------------------------------------------------------- render and image output
        private void Run(Inputs inputs)
        {
            // Every step that can fail sits inside the try, so an exception becomes a warning,
            // Result stays null and Finished is still set.
            try
            {
                var watch = Stopwatch.StartNew();
                var samplers = new Dictionary<string, Sampler>();
                var materialValues = new Dictionary<string, float[]>();
                // Each loaded texture becomes a Sampler keyed by material property. The colours
                // and scalars are then looked up in materialValues, which Load receives.
                foreach (var kv in BundleTextures.Load(inputs.Bundles, inputs.Wanted, inputs.MaterialName, materialValues)) samplers[kv.Key] = kv.Value.ToSampler();
                float[] scalar;

                // Loops over a copy of the keys, because assigning into inputs.Colors while
                // enumerating its Keys would throw.
                foreach (var name in new List<string>(inputs.Colors.Keys))
                {
                    float[] values;
                    // A colour must come back as exactly four floats; anything else stops the
                    // render instead of shading with zeros.
                    if (!materialValues.TryGetValue(name, out values) || values.Length != 4) throw new InvalidDataException("map color " + name + " was not found in the game files");
                    inputs.Colors[name] = new Vector4(values[0], values[1], values[2], values[3]);
                }
                if (!materialValues.TryGetValue("_normalWidth", out scalar) || scalar.Length != 1) throw new InvalidDataException("map normal width was not found in the game files");
                inputs.NormalWidth = scalar[0];
                if (!materialValues.TryGetValue("_normalIntensity", out scalar) || scalar.Length != 1) throw new InvalidDataException("map normal intensity was not found in the game files");
                inputs.NormalIntensity = scalar[0];
                // Shade indexes t without checking, so all eight names are verified here first.
                foreach (var name in PaintTextures) if (!samplers.ContainsKey(name)) throw new InvalidDataException("map texture " + name + " was not found in the game files");

                // Shade reads Colors, NormalWidth and NormalIntensity, so it must come after the
                // lookups above.
                var maps = BaseMaps.Generate(inputs);
                var png = Shade(inputs, samplers, maps);
                // One bit per base map texel that lies above the water level, bottom row first.
                var land = new byte[(maps.Size * maps.Size + 7) / 8];
                for (var y = 0; y < maps.Size; y++)
                {
                    for (var x = 0; x < maps.Size; x++)
                    {
                        // Only heights strictly above WaterLevel count as land; an equal height
                        // leaves its bit 0.
                        if (maps.Height[y * maps.Size + x] <= inputs.WaterLevel) continue;
                        // Rows are flipped to match the PNG, and bits fill each byte from the
                        // least significant end: bit 10 is bit 2 of byte 1. A 2048-square grid
                        // needs 524288 bytes.
                        var bit = (maps.Size - 1 - y) * maps.Size + x;
                        land[bit >> 3] |= (byte)(1 << (bit & 7));
                    }
                }
                Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
                // Cached reports a hit only when both files exist.
                WriteAtomic(outputPath + ".png", png);
                WriteAtomic(outputPath + ".land", land);

                // Set only once both files are in place; finished follows in the finally block.
                result = outputPath;
                log.LogInfo("Native world map rendered by the server in " + (watch.ElapsedMilliseconds / 1000f).ToString("0.0") +
                    " s.");
            }
            catch (Exception e)
            {
                log.LogWarning("The native map could not be rendered (" + e.GetType().Name + ": " + e.Message + "). The area editor shows no map.");
            }
            finally
            {
                // Runs on success and failure alike, so a caller polling Finished always sees it
                // once Run returns.
                finished = true;
            }
        }

        private static void WriteAtomic(string path, byte[] data)
        {
            // Bytes go to a .tmp name first and are moved over the final name only when complete,
            // so the final name never holds a partly written file.
            File.WriteAllBytes(path + ".tmp", data);
            if (File.Exists(path)) File.Delete(path);
            File.Move(path + ".tmp", path);
        }

        // True when both outputs of an earlier render are present.
        internal static bool Cached(string outputPath) { return File.Exists(outputPath + ".png") && File.Exists(outputPath + ".land"); }

        // A minimal PNG writer for opaque 8-bit RGB images.
        private static class Png
        {
            internal static byte[] EncodeRgb(byte[] rgb, int width, int height)
            {
                using (var output = new MemoryStream())
                {
                    // Signature, IHDR (width, height, 8-bit RGB) and one zlib-wrapped IDAT.
                    output.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 }, 0, 8);
                    var header = new byte[13];
                    WriteInt(header, 0, width);
                    WriteInt(header, 4, height);
                    // Bit depth 8; bytes 10 to 12 stay 0 for compression, filter method and
                    // interlace.
                    header[8] = 8;
                    header[9] = 2;   // colour type: truecolour
                    Chunk(output, "IHDR", header);

                    // Each row gets one leading filter byte, so at 2048 wide a row is 6145 bytes.
                    var rows = new byte[(width * 3 + 1) * height];
                    for (var y = 0; y < height; y++)
                    {
                        rows[y * (width * 3 + 1)] = 0;   // filter 0: none
                        Buffer.BlockCopy(rgb, y * width * 3, rows, y * (width * 3 + 1) + 1, width * 3);
                    }
                    using (var idat = new MemoryStream())
                    {
                        idat.WriteByte(0x78);   // zlib header: 32K window, default compression
                        idat.WriteByte(0x9c);
                        // DeflateStream writes raw deflate, so the zlib header and Adler-32
                        // trailer are added by hand. leaveOpen keeps idat usable, and disposing
                        // the deflate stream flushes it before the checksum is appended.
                        using (var deflate = new System.IO.Compression.DeflateStream(idat, System.IO.Compression.CompressionMode.Compress, true))
                            deflate.Write(rows, 0, rows.Length);
                        // Adler-32 of the uncompressed rows, written big-endian.
                        var adler = Adler32(rows);
                        idat.WriteByte((byte)(adler >> 24)); idat.WriteByte((byte)(adler >> 16)); idat.WriteByte((byte)(adler >> 8)); idat.WriteByte((byte)adler);
                        Chunk(output, "IDAT", idat.ToArray());
                    }
                    Chunk(output, "IEND", new byte[0]);
                    return output.ToArray();
                }
            }

            /// <summary>
            /// Writes the big-endian length, the four ASCII type bytes, the data, then a CRC-32
            /// over type and data but not the length. type must be exactly four characters.
            /// </summary>
            private static void Chunk(Stream s, string type, byte[] data)
            {
                var len = new byte[4];
                WriteInt(len, 0, data.Length);
                s.Write(len, 0, 4);
                var tag = System.Text.Encoding.ASCII.GetBytes(type);
                s.Write(tag, 0, 4);
                s.Write(data, 0, data.Length);
                var crc = Crc(tag, 0xffffffff);
                crc = Crc(data, crc) ^ 0xffffffff;
                var crcBytes = new byte[4];
                WriteInt(crcBytes, 0, (int)crc);
                s.Write(crcBytes, 0, 4);
            }

            /// <summary>
            /// Built on first use, then reused for every chunk; this is the standard CRC-32 table
            /// that PNG uses.
            /// </summary>
            private static uint[] table;
            private static uint Crc(byte[] data, uint crc)
            {
                if (table == null)
                {
                    var t = new uint[256];
                    for (uint i = 0; i < 256; i++)
                    {
                        var c = i;
                        for (var k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                        t[i] = c;
                    }
                    table = t;
                }
                foreach (var b in data) crc = table[(crc ^ b) & 255] ^ (crc >> 8);
                return crc;
            }
            private static uint Adler32(byte[] data)
            {
                uint a = 1, b = 0;
                // Reducing modulo 65521 after every byte keeps both sums small; empty data gives
                // 1.
                foreach (var d in data) { a = (a + d) % 65521; b = (b + a) % 65521; }
                return (b << 16) | a;
            }
            /// <summary>
            /// Big-endian, as PNG stores lengths, sizes and CRCs; casting the CRC's uint to int
            /// keeps its bits.
            /// </summary>
            private static void WriteInt(byte[] buffer, int offset, int value)
            {
                buffer[offset] = (byte)(value >> 24); buffer[offset + 1] = (byte)(value >> 16);
                buffer[offset + 2] = (byte)(value >> 8); buffer[offset + 3] = (byte)value;
            }
        }
    }
}
