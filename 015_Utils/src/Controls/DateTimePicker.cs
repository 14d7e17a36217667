using System;
using System.Windows;
using System.Windows.Controls;

namespace Utils.Controls
{
	/// <summary>
	/// A date picker for a point in time: picking another day keeps the time of day of the
	/// previous value.
	/// </summary>
	public class DateTimePicker : DatePicker
	{
		protected override void OnSelectedDateChanged(SelectionChangedEventArgs e)
		{
			if (e.RemovedItems.Count == 1 && e.AddedItems.Count == 1 && e.RemovedItems[0] is DateTime old &&
				e.AddedItems[0] is DateTime picked && picked.TimeOfDay == TimeSpan.Zero && old.TimeOfDay != TimeSpan.Zero)
			{
				SetCurrentValue(SelectedDateProperty, picked.Date + old.TimeOfDay);
				return;
			}
			base.OnSelectedDateChanged(e);
		}
	}
}
