using System;
using System.Globalization;
using System.IO;
using System.Text;
using System.Xml;

namespace Utils
{
	/// <summary>
	/// A log of XML records, one root element per record, so the file stays readable while it grows:
	/// <c>&lt;R T="time" A="attr"&gt;\ntext[sub-records]&lt;/R&gt;\n</c>. T is DateTime.ToBinary in URL-safe
	/// Base64, A the kind: i info, o ok, w warning, e error, f fatal, d debug, r trace, t details; a
	/// job record is "iod" (done) or "ed" (failed). Output can be redirected into a record (Rec), whose
	/// sub-records are written with it when the output is restored.
	/// </summary>
	public class XmlLogger : FileLogger, IXLogger
	{
		const string RawHeader = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n";

		/// <summary>Debug records are kept from Debug on, trace records from Verbose on.</summary>
		public IXLogger.Verbosity VerbosityLevel = IXLogger.Verbosity.Normal;
		/// <summary>WriteRawHeader writes the XML declaration only when set.</summary>
		public bool WriteMLFormatHeaders = true;

		/// <summary>
		/// IXLogger.Verbosity by its short name in the loggers derived from this one (a type nested in an
		/// interface is not in their scope): <c>VerbosityLevel = Verbosity.Rich</c>.
		/// </summary>
		public static class Verbosity
		{
			public const IXLogger.Verbosity
				Normal = IXLogger.Verbosity.Normal,
				Debug = IXLogger.Verbosity.Debug,
				Verbose = IXLogger.Verbosity.Verbose,
				Rich = IXLogger.Verbosity.Rich;
		}

		/// <summary>The record the output goes into; null: the log itself.</summary>
		Rec output;

		/// <summary>
		/// A record being built; Write (or RestoreOutput after RedirectOutputTo) puts it into the log.
		/// </summary>
		public class Rec
		{
			public string text, attr;
			public readonly DateTime time = DateTime.Now;
			readonly XmlLogger log;
			readonly StringBuilder children = new StringBuilder();
			/// <summary>The output that RedirectOutputTo replaced with this record.</summary>
			internal Rec prevOutput;

			internal Rec(XmlLogger log, string text, string attr)
			{
				this.log = log;
				this.text = text;
				this.attr = attr;
			}

			/// <summary>Adds a sub-record.</summary>
			public Rec Add(string text, string attr)
			{
				lock (children)
					children.Append(FormatRecord(DateTime.Now, text, attr, null));
				return this;
			}

			/// <summary>Adds XML as it is.</summary>
			public Rec AddRaw(string xml)
			{
				lock (children)
					children.Append(xml);
				return this;
			}

			/// <summary>
			/// Adds the records of another log file as sub-records, after a line with title if given.
			/// A damaged file keeps the records read before the damage, followed by a warning.
			/// </summary>
			public Rec AddSublogXml(string filepath, string title = null)
			{
				if (title != null)
					Add(title, "t");
				if (!ReadXmlLogBody(filepath, out string body, out string errorDetails))
					return Add(errorDetails, "w");
				try
				{
					AddRecords(body);
				}
				catch (XmlException e)
				{
					Add("Log \"" + filepath + "\" is damaged: " + e.Message, "w");
				}
				return this;
			}

			/// <summary>
			/// Adds the records of a log held in a stream (UTF-8: a whole document such as &lt;Log&gt;...&lt;/Log&gt;,
			/// or records one after another). Throws XmlException on bad XML.
			/// </summary>
			public Rec AddSublogXml(Stream stream)
			{
				using (var sr = new StreamReader(stream, Encoding.UTF8, true, 4096, true))
					AddRecords(sr.ReadToEnd());
				return this;
			}

			void AddRecords(string xml)
			{
				var sb = new StringBuilder();
				try
				{
					using (var r = XmlReader.Create(new StringReader(xml), new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment }))
					{
						r.Read();
						while (!r.EOF)
						{
							if (r.NodeType == XmlNodeType.Element && r.Name == "R")
								sb.Append(r.ReadOuterXml()).Append('\n');
							else
								r.Read();
						}
					}
				}
				finally
				{
					AddRaw(sb.ToString());
				}
			}

			/// <summary>Marks the record as done ("o") or failed ("e") by rc.</summary>
			public Rec Set(RC rc)
			{
				attr = rc.Succeed() ? "o" : "e";
				return this;
			}

			/// <summary>Marks the record as a finished job: "iod" when rc is success, else "ed".</summary>
			public Rec SetJobRc(RC rc)
			{
				attr = rc.Succeed() ? "iod" : "ed";
				return this;
			}

