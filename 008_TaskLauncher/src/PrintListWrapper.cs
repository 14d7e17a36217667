/*
 * Turns a list print task, given as an INI file, into a print request for the task processor,
 * prints it, and writes the per-file results back into the same INI. PrintFileList and
 * PrintFileListAsCollage follow the same path: they read the "Query" section, build one item per
 * "F_i" section through AddItemPrintSettingsFromIni, call tlc.tpImpl.PrintFiles, and on success
 * replace the INI contents with a "Result" section. The caller gets that text through the ref
 * parameter result. The two print methods differ in their request type, their helper choice, and
 * how much per-item duplex, tray and watermark handling they apply.
 */
using System;
using System.Collections.Generic;
using Utils;
using TaskLauncher.TaskProcessor.Communicator;
using TaskProcessor.Communicator;
using CaldaZa;
using System.Linq;
using System.Drawing.Imaging;

namespace TaskLauncher {
  /// <summary>
  /// Holds no state of its own beyond the shared core singleton and the logger taken from it, so
  /// each call works only on the INI it is given.
  /// </summary>
  internal class PrintListWrapper {
    private TPLog log;
    private TLCore tlc = TLCore.Instance;

    internal PrintListWrapper() {
      // The logger is copied from the core once, at construction; all log calls in this class go
      // to that instance.
      this.log = tlc.log;
    }

