using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using SharpCompress.Archives;
using SharpCompress.Common;
using SharpCompress.Readers;

namespace Utils
{
	/// <summary>
	/// Archives: Create writes zip; the readers take every format SharpCompress opens (zip, 7z, rar, tar, gz ...),
	/// encrypted ones with the first password of the list that works.
	/// </summary>
	public static class Archive
	{
		/// <summary>
		/// A file in an archive or extracted from one.
		/// </summary>
		public class Entry
		{
			/// <summary>Path inside the archive (GetFiles) or of the extracted file (Extract*).</summary>
			public string path;
			public long size;
			/// <summary>Files extracted in turn from this one (attachments), or null.</summary>
			public List<Entry> extra;
			/// <summary>Number of the entry among those of the same name.</summary>
			public int duplicateIndex;
		}

		public class ExtractFilesParam
		{
			/// <summary>Name masks of the files to extract; none means all.</summary>
			public List<string> extractIncludeMask;
			/// <summary>Name masks of the files not to extract.</summary>
			public List<string> extractExcludeMask;
			/// <summary>Passwords to try.</summary>
			public List<string> srcPwd;
		}

		public class ExtractFileParam
		{
			/// <summary>Passwords to try.</summary>
			public List<string> srcPwd;
		}

		#region create

		/// <summary>
		/// Writes a zip archive holding the files, each under its file name; an existing archive is replaced.
		/// </summary>
		public static RC Create(string arcFilepath, ref List<string> files, out string errorDetails)
		{
			var list = files;
			return Write(arcFilepath, zip =>
			{
				foreach (string f in list)
					using (var from = LongFile.Open(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
					using (var to = zip.CreateEntry(LongPath.GetFileName(f)).Open())
						from.CopyTo(to);
			}, out errorDetails);
		}

		/// <summary>
		/// Writes a zip archive with one entry per key ("folder/name" makes folders); a value is a string (stored as UTF-8)
		/// or a byte[]. An existing archive is replaced.
		/// </summary>
		public static RC Create(string arcFilepath, ref Dictionary<string, object> entries, out string errorDetails)
		{
			var dict = entries;
			return Write(arcFilepath, zip =>
			{
				foreach (var kv in dict)
				{
					byte[] data = kv.Value as byte[] ?? new UTF8Encoding(false).GetBytes(kv.Value?.ToString() ?? "");
					using (var to = zip.CreateEntry(kv.Key.Replace('\\', '/')).Open())
						to.Write(data, 0, data.Length);
				}
			}, out errorDetails);
		}

		static RC Write(string arcFilepath, Action<ZipArchive> fill, out string errorDetails)
		{
			errorDetails = null;
			try
			{
				using (var fs = LongFile.Open(arcFilepath, FileMode.Create, FileAccess.ReadWrite, FileShare.None))
				using (var zip = new ZipArchive(fs, ZipArchiveMode.Create))
					fill(zip);
				return RC.OK;
			}
			catch (Exception ex)
			{
				errorDetails = ex.Message;
				arcFilepath.DeleteFile();
				return RC.Fs_IOError;
			}
		}

		#endregion

		#region read

		/// <summary>
		/// Opens the archive with no password, then with each given one, until work succeeds.
		/// </summary>
		static RC Read(string arcFilepath, List<string> passwords, Func<IArchive, RC> work, out string errorDetails)
		{
			errorDetails = null;
			if (!arcFilepath.FileExists())
			{
				errorDetails = "File not found: \"" + arcFilepath + "\"";
				return RC.FileNotFound;
			}
			RC rc = RC.Extraction_Error;
			foreach (string pwd in new string[] { null }.Concat(passwords ?? Enumerable.Empty<string>()))
			{
				bool encrypted = false;
				try
				{
					using (var fs = LongFile.Open(arcFilepath, FileMode.Open, FileAccess.Read, FileShare.Read))
					using (var arc = ArchiveFactory.Open(fs, new ReaderOptions { Password = pwd }))
					{
						encrypted = arc.Entries.Any(e => e.IsEncrypted);
						return work(arc);
					}
				}
				catch (Exception ex)
				{
					errorDetails = ex.Message;
					if (encrypted || ex is CryptographicException) rc = RC.WrongPassword;
				}
			}
			return rc;
		}

		static IEnumerable<IArchiveEntry> Files(IArchive arc) => arc.Entries.Where(e => !e.IsDirectory);

		static string ExtractTo(IArchiveEntry e, string folder, bool fullPath)
		{
			e.WriteToDirectory(LongPathHelpers.ToFs(folder), new ExtractionOptions { ExtractFullPath = fullPath, Overwrite = true });
			return LongPath.Combine(folder, fullPath ? e.Key.Replace('/', Path.DirectorySeparatorChar) : LongPath.GetFileName(e.Key));
		}

		/// <summary>
		/// Extracts every file, with its folders, into outFolder (created when missing); existing files are replaced.
		/// </summary>
		public static RC ExtractAll(string arcFilepath, string outFolder, out string errorDetails)
		{
			return Read(arcFilepath, null, arc =>
			{
				outFolder.CreateFolder();
				foreach (var e in Files(arc))
					ExtractTo(e, outFolder, true);
				return RC.OK;
			}, out errorDetails);
		}

		/// <summary>
		/// Extracts the files whose names pass the masks of param into outFolder, with their folders; outFiles gets the
		/// extracted files (path on disk, size).
		/// </summary>
		public static RC ExtractFilesByMaskTo(string arcFilepath, string outFolder, ref List<Entry> outFiles, ExtractFilesParam param = null)
		{
			var list = new List<Entry>();
			List<string> include = param?.extractIncludeMask, exclude = param?.extractExcludeMask;
			RC rc = Read(arcFilepath, param?.srcPwd, arc =>
			{
				list.Clear();
				outFolder.CreateFolder();
				foreach (var e in Files(arc))
				{
					string name = LongPath.GetFileName(e.Key);
					if (include != null && include.Count > 0 && !include.Any(m => name.IsMatchFilenameWithWildCards(m)))
						continue;
					if (exclude != null && exclude.Any(m => name.IsMatchFilenameWithWildCards(m)))
						continue;
					list.Add(new Entry { path = ExtractTo(e, outFolder, true), size = e.Size });
				}
				return RC.OK;
			}, out _);
			if (rc == RC.OK) outFiles = list;
			return rc;
		}

		/// <summary>
		/// Reads every file into memory, keyed by its path in the archive ("folder/name").
		/// </summary>
		public static RC ExtractAllToMemory(string arcFilepath, out Dictionary<string, byte[]> entries)
		{
			var dict = new Dictionary<string, byte[]>();
			RC rc = Read(arcFilepath, null, arc =>
			{
				foreach (var e in Files(arc))
					using (var from = e.OpenEntryStream())
					using (var ms = new MemoryStream())
					{
						from.CopyTo(ms);
						dict[e.Key] = ms.ToArray();
					}
				return RC.OK;
			}, out _);
			entries = rc == RC.OK ? dict : null;
			return rc;
		}

		/// <summary>
		/// Lists the files of the archive (path inside it, size). tempFolder is not needed by the formats read here.
		/// </summary>
		public static RC GetFiles(string arcFilepath, out List<Entry> list, string tempFolder, List<string> passwords)
		{
			var result = new List<Entry>();
			RC rc = Read(arcFilepath, passwords, arc =>
			{
				foreach (var e in Files(arc))
					result.Add(new Entry { path = e.Key, size = e.Size });
				return RC.OK;
			}, out _);
			list = rc == RC.OK ? result : null;
			return rc;
		}

		/// <summary>
		/// Extracts the file at entryPath (as GetFiles lists it) into outFolder under its file name; filepath is the result.
		/// </summary>
		public static RC ExtractFileTo(in string arcFilepath, string entryPath, in string outFolder, out string filepath, ExtractFileParam param)
		{
			string folder = outFolder, result = null;
			RC rc = Read(arcFilepath, param?.srcPwd, arc =>
			{
				var e = Files(arc).FirstOrDefault(x => x.Key == entryPath);
				if (e == null) return RC.FileNotFound;
				folder.CreateFolder();
				result = ExtractTo(e, folder, false);
				return RC.OK;
			}, out _);
			filepath = result;
			return rc;
		}

		#endregion
	}
}
