using System;
using System.Collections.Generic;

namespace Utils
{
	/// <summary>
	/// Items to choose from and the chosen ones (text, data), as SublistSelection_PickerControl edits
	/// them through its userData (TaskProcessor's Tp_Sublist).
	/// </summary>
	public interface ISublistData
	{
		List<Tuple<string, object>> Available { get; }
		List<Tuple<string, object>> Selected { get; }
	}
}
