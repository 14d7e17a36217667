/*
 * Two WPF settings dialogs derived from PluginAction_SettingsDialogBase: one edits an action that
 * inserts a file or blank pages into a document, the other edits a rename action. Each constructor
 * keeps the caller's DTO and passes it and its form controls to the base fields (psh, extended_pg,
 * regular_grd, extended_grd, delim). It then fills currentSettings from the DTO and
 * defaultSettings with default values, and calls FillCurrentView and then On_Ctor_Finished. The
 * protected overrides move values between the form controls and an IniFile, and the OK handler
 * copies currentSettings back into the same DTO. The rename dialog also offers a macro menu and a
 * test panel that expands the name template for a sample path.
 */
using Utils.Localization;
using System;
using System.Linq;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using Utils;
using Utils.Controls;

namespace HotFolders.Action
{
    /// <summary>
    /// Подклсс диалога редктирования настроек действия "Вставить/Удалить страницы"
    /// </summary>
    public partial class EditSettings_InsertFile_Dialog : PluginAction_SettingsDialogBase
    {
        // Ссылка на сохраненные настройки действия
        private readonly InsertFile_SubAction.Data d;
        // Ссылка на настройки действия в памяти
        private readonly ActionSettings settings;
        /// <summary>
        /// Visible для вставки файла
        /// </summary>
        public Visibility FileMode { get => InsertionObject_cbx.SelectedValue is InsertFile_SubAction.InsertFileData.InsertionObject obj && obj == InsertFile_SubAction.InsertFileData.InsertionObject.File ? Visibility.Visible : Visibility.Collapsed;}

        /// <summary>
        /// Visible для вставки пустых страниц
        /// </summary>
        public Visibility BlankPagesMode { get => InsertionObject_cbx.SelectedValue is InsertFile_SubAction.InsertFileData.InsertionObject obj && obj == InsertFile_SubAction.InsertFileData.InsertionObject.EmptyPages ? Visibility.Visible : Visibility.Collapsed;}

        /// <summary>
        /// Конструктор диалога
        /// </summary>
        /// <param name="d">DTO класс сохраненных настроек действия</param>
        /// <param name="esdata">Управляющие настройки диалога редактирования</param>
        public EditSettings_InsertFile_Dialog(InsertFile_SubAction action, InsertFile_SubAction.Data d, EditSettingsData esdata)
        {
            // Keeps the caller's DTO so the OK handler writes the edited values into that same
            // object.
            this.d = d;
            // Only its ss member is used, to build the default settings further down.
            this.settings = esdata.settings;
            // A non-null customizeDialog stops the saved window size from being applied below.
            this.customizeDialog = esdata.customizeDialog;
            // The as-cast yields null when Image is not an ImageSource, so the window then has no
            // icon.
            Icon = action.Image as ImageSource;

            // Must run before any named control is touched, because the controls are created here.
            InitializeComponent();

            // The extra dictionary is given as a string and must be an absolute URI; it is merged
            // after InitializeComponent, so its resources sit alongside those from the markup.
            if (esdata.additionalResourceDict != null)
                Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });

            // Настройка дилога редактирования
            psh = d;
            // Hands the grid, panels and delimiter to the base class so it can switch and fill the
            // regular and extended views.
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;

            // The saved size is used only when both dimensions are positive; zero in either means
            // no size was stored. BeginInit/EndInit wrap the two assignments so they are applied
            // together.
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            // Добавление в ComboBox с типами вставки
            InsertionObject_cbx.Items.Add(new System.Windows.Controls.ComboBoxItem() { Content = T._("Insert file"), Tag = InsertFile_SubAction.InsertFileData.InsertionObject.File});
            // Tag holds the enum value that FileMode and BlankPagesMode compare against
            // SelectedValue to decide which section is visible.
            InsertionObject_cbx.Items.Add(new System.Windows.Controls.ComboBoxItem() { Content = T._("Insert blank page(s)"), Tag = InsertFile_SubAction.InsertFileData.InsertionObject.EmptyPages});
            // The insert dialog shows a search panel on the extended property grid; the rename
            // dialog turns it off.
            Extended_pg.ShowSearchPanel = true;


