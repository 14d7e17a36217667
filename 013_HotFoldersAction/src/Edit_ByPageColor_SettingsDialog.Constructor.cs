/*
 * Builds the settings dialog for editing an existing by-page-color filter action and applies its
 * edits. The constructor fills the color-mode and filter-mode combo boxes with localized labels
 * whose Tag holds the enum value. It then takes two snapshots: the action's current settings go
 * into currentSettings, and the settings of a newly built default action go into defaultSettings.
 * FillCurrentView and On_Ctor_Finished run only after both snapshots exist. The OK handler gives
 * the base class a callback that loads currentSettings back into d.
 */
using System;

using Utils;
using Utils.Localization;
using TaskProcessor;

namespace HotFolders.Action
{
    public partial class Edit_ByPageColor_SettingsDialog : PluginAction_SettingsDialogBase
    {
        /// <summary>
        /// Called to edit an existing action
        /// </summary>
        public Edit_ByPageColor_SettingsDialog( Filter_Action data, Filter_Action.Data d, System.Action<object, object, object> customizeDialog, ActionSettings settings )
        {
            this.d = d;
            this.customizeDialog = customizeDialog;

            Object icon;
            String dummy;
            // Only the icon is used; both string outputs go into the same dummy variable and are
            // discarded.
            data.GetVariantDescription( d.variant, out dummy, out dummy, out icon );
            Icon = icon as System.Windows.Media.ImageSource;

            InitializeComponent();
            // These assignments must follow InitializeComponent, because the named controls are
            // null until it runs.
            psh = d;
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;

            // The stored size is applied only when no customizeDialog callback is supplied and
            // both stored dimensions are positive. For example, 0 by 600 keeps the size from the
            // XAML.
            if ((customizeDialog == null) && (d.dialogWidth > 0) && (d.dialogHeight > 0))
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            ColorMode_cbx.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = T._("in color"), Tag = PrinterColorMode.Color });
            ColorMode_cbx.Items.Add(new System.Windows.Controls.ComboBoxItem { Content = T._("grayscale"), Tag = PrinterColorMode.Grayscale });

            Then_txt.Text = T._( ", then:", "Context: If... , then: ..." );

            foreach( var t in new Tuple<string, Filter_Action.Data.FilterMode>[] {
                new Tuple<string, Filter_Action.Data.FilterMode>( T._("Process only documents"), Filter_Action.Data.FilterMode.ProcessOnlyDocuments ),
                new Tuple<string, Filter_Action.Data.FilterMode>( T._("Process only pages"), Filter_Action.Data.FilterMode.ProcessOnlyPages ),
                new Tuple<string, Filter_Action.Data.FilterMode>( T._("Process all documents except those"), Filter_Action.Data.FilterMode.ProcessAllDocumentsExceptThose ),
                new Tuple<string, Filter_Action.Data.FilterMode>( T._("Process all pages except those"), Filter_Action.Data.FilterMode.ProcessAllPagesExceptThose ),
            } )
                FilterMode_cbx.Items.Add( new System.Windows.Controls.ComboBoxItem { Content = t.Item1, Tag = t.Item2 } );

            Extended_pg.ShowSearchPanel = true;

            // currentSettings gets three things in order: the task processor settings, their
            // FileInfo section and the filter data. The OK handler reads them back in that same
            // order.
            d.tpc.SaveSettings( currentSettings );
            d.tpc.SaveFileInfoSetting( currentSettings, "FileInfo" );
            Filter_Action.Data.Settings_ToIni( d, currentSettings );
            // The defaults start from a new TP_GetFileInfo created from the same settings.ss, not
            // from the edited action.
            new Filter_Action.TP_GetFileInfo( settings.ss ).SaveSettings( defaultSettings );

            // A fresh Data object for the same variant is read from defaultSettings and written
            // back into it, which adds the filter keys to the defaults.
            // ReplaceTPDefaultsToFMDefaults then adjusts the result using d.ss.
            var def = new Filter_Action.Data( new ActionSettings { ss = settings.ss }, d.variant );
            Filter_Action.Data.Settings_FromIni( def, defaultSettings );
            Filter_Action.Data.Settings_ToIni( def, defaultSettings );
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults( defaultSettings, d.ss );

            FillCurrentView();
            On_Ctor_Finished( Grid_grd );
        }

        private void Window_Loaded( object sender, System.Windows.RoutedEventArgs e )
        {
            On_Window_Loaded();
        }

        private void Ok_btn_Click( object sender, System.Windows.RoutedEventArgs e )
        {
            On_Ok_btn_Clicked( () =>
            {
                // Task processor settings, their FileInfo section and the filter data are read
                // back in the order the constructor saved them.
                d.tpc.LoadSettings( currentSettings, true );
                d.tpc.LoadFileInfoSetting( currentSettings, "FileInfo", d.tpc.fileInfo );
                Filter_Action.Data.Settings_FromIni( d, currentSettings );
            } );
        }
    }
}
