/*
 * Copies the outline (bookmark) tree of a source PDF into a new PDF made from a chosen subset of
 * its pages, and converts, encrypts and optionally signs a held PDF document. CopyBookmarksAdv
 * passes each source outline to CreateBookmarksList, which remaps destination pages through the
 * page list into a CBookmarkItem tree. HigligtDiedBranches then marks items whose page and whole
 * subtree fell out, and CopyBookmarks writes the remaining items under the outline root or under a
 * new titled top node. CAsposePDFDOCHolder owns a Document and its stream until Close disposes
 * both. Its Convert flattens on request, runs PDF2PDFSubformat and saves; when pages are to be
 * signed, it saves to a temporary file that the signer turns into the final output.
 */
using System.Collections.Generic;
using System.Linq;
using System;
using System.IO;
using Aspose.Pdf.Annotations;
using Aspose.Pdf;

using Utils;
using FileFormat = Utils.FileFormat;

namespace CaldaZa
{
   class AsposePDFBookmarks
   {
      /// <summary>
      /// Intermediate bookmark node: nDstPage is the remapped page in the new document, or -1 when
      /// the source page is not in the subset, and isDied is set only by HigligtDiedBranches.
      /// </summary>
      public class CBookmarkItem
      {
         public string sTitle;
         public IAppointment pdfDestination;
         public bool isDied;
         public int nDstPage = -1;
         public List<CBookmarkItem> childs = new();
      }

      /// <summary>
      /// Returns the 1-based position of oldPageIdx in pagesList, which is where that source page
      /// lands. For example, with pagesList {5, 7, 9}, page 7 gives 2 and page 6 gives -1. With
      /// duplicates the first match wins, and a null list, an empty list or a negative index gives
      /// -1.
      /// </summary>
      private static int GetNewPageIdx(List<int> pagesList, int oldPageIdx)
      {
         if (pagesList == null || (!pagesList.Any()) || oldPageIdx < 0) return -1;

         int i = 1;
         foreach (var p in pagesList)
         {
            if (p == oldPageIdx) return i;

            ++i;
         }

         return -1;
      }

      /// <summary>
      /// Searches descendants at any depth for an item with a nonnegative nDstPage; the item's own
      /// page is not checked, so a leaf always gives false.
      /// </summary>
      private static bool FindAliveChilds(CBookmarkItem item)
      {
         if (item == null) return false;
         if (item.childs.Count < 1) return false;

         foreach (var cbi in item.childs)
         {
            if (cbi.nDstPage >= 0)
               return true;
            if (FindAliveChilds(cbi))
               return true;
         }

         return false;
      }

      /// <summary>
      /// Works post-order, marking children before their parent. An item is dead only when it has
      /// no page and no live descendant, so a page-less parent survives as a container for its live
      /// children.
      /// </summary>
      private static void HigligtDiedBranches(ref List<CBookmarkItem> bmList)
      {
         if (bmList == null) return;

         foreach (var b in bmList)
         {
            HigligtDiedBranches(ref b.childs);
            b.isDied = ((b.nDstPage < 0) ? (!FindAliveChilds(b)) : false);
         }
      }

      /// <summary>
      /// With no stored destination, it builds a top-left, zoom-1 link to nDstPage, or to
      /// nPageDefault when nDstPage is below 1 (for example -1 with start page 10 gives page 10). A
      /// stored XYZ destination is copied into a fresh object, and any other destination type
      /// yields null.
      /// </summary>
      private static IAppointment GetDestination(CBookmarkItem bmItem, int nPageDefault)
      {
         if (bmItem == null)
            return null;
         var nPage = (bmItem.nDstPage < 1) ? nPageDefault : bmItem.nDstPage;
         if (bmItem.pdfDestination == null)
            return new XYZExplicitDestination(nPage, 0, 0, 1);

         switch (bmItem.pdfDestination)
         {
            case XYZExplicitDestination xyz:
               return new XYZExplicitDestination(xyz.PageNumber, xyz.Left, xyz.Top, xyz.Zoom); 
            default:
               return null;
         }
      }

      /// <summary>
      /// Reads the page number from an XYZ or other explicit destination; a null outline, a null
      /// destination or any other destination kind counts as page 1.
      /// </summary>
      public static int GetDestinationPageIdx(OutlineItemCollection bm)
      {
         if (bm == null || bm.Destination == null)
            return 1;

         switch (bm.Destination)
         {
            case XYZExplicitDestination xyz:
               return xyz.PageNumber;
            case ExplicitDestination ed:
               return ed.PageNumber;
         }

         return 1;
      }

