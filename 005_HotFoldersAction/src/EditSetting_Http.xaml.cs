/*
 * Edits the HTTP upload settings of an upload action in a WPF dialog and can test the connection.
 * Ex_UploadToHttpSettings adds a file name keyword to the communicator's HTTP settings, and reads,
 * writes and compares it with the base fields in the same ini section. The dialog keeps one such
 * object as its working copy. The constructor loads the action's settings into it and into
 * currentSettings. The base class moves data between ini and either the regular view (URL, keyword
 * and a key/value grid) or the property grid view through the overridden view methods, and OK
 * reads currentSettings back into the action data. The Test button runs the connection check on a
 * worker thread and uses a run counter, so a canceled or superseded check never writes its result.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Utils;
using Utils.Localization;

namespace HotFolders.Action
{
    /// <summary>
    /// Adds a FileNameKeyword entry to the inherited HTTP settings; at run time it is the first
    /// argument of AddFile when the processed file is attached for upload.
    /// </summary>
    public class Ex_UploadToHttpSettings : TaskProcessor.Communicator.Tp_UploadToHttpSettings
    {
        public string fileNameKeyword;

        /// <summary>
        /// Builds a new instance and fills it from the given section; keys that are missing take
        /// the defaults of Get, so an empty ini gives an empty keyword.
        /// </summary>
        public static Ex_UploadToHttpSettings FromIni(IniFile ini, string section)
        {
            var ret = new Ex_UploadToHttpSettings();
            ret.Get(ini, section);
            return ret;
        }


        public override void Get(IniFile ini, string section, string name = "")
        {
            base.Get(ini, section);
            fileNameKeyword = ini.GetString(section, "FileNameKeyword", "");
        }
        public override void Set(IniFile ini, string section, string name = "")
        {
            base.Set(ini, section);
            ini.SetString(section, "FileNameKeyword", fileNameKeyword);
        }
        /// <summary>
        /// The keyword is compared only when the other object is also the extended type; against a
        /// plain base settings object only the base fields decide.
        /// </summary>
        public override bool Equals(in TaskProcessor.Communicator.Tp_UploadToHttpSettings rhs)
        {
            if(rhs is Ex_UploadToHttpSettings e)
            {
                if(fileNameKeyword != e.fileNameKeyword) return false;
            }
            return base.Equals(rhs);
        }
    }

    public partial class Edit_Http_SettingsDialog : PluginAction_SettingsDialogBase
    {
        public bool IsDataFilled => httpdata.IsDataFilled;

        /// <summary>
        /// Working copy that the regular view edits in place; RegularViewToIni serializes it and
        /// RegularViewFromIni reloads it.
        /// </summary>
        readonly Ex_UploadToHttpSettings httpdata = new Ex_UploadToHttpSettings();
        public string Url
        {
            get => httpdata.url;
            set
            {
                httpdata.url = value;
                // An empty property name tells WPF that every property changed, so every binding
                // on the dialog refreshes, not only the URL.
                OnPropertyChanged("");
            }
        }
        public string FileNameKeyword
        {
            get => httpdata.fileNameKeyword;
            set
            {
                httpdata.fileNameKeyword = value;
                OnPropertyChanged("");
            }
        }

        readonly Upload_Action.Data d;
        readonly EditSettingsData esdata;
        /// <summary>
        /// Incremented at each test start and at each cancel; a finished check compares the value
        /// it captured against this to know whether it is still the current run.
        /// </summary>
        private int testRunId;
        /// <summary>
        /// URL as typed before macro expansion, so a cancel can put it back while the check is
        /// still running with the expanded address.
        /// </summary>
        private string urlBeforeTest;


        public Edit_Http_SettingsDialog(Upload_Action data, Upload_Action.Data d, EditSettingsData esdata)
        {
            this.d = d;
            this.esdata = esdata;
            customizeDialog = esdata.customizeDialog;

            httpdata.Assign((TaskProcessor.Communicator.Tp_UploadToHttpSettings)d.http);

            // Only the variant image is used, as the window icon; the name and description are
            // discarded.
            data.GetVariantDescription(d.variant, out _, out _, out var img);
            Icon = img as ImageSource;

            InitializeComponent();

            if (esdata.additionalResourceDict != null)
                Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });

            // Hands the base class the settings helper and the controls it switches between for
            // the regular and extended views.
            psh = d;
            extended_pg = Extended_pg;
            regular_grd = Regular_grd;
            extended_grd = Extended_grd;
            delim = Delim;

            // A saved size is applied only when no customized dialog is given and both dimensions
            // are positive; Data.FromIni yields -1 when no size was saved, which fails the check.
            if ((customizeDialog == null) && (d.dialogWidth > 0) && (d.dialogHeight > 0)) { BeginInit(); Width = d.dialogWidth; Height = d.dialogHeight; EndInit(); }

            Extended_pg.ShowSearchPanel = true;

            d.ToIni(currentSettings); // need to obtain data in order to remaining tabs possibly be filled
            // Defaults come from reading an empty ini: every key falls back to its Get default,
            // and the result is written under Settings in defaultSettings.
            var dss = new TaskProcessor.Communicator.Tp_UploadToHttpSettings();
            dss.Get(new IniFile(), "Dummy");
            dss.Set(defaultSettings, "Settings");
            FillCurrentView();
            On_Ctor_Finished(Grid_grd);
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            On_Window_Loaded();
            // The key/value grid is bound after the base load handler has run.
            List_grd.ItemsSource = editList;
        }

        private void Window_Closed(object sender, EventArgs e)
        {
            // Leaves test mode if the window closes while a check is still running.
            ExitFromTestMode();
        }

        private void Ok_btn_Click(object sender, RoutedEventArgs e)
        {
            On_Ok_btn_Clicked(() =>
            {
                // Runs inside the base OK handling and reads currentSettings back into the action
                // data, so the action keeps whatever the base class stored there.
                d.FromIni(currentSettings);
            });
        }

        /// <summary>
        /// Rows of the key/value grid; RegularViewToIni rebuilds nameValuePairs from them and
        /// RegularViewFromIni refills them.
        /// </summary>
        ObservableCollection<DataItem> editList = new ObservableCollection<DataItem>();

        protected override void RegularViewToIni(IniFile ini)
        {
            // The list is created when absent and cleared otherwise, so rows that were removed
            // from the grid are dropped. Each remaining row, including empty new rows, becomes one
            // pair, in grid order.
            if (httpdata.nameValuePairs == null) httpdata.nameValuePairs = new System.Collections.Generic.List<Tuple<string, string>>();
            else httpdata.nameValuePairs.Clear();
            foreach (var row in editList)
            {
                httpdata.nameValuePairs.Add(new Tuple<string, string>(row.Key, row.Value));
            }
            httpdata.Set(ini, "Settings");
        }

        protected override void RegularViewFromIni(IniFile ini)
        {
            httpdata.Get(ini, "Settings");
            editList.Clear();
            // A null or empty pair list leaves the grid empty.
            if (!httpdata.nameValuePairs.IsNullOrEmpty())
            {
                foreach (var row in httpdata.nameValuePairs)
                {
                    editList.Add(new DataItem { Key = row.Item1, Value = row.Item2 });
                }
            }
            // Null, like the empty name in the setters, refreshes every binding.
            OnPropertyChanged(null);
        }

        /// <summary>
        /// Builds the property grid from a separate settings object read from the ini, so this view
        /// leaves httpdata untouched; the keyword row uses the same Settings/FileNameKeyword key
        /// that Get and Set use.
        /// </summary>
        protected override void ExtendedViewFromIni(IniFile ini) // "ini" is a copy
        {
            var list = new Utils.Controls.PropertyItemList();
            var http = Ex_UploadToHttpSettings.FromIni(ini, "Settings");
            var httpSection = T._("HTTP");
            list.AddString(httpSection, "Settings", "Url", T._("URL"), http.url);
            list.AddString(httpSection, "Settings", "FileNameKeyword", T._("File name keyword"), http.fileNameKeyword);
            list.AddSeparator(httpSection);
            list.AddBool(httpSection, "Settings", "Authentication", T._("Basic authentication"), http.basicAuthentication, false);
            list.AddString(httpSection, "Settings", "UserName", T._("User name"), http.userName);
            list.AddPasswordEdit(httpSection, "Settings", "Password", T._("Password"), http.password);

            Extended_pg.FromList(list);
        }

        private void AddNewRow_btn_Click(object sender, RoutedEventArgs e)
        {
            // Adds an empty row; Key and Value start as empty strings, never null.
            editList.Add(new DataItem());
        }


        public class DataItem
        {
            public string Key { get; set; } = "";
            public string Value { get; set; } = "";
        }

        private async void Test_btn_Click(object sender, RoutedEventArgs e)
        {
            // A click during a test acts as cancel. Incrementing testRunId makes the pending check
            // discard its result, and the URL is restored because the check may have replaced it
            // with the expanded one.
            if (inTPTestingMode)
            {
                isCancellingDuringTheTestingOperation = true;
                testRunId++;
                httpdata.url = urlBeforeTest;
                ExitFromTestMode();
                Result_edt.Foreground = Brushes.Red;
                Result_edt.Text = T._("Test canceled");
                return;
            }
            // The test processor is created on first use and then reused; if it cannot be created,
            // the click does nothing.
            tpc ??= DesignTime_TP.Create(this, esdata, "Test_HTTP_");
            if (tpc == null) return;

            EnterToTestMode();
            isCancellingDuringTheTestingOperation = false;
            // Captures the id of this run; any cancel or later test changes testRunId.
            var runId = ++testRunId;

            byte[] serverReturn = null;

            var savUrl = httpdata.url;
            urlBeforeTest = savUrl;

            // A URL containing a brace holds macros; they are expanded against a fixed sample path
            // so the check uses a concrete address, and the original is put back afterwards.
            if (httpdata.url.Contains("{"))
            {
                var mexp = new MacrosWrapper { srcFilepath = @"c:\test\test-file.pdf" };
                httpdata.url = mexp.Expand(httpdata.url);
            }
            // The check runs on a pool thread so the dialog stays responsive; the lambda fills
            // serverReturn through the ref argument.
            var rc = await Task.Run(() => tpc.CheckHttpConnection(httpdata, ref serverReturn));
            // A canceled check, or one superseded by a newer test, leaves the dialog as it is.
            if (runId != testRunId) return;
            // Puts back the unexpanded URL so the saved settings keep the macros.
            httpdata.url = savUrl;
            if (rc == RC.OK)
            {
                Result_edt.Foreground = Brushes.Green;
                Result_edt.Text = T._("Connection successful");
            }
            else
            {
                Result_edt.Foreground = Brushes.Red;
                // With error details, the text is the code description, a blank line and then the
                // details; without them, it is "Failed: " plus the description.
                if (!tpc.ErrorDetails.IsNullOrEmpty())
                    Result_edt.Text = rc.GetDescription() + ":\n\n" + tpc.ErrorDetails;
                else
                    Result_edt.Text = "Failed: " + rc.GetDescription();
            }

            // Any server response is appended as UTF-8 text, after success and after failure.
            if (!serverReturn.IsNullOrEmpty())
            {
                Result_edt.Text += "\nServer return:\n";
                Result_edt.Text += serverReturn.FromUtf8ToUnicodeString();
            }
            // The flag is cleared when a check finishes normally; a canceled check returns
            // before the result text is written.
            ExitFromTestMode();
            isCancellingDuringTheTestingOperation = false;
        }

        /// <summary>
        /// Shows an empty result box and the busy indicator, and disables the regular grid and the
        /// button grid while a check runs.
        /// </summary>
        private void EnterToTestMode()
        {
            Result_edt.Visibility = Visibility.Visible;
            Result_edt.Text = "";
            Regular_grd.IsEnabled = false;
            Btns_grd.IsEnabled = false;
            BusyIndicator_grd.Visibility = Visibility.Visible;
            inTPTestingMode = true;
        }
        /// <summary>
        /// Re-enables both grids and hides the busy indicator; the result text stays visible.
        /// </summary>
        private void ExitFromTestMode()
        {
            Regular_grd.IsEnabled = true;
            Btns_grd.IsEnabled = true;
            BusyIndicator_grd.Visibility = Visibility.Hidden;
            inTPTestingMode = false;
        }
    }
}
