/*
 * Reports XPS page counts, converts XPS files to PDF or to JPEG, PNG and TIFF images, and sends
 * XPS files to a Windows print queue. The public overrides first store the loading settings and
 * then go through ProcessFile, which resets the progress callback data, wraps the call in a
 * document callback holder and runs the matching private worker. PDF output comes from an external
 * executable. Raster output is rendered page by page with WPF and saved through GPInterface.
 * Printing builds a print ticket and changes only the values that the queue's reported
 * capabilities contain. A static method rewrites an XPS file through XpsDocumentWriter into a new
 * "-ms" file.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Xps.Packaging;
using GPInterfaceNET;
using CaldaZa;
using Utils;
using PageOrientation = System.Printing.PageOrientation;


namespace CaldaZa
{
	internal class XPSHelper : CPrintingBase
	{
    /// <summary>
    /// Holds the unmanaged callback wrapper for the whole life of the helper, so it stays alive
    /// until Dispose releases it.
    /// </summary>
    private readonly UnmanagedCallbackHolder<GPInterface.GPCallback> m_gch;

    public XPSHelper (string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
      // The base helper is initialised with the runtime type name, so a subclass would register
      // under its own name.
      InitHelperBase (GetType().Name, helperFolder, gs, pa);
      // The host callback is kept in m_Callback, which ProcessFile and the grain and page progress
      // calls in ConvertFileInternal pass on.
      m_Callback = gs.Callback;

      // create unmanaged callback holder to pass them to "gp" Dll which understands only "C" calls.

      m_gch = new UnmanagedCallbackHolder<GPInterface.GPCallback> (GPHelper.GPCallbackAdaper, this);
    }

    /// <summary>
    /// Освобождает ресурсы, занятые при работе объекта.
    /// </summary>
    public override void Dispose ()
    {
      // Only the callback holder is released here; the print queues and documents opened by the
      // workers are disposed inside those methods.
      if (m_gch != null)
        m_gch.Dispose ();
    }

    /// <summary>
    /// Converts XPS to MS XPS
    /// </summary>
    /// <param name="srcFile">file to convert</param>
    /// <param name="sOutFolderPath">folder, in wich resulting file will be stored, if NULL then <paramref name="srcFile"/> dir is used</param>
    /// <returns>if SUCCESS then path to the file that was generated, if FAILED - NULL</returns>
    public static string XPS2MSXPS (string srcFile, string sOutFolderPath = null)
    {
      // Both documents are declared outside the try so the second try block can close whichever of
      // them was opened, even after a failure.
      XpsDocument xps_in = null, xps_out = null;
      string sMsXpsFile = null;

      try
      {
        // Opening for read throws on a missing or unreadable file; the catch below turns that into
        // a null result.
        xps_in = new XpsDocument (srcFile, System.IO.FileAccess.Read);

        // A null or empty folder falls back to the source file's directory.
        if (string.IsNullOrEmpty (sOutFolderPath))
          sOutFolderPath = FileTools.GetFileDirectory (srcFile);

        // When the source has no document sequence, no output file is created and the method
        // returns null.
        FixedDocumentSequence fds = xps_in.GetFixedDocumentSequence ();

        if (fds != null)
        {
          // For source "report.xps" the first candidate is "report-ms.xps" in the output folder;
          // CreateUnicueFileName then supplies the name actually used.
          string sCandidate = FileTools.CombinePath (sOutFolderPath, FileTools.GetFileName (srcFile) + "-ms" + ".xps");
          sMsXpsFile = FileTools.CreateUnicueFileName (ref sCandidate, false, 218);

          // create and set MS XPS output
          xps_out = new XpsDocument (sMsXpsFile, System.IO.FileAccess.Write);
          // write XPS document to DocumentWriter to convert it to MS XPS
          XpsDocument.CreateXpsDocumentWriter (xps_out).Write (fds);
        }
      }
      catch (Exception) 
      { 
        // Any exception while opening, naming or writing makes the result null, even if an output
        // path was already chosen.
        sMsXpsFile = null;
      }

      // Closing is done in its own try so a failure to close is ignored and does not change the
      // returned path.
      try
      {
        if (xps_in != null)
        {
          xps_in.Close();
          xps_in = null;
        }
        if (xps_out != null)
        {
          xps_out.Close();
          xps_out = null;
        }
      }
      catch (Exception) { }

      return sMsXpsFile;
    }

    public override RC CombineFilesList (ref ITaskProc.Combine_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      // Combining several files is not offered by this helper, whatever the input.
      return RC.IPPDFComposingCommandNotSupported;
    }

    /// <summary>
    /// The dynamic first parameter exists only to fit the Func signature used by ProcessFile, which
    /// always passes null.
    /// </summary>
    private RC CalculateTotalPagesQuantityInternal (dynamic dummy, ITaskProc.GetInfo_DataExchange dataExchange)
    {
      // The page count is cleared first so a failed read leaves zero rather than a stale value.
      dataExchange.nPages = 0;

      try
      {
        using (var doc = new XpsDocument(dataExchange.sFile, System.IO.FileAccess.Read))
        {
          // Only the first FixedDocument in the sequence is counted; an empty sequence makes
          // First() throw, which ends in the corrupted-file code.
          var pages = doc.GetFixedDocumentSequence().References.First().GetDocument(false).Pages;
          // The raw page count is combined with the requested page range string to give the number
          // of pages that would actually be processed.
          dataExchange.nPages = Common.CalculateTotalPagesQuantity(pages.Count, dataExchange.sPageRange, 1/*isDuplex*/, false);
        }
        return RC.Ok;
      }
      catch (Exception e)
      {
        LogException(e, dataExchange.sFile);
      }

      // Reached only through the catch, so every exception reads as a corrupted or damaged XPS
      // file.
      return RC.XPSLib_XPS_file_is_corrupted_or_damaged;
    }

    // done this way because need to call it from Lambda function 
    private RC ConvertFileInternal (dynamic dummy, ITaskProc.Convert_DataExchange dataExchange)
    {
      LogMethodEntry();
      // A null extension means the save settings name no output format this code knows, and
      // nothing is attempted.
      var ext = Common.GetFileExt (dataExchange.SaveSettings);
      if (ext == null)
        return RC.IPWrongPrintMode;
      ITaskProc.CSaveSettings sss = (ITaskProc.CSaveSettings)dataExchange.SaveSettings;

      var t = dataExchange.SaveSettings.GetType();

      // The type is compared exactly, so a subclass of a save settings type would not match any
      // branch and would fall through to the unsupported-format result.
      if (t == typeof(ITaskProc.CPDFSaveSettings))
      {
        var pg = new PathGeneratorInfo(sss.nOverwriteExistingFile, dataExchange.sFile, ext, 0, sss.sOutFolder, 0, "", "");
        string sOutFile = null;
        // When GenerateFilePath returns false, the path it gave is recorded with length 0 and Ok
        // is returned without any conversion.
        if (!Common.GenerateFilePath(pg, m_logFilepath, dataExchange.mw, ref sOutFile, 218))
        {
          dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
          return RC.Ok;
        }

        // The source and destination paths are quoted so paths containing spaces reach the
        // executable as single arguments.
        var sArgs = "-verb xps2pdf -src \"" + dataExchange.sFile + "\"";
        sArgs += " -dst \"" + sOutFile + "\"";
        // The external run is bounded by the global timeout; any nonzero exit code is logged and
        // treated as a failed conversion.
        int exitcode = Common.CallExecutable("NorraLix32.exe", sArgs, true, globalSettings.nTimeoutInMilliseconds, this);
        if (exitcode != 0)
        {
          InfoLog("CallExecutable() exit code value is: " + exitcode);
          return RC.FileConversionFailed;
        }

        // Wait for output file to appear in the file system.
        if (Common.WaitForOutputFileCreation (sOutFile, globalSettings.nTimeoutInMilliseconds))
        {
          dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
          return RC.Ok;
        }
        return RC.FileConversionFailed;
      }
      // convert to raster
      if (t == typeof(ITaskProc.CJPEGSaveSettings) || t == typeof(ITaskProc.CPNGSaveSettings) || t == typeof(ITaskProc.CTIFFSaveSettings))
      {
        decimal shrinkFactor = 0;
        decimal dpi = 0;
        try
        {
          using (XpsDocument doc = new XpsDocument(dataExchange.sFile, System.IO.FileAccess.Read))
          {
            FixedDocumentSequence fds = doc.GetFixedDocumentSequence();
            int pagesCount = fds.DocumentPaginator.PageCount;
            // The returned list holds 1-based page numbers, which is why GetPage below is called
            // with nPage-1. SkipRepeatedPages comes from the loading settings stored by
            // ConvertFile.
            List<int> pagesList = Common.GetPagesListFromRanges(pagesCount, sss.sPageRange, sss.bReverseOrder, sss.nPageRangeSelection, 1/*not duplex*/, (bool) loadingSettings.GetValue("SkipRepeatedPages"));
            if (pagesList == null)
              return RC.IPWrongPagesRangesArgument;

            var sssType = dataExchange.SaveSettings.GetType();

            // The grain is sized to the number of selected pages, and each page below reports one
            // unit through StartPageCallback; a false return stops the conversion.
            if (!CHelperCallbackBase.StartGrainCallback (m_Callback, m_cbData, pagesList.Count))
              return RC.CBStop;

            // Append starts false and is switched on only for multipage TIFF, where every page is
            // added to the same output file.
            bool multipageTIFF = false;
            IniFile iniParams = new IniFile();
            iniParams.SetBool("Image", "Append", false);
            if (sssType == typeof(ITaskProc.CTIFFSaveSettings))
            {
              var ts = (ITaskProc.CTIFFSaveSettings)dataExchange.SaveSettings;
              dpi = (decimal) ts.nResolution;
              shrinkFactor = (decimal) (dpi / 96m); // value to convert dip (device independent pixel) to pixels
              // Multipage output needs more than one selected page and a mode other than Split; a
              // single page always gets its own file even in multipage mode.
              multipageTIFF = pagesList.Count > 1 && ts.nMultipageMode != ITaskProc.EMultipageMode.Split;
              iniParams.SetInt ("Image", "PixelType", (int)ts.ts.PixelType);
              iniParams.SetInt ("Image", "PictureFormat", (int)ITaskProc.EFileType.Tiff);
              iniParams.SetInt ("Image", "TiffCompression", (int)ts.ts.Compression);
            }
            else if (sssType == typeof(ITaskProc.CJPEGSaveSettings))
            {
              var ts = (ITaskProc.CJPEGSaveSettings)dataExchange.SaveSettings;
              dpi = (decimal) ts.nResolution;
              shrinkFactor = (decimal) (dpi / 96m); // value to convert dip (device independent pixel) to pixels
              iniParams.SetInt ("Image", "PixelType", (int)ts.js.PixelType);
              iniParams.SetInt ("Image", "PictureFormat", (int)ITaskProc.EFileType.Jpeg);
              iniParams.SetInt ("Image", "JpegQuality", ts.js.Quality);
            }
            else if (sssType == typeof(ITaskProc.CPNGSaveSettings))
            {
              var ts = (ITaskProc.CPNGSaveSettings)dataExchange.SaveSettings;
              dpi = (decimal) ts.nResolution;
              shrinkFactor = (decimal) (dpi / 96m); // value to convert dip (device independent pixel) to pixels
              iniParams.SetInt ("Image", "PixelType", (int)ts.ps.PixelType);
              iniParams.SetInt ("Image", "PictureFormat", (int)ITaskProc.EFileType.Png);
            }
            else
              return RC.IPUnsupportedSourceFileFormat;

            // This page-less path is the one used for the combined multipage TIFF; separate page
            // files get their own paths inside the loop.
            var pg = new PathGeneratorInfo(sss.nOverwriteExistingFile, dataExchange.sFile, ext, 0, sss.sOutFolder, 0, "", "");
            string sOutFile = null;
            if (!Common.GenerateFilePath(pg, m_logFilepath, dataExchange.mw, ref sOutFile, 218))
            {
              dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
              return RC.Ok;
            }

            foreach (int nPage in pagesList)
            {
              if (!CHelperCallbackBase.StartPageCallback (m_Callback, m_cbData, 1))
                return RC.CBStop;

              // DocumentPaginator pages are zero-based, so page number 1 from the list maps to
              // index 0.
              using (DocumentPage page = fds.DocumentPaginator.GetPage(nPage-1))
              {
                // The bitmap size is the page size in device-independent pixels scaled by dpi/96:
                // at 300 dpi the factor is 3.125, so an 816 by 1056 page becomes 2550 by 3300
                // pixels.
                RenderTargetBitmap MyBitmap = new RenderTargetBitmap((int)Math.Round(page.Size.Width * (double)shrinkFactor), (int)Math.Round(page.Size.Height * (double)shrinkFactor), (double)dpi, (double)dpi, PixelFormats.Default);
                MyBitmap.Render(page.Visual);

                // The rendered bitmap is encoded to PNG in memory and reloaded as a
                // System.Drawing.Image, because SaveToFileViaGP takes that type; the format
                // written to disk comes from iniParams.
                System.Windows.Media.Imaging.PngBitmapEncoder MyPNGEncoder = new System.Windows.Media.Imaging.PngBitmapEncoder();
                MyPNGEncoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(MyBitmap));

                using (System.IO.MemoryStream MyMemStream = new System.IO.MemoryStream())
                {
                  MyPNGEncoder.Save(MyMemStream);
                  // The stream is rewound after writing, because Image.FromStream reads from the
                  // current position.
                  MyMemStream.Seek(0, System.IO.SeekOrigin.Begin);

                  using (System.Drawing.Image MyPNGImage = System.Drawing.Image.FromStream(MyMemStream, true, true))
                  {
                    RC rcode;

                    if (multipageTIFF)
                    {
                      // Every page in multipage mode is saved to the same sOutFile with Append
                      // set, so pages are written in pagesList order.
                      iniParams.SetBool("Image", "Append", true);
                      rcode = GPInterface.SaveToFileViaGP(MyPNGImage, sOutFile, iniParams);
                      if (rcode != RC.Ok)
                        return rcode;
                    }
                    else
                    {
                      // Each page gets its own path built from the page number and the total page
                      // count.
                      PathGeneratorInfo pgi = new PathGeneratorInfo(sss.nOverwriteExistingFile, dataExchange.sFile, ext, nPage, sss.sOutFolder, pagesCount, "", "");
                      string tmpOutFile = null;
                      if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref tmpOutFile, 218))
                      {
                        dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(tmpOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                        // As with the single-file path, a false from GenerateFilePath records the
                        // path with length 0 and ends the whole conversion with Ok, so later pages
                        // are not rendered.
                        return RC.Ok;
                      }

                      rcode = GPInterface.SaveToFileViaGP(MyPNGImage, tmpOutFile, iniParams);
                      if (rcode != RC.Ok)
                        return rcode;
                      dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(tmpOutFile, FileTools.GetFileLength(tmpOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                    }

                  }
                }
              }
            }

            // The combined TIFF is recorded once, after all pages are appended, so its length
            // covers the finished file.
            if (multipageTIFF)
              dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
          }

          return RC.Ok;
        }
        catch (Exception e)
        {
          LogException(e, dataExchange.sFile);
          // Rendering, encoding and file errors all land here, while the GPInterface error codes
          // above are returned unchanged.
          return RC.FileConversionFailed;
        }
      }
      // Save settings other than PDF, JPEG, PNG or TIFF reach this point without any work being
      // done.
      return RC.IPUnsupportedSourceFileFormat;
    }

    #region STUFF TO PRINT FILES
    /// <summary>
    /// Builds the queue from a printer name. An empty name gives the default queue. A name with no
    /// backslash after its first character is looked up on the local print server. For a name like
    /// \\srv\prn, the text after the last backslash becomes the share "prn" and the text before it,
    /// without trailing backslashes, becomes the server "\\srv".
    /// </summary>
    private PrintQueue GetPrintQueueObject (string sPrinter)
    {
      // pay attention to empty string - URI for local printer
      if (sPrinter.Length == 0)
      {
        var lps = new LocalPrintServer();
        return LocalPrintServer.GetDefaultPrintQueue(); // local default printer
      }

      string shareName = null, sPrintServer = "";
      int idx = sPrinter.LastIndexOf("\\");
      // A backslash at index 0 alone is not treated as a separator, so such a name goes to the
      // local server unchanged.
      if (idx > 0)
      {
        shareName = sPrinter.Substring(idx);
        sPrintServer = sPrinter.Substring(0, sPrinter.Length - shareName.Length);
        shareName = shareName.Trim(new char[] { '\\' });
        sPrintServer = sPrintServer.TrimEnd(new char[] { '\\' });
      }

      if (sPrintServer.Length == 0) // local printer
      {
        var lps = new LocalPrintServer();
        return lps.GetPrintQueue (sPrinter);
      }
      else // shared printer
      {
        var ps = new PrintServer (sPrintServer);
        return ps.GetPrintQueue (shareName);
      }
    }

    private RC PrintFileInternal (dynamic dummy, ITaskProc.Print_DataExchange dataExchange)
    {
      LogMethodEntry();
      // The queue is disposed when printing ends, whichever return path is taken.
      using (var pq = GetPrintQueueObject (dataExchange.PrintSettings.sPrinterName))
      {
        if (pq == null)
        {
          ErrorLog ("PrintFileInternal(): GetPrintQueueObject() failed");
          return RC.PrinterIsNotReady;
        }

        PrintTicket pt = null;
        try
        {
          // The queue's current job ticket is tried first; if reading it throws, the default
          // ticket is tried, and only when both fail does printing stop.
          pt = pq.CurrentJobSettings.CurrentPrintTicket;
        }
        catch (Exception ex1)
        {
          ErrorLog ("PrintFileInternal(): 'pq.CurrentJobSettings.CurrentPrintTicket' failed");
          LogException (ex1);
          try
          {
            pt = pq.DefaultPrintTicket;
          }
          catch (Exception ex2)
          {
            ErrorLog ("PrintFileInternal(): 'pq.DefaultPrintTicket' failed");
            LogException (ex2);
          }
        }
        if (pt == null)
        {
          ErrorLog ("PrintFileInternal(): CurrentPrintTicket call failed");
          return RC.CantChangeDevmodeDefaultPrintParameters;
        }

        // Every requested setting below is written to the ticket only when these capabilities
        // contain the matching value; otherwise the ticket keeps the value it already had.
        var capab = pq.GetPrintCapabilities (pt);
        if (capab == null)
        {
          ErrorLog ("PrintFileInternal(): GetPrintCapabilities() failed");
          return RC.CantChangeDevmodeDefaultPrintParameters;
        }

        // The copy count is set without a capability check.
        pt.CopyCount = dataExchange.PrintSettings.nCopies;

        switch (dataExchange.PrintSettings.nCollate)
        {
          // BySheets maps to Uncollated and ByDocuments to Collated; any other collation mode
          // leaves the ticket unchanged.
          case ITaskProc.ECollationMode.BySheets:
            if (capab.CollationCapability.Contains (System.Printing.Collation.Uncollated))
              pt.Collation = System.Printing.Collation.Uncollated;
            break;
          case ITaskProc.ECollationMode.ByDocuments:
            if (capab.CollationCapability.Contains (System.Printing.Collation.Collated))
              pt.Collation = System.Printing.Collation.Collated;
            break;
        }

        switch (dataExchange.PrintSettings.nDuplexMode)
        {
          // Horizontal duplex maps to long-edge binding and Vertical to short-edge binding.
          case ITaskProc.EDuplexMode.Horizontal:
            if (capab.DuplexingCapability.Contains (System.Printing.Duplexing.TwoSidedLongEdge))
              pt.Duplexing = System.Printing.Duplexing.TwoSidedLongEdge;
            break;
          case ITaskProc.EDuplexMode.Vertical:
            if (capab.DuplexingCapability.Contains (System.Printing.Duplexing.TwoSidedShortEdge))
              pt.Duplexing = System.Printing.Duplexing.TwoSidedShortEdge;
            break;
          case ITaskProc.EDuplexMode.Simplex:
            if (capab.DuplexingCapability.Contains (System.Printing.Duplexing.OneSided))
              pt.Duplexing = System.Printing.Duplexing.OneSided;
            break;
        }

        switch (dataExchange.PrintSettings.nPageOrientation)
        {
          case ITaskProc.EPageOrientation.Portrait:
            if (capab.PageOrientationCapability.Contains (PageOrientation.Portrait))
              pt.PageOrientation = PageOrientation.Portrait;
            break;
          case ITaskProc.EPageOrientation.Landscape:
            if (capab.PageOrientationCapability.Contains (PageOrientation.Landscape))
              pt.PageOrientation = PageOrientation.Landscape;
            break;
        }

        switch (dataExchange.PrintSettings.nSourceTrayID)
        {
          // -2 requests automatic tray selection; any other negative ID leaves the tray unchanged,
          // and zero or above is cast directly to an InputBin value.
          case -2: // AutoSelect
            pt.InputBin = InputBin.AutoSelect;
            break;
          default:
            if (dataExchange.PrintSettings.nSourceTrayID >= 0)
              pt.InputBin = (InputBin)dataExchange.PrintSettings.nSourceTrayID;
            break;
        }

        // set grayscale/colored mode
        if (dataExchange.PrintSettings.nColorMode == ITaskProc.EPrinterColorMode.Grayscale)
        {
          // not sure this check is needed - pt object was received with 'GetPrintCapabilities' method
          if (capab.OutputColorCapability.Contains (OutputColor.Grayscale))
            pt.OutputColor = OutputColor.Grayscale;
          else if (capab.OutputColorCapability.Contains (OutputColor.Monochrome))
            pt.OutputColor = OutputColor.Monochrome;
        }
        else
        {
          // not sure this check is needed - pt object was received with 'GetPrintCapabilities' method
          if (capab.OutputColorCapability.Contains (OutputColor.Color))
            pt.OutputColor = OutputColor.Color;
        }

        // Any value other than Reverse asks for standard page order.
        switch (dataExchange.PrintSettings.nReverseOrder)
        {
          case ITaskProc.EPrintOrder.Reverse:
            if (capab.PageOrderCapability.Contains (PageOrder.Reverse))
              pt.PageOrder = PageOrder.Reverse;
            break;
          default:
            if (capab.PageOrderCapability.Contains (PageOrder.Standard))
              pt.PageOrder = PageOrder.Standard;
            break;
        }

        // Pages per sheet is the product of the collage grid: 2 across by 2 down asks for 4, and
        // it is applied only if the printer lists 4.
        int n = dataExchange.PrintSettings.PagesCollage.nHorPagesOnTheSheet * dataExchange.PrintSettings.PagesCollage.nVerPagesOnTheSheet;
        if (capab.PagesPerSheetCapability.Contains (n))
          pt.PagesPerSheet = n;

        // The file is submitted as an XPS print job named after the file's name with extension.
        PrintSystemJobInfo pji = pq.AddJob (FileTools.GetFileNameExt(dataExchange.sFile), dataExchange.sFile, false);
        if (pji == null)
          return RC.IPPrinterError;

        // Printed pages are the job's page count times the copy count, so 3 pages at 2 copies
        // report 6.
        dataExchange.nPrintedPages = pji.NumberOfPages * (int)pt.CopyCount;
      }
      return RC.Ok;
    }
    #endregion

    /// <summary>
    /// Performes all preparations to operation, performs procedure and catches exceptions
    /// </summary>
    /// <param name="dataExchange">holds all operation's input and output data</param>
    /// <param name="fpf">function that will be called for XPSHelper object to perform procedure itself</param>
    /// <returns>RC object with returned code</returns>
    private RC ProcessFile (ITaskProc.CDataExchange dataExchange, Func<dynamic,ITaskProc.CDataExchange,RC> fpf)
    {
      // Progress data is rebuilt on each call. Convert and print calls get one grain of duration
      // 1; page-count requests get no grain.
      m_cbData = new ITaskProc.CDataCallback();
      var t = dataExchange.GetType();
      if (t == typeof(ITaskProc.Convert_DataExchange))
        m_cbData.grains.Add (new ITaskProc.CDataCallback.CGrain { pid = ITaskProc.EProcID.ConvertFile, duration = 1 });
      else if (t == typeof(ITaskProc.Print_DataExchange))
        m_cbData.grains.Add (new ITaskProc.CDataCallback.CGrain { pid = ITaskProc.EProcID.Print, duration = 1 });

      using (new CHelperCallbackBase.CDocumentCallbackHolder (m_Callback, m_cbData))
      {
        // The flag is set before the worker runs, so the host may try another helper whatever code
        // the worker returns.
        dataExchange.bCanTryAnotherHelper = true;
        // The worker receives null for its unused dynamic parameter.
        return fpf (null, dataExchange);
      }
    }

    /// <summary>
    /// Converts XPS to specified format.
    /// </summary>
    /// <param name="dataExchange">object with information about file to convert and its parameters</param>
    /// <returns>RC.Ok in case of success, specific error code otherwize</returns>
    public override RC ConvertFile (ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      // loadingSettings must be assigned before ProcessFile runs, because the raster conversion
      // reads SkipRepeatedPages from it.
      loadingSettings = ls;
      return ProcessFile (dataExchange, (dynamic a, ITaskProc.CDataExchange b) => ConvertFileInternal (a,(ITaskProc.Convert_DataExchange)b));
    }

    /// <summary>
    /// Calculates total number of pages in XPS file if printed with current parameters.
    /// </summary>
    /// <param name="dataExchange">pay attention that duplex and page ranges (nPages, sPageRange fields)
    ///           are used in calculateTotalPagesQuantity() - so, simplex page ranges, if simplex, other
    ///           - in duplex
    /// </param>
    /// <returns></returns>
    public override RC CalculateTotalPagesQuantity (ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      loadingSettings = ls;
      return ProcessFile (dataExchange, (dynamic a, ITaskProc.CDataExchange b) => CalculateTotalPagesQuantityInternal (a,(ITaskProc.GetInfo_DataExchange)b));
    }

    /// <summary>
    /// Prints XPS.
    /// </summary>
    /// <param name="dataExchange">object from main program with input and output parameters</param>
    /// <returns></returns>
    public override RC PrintFile (ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      loadingSettings = ls;
      return ProcessFile (dataExchange, (dynamic a, ITaskProc.CDataExchange b) => PrintFileInternal (a,(ITaskProc.Print_DataExchange)b));
    }

    // must be implemented by derived since it is specific to helper
    public override RC FillHelperInfo (AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
    {
      // Page-count and conversion requests advertise XPS input, PDF, JPEG, PNG and TIFF output and
      // the GetPages info mode. The four print variants advertise only XPS input. Any other
      // procedure gets the invalid function code.
      switch (dataExchange.procedureID)
      {
        case ITaskProc.EProcID.GetDocInfo:
        case ITaskProc.EProcID.ConvertFile:
          dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
            {
              ITaskProc.EFileType.Xps
            };
          dataExchange.dstFilesList = new List<ITaskProc.EFileType>()
            {
              ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Jpeg, ITaskProc.EFileType.Png, ITaskProc.EFileType.Tiff
            };
          dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>()
            {
              ITaskProc.EGetInfoMode.GetPages
            };
          return RC.Ok;
        case ITaskProc.EProcID.Print:
        case ITaskProc.EProcID.PrintDuplex:
        case ITaskProc.EProcID.PrintInGrayscale:
        case ITaskProc.EProcID.PrintInColor:
          dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
            {
              ITaskProc.EFileType.Xps
            };
          return RC.Ok;
      }
      return RC.M_InvalidFunctionCode;
    }
  }
}
