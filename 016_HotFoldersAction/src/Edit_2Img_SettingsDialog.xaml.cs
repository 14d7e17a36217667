/*
 * Edits the settings of a convert-to-image action in a dialog that has a regular form and an
 * extended property grid, both working on ini settings. The constructor fills the fixed choice
 * lists, writes the action's present values into currentSettings and a freshly built set of
 * defaults into defaultSettings, then fills the view and sets row and item visibility.
 * RegularViewFromIni and RegularViewToIni move values between ini keys and the properties, and
 * ExtendedViewFromIni builds the grid from the same sections. On OK the folder is checked, and a
 * callback copies currentSettings back into the action data. RefreshUI and
 * CheckCompressionForTiffColorspace keep the visible fields and the TIFF compression in step with
 * the chosen format and colorspace.
 */
using System;
using System.Data;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;
using Utils;
using Utils.Localization;
using static Utils.Measurement;
using Utils.Gfx;
using Utils.Controls;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for editsetting_2img.xaml
    /// </summary>
    public partial class Edit_2Img_SettingsDialog :  PluginAction_SettingsDialogBase
    {
        /// <summary>
        /// Action data the dialog edits; the constructor reads from it and the OK callback writes
        /// back into it. ExtendedViewFromIni hides this name with a local list, so there it is
        /// reached as this.d.
        /// </summary>
        private Convert2Any_Action.Data d;
        /// <summary>
        /// Backing fields for the regular-view properties; RegularViewFromIni fills them from ini
        /// and RegularViewToIni writes them back.
        /// </summary>
        private string _outputFolder;
        private ExistingFileMode _existingFileAction;
        private FileType _outputFormat;
        private PixelType _pngColorspace;
        private PixelType _jpegColorspace;
        private PixelType _tiffColorspace;
        private TiffCompression _tiffCompression;
        private FitMode _fitMode;
        private int _resizeWidth;
        private int _resizeHeight;
        private ActionSettings settings;
        private bool _saveToUserSpecifiedFolder;

        /// <summary>
        /// Kept so RefreshUI can show or hide the Jpeg and CCITT Fax4 compression items according
        /// to the TIFF colorspace.
        /// </summary>
        private ComboBoxItem jpeg = null;
        private ComboBoxItem fax4 = null;
        /// <summary>
        /// True shows the full existing-file combo box and false shows the overwrite checkbox;
        /// RegularViewFromIni sets it from the stored mode and RegularViewToIni uses it to choose
        /// what to write.
        /// </summary>
        private bool showAllExistingFileActions = true;

        #region Properties

        public string OutputFolder
        {
            get { return _outputFolder; }
            set { _outputFolder = value; }
        }

        public ExistingFileMode ExistingFileAction
        {
            get { return _existingFileAction; }
            set { _existingFileAction = value; }
        }

        /// <summary>
        /// Checkbox value, used only when showAllExistingFileActions is false; RegularViewToIni
        /// then stores 1 or 0 instead of ExistingFileAction.
        /// </summary>
        public bool OverwriteExistingFile
        {
            get;
            set;
        }

        public FileType OutputFormat
        {
            get { return _outputFormat; }
            set { _outputFormat = value; }
        }

        public PixelType PngColorspace
        {
            get { return _pngColorspace; }
            set { _pngColorspace = value; }
        }

        public PixelType JpegColorspace
        {
            get { return _jpegColorspace; }
            set { _jpegColorspace = value; }
        }

        public PixelType TiffColorspace
        {
            get { return _tiffColorspace; }
            set { _tiffColorspace = value; }
        }

        public TiffCompression TiffCompression
        {
            get { return _tiffCompression; }
            set { _tiffCompression = value; }
        }

        public FitMode FitMode
        {
            get { return _fitMode; }
            set { _fitMode = value; }
        }

        public int ResizeWidth
        {
            get { return _resizeWidth; }
            set { _resizeWidth = value; }
        }

        public int ResizeHeight
        {
            get { return _resizeHeight; }
            set { _resizeHeight = value; }
        }
        public bool SaveToUserSpecifiedFolder
        {
            get
            {
                return _saveToUserSpecifiedFolder;
            }
            set
            {
                _saveToUserSpecifiedFolder = value;
                // Raises a change with a null name, which by the property-change convention stands
                // for every property, so CheckBoxVisible and ComboBoxVisible, which derive from
                // this value, are reevaluated too.
                OnPropertyChanged(null);
            }
        }

        /// <summary>
        /// Collapsed when not saving to a chosen folder; otherwise Visible only in checkbox mode.
        /// Hidden keeps its layout space, while Collapsed gives it up.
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
        /// Mirror of CheckBoxVisible: with a chosen folder exactly one of the two is Visible and
        /// the other Hidden, and without one both are Collapsed.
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
        #endregion

        /// <summary>
        /// Order matters here: the combo lists and both ini sets are built before FillCurrentView,
        /// and RefreshUI runs after it so it reads the properties as they stand once the view is
        /// filled.
        /// </summary>
        public Edit_2Img_SettingsDialog(Convert2Any_Action data, Convert2Any_Action.Data d, EditSettingsData esdata)
        {
            this.d = d;
            this.settings = esdata.settings;
            this.customizeDialog = esdata.customizeDialog;

            String vName, vDescription; object vIcon;
            // The variant's icon becomes the window icon; an icon object that is not an
            // ImageSource yields null through the as cast.
            data.GetVariantDescription(d.variant, out vName, out vDescription, out vIcon);
            this.Icon = vIcon as ImageSource;

            InitializeComponent();
            // An optional extra resource dictionary, given as an absolute URI, is merged after
            // InitializeComponent so its resources join the window's own.
            if (esdata.additionalResourceDict != null)
                this.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new System.Uri(esdata.additionalResourceDict, System.UriKind.Absolute) });
            psh = d;

            // Hands the base class the grid controls and the minimum size of the extended view.
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;
            minExtendedWidth = 830;
            minExtendedHeight = 630;

            // A stored size is applied only when both dimensions are positive and no customized
            // dialog is given; a stored width of 0 keeps the XAML size.
            if (customizeDialog == null && d.dialogWidth > 0d && d.dialogHeight > 0d)
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            foreach (FileType fileType in new FileType[] { FileType.Jpeg, FileType.Png, FileType.Tiff })
            {
                // Each item carries the enum in Tag and shows its upper-case name, so Jpeg is
                // shown as JPEG.
                OutputFormat_cbx.Items.Add(new ComboBoxItem { Content = fileType.ToString().ToUpperInvariant(), Tag = fileType });
            }

            foreach (PixelType val in new PixelType[] { GfxExtensions.YCbCr24, GfxExtensions.CMYK32, GfxExtensions.GRAY8 })
            {
                JpegColorspace_cbx.Items.Add(new ComboBoxItem { Content = val.PixelType2String(), Tag = val });
            }

            foreach (PixelType val in new PixelType[] { GfxExtensions.ARGB32, GfxExtensions.RGB24, GfxExtensions.RGB8, GfxExtensions.RGB4, GfxExtensions.BW1 })
            {
                // PNG and TIFF offer the same five pixel types, but each list gets its own
                // ComboBoxItem, because a WPF element can have only one parent.
                PngColorspace_cbx.Items.Add(new ComboBoxItem { Content = val.PixelType2String(), Tag = val });
                TiffColorspace_cbx.Items.Add(new ComboBoxItem { Content = val.PixelType2String(), Tag = val });
            }
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Increment_filename), Tag = ExistingFileMode.Increment_filename });
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Overwrite), Tag = ExistingFileMode.Overwrite });
            ExistingFileAction_cbx.Items.Add(new ComboBoxItem { Content = LocalizedEnums.GetNameOf_ExistingFileMode(ExistingFileMode.Ask_user), Tag = ExistingFileMode.Ask_user });

            Compression_cbx.Items.Add(new ComboBoxItem { Content = T._("- Default -", "Context: Compression: By default"), Tag = TiffCompression.Undefined });
            Compression_cbx.Items.Add(new ComboBoxItem { Content = "Flate", Tag = TiffCompression.Flate });
            Compression_cbx.Items.Add(new ComboBoxItem { Content = "LZW", Tag = TiffCompression.LZW });
            // The Jpeg and Fax4 items are also stored in fields for RefreshUI.
            Compression_cbx.Items.Add(jpeg = new ComboBoxItem { Content = "Jpeg", Tag = TiffCompression.Jpeg });
            Compression_cbx.Items.Add(fax4 = new ComboBoxItem { Content = "CCITT Fax4", Tag = TiffCompression.Fax4 });

            foreach (FitMode fitMode in new FitMode[] { FitMode.DoNotResize, FitMode.FitToRectangle, FitMode.FitToRectangleWidth, FitMode.FitToRectangleHeight, FitMode.FillToRectangleAndFill })
            {
                // Content starts empty, so a mode added to the array without a case in the switch
                // would get a blank label.
                string Content = "";
                switch (fitMode)
                {
                    case FitMode.DoNotResize:
                        Content = T._("Don't resize");
                        break;
                    case FitMode.FitToRectangle:
                        Content = T._("Fit rectangle");
                        break;
                    case FitMode.FitToRectangleWidth:
                        Content = T._("Fit width");
                        break;
                    case FitMode.FitToRectangleHeight:
                        Content = T._("Fit height");
                        break;
                    case FitMode.FillToRectangleAndFill:
                        Content = T._("Thumbnail (fit rectangle and fill color)");
                        break;
                }
                ResizeOutputImage_cbx.Items.Add(new ComboBoxItem { Content = Content, Tag = fitMode });
            }

            Extended_pg.ShowSearchPanel = true;

            // currentSettings gets the action's values: the communicator writes its own settings
            // first, then the output folder, folder flag, format and resize parameters are laid
            // over them.
            d.tpc.SaveSettings(currentSettings);
            currentSettings.SetString("Convert", "OutFolder", d.outputFolder);
            currentSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", d.saveToUserSpecifiedFolder);
            currentSettings.SetInt("Convert", "OutFormat", (int)d.outputFormat);
            d.tps.Set(currentSettings, "EditOper_100_PageResize");

            // defaultSettings is built the same way from a fresh converter, then given the rule's
            // default output folder, a chosen folder, JPEG output and an untouched resize setting.
            var outData = new Convert2Any_Action.TP_Cnv2Any(data, esdata.settings.ss, esdata.useOCR);
            outData.SaveSettings(defaultSettings);

            defaultSettings.SetString("Convert", "OutFolder", settings.GetDefaultOutputFolder());
            defaultSettings.SetBool("Convert", "SaveToUserSpecifiedFolder", true);
            defaultSettings.SetInt("Convert", "OutFormat", (int)FileType.Jpeg);
            Tp_Scale tp_default = new Tp_Scale();
            tp_default.Set(defaultSettings, "EditOper_100_PageResize");

            // The defaults are adjusted against settings.ss before the view is filled.
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);
            FillCurrentView();
            RefreshUI();
            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // Folder text that contains "{*" bypasses CheckOutputFolder; any other text must pass
            // the check for settings.rule, or the method returns without applying anything.
            if (!OutputFolder.Contains("{*") && !CheckOutputFolder(settings.rule, OutputFolder))
                return;

            // The callback reads back in the same order the constructor wrote: the communicator
            // settings first, then the values laid over them.
            On_Ok_btn_Clicked(()=>
            {
                d.tpc.LoadSettings(currentSettings, true);
                d.outputFolder = currentSettings.GetString("Convert", "OutFolder", "");
                string mappedPath;
                // When the folder lies on a mapped network drive it is stored as its UNC path;
                // otherwise it is stored as typed.
                if (Win32.TryGetUNCPathFromMappedDrive(d.outputFolder, out mappedPath))
                {
                    d.outputFolder = mappedPath;
                }
                d.saveToUserSpecifiedFolder = currentSettings.GetBool("Convert", "SaveToUserSpecifiedFolder", true);
                // FileType.Jpeg is passed as the fallback format, matching the default used when
                // reading the view.
                d.outputFormat = Func.GetFileType(currentSettings, "Convert", "OutFormat", d.tpc.fileInfo, 0, FileType.Jpeg);
                d.tps = Tp_Scale.FromIni(currentSettings, "EditOper_100_PageResize");
            });
        }

        protected override void RegularViewToIni(IniFile ini)
        {
            ini.SetString("Convert", "OutFolder", OutputFolder);
            ini.SetBool("Convert", "SaveToUserSpecifiedFolder", SaveToUserSpecifiedFolder);
            ini.SetInt("Convert", "OutFormat", (int)OutputFormat);
            // Adding 0.5 before the int cast rounds halves up for positive values: 299.5 becomes
            // 300 and 299.4 becomes 299.
            ini.SetInt("General", "RasterizationResolution", (int)((RasterizationResolution_spn.Value + .5M)));
            if (this.showAllExistingFileActions)
            {
                // In combo-box mode the chosen enum is stored; in checkbox mode only 1 or 0 is
                // written.
                ini.SetInt("Convert", "ExistingFileActions", (int)ExistingFileAction);
            }
            else
            {
                ini.SetInt("Convert", "ExistingFileActions", this.OverwriteExistingFile ? 1 : 0);
            }

            // Section names are built from each format's Name and match those used by
            // RegularViewFromIni and ExtendedViewFromIni.
            string OutFormat_Jpeg = "OutFormat_" + d.tpc.S_Jpeg.Name;
            // The pixel type passes through uint so that its 32-bit value is stored bit for bit in
            // the signed int; RegularViewFromIni casts it back.
            ini.SetInt(OutFormat_Jpeg, "PixelType", (int)(uint)JpegColorspace);
            ini.SetInt(OutFormat_Jpeg, "Quality", (int)((Quality_spn.Value + .5M)));

            string OutFormat_Png = "OutFormat_" + d.tpc.S_Png.Name;
            ini.SetInt(OutFormat_Png, "PixelType", (int)(uint)PngColorspace);

            string OutFormat_Tiff = "OutFormat_" + d.tpc.S_Tiff.Name;
            ini.SetInt(OutFormat_Tiff, "PixelType", (int)(uint)TiffColorspace);
            ini.SetInt(OutFormat_Tiff, "Compression", (int)TiffCompression);
            // Append and prepend share one multipage type and differ only in InsertTo: -1 for the
            // end and 0 for the front. An unmatched or empty selection writes no multipage keys.
            switch (TiffMultipage_cbx.SelectedValue as string)
            {
                case "asis":
                    ini.SetInt(OutFormat_Tiff, "MultipageType", (int)MultipageType.AsIs);
                    break;
                case "split":
                    ini.SetInt(OutFormat_Tiff, "MultipageType", (int)MultipageType.MultipageTIFF2JPG);
                    break;
                case "append":
                    ini.SetInt(OutFormat_Tiff, "MultipageType", (int)MultipageType.InsertOrAppendPages);
                    ini.SetInt(OutFormat_Tiff, "InsertTo", -1);
                    break;
                case "prepend":
                    ini.SetInt(OutFormat_Tiff, "MultipageType", (int)MultipageType.InsertOrAppendPages);
                    ini.SetInt(OutFormat_Tiff, "InsertTo",  0);
                    break;
            }

            // Resize values go through Tp_Scale so they use the same section layout that the
            // constructor and the OK callback read.
            var ps = new Tp_Scale() { fitMode = FitMode, width = ResizeWidth, height = ResizeHeight };
            ps.Set(ini, "EditOper_100_PageResize");
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            OutputFolder = ini.GetString("Convert", "OutFolder", "");
            SaveToUserSpecifiedFolder = ini.GetBool("Convert", "SaveToUserSpecifiedFolder", true);
            OutputFormat = (FileType)ini.GetInt("Convert", "OutFormat", (int)FileType.Jpeg);
            // Missing keys fall back to 300 for resolution, Increment_filename for the
            // existing-file mode and 85 for JPEG quality.
            RasterizationResolution_spn.Value = ini.GetInt("General", "RasterizationResolution", 300);
            this.ExistingFileAction = (ExistingFileMode)ini.GetInt("Convert", "ExistingFileActions", (int)ExistingFileMode.Increment_filename);
            this.OverwriteExistingFile = this.ExistingFileAction == ExistingFileMode.Overwrite;
            // The full combo box is shown for any stored mode the checkbox cannot keep (Skip,
            // Ask_user); AddUnique and Overwrite get the overwrite checkbox instead.
            this.showAllExistingFileActions = this.ExistingFileAction != ExistingFileMode.AddUnique && this.ExistingFileAction != ExistingFileMode.Overwrite;
            string OutFormat_Jpeg = "OutFormat_" + d.tpc.S_Jpeg.Name;
            // A stored pixel type outside the fixed list is added to the combo box first so it can
            // still be selected; a PNG stored as GRAY8, for example, gains its own item.
            PixelType pixelType1 = (PixelType)ini.GetInt(OutFormat_Jpeg, "PixelType", (int)GfxExtensions.YCbCr24);
            Add2CbxIfMissed(pixelType1, JpegColorspace_cbx);
            JpegColorspace = pixelType1;
            Quality_spn.Value = ini.GetInt(OutFormat_Jpeg, "Quality", 85);

            string OutFormat_Png = "OutFormat_" + d.tpc.S_Png.Name;
            PixelType pixelType2 = (PixelType)ini.GetInt(OutFormat_Png, "PixelType", (int)GfxExtensions.RGB24);
            Add2CbxIfMissed(pixelType2, PngColorspace_cbx);
            PngColorspace = pixelType2;

            string OutFormat_Tiff = "OutFormat_" + d.tpc.S_Tiff.Name;
            PixelType pixelType3 = (PixelType)ini.GetInt(OutFormat_Tiff, "PixelType", (int)GfxExtensions.RGB24);
            Add2CbxIfMissed(pixelType3, TiffColorspace_cbx);
            TiffColorspace = pixelType3;
            TiffCompression = (Utils.Gfx.TiffCompression)ini.GetInt(OutFormat_Tiff, "Compression", -1);
            // An unknown multipage type leaves the selection as it was.
            switch ((MultipageType)ini.GetInt(OutFormat_Tiff, "MultipageType", (int)MultipageType.AsIs))
            {
                case Utils.MultipageType.AsIs:
                    TiffMultipage_cbx.SelectedValue = "asis";
                    break;
                case Utils.MultipageType.MultipageTIFF2JPG:
                    TiffMultipage_cbx.SelectedValue = "split";
                    break;
                case Utils.MultipageType.InsertOrAppendPages:
                    // Only an InsertTo of -1 reads as append; any other value, such as 0 or 3,
                    // shows as prepend and is saved back as 0.
                    if (ini.GetInt(OutFormat_Tiff, "InsertTo", -1) == -1)
                    {
                        TiffMultipage_cbx.SelectedValue = "append";
                    }
                    else
                    {
                        TiffMultipage_cbx.SelectedValue = "prepend";
                    }
                    break;
            }

            Tp_Scale ps = Tp_Scale.FromIni(ini, "EditOper_100_PageResize");
            FitMode = ps.fitMode;
            // The Tp_Scale sizes are cast to int, which drops any fraction.
            ResizeWidth = (int)ps.width;
            ResizeHeight = (int)ps.height;
            // One change notification is raised after every property has been set.
            OnPropertyChanged(null);
        }

        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // This local list is named d and hides the action-data field, which is reached here as
            // this.d. Each helper adds its group of items and may replace ini through ref.
            var d = new PropertyItemList();

            this.d.tpc.Set_Communicator_PIL(d, ref ini);
            this.d.tpc.Set_Convert_PIL(d, ref ini, false, false);
            // The converter's Grayscale item is removed right after it is added.
            d.RemoveItem("Convert", "Grayscale");

            TaskInvoker.Set_BlankPages_PIL(d, ref ini, null);
            this.d.tpc.Set_FormatLoadingSettings_PIL(d, ref ini, false, null);
            // The folder picker shows the stored folder and gets the rule's default output folder
            // as its default value.
            d.AddFolderPicker(null, "Convert", "OutFolder", T._("Output folder"), ini.GetString("Convert", "OutFolder", ""), settings.GetDefaultOutputFolder(), null);

            this.d.tpc.S_Jpeg.Set_Format_PIL(d, ref ini, "OutFormat_" + this.d.tpc.S_Jpeg.Name, T._("Output format JPEG"));
            this.d.tpc.S_Png.Set_Format_PIL(d, ref ini, "OutFormat_" + this.d.tpc.S_Png.Name, T._("Output format PNG"));
            this.d.tpc.S_Tiff.Set_Format_PIL(d, ref ini, "OutFormat_" + this.d.tpc.S_Tiff.Name, T._("Output format TIFF"));

            Tp_Scale ps = Tp_Scale.FromIni(ini, "EditOper_100_PageResize");
            ps.Set(d, "Resize", "EditOper_100_PageResize");
            this.d.tpc.Set_CommunicatorFileExts_PIL(d, ref ini, T._("File extension aliases"));

            // The DstPwd item is dropped from the "Files and folders" group before the list goes
            // to the grid.
            d.RemoveItemByGroupName(T._("Files and folders"), "DstPwd");

            Extended_pg.FromList(d);
        }

        /// <summary>
        /// Everything format-specific is hidden and its rows set to height 0 first, and then only
        /// the chosen format's parts are shown, so switching formats never leaves old rows open.
        /// </summary>
        private void RefreshUI()
        {
            JpegColorspace_cbx.Visibility = Visibility.Hidden;
            PngColorspace_cbx.Visibility = Visibility.Hidden;
            TiffColorspace_cbx.Visibility = Visibility.Hidden;

            Compression_row1.Height = new GridLength(0);
            Compression_row2.Height = new GridLength(0);
            Multipage_row1.Height = new GridLength(0);
            Multipage_row2.Height = new GridLength(0);
            Quality_row1.Height = new GridLength(0);
            Quality_row2.Height = new GridLength(0);

            switch (OutputFormat)
            {
                case FileType.Jpeg:
                    JpegColorspace_cbx.Visibility = Visibility.Visible;
                    Quality_row1.Height = new GridLength(8);
                    Quality_row2.Height = GridLength.Auto;
                    break;
                case FileType.Png:
                    PngColorspace_cbx.Visibility = Visibility.Visible;
                    break;
                case FileType.Tiff:
                    TiffColorspace_cbx.Visibility = Visibility.Visible;
                    Compression_row1.Height = new GridLength(8);
                    Compression_row2.Height = GridLength.Auto;
                    Multipage_row1.Height = new GridLength(8);
                    Multipage_row2.Height = GridLength.Auto;
                    // For a TIFF colorspace not named here, such as one added by Add2CbxIfMissed,
                    // the Jpeg and Fax4 items keep their previous visibility.
                    switch (TiffColorspace)
                    {
                        case GfxExtensions.BW1:
                            jpeg.Visibility = Visibility.Hidden;
                            fax4.Visibility = Visibility.Visible;
                            break;
                        case GfxExtensions.RGB4:
                        case GfxExtensions.RGB8:
                        case GfxExtensions.ARGB32:
                            jpeg.Visibility = Visibility.Hidden;
                            fax4.Visibility = Visibility.Hidden;
                            break;
                        case GfxExtensions.RGB24:
                            jpeg.Visibility = Visibility.Visible;
                            fax4.Visibility = Visibility.Hidden;
                            break;
                    }
                    break;
            }

            // The size fields are disabled rather than hidden when no resize is chosen, so the
            // stored width and height stay on view.
            if (FitMode == FitMode.DoNotResize)
            {
                ResizeWidth_edt.IsEnabled = false;
                X_txt.IsEnabled = false;
                ResizeHeight_edt.IsEnabled = false;
                Units_txt.IsEnabled = false;
            }
            else
            {
                ResizeWidth_edt.IsEnabled = true;
                X_txt.IsEnabled = true;
                ResizeHeight_edt.IsEnabled = true;
                Units_txt.IsEnabled = true;
            }
        }

        /// <summary>
        /// Shared handler: RefreshUI adjusts visibility first, and then the TIFF compression is
        /// corrected to fit the colorspace.
        /// </summary>
        private void Cbx_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RefreshUI();
            CheckCompressionForTiffColorspace();
        }

        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var fb = sender as FolderTextBoxWithMacros;
            // The "empty" tag marks a menu that is not yet filled; clearing it after filling stops
            // later openings from adding the macro items again.
            if (fb != null && (fb.ContextMenu.Tag as string) == "empty")
            {
                Tuple<string, object>[] macroList = MacrosWrapper.Get_OutFilepathTemplate_MacroList(true, false, false);
                // Macro names go to OutputFolder_edt whatever box raised the event, while the
                // submenu is added to the sender's own menu.
                ContextMenuMacrosHelper.AddMacroNamesTo(OutputFolder_edt.AddMacroName, macroList);

                MenuItem


                mi = new MenuItem { Header = T._("Output folder macro") };
                fb.ContextMenu.Items.Add(mi);
                ContextMenuMacrosHelper.AddMacrosToContextMenu(mi.Items, macroList, MenuItem_Click);

                fb.ContextMenu.Tag = null;
            }
        }

        private void MenuItem_Click(object sender, RoutedEventArgs e)
        {
            var s = sender as MenuItem;
            string tag;
            // Items without a string Tag are ignored; the tag is converted to the local macro
            // pattern, then inserted at the caret or over the selection.
            if (s != null && (tag = s.Tag as string) != null)
            {
                OutputFolder_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(tag));
            }
        }

        /// <summary>
        /// Matches items by Tag only, skipping any whose Tag is not a PixelType, and appends one
        /// item at the end when none matches.
        /// </summary>
        internal static void Add2CbxIfMissed(PixelType pixelType, ComboBox cbx)
        {
            foreach (ComboBoxItem i in cbx.Items)
            {
                if (i.Tag is PixelType && (PixelType)i.Tag==pixelType)
                {
                    return;
                }
            }
            cbx.Items.Add( new ComboBoxItem { Content = pixelType.PixelType2String(), Tag = pixelType });
        }
        /// <summary>
        /// Runs on every selection change, whatever the output format. BW1 with a JPEG compression
        /// switches to Fax4; other colorspaces drop CCITT compressions to Flate, and drop JPEG to
        /// Flate unless the colorspace is RGB24. For example, going from BW1 to RGB8 with Fax4
        /// chosen gives Flate.
        /// </summary>
        private void CheckCompressionForTiffColorspace()
        {
            if (TiffColorspace == GfxExtensions.BW1)
            {
                if (Is_Jpeg_compression())
                {
                    TiffCompression = TiffCompression.Fax4;
                    // An empty name raises a change for every property, so listeners re-read the
                    // new compression.
                    OnPropertyChanged("");
                }
            }
            else
            {
                if (Is_CCITT_compression())
                {
                    TiffCompression = TiffCompression.Flate;
                    OnPropertyChanged("");
                }
                else if (TiffColorspace != GfxExtensions.RGB24 && Is_Jpeg_compression())
                {
                    TiffCompression = TiffCompression.Flate;
                    OnPropertyChanged("");
                }
            }
        }
        /// <summary>
        /// Rle, Fax3 and Fax4 count as CCITT; only Fax4 is offered in the list, but the others can
        /// arrive through the unchecked cast in RegularViewFromIni.
        /// </summary>
        private bool Is_CCITT_compression()
        {
            return TiffCompression == TiffCompression.Rle || TiffCompression == TiffCompression.Fax3 || TiffCompression == TiffCompression.Fax4;
        }
        /// <summary>
        /// JpegOld counts as JPEG along with Jpeg, although only Jpeg is offered in the list.
        /// </summary>
        private bool Is_Jpeg_compression()
        {
            return TiffCompression == TiffCompression.JpegOld || TiffCompression == TiffCompression.Jpeg;
        }
    }
}
