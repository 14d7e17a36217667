/*
 * HotFolders.Core model that IssuerDescriptorClass extends. Creating a rule through it yields
 * null, and the virtual SearchSystem returns null unless overridden. ChangeCandidate ignores its
 * ini argument, and StopCandidate reports 0.
 */
using TorlaRiaControlPanel.Expressions;
using TorlaRiaControlPanel.Lists;
using TorlaRiaControlPanel.Maps;
using TorlaRiaControlPanel.Specifications;
using System.Collections.ObjectModel;
using Utils;

namespace TorlaRiaControlPanel.Models
{
    public class WrapperRoleModel : HotFolders.Core
    {
        /// <summary>
        /// Callers get null rather than a new rule object.
        /// </summary>
        public override HotFolders.Rule NewRule()
        {
            return null;
        }

        #region Critical
        public virtual ReadOnlyCollection<HotFolders.Rule> SearchSystem()
        {
            return null;
        }

        public void ChangeCandidate(IniFile def)
        {
        }

        public int StopCandidate()
        {
            return 0;
        }

        #endregion

        static WrapperRoleModel()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }

}
