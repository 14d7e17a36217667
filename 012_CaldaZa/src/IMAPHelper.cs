/*
 * Wraps a Rebex IMAP client for the task processor. Each public operation opens its own connection
 * through Connect, works on one server folder, fills the caller's data-exchange object and
 * disconnects any client it obtained in a finally block, so no connection is kept between calls.
 * CheckConnection and GetFoldersList gather folder counters, and GetMessagesList turns the
 * caller's filters into one search and lists the matching headers. GetIMAPMessages saves chosen
 * messages as Outlook .msg files while reporting progress through the callback, and
 * DoIMAPMessageActions applies flag, delete and move actions and then purges. Failures are turned
 * into Utils.RC codes, and a failure on a single folder or message is logged and skipped.
 */
using System;
using System.Collections.Generic;
using CaldaZa;
using Rebex.Mail;
using Rebex.Net;

namespace CaldaZa
{
	class IMAPHelper: CHelperCallbackBase
	{
		/// <summary>
		/// Set once the library key has been assigned, so SetLicense does the assignment once per
		/// helper instance.
		/// </summary>
		private bool m_bInitialized;

		/// <summary>
		/// Called first in Connect, so the key is set before any client is created by any
		/// operation.
		/// </summary>
		private void SetLicense()
		{
			if (!m_bInitialized)
			{
				Rebex.Licensing.Key = "REBEX_LICENSE_KEY_PLACEHOLDER";
				m_bInitialized = true;
			}
		}

		/// <summary>
		/// The base is registered under the runtime type name. The callback is taken from the
		/// global settings and stays null when gs is null.
		/// </summary>
		public IMAPHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
		{
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
		    m_Callback = gs == null ? null : gs.Callback;
		}

		public override void Dispose()
		{
		}

		/// <summary>
		/// Copies the connection fields into an IMAPServer and lets CIMAP connect. On success
		/// imapClient holds an open client that the caller must disconnect. On failure it is null
		/// and eFCNR_IMAPIssue is returned. errorDetails is passed by ref, so the server's error
		/// text reaches the caller and selects which log message is written.
		/// </summary>
		public Utils.RC Connect(ITaskProc.IMAP_DataExchange dataExchange, ref Imap imapClient)
		{
			SetLicense();

			IMAPServer imapServer = new IMAPServer();
			imapServer.sImapSrv = dataExchange.sImapSrv;
			imapServer.sUserName = dataExchange.sUserName;
			imapServer.sPassword = dataExchange.sPassword;
			imapServer.ssl = dataExchange.ssl;
			imapServer.port = dataExchange.nServerPort;
			imapServer.authentication = (int)dataExchange.authentication;
			imapServer.m_sAccessToken = dataExchange.sAccessToken;

			imapClient = CIMAP.ConnectToIMAP(imapServer, m_logFilepath, ref dataExchange.errorDetails);
			if (imapClient == null)
			{
				if (String.IsNullOrEmpty(dataExchange.errorDetails))
					ErrorLog("Unable to create IMAP client(1)");
				else
					ErrorLog("Unable to create IMAP client(2): \"" + dataExchange.errorDetails + "\"");
				return Utils.RC.eFCNR_IMAPIssue;
			}

			return Utils.RC.eFCNR_OK;
		}

