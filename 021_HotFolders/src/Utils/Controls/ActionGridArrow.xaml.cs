/*
 * Draws the arrow cell in an action row. The first cell of a row inside a StackPanel shows a
 * bordered root item numbered by the row's position, and any later cell shows a right arrow.
 * Adjust recomputes this from the visual tree and runs whenever the visual parent changes, so
 * moving the cell updates it. IsDnDTarget shows a drop image over whichever indicator the current
 * Type displays. Left or right clicks pass the cell to OnPopupMenu.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Utils.Controls
{
    public partial class ActionGridArrow : GridItemBase
    {
        internal Action<ActionGridArrow> OnPopupMenu { get; set; }

        public enum ArrowType { Root = 1, RightArrow = 2 };
        public ArrowType Type { get; set; } = ArrowType.RightArrow;

        bool _isDnDTarget = false;
        public bool IsDnDTarget
        {
            get { return this._isDnDTarget; }
            set
            {
                if (_isDnDTarget != value)
                {
                    this._isDnDTarget = value;
                    if (this._isDnDTarget)
                    {
                        // The z-index is raised so the drop image draws above neighbouring cells.
                        // Clearing the flag does not lower it again.
                        Panel.SetZIndex(this, 999);
                        this.DnDTarget_img.Visibility = Visibility.Visible;
                        // Hides the right-arrow image or the root grid, depending on the current
                        // Type.
                        if (Type == ArrowType.RightArrow)
                            this.RA_img.Visibility = Visibility.Hidden;
                        else
                            this.RootItem_grd.Visibility = Visibility.Hidden;
                    }
                    else
                    {
                        this.DnDTarget_img.Visibility = Visibility.Hidden;
                        if (Type == ArrowType.RightArrow)
                            this.RA_img.Visibility = Visibility.Visible;
                        else
                            this.RootItem_grd.Visibility = Visibility.Visible;
                    }
                }
            }
        }

        public ActionGridArrow()
        {
            InitializeComponent();
        }

        public void SetRightArrow(bool rightArrow)
        {
            // The flag is cleared while Type still has its old value, so the setter restores the
            // old indicator before the new Type sets its own visibility.
            IsDnDTarget = false;
            if (rightArrow)
            {
                this.Type = ArrowType.RightArrow;
                this.RA_img.Visibility = Visibility.Visible;
                this.Border_brd.Visibility = Visibility.Collapsed;
                this.Margin = new Thickness(0, 0, 0, 0);
            }
            else
            {
                this.Type = ArrowType.Root;
                this.RA_img.Visibility = Visibility.Collapsed;
                this.Border_brd.Visibility = Visibility.Visible;
                // The root form gets side margins; the arrow form has none.
                this.Margin = new Thickness(12, 0, 9, 0);
            }
        }

        public void Adjust()
        {
            // Nothing changes unless the cell sits in a WrapPanel with more than one child, inside
            // a StackPanel. A row holding only this cell keeps its previous state.
            if (this.Parent is WrapPanel row && row.Children.Count > 1 &&
                     row.Parent is StackPanel stack)
            {
                if (this.Equals(row.Children[0]))
                {
                    SetRightArrow(false);
                    // The count is 1-based: a cell in the third row of the stack shows "3".
                    int i = 1;
                    foreach (WrapPanel r in stack.Children)
                    {
                        if (row.Equals(r))
                        {
                            Number_txt.Text = i.ToString();
                            return;
                        }
                        i++;
                    }
                }
                else
                    SetRightArrow(true);
            }
        }

        /// <summary>
        /// Re-adjusts after each reparenting, so the cell's form and row number follow where it has
        /// been placed.
        /// </summary>
        protected override void OnVisualParentChanged(DependencyObject oldParent)
        {
            base.OnVisualParentChanged(oldParent);
            Adjust();
        }

        void OnPreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (e.ChangedButton == MouseButton.Right ||
                e.ChangedButton == MouseButton.Left)
            {
                e.Handled = true;
                OnPopupMenu?.Invoke(this);
            }
        }
    }
}
