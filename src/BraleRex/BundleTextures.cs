/*
 * Opens bundle files from disk, parses the container header and block table (UnityFs), then parses
 * each serialized asset node's type trees and object table (SerializedFile). It walks the objects
 * to fill a caller-owned material value map and a map of decoded textures. All object reads go
 * through UnityFs.Read, which maps a node-relative range onto decompressed blocks and keeps one
 * block cached. Field values are read generically by walking an object's type tree into a flat
 * dictionary keyed by dotted paths such as m_StreamData.path or
 * m_SavedProperties.m_Floats[0].second. Decode then turns the raw texel bytes into float RGBA.
 * Malformed data raises InvalidDataException, and Load catches that exception separately for each
 * bundle.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace BraleRex;

// Minimal Unity bundle/SerializedFile reader. It understands only the pieces
// needed by this mod: uncompressed or LZ4 bundles, serialized Material/Texture2D objects
// and inline or .resS image data. No Unity code is loaded.
internal static class BundleTextures
{
	/// <summary>
	/// Returns textures keyed by the caller's wanted keys, keeping only objects whose name, width
	/// and height all match. The first match for a key wins, because keys already found are
	/// skipped. materialValues is filled in place and also serves as a done flag: once it holds
	/// anything, no further material is read. Bundles are tried in list order.
	/// </summary>
	internal static Dictionary<string, Found> Load(List<string> bundles,
		Dictionary<string, WorldMapRenderer.TextureKey> wanted, string materialName,
		Dictionary<string, float[]> materialValues)
	{
		var found = new Dictionary<string, Found>();
		foreach (var path in bundles)
		{
			// Stops early only when every wanted texture is found and a material has been read. If
			// the material never appears, every bundle is still scanned.
			if (found.Count == wanted.Count && materialValues.Count > 0) break;
			// A bundle that fails with InvalidDataException is skipped, but textures and material
			// values gathered from it before the failure stay in the results.
			try
			{
				var bundle = new UnityFs(path);
				foreach (var node in bundle.Nodes)
				{
					// Only nodes with flag bit 4 set are parsed as serialized files. .resS and
					// .resource nodes hold raw image data and are read later by ReadTexture
					// through their path.
					if ((node.Flags & 4) == 0 || node.Path.EndsWith(".resS") || node.Path.EndsWith(".resource")) continue;
					ReadAssets(bundle, node, wanted, found, materialName, materialValues);
				}
			}
			catch (InvalidDataException) { }
		}
		return found;
	}

	/// <summary>
	/// Walks every object of one serialized file in table order. The short name read comes before
	/// the full parse, so only objects whose name matches are fully decoded.
	/// </summary>
	private static void ReadAssets(UnityFs bundle, UnityFs.Node node,
		Dictionary<string, WorldMapRenderer.TextureKey> wanted, Dictionary<string, Found> found,
		string materialName, Dictionary<string, float[]> materialValues)
	{
		var file = new SerializedFile(bundle, node);
		foreach (var info in file.Objects)
		{
			var cls = file.Types[info.TypeIndex].ClassId;
			// Class 21 objects are read as a material only while materialValues is still empty and
			// the name matches exactly, so the first matching material across all bundles is kept.
			if (cls == 21 && materialValues.Count == 0 && file.ReadObjectName(info) == materialName)
				file.ReadMaterial(info, materialValues);
			else if (cls == 28)
			{
				var name = file.ReadObjectName(info);
				// Several wanted keys may share one name and size; ReadTexture is then called
				// again for each such key, decoding the same object once per key.
				foreach (var want in wanted)
				{
					if (found.ContainsKey(want.Key) || want.Value.Name != name) continue;
					var texture = file.ReadTexture(info);
					// A wrong size or an unsupported format (null) leaves the key open, so a later
					// object or bundle can still fill it.
					if (texture != null && texture.Width == want.Value.Width && texture.Height == want.Value.Height)
						found[want.Key] = texture;
				}
			}
		}
	}

	/// <summary>
	/// Decodes an LZ4 block into exactly size bytes. Each sequence starts with a token: its high
	/// nibble is a literal count and its low nibble is the match length minus 4. Either value is
	/// extended by following bytes while they are 255. For example, token 0xF2 followed by byte 10
	/// means 25 literals and a 6-byte match. Any length or offset that would reach outside either
	/// buffer throws instead.
	/// </summary>
	private static byte[] Lz4(byte[] src, int size)
	{
		if (size < 0) throw new InvalidDataException("bad LZ4 size");
		var dst = new byte[size];
		int si = 0, di = 0;
		while (si < src.Length)
		{
			int token = src[si++];
			int lit = token >> 4;
			if (lit == 15) { int b; do { if (si >= src.Length) throw new InvalidDataException("bad LZ4 data"); b = src[si++]; lit += b; } while (b == 255); }
			if (lit < 0 || lit > src.Length - si || lit > size - di) throw new InvalidDataException("bad LZ4 data");
			Buffer.BlockCopy(src, si, dst, di, lit);
			si += lit;
			di += lit;
			// The final sequence carries only literals, so running out of input right after them
			// ends decoding normally.
			if (si >= src.Length) break;
			if (si > src.Length - 2) throw new InvalidDataException("bad LZ4 data");
			// The match offset is a two-byte little-endian distance back from the current output
			// position.
			int offset = src[si] | (src[si + 1] << 8);
			si += 2;
			int length = token & 15;
			if (length == 15) { int b; do { if (si >= src.Length) throw new InvalidDataException("bad LZ4 data"); b = src[si++]; length += b; } while (b == 255); }
			if (length < 0) throw new InvalidDataException("bad LZ4 data");
			length += 4;
			int at = di - offset;
			if (at < 0 || length > size - di) throw new InvalidDataException("bad LZ4 data");
			// The copy goes byte by byte so an offset smaller than the length repeats bytes just
			// written; offset 1 with length 8 repeats one byte eight times.
			for (int i = 0; i < length; i++) dst[di++] = dst[at + i];
		}
		// Short output is rejected, so callers always receive a fully written buffer.
		if (di != size) throw new InvalidDataException("bad LZ4 size");
		return dst;
	}

	/// <summary>
	/// Stream.Read may return fewer bytes than asked, so this loops until the buffer is full. An
	/// early end of stream becomes InvalidDataException, which Load catches.
	/// </summary>
	private static void ReadFully(Stream stream, byte[] buffer)
	{
		int done = 0;
		while (done < buffer.Length)
		{
			int n = stream.Read(buffer, done, buffer.Length - done);
			if (n <= 0) throw new InvalidDataException("truncated bundle");
			done += n;
		}
	}

	/// <summary>
	/// Converts texel bytes into a w*h*4 float array of red, green, blue and alpha in 0..1. It
	/// returns null for any format other than 1, 3, 4 and 26, and ReadTexture turns that null into
	/// a null texture. The pixel count is capped at int.MaxValue/4 so w*h*4 cannot overflow.
	/// </summary>
	private static float[] Decode(byte[] p, int w, int h, int format, bool srgb)
	{
		if (w < 0 || h < 0 || (long)w * h > int.MaxValue / 4) throw new InvalidDataException("bad texture size");
		// Bytes needed are one, three or four per pixel, or eight per 4x4 block with sizes rounded
		// up. A 5x3 image in format 26 needs 2*1*8 = 16 bytes.
		long need = format == 1 ? (long)w * h
			: format == 3 ? (long)w * h * 3
			: format == 4 ? (long)w * h * 4
			: format == 26 ? (long)((w + 3) / 4) * ((h + 3) / 4) * 8
			: 0;
		if (p.Length < need) throw new InvalidDataException("truncated texture");
		var pixels = new float[w * h * 4];
		switch (format)
		{
			// Format 1 fills only alpha; the colour channels stay 0.
			case 1: for (int i = 0; i < w * h; i++) pixels[i * 4 + 3] = p[i] / 255f; break;
			// Three-byte pixels get opaque alpha, and each colour byte goes through Channel for
			// optional sRGB linearisation.
			case 3: for (int i = 0; i < w * h; i++)
				{ pixels[i * 4] = Channel(p[i * 3], srgb); pixels[i * 4 + 1] = Channel(p[i * 3 + 1], srgb); pixels[i * 4 + 2] = Channel(p[i * 3 + 2], srgb); pixels[i * 4 + 3] = 1f; }
				break;
			// The fourth byte becomes alpha without Channel, so alpha is never sRGB-converted.
			case 4: for (int i = 0; i < w * h; i++)
				{ pixels[i * 4] = Channel(p[i * 4], srgb); pixels[i * 4 + 1] = Channel(p[i * 4 + 1], srgb); pixels[i * 4 + 2] = Channel(p[i * 4 + 2], srgb); pixels[i * 4 + 3] = p[i * 4 + 3] / 255f; }
				break;
			case 26: // BC4, single channel
				{
					// Block counts round up, so a 5-pixel-wide image has 2 block columns; the
					// texels of the second column that fall past the edge are skipped below.
					int bw = (w + 3) / 4, bh = (h + 3) / 4;
					var colors = new float[8];
					for (int by = 0; by < bh; by++) for (int bx = 0; bx < bw; bx++)
					{
						int o = (by * bw + bx) * 8;
						float a = p[o] / 255f, b = p[o + 1] / 255f;
						colors[0] = a; colors[1] = b;
						// Endpoint order picks the palette. If the first byte is larger, six
						// values are interpolated between the endpoints. Otherwise four are
						// interpolated and the last two slots are fixed at 0 and 1. With a=1 and
						// b=0 in the first mode, colors[2] = 6/7 ≈ 0.857.
						if (p[o] > p[o + 1])
							for (int t = 1; t < 7; t++) colors[t + 1] = ((7 - t) * a + t * b) / 7f;
						else
						{
							for (int t = 1; t < 5; t++) colors[t + 1] = ((5 - t) * a + t * b) / 5f;
							colors[6] = 0f; colors[7] = 1f;
						}
						ulong bits = 0;
						// The six index bytes are packed little-endian into 48 bits, three bits
						// per texel; texel k uses bits 3k..3k+2, row-major within the block.
						for (int i = 0; i < 6; i++) bits |= (ulong)p[o + 2 + i] << (8 * i);
						for (int k = 0; k < 16; k++)
						{
							int x = bx * 4 + (k % 4), y = by * 4 + (k / 4);
							if (x >= w || y >= h) continue;
							int at = y * w + x;
							// The value goes to red only; green and blue stay 0 and alpha is
							// opaque.
							pixels[at * 4] = colors[(int)((bits >> (3 * k)) & 7)];
							pixels[at * 4 + 3] = 1f;
						}
					}
					break;
				}
			default: return null;
		}
		return pixels;
	}

	/// <summary>
	/// Maps a byte to 0..1. When srgb is set it applies the sRGB-to-linear curve: x/12.92 up to
	/// 0.04045, a 2.4 power above. Byte 128 gives about 0.502, which becomes roughly 0.216 linear.
	/// </summary>
	private static float Channel(byte value, bool srgb)
	{
		float x = value / 255f;
		return srgb && x > 0.04045f ? (float)Math.Pow((x + 0.055f) / 1.055f, 2.4f) : x / (srgb ? 12.92f : 1);
	}

	/// <summary>
	/// Holds a decoded texture together with the header fields it was read from; Rgba is laid out
	/// as Decode produces it.
	/// </summary>
	internal sealed class Found
	{
		public float[] Rgba;
		public int Width, Height, Format, MipCount, ColorSpace;

		internal WorldMapRenderer.Sampler ToSampler()
		{
			// Passes the pixels and size; the fourth argument is always true, and the fifth is
			// true only when the mip count exceeds one.
			return new WorldMapRenderer.Sampler(Rgba, Width, Height, true, MipCount > 1);
		}
	}

	/// <summary>
	/// Shared type-tree strings, looked up by Str when an offset has its top bit set. An offset
	/// missing from this table yields an empty name.
	/// </summary>
	private static readonly Dictionary<int, string> CommonStrings = new Dictionary<int, string>
	{
		{0,"AABB"},{5,"AnimationClip"},{19,"AnimationCurve"},{34,"AnimationState"},{49,"Array"},{55,"Base"},
		{60,"BitField"},{69,"bitset"},{76,"bool"},{81,"char"},{86,"ColorRGBA"},{96,"Component"},{106,"data"},
		{111,"deque"},{117,"double"},{124,"dynamic_array"},{138,"FastPropertyName"},{155,"first"},{161,"float"},
		{167,"Font"},{172,"GameObject"},{183,"Generic Mono"},{196,"GradientNEW"},{208,"GUID"},{213,"GUIStyle"},
		{222,"int"},{226,"list"},{231,"long long"},{241,"map"},{245,"Matrix4x4f"},{256,"MdFour"},{263,"MonoBehaviour"},
		{277,"MonoScript"},{288,"m_ByteSize"},{299,"m_Curve"},{307,"m_EditorClassIdentifier"},{331,"m_EditorHideFlags"},
		{349,"m_Enabled"},{359,"m_ExtensionPtr"},{374,"m_GameObject"},{387,"m_Index"},{395,"m_IsArray"},{405,"m_IsStatic"},
		{416,"m_MetaFlag"},{427,"m_Name"},{434,"m_ObjectHideFlags"},{452,"m_PrefabInternal"},{469,"m_PrefabParentObject"},
		{490,"m_Script"},{499,"m_StaticEditorFlags"},{519,"m_Type"},{526,"m_Version"},{536,"Object"},{543,"pair"},
		{548,"PPtr<Component>"},{564,"PPtr<GameObject>"},{581,"PPtr<Material>"},{596,"PPtr<MonoBehaviour>"},
		{616,"PPtr<MonoScript>"},{633,"PPtr<Object>"},{646,"PPtr<Prefab>"},{659,"PPtr<Sprite>"},{672,"PPtr<TextAsset>"},
		{688,"PPtr<Texture>"},{702,"PPtr<Texture2D>"},{718,"PPtr<Transform>"},{734,"Prefab"},{741,"Quaternionf"},
		{753,"Rectf"},{759,"RectInt"},{767,"RectOffset"},{778,"second"},{785,"set"},{789,"short"},{795,"size"},
		{800,"SInt16"},{807,"SInt32"},{814,"SInt64"},{821,"SInt8"},{827,"staticvector"},{840,"string"},{847,"TextAsset"},
		{857,"TextMesh"},{866,"Texture"},{874,"Texture2D"},{884,"Transform"},{894,"TypelessData"},{907,"UInt16"},
		{914,"UInt32"},{921,"UInt64"},{928,"UInt8"},{934,"unsigned int"},{947,"unsigned long long"},{966,"unsigned short"},
		{981,"vector"},{988,"Vector2f"},{997,"Vector3f"},{1006,"Vector4f"},{1015,"m_ScriptingClassIdentifier"},
		{1042,"Gradient"},{1051,"Type*"},{1057,"int2_storage"},{1070,"int3_storage"},{1083,"BoundsInt"},
		{1093,"m_CorrespondingSourceObject"},{1121,"m_PrefabInstance"},{1138,"m_PrefabAsset"},{1152,"FileSize"}
	};

	// UnityFS container. The most recently decompressed block is cached.
	private sealed class UnityFs
	{
		private readonly string path;
		private readonly List<Block> blocks = new List<Block>();
		internal readonly List<Node> Nodes = new List<Node>();
		/// <summary>
		/// The cache holds the single most recently decompressed block, and -1 means nothing is
		/// cached. Load always replaces both fields together.
		/// </summary>
		private int cachedBlock = -1;
		private byte[] cached;

		/// <summary>
		/// Parses the big-endian container header, the info section and the node table; no block
		/// data is read here. The info section follows the header or, when flag bit 128 is set,
		/// sits at the end of the file. In that second case the data blocks begin right after the
		/// header.
		/// </summary>
		internal UnityFs(string path)
		{
			this.path = path;
			using (var stream = File.OpenRead(path))
			{
				var r = new BigReader(stream);
				if (r.CString() != "UnityFS") throw new InvalidDataException("not a bundle");
				uint version = r.UInt32();
				// Skips two strings and a 64-bit value that are not used.
				r.CString(); r.CString(); r.Int64();
				int compressed = (int)r.UInt32();
				int uncompressed = (int)r.UInt32();
				// Sizes are stored unsigned, so a value above int.MaxValue turns negative after
				// the cast and is rejected here.
				if (compressed < 0 || uncompressed < 0 || compressed > stream.Length) throw new InvalidDataException("bad bundle header");
				uint flags = r.UInt32();
				if (version >= 7) r.Align(16);
				long infoAt = (flags & 128) != 0 ? stream.Length - compressed : stream.Position;
				stream.Position = infoAt;
				// The low six flag bits select how the info section is compressed, using the same
				// codes as block flags.
				var info = Decompress(r.Bytes(compressed), uncompressed, (int)flags & 63);
				if ((flags & 128) == 0)
				{
					stream.Position = infoAt + compressed;
					// Flag bit 512 pads to a 16-byte boundary before the block data.
					if ((flags & 512) != 0) r.Align(16);
				}
				else stream.Position = HeaderEnd(stream, version, flags);
				// dataStart is where the first compressed block begins in the file.
				long dataStart = stream.Position;
				var header = new BigReader(new MemoryStream(info));
				// Skips 16 leading bytes that are not used.
				header.Bytes(16);
				int blockCount = header.Int32();
				// Blocks lie back to back in both spaces, so Offset and DataOffset are running
				// sums. Blocks of 100 and 50 uncompressed bytes start at 0 and 100.
				long uncompressedAt = 0, compressedAt = dataStart;
				for (int i = 0; i < blockCount; i++)
				{
					var block = new Block { Uncompressed = (int)header.UInt32(), Compressed = (int)header.UInt32(), Flags = header.UInt16() };
					if (block.Uncompressed < 0 || block.Compressed < 0) throw new InvalidDataException("bad block size");
					block.Offset = uncompressedAt;
					block.DataOffset = compressedAt;
					uncompressedAt += block.Uncompressed;
					compressedAt += block.Compressed;
					blocks.Add(block);
				}
				int nodeCount = header.Int32();
				// Node offsets are positions in the concatenated decompressed data, not in the
				// file.
				for (int i = 0; i < nodeCount; i++)
					Nodes.Add(new Node { Offset = header.Int64(), Size = header.Int64(), Flags = header.UInt32(), Path = header.CString() });
			}
		}

		/// <summary>
		/// Re-reads the fixed header from the start to find where it ends; this is used only when
		/// the info section is at the file end. Its reads must stay in step with the constructor's.
		/// </summary>
		private static long HeaderEnd(Stream stream, uint version, uint flags)
		{
			stream.Position = 0;
			var r = new BigReader(stream);
			r.CString(); r.UInt32(); r.CString(); r.CString(); r.Int64();
			r.UInt32(); r.UInt32(); r.UInt32();
			if (version >= 7) r.Align(16);
			if ((flags & 512) != 0) r.Align(16);
			return stream.Position;
		}

		/// <summary>
		/// Copies count bytes, starting offset bytes into node, out of the decompressed data,
		/// crossing block boundaries as needed. Bounds are checked against both the node size and
		/// the total decompressed length before the file is opened. Each call reopens the file.
		/// </summary>
		internal byte[] Read(Node node, long offset, int count)
		{
			long end = blocks.Count == 0 ? 0 : blocks[blocks.Count - 1].Offset + blocks[blocks.Count - 1].Uncompressed;
			// The checks use subtraction so large values cannot overflow a sum. For example,
			// offset 90 with count 20 in a node of Size 100 fails, since 90 > 100 - 20.
			if (offset < 0 || count < 0 || offset > node.Size - count || node.Offset < 0 || node.Offset > end
				|| offset > end - node.Offset - count)
				throw new InvalidDataException("read outside asset");
			var result = new byte[count];
			long logical = node.Offset + offset;
			int done = 0;
			using (var stream = File.OpenRead(path))
				while (done < count)
				{
					int i = FindBlock(logical);
					var data = Load(stream, i);
					int inside = (int)(logical - blocks[i].Offset);
					// Takes the smaller of what is left in this block and what is still needed;
					// the loop then continues in the next block.
					int n = Math.Min(count - done, data.Length - inside);
					Buffer.BlockCopy(data, inside, result, done, n);
					done += n;
					logical += n;
				}
			return result;
		}

		/// <summary>
		/// Binary search over blocks sorted by Offset. It returns the block whose half-open range
		/// [Offset, Offset+Uncompressed) holds position, so zero-size blocks never match.
		/// </summary>
		private int FindBlock(long position)
		{
			int lo = 0, hi = blocks.Count - 1;
			while (lo <= hi)
			{
				int mid = (lo + hi) / 2;
				if (position < blocks[mid].Offset) hi = mid - 1;
				else if (position >= blocks[mid].Offset + blocks[mid].Uncompressed) lo = mid + 1;
				else return mid;
			}
			throw new InvalidDataException("bad block offset");
		}

		private byte[] Load(Stream stream, int index)
		{
			// A cache hit returns the cached array itself; callers only copy out of it.
			if (index == cachedBlock) return cached;
			var block = blocks[index];
			// Checks that the compressed range lies inside the file before reading it.
			if (block.DataOffset < 0 || block.Compressed > stream.Length - block.DataOffset) throw new InvalidDataException("truncated bundle");
			stream.Position = block.DataOffset;
			var raw = new byte[block.Compressed];
			ReadFully(stream, raw);
			cached = Decompress(raw, block.Uncompressed, block.Flags & 63);
			cachedBlock = index;
			return cached;
		}

		/// <summary>
		/// Method 0 is stored data and must already be the expected size; methods 2 and 3 go
		/// through Lz4; any other value fails the bundle.
		/// </summary>
		private static byte[] Decompress(byte[] data, int size, int method)
		{
			if (method == 0)
			{
				if (data.Length != size) throw new InvalidDataException("bad block size");
				return data;
			}
			if (method == 2 || method == 3) return Lz4(data, size);
			throw new InvalidDataException("unsupported bundle compression");
		}

		internal sealed class Node { public long Offset, Size; public uint Flags; public string Path; }
		private sealed class Block { public long Offset, DataOffset; public int Compressed, Uncompressed, Flags; }
	}

	// SerializedFile/TypeTree parser. It decodes just the Material
	// SavedProperties and the fields needed to select/decode Texture2D data.
	private sealed class SerializedFile
	{
		private readonly UnityFs bundle;
		private readonly UnityFs.Node node;
		private readonly bool little;
		internal readonly List<SerializedType> Types = new List<SerializedType>();
		internal readonly List<ObjectInfo> Objects = new List<ObjectInfo>();

		/// <summary>
		/// Reads the header from the node's first 64 bytes, then the metadata: the type list, with
		/// type trees when present, and the object table. Header fields are big-endian. The byte
		/// after the version sets the byte order for everything that follows. Only versions 22 and
		/// up are accepted.
		/// </summary>
		internal SerializedFile(UnityFs bundle, UnityFs.Node node)
		{
			this.bundle = bundle;
			this.node = node;
			var first = bundle.Read(node, 0, (int)Math.Min(64, node.Size));
			var r = new BigReader(new MemoryStream(first));
			r.UInt32(); r.UInt32(); uint version = r.UInt32(); r.UInt32();
			if (version < 22) throw new InvalidDataException("unsupported asset version");
			// A zero byte means the metadata and object data are little-endian.
			little = r.Byte() == 0;
			r.Bytes(3);
			uint metaSize = r.UInt32();
			r.Int64();
			long dataOffset = r.Int64();
			r.Int64();
			// The metadata starts right after the header fields read so far, at a position
			// relative to the node start.
			long fileOffset = r.Position;
			var meta = bundle.Read(node, fileOffset, (int)metaSize);
			var mr = new Reader(meta, little);
			mr.CString(); mr.Int32();
			bool hasTypeTree = mr.Byte() != 0;
			int typeCount = mr.Int32();
			for (int i = 0; i < typeCount; i++)
			{
				var t = new SerializedType { ClassId = mr.Int32() };
				mr.Byte(); mr.Int16();
				// Class 114 entries carry 16 extra bytes before the common 16.
				if (t.ClassId == 114) mr.Skip(16);
				mr.Skip(16);
				if (hasTypeTree)
				{
					t.Root = ReadTypeTree(mr);
					int dependencies = mr.Int32();
					// Dependency entries are four bytes each and are skipped.
					mr.Skip(dependencies * 4);
				}
				Types.Add(t);
			}
			int objectCount = mr.Int32();
			for (int i = 0; i < objectCount; i++)
			{
				// Each object entry starts on a four-byte boundary within the metadata.
				mr.Align(4);
				mr.Int64();
				long start = mr.Int64();
				uint size = mr.UInt32();
				int typeIndex = mr.Int32();
				if (typeIndex < 0 || typeIndex >= Types.Count) throw new InvalidDataException("bad type index");
				// Starts are stored relative to the data section; adding dataOffset makes them
				// node-relative for UnityFs.Read.
				Objects.Add(new ObjectInfo { Start = start + dataOffset, Size = size, TypeIndex = typeIndex });
			}
		}

		/// <summary>
		/// Reads a flat, depth-ordered list of node records and rebuilds the tree from their
		/// levels. A stack holds the current ancestry: deeper entries are popped, so the top of the
		/// stack is the new node's parent. For example, levels 0,1,2,1 make the second level-1 node
		/// a sibling of the first. Names are resolved only after all records, because the string
		/// buffer follows them.
		/// </summary>
		private static TypeNode ReadTypeTree(Reader r)
		{
			int count = r.Int32();
			int strings = r.Int32();
			var nodes = new List<int[]>();
			var metas = new List<uint>();
			for (int i = 0; i < count; i++)
			{
				r.Int16();
				int level = r.Byte();
				r.Byte();
				int typeOffset = r.Int32();
				int nameOffset = r.Int32();
				int size = r.Int32();
				r.Int32();
				uint meta = r.UInt32();
				// Skips the last eight bytes of each 32-byte record.
				r.Skip(8);
				nodes.Add(new[] { level, typeOffset, nameOffset, size });
				metas.Add(meta);
			}
			var buffer = r.Bytes(strings);
			TypeNode root = null;
			var stack = new List<TypeNode>();
			for (int i = 0; i < nodes.Count; i++)
			{
				var n = new TypeNode
				{
					Level = nodes[i][0], Type = Str(buffer, nodes[i][1]), Name = Str(buffer, nodes[i][2]),
					Size = nodes[i][3], Meta = metas[i]
				};
				while (stack.Count > n.Level) stack.RemoveAt(stack.Count - 1);
				// A level-0 node becomes the root; if there are several, the last one is kept.
				if (stack.Count == 0) root = n; else stack[stack.Count - 1].Children.Add(n);
				stack.Add(n);
			}
			return root;
		}

		/// <summary>
		/// An offset with the top bit set indexes CommonStrings by its remaining bits. Other
		/// offsets point into the local buffer and are read up to a zero byte or the buffer end.
		/// </summary>
		private static string Str(byte[] buffer, int offset)
		{
			if ((offset & int.MinValue) != 0)
				return CommonStrings.TryGetValue(offset & int.MaxValue, out var value) ? value : "";
			if (offset > buffer.Length) throw new InvalidDataException("bad type string");
			int end = offset;
			while (end < buffer.Length && buffer[end] != 0) end++;
			return Encoding.UTF8.GetString(buffer, offset, end - offset);
		}

		/// <summary>
		/// Reads only the length-prefixed name at the object's start, at most 260 bytes, without
		/// walking the type tree. This relies on the name being the first field. A length outside
		/// 0..255 gives an empty string.
		/// </summary>
		internal string ReadObjectName(ObjectInfo info)
		{
			var data = bundle.Read(node, info.Start, (int)Math.Min(info.Size, 260));
			var r = new Reader(data, little);
			int length = r.Int32();
			if (length < 0 || length > 255) return "";
			return Encoding.UTF8.GetString(r.Bytes(length));
		}

		// Collect material colour and float constants.
		internal void ReadMaterial(ObjectInfo info, Dictionary<string, float[]> output)
		{
			// Without a type tree the object cannot be walked, so nothing is written.
			var type = Types[info.TypeIndex].Root;
			if (type == null) return;
			var values = new Dictionary<string, object>();
			var r = new Reader(bundle.Read(node, info.Start, (int)info.Size), little);
			foreach (var child in type.Children) ReadValue(r, child, child.Name, values);
			// Entries are read by index until the first missing one. Each colour is stored as r,
			// g, b, a under its property name; a float property with the same name, read later,
			// overwrites it.
			for (int i = 0; ; i++)
			{
				var prefix = "m_SavedProperties.m_Colors[" + i + "]";
				if (!values.TryGetValue(prefix + ".first", out var name)) break;
				output[(string)name] = new[] {
					Convert.ToSingle(values[prefix + ".second.r"]), Convert.ToSingle(values[prefix + ".second.g"]),
					Convert.ToSingle(values[prefix + ".second.b"]), Convert.ToSingle(values[prefix + ".second.a"]) };
			}
			for (int i = 0; ; i++)
			{
				var prefix = "m_SavedProperties.m_Floats[" + i + "]";
				if (!values.TryGetValue(prefix + ".first", out var name)) break;
				output[(string)name] = new[] { Convert.ToSingle(values[prefix + ".second"]) };
			}
		}

		/// <summary>
		/// Walks the whole object into a path map, then takes image bytes from the inline image
		/// data. When that is empty, it reads them from the node named by the last segment of
		/// m_StreamData.path. m_Width, m_Height, m_TextureFormat and m_MipCount must be present,
		/// and m_ColorSpace defaults to 1.
		/// </summary>
		internal Found ReadTexture(ObjectInfo info)
		{
			var type = Types[info.TypeIndex].Root;
			if (type == null) return null;
			var data = bundle.Read(node, info.Start, (int)info.Size);
			var values = new Dictionary<string, object>();
			var r = new Reader(data, little);
			foreach (var child in type.Children) ReadValue(r, child, child.Name, values);
			var texture = new Found
			{
				Width = Convert.ToInt32(values["m_Width"]), Height = Convert.ToInt32(values["m_Height"]),
				Format = Convert.ToInt32(values["m_TextureFormat"]), MipCount = Convert.ToInt32(values["m_MipCount"]),
				ColorSpace = values.ContainsKey("m_ColorSpace") ? Convert.ToInt32(values["m_ColorSpace"]) : 1
			};
			var image = values.ContainsKey("image data") ? (byte[])values["image data"] : new byte[0];
			if (image.Length == 0 && values.ContainsKey("m_StreamData.path"))
			{
				var path = (string)values["m_StreamData.path"];
				// Only the part after the last '/' is compared with node paths; if several nodes
				// match, the last one wins.
				var name = path.Substring(path.LastIndexOf('/') + 1);
				UnityFs.Node stream = null;
				foreach (var n in bundle.Nodes) if (n.Path == name) stream = n;
				if (stream == null) return null;
				long offset = Convert.ToInt64(values["m_StreamData.offset"]);
				int size = Convert.ToInt32(values["m_StreamData.size"]);
				image = bundle.Read(stream, offset, size);
			}
			// ColorSpace 1 turns on sRGB conversion in Decode.
			texture.Rgba = Decode(image, texture.Width, texture.Height, texture.Format, texture.ColorSpace == 1);
			return texture.Rgba == null ? null : texture;
		}

		/// <summary>
		/// Reads one field of n from r and records leaf values under path. Strings and TypelessData
		/// are length-prefixed, arrays repeat their element count times, compound nodes recurse
		/// with path.child, and leaves are read by byte size. Meta bit 0x4000 requests four-byte
		/// alignment after the field. The call order must match the serialized layout exactly, or
		/// every later field is misread.
		/// </summary>
		private void ReadValue(Reader r, TypeNode n, string path, Dictionary<string, object> values)
		{
			bool align = (n.Meta & 0x4000) != 0;
			if (n.Type == "string")
			{
				int size = r.Int32();
				values[path] = Encoding.UTF8.GetString(r.Bytes(size));
				align |= n.Children.Count > 0 && (n.Children[0].Meta & 0x4000) != 0;
			}
			else if (n.Type == "TypelessData")
			{
				int size = r.Int32();
				values[path] = r.Bytes(size);
			}
			else if (n.Children.Count == 1 && n.Children[0].Type == "Array")
			{
				var array = n.Children[0];
				align |= (array.Meta & 0x4000) != 0;
				int count = r.Int32();
				if (array.Children.Count < 2) throw new InvalidDataException("bad array type");
				var element = array.Children[1];
				// Arrays of fixed-size leaves are skipped without storing values; 1000 four-byte
				// elements skip 4000 bytes.
				if (element.Children.Count == 0 && element.Size > 0)
				{
					long bytes = (long)count * element.Size;
					if (bytes > int.MaxValue) throw new InvalidDataException("eof");
					r.Skip((int)bytes);
				}
				else for (int i = 0; i < count; i++) ReadValue(r, element, path + "[" + i + "]", values);
			}
			else if (n.Children.Count > 0)
				foreach (var child in n.Children) ReadValue(r, child, path + "." + child.Name, values);
			else
			{
				switch (n.Size)
				{
					case 1: values[path] = r.Byte(); break;
					case 2: values[path] = r.Int16(); break;
					case 4:
						// Four-byte leaves are read as int unless the type is float.
						values[path] = n.Type == "float" ? (object)r.Single() : r.Int32();
						break;
					case 8: values[path] = r.Int64(); break;
					default: throw new InvalidDataException("unexpected field " + n.Type);
				}
			}
			if (align) r.Align(4);
		}

		internal sealed class TypeNode
		{
			public string Type, Name;
			public int Size, Level;
			public uint Meta;
			public List<TypeNode> Children = new List<TypeNode>();
		}
		internal sealed class SerializedType { public int ClassId; public TypeNode Root; }
		/// <summary>
		/// Start is node-relative once the constructor has added dataOffset.
		/// </summary>
		internal sealed class ObjectInfo { public long Start; public uint Size; public int TypeIndex; }
	}

	/// <summary>
	/// Big-endian reader over a stream, used for the bundle header and the info section. Each read
	/// checks the remaining length and throws InvalidDataException on short data.
	/// </summary>
	private sealed class BigReader
	{
		private readonly Stream s;
		internal BigReader(Stream s) { this.s = s; }
		internal long Position { get { return s.Position; } }
		internal byte Byte()
		{ int b = s.ReadByte(); if (b < 0) throw new InvalidDataException("eof"); return (byte)b; }
		internal byte[] Bytes(int n)
		{
			if (n < 0 || n > s.Length - s.Position) throw new InvalidDataException("eof");
			var b = new byte[n]; BundleTextures.ReadFully(s, b); return b;
		}
		internal ushort UInt16() { var b = Bytes(2); return (ushort)((b[0] << 8) | b[1]); }
		internal uint UInt32() { var b = Bytes(4); return ((uint)b[0] << 24) | ((uint)b[1] << 16) | ((uint)b[2] << 8) | b[3]; }
		internal int Int32() { return (int)UInt32(); }
		internal long Int64() { return ((long)UInt32() << 32) | UInt32(); }
		/// <summary>
		/// Pads the position up to a multiple of n; position 37 with n = 16 skips 11 bytes.
		/// </summary>
		internal void Align(int n) { long skip = (n - (s.Position % n)) % n; s.Position += skip; }
		internal string CString()
		{
			var sb = new StringBuilder();
			// Each byte becomes one character, and more than 1024 bytes without a terminator is
			// rejected.
			for (int i = 0; i < 1024; i++) { byte b = Byte(); if (b == 0) return sb.ToString(); sb.Append((char)b); }
			throw new InvalidDataException("bad string");
		}
	}

	/// <summary>
	/// Reader over a byte array whose byte order comes from the serialized file header.
	/// </summary>
	private sealed class Reader
	{
		private readonly byte[] d;
		private readonly bool little;
		private int p;
		internal Reader(byte[] data, bool little) { d = data; this.little = little; }
		private void Need(int n) { if (n < 0 || n > d.Length - p) throw new InvalidDataException("eof"); }
		internal byte Byte() { Need(1); return d[p++]; }
		internal void Skip(int n) { Need(n); p += n; }
		internal byte[] Bytes(int n) { Need(n); var b = new byte[n]; Buffer.BlockCopy(d, p, b, 0, n); p += n; return b; }
		internal short Int16()
		{ Need(2); var v = little ? (short)(d[p] | (d[p + 1] << 8)) : (short)((d[p] << 8) | d[p + 1]); p += 2; return v; }
		internal int Int32()
		{ Need(4); int v = little
				? d[p] | (d[p + 1] << 8) | (d[p + 2] << 16) | (d[p + 3] << 24)
				: (d[p] << 24) | (d[p + 1] << 16) | (d[p + 2] << 8) | d[p + 3]; p += 4; return v; }
		internal uint UInt32() { return (uint)Int32(); }
		/// <summary>
		/// The two 32-bit halves are combined with the low half first when little-endian.
		/// </summary>
		internal long Int64() { long a = (uint)Int32(), b = (uint)Int32(); return little ? (b << 32) | a : (a << 32) | b; }
		/// <summary>
		/// Reinterprets the int's bits as a float by round-tripping its bytes in machine order.
		/// </summary>
		internal float Single() { int v = Int32(); return BitConverter.ToSingle(BitConverter.GetBytes(v), 0); }
		internal void Align(int n) { p += (n - (p % n)) % n; }
		internal string CString()
		{
			// Without a terminator the read runs to the end of the array, and p then moves one
			// past it.
			int start = p;
			while (p < d.Length && d[p] != 0) p++;
			var value = Encoding.UTF8.GetString(d, start, p - start);
			p++;
			return value;
		}
	}
}
