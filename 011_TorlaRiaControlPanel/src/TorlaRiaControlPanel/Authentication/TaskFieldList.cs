namespace TorlaRiaControlPanel.Authentication
{
    /// <summary>
    /// Passed by ref to WatcherIdentifierAuth.CalculateRecord with a rule.
    /// </summary>
    struct TaskFieldList
    {
    }
}
