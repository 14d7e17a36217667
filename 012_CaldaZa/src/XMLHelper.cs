/*
 * Converts an XML file either into UTF-16 XML or into plain text, with the choice made by the
 * concrete type of the save settings. ConvertFile first builds the output path from the overwrite
 * mode, the output folder and the extension for the save format, and then calls the matching
 * Utils.XmlHelpers routine. Each file produced is appended to the exchange's output list with its
 * measured length. FillHelperInfo advertises only the ConvertFile procedure, from XML to either
 * text or XML.
 */
using System;
using System.Collections.Generic;
using System.Xml;

using static CaldaZa.ITaskProc;
using Utils;

namespace CaldaZa
{
    public class XMLHelper: CHelperBase
    {
        #region construction

        public XMLHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        #endregion

        #region IDisposable members

        public override void Dispose()
        {
        }

        #endregion

        #region public members

        /// <summary>
        /// This standalone conversion always writes the text as UTF-16 (Encoding.Unicode), whatever
        /// encoding any save settings would choose, and it logs the helper's error message before
        /// returning false.
        /// </summary>
        public bool ConvertToPlainText(string sSrcFile, string sDstFile)
        {
            string sErrorMessage;
            if (Utils.XmlHelpers.ConvertToPlainText(sSrcFile, sDstFile, out sErrorMessage, System.Text.Encoding.Unicode))
                return true;
            ErrorLog("ConvertToPlainText() failed: " + sErrorMessage);
            return false;
        }

        #endregion

        #region virtual members

        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            loadingSettings = ls;

            string sErrorMessage = "";

            string sDstFilepath = null;
            // A null extension means the save settings map to no known format, so nothing further
            // is tried.
            string sFileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (sFileExt == null)
                return RC.E_WRONG_SAVE_FORMAT;

            var saveSettings = (CSaveSettings)dataExchange.SaveSettings;
            var generatePathInfo = new PathGeneratorInfo(
                saveSettings.nOverwriteExistingFile, dataExchange.sFile, sFileExt, 0, saveSettings.sOutFolder, 0, "", ""
            );

            // When path generation returns false, the generated path is still recorded as an
            // output with a length of 0 and success is returned, and no conversion is attempted.
            if (!Common.GenerateFilePath(generatePathInfo, m_logFilepath, dataExchange.mw, ref sDstFilepath, 218))
            {
                dataExchange.saOutFilesList.Add(new CFileData(sDstFilepath, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                return RC.SUCCESS;
            }

            var dataExchangeSaveSettingsType = dataExchange.SaveSettings.GetType();
            // This is an exact type comparison, so a subclass of CXMLSaveSettings does not match
            // here and falls through to E_WRONG_SAVE_FORMAT.
            if (dataExchangeSaveSettingsType == typeof(CXMLSaveSettings))
            {
                if (Utils.XmlHelpers.ConvertToUtf16(dataExchange.sFile, sDstFilepath, out sErrorMessage))
                {
                    // The length is read from the written file, so it reflects the UTF-16 output
                    // and not the source size.
                    dataExchange.saOutFilesList.Add(new CFileData(sDstFilepath, FileTools.GetFileLength(sDstFilepath), new DateTime(), 
                                                dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    return RC.SUCCESS;
                }

                ErrorLog("XmlHelpers.ConvertToUtf16() failed: " + sErrorMessage);
                return RC.E_CONVERT_DATA_FILE;
            }

            if (dataExchangeSaveSettingsType == typeof(CTEXTSaveSettings))
            {
                var currSaveSettings = (CTEXTSaveSettings)dataExchange.SaveSettings;
                // Unlike the public ConvertToPlainText method, this path takes its output encoding
                // from the text save settings.
                if (Utils.XmlHelpers.ConvertToPlainText(dataExchange.sFile, sDstFilepath, out sErrorMessage, currSaveSettings.GetEncoding()))
                {
                    dataExchange.saOutFilesList.Add(new CFileData(sDstFilepath, FileTools.GetFileLength(sDstFilepath), new DateTime(), 
                                                dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    return RC.SUCCESS;
                }

                ErrorLog("XmlHelpers.ConvertToPlainText() failed: " + sErrorMessage);
                return RC.E_CONVERT_DATA_FILE;
            }

            // This is reached for any save-settings type other than exactly CXMLSaveSettings or
            // CTEXTSaveSettings, even after a destination path has been generated.
            return RC.E_WRONG_SAVE_FORMAT;
        }

        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // Any other procedure, printing included, is rejected, so this helper is only picked
            // for conversions.
            if (dataExchange.procedureID == EProcID.ConvertFile)
            {
                dataExchange.srcFilesList = new List<EFileType>() { EFileType.Xml };
                dataExchange.dstFilesList = new List<EFileType>() { EFileType.Text, EFileType.Xml };
                return RC.SUCCESS;
            }
            else
                return RC.E_WRONG_PROCEDURE_ID;
        }

        #endregion
    }
}
