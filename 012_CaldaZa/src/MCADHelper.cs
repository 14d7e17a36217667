/*
 * Converts Mathcad Prime worksheets (.mcdx, .mctx) to XPS by driving the application through
 * late-bound COM. ConvertFile hands each request to ProcessFile, which pings the cached server and
 * creates a new one if the ping fails. It then opens the worksheet, runs ConvertFileInternal on
 * it, and closes the worksheet. The server instance lives in a field and is reused across calls
 * until Dispose closes its documents, quits it and releases it. FillHelperInfo reports the
 * supported source and target types and can check that the application is installed and ready.
 */
namespace CaldaZa
{
    using System;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using System.Threading;
    using Utils;

    internal class MCADHelper : CHelperBase
    {
        private const string m_sCOMServerID = "MathcadPrime.Application";
        /// <summary>
        /// Cached application object, null until the first ProcessFile call and reused for as long
        /// as Ping succeeds.
        /// </summary>
        private dynamic m_COMSrv;

        public MCADHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            this.InitHelperBase(base.GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
            if (null != this.m_COMSrv)
            {
                try
                {
                    // Documents are closed before the application quits; any exception here is
                    // logged rather than propagated out of Dispose.
                    this.m_COMSrv.CloseAll(2);
                    this.m_COMSrv.Quit(2);
                    COMHelper.ReleaseCOMServer(ref this.m_COMSrv);
                }
                catch (Exception exception)
                {
                    this.LogException(exception, null);
                }
            }
        }

        private RC ConvertFileInternal(dynamic mcadWorksheet, ITaskProc.Convert_DataExchange dataExchange)
        {
            RC rc = RC.ErrUnknown;
            // A null extension means the save settings match no known output type, so the method
            // returns before any output path is generated.
            string fileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (null == fileExt)
            {
                return RC.ErrUnknExt;
            }
            ITaskProc.CSaveSettings saveSettings = (ITaskProc.CSaveSettings) dataExchange.SaveSettings;
            PathGeneratorInfo info = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, fileExt, 0, saveSettings.sOutFolder, 0, "", "");
            string str2 = null;
            // When GenerateFilePath returns false, the generated path is recorded with length 0
            // and success is returned without saving anything.
            if (!Common.GenerateFilePath(info, this.m_logFilepath, dataExchange.mw, ref str2, 0xda))
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(str2, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                return RC.cSuccess;
            }
            try
            {
                // Only XPS settings are accepted; any other settings type returns ErrNotReady
                // without touching the worksheet.
                if (dataExchange.SaveSettings.GetType() != typeof(ITaskProc.CXPSSaveSettings))
                {
                    return RC.ErrNotReady;
                }
                mcadWorksheet.SaveAs(str2);
                // Waits 1000 ms after SaveAs before the output file's length is read into the
                // result entry.
                Thread.Sleep(0x3e8);
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(str2, FileTools.GetFileLength(str2), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                rc = RC.cSuccess;
            }
            catch (Exception exception)
            {
                base.LogException(exception, dataExchange.sFile);
                rc = RC.ErrConvert;
            }
            return rc;
        }

        private RC CreateCOMServer(string sCOMServerID, ref object appServer)
        {
            appServer = null;
            try
            {
                // Passing true makes GetTypeFromProgID throw when the ProgID is not registered, so
                // a missing installation ends in the catch and returns ErrCOMCreate.
                appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
            }
            catch (Exception exception)
            {
                this.LogException(exception, null);
                return RC.ErrCOMCreate;
            }
            return RC.cSuccess;
        }

        public override RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            base.loadingSettings = ls;
            // The lambda casts the generic exchange back to Convert_DataExchange, which
            // ConvertFileInternal needs for its output list and save settings.
            return this.ProcessFile(dataExchange, (a, b) => this.ConvertFileInternal(a, ((ITaskProc.Convert_DataExchange) b)));
        }

        public override RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
            {
                dataExchange.externalAppsIDs = new List<ITaskProc.EAppID> { ITaskProc.EAppID.MathCADPrime };
                // The installation check runs only when requested; a missing app entry or a status
                // other than Ready returns ErrUnknMCADPrime.
                if (dataExchange.checkInstalledApps)
                {
                    Utils.AppsInfo.AppItemInfo appInfo2 = appInfo.GetAppInfo(AppId.MathCADPrime);
                    if ((null == appInfo2) || (AppStatus.Ready != appInfo2.status))
                    {
                        return RC.ErrUnknMCADPrime;
                    }
                }
                dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Mcdx, ITaskProc.EFileType.Mctx };
                dataExchange.dstFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Xps };
                return RC.cSuccess;
            }
            return RC.ErrNotSupporteable;
        }

        private RC OpenFile(string sFile, out dynamic mcadWorksheet)
        {
            mcadWorksheet = null;
            try
            {
                // A thrown exception and an invalid returned object both map to ErrFileLoad.
                mcadWorksheet = this.m_COMSrv.Open(sFile);
            }
            catch (Exception exception)
            {
                this.LogException(exception, sFile);
                return RC.ErrFileLoad;
            }
            if (!COMHelper.ValidateObject(mcadWorksheet))
            {
                return RC.ErrFileLoad;
            }
            return RC.cSuccess;
        }

        private void CloseDoc(ref dynamic mcadWorksheet)
        {
            if (!COMHelper.ValidateObject(mcadWorksheet))
            {
                return;
            }
            try
            {
                mcadWorksheet.Close(2);
                // Releases the runtime wrapper, then forces a collection and waits for finalizers
                // so remaining references are let go. The caller's variable is nulled only if
                // Close succeeded.
                Marshal.FinalReleaseComObject(mcadWorksheet);
                GC.Collect();
                GC.WaitForPendingFinalizers();
                mcadWorksheet = null;
            }
            catch (Exception exception)
            {
                this.LogException(exception, null);
            }
        }

        private bool Ping(dynamic appServer)
        {
            if (null == appServer)
            {
                return false;
            }
            try
            {
                // GetVersion serves as a liveness probe; any exception means the cached server is
                // no longer usable and must be recreated.
                appServer.GetVersion();
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<dynamic, ITaskProc.CDataExchange, RC> fpf)
        {
            RC ret = RC.ErrUnknown;
            if (!this.Ping(this.m_COMSrv))
            {
                ret = this.CreateCOMServer(m_sCOMServerID, ref this.m_COMSrv);
                if (RC.cSuccess != ret)
                {
                    return ret;
                }
            }
            dynamic mcadWorksheet = null;
            ret = this.OpenFile(dataExchange.sFile, out mcadWorksheet);
            if (RC.cSuccess != ret)
            {
                return ret;
            }
            ret = fpf(mcadWorksheet, dataExchange);
            // The worksheet is closed whatever code the conversion returned, and that conversion
            // code, not the outcome of closing, is passed back.
            this.CloseDoc(ref mcadWorksheet);
            return ret;
        }
    }
}
