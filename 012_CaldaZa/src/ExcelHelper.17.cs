using HelpersInterfaces;
using ITaskProc;
using Utils;
using Microsoft.CSharp.RuntimeBinder;

namespace CaldaZa
{
    partial class ExcelHelper : CPrintingBase
    {
    }
}
