/*
 * Answers page-count and colour questions for mail and calendar files by turning each file into a
 * temporary PDF and handing that PDF to other helpers. ExportToPDF opens the item in Outlook and
 * exports it through its Word editor into the helper folder. RunOnPDF finds the target helper
 * through m_cdiHelper and runs it on a copy of the request pointed at that PDF. On success it
 * copies back only the fields the caller asks for, and it always deletes the PDF afterwards. The
 * three public queries differ only in which helper they use and which fields they copy.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Page count and colour information of mail and calendar items (.msg, .eml, .emlx, .ics)
    /// through Outlook: the item is opened in Outlook, exported to PDF by its Word editor, and
    /// the PDF is counted by the PatagamesPdfium helper and analysed for colour by the ABCPDF
    /// helper, both reached through m_cdiHelper.
    /// </summary>
    class OutlookHelper : CPrintingBase
    {
        const string m_sCOMServerID = "Outlook.Application";
        /// <summary>
        /// Kept between calls; CreateCOMServer reuses it while Ping still reaches it.
        /// </summary>
        dynamic m_COMSrv;

        /// <summary>
        /// While this is null, RunOnPDF returns NoHelpers without starting Outlook.
        /// </summary>
        internal DIHelper m_cdiHelper;

        public OutlookHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
            // Outlook is a single instance shared with the user's session, so it is released but
            // not quit.
            try
            {
                if (m_COMSrv != null)
                    COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                // Reading Version is the liveness probe; any exception marks the server dead, and
                // it is then recreated.
                var ver = appServer.Version;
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
            if (Ping(m_COMSrv))
                return RC.Success;
            try
            {
                // No visibility or silent-mode settings are applied to the Outlook instance.
                m_COMSrv = Activator.CreateInstance(Type.GetTypeFromProgID(m_sCOMServerID, true));
            }
            catch (Exception e)
            {
                LogException(e);
                m_COMSrv = null;
                return (RC)SpecialValues.CantStartApplication;
            }
            return RC.Success;
        }

        /// <summary>
        /// Exports the item to a PDF in the helper folder (17 = wdExportFormatPDF of the Word
        /// editor); the item is closed without saving (1 = olDiscard).
        /// </summary>
        RC ExportToPDF(string sFile, out string sPdfFile)
        {
            LogMethodEntry(sFile);
            sPdfFile = null;
            RC rc = CreateCOMServer();
            if (rc != RC.Success)
                return rc;

            dynamic item = null;
            try
            {
                // The item is opened from the file, and the Word editor of its inspector supplies
                // the document that performs the export.
                item = m_COMSrv.Session.OpenSharedItem(sFile);
                dynamic inspector = item.GetInspector;
                dynamic wordDoc = inspector.WordEditor;
                // An inspector without a usable Word editor gives RC.ConvertFailed. The finally
                // block still closes the item on this return and on every other one.
                if (!COMHelper.ValidateObject(wordDoc))
                    return RC.ConvertFailed;
                // A unique name in the helper folder, based on the source file name, keeps the
                // export from overwriting an existing file there. RunOnPDF deletes the file later.
                string sPdf = m_helperFolder.GetUniqueFilepath(LongPath.GetFileNameWithoutExtension(sFile), "pdf");
                wordDoc.ExportAsFixedFormat(sPdf, 17);
                if (!sPdf.FileExists())
                    return RC.ConvertFailed;
                sPdfFile = sPdf;
                return RC.Success;
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return RC.ConvertFailed;
            }
            finally
            {
                try
                {
                    item?.Close(1);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        /// <summary>
        /// Runs the PDF of the item through the helper of the id with a copy of dataExchange; the
        /// copy is handed to takeResult.
        /// </summary>
        RC RunOnPDF(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.EHelperID helperID,
            Func<CHelperBase, ITaskProc.GetInfo_DataExchange, RC> run, Action<ITaskProc.GetInfo_DataExchange> takeResult)
        {
            // The helper is looked up before exporting, so a missing helper costs no Outlook work
            // and does not set bCanTryAnotherHelper.
            CHelperBase helper = m_cdiHelper?.GetHelper(helperID);
            if (helper == null)
                return (RC)SpecialValues.NoHelpers;

            string sPdf;
            RC rc = ExportToPDF(dataExchange.sFile, out sPdf);
            if (rc != RC.Success)
            {
                // Only an export failure lets another helper try the original file.
                dataExchange.bCanTryAnotherHelper = true;
                return rc;
            }
            try
            {
                // The request is copied, with its file path and type switched to the temporary
                // PDF.
                var pdfInfo = new ITaskProc.GetInfo_DataExchange(dataExchange) { sFile = sPdf, nFileType = FileType.Pdf };
                rc = run(helper, pdfInfo);
                // When the helper fails, its result code is returned as is and nothing is copied
                // back.
                if (rc == RC.Success)
                    takeResult(pdfInfo);
                return rc;
            }
            finally
            {
                // The temporary PDF is deleted whether the helper succeeded, failed or threw.
                sPdf.DeleteFile();
            }
        }

        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            // A lambda cannot capture a ref parameter, so dataExchange is copied to dx, which the
            // result callback writes to.
            var dx = dataExchange;
            return RunOnPDF(dataExchange, ITaskProc.EHelperID.PatagamesPdfium,
                (h, d) => h.CalculateTotalPagesQuantity(ref d, ls),
                d => dx.nPages = d.nPages);
        }

        public override RC CalculateColorPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            var dx = dataExchange;
            // Colour counts come from the ABCPDF helper, while page totals above come from
            // PatagamesPdfium. Both the colour and the gray counts are copied back.
            return RunOnPDF(dataExchange, ITaskProc.EHelperID.ABCPDF,
                (h, d) => h.CalculateColorPagesQuantity(ref d, ls),
                d => { dx.nColorPages = d.nColorPages; dx.nGrayPages = d.nGrayPages; });
        }

        public override RC FillColorInfoPageList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            var dx = dataExchange;
            return RunOnPDF(dataExchange, ITaskProc.EHelperID.ABCPDF,
                (h, d) => h.FillColorInfoPageList(ref d, ls),
                d => dx.colorInfoPageList = d.colorInfoPageList);
        }

        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Only GetInfo_GetPageCount is described, and all three GetInfo modes are advertised
            // under it. Word is listed as an external app because the export uses the Word editor,
            // but only Outlook's installation is checked.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.GetInfo_GetPageCount:
                    {
                        dataExchange.externalAppsIDs = new List<ITaskProc.EAppID> { ITaskProc.EAppID.Outlook, ITaskProc.EAppID.Word };
                        if (dataExchange.checkInstalledApps)
                        {
                            var outlook = appInfo.GetAppInfo(AppId.Outlook);
                            if (outlook == null || outlook.status != AppStatus.Installed)
                                return RC.TP_E_AppNotInstalled;
                        }
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Msg, ITaskProc.EFileType.Eml, ITaskProc.EFileType.EmlX, ITaskProc.EFileType.Ics };
                        // The destination list is empty because these queries produce no output
                        // files.
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType>();
                        dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages, ITaskProc.EGetInfoMode.GetColorPages, ITaskProc.EGetInfoMode.GetColorInfoPageList };
                        return RC.TP_BE_Ok;
                    }
            }
            return RC.TP_E_WrongSettings_00D;
        }
    }
}
