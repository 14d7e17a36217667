using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Utils
{
	/// <summary>
	/// Conversions of XML files.
	/// </summary>
	public static class XmlHelpers
	{
		/// <summary>
		/// Writes the text of the XML file (its text nodes, one per line, trimmed, empty ones left out) to dstFile
		/// in the encoding. False with the error message if the file cannot be read or written.
		/// </summary>
		public static bool ConvertToPlainText(string srcFile, string dstFile, out string errorMessage, Encoding encoding)
		{
			errorMessage = null;
			try
			{
				var doc = XDocument.Load(srcFile);
				var lines = doc.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0);
				File.WriteAllText(dstFile, string.Join(Environment.NewLine, lines), encoding);
				return true;
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
				return false;
			}
		}

		/// <summary>
		/// Writes the XML file to dstFile in UTF-16 (with BOM and encoding="utf-16" in the declaration).
		/// False with the error message if the file cannot be read or written.
		/// </summary>
		public static bool ConvertToUtf16(string srcFile, string dstFile, out string errorMessage)
		{
			errorMessage = null;
			try
			{
				var doc = new XmlDocument { PreserveWhitespace = true };
				doc.Load(srcFile);
				if (doc.FirstChild is XmlDeclaration decl)
					decl.Encoding = "utf-16";
				using (var w = new StreamWriter(dstFile, false, Encoding.Unicode))
					doc.Save(w);
				return true;
			}
			catch (Exception e)
			{
				errorMessage = e.Message;
				return false;
			}
		}
	}
}
