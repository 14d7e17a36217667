using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary> A source format a target format can be made from ([Result] SrcFormat_i F_j of GetConversionsForFormat). </summary>
    internal class SupportedFormat
    {
        internal FileType fileType;
        internal ITaskProc.EHelperID helperID;

        internal void Set(IniFile ini, string section, string key)
        {
            ini.SetInt(section, key, (int)fileType, 0);
            ini.SetInt(section, key, (int)helperID, 1);
        }
    }

    /// <summary>
    /// Conversions: the format → helper choice (the helpers' own FillHelperInfo lists, in the order of Preferred)
    /// and the fallback to the next helper while the engine allows it (bCanTryAnotherHelper).
    /// </summary>
    internal class ConvertWrapper
    {
        readonly TLCore tlc;
        readonly Dictionary<(ITaskProc.EProcID, ITaskProc.EHelperID), ITaskProc.CHelperInfo> helperInfos = new Dictionary<(ITaskProc.EProcID, ITaskProc.EHelperID), ITaskProc.CHelperInfo>();

        /// <summary> Helpers tried first, in this order (internal engines before the Office/CAD hosts; AsposeWords lays out HTML, which AsposePDF here does not load); the others follow. </summary>
        static readonly ITaskProc.EHelperID[] Preferred =
        {
            ITaskProc.EHelperID.PatagamesPdfium, ITaskProc.EHelperID.GDIImage, ITaskProc.EHelperID.GPHelper,
            ITaskProc.EHelperID.TEXT, ITaskProc.EHelperID.XML, ITaskProc.EHelperID.PdfSharpHelper, ITaskProc.EHelperID.XPSHelper,
            ITaskProc.EHelperID.ComicBookHelper, ITaskProc.EHelperID.CADHelper, ITaskProc.EHelperID.ImageMagickHelper,
            ITaskProc.EHelperID.AsposeWords, ITaskProc.EHelperID.AsposePDF, ITaskProc.EHelperID.AsposeCells,
            ITaskProc.EHelperID.ABCPDF, ITaskProc.EHelperID.ABCImageHelper, ITaskProc.EHelperID.EOPdf,
            ITaskProc.EHelperID.Rebex, ITaskProc.EHelperID.VCardHelper, ITaskProc.EHelperID.VCalHelper,
            ITaskProc.EHelperID.ZplHelper, ITaskProc.EHelperID.ZebraHelper, ITaskProc.EHelperID.GhostScript,
            ITaskProc.EHelperID.GhostPCL, ITaskProc.EHelperID.GhostXPS, ITaskProc.EHelperID.ChromeHelper,
            ITaskProc.EHelperID.OpenOffice, ITaskProc.EHelperID.Word, ITaskProc.EHelperID.Excel, ITaskProc.EHelperID.PowerPoint,
        };

        internal ConvertWrapper(TLCore tlc)
        {
            this.tlc = tlc;
        }

        /// <summary> The helpers, in the order they are tried. </summary>
        IEnumerable<ITaskProc.EHelperID> AllHelpers()
        {
            var all = Enum.GetValues(typeof(ITaskProc.EHelperID)).Cast<ITaskProc.EHelperID>().Where(h => h != ITaskProc.EHelperID.Unknown && (int)h < 1000);
            return Preferred.Concat(all.Except(Preferred));
        }

        ITaskProc.CHelperInfo GetHelperInfo(ITaskProc.EProcID procID, ITaskProc.EHelperID helperID)
        {
            if (this.helperInfos.TryGetValue((procID, helperID), out var hinfo))
                return hinfo;
            hinfo = new ITaskProc.CHelperInfo { procedureID = procID };
            try
            {
                if (this.tlc.tpImpl.GetHelperInfo(helperID, ref hinfo) != RC.Success)
                    hinfo = null;
            }
            catch (Exception)
            {
                // a helper whose host cannot be started here
                hinfo = null;
            }
            return this.helperInfos[(procID, helperID)] = hinfo;
        }

        /// <summary> Helpers that convert srcf into dstf, in the order they are tried. </summary>
        internal List<ITaskProc.EHelperID> GetHelpers(FileType srcf, FileType dstf, ICollection<int> disabled = null)
        {
            return GetHelpers(ITaskProc.EProcID.ConvertFile, srcf, dstf, disabled);
        }

        /// <summary> Helpers that run procID on srcf (making dstf, unless it is Unknown), in the order they are tried. </summary>
        internal List<ITaskProc.EHelperID> GetHelpers(ITaskProc.EProcID procID, FileType srcf, FileType dstf, ICollection<int> disabled)
        {
            var src = (ITaskProc.EFileType)(int)srcf;
            var dst = (ITaskProc.EFileType)(int)dstf;
            var list = new List<ITaskProc.EHelperID>();
            foreach (var h in AllHelpers())
            {
                if (disabled != null && disabled.Contains((int)h))
                    continue;
                var hinfo = GetHelperInfo(procID, h);
                if (hinfo?.srcFilesList != null && hinfo.srcFilesList.Contains(src)
                    && (dstf == FileType.Unknown || (hinfo.dstFilesList != null && hinfo.dstFilesList.Contains(dst))))
                    list.Add(h);
            }
            return list;
        }

        /// <summary>
        /// Runs the job with each helper in turn until one succeeds or the engine says that no other helper
        /// may try (dx.bCanTryAnotherHelper); run sets the helper into the job's data and runs it.
        /// </summary>
        internal RC TryHelpers(List<ITaskProc.EHelperID> helpers, ITaskProc.CDataExchange dx, Func<ITaskProc.EHelperID, RC> run)
        {
            RC rc = RC.FileFormatNotSupported;
            foreach (var helperID in helpers)
            {
                dx.bCanTryAnotherHelper = true;
                this.tlc.log.ClearTPHelperLog();
                rc = run(helperID);
                this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
                if (rc == RC.Success || !dx.bCanTryAnotherHelper)
                    break;
            }
            return rc;
        }

        /// <summary> Helpers that tell mode (blank pages, barcodes…) of a srcf file, in the order they are tried. </summary>
        internal List<ITaskProc.EHelperID> GetInfoHelpers(FileType srcf, ITaskProc.EGetInfoMode mode)
        {
            var src = (ITaskProc.EFileType)(int)srcf;
            return AllHelpers().Where(h =>
            {
                var hinfo = GetHelperInfo(ITaskProc.EProcID.GetDocInfo, h);
                return hinfo?.srcFilesList != null && hinfo.getInfoMode != null && hinfo.srcFilesList.Contains(src) && hinfo.getInfoMode.Contains(mode);
            }).ToList();
        }

        internal bool CanConvert(FileType srcf, FileType dstf, out ITaskProc.EHelperID helperID)
        {
            helperID = GetHelpers(srcf, dstf).DefaultIfEmpty(ITaskProc.EHelperID.Unknown).First();
            return helperID != ITaskProc.EHelperID.Unknown;
        }

        /// <summary> For each target format, the source formats it can be made from. </summary>
        internal RC GetConversionsForFormatList(List<FileType> dstFormats, out List<List<SupportedFormat>> conversionsList)
        {
            conversionsList = new List<List<SupportedFormat>>();
            var srcFormats = Enum.GetValues(typeof(FileType)).Cast<FileType>().Distinct().Where(f => f != FileType.Unknown).ToList();
            foreach (var dstf in dstFormats)
            {
                var list = new List<SupportedFormat>();
                foreach (var srcf in srcFormats)
                    if (CanConvert(srcf, dstf, out var helperID))
                        list.Add(new SupportedFormat { fileType = srcf, helperID = helperID });
                conversionsList.Add(list);
            }
            return RC.Success;
        }

        /// <summary>
        /// Converts filepath into [Query] OutFolder as [Query] OutFormat ([OutFormat_&lt;Name&gt;] settings, the
        /// EditOper_&lt;n&gt;_&lt;ProcId&gt; sections, [General] PageRange, [Convert] ExistingFileActions).
        /// </summary>
        internal RC Convert(IniFile ini, string filepath, ref string errorDetails, List<Tp_ConvertedFile> outFiles, out List<Archive.Entry> extractedFiles)
        {
            extractedFiles = null;
            RC rc = this.tlc.GetFileType(filepath, out FileType srcf, out _);
            if (rc != RC.Success)
            {
                errorDetails = $"Unknown type of \"{filepath}\"";
                return rc;
            }
            var dstf = Func.GetFileType(ini, Tags.Ini.Query, Tags.Ini.OutFormat, this.tlc.fileInfo);
            // "apply the edit operations, keep the format"
            if (dstf == FileType.SCRIPT_Common_File || dstf == FileType.SCRIPT_Common_Raster)
                dstf = srcf;

            var saveSettings = MakeSaveSettings(ini, dstf, FilesInfo.IsRaster(srcf) ? filepath : null);
            if (saveSettings == null)
            {
                errorDetails = $"Cannot convert to {Name(dstf)}";
                return RC.FileFormatNotSupported;
            }
            // [Convert] RemoveBlankPages (the Convert dialogs' "Remove blank pages"): only the range's pages that are not blank
            if (ini.GetBool(Converter.IniSection_Convert, "RemoveBlankPages"))
            {
                var q = (IniFile)ini.Clone();
                q.SetString(Tags.Ini.Query, Tags.Ini.Filepath, filepath);
                q.SetString(Tags.Ini.Query, "PageRange", saveSettings.sPageRange);
                string details = null, notEmpty = this.tlc.Fiwr.GetNotEmptyPages(q, ref details) == RC.Success ? q.GetString(Tags.Ini.Result, "PageRange") : null;
                if (!notEmpty.IsNullOrEmpty())
                    saveSettings.sPageRange = notEmpty;
            }

            var dx = new ITaskProc.Convert_DataExchange
            {
                sFile = this.tlc.AliasedFile(filepath),
                jobIniFile = ini,
                SaveSettings = saveSettings,
                EditOperationsList = GetEditOperations(ini),
            };
            dx.mw.srcDocPath = dx.mw.srcFilepath = ini.GetString(Tags.Ini.Query, Converter.IniEntry_OriginalFilepath, filepath);
            // [Convert] Grayscale (2Pdf's "Grayscale"): the pages in gray, rendered at the resolution of the file made
            if (ini.GetBool(Converter.IniSection_Convert, "Grayscale") && saveSettings is ITaskProc.CRasterSaveSettings gray)
                dx.EditOperationsList.Add(new ITaskProc.CPageGrayscale { sPageRange = "all", nResolution = gray.nResolution });
            // a resize in pixels (2Img's "Resize output image") is the pixels of the image made: at its resolution
            if (FilesInfo.IsRaster(dstf) && saveSettings is ITaskProc.CRasterSaveSettings raster)
                foreach (var r in dx.EditOperationsList.OfType<ITaskProc.CPageResize>().Where(r => r.units == ITaskProc.EUnitMeasure.pixels))
                    r.nResolution = raster.nResolution;
            // no template: the engine's own names
            dx.mw.outFileNameTemplate = ini.GetString(Tags.Ini.Query, "OutFileNameTemplate", ini.GetString(Converter.IniSection_Convert, "OutFileNameTemplate"));
            // {*SrcFilePages} is the source's page count (the helpers give none, or the count of the pages they write)
            if (dx.mw.outFileNameTemplate?.IndexOf("SrcFilePages", StringComparison.OrdinalIgnoreCase) >= 0)
                dx.mw.srcFilePages = this.tlc.Fiwr.FastGetPagesCount(filepath);
            // {*Author} and {*Creator} of the texts put on the pages are the source PDF's (nothing else gives them)
            if (srcf == FileType.Pdf && dx.EditOperationsList.OfType<ITaskProc.CTextOnPageWatermarkBase>().Any(t => Regex.IsMatch(t.sTemplate ?? "", @"\{\*?(author|creator)\}", RegexOptions.IgnoreCase)))
            {
                var md = new ITaskProc.GetInfo_DataExchange { sFile = filepath, nMode = ITaskProc.EGetInfoMode.GetFileMetadata, sPageRange = "all" };
                var info = this.tlc.tpImpl.GetDocInfo(ref md) == RC.Success ? md.metadataList?.OfType<ITaskProc.FileMetadataPdf>().FirstOrDefault()?.info : null;
                if (info != null)
                {
                    info.TryGetValue(ITaskProc.FileMetadataPdf.PDF_Author, out dx.mw.author);
                    info.TryGetValue(ITaskProc.FileMetadataPdf.PDF_Creator, out dx.mw.creator);
                }
            }
            // the pages go into the file CombineFile of the out folder
            var combineFile = ini.GetString($"{Converter.IniSection_OutFormat}_{FormatName(dstf)}", "CombineFile");
            if (!combineFile.IsNullOrEmpty())
                dx.mw.outFileNameTemplate = combineFile;
            var pwd = ini.GetEncryptedStringList(TaskInvoker.IniSection_General, "SrcPwd");
            if (pwd != null)
                dx.saPassword.UnionWith(pwd);
            // the files made are opened again with their own password (Convert2Any's combining converts its encrypted temp files into CombineFile)
            if (saveSettings is ITaskProc.CPDFSaveSettings ps && !ps.sDstPassword.IsNullOrEmpty())
                dx.saPassword.Add(ps.sDstPassword);

            var helpers = GetHelpers(srcf, dstf, ini.GetIntList(TaskInvoker.IniSection_General, "DisabledHelpers"));
            if (helpers.Count == 0)
            {
                errorDetails = $"No helper converts {Name(srcf)} to {Name(dstf)}";
                return RC.FileFormatNotSupported;
            }
            // into an existing TIFF: the GP helper inserts at InsertTo (PDFium's TIFF saver writes a file of its own);
            // an image turned by an angle not a multiple of 90 (PDFium and GDI turn pages by right angles only): the GP helper turns it
            if (((dstf == FileType.Tiff && !combineFile.IsNullOrEmpty()) || (FilesInfo.IsRaster(srcf) && dx.EditOperationsList.OfType<ITaskProc.CPageRotate>().Any(r => r.angle % 90 != 0)))
                && helpers.Remove(ITaskProc.EHelperID.GPHelper))
                helpers.Insert(0, ITaskProc.EHelperID.GPHelper);

            rc = TryHelpers(helpers, dx, helperID =>
            {
                dx.helperID = helperID;
                dx.saOutFilesList.Clear();
                this.tlc.log.Info($"Convert {Name(srcf)} → {Name(dstf)} with {HelperName(helperID)}");
                RC hrc = this.tlc.tpImpl.ConvertFile(ref dx);
                if (hrc != RC.Success && dx.bCanTryAnotherHelper)
                    this.tlc.log.Warning($"{HelperName(helperID)}: {hrc.GetDescription()} {dx.lastError}");
                return hrc;
            });

            // the Office, HTML and mail helpers make the PDF without the edit operations: PDFium puts them on it (not into a CombineFile's other pages)
            if (rc == RC.Success && dstf == FileType.Pdf && dx.EditOperationsList.Count > 0 && !EditingHelpers.Contains(dx.helperID) && combineFile.IsNullOrEmpty())
                rc = EditPdfs(ini, dx, dx.EditOperationsList, "all");
            // the TEXT, comic book, vCard and vCalendar helpers lay out every page: PDFium keeps those of the page range
            if (rc == RC.Success && dstf == FileType.Pdf && RangelessHelpers.Contains(dx.helperID) && saveSettings.sPageRange != "all" && combineFile.IsNullOrEmpty())
                rc = EditPdfs(ini, dx, new List<ITaskProc.CPerPageAction>(), saveSettings.sPageRange);
            // (not the pages put into a CombineFile: they got their text layer when they were made)
            if (rc == RC.Success && dstf == FileType.Pdf && ini.GetBool($"{Converter.IniSection_OutFormat}_Pdf", "Ocr", false) && combineFile.IsNullOrEmpty())
                rc = Ocr(ini, dx.saOutFilesList);
            if (rc == RC.Success)
                outFiles.AddRange(dx.saOutFilesList.Select(f => new Tp_ConvertedFile { filepath = f.m_sFileName, fileType = dstf }));
            else if (!dx.lastError.IsNullOrEmpty())
                errorDetails = dx.lastError;
            return rc;
        }

        /// <summary> The helpers that lay out every page, whatever the page range. </summary>
        static readonly ITaskProc.EHelperID[] RangelessHelpers = { ITaskProc.EHelperID.TEXT, ITaskProc.EHelperID.ComicBookHelper,
            ITaskProc.EHelperID.VCardHelper, ITaskProc.EHelperID.VCalHelper };

        /// <summary> The helpers that apply the edit operations while they convert. </summary>
        static readonly ITaskProc.EHelperID[] EditingHelpers = { ITaskProc.EHelperID.PatagamesPdfium, ITaskProc.EHelperID.AsposePDF, ITaskProc.EHelperID.ABCPDF,
            ITaskProc.EHelperID.GDIImage, ITaskProc.EHelperID.GPHelper, ITaskProc.EHelperID.TEXT };

        /// <summary> Each PDF the conversion made gets the edit operations ops of made (pages of pageRange) from PDFium (its macros name the source). </summary>
        RC EditPdfs(IniFile ini, ITaskProc.Convert_DataExchange made, List<ITaskProc.CPerPageAction> ops, string pageRange)
        {
            foreach (var f in made.saOutFilesList)
            {
                // from a copy: PDFium keeps its source open
                var src = LongPath.Combine(FSExtensions.GetUniqueFolder(this.tlc.tempFolderPath, "edit_"), LongPath.GetFileName(f.m_sFileName));
                System.IO.File.Copy(f.m_sFileName, src);
                var ex = new ITaskProc.Convert_DataExchange { helperID = ITaskProc.EHelperID.PatagamesPdfium, sFile = src, jobIniFile = ini, EditOperationsList = ops,
                    SaveSettings = new ITaskProc.CPDFSaveSettings { sOutFolder = LongPath.Combine(LongPath.GetDirectoryName(src), "out"), sPageRange = pageRange } };
                ex.mw.srcFilepath = made.mw.srcFilepath;
                ex.mw.srcDocPath = made.mw.srcDocPath;
                RC rc = this.tlc.tpImpl.ConvertFile(ref ex);
                if (rc != RC.Success)
                    return rc;
                System.IO.File.Copy(ex.saOutFilesList[0].m_sFileName, f.m_sFileName, true);
            }
            return RC.Success;
        }

        /// <summary>
        /// [OutFormat_Pdf] Ocr: each PDF made gets the text layer of the engine's OCR (helper "OcrHelperId", by
        /// default TesseractOCR, which [General] UseOCR enables; languages of [Convert] OcrLanguages).
        /// </summary>
        RC Ocr(IniFile ini, List<ITaskProc.CFileData> files)
        {
            var languages = ini.GetIntList(Converter.IniSection_Convert, "OcrLanguages") ?? new List<int>();
            foreach (var f in files)
            {
                var ss = MakeSaveSettings(ini, FileType.Pdf);
                ss.sOutFolder = FSExtensions.GetUniqueFolder(this.tlc.tempFolderPath, "ocr_");
                ss.sPageRange = "all";
                var ox = new ITaskProc.OCR_DataExchange
                {
                    helperID = (this.tlc.tpImpl.LoadingSettings.GetValue("OcrHelperId") as ITaskProc.EHelperID?) ?? ITaskProc.EHelperID.TesseractOCR,
                    sFile = f.m_sFileName,
                    jobIniFile = ini,
                    SaveSettings = ss,
                    OCRLanguages = new HashSet<OCRLanguage>(languages.Select(l => (OCRLanguage)l)),
                };
                ox.mw.srcFilepath = f.m_sFileName;
                // the PDF made is already protected with the output password (the OCR pass keeps its security)
                if (ss is ITaskProc.CPDFSaveSettings ps && !ps.sDstPassword.IsNullOrEmpty())
                    ox.saPassword.Add(ps.sDstPassword);
                this.tlc.log.ClearTPHelperLog();
                RC rc = this.tlc.tpImpl.OCRFile(ref ox);
                this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
                if (rc != RC.Success)
                    return rc;
                System.IO.File.Copy(ox.saOutFilesList[0].m_sFileName, f.m_sFileName, true);
            }
            return RC.Success;
        }

        /// <summary> The first declared name of a helper id (EHelperID has other spellings as aliases). </summary>
        internal static string HelperName(ITaskProc.EHelperID h)
        {
            var f = typeof(ITaskProc.EHelperID).GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Static)
                .FirstOrDefault(x => (ITaskProc.EHelperID)x.GetValue(null) == h);
            return f?.Name ?? ((int)h).ToString();
        }

        /// <summary> The extension that names a file type in messages. </summary>
        string Name(FileType ft) => this.tlc.fileInfo.GetFileExtensionByType(ft, ft.ToString());

        /// <summary> The engine's save settings of the target format (made of the image rasterSource); null when the engine makes no such files. </summary>
        internal static ITaskProc.CSaveSettings MakeSaveSettings(IniFile ini, FileType dstf, string rasterSource = null)
        {
            ITaskProc.CSaveSettings ss;
            switch (dstf)
            {
                case FileType.Pdf: ss = new ITaskProc.CPDFSaveSettings(); break;
                case FileType.Png: ss = new ITaskProc.CPNGSaveSettings(); break;
                case FileType.Jpeg: ss = new ITaskProc.CJPEGSaveSettings(); break;
                case FileType.Tiff: ss = new ITaskProc.CTIFFSaveSettings(); break;
                case FileType.Bmp: ss = new ITaskProc.CBMPSaveSettings(); break;
                case FileType.Gif: ss = new ITaskProc.CGIFSaveSettings(); break;
                case FileType.Text: ss = new ITaskProc.CTEXTSaveSettings(); break;
                case FileType.Xps: ss = new ITaskProc.CXPSSaveSettings(); break;
                case FileType.DocX: ss = new ITaskProc.CDOCXSaveSettings(); break;
                case FileType.XlsX: ss = new ITaskProc.CXLSXSaveSettings(); break;
                case FileType.Ods: ss = new ITaskProc.CODSSaveSettings(); break;
                case FileType.PptX: ss = new ITaskProc.CPPTXSaveSettings(); break;
                case FileType.Rtf: ss = new ITaskProc.CRTFSaveSettings(); break;
                case FileType.Xml: ss = new ITaskProc.CXMLSaveSettings(); break;
                case FileType.Html: ss = new ITaskProc.CHTMLSaveSettings(); break;
                case FileType.Csv: ss = new ITaskProc.CCSVSaveSettings(); break;
                case FileType.Msg: ss = new ITaskProc.CMSGSaveSettings(); break;
                default: return null;
            }
            ss.sOutFolder = ini.GetString(Tags.Ini.Query, Tags.Ini.OutFolder);
            ss.sPageRange = ini.GetString(Tags.Ini.Query, "PageRange", ini.GetString(TaskInvoker.IniSection_General, "PageRange", "all"));
            ss.nOverwriteExistingFile = (ITaskProc.ExistingFileActions)ini.GetInt(Converter.IniSection_Convert, "ExistingFileActions", (int)ITaskProc.ExistingFileActions.Overwrite);

            var section = $"{Converter.IniSection_OutFormat}_{FormatName(dstf)}";
            if (ss is ITaskProc.CMultipageSaveSettings ms)
            {
                // PNG, JPEG, BMP and GIF hold one page: one file per page unless the request says otherwise.
                // the client's CombineToSinglePage (each input to one file of its own, combined afterwards) is the engine's AsIs,
                // its MultipageTIFF2JPG (2Img's TIFF "split into single pages") the engine's Split
                int multipageType = ini.GetInt(section, "MultipageType");
                if (ini.EntryExists(section, "MultipageType"))
                    ms.nMultipageMode = multipageType == (int)MultipageType.CombineToSinglePage ? ITaskProc.EMultipageMode.AsIs
                        : multipageType == (int)MultipageType.MultipageTIFF2JPG ? ITaskProc.EMultipageMode.Split : (ITaskProc.EMultipageMode)multipageType;
                else if (dstf == FileType.Png || dstf == FileType.Jpeg || dstf == FileType.Bmp || dstf == FileType.Gif)
                    ms.nMultipageMode = ITaskProc.EMultipageMode.Split;
                ms.splitStep = ini.GetInt(section, "SplitStep", ms.splitStep);
                // inserted into (or appended to) the existing file CombineFile at InsertTo (-1: at the end)
                if (!ini.GetString(section, "CombineFile").IsNullOrEmpty())
                {
                    ms.nMultipageMode = ITaskProc.EMultipageMode.Append;
                    ms.insertTo = ini.GetInt(section, "InsertTo", -1);
                    ms.nOverwriteExistingFile = ITaskProc.ExistingFileActions.CreateNewFile;
                }
            }
            if (ss is ITaskProc.CRasterSaveSettings rs)
            {
                var dpi = ini.GetInt(section, "HorResolution", -1);
                // else an image keeps its own (the helpers render its pages at 300 dpi), else the rasterization resolution of the 2Img settings
                try
                {
                    if (dpi <= 0 && rasterSource != null)
                        using (var img = System.Drawing.Image.FromFile(rasterSource))
                            dpi = Common.DPItoValidValue((decimal)img.HorizontalResolution);
                }
                catch (Exception)
                {
                    // an image System.Drawing does not read
                }
                if (dpi <= 0)
                    dpi = ini.GetInt(TaskInvoker.IniSection_General, "RasterizationResolution", -1);
                if (dpi > 0)
                    rs.nResolution = dpi;
            }
            switch (ss)
            {
                case ITaskProc.CPDFSaveSettings p: p.ps.Get(ini, section); p.bRasterize = p.ps.Rasterize; p.sDstPassword = ini.GetEncryptedString(Converter.IniSection_Convert, "DstPwd", null);
                    // PDFium saves a PDF/A, /E or /X through the helper of the loading setting "PDF.PdfAInsidePDFiumHelperId"
                    if (p.ps.FileFormat.HasValue) { p.pdfFormat = p.ps.FileFormat.Value; p.cnv2PDFA_InsidePatagamesPDFium = !Utils.FileFormat.PDF.IsRegular(p.pdfFormat); }
                    p.bText2Curves = p.ps.Text2Curves; p.bMinimumFileSize = p.ps.MinSize; p.sNewFileBookmarksTitleTemplate = p.ps.NewFileBookmarksTitleTemplate; break;
                case ITaskProc.CPNGSaveSettings p: p.ps.Get(ini, section); break;
                case ITaskProc.CJPEGSaveSettings j: j.js.Get(ini, section); break;
                case ITaskProc.CTIFFSaveSettings t: t.ts.Get(ini, section); break;
                case ITaskProc.CTEXTSaveSettings t: t.ts.Get(ini, section); break;
                case ITaskProc.CXPSSaveSettings x: x.xs.Get(ini, section); break;
            }
            return ss;
        }

        /// <summary> Name of the client's [OutFormat_&lt;Name&gt;] section of a format. </summary>
        static string FormatName(FileType ft)
        {
            switch (ft)
            {
                case FileType.Pdf: return "Pdf";
                case FileType.Png: return "Png";
                case FileType.Jpeg: return "Jpeg";
                case FileType.Tiff: return "Tiff";
                case FileType.Text: return "Text";
                case FileType.Xps: return "Xps";
                default: return ft.ToString();
            }
        }

        /// <summary> The per-page operations of the EditOper_&lt;n&gt;_&lt;ProcId&gt; sections, in the order of n (with the watermarks "for printing" when printing). </summary>
        internal List<ITaskProc.CPerPageAction> GetEditOperations(IniFile ini, bool printing = false)
        {
            var list = new List<ITaskProc.CPerPageAction>();
            EditOperationsHelper.EnumAllEditOperations(ini, (pid, section, n, data) =>
            {
                switch (data)
                {
                    case Tp_WatermarkBase w:
                        if (w.enabled && (printing || !w.forPrinting))
                            list.Add(w.To_CPerPageWatermark((iw, mw) => this.tlc.PrepareImageWatermark(iw, mw)));
                        break;
                    case Tp_RotatePages r:
                        list.Add(new ITaskProc.CPageRotate { sPageRange = r.pageRange, angle = r.angle, bClockwiseRotation = r.rotationClockwise });
                        break;
                    case Tp_CropSizeto c:
                        list.Add(c.To_CPageCrop());
                        break;
                    case Tp_Scale sc:
                        list.Add(new ITaskProc.CPageResize { sPageRange = sc.pageRange, units = (ITaskProc.EUnitMeasure)(int)sc.units, width = sc.width, height = sc.height, nFitMode = sc.fitMode, nResolution = (int)sc.dpi, bConsiderPageOrientation = false, tpobj = sc });
                        break;
                    case Tp_InsertBlankPages b:
                        // the size of the page of existingPageIndex (-1: of the last page); at "-1": after the last page; after "0": before page 1
                        bool first = b.insertAfter && b.pagesToInsert.ContainsKey("0");
                        list.Add(new ITaskProc.CInsertBlankPages
                        {
                            inserAfter = !first && (b.insertAfter || b.pagesToInsert.ContainsKey("-1")),
                            tpobj = b,
                            pagesToInsert = b.pagesToInsert.ToDictionary(p => p.Key == "-1" ? "last" : p.Key == "0" ? "1" : p.Key, p => p.Value.Select(x => new ITaskProc.CPageSizeToInsert { bUseExistingPageSize = true, nExistingPageIndex = x.existingPageIndex }).ToList()),
                        });
                        break;
                    case Tp_InsertPageFromFile f:
                        list.Add(new ITaskProc.CInsertPageFromFile { tpobj = f });
                        break;
                    case Tp_RemoveText t:
                        list.Add(new ITaskProc.CPageTextRemove { sTextTemplate = t.text, tpobj = t });
                        break;
                    case Tp_ReplaceColor rc:
                        list.Add(new ITaskProc.CPageReplaceColor { tpobj = rc });
                        break;
                    default:
                        this.tlc.log.Warning($"Edit operation \"{section}\" is not supported here; skipped");
                        break;
                }
                return true;
            }, true);
            return list;
        }

        /// <summary> Appends (or inserts) one PDF to another with Acrobat ([Query] Filepath into DstFilepath). </summary>
        internal RC AppendPDFToPDFViaAcrobat(IniFile ini, ref string errorDetails)
        {
            var src = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            var dst = ini.GetString(Tags.Ini.Query, "DstFilepath");
            var outFilepath = ini.GetString(Tags.Ini.Query, "OutFilepath", dst);
            var dx = new ITaskProc.Combine_DataExchange
            {
                helperID = ITaskProc.EHelperID.Acrobat,
                sFile = dst,
                jobIniFile = ini,
                saFilesList = new List<ITaskProc.Combine_DataExchange.InputFileInfo>
                {
                    new ITaskProc.Combine_DataExchange.InputFileInfo { filepath = dst, pages = -1 },
                    new ITaskProc.Combine_DataExchange.InputFileInfo { filepath = src, pages = -1 },
                },
                SaveSettings = new ITaskProc.CPDFSaveSettings
                {
                    sOutFolder = ini.GetBool(Tags.Ini.Query, "ToSourceFileFolder") ? LongPath.GetDirectoryName(src) : LongPath.GetDirectoryName(outFilepath),
                    sPageRange = ini.GetString(Tags.Ini.Query, "PageRange", "all"),
                    nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite,
                },
            };
            dx.mw.srcFilepath = dst;
            dx.mw.outFileNameTemplate = LongPath.GetFileName(outFilepath);
            RC rc = this.tlc.tpImpl.CombineFilesList(ref dx);
            this.tlc.log.TryAppendFromTPHelperLog_IfVerbose(rc, false);
            if (rc == RC.Success)
                TLCore.SetResultFiles(ini, dx.saOutFilesList.Select(f => f.m_sFileName));
            return rc;
        }

        /// <summary> Converts the pages of a PDF to CMYK into [Query] OutFilepath (with Ghostscript when UseGhostScript). </summary>
        internal RC Convert2CMYK(IniFile ini, ref string errorDetails)
        {
            var outFilepath = ini.GetString(Tags.Ini.Query, "OutFilepath");
            RC rc = ini.GetBool(Tags.Ini.Query, "UseGhostScript") ? Convert2CMYKViaGhostScript(ini, outFilepath, ref errorDetails) : ABCCMYKHelper.PDFToCMYK(ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath), outFilepath,
                ini.GetString(Tags.Ini.Query, "PageRange", "all"), ini.GetInt(Tags.Ini.Query, "Resolution", 300),
                ini.GetBool(Tags.Ini.Query, "SaveAlpha"), ini.GetString(Tags.Ini.Query, "IccProfile"), this.tlc.log, this.tlc.tempFolderPath);
            if (rc == RC.Success)
                TLCore.SetResultFiles(ini, new[] { outFilepath });
            return rc;
        }

        /// <summary> The pages with Ghostscript's CMYK devices: tiff32nc (a multipage TIFF) or jpegcmyk. </summary>
        RC Convert2CMYKViaGhostScript(IniFile ini, string outFilepath, ref string errorDetails)
        {
            var gsPath = GhostScriptHelper.GetGhostScriptExePath();
            if (gsPath == null)
            {
                errorDetails = "Ghostscript is not installed";
                return RC.eEC_ExternalApplicationNotSupported;
            }
            var ext = LongPath.GetExtension(outFilepath).ToLowerInvariant();
            var pageRange = ini.GetString(Tags.Ini.Query, "PageRange", "all");
            // Ghostscript's PageList takes ascending pages only: the range ("2-last", "3,1", "1;3") as its sorted runs
            if (pageRange != "all" && PageRangeWrapper.ToCompactForm(pageRange, this.tlc.Fiwr.FastGetPagesCount(ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath)), out var compact))
                pageRange = compact;
            bool jpeg = ext == ".jpg" || ext == ".jpeg";
            // a JPEG holds one image: the first page of the range, as the engine's CMYK renderer takes it
            if (jpeg)
                pageRange = pageRange == "all" ? "1" : pageRange.Split(',', '-')[0];
            var icc = ini.GetString(Tags.Ini.Query, "IccProfile");
            var args = $"-dNOPAUSE -dBATCH -dSAFER -sDEVICE={(jpeg ? "jpegcmyk" : "tiff32nc")} -r{ini.GetInt(Tags.Ini.Query, "Resolution", 300)}"
                + (pageRange == "all" ? "" : $" -sPageList={pageRange}") + (icc.IsNullOrEmpty() ? "" : $" -sOutputICCProfile=\"{icc}\"")
                + $" -sOutputFile=\"{outFilepath}\" \"{ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath)}\"";
            LongPath.GetDirectoryName(outFilepath).CreateFolder();
            this.tlc.log.Info($"{gsPath} {args}");
            if (Common.CallExecutable(gsPath, args, true, 10 * 60 * 1000) != 0 || !outFilepath.FileExists())
            {
                errorDetails = "Ghostscript failed";
                return RC.eEC_ConversionFailed;
            }
            return RC.Success;
        }
    }
}
