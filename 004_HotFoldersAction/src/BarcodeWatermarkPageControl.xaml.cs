/*
 * Edits a barcode watermark settings object held in wmr and renders a preview of it. The public
 * properties read and write wmr's fields directly, rounding sizes to whole pixels and converting
 * colors. SetViewData loads an object into wmr and GetViewData writes it to an INI section. Each
 * converts between the stored page range "all" and the empty string the page uses for every page.
 * The constructor fills the combo boxes, and a ShortTimeOperations_TP helper lives from Loaded to
 * Unloaded. The preview draws a blank PNG, runs a neutralised copy of the settings as a watermark
 * over it through that helper, and shows the result.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for BarcodeWatermarkPageControl.xaml
    /// </summary>
    public partial class BarcodeWatermarkPageControl
    {
        public BarcodeFormat BarcodeFormat { get { return wmr.format; } set { wmr.format = value; } }
        public string Contents { get { return wmr.contents; } set { wmr.contents = value; } }
        /// <summary>
        /// Adding 0.5 before the int cast rounds positive sizes to the nearest pixel: 99.5 becomes
        /// 100, 99.4 becomes 99. The getter returns the stored int, so the fraction is lost.
        /// </summary>
        public decimal ImageWidth { get { return wmr.width; } set { wmr.width = (int)(value + (decimal)0.5); } }
        public decimal ImageHeight { get { return wmr.height; } set { wmr.height = (int)(value + (decimal)0.5); } }
        public decimal ImageSizePercent { get { return wmr.imageSizePercent; } set { wmr.imageSizePercent = value; } }
        public decimal HorMargin { get { return wmr.margin; } set { wmr.margin = value; } }
        /// <summary>
        /// The foreground color is kept as the font color in packed uint form, and the getter
        /// converts it back.
        /// </summary>
        public System.Windows.Media.Color ForegroundColor { get { return wmr.font.color.ToColor(); } set { wmr.font.color = value.ToUint(); } }
        public System.Windows.Media.Color BackgroundColor { get { return wmr.backgroundColor.ToColor(); } set { wmr.backgroundColor = value.ToUint(); } }
        public string Family { get { return wmr.font.family; } set { wmr.font.family = value; } }
        public int Size { get { return (int)wmr.font.size; } set { wmr.font.size = (decimal)value; } }
        public bool Bold { get { return wmr.font.IsBold; } set { wmr.font.SetBold(value); } }
        public bool Italic { get { return wmr.font.italic; } set { wmr.font.italic = value; } }
        public bool Underline { get { return wmr.font.underline; } set { wmr.font.underline = value; } }
        public bool GS1Format { get { return wmr.GS1Format; } set { wmr.GS1Format = value; } }
        /// <summary>
        /// ShowText is the inverse of pureBarcode: turning text on clears pureBarcode.
        /// </summary>
        public bool ShowText { get { return !wmr.pureBarcode; } set { wmr.pureBarcode = !value; } }
        public Position HorPos { get { return wmr.horPos; } set { wmr.horPos = value; } }
        public Position VerPos { get { return wmr.verPos; } set { wmr.verPos = value; } }
        public decimal HorOffset { get { return wmr.horOffset; } set { wmr.horOffset = value; } }
        public decimal VerOffset { get { return wmr.verOffset; } set { wmr.verOffset = value; } }
        public int RotationAngle { get { return wmr.rotationAngle; } set { wmr.rotationAngle = value; } }
        public bool ZOrderForeground { get { return wmr.zOrderForeground; } set { wmr.zOrderForeground = value; } }
        /// <summary>
        /// AllPages has no field in wmr. SetViewData sets it from whether pageRange is empty, and
        /// GetViewData does not read it.
        /// </summary>
        public bool AllPages { get; set; } 
        public string PageRange { get { return wmr.pageRange; } set { wmr.pageRange = value; } }
        public Utils.PageRangeSelection PageRangeSelection { get { return wmr.pageRangeSelection; } set { wmr.pageRangeSelection = value; } }

        /// <summary>
        /// Each entry pairs the menu text with either a macro token string or an array of further
        /// pairs for a submenu. Null entries sit between groups. OnMenuItemClick expects a clicked
        /// item's Tag to hold one of these token strings.
        /// </summary>
        Tuple<string, object>[] macroList = new Tuple<string, object>[] // (menutext, parameter)
        {
            new Tuple<string, object>(T._("Filename"),                     new Tuple<string, object>[]
                                      {
                                          new Tuple<string, object>(T._("Source file name"),                   "*SrcFileName"),
                                          new Tuple<string, object>(T._("Source file extension"),               "*SrcFileExt"),
                                          new Tuple<string, object>(T._("Source file folder"),                  "*SrcFileFolder"),
                                          new Tuple<string, object>(T._("Source file folder name"),             "*SrcFileFolderName"),
                                          new Tuple<string, object>(T._("Source file path"),                    "*SrcFileFullpath"),
                                          new Tuple<string, object>(T._("Source file path, 1-st part"),         "*SrcFileFullpath(1)"),
                                          new Tuple<string, object>(T._("Source file path, 2-nd part"),         "*SrcFileFullpath(2)"),
                                          new Tuple<string, object>(T._("Source file path, 3-rd part"),         "*SrcFileFullpath(3)"),
                                          new Tuple<string, object>(T._("Source file type"),                    "*SrcFileType"),
                                          null,
                                          new Tuple<string, object>(T._("Container name"),                      "*ContainerName"),
                                      }),
            new Tuple<string, object>(T._("File attributes"),                       new Tuple<string, object>[]
                                      {
                                          new Tuple<string, object>(T._("Source file date"),                   "*SrcFileDate"),
                                          new Tuple<string, object>(T._("Source file time"),                   "*SrcFileTime"),
                                          null,
                                          new Tuple<string, object>(T._("Source file author"),                 "*Author"),
                                          new Tuple<string, object>(T._("Source file creator"),                "*Creator"),
                                          new Tuple<string, object>(T._("Source file custom text"),            "*CustomText"),
                                      }),
            null,
            new Tuple<string, object>(T._("Source file pages"),                    "*SrcFilePages"),
            new Tuple<string, object>(T._("Source file page number"),               "*SrcFilePageNo"),
            null,
            new Tuple<string, object>(T._("User name"),                             "*User"),
            new Tuple<string, object>(T._("Computer name"),                         "*Computer"),
            null,
            new Tuple<string, object>(T._("Date/Time"),                             new Tuple<string, object>[]
                                      {
                                          new Tuple<string, object>(T._("Date (Full format)"),                 "*Date*LocalDate*"),
                                          new Tuple<string, object>(T._("Year"),                               "*Date(yyyy)"),
                                          new Tuple<string, object>(T._("Month"),                              "*Date(MM)"),
                                          new Tuple<string, object>(T._("Day"),                                "*Date(dd)"),
                                          null,
                                          new Tuple<string, object>(T._("Time (Full format)"),                 "*Time*LocalTime*"),
                                          new Tuple<string, object>(T._("Hour"),                               "*Time(HH)"),
                                          new Tuple<string, object>(T._("Minute"),                             "*Time(mm)"),
                                          new Tuple<string, object>(T._("Second"),                             "*Time(ss)"),
                                          new Tuple<string, object>(T._("Millisecond"),                        "*Time(ms)"),
                                      }),
        };

        /// <summary>
        /// The whole object is replaced by SetViewData, so every property reads and writes
        /// whichever object wmr holds at that moment.
        /// </summary>
        public Tp_BarcodeWatermark wmr = new Tp_BarcodeWatermark();

        /// <summary>
        /// Created in the Loaded handler only when the constructor got a TaskInvoker; otherwise it
        /// stays null and the preview group is disabled.
        /// </summary>
        ShortTimeOperations_TP tpc;

        #region Ctor
        public BarcodeWatermarkPageControl(string additionalResourceDict, TaskInvoker tp)
        {
            InitializeComponent();

            // The extra dictionary is merged after InitializeComponent and must be given as an
            // absolute URI.
            if (additionalResourceDict != null)
                Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(additionalResourceDict, UriKind.Absolute) });

            // BarcodeFormat
            foreach (BarcodeFormat a in Enum.GetValues(typeof(BarcodeFormat)))
            {
                // The listed formats are left out of the combo box. Every other value is shown
                // with underscores turned into spaces, and the enum value is kept in Tag.
                switch (a)
                {
                    case BarcodeFormat.CODE_44:
                    case BarcodeFormat.OPTICON:
                    case BarcodeFormat.PLANET:
                    case BarcodeFormat.POSTNET:
                    case BarcodeFormat.RM4SCC:
                    case BarcodeFormat.AZTEC:
                    case BarcodeFormat.DATAMATRIX:
                        continue;
                    default: BarcodeFormat_cbx.Items.Add(new ComboBoxItem() { Content = a.ToString().Replace('_', ' '), Tag = a }); break;
                }
            }

            // HorPos
            List<Tuple<string, Position>> pos = LocalizedEnums.GetNamesOf_HorizontalPosition_T();
            // Each position item shows the localized name and keeps the Position value in Tag.
            pos.ForEach(x => HorPos_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));

            // VerPos
            pos = LocalizedEnums.GetNamesOf_VerticalPosition_T();
            pos.ForEach(x => VerPos_cbx.Items.Add(new ComboBoxItem() { Content = x.Item1, Tag = x.Item2 }));

            // ZOrder
            ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the foreground"), Tag = true });
            // The ZOrder items carry a bool Tag: true for foreground, false for background.
            ZOrder_cbx.Items.Add(new ComboBoxItem() { Content = T._("In the background"), Tag = false });

            // These items carry Utils.PageRangeSelection values in Tag, matching the
            // PageRangeSelection property.
            PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("All"), Tag = Utils.PageRangeSelection.All });
            PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Even"), Tag = Utils.PageRangeSelection.Even });
            PageRangeSelection_cbx.Items.Add(new ComboBoxItem() { Content = T._("Odd"), Tag = Utils.PageRangeSelection.Odd });

            // Preview
            this.Loaded += (s, e) => { if (tp != null) tpc = new ShortTimeOperations_TP(null, tp.TempFolderPath); else Preview_grp.IsEnabled = false; };
            // Closing the helper on Unloaded pairs with its creation on Loaded, so a page that is
            // loaded again gets a new helper.
            this.Unloaded += (s, e) => { if (tpc != null) tpc.Close(); };
        }
		
		#endregion Ctor

		#region Properties
        /// <summary>
        /// The preview size limits come from the laid-out width of the preview column and height of
        /// the preview row, so they are zero before layout.
        /// </summary>
        double AreaWidth { get { return Preview_col.ActualWidth; } }
        double AreaHeight { get { return Preview_row.ActualHeight; } }
		#endregion Properties
		
        #region Handlers
        /// <summary>
        /// Refreshes the axis grid's thumb position once the control is loaded.
        /// </summary>
        private void BarcodeWatermarkPageControl_Loaded(object sender, RoutedEventArgs e)
        {
            AxisGridXY_cntl.UpdateThumbPosition();
        }
		#endregion Handlers

		/// <summary>
		/// Page range "all" is stored as "all" but edited as empty, so AllPages is true for both
		/// "all" and an empty range.
		/// </summary>
		public void SetViewData(Tp_BarcodeWatermark bw)
        {
            wmr = bw;

            if (wmr.pageRange == "all") 
                wmr.pageRange = "";

            AllPages = string.IsNullOrEmpty(wmr.pageRange);
        }

        /// <summary>
        /// The reverse of SetViewData. A blank or whitespace-only range is saved as "all", and wmr
        /// itself keeps that value afterwards.
        /// </summary>
        public void GetViewData(IniFile ini, string section)
        {
            if (string.IsNullOrWhiteSpace(wmr.pageRange))
                wmr.pageRange = "all";

            wmr.Set(ini, section);
        }

        #region Macros
        /// <summary>
        /// The macro submenu is added only when the editor's context menu Tag is the string
        /// "empty"; any other Tag leaves the menu unchanged.
        /// </summary>
        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var edt = sender as RichTextBoxWithMacros;
            if ((edt != null) && ((edt.ContextMenu.Tag as string) == "empty"))
            {
                var menuMacroList = new MenuItem { Header = T._("Add macros") };
                edt.ContextMenu.Items.Add(menuMacroList);

                ContextMenuMacrosHelper.AddMacrosToContextMenu(menuMacroList.Items, macroList, new RoutedEventHandler(OnMenuItemClick));
            }
        }

        /// <summary>
        /// The button's context menu is filled on the first click, when it has no items, and is
        /// then reused. It opens below the button and is ignored while already open.
        /// </summary>
        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            var btn = (sender as Button);
            if ((btn != null) && (!btn.ContextMenu.IsOpen))
            {
                if (btn.ContextMenu.Items.Count == 0)
                    ContextMenuMacrosHelper.AddMacrosToContextMenu(btn.ContextMenu.Items, macroList, new RoutedEventHandler(OnMenuItemClick));

                btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                btn.ContextMenu.PlacementTarget = btn;

                btn.ContextMenu.IsOpen = true;
            }
        }

        /// <summary>
        /// The chosen token is turned into its local pattern and always inserted into
        /// ContentText_edt, whichever menu the click came from.
        /// </summary>
        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            var mi = sender as MenuItem; 
            string macro;
            if ((mi != null) && ((macro = mi.Tag as string) != null))
            {
                ContentText_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(macro));
            }
        }
        #endregion Macros

        #region Preview
        /// <summary>
        /// The image is cleared first so a failed or refused render never leaves an old preview
        /// showing. Empty or whitespace contents stop before any rendering.
        /// </summary>
        private void RedrawButton_Click(object sender, RoutedEventArgs e)
        {
            Preview_img.Source = null;

            if (string.IsNullOrWhiteSpace(Contents))
            {
                Error_txt.Text = T._("Please enter text in the Text field");
                return;
            }

            Error_txt.Text = "";

            BusyIndicator.Visibility = System.Windows.Visibility.Visible;
            // The control stays disabled during rendering, and the finally block re-enables it and
            // hides the busy indicator even if rendering throws.
            IsEnabled = false;
            try
            {
                string outFilepath;
                var rc = CreateBarcodeAsPngFile(out outFilepath, wmr);
                if (rc == RC.OK)
                {
                    // Use the following code to release the image file.
                    BitmapImage src = Func.BitmapImageFromFile(outFilepath);

                    Preview_img.MaxWidth = AreaWidth;
                    Preview_img.MaxHeight = AreaHeight;
                    // Images smaller than the area in both dimensions are shown at natural size;
                    // otherwise they are scaled to fit. For example, 200x80 in a 400x300 area is
                    // shown at 200x80, while 500x80 is scaled down to 400 wide.
                    Preview_img.Stretch = ((src.Width < AreaWidth) && (src.Height < AreaHeight)) ? Stretch.None : Stretch.Uniform;
                    Preview_img.Source = src;
                }
                else
                {
                    // On failure the result code's description is shown in place of the image.
                    Error_txt.Text = rc.GetDescription();
                }
            }
            finally
            {
                IsEnabled = true;
                BusyIndicator.Visibility = System.Windows.Visibility.Hidden;
            }
        }

        /// <summary>
        /// Creates a white canvas of bw's rounded size, then watermarks it through tpc with the
        /// barcode settings. The resulting file path is returned in outFilepath.
        /// </summary>
        public RC CreateBarcodeAsPngFile(out string outFilepath, Tp_BarcodeWatermark bw)
        {
            outFilepath = null;

            // A helper that fails to open returns RC.IVALID before any file is written.
            if ((tpc != null) && (tpc.Open(false) == false))
                return RC.IVALID;

            // rc starts as GENERAL_ERROR, and any exception in the block becomes RC.DECODE_FAILED.
            // For example, a zero width or height makes the Bitmap constructor throw.
            RC rc = RC.GENERAL_ERROR;
            try
            {
                // The canvas always uses the same file name in the helper's temp folder, so each
                // preview replaces the last.
                outFilepath = LongPath.Combine(tpc.TempFolderPath, "Barcode.png");

                using (var bmp = new Bitmap((int)(bw.width + (decimal)0.5), (int)(bw.height + (decimal)0.5)))
                {
                    using (Graphics g = Graphics.FromImage(bmp))
                    {
                        // The Graphics object is disposed before Save so the drawing is finished
                        // before the bitmap is written.
                        g.Clear(System.Drawing.Color.White);
                    }
                    bmp.Save(outFilepath, ImageFormat.Png);
                }

                // The settings copy comes from wmr, while bw supplies only the canvas size.
                var w = wmr.Clone();

                w.pageRange = "all";
                // Placement and scaling are reset so the barcode fills the canvas at its set size.
                // The range is "all" so the single page is always included, there are no offsets,
                // and rotation is zero.
                w.horPos = w.verPos = Position.Default; w.horOffset = w.verOffset = 0;
                w.rotationAngle = 0;
                w.imageSizePercent = 100;

                IniFile ini = new IniFile();
                // A new INI holds only this copy, under a section named from the "EditOper_1_"
                // prefix and ProcId.Watermark.
                w.Set(ini, "EditOper_1_" + ProcId.Watermark);

                // The helper's own edit settings and existing-file mode are saved and swapped for
                // the preview values, then put back after the conversion.
                var saveSettings = tpc.EditOperSettings; tpc.EditOperSettings = ini;
                var saveExistingFileActions = tpc.existingFileActions; tpc.existingFileActions = ExistingFileMode.Default;

                // The canvas PNG is the source, and the output goes to the same folder as a PNG.
                // The extra out value is discarded.
                rc = tpc.ConvertFile(new FileSource(outFilepath), LongPath.GetDirectoryName(outFilepath), FileType.PNG, out _);

                tpc.existingFileActions = saveExistingFileActions;
                tpc.EditOperSettings = saveSettings;
            }
            catch { rc = RC.DECODE_FAILED; }

            return rc;
        }

        #endregion Preview
    }

}
