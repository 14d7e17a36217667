/*
 * Runs the settings dialog for the copy action, which has a regular view bound to the public
 * properties and an extended property-grid view. The constructor loads currentSettings from the
 * Data passed in and defaultSettings with fixed defaults, then renders the current view. The
 * RegularView and ExtendedView overrides move values between the INI and each view. On OK, once
 * the folder check passes, the values in currentSettings are copied back into that same Data,
 * which CopyTo_Action.EditSettings then serializes.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using Utils.Controls;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for EditSetting.xaml
    /// </summary>
    public partial class EditSettingsDialog : PluginAction_SettingsDialogBase
    {
        // ************
        // Properties
        // ************
        public string OutputFolder { get; set; }
        /// <summary>
        /// The regular view holds the existing-file mode twice: as the enum for the combo box and
        /// as a boolean for the overwrite check box.
        /// </summary>
        public Utils.ExistingFileMode ExistingFileAction { get; set; }
        public bool OverwriteExistingFile { get; set; }

        /// <summary>
        /// At any time only one of the check box and the combo box is visible, chosen by
        /// showAllExistingFileActions; Hidden keeps the layout space of the other.
        /// </summary>
        public Visibility CheckBoxVisible { get { return showAllExistingFileActions ? Visibility.Hidden : Visibility.Visible; } }
        public Visibility ComboBoxVisible { get { return showAllExistingFileActions ? Visibility.Visible : Visibility.Hidden; } }

        // ************
        // Privates
        // ************
        ///<summary>plugin`s internal type that keep data</summary>
        readonly CopyTo_Action.Data d;

        /// <summary>
        /// Recomputed from the stored mode each time RegularViewFromIni runs.
        /// </summary>
        bool showAllExistingFileActions = true;

        readonly ActionSettings settings;

        /// <summary>
        /// Built once in the constructor and shared by the text box's context menu and the macros
        /// button menu.
        /// </summary>
        readonly Tuple<string, object>[] macroList = null;

        // ************
        // Constructor
        // ************
        public EditSettingsDialog(CopyTo_Action data, CopyTo_Action.Data d, EditSettingsData esdata) : base()
        {
            this.d = d;
            this.settings = esdata.settings;
            this.customizeDialog = esdata.customizeDialog;
            // The as-cast leaves the icon null when the action has no image resource.
            this.Icon = data.Image as System.Windows.Media.ImageSource;

            this.macroList = Utils.MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false);

            // Named controls such as Extended_pg exist only after InitializeComponent, so the
            // assignments below must follow it.
            InitializeComponent();

            if (esdata.additionalResourceDict != null)
                this.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });

            // Registers the Data as the settings helper, and the grids of both views, with the
            // base class.
            this.psh = d;
            base.extended_pg = Extended_pg;
            base.regular_grd = Regular_grd;
            base.extended_grd = Extended_grd;
            base.delim = Delim;

            // override default dialog size with saved values
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                // The saved size is applied only when there is no customization object and both
                // stored values are positive, so the -1 defaults keep the size from the XAML.
                BeginInit();
                this.Width = d.dialogWidth;
                this.Height = d.dialogHeight;
                EndInit();
            }

            Utils.Controls.ContextMenuMacrosHelper.AddMacroNamesTo(NameTemplate_edt.AddMacroName, macroList);

            // The combo box offers only these three modes, in this order; each item's Tag carries
            // its enum value.
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = Utils.LocalizedEnums.GetNameOf_ExistingFileMode(Utils.ExistingFileMode.AddUnique), Tag = Utils.ExistingFileMode.AddUnique });
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = Utils.LocalizedEnums.GetNameOf_ExistingFileMode(Utils.ExistingFileMode.Overwrite), Tag = Utils.ExistingFileMode.Overwrite });
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = Utils.LocalizedEnums.GetNameOf_ExistingFileMode(Utils.ExistingFileMode.Skip), Tag = Utils.ExistingFileMode.Skip });

            Extended_pg.ShowSearchPanel = false;

            // currentSettings uses the same section and key names as Data, so the views and the OK
            // handler work from one INI.
            currentSettings.SetString("Settings", "OutFolder", d.outputFolder);
            currentSettings.SetInt("Settings", "ExistingFileActions", (int)d.existingFileMode);
            currentSettings.SetBool("Settings", "RestoreSubfolders", d.restoreSubfolders);
            currentSettings.SetInt("Settings", "AttachmentsAction", (int)d.attachmentsAction);

            // Defaults: the settings' default output folder, AddUnique, subfolders restored and
            // attachments ignored.
            defaultSettings.SetString("Settings", "OutFolder", esdata.settings.GetDefaultOutputFolder());
            defaultSettings.SetInt("Settings", "ExistingFileActions", (int)Utils.ExistingFileMode.AddUnique);
            defaultSettings.SetBool("Settings", "RestoreSubfolders", true);
            defaultSettings.SetInt("Settings", "AttachmentsAction", (int)CopyTo_Action.Data.AttachmentsAction.IgnoreAttachments);

            this.FillCurrentView();
            this.On_Ctor_Finished(Grid_grd);
        }

        // ************
        // Control Events
        // ************
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            this.On_Window_Loaded();
            NameTemplate_edt.Focus();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // A folder containing "{*" skips the check; any other value must pass
            // CheckOutputFolder for the current rule, or the dialog stays open.
            if (!OutputFolder.Contains("{*") && !this.CheckOutputFolder(this.settings.rule, OutputFolder))
                return;

            On_Ok_btn_Clicked(() =>
            {
                // The callback reads the final values from currentSettings, not from the bound
                // properties.
                d.outputFolder = currentSettings.GetString("Settings", "OutFolder");
                // A folder on a mapped drive is stored as its UNC path.
                if(Utils.Win32.TryGetUNCPathFromMappedDrive(d.outputFolder, out string uncfolder))
                    d.outputFolder = uncfolder;

                d.existingFileMode = (Utils.ExistingFileMode)currentSettings.GetInt("Settings", "ExistingFileActions");
                d.restoreSubfolders = currentSettings.GetBool("Settings", "RestoreSubfolders", true);
                d.attachmentsAction = (CopyTo_Action.Data.AttachmentsAction)currentSettings.GetInt("Settings", "AttachmentsAction");
            });
        }

        /// <summary>
        /// The last write to ExistingFileActions wins: the combo value when the combo box is shown,
        /// otherwise 1 or 0 from the check box.
        /// </summary>
        protected override void RegularViewToIni(Utils.IniFile ini)
        {
            ini.SetString("Settings", "OutFolder", OutputFolder);
            ini.SetInt("Settings", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);

            if (showAllExistingFileActions)
                ini.SetInt("Settings", "ExistingFileActions", (int)ExistingFileAction);
            else
                ini.SetInt("Settings", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);
        }

        protected override void RegularViewFromIni(Utils.IniFile ini)
        {
            OutputFolder = ini.GetString("Settings", "OutFolder");
            // The value is read as a plain integer and reinterpreted in the next lines; the line after
            // next replaces the result of this line.
            OverwriteExistingFile = (ini.GetInt("Settings", "ExistingFileActions") == 1);
            ExistingFileAction = (Utils.ExistingFileMode)ini.GetInt("Settings", "ExistingFileActions");
            OverwriteExistingFile = (ExistingFileAction == Utils.ExistingFileMode.Overwrite);
            // The full combo box is shown for any stored mode other than AddUnique or Overwrite;
            // those two show the overwrite check box.
            showAllExistingFileActions = (ExistingFileAction != Utils.ExistingFileMode.AddUnique && ExistingFileAction != Utils.ExistingFileMode.Overwrite);

            // A null property name tells WPF bindings that every property changed, which refreshes
            // the whole regular view, including both Visibility properties.
            OnPropertyChanged(null);
        }

        protected override void ExtendedViewFromIni(Utils.IniFile ini)
        {
            // Each control is tied to the same section and key the regular view uses, with the
            // value from the INI and a default.
            Utils.Controls.PropertyItemList extended_controls = new Utils.Controls.PropertyItemList();

            extended_controls.AddFolderPicker(null, "Settings", "OutFolder", Utils.Localization.T._("Output folder"), ini.GetString("Settings", "OutFolder"), settings.GetDefaultOutputFolder());
            // Unlike the combo box, this list offers every ExistingFileMode name, with 0 as its
            // default.
            extended_controls.AddListBox(null, "Settings", "ExistingFileActions", Utils.Localization.T._("Existing file action"), ini.GetInt("Settings", "ExistingFileActions"), 0, Utils.LocalizedEnums.NamesOf<Utils.ExistingFileMode>(Utils.LocalizedEnums.GetNameOf_ExistingFileMode));
            extended_controls.AddBool(null, "Settings", "RestoreSubfolders", Utils.Localization.T._("Restore subfolders"), ini.GetBool("Settings", "RestoreSubfolders", true), true);

            string section = Utils.Localization.T._("Attachments");
            var attachmentsActions = new List<Tuple<string, int>>();
            // One entry per enum value in declaration order, paired with its integer; a value with
            // no case here keeps its enum name as caption.
            foreach (CopyTo_Action.Data.AttachmentsAction val in Enum.GetValues(typeof(CopyTo_Action.Data.AttachmentsAction)))
            {
                string caption = val.ToString();
                switch (val)
                {
                    case CopyTo_Action.Data.AttachmentsAction.IgnoreAttachments: caption = Utils.Localization.T._("Ignore attachments"); break;
                    case CopyTo_Action.Data.AttachmentsAction.KeepAttachmentsOnly: caption = Utils.Localization.T._("Keep attachments only"); break;
                    case CopyTo_Action.Data.AttachmentsAction.KeepBothContainerAndAttachments: caption = Utils.Localization.T._("Keep both file container and file attachments"); break;
                }
                attachmentsActions.Add(new Tuple<string, int>(caption, (int)val));
            }
            // Placed under the localized Attachments section, defaulting to IgnoreAttachments.
            var v = extended_controls.AddListBox(
                section,
                "Settings", "AttachmentsAction", Utils.Localization.T._("Action"),
                ini.GetInt("Settings", "AttachmentsAction"),
                (int)CopyTo_Action.Data.AttachmentsAction.IgnoreAttachments,
                attachmentsActions);

            v.HelpTooltip = Utils.Localization.T._(
"Choose what to do when copying files with attachments. " +
"By default, attached files are ignored. You can choose to keep both the container and attachment(s), or only the attachments. " +
"A container is a file that may contain attachments, such as an Outlook message (MSG) or a PDF Portfolio file. " +
"Containers can have the following formats: MSG, EML, EMLX, ICS, PDF, PST, OST, P7M.");

            Extended_pg.FromList(extended_controls);
        }

        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The menu is filled only on its first opening: the "empty" tag marks a menu not yet
            // filled and is cleared afterward.
            if (sender is FolderTextBoxWithMacros txt && "empty".Equals(txt.ContextMenu.Tag))
            {
                Utils.Controls.ContextMenuMacrosHelper.AddMacrosToContextMenu(txt.ContextMenu.Items, macroList, OnContextMenuItemSelected);
                txt.ContextMenu.Tag = null;
            }
        }

        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            var cm = new ContextMenu();
            Utils.Controls.ContextMenuMacrosHelper.AddMacrosToContextMenu(cm.Items, macroList, OnContextMenuItemSelected);
            UIElement menubutton = sender as UIElement;

            // For a macros text box the menu is anchored to the Icon_btn button in its template
            // instead of to the sender.
            if (sender is Utils.Controls.MacrosTextBox tb)
                menubutton = tb.Template.FindName("Icon_btn", tb) as Button;

            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.PlacementTarget = menubutton;
            cm.IsOpen = true;
        }

        private void OnContextMenuItemSelected(object sender, RoutedEventArgs e)
        {
            // The item's Tag holds the macro text; it is converted to the local pattern and
            // inserted at the selection or caret.
            if ((sender is MenuItem menuItem) && (menuItem.Tag is string str))
                NameTemplate_edt.InsertMacroAtSelectionOrCaretPosition(Utils.Controls.ContextMenuMacrosHelper.ReplaceToLocalPattern(str));
        }
    }
}
