using System;
using System.IO;

namespace Utils
{
	/// <summary>
	/// IniFile with the extras of the flat rule files (021): copying one section into another
	/// name and saving with flags.
	/// </summary>
	public class IniFileEx : IniFile
	{
		[Flags]
		public enum SaveFlags
		{
			None = 0,
			/// <summary>An existing file keeps its last write time.</summary>
			DontUpdateFileTime = 1,
			/// <summary>An existing file that already holds the same text is not written.</summary>
			TryLeaveSrcFileIntact = 2,
		}

		/// <summary>What AddSection does with entries the target section already has.</summary>
		public enum ExistingEntries
		{
			Overwrite,
			Leave,
		}

		/// <summary>A new IniFileEx with the file's content, or null if the file can't be read or parsed.</summary>
		public static new IniFileEx FromFile(string filepath)
		{
			var ini = new IniFileEx();
			return ini.LoadFromFile(filepath) ? ini : null;
		}

		/// <summary>A new IniFileEx with the text's content, or null (see IniFile.FromString).</summary>
		public static new IniFileEx FromString(string text)
		{
			var ini = new IniFileEx();
			return ini.LoadFromString(text) ? ini : null;
		}

		/// <summary>Adds the content of an IniFile, replacing entries of the same name.</summary>
		public void FromIniFile(IniFile from) => Add(from, true);

		/// <summary>Copies the entries of from's fromSection into toSection of this file.</summary>
		public void AddSection(IniFile from, string fromSection, string toSection, ExistingEntries existing)
		{
			var keys = from.EnumNames(fromSection);
			if (keys == null)
				return;
			foreach (var key in keys)
				if (existing == ExistingEntries.Overwrite || !EntryExists(toSection, key))
					CopyEntryFrom(from, fromSection, key, toSection, key);
		}

		/// <summary>SaveToFile with SaveFlags; false with saveErrorDetails on failure.</summary>
		public bool SaveToFile(string filepath, SaveFlags flags)
		{
			saveErrorDetails = null;
			try
			{
				bool exists = File.Exists(filepath);
				if (exists && (flags & SaveFlags.TryLeaveSrcFileIntact) != 0 && File.ReadAllText(filepath) == ToString())
					return true;
				DateTime lastWrite = exists ? File.GetLastWriteTime(filepath) : default;
				if (!SaveToFile(filepath))
					return false;
				if (exists && (flags & SaveFlags.DontUpdateFileTime) != 0)
					File.SetLastWriteTime(filepath, lastWrite);
				return true;
			}
			catch (Exception ex)
			{
				saveErrorDetails = ex.Message;
				return false;
			}
		}
	}
}
