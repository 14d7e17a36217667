/*
 * Returns the type name of Watermark_Action as a string.
 */
namespace HotFolders.Action
{
	using System;
		public class PluginConnector
		{
			public string GetClassName()
			{	return typeof(Watermark_Action).Name;
			}
		}
}
