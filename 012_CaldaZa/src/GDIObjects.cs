using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

namespace CaldaZa
{
    /// <summary>
    /// A raster page image (PNG, BMP, TIFF ...) held in a stream; GetImage gives a bitmap the
    /// caller owns. The stream stays the caller's.
    /// </summary>
    public class CBitmapObject : IDisposable
    {
        Stream m_Stream;

        public CBitmapObject(Stream stream)
        {
            m_Stream = stream;
        }

        /// <summary>The image as a bitmap, or null when the stream holds none.</summary>
        public Bitmap GetImage()
        {
            if (m_Stream == null)
                return null;
            try
            {
                m_Stream.Position = 0;
                using (var img = Image.FromStream(m_Stream))
                    return new Bitmap(img);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            m_Stream = null;
        }
    }

    /// <summary>
    /// A vector page image (EMF/WMF) held in a stream; GetImage gives a metafile the caller
    /// owns. The stream stays the caller's.
    /// </summary>
    public class CMetaFileObject : IDisposable
    {
        Stream m_Stream;

        public CMetaFileObject(Stream stream)
        {
            m_Stream = stream;
        }

        /// <summary>The image as a metafile, or null when the stream holds none.</summary>
        public Metafile GetImage()
        {
            if (m_Stream == null)
                return null;
            try
            {
                // The metafile reads its data from a copy, so it does not depend on the stream.
                var copy = new MemoryStream();
                m_Stream.Position = 0;
                m_Stream.CopyTo(copy);
                copy.Position = 0;
                return new Metafile(copy);
            }
            catch (Exception)
            {
                return null;
            }
        }

        public void Dispose()
        {
            m_Stream = null;
        }
    }
}
