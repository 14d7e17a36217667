/*
 * Runs the drawing helper (Helpers.EDrawingsHelper) as a separate process with positional
 * command-line arguments, then checks its exit code, the files it writes, its log and the print
 * queue. xUnit builds a new instance for each test, so each test gets its own folder from
 * Helpers.NewFolder, and Dispose removes that folder afterwards. Convert tests expect exit 0 with
 * a PDF, or exit 1 with an existing output left untouched. Print tests count the spool jobs added
 * during the run.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace CadHelpers.Tests
{
    /// <summary>001 eDrawingsX64Helper, with the arguments 012 EDrawingsHelper passes.</summary>
    public class EDrawingsHelperTests : IDisposable
    {
        /// <summary>
        /// Runs once per test instance, so no two tests share a folder; the drawing, the output and
        /// the log all go here.
        /// </summary>
        readonly string dir = Helpers.NewFolder();

        /// <summary>
        /// Deletes recursively, because the helper leaves the PDF and the log in the folder.
        /// </summary>
        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void Convert_WritesThePdfFromTheDrawing()
        {
            // The third sheet name has parentheses, which PDF string literals escape with
            // backslashes; that is why the check below looks for the escaped form.
            string drawing = Helpers.WriteDrawing(dir, "part.edrw", "FIRST SHEET\nrow two", "SECOND SHEET", "THIRD (3)");
            string output = Path.Combine(dir, "part.pdf");
            string log = Path.Combine(dir, "helper.log");

            // Arguments in order: command, drawing, output, a 0, log path, printer name, a
            // trailing 0; each path is quoted so spaces survive.
            int exit = Helpers.Run(Helpers.EDrawingsHelper,
                "convert \"" + drawing + "\" \"" + output + "\" 0 \"" + log + "\" \"Microsoft Print to PDF\" 0");

            Assert.Equal(0, exit);
            Assert.True(File.Exists(output));
            string pdf = Helpers.Read(output);
            Assert.StartsWith("%PDF-", pdf);
            Assert.Equal(3, Helpers.PageCount(pdf));
            Assert.Contains("(FIRST SHEET)", pdf);
            Assert.Contains("(THIRD \\(3\\))", pdf);
            // The log must show the close step that follows the finished print, not only that a
            // PDF exists.
            Assert.Contains("<span>CloseApp(eDrawingsControl_OnFinishedPrintingDocument(", File.ReadAllText(log, Encoding.UTF8));
        }

        [Fact]
        public void Convert_RefusesAnExistingOutputWithExit1()
        {
            string drawing = Helpers.WriteDrawing(dir, "part.edrw", "ONLY SHEET");
            string output = Path.Combine(dir, "part.pdf");
            // The output already exists, so the helper must leave it as it is and report the clash
            // in the log.
            File.WriteAllText(output, "already here");
            string log = Path.Combine(dir, "helper.log");

            int exit = Helpers.Run(Helpers.EDrawingsHelper,
                "convert \"" + drawing + "\" \"" + output + "\" 0 \"" + log + "\" \"Microsoft Print to PDF\" 0");

            Assert.Equal(1, exit);
            Assert.Equal("already here", File.ReadAllText(output));
            Assert.Contains("Output file '" + output + "' already exists!", File.ReadAllText(log, Encoding.UTF8));
        }

        [Fact]
        public void Print_SendsOneJobPerPageRange()
        {
            Helpers.RequireQueue();
            // The space in the file name checks that the quoted path reaches the helper whole.
            string drawing = Helpers.WriteDrawing(dir, "assembly drawing.edrw", "SHEET 1", "SHEET 2", "SHEET 3", "SHEET 4");
            string log = Path.Combine(dir, "helper.log");
            using (Helpers.LockQueue())
            {
                // The snapshot is taken inside the lock, so WaitForJobs compares against it and
                // counts only the jobs this run adds.
                var before = Helpers.QueueFiles();

                // The range "1-2,4" splits into two jobs, sheets 1 and 2 together and sheet 4
                // alone, so the expected page counts are 2 then 1.
                int exit = Helpers.Run(Helpers.EDrawingsHelper,
                    "print \"" + drawing + "\" \"" + Helpers.Queue + "\" 1 0 \"1-2,4\" \"" + log + "\" -1 0");

                Assert.Equal(0, exit);
                // One job for sheets 1-2 and one for sheet 4.
                Assert.Equal(new[] { 2, 1 }, Helpers.WaitForJobs(before, 2));
            }
        }

        [Fact]
        public void Print_MissingDrawingExits1()
        {
            string log = Path.Combine(dir, "helper.log");

            // The drawing is never created, so loading fails; the helper exits with 1 and logs the
            // load-failure callback.
            int exit = Helpers.Run(Helpers.EDrawingsHelper,
                "print \"" + Path.Combine(dir, "none.edrw") + "\" \"" + Helpers.Queue + "\" 1 0 \"all\" \"" + log + "\" -1 0");

            Assert.Equal(1, exit);
            Assert.Contains("eDrawingsControl_OnFailedLoadingDocument(", File.ReadAllText(log, Encoding.UTF8));
        }
    }
}
