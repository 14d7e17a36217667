using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A password box whose password can be bound (Password) and read or set as Text.
	/// </summary>
	public partial class PasswordEdit : UserControl
	{
		public static readonly DependencyProperty PasswordProperty = DependencyProperty.Register(
			nameof(Password), typeof(string), typeof(PasswordEdit),
			new FrameworkPropertyMetadata("", FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
				(d, e) => ((PasswordEdit)d).ShowPassword((string)e.NewValue)));

		public string Password
		{
			get => (string)GetValue(PasswordProperty);
			set => SetValue(PasswordProperty, value);
		}

		/// <summary>The password.</summary>
		public string Text
		{
			get => Password;
			set => Password = value;
		}

		public PasswordEdit()
		{
			InitializeComponent();
		}

		void ShowPassword(string password)
		{
			if (Password_pwd.Password != (password ?? ""))
				Password_pwd.Password = password ?? "";
		}

		void Password_pwd_PasswordChanged(object sender, RoutedEventArgs e)
		{
			if (Password != Password_pwd.Password)
				SetCurrentValue(PasswordProperty, Password_pwd.Password);
		}
	}
}
