using HotFolders;
using System.Windows;
using System.States;
using System.Common;
using Utils;

namespace TorlaRiaControlPanel.Authentication
{
    public partial class WatcherIdentifierAuth : System.Common.Rules
    {
        /// <summary>
        /// AccountValue is a struct, so copies made outside a ref parameter do not share the
        /// IniFile reference field's slot.
        /// </summary>
        struct AccountValue
        {
            public IniFile facadeValue;
        };

        internal static bool ListRecord(MessageWrapper param, AppLogger second, string rule)
        {
            return true;
        }
        static bool CloneRecord(MessageWrapper info, AppLogger caller, IniFile iniFile, string asset2)
        {
            return true;
        }
        static RC ReadRecord(AppLogger logger, string cfg, string role, int instance2Y, int x3_low)
        {
            return default(RC);
        }
        /// <summary>
        /// map4 is an out parameter and must be assigned on every return path.
        /// </summary>
        internal static RC WriteRecord(string value, AccountSystemSpec cust, AppLogger state, int last2_Ptr, int sizecol3, out Rule map4)
        {
            map4 = default(Rule);
            return default(RC);
        }
        static RC CreateRecord(AppLogger ident, string result, string field)
        {
            return default(RC);
        }

        public void Setup(string name)
        {
        }
        public IniFile ViewRecord()
        {
            return null;
        }

        internal void CountRecord()
        {
        }
        internal void AssetRecord(string res)
        {
        }


        void LogoutRecord()
        {
        }

        /// <summary>
        /// Both the list and the AccountValue are passed by ref, so changes made here reach the
        /// caller's copies.
        /// </summary>
        static bool CalculateRecord(Rule spec, ref TaskFieldList visitor, ref AccountValue third)
        {
            return true;
        }

    }
}
