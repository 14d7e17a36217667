namespace Utils
{
	/// <summary>
	/// What the loggers (XmlLogger and those derived from it) offer to code that only writes to a log.
	/// </summary>
	public interface IXLogger
	{
		/// <summary>
		/// How much a log records, from least to most: Normal, Debug (debug records), Verbose (trace records),
		/// Rich (helper logs appended too).
		/// </summary>
		public enum Verbosity
		{
			Normal = 0,
			Debug = 1,
			Verbose = 2,
			Rich = 3,
		}

		void Info(string text);
		void Warning(string text);
		void Error(string text);
		void Debug(string text);

		/// <summary>Writes text to the log as it is (no record around it).</summary>
		void RawPrint(string text);

		void PrintHeader(string extra = null, string extraAppInfo = null);
		void PrintFooter();
		void Close();
	}
}
