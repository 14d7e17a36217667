using System;
using System.Collections.Generic;
using System.Linq;
using Utils;

namespace TaskProcessor.Communicator
{
	/// <summary>
	/// Client of TaskLauncher's document jobs: conversion (with edit operations), page and file information,
	/// extraction, FTP and mailbox sources.
	/// </summary>
	public partial class Converter : TaskInvoker
	{
		public const string IniSection_Convert = "Convert";
		public const string IniSection_FileInfo = "FileInfo";
		public const string IniSection_Additional = "Additional";
		public const string IniSection_OutFormat = "OutFormat";
		public const string IniEntry_OutFormat = "OutFormat";
		public const string IniEntry_OriginalFilepath = "OriginalFilepath";
		public const string IniName_Size = "Size";

		public Pdf_SaveSettings S_Pdf = new Pdf_SaveSettings();
		public Tiff_SaveSettings S_Tiff = new Tiff_SaveSettings();
		public Jpeg_SaveSettings S_Jpeg = new Jpeg_SaveSettings();
		public Png_SaveSettings S_Png = new Png_SaveSettings();
		public Text_SaveSettings S_Text = new Text_SaveSettings();
		public Xps_SaveSettings S_Xps = new Xps_SaveSettings();

		/// <summary> Pages the jobs work on ("all", "1-3,5" …). </summary>
		public string pageRange = "all";
		/// <summary> Password of the files made. </summary>
		public string dstPwd;
		public ExistingFileMode existingFileActions = ExistingFileMode.Default;
		public bool restoreSubfolders;
		/// <summary> Helpers the engine must not use. </summary>
		public List<HelperId> disabledHelpers = new List<HelperId>();
		/// <summary> OCR languages the engine offers. </summary>
		public List<OCRLanguage> supportedLangs = Enum.GetValues(typeof(OCRLanguage)).Cast<OCRLanguage>().ToList();
		public FilesInfo fileInfo = new FilesInfo();
		/// <summary> Edit operations sent with conversions: sections EditOper_&lt;n&gt;_&lt;ProcId&gt;. </summary>
		public IniFile EditOperSettings = new IniFile();

		/// <summary> Text of the demo watermark put on every page made (free or unactivated version); null: none. </summary>
		public string DemoVersionText;
		public string DemoVersionLink;
		public string DemoVersionText_DefPageRange = "all";

		IEnumerable<FormatSaveSettings> Formats => new FormatSaveSettings[] { S_Pdf, S_Tiff, S_Jpeg, S_Png, S_Text, S_Xps };

		/// <summary> The demo watermark of DemoVersionText. </summary>
		public virtual Tp_TextWatermark CreateDemoVersionTextWatermark()
		{
			return new Tp_TextWatermark
			{
				enabled = true,
				pageRange = DemoVersionText_DefPageRange,
				template = DemoVersionText,
				url = DemoVersionLink ?? "",
			};
		}

		#region settings
		protected override void ReadGeneral(IniFile ini, string section) => this.pageRange = ini.GetString(section, "PageRange", this.pageRange);
		protected override void WriteGeneral(IniFile ini, string section) => ini.SetString(section, "PageRange", this.pageRange);

		/// <summary> [Convert]: existing file mode, restore subfolders, password of the made files … </summary>
		public void LoadConvertSetting(IniFile ini, string section)
		{
			this.settings.RemoveSection(IniSection_Convert);
			CopySection(ini, section, this.settings, IniSection_Convert);
			this.existingFileActions = (ExistingFileMode)ini.GetInt(section, "ExistingFileActions", (int)this.existingFileActions);
			this.restoreSubfolders = ini.GetBool(section, "RestoreSubfolders", this.restoreSubfolders);
			this.dstPwd = ini.GetEncryptedString(section, "DstPwd", this.dstPwd);
		}

		public void SaveConvertSetting(IniFile ini, string section)
		{
			CopySection(this.settings, IniSection_Convert, ini, section);
			ini.SetInt(section, "ExistingFileActions", (int)this.existingFileActions);
			ini.SetBool(section, "RestoreSubfolders", this.restoreSubfolders);
			if (this.dstPwd != null)
				ini.SetEncryptedString(section, "DstPwd", this.dstPwd);
		}

		/// <summary> [FileInfo]: how file types and page colours are told apart. </summary>
		public void LoadFileInfoSetting(IniFile ini, string section, FilesInfo fileInfo)
		{
			this.settings.RemoveSection(IniSection_FileInfo);
			CopySection(ini, section, this.settings, IniSection_FileInfo);
			if (fileInfo != null)
				this.fileInfo = fileInfo;
		}

