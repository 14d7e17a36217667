using System;
using System.Collections.Generic;
using System.Linq;

namespace Utils
{
	/// <summary>
	/// Print jobs spread over a list of printers (section [PrinterLoadBalancing] of the Print action): in turn
	/// (RoundRobin), or to the printer chosen longest ago (LeastRecentlySelected). Each entry may carry the printer's
	/// saved DEVMODE (savePrinterSettings). The state between jobs is RoundRobinIndex or LastSelectedPrinterList.
	/// </summary>
	public class PrinterLoadBalancing
	{
		public enum Algorithm { RoundRobin, LeastRecentlySelected }

		public bool enabled;
		public bool allowTheSamePrinterMultipleSelect;
		public bool savePrinterSettings;
		public Algorithm Algo = Algorithm.RoundRobin;

		/// <summary>Index in Printers of the printer the next job goes to (RoundRobin).</summary>
		public int RoundRobinIndex;
		/// <summary>Printer names, the one chosen longest ago first (LeastRecentlySelected).</summary>
		public List<string> LastSelectedPrinterList = new List<string>();

		/// <summary>Why TryGetNextPrinter failed; null when it did not.</summary>
		public string ErrorDetails;
		/// <summary>How the last choice was made; null when there is nothing to add to its log line.</summary>
		public string Details;

		List<Tuple<string, byte[]>> printers = new List<Tuple<string, byte[]>>();

		/// <summary>(printer name, DEVMODE or null) in the order they were selected.</summary>
		public IReadOnlyList<Tuple<string, byte[]>> Printers => printers;

		public void SetPrinters(List<Tuple<string, byte[]>> list) => printers = list ?? new List<Tuple<string, byte[]>>();

		public bool IsEmpty() => printers.Count == 0;

		public bool TryGetNextPrinter(out Tuple<string, byte[]> printer)
		{
			printer = null;
			ErrorDetails = null;
			Details = null;
			if (IsEmpty())
			{
				ErrorDetails = "The list of printers is empty";
				return false;
			}

			if (Algo == Algorithm.RoundRobin)
			{
				if (RoundRobinIndex < 0 || RoundRobinIndex >= printers.Count)
					RoundRobinIndex = 0;
				printer = printers[RoundRobinIndex];
				Details = $"Round robin: printer {RoundRobinIndex + 1} of {printers.Count}";
				RoundRobinIndex = (RoundRobinIndex + 1) % printers.Count;
				return true;
			}

			// A printer never chosen comes first; otherwise the one whose last choice is the oldest.
			var names = LastSelectedPrinterList;
			printer = printers.FirstOrDefault(p => !names.Contains(p.Item1))
				?? printers.OrderBy(p => names.IndexOf(p.Item1)).First();
			names.Remove(printer.Item1);
			names.Add(printer.Item1);
			Details = "Chosen longest ago: " + string.Join(", ", names);
			return true;
		}

		public void Get(IniFile ini, string section)
		{
			enabled = ini.GetBool(section, "Enabled", false);
			allowTheSamePrinterMultipleSelect = ini.GetBool(section, "AllowTheSamePrinterMultipleSelect", false);
			savePrinterSettings = ini.GetBool(section, "SavePrinterSettings", false);
			Algo = (Algorithm)ini.GetInt(section, "Algorithm", (int)Algorithm.RoundRobin);
			RoundRobinIndex = ini.GetInt(section, "RoundRobinIndex", 0);
			var names = ini.GetStringList(section, "Printers", new List<string>());
			printers = names.Select((n, i) => Tuple.Create(n, ini.GetBlobRef(section, $"Devmode_{i}"))).ToList();
		}

		public void Set(IniFile ini, string section)
		{
			ini.SetBool(section, "Enabled", enabled);
			ini.SetBool(section, "AllowTheSamePrinterMultipleSelect", allowTheSamePrinterMultipleSelect);
			ini.SetBool(section, "SavePrinterSettings", savePrinterSettings);
			ini.SetInt(section, "Algorithm", (int)Algo);
			ini.SetInt(section, "RoundRobinIndex", RoundRobinIndex);
			ini.SetStringList(section, "Printers", printers.Select(p => p.Item1).ToList());
			for (int i = 0; i < printers.Count; i++)
				if (!printers[i].Item2.IsNullOrEmpty())
					ini.SetBlob(section, $"Devmode_{i}", printers[i].Item2);
		}
	}
}
