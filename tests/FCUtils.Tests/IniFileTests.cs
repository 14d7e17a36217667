/*
 * Checks that IniFile keeps values through a round trip. Values of many types are set in memory,
 * saved to a temporary file or turned into text, parsed back and compared. The other tests cover
 * defaults for missing or unparsable entries, file types given by number or by name, loads that
 * fail, encrypted values, and IniFileEx renaming and merging sections. Each test builds its own
 * instance. The test that writes to disk deletes its file in a finally block, so the file goes
 * even when an assertion fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Utils;
using Xunit;

namespace FCUtils.Tests
{
	public class IniFileTests
	{
		/// <summary>
		/// Gives SetEnum and GetEnum an enum whose values are not contiguous and include a negative
		/// one. The round trip must bring back Date, and Unsorted serves as a default that no
		/// stored value matches.
		/// </summary>
		private enum Sort { Name = 0, Date = 2, Unsorted = -1 }

		[Fact]
		public void WrittenSavedAndReadBack()
		{
			var ini = new IniFile();
			ini.SetInt("General", "Count", 42);
			// The 0 is an item index and the last argument is a format string, so the value is
			// written as eight hex digits; GetUInt must still read 0x1A back from that form.
			ini.SetUInt("Rule", "Id", 0x1A, 0, "{0:X8}");
			ini.SetLong("Rule", "Time", -8586000000000000000L, "{0:X16}");
			ini.SetBool("General", "Active", true);
			// Indexes 0 and 1 put two values into one entry; after saving, the file is checked for
			// the comma-separated line Size=640.5,480.
			ini.SetFloat("Dialog", "Size", 640.5m, 0);
			ini.SetFloat("Dialog", "Size", 480m, 1);
			// The string holds a comma and quotes and shares entry F_0 with an int at index 1. The
			// reader must return the whole string as item 0 while still splitting off 7 as item 1.
			ini.SetString("Result", "F_0", @"C:\out\a, ""b"".pdf", 0);
			ini.SetInt("Result", "F_0", 7, 1);
			// The newline and the trailing space must survive the save. F_0 and F_1 form the F_
			// series that GetStringEntriesList reads back in order, taking only the first item of
			// F_0.
			ini.SetString("Result", "F_1", "line1\nline2 ");
			ini.SetDateTime("General", "Started", new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc));
			ini.SetEnum("General", "Sort", Sort.Date);
			ini.SetStringList("General", "Masks", new List<string> { "*.pdf", "a,b" });
			// Contains a zero byte and 255, so the blob encoding is exercised at both ends of the
			// byte range.
			ini.SetBlob("Query", "Script", new byte[] { 1, 2, 3, 0, 255 });

			// A Guid in "N" format makes the file name unique, so parallel or repeated runs never
			// share a file.
			string path = Path.Combine(Path.GetTempPath(), "IniFileTests_" + Guid.NewGuid().ToString("N") + ".ini");
			try
			{
				Assert.True(ini.SaveToFile(path));
				// Checks the on-disk form: lines end in CRLF, and the two indexed values share one
				// line.
				Assert.Contains("[Dialog]\r\nSize=640.5,480\r\n", File.ReadAllText(path));
				var read = IniFile.FromFile(path);

				// Section and key lookups ignore case: "general" and "COUNT" find the entry that
				// was set as General/Count.
				Assert.Equal(42, read.GetInt("general", "COUNT"));
				Assert.Equal(0x1Au, read.GetUInt("Rule", "Id"));
				Assert.Equal(-8586000000000000000L, read.GetLong("Rule", "Time"));
				Assert.True(read.GetBool("General", "Active"));
				Assert.Equal(640.5m, read.GetFloat("Dialog", "Size", -1, 0));
				Assert.Equal(480m, read.GetFloat("Dialog", "Size", -1, 1));
				Assert.Equal(@"C:\out\a, ""b"".pdf", read.GetString("Result", "F_0", null, 0));
				Assert.Equal(7, read.GetInt("Result", "F_0", 0, 1));
				Assert.Equal(new List<string> { @"C:\out\a, ""b"".pdf", "line1\nline2 " }, read.GetStringEntriesList("Result", "F_"));
				Assert.Equal(new DateTime(2024, 5, 6, 7, 8, 9, DateTimeKind.Utc), read.GetDateTime("General", "Started"));
				Assert.Equal(Sort.Date, read.GetEnum("General", "Sort", Sort.Unsorted));
				Assert.Equal(new List<string> { "*.pdf", "a,b" }, read.GetStringList("General", "Masks", null));
				Assert.Equal(new byte[] { 1, 2, 3, 0, 255 }, read.GetBlobRef("Query", "Script"));
				// Sections come back in the order they were first created, not sorted by name.
				Assert.Equal(new List<string> { "General", "Rule", "Dialog", "Result", "Query" }, read.EnumSections());
			}
			finally
			{
				File.Delete(path);
			}
		}

		[Fact]
		public void MissingValuesGiveDefaults()
		{
			// Priority holds two items, "Custom" and "5", and Empty has no value; the default
			// rules below are checked against both.
			var ini = IniFile.FromString("[Schedule]\nPriority=Custom,5\nEmpty=\n");
			Assert.Equal(-3, ini.GetInt("Schedule", "Nothing", -3));
			Assert.Null(ini.GetString("Other", "Priority"));
			// Index 2 lies past the two items of Priority, so the default 9 is returned.
			Assert.Equal(9, ini.GetInt("Schedule", "Priority", 9, 2));
			Assert.Equal(5, ini.GetInt("Schedule", "Priority", 0, 1));
			// "Custom" names no Sort member, and without a default GetEnum returns null.
			Assert.Null(ini.GetEnum<Sort>("Schedule", "Priority"));
			// An empty value gives the passed default true rather than false.
			Assert.True(ini.GetBool("Schedule", "Empty", true));
			// An entry that exists but is empty gives an empty list, while a missing entry gives
			// the passed default, null.
			Assert.Empty(ini.GetStringList("Schedule", "Empty", null));
			Assert.Null(ini.GetStringList("Schedule", "Masks", null));
			// EntryExists also checks the item index: Priority exists but has no item 2.
			Assert.False(ini.EntryExists("Schedule", "Priority", 2));
		}

		[Fact]
		public void FileTypeByNumberOrOldName()
		{
			var ini = IniFile.FromString("[Convert]\nOutFormat=tiff\n[Settings]\nFormat=nosuchformat\n");
			// A format stored by name is still recognised.
			Assert.Equal(FileType.Tiff, ini.GetFileType("Convert", "OutFormat", null, FileType.Pdf));
			// A name that matches no FileType falls back to the given default.
			Assert.Equal(FileType.Pdf, ini.GetFileType("Settings", "Format", null, FileType.Pdf));
			ini.SetFileType("Convert", "OutFormat", null, FileType.Jpeg);
			// SetFileType writes the numeric value of the enum, as the raw string read here shows.
			Assert.Equal(((int)FileType.Jpeg).ToString(), ini.GetString("Convert", "OutFormat"));
			Assert.Equal(FileType.Jpeg, ini.GetFileType("Convert", "OutFormat", null, 0, FileType.Pdf));
		}

		[Fact]
		public void FileThatDoesNotExist()
		{
			string path = Path.Combine(Path.GetTempPath(), "IniFileTests_missing_" + Guid.NewGuid().ToString("N") + ".ini");
			Assert.Null(IniFile.FromFile(path));
			// IsNullOrEmpty is called on the null that FromFile returned, so it has to be an
			// extension method.
			Assert.True(IniFile.FromFile(path).IsNullOrEmpty());
			var ini = new IniFile();
			Assert.False(ini.LoadFromFile(path));
			// LoadFromFile returns false instead of throwing and leaves the reason in
			// loadErrorDetails.
			Assert.False(string.IsNullOrEmpty(ini.loadErrorDetails));
		}

		[Fact]
		public void BadLineFailsTheLoad()
		{
			// A line that is neither a section header nor key=value makes the whole parse fail;
			// null input fails the same way.
			Assert.Null(IniFile.FromString("[General]\nno entry here\n"));
			Assert.Null(IniFile.FromString(null));
		}

		[Fact]
		public void EncryptedValuesReadBackAndAreNotPlain()
		{
			var ini = new IniFile();
			// The value contains a comma, so the encrypted form must not be split when it is read
			// back.
			ini.SetEncryptedString("Convert", "DstPwd", "s3cret,pwd");
			ini.SetEncryptedStringList("HotFolders", "SrcPwd", new List<string> { "one", "two" });
			string text = ini.ToString();
			// The serialized text must not contain any plaintext, neither from the single value
			// nor from the list.
			Assert.DoesNotContain("s3cret", text);
			Assert.DoesNotContain("two", text);

			var read = IniFile.FromString(text);
			Assert.Equal("s3cret,pwd", read.GetEncryptedString("Convert", "DstPwd"));
			Assert.Equal(new List<string> { "one", "two" }, read.GetEncryptedStringList("HotFolders", "SrcPwd"));
			// A missing encrypted entry gives the default.
			Assert.Equal("def", read.GetEncryptedString("Convert", "Missing", "def"));
		}

		[Fact]
		public void FlatFileSectionsAreRenamedAndMerged()
		{
			var flat = new IniFileEx();
			flat.SetString("Rule", "Name", "R1");
			flat.SetString("A(1,1).Settings_ini.General", "X", "new");
			flat.SetString("A(1,1).Settings_ini.General", "Y", "2");
			// Renaming onto a name that another section already has is refused.
			Assert.False(flat.RenameSection("Rule", "A(1,1).Settings_ini.General", false));
			// Renaming to a free name succeeds, and the section keeps its position, as the final
			// section order shows.
			Assert.True(flat.RenameSection("Rule", "Content_ini.Rule", false));

			var action = new IniFileEx();
			action.SetString("General", "X", "old");
			// The wildcard pattern selects the flat sections to merge into General.
			// ExistingEntries.Leave keeps the X that already exists as "old" and adds Y, which was
			// absent.
			foreach (var name in flat.EnumSections("A(1,1).Settings_ini.*"))
				action.AddSection(flat, name, "General", IniFileEx.ExistingEntries.Leave);
			Assert.Equal("old", action.GetString("General", "X"));
			Assert.Equal("2", action.GetString("General", "Y"));
			// AddSection copied from flat without changing it: both of its sections are still
			// present.
			Assert.Equal(new List<string> { "Content_ini.Rule", "A(1,1).Settings_ini.General" }, flat.EnumSections());
		}
	}
}
