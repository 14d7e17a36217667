namespace TorlaRiaControlPanel.Listeners
{
    /// <summary>
    /// Passed by ref to TestsExporterListener.ChangeValue with a rule.
    /// </summary>
    struct InitializerMethodConfig
    {
    }
}
