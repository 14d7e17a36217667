/*
 * RepositoryHelperException only inherits AppSettings; its nested ComposerConfigBridge derives
 * from Tp_SMTPServerSettings and overrides the default subject and body to null.
 */
using Utils;


namespace TorlaRiaControlPanel.Exceptions
{
    public class RepositoryHelperException : AppSettings
    {
        public class ComposerConfigBridge : global::TaskProcessor.Communicator.Tp_SMTPServerSettings
        {
            static ComposerConfigBridge()
            {
                TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
            }

            public override string Def_Subject => null;
            public override string Def_Body => null;
            /// <summary>
            /// Returns null rather than an instance, so chained calls need a null check.
            /// </summary>
            public ComposerConfigBridge RateGetter()
            {
                return null;
            }
        }
    }
}
