/*
 * Shows one rule action as a box in an action chain. Deleting, editing, copying, pasting and the
 * paste check are all callbacks set by the grid that creates the item. The item itself only
 * resizes to fit its description and raises PropertyChanged after an accepted edit or paste.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for ActionGridItem.xaml
	/// </summary>
	public partial class ActionGridItem : UserControl, System.ComponentModel.INotifyPropertyChanged
	{
		public HotFolders.RuleAction action;

		/// <summary>
		/// Every read resizes the control to MinHeight plus 14 per newline, so two newlines give
		/// MinHeight + 28; the cross icon is centred only for single-line text.
		/// </summary>
		public string Text
		{
			get
			{
				double newHeight = base.MinHeight;
				var s = action.DetailsDescription;
				for (int i = 0; i < s.Length; i++)
				{
					if (s[i] == '\n')
						newHeight += 14.0;
				}
				if (newHeight != this.Height)
					this.Height = newHeight;
				this.Cross_img.VerticalAlignment = newHeight == base.MinHeight ? System.Windows.VerticalAlignment.Center : System.Windows.VerticalAlignment.Top;
				return action.DetailsDescription;
			}
		}

		internal WrapPanel Row { get; set; }

		internal Action<ActionGridItem> OnCopy			{ get; set; }
		internal Action<ActionGridItem> OnPaste			{ get; set; }
		internal Action<WrapPanel, ActionGridItem>		OnDelete	{ get; set; }
		internal Func<bool>								CanPaste	{ get; set;	}
		internal Func<ActionGridItem, bool>				OnEditContent	{ get; set;	}

		bool _isDnDTarget;
		/// <summary>
		/// Acts only on a change: when on, it shows the mask, hides the delete cross and turns the
		/// text white.
		/// </summary>
		public bool IsDnDTarget
		{
			get { return _isDnDTarget; }
			set
			{
				if (_isDnDTarget != value)
				{
					_isDnDTarget = value;
					if (_isDnDTarget)
					{
						DnD_BackroundMask.Visibility = Visibility.Visible;
						Cross_img.Visibility = Visibility.Hidden;
						Text_txt.Foreground = Brushes.White;
					}
					else
					{
						DnD_BackroundMask.Visibility = Visibility.Hidden;
						Cross_img.Visibility = Visibility.Visible;
						Text_txt.Foreground = Brushes.Black;
					}
				}
			}
		}

		public ActionGridItem()
		{
			InitializeComponent();
		}

		/// <summary>
		/// A release over the cross deletes the item; anywhere else it opens the editor and
		/// refreshes Text only if the editor returns true.
		/// </summary>
		private void OnPreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			if (this.Cross_img.IsMouseOver)
			{
				this.OnDelete?.Invoke(this.Row, this);
			}
			else
			{
				if (this.OnEditContent?.Invoke(this) ?? false)
				{
					OnPropertyChanged(nameof(this.Text));
				};
			}
		}

		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

		internal virtual void OnPropertyChanged(string propertyName = null) => PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));

		private void Cut_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.OnCopy?.Invoke(this);
			this.OnDelete?.Invoke(this.Row, this);
		}

		private void Copy_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.OnCopy?.Invoke(this);
		}

		private void Paste_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			if (this.OnPaste != null) {
				this.OnPaste.Invoke(this);
				// With no property name, every property counts as changed.
				OnPropertyChanged();
			}
		}

		private void Delete_MenuItem_Click(object sender, RoutedEventArgs e)
		{
			this.OnDelete?.Invoke(this.Row, this);
		}

		private void Grid_ContextMenuOpening(object sender, System.Windows.Controls.ContextMenuEventArgs e)
		{
			Paste_mni.IsEnabled = this.CanPaste?.Invoke() ?? false;
		}

		/// <summary>
		/// The copy keeps the same action, row and callbacks, and its IsDnDTarget starts false.
		/// </summary>
		internal ActionGridItem ReCreate()
		{
			var a = new ActionGridItem
			{
				action = action,
				Row = Row,
				CanPaste = CanPaste,
				OnCopy = OnCopy,
				OnPaste = OnPaste,
				OnDelete = OnDelete,
				OnEditContent = OnEditContent,
			};
			return a;
		}
	}
}
