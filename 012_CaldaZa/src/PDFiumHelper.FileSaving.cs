/*
 * Exports and saves documents loaded through Patagames PDFium. It writes the text of selected
 * pages to plain-text files, opens password-protected sources by trying candidate passwords, and
 * saves PDF output with metadata and attachment edits applied. SavePDFFile either saves directly
 * with PDFium or saves a temporary copy and passes it to an ABCpdf, EO.Pdf or Aspose converter,
 * chosen by a global loading setting. ImportPages copies a page list, and optionally bookmarks,
 * from one document into another. Outcomes are reported as Utils.RC codes, and most exceptions are
 * logged and turned into GeneralError rather than rethrown.
 */
using Patagames.Pdf.Net;
using System;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using Utils;
using Utils.FileFormat;

namespace CaldaZa
{
    public partial class PDFiumHelper : CPrintingBase
    {
        /// <summary>
        /// Writes the text of the selected pages in one of three layouts: AsIs and Append write one
        /// file, and Split writes one file per page. Each written file is added to
        /// dataExchange.saOutFilesList with its length.
        /// </summary>
        private Utils.RC SaveAsTXT(Patagames.Pdf.Net.PdfDocument pdfiumDoc, ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CDataCallback cbData)
        {
            // Remains UnknownError if nMultipageMode matches none of the handled cases.
            Utils.RC                                                                nRetValue  = Utils.RC.UnknownError;
            String                                                                  sFileExt   = Common.GetFileExt(dataExchange.SaveSettings);

            try
            {
                ITaskProc.CTEXTSaveSettings                                         ss         = (ITaskProc.CTEXTSaveSettings)dataExchange.SaveSettings;
                // Page numbers come back 1-based. SkipRepeatedPages is read from the loading
                // settings and counts as false when the settings object or the value is null. A
                // null list means the range text could not be turned into pages.
                List<int>                                                           nOutPages  = Common.GetPagesListFromRanges(pdfiumDoc.Pages.Count, ss.sPageRange, ss.bReverseOrder, ss.nPageRangeSelection, 1, (bool)(this.loadingSettings?.GetValue("SkipRepeatedPages") ?? false), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);

                if (nOutPages == null)
                    return Utils.RC.IllegalPageRange;

                switch (ss.nMultipageMode)
                {
                    case ITaskProc.EMultipageMode.AsIs:
                        {
                            // The grain callback is told how many pages follow; a false result
                            // from it or from the per-page callback stops the export as a user
                            // cancel.
                            if (false == CHelperCallbackBase.StartGrainCallback(this.m_Callback, cbData, nOutPages.Count))
                                return Utils.RC.CancelledByUser;

                            string sOutFile = null;

                            // When no path is produced, the entry is still recorded with zero
                            // length and the method reports OK without writing anything.
                            if (false == Common.GenerateFilePath(new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sFileExt, 0, ss.sOutFolder), m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                                return Utils.RC.OK;
                            }

                            // FileMode.Create truncates an existing file. Each page's text is
                            // followed by a line terminator, so consecutive pages start on new
                            // lines.
                            using (StreamWriter sw = this.CreateLongFileStream(sOutFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, ss.GetEncoding()))
                            {
                                foreach (int nPageNumber in nOutPages)
                                {
                                    if (false == CHelperCallbackBase.StartPageCallback(m_Callback, cbData))
                                        return Utils.RC.CancelledByUser;

                                    // Page numbers are 1-based and the collection is 0-based, so
                                    // page 3 reads Pages[2]; each page is disposed once its text
                                    // is taken.
                                    using (Patagames.Pdf.Net.PdfPage page = pdfiumDoc.Pages[nPageNumber - 1])
                                    {
                                        String sText = PDFiumCommon.GetPageText(page);
                                        sw.WriteLine(sText);
                                    }
                                }
                            }

                            // The length is read after the writer's using block has closed the
                            // file, so the recorded size includes all flushed text.
                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone()));

                            nRetValue = Utils.RC.OK;
                        }
                        break;

                    case ITaskProc.EMultipageMode.Append:
                        {
                            if (false == CHelperCallbackBase.StartGrainCallback(m_Callback, cbData, nOutPages.Count))
                                return Utils.RC.CancelledByUser;

                            string sNewOutFile = null;

                            // The path is always generated with Overwrite here; the user's own
                            // existing-file choice is applied just below instead.
                            if (false == Common.GenerateFilePath(new PathGeneratorInfo(ITaskProc.ExistingFileActions.Overwrite, dataExchange.sFile, sFileExt, 0, ss.sOutFolder), m_logFilepath, dataExchange.mw, ref sNewOutFile, Common.m_nMaxFilePathLen))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                                return Utils.RC.OK;
                            }

                            InfoLog("sOutFile = " + sNewOutFile);

                            // Only the Overwrite choice deletes the old file first; with any other
                            // choice the new text is added after the existing content.
                            if (ss.nOverwriteExistingFile == ITaskProc.ExistingFileActions.Overwrite)
                                FileTools.RemoveFile(ref sNewOutFile);

                            // FileMode.Append creates the file if it is absent and otherwise
                            // positions writing at its end.
                            using (StreamWriter sw = this.CreateLongFileStream(sNewOutFile, FileMode.Append, FileAccess.ReadWrite, FileShare.ReadWrite, ss.GetEncoding()))
                            {
                                foreach (int nPageNumber in nOutPages)
                                {
                                    if (false == CHelperCallbackBase.StartPageCallback(m_Callback, cbData))
                                        return Utils.RC.CancelledByUser;

                                    using (Patagames.Pdf.Net.PdfPage page = pdfiumDoc.Pages[nPageNumber - 1])
                                    {
                                        String sText = PDFiumCommon.GetPageText(page);
                                        sw.WriteLine(sText);
                                    }
                                }
                            }

                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sNewOutFile, FileTools.GetFileLength(sNewOutFile), new DateTime(), dataExchange.mw.Clone()));

