/*
 * Edits a print action's settings in a WPF dialog that has a regular view of controls and an
 * extended property-grid view, both moving values to and from IniFile sections. The constructor
 * fills the enum combo boxes and wires the load-balancing printer picker. It then writes the
 * action data into currentSettings, builds defaultSettings from a fresh data object and fills the
 * view; the printer combo box is filled only once the window has loaded. Two pieces of state are
 * shared across the handlers. The devmode field holds the raw settings blob for the main printer:
 * the properties dialog can replace it, a printer change clears it, and RegularViewToIni saves it.
 * plbIODataBuffer is shared with the picker dialog and copied into plb whenever its selection
 * changes. OK writes currentSettings back into the data object.
 */
using System;
using System.Windows;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Linq;
using System.Text;
using Utils;
using Utils.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using static Utils.Paper;

namespace HotFolders.Action
{
    public partial class EditSettingsDialog: PluginAction_SettingsDialogBase
    {
        readonly Print_Action data;
        readonly EditSettingsData esdata;
        readonly Print_Action.Data d;
        readonly PrinterLoadBalancing plb;

        /// <summary>
        /// Both visibility properties are computed from plb.enabled; their setters ignore the value
        /// and only raise change notification, so bindings re-read the getter.
        /// </summary>
        public Visibility LoadBalancingVisible { get { return plb.enabled ? Visibility.Visible : Visibility.Hidden; } set { OnPropertyChanged("LoadBalancingVisible"); } }
        public Visibility LoadBalancingHidden { get { return plb.enabled ? Visibility.Hidden : Visibility.Visible; }  set { OnPropertyChanged("LoadBalancingHidden"); } }
        /// <summary>
        /// True when the same printer may not be chosen more than once.
        /// </summary>
        public bool MoveFromLeft { get { return !plb.allowTheSamePrinterMultipleSelect; } }

        /// <summary>
        /// Raw printer settings blob for the regular view's printer; null means none is stored for
        /// it.
        /// </summary>
        byte[] devmode = null;
        /// <summary>
        /// Exchange buffer between the printer picker dialog and plb: selected holds the (name,
        /// settings) entries, available holds the choices still offered.
        /// </summary>
        readonly Tp_Sublist plbIODataBuffer = new Tp_Sublist();

        public EditSettingsDialog( Print_Action data, Print_Action.Data d, EditSettingsData esdata )
        {
            this.data = data;
            this.esdata = esdata;
            this.d = d;
            customizeDialog = esdata.customizeDialog;
            plb = d.plb;

            Icon = data.Image as ImageSource;
            minExtendedWidth = 830;
            minExtendedHeight = 630;
            // Assigned before InitializeComponent so the converter already refers to this dialog
            // while the XAML is loaded.
            ImageSourceConverter.dlg = this;
            InitializeComponent();
            this.psh = d;
            this.extended_pg = Extended_pg;
            this.regular_grd = Regular_grd;
            this.extended_grd = Extended_grd;
            this.delim = Delim;

            // A saved window size is applied only when no customizeDialog is set and both stored
            // dimensions are positive; a zero or negative stored value keeps the XAML size.
            if( customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0 )
            {
                this.BeginInit();
                this.Width = d.dialogWidth;
                this.Height = d.dialogHeight;
                this.EndInit();
            }
            

            foreach( ScaleMode ms in Enum.GetValues( typeof( ScaleMode ) ) )
                PageScaling_cbx.Items.Add( new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_ScaleMode(ms), Tag = ms } );

            foreach( PrintAttachments pa in Enum.GetValues( typeof( PrintAttachments ) ) )
                AttachmentsMode_cbx.Items.Add( new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_PrintAttachments(pa), Tag = pa } );

            foreach( PageOrientation po in Enum.GetValues( typeof( PageOrientation ) ) )
                PageOrientation_cbx.Items.Add( new ComboBoxItem() { Content = LocalizedEnums.GetNameOf_PageOrientation(po), Tag = po } );

            PrintLoadBalancing_Setup();

            PageRangeHelp_ttp.ToolTip = "Type page numbers and/or page ranges separated by commas counting from the start of the document.\nFor example: 1-5,10,20-25. To set page range including last pages use the syntax last (last1 for penultimate, etc.).\nFor example: 1,9-last5,last1,last".@_();

