/*
 * An AppLogger subtype whose macro expansion returns null for any input, so subclasses such as
 * SpecificationIssuerBridge inherit that behaviour unless they override it.
 */
using Utils;

namespace TorlaRiaControlPanel.Authentication
{
    public class ManagerIdentifierAuth : AppLogger
    {
        #region special characters
        protected override string ExpandMacros(string def)
        {
            return null;
        }

        #endregion

        static ManagerIdentifierAuth()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }
}
