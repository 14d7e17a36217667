using Utils;

namespace System.Watchers
{
    /// <summary>
    /// Settings file of a report definition (StrategyAlgo), read and written through DoLoad and DoSave.
    /// </summary>
    public class MapCustomerWatcher : AppSettings
    {
    }
}
