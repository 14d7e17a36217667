namespace TorlaRiaControlPanel.Listeners
{
    /// <summary>
    /// Hooks the static constructors of the control panel's classes call before first use; they
    /// hold nothing and do nothing.
    /// </summary>
    static class DispatcherExporterListener
    {
        internal static void TestIdentifier()
        {
        }

        internal static void StartMessage()
        {
        }

        internal static void RevertGetter()
        {
        }
    }
}
