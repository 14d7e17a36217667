using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Utils;

namespace CaldaZa
{
    /// <summary>
    /// Page count of CAD drawings: a page per paper-space layout of an ASCII DXF file (the model
    /// space is the one page of a drawing without layouts). DWG and binary DXF files are not read
    /// here; another helper may take them.
    /// </summary>
    class CadLibHelper : CHelperBase
    {
        const string sBinaryDxfSentinel = "AutoCAD Binary DXF";

        public CadLibHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        public override void Dispose()
        {
        }

        /// <summary>
        /// Names of the paper-space layouts (LAYOUT objects other than "Model"), in file order.
        /// Null when the file is not an ASCII DXF.
        /// </summary>
        List<string> ReadDxfLayouts(string sFile)
        {
            var layouts = new List<string>();
            using (var reader = new StreamReader(sFile, Encoding.Default, true))
            {
                char[] head = new char[sBinaryDxfSentinel.Length];
                int n = reader.Read(head, 0, head.Length);
                if (new string(head, 0, n) == sBinaryDxfSentinel)
                    return null;
                reader.BaseStream.Position = 0;
                reader.DiscardBufferedData();

                // A DXF file is a list of (group code, value) line pairs. 0 starts an entity or
                // object; in a LAYOUT object, group 1 is the layout's name.
                bool bInLayout = false;
                bool bSeenEntity = false;
                string sCode;
                while ((sCode = reader.ReadLine()) != null)
                {
                    string sValue = reader.ReadLine();
                    if (sValue == null)
                        break;
                    int nCode;
                    if (!int.TryParse(sCode.Trim(), out nCode))
                        return bSeenEntity ? layouts : null;
                    bSeenEntity = true;
                    sValue = sValue.Trim();
                    if (nCode == 0)
                        bInLayout = sValue == "LAYOUT";
                    else if (nCode == 1 && bInLayout)
                    {
                        if (!sValue.Equals("Model", StringComparison.OrdinalIgnoreCase))
                            layouts.Add(sValue);
                        bInLayout = false;
                    }
                }
                return bSeenEntity ? layouts : null;
            }
        }

        public override RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry(dataExchange.sFile);
            loadingSettings = ls;
            if (!dataExchange.sFile.FileExists())
                return RC.FileNotFound;
            if (dataExchange.sFile.GetExtLower() != "dxf")
            {
                dataExchange.bCanTryAnotherHelper = true;
                return RC.FmtNotSupported;
            }

            try
            {
                List<string> layouts = ReadDxfLayouts(dataExchange.sFile);
                if (layouts == null)
                {
                    dataExchange.bCanTryAnotherHelper = true;
                    return RC.FmtNotSupported;
                }
                InfoLog("Layouts: " + string.Join(", ", layouts));
                int nPages = Math.Max(1, layouts.Count);
                dataExchange.nPages = Common.CalculateTotalPagesQuantity(nPages, dataExchange.sPageRange, 1, false);
                return RC.Success;
            }
            catch (Exception e)
            {
                LogException(e, dataExchange.sFile);
                dataExchange.bCanTryAnotherHelper = true;
                return RC.InputFileReadError;
            }
        }

        public override RC FillHelperInfo(AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case ITaskProc.EProcID.GetInfo_GetPageCount:
                    dataExchange.externalAppsIDs = new List<ITaskProc.EAppID>();
                    dataExchange.srcFilesList = new List<ITaskProc.EFileType> { ITaskProc.EFileType.Dxf };
                    dataExchange.dstFilesList = new List<ITaskProc.EFileType>();
                    dataExchange.getInfoMode = new List<ITaskProc.EGetInfoMode> { ITaskProc.EGetInfoMode.GetPages };
                    return RC.TP_BE_Ok;
            }
            return RC.TP_E_WrongSettings_00D;
        }
    }
}
