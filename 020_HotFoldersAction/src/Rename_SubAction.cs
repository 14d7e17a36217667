/*
 * Renames a document in place by expanding a name template and an extension template into a new
 * file name within the same folder. The nested Data class parses and writes the settings as INI
 * text, and both the dialog path and Run rebuild it from the stored settings. Run gives a macro
 * expander extra handlers for subfolder, document-number, EXIF and email macros. A task-processor
 * converter is created only when a macro first needs file metadata or a page count, and it is
 * cleaned up whenever Run exits. ConvertOldSettings moves the old single name template into the
 * current format.
 */
using Utils;
using TaskProcessor.Communicator;
using System;
using System.Collections.Generic;
using System.Windows.Documents;
using FM = HotFolders.FMCompatibility;
using static Utils.BaseExtensions;
using Utils.Localization;
using static Utils.StringExtensions;
using static Utils.LongPath;
using static Utils.FSExtensions;
using static Utils.FilesInfo;
using static Utils.RCExtensions;
using System.Windows;
using static Utils.OsError;


namespace HotFolders.Action
{
	public class Rename_SubAction : PluginAction_Base
	{
		/// <summary>
		/// Holds the parsed settings. FromActionSettings and ToActionSettings round-trip them
		/// through the "Settings" and "Dialog" INI sections.
		/// </summary>
		public class Data : PluginAction_SettingsHelper
		{
			public const string defNameTemplate = "{*SrcFileName}";
			public const string en_DocNameTemplate = "DocNameTemplate";
			public const string defExtTemplate = "{*SrcFileExt}";
			public const string en_DocExtTemplate = "DocExtTemplate";

			public const string en_RexpDelimiterString = "RexpDelimiterString";

			internal string docNameTemplate;
			internal string docExtTemplate;
			internal string rexpDelimiterString;

			internal Data(ActionSettings settings)
			{
				FromActionSettings(settings);
			}

			public override string Description()
			{
				// The extension is shown only when it is not the default. For example, a name
				// template of "Inv" shows "Inv" with the default extension, and "Inv.pdf" with the
				// extension "pdf".
				if (docExtTemplate == defExtTemplate)
					return string.Format(T.@_("Rename to \"{0}\""), docNameTemplate);

				return string.Format(T.@_("Rename to \"{0}\""), docNameTemplate + "." + docExtTemplate);
			}

			public override void FromActionSettings(ActionSettings settings)
			{
				IniFile ini;
				// If the text does not parse, an empty IniFile is used, so every key falls back to
				// its default: the file-name and file-extension macros, and an empty delimiter.
				ini = IniFile.FromString(settings.settings) ?? new IniFile();
				docNameTemplate = ini.GetString("Settings", en_DocNameTemplate, defNameTemplate);
				docExtTemplate = ini.GetString("Settings", en_DocExtTemplate, defExtTemplate);

				rexpDelimiterString = ini.GetString("Settings", en_RexpDelimiterString, "");

				// Width and height share the single "Size" key, at positions 0 and 1.
				dialogWidth = (double)ini.GetFloat("Dialog", "Size", -1, 0);
				dialogHeight = (double)ini.GetFloat("Dialog", "Size", -1, 1);
			}

			public override void ToActionSettings(ActionSettings val)
			{
				IniFile ini;
				// A fresh IniFile is built, so the stored text keeps only the keys written here.
				ini = new IniFile();
				ini.SetString("Settings", en_DocNameTemplate, docNameTemplate);
				ini.SetString("Settings", en_DocExtTemplate, docExtTemplate);
				ini.SetString("Settings", en_RexpDelimiterString, rexpDelimiterString);

				ini.SetFloat("Dialog", "Size", (decimal)dialogWidth, 0);
				ini.SetFloat("Dialog", "Size", (decimal)dialogHeight, 1);

				val.settings = ini.ToString();
			}

		}

		ResourceDictionary resources;
		public override string Name { get { return ""; } }
		public override string Description { get { return ""; } }
		public override string MenuGroup { get { return ""; } }
		/// <summary>
		/// Yields null when the resource dictionary lacks the image.
		/// </summary>
		public override object Image { get { return resources.Contains("Rename_img") ? resources["Rename_img"] : null; } }

		public Rename_SubAction(ResourceDictionary resources)
		{
			this.resources = resources;
		}

