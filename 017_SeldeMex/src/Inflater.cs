/*
 * Decompresses a bit-packed block stream. InflateReader pulls bits through BitReader, reads each
 * block header, then emits stored byte runs, decoded literals or back-references copied out of
 * OutputWindow, a ring of recent output. Each byte produced is also written into the window so
 * later references can reach it. Block type, decode trees and any half-finished copy live in
 * fields, so a caller's buffer may end mid-block and the next Read resumes there. Decompress
 * repeatedly calls Read into a scratch buffer and writes each chunk to the output stream.
 */
using System;
using System.IO;

using _ = DataAccess;

internal sealed class Inflater
{
	/// <summary>
	/// Pull-style decoder. Its fields carry all progress between Read calls, so one instance must
	/// be read from a single thread in order.
	/// </summary>
	public sealed class InflateReader
	{
		public InflateReader(Stream input)
		{
			// The window size bounds how far back a reference can reach, because ReadHistory
			// rejects distances larger than the capacity.
			window = new OutputWindow(_.ReadInt(1493));
			bits = new BitReader(input);
		}

		public int Read(byte[] buffer, int offset, int count)
		{
			int requested = count;
			// A zero-length request returns before any bits are consumed.
			if (requested == 0)
				return _.ReadInt(0);
			if (endOfStream)
				return _.ReadInt(0);

			int total = _.ReadInt(0);
			while (total < count)
			{
				// blockType starts at -1 and is reset to -1 after a block yields no bytes. That
				// value marks a finished block, so this loop can read the next header.
				while (blockType < _.ReadInt(0) && !endOfStream)
					endOfStream = !ReadBlockHeader();
				if (endOfStream)
					break;

				// Fills from offset + total so that output from several blocks lands contiguously
				// in one caller buffer.
				int read = ReadBlockData(buffer, offset + total, count - total);
				if (read > _.ReadInt(0))
					total += read;
				else
					blockType = -1;
			}
			return total;
		}

		private bool ReadBlockHeader()
		{
			// After the final block has been seen, no further bits are read and the return value
			// comes from constants only.
			if (finalBlock)
				return _.ReadInt(0) << _.ReadInt(4) >> _.ReadInt(2) != 0;

			// blockStart and blockEnd hold BitReader.position, which is a running count of
			// consumed bits, not bytes.
			blockStart = bits.position;
			// The first header field sets finalBlock and the second selects one of the three
			// branches below.
			finalBlock = bits.ReadBits(_.ReadInt(1500) >> _.ReadInt(6) ^ _.ReadInt(1501)) > -(_.ReadInt(0) << _.ReadInt(4));
			blockType = bits.ReadBits(~(_.ReadInt(1504) + _.ReadInt(1505)));

			if (blockType == ~-_.ReadInt(2))
			{
				// Stored data is copied byte-wise by ReadBytes, which bypasses the bit buffer, so
				// leftover bits must be discarded first. trees is null because no symbols are
				// decoded in this mode.
				bits.AlignToByte();
				storedRemaining = bits.ReadBits((_.ReadInt(1514) ^ _.ReadInt(1515)) + _.ReadInt(1516)) ^ (_.ReadInt(1517) ^ _.ReadInt(1518)) >> _.ReadInt(6);
				trees = null;
				blockDone = _.ReadInt(1519) - _.ReadInt(1520) + _.ReadInt(1521) != 0;
			}
			else if (blockType == (_.ReadInt(1525) ^ _.ReadInt(1526)) + _.ReadInt(1527))
			{
				// The fixed tables are shared and static, so nothing is read from the stream here.
				trees = DeflateEncoder.Tables;
				storedRemaining = ~_.ReadInt(1528) + _.ReadInt(1529);
				blockDone = _.ReadInt(1535) - _.ReadInt(1535) << _.ReadInt(2) != 0;
			}
			else if (blockType == -_.ReadInt(1369))
			{
				CodeSymbol[] literals;
				CodeSymbol[] distances;
				// Dynamic tables are read from the stream and turned into decode trees before any
				// data symbol.
				ReadDynamicTables(bits, out literals, out distances);
				storedRemaining = _.ReadInt(1540) + _.ReadInt(1541) >> _.ReadInt(2);
				trees = DeflateEncoder.BuildTables(literals, distances);
				blockDone = ~_.ReadInt(1543) >> _.ReadInt(1) != 0;
			}

			blockEnd = bits.position;
			return ~_.ReadInt(1369) != 0;
		}

