/*
 * Applies optional margins and a clamped page size to a Word document through late-bound
 * PageSetup, and returns false after logging any exception.
 */
using System;
using System.Linq;
using System.Reflection.Emit;
namespace CaldaZa {
    partial class WordHelper : CPrintingBase {
        private bool ChangeCanvasSize(dynamic wordDoc, float w, float h, ITaskProc.CPageMargins pm) {
            try {
                // A null pm keeps all margins, and a negative side keeps that margin.
                if (pm != null) {
                    if (pm.left >= 0) wordDoc.PageSetup.LeftMargin = (double)pm.left;
                    if (pm.top >= 0) wordDoc.PageSetup.TopMargin = (double)pm.top;
                    if (pm.right >= 0) wordDoc.PageSetup.RightMargin = (double)pm.right;
                    if (pm.bottom >= 0) wordDoc.PageSetup.BottomMargin = (double)pm.bottom;
                }
                if (w > 0) {
                    // Width is clamped to 7.2–1584 points (72*22), so 2000 becomes 1584 and 3
                    // becomes 7.2; zero or less leaves the width unchanged.
                    w = Math.Min(w, (float)72 * 22);
                    w = Math.Max(w, (float)7.2);
                    // If the current margins together exceed the page, each is set to half of it:
                    // w=50 gives 25 each.
                    if (w < wordDoc.PageSetup.LeftMargin + wordDoc.PageSetup.RightMargin) {
                        wordDoc.PageSetup.LeftMargin = w / 2;
                        wordDoc.PageSetup.RightMargin = w / 2;
                    }
                    wordDoc.PageSetup.PageWidth = w;
                }

                if (h > 0) {
                    // Height follows the same clamping and margin rule as width.
                    h = Math.Min(h, (float)72 * 22);
                    h = Math.Max(h, (float)7.2);
                    if (h < wordDoc.PageSetup.TopMargin + wordDoc.PageSetup.BottomMargin) {
                        wordDoc.PageSetup.TopMargin = h / 2;
                        wordDoc.PageSetup.BottomMargin = h / 2;
                    }
                    wordDoc.PageSetup.PageHeight = h;
                }
                return true;
            }
            catch (Exception ex) {
                // Settings applied before a failure stay in place.
                LogException(ex);
            }
            return false;
        }
    }
}
