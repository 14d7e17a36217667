/*
 * Answers information queries about a PDF loaded in CAsposePDFDOCHolder: the total page count,
 * each page's size in inches, how many pages are color or gray, which pages are not empty, and
 * which barcodes appear on each page. Each public entry point reads its page range and thresholds
 * from a GetInfo_DataExchange object, writes its results back into it and returns an RC code. Page
 * ranges are expanded by Common.GetPagesListFromRanges using the "SkipRepeatedPages" setting, and
 * a null list becomes eIncorrectPageNumber. The color, non-empty and barcode passes cache each
 * page's result by page number, so a page listed twice is analysed once but counted or reported
 * every time it appears. Failures inside the guarded steps come back as eFailureDoc instead of
 * being thrown.
 */
using System;
using System.Collections.Generic;

using System.Collections.Specialized; // for NameValueCollection (sections)
using System.Diagnostics;

using System.IO; // for Directory, for file access

using System.Xml; // for XmlTextReader, for inifile parsing

using System.Drawing.Printing;
using System.Drawing;
using System.Drawing.Imaging;

using Utils;

using System.Linq;
using System.Data;
using Aspose.Cells;

namespace CaldaZa
{
    class AsposePDFGetFileInfo
    {
        /// <summary>
        /// Counts the pages the range selects without loading any page content; only the document's
        /// page total is read.
        /// </summary>
        public static Utils.RC CalculateTotalPagesQuantityInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange,
                                                                        ITaskProc.CLoadingSettings ls)
        {
            // Zeroed first so a failed calculation leaves 0 in nPages rather than a count from an
            // earlier query.
            dataExchange.nPages = 0;

            try
            {
                // The unboxing cast of the "SkipRepeatedPages" setting is inside the try, so a
                // missing or non-bool setting also ends as eFailureDoc.
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(myDoc.m_PdfDoc.Pages.Count, dataExchange.sPageRange, 1, (bool)ls.GetValue("SkipRepeatedPages"));
            }
            catch
            {
                return RC.eFailureDoc;
            }

            return RC.eSuccess;
        }

