/*
 * Reads an MPQ archive held fully in memory and returns single files from it by name. Open finds
 * the archive header, either at the start or through a user-data header's offset field. It then
 * decrypts the hash and block tables with keys from HashString and keeps the base offset and
 * sector size for later reads. ReadFile hashes the name, probes the hash table and hands the
 * matching block entry to Extract, which decompresses the file as one unit or sector by sector.
 * Every range read goes through Slice, so out-of-file offsets raise InvalidDataException.
 */
using System.Buffers.Binary;
using System.IO.Compression;

using ICSharpCode.SharpZipLib.BZip2;
using ICSharpCode.SharpZipLib.Zip.Compression.Streams;

namespace Syrinor.Uploader.Core.Replay;

/// <summary>
/// The slice of MPQ that StarCraft II replays actually use: a user-data header
/// possibly sitting in front of the archive header, table lookup by hashed filename,
/// and per-sector decompression.
/// </summary>
public sealed class MpqArchive
{
	// Block table flags.
	private const uint FlagCompressed = 0x0000_0200;
	private const uint FlagEncrypted = 0x0001_0000;
	private const uint FlagSingleUnit = 0x0100_0000;
	private const uint FlagSectorCrc = 0x0400_0000;
	private const uint FlagImplode = 0x0000_0100;
	private const uint FlagExists = 0x8000_0000;

	/// <summary>
	/// Holds the whole file; _base is where the archive header starts in it, and every table and
	/// block offset is added to it.
	/// </summary>
	private readonly byte[] _data;
	private readonly int _base;
	private readonly int _sectorSize;
	/// <summary>
	/// Its length is a power of two (checked in Open), so ReadFile can wrap probe indices with a
	/// mask.
	/// </summary>
	private readonly HashEntry[] _hash;
	private readonly BlockEntry[] _block;

	private MpqArchive(byte[] data, int @base, int sectorSize, HashEntry[] hash, BlockEntry[] block)
	{
		_data = data;
		_base = @base;
		_sectorSize = sectorSize;
		_hash = hash;
		_block = block;
	}

	public static MpqArchive Open(byte[] data)
	{
		// 32 bytes covers the header fields read below, the last being the four bytes at offset
		// 28.
		if (data.Length < 32)
			throw new InvalidDataException("file too small for MPQ");

		// A replay starts with a user-data header whose offset field points at the
		// archive header; a plain archive starts with the archive header itself.
		var @base = 0;
		var magic = BinaryPrimitives.ReadUInt32LittleEndian(data);
		if (magic == 0x1B51504D) // "MPQ\x1B"
			@base = checked((int)BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(8)));
		else if (magic != 0x1A51504D) // "MPQ\x1A"
			throw new InvalidDataException("not an MPQ archive");

