using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Utils;
using Xunit;

namespace NorraLix.Tests
{
    /// <summary>Starts NorraLix.exe the way TaskLauncher does: one argument, the request file.</summary>
    static class Helpers
    {
        static string Root
        {
            get { return Path.GetFullPath(Path.Combine(Path.GetDirectoryName(typeof(Helpers).Assembly.Location), "..", "..", "..", "..")); }
        }

        public static string NorraLix { get { return Path.Combine(Root, "003_CaldaZa", "bin", "Debug", "NorraLix.exe"); } }

        /// <summary>A fresh folder for one test's files.</summary>
        public static string NewFolder()
        {
            string dir = Path.Combine(Path.GetTempPath(), "norralix-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Runs NorraLix on the request file; returns the exit code (under Linux only the RC's low byte) and the first
        /// line of its output (the RC's description).
        /// </summary>
        public static int Run(string requestFile, out string output, IDictionary<string, string> environment = null)
        {
            Assert.True(File.Exists(NorraLix), NorraLix + " is not built");
            var start = new ProcessStartInfo(NorraLix, "\"" + requestFile + "\"") { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            if (environment != null)
                foreach (var e in environment)
                    start.EnvironmentVariables[e.Key] = e.Value;
            using (Process p = Process.Start(start))
            {
                var read = p.StandardOutput.ReadToEndAsync();
                if (!p.WaitForExit(60000))
                {
                    p.Kill();
                    Assert.Fail("NorraLix.exe did not end within 60 s");
                }
                output = read.Result.Split('\n')[0].TrimEnd('\r');
                return p.ExitCode;
            }
        }

        /// <summary>The process exit code that stands for rc (Linux keeps the low byte).</summary>
        public static int ExitCode(RC rc) { return (int)rc & 0xFF; }

        /// <summary>A port on 127.0.0.1 that was free a moment ago (and nothing listens on).</summary>
        public static int FreePort()
        {
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            return port;
        }

        /// <summary>Writes a one-page PDF (an empty 200x200 page) with a correct cross-reference table.</summary>
        public static string WritePdf(string path)
        {
            string[] objects =
            {
                "<< /Type /Catalog /Pages 2 0 R >>",
                "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
                "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] >>",
            };
            var pdf = new StringBuilder("%PDF-1.4\n");
            var offsets = new List<int>();
            for (int i = 0; i < objects.Length; i++)
            {
                offsets.Add(pdf.Length);
                pdf.Append(i + 1).Append(" 0 obj\n").Append(objects[i]).Append("\nendobj\n");
            }
            int xref = pdf.Length;
            pdf.Append("xref\n0 ").Append(objects.Length + 1).Append("\n0000000000 65535 f \n");
            foreach (int offset in offsets)
                pdf.Append(offset.ToString("D10")).Append(" 00000 n \n");
            pdf.Append("trailer\n<< /Size ").Append(objects.Length + 1).Append(" /Root 1 0 R >>\nstartxref\n").Append(xref).Append("\n%%EOF\n");
            File.WriteAllText(path, pdf.ToString(), Encoding.ASCII);
            return path;
        }
    }
}
