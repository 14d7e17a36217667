// Replaces the Solid Edge interop's Constants.SEDraftSaveAsPDFSheetOptionsConstants, which the engine hands to
// Solid Edge's COM SaveAs; written from the callers, not from the maker's code. The values are not checked
// against Solid Edge.
namespace Interop.SolidEdgeFrameworkSupport
{
    public static class Constants
    {
        public enum SEDraftSaveAsPDFSheetOptionsConstants
        {
            seDraftSaveAsPDFSheetOptionsConstantsActiveSheet = 0,
            seDraftSaveAsPDFSheetOptionsConstantsAllSheets = 1,
        }
    }
}
