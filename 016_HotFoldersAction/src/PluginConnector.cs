/*
 * Exposes one fixed string naming the action class, Convert2Any_Action, the type the settings
 * dialogs receive.
 */
using System;
using TaskProcessor;
using Utils;
using System.Windows.Controls;
using Utils.Controls;
using System.Windows;
using Utils.Localization;
using TaskProcessor.Communicator;
using Action = HotFolders.Action;

namespace HotFolders.Action
{
	public class PluginConnector
	{
		public string GetClassName()
		{
			return "Convert2Any_Action";
		}
	}
}
