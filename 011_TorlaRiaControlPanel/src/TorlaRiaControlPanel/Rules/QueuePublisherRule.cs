/*
 * A Core subclass that AlgoProcessWriter and InfoMethod use as their base; NewRule and ViewThread
 * return null and MapEvent returns 0.
 */
using Utils;
using System.Collections.ObjectModel;
using HotFolders;

namespace TorlaRiaControlPanel.Rules
{
    public class QueuePublisherRule : Core
    {
        /// <summary>
        /// Runs once for this type, before its first use.
        /// </summary>
        static QueuePublisherRule()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        public override Rule NewRule()
        {
            return null;
        }
        /// <summary>
        /// Virtual so that subclasses can override it; this version returns null, not an empty
        /// collection.
        /// </summary>
        public virtual ReadOnlyCollection<Rule> ViewThread() { return null; }
        public void DisableEvent(IniFile config)
        {
        }

        public int MapEvent()
        { return 0; }
    }
}
