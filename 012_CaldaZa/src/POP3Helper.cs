/*
 * Provides the helper's POP3 operations on top of the Rebex Pop3 client. It lists message metadata
 * with date, subject and sender filters, reports a mailbox's message count, saves selected
 * messages as Outlook .msg files with attachment and body-word filters, and deletes messages. Each
 * operation opens its own session through Connect, which copies the exchange object's server
 * fields into a POP3Server for CPOP3.ConnectToPOP3. Progress goes through the base-class callbacks
 * as one grain sized to the item count, then one page per item; a false from any callback ends the
 * operation with ABORTED.
 */
using System;

using Rebex.IO;

using Utils;

using Rebex.Mail;
using Rebex.Net;
using Rebex.Mime;
using Rebex.Mime.Headers;

namespace CaldaZa
{
    internal class POP3Helper : CHelperCallbackBase
    {
        /////////////////////////////////////////////////////////////////////////
        // 
        //  Consts / Enums / Structs / class and interface data members
        // 
        /////////////////////////////////////////////////////////////////////////
        bool m_bInitialized;

        /////////////////////////////////////////////////////////////////////////
        // 
        //  member functions
        // 
        /////////////////////////////////////////////////////////////////////////
        void SetLicense()
        {
            if (!m_bInitialized )
            {
                Rebex.Licensing.Key = "YOUR-REBEX-LICENSE-KEY";
                m_bInitialized = true;
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        //  Constructor - destructor
        // 
        /////////////////////////////////////////////////////////////////////////
        public POP3Helper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            
            // Callbacks come from the global settings; a null gs leaves m_Callback null.
            m_Callback = gs?.Callback;
        }
        public override void Dispose()
        {
        }
        /// <summary>
        /// Sets the license before any client is created, then builds the server description from
        /// the exchange object. Returns CONNECT_FAILED with pop3Client null when CPOP3 returns
        /// null; the failure text reaches dataExchange.errorDetails through the ref argument.
        /// </summary>
        public Utils.RC Connect(ITaskProc.POP3_DataExchange dataExchange, out Pop3 pop3Client)
        {
            pop3Client = null;
            SetLicense();
            POP3Server sftpServer = new POP3Server() {
                        sHostName = dataExchange.sHostName,
                        sUserName = dataExchange.sUserName,
                        sPassword = dataExchange.sPassword,
						ssl = dataExchange.ssl,
						authentication = (int)dataExchange.authentication,
						m_sAccessToken = dataExchange.sAccessToken,
						port = dataExchange.nServerPort
			};
            pop3Client = CPOP3.ConnectToPOP3(sftpServer, m_logFilepath, ref dataExchange.errorDetails);
            if (pop3Client == null)
            {
                ErrorLog("Unable to create POP3 client");
                return RC.CONNECT_FAILED;
            }
            return RC.OK;
        }

        /// <summary>
        /// Fills messageInfoList with metadata for every message that passes the filters. Only list
        /// data is fetched here, not message bodies, so the body-word and attachment filters are
        /// not applied.
        /// </summary>
        public override Utils.RC GetPOP3MessageInfoList(ITaskProc.POP3_MessageInfoList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            
            // Cleared first so the list holds only this call's results, even when the call fails
            // partway.
            dataExchange.messageInfoList.Clear();
            
            m_cbData = new ITaskProc.CDataCallback();
            m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.GetFilesList, duration = 1.0M });
            
