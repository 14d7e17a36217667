/*
 * Extends the base rule with file-mask options, a rescan period unit and File Explorer
 * context-menu options, and adds read-only display strings for list views. LoadDataFromIni,
 * SaveDataToIni and Assign each call the base version first and then handle the extra values, so
 * both INI methods use the same sections and keys. The Active value read at load time is kept, so
 * RestoreInitialStatus can later reset the rule to it with a running count of zero.
 */
using System;
using System.Linq;

using Utils;
using Utils.Localization;

using static Utils.Localization.T;



namespace HotFolders {
/*****************************************************/
public class FMRule : Rule
{
	public FMRule(Core hf):
		base(hf)
	{
	}

	public FMRule(Rule rhs):
		base(rhs)
	{
	}


	public const string sn_Design = "Design";

	public bool UseFileMask { get; set; }
	public int FileMaskMode { get; set; }
	public RescanPeriodUnits RescanPeriodUnit { get; set; }


	public override void LoadDataFromIni(IniFile ini)
	{
		base.LoadDataFromIni(ini);

		UseFileMask =								ini.GetBool(sn_Design, "UseFileMask",							false);
		FileMaskMode =								ini.GetInt (sn_Design, "FileMaskMode",							0);
		// Enum values are stored as plain ints and cast back without a range check, so an unknown
		// number stays in the property as it is.
		RescanPeriodUnit =					(RescanPeriodUnits) ini.GetInt (sn_Design, "RescanPeriodUnit",							0);

		viewMode =						(ExplorerContextMenuViewMode)ini.GetInt("FileExplorerContextMenu", "ViewMode", (int)ExplorerContextMenuViewMode.RuleName);
		numberOfCopies =							ini.GetInt ("FileExplorerContextMenu", "NumberOfCopies", 1);
		deleteSourceFile =						ini.GetBool("FileExplorerContextMenu", "DeleteSourceFile", false);

		// Captured after the base load, so it holds the Active value from the INI and not any
		// later change.
		active0 = Active;
	}

	internal void RestoreInitialStatus()
	{
		Assign2(active0, 0);
	}

	public void Assign2(bool active, int runningCount)
	{
		Active       =  active;
		_runningCount =  runningCount;
	}

	public override void SaveDataToIni(IniFile ini)
	{
		base.SaveDataToIni(ini);

		// Always writes the fixed version pair 6, 0 together with the rule data.
		ini.SetInts(																"File",							"ProductVersion",						new int[2] {6, 0} );

		ini.SetBool(sn_Design,							"UseFileMask",							UseFileMask);
		ini.SetInt (sn_Design,							"FileMaskMode",							FileMaskMode);
		ini.SetInt (sn_Design,							"RescanPeriodUnit",					(int)RescanPeriodUnit);

		ini.SetInt ("FileExplorerContextMenu",							"ViewMode",(int)viewMode);
		ini.SetInt ("FileExplorerContextMenu",							"NumberOfCopies",							numberOfCopies);
		ini.SetBool("FileExplorerContextMenu","DeleteSourceFile",					deleteSourceFile);
	}


	public override void Assign(Rule rhs)
	{
		base.Assign(rhs);

		// When rhs is only a base Rule, the extra values of this rule keep their current values.
		var a = rhs as FMRule;
		if (a != null)
		{
			UseFileMask =					a.UseFileMask;
			FileMaskMode =					a.FileMaskMode;
			RescanPeriodUnit =		a.RescanPeriodUnit;
			viewMode =						a.viewMode;
			numberOfCopies =								a.numberOfCopies;
			deleteSourceFile =		a.deleteSourceFile;
		}
	}





	public enum ExplorerContextMenuViewMode
	{
		Invisible,
		RuleName,
		IncomingFolder
	};

	public ExplorerContextMenuViewMode viewMode =	ExplorerContextMenuViewMode.RuleName;
	public int numberOfCopies =		1;
	public bool deleteSourceFile;
	public enum RescanPeriodUnits
	{
		Second,
		Hour,
		Day
	}

	private bool active0;


	public string ActionList_Display
	{
		get {
			var str		= new System.Text.StringBuilder();
			int lines	= 0;
			// Each action set becomes one line of its actions joined by arrows, with at most four
			// lines in total and the rest folded into a count line. Example with six one-line
			// sets: sets 0 to 2 bring lines to 3; set 3 makes lines+k1 reach 4 with 4-lines equal
			// to 1, so nothing more is copied and the text ends with the count 6-3-0 = 3.
			for (int k = 0; k < actions.Count; k++)
			{
				string str1 = "";
				foreach(var act in actions[k])
				{
					str1 += act.MediumDescription;
					if (act != actions[k].Last())
						str1 += " → ";
				}
				if (actions[k] != actions.Last())
					str1 += "\n";

				int k1 = str1.Count(x=>x=='\n');
				if (lines+k1 >= 4)
				{
					int k2 = 0;
					// With room for two or more lines, the first lines of this set are copied and
					// k2 = 1 counts the set as shown, so the remaining count drops by one.
					if (4-lines > 1)
					{
						var arr = str1.Split(new [] {'\n'});
						for (int n = 0; n < Math.Min(4-lines-1,arr.Length); n++)
						{
							str.Append(arr[n] + "\n");
						}
						k2 = 1;
					}

					if (str[str.Length-1] != '\n')
						str.Append("\n");
					str.Append(string.Format(_("… and {0} Action Sets more") + "\n", actions.Count-k-k2));
					break;
				}
				else
				{
					str.Append(str1);
					lines += k1;
				}
			}
			return str.ToString();
		}
	}


	public string Source_Display
	{
		get {
			switch (Source)
			{
				case RuleSource.Folder:	return HotFolder;
                case RuleSource.Ftp:		return Ftp_Source.hostName;
                case RuleSource.MailBox:	return MailBox_Source.userName;
				default:					return HotFolder;
			}
		}
	}


	public string Priority_Display
	{
		get {
			var prio = (StdPriority)Priority;
			switch (prio)
			{
				case StdPriority.Low:		return _("Low");
				case StdPriority.Normal:	return _("Normal");
				case StdPriority.High:		return _("High");
			}
			return Priority.ToString();
		}
	}

    public System.Windows.Visibility RuleStatus_Visibility
    {
        get
        {
			// Both status properties test a pause reason first and the description second, so the
			// row is visible exactly when RuleStatus_Display returns text rather than null.
			if (!Active && !pauseRuleReason.IsEmpty())
                return System.Windows.Visibility.Visible;
			if (!string.IsNullOrEmpty(Description))
				return System.Windows.Visibility.Visible;
			return System.Windows.Visibility.Collapsed;
		}
	}
	public string RuleStatus_Display
	{
		get {
			if (!Active && !pauseRuleReason.IsEmpty())
			{
				return $"{pauseRuleReason.errorTime}\n{pauseRuleReason.errorDetails}";
			}
			else if (!string.IsNullOrEmpty(Description))
				return Description;
			return null;
		}
	}
}
}
