// Replaces Patagames Pdfium.Net SDK (namespace Patagames.Pdf.Net.Exceptions), written from the
// engine's callers, not from the maker's code. Thrown by PdfDocument.Load from PDFium's
// FPDF_GetLastError codes.
using System;

namespace Patagames.Pdf.Net.Exceptions
{
    public class PdfiumException : Exception
    {
        public PdfiumException(string message) : base(message) { }
    }

    public class InvalidPasswordException : PdfiumException
    {
        public InvalidPasswordException() : base("Password required or incorrect password") { }
    }

    public class BadFormatException : PdfiumException
    {
        public BadFormatException() : base("File not in PDF format or corrupted") { }
    }

    public class UnsupportedSecuritySchemeException : PdfiumException
    {
        public UnsupportedSecuritySchemeException() : base("Unsupported security scheme") { }
    }
}
