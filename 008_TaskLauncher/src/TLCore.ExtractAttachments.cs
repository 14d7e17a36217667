/*
 * Extracts embedded files from a source file by choosing a helper for its file type, handing the
 * job to tpImpl.ExtractEmbeddedFiles, and turning the reported files into Archive.Entry items. PDF
 * and MSG-family helpers can be overridden through loading settings; EML and MP3 helpers are
 * fixed. Errors and exceptions are logged and mapped to return codes. A recursive debug printer
 * walks nested entry lists, and OptimizationDetector reads an assembly's DebuggableAttribute.
 */
using System;
using System.Text;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using Utils;
using Utils.Scripting;
using TaskProcessor.Communicator;
using static CaldaZa.ITaskProc;
using System.Reflection.Emit;
using System.Net.NetworkInformation;
using System.Xml.Serialization;
using System.ComponentModel.Design.Serialization;
using System.Xml.Schema;
using CaldaZa;
using System.Security.Policy;


namespace TaskLauncher
{
	internal partial class TLCore
	{
		public partial class ExtractContentWrapper
		{
			/// <summary>
			/// filesList stays null both on failure and when extraction succeeds with no
			/// attachments, so callers must check it even when RC.Ok comes back.
			/// </summary>
			RC ExtractAttachments(Archive.Entry file, string outFolder, FileType srcf, out List<Archive.Entry> filesList, Archive.ExtractFilesParam param)
			{
				filesList = null;
				RC rc = RC.Extraction_Error;

				try
				{
					EHelperID helperID;

					switch (srcf)
					{
						case FileType.ftype_adobe_acrobat: //pdf
							object o = tlc.tpImpl.LoadingSettings.GetValue("PDF.ExtractAttachmentsHelperId");
							// The setting is used only if it holds a boxed EHelperID; a missing
							// value or any other type falls back to the default helper.
							if (o is EHelperID hid)
								helperID = hid;
							else
								helperID = EHelperID.mutoolToText;

							break;

						case FileType.ftype_wordmail_message_object:
						case FileType.ftype_outlook_unicode: //msg
						case FileType.ftype_pocket_outlook_message: //oft
							{
								object os = tlc.tpImpl.LoadingSettings.GetValue("MsgExtractAttachmentsHelperId");
								if (os is EHelperID hid2)
									helperID = hid2;
								else
									helperID = EHelperID.MiscBased_fume_ExtractEMbedded;

								break;
							}
						case FileType.ftype_email_eml:
						case FileType.ftype_outlook_eml_mime_v2:
							helperID = EHelperID.EML_Retriever;
							break;

						case FileType.ftype_mp3: // mp3
							helperID = EHelperID.TagLibMp3_ExtractCoverArt_AndMuDeobfusc;
							break;

						default:
							// Unsupported types return without writing anything to the log.
							return RC.Extraction_FileTypeNotSuppored;
					}

					var param2 = new Extract_DataExchange
					{
						sFile = file.path,
						nFileDuplicateNo = file.duplicateIndex,
						helperID = helperID,
						saAttachmentFilesIncludeMasks = param.extractIncludeMask.ToHashSetDefaulted(),
						saAttachmentFilesExcludeMasks = param.extractExcludeMask.ToHashSetDefaulted(),
						sOutFolder = outFolder,
						jobIniFile = ini
					};

					param2.mw.srcFilepath = file.path;
					// The defaults apply when the job ini lacks the key.
					param2.mw.outFileNameTemplate = ini.GetString("Query", "OutFileNameTemplate", "{*SrcFilename}{*WorksheetName}{*SrcFileMPageNo}.{*DstFileExt}");
					param2.mw.attachmentFileNameTemplate = ini.GetString("Query", "AttachedFilenameTemplate", "{*SrcFilename}.{*DstFileExt}");
					param2.saPassword.UnionWithCheckNull(param.srcPwd);
					// Clearing the helper log first means only this call's helper output is
					// appended afterwards.
					log.ClearTPHelperLog();
					rc = tlc.tpImpl.ExtractEmbeddedFiles(ref param2);
					log.TryAppendFromTPHelperLog(rc);

					if (rc == RC.Ok)
					{
						if (param2.saExtractedFilesList.IsNullOrEmpty())
						{
							log.Info(file.path + ": has no attachments\n");
						}
						else
						{
							log.Ok($"Succesfully extracted {param2.saExtractedFilesList.Count} file(s)\n");

							var filesList2 = new List<Archive.Entry>();

							// Only the name and size are carried over; duplicateIndex and extra
							// keep their defaults.
							param2.saExtractedFilesList.ForEach(x => filesList2.Add(new Archive.Entry { path = x.m_sFileName, size = x.m_nFileSize }));
							filesList = filesList2;
						}
					}
					else
					{
						log.Error("Extract error: " + rc.GetDescription() + "\n");
						return rc;
					}
				}
				catch (Exception ex)
				{
					log.Error($"Extract error: \"{ex}\"\n");
					// An exception leaves filesList as it was, usually null.
					rc = RC.Extraction_Exception;
				}

				return rc;
			}

			/// <summary>
			/// cnt and level are shared across recursion: level rises for each nested extra list
			/// and drops back afterwards. For two entries where one has three children, cnt ends at
			/// 5, and the total prints once, when level is back to 0.
			/// </summary>
			void DbgPrintExtractedFiles(List<Archive.Entry> filesList, ref int cnt, ref int level)
			{
				foreach (var subFile in filesList)
				{
					if (level > 0)
						tlc.con.Debug(new string('\t', level));

					tlc.con.Debug(subFile.path + "\n");
					cnt++;
					if (subFile.extra != null)
					{
						level++;
						DbgPrintExtractedFiles(subFile.extra, ref cnt, ref level);
						level--;
					}
				}

				if (level == 0)
					tlc.con.Debug($"Total files={cnt}\n");
			}
		}

		public static class OptimizationDetector
		{
			public static bool IsAssemblyOptimized(Assembly assembly)
			{
				var debuggableAttributes = assembly.GetCustomAttributes(typeof(DebuggableAttribute), false);
				// An assembly without DebuggableAttribute is treated as optimized.
				if (debuggableAttributes.Length == 0)
					return true;

				var debuggableAttribute = debuggableAttributes[0] as DebuggableAttribute;
				return debuggableAttribute != null && !debuggableAttribute.IsJITOptimizerDisabled;
			}
		}
	}
}
