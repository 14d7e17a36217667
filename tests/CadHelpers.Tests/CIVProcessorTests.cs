/*
 * Runs CIVProcessor as a separate process with print arguments, then checks its exit code, the
 * print jobs it adds to the queue and its log file.
 */
using System;
using System.IO;
using Xunit;

namespace CadHelpers.Tests
{
    /// <summary>006 CIVProcessor, with the arguments 012 InventorViewHelper passes.</summary>
    public class CIVProcessorTests : IDisposable
    {
        /// <summary>
        /// Every test gets a new folder, which Dispose deletes with all its contents.
        /// </summary>
        readonly string dir = Helpers.NewFolder();

        public void Dispose() { Directory.Delete(dir, true); }

        [Fact]
        public void PrintDrawing_SendsOneJobPerSheetRange()
        {
            Helpers.RequireQueue();
            string drawing = Helpers.WriteDrawing(dir, "frame.idw", "SHEET A", "SHEET B", "SHEET C", "SHEET D");
            string log = Path.Combine(dir, "civ.log");
            // The queue snapshot, the run and the wait for jobs all happen while the lock is held.
            using (Helpers.LockQueue())
            {
                var before = Helpers.QueueFiles();

                int exit = Helpers.Run(Helpers.CIVProcessor,
                    "print \"" + drawing + "\" \"" + Helpers.Queue + "\" 1 1 \"1-2,4\" \"" + log + "\"");

                Assert.Equal(0, exit);
                // The range 1-2,4 gives two jobs: sheets 1 and 2 together, then sheet 4 alone, so
                // the page counts are 2 and 1, and sheet 3 is never printed.
                Assert.Equal(new[] { 2, 1 }, Helpers.WaitForJobs(before, 2));
            }
            Assert.Contains("<span>CloseApp(success)</span>", File.ReadAllText(log)); // UTF-16 with BOM
        }

        [Fact]
        public void Print_MissingFileExits1()
        {
            string log = Path.Combine(dir, "civ.log");

            int exit = Helpers.Run(Helpers.CIVProcessor,
                "print \"" + Path.Combine(dir, "missing.idw") + "\" \"" + Helpers.Queue + "\" 1 0 \"1-2,4\" \"" + log + "\"");

            Assert.Equal(1, exit);
            // The file check comes before the log path is read, so nothing is logged.
            Assert.False(File.Exists(log));
        }
    }
}
