/*
 * Rebuilds a source PDF's bookmark tree inside a new PDF built from a selection of its pages.
 * CopyBookmarksAdv first passes each top-level source bookmark to CreateBookmarksList, which maps
 * its target page through pagesList into the new document and builds a CBookmarkItem tree.
 * HigligtDiedBranches then marks the items that have no page and no descendant with a page.
 * CopyBookmarks inserts the unmarked items, optionally under a root bookmark whose title is
 * rendered from a template. SortByPageIndex separately reorders a flat item list by target page.
 */
using System.Collections.Generic;
using System.Linq;
using Patagames.Pdf.Enums;
using Patagames.Pdf.Net;

namespace CaldaZa
{
	internal class PDFiumBookmarks
	{
		/// <summary>
		/// Returns the position of the first entry equal to oldPageIdx, so with pagesList {5,2,7}
		/// and oldPageIdx 2 the result is 1; null or empty lists, negative input and absent values
		/// give -1.
		/// </summary>
		private static int GetNewPageIdx(List<int> pagesList, int oldPageIdx)
		{
			if (pagesList == null || !pagesList.Any() || oldPageIdx < 0)
				return -1;

			int nRes = 0;
			foreach (int idx in pagesList)
			{
				if (idx == oldPageIdx) return nRes; // return a new index of page
				nRes++;
			}
			return -1; //page with index oldPageIdx is absent in newPDFPages – start new title of bookmark
		}

