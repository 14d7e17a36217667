namespace CaldaZa
{
    public partial class PDFiumHelper : CPrintingBase
    {
        /// <summary>
        /// Licence key of the PDFium library (a placeholder; PDFiumCommon.SetLicense passes the
        /// same one).
        /// </summary>
        public static string m_sLicenseKey = "PDFIUM-LICENSE-KEY-PLACEHOLDER";
    }
}
