/*
 * Drives Inventor through its late-bound automation server, either to print a file or to save it
 * as PDF. Both public operations go through StartAndOpen. StartAndOpen reuses m_COMSrv while Ping
 * still reaches it, otherwise starts a new hidden, silent instance, and then opens the file. The
 * opened document is always closed in a finally block once the work on it ends. Failures to start,
 * open, print or translate set bCanTryAnotherHelper, and Dispose quits and releases the server
 * kept between calls.
 */
using System;
using System.Collections.Generic;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    /// <summary>
    /// Autodesk Inventor documents (.idw, .dwg, .ipt, .iam, .ipn) through Inventor's automation
    /// server: printing with the document's PrintManager and conversion to PDF with Inventor's
    /// PDF translator add-in.
    /// </summary>
    public class InventorHelper : CHelperBase
    {
        const string m_sCOMServerID = "Inventor.Application";
        // Client id of Inventor's "Translator: PDF" add-in.
        const string sPdfTranslatorID = "{0AC6FD96-2F4D-42CE-8BE0-8AEA580399E4}";
        // kFileBrowseIOMechanism of IOMechanismEnum
        const int kFileBrowseIOMechanism = 13059;
        // PrintColorModeEnum: kPrintColorPalette, kPrintGrayScalePalette
        const int kPrintColorPalette = 13313;
        const int kPrintGrayScalePalette = 13314;

        /// <summary>
        /// Shared by every call on this helper; it stays null until CreateCOMServer succeeds and is
        /// reset to null when starting fails.
        /// </summary>
        dynamic m_COMSrv;

        public InventorHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
            try
            {
                if (m_COMSrv == null)
                    return;
                m_COMSrv.Quit();
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// The server counts as alive when reading SoftwareVersion does not throw; a null server or
        /// any exception counts as dead.
        /// </summary>
        bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                var ver = appServer.SoftwareVersion;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            return true;
        }

        RC CreateCOMServer()
        {
            // A live server is reused, so Inventor starts once per helper rather than once per
            // file.
            if (Ping(m_COMSrv))
                return RC.Success;
            try
            {
                m_COMSrv = Activator.CreateInstance(Type.GetTypeFromProgID(m_sCOMServerID, true));
                // Hidden, silent operation keeps Inventor from showing its window and dialogs
                // while the helper works.
                m_COMSrv.Visible = false;
                m_COMSrv.SilentOperation = true;
            }
            catch (Exception e)
            {
                LogException(e);
                m_COMSrv = null;
                return (RC)SpecialValues.CantStartApplication;
            }
            return RC.Success;
        }

        /// <summary>Opens the document invisibly; null on failure.</summary>
        dynamic OpenDocument(string sFile)
        {
            try
            {
                return m_COMSrv.Documents.Open(sFile, false);
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return null;
            }
        }

        void CloseDocument(dynamic doc)
        {
            try
            {
                doc?.Close(true);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>Starts Inventor and opens sFile; on failure another helper may try.</summary>
        RC StartAndOpen(CDataExchange dataExchange, string sFile, out dynamic doc)
        {
            doc = null;
            RC rc = CreateCOMServer();
            // The file is opened only after the server has started. A server that starts but
            // cannot open the file yields RC.FileOpenUnableOpen, with doc still null.
            if (rc == RC.Success && (doc = OpenDocument(sFile)) == null)
                rc = RC.FileOpenUnableOpen;
            if (rc != RC.Success)
                dataExchange.bCanTryAnotherHelper = true;
            return rc;
        }

        public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry(dataExchange.sFile);
            loadingSettings = ls;
            // Print settings, a printer name and at least one copy are required; without them
            // RC.InvalidParameter is returned before Inventor is started.
            if (dataExchange.PrintSettings == null || dataExchange.PrintSettings.sPrinterName.IsNullOrEmpty() || dataExchange.PrintSettings.nCopies < 1)
                return RC.InvalidParameter;

            RC rc = StartAndOpen(dataExchange, dataExchange.sFile, out dynamic doc);
            if (rc != RC.Success)
                return rc;
            try
            {
                dynamic pm = doc.PrintManager;
                pm.Printer = dataExchange.PrintSettings.sPrinterName;
                pm.NumberOfCopies = dataExchange.PrintSettings.nCopies;
                // Only Grayscale selects the gray-scale palette; every other colour mode prints
                // with the colour palette.
                pm.ColorMode = dataExchange.PrintSettings.nColorMode == EPrinterColorMode.Grayscale ? kPrintGrayScalePalette : kPrintColorPalette;
                pm.SubmitPrint();
                // nPrintedPages is set to the copy count, so 3 copies report 3 pages whatever the
                // document holds.
                dataExchange.nPrintedPages = dataExchange.PrintSettings.nCopies;
                return RC.Success;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return RC.PrintFile_Failed;
            }
            finally
            {
                CloseDocument(doc);
            }
        }

        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry(dataExchange.sFile);
            loadingSettings = ls;
            CSaveSettings ss = dataExchange.SaveSettings as CSaveSettings;
            // Only PDF output is handled. Any other target returns RC.UnsupportedOutputFormat
            // before a path is built or Inventor is started.
            if (Common.GetFileTypeBySS(ss) != EFileType.Pdf)
                return RC.UnsupportedOutputFormat;

            var pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, Common.GetFileExt(ss), 0, ss.sOutFolder, 0, "", "");
            string sOutFile = null;
            // A declined path (the file exists and is to be skipped) is reported with length 0.
            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen))
            {
                // Inventor is never started for a declined path, and the call still reports
                // success.
                dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                return RC.Success;
            }

            RC rc = StartAndOpen(dataExchange, dataExchange.sFile, out dynamic doc);
            if (rc != RC.Success)
                return rc;
            try
            {
                dynamic translator = m_COMSrv.ApplicationAddIns.ItemById(sPdfTranslatorID);
                dynamic context = m_COMSrv.TransientObjects.CreateTranslationContext();
                // The context uses the file-browse I/O mechanism. The translator fills options
                // with its defaults only when HasSaveCopyAsOptions returns true, and only then is
                // All_Color_AS_Black set to 0.
                context.Type = kFileBrowseIOMechanism;
                dynamic options = m_COMSrv.TransientObjects.CreateNameValueMap();
                if ((bool)translator.HasSaveCopyAsOptions(doc, context, options))
                    options.Value["All_Color_AS_Black"] = 0;
                dynamic data = m_COMSrv.TransientObjects.CreateDataMedium();
                data.FileName = sOutFile;
                translator.SaveCopyAs(doc, context, options, data);
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return RC.ConvertFailed;
            }
            finally
            {
                CloseDocument(doc);
            }
            // Success is judged by the output file existing after the document is closed. A
            // missing file gives RC.ConvertFailed; otherwise the file's real length is recorded.
            if (!sOutFile.FileExists())
                return RC.ConvertFailed;
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone()));
            return RC.Success;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Print and Convert share one description: Inventor as the external app, the five
            // Inventor source types, and PDF as the only output. Any other procedure returns
            // RC.TP_E_WrongSettings_00D.
            switch (dataExchange.procedureID)
            {
                case EProcID.Convert:
                case EProcID.Print:
                    {
                        dataExchange.externalAppsIDs = new List<EAppID> { EAppID.AutodeskInventor };
                        // With checkInstalledApps set, a missing or not-installed Inventor entry
                        // returns RC.TP_E_AppNotInstalled before the file lists are filled.
                        if (dataExchange.checkInstalledApps)
                        {
                            var inventor = appInfo.GetAppInfo(AppId.AutodeskInventor);
                            if (inventor == null || inventor.status != AppStatus.Installed)
                                return RC.TP_E_AppNotInstalled;
                        }
                        dataExchange.srcFilesList = new List<EFileType> { EFileType.Idw, EFileType.Ipt, EFileType.Iam, EFileType.Ipn, EFileType.Dwg };
                        dataExchange.dstFilesList = new List<EFileType> { EFileType.Pdf };
                        return RC.TP_BE_Ok;
                    }
            }
            return RC.TP_E_WrongSettings_00D;
        }
    }
}
