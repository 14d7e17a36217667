using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

using T = Utils.Localization.T;
using Utils;

namespace TorlaRia {
  /// <summary>
  /// One report definition of the report list: where the text report goes, the period and rules it
  /// covers, which jobs it lists, and the Windows Task Scheduler task that builds it silently
  /// ("-silent -name &lt;Name&gt;"). Stored in the RPSettings file as section "Report&lt;index&gt;".
  /// </summary>
  public class Report {
    public enum From { TodayFromMidnight = 0, OneDayAgo, TwoDaysAgo, OneWeekAgo, CustomDate = -1 }
    public enum To { Now = 0, CustomDate = -1 }

    /// <summary>
    /// A property, because the report list binds its column to it.
    /// </summary>
    public String Name { get; set; }
    internal String saveToFilepath;
    internal From from;
    internal To to;
    internal DateTime? fromTime, toTime;
    /// <summary>
    /// Rule ids to report on; null means all rules.
    /// </summary>
    internal List<uint> rules;
    internal bool completedJobs, errorJobs;
    internal bool schedule;
    internal int recurDays, hours, minutes;

    const string sectionPrefix= "Report";
    /// <summary>
    /// The reports' tasks are kept together in this Task Scheduler folder.
    /// </summary>
    const string taskFolder= "\\" + App.FMREPORT_NAME + "\\";

    internal string TaskName => taskFolder + Name;

    internal static Report TryGetFromIni(IniFile ini, int index) {
      if(!ini.SectionExists(sectionPrefix + index))
        return null;
      var r= new Report();
      r.Get(ini, index);
      return r;
    }

    /// <summary>
    /// Missing keys take the defaults of a new report, so an empty IniFile gives one.
    /// </summary>
    internal void Get(IniFile ini, int index) {
      var sn= sectionPrefix + index;
      Name= ini.GetString(sn, "Name", T._("Report"));
      saveToFilepath= ini.GetString(sn, "SaveTo", "");
      from= ini.GetEnum(sn, "From", From.TodayFromMidnight);
      to= ini.GetEnum(sn, "To", To.Now);
      fromTime= ini.GetDateTime(sn, "FromTime", null);
      toTime= ini.GetDateTime(sn, "ToTime", null);
      var ids= ini.GetString(sn, "Rules", null);
      rules= ids?.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => uint.Parse(s.Trim(), CultureInfo.InvariantCulture)).ToList();
      completedJobs= ini.GetBool(sn, "CompletedJobs", true);
      errorJobs= ini.GetBool(sn, "ErrorJobs", true);
      schedule= ini.GetBool(sn, "Schedule", false);
      recurDays= ini.GetInt(sn, "RecurDays", 1);
      hours= ini.GetInt(sn, "Hours", 8);
      minutes= ini.GetInt(sn, "Minutes", 0);
    }

    internal void Set(IniFile ini, int index) {
      var sn= sectionPrefix + index;
      ini.SetString(sn, "Name", Name);
      ini.SetString(sn, "SaveTo", saveToFilepath);
      ini.SetEnum(sn, "From", from);
      ini.SetEnum(sn, "To", to);
      ini.SetDateTime(sn, "FromTime", fromTime);
      ini.SetDateTime(sn, "ToTime", toTime);
      // No key means all rules.
      if(rules != null)
        ini.SetString(sn, "Rules", String.Join(",", rules));
      ini.SetBool(sn, "CompletedJobs", completedJobs);
      ini.SetBool(sn, "ErrorJobs", errorJobs);
      ini.SetBool(sn, "Schedule", schedule);
      ini.SetInt(sn, "RecurDays", recurDays);
      ini.SetInt(sn, "Hours", hours);
      ini.SetInt(sn, "Minutes", minutes);
    }

    internal Report Clone() {
      var r= new Report();
      r.Assign(this);
      return r;
    }

    /// <summary>
    /// The rule list is copied, so editing the copy leaves this report's list alone.
    /// </summary>
    internal void Assign(Report rhs) {
      Name= rhs.Name;
      saveToFilepath= rhs.saveToFilepath;
      from= rhs.from;  to= rhs.to;
      fromTime= rhs.fromTime;  toTime= rhs.toTime;
      rules= rhs.rules == null ? null : new List<uint>(rhs.rules);
      completedJobs= rhs.completedJobs;  errorJobs= rhs.errorJobs;
      schedule= rhs.schedule;  recurDays= rhs.recurDays;  hours= rhs.hours;  minutes= rhs.minutes;
    }

