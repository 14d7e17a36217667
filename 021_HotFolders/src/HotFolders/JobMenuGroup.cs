namespace HotFolders
{
	/// <summary>
	/// The sections of the action menu; an action names its section by the member name
	/// (PluginAction_Base.MenuGroup, e.g. "MG_3"), and the menu lists the sections in this order.
	/// </summary>
	public enum JobMenuGroup
	{
		MG_1, MG_2, MG_3, MG_4, MG_5, MG_6, MG_7, MG_8
	}
}