    /// <summary>
    /// Returns an RC code and sets result only when printing returns RC.OK. On an exception the
    /// message is appended to errorDetails and EPP_ddeFAIL is returned. Validation failures return
    /// their own codes before anything is printed.
    /// </summary>
    internal RC PrintFileList(IniFile ini, ref string result, ref string errorDetails) {
      var sectionQuery = "Query";

      var started = DateTime.Now;

      // With no items there is nothing to print, so the task is rejected before any other setting
      // is read.
      var itemsCount = ini.GetInt(sectionQuery, "FileListItems", 0);
      if (itemsCount == 0) {
        return RC.TL_BadTaskLogic;
      }

      // The PrintToFile settings come from the "PrintToFile" section. The folder is only checked,
      // and created when missing, while that option is enabled.
      var printToFile = Tp_PrintToFile.FromIni(ini, "PrintToFile");

      // if folder specified in ini not exists we try to create it
      if (printToFile.enabled && !FSExtensions.FolderExists(printToFile.folder) && !FSExtensions.CreateFolder_Logged(printToFile.folder, log, null)) {
        return RC.EPP_BadOwnerDirPathParam;
      }

      var rc = RC.TL_ErrorInPrintFileListProc;
      try {
        // The helper ID comes from the processor's loading settings. When "PrintFileListHelperId"
        // is missing or is not an EHelperID, ehFlooProc is used instead.
        var printListData = new ITaskProc.PrintList_DataExchange {
          CommonPrintSettings = PrintWrapper.GetPrintSettingsFromIni(ini),
          helperID = (tlc.tpImpl.LoadingSettings.GetValue("PrintFileListHelperId") as ITaskProc.EHelperID?) ?? ITaskProc.EHelperID.ehFlooProc,
          bPrintExtraEmptyEvenPageInDuplex = ini.GetBool(sectionQuery, "PrintExtraEmptyEvenPageInDuplex", true),
          bStartNewPrintSession = ini.GetBool(sectionQuery, "StartPrintSession", false),
          itemsList = new List<ITaskProc.CListItemData>()
        };

        {
          // A printer name is required even when printing to a file, and this is checked only
          // after the common settings have been read from the INI.
          if (string.IsNullOrEmpty(printListData.CommonPrintSettings.sPrinterName)) {
            return RC.EPP_BadPrinterNameParam;
          }
          var jobName = ini.GetString(sectionQuery, "PrintJobName");
          if (!string.IsNullOrEmpty(jobName)) {
            // The job name is passed through MakeSafeFilename before use, and it is set only when
            // the INI has a non-empty value.
            printListData.sPrintJobName = jobName.MakeSafeFilename();
          }
        }

        // Items are read from sections F_0 to F_(n-1). For example, FileListItems=3 reads F_0, F_1
        // and F_2.
        for (var i = 0; i < itemsCount; i++) {
          var section = $"F_{i}";
          var filepath = ini.GetString(section, "Path");
          // A missing Path aborts the whole list. Items built so far are dropped without printing.
          if (filepath == null) {
            ((IXLogger)log).Error("TL.Internal data exchange error");
            return RC.EPP_BadPagesParam;
          }

          // nSrcListItemIndex turns the one-based ListItemNo into a zero-based index: ListItemNo 1
          // gives 0, and a missing entry gives -1 - 1 = -2.
          var li = new ITaskProc.CListItemData {
            sFilePath = filepath,
            fileMacros = new Dictionary<string, string>(),
            PrintSettings = AddItemPrintSettingsFromIni(ini, section),
            nSrcListItemIndex = ini.GetInt(section, "ListItemNo", -1) - 1//index from zero
          };

          // Additional pages are forced to a 1x1 collage and skip the per-page tray and color
          // maps, which apply only to normal document items.
          var bIsAdditionalPage = ini.GetBool(section, "ThisIsAdditionalPage");
          if (bIsAdditionalPage) {
            li.PrintSettings.PagesCollage.nHorPagesOnTheSheet = 1; //if it is a commerce page, it should be printed on the front side of the sheet, turn off page collage
            li.PrintSettings.PagesCollage.nVerPagesOnTheSheet = 1;
          }
          else {
            // trayID per page
            var trayIdsForPages = ini.Get_StringIntPairsDict(sectionQuery, "TrayIdForPages");
            // TrayIdForPages and ColorModeForPages are read from "Query", not from the item
            // section, so every non-additional item receives the same per-page map.
            if (!trayIdsForPages.IsNullOrEmpty()) {
              li.PrintSettings.TrayIDForPages = trayIdsForPages;
            }
            // color per page
            var pageColors = ini.Get_StringIntPairsDict(sectionQuery, "ColorModeForPages");
            if (!pageColors.IsNullOrEmpty()) {
              foreach (var pageColor in pageColors) {
                // Each color value is cast to EPrinterColorMode and merged into the item's
                // existing ColorModeForPages dictionary, so keys already there but absent from the
                // INI are kept.
                li.PrintSettings.ColorModeForPages[pageColor.Key] = (ITaskProc.EPrinterColorMode)pageColor.Value;
              }
            }
          }

          // Placeholders take their tray from Query's PlaceholdersTrayID, which overrides any tray
          // set earlier by AddItemPrintSettingsFromIni or by SourceTrayID.
          var placeholderTrayId = ini.GetBool(section, "ThisIsPlaceholder"); //if it is a placeholder, use special tray from queue
          if (placeholderTrayId) {
            li.PrintSettings.nSourceTrayID = ini.GetInt(sectionQuery, "PlaceholdersTrayID", -3);
          }

          // Service pages start on the front side only when both the Query flag and the item's
          // ThisIsAdditionalPage are true.
          if (ini.GetBool(sectionQuery, "PrintServicePageOnFrontSide") && bIsAdditionalPage) {
            li.bStartPrintingOnFrontSide = true;
          }

          // Auto leaves the flag as it is and Always sets it. ForFirstPageOnly sets it only for
          // Copy == 1, so of copies 1, 2 and 3 of a document only the first starts on the front
          // side. No branch sets the flag back to false, so a true value from the service-page
          // rule stays.
          var documentOnFrontSide = (PrintSettings.PrintDocumentOnFrontSideInDuplex)ini.GetInt(sectionQuery, "PrintDocumentOnFrontSideInDuplex", (int)PrintSettings.PrintDocumentOnFrontSideInDuplex.Auto);
          if (documentOnFrontSide != PrintSettings.PrintDocumentOnFrontSideInDuplex.Auto) {
            if (documentOnFrontSide == PrintSettings.PrintDocumentOnFrontSideInDuplex.Always) {
              li.bStartPrintingOnFrontSide = true;
            }
            else if (documentOnFrontSide == PrintSettings.PrintDocumentOnFrontSideInDuplex.ForFirstPageOnly) {
              var copy = ini.GetInt(section, "Copy", -1);
              if (copy == 1) {
                li.bStartPrintingOnFrontSide = true;
              }
            }
          }

          // SrcFileName defaults to empty. It is also used after printing to build the result path
          // and to find the file type.
          li.fileMacros["SrcFileName"] = ini.GetString(section, "SrcFilename", "");
          // SrcFilepath becomes a macro only when present, so templates using it see no key at all
          // for items without it.
          var srcFilePath = ini.GetString(section, "SrcFilepath");
          if (srcFilePath != null) {
            li.fileMacros["SrcFilepath"] = srcFilePath;
          }

          li.fileMacros["CustomText"] = ini.GetString(section, "CustomText", "");

          // numbered custom texts, 301.6    
          var customTexts = IniFileHelper.CustomTextsFromIni(ini, section);
          if (customTexts != null) {
            foreach (var key in customTexts.Keys) {
              li.fileMacros["CustomText_" + key] = customTexts[key];
            }
          }

          // All macros are stored as strings. ListItemNo keeps its raw one-based value here, with
          // -1 when missing, unlike the zero-based nSrcListItemIndex above.
          li.fileMacros["Copies"] = ini.GetInt(section, "OriginalCopies", 1).ToString();  //OriginalCopies
          li.fileMacros["Copy"] = ini.GetInt(section, "Copy", 1).ToString();
          li.fileMacros["ListItemNo"] = ini.GetInt(section, "ListItemNo", -1).ToString();
          li.fileMacros["SetNo"] = ini.GetInt(section, "SetNo", 1).ToString();
          li.fileMacros["SetNumber"] = ini.GetInt(section, "SetNumber", 1).ToString();

          // Page numbering macros are added only when the entry exists, with ConsecutivePageNo
          // taken from the start number.
          if (ini.EntryExists(section, "PrintPageNumbering")) //if exists PrintPageNumbering section
          {
            var printPageNumbering = Tp_PrintPageNumbering.FromIni(ini, section);
            li.fileMacros["ConsecutivePageNo"] = printPageNumbering.startNumber.ToString();
            li.fileMacros["TotalPages"] = printPageNumbering.totalPages.ToString();
          }

          // Mode 1 clears the item's watermarks and adds the extra ones, 2 appends them to the
          // existing list, 3 only clears, and any other value leaves the watermarks from
          // AddItemPrintSettingsFromIni untouched.
          switch (ini.GetInt(section, "additionalWatermarksMode"))//0 - none, 1 - replace, 2 - add to default(here PrintSettings.printInWatermarks must by filled with doc watermarks), 3 - all off
          {
          case 1:
            li.PrintSettings.printInWatermarks?.Clear();
            AddAdditionalWatermarks();
            break;
          case 2:
            AddAdditionalWatermarks();
            break;
          case 3:
            li.PrintSettings.printInWatermarks?.Clear();
            break;
          }

          // The item is added only after its watermarks are final. The local function below
          // captures this iteration's li and section.
          printListData.itemsList.Add(li);
          
          void AddAdditionalWatermarks()
          {
            // The prefix names the section the extra watermarks come from. For example, prefix
            // "Doc" reads "Doc.AdditionalWatermarks".
            var additionalPropertyName = ini.GetString(section, "additionalWatermarksPrefix", "");
            if (ini.GetInt(section, "additionalWatermarksMode", 0, 1) > 0)// no default
            {
              var tpAdditionalWatermarkList = new Tp_WatermarkList();
              ((Tp_Base)tpAdditionalWatermarkList).Get(ini, $"{additionalPropertyName}.AdditionalWatermarks", "");

              // The list may be null here, for example for cover pages, whose watermarks
              // AddItemPrintSettingsFromIni sets to null, so it is created before adding.
              if (li.PrintSettings.printInWatermarks == null) {
                li.PrintSettings.printInWatermarks = new List<ITaskProc.CPerPageWatermark>();
              }

              foreach (var item in tpAdditionalWatermarkList.list) {
                // Each watermark is converted to a per-page watermark, with image watermarks
                // prepared by the core through PrepareImageWatermark.
                li.PrintSettings.printInWatermarks.Add(item.To_CPerPageWatermark((w, pr) => tlc.PrepareImageWatermark(w, pr))); // add watermarks
              }
            }
          }
        }

        {//print files
          // The whole list is printed PrintListTimes times with collation, so three times gives
          // three complete ordered sets rather than grouped copies of each file.
          printListData.CommonPrintSettings.nCopies = ini.GetInt(sectionQuery, "PrintListTimes", 1);
          printListData.CommonPrintSettings.nCollate = ITaskProc.ECollationMode.niCollate;

          {
            // The start script must both run and return OK. Otherwise the task ends with
            // TL_ScriptError before anything is sent to the printer.
            var res = tlc.TryRunScript("TP.OnStartSPJFileListPrinting", printListData);
            if (!res.Executed || res.rc != RC.OK) {
              return RC.TL_ScriptError;
            }
          }
          // The helper log is cleared first, so the entries appended after PrintFiles belong to
          // this call only.
          log.ClearTPHelperLog();
          // PrintFiles takes the request by ref and fills in each item's nPrintedPages and
          // printRetcode, which the result section reads below.
          rc = tlc.tpImpl.PrintFiles(ref printListData);
          log.TryAppendFromTPHelperLog(rc);
          printListData.bStartNewPrintSession = false;
        }

        if (rc == RC.OK) {
          tlc.con.Ok(" Ok \n");
          ((IXLogger)log).Info($"TL.Time spent: {DateTime.Now - started:hh\\:mm\\:ss\\.fff}");
          // The input INI is reused as the output. It is cleared so the returned text holds only
          // the "Result" section.
          ini.Clear();
          ini.SetInt("Result", "Retcode", (int)rc);
          ini.SetInt("Result", "Files", printListData.itemsList.Count);
          var i = 0;
          var type = default(FileType);
          foreach (var item in printListData.itemsList) {
            // The file type comes from the source file name, not the printed file, and the type
            // variable is passed by ref and reused from item to item.
            tlc.fileInfo.GetFileType(item.fileMacros["SrcFileName"], ref type, false);
            var section = $"F_{i++}";
            // The result path joins the printed file's folder with the source name: out\a.pdf with
            // SrcFilename b.docx gives out\b.docx. The type, printed pages, item return code and
            // list index follow under the same key, with the extra arguments 1 to 4.
            ini.SetString("Result", section, LongPath.Combine(LongPath.GetDirectoryName(item.sFilePath), item.fileMacros["SrcFileName"]));
            ini.SetInt("Result", section, (int)type, 1);
            ini.SetInt("Result", section, (int)item.nPrintedPages, 2);
            ini.SetInt("Result", section, (int)item.printRetcode, 3);
            ini.SetInt("Result", section, item.nSrcListItemIndex, 4);
          }
          result = ini.ToString();
        }
        else {
          // On failure result is left unchanged, and the caller's errorDetails is shown with the
          // code's description.
          tlc.con.Error($"TL.Error: {errorDetails}\n{rc.GetDescription()}\n");
        }
      }
      catch (Exception ex) {
        // An exception keeps the earlier errorDetails, adds the message on a new line, and copies
        // the helper's log under the "TP exception log:" heading.
        errorDetails = $"{errorDetails}\n{ex.Message}";
        log.TryAppendFromTPHelperLog(RC.EPP_ddeFAIL, true, "TP exception log:");
        return RC.EPP_ddeFAIL;
      }
      // The UI refresh is reached only after PrintFiles has returned. Early returns and exceptions
      // skip it.
      tlc.tlapp.ForceRefreshUI();
      return rc;
    }

