/*
 * Provides the settings window for the Break variant. The constructor wires its named controls
 * into the base dialog, restores a saved window size, and loads the current settings from the
 * shared Data object and the defaults from a fresh Data_Break into separate INI objects. On OK,
 * the current INI is copied back into that Data object, which EditSettings then serializes.
 */
using System;
using System.Windows;
using T = Utils.Localization.T;
using Utils;
using Utils.Controls;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for editsetting_break.xaml
    /// </summary>
    public partial class Break_SettingsDialog : PluginAction_SettingsDialogBase
    {
        ExecutionLogic_Action.Data d;

        public Break_SettingsDialog(ExecutionLogic_Action data, ExecutionLogic_Action.Data d, Action<object,object,object> customizeDialog)
        {
            this.d = d;
            this.customizeDialog = customizeDialog;

            // An unknown variant yields a null image, which leaves the window without an icon.
            data.GetVariantDescription(d.variant, out _, out _, out object image);
            Icon = image as System.Windows.Media.ImageSource;

            InitializeComponent();

            // These assignments must follow InitializeComponent, because the named controls exist
            // only after it runs.
            this.psh = d;
            this.extended_pg = Extended_pg;
            this.regular_grd = Regular_grd;
            this.extended_grd = Extended_grd;
            this.delim = Delim;

            // A size is restored only when no customizeDialog callback is given and both values
            // are positive; the -1 default leaves the XAML size.
            if (customizeDialog is null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            Extended_pg.ShowSearchPanel = true;

            ExecutionLogic_Action.Data.Settings_ToIni(d, currentSettings);
            new ExecutionLogic_Action.Data_Break().ToIni(defaultSettings);

            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, d.ss);
            FillCurrentView();

            On_Ctor_Finished(Grid_grd);
        }

        void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            On_Ok_btn_Clicked(() =>
            {
                // Writes the edited values into d; EditSettings then serializes d only when
                // ShowDialog returns true.
                ExecutionLogic_Action.Data.Settings_FromIni(d, currentSettings);
            });
        }

        protected override void RegularViewToIni(IniFile ini)
        {
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            OnPropertyChanged(null);
        }

        protected override void ExtendedViewFromIni(IniFile ini)
        {
            PropertyItemList list = new PropertyItemList();
            string cat = T._("Settings");

            Extended_pg.FromList(list);
        }
    }
}
