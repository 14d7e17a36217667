using Utils.Localization;

namespace HotFolders
{
	/// <summary>
	/// Names and texts of actions that are shared between the core and the plug-ins.
	/// </summary>
	public static class HFLocalizedDescription
	{
		public static class Action
		{
			/// <summary>Edit's "rotate" sub-action; like the other sub-actions it has no menu group of its own.</summary>
			public static class Rotate
			{
				public static string Name => "rotate";
				public static string ShortDescription => T._("Rotate document");
				public static string MenuGroup => "";
			}
		}
	}
}
