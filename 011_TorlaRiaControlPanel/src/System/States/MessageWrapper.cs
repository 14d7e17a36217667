/*
 * Customizes install-time behaviour on top of AdapterGlobalExpression. Installation passes through
 * to the base unchanged, while clearing the settings folder also backs that folder up once the
 * base step succeeds. Uninstall does nothing, and each of the three record methods returns true
 * for any call.
 */
using TorlaRiaControlPanel;
using TorlaRiaControlPanel.Classes;
using TorlaRiaControlPanel.Expressions;
using TorlaRiaControlPanel.Models;
using Utils;

namespace System.States
{
    public class MessageWrapper : AdapterGlobalExpression
    {
        public override RC OnInstallImpl(AppLogger config, bool isresult, bool getdir, string result2, UserResourceShareMode map3, UserResourceShareMode init4, bool allowvalue5)
        {
            RC resultWrapper = base.OnInstallImpl(config, isresult, getdir, result2, map3, init4, allowvalue5);

            return resultWrapper;
        }

        protected override bool ClearSettingsFolderOnInstall(MapperWrapper.ListenerValueComp init, XmlLogger map, out string template)
        {
            // If the base returns false, this returns at once, so no backup is made and template
            // keeps whatever the base wrote.
            if (!base.ClearSettingsFolderOnInstall(init, map, out template)) return false;

            Installer_BackUpSettings(init["Settings Folder"]);

            return true;
        }

        /// <summary>
        /// Empty override, and the base uninstall is not called.
        /// </summary>
        public override void OnUninstall(bool isdef, string pol, string temp)
        {
        }

        public MessageWrapper()
        {
        }

        internal bool ManageRecord()
        {
            return true;
        }

        internal bool PopRecord()
        {
            return true;
        }

        bool DestroyRecord(string info)
        {
            return true;
        }

        static MessageWrapper()
        {
            global::System.Composer.InitializerValue.InvokeDefinition();
        }
    }
}
