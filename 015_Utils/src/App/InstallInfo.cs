using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Utils
{
	/// <summary>Edition of an installation (same numbers as the programs' FMEdition).</summary>
	public enum AppType
	{
		unknown = -1,
		Free = 0,
		Trial = 1,
		Desktop = 2,
		/// <summary>The commercial (desktop) licence.</summary>
		commercial = Desktop,
		Server = 3,
	}

	/// <summary>
	/// Whether settings or activation are kept once for the machine or per user. The free edition names
	/// the per-user modes SharedPerMachine/SharedPerServer; the values are shared, so an install info written
	/// by one edition reads the same in the other.
	/// </summary>
	public enum UserResourceShareMode : byte
	{
		/// <summary>One for all users.</summary>
		SingleData_NormalMode = 0,
		/// <summary>Separate for each user.</summary>
		SeparateData_NormalMode = 1,
		SharedPerMachine = SeparateData_NormalMode,
		/// <summary>Separate for each user on a Windows Server, one for all users elsewhere.</summary>
		SeparateData_SpecialServerMode = 2,
		SharedPerServer = SeparateData_SpecialServerMode,
		/// <summary>One for all users, server activation.</summary>
		SingleData_SpecialServerMode = 3,
	}

	/// <summary>The fixed installation record kept in the install info file.</summary>
	[StructLayout(LayoutKind.Sequential, Pack = 1)]
	public struct InstallInfoData
	{
		public AppType appType;
		public byte appVersionMajor;
		public byte appVersionMinor;
		public byte edition;
		public byte activationMode;
		public byte settingsMode;
		public short trialPeriodDays;
		/// <summary>DateTime.ToBinary of the installation time.</summary>
		public long installTime;
	}

	/// <summary>
	/// The install info file (&lt;program folder&gt;\&lt;subfolder&gt;\&lt;file name&gt;, an INI): the installer saves the
	/// InstallInfoData record (as a checksummed blob, [General] InstallInfo) and its own entries, the programs load it
	/// to learn edition, modes and the trial start.
	/// </summary>
	public abstract class InstallInfo
	{
		const string Section = "General", Entry = "InstallInfo";

		protected readonly string appName;
		readonly string subFolder;
		readonly string fileName;

		/// <summary>The file's INI content after LoadFromFile (empty before).</summary>
		protected internal IniFile loadedIni = new IniFile();

		public string Serial { get; set; }

		/// <summary>The running WPF Application (System.Windows.Application.Current), or null; looked up late so that no WPF is loaded without it.</summary>
		protected static object Current => Type.GetType("System.Windows.Application, PresentationFramework, Version=4.0.0.0, Culture=neutral, PublicKeyToken=31bf3856ad364e35")
			?.GetProperty("Current")?.GetValue(null);

		protected InstallInfo(string appName, string subFolder, string fileName)
		{
			this.appName = appName;
			this.subFolder = subFolder;
			this.fileName = fileName;
		}

		/// <summary>Full path of the install info file.</summary>
		public string GetPath() => Path.Combine(AppContext.BaseDirectory, subFolder ?? "", fileName);

		/// <summary>Fills the record and adds entries to the INI before it is saved.</summary>
		public virtual void OnSave_InstallInfoData(ref InstallInfoData iinfo, IniFile ini)
		{ }

		/// <summary>Writes the file: the record (installation time = now) and what OnSave_InstallInfoData adds.</summary>
		public RC SaveToFile()
		{
			var ini = new IniFile();
			var data = new InstallInfoData { appType = AppType.unknown, installTime = DateTime.Now.ToBinary() };
			OnSave_InstallInfoData(ref data, ini);
			ini.SetBlob(Section, Entry, ToBytes(data));
			try
			{
				Directory.CreateDirectory(Path.GetDirectoryName(GetPath()));
			}
			catch { return RC.CFG_CANT_WRITE_TO_FILE; }
			return ini.SaveToFile(GetPath()) ? RC.Success : RC.CFG_CANT_WRITE_TO_FILE;
		}

		/// <summary>Reads the file into loadedIni and the record. On failure header gets a one-line reason.</summary>
		public RC LoadFromFile(ref InstallInfoData iinfo, ref string header)
		{
			var path = GetPath();
			if (!File.Exists(path))
			{
				header = $"Installation info file \"{path}\" not found";
				return RC.FileNotFound;
			}
			var ini = new IniFile();
			if (!ini.LoadFromFile(path))
			{
				header = $"Can't read installation info file \"{path}\"";
				return RC.ReadFileFailed;
			}
			var bytes = ini.GetBlobRef(Section, Entry);
			if (bytes == null || bytes.Length != Marshal.SizeOf(typeof(InstallInfoData)))
			{
				header = $"Installation info file \"{path}\" is corrupted";
				return RC.eCorruptedFile;
			}
			iinfo = FromBytes(bytes);
			loadedIni = ini;
			return RC.Success;
		}

		/// <summary>The one-line reason of a failed load, as the commercial edition receives it (out var header).</summary>
		public struct LoadError
		{
			readonly string text;
			LoadError(string text) { this.text = text; }
			public static implicit operator LoadError(string text) => new LoadError(text);
			public bool IsNullOrEmpty() => string.IsNullOrEmpty(text);
			public override string ToString() => text ?? "";
		}

		/// <summary>LoadFromFile with out arguments (as the commercial edition calls it).</summary>
		public RC LoadFromFile(out InstallInfoData iinfo, out LoadError header)
		{
			iinfo = new InstallInfoData();
			string h = null;
			var rc = LoadFromFile(ref iinfo, ref h);
			header = h;
			return rc;
		}

		static byte[] ToBytes(InstallInfoData data)
		{
			var bytes = new byte[Marshal.SizeOf(typeof(InstallInfoData))];
			var h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try { Marshal.StructureToPtr(data, h.AddrOfPinnedObject(), false); }
			finally { h.Free(); }
			return bytes;
		}

		static InstallInfoData FromBytes(byte[] bytes)
		{
			var h = GCHandle.Alloc(bytes, GCHandleType.Pinned);
			try { return (InstallInfoData)Marshal.PtrToStructure(h.AddrOfPinnedObject(), typeof(InstallInfoData)); }
			finally { h.Free(); }
		}
	}
}
