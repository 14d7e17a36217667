using System;
using System.Collections.Generic;
using Utils;

namespace CaldaZa
{
    internal partial class ExcelHelper : CPrintingBase
    {
        /// <summary>
        /// Opens the workbook read-only, first without a password and then with each password of
        /// the set. Null on failure, with retVal kRCBadPassword when the workbook needs a
        /// password none of the set opens, else kRCUnsupportedFile.
        /// </summary>
        private dynamic OpenEncriptedFile(string sFile, HashSet<string> saPassword, out RC retVal)
        {
            retVal = RC.kRCUnsupportedFile;
            var passwords = new List<string> { null };
            if (saPassword != null)
                passwords.AddRange(saPassword);

            bool bPasswordFailed = false;
            foreach (string sPassword in passwords)
            {
                try
                {
                    // UpdateLinks 0: external links are not updated. A password is always given,
                    // so Excel fails instead of asking for one.
                    dynamic excelDoc = m_COMSrv.Workbooks.Open(sFile, 0, true, Type.Missing, sPassword ?? "", Type.Missing, true);
                    if (COMHelper.ValidateObject(excelDoc))
                    {
                        retVal = RC.Success;
                        return excelDoc;
                    }
                }
                catch (System.Runtime.InteropServices.COMException e)
                {
                    // 0x800A03EC: Excel's error for a workbook that is protected by another password.
                    bPasswordFailed |= (uint)e.ErrorCode == 0x800A03EC;
                    LogException(e, sFile);
                }
                catch (Exception e)
                {
                    LogException(e, sFile);
                    break;
                }
            }
            if (bPasswordFailed)
                retVal = RC.kRCBadPassword;
            return null;
        }
    }
}
