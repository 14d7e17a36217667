namespace System.Composer
{
    /// <summary>
    /// Hooks the static constructors of the control panel's classes call before first use; they
    /// hold nothing and do nothing.
    /// </summary>
    static class InitializerValue
    {
        internal static void InvokeDefinition()
        {
        }

        internal static void RevertIdentifier()
        {
        }
    }
}
