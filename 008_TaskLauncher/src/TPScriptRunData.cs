/*
 * Gives scripts access to the TLCore singleton's console, log, temp folder, current job and page
 * counting, reading each value at access time.
 */
using Utils;
using Utils.Scripting;

namespace TaskLauncher
{
	public class TPScriptRunData : ScriptRunDataBase
	{
		readonly TLCore tlc = TLCore.Instance;

		public TPScriptRunData(object contextData)
			: base(contextData)
		{
		}

		public ConsoleBase Con => tlc.con;
		public XmlLogger Log => tlc.log;
		public string TempFolderPath => tlc.tempFolderPath;
		public string CurrentJob => tlc.currentJob;

		/// <summary>
		/// Passes the path to TLCore's Fiwr object and returns its count unchanged.
		/// </summary>
		public int FastGetPagesCount(string filepath)
		{
			return tlc.Fiwr.FastGetPagesCount(filepath);
		}
	}
}
