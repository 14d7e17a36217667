using System.Printing;
using Utils;

namespace CaldaZa
{
    public static class _3rdParityLicenses
    {
        public const string sRebexLicenseKey = "REBEX_LICENSE_KEY_PLACEHOLDER";
        public const string sPDFiumLicenseKey = "PDFIUM_LICENSE_KEY_PLACEHOLDER";
    }
    /// <summary>
    /// Creates an XPS file for printing from the given ticket and capabilities, returning its path
    /// through sOutXPSFile.
    /// </summary>
    public delegate RC CreatXPSForPrintingDelegate(ref string sOutXPSFile, PrintTicket prnTicket, PrintCapabilities prnCap);
}
