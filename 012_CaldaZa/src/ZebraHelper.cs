/*
 * Converts ZPL label files to PDF through the Labelary web service, then either counts the
 * resulting pages or moves the PDFs into the requested output location. The public entry points
 * store the loading settings, and ProcessFile refuses local-only jobs. It then cuts the ZPL into
 * packs of at most the configured label count, posts each pack and saves the returned PDF, waiting
 * between requests for the configured interval. Several pack PDFs are merged into one by the
 * separate PDF helper, so callers get one file or an error. The resulting list is passed to a
 * continuation that sums page counts or moves the files.
 */
using Rebex.Net;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text;
using Utils;

namespace CaldaZa
{
    internal class ZebraHelper : CPrintingBase
    {
        /// <summary>
        /// PDF helper used to merge pack PDFs and to count their pages; it is dereferenced without
        /// a null check in both places.
        /// </summary>
        internal CHelperBase m_PDFHelper;
        /// <summary>
        /// Continuation that ProcessFile runs on the list of generated PDFs once the ZPL has been
        /// converted.
        /// </summary>
        private delegate RC ProcessFileDelegate(ref List<string> generatedPDFList, ITaskProc.CDataExchange dataExchange);
        public ZebraHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }
        public override void Dispose()
        {

        }

        /// <summary>
        /// Returns the text from nStartPos through the end of up to nMaxLabelsQty labels, each
        /// ending in "^XZ", or "" when none remain. Example: for "^XAa^XZ^XAb^XZ^XAc^XZ" with a
        /// maximum of 2, start 0 gives the first 14 characters, start 14 gives "^XAc^XZ", and start
        /// 21 gives "". A maximum of 0 or less still takes one label, because the loop body runs
        /// before the count check.
        /// </summary>
        private string GetNextLabelsPack(string srcStr, int nStartPos, int nMaxLabelsQty)
        {
            int nEOnePackPos = 0;
            int nPrevEOnePackPos = 0;
            int nLabelsCount = 0;
            do
            {
                // The first search starts at the caller's offset, and later searches start just
                // past the previous terminator.
                nEOnePackPos = (nPrevEOnePackPos > 0) ? srcStr.IndexOf("^XZ", nPrevEOnePackPos) : srcStr.IndexOf("^XZ", nStartPos);
                // Stops when no terminator is found (-1) or when one is found within the first
                // three characters of the string.
                if (nEOnePackPos <= "^XZ".Length)
                    break;
                nPrevEOnePackPos = nEOnePackPos + "^XZ".Length;
            } while (++nLabelsCount < nMaxLabelsQty);
            // Zero means the first search found no terminator, so there is nothing left to
            // convert.
            if (nPrevEOnePackPos == 0)
                return "";
            else
                return srcStr.Substring(nStartPos, nPrevEOnePackPos - nStartPos);
        }

