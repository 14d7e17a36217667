/*
 * Drives a late-bound Excel COM automation server for this printing helper and adjusts Excel's
 * per-user registry settings. The application object and the thread culture saved in fields are
 * both undone in Dispose: the culture is restored first, then workbooks are closed, Excel is quit
 * and the server is released. Ping, HideMainWindow and GetAppVersionInternal each act on an
 * application object passed in. The two public methods write values under the HKCU Office key for
 * a given Excel version and return false when the expected key is missing.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    internal partial class ExcelHelper : CPrintingBase
    {
        private const string m_sCOMServerID = "Excel.Application";

        /// <summary>
        /// Late-bound Excel application object. While it is null, Dispose skips all COM teardown.
        /// </summary>
        private dynamic m_COMSrv;
        /// <summary>
        /// Culture saved before it was changed. Dispose restores it to the current thread only when
        /// it is non-null.
        /// </summary>
        private System.Globalization.CultureInfo m_oldCI;

        internal CHelperBase m_PDFHelper;

        public ExcelHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            base.InitHelperBase(this.GetType().Name, helperFolder, gs, pa);
        }

        #region CPrintingBase Members

        public override void Dispose()
        {
            // The culture restore has its own try, so a failure there is logged and the COM
            // shutdown still runs.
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
                // Close all open workbooks
                dynamic workbooks = m_COMSrv.Workbooks;
                if (COMHelper.ValidateObject(workbooks))
                {
                    workbooks.Close();
                    // Releasing the collection wrapper and then collecting with pending finalizers
                    // drops leftover runtime wrappers before Quit.
                    Marshal.FinalReleaseComObject(workbooks);
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                }

                m_COMSrv.Quit();
                // Takes the field by ref, after Quit has already been requested.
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
                // Reading Visible is a cheap round trip to the server. Any exception means the
                // server can't be reached, so the method returns false.
                dynamic oVisible = appServer.Visible;
            }
            catch (Exception e)
            {
                LogException(e);
                return false;
            }
            
            return true;
        }

        private void HideMainWindow(dynamic appServer)
        {
            try
            {

                // If the setting can't be cast to bool, the exception is caught and logged and the
                // window state is left unchanged.
                if ((bool)loadingSettings.GetValue("XLS.HideMainWnd"))
                {

                    appServer.Visible = false;

                }
                else
                {

                    NativeMethods.ShowWindow((IntPtr)appServer.Hwnd, 6);
                    appServer.Visible = true;
                }
            }
            catch (Exception e)
            {
                LogException(e);
            }
        }

        private int GetAppVersionInternal(dynamic appServer)
        {
            if (appServer == null)
                return -1;

            char[] nums = new char[2];
            nums[0] = ',';
            nums[1] = '.';
            // Keeps the text before the first ',' or '.'. For example, "16.0" gives index 2, so
            // "16" is converted to 16.
            dynamic append = appServer.Version.Substring(0, appServer.Version.IndexOfAny(nums));
            return Convert.ToInt32(append);
        }

        public bool UnblockExcelFilesProcessing(Version appVer)
        {
            // Path uses Major.Minor, for example 16.0. The key is opened writable but never
            // created, so a missing key returns false.
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + appVer.Major + "." + appVer.Minor + "\\Excel\\Security", true);
            if (regKey == null)
                return false;

            // CreateSubKey opens FileBlock if it already exists, or creates it.
            Microsoft.Win32.RegistryKey blockKey = regKey.CreateSubKey("FileBlock", Microsoft.Win32.RegistryKeyPermissionCheck.ReadWriteSubTree);
            if (blockKey == null)
                return false;

            blockKey.SetValue("XL2Macros", 0);
            blockKey.SetValue("XL2Worksheets", 0);
            blockKey.SetValue("XL3Macros", 0);
            blockKey.SetValue("XL3Worksheets", 0);
            blockKey.SetValue("XL4Macros", 0);
            blockKey.SetValue("XL4Workbooks", 0);
            blockKey.SetValue("XL4Worksheets", 0);

            return true;
        }

        public bool UnlockMultipleInstancesUsage(Version appVer)
        {
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.CurrentUser.OpenSubKey("Software\\Microsoft\\Office\\" + appVer.Major + "." + appVer.Minor + "\\Excel\\Options", true);
            if (regKey == null)
                return false;

            // Written as a DWORD with value 1, and only when the Options key already exists.
            regKey.SetValue("DisableMergeInstance", 1, Microsoft.Win32.RegistryValueKind.DWord);

            return true;
        }

    }
}
