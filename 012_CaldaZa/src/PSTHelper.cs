/*
 * Lists and extracts the items of a PST or OST mailbox file as separate files, using the
 * Independentsoft.Pst library. The two public entry points, GetEmbeddedFilesList and
 * ExtractEmbeddedFiles, both go through ProcessFile, which sets up progress-callback state, opens
 * the PstFile and passes it to a worker. Each worker maps every folder id to a backslash-separated
 * relative path and gives each item a path made from that folder path, its subject and an
 * extension chosen by its message class. A case-insensitive count of earlier identical paths tells
 * same-named items apart. On extraction, contacts are written as vCard text, appointments as
 * iCalendar text, and any other item is saved by the library.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using Independentsoft.Pst;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Holds a folder's display name and its relative output path, which is built from the path of
    /// its parent folder.
    /// </summary>
    internal class CPSTFolderInfo
    {
        public string m_sDisplayName;
        /// <summary>
        /// Path relative to the output root, such as "Root\Inbox", with each segment already
        /// cleaned by GetFolderPathSegment.
        /// </summary>
        public string m_sPath;

        public
            CPSTFolderInfo(string sName, string sPath)
        {
            m_sDisplayName = sName;
            m_sPath = sPath;
        }
    }

    internal class PSTHelper : CHelperCallbackBase
    {
        #region Construction
        /// <summary>
        /// Registers the helper under its runtime type name and keeps the global callback that
        /// ProcessFile and the workers use to report progress.
        /// </summary>
        public
            PSTHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
            m_Callback = gs.Callback;
        }
        /// <summary>
        /// Holds nothing to release here, because ProcessFile disposes each PstFile it opens.
        /// </summary>
        public override void Dispose()
        {
            //Dispose all other objects here
        }
        #endregion

        /// <summary>
        /// Builds the item's file name from its subject, using "NoSubject" when the subject is
        /// empty. The extension depends on an exact match of the message class: "IPM.Contact" gives
        /// ".vcf", "IPM.Appointment" gives ".ics", and every other class, including a null one or a
        /// subclass such as "IPM.Contact.X", gives ".msg".
        /// </summary>
        private string GetFileName(Item itm)
        {
            string sFileName = null;
            string sFileExt = null;

            if (itm.Subject.IsNullOrEmpty())
            {
                sFileName = "NoSubject";
            }
            else
            {
                sFileName = FileTools.ClearFileName(itm.Subject);
            }

            switch (itm.MessageClass ?? "")
            {
                case "IPM.Contact":
                    sFileExt = ".vcf";
                    break;
                case "IPM.Appointment":
                    sFileExt = ".ics";
                    break;
                default:
                    sFileExt = ".msg";
                    break;
            }

            return sFileName + sFileExt;
        }

        /// <summary>
        /// Splits fileName into its name and extension, then joins the name to the folder path.
        /// Only the folder-and-name part is capped at 244 characters, so the extension always
        /// survives. For example, a 240-character folder path plus "\Report" is 247 characters,
        /// which is cut to 244 before ".msg" is added, giving 248; the cut can fall inside the
        /// folder part.
        /// </summary>
        private string GetFilePath(string fileName, string parentFolder)
        {
            var name = FileTools.GetFileName(fileName);
            var ext = FileTools.GetFileExt(fileName);

            var path = parentFolder + "\\" + name;

            if (path.Length > 256 - 12)
                path = path.Substring(0, 256 - 12);

            return path + ext;
        }

        /// <summary>
        /// Returns null or empty names unchanged, and otherwise cleans them with
        /// FileTools.ClearFileName.
        /// </summary>
        private string GetFolderPathSegment(string displayName)
        {
            if (displayName.IsNullOrEmpty())
                return displayName;

            var name = FileTools.ClearFileName(displayName);
            // A cleaned name made only of dots and spaces, such as "..", would be a relative-path
            // segment or an invalid one. Its dots are replaced, so ".." becomes "__".
            if (!name.IsNullOrEmpty() && name.Trim('.', ' ').Length == 0)
                name = name.Replace('.', '_');

            return name;
        }

        /// <summary>
        /// Seeds the map with the root folder, then adds each listed folder by appending its
        /// segment to its parent's path. Each folder's parent must be the root or appear earlier in
        /// the list; otherwise the parent lookup throws KeyNotFoundException.
        /// </summary>
        private Dictionary<long, CPSTFolderInfo> GetParentFoldersDict(PstFile pst, System.Collections.Generic.IList<Folder> folders)
        {
            var dict = new Dictionary<long, CPSTFolderInfo>();
            dict.Add(pst.Root.Id, new CPSTFolderInfo(pst.Root.DisplayName, GetFolderPathSegment(pst.Root.DisplayName)));

            var dictRet = dict;
            foreach (var f in folders)
            {
                var displayName = f.DisplayName;
                var sPath = dictRet[f.ParentId].m_sPath + @"\" + GetFolderPathSegment(displayName);
                dictRet.Add(f.Id, new CPSTFolderInfo(displayName, sPath));
            }

            return dictRet;
        }

        /// <summary>
        /// Counts the entries equal to str, ignoring case, and returns -1 for a null list or an
        /// empty string. Callers count before adding the new path, so the first "Inbox\A.msg" gets
        /// 0 and a later "inbox\a.msg" gets 1.
        /// </summary>
        private int GetDuplicatesCount(List<string> lst, string str)
        {
            if (lst == null || string.IsNullOrEmpty(str))
                return -1;

            var c = 0;
            foreach (var s in lst)
            {
                if (string.Compare(s, str, true) == 0)
                    c++;
            }

            return c;
        }

        /// <summary>
        /// Fills the list with one entry per item: its path, size, times, a clone of the shared mw
        /// value and its duplicate index. The list is cleared first, and entries added before an
        /// exception stay in it even though the method returns AT_PROCESSING_ERROR.
        /// </summary>
        private RC GetEmbeddedFilesListInternal(PstFile pst, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();

            dataExchange.saEmbeddedFilesList.Clear();
            try
            {
                var firstLevelFolders = pst.Root.GetFolders(true);
                var folders = GetParentFoldersDict(pst, firstLevelFolders);
                var paths = new List<string>();

                // Declares one progress step per folder. Each folder then opens its page, and a
                // false return from either callback stops the work with AT_CANCELLED.
                if (!StartGrainCallback(m_Callback, m_cbData, firstLevelFolders.Count))
                    return RC.AT_CANCELLED;

                foreach (var f in firstLevelFolders)
                {
                    if (!StartPageCallback(m_Callback, m_cbData, 1))
                        return RC.AT_CANCELLED;

                    foreach (var itm in f.GetItems())
                    {
                        // Looks up the folder by the item's ParentId; an id missing from the map
                        // throws and ends the whole listing.
                        var parentFolder = folders[itm.ParentId];

                        var name = GetFileName(itm);
                        var path = GetFilePath(name, parentFolder.m_sPath);

                        InfoLog(path);

                        // The duplicate index is taken before the path joins the list, which keeps
                        // the numbering that ExtractEmbeddedFilesInternal later matches against
                        // nFileDuplicateNo.
                        dataExchange.saEmbeddedFilesList.Add(new ITaskProc.CFileData(path, itm.Size, itm.LastModificationTime, dataExchange.mw.Clone(), 0, itm.MessageDeliveryTime, GetDuplicatesCount(paths, path)));

                        paths.Add(path);
                    }
                }

                return RC.S_OK;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
            }
            return RC.AT_PROCESSING_ERROR;
        }

        /// <summary>
        /// Appends "name+value" plus CRLF to the card passed by reference. It skips empty arguments
        /// and values made only of ";" separators and encoded "=0D=0A" breaks, so an address whose
        /// parts are all empty, which arrives as ";;", adds no line.
        /// </summary>
        private void AddLineToVCard(string sItemName, string sValue, ref string sVCard)
        {
            if (sItemName.IsNullOrEmpty() || sValue.IsNullOrEmpty() || sVCard.IsNullOrEmpty())
                return;

            if (sValue.Replace(";", "").Replace("=0D=0A", "").IsEmpty())
                return;

            sVCard += sItemName + sValue + "\r\n";
        }

        /// <summary>
        /// Builds vCard 2.1 text line by line and writes it as UTF-8. Any exception is logged and
        /// reported as false, which ExtractFile turns into a null result.
        /// </summary>
        private bool SaveAsVCF(Contact oContact, string sFilePath)
        {
            try
            {
                var sVCard = "BEGIN:VCARD\r\n";
                sVCard += "VERSION:2.1\r\n";

                AddLineToVCard("FN:", oContact.GivenName, ref sVCard);

                // Address parts are joined with ";" and their CRLF breaks are written as "=0D=0A",
                // so every address stays on one vCard line.
                AddLineToVCard("ADR;HOME:", (oContact.HomeAddress ?? "").Replace("\r\n", "=0D=0A") + ";" + (oContact.HomeAddressCity ?? "").Replace("\r\n", "=0D=0A") + ";" + (oContact.HomeAddressCountry ?? "").Replace("\r\n", "=0D=0A"), ref sVCard);
                AddLineToVCard("ADR;WORK:", (oContact.BusinessAddress ?? "").Replace("\r\n", "=0D=0A") + ";" + (oContact.BusinessAddressCity ?? "").Replace("\r\n", "=0D=0A") + ";" + (oContact.BusinessAddressCountry ?? "").Replace("\r\n", "=0D=0A"), ref sVCard);
                AddLineToVCard("EMAIL;PREF:", oContact.Email1Address, ref sVCard);
                AddLineToVCard("EMAIL:", oContact.Email2Address, ref sVCard);
                // Joining two null names still gives ";", which AddLineToVCard drops as empty.
                AddLineToVCard("ORG:", oContact.CompanyName + ";" + oContact.DepartmentName, ref sVCard);
                AddLineToVCard("TEL;CELL;VOICE:", oContact.CellularPhone, ref sVCard);
                AddLineToVCard("TEL;HOME;FAX:", oContact.HomeFax, ref sVCard);
                AddLineToVCard("TEL;HOME;VOICE:", oContact.HomePhone, ref sVCard);
                AddLineToVCard("TEL;WORK;FAX:", oContact.BusinessFax, ref sVCard);
                AddLineToVCard("TEL;WORK;VOICE:", oContact.BusinessPhone, ref sVCard);
                AddLineToVCard("TITLE:", oContact.Title, ref sVCard);
                AddLineToVCard("URL;HOME:", oContact.PersonalHomePage, ref sVCard);
                AddLineToVCard("URL;WORK:", oContact.BusinessHomePage, ref sVCard);
                // All line endings (CRLF, lone CR and lone LF) are first normalised to LF and then
                // encoded as "=0D=0A", so each break becomes exactly one marker.
                AddLineToVCard("NOTE:", (oContact.Body ?? "").Replace("\r\n", "\n").Replace("\r", "\n").Replace("\n", "=0D=0A"), ref sVCard);

                // The birthday is written as "yyyyMMdd"; an unset birthday (default DateTime)
                // leaves the BDAY line out.
                string sBDay = oContact.Birthday.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                DateTime dt;
                if (oContact.Birthday != default(DateTime) && DateTime.TryParseExact(sBDay, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dt))
                    AddLineToVCard("BDAY:", sBDay, ref sVCard);

                sVCard += "End:VCARD\r\n";

                Utils.LongFile.WriteAllText(sFilePath, sVCard, Encoding.UTF8);

                return true;
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            return false;
        }

        /// <summary>
        /// Appends a date-time property and leaves it out entirely when the time is the default
        /// DateTime, meaning unset.
        /// </summary>
        private void AddDateTimeLineToCalendar(string sSignature, string strTZ, DateTime srcTime, ref string sVCal)
        {
            if (srcTime == default(DateTime))
                return;

            // Without a time zone, the time is written in the compact "yyyyMMddTHHmmss" form
            // with no TZID parameter.
            if (strTZ.IsNullOrEmpty())
                sVCal += sSignature + ":" + srcTime.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "\r\n";
            else
                sVCal += sSignature + ";TZID=\"" + strTZ + "\":" + srcTime.ToString("yyyyMMddTHHmmss", CultureInfo.InvariantCulture) + "\r\n";
        }

        /// <summary>
        /// Builds a single-event iCalendar document and writes it as UTF-8, returning false for a
        /// null appointment or a failed write. The start and end lines are built before the try
        /// block, so an exception there goes to ExtractFile's handler rather than this one.
        /// </summary>
        private bool SaveAsICS(Appointment oCalendar, string sFilePath)
        {
            if (oCalendar == null)
                return false;

            var sVCal = "BEGIN:VCALENDAR\r\n";
            sVCal += "VERSION:2.0\r\n";
            sVCal += "BEGIN:VEVENT\r\n";

            AddDateTimeLineToCalendar("DTSTART", oCalendar.TimeZone, oCalendar.StartTime, ref sVCal);
            AddDateTimeLineToCalendar("DTEND", oCalendar.TimeZone, oCalendar.EndTime, ref sVCal);

            try
            {
                if (!oCalendar.Location.IsNullOrEmpty())
                    sVCal += "LOCATION:" + oCalendar.Location + "\r\n";

                // The subject is written as DESCRIPTION; an empty location or subject leaves its
                // line out.
                if (!oCalendar.Subject.IsNullOrEmpty())
                    sVCal += "DESCRIPTION:" + oCalendar.Subject + "\r\n";

                sVCal += "END:VEVENT\r\n";
                sVCal += "END:VCALENDAR\r\n";

                Utils.LongFile.WriteAllText(sFilePath, sVCal, Encoding.UTF8);

                return true;
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            return false;
        }

        /// <summary>
        /// Creates the target directory and then lets Common.CheckExistingFile apply the
        /// existing-file action. The check can change sFilePath through ref, and the returned path
        /// is that value. When the check returns false nothing is written, yet the path is still
        /// returned. Failed conversions and exceptions return null, and a class name that does not
        /// match the object's real type fails its cast and ends up there too.
        /// </summary>
        private string ExtractFile(Item itm, string sFilePath, ITaskProc.ExistingFileActions nOverwriteExistingFile)
        {
            try
            {
                FileTools.CreateFolder(FileTools.GetFileDirectory(sFilePath));

                if (Common.CheckExistingFile(ref sFilePath, nOverwriteExistingFile, 218))
                    switch (itm.MessageClass ?? "")
                    {
                        case "IPM.Contact":
                            {
                                if (!SaveAsVCF((Contact)itm, sFilePath))
                                    return null;
                                break;
                            }
                        case "IPM.Appointment":
                            {
                                if (!SaveAsICS((Appointment)itm, sFilePath))
                                    return null;
                                break;
                            }
                        default:
                            {
                                itm.Save(sFilePath);
                                break;
                            }
                    }

                return sFilePath;
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            return null;
        }

        /// <summary>
        /// Walks the same folders and items as the listing, so the duplicate numbering matches.
        /// Only the item whose duplicate index equals nFileDuplicateNo and whose path passes the
        /// include and exclude masks is written, under sOutFolder. It returns AT_FILE_NOT_FOUND
        /// when no file was extracted.
        /// </summary>
        private RC ExtractEmbeddedFilesInternal(PstFile pst, ITaskProc.Extract_DataExchange dataExchange)
        {
            LogMethodEntry();

            dataExchange.saExtractedFilesList.Clear();
            try
            {
                var firstLevelFolders = pst.Root.GetFolders(true);
                var folders = GetParentFoldersDict(pst, firstLevelFolders);
                var paths = new List<string>();

                if (!StartGrainCallback(m_Callback, m_cbData, firstLevelFolders.Count))
                    return RC.AT_CANCELLED;

                foreach (var f in firstLevelFolders)
                {
                    if (!StartPageCallback(m_Callback, m_cbData, 1))
                        return RC.AT_CANCELLED;

                    foreach (var itm in f.GetItems())
                    {
                        var parentFolder = folders[itm.ParentId];

                        var name = GetFileName(itm);
                        // The name goes through Common's naming step for extracted files before
                        // the path is built, so duplicates are counted on the renamed paths.
                        var newName = Common.СreateTheNameOfExtractedFile(dataExchange, name);
                        var path = GetFilePath(newName, parentFolder.m_sPath);
                        // Every item's path is recorded, including skipped ones, so later
                        // duplicates keep the same index they had in the listing.
                        var n = GetDuplicatesCount(paths, path);
                        paths.Add(path);

                        if (dataExchange.nFileDuplicateNo == n &&
                            Common.CheckFileByMasks(path, dataExchange.saAttachmentFilesIncludeMasks, dataExchange.saAttachmentFilesExcludeMasks))
                        {
                            var outFilePath = FileTools.CombinePath(dataExchange.sOutFolder, path);
                            // Extraction always uses CreateNewFile, whatever the existing-file
                            // setting is elsewhere.
                            var sFile = ExtractFile(itm, outFilePath, ITaskProc.ExistingFileActions.CreateNewFile);

                            if (string.IsNullOrEmpty(sFile))
                                ErrorLog("PSTHelper.ExtractEmbeddedFilesInternal() is unable to extract file '" + outFilePath + "'");
                            else
                                dataExchange.saExtractedFilesList.Add(new ITaskProc.CFileData(sFile, itm.Size, itm.LastModificationTime, dataExchange.mw.Clone(), 0, itm.MessageDeliveryTime, -1));
                        }
                    }
                }

                return dataExchange.saExtractedFilesList.IsNullOrEmpty() ? RC.AT_FILE_NOT_FOUND : RC.S_OK;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
            }
            return RC.AT_PROCESSING_ERROR;
        }

        /// <summary>
        /// Creates new callback data for each call, with a single ExtractEmbeddedFiles grain of
        /// duration 1, which serves both listing and extraction. It keeps the document callback
        /// holder open around the whole run and disposes the PstFile before it. Errors while
        /// opening the file are logged and return AT_PROCESSING_ERROR.
        /// </summary>
        private RC ProcessFile(ITaskProc.CDataExchange dataExchange, Func<dynamic, ITaskProc.CDataExchange, RC> fpf)
        {
            var rc = RC.AT_PROCESSING_ERROR;
            try
            {
                m_cbData = new ITaskProc.CDataCallback();
                m_cbData.grains.Add(new ITaskProc.CDataCallback.CGrain { pid = ITaskProc.EProcID.ExtractEmbeddedFiles, duration = 1 });

                using (new CHelperCallbackBase.CDocumentCallbackHolder(m_Callback, m_cbData))
                    using (var pst = new PstFile(dataExchange.sFile))
                        rc = fpf(pst, dataExchange);
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                rc = RC.AT_PROCESSING_ERROR;
            }
            return rc;
        }

        public override RC GetEmbeddedFilesList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;

            // Saves the loading settings on the base class, then casts the shared data-exchange
            // object back to the listing type for the worker.
            return ProcessFile(dataExchange, (a, b) => GetEmbeddedFilesListInternal(a, (ITaskProc.GetInfo_DataExchange)b));
        }

        public override RC ExtractEmbeddedFiles(ref ITaskProc.Extract_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;

            return ProcessFile(dataExchange, (a, b) => ExtractEmbeddedFilesInternal(a, (ITaskProc.Extract_DataExchange)b));
        }

        /// <summary>
        /// For GetDocInfo it advertises PST and OST input in embedded-file-list mode. For
        /// ExtractEmbeddedFiles it advertises only the source types. Any other procedure returns
        /// AT_PROCEDURE_NOT_FOUND.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.GetDocInfo:
                    {
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Pst, ITaskProc.EFileType.Ost };
                        dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetEmbeddedFilesList };
                        return RC.S_OK;
                    }
                case ITaskProc.EProcID.ExtractEmbeddedFiles:
                    {
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Pst, ITaskProc.EFileType.Ost };
                        return RC.S_OK;
                    }
                default:
                    {
                        return RC.AT_PROCEDURE_NOT_FOUND;
                    }
            }
        }
    }
}