		// The checked cast above throws OverflowException for offsets beyond int range; this check
		// rejects a base whose 32 header bytes do not fit or that lacks the archive magic.
		if (@base < 0 || @base + 32 > data.Length || BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(@base)) != 0x1A51504D)
			throw new InvalidDataException("MPQ header not found");

		var h = data.AsSpan(@base);
		var sectorShift = BinaryPrimitives.ReadUInt16LittleEndian(h[14..]);
		var hashPos = BinaryPrimitives.ReadUInt32LittleEndian(h[16..]);
		var blockPos = BinaryPrimitives.ReadUInt32LittleEndian(h[20..]);
		var hashSize = BinaryPrimitives.ReadUInt32LittleEndian(h[24..]);
		var blockSize = BinaryPrimitives.ReadUInt32LittleEndian(h[28..]);

		// Power-of-two test: for 16, 16 & 15 == 0 passes; for 12, 12 & 11 == 8 fails. Zero is
		// rejected separately because 0 & 0xFFFFFFFF would pass.
		if (hashSize == 0 || (hashSize & (hashSize - 1)) != 0)
			throw new InvalidDataException("bad MPQ hash table size");
		// Sector size is 512 << sectorShift, so a shift of 3 gives 4096; capping at 20 keeps the
		// result within int.
		if (sectorShift > 20)
			throw new InvalidDataException("bad MPQ sector size");

		// Both tables are encrypted with keys derived from their own names.
		var hashRaw = Decrypt(Slice(data, @base + hashPos, (long)hashSize * 16), HashString("(hash table)", 3));
		var blockRaw = Decrypt(Slice(data, @base + blockPos, (long)blockSize * 16), HashString("(block table)", 3));

		var hash = new HashEntry[hashSize];
		for (var i = 0; i < hashSize; i++)
		{
			var s = hashRaw.AsSpan(i * 16);
			hash[i] = new(
				BinaryPrimitives.ReadUInt32LittleEndian(s),
				BinaryPrimitives.ReadUInt32LittleEndian(s[4..]),
				BinaryPrimitives.ReadUInt32LittleEndian(s[12..]));
		}

		var block = new BlockEntry[blockSize];
		for (var i = 0; i < blockSize; i++)
		{
			var s = blockRaw.AsSpan(i * 16);
			block[i] = new(
				BinaryPrimitives.ReadUInt32LittleEndian(s),
				BinaryPrimitives.ReadUInt32LittleEndian(s[4..]),
				BinaryPrimitives.ReadUInt32LittleEndian(s[8..]),
				BinaryPrimitives.ReadUInt32LittleEndian(s[12..]));
		}

		return new(data, @base, 512 << sectorShift, hash, block);
	}

	/// <summary>Returns the decompressed content of a file, or null if the archive has no such file.</summary>
	public byte[] ReadFile(string name)
	{
		// Type 0 picks the start slot; types 1 and 2 must both match the stored entry, so two
		// names rarely collide.
		var a = HashString(name, 1);
		var b = HashString(name, 2);
		var mask = (uint)(_hash.Length - 1);
		// With 8 slots the mask is 7, so a start hash ending in 0x7A lands in slot 2.
		var start = HashString(name, 0) & mask;

		// Linear probing wraps around and tries each slot at most once, so a table with no
		// terminating entry ends in null instead of looping.
		for (var tries = 0; tries < _hash.Length; tries++)
		{
			var e = _hash[(start + (uint)tries) & mask];
			if (e.BlockIndex == 0xFFFFFFFF)
				return null; // end of probe chain
			// A matching entry whose block index is out of range is passed over and probing
			// continues.
			if (e.A == a && e.B == b && e.BlockIndex < _block.Length)
				return Extract(_block[e.BlockIndex]);
		}
		return null;
	}

	private byte[] Extract(BlockEntry blk)
	{
		if ((blk.Flags & FlagExists) == 0)
			throw new InvalidDataException("file entry is deleted");
		if ((blk.Flags & (FlagEncrypted | FlagImplode)) != 0)
			throw new NotSupportedException("encrypted/imploded MPQ files are not supported");
		// Sizes above 0x400_0000 bytes (64 MiB) are refused before any output buffer is allocated.
		if (blk.Size > 0x400_0000)
			throw new InvalidDataException("file too large");

		var offset = _base + (long)blk.Offset;

		if ((blk.Flags & FlagSingleUnit) != 0)
		{
			var raw = Slice(_data, offset, blk.Packed);
			// Decompressed only when flagged compressed and actually smaller than its real size;
			// otherwise the stored bytes are returned as they are.
			return (blk.Flags & FlagCompressed) != 0 && blk.Packed < blk.Size ? Decompress(raw, (int)blk.Size) : raw;
		}

		// Ceiling division: a 10000-byte file with 4096-byte sectors has 3 sectors.
		var sectors = (int)(((long)blk.Size + _sectorSize - 1) / _sectorSize);
		// Sector offset table: sectors+1 entries plus an optional CRC table.
		var tableBytes = ((long)sectors + 1 + ((blk.Flags & FlagSectorCrc) != 0 ? 1 : 0)) * 4;
		var offsets = new uint[sectors + 1];
		var tableRaw = Slice(_data, offset, tableBytes);

		var compressed = (blk.Flags & FlagCompressed) != 0;
		// Uncompressed data is copied straight from the block offset without using the sector
		// offsets.
		if (!compressed)
			return Slice(_data, offset, (int)blk.Size);

		for (var i = 0; i <= sectors; i++)
			offsets[i] = BinaryPrimitives.ReadUInt32LittleEndian(tableRaw.AsSpan(i * 4));

		var output = new byte[(int)blk.Size];
		var written = 0;
		for (var i = 0; i < sectors; i++)
		{
			// Each sector is full size except possibly the last; in the 10000-byte example the
			// third expects 10000 - 8192 = 1808 bytes.
			var remaining = (int)Math.Min(_sectorSize, blk.Size - (long)i * _sectorSize);
			// Offsets are relative to the file start and must not decrease, since their difference
			// is the sector's stored length.
			if (offsets[i + 1] < offsets[i])
				throw new InvalidDataException("bad sector offsets");

			var raw = Slice(_data, offset + offsets[i], offsets[i + 1] - offsets[i]);
			// A sector stored at full size is taken as uncompressed; a shorter one is
			// decompressed, with its first byte naming the method.
			var plain = raw.Length < remaining ? Decompress(raw, remaining) : raw;
			if (plain.Length != remaining)
				throw new InvalidDataException("sector size mismatch");

			Buffer.BlockCopy(plain, 0, output, written, remaining);
			written += remaining;
		}
		return output;
	}

	private static byte[] Decompress(byte[] input, int expected)
	{
		if (input.Length == 0)
			throw new InvalidDataException("empty compressed block");

		var type = input[0];
		var body = input.AsMemory(1);
		using var source = new MemoryStream(body.ToArray());
		using var sink = new MemoryStream(expected);

		try
		{
			switch (type)
			{
				case 2: // zlib
					using (var z = new InflaterInputStream(source))
						CopyBounded(z, sink, expected);
					break;
				case 16: // bzip2
					using (var bz = new BZip2InputStream(source) { IsStreamOwner = false })
						CopyBounded(bz, sink, expected);
					break;
				default:
					// Silently handing back wrong bytes would look like a clean upload.
					throw new NotSupportedException($"MPQ compression 0x{type:X2} is not supported");
			}
		}
		catch (Exception ex) when (ex is not NotSupportedException and not InvalidDataException)
		{
			throw new InvalidDataException("corrupt compressed block: " + ex.Message, ex);
		}

		return sink.ToArray();
	}

	private static void CopyBounded(Stream from, Stream to, int limit)
	{
		var buffer = new byte[81920];
		long total = 0;
		int n;
		// Fails as soon as the running total exceeds limit, capping memory for data that inflates
		// past its declared size.
		while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
		{
			total += n;
			if (total > limit)
				throw new InvalidDataException("decompressed data larger than expected");
			to.Write(buffer, 0, n);
		}
	}

	private static byte[] Slice(byte[] data, long offset, long length)
	{
		// The sum is computed in long, so offset plus length cannot wrap around.
		if (offset < 0 || length < 0 || offset + length > data.Length)
			throw new InvalidDataException("MPQ range outside file");
		var r = new byte[length];
		Buffer.BlockCopy(data, (int)offset, r, 0, (int)length);
		return r;
	}

	// ---- table crypto (MPQ key derivation) ----

	internal static readonly uint[] Crypt = BuildCryptTable();

	private static uint[] BuildCryptTable()
	{
		// Five blocks of 256 entries: HashString indexes by type << 8, and Decrypt reads the block
		// at 0x400.
		var t = new uint[0x500];
		var seed = 0x00100001u;
		for (var i = 0; i < 0x100; i++)
		{
			var index = i;
			for (var j = 0; j < 5; j++)
			{
				seed = (seed * 125 + 3) % 0x2AAAAB;
				var hi = (seed & 0xFFFF) << 16;
				seed = (seed * 125 + 3) % 0x2AAAAB;
				t[index] = hi | (seed & 0xFFFF);
				index += 0x100;
			}
		}
		return t;
	}

	internal static uint HashString(string s, int type)
	{
		uint seed1 = 0x7FED7FED, seed2 = 0xEEEEEEEE;
		foreach (var c in s)
		{
			// MPQ's filename hash is case-insensitive; uppercase first.
			var ch = char.ToUpperInvariant(c);
			seed1 = Crypt[(type << 8) + ch] ^ (seed1 + seed2);
			seed2 = ch + seed1 + seed2 + (seed2 << 5) + 3;
		}
		return seed1;
	}

	private static byte[] Decrypt(byte[] data, uint key)
	{
		uint seed = 0xEEEEEEEE;
		var words = data.Length / 4;
		for (var i = 0; i < words; i++)
		{
			// Each word is XORed with key + seed, then both roll forward; seed takes the decrypted
			// word, so each word depends on those before it.
			seed += Crypt[0x400 + (key & 0xFF)];
			var value = BinaryPrimitives.ReadUInt32LittleEndian(data.AsSpan(i * 4)) ^ (key + seed);
			key = ((~key << 21) + 0x11111111) | (key >> 11);
			seed = value + seed + (seed << 5) + 3;
			BinaryPrimitives.WriteUInt32LittleEndian(data.AsSpan(i * 4), value);
		}
		return data;
	}

	/// <summary>
	/// A and B are the name hashes of types 1 and 2; Packed is the stored length and Size the
	/// decompressed length.
	/// </summary>
	private readonly record struct HashEntry(uint A, uint B, uint BlockIndex);
	private readonly record struct BlockEntry(uint Offset, uint Packed, uint Size, uint Flags);
}
