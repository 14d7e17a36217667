/*
 * Reports the plug-in's action class name, taken from the RunCustomApplication_Action type itself.
 */
using System;

using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
    // Plug-in action
    public class PluginConnector
    {
        public string GetClassName() 
        {
            return typeof(RunCustomApplication_Action).Name; 
        }
    }
}