            Pop3 pop3Client = null;
            try
            {
                Utils.RC rc = Connect(dataExchange, out pop3Client);
                if (rc != RC.OK)
                    return rc;

                int msgCount = pop3Client.GetMessageCount();
                // An empty mailbox returns before any progress callback is started.
                if (msgCount == 0)
                    return RC.OK;

                using (CHelperCallbackBase.CDocumentCallbackHolder cbHolder = new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
                {
                    if (!StartGrainCallback(m_Callback, m_cbData, msgCount))
                        return RC.ABORTED;

                    // POP3 message sequence numbers run from 1 to the message count.
                    for (int i = 1; i <= msgCount; i++)
                    {
                        if (!CHelperCallbackBase.StartPageCallback(m_Callback, m_cbData, 1))
                            return RC.ABORTED;

                        Pop3MessageInfo messageInfo = pop3Client.GetMessageInfo(i, Pop3ListFields.All);
                        // A message without a Date header gets default(DateTime), the minimum
                        // value.
                        DateTime msgDate = messageInfo.Date != null ? messageInfo.Date.LocalTime : new DateTime();

                        ITaskProc.MailInputFilters filters = dataExchange.filters;
                        if (filters != null)
                        {
                            // The date range applies only when both bounds are set; a single bound
                            // is ignored. For example, with arrivedSince set to any later date, an
                            // undated message gets the minimum value here and is skipped.
                            if (filters.arrivedSince.HasValue && filters.arrivedBefore.HasValue)
                            {
                                if (msgDate < filters.arrivedSince)
                                    continue;
                                if (msgDate > filters.arrivedBefore)
                                    continue;
                            }

                            if (!filters.subject.IsNullOrEmpty())
                            {
                                if (!Common.IContains(messageInfo.Subject, filters.subject))
                                    continue;

                            }
                            // Messages with no From addresses pass the sender filter.
                            if (!filters.from.IsNullOrEmpty() && messageInfo.From != null && messageInfo.From.Count > 0)
                            {
                                bool bFound = false;
                                // A match on the display name or the address of any one sender is
                                // enough.
                                foreach (MailAddress item in messageInfo.From)
                                {
                                    if (Common.IContains(item.DisplayName, filters.from) 
                                        || Common.IContains(item.Address, filters.from) )
                                    {
                                        bFound = true;
                                        break;
                                    }
                                }
                                if (!bFound)
                                    continue;
                            }
                        }

                        // ReceivedDate uses the same default fallback as Date. sFrom holds the
                        // string form of the whole From collection.
                        dataExchange.messageInfoList.Add(new ITaskProc.CMessageData
                        {
                            sUniqueID = messageInfo.UniqueId,
                            sSubject = messageInfo.Subject,
                            nLength = messageInfo.Length,
                            msgDate = msgDate,
                            msgReceivedDate = messageInfo.ReceivedDate != null ? messageInfo.ReceivedDate.LocalTime : new DateTime(),
                            sFrom = messageInfo.From?.ToString()
                        });


                    }
                    }
                }
            catch (Exception e)
            {
                LogException(e);
                dataExchange.errorDetails = e.Message;
                return RC.FAIL_TO_ENUMERATE_PAGES;
            }
            finally
            {
                // Runs on every exit path, including ABORTED returns; pop3Client is still null
                // here if Connect failed.
                pop3Client?.Disconnect();
            }

            return RC.OK;
        }

        /// <summary>
        /// Checks the settings by connecting and logging in, then reports the mailbox's message
        /// count. totalMessageCount stays 0 on any failure.
        /// </summary>
        public override Utils.RC CheckMailBoxSettings(ITaskProc.POP3_CheckMailBoxSettings_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            dataExchange.totalMessageCount = 0;

            Pop3 pop3Client = null;
            try
            {
                Utils.RC rc = Connect(dataExchange, out pop3Client);
                if (rc != RC.OK)
                    return rc;

                dataExchange.totalMessageCount = pop3Client.GetMessageCount();
            }
            catch (Exception e)
            {
                LogException(e);
                dataExchange.errorDetails = e.Message;
                return RC.FAIL_TO_ENUMERATE_PAGES;
            }
            finally
            {
                pop3Client?.Disconnect();
            }
            return RC.OK;
        }

