/*
 * Extracts source text for a Roslyn diagnostic location, either the exact span of the error or the
 * whole lines around it. Both methods return null for a null location, a location outside source
 * text, or any exception while reading the text.
 */
namespace Utils.Scripting
{
	using Microsoft.CodeAnalysis;
	using Microsoft.CodeAnalysis.Text;

	public static class LocationExtensions
	{
		public static string GetErrorSourceSnippet(this Location location)
		{
			if (location == null || !location.IsInSource) return null;

			try
			{
				var tree = location.SourceTree;
				var text = tree.GetText();
				var span = location.SourceSpan; // положение ошибки в исходнике скрипта

				return text.GetSubText(span).ToString();
			}
			catch
			{
				return null;
			}
		}
		
		public static string GetErrorSourceWithContext(this Location location, int linesBefore = 2, int linesAfter = 2)
		{
			if (location == null || !location.IsInSource) return null;

			try
			{
				var tree = location.SourceTree;
				var text = tree.GetText();
				var span = location.SourceSpan;

				var firstLine = text.Lines.GetLineFromPosition(span.Start);
				var lastLine = text.Lines.GetLineFromPosition(span.End);

				var startLine = System.Math.Max(0, firstLine.LineNumber - linesBefore);
				var endLine = System.Math.Min(text.Lines.Count - 1, lastLine.LineNumber + linesAfter);

				var spanStart = text.Lines[startLine].Start;
				// End excludes the last line's line break, so the returned text has no trailing
				// newline.
				var spanEnd = text.Lines[endLine].End;

				var contextSpan = new TextSpan(spanStart, spanEnd - spanStart);
				return text.GetSubText(contextSpan).ToString();
			}
			catch
			{
				return null;
			}
		}
	}
}
