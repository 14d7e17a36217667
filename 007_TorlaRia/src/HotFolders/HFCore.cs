/*
 * Makes FMRule the core's rule type, exposes the rule list as read-only, and writes the queue and
 * job counters to an INI Stat section. It also defines TaskItem, a per-document record that is
 * saved to and read back from the INI File section using matching keys.
 */
#region using
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.IO;
using System.Linq;

using Utils;
using Utils.Localization;

namespace HotFolders {
#endregion
	
//.............................................................HF
public class HFCore : Core {
	private ReadOnlyCollection <Rule> _rulesRO;
	
	/// <summary>
	/// Every rule that the core creates through this factory is an FMRule.
	/// </summary>
	public override Rule NewRule() {
		return new FMRule(this);
	}

	public virtual ReadOnlyCollection <Rule> RulesReadOnly {
		// The wrapper is created once and reused. Because it is a view over the rules list, it
		// reflects later additions and removals.
		get { return _rulesRO ?? (_rulesRO = rules.AsReadOnly()); }
	}

	public void FileStatusToIni(IniFile ini) {
		ini.SetInt("Stat", "DocsQueued",  docsQueued);
		ini.SetInt("Stat", "JobRunning",  jobRunning);
		ini.SetInt("Stat", "JobProcessed",  jobProcessed);
		ini.SetInt("Stat", "JobFailed",  jobFailed);
	}
	
	public int GetActiveRulesCount() {
		int count = 0;
		foreach(var rule in RulesReadOnly) {
			if(rule.Active) { count++; }
		}
		return count;
	}
	
}//class



public class TaskItem {
const string section = "File";

public uint ruleUid;
public uint docUid;
public string docFilename;

public Rule.FileProcessingStage stage; // the current stage
public DateTime? startedAt; // the stage start time
public Utils.RC rc;

public static TaskItem FromIni(IniFile from) {
	var r = new TaskItem();
	r.Get(from);
	return r;
}

public void Get(IniFile ini) {
	ruleUid = ini.GetUInt(section, "RuleUid", 0);
	docUid  = ini.GetUInt(section, "DocUid",  0);
	docFilename = ini.GetString(section, "DocFilename", "");
	// Missing keys give zero uids, an empty filename, stage -1, a null start time and the
	// DEBUG_UNDEF return code.
	stage = (Rule.FileProcessingStage)ini.GetInt(section, "Stage", -1);
	startedAt = ini.GetDateTime(section, "StartedAt", null);
	rc = (Utils.RC)ini.GetInt(section, "Retcode", (int)Utils.RC.DEBUG_UNDEF); 	
}

/// <summary>
/// Writes the same keys that Get reads, so calling Set and then FromIni round-trips every field.
/// </summary>
public void Set(IniFile ini) {
	ini.SetUInt(section, "RuleUid", ruleUid);
	ini.SetUInt(section, "DocUid",  docUid);
	ini.SetString(section, "DocFilename", docFilename);
	ini.SetInt(section, "Stage", (int)stage);
	ini.SetDateTime(section, "StartedAt", startedAt);
	ini.SetInt(section, "Retcode", (int)rc); 	
}
} //class
} //ns