    /// <summary>
    /// Prints the same F_i item list through CombineAndPrintList_DataExchange. Compared with
    /// PrintFileList, it has no PrintToFile folder check, start script, duplex front-side rule,
    /// placeholder tray or watermark mode handling. The result INI is written the same way.
    /// </summary>
    internal RC PrintFileListAsCollage(IniFile ini, ref string result, ref string errorDetails) {
      var sectionQuery = "Query";

      var started = DateTime.Now;
      var itemsCount = ini.GetInt(sectionQuery, "FileListItems", 0);
      if (itemsCount == 0) {
        return RC.TL_BadTaskLogic;
      }

      var rc = RC.TL_ErrorInPrintFileListProc;
      try {
        // The helper is TlPrintFilesHelper only when the loading setting is ehFlooProc. Any other
        // value, or no value, selects TlPrintFilesHelperSimple.
        var printListData = new ITaskProc.CombineAndPrintList_DataExchange {
          PrintSettings = PrintWrapper.GetPrintSettingsFromIni(ini),
          helperID = (tlc.tpImpl.LoadingSettings.GetValue("PrintFileListHelperId") as ITaskProc.EHelperID?) == ITaskProc.EHelperID.ehFlooProc
            ? ITaskProc.EHelperID.TlPrintFilesHelper : ITaskProc.EHelperID.TlPrintFilesHelperSimple,
          bStartNewPrintSession = ini.GetBool(sectionQuery, "StartPrintSession", false),
          itemsList = new List<ITaskProc.CListItemData>()
        };

        {
          // The printer name is checked on this request's PrintSettings, which takes the place of
          // CommonPrintSettings used by the other method.
          if (string.IsNullOrEmpty(printListData.PrintSettings.sPrinterName)) {
            return RC.EPP_BadPrinterNameParam;
          }
          var jobName = ini.GetString(sectionQuery, "PrintJobName");
          if (!string.IsNullOrEmpty(jobName)) {
            printListData.sPrintJobName = jobName.MakeSafeFilename();
          }
        }

        for (var i = 0; i < itemsCount; i++) {
          var section = $"F_{i}";
          var filepath = ini.GetString(section, "Path");
          if (filepath == null) {
            ((IXLogger)log).Error("TL.Internal data exchange error");
            return RC.EPP_BadPagesParam;
          }

          var li = new ITaskProc.CListItemData {
            sFilePath = filepath,
            fileMacros = new Dictionary<string, string>(),
            PrintSettings = AddItemPrintSettingsFromIni(ini, section),
            nSrcListItemIndex = ini.GetInt(section, "ListItemNo", -1) - 1//index from zero
          };

          var bIsAdditionalPage = ini.GetBool(section, "ThisIsAdditionalPage");

          // Additional pages here keep the collage from their item settings, because nothing
          // resets it to 1x1.
          if (!bIsAdditionalPage) {
            // trayID per page
            var trayIdsForPages = ini.Get_StringIntPairsDict(sectionQuery, "TrayIdForPages");
            if (!trayIdsForPages.IsNullOrEmpty()) {
              li.PrintSettings.TrayIDForPages = trayIdsForPages;
            }
            // color per page
            var pageColors = ini.Get_StringIntPairsDict(sectionQuery, "ColorModeForPages");
            if (!pageColors.IsNullOrEmpty()) {
              foreach (var pageColor in pageColors) {
                li.PrintSettings.ColorModeForPages[pageColor.Key] = (ITaskProc.EPrinterColorMode)pageColor.Value;
              }
            }
          }

          if (ini.GetBool(sectionQuery, "PrintServicePageOnFrontSide") && bIsAdditionalPage) {
            li.bStartPrintingOnFrontSide = true;
          }

          li.fileMacros["SrcFileName"] = ini.GetString(section, "SrcFilename", "");
          var srcFilePath = ini.GetString(section, "SrcFilepath");
          if (srcFilePath != null) {
            li.fileMacros["SrcFilepath"] = srcFilePath;
          }

          li.fileMacros["CustomText"] = ini.GetString(section, "CustomText", "");

          // numbered custom texts, 301.6    
          var customTexts = IniFileHelper.CustomTextsFromIni(ini, section);
          if (customTexts != null) {
            foreach (var key in customTexts.Keys) {
              li.fileMacros["CustomText_" + key] = customTexts[key];
            }
          }

          li.fileMacros["Copies"] = ini.GetInt(section, "OriginalCopies", 1).ToString();
          li.fileMacros["Copy"] = ini.GetInt(section, "Copy", 1).ToString();
          li.fileMacros["ListItemNo"] = ini.GetInt(section, "ListItemNo", -1).ToString();
          li.fileMacros["SetNo"] = ini.GetInt(section, "SetNo", 1).ToString();
          li.fileMacros["SetNumber"] = ini.GetInt(section, "SetNumber", 1).ToString();

          if (ini.EntryExists(section, "PrintPageNumbering")) //if exists PrintPageNumbering section
          {
            var printPageNumbering = Tp_PrintPageNumbering.FromIni(ini, section);
            li.fileMacros["ConsecutivePageNo"] = printPageNumbering.startNumber.ToString();
            li.fileMacros["TotalPages"] = printPageNumbering.totalPages.ToString();
          }

          printListData.itemsList.Add(li);
        }

        {//print files
          // The list is printed PrintListTimes times with collation, as in PrintFileList.
          printListData.PrintSettings.nCopies = ini.GetInt(sectionQuery, "PrintListTimes", 1);
          printListData.PrintSettings.nCollate = ITaskProc.ECollationMode.niCollate;

          // No script hook runs before printing here. The helper log is cleared so the appended
          // entries belong to this call.
          log.ClearTPHelperLog();
          rc = tlc.tpImpl.PrintFiles(ref printListData);
          log.TryAppendFromTPHelperLog(rc);
          printListData.bStartNewPrintSession = false;
        }

        // The results are written exactly as in PrintFileList, one F_i key per printed item.
        if (rc == RC.OK) {
          tlc.con.Ok(" Ok \n");
          ((IXLogger)log).Info($"TL.Time spent: {DateTime.Now - started:hh\\:mm\\:ss\\.fff}");
          ini.Clear();
          ini.SetInt("Result", "Retcode", (int)rc);
          ini.SetInt("Result", "Files", printListData.itemsList.Count);
          var i = 0;
          var type = default(FileType);
          foreach (var item in printListData.itemsList) {
            tlc.fileInfo.GetFileType(item.fileMacros["SrcFileName"], ref type, false);
            var section = $"F_{i++}";
            ini.SetString("Result", section, LongPath.Combine(LongPath.GetDirectoryName(item.sFilePath), item.fileMacros["SrcFileName"]));
            ini.SetInt("Result", section, (int)type, 1);
            ini.SetInt("Result", section, (int)item.nPrintedPages, 2);
            ini.SetInt("Result", section, (int)item.printRetcode, 3);
            ini.SetInt("Result", section, item.nSrcListItemIndex, 4);
          }
          result = ini.ToString();
        }
        else {
          tlc.con.Error($"TL.Error: {errorDetails}\n{rc.GetDescription()}\n");
        }
      }
      catch (Exception ex) {
        // Exceptions are handled as in PrintFileList: the message is appended to errorDetails and
        // EPP_ddeFAIL is returned without a UI refresh.
        errorDetails = $"{errorDetails}\n{ex.Message}";
        log.TryAppendFromTPHelperLog(RC.EPP_ddeFAIL, true, "TP exception log:");
        return RC.EPP_ddeFAIL;
      }
      tlc.tlapp.ForceRefreshUI();
      return rc;
    }

