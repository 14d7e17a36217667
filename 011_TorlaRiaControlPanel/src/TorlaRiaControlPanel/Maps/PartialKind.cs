namespace TorlaRiaControlPanel.Maps
{
    /// <summary>
    /// Unit of a rule's rescan period (TokenRecordMap.RescanPeriodUnit).
    /// </summary>
    public enum PartialKind
    {
    }
}
