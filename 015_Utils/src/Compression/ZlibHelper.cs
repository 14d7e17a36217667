/*
 * Writes and checks the two-byte zlib header: CMF 120, meaning deflate with a 32K window, plus an
 * FLG byte that depends on the compression level. It also writes a complete zlib stream (header,
 * raw deflate data and Adler-32 trailer) through a BinaryStream.
 */
using System.IO;
using System.IO.Compression;

namespace Utils.Compression;

public static class ZlibHelper {

	public static void WriteZLibHeader(Stream stream, CompressionLevel? level) {
		stream.WriteByte(120);
		switch (level) {
		case CompressionLevel.NoCompression:
		case CompressionLevel.Fastest:
			stream.WriteByte(1); break;
		case CompressionLevel.Optimal:
		case (CompressionLevel)3:
			stream.WriteByte(218); break;
		default:
			stream.WriteByte(156); break;
		}
	}

	/// <summary>
	/// The low nibble 8 of CMF means deflate, and CMF*256+FLG must divide by 31; for example 120,
	/// 218 gives 30938 = 31*998, and 120, 156 gives 30876 = 31*996.
	/// </summary>
	public static bool IsZLibHeaderValid(int cmf, int flg) {
		if ((cmf & 0xF) != 8) {
			return false;
		}

		if (((cmf << 8) | flg) % 31 != 0) {
			return false;
		}

		return true;
	}

	public static bool WriteZlibStream(BinaryStream bsw, byte[] data, int offset, int length) {
		try {
			if (offset + length > data.Length) { // EOF
				return false;
			}
			WriteZLibHeader(bsw.BaseStream, CompressionLevel.Optimal);
			// leaveOpen keeps the base stream open so the trailer can still be written after the
			// deflate block is flushed.
			using (var deflateStream = new DeflateStream(bsw.BaseStream, CompressionLevel.Optimal, true)) {
				deflateStream.Write(data, offset, length);
			}
			// Adler-32 starts from 1 and covers only the uncompressed slice that was written.
			bsw.WriteUInt32(Utils.Compression.CRC.Adler32(1, data, offset, length));
			return !bsw.IsEofOrError;
		} catch { }
		return false;
	}
}