        /// <summary>
        /// Downloads the messages whose unique IDs are listed, applies the attachment and body-word
        /// filters, and saves each kept message as an .msg file in sOutFolder. Every saved or
        /// skipped-by-name message adds one entry to saOutFilesList.
        /// </summary>
        public override Utils.RC GetPOP3Messages(ITaskProc.POP3_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();

            dataExchange.saOutFilesList.Clear();
            m_cbData = new ITaskProc.CDataCallback();
            m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.GetDocInfo, duration = 1.0M });

            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                // The grain is sized from the requested IDs before connecting. Filtered-out and
                // failed messages still count as progress pages.
                if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.saMessageUniqueIDs.Count))
                    return RC.ABORTED;

                Pop3 pop3Client = null;
                try
                {
                    Utils.RC rc = Connect(dataExchange, out pop3Client);
                    if (rc != RC.OK)
                        return rc;

                    foreach (string strUniqueID in dataExchange.saMessageUniqueIDs)
                    {

                        if (!StartPageCallback(m_Callback, m_cbData, 1))
                            return RC.ABORTED;

                        try
                        {
                            // Maps the unique ID to the current session's sequence number. If this
                            // returns null, the cast below throws, and the inner catch logs it and
                            // moves to the next ID.
                            int? dwSequenceNumber = pop3Client.GetMessageSequenceNumber(strUniqueID);

                            MailMessage message = pop3Client.GetMailMessage((int)dwSequenceNumber);
                            if (message == null)
                                continue;

                            ITaskProc.MailInputFilters filters = dataExchange.filters;
                            if (filters != null)
                            {
                                // Only a true value demands an attachment; false or null applies
                                // no attachment filter.
                                if (filters.hasAttachment.HasValue && filters.hasAttachment.Value)
                                {
                                    if (message.Attachments == null || message.Attachments.Count == 0)
                                        continue;
                                }
                                if (filters.hasTheWords != null)
                                {
                                    // A list holding just one empty string counts as no filter.
                                    // Otherwise the message is kept only if its body text contains
                                    // at least one of the words.
                                    if(filters.hasTheWords.Count != 1 || ! string.IsNullOrEmpty(filters.hasTheWords[0]))
                                    { 
                                        bool bFound = false;
                                        foreach (string item in filters.hasTheWords)
                                        {
                                            if (Common.IContains(message.BodyText, item))
                                            {
                                                bFound = true;
                                                break;
                                            }
                                        }
                                        if (!bFound)
                                            continue;
                                    }
                                }
                                if (filters.doesntHaveWords != null)
                                {
                                    // Uses the same single-empty-string rule; the message is
                                    // dropped if its body contains any of the words.
                                    if(filters.doesntHaveWords.Count != 1 || ! string.IsNullOrEmpty(filters.doesntHaveWords[0]))
                                    { 
                                        bool bFound = false;
                                        foreach (string item in filters.doesntHaveWords)
                                        {
                                            if (Common.IContains(message.BodyText, item))
                                            {
                                                bFound = true;
                                                break;
                                            }
                                        }
                                        if (bFound)
                                            continue;
                                    }
                                }
                            }

                            // The subject is cleaned into a file name; the .msg extension and
                            // output folder are supplied through PathGeneratorInfo.
                            string msgFilename = FileTools.ClearFileName(message.Subject);
                            PathGeneratorInfo pgInfo = new PathGeneratorInfo(dataExchange.nOverwriteExistingFile,
                                                                                msgFilename,
                                                                                ".msg",
                                                                                0,
                                                                                dataExchange.sOutFolder,
                                                                                0, // not used
                                                                                "", "");

                            // mw is cloned into each result entry, so its srcFilepath must be set
                            // before GenerateFilePath and the Add calls.
                            dataExchange.mw.srcFilepath = msgFilename;
                            string outFilepath = null;
                            // When no path is granted, the entry is recorded with zero length,
                            // default dates and a null unique ID, and nothing is written.
                            if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref outFilepath, 218))
                            {
                                dataExchange.saOutFilesList.Add(new ITaskProc.CMessageFileData(
                                        outFilepath,
                                        0,
                                        new DateTime(),
                                        dataExchange.mw.Clone(),
                                        0,
                                        new DateTime(),
                                        null));
                                continue; // Overwrite_existing_file = Don't overwrite
                            }

                            // Saved in Outlook MSG format. The entry records the on-disk size, the
                            // save time, the received date and the unique ID, which
                            // DeletePOP3Messages can later take.
                            message.Save(outFilepath, MailFormat.OutlookMsg);
                            dataExchange.saOutFilesList.Add(new ITaskProc.CMessageFileData(
                                    outFilepath,
                                    FileTools.GetFileLength(outFilepath),
                                    DateTime.Now.ToLocalTime(),
                                    dataExchange.mw.Clone(),
                                    0,
                                    message.ReceivedDate != null ? message.ReceivedDate.LocalTime : new DateTime(),
                                    strUniqueID));

                        }
                        catch (Exception e)
                        {
                            // A failure on one message is logged and skipped without ending the
                            // batch.
                            ErrorLog("Unable to load message with SequenceNumber =" + strUniqueID);
                            LogException(e);
                            continue;
                        }
                    }

                }
                catch (Exception e)
                {
                    // Catches errors outside the per-message block; the result list keeps the
                    // entries added so far.
                    LogException(e);
                    dataExchange.errorDetails = e.Message;
                    return RC.FAIL_TO_ENUMERATE_PAGES;
                }
                finally
                {
                    pop3Client?.Disconnect();
                }
            }
            return RC.OK;
        }

        /// <summary>
        /// Deletes the messages with the listed unique IDs; each one is downloaded first and
        /// skipped if the download returns null.
        /// </summary>
        public override Utils.RC DeletePOP3Messages(ITaskProc.POP3_MessagesDelete_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();
            
            m_cbData = new ITaskProc.CDataCallback();
            m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain() { pid = ITaskProc.EProcID.GetDocInfo, duration = 1.0M });

            // Holds the outcome of the most recently processed message, which becomes the return
            // value. For example, IDs A then B, with A failing and B deleted, return OK; the
            // reverse returns WIN_API_ERROR.
            Utils.RC rc = RC.UNKNOWN_ERROR;
            using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
            {
                if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.saMessageUniqueIDs.Count))
                    return RC.ABORTED;

                try
                {
                    Pop3 pop3Client;
                    rc = Connect(dataExchange, out pop3Client);
                    if (rc != RC.OK)
                        return rc;

                    foreach (string strUniqueID in dataExchange.saMessageUniqueIDs)
                    {
                        
                        if (!StartPageCallback(m_Callback, m_cbData, 1))
                            return RC.ABORTED;

                        try
                        {
                            int? dwSequenceNumber = pop3Client.GetMessageSequenceNumber(strUniqueID);
                            
                            MailMessage message = pop3Client.GetMailMessage((int)dwSequenceNumber);
                            if (message == null)
                                continue;
                            // POP3 DELE only marks the message; the server removes marked messages
                            // when the session ends normally, which happens at the Disconnect
                            // after the loop.
                            pop3Client.Delete((int)dwSequenceNumber);
                            rc = RC.OK;
                        }
                        catch (Exception e)
                        {
                            ErrorLog("Unable to delete message with SequenceNumber =" + strUniqueID);
                            LogException(e);
                            rc = RC.WIN_API_ERROR;
                            continue;
                        }
                    }
                    // Runs only when the loop completes; an ABORTED return leaves the loop before
                    // reaching it.
                    pop3Client.Disconnect();
                }
                catch (Exception e)
                {
                    LogException(e);
                    dataExchange.errorDetails = e.Message;
                    rc = RC.FAIL_TO_ENUMERATE_PAGES;
                }
            }
            return rc;
        }


        /////////////////////////////////////////////////////////////////////////
        // 
        // FillHelperInfo
        // 
        /////////////////////////////////////////////////////////////////////////
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // The helper answers no capability queries; every procedure ID gets this code.
            return RC.SPECIFIED_PROCEDURE_DOESNT_SUPPORTED;
        }
    }
}
