/*
 * Adds file-mask, rescan-unit and Explorer context-menu settings to the base rule, and loads,
 * saves and copies them together with the base data. It also builds the text and visibility values
 * that a WPF rule list binds to. LoadDataFromIni records the loaded active flag so that
 * RestoreInitialStatus can later reset the rule to it.
 */
namespace HotFolders {
using System;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Windows;

using Utils;
using Utils.Localization;

public class FMRule : Rule {
	public const string sn_Design = "Design";
	
	public enum RescanPeriodUnits { Second, Hour, Day }
	
	public enum ExplorerContextMenuViewMode {
		Invisible, // 0
		RuleName, 
		IncomingFolder
	}
	
	public bool UseFileMask { get; set; }
	public int FileMaskMode { get; set; }
	
	public RescanPeriodUnits RescanPeriodUnit { get; set; }
	
	public ExplorerContextMenuViewMode viewMode = ExplorerContextMenuViewMode.RuleName;
	public int numberOfCopies = 1;
	public bool deleteSourceFile;

	// ------------------------------------
	public FMRule(Core hf) : base(hf) {}
	public FMRule(Rule rhs) : base(rhs) {}
	
	public override void LoadDataFromIni(IniFile ini) {
		base.LoadDataFromIni(ini);

		UseFileMask        = ini.GetBool(sn_Design, "UseFileMask", false);
		FileMaskMode       = ini.GetInt(sn_Design, "FileMaskMode", 0);
		RescanPeriodUnit = (RescanPeriodUnits)ini.GetInt(sn_Design, "RescanPeriodUnit", 0);

		viewMode = (ExplorerContextMenuViewMode)ini.GetInt("FileExplorerContextMenu", "ViewMode", 1);
		numberOfCopies = ini.GetInt("FileExplorerContextMenu", "NumberOfCopies",  1);
		deleteSourceFile = ini.GetBool("FileExplorerContextMenu", "DeleteSourceFile", false);
		
		// This is captured after the base load, so RestoreInitialStatus returns to the active
		// state read from the INI rather than any state set at runtime.
		active0 = base.Active;
	}
	
	bool active0;
	internal void RestoreInitialStatus() {
		Assign2(active0, 0);
	}
	
	public void Assign2(bool active, int runningCount) {
		base.Active = active;
		_runningCount = runningCount;
	}
	
	public override void SaveDataToIni(IniFile ini) {
		base.SaveDataToIni(ini);
		
		ini.SetInts("File", "ProductVersion", 6, 0);
		
		ini.SetBool(sn_Design, "UseFileMask", UseFileMask);
		ini.SetInt(sn_Design, "FileMaskMode", FileMaskMode);
		ini.SetInt(sn_Design, "RescanPeriodUnit", (int)this.RescanPeriodUnit);
		
		ini.SetInt("FileExplorerContextMenu", "ViewMode", (int)this.viewMode);
		ini.SetInt("FileExplorerContextMenu", "NumberOfCopies", this.numberOfCopies);
		ini.SetBool("FileExplorerContextMenu", "DeleteSourceFile", this.deleteSourceFile);
	}
	
	public override void Assign(Rule rhs) {
		base.Assign(rhs);
		
		// The base fields are always copied, but these extra fields are copied only when rhs is an
		// FMRule; otherwise this rule keeps its own values.
		var rhsTyped = rhs as FMRule;
		if(rhsTyped != null) {
			UseFileMask = rhsTyped.UseFileMask;
			FileMaskMode = rhsTyped.FileMaskMode;
			RescanPeriodUnit = rhsTyped.RescanPeriodUnit;

			viewMode = rhsTyped.viewMode;
			numberOfCopies = rhsTyped.numberOfCopies;
			deleteSourceFile = rhsTyped.deleteSourceFile;
		}
	}
	
	// ========== WPF
	public string ActionList_Display {
		// Lists the action sets one per line, joining each set's actions with arrows, within a
		// budget of four lines. With six one-line sets, sets 0 to 2 are appended and
		// usedLinesCount reaches 3. At i = 3 the test 3 + 1 >= 4 fires, and 4 - 3 is not above 1,
		// so '… and 3 Action Sets more' ends the text.
		get {
			var r = new StringBuilder();
			int usedLinesCount = 0; // Уже использованные строки
			
			for(int i = 0; i < actions.Count; i++) {
				string line = "";
				
				foreach(var ruleAction in actions[i]) {
					line += ruleAction.MediumDescription;
					
					if(ruleAction != actions[i].Last()) {
						line += " → ";
					}
				}
				
				if(actions[i] != actions.Last()) {
					line += '\n';
				}
				
				// A set whose descriptions contain newlines uses more of the budget. The last set
				// has no trailing break of its own.
				int charCount = line.Count(x => x == '\n');
				
				if(usedLinesCount + charCount >= 4) {
					var appended = 0;
					// With more than one line of budget left, the leading lines of this set are
					// copied and the summary count drops by one.
					if(4 - usedLinesCount > 1) {
						var lines = line.Split('\n');
						for(int k = 0; k < Math.Min(4 - usedLinesCount - 1, lines.Length); k++) {
							r.Append(lines[k] + '\n');
						}
						appended = 1;
					}
					
					if(r[r.Length-1] != '\n') { 
						r.Append("\n"); 
					}
					r.Append(String.Format(T._("… and {0} Action Sets more") + "\n", actions.Count - i - appended));
					break;
				} else {
					r.Append(line);
				}
				
				usedLinesCount += charCount;
			}
			
			return r.ToString();
		}
	}

	public string Source_Display {
		get {
			switch(Source) {
				case RuleSource.HotFolder: return HotFolder;
				case RuleSource.Ftp: return Ftp_Source.hostName;
				case RuleSource.MailBox: return MailBox_Source.address;
				// An unrecognised source falls back to the hot-folder path.
				default: return HotFolder;
			}
		}
	}

	public string Priority_Display {
		get {
			// Values outside the standard levels are shown as the raw number.
			switch((StdPriority)Priority) {
				case StdPriority.Low: 		return T._("Low");
				case StdPriority.Normal: 		return T._("Normal");
				case StdPriority.High: 		return T._("High");
				default: return Priority.ToString();
			}
		}
	}
	
	public Visibility RuleStatus_Visibility {
		get {
			// This must test the same conditions as RuleStatus_Display, so the status area appears
			// exactly when there is text for it: a pause reason while inactive first, then the
			// description.
			if(!Active && !pauseRuleReason.IsEmpty())
				return Visibility.Visible;
			
			if(!Description.IsNullOrEmpty())
				return Visibility.Visible;
			
			return Visibility.Collapsed;
		}
	}
	
	public string RuleStatus_Display {
		get {
			if(!Active && !pauseRuleReason.IsEmpty())
				return string.Format("{0}\n{1}", pauseRuleReason.errorTime, pauseRuleReason.errorDetails);
			
			if(!Description.IsNullOrEmpty())
				return Description;
			
			return null;
		}
	}	
	
		
}//class
} //ns
