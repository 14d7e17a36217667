/*
 * An AppLogger subclass whose static constructor calls DispatcherExporterListener.TestIdentifier
 * and whose ExpandMacros override drops its input.
 */
using Microsoft.Win32;
using Utils;
using HotFolders;
using System.Windows;

namespace System.Workers
{
    public class GetterCustomerWorker : AppLogger
    {
        static GetterCustomerWorker()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        /// <summary>
        /// Callers get null here, not the input string unchanged.
        /// </summary>
        protected override string ExpandMacros(string res)
        {
            return null;
        }
    }
}
