using System;
using Utils;

namespace CaldaZa
{
  /// <summary>
  /// CHelperCallbackBase class.
  /// </summary>
  public abstract class CHelperCallbackBase : CHelperBase
  {
    /// <summary>
    /// Callback and data a helper uses to report progress and ask whether to continue.
    /// </summary>
    public ITaskProc.TPCallback m_Callback;
    public ITaskProc.CDataCallback m_cbData;

    /// <summary>
    /// Primary Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool CallbackHandler( ITaskProc.TPCallback cb,
                                        ITaskProc.CDataCallback cbData )
    {
      // With no callback, the operation always continues.
      if (cb == null)
        return true;
      else
        return cb(ref cbData);
    }

    /// <summary>
    /// Begin Document Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool BeginDocumentCallback( ITaskProc.TPCallback cb,
                                              ITaskProc.CDataCallback cbData )
    {
      // A null cbData means progress is not tracked; the operation continues without calling back.
      if (cbData == null)
        return true;
      cbData.ps = ITaskProc.CDataCallback.EProcStage.BeginDoc;

      return CallbackHandler( cb, cbData );
    }

    /// <summary>
    /// End Document Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool EndDocumentCallback(ITaskProc.TPCallback cb,
                                            ITaskProc.CDataCallback cbData)
    {
      if (cbData == null)
        return true;
      cbData.ps = ITaskProc.CDataCallback.EProcStage.EndDoc;

      return CallbackHandler( cb, cbData );
    }

    /// <summary>
    /// Start Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <param name="nTotal">total number of grains</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool StartGrainCallback(ITaskProc.TPCallback cb,
                                          ITaskProc.CDataCallback cbData,
                                          int nTotal)
    {
      if( cbData == null )
        return true;
      
      cbData.ps = ITaskProc.CDataCallback.EProcStage.StartGrain;
      // Grains are numbered from the pre-increment value, so each StartGrain moves to the next
      // slot; grains must be large enough for that index.
      cbData.nActualGrain++;
      cbData.grains[cbData.nActualGrain].nTotal = nTotal;
      // A negative total marks the grain's progress as unknown, so no percentage should be drawn
      // from it.
      if (nTotal < 0)
        cbData.grains[cbData.nActualGrain].bProgressIsValid = false;

      return CallbackHandler( cb, cbData);
    }

    /// <summary>
    /// Step Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <param name="nStep">Step</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool StartPageCallback( ITaskProc.TPCallback cb,
                                          ITaskProc.CDataCallback cbData,
                                          int nStep = 1 )
    {
      if( cbData == null )
        return true;

      cbData.ps = ITaskProc.CDataCallback.EProcStage.InProcess;
      cbData.grains[cbData.nActualGrain].nActual++;
      // The callback fires only on every nStep-th page; for example, with nStep 5, pages 5 and 10
      // report and the others return true. nStep must not be zero.
      return Common.DivRemainder( cbData.grains[cbData.nActualGrain].nActual, nStep ) != 0 ? true : CallbackHandler( cb, cbData );
    }

    /// <summary>
    /// Step Callback handler.
    /// </summary>
    /// <param name="cb">Callback delegator</param>
    /// <param name="cbData">Callback data</param>
    /// <returns>Returns to the client indicating whether the operation should be cancelled or not.</returns>
    public static bool EndPageCallback( ITaskProc.TPCallback cb,
                                        ITaskProc.CDataCallback cbData )
    {
      if( cbData == null )
        return true;

      cbData.ps = ITaskProc.CDataCallback.EProcStage.InProcess;
      return CallbackHandler( cb, cbData );
    }

    /// <summary>
    /// CDocumentCallbackHolder class.
    /// </summary>
    public class CDocumentCallbackHolder : IDisposable
    {
      ITaskProc.TPCallback m_cb;
      ITaskProc.CDataCallback m_cbData;

      public CDocumentCallbackHolder(ITaskProc.TPCallback cb,
                                     ITaskProc.CDataCallback cbData)
      {
        this.m_cb = cb;
        this.m_cbData = cbData;

        BeginDocumentCallback(this.m_cb, this.m_cbData);
      }

      public void Dispose()
      {
        EndDocumentCallback(this.m_cb, this.m_cbData);
      }
    }
  }
}
