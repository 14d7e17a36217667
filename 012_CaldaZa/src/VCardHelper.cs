/*
 * Converts vCard (.vcf) files into a PDF with one page per card. LoadVCF cuts the file text into
 * card blocks and builds a CVCard for each; CVCard splits its block into lines, and CVCardItem
 * parses each line into group, name, parameters and value. GenerateDOC builds an Aspose.Words
 * document where each card is a borderless two-cell table: the left cell holds HTML rows made by
 * ExportItemToHTMLString, and the right cell holds PHOTO and LOGO images decoded from base64 and
 * scaled into a 200x200 box. ConvertFile sets the license, loads the cards, builds the document
 * and saves it only when the save settings request PDF, while FillHelperInfo reports vcf as the
 * source type and Pdf as the target.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Globalization;

using Aspose.Words;

using CaldaZa;

using static CaldaZa.ITaskProc;

using Utils;


namespace CaldaZa
{
    /// <summary>
    /// Work with vCard files
    /// </summary>
    class VCardHelper : CHelperBase
    {
        private object m_AsposeWordsLicense;
        private bool m_bInitialized = false;

        /// <summary>
        /// Applies the Aspose.Words license, logging to this helper's log file; ConvertFile calls
        /// it before any document is created.
        /// </summary>
        private void SetLicense()
        {
            LogMethodEntry();
            AsposeLicenses.SetWordsLicense(m_logFilepath);
        }

        #region Member:m_cardItemsDict

        /// <summary>
        /// Maps property names to the label shown in the first HTML column. ExportItemToHTMLString
        /// renders only names found here, and the lookup is case-sensitive, so callers must pass
        /// upper-case names. NOTE has an empty label, so its row gets no label text and no colon.
        /// </summary>
        static Dictionary<string, string> m_cardItemsDict =
            new Dictionary<string, string>()
            {
                {"FN", "Full name"},
                {"TITLE", "Job title"},
                {"ORG", "Company"},
                {"TEL", "Phone"},
                {"ADR", "Address"},
                {"EMAIL", "Email"},
                {"BDAY", "Birthday"},
                {"PHOTO", "Photo"},
                {"LOGO", "Logo"},
                {"URL", "Web page"},
                {"NOTE", ""},
            };

        #endregion Member:m_cardItemsDict

        #region Internal classes

        #region CVCardItem

        /// <summary>
        /// vCard item structure with helper functins
        /// </summary>
        public class CVCardItem : IDisposable
        {
            #region Member:m_sGroup

            /// <summary>
            /// Prefix before the first dot, such as "item1" in "item1.TEL"; null when the line has
            /// no dot.
            /// </summary>
            public string m_sGroup;

            #endregion Member:m_sGroup

            #region Member:m_sName

            public string m_sName;

            #endregion Member:m_sName

            #region Member:m_saParams

            /// <summary>
            /// Raw parameter strings such as "TYPE=CELL" or bare "HOME". This is null rather than
            /// an empty list when the line has none.
            /// </summary>
            public List<string> m_saParams;

            #endregion Member:m_saParams

            #region Member:m_sValue

            /// <summary>
            /// Everything after the first colon. It is null when nothing follows the colon.
            /// </summary>
            public string m_sValue;

            #endregion Member:m_sValue

            #region Method:Dispose

            /// <summary>
            /// Only drops references; the item holds no unmanaged resources.
            /// </summary>
            public void Dispose()
            {
                m_sGroup = null;
                m_sName = null;
                m_saParams = null;
                m_sValue = null;
            }

            #endregion Method:Dispose

            #region Constructor

            /// <summary>
            /// Parses one unfolded line. Example "item1.TEL;TYPE=WORK:+1 555": the colon split
            /// gives "item1.TEL;TYPE=WORK" and "+1 555", the dot split gives group "item1", and the
            /// semicolon split gives name "TEL" and params ["TYPE=WORK"]. Null or empty input
            /// leaves every field null.
            /// </summary>
            public CVCardItem(string sVCardItem)
            {
                if (string.IsNullOrEmpty(sVCardItem))
                    return;

                // Colons after the first belong to the value (URLs, times), so the remaining
                // pieces are joined again with ":". Because empty entries are removed, "a::b"
                // comes back as "a:b".
                string[] saVCardItems = sVCardItem.Split(new string[] { ":" }, StringSplitOptions.RemoveEmptyEntries);
                string sLeft = saVCardItems[0];
                for (int i = 1; i <= saVCardItems.Count() - 1; i++)
                {
                    if (!string.IsNullOrEmpty(m_sValue))
                        m_sValue += ":";
                    m_sValue += saVCardItems[i];
                }

                string[] saLeftItems = sLeft.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries);
                string sItemName = null;
                if (saLeftItems.Count() > 1)
                {
                    m_sGroup = saLeftItems[0];
                    sItemName = saLeftItems[1];
                }
                else
                {
                    sItemName = saLeftItems[0];
                }

                // The first piece is the property name; every further piece is kept unparsed as a
                // parameter.
                string[] saItemNames = sItemName.Split(new string[] { ";" }, StringSplitOptions.RemoveEmptyEntries);
                m_sName = saItemNames[0];
                // With no parameters the method returns here, leaving m_saParams null;
                // IsArrayContains treats null as "no match".
                if (saItemNames.Count() - 1 < 1)
                    return;

                m_saParams = new List<string>();
                for (int i = 1; i <= saItemNames.Count() - 1; i++)
                {
                    m_saParams.Add(saItemNames[i]);
                }
            }

            #endregion Constructor
        };

        #endregion CVCardItem

        #region CVCardItemValue

        /// <summary>
        /// Copy of one item's value and parameters handed out by GetItemValues. The constructor
        /// clones the array, so changes to the caller's array do not reach it; a null array stays
        /// null.
        /// </summary>
        public class CVCardItemValue
        {
            public string m_sValue;
            public string[] m_saParams;

            public CVCardItemValue(string sValue, string[] saParams)
            {
                m_sValue = sValue;
                m_saParams = (string[])(saParams?.Clone());
            }
        }

        #endregion CVCardItemValue

        #region CVCard

        /// <summary>
        /// vCard (list of vCardItem) structure with helper functins
        /// </summary>
        public class CVCard : IDisposable
        {
            #region Member:m_VCItems

            /// <summary>
            /// Null when the constructor received null or empty text.
            /// </summary>
            public List<CVCardItem> m_VCItems;

            #endregion Member:m_VCItems

            #region Constructor

            public CVCard(string sVCard)
            {
                if (String.IsNullOrEmpty(sVCard))
                    return;

                // Undoes vCard line folding: a line break followed by a space or tab continues the
                // previous line, so both are removed before splitting into items. Blank lines
                // disappear because empty entries are removed.
                // (lines may also end with a line feed alone)
                string[] saCardItems = sVCard.Replace("\r\n", "\n").Replace("\n ", "").Replace("\n\t", "").Split(new string[] { "\n" }, StringSplitOptions.RemoveEmptyEntries);
                // Every physical line becomes an item, including VERSION and properties not in
                // m_cardItemsDict. They are kept, but only the names requested later are exported.
                m_VCItems = new List<CVCardItem>();
                foreach (string item in saCardItems)
                {
                    m_VCItems.Add(new CVCardItem(item));
                }
            }

            #endregion Constructor

            #region Dispose

            /// <summary>
            /// Releases each item's references; the list itself is kept.
            /// </summary>
            public void Dispose()
            {
                if (m_VCItems == null)
                    return;
                foreach (var value in m_VCItems)
                {
                    value.Dispose();
                }
            }

            #endregion Dispose

            #region Public functions

            #region Method:IsArrayContains

            /// <summary>
            /// Case-insensitive match on whole elements, so "TYPE=HOME" matches the "Type=HOME"
            /// template. A combined value such as "TYPE=HOME,WORK" equals neither template. Null
            /// array or template gives false.
            /// </summary>
            private bool IsArrayContains(string[] sArray, string sTemplate)
            {
                if ((sArray == null) || (sTemplate == null))
                    return false;

                foreach (string item in sArray)
                {
                    if (string.Compare(item, sTemplate, ignoreCase: true) == 0)
                        return true;
                }

                return false;
            }

            #endregion Method:IsArrayContains

            #region Method:GetItemValues

            /// <summary>
            /// Returns null for a null or empty name. Otherwise it returns a new, possibly empty,
            /// list of every item whose name matches case-insensitively, in file order.
            /// </summary>
            public List<CVCardItemValue> GetItemValues(string sItemName)
            {
                if (string.IsNullOrEmpty(sItemName))
                    return null;

                List<CVCardItemValue> lRes = new List<CVCardItemValue>();

                foreach (var value in m_VCItems)
                {
                    if (string.Compare(value.m_sName, sItemName, ignoreCase: true) == 0)
                    {
                        lRes.Add(new CVCardItemValue(value.m_sValue, value.m_saParams?.ToArray()));
                    }
                }

                return lRes;
            }

            #endregion Method:GetItemValues

            #region Method:ExportItemToHTMLString

            /// <summary>
            /// Produces one "&lt;tr&gt;" row per matching value, or an empty string when the card
            /// has none or the name is not in m_cardItemsDict. The row label is the dictionary text
            /// plus a type note built from the parameters.
            /// </summary>
            public string ExportItemToHTMLString(string sItemName)
            {
                string sRes = "";
                var lValues = GetItemValues(sItemName);
                if ((lValues == null) || (lValues.Count == 0))
                    return sRes;
                foreach (var value in lValues)
                {
                    string sValue = value.m_sValue;
                    if (sValue.IsNullOrEmpty())
                        sValue = "";
                    string sType = "";
                    string sName = null;
                    if (m_cardItemsDict.TryGetValue(sItemName, out sName))
                    {
                        switch (sItemName)
                        {
                            case "BDAY":
                                try
                                {
                                    // Hyphens are removed so "1985-04-12" becomes "19850412" and
                                    // parses as yyyyMMdd, then is shown as a long date in the
                                    // current culture. A value that fits neither format, for
                                    // example one with a time part, throws; the exception is
                                    // swallowed and the raw text is shown.
                                    string sBday = sValue.Replace("-", "");
                                    DateTime date = DateTime.ParseExact(sBday, new string[] { "yyyyMMdd", "yyyyMMddz" }, DateTimeFormatInfo.InvariantInfo, DateTimeStyles.None);
                                    sValue = date.ToLongDateString();
                                }
                                catch (Exception)
                                {
                                }
                                break;

                            // Each matching parameter adds a word and ", ". Example params
                            // ["WORK","PREF"] give "office, primary, ", which the trim below turns
                            // into "(office, primary)", so the label becomes "Phone (office,
                            // primary):".
                            case "TEL":
                                if (IsArrayContains(value.m_saParams, "HOME") || IsArrayContains(value.m_saParams, "Type=HOME"))
                                    sType += "home, ";
                                if (IsArrayContains(value.m_saParams, "WORK") || IsArrayContains(value.m_saParams, "Type=WORK"))
                                    sType += "office, ";
                                if (IsArrayContains(value.m_saParams, "CELL") || IsArrayContains(value.m_saParams, "Type=CELL"))
                                    sType += "mobile, ";
                                if (IsArrayContains(value.m_saParams, "PREF") || IsArrayContains(value.m_saParams, "Type=PREF"))
                                    sType += "primary, ";
                                break;

                            case "ADR":
                                // Unlike the other cases these words carry no ", " separator.
                                if (IsArrayContains(value.m_saParams, "HOME") || IsArrayContains(value.m_saParams, "Type=HOME"))
                                    sType += "home";
                                if (IsArrayContains(value.m_saParams, "WORK") || IsArrayContains(value.m_saParams, "Type=WORK"))
                                    sType += "office";
                                break;

                            case "EMAIL":
                                if (IsArrayContains(value.m_saParams, "HOME") || IsArrayContains(value.m_saParams, "Type=HOME"))
                                    sType += "home, ";
                                if (IsArrayContains(value.m_saParams, "WORK") || IsArrayContains(value.m_saParams, "Type=WORK"))
                                    sType += "office, ";
                                if (IsArrayContains(value.m_saParams, "PREF") || IsArrayContains(value.m_saParams, "Type=PREF"))
                                    sType += "primary, ";
                                break;

                            case "URL":
                                // Backslash escapes such as "\," or "\:" are removed by deleting
                                // every backslash.
                                sValue = sValue.Replace("\\", "");
                                if (IsArrayContains(value.m_saParams, "HOME") || IsArrayContains(value.m_saParams, "Type=HOME"))
                                    sType += "homepage, ";
                                if (IsArrayContains(value.m_saParams, "WORK") || IsArrayContains(value.m_saParams, "Type=WORK"))
                                    sType += "work, ";
                                if (IsArrayContains(value.m_saParams, "PREF") || IsArrayContains(value.m_saParams, "Type=PREF"))
                                    sType += "primary, ";
                                break;

                            case "NOTE":
                                sValue = sValue.Replace("\\", "");
                                break;
                        }

                        // Treats the string as a character sequence, so this is a non-empty check.
                        if (sType.Any())
                        {
                            sType = sType.TrimEnd(new char[] { ',', ' ' });
                            sType = "(" + sType + ")";
                            sName += " " + sType;
                        }
                        // The colon is added only to non-empty labels, which leaves the NOTE label
                        // cell blank.
                        if (sName.Any())
                            sName += ":";
                        // Semicolons at either end are trimmed because structured values such as
                        // ADR and ORG use ";" for empty components. The value is HTML-encoded, and
                        // spaces become &nbsp; so cells do not wrap.
                        if (!String.IsNullOrEmpty(sValue))
                        {
                            sValue = sValue.Trim(';');
                            sRes += "<tr><td><b>"
                                + sName.Replace(" ", "&nbsp;")
                                + "</b></td><td>"
                                + System.Net.WebUtility.HtmlEncode(sValue).Replace(" ", "&nbsp;")
                                + "</td></tr>";
                        }
                    }
                }

                return sRes;
            }

            #endregion Method:ExportItemToHTMLString

            #endregion Public functions
        };

        #endregion CVCard

        #endregion Internal classes

        #region Constructor
        /// <summary>
        /// Registers the helper with the base class under its class name, together with the helper
        /// folder, global settings and printer abilities.
        /// </summary>
        public VCardHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }
        #endregion Constructor

        #region Dispose

        /// <summary>
        /// Nothing to release: documents and cards are created and dropped inside each ConvertFile
        /// call.
        /// </summary>
        public override void Dispose()
        {
        }

        #endregion Dispose

        #region Method:LoadVCF

        /// <summary>
        /// Returns null for an empty path, a missing file or empty text; otherwise a list that may
        /// be empty.
        /// </summary>
        private List<CVCard> LoadVCF(string sFilePath)
        {
            if (string.IsNullOrEmpty(sFilePath) || (!File.Exists(sFilePath)))
            {
                return null;
            }

            string sText = File.ReadAllText(sFilePath);

            if (string.IsNullOrEmpty(sText))
                return null;

            // The split is case-sensitive, so lower-case "begin:vcard" starts no card. Text before
            // the first BEGIN forms its own block.
            string[] saCards = sText.Split(new string[] { "BEGIN:VCARD" }, StringSplitOptions.RemoveEmptyEntries);
            const string cEndCardToken = "END:VCARD";
            List<CVCard> lRes = new List<CVCard>();
            foreach (string item in saCards)
            {
                // The last END:VCARD in the block is found case-insensitively. Blocks without one,
                // such as leading text before the first card, are dropped. A block whose END sits
                // at position 0 holds no lines and is dropped too.
                int nEndPosition = item.LastIndexOf(cEndCardToken, StringComparison.InvariantCultureIgnoreCase);
                if (nEndPosition > 0)
                {
                    lRes.Add(new CVCard(item.Substring(0, nEndPosition)));
                }
            }

            return lRes;
        }

        #endregion Method:LoadVCF

        #region Method:ExportCardToHTML

        /// <summary>
        /// Returns null when either argument is null. Rows appear in the order of saVarNames, which
        /// therefore sets the display order. A card with none of the names still yields an empty,
        /// non-empty table string.
        /// </summary>
        private string ExportCardToHTML(string[] saVarNames, CVCard vCard)
        {
            if ((saVarNames == null) || (vCard == null))
                return null;

            string sRes = "<table width=100% style='font-family:\"Segoe UI\"'>";
            foreach (string item in saVarNames)
            {
                sRes += vCard.ExportItemToHTMLString(item);
            }
            sRes += "</table>";

            return sRes;
        }

        #endregion Method:ExportCardToHTML

        #region Method:LoadImage

        /// <summary>
        /// Treats the value as inline base64 image data. A value holding a URI, or bytes no image
        /// format accepts, throws; the exception is caught and null is returned. Line unfolding in
        /// CVCard has already joined multi-line base64 into one string.
        /// </summary>
        private System.Drawing.Image LoadImage(CVCardItemValue item)
        {
            if ((item == null) || (item.m_sValue.IsNullOrEmpty()))
                return null;

            try
            {
                // The stream is not disposed because Image.FromStream needs it open for as long as
                // the image is used.
                MemoryStream ms = new MemoryStream(Convert.FromBase64String(item.m_sValue));
                System.Drawing.Image img = Image.FromStream(ms);
                return img;
            }
            catch (Exception)
            {
            }

            return null;
        }

        #endregion Method:LoadImage

        #region Method:InsertImage

        /// <summary>
        /// Scales by the smaller of the two ratios so the image keeps its aspect ratio and fits a
        /// 200x200 box. Example 400x100: ratios 0.5 and 2.0, so 0.5 gives 200x50. Small images are
        /// enlarged: 50x50 gives 200x200. Returns false for null, which is how failed LoadImage
        /// results are skipped.
        /// </summary>
        private bool InsertImage(Image img, DocumentBuilder builder)
        {
            if ((img == null) || (builder == null))
                return false;

            const int Max_Width = 200;
            const int Max_Height = 200;

            double dCoofW = Max_Width / (double)img.Width;
            double dCoofH = Max_Height / (double)img.Height;
            double dCoof = Math.Min(dCoofH, dCoofW);

            double nWidth = img.Width * dCoof;
            double nHeight = img.Height * dCoof;

            builder.InsertImage(img, nWidth, nHeight);

            return true;
        }

        #endregion Method:InsertImage

        #region Method:GenerateDOC

        /// <summary>
        /// Margins are in points. Borders are switched off once on the builder's row format, so
        /// every card table is drawn without lines.
        /// </summary>
        private Document GenerateDOC(List<CVCard> vCards)
        {
            Document doc = new Document();
            DocumentBuilder builder = new DocumentBuilder(doc);

            PageSetup ps = builder.PageSetup;
            ps.Orientation = Orientation.Portrait;
            ps.PaperSize = PaperSize.A4;
            ps.LeftMargin = 30;
            ps.TopMargin = 50;
            ps.RightMargin = 30;
            ps.BottomMargin = 30;

            builder.RowFormat.Borders.LineStyle = LineStyle.None;

            // Counts from 1 and is incremented after each card, so a page break follows every card
            // except the last. Example with 3 cards: breaks after cards 1 and 2 (counter 2 and 3),
            // none after card 3 (counter 4).
            int nCounter = 1;
            foreach (var item in vCards)
            {
                builder.StartTable();
                builder.InsertCell();
                // PHOTO, LOGO and NOTE are left out here because they are placed separately below.
                string sText = ExportCardToHTML(
                    new string[]
                    {
                        "FN", "TITLE", "ORG", "TEL", "EMAIL", "ADR", "BDAY", "URL",
                    },
                    item);
                if (!string.IsNullOrEmpty(sText))
                {
                    builder.InsertHtml(sText);
                }

                sText = ExportCardToHTML(
                    new string[]
                    {
                        "NOTE",
                    },
                    item);
                if (!string.IsNullOrEmpty(sText))
                {
                    // NOTE goes into the same left cell after a line break, below the contact
                    // rows.
                    builder.InsertHtml("<br>" + sText);
                }

                // The second cell gets every PHOTO and then every LOGO, in file order; images that
                // fail to decode are skipped.
                builder.InsertCell();
                List<CVCardItemValue> cPhotos = item.GetItemValues("PHOTO");
                if (cPhotos != null)
                {
                    foreach (var itemp in cPhotos)
                    {
                        System.Drawing.Image img = LoadImage(itemp);
                        InsertImage(img, builder);
                    }
                }
                var cLogos = item.GetItemValues("LOGO");
                if (cLogos != null)
                {
                    foreach (var itemp in cLogos)
                    {
                        System.Drawing.Image img = LoadImage(itemp);
                        InsertImage(img, builder);
                    }
                }

                builder.EndRow();
                builder.EndTable();
                nCounter++;
                if (nCounter <= vCards.Count)
                    builder.InsertBreak(BreakType.PageBreak);
            }

            return doc;
        }

        #endregion Method:GenerateDOC

        #region Method:ConvertFile

        /// <summary>
        /// Returns ERR_BADFORMAT when no card was parsed and ERR_WRONG_DST_EXT when the output
        /// extension is unknown. It returns ERR_WRONG_FORMAT unless the save settings are exactly
        /// CPDFSaveSettings; subclasses are rejected by the type comparison. The document is built
        /// before this type check.
        /// </summary>
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();

            SetLicense();

            Utils.RC nRes = RC.Okay;

            var vCards = LoadVCF(dataExchange.sFile);
            if ((vCards == null) || (vCards.Count < 1))
                return RC.ERR_BADFORMAT;

            var doc = GenerateDOC(vCards);
            string sOutExtention = Common.GetFileExt(dataExchange.SaveSettings);
            if (sOutExtention == null)
                return RC.ERR_WRONG_DST_EXT;

            if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
            {
                ITaskProc.CPDFSaveSettings saveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
                PathGeneratorInfo pgi = new PathGeneratorInfo(
                    saveSettings.nOverwriteExistingFile,
                    dataExchange.sFile, sOutExtention, 0,
                    saveSettings.sOutFolder, 0, "", "");
                string s = null;

                Aspose.Words.Saving.PdfSaveOptions options = (Aspose.Words.Saving.PdfSaveOptions)Aspose.Words.Saving.SaveOptions.CreateSaveOptions(Aspose.Words.SaveFormat.Pdf);
                // PDF/A settings produce PDF/A-1b output; any other setting produces PDF 1.7.
                options.Compliance = Utils.FileFormat.PDF.IsPDFA(saveSettings.pdfFormat)
                    ? Aspose.Words.Saving.PdfCompliance.PdfA1b
                    : Aspose.Words.Saving.PdfCompliance.Pdf17;

                options.PreserveFormFields = true;

                // Only a user password is set; the owner password argument is null.
                if (!saveSettings.sDstPassword.IsNullOrEmpty())
                    options.EncryptionDetails = new Aspose.Words.Saving.PdfEncryptionDetails(saveSettings.sDstPassword, null);

                options.PageSet = Aspose.Words.Saving.PageSet.All;
                options.UseHighQualityRendering = true;
                options.UseAntiAliasing = true;

                {
                    // GenerateFilePath fills s with the target path. On success the PDF is saved
                    // and recorded with its size. On failure an entry is still added, with length
                    // 0 and whatever s holds, and nRes stays Okay.
                    if (Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref s, 218))
                    {
                        doc.Save(s, options);
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(s, FileTools.GetFileLength(s),
                                                                                new DateTime(),
                                                                                dataExchange.mw.Clone(), 0,
                                                                                new DateTime(), -1));
                    }
                    else
                    {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(s, 0L, new DateTime(), dataExchange.mw.Clone(), 0,
                                                                                new DateTime(), -1));
                    }
                }

            }
            else
            {
                return RC.ERR_WRONG_FORMAT;
            }

            return nRes;
        }

        #endregion Method:ConvertFile

        #region Method:FillHelperInfo

        /// <summary>
        /// For ConvertFile it reports vcf as the only source type and Pdf as the only target type;
        /// any other procedure ID returns ERR_WRONG_PROC_ID.
        /// </summary>
        public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
            {
                dataExchange.srcFilesList = new List<EFileType>() { EFileType.vcf };
                dataExchange.dstFilesList = new List<EFileType>() { EFileType.Pdf };
                return RC.Okay;
            }

            return RC.ERR_WRONG_PROC_ID;
        }

        #endregion Method:FillHelperInfo
    };
}