		public void SaveFileInfoSetting(IniFile ini, string section) => CopySection(this.settings, IniSection_FileInfo, ini, section);

		/// <summary> [Additional] and the output format sections [OutFormat_&lt;Name&gt;]. </summary>
		public void LoadAdditionalSettings(IniFile ini)
		{
			this.settings.RemoveSection(IniSection_Additional);
			CopySection(ini, IniSection_Additional, this.settings, IniSection_Additional);
			foreach (var f in Formats)
			{
				var sn = IniSection_OutFormat + "_" + f.Name;
				if (ini.SectionExists(sn))
					f.Get(ini, sn);
			}
		}

		public override void SaveSettings(IniFile ini)
		{
			base.SaveSettings(ini);
			SaveConvertSetting(ini, IniSection_Convert);
			SaveAdditionalSettings(ini);
			SaveFileInfoSetting(ini, IniSection_FileInfo);
		}

		public void SaveAdditionalSettings(IniFile ini)
		{
			CopySection(this.settings, IniSection_Additional, ini, IniSection_Additional);
			foreach (var f in Formats)
				f.Set(ini, IniSection_OutFormat + "_" + f.Name);
		}
		#endregion

		#region requests
		protected override IniFile NewRequest(string verb)
		{
			var ini = base.NewRequest(verb);
			ini.SetString(IniSection_General, "PageRange", this.pageRange);
			ini.SetInt(IniSection_Convert, "ExistingFileActions", (int)this.existingFileActions);
			if (!this.dstPwd.IsNullOrEmpty())
				ini.SetEncryptedString(IniSection_Convert, "DstPwd", this.dstPwd);
			if (!this.disabledHelpers.IsNullOrEmpty())
				ini.SetIntList(IniSection_General, "DisabledHelpers", this.disabledHelpers.Select(h => (int)h).ToList());
			return ini;
		}

