/*
 * Ties a plugin action (HFA) to the settings of one rule cell, with lazily filled descriptions,
 * copying, conversion from an older name-and-bytes format, and load/save into a map of entries
 * keyed "A(row,col)/...". It also holds a lock-guarded custom data dictionary that RunData can
 * carry. Further types hold INI persistence for temp log records, a rule's working status and its
 * pause reason.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Windows;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Utils;
using Utils.Localization;

namespace HotFolders
{
	public class RuleAction
	{
		private string _fullDescription;
		private string _detailsDescription;
		private string _mediumDescription;

		public HFAction HFA { get; set; }

		public string FullDescription { get { FillDescr(); return _fullDescription; } set { _fullDescription = value; } }

		public string DetailsDescription { get { FillDescr(); return _detailsDescription; } set { _detailsDescription = value; } }

		public string MediumDescription { get { FillDescr(); return _mediumDescription; } }

		/// <summary>
		/// All three descriptions come from one GetSettings call, whose list holds the full,
		/// details and medium text at indexes 0, 1 and 2. A null details description means they are
		/// not filled yet, so setting DetailsDescription to null forces a refresh on the next read.
		/// </summary>
		private void FillDescr()
		{
			if (_detailsDescription == null)
			{
				this.HFA.GetSettings(this.Settings, out List<string> ds);
				_fullDescription = ds[0];
				_detailsDescription = ds[1];
				_mediumDescription = ds[2];
			}
		}

		public bool CanBeLastActionInChain() => this.HFA.CanBeLastActionInChain(this.Settings);

		public ActionSettings Settings { get; set; }

		/// <summary>
		/// The clone shares HFA but deep-copies Settings. All three descriptions are carried over.
		/// </summary>
		public RuleAction Clone()
		{
			RuleAction newRuleAction = new RuleAction();
			newRuleAction.Assign(this);
			return newRuleAction; //!!!HFA are references to the single-copy instances in Core
		}

		public void Assign(RuleAction rhs)
		{
			this.HFA = rhs.HFA;
			this._fullDescription = rhs._fullDescription;
			this._detailsDescription = rhs._detailsDescription;
			this._mediumDescription = rhs._mediumDescription;
			// Goes through ActionSettings.Clone, so the embedded files map is new but its values
			// are shared; a null Settings stays null.
			this.Settings = rhs.Settings?.Clone();
		}

		/// <summary>
		/// Two legacy names are renamed before a case-insensitive lookup in hf.Actions. GetSettings
		/// then runs on fresh settings, and ConvertOldSettings overlays the old bytes. Returns null
		/// when no action matches or the conversion fails.
		/// </summary>
		public static RuleAction FromOldFormat(Core hf, string name, int major, int minor, byte[] oldSettings)
		{
			if (name == "filenameFilter")
			{
				name = "filterByFilename";
			}
			else if (name == "filterByPaperSize")
			{
				name = "filterByPageSize";
			}

			var HFA = hf.Actions.Find(a => a.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
			if (HFA != null)
			{
				var ruleAction = new RuleAction { HFA = HFA, Settings = new ActionSettings { ss = hf.ss } };

				// ds is not used afterwards, and this RuleAction's descriptions stay unfilled
				// until first read.
				ruleAction.HFA.GetSettings(ruleAction.Settings, out List<string> ds); // Get default settings.

				if (!ruleAction.HFA.ConvertOldSettings(oldSettings, major, minor, ruleAction.Settings))
				{
					return null; // Not supported or error.
				}
				return ruleAction;
			}

			return null;
		}

		public CustomDataSync customDataSync = new CustomDataSync();

		public class CustomDataSync
		{
			private Dictionary<string, object> customData;

			/// <summary>
			/// Creates the dictionary on first use and runs AccessFunc while holding the lock. The
			/// callback should therefore do all its work on the dictionary inside the call rather
			/// than keep it for later use outside the lock.
			/// </summary>
			public RC GetAccess(Func<Dictionary<string, object>, RC> AccessFunc)
			{
				lock (customDataLock)
				{
					if (customData == null)
						customData = new Dictionary<
						/*!!!JSON returns Dictionary<string, Object>: "Object content may be Dictionary<string, Object> or Array<Object> or just value."*/string, object>();

					return AccessFunc.Invoke(customData);
				}
			}

			private readonly object customDataLock = new object();
		}

		/// <summary>
		/// The cell at zero-based column x and row y lives under a one-based prefix; for example, x
		/// 0 and y 1 give "A(2,1)". If either Action.ini or Settings.ini is missing, null is
		/// returned with errorDetails left null. A corrupt Action.ini or an unknown action name
		/// returns null with errorDetails set.
		/// </summary>
		internal static RuleAction LoadFrom(Core hf, Dictionary<string, byte[]> entries, int x, int y, out string errorDetails)
		{
			errorDetails = null;
			string prefix = string.Format("A({0},{1})", y + 1, x + 1);
			if (!entries.TryGetValue(prefix + @"/Action.ini", out byte[] actionBytes) || !entries.TryGetValue(prefix + @"/Settings.ini", out byte[] settingsBytes))
			{
				return null;
			}

			var ini = IniFile.FromString(actionBytes.FromUtf8ToUnicodeString());
			if (ini == null)
			{
				errorDetails = string.Format(T._("Action \"{0}\": data corrupted."), prefix);
				return null;
			}
			string name = ini.GetString("Action", "Name");

			// Unlike FromOldFormat, this name match is case-sensitive.
			var HFA = hf.Actions.Find(a => a.Name == name);
			if (HFA == null)
			{
				errorDetails = string.Format(T._("Action \"{0}\": plugin for \"{1}\" load failed."), prefix, name);
				return null;
			}

			Dictionary<string, object> embeddedFiles = null;
			int namePrefixLen = prefix.Length + 2; // "A(1,1)" + '/'
			// Any other key under the prefix is read as an embedded file. It is stored under its
			// name after "A(r,c)/" and decoded from UTF-8 as text.
			foreach (var key in entries.Keys.Where(key => (key.Length >= namePrefixLen) && key.StartsWith(prefix)))
			{
				// ASSERT: Assets are in format "A(1,2)/filename.xyz"
				if (key.Contains(@"/Action.ini") || key.Contains(@"/Settings.ini"))
				{
					continue;
				}

				string name2 = key.Substring(prefix.Length + 1);   // filename.xyz
				var bf = entries[key];
				string s = bf.FromUtf8ToUnicodeString();
				if (embeddedFiles == null)
				{
					embeddedFiles = new Dictionary<string, object>();
				}
				embeddedFiles[name2] = s;
			}

			return new RuleAction { HFA = HFA, Settings = new ActionSettings { settings = settingsBytes.FromUtf8ToUnicodeString(), embeddedFiles = embeddedFiles, ss = hf.ss } };
		}

		/// <summary>
		/// Mirror of LoadFrom. Action.ini holds the action name, Settings.ini holds the settings
		/// text (empty when absent), and each embedded file goes under the same prefix. String
		/// values are stored as UTF-8 bytes and other values as they are, while LoadFrom later
		/// decodes every embedded entry as UTF-8 text.
		/// </summary>
		internal void SaveTo(Dictionary<string, object> entries, int x, int y)
		{
			IniFile ini = new IniFile();
			ini.SetString("Action", "Name", HFA.Name);

			string prefix = string.Format("A({0},{1})", y + 1, x + 1);

			entries[prefix + @"/Action.ini"] = ini.ToString();
			if (Settings == null)
			{
				entries[prefix + @"/Settings.ini"] = "";
			}
			else
			{
				entries[prefix + @"/Settings.ini"] = Settings.settings ?? "";
				if (!Settings.embeddedFiles.IsNullOrEmpty())
				{
					foreach (var pair in Settings.embeddedFiles)
					{
						if (pair.Value is string s)
						{
							entries[prefix + "/" + pair.Key] = s.ToUtf8ByteArray(); // Always as UTF8!!!
						}
						else
						{
							entries[prefix + "/" + pair.Key] = pair.Value;
						}
					}
				}
			}
		}
	} // class RuleAction

	public static class TempLogRecord
	{
		private const string sn_TLR = "TLR";
		private const string en_Pos = "Pos";
		private const string en_Size = "Size";
		private const string en_FileTime = "FileTime";

		public static void Write(IniFile ini, XmlLogger.Rec rec)
		{
			// Only position, size and file time are kept in the TLR section; the fourth value is
			// discarded.
			rec.Write(out long pos, out long size, out long fileTime, out long _);

			ini.SetLong(sn_TLR, en_Pos, pos);
			ini.SetLong(sn_TLR, en_Size, size);
			ini.SetLong(sn_TLR, en_FileTime, fileTime);
		}

		public static void TryOverwriteWithSpaces(IniFile ini, XmlLogger log)
		{
			long pos = ini.GetLong(sn_TLR, en_Pos);
			long size = ini.GetLong(sn_TLR, en_Size);
			long fileTime = ini.GetLong(sn_TLR, en_FileTime);

			XmlLogger.Rec.TryOverwriteWithSpaces(log, pos, size, fileTime);
		}
	}

	public class RuleWorkingStatus
	{
		public uint id;

		public uint _documentUid; // Current tool Document UID (0 if no active Document).
		public volatile uint _runningIdx; // Current running Action (1.._countRulesActiv if have Document) or finished all actions (_countRulesActiv+1 if have Document).  Synchronized with nUID through lock{}...

		public DateTime? lastCheckHotFolderTime = null;

		public void Save(IniFile ini, string section)
		{
			ini.SetUInt(section, "v__documentUid", _documentUid);
			ini.SetUInt(section, "v__runningIdx", _runningIdx);

			// A null check time is saved as the current time, so a record saved and then loaded
			// always carries a time.
			ini.SetLong(section, "v_lastCheckHotFolderTime", lastCheckHotFolderTime == null ? DateTime.Now.ToBinary() : lastCheckHotFolderTime.Value.ToBinary());
		}

		public void Load(IniFile ini, string section)
		{
			// The id is parsed as hex from the rest of the section name after TrimStart, so a
			// remaining "1A" gives 26; if parsing fails, TryParse leaves id at 0.
			uint.TryParse(section.TrimStart("Rule_", true, StringComparison.OrdinalIgnoreCase), NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out id);
			// The current field values serve as defaults for missing keys.
			_documentUid = ini.GetUInt(section, "v__documentUid", _documentUid);
			_runningIdx = ini.GetUInt(section, "v__runningIdx", _runningIdx);

			lastCheckHotFolderTime = DateTime.FromBinary(ini.GetLong(section, "v_lastCheckHotFolderTime", lastCheckHotFolderTime == null ? DateTime.Now.ToBinary() : lastCheckHotFolderTime.Value.ToBinary()));
		}
	} // class RuleWorkingStatus

	public class PauseRuleReason
	{
		/// <summary>
		/// None is -1, which keeps it apart from the three real reasons at 0, 1 and 2; Load uses it
		/// as the default when errorType is missing.
		/// </summary>
		public enum ErrorType { ReadHotFolder, DocumentProcessing, InvalidFolders, None = -1 }

		public ErrorType errorType;
		public DateTime  errorTime;
		public string    errorDetails;

		public bool IsEmpty()
		{
			return errorType == ErrorType.None;
		}

		public void Clear()
		{
			errorType = ErrorType.None; errorTime = DateTime.MinValue; errorDetails = null;
		}

		public void Set(ErrorType errorType, string errorDetails)
		{
			this.errorType = errorType; this.errorTime = DateTime.Now; this.errorDetails = errorDetails;
		}

		public void Assign(PauseRuleReason rhs)
		{
			errorType = rhs.errorType; errorTime = rhs.errorTime; errorDetails = rhs.errorDetails;
		}

		public void Load(IniFile ini, string section)
		{
			errorType = (ErrorType) ini.GetInt(section, "errorType", (int) ErrorType.None);
			errorTime = ini.GetDateTime(section, "errorTime", DateTime.MinValue) ?? DateTime.MinValue;
			errorDetails = ini.GetString(section, "errorDetails", "");
		}

		public void Save(IniFile ini, string section)
		{
			ini.SetInt(section, "errorType", (int) errorType);
			ini.SetDateTime(section, "errorTime", errorTime);
			ini.SetString(section, "errorDetails", errorDetails);
		}
	}
}
