/*
 * Opens word-processing files with Aspose.Words and runs one task on the loaded Document:
 * printing, converting to PDF, XPS, TIFF, DOCX or text, counting pages or color pages, normalizing
 * a page range, or reading a SharePoint ID. Each public entry point first stores the loading
 * settings in loadingSettings, then gives ProcessFile a lambda for its task. ProcessFile sets the
 * licenses and opens the file, trying each password in turn. It installs the progress callbacks
 * and, for print and convert jobs, applies page size, margins and image downscaling before calling
 * the lambda. Opening also applies settings-driven mail merge, comment removal, field updates,
 * revision acceptance and plain-text formatting.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using static CaldaZa.ITaskProc;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Layout;
using Aspose.Words.Loading;
using Aspose.Words.Markup;
using Aspose.Words.Saving;
using Utils;
using Font = Aspose.Words.Font;
using PaperSize = Aspose.Words.PaperSize;

// ReSharper disable once CheckNamespace
namespace CaldaZa
{
    /// <summary>
    /// This class implement printing via Aspose.Words library
    /// </summary>
    public partial class AsposeWordsHelper : CPrintingBase
    {
        /// <summary>
        /// Passes the helper's type name, folder, global settings and printer abilities to the base
        /// initializer; the callback stays null when gs is null, and ProcessFile then creates no
        /// layout callback.
        /// </summary>
        public AsposeWordsHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs?.Callback;
        }

        public override void Dispose()
        {
            
        }

        /// <summary>
        /// Both licenses are set before every file, because DoMailMerge reads its data source
        /// through Aspose.Cells as well as Aspose.Words.
        /// </summary>
        void SetLicense()
        {
            LogMethodEntry();
            AsposeLicenses.SetWordsLicense(m_logFilepath);
            AsposeLicenses.SetCellsLicense(m_logFilepath);
        }

        /// <summary>
        /// Fills the document's merge fields from the first data row of a spreadsheet and performs
        /// a single-record merge; any failure is logged and swallowed, so opening goes on without
        /// the merge.
        /// </summary>
        private void DoMailMerge(Document myDoc, string sMMDataSource)
        {
            LogMethodEntry();
            if (myDoc == null)
                return;
     
            try
            {
                // A non-empty argument overrides the data source stored in the document; otherwise
                // the document's own source is used, and with neither nothing happens.
                if (!string.IsNullOrEmpty(sMMDataSource))
                    myDoc.MailMergeSettings.DataSource = sMMDataSource;
                if (!string.IsNullOrEmpty(myDoc.MailMergeSettings.DataSource))
                {
                    using (var workbook = new Aspose.Cells.Workbook(myDoc.MailMergeSettings.DataSource))
                    {
                        var fieldNames = new List<C2Strings>();
                        // With no merge field names, the method returns before anything is read
                        // from the workbook.
                        var docFieldNames = myDoc.MailMerge?.GetFieldNames();
                        if (docFieldNames == null)
                            return;
                        foreach (var fn in docFieldNames)
                        {
                            fieldNames.Add(new C2Strings(fn, ""));
                        }

                        var query = myDoc.MailMergeSettings.Query;
                        var from = "SELECT * FROM";
                        var sheetName = "";
                        // The sheet name comes only from a query of the form SELECT * FROM
                        // `Sheet1$`: spaces, then backticks, then dollar signs are trimmed in that
                        // order, leaving Sheet1; any other query leaves the name empty and skips
                        // the merge.
                        if (query.StartsWith(from, StringComparison.InvariantCultureIgnoreCase))
                        {
                            sheetName = query.Substring(from.Length);
                            sheetName = sheetName.Trim(" ", true, StringComparison.OrdinalIgnoreCase);
                            sheetName = sheetName.Trim("`", true, StringComparison.OrdinalIgnoreCase);
                            sheetName = sheetName.Trim("$", true, StringComparison.OrdinalIgnoreCase);
                        }

                        if (!string.IsNullOrEmpty(sheetName))
                        {
                            var data = new List<C2Strings>();
                            using (var worksheet = workbook.Worksheets[sheetName])
                            {
                                // MaxDataColumn is the zero-based index of the last column with
                                // data, which is why the loop bound is inclusive.
                                var columns = worksheet.Cells.MaxDataColumn;
                                var rows = worksheet.Cells.MaxDataRow;
                                for (var col = 0; col <= columns; col++)
                                {
                                    // Only two rows are read: row 0 supplies the column names and
                                    // row 1 the values, so any later rows are ignored.
                                    var key = worksheet.Cells.GetCell(0, col)?.StringValue;
                                    var value = worksheet.Cells.GetCell(1, col)?.StringValue;
                                    // Names are normalized to match merge field naming, e.g. "Due
                                    // Date" becomes "Due_Date" and "P/N." becomes "PN".
                                    key = key?.Replace(" ", "_");
                                    key = key?.Replace("/", "");
                                    key = key?.Replace(".", "");
                                    data.Add(new C2Strings(key, value));
                                }
                            }

                            foreach (var item in fieldNames)
                            {
                                var itemName = item.Item1;
                                // A field named "M_Total" is looked up as "Total"; the stored
                                // field name keeps its prefix for the Execute call.
                                if (itemName.StartsWith("M_"))
                                {
                                    itemName = itemName.Substring(2);
                                }

                                foreach (var item2 in data)
                                {
                                    // Matching is ordinal and case-sensitive, and the first column
                                    // with that name wins.
                                    if (string.Compare(item2.Item1, itemName) == 0)
                                    {
                                        // The value is written into the field entry itself, so the
                                        // later loop sees it.
                                        item.item2 = item2.item2;
                                        break;
                                    }
                                }
                            }

                            // Only fields that received a non-empty value are merged; the two
                            // lists grow together, so each name stays paired with its value by
                            // index.
                            List<string> saFields = new List<string>();
                            List<string> saValues = new List<string>();
                            foreach (var item in fieldNames)
                            {
                                if (!string.IsNullOrEmpty(item.item2))
                                {
                                    saFields.Add(item.Item1);
                                    saValues.Add(item.item2);
                                }
                                else
                                    WarningLog("Unambe to find value for: " + item.Item1);
                            }
                            myDoc.MailMerge.Execute(saFields.ToArray(), saValues.ToArray());
                        }
                    }
                }
            }
            catch (Exception e)
            {
                LogException(e, null);
            }
        }

        /// <summary>
        /// Loads the file with one password and maps each load exception to a return code; the
        /// incorrect-password code lets OpenEncriptedFile try the next password. After a successful
        /// load the settings-driven post-processing runs, and its errors are logged without
        /// changing the result.
        /// </summary>
        RC OpenEncriptedFileHelper(string sFile, string sPassword, out Document myDoc, string sMMDataSource)
        {
            LogMethodEntry();
            myDoc = null;
            string fileExt = FileTools.GetFileExt(sFile)?.ToLower();
            if (fileExt == ".mht" || fileExt == ".mhtml" ||
                fileExt == ".htm" || fileExt == ".html")
            {
                // Only HTML and MHT sources get this; the setting is process-wide and stays in
                // effect for later connections in the process.
                System.Net.ServicePointManager.SecurityProtocol = (SecurityProtocolType)(System.Net.SecurityProtocolType.Tls12 |
                    System.Net.SecurityProtocolType.Tls11);
            }

            // TxtLoadOptions derives from LoadOptions, so the password applies to every format,
            // while the leading-space trimming affects plain-text input.
            TxtLoadOptions loadOptions = new TxtLoadOptions
            {
                Password = sPassword, LeadingSpacesOptions = TxtLeadingSpacesOptions.Trim
            };
            try
            {
                myDoc = new Document(sFile, loadOptions);
            }
            catch (IncorrectPasswordException e)
            {
                LogException(e, sFile);
                return RC.EXITCODE_ERROR_INCORRECT_FILE_PASSWORD;
            }
            catch (FileCorruptedException e)
            {
                LogException(e, sFile);
                return RC.EXITCODE_ERROR_CORRUPT;
            }
            catch (UnsupportedFileFormatException e)
            {
                LogException(e, sFile);
                return RC.EXITCODE_ERROR_UNSUPPORTED_FORMAT;
            }
            catch (DocumentReaderPluginLoadException e)
            {
                LogException(e, sFile);
                return RC.EXITCODE_ERROR_NO_HELPER_FOR_TASK;
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return RC.EXITCODE_ERROR_OPEN;
            }

            try
            {
                // Spelling and grammar marks are turned off so they do not appear in printed or
                // converted output.
                myDoc.ShowGrammaticalErrors = false;
                myDoc.ShowSpellingErrors = false;
                // Each setting is cast to bool; a missing or non-boolean value throws, and the
                // catch below then skips every later step in this block.
                if ((bool)loadingSettings.GetValue("DOC.MailMerge"))
                {
                    DoMailMerge(myDoc, sMMDataSource);
                }
                if ((bool)loadingSettings.GetValue("DOC.SkipComments"))
                {
                    myDoc.GetChildNodes(NodeType.Comment, true).Clear();
                }
                if ((bool)loadingSettings.GetValue("DOC.UpdateFields"))
                {
                    // Fields are updated under en-US so dates and numbers in field results do not
                    // follow the machine's culture; the previous culture is restored afterwards.
                    var saveLocale = Thread.CurrentThread.CurrentCulture;
                    Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");

                    myDoc.UpdateFields();

                    Thread.CurrentThread.CurrentCulture = saveLocale;
                }
                if ((bool)loadingSettings.GetValue("DOC.HideRevisions"))
                {
                    // Revisions are accepted, so output shows the document as if every tracked
                    // change had been applied.
                    myDoc.RevisionsView = RevisionsView.Original;
                    myDoc.AcceptAllRevisions();
                }
            }
            catch (Exception e)
            {
                LogException(e, sFile);
            }
            // Set text line spacing
            if (fileExt == ".txt")
            {
                // For .txt files the line spacing is the setting plus the font size, applied only
                // when both exist, e.g. spacing 2 and size 10 give 12 points per line.
                decimal fontSize = new decimal();
                if (loadingSettings.GetValue("TEXT.LineSpacing") is double _dLineSpacing)
                {
                    if (loadingSettings.TryGetNumericValue("TEXT.FontSize", out fontSize)) //if font size isn't specified don't change anything
                    {
                        foreach (Paragraph p in myDoc.GetChildNodes(NodeType.Paragraph, true))
                        {
                            p.ParagraphFormat.LineSpacing = _dLineSpacing + (double)fontSize;
                        }
                    }
                }
                // The font is changed only when a log font, a font size and a color are all set;
                // weight above 500 counts as bold (700 is bold, 400 is not) and italic comes from
                // the font flags.
                CLogFont fontFromSettings = loadingSettings.GetValue("TEXT.LogFont") as CLogFont;
                if (fontFromSettings != null && loadingSettings.TryGetNumericValue("TEXT.FontSize", out fontSize))
                {
                    if (loadingSettings.GetValue("TEXT.Color") is System.Drawing.Color fontColor)
                    {
                        FontChanger fcv = new FontChanger()
                        {
                            mNewFont = fontFromSettings.sFaceName,
                            mSize = (double)fontSize,
                            mBold = (int)fontFromSettings.nWeight > 500,
                            mColor = fontColor,
                            mItalic = (fontFromSettings.nFlags & CLogFont.FontFlags.PDFFONT_ITALIC) != 0,
                            mUnderline = false
                        };
                        myDoc.Accept(fcv);
                    }
                }
            }
            // Success is returned even when post-processing logged an error, because the document
            // itself did load.
            return RC.EXITCODE_SUCCESS;
        }

        /// <summary>
        /// With a null or empty set, one attempt is made with no password. Otherwise each password
        /// is tried until a result other than incorrect-password comes back, whether success or
        /// another error. An empty entry is tried as no password, and if every password is wrong,
        /// that code is returned. HashSet order is not defined, so the order of attempts is not
        /// either.
        /// </summary>
        RC OpenEncriptedFile(string sFile, HashSet<string> saPassword, out Document myDoc, string sMMDataSource)
        {
            LogMethodEntry();
            myDoc = null;

            if (saPassword.IsNullOrEmpty())
            {
                return OpenEncriptedFileHelper(sFile, null, out myDoc, sMMDataSource);
            }

            RC rc = RC.EXITCODE_ERROR_UNKNOWN;
            foreach (string itListItem in saPassword)
            {
                rc = OpenEncriptedFileHelper(sFile, itListItem.IsNullOrEmpty() ? null : itListItem, out myDoc, sMMDataSource);
                if (RC.EXITCODE_ERROR_INCORRECT_FILE_PASSWORD != rc)
                {
                    return rc;
                }
            }

            return rc;
        }

        /// <summary>
        /// The opened document goes back to the caller through myDoc, which is null on failure.
        /// </summary>
        RC OpenFile(string sFile, HashSet<string> saPassword, out Document myDoc,  string sMMDataSource)
        {
            LogMethodEntry();
            myDoc = null;

            return OpenEncriptedFile(sFile, saPassword, out myDoc, sMMDataSource);
        }

        /// <summary>
        /// Builds a new document with the first section's page size and margins and writes the
        /// header in 10-point black text, followed by a rule. The original document is then
        /// appended after it, and the caller's reference is replaced with the combined document.
        /// </summary>
        void AddMessageHeader(ref Document myDoc, string sMessageHeader)
        {
            if (myDoc == null || sMessageHeader.IsNullOrEmpty())
                return;
            string sHeaderFontName = (string)loadingSettings.GetValue("MSG.HeaderFontName");
            // UpdatePageLayout() is necessary for PageCount call
            myDoc.UpdatePageLayout();
            // Create new page
            Document newpage = new Document();
            newpage.FirstSection.PageSetup.PageWidth = myDoc.FirstSection.PageSetup.PageWidth;
            newpage.FirstSection.PageSetup.PageHeight = myDoc.FirstSection.PageSetup.PageHeight;
            newpage.FirstSection.PageSetup.LeftMargin = myDoc.FirstSection.PageSetup.LeftMargin;
            newpage.FirstSection.PageSetup.TopMargin = myDoc.FirstSection.PageSetup.TopMargin;
            newpage.FirstSection.PageSetup.RightMargin = myDoc.FirstSection.PageSetup.RightMargin;
            newpage.FirstSection.PageSetup.BottomMargin = myDoc.FirstSection.PageSetup.BottomMargin;
            DocumentBuilder builder = new DocumentBuilder(newpage);
            builder.ParagraphFormat.Alignment = ParagraphAlignment.Left;
            builder.Font.Color = System.Drawing.Color.Black;
            builder.Font.Bold = false;
            builder.Font.Size = 10;
            builder.Font.Name = sHeaderFontName.IsNullOrEmpty() ? builder.Font.Name : sHeaderFontName;
            builder.Font.Shading.BackgroundPatternColor = System.Drawing.Color.White;
            builder.Write(sMessageHeader);
            // The rule spans the text width, e.g. 612 - 72 - 72 = 468 points on a Letter page with
            // one-inch margins.
            var shape = new Shape(newpage.Document, ShapeType.Line)
            {
                Width = builder.PageSetup.PageWidth - builder.PageSetup.LeftMargin - builder.PageSetup.RightMargin,
                FillColor = System.Drawing.Color.Black,
                Filled = true,
                Height = 1.5
            };
            builder.InsertNode(shape);
            builder.Writeln();
            // break page
            if ((bool)loadingSettings.GetValue("MSG.PageBreakAfterMessageHeader"))
                myDoc.FirstSection.PageSetup.SectionStart = SectionStart.NewPage;
            else
                myDoc.FirstSection.PageSetup.SectionStart = SectionStart.Continuous;

            // write a second document at the end of the first document
            newpage.AppendDocument(myDoc, ImportFormatMode.KeepSourceFormatting);
            // Through ref, the caller now holds the combined document; the original is only its
            // appended part.
            myDoc = newpage;
        }

        /// <summary>
        /// Shared pipeline for every entry point. It opens the file, sets up progress reporting,
        /// prepares pages for print and convert jobs, then calls fpf with the opened Document and
        /// returns its result.
        /// </summary>
        RC ProcessFile(CDataExchange dataExchange, Func<object, CDataExchange, RC> fpf)
        {
            LogMethodEntry();
            SetLicense();
            string sMMDataSource = (string)loadingSettings.GetValue("DOC.MailMergeDataSource");
            RC rc = OpenFile(dataExchange.sFile, dataExchange.saPassword, out Document myDoc, sMMDataSource);
            if (RC.EXITCODE_SUCCESS != rc)
            {
                // A wrong password ends the attempt for every helper, since no other helper can
                // open the file with the same passwords.
                if (rc == RC.EXITCODE_ERROR_INCORRECT_FILE_PASSWORD)
                {
                    dataExchange.bCanTryAnotherHelper = false;
                }
                return rc;
            }
            
            // Progress has a single grain of weight 1.0, labeled Print for print jobs and
            // ConvertFile for every other exchange type.
            m_cbData = new CDataCallback();

            if (dataExchange.GetType() == typeof(Print_DataExchange))
            {
                m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.Print, duration = 1.0m });
            }
            else
            {
                m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.ConvertFile, duration = 1.0m });
            }

            // The holder spans the layout and the task itself and is disposed on every return
            // inside this block.
            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                // A layout callback is installed only when the setting is on and a progress
                // callback exists; otherwise the layout callback is cleared so no stale one
                // remains.
                bool useRenderPageLayoutCallback = (bool)loadingSettings.GetValue("Aspose.RenderPageLayoutCallback");
                if (useRenderPageLayoutCallback)
                {
                    RenderPageLayoutCallback renderPageLayoutCallback = null;
                    if (m_Callback != null)
                    {
                        renderPageLayoutCallback = new RenderPageLayoutCallback();
                        renderPageLayoutCallback.m_Callback = m_Callback;
                        renderPageLayoutCallback.m_cbData = m_cbData;
                    }

                    myDoc.LayoutOptions.Callback = renderPageLayoutCallback;
                }
                else
                {    
                    myDoc.LayoutOptions.Callback = null;
                }

                // A false result means the progress callback asked to stop, so the task is not
                // run.
                if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, 0))
                {
                    return RC.EXITCODE_ERROR_CANCELLED_DOCUMENTCALLBACK;
                }

                decimal specifiedWidth = 0;
                decimal specifiedHeight = 0;
                CPageMargins pm = null;

                // Only print and convert jobs get page configuration; info requests get the
                // document as loaded.
                Type dxType = dataExchange.GetType();
                if (dxType == typeof(Print_DataExchange))
                {
                    Print_DataExchange dx = (Print_DataExchange)dataExchange;
                    Common.FillPageCofiguration(null, dx.helperID, dataExchange.sFile, loadingSettings, ref specifiedWidth, ref specifiedHeight, ref pm);
                }
                else if (dxType == typeof(Convert_DataExchange))
                {
                    Convert_DataExchange dx = (Convert_DataExchange)dataExchange;
                    Common.FillPageCofiguration((CMultipageSaveSettings)dx.SaveSettings, dx.helperID, dataExchange.sFile, loadingSettings, ref specifiedWidth, ref specifiedHeight, ref pm);
                }
                else
                {
                    return fpf(myDoc, dataExchange);
                }

                // A width or height of 0 leaves that dimension unchanged; the boolean result is
                // not checked.
                ChangeCanvasSize(myDoc, (float)specifiedWidth, (float)specifiedHeight, pm);
                if ((bool)loadingSettings.GetValue("DOC.DownscaleShapesToPageSize"))
                {
                    DownscaleShapesToPageSize(myDoc);
                }
                rc = fpf(myDoc, dataExchange);
            }
            return rc;
        }

        /// <summary>
        /// Applies margins and then page size to every section and returns false after logging an
        /// exception. A negative margin value means keep the section's own margin.
        /// </summary>
        bool ChangeCanvasSize(Document myDoc, float w, float h, CPageMargins pm)
        {
            LogMethodEntry();
            try
            {
                if (pm != null)
                {
                    foreach (Section section in myDoc.Sections)
                    {
                        if (pm.left >= 0)
                            section.PageSetup.LeftMargin = (double)pm.left;
                        if (pm.top >= 0)
                            section.PageSetup.TopMargin = (double)pm.top;
                        if (pm.right >= 0)
                            section.PageSetup.RightMargin = (double)pm.right;
                        if (pm.bottom >= 0)
                            section.PageSetup.BottomMargin = (double)pm.bottom;
                    }
                }

                if (w > 0)
                {
                    //Ensure size is proper
                    w = Math.Min(w, 2 * 72 * 11);
                    w = Math.Max(w, 72f / 10);

                    foreach (Section section in myDoc.Sections)
                    {
                        // When the new width is narrower than both margins together, each margin
                        // becomes half the width, e.g. w = 50 with 72 + 72 margins sets both to
                        // 25.
                        if (w < section.PageSetup.LeftMargin + section.PageSetup.RightMargin)
                        {
                            section.PageSetup.LeftMargin = w / 2;
                            section.PageSetup.RightMargin = w / 2;
                        }
                        section.PageSetup.PageWidth = w;
                    }
                }

                if (h > 0)
                {
                    // Height follows the same 7.2 to 1584 point clamp and margin rule as width.
                    h = Math.Min(h, 2 * 72 * 11);
                    h = Math.Max(h, 72f / 10);

                    foreach (Section section in myDoc.Sections)
                    {
                        if (h < section.PageSetup.TopMargin + section.PageSetup.BottomMargin)
                        {
                            section.PageSetup.TopMargin = h / 2;
                            section.PageSetup.BottomMargin = h / 2;
                        }
                        section.PageSetup.PageHeight = h;
                    }
                }

                return true;
            }
            catch (Exception e)
            {
                LogException(e, null);
            }
            return false;
        }
        
        /// <summary>
        /// Shrinks images larger than their section's text area, keeping their aspect ratio; other
        /// shapes are left as they are.
        /// </summary>
        bool DownscaleShapesToPageSize(Document myDoc)
        {
            LogMethodEntry();

            foreach (Section section in myDoc.Sections)
            {
                // The text area is the page size less the margins, e.g. 612 x 792 with one-inch
                // margins gives 468 x 648.
                SizeF pageSize = new SizeF(
                    (float)(section.PageSetup.PageWidth - section.PageSetup.LeftMargin - section.PageSetup.RightMargin),
                    (float)(section.PageSetup.PageHeight - section.PageSetup.TopMargin - section.PageSetup.BottomMargin)
                );
                foreach (Shape shape in section.GetChildNodes(NodeType.Shape, true))
                {
                    if (shape.ShapeType == ShapeType.Image)
                    {
                        double scale = 0;
                        double newShapeWidth = 0;
                        double newShapeHeight = 0;
                        if (pageSize.Width < shape.Width)
                        {
                            scale = (float)(shape.Width / pageSize.Width);
                        }

                        if (pageSize.Height < shape.Height)
                        {
                            // The scale is the larger overflow ratio, e.g. a 936 x 324 image in a
                            // 468 x 648 area gives scale 2 and becomes 468 x 162.
                            scale = (float)Math.Max(scale, shape.Height / pageSize.Height);
                        }

                        if (scale > 1.0)
                        {
                            newShapeWidth = shape.Width / scale;
                            newShapeHeight = shape.Height / scale;

                            shape.Width = newShapeWidth;
                            shape.Height = newShapeHeight;
                        }
                    }

                }
            }
            return true;
        }

        /// <summary>
        /// Maps a printer paper size to the Aspose enum; null or any unmapped kind gives Custom,
        /// which PrintFileInternal treats as leaving the section's paper size as is.
        /// </summary>
        static PaperSize MS2Aspose(System.Drawing.Printing.PaperSize ps)
        {
            if (ps == null) return PaperSize.Custom;
            switch (ps.Kind)
            {
                case System.Drawing.Printing.PaperKind.A5: return PaperSize.A5;
                case System.Drawing.Printing.PaperKind.A4: return PaperSize.A4;
                case System.Drawing.Printing.PaperKind.A3: return PaperSize.A3;
                case System.Drawing.Printing.PaperKind.B5: return PaperSize.B5;
                case System.Drawing.Printing.PaperKind.B4: return PaperSize.B4;
                case System.Drawing.Printing.PaperKind.Executive: return PaperSize.Executive;
                case System.Drawing.Printing.PaperKind.Folio: return PaperSize.Folio;
                case System.Drawing.Printing.PaperKind.Ledger: return PaperSize.Ledger;
                case System.Drawing.Printing.PaperKind.Legal: return PaperSize.Legal;
                case System.Drawing.Printing.PaperKind.Letter: return PaperSize.Letter;
                case System.Drawing.Printing.PaperKind.DLEnvelope: return PaperSize.EnvelopeDL;
                case System.Drawing.Printing.PaperKind.Quarto: return PaperSize.Quarto;
                case System.Drawing.Printing.PaperKind.Statement: return PaperSize.Statement;
                case System.Drawing.Printing.PaperKind.Tabloid: return PaperSize.Tabloid;
                case System.Drawing.Printing.PaperKind.Standard10x14: return PaperSize.Paper10x14;
                case System.Drawing.Printing.PaperKind.Standard11x17: return PaperSize.Paper11x17;
            }
            return PaperSize.Custom;
        }

        /// <summary>
        /// Converts a Word-style range, which counts sections, into plain page numbers. Each
        /// section is laid out alone in a temporary document to count its pages, giving one
        /// cumulative first/last pair per section. The parsed result is joined as text such as
        /// "1-2,4"; empty input or a parse error returns an empty string.
        /// </summary>
        string GetPageRangesFromSections(Document myDoc, string sPageRange)
        {
            if (myDoc == null || myDoc.Sections == null || string.IsNullOrEmpty(sPageRange))
                return "";
            //  sections is a "virtual pages", they don't reflect real visual pages

            var secToPg = new List<Tuple<int, int>>();
            int start = 0;
            for (int i = 0; i < myDoc.Sections.Count; i++)
            {
                Section sec = myDoc.Sections[i];
                Document oSectionBased = new Document();
                oSectionBased.Sections.Clear();
                oSectionBased.Sections.Add(
                    oSectionBased.ImportNode(sec, true));
                oSectionBased.UpdatePageLayout();
                // Trace for sections of 2 and 3 pages: first (1, 2) with start becoming 2, then
                // (3, 5) with start becoming 5.
                int thisLength = start + 1;
                int thisEnd = start = thisLength + oSectionBased.PageCount - 1;

                secToPg.Add(new Tuple<int, int>(thisLength, thisEnd));
            }

            List<Tuple<int, int>> resultRange;
            string error;
            if (!PageRangeWrapper.TryParseWordPageRange(sPageRange, secToPg, out resultRange, out error))
            {
                ErrorLog(error);
                return "";
            }

            string sResultPageRanges = "";
            foreach (var range in resultRange)
            {
                if (range.Item1 == range.Item2)
                    sResultPageRanges += range.Item1.ToString() + ",";
                else
                    sResultPageRanges += range.Item1.ToString() + "-" + range.Item2.ToString() + ",";

            }
            // Only the trailing comma left by the loop is removed.
            return sResultPageRanges.TrimEnd(",", true, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Prints with the printer settings of the job, applying paper size, orientation and tray
        /// to every section. The whole document goes out for "all", otherwise each page range is a
        /// separate print call. nPrintedPages is reset first, so a rejected or failed job reports 0
        /// plus any ranges already printed.
        /// </summary>
        RC PrintFileInternal(Document myDoc, Print_DataExchange dataExchange)
        {
            dataExchange.nPrintedPages = 0;
            LogMethodEntry();

            if (dataExchange.PrintSettings.nCopies < 1)
            {
                ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies);
                return RC.EXITCODE_ERROR_ILLEGAL_ARGUMENT;
            }
            if (dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty())
            {
                ErrorLog("PrintFileInternal() failed: Invalid printer name");
                return RC.EXITCODE_ERROR_NO_SUCH_PRINTER;
            }

            if (dataExchange.PrintSettings.sPageRange.IsNullOrEmpty())
            {
                return RC.EXITCODE_ERROR_NO_PAGES_RECOGNIZED;
            }

            RC rc = RC.EXITCODE_ERROR_PRINTING;
            try
            {
                PrinterSettings ps = new PrinterSettings
                {
                    PrinterName = dataExchange.PrintSettings.sPrinterName,
                    Copies = (short)dataExchange.PrintSettings.nCopies,
                    PrintToFile = false
                };
                // Printing to a file takes effect only when the flag is set and a path is given.
                if (dataExchange.PrintSettings.bPrintToFile && !string.IsNullOrEmpty(dataExchange.PrintSettings.sPrintoutFilePath))
                {
                    ps.PrintToFile = dataExchange.PrintSettings.bPrintToFile;
                    ps.PrintFileName = dataExchange.PrintSettings.sPrintoutFilePath;
                }
               
                // AsInPrinter keeps the printer default; values 0 and 1 set collation off or on,
                // and any other value leaves it unchanged.
                switch (dataExchange.PrintSettings.nCollate)
                {
                    case ECollationMode.AsInPrinter:
                        break;
                    default:
                        if ((int)dataExchange.PrintSettings.nCollate >= 0 && (int)dataExchange.PrintSettings.nCollate <= 1)
                            ps.Collate = ((int)dataExchange.PrintSettings.nCollate > 0);
                        break;
                }
                // Set duplex mode
                ps.Duplex = this.m_PrintersAbilities.GetDuplex(ps.PrinterName, dataExchange.PrintSettings.nDuplexMode);

                foreach (Section section in myDoc.Sections)
                {
                    int paperSizeValue = dataExchange.PrintSettings.nPaperSizeID;
                    // Paper-size ID -1 and non-negative IDs are resolved through the printer's
                    // abilities; other negative values keep the document's paper size.
                    if (paperSizeValue == -1 || paperSizeValue >= 0)
                    {
                        var psz = this.m_PrintersAbilities.GetPageSize(dataExchange.PrintSettings.sPrinterName, (EPaperSizeId)dataExchange.PrintSettings.nPaperSizeID);

                        var paperSize = MS2Aspose(psz);
                        if (paperSize != PaperSize.Custom)
                        {
                            section.PageSetup.PaperSize = paperSize;
                        }
                    }

                    // Set page orientation
                    if (dataExchange.PrintSettings.nPageOrientation != EPageOrientation.AsInDocument)
                    {
                        // The printer abilities decide landscape for the requested orientation;
                        // AsInDocument keeps each section's own.
                        section.PageSetup.Orientation = this.m_PrintersAbilities.GetLandscape(ps.PrinterName, dataExchange.PrintSettings.nPageOrientation)
                            ? Orientation.Landscape
                            : Orientation.Portrait;
                    }

                    // Set page tray
                    if (dataExchange.PrintSettings.nSourceTrayID != -2)
                    {
                        // Tray ID -2 keeps the document's trays; any other value sets the same raw
                        // tray for first and later pages.
                        var paperSource = this.m_PrintersAbilities.GetPaperSource(ps.PrinterName, (ESourceTrayId)dataExchange.PrintSettings.nSourceTrayID);
                        section.PageSetup.FirstPageTray = paperSource.RawKind;
                        section.PageSetup.OtherPagesTray = paperSource.RawKind;
                    }
                }
                // Layout is rebuilt after the page setup changes, so PageCount reflects the new
                // paper and orientation.
                myDoc.UpdatePageLayout();
                int nTotalPages = myDoc.PageCount;

                // The print job is named after the document's file name.
                string runJobName = FileTools.GetFileNameExt(myDoc.OriginalFileName);
                // convert "all" pages
                if (string.Compare("all", dataExchange.PrintSettings.sPageRange, true) == 0)
                {
                    ps.PrintRange = PrintRange.AllPages; // prints the full document, not only m_nTotalPages;
                    myDoc.Print(ps, runJobName);
                    // For "all", the count is every page times copies, e.g. 5 pages with 2 copies
                    // reports 10.
                    dataExchange.nPrintedPages = nTotalPages * ps.Copies;
                }
                else // convert specified pages
                {
                    // Word-style ranges are turned into page numbers first; if that fails, the
                    // empty string goes on to range adoption.
                    string _sPageRange = dataExchange.PrintSettings.sPageRange;
                    if (Common.IsWordStyleRange(_sPageRange))
                    {
                        _sPageRange = GetPageRangesFromSections(myDoc, _sPageRange);
                    }
                    
                    RangesCollection pageRange = new RangesCollection();
                    // Get only needed page range
                    pageRange.Add(Common.GetAdoptedPageRange(_sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
                    var nRanges = pageRange.GetItemsQuantity();
                    ps.PrintRange = PrintRange.SomePages;
                    // Each range is a separate print call and adds its page count times copies,
                    // e.g. pages 3-5 with 2 copies add 6.
                    for (int nRange = 0; nRange <= nRanges - 1; nRange++)
                    {
                        Range oRange = pageRange.GeItem(nRange);
                        ps.FromPage = oRange.m_nFirst;
                        ps.ToPage = oRange.m_nLast;
                        myDoc.Print(ps, runJobName);
                        dataExchange.nPrintedPages += (ps.ToPage - ps.FromPage + 1) * ps.Copies;
                    }
                }
                rc = RC.EXITCODE_SUCCESS;
            }
            catch (Exception exc)
            {
                // Any failure, including an unknown printer, gives the printing error code.
                LogException(exc, dataExchange.sFile);
                rc = RC.EXITCODE_ERROR_PRINTING;
            }
            return rc;
        }

        RC CalculateTotalPagesQuantityInternal(Document myDoc, GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            try
            {
                // Counts pages of the requested range against the laid-out page count, with page
                // numbers starting at 1.
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(myDoc.PageCount, dataExchange.sPageRange, 1, false);
                return RC.EXITCODE_SUCCESS;
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
            }
            return RC.EXIT_CODE_INTERNAL_HELPER_ERROR;
        }

        /// <summary>
        /// Reads the SharePoint document ID from the document's custom XML parts. The first part
        /// giving a non-empty ID wins, and its data is decoded as UTF-8. If no part has one, the
        /// missing-metadata code is returned.
        /// </summary>
        RC GetDocumentIdMetadataInternal(Document myDoc, GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            string sharepointID = null;
            try
            {
                foreach (CustomXmlPart cxp in myDoc.CustomXmlParts)
                {
                    sharepointID = WordHelper.GetSharePointID(Encoding.UTF8.GetString(cxp.Data));
                    if (sharepointID.IsNullOrEmpty())
                    {
                        continue;
                    }

                    break;
                }
            }
            catch (Exception e)
            {
                LogException(e, null);
                return RC.EXITCODE_ERROR_GET_INFO;
            }

            if (sharepointID.IsNullOrEmpty())
            {
                return RC.EXITCODE_ERROR_DOCID_METADATA_IS_MISSING;
            }
            
            // The ID is returned as the only metadata entry, under the key "SharePointID".
            dataExchange.metadataList = new List<FileMetadataBase>(
                new FileMetadataBase[] {
                    new FileMetadataDocX() {
                            info = new Dictionary<string, string> {
                                      { "SharePointID", sharepointID }
                                    }
                    }
            });

            return RC.EXITCODE_SUCCESS;
        }

        RC GetNormalizedPageRangeInternal(Document myDoc, GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            try
            {
                // A range that fails to parse becomes an empty string and still returns success.
                dataExchange.sPageRange = GetPageRangesFromSections(myDoc, dataExchange.sPageRange);
                return RC.EXITCODE_SUCCESS;
            }
            catch (Exception exc)
            {
                LogException(exc, null);
            }
            return RC.EXITCODE_ERROR_GET_INFO;
        }

        /// <summary>
        /// Takes a 1-based page number; ExtractPages is zero-based, hence nPage - 1. The page is
        /// rendered at 10 dpi as a 32-bit bitmap in memory, small enough to keep the check cheap.
        /// Colors are kept (ImageColorMode.None) so GDICommon can compare channels against the two
        /// thresholds.
        /// </summary>
        bool IsPageColor(Document myDoc, int nPage, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
        {
            bool isColor = false;
            using (MemoryStream ms = new MemoryStream())
            {
                Document doc = myDoc.ExtractPages(nPage - 1, 1);
                
                ImageSaveOptions iso = new ImageSaveOptions(SaveFormat.Bmp);
                iso.Resolution = 10.0f;
                iso.ImageColorMode = ImageColorMode.None;
                iso.PixelFormat = ImagePixelFormat.Format32BppArgb;
                doc.Save(ms, iso);
                
                using (Bitmap bm = new Bitmap(ms))
                {
                    isColor = GDICommon.IsColorBitmap(bm, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
                    return isColor;
                }
            }
        }

        /// <summary>
        /// Counts color and gray pages in a range. Null or empty ranges mean "all", and Word-style
        /// ranges are converted first, so one that fails to convert also counts all pages. Counts
        /// are added once per listed page, while each distinct page is rendered only once through
        /// isColorMap. For example, pages [2, 2, 3] with page 2 in color and page 3 gray give 2
        /// color and 1 gray.
        /// </summary>
        RC CalculateColorPagesQuantityInternal(Document myDoc, string sPageRange, ref int nColorPages, ref int nGrayPages, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
        {
            List<int> pagesNums = new List<int>();
            if (sPageRange == null)
                sPageRange = "all";

            if (Common.IsWordStyleRange(sPageRange))
                sPageRange = GetPageRangesFromSections(myDoc, sPageRange);

            var nPages = myDoc.PageCount;
            Range docPageRange = new Range(1,nPages);
            if (sPageRange.Length == 0)
                sPageRange = "all";
            RangesCollection pageRange = new RangesCollection();
            pageRange.Add(Common.GetAdoptedPageRange(sPageRange, nPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
            var nRanges = pageRange.GetItemsQuantity();
            for (int nRange = 0; nRange <= nRanges - 1; nRange++)
            {
                Range oRange = pageRange.GeItem(nRange);
                // The pair (0, -1) stands for the whole document; any other range is clipped to
                // pages 1 through nPages.
                if (oRange.m_nFirst == 0 && oRange.m_nLast == -1)
                {
                    Common.AddRangeToList(docPageRange, ref pagesNums);
                }
                else
                {
                    Common.AddRangeToList(oRange.IntersectionWith(docPageRange), ref pagesNums);
                }
            }
            
            nColorPages = 0;
            nGrayPages = 0;
            Dictionary<int, bool> isColorMap = new Dictionary<int, bool>();
            foreach (var pageNum in pagesNums)
            {
                if (!isColorMap.ContainsKey(pageNum))
                    isColorMap[pageNum] = IsPageColor(myDoc, pageNum, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
                if (isColorMap[pageNum]) nColorPages++;
                else nGrayPages++;
            }
            return RC.EXITCODE_SUCCESS;
        }

        /// <summary>
        /// Resets the counts before the work, leaves nPages at 0, and reports any exception as an
        /// open error.
        /// </summary>
        RC CalculateColorPagesQuantityInternal(Document myDoc, GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();

            dataExchange.nColorPages = 0;
            dataExchange.nGrayPages = 0;
            dataExchange.nPages = 0;
            try
            {
                return CalculateColorPagesQuantityInternal(myDoc, dataExchange.sPageRange, ref dataExchange.nColorPages, ref dataExchange.nGrayPages, dataExchange.minColorPixelsQtyPercentThreshold, dataExchange.minColorChannelsDifferencePercentThreshold);
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
            }
            return RC.EXITCODE_ERROR_OPEN;
        }

        /// <summary>
        /// Saves the pages of the save settings' range as PDF, XPS or TIFF (Split: one file per
        /// splitStep pages, otherwise one file), or the whole document as DOCX or text.
        /// </summary>
        RC ConvertFileInternal(Document myDoc, Convert_DataExchange dataExchange)
        {
            LogMethodEntry();
            // A null extension means no output filter matches the save settings.
            string sOutFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sOutFileExt == null)
                return RC.OutFiltersNotFound;
            // SaveSettings must be a CMultipageSaveSettings; this cast is outside the try, so a
            // mismatch goes up to the caller.
            CMultipageSaveSettings ss = (CMultipageSaveSettings)dataExchange.SaveSettings;
            try
            {
                SaveOptions so;
                if (ss is CPDFSaveSettings pdfSS)
                {
                    // PDF/A formats produce PDF/A-1b and every other format PDF 1.7; a destination
                    // password is used as both user and owner password.
                    so = new PdfSaveOptions
                    {
                        Compliance = Utils.FileFormat.PDF.IsPDFA(pdfSS.pdfFormat) ? PdfCompliance.PdfA1b : PdfCompliance.Pdf17,
                        EncryptionDetails = pdfSS.sDstPassword.IsNullOrEmpty() ? null : new PdfEncryptionDetails(pdfSS.sDstPassword, pdfSS.sDstPassword)
                    };
                }
                else if (ss is CTIFFSaveSettings tiffSS)
                    so = new ImageSaveOptions(SaveFormat.Tiff) { Resolution = tiffSS.nResolution, ImageColorMode = tiffSS.bGrayScale ? ImageColorMode.Grayscale : ImageColorMode.None };
                else if (ss is CXPSSaveSettings)
                    so = SaveOptions.CreateSaveOptions(SaveFormat.Xps);
                else if (ss is CDOCXSaveSettings)
                    so = SaveOptions.CreateSaveOptions(SaveFormat.Docx);
                else if (ss is CTEXTSaveSettings)
                    so = SaveOptions.CreateSaveOptions(SaveFormat.Text);
                else
                    return RC.BadFileType;

                myDoc.UpdatePageLayout();
                int nTotalPages = myDoc.PageCount;
                // Zero-based pages of the range; DOCX and text keep the whole document.
                bool bPaged = so is PdfSaveOptions || so is ImageSaveOptions || ss is CXPSSaveSettings;
                List<int> pages = bPaged
                    ? Common.GetPagesListFromRanges(nTotalPages, ss.sPageRange.IsNullOrEmpty() ? "all" : ss.sPageRange, ss.bReverseOrder, ss.nPageRangeSelection, 0, (bool)loadingSettings.GetValue("SkipRepeatedPages"))
                    : Enumerable.Range(0, nTotalPages).ToList();
                // An empty page list, for example a range beyond the document, produces no file
                // and an error code.
                if (pages == null || pages.Count == 0)
                    return RC.EXITCODE_ERROR_NO_PAGES_RECOGNIZED;

                // In Split mode each file holds splitStep pages (at least 1); otherwise one file
                // takes every page. For example, 10 pages with step 3 give files of 3, 3, 3 and 1
                // pages.
                int nStep = bPaged && ss.nMultipageMode == EMultipageMode.Split ? Math.Max(1, ss.splitStep) : pages.Count;
                for (int i = 0; i < pages.Count; i += nStep)
                {
                    List<int> part = pages.Skip(i).Take(nStep).ToList();
                    // The path gets the 1-based first page of the part only when there is more
                    // than one part; otherwise 0 is passed.
                    PathGeneratorInfo pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sOutFileExt, nStep < pages.Count ? part[0] + 1 : 0, ss.sOutFolder, nTotalPages);
                    string sOutFile = null;
                    // When no new path is produced, the existing file is still listed, with length
                    // 0, and this part is not saved.
                    if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile))
                    {
                        // The file exists and is to be kept.
                        dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, default(DateTime), dataExchange.mw.Clone()));
                        continue;
                    }
                    InfoLog("sOutFile = " + sOutFile);
                    if (bPaged)
                        so.PageSet = new PageSet(part.ToArray());
                    myDoc.Save(sOutFile, so);
                    // Each saved file is listed with its real length and its own copy of mw.
                    dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone()));
                }
                return RC.EXITCODE_SUCCESS;
            }
            catch (Exception exc)
            {
                LogException(exc, dataExchange.sFile);
            }
            // Files saved before an exception stay in the output list while the failure code is
            // returned.
            return RC.ConvertFile_Failed;
        }

        /// <summary>
        /// Each entry point sets loadingSettings before ProcessFile, since opening and every task
        /// read it; the lambda casts the document and exchange back to their concrete types.
        /// </summary>
        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                (a, b) => ConvertFileInternal(a as Document, (Convert_DataExchange)b)
            );
        }

        /// <summary>
        /// Print requests go through the same pipeline, with page size, margins and downscaling
        /// applied before PrintFileInternal.
        /// </summary>
        public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, 
                (a, b) => PrintFileInternal(a as Document, (Print_DataExchange)b)
                );
        }

        /// <summary>
        /// Page counting gets the document without page configuration, because ProcessFile adjusts
        /// pages only for print and convert jobs.
        /// </summary>
        public override RC CalculateTotalPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, 
                (a, b) => CalculateTotalPagesQuantityInternal(a as Document, (GetInfo_DataExchange)b)
                );
        }

        /// <summary>
        /// Metadata lookup fails with its own code when no SharePoint ID exists, after the file has
        /// been opened.
        /// </summary>
        public override RC GetDocumentIdMetadata(GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, 
                (a, b) => GetDocumentIdMetadataInternal(a as Document, (GetInfo_DataExchange)b)
                );
        }

        /// <summary>
        /// The normalized range replaces sPageRange in the exchange object.
        /// </summary>
        public override RC GetNormalizedPageRange(GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                (a, b) => GetNormalizedPageRangeInternal(a as Document, (GetInfo_DataExchange)b)
            );
        }

        /// <summary>
        /// Color counting renders each selected page, so it is the costliest info request.
        /// </summary>
        public override RC CalculateColorPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                (a, b) => CalculateColorPagesQuantityInternal(a as Document, (GetInfo_DataExchange)b)
            );
        }
       
        /// <summary>
        /// Every listed procedure reports the same source formats, output formats and info modes;
        /// any other procedure gets the no-helper code.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.GetDocInfo:
                case EProcID.ConvertFile:
                case EProcID.Print:
                case EProcID.PrintDuplex:
                case EProcID.PrintSelectSrcTray:
                case EProcID.PrintSelectSrcTrayByPaperSize:
                case EProcID.PrintPaperSizeID:
                case EProcID.PrintToFile:
                    dataExchange.srcFilesList = new List<EFileType>(10){ EFileType.Doc,EFileType.DocX,EFileType.Rtf,EFileType.Odt,EFileType.Text,EFileType.Html,EFileType.Mht,EFileType.Epub,EFileType.Xml,EFileType.Md};
                    dataExchange.dstFilesList = new List<EFileType>(5) { EFileType.Pdf, EFileType.DocX, EFileType.Tiff, EFileType.Text, EFileType.Xps };
                    dataExchange.getInfoMode = new List<EGetInfoMode>(3) { EGetInfoMode.GetPages, EGetInfoMode.GetDocumentIdMetadata, EGetInfoMode.GetNormalizedPageRange };
                    return RC.EXITCODE_SUCCESS;
            }
            return RC.EXITCODE_ERROR_NO_HELPER_FOR_TASK;
        }

        /// <summary>
        /// Receives layout progress from Aspose while pages are laid out and forwards an Alive ping
        /// at most once per ten seconds. The timer starts at construction, so the first ping comes
        /// no sooner than ten seconds later. m_cbData is passed by ref and may be changed by the
        /// callback.
        /// </summary>
        class RenderPageLayoutCallback : IPageLayoutCallback
        {
            public TPCallback m_Callback;
            public CDataCallback m_cbData;
            DateTime m_LastCBCallDateTime;

            public RenderPageLayoutCallback()
            {
                m_LastCBCallDateTime = DateTime.Now;
            }

            void IPageLayoutCallback.Notify(PageLayoutCallbackArgs args)
            {
                if ((DateTime.Now - m_LastCBCallDateTime).TotalSeconds > 10.0)
                {
                    // ProcStage received in more delayed manner. It is not good idea to pass a page number here.
                    m_cbData.ps = CDataCallback.EProcStage.Alive;
                    m_Callback(ref m_cbData);
                    m_LastCBCallDateTime = DateTime.Now;
                }
            }
        }
    }
}
