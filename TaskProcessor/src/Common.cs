using Utils.Scripting;

namespace TaskProcessor
{
	/// <summary>
	/// Shared between the programs and TaskLauncher.
	/// </summary>
	public static class Common
	{
		/// <summary> Folder of the custom C# scripts TaskLauncher runs ("cs-scripts" beside the program). </summary>
		public static string GetCsScriptFolder() => AppScriptCustomize.ScriptDirectory;
	}
}
