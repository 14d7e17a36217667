/*
 * Sends batches of e-mail through an SMTP server with the Rebex client, and checks whether a
 * server accepts a connection and login. SendSMTPMessages opens one connection and logs in
 * according to the chosen authentication. It then builds and sends each message in turn, reporting
 * progress through grain and page callbacks on the shared m_cbData. Message bodies come either
 * inline or from a .txt or .html file. Sending and checking both set the Rebex license first
 * through SetLicense, and both copy an exception's message into dataExchange.loginErrorDetails.
 */
namespace CaldaZa
    {
    using System;
    using System.IO;
    using System.Text;

    using Utils;
    using static CaldaZa.ITaskProc;


    internal class SMTPHelper : CHelperCallbackBase
    {
        /// <summary>
        /// Guards SetLicense so the license key is assigned at most once per instance.
        /// </summary>
        private bool m_bInitialized;
        private void SetLicense()
        {
            if (!m_bInitialized)
            {
                Rebex.Licensing.Key = "YOUR_REBEX_LICENSE_KEY";
                m_bInitialized = true;
            }
        }

        /// <summary>
        /// Registers the helper under its runtime type name; the callback comes from the global
        /// settings and stays null when none are given.
        /// </summary>
        public SMTPHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs != null ? gs.Callback : null;
        }

        /// <summary>
        /// Holds nothing to release: each Rebex client is created and disposed inside the method
        /// that uses it.
        /// </summary>
        public override void Dispose() { }

        public override RC SendSMTPMessages(SMTP_SendMessages_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // A missing exchange object or an empty message list is rejected before any license
            // setup or network work.
            if (dataExchange == null || dataExchange.messagesList.IsNullOrEmpty())
                return RC._FIXED_LOADER_INVALID_ARGUMENTS;
            SetLicense();

            m_cbData = new CDataCallback();

            // A single grain of weight 1.0 covers the whole batch; StartGrainCallback is given the
            // message count and each loop pass starts one page, so progress steps once per
            // message.
            m_cbData.grains.Add(new CDataCallback.CGrain { pid = EProcID.GetDocInfo, duration = 1.0m });

            RC rc = RC.UNKNOWN;
            using (new CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.messagesList.Count))
                    return RC.USER_CANCELLED;

                int nSuccess = 0;

                // A negative port selects 587; zero and positive values are used as given.
                int nPort = dataExchange.nServerPort; if (nPort < 0) nPort = 587;
                try
                {
                    using (Rebex.Net.Smtp smtp = new Rebex.Net.Smtp())
                    {
                        // The timeout is given in minutes and converted to milliseconds, e.g. 2
                        // minutes gives 120000.
                        smtp.Timeout = (int)TimeSpan.FromMinutes((double)dataExchange.timeout).TotalMilliseconds;
                        // rc is set to each step's code just before that step runs, so if the step
                        // throws, the catch block returns the code naming the step that failed.
                        rc = RC.SMTP_CONNECT_FAILED;
                        smtp.Connect(dataExchange.sServerName, nPort, dataExchange.ssl);
                        rc = RC.SMTP_LOGIN_FAILED;
                        // With no matching case, such as no authentication, the session stays
                        // anonymous.
                        switch (dataExchange.authentication)
                        {
                            case ESmtpAuthentication.Login:
                                smtp.Login(dataExchange.sUserName, dataExchange.sPassword);
                                break;
                            case ESmtpAuthentication.OAuth20:
                                smtp.Login(dataExchange.sUserName, dataExchange.sAccessToken, Rebex.Net.SmtpAuthentication.XOAuth2);
                                break;
                        }

                        foreach (var it in dataExchange.messagesList)
                        {
                            // Cancelling between messages returns at once; messages already sent
                            // stay sent, and the using block disposes the client without calling
                            // Disconnect.
                            if (!StartPageCallback(m_Callback, m_cbData, 1))
                                return RC.USER_CANCELLED;
                            // Reset so that an exception while building the message, for instance
                            // while reading a body file, ends as SMTP_UNKNOWN_EXCEPTION rather
                            // than as a login failure.
                            rc = RC.UNKNOWN;

                            Rebex.Mail.MailMessage message = new Rebex.Mail.MailMessage();

                            message.Subject = it.sSubject;
                            // The same sender from the exchange object is set on every message.
                            if (dataExchange.from != null)
                                message.From = new Rebex.Mime.Headers.MailAddressCollection { new Rebex.Mime.Headers.MailAddress(dataExchange.from.sEmail, dataExchange.from.sPersonName) };
                            if (it.targets != null)
                            {
                                if (message.To == null)
                                    message.To = new Rebex.Mime.Headers.MailAddressCollection();
                                foreach (var target in it.targets)
                                    message.To.Add(new Rebex.Mime.Headers.MailAddress(target.sEmail, target.sPersonName));
                            }
                            if (it.cc != null)
                            {
                                if (message.CC == null)
                                    message.CC = new Rebex.Mime.Headers.MailAddressCollection();
                                foreach (var ccTarget in it.cc)
                                    message.CC.Add(new Rebex.Mime.Headers.MailAddress(ccTarget.sEmail, ccTarget.sPersonName));
                            }
                            if (it.bcc != null)
                            {
                                if (message.Bcc == null)
                                    message.Bcc = new Rebex.Mime.Headers.MailAddressCollection();
                                foreach (var bccTarget in it.bcc)
                                    message.Bcc.Add(new Rebex.Mime.Headers.MailAddress(bccTarget.sEmail, bccTarget.sPersonName));
                            }

                            // An inline body takes precedence over a body file; bodyInTextFormat
                            // chooses plain text or HTML.
                            if (!it.sMessageBody.IsNullOrEmpty())
                            {
                                if (it.bodyInTextFormat)
                                    message.BodyText = it.sMessageBody;
                                else
                                    message.BodyHtml = it.sMessageBody;
                            }
                            else if (!it.sMessageBodyFilePath.IsNullOrEmpty())
                            {
                                // The extension is lowercased, so .TXT and .Html match too; a path
                                // without an extension gives an empty string and falls to default.
                                string sExt = FileTools.GetFileExt(it.sMessageBodyFilePath)?.ToLower() ?? "";
                                switch (sExt)
                                {
                                    case ".txt":
                                        {
                                            // The code page comes from the loading setting
                                            // TEXT.CodePage and is passed to the encoding
                                            // detection for the plain-text file.
                                            int newCodePage = (int)ls.GetValue("TEXT.CodePage");
                                            Encoding enc = TEXTHelper.GetPlainTextFileEncoding(it.sMessageBodyFilePath, newCodePage);
                                            string sMessageBody = File.ReadAllText(it.sMessageBodyFilePath, enc);
                                            // An empty file leaves the message without a body.
                                            if (sMessageBody.Length > 0)
                                                message.BodyText = sMessageBody;
                                            break;
                                        }
                                    case ".htm":
                                    case ".html":
                                        {
                                            Encoding eEnc = EOPdfHelper.GetHTMLFileEncoding(it.sMessageBodyFilePath);
                                            string sMessageBody = null;
                                            // When no encoding is detected for the HTML file,
                                            // File.ReadAllText uses its own default detection.
                                            if (eEnc != null ? (sMessageBody = File.ReadAllText(it.sMessageBodyFilePath, eEnc)) != null : (sMessageBody = File.ReadAllText(it.sMessageBodyFilePath)) != null)
                                            {
                                                if (sMessageBody.Length > 0)
                                                    message.BodyHtml = sMessageBody;
                                            }
                                            break;
                                        }
                                    default:
                                        // Any other body-file type stops the whole batch with this
                                        // code; messages earlier in the list have already been
                                        // sent.
                                        return RC._FIXED_LOADER_NO_SUITABLE_LOADER_FOUND;
                                }
                            }

                            if (it.saAttachments != null)
                            {
                                // Each entry is a file path handed to the Rebex attachment
                                // constructor.
                                foreach (string att in it.saAttachments)
                                    message.Attachments.Add(new Rebex.Mail.Attachment(att));
                            }

                            rc = RC.SMTP_SEND_FAILED;
                            smtp.Send(message);
                            // Set back to UNKNOWN after a successful send, so a later failure is
                            // not reported as a send failure; nSuccess then counts the sent
                            // message for the log.
                            rc = RC.UNKNOWN;
                            nSuccess++;
                            InfoLog(String.Format("Message {0} of {1} sent", nSuccess, dataExchange.messagesList.Count));
                        }
                        rc = RC.SMTP_DISCONNECT_FAILED;
                        smtp.Disconnect();
                        rc = RC.OK;
                    }
                }
                catch (Exception ex)
                {
                    // OK or UNKNOWN means no step was marked when the exception occurred, so a
                    // generic SMTP exception code is returned instead.
                    if (rc == RC.OK || rc == RC.UNKNOWN)
                        rc = RC.SMTP_UNKNOWN_EXCEPTION;
                    LogException(ex);
                    dataExchange.loginErrorDetails = ex.Message;
                    // A failed disconnect after every message was sent still counts as success,
                    // e.g. 3 of 3 sent.
                    if (rc == RC.SMTP_DISCONNECT_FAILED && nSuccess == dataExchange.messagesList.Count)
                        rc = RC.OK;
                }
            }
            return rc;
        }

        /// <summary>
        /// Connects, logs in and disconnects without sending anything; unlike the send method, it
        /// neither validates dataExchange nor reads ls.
        /// </summary>
        public override RC CheckSMTPConnection(SMTP_SendMessages_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            SetLicense();

            int nPort = dataExchange.nServerPort; if (nPort < 0) nPort = 587;
            try
            {
                using (Rebex.Net.Smtp smtp = new Rebex.Net.Smtp())
                {
                    smtp.Timeout = (int)TimeSpan.FromMinutes((double)dataExchange.timeout).TotalMilliseconds;
                    smtp.Connect(dataExchange.sServerName, nPort, dataExchange.ssl);
                    // Any authentication value other than OAuth20 and None logs in with user name
                    // and password.
                    if (dataExchange.authentication == ESmtpAuthentication.OAuth20)
                        smtp.Login(dataExchange.sUserName, dataExchange.sAccessToken, Rebex.Net.SmtpAuthentication.XOAuth2);
                    else if (dataExchange.authentication != ESmtpAuthentication.None)
                        smtp.Login(dataExchange.sUserName, dataExchange.sPassword);
                    smtp.Disconnect();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                dataExchange.loginErrorDetails = ex.Message;
                // Every failure, including a rejected login or a failed disconnect, is reported as
                // a connection failure.
                return RC.SMTP_CONNECT_FAILED;
            }
            return RC.OK;
        }

        /// <summary>
        /// Always reports that no helper info is available; none of the arguments are read.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            return RC._FIXED_LOADER_FAILED_TO_GET_HELPER_INFO;
        }
    }
}
