/*
 * Declares two option enumerations, one with three error-handling values and one with two task
 * modes, with no behaviour of their own.
 */
using System.IO;
using System.IO.Compression;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using Utils;
using SIOPath = System.IO.Path;

namespace HotFolders
{
    public enum ErrorHandlingMode
    {
        BreakActionsChainOnError,
        BreakRuleOnError,
        StopRuleOnError
    }

    public enum MultitaskMode
    {
        SingleTaskForAllRules,
        MultiTask
    }
}
