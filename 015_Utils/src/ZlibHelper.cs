using System.IO.Compression;
using System.IO;
using Utils.Compression;

namespace Utils
{
    public static class ZlibHelper
    {
        /// <summary>
        /// A null level falls through to the default FLG byte 0x9C.
        /// </summary>
        public static void WriteZLibHeader(Stream stream, CompressionLevel? level)
        {
            stream.WriteByte(0x78); //CMF: deflate with 32K window
            if (level.HasValue && (level == CompressionLevel.Fastest || level == CompressionLevel.NoCompression)) //FLG: fastest level for fastest and no comp
            {
                stream.WriteByte(0x01);
            }
            else if (level.HasValue && (level == CompressionLevel.Optimal || (int)level.Value == 3)) //FLG: maximum level
            {
                stream.WriteByte(0xDA);
            }
            else //FLG: default level
            {
                stream.WriteByte(0x9C);
            }
        }

        public static bool IsZLibHeaderValid(int cmf, int flg)
        {
            int CM = cmf & 0x0F;
            if ((CM) != 0x08)//not deflate
                return false;
            // The 16-bit CMF*256+FLG must divide by 31; e.g. 0x789C = 30876 = 31*996.
            return ((cmf << 8 | flg) % 31 == 0);
        }

        public static bool WriteZlibStream(BinaryStream bsw, byte[] data, int offset, int length)
        {
            try
            {
                //ZLib is (Byte[2], deflated, Byte[4 @ back of file (ADLER32)])
                if (offset + length > data.Length)
                    return false;

                //Write Zlib header
                //we need to write a zlib header, followed by a deflate of the data, followed by the adler32
                WriteZLibHeader(bsw.BaseStream, CompressionLevel.Optimal);

                // leaveOpen is true so the base stream survives for the Adler32 write, and
                // disposing here flushes the final deflate block before the checksum follows.
                using (var deflater = new DeflateStream(bsw.BaseStream, CompressionLevel.Optimal, true))
                {
                    deflater.Write(data, offset, length);
                }

                //Write Adler32
                bsw.WriteUInt32(CRC.Adler32(1, data, offset, length));

                return !bsw.IsEofOrError;
            }
            catch { }
            // Any exception or failed write ends here as false.
            return false;
        }
    }
}
