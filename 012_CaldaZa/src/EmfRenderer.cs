/*
 * Draws an enhanced metafile onto a GDI+ Graphics as vector output by handing it to GDI through
 * native handles. DrawEmfAsVector loads the file, borrows the device context of the Graphics,
 * plays the metafile into the target rectangle, then releases the context and deletes the metafile
 * handle.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace CaldaZa
{
    internal class EmfRenderer
    {
        /// <summary>
        /// Matches the Win32 RECT layout of four sequential ints. Right and Bottom come from
        /// Rectangle, so X 10 with Width 100 gives Right 110.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            public RECT(Rectangle rect)
            {
                Left = rect.Left;
                Top = rect.Top;
                Right = rect.Right;
                Bottom = rect.Bottom;
            }
        }

        [DllImport("gdi32.dll")]
        private static extern bool PlayEnhMetaFile(IntPtr hdc, IntPtr hemf, ref RECT lpRect);

        [DllImport("gdi32.dll")]
        private static extern IntPtr GetEnhMetaFile(string lpszMetafile);

        [DllImport("gdi32.dll")]
        private static extern bool DeleteEnhMetaFile(IntPtr hemf);

        public static Utils.RC DrawEmfAsVector(Graphics graphics, string emfFilePath, Rectangle targetBounds, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, $"EmfRenderer.DrawEmfAsVector() entry point");
            IntPtr hEmf = GetEnhMetaFile(emfFilePath);
            // A file that cannot be loaded fails before GetHdc, so nothing needs releasing on this
            // path.
            if (hEmf == IntPtr.Zero)
            {
                return Utils.RC.eCantReadFile;
            }

            RECT rect = new RECT(targetBounds);

            // Get graphics context handle
            IntPtr hdc = graphics.GetHdc();

            try
            {
                // Play the EMF into the target graphics object
                PlayEnhMetaFile(hdc, hEmf, ref rect);
                return Utils.RC.eSuccess;
            }
            finally
            {
                // Clean up
                graphics.ReleaseHdc(hdc);
                // The Graphics must not be drawn on while its HDC is borrowed, so it is released
                // in finally, followed by the metafile handle, even if playback throws.
                DeleteEnhMetaFile(hEmf);
            }
        }
    }
}
