// Replaces Patagames Pdfium.Net SDK (PdfBitmap of namespace Patagames.Pdf.Net), written from the
// engine's callers, not from the maker's code. Hands on to PDFium's bitmaps (FPDFBitmap_*); Image
// is a System.Drawing.Bitmap over the same pixels (libgdiplus under Mono). PDFium knows 8-bit gray,
// BGR, BGRx and BGRA; 1-bit and palette images are expanded into those.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using Patagames.Pdf.Enums;

namespace Patagames.Pdf.Net
{
    public class PdfBitmap : IDisposable
    {
        const int Gray = 1, BGR = 2, BGRx = 3, BGRA = 4;
        BitmapFormats _format;
        bool _indexed;            // the gray buffer holds palette indices (1- or 8-bit source)
        int[] _palette;
        Bitmap _image;

        public IntPtr Handle { get; private set; }

        internal PdfBitmap(IntPtr handle)
        {
            Handle = handle;
            _format = FromNative(Native.FPDFBitmap_GetFormat(handle));
        }

        public PdfBitmap(int width, int height, bool useAlpha)
        {
            Native.EnsureInit();
            Handle = Native.FPDFBitmap_Create(width, height, useAlpha ? 1 : 0);
            _format = useAlpha ? BitmapFormats.FXDIB_Argb : BitmapFormats.FXDIB_Rgb32;
        }

        public PdfBitmap(int width, int height, bool useAlpha, bool reserved) : this(width, height, useAlpha) { }

        public PdfBitmap(int width, int height, BitmapFormats format) : this(width, height, format, IntPtr.Zero, 0) { }

        /// <summary>A bitmap of the given format; with <paramref name="scan0"/> the pixels are copied from there.</summary>
        public PdfBitmap(int width, int height, BitmapFormats format, IntPtr scan0, int stride)
        {
            Native.EnsureInit();
            _format = format;
            int nf = ToNative(format);
            Handle = Native.FPDFBitmap_CreateEx(width, height, nf, IntPtr.Zero, 0);
            if (nf == Gray)
            {
                _indexed = format == BitmapFormats.FXDIB_1bppRgb || format == BitmapFormats.FXDIB_8bppRgb;
                Native.FPDFBitmap_FillRect(Handle, 0, 0, width, height, 0xFFFFFFFF);
            }
            if (scan0 == IntPtr.Zero) return;
            int dstStride = Stride;
            IntPtr dst = Buffer;
            int bits = (int)format & 0xFF;
            var src = new byte[Math.Abs(stride)];
            var row = new byte[dstStride];
            for (int y = 0; y < height; y++)
            {
                Marshal.Copy(scan0 + y * stride, src, 0, src.Length);
                if (bits == 1)
                {
                    // one bit per pixel: index 0 or 1 (shown as 0/255 until a palette is set)
                    for (int x = 0; x < width; x++)
                        row[x] = (byte)(((src[x >> 3] >> (7 - (x & 7))) & 1) != 0 ? 1 : 0);
                }
                else
                    Array.Copy(src, row, Math.Min(src.Length, dstStride));
                Marshal.Copy(row, 0, dst + y * dstStride, dstStride);
            }
            if (bits == 1) ApplyPalette(new[] { unchecked((int)0xFF000000), -1 });
        }

        static int ToNative(BitmapFormats f)
        {
            switch (f)
            {
                case BitmapFormats.FXDIB_Rgb: return BGR;
                case BitmapFormats.FXDIB_Rgb32: return BGRx;
                case BitmapFormats.FXDIB_Argb:
                case BitmapFormats.FXDIB_Rgba: return BGRA;
                default: return Gray;
            }
        }

        static BitmapFormats FromNative(int f)
        {
            switch (f)
            {
                case Gray: return BitmapFormats.FXDIB_8bppMask;
                case BGR: return BitmapFormats.FXDIB_Rgb;
                case BGRx: return BitmapFormats.FXDIB_Rgb32;
                case BGRA: return BitmapFormats.FXDIB_Argb;
                default: return BitmapFormats.FXDIB_Invalid;
            }
        }

        public int Width => Native.FPDFBitmap_GetWidth(Handle);
        public int Height => Native.FPDFBitmap_GetHeight(Handle);
        public int Stride => Native.FPDFBitmap_GetStride(Handle);
        public IntPtr Buffer => Native.FPDFBitmap_GetBuffer(Handle);
        public BitmapFormats Format => _format;

        /// <summary>ARGB palette of an indexed bitmap; setting it turns the pixels into BGRx colours.</summary>
        public int[] Palette
        {
            get => _palette;
            set { _palette = value; if (_indexed && value != null) ApplyPalette(value); }
        }

