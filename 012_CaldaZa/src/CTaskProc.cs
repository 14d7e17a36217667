/*
 * Acts as a front for a helper object. Init creates one DIHelper and Release disposes it. Every
 * public operation first returns er_NotInitialized when no helper exists, then er_BadArgument when
 * the exchange object is null, and a few also return er_NoMacros when its mw member is null.
 * Otherwise it passes the exchange by ref, together with the shared LoadingSettings object, to the
 * DIHelper method of the same name and returns that method's RC unchanged. The expected order is
 * construct, Init, any number of operations, then Release; after Release every operation reports
 * er_NotInitialized until Init runs again.
 */
using System;

namespace CaldaZa
{
    ///<summary>
    /// TaskProcessor
    ///</summary>
    public class CTaskProc : ITaskProc
    {
        /// <summary>
        /// Holds the most recently constructed instance, because each constructor overwrites it.
        /// Release does not clear it, so it can still point to an instance whose helper has been
        /// disposed.
        /// </summary>
        internal static CTaskProc taskProc;
        /// <summary>
        /// Delegate slot that takes a string and a MacrosWrapper and returns a string. It is a
        /// public field assigned from outside, and none of the methods below invoke it.
        /// </summary>
        public Func<string, Utils.MacrosWrapper, string> ExpandMacro;
        /// <summary>
        /// Delegate slot that takes a MacrosWrapper, a string and a list of strings and returns a
        /// bool. It is a public field assigned from outside this class.
        /// </summary>
        public Func<Utils.MacrosWrapper, string, System.Collections.Generic.List<string>, bool> TryFillMacrosFromFile;
        /// <summary>
        /// Created once per instance and handed to every DIHelper call, so any change to its
        /// members affects all later operations. Because the setter is public, the object can be
        /// replaced; no method here checks it for null before forwarding it.
        /// </summary>
        public ITaskProc.CLoadingSettings LoadingSettings { get; set; } = new ITaskProc.CLoadingSettings();
        /// <summary>
        /// A null value means "not initialized". Every operation tests it first, so it is the
        /// single switch between working and er_NotInitialized.
        /// </summary>
        public DIHelper m_DIHelper;

        ///<summary>
        /// CTaskProc
        ///</summary>
        public CTaskProc()
        {
            // Registers this instance in the static field. Creating a second CTaskProc silently
            // replaces the first in that field.
            taskProc = this;
        }

        ///<summary>
        /// Init
        ///</summary>
        public void Init(ITaskProc.CGlobalSettings gs = null)
        {
            // Creates the helper only when none exists, so a repeated Init keeps the existing
            // helper and ignores a different gs. To apply new global settings, call Release first.
            // A null gs, the default, is passed through to DIHelper unchanged.
            if (m_DIHelper == null)
            {
                m_DIHelper = new DIHelper(gs);
            }
        }

