/*
 * Packs a byte array into Base64 text and unpacks it again. The packed form is a packed 10-byte
 * header (two marker bytes, the original length and a CRC) followed by a zlib-framed deflate
 * stream. Encode computes the CRC of the input, writes the header, lets FlatedStream append the
 * compressed bytes, then Base64-encodes with line breaks. Decode also accepts text without the
 * marker bytes, which it treats as a bare zlib stream. In the header case it verifies the inflated
 * length and CRC against the header.
 */
using System;
using System.Runtime.InteropServices;
using System.IO;

namespace Utils.Compression;

public static class FlatedBase64 {
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	private struct FlatedHdr {
		public byte sign0; // = 119
		public byte sign1; // = 136
		public uint size;
		public uint crc;

		public FlatedHdr(uint size, uint crc) {
			sign0 = 119; sign1 = 136;
			this.size = size;
			this.crc = crc;
		}
	}

	public static bool Encode(byte[] from, out string to) {
		to = "";
		// Empty input returns false and leaves to empty.
		if (from.Length == 0) return false;
		try {
			System.IO.MemoryStream ms = new();

			FlatedHdr flatedHdr = new((uint)from.Length, CRC.CRCUpdate(0, from));
			ms.WriteStruct(flatedHdr);
			if (!FlatedStream.DeflateStream(from, ms, true)) return false;

			ms.Position = 0;
			to = Convert.ToBase64String(ms.ToArray(), Base64FormattingOptions.InsertLineBreaks);
			return to != "";
		}
		catch { }
		return false;
	}

	public static bool Decode(string from, System.IO.MemoryStream to) {
		try {
			byte[] bytes = Convert.FromBase64String(from);
			if (bytes.Length < 3) return false;

			// Without the two marker bytes, the whole buffer is inflated from its start as a
			// stream with a two-byte zlib header, and no length or CRC check is done.
			if (bytes[0] != 119 || bytes[1] != 136) {
				return FlatedStream.InflateStream(new MemoryStream(bytes, 0, bytes.Length, false), to, true);
			}

			// Pack = 1 leaves no padding, so the header is 1 + 1 + 4 + 4 = 10 bytes.
			int flatedHdrSize = Marshal.SizeOf(typeof(FlatedHdr));
			if (bytes.Length < flatedHdrSize + 3) return false; // `3` is a minimal zlib size

			GCHandle gch = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			var flatedHdr = Marshal.PtrToStructure<FlatedHdr>(gch.AddrOfPinnedObject());
			gch.Free();
			if (!FlatedStream.InflateStream(new MemoryStream(bytes, flatedHdrSize, (bytes.Length - flatedHdrSize), false), to, true)) return false;

			// Length and CRC are taken over the whole of to, so any content already in to counts
			// toward both.
			if (flatedHdr.size != to.Length || flatedHdr.crc != CRC.CRCUpdate(0, to.ToArray())) return false;

			return true;
		}
		catch { }
		return false;
	}
}
