/*
 * Moves the color filter options between an IniFile and the dialog's regular and extended views.
 * The regular view covers only two Settings keys: ColorMode, stored as a bool, and FilterMode,
 * stored as an int, each bound to a combo box. The extended view builds a property list with those
 * keys plus EveryPageMode and PageRange, and two FileInfo thresholds. It then loads the list into
 * Extended_pg. When a key is missing, both views fall back to the same defaults: color on and
 * filter mode 0.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;

using Utils;
using Utils.Controls;
using Utils.Localization;

namespace HotFolders.Action
{
    public partial class Edit_ByPageColor_SettingsDialog : PluginAction_SettingsDialogBase
    {
        /// <summary>
        /// Filter data being edited. The constructor sets it, and the OK handler loads
        /// currentSettings into it.
        /// </summary>
        Filter_Action.Data d;

        protected override void RegularViewToIni( IniFile ini )
        {
            // Only Color is stored as true, so grayscale is saved as false. A null SelectedValue
            // makes the enum cast throw.
            ini.SetBool( "Settings", "ColorMode", (PrinterColorMode)ColorMode_cbx.SelectedValue == PrinterColorMode.Color );
            ini.SetInt( "Settings", "FilterMode", (int)FilterMode_cbx.SelectedValue );
        }

        protected override void RegularViewFromIni( IniFile ini )
        {
            // A missing key reads as 0 and is cast to FilterMode before it is selected.
            FilterMode_cbx.SelectedValue = (Filter_Action.Data.FilterMode)ini.GetInt( "Settings", "FilterMode", 0 );
            // A missing ColorMode reads as true, which selects Color.
            ColorMode_cbx.SelectedValue = ini.GetBool( "Settings", "ColorMode", true ) ? PrinterColorMode.Color : PrinterColorMode.Grayscale;
            OnPropertyChanged(null);
        }

        protected override void ExtendedViewFromIni( IniFile ini )
        {
            var pl = new PropertyItemList();
            string catOptions = T._( "Settings" );
            pl.AddBool(
                catOptions,
                "Settings", "ColorMode",
                T._( "Color page" ),
                ini.GetBool( "Settings", "ColorMode", true ),
                true );
            // Indices 0 to 3 list the modes in the same order as the regular view's FilterMode
            // combo box.
            var comboData = new List<Tuple<string, int>> {
                new Tuple<string,int>( T._("Process only documents"), 0 ),
                new Tuple<string,int>( T._("Process only pages"), 1 ),
                new Tuple<string,int>( T._("Process all documents except those"), 2 ),
                new Tuple<string,int>( T._("Process all pages except those"), 3 )
            };
            pl.AddListBox(
                catOptions,
                "Settings", "FilterMode",
                T._( "Filter action" ),
                ini.GetInt( "Settings", "FilterMode", 0 ), 0,
                comboData );
            // EveryPageMode and PageRange have no regular-view control, so RegularViewToIni never
            // writes them.
            pl.AddBool(
                catOptions,
                "Settings", "EveryPageMode",
                T._( "Every page in document has to match the filter criteria" ),
                ini.GetBool( "Settings", "EveryPageMode", true ),
                true );
            pl.AddPageRangePicker(
                catOptions,
                "Settings", "PageRange",
                T._( "Page range" ),
                ini.GetString( "Settings", "PageRange", "all" ), "all" );

            string catFileInfo = T._( "FileInfo" );
            // When the key is missing, the threshold reads as 0.3; it is displayed with a percent
            // sign.
            pl.AddFloatUpDown(
                catFileInfo,
                "FileInfo", "ColorPage_PixelThreshold",
                T._( "Min pixels quantity threshold" ),
                ini.GetFloat( "FileInfo", "ColorPage_PixelThreshold", 0.3m ), 0.3m, 0, 100, 1, "{0}%" );
            pl.AddFloatUpDown(
                catFileInfo,
                "FileInfo", "ColorPage_ChannelThreshold",
                T._( "Min channels difference threshold" ),
                ini.GetFloat( "FileInfo", "ColorPage_ChannelThreshold", 6 ), 6, 0, 100, 1, "{0}%" );

            Extended_pg.FromList( pl );
        }
    }
}
