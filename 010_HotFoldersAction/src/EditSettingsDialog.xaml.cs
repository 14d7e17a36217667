/*
 * Edits the settings of an action that runs an external application or C# script. Values move
 * between the action's Data object, the currentSettings and defaultSettings ini objects, and one
 * of two views: a grid of regular controls or an extended property grid. The constructor writes
 * the Data into currentSettings and a new Data into defaultSettings, then fills the view. The
 * Regular/Extended ToIni/FromIni overrides sync each view with an ini. The OK handler hands the
 * base a callback that reads currentSettings back into the Data. Macro menus insert placeholders
 * into the command-line parameters box.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;

using Utils;
using Utils.Controls;
using Utils.Localization;
using HotFolders;
using HotFolders.Action;

namespace HotFolders.Action
{
    public partial class EditSettingsDialog : PluginAction_SettingsDialogBase
    {
        public EditSettingsDialog(RunCustomApplication_Action data, RunCustomApplication_Action.Data d, EditSettingsData esdata)
        {
            // Each entry pairs a localized display name with its macro token. The same array feeds
            // the parameters box's known names, the right-click menu and the button menu, so a
            // macro added here appears in all three.
            macroList = new Tuple<string, object>[]
            {
                new Tuple<string, object>(T._("Source document name"), "*SrcFileName"),
                new Tuple<string, object>(T._("Source document extension"), "*SrcFileExt"),
                new Tuple<string, object>(T._("Source document full path"), "*SrcFileFullpath"),
                new Tuple<string, object>(T._("Source document folder path"), "*SrcFileFolder"),
            };

            this.d = d;
            customizeDialog = esdata.customizeDialog;

            Icon = data.Image as System.Windows.Media.ImageSource;
            InitializeComponent();
            // These assignments hand the shared fields the data object and the named controls
            // created by InitializeComponent, so they must follow that call.
            psh = d;
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = null;
            Extended_pg.ShowSearchPanel = false;
            // The saved size is used only when no customizeDialog is supplied and both saved
            // dimensions are positive. A zero from a fresh Data therefore keeps the size set in
            // XAML.
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }
            if (esdata.additionalResourceDict != null)
            {
                // additionalResourceDict must be an absolute URI string, or the Uri constructor
                // throws.
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });
            }
            ContextMenuMacrosHelper.AddMacroNamesTo(CmdlineParameters_edt.AddMacroName, macroList);

            if (!esdata.enableExtendedFeatures)
            {
                Cs_sbr.Visibility = Visibility.Collapsed;
            }

            // currentSettings holds the editable snapshot, while defaultSettings receives the
            // values of a newly constructed Data.
            d.ToIni(currentSettings);
            
            RunCustomApplication_Action.Data emptyd = new RunCustomApplication_Action.Data();
            emptyd.ToIni(defaultSettings);

            // Called only after both ini objects have been filled.
            FillCurrentView();

            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();

            // Focus goes to the TextBox named Inner_edt inside Path_edt. It is found by walking
            // the visual tree, which exists only once the window has loaded, so this cannot run in
            // the constructor.
            TextBox te = Func.FindVisualChild(Path_edt, x => x is TextBox tb && tb.Name == "Inner_edt") as TextBox;
            if(te != null) te.Focus();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            On_Ok_btn_Clicked(() =>
            {
                // Edits reach the action only through this copy from currentSettings into d.
                d.FromIni(currentSettings);
            });
        }

        private void CheckBoxChanged(object sender, RoutedEventArgs e)
        {
            // Checking the box swaps the property grid for the script editor. Unchecking also
            // clears the line:column readout, which tracks the now hidden editor.
            if (RunCsScript_cbx.IsChecked == true)
            {
                Extended_pg.Visibility = Visibility.Collapsed;
                Script_edt.Visibility = Visibility.Visible;
            }
            else
            {
                Extended_pg.Visibility = Visibility.Visible;
                Script_edt.Visibility = Visibility.Collapsed;
                LineCol_txt.Text = "";
            }
        }
        

        protected override void RegularViewToIni(IniFile ini)
        {
            // Invalid path characters in the command become '_' before saving, while arguments are
            // stored exactly as typed.
            ini.SetString("Settings", "Command", ((TextBox)Path_edt).Text.EscapeInvalidPathChars("Invalid characters in path", '_'));
            ini.SetString("Settings", "CommandArguments", CmdlineParameters_edt.Text);
            ini.SetBool("Settings", "RunCommandInHiddenMode", RunInHiddenMode_cbx.IsChecked == true);
            ini.SetBool("Settings", "WaitCommand", Wait_cbx.IsChecked == true);
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            ((TextBox)Path_edt).Text = ini.GetString("Settings", "Command", "");
            CmdlineParameters_edt.Text = ini.GetString("Settings", "CommandArguments", "");
            RunInHiddenMode_cbx.IsChecked = ini.GetBool("Settings", "RunCommandInHiddenMode", false);
            Wait_cbx.IsChecked = ini.GetBool("Settings", "WaitCommand", false);

            // An empty property name signals that every bound property has changed.
            OnPropertyChanged("");
        }


        protected override void ExtendedViewToIni(IniFile ini)
        {
            // The base writes the grid values first. The script flag and text are then written
            // from their own controls, since the grid does not hold them.
            base.ExtendedViewToIni(ini);
            ini.SetBool("Settings", "RunCsScript", RunCsScript_cbx.IsChecked == true);
            ini.SetString("Settings", "CsScript", Script_edt.Text);
        }

        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // The grid gets five entries, including CheckReturnCode, which the regular view
            // neither shows nor writes. The script template below is used only when the ini has no
            // CsScript key.
            PropertyItemList list = new PropertyItemList();
            list.AddString("Settings", "Settings", "Command", T._("Path to application or script file"), ini.GetString("Settings", "Command", ""));
            list.AddString("Settings", "Settings", "CommandArguments", T._("Command line parameters"), ini.GetString("Settings", "CommandArguments", ""));
            list.AddBool("Settings", "Settings", "RunCommandInHiddenMode", T._("Run in hidden mode"), ini.GetBool("Settings", "RunCommandInHiddenMode", false), false);
            list.AddBool("Settings", "Settings", "WaitCommand", T._("Wait until process is finished"), ini.GetBool("Settings", "WaitCommand", false), false);
            list.AddBool("Settings", "Settings", "CheckReturnCode", T._("Check return code"), ini.GetBool("Settings", "CheckReturnCode", false), false);
            RunCsScript_cbx.IsChecked = ini.GetBool("Settings", "RunCsScript", false);
            Script_edt.Text = ini.GetString("Settings", "CsScript", 
@"#--- CS script API: predefined variables ---
# in-out string docFilepath = ""..."" : current document file path; You can rename it or put another file path instead of it
# out    string logText = ""..."" : write this text into Application log file if not empty
# in-out bool   continueCurrentChain = true : break root actions chain if 'False'
# in-out bool   result = True : ignore any work result of script if 'False'
# in-out bool   pauseRule = False : pause rule activity if 'True'
#---

from System import *

#ENTER YOU CODE HERE...
");
            Extended_pg.FromList(list);
        }


        private void Script_edt_SelectionChanged(object sender, RoutedEventArgs e)
        {
            int carretIdx = Script_edt.CaretIndex;
            int lineIdx = Script_edt.GetLineIndexFromCharacterIndex(carretIdx);
            int colIdx = lineIdx >= 0 ? carretIdx - Script_edt.GetCharacterIndexFromLineIndex(lineIdx) : -1;
            if (colIdx >= 0 && lineIdx >= 0) LineCol_txt.Text = $"{lineIdx + 1}:{colIdx + 1}";
            else LineCol_txt.Text = "";
        }

        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            // The submenu is added only once: a menu tagged "empty" receives it, then the tag is
            // cleared so later openings do not add another.
            if (sender is RichTextBoxWithMacros rtb && rtb.ContextMenu.Tag as string == "empty")
            {
                MenuItem mnu = new MenuItem { Header = T._("Add macros") };
                rtb.ContextMenu.Items.Add(mnu);
                ContextMenuMacrosHelper.AddMacrosToContextMenu(mnu.Items, macroList, OnContextMenuItemSelected);
                rtb.ContextMenu.Tag = null;
            }
        }

        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            ContextMenu cm = new ContextMenu();
            ContextMenuMacrosHelper.AddMacrosToContextMenu(cm.Items, macroList, OnContextMenuItemSelected);

            // For a MacrosTextBox the menu opens below its templated Icon_btn. Any other sender
            // anchors the menu to itself.
            UIElement element = sender as UIElement;
            if (sender is MacrosTextBox mtb)
            {
                element = mtb.Template.FindName("Icon_btn", mtb) as Button;
            }
            cm.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            cm.PlacementTarget = element;
            cm.IsOpen = true;
        }

        private void OnContextMenuItemSelected(object sender, RoutedEventArgs e)
        {
            // Only items with a string Tag insert anything. The tag is converted to the local
            // pattern and always goes into the parameters box.
            if (sender is MenuItem mnu && mnu.Tag is string msg)
            {
                CmdlineParameters_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(msg));
            }
        }


        /// <summary>
        /// The action data being edited; the OK callback writes the final settings back into this
        /// object.
        /// </summary>
        RunCustomApplication_Action.Data d;
        private readonly Tuple<string, object>[] macroList;
    }
}
