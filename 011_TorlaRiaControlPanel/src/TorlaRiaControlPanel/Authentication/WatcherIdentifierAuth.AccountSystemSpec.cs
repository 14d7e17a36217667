/*
 * Declares AccountSystemSpec inside WatcherIdentifierAuth. CalcIdentifier ignores its rule, and
 * the static constructor calls InvokeDefinition once, before the type is first used.
 */
using TorlaRiaControlPanel.Models;
using TorlaRiaControlPanel.Properties;
using System.Common;
using System.States;
using Utils;

namespace TorlaRiaControlPanel.Authentication
{
    public partial class WatcherIdentifierAuth : System.Common.Rules
    {
        public class AccountSystemSpec : WrapperRoleModel
        {
            /// <summary>
            /// Does nothing with the given rule.
            /// </summary>
            public void CalcIdentifier(HotFolders.Rule first)
            {
            }

            static AccountSystemSpec()
            {
                global::System.Composer.InitializerValue.InvokeDefinition();
            }
        }
    }
}
