/*
 * Callback type that yields an XPS file path for printing and an RC.
 */
using System.Printing;
using Utils;

namespace CaldaZa
{
    public delegate RC CreatXPSForPrintingDelegate(ref string sOutXPSFile, PrintTicket prnTicket, PrintCapabilities prnCap);
}
