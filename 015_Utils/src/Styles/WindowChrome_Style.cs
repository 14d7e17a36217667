using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shell;

namespace Utils.Styles
{
	/// <summary>
	/// The programs' own window frame: a caption bar of CaptionBrush with icon, title (CaptionText)
	/// and the buttons HelpButton, minimize, maximize and close, a border of BorderBrushActive or
	/// BorderBrushInactive. One shared instance (Instance) is set up by the program and applied to
	/// a window by Setup; the template is in WindowChrome_Style.xaml.
	/// </summary>
	public partial class WindowChrome_Style : ResourceDictionary
	{
		public enum WindowKind
		{
			Main,
			MainWindow = Main,
			Dialog,
		}

		static WindowChrome_Style instance;

		public static WindowChrome_Style Instance => instance ?? (instance = new WindowChrome_Style());

		public Brush BorderBrushActive = Brushes.SteelBlue;
		public Brush BorderBrushInactive = Brushes.Gray;
		public Brush CaptionBrush = Brushes.SteelBlue;
		public double CaptionHeight = 26;
		public double CaptionTextSize = 14;
		public Thickness BorderThickness = new Thickness(1);
		public Thickness RightButtonsMargin = new Thickness(0);
		public ImageSource IconSource;
		public Thickness IconMargin = new Thickness(4, 0, 0, 0);
		public double IconWidth = 16;
		public double IconHeight = 16;

		public WindowChrome_Style()
		{
			InitializeComponent();
		}

		/// <summary>Gives the window the frame with the current settings of this style.</summary>
		public void Setup(Window window, WindowKind kind)
		{
			// The values go to the window's resources (read by the template as WCS_*); they are put
			// back once the window is built in case its XAML replaced the resources.
			var r = new ResourceDictionary
			{
				["WCS_BorderBrushActive"] = BorderBrushActive,
				["WCS_BorderBrushInactive"] = BorderBrushInactive,
				["WCS_CaptionBrush"] = CaptionBrush,
				["WCS_CaptionHeight"] = CaptionHeight,
				["WCS_CaptionTextSize"] = CaptionTextSize,
				["WCS_BorderThickness"] = BorderThickness,
				["WCS_RightButtonsMargin"] = RightButtonsMargin,
				["WCS_IconSource"] = IconSource ?? window.Icon,
				["WCS_IconMargin"] = IconMargin,
				["WCS_IconWidth"] = IconWidth,
				["WCS_IconHeight"] = IconHeight,
				["WCS_ResizeButtonsVisibility"] = kind == WindowKind.Main ? Visibility.Visible : Visibility.Collapsed,
			};
			void Apply(object sender, System.EventArgs e)
			{
				if (!window.Resources.MergedDictionaries.Contains(r))
					window.Resources.MergedDictionaries.Add(r);
			}
			Apply(null, null);
			window.SourceInitialized += Apply;

			WindowChrome.SetWindowChrome(window, new WindowChrome
			{
				CaptionHeight = CaptionHeight,
				ResizeBorderThickness = new Thickness(4),
				GlassFrameThickness = new Thickness(0),
				UseAeroCaptionButtons = false,
			});
			window.Template = (ControlTemplate)this["WindowChrome_Template"];

			window.CommandBindings.Add(new CommandBinding(SystemCommands.CloseWindowCommand, (s, e) => SystemCommands.CloseWindow(window)));
			window.CommandBindings.Add(new CommandBinding(SystemCommands.MinimizeWindowCommand, (s, e) => SystemCommands.MinimizeWindow(window)));
			window.CommandBindings.Add(new CommandBinding(SystemCommands.MaximizeWindowCommand, (s, e) =>
			{
				if (window.WindowState == WindowState.Maximized)
					SystemCommands.RestoreWindow(window);
				else
					SystemCommands.MaximizeWindow(window);
			}));
		}
	}
}
