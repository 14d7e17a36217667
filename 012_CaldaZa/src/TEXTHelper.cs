/*
 * Converts plain-text and source-code files into PDF pages or into wrapped text files, using the
 * Patagames PDF library for layout. ConvertFile wraps DoConvertFile, which reads the loading
 * settings, detects the file encoding with GetPlainTextFileEncoding and prepends any watermark
 * text through ApplyChanges. It then normalizes line breaks and splits the text into lines with
 * Text2ListFast. Those lines are placed page by page on a new PDF document, and the same per-page
 * line lists feed both the saved PDF and the text output, written as one file or as one file per
 * page. Text2List is a separate wrapper that measures width with one of three font types instead
 * of counting characters. FillHelperInfo reports which source and target types each procedure
 * accepts.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Patagames.Pdf.Net;
using Patagames.Pdf.Enums;
using Patagames.Pdf;
using Utils;
using PdfFontWT = Patagames.Pdf.Net.PdfFont;
using SysFontWT = System.Drawing.Font;
using AspFontWT = Aspose.Pdf.Text.Font;

namespace CaldaZa
{
    /// <summary>
    /// TEXT helper for convertation (into PDF and TEXT), watermarking (add TEXT) features
    /// by using Patagames.Pdf.Net.dll functionality
    /// </summary>
    public class TEXTHelper : CHelperBase
    {
        private bool m_bInitialized = false;
        /// <summary>
        /// Constructor of the helper. Never use default parameterless constructor
        /// </summary>
        /// <param name="helperFolder"></param>
        /// <param name="gs"></param>
        /// <param name="pa"></param>
        public TEXTHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            // The runtime type name is passed, so a subclass would register under its own name.
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// To do base Dispose functionality
        /// </summary>
        public override void Dispose()
        {
        }

        /// <summary>
        /// Registers the PDF library license through PDFiumCommon, passing the helper's log path.
        /// DoConvertFile calls it after its settings checks and before PdfDocument.CreateNew.
        /// </summary>
        void SetLicense()
        {
            LogMethodEntry();
            PDFiumCommon.SetLicense(m_logFilepath);
        }

        /// <summary>
        /// Gets text file encoding by checking byte code
        /// </summary>
        /// <param name="sFile"></param>
        /// <returns></returns>
        public static Encoding GetPlainTextFileEncoding(string sFile, int defaultCodePage)
        {
            // Detects the encoding in two stages: a byte-order-mark test on the first four bytes
            // and, if no mark matches, a scan of the whole file for UTF-8 multibyte sequences. If
            // neither decides, the caller's code page is used.
            byte[] res = new byte[5];
            using (FileStream fs = new FileStream(sFile, FileMode.Open, FileAccess.Read))
            {
                // At most four bytes are read. For a shorter file the unread array entries stay
                // zero, and those zeros take part in the mark tests below.
                fs.Read(res, 0, 4);
            }
            // EF BB BF is the UTF-8 byte-order mark. The two-byte FF FE and FE FF marks below
            // select little-endian and big-endian UTF-16.
            if (res[0] == 0xEF && res[1] == 0xBB && res[2] == 0xBF)
            {
                return Encoding.UTF8;
            }
            if (res[0] == 0xFF && res[1] == 0xFE)
            {
                return Encoding.Unicode;
            }
            if (res[0] == 0xFE && res[1] == 0xFF)
            {
                return Encoding.BigEndianUnicode;
            }
            if (res[0] == 0x00 && res[1] == 0x00 && res[2] == 0xFE && res[3] == 0xFF)
            {
                return Encoding.UTF32;
            }
            //read all buffer
            byte[] lb = File.ReadAllBytes(sFile);
            //get file length
            long fileLength = new FileInfo(sFile).Length;
            //vars to store cur. pos. and detect result
            int i = 0;
            // good ends true only if the scan finishes after at least one multibyte sequence was
            // seen, so a pure 7-bit ASCII file keeps it false and falls through to the code-page
            // choice. Example with bytes 48 C3 A9 41 42: 0x48 steps one, C3 A9 is a two-byte
            // sequence (lead C2–DF, continuation 80–BF) so good becomes true, then 41 steps one
            // and the scan ends.
            bool good = false;
            //while not the and of the file
            while (i < fileLength - 1)
            {
                //if we have a valid ANSI
                if (lb[i] <= 0x7F)
                { i += 1; continue; }
                //or if we have a UTF8 here
                else if (lb[i] >= 0xC2 && lb[i] <= 0xDF
                    && lb[i + 1] >= 0x80 && lb[i + 1] < 0xC0)
                {
                    // In the two-byte case the loop bound already keeps i + 1 inside the array,
                    // which is why this branch has no explicit length test, unlike the three- and
                    // four-byte branches.
                    i += 2; good = true;
                    continue;
                }                
                else if (lb[i] >= 0xE0 && lb[i] <= 0xEF && i + 2 < lb.Length
                    && lb[i + 1] >= 0x80 && lb[i + 1] < 0xC0
                    && lb[i + 2] >= 0x80 && lb[i + 2] < 0xC0)
                {
                    i += 3; good = true;
                    continue;
                }
                else if (lb[i] >= 0xF0 && lb[i] <= 0xF4 && i + 3 < lb.Length
                    && lb[i + 1] >= 0x80 && lb[i + 1] < 0xC0
                    && lb[i + 2] >= 0x80 && lb[i + 2] < 0xC0
                    && lb[i + 3] >= 0x80 && lb[i + 3] < 0xC0)
                {
                    // A four-byte sequence needs a lead from F0 to F4 followed by three
                    // continuation bytes in 80–BF.
                    i += 4; good = true;
                    continue;
                }
                else
                { good = false; break; }
            }
            //if we have UTF8 returning UTF8
            if (good==true)
            {
                // This is reached with good true only if no invalid byte stopped the scan. One
                // stray byte, such as a lone 0xA9 after valid sequences, resets good and rejects
                // UTF-8.
                return Encoding.UTF8; 
            }
            //else return the default encoding

            if (-1 == defaultCodePage)
            {
                // A code page of -1 selects Encoding.Default without trying GetEncoding.
                // DoConvertFile passes its TEXT.CodePage setting here.
                return Encoding.Default;
            }

            try
            {
                // Encoding.GetEncoding throws for a code page it does not know or support. The
                // empty catch turns that case into the Encoding.Default fallback below.
                return Encoding.GetEncoding(defaultCodePage); 
            }
            catch (Exception)
            {
            }
            return Encoding.Default;
        }

        /// <summary>
        /// determines ia space or end line symbol
        /// </summary>
        /// <param name="ch"></param>
        /// <returns></returns>
        public static bool IsSpaceOrEndline(char ch)
        {
            // Only line feed, carriage return and the plain space count; tab, form feed and other
            // whitespace return false. The wrappers call this after rewinding to decide whether
            // the character at the new position is skipped or read again.
            switch (ch)
            {
                case '\n':
                case '\r':
                case ' ':
                    return true;
                default:
                    break;
            }
            return false;
        }

        /// <summary>
        /// Distributes a text into lines which have specified length
        /// </summary>
        /// <param name="sBuff"></param>
        /// <param name="pgWidth"></param>
        /// <param name="bSkipEndLines"></param>
        /// <returns></returns>
        public static List<string> Text2List(string sBuff, decimal pgWidth, bool bSkipEndLines, object fnt, decimal fontSize, System.Drawing.Graphics gr = null)
        {
            // A null result covers three cases: a null buffer, an empty buffer and a non-positive
            // width. It is never an empty list.
            if (sBuff.IsNullOrEmpty())//страховка от пустого файла/стринги
            {
                return null;
            }

            if (pgWidth <= 0)
            {
                return null;
            }

            int buff_len = sBuff.Length;
            List<string> aStrings = new List<string>();

            StringBuilder sb = new StringBuilder(sBuff.Length);
            // decQueueLength holds the measured width of the line in sb. nLastSpacePos is the
            // index in sb of that line's last space, or -1 when it has none yet.
            decimal decQueueLength = 0M;
            int nLastSpacePos = -1;

            for (int i = 0; i <= buff_len - 1; i++)
            {
                // The width check runs at the top of each pass, before sBuff[i] is handled, so the
                // character at i is not consumed in the pass where the check fires. The check
                // fires once the line reaches 95% of pgWidth; for pgWidth 500 that is 475.
                if (decQueueLength >= pgWidth * 0.95M)
                {
                    // With no space in the line, the whole buffer becomes the line, which breaks
                    // inside a word.
                    if (nLastSpacePos < 0)
                    {
                        nLastSpacePos = sb.Length;
                    }
                    // This counts the space itself and every character after it. Those characters
                    // are handed back to the loop by moving i back.
                    int nSpaceSavingLength = sb.Length - nLastSpacePos;

                    string s = sb.ToString();
                    s = s.Substring(0, nLastSpacePos);
                    aStrings.Add(s);
                    decQueueLength = 0M;
                    sb.Clear();
                    nLastSpacePos = -1;
                    // Example with "hello world": at i = 9, sb is "hello wor" and nLastSpacePos is
                    // 5, so "hello" is emitted and i drops by 4 to 5. sBuff[5] is a space, so i is
                    // left as is, and the loop's i++ resumes at 'w', dropping the space.
                    i -= nSpaceSavingLength;

                    if (!IsSpaceOrEndline(sBuff[i]))
                    {
                        // When the character at the new position is not a space or line end, i
                        // steps back one more so the loop's i++ lands on it again. In the no-space
                        // case this re-reads the character that triggered the break.
                        i--;
                    }
                }
                else
                {
                    // Carriage returns are dropped entirely and each line feed ends the current
                    // line, so a CRLF pair gives one break.
                    switch (sBuff[i])//CWE-478: Missing Default Case in Switch Statement
                    {
                        case '\r':
                            continue;
                        case '\n':
                            if (sb.Length > 0)
                            {
                                aStrings.Add(sb.ToString());
                            }
                            else
                            {
                                //add the space instaed of empty string => because otherwise invisible watermark doesn't work properly
                                aStrings.Add(" ");
                            }
                            decQueueLength = 0M;
                            sb.Clear();
                            nLastSpacePos = -1;
                            continue;
                        default://do nothing
                            break;
                    }
                    if (sBuff[i] == ' ')
                    {
                        // The index is taken before the space is appended, so it points at the
                        // space itself and Substring(0, nLastSpacePos) ends the line just before
                        // it.
                        nLastSpacePos = sb.Length;
                    }
                    sb.Append(sBuff[i]);

                    // The width comes from a measuring helper chosen by the runtime type of fnt: a
                    // Patagames PdfFont, a System.Drawing.Font or an Aspose font. The whole line
                    // so far is measured again after every appended character, so cost grows with
                    // line length.
                    PdfFontWT ptFnt = fnt as PdfFontWT;
                    if (ptFnt != null)
                    {
                        decQueueLength = (decimal)PDFiumCommon.CalculateLineLength(sb.ToString(), ptFnt, fontSize, gr);
                        continue;
                    }
                    SysFontWT sysFnt = fnt as SysFontWT;
                    if (sysFnt != null)
                    {
                        decQueueLength = (decimal)Common.CalculateLineLength(sb.ToString(), sysFnt, fontSize, gr);
                        continue;
                    }
                    AspFontWT aspFnt = fnt as AspFontWT;
                    if (aspFnt != null)
                    {
                        decQueueLength = (decimal)AsposeCommon.CalculateLineLength(sb.ToString(), aspFnt, fontSize, gr);
                        continue;
                    }

                    // Any other font type, including a null fnt, abandons the work and returns
                    // null, discarding lines already collected.
                    return null;
                }
            }

            // With bSkipEndLines set, the trailing buffer is added only if it is non-empty.
            // Otherwise it is always added, so text ending in a line break yields a final empty
            // string.
            if (bSkipEndLines)
            {
                if (sb.Length > 0)
                {
                    aStrings.Add(sb.ToString());
                }
            }
            else
            {
                aStrings.Add(sb.ToString());
            }
            return aStrings;
        }

        /// <summary>
        /// Distributes a text into lines which have specified length
        /// </summary>
        /// <param name="sBuff"></param>
        /// <param name="pgWidth"></param>
        /// <param name="bSkipEndLines"></param>
        /// <returns></returns>
        public static List<string> Text2ListFast(string sBuff, int nMaxLineLength, bool bSkipEndLines)
        {
            // Text2ListFast uses the same rewind scheme as Text2List, but line length is a
            // character count rather than a measured width, and breaks are handled differently. It
            // returns null for a null or empty buffer or for a maximum below one.
            if (string.IsNullOrEmpty(sBuff))//страховка от пустого файла/стринги
            {
                return null;
            }

            if (nMaxLineLength < 1)
            {
                return null;
            }

            int buff_len = sBuff.Length;
            List<string> aStrings = new List<string>();

            StringBuilder sb = new StringBuilder(Convert.ToInt32(nMaxLineLength));
            int nQueueLength = 0;
            int nLastSpacePos = -1;

            for (int i = 0; i <= buff_len - 1; i++)
            {
                // The test is strictly greater, so a line can hold nMaxLineLength + 1 characters
                // before it is cut. Example with max 3 and "abcd efg": the check fires at i = 4
                // with sb "abcd" and no space, so "abcd" is emitted whole. sBuff[4] is a space, so
                // i is not stepped back, the space is dropped, and "efg" becomes the last line.
                if (nQueueLength > nMaxLineLength)
                {
                    if (nLastSpacePos < 0)
                    {
                        nLastSpacePos = sb.Length;
                    }
                    int nSpaceSavingLength = sb.Length - nLastSpacePos;
                    string s = sb.ToString();
                    s = s.Substring(0, nLastSpacePos);
                    aStrings.Add(s);
                    nQueueLength = 0;
                    sb.Clear();
                    nLastSpacePos = -1;
                    i -= nSpaceSavingLength;

                    if (!IsSpaceOrEndline(sBuff[i]))
                    {
                        i--;
                    }
                }
                else
                {
                    // A space records its position and is still appended. '\v' and all other
                    // characters fall through to the append below, while line breaks and form
                    // feeds end the line and skip the append.
                    switch (sBuff[i])//CWE-478: Missing Default Case in Switch Statement
                    {
                        default:
                            //do nothing
                            break;
                        case ' ':
                            nLastSpacePos = sb.Length;
                            break;
                        // Each '\r' and each '\n' ends a line on its own, and the line is added
                        // even when empty, so blank lines survive as empty strings. DoConvertFile
                        // turns every break into a single '\r' beforehand, so a CRLF pair does not
                        // produce an extra blank line.
                        case '\r':
                        case '\n':
                            aStrings.Add(sb.ToString());
                            nQueueLength = 0;
                            sb.Clear();
                            nLastSpacePos = -1;
                            continue;
                        // A form feed closes any pending text, then adds a separate "\f" entry,
                        // which DoConvertFile treats as a page break.
                        case '\f':
                            if (sb.Length > 0)
                            {
                                aStrings.Add(sb.ToString());
                            }
                            aStrings.Add("\f");
                            nQueueLength = 0;
                            sb.Clear();
                            nLastSpacePos = -1;
                            continue;
                        case '\v':
                            break;
                    }
                    sb.Append(sBuff[i]);
                    // Every appended character counts as one, whatever its rendered width.
                    nQueueLength++;
                }
            }

            // The same trailing rule as Text2List applies. PDF output passes true and drops an
            // empty final line.
            if (bSkipEndLines)
            {
                if (sb.Length > 0)
                {
                    aStrings.Add(sb.ToString());
                }
            }
            else
            {
                aStrings.Add(sb.ToString());
            }
            return aStrings;
        }

        /// <summary>
        /// To convert different text files into PDF or text files
        /// </summary>
        /// <param name="dataExchange"></param>
        /// <param name="ls"></param>
        /// <returns></returns>
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            // The code starts as FileConversionFailed so that an exception from DoConvertFile,
            // logged with the source file name, yields that code instead of propagating.
            Utils.RC rc = Utils.RC.FileConversionFailed;

            //---------- within this try-catch you may use only CATCH clause!!! Never use FINALLY!!!! --------------------
            try
            {
                rc = DoConvertFile(ref dataExchange, ls);
            }
            catch (Exception exc)
            {//We have to catch all exceptions in every helper 
                //and return from helper the predefined RC-code only, see RC class
                LogException(exc, dataExchange.sFile);
            }
            return rc;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="dataExchange"></param>
        /// <param name="ls"></param>
        /// <returns></returns>
        private Utils.RC DoConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            //check common data
            if (ls == null)
            {
                // Missing loading settings give InvalidParameter and an empty source gives
                // FileHasZeroLength, both before any setting is read.
                return Utils.RC.InvalidParameter;
            }
            if (FileTools.GetFileLength(dataExchange.sFile) == 0)
            {
                return Utils.RC.FileHasZeroLength;
            }

            // Paper size arrives in millimetres and margins in points. Both are converted to PDF units
            // before layout.
            decimal decFontSize = (decimal)(double)ls.GetValue("TEXT.FontSize");
            // Settings come back as object and are cast directly. The font size is unboxed as
            // double before conversion to decimal, so the stored value has to be a boxed double or
            // the cast throws.
            ITaskProc.CPageSize atalasPgSize = (ITaskProc.CPageSize)ls.GetValue("TEXT.PaperSize");
            ITaskProc.CPageMargins atalasMargin = (ITaskProc.CPageMargins)ls.GetValue("TEXT.PageMargins");
            
            // pg and mg stay null when the matching setting is absent.
            ITaskProc.CPageSize pg = atalasPgSize != null
                ? new ITaskProc.CPageSize(){
                    height = Common.MM2PDF(atalasPgSize.height),
                    width = Common.MM2PDF(atalasPgSize.width)}
                : null;
            ITaskProc.CPageMargins mg = atalasMargin != null
                ? new ITaskProc.CPageMargins(Common.Points2PDF(atalasMargin.left),
                    Common.Points2PDF(atalasMargin.top),
                    Common.Points2PDF(atalasMargin.right),
                    Common.Points2PDF(atalasMargin.bottom))
                : null;

            decimal decLineHeight = decFontSize;
            // The line height equals the font size, and the gap between lines is the LineSpacing
            // factor times that height. Example: font size 10 with LineSpacing 0.5 gives height 10
            // and gap 5.
            decimal decLineSpace = ((decimal)(double)ls.GetValue("TEXT.LineSpacing")) * decLineHeight;

            FS_COLOR fsColor = PDFiumCommon.Color2FSColor((System.Drawing.Color)ls.GetValue("TEXT.Color"));
            CLogFont fnt = (CLogFont)ls.GetValue("TEXT.LogFont");
            // Italic is read from bit 64 of nFlags and bold from a weight above 400. Both stay
            // false when fnt is null, a case rejected just below.
            bool bItalic = (fnt != null && 64 == ((int)fnt.nFlags & 64));
            bool bBold = (fnt != null && (int)fnt.nWeight > 400);
            // The code page goes to GetPlainTextFileEncoding, where -1 or an unusable value falls
            // back to Encoding.Default.
            int nDefaultEncoding = (int)ls.GetValue("TEXT.CodePage");

            //check the font
            if (fnt == null || fnt.sFaceName.IsNullOrEmpty())
            {
                ErrorLog("TEXTHelper.ConvertFile() error: Invalid font data!");
                return Utils.RC.BadData;
            }

            //Set the license
            SetLicense();

            // The license is set only after every settings check has passed. ss supplies the
            // overwrite flag and the output folder used later when output paths are generated.
            ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
            // The extension is compared in lower case. Only the listed plain-text and source-code
            // extensions are converted; all others return FileFormatNotSupported.
            string extFile = Utils.FSExtensions.GetExtLower(dataExchange.sFile);
            switch (extFile)
            {//switch-01
                case "txt":
                case "php":
                case "vbs":
                case "cmd":
                case "cpp":
                case "bat":
                case "xml":
                case "vb":
                case "h":
                case "java":
                    {//lock the file
                        // The encoding is detected from the file's bytes before the reader opens
                        // it, and the reader stays open until all output is written.
                        System.Text.Encoding enc = GetPlainTextFileEncoding(dataExchange.sFile, nDefaultEncoding);
                        using (StreamReader sr = new StreamReader(dataExchange.sFile, enc))
                        {//read text
                            string sBuff = sr.ReadToEnd();
                            //all the empty sheets will be ignored so dummy space added
                            if (0 == sBuff.Length)
                                sBuff = " ";
                            //apply the edit operations
                            Utils.RC rc = ApplyChanges(ref sBuff, ref dataExchange);
                            // A failing edit operation stops the conversion with its own code
                            // before the output type is looked at.
                            if (rc != Utils.RC.Success)
                            {
                                return rc;
                            }
                            //get out file extension
                            string extFile_OUT = Common.GetFileExt(dataExchange.SaveSettings);
                            // A null extension from the save settings means no known output type
                            // and is reported as UnknownOutputFileType.
                            if (extFile_OUT == null)
                            {
                                return Utils.RC.UnknownOutputFileType;
                            }
                            // The replacements run in this order so that each CRLF, lone LF and
                            // lone CR becomes exactly one '\r', which Text2ListFast turns into one
                            // line each. Tabs become six spaces so they are counted like ordinary
                            // characters.
                            sBuff = sBuff.Replace("\r\n", "\r");
                            sBuff = sBuff.Replace('\n', '\r');
                            sBuff = sBuff.Replace("\t", "      ");
                            //---------------------

                            bool bSkipEndLines = (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings)) ? true : false;

                            //decide what kind of convertation will be specified
                            switch (dataExchange.SaveSettings.GetType().Name)
                            {//switch-02
                                // PDF and TEXT output share one layout pass. The text is always
                                // placed on PDF pages, and the lines assigned to each page are
                                // also kept in saSplittedTextWholeDoc, which is what TEXT output
                                // writes. bSkipEndLines is true only for PDF output.
                                case "CPDFSaveSettings"://convert TEXT into PDF
                                case "CTEXTSaveSettings"://convert TEXT into TEXT [lines splitting]
                                    {
                                        //prepare vars
                                        List<List<string>> saSplittedTextWholeDoc = new List<List<string>>();
                                        // The document is created even for TEXT output and
                                        // disposed at the end of this block. Only the PDF branch
                                        // saves it.
                                        using (var docPDF = PdfDocument.CreateNew())
                                        {
                                            decimal paper_height = pg.height;
                                            decimal paper_width = pg.width;

                                            List<string> aLines = null;
                                            // nTextLine_start carries the index of the next
                                            // unplaced line from one page to the next. aLines is
                                            // filled once, on the first page.
                                            int nTextLine_start = 0;
                                            do//while (nTextLine_start < aLines.Count)
                                            {
                                                // Each pass of the do-while appends one page at the
                                                // end of the document and one matching line list, so
                                                // the page at index n and saSplittedTextWholeDoc[n]
                                                // correspond.
                                                docPDF.Pages.InsertPageAt(docPDF.Pages.Count, (float)paper_width, (float)paper_height);
                                                saSplittedTextWholeDoc.Add(new List<string>());
                                                //take a per page list ref
                                                List<string> saSplittedText_curPg = saSplittedTextWholeDoc[saSplittedTextWholeDoc.Count - 1];

                                                using (var pg_maint = docPDF.Pages[docPDF.Pages.Count - 1])
                                                {//prepare before an adding
                                                    // The media and crop boxes are both set to the full
                                                    // paper size.
                                                    pg_maint.MediaBox = new FS_RECTF(0, (float)paper_height, (float)paper_width, 0);
                                                    pg_maint.CropBox = new FS_RECTF(0, (float)paper_height, (float)paper_width, 0);

                                                    //IMPORTANT! The following functions are SLOW!
                                                    PdfFont fnt_pdf = PdfFont.CreateFont(docPDF, fnt.sFaceName, fnt.nCharSet, bBold, bItalic, fnt.bVertical);
                                                    // The font above is created again for every page
                                                    // from the logical font's face, charset and vertical
                                                    // flag, plus the bold and italic values derived
                                                    // earlier.
                                                    if (aLines == null)
                                                    {
                                                        // Characters per line are estimated from the whole
                                                        // text. One text object holding all of sBuff is
                                                        // measured, and its characters per unit of width are
                                                        // multiplied by the width between the margins.
                                                        // Example: 2000 characters spanning 10000 units give
                                                        // 0.2 per unit; with paper width 595 and margins of
                                                        // 36, 523 × 0.2 rounds to 105.
                                                        PdfTextObject temp_t = PdfTextObject.Create(sBuff, 0f, 0f, fnt_pdf, (float)decLineHeight);
                                                        float fDocWidth = (float)(paper_width - (mg.left + mg.right));
                                                        float fAverageWidthPerLetter = (temp_t.TextUnicode.Length / temp_t.BoundingBox.Width);
                                                        int nCharsQuant = (int)Math.Round(fDocWidth * fAverageWidthPerLetter);
                                                        //all pdf contents!
                                                        aLines = Text2ListFast(sBuff, nCharsQuant, bSkipEndLines);
                                                    }
                                                    // Text2ListFast returns null when the estimate
                                                    // rounds below one, and that ends the conversion
                                                    // with EmptyList.
                                                    if (aLines == null)
                                                    {
                                                        return Utils.RC.EmptyList;
                                                    }

                                                    // decCurY is the baseline of the next line, starting
                                                    // one line height below the top margin. Example:
                                                    // height 842, top margin 36 and line height 10 give
                                                    // 796.
                                                    decimal decCurY = paper_height - mg.top - decLineHeight;
                                                    for (int i = nTextLine_start; i <= aLines.Count - 1; i++)//method
                                                    {
                                                        string sLine = aLines[i];
                                                        // Each line is recorded in the page list before it
                                                        // is placed, the "\f" marker included.
                                                        nTextLine_start = i;
                                                        //make an action
                                                        //save as it is
                                                        saSplittedText_curPg.Add(sLine);
                                                        // A form-feed entry ends the page without drawing
                                                        // anything, and the next page starts at the line
                                                        // after it.
                                                        if ("\f" == sLine)
                                                        {//do nothing
                                                            nTextLine_start++;
                                                            break;
                                                        }

                                                        PdfTextObject obj = null;
                                                        // Only non-empty lines create a text object. The
                                                        // step down is the larger of the line height and the
                                                        // object's bounding-box height, plus the gap.
                                                        // Example with height 10 and gap 5: a line whose box
                                                        // is 12 high moves decCurY down by 17, and an empty
                                                        // line moves it by 15.
                                                        if (sLine.Any())
                                                        {
                                                            obj = PdfTextObject.Create(sLine, (float)mg.left, (float)decCurY, fnt_pdf, (float)decLineHeight);
                                                            obj.FillColor = fsColor;
                                                            pg_maint.PageObjects.Add(obj);
                                                            decCurY -= Math.Max(decLineHeight, (decimal)obj.BoundingBox.Height) + decLineSpace;
                                                        }
                                                        else
                                                        {
                                                            decCurY -= decLineHeight + decLineSpace;
                                                        }
                                                        //check if EOF
                                                        if (decCurY <= mg.bottom)
                                                        {
                                                            // The line that crossed the bottom margin has
                                                            // already been drawn, so the next page resumes at i
                                                            // + 1.
                                                            nTextLine_start++;//this is done to fix the endless cycle
                                                            break; //выходим по строкам
                                                        }
                                                        // After a line that fits, the start index also moves
                                                        // to i + 1. When the last line fits, it equals
                                                        // aLines.Count and the do-while ends.
                                                        nTextLine_start = i+1;//this is done to fix the endless cycle
                                                    }
                                                    // The added page objects are written into the page
                                                    // content before the page object is disposed.
                                                    pg_maint.GenerateContent(false);
                                                }
                                            } while (nTextLine_start < aLines.Count);

                                            //switch split/whole
                                            switch (dataExchange.SaveSettings.GetType().Name)
                                            {
                                                case "CPDFSaveSettings":
                                                    {
                                                        // The PDF is saved as one file, and the path
                                                        // generator gets step 0 and total 0, the same values
                                                        // the single-file text branch uses.
                                                        PathGeneratorInfo info = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, extFile_OUT, 0, ss.sOutFolder, 0, "", "");
                                                        // When GenerateFilePath returns false nothing is
                                                        // saved. The produced path is still added to the
                                                        // output list with length 0, and the method returns
                                                        // Success.
                                                        string sDstFile = null; if (!Common.GenerateFilePath(info, m_logFilepath, dataExchange.mw, ref sDstFile, 218))
                                                        {
                                                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                            return Utils.RC.Success;//skipping
                                                        }
                                                        //save pdf to file
                                                        docPDF.Save(sDstFile, SaveFlags.NoIncremental, 0);
                                                        // Each output entry carries the file length measured
                                                        // after saving and a clone of dataExchange.mw.
                                                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, FileTools.GetFileLength(sDstFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                        break;
                                                    }
                                                case "CTEXTSaveSettings":
                                                    {
                                                        ITaskProc.CTEXTSaveSettings tss = (ITaskProc.CTEXTSaveSettings)dataExchange.SaveSettings;
                                                        // Split writes one text file per laid-out page and
                                                        // AsIs writes all pages into one file. Any other
                                                        // mode returns UnsupportedFunction.
                                                        switch (tss.nMultipageMode)
                                                        {
                                                            case ITaskProc.EMultipageMode.Split:
                                                                {//export each output page as seperate file
                                                                    int nCurStep = 0;
                                                                    // nMaxSteps is the page count and nCurStep runs from
                                                                    // 1 up to it, so the path generator can number each
                                                                    // page's file.
                                                                    int nMaxSteps = saSplittedTextWholeDoc.Count;
                                                                    foreach (List<string> saSplittedText_curPg in saSplittedTextWholeDoc)
                                                                    {
                                                                        nCurStep++;
                                                                        //target file to save
                                                                        PathGeneratorInfo info = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, extFile_OUT, nCurStep, ss.sOutFolder, nMaxSteps, "", "");
                                                                        string sDstFile = null; if (!Common.GenerateFilePath(info, m_logFilepath, dataExchange.mw, ref sDstFile, 218))
                                                                        {
                                                                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                                            continue;//skipping
                                                                        }
                                                                        //save 
                                                                        using (StreamWriter sw = new StreamWriter(sDstFile, true, tss.GetEncoding(null)))
                                                                        {
                                                                            // The writer above opens sDstFile in append mode, so
                                                                            // lines are added after any content already in that
                                                                            // file. Each stored line, "\f" entries included, is
                                                                            // written with a line terminator.
                                                                            foreach (string s in saSplittedText_curPg)
                                                                            {
                                                                                sw.WriteLine(s);
                                                                            }
                                                                        }
                                                                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, FileTools.GetFileLength(sDstFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                                    }
                                                                    break;
                                                                }
                                                            case ITaskProc.EMultipageMode.AsIs:
                                                                { //export all pages as single output file
                                                                    PathGeneratorInfo info = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, extFile_OUT, 0, ss.sOutFolder, 0, "", "");
                                                                    string sDstFile = null; if (!Common.GenerateFilePath(info, m_logFilepath, dataExchange.mw, ref sDstFile, 218))
                                                                    {
                                                                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                                        return Utils.RC.Success;//skipping
                                                                    }
                                                                    //save
                                                                    using (StreamWriter sw = new StreamWriter(sDstFile, true, tss.GetEncoding(null)))
                                                                    {
                                                                        // Pages are written back to back in page order. A
                                                                        // "\f" line marks where a form feed stood in the
                                                                        // source.
                                                                        foreach (List<string> saSplittedText_curPg in saSplittedTextWholeDoc)
                                                                        {
                                                                            foreach (string s in saSplittedText_curPg)
                                                                            {
                                                                                sw.WriteLine(s);
                                                                            }
                                                                        }
                                                                    }
                                                                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sDstFile, FileTools.GetFileLength(sDstFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                                                                    break;//single file
                                                                }
                                                            default:
                                                                return Utils.RC.UnsupportedFunction;//error in program
                                                        }
			                                            break;
                                                    }
                                                default:
                                                    break;
                                            }//switch-02
                                        }//END: using(Doc) {...}
                                        break;
                                    }
                                default:
                                    // Save settings of any other type give FileFormatNotSupported,
                                    // and by this point the source has already been read and
                                    // edited.
                                    return Utils.RC.FileFormatNotSupported;
                            }//switch-02
                        }//END: using (StreamReader sr = new StreamReader(dataExchange.sFile, enc)) 
                    }//END: lock
                    break;
                default:
                    return Utils.RC.FileFormatNotSupported;
            }//switch-01
            return Utils.RC.Success;
        }

        /// <summary>
        /// 
        /// </summary>
        /// <param name="sBuff"></param>
        /// <param name="dataExchange"></param>
        /// <returns></returns>
        private Utils.RC ApplyChanges(ref string sBuff, ref ITaskProc.Convert_DataExchange dataExchange)
        {
            // A null or empty operation list leaves sBuff untouched and succeeds.
            if (dataExchange.EditOperationsList.IsNullOrEmpty())
            {
                return Utils.RC.Success;
            }

            RC new_rc = Utils.RC.InvalidOperation;
            foreach (ITaskProc.CPerPageAction a in dataExchange.EditOperationsList)
            {
                // Operations are matched by runtime type name. Each watermark is prepended, so
                // with two watermarks the later one ends up first in the buffer.
                switch (a.GetType().Name)
                {
                    case "CTextOnPageWatermark":
                        // The watermark text (its macros expanded for this file, as the other helpers do) goes before the
                        // body, followed by a blank line. Only the last operation's result is returned, so an unknown
                        // operation placed last fails the whole conversion.
                        sBuff = Common.RenderWatermarkString(((ITaskProc.CTextOnPageWatermark)a).sTemplate, new PathGeneratorInfo(sSrcFilePath: dataExchange.sFile), m_logFilepath, dataExchange.mw) + "\n\n" + sBuff;
                        new_rc = Utils.RC.Success;
                        break;
                    default:
                        new_rc = Utils.RC.InvalidOperation;
                        break;
                }
            }
            return new_rc;
        }

        /// <summary>
        /// Fill situational information
        /// </summary>
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Conversion reports text and XML sources with PDF and text targets. Text watermarking
            // reports only text sources and leaves dstFilesList unchanged. Every other procedure
            // returns UnsupportedFunction.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.ConvertFile:
                    //ccf supported formats
                    dataExchange.srcFilesList = new List<ITaskProc.EFileType>(2) {
                        ITaskProc.EFileType.Text,
                        ITaskProc.EFileType.Xml };
                    //to-formats support
                    dataExchange.dstFilesList = new List<ITaskProc.EFileType>(2) {
                        ITaskProc.EFileType.Pdf, 
                        ITaskProc.EFileType.Text  };
                    return Utils.RC.Success;

                case ITaskProc.EProcID.AddTextWatermark:
                    dataExchange.srcFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Text };
                    return Utils.RC.Success;
            }
            return Utils.RC.UnsupportedFunction;
        }
    }
}
