/*
 * Opens PDF documents with ABCpdf and converts them to other formats, crops their pages and
 * extracts their embedded files, as part of the ABCHelper partial class. The public info entry
 * points store the loading settings and then call ProcessFile. ProcessFile resets the per-file
 * progress data, opens the source, records the source path and run the supplied delegate on the
 * opened Doc, then closes it. ConvertFileInternal first narrows the document to the selected pages
 * and applies the queued changes. It then writes XPS, PDF, TIFF, PNG, JPEG or text output
 * according to the exact runtime type of the save settings, and records each output in the
 * exchange's file list. The two crop helpers replace a page with a resized one by copying its
 * content through a temporary Doc, and loadingSettings must be assigned before any of these read
 * it.
 */
namespace CaldaZa {
    using System;
    using System.Collections.Generic;
    using System.IO;
    using System.Linq;
    using System.Text;
    using System.Security.Cryptography;
    using System.Drawing;
    using System.Drawing.Printing;
    using System.Drawing.Text;
    using System.Drawing.Imaging;
    using System.Media;
    using System.Data;
    using System.Xml.Serialization;

    using System.Runtime;
    using ZXing;
    using ABCpdf10 = WebSupergoo.ABCpdf10;
    using WebSupergoo.ABCpdf10;

    internal partial class ABCHelper : CPrintingBase {

        /// <summary>
        /// Renders page nPage to a BMP and asks GDICommon.GetCropRectByContent for the content
        /// bounds in points72 units, using the action's tolerance. It then replaces the page with
        /// one sized to those bounds that shows only that region. Returns INTERNAL_ERROR when
        /// rendering yields no data, and passes on any non-success code from the bounds search
        /// unchanged, in which case the page itself is left in place.
        /// </summary>
        private Utils.RC DoPageAutocrop(ABCpdf10.Doc abcDoc, int nPage, ITaskProc.CPageAutoCrop action, ITaskProc.CDataCallback cbData) {
            // http://help.abcpdf.com/en/abcpdf-32/dotnet/tutorial/images-and-bitmaps/saving-an-image-to-a-bitmap/

            abcDoc.PageNumber = nPage;
            // The render resolution only controls how finely content edges are detected, because
            // the rectangle is requested in points72 units rather than pixels.
            abcDoc.Rendering.DotsPerInch = (double)action.nPDFPageRenderResolution;
            abcDoc.Rendering.ColorSpace = ABCpdf10.XRendering.ColorSpaceType.Rgb;
            abcDoc.Rendering.BitsPerChannel = 8;    // ЭТО ВАЖНО!
            abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
            // Aligns the MediaBox with the CropBox before rendering, so the bitmap and the crop
            // coordinates derived from it refer to the same page area.
            abcDoc.MediaBox.SetRect(abcDoc.CropBox);

            decimal tolerance = action.tolerance;

            // блок 'использование объекта для получения битмапа'
            byte[] rawData = abcDoc.Rendering.GetData(".bmp");
            // A null buffer means ABCpdf produced no image, so the page is left without any crop.
            if (rawData == null) {
                return Utils.RC.INTERNAL_ERROR;
            }

            // The stream is kept open around the Bitmap because a GDI+ bitmap loaded from a stream
            // needs that stream for its whole lifetime.
            using (MemoryStream ms = new MemoryStream(rawData)) {
                using (System.Drawing.Bitmap bitmap = new System.Drawing.Bitmap(ms)) {

                    System.Drawing.RectangleF cropRect = new System.Drawing.RectangleF();
                    Utils.RC ret = GDICommon.GetCropRectByContent(bitmap, tolerance, ITaskProc.EUnitMeasure.points72, ref cropRect);
                    if (ret != Utils.RC.SUCCESS) {
                        return ret;
                    }

                    // Each coordinate is truncated toward zero by decimal.ToInt32 and passed as
                    // text in Left, Top, Right, Bottom order. For example, 12.7, 30.2, 500.9 and
                    // 700.4 become "12, 30, 500, 700", which gives a width of 488 and a height of
                    // 670.
                    ABCpdf10.XRect cropRect_xr = new ABCpdf10.XRect(decimal.ToInt32((decimal)cropRect.Left).ToString() + ", " + decimal.ToInt32((decimal)cropRect.Top).ToString() + ", " + decimal.ToInt32((decimal)cropRect.Right).ToString() + ", " + decimal.ToInt32((decimal)cropRect.Bottom).ToString());

                    using (Doc newDoc = new Doc()) {
                        // The temporary page is exactly the crop size at the origin, and its Rect
                        // covers all of it, so the copied region fills the page.
                        newDoc.MediaBox.SetRect(new ABCpdf10.XRect("0, 0, " + cropRect_xr.Width.ToString() + ", " + cropRect_xr.Height.ToString()));
                        newDoc.Rect.Position(0, 0);
                        newDoc.Rect.Resize(cropRect_xr.Width, cropRect_xr.Height);
                        newDoc.Page = newDoc.AddPage();
                        // Draws only the cropRect region of the current abcDoc page into newDoc,
                        // which makes newDoc hold the cropped content.
                        newDoc.AddImageDoc(abcDoc, abcDoc.PageNumber, cropRect_xr, true);

                        // Once the original page is deleted, newDoc holds the only copy of its
                        // content. It must therefore stay open inside the using block until the
                        // AddImageDoc call below.
                        abcDoc.Delete(abcDoc.Page);
                        abcDoc.MediaBox.SetRect(new ABCpdf10.XRect(newDoc.MediaBox.String));
                        // AddPage(nPage) puts the replacement at the same position, so the
                        // numbering of the following pages is unchanged.
                        abcDoc.Page = abcDoc.AddPage(nPage);
                        abcDoc.Rect.SetRect(newDoc.Rect);
                        abcDoc.AddImageDoc(newDoc, newDoc.PageNumber, null, true);
                    }
                }
            }

            return Utils.RC.SUCCESS;
        }

