using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using System.Xml.Linq;

namespace Utils
{
	/// <summary>
	/// Reads an XmlLogger file (a sequence of root elements, the last one possibly cut off while the
	/// log is written) and calls OnRootNode for each root element; the callback reads the element
	/// through Name, Value and the attributes, and sets EOF to stop.
	/// </summary>
	public class RewindableXmlReader
	{
		readonly Stream stream;
		XElement current;

		public Action<RewindableXmlReader> OnRootNode;
		/// <summary>Set (by the callback) to stop Parse; set by Parse at the end of the stream.</summary>
		public bool EOF;

		public RewindableXmlReader(Stream stream)
		{
			this.stream = stream;
		}

		/// <summary>Name of the current root element.</summary>
		public string Name => current?.Name.LocalName;

		/// <summary>The current element's own text (without its sub-elements), trimmed.</summary>
		public string Value => current == null ? null : string.Concat(current.Nodes().OfType<XText>().Select(t => t.Value)).Trim();

		public string GetAttribute(string name) => current?.Attribute(name)?.Value;

		/// <summary>
		/// The record time: attribute T, DateTime.ToBinary in URL-safe Base64; DateTime.MinValue when
		/// missing or bad.
		/// </summary>
		public DateTime GetDateTimeAttribute()
		{
			var s = GetAttribute("T");
			if (s.IsNullOrEmpty())
				return DateTime.MinValue;
			try
			{
				s = s.Replace('-', '+').Replace('_', '/');
				s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
				var bytes = Convert.FromBase64String(s);
				return bytes.Length == 8 ? DateTime.FromBinary(BitConverter.ToInt64(bytes, 0)) : DateTime.MinValue;
			}
			catch
			{
				return DateTime.MinValue;
			}
		}

		/// <summary>
		/// Reads the stream from its current position to the end (or EOF set); bad or unfinished XML
		/// ends the reading.
		/// </summary>
		public void Parse()
		{
			EOF = false;
			var settings = new XmlReaderSettings { ConformanceLevel = ConformanceLevel.Fragment, CloseInput = false };
			try
			{
				using (var r = XmlReader.Create(stream, settings))
				{
					r.Read();
					while (!EOF && !r.EOF)
					{
						if (r.NodeType == XmlNodeType.Element)
						{
							current = (XElement)XNode.ReadFrom(r);
							OnRootNode?.Invoke(this);
						}
						else
							r.Read();
					}
				}
			}
			catch (XmlException)
			{
			}
			current = null;
			EOF = true;
		}
	}
}
