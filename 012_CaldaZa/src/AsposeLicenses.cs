/*
 * Loads product licenses for the PDF, Words and Cells libraries from embedded resources whose
 * names are "Resources." plus the license file name. The three public setters all go through
 * SetLicense. SetLicense keeps each license object it creates in a static dictionary keyed by file
 * name, so each license is applied at most once per process and later calls only log. Failures are
 * logged rather than thrown.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
    class AsposeLicenses
    {
        private const string sPDFLicenseFileName = "Aspose.PDF.NET.lic";
        private const string sWordsLicenseFileName = "Aspose.Words.NET.lic";
        private const string sCellsLicenseFileName = "Aspose.Cells.NET.lic";

        /// <summary>
        /// The dictionary is shared by all callers. An entry is added only after SetLicense
        /// succeeds, so a missing resource or a thrown exception leaves the name absent and the
        /// next call tries again.
        /// </summary>
        private static Dictionary<string, object> m_Licenses = new Dictionary<string, object>();

        private static void SetLicense(string sLicenseFileName, string sLogFilePath)
        {
            Logging.SpannedMsgToLog(sLogFilePath, "AsposeLicenses.SetLicense() entry point");

            try
            {
                object license;
                if (!m_Licenses.TryGetValue(sLicenseFileName, out license))
                {
                    string sResourceName = "Resources." + sLicenseFileName;
                    Stream licStrm = Common.GetEmbeddedResourceAsStream(sResourceName);
                    if (licStrm == null)
                    {
                        Logging.ErrorMsgToLog(sLogFilePath, "sResourceName = " + sResourceName + ", licStrm = null");
                        return;
                    }

                    switch (sLicenseFileName)
                    {
                        case sPDFLicenseFileName:
                            license = new Aspose.Pdf.License();
                            break;
                        case sWordsLicenseFileName:
                            license = new Aspose.Words.License();
                            break;
                        case sCellsLicenseFileName:
                            license = new Aspose.Cells.License();
                            break;
                        default:
                            Logging.ErrorMsgToLog(sLogFilePath, "Unsupported file name: " + sLicenseFileName);
                            return;
                    }

                    ((dynamic)license).SetLicense(licStrm);
                    m_Licenses.Add(sLicenseFileName, license);

                    Logging.SpannedMsgToLog(sLogFilePath, sLicenseFileName + " is loaded.");
                }
                else
                {
                    Logging.SpannedMsgToLog(sLogFilePath, sLicenseFileName + " was loaded earlyer.");
                }
            }
            catch (Exception ex)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "Exception in AsposeLicenses.SetLicense(). Error message: " + ex.Message);
            }
        }

        public static void SetPDFLicense(string sLogFilePath)
        {
            SetLicense(sPDFLicenseFileName, sLogFilePath);
        }

        public static void SetWordsLicense(string sLogFilePath)
        {
            SetLicense(sWordsLicenseFileName, sLogFilePath);
        }

        public static void SetCellsLicense(string sLogFilePath)
        {
            // The DPI is set on every call, even when the Cells license was already loaded.
            Aspose.Cells.CellsHelper.DPI = 96d;
            SetLicense(sCellsLicenseFileName, sLogFilePath);
        }
    }
}
