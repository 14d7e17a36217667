/*
 * Validates the digital signatures in an ABCpdf document, draws a status icon and caption on each
 * one, and counts the frames of image files for the page-count service. ABCSignatureValidator
 * gathers certificates from the trusted publisher and trusted people stores of both the machine
 * and the current user. It validates every supported signature field against them and records a
 * passed or failed status for each. Only after that loop does it draw on the pages, so the field
 * enumeration isn't disturbed by drawing that removes objects and switches pages. ABCImageHelper
 * installs the shared license once per instance, opens a file as an XImage and derives the page
 * count from its frames and a page range.
 */
using System.Security.Cryptography.X509Certificates;
using WebSupergoo.ABCpdf10;
using WebSupergoo.ABCpdf10.Objects;

namespace CaldaZa
{
    using System.Collections.Generic;
    using System.Drawing;
    using System.Drawing.Imaging;
    using System.IO;
    using static CaldaZa.ITaskProc;
    using Utils;
    using GPInterfaceNET;
    using System.Linq;
    using System;

    partial class ABCHelper : CPrintingBase
    {
    }

    /// <summary>
    /// Helps validate signatures
    /// </summary>
    class ABCSignatureValidator
    {
        /// <summary>
        /// This is the owning helper, used only as the target for error logging.
        /// </summary>
        ABCHelper data;

        /// <summary>
        /// SignStatus
        /// </summary>
        internal enum SignStatus
        {
            /// <summary>
            /// passed
            /// </summary>
            passed,
            /// <summary>
            /// failed
            /// </summary>
            failed
        };

        internal ABCSignatureValidator(ABCHelper inData)
        {
            data = inData;
        }

        /// <summary>
        /// Certificates are appended to the given collection, which is created on the first call,
        /// so repeated calls build one combined set. A store that can't be opened is logged and
        /// adds nothing.
        /// </summary>
        internal void LoadCertificates(ref X509Certificate2Collection sertcCollection, StoreName storeN, StoreLocation location)
        {
            if (null == sertcCollection)
            {
                sertcCollection = new X509Certificate2Collection();
            }
            try
            {
                var x509Store = new X509Store(storeN, location);
                x509Store.Open(OpenFlags.ReadOnly);
                // OfType skips any entry that isn't an X509Certificate2, and the null check drops
                // empty entries.
                foreach (var item in x509Store.Certificates.OfType<X509Certificate2>())
                {
                    if (null != item)
                    {
                        sertcCollection.Add(item);
                    }
                }

                x509Store.Close();
            }
            catch (Exception ex)
            {
                data.ErrorLog("X509 LoadCertificates(): thrown exception: " + ex.ToString());
            }
        }

        /// <summary>
        /// The icon here depends only on the signature's own flags. The red caption is drawn only
        /// when the caller's status is failed.
        /// </summary>
        internal void UpdateSignature00(Doc abcDoc, Signature theSign, SignStatus nSignStatus)
        {
            string imageName = "passed";
            string sErrorMessage = "";

            // The flags are joined into one sentence. A signature that is not secure and was
            // modified gives "Not secure, this PDF is modified after signing!".
            if (!theSign.IsSecure)
            {
                sErrorMessage += "Not secure";
            }
            if (!theSign.IsTimeValid)
            {
                if (sErrorMessage.Length > 0)
                {
                    sErrorMessage += ", invalid signature's certificate time";
                }
                else
                {
                    sErrorMessage += "Invalid signature's certificate time";
                }
            }
            if (theSign.IsModified)
            {
                if (sErrorMessage.Length > 0)
                {
                    sErrorMessage += ", this PDF is modified after signing";
                }
                else
                {
                    sErrorMessage += "This PDF is modified after signing";
                }
            }
            if (sErrorMessage.Length > 0)
            {
                sErrorMessage += "!";
                imageName = "failed";
            }
            ((WebSupergoo.ABCpdf10.Objects.Field)theSign).UpdateAppearance();
            using (XImage theImage = new XImage())
            {
                // The icon is an embedded PNG named after the status, either
                // "Resources.passed.png" or "Resources.failed.png".
                using (Stream imageStream = Common.GetEmbeddedResourceAsStream("Resources." + imageName + ".png"))
                {
                    theImage.SetStream(imageStream);
                }

                abcDoc.Page = ((WebSupergoo.ABCpdf10.Objects.Field)theSign).PageID;
                // The pixel size is converted to points. A 300-pixel-wide image at 150 dpi becomes
                // 300 * 72 / 150 = 144 pt wide.
                XRect rect = XRect.FromLbwh(0, 0, (theImage.Width * 72) / theImage.HRes, (theImage.Height * 72) / theImage.VRes);

                // The icon rectangle is scaled and moved to fit inside the signature field's
                // rectangle.
                rect.FitIn(((WebSupergoo.ABCpdf10.Objects.Field)theSign).Rect);

                abcDoc.Rect.SetRect(rect);
                abcDoc.AddImageObject(theImage, true);

                if (SignStatus.failed == nSignStatus)
                {
                    string savedColor = abcDoc.Color.String;
                    bool italic = abcDoc.TextStyle.Italic;

                    abcDoc.Rect.SetRect(((WebSupergoo.ABCpdf10.Objects.Field)theSign).Rect);
                    abcDoc.FontSize = 12;
                    abcDoc.TextStyle.Italic = true;
                    // Subtracting the field height moves the top edge to the field's bottom, and
                    // subtracting the font size lowers it one more 12 pt line, so the message sits
                    // just below the field.
                    abcDoc.Rect.Top -= (abcDoc.Rect.Height + abcDoc.FontSize);
                    abcDoc.Color.String = "255 0 0";
                    abcDoc.AddText(sErrorMessage);

                    // The saved colour and italic state are put back so later drawing on the
                    // document is unaffected.
                    abcDoc.Color.String = savedColor;
                    abcDoc.TextStyle.Italic = italic;
                }

                // The drawing rectangle is reset to the whole media box, because every Add call
                // above placed its content inside the current Rect.
                abcDoc.Rect.SetRect(abcDoc.MediaBox);
            }
        }

