/*
 * Converts HTML, SVG and PDF inputs to PDF files and prints web content through the EO.Pdf and
 * EO.WebBrowser libraries, as one printing helper of the application. ConvertFile detects the
 * input type and then takes one of two paths. A PDF is reloaded, optionally re-rendered as page
 * images by Rasterize, and saved. HTML and SVG are read as text (or fetched as a URL) and laid out
 * by HtmlToPdf with options built from the loading settings. PrintFile keeps a ThreadRunner and
 * WebView alive between calls, loads the document, maps the job settings onto System.Drawing
 * printer and page settings, and polls a result field that the AfterPrint handler fills. Both
 * entry points call SetLicense before touching the libraries.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Security.Principal;
using System.Text;

using EO.Pdf;
using EO.Pdf.Contents;
using EO.WebBrowser;
using EO.WebBrowser.DOM;
using EO.WebEngine;
using static CaldaZa.ITaskProc;
using Utils;
using FileFormat = Utils.FileFormat;


namespace CaldaZa
{
    public partial class EOPdfHelper : CPrintingBase
    {
        /// <summary>
        /// Set once SetLicense has run on this instance, so later conversions and prints skip
        /// registering the licenses again.
        /// </summary>
        private bool m_bInitialized;
        /// <summary>
        /// Lazily created by PrintFile and reused across print jobs; Dispose releases it after the
        /// WebView that runs on it.
        /// </summary>
        private dynamic m_ThreadRunner;
        /// <summary>
        /// The browser view used for printing, built on m_ThreadRunner; PrintFile replaces it when
        /// it is null or reports it is not ready.
        /// </summary>
        private dynamic m_WebView;
        /// <summary>
        /// Shared between WebView_AfterPrint, which writes it, and the polling loop in PrintFile,
        /// which reads it; PrintFile resets it to Unknown before each print.
        /// </summary>
        private EPrintResult m_PrintResult = EPrintResult.Unknown;

        /// <summary>
        /// The AfterPrint result is cast straight to this enum, so the numeric values must match
        /// what the event reports; Unknown is the sentinel meaning no result has arrived yet.
        /// </summary>
        public enum EPrintResult
        {
            OK = 0,
            Canceled = 1,
            Failed = 2,
            Unknown = -1
        }


        /// <summary>
        /// Disposes the web view before its thread runner and nulls both, so a later PrintFile call
        /// on this instance builds fresh ones.
        /// </summary>
        public override void Dispose()
        {
            if (m_WebView != null)
            {
                m_WebView.Dispose();
                m_WebView = null;
            }
            if (m_ThreadRunner != null)
            {
                m_ThreadRunner.Dispose();
                m_ThreadRunner = null;
            }
        }


        /// <summary>
        /// Hands the runtime type name, helper folder and shared settings to the base helper; no EO
        /// library work happens until the first convert or print call.
        /// </summary>
        public EOPdfHelper(string helperFolder,
                                    CGlobalSettings gs,
                                    CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }


        //----------------------------------------------------------------------
        static public void SetLicenseStatic()
        {
            // Must be set before the license keys are added and before any EO component is
            // created.
            EO.Base.Runtime.EnableEOWP = true;

            EO.Pdf.Runtime.AddLicense(
    "YOUR-EO-PDF-LICENSE-KEY"
            );

            //To activate WebView component (EO.WebView.DLL)
            EO.WebBrowser.Runtime.AddLicense(
    "YOUR-EO-WEBBROWSER-LICENSE-KEY"
            );
        }


        //----------------------------------------------------------------------
        private void SetLicense()
        {
            // The flag is per instance, so each new helper object registers the licenses once, on
            // its first convert or print call.
            if (m_bInitialized == false)
            {
                SetLicenseStatic();
            }
            m_bInitialized = true;
        }

        /// <summary>
        /// Finds the encoding named by the first "charset=" in a local HTML file. For the text
        /// `charset="iso-8859-1"&gt;` the value is cut at the first end character ('&gt;'), giving
        /// `"iso-8859-1"`, and the quotes are trimmed to leave iso-8859-1. A URL returns the system
        /// default encoding without being read. A missing charset, an empty value, utf-16, or a
        /// name that GetEncoding rejects all return null, leaving the choice to the caller.
        /// </summary>
        public static System.Text.Encoding GetHTMLFileEncoding(string sFile)
        {

            if (Common.IsURL(sFile) == true)
            {
                return System.Text.Encoding.Default;
            }

            // Reads the whole file with the default detection of File.ReadAllText, which is enough
            // for finding the ASCII "charset=" marker.
            string fullText = System.IO.File.ReadAllText(sFile);

            char[] trimChars = { '"' };
            // Any of these characters ends the codepage name, covering quoted attributes, meta
            // content lists and tag ends.
            char[] endChars = { '\r', ',', ';', '>', ')', '?', '/', ' ' };

            //Check encoding (codepage) declared via a Content-Type meta tag
            var iCharsetIndex = fullText.IndexOf("charset=", StringComparison.OrdinalIgnoreCase);
            if (iCharsetIndex < 0)
            {
                return null;
            }

            var s = fullText.Substring(iCharsetIndex + "charset=".Length);
            var sCodepage = s.Substring(0, s.IndexOfAny(endChars));
            sCodepage = sCodepage.Trim(trimChars);

            if (sCodepage.IsNullOrEmpty())
            {
                return null;
            }

            // A utf-16 declaration yields null rather than an encoding, so the caller falls back
            // to its own choice.
            if (string.Compare(sCodepage, "utf-16", true) == 0)
            {
                return null;
            }

            try
            {
                // Unknown codepage names throw here; the empty catch turns that into the null
                // result below.
                var enc = System.Text.Encoding.GetEncoding(sCodepage);
                return enc;
            }
            catch
            {
            }
            return null;
        }

       

        //----------------------------------------------------------------------
        void WebView_AfterPrint(object sender, AfterPrintEventArgs e)
        {
            // Runs when the web view finishes a print job; the polling loop in PrintFile stops as
            // soon as this value leaves Unknown.
            m_PrintResult = (EPrintResult)e.Result;
        }


        void SetCacheFolderPath(string sPath)
        {
            // No need to set the path to cache folder as EO.WebBrowser.Engine isn't used here

            if (sPath.IsNullOrEmpty())
                return;
        }


        /// <summary>
        /// Replaces every page with a bitmap rendered at the given dpi, keeping each page's size
        /// and the source PDF standard. Each image is centred on its page. For an 8.5 x 11 inch
        /// page at 100 dpi, the centre is at 306, 396 points, and an 850 x 1100 pixel bitmap is 8.5
        /// x 11 inches, so the translation comes out as 0, 0. Returns null when the source or its
        /// page collection is null.
        /// </summary>
        EO.Pdf.PdfDocument Rasterize(PdfDocument srcDoc, int dpi)
        {
            if (srcDoc == null || srcDoc.Pages == null)
                return null;

            int nPageCount = srcDoc.Pages.Count;
            PdfDocument dstDoc = new PdfDocument() { Standard = srcDoc.Standard };

            using (EO.Pdf.PdfRender rendering = EO.Pdf.PdfRender.Create())
            {
                rendering.Load(srcDoc);
                for (int i = 0; i < nPageCount; i++)
                {
                    //Create bitmap
                    Bitmap bmp = new Bitmap(rendering.Render(i, dpi));

                    //Create a new page
                    PdfPage page = dstDoc.Pages.Add();

                    //Set page size to be the same as the source page size
                    page.Size = srcDoc.Pages[i].Size;

                    // Stamps the bitmap with the render dpi so that the pixel-to-inch conversion
                    // below and the PDF image size both use the same resolution.
                    bmp.SetResolution(dpi, dpi);

                    //Insert an image to PDF
                    PdfImageContent content = new PdfImageContent(new EO.Pdf.Drawing.PdfImage(bmp));

                    //Translate
                    float fpCenterX = page.Size.Width * 72f / 2;
                    // Page sizes are in inches; multiplying by 72 gives PDF points, and halving
                    // gives the page centre.
                    float fpCenterY = page.Size.Height * 72f / 2;
                    float fi_width_to_inch = (float)bmp.Width / bmp.HorizontalResolution;
                    float fi_height_to_inch = (float)bmp.Height / bmp.VerticalResolution;
                    // Offsets the image so that its centre lands on the page centre, using the
                    // image size in points.
                    float XCoord = fpCenterX - fi_width_to_inch * 72f / 2;
                    float YCoord = fpCenterY - fi_height_to_inch * 72f / 2;
                    content.GfxMatrix.Translate(System.Convert.ToSingle(XCoord), System.Convert.ToSingle(YCoord));
                    // Automatically calculate the PDF content scale according to page size
                    content.AutoScale();
                    page.Contents.Add(content);

                }
            }

            return dstDoc;
        }


        //----------------------------------------------------------------------
        public override Utils.RC ConvertFile(ref Convert_DataExchange dataExchange,
                                        CLoadingSettings ls)
        {
            // Returns ffCOMInitFailed when the file type cannot be determined, wrongOutFormat when
            // the save settings give no extension, and ffProcessingFailed for non-PDF save
            // settings, for a failed output path in the PDF branch, or for any exception in the
            // HTML/SVG branch.
            LogMethodEntry();

            loadingSettings = ls;

            FileType srcFileType = default;
            SetCacheFolderPath(m_helperFolder);
            SetLicense();
            // Any type other than PDF or SVG is handled as HTML, including unknown types that
            // GetFileType still reports successfully.
            if (m_FileInfo.GetFileType(dataExchange.sFile, ref srcFileType, false) == RC.ok)
            {
                bool bPdf = false, bSvg = false, bHtml = false;
                switch (srcFileType)
                {
                    case FileType.Pdf:
                        bPdf = true;
                        break;

                    case FileType.Svg:
                        bSvg = true;
                        break;

                    default:
                        bHtml = true;
                        break;
                }

                //How should this helper treat possibly multimedia html files 
                //(when a user checks Allow multimedia formats feature in HTML category of Preferences dialog)?
                if (bHtml)
                {
                    // Changes the engine's process-wide default options; nothing here switches the
                    // media feature back off, so it stays on for later conversions.
                    if ((bool)loadingSettings.GetValue("HTML.AllowProprietaryMediaFormats") == true)
                        EO.WebEngine.EngineOptions.Default.SetFeatureState(EO.WebEngine.EngineFeature.Media, EO.WebEngine.EngineFeatureState.Enable);
                }

                string sOutExt = Common.GetFileExt(dataExchange.SaveSettings);
                if (sOutExt.IsNullOrEmpty())
                    return RC.wrongOutFormat;
                // The source folder URI becomes the BaseUrl, so relative links, images and styles
                // in the HTML or SVG resolve against the input file's directory.
                System.Uri srcFileFolderUri = new System.Uri(FileTools.GetFileDirectory(dataExchange.sFile));

                if (dataExchange.SaveSettings is CPDFSaveSettings)
                {
                    CPDFSaveSettings saveSettings = dataExchange.SaveSettings as CPDFSaveSettings;

                    EO.Pdf.HtmlToPdfOptions htmlOptions;
                    if (bPdf)
                    {
                        // The output path is built from the overwrite mode, source name, extension
                        // and output folder; GenerateFilePath fills sOutFile.
                        PathGeneratorInfo pgi = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile,
                                                                                dataExchange.sFile,
                                                                                sOutExt,
                                                                                0,
                                                                                saveSettings.sOutFolder,
                                                                                0,
                                                                                "",
                                                                                "");
                        string sOutFile = null;
                        if (Common.GenerateFilePath(pgi, this.m_logFilepath, dataExchange.mw, ref sOutFile) == false)
                            return RC.ffProcessingFailed;

                        InfoLog("sOutFile = " + sOutFile);

                        EO.Pdf.PdfStandard pdfmode = FileFormat.PDF.IsPDFA(saveSettings.pdfFormat) ? PdfStandard.PdfA : PdfStandard.None;
                        // EmbedFont is set only on this branch; PDF/A is chosen when the requested
                        // PDF format is one of the PDF/A variants.
                        var doc = new EO.Pdf.PdfDocument(dataExchange.sFile) { Standard = pdfmode, EmbedFont = true };

                        if (saveSettings.ps.Rasterize)
                        {
                            // A non-positive horizontal resolution falls back to 100 dpi for
                            // rasterizing.
                            int rasterizeResolution = (saveSettings.ps.HorResolution <= 0) ? 100 : saveSettings.ps.HorResolution;
                            doc = Rasterize(doc, rasterizeResolution);
                        }

                        doc.Save(sOutFile);
                        // Records the output with its size on disk; the two timestamps are default
                        // DateTime values and the mw data is cloned per entry.
                        dataExchange.saOutFilesList.Add(new CFileData(sOutFile,
                                                                       FileTools.GetFileLength(sOutFile),
                                                                       new System.DateTime(),
                                                                       dataExchange.mw.Clone(),
                                                                       0,
                                                                       new System.DateTime(),
                                                                       -1));

                        return RC.ok;
                    }
                    else if (bHtml)
                    {
                        // Page size comes first from the save settings. Any non-positive dimension
                        // falls back to the loading setting and then to A4, one axis at a time.
                        CPageSize pageSize = (CPageSize)ls.GetValue("PDF.FromHtmlPageSize");

                        decimal pageCreationWidthInCM = saveSettings.pageCreationWidth;
                        if (pageCreationWidthInCM <= 0)
                            pageCreationWidthInCM = pageSize.width <= 0 ? Constants.a4PageSize.width : pageSize.width;

                        decimal pageCreationHeightInCM = saveSettings.pageCreationHeight;
                        if (pageCreationHeightInCM <= 0)
                            pageCreationHeightInCM = pageSize.height <= 0 ? Constants.a4PageSize.height : pageSize.height;


                        // The margins are divided by 100 before being subtracted from the page
                        // size. For a page 8.5 wide with left and right margins of 50 each, the
                        // output area starts at 0.5 and is 7.5 wide.
                        CPageMargins margins = (CPageMargins)ls.GetValue("HTML.PageMargins");
                        htmlOptions = new EO.Pdf.HtmlToPdfOptions()
                        {
                            PageSize = new SizeF((float)pageCreationWidthInCM, (float)pageCreationHeightInCM),
                            MaxLoadWaitTime = globalSettings.nTimeoutInMilliseconds,
                            OutputArea = new RectangleF((float)(margins.left / 100.0m), (float)(margins.top / 100.0m), (float)(pageCreationWidthInCM - ((margins.left + margins.right) / 100.0m)), (float)(pageCreationHeightInCM - ((margins.top + margins.bottom) / 100.0m))),
                            BaseUrl = srcFileFolderUri.AbsoluteUri,
                            ZoomLevel = (float)(double)ls.GetValue("HTML.ZoomLevel"),
                            AutoFitX = (HtmlToPdfAutoFitMode)ls.GetValue("HTML.AutoFitX"),
                            AutoFitY = (HtmlToPdfAutoFitMode)ls.GetValue("HTML.AutoFitY")
                        };
                    }
                    else
                    {
                        // SVG pages take the size declared in the file, with no upper limit. When
                        // the file gives none, SvgHelpers' default inch size is used, and the
                        // output area covers the whole page.
                        decimal defaultWidth, defaultHeight;
                        SvgHelpers svgHelpers = new SvgHelpers() { maxWidth = decimal.MaxValue, maxHeight = decimal.MaxValue };
                        if (!svgHelpers.TryGetDimensionDefaulted(dataExchange.sFile, out defaultWidth, out defaultHeight))
                        {
                            //If no explicit width and height are specified in svg file, use the default size.
                            defaultWidth = svgHelpers.@default.inchX;
                            defaultHeight = svgHelpers.@default.inchY;
                        }

                        htmlOptions = new HtmlToPdfOptions
                        {
                            PageSize = new SizeF((float)defaultWidth, (float)defaultHeight),
                            MaxLoadWaitTime = globalSettings.nTimeoutInMilliseconds,
                            OutputArea = new RectangleF(0.0f, 0.0f, (float)defaultWidth, (float)defaultHeight),
                            BaseUrl = srcFileFolderUri.AbsoluteUri,
                            //Precise Sizing
                            ZoomLevel = 0.0f,
                            AutoFitX = EO.Pdf.HtmlToPdfAutoFitMode.FitPaperWidth,
                            AutoFitY = EO.Pdf.HtmlToPdfAutoFitMode.FitPaperWidth
                        };
                    }

                    // Screen media and default mode unless the loading setting asks for print
                    // rendering, in which case print CSS and print mode are used together.
                    htmlOptions.UsePrintMedia = false;
                    htmlOptions.Mode = HtmlToPdfMode.Default;
                    if ((bool)ls.GetValue("EO.RenderHTMLAsForPrinting") == true)
                    {
                        htmlOptions.UsePrintMedia = true;
                        htmlOptions.Mode = HtmlToPdfMode.Print;
                    }

                    try
                    {
                        string sHTML = null;

                        // URLs skip reading because ConvertUrl fetches them itself; sHTML stays
                        // null for them.
                        if (!Common.IsURL(dataExchange.sFile))
                        {
                            // SVG is always read as UTF-8. HTML encoding is detected by
                            // HtmlEncodingDetector with the arguments (file, null, 1024); a null
                            // result falls through to the user's code page setting.
                            Encoding enc = bSvg ? Encoding.UTF8 : Utils.HtmlEncodingDetector.DetectEncoding(dataExchange.sFile, null, 1024);

                            if (enc == null)
                            {
                                //Rely on the user.
                                int nCodePage = (int)ls.GetValue("HTML.CodePage");
                                // A code page of -1 means the system default encoding; any other
                                // value is passed to GetEncoding, and an exception there is logged
                                // and leaves sHTML null.
                                if (nCodePage == -1)
                                {
                                    sHTML = File.ReadAllText(dataExchange.sFile, Encoding.Default);
                                }
                                else
                                {
                                    try
                                    {
                                        enc = Encoding.GetEncoding(nCodePage);
                                        sHTML = File.ReadAllText(dataExchange.sFile, enc);
                                    }
                                    catch (Exception e)
                                    {
                                        LogException(e);
                                    }
                                }
                            }
                            else
                            {
                                sHTML = File.ReadAllText(dataExchange.sFile, enc);
                            }
                        }

                        PathGeneratorInfo pgi = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile,
                                                                                dataExchange.sFile,
                                                                                sOutExt,
                                                                                0,
                                                                                saveSettings.sOutFolder,
                                                                                0,
                                                                                "",
                                                                                "");
                        string sOutFile = null;
                        // If no output path can be generated, the else branch still adds an entry,
                        // with length 0, and the method still returns ok.
                        if (Common.GenerateFilePath(pgi, this.m_logFilepath, dataExchange.mw, ref sOutFile))
                        {
                            InfoLog("sOutFile = " + sOutFile);

                            EO.Pdf.PdfStandard pdfmode = FileFormat.PDF.IsPDFA(saveSettings.pdfFormat) ? PdfStandard.PdfA : PdfStandard.None;

                            // The document is created empty and filled by HtmlToPdf; unlike the
                            // PDF branch, EmbedFont is not set here.
                            var doc = new EO.Pdf.PdfDocument() { Standard = pdfmode };

                            //Check if this is a URL
                            if (Common.IsURL(dataExchange.sFile))
                            {
                                EO.Pdf.HtmlToPdf.ConvertUrl(dataExchange.sFile, doc, htmlOptions);
                            }
                            else
                            {
                                EO.Pdf.HtmlToPdf.ConvertHtml(sHTML, doc, htmlOptions);
                            }
                            doc.Save(sOutFile);
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile,
                                                                         FileTools.GetFileLength(sOutFile),
                                                                         new System.DateTime(),
                                                                         dataExchange.mw.Clone(),
                                                                         0,
                                                                         new System.DateTime(),
                                                                         -1));
                        }
                        else
                        {
                            dataExchange.saOutFilesList.Add(new CFileData(sOutFile,
                                                                         0L,
                                                                         new System.DateTime(),
                                                                         dataExchange.mw.Clone(),
                                                                         0,
                                                                         new System.DateTime(),
                                                                         -1));
                        }
                        return RC.ok;
                    }
                    catch (Exception e)
                    {
                        LogException(e, dataExchange.sFile);
                        return RC.ffProcessingFailed;
                    }
                }
                return RC.ffProcessingFailed;
            }
            return RC.ffCOMInitFailed;
        }


        //----------------------------------------------------------------------
        public override RC PrintFile(ref Print_DataExchange dataExchange,
                                        CLoadingSettings ls)
        {
            // Returns noPrinterSpecified when no printer is named. Otherwise it loads and prints
            // the document, then maps the AfterPrint outcome: OK gives ok, Canceled gives
            // PrintingCancelled, no result before the timeout gives ffPrintingFailed, and any
            // other result gives ffProcessingFailed.
            LogMethodEntry();

            loadingSettings = ls;

            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
                return RC.noPrinterSpecified;

            SetCacheFolderPath(m_helperFolder);
            SetLicense();

            // The runner and view are kept in fields so that consecutive print jobs reuse one
            // browser instance; a view that is not ready is replaced rather than reused.
            if (m_ThreadRunner == null)
                m_ThreadRunner = new ThreadRunner();
            if (m_WebView == null)
                m_WebView = CreateWebView(m_ThreadRunner);
            else
            {
                if(!m_WebView.IsReady)
                    m_WebView = CreateWebView(m_ThreadRunner);
            }

            // Blocks until the page has loaded, so the DOM title change and Print below act on the
            // finished document.
            m_WebView.LoadUrlAndWait(dataExchange.sFile);

            var psMargins = (CPageMargins)ls.GetValue("HTML.PageMargins");
            int nPaperSize = dataExchange.PrintSettings.nPaperSizeID;
            // A paper size ID of -2 is looked up as -1.
            if (nPaperSize == -2)
                nPaperSize = -1;

            //Get required paper size
            System.Drawing.Printing.PaperSize psPageSize = m_PrintersAbilities.GetPageSize(dataExchange.PrintSettings.sPrinterName, (EPaperSizeId)nPaperSize);

            //Convert settings from ODPrinter PrintSettings to standart PrintSettings
            CPageSettingsStorage pageSettings = m_PrintersAbilities.GetPageSettingsStorage(dataExchange.PrintSettings.sPrinterName, psPageSize);

            //Calculate margins      
            float fLeftMargin = pageSettings.PrintableArea.Left + (float)psMargins.left + dataExchange.PrintSettings.nHorOffset;
            // Margins are in hundredths of an inch. The right and bottom ones are the unprintable
            // strip on that side plus 1 plus the user margin. For a paper width of 850 with a
            // printable area starting at 25 and 800 wide, that is 850 - 25 - 800 + 1 = 26 before
            // the user margin. The left and top margins also add the job's horizontal and vertical
            // offsets.
            float fRightMargin = pageSettings.PaperSize.Width - pageSettings.PrintableArea.Left - pageSettings.PrintableArea.Width + 1 + (float)psMargins.right;
            float fTopMargin = pageSettings.PrintableArea.Top + (float)psMargins.top + dataExchange.PrintSettings.nVerOffset;
            float fBottomMargin = pageSettings.PaperSize.Height - pageSettings.PrintableArea.Top - pageSettings.PrintableArea.Height + 1 + (float)psMargins.bottom;

            System.Drawing.Printing.PrinterSettings printerSettings = new System.Drawing.Printing.PrinterSettings()
            {
                PrinterName = dataExchange.PrintSettings.sPrinterName,
                Copies = (short)dataExchange.PrintSettings.nCopies
            };

            // Only the four listed duplex values are copied; any other result leaves the
            // PrinterSettings duplex at its default.
            switch (m_PrintersAbilities.GetDuplex(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nDuplexMode))
            {
                case System.Drawing.Printing.Duplex.Horizontal:
                    printerSettings.Duplex = System.Drawing.Printing.Duplex.Horizontal;
                    break;
                case System.Drawing.Printing.Duplex.Vertical:
                    printerSettings.Duplex = System.Drawing.Printing.Duplex.Vertical;
                    break;
                case System.Drawing.Printing.Duplex.Simplex:
                    printerSettings.Duplex = System.Drawing.Printing.Duplex.Simplex;
                    break;
                case System.Drawing.Printing.Duplex.Default:
                    printerSettings.Duplex = System.Drawing.Printing.Duplex.Default;
                    break;
            }

            //Set collate settings
            if (dataExchange.PrintSettings.nCollate != ECollationMode.AsInPrinter)
            {
                printerSettings.Collate = (dataExchange.PrintSettings.nCollate != ECollationMode.Off);
            }

            System.Drawing.Printing.PageSettings pageSettingsInternal = new System.Drawing.Printing.PageSettings()
            {
                Color = !(dataExchange.PrintSettings.nColorMode == EPrinterColorMode.Grayscale),
                Landscape = m_PrintersAbilities.GetLandscape(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nPageOrientation),
                PaperSize = psPageSize,
                PaperSource = m_PrintersAbilities.GetPaperSource(dataExchange.PrintSettings.sPrinterName, (ESourceTrayId)dataExchange.PrintSettings.nSourceTrayID),
                PrinterResolution = m_PrintersAbilities.GetResolution(dataExchange.PrintSettings.sPrinterName, dataExchange.PrintSettings.nResolutionID),
                Margins = new System.Drawing.Printing.Margins((int)Math.Round(fLeftMargin),
                                                                            (int)Math.Round(fRightMargin),
                                                                            (int)Math.Round(fTopMargin),
                                                                            (int)Math.Round(fBottomMargin)),
                PrinterSettings = printerSettings
            };

            // Reset before subscribing, so a result left from an earlier job cannot end the wait
            // early.
            m_PrintResult = EPrintResult.Unknown;
            EO.WebBrowser.WebView webView = (EO.WebBrowser.WebView)m_WebView;
            // The handler is attached per call and removed after the wait; removing a new delegate
            // for the same method and target detaches it.
            webView.AfterPrint += new EO.WebBrowser.AfterPrintHandler(WebView_AfterPrint);

            //If there's a document.title, then Chrome-like pdf prints utilize it, else 'pageNameAndJobName' is used.
            FileType type = default;
            RC rc = CHelperBase.m_FileInfo.GetFileType(dataExchange.sFile, ref type);
            // For non-HTML inputs the DOM title is set to the job name, which the printed output
            // then uses as its title; HTML pages keep their own title.
            if (rc == RC.ok && type != FileType.Html)
            {
                EO.WebBrowser.DOM.Document document = webView.GetDOMWindow()?.document;
                if (document != null)
                    document.title = Common.GetPrintJobName(dataExchange);
            }
            webView.Print(printerSettings, pageSettingsInternal);


            int k = 0;
            // The wait polls every 500 ms. With a 30000 ms timeout, iterations is 60 and the loop
            // stops after k passes 60, which is 61 sleeps or about 30.5 s, unless AfterPrint sets
            // a result first.
            int iterations = (int)Math.Round(globalSettings.nTimeoutInMilliseconds / 500.0d);
            while (m_PrintResult == EPrintResult.Unknown)
            {
                if (k > iterations)
                {
                    break;
                }
                System.Threading.Thread.Sleep(500);
                k++;
            }


            webView.AfterPrint -= new EO.WebBrowser.AfterPrintHandler(WebView_AfterPrint);

            switch (m_PrintResult)
            {
                case EPrintResult.OK:
                    return RC.ok;

                case EPrintResult.Canceled:
                    return RC.PrintingCancelled;

                case EPrintResult.Unknown:
                    return RC.ffPrintingFailed;

                default:
                    return RC.ffProcessingFailed;
            }
        }


        //----------------------------------------------------------------------
        public override RC FillHelperInfo(Utils.AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Declines to register on server versions older than Windows Server 2003 and on client
            // versions older than Windows XP.
            if (Utils.OSVersionInfo.IsWindowsServer())
            {
                if (Utils.OSVersionInfo.VersionNumber < Utils.OSVersionInfo.EVersionNumber.Windows2003Server)
                    return RC.notSupportedByOS;
            }
            else
            {
                if (Utils.OSVersionInfo.VersionNumber < Utils.OSVersionInfo.EVersionNumber.WindowsXP)
                    return RC.notSupportedByOS;
            }

            switch (dataExchange.procedureID)
            {
                //------------------------------------------------------
                case EProcID.ConvertFile:

                    // Conversion accepts HTML, SVG and PDF and produces only PDF, matching the
                    // three branches in ConvertFile.
                    dataExchange.srcFilesList = new List<EFileType>()
                    {
                        EFileType.Html, EFileType.Svg, EFileType.Pdf
                    };

                    dataExchange.dstFilesList = new List<EFileType>()
                    {
                        EFileType.Pdf
                    };

                    break;

                //------------------------------------------------------
                case EProcID.Print:
                // All print procedures share one list of accepted inputs, which adds MHT and XML
                // to the loaded-in-browser types; no destination list is set for printing.
                case EProcID.PrintDuplex:
                case EProcID.PrintInGrayscale:
                case EProcID.PrintPaperSizeID:
                case EProcID.PrintInColor:
                    dataExchange.srcFilesList = new List<EFileType>()
                    {
                        EFileType.Html, EFileType.Mht, EFileType.Svg, EFileType.Xml
                    };
                    break;

                //------------------------------------------------------
                default:
                    // Any procedure not listed is reported as unsupported, so the caller does not
                    // route it to this helper.
                    return RC.unsupportedTP;

            }//switch				

            return RC.ok;
        }

    }//class EOPdfHelper

}//namespace CaldaZa
