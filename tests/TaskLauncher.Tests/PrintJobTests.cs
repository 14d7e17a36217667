using System;
using System.IO;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary> The print settings the client's Printer sends, as TaskLauncher's print verbs read them (printing itself cannot run under Mono). </summary>
	public class PrintJobTests : TaskLauncherTestBase
	{
		readonly Printer printer = new Printer();

		public PrintJobTests()
		{
			Assert.True(printer.Setup(dir, "prn_", null, out string message), message);
		}

		string MakeText()
		{
			var txt = Path.Combine(dir, "a.txt");
			File.WriteAllText(txt, "hello");
			return txt;
		}

		/// <summary> The engine preferred for a type (as Print's first-use default for text files) is the one resolved, with its flag. </summary>
		[Fact]
		public void GetResolvedPrintSettings_FollowsTheHelperPreference()
		{
			var preferred = (HelperId)102;   // AsposePDF: prints text, after AsposeWords
			printer.ps.helperPreferences[FileType.TextFile] = Tuple.Create(preferred, false);
			Assert.Equal(RC.Success, printer.GetResolvedPrintSettingsForFile(MakeText(), out var hid, out var flag));
			Assert.Equal(preferred, hid);
			Assert.False(flag);
		}

		/// <summary> With "print service pages only" and no cover page, the document is not printed and the job succeeds. </summary>
		[Fact]
		public void PrintFile_ServicePagesOnlyLeavesTheDocument()
		{
			printer.ps.PrinterName = "No such printer";
			printer.PrintServicePagesOnly.enabled = true;
			Assert.Equal(RC.Success, printer.PrintFile(new FileSource(MakeText())));
		}

		/// <summary> "Print attachments only" of a PDF without attachments: the engine's extraction finds none, nothing is printed. </summary>
		[Fact]
		public void PrintFile_AttachmentsOnlyOfADocumentWithout()
		{
			printer.ps.PrinterName = "No such printer";
			printer.ps.printAttachments = PrintAttachments.AttachmentsOnly;
			Assert.Equal(RC.NoAttachmentToPrint, printer.PrintFile(new FileSource(MakePdf("plain.pdf", System.Drawing.Color.White))));
		}

		/// <summary> Print's collage ([PagesCollage] of its settings) goes into the request as the [Print] item's collage, which PrintFile reads. </summary>
		[Fact]
		public void PrintFile_RequestCarriesThePagesCollage()
		{
			var settings = new IniFile();
			new Tp_PagesCollage { enabled = true, horPages = 3 }.Set(settings, "PagesCollage");
			printer.LoadPrintSetting(settings, Printer.IniSection_Print);
			printer.ps.PrinterName = "No such printer";
			printer.PrintServicePagesOnly.enabled = true;
			printer.DbgDumpScript();
			Assert.Equal(RC.Success, printer.PrintFile(new FileSource(MakeText())));
			var request = IniFile.FromFile(Path.Combine(printer.TempFolderPath, "tl_1.ini"));
			Assert.Equal(3, Tp_PagesCollage.FromIni(request, Printer.IniSection_PrintPagesCollage).horPages);
		}
	}
}
