/*
 * Verifies digital signatures in PDF documents and signs PDFs through the Aspose.Pdf library.
 * GetSignaturesStatuses checks the signature fields on chosen pages and records whether each hash
 * verifies and whether each certificate chain builds. AddSignaturesStatuses turns those records
 * into an icon stamped inside each field, plus an optional red or black note on the page. The
 * field names it looks up come from the records, so it is meant to run on the list
 * GetSignaturesStatuses returned for the same document. DoSignPDF applies signers one at a time,
 * each pass loading the file the previous pass saved, and signs the hash with the RSA private key
 * of the certificate that CSignerData creates.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Imaging;
using System.Security.Cryptography;
using AsposeLib = Aspose.Pdf;
using Utils;
using Microsoft.Win32.SafeHandles;
using Utils.Security;
using Aspose.Pdf.Forms;

namespace CaldaZa
{
    /// <summary>
    /// Result of checking one signature. Both flags start false, so a check that throws leaves the
    /// signature counted as failed or untrusted.
    /// </summary>
    class CSignObjectStatus
    {
        /// <summary>
        /// Field name used by AddSignaturesStatuses to find the signature field again in pdf.Form.
        /// </summary>
        public string sName;
        public string sFullName;
        /// <summary>
        /// True only when the signature validation call returned true without throwing.
        /// </summary>
        public bool bIsHashValid;
        /// <summary>
        /// Result of X509Chain.Build on the signer certificate. It is set even when
        /// bCheckCertificateChain is false, because the chain is built separately from the
        /// validation options.
        /// </summary>
        public bool bIsCertChainTrusted;
        public string sVerifySignatureResultMessage = ""; // detail description about the result validation of hash property
        public string sVerifyCertificatChainMessage = ""; // detail description about the result validation of certificate chain
    }

    /// <summary>
    /// Reads signature state out of a loaded PDF and draws the outcome back onto the signature
    /// fields.
    /// </summary>
    class AsposePDFSignValidator
    {
        /// <summary>
        /// creation of list with verification of signatures on PDF
        /// </summary>
        /// <param name="pdf">PDF document with signatures</param>
        /// <param name="pagesList">list of pages where signatures should be signed. Only they will be processed</param>
        /// <param name="bCheckCertificateChain">bCheckCertificateChain = false to improve performance of verification</param>
        /// <param name="nValidationMethod">validation method of the signature</param>
        /// <param name="nValidationMode">validation mode of the signature</param>
        /// <param name="nChainPolicyRevocationMode">revocation mode used when building the certificate chain</param>
        public static List<CSignObjectStatus> GetSignaturesStatuses(
            AsposeLib.Document pdf,
            List<int> pagesList,
            bool bCheckCertificateChain = false,
            Aspose.Pdf.Security.ValidationMethod nValidationMethod = default(Aspose.Pdf.Security.ValidationMethod),
            Aspose.Pdf.Security.ValidationMode nValidationMode = default(Aspose.Pdf.Security.ValidationMode),
            System.Security.Cryptography.X509Certificates.X509RevocationMode nChainPolicyRevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online)
        {
            // An empty list is also the result for null or empty input, so callers cannot tell "no
            // signatures" apart from "nothing to check".
            var SignaturesStatuses = new List<CSignObjectStatus>();

            if (pdf == null || pagesList == null || pagesList.Count == 0)
            {
                return SignaturesStatuses;
            }

            // get the instance of signatures facade
            var fileSignature = new AsposeLib.Facades.PdfFileSignature(pdf);
            // A null names list ends the check with an empty result rather than an exception.
            var signatureNames = fileSignature?.GetSignatureNames(true);
            if (signatureNames == null)
            {
                return SignaturesStatuses;
            }

            foreach (var signature in signatureNames)
            {
                var field = pdf.Form[signature.Name] as AsposeLib.Forms.SignatureField;
                // Signatures whose name does not resolve to a SignatureField, or that sit on a
                // page outside pagesList, are skipped and get no record at all.
                if (field != null && pagesList.Contains(field.PageIndex))
                {
                    // The record is added before validation, so a signature whose checks throw is
                    // still reported, with its flags left false.
                    var signStatus = new CSignObjectStatus {sName = signature.Name, sFullName = signature.FullName};
                    SignaturesStatuses.Add(signStatus);

                    // validation the signature
                    var validationOptions = new AsposeLib.Security.ValidationOptions
                    {
                        CheckCertificateChain = bCheckCertificateChain,
                        ValidationMethod = nValidationMethod,
                        ValidationMode = nValidationMode
                    };

                    // A throw here leaves bIsHashValid false and stores the exception text as the
                    // message, which AddSignaturesStatuses then shows in red.
                    try
                    {
                        AsposeLib.Security.ValidationResult validationResult;
                        signStatus.bIsHashValid = fileSignature.VerifySignature(signature, validationOptions, out validationResult);
                        signStatus.sVerifySignatureResultMessage = validationResult.Message;
                    }
                    catch (Exception ex)
                    {
                        signStatus.sVerifySignatureResultMessage = ex.Message;
                    }

                    // check the certificate chain of the signature
                    try
                    {
                        // The certificate is extracted again here so the chain can be built with
                        // .NET's X509Chain, using the caller's revocation mode instead of the
                        // library's own chain check.
                        using (var stream = fileSignature.ExtractCertificate(signature))
                        {
                            if (stream != null)
                            {
                                byte[] certData = new byte[stream.Length];
                                // The whole stream is read into a buffer sized from its Length
                                // before the certificate is parsed.
                                stream.Read(certData, 0, certData.Length);
                                var certificate = new X509Certificate2(certData);
                                var x509CertificateChain = new X509Chain();
                                x509CertificateChain.ChainPolicy.RevocationMode = nChainPolicyRevocationMode;
                                // Build returns false for any chain problem, such as an untrusted
                                // root or a revocation that cannot be checked, and the reasons
                                // land in ChainStatus.
                                signStatus.bIsCertChainTrusted = x509CertificateChain.Build(certificate);

                                foreach (var x509CertificateStatus in x509CertificateChain.ChainStatus)
                                {
                                    // Status texts are joined with no separator of their own; line
                                    // breaks and semicolons inside them remain.
                                    signStatus.sVerifyCertificatChainMessage += x509CertificateStatus.StatusInformation;
                                }
                                // Removes trailing CR, LF and ';' characters so the note drawn on
                                // the page does not end in a break or a dangling separator.
                                signStatus.sVerifyCertificatChainMessage = signStatus.sVerifyCertificatChainMessage?.TrimEnd(new[] {'\r', '\n', ';'});
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Appended rather than assigned, so partial chain messages gathered before
                        // the throw are kept.
                        signStatus.sVerifyCertificatChainMessage += @"Could not read or verify certificate chain: " + ex.Message;
                    }
                }
            }

            return SignaturesStatuses;
        }


        /// <summary>
        /// Draws each record's outcome into its signature field and returns true only when every
        /// record was drawn. The first missing icon resource returns false, and the fields already
        /// handled stay changed.
        /// </summary>
        public static bool AddSignaturesStatuses(AsposeLib.Document pdf, List<CSignObjectStatus> signLst)
        {
            if (pdf == null || signLst == null || signLst.Count == 0)
            {
                return false;
            }

            // Resource file names of the three icons; each is loaded as "Resources." plus the
            // name.
            string IsEert_OK = "passed.png";
            string IsValid_Failed = "failed.png";
            string IsCertError = "question.png";

            foreach (var sign in signLst)
            {
                // create and set seal properties
                var field = pdf.Form[sign.sName] as AsposeLib.Forms.SignatureField;

                string logoToWrite = "";
                string text = "";
                System.Drawing.Color signColor = System.Drawing.Color.Transparent;

                // Hash failure wins over everything else: a red failed icon with the validation
                // message or a default text. A valid hash with a trusted chain gets the passed
                // icon and no text. A valid hash with an untrusted chain gets a question icon and
                // black chain text.
                if (!sign.bIsHashValid)
                {
                    logoToWrite = IsValid_Failed;
                    text = sign.sVerifySignatureResultMessage;
                    if (text.IsNullOrEmpty())
                    {
                        text = "Document modified or corrupted";
                    }
                    signColor = System.Drawing.Color.Red;
                }
                else if (sign.bIsHashValid && sign.bIsCertChainTrusted)
                {
                    logoToWrite = IsEert_OK;
                }
                else if (sign.bIsHashValid && !sign.bIsCertChainTrusted)
                {
                    logoToWrite = IsCertError;
                    text = sign.sVerifyCertificatChainMessage;
                    if (text.IsNullOrEmpty())
                    {
                        text = "Certificate chain is not trusted";
                    }
                    signColor = System.Drawing.Color.Black;
                }

                // The icon stream is read twice, first to measure the image and then to embed it.
                using (var reader = Common.GetEmbeddedResourceAsStream("Resources." + logoToWrite))
                {
                    if (reader == null)
                    {
                        return false;
                    }

                    double element_width = 0.0, element_height = 0.0;
                    using (var image = System.Drawing.Image.FromStream(reader))
                    {
                        // Pixel size and resolution go to Common.Pixels2PDF, and the results are
                        // used as the image size in the same units as the field's width and
                        // height.
                        element_width = (double) Common.Pixels2PDF(image.Width, (decimal) image.HorizontalResolution);
                        element_height = (double) Common.Pixels2PDF(image.Height, (decimal) image.VerticalResolution);
                    }
                    reader.Position = 0;

                    var fOffset = 9.0f;
                    var nLogoShift = 3;
                    // scale the image to FU size
                    var scaleX = field.Width/element_width;
                    // Example: a 216 by 72 field and a 50 by 50 image give scaleX 4.32 and scaleY
                    // 1.44, so scale is 1.44 and the image keeps its aspect ratio.
                    var scaleY = field.Height/element_height;
                    var scale = Math.Min(scaleX, scaleY);
                    // Continuing the example, 1.44 times 50 divided by 3 gives a 24 by 24 icon,
                    // one third of the fitted size.
                    var transformedWidth = scale*element_width/nLogoShift;
                    var transformedHeight = scale*element_height/nLogoShift;
                    // The translation of field.Width minus transformedWidth, and 0, puts the icon
                    // in the lower right corner of the field; in the example it starts at x 192.
                    var shiftMatrix = new AsposeLib.Matrix(transformedWidth, 0, 0, transformedHeight, field.Width - transformedWidth, 0);

                    // make Stamped icon
                    if (field.Appearance.ContainsKey("N"))
                    {
                        var form = field.Appearance["N"];
                        // The same stream that was read by Image.FromStream is reused here; it was
                        // rewound to the start above, so the whole image is embedded.
                        var imgName = form.Resources.Images.Add(reader);
                        // GSave and GRestore bracket the matrix, so the scaling applies only to
                        // the icon and not to content added later.
                        form.Contents.Add(new AsposeLib.Operators.GSave());
                        form.Contents.Add(new AsposeLib.Operators.ConcatenateMatrix(shiftMatrix));
                        form.Contents.Add(new AsposeLib.Operators.Do(imgName));
                        form.Contents.Add(new AsposeLib.Operators.GRestore());
                    }
                    else
                    {
                        // With no normal appearance yet, a new form as large as the field is built
                        // to hold only the icon, then registered as "N".
                        var form = AsposeLib.XForm.CreateNewForm(pdf.Pages[field.PageIndex], pdf);
                        form.BBox = new AsposeLib.Rectangle(0, 0, field.Width, field.Height);
                        var imgName = form.Resources.Images.Add(reader);
                        form.Contents.Add(new AsposeLib.Operators.GSave());
                        form.Contents.Add(new AsposeLib.Operators.ConcatenateMatrix(shiftMatrix));
                        form.Contents.Add(new AsposeLib.Operators.Do(imgName));
                        form.Contents.Add(new AsposeLib.Operators.GRestore());
                        field.Appearance.Add("N", form);
                    }


                    // make the warning message on page
                    if (!string.IsNullOrEmpty(text))
                    {
                        // The note's width comes from measuring the text with a fragment's default
                        // text state, not with the 9-point italic font the note is drawn in.
                        double width = new AsposeLib.Text.TextFragment(text).TextState.MeasureString(text);
                        var nDecreasedFontSize = 2 * fOffset;

                        // The note box starts at the field's lower left corner and is 2 times 9,
                        // or 18, units tall.
                        var rect = new AsposeLib.Rectangle(field.Rect.LLX, field.Rect.LLY, field.Rect.LLX + width, field.Rect.LLY + nDecreasedFontSize);
                        var page = pdf.Pages[field.PageIndex];

                        // The text is drawn in Arial-Italic at size fOffset (9) in red or black,
                        // and the annotation is flagged to print.
                        var annot = new AsposeLib.Annotations.FreeTextAnnotation(page, rect, new AsposeLib.Annotations.DefaultAppearance(AsposeLib.Text.FontRepository.FindFont("Arial-Italic"), fOffset, signColor))
                        {
                            Contents = text,
                            Flags = Aspose.Pdf.Annotations.AnnotationFlags.Print,
                            Color = AsposeLib.Color.Transparent
                        };
                        // A zero-width border and transparent colours leave only the text visible
                        // over the page.
                        annot.Border = new AsposeLib.Annotations.Border(annot) {Width = 0};
                        annot.Characteristics.Border = System.Drawing.Color.Transparent;
                        annot.Characteristics.Background = System.Drawing.Color.Transparent;
                        page.Annotations.Add(annot);
                    }
                }
            }

            return true;
        }
    }


    /// <summary>
    /// Class signs single PDF
    /// </summary>
    public class AsposePDFSigner
    {
        /// <summary>
        /// Helper class
        /// </summary>
        public class CSignerData
        {
            /// <summary>
            /// Set by TryCreateCertificate. DoSignPDF's signing callback takes the RSA private key
            /// from it, so it must hold one.
            /// </summary>
            public X509Certificate2 m_cert;
            public readonly TaskProcessor.Communicator.Tp_SignerData m_SignerSettings = new TaskProcessor.Communicator.Tp_SignerData();

            public readonly TaskProcessor.Communicator.Tp_SignerCustomAppearance m_CustomAppearanceSettings =
                new TaskProcessor.Communicator.Tp_SignerCustomAppearance();

            /// <summary>
            /// Stores the created certificate in m_cert and also returns it. A null return means
            /// creation failed, and errors and warnings then explain why.
            /// </summary>
            public X509Certificate2 TryCreateCertificate(Action<int> OnFirstSigning, out string errors, out string warnings)
            {
                m_cert = CertificateHelper.CreateCertificate(m_SignerSettings, OnFirstSigning, out errors, out warnings);
                return m_cert;
            }

        }// !CSignerData

        /// <summary>
        /// Builds the signature object for one signer, or returns null after logging when the
        /// signer is null or its certificate cannot be created.
        /// </summary>
        private static AsposeLib.Forms.ExternalSignature CreateExternalSignature(CSignerData std, ITaskProc.Sign_DataExchange sde, AsposeLib.TimestampSettings ts, string sLogFilePath)
        {
            if (std == null)
            {
                Logging.ErrorMsgToLog(sLogFilePath, "std == null");
                return null;
            }
            
            string errors, warnings;
            if (std.TryCreateCertificate(sde.OnFirstSigning, out errors, out warnings) == null)
            {
                // Warnings are logged only when there are any; errors are logged for every
                // failure.
                if (!warnings.IsNullOrEmpty())
                {
                    Logging.WarningMsgToLog(sLogFilePath, @"AsposePDFSigner.CreateExternalSignature warnings: " + warnings);
                }
                Logging.ErrorMsgToLog(sLogFilePath, @"AsposePDFSigner.CreateExternalSignature errors: " + errors);
                return null;
            }

            // The signature object gets a copy of just the public certificate, exported as a bare
            // certificate. The private key stays in std.m_cert and is used only through
            // CustomSignHash.
            var signature = new AsposeLib.Forms.ExternalSignature(new X509Certificate2(std.m_cert.Export(X509ContentType.Cert)))
            {
                // A null appearance setting falls back to the library default; otherwise font,
                // labels and a background image are taken from the signer settings.
                CustomAppearance = std.m_CustomAppearanceSettings == null
                    ? new SignatureCustomAppearance()
                    : new SignatureCustomAppearance()
                    {
                        IsForegroundImage = false,
                        FontSize = (double) std.m_CustomAppearanceSettings.font.size,
                        FontFamilyName = std.m_CustomAppearanceSettings.font.family,
                        ContactInfoLabel = std.m_CustomAppearanceSettings.contactInfoLabel,
                        DigitalSignedLabel = std.m_CustomAppearanceSettings.digitalSignedLabel,
                        LocationLabel = std.m_CustomAppearanceSettings.locationLabel,
                        ReasonLabel = std.m_CustomAppearanceSettings.reasonLabel
                    },
                ContactInfo = std?.m_SignerSettings?.contactInfo,
                Location = std?.m_SignerSettings?.location,
                Reason = std?.m_SignerSettings?.reason,
                Date = DateTime.Now,
                TimestampSettings = ts,
                ShowProperties = (bool) (std?.m_CustomAppearanceSettings?.showProperties)
            };

            return signature;
        }// !CreateExternalSignature

        /// <summary>
        /// Entry point of PDF signing
        /// </summary>
        /// <param name="sSrcPDF">Input PDF</param>
        /// <param name="sDstPdf">Output PDF</param>
        /// <param name="lstPagesToSign">List of pages with</param>
        /// <param name="ts"> Time Stamp</param>
        /// <param name="sLogFilePath">Path to Log File</param>
        /// <param name="dataExchange">Data exchange</param>
        /// <param name="loadingSettings">Loading Settings</param>
        /// <returns></returns>
        public static global::Utils.RC DoSignPDF(string sSrcPDF, string sDstPdf,
            List<Tuple<int, List<CSignerData>>> lstPagesToSign,
            AsposeLib.TimestampSettings ts, string sLogFilePath, 
            ITaskProc.Sign_DataExchange dataExchange, 
            ITaskProc.CLoadingSettings loadingSettings,
            string helperFolder)
        {
            
            // Signers are applied in list order, page entry by page entry, so later signatures
            // cover the bytes of the earlier ones.
            Logging.SpannedMsgToLog(sLogFilePath, "AsposePDFSigner.DoSignPDF() entry point");
            // Each signature is a pass of its own over the file the previous one wrote.
            string current = sSrcPDF;
            // Every temporary file is listed here before it is written, so the finally block
            // removes it even if saving fails.
            var temps = new List<string>();
            try
            {
                foreach (var pageSigners in lstPagesToSign)
                {
                    foreach (var std in pageSigners.Item2)
                    {
                        var signature = CreateExternalSignature(std, dataExchange, ts, sLogFilePath);
                        // The finally block still runs on this early return, so temporary files
                        // from earlier signers are removed.
                        if (signature == null)
                            return global::Utils.RC.SignFile_Error;
                        // The external signature holds the public certificate only: its signed data is signed with the signer's key.
                        signature.CustomSignHash = (signable, algorithm) =>
                        {
                            // The RSA key is fetched and disposed on each call. Sha512 and Sha1
                            // map to the matching .NET names, any other algorithm signs with
                            // SHA-256, and padding is PKCS#1 v1.5.
                            using (RSA rsa = std.m_cert.GetRSAPrivateKey())
                                return rsa.SignData(signable, algorithm == AsposeLib.DigestHashAlgorithm.Sha512 ? HashAlgorithmName.SHA512 : algorithm == AsposeLib.DigestHashAlgorithm.Sha1 ? HashAlgorithmName.SHA1 : HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                        };
                        // Each pass writes a fresh unique file in helperFolder, because the
                        // document being read is still open from the path in current.
                        string next = FSExtensions.GetUniqueFilepath(helperFolder, "sgn", "pdf");
                        temps.Add(next);
                        using (var pdf = new AsposeLib.Document(current))
                        {
                            var fileSignature = new AsposeLib.Facades.PdfFileSignature(pdf);
                            // The signature's box stands at the lower left corner of its page.
                            fileSignature.Sign(pageSigners.Item1, signature.ShowProperties, new System.Drawing.Rectangle(36, 36, 216, 72), signature);
                            fileSignature.Save(next);
                        }
                        // The next pass opens what this pass saved, which carries all signatures
                        // so far.
                        current = next;
                    }
                }
                // With no signers at all, current is still sSrcPDF, so the source is copied
                // unchanged; an existing destination is overwritten.
                File.Copy(current, sDstPdf, true);
                return global::Utils.RC.SignFile_OK;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the copy, is logged and reported as
                // SignFile_Error, and no partial output is copied to sDstPdf.
                Logging.ErrorMsgToLog(sLogFilePath, "AsposePDFSigner.DoSignPDF() throws an exception: '" + ex.Message + "'");
                return global::Utils.RC.SignFile_Error;
            }
            finally
            {
                // Deletes every temporary file, including the one copied to the destination, since
                // the copy is independent of it.
                temps.ForEach(f => FSExtensions.DeleteFile(f));
            }
        
        }// !DoSignPDF

    }// !AsposePDFSigner
}// !CaldaZa
