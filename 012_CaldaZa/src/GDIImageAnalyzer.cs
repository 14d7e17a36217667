/*
 * Decides whether a page of a multi-frame image is colour and whether it is not blank. It selects
 * the requested frame, then either answers directly from the pixel format and palette or checks a
 * small thumbnail with GDICommon's pixel scans. CBitmapData pairs a Bitmap with a file extension
 * and disposes the bitmap.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;

namespace CaldaZa
{
    class GDIImageAnalyzer
    {
        /// <summary>
        /// nPage is 1-based. bIsColor is set only on success, so after an exception it keeps the
        /// caller's value and the exception return code is returned.
        /// </summary>
        public static Utils.RC IsPageColor(   Image gdiImg, string sFile, string sFileExt, int nPage,
                                              string sLogFilePath, ref bool bIsColor,
                                              decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold	)
        {
            const Utils.RC RC_IS_COLOR_PAGE_EXCEPTION = (Utils.RC)0x55457272;

            try
            {
                // Thumbnails may work incorrectly for many-page images, so we have to specify a page number not using thumbnails
                gdiImg.SelectActiveFrame(GDIImageHelper.GetFrameDimensionID(sFileExt), nPage - 1);

                switch (gdiImg.PixelFormat)
                {
                    // 16bpp greyscale cannot hold colour, so it is reported as not colour without
                    // scanning pixels.
                    case PixelFormat.Format16bppGrayScale:
                        {
                            bIsColor = false;
                            return (Utils.RC.OK);
                        }
                    case PixelFormat.Format8bppIndexed:
                    case PixelFormat.Format4bppIndexed:
                    case PixelFormat.Format1bppIndexed:
                    case PixelFormat.Indexed:
                        {
                            // For indexed formats the palette alone decides. Any entry with
                            // unequal channels makes the page colour, whether or not a pixel uses
                            // it. A null palette falls through to the thumbnail scan.
                            var pallette = gdiImg.Palette;
                            if (pallette != null)
                            {
                                foreach (var clr in pallette.Entries)
                                {
                                    if ((clr.R != clr.B) || (clr.B != clr.G))
                                    {
                                        bIsColor = true;
                                        return (Utils.RC.OK);
                                    }
                                }
                                bIsColor = false;
                                return (Utils.RC.OK);
                            }
                            break;
                        }

                } // of switch

                {
                    // The thumbnail is always 104x104 whatever the page's aspect ratio, which
                    // keeps the scan cost fixed. The thumbnail is disposed after the check.
                    using (Bitmap bmp = ((Bitmap)gdiImg.GetThumbnailImage(104, 104, null, IntPtr.Zero)).WithWindowsDpi())
                    {
						bIsColor = GDICommon.IsColorBitmap(bmp, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
                    }
                }

                return(Utils.RC.OK);
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "CGDIImageHelper.IsPageColor('" + sFile + "') throws an exception: '" + e.Message + "'");
            }

            return(RC_IS_COLOR_PAGE_EXCEPTION);
        }

        /// <summary>
        /// Any exception is caught and yields false, the same answer as an empty page.
        /// </summary>
        public static bool IsPageNotEmpty(Image gdiImg, int nPage, FrameDimension fdID,
                                          decimal minEmptyPagePixelsQtyPercentThreshold, decimal minColorChannelsDifferencePercentThresold)
        {
            bool bRes = false;

            try
            {
                gdiImg.SelectActiveFrame(fdID, nPage - 1);

                // The thumbnail is sized as if the page were rendered at 30 dpi. A 2480x3508 page
                // at 300 dpi gives a scale of 10 and a 248x351 thumbnail. A reported resolution of
                // 0 is replaced by 92 to avoid dividing by zero.
                int dpi = 30;

                float ImgHorResolution = gdiImg.HorizontalResolution;
                float ImgVertResolution = gdiImg.VerticalResolution;

                if (0 == ImgHorResolution) ImgHorResolution = 92.0f;
                if (0 == ImgVertResolution) ImgVertResolution = 92.0f;

                decimal dCoefX = (decimal)(ImgHorResolution / dpi);
                decimal dCoefY = (decimal)(ImgVertResolution / dpi);

                decimal dImgW = (decimal)gdiImg.Width / dCoefX;
                decimal dImgH = (decimal)gdiImg.Height / dCoefY;

                using (Bitmap bmp = ((Bitmap)gdiImg.GetThumbnailImage((int) Math.Round(dImgW), (int) Math.Round(dImgH), null, (System.IntPtr)0)).WithWindowsDpi())
                {
                    bRes = GDICommon.IsNotEmptyBitmap(bmp, minEmptyPagePixelsQtyPercentThreshold, minColorChannelsDifferencePercentThresold);
                }
            }
            catch (Exception)
            {
            }

            return (bRes);
        }
        
    }

    /// <summary>
    /// When the image is already a Bitmap, that same object is stored, and Dispose disposes the
    /// caller's image. Otherwise a new Bitmap copy is made, and this object owns it.
    /// </summary>
    class CBitmapData : IDisposable
    {
        public Bitmap bmpImage;
        public string sFileExt;

        public CBitmapData(Image image, string ext)
        {
            Bitmap bmp = image as Bitmap;
            if (bmp != null)
            {
                bmpImage = bmp;
            }
            else
            {
                bmpImage = new Bitmap(image);
            }

            sFileExt = ext;
        }

        public void Dispose()
        {
            if (bmpImage != null)
                bmpImage.Dispose();

            bmpImage = null;
        }
    };
}
