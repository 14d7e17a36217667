using TorlaRiaControlPanel.Models;
using Utils;

namespace TorlaRiaControlPanel.Queues
{
    /// <summary>
    /// The installer base of PropertyCustomerWatcher and IdentifierCustomerWorker: MapperWrapper, whose
    /// settings-folder step they override with their own install data type.
    /// </summary>
    public abstract class ModelAlgo : MapperWrapper
    {
        protected virtual bool ClearSettingsFolderOnInstall(SetterMethod inidir, XmlLogger log, out string details)
            => base.ClearSettingsFolderOnInstall(inidir, log, out details);

        public class SetterMethod : ListenerValueComp
        {
        }
    }
}
