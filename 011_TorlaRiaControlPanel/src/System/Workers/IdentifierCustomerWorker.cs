/*
 * Extends PropertyCustomerWatcher with install and uninstall overrides that report fixed outcomes,
 * plus three helpers that each return true.
 */
using System.Windows;
using System.Windows.Threading;
using Microsoft.Win32;
using NamedPipeWrapper;
using Utils;
using TorlaRia;
using HotFolders;

namespace System.Workers
{
    public class IdentifierCustomerWorker : global::System.Watchers.PropertyCustomerWatcher
    {
        static IdentifierCustomerWorker()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        /// <summary>
        /// None of the seven parameters is read, so every call returns default(RC).
        /// </summary>
        public override RC OnInstallImpl(AppLogger spec, bool ignoreord, bool explicittemp, string cfg2, UserResourceShareMode res3, UserResourceShareMode spec4, bool isreference5)
        {
            return default(RC);
        }

        /// <summary>
        /// The out parameter c has to be assigned before the method returns, so it is set to null,
        /// and true is returned for any arguments.
        /// </summary>
        protected override bool ClearSettingsFolderOnInstall(global::TorlaRiaControlPanel.Queues.ModelAlgo.SetterMethod reference, XmlLogger cfg,
out string c)
        {
            c = null;
            return true;
        }
        public override void OnUninstall(bool isconfig, string visitor, string filter)
        {
        }

        internal bool CallValue()
        {
            return true;
        }

        internal bool ExcludeValue()
        {
            return true;
        }
        /// <summary>
        /// Returns true for any value, including null or an empty string.
        /// </summary>
        bool DestroyValue(string value)
        {
            return true;
        }
    }
}
