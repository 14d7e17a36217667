// Replaces Aspose.PDF's page rendering (namespace Aspose.Pdf.Devices: Resolution, Margins, BmpDevice,
// PngDevice, JpegDevice, TiffDevice, TiffSettings; and Aspose.Pdf.RenderingOptions), written from the
// engine's callers (012_CaldaZa), not from the maker's code. The document is written with PDFsharp
// 6.2.4 and the page is rendered by PDFium through the Patagames.Pdf stub (bblanchon.PDFium.Linux);
// the bitmap is encoded with System.Drawing (GDI+ / libgdiplus).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using Patagames.Pdf;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;

namespace Aspose.Pdf
{
    public sealed class RenderingOptions
    {
        public bool InterpolationHighQuality { get; set; }
        /// <summary>
        /// UseFontHinting and SystemFontsNativeRendering are stored but Render never reads them;
        /// only InterpolationHighQuality changes the PDFium flags, whereas Aspose.PDF applies all
        /// three options when it renders.
        /// </summary>
        public bool UseFontHinting { get; set; }
        public bool SystemFontsNativeRendering { get; set; }
    }
}

namespace Aspose.Pdf.Devices
{
    public sealed class Resolution
    {
        public int X { get; set; }
        public int Y { get; set; }
        public Resolution(int value) { X = Y = value; }
    }

    public sealed class Margins
    {
        internal int Left { get; }
        internal int Right { get; }
        internal int Top { get; }
        internal int Bottom { get; }
        public Margins() { }
        public Margins(int left, int right, int top, int bottom) { Left = left; Right = right; Top = top; Bottom = bottom; }
    }

    public enum ColorDepth { Default, Format24bpp, Format8bpp, Format4bpp, Format1bpp }

    public enum CompressionType { LZW, CCITT4, CCITT3, RLE, None }

    public sealed class TiffSettings
    {
        /// <summary>
        /// TiffDevice.Encode never reads Compression, so LZW, CCITT4, CCITT3, RLE and None all give
        /// the same file here, unlike Aspose.PDF, which writes the TIFF with the chosen
        /// compression.
        /// </summary>
        public CompressionType Compression { get; set; } = CompressionType.LZW;
        internal ColorDepth Depth { get; } = ColorDepth.Default;
        /// <summary>
        /// Nothing in the rendering reads these margins, so they add no border to the image here,
        /// unlike Aspose.PDF.
        /// </summary>
        internal Margins Margins { get; } = new Margins();
        public TiffSettings(ColorDepth colorDepth) { Depth = colorDepth; }
        public TiffSettings(CompressionType compressionType, ColorDepth colorDepth, Margins margins) { Compression = compressionType; Depth = colorDepth; Margins = margins ?? new Margins(); }
    }

    /// <summary>Renders one page to a bitmap at a resolution or a pixel size.</summary>
    public abstract class PageDevice
    {
        protected PageDevice(Resolution resolution) { Resolution = resolution ?? new Resolution(150); }
        protected PageDevice(int width, int height) : this(new Resolution(150)) { PixelWidth = width; PixelHeight = height; }

        public Resolution Resolution { get; set; }
        public RenderingOptions RenderingOptions { get; set; } = new RenderingOptions();
        internal int PixelWidth, PixelHeight;
        internal bool Transparent;

        public void Process(Page page, string outputFileName)
        {
            using (var fs = File.Create(outputFileName)) Process(page, fs);
        }

        public void Process(Page page, Stream output)
        {
            using (var bmp = Render(page, Transparent))
                Encode(bmp, output);
        }

        protected abstract void Encode(Bitmap bmp, Stream output);

        /// <summary>The page as PDFium draws it (crop box, with its /Rotate, annotations and form fields), white or transparent behind.</summary>
        internal Bitmap Render(Page page, bool transparent)
        {
            byte[] data = page.Document.Snapshot();
            PdfCommon.Initialize();
            using (var doc = PdfDocument.Load(data, new PdfForms()))
            {
                var pg = doc.Pages[page.Number - 1];
                double wPt = pg.Width, hPt = pg.Height;
                int w = PixelWidth > 0 ? PixelWidth : Math.Max(1, (int)Math.Round(wPt * Resolution.X / 72.0));
                int h = PixelHeight > 0 ? PixelHeight : Math.Max(1, (int)Math.Round(hPt * Resolution.Y / 72.0));
                var flags = RenderFlags.FPDF_ANNOT | RenderFlags.FPDF_LCD_TEXT;
                if (RenderingOptions != null && !RenderingOptions.InterpolationHighQuality) flags |= RenderFlags.FPDF_RENDER_NO_SMOOTHIMAGE;
                using (var pb = new PdfBitmap(w, h, true))
                {
                    pb.FillRect(0, 0, w, h, transparent ? FS_COLOR.Transparent : FS_COLOR.White);
                    pg.Render(pb, 0, 0, w, h, PageRotate.Normal, flags);
                    // Form fields (widgets) through PDFium's form-fill environment.
                    pg.RenderForms(pb, 0, 0, w, h, PageRotate.Normal, flags);
                    var bmp = new Bitmap(pb.Image);
                    float dpiX = PixelWidth > 0 ? (float)(w * 72.0 / wPt) : Resolution.X;
                    float dpiY = PixelHeight > 0 ? (float)(h * 72.0 / hPt) : Resolution.Y;
                    bmp.SetResolution(dpiX, dpiY);
                    return bmp;
                }
            }
        }

