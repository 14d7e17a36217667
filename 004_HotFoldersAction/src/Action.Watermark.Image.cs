/*
 * Hosts a WPF page for editing an image watermark's settings. The constructor fills the position
 * and z-order combo boxes with localized items and stores the enum or bool in each item's Tag.
 * SetViewData loads a Tp_ImageWatermark into the controls, and GetViewData builds a new one from
 * the controls and writes it to the given ini section. Two sentinel values link both directions:
 * an image size of -1 means "as is", and a page range of "all" means every page.
 */
namespace HotFolders.Action
{
	using System;
	using System.Collections.Generic;
	using System.Windows;
	using System.Windows.Controls;

	using Utils;
	using Utils.Localization;
	using TaskProcessor.Communicator;

	public partial class ImageWatermarkPageControl: UserControl
	{
		/// <summary>
		/// A non-null additionalResourceDict must be an absolute URI, because the Uri is built with
		/// UriKind.Absolute.
		/// </summary>
		public ImageWatermarkPageControl(string additionalResourceDict)
		{
			InitializeComponent();
			if (additionalResourceDict != null)
			{
				this.Resources.MergedDictionaries.Add(new ResourceDictionary{Source = new Uri(additionalResourceDict, UriKind.Absolute)});
			}

			File_edt.OFD_Description = T._("Open file watermark");
			List<Tuple<string, Position>> names = LocalizedEnums.GetNamesOf_HorizontalPosition_T();
			names.ForEach(x => AlignX_cbx.Items.Add(new ComboBoxItem{Content = x.Item1, Tag = x.Item2}));
			names = LocalizedEnums.GetNamesOf_VerticalPosition_T();
			names.ForEach(x => AlignY_cbx.Items.Add(new ComboBoxItem{Content = x.Item1, Tag = x.Item2}));
			ImageZOrder_cbx.Items.Add(new ComboBoxItem{Content = T._("In the foreground"), Tag = true});
			ImageZOrder_cbx.Items.Add(new ComboBoxItem{Content = T._("In the background"), Tag = false});
		}

		void ImageWatermarkPageControl_Loaded(object sender, RoutedEventArgs e)
		{	AxisGridXY_cntl.UpdateThumbPosition();
		}

		public void SetViewData(Tp_ImageWatermark iw)
		{
			File_edt				.Text				= iw.imagePath;
			AlignX_cbx				.SelectedValue		= iw.horPos;
			AlignY_cbx				.SelectedValue		= iw.verPos;
			OffsetX_spn				.Value				= iw.horOffset;
			OffsetY_spn				.Value				= iw.verOffset;
			RotationAngle_spn		.Value				= iw.rotationAngle;
			AsIs_rbt				.IsChecked			= (iw.imageSizePercent == -1);
			Percent_rbt				.IsChecked			= !AsIs_rbt.IsChecked;
			// When the size is "as is", the percent spinner still shows 3, so switching to percent
			// starts from a usable value.
			ImageSizePercent_spn	.Value				= (iw.imageSizePercent == -1) ? (decimal)3.0 : iw.imageSizePercent;
			AllPages_rbt			.IsChecked			= (iw.pageRange == "all");
			PageRange_rbt			.IsChecked			= !AllPages_rbt.IsChecked;
			// The "all" sentinel clears the edit box instead of showing the literal word.
			PageRange_edt			.Text				= (iw.pageRange == "all") ? "" : iw.pageRange;
			ImageZOrder_cbx			.SelectedValue		= iw.zOrderForeground;
			SetOpacity_cbx			.IsChecked			= iw.setOpacity;
			Opacity_spn				.Value				= iw.opacity;
			EmbedImage_cbx			.IsChecked			= iw.embedImage;
		}

		// Update configuration
		public void GetViewData(IniFile ini, string section)
		{
			var fw = new Tp_ImageWatermark();
			fw.enabled					= true;
			fw.forPrinting				= false;
			fw.imagePath				= File_edt.Text.Trim();
			fw.horPos					= (Position)AlignX_cbx.SelectedValue;
			fw.verPos					= (Position)AlignY_cbx.SelectedValue;
			fw.horOffset				= OffsetX_spn.Value;
			fw.verOffset				= OffsetY_spn.Value;
			fw.rotationAngle			= (int)RotationAngle_spn.Value;
			// IsChecked != false also counts a null state as checked, which stores the -1 "as is"
			// sentinel.
			fw.imageSizePercent			= (AsIs_rbt.IsChecked != false) ? (decimal)-1.0 : ImageSizePercent_spn.Value;
			fw.zOrderForeground			= (bool)ImageZOrder_cbx.SelectedValue;
			fw.embedImage				= EmbedImage_cbx.IsChecked == true;
			fw.setOpacity				= SetOpacity_cbx.IsChecked == true;
			fw.opacity					= (int)Opacity_spn.Value;
			// A custom range that is blank after trimming falls back to "all", so "  " is saved as
			// "all".
			if (AllPages_rbt.IsChecked != false)
				fw.pageRange			= "all";
			else
				fw.pageRange			= (PageRange_edt.Text.Trim().IsEmpty()) ? "all" : PageRange_edt.Text.Trim(); 

			if (fw.embedImage)
			{	GetImageData();
			} else
			{	fw.embeddedImageData = null;
			}
			fw.Set(ini, section);

			void GetImageData()
			{
				try
				{
					// Any read failure leaves embeddedImageData null, and the settings are still
					// saved.
					fw.embeddedImageData = LongFile.ReadAllBytes(fw.imagePath);
				} catch {fw.embeddedImageData = null;}
			}
		}
	}
}
