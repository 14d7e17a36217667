/*
 * Extracts a file's content into an output folder for an ExtractFiles request. ExtractFiles checks
 * the output folder and the file type and builds the shared extraction parameters. Archives then
 * go to ExtractArchive, which runs the engine's SharpCompress helper, and all other files go to
 * ExtractAttachments. On success the extracted paths are debug-printed and written to [Result]
 * through SetResultFiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using CaldaZa;
using TaskProcessor.Communicator;
using Utils;

namespace TaskLauncher
{
	internal partial class TLCore
	{
		/// <summary>
		/// ExtractFiles: the content of an archive (SharpCompress helper) or the attachments of a document
		/// (ExtractAttachments) into [Query] OutFolder; [Result] F_n = the files extracted.
		/// </summary>
		public partial class ExtractContentWrapper
		{
			readonly TLCore tlc;
			/// <summary>
			/// The request the job reads its query from and writes its result into.
			/// </summary>
			readonly IniFile ini;
			readonly TPLog log;

			internal ExtractContentWrapper(TLCore tlc, IniFile ini)
			{
				this.tlc = tlc;
				this.ini = ini;
				this.log = tlc.log;
			}

			internal RC ExtractFiles(ref string errorDetails)
			{
				var filepath = ini.GetString(Tags.Ini.Query, Tags.Ini.Filepath);
				var outFolder = ini.GetString(Tags.Ini.Query, Tags.Ini.OutFolder);
				if (outFolder.IsNullOrEmpty())
				{
					errorDetails = "No output folder given";
					return RC.ProgramArgumentError;
				}
				RC rc = tlc.GetFileType(filepath, out FileType ft, out _);
				if (rc != RC.Success)
				{
					errorDetails = $"Unknown type of \"{filepath}\"";
					return rc;
				}

				// The * mask includes every entry; source passwords come from [General] SrcPwd.
				var param = new Archive.ExtractFilesParam
				{
					extractIncludeMask = new List<string> { "*" },
					srcPwd = ini.GetEncryptedStringList(TaskInvoker.IniSection_General, "SrcPwd"),
				};
				var file = new Archive.Entry { path = filepath, duplicateIndex = -1 };
				List<Archive.Entry> filesList;
				if (FilesInfo.IsArchive(filepath))
					rc = ExtractArchive(file, outFolder, out filesList, param);
				else
					rc = ExtractAttachments(file, outFolder, ft, out filesList, param);

				if (rc == RC.Success)
				{
					// A null list after success is treated as no files, so the result lists none.
					filesList = filesList ?? new List<Archive.Entry>();
					// Both counters start at zero and are passed by reference into
					// DbgPrintExtractedFiles.
					int cnt = 0, level = 0;
					DbgPrintExtractedFiles(filesList, ref cnt, ref level);
					SetResultFiles(ini, filesList.Select(f => f.path));
				}
				else
					errorDetails = rc.GetDescription();
				return rc;
			}

			/// <summary> The entries of an archive (zip, rar, 7z, tar, gz) with the engine's SharpCompress helper. </summary>
			RC ExtractArchive(Archive.Entry file, string outFolder, out List<Archive.Entry> filesList, Archive.ExtractFilesParam param)
			{
				filesList = null;
				var dx = new ITaskProc.Extract_DataExchange
				{
					sFile = file.path,
					nFileDuplicateNo = file.duplicateIndex,
					helperID = ITaskProc.EHelperID.SharpCompress,
					sOutFolder = outFolder,
					jobIniFile = ini,
				};
				dx.mw.srcFilepath = file.path;
				// Naming templates for output files and attachments come from [Query], alongside
				// the source path set above.
				dx.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate");
				dx.mw.attachmentFileNameTemplate = ini.GetString("Query", "AttachedFilenameTemplate");
				dx.saPassword.UnionWithCheckNull(param.srcPwd);
				log.ClearTPHelperLog();
				RC rc = tlc.tpImpl.ExtractEmbeddedFiles(ref dx);
				log.TryAppendFromTPHelperLog(rc, false);
				// Only a successful run turns the extracted names and sizes into entries; on
				// failure filesList stays null and the error goes to the log.
				if (rc == RC.Ok)
					filesList = dx.saExtractedFilesList.Select(x => new Archive.Entry { path = x.m_sFileName, size = x.m_nFileSize }).ToList();
				else
					log.Error("Extract error: " + rc.GetDescription() + "\n");
				return rc;
			}
		}
	}
}