		/// <summary>
		/// Connects, selects the start folder and copies its counters, then counts the messages in
		/// an arrival window and lists every folder from the root with its own counters. An error
		/// text containing "folder not found" maps to eFCNR_IMAPMessageAction, which lets the
		/// caller tell a bad folder name apart from a connection failure.
		/// </summary>
		public override Utils.RC CheckConnection(ITaskProc.IMAP_CheckConnection_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();

			Imap imapClient = null;
			Utils.RC rc = Utils.RC.eFCNR_IMAPIssue;
			try
			{
				rc = Connect(dataExchange, ref imapClient);
				if (rc != Utils.RC.eFCNR_OK)
					return rc;

				imapClient.SelectFolder(dataExchange.sImapStartFolder);
				dataExchange.totalMessageCount = imapClient.CurrentFolder.TotalMessageCount;
				dataExchange.recentMessageCount = imapClient.CurrentFolder.RecentMessageCount;
				dataExchange.firstUnseenMessageNumber = imapClient.CurrentFolder.FirstUnseenMessageNumber;
				dataExchange.notSeenMessageCount = imapClient.CurrentFolder.NotSeenMessageCount;

				List<ImapSearchParameter> sp = new List<ImapSearchParameter>();
				// arrivedSince is a tick count read as a span back from now, and the range is
				// widened by one day at each end. With arrivedSince = TimeSpan.FromDays(7).Ticks,
				// the search covers now minus 8 days up to now plus 1 day.
				sp.Add(ImapSearchParameter.Arrived(DateTime.Now - TimeSpan.FromTicks(dataExchange.ims.arrivedSince) - TimeSpan.FromDays(1), DateTime.Now.AddDays(1)));
				List<ImapSearchParameter> searchParams = sp;
				if (dataExchange.ims.getOnlyUnreadMessages)
					searchParams.Add(ImapSearchParameter.Unread);
				CMessagesSearchData msd = new CMessagesSearchData();
				msd.parameters = searchParams.ToArray();

				// A null collection is not treated as a failure here. messageCount keeps its
				// previous value, errMsg is logged and the method still goes on to list folders.
				ImapMessageCollection messages = CIMAP.GetListOfMessages(true, imapClient, msd, dataExchange.sImapStartFolder, out var errMsg);
				if (messages != null)
					dataExchange.messageCount = messages.Count;
				else
					ErrorLog(errMsg);

				// Unlike GetFoldersList, this lists from the root "/" and not from the start
				// folder.
				ImapFolderCollection folders = imapClient.GetFolderList("/", dataExchange.folderListMode, dataExchange.bRecursive);
				InfoLog(String.Format("A folder structure consisting of {0} elements has been obtained", folders.Count));
				foreach (ImapFolder folder in folders)
				{
					// Each folder has its own try, so a folder whose info request throws is logged
					// and left out of foldersList while the rest are still collected.
					try
					{
						ImapFolder imapFolderInfo = imapClient.GetFolderInfo(folder.Name);
						dataExchange.foldersList.Add(new ITaskProc.CIMAPFolder {
							sName = folder.Name
							, nNotSeenMessages = imapFolderInfo.NotSeenMessageCount
							, nRecentMessages = imapFolderInfo.RecentMessageCount
							, nTotalMessages = imapFolderInfo.TotalMessageCount
						});
					}
					catch (Exception ex)
					{
						ErrorLog("Folder \"" + folder.Name + "\" request info failed: " + ex.Message);
					}
				}

				rc = Utils.RC.eFCNR_OK;
				return rc;
			}
			catch (Exception ex)
			{
				LogException(ex);
				dataExchange.errorDetails = ex.Message;
				if (ex.Message.IndexOf("folder not found", StringComparison.OrdinalIgnoreCase) != -1)
					return Utils.RC.eFCNR_IMAPMessageAction;

				return Utils.RC.eFCNR_IMAPIssue;
			}
			finally
			{
				if (imapClient != null)
					imapClient.Disconnect();
			}
		}

