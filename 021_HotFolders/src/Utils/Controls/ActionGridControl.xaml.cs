/*
 * Edits a rule's actions as a grid. RootActionRows holds one WrapPanel per chain, laid out as
 * arrow/item pairs followed by one ActionGridAddNewItem, with an empty chain kept last. LoadRule
 * fills this layout with clones of the rule's actions, and GetActionsGrid writes them back, so
 * edits stay off the rule until then. Insert, paste, delete and drag-and-drop all add or remove
 * children in arrow/item pairs. Each then calls AdjustRowLayout to restore the layout and repaint,
 * and accepted changes raise ValueChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Input;
using Utils;
using Utils.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// Interaction logic for ActionGridControl.xaml
	/// </summary>
	public partial class ActionGridControl : UserControl
	{
		public static readonly DependencyProperty ValueChangedProperty = DependencyProperty.Register("ValueChanged", typeof(RoutedEventHandler), typeof(ActionGridControl), new PropertyMetadata());

		/// <summary>
		/// These fields are read when building each EditSettingsData, so hfCore must be set before
		/// any action is added or edited.
		/// </summary>
		public HotFolders.Core hfCore;
		public HotFolders.Rule rule;
		public bool enableExtendedFeatures;
		public Action<object, object, object>		customizeDialog;
		public Func<string, string>					getFMCustomInfo;
		public string								additionalResourceDict;



		/// <summary>
		/// Arrows and add-new items don't count, so a grid holding only the trailing empty chain
		/// reads as empty.
		/// </summary>
		public bool IsEmpty
		{
			get
			{
				foreach (var panel in this.RootActionRows.Children)
				{
					if (!((WrapPanel)panel).Children.OfType<ActionGridItem>().IsNullOrEmpty())
					{
						return false;
					}
				}
				return true;
			}
		}

		public RoutedEventHandler ValueChanged
		{
			get { return (RoutedEventHandler)GetValue(ValueChangedProperty); }
			// Assigning combines the new handler with any already stored rather than replacing it,
			// so assigning the same handler twice makes it run twice.
			set
			{
				if (ValueChanged == null)
				{
					SetValue(ValueChangedProperty, value);
				}
				else
				{
					SetValue(ValueChangedProperty, (RoutedEventHandler)Delegate.Combine(ValueChanged, value));
				}
			}
		}

		/// <summary>
		/// Builds one chain per inner list of rule.actions; a null rule leaves only the empty chain
		/// that AdjustRowLayout adds.
		/// </summary>
		public void LoadRule()
		{
			void AddAction(WrapPanel to, HotFolders.RuleAction action)
			{
				// Inserting at Count - 1 puts the arrow and then its item ahead of the add-new
				// item, which stays last.
				to.Children.Insert(to.Children.Count - 1, new ActionGridArrow { Row = to, OnPopupMenu = this.ShowActionListMenu });
				to.Children.Insert(to.Children.Count - 1, new ActionGridItem
				{
					action = action.Clone(),
					Row = to,
					CanPaste = this.CanPaste,
					OnCopy = this.CopyAction,
					OnPaste = this.PasteAction,
					OnDelete = this.DeleteAction,
					OnEditContent = this.EditActionContent
				});
			}
			this.RootActionRows.Children.Clear();
			if (rule != null)
			{
				foreach (var row in rule.actions)
				{
					this.AddNewRootChain();
					WrapPanel root = this.RootActionRows.Children[this.RootActionRows.Children.Count - 1] as WrapPanel;
					foreach (var action in row)
					{
						AddAction(root, action);
					}
				}
			}
			this.AdjustRowLayout();
		}

		public ActionGridControl()
		{
			InitializeComponent();
		}

		private void UC_Loaded(object sender, RoutedEventArgs e)
		{
			LoadRule();
		}

		/// <summary>
		/// Chains with no items, including the trailing empty one, add no list to rule.actions.
		/// </summary>
		public void GetActionsGrid(HotFolders.Rule rule)
		{
			rule.actions.Clear();
			foreach (WrapPanel root in this.RootActionRows.Children)
			{
				List<HotFolders.RuleAction> row = new List<HotFolders.RuleAction>();
				foreach (var item in root.Children)
				{
					ActionGridItem ai = item as ActionGridItem;
					if (ai != null)
					{
						row.Add(ai.action.Clone());
					}
				}
				if (!row.IsEmpty())
				{
					rule.actions.Add(row);
				}
			}
		}

		private SolidColorBrush GetPanelAlternateBackground(int odd)
		{
			if (odd == 1)
				return new SolidColorBrush(0xfff1f1f1u.ToColor());
			else
				return Brushes.White;
		}

		private void AddNewRootChain()
		{
			// The new chain holds only its add-new item; its fill follows the parity of the chain
			// count.
			WrapPanel to = new WrapPanel { Background = GetPanelAlternateBackground(this.RootActionRows.Children.Count & 1) };
			to.Children.Add(new ActionGridAddNewItem { OnPopupMenu = this.ShowActionListMenu, Row = to });
			this.RootActionRows.Children.Add(to);
		}

		/// <summary>
		/// Opens the action's settings editor and inserts an arrow and an item only if it returns
		/// true. With insertAt == -1, XPos is re-read after the arrow goes in, so [arrow, item,
		/// add] gets the arrow at 2 and the item at 3. Otherwise the pair goes at insertAt and
		/// insertAt + 1.
		/// </summary>
		private void InsertNewAction(WrapPanel to, HotFolders.HFAction hfa, int insertAt)
		{
			int XPos(int offset) => insertAt == -1 ? to.Children.Count - 1 : (insertAt + offset);
			var settings = new HotFolders.EditSettingsData
			{
				windowOwner				= Window.GetWindow(this),
				tempFolder				= this.hfCore.tempFolder,
				log						= this.hfCore.log,
				IsTerminating			= this.hfCore.IsTerminating,
				settings				= new HotFolders.ActionSettings { rule = this.rule, ss = this.hfCore.ss },
				customizeDialog			= this.customizeDialog,
				additionalResourceDict	= this.additionalResourceDict,
				useOCR					= this.hfCore.useOCR,
				enableExtendedFeatures	= this.enableExtendedFeatures,
				getFMCustomInfo			= this.getFMCustomInfo,
			};
			if (hfa.EditSettings(settings))
			{
				to.Children.Insert(XPos(0), new ActionGridArrow { Row = to, OnPopupMenu = this.ShowActionListMenu });
				to.Children.Insert(XPos(1), new ActionGridItem
				{
					action = new HotFolders.RuleAction { HFA = hfa, Settings = settings.settings, DetailsDescription = settings.descriptionString },
					Row = to,
					CanPaste = this.CanPaste,
					OnCopy = this.CopyAction,
					OnPaste = this.PasteAction,
					OnDelete = this.DeleteAction,
					OnEditContent = this.EditActionContent
				});
				this.AdjustRowLayout();
				ValueChanged?.Invoke(this, null);
			}
		}

		/// <summary>
		/// A single slot shared by every item; copy and paste both go through Clone.
		/// </summary>
		HotFolders.RuleAction clipboard;

		private void CopyAction(ActionGridItem act)
		{
			this.clipboard = act.action.Clone();
		}

		private bool CanPaste() => this.clipboard != null;

		private void PasteAction(ActionGridItem act)
		{
			if (this.CanPaste())
			{
				act.action = this.clipboard.Clone();
				ValueChanged?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Every item directly follows its arrow, so removing index - 1 twice drops the arrow and
		/// then the item that moved into its slot; in [a, i, a, i, add], deleting the item at 3
		/// removes index 2 twice.
		/// </summary>
		private void DeleteAction(WrapPanel to, ActionGridItem act)
		{
			int index = to.Children.IndexOf(act);
			if (index != -1)
			{
				to.Children.RemoveAt(index - 1);
				to.Children.RemoveAt(index - 1);
				this.AdjustRowLayout();
				ValueChanged?.Invoke(this, null);
			}
		}

		/// <summary>
		/// Edits the existing action's Settings object in place, with the current rule attached.
		/// The description is copied back even when the editor returns false. ValueChanged fires
		/// only on true, and the returned value tells the item whether to refresh its text.
		/// </summary>
		private bool EditActionContent(ActionGridItem ai)
		{
			var settings = new HotFolders.EditSettingsData
			{
				tempFolder				= this.hfCore.tempFolder,
				settings				= ai.action.Settings,
				log						= this.hfCore.log,
				IsTerminating			= this.hfCore.IsTerminating,
				customizeDialog			= this.customizeDialog,
				additionalResourceDict	= this.additionalResourceDict,
				windowOwner				= Window.GetWindow(this),
				useOCR					= this.hfCore.useOCR,
				enableExtendedFeatures	= this.enableExtendedFeatures,
				getFMCustomInfo			= this.getFMCustomInfo,
			};
			settings.settings.rule = this.rule;
			bool rv =  ai.action.HFA.EditSettings(settings);
			ai.action.DetailsDescription = settings.descriptionString;
			if (rv)
			{
				ValueChanged?.Invoke(this, null);
			}
			return rv;

		}

		private void OnContextMenuItemSelected(object sender, RoutedEventArgs e)
		{
			var mi = sender as MenuItem;
			if (mi != null)
			{
				// The tag holds the target chain, the action type and the insert position, where
				// -1 means before the add-new item.
				var tag = mi.Tag as Tuple<WrapPanel, HotFolders.HFAction, int>;
				if (tag != null)
				{
					this.InsertNewAction(tag.Item1, tag.Item2, tag.Item3);
					this.AdjustRowLayout();
				}
			}
		}

		private void OnContextMenuItemPaste(object sender, RoutedEventArgs e)
		{
			if (this.CanPaste())
			{
				var mi = sender as MenuItem;
				if (mi != null)
				{
					var tag = mi.Tag;
					var tag1 = tag as Tuple<WrapPanel, int>;
					if (tag1 != null)
					{
						var to = tag1.Item1;
						// Same position rule as InsertNewAction, but the clipboard action goes in
						// without opening an editor.
						int XPos(int offset) => tag1.Item2 == -1 ? to.Children.Count - 1 : (tag1.Item2 + offset);
						to.Children.Insert(XPos(0), new ActionGridArrow { Row = to, OnPopupMenu = this.ShowActionListMenu });
						to.Children.Insert(XPos(1), new ActionGridItem
						{
							action = this.clipboard.Clone(),
							Row = to,
							CanPaste = this.CanPaste,
							OnCopy = this.CopyAction,
							OnPaste = this.PasteAction,
							OnDelete = this.DeleteAction,
							OnEditContent = this.EditActionContent
						});
						ValueChanged?.Invoke(this, null);
						this.AdjustRowLayout();
					}
				}
			}
		}

		/// <summary>
		/// Removes every chain holding only its add-new item unless it is last, then appends an
		/// empty chain if there are none or the last one has items. For example, chains with 3, 1
		/// and 5 children become 3, 5 and 1. Finally it alternates the fills from the top and
		/// re-runs Adjust on each arrow and add-new item.
		/// </summary>
		private void AdjustRowLayout()
		{
			// ToList collects the matches first because removing from Children while enumerating
			// it would throw.
			foreach (var wp in this.RootActionRows.Children.OfType<WrapPanel>().Where(x => x.Children.Count == 1 && x != this.RootActionRows.Children[this.RootActionRows.Children.Count - 1]).ToList())
				this.RootActionRows.Children.Remove(wp);
			int nItems = this.RootActionRows.Children.Count;
			if (nItems == 0 || (this.RootActionRows.Children[nItems - 1] as WrapPanel).Children.Count > 1)
			{
				this.AddNewRootChain();
			}
			int odd = 0;
			foreach (var item in this.RootActionRows.Children)
			{
				WrapPanel panel = (WrapPanel)item;
				panel.Background = this.GetPanelAlternateBackground(odd++ & 1);
				foreach (FrameworkElement x in panel.Children)
				{
					ActionGridArrow arrow = x as ActionGridArrow;
					if (arrow != null)
					{
						arrow.Adjust();
					}
					else
					{
						ActionGridAddNewItem addnewitem = x as ActionGridAddNewItem;
						if (addnewitem != null)
						{
							addnewitem.Adjust();
						}

					}
				}
			}
		}


		/// <summary>
		/// _isDown marks a press on an item and _isDragging a started DoDragDrop; both are cleared
		/// by mouse-up or FinishDnD.
		/// </summary>
		bool _isDown;
		bool _isDragging;
		Point _startPoint;
		const string formatName = "DnD";

		/// <summary>
		/// Only a press on an item can start a drag; its start point uses RootActionRows
		/// coordinates, as the move handler does.
		/// </summary>
		private void SP_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			if (e.Source is ActionGridItem)
			{
				_isDown = true;
				_startPoint = e.GetPosition(this.RootActionRows);
				e.Handled = true;
			}
		}

		private void SP_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
		{
			_isDown = false;
			_isDragging = false;
		}

		/// <summary>
		/// Starts dragging once the pointer passes the system drag distance on either axis.
		/// DoDragDrop blocks until the drop ends, and FinishDnD then clears any highlights still
		/// shown.
		/// </summary>
		private void SP_PreviewMouseMove(object sender, MouseEventArgs e)
		{
			if (_isDown)
			{
				if (_isDragging == false && e.Source is FrameworkElement)
				{
					Point t2 = e.GetPosition(this.RootActionRows);
					if ((Math.Abs(t2.X - _startPoint.X) >
						SystemParameters.MinimumHorizontalDragDistance) ||
					   (Math.Abs(t2.Y - _startPoint.Y) >
						SystemParameters.MinimumVerticalDragDistance))
					{
						if (e.Source is ActionGridItem source)
						{
							_isDragging = true;
							source.IsDnDTarget = true;
							DataObject dd = new DataObject(formatName, e.Source);
							DragDrop.DoDragDrop(source, dd, DragDropEffects.Move);
							FinishDnD();
						}
					}
				}
			}
		}

		private void SP_DragEnter(object sender, DragEventArgs e)
		{
			bool afterLastItem;
			// A position next to the dragged item would leave the order unchanged, so it gets no
			// highlight.
			if (_isDown && _isDragging && TryGetDropTargetPosition(e, out WrapPanel targetPanel, out int dragIndex, out afterLastItem) && !afterLastItem)
			{
				if (targetPanel.Children[dragIndex] is ActionGridArrow arrow)
				{
					arrow.IsDnDTarget = true;
				}
				else
					if (targetPanel.Children[dragIndex] is ActionGridAddNewItem addItem)
				{
						addItem.IsDnDTarget = true;
				}
			}
		}

		private void SP_DragLeave(object sender, DragEventArgs e)
		{
			if (_isDown && _isDragging && this.TryGetDropTargetPosition(e, out WrapPanel targetPanel, out int dragIndex, out _))
			{
				if (targetPanel.Children[dragIndex] is ActionGridArrow arrow)
				{
					arrow.IsDnDTarget = false;
				}
				else
				if (targetPanel.Children[dragIndex] is ActionGridAddNewItem addItem)
				{
					addItem.IsDnDTarget = false;
				}
			}
		}

		/// <summary>
		/// Moves the dragged arrow/item pair within one chain or to another. counter counts up to
		/// the hovered element's index in the target chain.
		/// </summary>
		private void SP_Drop(object sender, DragEventArgs e)
		{
			if (e.Data.GetData(formatName) is ActionGridItem draggedItem && (draggedItem.Parent as WrapPanel) is WrapPanel sourcePanel)
			{
				if (e.Source is FrameworkElement source)
				{
					if (!source.Equals(draggedItem) && !(source is WrapPanel) && source.Parent is WrapPanel targetPanel)
					{
						int counter = 0;
						// iterate through the targets
						foreach (var targetItem in targetPanel.Children)
						{
							if (((FrameworkElement)targetItem).Equals(source))
							{
								// source item found at index position {counter}
								int sourceIndex = sourcePanel.Children.IndexOf(draggedItem);
								if (sourceIndex == -1)
									break;
								bool? afterTarget = null;
								// Moving right within one chain, the removed pair sits before the
								// target, which shifts it two places left.
								if (sourcePanel.Equals(targetPanel) && sourceIndex < counter)
								{
									counter -= 2;
									afterTarget = false;
								}
								else
								{
									afterTarget = true;
								}
								sourcePanel.Children.RemoveAt(sourceIndex - 1);
								sourcePanel.Children.RemoveAt(sourceIndex - 1);
								// A new control carrying the same action and callbacks is
								// inserted, not the removed one.
								draggedItem = draggedItem.ReCreate();

								// Dropping on an item targets the arrow one slot before it.
								if (source is ActionGridItem)
									counter--;
								// Here afterTarget is true: inserting the item and then the arrow
								// at counter puts the pair before the target, so dropping i5 on i1
								// in [a, i1, a, i3, a, i5, add] gives [a, i5, a, i1, a, i3, add].
								if (afterTarget ?? true == true)
								{
									targetPanel.Children.Insert(counter, draggedItem);
									targetPanel.Children.Insert(counter, new ActionGridArrow { Row = targetPanel, OnPopupMenu = this.ShowActionListMenu });
								}
								else
								{
									// Stepping past the target's pair puts the moved pair after
									// it, so dropping i1 on i5 in [a, i1, a, i3, a, i5, add] gives
									// [a, i3, a, i5, a, i1, add].
									if (!(source is ActionGridAddNewItem))
										counter += 2;
									targetPanel.Children.Insert(counter, draggedItem);
									targetPanel.Children.Insert(counter, new ActionGridArrow { Row = targetPanel, OnPopupMenu = this.ShowActionListMenu });
								}
								// Row must follow the move so a later delete removes from the
								// right chain.
								draggedItem.Row = targetPanel;
								ValueChanged?.Invoke(this, null);
								AdjustRowLayout();
								break;
							}
							counter++;
						}
					}
					this.FinishDnD();
				}
			}
		}

		private void FinishDnD()
		{
			// FinishDnD is called from both SP_Drop and the end of the drag, and this guard makes
			// the later call do nothing.
			if (_isDown && _isDragging)
			{
				foreach (var item in this.RootActionRows.Children)
				{
					foreach (FrameworkElement o in ((WrapPanel)item).Children)
					{
						if (o is ActionGridArrow arrow)
						{
							arrow.IsDnDTarget = false;
						}
						else
						if (o is ActionGridItem agItem)
						{
							agItem.IsDnDTarget = false;
						}
						else
							if (o is ActionGridAddNewItem addItem)
						{
							addItem.IsDnDTarget = false;
						}
					}
				}
				_isDown = false;
				_isDragging = false;
			}
		}

		/// <summary>
		/// Returns the hovered element's index in its chain, stepping from an item back to its
		/// arrow. toTheSamePlace is set when that index is beside the dragged item's own index in
		/// the same chain; for a dragged item at 3, that is the arrow at 2 or at 4. Returns false
		/// for the dragged item, a bare WrapPanel or an element outside a chain.
		/// </summary>
		bool TryGetDropTargetPosition(DragEventArgs e, out WrapPanel targetPanel, out int dragIndex, out bool toTheSamePlace)
		{
			targetPanel = null;
			dragIndex = 0;
			toTheSamePlace = false;
			if (e.Data.GetData(formatName) is ActionGridItem draggedItem && draggedItem.Parent is WrapPanel sourcePanel)
			{
				if (e.Source is FrameworkElement source && !source.Equals(draggedItem) && !(source is WrapPanel) && source.Parent is WrapPanel)
				{
					var targetPanel1 = source.Parent as WrapPanel;

					int oldIndex = sourcePanel.Children.IndexOf(draggedItem);
					if (oldIndex == -1)
						return false;
					// iterate through the targets
					foreach (var targetItem in targetPanel1.Children)
					{
						if (((FrameworkElement)targetItem).Equals(source))
						{
							if (source is ActionGridItem)
								dragIndex--;
							targetPanel = targetPanel1;
							if (sourcePanel.Equals(targetPanel))
							{
								if (oldIndex + 1 == dragIndex || oldIndex - 1 == dragIndex)
									toTheSamePlace = true;
							}
							return true;
						}
						dragIndex++;
					}
				}
			}
			return false;
		}
	}
}
