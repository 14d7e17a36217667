using TorlaRiaControlPanel.Models;
using Utils;
using System.Windows;

namespace TorlaRiaControlPanel.Managers
{
  /// <summary>
  /// Inherits the base constructor, which takes five arguments, so a derived constructor must pass
  /// them.
  /// </summary>
  internal class ErrorParamsManager : ExpressionWrapper
  {
    /// <summary>
    /// Every out parameter is assigned before the return, as C# requires.
    /// </summary>
    internal bool CloneParams(out UserResourceShareMode key, out UserResourceShareMode attr, out bool third,
      UserResourceShareMode cont2, UserResourceShareMode connection3, out string ivk4)
    {
      key = default(UserResourceShareMode);
      attr = default(UserResourceShareMode);
      third = false;
      ivk4 = null;
      return true;
    }

    internal bool ReadParams(string item, string counter)
    {
      return true;
    }

    void WriteParams(ConditionalFormattingOperatorValues instance)
    {
    }

    internal static bool CreateParams(UserResourceShareMode init)
    {
      return true;
    }
  }
}
