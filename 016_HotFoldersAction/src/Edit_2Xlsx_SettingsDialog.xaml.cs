/*
 * Settings dialog for a convert action that writes spreadsheet or document output in XLSX, ODS or
 * DOC. The constructor builds two IniFile snapshots. currentSettings comes from the action's
 * communicator, with the folder, save-mode and format fields of d laid over it. defaultSettings
 * comes from a fresh TP_Cnv2Any with fixed defaults. FillCurrentView then fills the views from
 * these snapshots, and the regular and extended views round-trip through IniFile in the override
 * methods. The OK callback loads currentSettings into the communicator and copies the Convert keys
 * back into d.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;
using Action = HotFolders.Action;

namespace HotFolders.Action
{
	/// <summary>
	/// Interaction logic for EditSetting_2Xlsx.xaml
	/// </summary>
	public partial class Edit_2Xlsx_SettingsDialog : PluginAction_SettingsDialogBase
	{

		/// <summary>
		/// Action data being edited. It is read in the constructor and written back only inside the
		/// OK callback.
		/// </summary>
		private Convert2Any_Action.Data d;
		private ActionSettings settings;

		public string OutputFolder { get; set; }
		public ExistingFileMode ExistingFileAction { get; set; }
		public bool OverwriteExistingFile { get; set; }
		public FileType OutputFormat { get; set; }
		/// <summary>
		/// The setter raises change notification with a null name, so bindings also re-read
		/// CheckBoxVisible and ComboBoxVisible, which are derived from this value.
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
		/// Collapsed when output does not go to a user folder. Otherwise it is Visible in checkbox
		/// mode and Hidden, which still takes layout space, in combo box mode.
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
		/// Mirror of CheckBoxVisible: when saving to a user folder, exactly one of the two controls
		/// is Visible.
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
		/// Selects the combo box (true) or the overwrite checkbox (false) for the existing-file
		/// setting. RegularViewFromIni recomputes it from the stored mode.
		/// </summary>
		private bool showAllExistingFileActions = true;
		private bool _saveToUserSpecifiedFolder;

		public Edit_2Xlsx_SettingsDialog(Convert2Any_Action data, Convert2Any_Action.Data d, EditSettingsData esdata )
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

			psh = d;

			this.extended_pg = Extended_pg;
			this.regular_grd = Regular_grd;
			this.extended_grd = Extended_grd;
			this.delim = Delim;
			this.minExtendedWidth = 830;
			this.minExtendedHeight = 630;

			// A saved size is applied only to the uncustomized dialog and only when both
			// dimensions are positive. For example, a stored width of 0 keeps the XAML size.
			if (this.customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
			{
				this.BeginInit();
				this.Width = d.dialogWidth;
				this.Height = d.dialogHeight;
				this.EndInit();
			}

			// Each item carries its ExistingFileMode in Tag, so a selection maps back to the enum
			// without parsing the localized text.
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.User), Tag = ExistingFileMode.User });
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.File), Tag = ExistingFileMode.File });
			this.ExistingFileAction_cbx.Items.Add(new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Ask), Tag = ExistingFileMode.Ask });

			// Items show the enum name upper-cased (Xlsx becomes "XLSX") and keep the enum itself
			// in Tag.
			foreach (var ft in new FileType[] { FileType.Xlsx, FileType.Ods, FileType.Doc })
			{
				this.OutputFormat_cbx.Items.Add(new ComboBoxItem() { Content = ft.ToString().ToUpperInvariant(), Tag = ft });
			}

			this.Extended_pg.ShowSearchPanel = true;

			// Create current settings
			((Communicator)d.tpc).SaveSettings(currentSettings);
			// These keys are set after the communicator's save, so d's own folder, save mode and
			// format win for them.
			currentSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", d.saveToUserSpecifiedFolder);
			currentSettings.SetString("Convert", "OutFolder", d.outputFolder);
			currentSettings.SetInt("Convert", "OutFormat", (int)d.outputFormat);

			// Create default settings
			new Convert2Any_Action.TP_Cnv2Any(data, esdata.settings.ss, esdata.useOCR).SaveSettings(defaultSettings);

			// Defaults are: save to the user folder, use the rule's default output folder, and use
			// XLSX.
			defaultSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", true);
			defaultSettings.SetString("Convert", "OutFolder", settings.GetDefaultOutputFolder());
			defaultSettings.SetInt("Convert", "OutFormat", (int)FileType.Xlsx);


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
			// Paths containing "{*" skip CheckOutputFolder. Otherwise a failed check returns
			// before On_Ok_btn_Clicked runs, so nothing is written to d.
			if (!OutputFolder.Contains("{*") && !this.CheckOutputFolder(settings.rule, OutputFolder))
				return;
			this.On_Ok_btn_Clicked(() =>
			{
				d.tpc.LoadSettings(currentSettings, true);
				d.outputFolder = currentSettings.GetString("Convert", "OutFolder", "");
				// A path on a mapped drive is stored as its UNC form when the lookup succeeds;
				// otherwise the text is kept as entered.
				if (Win32.TryGetUNCPathFromMappedDrive(d.outputFolder, out string uncPath))
				{
					d.outputFolder = uncPath;
				}
				d.saveToUserSpecifiedFolder = currentSettings.GetBool("Convert", "SaveToUserSpecifiedFolder", true);
				// XLSX is the fallback format passed for this read.
				d.outputFormat = currentSettings.GetFileType("Convert", "OutFormat", d.tpc.fileInfo, 0, FileType.Xlsx);
			});
		}


		#endregion

		#region Customize views

		protected override void RegularViewToIni(IniFile ini)
		{
			ini.SetString("Convert", "OutFolder", this.OutputFolder);
			ini.SetBool("Convert", "SaveToUserSpecifiedFolder", this.SaveToUserSpecifiedFolder);

			ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);
			// The final ExistingFileActions value is the combo box mode cast to int in combo box
			// mode, or 1/0 from the overwrite checkbox in checkbox mode.
			if (showAllExistingFileActions == true)
			{
				ini.SetInt("Convert", "ExistingFileActions", (int)ExistingFileAction);
			}
			else
			{
				ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? 1 : 0);
			}

			ini.SetInt("Convert", "OutFormat", (int)OutputFormat);
		}

		protected override void RegularViewFromIni(IniFile ini)
		{
			OutputFolder = ini.GetString("Convert", "OutFolder", "");
			SaveToUserSpecifiedFolder = ini.GetBool("Convert", "SaveToUserSpecifiedFolder", true);

			OverwriteExistingFile = ini.GetInt("Convert", "ExistingFileActions", 0) == 1;
			// The format is stored as the enum's integer value; a missing key gives XLSX.
			OutputFormat = (FileType)ini.GetInt("Convert", "OutFormat", (int)FileType.Xlsx);

			ExistingFileAction = (ExistingFileMode)ini.GetInt("Convert", "ExistingFileActions", 0);
			// OverwriteExistingFile ends true only for File mode, which replaces the value read
			// above.
			OverwriteExistingFile = ExistingFileAction == ExistingFileMode.File;
			// A stored Skip or Ask keeps the full combo box; User or File switches to the overwrite
			// checkbox.
			showAllExistingFileActions = ExistingFileAction != ExistingFileMode.User && ExistingFileAction != ExistingFileMode.File;

			// Refreshes all bindings, including both visibility properties that depend on the flag
			// just set.
			OnPropertyChanged(null);
		}

		/// <summary>
		/// Builds the grid from the communicator's own sections, then adjusts it: the Grayscale
		/// convert option and the DstPwd item of "Files and folders" are removed, and an
		/// output-folder picker defaulting to the rule's folder is added.
		/// </summary>
		protected override void ExtendedViewFromIni(IniFile ini)
		{
			PropertyItemList pil = new PropertyItemList();
			d.tpc.Set_Communicator_PIL(pil, ref ini);
			d.tpc.Set_Convert_PIL(pil, ref ini);
			pil.RemoveItem("Convert", "Grayscale");
			TaskInvoker.Set_BlankPages_PIL(pil, ref ini);
			d.tpc.Set_FormatLoadingSettings_PIL(pil, ref ini);
			pil.AddFolderPicker("", "Convert", "OutFolder", T._("Output folder"), ini.GetString("Convert", "OutFolder", ""), settings.GetDefaultOutputFolder());

			((Communicator)d.tpc).Set_CommunicatorFileExts_PIL(pil, ref ini, T._("File extension aliases"));
			pil.RemoveItemByGroupName("Files and folders", "DstPwd");
			Extended_pg.FromList(pil);
		}

		#endregion 

		/// <summary>
		/// Builds the macro submenu only on the first opening. The menu Tag "empty" marks it as
		/// unfilled and is cleared afterwards, so later openings add nothing.
		/// </summary>
		private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
		{
			if (sender is FolderTextBoxWithMacros fnTb && fnTb.ContextMenu.Tag as string == "empty")
			{
				// Prefers the output-path template macro list and falls back to the general
				// file-path list when that returns null.
				var v = MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false) ?? MacrosWrapper.Get_FilepathTemplate_MacroList(false);

				// Registers the macro names with the output-folder box and also adds them as menu
				// items below.
				Utils.Controls.ContextMenuMacrosHelper.AddMacroNamesTo(OutputFolder_edt.AddMacroName, v);
				var sep = new MenuItem() { Header = T._("Output folder macro") };
				fnTb.ContextMenu.Items.Add(sep);
				ContextMenuMacrosHelper.AddMacrosToContextMenu(sep.Items, v, MenuItem_Click);
				fnTb.ContextMenu.Tag = null;
			}
		}

		private void MenuItem_Click(object sender, RoutedEventArgs e)
		{
			// Only items whose Tag is a string insert text. The tag passes through
			// ReplaceToLocalPattern and goes in at the caret or over the selection.
			if (sender is MenuItem mi && mi.Tag is string tag)
			{
				OutputFolder_edt.InsertMacroAtSelectionOrCaretPosition(Utils.Controls.ContextMenuMacrosHelper.ReplaceToLocalPattern(tag));
			}
		}
	}
} // namespace HotFolders.Action
