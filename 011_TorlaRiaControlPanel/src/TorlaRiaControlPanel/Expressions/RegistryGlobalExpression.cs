/*
 * Internal AppLogger subtype with two empty public methods. Its only effect is running the shared
 * initializer from its static constructor once, before first use.
 */
using Utils;

namespace TorlaRiaControlPanel.Expressions
{
    class RegistryGlobalExpression : AppLogger
    {
        #region backup application
        public void NewCandidate()
        {
        }

        #endregion

        #region restart mill
        public void RestartCandidate()
        {
        }

        #endregion        

        static RegistryGlobalExpression()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }
}
