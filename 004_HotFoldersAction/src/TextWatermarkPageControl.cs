/*
 * A WPF user control for editing one text watermark setting. SetViewData copies a Tp_TextWatermark
 * into the controls. GetViewData builds a new Tp_TextWatermark from the controls and writes it to
 * an ini section. The combo box items get their values in the constructor, so the control must be
 * constructed before SetViewData can select anything. The macroList tree feeds two menus, the
 * editor's context menu and the macros button's menu, each filled on first use. Picking a macro
 * from either menu inserts it into RichText_edt.
 */
using HotFolders.Action;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using TaskProcessor.Communicator;
using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
    public partial class TextWatermarkPageControl : UserControl
    {
        /// <summary>
        /// No control shows this value. SetViewData stores it so that GetViewData writes the same
        /// value back, and it stays false if SetViewData was never called.
        /// </summary>
        private bool embedFont;

        /// <summary>
        /// This is a menu tree in which Item1 is the localized caption and Item2 is either a macro
        /// string or a nested array that forms a submenu. The null entries split the entries into
        /// groups, and ContextMenuMacrosHelper decides how they are shown.
        /// </summary>
        private readonly Tuple<string, object>[] macroList = new[]
        {
            new Tuple<string, object>(T._("Filename", ""),
                new []
                {
                    new Tuple<string, object>(T._("Source file name", ""), "*SrcFileName"),
                    new Tuple<string, object>(T._("Source file extension", ""), "*SrcFileExt"),
                    new Tuple<string, object>(T._("Source file folder", ""), "*SrcFileFolder"),
                    new Tuple<string, object>(T._("Source file folder name", ""), "*SrcFileFolderName"),
                    new Tuple<string, object>(T._("Source file path", ""), "*SrcFileFullpath"),
                    new Tuple<string, object>(T._("Source file path, 1-st part", ""), "*SrcFileFullpath(1)"),
                    new Tuple<string, object>(T._("Source file path, 2-nd part", ""), "*SrcFileFullpath(2)"),
                    new Tuple<string, object>(T._("Source file path, 3-rd part", ""), "*SrcFileFullpath(3)"),
                    new Tuple<string, object>(T._("Source file type", ""), "*SrcFileType"),
                    null,
                    new Tuple<string, object>(T._("Container name", ""), "*ContainerName"),
                }),
            new Tuple<string, object>(T._("File attributes", ""),
                new []
                {
                    new Tuple<string, object>(T._("Source file date", ""), "*SrcFileDate"),
                    new Tuple<string, object>(T._("Source file time", ""), "*SrcFileTime"),
                    null,
                    new Tuple<string, object>(T._("Source file author", ""), "*Author"),
                    new Tuple<string, object>(T._("Source file creator", ""), "*Creator"),
                    new Tuple<string, object>(T._("Source file custom text", ""), "*CustomText"),
                }),
            null,
            new Tuple<string, object>(T._("Source file pages", ""), "*SrcFilePages"),
            new Tuple<string, object>(T._("Source file page number", ""), "*SrcFilePageNo"),
            null,
            new Tuple<string, object>(T._("User name", ""), "*User"),
            new Tuple<string, object>(T._("Computer name", ""), "*Computer"),
            null,
            new Tuple<string, object>(T._("Date/Time", ""),
                new []
                {
                    new Tuple<string, object>(T._("Date (Full format)", ""), "*Date*LocalDate*"),
                    new Tuple<string, object>(T._("Year", ""), "*Date(yyyy)"),
                    new Tuple<string, object>(T._("Month", ""), "*Date(MM)"),
                    new Tuple<string, object>(T._("Day", ""), "*Date(dd)"),
                    null,
                    new Tuple<string, object>(T._("Time (Full format)", ""), "*Time*LocalTime*"),
                    new Tuple<string, object>(T._("Hour", ""), "*Time(HH)"),
                    new Tuple<string, object>(T._("Minute", ""), "*Time(mm)"),
                    new Tuple<string, object>(T._("Second", ""), "*Time(ss)"),
                    new Tuple<string, object>(T._("Millisecond", ""), "*Time(ms)"),
                }),
        };

        public TextWatermarkPageControl(string additionalResourceDict)
        {
            InitializeComponent();

            // A null argument means there is no extra dictionary. Any other value must be an
            // absolute URI, because the Uri constructor throws on a relative one.
            if (additionalResourceDict != null)
            {
                Resources.MergedDictionaries.Add(new ResourceDictionary
                {
                    Source = new Uri(additionalResourceDict, UriKind.Absolute)
                });
            }

            // Each item's Tag holds the enum value, and GetViewData casts SelectedValue back to
            // Position, so selection works through these Tags.
            List<Tuple<string, Position>> positions = LocalizedEnums.GetNamesOf_HorizontalPosition_T();
            positions.ForEach(x => AlignX_cbx.Items.Add(new ComboBoxItem { Content = x.Item1, Tag = x.Item2 }));
            positions = LocalizedEnums.GetNamesOf_VerticalPosition_T();
            positions.ForEach(x => AlignY_cbx.Items.Add(new ComboBoxItem { Content = x.Item1, Tag = x.Item2 }));

            SizeUnit_cbx.Items.Add(new ComboBoxItem { Content = T._("Points", ""), Tag = Measurement.Unit.Points });
            SizeUnit_cbx.Items.Add(new ComboBoxItem { Content = T._("Percent of document height", ""), Tag = Measurement.Unit.Percent });

            // The Tag true or false matches Tp_TextWatermark.zOrderForeground directly.
            TextZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the foreground", ""), Tag = true });
            TextZOrder_cbx.Items.Add(new ComboBoxItem { Content = T._("In the background", ""), Tag = false });
        }

        private void TextWatermarkPageControl_Loaded(object sender, RoutedEventArgs e)
        {
            // This runs from the Loaded event, so the thumb is positioned once the control has
            // been loaded rather than in the constructor.
            AxisGridXY_cntl.UpdateThumbPosition();
        }

        public void SetViewData(Tp_TextWatermark tw)
        {
            Font_cbx.Text = tw.font.family;
            // The "0.##" format drops trailing zeros, so 12.50 shows as "12.5" and 9 shows as "9".
            Size_cbx.Text = tw.font.size.ToString("0.##");
            SizeUnit_cbx.SelectedValue = tw.font.sizeUnit;
            // A unit that matches no item would leave SelectedValue null, and GetViewData's
            // unboxing cast would then throw. Falling back to Points prevents that.
            if (SizeUnit_cbx.SelectedValue == null)
                SizeUnit_cbx.SelectedValue = Measurement.Unit.Points;
            Bold_btn.IsChecked = tw.font.IsBold;
            Italic_btn.IsChecked = tw.font.italic;
            Underline_btn.IsChecked = tw.font.underline;
            TextColor_cbx.SelectedColor = Func.ToColor(tw.font.color);
            RichText_edt.SetText(tw.template);
            AlignX_cbx.SelectedValue = tw.horPos;
            AlignY_cbx.SelectedValue = tw.verPos;
            OffsetX_spn.Value = tw.horOffset;
            OffsetY_spn.Value = tw.verOffset;
            RotationAngle_spn.Value = tw.rotationAngle;
            BackColor_cbx.SelectedColor = Func.ToColor(tw.backgroundColor);
            Margins_cpk.RefreshData(tw.margins);
            // The literal "all" means every page. It checks the all-pages radio button and leaves
            // the range box empty, while any other text selects the range button and is shown as
            // typed.
            AllPages_rbt.IsChecked = tw.pageRange == "all";
            PageRange_rbt.IsChecked = !AllPages_rbt.IsChecked;
            PageRange_edt.Text = tw.pageRange == "all" ? "" : tw.pageRange;
            TextZOrder_cbx.SelectedValue = tw.zOrderForeground;
            embedFont = tw.embedFont;
        }

        /// <summary>
        /// Each call builds a fresh object, always with enabled true and forPrinting false,
        /// whatever was loaded. The combo box casts below need a selected item in each box, because
        /// a null SelectedValue makes the unboxing cast throw.
        /// </summary>
        public void GetViewData(IniFile ini, string section)
        {
            decimal size;
            var tw = new Tp_TextWatermark
            {
                enabled = true,
                forPrinting = false,
                font = new Tp_Font
                {
                    family = Font_cbx.Text,
                    size = decimal.TryParse(Size_cbx.Text, out size) ? size : 12m,
                    sizeUnit = (Measurement.Unit)SizeUnit_cbx.SelectedValue,
                    italic = Italic_btn.IsChecked.GetValueOrDefault(),
                    underline = Underline_btn.IsChecked.GetValueOrDefault(),
                    color = Func.ToUint(TextColor_cbx.SelectedColor)
                },
                rotationAngle = (int)RotationAngle_spn.Value,
                horPos = (Position)AlignX_cbx.SelectedValue,
                verPos = (Position)AlignY_cbx.SelectedValue,
                horOffset = OffsetX_spn.Value,
                verOffset = OffsetY_spn.Value,
                template = RichText_edt.GetText(),
                backgroundColor = Func.ToUint(BackColor_cbx.SelectedColor),
                margins = Margins_cpk.Data,
                zOrderForeground = (bool)TextZOrder_cbx.SelectedValue,
                embedFont = embedFont
            };
            // Bold goes through SetBold rather than the initializer, and SetViewData reads it back
            // through IsBold.
            tw.font.SetBold(Bold_btn.IsChecked.GetValueOrDefault());

            // An unset radio state counts as all pages. A range that is empty after trimming also
            // becomes "all", so "  " gives "all" and " 1-3 " gives "1-3".
            if (AllPages_rbt.IsChecked.GetValueOrDefault(true))
                tw.pageRange = "all";
            else
                tw.pageRange = PageRange_edt.Text.Trim().IsEmpty() ? "all" : PageRange_edt.Text.Trim();

            // Writes the assembled settings into the given ini section.
            tw.Set(ini, section, "");
        }

        /// <summary>
        /// The Tag "empty" marks a context menu that does not have the macros submenu yet. Clearing
        /// the Tag after adding it keeps later openings from adding it again.
        /// </summary>
        private void NameTemplate_edt_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var edit = sender as RichTextBoxWithMacros;
            if (edit != null && (edit.ContextMenu.Tag as string) == "empty")
            {
                var macrosItem = new MenuItem { Header = T._("Add macros", "") };
                edit.ContextMenu.Items.Add(macrosItem);
                // Clicks land in OnMenuItemClick, which always inserts into RichText_edt, not into
                // the sender.
                ContextMenuMacrosHelper.AddMacrosToContextMenu(macrosItem.Items, macroList, OnMenuItemClick);
                edit.ContextMenu.Tag = null;
            }
        }

        private void MacrosMenu_btn_Click(object sender, RoutedEventArgs e)
        {
            var button = sender as Button;
            // A click while the menu is already open does nothing. The items are built only on the
            // first click, when the menu is still empty.
            if (button != null && !button.ContextMenu.IsOpen)
            {
                if (button.ContextMenu.Items.Count == 0)
                    ContextMenuMacrosHelper.AddMacrosToContextMenu(button.ContextMenu.Items, macroList, OnMenuItemClick);

                // The menu opens below the button because PlacementTarget is set to the button
                // itself.
                button.ContextMenu.Placement = PlacementMode.Bottom;
                button.ContextMenu.PlacementTarget = button;
                button.ContextMenu.IsOpen = true;
            }
        }

        private void OnMenuItemClick(object sender, RoutedEventArgs e)
        {
            // Only leaf items carry a string Tag. Submenu headers, or senders that are not
            // MenuItems, give a null macro and nothing is inserted.
            var item = sender as MenuItem;
            var macro = item != null ? item.Tag as string : null;
            if (macro != null)
                RichText_edt.InsertMacroAtSelectionOrCaretPosition(ContextMenuMacrosHelper.ReplaceToLocalPattern(macro));
        }
    }
}
