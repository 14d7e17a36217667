/*
 * Holds a day count and a delete flag and turns them into a summary title. UpdateData moves the
 * values between the public properties, private saved copies, and the spinner and checkbox. Only
 * GUI_TO_DIALOG reads the controls, and no case writes to them. Title and TitleFontWeight are
 * recomputed from the properties on every read.
 */
using HotFolders;
using System;
using System.Windows;
using System.Windows.Controls;
using Utils.Localization;

namespace Utils.Controls
{
    /// <summary>
    /// Logika interakcji dla klasy DeleteProcessedFiles.xaml
    /// </summary>
    public partial class DeleteProcessedFiles : CustomDialogPickerBase
    {
        #region dialog variables
        public int Days { get; set; }
        /// <summary>
        /// Saved copies of Days and DeleteProcessed: INTERNAL_TO_DIALOG fills them and
        /// DIALOG_TO_INTERNAL copies them back, restoring the earlier values.
        /// </summary>
        private int _s_days;

        public bool DeleteProcessed { get; set; }

        private bool _s_deleteProcessed;
        #endregion

        public DeleteProcessedFiles()
        {
            InitializeComponent();
        }

        public override void Deserialize(Utils.IniFile ini, string section, string name)
        {
        }

        public override void Serialize(Utils.IniFile ini, string section, string name)
        {
        }

        #region other elements
        public override void UpdateData(ActualData ad)
        {
            switch (ad)
            {
                case ActualData.INTERNAL_TO_DIALOG:
                    _s_days = Days;
                    _s_deleteProcessed = DeleteProcessed;
                    break;
                case ActualData.DIALOG_TO_INTERNAL:
                    Days = _s_days;
                    DeleteProcessed = _s_deleteProcessed;
                    break;
                case ActualData.GUI_TO_DIALOG:
                    Days = (int)Days_spn.Value;
                    // Comparing with true makes an unset (null) check state count as not checked.
                    DeleteProcessed = Delete_cbx.IsChecked == true;
                    break;
            }
        }

        public override string Title
        {
            get
            {
                // The flag wins over Days: unchecked gives "Never" for any Days, Days 1 picks the
                // singular text, and Days 5 gives "After 5 days".
                if (!DeleteProcessed)
                    return T._("Never");
                else if (Days == 1)
                    return T._("After 1 day");
                else
                    return String.Format(T._("After {0} days"), Days);
            }
        }

        public override System.Windows.FontWeight TitleFontWeight
        {
            get
            {
                return DeleteProcessed ? FontWeights.Bold : FontWeights.Normal;
            }
        }


        #endregion other elements
    }

}
