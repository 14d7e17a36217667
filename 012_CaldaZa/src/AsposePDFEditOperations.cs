/*
 * Applies single-page edits to Aspose.Pdf pages: it rotates pages, draws a rectangle, rasterises a
 * page into one image that replaces its content, and sets the page boxes for a canvas, a margin
 * crop or a crop to the content's bounds. Most Do* methods take the page, an ITaskProc action
 * object and a data callback, and return a Utils.RC code. The geometric actions turn the action's
 * values into PDF points (1/72 inch), based on page sizes that take the page's Rotate setting into
 * account. They then change the page in place. The crop-style methods set CropBox, MediaBox,
 * TrimBox and ArtBox to the same rectangle, so every viewer sees the same page area.
 */
using System;
using System.IO;
using System.Drawing;
using System.Diagnostics;

namespace CaldaZa
{
    class AsposePDFEditOperations
    {
        #region PDF editing operations support (rotation, masks, rasterisation, etc.)

        /// <summary>
        /// Acts only when the target is PORTRAIT or LANDSCAPE; any other orientation value returns
        /// OK and leaves the page alone. A page counts as landscape only when its width is strictly
        /// greater than its height, so a square page counts as portrait. For example, an 842x595
        /// page with target PORTRAIT is rotated 90 degrees in the direction that bClockwiseRotation
        /// gives.
        /// </summary>
        public static Utils.RC DoPageAutoRotate(Aspose.Pdf.Page pdfPage, ITaskProc.CPageAutoRotate action, ITaskProc.CDataCallback cbData)
        {
            if (action.nOrientation != ITaskProc.EPageOrientation.PORTRAIT && action.nOrientation != ITaskProc.EPageOrientation.LANDSCAPE)
                return Utils.RC.OK;
            decimal nWidth = AsposeCommon.GetPageWidth(pdfPage);
            decimal nHeigth = AsposeCommon.GetPageHeight(pdfPage);
            ITaskProc.EPageOrientation curOrient = (nWidth > nHeigth) ? ITaskProc.EPageOrientation.LANDSCAPE : ITaskProc.EPageOrientation.PORTRAIT;
            if (action.nOrientation == curOrient)
                return Utils.RC.OK;
            return AsposeCommon.RotatePage(pdfPage, 90.0, action.bClockwiseRotation);
        }//DoPageAutoRotate()

        public static Utils.RC DoPageRotate(Aspose.Pdf.Page pdfPage, ITaskProc.CPageRotate action, ITaskProc.CDataCallback cbData)
        {
            // The action's angle is passed through as is, together with the direction flag, with
            // no normalisation to quarter turns.
            return AsposeCommon.RotatePage(pdfPage, (double)action.angle, action.bClockwiseRotation);
        }//DoPageRotate()

