using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Utils.Controls
{
	/// <summary>
	/// One row of the extended settings view: an INI entry (Section, Name) shown under Group with
	/// Title. The items hold plain values only; PropertyGrid makes their editors, so this class and
	/// its items load without WPF.
	/// </summary>
	public abstract class ItemBase
	{
		public string Group { get; internal set; }
		public string Section { get; internal set; }
		public string Name { get; internal set; }
		public string Title { get; set; }
		/// <summary> Shown as the tooltip of the row. </summary>
		public string HelpTooltip { get; set; }
		/// <summary>
		/// Index of the value in a comma-separated entry ("Size=w,h": 0 and 1); -1: the whole entry.
		/// </summary>
		public int SaveIndex { get; set; } = -1;

		/// <summary> The row shows a value other than its default (the grid writes its title in bold). </summary>
		public virtual bool IsDefault => true;

		/// <summary> Raised by the editor when the value changes. </summary>
		public event Action Changed;
		internal void OnChanged() => Changed?.Invoke();

		/// <summary> Writes the value into the entry. </summary>
		public abstract void ToIni(IniFile ini);

		protected int Index => SaveIndex < 0 ? 0 : SaveIndex;
	}

	/// <summary> An item of one value and its default. </summary>
	public abstract class ValueItem<T> : ItemBase
	{
		public T Value { get; set; }
		public T DefaultValue { get; set; }

		public override bool IsDefault => EqualityComparer<T>.Default.Equals(Value, DefaultValue);
	}

	public class BoolItem : ValueItem<bool>
	{
		public override void ToIni(IniFile ini) => ini.SetBool(Section, Name, Value, Index);
	}

	public class IntItem : ValueItem<int>
	{
		public override void ToIni(IniFile ini) => ini.SetInt(Section, Name, Value, Index);
	}

	public class FloatItem : ValueItem<decimal>
	{
		public override void ToIni(IniFile ini) => ini.SetFloat(Section, Name, Value, Index);
	}

	/// <summary> A number with bounds and step; Format ("{0} sec") tells its unit. </summary>
	public class UpDownItem : ValueItem<decimal>
	{
		public decimal Minimum { get; set; } = decimal.MinValue;
		public decimal Maximum { get; set; } = decimal.MaxValue;
		public decimal Increment { get; set; } = 1;
		public string Format { get; set; }
		/// <summary> Whole numbers only (AddLongUpDown). </summary>
		public bool IsInteger { get; set; }

		public override void ToIni(IniFile ini)
		{
			if (!IsInteger)
				ini.SetFloat(Section, Name, Value, Index);
			else if (SaveIndex < 0)
				ini.SetLong(Section, Name, (long)Value);
			else
				ini.SetInt(Section, Name, (int)Value, SaveIndex);
		}
	}

	/// <summary> One of Items (text, stored int). </summary>
	public class ListBoxItem : ValueItem<int>
	{
		public List<Tuple<string, int>> Items { get; internal set; }

		public override void ToIni(IniFile ini) => ini.SetInt(Section, Name, Value, Index);
	}

	public class StringItem : ValueItem<string>
	{
		public override bool IsDefault => (Value ?? "") == (DefaultValue ?? "");

		public override void ToIni(IniFile ini) => ini.SetString(Section, Name, Value ?? "", SaveIndex);
	}

	/// <summary> A password, stored encrypted. </summary>
	public class PasswordItem : StringItem
	{
		public override void ToIni(IniFile ini) => ini.SetEncryptedString(Section, Name, Value ?? "");
	}

	public class PageRangeItem : StringItem { }

	public class FolderPickerItem : StringItem
	{
		/// <summary> Expands the macros of the path for its tooltip; null: shown as it is. </summary>
		public Func<string, string> ExpandPath { get; internal set; }
	}

	public class FilePickerItem : StringItem
	{
		/// <summary> Filter of the open-file dialog ("PDF files|*.pdf"); null: all files. </summary>
		public string Filter { get; internal set; }
	}

	/// <summary> A template name: one of Templates, or typed in. </summary>
	public class CoverPageTemplateItem : StringItem
	{
		public List<string> Templates { get; internal set; }
	}

	/// <summary> A list of strings, one a line. </summary>
	public class TextEditorItem : ValueItem<List<string>>
	{
		/// <summary> An empty list is kept; otherwise the default is written instead. </summary>
		public bool AllowEmpty { get; internal set; }

		public override bool IsDefault => (Value ?? new List<string>()).SequenceEqual(DefaultValue ?? new List<string>());

		public override void ToIni(IniFile ini) =>
			ini.SetStringList(Section, Name, Value.IsNullOrEmpty() && !AllowEmpty ? DefaultValue ?? new List<string>() : Value ?? new List<string>());
	}

	/// <summary> Passwords, one a line, stored encrypted. </summary>
	public class PasswordListItem : TextEditorItem
	{
		public override void ToIni(IniFile ini) => ini.SetEncryptedStringList(Section, Name, Value ?? new List<string>());
	}

	public class PaperSizeItem : ValueItem<Paper.PD>
	{
		/// <summary> Unit the sizes are shown in. </summary>
		public Measurement.Unit Unit { get; internal set; }
		/// <summary> Sizes in mm/cm (metric) rather than inches. </summary>
		public bool ShowInMeters { get; internal set; }

		public override bool IsDefault => Value.ToString() == DefaultValue.ToString();

		public override void ToIni(IniFile ini) => Value.SetToIni(ini, Section, Name);
	}

	/// <summary> A line between rows of a group. </summary>
	public class SeparatorItem : ItemBase
	{
		public override void ToIni(IniFile ini) { }
	}

	/// <summary> A value edited in its own dialog (CustomDialogData.Dialog); the row shows the dialog's Title. </summary>
	public class CustomDialogItem : ItemBase
	{
		public CustomDialogData Data { get; internal set; }

		public override void ToIni(IniFile ini) => Data.SaveToIni(ini);
	}

	/// <summary>
	/// All entries of a section (a barcode watermark's EditOper_ section), edited as "key=value" lines.
	/// </summary>
	public class SectionItem : ItemBase
	{
		public List<string> Lines { get; set; } = new List<string>();

		public override void ToIni(IniFile ini)
		{
			ini.RemoveSection(Section);
			foreach (var line in Lines)
			{
				int i = line.IndexOf('=');
				if (i > 0)
					ini.SetString(Section, line.Substring(0, i).Trim(), line.Substring(i + 1));
			}
		}
	}

	/// <summary>
	/// The rows of a PropertyGrid, in order. The Add* methods take the group, the INI section and
	/// entry, the title, the current value and the default.
	/// </summary>
	public class PropertyItemList : IEnumerable<ItemBase>
	{
		readonly List<ItemBase> items = new List<ItemBase>();

		public int Count => items.Count;

		public IEnumerator<ItemBase> GetEnumerator() => items.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => items.GetEnumerator();

		T Add<T>(T item, string group, string section, string name, string title) where T : ItemBase
		{
			item.Group = group ?? "";
			item.Section = section;
			item.Name = name;
			item.Title = title;
			items.Add(item);
			return item;
		}

		T AddValue<T, V>(T item, string group, string section, string name, string title, V value, V defaultValue) where T : ValueItem<V>
		{
			item.Value = value;
			item.DefaultValue = defaultValue;
			return Add(item, group, section, name, title);
		}

		public BoolItem AddBool(string group, string section, string name, string title, bool value, bool defaultValue)
			=> AddValue(new BoolItem(), group, section, name, title, value, defaultValue);

		public IntItem AddInt(string group, string section, string name, string title, int value, int defaultValue)
			=> AddValue(new IntItem(), group, section, name, title, value, defaultValue);

		public FloatItem AddFloat(string group, string section, string name, string title, decimal value)
			=> AddValue(new FloatItem(), group, section, name, title, value, value);

		public UpDownItem AddLongUpDown(string group, string section, string name, string title, long value, long? defaultValue = null,
			long minimum = long.MinValue, long maximum = long.MaxValue, long increment = 1, string format = null)
		{
			var item = AddValue(new UpDownItem { IsInteger = true, Minimum = minimum, Maximum = maximum, Increment = increment, Format = format },
				group, section, name, title, (decimal)value, (decimal)(defaultValue ?? value));
			return item;
		}

		public UpDownItem AddFloatUpDown(string group, string section, string name, string title, decimal value, decimal defaultValue,
			decimal minimum, decimal maximum, decimal increment, string format = null)
			=> AddValue(new UpDownItem { Minimum = minimum, Maximum = maximum, Increment = increment, Format = format },
				group, section, name, title, value, defaultValue);

		/// <summary> One of items (text, stored value); a null default is the current value. </summary>
		public ListBoxItem AddListBox(string group, string section, string name, string title, int value, int? defaultValue, List<Tuple<string, int>> items)
			=> AddValue(new ListBoxItem { Items = items ?? new List<Tuple<string, int>>() }, group, section, name, title, value, defaultValue ?? value);

		public StringItem AddString(string group, string section, string name, string title, string value, string defaultValue = null)
			=> AddValue(new StringItem(), group, section, name, title, value, defaultValue ?? value);

		public PasswordItem AddPasswordEdit(string group, string section, string name, string title, string value)
			=> AddValue(new PasswordItem(), group, section, name, title, value, value);

		public PageRangeItem AddPageRangePicker(string group, string section, string name, string title, string value, string defaultValue)
			=> AddValue(new PageRangeItem(), group, section, name, title, value, defaultValue);

		/// <param name="expandPath"> expands the path's macros for display; null: none. </param>
		public FolderPickerItem AddFolderPicker(string group, string section, string name, string title, string value, string defaultValue,
			Func<string, string> expandPath = null)
			=> AddValue(new FolderPickerItem { ExpandPath = expandPath }, group, section, name, title, value, defaultValue);

		public FilePickerItem AddFilePicker(string group, string section, string name, string title, string value, string defaultValue, string filter)
			=> AddValue(new FilePickerItem { Filter = filter }, group, section, name, title, value, defaultValue);

		/// <param name="templates"> template names offered; any name may be typed in. </param>
		/// <param name="owner"> the settings window (the grid's editors find their window themselves). </param>
		public CoverPageTemplateItem AddCoverPageTemplate(string group, string section, string name, string title, string value, string defaultValue,
			List<string> templates, object owner)
			=> AddValue(new CoverPageTemplateItem { Templates = templates ?? new List<string>() }, group, section, name, title, value, defaultValue);

		/// <param name="allowEmpty"> false: an emptied list is saved as the default. </param>
		public TextEditorItem AddTextEditorPicker(string group, string section, string name, string title, List<string> value, string defaultValue, bool allowEmpty)
		{
			var def = defaultValue.IsNullOrEmpty() ? new List<string>() : defaultValue.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None).ToList();
			return AddValue(new TextEditorItem { AllowEmpty = allowEmpty }, group, section, name, title, value ?? new List<string>(), def);
		}

		public PasswordListItem AddPasswordListPicker(string group, string section, string name, string title, List<string> value, List<string> defaultValue)
			=> AddValue(new PasswordListItem { AllowEmpty = true }, group, section, name, title, value ?? new List<string>(), defaultValue ?? new List<string>());

		public PaperSizeItem AddPaperSizePicker(string group, string section, string name, string title, Paper.PD value,
			Paper.PD defaultValue = default, Measurement.Unit unit = Measurement.Unit.Millimeter, bool showInMeters = true)
			=> AddValue(new PaperSizeItem { Unit = unit, ShowInMeters = showInMeters }, group, section, name, title, value, defaultValue);

		public CustomDialogItem AddCustomDialogPicker(string group, string section, string name, string title, CustomDialogData data)
		{
			var item = Add(new CustomDialogItem { Data = data }, group, section, name, title);
			data.Attach(section, name);
			return item;
		}

		/// <summary> The entries of the barcode watermark section, as "key=value" lines read from ini. </summary>
		public SectionItem AddBarcodeWatermarkPicker(string group, string section, string title, IniFile ini)
		{
			var item = new SectionItem();
			if (ini.SectionExists(section))
				foreach (var key in ini.EnumNames(section))
					item.Lines.Add(key + "=" + ini.GetString(section, key, ""));
			return Add(item, group, section, "", title);
		}

		public SeparatorItem AddSeparator(string group) => Add(new SeparatorItem(), group, null, null, null);

		public ItemBase TryGetItem(string section, string name) => items.FirstOrDefault(i => i.Section == section && i.Name == name);

		public void RemoveItem(string section, string name) => items.RemoveAll(i => i.Section == section && i.Name == name);

		public void RemoveItemByGroupName(string group, string name) => items.RemoveAll(i => i.Group == (group ?? "") && i.Name == name);

		/// <summary> Moves item right after the item after (into its group). False when either is not in the list. </summary>
		public bool TryMoveItem(ItemBase item, ItemBase after)
		{
			if (item == null || after == null || item == after || !items.Contains(item) || !items.Contains(after))
				return false;
			items.Remove(item);
			items.Insert(items.IndexOf(after) + 1, item);
			item.Group = after.Group;
			return true;
		}

		/// <summary> Keeps the first item of each entry (section, name, index); separators stay. </summary>
		public void RemoveDuplicates()
		{
			var seen = new HashSet<string>();
			items.RemoveAll(i => i.Section != null && !seen.Add(i.Section + "\n" + i.Name + "\n" + i.SaveIndex));
		}
	}
}
