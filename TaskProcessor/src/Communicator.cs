using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Root of the TaskLauncher clients: the settings sections they send with each request.
	/// </summary>
	public partial class Communicator
	{
		/// <summary> Settings sent with every request: [General], [Convert], [FileInfo], [Print], … </summary>
		protected IniFile settings = new IniFile();

		/// <summary> Writes all settings of this client into ini. </summary>
		public virtual void SaveSettings(IniFile ini)
		{
			ini.Add(this.settings, true);
		}

		protected static void CopySection(IniFile from, string fromSection, IniFile to, string toSection)
		{
			if (from == null || !from.SectionExists(fromSection))
				return;
			foreach (var key in from.EnumNames(fromSection))
				to.CopyEntryFrom(from, fromSection, key, toSection, key);
		}
	}
}
