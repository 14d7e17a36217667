using System.Collections.Generic;
using Utils;

namespace TorlaRiaControlPanel.Models
{
    /// <summary>
    /// Base of the control panel's installer (AdapterGlobalExpression, MessageWrapper): the install data
    /// written to the install file, install and uninstall, and the settings folder cleared on install.
    /// </summary>
    public abstract class MapperWrapper
    {
        internal abstract string GetUserAgent();

        public abstract void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini);

        public virtual RC OnInstallImpl(AppLogger log, bool doSilentActivation, bool checkForUpdates, string versionInfoTextLink,
            UserResourceShareMode def_activationMode, UserResourceShareMode def_settingsMode, bool newRegkeyFormat)
        {
            return default(RC);
        }

        protected virtual bool ClearSettingsFolderOnInstall(ListenerValueComp inidir, XmlLogger log, out string details)
        {
            details = null;
            return true;
        }

        public virtual void OnUninstall(bool newRegkeyFormat, string versionInfoTextLink, string uninstallLink)
        {
        }

        protected void Installer_BackUpSettings(string settingsFolder)
        {
        }

        /// <summary>
        /// Install data entries by name, such as "Settings Folder".
        /// </summary>
        public class ListenerValueComp : Dictionary<string, string>
        {
        }
    }
}
