/*
 * A ModelAlgo subclass whose overrides give fixed results: GetUserAgent returns null, and
 * OnSave_InstallInfoData leaves the ref key and the IniFile unchanged.
 */
using Utils;

namespace System.Watchers
{
    public class PropertyCustomerWatcher : global::TorlaRiaControlPanel.Queues.ModelAlgo
    {
        static PropertyCustomerWatcher()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        internal override string GetUserAgent()
        {
            return null;
        }

        public override void OnSave_InstallInfoData(ref InstallInfoData key, IniFile reg)
        {
        }

        /// <summary>
        /// Ignores evaluatetask, so callers get default(RC) for either flag value.
        /// </summary>
        public RC RunEvent(bool evaluatetask)
        {
            return default(RC);
        }
    }
}