      /// <summary>
      /// The parent is dynamic so that both the outline root (OutlineCollection) and an outline
      /// item (OutlineItemCollection) can receive children; the switch picks the matching Add. A
      /// dead item is skipped together with its whole subtree, and an unrecognised parent type
      /// stops the loop.
      /// </summary>
      private static void CopyBookmarks(dynamic newPDFBookmarks, List<CBookmarkItem> bmList, 
         int nPageDefault, OutlineCollection pdfOutlines)
      {
         if (newPDFBookmarks == null || bmList == null || (!bmList.Any()))
            return;

         foreach (var b in bmList)
         {
            if (b.isDied) continue;
            var newItem = new OutlineItemCollection(pdfOutlines)
            {
               Title = b.sTitle,
               Destination = GetDestination(b, nPageDefault)
            };
            switch (newPDFBookmarks)
            {
               case OutlineCollection oc:
                  oc.Add(newItem);
                  break;
               case OutlineItemCollection oic:
                  oic.Add(newItem);
                  break;
               default:
                  return;
            }

            // Recursion uses the item just added as the parent, so the source hierarchy is
            // reproduced.
            CopyBookmarks(newItem, b.childs, nPageDefault, pdfOutlines);
         }
      }

      /// <summary>
      /// An XYZ source keeps its Left, Top and Zoom but points at the new page. Any other
      /// destination, including null, becomes a top-of-page link (left 0, top at the MediaBox
      /// height, zoom 1); pg is read only in that case.
      /// </summary>
      private static IAppointment ChaneTargetPage(IAppointment srcDst, int nNewPageIdx, Page pg)
      {
         XYZExplicitDestination srcDstAdv = srcDst as XYZExplicitDestination;
         if (srcDstAdv != null)
            return new XYZExplicitDestination(nNewPageIdx, srcDstAdv.Left, srcDstAdv.Top, srcDstAdv.Zoom);
         return new XYZExplicitDestination(nNewPageIdx, 0, pg.MediaBox.Height, 1);
      }

      /// <summary>
      /// Converts one source outline item and its subtree, appending to bmList and recursing into
      /// the childs list of the item it just appended.
      /// </summary>
      public static void CreateBookmarksList(PageCollection newPDFPages, List<int> newPagesList, 
         OutlineItemCollection bm, ref List<CBookmarkItem> bmList, int nStartPageNo)
      {
         if (newPDFPages == null || bm == null || newPagesList == null)
            return;

         // An item without a destination is treated as pointing to position 1 of the subset;
         // otherwise its page is looked up in newPagesList, giving -1 when that page is absent.
         int nPageIdx = (bm.Destination == null) ? 1 : GetNewPageIdx(newPagesList, GetDestinationPageIdx(bm));
         // A leaf whose page is outside the subset is dropped. Items with children are kept even
         // without a page, so that live children can hang under them.
         if (nPageIdx < 0 && bm.Count == 0) return;
         // Shifts the subset position by the start page: position 2 with nStartPageNo 10 gives
         // page 11.
         if (nPageIdx >= 0)
            nPageIdx += nStartPageNo - 1;
         // Clamps to 1 so that the 1-based page indexer stays valid when nStartPageNo is below 1.
         // For example, position 1 with start 0 gives 0, which becomes 1.
         int nPageIdxFixed = (nPageIdx < 1) ? 1 : nPageIdx;

         bmList.Add(new CBookmarkItem() 
         { 
            sTitle = bm.Title,
            nDstPage = (nPageIdx < 0) ? -1 : nPageIdxFixed,
            pdfDestination = (nPageIdx < 0) ? null : ChaneTargetPage(bm.Destination, nPageIdxFixed, newPDFPages[nPageIdxFixed]),
         });

         // Passes the childs list of the entry just added by ref, so the sub-items nest under it.
         foreach (var bmSubitem in bm)
            CreateBookmarksList(newPDFPages, newPagesList, bmSubitem, ref bmList[bmList.Count - 1].childs, nStartPageNo);
      }