        public static Utils.RC DoPagePainter(Aspose.Pdf.Page pdfPage, ITaskProc.CPagePainter action, ITaskProc.CDataCallback cbData)
        {
            // 1. Actual page size calculation due to the rotation.
            decimal nHeigth = AsposeCommon.GetPageHeight(pdfPage);
            decimal nWidth = AsposeCommon.GetPageWidth(pdfPage);
            // Converts the page's Rotate value to degrees and then to radians, so the width and
            // height below describe the page as it is displayed.
            decimal angle_rad = Common.Gradus2Radian((decimal)AsposeCommon.Enum2RotAngle(pdfPage.Rotate));
            // Projects the box onto the rotated axes, and Abs undoes the sign that cosine gives at
            // 180 degrees. At 90 degrees a 612x792 page gives a width of |612*0 + 792*1| = 792 and
            // a height of 612. At 0 degrees the sizes stay the same.
            decimal actualPageWidth = (decimal)Math.Abs((double)nWidth * Math.Cos((double)angle_rad) + (double)nHeigth * Math.Sin((double)angle_rad));
            decimal actualPageHeigth = (decimal)Math.Abs((double)nWidth * Math.Sin((double)angle_rad) + (double)nHeigth * Math.Cos((double)angle_rad));

            // 2. Coordinate conversion to point units
            PointF pos = AsposeCommon.GetPagePosition(pdfPage); //lower left corner
            // Holds both the near and the far corner, so the width and height go through the same
            // unit conversion as the position.
            decimal nX = action.x, nY = action.y, nX2 = action.x + action.width, nY2 = action.y + action.height;
            decimal nPenWidth = action.penWidth, nRoundRadius = action.roundRadius;

            switch (action.units)
            {
                // Positions are percentages of the displayed width and height. The pen width and
                // corner radius are percentages of the mean of the two dimensions. On a 600x800
                // page, x=10 becomes 60 pt and penWidth=1 becomes 700*1/100 = 7 pt.
                case ITaskProc.EUnitMeasure.percents:
                    nX = actualPageWidth * nX / 100;
                    nY = actualPageHeigth * nY / 100;
                    nX2 = actualPageWidth * nX2 / 100;
                    nY2 = actualPageHeigth * nY2 / 100;
                    decimal halfBothDimensions = (actualPageWidth + actualPageHeigth) / 2;
                    nPenWidth = halfBothDimensions * nPenWidth / 100;
                    nRoundRadius = halfBothDimensions * nRoundRadius / 100;
                    break;
                case ITaskProc.EUnitMeasure.inches:
                    nX = Common.Inches2PDF(nX);
                    nY = Common.Inches2PDF(nY);
                    nX2 = Common.Inches2PDF(nX2);
                    nY2 = Common.Inches2PDF(nY2);
                    nPenWidth = Common.Inches2PDF(nPenWidth);
                    nRoundRadius = Common.Inches2PDF(nRoundRadius);
                    break;
                case ITaskProc.EUnitMeasure.millimeters:
                    nX = Common.MM2PDF(nX);
                    nY = Common.MM2PDF(nY);
                    nX2 = Common.MM2PDF(nX2);
                    nY2 = Common.MM2PDF(nY2);
                    nPenWidth = Common.MM2PDF(nPenWidth);
                    nRoundRadius = Common.MM2PDF(nRoundRadius);
                    break;
                case ITaskProc.EUnitMeasure.pixels:
                    nX = Common.Pixels2PDF(nX);
                    nY = Common.Pixels2PDF(nY);
                    nX2 = Common.Pixels2PDF(nX2);
                    nY2 = Common.Pixels2PDF(nY2);
                    nPenWidth = Common.Pixels2PDF(nPenWidth);
                    nRoundRadius = Common.Pixels2PDF(nRoundRadius);
                    break;
                // Values are already in PDF points, so they pass through unchanged.
                case ITaskProc.EUnitMeasure.points72:
                    break;
                // Unknown units are rejected before anything is drawn, so the page stays
                // unchanged.
                default:
                    return Utils.RC.BAD_PARAM;
            }//switch
            // Action coordinates run from the top-left of the displayed page, while PDF y grows
            // upward. Y is therefore flipped against the displayed height and offset by the page's
            // lower-left position.
            float leftX = pos.X + (float)nX, rightX = pos.X + (float)nX2;
            float lowY = pos.Y + (float)actualPageHeigth - (float)nY;
            // With an 800 pt page, y=100 and height=50, nY2=150: lowY is pos.Y+700 and hiY is
            // pos.Y+650, so hiY is the rectangle's bottom edge in PDF space.
            float hiY = pos.Y + (float)actualPageHeigth - (float)nY2;
            // The int casts drop fractions of a point from both position and size.
            Rectangle rect = new Rectangle(new System.Drawing.Point((int)leftX, (int)hiY), new System.Drawing.Size((int)(rightX - leftX), (int)(lowY - hiY)));

            // Both colours are converted to System.Drawing colours. The z-order flag decides
            // whether the shape is drawn above or below the existing content.
            AsposeCommon.DrawRectangle(pdfPage.Contents, Utils.Func.ToSystemDrawingColor(action.penColor), (double)nPenWidth, rect, action.bZOrderForeground, (double)nRoundRadius, Utils.Func.ToSystemDrawingColor(action.brushColor));

            return Utils.RC.OK;
        }//DoPagePainter()