		/// <summary>
		/// foldersList is cleared first so results from earlier calls do not pile up. Folders are
		/// listed beneath sImapStartFolder. Unlike CheckConnection, errorDetails is not set when an
		/// exception is caught.
		/// </summary>
		public override Utils.RC GetFoldersList(ITaskProc.IMAP_FoldersList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			dataExchange.foldersList.Clear();

			Imap imapClient = null;
			try
			{
				Utils.RC rc = Connect(dataExchange, ref imapClient);
				if (rc != Utils.RC.eFCNR_OK)
					return rc;

				ImapFolderCollection folders = imapClient.GetFolderList(dataExchange.sImapStartFolder, dataExchange.folderListMode, dataExchange.bRecursive);
				foreach (ImapFolder folder in folders)
				{
					try
					{
						ImapFolder imapFolderInfo = imapClient.GetFolderInfo(folder.Name);
						dataExchange.foldersList.Add(new ITaskProc.CIMAPFolder {
							sName = folder.Name
							, nNotSeenMessages = imapFolderInfo.NotSeenMessageCount
							, nRecentMessages = imapFolderInfo.RecentMessageCount
							, nTotalMessages = imapFolderInfo.TotalMessageCount
						});
					}
					catch (Exception ex)
					{
						ErrorLog(folder.Name + " request error: " + ex.Message);
					}
				}

				return Utils.RC.eFCNR_OK;
			}
			catch (Exception ex)
			{
				LogException(ex);
				if (ex.Message.IndexOf("folder not found", StringComparison.OrdinalIgnoreCase) != -1)
					return Utils.RC.eFCNR_IMAPMessageAction;

				return Utils.RC.eFCNR_IMAPIssue;
			}
			finally
			{
				if (imapClient != null)
					imapClient.Disconnect();
			}
		}

		#region For display test messages list
		/// <summary>
		/// Every criterion added to searchParams must hold for a message to be listed. The arrival
		/// range is always included, and the sender, subject and body filters are added only when
		/// they are given.
		/// </summary>
		public override Utils.RC GetMessagesList(ITaskProc.IMAP_MessagesList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			dataExchange.messagesList.Clear();

			Imap imapClient = null;
			Utils.RC rc = Utils.RC.eFCNR_IMAPIssue;
			try
			{
				rc = Connect(dataExchange, ref imapClient);
				if (rc != Utils.RC.eFCNR_OK)
					return rc;

				// rc is moved forward before each stage, first here and then to
				// eFCNR_MessageHeaderRetrievingIssue before the fetch. The catch returns rc, so
				// the code names the stage that threw.
				rc = Utils.RC.eFCNR_ListOfMessagesRetrievingIssue;

				List<ImapSearchParameter> sp = new List<ImapSearchParameter>();
				sp.Add(ImapSearchParameter.Arrived(dataExchange.arrivedSince, dataExchange.arrivedBefore));
				List<ImapSearchParameter> searchParams = sp;
				if (dataExchange.bOnlyUnreadMessages)
					searchParams.Add(ImapSearchParameter.Unread);

				if (!String.IsNullOrEmpty(dataExchange.sFromContains))
					searchParams.Add(ImapSearchParameter.From(dataExchange.sFromContains));

				if (!String.IsNullOrEmpty(dataExchange.sSubjectContains))
					searchParams.Add(ImapSearchParameter.Subject(dataExchange.sSubjectContains));

				// Body patterns are combined by nConcatenationMode. eAnd needs every pattern in
				// the body and eOr needs any one. Any other mode adds no body criterion.
				if (dataExchange.saBodyContains != null)
				{
					List<ImapSearchParameter> paramsList = new List<ImapSearchParameter>();
					foreach (string bodyPattern in dataExchange.saBodyContains.saStrings)
						paramsList.Add(ImapSearchParameter.Body(bodyPattern));

					var concatenation_mode = dataExchange.saBodyContains.nConcatenationMode;
					switch (concatenation_mode)
					{
						case ITaskProc.EConcatenationMode.eAnd:
							{
								searchParams.Add(ImapSearchParameter.And(paramsList.ToArray()));
								break;
							}
						case ITaskProc.EConcatenationMode.eOr:
							{
								searchParams.Add(ImapSearchParameter.Or(paramsList.ToArray()));
								break;
							}
					}
				}

				// The combined pattern test is negated. With eAnd, a message is excluded only when
				// it contains all the patterns, so a body holding just one of them is still
				// listed.
				if (dataExchange.saBodyNotContains != null)
				{
					List<ImapSearchParameter> paramsList = new List<ImapSearchParameter>();
					foreach (string bodyPattern in dataExchange.saBodyNotContains.saStrings)
						paramsList.Add(ImapSearchParameter.Body(bodyPattern));

					var concatenation_mode = dataExchange.saBodyNotContains.nConcatenationMode;
					switch (concatenation_mode)
					{
						case ITaskProc.EConcatenationMode.eAnd:
							{
								searchParams.Add(ImapSearchParameter.Not(ImapSearchParameter.And(paramsList.ToArray())));
								break;
							}
						case ITaskProc.EConcatenationMode.eOr:
							{
								// Exclude items with matching body contents
								searchParams.Add(ImapSearchParameter.Not(ImapSearchParameter.Or(paramsList.ToArray())));
								break;
							}
					}
				}

				CMessagesSearchData msd = new CMessagesSearchData();
				msd.parameters = searchParams.ToArray();

				rc = Utils.RC.eFCNR_MessageHeaderRetrievingIssue;
				// A null result is logged, but the method still returns eFCNR_OK with an empty
				// messagesList.
				ImapMessageCollection messages = CIMAP.GetListOfMessages(false, imapClient, msd, dataExchange.sImapStartFolder, out var errMsg);
				if (messages != null)
				{
					// A missing Date or ReceivedDate becomes default(DateTime), so callers must
					// treat 0001-01-01 as "unknown".
					foreach (ImapMessageInfo info in messages)
						dataExchange.messagesList.Add(new ITaskProc.CMessageData {
							sUniqueID = info.UniqueId
							, sSubject = info.Subject
							, bHasAttachment = info.HasAttachment
							, bIsRecent = info.IsRecent
							, bIsSeen = info.IsSeen
							, msgDate = info.Date != null ? info.Date.LocalTime : new DateTime()
							, msgReceivedDate = info.ReceivedDate != null ? info.ReceivedDate.LocalTime : new DateTime()
							, nLength = info.Length
							, sFrom = info.From.ToString()
						});
				}
				else
					ErrorLog(errMsg);

				return Utils.RC.eFCNR_OK;
			}
			catch (Exception ex)
			{
				LogException(ex);
				return rc;
			}
			finally
			{
				if (imapClient != null)
					imapClient.Disconnect();
			}
		}

