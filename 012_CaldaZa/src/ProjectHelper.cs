/*
 * Converts Microsoft Project files to PDF or XPS and counts their pages by driving Project through
 * COM automation. Every public operation goes through Export, which first makes sure a live server
 * exists (CreateCOMServer reuses m_COMSrv when Ping succeeds), then opens, exports and closes one
 * file. Page counting exports to a temporary PDF and hands it to m_PDFHelper, so that helper must
 * be assigned before pages can be counted. Dispose closes whatever is still open and shuts the
 * server down.
 */
using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Microsoft Project files (.mpp) through Project's automation server: conversion to PDF and
    /// XPS (DocumentExport) and the page count, taken from the exported PDF by the shared
    /// PatagamesPdfium helper m_PDFHelper.
    /// </summary>
    class ProjectHelper : CPrintingBase
    {
        /// <summary>
        /// ProgID looked up in the registry by CreateCOMServer; the lookup throws when Project is
        /// not registered.
        /// </summary>
        const string m_sCOMServerID = "MSProject.Application";
        /// <summary>
        /// Late-bound server shared by all calls on this instance; null until the first successful
        /// CreateCOMServer and set back to null when creation fails.
        /// </summary>
        dynamic m_COMSrv;

        /// <summary>
        /// Without it, CalculateTotalPagesQuantity returns NoHelpers before any export is tried.
        /// </summary>
        internal CHelperBase m_PDFHelper;

        // PjDocExportType: 0 = pjPDF, 1 = pjXPS
        const int pjPDF = 0;
        const int pjXPS = 1;
        // PjSaveType: 0 = pjDoNotSave
        const int pjDoNotSave = 0;

        public ProjectHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Closes every open project and quits without saving, so Project never stops on a save
        /// prompt. Errors are logged rather than thrown.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                if (m_COMSrv == null)
                    return;
                m_COMSrv.FileCloseAllEx(pjDoNotSave);
                m_COMSrv.Quit(pjDoNotSave);
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        /// <summary>
        /// Reading Version is a real COM call, so a server that has gone away throws here and Ping
        /// returns false.
        /// </summary>
        bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                var ver = appServer.Version;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Starts Project only when no live server is held. On failure m_COMSrv is cleared, so
        /// Dispose skips it and the next call tries again.
        /// </summary>
        RC CreateCOMServer()
        {
            if (Ping(m_COMSrv))
                return RC.Success;
            try
            {
                m_COMSrv = Activator.CreateInstance(Type.GetTypeFromProgID(m_sCOMServerID, true));
                // Hidden and silent, so a dialog cannot block the automation call.
                m_COMSrv.Visible = false;
                m_COMSrv.DisplayAlerts = false;
            }
            catch (Exception e)
            {
                LogException(e);
                m_COMSrv = null;
                return (RC)SpecialValues.CantStartApplication;
            }
            return RC.Success;
        }

        /// <summary>Opens the project read-only, exports it (pjPDF or pjXPS) and closes it.</summary>
        RC Export(string sFile, string sOutFile, int nExportType)
        {
            LogMethodEntry(sFile);
            RC rc = CreateCOMServer();
            if (rc != RC.Success)
                return rc;
            try
            {
                // The second argument opens the file read-only; a false result is reported as an
                // open failure, not as a conversion failure.
                if (!(bool)m_COMSrv.FileOpenEx(sFile, true))
                    return RC.FileOpenUnableOpen;
                m_COMSrv.DocumentExport(sOutFile, nExportType);
                // DocumentExport can return without throwing and still write nothing, so the
                // output file's existence decides the result.
                return sOutFile.FileExists() ? RC.Success : RC.ConvertFailed;
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return RC.ConvertFailed;
            }
            finally
            {
                // Runs after success, failure and the early return alike, so a project is not left
                // open in the shared server; a close error is only logged.
                try
                {
                    m_COMSrv.FileCloseEx(pjDoNotSave);
                }
                catch (Exception e)
                {
                    LogException(e);
                }
            }
        }

        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            if (m_PDFHelper == null)
                return (RC)SpecialValues.NoHelpers;

            // A unique name in the helper folder keeps concurrent or repeated counts from
            // overwriting each other's PDF.
            string sPdf = m_helperFolder.GetUniqueFilepath(LongPath.GetFileNameWithoutExtension(dataExchange.sFile), "pdf");
            RC rc = Export(dataExchange.sFile, sPdf, pjPDF);
            if (rc != RC.Success)
            {
                // An export failure lets the caller fall back to another helper; a failure inside
                // the PDF helper below does not set this flag.
                dataExchange.bCanTryAnotherHelper = true;
                return rc;
            }
            try
            {
                // A copy of the request that points at the temporary PDF, so the caller's
                // dataExchange keeps the original .mpp path.
                var pdfInfo = new ITaskProc.GetInfo_DataExchange(dataExchange) { sFile = sPdf, nFileType = FileType.Pdf };
                rc = m_PDFHelper.CalculateTotalPagesQuantity(ref pdfInfo, ls);
                if (rc == RC.Success)
                    dataExchange.nPages = pdfInfo.nPages;
                return rc;
            }
            finally
            {
                // The temporary PDF is deleted whether counting succeeded or threw.
                sPdf.DeleteFile();
            }
        }

        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            ITaskProc.CSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CSaveSettings;
            int nExportType;
            // Only PDF and XPS targets map to an export type; any other format is refused before a
            // path is generated or Project is started.
            switch (Common.GetFileTypeBySS(ss))
            {
                case ITaskProc.EFileType.Pdf: nExportType = pjPDF; break;
                case ITaskProc.EFileType.Xps: nExportType = pjXPS; break;
                default: return RC.UnsupportedOutputFormat;
            }

            var pgi = new PathGeneratorInfo(ss.nOverwriteExistingFile, dataExchange.sFile, Common.GetFileExt(ss), 0, ss.sOutFolder, 0, "", "");
            string sOutFile = null;
            // A declined path (the file exists and is to be skipped) is reported with length 0.
            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen))
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone()));
                return RC.Success;
            }

            RC rc = Export(dataExchange.sFile, sOutFile, nExportType);
            if (rc != RC.Success)
            {
                dataExchange.bCanTryAnotherHelper = true;
                return rc;
            }
            // The recorded length is the size of the exported file on disk.
            dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone()));
            return RC.Success;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Conversion and page counting share one capability set: .mpp in, PDF or XPS out,
            // pages as the only info mode. Any other procedure gives WrongSettings.
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.Convert:
                case ITaskProc.EProcID.GetInfo_GetPageCount:
                    {
                        dataExchange.externalAppsIDs = new List<ITaskProc.EAppID> { ITaskProc.EAppID.MsProject };
                        // The installed check runs only when the caller asks for it, so the
                        // capabilities can be listed even on a machine without Project.
                        if (dataExchange.checkInstalledApps)
                        {
                            var project = appInfo.GetAppInfo(AppId.MsProject);
                            if (project == null || project.status != AppStatus.Installed)
                                return RC.TP_E_AppNotInstalled;
                        }
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Mpp };
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps };
                        dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages };
                        return RC.TP_BE_Ok;
                    }
            }
            return RC.TP_E_WrongSettings_00D;
        }
    }
}