			/// <summary>
			/// Writes the record to the log's current output (not into itself).
			/// </summary>
			public void Write()
			{
				log.Emit(this);
			}

			/// <summary>
			/// Writes the record straight to the log file, giving where it lies, so that it can be blanked
			/// later with TryOverwriteWithSpaces.
			/// </summary>
			public void Write(out long pos, out long size, out long fileTime, out long fileLength)
			{
				var bytes = Encoding.UTF8.GetBytes(ToString());
				lock (log.sync)
				{
					// Taken before the write: a write that starts the next log must not pair this
					// position with the new file.
					fileTime = log.fileCreationTime;
					log.WriteBytes(bytes, out pos);
					size = pos < 0 ? 0 : bytes.Length;
					fileLength = pos < 0 ? 0 : pos + size;
				}
			}

			/// <summary>
			/// Overwrites a record written with Write(out ...) with spaces, if the log still holds the same
			/// file content (fileTime) and the record lies inside it.
			/// </summary>
			public static bool TryOverwriteWithSpaces(XmlLogger log, long pos, long size, long fileTime)
			{
				lock (log.sync)
				{
					var f = log._file;
					if (f == null || log.fileCreationTime != fileTime || pos < 0 || size <= 0 || pos + size > f.Length)
						return false;
					try
					{
						var spaces = new byte[size];
						for (int i = 0; i < spaces.Length; i++)
							spaces[i] = (byte)' ';
						f.Seek(pos, SeekOrigin.Begin);
						f.Write(spaces, 0, spaces.Length);
						f.Flush();
						return true;
					}
					catch
					{
						return false;
					}
					finally
					{
						f.Seek(0, SeekOrigin.End);
					}
				}
			}

			public override string ToString()
			{
				lock (children)
					return FormatRecord(time, text, attr, children.ToString());
			}
		}

		/// <summary>
		/// A line put at the top of a record when output is redirected into it.
		/// </summary>
		public class RecPrefix
		{
			public string text, attr;
		}

		internal static string FormatRecord(DateTime time, string text, string attr, string children)
		{
			return "<R T=\"" + time.ToBinary().ToBase64StringUrlSafe() + "\" A=\"" + EscapeAttr(attr) + "\">\n" + text.ToSafeXmlElementString() + children + "</R>\n";
		}

		internal static string EscapeAttr(string s)
		{
			return s.IsNullOrEmpty() ? "" : s.ToSafeXmlElementString().Replace("\"", "&quot;");
		}

		void Emit(Rec rec)
		{
			lock (sync)
			{
				var target = output == rec ? rec.prevOutput : output;
				if (target != null)
					target.AddRaw(rec.ToString());
				else
					RawPrint(rec.ToString());
			}
		}

		/// <summary>
		/// Writes a record of text with attr to the current output (the log, or the record output is
		/// redirected to).
		/// </summary>
		public virtual void PrintRecord(string text, string attr)
		{
			lock (sync)
			{
				if (output != null)
					output.Add(text, attr);
				else
					RawPrint(FormatRecord(DateTime.Now, text, attr, null));
			}
		}

		public virtual void Info(string text) { PrintRecord(text, "i"); }
		public virtual void Ok(string text) { PrintRecord(text, "o"); }
		public virtual void Warning(string text) { PrintRecord(text, "w"); }
		public virtual void Error(string text) { PrintRecord(text, "e"); }
		public virtual void Fatal(string text) { PrintRecord(text, "f"); }
		public virtual void Details(string text) { PrintRecord(text, "t"); }

		public virtual void Debug(string text)
		{
			if (VerbosityLevel >= IXLogger.Verbosity.Debug)
				PrintRecord(text, "d");
		}

		public virtual void Trace(string text)
		{
			if (VerbosityLevel >= IXLogger.Verbosity.Verbose)
				PrintRecord(text, "r");
		}

		/// <summary>An error record with the details as its sub-record.</summary>
		public void ErrorWithDetails(string text, string details)
		{
			NewRec_Error(text).Add(details, "t").Write();
		}

		public Rec NewRec(string text, string attr) => new Rec(this, text, attr);
		public Rec NewRec_Info(string text) => NewRec(text, "i");
		public Rec NewRec_Warning(string text) => NewRec(text, "w");
		public Rec NewRec_Error(string text) => NewRec(text, "e");
		public Rec NewRec_Fatal(string text) => NewRec(text, "f");
		public Rec NewRec_Details(string text) => NewRec(text, "t");

