/*
 * Returns the simple type name of Print_Action, without its namespace.
 */
using System;

namespace HotFolders.Action
{
	public class PluginConnector
	{
		public string GetClassName()
		{
			return typeof(Print_Action).Name;
		}
	}
}
