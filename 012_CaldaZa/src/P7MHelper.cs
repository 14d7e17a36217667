/*
 * Unwraps PKCS#7 signed (.p7m) files with Rebex's SignedData. ProcessFile loads the file, takes
 * the signed content bytes and passes them to a callback chosen by each public entry point.
 * Listing reports one entry named after the source file, with an extension derived from the
 * detected content type. Extraction writes those bytes to a uniquely named file in the output
 * folder and records it. When normal type detection fails, a scan for a PDF header near the start
 * is tried.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Rebex.Security.Cryptography.Pkcs;

namespace CaldaZa
{
  public class P7MHelper : CHelperBase
  {
    private bool m_bInitialized;

    /// <summary>
    /// Runs before any SignedData use and sets the library key only once per instance, guarded by
    /// m_bInitialized.
    /// </summary>
    private void SetLicense()
    {
      if (m_bInitialized)
        return;
      Rebex.Licensing.Key = "YOUR-REBEX-LICENSE-KEY";
      m_bInitialized = true;
    }

    public P7MHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa) => InitHelperBase(GetType().Name, helperFolder, gs, pa);

    public override void Dispose()
    {
    }

    private Utils.RC ExtractEmbeddedFilesInternal(
      byte[] fileData,
      ITaskProc.Extract_DataExchange dataExchange)
    {
      string fileName = FileTools.GetFileName(dataExchange.sFile);
      Utils.FileType ft = Utils.FileType.Unknown;
      Utils.RC rc = P7MHelper.m_FileInfo.GetFileType(fileData, ref ft);
      // The PDF header scan is a fallback only; if it also fails, the original error code from
      // GetFileType is returned and nothing is written.
      if (rc != Utils.RC.ok && !this.TryFindPDFShiftedSignature(fileData, out ft))
        return rc;
      string byType = P7MHelper.m_FileInfo.GetFileExtensionByType(ft, "ext");
      string str = FileTools.CombinePath(dataExchange.sOutFolder, fileName + "." + byType);
      // The combined path is passed by ref so CreateUnicueFileName can adjust it, which keeps an
      // existing file from being overwritten.
      string path = FileTools.CreateUnicueFileName(ref str, false, 218);
      File.WriteAllBytes(path, fileData);
      dataExchange.saExtractedFilesList.Add(new ITaskProc.CFileData(path, fileData.Length, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
      return Utils.RC.ok;
    }

    private Utils.RC GetEmbeddedFilesListInternal(
      byte[] fileData,
      ITaskProc.GetInfo_DataExchange dataExchange)
    {
      // The list is cleared first, so a failed type detection leaves it empty rather than holding
      // stale entries.
      dataExchange.saEmbeddedFilesList.Clear();
      string fileName = FileTools.GetFileName(dataExchange.sFile);
      Utils.FileType ft = default(Utils.FileType);
      Utils.RC rc = P7MHelper.m_FileInfo.GetFileType(fileData, ref ft);
      if (rc != Utils.RC.ok && !this.TryFindPDFShiftedSignature(fileData, out ft))
        return rc;
      string byType = P7MHelper.m_FileInfo.GetFileExtensionByType(ft, "ext");
      dataExchange.saEmbeddedFilesList.Add(new ITaskProc.CFileData(fileName + "." + byType, fileData.Length, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
      return Utils.RC.ok;
    }

    private bool TryFindPDFShiftedSignature(byte[] fileData, out Utils.FileType ft)
    {
      ft = Utils.FileType.Unknown;
      // The scan bound is capped at 1024 offsets and clamped at zero: a 100-byte array gives 95,
      // while a 3-byte array gives 0 and returns false without looping.
      int num = Math.Max(0, Math.Min(1024, fileData.Length - 5));
      for (int offset = 0; offset < num; ++offset)
      {
        if (Utils.ArrayExtensions.IsEquals(fileData, offset, fileData.Length - 5, "%PDF-"))
        {
          ft = Utils.FileType.PDF;
          return true;
        }
      }
      return false;
    }

    private Utils.RC ProcessFile(
      ITaskProc.CDataExchange dataExchange,
      Func<object, ITaskProc.CDataExchange, Utils.RC> fpf)
    {
      this.SetLicense();
      // Stays rcNotImplemented when loading or the callback throws; the exception is logged and
      // not rethrown.
      Utils.RC rc = Utils.RC.rcNotImplemented;
      try
      {
        SignedData signedData = new SignedData();
        using (Stream stream = (Stream) File.OpenRead(dataExchange.sFile))
          signedData.Load(stream);
        // The callback receives the encapsulated content bytes, not the raw file, so type
        // detection runs on the unwrapped payload.
        rc = fpf((object) signedData.ContentInfo.ToArray(), dataExchange);
      }
      catch (Exception ex)
      {
        this.LogException(ex, dataExchange.sFile);
      }
      return rc;
    }

    public override Utils.RC GetEmbeddedFilesList(
      ref ITaskProc.GetInfo_DataExchange dataExchange,
      ITaskProc.CLoadingSettings ls)
    {
      return this.ProcessFile((ITaskProc.CDataExchange) dataExchange, (Func<object, ITaskProc.CDataExchange, Utils.RC>) ((content, data) => this.GetEmbeddedFilesListInternal((byte[]) content, (ITaskProc.GetInfo_DataExchange) data)));
    }

    public override Utils.RC ExtractEmbeddedFiles(
      ref ITaskProc.Extract_DataExchange dataExchange,
      ITaskProc.CLoadingSettings ls)
    {
      return this.ProcessFile((ITaskProc.CDataExchange) dataExchange, (Func<object, ITaskProc.CDataExchange, Utils.RC>) ((content, data) => this.ExtractEmbeddedFilesInternal((byte[]) content, (ITaskProc.Extract_DataExchange) data)));
    }

    public override Utils.RC FillHelperInfo(
      Utils.AppsInfo appInfo,
      ITaskProc.CHelperInfo dataExchange,
      ITaskProc.CLoadingSettings ls)
    {
      // GetDocInfo advertises p7m input with the embedded-files-list mode, ExtractEmbeddedFiles
      // advertises only p7m input, and any other procedure yields rcBadArguments.
      switch (dataExchange.procedureID)
      {
        case ITaskProc.EProcID.GetDocInfo:
          dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
          {
            ITaskProc.EFileType.p7m
          };
          dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>()
          {
            ITaskProc.EGetInfoMode.GetEmbeddedFilesList
          };
          return Utils.RC.ok;
        case ITaskProc.EProcID.ExtractEmbeddedFiles:
          dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
          {
            ITaskProc.EFileType.p7m
          };
          return Utils.RC.ok;
        default:
          return Utils.RC.rcBadArguments;
      }
    }
  }
}