        /// <summary>
        /// Renders the page into an in-memory image of the chosen type and colour depth. It then
        /// clears the page's contents, images and annotations and draws that single image stretched
        /// over the MediaBox, so the page keeps only pixels.
        /// </summary>
        public static Utils.RC RasterizePage(Aspose.Pdf.Page pdfPage, Common.EColorSpace nOutColorSpace,
            int nRasterisationResolution, bool bUseAntialiasing, bool bDrawAnnotations,
            int nJPEGQuality /*= 80*/, ITaskProc.EFileType imgType /*= ITaskProc.EFileType.Tiff*/,
            bool bKeepAlpha /*=false*/, string sLogFilePath = "")
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFEditOperations.RasterizePage() entry point");
            Logging.SpannedMsgToLog(sLogFilePath, "bUseAntialiasing = " + bUseAntialiasing.ToString());
            Logging.SpannedMsgToLog(sLogFilePath, "nOutColorSpace = " + nOutColorSpace.ToString());
            Logging.SpannedMsgToLog(sLogFilePath, "imgType = " + imgType.ToString());
            // Every collection used below must exist; otherwise the method returns an error before
            // the page is touched.
            if (pdfPage == null || pdfPage.Contents == null || pdfPage.Resources == null || pdfPage.Resources.Images == null)
                return Utils.RC.PAGE_PROCESSING_ERR;
            Aspose.Pdf.Devices.Resolution resolution = new Aspose.Pdf.Devices.Resolution(nRasterisationResolution);
            Aspose.Pdf.RenderingOptions rOpts = AsposeCommon.GetRenderingOptions(bUseAntialiasing);
            using (MemoryStream io_os = new MemoryStream())
            {
                // Annotations are removed before rendering so that they do not show in the image;
                // otherwise they are rendered into it.
                if (!bDrawAnnotations)
                    pdfPage.Annotations.Clear();
                // Any colour space other than AsIs first turns the page grayscale, including
                // BlackAndWhite. The TIFF branch then reduces the bit depth further.
                if (nOutColorSpace != Common.EColorSpace.AsIs)
                    pdfPage.MakeGrayscale();
                switch (imgType)
                {
                    case ITaskProc.EFileType.Png:
                        Aspose.Pdf.Devices.PngDevice pngDevice = new Aspose.Pdf.Devices.PngDevice(resolution);
                        pngDevice.TransparentBackground = bKeepAlpha;
                        pngDevice.RenderingOptions = rOpts;
                        pngDevice.Process(pdfPage, io_os);
                        break;
                    case ITaskProc.EFileType.Jpeg:
                        Aspose.Pdf.Devices.JpegDevice jpgDevice = new Aspose.Pdf.Devices.JpegDevice(resolution, nJPEGQuality);
                        jpgDevice.RenderingOptions = rOpts;
                        jpgDevice.Process(pdfPage, io_os);
                        break;
                    case ITaskProc.EFileType.Tiff:
                        // TIFF defaults to 24 bpp with LZW compression. Grayscale gives 8 bpp, and
                        // BlackAndWhite gives 1 bpp with CCITT4 compression. Any other colour
                        // space keeps the 24 bpp default.
                        Aspose.Pdf.Devices.ColorDepth colorDepth = Aspose.Pdf.Devices.ColorDepth.Format24bpp;
                        Aspose.Pdf.Devices.CompressionType compression = Aspose.Pdf.Devices.CompressionType.LZW;
                        if (nOutColorSpace == Common.EColorSpace.Grayscale)
                            colorDepth = Aspose.Pdf.Devices.ColorDepth.Format8bpp;
                        else
                            if (nOutColorSpace == Common.EColorSpace.BlackAndWhite)
                        {
                            colorDepth = Aspose.Pdf.Devices.ColorDepth.Format1bpp;
                            compression = Aspose.Pdf.Devices.CompressionType.CCITT4;
                        }
                        // Zero margins make the TIFF cover exactly the rendered page.
                        Aspose.Pdf.Devices.Margins margins = new Aspose.Pdf.Devices.Margins(0, 0, 0, 0);
                        Aspose.Pdf.Devices.TiffSettings tiffSettings = new Aspose.Pdf.Devices.TiffSettings(compression, colorDepth, margins);
                        Aspose.Pdf.Devices.TiffDevice tiffDev = new Aspose.Pdf.Devices.TiffDevice(resolution, tiffSettings);
                        tiffDev.RenderingOptions = rOpts;
                        tiffDev.Process(pdfPage, io_os);
                        break;
                    // When this return happens, annotation removal and grayscale conversion may
                    // already have changed the page.
                    default:
                        return Utils.RC.BAD_PARAM;
                }//switch
                // Rewinds the stream so that Images.Add reads the rendered image from its first
                // byte. This has to happen inside the using block, before the stream is disposed.
                io_os.Position = 0;
                // The old drawing operators, image resources and annotations are all discarded.
                // Annotations are cleared unconditionally here because any that were rendered are
                // now part of the image.
                pdfPage.Contents.Clear();
                pdfPage.Resources.Images.Clear();
                pdfPage.Annotations.Clear();
                pdfPage.Resources.Images.Add(io_os);
                // GSave and GRestore bracket the transform, so the scaling does not leak into
                // content added later.
                pdfPage.Contents.Add(new Aspose.Pdf.Operators.GSave());
                Aspose.Pdf.Rectangle mb = pdfPage.MediaBox;
                // An image XObject paints into the unit square, so the matrix [w 0 0 h llx lly]
                // stretches it over the MediaBox. For a MediaBox of 0,0,612,792 the matrix is 612
                // 0 0 792 0 0.
                Aspose.Pdf.Matrix matrixIS = new Aspose.Pdf.Matrix(new double[] { mb.URX - mb.LLX, 0, 0, mb.URY - mb.LLY, mb.LLX, mb.LLY });
                pdfPage.Contents.Add(new Aspose.Pdf.Operators.ConcatenateMatrix(matrixIS));
                // Indexes by Count to fetch the image just added, because Aspose.Pdf collections
                // are 1-based.
                Aspose.Pdf.XImage xImage = pdfPage.Resources.Images[pdfPage.Resources.Images.Count];
                // The Do operator paints the image XObject through its resource name.
                pdfPage.Contents.Add(new Aspose.Pdf.Operators.Do(xImage.Name));
                pdfPage.Contents.Add(new Aspose.Pdf.Operators.GRestore());
            }
            return Utils.RC.OK;
        }//RasterizePage()

