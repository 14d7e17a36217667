/*
 * Part of the partial TestsExporterListener; it nests InfoMethod, a QueuePublisherRule subclass
 * whose PostGetter takes a rule without acting on it.
 */
using Microsoft.Win32;
using Utils;
using TorlaRiaControlPanel.Models;
using TorlaRiaControlPanel.Exceptions;
using HotFolders;

namespace TorlaRiaControlPanel.Listeners
{
    public partial class TestsExporterListener : RepositoryHelperException
    {
        public class InfoMethod : TorlaRiaControlPanel.Rules.QueuePublisherRule
        {
            static InfoMethod()
            {
                TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
            }

            /// <summary>
            /// The asset argument is neither stored nor checked, so null is accepted.
            /// </summary>
            public void PostGetter(Rule asset)
            {
            }
        }
    }
}
