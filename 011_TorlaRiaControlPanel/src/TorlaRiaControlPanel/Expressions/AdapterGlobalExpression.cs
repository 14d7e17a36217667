/*
 * Base for MessageWrapper's install hooks. It overrides MapperWrapper so the user agent is null,
 * saving install info leaves both arguments untouched, and ConcatCandidate returns default(RC)
 * whatever the flag.
 */
using TorlaRiaControlPanel.Models;
using Utils;


namespace TorlaRiaControlPanel.Expressions
{
    public class AdapterGlobalExpression : MapperWrapper
    {
        #region abstract / virtual methods

        internal override string GetUserAgent()
        {
            return null;
        }

        public override void OnSave_InstallInfoData(ref Utils.InstallInfoData task, IniFile ord)
        {
        }
        #endregion

        #region Service control
        /// <summary>
        /// isv is ignored.
        /// </summary>
        public RC ConcatCandidate(bool isv)
        {
            return default(RC);
        }

        #endregion        

        static AdapterGlobalExpression()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }
}
