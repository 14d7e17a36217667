/*
 * Implements the Word helper's entry points and reports which procedures, file types and info
 * modes it supports. Each public operation stores the supplied loading settings in the shared
 * loadingSettings field, then calls ProcessFile with a lambda that casts the generic exchange
 * object to its specific type and forwards it, together with the lambda's first argument, to the
 * matching internal method. GetDocumentIdMetadataInternal relies on GetSharePointID to pull a
 * document ID out of the document's Open XML text. FillHelperInfo builds the supported source and
 * target format lists, narrowing them by the installed Word version when asked to check.
 */
using System.Collections.Generic;
using System;
using Utils;


namespace CaldaZa
{
    partial class WordHelper : CPrintingBase
    {
        /// <summary>
        /// Narrows the XML in three steps with Common.GetSubString: first to the documentManagement
        /// block, then to the _dlc_DocId element (the trailing space in its start marker is part of
        /// the match), and finally to the text after the element's first '&gt;'. Null or empty
        /// input returns null before any search.
        /// </summary>
        public static string GetSharePointID(string sXML)
        {
            if (sXML.IsNullOrEmpty()) return null;
            string s = Common.GetSubString(sXML, "<documentManagement", "</documentManagement>");
            s = Common.GetSubString(s, "<_dlc_DocId ", "</_dlc_DocId>");
            return Common.GetSubString(s, ">", null);
        }

        /// <summary>
        /// Reads the ID from the open document's XML; an empty ID yields EXITCODE_ERROR_DOCID_METADATA_IS_MISSING, and
        /// metadataList is left unchanged on any failure.
        /// </summary>
        Utils.RC GetDocumentIdMetadataInternal(dynamic wordDoc, ITaskProc.GetInfo_DataExchange dataExchange)
        {
            LogMethodEntry();
            string sID = null;
            try
            {
                // The document is dynamic, so an exception from reading WordOpenXML surfaces only
                // at run time and is caught by the handler below.
                sID = GetSharePointID(wordDoc.WordOpenXML);
                if (sID.IsNullOrEmpty())
                {
                    return Utils.RC.EXITCODE_ERROR_DOCID_METADATA_IS_MISSING;
                }
            }
            catch (Exception ex)
            {
                // Any exception is logged and reported as UnknownError, so dataExchange is never
                // assigned on this path.
                LogException(ex);
                return Utils.RC.UnknownError;
            }
            // Any existing metadataList is replaced, not appended to, with exactly one DocX entry
            // whose dictionary holds the single key "SharePointID".
            dataExchange.metadataList = new List<ITaskProc.FileMetadataBase>
            {
                new ITaskProc.FileMetadataDocX{
                    info = new Dictionary<string,string>{{"SharePointID", sID}}
                }
            };
            return Utils.RC.Ok;
        }

        public override Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // The field must be set before ProcessFile runs, because the internal callbacks read
            // the settings from instance state rather than from a parameter.
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                (a, b) => CalculateTotalPagesQuantity(a, (ITaskProc.GetInfo_DataExchange)b));
        }

        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => ConvertFileInternal(a, (ITaskProc.Convert_DataExchange)b));
        }

        public override Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange, (a, b) => PrintFileInternal(a, (ITaskProc.Print_DataExchange)b));
        }

        public override Utils.RC GetDocumentIdMetadata(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            loadingSettings = ls;
            return ProcessFile(dataExchange,
                (a, b) => GetDocumentIdMetadataInternal(a, (ITaskProc.GetInfo_DataExchange)b));
        }

        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.GetDocInfo:
                case ITaskProc.EProcID.ConvertFile:
                case ITaskProc.EProcID.Print:
                case ITaskProc.EProcID.PrintSelectSrcTray:
                case ITaskProc.EProcID.PrintSelectSrcTrayByPaperSize:
                case ITaskProc.EProcID.PrintPaperSizeID:
                    // Every accepted procedure reports Word as its single external application,
                    // even if the installation check below then fails.
                    dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>(1)
                    {
                        ITaskProc.EAppID.Word
                    };
                    if (dataExchange.checkInstalledApps)
                    {
                        Utils.AppsInfo.AppItemInfo apII = appInfo.GetAppInfo(Utils.AppId.Word);
                        // A missing entry and an entry with any status other than Installed are
                        // treated the same and return before the file lists are filled.
                        if (apII == null || apII.status != Utils.AppStatus.Installed)
                            return Utils.RC.TP_E_AppNotInstalled;
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
                        {
                            ITaskProc.EFileType.Doc,
                            ITaskProc.EFileType.Rtf,
                            ITaskProc.EFileType.Text,
                            ITaskProc.EFileType.Wpd,
                            ITaskProc.EFileType.Mht,
                            ITaskProc.EFileType.Xml,
                            ITaskProc.EFileType.Odt,
                            ITaskProc.EFileType.Html
                        };
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType>()
                        {
                            ITaskProc.EFileType.Text
                        };
                        // Version 12.0 or later adds DocX both as a source and as a target format.
                        if (new Version(12, 0) <= apII.version)
                        {
                            dataExchange.srcFilesList.Add(ITaskProc.EFileType.DocX);
                            dataExchange.dstFilesList.Add(ITaskProc.EFileType.DocX);
                        }
                        // PDF and XPS output needs a version above 12.0, or exactly 12.0 with
                        // service pack 2 or higher. For example, 12.0 with SP1 gets DocX but not
                        // Pdf or Xps, 12.0 with SP2 gets both, and 14.0 gets both whatever its
                        // service pack.
                        if (new Version(12, 0) < apII.version
                            || (new Version(12, 0) == apII.version && apII.servicePack >= 2))
                        {
                            dataExchange.dstFilesList.Add(ITaskProc.EFileType.Pdf);
                            dataExchange.dstFilesList.Add(ITaskProc.EFileType.Xps);
                        }
                    }
                    else
                    {
                        // Without the check, the helper reports the widest set of formats,
                        // matching what a qualifying version would receive.
                        dataExchange.srcFilesList = new List<ITaskProc.EFileType>()
                        {
                            ITaskProc.EFileType.Doc,
                            ITaskProc.EFileType.Rtf,
                            ITaskProc.EFileType.Text,
                            ITaskProc.EFileType.Wpd,
                            ITaskProc.EFileType.Mht,
                            ITaskProc.EFileType.Xml,
                            ITaskProc.EFileType.Odt,
                            ITaskProc.EFileType.Html,
                            ITaskProc.EFileType.DocX
                        };
                        dataExchange.dstFilesList = new List<ITaskProc.EFileType>()
                        {
                            ITaskProc.EFileType.Text,
                            ITaskProc.EFileType.DocX,
                            ITaskProc.EFileType.Pdf,
                            ITaskProc.EFileType.Xps
                        };
                    }
                    // Both paths report the same two info modes, page counting and document ID
                    // metadata.
                    dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode>
                    { 
                        ITaskProc.EGetInfoMode.GetPages,
                        ITaskProc.EGetInfoMode.GetDocumentIdMetadata
                    };
                    return Utils.RC.Ok;
                default:
                    // Any procedure not listed above is rejected and leaves the exchange lists
                    // untouched.
                    return Utils.RC.WrongProc;
            }
        }
    }
}
