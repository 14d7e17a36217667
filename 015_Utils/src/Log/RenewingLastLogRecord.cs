using System;

namespace Utils
{
	/// <summary>
	/// A log record that repeated events renew in place: the record of the last event is blanked
	/// (overwritten with spaces) and the new one written, so a run of equal events takes one record
	/// that counts them (times) since start.
	/// </summary>
	public class RenewingLastLogRecord
	{
		public int times;
		public DateTime start = DateTime.Now;
		long pos = -1, size, fileTime;

		/// <summary>Starts a new run: the next PrintRecord writes a first record.</summary>
		public void Clear()
		{
			times = 0;
			start = DateTime.Now;
			pos = -1;
		}

		/// <summary>
		/// Writes firstText as the first record of a run, or, later in the run, replaces the last record
		/// with renewText.
		/// </summary>
		public void PrintRecord(XmlLogger log, string firstText, string renewText, string attr)
		{
			bool renew = pos >= 0;
			if (renew)
				XmlLogger.Rec.TryOverwriteWithSpaces(log, pos, size, fileTime);
			log.NewRec(renew ? renewText : firstText, attr).Write(out pos, out size, out fileTime, out _);
		}
	}
}
