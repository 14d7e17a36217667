/*
 * A partial Rule subclass whose properties expose fixed values and discard assignments, and whose
 * ini load, ini save and Assign overrides leave the object unchanged. Its display properties are
 * get-only and have no backing state.
 */
using HotFolders;
using System.Windows;
using Utils;

namespace TorlaRiaControlPanel.Exceptions
{
    public partial class Event : global::HotFolders.Rule
    {
        static Event()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        public bool UseFileMask
        {
            // The setter discards value, so after setting false the getter still returns true.
            get => true;
            set
            {
            }
        }

        public int FileMaskMode
        {
            // The getter returns 0 whatever was assigned; for example, setting 2 still reads back
            // as 0.
            get => 0;
            set
            {
            }
        }

        public TypeCoercionLevel RescanPeriodUnit
        {
            // Always returns the zero value of TypeCoercionLevel.
            get => default(TypeCoercionLevel);
            set
            {
            }
        }

        public override void LoadDataFromIni(IniFile value)
        {
        }

        internal void PushEvent()
        {
        }

        public void SelectEvent(bool useparam, int polstart)
        {
        }

        public override void SaveDataToIni(IniFile res)
        {
        }

        public override void Assign(Rule value)
        {
        }
        /// <summary>
        /// Each of these display strings returns null.
        /// </summary>
        public string ActionList_Display { get => null; }
        public string Source_Display { get => null; }
        public string Priority_Display { get => null; }
        /// <summary>
        /// default(Visibility) is Visibility.Visible, the enum's zero value, so this property
        /// reports visible.
        /// </summary>
        public Visibility RuleStatus_Visibility { get => default(Visibility); }
        public string RuleStatus_Display { get => null; }
    }
}