		private int ReadBlockData(byte[] buffer, int offset, int count)
		{
			int start = offset;

			if (blockType == -~_.ReadInt(0))
			{
				// Example, if the guard passes: count 100 and storedRemaining 30 copy 30 bytes,
				// storedRemaining drops to 0, and 30 is returned.
				if (storedRemaining > -~_.ReadInt(1543))
				{
					int chunk = Math.Min(count, storedRemaining);
					bits.ReadBytes(buffer, offset, chunk);
					window.Write(buffer, offset, chunk);
					offset += chunk;
					count -= chunk;
					storedRemaining -= chunk;
				}
			}
			else if (!blockDone)
			{
				// A back-reference left unfinished by the previous call is completed first,
				// because its bytes precede any new symbol in the output.
				if (copyRemaining > -(_.ReadInt(0) << _.ReadInt(2)))
					CopyFromHistory(buffer, ref offset, ref count);

				if (count > _.ReadInt(1558) + _.ReadInt(1559) >> _.ReadInt(9))
				{
					do
					{
						// trees.First decodes literal, length and end-of-block symbols. The
						// comparisons below split the symbol range into those kinds.
						int symbol = DecodeSymbol(bits, trees.First);
						blockDone = symbol == ~(_.ReadInt(1560) + _.ReadInt(1561));
						if (blockDone)
							break;

						if (symbol < (_.ReadInt(1562) ^ _.ReadInt(1563)))
						{
							buffer[offset] = (byte)symbol;
							offset += (_.ReadInt(1564) ^ _.ReadInt(1565)) + _.ReadInt(1566);
							window.WriteByte((byte)symbol);
							count -= _.ReadInt(1567) >> _.ReadInt(3) ^ _.ReadInt(1568);
						}
						else if (symbol <= -_.ReadInt(1572) + _.ReadInt(1573))
						{
							int length = ReadLength(bits, symbol);
							int distance = ReadDistance(bits, trees.Second);
							// The copy is kept in fields so CopyFromHistory can stop when the
							// caller's buffer fills and finish on the next call.
							copyRemaining = length;
							copyDistance = distance;
							CopyFromHistory(buffer, ref offset, ref count);
						}
					}
					while (count > ~(_.ReadInt(1581) - _.ReadInt(1582)));
				}
			}

			blockEnd = bits.position;
			// Returns only the bytes placed in the caller's buffer during this call.
			return offset - start;
		}

		private void CopyFromHistory(byte[] buffer, ref int offset, ref int count)
		{
			// ReadHistory refuses length > distance, so at most copyDistance bytes are fetched and
			// repeated. Example: distance 2 over history "ab" with remaining 5 writes "ab", "ab",
			// then "a", giving "ababa".
			int remaining = Math.Min(copyRemaining, count);
			byte[] chunk = window.ReadHistory(copyDistance, Math.Min(remaining, copyDistance));
			// count and copyRemaining are reduced by the full amount up front. The loops below
			// only move bytes.
			count -= remaining;
			copyRemaining -= remaining;

			while (remaining > chunk.Length)
			{
				Array.Copy(chunk, _.ReadInt(0), buffer, offset, chunk.Length);
				offset += chunk.Length;
				remaining -= chunk.Length;
				// Each chunk is appended to the window as well, keeping history in step with the
				// output.
				window.Write(chunk, _.ReadInt(0), chunk.Length);
			}

			Array.Copy(chunk, _.ReadInt(0), buffer, offset, remaining);
			offset += remaining;
			window.Write(chunk, _.ReadInt(0), remaining);
		}

