/*
 * Drives Acrobat through its COM automation server and each document's JavaScript object to
 * convert, OCR, print, count pages of, combine and extract attachments from documents. Each public
 * operation first stores the loading settings. ProcessFile then checks that the one shared COM
 * server still answers, rebuilding it if not, opens the source as an AcrobatDocument, runs the
 * callback for that operation and closes the document. Most of the work is late-bound calls on the
 * JS object, such as SaveAs, print, getPrintParams and the dataobjects collection. Results come
 * back as RC codes, and every produced file is appended to the data exchange's output list as a
 * CFileData entry.
 */
using static CaldaZa.ITaskProc;
using Microsoft.CSharp.RuntimeBinder;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using Utils;

namespace CaldaZa {
  internal class AcrobatHelper : CPrintingBase {
    /// <summary>
    /// ProgID passed to Type.GetTypeFromProgID each time the server has to be created or
    /// re-created.
    /// </summary>
    const string m_sCOMServerID = "AcroExch.App";
    /// <summary>
    /// Late-bound Acrobat application object shared by every operation on this helper; null until
    /// the first operation creates it, and replaced whenever Ping finds it unresponsive.
    /// </summary>
    dynamic m_COMSrv;
    /// <summary>
    /// Registry of other helpers, assigned from outside this class; only OCRFile02 reads it, and a
    /// null value makes that path return kError.
    /// </summary>
    internal DIHelper m_cdiHelper;

    public AcrobatHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa) {
      InitHelperBase(GetType().Name, helperFolder, gs, pa);
    }

    /// <summary>
    /// Returns at once if no server was ever created. Otherwise closes all open documents before
    /// asking Acrobat to exit, then releases the COM reference; an exception from any of these
    /// steps is logged and not rethrown.
    /// </summary>
    public override void Dispose() {
      LogMethodEntry();
      if (m_COMSrv == null) {
        return;
      }
      try {
        m_COMSrv.CloseAllDocs();
        m_COMSrv.Exit();
        COMHelper.ReleaseCOMServer(ref m_COMSrv);
      } catch (Exception e) {
        LogException(e);
      }
    }

