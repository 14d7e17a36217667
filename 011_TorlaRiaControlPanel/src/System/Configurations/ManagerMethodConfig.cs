/*
 * An AppLogger subclass whose static constructor calls DispatcherExporterListener.TestIdentifier;
 * both of its public methods return without doing anything.
 */
using Utils;

namespace System.Configurations
{
    class ManagerMethodConfig : AppLogger
    {
        static ManagerMethodConfig()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        public void SearchEvent()
        {
        }

        public void CloneEvent()
        {
        }
    }
}