		/// <summary>
		/// Searches the whole subtree depth-first and succeeds as soon as any descendant at any
		/// depth has a target page.
		/// </summary>
		private static bool FindAliveChilds(CBookmarkItem item)
		{
			if (item == null)
				return false;
			if (item.childs.Count < 1)
				return false;
			foreach (CBookmarkItem child in item.childs)
			{
				if (child.dstPage != null) //this childs is alive
					return true;
				if (FindAliveChilds(child)) //its child(s) is(are) alive
					return true;
			}
			return false;//no alive childs
		}
		/// <summary>
		/// A dstPage of null means the source target page was not carried into the new document.
		/// </summary>
		public class CBookmarkItem
		{
			public string sTitle;
			public PdfPage dstPage;
			public PdfDestination pdfDestination;
			public List<CBookmarkItem> childs = new List<CBookmarkItem>();
			public bool isDied;
		}
		//1.finding the order of a page
		//2.calling recursively for childs
		public static void CreateBookmarksList(PdfPageCollection newPDFPages, List<int> newPagesList, PdfBookmark bm, ref List<CBookmarkItem> bmList, int nStartPageNo)
		{
			if (newPDFPages == null || bm == null || newPagesList == null) return;
			// The lookup uses PageIndex plus one, so pagesList entries are matched one-based; a
			// bookmark without a destination takes position 0.
			int nNewPageIdx = (bm.Destination == null) ? 0 : GetNewPageIdx(newPagesList, bm.Destination.PageIndex + 1);
			// A bookmark whose page is gone is still kept when it has children, because they may
			// point to surviving pages.
			if (nNewPageIdx < 0 && bm.Childs.Count == 0)
				return; //no need to create Bookmark

			// Example: position 1 with nStartPageNo 3 selects new page 4.
			if (nNewPageIdx >= 0)
				nNewPageIdx += nStartPageNo;
			bmList.Add( new CBookmarkItem { sTitle = bm.Title, dstPage = nNewPageIdx < 0 ? null : newPDFPages[nNewPageIdx], pdfDestination = bm.Destination } );
			// Children go into the childs list of the item that was just added.
			foreach (PdfBookmark childBM in bm.Childs) 
				CreateBookmarksList(newPDFPages, newPagesList, childBM, ref bmList[bmList.Count - 1].childs, nStartPageNo);
		}
		//calculates (alive/died) HEAD bookmarks
		private static void HigligtDiedBranches(ref List<CBookmarkItem> bmList)
		{
			if (bmList == null) return;
			foreach (CBookmarkItem item in bmList)
			{
				// Children are marked before their parent.
				HigligtDiedBranches(ref item.childs); //1 - in depth, 2 - HEAD-from-bottom
				// An item with a page always survives; one without a page survives only if some
				// descendant has a page.
				item.isDied = (item.dstPage == null) ? !FindAliveChilds(item) : false;
			}
		}
		private static void CopyBookmarks(PdfBookmarkCollections newPDFBookmarks, List<CBookmarkItem> bmList, PdfPage pdfPageDefault)
		{
			if (newPDFBookmarks == null || bmList == null) return;
			foreach (CBookmarkItem item in bmList)
			{
				if (!item.isDied)
				{
					// Surviving items that have no page of their own point to the default page.
					PdfBookmark newItemBm = newPDFBookmarks.InsertAt(newPDFBookmarks.Count, item.sTitle, item.dstPage == null ? pdfPageDefault : item.dstPage);
					//copy destination parameters
					if (item.pdfDestination != null)
					{
						// Only view parameters are copied; the bookmark keeps its new target page.
						newItemBm.Destination.DestinationType = item.pdfDestination.DestinationType;
						newItemBm.Destination.IsSameDocument = item.pdfDestination.IsSameDocument;
						newItemBm.Destination.Left = item.pdfDestination.Left;
						newItemBm.Destination.Right = item.pdfDestination.Right;
						newItemBm.Destination.Top = item.pdfDestination.Top;
						newItemBm.Destination.Bottom = item.pdfDestination.Bottom;
						newItemBm.Destination.Zoom = item.pdfDestination.Zoom;
					}
					CopyBookmarks(newItemBm.Childs, item.childs, pdfPageDefault);
				}
			}
		}
		/// <summary>
		/// Groups the items by target page index and returns the groups in ascending index order,
		/// keeping the input order within each group. Every item must have dstPage set.
		/// </summary>
		public static List<CBookmarkItem> SortByPageIndex(List<CBookmarkItem> bmList, string sLogFilePath)
		{
			Logging.TextMsgToLog(sLogFilePath, "PDFiumBookmarks->SortByPageIndex() entry point");
			if (bmList == null) return null;
			if (bmList.Count == 1) return bmList;
			Dictionary<int, List<CBookmarkItem>> newItemBm_Dictionary = new Dictionary<int, List<CBookmarkItem>>();
			foreach (CBookmarkItem item in bmList)
			{
				if (newItemBm_Dictionary.ContainsKey(item.dstPage.PageIndex))
					newItemBm_Dictionary[item.dstPage.PageIndex].Add(item);
				else
					newItemBm_Dictionary.Add(item.dstPage.PageIndex, new List<CBookmarkItem> { item });
			}
			List<int> sortedPageIdx = newItemBm_Dictionary.Keys.ToList();
			sortedPageIdx.Sort();
			List<CBookmarkItem> res = new List<CBookmarkItem>();
			foreach (int idx in sortedPageIdx)
				foreach (CBookmarkItem newItemBm in newItemBm_Dictionary[idx])
					res.Add(newItemBm);
			return res;
		}
		public static void CopyBookmarksAdv(PdfDocument pdfiumDoc, string sNewFileBookmarksTitleTemplate, Utils.MacrosWrapper mw, 
										  PdfDocument newPDF, 
										  PathGeneratorInfo pgi,//RenderMacroString
										  List<int> pagesList,  //new-to-old pages
										  int nStartPageNo,
										  string logFilepath)
		{
			List<CBookmarkItem> bmList = new List<CBookmarkItem>();
			PdfBookmark newPDFBookmarksRoot = null;
			//if bookmark's title specified, create a root bookmark
			if (!string.IsNullOrEmpty(sNewFileBookmarksTitleTemplate))
			{
				// The macros wrapper is cloned before rendering.
				string sRoot = Common.RenderMacroString(sNewFileBookmarksTitleTemplate, pgi, logFilepath, mw.Clone());
				newPDFBookmarksRoot = newPDF.Bookmarks.InsertAt(newPDF.Bookmarks.Count, sRoot, newPDF.Pages[nStartPageNo]);
			}
			foreach (PdfBookmark bm in pdfiumDoc.Bookmarks)
				CreateBookmarksList(newPDF.Pages, pagesList, bm, ref bmList, nStartPageNo);
			HigligtDiedBranches(ref bmList);
			// Bookmarks go under the root when one was created; otherwise they go at the top
			// level.
			CopyBookmarks(newPDFBookmarksRoot == null ? newPDF.Bookmarks : newPDFBookmarksRoot.Childs, bmList, newPDF.Pages[nStartPageNo]);
		}

	}//end of class PDFiumBookmarks
}// end of namespace CaldaZa
