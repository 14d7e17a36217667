// Replaces Patagames Pdfium.Net SDK, written from the engine's callers, not from the maker's code.
// These namespaces are named in using directives of the engine (PDFiumHelper.6, ExcelHelper.7) but
// none of their types is called, so they hold nothing the engine uses.
namespace Patagames.Pdf.Win32 { internal static class NamespaceMarker { } }
namespace Patagames.Pdf.Net.Transforms { internal static class NamespaceMarker { } }
namespace Patagames.Pdf.Licensing { internal static class NamespaceMarker { } }