        /// <summary>
        /// Resizes page nPage by margins: a positive action value trims that edge and a negative
        /// one adds blank space. The page content is copied to a temporary Doc, and the page is
        /// replaced by one of the new size with the original content drawn at full size and shifted
        /// by the left and bottom margins. This method always returns SUCCESS.
        /// </summary>
        private Utils.RC DoPageCropMargins(ABCpdf10.Doc abcDoc, int nPage, ITaskProc.CPageCropMargins action, ITaskProc.CDataCallback cbData) {
            abcDoc.PageNumber = nPage;
            double full_w = abcDoc.MediaBox.Width;
            double full_h = abcDoc.MediaBox.Height;
            // The margins are negated so they can be added straight to the page size below. A trim
            // of 10 becomes -10 and shrinks that dimension by 10.
            decimal left = -action.left;
            decimal top = -action.top;
            decimal right = -action.right;
            decimal bottom = -action.bottom;

            // Percent margins are taken from the page size: left and right from the width, top and
            // bottom from the height. On a 612 x 792 page, left = 10 gives -61.2 and top = 5 gives
            // -39.6.
            if (action.units == ITaskProc.EUnitMeasure.percents) {
                left = (decimal)(full_w * (double)left / 100.0);
                top = (decimal)(full_h * (double)top / 100.0);
                right = (decimal)(full_w * (double)right / 100.0);
                bottom = (decimal)(full_h * (double)bottom / 100.0);
            } else {
                // Other units are converted to PDF units by PDFiumCrops.Units2PDF, with 72 as the
                // last argument.
                left = PDFiumCrops.Units2PDF(left, action.units, new decimal(72));
                top = PDFiumCrops.Units2PDF(top, action.units, new decimal(72));
                right = PDFiumCrops.Units2PDF(right, action.units, new decimal(72));
                bottom = PDFiumCrops.Units2PDF(bottom, action.units, new decimal(72));
            }

            using (Doc newDoc = new Doc()) {
                // The temporary page has the original size, truncated to whole points.
                newDoc.MediaBox.String = "0, 0, " + decimal.ToInt32((decimal)full_w).ToString() + ", " + decimal.ToInt32((decimal)full_h).ToString();
                newDoc.Rect.Resize(full_w, full_h);
                newDoc.Page = newDoc.AddPage();
                newDoc.AddImageDoc(abcDoc, abcDoc.PageNumber, null, true);

                abcDoc.Delete(abcDoc.Page);
                // The new size is the full size plus the negated margins. With 10% left and right
                // and 5% top and bottom on 612 x 792, the width is 612 - 122.4 = 489.6 and the
                // height is 792 - 79.2 = 712.8, truncated to 489 x 712.
                abcDoc.MediaBox.String = "0, 0, " + decimal.ToInt32((decimal)((double)left + full_w + (double)right)).ToString() + ", " + decimal.ToInt32((decimal)((double)bottom + full_h + (double)top)).ToString();
                abcDoc.Page = abcDoc.AddPage(nPage);
                // Placing the full-size content at (left, bottom), for example (-61.2, -39.6),
                // pushes the trimmed strips past the left and bottom edges. The smaller box cuts
                // off the right and top strips.
                abcDoc.Rect.Position((double)left, (double)bottom);
                abcDoc.Rect.Resize(full_w, full_h);
                abcDoc.AddImageDoc(newDoc, newDoc.PageNumber, null, true);
            }

            return Utils.RC.SUCCESS;
        }