		#endregion

		/// <summary>
		/// Saves each message named in saMessageUniqueIDs to sOutFolder as a .msg file. One
		/// progress grain is sized to the message count and one page is reported per message, and
		/// cancellation at either point returns eFCNR_TaskCanceled. A message that fails is logged
		/// and the loop moves on to the next one.
		/// </summary>
		public override Utils.RC GetIMAPMessages(ITaskProc.IMAP_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			dataExchange.saOutFilesList.Clear();

			m_cbData = new ITaskProc.CDataCallback();
			m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain(){ pid = ITaskProc.EProcID.GetDocInfo, duration = (decimal)0.1 });
			// The holder spans the whole download, so it is disposed on every return path, early
			// cancellation included.
			using (new CDocumentCallbackHolder(m_Callback, m_cbData))
			{
				if (!StartGrainCallback(m_Callback, m_cbData, dataExchange.saMessageUniqueIDs.Count))
					return Utils.RC.eFCNR_TaskCanceled;

				Imap imapClient = null;

				// As a local function it reads the imapClient variable at call time, so it uses
				// the client that Connect assigns later. It clears Seen only for messages that
				// were unseen when listed, so messages that were already read stay read.
				void IfNecessaryRestoreUnreadStatus(string uid, ITaskProc.CMessageData mdata)
				{
					if (!mdata.bIsSeen)
					{//при перекачивании требуется, чтобы признак непросмотренности восстановился, когда сообщение перекачано.
						imapClient.SetMessageFlags(uid, ImapFlagAction.Remove, ImapMessageFlags.Seen);
					}
				}

				try
				{
					Utils.RC rc = Connect(dataExchange, ref imapClient);
					if (rc != Utils.RC.eFCNR_OK)
						return rc;

				    if (!CIMAP.SelectIMAPFolder(imapClient, dataExchange.sImapStartFolder))
				    {
				        imapClient.Disconnect();
				        return Utils.RC.eFCNR_IMAPMessageAction;
				    }
				    foreach (KeyValuePair<string, ITaskProc.CMessageData> msgIDandData in dataExchange.saMessageUniqueIDs)
				    {
				        if (!StartPageCallback(m_Callback, m_cbData, 1))
				            return Utils.RC.eFCNR_TaskCanceled;


				        string outFilepath = null;
				        try
				        {
				            MailMessage msg = imapClient.GetMailMessage(msgIDandData.Key);
				            if (msg == null)
				            {
				                IfNecessaryRestoreUnreadStatus(msgIDandData.Key, msgIDandData.Value);
				                WarningLog("\"" + msgIDandData.Value.sSubject + "\": Imap server return empty message");
				                continue;
				            }

				            // The optional filter gets the subject and the plain-text body,
				            // falling back to HTML when the text is empty. Only an explicit false
				            // skips the message. A null delegate yields null, which is not false,
				            // so the message is kept.
				            if (dataExchange.CheckMailBody?.Invoke(msg.Subject, String.IsNullOrEmpty(msg.BodyText) ? msg.BodyHtml : msg.BodyText) == false)
				            {
				                IfNecessaryRestoreUnreadStatus(msgIDandData.Key, msgIDandData.Value);
				                continue;
				            }

				            // This runs before the file name is made and the file saved, so the
				            // unread flag is restored even if the save fails later.
				            if (dataExchange.bKeepMessageUnread)
				            {
				                IfNecessaryRestoreUnreadStatus(msgIDandData.Key, msgIDandData.Value);
				            }

				            // The file name comes from the sanitized subject. The overwrite mode,
				            // the extension and the target folder come from the path generator
				            // info below.
				            string sOutFile = Utils.FSExtensions.MakeSafeFilename(msg.Subject);

				            PathGeneratorInfo outFilepath_gen_info = new PathGeneratorInfo(
				                            dataExchange.nOverwriteExistingFile
				                            , sOutFile
				                            , ".msg"
				                            , 0
				                            , dataExchange.sOutFolder
				                            , 0
				                            , string.Empty
				                            , string.Empty
				                 );
				            // mw receives the subject-based name before path generation, and a
				            // clone of it is stored with each result entry.
				            dataExchange.mw.srcFilepath = sOutFile;

				            // When GenerateFilePath returns false, nothing is written. The message
				            // is still recorded with length 0 and a default date, so the caller
				            // can see it was not saved.
				            if (!Common.GenerateFilePath(outFilepath_gen_info, m_logFilepath, dataExchange.mw, ref outFilepath, 218))
				            {
				                dataExchange.saOutFilesList.Add(new ITaskProc.CMessageFileData(
				                    outFilepath, 0
				                    , new DateTime(), dataExchange.mw.Clone()));
				                continue;
				            }

				            // After the save, the entry records the real file length, the save
				            // time, the received date and the message UID.
				            msg.Save(outFilepath, MailFormat.OutlookMsg);
				            dataExchange.saOutFilesList.Add(new ITaskProc.CMessageFileData(
				                outFilepath
				                , FileTools.GetFileLength(outFilepath)
				                , DateTime.Now.ToLocalTime()
				                , dataExchange.mw.Clone()
				                , 0
				                , msg.ReceivedDate == null ? new DateTime() : msg.ReceivedDate.LocalTime
				                , msgIDandData.Key));
				        }
				        catch (Exception ex)
				        {
				            // outFilepath stays null until GenerateFilePath fills it, so a failure
				            // before that point is reported as "unable to receive" and not as a
				            // write failure.
				            WarningLog(outFilepath != null ? "\"" + msgIDandData.Value.sSubject + "\": write to \"" + outFilepath + "\" failed"
				                                            : "\"" + msgIDandData.Value.sSubject + "\": unable to receive");
				            LogException(ex);
				        }
				    }
					return Utils.RC.eFCNR_OK;
				}
				catch (Exception ex)
				{
					LogException(ex);
					return Utils.RC.eFCNR_IMAPIssue;
				}
				finally
				{
					if (imapClient != null)
						imapClient.Disconnect();
				}
			}
		}

