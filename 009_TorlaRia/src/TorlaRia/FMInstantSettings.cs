/*
 * Keeps settings in a per-user or machine-wide application data folder and gives subclasses hooks
 * around loading and saving. Setup must run first, since it sets the main window reference the
 * hooks use. Load clears, reads the file, then runs DoLoad.
 */
using System;
using Utils;

namespace TorlaRia
{
    public class FMInstantSettings : AppSettings
    {
        protected MainWindow mw;

        internal const string sn_Processor_Interface = "Processor_Interface";
        
        internal const string en_CheckNewVerDate = "CheckNewVerDate";

        public FMInstantSettings(bool forAllUsers)
        {
            // True selects the machine-wide CommonApplicationData folder; false selects the
            // current user's ApplicationData.
            Fid = forAllUsers ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.ApplicationData;
            SubFolderName = "TorlaRia";
            FileName = "TorlaRia-instant";
            FileExt = "settings";
        }

        public override void Setup(XmlLogger log = null)
        {
            mw = (System.Windows.Application.Current as App).MainWindow as MainWindow;
            base.Setup(log);
        }

        public override bool Load()
        {
            Clear();
            bool readenOk = LoadFromFile(FilePath);
            // DoLoad runs even when reading failed and gets that result.
            DoLoad(readenOk);
            return readenOk;
        }

        protected virtual void DoLoad(bool readenOk)
        { }

        public override bool Save()
        {
            // DoSave runs before writing so its changes reach the file.
            DoSave();
            return SaveToFile(FilePath);
        }

        protected virtual void DoSave()
        { }
    }
}