      /// <summary>
      /// The order matters: the list is built first, then dead branches are marked, then the
      /// bookmarks are copied, because CopyBookmarks relies on isDied. A non-empty title template
      /// adds a macro-rendered top node pointing at the top of nStartPageNo, and all copied
      /// bookmarks nest under it; otherwise they go to the root.
      /// </summary>
      public static void CopyBookmarksAdv(Document pdfDoc, string sNewFileBookmarksTitleTemplate, 
         Utils.MacrosWrapper mw, Document newPDF, PathGeneratorInfo pgi, List<int> pagesList, 
         int nStartPageNo, string logFilepath) 
      {
         List<CBookmarkItem> bmList = new();
         OutlineItemCollection newNode = null;
         if (!string.IsNullOrEmpty(sNewFileBookmarksTitleTemplate))
         {
            var sBookmarkTitle = Common.RenderMacroString($"{sNewFileBookmarksTitleTemplate}", 
               pgi, logFilepath, mw.Clone());
            newNode = new OutlineItemCollection(newPDF.Outlines)
            {
               Title = sBookmarkTitle,
               Destination = new XYZExplicitDestination(nStartPageNo, 0, 
                  newPDF.Pages[nStartPageNo].MediaBox.Height, 1)
            };
            newPDF.Outlines.Add(newNode);
         }
         foreach (var b in pdfDoc.Outlines)
            CreateBookmarksList(newPDF.Pages, pagesList, b, ref bmList, nStartPageNo);

         HigligtDiedBranches(ref bmList);

         if (newNode == null)
            CopyBookmarks(newPDF.Outlines, bmList, nStartPageNo, newPDF.Outlines);
         else
            CopyBookmarks(newNode, bmList, nStartPageNo, newPDF.Outlines);
      }

      /// <summary>
      /// Gets list of bookmarks ( on very start of the processing )
      /// </summary>
      /// <param name="myDoc">Document PDF-document which bookmarks we get</param>
      /// <param name="dataExchange">Data exchange object, its field bookmarkList is destination.</param>
      /// <returns>Result code</returns>
      public static RC GetBookmarkListInternal(CAsposePDFDOCHolder myDoc, 
                                               ITaskProc.GetInfo_DataExchange dataExchange)
      {
         // The list is replaced before the try, so a failure returns ERROR_OPERATION with an empty
         // or partial list. Only top-level titles are collected, not nested ones.
         dataExchange.bookmarkList = new List<string>();
         try
         {
            foreach (var item in myDoc.m_PdfDoc.Outlines)
               dataExchange.bookmarkList.Add(item.Title);
            return RC.SUCCEEDED;
         }
         catch 
         {
         }
         return RC.ERROR_OPERATION;
      }

      /// <summary>
      /// Sorts list of bookmarks by destination page index
      /// </summary>
      /// <param name="bmList">List which should be sorted, if null bypases</param>
      /// <param name="sLogFilePath">Log file path</param>
      /// <returns>Sorted list</returns>
      public static List<CBookmarkItem> SortByPageIndex(List<CBookmarkItem> bmList, string sLogFilePath)
      {
         // Groups items by nDstPage and emits the groups in ascending key order. Items on the same
         // page keep their relative order, and items with -1 come first. Only the top level is
         // reordered. A one-item list is returned as the same instance, while any other list,
         // including an empty one, yields a new list.
         Logging.TextMsgToLog(sLogFilePath, $"AsposePDFBookmarks->SortByPageIndex() entry point");

         if (bmList == null) return null;
         if (bmList.Count == 1) return bmList;

         Dictionary<int, List<CBookmarkItem>> map = new();
         foreach (CBookmarkItem b in bmList)
         {
            if (map.ContainsKey(b.nDstPage))
               map[b.nDstPage].Add(b);
            else
               map.Add(b.nDstPage, new List<CBookmarkItem>() { b });
         }
         var orderedKeys = System.Linq.Enumerable.ToList(map.Keys);
         orderedKeys.Sort();

         List<CBookmarkItem> bmListSorted = new();
         foreach (var k in orderedKeys)
         {
            foreach (var b in map[k])
               bmListSorted.Add(b);
         }

         return bmListSorted;
      }
   }




   // Helpers:
   public class CAsposePDFDOCHolder
   {
      private object m_PdfDocObject;            // we can't use here Object m_PdfDoc and use the interface IDisposable
                                                // because m_PdfDoc.Dispose() is hidden

      public Document m_PdfDoc =>     m_PdfDocObject as Document;
      
      private System.IO.Stream m_Stream = null;

      private readonly string m_sLogFilePath;

