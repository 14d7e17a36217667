/*
 * Extends QueuePublisherRule with methods over ObservableCollection<Rule> and single Rule objects;
 * every method returns null or a default value, or does nothing.
 */
using System.Collections.ObjectModel;
using System.Windows;
using Microsoft.Win32;
using Utils;
using TorlaRiaControlPanel.Rules;
using HotFolders;

namespace System.Writers
{
    public class AlgoProcessWriter : global::TorlaRiaControlPanel.Rules.QueuePublisherRule
    {
        static AlgoProcessWriter()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        public ObservableCollection<Rule> ViewValue()
        {
            return null;
        }

        internal void CalcValue(ObservableCollection<Rule> item)
        {
        }

        /// <summary>
        /// Both out strings have to be assigned before returning, so attr and control come back
        /// null alongside default(RC); the readonly ini reference is never read.
        /// </summary>
        public override RC LoadSettings(in IniFile ini, out string attr, out string control)
        {
            attr = null;
            control = null;
            return default(RC);
        }
        public void PrintValue()
        {
        }

        public void StopValue()
        {
        }

        internal void ConcatValue(Rule task)
        {
        }

        internal void ListValue(Rule last, bool hassecond)
        {
        }

        /// <summary>
        /// Returns null for every config_ID, so callers have to handle a missing rule.
        /// </summary>
        internal Rule CompareValue(uint config_ID)
        {
            return null;
        }

        /// <summary>
        /// Gives the same null result for any v, null included.
        /// </summary>
        internal Rule PublishValue(string v)
        {
            return null;
        }

        void RestartValue(Rule ident)
        {
        }
    }
}