        /// <summary>
        /// The icon starts from the caller's status but becomes "failed" if any flag is set. The
        /// caption follows the caller's status only: a certificate summary when passed, a red
        /// message when failed.
        /// </summary>
        internal void UpdateSignature01(Doc abcDoc, Signature theSign, SignStatus nSignStatus)
        {
            string imageName = (SignStatus.passed == nSignStatus) ? "passed" : "failed";
            string sErrorMessage = "";

            if (!theSign.IsSecure)
            {
                sErrorMessage += "Not secure";
            }
            if (!theSign.IsTimeValid)
            {
                if (sErrorMessage.Length > 0)
                {
                    sErrorMessage += ", invalid signature's certificate time";
                }
                else
                {
                    sErrorMessage += "Invalid signature's certificate time";
                }
            }
            if (theSign.IsModified)
            {
                if (sErrorMessage.Length > 0)
                {
                    sErrorMessage += ", this PDF is modified after signing";
                }
                else
                {
                    sErrorMessage += "This PDF is modified after signing";
                }
            }
            if (sErrorMessage.Length > 0)
            {
                sErrorMessage += "!";
                imageName = "failed";
            }

            using (XImage theImage = new XImage())
            {
                using (Stream imageStream = Common.GetEmbeddedResourceAsStream("Resources." + imageName + ".png"))
                {
                    theImage.SetStream(imageStream);
                }

                abcDoc.Page = ((WebSupergoo.ABCpdf10.Objects.Field)theSign).PageID;
                XRect rect = XRect.FromLbwh(0, 0, (theImage.Width * 72) / theImage.HRes, (theImage.Height * 72) / theImage.VRes);

                rect.FitIn(((WebSupergoo.ABCpdf10.Objects.Field)theSign).Rect);

                abcDoc.Rect.SetRect(rect);
                abcDoc.AddImageObject(theImage, true);

                string savedColor = abcDoc.Color.String;
                bool italic = abcDoc.TextStyle.Italic;

                abcDoc.Rect.SetRect(((WebSupergoo.ABCpdf10.Objects.Field)theSign).Rect);
                // All caption text in this method is 10 pt, which also sets the one-line offsets
                // used below.
                abcDoc.FontSize = 10;
                if (SignStatus.passed == nSignStatus)
                {
                    var certs = theSign.GetCertificates();
                    List<X509Certificate2> allCerts = new List<X509Certificate2>();
                    foreach (var cert in certs)
                    {
                        allCerts.Add(new X509Certificate2(cert));
                    }

                    // The chain is built without revocation checks, and the signature's own
                    // certificates are supplied as extra material, so it can be built from what
                    // the PDF carries.
                    X509Chain chain = new X509Chain();
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    chain.ChainPolicy.VerificationFlags = X509VerificationFlags.NoFlag;
                    // The signature's certificates are offered as extra chain material and the
                    // chain is built for the first one, the signer.
                    foreach (var cert in allCerts)
                    {
                        chain.ChainPolicy.ExtraStore.Add(cert);
                    }
                    chain.Build(allCerts[0]);

                    X509Certificate2 rootCert = null;
                    // If the built chain has exactly as many elements as the signature carried
                    // certificates, the first chain element is used. In .NET that element is the
                    // certificate the chain was built for. Otherwise the signature's first
                    // certificate is used.
                    if (allCerts.Count() == chain.ChainElements.Count)
                    {
                        rootCert = chain.ChainElements[0]?.Certificate;
                    }
                    else
                    {
                        rootCert = allCerts[0];
                    }

                    // Without a subject there is nothing to name, so the method returns here and
                    // draws no caption.
                    var fields = rootCert?.Subject?.Split(',');
                    if (null == fields)
                    {
                        return;
                    }

                    string sCN = "";
                    // The subject is split on commas and then on '='. From "CN=Example Signer,
                    // O=Example" this picks "Example Signer"; if no CN part exists, sCN stays
                    // empty.
                    foreach (string field in fields)
                    {
                        var keyValue = field.Split('=');
                        if (keyValue[0].Trim() == "CN")
                        {
                            sCN = keyValue[1].Trim();
                            break;
                        }
                    }

                    List<string> sStrings = new List<string> { "Signature is valid", "Digitally signed by " + sCN };

                    // The signing time is shown in local time with colons in the date part and the
                    // hour offset from UTC.
                    sStrings.Add("Date: " + theSign.SigningUtcTime.ToLocalTime().ToString("yyyy:MM:dd HH:mm:ss zz"));

                    var sSigStrings = sStrings;

                    if (!string.IsNullOrEmpty(theSign.Location))
                    {
                        sSigStrings.Add("Location: " + theSign.Location);
                    }
                    if (!string.IsNullOrEmpty(theSign.Reason))
                    {
                        sSigStrings.Add("Reason: " + theSign.Reason);
                    }

                    abcDoc.TextStyle.Italic = false;
                    abcDoc.Color.String = "0 0 0";
                    string sSig = "";
                    foreach (string sSt in sSigStrings)
                    {
                        sSig += sSt + "\n";
                    }
                    // The lines are joined with newlines, and the trailing newline is then
                    // removed, so the text ends on the last line.
                    sSig = sSig.TrimEnd("\n");

                    // Raising the top edge by one font size starts the caption one 10 pt line
                    // above the field's top.
                    abcDoc.Rect.Top += abcDoc.FontSize;
                    abcDoc.AddText(sSig);
                    // After its caption is drawn, the signature object itself is removed from the
                    // document's object soup.
                    abcDoc.ObjectSoup.Remove(theSign);
                }
                else
                {
                    // The failure text is placed one line below the field's bottom edge, in red
                    // italic.
                    abcDoc.Rect.Top -= (abcDoc.Rect.Height + abcDoc.FontSize);
                    abcDoc.TextStyle.Italic = true;
                    abcDoc.Color.String = "255 0 0";

                    // The status can be failed with every flag clear, for example when Validate
                    // returned false or threw, so a generic message is used then.
                    if (String.IsNullOrEmpty(sErrorMessage))
                    {
                        sErrorMessage = "Signature validation failed";
                    }

                    abcDoc.AddText(sErrorMessage);
                }

                abcDoc.Color.String = savedColor;
                abcDoc.TextStyle.Italic = italic;

                abcDoc.Rect.SetRect(abcDoc.MediaBox);
            }
        }

