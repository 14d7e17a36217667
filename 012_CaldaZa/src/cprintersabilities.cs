/*
 * Answers printer queries and prints jobs through one of two printing back ends, chosen once in
 * the constructor from the global PDF print mode. Per-printer ability holders are created lazily
 * by FillPrinterData and cached by name; a printer that fails validation is cached as null, so
 * later lookups fail fast. Most public methods go through FindTheAbility and pass the call to the
 * cached holder, returning null, false or a default when the printer is unknown. GetPrnPageMetrix
 * computes, and caches by its full argument list, how a source page is scaled, rotated and placed
 * inside a printer page's printable area.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Printing;
using System.Printing;
using Utils;

namespace CaldaZa
{
 //***************************************************************************
 public class CPrintersAbilities : IDisposable
 {
  //-------------------------------------------------------------------------
  public CPrintersAbilities(ITaskProc.CGlobalSettings gs, string sHelperFolder)
  {
   // The mode picks the installed-printers implementation; a mode matching neither case leaves
   // m_IntalledPrinters null, which the null-conditional calls in GetDefaultPrinterName and
   // GetInstalledPrinters tolerate.
   m_nPDFPrintMode = gs.m_nPDFPrintMode;
   switch(m_nPDFPrintMode)
   {
    case ITaskProc.EPDFPrintAPI.ePrintDocument:
     m_IntalledPrinters = new CIntalledPrinters_PD();
     break;
    case ITaskProc.EPDFPrintAPI.eRichFramework:
     m_IntalledPrinters = new CIntalledPrinters_RF();
     break;
   }
   m_sHelperFolder = sHelperFolder;
   m_sLogFilePath = gs.m_sLogFilePath;
  }
  //-------------------------------------------------------------------------
  public void Dispose()
  {
   // Failed printers are stored as null values, so each holder is disposed through a
   // null-conditional call. The page-metrics cache is not touched here.
   foreach(KeyValuePair<string, CPrinterAbilitiesHolder> kvp in m_PrintersDictionary)
    kvp.Value?.Dispose();
   m_PrintersDictionary.Clear();
  }
  //-------------------------------------------------------------------------
  private bool FillPrinterData(string sPrinterName)
  {
   try
   {
    // A cached entry ends the lookup: a holder means success, a cached null means the printer
    // already failed validation and is not probed again.
    if(m_PrintersDictionary.ContainsKey(sPrinterName))
     return m_PrintersDictionary[sPrinterName] != null;
   }
   catch(Exception){}
   // The holder type matches the back end chosen in the constructor. Validation runs once; its
   // result (the holder or null) is stored under the name, so an unknown mode returns false
   // without adding anything to the cache.
   switch(m_nPDFPrintMode)
   {
    case ITaskProc.EPDFPrintAPI.ePrintDocument:
     CPrinterAbilitiesHolder_PD pa_pd = new CPrinterAbilitiesHolder_PD(sPrinterName, m_sLogFilePath);
     m_PrintersDictionary.Add(sPrinterName, (pa_pd.ValidatePrinter() ? pa_pd : null));
     break;
    case ITaskProc.EPDFPrintAPI.eRichFramework:
     CPrinterAbilitiesHolder_RF pa_rf = new CPrinterAbilitiesHolder_RF(sPrinterName, m_sLogFilePath);
     m_PrintersDictionary.Add(sPrinterName, (pa_rf.ValidatePrinter() ? pa_rf : null));
     break;
    default:
     return false;
   }
   try
   {
    if(m_PrintersDictionary[sPrinterName] != null)
     return true;
   }
   catch(Exception){}
   return false;
  }
  //-------------------------------------------------------------------------
  public CPrinterAbilitiesHolder FindTheAbility(string sPrinterName)
  {
   // Null or empty names are rejected before they reach the dictionary, which would throw on a
   // null key.
   if(string.IsNullOrEmpty(sPrinterName))
     return null;
   if(!FillPrinterData(sPrinterName))
    return null;
   if(m_PrintersDictionary == null)
    return null;
   try
   {
    return m_PrintersDictionary[sPrinterName];
   }
   catch(Exception)
   {
   }
   return null;
  }
  //-------------------------------------------------------------------------
  public PaperSize GetPageSize(string sPrinterName, ITaskProc.EPaperSizeId sizeID)
  {
   // Like the other one-line wrappers below, this yields null when the printer is unknown or
   // failed validation.
   return FindTheAbility(sPrinterName)?.GetPageSize(sizeID) ?? null;
  }
  //-------------------------------------------------------------------------
  public PaperSize FindPageSize(string sPrinterName, SizeF size)
  {
   return FindTheAbility(sPrinterName)?.FindPageSize(size) ?? null;
  }
  //-------------------------------------------------------------------------
  public PageMediaSize FindPageMediaSize(string sPrinterName, SizeF size)
  {
   return FindTheAbility(sPrinterName)?.FindPageMediaSize(size) ?? null;
  }
  //-------------------------------------------------------------------------
  public PaperSource GetPaperSource(string sPrinterName, ITaskProc.ESourceTrayId sourceID)
  {
   return FindTheAbility(sPrinterName)?.GetPaperSource(sourceID) ?? null;
  }
  //-------------------------------------------------------------------------
  public bool GetLandscape(string sPrinterName, ITaskProc.EPageOrientation nPageOrientation)
  {
   // An unknown printer reads as portrait (false).
   return FindTheAbility(sPrinterName)?.GetLandscape(nPageOrientation) ?? false;
  }
  //-------------------------------------------------------------------------
  public Duplex GetDuplex(string sPrinterName, ITaskProc.EDuplexMode nDuplexMode)
  {
   // Unlike the other wrappers, failures in the lookup and in the holder call are caught and
   // logged, and Duplex.Default is returned in their place.
   CPrinterAbilitiesHolder pa = null;
   try
   {
    pa = FindTheAbility(sPrinterName);
   }
   catch(Exception Ex)
   {
    Logging.ErrorMsgToLog(m_sLogFilePath, Ex.ToString());
   }
   if(pa == null)
   {
    Logging.ErrorMsgToLog(m_sLogFilePath, "pa == null");
    return Duplex.Default;
   }
   Logging.DebugMsgToLog(m_sLogFilePath, "pa!");
   Duplex d = Duplex.Default;
   try
   {
    d = pa.GetDuplex(nDuplexMode);
    Logging.DebugMsgToLog(m_sLogFilePath, string.Format("gd! {0}", d));
   }
   catch(Exception Ex)
   {
    Logging.ErrorMsgToLog(m_sLogFilePath, Ex.ToString());
   }
   return d;
  }
  //-------------------------------------------------------------------------
  public PrinterResolution GetResolution(string sPrinterName, int nResolutionID)
  {
   return FindTheAbility(sPrinterName)?.GetResolution(nResolutionID) ?? null;
  }
  //-------------------------------------------------------------------------
  public CPageSettingsStorage GetPageSettingsStorage(string sPrinterName, PageSettings ps)
  {
   return FindTheAbility(sPrinterName)?.GetPageSettingsStorage(ps) ?? null;
  }
  //-------------------------------------------------------------------------
  public CPageSettingsStorage GetPageSettingsStorage(string sPrinterName, PaperSize pageSize)
  {
   return FindTheAbility(sPrinterName)?.GetPageSettingsStorage(pageSize) ?? null;
  }
  //-------------------------------------------------------------------------
  public void ReleaseSession(string sPrinterName)
  {
   FindTheAbility(sPrinterName)?.ReleaseSession();
  }
  //-------------------------------------------------------------------------
  private void GetSrcPageSize(ITaskProc.EScaleMode nScaleMode
             , ref decimal srcPageWidth
             , ref decimal srcPageHeight
             , decimal dstHeight
             , decimal dstWidth
             , ITaskProc.EAutoRotation nAutoRotate
             , bool bRotAngle90_270
             , int nZoomPercent
             )
  {
   // Scales the source size in place. ZoomLevel and any other mode not listed fall into default,
   // where only ZoomLevel changes the size: zoom 150 gives a factor of 1.5. When auto-rotation is
   // off and the page is turned 90/270 degrees, source width is fitted against destination height
   // and vice versa. Note the parameter order: dstHeight comes before dstWidth.
   switch(nScaleMode)
   {
    default:
     {
     if(nScaleMode != ITaskProc.EScaleMode.ZoomLevel)
      break;
     decimal Koef = ((decimal)nZoomPercent) / 100.0M;
     srcPageWidth = srcPageWidth * Koef;
     srcPageHeight = srcPageHeight * Koef;
     break;
     }
    // Shrink only scales down: if the page already fits, its size is kept. Otherwise the smaller
    // ratio keeps the aspect ratio so both sides fit.
    case ITaskProc.EScaleMode.Shrink:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      if(srcPageWidth > dstHeight || srcPageHeight > dstWidth)
      {
       decimal W = dstHeight / srcPageWidth;
       decimal H = dstWidth / srcPageHeight;
       decimal Koef = Math.Min(W, H);
       srcPageWidth = srcPageWidth * Koef;
       srcPageHeight = srcPageHeight * Koef;
      }
     }
     else
     {
      if(srcPageWidth > dstWidth || srcPageHeight > dstHeight)
      {
       decimal W = dstWidth / srcPageWidth;
       decimal H = dstHeight / srcPageHeight;
       decimal Koef = Math.Min(W, H);
       srcPageWidth = srcPageWidth * Koef;
       srcPageHeight = srcPageHeight * Koef;
      }
     }
     break;
    // Fit always scales by the smaller ratio, up or down. For source 100x200 into 50x50, W=0.5 and
    // H=0.25, so the factor is 0.25 and the result is 25x50. A zero source side makes the decimal
    // division throw DivideByZeroException.
    case ITaskProc.EScaleMode.Fit:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      decimal W = dstHeight / srcPageWidth;
      decimal H = dstWidth / srcPageHeight;
      decimal Koef = Math.Min(W, H);
      srcPageWidth = srcPageWidth * Koef;
      srcPageHeight = srcPageHeight * Koef;
     }
     else
     {
      decimal W = dstWidth / srcPageWidth;
      decimal H = dstHeight / srcPageHeight;
      decimal Koef = Math.Min(W, H);
      srcPageWidth = srcPageWidth * Koef;
      srcPageHeight = srcPageHeight * Koef;
     }
     break;
    // Fill uses the larger ratio, so the page covers the whole area and one side may overflow. The
    // same 100x200 into 50x50 gives a factor of 0.5 and a result of 50x100.
    case ITaskProc.EScaleMode.Fill:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      decimal W = dstHeight / srcPageWidth;
      decimal H = dstWidth / srcPageHeight;
      decimal Koef = Math.Max(W, H);
      srcPageWidth = srcPageWidth * Koef;
      srcPageHeight = srcPageHeight * Koef;
     }
     else
     {
      decimal W = dstWidth / srcPageWidth;
      decimal H = dstHeight / srcPageHeight;
      decimal Koef = Math.Max(W, H);
      srcPageWidth = srcPageWidth * Koef;
      srcPageHeight = srcPageHeight * Koef;
     }
     break;
    case ITaskProc.EScaleMode.AsIs:
     break;
   }
  }
  //-------------------------------------------------------------------------
  private void GetLeftTopPos(ITaskProc.EHAlign nHorAlign
             , ITaskProc.EVAlign nVerAlign
             , ref decimal x
             , ref decimal y
             , decimal prnPageHeight
             , decimal prnPageWidth
             , decimal srcPageWidth
             , decimal srcPageHeight
             , ITaskProc.EAutoRotation nAutoRotate
             , bool bRotAngle90_270
             , decimal prnPageMarginYTop
             , decimal prnPageMarginXLeft
             , decimal prnPageMarginYBottom
             , decimal prnPageMarginXRight
             )
  {
   //===Horizontal===
   switch(nHorAlign)
   {
    // The offset is added to the incoming x, so caller offsets are kept. Subtracting half the sum
    // of both margins centres the page in the printable area. For a 210 wide page with 10 and 10
    // margins and a 100 wide source, x grows by 105-100/2-10 = 45, which equals (190-100)/2.
    case ITaskProc.EHAlign.Center:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      x = x + (prnPageHeight - srcPageWidth) / 2;
      x = x - ((prnPageMarginYTop + prnPageMarginYBottom) / 2);
     }
     else
     {
      x = x + (prnPageWidth - srcPageWidth) / 2;
      x = x - ((prnPageMarginXLeft + prnPageMarginXRight) / 2);
     }
     break;
    case ITaskProc.EHAlign.Left:
     break;
    // Right alignment adds the printable width minus the source width. For a rotated page without
    // auto-rotation, the page height and the top/bottom margins act as the horizontal span.
    case ITaskProc.EHAlign.Right:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      x = x + (prnPageHeight - srcPageWidth);
      x = x - (prnPageMarginYTop + prnPageMarginYBottom);
     }
     else
     {
      x = x + (prnPageWidth - srcPageWidth);
      x = x - (prnPageMarginXLeft + prnPageMarginXRight);
     }
     break;
   }
   //===Vertical===
   switch(nVerAlign)
   {
    // Vertical placement mirrors the horizontal case. For a rotated page without auto-rotation,
    // the page width and the left/right margins stand in for the height.
    case ITaskProc.EVAlign.Center:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      y = y + (prnPageWidth - srcPageHeight) / 2;
      y = y - ((prnPageMarginXLeft + prnPageMarginXRight) / 2);
     }
     else
     {
      y = y + (prnPageHeight - srcPageHeight) / 2;
      y = y - ((prnPageMarginYTop + prnPageMarginYBottom) / 2);
     }
     break;
    case ITaskProc.EVAlign.Top:
     break;
    case ITaskProc.EVAlign.Bottom:
     if((ITaskProc.EAutoRotation.None == nAutoRotate) && bRotAngle90_270)
     {
      y = y + (prnPageWidth - srcPageHeight);
      y = y - (prnPageMarginXLeft + prnPageMarginXRight);
     }
     else
     {
      y = y + (prnPageHeight - srcPageHeight);
      y = y - (prnPageMarginYTop + prnPageMarginYBottom);
     }
     break;
   }
  }
  //-------------------------------------------------------------------------
  public CPageMetrix GetPrnPageMetrix(decimal srcPageWidth
                     , decimal srcPageHeight
                     , decimal prnPageMarginXLeft
                     , decimal prnPageMarginYTop
                     , decimal prnPageMarginXRight
                     , decimal prnPageMarginYBottom
                     , decimal prnPageWidth
                     , decimal prnPageHeight
                     , ITaskProc.EAutoRotation nAutoRotate
                     , ITaskProc.EScaleMode nScaleMode
                     , ITaskProc.EHAlign nHorAlign
                     , ITaskProc.EVAlign nVerAlign
                     , int rotAngle
                     , decimal horOffset
                     , decimal verOffset
                     , int nZoomPercent
                     )
  {
   // Every argument is part of the cache key, so identical requests return the same CPageMetrix
   // instance from m_PrnPageMetrixDictionary.
   string sHash = srcPageWidth.ToString()
   + "|" + srcPageHeight.ToString()
   + "|" + prnPageMarginXLeft.ToString()
   + "|" + prnPageMarginYTop.ToString()
   + "|" + prnPageMarginXRight.ToString()
   + "|" + prnPageMarginYBottom.ToString()
   + "|" + prnPageWidth.ToString()
   + "|" + prnPageHeight.ToString()
   + "|" + nAutoRotate.ToString()
   + "|" + nScaleMode.ToString()
   + "|" + nHorAlign.ToString()
   + "|" + nVerAlign.ToString()
   + "|" + rotAngle.ToString()
   + "|" + horOffset.ToString()
   + "|" + verOffset.ToString()
   + "|" + nZoomPercent.ToString();
   if(m_PrnPageMetrixDictionary.ContainsKey(sHash))
    return m_PrnPageMetrixDictionary[sHash];
   
   // Printable area is the page minus the margins on both sides.
   decimal prnPageActualWidth = prnPageWidth - (prnPageMarginXLeft + prnPageMarginXRight);
   decimal prnPageActualHeight = prnPageHeight - (prnPageMarginYTop + prnPageMarginYBottom);
   decimal srcOffsetX = horOffset;
   decimal srcOffsetY = verOffset;
   // This flag is taken from the incoming angle. The helpers only read it when auto-rotation is
   // None, and in that case rotAngle is never changed below.
   bool bRotAngle90_270 = (90 == rotAngle) || (-90 == rotAngle) || (270 == rotAngle) || (-270 == rotAngle);

   // Auto-rotation only applies when neither the source nor the printable area is square and their
   // orientations differ (one is landscape, the other portrait). The printer page is then treated
   // as turned: width/height, left/top margins, right/bottom margins and the printable sizes are
   // all swapped.
   if(
    (ITaskProc.EAutoRotation.None != nAutoRotate) &&
    (srcPageWidth != srcPageHeight) &&
    (prnPageActualWidth != prnPageActualHeight) &&
    ((srcPageWidth > srcPageHeight) != (prnPageActualWidth > prnPageActualHeight))
   )
   {
    decimal discard = prnPageWidth; prnPageWidth = prnPageHeight; prnPageHeight = discard;
    discard = prnPageMarginXLeft; prnPageMarginXLeft = prnPageMarginYTop; prnPageMarginYTop = discard;
    discard = prnPageActualWidth; prnPageActualWidth = prnPageActualHeight; prnPageActualHeight = discard;
    //---margin right bottom---
    discard = prnPageMarginXRight; prnPageMarginXRight = prnPageMarginYBottom; prnPageMarginYBottom = discard;
    // Normalises the angle into (-180, 180]; Clockwise and CounterClockwise then replace it with
    // 90 or -90.
    if(rotAngle <= -180)
     rotAngle = rotAngle + 360;
    else if(rotAngle > 180)
     rotAngle = rotAngle - 360;
    switch(nAutoRotate)
    {
     case ITaskProc.EAutoRotation.Clockwise:
      rotAngle = 90;
      break;
     case ITaskProc.EAutoRotation.CounterClockwise:
      rotAngle = -90;
      break;
    }
   }
   else if(ITaskProc.EAutoRotation.None != nAutoRotate)
    rotAngle = 0;
   
   // Scaling must come before positioning, because alignment uses the scaled source size.
   GetSrcPageSize(nScaleMode, ref srcPageWidth, ref srcPageHeight, prnPageActualHeight, prnPageActualWidth, nAutoRotate, bRotAngle90_270, nZoomPercent);
   GetLeftTopPos(nHorAlign, nVerAlign, ref srcOffsetX, ref srcOffsetY, prnPageHeight, prnPageWidth, srcPageWidth, srcPageHeight, nAutoRotate, bRotAngle90_270, prnPageMarginYTop, prnPageMarginXLeft, prnPageMarginYBottom, prnPageMarginXRight);

   // For Shrink and Fit, a placed page that still overflows the printable area is scaled again
   // into the space that remains beyond its offset. For example, with printable height 277, offset
   // 50 and height 250, newCY = 250-(300-277) = 227 = 277-50. If nothing remains, the full
   // printable size is used. The second pass disables rotation and margins and adds onto the
   // offsets already computed.
   if(ITaskProc.EScaleMode.Shrink == nScaleMode || ITaskProc.EScaleMode.Fit == nScaleMode)
   {
    if(srcOffsetY + srcPageHeight > prnPageActualHeight || srcOffsetX + srcPageWidth > prnPageActualWidth)
    {
     decimal newCY = srcPageHeight - (srcOffsetY + srcPageHeight - prnPageActualHeight);
     newCY = newCY > 0 ? newCY : prnPageActualHeight;
     decimal newCX = srcPageWidth - (srcOffsetX + srcPageWidth - prnPageActualWidth);
     newCX = newCX > 0 ? newCX : prnPageActualWidth;
     GetSrcPageSize(nScaleMode, ref srcPageWidth, ref srcPageHeight, newCY, newCX, ITaskProc.EAutoRotation.None, false, nZoomPercent);
     GetLeftTopPos(nHorAlign, nVerAlign, ref srcOffsetX, ref srcOffsetY, newCY, newCX, srcPageWidth, srcPageHeight, ITaskProc.EAutoRotation.None, false, 0, 0, 0, 0);
    }
   }
   // The result holds the final angle, the placed source rectangle, and the printable area
   // anchored at the origin, converted from decimal to float.
   CPageMetrix pm = new CPageMetrix(rotAngle,
     new RectangleF((float)srcOffsetX, (float)srcOffsetY, (float)srcPageWidth, (float)srcPageHeight),
     new RectangleF(0, 0, (float)prnPageActualWidth, (float)prnPageActualHeight)
     );
   // Add cannot hit a duplicate key here, because a cached key returned earlier.
   m_PrnPageMetrixDictionary.Add(sHash, pm);
   return pm;
  }
  //-------------------------------------------------------------------------
  public Utils.RC Print(ITaskProc.CPrintSettings prnSettings, string sPrintJobName, QueryPageSettingsEventHandler qpsHanhler, PrintPageEventHandler ppeHanhler)
  {
   // An empty printer name and a printer that fails lookup are both reported as not installed.
   string sPrinterName = prnSettings?.sPrinterName ?? null;
   if(string.IsNullOrEmpty(sPrinterName))
    return RC.eTheRequestedPrinterIsNotInstalled;
   CPrinterAbilitiesHolder pa = FindTheAbility(sPrinterName);
   if(pa == null)
    return RC.eTheRequestedPrinterIsNotInstalled;
   try
   {
    // Settings are applied before printing. Any exception is logged, the holder's session is
    // released, and eInternalError is returned.
    pa.ChangePrinterSettings(prnSettings, sPrintJobName, null);
    return pa.Print(qpsHanhler, ppeHanhler);
   }
   catch(Exception Ex)
   {
    Logging.ErrorMsgToLog(m_sLogFilePath, "CPrintersAbilities() throws an exception: '" + Ex.Message + "'");
    pa.ReleaseSession();
   }
   return RC.eInternalError;
  }
  //-------------------------------------------------------------------------
  public Utils.RC Print(ITaskProc.CPrintSettings prnSettings, string sPrintJobName, CreatXPSForPrintingDelegate createXPSHanhler, SetPageSourceDelegate setPageSourceHandlers)
  {
   string sPrinterName = prnSettings?.sPrinterName ?? null;
   if(string.IsNullOrEmpty(sPrinterName))
    return RC.eTheRequestedPrinterIsNotInstalled;
   CPrinterAbilitiesHolder pa = FindTheAbility(sPrinterName);
   if(pa == null)
    return RC.eTheRequestedPrinterIsNotInstalled;
   try
   {
    // For this back end the job is first rendered to an XPS file in the helper folder, named after
    // the job's file name and made unique so earlier files are not reused. The delegate gets the
    // holder's print ticket and capabilities and may change the path through ref. A non-OK result
    // from it is returned as is, and the file at the final path is then printed.
    pa.ChangePrinterSettings(prnSettings, sPrintJobName, setPageSourceHandlers);
    //---Prepare the document for printing---
    string sDestFileName = FileTools.CombinePath(m_sHelperFolder, FileTools.GetFileName(sPrintJobName) + ".xps");
    sDestFileName = FileTools.CreateUnicueFileName(ref sDestFileName);
    RC rc = createXPSHanhler.Invoke(ref sDestFileName, pa.GetPrintTicket(), pa.GetPrintCapabilities());
    if(RC.eOK != rc)
     return rc;
    return pa.Print(sPrintJobName, sDestFileName);
   }
   catch(Exception Ex)
   {
    // Any exception from the steps above is logged and the holder's session released before
    // eInternalError is returned.
    Logging.ErrorMsgToLog(m_sLogFilePath, "PrintersAbilities() throws an exception: '" + Ex.Message + "'");
    pa.ReleaseSession();
   }
   return RC.eInternalError;
  }
  //-------------------------------------------------------------------------
  public string GetDefaultPrinterName(bool bStartNewSession)
  {
   return m_IntalledPrinters?.GetDefaultPrinterName(bStartNewSession) ?? null;
  }
  //-------------------------------------------------------------------------
  public List<string> GetInstalledPrinters(bool bStartNewSession)
  {
   return m_IntalledPrinters?.GetInstalledPrinters(bStartNewSession) ?? null;
  }
  //-------------------------------------------------------------------------
  public bool SetDefaultPrinter(string sPrinter)
  {
   // Unlike the two methods above, this call has no null-conditional guard on m_IntalledPrinters.
   return m_IntalledPrinters.SetDefaultPrinter(sPrinter);
  }
  //-------------------------------------------------------------------------
  public bool ValidatePrinter(string sPrinterName)
  {
   // The printer is validated when first looked up; a cached holder is asked to validate again
   // here.
   return FindTheAbility(sPrinterName)?.ValidatePrinter() ?? false;
  }
  //-------------------------------------------------------------------------
  private Dictionary<string, CPrinterAbilitiesHolder> m_PrintersDictionary = new Dictionary<string, CPrinterAbilitiesHolder>();
  /// <summary>
  /// Set once in the constructor from the print mode; it stays null for a mode neither case
  /// handles.
  /// </summary>
  private CIntalledPrinters m_IntalledPrinters;
  private string m_sLogFilePath;
  private string m_sHelperFolder;
  /// <summary>
  /// The constructor always overwrites this initial value with the mode from the global settings.
  /// </summary>
  private ITaskProc.EPDFPrintAPI m_nPDFPrintMode = ITaskProc.EPDFPrintAPI.ePrintDocument;
  /// <summary>
  /// Keyed by the argument string built in GetPrnPageMetrix; entries are never removed.
  /// </summary>
  private Dictionary<string, CPageMetrix> m_PrnPageMetrixDictionary = new Dictionary<string, CPageMetrix>();
 }
}
