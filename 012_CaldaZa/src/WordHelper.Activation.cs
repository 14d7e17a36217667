/*
 * Brings a Word COM server and its documents to an active state, and opens password-protected
 * documents through late-bound dynamic calls. Both wait loops ping m_COMSrv and sleep one second
 * per attempt, capped by the global timeout rounded to whole seconds. COM failures are turned into
 * RC codes, with a few Word error codes mapped to specific values and the rest to a generic one.
 */
namespace CaldaZa
{
  #region Assemblines

  using System;
  using System.Reflection;
  using System.Runtime.InteropServices;
  using System.Threading;
  using Utils;

  #endregion

  #region Class WordHelper

  internal partial class WordHelper : CPrintingBase
  {
    #region Private methods began

    #region TryActivateDOC

    /// <summary>
    /// Returns false instead of throwing, so the caller can retry; the exception is logged each
    /// time.
    /// </summary>
    private bool TryActivateDOC(dynamic wordDoc)
    {
      try { wordDoc.Activate(); }
      catch (System.Exception e)
      {
        LogException(e);
        return false;
      }
      InfoLog(@"TryActivateDOC() succeed");
      return true;
    }

    #endregion

    #region ActivateCOMServer

    /// <summary>
    /// Activate given OLE-server (for WORD NOT autodetectable)
    /// </summary>
    /// <param name="appServer">Given OLE-server</param>
    /// <returns>eOk if OLE-server activated, and error code as opposite</returns>
    private RC ActivateCOMServer(dynamic appServer)
    {
      int i = 0;
      // Math.Round rounds to even, so 2500 ms gives 2: a server that never answers is pinged three
      // times with two sleeps between, then the timeout code is returned.
      int nSafetyTime = (int)Math.Round(globalSettings.nTimeoutInMilliseconds / 1000.0);
      if (appServer == null)
        return Utils.RC.eNullReference;
      // The server polled is always m_COMSrv; appServer is used only in the null check.
      while (!Ping(m_COMSrv))
      {
        if (++i > nSafetyTime)
          return Utils.RC.ePINGTimeoutExpired;
        Thread.Sleep(1000);
      }
      return Utils.RC.eOk;
    }

    #endregion

    #region ActivateDocument

    /// <summary>
    /// Activate given document
    /// </summary>
    /// <param name="wordDoc">Given document</param>
    /// <returns>eOk if given document activated, and error code as opposite</returns>
    private RC ActivateDocument(object wordDoc)
    {
      int i = 0;
      int nSafetyTime = (int)Math.Round(globalSettings.nTimeoutInMilliseconds / 1000.0);
      for (; ; )
      {
        // Activation is attempted before any ping, so a document that activates at once costs no
        // wait.
        if (TryActivateDOC(wordDoc))
          break;
        if (++i > nSafetyTime)
          return Utils.RC.ePINGTimeoutExpired;
        // A failed ping ends the retries early with the busy code instead of running out the
        // timeout.
        if (!Ping(m_COMSrv))
          return Utils.RC.eRPCSrvIsBusy;
        Thread.Sleep(1000);
      }
      return Utils.RC.eOk;
    }

    #endregion

    #region WordException2ERetCode

    private static RC WordException2ERetCode(Exception e)
    {
      if (e is System.Runtime.InteropServices.ExternalException)
      {
        System.Runtime.InteropServices.ExternalException externalException = (ExternalException)e;
        // The hex literals exceed int.MaxValue, so the casts to int need an unchecked context.
        unchecked
        {
          switch (externalException.ErrorCode)
          {
            case (int)0x800A141F: return RC.eCOMException_0x80004005;
            case (int)0x800A1520:
            case (int)0x800A17C8: return RC.eCOMException_0x8001010a;
          }
        }
      }
      return RC.eCOMException;
    }

    #endregion

    #region OpenEncriptedFileHelper

    private RC OpenEncriptedFileHelper(string sFile, string sPassword, ref object wordDoc, int nEncoding, bool bReadOnly)
    {
      try
      {
        // A value of -1 leaves out the Encoding argument. Missing.Value fills each skipped
        // optional parameter so that the password and encoding stay in their positional slots.
        if (nEncoding != -1)
          wordDoc = m_COMSrv.Documents.Open(sFile, Missing.Value, bReadOnly, Missing.Value,
                                              sPassword, Missing.Value, Missing.Value, Missing.Value,
                                              Missing.Value, Missing.Value, nEncoding);
        else
          wordDoc = m_COMSrv.Documents.Open(sFile, Missing.Value, bReadOnly, Missing.Value, sPassword);
      }
      catch (System.Exception e)
      {
        LogException(e, sFile);
        // wordDoc keeps whatever it held before the failed Open.
        return WordException2ERetCode(e);
      }
      // An Open call that returns without throwing still fails here if the returned object does
      // not validate.
      return COMHelper.ValidateObject(wordDoc) ? RC.eOk/*Success*/ : RC.eCOMException;
    }

    #endregion

    #endregion Private methods end
  }
  #endregion Class WordHelper
}
#pragma warning restore 108,169
