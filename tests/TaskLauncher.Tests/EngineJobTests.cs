using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.RegularExpressions;
using TaskProcessor.Communicator;
using Utils;
using Xunit;

namespace TaskLauncher.Tests
{
	/// <summary> Engine jobs that need this machine's paths, bitmaps, tesseract or a certificate. </summary>
	public class EngineJobTests : TaskLauncherTestBase
	{
		static void Run(string exe, string args)
		{
			using (var p = Process.Start(new ProcessStartInfo(exe, args) { UseShellExecute = false, RedirectStandardError = true }))
			{
				string err = p.StandardError.ReadToEnd();
				p.WaitForExit();
				Assert.True(p.ExitCode == 0, exe + " " + args + ": " + err);
			}
		}

		/// <summary> A .pfx with a self-signed key (openssl; the older PBE that Mono reads). </summary>
		string MakePfx(string subject, string password)
		{
			string key = Path.Combine(dir, "key.pem"), cert = Path.Combine(dir, "cert.pem"), pfx = Path.Combine(dir, "signer.pfx");
			Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout \"{key}\" -out \"{cert}\" -days 2 -subj \"/CN={subject}\"");
			Run("openssl", $"pkcs12 -export -inkey \"{key}\" -in \"{cert}\" -out \"{pfx}\" -passout pass:{password} -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1");
			return pfx;
		}

		[Fact]
		public void SignFile_SignatureVerifies()
		{
			var pdf = MakePdf("tosign.pdf", Color.White, Color.White);
			var outFolder = Path.Combine(dir, "signed");
			var query = new IniFile();
			query.SetString("Query", "Verb", "SignFile");
			query.SetString("Query", "Filepath", pdf);
			query.SetString("Query", "OutFolder", outFolder);
			query.SetString("Query", "tsa_timeStampServerUrl", "");
			new Tp_SignerData { certFilepath = MakePfx("TL Signer", "pw"), password = "pw", pageRange = "2", reason = "approved" }.Set(query, "SigningFileData_0");
			new Tp_SignerCustomAppearance().Set(query, "SigningFileData_0", "Appearance");
			RC rc = tp.SendCommand(query);
			Assert.True(rc == RC.SignFile_OK, query.ToString());

			var signed = Path.Combine(outFolder, "tosign.pdf");
			byte[] file = File.ReadAllBytes(signed);
			string text = Encoding.GetEncoding(28591).GetString(file);
			var range = Regex.Match(text, @"/ByteRange\s*\[\s*(\d+)\s+(\d+)\s+(\d+)\s+(\d+)\s*\]");
			Assert.True(range.Success, "no /ByteRange");
			int[] r = Enumerable.Range(1, 4).Select(i => int.Parse(range.Groups[i].Value)).ToArray();
			byte[] data = file.Skip(r[0]).Take(r[1]).Concat(file.Skip(r[2]).Take(r[3])).ToArray();
			string hex = text.Substring(r[0] + r[1], r[2] - r[0] - r[1]).Trim('<', '>');
			byte[] cms = Enumerable.Range(0, hex.Length / 2).Select(i => Convert.ToByte(hex.Substring(2 * i, 2), 16)).ToArray();
			var signedCms = new SignedCms(new ContentInfo(data), true);
			signedCms.Decode(cms.Take(cms.Length - Enumerable.Reverse(cms).TakeWhile(b => b == 0).Count()).ToArray());
			signedCms.CheckSignature(true);
			Assert.Equal("CN=TL Signer", signedCms.SignerInfos[0].Certificate.Subject);
			using (var doc = UglyToad.PdfPig.PdfDocument.Open(signed))
				Assert.Equal(2, doc.NumberOfPages);
		}
	}
}
