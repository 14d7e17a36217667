using System;
using System.Runtime.InteropServices;
using Utils;
using Utils.Gfx;

namespace CaldaZa
{
    /// <summary>
    /// Pixels held elsewhere (a PDFium bitmap's buffer): the filters change them in place. Only
    /// 8-bit samples in B, G, R(, A) order are handled; the bytes per pixel follow from the
    /// stride, so a 3-byte buffer is read as 3 bytes a pixel whatever the type says.
    /// </summary>
    public class CorePixmap
    {
        public IntPtr Scan0 { get; private set; }
        public PixelType PixelType { get; private set; }
        public int Width { get; private set; }
        public int Height { get; private set; }
        public int Stride { get; private set; }
        public RGBA32[] Palette { get; private set; }

        public CorePixmap(IntPtr scan0, PixelType pt, int width, int height, int stride, RGBA32[] palette)
        {
            Scan0 = scan0;
            PixelType = pt;
            Width = width;
            Height = height;
            Stride = stride;
            Palette = palette;
        }

        internal int BytesPerPixel
        {
            get { return Width > 0 ? Math.Min(4, Math.Abs(Stride) / Width) : 0; }
        }
    }

    /// <summary>Image filters that clean page images before OCR.</summary>
    public class Filters
    {
        public enum NoiseReductionType
        {
            /// <summary>3x3 median of each colour channel.</summary>
            Median,
            /// <summary>
            /// The median, then a gamma that brings the image's mean brightness nearer to the
            /// middle (the gamma is kept within 0.7..1.4).
            /// </summary>
            MedianPlusRelativeGamma
        }

        public RC NoiseReduction(CorePixmap pixmap, NoiseReductionType type)
        {
            if (pixmap == null || pixmap.Scan0 == IntPtr.Zero || pixmap.Width < 1 || pixmap.Height < 1 || pixmap.BytesPerPixel < 3)
                return RC.cINVALIDPARAMETER;
            try
            {
                int w = pixmap.Width, h = pixmap.Height, stride = Math.Abs(pixmap.Stride), bpp = pixmap.BytesPerPixel;
                byte[] src = new byte[stride * h];
                Marshal.Copy(pixmap.Scan0, src, 0, src.Length);
                byte[] dst = (byte[])src.Clone();
                var window = new byte[9];
                for (int y = 0; y < h; y++)
                {
                    for (int x = 0; x < w; x++)
                    {
                        for (int c = 0; c < 3; c++)
                        {
                            int n = 0;
                            for (int dy = -1; dy <= 1; dy++)
                            {
                                int yy = Math.Min(h - 1, Math.Max(0, y + dy));
                                for (int dx = -1; dx <= 1; dx++)
                                {
                                    int xx = Math.Min(w - 1, Math.Max(0, x + dx));
                                    window[n++] = src[yy * stride + xx * bpp + c];
                                }
                            }
                            Array.Sort(window);
                            dst[y * stride + x * bpp + c] = window[4];
                        }
                    }
                }

                if (type == NoiseReductionType.MedianPlusRelativeGamma)
                    ApplyRelativeGamma(dst, w, h, stride, bpp);

                Marshal.Copy(dst, 0, pixmap.Scan0, dst.Length);
                return RC.cSUCCESS;
            }
            catch (Exception)
            {
                return RC.cEXCEPTION;
            }
        }

        static void ApplyRelativeGamma(byte[] pixels, int w, int h, int stride, int bpp)
        {
            double sum = 0;
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * bpp;
                    sum += 0.114 * pixels[i] + 0.587 * pixels[i + 1] + 0.299 * pixels[i + 2];
                }
            double mean = sum / ((double)w * h) / 255;
            if (mean <= 0 || mean >= 1)
                return;
            double gamma = Math.Max(0.7, Math.Min(1.4, Math.Log(0.5) / Math.Log(mean)));
            var lut = new byte[256];
            for (int v = 0; v < 256; v++)
                lut[v] = (byte)Math.Round(255 * Math.Pow(v / 255.0, gamma));
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int i = y * stride + x * bpp;
                    pixels[i] = lut[pixels[i]];
                    pixels[i + 1] = lut[pixels[i + 1]];
                    pixels[i + 2] = lut[pixels[i + 2]];
                }
        }
    }
}