      /// <summary>
      /// The holder takes the document and stream together; Close disposes both.
      /// </summary>
      public CAsposePDFDOCHolder(Document doc, System.IO.Stream str, string sLogFilePath)
      {
         m_PdfDocObject = doc;
         m_Stream = str;
         m_sLogFilePath = sLogFilePath;
      }

      /// <summary>
      /// Each disposal has its own try, so a failing document dispose still lets the stream be
      /// disposed. The fields are then nulled, so a second Close does nothing.
      /// </summary>
      public void Close()
      {
         try { m_PdfDoc?.Dispose(); }
         catch (Exception ex) { Logging.ErrorMsgToLog(m_sLogFilePath, $"CAsposePDFDOCHolder.m_PdfDoc.Dispose() throws an exception: '{ex.Message}'"); }
         m_PdfDocObject = null;

         try { m_Stream?.Dispose(); }
         catch (Exception ex) { Logging.ErrorMsgToLog(m_sLogFilePath, $"CAsposePDFDOCHolder.m_Stream.Dispose() throws an exception: '{ex.Message}'"); }
         m_Stream = null;
      }

      /// <summary>
      /// A document counts as valid only when it has at least one page.
      /// </summary>
      private static bool Validate(Document pdfDoc)
      {
         if (pdfDoc == null || pdfDoc.Pages == null)
            return false;

         return pdfDoc.Pages.Count > 0;
      }

      public bool Validate() { return Validate(m_PdfDoc); }

      /// <summary>
      /// Any unlisted version, including Unknown, maps to 1.7.
      /// </summary>
      private static PdfFormat PDFFileVersionToPDFFormar(FileFormat.PDF.FileVersion pdfVer)
      {
         switch (pdfVer)
         {
            case FileFormat.PDF.FileVersion.v10: return PdfFormat.v_1_0;
            case FileFormat.PDF.FileVersion.v11: return PdfFormat.v_1_1;
            case FileFormat.PDF.FileVersion.v12: return PdfFormat.v_1_2;
            case FileFormat.PDF.FileVersion.v13: return PdfFormat.v_1_3;
            case FileFormat.PDF.FileVersion.v14: return PdfFormat.v_1_4;
            case FileFormat.PDF.FileVersion.v15: return PdfFormat.v_1_5;
            case FileFormat.PDF.FileVersion.v16: return PdfFormat.v_1_6;
            case FileFormat.PDF.FileVersion.v17: return PdfFormat.v_1_7;
            case FileFormat.PDF.FileVersion.v20: return PdfFormat.v_2_0;
            default: return PdfFormat.v_1_7;
         }
      }

      /// <summary>
      /// Rewinds first, because after Convert writes into the stream its position sits at the end
      /// and ReadToEnd would return nothing.
      /// </summary>
      private static void Stream2Log(System.IO.MemoryStream strm, string sLogFilePath)
      {
         if (strm == null || string.IsNullOrEmpty(sLogFilePath))
            return;

         strm.Position = 0;
         using var sr = new StreamReader(strm, System.Text.Encoding.UTF8);
         string sContent = sr.ReadToEnd();
         Logging.ErrorMsgToLog(sLogFilePath, sContent);
      }

