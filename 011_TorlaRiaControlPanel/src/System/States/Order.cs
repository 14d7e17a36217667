using Utils;

namespace System.States
{
    /// <summary>
    /// Settings file of a report definition (PrinterWrapper), read and written through DoLoad and DoSave.
    /// </summary>
    public class Order : AppSettings
    {
    }
}
