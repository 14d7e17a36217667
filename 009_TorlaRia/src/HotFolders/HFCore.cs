/*
 * Supplies FMRule as the concrete rule type, exposes the rule list through a cached read-only
 * wrapper, writes the job counters to the Stat section and counts the active rules.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Utils;

namespace HotFolders {
/*****************************************************/
public class HFCore : Core
{
	public override Rule NewRule()
	{
		return new FMRule(this);
	}


	private ReadOnlyCollection<Rule> _rulesRO;

	public virtual ReadOnlyCollection<Rule> RulesReadOnly
	{
		get {
			// The wrapper is created once, on first access, and reused afterward.
			return _rulesRO ?? (_rulesRO = rules.AsReadOnly());
		}
	}


	public void FileStatusToIni(IniFile ini)
	{
		ini.SetInt ("Stat", "DocsQueued",		docsQueued);
		ini.SetInt ("Stat", "JobRunning",		jobRunning);
		ini.SetInt ("Stat", "JobProcessed",		jobProcessed);
		ini.SetInt ("Stat", "JobFailed",		jobFailed);
	}


	public int GetActiveRulesCount()
        {
		int i = 0;
		foreach (var r in RulesReadOnly)
		{
			if (r.Active)
				++i;
		}
		return i;
	}
}
}