            // currentSettings reflects the edited data, while defaultSettings is built from a data
            // object that carries only the shared settings, so the two can be compared or swapped.
            d.ToIni( currentSettings );
            new Print_Action.Data( new ActionSettings() { ss = esdata.settings.ss } , null).ToIni(defaultSettings);
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults( defaultSettings, esdata.settings.ss );

            // When the defaults name no printer, the current printer name and its devmode are
            // copied into them, so going back to defaults keeps the chosen printer instead of
            // clearing it.
            if( defaultSettings.GetString( "Print", "PrinterName", "", 0 ).IsNullOrEmpty() )
            {
                defaultSettings.SetString( "Print", "PrinterName", currentSettings.GetString( "Print", "PrinterName", "", 0 ) );
                defaultSettings.SetBlob( "Print", "PrinterRawDevmode", currentSettings.GetBlobVal( "Print", "PrinterRawDevmode" ) );
            }

            FillCurrentView();
            On_Ctor_Finished( Grid_grd );
        }

      private void PrintLoadBalancing_Setup()
      {
         List<string> ips = PrinterWrapper.GetInstalledPrinters();
         // With no installed printers the picker is left unwired and its buffer untouched.
         if (ips.IsNullOrEmpty()) return;
         
         // list of printer installed
         var installedPrinters = ips.Select(x => new Tuple<string,object>(x, null)).ToList();

         SelectPrinters_cdp.Dialog.userData = plbIODataBuffer; // this assign plbIODataBuffer IO to dlg.data

         plbIODataBuffer.selected.Clear();
         // Each entry is copied into a new tuple, so edits to the buffer do not alter plb.Printers
         // until SaveSelectedPrintersToPLB runs.
         plbIODataBuffer.selected.AddRange(plb.Printers.Select(x => new Tuple<string, object>(x.Item1, x.Item2)).ToList());

         plbIODataBuffer.available.Clear();
         // When duplicates are allowed every installed printer stays available; otherwise Except
         // removes entries equal to a selected tuple, and tuple equality compares both the name
         // and the attached data.
         if (plb.allowTheSamePrinterMultipleSelect)
            plbIODataBuffer.available.AddRange(installedPrinters);
         else
            plbIODataBuffer.available.AddRange(installedPrinters.Except(plbIODataBuffer.selected).ToList());

         // Syncing once here makes plb match the buffer before any user change.
         SaveSelectedPrintersToPLB();
         Update_tooltip_with_selected_printers();

         var dlg = SelectPrinters_cdp.Dialog as SublistSelection_PickerControl;  // get the dialog
         if (dlg != null)
         {
            dlg.TryGetFromUserData();                                         // load the captured data into dialog's data          

            // The order matters: the dialog's values must reach the buffer first, otherwise plb
            // and the tooltip would be built from the previous selection.
            SelectPrinters_cdp.ValueChanged += (s,e) =>
            {
               dlg.TrySetToUserData();     //nodoc: Пихаем actual'ные из диалога в user data. Нельзя забывать... 
               SaveSelectedPrintersToPLB();
               Update_tooltip_with_selected_printers();
            };

            SelectPrinters_cdp.RefreshGUI();
         }
      }

      private void SaveSelectedPrintersToPLB()
      {
         // Each entry's data is passed as byte[] when it is one and as null otherwise, so an entry
         // without stored settings saves no devmode.
         plb.SetPrinters(plbIODataBuffer.selected.Select(x => new Tuple<string, byte[]>(x.Item1, x.Item2 as byte[])).ToList());
      }

      private void Update_tooltip_with_selected_printers()
      {
         // Starts as null so an empty selection clears the tooltip; for two entries A and B the
         // result is A's string form, a newline, then B's.
         string ttp = null;

         foreach (var printer in plbIODataBuffer.selected)
         {
            if (printer != plbIODataBuffer.selected.First())
               ttp += "\n";  // add cr if entity not first in list

            ttp += printer;
         }

         (SelectPrinters_cdp as FrameworkElement).ToolTip = ttp;
      }

      private void Window_Loaded( object sender, RoutedEventArgs e )
        {
            On_Window_Loaded();
            // The saved printer name is passed so the matching item is preselected.
            FillPrinterCombobox( currentSettings.GetString("Print", "PrinterName", "", 0) );
        }


        RC FillPrinterCombobox( string selectedPrinter )
        {
            SelectPrinter_cbx.Items.Clear();
            List<string> printers = PrinterWrapper.GetInstalledPrinters();
            // With no installed printers the combo box stays empty and the error code is returned.
            if( printers.IsNullOrEmpty() )
            {
                return RC.FM_FatalConfigureError;
            }

            // An unknown or missing saved name falls back to the system default printer.
            if( printers.Contains( selectedPrinter ) == false )
                selectedPrinter = null;

            string curPrinter = String.IsNullOrEmpty( selectedPrinter ) ? PrinterWrapper.GetDefaultPrinter() : selectedPrinter;
            int i = 0;
            foreach( string prn in printers )
            {
                // Tags are positional ("prn0", "prn1", ...), so they identify an item only within
                // this fill; the "def" tag is reserved for the default-printer entry added after
                // the separator.
                int id = SelectPrinter_cbx.Items.Add( new ComboBoxItem() { Content = prn, Tag = string.Format( "prn{0}", i++ ) } );
                if( prn == curPrinter )
                {
                    SelectPrinter_cbx.SelectedIndex = id;
                }
            }
            SelectPrinter_cbx.Items.Add( new Separator() );
            SelectPrinter_cbx.Items.Add( new ComboBoxItem() { Height = 30, Content = "-Default printer-".@_(), Tag = "def" } );
            // The PrintOnDefaultPrinter flag overrides the name-based selection made in the loop.
            if( currentSettings.GetBool("Settings", "PrintOnDefaultPrinter", false, 0) == true )
            {
                SelectPrinter_cbx.SelectedValue = "def";
            }

            return RC.OK;
        }
      
        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // The lambda writes currentSettings back into the action data together with the shared
            // settings.
            On_Ok_btn_Clicked( () => d.FromIni( currentSettings, esdata.settings.ss, true ) );
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            d?.tpp?.Cleanup();
        }
      
        protected override void RegularViewToIni( IniFile ini )
        {
            // Load-balancing settings are stored in their own "PrinterLoadBalancing" section of
            // the ini.
            plb.Set(ini, "PrinterLoadBalancing");

            // When the default entry is selected, Text is that entry's label; the
            // PrintOnDefaultPrinter flag written next records that choice.
            ini.SetString("Print", "PrinterName", SelectPrinter_cbx.Text);
            ini.SetBool("Settings", "PrintOnDefaultPrinter", SelectPrinter_cbx.SelectedValue as string == "def");
            // An unset (null) radio state counts as all pages, and an empty or blank range is
            // stored as "all" as well.
            if( AllPages_rbt.IsChecked != false )
                ini.SetString( "General", "PageRange", "all" );
            else
                ini.SetString( "General", "PageRange", PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim() );
            ini.SetInt("Print", "Copies", (int)Copies_spn.Value);
            // Each fallback used when nothing is selected matches the default read back in
            // RegularViewFromIni: collation 1, scale 0, attachments 1, orientation 3.
            ini.SetInt("Print", "Collate", (int)(( Collation_cbx.SelectedItem as ComboBoxItem )?.Tag ?? (CollationMode)1));
            // devmode holds the stored devmode loaded with the view, unless the properties dialog
            // returned settings or a printer change cleared it.
            ini.SetBlob("Print", "PrinterRawDevmode", devmode);
            ini.SetInt("Print", "ScaleMode", (int)((PageScaling_cbx.SelectedItem as ComboBoxItem)?.Tag ?? (ScaleMode)0));
            ini.SetInt("Print", "PrintAttachments", (int)((AttachmentsMode_cbx.SelectedItem as ComboBoxItem)?.Tag ?? (PrintAttachments)1));
            ini.SetInt("Print", "PageOrientation", (int)((PageOrientation_cbx.SelectedItem as ComboBoxItem)?.Tag ?? (PageOrientation)3));

            // In the free version the checkbox is forced on and disabled, so the value loaded from
            // the ini, kept in Tag, is written back unchanged.
            if( data.freeVersion )
                ini.SetBool("Interface", "PrintCoverPage", (bool)PrintCoverPage_cbx.Tag);
            else
                ini.SetBool("Interface", "PrintCoverPage", PrintCoverPage_cbx.IsChecked == true);
        }


        protected override void RegularViewFromIni( IniFile ini )
        {
            // For example "all" checks AllPages and empties the edit box, while "1-5,10" checks
            // PageRange and shows that text.
            string pageRange = ini.GetString("General", "PageRange", "all", 0);
            AllPages_rbt.IsChecked = pageRange == "all";
            PageRange_rbt.IsChecked = !AllPages_rbt.IsChecked;
            PageRange_edt.Text = pageRange == "all" ? "" : pageRange;

            Copies_spn.Value = ini.GetInt("Print", "Copies", 1);
            FillCombobox_Collation(Collation_cbx, (CollationMode)ini.GetInt("Print", "Collate", 1));
            // Restores the devmode field from the stored blob, so saving without opening the
            // properties dialog keeps the previous settings.
            devmode = ini.GetBlobRef("Print", "PrinterRawDevmode");
            PageScaling_cbx.SelectedValue = (ScaleMode)ini.GetInt("Print", "ScaleMode", 0);
            AttachmentsMode_cbx.SelectedValue = (PrintAttachments)ini.GetInt("Print", "PrintAttachments", 1);
            PageOrientation_cbx.SelectedValue = (PageOrientation)ini.GetInt("Print", "PageOrientation", 3);

            if( data.freeVersion )
            {
                PrintCoverPage_cbx.IsChecked = true;
                PrintCoverPage_cbx.IsEnabled = false;
                PrintCoverPage_cbx.Content = "Print cover page (cannot be changed in free version)".@_();
                PrintCoverPage_cbx.Tag = ini.GetBool("Interface", "PrintCoverPage", false);
            }
            else
            {
                PrintCoverPage_cbx.Content = "Print cover page".@_();
                PrintCoverPage_cbx.IsChecked = ini.GetBool("Interface", "PrintCoverPage", false);
            }

            // plb is loaded before the buffer is rebuilt from its printer list, so the picker
            // shows the loaded selection.
            plb.Get(ini, "PrinterLoadBalancing");

            plbIODataBuffer.Assign(null, plb.Printers.Select(x => new Tuple<string, object>(x.Item1, x.Item2)).ToList());

            // Reconciles the printer combo box with the flag: the default entry is selected when
            // the flag is set.
            if( ini.GetBool("Settings", "PrintOnDefaultPrinter", false)==true )
            {
                if( SelectPrinter_cbx.SelectedValue as string != "def" )
                    SelectPrinter_cbx.SelectedValue = "def";
            }
            else
            {
                // If "PrintOnOriginalPrinter" == false and printer name from ini equals to default printer name, then
                // we should search the printer name instead of selecting the default printer item. 
                if( SelectPrinter_cbx.SelectedValue as string == "def" )
                {
                    // If no item's text equals the system default printer, the default entry stays
                    // selected.
                    string defPrinter = PrinterWrapper.GetDefaultPrinter();
                    foreach( var itm in SelectPrinter_cbx.Items )
                    {
                        string name = (itm as ComboBoxItem)?.Content as string;
                        if( name != null && name == defPrinter )
                        {
                            SelectPrinter_cbx.SelectedValue = (itm as ComboBoxItem).Tag;
                            break;
                        }
                    }
                }
            }
            // A null property name notifies every binding, so the load-balancing visibility
            // properties re-evaluate after plb.Get.
            OnPropertyChanged(null);
        }        

        #region ExtendedView (PropertyGrid)

        protected override void ExtendedViewFromIni( IniFile ini )
        {
            // The property list is built section by section from the ini; later steps adjust or
            // remove entries before the grid is filled.
            d.tpp.FillPrintFormats( data, esdata );
            var list = new PropertyItemList();                                    
            d.tpp.Set_Communicator_PIL( list, ref ini );
            // The callback option, when present, gets false as its default value in this dialog.
            var enableCallback = list.TryGetItem("General", "EnableCallback") as BoolItem;
            if( enableCallback != null )
                enableCallback.DefaultValue = false;

            var fm = "TorlaRia's single print job";
            d.tpp.ps.Set_Print_PIL( list, ref ini, fm );

            string category = "Printer load balancing".@_();
            // This load-balancing object is read fresh from the ini for the grid and is separate
            // from the plb field used by the regular view.
            var plb = TaskProcessor.Communicator.Tp_PrinterLoadBalancing.FromIni(ini, "PrinterLoadBalancing");
            plb.Set(list, category, "PrinterLoadBalancing");

            d.tpp.Set_Convert_PIL( list, ref ini, false, false );

            category = "Service pages";
            list.AddBool( category, "Interface", "PrintCoverPage", "Print cover page".@_(), 
                          ini.GetBool( "Interface", "PrintCoverPage", false), false);

            list.AddCoverPageTemplate(category, "Interface", "CoverPageTemplate",
                                              "Cover page template".@_(),
                                              ini.GetString( "Interface", "CoverPageTemplate", d.tpp.Def_CoverPageTemplate ),
                                              d.tpp.Def_CoverPageTemplate,
                                              d.tpp.EnumCoverPages()?.ToList(), this );

            ItemBase bic = list.AddBool( category, "Interface", "CoverInTheSamePrintJob",
                                               "In the same print job with document".@_(),
                                               ini.GetBool( "Interface", "CoverInTheSamePrintJob", true  ), true);
            bic.HelpTooltip = "Print service pages in the same print job as the document. Otherwise, service pages will be processed as separate print jobs".@_();


            bic = list.AddCustomDialogPicker(category,"Interface", "PrintServicePagesOnly",
                                             "Print service pages only".@_(), new CustomDialogData<PrintServicePagesOnly_PickerControl>(ini));
            bic.HelpTooltip = "Print only cover pages and/or report pages without the documents".@_();

            bic = list.AddPaperSizePicker(category, "Print", "AdditionalPaperSize", "Service pages' paper size".@_(),
                                          PD.FromIni(ini, "Print", "AdditionalPaperSize", "Default"),
                                          defaultValue: new PD(), unit: Measurement.Unit.mm, showInMeters: true);
            bic.HelpTooltip = "Change the paper size for service pages (cover and/or report pages)".@_();

            list.AddSeparator( category );

            bic = list.AddBool( category, "Interface", "PrintPlaceholderInsteadOfFailedFile",
               "Print placeholder instead of failed file".@_(),
               ini.GetBool("Interface", "PrintPlaceholderInsteadOfFailedFile", false), false);

            bic.HelpTooltip = "Prints a placeholder page in place of a file that cannot be processed for printing. To use this option, turn off \"In the same print job with document\" under \"Service pages\". To choose a template for the placeholder page, use the \"Failed file placeholder template\" setting".@_();

            bic = list.AddCoverPageTemplate(category, "Interface", "FailedFilePlaceholderPath",
               "Failed file placeholder template".@_(),
               ini.GetString("Interface", "FailedFilePlaceholderPath", d.tpp.Def_FailedFilePlaceholderTemplate),
               d.tpp.Def_FailedFilePlaceholderTemplate,
               d.tpp.EnumFailedFilePlaceholderFiles().ToList(), this);

            bic.HelpTooltip = "Set a failed file placeholder".@_();

            list.AddSeparator( category );

            category = "Multiple pages per sheet".@_();
            // An example ini marked for a single document is passed to the collage section along
            // with the real settings.
            IniFile collage_example = new IniFile();
            collage_example.SetBool( "DialogDesign", "ForOneDocument", true );
            TaskProcessor.Communicator.Tp_PagesCollage.FromIni(ini, "PagesCollage").Set(list, category, "PagesCollage", "", collage_example);

            d.tpp.Set_FormatLoadingSettings_PIL( list, ref ini, true );
            d.tpp.Set_FileInfo_PIL( list, ref ini );
            d.tpp.ps.Set_PrinterAndEnginesSubGrid_PIL( list, ref ini, "Document printing settings" );

            category = "Document printing settings".@_();
            list.AddBool( category, "Interface", "RememberPrinterNameAndSettings",
                                         "Remember printer name and settings".@_(),
                                         ini.GetBool( "Interface", "RememberPrinterNameAndSettings", true), true);

            list.AddBool( category, "Settings", "SettingsFromName",
                                         "Get print settings from filename".@_(),
                                         ini.GetBool( "Settings", "SettingsFromName", true ), true);

            list.AddBool( category, "Settings", "PrintOnDefaultPrinter",
                                         "Print on default printer".@_(),
                                         ini.GetBool( "Settings", "PrintOnDefaultPrinter", false ), false);

            list.AddBool( category, "Settings", "ConsiderMissingPrintPageRangeAsError",
                                         "Consider missing print page range as error".@_(),
                                         ini.GetBool( "Settings", "ConsiderMissingPrintPageRangeAsError", false ), false);


            bic = list.AddBool( category, "Settings", "ConsiderMissingAttachmentsToPrintAsError",
                                 "Consider missing attachments to print as error".@_(),
                                 ini.GetBool( "Settings", "ConsiderMissingAttachmentsToPrintAsError", false ), false);
            bic.HelpTooltip = "If \"Print attachments only\" is selected, the absence of attachments consider as error".@_();


            bic = list.AddCustomDialogPicker(category, "Settings", "WaitUntilPrinterQueueIsEmpty",
                                    "Wait until printer queue is".@_(), new CustomDialogData<WaitPrinterQueue_PickerControl>(ini, "Settings"));
            bic.HelpTooltip = "TorlaRia waits until the printer queue reaches the selected size before sending new print jobs. This helps prevent printer overload and preserves job order".@_();

            d.tpp.Set_CommunicatorFileExts_PIL( list, ref ini, "File extension aliases".@_() );

            // These four entries are dropped from the grid here, and duplicates are then removed
            // before the list is loaded into the grid.
            list.RemoveItem("Convert", "SaveIccProfile");
            list.RemoveItem("Convert", "SaveMetadata");
            list.RemoveItem("Convert", "ConvertAttachments");
            list.RemoveItem("Print", "PrintListTimes");
            list.RemoveDuplicates();   
                                          
            Extended_pg.FromList( list );
        }

        #endregion

        void PrinterProperties_btn_Click( object sender, RoutedEventArgs e )
        {
            byte[] initialdevmode = null;
            // With remembering on, the printer's current system settings are saved first, then the
            // stored devmode is made the system default so the properties dialog opens with it.
            if( currentSettings.GetBool("Interface", "RememberPrinterNameAndSettings", true)==true )
            {
                initialdevmode = PrinterWrapper.GetDevmode( SelectPrinter_cbx.Text );

                // Propagate new user settings to system wide printer settings as default
                byte[] devmode = currentSettings.GetBlobRef( "Print", "PrinterRawDevmode");
                string errorDetails;
                if( devmode != null && !PrinterWrapper.SetSettingsAsDefault( SelectPrinter_cbx.Text, devmode, esdata.log, out errorDetails ) )
                {
                    RichMsgBox.Show( "Error on set printer properties:\n\n" + errorDetails, "Error".@_(), icon: MessageBoxImage.Hand );
                    // If pushing the stored settings fails, the dialog is not shown and nothing
                    // needs restoring.
                    return;
                }
            }

            bool hasCalled;
            string errorOutput;
            byte[] usersettings;
            
            bool dlgresult = PrinterWrapper.PrinterPropertiesDialog(this.GetWindowHandle(), SelectPrinter_cbx.Text, out hasCalled, out errorOutput, out usersettings);
            // hasCalled set to true is handled as a failure of the dialog call, and its error text
            // is shown.
            if( hasCalled == true )
                RichMsgBox.Show("Error on printer properties dialog:\n"+errorOutput, "Error".@_(), icon: MessageBoxImage.Hand);
            else if( dlgresult == true && !usersettings.IsNullOrEmpty() )
            {
                // Only a confirmed dialog with a non-empty result replaces the field, which
                // RegularViewToIni later saves; cancelling keeps the previous devmode.
                devmode = usersettings;
            }

            // The system settings are restored only if they were captured above; a restore failure
            // is logged and not shown.
            if( initialdevmode != null )
            {
                // Restore printer's settings back
                string errorDetails;
                if( !PrinterWrapper.SetSettingsAsDefault( SelectPrinter_cbx.Text, initialdevmode, esdata.log, out errorDetails ) )
                    esdata.log.Error( "Restore setting error!" );
            }
        }

        /// <summary>
        /// Runs from a menu click, so it is async void; idx is the entry's position in the selected
        /// list when the menu was built.
        /// </summary>
        async void PLBPrinterProperties( Tuple<string, object> printer, int idx )
        {
            bool hasCalled = false;
            string errorOutput = "";
            byte[] devmode = null;
            bool dlgResult;

            object data = printer.Item2;
            // When per-printer settings are kept and the entry already holds a blob, the advanced
            // dialog is seeded with it; otherwise the printer's current settings are shown.
            if (plb.savePrinterSettings && data is byte[])
               dlgResult = PrinterWrapper.AdvancedPrinterPropertiesDialog(this.GetWindowHandle(), printer.Item1, data as byte[], out hasCalled, out errorOutput, out devmode);
            else
               dlgResult = PrinterWrapper.PrinterPropertiesDialog(this.GetWindowHandle(), printer.Item1, out hasCalled, out errorOutput, out devmode);

            if (hasCalled == true)
            {
               esdata.log.Error($"PLB.Call ShowPrinterProperties dialog failed. {errorOutput}\n");
               return;
            }

            // A cancelled dialog or an empty result leaves both the buffer and the system settings
            // unchanged.
            if (dlgResult == false) return;

            esdata.log.Info("\"PLB.Printer properties\" button clicked. dialog OK");
            if (devmode.IsNullOrEmpty()) return;

            // The new settings are stored in the entry only when per-printer settings are kept;
            // otherwise they are applied to the system settings alone.
            if (plb.savePrinterSettings)
            {
               plbIODataBuffer.selected[idx] = new Tuple<string, object>(printer.Item1, devmode);
               SaveSelectedPrintersToPLB();
            }

            // Propagate new user\'s settings to system wide printer settings as default parameters
            bool res = await Task.Run( () => PrinterWrapper.SetSettingsAsDefault(printer.Item1, devmode, esdata.log, out errorOutput));

            if (res == true)
            {
               // Output is redirected into the success record so any warning is grouped under it,
               // then restored.
               var rec = esdata.log.RedirectOutputTo(esdata.log.NewRec_Info($"Printer \"{printer}\": the default settings are set successfully"));
               if (!errorOutput.IsNullOrEmpty()) esdata.log.Warning($"PLB.Some problems have been discovered:\n{errorOutput}");
               esdata.log.RestoreOutput(rec);
            }
            else
            {
               esdata.log.Error($"PLB.Printer \"{printer}\": set PrinterSettingsAsDefault() failed\n{errorOutput}");
            }
         }  // async PLBPrinterProperties

        private void PrintersProperties_btn_Click( object sender, RoutedEventArgs e )
        {
            if( plbIODataBuffer.selected.IsNullOrEmpty() ) return;

            var ctx = new ContextMenu();
            int i = 0;  // index of loop

            // Iterates a snapshot, and i1 copies the index each pass; for three printers the
            // handlers get 0, 1 and 2, whereas capturing i would give every handler 3.
            foreach (var printer in plbIODataBuffer.selected.ToList())
            {
               var mni = new MenuItem { Header = printer.Item1 };
               int i1 = i++;
               mni.Click += (s, e1) => PLBPrinterProperties(printer, i1);
               ctx.Items.Add(mni);
            }
         
            ctx.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            ctx.PlacementTarget = sender as UIElement;
            ctx.IsOpen = true;
        }
      

        private void SelectPrinter_cbx_SelectionChanged( object sender, SelectionChangedEventArgs e )
        {
            var si = (sender as ComboBox).SelectedItem as ComboBoxItem;
            string tag;

            // The separator is not a ComboBoxItem, and items without a string tag are ignored.
            if( si == null || (tag = si.Tag as string) == null ) return;

            // Choosing the default entry, or a printer other than the saved one, drops the stored
            // devmode from both the field and currentSettings, so one printer's settings are not
            // saved for another; picking the saved printer again keeps them.
            if( tag == "def" ) 
            {
                devmode = null;  // the "default" printer has no Devmode
                currentSettings.RemoveEntry("Print", "PrinterRawDevmode");
            }
            else
            {
                string newPrinter = si.Content as string;
                if( !newPrinter.IsNullOrEmpty() && newPrinter != currentSettings.GetString("Print", "PrinterName", "", 0) )
                {
                    devmode = null;
                    currentSettings.RemoveEntry("Print", "PrinterRawDevmode");
                }
            }
        }

        void FillCombobox_Collation( ComboBox cbx, CollationMode collate )
        {
            cbx.Items.Clear();
            int i = 0;
            // One item is added per enum value; values without a case get null content.
            foreach( CollationMode val in Enum.GetValues( typeof( CollationMode ) ) )
            {
                string valueName = null;
                switch( val )
                {
                    case CollationMode.AsInPrinter:
                        valueName = "As in printer".@Context("Page collation");
                        break;
                    case CollationMode.ByPages:
                        valueName = "By pages".@Context("Page collation");
                        break;
                    case CollationMode.ByDocuments:
                        valueName = "By documents".@Context("Page collation");
                        break;
                    default:
                        break;
                }
                cbx.Items.Add( new ComboBoxItem() { Content = valueName, Tag = val } );
                if( collate == val )
                {
                    cbx.SelectedIndex = i;
                }

                i++;
            }

            // If the stored value matches no enum value, for example an out-of-range number, the
            // first item is selected.
            if( cbx.SelectedIndex < 0 )
            {
                cbx.SelectedIndex = 0;
            }
        }

    } // class

} // namespace
