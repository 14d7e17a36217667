using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.Win32;
using Utils;
using Utils.Gfx;

namespace CaldaZa
{
    /// <summary>
    /// Shared engine routines: output paths, page ranges, unit conversions (PDF units are points,
    /// 1/72 inch; ReachFramework units are 1/96 inch), collage geometry, watermark texts and fonts,
    /// external programs and a few file and string helpers.
    /// </summary>
    public static class Common
    {
        /// <summary>
        /// The longest output path GenerateFilePath makes; the file name is shortened to fit.
        /// </summary>
        public const int m_nMaxFilePathLen = FileTools.m_nMaxPathLen;

        const string sDefOutFileNameTemplate = "{*SrcFileName}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}";

        public enum EColorSpace
        {
            AsIs,
            Grayscale,
            BlackAndWhite
        }

        #region output paths

        /// <summary>
        /// Builds the output path: the name from mw.outFileNameTemplate (default
        /// "{*SrcFileName}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}") expanded on a copy of
        /// mw that holds the source path, page, page count, worksheet and extension of pgi; the
        /// folder from pgi (empty = the source file's folder). An existing file is replaced,
        /// skipped or given a new name " (n)" as pgi.m_nOverwriteExistingFile says. False when
        /// the file exists and is to be skipped (sOutFilePath is the existing path then) or no
        /// path can be made.
        /// </summary>
        public static bool GenerateFilePath(PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw, ref string sOutFilePath, int nMaxPathLen = m_nMaxFilePathLen)
        {
            return GenerateFilePath(mw?.outFileNameTemplate, pgi, sLogFilePath, mw, ref sOutFilePath, nMaxPathLen);
        }

        /// <summary>As GenerateFilePath, with the name template sFileNameTemplate.</summary>
        /// <summary>The output path of a file that the external application app writes.</summary>
        public static bool GenerateFilePath(PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw, ref string sOutFilePath, AppId app)
        {
            return GenerateFilePath(pgi, sLogFilePath, mw, ref sOutFilePath);
        }