    internal bool IsDataValid(out string errorDetails) {
      errorDetails= null;
      if(String.IsNullOrWhiteSpace(Name))
        errorDetails= T._("Please type the report name.");
      else if(String.IsNullOrWhiteSpace(saveToFilepath))
        errorDetails= T._("Please select the file to save the report to.");
      else if(!completedJobs && !errorJobs)
        errorDetails= T._("Please select the jobs to report: completed jobs, jobs with errors or both.");
      else if(from == From.CustomDate && to == To.CustomDate && fromTime != null && toTime != null && fromTime > toTime)
        errorDetails= T._("The start of the period is later than its end. Please select another period.");
      else if(schedule && (recurDays < 1 || recurDays > 365 || hours < 0 || hours > 23 || minutes < 0 || minutes > 59))
        errorDetails= T._("Invalid schedule: the report can be created every 1 to 365 days, at hours 0-23 and minutes 0-59.");
      return errorDetails == null;
    }

    /// <summary>
    /// Registers (or replaces) the task that starts this program as "-silent -name &lt;Name&gt;" every
    /// recurDays days at hours:minutes.
    /// </summary>
    internal bool AddOrUpdateTaskInScheduler(out string errorDetails) {
      if(!IsDataValid(out errorDetails))
        return false;
      var exe= System.Reflection.Assembly.GetEntryAssembly().Location;
      var run= $"\\\"{exe}\\\" -silent -name \\\"{Name}\\\"";
      return RunSchTasks($"/Create /F /TN \"{TaskName}\" /TR \"{run}\" /SC DAILY /MO {recurDays} /ST {hours:00}:{minutes:00}", out _, out errorDetails) == 0;
    }

    internal bool RemoveFromTaskScheduler(out string errorDetails) {
      return RunSchTasks($"/Delete /F /TN \"{TaskName}\"", out _, out errorDetails) == 0;
    }

    /// <summary>
    /// Reads this report's task back from the Task Scheduler: schedule, recurDays, hours and minutes
    /// then tell what the scheduler holds. A report without a task is not scheduled; that is an
    /// error only when the report expected one.
    /// </summary>
    internal bool ActualizeSchedulerInfo(out string errorDetails) {
      var exitCode= RunSchTasks($"/Query /TN \"{TaskName}\" /XML ONE", out var xml, out errorDetails);
      if(exitCode < 0)
        return false;
      if(exitCode != 0) {
        var expected= schedule;
        schedule= false;
        if(!expected)
          errorDetails= null;
        return !expected;
      }
      var start= Regex.Match(xml, @"<StartBoundary>\s*([^<]+?)\s*</StartBoundary>");
      var interval= Regex.Match(xml, @"<DaysInterval>\s*(\d+)\s*</DaysInterval>");
      if(!start.Success || !interval.Success || !DateTime.TryParse(start.Groups[1].Value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var at)) {
        errorDetails= $"{T._("The task is not a daily task")}: \"{TaskName}\"";
        return false;
      }
      schedule= !Regex.IsMatch(xml, @"<Settings>.*<Enabled>\s*false\s*</Enabled>", RegexOptions.Singleline);
      recurDays= int.Parse(interval.Groups[1].Value, CultureInfo.InvariantCulture);
      hours= at.Hour;
      minutes= at.Minute;
      return true;
    }

    /// <summary>
    /// Runs schtasks.exe without a window and returns its exit code, or -1 when it cannot be
    /// started; errorDetails holds its message unless it exits with 0. The output is UTF-16 or
    /// the console code page, depending on the Windows version.
    /// </summary>
    static int RunSchTasks(string arguments, out string output, out string errorDetails) {
      output= null;
      var psi= new ProcessStartInfo("schtasks.exe", arguments) {
        UseShellExecute= false, CreateNoWindow= true, RedirectStandardOutput= true, RedirectStandardError= true
      };
      try {
        using(var p= Process.Start(psi)) {
          var stderr= p.StandardError.ReadToEndAsync();
          var ms= new System.IO.MemoryStream();
          p.StandardOutput.BaseStream.CopyTo(ms);
          p.WaitForExit();
          var bytes= ms.ToArray();
          output= (bytes.Length > 1 && bytes[1] == 0 ? Encoding.Unicode : Encoding.Default).GetString(bytes);
          errorDetails= p.ExitCode == 0 ? null : $"schtasks {arguments}: {stderr.Result.Trim()}";
          return p.ExitCode;
        }
      } catch(Exception e) {
        errorDetails= $"schtasks.exe: {e.Message}";
        return -1;
      }
    }
  }
}
