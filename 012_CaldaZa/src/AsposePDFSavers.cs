/*
 * Writes a loaded PDF document or a single page to disk, either as a PDF file or as a JPEG, PNG or
 * TIFF image. The PDF path can first apply metadata changes, attachment edits, resource
 * optimization and signing. The Do* entry points build the output path first, delegate to the
 * matching Save or Sign method, and append a file record to the caller's list on success or when
 * no path is generated. Image saving first measures how many pixels the page would need. Pages at
 * or under the limit are rendered straight to file by the Aspose device, and larger ones are
 * rendered stripe by stripe into a striped image that is saved at the end. Results come back as
 * Utils.RC codes, and exceptions in the PDF paths are logged and turned into eInternalError.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;

using Aspose.Pdf;
using Aspose.Pdf.Devices;
using Aspose.Pdf.Optimization;

using Rectangle = Aspose.Pdf.Rectangle;
using Image = System.Drawing.Image;

namespace CaldaZa
{
    /// <summary>
    /// Every member is static and state travels through parameters, except the page boxes that
    /// striped rendering rewrites.
    /// </summary>
    class AsposePDFSavers
    {
        /// <summary>
        /// Builds optimization settings from the PDF save settings, or returns null when there are
        /// none so callers skip OptimizeResources. Content reuse, object compression, removal of
        /// unused objects and streams, duplicate-stream linking, and image compression with
        /// resizing are always switched on. Only the resolution cap, image quality and encoding
        /// come from ss.ps.
        /// </summary>
        private static OptimizationOptions FillOptimizationOptions(ITaskProc.CPDFSaveSettings ss)
        {
            if (ss == null)
                return null;

            var oo = new OptimizationOptions();

            oo.AllowReusePageContent = true;
            oo.CompressObjects = true;
            oo.MaxResoultion = ss.ps.MaxResolution;
            oo.RemoveUnusedObjects = true;
            oo.RemoveUnusedStreams = true;
            oo.LinkDuplicateStreams = true;
            oo.ImageCompressionOptions.ImageQuality =  ss.ps.ImageQuality;
            oo.ImageCompressionOptions.CompressImages = true;
            oo.ImageCompressionOptions.ResizeImages = true;
            // The stored encoding value is cast straight to the Aspose enum, so its numeric values
            // must line up with ImageEncoding.
            oo.ImageCompressionOptions.Encoding = (ImageEncoding)ss.ps.RasterImageEncoding;

            return oo;
        }

        /// <summary>
        /// Applies metadata, attachment changes and optional optimization to the in-memory
        /// document, then hands it to Convert to write sOutFileName with the given password. A null
        /// document or empty output name returns eInvalidArguments before anything is touched. Any
        /// exception is logged and yields eInternalError, including the NullReferenceException
        /// raised when ss is null.
        /// </summary>
        public static Utils.RC SavePDFFile(CAsposePDFDOCHolder myDoc, string sOutFileName, ITaskProc.CPDFSaveSettings ss, string sHelperFolder, string sPassword, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFSavers.SavePDFFile() entry");
            if ((null == myDoc) || string.IsNullOrEmpty(sOutFileName))
                return Utils.RC.eInvalidArguments;

            try
            {
                // Metadata is changed first so it is already part of the document when
                // optimization and Convert run.
                AsposePDFMetadata.ChangeMetadata(myDoc.m_PdfDoc, ss);
                if (null != ss.whatToDoWithExistingAttachments)
                {
                    // eNotFound counts as success here. Any other code is only logged and saving
                    // carries on, so an attachment-editing failure does not stop the PDF from
                    // being written.
                    switch (AsposePDFAttachments.EditExistingAttachments(myDoc, ss.whatToDoWithExistingAttachments, sLogFilePath))
                    {
                    case Utils.RC.eOk:
                    case Utils.RC.eNotFound:
                        break;
                    default:
                        Logging.ErrorMsgToLog(sLogFilePath, "Error in AsposePDFAttachments.EditExistingAttachments()");
                        break;
                    }
                }

                if (null != ss.filesForAttaching)
                {
                    // Same rule as for editing: eNotFound is accepted, and other failures are
                    // logged without aborting the save.
                    switch (AsposePDFAttachments.AttachFiles(myDoc, ss.filesForAttaching, sLogFilePath))
                    {
                        case Utils.RC.eOk:
                        case Utils.RC.eNotFound:
                            break;
                        default:
                            Logging.ErrorMsgToLog(sLogFilePath, "Error in AsposePDFAttachments.AttachFiles()");
                            break;
                    }
                }

                if (ss.bMinimumFileSize)
                {
                    // Optimization runs only when minimum file size is requested, and it changes
                    // the document itself before Convert writes it.
                    var oo = FillOptimizationOptions(ss);
                    if (null != oo)
                        myDoc.m_PdfDoc.OptimizeResources(oo);
                }

                // The null arguments fill the slots that SignPDFFile uses for pages to sign,
                // time-stamp server, credentials, data exchange and loading settings.
                return myDoc.Convert(ss.pdfFormat, ss.nPDFFileVersion, ConvertErrorAction.Delete, sOutFileName, sPassword, null, null, null, null, null, sHelperFolder, ss.bRasterize);
            }
            catch (Exception x)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFHelper.SavePDFFile('" + sOutFileName + "') throws an exception: '" + x.Message + "'");
            }
            return Utils.RC.eInternalError;
        }

        /// <summary>
        /// Follows the same flow as SavePDFFile but without the attachment steps. The signing list,
        /// time-stamp server address, basic-auth credentials, data exchange and loading settings
        /// are passed through unchanged to Convert.
        /// </summary>
        public static Utils.RC SignPDFFile(
            CAsposePDFDOCHolder myDoc,
            string sOutFileName,
            ITaskProc.CPDFSaveSettings ss,
            string sHelperFolder,
            string sPassword,
            string sLogFilePath,
            List<Tuple<int, List<AsposePDFSigner.CSignerData>>> lstPagesToSign,
            string sTimeStampServerUrl,
            string sBasicAuthCredentials,
            ITaskProc.CDataExchange dataExchange,
            ITaskProc.CLoadingSettings loadingSettings)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFSavers.SignPDFFile() entry");
            if ((null == myDoc) || string.IsNullOrEmpty(sOutFileName))
                return Utils.RC.eInvalidArguments;

            try
            {
                AsposePDFMetadata.ChangeMetadata(myDoc.m_PdfDoc, ss);

                if (ss.bMinimumFileSize)
                {
                    var oo = FillOptimizationOptions(ss);
                    if (null != oo)
                        myDoc.m_PdfDoc.OptimizeResources(oo);
                }

                return myDoc.Convert(ss.pdfFormat, ss.nPDFFileVersion, ConvertErrorAction.Delete, sOutFileName, sPassword, lstPagesToSign, sTimeStampServerUrl, sBasicAuthCredentials, dataExchange, loadingSettings, sHelperFolder, ss.bRasterize);
            }
            catch (Exception x)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFHelper.SignPDFFile('" + sOutFileName + "') throws an exception: '" + x.Message + "'");
            }
            return Utils.RC.eInternalError;
        }

        /// <summary>
        /// Returns the ratio of the page's rendered pixel count to a 36-million-pixel budget, which
        /// is not a whole count. The MediaBox width and height are each converted to pixels at the
        /// device's X and Y resolution and then multiplied. Example: 6000 by 9000 pixels gives
        /// 54,000,000, and dividing by 36,000,000 gives 1.5. A result at or below 1 means the page
        /// fits in one bitmap.
        /// </summary>
        private static decimal GetStripesQty(Page pg, dynamic dd)
        {
            // Lowering this constant sends more pages through striped rendering and makes their
            // stripes thinner.
            const decimal MAXIMUM_BITMAP_SIZE = 36E6M;     // can't be greater than 2^32; see http://stackoverflow.com/questions/887018/what-is-the-maximum-size-of-a-bitmap
            decimal fPageHeightInPDFCoords = (decimal)pg.MediaBox.Height;
            decimal fPageWidthInPDFCoords  = (decimal)pg.MediaBox.Width;
            // Despite its name, this value is the page width in pixels, which is multiplied below
            // by the height in pixels.
            decimal fResolutionForAsposeDevice = Common.PDF2Pixels(fPageWidthInPDFCoords, (decimal)dd.Resolution.X);
            decimal fResolutionForBMPStrip = fPageHeightInPDFCoords;
            decimal fBMPStripeSizeInPX = fResolutionForAsposeDevice * Common.PDF2Pixels(fResolutionForBMPStrip, (decimal)dd.Resolution.Y);
            decimal fepsilon = (fBMPStripeSizeInPX / MAXIMUM_BITMAP_SIZE);
            return fepsilon;
        }

        /// <summary>
        /// Renders a page too large for one bitmap as horizontal bands from top to bottom. Each
        /// band goes into a GPInterfaceNET.StrippedImage configured through an IniFile, and the
        /// image is then converted to the needed colorspace if required and saved to sOutFile.
        /// ProcessImageSaving calls this only when the ratio from GetStripesQty exceeds 1, which
        /// keeps the division by that ratio away from zero.
        /// </summary>
        private static Utils.RC RenderLargePageInStripes(Page pg, string sOutFile, dynamic dd, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData, dynamic ss, string sLogFile)
        {
            // https://stackoverflow.com/questions/887018/what-is-the-maximum-size-of-a-bitmap
            //    That being said the actual maximum possible size will vary depending on the amount
            //    of RAM available at the time that you create the bitmap. The 64-million pixel limit 
            //    is likely to be the theoretical maximum, given that each pixel requires 4 bytes and 
            //    4 * 64,000,000 = 256,000,000 bytes (256MB), which is a bit under 1/4 of the maximum 
            //    addressable process memory of 2^32 2GB.

            Utils.RC AddStripe(Utils.IniFile ini, GPInterfaceNET.StrippedImage si, Bitmap bmp, int stripePosY)
            {
                // The current stripe's height is written to the settings before each add, because
                // stripes can differ in height and the last one can be shorter.
                ini.SetInt("Image", "StripeHeight", bmp.Height);
                return si.AddVariableHeightStripe(bmp, stripePosY);
            }

            Logging.SpannedMsgToLog(sLogFile, "AsposePDFSavers.RenderLargePageInStripes() entry point");

            decimal fPageWidth = AsposeCommon.GetPageWidth(pg);
            decimal fPageHeight = AsposeCommon.GetPageHeight(pg);
            Resolution res = dd.Resolution;
            int nResX = res.X;
            int nResY = res.Y;

            // Target image size in whole pixels, rounded up, so a fractional final row or column
            // is kept rather than dropped.
            int width = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(fPageWidth, nResX)));
            int height = (int)Math.Round(Math.Ceiling(Common.PDF2Pixels(fPageHeight, nResY)));
            decimal fepsilon = GetStripesQty(pg, dd);

            // Dividing the page height by the pixel ratio gives a stripe whose pixel area stays
            // within the budget. Example: a height of 792 with a ratio of 1.5 gives stripes 528
            // units tall.
            decimal fStripeCropHeight = fPageHeight / fepsilon;

            // The stripe height is cut to a whole number of pixels and converted back, so full
            // stripes aim at exactly nStripeHeightInPX rows and the crop boxes fall on pixel rows.
            int nStripeHeightInPX = (int)Common.PDF2Pixels(fStripeCropHeight, nResY);
            fStripeCropHeight = Common.Pixels2PDF(nStripeHeightInPX, nResY);
            Utils.IniFile iniSaveParams = new Utils.IniFile();

            Utils.Gfx.PixelType fileBitness;
            // Type switch on the concrete settings class held in the dynamic ss. Each branch
            // records the output format, pixel type and format options, and remembers the pixel
            // type the final file needs. Any other settings type returns
            // eSaverIncorrectSettingsType before anything is rendered.
            switch (ss)
            {
                case ITaskProc.CTIFFSaveSettings _:
                    {
                        var saveSettings = (ss as ITaskProc.CTIFFSaveSettings);
                        iniSaveParams.SetInt("Image", "PixelType", (int)saveSettings.ts.PixelType);
                        iniSaveParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Tiff);
                        iniSaveParams.SetInt("Image", "TiffCompression", (int)saveSettings.ts.Compression);
                        iniSaveParams.SetBool("Image", "Dithering", (bool)saveSettings.ts.Dithering);
                        fileBitness = saveSettings.ts.PixelType;
                        break;
                    }
                case ITaskProc.CPNGSaveSettings _:
                    {
                        var saveSettings = (ss as ITaskProc.CPNGSaveSettings);
                        iniSaveParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Png);
                        iniSaveParams.SetInt("Image", "PixelType", (int)saveSettings.ps.PixelType);
                        fileBitness = saveSettings.ps.PixelType;
                        break;
                    }
                case ITaskProc.CJPEGSaveSettings _:
                    {
                        var saveSettings = (ss as ITaskProc.CJPEGSaveSettings);
                        iniSaveParams.SetInt("Image", "PictureFormat", (int)Utils.FileType.Jpeg);
                        iniSaveParams.SetInt("Image", "PixelType", (int)saveSettings.js.PixelType);
                        iniSaveParams.SetInt("Image", "JpegQuality", saveSettings.js.Quality);
                        // A 32-bit BGRA request for JPEG is saved as 24-bit BGR, since JPEG stores
                        // no alpha channel.
                        fileBitness = saveSettings.js.PixelType == Utils.Gfx.PixelType.eRGBInterleaved32bbpBGRA ? Utils.Gfx.PixelType.eRGBInterleaved24bbpBGR : saveSettings.js.PixelType;
                        break;
                    }
                default:
                    return Utils.RC.eSaverIncorrectSettingsType;
            }

            iniSaveParams.SetInt("Image", "Width", width);
            iniSaveParams.SetInt("Image", "Height", height);
            iniSaveParams.SetFloat("Image", "XRes", nResX);
            iniSaveParams.SetFloat("Image", "YRes", nResY);
            // Stripes are always added as 24-bit BGR, matching the Format24bpp TIFF each band is
            // rendered to. The conversion to fileBitness happens once, after all stripes are in.
            iniSaveParams.SetInt("Image", "StripePixelFormat", (int)GPInterfaceNET.GPInterface.PixelType2PixelFormat(Utils.Gfx.PixelType.eRGBInterleaved24bbpBGR));
            iniSaveParams.SetString("Image", "OutFilepath", sOutFile);
            iniSaveParams.SetBool("Image", "Append", false);

            // The count of full stripes is the ratio truncated. The loop builds their crop
            // rectangles from the top of the page downward, each given as lower-left and
            // upper-right corners. Example: a height of 792, a stripe of 528 and a ratio of 1.5
            // give one full stripe spanning y 264 to 792.
            int nStripesQty = (int)Math.Truncate(fepsilon);
            List<Rectangle> crops = new List<Rectangle>();
            decimal fCropedArea = 0;
            int indx = 0;
            while (indx++ < nStripesQty)
            {
                fCropedArea += fStripeCropHeight;
                decimal fry = fPageHeight - indx * fStripeCropHeight;
                decimal fly = fry + fStripeCropHeight;
                Rectangle c = new Rectangle(0.0, (double)fry, (double)fPageWidth, (double)fly);
                crops.Add(c);
            }

            // Whatever height the full stripes leave uncovered becomes one final, shorter stripe
            // at the bottom of the page. In the example above it spans y 0 to 264.
            if (fCropedArea < fPageHeight)
            {
                decimal stripeHeight = fPageHeight - fCropedArea;
                Rectangle c = new Rectangle(0.0, 0.0, (double)fPageWidth, (double)stripeHeight);
                crops.Add(c);
            }

            Utils.RC rc;
            using (GPInterfaceNET.StrippedImage img = new GPInterfaceNET.StrippedImage())
            {
                // If creating the striped image fails, its code is returned at once, and the using
                // block still disposes the image.
                rc = img.Create(iniSaveParams);
                if (Utils.RC.eOk != rc)
                    return rc;

                // nCurrOutStripeY is the output row where the next stripe starts. nCurrPageY
                // counts only the rows taken by full stripes, so the last stripe can be sized to
                // the rows that remain.
                int nCurrOutStripeY = 0;
                int nCurrPageY = 0;
                int nActualStripe = 0;

                foreach (var stripe in crops)
                {
                    nActualStripe++;
                    Logging.TraceMsgToLog(sLogFile, "nActualStripe = " + nActualStripe.ToString() + " of " + crops.Count.ToString());

                    // The caller is signalled Alive before each stripe. A false answer aborts with
                    // eDataProcUserDenied, and the image is never saved.
                    cbData.ps = ITaskProc.CDataCallback.EProcStage.Alive;
                    if (!CHelperCallbackBase.CallbackHandler(cb, cbData))
                        return Utils.RC.eDataProcUserDenied;

                    // The page's own boxes are overwritten with the stripe rectangle so the device
                    // renders only that band. After the loop, the page keeps the last stripe's
                    // boxes.
                    pg.CropBox = stripe;
                    pg.MediaBox = pg.CropBox;
                    // convert to bitmap
                    using (MemoryStream msBmp = new MemoryStream())
                    {
                        // Each band is rendered as an uncompressed 24-bit TIFF into memory, then
                        // loaded through System.Drawing so it can be handed on as a Bitmap.
                        TiffSettings stripeSettings = new TiffSettings(ColorDepth.Format24bpp);
                        stripeSettings.Compression = CompressionType.None;

                        TiffDevice stripeDevice = new TiffDevice(res, stripeSettings);
                        stripeDevice.Process(pg, msBmp);
                        // Rewinds the stream so Image.FromStream reads the rendered data from its
                        // start.
                        msBmp.Position = 0;
                        using (Image tiffImg = Image.FromStream(msBmp))
                        {
                            int nCurHeight = 0;
                            if (nActualStripe == crops.Count) // last stripe
                            {
                                // The last stripe takes exactly the rows still missing, so all
                                // stripes add up to the full height computed above. A rendered
                                // band of any other height is scaled to width by that height.
                                nCurHeight = height - nCurrPageY;
                                if(tiffImg.Height == nCurHeight)
                                    rc = AddStripe(iniSaveParams, img, (Bitmap)tiffImg, nCurrOutStripeY);
                                else
                                    using (Bitmap destBmp = GDICommon.ScaleBitmap((Bitmap)tiffImg, tiffImg.PixelFormat, width, nCurHeight))   // chop usual stripe to fit stripe area
                                        rc = AddStripe(iniSaveParams, img, destBmp, nCurrOutStripeY);
                            }
                            else
                            {
                                nCurHeight =  nStripeHeightInPX;
                                // A band whose rendered height differs from nStripeHeightInPX is
                                // scaled to width by nStripeHeightInPX, so every full stripe has
                                // the same size.
                                if (tiffImg.Height == nStripeHeightInPX)    // normal stripe
                                    rc = AddStripe(iniSaveParams, img, (Bitmap)tiffImg, nCurrOutStripeY);
                                else
                                    using (Bitmap destBmp = GDICommon.ScaleBitmap((Bitmap)tiffImg, tiffImg.PixelFormat, width, nStripeHeightInPX))   // chop usual stripe to fit stripe area
                                        rc = AddStripe(iniSaveParams, img, destBmp, nCurrOutStripeY);
                                // Only full stripes advance nCurrPageY, and the last stripe's
                                // height is derived from it.
                                nCurrPageY += nStripeHeightInPX;
                            }

                            if (Utils.RC.eOk != rc)
                                return rc;

                            nCurrOutStripeY += nCurHeight;
                        }
                    }
                }

                // Converts once to the pixel type the chosen format needs, for example when TIFF
                // asks for 1-bit monochrome or 8-bit gray.
                if (fileBitness != img.PixelType)
                {
                    rc = img.ConvertColorspace(fileBitness);
                    if (rc != Utils.RC.eOk)
                        return rc;
                }

                rc = img.SaveToFile();

            }

            return rc;
        }

        /// <summary>
        /// Chooses between direct and striped rendering using the pixel ratio from GetStripesQty.
        /// At or below 1, the Aspose device writes sOutFile itself and eOk is returned. Above 1,
        /// the page goes through RenderLargePageInStripes. dd and ss are dynamic so the same code
        /// serves JpegDevice, PngDevice and TiffDevice with their matching settings.
        /// </summary>
        private static Utils.RC ProcessImageSaving(Page pg, string sOutFile, dynamic dd, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData, dynamic ss, string sLogFile)
        {
            Logging.SpannedMsgToLog(sLogFile, "AsposePDFSavers.ProcessImageSaving() entry point");
            dynamic nStripes = GetStripesQty(pg, dd);
            Logging.SpannedMsgToLog(sLogFile, "nStripes = " + nStripes.ToString());
            if (nStripes <= 1)
            {
                dd.Process(pg, sOutFile);
                return Utils.RC.eOk;
            }
            else
                return RenderLargePageInStripes(pg, sOutFile, dd, helperFolder, cb, cbData, ss, sLogFile);
        }

        public static Utils.RC SaveImageFile(Page pg, string sOutFile, ITaskProc.CJPEGSaveSettings ss, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData, string sLogFile)
        {
            // The single resolution value is used for both axes, and the quality comes from the
            // JPEG settings.
            var dev = new JpegDevice(new Resolution(ss.nResolution), ss.nJPEGQuality);
            return ProcessImageSaving(pg, sOutFile, dev, helperFolder, cb, cbData, ss, sLogFile);
        }

        public static Utils.RC SaveImageFile(Page pg, string sOutFile, ITaskProc.CPNGSaveSettings ss, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData, string sLogFile)
        {
            var dev = new PngDevice(new Resolution(ss.nResolution));
            return ProcessImageSaving(pg, sOutFile, dev, helperFolder, cb, cbData, ss, sLogFile);
        }

        /// <summary>
        /// Maps the settings' TIFF compression and pixel type to Aspose values. Unlisted
        /// compressions fall back to LZW. Any pixel type other than 1-bit monochrome or 8-bit gray
        /// renders at 24 bpp.
        /// </summary>
        public static Utils.RC SaveImageFile(Page pg, string sOutFile, ITaskProc.CTIFFSaveSettings ss, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData, string sLogFile)
        {
            CompressionType aCompressionType = CompressionType.LZW;
            switch (ss.ts.Compression)
            {
                case Utils.Gfx.TiffCompression.tcC4:
                    aCompressionType = CompressionType.CCITT4;
                    break;
                case Utils.Gfx.TiffCompression.tcCCITT3:
                    aCompressionType = CompressionType.CCITT3;
                    break;
                case Utils.Gfx.TiffCompression.tcNone:
                    aCompressionType = CompressionType.None;
                    break;
                case Utils.Gfx.TiffCompression.tcRLE:
                    aCompressionType = CompressionType.RLE;
                    break;
                default:
                    // leave default
                    break;
            }

            Aspose.Pdf.Devices.ColorDepth aColorDepth = ColorDepth.Format24bpp;
            switch (ss.ts.PixelType)
            {
                case Utils.Gfx.PixelType.eMonochrome1bbp:
                    aColorDepth = ColorDepth.Format1bpp;
                    break;
                case Utils.Gfx.PixelType.eGrayInterleaved8bbp:
                    aColorDepth = ColorDepth.Format8bpp;
                    break;
                default:
                    break;
            }

            var dev = new TiffDevice(new Resolution(ss.nResolution), new TiffSettings(aCompressionType, aColorDepth, new Margins()));
            return ProcessImageSaving(pg, sOutFile, dev, helperFolder, cb, cbData, ss, sLogFile);
        }


        /// <summary>
        /// Generates the output path from pgi and the macros, saves the page as an image, and
        /// records the result in saOutFilesList. When no path is generated, a zero-size record is
        /// still added and eOk is returned, so callers see an entry without a file.
        /// </summary>
        public static Utils.RC DoSaveImage(Page pg, PathGeneratorInfo pgi, Utils.MacrosWrapper mw, ITaskProc.CSaveSettings ss, List<ITaskProc.CFileData> saOutFilesList, string logFilepath, string helperFolder, ITaskProc.TPCallback cb, ITaskProc.CDataCallback cbData)
        {
            Logging.SpannedMsgToLog(logFilepath, "AsposePDFSavers->DoSaveImage() entry point");

            string sOutFile = null;
            if (!Common.GenerateFilePath(pgi, logFilepath, mw, ref sOutFile, Common.m_nMaxFilePathLen))
            {
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, default(DateTime), mw.Clone(), 0, default(DateTime), -1));
                return Utils.RC.eOk;    // no file on output - not a error
            }
            Logging.SpannedMsgToLog(logFilepath, "sOutFile = " + sOutFile);

            // Casting ss to dynamic makes the SaveImageFile overload be chosen at run time by the
            // concrete settings class. A settings type without a matching overload makes the
            // runtime binder throw, and this method does not catch it.
            var rc = SaveImageFile(pg, sOutFile, (dynamic)ss, helperFolder, cb, cbData, logFilepath);
            if (Utils.RC.eOk == rc)
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), mw.Clone(), 0, default(DateTime), -1));
            return rc;
        }

        /// <summary>
        /// Same path-and-record flow as DoSaveImage, but for a whole PDF document, with the
        /// destination password resolved first.
        /// </summary>
        public static Utils.RC DoSavePDF(CAsposePDFDOCHolder myDoc, PathGeneratorInfo pgi, Utils.MacrosWrapper mw, ITaskProc.CPDFSaveSettings ss, List<ITaskProc.CFileData> saOutFilesList, string sSrcPwdValue, string logFilepath, string helperFolder)
        {
            Logging.SpannedMsgToLog(logFilepath, "AsposePDFSavers->DoSavePDF() entry point");

            string sDstPassword = ss.sDstPassword;
            // This placeholder, matched ignoring case, means the source document's password is
            // reused for the output.
            if (string.Compare(sDstPassword, "{*SrcPwd}", true) == 0)
                sDstPassword = sSrcPwdValue;

            string sOutFile = null;
            if (!Common.GenerateFilePath(pgi, logFilepath, mw, ref sOutFile, Common.m_nMaxFilePathLen))
            {
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, default(DateTime), mw.Clone(), 0, default(DateTime), -1));
                return Utils.RC.eOk;    // no file on output - not a error
            }
            Logging.SpannedMsgToLog(logFilepath, "sOutFile = " + sOutFile);

            var rc = SavePDFFile(myDoc, sOutFile, ss, helperFolder, sDstPassword, logFilepath);
            if (Utils.RC.eOk == rc)
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), mw.Clone(), 0, default(DateTime), -1));

            return rc;
        }

        /// <summary>
        /// Signing counterpart of DoSavePDF. Password and path handling are identical, then
        /// SignPDFFile is called with the signing inputs passed through.
        /// </summary>
        public static Utils.RC DoSignPDF(CAsposePDFDOCHolder myDoc, PathGeneratorInfo pgi, Utils.MacrosWrapper mw, ITaskProc.CPDFSaveSettings ss, List<ITaskProc.CFileData> saOutFilesList, string sSrcPwdValue, string logFilepath, string helperFolder, List<Tuple<int, List<AsposePDFSigner.CSignerData>>> lstPagesToSign, string sTimeStampServerUrl, string sBasicAuthCredentials, ITaskProc.CDataExchange dataExchange, ITaskProc.CLoadingSettings loadingSettings)
        {
            Logging.SpannedMsgToLog(logFilepath, "AsposePDFSavers->DoSignPDF() entry point");

            string sDstPassword = ss.sDstPassword;
            if (string.Compare(sDstPassword, "{*SrcPwd}", true) == 0)
                sDstPassword = sSrcPwdValue;

            string sOutFile = null;
            if (!Common.GenerateFilePath(pgi, logFilepath, mw, ref sOutFile, Common.m_nMaxFilePathLen))
            {
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, default(DateTime), mw.Clone(), 0, default(DateTime), -1));
                return Utils.RC.eOk;    // no file on output - not a error
            }
            Logging.SpannedMsgToLog(logFilepath, "sOutFile = " + sOutFile);

            var rc = SignPDFFile(myDoc, sOutFile, ss, helperFolder, sDstPassword, logFilepath, lstPagesToSign, sTimeStampServerUrl, sBasicAuthCredentials, dataExchange, loadingSettings);
            if (Utils.RC.eOk == rc)
                saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), mw.Clone(), 0, default(DateTime), -1));

            return rc;
        }
    }
}