		/// <summary>
		/// Sends the output into rec until RestoreOutput(rec) and returns rec; null sends it back to the
		/// log at once, dropping the records output went into.
		/// </summary>
		public Rec RedirectOutputTo(Rec rec, params RecPrefix[] prefixes)
		{
			lock (sync)
			{
				if (rec == null)
				{
					output = null;
					return null;
				}
				if (prefixes != null)
					foreach (var p in prefixes)
						rec.Add(p.text, p.attr);
				rec.prevOutput = output;
				output = rec;
				return rec;
			}
		}

		/// <summary>
		/// Writes rec (and the records redirected into after it) to the output it replaced and makes
		/// that the output again; attr, if given, becomes rec's. With no rec, every redirected record
		/// is written that way (each gets attr).
		/// </summary>
		public void RestoreOutput(Rec rec = null, string attr = null)
		{
			lock (sync)
			{
				if (rec != null && !IsInOutputChain(rec))
				{
					if (attr != null)
						rec.attr = attr;
					Emit(rec);
					return;
				}
				while (output != null)
				{
					var r = output;
					output = r.prevOutput;
					if (attr != null && (rec == null || r == rec))
						r.attr = attr;
					Emit(r);
					if (r == rec)
						break;
				}
			}
		}

		bool IsInOutputChain(Rec rec)
		{
			for (var r = output; r != null; r = r.prevOutput)
				if (r == rec)
					return true;
			return false;
		}

		/// <summary>Gives rec a new text and marks it as done ("o").</summary>
		public void Set(Rec rec, string text)
		{
			rec.text = text;
			rec.attr = "o";
		}

		/// <summary>Writes the XML declaration, if WriteMLFormatHeaders is set.</summary>
		public void WriteRawHeader()
		{
			if (WriteMLFormatHeaders)
				RawPrint(RawHeader);
		}

		public virtual void PrintHeader(string extra = null, string extraAppInfo = null)
		{
			RawPrint(GetLogHeaderAsString(extra, extraAppInfo));
		}

		public virtual void PrintFooter()
		{
			RawPrint("<Footer LoggingEndTime=\"" + DateTime.Now.ToString("o", CultureInfo.InvariantCulture) + "\">\nEnd of log</Footer>\n");
		}

		/// <summary>
		/// The &lt;Header&gt; element: program, machine and start time, then extraAppInfo and extra (lines
		/// "name\uE009value\n").
		/// </summary>
		public string GetLogHeaderAsString(string extra, string extraAppInfo)
		{
			var p = System.Diagnostics.Process.GetCurrentProcess();
			var sb = new StringBuilder();
			sb.Append(GetAppInfo());
			sb.Append("Computer\uE009" + Environment.MachineName + "\n");
			sb.Append("User\uE009" + Environment.UserName + "\n");
			sb.Append("OS\uE009" + Environment.OSVersion + (Environment.Is64BitOperatingSystem ? ", 64-bit" : ", 32-bit") + "\n");
			sb.Append("Process\uE009" + p.ProcessName + " (" + p.Id + "), " + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + "\n");
			sb.Append(extraAppInfo);
			sb.Append(extra);
			return "<Header AppName=\"" + EscapeAttr(appName ?? p.ProcessName) + "\" LoggingStartTime=\"" + startTime.ToString("o", CultureInfo.InvariantCulture) + "\">\n" +
				sb.ToString().ToSafeXmlElementString() + "</Header>\n";
		}

		protected virtual string GetAppInfo() => appName == null ? "" : "Application\uE009" + appName + "\n";

		/// <summary>
		/// Reads the records of a log file: its text without XML declaration. False, with the reason,
		/// when the file is missing, unreadable or empty.
		/// </summary>
		public static bool ReadXmlLogBody(string filepath, out string content, out string errorDetails)
		{
			content = null;
			errorDetails = null;
			try
			{
				if (filepath.IsNullOrEmpty() || !LongFile.Exists(filepath))
				{
					errorDetails = "Log file \"" + filepath + "\" not found";
					return false;
				}
				using (var fs = LongFile.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
				using (var sr = new StreamReader(fs, Encoding.UTF8, true))
					content = sr.ReadToEnd();
				var t = content.TrimStart();
				if (t.StartsWith("<?xml", StringComparison.Ordinal))
				{
					int i = t.IndexOf("?>", StringComparison.Ordinal);
					content = i < 0 ? "" : t.Substring(i + 2).TrimStart('\r', '\n');
				}
				if (content.Trim().Length == 0)
				{
					errorDetails = "Log file \"" + filepath + "\" is empty";
					return false;
				}
				return true;
			}
			catch (Exception e)
			{
				errorDetails = "Log file \"" + filepath + "\": " + e.Message;
				return false;
			}
		}
	}
}
