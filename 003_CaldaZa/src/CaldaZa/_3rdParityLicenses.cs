/*
 * Holds license key constants for the Rebex and PDFium libraries.
 */
namespace CaldaZa
{
	public static class _3rdParityLicenses
	{
		public const string sRebexLicenseKey = @"YOUR_REBEX_LICENSE_KEY";
		public const string sPDFiumLicenseKey = "YOUR_PDFIUM_LICENSE_KEY";
	}
}
