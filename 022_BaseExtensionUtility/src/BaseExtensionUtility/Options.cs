/*
 * Init registers the "ini" string and "debug" bool options, and the Ini and Debug properties read
 * those keys back.
 */
using Utils;

namespace BaseExtensionUtility
{
	public class Options : Scriptable
	{
		public override string Name { get; protected set; } = "options";

		public void Init()
		{
			AddString("ini", "", "for internal use");
			AddBool("debug", false, "debug mode (~?no~!, yes)");
		}

		public string Ini { get { return GetString("ini"); } }

		public bool Debug { get { return GetBool("debug"); } }
	}
}