            // Order matters: the converter writes its settings first, then Settings_ToIni writes
            // the DTO fields into the same IniFile.
            d.tpc.SaveSettings(currentSettings);
            InsertFile_SubAction.Data.Settings_ToIni(d, currentSettings);

            // Считываем настройки вставки файла из реестра и сохраняем в defaultSettings (настройки по умолчанию из реестра)
            var tpc = new InsertFile_SubAction.TP_Converter(settings.ss);
            // Defaults are taken from a new converter over settings.ss, not from the DTO, so they
            // do not reflect the user's saved edits.
            tpc.SaveSettings(defaultSettings);
            // Получаем настюроки по умолчаию с помошью чтения из реестра и трансформации в IniFile, так как трансформация
            // отличается от трансформации обычных настроек FM   
            var dt = new InsertFile_SubAction.Data(new ActionSettings() { ss = settings.ss});
            // The temporary Data object makes a round trip: FromIni reads the defaults into dt and
            // ToIni writes them back, so defaultSettings takes the same form as currentSettings
            // built above.
            InsertFile_SubAction.Data.Settings_FromIni(dt, defaultSettings);
            InsertFile_SubAction.Data.Settings_ToIni(dt, defaultSettings);
            // Applied last, after the round trip, so it works on the converted defaults.
            PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);

            // Runs only after both currentSettings and defaultSettings are filled.
            FillCurrentView();
            // Last constructor step, given the root grid.
            On_Ctor_Finished(Grid_grd);
        }


        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // All load-time work is left to the base class.
            On_Window_Loaded();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // The lambda converts currentSettings back into d; the base method decides when it
            // runs.
            On_Ok_btn_Clicked(() =>
            {
                // Преобразвываем настройки
                InsertFile_SubAction.Data.Settings_FromIni(d, currentSettings);
            });
        }

        // Преобразвываем настройки вкладки RegularView в ini
        protected override void RegularViewToIni(IniFile ini)
        {
            // Создаем временный DTO объект
            var tmp = new InsertFile_SubAction.InsertFileData()
            {
                insertionObject = (InsertFile_SubAction.InsertFileData.InsertionObject)InsertionObject_cbx.SelectedValue,
                filepath = Filepath_edt.Text,
                emptyPagesNumber = (int)NumberOfPages_spn.Value
            };
            // The radio buttons map to insertIdx: beginning is 0, end is -1, and "after page" is
            // the page number typed in.
            if (InTheBeginning_rbt.IsChecked == true)
            {
                tmp.insertIdx = 0;
            }
            else if (InTheEnd_rbt.IsChecked == true)
            {
                tmp.insertIdx = -1;
            }
            else if (AfterPage_rbt.IsChecked == true)
            {
                // Text that does not parse falls back to page 1, e.g. "abc" gives 1, while "12"
                // gives 12.
                if (!Int32.TryParse(AfterPage_edt.Text, out tmp.insertIdx))
                    tmp.insertIdx = 1;
            }
           
            // Writes the collected values into the ini that the caller passed in.
            tmp.ToIni(ini);
        }

        // Преобразвываем настройки вкладки RegularView из ini
        protected override void RegularViewFromIni(IniFile ini)
        {
            // A fresh DTO is filled from the ini and then copied into the controls.
            var tmp = new InsertFile_SubAction.InsertFileData();
            tmp.FromIni(ini);
            InsertionObject_cbx.SelectedValue = tmp.insertionObject;
            Filepath_edt.Text = tmp.filepath;
            NumberOfPages_spn.Value = tmp.emptyPagesNumber;
            // Reverses the mapping above: -1 selects end and 0 selects beginning. Every other
            // value, negatives included, selects "after page" and shows the number. So a typed
            // page 0 comes back as "In the beginning".
            switch (tmp.insertIdx)
            {
                case -1:
                    InTheEnd_rbt.IsChecked = true;
                    break;
                case 0:
                    InTheBeginning_rbt.IsChecked = true;
                    break;
                default:
                    AfterPage_rbt.IsChecked = true;
                    AfterPage_edt.Text = tmp.insertIdx.ToString();
                    break;
            }

            // Sent after the combo box selection is set, so the bound FileMode and BlankPagesMode
            // visibilities can be re-read.
            OnPropertyChanged("");


        }

        // Преобразвываем настройки вкладки ExtendedView из ini
        protected override void ExtendedViewFromIni(IniFile ini)
        {
            // InsertFileData builds the extended property list itself from the ini, and the grid
            // is loaded from that list.
            PropertyItemList pil = new PropertyItemList();
            InsertFile_SubAction.InsertFileData.SetToPIL(pil, ini);
            Extended_pg.FromList(pil);
        }

        // Смена режима вставки файла/пустой страницы
        private void InsertionObject_cbx_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
            // Each change of insertion type raises a notification, so the file and blank-page
            // sections swap visibility.
            OnPropertyChanged(null);
        }
    }

    /// <summary>
    /// Подклсс диалога редктирования настроек действия "Переименовать файл"
    /// </summary>
    public partial class EditSettings_Rename_Dialog : PluginAction_SettingsDialogBase
    {
        // Ссылка на сохраненные настройки действия
        private readonly Rename_SubAction.Data d;
        // Ссыкла на управляющие настройки диалога редактирования
        private readonly EditSettingsData esdata;

        // Список макросов для вставки в поле ввода
        private Tuple<string, object>[] macroList;

        // Путь к папке входящих заданий, используется в тестировании действия
        private const string rootFolder = @"c:\TorlaRia Data\Hot Folders\1\Incoming\";
        
        /// <summary>
        /// Конструктор диалога
        /// </summary>
        /// <param name="d">DTO класс сохраненных настроек действия</param>        
        public EditSettings_Rename_Dialog(Rename_SubAction data, Rename_SubAction.Data d, EditSettingsData esdata)
        {

            // Each entry pairs a localized label with either a macro string or a nested array of
            // entries that forms a submenu; null entries sit between groups. The list must exist
            // before the macro names are registered and any menu is built from it.
            macroList = new Tuple<string, object>[] { 
                new Tuple<string, object>(T._("Regular expression of original file name"), new[]
                { 
                    new Tuple<string, object>(T._("Take digits from the beginning"), "*SrcFileName(\"^(\\d+)\")"),                                                                                           
                    new Tuple<string, object>(T._("Take digits from the end"), "*SrcFileName(\"(\\d+)$\")"),
                    new Tuple<string, object>(T._("Take any first 10 symbols", "Context: Any first 10 symbols"), "*SrcFileName(\"^(.{1,10})\")"),
                    new Tuple<string, object>(T._("Take any symbols after dash" , "Context: Any symbols after dash"), "*SrcFileName(\"-(.*)\")"),
                    new Tuple<string, object>(T._("Cut \"quick brown fox\" from filename", "Context: Cut substring \"[custom text]\" https://en.wikipedia.org/wiki/The_quick_brown_fox_jumps_over_the_lazy_dog"), "*SrcFileName(\"(.*)quick brown fox(.*)\")"),
                    new Tuple<string, object>(T._("Cut one character"), "SrcFileName(\"^.{1}(.*?)$\")"),
                    new Tuple<string, object>(T._("Cut all apostrophes"), "SrcFileName(\"(.*?)\\\'|(.*?)$\")") }),
                new Tuple<string, object>(T._("Filename"), new[]
                { 
                    new Tuple<string, object>(T._("Source file name"), "*SrcFileName"),
                    new Tuple<string, object>(T._("Source file extension"), "*SrcFileExt"),
                    new Tuple<string, object>(T._("Source file subfolder, level 1"), "*srcfilesubfolder(1)"),
                    new Tuple<string, object>(T._("Source file subfolder, level 2"), "*srcfilesubfolder(2)"),
                    new Tuple<string, object>(T._("Source file subfolder, level 3"), "*srcfilesubfolder(3)"),
                }),  
                new Tuple<string, object>(T._("Source file pages"), "*SrcFilePages"),
                new Tuple<string, object>(T._("Date/Time"), new[]
                { 
                    new Tuple<string, object>(T._("Date (Full format)"), "*Date*LocalDate*"),
                    new Tuple<string, object>(T._("Year"), "*Date(yyyy)"),
                    new Tuple<string, object>(T._("Month"), "*Date(MM)"),
                    new Tuple<string, object>(T._("Day"), "*Date(dd)"),
                    null,
                    new Tuple<string, object>(T._("Time (Full format)"), "*Time*LocalTime*"),
                    new Tuple<string, object>(T._("Hour"), "*Time(HH)"),
                    new Tuple<string, object>(T._("Minute"), "*Time(mm)"),
                    new Tuple<string, object>(T._("Second"), "*Time(ss)"),
                    new Tuple<string, object>(T._("Millisecond"), "*Time(ms)"),
                }),  
                new Tuple<string, object>(T._("Email metadata"), new[]
                { 
                    new Tuple<string, object>(T._("Delivery timestamp"), "*MsgDeliveryTime*LocalDateTime*"),
                    new Tuple<string, object>(T._("Sender address"), "*MsgFromAddress"),
                    new Tuple<string, object>(T._("Sender name"), "*MsgFromName"),
                    new Tuple<string, object>(T._("Recipient address", "Means Email address"), "*MsgToAddress"),
                    new Tuple<string, object>(T._("Recipient name"), "*MsgToName"),
                    new Tuple<string, object>(T._("Subject"), "*MsgSubject"),
                }),
                new Tuple<string, object>(T._("EXIF", "See: https://en.wikipedia.org/wiki/Exif"), new[]
                { 
                    new Tuple<string, object>(T._("Description"), "*Exif_ImageDescription"),
                    new Tuple<string, object>(T._("Make", "Context: Brand"), "*Exif_Make"),
                    new Tuple<string, object>(T._("Model"), "*Exif_Model"),
                    new Tuple<string, object>(T._("Software"), "*Exif_Software"),
                    new Tuple<string, object>(T._("Date/Time"), "*Exif_DateTimeOriginal"),
                    null,
                    new Tuple<string, object>(T._("GPS Latitude"), "*Exif_GPSLatitude"),
                    new Tuple<string, object>(T._("GPS Longitude"), "*Exif_GPSLongitude"),
                }),
                new Tuple<string, object>(T._("Miscellaneous"), new[]
                { 
                    new Tuple<string, object>(T._("Unique sequential file number (in a session)"), "*DocUID"),
                }), };

            // Same wiring as the insert dialog, except that the whole esdata is kept because
            // enableExtendedFeatures is read when the context menu opens.
            this.d = d;
            this.esdata = esdata;
            this.customizeDialog = esdata.customizeDialog;
            Icon = data.Image as ImageSource;

            // Controls are created here; macro registration and the tooltip below need them.
            InitializeComponent();

            // Настройка дилога редактирования
            psh = d;
            // Base-class wiring, identical in form to the insert dialog.
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;

            // Saved size is restored only with no customizeDialog and both dimensions positive.
            if (customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
            {
                BeginInit();
                Width = d.dialogWidth;
                Height = d.dialogHeight;
                EndInit();
            }

            // Registers every macro name from macroList with the template box through its
            // AddMacroName delegate.
            ContextMenuMacrosHelper.AddMacroNamesTo(NameTemplate_edt.AddMacroName, macroList);
            
            /// Мета-хинт для иконки "Информация"   
            Description_ttp.ToolTip = T._("Click the Macro button to see the list of macros and regular expressions (enclosed in curly brackets). {srcfilename} stands for the original name of a source file. You can use macros, plain text only, or combine macros with your own custom text to create a complex file name.");
                     
            // The rename dialog's extended grid has only three rows, and no search panel is shown.
            Extended_pg.ShowSearchPanel = false;
            
            // Настройки по умочанию для тестов
            TestPathPart1_edt.Text = rootFolder;

            // Смешиваем текущие настройки с данными DTO
            currentSettings.SetString("Settings", "DocNameTemplate", d.docNameTemplate);
            // All three keys live in section "Settings"; the OK handler and the extended view read
            // the same keys back.
            currentSettings.SetString("Settings", "DocExtTemplate", d.docExtTemplate);
            currentSettings.SetString("Settings", "RexpDelimiterString", d.rexpDelimiterString);

            // Устанавливаем настройки по умолчанию
            defaultSettings.SetString("Settings", "DocNameTemplate", "{*SrcFileName}");
            // These defaults match the fallbacks used in every GetString call for these keys in
            // this class.
            defaultSettings.SetString("Settings", "DocExtTemplate", "{*SrcFileExt}");
            defaultSettings.SetString("Settings", "RexpDelimiterString", "");

            // Both ini objects are filled before the view is populated.
            FillCurrentView();
                        
            // Final constructor step, as in the insert dialog.
            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
            // Focus goes to the template field after the base load handling.
            NameTemplate_edt.Focus();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            // Reads the three keys with the same fallbacks as defaultSettings, so a missing key
            // restores the default template.
            On_Ok_btn_Clicked(() =>
            {
                // Преобразвываем настройки
                d.docNameTemplate   = currentSettings.GetString("Settings", "DocNameTemplate", "{*SrcFileName}");
                d.docExtTemplate    = currentSettings.GetString("Settings", "DocExtTemplate", "{*SrcFileExt}");
                d.rexpDelimiterString = currentSettings.GetString("Settings", "RexpDelimiterString", "");
                
            });
        }
       
        // Вызывается при вызове контекстного меню для поля ввода шаблона имени
        private void NameTemplate_edt_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
        {
            // Events from any other sender type give null and are ignored.
            var box = sender as RichTextBoxWithMacros;
            
            // A Tag of "empty" marks a menu that has not been filled yet; it is filled on the
            // first opening and the Tag is cleared, so later openings do not add the items again.
            if (box != null && box.ContextMenu.Tag as string == "empty")
            {                
                // Items are built from macroList, and clicking one calls
                // OnContextMenuItemSelected.
                ContextMenuMacrosHelper.AddMacrosToContextMenu(box.ContextMenu.Items, macroList, OnContextMenuItemSelected);
                box.ContextMenu.Tag = null;

                // Добавляем экстра функции, если разрешено
                if (esdata.enableExtendedFeatures) 
                {
                    box.ContextMenu.Items.Add(new System.Windows.Controls.Separator() );                    
                    var mi = new System.Windows.Controls.MenuItem() {Header = T._("Show test panel") };
                    mi.Click += (s, args) => Test_grd.Visibility = Visibility.Visible;
                    box.ContextMenu.Items.Add(mi);
                }
            }
        }


        // Обработка нажатия на кнопку меню макросов
        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            // Добавление меню макросов
            var menu = new System.Windows.Controls.ContextMenu();
            // Unlike the context menu, a new menu is built on every click.
            ContextMenuMacrosHelper.AddMacrosToContextMenu(menu.Items, macroList, OnContextMenuItemSelected);

            var placeHolder = sender as UIElement;                 
            var macroBox = sender as MacrosTextBox;

            // For a MacrosTextBox the menu is anchored to the "Icon_btn" part of its template; any
            // other sender anchors it to itself.
            if (macroBox != null)            
                placeHolder = macroBox.Template.FindName("Icon_btn", macroBox) as System.Windows.Controls.Button;
            
            // Показ меню
            menu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            // The menu opens below the anchor element.
            menu.PlacementTarget = placeHolder;
            menu.IsOpen = true;
        }

       // Обработка нажатия на пункт контекстного меню
        private void OnContextMenuItemSelected(object sender, RoutedEventArgs e)
        {
            // Only items whose Tag is a string insert text, so entries with any other Tag do
            // nothing.
            var mi = sender as System.Windows.Controls.MenuItem;

            if (mi != null && mi.Tag is string tagString)
            { 
                // The macro is converted with ReplaceToLocalPattern, then inserted at the caret or
                // in place of the current selection.
                NameTemplate_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(tagString)); 
            }
        }
      
        // Преобразвываем настройки вкладки RegularView в ini
        protected override void RegularViewToIni(IniFile ini)
        {
            // The regular view edits only the name template; the extension template and delimiter
            // are editable only in the extended view.
            ini.SetString("Settings", "DocNameTemplate", NameTemplate_edt.Text);           
        }

        // Преобразвываем настройки вкладки RegularView из ini
        protected override void RegularViewFromIni(IniFile ini)
        {
            // An absent key shows the default {*SrcFileName}.
            NameTemplate_edt.Text = ini.GetString("Settings", "DocNameTemplate", "{*SrcFileName}");           
        }

        // Преобразвываем настройки вкладки ExtendedView из ini
        protected override void ExtendedViewFromIni(IniFile ini)
        {
            PropertyItemList pil = new PropertyItemList();
            // Each row takes its current value from the ini and also gets the same default value
            // as defaultSettings.
            pil.AddString(null, "Settings", "DocNameTemplate", T._("New file name"), ini.GetString("Settings", "DocNameTemplate", "{*SrcFileName}"), "{*SrcFileName}");
            pil.AddString(null, "Settings", "DocExtTemplate", T._("New file extension"), ini.GetString("Settings", "DocExtTemplate", "{*SrcFileExt}"), "{*SrcFileExt}");
            var t = pil.AddString(null, "Settings", "RexpDelimiterString", T._("Regexp delimiter string"), ini.GetString("Settings", "RexpDelimiterString", ""), "");
            // The tooltip is set on the delimiter row returned by AddString.
            t.HelpTooltip = T._("Add a delimiter between strings when using a regular expression (Regular expression of original file name). For example, you can use symbols like \"-\", \";\" or \"~\" as delimiters between parts of the resultant filename.");
            // The grid is filled from the finished list.
            Extended_pg.FromList(pil);
        }
        
        /// <summary>
        /// Expands the name template from the control, and the extension template from
        /// currentSettings, against the path in TestPathPart2_edt. It then escapes forbidden
        /// characters in each part and shows them joined by a dot. If any step throws, Result_edt
        /// keeps its previous text.
        /// </summary>
        private void Test_btn_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Extension and delimiter come from currentSettings, not from controls, so they
                // reflect the stored extended-view values.
                var localDocExtTemplate = currentSettings.GetString("Settings", "DocExtTemplate", "{*SrcFileExt}");
                var localRexpDelimiterString = currentSettings.GetString("Settings", "RexpDelimiterString", "");
                // The extra handler resolves only srcfilesubfolder and docuid for the test; every
                // other name it is asked for gives an empty string.
                var testwr = new MacrosWrapper() { srcFilepath = TestPathPart2_edt.Text, rexpDelimiterString = localRexpDelimiterString, AdditionalMacroshandler = (macro, parameters) =>
                {   
                    // Leading asterisks are stripped and the name lower-cased, so
                    // "*SrcFileSubfolder(1)" and "srcfilesubfolder" match the same case.
                    switch (macro.TrimStart('*').ToLowerInvariant()) 
                    {
                        case "srcfilesubfolder":
                            var path = TestPathPart2_edt.Text;
                            // An empty path or empty level parameter gives an empty result.
                            if (!path.IsNullOrEmpty() && !parameters[0].IsNullOrEmpty())
                            {
                                if (Int32.TryParse(parameters[0], out int lvl))
                                {
                                    var comp = FSExtensions.GetAllSubPaths(path);
                                    // The level is 1-based: parameter "2" becomes index 1 and
                                    // returns comp[1]. Level "0" becomes -1 and fails, a level
                                    // past the end fails, and a path with fewer than two
                                    // components always gives empty.
                                    if (comp.Length > 1 && (--lvl >= 0) && lvl < comp.Length)
                                        return comp[lvl];
                                }
                            }
                            return String.Empty;

                        case "docuid":
                        {
                            // The test uses a fixed value of 123 in place of a real sequence
                            // number.
                            uint uid = 123;
                            // With no parameter the result is "123". A parameter containing "{0"
                            // is used as a composite format, so "ID{0:D5}" gives "ID00123". Any
                            // other parameter is a numeric format string, so "D6" gives "000123".
                            return parameters[0].IsNullOrEmpty() ? uid.ToString() : 
                                    parameters[0].Contains("{0") ? String.Format(parameters[0], uid) : uid.ToString(parameters[0]);
                        }
                    }
                    
                    return String.Empty; 
                } };

                // The dot is always added, so an extension template that expands to empty still
                // leaves a trailing dot.
                Result_edt.Text = (Rename_SubAction.EscapeForbiddenChars(testwr.Expand(NameTemplate_edt.Text))) +
                                  "." +
                                  (Rename_SubAction.EscapeForbiddenChars(testwr.Expand(localDocExtTemplate)));
            }
            catch { }
        }
    }
}
