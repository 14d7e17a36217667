/*
 * A HotFolders.Rule subtype that adds two file-mask settings, stored as integers in the System
 * section of an ini file. Loading and saving each handle the base fields first and then these two
 * keys. The binding display properties return null or Hidden. A nested serializable class creates
 * its single shared instance after running initializer calls in its static constructor.
 */
using TorlaRiaControlPanel.Expressions;
using TorlaRiaControlPanel.Lists;
using System;
using System.Windows;
using Utils;

namespace TorlaRiaControlPanel.Maps 
{
    public partial class TokenRecordMap : HotFolders.Rule
    {
        /// <summary>
        /// Starts true, so a rule that never loads from an ini keeps the mask on.
        /// </summary>
        public bool UseFileMask { get; set; } = true;

        public int FileMaskMode { get; set; }

        /// <summary>
        /// Neither LoadDataFromIni nor SaveDataToIni reads or writes this value.
        /// </summary>
        public PartialKind RescanPeriodUnit { get; set; }

        #region load and save rule attributes

        public override void LoadDataFromIni(IniFile config)
        {
            base.LoadDataFromIni(config);

            // The default Convert.ToInt32(true) is 1, so a missing key gives true. Any nonzero
            // stored value, for example 2, also gives true, and only 0 gives false.
            UseFileMask = Convert.ToBoolean(config.GetInteger("System", "UseFileMask", Convert.ToInt32(true)));
            FileMaskMode = config.GetInteger("System", "FileMaskMode", 0);
        }

        internal void CancelCandidate()
        {
        }

        public void ExcludeCandidate(bool islast, int custstart)
        {
        }

        /// <summary>
        /// The base fields are saved first, then UseFileMask and FileMaskMode are written back
        /// in the same integer form that LoadDataFromIni reads.
        /// </summary>
        public override void SaveDataToIni(IniFile res)
        {
            base.SaveDataToIni(res);
            res.SetInt("System", "UseFileMask", Convert.ToInt32(UseFileMask));
            res.SetInt("System", "FileMaskMode", FileMaskMode);
        }

        /// <summary>
        /// Empty and never calls the base, so assigning from another rule copies nothing, not even
        /// UseFileMask or FileMaskMode.
        /// </summary>
        public override void Assign(HotFolders.Rule spec)
        {
        }
        #endregion

        #region properties used in the bindings
        public string ActionList_Display
        {
            get
            {
                return null;
            }
        }


        public string Source_Display
        {
            get
            {
                return null;
            }
        }

        public string Priority_Display
        {
            get
            {
                return null;
            }
        }

        public Visibility RuleStatus_Visibility
        {
            get
            {
                Visibility status = Visibility.Hidden;
                return status;
            }
        }

        public string RuleStatus_Display
        {
            get
            {
                return null;
            }
        }
        #endregion

        static TokenRecordMap()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }

        #region strategy class

        [Serializable]
        private sealed partial class StrategyWrapper
        {
            public static readonly StrategyWrapper classWrapper;

            static StrategyWrapper()
            {
                global::System.Composer.InitializerValue.InvokeDefinition();
                global::System.Composer.InitializerValue.RevertIdentifier();
                CollectionFieldList.PatchExpression();
                // The instance is created last, after the initializer calls above.
                classWrapper = new StrategyWrapper();
            }

            internal bool RevertParams(char x)
            { 
                return true;
            }
        }
        #endregion
    }
}
