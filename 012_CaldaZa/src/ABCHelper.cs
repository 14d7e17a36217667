/*
 * Wraps the ABCpdf library to load files of many kinds into a PDF document object and then inspect
 * or edit it. ReadFile picks a loader by file extension. HTML and plain text go through LoadHTML,
 * images are drawn one page per frame, presentations go through LoadDoc, and anything else goes
 * through OpenEncriptedFile, which retries LoadDoc with each candidate password. A loaded Doc is
 * then passed to the per-task methods: page counting, colour and empty-page detection, barcode
 * reading, embedded-file listing, annotation stamping, page copying and page edits. Each of these
 * renders or changes pages through the Doc's current PageNumber.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;

using Utils;
using static CaldaZa.ITaskProc;

using WebSupergoo.ABCpdf10;
using WebSupergoo.ABCpdf10.Objects;

namespace CaldaZa
{
   internal partial class ABCHelper : CPrintingBase
   {
      #region Object definition...
      //******************************************************************
      //                    Class ABCHelper
      //******************************************************************
      // Use WebSupergoo.ABCpdf library to manipulate with PDF files
      // 
      //******************************************************************
      #endregion
      #region Licensing
      public static void SetLicenseStatic(string sLicenseKey)
      {
         // InstallLicense reports failure through its return value. A failure is only written to
         // the console, so callers carry on unlicensed rather than getting an exception.
         if (!XSettings.InstallLicense(sLicenseKey))
         {
            System.Console.WriteLine("Sub New(): XSettings.InstallLicense() failed!");
         }
      }

      /// <summary>
      /// Installs the license at most once per instance. Dispose clears the flag, so the next call
      /// after Dispose installs it again.
      /// </summary>
      private void SetLicense()
      {
         if (m_bInitialized)
            return;

         SetLicenseStatic(m_sLicenseKey);
         m_bInitialized = true;
      }

      /// <summary>
      /// Set by SetLicense and cleared by Dispose; it decides whether SetLicense installs the
      /// license again.
      /// </summary>
      private bool m_bInitialized;
      #endregion

      #region Preparation Methods
      //******************************************************************
      private readonly EPDFPrintAPI m_nPDFPrintMode = EPDFPrintAPI.ePrintDocument;
      /// <summary>
      /// Sets up the shared helper state through the base class, then takes the PDF print mode from
      /// the global settings, replacing the field's default of ePrintDocument.
      /// </summary>
      public ABCHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
      {
         InitHelperBase(GetType().Name, helperFolder, gs, pa);
         m_nPDFPrintMode = gs.m_nPDFPrintMode;
      }

      /// <summary>
      /// Only clears the license flag; this method disposes no Doc.
      /// </summary>
      public override void Dispose()
      {
         m_bInitialized = false;
      }
      #endregion
      #region Internal Service Methods
      private dynamic m_PRN_abcDoc;
      /// <summary>
      /// Holds the password that opened the last file, or null when OpenFile has reset it and no
      /// password has succeeded since.
      /// </summary>
      private string m_sSrcPwdValue;
      private Utils.MacrosWrapper m_MacrosWrapper0;
      internal DIHelper m_cdiHelper;
      private ABCSignatureValidator _signatureValidator;

      /// <summary>
      /// The validator is built from this helper the first time it is used and then reused.
      /// </summary>
      private ABCSignatureValidator SignatureValidator
      {
         get
         {
            return _signatureValidator ?? (_signatureValidator = new ABCSignatureValidator(this));
         }
      }

      /// <summary>
      /// Renders an HTML page or file into a new Doc and adds pages until the whole content is
      /// placed. On any exception the partly built Doc is disposed and E_FAIL is returned, with
      /// abcDoc still holding the disposed object.
      /// </summary>
      RC LoadHTML(out WebSupergoo.ABCpdf10.Doc abcDoc, string sFile, int nEngineType, WebSupergoo.ABCpdf10.XRect rcPage = null, CPageMargins margins = null)
      {
         abcDoc = null;
         try
         {
            // Caller may pass a page rectangle and margins (the text path does). The drawing rect
            // is the media box less the margins, so without margins the HTML fills the page.
            abcDoc = new Doc();
            if (rcPage != null)
               abcDoc.MediaBox.SetRect(rcPage);
            abcDoc.Rect.SetRect( abcDoc.MediaBox );
            // Example: a 612 x 792 media box with 36-unit margins on every side gives a drawing
            // rect from (36, 36) that is 540 wide and 720 high.
            if (margins != null)
               abcDoc.Rect.SetRect(abcDoc.MediaBox.Left + (double)margins.left, abcDoc.MediaBox.Bottom + (double)margins.bottom, abcDoc.MediaBox.Width - (double)(margins.left + margins.right), abcDoc.MediaBox.Height - (double)(margins.top + margins.bottom));
            Uri uri = new Uri(sFile);
            // The engine arrives as a plain int and is cast straight to EngineType; the callers in
            // ReadFile pass 0.
            abcDoc.HtmlOptions.Engine = (EngineType)nEngineType;
            abcDoc.HtmlOptions.Timeout = globalSettings.nTimeoutInMilliseconds;
            int theID = abcDoc.AddImageUrl(uri.ToString());
            // AddImageUrl places only what fits in the current rect. While the returned ID is
            // still chainable, a new page is added and the next slice is chained onto it, so a
            // long page becomes several PDF pages.
            while (abcDoc.Chainable(theID))
            {
               abcDoc.Page = abcDoc.AddPage();
               theID = abcDoc.AddImageToChain(theID);
            }
            return RC.SUCCESS;
         }
         catch (System.Exception ex)
         {
            LogException(ex);
         }
         if (abcDoc != null)
         {
            abcDoc.Dispose();
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Reads a document with the given options and the configured timeout. Two exception messages
      /// get their own return codes. Any other error gets one more attempt with ExtraChecks turned
      /// on, and the failure cases end with E_FAIL.
      /// </summary>
      RC LoadDoc(out WebSupergoo.ABCpdf10.Doc abcDoc, string sFile, WebSupergoo.ABCpdf10.XReadOptions xr)
      {
         LogMethodEntry();
         abcDoc = null;
         try
         {
            // The timeout is written into the caller's options object, so it stays set on that
            // object after the call.
            xr.Timeout = globalSettings.nTimeoutInMilliseconds;
            abcDoc = new Doc();
            abcDoc.Read(sFile, xr);
            return RC.SUCCESS;
         }
         catch (System.Exception ex)
         {
            // Matching is done on the lowercased message text, so only these exact messages map to
            // E_PASSWORD and E_TIMEOUT.
            string strMsg = ex.Message.ToLower();
            switch (strMsg)
            {
               case "pdf password is incorrect.":
                  ErrorLog("ABCHelper.LoadDoc('" + sFile + "') throws an exception: '" + ex.Message + "'");
                  // CloseDoc disposes the Doc and nulls it, so the dispose check at the end is
                  // skipped for these two codes.
                  CloseDoc(ref abcDoc);
                  return RC.E_PASSWORD;

               case "application did not respond within timeout.":
                  ErrorLog("ABCHelper.LoadDoc('" + sFile + "') throws an exception: '" + ex.Message + "'");
                  CloseDoc(ref abcDoc);
                  return RC.E_TIMEOUT;

               default:
                  // The retry happens only when the caller had ExtraChecks off. The flag is
                  // restored afterwards on both success and failure, so the options object comes
                  // back as it was passed in.
                  if (xr.ExtraChecks == false)
                  {
                     xr.ExtraChecks = true;
                     try
                     {
                        // The retry reads into the Doc created for the first attempt.
                        abcDoc.Read(sFile, xr);
                        xr.ExtraChecks = false;
                        return RC.SUCCESS;
                     }
                     catch (System.Exception ex1)
                     {
                        xr.ExtraChecks = false;
                        LogException(ex1, sFile);
                     }
                  }
                  break;
            }
         }
         if (abcDoc != null)
         {
            abcDoc.Dispose();
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Tries to open a file with each candidate password in turn. The first result that is not
      /// E_PASSWORD is returned, whether it is success or another error. If every candidate is
      /// rejected, the last E_PASSWORD is returned.
      /// </summary>
      RC OpenEncriptedFile(string sFile, HashSet<string> saPassword, out WebSupergoo.ABCpdf10.Doc abcDoc)
      {
         LogMethodEntry();
         abcDoc = null;
         XReadOptions xr = new XReadOptions() { OpenPortfolios = false };
         // With no candidates at all, a single read with an empty password is made.
         if (saPassword.Any() == false)
         {
            xr.Password = "";
            return LoadDoc(out abcDoc, sFile, xr);
         }
         // The empty password is added to the caller's own set, so it is among the tries. HashSet
         // enumeration order is not defined, so it may be tried before or after the given
         // passwords.
         if (saPassword.Contains("") == false)
            saPassword.Add("");
         RC rcLast = RC.E_UNKNOWN_ERROR;
         foreach (string sPwd in saPassword)
         {
            xr.Password = sPwd;
            rcLast = LoadDoc(out abcDoc, sFile, xr);
            if (RC.E_PASSWORD != rcLast)
            {
               // Only a successful read records the password that worked.
               if (RC.SUCCESS == rcLast)
                  m_sSrcPwdValue = sPwd;
               return rcLast;
            }
         }
         return rcLast;
      }

      /// <summary>
      /// Decides whether one page counts as colour by rendering it to an 8-bit RGB bitmap and
      /// handing that to GDICommon.IsColorBitmap with the two thresholds. A null render result
      /// counts as not colour.
      /// </summary>
      bool IsPageColor(Doc abcDoc, int nPage, decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
      {
         bool bColor = false;
         // Rendering works on the Doc's current page, so this call moves PageNumber as a side
         // effect.
         abcDoc.PageNumber = nPage;
         // A low 50 dpi keeps the bitmap small. Turning off anti-aliasing means blended edge
         // pixels are not added to what the colour test sees.
         abcDoc.Rendering.DotsPerInch = 50;
         abcDoc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;
         abcDoc.Rendering.BitsPerChannel = 8;
         abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
         abcDoc.Rendering.AntiAliasImages = false;
         abcDoc.Rendering.AntiAliasPolygons = false;
         abcDoc.Rendering.AntiAliasScene = false;
         abcDoc.Rendering.AntiAliasText = false;
         byte[] bb = abcDoc.Rendering.GetData(".bmp");
         if (bb == null)
            return false;
         using (MemoryStream strpdf = new MemoryStream(bb))
         using (Bitmap theBitmap = new Bitmap(strpdf))
         {
            bColor = GDICommon.IsColorBitmap(theBitmap, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
         }
         return bColor;
      }

      /// <summary>
      /// Decides whether a page has content by rendering it at 30 dpi and testing the bitmap with
      /// GDICommon.IsNotEmptyBitmap. A null render result counts as empty. The anti-alias flags are
      /// left as they already are on the Doc.
      /// </summary>
      bool IsPageNotEmpty(Doc abcDoc, int nPage, decimal minEmptyPagePixelsQtyPercentThreshold, decimal minColorChannelsDifferencePercentThresold)
      {
         bool bColor = false;
         abcDoc.PageNumber = nPage;
         abcDoc.Rendering.DotsPerInch = 30;
         abcDoc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;
         abcDoc.Rendering.BitsPerChannel = 8;
         abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
         byte[] bb = abcDoc.Rendering.GetData(".bmp");
         if (bb == null)
            return false;
         using (MemoryStream strpdf = new MemoryStream(bb))
         using (Bitmap theBitmap = new Bitmap(strpdf))
         {
            bColor = GDICommon.IsNotEmptyBitmap(theBitmap, minEmptyPagePixelsQtyPercentThreshold, minColorChannelsDifferencePercentThresold);
         }
         return bColor;
      }

      /// <summary>
      /// Counts colour and grey pages over a page range. It turns the range text into a list of
      /// page numbers clipped to the document, then classifies each listed page with IsPageColor.
      /// </summary>
      RC CalculateColorPagesQuantityInternal(Doc abcDoc, string sPageRange, ref int nColorPages, ref int nGrayPages
         , decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
      {
         List<int> naAllPages = new List<int>();
         // A null or empty range is treated as "all".
         if (sPageRange == null)
            sPageRange = "all";
         int nTotalPages = abcDoc.PageCount;
         Range rgTmpl = new Range(1, nTotalPages);
         if (0 == sPageRange.Length)
            sPageRange = "all";
         RangesCollection rc = new RangesCollection();
         rc.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
         int nRanges = rc.GetItemsQuantity();
         // A range of 0 to -1 stands for the whole document. Any other range is cut to
         // 1..PageCount; for example, 8 to 15 on a 10-page document becomes pages 8, 9 and 10.
         for (int i = 0; i <= nRanges - 1; ++i)
         {
            Range r = rc.GeItem(i);
            if (r.m_nFirst == 0 && r.m_nLast == -1)
               Common.AddRangeToList(rgTmpl, ref naAllPages);
            else
               Common.AddRangeToList(r.IntersectionWith(rgTmpl), ref naAllPages);
         }
         nColorPages = 0;
         nGrayPages = 0;
         // Caches each page's result so a page listed more than once is rendered only once but
         // still counted every time it appears.
         Dictionary<int, bool> colorInfoPerPage = new Dictionary<int, bool>();
         foreach (int nPage in naAllPages)
         {
            if(!colorInfoPerPage.ContainsKey(nPage))
               colorInfoPerPage[nPage] = IsPageColor(abcDoc, nPage, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
            if (colorInfoPerPage[nPage])
               nColorPages++;
            else
               nGrayPages++;
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Uses the same range expansion and caching as the colour counter, but appends one (page,
      /// isColour) pair per listed page, in list order. Repeated pages give repeated pairs.
      /// </summary>
      RC FillColorInfoPageListInternal(Doc abcDoc, string sPageRange, ref List<Tuple<int, bool>> colorInfoPageList
         , decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold)
      {
         List<int> naAllPages = new List<int>();
         if (sPageRange == null)
            sPageRange = "all";
         int nTotalPages = abcDoc.PageCount;
         Range rgTmpl = new Range(1, nTotalPages);
         if (0 == sPageRange.Length)
            sPageRange = "all";
         RangesCollection rc = new RangesCollection();
         rc.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
         int nRanges = rc.GetItemsQuantity();
         for (int i = 0; i <= nRanges - 1; ++i)
         {
            Range r = rc.GeItem(i);
            if (r.m_nFirst == 0 && r.m_nLast == -1)
               Common.AddRangeToList(rgTmpl, ref naAllPages);
            else
               Common.AddRangeToList(r.IntersectionWith(rgTmpl), ref naAllPages);
         }
         Dictionary<int, bool> colorInfoPerPage = new Dictionary<int, bool>();
         foreach (int nPage in naAllPages)
         {
            // Pairs are added to the caller's list, so any entries already in it are kept in front
            // of the new ones.
            if (!colorInfoPerPage.ContainsKey(nPage))
               colorInfoPerPage[nPage] = IsPageColor(abcDoc, nPage, minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
            colorInfoPageList.Add(new Tuple<int, bool>(nPage, colorInfoPerPage[nPage]));
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Lists the non-empty pages of a range as comma-separated page numbers, built with the same
      /// range expansion and caching as the colour methods. Unlike them, it has no null check on
      /// the range, only the empty-string check.
      /// </summary>
      RC GetNotEmptyPagesInternal(Doc abcDoc, string sPageRange, ref string sNotEmptyPages
         , decimal minEmptyPagePixelsQtyPercentThreshold, decimal minColorChannelsDifferencePercentThresold)
      {
         List<int> naAllPages = new List<int>();
         int nTotalPages = abcDoc.PageCount;
         Range rgTmpl = new Range(1, nTotalPages);
         if (0 == sPageRange.Length)
            sPageRange = "all";
         RangesCollection rc = new RangesCollection();
         rc.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
         int nRanges = rc.GetItemsQuantity();
         for (int i = 0; i <= nRanges - 1; ++i)
         {
            Range r = rc.GeItem(i);
            if (r.m_nFirst == 0 && r.m_nLast == -1)
               Common.AddRangeToList(rgTmpl, ref naAllPages);
            else
               Common.AddRangeToList(r.IntersectionWith(rgTmpl), ref naAllPages);
         }
         Dictionary<int, bool> colorInfoPerPage = new Dictionary<int, bool>();
         foreach (int nPage in naAllPages)
         {
            if (!colorInfoPerPage.ContainsKey(nPage))
               colorInfoPerPage[nPage] = IsPageNotEmpty(abcDoc, nPage, minEmptyPagePixelsQtyPercentThreshold, minColorChannelsDifferencePercentThresold);
            // Text is appended to whatever the caller passed in. Starting from null, non-empty
            // pages 1 and 3 give "1,3", with no leading comma.
            if (colorInfoPerPage[nPage])
               sNotEmptyPages += (string.IsNullOrEmpty(sNotEmptyPages) ? "" : ",") + nPage.ToString();
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Disposes a Doc if one is given and nulls the caller's reference. If Dispose throws, the
      /// exception is logged and the reference is left as it was.
      /// </summary>
      void CloseDoc(ref WebSupergoo.ABCpdf10.Doc abcDoc)
      {
         if (abcDoc == null)
            return;
         try
         {
            abcDoc.Dispose();
            abcDoc = null;
         }
         catch (System.Exception ex)
         {
            LogException(ex);
         }
      }

      #endregion
	  #region Main Methods

      /// <summary> Method fills abcDoc object (read postscript file, html page, etc...)</summary>
      /// <param name="abcDoc">Object to work with</param>
      /// <param name="sFile">File to open</param>
      /// <returns>Error code</returns>
      RC OpenFile(string sFile, HashSet<string> saPassword, out WebSupergoo.ABCpdf10.Doc abcDoc)
      {
         // The out value starts as null and is only replaced by what ReadFile returns.
         abcDoc = null;
         LogMethodEntry();
         // Cleared before each open so the stored password reflects only this file.
         m_sSrcPwdValue = null;
         try
         {
            RC rc = ReadFile(out abcDoc, sFile, saPassword);
            return rc;
         }
         catch (System.Exception ex)
         {
            LogException(ex, sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Checks that the file exists and is not empty, then chooses a loader from the lowercased
      /// extension. Extensions that match no case fall through to the password-aware PDF path below
      /// the switch.
      /// </summary>
      RC ReadFile(out WebSupergoo.ABCpdf10.Doc abcDoc, string sFile, HashSet<string> saPassword)
      {
         abcDoc = null;

         if (!FileTools.IsFileExists(sFile))
            return RC.E_FILENOTFOUND;
         if (0 == FileTools.GetFileLength(sFile))
            return RC.E_EMPTYFILE;
         string sExt = FileTools.GetFileExt(sFile).ToLower();
         switch (sExt)
         {
            case ".htm":
            case ".mht":
            case ".html":
            case ".mhtml":
               return LoadHTML(out abcDoc, sFile, 0 /*WebSupergoo.ABCpdf10.EngineType.Chrome*/);
            case ".psd":
            case ".pdd":
            case ".emf":
            case ".wmf":
            case ".bmp":
            case ".png":
            case ".gif":
            case ".tif":
            case ".swf":
            case ".jpg":
            case ".jpe":
            case ".tiff":
            case ".jpeg":
               // Each image frame becomes one page whose media box matches the frame size in
               // points (pixels * 72 / dpi). For example, 2480 pixels at 300 dpi gives 595.2. A
               // PSD file is always treated as a single frame.
               using (WebSupergoo.ABCpdf10.XImage xImg = new WebSupergoo.ABCpdf10.XImage())
               {
                  xImg.SetFile(sFile);
                  abcDoc = new Doc();
                  int nFramesCount = ((sExt == ".psd") ? 1 : xImg.FrameCount);
                  for (int i = 1; i <= nFramesCount; ++i)
                  {
                     xImg.Frame = i;
                     abcDoc.MediaBox.Height = xImg.Height * 72 / xImg.VRes;
                     abcDoc.MediaBox.Width = xImg.Width * 72 / xImg.HRes;
                     abcDoc.Page = abcDoc.AddPage();
                     // The rect is set to the whole media box so each image fills its page.
                     abcDoc.Rect.SetRect(abcDoc.MediaBox);
                     abcDoc.AddImageObject(xImg, true);
                  }
               }
               return RC.SUCCESS;
            case ".php":
            case ".cmd":
            case ".cpp":
            case ".txt":
            case ".vbs":
            case ".bat":
            case ".java":
            case ".vb":
            case ".h":
               {
                  // Text files are read with the encoding TEXTHelper picks for the configured code
                  // page, HTML-encoded, written to a uniquely named temporary HTML file in the
                  // helper folder, and then rendered through LoadHTML.
                  int nCodePage = (int)loadingSettings.GetValue("TEXT.CodePage");
                  CPageSize psPaperSize = (CPageSize)loadingSettings.GetValue("TEXT.PaperSize");
                  CPageMargins cpPageMargins = (CPageMargins)loadingSettings.GetValue("TEXT.PageMargins");
                  CPageSize psPaperSize1 = new CPageSize() { height = Common.MM2PDF(psPaperSize.height), width = Common.MM2PDF(psPaperSize.width) };
                  CPageMargins cpPageMargins1 = new CPageMargins(Common.Points2PDF(cpPageMargins.left), Common.Points2PDF(cpPageMargins.top), Common.Points2PDF(cpPageMargins.right), Common.Points2PDF(cpPageMargins.bottom));
                  // Paper size is converted from millimetres and margins from points into PDF units.
                  // The paper size gives the page; the margins are kept clear of text inside it.
                  XRect rcPage = psPaperSize1 == null ? null : new WebSupergoo.ABCpdf10.XRect() { Width = psPaperSize1.width, Height = psPaperSize1.height };
                  using (StreamReader sr = new StreamReader(sFile, TEXTHelper.GetPlainTextFileEncoding(sFile, nCodePage)))
                  {
                     string sContent = sr.ReadToEnd();
                     // An empty file is replaced by one space, so the HTML written is never empty.
                     if (sContent.Length == 0)
                        sContent = " ";
                     string sBodyText = Common.HtmlEncode(sContent);
                     string sTempHtmlFile = FileTools.CombinePath(m_helperFolder, FileTools.GetFileName("temp") + ".html");
                     string sTempHtmlFileName = FileTools.CreateUnicueFileName(ref sTempHtmlFile, false);
                     // StreamWriter without an encoding argument writes UTF-8.
                     using (StreamWriter sw = new StreamWriter(sTempHtmlFileName))
                        sw.Write(sBodyText);
                     return LoadHTML(out abcDoc, sTempHtmlFileName, 0 /*WebSupergoo.ABCpdf10.EngineType.Chrome*/, rcPage, cpPageMargins1);
                  }
               }

            case ".ppt":
            case ".pptx":
               {
                  // Presentations are read with default options and one attempt, so no password
                  // list is used for them.
                  WebSupergoo.ABCpdf10.XReadOptions xr = new WebSupergoo.ABCpdf10.XReadOptions();
                  return LoadDoc(out abcDoc, sFile, xr);
               }
         }
         // The certificate icon is updated only for a PDF that opened successfully, and only when
         // the loading setting asks for it.
         RC rc = OpenEncriptedFile(sFile, saPassword, out abcDoc);
         if (RC.SUCCESS == rc && sExt == ".pdf" && (bool)loadingSettings.GetValue("PDF.UpdateCertificateIcon"))
            SignatureValidator.UpdateCertificateIcon(abcDoc);
         return rc;
      }

      /// <summary>
      /// Works out the page count from the page range and the document's page total alone, without
      /// rendering. nPages stays 0 if that throws.
      /// </summary>
      RC CalculateTotalPagesQuantityInternal(Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         LogMethodEntry();
         dataExchange.nPages = 0;
         try
         {
            dataExchange.nPages = Common.CalculateTotalPagesQuantity(abcDoc.PageCount, dataExchange.sPageRange, 1, false);
            return RC.SUCCESS;
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Resets the counters first, so a thrown exception leaves them at 0. It then delegates to
      /// the range-based overload and returns E_FAIL after logging any exception.
      /// </summary>
      RC CalculateColorPagesQuantityInternal (Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         LogMethodEntry();
         dataExchange.nColorPages = 0;
         dataExchange.nGrayPages = 0;
         dataExchange.nPages = 0;
         try
         {
            return CalculateColorPagesQuantityInternal(abcDoc, dataExchange.sPageRange, ref dataExchange.nColorPages, ref dataExchange.nGrayPages
               , dataExchange.minColorPixelsQtyPercentThreshold, dataExchange.minColorChannelsDifferencePercentThreshold);
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Gives the exchange object a fresh list before filling it, so each call returns only this
      /// document's pairs.
      /// </summary>
      RC FillColorInfoPageListInternal(Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         LogMethodEntry();
         dataExchange.colorInfoPageList = new List<Tuple<int, bool>>();
         try
         {
            return FillColorInfoPageListInternal(abcDoc, dataExchange.sPageRange, ref dataExchange.colorInfoPageList
               , dataExchange.minColorPixelsQtyPercentThreshold, dataExchange.minColorChannelsDifferencePercentThreshold);
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Resets the page list to null first, so a failure leaves no partial text from an earlier
      /// call and the first page is written without a leading comma.
      /// </summary>
      RC GetNotEmptyPagesInternal(Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         LogMethodEntry();
         dataExchange.sNotEmptyPages = null;
         try
         {
            return GetNotEmptyPagesInternal(abcDoc, dataExchange.sPageRange, ref dataExchange.sNotEmptyPages
               , dataExchange.minEmptyPagePixelsQtyPercentThreshold, dataExchange.minColorChannelsDifferencePercentThreshold);
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Renders one page as an 8-bit RGB bitmap at the configured barcode resolution and returns
      /// what Barcoder finds in it, limited to the given formats. A null render result gives null.
      /// </summary>
      List<string> GetBarcodes(Doc abcDoc, int nPage, List<int> naAcceptableBarcodeFormats)
      {
         abcDoc.PageNumber = nPage;
         abcDoc.Rendering.DotsPerInch = (int)loadingSettings.GetValue("Barcoder.PDF2BitmapResolution");
         abcDoc.Rendering.ColorSpace = XRendering.ColorSpaceType.Rgb;
         abcDoc.Rendering.BitsPerChannel = 8;
         abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
         byte[] bb = abcDoc.Rendering.GetData(".bmp");
         if (bb == null)
            return null;
         using (MemoryStream strpdf = new MemoryStream(bb))
         using (Bitmap theBitmap = new Bitmap(strpdf))
         {
            // The bitmap's resolution is passed through DPItoValidValue before decoding, so the
            // barcode reader gets resolutions in the range that method allows.
            theBitmap.SetResolution((float)Common.DPItoValidValue((decimal)theBitmap.HorizontalResolution), (float)Common.DPItoValidValue((decimal)theBitmap.VerticalResolution));
            return Barcoder.GetBarcodes(theBitmap, naAcceptableBarcodeFormats);
         }
      }

      /// <summary>
      /// Expands the range like the other page methods and decodes barcodes on each listed page. It
      /// reuses cached results for repeated pages and records only the pages where at least one
      /// barcode was found.
      /// </summary>
      RC GetBarcodesInternal(Doc abcDoc, string sPageRange, ref List<Tuple<int, List<string>>> saPagesWithBarcodes, List<int> naAcceptableBarcodeFormats)
      {
         List<int> naAllPages = new List<int>();
         int nTotalPages = abcDoc.PageCount;
         Range rgTmpl = new Range(1, nTotalPages);
         if (0 == sPageRange.Length)
            sPageRange = "all";
         RangesCollection rc = new RangesCollection();
         rc.Add(Common.GetAdoptedPageRange(sPageRange, nTotalPages, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages")));
         int nRanges = rc.GetItemsQuantity();
         for (int i = 0; i <= nRanges - 1; ++i)
         {
            Range r = rc.GeItem(i);
            if (r.m_nFirst == 0 && r.m_nLast == -1)
               Common.AddRangeToList(rgTmpl, ref naAllPages);
            else
               Common.AddRangeToList(r.IntersectionWith(rgTmpl), ref naAllPages);
         }
         // The output list is replaced rather than appended to, so earlier results from the caller
         // are dropped.
         saPagesWithBarcodes = new List<Tuple<int, List<string>>>();
         Dictionary<int, List<string>> barcodesPerPage = new Dictionary<int, List<string>>();
         foreach (int nPage in naAllPages)
         {
            if (!barcodesPerPage.ContainsKey(nPage))
               barcodesPerPage[nPage] = GetBarcodes(abcDoc, nPage, naAcceptableBarcodeFormats);
            if (barcodesPerPage[nPage].Count() > 0)
               saPagesWithBarcodes.Add(new Tuple<int, List<string>>(nPage, barcodesPerPage[nPage]));
         }
         return RC.SUCCESS;
      }

      RC GetBarcodesInternal(Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         dataExchange.sNotEmptyPages = null;
         try
         {
            return GetBarcodesInternal(abcDoc, dataExchange.sPageRange, ref dataExchange.saPagesWithBarcodes, dataExchange.naAcceptableBarcodeFormats);
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Lists the files embedded in the PDF catalog. An entry is listed only if its data is
      /// present and decompresses, and .joboptions and .xml entries are left out.
      /// </summary>
      RC GetEmbeddedFilesListInternal(Doc abcDoc, GetInfo_DataExchange dataExchange)
      {
         // The list is cleared first, so on an exception it may hold only the entries added before
         // the failure.
         dataExchange.saEmbeddedFilesList.Clear();
         try
         {
            foreach (KeyValuePair<string, FileSpecification> fi in abcDoc.ObjectSoup.Catalog.GetEmbeddedFiles())
            {
               FileSpecification theFS = fi.Value;
               EmbeddedFile ef = (EmbeddedFile)theFS.EmbeddedFile;
               if(ef!=null && ef.Decompress())
               {
                  string sExt = FileTools.GetFileExt(theFS.Uri).ToLower();
                  if (sExt != ".joboptions" && sExt != ".xml")
                     dataExchange.saEmbeddedFilesList.Add(new CFileData(theFS.Uri, ef.GetData().Length, default(System.DateTime), dataExchange.mw.Clone(), 0, default(System.DateTime), -1));
               }
            }
            return RC.SUCCESS;
         }
         catch (System.Exception ex)
         {
            LogException(ex, dataExchange.sFile);
         }
         return RC.E_FAIL;
      }

      /// <summary>
      /// Calls Stamp on every annotation of every page, moving PageNumber as it goes. If an
      /// exception occurs, pages already handled stay changed and E_ERROR_IN_UPDATE is returned.
      /// </summary>
      RC StampAnnotations(ref Doc abcDoc)
      {
         try
         {
            for (int i = 1; i <= abcDoc.PageCount; i++)
            {
               abcDoc.PageNumber = i;
               // The page object is looked up in the object soup by the current page's ID.
               Page page = (Page)abcDoc.ObjectSoup[abcDoc.Page];
               Annotation[] ann = page.GetAnnotations();
               foreach (Annotation an in ann)
               {
                  an.Stamp();
               }
            }
         }
         catch (System.Exception ex)
         {
            LogException(ex);
            return RC.E_ERROR_IN_UPDATE;
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Copies each source page onto a new page at the end of the destination, with the same media
      /// box. Each copy is drawn from the source page, and the rotation is carried over.
      /// </summary>
      RC AppendPages(Doc srcDoc, Doc dstDoc, string sPageRange = "all")
      {
         try
         {
            int nPagesBranch = srcDoc.GetInfoInt(srcDoc.Root, "Pages");
            // A /Rotate on the pages tree is applied first. A page's own /Rotate is written after
            // it, so it overrides the tree value when both are non-zero.
            int nPagesRotate = srcDoc.GetInfoInt(nPagesBranch, "/Rotate");
            for (int i = 1; i <= srcDoc.PageCount; ++i)
            {
               srcDoc.PageNumber = i;
               // The drawing rect is set to the source media box so the copied page is drawn at
               // full size.
               dstDoc.Rect.String = srcDoc.MediaBox.String;
               dstDoc.MediaBox.String = srcDoc.MediaBox.String;
               dstDoc.Page = dstDoc.AddPage();
               dstDoc.AddImageDoc(srcDoc, srcDoc.PageNumber, dstDoc.Rect, true);
               int nPageRotate = srcDoc.GetInfoInt(srcDoc.Page, "/Rotate");
               if (nPagesRotate != 0)
                  dstDoc.SetInfo(dstDoc.Page, "/Rotate", nPagesRotate);
               if (nPageRotate != 0)
                  dstDoc.SetInfo(dstDoc.Page, "/Rotate", nPageRotate);
            }
         }
         catch (System.Exception ex)
         {
            LogException(ex);
            return RC.E_ERROR_IN_UPDATE;
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Applies each edit operation in order to the pages its range selects, reporting progress
      /// per page. The first failing operation ends the whole run with its code.
      /// </summary>
      RC ApplyChanges(ref Doc abcDoc, ref Convert_DataExchange dataExchange, CDataCallback cbData)
      {
         LogMethodEntry();
         if (!dataExchange.EditOperationsList.Any()) 
         {
            // With nothing to do, progress is still started with a total of 0 so the callback sees
            // the step begin.
            CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, 0);
            return RC.SUCCESS;
         }

         // The total is pages times operations; for example, 3 pages and 2 operations give 6
         // progress steps. A false result from the callback means the user cancelled.
         if (!CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, abcDoc.PageCount * dataExchange.EditOperationsList.Count))
            return RC.E_USER_CANCELLED;
         foreach (CPerPageAction operation in dataExchange.EditOperationsList)
         {
            int nPage = -1;
            int nPages = -1;
            var rcApply = Common.GetRange(operation.sPageRange, abcDoc.PageCount, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
            RC rc = RC.E_EDIT_NOT_APPLIED;
            // nPage is the 0-based index used to address pages, and nPages mirrors it for the
            // 1-based range test. PageCount is read again on every pass because an edit may change
            // the document.
            while (true) 
            {
               ++nPages;
               if (++nPage >= abcDoc.PageCount)
                  break;
               // The page callback runs for every page, selected or not, so progress moves evenly
               // and cancelling is checked on every page.
               if (!CHelperCallbackBase.StartPageCallback(m_Callback, cbData, 1))
                  return RC.E_USER_CANCELLED;
               if (rcApply.IsItemInCollection(nPages + 1))
               {
                  System.Type t_oper = operation.GetType();

                  // Operations are matched on their exact type, so a subclass of these types is
                  // reported as not supported.
                  if (t_oper == typeof(CPageCropMargins))
                  {
                     rc = DoPageCropMargins(abcDoc, nPage + 1, (CPageCropMargins)operation, cbData);
                  }
                  else if (t_oper == typeof(CPageRotate))
                  {
                     rc = DoPageRotate(abcDoc, nPage + 1, (CPageRotate)operation, cbData);
                  }
                  else if (t_oper == typeof(CPageResize))
                  {
                     rc = DoPageResize(ref abcDoc, nPage + 1, (CPageResize)operation, cbData);
                  }
                  else if (t_oper == typeof(CPageAutoCrop))
                  {
                     rc = DoPageAutocrop(abcDoc, nPage + 1, (CPageAutoCrop)operation, cbData);
                  }
                  else
                  {
                     rc = RC.E_EDIT_OPTION_NOT_SUPPORTED;
                  }
                  if (RC.SUCCESS != rc)
                     return rc;
               }
            }
         }
         return RC.SUCCESS;
      }

      /// <summary>
      /// Rotates one page by a multiple of 90 degrees. The page is drawn rotated into a temporary
      /// Doc whose media box has width and height swapped when needed. The original page is then
      /// deleted, and a new page of the new size is added at the same position with the rotated
      /// drawing placed on it.
      /// </summary>
      RC DoPageRotate(Doc abcDoc, int nPage, CPageRotate action, ITaskProc.CDataCallback cbData)
      {
         abcDoc.PageNumber = nPage;
         double nOriginalWidth = abcDoc.MediaBox.Width;
         double nOriginalHeight = abcDoc.MediaBox.Height;
         int angle = Common.AngleTo360((int)Math.Round(action.angle));
 	      // A counter-clockwise turn is changed to the matching clockwise one, so 90
 	      // counter-clockwise becomes 270.
 	      angle = action.bClockwiseRotation == true ? angle : 360 - angle;
         double nNewWidth = nOriginalWidth;
         double nNewHeight = nOriginalHeight;
         // Only right angles are accepted. Any other angle returns E_EDIT_OPTION_NOT_SUPPORTED
         // before the page is touched.
         switch (angle)
         {
            case 90:
            case 270:
               nNewWidth = nOriginalHeight;
               nNewHeight = nOriginalWidth;
               break;

            case 0:
            case 180:
            case 360:
               break;

            default:
               return RC.E_EDIT_OPTION_NOT_SUPPORTED;
         }
         using (Doc tmpDoc = new Doc())
         {
            // The new media box uses whole numbers, so fractional sizes are truncated by
            // Decimal.ToInt32.
            string r = "0, 0, " + Decimal.ToInt32((decimal)nNewWidth).ToString() + ", " + Decimal.ToInt32((decimal)nNewHeight).ToString();
            tmpDoc.MediaBox.String = r;
            tmpDoc.Rect.Resize(nOriginalWidth, nOriginalHeight);
            // The drawing is rotated about the centre of the original page and then shifted by
            // half the size difference to centre it again. For a 612 x 792 page turned 90 degrees,
            // the new box is 792 x 612 and the shift is (90, -90).
            tmpDoc.Transform.Rotate(angle, nOriginalWidth / 2, nOriginalHeight / 2);
            tmpDoc.Transform.Translate((nNewWidth - nOriginalWidth) / 2, (nNewHeight - nOriginalHeight) / 2);
            tmpDoc.Page = tmpDoc.AddPage();
            tmpDoc.AddImageDoc(abcDoc, (int)abcDoc.PageNumber, null, true);
            // The original page is deleted before the replacement is added at the same page
            // number, so the page count and the order of the other pages stay the same.
            abcDoc.Delete(abcDoc.Page);
            abcDoc.MediaBox.String = tmpDoc.MediaBox.String;
            abcDoc.Page = abcDoc.AddPage(nPage);
            abcDoc.Rect.Resize(abcDoc.MediaBox.Width, abcDoc.MediaBox.Height);
            abcDoc.AddImageDoc(tmpDoc, tmpDoc.PageNumber, null, true);
         }
         return RC.SUCCESS;
      }
      #endregion
   }
}
