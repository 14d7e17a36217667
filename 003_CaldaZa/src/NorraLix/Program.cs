/*
 * Command-line entry point that reads an INI file named by the first argument and runs the
 * operation chosen by its [Query] Verb value. The operations are requesting an OAuth 2.0
 * client-credentials token for a mailbox, sending a support report, and checking that a PDF
 * renders. Each handler saves a fresh INI holding a [Result] section over the same path it read
 * the query from, so the input file is replaced by the outcome. The resulting Retcode becomes the
 * process exit code, and its description is printed to the console.
 */
using System;
using System.IO;
using TaskProcessor.Communicator;
using Utils;
using Utils.ZenbeZoReport;
using Retcode = Utils.RC;
using Microsoft.Identity.Client;

namespace NorraLix
{
	class Program
	{
		static int Main(string[] args)
		{
			// The enum value is returned as the exit code; a null description prints an empty
			// line.
			var retcode = new Program().Run(args);
			Console.WriteLine(retcode.GetDescription() ?? "");
			return (int)retcode;
		}

		private Retcode Run(string[] args)
		{
			// Only args[0] is used; any further arguments are ignored.
			if (args.IsNullOrEmpty())
				return Retcode.MissingProgramArguments;
			var ini = Utils.IniFile.FromFile(args[0]);
			if (ini.IsNullOrEmpty())
				return Retcode.IniFile_Constructor_No_File;

			var section = ini.GetString("Query", "Verb", "");
			// The verb must match exactly, including case; an empty or unknown verb returns
			// ProgramArgumentError without touching the file.
			switch (section)
			{
				case "GenerateOAuth20Token":
					return GenerateOAuth20Token(args[0], ini);

				case "SendZenbezoReport":
					return SendZenbezoReport(args[0], ini);

				case "CheckPdfRender":
					return CheckPdfRender(args[0], ini);

				default:
					return Retcode.ProgramArgumentError;
			}
		}

		private Retcode GenerateOAuth20Token(string iniFilepath, Utils.IniFile ini)
		{
			var mbx = Tp_IncomingEMailSettings.FromIni(ini, "MailBox");
			// This returns before any result INI is saved, so the query file stays unchanged in
			// this case.
			if (mbx.authentication != Authentication.ExchangeOnlineModernAuthentication)
				return Retcode.UnknownStorageType;

			// Starting from an empty INI means the saved file holds only the result, not the
			// original query.
			var resultIni = new Utils.IniFile();
			Retcode retcode = Retcode.InternalError;
			try
			{
				// Sets the protocol for the whole process, so it affects every later System.Net
				// connection.
				System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls12;

				var app = ConfidentialClientApplicationBuilder
					.Create(mbx.clientId)
					.WithClientSecret(mbx.clientSecretValue)
					.WithTenantId(mbx.tenantId)
					.Build();

				// The ".default" scope asks for whatever application permissions the client
				// registration already has for Exchange Online.
				string[] scopes = new string[] { "https://outlook.office365.com/.default" };

				var task = app.AcquireTokenForClient(scopes).ExecuteAsync();
				// Blocks until the token call finishes; a failure surfaces as an exception from
				// Wait and is handled below.
				task.Wait();

				var authResult = task.Result;

				resultIni.SetString("Result", "Token", authResult.AccessToken);

				retcode = Retcode.Success;
			}
			catch (Exception exception)
			{
				resultIni.SetString("Result", "ErrorDetails", exception.ToString());
				retcode = Retcode.Error;
			}
			finally
			{
				// Runs on success and on failure, so the file always gets a Retcode, plus either
				// Token or ErrorDetails.
				resultIni.SetInt("Result", "Retcode", (int)retcode);
				resultIni.SaveToFile(iniFilepath);
			}

			return retcode;
		}


		private Retcode SendZenbezoReport(string resultIniFilepath, Utils.IniFile ini)
		{
			var resultIni = new Utils.IniFile();
			Retcode retcode = Retcode.InternalError;
			try
			{
				var dataExchange = DataExchange.FromIni(ini, "General");

				// [General] ServerUrl, when given, replaces the default support server.
				var supportClient = new SupportClient(ini.GetString("General", "ServerUrl", ""));

				// A whitespace-only message is not replaced here, so SendTicket still rejects it
				// and the catch records SendZenbezoReportFailed.
				var result = supportClient.SendTicket(
					dataExchange.subject,
					dataExchange.message.IsNullOrEmpty() ? "The user did not post a message" : dataExchange.message,
					dataExchange.userEmail,
					dataExchange.userName,
					dataExchange.zipFilePath,           // ZIP path
					dataExchange.appVersion,
					dataExchange.appBuild,
					out string challenge,
					out string responseText,
					out string json
				);

				string text =
					"Report sent: " + result.RequestId + "\n" +
					"challenge: " + challenge + "\n" +
					"responseText: " + responseText + "\n" +
					"json: " + json;

				resultIni.SetString("Result", "ResultText", text);

				retcode = Retcode.Success;
			}
			catch (Exception exception)
			{
				resultIni.SetString("Result", "ErrorDetails", exception.ToString());
				// Validation errors, network errors and server rejections all map to this one
				// code; ErrorDetails tells them apart.
				retcode = Retcode.SendZenbezoReportFailed;
			}
			finally
			{
				resultIni.SetInt("Result", "Retcode", (int)retcode);
				resultIni.SaveToFile(resultIniFilepath);
			}

			return retcode;
		}

		private Retcode CheckPdfRender(string resultIniFilepath, Utils.IniFile ini)
		{
			// The helper writes its own result INI to the same path.
			return CheckPdfRenderHelper.Check(resultIniFilepath, ini);
		}
	}
}
