/*
 * Starts an Excel automation server from a ProgID, prepares it for unattended work, and activates
 * documents on it with bounded retries. CreateCOMServer switches the thread culture to en-US,
 * keeping the previous culture in m_oldCI, then creates the server, hides its window and turns off
 * prompts and alerts. Only a failed instance creation is returned as an error; later setup
 * failures are just logged. ActivateDocument retries TryActivate once a second and checks m_COMSrv
 * with Ping between tries.
 */
using System;

using System.Threading;
using System.Runtime.ConstrainedExecution;
using System.Globalization;

using Microsoft.Win32;
using System.Printing;
using System.Drawing.Printing;
using Microsoft.CSharp.RuntimeBinder;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
        private Utils.RC CreateCOMServer(string sCOMServerID, ref dynamic appServer)
        {
            // Cleared first so that a failed creation leaves the caller holding null.
            appServer = null;

            try
            {
                m_oldCI = System.Threading.Thread.CurrentThread.CurrentCulture;
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("en-US");
            }
            catch (System.Exception e)
            {
                LogException(e, null);
            }

            try
            {
                // Passing true makes an unknown ProgID throw, so it reaches the catch and returns
                // InitAppServerFailed.
                appServer = Activator.CreateInstance(Type.GetTypeFromProgID(sCOMServerID, true));
            }
            catch (Exception e)
            {
                LogException(e, null);

                return Utils.RC.InitAppServerFailed;
            }

            HideMainWindow(appServer);

            try
            {
                appServer.UserControl = true;
                appServer.Interactive = false;
                appServer.AskToUpdateLinks = false;
                appServer.DisplayAlerts = false;
                appServer.EnableLargeOperationAlert = false;
                appServer.AlertBeforeOverwriting = false;
                appServer.FeatureInstall = 0; //msoFeatureInstallNone
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            try
            {
                // The macro-security and file-validation settings are applied only when the
                // reported version is 14 or later.
                if (((int)GetAppVersionInternal(appServer)) >= 14)
                {
                    appServer.AutomationSecurity = 3; //msoAutomationSecurityForceDisable
                    appServer.FileValidation = 1; //msoFileValidationSkip
                }
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            try
            {
                UnblockExcelFilesProcessing(new Version(appServer.Version));
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            try
            {
                UnlockMultipleInstancesUsage(new Version(appServer.Version));
            }
            catch (Exception e)
            {
                LogException(e, null);
            }

            return Utils.RC.Success;

        }

        private bool TryActivate(dynamic excelDoc)
        {
            try
            {
                excelDoc.Activate();
            }
            catch (Exception e)
            {
                LogException(e, null);
                return false;
            }

            InfoLog("TryActivate() succeed");
            return true;
        }

        private Utils.RC ActivateDocument(dynamic excelDoc)
        {
            int nTryQty = 0;
            // One retry is allowed per second of timeout. For example, 30000 ms gives 30, so
            // TryActivate is called up to 31 times with about 30 seconds of sleeping between
            // calls.
            int nTryQtyMax = (int)System.Math.Round((double)this.globalSettings.nTimeoutInMilliseconds / 1000);

            while (!TryActivate(excelDoc))
            {
                nTryQty++;

                if (nTryQty > nTryQtyMax)
                {
                    // Running out of tries is not treated as a failure; the caller gets a
                    // warning-level code instead.
                    return Utils.RC.SuccessOnlyWarningCanBeShown;
                }

                if (!Ping(m_COMSrv))
                {
                    return Utils.RC.AppActivationFailed;
                }

                Thread.Sleep(1000);
            }

            return Utils.RC.Success;
        }
    }
}
