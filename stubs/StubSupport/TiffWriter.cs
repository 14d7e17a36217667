// Part of the stand-ins in stubs/ (see README.md here): writes a multi-page TIFF (RGB or CMYK, 8 bits per
// sample, one Deflate-compressed strip per page), because libgdiplus under Mono cannot add frames to a TIFF
// (Image.SaveAdd is not implemented there). Written for these stubs.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace StubSupport
{
    internal static class TiffWriter
    {
        /// <summary>The frames of a TIFF (or any image) file, as bitmaps.</summary>
        public static List<Bitmap> ReadFrames(byte[] data)
        {
            var list = new List<Bitmap>();
            using (var img = Image.FromStream(new MemoryStream(data)))
            {
                int count = 1;
                try { count = img.GetFrameCount(FrameDimension.Page); } catch (Exception) { }
                for (int i = 0; i < count; i++)
                {
                    if (count > 1) img.SelectActiveFrame(FrameDimension.Page, i);
                    var b = new Bitmap(img); b.SetResolution(img.HorizontalResolution, img.VerticalResolution); list.Add(b);
                }
            }
            return list;
        }

        /// <summary>With cmyk the pages are written as separated CMYK samples (K = 255 - max(R, G, B), no ICC profile).</summary>
        public static void Write(Stream output, IList<Bitmap> pages, bool cmyk = false)
        {
            ushort spp = (ushort)(cmyk ? 4 : 3);
            var w = new BinaryWriter(output);
            long start = output.Position;
            w.Write((byte)'I'); w.Write((byte)'I'); w.Write((ushort)42);
            long nextIfdPtr = output.Position; w.Write(0u);
            foreach (var page in pages)
            {
                int width = page.Width, height = page.Height;
                byte[] rgb = Rgb(page);
                byte[] strip = Deflate(cmyk ? Cmyk(rgb) : rgb);
                long dataPos = output.Position - start;
                w.Write(strip);
                if ((output.Position - start) % 2 == 1) w.Write((byte)0);
                long bpsPos = output.Position - start;
                for (int i = 0; i < spp; i++) w.Write((ushort)8);
                long resPos = output.Position - start;
                uint dpiX = (uint)Math.Max(1, Math.Round(page.HorizontalResolution)), dpiY = (uint)Math.Max(1, Math.Round(page.VerticalResolution));
                w.Write(dpiX); w.Write(1u); w.Write(dpiY); w.Write(1u);
                long ifdPos = output.Position - start;
                // Link the previous IFD (or the header) to this one.
                long here = output.Position; output.Position = nextIfdPtr; w.Write((uint)ifdPos); output.Position = here;
                var entries = new List<(ushort tag, ushort type, uint count, uint value)>
                {
                    (256, 4, 1, (uint)width), (257, 4, 1, (uint)height), (258, 3, spp, (uint)bpsPos), (259, 3, 1, 8), (262, 3, 1, cmyk ? 5u : 2u),
                    (273, 4, 1, (uint)dataPos), (277, 3, 1, spp), (278, 4, 1, (uint)height), (279, 4, 1, (uint)strip.Length),
                    (282, 5, 1, (uint)resPos), (283, 5, 1, (uint)(resPos + 8)), (284, 3, 1, 1), (296, 3, 1, 2),
                };
                if (cmyk) entries.Add((332, 3, 1, 1));   // InkSet: CMYK
                w.Write((ushort)entries.Count);
                foreach (var e in entries)
                {
                    w.Write(e.tag); w.Write(e.type); w.Write(e.count);
                    if (e.type == 3 && e.count == 1) { w.Write((ushort)e.value); w.Write((ushort)0); } else w.Write(e.value);
                }
                nextIfdPtr = output.Position; w.Write(0u);
            }
            w.Flush();
        }

        static byte[] Rgb(Bitmap page)
        {
            using (var b = new Bitmap(page.Width, page.Height, PixelFormat.Format24bppRgb))
            {
                using (var g = Graphics.FromImage(b)) { g.Clear(Color.White); g.DrawImageUnscaled(page, 0, 0); }
                var d = b.LockBits(new Rectangle(0, 0, b.Width, b.Height), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var row = new byte[b.Width * 3];
                var all = new byte[row.Length * b.Height];
                for (int y = 0; y < b.Height; y++)
                {
                    Marshal.Copy(d.Scan0 + y * d.Stride, row, 0, row.Length);
                    for (int x = 0; x < row.Length; x += 3) { all[y * row.Length + x] = row[x + 2]; all[y * row.Length + x + 1] = row[x + 1]; all[y * row.Length + x + 2] = row[x]; }
                }
                b.UnlockBits(d);
                return all;
            }
        }

        static byte[] Cmyk(byte[] rgb)
        {
            var all = new byte[rgb.Length / 3 * 4];
            for (int i = 0, o = 0; i + 2 < rgb.Length; i += 3, o += 4)
            {
                int k = 255 - Math.Max(rgb[i], Math.Max(rgb[i + 1], rgb[i + 2]));
                int d = 255 - k;
                for (int c = 0; c < 3; c++) all[o + c] = (byte)(d == 0 ? 0 : (d - rgb[i + c]) * 255 / d);
                all[o + 3] = (byte)k;
            }
            return all;
        }

        /// <summary>zlib stream (header, deflate data, Adler-32), as TIFF compression 8 wants.</summary>
        static byte[] Deflate(byte[] data)
        {
            var ms = new MemoryStream();
            ms.WriteByte(0x78); ms.WriteByte(0x9C);
            using (var z = new DeflateStream(ms, CompressionLevel.Optimal, true)) z.Write(data, 0, data.Length);
            uint a = 1, b = 0;
            foreach (var x in data) { a = (a + x) % 65521; b = (b + a) % 65521; }
            uint adler = (b << 16) | a;
            ms.WriteByte((byte)(adler >> 24)); ms.WriteByte((byte)(adler >> 16)); ms.WriteByte((byte)(adler >> 8)); ms.WriteByte((byte)adler);
            return ms.ToArray();
        }
    }
}