    /// <summary>
    /// Copies each attachment whose name passes the include/exclude masks into the output folder
    /// and records it in saExtractedFilesList. Failing to read dataobjects is treated as a document
    /// without attachments and still returns kNoError, while any exception in the copy loop returns
    /// kJSError, leaving already saved files in the list.
    /// </summary>
    private RC ExtractEmbeddedFilesInternal(AcrobatDocument acroDoc, Extract_DataExchange dataExchange) {
      LogMethodEntry();
      object jso;
      RC rc = acroDoc.GetJSObject(out jso);
      // Any result other than the zero value from GetJSObject is handed straight back to the
      // caller.
      if (rc != 0) {
        return rc;
      }
      object dataObjects;
      try {
        dataObjects = COMHelper.GetData(jso, "dataobjects");
      } catch (Exception e) {
        WarningLog("No Attached files found");
        LogException(e);
        return RC.kNoError;
      }
      try {
        foreach (object attFile in (IEnumerable)dataObjects) {
          string fileName = (string)COMHelper.GetData(attFile, "name");
          if (Common.CheckFileByMasks(fileName, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks)) {
            // openDataObject yields the attachment as its own document object; it is saved with
            // SaveAs and an empty conversion ID, then closed so it does not stay open in Acrobat.
            object dataObj = COMHelper.InvokeMethod(jso, "openDataObject", fileName);
            var name = FileTools.GetFileName(fileName);
            var ext = FileTools.GetFileExt(fileName);
            // An attachment name without an extension gets .pdf, so 'report' becomes 'report.pdf'
            // before the extracted-file naming rule is applied.
            if (string.IsNullOrEmpty(ext)) {
              ext = ".pdf";
            }
            string name1 = Common.СreateTheNameOfExtractedFile(dataExchange, name + ext);
            string sSaveAsFile = FileTools.CombinePath(dataExchange.sOutFolder, name1);
            // The path returned by CreateUnicueFileName, not the freshly combined one, is the one
            // saved to and recorded.
            sSaveAsFile = FileTools.CreateUnicueFileName(ref sSaveAsFile, false, 218);
            JSOSaveAs(dataObj, sSaveAsFile, "");
            COMHelper.InvokeMethod(dataObj, "closeDoc", true);
            // The timestamp is left as a default DateTime; the size is read back from the saved
            // file.
            dataExchange.saExtractedFilesList.Add(new CFileData(sSaveAsFile, FileTools.GetFileLength(sSaveAsFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
          }
        }
      } catch (Exception e) {
        LogException(e);
        return RC.kJSError;
      }
      return RC.kNoError;
    }

    /// <summary>
    /// Deletes every attachment of the document through removeDataObject. As in extraction, a
    /// missing dataobjects property counts as success; an exception while enumerating or removing
    /// returns kJSError, possibly after some attachments were already removed.
    /// </summary>
    private RC RemoveAttachments(AcrobatDocument acroDoc) {
      LogMethodEntry();
      object oJSObj;
      RC rc = acroDoc.GetJSObject(out oJSObj);
      if (rc != 0) {
        return rc;
      }
      object dataObjs;
      try {
        dataObjs = COMHelper.GetData(oJSObj, "dataobjects");
      } catch (Exception e) {
        WarningLog("No Attached files found");
        LogException(e);
        return RC.kNoError;
      }
      try {
        TraceLog("Attempt to enumerate attachments");
        // Names are gathered in one pass and removed in a second, so no removal happens while the
        // dataobjects collection is being enumerated.
        var doNames = new List<string>();
        foreach (object attFile in (IEnumerable)dataObjs) {
          string fileName = (string)COMHelper.GetData(attFile, "name");
          doNames.Add(fileName);
        }
        TraceLog("Attempt to remove " + doNames.Count.ToString() + " attachments");
        foreach (string name in doNames) {
          COMHelper.InvokeMethod(oJSObj, "removeDataObject", name);
        }
      } catch (Exception e) {
        LogException(e);
        return RC.kJSError;
      }
      return RC.kNoError;
    }

    /// <summary>
    /// loadingSettings must be stored before ProcessFile runs, because OpenFile and CreateFile hand
    /// it to each AcrobatDocument they construct.
    /// </summary>
    public override RC ExtractEmbeddedFiles(ref Extract_DataExchange dataExchange, CLoadingSettings ls) {
      loadingSettings = ls;
      return ProcessFile(dataExchange, (a, b) => ExtractEmbeddedFilesInternal((AcrobatDocument)a, (Extract_DataExchange)b));
    }

    /// <summary>
    /// A null server, or any exception from Hide, is treated as a dead server; the callers then
    /// build a new one.
    /// </summary>
    bool Ping(dynamic appServer) {
      if (appServer == null) {
        return false;
      }

      try {
        appServer.Hide();
      } catch (Exception e) {
        LogException(e);
        return false;
      }

      return true;
    }

    /// <summary>
    /// Instantiates the server from its ProgID and hides it. The two failure points give different
    /// codes: kAcrobatCnctFail when the type cannot be resolved or instantiated,
    /// kAcrobatVisibleFail when the new instance rejects Hide, in which case appServer is already
    /// assigned.
    /// </summary>
    RC CreateCOMServer(string sCOMServerID, ref dynamic appServer) {
      appServer = null;
      try {
        var progType = Type.GetTypeFromProgID(sCOMServerID, true);
        appServer = Activator.CreateInstance(progType);
      } catch (Exception e) {
        LogException(e);
        return RC.kAcrobatCnctFail;
      }
      try {
        appServer.Hide();
      } catch (Exception e) {
        LogException(e);
        return RC.kAcrobatVisibleFail;
      }

      return RC.kNoError;
    }

    /// <summary>
    /// Closes the document and clears the caller's reference, so a later CloseDoc on the same
    /// variable does nothing.
    /// </summary>
    public void CloseDoc(ref AcrobatDocument acroDoc) {
      acroDoc?.CloseDoc();
      acroDoc = null;
    }

    /// <summary>
    /// Returns the AcrobatDocument's own open result; only an exception during construction or
    /// opening becomes kOpenDocFail, which ProcessFile and CombineFilesList treat as a reason to
    /// let another helper try.
    /// </summary>
    RC OpenFile(string sFile, out AcrobatDocument acroDoc) {
      LogMethodEntry();
      acroDoc = null;
      try {
        acroDoc = new AcrobatDocument(globalSettings, loadingSettings);
        return acroDoc.OpenFile(sFile);
      } catch (Exception e) {
        LogException(e, sFile);
      }
      return RC.kOpenDocFail;
    }

    /// <summary>
    /// Creates an empty document that receives appended pages; exceptions map to kOpenDocFail as in
    /// OpenFile.
    /// </summary>
    RC CreateFile(out AcrobatDocument acroDoc) {
      acroDoc = null;
      try {
        acroDoc = new AcrobatDocument(globalSettings, loadingSettings);
        return acroDoc.CreateFile();
      } catch (Exception e) {
        LogException(e);
      }
      return RC.kOpenDocFail;
    }

    /// <summary>
    /// Lets Common reduce the document's page count by the requested range; nPages is written only
    /// when the count succeeded.
    /// </summary>
    RC CalculateTotalPagesQuantityInternal(AcrobatDocument acroDoc, GetInfo_DataExchange dataExchange) {
      int nDocPagesQuantity = 0;
      RC rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
      if (rc == RC.kNoError) {
        dataExchange.nPages = Common.CalculateTotalPagesQuantity(nDocPagesQuantity, dataExchange.sPageRange, 1, false);
      }
      return rc;
    }

    /// <summary>
    /// Converts the whole document with the JavaScript SaveAs, picking a conversion ID from the
    /// save-settings type: DOCX, XLSX and RTF get export IDs, PDF gets a preflight ID only for
    /// PDF/A, PDF/E or PDF/X and an empty ID otherwise, which is a plain save. Any other settings
    /// type returns kWrongProcID.
    /// </summary>
    RC ConvertFileInternalViaJS(AcrobatDocument acroDoc, Convert_DataExchange dataExchange) {
      LogMethodEntry();
      string ext = Common.GetFileExt(dataExchange.SaveSettings);
      if (ext == null) {
        return RC.kWrongFileType;
      }
      CSaveSettings saveSettings = (CSaveSettings)dataExchange.SaveSettings;
      PathGeneratorInfo pgInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile
        , dataExchange.sFile, ext, 0, saveSettings.sOutFolder);
      string sOutFile = null;
      // When GenerateFilePath returns false, the path it produced is still recorded with size zero
      // and the conversion reports success without touching Acrobat.
      if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile)) {
        dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
        return RC.kNoError;
      }
      InfoLog("sOutFile = " + sOutFile);
      string cnvId = null;
      var saveSettingsType = dataExchange.SaveSettings.GetType();
      if (saveSettingsType == typeof(CDOCXSaveSettings)) {
        cnvId = "com.adobe.acrobat.docx";
      } else if (saveSettingsType == typeof(CXLSXSaveSettings)) {
        cnvId = "com.adobe.acrobat.xlsx";
      } else if (saveSettingsType == typeof(CRTFSaveSettings)) {
        cnvId = "com.adobe.acrobat.rtf";
      } else if (saveSettingsType == typeof(CPDFSaveSettings)) {
        var pdfFormat = ((CPDFSaveSettings)saveSettings).pdfFormat;
        // These checks are not exclusive: if a format passes more than one, the later check wins,
        // so PDF/X overrides PDF/E, which overrides PDF/A.
        if (Utils.FileFormat.PDF.IsPDFA(pdfFormat)) {
          cnvId = "com.callas.preflight.pdfa";
        }
        if (Utils.FileFormat.PDF.IsPDFE(pdfFormat)) {
          cnvId = "com.callas.preflight.pdfe";
        }
        if (Utils.FileFormat.PDF.IsPDFX(pdfFormat)) {
          cnvId = "com.callas.preflight.pdfx";
        }
        // cnvId is still null when no check matched; it is set to empty so the plain-save branch
        // below is taken.
        if (string.IsNullOrEmpty(cnvId)) {
          cnvId = "";
        }
      } else {
        return RC.kWrongProcID;
      }
      RC rc;
      object jso;
      rc = acroDoc.GetJSObject(out jso);
      if (rc != 0) {
        return rc;
      }
      try {
        if (cnvId.IsNullOrEmpty()) {
          JSOSaveAs(jso, sOutFile, "");
        } else {
          JSOSaveAs(jso, sOutFile, cnvId);
        }
        // Success depends on the file being present after SaveAs, not only on SaveAs returning
        // without an exception.
        if (FileTools.IsFileExists(sOutFile)) {
          dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
          rc = RC.kNoError;
        } else {
          rc = RC.kFileNotCreated;
        }
      } catch (Exception e) {
        LogException(e, dataExchange.sFile);
        rc = RC.kFileNotCreated;
      }
      return rc;
    }

