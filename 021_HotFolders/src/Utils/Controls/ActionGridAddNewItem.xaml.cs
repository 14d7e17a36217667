/*
 * Provides grid cells that live in a WrapPanel row, plus the "add new" cell placed in such a row.
 * GridItemBase finds a cell's position by reference among the row's children. ActionGridAddNewItem
 * counts as the root cell when it is the row's only child; its text, height, margin and row
 * background depend on that. Adjust must be called after Row is set or the row changes, and it
 * raises a change for every property. Left or right clicks hand the cell to OnPopupMenu, and
 * IsDnDTarget swaps the add image for a drop image.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Utils.Localization;

namespace Utils.Controls
{
    public class GridItemBase : UserControl
    {
        internal WrapPanel Row { get; set; }

        /// <summary>
        /// Returns the cell's index by reference in Row.Children, for example 2 for the third
        /// child. It returns -1 for an add-new cell, when Row is null, or when the cell is not
        /// found.
        /// </summary>
        internal int XPos()
        {
            if (this is ActionGridAddNewItem || Row == null) return -1;
            var i = 0;
            foreach (var _ in Row.Children)
            {
                if (_ == this) return i;
                i++;
            }
            return -1;
        }
    }

    public partial class ActionGridAddNewItem : GridItemBase, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        internal virtual void OnPropertyChanged(string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }

        public ActionGridAddNewItem()
        {
            InitializeComponent();
        }

        public string Text
        {
            get
            {
                return (IsRootAction)
                    ? T._("Create new Action Set")
                    : T._("Add new Action");
            }
        }

        internal Action<ActionGridAddNewItem> OnPopupMenu { get; set; }

        /// <summary>
        /// With a null Row the comparison is null == 1, which is false, so an unattached cell is
        /// treated as non-root.
        /// </summary>
        bool IsRootAction => this.Row?.Children.Count == 1;

        bool _isDnDTarget = false;
        public bool IsDnDTarget
        {
            get { return this._isDnDTarget; }
            set
            {
                // Images are only touched on an actual change.
                if (this._isDnDTarget != value)
                {
                    this._isDnDTarget = value; 
                    if (this._isDnDTarget)
                    {
                        this.DnDTarget_img.Visibility = Visibility.Visible;
                        this.Add_img.Opacity = 0;
                    }
                    else
                    {
                        this.DnDTarget_img.Visibility = Visibility.Hidden;
                        this.Add_img.Opacity = 1;
                    }
                }
            }
        }

        void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            // Only the left and right buttons are handled; marking them Handled stops the event
            // from going further.
            if (e.ChangedButton == MouseButton.Right ||
                e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                OnPopupMenu?.Invoke(this);
            }
        }

        public void Adjust()
        {
            if (IsRootAction)
            {
                this.Height = 34;
                this.Margin = new Thickness(1, 1, 0, 1);
                // Only the root case recolours the row; the non-root branch leaves the row
                // background as it is.
                this.Row.Background = Func.ToSolidColorBrush(0xFFEAEAEA);
            }
            else
            {
                this.Height = 24;
                this.Margin = new Thickness(3, 6, 0, 6); // 6 because we need centered text, but image is aligned bottom
            }
            // An empty property name tells listeners that all properties changed, so Text is
            // re-read after the root state is recomputed.
            OnPropertyChanged("");
        }

    }
}
