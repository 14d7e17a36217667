/*
 * Exposes the engine's shared routines under C-prefixed names. CPathGeneratorInfo and the CCommon,
 * CFileTools and CLogging methods hand every argument unchanged to PathGeneratorInfo, Common,
 * FileTools and Logging and return their results. CallExecutable is the only routine with logic of
 * its own: it starts an external program and turns the outcome into an exit code.
 */
using System;
using System.Diagnostics;
using Utils;

namespace CaldaZa
{
    // The names the QT and WB helpers use for the engine's shared routines.

    public class CPathGeneratorInfo : PathGeneratorInfo
    {
        /// <summary>
        /// Same parameters and defaults, passed straight to the base constructor.
        /// </summary>
        public CPathGeneratorInfo(ITaskProc.ExistingFileActions nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile,
            string sSrcFilePath = "", string sDstFileExt = "", int nSrcPageNumber = 0, string sOutFolderPath = "", int nSrcPagesQty = 0, string sWorksheetName = "")
            : base(nOverwriteExistingFile, sSrcFilePath, sDstFileExt, nSrcPageNumber, sOutFolderPath, nSrcPagesQty, sWorksheetName)
        {
        }
    }

    public static class CCommon
    {
        public static string GetFileExt(object SaveSettings)
        {
            return Common.GetFileExt(SaveSettings);
        }

        /// <summary>
        /// nMaxPathLen defaults to Common's own limit, so callers of this name get the same limit
        /// as direct calls.
        /// </summary>
        public static bool GenerateFilePath(PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw, ref string sOutFilePath, int nMaxPathLen = Common.m_nMaxFilePathLen)
        {
            return Common.GenerateFilePath(pgi, sLogFilePath, mw, ref sOutFilePath, nMaxPathLen);
        }

        public static bool WaitForOutputFileCreation(string sFilePath, int nTimeoutInMilliseconds)
        {
            return Common.WaitForOutputFileCreation(sFilePath, nTimeoutInMilliseconds);
        }

        /// <summary>
        /// Starts the program (through the shell with useShellExecute) and waits up to
        /// nTimeoutInMilliseconds for it; its exit code, -1 when it could not be started or was
        /// stopped at the timeout.
        /// </summary>
        public static int CallExecutable(string sExePath, string sArguments, bool useShellExecute, int nTimeoutInMilliseconds)
        {
            try
            {
                var psi = new ProcessStartInfo(sExePath, sArguments ?? "") { UseShellExecute = useShellExecute, CreateNoWindow = true };
                using (Process p = Process.Start(psi))
                {
                    // A timeout of zero or less becomes -1, which WaitForExit treats as waiting
                    // without limit; with 5000, waiting stops after five seconds.
                    if (!p.WaitForExit(nTimeoutInMilliseconds > 0 ? nTimeoutInMilliseconds : -1))
                    {
                        // When the wait runs out the program is killed; a failed kill, for
                        // instance because it has just exited, is ignored and -1 is still
                        // returned.
                        try { p.Kill(); } catch (Exception) { }
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception)
            {
                // Any exception while starting or waiting, such as a missing executable, also
                // gives -1, which cannot be told apart from a program that itself exits with -1.
                return -1;
            }
        }
    }

    public static class CFileTools
    {
        public static bool IsFileExists(string sPath)
        {
            return FileTools.IsFileExists(sPath);
        }

        public static long GetFileLength(string sPath)
        {
            return FileTools.GetFileLength(sPath);
        }
    }

    public static class CLogging
    {
        public static string GetOldStyleLogPath(string sHelperFolder)
        {
            return Logging.GetOldStyleLogPath(sHelperFolder);
        }

        public static void CopyOldLog2New(string sOldLogPath, string sNewLogPath, bool bError)
        {
            Logging.CopyOldLog2New(sOldLogPath, sNewLogPath, bError);
        }
    }
}