        public static Utils.RC GetPageSizesInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange,
                                                         ITaskProc.CLoadingSettings ls)
        {
            // This call is outside any try block, so an exception thrown while building the list
            // reaches the caller instead of becoming eFailureDoc.
            List<int> iaPagesToProcess = Common.GetPagesListFromRanges(myDoc.m_PdfDoc.Pages.Count, dataExchange.sPageRange,
                                                            false, ITaskProc.EPageRangeSelection.All, 1, (bool)ls.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);
            if (iaPagesToProcess == null) return RC.eIncorrectPageNumber;

            // A new list replaces any earlier result; each entry pairs the page number with its
            // width and height in inches.
            dataExchange.pageSizesList = new List<System.Tuple<int, System.Drawing.SizeF>>();

            // Range numbers are used directly as Aspose's one-based page indices, and each page
            // object is disposed once it has been measured.
            foreach (int nProcessedPage in iaPagesToProcess)
                using (Aspose.Pdf.Page processedPdfPage = myDoc.m_PdfDoc.Pages[nProcessedPage])

                {
                    try
                    {
                        dataExchange.pageSizesList.Add(new System.Tuple<int, System.Drawing.SizeF>(nProcessedPage, new SizeF((float)(float)Common.PDF2Inches(AsposeCommon.GetPageWidth(processedPdfPage)),
                                                              (float)(float)Common.PDF2Inches(AsposeCommon.GetPageHeight(processedPdfPage)))));
                    }
                    catch
                    {
                        // Returning here keeps the sizes of pages already measured in
                        // pageSizesList, so the list can be partial when the code is a failure.
                        return RC.eFailureDoc;
                    }
                }

            return RC.eSuccess;
        }

        /// <summary>
        /// Results come back through the ref counters; the thresholds are passed unchanged to
        /// AsposeCommon.IsPageColor.
        /// </summary>
        private static Utils.RC CalculateColorPagesQuantityInternal(CAsposePDFDOCHolder myDoc, string sPageRange, ref int nColorPages, ref int nGrayPages,
                                                                        decimal minColorPixelsQtyPercentThresold, decimal minColorChannelsDifferencePercentThresold,
                                                                        ITaskProc.CLoadingSettings ls)
        {
            List<int> iaPagesToProcess = Common.GetPagesListFromRanges(myDoc.m_PdfDoc.Pages.Count, sPageRange,
                                                            false, ITaskProc.EPageRangeSelection.All, 1, (bool)ls.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);
            if (iaPagesToProcess == null) return RC.eIncorrectPageNumber;

            // The counters are reset only after the range is validated, so on eIncorrectPageNumber
            // the caller's values stay as they were; the public wrapper zeroes them beforehand.
            nColorPages = 0;
            nGrayPages = 0;

            // Caches the color verdict per page number. For example, a range that expands to
            // 3,3,5, with page 3 in color and page 5 gray, analyses page 3 once and ends with 2
            // color pages and 1 gray page.
            Dictionary<int, bool> nRepeatedPages = new Dictionary<int, bool>();

            foreach (int nProcessedPage in iaPagesToProcess)
            {
                if (!nRepeatedPages.ContainsKey(nProcessedPage)) nRepeatedPages[nProcessedPage] = AsposeCommon.IsPageColor(myDoc.m_PdfDoc.Pages[nProcessedPage], minColorPixelsQtyPercentThresold, minColorChannelsDifferencePercentThresold);
                if (nRepeatedPages[nProcessedPage])
                    nColorPages++;
                else
                    nGrayPages++;

            }

            return RC.eSuccess;
        }

        public static Utils.RC CalculateColorPagesQuantityInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange,
                                                                        ITaskProc.CLoadingSettings ls)
        {
            dataExchange.nColorPages = 0;
            dataExchange.nGrayPages = 0;
            dataExchange.nPages = 0;

            try
            {
                Utils.RC retVal = CalculateColorPagesQuantityInternal(myDoc, dataExchange.sPageRange, ref dataExchange.nColorPages, ref dataExchange.nGrayPages,
                                                            dataExchange.minColorPixelsQtyPercentThreshold, dataExchange.minColorChannelsDifferencePercentThreshold, ls);
                // nPages is set only on success and is the sum of both counters, so repeated pages
                // are included in it; in the example above it is 3.
                if (retVal == RC.eSuccess) dataExchange.nPages = dataExchange.nColorPages + dataExchange.nGrayPages;
                return retVal;
            }
            catch
            {
            }

            // Reached only when an exception was swallowed; the three counters keep whatever
            // values they held when it was thrown.
            return RC.eFailureDoc;
        }
        /// <summary>
        /// Appends the number of every non-empty page to sNotEmptyPages as a comma-separated list,
        /// in range order.
        /// </summary>
        private static Utils.RC GetNotEmptyPagesInternal(CAsposePDFDOCHolder myDoc, string sPageRange,
                                                                        ref string sNotEmptyPages, decimal minEmptyPagePixelsQtyPercentThreshold,
                                                                        decimal minColorChannelsDifferencePercentThresold, ITaskProc.CLoadingSettings ls)
        {
            List<int> iaPagesToProcess = Common.GetPagesListFromRanges(myDoc.m_PdfDoc.Pages.Count, sPageRange,
                                                            false, ITaskProc.EPageRangeSelection.All, 1, (bool)ls.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);
            if (iaPagesToProcess == null) return RC.eIncorrectPageNumber;

            Dictionary<int, bool> nRepeatedPages = new Dictionary<int, bool>();

            foreach (int nProcessedPage in iaPagesToProcess)
            {
                // Same per-page caching as the color count, here with the verdict from
                // AsposeCommon.IsPageNotEmpty.
                if (!nRepeatedPages.ContainsKey(nProcessedPage)) nRepeatedPages[nProcessedPage] = AsposeCommon.IsPageNotEmpty(myDoc.m_PdfDoc.Pages[nProcessedPage], minEmptyPagePixelsQtyPercentThreshold, minColorChannelsDifferencePercentThresold);
                if (nRepeatedPages[nProcessedPage])
                {
                    // The IsNullOrEmpty check leaves out the comma before the first number.
                    // Starting from null, pages 2,4,4 that are all non-empty give "2,4,4".
                    sNotEmptyPages += (string.IsNullOrEmpty(sNotEmptyPages) ? "" : ",") + nProcessedPage;
                }
            }

            return RC.eSuccess;
        }
        public static Utils.RC GetNotEmptyPagesInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange,
                                                                            ITaskProc.CLoadingSettings ls)
        {
            // Reset to null, so the field stays null when no page in the range is non-empty.
            dataExchange.sNotEmptyPages = null;

            try
            {
                return GetNotEmptyPagesInternal(myDoc, dataExchange.sPageRange, ref dataExchange.sNotEmptyPages, dataExchange.minEmptyPagePixelsQtyPercentThreshold,
                                                dataExchange.minColorChannelsDifferencePercentThreshold, ls);
            }
            catch
            {
            }

            return RC.eFailureDoc;
        }

        /// <summary>
        /// Renders one page to a BMP in memory and returns the barcode texts Barcoder finds in it,
        /// limited to the accepted formats.
        /// </summary>
        private static List<string> GetBarcodes(Aspose.Pdf.Page pdfPage, List<int> naAcceptableBarcodeFormats, ITaskProc.CLoadingSettings ls)
        {
            int resolution = (int)ls.GetValue("Barcoder.PDF2BitmapResolution");

            decimal nPdfPageWidthDoubles = AsposeCommon.GetPageWidth(pdfPage);
            decimal nPdfPageHeightDoubles = AsposeCommon.GetPageHeight(pdfPage);

            int dwidthPDFWithAffectOfPageUserRotation = 0;
            int dheightPDFWithAffectOfPageUserRotation = 0;

            // The render resolution is passed by reference and may be lowered here, which keeps
            // the raster within the size CorrectMaxRasterSize allows for this page.
            Common.CorrectMaxRasterSize(nPdfPageWidthDoubles, nPdfPageHeightDoubles, ref dwidthPDFWithAffectOfPageUserRotation, ref dheightPDFWithAffectOfPageUserRotation, ref resolution);

            // Removes non-printed annotations from the page of the loaded document itself, so they
            // do not show up in the raster that is scanned.
            AsposePDFAnnotations.RemoveNonPrintedAnnotations(pdfPage, null);

            using (MemoryStream memStream = new MemoryStream())
            {
                int nUsedPrintToImageResolution = resolution;

                var device = new Aspose.Pdf.Devices.BmpDevice(new Aspose.Pdf.Devices.Resolution(nUsedPrintToImageResolution));

                device.Process(pdfPage, memStream);
                // Rewound because device.Process leaves the position at the end of the stream, and
                // Image.FromStream reads from the current position.
                memStream.Position = 0;

                using (Image imagePdfPage = Image.FromStream(memStream))
                {
                    Bitmap resizedImagePdfPage = (Bitmap)imagePdfPage;
                    // Stamps the bitmap's DPI to match the render resolution, since the decoded
                    // image's own DPI value is not relied on.
                    resizedImagePdfPage.SetResolution(nUsedPrintToImageResolution, nUsedPrintToImageResolution);

                    // The barcode list is built before the using blocks dispose the image and the
                    // stream.
                    return Barcoder.GetBarcodes(resizedImagePdfPage, naAcceptableBarcodeFormats);
                }
            }

        }

        private static Utils.RC GetBarcodesInternal(CAsposePDFDOCHolder myDoc, string sPageRange,
                                                                        ref List<System.Tuple<int, List<string>>> saPagesWithBarcodes, List<int> naAcceptableBarcodeFormats,
                                                                        ITaskProc.CLoadingSettings ls)
        {
            List<int> iaPagesToProcess = Common.GetPagesListFromRanges(myDoc.m_PdfDoc.Pages.Count, sPageRange,
                                                            false, ITaskProc.EPageRangeSelection.All, 1, (bool)ls.GetValue("SkipRepeatedPages"), false, ITaskProc.EBookletBinding.Left, Duplex.Simplex, 0);
            if (iaPagesToProcess == null) return RC.eIncorrectPageNumber;

            // A fresh list is assigned only after the range is validated, so on
            // eIncorrectPageNumber the caller's list is left unchanged.
            saPagesWithBarcodes = new List<Tuple<int, List<string>>>();

            Dictionary<int, List<string>> nRepeatedPages = new Dictionary<int, List<string>>();

            foreach (int nProcessedPage in iaPagesToProcess)
            {
                if (!nRepeatedPages.ContainsKey(nProcessedPage)) nRepeatedPages[nProcessedPage] = GetBarcodes(myDoc.m_PdfDoc.Pages[nProcessedPage], naAcceptableBarcodeFormats, ls);
                // Only pages with at least one barcode are added. A page that repeats in the range
                // is added again and shares the same cached list instance.
                if (nRepeatedPages[nProcessedPage].Count() > 0)
                {
                    saPagesWithBarcodes.Add(new Tuple<int, List<string>>(nProcessedPage, nRepeatedPages[nProcessedPage]));
                }
            }

            return RC.eSuccess;
        }
        public static Utils.RC GetBarcodesInternal(CAsposePDFDOCHolder myDoc, ITaskProc.GetInfo_DataExchange dataExchange,
                                                                            ITaskProc.CLoadingSettings ls)
        {
            dataExchange.sNotEmptyPages = null;

            try
            {
                // On success, dataExchange.saPagesWithBarcodes refers to the new list built by the
                // private overload.
                return GetBarcodesInternal(myDoc, dataExchange.sPageRange, ref dataExchange.saPagesWithBarcodes, dataExchange.naAcceptableBarcodeFormats, ls);
            }
            catch
            {
            }

            // Any exception from rendering or barcode reading ends here, and pages processed
            // before it stay in saPagesWithBarcodes.
            return RC.eFailureDoc;
        }
    }
}
