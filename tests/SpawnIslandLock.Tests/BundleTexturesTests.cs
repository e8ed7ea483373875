/*
 * Builds small asset bundles with BundleWriter in a temporary folder and reads them back with
 * BundleTextures.Load, checking the material values and texture pixels it returns. Load gets the
 * bundle paths in order, a table from lookup key to texture name and size, the material to read,
 * and a dictionary it fills with that material's properties. Each result carries its pixels as
 * floats, four per pixel. The tests cover plain and LZ4 data with the bundle info before or after
 * the data, several pixel formats, broken bundles, and which bundle is used when several hold a
 * texture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BraleRex;
using Xunit;
using Tex = SpawnIslandLock.Tests.BundleWriter.Tex;

namespace SpawnIslandLock.Tests;

public class BundleTexturesTests : IDisposable
{
	/// <summary>
	/// xUnit makes a new instance for each test, so each test gets its own folder, which Dispose
	/// removes with its files.
	/// </summary>
	readonly string dir = Directory.CreateTempSubdirectory("bundles").FullName;
	public void Dispose() => Directory.Delete(dir, true);

	string Bundle(string name, string material, float colour, Tex[] textures, bool lz4 = false, bool infoAtEnd = false) =>
		Bundle(name, material, colour, textures, lz4, infoAtEnd, out _);
	string Bundle(string name, string material, float colour, Tex[] textures, bool lz4, bool infoAtEnd, out long dataStart)
	{
		var path = Path.Combine(dir, name);
		// The material gets a colour _C whose first channel is the given value and a float _F of
		// twice that, so the numbers show which bundle the material came from.
		dataStart = BundleWriter.Write(path, material, new Dictionary<string, float[]> { ["_C"] = new[] { colour, 0.5f, 0.25f, 1f } },
			new Dictionary<string, float> { ["_F"] = colour * 2 }, textures, lz4, infoAtEnd);
		return path;
	}

	static Dictionary<string, BundleTextures.Found> Load(Dictionary<string, float[]> material, params string[] bundles) =>
		BundleTextures.Load(bundles.ToList(), new Dictionary<string, WorldMapRenderer.TextureKey>
		{
			["kA"] = new("alpha", 2, 1), ["kRgb"] = new("rgb", 2, 1), ["kRgba"] = new("rgba", 1, 1), ["kRaw"] = new("raw", 16, 16),
			["kBc4"] = new("bc4", 7, 4), ["kS"] = new("s", 1, 1), ["kU"] = new("u", 1, 1),
		}, "Map", material);

	static void Near(float[] expected, float[] actual)
	{
		Assert.Equal(expected.Length, actual.Length);
		for (int i = 0; i < expected.Length; i++) Assert.True(Math.Abs(expected[i] - actual[i]) < 1e-4, $"[{i}] {expected[i]} != {actual[i]}");
	}

	[Theory]
	[InlineData(false, false)]
	[InlineData(true, false)]
	[InlineData(false, true)]
	[InlineData(true, true)]
	public void ReadsMaterialAndDecodesFormats(bool lz4, bool infoAtEnd)
	{
		var bc4 = new byte[16];
		(bc4[0], bc4[1], bc4[8], bc4[9]) = (255, 0, 40, 240); // first block a > b, second a <= b
		ulong bits = 0; // texel k uses palette index k % 8
		// Packs 3-bit indices, with texel k's index at bit 3k, 48 bits in all.
		for (int k = 0; k < 16; k++) bits |= (ulong)(k % 8) << 3 * k;
		// The six index bytes go into both 8-byte blocks, after each block's two endpoint bytes.
		for (int i = 0; i < 6; i++) bc4[2 + i] = bc4[10 + i] = (byte)(bits >> 8 * i);
		// 1024 bytes fill a 16 by 16 texture at four bytes per pixel.
		var raw = Enumerable.Range(0, 1024).Select(i => (byte)(i * 7)).ToArray();
		var material = new Dictionary<string, float[]>();
		var found = Load(material, Bundle("b", "Map", 0.75f, new Tex[] {
			new("alpha", 2, 1, 1, new byte[] { 0, 51 }),
			new("rgb", 2, 1, 3, new byte[] { 128, 10, 255, 0, 64, 200 }, false, 1),
			new("raw", 16, 16, 4, raw, true),
			new("rgba", 1, 1, 4, new byte[] { 128, 10, 255, 128 }, true, 1),
			new("bc4", 7, 4, 26, bc4) }, lz4, infoAtEnd));

		Assert.Equal(new[] { "kA", "kBc4", "kRaw", "kRgb", "kRgba" }, found.Keys.OrderBy(k => k, StringComparer.Ordinal));
		Assert.Equal(new[] { "_C", "_F" }, material.Keys.OrderBy(k => k));
		Near(new[] { 0.75f, 0.5f, 0.25f, 1f }, material["_C"]);
		Near(new[] { 1.5f }, material["_F"]);
		// Alpha-only data lands in the fourth channel, 51 / 255 = 0.2, with the colour channels at
		// 0.
		Near(new[] { 0, 0, 0, 0, 0, 0, 0, 0.2f }, found["kA"].Rgba);
		// With colour space 1 the colour bytes are converted, 128 to 0.21586 and 10 to 0.0030353.
		// Alpha stays linear at 128 / 255, or is 1 when the format has no alpha.
		Near(new[] { 0.21586f, 0.0030353f, 1, 1, 0, 0.05127f, 0.57758f, 1 }, found["kRgb"].Rgba);
		Near(new[] { 0.21586f, 0.0030353f, 1, 128 / 255f }, found["kRgba"].Rgba);
		Near(raw.Select(b => b / 255f).ToArray(), found["kRaw"].Rgba);
		// Endpoints 255 and 0 give 1, 0 and six steps between; endpoints 40 and 240 give four
		// steps between, then 0 and 255.
		float[][] palette = { new[] { 7, 0, 6, 5, 4, 3, 2, 1 }.Select(v => v / 7f).ToArray(),
			new[] { 40, 240, 80, 120, 160, 200, 0, 255 }.Select(v => v / 255f).ToArray() };
		// Pixel p of the 7 by 4 texture sits at column p % 7 and row p / 7. Columns 0 to 3 use the
		// first block and 4 to 6 the second, and the texel index row * 4 + column % 4 picks
		// palette entry index % 8 for the red channel.
		Near(Enumerable.Range(0, 28).SelectMany(p => new[] { palette[p % 7 / 4][(p / 7 * 4 + p % 7 % 4) % 8], 0, 0, 1 }).ToArray(), found["kBc4"].Rgba);
		Assert.Equal((26, 1, 1), (found["kBc4"].Format, found["kBc4"].MipCount, found["kRgba"].ColorSpace));
	}

	[Fact]
	public void BrokenBundleIsSkippedAndOthersKept()
	{
		var texture = new Tex[] { new("raw", 16, 16, 4, new byte[1024]) };
		var truncated = Bundle("t", "Map", 0.1f, texture, false, false, out long cut);
		// The first bundle is cut 100 bytes into its data and the second has its LZ4 data
		// overwritten. Both are skipped without an exception, and the third still loads.
		using (var f = File.OpenWrite(truncated)) f.SetLength(cut + 100);
		var badLz4 = Bundle("z", "Map", 0.2f, texture, true, false, out long start);
		var bytes = File.ReadAllBytes(badLz4);
		Array.Fill(bytes, (byte)0xFF, (int)start, bytes.Length - (int)start);
		File.WriteAllBytes(badLz4, bytes);
		var good = Bundle("g", "Map", 0.3f, new Tex[] { new("alpha", 2, 1, 1, new byte[] { 255, 0 }) }, true);
		var material = new Dictionary<string, float[]>();

		var found = Load(material, truncated, badLz4, good);

		Assert.Equal(new[] { "kA" }, found.Keys);
		Near(new[] { 0, 0, 0, 1, 0, 0, 0, 0f }, found["kA"].Rgba);
		// The material values, 0.3, come from the good bundle, since the broken ones give nothing.
		Near(new[] { 0.3f, 0.5f, 0.25f, 1f }, material["_C"]);
	}

	[Fact]
	public void WrongSizeOrUnsupportedFormatLeavesKeyOpen()
	{
		// The key for "s" wants 1 by 1, so the 2 by 1 and 1 by 2 textures do not match, and "u"
		// here has format 5, which is not decoded. This bundle's material is Other, so no material
		// is read from it.
		var first = Bundle("1", "Other", 0.1f, new Tex[] { new("s", 2, 1, 4, new byte[8]), new("s", 1, 2, 4, new byte[8]), new("u", 1, 1, 5, new byte[4]) });
		var second = Bundle("2", "Map", 0.2f, new Tex[] { new("s", 1, 1, 4, new byte[] { 0, 255, 0, 255 }), new("u", 1, 1, 1, new byte[] { 51 }) }, true);
		var third = Bundle("3", "Map", 0.3f, new Tex[] { new("s", 1, 1, 4, new byte[4]), new("u", 1, 1, 1, new byte[1]) });
		var material = new Dictionary<string, float[]>();

		Assert.Empty(Load(material, first));
		Assert.Empty(material);
		// The second bundle fills both keys and the material. The third bundle matches too, but
		// the earlier result is kept, as the 0.2 values show.
		var found = Load(material, first, second, third);

		Assert.Equal(new[] { "kS", "kU" }, found.Keys.OrderBy(k => k));
		Near(new[] { 0, 1, 0, 1f }, found["kS"].Rgba);
		Near(new[] { 0, 0, 0, 0.2f }, found["kU"].Rgba);
		Near(new[] { 0.2f, 0.5f, 0.25f, 1f }, material["_C"]);
	}
}
