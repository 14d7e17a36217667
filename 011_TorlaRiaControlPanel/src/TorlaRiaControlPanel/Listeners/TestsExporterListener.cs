/*
 * Partial listener derived from RepositoryHelperException. Its static helpers ignore their inputs
 * and return fixed results: the bool helpers return true, and the RC helpers return default(RC).
 * Its instance methods do nothing, except InsertValue, which returns null.
 */
using Utils;
using HotFolders;

namespace TorlaRiaControlPanel.Listeners
{
    public partial class TestsExporterListener : Exceptions.RepositoryHelperException
    {
        internal static bool ReflectValue(System.Workers.IdentifierCustomerWorker key, AppLogger col, string temp)
        {
            return true;
        }

        private static bool AddValue(System.Workers.IdentifierCustomerWorker value, AppLogger attr, IniFile role, string t2)
        {
            return true;
        }

        /// <summary>
        /// Returns the default result code.
        /// </summary>
        private static RC GetValue(AppLogger res, string result, string field, int cont2, int cust3size)
        {
            // Done
            return default(RC);
        }

        internal static RC PrepareValue(string reference, InfoMethod reg, AppLogger tag, int caller2, int pol3_start, out Rule param4)
        {
            // An out parameter must be assigned before the method returns, so param4 always comes
            // back null to the caller.
            param4 = null;

            // Done
            return default(RC);
        }

        private static RC ManageValue(AppLogger i, string second, string rule)
        {
            // Done
            return default(RC);
        }

        public void Setup(string asset)
        {
        }

        public IniFile InsertValue()
        {
            // Done
            return null;
        }

        internal void FindValue()
        {
        }

        internal void ReadValue(string first)
        {
        }

        private void InstantiateValue()
        {
        }

        /// <summary>
        /// Both ref arguments come back unchanged, and the result is true for any rule.
        /// </summary>
        private static bool ChangeValue(Rule param, ref InitializerMethodConfig map, ref ServicePredicateExporter temp)
        {
            // Done
            return true;
        }

        /// <summary>
        /// Wraps a single IniFile field, which is null on a new instance.
        /// </summary>
        private struct ServicePredicateExporter
        {
            public IniFile _ImporterMethod;
        }
    }
}