		/// <summary>
		/// Applies each message's actions in order. The first message that throws stops the whole
		/// loop with eFCNR_IMAPIssues_SMTPSuccess. rc becomes eFCNR_OK after each message that
		/// succeeds, and an empty msgsActions list keeps the eFCNR_OK returned by Connect. Purge in
		/// finally expunges the messages marked deleted.
		/// </summary>
		public override Utils.RC DoIMAPMessageActions(ITaskProc.IMAP_MessagesActions_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
		{
			LogMethodEntry();
			Imap imapClient = null;
			Utils.RC rc = Utils.RC.eFCNR_IMAPMessageAction;
			try
			{
				rc = Connect(dataExchange, ref imapClient);
				if (rc != Utils.RC.eFCNR_OK)
					return rc;

				if (!CIMAP.SelectIMAPFolder(imapClient, dataExchange.sImapStartFolder))
				{
					imapClient.Disconnect();
					// Setting imapClient to null keeps finally from purging or disconnecting a
					// second time.
					imapClient = null;
					return Utils.RC.eFCNR_IMAPMessageAction;
				}

				foreach (ITaskProc.CMessageAction messageAction in dataExchange.msgsActions)
				{
					try
					{
						foreach (KeyValuePair<ITaskProc.EMessageAction, string> pair in messageAction.acts)
						{
							switch (pair.Key)
							{
								case ITaskProc.EMessageAction.eMarkAsRead:
									// Replace leaves Seen as the message's only flag and drops the
									// others. eMarkAsUnread uses Remove, which clears Seen alone.
									imapClient.SetMessageFlags(messageAction.sUniqueID, ImapFlagAction.Replace, ImapMessageFlags.Seen);
									break;
								case ITaskProc.EMessageAction.eMarkAsUnread:
									imapClient.SetMessageFlags(messageAction.sUniqueID, ImapFlagAction.Remove, ImapMessageFlags.Seen);
									break;
								case ITaskProc.EMessageAction.eRemove:
									imapClient.DeleteMessage(messageAction.sUniqueID);
									break;
								// A move is a copy into the folder named by pair.Value followed by
								// a delete. The original is only marked deleted until Purge runs
								// in finally.
								case ITaskProc.EMessageAction.eMoveToServersFolder:
									imapClient.CopyMessage(messageAction.sUniqueID, pair.Value);
									imapClient.DeleteMessage(messageAction.sUniqueID);
									break;
							}
						}
					}
					catch (Exception ex)
					{
						WarningLog("Unable to process message with ID = " + messageAction.sUniqueID);
						LogException(ex);
						rc = Utils.RC.eFCNR_IMAPIssues_SMTPSuccess;
						// break ends the outer loop as well, so the remaining messages get no
						// actions at all.
						break;
					}

					rc = Utils.RC.eFCNR_OK;
				}
			}
			catch (Exception ex)
			{
				LogException(ex);
				rc = Utils.RC.eFCNR_IMAPIssue;
			}
			finally
			{
				if (imapClient != null)
				{
					imapClient.Purge();
					imapClient.Disconnect();
				}
			}

			return rc;
		}

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
		{
		    return Utils.RC.eFCNR_InternalIssue;
		}
	}
}