		/// <summary>
		/// Discards decoded bytes in bounded chunks. Returns true when all count bytes were skipped
		/// and false when the stream ended first.
		/// </summary>
		public bool Skip(int count)
		{
			byte[] buffer = new byte[_.ReadInt(1583)];
			int read;
			while (count > _.ReadInt(0) && (read = Read(buffer, _.ReadInt(0), Math.Min(_.ReadInt(1583), count))) > _.ReadInt(0))
				count -= read;
			return count <= _.ReadInt(0);
		}

		/// <summary>
		/// Decodes and discards everything up to the end of the stream.
		/// </summary>
		public void Drain()
		{
			byte[] buffer = new byte[_.ReadInt(1583)];
			while (Read(buffer, _.ReadInt(0), _.ReadInt(1583)) > _.ReadInt(0))
			{
			}
		}

		private static int DecodeSymbol(BitReader reader, TreeNode node)
		{
			// Consumes one bit per tree level. Reaching null means the bits left the tree, which
			// is reported as InvalidDataException.
			while (node != null && !node.IsLeaf)
				node = reader.ReadBits(_.ReadInt(1)) > _.ReadInt(0) ? node.Right : node.Left;
			if (node == null)
				throw new InvalidDataException();
			return node.Symbol;
		}

		private static int ReadLength(BitReader reader, int symbol)
		{
			int baseLength;
			int extraBits;
			// DeflateEncoder.GetLengthCode supplies the base length and the number of extra bits
			// that follow the symbol.
			DeflateEncoder.GetLengthCode(symbol, out baseLength, out extraBits);
			if (extraBits > _.ReadInt(0))
				return baseLength + reader.ReadBits(extraBits);
			return baseLength;
		}

		private static int ReadDistance(BitReader reader, TreeNode tree)
		{
			int code = DecodeSymbol(reader, tree);
			// Both tables are bounds-checked before indexing, since the code comes from stream
			// data.
			if (code < _.ReadInt(0) || code >= DeflateEncoder.DistanceBases.Length || code >= DeflateEncoder.DistanceExtraBits.Length)
				throw new InvalidDataException();
			int distance = DeflateEncoder.DistanceBases[code];
			int extraBits = DeflateEncoder.DistanceExtraBits[code];
			if (extraBits > _.ReadInt(0))
				return distance + reader.ReadBits(extraBits);
			return distance;
		}

		private void ReadDynamicTables(BitReader reader, out CodeSymbol[] literals, out CodeSymbol[] distances)
		{
			// Three header counts come first. Literal and distance lengths are then decoded as one
			// sequence and split at literalCount.
			int literalCount = reader.ReadBits(_.ReadInt(6)) + _.ReadInt(1432);
			int distanceCount = reader.ReadBits(_.ReadInt(6)) + _.ReadInt(1);
			int codeLengthCount = reader.ReadBits(_.ReadInt(4)) + _.ReadInt(4);
			int[] order = DeflateEncoder.CodeLengthOrder;
			int[] codeLengths = new int[_.ReadInt(1395)];

			// Code-length lengths arrive in the permuted order of CodeLengthOrder, so each index
			// is range-checked before use.
			if (codeLengthCount > order.Length)
				throw new InvalidDataException();
			for (int i = _.ReadInt(0); i < codeLengthCount; i += _.ReadInt(1))
			{
				if (order[i] < _.ReadInt(0) || order[i] >= codeLengths.Length)
					throw new InvalidDataException();
				codeLengths[order[i]] = reader.ReadBits(_.ReadInt(3));
			}

			// The code-length tree must be built first, because it decodes the lengths of the
			// other two trees.
			TreeNode codeLengthTree = DeflateEncoder.BuildTree(DeflateEncoder.CreateSymbols(codeLengths));
			int[] lengths = ReadCodeLengths(reader, codeLengthTree, literalCount + distanceCount);

			literals = new CodeSymbol[literalCount];
			for (int i = _.ReadInt(0); i < literalCount; i += _.ReadInt(1))
				literals[i].Length = lengths[i];
			DeflateEncoder.AssignCodes(literals);

			distances = new CodeSymbol[distanceCount];
			for (int i = _.ReadInt(0); i < distanceCount; i += _.ReadInt(1))
				distances[i].Length = lengths[i + literalCount];
			DeflateEncoder.AssignCodes(distances);
		}

