/*
 * Expands the "bookmarks" macro against a loaded PDF by joining the destination page index of each
 * top-level outline item with commas. A "duplex" parameter sets a flag in the public State. Any
 * other macro returns null, so callers can tell an unknown macro from an empty result.
 */
using System;
using Aspose.Pdf;
using Utils;

namespace CaldaZa
{
    public class HandlePDFSpecificPageRangeMacros_AsposePDF
    {
        readonly Aspose.Pdf.Document pdfDoc;

        public State state = new State();

        public HandlePDFSpecificPageRangeMacros_AsposePDF(Aspose.Pdf.Document pdfDoc)
        {
            this.pdfDoc = pdfDoc;
        }

        public string DoIt(string macro, string[] parameters)
        {
            // Checks the array length before reading element zero.
            bool HasParam0() { return parameters.Length > 0 && !parameters[0].IsEmpty(); }

            if (macro == "bookmarks")
            {
                if (pdfDoc == null || pdfDoc.Outlines.IsNullOrEmpty())
                    return "";
                if (HasParam0() && parameters[0].Equals("duplex", StringComparison.OrdinalIgnoreCase))
                    state.insertAsSeparatePage = true;
                var sb = "";
                foreach (OutlineItemCollection outline in pdfDoc.Outlines)
                    sb += string.Format("{0},", AsposePDFBookmarks.GetDestinationPageIdx(outline));
                // Removes the trailing comma, so indices 0 and 3 give "0,3".
                return sb.TrimEnd(',');
            }

            return null;
        }

        public class State
        {
            public bool insertAsSeparatePage = false;
        }
    }
}
