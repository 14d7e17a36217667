/*
 * Starts, checks and shuts down Word through COM automation, and opens Word documents with
 * password and repair retries. All calls share m_COMSrv, the one late-bound Word instance, and
 * Dispose restores the thread culture kept in m_oldCI before it closes documents and quits Word.
 * The registry methods change per-user Word options for a given Office version so that Word
 * neither asks before importing PDFs nor blocks older file formats. Both open methods try an empty
 * password first and then each password of the set, stopping at the first document that opens.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    internal partial class WordHelper : CPrintingBase
    {
        private const string m_sCOMServerID = "Word.Application";

        private dynamic m_COMSrv;
        private System.Globalization.CultureInfo m_oldCI;

        public WordHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            base.InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        #region CPrintingBase Members

        /// <summary>
        /// Each stage has its own try, so a failure while restoring the culture does not stop Word
        /// from being closed.
        /// </summary>
        public override void Dispose()
        {
            try
            {
                // restore
                if (m_oldCI != null)
                    Thread.CurrentThread.CurrentCulture = m_oldCI;
            }
            catch (Exception e)
            {
                LogException(e);
            }

            if (m_COMSrv == null)
                return;

            try
            {
                // Close all open documents without saving (0 = wdDoNotSaveChanges)
                dynamic documents = m_COMSrv.Documents;
                if (COMHelper.ValidateObject(documents))
                {
                    if (documents.Count > 0)
                        documents.Close(0);
                    // The Documents wrapper is released and finalizers are run before Quit, so no
                    // managed reference to it is left when the server is released.
                    Marshal.FinalReleaseComObject(documents);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                m_COMSrv.Quit(0);
                COMHelper.ReleaseCOMServer(ref m_COMSrv);
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        #endregion

        private bool Ping(dynamic appServer)
        {
            if (appServer == null)
                return false;

            try
            {
                // Any property read is a COM call; a dead server throws here.
                dynamic oVisible = appServer.Visible;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }

            return true;
        }

        /// <summary>Major version of the application: "16.0" gives 16.</summary>
        private int GetAppVersionInternal(dynamic appServer)
        {
            // A null server gives -1. A version with no separator such as "14" is converted whole,
            // and "15,0" gives 15; text that is not a number throws.
            if (appServer == null)
                return -1;

            string sVersion = appServer.Version;
            int nPos = sVersion.IndexOfAny(new char[] { ',', '.' });
            return Convert.ToInt32(nPos < 0 ? sVersion : sVersion.Substring(0, nPos));
        }

        /// <summary>
        /// Turns off the message Word (2013 and later) shows before it converts a PDF into an
        /// editable document.
        /// </summary>
        private bool RemovePdfImportWarning(int nVersion)
        {
            try
            {
                // CreateSubKey opens the key or creates it; version 16 gives the path under
                // Office\16.0\Word\Options.
                using (Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("Software\\Microsoft\\Office\\" + nVersion + ".0\\Word\\Options"))
                {
                    if (regKey == null)
                        return false;
                    regKey.SetValue("DisableConvertPdfWarning", 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            return true;
        }

        public bool UnblockWordFilesProcessing(Version appVer)
        {
            // Major and Minor build the Office key, so version 16.0 gives "16.0". A missing
            // Security key gives false instead of being created, and registry errors are not
            // caught here.
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + appVer.Major + "." + appVer.Minor + "\\Word\\Security", true);
            if (regKey == null)
                return false;

            Microsoft.Win32.RegistryKey blockKey = regKey.CreateSubKey("FileBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (blockKey == null)
                return false;

            // A value of 0 stops Word blocking these older formats from opening.
            blockKey.SetValue("Word2Files", 0);
            blockKey.SetValue("Word60Files", 0);
            blockKey.SetValue("Word95Files", 0);
            blockKey.SetValue("Word97Files", 0);
            blockKey.SetValue("Word2000Files", 0);
            blockKey.SetValue("Word2003Files", 0);
            blockKey.SetValue("Word2007Files", 0);
            blockKey.SetValue("RtfFiles", 0);
            blockKey.SetValue("HtmlFiles", 0);
            blockKey.SetValue("XmlFiles", 0);
            blockKey.SetValue("OpenDocumentTextFiles", 0);

            return true;
        }

        /// <summary>
        /// Opens the document, first without a password and then with each password of the set
        /// (an OpenFileFunc). A document none of them opens gives E_PasswordProtected.
        /// </summary>
        private RC OpenEncriptedFile(string sFile, HashSet<string> saPassword, ref object wordDoc, int nEncoding, bool bReadOnly)
        {
            // The empty password comes first, so an unprotected document opens on the first try. A
            // set that also holds "" makes a second empty-password attempt.
            var passwords = new List<string> { "" };
            if (saPassword != null)
                passwords.AddRange(saPassword);

            // The list always has at least one entry, so this starting value is always
            // overwritten.
            RC rc = RC.eCOMException;
            foreach (string sPassword in passwords)
            {
                rc = OpenEncriptedFileHelper(sFile, sPassword, ref wordDoc, nEncoding, bReadOnly);
                if (rc == RC.eOk)
                    return rc;
            }
            // WordException2ERetCode gives eCOMException_0x8001010a for Word's "password is
            // incorrect" errors.
            return rc == RC.eCOMException_0x8001010a ? RC.E_PasswordProtected : rc;
        }

        /// <summary>
        /// As OpenEncriptedFile, with Word's repair of damaged documents (OpenAndRepair).
        /// </summary>
        private RC OpenRepairEncriptedFile(string sFile, HashSet<string> saPassword, ref object wordDoc, int nEncoding, bool bReadOnly)
        {
            var passwords = new List<string> { "" };
            if (saPassword != null)
                passwords.AddRange(saPassword);

            RC rc = RC.eCOMException;
            foreach (string sPassword in passwords)
            {
                try
                {
                    // An encoding of -1 means that no Encoding argument is passed at all.
                    if (nEncoding != -1)
                        wordDoc = m_COMSrv.Documents.Open(FileName: sFile, ReadOnly: bReadOnly, PasswordDocument: sPassword, Encoding: nEncoding, OpenAndRepair: true);
                    else
                        wordDoc = m_COMSrv.Documents.Open(FileName: sFile, ReadOnly: bReadOnly, PasswordDocument: sPassword, OpenAndRepair: true);
                    // An Open call that returns without a usable document counts as a failure and
                    // moves on to the next password.
                    rc = COMHelper.ValidateObject(wordDoc) ? RC.eOk : RC.eCOMException;
                }
                catch (Exception e)
                {
                    LogException(e, sFile);
                    rc = WordException2ERetCode(e);
                }
                if (rc == RC.eOk)
                    return rc;
            }
            return rc == RC.eCOMException_0x8001010a ? RC.E_PasswordProtected : rc;
        }
    }
}