		private static int[] ReadCodeLengths(BitReader reader, TreeNode tree, int count)
		{
			int[] lengths = new int[count];
			int index = _.ReadInt(0);

			while (index < count)
			{
				int symbol = DecodeSymbol(reader, tree);
				// Small symbols are lengths themselves. The three special symbols repeat the
				// previous length or skip a run of zeros.
				if (symbol < _.ReadInt(1396))
				{
					lengths[index] = symbol;
				}
				else if (symbol == _.ReadInt(1396))
				{
					int repeat = reader.ReadBits(_.ReadInt(2)) + _.ReadInt(3);
					// A repeat needs a previous entry and must fit in the array.
					if (index <= _.ReadInt(0) || repeat > count - index)
						throw new InvalidDataException();
					for (int i = _.ReadInt(0); i < repeat; i += _.ReadInt(1))
						lengths[index + i] = lengths[index - _.ReadInt(1)];
					// Each branch advances by one less than its run, because the shared increment
					// below adds the last step. Example: repeat 4 at index 10 fills 10..13 and
					// ends at 14.
					index += repeat - _.ReadInt(1);
				}
				else if (symbol == _.ReadInt(1394))
				{
					int zeros = reader.ReadBits(_.ReadInt(3)) + _.ReadInt(3);
					// Zero runs only advance the index, since new int arrays are already zero.
					index += zeros - _.ReadInt(1);
				}
				else if (symbol == _.ReadInt(1398))
				{
					int zeros = reader.ReadBits(_.ReadInt(8)) + _.ReadInt(95);
					index += zeros - _.ReadInt(1);
				}
				index += _.ReadInt(1);
			}

			return lengths;
		}

		private BitReader bits;

		private OutputWindow window;

		/// <summary>
		/// First is the literal/length tree and Second is the distance tree. trees is null during a
		/// stored block.
		/// </summary>
		private NodePair trees;

		private bool finalBlock;

		private int storedRemaining;

		private int blockType = -1;

		private int copyDistance = -1;

		private long blockStart;

		private long blockEnd;

		private bool endOfStream;

		private int copyRemaining;

		private bool blockDone;
	}

	/// <summary>
	/// Bits are packed least-significant first into bitBuffer. bitsLoaded counts bits fetched from
	/// the stream, and bitsUsed counts bits already returned.
	/// </summary>
	private sealed class BitReader
	{
		internal BitReader(Stream input)
		{
			stream = input;
		}

		internal int ReadBits(int count)
		{
			// position grows by the requested count, so it measures consumed bits.
			position += count;

			int needed = count - (bitsLoaded - bitsUsed);
			while (needed > _.ReadInt(0))
			{
				// Whole bytes are fetched until enough bits are buffered. At end of input ReadByte
				// returns -1, and the checked cast to uint then throws OverflowException.
				bitBuffer |= checked((uint)stream.ReadByte()) << bitsLoaded;
				bitsLoaded += _.ReadInt(11);
				needed -= _.ReadInt(11);
			}

			int result = (int)(bitBuffer >> bitsUsed) & ((_.ReadInt(1) << count) - _.ReadInt(1));
			bitsUsed += count;

			// When every loaded bit has been used, the buffer is emptied so the next byte starts
			// at bit zero.
			if (bitsLoaded == bitsUsed)
			{
				bitsLoaded = bitsUsed = _.ReadInt(0);
				bitBuffer = (uint)_.ReadInt(0);
				return result;
			}

			// Shifting out consumed bits keeps the live bits low in the 32-bit buffer.
			if (bitsUsed >= _.ReadInt(11))
			{
				bitBuffer >>= bitsUsed;
				bitsLoaded -= bitsUsed;
				bitsUsed = _.ReadInt(0);
			}

			return result;
		}

