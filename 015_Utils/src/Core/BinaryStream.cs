using System;
using System.IO;

namespace Utils
{
	/// <summary>
	/// Writes numbers to a stream in big-endian (network) order, as zlib and PNG store them.
	/// A failed write sets IsEofOrError instead of throwing.
	/// </summary>
	public class BinaryStream
	{
		public Stream BaseStream { get; }

		/// <summary>
		/// True after a write failed.
		/// </summary>
		public bool IsEofOrError { get; private set; }

		public BinaryStream(Stream stream)
		{
			BaseStream = stream;
		}

		public void WriteUInt32(uint value)
		{
			try
			{
				BaseStream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
			}
			catch (Exception)
			{
				IsEofOrError = true;
			}
		}
	}
}
