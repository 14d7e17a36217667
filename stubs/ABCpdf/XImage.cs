// Replaces ABCpdf 10's XImage, written from the engine's callers, not from the maker's code. The image
// file or stream is read with System.Drawing (frames of multi-page TIFF and GIF files, resolution).
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace WebSupergoo.ABCpdf10
{
    public class XImage : IDisposable
    {
        Image _image;
        int _frame = 1;

        public void SetFile(string path) => SetData(File.ReadAllBytes(path));

        public void SetStream(Stream stream)
        {
            var ms = new MemoryStream(); stream.CopyTo(ms); SetData(ms.ToArray());
        }

        void SetData(byte[] data)
        {
            _image?.Dispose();
            _image = Image.FromStream(new MemoryStream(data));
            _frame = 1;
        }

        Image Img => _image ?? throw new InvalidOperationException("No image set.");

        public int FrameCount
        {
            get { try { return Math.Max(1, Img.GetFrameCount(FrameDimension.Page)); } catch { return 1; } }
        }

        /// <summary>The current frame, from 1.</summary>
        public int Frame
        {
            get => _frame;
            set { _frame = value; try { Img.SelectActiveFrame(FrameDimension.Page, value - 1); } catch (Exception) { if (value != 1) throw; } }
        }

        public int Width => Img.Width;
        public int Height => Img.Height;
        public double HRes => Img.HorizontalResolution > 0 ? Img.HorizontalResolution : 72;
        public double VRes => Img.VerticalResolution > 0 ? Img.VerticalResolution : 72;

        internal byte[] FramePng()
        {
            using (var bmp = new Bitmap(Img))
            using (var ms = new MemoryStream())
            {
                bmp.Save(ms, ImageFormat.Png);
                return ms.ToArray();
            }
        }

        public void Dispose() { _image?.Dispose(); _image = null; }
    }
}
