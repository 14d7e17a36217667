/*
 * Converts KOMPAS files of types Cdw, Spw and Kdw to PDF by driving a KOMPAS COM server through
 * late-bound dynamic calls. ConvertFile starts the server through CreateCOMServer when needed, and
 * keeps both the server and a converter object in fields for later calls while Ping shows the
 * server still answers. Dispose quits and releases that server. FillHelperInfo reports the
 * supported source and target types and, when asked, fails unless KOMPAS is recorded as installed.
 * The converter comes from the server, so it can only be created once a live server exists.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CaldaZa
{
    public class KompasHelper : CHelperBase
    {
        public KompasHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        const string m_sCOMServerID = "Kompas.Application.7";
        /// <summary>
        /// Stays null until CreateCOMServer succeeds; it is shared by every ConvertFile call until
        /// Dispose.
        /// </summary>
        dynamic m_COMSrv = null;
        /// <summary>
        /// Created from m_COMSrv and valid only while that server lives.
        /// </summary>
        dynamic m_Converter = null;

        public override void Dispose()
        {
            // If no server was ever started, there is nothing to quit or release.
            if (m_COMSrv == null)
                return;

            try
            {
                m_COMSrv.Quit();
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception ex)
            {
                LogException(ex);
            }
        }

        /// <summary>
        /// Reading Visible serves as a cheap liveness probe: any exception, such as from a server
        /// process that has exited, counts as dead, and so does null.
        /// </summary>
        private bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                var visible = appServer.Visible;
            }
            catch (Exception)
            {
                return false;
            }

            return true;
        }

        private Utils.RC CreateCOMServer(string sCOMServerID, ref dynamic appServer)
        {
            // Cleared first so a failed lookup or activation leaves null, but if hiding dialogs
            // fails, the created instance stays assigned.
            appServer = null;

            // Создаем COM-сервер КОМПАС.
            try
            {
                // Passing true makes an unregistered ProgID throw, which maps to COM_CREATE_ERROR.
                Type type = Type.GetTypeFromProgID(sCOMServerID, true);
                appServer = Activator.CreateInstance(type);
            }
            catch (Exception ex)
            {
                LogException(ex);
                return Utils.RC.COM_CREATE_ERROR;
            }

            // Подавляем все диалоги, чтобы не выскакивали окна ошибок
            try
            {
                appServer.Visible = false;
                appServer.HideMessage = 1;
            }
            catch (Exception ex)
            {
                LogException(ex);
                return Utils.RC.COM_ERROR;
            }

            // Zero means success, which callers test with nRes != 0.
            return 0;
        }

        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Utils.RC nRes = Utils.RC.UNKNOWN_ERROR;
            string sPdfConverterDllPath = null;
            // A converter belongs to the server that created it, so it is dropped with a server that no longer answers.
            if (!Ping(m_COMSrv))
                m_Converter = null;
            // The DLL path is resolved only when a converter must be built, and it is used only at
            // the RegisterDLL step under the same condition. For example, ExecutablePath
            // "X\Bin\app.exe" yields "X\Bin\Pdf2d.dll", and a missing file fails before any server
            // starts.
            if (m_Converter == null)
            {
                string sKompasPath = (string)ls.GetValue("KOMPAS.ExecutablePath");
                if (Utils.StringExtensions.IsNullOrEmpty(sKompasPath))
                    return Utils.RC.FAIL;

                string sDir = FileTools.GetFileDirectory(sKompasPath);
                if (Utils.StringExtensions.IsNullOrEmpty(sDir))
                    return Utils.RC.FAIL;

                sPdfConverterDllPath = FileTools.CombinePath(sDir, "Pdf2d.dll");
                if (!FileTools.IsFileExists(sPdfConverterDllPath))
                    return Utils.RC.FAIL;
            }

            // (1) Проверяем расширение для файла на сохранение
            string sExt;
            // An unusable target type is rejected before the costlier server start.
            if ((sExt = Common.GetFileExt(dataExchange.SaveSettings)) == null)
                return Utils.RC.UNKNOWN_FILE_TYPE;

            // Получаем COM-объект КОМПАС
            if (!Ping(m_COMSrv))
            {
                // Replaces a dead or absent server, and any creation error is returned unchanged.
                nRes = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
                if (nRes != 0)
                    return (nRes);
            }

            try
            {
                // The test is exact, so a subclass of CPDFSaveSettings gets BAD_PARAM_SAVE_TYPE.
                if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
                {
                    ITaskProc.CPDFSaveSettings saveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
                    PathGeneratorInfo pgInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile,
                        dataExchange.sFile, sExt, 0, saveSettings.sOutFolder, 0, "", "");

                    string sOutFile = null;
                    // Builds sOutFile from the overwrite mode, source name, extension and output
                    // folder, and returns false when no path can be used.
                    bool bSuccess = Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile, 218);

                    if (bSuccess)
                    {
                        if (m_Converter == null)
                        {
                            Common.RegisterDLL(sPdfConverterDllPath);

                            m_Converter = m_COMSrv.Converter(sPdfConverterDllPath);
                            if (m_Converter == null)
                                return Utils.RC.COM_ERROR;
                        }

                        m_Converter.Convert(dataExchange.sFile, sOutFile, 0, false);

                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                            sOutFile, FileTools.GetFileLength(sOutFile), default(DateTime), dataExchange.mw.Clone(), 0));
                    }
                    else
                    {
                        // When path generation fails, an entry with zero length is still recorded
                        // and the method returns 0.
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                            sOutFile, 0, default(DateTime), dataExchange.mw.Clone(), 0));
                    }

                    nRes = 0;
                }
                else
                    nRes = Utils.RC.BAD_PARAM_SAVE_TYPE;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                // Any failure of the COM calls is logged with the source file and reported as
                // INVALID_DATA.
                nRes = Utils.RC.INVALID_DATA;
            }

            return (nRes);
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Only file conversion is described, and any other procedure gets
            // METHOD_NOT_IMPLEMENTED.
            if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
            {
                dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>() { ITaskProc.EAppID.KOMPAS };

                // The installation check runs only on request, so the lists below are filled even
                // when KOMPAS is absent if the check is off.
                if (dataExchange.checkInstalledApps)
                {
                    var appInfoItem = appInfo.GetAppInfo(Utils.AppId.KOMPAS);
                    if (appInfoItem == null || (appInfoItem.status != Utils.AppStatus.INSTALLED))
                        return Utils.RC.FAIL;
                }

                dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
                { 
                    ITaskProc.EFileType.Cdw,
                    ITaskProc.EFileType.Spw,
                    ITaskProc.EFileType.Kdw
                };

                dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf };

                return 0;
            }

            return Utils.RC.METHOD_NOT_IMPLEMENTED;
        }
    }
}
