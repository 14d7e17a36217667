using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Utils
{
	/// <summary>
	/// Reading and writing of numbers, strings and plain structs on streams, in the machine's byte order.
	/// </summary>
	public static class StreamExtensions
	{
		/// <summary>
		/// Moves to pos; false (position unchanged) if pos is outside the stream or the stream cannot seek.
		/// </summary>
		public static bool TrySetPos(this Stream s, long pos)
		{
			try
			{
				if (pos < 0 || pos > s.Length)
					return false;
				s.Position = pos;
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		/// <summary>
		/// Reads 4 bytes into value; false at the end of the stream (value unchanged).
		/// </summary>
		public static bool ReadUInt32(this Stream s, ref uint value)
		{
			var b = new byte[4];
			if (ReadFully(s, b) != 4)
				return false;
			value = BitConverter.ToUInt32(b, 0);
			return true;
		}

		/// <summary>
		/// Reads length bytes as UTF-8 (fewer if the stream ends first).
		/// </summary>
		public static string ReadUtf8String(this Stream s, int length)
		{
			var b = new byte[length];
			int n = ReadFully(s, b);
			return Encoding.UTF8.GetString(b, 0, n);
		}

		/// <summary>
		/// Reads a struct of plain fields byte for byte; throws EndOfStreamException if the stream is too short.
		/// </summary>
		public static T ReadStruct<T>(this Stream s) where T : struct
		{
			var b = new byte[Marshal.SizeOf(typeof(T))];
			if (ReadFully(s, b) != b.Length)
				throw new EndOfStreamException();
			var h = GCHandle.Alloc(b, GCHandleType.Pinned);
			try
			{
				return (T)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(T));
			}
			finally
			{
				h.Free();
			}
		}

		/// <summary>
		/// Writes a struct of plain fields byte for byte (its layout as Marshal.SizeOf sees it).
		/// </summary>
		public static void WriteStruct<T>(this Stream s, T value) where T : struct
		{
			var b = new byte[Marshal.SizeOf(typeof(T))];
			var h = GCHandle.Alloc(b, GCHandleType.Pinned);
			try
			{
				Marshal.StructureToPtr(value, h.AddrOfPinnedObject(), false);
			}
			finally
			{
				h.Free();
			}
			s.Write(b, 0, b.Length);
		}

		private static int ReadFully(Stream s, byte[] b)
		{
			int total = 0, n;
			while (total < b.Length && (n = s.Read(b, total, b.Length - total)) > 0)
				total += n;
			return total;
		}
	}
}
