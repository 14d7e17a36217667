/*
 * Covers the long-path file helpers. LongPath, LongFile, LongDirectory and string extension
 * methods create, copy, list and delete files past the 260-character limit. They resolve name
 * clashes by CopyFileMode and ExistingFileMode, and split Windows-style paths on any system.
 * Archive packs and unpacks zip entries, including folders. Every test works under its own
 * temporary folder, which Dispose removes through the same DeleteFolder extension.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class LongPathTests : IDisposable
	{
		readonly string root = LongPath.Combine(LongPath.GetTempPath(), "lpt_" + Guid.NewGuid().ToString("N"));

		public void Dispose() => root.DeleteFolder();

		[Fact]
		public void FileUnderLongPath_IsWrittenCopiedAndDeleted()
		{
			string folder = root;
			// Appending 60-character folder names until the path exceeds 300 characters guarantees
			// that the file path goes past 260, as the assertion confirms.
			while (folder.Length < 300)
				folder = LongPath.Combine(folder, new string('d', 60));
			string file = LongPath.Combine(folder, "a.txt"), copy = LongPath.Combine(folder, "b.txt");
			Assert.True(file.Length > 260);

			Assert.True(folder.CreateFolder());
			LongFile.WriteAllText(file, "long", Encoding.UTF8);
			Assert.True(file.CopyFile(copy));
			Assert.Equal("long", LongFile.ReadAllText(copy));
			// The mask "*.TXT" matches ".txt" files, so matching ignores case. The results are
			// sorted because listing order is not guaranteed.
			Assert.Equal(new[] { file, copy }, LongDirectory.GetFiles(folder, "*.TXT").OrderBy(f => f));
			Assert.True(copy.DeleteFile());
			Assert.False(copy.FileExists());
			// DeleteFolder also removes a folder that is not empty, including all its subfolders.
			Assert.True(root.DeleteFolder());
			Assert.False(root.FolderExists());
		}

		[Fact]
		public void ExistingTarget_GetsUniqueNameOrIsKeptOrFails()
		{
			root.CreateFolder();
			string src = LongPath.Combine(root, "s.pdf"), dst = LongPath.Combine(root, "x.pdf");
			LongFile.WriteAllText(src, "new", Encoding.UTF8);
			LongFile.WriteAllText(dst, "old", Encoding.UTF8);

			// x.pdf already exists, so the first free name is "x (1).pdf".
			Assert.Equal(LongPath.Combine(root, "x (1).pdf"), root.GetUniqueFilepath("x", "pdf"));
			// NoOverwrite fails on an existing target, while Skip reports success but leaves the
			// old content in place.
			Assert.False(src.CopyFile(dst, FSExtensions.CopyFileMode.NoOverwrite));
			Assert.True(src.CopyFile(dst, FSExtensions.CopyFileMode.Skip));
			Assert.Equal("old", LongFile.ReadAllText(dst));
			// AddUnique writes to "x (1).pdf". After that, MakeFilenameUnique finds "x (2).pdf",
			// the next name still free.
			Assert.True(src.CopyFile(dst, FSExtensions.CopyFileMode.AddUnique));
			Assert.Equal("new", LongFile.ReadAllText(LongPath.Combine(root, "x (1).pdf")));
			Assert.Equal(LongPath.Combine(root, "x (2).pdf"), FSExtensions.MakeFilenameUnique(dst));
			Assert.True(src.CopyFile(dst, FSExtensions.CopyFileMode.Overwrite));
			Assert.Equal("new", LongFile.ReadAllText(dst));
			// A file moved onto itself stays.
			string same = dst;
			Assert.True(FileTools.MoveFile(ref dst, ref same));
			Assert.Equal("new", LongFile.ReadAllText(dst));
			// Edit's Rename goes on with the new path: AutoRename moves the existing target aside
			LongFile.WriteAllText(src, "renamed", Encoding.UTF8);
			// AutoRename moves the existing target aside to the next free name, "x (2).pdf", and
			// the source takes its place.
			Assert.True(FSExtensions.RenameFile(src, dst, ExistingFileMode.AutoRename));
			Assert.Equal("renamed", LongFile.ReadAllText(dst));
			Assert.Equal("new", LongFile.ReadAllText(LongPath.Combine(root, "x (2).pdf")));
		}

		[Fact]
		public void WindowsPaths_SplitOnEverySystem()
		{
			// Backslash paths are split even where the system separator is "/". A bare root has no
			// parent, only the last extension is dropped, and forward slashes still work.
			Assert.Equal(@"C:\in\a", LongPath.GetDirectoryName(@"C:\in\a\f.pdf"));
			Assert.Equal(@"C:\", LongPath.GetDirectoryName(@"C:\f.pdf"));
			Assert.Null(LongPath.GetDirectoryName(@"C:\"));
			Assert.Equal("f.tar", LongPath.GetFileNameWithoutExtension(@"\\srv\share\f.tar.gz"));
			Assert.Equal("x/y", LongPath.GetDirectoryName("x/y/f.pdf"));
			// ":", "/", "?" and tab each become "_", and the trailing dots and spaces are trimmed.
			Assert.Equal("a_b_c__ d", "a:b/c?\t d. .".MakeSafeFilename());
		}

		[Fact]
		public void Archive_KeepsEntriesAndFolders()
		{
			string zip = LongPath.Combine(root, "r.zip"), outFolder = LongPath.Combine(root, "out");
			root.CreateFolder();
			// Values may be a string or a byte array. The string comes back as UTF-8 bytes, and
			// the "/" in a key makes a folder inside the archive.
			var package = new Dictionary<string, object> { ["Content.ini"] = "[File]\nVersion=2", ["A(1,1)/Settings.ini"] = new byte[] { 1, 2 } };
			Assert.Equal(RC.OK, Archive.Create(zip, ref package, out _));

			Assert.Equal(RC.OK, Archive.ExtractAllToMemory(zip, out Dictionary<string, byte[]> back));
			Assert.Equal("[File]\nVersion=2", Encoding.UTF8.GetString(back["Content.ini"]));
			Assert.Equal(new byte[] { 1, 2 }, back["A(1,1)/Settings.ini"]);

			Assert.Equal(RC.OK, Archive.GetFiles(zip, out List<Archive.Entry> list, null, null));
			// ExtractFileTo places the entry straight in the target folder without its archive
			// folder, while ExtractAll below keeps A(1,1).
			Assert.Equal(RC.OK, Archive.ExtractFileTo(zip, list[1].path, outFolder, out string extracted, new Archive.ExtractFileParam()));
			Assert.Equal(LongPath.Combine(outFolder, "Settings.ini"), extracted);
			Assert.Equal(RC.OK, Archive.ExtractAll(zip, outFolder, out _));
			Assert.True(LongPath.Combine(outFolder, "A(1,1)", "Settings.ini").FileExists());
			// A missing archive gives FileNotFound instead of throwing.
			Assert.Equal(RC.FileNotFound, Archive.ExtractAll(zip + ".no", outFolder, out _));
		}
	}
}
