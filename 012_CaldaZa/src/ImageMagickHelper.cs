/*
 * Converts files by running ImageMagick's magick.exe as a child process. The executable is found
 * through the registry. ConvertFile checks the requested output type, generates the output path,
 * runs the program with a timeout, waits for the output file and records it in saOutFilesList.
 * FillHelperInfo advertises HEIF and XCF sources and PDF, JPEG, PNG and TIFF targets for the
 * ConvertFile procedure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Imaging;

using Utils;

namespace CaldaZa
{
  /// <summary>
  /// ImageMagick helper class.
  /// </summary>
  public class ImageMagickHelper : CHelperBase
  {
    public ImageMagickHelper(string helperFolder,
                             ITaskProc.CGlobalSettings gs,
                             CPrintersAbilities pa)
    {
      this.InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
    }

    public override void Dispose()
    {
    }

    public static string GetImageMagickExePath()
    {
      // Reads BinPath from HKLM\SOFTWARE\ImageMagick\Current; when that value is missing the
      // method returns null, and ConvertFile turns that into RC.ImageMagickExeNotFoundInRegistry.
      var imPath = Win32.RegGetStringOrExpandString(Microsoft.Win32.RegistryHive.LocalMachine, "SOFTWARE\\ImageMagick\\Current", "BinPath");
      if (imPath != null)
      {
        return LongPath.Combine(imPath, "magick.exe");
      }
      return null;
    }

    #region Helper interface implementation methods

    public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      LogMethodEntry();

      loadingSettings = ls;

      ITaskProc.CSaveSettings fmt = dataExchange.SaveSettings as ITaskProc.CSaveSettings;
      // Only these four output types are accepted; for any other type in the save settings the
      // method returns RC.WrongInputFormat.
      if (Common.GetFileTypeBySS(fmt) == ITaskProc.EFileType.Pdf || Common.GetFileTypeBySS(fmt) == ITaskProc.EFileType.Jpeg || Common.GetFileTypeBySS(fmt) == ITaskProc.EFileType.Png || Common.GetFileTypeBySS(fmt) == ITaskProc.EFileType.Tiff)
      {
        string sImageMagickExePath = GetImageMagickExePath();
        if (sImageMagickExePath.IsNullOrEmpty())
          return RC.ImageMagickExeNotFoundInRegistry;
        
        InfoLog("ImageMagick exe path = \"" + sImageMagickExePath +"\"");
        
        string newfileExt = Common.GetFileExt(dataExchange.SaveSettings);
        if (newfileExt.IsNullOrEmpty())
          return RC.UnsupportedOutputFormat;
        
        var pgi = new PathGeneratorInfo(fmt.nOverwriteExistingFile, dataExchange.sFile, newfileExt, 0, fmt.sOutFolder, 0, "", "");
        string new_filepath = null;

        // When GenerateFilePath returns false, magick is not run: the generated path is recorded
        // with length 0 and RC.Ok is returned.
        if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref new_filepath))
        {
          dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(new_filepath, 0, default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime), -1));
          return RC.Ok;
        }
          
        // The arguments are just the quoted input path followed by the quoted output path, so
        // magick takes the output format from the new extension.
        string exeArgs = " \"" + dataExchange.sFile +"\" \"" + new_filepath + "\"";

        string errDetails;
        // A timeout or a failed launch returns 1, so any non-zero result, including that one,
        // becomes RC.WrongImageMagickCall, with stderr text logged when there is any.
        var rc = CallExecAndWaitForExit(sImageMagickExePath, exeArgs, globalSettings.nTimeoutInMilliseconds, out errDetails);
        if ( rc != 0 )
        {
          if(!errDetails.IsNullOrEmpty())
            ErrorLog( String.Format( "Call ImageMagick return code {0}\n{1}", rc, errDetails ) );
          else
            ErrorLog( String.Format( "Call ImageMagick return code: {0}", rc ) );
          return RC.WrongImageMagickCall;
        }
          
        // The output file is checked for separately after a zero exit code, and its length is
        // recorded once it appears.
        if (Common.WaitForOutputFileCreation(new_filepath, globalSettings.nTimeoutInMilliseconds))
        {
          dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(new_filepath, FileTools.GetFileLength(new_filepath), default(DateTime), dataExchange.mw.Clone(), 0, default(DateTime), -1));
          return RC.Ok;
        }
        return RC.WrongImageMagickCall;
      }
      else
        return RC.WrongInputFormat;
    }
    #endregion
    static int CallExecAndWaitForExit(string exePath, string arguments, int timeoutInMilliseconds, out string errorDetails)
    {
      errorDetails = null;
      // Each run gets an IMGCK subfolder under the global temp folder as ImageMagick's temporary
      // path; the finally block deletes that folder on every path out of the method.
      string sImageMagickTempFolder = LongPath.Combine(CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath, "IMGCK");
      string err = null;
      try
      {
        // UseShellExecute must be false for stderr redirection and for the environment variable to
        // take effect.
        var process = new System.Diagnostics.Process
        {
          StartInfo =
          {
            FileName = exePath,
            Arguments = arguments,
            UseShellExecute = false,
            RedirectStandardError = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            CreateNoWindow = true,
            ErrorDialog = false,
            EnvironmentVariables =
            {
              ["MAGICK_TEMPORARY_PATH"] = sImageMagickTempFolder,
            }
          }
        };

        // Stderr lines are joined with no separator between them.
        process.ErrorDataReceived += delegate(object s, DataReceivedEventArgs e) { err += e.Data; };

        process.Start();
        process.BeginErrorReadLine();
        // On timeout the process is killed and 1 is returned.
        if (!process.WaitForExit(timeoutInMilliseconds))
        {
          // The second wait makes sure the process has ended before the temp folder is deleted.
          process.Kill();
          process.WaitForExit();
          return 1;
        }
        return process.ExitCode;
      }
      catch (Exception ex)
      {
        // A launch failure puts the whole exception text into errorDetails, and the method then
        // returns 1.
        err = ex.ToString();
      }
      finally
      {
        errorDetails = err;
        FSExtensions.DeleteFolder(sImageMagickTempFolder);
      }
      return 1;
    }

    public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
    {
      // Only the ConvertFile procedure is described; any other procedure returns
      // RC.NotImplemented.
      if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
      {
        dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>(1) { ITaskProc.EAppID.ImageMagick };
        // When installed apps are to be checked, a missing or not-installed ImageMagick entry
        // fails with the same code as a missing registry path.
        if (dataExchange.checkInstalledApps)
        {
          var appItm = appInfo.GetAppInfo(AppId.ImageMagick);
          if (appItm == null || appItm.status != AppStatus.Installed)
            return RC.ImageMagickExeNotFoundInRegistry;
        }

        dataExchange.srcFilesList = new List<ITaskProc.EFileType>(2) { ITaskProc.EFileType.Heif, ITaskProc.EFileType.Xcf };
        dataExchange.dstFilesList = new List<ITaskProc.EFileType>(4) { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Jpeg, ITaskProc.EFileType.Png, ITaskProc.EFileType.Tiff };
        return RC.Ok;
      }
      return RC.NotImplemented;
    }
  }
}