        internal static ImageCodecInfo Codec(ImageFormat f) => ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == f.Guid);

        /// <summary>A 24-bit copy without alpha (white behind).</summary>
        internal static Bitmap To24(Bitmap src)
        {
            var b = new Bitmap(src.Width, src.Height, PixelFormat.Format24bppRgb);
            b.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            using (var g = Graphics.FromImage(b)) { g.Clear(System.Drawing.Color.White); g.DrawImageUnscaled(src, 0, 0); }
            return b;
        }
    }

    public sealed class BmpDevice : PageDevice
    {
        public BmpDevice(Resolution resolution) : base(resolution) { }
        protected override void Encode(Bitmap bmp, Stream output)
        {
            using (var b = To24(bmp)) b.Save(output, ImageFormat.Bmp);
        }
    }

    public sealed class PngDevice : PageDevice
    {
        public PngDevice(Resolution resolution) : base(resolution) { }
        public PngDevice(int width, int height) : base(width, height) { }
        public bool TransparentBackground { get => Transparent; set => Transparent = value; }
        protected override void Encode(Bitmap bmp, Stream output) => bmp.Save(output, ImageFormat.Png);
    }

    public sealed class JpegDevice : PageDevice
    {
        readonly int _quality;
        public JpegDevice(Resolution resolution, int quality) : base(resolution) { _quality = quality; }
        protected override void Encode(Bitmap bmp, Stream output)
        {
            var ep = new EncoderParameters(1);
            ep.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, (long)Math.Max(0, Math.Min(100, _quality)));
            using (var b = To24(bmp)) b.Save(output, Codec(ImageFormat.Jpeg), ep);
        }
    }

    public sealed class TiffDevice : PageDevice
    {
        readonly TiffSettings _settings;
        public TiffDevice(Resolution resolution, TiffSettings settings) : base(resolution) { _settings = settings ?? new TiffSettings(ColorDepth.Default); }

        protected override void Encode(Bitmap bmp, Stream output)
        {
            Bitmap img;
            switch (_settings.Depth)
            {
                case ColorDepth.Format1bpp: img = Gray(bmp, true); break;
                case ColorDepth.Format8bpp: img = Gray(bmp, false); break;
                // Format4bpp has no case of its own and falls here, so it is written as 24-bit
                // colour, unlike Aspose.PDF, which gives a 4-bit image.
                default: img = To24(bmp); break;
            }
            // libgdiplus (Mono) writes TIFF with its own compression only, no 1- or 8-bit indexed TIFF
            // and no resolution: the (already reduced) image is written as 24-bit with its resolution.
            using (img)
                StubSupport.TiffWriter.Write(output, new[] { img });
        }

        /// <summary>8-bit grey, or 1-bit black and white (threshold at half grey).</summary>
        static Bitmap Gray(Bitmap src, bool mono)
        {
            int w = src.Width, h = src.Height;
            var fmt = mono ? PixelFormat.Format1bppIndexed : PixelFormat.Format8bppIndexed;
            var dst = new Bitmap(w, h, fmt);
            dst.SetResolution(src.HorizontalResolution, src.VerticalResolution);
            if (!mono)
            {
                var pal = dst.Palette;
                for (int i = 0; i < 256; i++) pal.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                dst.Palette = pal;
            }
            using (var s24 = To24(src))
            {
                var sd = s24.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                var dd = dst.LockBits(new System.Drawing.Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, fmt);
                var row = new byte[sd.Stride];
                var outRow = new byte[dd.Stride];
                for (int y = 0; y < h; y++)
                {
                    System.Runtime.InteropServices.Marshal.Copy(sd.Scan0 + y * sd.Stride, row, 0, sd.Stride);
                    Array.Clear(outRow, 0, outRow.Length);
                    for (int x = 0; x < w; x++)
                    {
                        int lum = (row[3 * x + 2] * 299 + row[3 * x + 1] * 587 + row[3 * x] * 114) / 1000;
                        if (mono) { if (lum >= 128) outRow[x >> 3] |= (byte)(0x80 >> (x & 7)); }
                        else outRow[x] = (byte)lum;
                    }
                    System.Runtime.InteropServices.Marshal.Copy(outRow, 0, dd.Scan0 + y * dd.Stride, dd.Stride);
                }
                s24.UnlockBits(sd);
                dst.UnlockBits(dd);
            }
            return dst;
        }
    }
}
