/*
 * Converts a local HTML file to PDF by running Chrome headless as a separate process and waiting
 * for the PDF it prints. ConvertFile accepts only PDF save settings and builds the output path
 * through Common.GenerateFilePath. It passes that path and the source, as a file URI, on the
 * command line, then records the produced file in the exchange's output list. FillHelperInfo
 * reports the same Html-to-Pdf mapping and, when asked, checks that Chrome was found.
 */
using System;

using Utils;

using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public class ChromeHelper : CHelperBase
    {
        public ChromeHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// Holds no open resources between calls, because each conversion runs Chrome in its own
        /// process.
        /// </summary>
        public override void Dispose()
        {
            // Do nothing
        }

        private string GetChromeExePath()
        {
            // The lookup passed true is preferred, and the one passed false is used only when the
            // first yields null. Null from both means Chrome is not installed.
            string sChromeExePath64 = Common.GetAppPath("chrome.exe", true);
            string sChromeExePath32 = Common.GetAppPath("chrome.exe", false);

            if (sChromeExePath64 != null)
            {
                return sChromeExePath64;
            }

            return sChromeExePath32;
        }

        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();

            loadingSettings = ls;

            if (dataExchange.SaveSettings.GetType() == typeof(CPDFSaveSettings))
            {
                string sChromeExePath = GetChromeExePath();

                if (sChromeExePath == null)
                {
                    return RC.ChromeIsNotInstalled;
                }

                Logging.SpannedMsgToLog(m_logFilepath, "sChromeExePath = '" + sChromeExePath + "'");

                var sProgParams = "--headless --disable-gpu --run-all-compositor-stages-before-draw --silent-launch --noerrdialogs --no-default-browser-check --no-managed-user-acknowledgment-check";

                string sOutExt = dataExchange.SaveSettings.GetFileExt();

                if (sOutExt == null)
                {
                    return RC.CannotDefineExtensionByFileFormat;
                }

                CSaveSettings settings = (CSaveSettings)dataExchange.SaveSettings;

                PathGeneratorInfo i = new PathGeneratorInfo(settings.nOverwriteExistingFile, dataExchange.sFile, sOutExt, 0, settings.sOutFolder);

                string sOutFilepath = null;
                // When GenerateFilePath returns false, the path it returned is still listed with
                // length 0, and the conversion counts as done without starting Chrome.
                if (!Common.GenerateFilePath(i, m_logFilepath, dataExchange.mw, ref sOutFilepath))
                {
                    dataExchange.saOutFilesList.Add(new CFileData(sOutFilepath, 0, new DateTime(), dataExchange.mw.Clone()));
                    return RC.Ok;
                }

                Uri uri = new Uri(dataExchange.sFile);
                sProgParams = sProgParams + " --print-to-pdf=\"" + sOutFilepath + "\" \"" + uri.ToString() + "\"";

                // A non-zero exit code is logged and ends the conversion before any output is
                // listed.
                int nExitCode = Common.CallExecutable(sChromeExePath, sProgParams, true, globalSettings.nTimeoutInMilliseconds, this);
                if (nExitCode != 0)
                {
                    InfoLog("CallExecutable() exit code value is: " + nExitCode.ToString());
                    return RC.UnknownError;
                }

                // The PDF may appear only after the process ends, so its creation is awaited with
                // the same timeout. A file that never appears gives UnknownError.
                if (Common.WaitForOutputFileCreation(sOutFilepath, globalSettings.nTimeoutInMilliseconds))
                {
                    dataExchange.saOutFilesList.Add(new CFileData(sOutFilepath, FileTools.GetFileLength(sOutFilepath), new DateTime(), dataExchange.mw.Clone()));
                    return RC.Ok;
                }

                return RC.UnknownError;
            }

            return RC.ToolCannotProcessFilesOfSuchFormat;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.ConvertFile:
                    dataExchange.externalAppsIDs = new System.Collections.Generic.List<EAppID>() { EAppID.Chrome };
                    if (dataExchange.checkInstalledApps)
                    {
                        var appItem = appInfo.GetAppInfo(AppId.Chrome);
                        // A missing entry and any status other than Found both count as not
                        // installed.
                        if ((appItem == null) || (appItem.status != AppStatus.Found))
                        {
                            return RC.ChromeIsNotInstalled;
                        }
                    }
                    dataExchange.srcFilesList = new System.Collections.Generic.List<EFileType>() { EFileType.Html };
                    dataExchange.dstFilesList = new System.Collections.Generic.List<EFileType>() { EFileType.Pdf };
                    return RC.Ok;
            }
            return RC.ToolDoesNotProvideThisProcedure;
        }
    }
}
