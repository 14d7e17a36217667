/*
 * Edits a watermark action's settings in a WPF dialog with two views: a regular view with one tab
 * per watermark, and an extended property grid. The constructor copies the action's processor
 * settings and watermark list into an INI-style currentSettings, builds defaultSettings, and
 * creates one tab per existing watermark. It then swaps in the handler used for user-added tabs.
 * Tabs and INI sections are linked by position: tab N maps to a section named EditOper_N_ plus the
 * watermark's ProcId, both when writing and when reading. On OK, currentSettings is loaded back
 * into the action's settings and watermark list.
 */
using System;

using Utils;
using Utils.Controls;
using Utils.Localization;
using static Utils.Localization.T;

using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
    /// <summary>
    /// Interaction logic for EditSettingsDialog.xaml
    /// </summary>
    public partial class EditSettingsDialog : PluginAction_SettingsDialogBase
    {
        /// <summary>
        /// Action data being edited; its tpc settings and wmrList are read in the constructor and
        /// written back in Ok_btn_Click.
        /// </summary>
        Watermark_Action.Data d;
        /// <summary>
        /// Supplies the shared settings (ss) used to build and adjust defaultSettings, and the
        /// default output folder for the extended view.
        /// </summary>
        ActionSettings settings;
        public EditSettingsDialog(Watermark_Action data, Watermark_Action.Data d, EditSettingsData esdata)
        {
            this.d = d;
            settings = esdata.settings;

            customizeDialog = esdata.customizeDialog;

            this.Icon = data.SubgroupImage as ImageSource;
            this.InitializeComponent();

            // The optional extra resources are merged after InitializeComponent; the same path is
            // passed to every page control created below.
            if (esdata.additionalResourceDict != null)
                this.Resources.MergedDictionaries.Add(
                    new ResourceDictionary { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });

            // Hands the data and named controls to the base-class fields the base logic works
            // through.
            psh = d;
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;
            // Reset keeps only the first tab, matching the single text watermark placed in
            // defaultSettings below.
            onResetToDefault = () =>
            {
                while (MainTabControl_tab.Items.Count > 1)
                    MainTabControl_tab.Items.RemoveAt(MainTabControl_tab.Items.Count - 1);
            };



            //doubling design-time defaults for design-time values
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                // The saved size is applied only when no customizeDialog is given and both stored
                // dimensions are positive; BeginInit/EndInit group the two changes.
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            Extended_pg.ShowSearchPanel = true;


            // currentSettings first gets the processor settings and then the watermark list as
            // EditOper_ sections; Ok_btn_Click reads both back in the same order.
            d.tpc.SaveSettings(currentSettings);

            d.WmrListToIni(currentSettings);

            // defaultSettings is built from a fresh TP_AddWmrk. It then gets one default text
            // watermark in section "EditOper_1_" + ProcId.wmrTxt (the name RegularViewFromIni reads), so defaults hold exactly one
            // tab.
            new Watermark_Action.TP_AddWmrk(settings.ss).SaveSettings(defaultSettings); //defaults

            Watermark_Action.Data.Def_Tp_TextWatermark().Set(defaultSettings, "EditOper_1_" + ProcId.wmrTxt, "");
            
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);


            // A design-time processor is created when the base has none, so barcode pages always
            // receive a tpc.
            if (tpc == null) 
                tpc = DesignTime_TP.Create(this, esdata, "Gen_barcode_");

            // While existing watermarks are loaded, each new tab is an empty TabItem whose header
            // and content are set right after from the watermark's runtime type; a watermark of
            // none of the three types leaves a blank tab.
            MainTabControl_tab.OnFillNewTab = (out TabItem ti) =>
                            {
                                ti = new TabItem();
                                return true;
                            };
            foreach (var wmr in d.wmrList)
            {
                MainTabControl_tab.AddNewTab();
                var ti = (MainTabControl_tab.Items[MainTabControl_tab.Items.Count-1] as TabItem);
                if (wmr is Tp_TextWatermark)
                {
                    ti.Header = _("Text watermark");
                    ti.Content = new TextWatermarkPageControl(esdata.additionalResourceDict);
                }
                else if (wmr is Tp_ImageWatermark)
                {
                    ti.Header = _("File watermark");
                    ti.Content = new ImageWatermarkPageControl(esdata.additionalResourceDict);
                }
                else if (wmr is Tp_BarcodeWatermark)
                {
                    ti.Header = _("Barcode watermark");
                    ti.Content = new BarcodeWatermarkPageControl(esdata.additionalResourceDict, tpc);
                }
            }
            if (MainTabControl_tab.Items.Count > 0)
                MainTabControl_tab.SelectedIndex = 0;

            // From here on, adding a tab depends on the type chosen in the add menu. With no type
            // pending and at least one tab present, the menu opens under the add button and no tab
            // is added. The chosen menu item then calls AddNew, which sets watermarkType and adds
            // the tab again.
            MainTabControl_tab.OnFillNewTab = (out TabItem ti) =>
                        {
                            ti = null;
                            if (MainTabControl_tab.Items.Count > 0) //may be fired at initialization
                            {
                                if (watermarkType == WatermarkType.Unknown)
                                {
                                    var addNewItem_btn = MainTabControl_tab.AddNewItem_btn;
                                    addNewItem_btn.ContextMenu = Resources["AddNewItem_mnu"] as ContextMenu;

                                    addNewItem_btn.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
                                    addNewItem_btn.ContextMenu.PlacementTarget = addNewItem_btn;
                                    addNewItem_btn.ContextMenu.IsOpen = true;

                                    return false;
                                }
                            }
                            ti = new TabItem();

                            switch (watermarkType)
                            {
                                case WatermarkType.Text:
                                    ti.Header = _("Text watermark");
                                    var tp = new TextWatermarkPageControl(esdata.additionalResourceDict);
                                    ti.Content = tp;
                                                                            
                                    // A new page starts from the type's default watermark values
                                    // rather than from the INI.
                                    tp.SetViewData(Watermark_Action.Data.Def_Tp_TextWatermark());
                                    break;
                                    
                                case WatermarkType.Image:
                                    ti.Header = _("File watermark");
                                    var tp2 = new ImageWatermarkPageControl(esdata.additionalResourceDict);
                                    ti.Content = tp2;


                                    tp2.SetViewData(Watermark_Action.Data.Def_Tp_ImageWatermark());
                                    break;
                                case WatermarkType.Barcode:
                                    ti.Header = _("Barcode watermark");
                                    var tp3 = new BarcodeWatermarkPageControl(esdata.additionalResourceDict, tpc);
                                    ti.Content = tp3;

                                    tp3.SetViewData(Watermark_Action.Data.Def_Tp_BarcodeWatermark());
                                    break;
                                // Reached only with watermarkType Unknown, that is, when there are
                                // no tabs yet; no tab is added then.
                                default:
                                    return false;
                            }


                            // Clearing the type makes the next click on the add button open the
                            // menu again.
                            watermarkType = WatermarkType.Unknown;
                            return true;
                        };



            FillCurrentView();



            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            On_Ok_btn_Clicked(() =>
            {
                // Loads the edited INI back into the processor settings, then rebuilds the
                // watermark list from its EditOper_ sections.
                d.tpc.LoadSettings(currentSettings, true);
                d.WmrListFromIni(currentSettings);

            });
        }

        protected override void RegularViewToIni(IniFile ini)
        {
            // Every old EditOper_ section is removed first so deleted tabs leave no stale
            // sections; the ?. skips removal when the enumeration returns null.
            ini.EnumSections("EditOper_")?.ForEach(x => ini.RemoveSection(x));
            // The index starts at 1 and advances for every tab, even ones with unrecognized
            // content, so tab order becomes section order. For tabs [text, image] the sections are
            // EditOper_1_ + ProcId.wmrTxt and EditOper_2_ + ProcId.wmrImg.
            int idx = 1;
            foreach (TabItem item in MainTabControl_tab.Items)
            {
                var txtwm = item.Content as TextWatermarkPageControl;
                if (txtwm != null)
                {
                    txtwm.GetViewData(ini, $"EditOper_{idx}_"+ProcId.wmrTxt.ToString());
                }
                else
                {
                    var imgwm = item.Content as ImageWatermarkPageControl;
                    if (imgwm != null)
                    {
                        imgwm.GetViewData(ini, $"EditOper_{idx}_" + ProcId.wmrImg.ToString());
                    }
                    else
                    {
                        var bcdwm = item.Content as BarcodeWatermarkPageControl;
                        if (bcdwm != null)
                        {
                            bcdwm.GetViewData(ini, $"EditOper_{idx}_" + ProcId.addWmrBcd.ToString());
                        }
                    }
                }
                ++idx;
            }
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            // Reads with the same position-based names, so the tabs must already exist in the
            // order and types the INI was written with; no tabs are added or removed here.
            int idx = 1;
            foreach (var item in MainTabControl_tab.Items)
            {
                var txtwm = (item as TabItem).Content as TextWatermarkPageControl;
                if (txtwm != null)
                {
                    var wm = Tp_TextWatermark.FromIni(ini, $"EditOper_{idx}_" + ProcId.wmrTxt.ToString());
                    txtwm.SetViewData(wm);

                }
                else
                {
                    var imgwm = (item as TabItem).Content as ImageWatermarkPageControl;
                    if (imgwm != null)
                    {
                        var wm =  Tp_ImageWatermark.FromIni(ini, $"EditOper_{idx}_" + ProcId.wmrImg.ToString());
                        imgwm.SetViewData(wm);

                    }
                    else
                    {
                        var bcdwm = (item as TabItem).Content as BarcodeWatermarkPageControl;
                        if (bcdwm != null)
                        {
                            var wm = Tp_BarcodeWatermark.FromIni(ini, $"EditOper_{idx}_" + ProcId.addWmrBcd.ToString());
                            bcdwm.SetViewData(wm);
                        }
                    }
                }
                ++idx;
            }

        }
        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // Builds the extended view as one property list: processor communicator, loading and
            // convert sections, then the output folder (defaulting to the settings' output folder)
            // and PDF format, then one entry per watermark.
            PropertyItemList lst =
                      new PropertyItemList();


            d.tpc.Set_Communicator_PIL(lst,ref ini);
            d.tpc.Set_FormatLoadingSettings_PIL(lst, ref ini); //loading
            d.tpc.Set_Convert_PIL(lst, ref ini); //convert

            //export

            lst.AddFolderPicker(null, "Convert", "OutFolder", _("Output folder"),
                ini.GetString("Convert", "OutFolder"), settings.GetDefaultOutputFolder());
           

            d.tpc.S_Pdf.Set_Format_PIL(lst,ref ini, $"OutFormat_{d.tpc.S_Pdf.Name}");


            // Walks the EditOper_ sections. Each recognized watermark is shown as enabled, text
            // watermarks are marked not for printing, and labels add one to idx. Other ProcIds add
            // nothing, and returning true continues the walk.
            EditOperationsHelper.EnumAllEditOperations(ini, (pid, section, idx, data) =>
            {
                switch (pid)
                {
                    case ProcId.wmrTxt:
                        {
                            var d = data as Tp_TextWatermark;
                            if (d != null)
                            {
                                d.enabled = true;
                                d.forPrinting = false;
                                d.Set(lst, $"Text watermark {idx+1}", section, "", Watermark_Action.Data.Def_Tp_TextWatermark()); //default
                            }
                        }
                        break;
                    case ProcId.wmrImg:
                        {
                            var d = data as Tp_ImageWatermark;
                            if (d != null)
                            {
                                d.enabled = true;
                                d.Set(lst, $"File watermark {idx + 1}", section, "");
                            }
                        }
                        break;
                    case ProcId.addWmrBcd:
                        {
                            var d = data as Tp_BarcodeWatermark;
                            if (d != null)
                            {
                                d.enabled = true;
                                lst.AddBarcodeWatermarkPicker($"Barcode watermark {idx + 1}", section, _("Barcode watermark"), ini);
                            }
                        }
                        break;
                    
                    default:
                        break;
                }
                return true; //go further
            }, true, "EditOper_");

            Extended_pg.FromList(lst);
        }


        /// <summary>
        /// Unknown (-1) means no type is pending from the add menu.
        /// </summary>
        enum WatermarkType
        {
            Text,Image,Barcode,
            Unknown =-1
        }
        /// <summary>
        /// Shared between AddNew and the OnFillNewTab handler: AddNew sets it, and the handler
        /// resets it after each tab it adds.
        /// </summary>
        WatermarkType watermarkType =WatermarkType.Unknown;
        private void AddNew_TextWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddNew(WatermarkType.Text);
            
        }

        private void AddNew_FileWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddNew(WatermarkType.Image);
        }

        private void AddNew_BarcodeWatermark_Click(object sender, RoutedEventArgs e)
        {
            AddNew(WatermarkType.Barcode);            
        }

        /// <summary>
        /// The type must be set before AddNewTab, so the handler creates that page instead of
        /// reopening the menu.
        /// </summary>
        private void AddNew(WatermarkType type)
        {
            watermarkType = type;
            MainTabControl_tab.AddNewTab();
        }
    }
}
