using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing.Printing;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CadHelpers.Tests
{
    /// <summary>Starts the helpers the way the engine does and watches the cups-pdf queue that cups.sh sets up.</summary>
    static class Helpers
    {
        public const string Queue = "CadTestPDF";
        public const string QueueOutput = "/tmp/cadhelpers-cups/out";

        static string Root
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "..", "..", "..", "..")); }
        }

        public static string EDrawingsHelper { get { return Path.Combine(Root, "001_eDrawingsX64Helper", "bin", "Debug", "eDrawingsX64Helper.exe"); } }
        public static string CIVProcessor { get { return Path.Combine(Root, "006_CIVProcessor", "bin", "Debug", "CIVProcessor.exe"); } }

        /// <summary>A fresh folder for one test's files.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "cadhelpers-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Writes a text drawing: one sheet per string, sheets separated by form feeds.</summary>
        public static string WriteDrawing(string dir, string name, params string[] sheets)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, string.Join("\f", sheets));
            return path;
        }

        /// <summary>Runs the program with the command-line text the engine builds and returns its exit code.</summary>
        public static int Run(string exe, string arguments)
        {
            Assert.True(File.Exists(exe), exe + " is not built");
            ProcessStartInfo start = new ProcessStartInfo(exe, arguments) { UseShellExecute = false, CreateNoWindow = true };
            using (Process p = Process.Start(start))
            {
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.True(false, Path.GetFileName(exe) + " " + arguments + " did not end within 60 s");
                }
                return p.ExitCode;
            }
        }

        /// <summary>Fails (never skips) when the test queue is not there.</summary>
        public static void RequireQueue()
        {
            bool found = PrinterSettings.InstalledPrinters.Cast<string>().Contains(Queue);
            Assert.True(found, "The printer queue " + Queue + " is missing: run tests/CadHelpers.Tests/cups.sh start (as root) first.");
            Assert.True(Directory.Exists(QueueOutput), QueueOutput + " is missing: run tests/CadHelpers.Tests/cups.sh start first.");
        }

        /// <summary>
        /// Holds the queue for one test across processes (another test run on the same machine prints to the same
        /// queue): an exclusively created lock file, taken over when older than three minutes.
        /// </summary>
        public static IDisposable LockQueue()
        {
            string path = Path.Combine(Path.GetDirectoryName(QueueOutput), "tests.lock");
            DateTime end = DateTime.Now.AddMinutes(4);
            while (true)
            {
                try
                {
                    new FileStream(path, FileMode.CreateNew, FileAccess.Write).Dispose();
                    return new Unlock(path);
                }
                catch (IOException) when (DateTime.Now < end)
                {
                    if (File.Exists(path) && File.GetLastWriteTime(path) < DateTime.Now.AddMinutes(-3))
                        File.Delete(path);
                    Thread.Sleep(200);
                }
            }
        }

        sealed class Unlock : IDisposable
        {
            readonly string path;
            public Unlock(string path) { this.path = path; }
            public void Dispose() { File.Delete(path); }
        }

        public static HashSet<string> QueueFiles()
        {
            return new HashSet<string>(Directory.GetFiles(QueueOutput));
        }

        /// <summary>
        /// Waits until cups-pdf has written `count` finished PDFs that were not in `before`, then waits a little longer
        /// for any extra job; returns their page counts in job order.
        /// </summary>
        public static List<int> WaitForJobs(HashSet<string> before, int count)
        {
            DateTime end = DateTime.Now.AddSeconds(60);
            List<string> fresh;
            while (true)
            {
                fresh = Directory.GetFiles(QueueOutput).Where(f => !before.Contains(f)).ToList();
                bool finished = fresh.Count >= count && fresh.All(f => Read(f).TrimEnd().EndsWith("%%EOF"));
                if (finished || DateTime.Now > end) break;
                Thread.Sleep(250);
            }
            Thread.Sleep(2000);
            fresh = Directory.GetFiles(QueueOutput).Where(f => !before.Contains(f)).OrderBy(JobNumber).ToList();
            return fresh.Select(f => PageCount(Read(f))).ToList();
        }

        /// <summary>cups-pdf ends each file name with "-job_N" (Label 2 in the queue's configuration).</summary>
        static int JobNumber(string file)
        {
            Match m = Regex.Match(Path.GetFileNameWithoutExtension(file), @"job_(\d+)$");
            return m.Success ? int.Parse(m.Groups[1].Value) : int.MaxValue;
        }

        public static string Read(string file)
        {
            try { return Encoding.GetEncoding("ISO-8859-1").GetString(File.ReadAllBytes(file)); }
            catch (IOException) { return ""; }
        }

        /// <summary>The number of page objects in an uncompressed PDF.</summary>
        public static int PageCount(string pdf)
        {
            return Regex.Matches(pdf, @"/Type\s*/Page(?![a-zA-Z])").Count;
        }
    }
}
