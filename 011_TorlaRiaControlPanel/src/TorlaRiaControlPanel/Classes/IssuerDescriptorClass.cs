/*
 * Rule-list model built on WrapperRoleModel that holds an AppSettings reference and persists it
 * through CustomizeRecord. Settings loading forwards to the base, and the remaining rule members
 * return null or do nothing.
 */
using TorlaRiaControlPanel.Models;
using HotFolders;
using System.Collections.ObjectModel;
using Utils;

namespace TorlaRiaControlPanel.Classes
{
    public class IssuerDescriptorClass : WrapperRoleModel
    {
        /// <summary>
        /// Settings saved by CustomizeRecord; set by the owner.
        /// </summary>
        public AppSettings config;

        #region derived methods

        #region rule list
        /// <summary>
        /// Declared with new, so a call made through a base-typed reference does not reach this
        /// method.
        /// </summary>
        public new ObservableCollection<Rule> SearchRecord()
        {
            return null;
        }

        internal new void TestRecord(ObservableCollection<Rule> instance)
        {
        }
        #endregion
        /// <summary>
        /// The return value and both out values come straight from the base.
        /// </summary>
        public override RC LoadSettings(in IniFile ini, out string result, out string filter)
        {
            return base.LoadSettings(ini, out result, out filter);
        }


        #endregion

        /// <summary>
        /// config is never assigned in this class, so calling this before the owner sets it throws
        /// NullReferenceException.
        /// </summary>
        public void CustomizeRecord()
        {
            config.Save();
        }

        public void CollectRecord()
        {
        }


        internal void InsertRecord(Rule task)
        {
        }

        internal void QueryRecord(Rule value, bool iscust)
        {
        }

        #region additional functionality
        /// <summary>
        /// Returns null for every input value.
        /// </summary>
        internal Rule StartRecord(uint mean_config)
        {
            return null;
        }

        internal Rule ReflectRecord(string param)
        {
            return null;
        }

        #endregion

        private void VisitRecord(Rule ident)
        {
        }

        static IssuerDescriptorClass()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }

}
