/*
 * Reads one mail message file with Rebex, fills in a missing From or Sender from X-Outlook-*
 * headers, and then, depending on the public entry point, converts it, lists or extracts its
 * attachments and linked resources, or collects sender, recipient, subject and delivery-time
 * metadata. Each public override first stores the loading settings and then calls ProcessFile.
 * ProcessFile sets the license once, picks the downstream helper from the "RebexMHT2PDFHelperId"
 * setting, opens the message and passes it to an operation delegate. For PDF, XPS and DOCX output,
 * ExportMessage02 turns the body into HTML, saves a stripped copy as MHT and builds a Word
 * document from optional header HTML plus that MHT. It saves this as .docx and hands it to the
 * downstream helper; MSG output is written directly. FillHelperInfo reports which source and
 * target formats each procedure accepts.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Net;
using Utils;

using Aspose.Words;
using Rebex;
using Rebex.Mail;
using Rebex.Mime;
using Rebex.Mime.Headers;
using Rebex.Net;

namespace CaldaZa
{    
    /// <summary>
    /// Each public entry point overwrites loadingSettings and ProcessFile overwrites m_WordHelper,
    /// so every operation on one instance reads whatever state the latest call left.
    /// </summary>
    public class RebexHelper: CHelperBase
    {
        /// <summary>
        /// Starts false and stays true after the first SetLicense() call, so the key is assigned at
        /// most once per instance.
        /// </summary>
        bool m_bInitialized = false;
        /// <summary>
        /// Reassigned at the start of every ProcessFile call. It is null when m_cdiHelper is null
        /// because of the ?. there. The export methods call ConvertFile on it, so a null here
        /// surfaces as an exception that ConvertFileInternal turns into ConvertError.
        /// </summary>
        CHelperBase m_WordHelper;
        
        /// <summary>
        /// Read only through ?. in ProcessFile, so the class runs without it until an export needs
        /// the downstream helper.
        /// </summary>
        internal DIHelper m_cdiHelper;

        /// <summary>
        /// Static, so the key is set for the whole Rebex library and not just for this instance.
        /// </summary>
        public static void SetLicense(string sLicenseKey)
        {
            // Rebex licensing
            Rebex.Licensing.Key = sLicenseKey;
        }

        /// <summary>
        /// Called first in every ProcessFile; every call after the first is a no-op because of
        /// m_bInitialized.
        /// </summary>
        void SetLicense()
        {
            if (!m_bInitialized)
            {
                // Rebex licensing
                SetLicense("YOUR_REBEX_LICENSE_KEY");
                m_bInitialized = true;
            }
        }

        /// <summary>
        /// The helper registers under its runtime type name, which is the subclass name if this
        /// class is derived from.
        /// </summary>
        public RebexHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        /// <summary>
        /// There is nothing to release here: each message is dropped by CloseDoc at the end of its
        /// own ProcessFile call.
        /// </summary>
        override public void Dispose()
        {
            
        }

        /// <summary>
        /// Takes the message by ref so that the caller's variable itself is cleared and no
        /// reference stays reachable when the collector runs.
        /// </summary>
        void CloseDoc(ref MailMessage rebexMailDoc)
        {
            try
            {
                // программное закрытие документа занимает намного больше времени, чем простое обнуление указателя
                rebexMailDoc = null;

                // Both calls block until a full collection and all pending finalizers finish, so
                // every operation pays this wait before ProcessFile returns.
                System.GC.Collect(); System.GC.WaitForPendingFinalizers();
            }
            catch (Exception e)
            {
                LogException(e);
            }
            finally
            { 
            }
        }

        /// <summary>
        /// Returns null when the message, its header collection, the named header or its value is
        /// missing. For example, an absent address-type header gives null, which never equals "EX"
        /// in OpenFile.
        /// </summary>
        private string GetHeader(MailMessage mail, string headerName)
        {
            if (mail == null || mail.Headers == null)
            {
                return null;
            }

            var header = mail.Headers[headerName];

            if (header == null || header.Value == null)
            {
                return null;
            }

            return header.Value.ToString();
        }

        /// <summary>
        /// Escapes the characters that are special in LDAP search filters (RFC 4515) as a backslash
        /// plus two hex digits; for example "a*b(c)" becomes "a\2ab\28c\29". A null value throws on
        /// value.Length, but ExToSmtp only passes a non-empty name.
        /// </summary>
        static string EscapeLdapFilterValue(string value)
        {
            StringBuilder sb = new StringBuilder(value.Length);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '\\': sb.Append("\\5c"); break;
                    case '*': sb.Append("\\2a"); break;
                    case '(': sb.Append("\\28"); break;
                    case ')': sb.Append("\\29"); break;
                    case '\0': sb.Append("\\00"); break;
                    default: sb.Append(c); break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Converts Exchange DN string to SMTP email.
        /// </summary>
        /// <param name="ex">Exchange DN string to convert.</param>
        /// <returns>SMTP email.</returns>
        public static string ExToSmtp(string ex)
        {
            // Null gives an empty string rather than null; the callers' IsNullOrEmpty test treats
            // both the same.
            if (ex == null)
            {
                return "";
            }

            // An '@' anywhere after the first character is taken to mean the value is already an
            // SMTP address; an '@' at index 0 falls through to the DN handling.
            if (ex.IndexOf('@') > 0)
            {
                return ex;
            }

            // Uses the text after the last "/cn=", compared case-insensitively; for example
            // ".../cn=Recipients/cn=user1" yields "user1". A DN with no "/cn=" or one ending in it
            // is returned unchanged.
            int pos = ex.LastIndexOf("/cn=", StringComparison.OrdinalIgnoreCase);
            if (pos < 0)
                return ex;

            string name = ex.Substring(pos + 4);
            if (name.Length == 0)
                return ex;

            try
            {
                // The search is rooted at the searcher's default directory and matches the escaped
                // name anywhere in legacyExchangeDN. Because that match is loose, the EndsWith
                // test below keeps only entries whose DN ends in exactly "/cn=" plus the name.
                System.DirectoryServices.DirectorySearcher searcher = new System.DirectoryServices.DirectorySearcher(string.Format("(legacyExchangeDN=*{0}*)", EscapeLdapFilterValue(name)));
                foreach (System.DirectoryServices.SearchResult result in searcher.FindAll())
                {
                    foreach (string s in result.Properties["legacyExchangeDN"])
                    {
                        if (s.EndsWith("/cn=" + name, StringComparison.OrdinalIgnoreCase))
                        {
                            foreach (string value in result.Properties["proxyAddresses"])
                            {
                                // The ordinal, case-sensitive "SMTP:" test picks only the
                                // uppercase-prefixed proxy address, which by proxyAddresses
                                // convention marks the primary one; lowercase "smtp:" entries are
                                // skipped. The five-character prefix is then cut off.
                                if (value.StartsWith("SMTP:", StringComparison.Ordinal))
                                {
                                    return value.Substring(5);
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
            }

            // Reached when no entry matched or any directory error was swallowed; the caller then
            // gets the original DN text back.
            return ex;
        }

        /// <summary>
        /// Returns OpenDocError on any load or header failure, and ProcessFile turns that into
        /// permission to try another helper. On success, From and Sender are filled from headers
        /// only when the loaded message left them empty.
        /// </summary>
        Utils.RC OpenFile(string sFile, out MailMessage rebexMailDoc)
        {
            // Assigned before the try so the out parameter is set on every path; if Load throws,
            // it holds a new, unloaded message that ProcessFile never uses.
            rebexMailDoc = null;

            LogMethodEntry();

            try
            {
                rebexMailDoc = new MailMessage();
                rebexMailDoc.Settings.LoadMsgProperties = true;
                rebexMailDoc.Load(sFile);

                // From is cast to IEnumerable<MailAddress> so LINQ Any() can be used; the fallback
                // runs only when the message has no From address at all.
                if (!((IEnumerable<MailAddress>)rebexMailDoc.From).Any())
                {
                    // MSG sender overrides in Exchange
                    string senderName = GetHeader(rebexMailDoc, "X-Outlook-SentRepresentingName");
                    // Conversion happens only when the address-type header is exactly "EX"; a
                    // missing header gives null and the raw address is used as it stands.
                    string senderAddress = GetHeader(rebexMailDoc, "X-Outlook-SentRepresentingEmailAddress");

                    // Convert Exchange DN to SMTP, only for Addresstype of Exchange (EX), because Exchange sometimes writes it
                    // to the header, even if the account is POP/IMAP.
                    if (GetHeader(rebexMailDoc, "X-Outlook-SentRepresentingAddressType") == "EX")
                    {
                        senderAddress = ExToSmtp(senderAddress);
                    }

                    // With no usable address, nothing is added and From stays empty; the display
                    // name alone is never used.
                    if (!string.IsNullOrEmpty(senderAddress))
                        rebexMailDoc.From.Add(new MailAddress(senderAddress, senderName));
                }

                // This check is independent of the From block, so a message can get both fields,
                // either one, or neither from the headers.
                if (rebexMailDoc.Sender == null)
                {
                    // MSG sender overrides in Exchange
                    string senderName = GetHeader(rebexMailDoc, "X-Outlook-SenderName");
                    string senderAddress = GetHeader(rebexMailDoc, "X-Outlook-SenderEmailAddress");

                    // Convert Exchange DN to SMTP, only for Addresstype of Exchange (EX), because Exchange sometimes writes it
                    // to the header, even if the account is POP/IMAP.
                    if (GetHeader(rebexMailDoc, "X-Outlook-SenderAddressType") == "EX")
                    {
                        // Same rule as for From: only an "EX" sender address type is resolved
                        // through the directory.
                        senderAddress = ExToSmtp(senderAddress);
                    }

                    if (!string.IsNullOrEmpty(senderAddress))
                        rebexMailDoc.Sender = new MailAddress(senderAddress, senderName);
                }
            }
            catch (Exception e)
            {
                LogException(e, sFile);
                return Utils.RC.OpenDocError;
            }
            finally
            {
            }

            return Utils.RC.Ok;
        }

        /// <summary>
        /// Clears the list first so repeated calls don't accumulate entries. Attachments are named
        /// through GetDisplayFileName, which may save the attachment to disk to find an extension,
        /// while resources use their raw FileName. Entries with empty names are skipped. On an
        /// exception, entries added so far stay in the list and ExtractError is returned.
        /// </summary>
        Utils.RC GetEmbeddedFilesList(MailMessage rebexMailDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            dataExchange.saEmbeddedFilesList.Clear();
            Utils.RC rc = Utils.RC.Generic;

            try
            {
                Attachment attFile = null;

                for (int i = 0; i < rebexMailDoc.Attachments.Count; i++)
                {
                    attFile = rebexMailDoc.Attachments[i];

                    string sFile = GetDisplayFileName(attFile);

                    if (!sFile.IsNullOrEmpty())
                    {
                        ITaskProc.CFileData attachmentData = new ITaskProc.CFileData(sFile, attFile.GetContentLength(), new DateTime(), dataExchange.mw.Clone(), 0);
                        dataExchange.saEmbeddedFilesList.Add(attachmentData);
                    }
                }

                for (int i = 0; i < rebexMailDoc.Resources.Count; i++)
                {
                    LinkedResource rcFile = rebexMailDoc.Resources[i];

                    string sFile = rcFile.FileName;

                    if (!sFile.IsNullOrEmpty())
                    {
                        ITaskProc.CFileData attachmentData = new ITaskProc.CFileData(sFile, rcFile.GetContentLength(), new DateTime(), dataExchange.mw.Clone(), 0);
                        dataExchange.saEmbeddedFilesList.Add(attachmentData);
                    }
                }

                rc = Utils.RC.Ok;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                rc = Utils.RC.ExtractError;
            }
            finally
            {
            }

            return rc;
        }

        /// <summary>
        /// Encodes the five HTML-special characters by name and characters 160–255 as decimal
        /// references. For example, "a&lt;é" becomes "a&amp;lt;&amp;#233;". The buffer capacity is
        /// the length × 1.2 + 4, so 10 characters reserve 16. Null input returns null.
        /// </summary>
        string HtmlEncode(string s)
        {
            if (s == null) { return (null); }

            var buffer = new System.Text.StringBuilder(
              (int)((System.Convert.ToDouble(s.Length) * 1.2) + 4)
            );

            foreach (var c in s)
            {
                switch (c)
                {
                    case '<': buffer.Append("&lt;"); break;
                    case '>': buffer.Append("&gt;"); break;
                    case '\"': buffer.Append("&quot;"); break;
                    case '\'': buffer.Append("&#39;"); break;
                    case '&': buffer.Append("&amp;"); break;
                    default:
                        // Characters from 160 to 255 become numeric references; a non-breaking
                        // space (160) becomes "&#160;". Characters above 255 are left as they are.
                        if ((c >= 160) && (c < 256))
                        {
                            buffer.Append("&#");
                            // Casting to short yields the decimal code of the character, so 'é'
                            // prints as 233 under the invariant culture.
                            buffer.Append(
                              ((short)c).ToString(
                                System.Globalization.CultureInfo.InvariantCulture
                              )
                            );
                            buffer.Append(";");
                        }
                        else
                        {
                            buffer.Append(c);
                        }
                        break;
                }
            }
            return (buffer.ToString());
        }

        /// <summary>
        /// Works on a clone, so the caller's message keeps its attachments and headers for later
        /// header building and metadata. Steps run in this order: remove the signature, decrypt,
        /// drop all attachments, ensure an HTML body, keep only text/html views, clear headers,
        /// save. An encrypted message that can't be decrypted returns CantDecrypt and writes no
        /// file.
        /// </summary>
        Utils.RC SaveMesssageAsMHT(MailMessage rebexMailDoc, string sMHTFile)
        {
            Utils.RC rc = Utils.RC.Generic;
            
            try
            {
                MailMessage mimeDoc = rebexMailDoc.Clone();

                // The signature is removed before the encryption check, so a signed message that
                // is also encrypted is unsigned first and decrypted next.
                if (mimeDoc.IsSigned)
                {
                    // not work with encrypted messages
                    mimeDoc.RemoveSignature();
                }

                if (mimeDoc.IsEncrypted)
                {
                    if (!mimeDoc.CanDecrypt)
                        return Utils.RC.CantDecrypt;

                    mimeDoc.Decrypt();
                }

                // in multipart/mixed the first part can be plaintext,
                // this causes problems to convert message with attachments
                // remove only first part un needed attachment is final step of message conversion   
                while (mimeDoc.Attachments.Count > 0)
                {
                    // Always removing index 0 until the count reaches zero deletes every
                    // attachment; linked resources are left in place for the HTML body.
                    mimeDoc.Attachments.RemoveAt(0);                    
                }

                // if there is no html body, use plain text
                if (!mimeDoc.HasBodyHtml && mimeDoc.HasBodyText)
                {
                    // since asposе needs explicit body html
                    mimeDoc.BodyHtml = "<pre>" + HtmlEncode(mimeDoc.BodyText) + "</pre>";
                }

                // The index advances only when a view is kept, because RemoveAt shifts the later
                // views down. For example, [text/plain, text/html] removes index 0, then keeps
                // html at index 0, and ends with i = 1.
                for (int i = 0; i<mimeDoc.AlternateViews.Count;)
                {
                    // A null media type becomes "", so views without one are removed as non-HTML.
                    if ((mimeDoc.AlternateViews[i].ContentType.MediaType ?? "") == "text/html")
                    {
                        ++i;
                        continue;
                    }

                    mimeDoc.AlternateViews.RemoveAt(i);
                }

                // When no HTML view survives, a single space is set as the HTML body so the saved
                // file still has an HTML part.
                if (mimeDoc.AlternateViews.Count == 0)
                {
                    mimeDoc.BodyHtml = " ";
                }

                // The saved file carries no header fields; header text, when wanted, is built
                // separately from the uncloned message.
                mimeDoc.Headers.Clear();
                mimeDoc.Save(sMHTFile);
                
                rc = Utils.RC.Ok;
            }
            catch (Exception e)
            {
                LogException(e, sMHTFile);
                rc = Utils.RC.ConvertError;
            }
            finally
            {
            }
            
            return rc;
        }

        /// <summary>
        /// Joins display names, or the full address text when bOnlyDisplayName is false, with "; "
        /// between items only; for example two entries "A" and "B" give "A; B". A null or empty
        /// collection gives "".
        /// </summary>
        public string MsgItem2String(MailAddressCollection item, bool bOnlyDisplayName = true)
        {
            string s = "";
            if (item != null)
            {
                int iCount = ((IEnumerable<MailAddress>)item).Count();

                for (int i = 0; i < iCount; i++)
                {
                    if (bOnlyDisplayName)
                        s += item[i].DisplayName;
                    else
                        s += item[i];

                    if (i < iCount - 1)
                        s += "; ";
                }
            }
            return s;
        }
                
        /// <summary>
        /// Builds plain-text lines of the form "Name: value\r\n" in the order From, Sent, Received,
        /// To, Cc, Bcc, Subject, Attachments, and skips empty fields. On an exception, the text
        /// built so far remains in sHeaderText and OpenDocError is returned.
        /// </summary>
        Utils.RC ReadMessageHeader(MailMessage rebexMailDoc, ref string sHeaderText)
        {
            sHeaderText = "";

            try
            {
                string sTemp = MsgItem2String(rebexMailDoc.From);
                if (sTemp.Length > 0)
                {
                    sHeaderText += "From: " + sTemp + "\r\n";
                }

                // The date is converted to local time and formatted with the short date and short
                // time patterns of the culture named by "MSG.DateCulture". The thread culture is
                // swapped only for the formatting and then restored.
                if (rebexMailDoc.Date != null)
                {
                    DateTime dtSent = rebexMailDoc.Date.LocalTime;

                    CultureInfo oCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                    // A null or empty setting leaves the current thread culture in place for the
                    // formatting.
                    string sCulture = (string)loadingSettings.GetValue("MSG.DateCulture");
                    if (!sCulture.IsNullOrEmpty())
                        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(sCulture);

                    sTemp = dtSent.ToShortDateString() + " " + dtSent.ToShortTimeString();

                    System.Threading.Thread.CurrentThread.CurrentCulture = oCultureInfo;

                    if (sTemp.Length > 0)
                    {
                        sHeaderText += "Sent: " + sTemp + "\r\n";
                    }
                }

                // Same formatting as the Sent date, applied to the received date with its own
                // culture swap and restore.
                if (rebexMailDoc.ReceivedDate != null)
                {
                    DateTime dtReceived = rebexMailDoc.ReceivedDate.LocalTime;

                    CultureInfo oCultureInfo = System.Threading.Thread.CurrentThread.CurrentCulture;
                    string sCulture = (string)loadingSettings.GetValue("MSG.DateCulture");
                    if (!sCulture.IsNullOrEmpty())
                        System.Threading.Thread.CurrentThread.CurrentCulture = new CultureInfo(sCulture);

                    sTemp = dtReceived.ToShortDateString() + " " + dtReceived.ToShortTimeString();

                    System.Threading.Thread.CurrentThread.CurrentCulture = oCultureInfo;

                    if (sTemp.Length > 0)
                    {
                        sHeaderText += "Received: " + sTemp + "\r\n";
                    }
                }

                sTemp = MsgItem2String(rebexMailDoc.To);
                if (sTemp.Length > 0)
                {
                    sHeaderText += "To: " + sTemp + "\r\n";
                }

                sTemp = MsgItem2String(rebexMailDoc.CC);
                if (sTemp.Length > 0)
                {
                    sHeaderText += "Cc: " + sTemp + "\r\n";
                }

                sTemp = MsgItem2String(rebexMailDoc.Bcc);
                if (sTemp.Length > 0)
                {
                    sHeaderText += "Bcc: " + sTemp + "\r\n";
                }

                // The line is omitted when the subject is null or empty.
                sTemp = rebexMailDoc.Subject;
                if (sTemp != null && sTemp.Length > 0)
                { 
                    sHeaderText += "Subject: " + rebexMailDoc.Subject + "\r\n";
                }

                // Attachment display names are joined with "; " and only the last one is followed
                // by a line break; for example two attachments give "Attachments: a.pdf;
                // b.png\r\n".
                int iCount = rebexMailDoc.Attachments.Count;
                if (iCount > 0)
                {
                    sHeaderText += "Attachments: ";
                }

                for (int i = 0; i < iCount; i++)
                {
                    sTemp = rebexMailDoc.Attachments[i].DisplayName;
                    sHeaderText += sTemp;

                    if (i < iCount - 1)
                        sHeaderText += "; ";
                    else
                        sHeaderText += "\r\n";                
                }         
            }
            catch (Exception e)
            {
                LogException(e);
                return Utils.RC.OpenDocError;
            }
            finally
            {
            }

            return Utils.RC.Ok;
        }

        /// <summary>
        /// version 1
        /// </summary>
        /// <param name="rebexMailDoc"></param>
        /// <param name="dataExchange"></param>
        /// <returns></returns>
        Utils.RC ExportMessage_OLD(MailMessage rebexMailDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            // Saves the stripped MHT in the helper folder, optionally fills a plain-text header
            // into the copy's _sMessageHeader, and passes the MHT directly to m_WordHelper. Unlike
            // ExportMessage02, it builds no Word document itself.
            LogMethodEntry();
            if (Common.GetFileExt(dataExchange.SaveSettings) == null)
            {
                return Utils.RC.UnsupportedFileType;
            }
            
            // convert msg to mht, since mht instead of msg is not understood by asposе
            string sMHTFile = FileTools.CombinePath(this.m_helperFolder, FileTools.GetFileName(dataExchange.sFile) + ".mht");
            string sMHTFile2 = FileTools.CreateUnicueFileName(ref sMHTFile, false);

            InfoLog("sMHTFile = " + sMHTFile2);
            Utils.RC rc = SaveMesssageAsMHT(rebexMailDoc, sMHTFile2);
            if (rc != RC.Ok)
            {
                return rc;
            }

            // A separate exchange object carries the MHT path so dataExchange.sFile keeps the
            // source path; its output files are copied into dataExchange afterwards.
            ITaskProc.Convert_DataExchange de = new ITaskProc.Convert_DataExchange(dataExchange);
            de.sFile = sMHTFile2;
            
            if ((bool)loadingSettings.GetValue("MSG.KeepHeader"))
            {
                rc = ReadMessageHeader(rebexMailDoc, ref de._sMessageHeader);
                if (rc != RC.Ok)
                {
                    return rc;
                }
            }
            rc = m_WordHelper.ConvertFile(ref de, this.loadingSettings);
            if (rc != RC.Ok)
            {
                return rc;
            }

            foreach (ITaskProc.CFileData attachmentData in de.saOutFilesList)
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(attachmentData));
            }

            return rc;
        }

        /// <summary>
        ///     Fix html message prepared by Outlook. Remove tables width or fix tables width depending on text length
        /// </summary>
        /// <param name="rebexMailDoc"></param>
        /// <param name="dataExchange"></param>
        /// <returns></returns>
        Utils.RC ExportMessage02(MailMessage rebexMailDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            // Unlike SaveMesssageAsMHT, this edits rebexMailDoc itself: its HTML body goes through
            // OutlookMessageComposer, or a text body is replaced by styled HTML. The header HTML
            // is then built from the edited message, the MHT is merged into a new Word document,
            // and the result is saved as .docx and handed to m_WordHelper. Returns
            // UnsupportedFileType when the save settings give no extension.
            LogMethodEntry();
            if (Common.GetFileExt(dataExchange.SaveSettings) == null)
            {
                return Utils.RC.UnsupportedFileType;
            }

            string sMHTFile = FileTools.CombinePath(this.m_helperFolder, FileTools.GetFileName(dataExchange.sFile) + ".mht");
            string sMHTFile2 = FileTools.CreateUnicueFileName(ref sMHTFile, false);

            InfoLog("sMHTFile = " + sMHTFile2);

            // An HTML body takes priority; the text body is used only when there is no non-empty
            // HTML body, and a message with neither is saved unchanged.
            if (rebexMailDoc.HasBodyHtml && !string.IsNullOrEmpty(rebexMailDoc.BodyHtml))
            {
                OutlookMessageComposer.ConvertEmailToEmailWithResources(rebexMailDoc, this.m_logFilepath);
            }
            else if (rebexMailDoc.HasBodyText && !string.IsNullOrEmpty(rebexMailDoc.BodyText))
            {
                // convert text body to html
                string bodyHtmlEncoded = WebUtility.HtmlEncode(rebexMailDoc.BodyText).Replace("\r\n", "<br />").Replace("\n", "<br />");
                // pre or code tags are not good because if there is space then font changing is not applied.
                // It is better to convert \n to <br> because original <pre> text may contain several
                // <pre>-like blocks with different font-family and font-size
                // adding global style to avoid outlook default font style
                string bodyHtml = $@"
                            <html>
                            <head>
                                <style type='text/css'>
                                    body {{
                                        font-family: Calibri, Candara, Segoe, 'Segoe UI', Optima, Arial, sans-serif;
                                        font-size: 11pt;
                                        color: #000000;
                                        line-height: 1.4;
                                    }}
                                </style>
                            </head>
                            <body>
                                {bodyHtmlEncoded}
                            </body>
                            </html>";

                rebexMailDoc.BodyHtml = bodyHtml;
                // With the HTML body set, the plain-text fallback in SaveMesssageAsMHT no longer
                // applies.
                rebexMailDoc.BodyText = ""; // Очищаем текстовое тело
            }

            Utils.RC rc = SaveMesssageAsMHT(rebexMailDoc, sMHTFile2);
            if (rc != RC.Ok)
                return rc;

            // получение текста письма в HTML
            string sHeaderText = "";
            // When "MSG.KeepHeader" is false, rc still holds Ok from the MHT save, so the check
            // below only stops on a header-building failure.
            if ((bool)loadingSettings.GetValue("MSG.KeepHeader"))
            {
                rc = OutlookMessageComposer.ReadMessageHeader2HTML(rebexMailDoc, ref sHeaderText, this.loadingSettings, this.m_logFilepath);
            }
            if (rc != RC.Ok)
                return rc;

            AsposeLicenses.SetWordsLicense(m_logFilepath);

            // finalDoc receives the header HTML first, if there is any, and then the whole
            // converted message body at the builder's position.
            Document finalDoc = new Document();
            DocumentBuilder builder = new DocumentBuilder(finalDoc);

            if (!string.IsNullOrEmpty(sHeaderText))
            {
                // The bookmark brackets the inserted header so that only its tables are adjusted;
                // after the walk, only the bookmark marker is removed and the header content
                // stays.
                string headerBookmarkName = "InsertedHtml";

                builder.StartBookmark(headerBookmarkName);
                builder.InsertHtml(sHeaderText);
                builder.EndBookmark(headerBookmarkName);

                Bookmark bookmark = finalDoc.Range.Bookmarks[headerBookmarkName];

                // The walk is pre-order from the bookmark start; reaching null ends it even if the
                // bookmark end is never met.
                Node n = bookmark.BookmarkStart.NextPreOrder(finalDoc);

                while (n != null && n != bookmark.BookmarkEnd)
                {
                    if (n.NodeType == NodeType.Table)
                    {
                        Aspose.Words.Tables.Table table = (Aspose.Words.Tables.Table)n;

                        // Header tables are fitted to the page width and every cell wraps text, so
                        // long header values break onto new lines instead of widening the table.
                        table.AutoFit(Aspose.Words.Tables.AutoFitBehavior.AutoFitToWindow);
                        table.AllowAutoFit = true;

                        // Iterate over each row and cell in the table
                        foreach (Aspose.Words.Tables.Row row in table.Rows)
                        {
                            foreach (Aspose.Words.Tables.Cell cell in row.Cells)
                            {
                                cell.CellFormat.WrapText = true;
                            }
                        }
                    }

                    n = n.NextPreOrder(finalDoc);
                }
            
                finalDoc.Range.Bookmarks.Remove(bookmark);
            }

            // The MHT written by SaveMesssageAsMHT is loaded back from disk as a separate Aspose
            // document, and the table and indent options below change only this document.
            Document currentDoc = new Document(sMHTFile2);

            // Applies to every table in the message body, nested ones included, because
            // GetChildNodes is called with deep = true.
            if ((bool)loadingSettings.GetValue("MSG.FixTextRowsWidth"))
            {
                // Получить все таблицы
                foreach (Aspose.Words.Tables.Table table in currentDoc.GetChildNodes(NodeType.Table, true))
                {
                    // Если не установить в Window типа авто, то ячейки деформируются
                    table.AutoFit(Aspose.Words.Tables.AutoFitBehavior.AutoFitToWindow);

                    // автоподгонка не срабатывает, если размер колонкам не задает полностью
                    table.TextWrapping = Aspose.Words.Tables.TextWrapping.None;

                    // Присвоить каждой строке и ячейке эти параметры, так оно срабатывает правильно
                    foreach (Aspose.Words.Tables.Row row in table.Rows)
                    {
                        //4.Установить высоту строки в 0pt
                        //4.1.Зачем? Для создания строк с высотой, адаптивной к размеру текста в них. Принципиально важно, что это позволит создать строку, не занимающую даже одной пиксельной линии на странице, до того, как в неё добавят текст
                        row.RowFormat.Height = 0;
                        row.RowFormat.HeightRule = Aspose.Words.HeightRule.Auto;

                        foreach (Aspose.Words.Tables.Cell cell in row.Cells)
                        {
                            //3. Установить ширину всех ячеек таблицы в 0pt
                            //3.1.Зачем? Потому что в следующем шаге будет вызван метод Cell.AutoFit(), который использует разницу между box и CellFormat.PreferredWidth.

                            // принудительное задание ширины делает таблицу не автоподгоняемой
                            // https://docs.aspose.com/words/net/how-to-autofit-table-columns/
                            // https://stackoverflow.com/questions/68344026/how-to-autofit-table-according-to-contents
                            cell.CellFormat.Width = 0;
                            cell.CellFormat.PreferredWidth = Aspose.Words.Tables.PreferredWidth.Auto;
                        }
                    }
                }
            }

            // ominate indents
            if ((bool)loadingSettings.GetValue("MSG.IgnoreIndents"))
            {
                // Получить все абзацы
                foreach (Aspose.Words.Paragraph paragraph in currentDoc.GetChildNodes(NodeType.Paragraph, true))
                {
                    // Установить отступы в 0
                    paragraph.ParagraphFormat.LeftIndent = 0;
                    // Only the left, right and first-line indents are zeroed; paragraph spacing
                    // and alignment are kept.
                    paragraph.ParagraphFormat.RightIndent = 0;
                    paragraph.ParagraphFormat.FirstLineIndent = 0;  // отступ первой строки
                }
            }

            // Insert source message after the header
            builder.InsertDocument(currentDoc, ImportFormatMode.KeepSourceFormatting);

            // The .docx is named after the MHT file and placed in the helper folder, next to the
            // MHT.
            string outputDocumentName = FSExtensions.GetUniqueFilepath(this.m_helperFolder, FileTools.GetFileName(sMHTFile2), "docx");
            
            // объединенный документ сначала сохраняется как docx
            finalDoc.Save(outputDocumentName);

            // а потом уже как PDF
            ITaskProc.Convert_DataExchange de = new ITaskProc.Convert_DataExchange(dataExchange);
            // If m_WordHelper is null, this call throws, and ConvertFileInternal turns the
            // exception into ConvertError.
            de.sFile = outputDocumentName;
            rc = m_WordHelper.ConvertFile(ref de, this.loadingSettings);
            if (rc != RC.Ok)
            {
                return rc;
            }

            foreach (ITaskProc.CFileData attachmentData in de.saOutFilesList)
            {
                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(attachmentData));
            }

            return rc;
        }

        /// <summary>
        /// Writes the loaded message, with any From or Sender filled by OpenFile, as an Outlook
        /// .msg into the output folder and records its on-disk length. Unlike ExportMessage02, an
        /// empty extension is rejected as well as a null one. A save failure is logged and returns
        /// ConvertError.
        /// </summary>
        Utils.RC SaveMesssageAsMSG(MailMessage rebexMailDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            LogMethodEntry();
            if (Utils.StringExtensions.IsNullOrEmpty(Common.GetFileExt(dataExchange.SaveSettings)))
            {
                return Utils.RC.UnsupportedFileType;
            }

            string sMSGFileOut = FileTools.CombinePath(((ITaskProc.CSaveSettings)dataExchange.SaveSettings).sOutFolder, FileTools.GetFileName(dataExchange.sFile) + ".msg");
            string sMSGFileOut2 = FileTools.CreateUnicueFileName(ref sMSGFileOut, false);
            try
            {
                // The format is passed explicitly, so the output is MSG whatever extension the
                // unique name ends with.
                rebexMailDoc.Save(sMSGFileOut2, Rebex.Mail.MailFormat.OutlookMsg);

                dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(sMSGFileOut2, Utils.FileTools.GetFileLength(sMSGFileOut2), new DateTime(), dataExchange.mw.Clone(), 0));

                return Utils.RC.Ok;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
            }

            return Utils.RC.ConvertError;
        }

        /// <summary>
        /// Replaces unsafe characters in the display name with '_'. If the result has no extension,
        /// it tries the media type, which maps only "image/png", and then falls back to saving the
        /// attachment into the helper folder and detecting its type from content. A null attachment
        /// gives null.
        /// </summary>
        string GetDisplayFileName(Attachment attFile)
        {
            if (attFile == null)
            {
                return null;
            }

            string sFile = FSExtensions.MakeSafeFilename(attFile.DisplayName, '_');

            if (sFile.IsNullOrEmpty())
            {
                return sFile;
            }

            // if file has no extension (like 'Attachment1') then we need to extract extension
            string sExt = FileTools.GetFileExt(sFile);
            if (sExt.IsNullOrEmpty())
            {
                if (!attFile.MediaType.IsNullOrEmpty())
                {
                    // For example, an attachment named "Attachment1" with media type "image/png"
                    // becomes "Attachment1.png" without the content being read.
                    if ((attFile.MediaType.ToLower() ?? "") == "image/png")
                    {
                        sExt = ".png";
                    }
                }
                // if extension was not defined in attachement name (like 'file1')
                // or from MediaType property (attMimeType.ToLower() == "image/png")
                // then we need to extract file content and recognize extension from there
                if (sExt.IsNullOrEmpty())
                {
                    string sTempFileIn = FileTools.CombinePath(m_helperFolder, sFile);
                    string sTempFileIn2 = FileTools.CreateUnicueFileName(ref sTempFileIn, false);
                    attFile.Save(sTempFileIn2);
                    Utils.FileType type = Utils.FileType.Unknown;
                    // If type detection fails, sExt stays empty and the name is returned without
                    // an extension.
                    if (RC.Ok == m_FileInfo.GetFileType(sTempFileIn2, ref type))
                    // let the helper scan file content to recognize extension (sometimes GIF file is actually a bmp file) 
                    {
                        sExt = "." + m_FileInfo.GetFileExtensionByType(type, "ext");
                    }
                }

                sFile += sExt;
            }

            return sFile;
        }

        /// <summary>
        /// Returns true only when the attachment passed the include and exclude masks and was
        /// saved; the saved file's path and content length are added to saExtractedFilesList.
        /// </summary>
        bool ExtractAttachedFile(Attachment attFile, ITaskProc.Extract_DataExchange dataExchange)
        {
            LogMethodEntry();
            if (attFile == null)
            {
                return false;
            }

            string sFile = GetDisplayFileName(attFile);
            if (sFile.IsNullOrEmpty())
            {
                return false;
            }

            // Masks are tested against the sanitized name from GetDisplayFileName, so a detected
            // extension such as ".png" takes part in the match.
            if (Common.CheckFileByMasks(sFile, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
            {
                // Generate filepath for extracted file
                // if extracting the same file more than once is intended then extension filtering must be disabled, because it will be ignoring all except for the first intended file due to dublicated filepath.
                string clearSFile = FileTools.ClearFileName(sFile);
                string sFileName = Common.СreateTheNameOfExtractedFile(dataExchange, clearSFile);
                string sOutFile = FileTools.CombinePath(dataExchange.sOutFolder, sFileName);
                string sOutFile2 = FileTools.CreateUnicueFileName(ref sOutFile, false);
                long attLen = attFile.GetContentLength();

                InfoLog("sFileName = '" + sOutFile2 + "' (" + attLen.ToString() + " bytes)");
                attFile.Save(sOutFile2);

                dataExchange.saExtractedFilesList.Add(new ITaskProc.CFileData(sOutFile2, attLen, new DateTime(), dataExchange.mw.Clone(), 0));
                return true;
            }
            return false;
        }

        bool ExtractRCFile(LinkedResource rcFile, ITaskProc.Extract_DataExchange dataExchange)
        {
            LogMethodEntry();
            if (rcFile == null)
            {
                return false;
            }

            string sFile = rcFile.FileName;
            if (sFile.IsNullOrEmpty())
            {
                return false;
            }

            // The four image masks are always passed as exclude masks alongside any
            // caller-supplied ones; the HashSet drops duplicates such as a caller's own "*.png".
            HashSet<string> ignoredImagesMasks = new HashSet<string>
            {
                "*.png", "*.jpg", "*.jpeg", "*.gif"
            };
            if (dataExchange.saAttachmentFilesExcludeMasks != null)
            {
                foreach (string mask in dataExchange.saAttachmentFilesExcludeMasks)
                {
                    ignoredImagesMasks.Add(mask);
                }
            }
            if (Common.CheckFileByMasks(sFile, dataExchange.saAttachmentFilesIncludeMasks, ignoredImagesMasks))
            {
                // Generate filepath for extracted file
                // if extracting the same file more than once is intended then extension filtering must be disabled, because it will be ignoring all except for the first intended file due to dublicated filepath.
                string clearSFile = FileTools.ClearFileName(sFile);
                string sFileName = Common.СreateTheNameOfExtractedFile(dataExchange, clearSFile);
                string sOutFile = FileTools.CombinePath(dataExchange.sOutFolder, sFileName);
                string sOutFile2 = FileTools.CreateUnicueFileName(ref sOutFile, false);

                InfoLog("sFileName = " + sOutFile2);
                rcFile.Save(sOutFile2);

                dataExchange.saExtractedFilesList.Add(new ITaskProc.CFileData(sOutFile2, rcFile.GetContentLength(), new DateTime(), dataExchange.mw.Clone(), 0));
                return true;
            }
            return false;
        }

        /// <summary>
        /// The per-item return values are ignored, so skipped items don't change the result. The
        /// first exception stops both loops and returns ExtractError, while files already saved
        /// stay listed.
        /// </summary>
        Utils.RC ExtractEmbeddedFiles(MailMessage rebexMailDoc, ITaskProc.Extract_DataExchange dataExchange)
        {
            LogMethodEntry();
            try
            {
                Attachment attFile = null;

                foreach (var attachment in rebexMailDoc.Attachments)
                {
                    attFile = attachment;
                    ExtractAttachedFile(attFile, dataExchange);
                }

                LinkedResource rcFile = null;
                foreach (var resource in rebexMailDoc.Resources)
                {
                    rcFile = resource;
                    ExtractRCFile(rcFile, dataExchange);
                }

                return RC.Ok;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
            }

            return Utils.RC.ExtractError;
        }

        /// <summary>
        /// Output folder checks come first, so a missing folder returns OutFolderNotSpecified
        /// before any export work starts.
        /// </summary>
        Utils.RC ConvertFileInternal(MailMessage rebexMailDoc, ITaskProc.Convert_DataExchange dataExchange)
        {
            if (((ITaskProc.CSaveSettings)dataExchange.SaveSettings).sOutFolder.IsNullOrEmpty())
            { 
                return Utils.RC.OutFolderNotSpecified;
            }

            Utils.RC rc = Utils.RC.Generic;
            try
            {
                // Matching is on the exact runtime type via ==, so a subclass of any listed
                // settings type falls to the default case and gets FileFormatNotSupported.
                switch (dataExchange.SaveSettings.GetType())
                {
                    case Type t when t == typeof(ITaskProc.CPDFSaveSettings):
                    case Type t1 when t1 == typeof(ITaskProc.CXPSSaveSettings):
                    case Type t2 when t2 == typeof(ITaskProc.CDOCXSaveSettings):
                        rc = ExportMessage02(rebexMailDoc, dataExchange);
                        break;

                    case Type t when t == typeof(ITaskProc.CMSGSaveSettings):
                        rc = SaveMesssageAsMSG(rebexMailDoc, dataExchange);
                        break;

                    default:
                        rc = Utils.RC.FileFormatNotSupported;
                        break;
                }
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                rc = Utils.RC.ConvertError;
            }
            finally
            {
            }

            return rc;
        }

        /// <summary>
        /// Runs in a fixed order: license, downstream helper lookup, open, operation delegate, then
        /// CloseDoc. loadingSettings must already be set by the caller, because it is read here and
        /// inside the delegates.
        /// </summary>
        Utils.RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<MailMessage, ITaskProc.CDataExchange, Utils.RC> fpf)
        {
            SetLicense();

            // The setting is unboxed to int, so it must hold an int or an enum with int as its
            // underlying type.
            int helperId = (int)this.loadingSettings.GetValue("RebexMHT2PDFHelperId");
            m_WordHelper = m_cdiHelper?.GetHelper((ITaskProc.EHelperID)helperId);

            Utils.RC rc = Utils.RC.Generic;

            MailMessage rebexMailDoc = null;

            rc = OpenFile(dataExchange.sFile, out rebexMailDoc);
            if (rc != RC.Ok)
            {
                // Only a failure to open sets bCanTryAnotherHelper; failures inside the operation
                // are returned without it.
                dataExchange.bCanTryAnotherHelper = true;
                return rc;
            }

            rc = fpf(rebexMailDoc, dataExchange);

            CloseDoc(ref rebexMailDoc);

            return rc;
        }

        /// <summary>
        /// Each public entry point stores the loading settings before ProcessFile because the
        /// helper lookup and the export and header code read them from the field.
        /// </summary>
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            // The lambda casts the general data exchange back to the concrete type this override
            // received, so the private overload gets the full object.
            return ProcessFile(dataExchange, (a, b) => ConvertFileInternal(a, (ITaskProc.Convert_DataExchange) b));
        }

        public override Utils.RC GetEmbeddedFilesList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (a, b) => GetEmbeddedFilesList(a, (ITaskProc.GetInfo_DataExchange) b));
        }

        public override Utils.RC ExtractEmbeddedFiles(ref ITaskProc.Extract_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (a, b) => ExtractEmbeddedFiles(a, (ITaskProc.Extract_DataExchange)b));
        }

        /// <summary>
        /// Builds "; "-joined strings starting from null, so an empty collection leaves its value
        /// null. From and To are trimmed of the trailing separator, while Cc and Bcc keep theirs.
        /// The delivery time is the UTC DateTime written with ToBinary as a decimal Int64 string.
        /// </summary>
        Utils.RC GetFileMetadataInternal(MailMessage rebexMailDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            if (rebexMailDoc == null)
            {
                return Utils.RC.OpenFileError;
            }

            string MessageDeliveryTime = null;
            string FromAddress = null, FromName = null;
            string ToAddress = null, ToName = null;
            string Subject = null;
            string CcAddress = null, BccAddress = null;

            foreach (var item in rebexMailDoc.From)
            {
                // For example, senders a@x and b@y give "a@x; b@y; ", which is trimmed to "a@x;
                // b@y". TrimEnd removes every trailing ';' and ' ', including any that belong to
                // the last value.
                FromAddress += item.Address + "; ";
                FromName += item.DisplayName + "; ";
            }
            FromAddress = FromAddress?.TrimEnd(';', ' ');
            FromName = FromName?.TrimEnd(';', ' ');

            foreach (var item in rebexMailDoc.To)
            {
                ToAddress += item.Address + "; ";
                ToName += item.DisplayName + "; ";
            }
            // Cc and Bcc addresses are gathered without display names.
            foreach (var item in rebexMailDoc.CC)
            {
                CcAddress += item.Address + "; ";
            }
            foreach (var item in rebexMailDoc.Bcc)
            {
                BccAddress += item.Address + "; ";
            }
            ToAddress = ToAddress?.TrimEnd(';', ' ');
            ToName = ToName?.TrimEnd(';', ' ');
            Subject = rebexMailDoc.Subject;

            // Headers are scanned in order and the first decisive one wins: either the first
            // X-Outlook-MessageDeliveryDate that parses, or the first Date header, even when its
            // value isn't a MailDateTime. An unparsable delivery-date header does not stop the
            // scan. An exception on one header is logged, and the scan continues with the next
            // one.
            foreach (var item in rebexMailDoc.Headers)
            {
                try
                {
                    if (String.Compare(item.Name, "X-Outlook-MessageDeliveryDate", true) == 0
                        && DateTime.TryParse(item.Raw, out DateTime msgDeliveryTimeParsed))
                    {
                        // TryParse uses the current culture, and ToUniversalTime treats a parsed
                        // value without an offset as local time.
                        MessageDeliveryTime = msgDeliveryTimeParsed.ToUniversalTime().ToBinary().ToString();
                        break;
                    }
                    else
                    if (String.Compare(item.Name, "Date", true) == 0)
                    {
                        var msgDeliveryTime = item.Value as MailDateTime;

                        if (msgDeliveryTime != null)
                        {
                            MessageDeliveryTime = msgDeliveryTime.UniversalTime.ToBinary().ToString();
                        }
                        break;
                    }
                }
                catch (Exception e)
                {
                    LogException(e, dataExchange.sFile);
                }
            }

            // Replaces any existing metadataList with one MSG entry; fields that were not found
            // are stored as null values, not left out.
            dataExchange.metadataList = new List<ITaskProc.FileMetadataBase>()
                    {
                        new ITaskProc.FileMetadataMSG()
                        {
                            info = new System.Collections.Generic.Dictionary<string, string>()
                            {
                                { "MSG.MessageDeliveryTime", MessageDeliveryTime},
                                { "MSG.FromAddress", FromAddress},
                                { "MSG.FromName", FromName},
			                    { "MSG.ToAddress", ToAddress},
			                    { "MSG.ToName", ToName},
			                    { "MSG.Subject", Subject},
                                { "MSG.CcAddress", CcAddress},
                                { "MSG.BccAddress", BccAddress},
                            }
                        },
                    };

            return Utils.RC.Ok;
        }

        public override Utils.RC GetFileMetadata(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            this.loadingSettings = ls;

            return ProcessFile(dataExchange, (a, b) => GetFileMetadataInternal(a, (ITaskProc.GetInfo_DataExchange)b));
        }
        
        /// <summary>
        /// For BasePreview and Convert, it lists the external apps and the source and target
        /// formats; for ExtractEmbeddedFiles, it lists the apps and the source formats only. The
        /// installed-app check runs only when checkInstalledApps is set and the configured
        /// downstream helper is Word. If the installed version is too old, Ok is still returned but
        /// the format lists stay unset.
        /// </summary>
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            var helperId = (ITaskProc.EHelperID)ls.GetValue("RebexMHT2PDFHelperId");
            var useWord = helperId == ITaskProc.EHelperID.Word;
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.BasePreview:
                case ITaskProc.EProcID.Convert:
                    dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>();
                    if (useWord)
                        dataExchange.externalAppsIDs.Add(ITaskProc.EAppID.Word);

                    if (dataExchange.checkInstalledApps && useWord)
                    {
                        AppsInfo.AppItemInfo appMSWordInfo = appInfo.GetAppInfo(Utils.AppId.MSOffice);
                        if (appMSWordInfo == null || appMSWordInfo.status != Utils.AppStatus.Installed)
                            return RC.ExternalAppNotInstalled;

                        // Version comparison ranks an undefined build below any defined one, so a
                        // version such as 12.0.4518 already counts as greater than 12.0. The
                        // service-pack test applies only when the version is exactly 12.0.
                        if (appMSWordInfo.version > new System.Version(12, 0) ||
                            (appMSWordInfo.version == new System.Version(12, 0) && appMSWordInfo.servicePack >= 2))
                        {
                            dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Msg, ITaskProc.EFileType.Eml, ITaskProc.EFileType.EmlX };
                            dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps, ITaskProc.EFileType.DocX, ITaskProc.EFileType.Msg };
                        }
                    }
                    else // rebex handle messages without word 
                    {
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Msg, ITaskProc.EFileType.Eml, ITaskProc.EFileType.EmlX };
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf, ITaskProc.EFileType.Xps, ITaskProc.EFileType.DocX, ITaskProc.EFileType.Msg };
                    }

                    // Both metadata and embedded-file listing are advertised for preview and
                    // conversion, whichever helper path set the formats.
                    dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>() { ITaskProc.EGetInfoMode.GetFileMetadata, ITaskProc.EGetInfoMode.GetEmbeddedFilesList };
                    break;

                // Only source formats are reported here, with no target formats or info modes.
                case ITaskProc.EProcID.ExtractEmbeddedFiles:
                    dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>();
                    if (useWord)
                        dataExchange.externalAppsIDs.Add(ITaskProc.EAppID.Word);

                    if (dataExchange.checkInstalledApps &&  useWord)
                    {
                        AppsInfo.AppItemInfo appMSWordInfo = appInfo.GetAppInfo(Utils.AppId.MSOffice);
                        if (appMSWordInfo == null || appMSWordInfo.status != Utils.AppStatus.Installed)
                            return RC.ExternalAppNotInstalled;

                        if (appMSWordInfo.version > new System.Version(12, 0) ||
                            (appMSWordInfo.version == new System.Version(12, 0) && appMSWordInfo.servicePack >= 2))
                        {
                            dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Msg, ITaskProc.EFileType.Eml, ITaskProc.EFileType.EmlX };
                        }
                    }
                    else
                    {
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Msg, ITaskProc.EFileType.Eml, ITaskProc.EFileType.EmlX };
                    }
                    break;

                default:
                    // Any other procedure ID is refused before the final Ok is reached.
                    return Utils.RC.ProcIDNotSupported;
            }

            return Utils.RC.Ok;
        }
    }
}
