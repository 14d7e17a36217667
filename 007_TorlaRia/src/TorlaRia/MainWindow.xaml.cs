/*
 * Code-behind for the main window, which switches between a list of reports and an editor for one
 * report. The editor works on a clone of the chosen report; the bound properties read and write
 * that clone and fall back to defaults when nothing is being edited. Applying registers or updates
 * the scheduler task, then copies the clone back into the listed instance; cancelling simply drops
 * the clone. On entry to the editor, the logged time range is detected on a worker thread and used
 * to clamp and limit the date pickers. The log and ReportList must be assigned before the window
 * loads, because Window_Loaded uses both.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils;
using Utils.Controls;
using Utils.Localization;
using Utils.Styles;

namespace TorlaRia
{
	public partial class MainWindow : Window, INotifyPropertyChanged
	{
		/// <summary>
		/// Clone being edited; all editor bindings read and write this instance, not the one in the
		/// list.
		/// </summary>
		private Report editingReport;
		/// <summary>
		/// Instance held by ReportList; it changes only when Apply copies the clone into it.
		/// </summary>
		private Report originalReport;
		/// <summary>
		/// Decides whether Apply adds the report to the list or only refreshes the existing row.
		/// </summary>
		private bool newReport;
		internal LogEx log;
		internal HotFolders.HFCore hfCore;

		public string ReportName
		{
			get { return editingReport?.Name; }
			set
			{
				if (editingReport != null)
				{
					editingReport.Name = value;
					OnPropertyChanged();
				}
			}
		}

		public string SaveToFilepath
		{
			get { return editingReport?.saveToFilepath; }
			set
			{
				if (editingReport != null)
				{
					editingReport.saveToFilepath = value;
					OnPropertyChanged();
				}
			}
		}

		public Report.From From
		{
			// These defaults are what the editor shows when no report is loaded.
			get { return editingReport?.from ?? Report.From.TodayFromMidnight; }
			set
			{
				if (editingReport != null)
				{
					editingReport.from = value;
					OnPropertyChanged();
				}
			}
		}

		public Report.To To
		{
			get { return editingReport?.to ?? Report.To.Now; }
			set
			{
				if (editingReport != null)
				{
					editingReport.to = value;
					OnPropertyChanged();
				}
			}
		}

		public bool FromIsEnabled
		{
			// Only the Custom date choice enables the picker; the empty setter exists for binding,
			// and the value is refreshed because every change notification passes a null property
			// name.
			get { return From == Report.From.CustomDate; }
			set { }
		}

		public bool ToIsEnabled
		{
			get { return To == Report.To.CustomDate; }
			set { }
		}

		public DateTime FromTime
		{
			// Falls back to the start of the detected log range.
			get { return editingReport?.fromTime ?? StartLoggingTime; }
			set
			{
				if (editingReport != null)
				{
					editingReport.fromTime = value;
					OnPropertyChanged();
				}
			}
		}

		public DateTime ToTime
		{
			get { return editingReport?.toTime ?? DateTime.Now; }
			set
			{
				if (editingReport != null)
				{
					editingReport.toTime = value;
					OnPropertyChanged();
				}
			}
		}

		public bool CompletedJobs
		{
			get { return editingReport?.completedJobs ?? false; }
			set
			{
				if (editingReport != null)
				{
					editingReport.completedJobs = value;
					OnPropertyChanged();
				}
			}
		}

		public bool ErrorJobs
		{
			get { return editingReport?.errorJobs ?? false; }
			set
			{
				if (editingReport != null)
				{
					editingReport.errorJobs = value;
					OnPropertyChanged();
				}
			}
		}

		public Dictionary<string, object> SelectedRules
		{
			get
			{
				// A null rules list means all rules. Ids are turned into rules keyed by name; ids
				// with no matching rule are skipped.
				var selected = new Dictionary<string, object>();
				if (editingReport != null)
				{
					if (editingReport.rules != null)
					{
						foreach (uint ruleId in editingReport.rules)
						{
							var rule = app.GetRuleById(ruleId);
							if (rule != null)
								selected[rule.Name] = rule;
						}
					}
					else
					{
						foreach (HotFolders.Rule rule in app.hfCore.RulesReadOnly)
							selected[rule.Name] = rule;
					}
				}
				return selected;
			}
			set
			{
				if (editingReport != null)
				{
					// Selecting every item is stored as null, meaning all rules. For example, with
					// 5 rules, 5 selected gives null and 3 selected gives a list of 3 ids. This
					// relies on Rules_cbx.ItemsSource, which is set in EditReport, and this branch
					// returns without raising a change.
					if (value.Count == ((Dictionary<string, object>)Rules_cbx.ItemsSource).Count)
					{
						editingReport.rules = null;
						return;
					}
					if (editingReport.rules == null)
						editingReport.rules = new List<uint>();
					editingReport.rules.Clear();
					foreach (var pair in value)
					{
						// Entries whose value is not a Rule add no id.
						var rule = pair.Value as HotFolders.Rule;
						if (rule != null)
							editingReport.rules.Add(rule.Id);
					}
					OnPropertyChanged();
				}
			}
		}

		public bool Schedule
		{
			get { return editingReport?.schedule ?? false; }
			set
			{
				if (editingReport != null)
				{
					editingReport.schedule = value;
					OnPropertyChanged();
				}
			}
		}

		public int RecurDays
		{
			get { return editingReport?.recurDays ?? 1; }
			set
			{
				if (editingReport != null)
				{
					editingReport.recurDays = value;
					OnPropertyChanged();
				}
			}
		}

		public int Hours
		{
			get { return editingReport?.hours ?? 8; }
			set
			{
				if (editingReport != null)
				{
					editingReport.hours = value;
					OnPropertyChanged();
				}
			}
		}

		public int Minutes
		{
			get { return editingReport?.minutes ?? 8; }
			set
			{
				if (editingReport != null)
				{
					editingReport.minutes = value;
					OnPropertyChanged();
				}
			}
		}

		public bool IsDataFilled
		{
			// Reads the text box directly; it is refreshed through the ValueChanged hook added in
			// EditReport.
			get { return !string.IsNullOrWhiteSpace(Filepath_ftb.Text); }
			set { }
		}

		private void EditReport(Report report, bool newReport)
		{
			string GetDefaultReportFolder()
			{
				return LongPath.Combine(LongPath.GetDirectoryName(app.appSettings.FilePath), "Report");
			}

			originalReport = report;
			// Editing a clone lets Cancel discard changes without touching the listed report.
			editingReport = report.Clone();
			this.newReport = newReport;

			// An empty From list marks the first call, so the hooks, combo items and rule
			// dictionary are set up only once. The rule dictionary is built only here.
			if (From_cbx.Items.Count == 0)
			{
				Filepath_ftb.OFD_Description = T._("Save report to", "");
				Filepath_ftb.OFD_ComboBoxFilter = T._("Text file (*.txt)|*.txt|All Files (*.*)|*.*", "");
				Filepath_ftb.OnFileButtonClick_Hook2 += accepted =>
				{
					if (accepted)
						OnPropertyChanged();
				};
				Filepath_ftb.ValueChanged += (sender, args) => OnPropertyChanged();

				PeriodBounds_txt.Text = T._("Please note that you can only select a time period within which the logs were recorded. The logs were saved by TorlaRia within this period:", "");

				From_cbx.Items.Add(new ComboBoxItem { Content = T._("Today (from midnight)", ""), Tag = Report.From.TodayFromMidnight });
				From_cbx.Items.Add(new ComboBoxItem { Content = T._("1 day ago", ""), Tag = Report.From.OneDayAgo });
				From_cbx.Items.Add(new ComboBoxItem { Content = T._("2 days ago", ""), Tag = Report.From.TwoDaysAgo });
				From_cbx.Items.Add(new ComboBoxItem { Content = T._("1 week ago", ""), Tag = Report.From.OneWeekAgo });
				From_cbx.Items.Add(new ComboBoxItem { Content = T._("Custom date", ""), Tag = Report.From.CustomDate });

				To_cbx.Items.Add(new ComboBoxItem { Content = T._("Now", ""), Tag = Report.To.Now });
				To_cbx.Items.Add(new ComboBoxItem { Content = T._("Custom date", ""), Tag = Report.To.CustomDate });

				var allRules = new Dictionary<string, object>();
				foreach (HotFolders.Rule rule in app.hfCore.RulesReadOnly)
					allRules[rule.Name] = rule;
				Rules_cbx.ItemsSource = allRules;
			}

			// A report with no save path gets a "Report" folder next to the settings file and a
			// file name with date and time placeholders. For example, settings in C:\X give
			// C:\X\Report\Report {*Date} {*Time}.txt.
			if (editingReport.saveToFilepath.IsNullOrEmpty())
			{
				editingReport.saveToFilepath = GetDefaultReportFolder();
				SaveToFilepath = LongPath.Combine(editingReport.saveToFilepath, "Report {*Date} {*Time}.txt");
			}

			SetToReportEditorView();
			DetectTimeBounds();
		}

		private async void DetectTimeBounds()
		{
			// Async void: runs the detection on a worker thread. The error text comes out through
			// the captured out variable and is read only after the await.
			BusyIndicator_prg.Visibility = Visibility.Visible;
			string errorDetails = null;
			if (await Task.Run(() => app.DetectTimeBounds(out errorDetails)))
			{
				// FromTime is clamped into the range. For example, with a range of 1–10 March, a
				// FromTime of 20 February becomes 1 March.
				if (FromTime < app.startLoggingTime)
					FromTime = app.startLoggingTime;
				else if (FromTime > app.endLoggingTime)
					FromTime = app.endLoggingTime;

				// A ToTime before the range start is moved to the range end, and one after the end
				// is also moved to the end.
				if (ToTime < app.startLoggingTime)
					ToTime = app.endLoggingTime;
				else if (ToTime > app.endLoggingTime)
					ToTime = app.endLoggingTime;

				From_dtp.DisplayDateStart = app.startLoggingTime;
				From_dtp.DisplayDateEnd = app.endLoggingTime;
				To_dtp.DisplayDateStart = app.startLoggingTime;
				To_dtp.DisplayDateEnd = app.endLoggingTime;
				StartLoggingTime = app.startLoggingTime;
				EndLoggingTime = app.endLoggingTime;
				BusyIndicator_prg.Visibility = Visibility.Hidden;
			}
			else
			{
				BusyIndicator_prg.Visibility = Visibility.Hidden;
				RichMsgBox.Show(errorDetails ?? "Error", T._("Alert", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Error, null, RichMsgBox.Flags.None);
			}
			// The null name refreshes every binding, including StartLoggingTime and
			// EndLoggingTime, which raise no notification of their own.
			OnPropertyChanged();
		}

		private void ApplyChanges_btn_Click(object sender, RoutedEventArgs e)
		{
			bool IsReportNameUnique(Report rep, string name)
			{
				// The name check ignores case and skips the original by reference. A new report is
				// not yet in the list, so its name is compared against every entry.
				return !ReportList.Any(other => !ReferenceEquals(other, rep) && other.Name.Equals(name, StringComparison.InvariantCultureIgnoreCase));
			}

			if (!IsReportNameUnique(originalReport, editingReport.Name))
			{
				RichMsgBox.Show(T._("The report name must be unique in the report list.\nPlease type another report name.", ""), T._("Information", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Information, null, RichMsgBox.Flags.None);
				return;
			}

			bool sameName = originalReport.Name == editingReport.Name;
			bool sameSchedule = originalReport.schedule == editingReport.schedule;
			string schedulerError;
			// With the same name and the same schedule flag, only an existing task is updated.
			// Otherwise the task under the old name is removed, ignoring its error, and the task
			// is registered again if scheduling is on.
			if (sameName && sameSchedule)
			{
				string updateError;
				if (editingReport.schedule && !editingReport.AddOrUpdateTaskInScheduler(out updateError))
				{
					log.Error("Update task data: \"" + editingReport.Name + "\" failed\n" + updateError);
					// Returning here skips Assign, so the listed report stays unchanged and the
					// editor stays open.
					return;
				}
			}
			else
			{
				string removeError;
				originalReport.RemoveFromTaskScheduler(out removeError);
				string registerError;
				if (editingReport.schedule && !editingReport.AddOrUpdateTaskInScheduler(out registerError))
				{
					log.Error("Registration task : \"" + editingReport.Name + "\" failed\n" + registerError);
					return;
				}
			}

			// Copies the edits into the listed instance, so references to it keep pointing at the
			// same object.
			originalReport.Assign(editingReport);
			if (newReport)
			{
				ReportList.Add(originalReport);
				OnPropertyChanged();
			}
			else
			{
				// Existing rows are redrawn by resetting ItemsSource in RefreshList.
				RefreshList();
			}

			// A scheduler status failure is only shown; the changes are already applied and the
			// view still returns to the list.
			if (!originalReport.ActualizeSchedulerInfo(out schedulerError))
				RichMsgBox.Show("Task scheduler: " + schedulerError, T._("Alert", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Error, null, RichMsgBox.Flags.None);

			SetToReportListView();
			log.Info("Settings changed for report: \"" + editingReport.Name + "\"");
		}

		private void Cancel_btn_Click(object sender, RoutedEventArgs e)
		{
			// The clone is dropped; the original was never modified.
			SetToReportListView();
		}

		private async void CreateReportFile_btn_Click(object sender, RoutedEventArgs e)
		{
			BusyIndicator_prg.Visibility = Visibility.Visible;
			string errorDetails = null;
			string path = null;
			// Builds the report from the clone, so values not yet applied are used.
			bool created = await Task.Run(() => app.CreateReport(editingReport, out errorDetails, out path));
			BusyIndicator_prg.Visibility = Visibility.Hidden;
			if (created)
			{
				log.Info("Report \"" + editingReport.Name + "\" created. \"" + path + "\"");
				// Opens the created file's location in the shell.
				Win32.ExploreFile(Application.Current.MainWindow.GetWindowHandle(), path);
			}
			else
			{
				log.Warning("Can not create report \"" + editingReport.Name + "\"");
				RichMsgBox.Show(errorDetails, T._("Alert", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Error, null, RichMsgBox.Flags.None);
			}
		}

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// No caller-name attribute is used, so every call here passes null and WPF re-reads all
		/// bindings. The computed properties with empty setters depend on this.
		/// </summary>
		protected virtual void OnPropertyChanged(string propertyName = null)
		{
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		public ObservableCollection<Report> ReportList { get; internal set; }

		public string StatisticText
		{
			get
			{
				if (ReportList.Count != 0)
					return string.Format(T._("{0} report(s) in the list", ""), ReportList.Count);
				return T._("List of reports is empty", "");
			}
			set { }
		}

		/// <summary>
		/// The constructor replaces this static command for each new window.
		/// </summary>
		public static RoutedCommand RemoveReport_Command { get; set; }

		/// <summary>
		/// MinValue and MaxValue stand until DetectTimeBounds succeeds.
		/// </summary>
		public DateTime StartLoggingTime { get; set; } = DateTime.MinValue;

		public DateTime EndLoggingTime { get; set; } = DateTime.MaxValue;

		/// <summary>
		/// The field initializer runs before the constructor body, so app is already set for
		/// SetWindowStyle.
		/// </summary>
		internal App app = Application.Current as App;

		public MainWindow()
		{
			app.SetWindowStyle(this, WindowChrome_Style.WindowKind.Main);
			RemoveReport_Command = new RoutedCommand("RemoveReport_Command", typeof(MainWindow));
			InitializeComponent();
		}

		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			log.Info("MainWindow loaded");
			if (Win32.IsRunAsAdmin())
				Title += T._(" - Running as admin", "");

			app.SetWindowStyle_WinLoaded(this, WindowChrome_Style.WindowKind.Main);

			log.Info("Start-RP-log converted to regular log");
			// The startup log is attached as a sublog of a new record; the record is written only
			// after the regular log is set up.
			var startupRec = log.NewRec_Details("RP.Startup").AddSublogXml(log.Path, null);
			// RemoveAtExit stays true while Setup runs and is reset only after Setup succeeds.
			log.RemoveAtExit = true;

			string setupError, logPath;
			if (!log.Setup(this, false, out setupError, out logPath))
			{
				string message = string.Format(T._("Can't create {0} log file.\nPlease, check write access for folder: \"{1}\"\n{2}\n\n", ""), "TorlaRia", LongPath.GetDirectoryName(logPath), setupError);
				if (!setupError.IsNullOrEmpty())
					message += setupError;
				// The message is shown only in standalone mode; either way the process ends with
				// exit code 0.
				if (app.isStandalone)
					RichMsgBox.Show(message, T._("Alert", ""), RichMsgBox.ButtonKind.OK, MessageBoxImage.Error, null, RichMsgBox.Flags.None);
				Win32.KillCurrentProcess(0);
			}
			log.RemoveAtExit = false;
			startupRec.Write();

			// ReportList must already be assigned, since its internal setter is never called here.
			ReportList_view.ItemsSource = ReportList;
			RefreshSchedulerInfo();
		}

		private void RefreshSchedulerInfo()
		{
			// Scheduler errors for each report are ignored; the list is redrawn once at the end.
			foreach (var report in ReportList)
			{
				string schedulerError;
				report.ActualizeSchedulerInfo(out schedulerError);
			}
			RefreshList();
		}

		private void Window_Closing(object sender, CancelEventArgs e)
		{
			app.CLeanup();
		}

		private void CreateReport_btn_Click(object sender, RoutedEventArgs e)
		{
			var report = new Report();
			// A new report takes its values from an empty IniFile at index 0.
			report.Get(new IniFile(), 0);
			EditReport(report, true);
		}

		private void RemoveReport_Command_Execute(object sender, ExecutedRoutedEventArgs e)
		{
			RemoveSelectedReports();
		}

		private void Delete_btn_Click(object sender, RoutedEventArgs e)
		{
			RemoveSelectedReports();
		}

		private void RemoveSelectedReports()
		{
			// The selection is copied first, because removing items from ReportList changes
			// SelectedItems while the loop runs.
			var selected = ReportList_view.SelectedItems.Cast<Report>().ToList();
			if (selected.IsNullOrEmpty())
				return;

			// The prompt names only the first selected report, even when several are removed.
			if (RichMsgBox.Show(string.Format(T._("Do you really want to remove the Report\n\"{0}\" ?", ""), selected[0].Name), T._("Confirm", ""), RichMsgBox.ButtonKind.YesNo, MessageBoxImage.Question, null, RichMsgBox.Flags.None) == RichMsgBox.Result.Yes)
			{
				foreach (var report in selected)
				{
					// Only scheduled reports have their task removed, and removal errors are
					// ignored.
					if (report.schedule)
					{
						string removeError;
						report.RemoveFromTaskScheduler(out removeError);
					}
					ReportList.Remove(report);
				}
			}
			// Raised even when the user answers No, which refreshes StatisticText.
			OnPropertyChanged();
		}

		private void RefreshList_btn_Click(object sender, RoutedEventArgs e)
		{
			RefreshSchedulerInfo();
		}

		private void Edit_btn_Click(object sender, RoutedEventArgs e)
		{
			var report = ReportList_view.SelectedItem as Report;
			if (report != null)
				EditReport(report, false);
		}

		private void ReportRow_DoubleClick(object sender, MouseButtonEventArgs e)
		{
			// Walks up from the clicked element to its row, so double-clicks on the header or on
			// empty space open nothing.
			var row = Utils.Func.FindVisualAncestor(e.OriginalSource as DependencyObject, x => x is ListViewItem) as ListViewItem;
			if (row != null)
			{
				var report = row.DataContext as Report;
				if (report != null)
				{
					e.Handled = true;
					EditReport(report, false);
				}
			}
		}

		private void SetToReportEditorView()
		{
			// The visibility switch is grouped between BeginInit and EndInit.
			BeginInit();
			ReportList_grd.Visibility = Visibility.Collapsed;
			LeftPanel_grd.Visibility = Visibility.Collapsed;
			ReportEdit_grd.Visibility = Visibility.Visible;
			LeftPanelBackward_grd.Visibility = Visibility.Visible;
			EndInit();
		}

		private void SetToReportListView()
		{
			BeginInit();
			ReportEdit_grd.Visibility = Visibility.Collapsed;
			LeftPanelBackward_grd.Visibility = Visibility.Collapsed;
			ReportList_grd.Visibility = Visibility.Visible;
			LeftPanel_grd.Visibility = Visibility.Visible;
			EndInit();
		}

		private void RefreshList()
		{
			// Resetting ItemsSource makes the list re-read every item; the selection is restored
			// by index afterwards.
			int selectedIndex = ReportList_view.SelectedIndex;
			ReportList_view.ItemsSource = null;
			ReportList_view.ItemsSource = ReportList;
			ReportList_view.SelectedIndex = selectedIndex;
		}
	}
}
