/*
 * Passes loading to the main window and, on save, rebuilds settings from the stored file before
 * the window writes its values.
 */
namespace TorlaRia
{
    public class PRInstantSettings : FMInstantSettings
    {
        public PRInstantSettings(bool forAllUsers) : base(forAllUsers)
        {
        }

        protected override void DoLoad(bool readenOk)
        {
            mw.LoadSettings();
        }

        protected override void DoSave()
        {
            Clear();
            LoadFromFile(FilePath);
            // Stored values of this section are not carried into the saved file.
            RemoveSection(sn_Processor_Interface);
            mw.SaveSettings();
        }
    }
}