    /// <summary>
    /// Builds PDF output by copying pages into new or existing AcrobatDocuments, laid out by
    /// nMultipageMode: one or more files per source, one file for the adopted range, or one file
    /// shared by all sources. Only CPDFSaveSettings is accepted. Any other multipage mode leaves
    /// the switch without work and returns rc as it stands, which is kError unless attachment
    /// removal set it.
    /// </summary>
    RC ConvertFileInternalViaCOM(AcrobatDocument acroDoc, Convert_DataExchange dataExchange) {
      LogMethodEntry();
      if (dataExchange.SaveSettings.GetType() != typeof(CPDFSaveSettings)) {
        return RC.kWrongProcID;
      }
      string ext = Common.GetFileExt(dataExchange.SaveSettings);
      if (ext == null) {
        return RC.kWrongFileType;
      }
      RC rc = RC.kError;
      CPDFSaveSettings saveSettings = (CPDFSaveSettings)dataExchange.SaveSettings;
      // Any non-null attachment setting, whatever its value, strips all attachments from the
      // opened source; a failure there is only logged and conversion continues.
      if (saveSettings.whatToDoWithExistingAttachments != null) {
        rc = RemoveAttachments(acroDoc);
        if (rc != 0) {
          ErrorLog("Error in AcrobatHelper.RemoveAttachments()");
        }
      }

      var multipageMode = saveSettings.nMultipageMode;
      switch (multipageMode) {
        case EMultipageMode.OneFilePerDoc: {
          int nDocPagesQuantity = 0;
          rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
          if (rc != RC.kNoError) {
            return rc;
          }
          // The page list honors range, reverse order, range selection and SkipRepeatedPages,
          // which counts as false when the settings or the value are absent; a null list means
          // there is nothing to process.
          var pagesList = Common.GetPagesListFromRanges(nDocPagesQuantity, saveSettings.sPageRange, saveSettings.bReverseOrder, saveSettings.nPageRangeSelection, 1, (bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false), false);
          if (pagesList is null) {
            return RC.kProcessZeroPages;
          }

          switch (saveSettings.splitMode) {
            case ESplitMode.ByPages: {
              // Each step of splitStep pages becomes one output file. For pagesList [1,2,3,4,5]
              // and splitStep 2 the chunks are '1,2', '3,4' and '5', and each file name is
              // generated from its chunk's first page plus the total page count.
              for (int i = 0; i < pagesList.Count; i += saveSettings.splitStep) {
                rc = CreateFile(out var jsoOut);
                if (rc == RC.kNoError) {
                  PathGeneratorInfo pgInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, ext, pagesList[i], saveSettings.sOutFolder, pagesList.Count);
                  string sOutFile = null;
                  // A false return skips this chunk: its path is recorded with size zero and the
                  // loop moves on.
                  if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen)) {
                    rc = RC.kNoError;
                    dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
                  } else {
                    InfoLog("sOutFile = " + sOutFile);
                    string pages = "";
                    // The upper bound is the smaller of the chunk end and the list length, so the
                    // last chunk may be shorter than splitStep.
                    for (int j = i; j <= Math.Min(i + saveSettings.splitStep, pagesList.Count()) - 1; j++) {
                      if (!pages.Any()) {
                        pages = pagesList[j].ToString();
                      } else {
                        pages = pages + "," + pagesList[j].ToString();
                      }
                    }
                    // The temporary document is closed whether or not appending or saving failed;
                    // only a saved file is recorded, and rc keeps the result of the latest chunk.
                    rc = jsoOut.AppendPages(acroDoc, pages, saveSettings.bKeepBookmarks);
                    if (rc == RC.kNoError) {
                      rc = jsoOut.Save(sOutFile);
                    }
                    CloseDoc(ref jsoOut);
                    if (rc == RC.kNoError) {
                      dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
                    }
                  }
                }
              }
              break;
            }
            // Bookmark splitting and every other split mode are reported as not implemented by
            // this helper.
            case ESplitMode.ByBookmarks: {
              rc = RC.kProcIDNotImplementedByThisHelper;
              break;
            }
            default: {
              rc = RC.kProcIDNotImplementedByThisHelper;
              break;
            }
          }
          break;
        }
        case EMultipageMode.OneFilePerPageRange: {
          PathGeneratorInfo pgInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, ext, 0, saveSettings.sOutFolder);
          string sOutFile = null;
          if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen)) {
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
            return RC.kNoError;
          }
          InfoLog("sOutFile = " + sOutFile);
          // Only the exact string 'all' saves the source directly; any other range, even one
          // naming every page, copies pages into a new document.
          if ("all" == saveSettings.sPageRange) {
            rc = acroDoc.Save(sOutFile);
          } else {
            rc = CreateFile(out AcrobatDocument jsoOut);
            if (rc == RC.kNoError) {
              int nDocPagesQuantity = 0;
              rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
              if (rc == RC.kNoError) {
                // The range is adjusted to the real page count before AppendPages receives it.
                var sPageRangeAdopted = Common.GetAdoptedPageRange(saveSettings.sPageRange, nDocPagesQuantity, 1, (bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false));
                rc = jsoOut.AppendPages(acroDoc, sPageRangeAdopted, saveSettings.bKeepBookmarks);
                if (rc == RC.kNoError) {
                  rc = jsoOut.Save(sOutFile);
                }
                CloseDoc(ref jsoOut);
              }
            }
          }
          if (rc == RC.kNoError) {
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
          }
          break;
        }
        case EMultipageMode.OneFilePerAllDocs: {
          // The path is always generated with Overwrite so every source maps to the same output
          // name; the user's overwrite setting is applied just below instead.
          PathGeneratorInfo pgInfo = new PathGeneratorInfo(ExistingFileActions.Overwrite, dataExchange.sFile, ext, 0, saveSettings.sOutFolder);
          string sOutFile = null;
          if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile, Common.m_nMaxFilePathLen)) {
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
            return RC.kNoError;
          }
          InfoLog("sOutFile = " + sOutFile);
          // With Overwrite the previous output is deleted first, so this call starts a new file;
          // with any other setting an existing output is appended to.
          if (saveSettings.nOverwriteExistingFile == ExistingFileActions.Overwrite) {
            FileTools.RemoveFile(ref sOutFile);
          }
          // To append, the existing output is moved into the helper folder, opened there, given
          // the new pages, and saved back to the original path. The temporary copy is then
          // removed if the save succeeded, or moved back to the original path otherwise.
          if (FileTools.IsFileExists(sOutFile)) {
            string sTmpFile = FileTools.CombinePath(m_helperFolder, FileTools.GetFileNameExt(sOutFile));
            string sTmpFilepath = FileTools.CreateUnicueFileName(ref sTmpFile, false, 218);
            TraceLog("Directory.Exists('" + m_helperFolder + "') = " + Directory.Exists(m_helperFolder).ToString());
            TraceLog("FileTools.IsFileExists('" + sOutFile + "') = " + (FileTools.IsFileExists(sOutFile).ToString()));
            TraceLog("FileTools.IsFileExists('" + sTmpFilepath + "') = " + FileTools.IsFileExists(sTmpFilepath).ToString());
            TraceLog("Attempt to call FileTools.MoveFile('" + sOutFile + "', '" + sTmpFilepath + "')");
            // If this move fails nothing has been changed yet, and kFileNotCreated is returned.
            if (!FileTools.MoveFile(ref sOutFile, ref sTmpFilepath)) {
              ErrorLog("AcrobatHelper.ConvertFileInternalViaCOM() is unable to move file: '" + sOutFile + "' to '" + sTmpFilepath + "'.");
              return RC.kFileNotCreated;
            }
            rc = OpenFile(sTmpFilepath, out AcrobatDocument jsoOut);
            if (rc == RC.kNoError) {
              int nDocPagesQuantity = 0;
              rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
              if (rc == RC.kNoError) {
                var sPageRangeAdopted = Common.GetAdoptedPageRange(saveSettings.sPageRange, nDocPagesQuantity, 1, (bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false));
                rc = jsoOut.AppendPages(acroDoc, sPageRangeAdopted, saveSettings.bKeepBookmarks);
                if (rc == RC.kNoError) {
                  rc = jsoOut.Save(sOutFile);
                }
                CloseDoc(ref jsoOut);
              }
            }
            // On failure any partial output is deleted and the temporary copy is moved back, so
            // the previously accumulated file survives; if that move also fails only an error is
            // logged.
            if (rc == RC.kNoError) {
              FileTools.RemoveFile(ref sTmpFilepath);
            } else {
              FileTools.RemoveFile(ref sOutFile);
              if (!FileTools.MoveFile(ref sTmpFilepath, ref sOutFile)) {
                ErrorLog("AcrobatHelper.ConvertFileInternalViaCOM() is unable to move file: '" + sTmpFilepath + "' to '" + sOutFile + "'.");
              }
            }
          } else {
            // With no previous output, this source's pages go into a new document.
            rc = CreateFile(out AcrobatDocument jsoOut);
            if (rc == RC.kNoError) {
              int nDocPagesQuantity = 0;
              rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
              if (rc == RC.kNoError) {
                var sPageRangeAdopted = Common.GetAdoptedPageRange(saveSettings.sPageRange, nDocPagesQuantity, 1, (bool)(loadingSettings?.GetValue("SkipRepeatedPages") ?? false));
                rc = jsoOut.AppendPages(acroDoc, sPageRangeAdopted, saveSettings.bKeepBookmarks);
                if (rc == RC.kNoError) {
                  rc = jsoOut.Save(sOutFile);
                }
                CloseDoc(ref jsoOut);
              }
            }
          }
          if (rc == RC.kNoError) {
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
          }
          break;
        }
      }
      return rc;
    }

    /// <summary>
    /// Calls the JS object's SaveAs with the path and conversion ID; the third argument is
    /// Type.Missing so COM treats it as omitted.
    /// </summary>
    private void JSOSaveAs(object jso, string filepath, string cnvId) {
      COMHelper.InvokeMethod(jso, "SaveAs", filepath, cnvId, Type.Missing, true, false);
    }

    /// <summary>
    /// Clears earlier outputs, then routes by save-settings type: non-PDF targets go straight
    /// through the JS conversion, PDF targets through a DOCX round trip in OCRFile02.
    /// </summary>
    RC OCRFile(AcrobatDocument acroDoc, OCR_DataExchange dataExchange) {
      dataExchange.saOutFilesList.Clear();
      if (dataExchange.SaveSettings.GetType() != typeof(CPDFSaveSettings)) {
        return OCRFile01(ref acroDoc, ref dataExchange);
      } else {
        return OCRFile02(ref acroDoc, ref dataExchange);
      }
    }

    RC OCRFile01(ref AcrobatDocument acroDoc, ref OCR_DataExchange dataExchange) {
      // The OCR request is wrapped in a Convert_DataExchange so the JS conversion can run on it;
      // its output entries are copied back only when that conversion succeeded.
      Convert_DataExchange convDataExchange = new Convert_DataExchange(dataExchange);
      RC rc1 = ConvertFileInternalViaJS(acroDoc, convDataExchange);
      if (rc1 != RC.kNoError) {
        return rc1;
      }
      foreach (CFileData outFile in convDataExchange.saOutFilesList) {
        dataExchange.saOutFilesList.Add(outFile);
      }
      return rc1;
    }

    /// <summary>
    /// Exports the document to DOCX in the helper folder, then passes each produced file to the
    /// helper found in m_cdiHelper under the id stored as AcrobatWord2PDFHelperId, which converts
    /// it with the original OCR settings. Outputs are gathered first and copied into dataExchange
    /// only after every conversion succeeded; the first failure returns its code and nothing is
    /// added.
    /// </summary>
    RC OCRFile02(ref AcrobatDocument acroDoc, ref OCR_DataExchange dataExchange) {

      var convertHelperId = (EHelperID)(int)loadingSettings.GetValue("AcrobatWord2PDFHelperId");
      var convertHelper = m_cdiHelper?.GetHelper(convertHelperId);
      if (convertHelper is null) {
        return RC.kError;
      }

      // Intermediate DOCX settings: whole document, AsIs mode, written to the helper folder with
      // the CreateNewFile policy.
      Convert_DataExchange acrobatDataExchange = new Convert_DataExchange(dataExchange) {
        SaveSettings = new CDOCXSaveSettings() {
          sPageRange = "all",
          nMultipageMode = EMultipageMode.AsIs,
          sOutFolder = m_helperFolder,
          nOverwriteExistingFile = ExistingFileActions.CreateNewFile,
        }
      };
      RC rc1 = ConvertFileInternalViaJS(acroDoc, acrobatDataExchange);
      if (rc1 != RC.kNoError) {
        return rc1;
      }

      var wordOutFilesList = new List<CFileData>();
      foreach (CFileData outFile in acrobatDataExchange.saOutFilesList) {
        //convert file with Word
        Convert_DataExchange wordDataExchange = new Convert_DataExchange(dataExchange) {
          sFile = outFile.m_sFileName,
          helperID = convertHelperId,
        };
        rc1 = convertHelper.ConvertFile(ref wordDataExchange, loadingSettings);
        if (rc1 != RC.kNoError) {
          return rc1;
        }
        foreach (CFileData outWordFile in wordDataExchange.saOutFilesList) {
          wordOutFilesList.Add(new CFileData(outWordFile));
        }
      }
      foreach (CFileData outWordFile in wordOutFilesList) {
        dataExchange.saOutFilesList.Add(new CFileData(outWordFile));
      }
      return rc1;
    }

    /// <summary>
    /// Prints the adopted range through Acrobat's JavaScript print API. After checking copies and
    /// range it draws text watermarks and fetches a PrintParams object. It then sets printer,
    /// silent interaction, scaling, image printing, flag bits, duplex and color profile, and issues
    /// one print call per range when collated or one per page and copy when not. nPrintedPages
    /// receives the number of successful print calls.
    /// </summary>
    private RC PrintFileInternal(AcrobatDocument acroDoc, Print_DataExchange dataExchange) {
      LogMethodEntry();
      // A copy count below one is rejected before anything is printed.
      if (dataExchange.PrintSettings.nCopies < 1) {
        ErrorLog("PrintFileInternal() failed: m_nCopiesToPrint = " + dataExchange.PrintSettings.nCopies.ToString());
        return RC.kWrongParam;
      }
      m_PRN_nProcessedPagesCounter = 0;
      dataExchange.nPrintedPages = 0;

      int nDocPagesQuantity = 0;
      object printParams;
      RC rc = acroDoc.GetPagesQuantity(ref nDocPagesQuantity);
      if (rc != RC.kNoError) {
        return rc;
      }
      // loadingSettings is dereferenced directly here, so printing needs a non-null settings
      // object holding a boolean under SkipRepeatedPages.
      var sPageRangeAdopted = Common.GetAdoptedPageRange(dataExchange.PrintSettings.sPageRange, nDocPagesQuantity, 1, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
      var rc1 = new RangesCollection();
      rc1.Add(sPageRangeAdopted);
      int nRangesQuantity = rc1.GetItemsQuantity();
      // An adopted range that yields no ranges returns kWrongPageRangeSyntax.
      if (nRangesQuantity < 1) {
        return RC.kWrongPageRangeSyntax;
      }
      object jso;
      try {
        acroDoc.GetJSObject(out jso);
        // Only CTextOnPageWatermark entries are drawn; other watermark types in the list are
        // passed over.
        if (dataExchange.PrintSettings.printInWatermarks != null) {
          foreach (var pPW in dataExchange.PrintSettings.printInWatermarks) {
            if (pPW.GetType() == typeof(CTextOnPageWatermark)) {
              acroDoc.DrawTextWatermark((CTextOnPageWatermark)pPW, dataExchange.mw, dataExchange.PrintSettings.nPageRangeSelection, sPageRangeAdopted);
            }
          }
        }
        // Retrieve PrintParams Object
        printParams = COMHelper.InvokeMethod(jso, "getPrintParams");
      } catch (Exception e) {
        ErrorLog("Attempt to get access to PrintParams object failed!");
        LogException(e, null);
        return RC.kPrinterCnctFail;
      }

      try {
        COMHelper.SetData(printParams, "printerName", dataExchange.PrintSettings.sPrinterName);
        // interactive gets the silent interaction-level constant read from printParams itself.
        var printerNameConstants = COMHelper.GetCompoundData(printParams, "constants", "interactionLevel", "silent");
        COMHelper.SetData(printParams, "interactive", printerNameConstants);

        int nPageHandling = 1; //pageHandling, page handling value: normal=1, shrink=3, fit=2, booklet=7
        // Scale modes not listed here leave nPageHandling at 1.
        switch (dataExchange.PrintSettings.nScaleMode) {
          case EScaleMode.AsIs:
            nPageHandling = 1;
            break;
          case EScaleMode.Shrink:
            nPageHandling = 3;
            break;
          case EScaleMode.Fit:
            nPageHandling = 2;
            break;
          case EScaleMode.Booklet:
            nPageHandling = 7;
            break;
        }
        COMHelper.SetData(printParams, "pageHandling", nPageHandling);
        InfoLog("dataExchange.PrintSettings.bPrintAsImage = " + dataExchange.PrintSettings.bPrintAsImage.ToString());
        if (dataExchange.PrintSettings.bPrintAsImage) {
          COMHelper.SetData(printParams, "printAsImage", true);
          // The image DPI is derived from the selected resolution ID for this printer.
          int bitmapDPI = ResolutionID2DPI(dataExchange.PrintSettings.sPrinterName, (EPrinterResolution)dataExchange.PrintSettings.nResolutionID);
          InfoLog("bitmapDPI = " + bitmapDPI.ToString());
          COMHelper.SetData(printParams, "bitmapDPI", bitmapDPI);
        } else {
          COMHelper.SetData(printParams, "printAsImage", false);
        }

        // Retrieve flag constants, retrieve the current flag value, set the bit flag for the suppress flag
        // for centering, and reset the flag
        var flagValsConst = COMHelper.GetCompoundData(printParams, "constants", "flagValues");
        // flags comes back as a double, hence the double-to-int cast before the bit work; each
        // block rereads flags so earlier changes are kept. For flags 6 and mask 2, clearing gives
        // 6 & ~2 = 4 and setting gives 6 | 2 = 6.
        int lFlags = (int)(double)COMHelper.GetData(printParams, "flags");
        int lMask = (int)(double)COMHelper.GetData(flagValsConst, "suppressCenter");
        if (dataExchange.PrintSettings.nHorAlign == EHAlign.Center && dataExchange.PrintSettings.nVerAlign == EVAlign.Center) {
          // When both alignments are Center, the suppressCenter bit is cleared and centering is left
          // on. Any other alignment sets the bit.
          COMHelper.SetData(printParams, "flags", (double)(lFlags & ~lMask));
        } else {
          COMHelper.SetData(printParams, "flags", (double)(lFlags | lMask));
        }

        // Retrieve flag constants, retrieve the current flag value, set the bit flag for the suppress flag
        // for rotation, and reset the flag
        lFlags = (int)(double)COMHelper.GetData(printParams, "flags");
        lMask = (int)(double)COMHelper.GetData(flagValsConst, "suppressRotate");
        // Any rotation mode other than None clears suppressRotate and enables nUpAutoRotate; None
        // does the opposite.
        if (dataExchange.PrintSettings.nAutoRotate != EAutoRotation.None) {
          COMHelper.SetData(printParams, "flags", (double)(lFlags & ~lMask));
          COMHelper.SetData(printParams, "nUpAutoRotate", true);
        } else {
          COMHelper.SetData(printParams, "flags", (double)(lFlags | lMask));
          COMHelper.SetData(printParams, "nUpAutoRotate", false);
        }

        // Retrieve flag constants, retrieve the current flag value, set the bit flag for the setPageSize flag for
        // for paper on printer, and reset the flag
        lFlags = (int)(double)COMHelper.GetData(printParams, "flags");
        lMask = (int)(double)COMHelper.GetData(flagValsConst, "setPageSize");
        // A source tray ID of -2 sets setPageSize; any other ID clears it.
        if (-2 == dataExchange.PrintSettings.nSourceTrayID) {
          COMHelper.SetData(printParams, "flags", (double)(lFlags | lMask));
        } else {
          COMHelper.SetData(printParams, "flags", (double)(lFlags & ~lMask));
        }

        // Retrieve flag constants, retrieve the current flag value, set the bit flag for the applyOverPrint flag
        // for overprinting, and reset the flag
        lFlags = (int)(double)COMHelper.GetData(printParams, "flags");
        lMask = (int)(double)COMHelper.GetData(flagValsConst, "applyOverPrint");
        if (dataExchange.PrintSettings.bOverprint) {
          COMHelper.SetData(printParams, "flags", (double)(lFlags | lMask));
        } else {
          COMHelper.SetData(printParams, "flags", (double)(lFlags & ~lMask));
        }

        // Duplex modes other than these three leave DuplexType unchanged.
        switch (dataExchange.PrintSettings.nDuplexMode) {
          case EDuplexMode.Simplex: COMHelper.SetData(printParams, "DuplexType", 1); break;
          case EDuplexMode.Vertical: COMHelper.SetData(printParams, "DuplexType", 2); break;
          case EDuplexMode.Horizontal: COMHelper.SetData(printParams, "DuplexType", 3); break;
        }
      } catch (Exception e) {
        ErrorLog("Attempt to change PrintParams variables failed!");
        LogException(e, null);
        return RC.kPrinterCnctFail;
      }
      try {
        // A profile is applied only when its name exactly matches one Acrobat reports; an unknown
        // profile or an empty profile list is logged as an error, but printing still goes ahead.
        if (!string.IsNullOrEmpty(dataExchange.PrintSettings.sPrintingColorProfile)) {
          object colorProfArray = COMHelper.GetCompoundData(jso, "app", "printColorProfiles");
          if (colorProfArray is object[] profCol && profCol.Length > 0) {
            var items = new List<string>();
            foreach (var obj in profCol) {
              items.Add(obj.ToString());
            }
            if (items.Contains(dataExchange.PrintSettings.sPrintingColorProfile)) {
              COMHelper.SetData(printParams, "colorProfile", dataExchange.PrintSettings.sPrintingColorProfile);
            } else {
              ErrorLog("This color profile is not found: " + dataExchange.PrintSettings.sPrintingColorProfile);
            }
          } else {
            ErrorLog("No color profiles are found.");
          }
        }
      } catch (Exception e) {
        ErrorLog("Attempt to change colorProfile value in PrintParams failed!");
        LogException(e, null);
        return RC.kPrinterCnctFail;
      }

      /////////////////////////////////////////////////////////////////////
      // Set Collate PrintParams
      if (dataExchange.PrintSettings.nCollate != ECollationMode.Uncollated) {
        // Collated, call Print method once
        COMHelper.SetData(printParams, "NumCopies", dataExchange.PrintSettings.nCopies);
        // Collated: each range is printed once with NumCopies carrying the full copy count, so the
        // counter grows by one per range.
        for (int i = 0; i < nRangesQuantity; i++) {
          rc = DoPrint(printParams, jso, rc1.GeItem(i));
          if (rc != RC.kNoError) {
            return rc;
          }
        }
        dataExchange.nPrintedPages = m_PRN_nProcessedPagesCounter;
        return RC.kNoError;
      }
      // UnCollated, set tCopies to 1 and call this number of times print method for each page individually
      COMHelper.SetData(printParams, "NumCopies", 1);
      //for all ranges
      for (int i = 0; i < nRangesQuantity; i++) {
        // Each range is clamped to the document: with 4 pages, a range 0-10 prints pages 1 to 4.
        // With nCopies 2, range 2-3 produces print calls for pages 2, 2, 3, 3, each with NumCopies
        // 1.
        var r = rc1.GeItem(i);
        int nFirst = Math.Max(r.m_nFirst, 1); //to be sure in JavaScript "print" method parameters
        int nLast = Math.Min(r.m_nLast, nDocPagesQuantity);
        for (int j = nFirst; j <= nLast; j++) {
          //number of copies for eack page
          for (int k = 1; k <= dataExchange.PrintSettings.nCopies / 1; k++) {
            rc = DoPrint(printParams, jso, new Range(j, j));
            if (rc != RC.kNoError) {
              return rc;
            }
          }
        }
      }
      dataExchange.nPrintedPages = m_PRN_nProcessedPagesCounter;
      return RC.kNoError;
    }

    /// <summary>
    /// Converts the one-based range to printParams' zero-based firstPage and lastPage, so pages 3-5
    /// become 2 and 4, prints, and counts the call in m_PRN_nProcessedPagesCounter. A COM exception
    /// returns kPrinterCnctFail, which makes the caller stop its remaining print calls.
    /// </summary>
    RC DoPrint(object printParams, object jsObj, Range range) {
      LogMethodEntry();
      try {
        COMHelper.SetData(printParams, "firstPage", range.m_nFirst - 1);
        COMHelper.SetData(printParams, "lastPage", range.m_nLast - 1);
        COMHelper.InvokeMethod(jsObj, "print", printParams);
        m_PRN_nProcessedPagesCounter++;
      } catch (Exception e) {
        LogException(e);
        return RC.kPrinterCnctFail;
      }
      return RC.kNoError;
    }

    /// <summary>
    /// Shared driver for the single-document operations: revives the server when Ping fails, opens
    /// sFile, runs fpf on the document and closes it, logging a close failure instead of replacing
    /// fpf's result. bCanTryAnotherHelper becomes true when the server cannot be created, and on an
    /// open failure only for kOpenDocFail.
    /// </summary>
    RC ProcessFile(CDataExchange dataExchange, Func<object, CDataExchange, RC> fpf) {
      if (!Ping(m_COMSrv)) {
        var rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
        if (rc != RC.kNoError) {
          dataExchange.bCanTryAnotherHelper = true;
          return rc;
        }
      }
      var rc1 = OpenFile(dataExchange.sFile, out AcrobatDocument acroDoc);
      if (rc1 != RC.kNoError) {
        dataExchange.bCanTryAnotherHelper = rc1 == RC.kOpenDocFail;
        return rc1;
      }
      var rc2 = fpf(acroDoc, dataExchange);
      try {
        CloseDoc(ref acroDoc);
      } catch (Exception e) {
        LogException(e);
      }
      return rc2;
    }

    /// <summary>
    /// Conversion requests take the page-copying COM path; within this class
    /// ConvertFileInternalViaJS is reached only through OCR.
    /// </summary>
    public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls) {
      loadingSettings = ls;
      return ProcessFile(dataExchange, (a, b) => ConvertFileInternalViaCOM((AcrobatDocument)a, (Convert_DataExchange)b));
    }

    public override RC OCRFile(OCR_DataExchange dataExchange, CLoadingSettings ls) {
      loadingSettings = ls;
      return ProcessFile(dataExchange, (a, b) => OCRFile((AcrobatDocument)a, (OCR_DataExchange)b));
    }

    public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls) {
      loadingSettings = ls;
      return ProcessFile(dataExchange, (a, b) => PrintFileInternal((AcrobatDocument)a, (Print_DataExchange)b));
    }

    public override RC CalculateTotalPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls) {
      loadingSettings = ls;
      return ProcessFile(dataExchange, (a, b) => CalculateTotalPagesQuantityInternal((AcrobatDocument)a, (GetInfo_DataExchange)b));
    }

    /// <summary>
    /// Describes, per procedure, the external app, source types, destination types and info modes
    /// this helper offers. The document-info, convert, print, print-as-image and tray-by-paper-size
    /// cases fill identical lists and, when checkInstalledApps is set, return kAppNotInstalled
    /// unless the Acrobat202 entry exists with Installed status.
    /// </summary>
    public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls) {
      switch (dataExchange.procedureID) {
        case EProcID.GetDocInfo:
          dataExchange.externalAppsIDs = new List<EAppID>(1) { EAppID.Acrobat };
          if (dataExchange.checkInstalledApps) {
            var appInfo202 = appInfo.GetAppInfo(AppId.Acrobat202);
            if (appInfo202 is null || appInfo202.status != AppStatus.Installed) { return RC.kAppNotInstalled; }
          }
          dataExchange.srcFilesList = new List<EFileType>(8) {
               EFileType.Pdf,
               EFileType.Tiff,
               EFileType.Bmp,
               EFileType.Jpeg,
               EFileType.Png,
               EFileType.Gif,
               EFileType.Rtf,
               EFileType.Text
            };
          dataExchange.dstFilesList = new List<EFileType>(1) { EFileType.Pdf };
          dataExchange.getInfoMode = new List<EGetInfoMode>(1) { EGetInfoMode.GetPages };
          return RC.kNoError;
        case EProcID.ConvertFile:
          dataExchange.externalAppsIDs = new List<EAppID>(1) { EAppID.Acrobat };
          if (dataExchange.checkInstalledApps) {
            var appInfo202 = appInfo.GetAppInfo(AppId.Acrobat202);
            if (appInfo202 is null || appInfo202.status != AppStatus.Installed) { return RC.kAppNotInstalled; }
          }
          dataExchange.srcFilesList = new List<EFileType>(8) {
               EFileType.Pdf,
               EFileType.Tiff,
               EFileType.Bmp,
               EFileType.Jpeg,
               EFileType.Png,
               EFileType.Gif,
               EFileType.Rtf,
               EFileType.Text
            };
          dataExchange.dstFilesList = new List<EFileType>(1) { EFileType.Pdf };
          dataExchange.getInfoMode = new List<EGetInfoMode>(1) { EGetInfoMode.GetPages };
          return RC.kNoError;
        case EProcID.Print:
          dataExchange.externalAppsIDs = new List<EAppID>(1) { EAppID.Acrobat };
          if (dataExchange.checkInstalledApps) {
            var appInfo202 = appInfo.GetAppInfo(AppId.Acrobat202);
            if (appInfo202 is null || appInfo202.status != AppStatus.Installed) { return RC.kAppNotInstalled; }
          }
          dataExchange.srcFilesList = new List<EFileType>(8) {
               EFileType.Pdf,
               EFileType.Tiff,
               EFileType.Bmp,
               EFileType.Jpeg,
               EFileType.Png,
               EFileType.Gif,
               EFileType.Rtf,
               EFileType.Text
            };
          dataExchange.dstFilesList = new List<EFileType>(1) { EFileType.Pdf };
          dataExchange.getInfoMode = new List<EGetInfoMode>(1) { EGetInfoMode.GetPages };
          return RC.kNoError;
        case EProcID.PrintAsImage:
        case EProcID.PrintSelectSrcTrayByPaperSize:
          dataExchange.externalAppsIDs = new List<EAppID>(1) { EAppID.Acrobat };
          if (dataExchange.checkInstalledApps) {
            var appInfo202 = appInfo.GetAppInfo(AppId.Acrobat202);
            if (appInfo202 is null || appInfo202.status != AppStatus.Installed) { return RC.kAppNotInstalled; }
          }
          dataExchange.srcFilesList = new List<EFileType>(8) {
               EFileType.Pdf,
               EFileType.Tiff,
               EFileType.Bmp,
               EFileType.Jpeg,
               EFileType.Png,
               EFileType.Gif,
               EFileType.Rtf,
               EFileType.Text
            };
          dataExchange.dstFilesList = new List<EFileType>(1) { EFileType.Pdf };
          dataExchange.getInfoMode = new List<EGetInfoMode>(1) { EGetInfoMode.GetPages };
          return RC.kNoError;
        // Combining lists only PDF in and out, sets no external app and does not check
        // installation.
        case EProcID.CombineList:
          dataExchange.srcFilesList = new List<EFileType> { EFileType.Pdf };
          dataExchange.dstFilesList = new List<EFileType> { EFileType.Pdf };
          return RC.kNoError;
        // Extraction, OCR and copying, like any unlisted procedure, are reported as not
        // implemented here.
        case EProcID.ExtractEmbeddedFiles: return RC.kProcIDNotImplementedByThisHelper;
        case EProcID.OCR: return RC.kProcIDNotImplementedByThisHelper;
        case EProcID.CopyFile: return RC.kProcIDNotImplementedByThisHelper;
        default: return RC.kProcIDNotImplementedByThisHelper;
      }
    }

    /// <summary>
    /// Opens an empty document only to reach the JS app object, copies each name from
    /// app.printColorProfiles into profList and closes the document. A server creation failure
    /// returns its code without setting bCanTryAnotherHelper.
    /// </summary>
    public override RC GetPrintProfilesList(PrintProfilesList_DataExchange dataExchange, CLoadingSettings ls) {
      LogMethodEntry();
      loadingSettings = ls;
      object jso = null;
      // profList is reset before any early return, so callers get an empty list rather than an
      // earlier one on failure.
      dataExchange.profList = new List<string>();
      if (!Ping(m_COMSrv)) {
        var rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
        if (rc != RC.kNoError) {
          return rc;
        }
      }
      var rc1 = CreateFile(out AcrobatDocument acroDoc);
      if (rc1 != RC.kNoError) {
        return rc1;
      }
      rc1 = acroDoc.GetJSObject(out jso);
      if (rc1 != RC.kNoError) {
        return rc1;
      }
      foreach (string prof in (object[])COMHelper.GetCompoundData(jso, "app", "printColorProfiles")) {
        dataExchange.profList.Add(prof);
      }
      try {
        CloseDoc(ref acroDoc);
      } catch (Exception e) {
        LogException(e);
      }
      return rc1;
    }

    /// <summary>
    /// Appends the adopted range of every listed file, in list order, into one new PDF and saves it
    /// under a path generated from sFile. Progress goes through grain and page callbacks, either of
    /// which can cancel with kCanceledByUser. An exception anywhere in the combining step is logged
    /// and becomes kFileNotCreated.
    /// </summary>
    public override RC CombineFilesList(ref Combine_DataExchange dataExchange, CLoadingSettings ls) {
      LogMethodEntry();
      // A null or empty file list is rejected before the server is touched.
      if (dataExchange.saFilesList is null || !dataExchange.saFilesList.Any()) {
        return RC.kWrongParam;
      }
      loadingSettings = ls;
      RC rc = RC.kError;
      if (!Ping(m_COMSrv)) {
        rc = CreateCOMServer(m_sCOMServerID, ref m_COMSrv);
        if (rc != RC.kNoError) {
          dataExchange.bCanTryAnotherHelper = true;
          return rc;
        }
      }

      if (dataExchange.SaveSettings.GetType() != typeof(CPDFSaveSettings)) {
        return RC.kWrongProcID;
      }

      m_cbData = new CDataCallback();
      int nFilesQuantity = dataExchange.saFilesList.Count();
      // Each file is a progress grain of equal weight, e.g. 4 files give a duration of 0.25 each.
      decimal duration = 1M / nFilesQuantity;
      // Math.Round rounds halves to even by default: 250 files give 2.5, rounded to 2; up to 149
      // files give 1, e.g. 50 files give 0.5, raised to 1 by Math.Max.
      int nPageCallbackCounter = (int)Math.Round(Math.Max(1, dataExchange.saFilesList.Count() / 100.0));
      for (int i = 0; i <= nFilesQuantity; i++) {
        m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.CombineList, duration = duration });
      }
      if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, dataExchange.saFilesList.Count())) {
        return RC.kCanceledByUser;
      }

      CPDFSaveSettings saveSettings = (CPDFSaveSettings)dataExchange.SaveSettings;
      try {
        rc = CreateFile(out AcrobatDocument jsoOut);
        if (rc != RC.kNoError) {
          return rc;
        }
        // The loop also stops once rc is not kNoError, so a failed page append ends combining and
        // the output is closed without being saved.
        for (int i = 0; i < dataExchange.saFilesList.Count() && rc == RC.kNoError; i++) {
          if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, nPageCallbackCounter)) {
            return RC.kCanceledByUser;
          }
          string sFile = dataExchange.saFilesList[i]?.filepath?.Trim("\"", true, System.StringComparison.OrdinalIgnoreCase);
          TraceLog("sFile = " + sFile);
          // An unreadable source ends the whole combine at once with its open code.
          rc = OpenFile(sFile, out AcrobatDocument jsoIn);
          if (rc != RC.kNoError) {
            dataExchange.bCanTryAnotherHelper = rc == RC.kOpenDocFail;
            return rc;
          }
          int nDocPagesQuantity = 0;
          rc = jsoIn.GetPagesQuantity(ref nDocPagesQuantity);
          if (rc == RC.kNoError) {
            // With a null loadingSettings the null-conditional yields a null object whose cast to
            // bool throws, which the outer catch turns into kFileNotCreated.
            var sPageRangeAdopted = Common.GetAdoptedPageRange(saveSettings.sPageRange, nDocPagesQuantity, 1, (bool)loadingSettings?.GetValue("SkipRepeatedPages"));
            rc = jsoOut.AppendPages(jsoIn, sPageRangeAdopted, saveSettings.bKeepBookmarks);
          }
          try {
            CloseDoc(ref jsoIn);
          } catch (Exception e) {
            LogException(e);
          }
        }
        if (rc == RC.kNoError) {
          string ext = Common.GetFileExt(dataExchange.SaveSettings);
          PathGeneratorInfo pgInfo = new PathGeneratorInfo(saveSettings.nOverwriteExistingFile, dataExchange.sFile, ext,  0, saveSettings.sOutFolder);
          string sOutFile = null;
          // A false return records the generated path with size zero and reports success without
          // saving the combined document.
          if (Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref sOutFile)) {
            InfoLog("sOutFile = " + sOutFile);
            rc = jsoOut.Save(sOutFile);
            if (rc == RC.kNoError) {
              dataExchange.saOutFilesList.Add(new CFileData(sOutFile, FileTools.GetFileLength(sOutFile), new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
            }
          } else {
            dataExchange.saOutFilesList.Add(new CFileData(sOutFile, 0L, new DateTime(), dataExchange.mw.Clone(), 0, default, -1));
            rc = RC.kNoError;
          }
        }
        try {
          CloseDoc(ref jsoOut);
        } catch (Exception e) {
          LogException(e);
        }
        return rc;
      } catch (Exception e) {
        LogException(e);
      }
      return RC.kFileNotCreated;
    }
  }
}
