using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Utils
{
	/// <summary>
	/// Folder listings for paths of any length. Masks use '*' and '?' and match names without regard to case
	/// ("*.*" matches every name) on every system; a missing folder lists nothing.
	/// </summary>
	public static class LongDirectory
	{
		/// <summary>
		/// Files of the folder (and of its subfolders with AllDirectories) whose names match the mask.
		/// </summary>
		public static string[] GetFiles(string path, string mask, SearchOption option = SearchOption.TopDirectoryOnly)
			=> GetFiles(path, mask, option, null, null).ToArray();

		/// <summary>
		/// As GetFiles, keeping only the files that fileFilter accepts; subfolders that folderFilter refuses are not searched.
		/// </summary>
		public static List<string> GetFiles(string path, string mask, SearchOption option, Func<string, bool> folderFilter, Func<string, bool> fileFilter)
		{
			var result = new List<string>();
			foreach (string dir in Folders(path, option == SearchOption.AllDirectories, folderFilter))
				foreach (string f in Directory.EnumerateFiles(LongPathHelpers.ToFs(dir)))
				{
					string name = LongPath.GetFileName(f), file = LongPath.Combine(dir, name);
					if (name.IsMatchFilenameWithWildCards(mask) && (fileFilter == null || fileFilter(file)))
						result.Add(file);
				}
			return result;
		}

		/// <summary>
		/// Subfolders of the folder (and their subfolders with AllDirectories) whose names match the mask.
		/// </summary>
		public static string[] GetDirectories(string path, string mask, SearchOption option)
		{
			var dirs = option == SearchOption.AllDirectories ? Folders(path, true, null).Skip(1) : SubFolders(path);
			return dirs.Where(d => LongPath.GetFileName(d).IsMatchFilenameWithWildCards(mask)).ToArray();
		}

		/// <summary>
		/// As GetFiles, where the folder path itself may hold '*' and '?' in its parts (for example "C:\work\*\O"):
		/// the files of every folder that matches.
		/// </summary>
		public static List<string> GetWildcardFiles(string pathWithWildcards, string mask, SearchOption option)
		{
			var result = new List<string>();
			foreach (string dir in ExpandFolderWildcards(pathWithWildcards))
				result.AddRange(GetFiles(dir, mask, option, null, null));
			return result;
		}

		static List<string> ExpandFolderWildcards(string path)
		{
			int root = LongPath.RootLength(path);
			var folders = new List<string> { path.Substring(0, root) };
			foreach (string part in path.Substring(root).Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries))
			{
				var next = new List<string>();
				foreach (string f in folders)
				{
					if (part.IndexOfAny(new[] { '*', '?' }) < 0)
						next.Add(f.Length == 0 ? part : LongPath.Combine(f, part));
					else
						next.AddRange(GetDirectories(f.Length == 0 ? "." : f, part, SearchOption.TopDirectoryOnly));
				}
				folders = next;
			}
			return folders;
		}

		/// <summary>
		/// The folder, then (with recurse) each subfolder that folderFilter does not refuse, depth first; nothing for a missing folder.
		/// </summary>
		static IEnumerable<string> Folders(string dir, bool recurse, Func<string, bool> folderFilter)
		{
			if (!Directory.Exists(LongPathHelpers.ToFs(dir))) yield break;
			yield return dir;
			if (!recurse) yield break;
			foreach (string sub in SubFolders(dir))
				if (folderFilter == null || folderFilter(sub))
					foreach (string d in Folders(sub, true, folderFilter))
						yield return d;
		}

		static IEnumerable<string> SubFolders(string dir)
		{
			if (!Directory.Exists(LongPathHelpers.ToFs(dir))) return new string[0];
			return Directory.GetDirectories(LongPathHelpers.ToFs(dir)).Select(d => LongPath.Combine(dir, LongPath.GetFileName(d)));
		}
	}
}
