/*
 * Dispatches document-processing requests (page and color counting, metadata, conversion,
 * printing, OCR, signing, mail and file-transfer operations) to helper objects chosen by
 * ITaskProc.EHelperID. GetHelper builds each helper on first request and caches it for the
 * lifetime of this object. Every helper gets the same temp folder, the global settings and one
 * shared CPrintersAbilities instance, and helpers that render through PDF also get the cached
 * PatagamesPdfium helper. Most public entry points validate their exchange object, run the helper
 * while dataExchange.sFile may be swapped by a SrcFileKeeper, then restore the caller's path and
 * empty the temp folder. Dispose releases every cached helper and deletes that folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace CaldaZa
{
    /// <summary>
    /// Owns every helper it creates and the printer-abilities object, so callers must Dispose it to
    /// release them and delete the temp folder. After Dispose, a call to GetHelper starts a fresh
    /// cache that only another Dispose releases.
    /// </summary>
    public class DIHelper: IDisposable
	{
        /// <summary>
        /// Cached temp folder path shared by all helpers. The first GetHelperFolder call fills it
        /// and it is never recomputed, not even by Dispose, so a later change to
        /// m_gs.m_sTempFolderPath does not move the folder.
        /// </summary>
        private string m_sHelperFolder0;
        /// <summary>
        /// Created on first use by GetAppInfo. Only GetHelperInfo reads it, so its state is shared
        /// across all GetHelperInfo calls on this object.
        /// </summary>
        private Utils.AppsInfo m_AppInfo0;
        /// <summary>
        /// Created on first use by GetFileInfo(). It serves all file-type detection: by extension,
        /// by signature, and for metadata and document-id lookups.
        /// </summary>
        private Utils.FilesInfo m_FileInfo0;
        /// <summary>
        /// Created on first use from m_gs and the helper folder, then handed to every helper. It is
        /// used for paper-sheet counts and for ReleaseSession when a new print session starts.
        /// Dispose disposes it and sets it to null.
        /// </summary>
        private CPrintersAbilities m_PrintersAbilities;

        /// <summary>
        /// Helper cache, one instance per id. It can hold null values: TesseractOCR and ABCPDF
        /// store null when their settings flags are off. A disabled helper therefore stays null for
        /// this object's lifetime, even if the flag changes later.
        /// </summary>
        private Dictionary<ITaskProc.EHelperID, CHelperBase> m_HelpersDict;
        /// <summary>
        /// Global settings. The field is public and can be replaced, but the constructor always
        /// leaves it non-null. Each helper is given the settings object current when the helper is
        /// built, so reassigning this field afterwards does not change the object that existing
        /// helpers hold.
        /// </summary>
        public ITaskProc.CGlobalSettings m_gs;
        public Func<ITaskProc.EHelperID, string, ITaskProc.CGlobalSettings, CPrintersAbilities, CHelperBase> m_AddNGHelper;

        /// <summary>
        /// Uses the configured m_sTempFolderPath as the root when it is set, and otherwise the
        /// system temp path. FileTools.GetProcessableFolder then derives the working folder from
        /// that root and sHelperID. The null test on m_gs only matters if the public field was set
        /// to null after construction.
        /// </summary>
        private string GetTempFolderPath(string sHelperID)
        {
            string sRoot = null;
            if (m_gs == null || string.IsNullOrEmpty(m_gs.m_sTempFolderPath))
                sRoot = System.IO.Path.GetTempPath();
            else
                sRoot = m_gs.m_sTempFolderPath;

            return FileTools.GetProcessableFolder(sRoot, sHelperID);
        }

        private Utils.RC GetFileTypeByExt(ref ITaskProc.GetInfo_DataExchange dataExchange)
        {
            Utils.RC rc;
            // Passing false detects the type from the file name alone. The result goes straight
            // into dataExchange.nFileType, and GetDocInfo keeps the returned code as its rc.
            rc = GetFileInfo().GetFileType(dataExchange.sFile, ref dataExchange.nFileType, false);
            if (Utils.RC.Success != rc)
            {
                // A failure is logged with its description and still returned to GetDocInfo.
                // GetDocInfo does not stop on it, so a later step can overwrite it.
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileTypeByExt() error: '" + (rc.GetDescription()) + "'.");
                return rc;
            }

            return rc;
        }

        private Utils.RC GetFileTypeBySignature(ref ITaskProc.GetInfo_DataExchange dataExchange)
        {
            Utils.RC rc;
            // Passing true asks FilesInfo to detect the type from the file signature rather than
            // the name. The result is written into the same nFileType field as the extension-based
            // variant.
            rc = GetFileInfo().GetFileType(dataExchange.sFile, ref dataExchange.nFileType, true);
            if (Utils.RC.Success != rc)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileTypeBySignature() error: '" + (rc.GetDescription()) + "'.");
                return rc;
            }

            return rc;
        }

        private string GetHelperFolder()
        {
            // Computed once, under the fixed id "CaldaZa". ClearHelperFolder, Dispose, every
            // SrcFileKeeper and every helper then share this single folder.
            if (m_sHelperFolder0.IsNullOrEmpty())
                m_sHelperFolder0 = GetTempFolderPath("CaldaZa"); // don't localize it.

            return m_sHelperFolder0;
        }

        private CPrintersAbilities GetPrintersAbilities()
        {
            // Built lazily so the printer data is created only when a helper or a sheet count
            // needs it. It is built with the same helper folder that the helpers receive.
            if (m_PrintersAbilities == null)
                m_PrintersAbilities = new CPrintersAbilities(m_gs, GetHelperFolder());

            return m_PrintersAbilities;
        }

        /// <summary>
        /// Returns the cached helper for id, or builds, caches and returns it. Several branches
        /// call GetHelper again for PatagamesPdfium, so all those helpers share one PDFium
        /// instance. The PatagamesPdfium branch itself does not recurse, so the recursion never
        /// goes deeper than one level.
        /// </summary>
        public CHelperBase GetHelper(ITaskProc.EHelperID id)
        {
            // Created lazily here, and created again after Dispose has set the dictionary to null.
            if (m_HelpersDict == null)
                m_HelpersDict = new Dictionary<ITaskProc.EHelperID, CHelperBase>();

            // Testing ContainsKey rather than the stored value means a cached null, such as a
            // disabled Tesseract or ABC helper, is also returned at once without rebuilding.
            if (m_HelpersDict.ContainsKey(id))
                return m_HelpersDict[id];

            // Both values are resolved before the switch. An id that falls to the default case
            // still causes the helper folder and the printer-abilities object to be created.
            string sHelperFolder = GetHelperFolder();
            CPrintersAbilities printersAbilities = GetPrintersAbilities();

            CHelperBase helper = null;

            switch (id)
            {
                case ITaskProc.EHelperID.GPHelper:              helper = new GPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.GDIImage:              helper = new GDIImageHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PowerPoint:            helper = new PowerPointHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Word:                  helper = new WordHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Excel:
                    {
                        ExcelHelper excelHelper = new ExcelHelper(sHelperFolder, m_gs, printersAbilities);
                        // The PDF helper is fetched, and cached under its own id, before this
                        // Excel helper is stored. The dictionary therefore gains the
                        // PatagamesPdfium entry first.
                        excelHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium);
                        helper = excelHelper;
                        break;
                    };
                case ITaskProc.EHelperID.Visio:                 helper = new VisioHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Outlook:
                    {
                        OutlookHelper outlookHelper = new OutlookHelper(sHelperFolder, m_gs, printersAbilities);
                        // Outlook, Acrobat, Rebex and ABC helpers receive this dispatcher through
                        // m_cdiHelper. That forms a reference cycle between the dispatcher and
                        // each of these cached helpers.
                        outlookHelper.m_cdiHelper = this;
                        helper = outlookHelper;
                        break;
                    };
                case ITaskProc.EHelperID.Publisher:             helper = new PublisherHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Project:
                    {
                        ProjectHelper projectHelper = new ProjectHelper(sHelperFolder, m_gs, printersAbilities);
                        // Project, OpenOffice, SolidEdge, Zebra, Tesseract and AsposeCells helpers
                        // follow the same pattern as Excel: they receive the single shared
                        // PatagamesPdfium helper rather than building their own.
                        projectHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium);
                        helper = projectHelper;
                        break;
                    };
                case ITaskProc.EHelperID.OpenOffice:
                    {
                        OpenOfficeHelper openOfficeHelper = new OpenOfficeHelper(sHelperFolder, m_gs, printersAbilities);
                        openOfficeHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium);
                        helper = openOfficeHelper;
                        break;
                    };
                case ITaskProc.EHelperID.EDrawingsHelper:       helper = new EDrawingsHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Acrobat:
                    {
                        AcrobatHelper acrobatHelper = new AcrobatHelper(sHelperFolder, m_gs, printersAbilities);
                        acrobatHelper.m_cdiHelper = this;
                        helper = acrobatHelper;
                        break;
                    };
                case ITaskProc.EHelperID.Rebex:
                    {
                        RebexHelper rebexHelper = new RebexHelper(sHelperFolder, m_gs, printersAbilities);
                        rebexHelper.m_cdiHelper = this;
                        helper = rebexHelper;
                        break;
                    };
                case ITaskProc.EHelperID.imapHelper:            helper = new IMAPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.pop3Helper:            helper = new POP3Helper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ftpHelper:             helper = new FTPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.sftpHelper:            helper = new SFTPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.smtpHelper:            helper = new SMTPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.httpHelper:            helper = new HTTPHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.CCadLibHelper:         helper = new CadLibHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.SolidEdge:
                    {
                        SolidEdgeHelper seHelper = new SolidEdgeHelper(sHelperFolder, m_gs, printersAbilities);
                        seHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium);
                        helper = seHelper;
                        break;
                    };
                case ITaskProc.EHelperID.SolidWorks:            helper = new SolidWorksHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.TEXT:                  helper = new TEXTHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.XML:                   helper = new XMLHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.MCad:                  helper = new MCADHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.XPSHelper:             helper = new XPSHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Notepad:               helper = new NotepadHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PST:                   helper = new PSTHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.InventorViewHelper:    helper = new InventorViewHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.InventorHelper:        helper = new InventorHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ImageMagickHelper:     helper = new ImageMagickHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ComicBookHelper:       helper = new ComicBookHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.Wordpad:               helper = new WordpadHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.P7M:                   helper = new P7MHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.EOPdf:                 helper = new EOPdfHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.DirectPrintHelper:     helper = new DirectPrintHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PdfSharpHelper:        helper = new PdfSharpHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.InDesign:              helper = new InDesignHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.KOMPAS:                helper = new KompasHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.DesignReviewHelper:    helper = new DesignReviewHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.VCardHelper:           helper = new VCardHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.VCalHelper:            helper = new VCalendarHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.GhostScript:           helper = new GhostScriptHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.GhostPCL:              helper = new GhostPCLHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.GhostXPS:              helper = new GhostXPSHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ChromeHelper:          helper = new ChromeHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.CorelDraw:             helper = new CorelDrawHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ZebraHelper:
                    {
                        ZebraHelper zebraHelper = new ZebraHelper(sHelperFolder, m_gs, printersAbilities);
                        zebraHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium);
                        helper = zebraHelper;
                        break;
                    }
                case ITaskProc.EHelperID.ZplHelper:             helper = new ZplHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.CADHelper:             helper = new CADHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.SharpCompress:         helper = new SharpCompressHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PatagamesPdfium:       helper = new PDFiumHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PatagamesPdfiumList:   helper = new PDFiumHelperList(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.PatagamesPdfiumCombineAndPrintList:
                    {
                        PDFiumHelperListAndCollage PDFiumHelperListAndCollageHelper = new PDFiumHelperListAndCollage(sHelperFolder, m_gs, printersAbilities);
                        helper = PDFiumHelperListAndCollageHelper;
                        break;
                    };
                case ITaskProc.EHelperID.AsposePDFList:         helper = new AsposePDFHelperList(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.AsposePDFCombineAndPrintList:
                    {
                        AsposeHelperListAndCollage asposeHelperListAndCollageHelper = new AsposeHelperListAndCollage(sHelperFolder, m_gs, printersAbilities);
                        helper = asposeHelperListAndCollageHelper;
                        break;
                    };

                case ITaskProc.EHelperID.TesseractOCR:
                    {
                        // Built only when m_gs.m_bUseTesseract is true. Otherwise null reaches the
                        // cache at the end of the method, and entry points turn that null into
                        // NoHelpers or notImplemented.
                        TesseractOCRHelper tesseractOCRHelper = !m_gs.m_bUseTesseract ? null : new TesseractOCRHelper(sHelperFolder, m_gs, printersAbilities);
                        if (tesseractOCRHelper != null)
                            tesseractOCRHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium) as PDFiumHelper;
                        helper = tesseractOCRHelper;
                        break;
                    }
                case ITaskProc.EHelperID.AsposeWords:           helper = new AsposeWordsHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.AsposeCells:
                    {
                        AsposeCellsHelper acHelper = new AsposeCellsHelper(sHelperFolder, m_gs, printersAbilities);
                        acHelper.m_PDFHelper = GetHelper(ITaskProc.EHelperID.PatagamesPdfium) as PDFiumHelper;
                        helper = acHelper;
                        break;
                    };
                case ITaskProc.EHelperID.AsposePDF:             helper = new AsposePDFHelper(sHelperFolder, m_gs, printersAbilities); break;
                case ITaskProc.EHelperID.ABCPDF:
                    {
                        // Built only when m_gs.m_bUseABC is true. Because the color-analysis
                        // routes send most formats to ABCPDF, turning the flag off makes those
                        // routes return NoHelpers.
                        ABCHelper abcHelper = !m_gs.m_bUseABC ? null : new ABCHelper(sHelperFolder, m_gs, printersAbilities);
                        if (abcHelper != null)
                            abcHelper.m_cdiHelper = this;
                        helper = abcHelper;
                        break;
                    }
                case ITaskProc.EHelperID.ABCImageHelper:        helper = new ABCImageHelper(sHelperFolder, m_gs, printersAbilities); break;

                // Ids with no case return at once and nothing is cached, so every later call with
                // the same id runs the switch again and returns null again.
                default: 
                    return null;
            }

            // Stores whatever was built, including the null produced by the Tesseract or ABC
            // branches when they are disabled.
            m_HelpersDict[id] = helper;
            return helper;
        }

        private Utils.AppsInfo GetAppInfo()
        {
            // The null-coalescing assignment keeps a single AppsInfo for the object's lifetime.
            // GetFileInfo(ref ...) builds a fresh AppsInfo for its duplex query instead of using
            // this one.
            m_AppInfo0 = m_AppInfo0 ?? new Utils.AppsInfo();
            return m_AppInfo0;
        }

        private Utils.FilesInfo GetFileInfo()
        {
            // One FilesInfo is kept for all detections. Because of this, the ?. operators at the
            // call sites never actually see null.
            m_FileInfo0 = m_FileInfo0 ?? new Utils.FilesInfo();
            return m_FileInfo0;
        }

        public DIHelper(ITaskProc.CGlobalSettings gs)
        {
            // A null gs is replaced by default settings, so m_gs is non-null for all later code.
            // The logged m_bUseABC flag decides whether GetHelper builds an ABCPDF helper.
            m_gs = gs ?? new ITaskProc.CGlobalSettings();
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper entry point. gs.m_bUseABC = " + m_gs.m_bUseABC);
        }

        public void ClearHelperFolder()
        {
            // Empties the shared temp folder but keeps the folder itself. Most entry points call
            // this at the end, so files a helper leaves behind do not carry over into the next
            // call.
            FileTools.ClearFolder(GetHelperFolder());
        }

        public void Dispose()
        {
            // Each helper is disposed inside its own try, so one throwing helper does not stop the
            // rest. The outer try covers dictionary and printer-abilities cleanup.
            try
            {
                if (m_HelpersDict != null)
                {
                    foreach (CHelperBase helper in m_HelpersDict.Values)
                    {
                        try
                        {
                            // The null check is needed because disabled Tesseract or ABC entries
                            // can be cached as null.
                            if (helper != null)
                                helper.Dispose();
                        }
                        catch (Exception e)
                        {
                            m_gs?.log?.Error(e.ToString());
                        }
                    }
                    // Clearing and dropping the dictionary means a later GetHelper builds new
                    // helpers instead of returning disposed ones.
                    m_HelpersDict.Clear();
                    m_HelpersDict = null;
                }

                if (m_PrintersAbilities != null)
                    m_PrintersAbilities.Dispose();

                // Set to null so a later GetPrintersAbilities creates a new instance rather than
                // reusing the disposed one.
                m_PrintersAbilities = null;
            }
            catch (Exception e)
            {
                m_gs?.log?.Error("CDIHelper.Dispose() thrown exception: " + e.ToString());
            }
            // Folder removal sits outside the try, so it runs even when disposal throws. If no
            // helper folder was computed before, GetHelperFolder computes one here only for it to
            // be removed.
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "Attempt to remove folder: " + GetHelperFolder());
            string sFolderToRemove = GetHelperFolder();
            // A local copy is passed by ref, so anything RemoveFolder writes back never reaches
            // m_sHelperFolder0.
            FileTools.RemoveFolder(ref sFolderToRemove);
        }

        /// <summary>
        /// Detects the file type with the two-argument GetFileType and routes by it. PDF goes to
        /// PatagamesPdfium, raster and metafile image types go to GPHelper, EPS goes to Rebex, and
        /// every other type gets notImplemented. A detection failure returns before the folder is
        /// cleared.
        /// </summary>
        private Utils.RC GetFileMetadata(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);

            // Starts at -1 and is filled by GetFileType before the switch reads it.
            Utils.FileType nFileType = (Utils.FileType)(-1);

            rc = GetFileInfo()?.GetFileType(dataExchange.sFile, ref nFileType) ?? (Utils.RC)Utils.SpecialValues.NoFilesInfo;

            // Zero is treated as success throughout this class. Any other detection code is
            // returned as is, without trying a helper.
            if ((uint)rc != 0)
                return rc;

            try
            {
                switch (nFileType)
                {
                    case Utils.FileType.eFileTypePDF:
                        {
                            // Each route converts a null helper into NoHelpers. The helper's own
                            // return code is passed through unchanged.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PatagamesPdfium)?.GetFileMetadata(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case Utils.FileType.eFileTypeTIF:
                    case Utils.FileType.eFileTypeGIF:
                    case Utils.FileType.eFileTypeDCX:
                    case Utils.FileType.eFileTypePNG:
                    case Utils.FileType.eFileTypeBMP:
                    case Utils.FileType.eFileTypeJPG:
                    case Utils.FileType.eFileTypeJP2:
                    case Utils.FileType.eFileTypeJ2K:
                    case Utils.FileType.eFileTypeJPX:
                    case Utils.FileType.eFileTypeTGA:
                    case Utils.FileType.eFileTypePCX:
                    case Utils.FileType.eFileTypeWMF:
                    case Utils.FileType.eFileTypeEMF:
                    case Utils.FileType.eFileTypeDIB:
                    case Utils.FileType.eFileTypeJBG:
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.GPHelper)?.GetFileMetadata(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case Utils.FileType.eFileTypeEPS:
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Rebex)?.GetFileMetadata(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    default:
                        {
                            rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileMetadata() exception: " + e.Message);
                // Exceptions from a helper become the exception code, and control still reaches
                // the folder clearing below.
                rc = (Utils.RC)(Utils.SpecialValues.exception);
            }

            ClearHelperFolder();

            return rc;
        }

        /// <summary>
        /// Only DOCX files are handled, and any other detected type ends as notImplemented. The
        /// helper id defaults to AsposeWords, but when loading settings are supplied it comes from
        /// their SharePointIDReaderHelper value instead.
        /// </summary>
        private Utils.RC GetDocumentIdMetadata(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Utils.FileType nFileType = (Utils.FileType)(-1);

            Utils.RC rc = GetFileInfo()?.GetFileType(dataExchange.sFile, ref nFileType) ?? (Utils.RC)Utils.SpecialValues.NoFilesInfo;

            if ((uint)rc != 0)
                return rc;
            
            // Reset after a successful detection, so that a non-DOCX file reports notImplemented
            // rather than the success code from detection.
            rc = (Utils.RC)(Utils.SpecialValues.notImplemented);

            try
            {
                if (nFileType == Utils.FileType.eFileTypeDOCX)
                {
                    ITaskProc.EHelperID helperKey = ITaskProc.EHelperID.AsposeWords;
                    if (ls != null)
                        helperKey = (ITaskProc.EHelperID)ls.GetValue("SharePointIDReaderHelper");

                    rc = (Utils.RC)(GetHelper(helperKey)?.GetDocumentIdMetadata(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetDocumentIdMetadata() exception: " + e.Message);
                rc = (Utils.RC)(Utils.SpecialValues.exception);
            }

            ClearHelperFolder();

            return rc;
        }

        /// <summary>
        /// Chooses a page-count helper from the lowercase extension alone, without detecting the
        /// real file type. The counters are zeroed first, so an unknown extension or a failing
        /// route leaves zeros rather than the caller's old values. Unknown extensions fall through
        /// the switch and return notImplemented, and here a null helper also yields notImplemented
        /// rather than NoHelpers.
        /// </summary>
        private Utils.RC ForecastTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            dataExchange.nColorPages = 0;
            dataExchange.nGrayPages = 0;
            dataExchange.nPages = 0;

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";
                switch (sFileExtLC)
                {

                    #region Images
                    // These formats are always treated as one page. CalculateTotalPagesQuantity
                    // receives a document length of 1 together with the requested sPageRange.
                    case ".emf":
                    case ".wmf":
                    case ".png":
                    case ".bmp":
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                    case ".tga":
                    case ".pcx":
                    case ".psd":
                    case ".eps":
                    case ".dib":
                    case ".jbg":
                    case ".jbig":
                    case ".svg":
                    case ".svgz":
                    case ".cal":
                    case ".heif": // Apple devices
                    case ".heic": // Apple devices
                        {
                            // only one page
                            dataExchange.nPages = Common.CalculateTotalPagesQuantity(1, dataExchange.sPageRange, 1);
                            // Sheets are derived from the page count, the duplex mode, the printer
                            // name and the shared printer abilities. In this method only this
                            // single-page branch sets nPaperSheets itself.
                            dataExchange.nPaperSheets = Common.GetPaperSheetsQuantity(dataExchange.nPages, dataExchange.nDuplexMode, dataExchange.sPrinterName, GetPrintersAbilities());
                            rc = Utils.RC.Success;

                            break;
                        }
                    // Formats that can hold several frames or pages, such as multi-page TIFF or
                    // animated GIF, are counted by GPHelper.
                    case ".tif":
                    case ".tiff":
                    case ".gif":
                    case ".dcx":
                    case ".snp":
                    case ".dcm":
                    case ".dic":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.GPHelper)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    // These formats are counted by ABCImageHelper, an id that GetHelper builds
                    // without any settings flag.
                    case ".swf":
                    case ".ps":
                    case ".pdb":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCImageHelper)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Word Files
                    // Fallback chain: AsposeWords first, then the Word helper on any failure, and
                    // OpenOffice only when Word reports CantStartApplication. Any other Word
                    // result, failures included, is final. Example: AsposeWords fails, Word
                    // returns some other error, and that error is returned without OpenOffice
                    // being tried.
                    case ".doc":
                    case ".dot":
                    case ".docx":
                    case ".dotx":
                    case ".docm":
                    case ".dotm":
                    case ".rtf":
                    case ".txt":
                    case ".mht":
                    case ".mhtml":
                    case ".xml":
                    case ".htm":
                    case ".html":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.AsposeWords)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if (Utils.RC.Success == rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Word)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if ((Utils.RC)Utils.SpecialValues.CantStartApplication != rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    case ".wpd":
                        {
                            if (Utils.RC.Success == rc)
                                break;

                            // WordPerfect files get the Word helper first and fall back to
                            // OpenOffice only when Word cannot start.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Word)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if ((Utils.RC)Utils.SpecialValues.CantStartApplication != rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    case ".odt":
                        {
                            // For .odt the order is reversed: OpenOffice first, then Word on any
                            // failure, with no third fallback.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if (Utils.RC.Success == rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Word)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    case ".wps":
                        {
                            // .wps has a single route through the Word helper, so its result is
                            // final.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Word)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Outlook Files
                    case ".msg":
                    case ".eml":
                    case ".emlx":
                    case ".ics":
                        {
                            // Mail and calendar files are counted by the Outlook helper, which
                            // holds a back reference to this dispatcher.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Outlook)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS PowerPoint Files
                    case ".ppt":
                    case ".pptx":
                    case ".pptm":
                    case ".pot":
                    case ".potm":
                    case ".potx":
                    case ".pps":
                    case ".ppsx":
                    case ".ppsm":
                        {
                            // PowerPoint files use two steps. OpenOffice is tried only when the
                            // PowerPoint helper reports CantStartApplication, and any other
                            // PowerPoint result is returned.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PowerPoint)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if ((Utils.RC)Utils.SpecialValues.CantStartApplication != rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    case ".odp":
                        {
                            // For .odp the order is reversed: OpenOffice first, then PowerPoint on
                            // any failure.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if (Utils.RC.Success == rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PowerPoint)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Excel Files
                    case ".xls":
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlt":
                    case ".xltm":
                    case ".xltx":
                    case ".xlsb":
                    case ".csv":
                        {
                            // Spreadsheets, .csv included, use the three-step chain: AsposeCells,
                            // then Excel on any failure, then OpenOffice only when Excel cannot
                            // start.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.AsposeCells)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if (Utils.RC.Success == rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Excel)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if ((Utils.RC)Utils.SpecialValues.CantStartApplication != rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    case ".ods":
                        {
                            // For .ods, OpenOffice comes first and Excel follows on any failure.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            if (Utils.RC.Success == rc)
                                break;

                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Excel)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Publisher Files
                    case ".pub":
                        {
                            // Publisher, Visio, Project, XPS and SolidEdge files each have a
                            // single helper with no fallback, so that helper's result is returned
                            // directly.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Publisher)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Visio Files
                    case ".vsd":
                    case ".vst":
                    case ".vtx":
                    case ".vss":
                    case ".vssx":
                    case ".vsdx":
                    case ".vstx":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Visio)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region ODF Files
                    case ".odg":
                    case ".odf":
                        {
                            // OpenDocument drawings and formulas are counted only by the
                            // OpenOffice helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.OpenOffice)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region MS Project Files
                    case ".mpp":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Project)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region XML Paper Specification Files
                    case ".xps":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.XPSHelper)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region SolidEdge Files
                    case ".dft":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.SolidEdge)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region Adobe PDF
                    case ".pdf":
                        {
                            // PDF page counts come from the shared PatagamesPdfium helper, the
                            // same instance that several other helpers use internally.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PatagamesPdfium)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region ABC supported file formats
                    case ".php":
                    case ".vbs":
                    case ".vb":
                    case ".cmd":
                    case ".bat":
                    case ".cpp":
                    case ".h":
                    case ".java":
                    case ".oxps":
                        {
                            // Scripts, source files and OXPS go to ABCPDF. When m_bUseABC is off,
                            // that helper is null and these extensions return notImplemented.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region Zebra files
                    case ".zpl":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ZebraHelper)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region solidworks & stp & igs files
                    case ".slddrw":    // only for 2D drawings
                    case ".sldprt":    // for parts
                    case ".sldasm":    // for assemblies
                    case ".stp":
                    case ".igs":
                        {
                            // The SolidWorks helper also takes STEP and IGES exchange files,
                            // besides drawings, parts and assemblies.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.SolidWorks)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region corel files
                    case ".cdr":
                    case ".cgm":
                        {
                            // CorelDraw and CGM files are counted by the CorelDraw helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.CorelDraw)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region cad files
                    case ".dxf":
                    case ".dwg":
                        {
                            // DXF and DWG files go to the CCadLibHelper id, which GetHelper maps
                            // to CadLibHelper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.CCadLibHelper)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                    #endregion

                    #region EPUB 
                    case ".epub":
                        {
                            // EPUB is counted by AsposeWords alone, with no Word or OpenOffice
                            // fallback.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.AsposeWords)?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.notImplemented);
                            break;
                        }
                        #endregion
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ForecastTotalPagesQuantity() exception: " + e.Message);
                // Any exception, including one thrown while reading the extension, becomes the
                // exception code. The counters keep whatever the helper had written before it
                // threw.
                rc = (Utils.RC)(Utils.SpecialValues.exception);
            }

            // This is the only exit of the method, so the folder is cleared on success and failure
            // alike.
            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// Fills a per-page color list, routed by extension. Common images go to GDIImage, mail to
        /// Outlook, and nearly everything else to ABCPDF. Unlike ForecastColorPagesQuantity, it
        /// does not reset the page counters first. Extensions not listed hit the empty default and
        /// return notImplemented.
        /// </summary>
        private Utils.RC ForecastColorPagesList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";
                switch (sFileExtLC)
                {

                    #region Images
                    case ".emf":
                    case ".wmf":
                    case ".png":
                    case ".bmp":
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                    case ".tif":
                    case ".tiff":
                    case ".gif":
                        {
                            // A null helper becomes NoHelpers. The helper writes its page list
                            // into the exchange object passed by ref.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.GDIImage)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region MS Outlook Files
                    case ".msg":
                    case ".eml":
                    case ".emlx":
                    case ".ics":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Outlook)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Adobe PDF
                    case ".pdf":
                        {
                            // PDF color data comes from ABCPDF here, not from PatagamesPdfium, so
                            // it depends on m_bUseABC.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region XML Paper Specification Files
                    case ".xps":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion  

                    #region Open XML Paper Specification Files
                    case ".oxps":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Photoshop Files
                    case ".psd":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region PostScript Files
                    case ".eps":
                    case ".ps":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Flash Files
                    case ".swf":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Palm eBooks Files
                    case ".pdb":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region MS Word Files
                    case ".doc":
                    case ".dot":
                    case ".docx":
                    case ".dotx":
                    case ".docm":
                    case ".dotm":
                    case ".rtf":
                    case ".odt":
                    case ".txt":
                    case ".mht":
                    case ".htm":
                    case ".html":
                    case ".wpd":
                        {
                            // Word, OpenDocument text, HTML and WordPerfect files all go through
                            // ABCPDF for the color list.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region MS PowerPoint Files
                    case ".ppt":
                    case ".pptx":
                    case ".pptm":
                    case ".pot":
                    case ".potm":
                    case ".potx":
                    case ".pps":
                    case ".ppsx":
                    case ".ppsm":
                    case ".odp":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region MS Excel Files
                    case ".xls":
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlt":
                    case ".xltm":
                    case ".xltx":
                    case ".xlsb":
                    case ".ods":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.FillColorInfoPageList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region default
                    default:
                        {
                            break;
                        }
                    #endregion
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ForecastColorPagesQuantity() exception: " + e.Message);
                // This path returns at once and skips ClearHelperFolder. GetDocInfo, the only
                // caller, clears the folder in its finally block.
                return (Utils.RC)(Utils.SpecialValues.exception);
            }

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// Counts color and gray pages by extension and, on success, sets nPages to their sum. When
        /// GetDocInfo asks for both page and color counts, this runs second and replaces the nPages
        /// from ForecastTotalPagesQuantity with gray plus color. Extensions not listed leave
        /// notImplemented with all counters at zero.
        /// </summary>
        private Utils.RC ForecastColorPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            dataExchange.nColorPages = 0;
            dataExchange.nGrayPages = 0;
            dataExchange.nPages = 0;

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";
                switch (sFileExtLC)
                {
                    case ".emf":
                    case ".wmf":
                    case ".png":
                    case ".bmp":
                    case ".jpg":
                    case ".jpeg":
                    case ".jpe":
                    case ".tif":
                    case ".tiff":
                    case ".gif":
                        {
                            // Common image formats are analysed by GDIImage, the same helper the
                            // color-list routine uses for them.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.GDIImage)?.CalculateColorPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case ".msg":
                    case ".eml":
                    case ".emlx":
                    case ".ics":
                        {
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.Outlook)?.CalculateColorPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case ".pdf":
                    case ".xps":
                    case ".oxps":
                        {
                            // PDF, XPS and OXPS color counts depend on the ABCPDF helper, which is
                            // null when m_bUseABC is off.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.CalculateColorPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case ".psd":
                    case ".eps":
                    case ".swf":
                    case ".ps":
                    case ".pdb":
                    case ".htm":
                    case ".html":
                    case ".ppt":
                    case ".pptx":
                    case ".pptm":
                    case ".pot":
                    case ".potm":
                    case ".potx":
                    case ".pps":
                    case ".ppsx":
                    case ".ppsm":
                    case ".odp":
                    case ".xls":
                    case ".xlsx":
                    case ".xlsm":
                    case ".xlt":
                    case ".xltm":
                    case ".xltx":
                    case ".xlsb":
                    case ".ods":
                    case ".wpd":
                    case ".mht":
                        {
                            // Office, OpenDocument, web-archive and PostScript-type formats also
                            // go through ABCPDF, so all of them return NoHelpers when it is
                            // disabled.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.ABCPDF)?.CalculateColorPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    case ".doc":
                    case ".dot":
                    case ".docx":
                    case ".docm":
                    case ".dotx":
                    case ".dotm":
                    case ".rtf":
                    case ".odt":
                    case ".ott":
                    case ".txt":
                        {
                            // Word-processing formats, including the .ott template, are counted by
                            // AsposeWords rather than ABCPDF.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.AsposeWords)?.CalculateColorPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ForecastColorPagesQuantity() exception: " + e.Message);
                // Returns without clearing the helper folder and without computing nPages.
                // GetDocInfo's finally still clears the folder.
                return (Utils.RC)(Utils.SpecialValues.exception);
            }

            // Example: 3 gray and 2 color pages give nPages = 5. On failure this is skipped, so
            // nPages stays at the zero set above.
            if ((uint)rc == 0)
                dataExchange.nPages = dataExchange.nGrayPages + dataExchange.nColorPages;

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// Lists files embedded in containers, routed by extension: PDF, mail messages, archives,
        /// PST/OST stores and PKCS#7 envelopes. Other extensions return notImplemented. Exceptions
        /// are only logged, so the method always reaches the folder clearing.
        /// </summary>
        private Utils.RC GetEmbeddedFilesList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetEmbeddedFilesList() entry");

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";

                switch (sFileExtLC)
                {
                    #region Adobe PDF
                    case ".pdf":
                        {
                            // PDF attachments are listed by the shared PatagamesPdfium helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PatagamesPdfium)?.GetEmbeddedFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Microsoft Outlook Message Format and Email
                    case ".msg":
                    case ".eml":
                    case ".emlx":
                        {
                            // ls is used without a null test, so a null ls throws and the catch
                            // only logs it, leaving rc at notImplemented. A value that is not an
                            // EHelperID, null included, selects MsgExtractAttachments. An id with
                            // no GetHelper case yields NoHelpers.
                            object helperIdValue = ls.GetValue("MsgExtractAttachmentsHelperId");
                            ITaskProc.EHelperID helperId = helperIdValue is ITaskProc.EHelperID ? (ITaskProc.EHelperID)helperIdValue : ITaskProc.EHelperID.MsgExtractAttachments;
                            rc = (Utils.RC)(GetHelper(helperId)?.GetEmbeddedFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region Archives
                    case ".zip":
                    case ".rar":
                    case ".tar":
                    case ".bz2":
                    case ".gz":
                    case ".lz":
                    case ".xz":
                    case ".7z":
                        {
                            // The archive formats listed here (zip, rar, tar, bz2, gz, lz, xz, 7z)
                            // all go to the SharpCompress helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.SharpCompress)?.GetEmbeddedFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region PST
                    case ".pst":
                    case ".ost":
                        {
                            // Outlook data files, both .pst and .ost, are listed by the PST
                            // helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PST)?.GetEmbeddedFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion

                    #region PKCS#7
                    case ".p7m":
                        {
                            // Signed .p7m envelopes are unpacked by the P7M helper.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.P7M)?.GetEmbeddedFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                        #endregion
                }
            }
            catch (Exception e)
            {
                // Only logged. rc keeps whatever it held when the exception occurred, usually
                // notImplemented.
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetEmbeddedFilesList() exception: " + e.Message);
            }

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// Only PDF goes to PatagamesPdfium. Every other extension, including unknown ones, goes to
        /// GPHelper, so this method never returns notImplemented for lack of a route.
        /// </summary>
        private Utils.RC GetPageSizes(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetPageSizes() entry");

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);

            try
            {
                // Lowercasing uses the invariant culture here, while the other routing methods use
                // the current culture's ToLower.
                string sFileExtLC = (FileTools.GetFileExt(dataExchange.sFile).ToLowerInvariant()) ?? "";
                if (sFileExtLC == ".pdf")
                {
                    rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PatagamesPdfium)?.GetPageSizes(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
                else
                {
                    rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.GPHelper)?.GetPageSizes(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }

            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetPageSizes() exception: " + e.Message);
            }

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC GetBookmarkList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetBookmarkList() entry");

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";
                switch (sFileExtLC)
                {
                    #region Adobe PDF
                    case ".pdf":
                        {
                            // Bookmarks are read only for PDF. Every other extension keeps
                            // notImplemented.
                            rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.PatagamesPdfium)?.GetBookmarkList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                            break;
                        }
                    #endregion
                }
            }
            catch (Exception e)
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetBookmarkList() exception: " + e.Message);
            }

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC GetNormalizedPageRange(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetNormalizedPageRange() entry");

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.notImplemented);
            try
            {
                string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                sFileExtLC = sFileExtLC.ToLower() ?? "";

                // Only .doc and .docx are normalized, by AsposeWords, which receives the exchange
                // object without ref.
                if (sFileExtLC == ".doc" || sFileExtLC == ".docx")
                {
                    rc = (Utils.RC)(GetHelper(ITaskProc.EHelperID.AsposeWords)?.GetNormalizedPageRange(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                // Only logged. rc keeps notImplemented or whatever the helper had returned before
                // throwing.
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetNormalizedPageRange() exception: " + e.Message);
            }

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// Unlike GetDocInfo, this uses the helper that the caller names in dataExchange.helperID
        /// for every step. Each requested step (pages, non-empty pages, barcodes) overwrites rc, so
        /// the result reflects the last step run. With no mode bits set, rc stays unknownError.
        /// </summary>
        public Utils.RC GetFileInfo(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileInfo() entry");

            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.unknownError);
            dataExchange.nColorPages = 0;
            dataExchange.nGrayPages = 0;
            dataExchange.nPages = 0;
            // Resolved before the try, so an exception from helper construction reaches the caller
            // directly. sFile has not been touched yet at that point.
            var helper = GetHelper(dataExchange.helperID);
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "GetHelper(" + dataExchange.helperID + ") = " + helper);

            // Saved so the finally block can restore the caller's path. SrcFileKeeper takes sFile
            // by ref and may point it elsewhere during the block.
            string sSrcFile2Resumee = dataExchange.sFile;

            try
            {
                // The keeper gets the log path, the shared helper folder and the
                // m_bUseCopyOfTheSourceFile flag. It is disposed when the using block ends, before
                // finally restores sFile.
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetPages) != 0)
                    {
                        string sFileExtLC = FileTools.GetFileExt(dataExchange.sFile);
                        sFileExtLC = sFileExtLC.ToLower() ?? "";
                        switch (sFileExtLC)
                        {
                            #region images
                            // These formats are counted as one page without calling the helper.
                            // .cal, .heif and .heic are not in this list, unlike in
                            // ForecastTotalPagesQuantity, so here those extensions reach the
                            // helper.
                            case ".emf":
                            case ".wmf":
                            case ".bmp":
                            case ".png":
                            case ".jpg":
                            case ".jpe":
                            case ".eps":
                            case ".tga":
                            case ".pcx":
                            case ".psd":
                            case ".dib":
                            case ".jbg":
                            case ".svg":
                            case ".jpeg":
                            case ".jbig":
                            case ".svgz":
                                {
                                    // only one page
                                    dataExchange.nPages = Common.CalculateTotalPagesQuantity(1, dataExchange.sPageRange, 1);
                                    // This path sets success without consulting the helper, and
                                    // the helper may even be null.
                                    rc = (Utils.RC)(Utils.SpecialValues.success);
                                    break;
                                }
                            #endregion
                            default:
                                {
                                    try
                                    {
                                        // A helper exception is logged and swallowed. rc then
                                        // stays at unknownError, so no sheet count is computed
                                        // below.
                                        rc = (Utils.RC)(helper?.CalculateTotalPagesQuantity(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                                    }
                                    catch (Exception e)
                                    {
                                        Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileInfo() exception: " + e.Message);
                                    }

                                    break;
                                }
                        }

                        if ((uint)rc == 0)
                        {
                            // A fresh AppsInfo is built for this query instead of using the cached
                            // one from GetAppInfo.
                            Utils.AppsInfo pAppsInfo = new Utils.AppsInfo();
                            ITaskProc.CHelperInfo hlprInfo = new ITaskProc.CHelperInfo();

                            // The helper is asked about the PrintDuplex procedure. Only a success
                            // answer keeps the requested nDuplexMode, otherwise sheets are counted
                            // with duplex forced to never. Example: 5 pages with duplex requested
                            // from a helper that does not answer success are counted as one-sided.
                            hlprInfo.procedureID = ITaskProc.EProcID.PrintDuplex;

                            bool bRes = helper != null && helper.FillHelperInfo(pAppsInfo, hlprInfo, ls) == (Utils.RC)(Utils.SpecialValues.success);
                            dataExchange.nPaperSheets = Common.GetPaperSheetsQuantity
                            (
                                dataExchange.nPages,
                                !bRes ? ITaskProc.EDuplexMode.never : dataExchange.nDuplexMode,
                                dataExchange.sPrinterName,
                                GetPrintersAbilities()
                            );
                        }
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetNotEmptyPages) != 0)
                    {
                        try
                        {
                            // The exchange object is passed without ref, so results travel through
                            // its own fields. This overwrites the rc left by the page count.
                            rc = (Utils.RC)(helper?.GetNotEmptyPages(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                        }
                        catch (Exception e)
                        {
                            Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileInfo() exception: " + e.Message);
                        }
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetBarcodes) != 0)
                    {
                        try 
                        {
                            // Barcode reading runs last when requested, so its code becomes the
                            // method's result.
                            rc = (Utils.RC)(helper?.GetBarcodes(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                        }
                        catch (Exception e)
                        {
                            Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFileInfo() exception: " + e.Message);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // An exception carrying an "rc" entry in its Data becomes the return value. Any
                // other exception is rethrown, and in both cases finally clears the folder and
                // restores sFile first.
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resumee;
            }

            return rc;
        }

        /// <summary>
        /// Helpers can report a specific return code by throwing an exception whose Data holds it
        /// under the key "rc". That value is cast back to Utils.RC.
        /// </summary>
        private bool TryGetRetcode(Exception e, ref Utils.RC rc)
        {
            if (e.Data.Contains("rc"))
            {
                rc = (Utils.RC)e.Data["rc"];
                return true;
            }

            return false;
        }

        /// <summary>
        /// Runs the selected steps in this fixed order: pages, color counts, embedded files, type
        /// by extension, type by signature, metadata, page sizes, document-id metadata, color list,
        /// bookmarks, normalized range. Only the pages, color-count and color-list steps stop on
        /// failure. The others overwrite rc, so a later success can hide an earlier failure, and
        /// with no bits set the result is NoHelpers.
        /// </summary>
        public Utils.RC GetDocInfo(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetDocInfo() entry");
            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.NoHelpers);

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetPages) != 0)
                    {
                        // Each step clears the helper folder itself, so temporary files from one
                        // step are gone before the next step runs.
                        rc = ForecastTotalPagesQuantity(ref dataExchange, ls);
                        // Returning inside the using block still disposes the keeper, and the
                        // outer finally restores sFile.
                        if (0 != (uint)rc) return rc;   // nothing to do if error
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetColorPages) != 0)
                    {
                        rc = ForecastColorPagesQuantity(ref dataExchange, ls);
                        if (0 != (uint)rc) return rc;   // nothing to do if error
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetEmbeddedFilesList) != 0)
                    {
                        // The embedded-file result does not stop the sequence. A later requested
                        // step replaces its code.
                        rc = GetEmbeddedFilesList(ref dataExchange, ls);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetFileTypeByExt) != 0)
                    {
                        rc = GetFileTypeByExt(ref dataExchange);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetFileTypeBySignature) != 0)
                    {
                        rc = GetFileTypeBySignature(ref dataExchange);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetFileMetadata) != 0)
                    {
                        // Metadata runs its own file-type detection, separate from the
                        // by-extension and by-signature steps above.
                        rc = GetFileMetadata(ref dataExchange, ls);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetPageSizes) != 0)
                    {
                        rc = GetPageSizes(ref dataExchange, ls);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetDocumentIdMetadata) != 0)
                    {
                        rc = GetDocumentIdMetadata(ref dataExchange, ls);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetColorInfoPageList) != 0)
                    {
                        // Stops on failure like the two counting steps. Its exception path relies
                        // on this method's finally to clear the folder.
                        rc = ForecastColorPagesList(ref dataExchange, ls);
                        if (0 != (uint)rc) return rc;   // nothing to do if error
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetBookmarkList) != 0)
                    {
                        rc = GetBookmarkList(ref dataExchange, ls);
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetNormalizedPageRange) != 0)
                    {
                        rc = GetNormalizedPageRange(ref dataExchange, ls);
                    }
                }
            }
            catch (Exception e)
            {
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }

        /// <summary>
        /// For conversion, validation creates the output folder from SaveSettings and accepts
        /// either an existing file or a parseable URL as the source.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.Convert_DataExchange dataExchange)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(Convert_DataExchange) entry");

            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            ITaskProc.CSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CSaveSettings;

            // The output folder is created before the source is checked, so a call with a missing
            // source can still leave a new, empty output folder.
            if (!Utils.FSExtensions.FolderExists(ss.sOutFolder))
            {
                try
                {
                    Utils.FSExtensions.CreateFolder(ss.sOutFolder);
                }
                catch (Exception e)
                {
                    Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings() throws an exception: '" + e.Message + "'");
                    // A folder that cannot be created is reported as UserInputNotAvailable, after
                    // logging the exception message.
                    return (Utils.RC)(Utils.SpecialValues.UserInputNotAvailable);
                }
            }

            if (Utils.FSExtensions.FileExists(dataExchange.sFile))
                return (Utils.RC)(Utils.SpecialValues.success);

            try
            {
                // A path that does not exist is accepted if Common.IsURL accepts it and the Uri
                // constructor does not throw. A malformed URL throws, the exception is swallowed,
                // and the result ends as FileNotExist.
                if (Common.IsURL(dataExchange.sFile))
                {
                    new Uri(dataExchange.sFile);

                    Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "URL detected");

                    return (Utils.RC)(Utils.SpecialValues.success);
                }
            }
            catch (Exception)
            {
            }

            Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

            return (Utils.RC)(Utils.SpecialValues.FileNotExist);
        }

        public Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ConvertFile() entry");

            // Validation runs before the try, so its exceptions reach the caller without logging
            // and before sFile is saved.
            Utils.RC rc = ValidateSettings(dataExchange);

            if (0 != (uint)rc)
                return rc;

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    // The helper is picked by the caller's helperID, and a null helper yields
                    // NoHelpers.
                    rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.ConvertFile(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                // Unlike the other entry points, an exception without an "rc" entry is not
                // rethrown. It is logged in full and returned as convertException.
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, e.ToString());
                if (TryGetRetcode(e, ref rc))
                    return rc;

                rc = (Utils.RC)(Utils.SpecialValues.convertException);
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }

        /// <summary>
        /// Extraction accepts only local files, no URLs. The source is checked first, and only then
        /// is sOutFolder created.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.Extract_DataExchange dataExchange)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(Extract_DataExchange) entry");

            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (!Utils.FSExtensions.FileExists(dataExchange.sFile))
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

                return (Utils.RC)(Utils.SpecialValues.FileNotExist);
            }

            if (!Utils.FSExtensions.FolderExists(dataExchange.sOutFolder))
            {
                try
                {
                    Utils.FSExtensions.CreateFolder(dataExchange.sOutFolder);
                }
                catch (Exception e)
                {
                    Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings() throws an exception: '" + e.Message + "'");
                    return (Utils.RC)(Utils.SpecialValues.UserInputNotAvailable);
                }
            }

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Validates, then runs the caller-chosen helper inside the SrcFileKeeper scope. Exceptions
        /// without an "rc" entry propagate after the folder is cleared and sFile restored.
        /// </summary>
        public Utils.RC ExtractEmbeddedFiles(ref ITaskProc.Extract_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ExtractEmbeddedFiles() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.ExtractEmbeddedFiles(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }
    
        /// <summary>
        /// Reports what a helper needs or supports into a CHelperInfo. Nothing runs on a file here,
        /// so no SrcFileKeeper is used and the helper folder is not cleared.
        /// </summary>
        public Utils.RC GetHelperInfo(ITaskProc.EHelperID helperID, ref ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // The three lists on the caller's object are emptied and dropped first, so nothing
            // from an earlier call survives into this result. Clearing before nulling also empties
            // the lists for anyone else still holding them.
            if (dataExchange.externalAppsIDs != null)
            {
                dataExchange.externalAppsIDs.Clear();
                dataExchange.externalAppsIDs = null;
            }

            if (dataExchange.srcFilesList != null)
            {
                dataExchange.srcFilesList.Clear();
                dataExchange.srcFilesList = null;
            }

            if (dataExchange.dstFilesList != null)
            {
                dataExchange.dstFilesList.Clear();
                dataExchange.dstFilesList = null;
            }

            // Uses the cached AppsInfo. A null helper gives cant rather than NoHelpers.
            return GetHelper(helperID)?.FillHelperInfo(GetAppInfo(), dataExchange, ls) ?? (Utils.RC)(Utils.SpecialValues.cant);
        }

        /// <summary>
        /// OCR validation checks the source first and accepts only local files, no URLs. It then
        /// creates the output folder from SaveSettings.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.OCR_DataExchange dataExchange)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(OCR_DataExchange) entry");

            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (!Utils.FSExtensions.FileExists(dataExchange.sFile))
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

                return (Utils.RC)(Utils.SpecialValues.FileNotExist);
            }

            ITaskProc.CSaveSettings ss = dataExchange.SaveSettings as ITaskProc.CSaveSettings;

            if (!Utils.FSExtensions.FolderExists(ss.sOutFolder))
            {
                try
                {
                    Utils.FSExtensions.CreateFolder(ss.sOutFolder);
                }
                catch (Exception e)
                {
                    Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings() throws an exception: '" + e.Message + "'");
                    return (Utils.RC)(Utils.SpecialValues.UserInputNotAvailable);
                }
            }

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Same validate, keep, call and restore flow as ExtractEmbeddedFiles. The helper's OCRFile
        /// receives the exchange object without ref.
        /// </summary>
        public Utils.RC OCRFile(ref ITaskProc.OCR_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.OCRFile() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.OCRFile(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }

        //
        // New Print
        //

        private Utils.RC ValidateSettings(ITaskProc.Print_DataExchange dataExchange)
        {
            // Print requests must carry PrintSettings. The source may be an existing file or a
            // URL, as for conversion, and no output folder is involved.
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(Print_DataExchange) entry");

            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.PrintSettings)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (Utils.FSExtensions.FileExists(dataExchange.sFile))
                return (Utils.RC)(Utils.SpecialValues.success);

            try
            {
                if (Common.IsURL(dataExchange.sFile))
                {
                    new Uri(dataExchange.sFile);

                    Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "URL detected");

                    return (Utils.RC)(Utils.SpecialValues.success);
                }
            }
            catch (Exception) { }

            Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

            return (Utils.RC)(Utils.SpecialValues.FileNotExist);
        }

        /// <summary>
        /// Validates, then prints through the caller-chosen helper inside the SrcFileKeeper scope.
        /// Exceptions with an "rc" entry become the result, and any other exception is rethrown.
        /// </summary>
        public Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.PrintFile() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "dataExchange.bStartNewPrintSession = " + dataExchange.bStartNewPrintSession);
                    // For a new session, ReleaseSession is called for the named printer on the
                    // shared CPrintersAbilities before the helper prints. This happens inside the
                    // keeper scope.
                    if (dataExchange.bStartNewPrintSession)
                        GetPrintersAbilities()?.ReleaseSession(dataExchange.PrintSettings.sPrinterName);

                    rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.PrintFile(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
                }
            }
            catch (Exception e)
            {
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }

        /// <summary>
        /// A null or empty file list gives nothingToDo, and CombineFilesList returns that code
        /// unless it is zero.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.Combine_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if ((dataExchange.saFilesList == null) || (false == dataExchange.saFilesList.Any()))
                return (Utils.RC)(Utils.SpecialValues.nothingToDo);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// No SrcFileKeeper and no try here. Exceptions from the helper reach the caller and skip
        /// ClearHelperFolder.
        /// </summary>
        public Utils.RC CombineFilesList(ref ITaskProc.Combine_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.CombineFilesList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.CombineFilesList(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }
        
        /// <summary>
        /// Collage validation mirrors the combine rules: null exchange is incorrectArg, and a null
        /// or empty file list is nothingToDo.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.Collage_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if ((dataExchange.saFilesList == null) || (false == dataExchange.saFilesList.Any()))
                return (Utils.RC)(Utils.SpecialValues.nothingToDo);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Same shape as CombineFilesList, except that the helper receives the exchange object
        /// without ref.
        /// </summary>
        public Utils.RC CollageFilesList(ref ITaskProc.Collage_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.CollageFilesList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.CollageFilesList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // File List
        //

        private Utils.RC ValidateSettings(ITaskProc.GetList_DataExchange dataExchange)
        {
            // Listing needs an existing local file. Unlike conversion and printing, a URL is not
            // accepted here.
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(GetList_DataExchange) entry");

            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (!Utils.FSExtensions.FileExists(dataExchange.sFile))
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

                return (Utils.RC)(Utils.SpecialValues.FileNotExist);
            }

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Lists the contents of the file through the caller-chosen helper. There is no
        /// SrcFileKeeper, so the helper sees the caller's own path.
        /// </summary>
        public Utils.RC GetFilesList(ref ITaskProc.GetList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFilesList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetFilesList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // Multiple File Print
        //

        private Utils.RC ValidateSettings(ITaskProc.PrintList_DataExchange dataExchange)
        {
            // Printing several files requires both the shared CommonPrintSettings and the
            // itemsList. An empty list still passes validation.
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.CommonPrintSettings)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.itemsList)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Prints a list of files with one helper call. There is no SrcFileKeeper and no exception
        /// handling, so the helper works on the caller's paths.
        /// </summary>
        public Utils.RC PrintFiles(ref ITaskProc.PrintList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.PrintFiles() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // ReleaseSession uses CommonPrintSettings.sPrinterName, which is safe to read because
            // validation already rejected a null CommonPrintSettings.
            if (dataExchange.bStartNewPrintSession)
                GetPrintersAbilities()?.ReleaseSession(dataExchange.CommonPrintSettings.sPrinterName);

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.PrintFiles(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }
        
        //
        // File List and Combine and Print
        //

        private Utils.RC ValidateSettings(ITaskProc.CombineAndPrintList_DataExchange dataExchange)
        {
            // The combine-and-print variant takes its printer from PrintSettings rather than
            // CommonPrintSettings. It still requires a non-null itemsList.
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.PrintSettings)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.itemsList)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Overload for combine-and-print exchanges. The flow matches the list overload, but the
        /// session release reads the printer name from PrintSettings.
        /// </summary>
        public Utils.RC PrintFiles(ref ITaskProc.CombineAndPrintList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.PrintFiles() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            if (dataExchange.bStartNewPrintSession)
                GetPrintersAbilities()?.ReleaseSession(dataExchange.PrintSettings.sPrinterName);

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.PrintFiles(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // IMAP
        //

        private Utils.RC ValidateSettings(ITaskProc.IMAP_FoldersList_DataExchange dataExchange)
        {
            // All IMAP validators only reject a null exchange object. Server details are left for
            // the helper to check.
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        /// <summary>
        /// Runs the helper's CheckConnection with the exchange object passed without ref, then
        /// clears the helper folder.
        /// </summary>
        public Utils.RC CheckIMAPConnection(ref ITaskProc.IMAP_CheckConnection_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.CheckIMAPConnection() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.CheckConnection(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        public Utils.RC GetIMAPFoldersList(ref ITaskProc.IMAP_FoldersList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetIMAPFoldersList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Lists folders through the caller-chosen IMAP helper. A null helper yields NoHelpers.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetFoldersList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.IMAP_MessagesList_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC GetIMAPMessagesList(ref ITaskProc.IMAP_MessagesList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetIMAPMessagesList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Message lists come from the helper named in the exchange object, so any helper id
            // can be routed here.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetMessagesList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.IMAP_Messages_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC GetIMAPMessages(ref ITaskProc.IMAP_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetIMAPMessages() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Fetches messages. Any files the helper leaves in the shared temp folder are removed
            // by the ClearHelperFolder call that follows.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetIMAPMessages(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.IMAP_MessagesActions_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC DoIMAPMessageActions(ref ITaskProc.IMAP_MessagesActions_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.DoIMAPMessageActions() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Applies the requested message actions through the helper. The result code is
            // returned after the folder is cleared.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.DoIMAPMessageActions(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // POP3
        //

        public Utils.RC GetPOP3MessageInfoList(ref ITaskProc.POP3_MessageInfoList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetPOP3MessageInfoList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetPOP3MessageInfoList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
            // This method and CheckPOP3MailBoxSettings return without ClearHelperFolder, while
            // GetPOP3Messages and DeletePOP3Messages clear it.
            return rc;
        }

        public Utils.RC CheckPOP3MailBoxSettings(ref ITaskProc.POP3_CheckMailBoxSettings_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.CheckPOP3MailBoxSettings() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // The mailbox check calls CheckMailBoxSettings on the helper and returns its code
            // unchanged.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.CheckMailBoxSettings(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);
            return rc;
        }

        public Utils.RC GetPOP3Messages(ref ITaskProc.POP3_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetPOP3Messages() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Downloads messages through the helper, then empties the shared temp folder.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetPOP3Messages(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        public Utils.RC DeletePOP3Messages(ref ITaskProc.POP3_MessagesDelete_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.DeletePOP3Messages() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Deletes messages through the helper, then empties the shared temp folder.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.DeletePOP3Messages(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// The four POP3 validators only reject a null exchange object.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.POP3_MessageInfoList_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        private Utils.RC ValidateSettings(ITaskProc.POP3_Messages_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        private Utils.RC ValidateSettings(ITaskProc.POP3_CheckMailBoxSettings_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        private Utils.RC ValidateSettings(ITaskProc.POP3_MessagesDelete_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // PDF Sign
        //

        private Utils.RC ValidateSettings(ITaskProc.PDFSign_DataExchange dataExchange)
        {
            // PDF signing needs an existing local source file. URLs are rejected as FileNotExist.
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(PDFSign_DataExchange) entry");

            if (dataExchange == null)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (!Utils.FSExtensions.FileExists(dataExchange.sFile))
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

                return (Utils.RC)(Utils.SpecialValues.FileNotExist);
            }

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC SignFile(ref ITaskProc.PDFSign_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.SignFile() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Signs through the caller-chosen helper with no SrcFileKeeper, so the helper works on
            // the caller's own path. Exceptions reach the caller without clearing the folder.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.SignFile(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // Sign (like PDF Sign, but for any file)
        //

        private Utils.RC ValidateSettings(ITaskProc.Sign_DataExchange dataExchange)
        {
            // The general signing validator applies the same local-file rule as PDF signing.
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.ValidateSettings(Sign_DataExchange) entry");

            if (dataExchange == null)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (!Utils.FSExtensions.FileExists(dataExchange.sFile))
            {
                Logging.ErrorMsgToLog(m_gs?.m_sLogFilePath, "Unable to find file: '" + dataExchange.sFile + "'");

                return (Utils.RC)(Utils.SpecialValues.FileNotExist);
            }

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC SignFile(ref ITaskProc.Sign_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.SignFile() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // The overload is chosen by the compile-time exchange type. Each overload forwards to
            // the helper's matching SignFile.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.SignFile(ref dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        //
        // ToBePrinted
        //
        public Utils.RC GetDocToBePrintedInfo(ref ITaskProc.GetToBePrintedInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetDocToBePrintedInfo() entry");

            // rc starts as unknownError and is returned as the result unless an exception carrying
            // an "rc" entry replaces it.
            Utils.RC rc = (Utils.RC)(Utils.SpecialValues.unknownError);

            string sSrcFile2Resume = dataExchange.sFile;

            try
            {
                // Same frame as GetDocInfo: sFile may be swapped inside the keeper scope, finally
                // restores it, and the helper folder is cleared on every exit.
                using (new SrcFileKeeper(ref dataExchange.sFile, m_gs?.m_sLogFilePath, GetHelperFolder(), (bool)m_gs?.m_bUseCopyOfTheSourceFile))
                {
                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetPages) != 0)
                    {
                        if (0 != (uint)rc) return rc;   // nothing to do if error
                    }

                    if ((dataExchange.nMode & ITaskProc.EGetInfoMode.GetColorPages) != 0)
                    {
                        if (0 != (uint)rc) return rc;   // nothing to do if error
                    }
                }
            }
            catch (Exception e)
            {
                if (TryGetRetcode(e, ref rc))
                    return rc;

                throw;
            }
            finally
            {
                ClearHelperFolder();
                dataExchange.sFile = sSrcFile2Resume;
            }

            return rc;
        }

        //
        // FTP
        //

        public Utils.RC GetFTPItemsList(ref ITaskProc.FTP_ItemsList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFTPItemsList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // FTP listing is delegated to the caller-chosen helper, after the null check below.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetFTPItemsList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        /// <summary>
        /// The FTP, SFTP and upload validators only reject a null exchange object. Host and
        /// credentials are left to the helper.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.FTP_ItemsList_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }
    
        public Utils.RC GetFTPItems(ref ITaskProc.FTP_Items_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetFTPItems() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Downloads FTP items through the helper, then clears the shared folder.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetFTPItems(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }
    
        private Utils.RC ValidateSettings(ITaskProc.FTP_Items_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // SFTP
        //

        public Utils.RC GetSFTPItemsList(ref ITaskProc.SFTP_ItemsList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetSFTPItemsList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // SFTP listing follows the same shape as FTP, with its own exchange type.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetSFTPItemsList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.SFTP_ItemsList_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC GetSFTPItems(ref ITaskProc.SFTP_Items_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetSFTPItems() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Downloads SFTP items through the helper, then clears the shared folder.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetSFTPItems(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.SFTP_Items_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // UploadFTPItems
        //

        public Utils.RC UploadFTPItems(ref ITaskProc.FTP_UploadItems_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.UploadFTPItems() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Uploads through the caller-chosen helper, and a null helper yields NoHelpers.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.UploadFTPItems(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.FTP_UploadItems_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // UploadSFTPItems
        //

        public Utils.RC UploadSFTPItems(ref ITaskProc.SFTP_UploadItems_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.UploadSFTPItems() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // SFTP upload mirrors the FTP upload flow.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.UploadSFTPItems(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.SFTP_UploadItems_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // SMTP
        //

        public Utils.RC SendSMTPMessages(ref ITaskProc.SMTP_SendMessages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.SendSMTPMessages() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Sends through the caller-chosen helper and clears the folder afterwards.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.SendSMTPMessages(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        public Utils.RC CheckSMTPConnection(ref ITaskProc.SMTP_SendMessages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.CheckSMTPConnection() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // The connection check reuses the send-messages exchange type and its validator, so it
            // has the same null-only check.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.CheckSMTPConnection(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.SMTP_SendMessages_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        //
        // HTTP
        //

        public Utils.RC UploadHTTPItems(ref ITaskProc.HTTP_Upload_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.UploadHTTPItems() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Uploads the listed items to sURL through the caller-chosen helper.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.UploadHTTPItems(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }

        private Utils.RC ValidateSettings(ITaskProc.HTTP_Upload_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            // An empty URL or a missing items list is rejected as incorrectArg before any helper
            // is built.
            if (string.IsNullOrEmpty(dataExchange.sURL))
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            if (null == dataExchange.itemsList)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }

        public Utils.RC GetPrintProfilesList(ref ITaskProc.PrintProfilesList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            Logging.SpannedMsgToLog(m_gs?.m_sLogFilePath, "DIHelper.GetPrintProfilesList() entry");

            Utils.RC rc = ValidateSettings(dataExchange);
            if (0 != (uint)rc)
                return rc;

            // Print profiles are listed by the caller-chosen helper. Only a null exchange object
            // is rejected beforehand.
            rc = (Utils.RC)(GetHelper(dataExchange.helperID)?.GetPrintProfilesList(dataExchange, ls) ?? (Utils.RC)Utils.SpecialValues.NoHelpers);

            ClearHelperFolder();
            return rc;
        }
        /// <summary>
        /// Null check only. An empty or unknown helperID is left for GetHelper, which returns null
        /// and so yields NoHelpers.
        /// </summary>
        private Utils.RC ValidateSettings(ITaskProc.PrintProfilesList_DataExchange dataExchange)
        {
            if (null == dataExchange)
                return (Utils.RC)(Utils.SpecialValues.incorrectArg);

            return (Utils.RC)(Utils.SpecialValues.success);
        }
    }
}