		public override void GetSettings(ActionSettings settings, out List<string> descriptions)
		{
			var data = new Data(settings);
			// The descriptions are in the order full, short, medium.
			descriptions = new List<string>(3) { data.FullDescription(), data.Description(), data.MediumDescription() };

			settings.canBeLastActionInChain = data.CanBeLastActionInChain();
			// Writing back stores the defaults filled in by parsing.
			data.ToActionSettings(settings);
		}


		public override bool EditSettings(EditSettingsData esdata)
		{
			var data = new Data(esdata.settings);
			EditSettings_Rename_Dialog ses = new EditSettings_Rename_Dialog(this, data, esdata) { Owner = esdata.windowOwner as Window };


			// In debug mode the dialog is handed back without being shown.
			if (esdata.getDialogWindowForDebug)
			{
				esdata.dlgWindow = ses;
				return true;
			}

			if (ses.ShowDialog() == true)
			{
				esdata.descriptionString = data.Description();
				esdata.settings.variant = esdata.variant;
				var settingsBefore = esdata.settings.settings;
				data.ToActionSettings(esdata.settings);

				// The description and variant are updated on any accepted dialog, but true is
				// returned only if the serialized settings text changed.
				return settingsBefore != esdata.settings.settings;
			}
			return false;
		}


		/// <summary>
		/// Заменяет двоеточия dash-ми, а также заменяет на _ все символы, запрещённые в именах файлов
		/// </summary>
		internal static string EscapeForbiddenChars(string str)
		{
			// The colon is handled first so it becomes a dash rather than an underscore. For
			// example, "10:30 a/b?" becomes "10-30 a_b_".
			str = str.Replace(":", "-");
			foreach (char ch in new char[] { '*', '?', '\\', '/', '"', '<', '>', '|' })
			{
				str = str.Replace(ch, '_');
			}
			return str;
		}


		/// <summary>
		/// A converter used only to read metadata and the page count for the current file. Each
		/// read runs at most once per instance.
		/// </summary>
		public class TP_GetMetadata : Converter
		{
			internal RunData rdata;
			internal Dictionary<string, string> metaData = null;

			bool pagesWasRead = false;
			bool metadataWasRead = false;

			internal TP_GetMetadata(SerializableSettings ss)
			{
				useABC = true;
				useOCR = false;
				Def_ResponseTimeout_minutes = ss.responseTimeout_minutes;
				Def_TaskProcessingTimeout_minutes = ss.taskProcessingTimeout_minutes;
				responseTimeout = TimeSpan.FromMinutes((double)ss.responseTimeout_minutes);
				taskProcessingTimeout = TimeSpan.FromMinutes((double)ss.taskProcessingTimeout_minutes);
			}

			protected override bool IsCancelling()
			{
				// A missing IsTerminating delegate counts as not cancelling.
				return rdata.IsTerminating?.Invoke() ?? false;
			}

			protected override void OnWaitForTL()
			{
				Win32.AppProcessMessages();
			}

			protected override void OnAbnormalExit(RC rc, string reason)
			{
				rdata.log.Error("TaskLauncher was closed due to unrecoverable error\n" + reason);
			}

			internal RC GetMetadataInfo(string filepath)
			{
				// The flag is set before the read, so a failed read is not retried. Later calls
				// return Ok with metaData left null.
				if (metadataWasRead) return RC.Ok;
				metadataWasRead = true;

				FileType ft;
				// Files of unknown type yield Ok with no metadata, so the metadata macros expand
				// to "".
				if (!TryGetFileType(filepath, out ft))
					return RC.Ok;

				// The leading false only lets each condition sit on its own line.
				// images hold the EXIF of the Exif_ macros (a PDF has none)
				bool isImage = false
					|| ft == FileType.ft_JFIF
					|| ft == FileType.ft_TIFF
					|| ft == FileType.ft_PNG
					;

				bool isMime = false
					|| ft == FileType._EML
					|| ft == FileType._TNEF
					;

				bool isEmail = isImage || isMime;

				// Types other than JFIF, TIFF, PNG, EML and TNEF are skipped the same way.
				if (!isImage && !isEmail)
					return RC.Ok;

				Dictionary<string, string> md;
				RC rc;
				List<string> badMD;
				// Images are read with the "Exif" metadata kind, EML and TNEF files with the
				// "MSG" kind.
				rc = GetFileMetadata(filepath, out badMD, isImage ? "Exif" : "MSG", out md);
				// On failure metaData stays null and the error code is returned. GetTPM then
				// yields "".
				if (rc == RC.Ok)
				{
					metaData = md;
				}
				else
				{
					rdata.log.Error("Get metadata error: \"" + rc.GetDescription() + "\"\n");
				}

				return rc;
			}