    /// <summary>
    /// Each item starts from the INI-wide print settings. Cover-page tray rules are applied first,
    /// then any setting named in the item section overrides, then the item's collage, and booklet
    /// mode is set last.
    /// </summary>
    internal static ITaskProc.CPrintSettings AddItemPrintSettingsFromIni(IniFile ini, string section) {
      var printSettings = PrintWrapper.GetPrintSettingsFromIni(ini);
      //temp decision for cascaded cover pages
      if (ini.GetBool(section, "ThisIsAdditionalPage") && ini.EntryExists(section, "CoverPageType")) {
        ITaskProc.ESourceTrayId trayId = ITaskProc.ESourceTrayId.DefaultFromSettings;
        // A CoverPageType value matched by no case leaves trayId at DefaultFromSettings, so the
        // INI-wide tray is kept.
        var coverType = (CoverPageType)ini.GetInt(section, "CoverPageType", -1);
        switch (coverType) {
        case CoverPageType.Cover:
        case CoverPageType.CoverWithDate:
          // Each cover type reads its own tray key from "Query". Cover and CoverWithDate share
          // CoversTrayID, and both attachment first-page types share AttachmentCoverTrayID.
          trayId = (ITaskProc.ESourceTrayId)ini.GetInt("Query", "CoversTrayID", (int)ITaskProc.ESourceTrayId.DefaultFromSettings);
          break;
        case CoverPageType.AttachmentCover:
          trayId = (ITaskProc.ESourceTrayId)ini.GetInt("Query", "AllAttachmentCoverTrayID", (int)ITaskProc.ESourceTrayId.DefaultFromSettings);
          break;
        case CoverPageType.Placeholder:
          trayId = (ITaskProc.ESourceTrayId)ini.GetInt("Query", "PlaceholdersTrayID", (int)ITaskProc.ESourceTrayId.DefaultFromSettings);
          break;
        case CoverPageType.AttachmentFirstPage:
        case CoverPageType.AttachmentFirstPageWithDate:
          trayId = (ITaskProc.ESourceTrayId)ini.GetInt("Query", "AttachmentCoverTrayID", (int)ITaskProc.ESourceTrayId.DefaultFromSettings);
          break;
        case CoverPageType.FolderCover:
          trayId = (ITaskProc.ESourceTrayId)ini.GetInt("Query", "FolderCoverTrayID", (int)ITaskProc.ESourceTrayId.DefaultFromSettings);
          break;
        }
        // The tray is overwritten only when the looked-up tray differs from DefaultFromSettings.
        if (trayId != ITaskProc.ESourceTrayId.DefaultFromSettings) {
          printSettings.nSourceTrayID = (int)trayId;
        }
        // Watermarks are turned off for cover pages. A later watermark mode 1 or 2 recreates the
        // list before adding.
        printSettings.printInWatermarks = null;
      }

      // Only entries that exist in the item section are applied, so a setting absent there keeps
      // its INI-wide value. A null name list skips this step.
      var entries = ini.EnumNames(section);
      if (entries != null) {
        //Read existed entries
        foreach (var entry in entries) {
          // Names not listed here are ignored. Because the loop follows the section's entry order,
          // a SourceTrayID entry replaces a cover tray chosen above.
          switch (entry) {
          case "ColorMode":
            printSettings.nColorMode = (ITaskProc.EPrinterColorMode)ini.GetInt(section, entry, -1);
            break;

          case "PrintAsImage":
            printSettings.bPrintAsImage = ini.GetBool(section, entry);
            break;

          case "VectorizeText":
            printSettings.bVectorizeText = ini.GetBool(section, entry);
            break;

          case "ReverseOrder":
            printSettings.nReverseOrder = (ITaskProc.EPrintOrder)ini.GetInt(section, entry);
            break;

          case "Copies":
            printSettings.nCopies = ini.GetInt(section, entry, 1);
            break;

          case "PageOrientation":
            printSettings.nPageOrientation = (ITaskProc.EPageOrientation)ini.GetInt(section, entry, (int)ITaskProc.EPageOrientation.AsInDocument);
            break;

          case "DuplexMode":
            printSettings.nDuplexMode = (ITaskProc.EDuplexMode)ini.GetInt(section, entry, (int)ITaskProc.EDuplexMode.AsInPrinter);
            break;

          case "PaperSizeID":
            printSettings.nPaperSizeID = ini.GetInt(section, entry, (int)ITaskProc.EPaperSizeId.PageSizeBased);
            break;

          case "SourceTrayID":
            printSettings.nSourceTrayID = ini.GetInt(section, entry, (int)ITaskProc.ESourceTrayId.PageSizeBased);
            break;

          case "ResolutionID":
            printSettings.nResolutionID = ini.GetInt(section, entry, -999);
            break;

          case "AutoRotate":
            printSettings.nAutoRotate = (ITaskProc.EAutoRotation)ini.GetInt(section, entry, (int)ITaskProc.EAutoRotation.Clockwise);
            break;

          case "HorAlign":
            printSettings.nHorAlign = (ITaskProc.EHAlign)ini.GetInt(section, entry, 0);
            break;

          case "VerAlign":
            printSettings.nVerAlign = (ITaskProc.EVAlign)ini.GetInt(section, entry, 0);
            break;

          case "ScaleMode":
            printSettings.nScaleMode = (ITaskProc.EScaleMode)ini.GetInt(section, entry);
            break;

          case "ZoomLevel":
            printSettings.nZoomPercent = ini.GetInt(section, entry, 100);
            break;

          case "HorOffset":
            printSettings.nHorOffset = ini.GetInt(section, entry);
            break;

          case "VerOffset":
            printSettings.nVerOffset = ini.GetInt(section, entry);
            break;

          // new Print Settings params
          case "IgnoreHardMargins":
            printSettings.bIgnoreHardMargins = ini.GetBool(section, entry);
            break;

          case "PrintCutMarks":
            printSettings.bPrintCutMarks = ini.GetBool(section, entry);
            break;

          case "CutMarksOffset":
            printSettings.nCutMarksOffset = ini.GetInt(section, entry);
            break;

          case "Overprint":
            printSettings.bOverprint = ini.GetBool(section, entry);
            break;
          }
        }
      }

      // The collage sub-section is named after the item, for example "F_2.PagesCollage". It is
      // applied only when present and enabled, and the collage object is created when missing.
      if (ini.SectionExists($"{section}.PagesCollage")) {
        var pagesCollage = Tp_PagesCollage.FromIni(ini, $"{section}.PagesCollage");
        if (pagesCollage != null && pagesCollage.enabled) {
          if (printSettings.PagesCollage == null) {
            printSettings.PagesCollage = new ITaskProc.CPagesCollage();
          }
          pagesCollage.To_CPagesCollage(printSettings);
        }
      }
      // the engine lays out a booklet (bound on the left, the binding's default) on the sheets of the collage in booklet mode
      printSettings.bBookletMode = printSettings.nScaleMode == ITaskProc.EScaleMode.Booklet && Common.IsPagesCollageConfigured(printSettings);

      // The result is this item's own settings object, which the callers change further: trays,
      // collage and watermarks.
      return printSettings;
    }
  }
}