        /// <summary>
        /// Only the signature's SubFilter name is checked. "ETSI.CAdES.detached" is rejected, and
        /// every other value, including none at all, is accepted.
        /// </summary>
        internal bool IsSupportedSignType(Doc abcDoc, Signature theSign)
        {
            string nstrID = theSign.ID;
            var subFilter = abcDoc.GetInfo(nstrID, "/V*/SubFilter:Name");
            if ("ETSI.CAdES.detached" == subFilter)
            {
                return false;
            }

            return true;
        }

        internal void UpdateCertificateIcon(Doc abcDoc)
        {
            try
            {
                // The first LoadCertificates call allocates the collection, and the other three
                // add to it, giving one set from all four stores.
                X509Certificate2Collection sertcCollection = null;
                LoadCertificates(ref sertcCollection, StoreName.TrustedPublisher, StoreLocation.LocalMachine);
                LoadCertificates(ref sertcCollection, StoreName.TrustedPeople, StoreLocation.LocalMachine);
                LoadCertificates(ref sertcCollection, StoreName.TrustedPublisher, StoreLocation.CurrentUser);
                LoadCertificates(ref sertcCollection, StoreName.TrustedPeople, StoreLocation.CurrentUser);

                // The active page is saved because drawing each signature switches the document to
                // that field's page.
                int nSaveActivePage = abcDoc.Page;

                Dictionary<Signature, SignStatus> signs = new Dictionary<Signature, SignStatus>();

                foreach(Field theField in abcDoc.Form.Fields)
                {
                    if (FieldType.Signature == theField.FieldType)
                    {
                        if(theField is Signature theSign)
                        {
                            bool verified = false;

                            if (!IsSupportedSignType(abcDoc, theSign))
                            {
                                data.ErrorLog("Unsupported signature type");
                                continue;
                            }

                            // A Validate call that throws is logged and leaves verified false, so
                            // that signature is recorded as failed instead of stopping the others.
                            try
                            {
                                if (null == sertcCollection)
                                {
                                    verified = theSign.Validate();
                                }
                                else
                                {
                                    verified = theSign.Validate(sertcCollection);
                                }
                            }
                            catch(Exception ex)
                            {
                                data.ErrorLog("ValidateSignatures(): theSign.Validate(sertcCollection) thrown exception: " + ex.ToString());
                            }
                            // A signature passes only if it validated and is not modified since
                            // signing.
                            signs.Add(theSign, ((!verified || theSign.IsModified) ? SignStatus.failed : SignStatus.passed));
                        }
                    }
                }

                // Drawing happens in a second pass, after the field enumeration has finished,
                // because UpdateSignature01 removes objects and changes the current page.
                foreach (KeyValuePair<Signature, SignStatus> pair in signs)
                {
                    UpdateSignature01(abcDoc, pair.Key, pair.Value);
                }

                abcDoc.Page = nSaveActivePage;
            }
            catch(Exception ex)
            {
                data.ErrorLog("ValidateSignatures(): theSig.Validate(sertcCollection) thrown exception: " + ex.ToString());
            }
        }
    }

