/*
 * Edits the settings of a convert-to-PDF hot folder action in a dialog with a regular view of
 * simple controls and an extended property-grid view, both reading and writing the same IniFile
 * model. The constructor fills currentSettings from the action's stored data and defaultSettings
 * from a freshly built converter, then shows the current view. The regular view maps combo box
 * string values ("asis", "split", "pdfa", "pwd" and so on) to ini integers in RegularViewToIni and
 * back in RegularViewFromIni. When OK is pressed, currentSettings is loaded back into the action's
 * converter and its folder fields. OCR controls take effect only when useOCR is set; otherwise
 * clicking the OCR box shows a download prompt instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using HotFolders;
using Utils;
using Utils.Localization;
using FileFormat = Utils.FileFormat;

using TaskProcessor.Communicator;
using Utils.Controls;
using System.Windows.Documents;

namespace HotFolders.Action
{
  public partial class Edit_2Pdf_SettingsDialog : PluginAction_SettingsDialogBase
  {
    #region MemberVariables
    /// <summary>
    /// Action data being edited: its converter settings, output folder and flags are read in the
    /// constructor and written back only from the OK callback.
    /// </summary>
    private readonly Convert2Any_Action.Data d;
    private readonly ActionSettings settings;
    private readonly EditSettingsData esdata;

    /// <summary>
    /// Taken from esdata; when false, the regular and extended views skip OCR settings and the OCR
    /// checkbox cannot stay checked.
    /// </summary>
    public bool useOCR;
    #endregion

    #region Properties
    public string OutputFolder { get; set; }

    public ExistingFileMode ExistingFileAction { get; set; }

    public bool OverwriteExistingFile { get; set; }

    private bool _saveToUserSpecifiedFolder;
    /// <summary>
    /// The setter raises a change notification with a null name, so every binding is refreshed,
    /// including CheckBoxVisible and ComboBoxVisible, which are derived from this value.
    /// </summary>
    public bool SaveToUserSpecifiedFolder
    {
      get
      {
        return _saveToUserSpecifiedFolder;
      }
      set
      {
        _saveToUserSpecifiedFolder = value;
        OnPropertyChanged(null);
      }
    }

    /// <summary>
    /// Collapsed when not saving to a user folder; otherwise exactly one of the checkbox and the
    /// combo box is Visible and the other is Hidden, so the layout space stays reserved.
    /// </summary>
    public Visibility CheckBoxVisible
    {
      get
      {
        if (!SaveToUserSpecifiedFolder) return Visibility.Collapsed;

        return showAllExistingFileActions ? Visibility.Hidden : Visibility.Visible;
      }
    }

    public Visibility ComboBoxVisible
    {
      get
      {
        if (!SaveToUserSpecifiedFolder) return Visibility.Collapsed;

        return showAllExistingFileActions ? Visibility.Visible : Visibility.Hidden;
      }
    }
    #endregion

    /// <summary>
    /// Every OCR language the converter supports, keyed by enum name with the enum value as value;
    /// used as the language picker's item source.
    /// </summary>
    private readonly Dictionary<string, object> languageItems = new Dictionary<string, object>();

    /// <summary>
    /// The same instance is the picker's SelectedItems, so RegularViewFromIni fills it before a
    /// Refresh and RegularViewToIni reads the user's choice from it.
    /// </summary>
    private readonly Dictionary<string, object> selectedLanguageItems = new Dictionary<string, object>();

    /// <summary>
    /// True when the stored existing-file mode is neither Overwrite nor Skip, so the full three-way
    /// combo box is shown instead of the Overwrite checkbox.
    /// </summary>
    private bool showAllExistingFileActions = true;

    public Edit_2Pdf_SettingsDialog(Convert2Any_Action data, Convert2Any_Action.Data d, EditSettingsData esdata)
    {
      this.d = d;
      this.esdata = esdata;
      settings = esdata.settings;
      customizeDialog = esdata.customizeDialog;
      useOCR = esdata.useOCR;

      string nameToUse;
      string description;
      object imageIcon;
      // Only the icon is used from the variant description; the name and description outputs are
      // ignored.
      data.GetVariantDescription(d.variant, out nameToUse, out description, out imageIcon);
      Icon = imageIcon as ImageSource;

      InitializeComponent();

      foreach (OCRLanguage language in d.tpc.supportedLangs)
      {
        languageItems.Add(Enum.GetName(typeof(OCRLanguage), language), language);
      }

      PdfOCRLanguage_cbx.ItemsSource = languageItems;
      PdfOCRLanguage_cbx.SelectedItems = selectedLanguageItems;

      {
        // An optional extra resource dictionary, given as an absolute URI, is merged into the
        // window resources.
        if (esdata.additionalResourceDict != null)
        {
          Resources.MergedDictionaries.Add(new ResourceDictionary()
          {
            Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute)
          });
        }
      }

      psh = d;
      extended_pg = Extended_pg;
      regular_grd = Regular_grd;
      extended_grd = Extended_grd;
      delim = Delim;

      minExtendedWidth = 830;
      minExtendedHeight = 630;

      // The stored dialog size is restored only when both dimensions are positive and no
      // customizeDialog is set.
      if (customizeDialog == null &&
        d.dialogWidth > 0 &&
        d.dialogHeight > 0)
      {
        BeginInit();
        Width = d.dialogWidth;
        Height = d.dialogHeight;
        EndInit();
      }

      // Items carry the ExistingFileMode in Tag while their text comes from localized enum names.
      ExistingFileAction_cbx.Items.Add(new ComboBoxItem
      {
        Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Skip),
        Tag = ExistingFileMode.Skip
      });

      ExistingFileAction_cbx.Items.Add(new ComboBoxItem
      {
        Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Overwrite),
        Tag = ExistingFileMode.Overwrite
      });

      ExistingFileAction_cbx.Items.Add(new ComboBoxItem
      {
        Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Add),
        Tag = ExistingFileMode.Add
      });

      Extended_pg.ShowSearchPanel = true;

      // currentSettings begins as the converter's own saved settings, then the folder,
      // filename-settings flag and combined-file post-processing from the action data are layered
      // on top.
      d.tpc.SaveSettings(currentSettings);

      currentSettings.SetBool("Settings", "SaveToUserSpecifiedFolder", d.saveToUserSpecifiedFolder);
      currentSettings.SetString("Settings", "OutFolder", d.outputFolder);
      currentSettings.SetBool("Settings", "SettingsFromName", d.settingsFromName);
      d.ppcf.Set(currentSettings, "Settings.PostProcessCombinedFile");

      {
        // defaultSettings is built from a new converter item rather than from d, so it holds
        // factory values, with the output folder defaulting to the rule's default folder and both
        // flags true.
        Convert2Any_Action.TP_Cnv2Any item = new Convert2Any_Action.TP_Cnv2Any(data, esdata.settings.ss, useOCR);

        item.SaveSettings(defaultSettings);

        defaultSettings.SetBool("Settings", "SaveToUserSpecifiedFolder", true);
        defaultSettings.SetString("Settings", "OutFolder", settings.GetDefaultOutputFolder());
        defaultSettings.SetBool("Settings", "SettingsFromName", true);
        (new Tp_PostProcessCombinedFile()).Set(defaultSettings, "Settings.PostProcessCombinedFile");

        PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);
      }

      // Both ini models must be complete at this point because FillCurrentView reads them into the
      // controls.
      FillCurrentView();

      On_Ctor_Finished(Grid_grd);
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
      On_Window_Loaded();
    }

    private void Ok_btn_Click(object sender, RoutedEventArgs e)
    {
      // A folder containing "{*" is not passed to CheckOutputFolder; any other folder that fails
      // that check keeps the dialog open.
      if (!OutputFolder.Contains("{*") && !CheckOutputFolder(settings.rule, OutputFolder)) return;

      On_Ok_btn_Clicked(() =>
      {
        d.tpc.LoadSettings(currentSettings, true);
        d.outputFolder = currentSettings.GetString("Settings", "OutFolder");
        string uncPath;
        // A path on a mapped drive is stored as its UNC equivalent when it can be resolved;
        // otherwise the path is kept as entered.
        if (Win32.TryGetUNCPathFromMappedDrive(d.outputFolder, out uncPath))
        {
          d.outputFolder = uncPath;
        }

        d.saveToUserSpecifiedFolder = currentSettings.GetBool("Settings", "SaveToUserSpecifiedFolder", true);
        d.settingsFromName = currentSettings.GetBool("Settings", "SettingsFromName", true);
        d.ppcf.Get(currentSettings, "Settings.PostProcessCombinedFile");
      });
    }

    protected override void RegularViewToIni(IniFile ini)
    {
      ini.SetString("Settings", "OutFolder", OutputFolder);
      ini.SetBool("Settings", "SaveToUserSpecifiedFolder", SaveToUserSpecifiedFolder);

      ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? (int)ExistingFileMode.Overwrite : (int)ExistingFileMode.Skip);

      // With the full combo box shown, the combo's mode is written; with only the checkbox,
      // checked means Overwrite and unchecked means Skip.
      if (showAllExistingFileActions)
      {
        ini.SetInt("Convert", "ExistingFileActions", (int)ExistingFileAction);
      }
      else
      {
        ini.SetInt("Convert", "ExistingFileActions", OverwriteExistingFile ? (int)ExistingFileMode.Overwrite : (int)ExistingFileMode.Skip); ;
      }

      var section = "OutFormat_" + d.tpc.S_Pdf.Name;

      // "append" and "prepend" are both stored as combined multipage output and differ only in
      // InsertTo: -1 appends and 0 prepends. RegularViewFromIni reverses this mapping.
      switch (PdfMultipage_cbx.SelectedValue as string)
      {
        case "asis":
          ini.SetInt(section, "MultipageType", (int)MultipageType.Multipage_PDF);
          break;

        case "split":
          ini.SetInt(section, "MultipageType", (int)MultipageType.Separate);
          break;

        case "append":
          ini.SetInt(section, "MultipageType", (int)MultipageType.Combine_files_into_1_multipage_PDF);
          ini.SetInt(section, "InsertTo", -1);
          break;

        case "prepend":
          ini.SetInt(section, "MultipageType", (int)MultipageType.Combine_files_into_1_multipage_PDF);
          ini.SetInt(section, "InsertTo", 0);
          break;
      }

      // "reg" and "pwd" both fall to the default and store a regular PDF; the password is kept
      // separately in DstPwd.
      switch (PdfStandard_cbx.SelectedValue as string)
      {
        case "pdfa":
          ini.SetInt(section, "FileFormat", KeepSelectedSubFormat(FileFormat.PDF.Format.PDF_A_1B));
          break;

        case "pdfe":
          ini.SetInt(section, "FileFormat", KeepSelectedSubFormat(FileFormat.PDF.Format.PDF_E_1));
          break;

        case "pdfx":
          ini.SetInt(section, "FileFormat", KeepSelectedSubFormat(FileFormat.PDF.Format.PDF_X_1A));
          break;
        default:
          ini.SetInt(section, "FileFormat", KeepSelectedSubFormat(FileFormat.PDF.Format.PDF_Regular));
          break;
      }

      ini.SetEncryptedString("Convert", "DstPwd", Password_edt.Text);

      if (useOCR)
      {
        ini.SetBool(section, "Ocr", PdfOcr_cbx.IsChecked.GetValueOrDefault());

        var languageList = new List<OCRLanguage>();

        // Copies the picker's selected values into a list, which is then adjusted before saving.
        foreach (OCRLanguage language in selectedLanguageItems.Values.Select(v => (OCRLanguage)v))
        {
          languageList.Add(language);
        }

        // Selecting Chinese_Simplified also stores Chinese; RegularViewFromIni drops Chinese again
        // so only one entry shows in the picker. An empty selection is saved as English.
        if (languageList.Contains(OCRLanguage.Chinese_Simplified))
        {
          languageList.Add(OCRLanguage.Chinese);
        }
        else if (languageList.IsNullOrEmpty())
        {
          languageList.Add(OCRLanguage.English);
        }

        // The stored list is removed first, so the new list fully replaces the previous one.
        ini.RemoveEntry("Convert", "OcrLanguages");

        ini.SetIntList("Convert", "OcrLanguages",
          languageList.Cast<int>().ToList()
        );
      }
    }

    protected override void RegularViewFromIni(IniFile ini)
    {
      OutputFolder = ini.GetString("Settings", "OutFolder");
      SaveToUserSpecifiedFolder = ini.GetBool("Settings", "SaveToUserSpecifiedFolder", true);

      // Example: a stored value equal to ExistingFileMode.Add gives OverwriteExistingFile false
      // and selects the full combo box below.
      OverwriteExistingFile = ini.GetInt("Convert", "ExistingFileActions") == (int)ExistingFileMode.Overwrite;
      ExistingFileAction = (ExistingFileMode)ini.GetInt("Convert", "ExistingFileActions");

      OverwriteExistingFile = ExistingFileAction == ExistingFileMode.Overwrite;

      // The checkbox keeps only Overwrite and Skip; any other stored mode shows the full combo box.
      showAllExistingFileActions = (ExistingFileAction != ExistingFileMode.Overwrite && ExistingFileAction != ExistingFileMode.Skip);

      var section = "OutFormat_" + d.tpc.S_Pdf.Name;

      // A missing MultipageType reads as Multipage_PDF ("asis"); a value matching no case leaves
      // the current selection unchanged.
      switch ((MultipageType)ini.GetInt(section, "MultipageType", (int)MultipageType.Multipage_PDF))
      {
        case MultipageType.Multipage_PDF:
          PdfMultipage_cbx.SelectedValue = "asis";
          break;

        case MultipageType.Separate:
          PdfMultipage_cbx.SelectedValue = "split";
          break;

        case MultipageType.Combine_files_into_1_multipage_PDF:
          // Only InsertTo of -1 (also the default when missing) is shown as "append"; any other
          // value is shown as "prepend".
          if (ini.GetInt(section, "InsertTo", -1) == -1)
          {
            PdfMultipage_cbx.SelectedValue = "append";
          }
          else
          {
            PdfMultipage_cbx.SelectedValue = "prepend";
          }
          break;
      }

      Password_edt.Text = ini.GetEncryptedString("Convert", "DstPwd");

      if (ini.GetBool(section, "PdfA"))
      {
        PdfStandard_cbx.SelectedValue = FileFormat.PDF.Format.PDF_A_1B;
      }
      else
      {
        FileFormat.PDF.Format output_format = (FileFormat.PDF.Format)ini.GetInt(section, "FileFormat", (int)FileFormat.PDF.Format.PDF_Regular);
        // A regular PDF that has a stored password is shown as the "pwd" choice, so the password
        // box stays enabled.
        if (output_format == FileFormat.PDF.Format.PDF_Regular)
        {
          if (!Password_edt.Text.IsNullOrEmpty())
            PdfStandard_cbx.SelectedValue = "pwd";
          else
            PdfStandard_cbx.SelectedValue = "reg";
        }
        else {
          if (FileFormat.PDF.IsPDFA(output_format))
            PdfStandard_cbx.SelectedValue = "pdfa";
          else if (FileFormat.PDF.IsPDFE(output_format))
            PdfStandard_cbx.SelectedValue = "pdfe";
          else if (FileFormat.PDF.IsPDFX(output_format))
            PdfStandard_cbx.SelectedValue = "pdfx";
          else
            PdfStandard_cbx.SelectedValue = "reg";
        }
        // The exact stored format is kept in Tag so KeepSelectedSubFormat can save the same
        // sub-format when the family is unchanged.
        PdfStandard_cbx.Tag = output_format;
      }

      if (useOCR)
      {
        PdfOcr_cbx.IsChecked = ini.GetBool(section, "Ocr");

        var selectedLanguages = currentSettings.GetIntList("Convert", "OcrLanguages")?.Cast<OCRLanguage>().ToList()
          ?? null;

        // The shared selection dictionary is cleared and refilled, skipping Chinese, which is
        // stored only as a companion of Chinese_Simplified. English is added when nothing remains.
        selectedLanguageItems.Clear();

        if (selectedLanguages != null)
        {
          foreach (OCRLanguage language in selectedLanguages)
          {
            if (language != OCRLanguage.Chinese)
            {
              selectedLanguageItems.Add(Enum.GetName(typeof(OCRLanguage), language), language);
            }
          }
        }

        if (selectedLanguageItems.IsNullOrEmpty())
        {
          selectedLanguageItems.Add(Enum.GetName(typeof(OCRLanguage), OCRLanguage.English), OCRLanguage.English);
        }

        // Refresh is needed because the dictionary was changed in place and the control does not
        // observe it.
        PdfOCRLanguage_cbx.Refresh();
      }

      // A null property name refreshes every binding after the properties above were set without
      // notification.
      OnPropertyChanged(null);
    }

    protected override void ExtendedViewFromIni(IniFile ini)
    {
      var section = "OutFormat_" + d.tpc.S_Pdf.Name;

      PropertyItemList list = new PropertyItemList();

      // The property list is assembled in display order: communicator, conversion, blank-page and
      // loading settings, then the output folder, filename and combined-file options, then
      // extensions, OCR and PDF format settings.
      d.tpc.Set_Communicator_PIL(list, ref ini);
      d.tpc.Set_Convert_PIL(list, ref ini, false, false);
      TaskInvoker.Set_BlankPages_PIL(list, ref ini, null);
      d.tpc.Set_FormatLoadingSettings_PIL(list, ref ini, false, null);

      var baseSection = "Convert";

      list.AddFolderPicker(baseSection,
          "Settings",
          "OutFolder",
          T._("Output folder"),
          ini.GetString("Settings", "OutFolder"),
          settings.GetDefaultOutputFolder());

      ItemBase item = list.AddBool(baseSection,
        "Settings",
        "SettingsFromName",
        T._("Get conversion settings from filename"),
        ini.GetBool("Settings", "SettingsFromName", true),
        true);
      item.HelpTooltip = T._("When set to \"Yes\", TorlaRia checks for specific parameters in the filename and applies them.");

      item = list.AddCustomDialogPicker(baseSection,
          "Settings.PostProcessCombinedFile",
          string.Empty,
          T._("Post-process action for combined file"),
          new CustomDialogData<PostProcessCombinedFile_PickerControl>(ini));
      item.HelpTooltip = T._(@"After merging files via ""Multipage: Append to existing PDF file"", you can add a ""Move to folder"" operation to move the combined multipage document to a specified location when it reaches a certain page count or file size.");


      d.tpc.Set_CommunicatorFileExts_PIL(list, ref ini, T._("File extension aliases"));
      if (useOCR)
        d.tpc.Set_ConvertOCR_PIL(list, ref ini);

      FormatSaveSettings.useABC = true;
      baseSection = T._("Output format PDF");
      d.tpc.S_Pdf.Set_Format_PIL(list, ref ini, section, baseSection);

      // Without OCR, the Ocr entry added by the PDF format list is removed so it cannot be edited.
      if (!useOCR)
        list.RemoveItem(section, "Ocr");

      // The separate split mode and step entries are replaced by one split picker, which is then
      // moved relative to the MultipageType entry.
      list.RemoveItem(section, "SplitMode");
      list.RemoveItem(section, "SplitStep");

      var split_section = section + ".Split";
      item = list.AddCustomDialogPicker(baseSection,
        split_section,
        string.Empty,
        T._("Split the file by"),
        new CustomDialogData<SplitFileByPages_PickerControl>(ini, new Tp_SplitFileByPages()));

      list.TryMoveItem(item, list.TryGetItem(section, "MultipageType"));

      Extended_pg.FromList(list);
    }

    private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
      if (sender is FolderTextBoxWithMacros tb)
      {
        // A "empty" tag marks a context menu whose macro items were not yet added; clearing the
        // tag afterwards stops items being added again on later openings.
        if ((tb.ContextMenu.Tag as string) == "empty")
        {
          var macroList = MacrosWrapper.Get_OutFilepathTemplate_MacroList();

          // The macro names are also registered with the output folder box, in addition to being
          // added as menu items.
          ContextMenuMacrosHelper.AddMacroNamesTo(OutputFolder_edt.AddMacroName, macroList);

          MenuItem menu = new MenuItem
          {
            Header = T._("Output folder macro")
          };

          tb.ContextMenu.Items.Add(menu);

          ContextMenuMacrosHelper.AddMacrosToContextMenu(menu.Items, macroList, MenuItem_Click);

          tb.ContextMenu.Tag = null;
        }
      }
    }

    private void MenuItem_Click(object sender, RoutedEventArgs e)
    {
      if (sender is MenuItem menu)
      {
        if (menu.Tag is string name)
        {
          // The menu item's Tag holds the macro name, which is converted to the local pattern
          // before being inserted at the caret or selection.
          OutputFolder_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(name));
        }
      }
    }

    /// <summary>
    /// Null or any non-string value allows a password; a string allows it only for "pwd" or "pdfe".
    /// Example: "pdfa" returns false, so selecting it clears the password.
    /// </summary>
    internal static bool PasswordProtectionAllowed(object tag)
    {
      string gs = null;

      if (tag != null)
      {
        gs = tag as string;
      }
      else
      {
        return true;
      }

      if (gs != null)
      {
        return gs == "pwd" || gs == "pdfe";
      }

      return true;
    }

    private void PdfStandard_cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
      ComboBox cb = sender as ComboBox;

      // Changing the PDF standard to one that disallows passwords empties the password box, so
      // RegularViewToIni then saves an empty DstPwd.
      if (cb != null && !PasswordProtectionAllowed(cb.SelectedValue))
      {
        Password_edt.Text = "";
      }
    }

    private void PdfOcr_cbx_Click(object sender, RoutedEventArgs e)
    {
      // Without an OCR package the checkbox is forced back to unchecked and a warning with a
      // download link is shown instead.
      if (!useOCR)
      {
        PdfOcr_cbx.IsChecked = false;

        var urlTail = esdata.getFMCustomInfo("UrlTail");

        var customLink = @"<Hyperlink NavigateUri=""https://downloads.example/ocr-package.exe"">https://downloads.example/ocr-package.exe</Hyperlink>";

        var richBox = RichMsgBox.Create(this);

        richBox.customButtonText = T._("Download OCR package (.exe file) from TorlaRia website");
        richBox.PreShowModal(string.Format(
            T._("TorlaRia has detected that the OCR package needed to create searchable PDFs is not installed. Please download the package by clicking this link: {0} or from the TorlaRia website. After installation, restart TorlaRia for the changes to take effect."), customLink),
            T._("Warning"),
            RichMsgBox.ButtonKind.CustomAndOk,
            MessageBoxImage.Warning,
            RichMsgBox.Flags.TextIsXaml);

        bool linkFound = false;

        // The first Hyperlink found directly in a paragraph's inlines gets urlTail appended to its
        // target; nested inlines are not searched and later links are left unchanged.
        foreach (Block block in richBox.TextBox.Document.Blocks)
        {
          var paragraph = block as Paragraph;

          if (paragraph != null)
          {
            foreach (Inline run in paragraph.Inlines)
            {
              var hyperlink = run as Hyperlink;

              if (hyperlink != null)
              {
                hyperlink.NavigateUri = new Uri("https://downloads.example/ocr-package.exe" + urlTail);
                linkFound = true;
                break;
              }
            }
          }

          if (linkFound)
            break;
        }

        var result = richBox.ShowModal();

        // The custom button opens the OCR page in the default handler, with urlTail inserted
        // before the fragment.
        if (result == RichMsgBox.Result.CustomButton)
        {
          System.Diagnostics.Process.Start("https://www.product.example/solutions/ocr" + urlTail + "#enable-ocr");
        }
      }
    }

    /// <summary>
    /// Keeps the stored sub-format when it belongs to the same family as the chosen one; otherwise
    /// returns the family's base format. Example: Tag holding a PDF/A variant with "pdfa" still
    /// selected saves that variant instead of PDF_A_1B.
    /// </summary>
    private int KeepSelectedSubFormat(FileFormat.PDF.Format format)
    {
      if (PdfStandard_cbx.Tag is FileFormat.PDF.Format current)
      {
        if (FileFormat.PDF.IsPDFA(format) && FileFormat.PDF.IsPDFA(current)) return (int)current;
        if (FileFormat.PDF.IsPDFE(format) && FileFormat.PDF.IsPDFE(current)) return (int)current;
        if (FileFormat.PDF.IsPDFX(format) && FileFormat.PDF.IsPDFX(current)) return (int)current;
      }

      return (int)format;
    }
  }
}
