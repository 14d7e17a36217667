/*
 * Extends ManagerIdentifierAuth, inheriting its null-returning macro expansion, and adds console
 * and job-processing members that do no work. The void methods have empty bodies, the
 * string-returning ones return null, and the bool ones report true. PrintHeader is overridden
 * without calling the base.
 */
using TorlaRiaControlPanel.Authentication;
using TorlaRiaControlPanel.Classes;
using TorlaRiaControlPanel.Maps;
using System.States;
using TorlaRiaControlPanel.Models;
using System.Common;
using Utils;

namespace TorlaRiaControlPanel.Bridges
{
    public class SpecificationIssuerBridge : ManagerIdentifierAuth
    {
        /// <summary>
        /// Always succeeds with both outputs null, so callers must not treat true as proof that
        /// cust or role were filled.
        /// </summary>
        public bool ComputeRecord(TorlaRia.MainWindow last, out string cust, out string role)
        {
            cust = null;
            role = null;
            return true;
        }

        public bool FillRecord()
        {
            return true;
        }
        #region console
        public override void PrintHeader(string setup = null, string cust = null)
        {
        }

        public void UpdateRecord()
        {
        }

        #endregion

        #region job processing
        public void GetRecord()
        {
        }

        internal string DeleteRecord()
        {
            return null;
        }

        internal void InterruptRecord(string asset)
        {
        }

        internal void RateRecord(string init)
        {
        }

        internal void InitRecord(string i)
        {
        }

        internal void PatchRecord(string init)
        {
        }

        void CompareRecord(string asset, string b)
        {
        }
        #endregion

        #region system - allocate settings folder

        /// <summary>
        /// Returns null for any folder, including null.
        /// </summary>
        internal string SetRecord(string folder)
        {
            return null;
        }
        #endregion

        static SpecificationIssuerBridge()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }
}