		/// <summary> A conversion request: the file, output folder and format, format settings, edit operations and demo watermark. </summary>
		IniFile NewConvertRequest(FileSource fs, string outFolder, FileType dstf, IniFile additionalIni)
		{
			var ini = NewRequest(Tags.Verb.Convert);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, fs.filepath);
			if (!fs.originalFilepath.IsNullOrEmpty())
				ini.SetString(Tags.Ini.Query, IniEntry_OriginalFilepath, fs.originalFilepath);
			ini.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, outFolder);
			ini.SetFileType(Tags.Ini.Query, Tags.Ini.OutFormat, this.fileInfo, dstf);
			foreach (var f in Formats)
				f.Set(ini, IniSection_OutFormat + "_" + f.Name);
			if (this.EditOperSettings != null)
				ini.Add(this.EditOperSettings, true);
			if (!this.DemoVersionText.IsNullOrEmpty())
				this.CreateDemoVersionTextWatermark()?.Set(ini, EditOperationsHelper.MakeSectionName(666, ProcId.AddTextWatermark), "");
			if (additionalIni != null)
				ini.Add(additionalIni, true);
			return ini;
		}

		/// <summary>
		/// Converts the file into outFolder. result is TaskLauncher's answer: [Result] Retcode, F_0… (files made),
		/// ErrorDetails. additionalIni is merged over the request (per-file edit operations, [Query] keys).
		/// </summary>
		public RC ConvertFile(FileSource fs, string outFolder, FileType dstf, out IniFile result, IniFile additionalIni = null)
		{
			result = NewConvertRequest(fs, outFolder, dstf, additionalIni);
			return Execute(result);
		}

		/// <summary> As ConvertFile with the settings of cfg laid over this client's ones. </summary>
		public RC ConvertFileUsingExternalSettings(FileSource fs, string outFolder, FileType dstf, IniFile cfg, out IniFile result)
		{
			return ConvertFile(fs, outFolder, dstf, out result, cfg);
		}

		IniFile NewFileRequest(string verb, string filepath, IniFile additionalIni, string pageRange = null, List<string> srcPwd = null)
		{
			var ini = NewRequest(verb);
			ini.SetString(Tags.Ini.Query, Tags.Ini.Filepath, filepath);
			if (pageRange != null)
				ini.SetString(Tags.Ini.Query, "PageRange", pageRange);
			if (!srcPwd.IsNullOrEmpty())
				ini.SetEncryptedStringList(IniSection_General, "SrcPwd", srcPwd.Union(this.srcPwd ?? new List<string>()).ToList());
			if (additionalIni != null)
				ini.Add(additionalIni, true);
			return ini;
		}

		/// <summary> Type of a file as the engine finds it. </summary>
		public RC GetFileType(string filepath, FilesInfo fileInfo, out FileType fileType)
		{
			var ini = NewFileRequest(Tags.Verb.GetFileType, filepath, null);
			RC rc = Execute(ini);
			fileType = rc == RC.Success ? (FileType)ini.GetInt(Tags.Ini.Result, "FileType", (int)FileType.Unknown) : FileType.Unknown;
			return rc;
		}

		/// <summary> Number of pages. readFromCache: TaskLauncher may answer from its cache; setCache: it keeps the answer. </summary>
		public RC GetPagesCount(string filepath, IniFile additionalIni, out int pagesCount, bool readFromCache, bool setCache, List<string> srcPwd)
		{
			return RequestPagesCount(filepath, additionalIni, null, readFromCache, setCache, srcPwd, out pagesCount);
		}

		/// <summary> As GetPagesCount, counting the pages of pageRange (null: all); pagesCount is set on success only. </summary>
		public RC GetPagesCount(string filepath, string pageRange, ref int pagesCount, bool readFromCache, bool setCache, List<string> srcPwd)
		{
			RC rc = RequestPagesCount(filepath, null, pageRange, readFromCache, setCache, srcPwd, out int count);
			if (rc == RC.Success)
				pagesCount = count;
			return rc;
		}

		RC RequestPagesCount(string filepath, IniFile additionalIni, string pageRange, bool readFromCache, bool setCache, List<string> srcPwd, out int pagesCount)
		{
			var ini = NewFileRequest(Tags.Verb.GetPagesCount, filepath, additionalIni, pageRange, srcPwd);
			ini.SetBool(Tags.Ini.Query, "ReadFromCache", readFromCache);
			ini.SetBool(Tags.Ini.Query, "SetCache", setCache);
			RC rc = Execute(ini);
			pagesCount = rc == RC.Success ? ini.GetInt(Tags.Ini.Result, "PagesCount") : 0;
			return rc;
		}

		/// <summary> (page index, width, height) of the pages in pageRange, in unit. </summary>
		public RC GetPageSizes(string filepath, IniFile additionalIni, string pageRange, bool readFromCache, List<string> srcPwd,
			out List<Tuple<int, decimal, decimal>> pageSizes, out Measurement.Unit unit)
		{
			var ini = NewFileRequest(Tags.Verb.GetPageSizes, filepath, additionalIni, pageRange, srcPwd);
			ini.SetBool(Tags.Ini.Query, "ReadFromCache", readFromCache);
			RC rc = Execute(ini);
			pageSizes = new List<Tuple<int, decimal, decimal>>();
			unit = (Measurement.Unit)ini.GetInt(Tags.Ini.Result, "Unit", (int)Measurement.Unit.Point);
			if (rc == RC.Success)
			{
				int count = ini.GetInt(Tags.Ini.Result, "Pages");
				for (int i = 0; i < count; i++)
				{
					var key = $"P_{i}";
					pageSizes.Add(Tuple.Create(ini.GetInt(Tags.Ini.Result, key, i, 0), ini.GetFloat(Tags.Ini.Result, key, 0, 1), ini.GetFloat(Tags.Ini.Result, key, 0, 2)));
				}
			}
			return rc;
		}

		/// <summary> (page index, is colour) of the pages in pageRange. </summary>
		public RC GetColorInfoPageList(string filepath, IniFile additionalIni, string pageRange, List<string> srcPwd, out List<Tuple<int, bool>> list)
		{
			var ini = NewFileRequest(Tags.Verb.GetColorInfoPageList, filepath, additionalIni, pageRange, srcPwd);
			RC rc = Execute(ini);
			list = new List<Tuple<int, bool>>();
			if (rc == RC.Success)
			{
				int count = ini.GetInt(Tags.Ini.Result, "Pages");
				for (int i = 0; i < count; i++)
					list.Add(Tuple.Create(ini.GetInt(Tags.Ini.Result, $"P_{i}", 0, 0), ini.GetBool(Tags.Ini.Result, $"P_{i}", false, 1)));
			}
			return rc;
		}

		/// <summary> The page range of the pages that are not blank, and the number of pages. </summary>
		public RC GetNotEmptyPages(string filepath, IniFile additionalIni, string pageRange, out string notEmptyPages, out int pagesCount, List<string> srcPwd)
		{
			var ini = NewFileRequest(Tags.Verb.GetNotEmptyPages, filepath, additionalIni, pageRange, srcPwd);
			RC rc = Execute(ini);
			notEmptyPages = rc == RC.Success ? ini.GetString(Tags.Ini.Result, "PageRange", "") : null;
			pagesCount = ini.GetInt(Tags.Ini.Result, "PagesCount");
			return rc;
		}

		/// <summary>
		/// (page number, barcode texts) of the pages with barcodes of the given formats (null: all), and the
		/// number of pages.
		/// </summary>
		public RC GetPagesWithBarcodes(string filepath, IniFile additionalIni, string pageRange, List<int> barcodeFormats, List<string> srcPwd,
			out List<Tuple<int, List<string>>> pagesWithBarcodes, out int pagesCount)
		{
			var ini = NewFileRequest(Tags.Verb.GetPagesWithBarcodes, filepath, additionalIni, pageRange, srcPwd);
			if (!barcodeFormats.IsNullOrEmpty())
				ini.SetIntList(Tags.Ini.Query, "BarcodeFormats", barcodeFormats);
			RC rc = Execute(ini);
			pagesWithBarcodes = new List<Tuple<int, List<string>>>();
			pagesCount = ini.GetInt(Tags.Ini.Result, "PagesCount");
			if (rc == RC.Success)
			{
				int count = ini.GetInt(Tags.Ini.Result, "Pages");
				for (int i = 0; i < count; i++)
				{
					var sn = $"P_{i}";
					pagesWithBarcodes.Add(Tuple.Create(ini.GetInt(sn, "Page"), ini.GetStringList(sn, "Barcodes", new List<string>())));
				}
			}
			return rc;
		}

		/// <summary>
		/// Metadata of a file ("Exif", "MSG", "PDF"): names whose values could not be read, and name → value.
		/// expandBinaryToReadable: binary values come back as text.
		/// </summary>
		public RC GetFileMetadata(string filepath, out List<string> badNames, string kind, out Dictionary<string, string> metadata, bool expandBinaryToReadable = false)
		{
			badNames = null;
			metadata = null;
			var ini = NewFileRequest(Tags.Verb.GetFileMetadata, filepath, null);
			ini.SetString(Tags.Ini.Query, "MetadataType", kind);
			ini.SetBool(Tags.Ini.Query, "ExpandBinaryToReadable", expandBinaryToReadable);
			RC rc = Execute(ini);
			if (rc == RC.Success)
				ReadMetadata(ini, out badNames, out metadata);
			return rc;
		}

		/// <summary> Extracts the embedded files (attachments, archive content) into outFolder; their paths are added to extractedFiles. </summary>
		public RC ExtractFiles(string filepath, string outFolder, List<string> extractedFiles)
		{
			var ini = NewFileRequest(Tags.Verb.ExtractFiles, filepath, null);
			ini.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, outFolder);
			RC rc = Execute(ini);
			if (rc == RC.Success)
				extractedFiles.AddRange(GetResultFiles(ini));
			return rc;
		}

		/// <summary> Downloads the new files of an FTP/SFTP source into outFolder. </summary>
		public RC GetFtpFiles(Tp_FtpSettings ftp, string outFolder, out List<string> files)
		{
			var ini = NewRequest(Tags.Verb.GetFtpFiles);
			ftp.Set(ini, "Ftp");
			ini.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, outFolder);
			RC rc = Execute(ini);
			files = rc == RC.Success ? GetResultFiles(ini) : new List<string>();
			return rc;
		}

		/// <summary> Saves the messages of a mailbox into outFolder: (file path, message uid). </summary>
		public RC GetEMailMessages(Tp_IncomingEMailSettings mailbox, string outFolder, out List<Tuple<string, string>> files)
		{
			var ini = NewRequest(Tags.Verb.GetEMailMessages);
			mailbox.Set(ini, Tags.Ini.IncomingEMail, "");
			ini.SetString(Tags.Ini.Query, Tags.Ini.OutFolder, outFolder);
			RC rc = Execute(ini);
			files = new List<Tuple<string, string>>();
			if (rc == RC.Success)
				for (int i = 0; ini.EntryExists(Tags.Ini.Result, $"F_{i}"); i++)
					files.Add(Tuple.Create(ini.GetString(Tags.Ini.Result, $"F_{i}", null, 0), ini.GetString(Tags.Ini.Result, $"F_{i}", "", 1)));
			return rc;
		}

		/// <summary> Moves / marks as read / deletes the processed messages of a mailbox. </summary>
		public RC DoEMailMessagesAction(Tp_IncomingEMailSettings mailbox, List<Tp_EMailPostProcess> actions)
		{
			var ini = NewRequest(Tags.Verb.DoEMailMessagesAction);
			mailbox.Set(ini, Tags.Ini.IncomingEMail, "");
			int i = 0;
			foreach (var a in actions ?? new List<Tp_EMailPostProcess>())
				a.Set(ini, $"M_{i++}");
			ini.SetInt(Tags.Ini.Query, "Messages", i);
			return Execute(ini);
		}
		#endregion
	}
}
