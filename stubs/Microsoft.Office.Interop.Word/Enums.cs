// Replaces the Word interop enums that the engine casts to int and hands to Word's COM methods (SaveAs,
// ExportAsFixedFormat, Selection.GoTo); written from the callers, not from the maker's code. The values are
// Word's published constants for these names.
namespace Microsoft.Office.Interop.Word
{
    public enum WdExportFormat { wdExportFormatPDF = 17, wdExportFormatXPS = 18 }
    public enum WdExportItem { wdExportDocumentContent = 0, wdExportDocumentWithMarkup = 7 }
    public enum WdExportOptimizeFor { wdExportOptimizeForPrint = 0, wdExportOptimizeForOnScreen = 1 }
    public enum WdExportRange { wdExportAllDocument = 0, wdExportFromTo = 3 }
    public enum WdGoToDirection { wdGoToAbsolute = 1 }
    public enum WdGoToItem { wdGoToPage = 1 }
    public enum WdSaveFormat { wdFormatDocumentDefault = 16 }
}