    /// <summary>
    /// Counts pages of image files
    /// </summary>
    class ABCImageHelper : CPrintingBase
    {
        /// <summary>
        /// This flag is set after the first license attempt, success or not, so at most one install
        /// and one warning happen per instance.
        /// </summary>
        bool m_bInitialized;

        void SetLicense()
        {
            if (!m_bInitialized)
            {
                if (!XSettings.InstallLicense(ABCHelper.m_sLicenseKey))
                {
                    WarningLog("SetLicense: XSettings.InstallLicense() failed!");
                }
                m_bInitialized = true;
            }
        }

        public ABCImageHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }
        public override void Dispose()
        {
        }
        public override Utils.RC CalculateTotalPagesQuantity(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            SetLicense();

            // The count is reset first, so it reads 0 if opening the file throws.
            dataExchange.nPages = 0;
            try
            {
                using (XImage theImage = new XImage())
                {
                    theImage.SetFile(dataExchange.sFile);
                    // The frame count of the opened file and the requested range are passed to the
                    // shared page-count routine.
                    dataExchange.nPages = Common.CalculateTotalPagesQuantity(theImage.FrameCount, dataExchange.sPageRange, 1);
                    return Utils.RC.eOK;
                }
            }
            catch (Exception ex)
            {
                LogException(ex, dataExchange.sFile);
            }
            // Any failure while reading the file ends as ePdfConverter after the exception is
            // logged with the file name.
            return Utils.RC.ePdfConverter;
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Only the get-info procedure is served, advertising SWF and PS sources with the
            // page-count mode; every other procedure gets eNotSupported.
            if (dataExchange.procedureID == EProcID.eGetInfo)
            {
                dataExchange.srcFilesList = new List<EFileType>()
                {
                    EFileType.Swf, EFileType.Ps
                };
                dataExchange.getInfoMode = new List<EGetInfoMode>()
                {
                    EGetInfoMode.GetPages,
                };
                return Utils.RC.eOK;
            }

            return Utils.RC.eNotSupported;
        }
    }
}
