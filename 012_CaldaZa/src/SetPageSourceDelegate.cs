/*
 * Callback type that may replace a queue's print ticket and capabilities.
 */
using System.Printing;

namespace CaldaZa
{
    public delegate void SetPageSourceDelegate(ref PrintTicket prnTicket, ref PrintCapabilities prnCap, PrintQueue pq);
}