                            nRetValue = Utils.RC.OK;
                        }
                        break;

                    case ITaskProc.EMultipageMode.Split:
                        // Each page gets its own file: the page number and total count go to the
                        // path generator to make per-page names.
                        foreach (int nPageNumber in nOutPages)
                        {
                            // Cancelling here returns at once; files already written for earlier
                            // pages stay on disk and in the output list.
                            if (false == CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData))
                                return Utils.RC.CancelledByUser;

                            string sOutFile = null;

                            // A page whose path cannot be generated is recorded with zero length
                            // and skipped, and the loop goes on with the next page.
                            if (false == Common.GenerateFilePath(new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, sFileExt, nPageNumber, ss.sOutFolder, nOutPages.Count), m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                                continue;
                            }

                            // Both the writer and the page are disposed when the block ends,
                            // before the file length is read.
                            using (StreamWriter sw = this.CreateLongFileStream(sOutFile, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite, ss.GetEncoding()))
                            using (Patagames.Pdf.Net.PdfPage page = pdfiumDoc.Pages[nPageNumber - 1])
                            {
                                String sText = PDFiumCommon.GetPageText(page);
                                sw.WriteLine(sText);
                            }

                            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone()));
                        }

                        nRetValue = Utils.RC.OK;
                        break;

                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Any exception, including one from the page list or a cast of the save settings,
                // is logged and reported as GeneralError; open writers are closed by their using
                // blocks.
                LogException(ex);
                nRetValue = Utils.RC.GeneralError;
            }

            return nRetValue;
        }

        /// <summary>
        /// First tries the file with an empty password, then each candidate. On success
        /// sSrcPwdValue holds the password that opened it, or null if none was needed.
        /// </summary>
        public static Utils.RC OpenEncriptedPDF(string sFile, ITaskProc.CLoadingSettings loadingSettings, HashSet<string> saPassword, ref PdfDocument pdfiumDoc, Utils.MacrosWrapper mw, ref string sSrcPwdValue, string sLogFilePath, string sHelperFolder, Patagames.Pdf.Pdfium.GenerateContentCallback gccb, ITaskProc.TPCallback tpcb, ITaskProc.CDataCallback tpcbData)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.OpenEncriptedPDF() entry");

            // Reset first, so every return path that does not succeed leaves it null.
            sSrcPwdValue = null;
            Utils.RC nRetVal = PDFiumHelper.OpenFile(sFile, "", loadingSettings, ref pdfiumDoc, mw, sLogFilePath, sHelperFolder, gccb, tpcb, tpcbData);

            switch (nRetVal)
            {
                case Utils.RC.OK:
                    sSrcPwdValue = null;
                    return nRetVal;

                // Only the encrypted-file result goes on to the password attempts; every other
                // error is returned unchanged.
                case Utils.RC.EncriptedFile:
                    break;

                default:
                    return nRetVal;
            }

            // With no candidate set, the caller gets EncriptedFile back.
            if (null == saPassword)
                return nRetVal;

            // Candidates are tried in the HashSet's enumeration order. The loop stops at the first
            // result other than EncriptedFile; if every candidate gives EncriptedFile, that code
            // is returned.
            foreach (String sPasswdValue in saPassword)
            {
                nRetVal = PDFiumHelper.OpenFile(sFile, sPasswdValue, loadingSettings, ref pdfiumDoc, mw, sLogFilePath, sHelperFolder, gccb, tpcb, tpcbData);

                if (Utils.RC.EncriptedFile == nRetVal)
                    continue;

                // A non-encryption error also ends the loop and is returned, with sSrcPwdValue
                // left null.
                if (Utils.RC.OK == nRetVal)
                    sSrcPwdValue = sPasswdValue;

                break;
            }

            return nRetVal;
        }

        /// <summary>
        /// Copies metadata pairs onto PdfDocument properties by reflection. Unknown keys and failed
        /// assignments are ignored, and the result is always OK.
        /// </summary>
        private static Utils.RC ChangeMetadata(Patagames.Pdf.Net.PdfDocument pdfiumDoc, ITaskProc.CPDFSaveSettings ss)
        {
            bool TrySetProperty(string key, string value)
            {
                try
                {
                    // The key is looked up as a public property name after its "PDF." prefix is
                    // trimmed, so a key "PDF.X" targets property X.
                    var pi = typeof(PdfDocument).GetProperty(key.TrimStart("PDF.", true, StringComparison.OrdinalIgnoreCase));
                    if (pi != null)
                    {
                        // The value is assigned as a string; a property that is read-only or of
                        // another type throws, and the empty catch turns that into false.
                        pi.SetValue(pdfiumDoc, value, null);
                        return true;
                    }
                }
                catch
                { }

                return false;
            }

            // The per-key result is not checked, so one bad key does not stop the remaining pairs.
            if (ss.ps != null && !ss.ps.Metadata.IsNullOrEmpty())
                foreach (var tuple in ss.ps.Metadata)
                    TrySetProperty(tuple.Item1, tuple.Item2);

            return Utils.RC.OK;
        }

        /// <summary>
        /// Converts an existing PDF file to PDF/A with EO.Pdf. Only PDF/A-1b and PDF/A-1a are
        /// mapped; any other format returns UnsupportedPDFFormatRequest before anything is read.
        /// </summary>
        private static Utils.RC PDF2PDFAUsingEO(string sSrcPDF, string sDstPDF, Utils.FileFormat.PDF.Format pdfFormat, string sLogFilePath)
        {
            try
            {
                EOPdfHelper.SetLicenseStatic();

                EO.Pdf.PdfStandard standard = EO.Pdf.PdfStandard.None;

                switch (pdfFormat)
                {
                    case PDF.Format.PDF_A_1B:
                        standard = EO.Pdf.PdfStandard.PdfA1b;
                        break;

                    case PDF.Format.PDF_A_1A:
                        standard = EO.Pdf.PdfStandard.PdfA1a;
                        break;

                    default:
                        return Utils.RC.UnsupportedPDFFormatRequest;
                }

                // Fonts are embedded while the file is re-saved under the chosen standard.
                new EO.Pdf.PdfDocument(sSrcPDF) { Standard = standard, EmbedFont = true }.Save(sDstPDF);

                return Utils.RC.OK;
            }
            catch (Exception ex)
            {
                // Only the exception message is logged, and the method then falls through to
                // GeneralError.
                Logging.ErrorMsgToLog(sLogFilePath, ex.Message);
            }

            return Utils.RC.GeneralError;
        }

        /// <summary>
        /// Same contract as the EO.Pdf converter but uses ABCpdf: only PDF/A-1b and PDF/A-1a are
        /// accepted, and exceptions become GeneralError.
        /// </summary>
        private static Utils.RC PDF2PDFAUsingABCPDF(string sSrcPDF, string sDstPDF, Utils.FileFormat.PDF.Format pdfFormat, string sLogFilePath)
        {
            try
            {
                ABCHelper.SetLicenseStatic(ABCHelper.m_sLicenseKey);

                WebSupergoo.ABCpdf10.Operations.PdfConformance standard = WebSupergoo.ABCpdf10.Operations.PdfConformance.None;

                switch (pdfFormat)
                {
                    case PDF.Format.PDF_A_1B:
                        standard = WebSupergoo.ABCpdf10.Operations.PdfConformance.PdfA1b;
                        break;

                    case PDF.Format.PDF_A_1A:
                        standard = WebSupergoo.ABCpdf10.Operations.PdfConformance.PdfA1a;
                        break;

                    default:
                        return Utils.RC.UnsupportedPDFFormatRequest;
                }
                // The document and the conformity operation are both disposed after the converted
                // file is saved.
                using (WebSupergoo.ABCpdf10.Doc doc = new WebSupergoo.ABCpdf10.Doc())
                {
                    doc.Read(sSrcPDF);

                    using (WebSupergoo.ABCpdf10.Operations.PdfConformityOperation converter = new WebSupergoo.ABCpdf10.Operations.PdfConformityOperation())
                    {
                        converter.Conformance = standard;
                        converter.Save(doc, sDstPDF);
                    }
                }

                return Utils.RC.OK;
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath, ex.Message);
            }

            return Utils.RC.GeneralError;
        }

        /// <summary>
        /// Converts to any subformat and version that CAsposePDFDOCHolder.PDF2PDFSubformat
        /// supports, applying sPassword there. Its parameter order differs from the other two
        /// converters: the log path comes before the format.
        /// </summary>
        private static Utils.RC PDF2PDFSubformatUsingASPOSE(string sSrcPDF, string sDstPDF, string sLogFilePath, Utils.FileFormat.PDF.Format pdfFormat, string sPassword, Utils.FileFormat.PDF.FileVersion pdfVer)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.PDF2PDFSubformatUsingASPOSE(...) entry point");

            try
            {
                AsposeLicenses.SetPDFLicense(sLogFilePath);

                using (Aspose.Pdf.Document asposeDoc = new Aspose.Pdf.Document(sSrcPDF))
                {
                    // ConvertErrorAction.Delete is passed, so content that blocks conformance is
                    // to be removed rather than left in place.
                    var nRetValue = CAsposePDFDOCHolder.PDF2PDFSubformat(asposeDoc, pdfFormat, pdfVer, sPassword, Aspose.Pdf.ConvertErrorAction.Delete, sLogFilePath);

                    // A failed subformat conversion returns its own code and no destination file
                    // is written.
                    if (Utils.RC.OK != nRetValue)
                        return nRetValue;

                    asposeDoc.Save(sDstPDF);
                    return Utils.RC.OK;
                }
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath, ex.Message);
                return Utils.RC.GeneralError;
            }
        }

        /// <summary>
        /// Maps PDFium's integer version, such as 17 for 1.7, to the file version enum. Any other
        /// value maps to Unknown, so it never equals a specific requested version.
        /// </summary>
        private static PDF.FileVersion GetVersion(int nPdfiumPDFVer)
        {
            PDF.FileVersion nVer = PDF.FileVersion.Unknown;

            switch (nPdfiumPDFVer)
            {
                case 10: return PDF.FileVersion.v10;
                case 11: return PDF.FileVersion.v11;
                case 12: return PDF.FileVersion.v12;
                case 13: return PDF.FileVersion.v13;
                case 14: return PDF.FileVersion.v14;
                case 15: return PDF.FileVersion.v15;
                case 16: return PDF.FileVersion.v16;
                case 17: return PDF.FileVersion.v17;
                case 20: return PDF.FileVersion.v20;
                default: return nVer;
            }
        }

        public static Utils.RC SavePDFFile(Patagames.Pdf.Net.PdfDocument pdfiumDoc, string sOutFileName, ITaskProc.CPDFSaveSettings ss, string sHelperFolder, string sPassword, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "PDFiumHelper.SavePDFFile() entry");

            if (pdfiumDoc == null || string.IsNullOrEmpty(sOutFileName))
                return Utils.RC.InvalidArguments;

            // NoIncremental is always set, so the whole file is rewritten; unused-object removal
            // is added only when the save settings ask for it.
            Patagames.Pdf.Enums.SaveFlags saveFlags = ss.ps.RemoveUnusedObjects ? Patagames.Pdf.Enums.SaveFlags.NoIncremental | Patagames.Pdf.Enums.SaveFlags.RemoveUnusedObjects : Patagames.Pdf.Enums.SaveFlags.NoIncremental;
            string sTmpFileName = null;

            try
            {
                // The result is not checked; metadata is applied on a best-effort basis.
                ChangeMetadata(pdfiumDoc, ss);

                // Attachment edits and new attachments are only logged on failure; the save
                // continues either way.
                if (ss.whatToDoWithExistingAttachments != null && false == PdfiumAttachment.EditExistingAttachments(pdfiumDoc, ss.whatToDoWithExistingAttachments, sLogFilePath))
                    Logging.ErrorMsgToLog(sLogFilePath, "Error in PDFiumHelper.EditExistingAttachments()");

                if (ss.filesForAttaching != null && false == PdfiumAttachment.AttachFiles(pdfiumDoc, ss.filesForAttaching, sLogFilePath))
                    Logging.ErrorMsgToLog(sLogFilePath, "Error in PDFiumHelper.AttachFiles()");

                // The direct save is used when cnv2PDFA_InsidePatagamesPDFium is false, or when a
                // regular format is requested at the document's current version. Otherwise the
                // file goes through a temporary copy and an external converter.
                if ((PDF.IsRegular(ss.pdfFormat) && (ss.nPDFFileVersion == PDFiumHelper.GetVersion(pdfiumDoc.Version))) || ss.cnv2PDFA_InsidePatagamesPDFium == false)
                {
                    // A null or empty password strips any existing security. Otherwise the same
                    // password is set as both user and owner password, with all permissions
                    // granted.
                    if (sPassword == null || !sPassword.Any())
                    {
                        saveFlags |= Patagames.Pdf.Enums.SaveFlags.RemoveSecurity;
                    }
                    else
                    {
                        pdfiumDoc.SetPasswordProtection(sPassword, sPassword, Patagames.Pdf.Enums.PdfUserAccessPermission.PermitAll, true, Patagames.Pdf.Enums.EncriptionAlgorithm.Undefined);
                    }

                    // Long paths are adapted before PDFium writes the file.
                    sOutFileName = Utils.LongPathHelpers.GetLongPathIfNeeded(sOutFileName);
                    pdfiumDoc.Save(sOutFileName, saveFlags, (int)ss.nPDFFileVersion);

                    return Utils.RC.OK;
                }
                else
                {
                    // The temporary copy is always saved without security, so the converters open
                    // it with no password.
                    saveFlags |= Patagames.Pdf.Enums.SaveFlags.RemoveSecurity;
                    // The temporary file lives in the helper folder under a unique name derived
                    // from the output file name.
                    sTmpFileName = sHelperFolder.GetUniqueFilepath(FileTools.GetFileName(sOutFileName), "pdf");

                    // The temporary copy keeps the requested version only for 1.3 through 1.7; for
                    // example, a 2.0 or 1.0 request is saved as 1.7 here. Aspose still receives
                    // the requested version.
                    PDF.FileVersion nFileVersion_Temp = PDF.FileVersion.v17;

                    switch (ss.nPDFFileVersion)
                    {
                        case PDF.FileVersion.v13:
                        case PDF.FileVersion.v14:
                        case PDF.FileVersion.v15:
                        case PDF.FileVersion.v16:
                        case PDF.FileVersion.v17:
                            nFileVersion_Temp = ss.nPDFFileVersion;
                            break;

                        default:
                            break;
                    }

                    pdfiumDoc.Save(sTmpFileName, saveFlags, (int)nFileVersion_Temp);

                    // The converter comes from a global loading setting. A missing value or one of
                    // another type falls back to GhostscriptPlugin, which has no case below and so
                    // ends in the logged UnsupportedPDFFormatRequest branch.
                    object oPDFiumPDFAHelperId = CTaskProc.taskProc.LoadingSettings.GetValue("PDF.PdfAInsidePDFiumHelperId");
                    ITaskProc.EHelperID nHelper = oPDFiumPDFAHelperId is ITaskProc.EHelperID ? (ITaskProc.EHelperID)oPDFiumPDFAHelperId : ITaskProc.EHelperID.GhostscriptPlugin;

                    Utils.RC nRetValue = Utils.RC.UnsupportedPDFFormatRequest;

                    switch (nHelper)
                    {
                        case ITaskProc.EHelperID.ABCPDF:
                            // ABCpdf and EO.Pdf are only used for PDF/A targets; any other
                            // subformat is refused.
                            if (false == Utils.FileFormat.PDF.IsPDFA(ss.pdfFormat))
                                return Utils.RC.UnsupportedPDFFormatRequest;

                            nRetValue = PDF2PDFAUsingABCPDF(sTmpFileName, sOutFileName, ss.pdfFormat, sLogFilePath);
                            break;

                        case ITaskProc.EHelperID.EOPdf:
                            if (false == Utils.FileFormat.PDF.IsPDFA(ss.pdfFormat))
                                return Utils.RC.UnsupportedPDFFormatRequest;

                            nRetValue = PDF2PDFAUsingEO(sTmpFileName, sOutFileName, ss.pdfFormat, sLogFilePath);
                            break;

                        // Aspose also receives the password, since the temporary copy was saved
                        // without security.
                        case ITaskProc.EHelperID.AsposePDF:
                            nRetValue = PDF2PDFSubformatUsingASPOSE(sTmpFileName, sOutFileName, sLogFilePath, ss.pdfFormat, sPassword, ss.nPDFFileVersion);
                            break;

                        default:
                            Logging.ErrorMsgToLog(sLogFilePath, $"Unsupported helper for PDF/A: {nHelper}");
                            return Utils.RC.UnsupportedPDFFormatRequest;
                    }

                    // Success is logged as a warning because an extra conversion step was needed.
                    if (Utils.RC.OK != nRetValue)
                        Logging.ErrorMsgToLog(sLogFilePath, $"Failed to create {ss.pdfFormat} using {nHelper}");
                    else
                        Logging.WarningMsgToLog(sLogFilePath, $"{ss.pdfFormat} is created with an additional call of {nHelper}");

                    // The temporary copy is deleted after the converter returns, whether or not it
                    // succeeded.
                    FileTools.RemoveFile(ref sTmpFileName);

                    return nRetValue;
                }
            }
            catch (Exception ex)
            {
                // For an IOException with this particular HResult, the document is saved once more
                // under a unique name in the task's temp folder and then renamed over the target,
                // replacing the old file.
                if ((ex is IOException ioex) && ioex.HResult == -2147024690)
                {
                    string tempPath = null;
                    try
                    {
                        tempPath = CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath.GetUniqueFilepath("X", "pdf");
                        pdfiumDoc.Save(tempPath, saveFlags, (int)ss.nPDFFileVersion);

                        if (tempPath.RenameFile(sOutFileName, Utils.ExistingFileMode.ReplaceOld))
                            return Utils.RC.OK;
                    } catch { }
                    finally
                    {
                        // Runs on every path, so the retry's temporary file is deleted even if the
                        // save or rename fails; the empty catch hides the retry's own error.
                        tempPath.DeleteFile();
                    }
                }

                // Reached when the retry did not apply or did not succeed; the original exception
                // message is logged and GeneralError is returned.
                Logging.ErrorMsgToLog(sLogFilePath, "PDFiumHelper.SavePDFFile('" + sOutFileName + "') throws an exception: '" + ex.Message + "'");
            }

            return Utils.RC.GeneralError;
        }

        /// <summary>
        /// Appends the listed source pages to newPDF, inserting them at startPageIdx, and copies
        /// matching bookmarks when asked.
        /// </summary>
        private void ImportPages(Patagames.Pdf.Net.PdfDocument srcPDF, Patagames.Pdf.Net.PdfDocument newPDF, List<int> pagesList, int startPageIdx, bool bKeepBookmarks, string sNewFileBookmarksTitleTemplate, Utils.MacrosWrapper mw, PathGeneratorInfo pgi)
        {
            // Each source page without page objects gets an empty Courier text object and
            // regenerated content before the import. This changes srcPDF itself, not only the
            // copy.
            foreach (var page in srcPDF.Pages)
                if (page.PageObjects.Any() == false)
                {
                    page.PageObjects.Add(Patagames.Pdf.Net.PdfTextObject.Create("", 0, 0, Patagames.Pdf.Net.PdfFont.CreateStock(srcPDF, Patagames.Pdf.Enums.FontStockNames.Courier), 0));
                    page.GenerateContent();
                }

            // The page list is converted to PDFium's range-string form, and the pages are inserted
            // starting at startPageIdx.
            newPDF.Pages.ImportPages(srcPDF, Common.ListToString(pagesList), startPageIdx);

            // Bookmarks are copied with the same page list and start index, so they can be matched
            // to the imported pages; the title template and macros are passed along for new
            // titles.
            if (bKeepBookmarks)
                PDFiumBookmarks.CopyBookmarksAdv(srcPDF, sNewFileBookmarksTitleTemplate, mw, newPDF, pgi, pagesList, startPageIdx, this.m_logFilepath);
        }
    }
}
