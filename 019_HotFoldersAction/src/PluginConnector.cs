/*
 * Returns the type name of CopyTo_Action, the plugin's action class.
 */
namespace HotFolders.Action
{
    public class PluginConnector
    {
        public string GetClassName()
        {
            return typeof(CopyTo_Action).Name;
        }
    }
}
