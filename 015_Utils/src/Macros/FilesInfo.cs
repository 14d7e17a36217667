using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Utils
{
	/// <summary>
	/// File type of a file, read from its first bytes (signature) or from its extension, and the
	/// properties of types the actions ask for (raster, archive, e-mail, attachments, metadata).
	/// </summary>
	public class FilesInfo
	{
		const int HeaderSize = 1024;

		/// <summary>Extensions (without the dot) read as another one: [FileInfo] FileExtAliases.</summary>
		readonly Dictionary<string, string> extAliases = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

		/// <summary>Takes the aliases of [FileInfo] FileExtAliases, one "ext=ext" a line ("prn=pdf").</summary>
		public void SetExtAliases(IEnumerable<string> lines)
		{
			foreach (var pair in (lines ?? Enumerable.Empty<string>()).Select(l => l.Split('=')).Where(p => p.Length == 2))
				extAliases[pair[0].Trim().TrimStart('.')] = pair[1].Trim().TrimStart('.');
		}

		/// <summary>Extension (with its dot) the file is read as: its alias, else its own.</summary>
		public string GetExtension(string filepath)
		{
			string ext = LongPath.GetExtension(filepath);
			return ext != null && extAliases.TryGetValue(ext.TrimStart('.'), out string alias) ? "." + alias : ext;
		}

		/// <summary>
		/// Type of the file. byContent: from the signature, the extension deciding between the
		/// formats of one container (ZIP: docx, odt, epub ...; OLE: doc, xls, msg ...) and for
		/// formats without a signature (txt, csv ...); otherwise from the extension only, and the
		/// file need not exist. Returns Success, FileNotFound or FileFormatNotSupported
		/// (ft = Unknown).
		/// </summary>
		public RC GetFileType(string filepath, ref FileType ft, bool byContent = true)
		{
			ft = FileType.Unknown;
			if (string.IsNullOrEmpty(filepath))
				return RC.FileNotFound;

			FileTypeExtensions.TryGetFileTypeByExtension(GetExtension(filepath), out FileType byExt);
			if (byContent)
			{
				byte[] header;
				try
				{
					header = ReadHeader(filepath);
				}
				catch (Exception)
				{
					return RC.FileNotFound;
				}
				ft = FromSignature(header, byExt);
			}
			if (ft == FileType.Unknown)
				ft = byExt;
			return ft == FileType.Unknown ? RC.FileFormatNotSupported : RC.Success;
		}

		/// <summary>Type of file contents held in memory, from their signature only.</summary>
		public RC GetFileType(byte[] data, ref FileType ft)
		{
			ft = data == null ? FileType.Unknown : FromSignature(data, FileType.Unknown);
			return ft == FileType.Unknown ? RC.FileFormatNotSupported : RC.Success;
		}

		/// <summary>Usual extension of the type without the dot ("pdf"); defExt if it has none.</summary>
		public string GetFileExtensionByType(FileType ft, string defExt)
		{
			string ext = ft.GetExtension();
			return ext.Length > 0 ? ext : defExt;
		}

		/// <summary>Type of the file from its content and extension; false if it is unknown.</summary>
		public static bool TryGetFileType(string filepath, out FileType ft)
		{
			ft = FileType.Unknown;
			return new FilesInfo().GetFileType(filepath, ref ft) == RC.Success;
		}

		public static bool IsRaster(FileType ft) => FileTypeExtensions.IsRaster(ft);

		public static bool IsEMail(FileType ft)
		{
			switch (ft)
			{
				case FileType.Msg:
				case FileType.Eml:
				case FileType.EmlX:
				case FileType._TNEF:
				case FileType.ftype_wordmail_message_object:
				case FileType.ftype_pocket_outlook_message:
				case FileType.ftype_outlook_eml_mime_v2:
					return true;
			}
			return false;
		}

		/// <summary>True for an archive (zip, rar, 7z, tar, gz, cbz, cbr), judged by content.</summary>
		public static bool IsArchive(string filepath)
		{
			if (!TryGetFileType(filepath, out FileType ft))
				return false;
			switch (ft)
			{
				case FileType.Zip:
				case FileType.Rar:
				case FileType.SevenZip:
				case FileType.Tar:
				case FileType.GZip:
				case FileType.Cbz:
				case FileType.Cbr:
					return true;
			}
			return false;
		}

		/// <summary>True for files that can hold attached files: PDF, e-mails, p7m, pst/ost.</summary>
		public static bool CanHasAttachments(string filepath)
		{
			if (!TryGetFileType(filepath, out FileType ft))
				return false;
			return ft == FileType.Pdf || ft == FileType.p7m || ft == FileType.Pst || ft == FileType.Ost || IsEMail(ft);
		}

		/// <summary>True for types whose metadata the engine reads: PDF, images, EPS, DOCX, e-mails.</summary>
		public static bool CanHasMetadata(FileType ft)
		{
			return ft == FileType.Pdf || IsRaster(ft) || ft == FileType.Wmf || ft == FileType.eFileTypeEPS ||
				   ft == FileType.DocX || IsEMail(ft);
		}

		/// <summary>True for text documents that can be saved as plain text or RTF.</summary>
		public static bool CanSaveAsText(FileType ft)
		{
			switch (ft)
			{
				case FileType.Doc:
				case FileType.DocX:
				case FileType.Odt:
				case FileType.Rtf:
				case FileType.Text:
				case FileType.Html:
				case FileType.Mht:
				case FileType.Xml:
				case FileType.Wps:
				case FileType.Wpd:
				case FileType.Lwp:
					return true;
			}
			return false;
		}

		static byte[] ReadHeader(string filepath)
		{
			using (var fs = LongFile.Open(filepath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
			{
				var buf = new byte[HeaderSize];
				int n = 0, r;
				while (n < buf.Length && (r = fs.Read(buf, n, buf.Length - n)) > 0)
					n += r;
				Array.Resize(ref buf, n);
				return buf;
			}
		}

		static readonly FileType[] zipBased =
		{
			FileType.DocX, FileType.XlsX, FileType.PptX, FileType.VsdX, FileType.Odt, FileType.Ods, FileType.Odp,
			FileType.Odg, FileType.Odf, FileType.Epub, FileType.Xps, FileType.OXps, FileType.Dwfx, FileType.Cbz,
			FileType.Pages, FileType.Numbers, FileType.threeDxml, FileType.Eprtx, FileType.Easmx, FileType.Edrwx,
			FileType.Mcdx, FileType.Ofd,
		};

		static readonly FileType[] oleBased =
		{
			FileType.Doc, FileType.Xls, FileType.Ppt, FileType.Pub, FileType.Vsd, FileType.Msg, FileType.Mpp,
			FileType.Wps, FileType.One, FileType.ftype_pocket_outlook_message, FileType.Sldprt, FileType.Sldasm,
			FileType.Slddrw, FileType.Eprt, FileType.Easm, FileType.Edrw, FileType.Idw, FileType.Ipt, FileType.Iam,
			FileType.Ipn, FileType.Dft, FileType.Xmcd,
		};

		/// <summary>
		/// Type from the signature; byExt decides inside ZIP, OLE and RAR containers. Unknown when
		/// the bytes show no known signature.
		/// </summary>
		static FileType FromSignature(byte[] h, FileType byExt)
		{
			if (StartsWith(h, 0, "%PDF"))
				return FileType.Pdf;
			if (StartsWith(h, 0, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A))
				return FileType.Png;
			if (StartsWith(h, 0, 0xFF, 0xD8, 0xFF))
				return FileType.Jpeg;
			if (StartsWith(h, 0, "GIF87a") || StartsWith(h, 0, "GIF89a"))
				return FileType.Gif;
			if (StartsWith(h, 0, 0x49, 0x49, 0x2A, 0x00) || StartsWith(h, 0, 0x4D, 0x4D, 0x00, 0x2A))
				return FileType.Tiff;
			if (StartsWith(h, 0, "BM") && h.Length >= 14)
				return FileType.Bmp;
			if (StartsWith(h, 0, "8BPS"))
				return FileType.Psd;
			if (StartsWith(h, 0, "RIFF") && StartsWith(h, 8, "WEBP"))
				return FileType.WebP;
			if (StartsWith(h, 0, 0x00, 0x00, 0x00, 0x0C, 0x6A, 0x50, 0x20, 0x20))
				return FileType.eFileTypeJP2;
			if (StartsWith(h, 0, "AT&TFORM"))
				return FileType.DjVu;
			if (StartsWith(h, 0, 0xD7, 0xCD, 0xC6, 0x9A))
				return FileType.Wmf;
			if (StartsWith(h, 0, 0x01, 0x00, 0x00, 0x00) && StartsWith(h, 40, " EMF"))
				return FileType.MetaEMF;
			if (StartsWith(h, 0, "%!PS"))
				return Encoding.ASCII.GetString(h, 0, Math.Min(h.Length, 40)).Contains("EPSF") ? FileType.eFileTypeEPS : FileType.Ps;
			if (StartsWith(h, 0, 0xC5, 0xD0, 0xD3, 0xC6))
				return FileType.eFileTypeEPS;
			if (StartsWith(h, 0, "{\\rtf"))
				return FileType.Rtf;
			if (StartsWith(h, 0, "AC10"))
				return FileType.Dwg;

			if (StartsWith(h, 0, "PK", 0x03, 0x04) || StartsWith(h, 0, "PK", 0x05, 0x06))
				return zipBased.Contains(byExt) ? byExt : FileType.Zip;
			if (StartsWith(h, 0, 0xD0, 0xCF, 0x11, 0xE0, 0xA1, 0xB1, 0x1A, 0xE1))
				return oleBased.Contains(byExt) ? byExt : FileType.Unknown;
			if (StartsWith(h, 0, "Rar!", 0x1A, 0x07))
				return byExt == FileType.Cbr ? FileType.Cbr : FileType.Rar;
			if (StartsWith(h, 0, 0x37, 0x7A, 0xBC, 0xAF, 0x27, 0x1C))
				return FileType.SevenZip;
			if (StartsWith(h, 0, 0x1F, 0x8B))
				return FileType.GZip;
			if (StartsWith(h, 257, "ustar"))
				return FileType.Tar;
			return FileType.Unknown;
		}

		/// <summary>True if h holds the bytes (chars of a string, or byte values) at offset.</summary>
		static bool StartsWith(byte[] h, int offset, params object[] parts)
		{
			int i = offset;
			foreach (object part in parts)
			{
				byte[] bytes = part is string s ? Encoding.ASCII.GetBytes(s) : new[] { Convert.ToByte(part) };
				foreach (byte b in bytes)
				{
					if (i >= h.Length || h[i] != b)
						return false;
					i++;
				}
			}
			return true;
		}
	}
}
