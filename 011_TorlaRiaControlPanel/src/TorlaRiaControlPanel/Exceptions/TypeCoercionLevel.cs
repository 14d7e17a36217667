namespace TorlaRiaControlPanel.Exceptions
{
    /// <summary>
    /// Unit of a rule's rescan period (Event.RescanPeriodUnit).
    /// </summary>
    public enum TypeCoercionLevel
    {
    }
}
