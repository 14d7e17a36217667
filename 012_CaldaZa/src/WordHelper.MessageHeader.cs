/*
 * Writes a message header into the top of a Word document through late-bound COM calls on a
 * dynamic document object. A null or empty header leaves the document untouched. Otherwise it
 * leaves reading layout, splits any table at the selection, optionally inserts a break, adds a
 * one-cell table at the start, writes a line break and the header there, then formats the header
 * and its border. Each step has its own try/catch that only logs, so a failing step does not stop
 * the later ones.
 */
using System;
using System.Linq;
using Microsoft.Win32;
using System.Drawing;
using System.Drawing.Imaging;
using Utils;
using Patagames.Pdf.Net;
using Patagames.Pdf.Net.Exceptions;
using Patagames.Pdf.Enums;
using System.Drawing.Printing;
using Independentsoft.Pst;

namespace CaldaZa
{
	partial class WordHelper : CPrintingBase
	{
		#region DOT NET print media
		private void AddMessageHeader(dynamic wordDoc, string sMessageHeader)
		{
			if (sMessageHeader.IsNullOrEmpty())
				return;
			try
			{
				wordDoc.Application.ActiveWindow.View.ReadingLayout = false;
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
			try
			{
				// Repeats until Selection.Tables reports no table, so the selection ends up
				// outside every table.
				while (wordDoc.Application.Selection.Tables.Count() > 0)
					wordDoc.Application.Selection.SplitTable();
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
			// The setting value is cast straight to bool, so it must hold a boolean.
			if (((bool)loadingSettings.GetValue("MSG.PageBreakAfterMessageHeader")))
			{
			try
			{
				dynamic oLastParagraph = wordDoc.Range(Start: 0, End: 0);
				oLastParagraph.Select();
				{
					var withBlock = wordDoc.Application.Selection;
						withBlock.InsertBreak(Type: 7);
				}
			}
				catch (Exception ex)
			{
				LogException(ex, null);
				}
			}
			try
			{
				dynamic oTableRange = wordDoc.Range(0, 0);
				// Later steps write at position 0, which now lies inside this table's single cell,
				// so the line break and header end up in it.
				wordDoc.Tables.Add(Range: oTableRange, NumRows: 1, NumColumns: 1);
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
//replace empty paragraph before message header with CrLf (line break)
			try
			{
				dynamic oLastParagraph = wordDoc.Range(Start: 0, End: 0);
				{
					var withBlock = oLastParagraph;
						withBlock.Text = "\r\n";
						withBlock.ParagraphFormat.SpaceAfter = 0;
				}
			}
				catch (Exception ex)
			{
				LogException(ex, null);
				}
			try
			{
				dynamic oCurrentParagraph = wordDoc.Range(Start: 0, End: 0);
				// Setting Text on the collapsed range inserts the header, and the range grows to
				// cover it, so Select picks exactly the header for the formatting below.
				oCurrentParagraph.Text = sMessageHeader;
				oCurrentParagraph.Select();
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
			try
			{
				foreach (dynamic oPara in wordDoc.Application.Selection.Paragraphs)
				{
					oPara.LineSpacingRule = 0;
//(WdLineSpacing) wdLineSpaceSingle
					oPara.Alignment = 0;
//(WdParagraphAlignment) wdAlignParagraphLeft
				}
				string sHeaderFontName = (string)loadingSettings.GetValue("MSG.HeaderFontName");
				var withBlock = wordDoc.Application.Selection;
					// A missing or empty HeaderFontName setting keeps the selection's current
					// font.
					withBlock.Font.Name = (!string.IsNullOrEmpty(sHeaderFontName) ? sHeaderFontName : withBlock.Font.Name);
				withBlock.Font.Size = 10;
				withBlock.Font.Color = 0;
				withBlock.Font.Bold = 0;
				withBlock.Font.Shading.BackgroundPatternColor = 16777215;
//(WdColor) wdColorWhite
				withBlock.Range.HighlightColorIndex = 0;
//(WdColorIndex) wdNoHighlight
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
			try
			{
				// Border index -3 is styled with Word's default line style, width and colour.
				dynamic oSelBorders = wordDoc.Application.Selection.Borders(-3);
				{
					var withBlock = oSelBorders;
						withBlock.LineStyle = wordDoc.Application.Options.DefaultBorderLineStyle;
						withBlock.LineWidth = wordDoc.Application.Options.DefaultBorderLineWidth;
						withBlock.Color = wordDoc.Application.Options.DefaultBorderColor;
				}
			}
			catch (Exception ex)
			{
				LogException(ex, null);
			}
		}
		#endregion
	}
}
