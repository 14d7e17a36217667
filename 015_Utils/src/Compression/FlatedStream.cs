/*
 * Compresses and decompresses byte data with .NET's raw DeflateStream, adding zlib framing only at
 * the front. Compression can prepend the header bytes 120, 218, and decompression can skip two
 * leading bytes before inflating the rest. No Adler-32 trailer is appended.
 */
using System.IO;
using System.IO.Compression;

namespace Utils.Compression;

public static class FlatedStream {
	public static bool DeflateStream(byte[] from, MemoryStream to, bool writeZlibHeader) {
		try {
			using MemoryStream ms = new();
			// leaveOpen keeps ms usable after the deflate stream is disposed, and disposing it
			// first flushes the final block, so ms is complete before it is copied.
			using (DeflateStream deflate = new(ms, CompressionMode.Compress, true)) {
				deflate.Write(from, 0, from.Length);
			}
			if (writeZlibHeader) {
				to.WriteByte(120);
				to.WriteByte(218);
			}
			ms.WriteTo(to);
		} catch { return false; }
		return true;
	}

	public static bool InflateStream(MemoryStream from, MemoryStream to, bool readZlibHeader) {
		try {
			if (readZlibHeader) {
				// The two header bytes are skipped without being validated.
				from.Position += 2;
			}
			using var temp = new MemoryStream();
			from.CopyTo(temp);
			temp.Position = 0;
			using (DeflateStream deflate = new(temp, CompressionMode.Decompress)) {
				deflate.CopyTo(to);
			}
		} catch { return false; }
		return true;
	}
}