        /// <summary>
        /// Replaces all four page boxes with a rectangle that the action gives relative to the
        /// top-left of the displayed page. The rectangle is absolute: it is not offset by the
        /// current MediaBox origin.
        /// </summary>
        public static Utils.RC DoPageCanvasRectangle(Aspose.Pdf.Page pdfPage, ITaskProc.CPageCanvasRectangle action, ITaskProc.CDataCallback cbData)
        {
            decimal nWidth = AsposeCommon.GetPageWidth(pdfPage);
            decimal nHeigth = AsposeCommon.GetPageHeight(pdfPage);
            // Degrees are taken as the integer value of the Rotate enum times 90.
            decimal angle_rad = Common.Gradus2Radian((decimal)((int)pdfPage.Rotate * 90));
            decimal actualPageWidth = Math.Abs(nWidth * (decimal)Math.Cos((double)angle_rad) + nHeigth * (decimal)Math.Sin((double)angle_rad));
            decimal actualPageHeigth = Math.Abs(nWidth * (decimal)Math.Sin((double)angle_rad) + nHeigth * (decimal)Math.Cos((double)angle_rad));
            decimal ptLeft, ptTop, ptRight, ptBottom;
            // Percent values scale the displayed page size, going through float arithmetic. All
            // other units are converted to points by PDFiumCrops.Units2PDF.
            if (action.units == ITaskProc.EUnitMeasure.percents)
            {
                ptLeft = (decimal)((float)actualPageWidth * action.rect.Left / 100);
                ptTop = (decimal)((float)actualPageHeigth * action.rect.Top / 100);
                ptRight = (decimal)((float)actualPageWidth * action.rect.Right / 100);
                ptBottom = (decimal)((float)actualPageHeigth * action.rect.Bottom / 100);
            }
            else
            {
                ptLeft = PDFiumCrops.Units2PDF((decimal)action.rect.Left, action.units);
                ptTop = PDFiumCrops.Units2PDF((decimal)action.rect.Top, action.units);
                ptRight = PDFiumCrops.Units2PDF((decimal)action.rect.Right, action.units);
                ptBottom = PDFiumCrops.Units2PDF((decimal)action.rect.Bottom, action.units);
            }
            // Flips top and bottom into upward PDF y. With a height of 792, top=72 and bottom=720
            // give y values of 72 and 720.
            Aspose.Pdf.Rectangle resRect = new Aspose.Pdf.Rectangle((float)ptLeft, (float)(actualPageHeigth - ptBottom),
                (float)ptRight, (float)(actualPageHeigth - ptTop), true);
            pdfPage.CropBox = resRect;
            pdfPage.MediaBox = resRect;
            pdfPage.TrimBox = resRect;
            pdfPage.ArtBox = resRect;
            return Utils.RC.OK;
        }//DoPageCanvasRectangle()

