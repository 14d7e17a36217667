/*
 * Returns the name of the Filter_Action class through GetClassName.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace HotFolders.Action
{
	public class PluginConnector
	{
		public string GetClassName() { return typeof(Filter_Action).Name; }
	}
}
