// Replaces ABCpdf 10's XRendering (Doc.Rendering), written from the engine's callers, not from the maker's
// code. The current page is rendered by PDFium through ../Patagames.Pdf (bblanchon.PDFium.Linux) and
// encoded with System.Drawing (BMP, PNG, JPEG, GIF) or StubSupport/TiffWriter (TIFF, with appending; CMYK
// as separated CMYK samples). ICC output is not available there: other formats are written as RGB.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;

namespace WebSupergoo.ABCpdf10
{
    public class XRendering
    {
        public enum ColorSpaceType { Rgb, Gray, CMYK, Lab }
        public enum Compression { Default, None, Deflate, Lzw, G3, G4, Jpeg, PackBits, Jpeg2000 }

        readonly Doc _doc;
        internal XRendering(Doc doc) { _doc = doc; }

        public double DotsPerInch { get => DotsPerInchX; set { DotsPerInchX = value; DotsPerInchY = value; } }
        public double DotsPerInchX { get; set; } = 72;
        public double DotsPerInchY { get; set; } = 72;
        public ColorSpaceType ColorSpace { get; set; } = ColorSpaceType.Rgb;
        public int BitsPerChannel { get; set; } = 8;
        public bool DrawAnnotations { get; set; } = true;
        public bool AntiAliasImages { get; set; } = true;
        public bool AntiAliasPolygons { get; set; } = true;
        public bool AntiAliasScene { get; set; }
        public bool AntiAliasText { get; set; } = true;
        public bool AutoRotate { get; set; } = true;
        public bool Overprint { get; set; }
        public bool SaveAppend { get; set; }
        public bool SaveAlpha { get; set; }
        public Compression SaveCompression { get; set; }
        public string IccOutput { get; set; }

        /// <summary>Renders the current page to a bitmap at the set resolution.</summary>
        internal Bitmap Render()
        {
            int n = _doc.PageNumber;
            if (n <= 0) throw new InvalidOperationException("No current page to render.");
            var copy = StubSupport.PdfiumRender.Render(_doc.Bytes(), n - 1, DotsPerInchX, DotsPerInchY, DrawAnnotations, ColorSpace == ColorSpaceType.Gray, SaveAlpha);
            if (ColorSpace == ColorSpaceType.Gray) ToGray(copy);
            return copy;
        }

        static void ToGray(Bitmap b)
        {
            var r = new Rectangle(0, 0, b.Width, b.Height);
            var d = b.LockBits(r, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
            var px = new byte[d.Stride * b.Height];
            System.Runtime.InteropServices.Marshal.Copy(d.Scan0, px, 0, px.Length);
            for (int i = 0; i + 3 < px.Length; i += 4)
            {
                byte g = (byte)((px[i] * 114 + px[i + 1] * 587 + px[i + 2] * 299) / 1000);
                px[i] = px[i + 1] = px[i + 2] = g;
            }
            System.Runtime.InteropServices.Marshal.Copy(px, 0, d.Scan0, px.Length);
            b.UnlockBits(d);
        }

        static ImageFormat FormatOf(string ext)
        {
            switch ((ext ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "bmp": return ImageFormat.Bmp;
                case "jpg": case "jpeg": case "jpe": return ImageFormat.Jpeg;
                case "gif": return ImageFormat.Gif;
                case "tif": case "tiff": return ImageFormat.Tiff;
                default: return ImageFormat.Png;   // png; emf and others are given as PNG (no metafile encoder here)
            }
        }

        /// <summary>The rendered current page encoded as the format named by the extension (".bmp", ".png", ...).</summary>
        public byte[] GetData(string type)
        {
            using (var bmp = Render())
            using (var ms = new MemoryStream())
            {
                Encode(bmp, ms, FormatOf(Path.GetExtension(type).Length > 0 ? Path.GetExtension(type) : type));
                return ms.ToArray();
            }
        }

        void Encode(Bitmap bmp, Stream s, ImageFormat fmt)
        {
            if (fmt.Equals(ImageFormat.Jpeg) || fmt.Equals(ImageFormat.Bmp))
            {
                using (var rgb = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb))
                {
                    rgb.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);
                    using (var g = Graphics.FromImage(rgb)) { g.Clear(System.Drawing.Color.White); g.DrawImageUnscaled(bmp, 0, 0); }
                    rgb.Save(s, fmt);
                }
            }
            else bmp.Save(s, fmt);
        }

        /// <summary>Renders the current page to a file; with SaveAppend a TIFF file gets the page as one more frame.</summary>
        public void Save(string path)
        {
            var fmt = FormatOf(Path.GetExtension(path));
            using (var bmp = Render())
            {
                if (fmt.Equals(ImageFormat.Tiff))
                {
                    // With SaveAppend the page becomes one more frame of the existing file.
                    var frames = SaveAppend && File.Exists(path) ? StubSupport.TiffWriter.ReadFrames(File.ReadAllBytes(path)) : new List<Bitmap>();
                    frames.Add(new Bitmap(bmp));
                    frames[frames.Count - 1].SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);   // the copy keeps no resolution
                    using (var fs = File.Create(path)) StubSupport.TiffWriter.Write(fs, frames, ColorSpace == ColorSpaceType.CMYK);
                    frames.ForEach(f => f.Dispose());
                }
                else
                {
                    using (var fs = File.Create(path)) Encode(bmp, fs, fmt);
                }
            }
        }
    }
}
