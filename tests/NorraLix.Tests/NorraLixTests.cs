/*
 * Runs the command-line tool on request INI files. Each test writes a request with a Query/Verb,
 * starts the tool through Helpers.Run, and then reads the same file back, because the tool
 * replaces the request with its result. The printed description, the exit code and Result/Retcode
 * are all compared with one RC. The verbs covered are PDF render checks on good and broken files,
 * sending a support report to a local SupportServer whose captured multipart body is decoded and
 * inspected, an OAuth token request with no reachable authority, and an unknown verb, which leaves
 * the file untouched. Each instance works in a fresh folder that Dispose removes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace NorraLix.Tests
{
    /// <summary>The three verbs of 003 NorraLix, each on a request file written here, the result read back from it.</summary>
    public class NorraLixTests : IDisposable
    {
        readonly string dir = Helpers.NewFolder();

        public void Dispose() { Directory.Delete(dir, true); }

        string WriteRequest(IniFile ini)
        {
            string path = Path.Combine(dir, "request.ini");
            Assert.True(ini.SaveToFile(path));
            return path;
        }

        static IniFile Query(string verb)
        {
            var ini = new IniFile();
            ini.SetString("Query", "Verb", verb);
            return ini;
        }

        /// <summary>
        /// One RC must agree in three places: the console output is its description, the exit code
        /// is Helpers.ExitCode of it, and Retcode is its int value. The default -1 makes a missing
        /// Retcode fail the check.
        /// </summary>
        static void AssertResult(RC rc, int exit, string output, IniFile result)
        {
            Assert.Equal(rc.GetDescription(), output);
            Assert.Equal(Helpers.ExitCode(rc), exit);
            Assert.Equal((int)rc, result.GetInt("Result", "Retcode", -1));
        }

        [Fact]
        public void CheckPdfRender_GoodPdf_Success()
        {
            var request = Query("CheckPdfRender");
            request.SetString("Query", "Filepath", Helpers.WritePdf(Path.Combine(dir, "good.pdf")));
            string path = WriteRequest(request);

            int exit = Helpers.Run(path, out string output);

            var result = IniFile.FromFile(path);
            AssertResult(RC.Success, exit, output, result);
            Assert.Null(result.GetString("Result", "ErrorDetails"));
            Assert.Null(result.GetString("Query", "Verb")); // the result replaced the request
        }

        [Fact]
        public void CheckPdfRender_CorruptPdfOrPage_GivesTheRenderError()
        {
            string corrupt = Path.Combine(dir, "corrupt.pdf");
            // A PDF header followed by no valid structure, so loading the document itself fails.
            File.WriteAllBytes(corrupt, Encoding.ASCII.GetBytes("%PDF-1.4\nthis is no PDF at all\n\0\x01\x02"));
            // The page tree's only kid names an object the file lacks: PDFium counts the page but cannot load it.
            string badPage = Helpers.WritePdf(Path.Combine(dir, "badpage.pdf"));
            File.WriteAllText(badPage, File.ReadAllText(badPage).Replace("/Kids [3 0 R]", "/Kids [9 0 R]"), Encoding.ASCII);
            // A file that does not load and a page that does not load give the same RC. Only the
            // ErrorDetails text tells them apart.
            foreach (var (pdf, error) in new[] { (corrupt, "PdfDocument.Load"), (badPage, "Page 1 cannot be loaded") })
            {
                var request = Query("CheckPdfRender");
                request.SetString("Query", "Filepath", pdf);
                string path = WriteRequest(request);

                int exit = Helpers.Run(path, out string output);

                var result = IniFile.FromFile(path);
                AssertResult(RC.JpgImageProcessingFailed, exit, output, result);
                Assert.Contains(error, result.GetString("Result", "ErrorDetails"));
            }
        }

        IniFile ReportRequest(string serverUrl, string zip)
        {
            var request = Query("SendZenbezoReport");
            request.SetString("General", "ServerUrl", serverUrl);
            request.SetString("General", "Subject", "Printing stops");
            request.SetString("General", "Message", "The second page is missing.");
            request.SetString("General", "UserEmail", "user@example.com");
            request.SetString("General", "UserName", "Test User");
            request.SetString("General", "ZipFilePath", zip);
            request.SetString("General", "AppVersion", "7.1");
            request.SetString("General", "AppBuild", "7.1.42");
            return request;
        }

        string WriteZip()
        {
            string zip = Path.Combine(dir, "logs.zip");
            // A small zip with one text entry, used as the report attachment.
            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            using (var writer = new StreamWriter(archive.CreateEntry("log.txt").Open()))
                writer.Write("a log line");
            return zip;
        }

        [Fact]
        public void SendZenbezoReport_DeliversThePacketAndTheZip()
        {
            string zip = WriteZip();
            // The local server answers every ticket with this JSON and keeps the raw request
            // bodies in Tickets.
            using (var server = new SupportServer("{\"success\":true,\"requestId\":\"REQ-7\"}"))
            {
                string path = WriteRequest(ReportRequest(server.Url, zip));

                int exit = Helpers.Run(path, out string output);

                var result = IniFile.FromFile(path);
                AssertResult(RC.Success, exit, output, result);
                // ResultText starts with the request id from the server's answer and the challenge
                // the server issued.
                Assert.StartsWith("Report sent: REQ-7\nchallenge: " + SupportServer.Challenge, result.GetString("Result", "ResultText"));

                var ticket = Assert.Single(server.Tickets);
                // ISO-8859-1 maps each byte to exactly one character, so the binary zip part can
                // be matched as text, byte for byte.
                string body = Encoding.GetEncoding("ISO-8859-1").GetString(ticket);
                // The packet: base64url JSON without padding.
                var m = Regex.Match(body, "name=\"packet\"\r\nContent-Type: text/plain; charset=utf-8\r\n\r\n([A-Za-z0-9_-]+)\r\n");
                Assert.True(m.Success, body);
                // base64url back to base64: "-" becomes "+", "_" becomes "/", and "=" pads the
                // length to a multiple of four. For example, 10 characters give (10 + 3) / 4 * 4 =
                // 12, so two "=" are added.
                string b64 = m.Groups[1].Value.Replace('-', '+').Replace('_', '/');
                string json = Encoding.UTF8.GetString(Convert.FromBase64String(b64.PadRight((b64.Length + 3) / 4 * 4, '=')));
                var packet = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(json);
                Assert.Equal("create_support_ticket", packet["action"]);
                Assert.Equal(SupportServer.Challenge, packet["challenge"]);
                Assert.Equal("Printing stops", packet["subject"]);
                Assert.Equal("The second page is missing.", packet["message"]);
                Assert.Equal("user@example.com", packet["email"]);
                Assert.Equal("7.1.42", ((Dictionary<string, object>)packet["application"])["build"]);
                var attachment = (Dictionary<string, object>)packet["attachment"];
                Assert.Equal("logs.zip", attachment["name"]);
                byte[] zipBytes = File.ReadAllBytes(zip);
                // The attachment's sha256 must be the lowercase hex digest of the zip's exact
                // bytes.
                using (var sha = SHA256.Create())
                    Assert.Equal(string.Concat(sha.ComputeHash(zipBytes).Select(b => b.ToString("x2"))), attachment["sha256"]);
                // The ZIP part: the file's bytes as they are.
                Assert.Contains("name=\"file\"; filename=\"logs.zip\"\r\nContent-Type: application/zip\r\nContent-Transfer-Encoding: binary\r\n\r\n"
                    + Encoding.GetEncoding("ISO-8859-1").GetString(zipBytes) + "\r\n", body);
            }
        }

        [Fact]
        public void SendZenbezoReport_Refused_GivesSendZenbezoReportFailed()
        {
            // The server refuses. Its error text must reach ErrorDetails, and exactly one ticket
            // was posted, so the refusal is not retried.
            using (var server = new SupportServer("{\"success\":false,\"error\":\"Too many tickets\"}"))
            {
                string path = WriteRequest(ReportRequest(server.Url, WriteZip()));

                int exit = Helpers.Run(path, out string output);

                var result = IniFile.FromFile(path);
                AssertResult(RC.SendZenbezoReportFailed, exit, output, result);
                Assert.Contains("Too many tickets", result.GetString("Result", "ErrorDetails"));
                Assert.Single(server.Tickets);
            }
        }

        [Fact]
        public void GenerateOAuth20Token_NoReachableAuthority_GivesErrorDetails()
        {
            // The mailbox as TaskLauncher writes it for a mailbox with OAuth20.
            var request = Query("GenerateOAuth20Token");
            // Set writes these mailbox settings into the request's MailBox section, the form in
            // which the tool reads them.
            new Tp_IncomingEMailSettings
            {
                authentication = Authentication.OAuth20,
                clientId = "11111111-2222-3333-4444-555555555555",
                clientSecretValue = "secret",
                tenantId = "contoso.onmicrosoft.com",
            }.Set(request, "MailBox", "");
            string path = WriteRequest(request);
            // Every request goes through a proxy on a closed port of 127.0.0.1, so no authority is reachable.
            string proxy = "http://127.0.0.1:" + Helpers.FreePort();
            // The proxy variables are set in both lower and upper case, and no_proxy is cleared,
            // so no host bypasses the unreachable proxy.
            var environment = new Dictionary<string, string> { ["http_proxy"] = proxy, ["https_proxy"] = proxy, ["HTTPS_PROXY"] = proxy, ["no_proxy"] = "" };

            int exit = Helpers.Run(path, out string output, environment);

            var result = IniFile.FromFile(path);
            // Failure gives the generic Error, writes no Token, and names the exception type in
            // ErrorDetails.
            AssertResult(RC.Error, exit, output, result);
            Assert.Null(result.GetString("Result", "Token"));
            Assert.Contains("HttpRequestException", result.GetString("Result", "ErrorDetails"));
        }

        [Fact]
        public void UnknownVerb_ProgramArgumentError_FileUnchanged()
        {
            string path = WriteRequest(Query("MakeCoffee"));
            byte[] before = File.ReadAllBytes(path);

            int exit = Helpers.Run(path, out string output);

            Assert.Equal(RC.ProgramArgumentError.GetDescription(), output);
            Assert.Equal(Helpers.ExitCode(RC.ProgramArgumentError), exit);
            // For an unknown verb, the output and exit code still report ProgramArgumentError, but
            // the request file is byte-for-byte unchanged, so there is no Retcode to check.
            Assert.Equal(before, File.ReadAllBytes(path));
        }
    }
}