        /// <summary>
        /// Posts one ZPL pack to Labelary and writes the PDF it returns to sOutFile. Only failures
        /// while getting or saving the response are caught, logged and reported as false; errors
        /// while sending the request propagate to the caller.
        /// </summary>
        private bool LabelsPackToPDF(string srcStr, string sOutFile)
        {
            Encoding encoding = Encoding.UTF8;
            var postData = encoding.GetBytes(srcStr);
            string sProto = "https:";
            // Default request is 8 dpmm on a 4x6 inch label. Settings override it with their dpmm
            // and with the width and height converted from millimetres to inches.
            var sAPIRequest = (string.Format("{0}//{1}/{2}/{3}/labels/{4}/", sProto, "api.labelary.com", "v1/printers", "8dpmm", "4x6"));
            if (loadingSettings != null)
            {
                int nDpmm = (int)loadingSettings.GetValue("ZPL.dpmm");
                decimal nWidth = (decimal)loadingSettings.GetValue("ZPL.Width"); ;
                decimal nHeight = (decimal)loadingSettings.GetValue("ZPL.Height");
                // Invariant culture keeps a dot as the decimal separator in the URL size segment,
                // for example "4x6" or "3.5x2".
                sAPIRequest = string.Format("{0}//{1}/{2}/{3}/labels/{4}/", sProto, "api.labelary.com", "v1/printers", (nDpmm.ToString() + "dpmm"), (Common.MM2Inch(nWidth).ToString(CultureInfo.InvariantCulture) + "x" + Common.MM2Inch(nHeight).ToString(CultureInfo.InvariantCulture)));
            }
            HttpRequestCreator httpReqCreator = new HttpRequestCreator();
            httpReqCreator.Settings.SslAllowedVersions = Rebex.Net.TlsVersion.TLS10 | Rebex.Net.TlsVersion.TLS11 | Rebex.Net.TlsVersion.TLS12; // allow TLS1.0, TLS1.1, TLS1.2
            string sProxyHost = (string)loadingSettings.GetValue("ZPL.ProxyHost");
            int nProxyPort = (int)loadingSettings.GetValue("ZPL.ProxyPort");
            // A proxy is used only when a host is configured.
            if (!string.IsNullOrEmpty(sProxyHost))
                httpReqCreator.Proxy = new Proxy(Rebex.Net.ProxyType.HttpConnect, sProxyHost, nProxyPort);
            HttpRequest req = httpReqCreator.Create(sAPIRequest);
            (req as WebRequest).Method = "POST";
            req.Accept = "application/pdf";
            (req as WebRequest).ContentType = "application/x-www-form-urlencoded";
            (req as WebRequest).ContentLength = postData.Length;

            using (var stream = (req as WebRequest).GetRequestStream())
            {
                stream.Write(postData, 0, postData.Length);
                stream.Close();
            }

            try
            {
                // The response body is buffered in memory and then written in one call, which
                // replaces any existing file at sOutFile.
                using (var response = (req as WebRequest).GetResponse().GetResponseStream())
                {
                    using (var ms = new MemoryStream())
                    {
                        response.CopyTo(ms);
                        ms.Position = 0;
                        File.WriteAllBytes(sOutFile, ms.ToArray());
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
        /// Splits the ZPL file into packs, converts each pack to its own uniquely named PDF in
        /// sOutFolder, and merges them when there is more than one. A failure on the first pack
        /// throws. A failure on a later pack ends the loop and keeps the PDFs already produced.
        /// </summary>
        private List<string> ConvertZPL2PDF(string sZPLFile, string sOutFolder, Utils.MacrosWrapper mw)
        {
            LogMethodEntry();
            List<string> sLabeledpdfslist = new List<string>();
            int nLabelaryNextRequestTimeout = (int)loadingSettings.GetValue("ZPL.NextRequestTimeout");
            int nLabelaryMaxLabelsPerRequest = (int)loadingSettings.GetValue("ZPL.MaxLabelsPerRequest");
            InfoLog("nNextRequestTimeout = " + nLabelaryNextRequestTimeout.ToString());
            InfoLog("nMaxLabelsPerRequest = " + nLabelaryMaxLabelsPerRequest.ToString());
            // Despite its name, this holds a character offset into the trimmed text: the running
            // total of pack lengths, used as the start of the next pack.
            int nLabelsOnPrevLabelaryPageQty = 0;
            // The default DateTime marks that no request has been sent yet.
            DateTime dtLabelaryUrlPageConvertedLastTime = new DateTime();
            // Starting at the full interval means the first request is sent without waiting.
            double nMSecFromLastLabelaryPageConvert = nLabelaryNextRequestTimeout;
            using (var sr = new StreamReader(sZPLFile, Encoding.UTF8))
            {
                // Leading and trailing spaces and line breaks are trimmed, so pack offsets refer
                // to the trimmed text.
                string zpl = sr.ReadToEnd().Trim(new char[] { ' ', '\r', '\n' });
                do
                {
                    string sCurLabelaryPack = GetNextLabelsPack(zpl, nLabelsOnPrevLabelaryPageQty, nLabelaryMaxLabelsPerRequest);
                    if (sCurLabelaryPack.Length == 0)
                        break;
                    if (dtLabelaryUrlPageConvertedLastTime != new DateTime())
                        nMSecFromLastLabelaryPageConvert = (DateTime.Now.ToLocalTime() - dtLabelaryUrlPageConvertedLastTime).TotalMilliseconds;
                    string sOutPDF = FileTools.CombinePath(sOutFolder, FileTools.GetFileName(sZPLFile) + ".pdf");
                    string sUniquePDF = FileTools.CreateUnicueFileName(ref sOutPDF, false, 218);
                    // Waits out the rest of the interval. Example: with a 1000 ms interval and 300
                    // ms since the last request, it sleeps 700 ms.
                    if (nMSecFromLastLabelaryPageConvert < nLabelaryNextRequestTimeout)
                        System.Threading.Thread.Sleep((int)Math.Round(nLabelaryNextRequestTimeout - nMSecFromLastLabelaryPageConvert));
                    if (!LabelsPackToPDF(sCurLabelaryPack, sUniquePDF))
                    {
                        if (sLabeledpdfslist.Count == 0)
                            throw new InvalidOperationException("ZebraHelper.ConvertZPL2PDF('" + sZPLFile + "'): the first labels pack was not converted");
                        break;
                    }
                    sLabeledpdfslist.Add(sUniquePDF);
                    // The timestamp is taken after a successful pack only, so the wait is measured
                    // from the end of the previous request.
                    dtLabelaryUrlPageConvertedLastTime = DateTime.Now.ToLocalTime();
                    nLabelsOnPrevLabelaryPageQty = nLabelsOnPrevLabelaryPageQty + sCurLabelaryPack.Length;
                } while (true);
            }
            // A single PDF is returned as-is. Several are merged, and a failed merge throws.
            if (sLabeledpdfslist.Count > 1)
            {
                // The merged file gets its own unique name in the same folder as the pack PDFs.
                string sOutCombinedPDF = FileTools.CombinePath(sOutFolder, FileTools.GetFileName(sZPLFile) + ".pdf");

                FileTools.CreateUnicueFileName(ref sOutCombinedPDF, false, 218);
                ITaskProc.Combine_DataExchange combineDataExchange = new ITaskProc.Combine_DataExchange();
                {
                    combineDataExchange.helperID = ITaskProc.EHelperID.PatagamesPdfium;
                    combineDataExchange.SaveSettings = new ITaskProc.CPDFSaveSettings() { sPageRange = "all", sOutFolder = sOutFolder, nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile };
                    combineDataExchange.mw = mw;
                }
                combineDataExchange.saFilesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>();
                foreach (string sFileToCombine in sLabeledpdfslist)
                {
                    combineDataExchange.saFilesList.Add(new ITaskProc.Combine_DataExchange.InputFileInfo() { filepath = sFileToCombine });
                }
                // The list is cleared whatever the merge result, so callers receive either the
                // merged file or an exception.
                RC nCombinedRetCode = m_PDFHelper.CombineFilesList(ref combineDataExchange, loadingSettings);
                sLabeledpdfslist.Clear();
                if (nCombinedRetCode == RC.kSuccess)
                {
                    // The first output entry from the merge is taken as the merged PDF.
                    sLabeledpdfslist.Add(combineDataExchange.saOutFilesList[0].m_sFileName);
                }
                else 
                {
                    ErrorLog("ZebraHelper.ConvertZPL2PDF('" + sZPLFile + "') failed. Retcode = " + nCombinedRetCode.ToString());
                    throw new InvalidOperationException("ZebraHelper.ConvertZPL2PDF('" + sZPLFile + "') failed. Retcode = " + nCombinedRetCode.ToString());
                }
            }
            return sLabeledpdfslist;
        }

        /// <summary>
        /// Runs the ZPL conversion into the helper folder and turns any exception, including HTTP
        /// send errors and merge failures, into kFileLoadFailed after logging it.
        /// </summary>
        private RC DownloadPDFFiles(string sFile, ref List<string> pdfsList, Utils.MacrosWrapper mw)
        {
            try
            {
                pdfsList = ConvertZPL2PDF(sFile, m_helperFolder, mw);
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return RC.kFileLoadFailed;
            }
            return RC.kSuccess;
        }

        /// <summary>
        /// Shared path for both public operations: set the Rebex license, reject jobs limited to
        /// local processing because conversion needs the online service, convert, then run fpf on
        /// the PDFs.
        /// </summary>
        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, ProcessFileDelegate fpf)
        {
            LogMethodEntry();
            RebexHelper.SetLicense("REBEX_LICENSE_KEY_PLACEHOLDER");
            if (dataExchange.processFilesLocallyOnly)
            {
                WarningLog("The file \"" + dataExchange.sFile + "\" cannot be processed because it needs to be uploaded to the Internet");
                return RC.kFileMustBeLoadedToInternet;
            }
            List<string> pdfsList = null;
            RC nZPL2PDFRetCode = DownloadPDFFiles(dataExchange.sFile, ref pdfsList, dataExchange.mw);
            if (nZPL2PDFRetCode != RC.kSuccess)
                return nZPL2PDFRetCode;
            return fpf(ref pdfsList, dataExchange);
        }
        /// <summary>
        /// Adds up the page counts of all generated PDFs, skipping any whose count fails. It then
        /// narrows the total by the requested page range, starting from page 1. It returns kSuccess
        /// when no exception occurs, even if some files could not be measured.
        /// </summary>
        private RC CalculateTotalPagesQuantity(ref List<string> pdfsList, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            dataExchange.nPages = 0;
            RC nGetInfoRetCode = RC.kUnknownError;
            try
            {
                int nTotalPages = 0;
                foreach (string sGeneratedPDF in pdfsList)
                {
                    ITaskProc.GetInfo_DataExchange getInfoDataExchange = new ITaskProc.GetInfo_DataExchange(dataExchange) { sPageRange = "all", sFile = sGeneratedPDF };
                    nGetInfoRetCode = m_PDFHelper.CalculateTotalPagesQuantity(ref getInfoDataExchange, loadingSettings);
                    if (nGetInfoRetCode == RC.kSuccess)
                        nTotalPages += getInfoDataExchange.nPages;
                }
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(nTotalPages/*int nCurPagesQuantity*/, dataExchange.sPageRange,
                                                                        1/*uint nStartPage*/, false/*bool bSetMaxPageIfOutOfRange*/);
                nGetInfoRetCode = RC.kSuccess;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
            }
            return nGetInfoRetCode;
        }

        /// <summary>
        /// Moves each generated PDF into the output folder under a new generated name and records
        /// it in saOutFilesList. Only a save-settings object of exactly the PDF type is accepted,
        /// because the type comparison does not match subclasses. A PDF whose move fails is left
        /// out silently, and the result is still kSuccess.
        /// </summary>
        private RC ConvertFileInternal(ref List<string> pdfsList, ITaskProc.Convert_DataExchange dataExchange)
        {
            RC nConvertedRetCode = RC.kUnknownError;
            string sExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sExt == null)
                return RC.kInvalidOutputFileName;
            if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
            {
                ITaskProc.CSaveSettings ss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;
                foreach (string sPDFFile in pdfsList)
                {
                    PathGeneratorInfo info = new PathGeneratorInfo(
                        ITaskProc.ExistingFileActions.CreateNewFile/*nWriteMode*/,
                        dataExchange.sFile/*sInputFile*/,
                        sExt/*sExt*/,
                        0/*uPageNumber*/,
                        ss.sOutFolder/*sOutFolder*/,
                        0/*uPDFPageNumber*/,
                        ""/*sLocalDateTime*/,
                        "" /*sModifyDate*/
                        );
                    string sOutPath = null;
                    if (!Common.GenerateFilePath(info, m_logFilepath, dataExchange.mw, ref sOutPath, 218))
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutPath, 0, new DateTime(), dataExchange.mw.Clone()));
                    else if (FSExtensions.MoveFile(sPDFFile, sOutPath))
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutPath, FileTools.GetFileLength(sOutPath), new DateTime(), dataExchange.mw.Clone()));
                }
                nConvertedRetCode = RC.kSuccess;
            }
            else
                nConvertedRetCode = RC.kConvertToUnsupportedFileType;

            return nConvertedRetCode;
        }

        /// <summary>
        /// Stores the settings first because the conversion and page counting read loadingSettings.
        /// It then routes through ProcessFile with the page-summing continuation.
        /// </summary>
        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            this.loadingSettings = ls;
            return ProcessFile(dataExchange,
                (ref List<string> pdfsList, ITaskProc.CDataExchange dataEx) => CalculateTotalPagesQuantity(ref pdfsList, dataEx as ITaskProc.GetInfo_DataExchange));
        }
        /// <summary>
        /// Stores the settings for the conversion steps and routes through ProcessFile with the
        /// continuation that moves the generated PDFs.
        /// </summary>
        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            this.loadingSettings = ls;

            return ProcessFile(dataExchange,
                (ref List<string> pdfsList, ITaskProc.CDataExchange dataEx) => ConvertFileInternal(ref pdfsList, dataEx as ITaskProc.Convert_DataExchange));
        }
        /// <summary>
        /// Advertises ZPL input and PDF output for page counting and conversion, marking both as
        /// needing an upload to the Internet. Every other procedure gets kFuncArgumentUnsupported.
        /// </summary>
        public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.CalculateTotalPagesQuantity:
                case ITaskProc.EProcID.ConvertFile:
                {
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Zpl };
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType>(1) { ITaskProc.EFileType.Pdf };
                        dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>(1) { ITaskProc.EGetInfoMode.GetPages };
                        dataExchange.uploadingFileToInternet = true;
                    }
                    return RC.kSuccess;
            }
            return RC.kFuncArgumentUnsupported;
        }
    }
}