        /// <summary>
        /// Moves each MediaBox edge inward by its margin: left and bottom are added, and right and
        /// top are subtracted. With a 0,0,612,792 MediaBox and 36 pt margins, the result is
        /// 36,36,576,756.
        /// </summary>
        public static Utils.RC DoPageCropMargins(Aspose.Pdf.Page pdfPage, ITaskProc.CPageCropMargins action, ITaskProc.CDataCallback cbData)
        {
            decimal nWidth = AsposeCommon.GetPageWidth(pdfPage);
            decimal nHeigth = AsposeCommon.GetPageHeight(pdfPage);
            decimal angle_rad = Common.Gradus2Radian((decimal)((int)pdfPage.Rotate * 90));
            decimal actualPageWidth = Math.Abs(nWidth * (decimal)Math.Cos((double)angle_rad) + nHeigth * (decimal)Math.Sin((double)angle_rad));
            decimal actualPageHeigth = Math.Abs(nWidth * (decimal)Math.Sin((double)angle_rad) + nHeigth * (decimal)Math.Cos((double)angle_rad));
            decimal ptLeft, ptTop, ptRight, ptBottom;
            // Percent margins use the displayed width and height, so at 90 degrees the left and
            // right margins are percentages of the unrotated height.
            if (action.units == ITaskProc.EUnitMeasure.percents)
            {
                ptLeft = actualPageWidth * action.left / 100;
                ptTop = actualPageHeigth * action.top / 100;
                ptRight = actualPageWidth * action.right / 100;
                ptBottom = actualPageHeigth * action.bottom / 100;
            }
            else
            {
                ptLeft = PDFiumCrops.Units2PDF(action.left, action.units);
                ptTop = PDFiumCrops.Units2PDF(action.top, action.units);
                ptRight = PDFiumCrops.Units2PDF(action.right, action.units);
                ptBottom = PDFiumCrops.Units2PDF(action.bottom, action.units);
            }
            Aspose.Pdf.Rectangle resRect = new Aspose.Pdf.Rectangle(pdfPage.MediaBox.LLX + (float)ptLeft,
                    pdfPage.MediaBox.LLY + (float)ptBottom,
                    pdfPage.MediaBox.URX - (float)ptRight,
                    pdfPage.MediaBox.URY - (float)ptTop, true);
            pdfPage.CropBox = resRect;
            pdfPage.MediaBox = resRect;
            pdfPage.TrimBox = resRect;
            pdfPage.ArtBox = resRect;
            return Utils.RC.OK;
        }//DoPageCropMargins()

        public static Utils.RC DoPageAutoCrop(Aspose.Pdf.Page pdfPage, ITaskProc.CPageAutoCrop action, ITaskProc.CDataCallback cbData)
        {
            // Support for page rotation flattening
            AsposePDFAnnotations.FlattenPageRotation(pdfPage, null);
            decimal nWidth = AsposeCommon.GetPageWidth(pdfPage);
            decimal nHeigth = AsposeCommon.GetPageHeight(pdfPage);
            int nResolution = action.nPDFPageRenderResolution;
            int maxWidth = 0, maxHeigth = 0;
            // Resolution is passed by ref, so this call can change the requested render resolution
            // before the bitmap is made.
            Common.CorrectMaxRasterSize(nWidth, nHeigth, ref maxWidth, ref maxHeigth, ref nResolution);
            decimal tolerance = action.tolerance;
            Utils.RC res;
            System.Drawing.RectangleF crop = new System.Drawing.RectangleF();
            Aspose.Pdf.Devices.Resolution resolution = new Aspose.Pdf.Devices.Resolution(nResolution);
            // Renders the whole page to a BMP in memory, and the bitmap is scanned for content
            // bounds.
            Aspose.Pdf.Devices.BmpDevice device = new Aspose.Pdf.Devices.BmpDevice(resolution);
            using (MemoryStream io_os = new MemoryStream())
            {
                device.Process(pdfPage, io_os);
                io_os.Position = 0;
                using (Bitmap bitMap = new Bitmap(io_os))
                {
                    // Stamps the actual render DPI on the bitmap, so GDICommon can convert pixel
                    // bounds into 72-dpi points.
                    bitMap.SetResolution((float)nResolution, (float)nResolution);
                    res = GDICommon.GetCropRectByContent(bitMap, tolerance, ITaskProc.EUnitMeasure.points72, ref crop);
                }//using
                // On failure, the boxes are left unchanged. The rotation flattening above has
                // already been applied.
                if (res != Utils.RC.OK)
                    return res;
            }//using
            // The crop comes back top-down in points and is flipped using the page height measured
            // after flattening. With a height of 792, crop top 50 and bottom 700 become y values
            // of 742 and 92. The rectangle is not offset by the MediaBox origin.
            Aspose.Pdf.Rectangle resRect = new Aspose.Pdf.Rectangle(crop.Left, (float)nHeigth - crop.Top, crop.Right, (float)nHeigth - crop.Bottom, true);
            pdfPage.CropBox = resRect;
            pdfPage.MediaBox = resRect;
            pdfPage.TrimBox = resRect;
            pdfPage.ArtBox = resRect;
            return Utils.RC.OK;
        }//DoPageAutoCrop()

        #endregion PDF editing operations support (rotation, masks, rasterisation, etc.)
    }//class AsposePDFEditOperations
}
