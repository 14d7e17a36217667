using System;
using System.Collections.Generic;
using System.IO;

namespace Utils
{
	/// <summary>
	/// An INI settings file of an application: &lt;special folder&gt;\&lt;SubFolderName&gt;\&lt;FileName&gt;.&lt;FileExt&gt;.
	/// Derived classes set Fid, SubFolderName, FileName and FileExt, call Setup and read/write their values in DoLoad/DoSave.
	/// </summary>
	public class AppSettings : IniFile
	{
		/// <summary>The special folder the settings folder lives in.</summary>
		public Environment.SpecialFolder Fid { get; set; } = Environment.SpecialFolder.ApplicationData;
		public string SubFolderName { get; set; }
		public string FileName { get; set; }
		public string FileExt { get; set; } = "settings";

		protected XmlLogger log;

		/// <summary>"&lt;SubFolderName&gt;-": file name prefix of the extra settings files of one application.</summary>
		protected string fileNamePrefix => SubFolderName + "-";

		public AppSettings()
		{ }

		public AppSettings(Environment.SpecialFolder fid, string subFolderName, string fileName, string fileExt = "settings")
		{
			Fid = fid;
			SubFolderName = subFolderName;
			FileName = fileName;
			FileExt = fileExt;
		}

		/// <summary>Folder of the settings file.</summary>
		public string FolderPath
		{
			get
			{
				var root = Environment.GetFolderPath(Fid);
				return SubFolderName.IsNullOrEmpty() ? root : Path.Combine(root, SubFolderName);
			}
		}

		/// <summary>Full path of the settings file.</summary>
		public string FilePath => Path.Combine(FolderPath, FileExt.IsNullOrEmpty() ? FileName : FileName + "." + FileExt);

		/// <summary>Takes the logger and makes sure the settings folder exists; call after the names are set.</summary>
		public virtual void Setup(XmlLogger log = null)
		{
			this.log = log;
			try
			{
				Directory.CreateDirectory(FolderPath);
			}
			catch (Exception ex)
			{
				log?.Error($"Can't create settings folder \"{FolderPath}\": {ex.Message}");
			}
		}

		/// <summary>Clears, reads the file and calls DoLoad (also when reading failed, so defaults apply). Returns whether the file was read.</summary>
		public virtual bool Load()
		{
			Clear();
			bool readenOk = LoadFromFile(FilePath);
			DoLoad(readenOk);
			return readenOk;
		}

		/// <summary>Calls DoSave and writes the file.</summary>
		public virtual bool Save()
		{
			DoSave();
			return SaveToFile(FilePath);
		}

		protected virtual void DoLoad(bool readenOk)
		{ }

		protected virtual void DoSave()
		{ }

		/// <summary>Writes the list as entries prefix0, prefix1 ... of the section, replacing the old ones.</summary>
		public void SetStringEntriesList(List<string> list, string section, string prefix)
		{
			var old = GetStringEntriesList(section, prefix);
			for (int i = 0; old != null && i < old.Count; i++)
				RemoveEntry(section, prefix + i);
			for (int i = 0; list != null && i < list.Count; i++)
				SetString(section, prefix + i, list[i]);
		}

		/// <summary>Deletes all files and subfolders of the settings folder. True when it is empty (or absent) afterwards.</summary>
		public bool ClearFolder_Logged(XmlLogger log)
		{
			var folder = FolderPath;
			if (!Directory.Exists(folder))
				return true;
			bool ok = true;
			foreach (var f in Directory.GetFiles(folder))
			{
				try { File.Delete(f); }
				catch (Exception ex) { ok = false; log?.Error($"Can't delete \"{f}\": {ex.Message}"); }
			}
			foreach (var d in Directory.GetDirectories(folder))
			{
				try { Directory.Delete(d, true); }
				catch (Exception ex) { ok = false; log?.Error($"Can't delete \"{d}\": {ex.Message}"); }
			}
			return ok;
		}

		/// <summary>Install step: creates the settings folder and, if absent, the settings file.</summary>
		public RC OnInstall(ref string errorMessage)
		{
			try
			{
				Directory.CreateDirectory(FolderPath);
			}
			catch (Exception ex)
			{
				errorMessage = $"Can't create folder \"{FolderPath}\": {ex.Message}";
				return RC.CreateFolderFailed;
			}
			if (!File.Exists(FilePath) && !SaveToFile(FilePath))
			{
				errorMessage = $"Can't write file \"{FilePath}\"";
				return RC.CFG_CANT_WRITE_TO_FILE;
			}
			return RC.Success;
		}
	}
}
