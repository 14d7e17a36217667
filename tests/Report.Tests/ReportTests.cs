/*
 * Two xUnit checks of Report: a round trip of two reports through IniFile text, and the period
 * check of IsDataValid. Each Report first takes what Get reads from an empty IniFile. Fields the
 * test leaves unset keep those values, as the checks on errorJobs and on the second report show.
 */
using System;
using System.Collections.Generic;
using TorlaRia;
using Utils;
using Xunit;

public class ReportTests
{
	// The report list is kept in the Report app's settings as one INI section per report
	// (RPSettings.DoSave / DoLoad): written, saved as text and read back until the first gap.
	[Fact]
	public void ReportListWrittenToIniReadsBack()
	{
		var daily = new Report();
		daily.Get(new IniFile(), 0);
		daily.Name = "Daily errors";
		daily.saveToFilepath = @"C:\Reports\Daily {*Date}.txt";
		daily.from = Report.From.CustomDate;
		daily.fromTime = new DateTime(2026, 3, 1, 6, 30, 0);
		daily.to = Report.To.CustomDate;
		daily.toTime = new DateTime(2026, 3, 2, 18, 0, 0);
		daily.rules = new List<uint> { 0xFC000001, 7 };
		daily.completedJobs = false;
		daily.schedule = true;
		daily.recurDays = 2; daily.hours = 23; daily.minutes = 45;
		var all = new Report();
		all.Get(new IniFile(), 0);
		all.Name = "All jobs";

		var ini = new IniFile();
		daily.Set(ini, 0);
		all.Set(ini, 1);
		// Going through ToString and FromString tests the saved text form, not only the in-memory
		// IniFile.
		var read = IniFile.FromString(ini.ToString());

		var r = Report.TryGetFromIni(read, 0);
		Assert.Equal("Daily errors", r.Name);
		Assert.Equal(daily.saveToFilepath, r.saveToFilepath);
		Assert.Equal(Report.From.CustomDate, r.from);
		Assert.Equal(daily.fromTime, r.fromTime);
		Assert.Equal(Report.To.CustomDate, r.to);
		Assert.Equal(daily.toTime, r.toTime);
		Assert.Equal(new List<uint> { 0xFC000001, 7 }, r.rules);
		Assert.False(r.completedJobs);
		// errorJobs was never set on daily, so true here is the value Get read from the empty
		// IniFile.
		Assert.True(r.errorJobs);
		Assert.True(r.schedule);
		Assert.Equal((2, 23, 45), (r.recurDays, r.hours, r.minutes));
		var r1 = Report.TryGetFromIni(read, 1);
		Assert.Equal("All jobs", r1.Name);
		// The second report only had its name set, so rules stays null and from stays
		// TodayFromMidnight after the round trip.
		Assert.Null(r1.rules);
		Assert.Equal(Report.From.TodayFromMidnight, r1.from);
		// Only indexes 0 and 1 were written, so index 2 is the first gap and gives null.
		Assert.Null(Report.TryGetFromIni(read, 2));
	}

	[Fact]
	public void PeriodEndingBeforeItStartsIsRefused()
	{
		var report = new Report();
		report.Get(new IniFile(), 0);
		report.saveToFilepath = "/tmp/report.txt";
		report.from = Report.From.CustomDate;
		report.to = Report.To.CustomDate;
		report.fromTime = new DateTime(2026, 3, 2);
		report.toTime = new DateTime(2026, 3, 1);

		// Here fromTime, 2 March, lies after toTime, 1 March, and the error text must mention the
		// period.
		Assert.False(report.IsDataValid(out var error));
		Assert.Contains("period", error);
		// With toTime on 3 March, one day after fromTime, the same report passes, so the period
		// was the only thing refused.
		report.toTime = new DateTime(2026, 3, 3);
		Assert.True(report.IsDataValid(out error));
	}
}