        public static bool GenerateFilePath(string sFileNameTemplate, PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw, ref string sOutFilePath, int nMaxPathLen = m_nMaxFilePathLen)
        {
            try
            {
                MacrosWrapper mwCopy = PrepareMacros(pgi, mw);
                string sTemplate = string.IsNullOrEmpty(sFileNameTemplate) ? sDefOutFileNameTemplate : sFileNameTemplate;
                string sName = mwCopy.Expand(sTemplate, null, true).Replace('/', '\\');
                // Sub-folders of the template stay; each part is made a valid file name.
                sName = string.Join("\\", sName.Split(new char[] { '\\' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.MakeSafeFilename()));
                if (sName.Length == 0 || sName.StartsWith("."))
                    sName = "noname" + sName;

                string sFolder = pgi.m_sOutFolderPath;
                if (string.IsNullOrEmpty(sFolder))
                    sFolder = LongPath.GetDirectoryName(pgi.m_sSrcFilePath) ?? "";
                else
                    sFolder = mwCopy.Expand(sFolder, null, true);

                sOutFilePath = LongPath.Combine(sFolder, sName.Replace('\\', Path.DirectorySeparatorChar));
                bool bRes = CheckExistingFile(ref sOutFilePath, pgi.m_nOverwriteExistingFile, nMaxPathLen);
                Logging.SpannedMsgToLog(sLogFilePath, "GenerateFilePath(): '" + sOutFilePath + "'" + (bRes ? "" : " exists and is skipped"));
                return bRes;
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "GenerateFilePath() failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// A copy of mw (or a new one) holding the source path, page, page count (unless mw has
        /// the source's), worksheet, bookmark and destination extension of pgi.
        /// </summary>
        static MacrosWrapper PrepareMacros(PathGeneratorInfo pgi, MacrosWrapper mw)
        {
            MacrosWrapper mwCopy = mw != null ? mw.Clone() : new MacrosWrapper();
            if (pgi == null)
                return mwCopy;
            if (!string.IsNullOrEmpty(pgi.m_sSrcFilePath))
                mwCopy.srcFilepath = pgi.m_sSrcFilePath;
            if (!string.IsNullOrEmpty(pgi.m_sDstFileExt))
                mwCopy.dstFileExt = pgi.m_sDstFileExt;
            mwCopy.srcFilePage = pgi.m_nSrcPageNumber;
            if (pgi.m_nSrcPagesQty > 0 && mwCopy.srcFilePages <= 0)
                mwCopy.srcFilePages = pgi.m_nSrcPagesQty;
            if (!string.IsNullOrEmpty(pgi.m_sWorksheetName))
                mwCopy.worksheetName = pgi.m_sWorksheetName;
            if (!string.IsNullOrEmpty(pgi.m_sBookmarkName))
                mwCopy.FillMacrosFromDict(new Dictionary<string, string> { { "BookmarkName", pgi.m_sBookmarkName } });
            return mwCopy;
        }

        /// <summary>
        /// Prepares sFilePath for writing: the folder is created and the file name shortened to
        /// nMaxPathLen. An existing file: Overwrite keeps the path, CreateNewFile takes the first
        /// free "name (n).ext", Skip returns false.
        /// </summary>
        public static bool CheckExistingFile(ref string sFilePath, ITaskProc.ExistingFileActions nOverwriteExistingFile, int nMaxPathLen = m_nMaxFilePathLen)
        {
            string sFolder = LongPath.GetDirectoryName(sFilePath) ?? "";
            string sName = LongPath.GetFileNameWithoutExtension(sFilePath);
            string sExt = LongPath.GetExtension(sFilePath);
            // " (99)" is kept free for the copy number.
            int nMaxNameLen = nMaxPathLen - sFolder.Length - 1 - sExt.Length - 5;
            if (nMaxPathLen > 0 && sFilePath.Length > nMaxPathLen && nMaxNameLen > 0 && sName.Length > nMaxNameLen)
                sFilePath = LongPath.Combine(sFolder, sName.Substring(0, nMaxNameLen) + sExt);
            if (sFolder.Length > 0)
                sFolder.CreateFolder();

            if (!sFilePath.FileExists())
                return true;
            switch (nOverwriteExistingFile)
            {
                case ITaskProc.ExistingFileActions.Overwrite:
                    return true;
                case ITaskProc.ExistingFileActions.Skip:
                    return false;
                default:
                    sFilePath = FSExtensions.MakeFilenameUnique(sFilePath);
                    return true;
            }
        }

        /// <summary>
        /// File name for an extracted attachment: the mw.attachmentFileNameTemplate expanded with
        /// the attachment as source, or the cleaned name itself when there is no template.
        /// </summary>
        public static string СreateTheNameOfExtractedFile(ITaskProc.CDataExchange dataExchange, string sFileName)
        {
            string sClear = FileTools.ClearFileName(LongPath.GetFileName(sFileName ?? ""));
            MacrosWrapper mw = dataExchange?.mw;
            if (mw == null || string.IsNullOrEmpty(mw.attachmentFileNameTemplate))
                return sClear;
            MacrosWrapper mwCopy = mw.Clone();
            mwCopy.srcFilepath = sClear;
            mwCopy.dstFileExt = LongPath.GetExtension(sClear).TrimStart('.');
            mwCopy.containerName = LongPath.GetFileName(dataExchange.sFile ?? "");
            string sName = mwCopy.Expand(mw.attachmentFileNameTemplate, null, true).MakeSafeFilename();
            return sName.Length == 0 ? sClear : sName;
        }

        /// <summary>
        /// Extension (".pdf", ".tif" ...) of the files written with these save settings; null
        /// when the settings are none the engine knows.
        /// </summary>
        public static string GetFileExt(this object SaveSettings)
        {
            switch (SaveSettings)
            {
                case ITaskProc.CPDFSaveSettings _: return ".pdf";
                case ITaskProc.CXPSSaveSettings _: return ".xps";
                case ITaskProc.CJPEGSaveSettings _: return ".jpg";
                case ITaskProc.CBMPSaveSettings _: return ".bmp";
                case ITaskProc.CPNGSaveSettings _: return ".png";
                case ITaskProc.CGIFSaveSettings _: return ".gif";
                case ITaskProc.CTIFFSaveSettings _: return ".tif";
                case ITaskProc.CDOCXSaveSettings _: return ".docx";
                case ITaskProc.CODSSaveSettings _: return ".ods";
                case ITaskProc.CXLSXSaveSettings _: return ".xlsx";
                case ITaskProc.CTEXTSaveSettings _: return ".txt";
                case ITaskProc.CMSGSaveSettings _: return ".msg";
                case ITaskProc.CPPTXSaveSettings _: return ".pptx";
                case ITaskProc.CRTFSaveSettings _: return ".rtf";
                case ITaskProc.CXMLSaveSettings _: return ".xml";
                case ITaskProc.CHTMLSaveSettings _: return ".html";
                case ITaskProc.CCSVSaveSettings _: return ".csv";
                case ITaskProc.CSVGSaveSettings _: return ".svg";
                case ITaskProc.CDXFSaveSettings _: return ".dxf";
            }
            return null;
        }

        /// <summary>The file type written with these save settings; unknown for others.</summary>
        public static ITaskProc.EFileType GetFileTypeBySS(ITaskProc.CSaveSettings ss)
        {
            switch (ss)
            {
                case ITaskProc.CPDFSaveSettings _: return ITaskProc.EFileType.Pdf;
                case ITaskProc.CXPSSaveSettings _: return ITaskProc.EFileType.Xps;
                case ITaskProc.CJPEGSaveSettings _: return ITaskProc.EFileType.Jpeg;
                case ITaskProc.CBMPSaveSettings _: return ITaskProc.EFileType.Bmp;
                case ITaskProc.CPNGSaveSettings _: return ITaskProc.EFileType.Png;
                case ITaskProc.CGIFSaveSettings _: return ITaskProc.EFileType.Gif;
                case ITaskProc.CTIFFSaveSettings _: return ITaskProc.EFileType.Tiff;
                case ITaskProc.CDOCXSaveSettings _: return ITaskProc.EFileType.DocX;
                case ITaskProc.CODSSaveSettings _: return ITaskProc.EFileType.Ods;
                case ITaskProc.CXLSXSaveSettings _: return ITaskProc.EFileType.XlsX;
                case ITaskProc.CTEXTSaveSettings _: return ITaskProc.EFileType.Text;
                case ITaskProc.CMSGSaveSettings _: return ITaskProc.EFileType.Msg;
                case ITaskProc.CPPTXSaveSettings _: return ITaskProc.EFileType.PptX;
                case ITaskProc.CRTFSaveSettings _: return ITaskProc.EFileType.Rtf;
                case ITaskProc.CXMLSaveSettings _: return ITaskProc.EFileType.Xml;
                case ITaskProc.CHTMLSaveSettings _: return ITaskProc.EFileType.Html;
                case ITaskProc.CCSVSaveSettings _: return ITaskProc.EFileType.Csv;
                case ITaskProc.CSVGSaveSettings _: return ITaskProc.EFileType.Svg;
                case ITaskProc.CDXFSaveSettings _: return ITaskProc.EFileType.Dxf;
            }
            return ITaskProc.EFileType.unknown;
        }

        /// <summary>Type of the file from its content and extension; Unknown if not known.</summary>
        public static FileType GetFileType(string sFile)
        {
            FileType ft;
            FilesInfo.TryGetFileType(sFile, out ft);
            return ft;
        }

        #endregion

        #region page ranges

        /// <summary>
        /// The range written as plain page numbers "1,2,5" (1-based when nStartValue is 1):
        /// "all", "last", "n-" are expanded against nTotalPages, repeats are dropped with
        /// bSkipRepeatedPages. Null or empty means all pages; null for an invalid range.
        /// </summary>
        public static string GetAdoptedPageRange(string sPageRange, int nTotalPages, int nStartValue, bool bSkipRepeatedPages)
        {
            List<int> pages = GetPagesIndexes(sPageRange, nTotalPages, bSkipRepeatedPages);
            if (pages == null)
                return null;
            return string.Join(",", pages.Select(i => (i + nStartValue).ToString()));
        }

        /// <summary>
        /// Zero-based indexes of the range's pages, in the order written and with repeats; pages
        /// past the end are left out. Null if the range is invalid.
        /// </summary>
        static List<int> GetPagesIndexes(string sPageRange, int nTotalPages, bool bSkipRepeatedPages)
        {
            var indexes = new List<int>();
            string[] parts = (sPageRange ?? "").Split(new char[] { ',', ';' }).Select(p => p.Trim()).Where(p => p.Length > 0).ToArray();
            if (parts.Length == 0)
                parts = new string[] { Range.sALL };
            // Each part is parsed alone, so that a page named twice stays twice in the list.
            foreach (string part in parts)
            {
                List<int> partIndexes = null;
                if (!PageRangeWrapper.FromStringToIndexes(part, nTotalPages, ref partIndexes, false))
                    return null;
                indexes.AddRange(partIndexes);
            }
            if (bSkipRepeatedPages)
                indexes = indexes.Distinct().ToList();
            // a range wholly past the last page takes no page (callers take an empty range as all pages)
            return indexes.Count > 0 || nTotalPages == 0 ? indexes : null;
        }

        /// <summary>
        /// 1-based page numbers of the range, taking only even or odd pages as nPageRangeSelection
        /// says, reversed with bGetReversedOrder. In booklet mode they are put in the order of the
        /// booklet sheets (4 pages a sheet, blank pages past the end given as 0). Null when the
        /// range is not valid.
        /// </summary>
        public static List<int> GetPagesListFromRanges(int nTotalPages, string sPageRange, bool bGetReversedOrder, ITaskProc.EPageRangeSelection nPageRangeSelection,
            int nStartValue = 1, bool bSkipRepeatedPages = false, bool bKeepEmptiesInTheList = false, ITaskProc.EBookletBinding nBookletBinding = ITaskProc.EBookletBinding.Left,
            Duplex Duplexing = Duplex.Simplex, int nBookletImposition = 0)
        {
            List<int> indexes = GetPagesIndexes(sPageRange, nTotalPages, bSkipRepeatedPages);
            if (indexes == null)
                return null;
            List<int> pages = indexes.Select(i => i + nStartValue).ToList();
            pages = SelectPages(pages, bGetReversedOrder, nPageRangeSelection, nStartValue);
            // Callers pass the booklet mode here: the pages go in booklet order, with the blank
            // pages (0) kept in the list.
            if (bKeepEmptiesInTheList)
                pages = ToBookletOrder(pages, nBookletBinding);
            return pages;
        }

        /// <summary>
        /// 1-based page numbers of an adopted range ("1,2,5"), filtered and ordered as in
        /// GetPagesListFromRanges; an empty list for an invalid range.
        /// </summary>
        public static List<int> GetPagesListFromAdoptedRange(string sAdoptedPageRange, int nTotalPages, bool bReverseOrder, ITaskProc.EPageRangeSelection nPageRangeSelection)
        {
            List<int> indexes = GetPagesIndexes(sAdoptedPageRange, nTotalPages, false) ?? new List<int>();
            return SelectPages(indexes.Select(i => i + 1).ToList(), bReverseOrder, nPageRangeSelection, 1);
        }

        static List<int> SelectPages(List<int> pages, bool bReverseOrder, ITaskProc.EPageRangeSelection nPageRangeSelection, int nStartValue)
        {
            if (nPageRangeSelection == ITaskProc.EPageRangeSelection.Even)
                pages = pages.Where(p => (p - nStartValue + 1) % 2 == 0).ToList();
            else if (nPageRangeSelection == ITaskProc.EPageRangeSelection.Odd)
                pages = pages.Where(p => (p - nStartValue + 1) % 2 != 0).ToList();
            if (bReverseOrder)
                pages.Reverse();
            return pages;
        }

        /// <summary>
        /// Booklet order: the list is padded with 0 (blank) to a multiple of 4 and each sheet
        /// takes last, first, second, last but one. Right binding swaps the two pages of a side.
        /// </summary>
        static List<int> ToBookletOrder(List<int> pages, ITaskProc.EBookletBinding bookletBinding)
        {
            var padded = new List<int>(pages);
            while (padded.Count % 4 != 0)
                padded.Add(0);
            var result = new List<int>();
            for (int lo = 0, hi = padded.Count - 1; lo < hi; lo += 2, hi -= 2)
            {
                if (bookletBinding == ITaskProc.EBookletBinding.Right)
                    result.AddRange(new[] { padded[lo], padded[hi], padded[hi - 1], padded[lo + 1] });
                else
                    result.AddRange(new[] { padded[hi], padded[lo], padded[lo + 1], padded[hi - 1] });
            }
            return result;
        }

        /// <summary>
        /// Number of pages the range takes of a document of nDocPages pages (all when the range is
        /// empty); 0 for an invalid range.
        /// </summary>
        public static int CalculateTotalPagesQuantity(int nDocPages, string sPageRange, int nBegPage = 1, bool bSkipRepeatedPages = false)
        {
            List<int> indexes = GetPagesIndexes(sPageRange, nDocPages, bSkipRepeatedPages);
            return indexes == null ? 0 : indexes.Count;
        }

        /// <summary>
        /// The range as a RangesCollection: the pages in the order written, runs of following
        /// pages joined ("1,2,3,7" gives 1-3 and 7). Empty for an invalid range.
        /// </summary>
        public static RangesCollection GetRange(string sPageRange, int nTotalPages, int nStartValue, bool bSkipRepeatedPages)
        {
            var rc = new RangesCollection();
            List<int> indexes = GetPagesIndexes(sPageRange, nTotalPages, bSkipRepeatedPages);
            if (indexes == null || indexes.Count == 0)
                return rc;
            var runs = new List<string>();
            for (int i = 0; i < indexes.Count; i++)
            {
                int first = indexes[i];
                while (i + 1 < indexes.Count && indexes[i + 1] == indexes[i] + 1)
                    i++;
                runs.Add(first == indexes[i] ? (first + nStartValue).ToString() : (first + nStartValue) + "-" + (indexes[i] + nStartValue));
            }
            rc.Add(string.Join(",", runs));
            return rc;
        }

        /// <summary>Adds the pages of r (first to last) to the list; a null range adds nothing.</summary>
        public static void AddRangeToList(Range r, ref List<int> pagesList)
        {
            if (r == null)
                return;
            if (pagesList == null)
                pagesList = new List<int>();
            for (int i = r.m_nFirst; i <= r.m_nLast; i++)
                pagesList.Add(i);
        }

        /// <summary>The pages written as sorted runs, {1,2,3,5} giving "1-3,5".</summary>
        public static string ListToPagesRange(List<int> pages)
        {
            var runs = new List<string>();
            List<int> sorted = (pages ?? new List<int>()).Distinct().OrderBy(p => p).ToList();
            for (int i = 0; i < sorted.Count; i++)
            {
                int first = sorted[i];
                while (i + 1 < sorted.Count && sorted[i + 1] == sorted[i] + 1)
                    i++;
                runs.Add(first == sorted[i] ? first.ToString() : first + "-" + sorted[i]);
            }
            return string.Join(",", runs);
        }

        /// <summary>The numbers separated by commas, in list order: "3,1,2".</summary>
        public static string ListToString(List<int> list)
        {
            return list == null ? "" : string.Join(",", list);
        }

        /// <summary>True if the 1-based page nPage is in the range.</summary>
        public static bool IsPageInRange(int nPage, string sPageRange, int nTotalPages, int nStartValue)
        {
            List<int> indexes = GetPagesIndexes(sPageRange, nTotalPages, false);
            return indexes != null && indexes.Contains(nPage - nStartValue);
        }

        /// <summary>1-based pages of sRange1 that are also in sRange2, in the order of sRange1 (an empty sRange1: none).</summary>
        public static List<int> GetPageRangesIntersectionList(string sRange1, string sRange2, int nTotalPages)
        {
            List<int> first = (sRange1.IsNullOrEmpty() ? null : GetPagesIndexes(sRange1, nTotalPages, false)) ?? new List<int>();
            List<int> second = GetPagesIndexes(sRange2, nTotalPages, false) ?? new List<int>();
            return first.Where(second.Contains).Select(i => i + 1).ToList();
        }

        /// <summary>True for a Word range by section, such as "p2s1-p3s2" or "s2".</summary>
        public static bool IsWordStyleRange(string sPageRange)
        {
            return !string.IsNullOrEmpty(sPageRange) && Regex.IsMatch(sPageRange, @"(^|[,;\-\s])\s*(p\d+)?s\d+", RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// The list cut into lists of nPartSize items (one list when nPartSize is not above 0);
        /// null for an empty list.
        /// </summary>
        public static List<List<int>> SplitList(List<int> list, int nPartSize)
        {
            if (list == null || list.Count == 0)
                return null;
            if (nPartSize <= 0)
                nPartSize = list.Count;
            var parts = new List<List<int>>();
            for (int i = 0; i < list.Count; i += nPartSize)
                parts.Add(list.GetRange(i, Math.Min(nPartSize, list.Count - i)));
            return parts;
        }

        #endregion

        #region units

        public static decimal Points2PDF(decimal x) { return x; }
        public static decimal PDF2Points(decimal x) { return x; }
        public static decimal RF2Points(decimal x) { return x * 72 / 96; }
        public static decimal Pixels2PDF(decimal x, decimal dpi = 96) { return x * 72 / dpi; }
        public static decimal Pixels2PDF(decimal x, int dpi) { return Pixels2PDF(x, (decimal)dpi); }
        public static decimal Pixels2PDF(decimal x, float dpi) { return Pixels2PDF(x, (decimal)dpi); }
        public static decimal PDF2Pixels(decimal x, decimal dpi) { return x * dpi / 72; }
        public static decimal Inches2PDF(decimal x) { return x * 72; }
        public static decimal MM2PDF(decimal x) { return x * 72 / 25.4m; }
        public static decimal CM2PDF(decimal x) { return x * 72 / 2.54m; }
        public static decimal PDF2Inches(decimal x) { return x / 72; }
        public static decimal Points2Pixels(decimal x, decimal dpi) { return x * dpi / 72; }
        public static decimal Pixels2Points(decimal x, decimal dpi) { return x * 72 / dpi; }
        public static decimal MM2Pixels(decimal x, decimal dpi) { return x * dpi / 25.4m; }
        public static decimal CM2Pixels(decimal x, decimal dpi) { return x * dpi / 2.54m; }
        public static decimal Inches2Pixels(decimal x, decimal dpi) { return x * dpi; }
        public static decimal Pixels2Inches(decimal x, decimal dpi) { return x / dpi; }
        public static decimal MM2Inch(decimal x) { return x / 25.4m; }
        public static decimal Inch2MM(decimal x) { return x * 25.4m; }
        public static decimal MM2Points(decimal x) { return MM2PDF(x); }
        public static decimal CM2Points(decimal x) { return CM2PDF(x); }
        public static decimal Inches2Points(decimal x) { return Inches2PDF(x); }
        public static int InchesToTwips(decimal x) { return (int)Math.Round(x * 1440); }
        public static decimal Gradus2Radian(decimal x) { return x * (decimal)Math.PI / 180; }

        /// <summary>The angle brought into 0..359, -90 giving 270.</summary>
        public static int AngleTo360(int nAngle)
        {
            return ((nAngle % 360) + 360) % 360;
        }

        /// <summary>The resolution of an image, 96 when the image gives none.</summary>
        public static int DPItoValidValue(decimal dpi)
        {
            return dpi < 1 ? 96 : (int)Math.Round(dpi);
        }

        public static int DivRemainder(int a, int b)
        {
            return a % b;
        }

        /// <summary>
        /// Raster size of a page (in PDF units) at nResolution dpi. A raster longer than 10000
        /// pixels on a side gets a lower resolution, so that it fits.
        /// </summary>
        public static void CorrectMaxRasterSize(decimal pageWidth, decimal pageHeight, ref int nWidth, ref int nHeight, ref int nResolution)
        {
            const decimal nMaxRasterDim = 10000;
            if (nResolution < 1)
                nResolution = 72;
            decimal longSide = Math.Max(pageWidth, pageHeight);
            if (longSide > 0 && PDF2Pixels(longSide, nResolution) > nMaxRasterDim)
                nResolution = Math.Max(1, (int)Math.Floor(nMaxRasterDim * 72 / longSide));
            nWidth = Math.Max(1, (int)Math.Round(PDF2Pixels(pageWidth, nResolution)));
            nHeight = Math.Max(1, (int)Math.Round(PDF2Pixels(pageHeight, nResolution)));
        }

        /// <summary>percent % of the shorter page side.</summary>
        public static decimal GetSizeFromPercentOfPageSize(decimal percent, decimal pageWidth, decimal pageHeight)
        {
            return percent * Math.Min(pageWidth, pageHeight) / 100;
        }

        /// <summary>A size in the given units in PDF units; percents of the shorter page side.</summary>
        static decimal ToPDFUnits(decimal x, ITaskProc.EUnitMeasure units, decimal dpi, decimal pageWidth, decimal pageHeight)
        {
            switch (units)
            {
                case ITaskProc.EUnitMeasure.pixels: return Pixels2PDF(x, dpi < 1 ? 96 : dpi);
                case ITaskProc.EUnitMeasure.percents: return GetSizeFromPercentOfPageSize(x, pageWidth, pageHeight);
                case ITaskProc.EUnitMeasure.inches: return Inches2PDF(x);
                case ITaskProc.EUnitMeasure.millimeters: return MM2PDF(x);
                case ITaskProc.EUnitMeasure.centimeter: return CM2PDF(x);
                case ITaskProc.EUnitMeasure.points100: return x * 72 / 100;
            }
            return x;
        }

        public static bool IsGrayscaleCS(PixelType pt)
        {
            return (((uint)pt >> 24) & 0x3F) == 1;
        }

        public static bool HasAlphaChannel(PixelType pt)
        {
            return ((uint)pt & (uint)PixelType.PmaAlphaType) != 0;
        }

        public static System.Windows.Media.Matrix Drawing2DMatrixToWindowsMediaMatrix(System.Drawing.Drawing2D.Matrix m)
        {
            float[] e = m.Elements;
            return new System.Windows.Media.Matrix(e[0], e[1], e[2], e[3], e[4], e[5]);
        }

        #endregion

        #region page geometry and printing

        /// <summary>
        /// New page size and the size of the page content on it for a resize action, in the
        /// units of the source size. eNoEffect when nothing changes.
        /// </summary>
        public static RC GetScaledPageSize(ITaskProc.CPageResize action, decimal nSrcWidth, decimal nSrcHeight, int nRotationAngle,
            ref decimal nPageWidth, ref decimal nPageHeight, ref decimal nContentWidth, ref decimal nContentHeight)
        {
            bool bRotated = AngleTo360(nRotationAngle) % 180 != 0;
            decimal dpi = action.nResolution;
            decimal w, h;
            if (action.units == ITaskProc.EUnitMeasure.percents)
            {
                w = nSrcWidth * action.width / 100;
                h = nSrcHeight * action.height / 100;
            }
            else
            {
                w = ToPDFUnits(action.width, action.units, dpi, nSrcWidth, nSrcHeight);
                h = ToPDFUnits(action.height, action.units, dpi, nSrcWidth, nSrcHeight);
                // The size is given for the page as shown; the source size is unrotated.
                if (bRotated)
                {
                    decimal t = w; w = h; h = t;
                }
            }
            if (w <= 0) w = nSrcWidth;
            if (h <= 0) h = nSrcHeight;
            if (action.bConsiderPageOrientation && (w > h) != (nSrcWidth > nSrcHeight) && w != h && nSrcWidth != nSrcHeight)
            {
                decimal t = w; w = h; h = t;
            }

            decimal sx = w / nSrcWidth, sy = h / nSrcHeight, s;
            nPageWidth = w;
            nPageHeight = h;
            switch (action.nFitMode)
            {
                case FitMode.None: // Edit's Resize without "Keep aspect ratio"
                case FitMode.Stretch:
                    nContentWidth = w;
                    nContentHeight = h;
                    break;
                case FitMode.PRESERVE_ASPECT_CROP:
                    s = Math.Max(sx, sy);
                    nContentWidth = nSrcWidth * s;
                    nContentHeight = nSrcHeight * s;
                    break;
                case FitMode.FitToRectangleWidth:
                    nContentWidth = w;
                    nContentHeight = nSrcHeight * sx;
                    nPageHeight = nContentHeight;
                    break;
                case FitMode.FitToRectangleHeight:
                    nContentWidth = nSrcWidth * sy;
                    nContentHeight = h;
                    nPageWidth = nContentWidth;
                    break;
                case FitMode.FitToRectangle: // inside the rectangle, keeping the aspect ratio: no padding
                    s = Math.Min(sx, sy);
                    nPageWidth = nContentWidth = nSrcWidth * s;
                    nPageHeight = nContentHeight = nSrcHeight * s;
                    break;
                default:
                    s = Math.Min(sx, sy);
                    nContentWidth = nSrcWidth * s;
                    nContentHeight = nSrcHeight * s;
                    break;
            }
            if (Math.Abs(nPageWidth - nSrcWidth) < 0.01m && Math.Abs(nPageHeight - nSrcHeight) < 0.01m &&
                Math.Abs(nContentWidth - nSrcWidth) < 0.01m && Math.Abs(nContentHeight - nSrcHeight) < 0.01m)
                return RC.eNoEffect;
            return RC.Ok;
        }

        /// <summary>True when the settings put more than one page on a sheet.</summary>
        public static bool IsPagesCollageConfigured(ITaskProc.CPrintSettings ps)
        {
            return ps?.PagesCollage != null && ps.PagesCollage.nHorPagesOnTheSheet * ps.PagesCollage.nVerPagesOnTheSheet > 1;
        }

        /// <summary>
        /// The sheet (the printer's paper of the settings, A4 when it is not known, turned for
        /// landscape), the cell of one page and the space around each page (PagesCollage's
        /// horSpace/verSpace, in centimetres), all in PDF units. False when no collage is set.
        /// </summary>
        public static bool GetCollageGeometryInPDFPoints(ITaskProc.CPrintSettings ps, ref decimal nPageWidth, ref decimal nPageHeight,
            ref decimal nCellWidth, ref decimal nCellHeight, ref decimal nHorMargin, ref decimal nVertMargin, CPrintersAbilities pa)
        {
            if (!IsPagesCollageConfigured(ps) || ps.PagesCollage.nHorPagesOnTheSheet < 1 || ps.PagesCollage.nVerPagesOnTheSheet < 1)
                return false;
            PaperSize paper = null;
            bool bLandscape = false;
            try
            {
                paper = pa?.GetPageSize(ps.sPrinterName, (ITaskProc.EPaperSizeId)ps.nPaperSizeID);
                bLandscape = pa != null && pa.GetLandscape(ps.sPrinterName, ps.nPageOrientation);
            }
            catch (Exception)
            {
            }
            if (paper != null && paper.Width > 0 && paper.Height > 0)
            {
                nPageWidth = Inches2PDF(paper.Width / 100m);
                nPageHeight = Inches2PDF(paper.Height / 100m);
            }
            else
            {
                nPageWidth = Inches2PDF(Constants.a4PageSize.width);
                nPageHeight = Inches2PDF(Constants.a4PageSize.height);
            }
            if (bLandscape != (nPageWidth > nPageHeight))
            {
                decimal t = nPageWidth; nPageWidth = nPageHeight; nPageHeight = t;
            }
            nCellWidth = nPageWidth / ps.PagesCollage.nHorPagesOnTheSheet;
            nCellHeight = nPageHeight / ps.PagesCollage.nVerPagesOnTheSheet;
            nHorMargin = CM2PDF(ps.PagesCollage.horSpace);
            nVertMargin = CM2PDF(ps.PagesCollage.verSpace);
            return true;
        }

        /// <summary>Sheets of paper for nPages pages: half of them (rounded up) in duplex.</summary>
        public static int GetPaperSheetsQuantity(int nPages, ITaskProc.EDuplexMode nDuplexMode, string sPrinterName, CPrintersAbilities pa)
        {
            Duplex duplex = Duplex.Simplex;
            if (nDuplexMode == ITaskProc.EDuplexMode.Vertical)
                duplex = Duplex.Vertical;
            else if (nDuplexMode == ITaskProc.EDuplexMode.Horizontal)
                duplex = Duplex.Horizontal;
            else if (nDuplexMode == ITaskProc.EDuplexMode.AsInPrinter && pa != null)
                duplex = pa.GetDuplex(sPrinterName, nDuplexMode);
            return (duplex == Duplex.Vertical || duplex == Duplex.Horizontal) ? (nPages + 1) / 2 : nPages;
        }

        /// <summary>
        /// How far (in the units of the size) a paper format may differ from the page and still
        /// be taken for it: it grows with the page, from 1 to 15 (reached below A4).
        /// </summary>
        public static int GetPageFormatTolerance(SizeF size)
        {
            double area = Math.Abs((double)size.Width * size.Height);
            return Math.Max(1, Math.Min(15, (int)Math.Round(1 + 0.027 * Math.Sqrt(area))));
        }

        /// <summary>
        /// Page size and margins (in PDF units) for sources that have no page of their own, from
        /// the loading settings of the source type: plain text TEXT.PaperSize (millimetres) and
        /// TEXT.PageMargins, HTML PDF.FromHtmlPageSize (inches) and HTML.PageMargins, mail
        /// PDF.FromMailPageSize (inches) and MSG.PageMargins; margins are in hundredths of an
        /// inch. The page creation size of the save settings (pixels at 96 dpi) wins when it is
        /// given. Sizes not given are left as they are (0: the document's own).
        /// </summary>
        public static void FillPageCofiguration(ITaskProc.CMultipageSaveSettings ss, ITaskProc.EHelperID helperID, string sFile, ITaskProc.CLoadingSettings ls,
            ref decimal nWidth, ref decimal nHeight, ref ITaskProc.CPageMargins pm)
        {
            string sSizeKey = null, sMarginsKey = null;
            bool bSizeInMM = false;
            switch (LongPath.GetExtension(sFile ?? "").TrimStart('.').ToLowerInvariant())
            {
                case "txt":
                case "text":
                case "log":
                case "csv":
                    sSizeKey = "TEXT.PaperSize";
                    sMarginsKey = "TEXT.PageMargins";
                    bSizeInMM = true;
                    break;
                case "htm":
                case "html":
                case "mht":
                case "mhtml":
                    sSizeKey = "PDF.FromHtmlPageSize";
                    sMarginsKey = "HTML.PageMargins";
                    break;
                case "msg":
                case "eml":
                case "emlx":
                    sSizeKey = "PDF.FromMailPageSize";
                    sMarginsKey = "MSG.PageMargins";
                    break;
            }
            if (sSizeKey != null && ls?.GetValue(sSizeKey) is ITaskProc.CPageSize pageSize)
            {
                if (pageSize.width > 0)
                    nWidth = bSizeInMM ? MM2PDF(pageSize.width) : Inches2PDF(pageSize.width);
                if (pageSize.height > 0)
                    nHeight = bSizeInMM ? MM2PDF(pageSize.height) : Inches2PDF(pageSize.height);
            }
            if (ss != null && ss.pageCreationWidth > 0)
                nWidth = Pixels2PDF(ss.pageCreationWidth, 96);
            if (ss != null && ss.pageCreationHeight > 0)
                nHeight = Pixels2PDF(ss.pageCreationHeight, 96);
            if (sMarginsKey != null && ls?.GetValue(sMarginsKey) is ITaskProc.CPageMargins margins)
                pm = new ITaskProc.CPageMargins(margins.left * 72 / 100, margins.top * 72 / 100, margins.right * 72 / 100, margins.bottom * 72 / 100);
        }

        /// <summary>
        /// Print job name: the source file name, with " (n/m)" when the pages go to m jobs.
        /// </summary>
        public static string GetPrintJobName(ITaskProc.Print_DataExchange dataExchange, List<List<int>> jobsPages = null, int nJobNumber = 0)
        {
            string sName = LongPath.GetFileName(dataExchange?.sFile ?? "");
            if (jobsPages != null && jobsPages.Count > 1 && nJobNumber > 0)
                sName += " (" + nJobNumber + "/" + jobsPages.Count + ")";
            return sName;
        }

        #endregion

        #region texts and fonts

        /// <summary>The watermark template with its macros expanded for the page of pgi.</summary>
        public static string RenderWatermarkString(string sTemplate, PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw)
        {
            if (string.IsNullOrEmpty(sTemplate))
                return sTemplate;
            try
            {
                return PrepareMacros(pgi, mw).Expand(sTemplate);
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "RenderWatermarkString() failed: " + ex.Message);
                return sTemplate;
            }
        }

        /// <summary>The template (a bookmark title ...) with its macros expanded for pgi.</summary>
        public static string RenderMacroString(string sTemplate, PathGeneratorInfo pgi, string sLogFilePath, MacrosWrapper mw)
        {
            return RenderWatermarkString(sTemplate, pgi, sLogFilePath, mw);
        }

        /// <summary>Font size of a text action in PDF units (points) on a page of the given size.</summary>
        public static decimal GetFontSize(ITaskProc.CPerPageAction action, decimal pageWidth, decimal pageHeight)
        {
            var ta = action as ITaskProc.CTextOnPageWatermarkBase;
            if (ta == null)
                return 0;
            return ToPDFUnits(ta.fontSize, ta.fontSizeUnit, 96, pageWidth, pageHeight);
        }

        /// <summary>
        /// GDI font of a text watermark, sized for the rectangle it is drawn in; null when the
        /// font cannot be made.
        /// </summary>
        public static Font GetPNFont(ITaskProc.CTextOnPageWatermarkBase ptw, RectangleF rect)
        {
            if (ptw == null)
                return null;
            try
            {
                string sFace = string.IsNullOrEmpty(ptw.lFont?.sFaceName) ? ptw.sFontName : ptw.lFont.sFaceName;
                FontStyle style = FontStyle.Regular;
                if (ptw.lFont != null && (int)ptw.lFont.nWeight > (int)EFontWeights.FW_MEDIUM)
                    style |= FontStyle.Bold;
                if (ptw.lFont != null && (ptw.lFont.nFlags & CLogFont.FontFlags.PDFFONT_ITALIC) != 0)
                    style |= FontStyle.Italic;
                if (ptw.underline)
                    style |= FontStyle.Underline;
                float size = (float)GetFontSize(ptw, (decimal)rect.Width, (decimal)rect.Height);
                if (size < 1)
                    size = 1;
                return new Font(string.IsNullOrEmpty(sFace) ? "Arial" : sFace, size, style, GraphicsUnit.Point);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// The font for a text: a text with characters beyond Latin-1 gets the default charset,
        /// so that the font is not limited to the ANSI characters.
        /// </summary>
        public static CLogFont GetAdoptedFont(CLogFont lFont, string sText)
        {
            if (lFont == null || lFont.nCharSet != ECharSet.ANSI_CHARSET || string.IsNullOrEmpty(sText) || sText.All(c => c <= '\u00FF'))
                return lFont;
            CLogFont adopted = lFont.Clone();
            adopted.nCharSet = ECharSet.DEFAULT_CHARSET;
            return adopted;
        }

        /// <summary>Width in points of the text in the font at fontSize points.</summary>
        public static float CalculateLineLength(string str, Font fnt, decimal fontSize, Graphics gr)
        {
            using (var font = new Font(fnt.FontFamily, (float)fontSize, fnt.Style, GraphicsUnit.Point))
            {
                if (gr != null)
                    return gr.MeasureString(str, font, PointF.Empty, StringFormat.GenericTypographic).Width * 72 / gr.DpiX;
                using (var bmp = new Bitmap(1, 1))
                using (Graphics g = Graphics.FromImage(bmp))
                    return g.MeasureString(str, font, PointF.Empty, StringFormat.GenericTypographic).Width * 72 / g.DpiX;
            }
        }

        public static bool IsURL(string s)
        {
            Uri uri;
            return !string.IsNullOrEmpty(s) && Uri.TryCreate(s, UriKind.Absolute, out uri) &&
                (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps || uri.Scheme == Uri.UriSchemeFtp);
        }

        /// <summary>Case-insensitive Contains; false when either string is null.</summary>
        public static bool IContains(string s, string sPart)
        {
            return s != null && sPart != null && s.IndexOf(sPart, StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>The text between sStart and sEnd (to the end when sEnd is null); null if not found.</summary>
        public static string GetSubString(string s, string sStart, string sEnd)
        {
            if (s == null || sStart == null)
                return null;
            int nStart = s.IndexOf(sStart, StringComparison.Ordinal);
            if (nStart < 0)
                return null;
            nStart += sStart.Length;
            if (sEnd == null)
                return s.Substring(nStart);
            int nEnd = s.IndexOf(sEnd, nStart, StringComparison.Ordinal);
            return nEnd < 0 ? null : s.Substring(nStart, nEnd - nStart);
        }

        public static string HtmlEncode(string s)
        {
            return System.Net.WebUtility.HtmlEncode(s);
        }

        /// <summary>
        /// True when the file name passes the masks ("*.pdf", "invoice?.*"): it matches an
        /// include mask (or there is none) and no exclude mask.
        /// </summary>
        public static bool CheckFileByMasks(string sFile, HashSet<string> includeMasks, HashSet<string> excludeMasks)
        {
            string sName = LongPath.GetFileName((sFile ?? "").Replace('\\', '/').Split('/').Last());
            if (includeMasks != null && includeMasks.Count(m => !string.IsNullOrWhiteSpace(m)) > 0 &&
                !includeMasks.Any(m => MatchMask(sName, m)))
                return false;
            return excludeMasks == null || !excludeMasks.Any(m => MatchMask(sName, m));
        }

        static bool MatchMask(string sName, string sMask)
        {
            if (string.IsNullOrWhiteSpace(sMask))
                return false;
            string pattern = "^" + Regex.Escape(sMask.Trim()).Replace(@"\*", ".*").Replace(@"\?", ".") + "$";
            return Regex.IsMatch(sName, pattern, RegexOptions.IgnoreCase);
        }

        #endregion

        #region programs, registry and files

        /// <summary>
        /// Starts the program and, with bWaitForExit, waits up to nTimeoutInMilliseconds for it
        /// (0 or less: no limit). The program's exit code; 0 when not waited for; -1 when it
        /// could not be started or was stopped at the timeout.
        /// </summary>
        public static int CallExecutable(string sExePath, string sArguments, bool bWaitForExit, int nTimeoutInMilliseconds, HelperNGBase helper = null)
        {
            try
            {
                var psi = new ProcessStartInfo(sExePath, sArguments ?? "")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    WorkingDirectory = LongPath.GetDirectoryName(sExePath) ?? ""
                };
                helper?.InfoLog("CallExecutable(): \"" + sExePath + "\" " + sArguments);
                using (Process p = Process.Start(psi))
                {
                    if (!bWaitForExit)
                        return 0;
                    if (!p.WaitForExit(nTimeoutInMilliseconds > 0 ? nTimeoutInMilliseconds : -1))
                    {
                        helper?.ErrorLog("CallExecutable(): timeout, the process is stopped");
                        try { p.Kill(); } catch (Exception) { }
                        return -1;
                    }
                    return p.ExitCode;
                }
            }
            catch (Exception ex)
            {
                helper?.ErrorLog("CallExecutable() failed: " + ex.Message);
                return -1;
            }
        }

        /// <summary>Registers a COM DLL with regsvr32 /s; its exit code.</summary>
        public static int RegisterDLL(string sDllPath)
        {
            return CallExecutable("regsvr32.exe", "/s \"" + sDllPath + "\"", true, 60000);
        }

        /// <summary>Path of the program from the "App Paths" registry key; null if not there.</summary>
        public static string GetAppPath(string sExeName, bool b64)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, b64 ? RegistryView.Registry64 : RegistryView.Registry32))
                using (RegistryKey key = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\App Paths\" + sExeName))
                {
                    string sPath = key?.GetValue("") as string;
                    return string.IsNullOrEmpty(sPath) ? null : sPath.Trim('"');
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// UninstallString of the first installed program whose display name starts with
        /// sDisplayName; null if there is none.
        /// </summary>
        public static string GetAppUninstallString(string sDisplayName, bool b64)
        {
            try
            {
                using (RegistryKey hklm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, b64 ? RegistryView.Registry64 : RegistryView.Registry32))
                using (RegistryKey uninstall = hklm.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall"))
                {
                    if (uninstall == null)
                        return null;
                    foreach (string sSubKey in uninstall.GetSubKeyNames())
                    {
                        using (RegistryKey key = uninstall.OpenSubKey(sSubKey))
                        {
                            string sName = key?.GetValue("DisplayName") as string;
                            if (sName != null && sName.StartsWith(sDisplayName, StringComparison.OrdinalIgnoreCase))
                                return key.GetValue("UninstallString") as string;
                        }
                    }
                }
            }
            catch (Exception)
            {
            }
            return null;
        }

        /// <summary>
        /// Waits up to nTimeoutInMilliseconds for the file to exist and be free for reading.
        /// </summary>
        public static bool WaitForOutputFileCreation(string sFilePath, int nTimeoutInMilliseconds)
        {
            var sw = Stopwatch.StartNew();
            do
            {
                if (sFilePath.FileExists() && !sFilePath.IsFileLocked())
                    return true;
                Thread.Sleep(100);
            }
            while (sw.ElapsedMilliseconds < nTimeoutInMilliseconds);
            return sFilePath.FileExists() && !sFilePath.IsFileLocked();
        }

        /// <summary>
        /// Runs the write to sFilePath; a path too long for the writing program is first written
        /// to a short temporary path and then moved.
        /// </summary>
        public static RC LongPathWrite(HelperNGBase helper, Action<string> write, string sFilePath)
        {
            try
            {
                if (sFilePath.Length < 260)
                {
                    write(sFilePath);
                    return RC.S_OK;
                }
                string sTmp = LongPath.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + LongPath.GetExtension(sFilePath));
                write(sTmp);
                return FSExtensions.MoveFile(sTmp, sFilePath) ? RC.S_OK : RC.eAccessingFileError;
            }
            catch (Exception ex)
            {
                helper?.ErrorLog("LongPathWrite() failed: " + ex.Message);
                return RC.eAccessingFileError;
            }
        }

        /// <summary>An embedded resource of the engine by the end of its name ("Resources.x.png"); null if none.</summary>
        public static Stream GetEmbeddedResourceAsStream(string sName)
        {
            Assembly asm = typeof(Common).Assembly;
            string sFullName = asm.GetManifestResourceNames().FirstOrDefault(n => n == sName || n.EndsWith("." + sName, StringComparison.OrdinalIgnoreCase));
            return sFullName == null ? null : asm.GetManifestResourceStream(sFullName);
        }

        #endregion

        #region TIFF

        /// <summary>
        /// Writes the pages of the files into one multi-page TIFF through the imaging library
        /// (002), with the compression of the settings (LZW when none is set); 1-bit pages stay
        /// 1-bit. An existing target is appended to; the source files are deleted with
        /// deleteOriginalFiles.
        /// </summary>
        public static RC CombineTIFFFiles(List<ITaskProc.CFileData> files, string sOutFilePath, ITaskProc.CTIFFSaveSettings ss, bool deleteOriginalFiles)
        {
            if (files == null || files.Count == 0 || string.IsNullOrEmpty(sOutFilePath))
                return RC.InvalidParameter;
            TiffCompression compression = ss?.ts?.Compression ?? TiffCompression.LZW;
            var ini = new IniFile();
            ini.SetInt("Image", "PictureFormat", (int)FileType.Tiff, 0);
            ini.SetInt("Image", "TiffCompression", (int)(compression == TiffCompression.Undefined ? TiffCompression.LZW : compression), 0);
            foreach (ITaskProc.CFileData f in files)
            {
                if (f.m_sFileName.IsPathEquals(sOutFilePath))
                    continue;
                try
                {
                    using (Image img = Image.FromStream(new MemoryStream(File.ReadAllBytes(f.m_sFileName))))
                    {
                        ini.SetBool("Image", "Append", true, 0);
                        ini.SetInt("Image", "PixelType", (int)(img.PixelFormat == PixelFormat.Format1bppIndexed ? PixelType.BW : PixelType.RGB24), 0);
                        RC rc = GPInterfaceNET.GPInterface.SaveToFileViaGP(img, sOutFilePath, ini);
                        if (rc != RC.OK)
                            return rc;
                    }
                }
                catch (Exception ex)
                {
                    Logging.ErrorMsgToLog(null, "CombineTIFFFiles() failed on '" + f.m_sFileName + "': " + ex.Message);
                    return RC.eConversionFailed;
                }
            }
            if (deleteOriginalFiles)
                foreach (ITaskProc.CFileData f in files)
                    if (!f.m_sFileName.IsPathEquals(sOutFilePath))
                        f.m_sFileName.DeleteFile();
            return RC.Ok;
        }

        /// <summary>
        /// CCITT Group 4 (T.6) coding of an 8-bit gray pixmap as the data of a CCITTFaxDecode
        /// stream with K -1, Columns = width, BlackIs1 true and Decode [0 1]: the pixels of 128
        /// and above are coded as 1 bits, which that dictionary shows white, so the pixels below
        /// 128 come out black.
        /// </summary>
        public static bool TryEncodeBWBytesToFaxGroup4(MemoryPixmap mp, out byte[] encoded)
        {
            encoded = null;
            if (mp == null || mp.Scan0 == IntPtr.Zero || mp.Width == 0 || mp.Height == 0 || !IsGrayscaleCS(mp.PixelType))
                return false;
            int width = (int)mp.Width, height = (int)mp.Height;
            var row = new byte[Math.Abs(mp.Stride)];
            var refLine = new bool[width];
            var curLine = new bool[width];
            var bw = new FaxBitWriter();
            for (int y = 0; y < height; y++)
            {
                System.Runtime.InteropServices.Marshal.Copy(mp.Scan0 + y * mp.Stride, row, 0, row.Length);
                for (int x = 0; x < width; x++)
                    curLine[x] = row[x] >= 128;
                EncodeG4Line(bw, refLine, curLine, width);
                var t = refLine; refLine = curLine; curLine = t;
            }
            // EOFB: two EOL codes.
            bw.Write(0x001, 12);
            bw.Write(0x001, 12);
            encoded = bw.ToArray();
            return true;
        }

        /// <summary>First changing element after a0 on the line with colour opposite to colour (T.6 b1/a1 search).</summary>
        static int NextChange(bool[] line, int start, bool colour, int width)
        {
            // A changing element is a pixel whose colour differs from the one before it (white before the line).
            for (int i = Math.Max(start, 0); i < width; i++)
            {
                bool prev = i == 0 ? false : line[i - 1];
                if (line[i] != prev && line[i] == colour)
                    return i;
            }
            return width;
        }

        static void EncodeG4Line(FaxBitWriter bw, bool[] refLine, bool[] cur, int width)
        {
            int a0 = -1;
            bool colour = false; // white
            while (a0 < width)
            {
                int a1 = NextChange(cur, a0 + 1, !colour, width);
                int b1 = NextChange(refLine, a0 + 1, !colour, width);
                int b2 = NextChange(refLine, b1 + 1, colour, width);
                if (b2 < a1)
                {
                    bw.Write(0x1, 4); // pass mode
                    a0 = b2;
                    continue;
                }
                int d = a1 - b1;
                if (Math.Abs(d) <= 3)
                {
                    WriteVertical(bw, d);
                    a0 = a1;
                    colour = !colour;
                    continue;
                }
                int a2 = NextChange(cur, a1 + 1, colour, width);
                bw.Write(0x1, 3); // horizontal mode
                int start = a0 < 0 ? 0 : a0;
                WriteRun(bw, a1 - start, colour);
                WriteRun(bw, a2 - a1, !colour);
                a0 = a2;
            }
        }

        static void WriteVertical(FaxBitWriter bw, int d)
        {
            switch (d)
            {
                case 0: bw.Write(0x1, 1); break;
                case 1: bw.Write(0x3, 3); break;
                case 2: bw.Write(0x3, 6); break;
                case 3: bw.Write(0x3, 7); break;
                case -1: bw.Write(0x2, 3); break;
                case -2: bw.Write(0x2, 6); break;
                case -3: bw.Write(0x2, 7); break;
            }
        }

        // T.4 run-length codes: {code, bit length} for runs 0..63, then make-up codes for 64..1728 and 1792..2560.
        static readonly int[,] whiteTerm = {
            {0x35,8},{0x7,6},{0x7,4},{0x8,4},{0xB,4},{0xC,4},{0xE,4},{0xF,4},{0x13,5},{0x14,5},{0x7,5},{0x8,5},{0x8,6},{0x3,6},{0x34,6},{0x35,6},
            {0x2A,6},{0x2B,6},{0x27,7},{0xC,7},{0x8,7},{0x17,7},{0x3,7},{0x4,7},{0x28,7},{0x2B,7},{0x13,7},{0x24,7},{0x18,7},{0x2,8},{0x3,8},{0x1A,8},
            {0x1B,8},{0x12,8},{0x13,8},{0x14,8},{0x15,8},{0x16,8},{0x17,8},{0x28,8},{0x29,8},{0x2A,8},{0x2B,8},{0x2C,8},{0x2D,8},{0x4,8},{0x5,8},{0xA,8},
            {0xB,8},{0x52,8},{0x53,8},{0x54,8},{0x55,8},{0x24,8},{0x25,8},{0x58,8},{0x59,8},{0x5A,8},{0x5B,8},{0x4A,8},{0x4B,8},{0x32,8},{0x33,8},{0x34,8}};
        static readonly int[,] blackTerm = {
            {0x37,10},{0x2,3},{0x3,2},{0x2,2},{0x3,3},{0x3,4},{0x2,4},{0x3,5},{0x5,6},{0x4,6},{0x4,7},{0x5,7},{0x7,7},{0x4,8},{0x7,8},{0x18,9},
            {0x17,10},{0x18,10},{0x8,10},{0x67,11},{0x68,11},{0x6C,11},{0x37,11},{0x28,11},{0x17,11},{0x18,11},{0xCA,12},{0xCB,12},{0xCC,12},{0xCD,12},{0x68,12},{0x69,12},
            {0x6A,12},{0x6B,12},{0xD2,12},{0xD3,12},{0xD4,12},{0xD5,12},{0xD6,12},{0xD7,12},{0x6C,12},{0x6D,12},{0xDA,12},{0xDB,12},{0x54,12},{0x55,12},{0x56,12},{0x57,12},
            {0x64,12},{0x65,12},{0x52,12},{0x53,12},{0x24,12},{0x37,12},{0x38,12},{0x27,12},{0x28,12},{0x58,12},{0x59,12},{0x2B,12},{0x2C,12},{0x5A,12},{0x66,12},{0x67,12}};
        static readonly int[,] whiteMakeup = {
            {0x1B,5},{0x12,5},{0x17,6},{0x37,7},{0x36,8},{0x37,8},{0x64,8},{0x65,8},{0x68,8},{0x67,8},{0xCC,9},{0xCD,9},{0xD2,9},{0xD3,9},
            {0xD4,9},{0xD5,9},{0xD6,9},{0xD7,9},{0xD8,9},{0xD9,9},{0xDA,9},{0xDB,9},{0x98,9},{0x99,9},{0x9A,9},{0x18,6},{0x9B,9}};
        static readonly int[,] blackMakeup = {
            {0xF,10},{0xC8,12},{0xC9,12},{0x5B,12},{0x33,12},{0x34,12},{0x35,12},{0x6C,13},{0x6D,13},{0x4A,13},{0x4B,13},{0x4C,13},{0x4D,13},{0x72,13},
            {0x73,13},{0x74,13},{0x75,13},{0x76,13},{0x77,13},{0x52,13},{0x53,13},{0x54,13},{0x55,13},{0x5A,13},{0x5B,13},{0x64,13},{0x65,13}};
        // 1792..2560, the same for both colours.
        static readonly int[,] extMakeup = {
            {0x8,11},{0xC,11},{0xD,11},{0x12,12},{0x13,12},{0x14,12},{0x15,12},{0x16,12},{0x17,12},{0x1C,12},{0x1D,12},{0x1E,12},{0x1F,12}};

        static void WriteRun(FaxBitWriter bw, int run, bool black)
        {
            int[,] term = black ? blackTerm : whiteTerm;
            int[,] makeup = black ? blackMakeup : whiteMakeup;
            while (run >= 2624)
            {
                bw.Write(extMakeup[12, 0], extMakeup[12, 1]); // 2560
                run -= 2560;
            }
            if (run >= 1792)
            {
                int i = (run - 1792) / 64;
                bw.Write(extMakeup[i, 0], extMakeup[i, 1]);
                run -= 1792 + i * 64;
            }
            else if (run >= 64)
            {
                int i = run / 64 - 1;
                bw.Write(makeup[i, 0], makeup[i, 1]);
                run -= (i + 1) * 64;
            }
            bw.Write(term[run, 0], term[run, 1]);
        }

        class FaxBitWriter
        {
            readonly List<byte> bytes = new List<byte>();
            int acc, nBits;

            public void Write(int code, int length)
            {
                for (int i = length - 1; i >= 0; i--)
                {
                    acc = (acc << 1) | ((code >> i) & 1);
                    if (++nBits == 8)
                    {
                        bytes.Add((byte)acc);
                        acc = 0;
                        nBits = 0;
                    }
                }
            }

            public byte[] ToArray()
            {
                if (nBits > 0)
                    bytes.Add((byte)(acc << (8 - nBits)));
                acc = 0;
                nBits = 0;
                return bytes.ToArray();
            }
        }

        #endregion
    }
}
