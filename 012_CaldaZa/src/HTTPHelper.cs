/*
 * Posts a list of string fields and files to an HTTP URL as one multipart/form-data body, using
 * the Rebex WebClient. The body is built in memory, with text parts written through a StreamWriter
 * and file contents copied raw. The server's response is stored on dataExchange, and any exception
 * becomes RC.WrongHTTPUpload with the message saved in errorDetails.
 */
using System;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;


using Rebex;

using Utils;

namespace CaldaZa
{
  /// <summary>
  /// HTTP helper class.
  /// </summary>
  public class HTTPHelper : CHelperBase
  {
    private bool m_bInitialized = false;

    private void SetLicense()
    {
      // The flag makes the licence key assignment happen once per helper instance.
      if (!m_bInitialized)
      {
        Rebex.Licensing.Key = "<REBEX_LICENSE_KEY>";
        m_bInitialized = true;
      }
    }

    public HTTPHelper(  string helperFolder,
                        ITaskProc.CGlobalSettings gs,
                        CPrintersAbilities pa)
    {
      this.InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
    }

    public override void Dispose()
    {
    }

    #region Helper interface implementation methods

    public override Utils.RC UploadHTTPItems(ITaskProc.HTTP_Upload_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      LogMethodEntry();

      SetLicense();

      Rebex.Net.WebClient wc = null;

      try
      {
        wc = new Rebex.Net.WebClient();

        // The boundary is unique per request. The header uses it bare, while the body lines add
        // "--", so "00000-00000-<guid>" becomes "--00000-00000-<guid>" as the part separator.
        var boundary = string.Format("00000-00000-{0}", Guid.NewGuid().ToString());
        wc.Headers["Content-Type"] = string.Format("multipart/form-data; boundary={0}", boundary);
        boundary = string.Format("--{0}", boundary);

        using (var ms = new MemoryStream())
        using (var sw = new StreamWriter(ms))
        {
          foreach (var item in dataExchange.itemsList)
          {
            var itemType = item.GetType();
            // Types are compared exactly, so a subclass of either item type falls to the
            // unsupported branch, gets logged and is skipped.
            if (itemType == typeof(ITaskProc.CStringTobeUploaded))
            {
              var sItem = (ITaskProc.CStringTobeUploaded)item;
              sw.WriteLine(boundary);
              sw.WriteLine("Content-Disposition: form-data; name=\"{0}\"", sItem.sName);
              sw.WriteLine();
              sw.WriteLine(sItem.sValue);
            }
            else if (itemType == typeof(ITaskProc.CFileTobeUploaded))
            {
              var fItem = (ITaskProc.CFileTobeUploaded)item;
              sw.WriteLine(boundary);
              sw.WriteLine("Content-Disposition: form-data; name=\"{0}\"; filename=\"{1}\"", fItem.sName, FileTools.GetFileNameExt(fItem.sFilePath));
              sw.WriteLine("Content-Type: {0}", fItem.sContentType);
              sw.WriteLine();
              // Flushing first pushes the buffered header text into the MemoryStream; without it
              // the raw file bytes written next would land ahead of their headers.
              sw.Flush();
              var fileBytes = File.ReadAllBytes(fItem.sFilePath);
              sw.BaseStream.Write(fileBytes, 0, fileBytes.Length);
              sw.BaseStream.Flush();
              // The file data ends with a line break, so the next boundary stands on its own line.
              sw.WriteLine();
            }
            else
              WarningLog("Unsupported data type!");
          }
          // The closing delimiter is the boundary with a trailing "--", which ends the multipart
          // body.
          sw.WriteLine(boundary + "--");
          sw.Flush();

          if (dataExchange.basicAuthentication)
            wc.Credentials = new System.Net.NetworkCredential(dataExchange.userName, dataExchange.password);

          // ms.ToArray runs inside the using block, before the streams are disposed. Credentials
          // are attached only when basicAuthentication is set.
          var response = wc.UploadData(dataExchange.sURL, ms.ToArray());
          dataExchange.serverReturn = response;
          return RC.Ok;
        }
      }
      catch (Exception ex)
      {
        this.LogException(ex);
        dataExchange.errorDetails = ex.Message;
      }
      finally
      {
        if (wc != null)
          wc.Dispose();
      }
      return RC.WrongHTTPUpload;
    }
    

    public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    #endregion
  }
}