        ///<summary>
        /// Release
        ///</summary>
        public void Release()
        {
            if (m_DIHelper != null)
            {
                // Disposes the helper and then clears the field. Clearing it makes later
                // operations return er_NotInitialized, and it turns a second Release into a no-op
                // instead of a second Dispose.
                m_DIHelper.Dispose();
                m_DIHelper = null;
            }
        }
        ///<summary>
        /// GetDocInfo
        ///</summary>
        public Utils.RC GetDocInfo(ref ITaskProc.GetInfo_DataExchange dataExchange)
        {
            // The initialization check comes before the argument check. A null exchange on an
            // uninitialized processor therefore yields er_NotInitialized, not er_BadArgument.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Passing by ref lets DIHelper replace the caller's exchange object as well as fill
            // it. The caller should read results from its own variable after the call.
            return m_DIHelper.GetDocInfo(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// GetFileInfo
        ///</summary>
        public Utils.RC GetFileInfo(ref ITaskProc.GetInfo_DataExchange dataExchange)
        {
            // Same guard order as GetDocInfo; only the DIHelper target differs.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetFileInfo(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// ConvertFile
        ///</summary>
        public Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // The macros wrapper is required here. A missing mw returns er_NoMacros only after
            // both earlier checks pass, so an uninitialized call with a null mw still reports
            // er_NotInitialized.
            if (dataExchange.mw == null)
            {
                return Utils.RC.er_NoMacros;
            }

            return m_DIHelper.ConvertFile(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// Extract embedded files
        ///</summary>
        public Utils.RC ExtractEmbeddedFiles(ref ITaskProc.Extract_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // No mw check is made for extraction. Whatever the exchange holds goes to DIHelper as
            // is.
            return m_DIHelper.ExtractEmbeddedFiles(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// GetHelperInfo
        ///</summary>
        public Utils.RC GetHelperInfo(ITaskProc.EHelperID id, ref ITaskProc.CHelperInfo dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // The id is forwarded without validation; only the exchange object is null-checked.
            return m_DIHelper.GetHelperInfo(id, ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// OCRFile
        /// </summary>
        public Utils.RC OCRFile(ref ITaskProc.OCR_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // As in ConvertFile, OCR also returns er_NoMacros when mw is null.
            if (dataExchange.mw == null)
            {
                return Utils.RC.er_NoMacros;
            }

            return m_DIHelper.OCRFile(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Print
        /// </summary>
        public Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange)
        {
            if (dataExchange != null)
            {
                // The flag is cleared before any check, so the caller sees false even when the
                // call then fails with er_NotInitialized or er_NoMacros. Only DIHelper.PrintFile,
                // once reached, can set it again.
                dataExchange.bCanTryAnotherHelper = false;
            }

            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            if (dataExchange.mw == null)
            {
                return Utils.RC.er_NoMacros;
            }

            // Reached only when the helper exists, the exchange is non-null and mw is set.
            return m_DIHelper.PrintFile(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// Combine list of files
        ///</summary>
        public Utils.RC CombineFilesList (ref ITaskProc.Combine_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            if (dataExchange.mw == null)
            {
                return Utils.RC.er_NoMacros;
            }

            // Combining also requires mw. The list itself is not checked here, so an empty list is
            // left for DIHelper to handle.
            return m_DIHelper.CombineFilesList(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// Collage list of files
        ///</summary>
        public Utils.RC CollageFilesList (ref ITaskProc.Collage_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Unlike CombineFilesList, collage makes no mw check.
            return m_DIHelper.CollageFilesList(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// GetFilesList
        ///</summary>
        public Utils.RC GetFilesList (ref ITaskProc.GetList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Only the helper and the exchange object are checked; the list contents are left to
            // DIHelper.
            return m_DIHelper.GetFilesList (ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Print Files
        /// </summary>
        public Utils.RC PrintFiles (ref ITaskProc.PrintList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Overload chosen by the compile-time type of the exchange; this one takes
            // PrintList_DataExchange and makes no mw check.
            return m_DIHelper.PrintFiles (ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// Printfiles with combining
        ///</summary>
        public Utils.RC PrintFiles (ref ITaskProc.CombineAndPrintList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Second PrintFiles overload, chosen when the argument is a
            // CombineAndPrintList_DataExchange; it follows the same two guards.
            return m_DIHelper.PrintFiles (ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// Check IMAP connection
        ///</summary>
        public Utils.RC CheckIMAPConnection(ref ITaskProc.IMAP_CheckConnection_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            // Connection details inside the exchange are not inspected here; DIHelper validates
            // them and reports through the returned RC.
            return m_DIHelper.CheckIMAPConnection(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Fetches the IMAP folder list through DIHelper after the standard two guards.
        /// </summary>
        public Utils.RC GetIMAPFoldersList(ref ITaskProc.IMAP_FoldersList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetIMAPFoldersList(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Fetches the IMAP message list through DIHelper after the standard two guards.
        /// </summary>
        public Utils.RC GetIMAPMessagesList(ref ITaskProc.IMAP_MessagesList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetIMAPMessagesList(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Retrieves IMAP messages through DIHelper after the standard two guards.
        /// </summary>
        public Utils.RC GetIMAPMessages(ref ITaskProc.IMAP_Messages_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetIMAPMessages(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Applies message actions on the IMAP side through DIHelper. The actions themselves are
        /// not validated here.
        /// </summary>
        public Utils.RC DoIMAPMessageActions(ref ITaskProc.IMAP_MessagesActions_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.DoIMAPMessageActions(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// SignFile (PDF)
        /// </summary>
        public Utils.RC SignFile(ref ITaskProc.PDFSign_DataExchange dataExchange)
        {
            // This SignFile overload takes the PDF-specific exchange type; overload resolution
            // uses the compile-time argument type.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.SignFile(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// SignFileAny
        /// </summary>
        public Utils.RC SignFile(ref ITaskProc.Sign_DataExchange dataExchange)
        {
            // This SignFile overload takes the general Sign_DataExchange. Both overloads use
            // identical guards and call a DIHelper method of the same name.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.SignFile(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// GetDocToBePrintedInfo
        ///</summary>
        public Utils.RC GetDocToBePrintedInfo(ref ITaskProc.GetToBePrintedInfo_DataExchange dataExchange)
        {
            // Returns er_NotInitialized or er_BadArgument before asking DIHelper for the
            // to-be-printed info.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetDocToBePrintedInfo(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Requests the POP3 message info list through DIHelper after the standard two guards.
        /// </summary>
        public Utils.RC GetPOP3MessageInfoList(ref ITaskProc.POP3_MessageInfoList_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetPOP3MessageInfoList(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Checks POP3 mailbox settings through DIHelper; the result comes back in the RC and the
        /// exchange.
        /// </summary>
        public Utils.RC CheckPOP3MailBoxSettings(ref ITaskProc.POP3_CheckMailBoxSettings_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.CheckPOP3MailBoxSettings(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Retrieves POP3 messages through DIHelper after the standard two guards.
        /// </summary>
        public Utils.RC GetPOP3Messages(ref ITaskProc.POP3_Messages_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetPOP3Messages(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Deletes POP3 messages through DIHelper. No selection is checked here, so what gets
        /// deleted depends entirely on the exchange contents.
        /// </summary>
        public Utils.RC DeletePOP3Messages(ref ITaskProc.POP3_MessagesDelete_DataExchange dataExchange)
        {
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.DeletePOP3Messages(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Get FTP items names
        /// </summary>
        public Utils.RC GetFTPItemsList(ref ITaskProc.FTP_ItemsList_DataExchange dataExchange)
        {
            // Requests the FTP item names through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetFTPItemsList(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Get FTP itemss
        /// </summary>
        public Utils.RC GetFTPItems(ref ITaskProc.FTP_Items_DataExchange dataExchange)
        {
            // Retrieves FTP items through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetFTPItems(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Get SFTP items names
        /// </summary>
        public Utils.RC GetSFTPItemsList(ref ITaskProc.SFTP_ItemsList_DataExchange dataExchange)
        {
            // The SFTP variant mirrors GetFTPItemsList, but with its own exchange type and
            // DIHelper method.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetSFTPItemsList(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Get SFTP itemss
        /// </summary>
        public Utils.RC GetSFTPItems(ref ITaskProc.SFTP_Items_DataExchange dataExchange)
        {
            // The SFTP variant mirrors GetFTPItems, but with its own exchange type and DIHelper
            // method.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetSFTPItems(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Upload Items files
        /// </summary>
        public Utils.RC UploadFTPItems(ref ITaskProc.FTP_UploadItems_DataExchange dataExchange)
        {
            // Uploads FTP items through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.UploadFTPItems(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Upload Items files
        /// </summary>
        public Utils.RC UploadSFTPItems(ref ITaskProc.SFTP_UploadItems_DataExchange dataExchange)
        {
            // Uploads SFTP items through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.UploadSFTPItems(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// SendSMTPMessages
        ///</summary>
        public Utils.RC SendSMTPMessages(ref ITaskProc.SMTP_SendMessages_DataExchange dataExchange)
        {
            // Sends SMTP messages through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.SendSMTPMessages(ref dataExchange, LoadingSettings);
        }
        ///<summary>
        /// CheckSMTPConnection
        ///</summary>
        public Utils.RC CheckSMTPConnection(ref ITaskProc.SMTP_SendMessages_DataExchange dataExchange)
        {
            // Uses the same SMTP_SendMessages_DataExchange type as SendSMTPMessages but calls
            // DIHelper.CheckSMTPConnection, so one populated exchange can serve both calls.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.CheckSMTPConnection(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Upload HTTP files
        /// </summary>
        public Utils.RC UploadHTTPItems(ref ITaskProc.HTTP_Upload_DataExchange dataExchange)
        {
            // Uploads HTTP items through DIHelper after the standard two guards.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.UploadHTTPItems(ref dataExchange, LoadingSettings);
        }
        /// <summary>
        /// Get print profiles list
        /// </summary>
        public Utils.RC GetPrintProfilesList(ref ITaskProc.PrintProfilesList_DataExchange dataExchange)
        {
            // Lists print profiles through DIHelper after the same two guards; no mw check is
            // made.
            if (m_DIHelper == null)
            {
                return Utils.RC.er_NotInitialized;
            }

            if (dataExchange == null)
            {
                return Utils.RC.er_BadArgument;
            }

            return m_DIHelper.GetPrintProfilesList(ref dataExchange, LoadingSettings);
        }
    }
}
