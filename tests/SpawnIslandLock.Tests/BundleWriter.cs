/*
 * Builds a UnityFS asset bundle for tests. Assets serialises one material and any number of
 * textures into a SerializedFile, and texture data marked InResS goes into a second CAB-0.resS
 * node. Write concatenates both nodes, cuts them into 512-byte blocks, optionally compresses each
 * block with Lz4, and writes the header, the block and node directory, and the blocks. The
 * directory sits before or after the blocks depending on infoAtEnd. Bundle header and directory
 * integers are big-endian through BE, while the SerializedFile body after its own header is
 * little-endian through BinaryWriter.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace SpawnIslandLock.Tests;

// Writes UnityFS bundles (SerializedFile v22 with type trees) in the layout BundleTextures reads.
internal static class BundleWriter
{
	/// <summary>
	/// A texture to embed. Format and ColorSpace are written as given, and InResS moves Data out of
	/// the object and into the resource node.
	/// </summary>
	internal sealed record Tex(string Name, int Width, int Height, int Format, byte[] Data, bool InResS = false, int ColorSpace = 0);

	const int A = 0x4000; // align after field
	/// <summary>
	/// Rows are (depth, type, field name, byte size or -1 when variable, flags). The bytes Assets
	/// writes for each object must follow the same field order.
	/// </summary>
	static readonly (int, string, string, int, int)[] MaterialTree = {
		(0, "Material", "Base", -1, 0), (1, "string", "m_Name", -1, A), (1, "UnityPropertySheet", "m_SavedProperties", -1, 0),
		(2, "map", "m_Colors", -1, 0), (3, "Array", "Array", -1, A), (4, "int", "size", 4, 0), (4, "pair", "data", -1, 0),
		(5, "string", "first", -1, A), (5, "ColorRGBA", "second", 16, 0), (6, "float", "r", 4, 0), (6, "float", "g", 4, 0),
		(6, "float", "b", 4, 0), (6, "float", "a", 4, 0), (2, "map", "m_Floats", -1, 0), (3, "Array", "Array", -1, A),
		(4, "int", "size", 4, 0), (4, "pair", "data", -1, 0), (5, "string", "first", -1, A), (5, "float", "second", 4, 0) };
	static readonly (int, string, string, int, int)[] TextureTree = {
		(0, "Texture2D", "Base", -1, 0), (1, "string", "m_Name", -1, A), (1, "int", "m_Width", 4, 0), (1, "int", "m_Height", 4, 0),
		(1, "int", "m_TextureFormat", 4, 0), (1, "int", "m_MipCount", 4, 0), (1, "int", "m_ColorSpace", 4, 0),
		(1, "vector", "m_PlatformBlob", -1, 0), (2, "Array", "Array", -1, A), (3, "int", "size", 4, 0), (3, "UInt8", "data", 1, 0),
		(1, "TypelessData", "image data", -1, A), (1, "StreamingInfo", "m_StreamData", -1, 0), (2, "UInt64", "offset", 8, 0),
		(2, "unsigned int", "size", 4, 0), (2, "string", "path", -1, A) };

	/// <summary>Writes the bundle and returns the file offset of its first data block.</summary>
	internal static long Write(string path, string material, IDictionary<string, float[]> colours, IDictionary<string, float> floats,
		IEnumerable<Tex> textures, bool lz4 = false, bool infoAtEnd = false)
	{
		var resS = new MemoryStream();
		// The assets node gets flag 4 and the resource node 0. Assets fills resS as a side effect,
		// so it has to run before resS.Length is checked.
		var nodes = new List<(string Name, byte[] Data, int Flags)> { ("CAB-0", Assets(material, colours, floats, textures, resS), 4) };
		if (resS.Length > 0) nodes.Add(("CAB-0.resS", resS.ToArray(), 0));
		// Blocks are cut from all node bytes joined together, so one block can hold the end of one
		// node and the start of the next. The node offsets below refer to this uncompressed
		// stream.
		var blocks = nodes.SelectMany(n => n.Data).Chunk(512).Select(c => (Raw: c, Packed: lz4 ? Lz4(c) : c)).ToList();
		var info = new MemoryStream();
		info.Write(new byte[16]);
		BE(info, blocks.Count, 4);
		// For each block: uncompressed size, stored size, then a 2-byte flag that is 3 when LZ4 is
		// used and 0 when stored raw.
		foreach (var b in blocks) { BE(info, b.Raw.Length, 4); BE(info, b.Packed.Length, 4); BE(info, lz4 ? 3 : 0, 2); }
		BE(info, nodes.Count, 4);
		long at = 0;
		foreach (var n in nodes)
		{
			BE(info, at, 8); BE(info, n.Data.Length, 8); BE(info, n.Flags, 4); info.Write(Encoding.UTF8.GetBytes(n.Name + "\0"));
			at += n.Data.Length;
		}
		byte[] rawInfo = info.ToArray(), packedInfo = lz4 ? Lz4(rawInfo) : rawInfo;
		var f = new MemoryStream();
		f.Write("UnityFS\0"u8); BE(f, 7, 4); f.Write("5.x.x\0"u8); f.Write("2022.3.0f1\0"u8); BE(f, 0, 8);
		// The flags word holds compression type 2 plus 512 when lz4 is on, 64 always, and 128 when
		// the directory goes at the end.
		BE(f, packedInfo.Length, 4); BE(f, rawInfo.Length, 4); BE(f, (lz4 ? 2 | 512 : 0) | 64 | (infoAtEnd ? 128 : 0), 4);
		// The header written so far is 29 + 8 + 4 + 4 + 4 = 49 bytes, so this pads it to offset
		// 64.
		Pad(f, 16);
		if (!infoAtEnd) { f.Write(packedInfo); if (lz4) Pad(f, 16); }
		long start = f.Position;
		foreach (var b in blocks) f.Write(b.Packed);
		if (infoAtEnd) f.Write(packedInfo);
		// "UnityFS\0" (8) + version (4) + "5.x.x\0" (6) + "2022.3.0f1\0" (11) put the size field
		// at 29. It was written as zero and is patched here once the length is known.
		f.Position = 29; // total file size
		BE(f, f.Length, 8);
		File.WriteAllBytes(path, f.ToArray());
		return start;
	}

	static byte[] Assets(string material, IDictionary<string, float[]> colours, IDictionary<string, float> floats, IEnumerable<Tex> textures, MemoryStream resS)
	{
		var objects = new List<(int Type, byte[] Data)>();
		var w = Le(out var m);
		Str(w, material);
		w.Write(colours.Count);
		foreach (var c in colours) { Str(w, c.Key); foreach (var v in c.Value) w.Write(v); }
		w.Write(floats.Count);
		foreach (var c in floats) { Str(w, c.Key); w.Write(c.Value); }
		objects.Add((0, m.ToArray()));
		foreach (var t in textures)
		{
			w = Le(out m);
			Str(w, t.Name);
			// Width, height, format, a mip count of 1, colour space, then 3 as the platform blob
			// length.
			foreach (var v in new[] { t.Width, t.Height, t.Format, 1, t.ColorSpace, 3 }) w.Write(v);
			w.Write(new byte[4]); // three blob bytes + alignment
			// Inline data writes its length here. For InResS the length is 0, and the bytes are
			// reached by the offset, size and path that follow.
			w.Write(t.InResS ? 0 : t.Data.Length);
			if (!t.InResS) { w.Write(t.Data); Pad(m, 4); }
			// resS.Position is read before this texture's bytes are appended, so it is their start
			// offset. Each earlier texture was padded to 16, so the offset is 16-aligned.
			w.Write(t.InResS ? resS.Position : 0L); w.Write(t.InResS ? t.Data.Length : 0);
			Str(w, t.InResS ? "archive:/CAB-0/CAB-0.resS" : "");
			if (t.InResS) { resS.Write(t.Data); Pad(resS, 16); }
			objects.Add((1, m.ToArray()));
		}
		w = Le(out m);
		// Metadata opens with the engine version, platform 19, a type-tree byte of 1 and a type
		// count of 2.
		w.Write("2022.3.0f1\0"u8); w.Write(19); w.Write((byte)1); w.Write(2);
		foreach (var (id, tree) in new[] { (21, MaterialTree), (28, TextureTree) })
		{
			// Class ID, a zero byte, a script index of -1, then a 16-byte zero hash.
			w.Write(id); w.Write((byte)0); w.Write((short)-1); w.Write(new byte[16]);
			var strings = new MemoryStream();
			int S(string s) { int o = (int)strings.Length; strings.Write(Encoding.UTF8.GetBytes(s + "\0")); return o; }
			w.Write(tree.Length);
			// ToList runs S for every node right away, so strings holds the whole table before its
			// length is written.
			var records = tree.Select((n, i) => (n, i, t: S(n.Item2), s: S(n.Item3))).ToList();
			w.Write((int)strings.Length);
			foreach (var (n, i, t, s) in records)
			{
				// Each node record holds: version 1, depth, an is-array byte (1 only for "Array"),
				// type and name offsets into the string table, byte size, index, flags and an
				// 8-byte zero.
				w.Write((short)1); w.Write((byte)n.Item1); w.Write((byte)(n.Item2 == "Array" ? 1 : 0));
				w.Write(t); w.Write(s); w.Write(n.Item4); w.Write(i); w.Write(n.Item5); w.Write(0L);
			}
			w.Write(strings.ToArray());
			w.Write(0); // dependencies
		}
		w.Write(objects.Count);
		var data = new MemoryStream();
		for (int i = 0; i < objects.Count; i++)
		{
			// Metadata is padded to 4 before each 8-byte path ID, and each object's data starts on
			// an 8-byte boundary. Path IDs run from 1.
			Pad(m, 4); Pad(data, 8);
			w.Write(i + 1L); w.Write(data.Position); w.Write(objects[i].Data.Length); w.Write(objects[i].Type);
			data.Write(objects[i].Data);
		}
		// The header below is 48 bytes, so data starts at 48 + metadata, rounded up to 16. With
		// 1000 metadata bytes that gives (1048 + 15) / 16 * 16 = 1056.
		long dataOffset = (48 + m.Length + 15) / 16 * 16;
		var file = new MemoryStream();
		foreach (var v in new long[] { 0, 0, 22, 0, 0 }) BE(file, v, 4); // endian byte 0 = little + 3 reserved
		BE(file, m.Length, 4); BE(file, dataOffset + data.Length, 8); BE(file, dataOffset, 8); BE(file, 0, 8);
		// Header plus metadata is 48 + m.Length bytes, so padding to 16 lands exactly on
		// dataOffset.
		file.Write(m.ToArray()); Pad(file, 16); file.Write(data.ToArray());
		return file.ToArray();
	}

	// Greedy LZ4 block encoder; follows the end-of-block rules (last 5 bytes literal, no match in the last 12).
	internal static byte[] Lz4(byte[] s)
	{
		var o = new List<byte>();
		int a = 0;
		for (int i = 0; i < s.Length;)
		{
			int best = 0, off = 0;
			// Every distance back up to 65535 is tried, and no search starts within 12 bytes of
			// the end. Compared bytes may lie inside the match itself when d is shorter than the
			// match length.
			for (int d = 1; d <= Math.Min(i, 65535) && i + 12 < s.Length; d++)
			{
				int l = 0;
				while (i + l < s.Length - 5 && s[i + l] == s[i + l - d]) l++;
				if (l > best) { best = l; off = d; }
			}
			// Matches under 4 bytes are not encoded. The byte stays in the pending literal run
			// that starts at a.
			if (best < 4) { i++; continue; }
			Seq(o, s, a, i - a, best - 4);
			// The offset is written little-endian, then the match length's extra bytes. Seq has
			// already set the token's low nibble.
			o.Add((byte)off); o.Add((byte)(off >> 8)); Len(o, best - 4);
			a = i += best;
		}
		// The last sequence carries only the remaining literals, with match nibble 0 and no
		// offset.
		Seq(o, s, a, s.Length - a, 0);
		return o.ToArray();
	}

	static void Seq(List<byte> o, byte[] s, int a, int lit, int match)
	{
		// The token holds the literal count in the high nibble and the match length minus 4 in the
		// low nibble, each capped at 15. It is followed by the literal length's extra bytes and
		// the literals.
		o.Add((byte)(Math.Min(lit, 15) << 4 | Math.Min(match, 15))); Len(o, lit); o.AddRange(s.Skip(a).Take(lit));
	}
	/// <summary>
	/// A length of 15 or more adds bytes for n - 15: runs of 255, then the remainder. So 300 gives
	/// 255, 30, and exactly 15 gives a single 0.
	/// </summary>
	static void Len(List<byte> o, int n) { if (n < 15) return; for (n -= 15; n >= 255; n -= 255) o.Add(255); o.Add((byte)n); }
	static void BE(Stream s, long v, int n) { for (int i = n - 1; i >= 0; i--) s.WriteByte((byte)(v >> (8 * i))); }
	static void Pad(Stream s, int n) { while (s.Position % n != 0) s.WriteByte(0); }
	/// <summary>
	/// Writes an int length prefix and UTF-8 bytes, then pads the underlying stream to 4, matching
	/// the align flag on string nodes.
	/// </summary>
	static void Str(BinaryWriter w, string s) { var b = Encoding.UTF8.GetBytes(s); w.Write(b.Length); w.Write(b); Pad(w.BaseStream, 4); }
	static BinaryWriter Le(out MemoryStream m) => new BinaryWriter(m = new MemoryStream());
}
