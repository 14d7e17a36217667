/*
 * Prints a list of files as one job by first merging them into a single temporary PDF and then
 * printing that PDF. The task processor's CombineFilesList does the merge: it writes to the helper
 * folder, names the file after the print job and applies the requested page range. PrintFile then
 * prints the merged file with every page selected. The temporary file is deleted afterwards, and
 * per-item page counts are copied from the merge step.
 */
using System.Collections.Generic;
using GPInterfaceNET;
using Patagames.Pdf.Net;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
  class PDFiumHelperListAndCollage : CHelperBase
  {
    public PDFiumHelperListAndCollage(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
    {
      m_helperFolder = helperFolder;
    }

    public override void Dispose()
    {
    }

    public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
    {
      return RC.ToDoError;
    }

    public override RC PrintFiles(ref CombineAndPrintList_DataExchange dataExchange, CLoadingSettings ls)
    {

      LogMethodEntry();

      // Always initialize values
      dataExchange.nPrintedPages = 0;
      dataExchange.nPrintedFiles = 0;

      // One entry per list item, in list order, so index i in the loop further down matches
      // itemsList[i].
      List<Combine_DataExchange.InputFileInfo> saFilesList = new List<Combine_DataExchange.InputFileInfo>();

      foreach (CListItemData itemData in dataExchange.itemsList)
      {
        saFilesList.Add(new Combine_DataExchange.InputFileInfo() { filepath = itemData.sFilePath });
      }

      // The user's page range is applied during the merge, so the merged PDF holds only the
      // selected pages.
      Combine_DataExchange combineData_DE = new Combine_DataExchange()
      {
        helperID = EHelperID.PatagamesPdfium,
        saFilesList = saFilesList,
        SaveSettings = new CPDFSaveSettings()
        {
          sPageRange = dataExchange.PrintSettings.sPageRange,
          sOutFolder = this.m_helperFolder
        },
        mw = new MacrosWrapper() { outFileNameTemplate = dataExchange.sPrintJobName + ".pdf" },
        saPassword = dataExchange.saPasswords
      };

      RC rc = CTaskProc.taskProc.CombineFilesList(ref combineData_DE);

      if (rc != RC.NoError)
      {
        return rc;
      }

      // A merge that reports success but produced no output file is treated as a missing file.
      if (combineData_DE.saOutFilesList.IsNullOrEmpty())
      {
        return RC.ERROR_PRINTING_FILE_NOT_FOUND;
      }

      // Printing files individually
      for (int i = 0; i < dataExchange.itemsList.Count; i++)
      {
        // Page counts come from the merge step's per-input entries, and every item is marked as
        // succeeded once the merge works, before the merged file is actually printed.
        dataExchange.itemsList[i].nPrintedPages = combineData_DE.saFilesList[i].pages;
        dataExchange.itemsList[i].printRetcode = RC.NoError;
      }

      // Print temporary PDF
      string sPdf2Print = combineData_DE.saOutFilesList[0].m_sFileName;

      // The range is reset to "all" because the page selection was already made while merging;
      // applying it again would select pages of the merged file instead.
      Print_DataExchange printData_DE = new Print_DataExchange() 
      { 
        helperID = EHelperID.PatagamesPdfium,
        sFile = sPdf2Print,
        PrintSettings = new CPrintSettings(dataExchange.PrintSettings) { sPageRange = "all" }
      };

      // Watermarks are switched off for this print of the merged file.
      printData_DE.PrintSettings.PagesCollage.printInWatermarks = null;

      rc = CTaskProc.taskProc.PrintFile(ref printData_DE);

      // Delete temporary file
      FSExtensions.DeleteFile(sPdf2Print);

      // The temporary PDF is already deleted here whatever PrintFile returned, and rc is that
      // PrintFile result.
      return rc;
    } // PrintFiles()
  } // class PDFiumHelperListAndCollage
} // namespace CaldaZa
