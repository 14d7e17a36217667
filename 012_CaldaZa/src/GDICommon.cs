/*
 * Measures page images with GDI+: whether a bitmap holds enough coloured pixels, whether it holds
 * enough non-white pixels, and the bounding box of its non-white content in pixels, inches or
 * 72-per-inch points. All three scans follow the same path. A bitmap that is not already 24bpp or
 * 32bpp RGB is first redrawn into a temporary 24bpp copy. The bits are locked read-only through a
 * disposable holder, and rows are copied out one at a time. Each pixel then goes through a
 * symmetric per-channel test. The colour and emptiness scans stop as soon as their pixel count
 * passes the threshold.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace CaldaZa
{
    class GDICommon
    {
        #region GDI+ helper functions

        /// <summary>
        /// Keeps a locked bitmap paired with its lock data so that a using block unlocks it.
        /// Dispose clears the data after unlocking, so a second Dispose does nothing.
        /// </summary>
        private class BitmapDataHolder : IDisposable
        {
            private BitmapData m_BitmapData;
            private Bitmap m_bmp;

            public BitmapDataHolder(Bitmap bmp, BitmapData bd)
            {
                m_bmp = bmp;
                m_BitmapData = bd;
            }

            public void Dispose()
            {
                if (m_BitmapData == null || m_bmp == null)
                    return;

                m_bmp.UnlockBits(m_BitmapData);
                m_BitmapData = null;
            }

            public BitmapData GetBitmapData()
            {
                return (m_BitmapData);
            }
        }

        /// <summary>
        /// Locks the whole bitmap read-only in its own pixel format, but only for 24bpp and 32bpp
        /// RGB. Any other format returns null, which is why callers first convert with
        /// BitmapToRGB24 when IsNeedToConvertCS says so.
        /// </summary>
        static BitmapDataHolder GetBitmapData(Bitmap bmp)
        {
            if (bmp == null)
                return (null);

            BitmapData bd;

            switch (bmp.PixelFormat)
            {
                case PixelFormat.Format24bppRgb:
                case PixelFormat.Format32bppRgb:
                    bd = new BitmapData();
                    bmp.LockBits(new Rectangle(new Point(0, 0), new Size(bmp.Width, bmp.Height)), ImageLockMode.ReadOnly, bmp.PixelFormat, bd);
                    return new BitmapDataHolder(bmp, bd);
            }

            return (null);
        }

        /// <summary>
        /// Copying the source resolution before DrawImage(bmp, 0, 0) makes GDI+ draw at a 1:1 pixel
        /// scale, so the copy has the same pixel size and content, with any alpha flattened away.
        /// </summary>
        static public Bitmap BitmapToRGB24(Bitmap bmp)
        {
            if (bmp == null)
                return(null);

            // The caller owns the returned bitmap and must dispose it.
            Bitmap bmpDest = new Bitmap(bmp.Width, bmp.Height, PixelFormat.Format24bppRgb);
            bmpDest.SetResolution(bmp.HorizontalResolution, bmp.VerticalResolution);

            using (Graphics g = Graphics.FromImage(bmpDest))
            {
                g.DrawImage(bmp, 0, 0);
            }

            return (bmpDest);
        }

        static public Bitmap ConvertToGrayscale(Bitmap original)
        {
            Bitmap newBitmap = null;
            if (original == null)
                return (null);
            
            //create a blank bitmap the same size as original
            newBitmap = new Bitmap(original.Width, original.Height);
            newBitmap.SetResolution(original.HorizontalResolution, original.VerticalResolution);
            
            // GDI+ multiplies row vectors, so each row holds one source channel's weights. Every
            // output channel becomes 0.299R + 0.587G + 0.114B. For example, pure red (255,0,0)
            // becomes about (76,76,76).
            ColorMatrix colorMatrix = new ColorMatrix(
                   new float[][]
                   {
                    new float[]{0.299f, 0.299f, 0.299f, 0, 0},
                    new float[]{0.587f, 0.587f, 0.587f, 0, 0},
                    new float[]{0.114f, 0.114f, 0.114f, 0, 0},
                    new float[]{      0,       0,       0, 1, 0},
                    new float[]{      0,       0,       0, 0, 1}
                   });

            //create some image attributes
            using (ImageAttributes attributes = new ImageAttributes())
            {
                //set the color matrix attribute
                attributes.SetColorMatrix(colorMatrix);

                //draw the original image on the new image
                //using the grayscale color matrix
                using (Graphics g = Graphics.FromImage(newBitmap))
                {
                    g.DrawImage(original, new Rectangle(0, 0, original.Width, original.Height),
                               0, 0, original.Width, original.Height, GraphicsUnit.Pixel, attributes);
                }
            }

            return(newBitmap);
        }

        /// <summary>
        /// Stretches the whole source into a new dstWidth by dstHeight bitmap. Graphics.FromImage
        /// throws for indexed formats, so dstPF must not be one of them.
        /// </summary>
        static public Bitmap ScaleBitmap(Bitmap srcBmp, PixelFormat dstPF, int dstWidth, int dstHeight)
        {
            if (srcBmp == null)
                return(null);

            Bitmap resultBitmap = new Bitmap(dstWidth, dstHeight, dstPF);
            resultBitmap.SetResolution(srcBmp.HorizontalResolution, srcBmp.VerticalResolution);

            using (Graphics g = Graphics.FromImage(resultBitmap))
            {
                g.DrawImage(srcBmp, 0, 0, dstWidth, dstHeight);
            }

            return(resultBitmap);
        }

        /// <summary>
        /// True for every format GetBitmapData cannot lock. This includes 32bpp ARGB, which is
        /// therefore converted to 24bpp before scanning.
        /// </summary>
        static private bool IsNeedToConvertCS(Bitmap bmp)
        {
            if (bmp == null)
                return(false);

            return (bmp.PixelFormat != PixelFormat.Format24bppRgb && bmp.PixelFormat != PixelFormat.Format32bppRgb);
        }

        /// <summary>
        /// Both thresholds are percentages. On a 104x104 image (10816 pixels) with 1%,
        /// Math.Round(108.16) gives 108, so at least 109 colour pixels are needed. Math.Round on
        /// decimal rounds midpoints to even.
        /// </summary>
        static public bool IsColorBitmap(Bitmap bmp, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
        {
            if (bmp == null)
                return(false);

            Rectangle rect = new Rectangle(new Point(0, 0), new Size(bmp.Width, bmp.Height));
            long qtyOfPagePixels = bmp.Width * bmp.Height;
            long imageColorPixelsQtyThreshold = (long)Math.Round(minColorPixelsQtyPercentThresold * qtyOfPagePixels / 100);
            long colorPixelsQty = 0;

            // The converted copy exists only for the scan and is disposed with the using block.
            // When no conversion is needed it is null and the caller's bitmap is scanned directly.
            using (Bitmap convertedBmp = IsNeedToConvertCS(bmp) ? BitmapToRGB24(bmp) : null)
            {
                Bitmap workBmp = (convertedBmp == null) ? bmp : convertedBmp;

                using (BitmapDataHolder bdh = GetBitmapData(workBmp))
                {
                    if (bdh == null)
                        return(false);
                    BitmapData bd = bdh.GetBitmapData();

                    // One row buffer is reused for every row. Each row is copied from Scan0 plus y
                    // times Stride, which skips any padding at the end of the row.
                    byte[] line = new byte[bd.Stride + 1];

                    for (int y = 0; y < workBmp.Height; y++)
                    {
                        int DestY = y * bd.Stride;
                        Marshal.Copy(bd.Scan0 + DestY, line, 0, bd.Stride);

                        for (int x = 0; x < workBmp.Width; x++)
                        {
                            byte b = 0, g = 0, r = 0;
                            switch (workBmp.PixelFormat)
                            {
                                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                                    b = line[x * 3];
                                    g = line[x * 3 + 1];
                                    r = line[x * 3 + 2];
                                    break;

                                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                                    r = line[x * 4];
                                    g = line[x * 4 + 1];
                                    b = line[x * 4 + 2];
                                    break;
                            }

                            // The colour test treats all three channels alike. Because of that,
                            // the order in which the bytes are assigned to b, g and r does not
                            // change its answer.
                            if (IsColorPixel(b, g, r, minColorChannelsDifferencePercentThresold))
                            {
                                colorPixelsQty++;
                                // Stops the row early once the count passes the threshold. The
                                // check after the row then ends the outer loop as well.
                                if (colorPixelsQty > imageColorPixelsQtyThreshold)
                                    break;
                            }
                        }

                        if (colorPixelsQty > imageColorPixelsQtyThreshold)
                            break;
                    }
                }
            }

            return (colorPixelsQty > imageColorPixelsQtyThreshold);
        }

        /// <summary>
        /// A pixel counts as coloured when any two channels differ by more than the percentage of
        /// 255. With 10% the limit is 25.5, so (200,170,180) is coloured because |200-170| = 30,
        /// while (128,130,125) is not.
        /// </summary>
        static private bool IsColorPixel(decimal r, decimal g, decimal b, decimal minColorChannelsDifferencePercentThresold)
        {
            decimal differenceAbsoluteThresold = 255 * minColorChannelsDifferencePercentThresold / 100;

            if (Math.Abs(r - g) > differenceAbsoluteThresold ||
                Math.Abs(r - b) > differenceAbsoluteThresold ||
                Math.Abs(g - b) > differenceAbsoluteThresold)
                return(true);

            return(false);
        }

        /// <summary>
        /// A pixel counts as not empty when any channel is further from white (255) than the
        /// percentage of 255. With 10% the limit is 25.5, so (240,240,240) is empty and
        /// (200,255,255) is not.
        /// </summary>
        static private bool IsNotEmptyPixel(decimal r, decimal g, decimal b, decimal minColorChannelsDifferencePercentThresold)
        {
            decimal differenceAbsoluteThresold = 255 * minColorChannelsDifferencePercentThresold / 100;

            if (Math.Abs(255 - r) > differenceAbsoluteThresold ||
                Math.Abs(255 - g) > differenceAbsoluteThresold ||
                Math.Abs(255 - b) > differenceAbsoluteThresold)
                return(true);

            return(false);
        }

        /// <summary>
        /// Same counting scheme as IsColorBitmap, but it counts non-white pixels against
        /// minEmptyPagePixelsQtyPercentThreshold. The result is true only when the count strictly
        /// exceeds the rounded threshold.
        /// </summary>
        static public bool IsNotEmptyBitmap(Bitmap bmp, decimal minEmptyPagePixelsQtyPercentThreshold, decimal minColorChannelsDifferencePercentThresold)
        {
            if (bmp == null)
                return(false);

            Rectangle rect = new Rectangle(new Point(0, 0), new Size(bmp.Width, bmp.Height));
            long qtyOfPagePixels = bmp.Width * bmp.Height;
            long emptyPagePixelsQtyThreshold = (long)Math.Round(minEmptyPagePixelsQtyPercentThreshold * qtyOfPagePixels / 100);
            long notEmptyPixelsQty = 0;

            using (Bitmap convertedBmp = IsNeedToConvertCS(bmp) ? BitmapToRGB24(bmp) : null)
            {
                Bitmap workBmp = (convertedBmp == null) ? bmp : convertedBmp;

                using (BitmapDataHolder bdh = GetBitmapData(workBmp))
                {
                    if (bdh == null)
                        return(false);
                
                    BitmapData bd = bdh.GetBitmapData();

                    byte[] line = new byte[bd.Stride + 1];

                    for (int y = 0; y < workBmp.Height; y++)
                    {
                        int DestY = y * bd.Stride;
                        Marshal.Copy(bd.Scan0 + DestY, line, 0, bd.Stride);

                        for (int x = 0; x < workBmp.Width; x++)
                        {
                            byte b = 0, g = 0, r = 0;
                            switch (workBmp.PixelFormat)
                            {
                                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                                    b = line[x * 3];
                                    g = line[x * 3 + 1];
                                    r = line[x * 3 + 2];
                                    break;

                                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                                    r = line[x * 4];
                                    g = line[x * 4 + 1];
                                    b = line[x * 4 + 2];
                                    break;
                            }

                            if (IsNotEmptyPixel(b, g, r, minColorChannelsDifferencePercentThresold))
                            {
                                notEmptyPixelsQty++;
                                if (notEmptyPixelsQty > emptyPagePixelsQtyThreshold)
                                    break;
                            }
                        }

                        if (notEmptyPixelsQty > emptyPagePixelsQtyThreshold)
                            break;
                    }
                }
            }

            return (notEmptyPixelsQty > emptyPagePixelsQtyThreshold);
        }

        /// <summary>
        /// Finds the smallest box around the non-white pixels and returns it in rcRect in the
        /// requested units. Unlike the other scans, it visits every pixel with no early exit. A
        /// null bitmap returns an error with rcRect left untouched. After that point rcRect is
        /// reset to empty, so later failures return an empty rectangle.
        /// </summary>
        public static Utils.RC GetCropRectByContent(Bitmap bmp, decimal minColorChannelsDifferencePercentThresold, ITaskProc.EUnitMeasure units, ref RectangleF rcRect)
        {
            // Return codes for this method's failures, passed back to the caller in place of
            // Utils.RC.OK.
            const Utils.RC RC_GET_CR_BY_CONTENT_NOT_ABLE_TO_DETERMINE_IMAGE_TYPE = (Utils.RC)0x42616444;
            const Utils.RC RC_GET_CR_BY_CONTENT_INVALID_RECTANGLE = (Utils.RC)0x42724E66;
            const Utils.RC RC_GET_CR_BY_CONTENT_UNEXPECTED_RESOLUTION_UNITS_OF_MEASURE = (Utils.RC)0x556E7346;

            if (bmp == null)
                return(RC_GET_CR_BY_CONTENT_NOT_ABLE_TO_DETERMINE_IMAGE_TYPE);

            rcRect = new RectangleF();

            // The bounds start inverted: left at Width, right at 0, top at Height, bottom at 0.
            // With no content pixel, the width becomes 0 minus Width and the rectangle is
            // rejected.
            int nLeftX = bmp.Width, nRightX = 0;
            int nLowestY = 0, nTopmostY = bmp.Height;

            // The resolutions are only used for inch and point conversion, but they are read
            // before the scan.
            int hResolution = Common.DPItoValidValue((decimal)bmp.HorizontalResolution);
            int vResolution = Common.DPItoValidValue((decimal)bmp.VerticalResolution);

            Rectangle IntRect;

            using (Bitmap convertedBmp = IsNeedToConvertCS(bmp) ? BitmapToRGB24(bmp) : null)
            {
                Bitmap workBmp = (convertedBmp == null) ? bmp : convertedBmp;

                using (BitmapDataHolder bdh = GetBitmapData(workBmp))
                {
                    if (bdh == null)
                        return (RC_GET_CR_BY_CONTENT_NOT_ABLE_TO_DETERMINE_IMAGE_TYPE);

                    BitmapData bd = bdh.GetBitmapData();

                    byte[] line = new byte[bd.Stride + 1];

                    for (int y = 0; y < workBmp.Height; y++)
                    {
                        int DestY = y * bd.Stride;
                        Marshal.Copy(bd.Scan0 + DestY, line, 0, bd.Stride);

                        for (int x = 0; x < workBmp.Width; x++)
                        {
                            byte b = 0, g = 0, r = 0;
                            switch (workBmp.PixelFormat)
                            {
                                case System.Drawing.Imaging.PixelFormat.Format24bppRgb:
                                    b = line[x * 3];
                                    g = line[x * 3 + 1];
                                    r = line[x * 3 + 2];
                                    break;

                                case System.Drawing.Imaging.PixelFormat.Format32bppRgb:
                                    r = line[x * 4];
                                    g = line[x * 4 + 1];
                                    b = line[ x * 4 + 2];
                                    break;
                            }

                            // Not empty pixel
                            if (IsNotEmptyPixel(b, g, r, minColorChannelsDifferencePercentThresold))
                            {
                                nLeftX = Math.Min(nLeftX, x);
                                nRightX = Math.Max(nRightX, x);
                                nLowestY = Math.Max(nLowestY, y);
                                nTopmostY = Math.Min(nTopmostY, y);
                            }
                        }
                    }
                }
            }

            // Width and height are the differences between extreme coordinates. Content spanning x
            // 10..49 and y 5..24 gives the rectangle (10, 5, 39, 19). Content that is one column
            // or one row thick gives 0 and is reported as invalid.
            IntRect = new Rectangle(nLeftX, nTopmostY, nRightX - nLeftX, nLowestY - nTopmostY);

            if ((IntRect.Width <= 0) || (IntRect.Height <= 0))
            {
                return (RC_GET_CR_BY_CONTENT_INVALID_RECTANGLE);
            }

            switch (units)
            {
                case ITaskProc.EUnitMeasure.pixels:
                    rcRect = new RectangleF(IntRect.X, IntRect.Y, IntRect.Width, IntRect.Height);
                    break;
                case ITaskProc.EUnitMeasure.inches:
                    // Each X value and width is converted with the horizontal resolution, and each
                    // Y value and height with the vertical one.
                    rcRect = new RectangleF((float)Common.Pixels2Inches(IntRect.X, hResolution), (float)Common.Pixels2Inches(IntRect.Y, vResolution),
                                            (float)Common.Pixels2Inches(IntRect.Width, hResolution), (float)Common.Pixels2Inches(IntRect.Height, vResolution));
                    break;
                case ITaskProc.EUnitMeasure.points72:
                    rcRect = new RectangleF((float)Common.Pixels2PDF(IntRect.X, hResolution), (float)Common.Pixels2PDF(IntRect.Y, vResolution),
                                            (float)Common.Pixels2PDF(IntRect.Width, hResolution), (float)Common.Pixels2PDF(IntRect.Height, vResolution));
                    break;
                // Any unit other than pixels, inches or points72 fails here, after the scan has
                // already run.
                default:
                    return (RC_GET_CR_BY_CONTENT_UNEXPECTED_RESOLUTION_UNITS_OF_MEASURE);
            }

            return (Utils.RC.OK);
        }
        #endregion // #region GDI+ helper functions
    }
}
