using System;
using Patagames.Pdf.Net;
using Utils;

namespace CaldaZa
{
	public class HandlePDFSpecificPageRangeMacros_PatagamesPDFium
	{
		private readonly PdfDocument	pdfiumDoc;
		public	State					state = new State();

		public
			HandlePDFSpecificPageRangeMacros_PatagamesPDFium(PdfDocument pdfiumDoc)
		{
			this.pdfiumDoc = pdfiumDoc;
		}

		public string
			DoIt(string macro, string[] parameters)
		{
			bool HasParam0()
				=> (parameters.Length > 0) && !parameters[0].IsEmpty();

			if (macro == "bookmarks")
			{
				// Returns an empty range when there is no document or it has no bookmarks, and
				// null for any macro other than bookmarks.
				if ((pdfiumDoc == null) || pdfiumDoc.Bookmarks.IsNullOrEmpty()) return "";

				if (HasParam0() && parameters[0].Equals("duplex", StringComparison.InvariantCultureIgnoreCase))
					state.insertAsSeparatePage = true;

				var rangeString = "";
				// Bookmark page indexes are zero-based, so each is shifted by one; duplicates and
				// outline order are kept as-is; a bookmark without a destination adds no page.
				foreach (var bookmark in pdfiumDoc.Bookmarks)
					if (bookmark.Destination != null)
						rangeString += $"{bookmark.Destination.PageIndex + 1},";
				return rangeString.TrimEnd(',');
			}

			return null;
		}

		public class State
		{
			public bool	insertAsSeparatePage;
		}
	}
}