      /// <summary>
      /// Modifies pdfDoc in place; the memory streams given to Convert are used only to log
      /// failures. In order, it validates the document, strips PDF/A or PDF/UA compliance when the
      /// target is outside that family, recompresses JPEG2000 images for PDF/A targets, converts
      /// per format, and finally encrypts or decrypts.
      /// </summary>
      public static RC PDF2PDFSubformat(Document pdfDoc, FileFormat.PDF.Format pdfFormat, FileFormat.PDF.FileVersion pdfVer, 
         string sPassword, Aspose.Pdf.ConvertErrorAction ea, string sLogFilePath)
      {
         Logging.SpannedMsgToLog(sLogFilePath, $"CAsposePDFDOCHolder.PDF2PDFSubformat(...) entry point");
         if (!Validate(pdfDoc))
            return RC.INCORRECT_SOURCE_FILE;

         // The source version is read before any change; only the regular branch uses it, to skip
         // conversion when the document already has the requested version.
         FileFormat.PDF.FileVersion docPDFVersion = AsposeCommon.InterpretrStrPDFVersion(pdfDoc);
         var docFormat = pdfDoc.PdfFormat;
         var srcPDFIsAFormat = AsposeCommon.IsPDFAFile(pdfDoc);
         var srcPDFIsUAFormat = AsposeCommon.IsPDFUAFile(pdfDoc);
         // to succeed PDF/A & PDF/UA conversions
         if (srcPDFIsAFormat && (!FileFormat.PDF.IsPDFA(pdfFormat)))
            pdfDoc.RemovePdfaCompliance();
         if (srcPDFIsUAFormat && (!FileFormat.PDF.IsPDFUA(pdfFormat)))
            pdfDoc.RemovePdfUaCompliance();
         if (FileFormat.PDF.IsPDFA(pdfFormat) && AsposeCommon.DoesPDFConatainsJPEG2000Images(pdfDoc))
         {
            // https://docs.aspose.com/pdf/net/reduce-file-size/
            // solutions: here we convert images from JPEG2000 to JPEG
            Aspose.Pdf.Optimization.OptimizationOptions opt = new Aspose.Pdf.Optimization.OptimizationOptions()
            {
               RemoveUnusedObjects = true,
               RemoveUnusedStreams = true,
               LinkDuplicateStreams = true,
               AllowReusePageContent = true
            };
            opt.ImageCompressionOptions.Encoding = Aspose.Pdf.Optimization.ImageEncoding.Jpeg;
            opt.ImageCompressionOptions.CompressImages = true;
            opt.ImageCompressionOptions.ImageQuality = 60;
            pdfDoc.OptimizeResources(opt);
         }
         switch (pdfFormat)
         {
            case FileFormat.PDF.Format.PDF_Regular:
               // A regular target with an Unknown version, or with the version the document
               // already has, leaves the document unconverted.
               if (pdfVer != FileFormat.PDF.FileVersion.Unknown)
               {
                  if (docPDFVersion != pdfVer)
                  {
                     using (var pRes = new System.IO.MemoryStream())
                     {
                        if (!pdfDoc.Convert(pRes, PDFFileVersionToPDFFormar(pdfVer), ea))
                        {
                           Stream2Log(pRes, sLogFilePath);
                           return RC.PDF_CANT_SAVE_DOC;
                        }
                     }
                  }
               }
               break;
            case FileFormat.PDF.Format.PDF_A_1A:
            case FileFormat.PDF.Format.PDF_A_1B:
            case FileFormat.PDF.Format.PDF_A_2A:
            case FileFormat.PDF.Format.PDF_A_3A:
            case FileFormat.PDF.Format.PDF_A_2B:
            case FileFormat.PDF.Format.PDF_A_3B:
            case FileFormat.PDF.Format.PDF_A_2U:
               using (var pRes = new System.IO.MemoryStream())
               {
                  // The cast reuses the Format value as a PdfFormat number, so these Format
                  // members must share values with the PdfFormat members they stand for.
                  if (!pdfDoc.Convert(pRes, (PdfFormat)pdfFormat, ea))
                  {
                     Stream2Log(pRes, sLogFilePath);
                     return RC.PDF_CANT_SAVE_DOC;
                  }
               }
               break;
            // PDF/A-4 is built on PDF 2.0, so the document is first brought to version 2.0 and
            // then converted to the requested level; either step can fail and log on its own.
            case FileFormat.PDF.Format.PDF_A_4:
            case FileFormat.PDF.Format.PDF_A_4E:
            case FileFormat.PDF.Format.PDF_A_4F:
               using (var pRes = new System.IO.MemoryStream())
               {
                  if (!pdfDoc.Convert(pRes, PdfFormat.v_2_0, ea))
                  {
                     Stream2Log(pRes, sLogFilePath);
                     return RC.PDF_CANT_SAVE_DOC;
                  }
               }
               using (var pRes = new System.IO.MemoryStream())
               {
                  if (!pdfDoc.Convert(pRes, (PdfFormat)pdfFormat, ea))
                  {
                     Stream2Log(pRes, sLogFilePath);
                     return RC.PDF_CANT_SAVE_DOC;
                  }
               }
               break;
            // These return without converting, but the compliance removal and image optimisation
            // above have already changed the document.
            case FileFormat.PDF.Format.PDF_UA_1:
            case FileFormat.PDF.Format.PDF_X_1A_2001:
            case FileFormat.PDF.Format.PDF_X_1A:
               return RC.NOT_IMPLEMENTED;
            case FileFormat.PDF.Format.v_1_0:
            case FileFormat.PDF.Format.v_1_1:
            case FileFormat.PDF.Format.v_1_2:
            case FileFormat.PDF.Format.v_1_3:
            case FileFormat.PDF.Format.v_1_4:
            case FileFormat.PDF.Format.v_1_5:
            case FileFormat.PDF.Format.v_1_6:
            case FileFormat.PDF.Format.v_1_7:
            case FileFormat.PDF.Format.v_2_0:
            case FileFormat.PDF.Format.PDF_X_3:
            case FileFormat.PDF.Format.PDF_X_4:
               using (var pRes = new System.IO.MemoryStream())
               {
                  if (!pdfDoc.Convert(pRes, (PdfFormat)pdfFormat, ea))
                  {
                     Stream2Log(pRes, sLogFilePath);
                     return RC.PDF_CANT_SAVE_DOC;
                  }
               }
               break;
            case FileFormat.PDF.Format.ZUGFeRD:
            default:
               return RC.NOT_IMPLEMENTED;
         }

         // With a password the document is encrypted; without one its encryption is removed:
         if (!string.IsNullOrEmpty(sPassword))
            pdfDoc.Encrypt(sPassword, sPassword, Permissions.PrintDocument | Permissions.ModifyContent, CryptoAlgorithm.AESx128);
         else
            pdfDoc.Decrypt();

         return RC.SUCCEEDED;
      }
      /// <summary>
      /// Flattening happens before conversion when bRasterize is set. After a successful
      /// conversion, the document is saved straight to sOutFileName, or to a unique temp file when
      /// pages are to be signed. The signer reads the temp file and writes sOutFileName, and the
      /// temp file is deleted whatever the signing result.
      /// </summary>
      public RC Convert(FileFormat.PDF.Format pdfFormat, FileFormat.PDF.FileVersion pdfVer, 
                        Aspose.Pdf.ConvertErrorAction ea, string sOutFileName, 
                        string sPassword, List<Tuple<int, List<AsposePDFSigner.CSignerData>>> lstPagesToSign,
                        string sTimeStampServerUrl, string sBasicAuthCredentials,
                        ITaskProc.CDataExchange dataExchange, 
                        ITaskProc.CLoadingSettings loadingSettings, string helperFolder, bool bRasterize)
      {
         Logging.SpannedMsgToLog(m_sLogFilePath, $"CAsposePDFDOCHolder.Convert(...) entry point");

         if (bRasterize)
            m_PdfDoc.Flatten();

         RC rc = PDF2PDFSubformat(m_PdfDoc, pdfFormat, pdfVer, sPassword, ea, m_sLogFilePath);
         if (rc != RC.SUCCEEDED)
            return rc;

         bool bSignatureAddition = (lstPagesToSign != null) && (lstPagesToSign.Any());
         string sSignatureAdditionOutFileout = FSExtensions.GetUniqueFilepath(CTaskProc.taskProc.m_DIHelper.m_gs.m_sTempFolderPath, "sgn", "pdf");
         try
         {
            // The long-path conversion sits inside the try, so a failure there is also reported as
            // PDF_CANT_SAVE_DOC.
            sOutFileName = LongPathHelpers.GetLongPathIfNeeded(sOutFileName);
            m_PdfDoc.Save(bSignatureAddition ? sSignatureAdditionOutFileout : sOutFileName);
         }
         catch (Exception ex)
         {
            Logging.ErrorMsgToLog(m_sLogFilePath, $"CAsposePDFDOCHolder.Convert(...) throws an exception: '{ex.Message}'");
            return RC.PDF_CANT_SAVE_DOC;
         }

         if (bSignatureAddition)
         {
            // Timestamping is requested only when a server URL is given, using SHA-512 digests.
            TimestampSettings ts = string.IsNullOrEmpty(sTimeStampServerUrl) ? null : 
               new TimestampSettings(sTimeStampServerUrl, sBasicAuthCredentials, DigestHashAlgorithm.Sha512);
            // When signing, dataExchange must be a Sign_DataExchange; otherwise the cast throws.
            rc = AsposePDFSigner.DoSignPDF(sSignatureAdditionOutFileout, sOutFileName, 
               lstPagesToSign, ts, m_sLogFilePath,
               (ITaskProc.Sign_DataExchange)dataExchange, loadingSettings, helperFolder);
            FSExtensions.DeleteFile(sSignatureAdditionOutFileout);
            return rc;
         }
         else
            return rc;
      }
   }
}