        /// <summary>
        /// Produces the conversion output for one opened document. The steps run in this order:
        /// resolve the extension, build the page list from the original page count, apply the
        /// queued changes, remap the pages, optionally vectorize text, then save by format. Every
        /// output written, and every output skipped by path generation, adds an entry to
        /// dataExchange.saOutFilesList.
        /// </summary>
        private Utils.RC ConvertFileInternal(Doc abcDoc, ITaskProc.Convert_DataExchange dataExchange) {
            LogMethodEntry();

            string Ext = Common.GetFileExt(dataExchange.SaveSettings);
            // A null extension means the save settings name no known format, so the method returns
            // before anything is changed.
            if (Ext == null) {
                return Utils.RC.UNKNOWN_OUT_FILE_FORMAT;
            }

            ITaskProc.CSaveSettings _SaveSettings = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            int nDocPageCount = abcDoc.PageCount;

            // A null list means the range string or the selection is invalid. The
            // "SkipRepeatedPages" setting is passed through, so loadingSettings must already be
            // set.
            List<int> pagesNumbersList = Common.GetPagesListFromRanges(nDocPageCount, _SaveSettings.sPageRange, _SaveSettings.bReverseOrder, _SaveSettings.nPageRangeSelection, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
            if (pagesNumbersList == null) {
                return Utils.RC.INVALID_PAGE_RANGE_VALUE;
            }

            // ApplyChanges receives the document and the exchange by ref and may change both. Any
            // failure returns here, before any output is written.
            Utils.RC ret = ApplyChanges(ref abcDoc, ref dataExchange, m_cbData);
            if (ret != Utils.RC.SUCCESS) {
                return ret;
            }

            string PagesRange = Common.ListToString(pagesNumbersList);
            // After the remap, page i of abcDoc is meant to be page pagesNumbersList[i - 1] of the
            // source. The per-page branches below index the list by pageIter - 1 to name their
            // files with the source page number.
            abcDoc.RemapPages(PagesRange);

            Type SaveSettingsType = dataExchange.SaveSettings.GetType();

            // The type checks use exact GetType equality, so a class derived from one of these
            // settings types matches none of them and ends in the final else branch.
            // Text-to-curves applies only to XPS and PDF output.
            if (SaveSettingsType == typeof(ITaskProc.CXPSSaveSettings)) {
                if (((ITaskProc.CXPSSaveSettings)dataExchange.SaveSettings).bText2Curves) {
                    try {
                        foreach (ABCpdf10.Objects.Page page in abcDoc.ObjectSoup.Catalog.Pages.GetPageArrayAll()) {
                            page.VectorizeText();
                        }
                    } catch (Exception e) {
                        LogException(e, dataExchange.sFile);  // для блокировки сообщения вида 'string was not recognized as float'
                        // ret is assigned again by the chosen save branch below, so a vectorizing
                        // failure does not stop the save.
                        ret = Utils.RC.RUNTIME_EXCEPTION;
                    }
                }
            } else if (SaveSettingsType == typeof(ITaskProc.CPDFSaveSettings)) {
                if (((ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings).bText2Curves) {
                    try {
                        foreach (ABCpdf10.Objects.Page page in abcDoc.ObjectSoup.Catalog.Pages.GetPageArrayAll()) {
                            page.VectorizeText();
                        }
                    } catch (Exception e) {
                        LogException(e, dataExchange.sFile);  // для блокировки сообщения вида 'string was not recognized as float'
                        ret = Utils.RC.RUNTIME_EXCEPTION;
                    }
                }

            }

            try {
                String outFilePath = null;

                // XPS output writes the whole remapped document to one file with a single Save
                // call.
                if (SaveSettingsType == typeof(ITaskProc.CXPSSaveSettings)) {   // XPS

                    // When GenerateFilePath returns false nothing is written. An entry with length
                    // 0 and whatever path it left in outFilePath is still recorded.
                    if (Common.GenerateFilePath(new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, 0, _SaveSettings.sOutFolder, nDocPageCount, "", ""), m_logFilepath, dataExchange.mw, ref outFilePath)) {
                        abcDoc.Save(outFilePath);
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    } else {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                    }
                    ret = Utils.RC.SUCCESS;

                } else if (SaveSettingsType == typeof(ITaskProc.CPDFSaveSettings)) {  // PDF

                    // Unlike the XPS branch, this passes 0 instead of the document page count to
                    // the path generator.
                    PathGeneratorInfo pgi = new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, 0, _SaveSettings.sOutFolder, 0, "", "");

                    ITaskProc.CPDFSaveSettings s = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
                    string sPassword = s.sDstPassword;
                    // The comparison ignores case, and a "{*SrcPwd}" destination password is
                    // replaced by the value kept in m_sSrcPwdValue.
                    if (String.Compare(sPassword, "{*SrcPwd}", true) == 0) {
                        sPassword = m_sSrcPwdValue;
                    }

                    if (Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref outFilePath)) {
                        // PDF/A formats are saved with PdfA2a conformance, and SavePDFFile rejects
                        // a non-empty password for them.
                        if (Utils.FileFormat.PDF.IsPDFA(s.pdfFormat)) {
                            ret = SavePDFFile(abcDoc, outFilePath, sPassword, ABCpdf10.Operations.PdfConformance.PdfA2a);
                        } else {
                            ret = SavePDFFile(abcDoc, outFilePath, sPassword);
                        }
                        // The output is recorded only if it was saved. Any other code from
                        // SavePDFFile becomes the return value.
                        if (ret == Utils.RC.SUCCESS) {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                        }
                    } else {
                        ret = Utils.RC.SUCCESS;
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                    }

                } else if (SaveSettingsType == typeof(ITaskProc.CTIFFSaveSettings)) {  // TIFF
                    PathGeneratorInfo pgi = new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, 0, _SaveSettings.sOutFolder, 0, "", "");
                    ITaskProc.CTIFFSaveSettings s = (ITaskProc.CTIFFSaveSettings)dataExchange.SaveSettings;

                    if (Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref outFilePath)) {

                        // All pages go into one TIFF file. On the first page SaveAppend is false,
                        // so Save creates the file; on later pages it is true, so each page is
                        // appended. The render settings are set again for every page because Rect
                        // is taken from that page's MediaBox.
                        for (int pageIter = 1; pageIter <= abcDoc.PageCount; pageIter++) {
                            abcDoc.PageNumber = pageIter;
                            abcDoc.Rendering.SaveAppend = (pageIter > 1);
                            abcDoc.Rect.String = abcDoc.MediaBox.String;
                            abcDoc.Rendering.DotsPerInchX = s.nResolution;
                            abcDoc.Rendering.DotsPerInchY = s.nResolution;
                            abcDoc.Rendering.ColorSpace = ABCpdf10.XRendering.ColorSpaceType.Rgb;
                            abcDoc.Rendering.SaveAlpha = true;
                            abcDoc.Rendering.BitsPerChannel = 8;    // ЭТО ВАЖНО!
                            abcDoc.Rendering.SaveCompression = ABCpdf10.XRendering.Compression.Deflate;  // для всех цветов
                            abcDoc.Rendering.Save(outFilePath);
                        }
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    } else {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                    }
                    ret = Utils.RC.SUCCESS;

                } else if (SaveSettingsType == typeof(ITaskProc.CPNGSaveSettings)) {    // PNG

                    ITaskProc.CPNGSaveSettings s = (ITaskProc.CPNGSaveSettings)dataExchange.SaveSettings;

                    // PNG output writes one file per page and keeps the alpha channel. With the
                    // range "3,5", remapped page 1 is named with page 3 and page 2 with page 5.
                    for (int pageIter = 1; pageIter <= abcDoc.PageCount; pageIter++) {
                        abcDoc.PageNumber = pageIter;
                        abcDoc.Rendering.SaveAppend = false;
                        abcDoc.Rect.String = abcDoc.MediaBox.String; // Set size to match media box
                        abcDoc.Rendering.DotsPerInchX = s.nResolution;
                        abcDoc.Rendering.DotsPerInchY = s.nResolution;
                        abcDoc.Rendering.ColorSpace = ABCpdf10.XRendering.ColorSpaceType.Rgb;
                        abcDoc.Rendering.SaveAlpha = true;
                        abcDoc.Rendering.BitsPerChannel = 8;    // ЭТО ВАЖНО!
                        abcDoc.Rect.String = abcDoc.MediaBox.String; // Set size to match media box

                        if (Common.GenerateFilePath(new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, pagesNumbersList[pageIter - 1], _SaveSettings.sOutFolder, nDocPageCount, "", ""), m_logFilepath, dataExchange.mw, ref outFilePath)) {
                            abcDoc.Rendering.Save(outFilePath);
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                        } else {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                        }
                    }
                    ret = Utils.RC.SUCCESS;

                } else if (SaveSettingsType == typeof(ITaskProc.CJPEGSaveSettings)) {   // JPEG

                    ITaskProc.CJPEGSaveSettings s = (ITaskProc.CJPEGSaveSettings)dataExchange.SaveSettings;

                    // JPEG output follows the PNG steps, but with SaveAlpha set to false because
                    // JPEG has no alpha channel.
                    for (int pageIter = 1; pageIter <= abcDoc.PageCount; pageIter++) {
                        abcDoc.PageNumber = pageIter;
                        abcDoc.Rendering.SaveAppend = false;
                        abcDoc.Rect.String = abcDoc.MediaBox.String; // Set size to match media box
                        abcDoc.Rendering.DotsPerInchX = s.nResolution;
                        abcDoc.Rendering.DotsPerInchY = s.nResolution;
                        abcDoc.Rendering.ColorSpace = ABCpdf10.XRendering.ColorSpaceType.Rgb;
                        abcDoc.Rendering.SaveAlpha = false;
                        abcDoc.Rendering.BitsPerChannel = 8;    // ЭТО ВАЖНО!
                        abcDoc.Rect.String = abcDoc.MediaBox.String; // Set size to match media box

                        if (Common.GenerateFilePath(new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, pagesNumbersList[pageIter - 1], _SaveSettings.sOutFolder, nDocPageCount, "", ""), m_logFilepath, dataExchange.mw, ref outFilePath)) {
                            abcDoc.Rendering.Save(outFilePath);
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                        } else {
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                        }
                    }
                    ret = Utils.RC.SUCCESS;
                } else if (SaveSettingsType == typeof(ITaskProc.CTEXTSaveSettings)) { // TXT

                    ITaskProc.CTEXTSaveSettings s = (ITaskProc.CTEXTSaveSettings)dataExchange.SaveSettings;

                    // Split writes one text file per page, named with the source page number. AsIs
                    // writes every page into one file, each page's text followed by a line break.
                    switch (s.nMultipageMode) {
                        case ITaskProc.EMultipageMode.Split:

                            for (int pageIter = 1; pageIter <= abcDoc.PageCount; pageIter++) {
                                abcDoc.PageNumber = pageIter;

                                if (Common.GenerateFilePath(new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, pagesNumbersList[pageIter - 1], _SaveSettings.sOutFolder, nDocPageCount, "", ""), m_logFilepath, dataExchange.mw, ref outFilePath)) {
                                    // The StreamWriter is opened with append set to false, so an
                                    // existing file at that path is overwritten, using the
                                    // encoding from s.GetEncoding(null).
                                    using (System.IO.StreamWriter StreamTextWriter = new System.IO.StreamWriter(outFilePath, false, s.GetEncoding(null))) {
                                        StreamTextWriter.WriteLine(abcDoc.GetText("0"));
                                    }
                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                } else {
                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                                }
                            }
                            ret = Utils.RC.SUCCESS;
                            break;
                        case ITaskProc.EMultipageMode.AsIs:
                            if (Common.GenerateFilePath(new PathGeneratorInfo(_SaveSettings.nOverwriteExistingFile, dataExchange.sFile, Ext, 0, _SaveSettings.sOutFolder, nDocPageCount, "", ""), m_logFilepath, dataExchange.mw, ref outFilePath)) {
                                using (System.IO.StreamWriter StreamTextWriter = new System.IO.StreamWriter(outFilePath, false, s.GetEncoding(null))) {
                                    for (int pageIter = 1; pageIter <= abcDoc.PageCount; pageIter++) {
                                        abcDoc.PageNumber = pageIter;
                                        StreamTextWriter.WriteLine(abcDoc.GetText("0"));
                                    }
                                }
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, FileTools.GetFileLength(outFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                            } else {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFilePath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));                // dummy item for successful conversion!
                            }
                            ret = Utils.RC.SUCCESS;
                            break;
                        // Any other multipage mode writes nothing and returns UNSUPPORTED_FEATURE.
                        default:
                            ret = Utils.RC.UNSUPPORTED_FEATURE;
                            break;
                    }
                } else {   // Недокументированная ошибка ! Не предусмотрен такой тип конвертора !
                    ret = Utils.RC.UNSUPPORTED_OUT_FILE_FORMAT;
                }
            } catch (Exception e) {
                LogException(e, dataExchange.sFile);
                return Utils.RC.RUNTIME_EXCEPTION;
            }
            return ret;
        }       

        /// <summary>
        /// Saves abcDoc as a plain PDF, an encrypted PDF or, for PdfA2a and PdfA2u, a PDF/A file. A
        /// null document or an empty file name returns BAD_ARGUMENT. Exceptions are logged and
        /// return RUNTIME_EXCEPTION.
        /// </summary>
        private Utils.RC SavePDFFile(ABCpdf10.Doc abcDoc, string sOutFileName, string sPassword = null, ABCpdf10.Operations.PdfConformance nConf = ABCpdf10.Operations.PdfConformance.None) {

            if (abcDoc == null || String.IsNullOrEmpty(sOutFileName)) {
                return Utils.RC.BAD_ARGUMENT;
            }

            try {
                if (nConf == ABCpdf10.Operations.PdfConformance.PdfA2a || nConf == ABCpdf10.Operations.PdfConformance.PdfA2u) {    // PDF/A
                    // Any non-empty password is rejected for PDF/A before the document is changed.
                    if (!String.IsNullOrEmpty(sPassword) && sPassword.Any()) {
                        ErrorLog("ABCHelper.SavePDFFile() error: PDF/A file cannot be password protected!");
                        return Utils.RC.BAD_ARGUMENT;
                    }

                    // When annotations are drawn, StampAnnotations runs first, and it may replace
                    // abcDoc through the ref parameter.
                    if ((bool)loadingSettings.GetValue("PDF.DrawAnnotations")) {
                        Utils.RC ret = StampAnnotations(ref abcDoc);
                        if (ret != Utils.RC.SUCCESS) {
                            return ret;
                        }
                    }

                    // All pages are copied into a fresh Doc, and that copy is what
                    // PdfConformityOperation saves. abcDoc itself is not saved on this path.
                    using (ABCpdf10.Doc newDoc = new ABCpdf10.Doc()) {
                        Utils.RC ret = AppendPages(abcDoc, newDoc, "all");
                        if (ret != Utils.RC.SUCCESS) {
                            return ret;
                        }

                        using (ABCpdf10.Operations.PdfConformityOperation pdfOp = new ABCpdf10.Operations.PdfConformityOperation()) {
                            pdfOp.Conformance = nConf;
                            pdfOp.Save(newDoc, sOutFileName);

                            return Utils.RC.SUCCESS;
                        }
                    }
                }

                // PDF not in PDF/A
                if (string.IsNullOrEmpty(sPassword) || !sPassword.Any()) {
                    // With no password, the encryption settings that the opened document may carry
                    // are cleared, so the output is saved unencrypted.
                    abcDoc.Encryption.Type = 0;
                    abcDoc.Encryption.SetCryptMethods(ABCpdf10.CryptMethodType.None);
                    abcDoc.Encryption.OwnerPassword = "";
                    abcDoc.Encryption.Password = "";
                } else {
                    // The same password becomes both the owner and the user password, with AES-128
                    // encryption.
                    abcDoc.Encryption.Type = 4;
                    abcDoc.Encryption.SetCryptMethods(ABCpdf10.CryptMethodType.AES128);
                    abcDoc.Encryption.OwnerPassword = sPassword;
                    abcDoc.Encryption.Password = sPassword;
                }
                abcDoc.Save(sOutFileName);
                return Utils.RC.SUCCESS;

            } catch (Exception e) {
                LogException(e, sOutFileName);
            }

            return Utils.RC.RUNTIME_EXCEPTION;
        }

        /// <summary>
        /// Writes each embedded file of the PDF into dataExchange.sOutFolder. Entries without data,
        /// entries whose decompression reports false, entries rejected by the include and exclude
        /// masks, and entries whose path resolves outside the folder are skipped. The first
        /// exception stops the loop and returns RUNTIME_EXCEPTION, and files already written stay
        /// on disk and in the list.
        /// </summary>
        private Utils.RC ExtractEmbeddedFilesInternal(Doc abcDoc, ITaskProc.Extract_DataExchange dataExchange) {
            try {
                foreach (KeyValuePair<string, ABCpdf10.Objects.FileSpecification> kvp in abcDoc.ObjectSoup.Catalog.GetEmbeddedFiles()) {
                    ABCpdf10.Objects.FileSpecification fs = kvp.Value;
                    ABCpdf10.Objects.EmbeddedFile ef = fs.EmbeddedFile;

                    if (ef == null || (bool)!ef.Decompress()) {
                        continue;
                    }

                    if (!Common.CheckFileByMasks(fs.Uri, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks)) {
                        continue;
                    }

                    string baseName = FileTools.GetFileName(fs.Uri);
                    string fileExt = FileTools.GetFileExt(fs.Uri);
                    // An embedded name without an extension is saved with ".pdf".
                    if (String.IsNullOrEmpty(fileExt)) {
                        fileExt = ".pdf";
                    }

                    string newFileName = Common.СreateTheNameOfExtractedFile(dataExchange, baseName + fileExt);
                    string newFilePath = FileTools.CombinePath(dataExchange.sOutFolder, newFileName);
                    // Names that resolve above or outside sOutFolder are logged and skipped, so
                    // files are written only inside the output folder.
                    if (!IsPathInsideFolder(dataExchange.sOutFolder, newFilePath)) {
                        ErrorLog("ABCHelper.ExtractEmbeddedFilesInternal() error: embedded file name '" + fs.Uri + "' points outside the output folder.");
                        continue;
                    }
                    // The file is written to the path returned here, and newFilePath may also be
                    // changed through ref.
                    string tempFilePath = FileTools.CreateUnicueFileName(ref newFilePath, false);

                    byte[] data = ef.GetData();
                    using (FileStream fs2 = new FileStream(tempFilePath, FileMode.Create)) {
                        fs2.Write(data, 0, data.Length);
                        dataExchange.saExtractedFilesList.Add(new ITaskProc.CFileData(tempFilePath, data.Length, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    }
                }
            } catch (Exception e) {
                LogException(e, dataExchange.sFile);
                return Utils.RC.RUNTIME_EXCEPTION;
            }

            return Utils.RC.SUCCESS;
        }

        /// <summary>
        /// Runs one operation on one source file. It sets the license, rebuilds the progress data
        /// in m_cbData and opens the document inside a callback holder that is disposed on return.
        /// It then records the source path and runs fpf on the open Doc before closing it. When
        /// opening fails, the open code is returned and fpf is not called.
        /// </summary>
        private Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<ABCpdf10.Doc, ITaskProc.CDataExchange, Utils.RC> fpf) {
            
            SetLicense();

            // m_cbData is shared instance state read by the callback holder and the conversion
            // steps, so it is rebuilt here for each file.
            m_cbData = new ITaskProc.CDataCallback();  // необходимо сбросить для каждого обрабатываемого файла
            Type daType = dataExchange.GetType();
            if (daType == typeof(ITaskProc.Convert_DataExchange)) {
                Type saveSettingsType = ((ITaskProc.Convert_DataExchange)dataExchange).SaveSettings.GetType();

                // The progress grains of each branch add up to a duration of 1. Raster outputs get
                // two halves, and all other conversions get one whole grain. Any other exchange
                // type adds no grains.
                if (saveSettingsType == typeof(ITaskProc.CPNGSaveSettings) ||
                    saveSettingsType == typeof(ITaskProc.CTIFFSaveSettings) ||
                    saveSettingsType == typeof(ITaskProc.CJPEGSaveSettings)) {
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.ConvertFile, duration = (decimal)0.5 });
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.ConvertFile, duration = (decimal)0.5 });
                } else {
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.ConvertFile, duration = 1 });
                }
            } else if (daType == typeof(ITaskProc.Print_DataExchange)) {
                // Printing with a page collage splits progress into a convert half and a print
                // half.
                if (Common.IsPagesCollageConfigured(((ITaskProc.Print_DataExchange)dataExchange).PrintSettings)) {
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.ConvertFile, duration = (decimal)0.5 });
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.Print, duration = (decimal)0.5 });
                } else {
                    m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.Print, duration = 1 });
                }
            }

            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData)) {
                Doc doc;

                Utils.RC ret = OpenFile(dataExchange.sFile, dataExchange.saPassword, out doc);
                if (ret == Utils.RC.SUCCESS) {

                    if (dataExchange.jobIniFile == null) {
                        m_sSrcFilePath = dataExchange.sFile;
                    } else {
                        // The job file can override the source path under "Query"/"Filepath", with
                        // sFile as the default, and it also sets the output extension.
                        m_sSrcFilePath = dataExchange.jobIniFile.GetString("Query", "Filepath", dataExchange.sFile, 0);
                        m_sOutFileExt = dataExchange.jobIniFile.GetString("Query", "OutFormat", "", 0);
                    }

                    ret = fpf(doc, dataExchange);                                               // ВЫПОЛНЕНИЕ ДЕЙСТВИЙ С PDF-ФАЙЛОМ !

                    CloseDoc(ref doc);
                } else {
                    // Only an UNSUPPORTED_IN_FILE_FORMAT result lets the caller try another
                    // helper. Other open failures are final.
                    dataExchange.bCanTryAnotherHelper = Utils.RC.UNSUPPORTED_IN_FILE_FORMAT == ret;
                }

                return ret;
            }
        }

        /// <summary>
        /// Each info entry point stores the loading settings before ProcessFile, because the
        /// operations read values from loadingSettings. The lambda casts the exchange back to
        /// GetInfo_DataExchange for the matching internal method.
        /// </summary>
        public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls) {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => { return CalculateTotalPagesQuantityInternal(a, (ITaskProc.GetInfo_DataExchange)b); } );
        }

        public override Utils.RC CalculateColorPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls) {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => { return CalculateColorPagesQuantityInternal(a, (ITaskProc.GetInfo_DataExchange)b); } );
        }

        public override Utils.RC FillColorInfoPageList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls) {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => { return FillColorInfoPageListInternal(a, (ITaskProc.GetInfo_DataExchange)b); } );
        }

        public override Utils.RC GetNotEmptyPages(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls) {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => { return GetNotEmptyPagesInternal(a, (ITaskProc.GetInfo_DataExchange)b); } );
        }

        /// <summary>
        /// Follows the same pattern as the other info entry points: settings first, then
        /// ProcessFile with a typed delegate.
        /// </summary>
        public override Utils.RC GetBarcodes(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls) {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => { return GetBarcodesInternal(a, (ITaskProc.GetInfo_DataExchange)b); } );
        }

        /// <summary>
        /// Resolves both paths with GetFullPath, treating an empty folder as the current directory,
        /// and appends a separator to the base. Because of that separator, "C:\out" does not match
        /// "C:\output\a.txt", while "C:\out\sub\a.txt" does. The comparison is ordinal and ignores
        /// case.
        /// </summary>
        private static bool IsPathInsideFolder(string folder, string path) {
            string baseDir = Path.GetFullPath(String.IsNullOrEmpty(folder) ? "." : folder);
            if (!baseDir.EndsWith(Path.DirectorySeparatorChar.ToString()) && !baseDir.EndsWith(Path.AltDirectorySeparatorChar.ToString())) {
                baseDir += Path.DirectorySeparatorChar;
            }
            string fullPath = Path.GetFullPath(path);
            return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the dictionary as a set: each file type maps to itself, and adding a type that is
        /// already present does nothing.
        /// </summary>
        private void AddItem2Dict(Dictionary<ITaskProc.EFileType, ITaskProc.EFileType> dict, ITaskProc.EFileType item) {
            if (!dict.ContainsKey(item)) {
                dict.Add(item, item);
            }
        }
    }
}
