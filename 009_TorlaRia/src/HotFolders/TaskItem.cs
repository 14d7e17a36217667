/*
 * Holds one document task: its rule and document ids, file name, stage, start time and return
 * code. Get and Set read and write these under the File section with matching keys, so calling Set
 * and then Get gives back the same values.
 */
using System;
using System.Linq;
using System.Text;

using Utils;

namespace HotFolders {
public class TaskItem
{
	public uint ruleUid;
	public uint docUid;
	public string docFilename;
	public Rule.FileProcessingStage stage;

	public DateTime? startedAt;
	public RC		rc;

	const string section = "File";

	public static TaskItem FromIni(IniFile from)
	{
		var item = new TaskItem();
		item.Get(from);
		return item;
	}

	public void Get(IniFile ini)
	{
		ruleUid			=			ini.GetUInt	(section, "RuleUid", 0);
		docUid			=			ini.GetUInt	(section, "DocUid", 0);
		docFilename		=			ini.GetString(section, "DocFilename", "");
		// Missing keys give ids of 0, an empty name, stage -1, no start time and RC.DEBUG_UNDEF.
		stage			= (Rule.FileProcessingStage)ini.GetInt	(section, "Stage", -1);
		startedAt		=			ini.GetDateTime(section, "StartedAt", null);
		rc				= (RC)		ini.GetInt	(section, "Retcode", (int)RC.DEBUG_UNDEF);
	}

	public void Set(IniFile ini)
	{
		ini.SetUInt	(section, "RuleUid", ruleUid);
		ini.SetUInt	(section, "DocUid", docUid);
		ini.SetString(section, "DocFilename", docFilename);
		ini.SetInt	(section, "Stage", (int)stage);
		ini.SetDateTime(section, "StartedAt", startedAt);
		ini.SetInt	(section, "Retcode", (int)rc);
	}
}
}