			internal RC TryGetPages(ref int pages)
			{
				// A repeat call leaves the caller's page count unchanged.
				if (pagesWasRead) return RC.Ok;
				pagesWasRead = true;

				RC rc = GetPagesCount(rdata.filepath, null, out pages, true, false, srcPwd);
				if (rc == RC.Ok)
				{
					rdata.log.Info($"Macro \"SrcFilePages\": {pages}");
				}
				else
				{
					rdata.log.Error("GetPagesCount() failed: " + rc.GetDescription());
				}
				return rc;
			}
		}


		public override RC Run(RunData rdata)
		{
			var ts = new Data(rdata.jobSettings);

			string srcFileName = GetFileName(rdata.filepath);

			rdata.log.Info($"Action: {Name}; Document=\"{srcFileName}\", NameTemplate=\"{ts.docNameTemplate}.{ts.docExtTemplate}\"");
			// An empty name template stops the action before any converter is created.
			if (ts.docNameTemplate.IsNullOrEmpty())
			{
				rdata.log.Info("NameTemplate is empty or invalid");
				return RC.RenameActionNoName;
			}

			TP_GetMetadata tpm = null;
			// If an exception is thrown inside the try block, it is swallowed and this code is
			// returned.
			RC rc = RC.RenameErrorUnknownReason;

			try
			{
				var mw = new MacrosWrapper()
				{
					srcFilepath = rdata.srcDocPath,
					rexpDelimiterString = ts.rexpDelimiterString,
					AdditionalMacroshandler = (macro, parameters) =>
					{
						// Leading asterisks are dropped and the name is lowercased, so
						// "*SrcFileSubfolder" matches the case below.
						var macroName = macro.TrimStart('*').ToLowerInvariant();
						switch (macroName)
						{
							case "srcfilesubfolder":
								// The parameter is a 1-based index into the subfolder's sub-paths.
								// For example, "2" selects array[1]. "0", non-numeric or
								// out-of-range values yield "".
								if (!rdata.subfolder.IsNullOrEmpty() && !parameters[0].IsNullOrEmpty())
								{
									int sfn;
									if (int.TryParse(parameters[0], out sfn))
									{
										var array = rdata.subfolder.GetAllSubPaths();

										if (--sfn is int i && i >= 0 && i < array.Length)
											return array[i];
									}
								}

								return "";
							case "docuid":
								// The stored uid is shown plus one. With uid 4: no parameter gives
								// "5", "Doc{0:D3}" gives "Doc005", and "000" gives "005".
								var num = rdata.docUid + 1;
								return parameters[0].IsNullOrEmpty() ? num.ToString() : (parameters[0].Contains("{0") ? string.Format(parameters[0], num) : num.ToString(parameters[0]));
							default:
								// This test uses the raw macro name, not the lowercased one. Only
								// the seven listed tags are looked up, by their name without the
								// "Exif_" prefix; all others yield "".
								if (macro.StartsWith("Exif_"))
								{
									switch (macro.Substring(5))
									{
										case "ImageDescription":
										case "Make":
										case "Model":
										case "Software":
										case "DateTimeOriginal":
										case "GPSLatitude":
										case "GPSLongitude":
											return GetTPM(macro.Substring(5));
										default:
											break;
									}
								}
								break;
						}


						return "";
					}
				};

				// Ensures the email metadata is loaded and copied into the expander only once, on
				// the first macro starting with "msg" in any case.
				var msgMetaDone = false;
				mw.OnCustomProcessMacro = (macro, param) =>
				{
					if (!msgMetaDone && macro.StartsWith("msg", StringComparison.InvariantCultureIgnoreCase))
					{
						// Called only to load the metadata; the returned string is discarded.
						GetTPM("");
						mw.FillEMailMacrosFromDict(tpm.metaData);
						msgMetaDone = true;
					}
					else if (macro == "SrcFilePages".ToLowerInvariant())
					{
						// Fills mw.srcFilePages before the expander uses it.
						GetTPMPages(mw);
					}
					return null;
				};

				String newFileName = EscapeForbiddenChars(mw.Expand(ts.docNameTemplate));
				// the extension's source is the file itself: a document converted earlier in the chain keeps its own ({*SrcFileExt} gave the original's)
				mw.srcFilepath = rdata.filepath;
				// The extension is always appended after a dot. An empty expanded name therefore
				// gives something like ".pdf", which the check below replaces with the original
				// name.
				newFileName += '.' + EscapeForbiddenChars(mw.Expand(ts.docExtTemplate));
				if (newFileName.IsNullOrEmpty() || newFileName.StartsWith("."))
				{
					rdata.log.Warning($"Incorrect filename=\"{newFileName}\". Original filename \"{srcFileName}\" restored");
					newFileName = srcFileName;
				}

				// The comparison ignores case, so a change that only alters letter case is not
				// applied and the action reports Ok.
				if (newFileName.Equals(srcFileName, StringComparison.InvariantCultureIgnoreCase))
				{
					rdata.log.Warning($"The resulting filename is equal to the original! \"{newFileName}\"");
					return RC.Ok;
				}

				// The new name stays in the source file's folder.
				String fullpath = Combine(GetDirectoryName(rdata.filepath), newFileName);

				if (RenameFile(rdata.filepath, fullpath, ExistingFileMode.AutoRename))
				{
					rdata.newFilepath = fullpath;
					rc = RC.Ok;
					rdata.log.Ok($"Rename ok: \"{rdata.filepath.ShortenPathInPF(rdata.ss)}\" -> \"{fullpath.ShortenPathInPF(rdata.ss)}\"");
					rdata.briefDescriptionOfTheWorkDone = $"\"{srcFileName}\" renamed to \"{GetFileName(fullpath)}\"";
				}
				else
				{
					rc = RC.RenameErrorCouldNotRename;
					string err = GetErrorMessage();
					rdata.log.Error($"Rename error: ({err})\n\"{rdata.filepath.ShortenPathInPF(rdata.ss)}\" -> \"{fullpath.ShortenPathInPF(rdata.ss)}\"");
				}
			}
			catch { }
			finally
			{
				// Runs on every exit, including the early Ok return and swallowed exceptions.
				tpm?.Cleanup();
			}

			return rc;


			// Returns "" when converter setup fails, the metadata read fails, or the key is
			// absent.
			string GetTPM(string key)
			{
				if (CreateTPM() && tpm.GetMetadataInfo(rdata.filepath) is RC rcmd && rcmd == RC.Ok)
					return tpm.metaData?.ContainsKey(key) == true ? tpm.metaData[key] : "";

				return "";
			}

			void GetTPMPages(MacrosWrapper mw)
			{
				if (CreateTPM())
					tpm.TryGetPages(ref mw.srcFilePages);
			}


			// Creates the converter on first use, so templates without metadata or page macros
			// never start it.
			bool CreateTPM()
			{
				if (tpm == null)
				{
					tpm = new TP_GetMetadata(rdata.ss)
					{
						rdata = rdata,
						responseTimeout = TimeSpan.FromMinutes((double)rdata.ss.responseTimeout_minutes),
						taskProcessingTimeout = TimeSpan.FromMinutes((double)rdata.ss.taskProcessingTimeout_minutes)
					};

					if (!tpm.Setup(rdata.tempFolder, Name, rdata.log, out string err))
					{
						rdata.log.Error(err.IsNullOrEmpty() ? "TaskProc init failed" : err);
						return false;
					}
				}
				return true;
			}
		}


		#region OldSettings

		public override bool ConvertOldSettings(string variant, byte[] oldSettings, int major, int minor, ActionSettings curSettings)
		{
			// Returns false when the old settings cannot be unboxed.
			if (!FM.TryUnbox(oldSettings, curSettings, out IniFile oldini, out IniFile newini))
				return false;

			// Основное
			string docName = FM.OldOutputFileTemplate2New(oldini.GetString("Settings", "DocNameTemplate", ""));
			// The extension is now a separate template, so a trailing ".{srcfileext}" in any case
			// is cut from the converted name template.
			if (docName.EndsWith(".{srcfileext}", StringComparison.InvariantCultureIgnoreCase))
			{
				docName = docName.TrimEnd(".{srcfileext}", false, StringComparison.InvariantCultureIgnoreCase);
			}

			newini.SetString("Settings", "DocNameTemplate", docName);


			curSettings.settings = newini.ToString();
			return true;
		}

		#endregion
	}
}
