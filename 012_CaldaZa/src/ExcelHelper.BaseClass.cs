using static CaldaZa.ITaskProc;
using Utils;
using Microsoft.CSharp.RuntimeBinder;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
    }
}
