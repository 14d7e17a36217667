/*
 * Settings dialog for a convert action with XPS output. It edits the output folder, whether output
 * goes to that folder, and what happens to existing files, and it adds an XPS format section to
 * the extended grid. The constructor snapshots currentSettings from the communicator with d's
 * folder and save-mode values laid over it, and defaultSettings from a fresh TP_Cnv2Any with fixed
 * defaults. The regular view round-trips through RegularViewToIni and RegularViewFromIni, and the
 * property grid is built in ExtendedViewFromIni. The OK callback loads currentSettings into the
 * communicator and copies the folder keys into d; no output-format key is kept in d here.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
	/// <summary>
	/// Interaction logic for EditSetting_2Xps.xaml
	/// </summary>
	public partial class Edit_2Xps_SettingsDialog : PluginAction_SettingsDialogBase
	{

		/// <summary>
		/// Action data under edit. It is changed only in the OK callback.
		/// </summary>
		private Convert2Any_Action.Data d;
		private ActionSettings settings;

		public string OutputFolder { get; set; }
		public ExistingFileMode ExistingFileAction { get; set; }
		public bool OverwriteExistingFile { get; set; }
		/// <summary>
		/// Notifying with a null name makes bindings re-read the two derived visibility properties
		/// as well.
		/// </summary>
		public bool SaveToUserSpecifiedFolder
		{
			get => _saveToUserSpecifiedFolder;
			set
			{
				_saveToUserSpecifiedFolder = value;
				OnPropertyChanged(null);
			}
		}

		/// <summary>
		/// Collapsed unless saving to a user folder. After that, checkbox mode shows it and combo
		/// box mode hides it while keeping its layout space.
		/// </summary>
		public Visibility CheckBoxVisible
		{
			get
			{
				if (!SaveToUserSpecifiedFolder)
					return Visibility.Collapsed;
				return showAllExistingFileActions ? Visibility.Hidden : Visibility.Visible;
			}
		}

		/// <summary>
		/// Opposite of CheckBoxVisible, so at most one existing-file control is visible at a time.
		/// </summary>
		public Visibility ComboBoxVisible
		{
			get
			{
				if (!SaveToUserSpecifiedFolder)
					return Visibility.Collapsed;
				return showAllExistingFileActions ? Visibility.Visible : Visibility.Hidden;
			}
		}


		/// <summary>
		/// True selects the full combo box and false selects the overwrite checkbox. It is reset on
		/// every RegularViewFromIni.
		/// </summary>
		private bool showAllExistingFileActions = true;
		private bool _saveToUserSpecifiedFolder;

		public Edit_2Xps_SettingsDialog(Convert2Any_Action data, Convert2Any_Action.Data d, EditSettingsData esdata )
		{
			this.d = d;
			this.settings = esdata.settings;
			this.customizeDialog = esdata.customizeDialog;

			object icon;
			string name, description;
			data.GetVariantDescription(d.variant, out name, out description, out icon);
			this.Icon = icon as ImageSource;

			this.InitializeComponent();

			if (esdata.additionalResourceDict != null)
			{
				this.Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });
			}

			this.psh = d;

			this.extended_pg = Extended_pg;
			this.regular_grd = Regular_grd;
			this.extended_grd = Extended_grd;
			this.delim = Delim;
			this.minExtendedWidth = 830;
			this.minExtendedHeight = 630;

			// The stored size is used only without a customize dialog and when both values are
			// above zero.
			if (this.customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
			{
				this.BeginInit();
				this.Width = d.dialogWidth;
				this.Height = d.dialogHeight;
				this.EndInit();
			}

			// The Tag holds the enum value that the selection maps back to.
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.User), Tag = ExistingFileMode.User });
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.File), Tag = ExistingFileMode.File });
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Ask), Tag = ExistingFileMode.Ask });


			this.Extended_pg.ShowSearchPanel = true;

			// Create current settings
			((Communicator)d.tpc).SaveSettings(currentSettings);
			// Set after the communicator's save so that d's folder and save mode override those
			// two keys.
			currentSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", d.saveToUserSpecifiedFolder);
			currentSettings.SetString("Convert", "OutFolder", d.outputFolder);
		
			// Create default settings
			new Convert2Any_Action.TP_Cnv2Any(data, esdata.settings.ss, esdata.useOCR).SaveSettings(defaultSettings);

			// Default output goes to the user folder, using the rule's default output folder.
			defaultSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", true);
			defaultSettings.SetString("Convert", "OutFolder", settings.GetDefaultOutputFolder());

			PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);

			FillCurrentView();

			On_Ctor_Finished(this.Grid_grd);
		}


		#region Event Handlers

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			this.On_Window_Loaded();
		}


		private void Ok_btn_Click(object sender, RoutedEventArgs e)
		{
			// Text containing "{*" bypasses CheckOutputFolder. A failed check exits before
			// On_Ok_btn_Clicked, so d stays unchanged.
			if (!OutputFolder.Contains("{*") && !this.CheckOutputFolder(settings.rule, OutputFolder))
				return;
			this.On_Ok_btn_Clicked(() =>
			{
				d.tpc.LoadSettings(currentSettings, true);
				d.outputFolder = currentSettings.GetString("Convert", "OutFolder", "");  
				// A mapped-drive path is replaced by its UNC equivalent only when the lookup
				// succeeds.
				if (Win32.TryGetUNCPathFromMappedDrive(d.outputFolder, out string uncPath))
				{
					d.outputFolder = uncPath;
				}
				d.saveToUserSpecifiedFolder = currentSettings.GetBool("Convert", "SaveToUserSpecifiedFolder", true);    
			});
		}


		#endregion

		#region Customize views

		protected override void RegularViewToIni(IniFile ini)
		{
			ini.SetString("Convert", "OutFolder", this.OutputFolder);
			ini.SetBool("Convert", "SaveToUserSpecifiedFolder", this.SaveToUserSpecifiedFolder);

			ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);
			// In combo box mode the chosen mode is stored as its int value; in checkbox mode 1 or
			// 0 is stored from the overwrite box.
			if (showAllExistingFileActions == true)
			{
				ini.SetInt("Convert", "ExistingFileActions", (int)ExistingFileAction);
			}
			else
			{
				ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);
			}
		}

		protected override void RegularViewFromIni(IniFile ini)
		{
			OutputFolder = ini.GetString("Convert", "OutFolder", "");
			SaveToUserSpecifiedFolder = ini.GetBool("Convert", "SaveToUserSpecifiedFolder", true);

			OverwriteExistingFile = ini.GetInt("Convert", "ExistingFileActions", 0) == 1;
		
			// A missing key reads as 0 cast to ExistingFileMode.
			ExistingFileAction = (ExistingFileMode)ini.GetInt("Convert", "ExistingFileActions", 0);
			// A stored Skip or Ask keeps the full combo box; User or File switch to the checkbox.
			OverwriteExistingFile = ExistingFileAction == ExistingFileMode.File;
			showAllExistingFileActions = ExistingFileAction != ExistingFileMode.User && ExistingFileAction != ExistingFileMode.File;

			// One notification covers every bound property after they are all updated.
			OnPropertyChanged(null);
		}

		/// <summary>
		/// Fills the grid from the communicator's sections, drops Grayscale and DstPwd, adds an
		/// output-folder picker, and adds the XPS format section under its own ini section.
		/// </summary>
		protected override void ExtendedViewFromIni(IniFile ini)
		{
			// The section name is "OutFormat_" followed by the XPS format's Name.
			String s_XpsSect = "OutFormat_"+d.tpc.S_Xps.Name;
			PropertyItemList pil = new PropertyItemList();
			d.tpc.Set_Communicator_PIL(pil, ref ini);
			d.tpc.Set_Convert_PIL(pil, ref ini);
			pil.RemoveItem("Convert", "Grayscale");
			TaskInvoker.Set_BlankPages_PIL(pil, ref ini);
			d.tpc.Set_FormatLoadingSettings_PIL(pil, ref ini);
			pil.AddFolderPicker("", "Convert", "OutFolder", T._("Output folder"), ini.GetString("Convert", "OutFolder", ""), settings.GetDefaultOutputFolder());

			d.tpc.S_Xps.Set_Format_PIL(pil, ref ini, s_XpsSect, T._("Output format XPS"));

			((Communicator)d.tpc).Set_CommunicatorFileExts_PIL(pil, ref ini, T._("File extension aliases"));
			pil.RemoveItemByGroupName("Files and folders", "DstPwd");
			Extended_pg.FromList(pil);
		}


		#endregion

		/// <summary>
		/// The macro submenu is added once. The "empty" Tag gates the work and is cleared after the
		/// menu is filled.
		/// </summary>
		private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (sender is FolderTextBoxWithMacros fnTb && fnTb.ContextMenu.Tag as string == "empty")
			{
				// Uses the output-path macro list, or the general file-path list if that is null.
				var v = MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false) ?? MacrosWrapper.Get_FilepathTemplate_MacroList(false);

				Utils.Controls.ContextMenuMacrosHelper.AddMacroNamesTo(OutputFolder_edt.AddMacroName, v);
				var sep = new MenuItem() { Header = T._("Output folder macro") };
				fnTb.ContextMenu.Items.Add(sep);
				ContextMenuMacrosHelper.AddMacrosToContextMenu(sep.Items, v, MenuItem_Click);
				fnTb.ContextMenu.Tag = null;
			}
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Ignores items without a string Tag. The tag is converted to the local pattern before
			// it is inserted at the caret or selection.
			if (sender is MenuItem mi && mi.Tag is string tag)
			{
				OutputFolder_edt.InsertMacroAtSelectionOrCaretPosition(Utils.Controls.ContextMenuMacrosHelper.ReplaceToLocalPattern(tag));
			}
		}
	}
} // namespace HotFolders.Action
