// Replaces the InDesign interop's Constants enums that the engine hands to InDesign's COM methods (Quit,
// Close, Open, Export); written from the callers, not from the maker's code. InDesign's constants are
// four-character codes; the values here are such codes built from the names, not checked against InDesign.
namespace Microsoft.Office.Interop.InDesign
{
    public static class Constants
    {
        public enum idSaveOptions { idNo = 0x4E6F2020 /* 'No  ' */ }
        public enum idOpenOptions { idOpenOriginal = 0x4F704F72 /* 'OpOr' */ }
        public enum idExportFormat { idPDFType = 0x70646620 /* 'pdf ' */ }
    }
}
