using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Shapes;
using Utils;
using Utils.Controls;
using Utils.Localization;
using TaskProcessor.Communicator;

namespace HotFolders.Action
{
    public abstract class PluginAction_Base
    {
        public List<string> variations;
        public bool freeVersion;
        public abstract string Name { get; }
        public abstract string Description { get; }
        public abstract string MenuGroup { get; }

        public virtual string MenuSubgroupName => null;
        public virtual object SubgroupImage => null;
        public abstract object Image { get; }

        public abstract void GetSettings(ActionSettings settings, out List<string> descriptions);

        public abstract bool EditSettings(EditSettingsData esdata);

        public virtual void GetVariantDescription(string variant, out string name, out string description, out object image)
        {
            name = description = null;
            image = null;
        }

        public abstract RC Run(RunData rdata);
        public virtual bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings settings) { return true; }

        /// <summary>
        /// Runs GetSettings only for its side effect of filling settings.canBeLastActionInChain, so
        /// the passed settings object is modified.
        /// </summary>
        public bool CanBeLastActionInChain(ActionSettings settings)
        {
            GetSettings(settings, out List<string> _);
            return settings.canBeLastActionInChain;
        }


        /// <summary>
        /// Reads "-key=value" pairs from the file name without extension. Keys are lowercased, and
        /// an unquoted value ends at a space or '-'. Example: "scan -copies=3 -dpi=300" gives
        /// copies=3 and dpi=300. Returns true only if at least one pair was found; any exception
        /// gives false.
        /// </summary>
        protected bool GetArgsFromFilepath(string filepath, out Dictionary<string, string> args)
        {
            args = null;
            if (filepath.IsNullOrEmpty())
                return false;
            try
            {
                string name = LongPath.GetFileNameWithoutExtension(filepath);
                if (name.IsNullOrEmpty())
                    return false;
                int start = -1;
                for (int i = 0; i < name.Length; i++)
                {
                    // A later '-' restarts the key, so "-a-b=1" yields only b=1.
                    if (name[i] == '-')
                        start = i;
                    else if (name[i] == '=' && start != -1)
                    {
                        // An empty key, as in "-=x", is skipped.
                        if (i > start + 1)
                        {
                            int j;
                            if ((j = i + 1) < name.Length)
                            {
                                string key = name.Substring(start + 1, i - start - 1).ToLowerInvariant();
                                string val = "";
                                if (name[j] == '\'')
                                {
                                    val = name.Substring(j - 1).Between("'", "'");
                                    j += val.Length + 2;
                                }
                                else while (j < name.Length && name[j] != ' ' && name[j] != '-')
                                        val += name[j++];
                                // Empty values are not stored, and a repeated key keeps its last
                                // value.
                                if (val.IsEmpty() == false)
                                {
                                    val = val.Trim('\'', '"');
                                    if (args == null)
                                        args = new Dictionary<string, string>();

                                    args[key] = val;
                                }
                                if (j >= name.Length)
                                    break;
                                // The loop increment lands i on the delimiter, so a '-' right
                                // after a value starts the next key, as in "-a=1-b=2".
                                i = j - 1;
                            }
                        }
                        start = -1;
                    }
                }
                return args.IsNullOrEmpty() == false;
            }
            catch { }
            return false;
        }
        /// <summary>
        /// Takes only the leading digits: "300dpi" gives 300, while "-5" or "x5" give false, and a
        /// digit run too long for int fails too. Keys from GetArgsFromFilepath are lowercase, so
        /// name must be lowercase as well. args must not be null.
        /// </summary>
        protected bool TryGetNameValue_Integer(Dictionary<string, string> args, string name, out int ival)
        {
            ival = 0;
            if (args.ContainsKey(name))
            {
                string n = "";
                string val = args[name];
                for (int i = 0; i < val.Length; i++)
                {
                    char c = val[i];
                    if (char.IsDigit(c) == false)
                        break;
                    n += c.ToString();
                }
                if (n.IsEmpty() == false)
                {
                    if (int.TryParse(n, out ival))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Both the default and the current timeouts come from the same settings, and callbacks are
        /// turned off.
        /// </summary>
        public static void TP_Ctor(TaskInvoker tpc, SerializableSettings ss, string name, bool useOCR = false)
        {
            tpc.useABC = true;
            tpc.useOCR = useOCR;
            tpc.ownerId = "FM-" + name;
            tpc.Def_ResponseTimeout_minutes = ss.responseTimeout_minutes;
            tpc.Def_TaskProcessingTimeout_minutes = ss.taskProcessingTimeout_minutes;
            tpc.Def_UseInternalEnginesWheneverPossible = true;
            tpc.responseTimeout = TimeSpan.FromMinutes((double)ss.responseTimeout_minutes);
            tpc.taskProcessingTimeout = TimeSpan.FromMinutes((double)ss.taskProcessingTimeout_minutes);
            tpc.enableCallback = false;
            if (tpc is Printer p)
                p.ps.Def_PaperSourceForDocument = p.ps.paperSourceForDocument = SourceTrayId.None;
        }

        public static void ReplaceTPDefaultsToFMDefaults(IniFile ini, SerializableSettings ss)
        {
            ini.SetBool("General", "UseInternalEnginesWheneverPossible", true);
            ini.SetBool("General", "KillHangingProcesses", ss.endUnusedBackgroundProcesses);
        }

        public static void AddFMCoreSettings(TaskInvoker tpc, SerializableSettings ss)
        {
            if (ss.srcPwd.IsNullOrEmpty() == false)
            {
                (tpc.srcPwd ?? (tpc.srcPwd = new List<string>())).AddRange(ss.srcPwd);
                // Distinct keeps repeated calls from piling up duplicate passwords.
                tpc.srcPwd = tpc.srcPwd.Distinct().ToList();
            }

            tpc.enableCallback = false;
        }


        public static void LogNotDefaultSettingsOnly(XmlLogger log, IniFile currentSettings, IniFile defaultSettings, string title)
        {
            // 1) Filter out default parameters
            IniFile ini = currentSettings.Difference(defaultSettings);
            // A null difference logs nothing at all, unlike an empty one.
            if (ini != null)
            {
                if (ini.IsEmpty())
                    log.Info("All settings are default");
                else
                {
                    // 2) Filter out the first line as irrelevant
                    string[] lines = ini.ToString().Split(new char[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries);
                    var l = new List<string>();
                    // Section headers are dropped as well, so keys from different sections appear
                    // in one flat list.
                    for (int i = 1; i < lines.Length; i++)
                        if (lines[i].StartsWith('[') == false)
                            l.Add(lines[i]);

                    var rec = log.RedirectOutputTo(log.NewRec(title, "t.+"));
                    rec.Add(string.Join("\n", l), "i.p");
                    log.RestoreOutput(rec);
                }
            }
        }

        /// <summary>
        /// Expands macros in outputFolder only when it contains '{'. The page count and metadata
        /// are fetched lazily, at most once per call, and only when a macro asks for them. The
        /// converter is obtained through GetTpc only at that point. Returns true if the folder text
        /// changed. The folder macros name the folder of srcDocPath, the document's own path (filepath
        /// is its working copy).
        /// </summary>
        protected static bool TryResolveOutputFolderMacros(string filepath, ref string outputFolder, Converter tpc, Func<Converter> GetTpc, XmlLogger log, string srcDocPath = null)
        {
            if (outputFolder.Contains("{"))
            {
                var mexp = new MacrosWrapper() { srcFilepath = filepath, srcDocPath = srcDocPath };
                Dictionary<string, string> metaData = null;
                bool metadataWasRead = false;
                bool pagesWasRead = false;
                bool msgMetaDone = false;
                mexp.OnCustomProcessMacro = (string macro, string[] parameters) =>
                {
                    // Returns "" when no converter can be had, so the calling branch hands back ""
                    // for that macro. Null means a converter is ready.
                    string TryGetTpc()
                    {
                        if (tpc == null && GetTpc != null)
                            tpc = GetTpc();

                        return tpc == null ? "" : null;
                    }
                    string GetMetaDataVal(string key)
                    {
                        if (GetFileMetadata() == RC.Success)
                            return metaData?.ContainsKey(key) == true ? metaData[key] : "";

                        return "";
                    }
                    void ReadSrcFilePages(MacrosWrapper mexp)
                    {
                        ReadSrcFilePagesLowLevel(ref mexp.srcFilePages);
                    }
                    RC ReadSrcFilePagesLowLevel(ref int pages)
                    {
                        if (pagesWasRead)
                            return RC.Success;

                        // The flag is set before the attempt, so a failed read is not retried
                        // within this call.
                        pagesWasRead = true;

                        RC rc = tpc.GetPagesCount(filepath, null, ref pages, true, false, tpc.srcPwd);
                        if (rc == RC.Success)
                            log.Info($"Macro \"SrcFilePages\": {pages}");
                        else
                            log.Error($"GetPagesCount() failed: {rc.GetDescription()}");

                        return rc;
                    }
                    RC GetFileMetadata()
                    {
                        if (metadataWasRead)
                            return RC.Success;

                        // Same here: a failure is logged once, and later macros get empty values.
                        metadataWasRead = true;
                        if (FilesInfo.TryGetFileType(filepath, out FileType ft) == false)
                            return RC.Success;

                        // Metadata is read only for JFIF, TIFF and PNG (as Exif) and for e-mail
                        // types. Other or unknown types succeed with no metadata.
                        bool image = ft == FileType.ft_JFIF || ft == FileType.ft_TIFF || ft == FileType.ft_PNG;
                        bool email = FilesInfo.IsEMail(ft);
                        if (image == false && email == false)
                            return RC.Success;

                        RC rc = tpc.GetFileMetadata(filepath, out List<string> _, image ? "Exif" : "MSG", out Dictionary<string, string> readMetaData, true);
                        if (rc == RC.Success)
                            metaData = readMetaData;
                        else
                            log.Error($"Get metadata error: \"{rc.GetDescription()}\"" + "\n");

                        return rc;
                    }

                    // The first msg* macro loads the e-mail fields into mexp for every later msg
                    // macro. The callback itself never supplies their values.
                    if (macro.StartsWith("msg", StringComparison.InvariantCultureIgnoreCase) && msgMetaDone == false)
                    {
                        if (TryGetTpc() != null) // tpc is required
                            return "";

                        // Called only to load metaData; the key is irrelevant.
                        GetMetaDataVal("");
                        mexp.FillEMailMacrosFromDict(metaData);
                        msgMetaDone = true;
                    }
                    else if (macro == "SrcFilePages".ToLowerInvariant())
                    {
                        if (TryGetTpc() != null) // tpc is required
                            return "";

                        ReadSrcFilePages(mexp);
                    }

                    // Returns null for every macro it handles only by preloading data into mexp.
                    return null;
                };
                string s = outputFolder;
                outputFolder = mexp.Expand(outputFolder, null, true);
                return s != outputFolder;
            }
            return false;
        }
    }

    /// <summary>
    /// dialogWidth and dialogHeight hold the advanced view size without the dx/dy added by
    /// customizeDialog.
    /// </summary>
    public abstract class PluginAction_SettingsHelper
    {
        public double dialogWidth;
        public double dialogHeight;

        public abstract string Description();
        public virtual string FullDescription() => Description();
        public virtual string MediumDescription() => Description();


        public abstract void FromActionSettings(ActionSettings settings);
        public abstract void ToActionSettings(ActionSettings settings);
        public virtual bool CanBeLastActionInChain() => false;
    }


    /// <summary>
    /// A settings dialog with a regular view and an advanced property-grid view, both kept in step
    /// through currentSettings. Derived classes must set regular_grd, extended_grd and psh before
    /// the view is switched; delim is optional.
    /// </summary>
    public abstract class PluginAction_SettingsDialogBase : Window, System.ComponentModel.INotifyPropertyChanged
    {
        /// <summary>
        /// A converter for test runs inside the dialog. It pumps window messages while waiting so
        /// the dialog stays responsive, and it stops when the dialog sets
        /// isCancellingDuringTheTestingOperation.
        /// </summary>
        public class DesignTime_TP : Converter
        {
            PluginAction_SettingsDialogBase dlg;
            /// <summary>
            /// Returns null after logging if Setup fails.
            /// </summary>
            public static DesignTime_TP Create(PluginAction_SettingsDialogBase dlg, EditSettingsData esdata, string prefix)
            {
                DesignTime_TP tpc = new DesignTime_TP() { ownerId = "FM-DesignTime_TP", dlg = dlg };
                if (tpc.Setup(esdata.tempFolder, prefix, esdata.log, out string err, false) == false)
                {
                    tpc.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
                    return null;
                }
                else
                    return tpc;
            }
            protected override void OnWaitForTL()
            {
                Func.DoEvents();
                Win32.AppProcessMessages();
            }

            protected override bool IsCancelling() => dlg.isCancellingDuringTheTestingOperation;
            protected override void OnAbnormalExit(RC rc, string reason) => log.Error("DesignTime_TP failed: " + reason);
        }

        public bool canResize;
        protected int minExtendedWidth = -1, minExtendedHeight = -1;
        protected double dx, dy;
        protected double minWidth0, minHeight0;
        protected double regularView_Width, regularView_Height;

        protected Action<object, object, object> customizeDialog;
        protected System.Action onResetToDefault;
        protected PluginAction_SettingsHelper psh;

        protected IniFile currentSettings = new IniFile();
        protected IniFile defaultSettings = new IniFile();

        protected PropertyGrid extended_pg;
        protected Grid regular_grd, extended_grd;
        protected Rectangle delim;

        bool _isRegularView = true;

        protected bool inTPTestingMode, isCancellingDuringTheTestingOperation;
        protected DesignTime_TP tpc;

        protected abstract void RegularViewToIni(IniFile ini);
        protected abstract void RegularViewFromIni(IniFile ini);
        protected abstract void ExtendedViewFromIni(IniFile ini);

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
        /// <summary>
        /// dx and dy record how much customizeDialog enlarged the window, e.g. 600 wide before and
        /// 640 after gives dx 40. Stored sizes exclude this amount. Without customizeDialog both
        /// stay 0.
        /// </summary>
        protected void On_Ctor_Finished(Grid rootGrid)
        {
            if (customizeDialog != null)
            {
                dx = Width;
                dy = Height;
                customizeDialog(this, rootGrid, Icon);
                dx = Width - dx;
                dy = Height - dy;
            }
        }
        protected void On_Window_Loaded()
        {
            // The size at load is the regular view size that is restored when leaving the advanced
            // view.
            regularView_Width = Width;
            regularView_Height = Height;

            Left = (SystemParameters.FullPrimaryScreenWidth - ActualWidth) / 2;
            Top = (SystemParameters.FullPrimaryScreenHeight - ActualHeight) / 2;
            // tpc is read when the window closes, so a converter created later is cleaned up too.
            Closed += (s, e) => tpc?.Cleanup();
            minWidth0 = MinWidth;
            minHeight0 = MinHeight;
            MaxHeight = SystemParameters.MaximizedPrimaryScreenHeight;
        }

        protected void On_Ok_btn_Clicked(System.Action applyDialogData)
        {
            // Only the view being shown is written to currentSettings. The hidden one was synced
            // when the views last switched.
            if (IsRegularView)
                RegularViewToIni(this.currentSettings);
            else
            {
                psh.dialogWidth = Width - dx;
                psh.dialogHeight = Height - dy;
                ExtendedViewToIni(currentSettings);
            }

            applyDialogData?.Invoke();

            DialogResult = true;
            Close();
        }
        protected void ResetToDefault_btn_Click(object sender, RoutedEventArgs e)
        {
            if (RichMsgBox.Show(T._("All settings will be set to default.\nClick \"Yes\" to proceed."), T._("Warning"), RichMsgBox.ButtonKind.Yes_No, MessageBoxImage.Warning) == RichMsgBox.Result.Yes)
            {
                // A clone, so later edits never alter defaultSettings.
                currentSettings = defaultSettings.Clone() as IniFile;
                FillCurrentView();
                onResetToDefault?.Invoke();
            }
        }
        protected void AdvancedSettings_btn_Click(object sender, RoutedEventArgs e)
        {
            IsRegularView = !IsRegularView;

            if (sender is Button b)
                b.Content = IsRegularView ? T._("Advanced settings") : T._("General settings");
        }
        protected void FillCurrentView()
        {
            if (IsRegularView)
                RegularViewFromIni(currentSettings);
            else
                ExtendedViewFromIni(currentSettings);
        }
        protected virtual void ExtendedViewToIni(IniFile ini)
        {
            extended_pg.ToIni(currentSettings);
        }
        public bool IsRegularView
        {
            get
            {
                return _isRegularView;
            }
            set
            {
                if (_isRegularView != value)
                {
                    if (_isRegularView)
                    {
                        BeginInit();
                        if (delim != null)
                            delim.Visibility = Visibility.Hidden;
                        regular_grd.Visibility = Visibility.Hidden;
                        extended_grd.Visibility = Visibility.Visible;
                        WindowStyle = WindowStyle.None;
                        ResizeMode = ResizeMode.CanResizeWithGrip;
                        if (minExtendedWidth > 0 && minExtendedHeight > 0)
                        {
                            this.MinWidth = minExtendedWidth;
                            this.MinHeight = minExtendedHeight;
                        }
                        // The saved advanced size is applied only if it exceeds the minimum in
                        // some direction. Each side is then clamped to the minimum.
                        if (psh.dialogWidth + dx > MinWidth || psh.dialogHeight + dy > MinHeight)
                        {
                            Width = Math.Max(MinWidth, psh.dialogWidth + dx);
                            Height = Math.Max(MinHeight, psh.dialogHeight + dy);
                        }
                        Left = (SystemParameters.FullPrimaryScreenWidth - ActualWidth) / 2;
                        Top = (SystemParameters.FullPrimaryScreenHeight - ActualHeight) / 2;
                        EndInit();
                        // Regular values go to currentSettings before the grid reads them, so
                        // edits carry over. The branch below does the same in the other direction.
                        RegularViewToIni(currentSettings);
                        ExtendedViewFromIni(currentSettings);
                    }
                    else
                    {
                        BeginInit();
                        if (delim != null)
                            delim.Visibility = Visibility.Visible;
                        regular_grd.Visibility = Visibility.Visible;
                        extended_grd.Visibility = Visibility.Hidden;
                        // The advanced size is saved before the regular size is restored;
                        // otherwise it would be lost.
                        psh.dialogWidth = Width - dx;
                        psh.dialogHeight = Height - dy;
                        MinWidth = minWidth0;
                        MinHeight = minHeight0;
                        Width = regularView_Width;
                        Height = regularView_Height;
                        Left = (SystemParameters.FullPrimaryScreenWidth - ActualWidth) / 2;
                        Top = (SystemParameters.FullPrimaryScreenHeight - ActualHeight) / 2;
                        ResizeMode = canResize ? ResizeMode.CanResizeWithGrip : ResizeMode.NoResize;
                        EndInit();
                        ExtendedViewToIni(currentSettings);
                        RegularViewFromIni(currentSettings);
                    }
                    // Set last, because the branches above test the old value.
                    _isRegularView = value;
                }
            }
        }
        protected void More_btn_Click(object sender, RoutedEventArgs e)
        {
            IsRegularView = !IsRegularView;
        }
        protected void ValueChanged(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// With a rule, the folder is checked against that rule's hot folder; otherwise it is
        /// checked on its own. When the folder is invalid, a message is shown and false is
        /// returned.
        /// </summary>
        protected bool CheckOutputFolder(Rule rule, string outfolder)
        {
            if (rule != null)
            {
                Core.FolderValidation fv = Core.IsOutputFolderValid(outfolder, rule.HotFolder, true);
                if (fv != Core.FolderValidation.Valid)
                {
                    Core.ShowInvalidOutputFolderMessage(rule.Name, fv);
                    return false;
                }
            }
            else
            {
                Core.FolderValidation fv = Core.IsFolderValid(outfolder, true);
                if (fv != Core.FolderValidation.Valid)
                {
                    RichMsgBox.Show(Core.GetInvalidFolderMessage(T._("\"Output\" folder"), outfolder, fv), T._("Invalid \"Output\" folder"), RichMsgBox.ButtonKind.OK, MessageBoxImage.Information);
                    return false;
                }
            }
            return true;
        }
    }
}