		internal void AlignToByte()
		{
			// Unused buffered bits are counted as consumed and dropped. Because bytes are loaded
			// whole, the stream is then at a byte boundary.
			if (bitsLoaded != bitsUsed)
				position += bitsLoaded - bitsUsed;
			bitsLoaded = bitsUsed = _.ReadInt(0);
			bitBuffer = (uint)_.ReadInt(0);
		}

		internal void ReadBytes(byte[] buffer, int offset, int count)
		{
			int read;
			// Reads the underlying stream directly, so this is only valid after AlignToByte has
			// emptied the bit buffer. A short stream throws EndOfStreamException.
			while (count > _.ReadInt(0) && (read = stream.Read(buffer, offset, count)) > _.ReadInt(0))
			{
				position += read << _.ReadInt(3);
				offset += read;
				count -= read;
			}
			if (count > _.ReadInt(0))
				throw new EndOfStreamException();
		}

		private uint bitBuffer;

		private int bitsUsed;

		private int bitsLoaded;

		private Stream stream;

		internal long position;
	}

	/// <summary>
	/// Ring buffer of the most recent output. writeIndex is the next slot, and totalWritten rejects
	/// distances that reach before the first byte.
	/// </summary>
	private sealed class OutputWindow
	{
		internal OutputWindow(int size)
		{
			capacity = size;
			buffer = new byte[size];
		}

		internal void WriteByte(byte value)
		{
			buffer[writeIndex] = value;
			writeIndex += _.ReadInt(1);
			if (writeIndex >= capacity)
				writeIndex = _.ReadInt(0);
			totalWritten += _.ReadInt(1);
		}

		internal void Write(byte[] data, int offset, int count)
		{
			totalWritten += count;

			if (count >= capacity)
			{
				// Only the last capacity bytes matter. Example: capacity 8 and count 10 copy
				// data[offset+2..offset+10) to slots 0..7.
				Array.Copy(data, offset + count - capacity, buffer, _.ReadInt(0), capacity);
				writeIndex = _.ReadInt(0);
				return;
			}

			if (writeIndex + count > capacity)
			{
				// Example: capacity 8, writeIndex 6 and count 5 put 2 bytes at 6..7 and 3 at 0..2,
				// leaving writeIndex at 3.
				int first = capacity - writeIndex;
				int rest = writeIndex + count - capacity;
				Array.Copy(data, offset, buffer, writeIndex, first);
				Array.Copy(data, offset + first, buffer, _.ReadInt(0), rest);
				writeIndex = rest;
				return;
			}

			Array.Copy(data, offset, buffer, writeIndex, count);
			writeIndex += count;
			if (writeIndex == capacity)
				writeIndex = _.ReadInt(0);
		}

		internal byte[] ReadHistory(int distance, int length)
		{
			if (distance <= _.ReadInt(0) || distance > capacity || distance > totalWritten || length < _.ReadInt(0) || length > distance)
				throw new InvalidDataException();

			byte[] result = new byte[length];

			if (writeIndex < distance)
			{
				// The start lies before the wrap point. Example: capacity 8, writeIndex 2,
				// distance 5 and length 4 copy buffer[5..8) and then buffer[0].
				int tail = distance - writeIndex;
				if (tail < length)
				{
					Array.Copy(buffer, capacity - tail, result, _.ReadInt(0), tail);
					Array.Copy(buffer, _.ReadInt(0), result, tail, length - tail);
				}
				else
				{
					Array.Copy(buffer, capacity - tail, result, _.ReadInt(0), length);
				}
			}
			else
			{
				Array.Copy(buffer, writeIndex - distance, result, _.ReadInt(0), length);
			}

			return result;
		}

		private byte[] buffer;

		private int writeIndex;

		internal int capacity;

		internal long totalWritten;
	}

	public static void Decompress(Stream input, Stream output)
	{
		// Output is written as each chunk is decoded. The streams are neither flushed nor closed
		// here.
		byte[] buffer = new byte[_.ReadInt(1390)];
		InflateReader reader = new InflateReader(input);
		int read;
		while ((read = reader.Read(buffer, _.ReadInt(0), buffer.Length)) > _.ReadInt(0))
			output.Write(buffer, _.ReadInt(0), read);
	}
}
