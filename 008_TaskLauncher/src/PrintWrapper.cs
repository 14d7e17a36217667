using System;
using System.Collections.Generic;
using System.Linq;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
    /// <summary> Printing of one file, and the print settings of a request ([Print] written by the client's Tp_PrintSettings). </summary>
    internal class PrintWrapper
    {
        readonly TLCore tlc = TLCore.Instance;

        /// <summary> The engine's print settings of the request: [Print] (printer, copies, collation, duplex…), [General] PageRange and RasterizationResolution. </summary>
        internal static ITaskProc.CPrintSettings GetPrintSettingsFromIni(IniFile ini)
        {
            const string section = Printer.IniSection_Print;
            var ps = new ITaskProc.CPrintSettings
            {
                sPrinterName = ini.GetString(section, "PrinterName", ""),
                nCopies = ini.GetInt(section, "Copies", 1),
                sPageRange = ini.GetString(TaskInvoker.IniSection_General, "PageRange", "all"),
                nPageRangeSelection = (ITaskProc.EPageRangeSelection)ini.GetInt(section, "PageRangeSelection", 0),
                rasterizationResolution = ini.GetInt(TaskInvoker.IniSection_General, "RasterizationResolution", 300),
            };
            if (ini.EntryExists(section, "Collate"))
                ps.nCollate = (ITaskProc.ECollationMode)ini.GetInt(section, "Collate");
            if (ini.EntryExists(section, "DuplexMode"))
                ps.nDuplexMode = (ITaskProc.EDuplexMode)ini.GetInt(section, "DuplexMode");
            if (ini.EntryExists(section, "ColorMode"))
                ps.nColorMode = (ITaskProc.EPrinterColorMode)ini.GetInt(section, "ColorMode");
            if (ini.EntryExists(section, "PageOrientation"))
                ps.nPageOrientation = (ITaskProc.EPageOrientation)ini.GetInt(section, "PageOrientation");
            if (ini.EntryExists(section, "PaperSizeID"))
                ps.nPaperSizeID = ini.GetInt(section, "PaperSizeID");
            if (ini.EntryExists(section, "SourceTrayID"))
                ps.nSourceTrayID = ini.GetInt(section, "SourceTrayID");
            var printToFile = Tp_PrintToFile.FromIni(ini, "PrintToFile");
            if (printToFile.enabled)
            {
                ps.bPrintToFile = true;
                ps.sPrintoutFilePath = printToFile.folder;
            }
            return ps;
        }

        /// <summary> Prints [Query] Filepath with the first helper that prints its type (the next one while the engine allows it), after its cover page, with its attachments by [Print] PrintAttachments; only the cover with [Print] PrintServicePagesOnly. </summary>
        internal RC PrintFile(IniFile ini, ref string errorDetails)
        {
            var attachments = (PrintAttachments)ini.GetInt(Printer.IniSection_Print, "PrintAttachments");
            if (attachments != PrintAttachments.DocumentOnly && !ini.GetBool(Printer.IniSection_Print, "PrintServicePagesOnly"))
                return PrintWithAttachments(ini, attachments, ref errorDetails);
            RC rc = PrintCoverPage(ini, ref errorDetails);
            if (rc != RC.Success || ini.GetBool(Printer.IniSection_Print, "PrintServicePagesOnly"))
                return rc;
            var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            rc = tlc.GetFileType(filepath, out FileType ft, out _);
            if (rc != RC.Success)
            {
                errorDetails = $"Unknown type of \"{filepath}\"";
                return rc;
            }
            var dx = new ITaskProc.Print_DataExchange
            {
                sFile = tlc.AliasedFile(filepath),
                jobIniFile = ini,
                PrintSettings = PrintListWrapper.AddItemPrintSettingsFromIni(ini, Printer.IniSection_Print),
            };
            dx.mw.srcDocPath = dx.mw.srcFilepath = ini.GetString(Tags.Ini.Query, Converter.IniEntry_OriginalFilepath, filepath);
            // the passwords of Print's password list open a protected document
            dx.saPassword.UnionWithCheckNull(ini.GetEncryptedStringList(TaskInvoker.IniSection_General, "SrcPwd"));
            dx.PrintSettings.printInWatermarks = tlc.Cfw.GetEditOperations(ini, true).OfType<ITaskProc.CPerPageWatermark>().ToList();
            if (string.IsNullOrEmpty(dx.PrintSettings.sPrinterName))
            {
                errorDetails = "No printer given";
                return RC.EPP_BadPrinterNameParam;
            }

            var helpers = GetPrintHelpers(ini, ft, out _);
            if (helpers.Count == 0)
            {
                errorDetails = $"No helper prints {ft}";
                return RC.FileFormatNotSupported;
            }
            rc = tlc.Cfw.TryHelpers(helpers, dx, helperID =>
            {
                dx.helperID = helperID;
                return tlc.tpImpl.PrintFile(ref dx);
            });
            // a page range that takes none of the document's pages: the Print action's "missing print page range" (an error only when it asks)
            if (rc == RC.ERR_PRINTING_NO_PAGES)
                rc = RC.NoPagesInRange;
            if (rc == RC.Success)
            {
                tlc.con.Ok($"Printed {dx.nPrintedPages} page(s)\n");
                ini.SetInt(Tags.Ini.Result, "PrintedPages", dx.nPrintedPages);
            }
            tlc.tlapp.ForceRefreshUI();
            return rc;
        }

        /// <summary>
        /// [Print] PrintAttachments: the document (not with AttachmentsOnly), then the attachments the engine extracts from it
        /// (ExtractFiles), with All also those of the attachments, each printed with the request's settings, the cover before
        /// the first; NoAttachmentToPrint when AttachmentsOnly or All finds none.
        /// </summary>
        RC PrintWithAttachments(IniFile ini, PrintAttachments mode, ref string errorDetails)
        {
            var files = new List<string>();
            RC rc = GetAttachments(ini, ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath), mode == PrintAttachments.All, files, ref errorDetails);
            var none = files.Count == 0 && mode != PrintAttachments.DocumentAndAttachments;
            if (rc != RC.Success || (none && mode == PrintAttachments.AttachmentsOnly))
                return rc != RC.Success ? rc : RC.NoAttachmentToPrint;
            if (mode != PrintAttachments.AttachmentsOnly)
                files.Insert(0, ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath));
            foreach (var file in files)
            {
                var job = (IniFile)ini.Clone();
                job.RemoveEntry(Printer.IniSection_Print, "PrintAttachments");
                job.SetString(Tags.Ini.Query, Tags.Ini.Filepath, file);
                if ((rc = PrintFile(job, ref errorDetails)) != RC.Success)
                    return rc;
                ini.RemoveEntry(Tags.Ini.Query, "CoverPageTemplate");   // the cover goes before the first file only
            }
            return none ? RC.NoAttachmentToPrint : RC.Success;   // for All, Print's "consider missing attachments as error" decides
        }

        /// <summary> The attachments of filepath extracted as the ExtractFiles verb does (with theirs when nested); none for a type that has none. </summary>
        RC GetAttachments(IniFile ini, string filepath, bool nested, List<string> files, ref string errorDetails)
        {
            var request = (IniFile)ini.Clone();
            request.SetString(Tags.Ini.Query, Tags.Ini.Filepath, filepath);
            request.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, tlc.tempFolderPath.GetUniqueFolder("att_"));
            RC rc = new TLCore.ExtractContentWrapper(tlc, request).ExtractFiles(ref errorDetails);
            for (int i = 0; rc == RC.Success && request.EntryExists(Tags.Ini.Result, $"F_{i}"); i++)
            {
                files.Add(request.GetString(Tags.Ini.Result, $"F_{i}"));
                if (nested)
                    rc = GetAttachments(ini, files[files.Count - 1], true, files, ref errorDetails);
            }
            return rc == RC.Extraction_FileTypeNotSuppored ? RC.Success : rc;
        }

        /// <summary>
        /// [Query] CoverPageTemplate (UTF-16 text of 018 Print): HTML with its macros expanded, or a ".cover" ini ([General]
        /// CoverPage=1) whose EditOper_ sections (text watermarks) go on a blank page. The engine makes a PDF page of it (on
        /// [Print] AdditionalPaperSize, the service pages' paper, when given), printed with the request's printer settings
        /// before the document; with [Print] CoverInTheSamePrintJob the document's pages are appended to it (the engine's
        /// combine) and [Query] Filepath becomes that file, which the caller prints as the document.
        /// </summary>
        RC PrintCoverPage(IniFile ini, ref string errorDetails)
        {
            var blob = ini.GetBlobRef(Tags.Ini.Query, "CoverPageTemplate");
            if (blob == null || blob.Length == 0)
                return RC.Success;
            var template = System.Text.Encoding.Unicode.GetString(blob);
            var cover = IniFile.FromString(template);
            var isCoverIni = cover != null && cover.GetBool(TaskInvoker.IniSection_General, "CoverPage");
            // HTML becomes a PDF page; the blank page of a ".cover" gets its edit operations in a second conversion
            var file = LongPath.Combine(tlc.tempFolderPath.GetUniqueFolder("cover_"), "cover.html");
            LongFile.WriteAllText(file, isCoverIni ? "<html><body></body></html>" : template, System.Text.Encoding.UTF8);
            var paper = Paper.PDFromString(ini.GetString(Printer.IniSection_Print, "AdditionalPaperSize"));
            var htmlPageSize = tlc.tpImpl.LoadingSettings.GetValue(ITaskProc.CLoadingSettings.PDF_FromHtmlPageSize);
            if (paper.inchX > 0)
                tlc.tpImpl.LoadingSettings.SetValue(ITaskProc.CLoadingSettings.PDF_FromHtmlPageSize, new ITaskProc.CPageSize { width = paper.inchX, height = paper.inchY });
            foreach (var request in isCoverIni ? new[] { new IniFile(), cover } : new[] { new IniFile() })
            {
                request.SetFileType(Tags.Ini.Query, Tags.Ini.OutFormat, tlc.fileInfo, FileType.Pdf);
                request.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, LongPath.GetDirectoryName(file).GetUniqueFolder("pdf_"));
                var pages = new List<Tp_ConvertedFile>();
                RC rc = tlc.Cfw.Convert(request, file, ref errorDetails, pages, out _);
                if (rc != RC.Success)
                    return rc;
                file = pages[0].filepath;
            }
            tlc.tpImpl.LoadingSettings.SetValue(ITaskProc.CLoadingSettings.PDF_FromHtmlPageSize, htmlPageSize);
            if (ini.GetBool(Printer.IniSection_Print, "CoverInTheSamePrintJob") && !ini.GetBool(Printer.IniSection_Print, "PrintServicePagesOnly"))
            {
                var combine = new IniFile();
                combine.SetFileType(Tags.Ini.Query, Tags.Ini.OutFormat, tlc.fileInfo, FileType.Pdf);
                combine.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, LongPath.GetDirectoryName(file));
                combine.SetString($"{Converter.IniSection_OutFormat}_Pdf", "CombineFile", LongPath.GetFileName(file));
                combine.CopyEntryFrom(ini, TaskInvoker.IniSection_General, TaskInvoker.IniSection_General, "PageRange");
                combine.CopyEntryFrom(ini, TaskInvoker.IniSection_General, TaskInvoker.IniSection_General, "SrcPwd");
                RC rc = tlc.Cfw.Convert(combine, ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath), ref errorDetails, new List<Tp_ConvertedFile>(), out _);
                ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, file);
                ini.RemoveEntry(TaskInvoker.IniSection_General, "PageRange");   // applied in the combine
                return rc;
            }

            var job = (IniFile)ini.Clone();
            job.RemoveEntry(Tags.Ini.Query, "CoverPageTemplate");
            job.RemoveEntry(Printer.IniSection_Print, "PrintServicePagesOnly");
            job.RemoveEntry(Printer.IniSection_Print, "PrintAttachments");   // the cover has none
            job.RemoveSection(Printer.IniSection_PrintPagesCollage);   // as the print list's additional pages: one page on the sheet
            job.RemoveEntry(TaskInvoker.IniSection_General, "PageRange");
            job.EnumSections("EditOper_")?.ForEach(job.RemoveSection);
            job.SetString(Tags.Ini.Query, Tags.Ini.Filepath, file);
            if (paper.inchX > 0)
                job.SetInt(Printer.IniSection_Print, "PaperSizeID", (int)PaperSizeId.PageSizeBased);   // the paper of the cover page's size
            return PrintFile(job, ref errorDetails);
        }

        /// <summary> [Result] HelperId that would print [Query] Filepath, HelperFlag: another helper may follow. </summary>
        internal RC GetResolvedPrintSettings(IniFile ini, ref string errorDetails)
        {
            var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
            RC rc = tlc.GetFileType(filepath, out FileType ft, out _);
            if (rc != RC.Success)
                return rc;
            var helpers = GetPrintHelpers(ini, ft, out var preference);
            ini.SetInt(Tags.Ini.Result, "HelperId", helpers.Count > 0 ? (int)helpers[0] : (int)HelperId.Unknown);
            ini.SetBool(Tags.Ini.Result, "HelperFlag", preference?.Item2 ?? helpers.Count > 1);
            return helpers.Count > 0 ? RC.Success : RC.FileFormatNotSupported;
        }

        /// <summary> The helpers that print ft, the one [Print] HelperPreference_n names for ft first (preference: that entry, when it prints ft). </summary>
        List<ITaskProc.EHelperID> GetPrintHelpers(IniFile ini, FileType ft, out Tuple<HelperId, bool> preference)
        {
            var helpers = tlc.Cfw.GetHelpers(ITaskProc.EProcID.Print, ft, FileType.Unknown, ini.GetIntList(TaskInvoker.IniSection_General, "DisabledHelpers"));
            var ps = new Tp_PrintSettings();
            ps.Get(ini, Printer.IniSection_Print);
            if (!ps.helperPreferences.TryGetValue(ft, out preference) || !helpers.Remove((ITaskProc.EHelperID)(int)preference.Item1))
                preference = null;
            else
                helpers.Insert(0, (ITaskProc.EHelperID)(int)preference.Item1);
            return helpers;
        }

        /// <summary> [Result] F_n = the file types some helper prints. </summary>
        internal RC GetPrintFormats(IniFile ini)
        {
            var formats = Enum.GetValues(typeof(FileType)).Cast<FileType>().Distinct()
                .Where(f => f != FileType.Unknown && tlc.Cfw.GetHelpers(ITaskProc.EProcID.Print, f, FileType.Unknown, null).Count > 0);
            TLCore.SetResultFiles(ini, formats.Select(f => ((int)f).ToString()));
            return RC.Success;
        }
    }
}
