/*
 * A GetterCustomerWorker subclass whose methods return fixed values: the two bool methods report
 * true, the string methods return null, and the void methods, the PrintHeader override among them,
 * change nothing.
 */
using TorlaRia;
using HotFolders;
using System.Workers;
using Utils;

namespace TorlaRiaControlPanel.Models
{
    public class AttributeThreadModel : GetterCustomerWorker
    {
        static AttributeThreadModel()
        {
            TorlaRiaControlPanel.Listeners.DispatcherExporterListener.TestIdentifier();
        }

        /// <summary>
        /// Both out strings have to be assigned, so pol and pool are null whenever true is
        /// returned; value is not read, so a null MainWindow still gives true.
        /// </summary>
        public bool IncludeValue(MainWindow value, out string pol, out string pool)
        {
            pol = null;
            pool = null;
            return true;
        }

        public bool ConnectValue()
        {
            return true;
        }

        /// <summary>
        /// The optional i and result are ignored, so calling with no arguments has the same effect
        /// as passing text.
        /// </summary>
        public override void PrintHeader(string i = null, string result = null)
        {
        }

        public void ComputeValue()
        {
        }

        public void ResetValue()
        {
        }

        internal string AwakeValue()
        {
            return null;
        }

        internal void CollectValue(string param)
        {
        }

        internal void VisitValue(string v)
        {
        }

        internal void DefineValue(string param)
        {
        }

        internal void InitValue(string def)
        {
        }

        void FillValue(string task, string counter)
        {
        }

        /// <summary>
        /// Returns null for any task.
        /// </summary>
        internal string AssetValue(string task)
        {
            return null;
        }
    }
}