        void ApplyPalette(int[] pal)
        {
            int w = Width, h = Height, srcStride = Stride;
            IntPtr nb = Native.FPDFBitmap_CreateEx(w, h, BGRx, IntPtr.Zero, 0);
            int dstStride = Native.FPDFBitmap_GetStride(nb);
            IntPtr src = Buffer, dst = Native.FPDFBitmap_GetBuffer(nb);
            var s = new byte[srcStride];
            var d = new byte[dstStride];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(src + y * srcStride, s, 0, srcStride);
                for (int x = 0; x < w; x++)
                {
                    int c = s[x] < pal.Length ? pal[s[x]] : -1;
                    d[x * 4] = (byte)c; d[x * 4 + 1] = (byte)(c >> 8); d[x * 4 + 2] = (byte)(c >> 16); d[x * 4 + 3] = 255;
                }
                Marshal.Copy(d, 0, dst + y * dstStride, dstStride);
            }
            _image?.Dispose(); _image = null;
            Native.FPDFBitmap_Destroy(Handle);
            Handle = nb;
            _indexed = false;
            _format = BitmapFormats.FXDIB_Rgb32;
        }

        public void FillRect(int left, int top, int width, int height, FS_COLOR color)
        {
            Native.FPDFBitmap_FillRect(Handle, left, top, width, height, color.ToArgb());
            Changed();
        }

        /// <summary>A GDI+ bitmap over this bitmap's pixels (valid while this object lives).</summary>
        public Image Image
        {
            get
            {
                if (_image != null) return _image;
                switch (Native.FPDFBitmap_GetFormat(Handle))
                {
                    case BGR: _image = CopyOf24bpp(); break;
                    case BGRx: _image = new Bitmap(Width, Height, Stride, PixelFormat.Format32bppRgb, Buffer); break;
                    case BGRA: _image = new Bitmap(Width, Height, Stride, PixelFormat.Format32bppArgb, Buffer); break;
                    default:
                        _image = new Bitmap(Width, Height, Stride, PixelFormat.Format8bppIndexed, Buffer);
                        var pal = _image.Palette;
                        for (int i = 0; i < 256; i++) pal.Entries[i] = Color.FromArgb(i, i, i);
                        _image.Palette = pal;
                        break;
                }
                return _image;
            }
        }

        /// <summary>
        /// libgdiplus does not keep a 24-bit GDI+ bitmap over foreign memory as it is (saving and
        /// drawing it go wrong), so a 24-bit bitmap gets a copy, refreshed after each render or fill.
        /// </summary>
        Bitmap CopyOf24bpp()
        {
            int w = Width, h = Height, stride = Stride;
            var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            var data = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
            var row = new byte[w * 3];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(Buffer + y * stride, row, 0, row.Length);
                Marshal.Copy(row, 0, data.Scan0 + y * data.Stride, row.Length);
            }
            bmp.UnlockBits(data);
            return bmp;
        }

        internal void Changed()
        {
            if (_image != null && Native.FPDFBitmap_GetFormat(Handle) == BGR) { _image.Dispose(); _image = null; }
        }

        /// <summary>A copy in another layout (gray, BGR, BGRx or BGRA).</summary>
        public PdfBitmap Convert(BitmapFormats format)
        {
            int w = Width, h = Height;
            var result = new PdfBitmap(w, h, format);
            int sf = Native.FPDFBitmap_GetFormat(Handle), df = Native.FPDFBitmap_GetFormat(result.Handle);
            int sb = sf == Gray ? 1 : sf == BGR ? 3 : 4, db = df == Gray ? 1 : df == BGR ? 3 : 4;
            int ss = Stride, ds = result.Stride;
            var s = new byte[ss];
            var d = new byte[ds];
            for (int y = 0; y < h; y++)
            {
                Marshal.Copy(Buffer + y * ss, s, 0, ss);
                for (int x = 0; x < w; x++)
                {
                    byte b, g, r, a = 255;
                    if (sb == 1) b = g = r = s[x];
                    else { b = s[x * sb]; g = s[x * sb + 1]; r = s[x * sb + 2]; if (sf == BGRA) a = s[x * sb + 3]; }
                    if (db == 1) d[x] = (byte)((r * 299 + g * 587 + b * 114) / 1000);
                    else { d[x * db] = b; d[x * db + 1] = g; d[x * db + 2] = r; if (db == 4) d[x * db + 3] = a; }
                }
                Marshal.Copy(d, 0, result.Buffer + y * ds, ds);
            }
            return result;
        }

        public void Dispose()
        {
            _image?.Dispose(); _image = null;
            if (Handle != IntPtr.Zero) Native.FPDFBitmap_Destroy(Handle);
            Handle = IntPtr.Zero;
        }
    }
}
