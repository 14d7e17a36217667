/*
 * Provides the plugin action "executionLogic", whose only variant, Break, stops processing of the
 * current document. ExecutionLogic_Action dispatches by variant string to describe, edit and run
 * the action. Its nested Data class converts the stored INI-formatted settings string to and from
 * variant data and the saved dialog size. EditSettings hands a Data instance to
 * Break_SettingsDialog, which writes into it on OK; EditSettings then serializes that instance
 * back into the action settings.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using Utils;
using T = Utils.Localization.T;
using RC = Utils.RC;

namespace HotFolders.Action
{
    public class PluginConnector
    {
        /// <summary>
        /// Returns the simple type name of the action class, here "ExecutionLogic_Action".
        /// </summary>
        public string GetClassName() => typeof(ExecutionLogic_Action).Name;
    }

    public class ExecutionLogic_Action : PluginAction_Base
    {
        internal const string varBreak = "Break";

        public override string Name => "executionLogic";
        public override string Description => "";
        public override string MenuGroup => "MG_8";

        public override object Image => resources.Contains("Break_img") ? resources["Break_img"] : null;

        /// <summary>
        /// For "Break", name becomes "executionLogicBreak" and image is the "Break_img" resource if
        /// present. Any other variant returns early with description "?", an empty name and a null
        /// image, since every out parameter must be assigned before returning.
        /// </summary>
        public override void GetVariantDescription(string variant, out string name, out string description, out object image)
        {
            switch (variant)
            {
            case varBreak: description = T._(varBreak); break;
            default: description = "?"; name = ""; image = null; return;
            }
            name = Name + variant;
            image = resources.Contains(variant + "_img") ? resources[variant + "_img"] : null;
        }

        readonly System.Windows.ResourceDictionary resources = new System.Windows.ResourceDictionary();
        public ExecutionLogic_Action()
        {
            variations = new List<string>() { varBreak };

            // The merged dictionary supplies the "<variant>_img" entries that Image and
            // GetVariantDescription look up; a missing key yields null rather than an exception.
            resources.MergedDictionaries.Add(new System.Windows.ResourceDictionary() { Source = new Uri("pack://application:,,,/ExecutionLogic;component/res/resourcedictionary.xaml", UriKind.Absolute) });
        }

        /// <summary>
        /// Parses the stored settings, returns full, short and medium descriptions, and writes the
        /// settings back in normalized form.
        /// </summary>
        public override void GetSettings(ActionSettings settings, out List<string> descriptions)
        {
            Data data = new(settings, settings.variant);
            descriptions = new List<string>() { data.FullDescription(), data.Description(), data.MediumDescription() };

            settings.canBeLastActionInChain = data.CanBeLastActionInChain();

            data.ToActionSettings(settings);


        }
        public override bool EditSettings(EditSettingsData esdata)
        {
            // The dialog edits this Data instance in place, so the same instance is serialized
            // after OK.
            Data d = new(esdata.settings, esdata.variant);
            Break_SettingsDialog dlg;

            switch (esdata.variant)
            {
            case varBreak: dlg = new Break_SettingsDialog(this, d, (Action<object,object,object>)esdata.customizeDialog); break;
            default: return false;
            }

            dlg.Owner = esdata.windowOwner as Window;

            // In debug mode the window is handed back unshown and true is returned, so no settings
            // are written.
            if (esdata.getDialogWindowForDebug)
            {
                esdata.dlgWindow = dlg;
                return true;
            }

            if (dlg.ShowDialog() == true)
            {
                esdata.descriptionString = d.Description();

                esdata.settings.variant = esdata.variant;
                string save = esdata.settings.settings;
                d.ToActionSettings(esdata.settings);
                // Reports a change only when the newly serialized string differs from the previous
                // one.
                return esdata.settings.settings != save;
            }
            return false;
        }

        public override RC Run(RunData rdata)
        {
            switch (rdata.variant)
            {
            case varBreak: return Run_Break(rdata);
            default:
                // Variants other than Break are rejected instead of being run.
                return RC.WrongParameters;
            }
        }

        private RC Run_Break(RunData rdata)
        {
            // Cancels the current document with OK as its return code, so the break is not
            // reported as an error.
            rdata.cancelCurrentDocument = true;
            rdata.cancelCurrentDocumentRetcode = RC.OK;
            rdata.Info2("Break-action broke this rule execution");

            return RC.OK;
        }

        /// <summary>
        /// Returns false for every variant and version and leaves curSettings untouched.
        /// </summary>
        public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
        {
            return false;
        }

        public class Data : PluginAction_SettingsHelper
        {
            internal readonly string variant;
            internal readonly SerializableSettings ss;

            internal Data_Break data_Break = new();

            internal Data(ActionSettings settings, string variant)
            {
                this.variant = variant;
                ss = settings.ss;
                FromActionSettings(settings);
            }

            public override string Description()
            {
                switch (variant)
                {
                case varBreak:
                    return T._(varBreak);
                default:
                    return "?";
                }
            }

            public override bool CanBeLastActionInChain() => true;

            public override void FromActionSettings(ActionSettings settings)
            {
                // A null parse result is replaced by an empty INI, so all values fall back to
                // their defaults.
                IniFile ini = IniFile.FromString(settings.settings);
                if (ini is null)
                    ini = new IniFile();

                Settings_FromIni(this, ini);

                // Width and height share the key "Dialog/Size" at indexes 0 and 1; with no stored
                // value both become -1, which the dialog treats as "keep the designed size".
                dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
                dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
            }

            public static void Settings_FromIni(Data d, IniFile ini)
            {
                switch (d.variant)
                {
                case varBreak:
                    d.data_Break.FromIni(ini);
                    break;
                }
            }

            public override void ToActionSettings(ActionSettings val)
            {
                // Starts from an empty INI, so only values written here survive; any other keys in
                // the old string are dropped.
                IniFile ini = new IniFile();
                Settings_ToIni(this, ini);

                ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
                ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);


                val.settings = ini.ToString();
            }

            public static void Settings_ToIni(Data d, IniFile ini)
            {
                switch (d.variant)
                {
                case varBreak:
                    d.data_Break.ToIni(ini);
                    break;
                }
            }
        }

        internal class Data_Break
        {
            internal void FromIni(IniFile ini)
            {
                return;
            }

            internal void ToIni(IniFile ini)
            {

            }
        }
    }
}
