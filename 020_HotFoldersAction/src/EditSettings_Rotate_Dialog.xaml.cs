/*
 * Lets the user edit the rotate settings. The constructor builds two INI snapshots through the
 * base class. currentSettings gets the converter settings of d, then the rotate data.
 * defaultSettings is built the same way from a fresh converter and a fresh Data. The regular view
 * maps the radio buttons and page-range box to a Tp_RotatePages held in rotData under the "Rotate"
 * section. The extended view fills a property grid from d.data. OK reads currentSettings back into
 * d.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Utils;
using Utils.Controls;
using TaskProcessor.Communicator;
using Utils.Localization;
using static TaskProcessor.Communicator.Enums;

namespace HotFolders.Action
{
	// ReplaceTP
	using Communicator = TaskProcessor.Communicator.Communicator;
	using S_All = TaskProcessor.Communicator.SpecialSettings.S_All;

	/// <summary>
	/// Interaction logic for EditSetting_Rotate.xaml
	/// </summary>
	public partial class EditSettings_Rotate_Dialog : PluginAction_SettingsDialogBase
	{
		#region Ctor
		private Rotate_SubAction.Data d;
		private ActionSettings settings;

		/// <summary>
		/// Constructor
		/// </summary>
		public EditSettings_Rotate_Dialog(Rotate_SubAction data, Rotate_SubAction.Data d, EditSettingsData esdata)
		{
			this.d = d;
			settings = esdata.settings;
			customizeDialog = esdata.customizeDialog;
			Icon = data.Image as ImageSource;
			InitializeComponent();
			if(esdata.additionalResourceDict!=null)
				Resources.MergedDictionaries.Add(new ResourceDictionary() { Source = new Uri(esdata.additionalResourceDict, UriKind.Absolute) });
			
			psh = d;
			
			// This init variables are required for testing of the dialog
			extended_pg = Extended_pg;
			regular_grd = Regular_grd;
			extended_grd = Extended_grd;
			delim = Delim;

			// A saved size is applied only when no customizeDialog is given and both stored sizes
			// are positive, so the default of -1 keeps the XAML size.
			if(customizeDialog == null && d.dialogWidth > 0 && d.dialogHeight > 0)
			{
				BeginInit();
				Width = d.dialogWidth;
				Height = d.dialogHeight;
				EndInit();
			}
			
			Extended_pg.ShowSearchPanel = true;

			Warning_ttp.ToolTip = T._("Arbitrary angles are supported for raster images only. For PDFs, please use 90° increment rotation (90°, 180°, 270°).");

			// The converter settings are written before the rotate data, so one INI holds both.
			d.tpc.SaveSettings(currentSettings);
			Rotate_SubAction.Data.Settings_ToIni(d, currentSettings);
			
			// The defaults come from a new converter on the same SerializableSettings, not from d.
			// Passing them through a default Data gives defaultSettings the same keys as
			// currentSettings. The task-processor defaults are then swapped for FM defaults.
			new Rotate_SubAction.TP_Converter(settings.ss).SaveSettings(defaultSettings);
			Rotate_SubAction.Data defData = new Rotate_SubAction.Data(new ActionSettings() { ss=settings.ss });
			Rotate_SubAction.Data.Settings_FromIni(defData, defaultSettings);
			Rotate_SubAction.Data.Settings_ToIni(defData, defaultSettings);
			PluginAction_Base.ReplaceTPDefaultsToFMDefaults(defaultSettings, settings.ss);
			
			FillCurrentView();
			
			On_Ctor_Finished(Grid_grd);
		}
		#endregion
		#region Event handlers
		private void Window_Loaded(object sender, RoutedEventArgs e)
		{
			On_Window_Loaded();
		}
		private void Ok_btn_Click(object sender, RoutedEventArgs e)
		{
			On_Ok_btn_Clicked(() => Rotate_SubAction.Data.Settings_FromIni(d, currentSettings));
		}

		protected override void RegularViewToIni(IniFile ini)
		{
			// A null IsChecked counts as "all pages". A blank or whitespace-only range also falls
			// back to "all", and other text is trimmed, so " 1-3 " is stored as "1-3".
			if(AllPages_rbt.IsChecked ?? true)
				rotData.pageRange = "all";
			else
				rotData.pageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();

			rotData.Set(ini, "Rotate");
		}

		protected override void RegularViewFromIni(IniFile ini)
		{
			rotData = Tp_RotatePages.FromIni(ini, "Rotate");
			// "all" is the sentinel for every page. It selects the first radio button and leaves
			// the range box empty rather than showing the word.
			AllPages_rbt.IsChecked = (rotData.pageRange == "all");
			PageRange_rbt.IsChecked = !AllPages_rbt.IsChecked;
			PageRange_edt.Text = rotData.pageRange == "all" ? "" : rotData.pageRange;
			// A null property name tells bindings that every property changed, so the view reloads
			// from the new rotData.
			OnPropertyChanged(null);
		}
		protected override void ExtendedViewFromIni(IniFile ini)
		{
			PropertyItemList lst = new PropertyItemList();
			d.data.SetToPIL(lst, ini);

			Extended_pg.FromList(lst);
		}
		#endregion

		#region Properties
		private Tp_RotatePages rotData;
		
		/// <summary>
		/// Rotation anlge. This value may take all the positives values. The action does not support the negative values.
		/// </summary>
		public int Angle
		{
			get => rotData.angle;
			set { rotData.angle = value; }
		}
		
		/// <summary>
		/// Indicates whether rotation is clockwise or counter clockwise
		/// </summary>
		public bool Clockwise
		{
			get => rotData.rotationClockwise;
			set { rotData.rotationClockwise = value; }
		}
		
		/// <summary>
		/// Indicates whether ind how rotation will be applied.
		/// True - rotate all pages. Fase - rotae pages from the Page range
		/// </summary>
		public bool AllPages { get; set; }
		
		/// <summary>
		/// Gets or sets page range to the which rotate will be appliend
		/// </summary>
		public string PageRange
		{
			get => rotData.pageRange;
			set { rotData.pageRange = value; }
		}
		#endregion

		#region Event Handlers

		private void ArbitraryAngle_rbt_Click(object sender, RoutedEventArgs e)
		{
			// Choosing an arbitrary angle keeps the current Angle and only refreshes the bindings.
			OnPropertyChanged(null);
		}

		private void Degree90_rbt_Click(object sender, RoutedEventArgs e)
		{
			// The fixed-angle buttons overwrite Angle before the refresh, so the angle box shows
			// 90, 180 or 270.
			Angle = 90;
			OnPropertyChanged(null);
		}

		private void Degree180_rbt_Click(object sender, RoutedEventArgs e)
		{
			Angle = 180;
			OnPropertyChanged(null);
		}

		private void Degree270_rbt_Click(object sender, RoutedEventArgs e)
		{
			Angle = 270;
			OnPropertyChanged(null);
		}
		#endregion
	}
}
