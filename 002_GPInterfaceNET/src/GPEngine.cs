using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using Utils;
using Utils.Gfx;
using static GPInterfaceNET.GPInterface;

namespace GPInterfaceNET
{
	/// <summary>
	/// One engine image: the loaded file (all its pages, read with System.Drawing) and the page being worked on.
	/// </summary>
	internal sealed class GPImage : IDisposable
	{
		public MemoryStream Stream;
		public Image Src;
		public FrameDimension Dim = FrameDimension.Page;
		public Int32 Pages, Cur;
		public GPPage Page;
		public PictureFormat Format = PictureFormat.PF_UNDEF;
		public Int32 Orientation = 1;
		public GPCallback Callback;
		public IntPtr CallbackParam;
		/// <summary>The text Data_LoadFromFile.lastError points to (freed with the image).</summary>
		public IntPtr LastError;
		/// <summary>The EXIF block Data_GetInfo.meta.exif points to (freed with the image), and its size.</summary>
		public IntPtr Exif;
		public Int32 ExifSize;

		/// <summary>
		/// The file's EXIF block (TIFF-structured: a JPEG's APP1 "Exif" segment, a PNG's eXIf chunk, a TIFF's own
		/// structure); null when it has none.
		/// </summary>
		public Byte[] ExifBlock ()
		{
			Byte[] b = Stream?.GetBuffer ();
			if(b == null || Format == PictureFormat.PF_TIFF)
				return b;
			for(Int32 i = Format == PictureFormat.PF_JPEG ? 2 : 8; i + 8 < b.Length;) {
				Int32 len = Format == PictureFormat.PF_JPEG ? b[i + 2] << 8 | b[i + 3] : b[i] << 24 | b[i + 1] << 16 | b[i + 2] << 8 | b[i + 3];
				if(Format == PictureFormat.PF_JPEG && b[i] == 0xFF && b[i + 1] == 0xE1 && System.Text.Encoding.ASCII.GetString (b, i + 4, 4) == "Exif")
					return b.Skip (i + 10).Take (len - 8).ToArray ();
				if(Format == PictureFormat.PF_PNG && System.Text.Encoding.ASCII.GetString (b, i + 4, 4) == "eXIf")
					return b.Skip (i + 8).Take (len).ToArray ();
				if(Format == PictureFormat.PF_JPEG && (b[i] != 0xFF || b[i + 1] == 0xDA))
					break;
				i += Format == PictureFormat.PF_JPEG ? 2 + len : 12 + len;
			}
			return null;
		}

		public void Dispose ()
		{
			Src?.Dispose ();
			Stream?.Dispose ();
			Src = null;
			Stream = null;
		}

		/// <summary>Reads an image file's bytes; with autoRotate a JPEG's EXIF orientation is applied to the pixels.</summary>
		public void Open (Byte[] bytes, Boolean autoRotate)
		{
			Dispose ();
			Stream = new MemoryStream (bytes, 0, bytes.Length, false, true);
			Src = Image.FromStream (Stream);

			Guid[] dims = Src.FrameDimensionsList;
			Dim = dims.Contains (FrameDimension.Page.Guid) || !dims.Contains (FrameDimension.Time.Guid) ? FrameDimension.Page : FrameDimension.Time;
			try { Pages = Math.Max (1, Src.GetFrameCount (Dim)); } catch { Pages = 1; }

			Guid raw = Src.RawFormat.Guid;
			Format = raw == ImageFormat.Jpeg.Guid ? PictureFormat.PF_JPEG : raw == ImageFormat.Png.Guid ? PictureFormat.PF_PNG
				: raw == ImageFormat.Tiff.Guid ? PictureFormat.PF_TIFF : raw == ImageFormat.Gif.Guid ? PictureFormat.PF_GIF
				: raw == ImageFormat.Bmp.Guid || raw == ImageFormat.MemoryBmp.Guid ? PictureFormat.PF_BMP : PictureFormat.PF_UNDEF;

			Orientation = 1;
			if(Src.PropertyIdList.Contains (0x0112)) {
				Byte[] v = Src.GetPropertyItem (0x0112).Value;
				Orientation = v.Length >= 2 ? v[0] | v[1] << 8 : 1;
				if(Orientation < 1 || Orientation > 8)
					Orientation = 1;
			}

			if(autoRotate && Orientation != 1 && Pages == 1) {
				RotateFlipType[] rf = { RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipNone, RotateFlipType.RotateNoneFlipX,
					RotateFlipType.Rotate180FlipNone, RotateFlipType.RotateNoneFlipY, RotateFlipType.Rotate90FlipX,
					RotateFlipType.Rotate90FlipNone, RotateFlipType.Rotate270FlipX, RotateFlipType.Rotate270FlipNone };
				Src.RotateFlip (rf[Orientation]);
			}

			Cur = 0;
			Page = Decode (0);
		}

		/// <summary>Page idx of the file as an engine page.</summary>
		public GPPage Decode (Int32 idx)
		{
			if(Src == null)
				return Page;

			if(Pages > 1)
				Src.SelectActiveFrame (Dim, idx);

			GPPage p = GPPage.FromBitmap ((Bitmap)Src);
			if(p.XRes <= 0 || p.YRes <= 0)
				p.XRes = p.YRes = 0;

			// libgdiplus hands every TIFF page over as RGB: bilevel, gray and palette pages get their type back
			if(Format == PictureFormat.PF_TIFF && TiffWriter.ReadPageTags (Stream.GetBuffer (), idx, out Int32 ph, out Int32 bps, out Int32 spp)) {
				PixelType pt = p.Type;
				if((ph == 0 || ph == 1) && spp == 1)
					pt = bps == 1 ? PixelType.PT_1BPP_GRAY : PixelType.PT_8BPP_GRAY;
				else if(ph == 3 && bps <= 8)
					pt = bps == 1 ? PixelType.PT_1BPP : bps <= 4 ? PixelType.PT_4BPP : PixelType.PT_8BPP_INDEXED;

				if(pt != p.Type)
					p = p.ConvertTo (pt);
				p.Photometric = ph;
				p.BitsPerSample = bps;
				p.SamplesPerPixel = spp;
			}
			return p;
		}

		/// <summary>Reports progress to the callback of SetCallback; false when it asks to stop.</summary>
		public Boolean Progress (Int32 mode, Double pos)
		{
			if(Callback == null)
				return true;

			IntPtr p = Marshal.AllocHGlobal (Marshal.SizeOf (typeof (Data_CallbackData)));
			try {
				Marshal.StructureToPtr (new Data_CallbackData { mode = mode, pos = pos, userData = CallbackParam }, p, false);
				return Callback (p);
			}
			finally {
				Marshal.FreeHGlobal (p);
			}
		}
	}

	/// <summary>
	/// The imaging engine behind GP64/GP32 (System.Drawing for decoding, encoding and drawing; libgdiplus under Mono).
	/// Handles are GCHandles of GPImage objects; DestroyImage frees them.
	/// </summary>
	internal static partial class GPEngine
	{
		public static IntPtr CreateImage () => GCHandle.ToIntPtr (GCHandle.Alloc (new GPImage ()));

		static T Read<T> (IntPtr data) where T : struct => (T)Marshal.PtrToStructure (data, typeof (T));

		public static Int32 ProcessImage (IntPtr image, Int32 taskId, IntPtr data)
		{
			if(image == IntPtr.Zero)
				return (Int32)RC.EC_ARG_INVALID;

			try {
				GCHandle h = GCHandle.FromIntPtr (image);
				var img = (GPImage)h.Target;
				TaskId tid = (TaskId)taskId;

				if(tid == TaskId.DestroyImage) {
					img.Dispose ();
					if(img.LastError != IntPtr.Zero)
						Marshal.FreeCoTaskMem (img.LastError);
					if(img.Exif != IntPtr.Zero)
						Marshal.FreeCoTaskMem (img.Exif);
					h.Free ();
					return (Int32)RC.OK;
				}

				if(data == IntPtr.Zero)
					return (Int32)RC.EC_ARG_INVALID;

				return (Int32)Run (img, tid, data);
			}
			catch(OutOfMemoryException) {
				return (Int32)RC.EC_ALLOC_MEMORY;
			}
			catch(Exception) {
				return (Int32)RC.EC_FAIL;
			}
		}

		static RC Run (GPImage img, TaskId tid, IntPtr data)
		{
			switch(tid) {
				case TaskId.SetCallback: {
						var sc = Read<Data_SetCallback> (data);
						img.Callback = sc.clbFun;
						img.CallbackParam = sc.clbParam;
						return RC.OK;
					}
				case TaskId.SetImageSettings:     //the spool folder: pages are kept in memory
					return RC.OK;
				case TaskId.LoadFromFile: return Load (img, data);
				case TaskId.CreateFromMemoryPixmap: return Create (img, data);
				case TaskId.GetInfo: return GetInfo (img, data);
			}

			if(img.Page == null)
				return RC.NOT_INITIALIZED;

			switch(tid) {
				case TaskId.SeekToPage: {
						Int32 idx = Read<Data_SeekToPage> (data).pageIndex;
						if(idx < 0 || idx >= img.Pages)
							return RC.INVALIDARG;
						if(idx != img.Cur) {
							img.Page = img.Decode (idx);
							img.Cur = idx;
						}
						return RC.OK;
					}
				case TaskId.SaveToFile: return Save (img, data);
				case TaskId.GetRawTile: return GetRawTile (img, data);
				case TaskId.SetRawTile: return SetRawTile (img, data);
				case TaskId.ConvertColorspace: {
						PixelType pt = GPPage.Norm ((PixelType)Read<Data_ConvertColorspace> (data).pixelType);
						if(pt == PixelType.PT_UNDEF)
							return RC.EC_GDIPLUS_PFORMAT_UNSUPPORTED;
						img.Page = img.Page.ConvertTo (pt);
						return RC.OK;
					}
				case TaskId.Scale: return Scale (img, Read<Data_Scale> (data));
				case TaskId.CropSizeTo: return CropSizeTo (img, Read<Data_CropSizeTo> (data));
				case TaskId.Rotate: return Rotate (img, Read<Data_Rotate> (data));
				case TaskId.Mirror: return Mirror (img, Read<Data_Mirror> (data).flip);
				case TaskId.Opaque: return Opaque (img, Read<Data_Opaque> (data).alpha);
				case TaskId.Painter: return Painter (img, Read<Data_Painter> (data));
				case TaskId.Grayscale: return Grayscale (img);
				case TaskId.BinaryThreshold: return BinaryThreshold (img, Read<Data_BinaryThreshold> (data).threshold);
				case TaskId.AutoCrop: return AutoCrop (img, Read<Data_AutoCrop> (data));
				case TaskId.Sharpen: return Sharpen (img, Read<Data_Sharpen> (data));
				case TaskId.Levels: return Levels (img);
				case TaskId.Contrast: return Contrast (img, Read<Data_Contrast> (data));
				case TaskId.Gamma: return Gamma (img, Read<Data_Gamma> (data).percent);
				case TaskId.Brightness: return Brightness (img, Read<Data_Brightness> (data).percent);
				case TaskId.SmoothingNoise: return SmoothingNoise (img, Read<Data_SmoothingNoise> (data).type);
				case TaskId.ReplaceColor: return ReplaceColor (img, Read<Data_ReplaceColor> (data));
			}

			//Undo/Redo history, display tiles, page operations, inserted images and watermarks are not in this engine
			return RC.NotImplemented;
		}

		static RC Load (GPImage img, IntPtr data)
		{
			var lff = Read<Data_LoadFromFile> (data);
			Byte[] bytes;
			String err = null;
			RC rc = RC.OK;

			if(!img.Progress (0, 0))
				return RC.CancelledByUser;

			try {
				if(lff.io.filepath != null) {
					bytes = File.ReadAllBytes (lff.io.filepath);
				}
				else if(lff.io.buffer != IntPtr.Zero && lff.io.bufferSize != UIntPtr.Zero) {
					bytes = new Byte[(Int64)(UInt64)lff.io.bufferSize];
					Marshal.Copy (lff.io.buffer, bytes, 0, bytes.Length);
				}
				else {
					return RC.EC_ARG_INVALID;
				}

				img.Open (bytes, lff.autoRotateByExifOrientationTag != 0);
			}
			catch(FileNotFoundException ex) {
				err = ex.Message;
				rc = RC.EC_FILE_NOT_FOUND;
			}
			catch(DirectoryNotFoundException ex) {
				err = ex.Message;
				rc = RC.EC_FILE_NOT_FOUND;
			}
			catch(Exception ex) {
				err = "Cannot read the image: " + ex.Message;
				rc = RC.EC_GPI_IMGLOAD;
			}

			if(rc != RC.OK) {
				img.Dispose ();
				img.Page = null;
				img.Pages = 0;
				if(img.LastError != IntPtr.Zero)
					Marshal.FreeCoTaskMem (img.LastError);
				img.LastError = Marshal.StringToCoTaskMemUni (err);
				Marshal.WriteIntPtr (data, (Int32)Marshal.OffsetOf (typeof (Data_LoadFromFile), "lastError"), img.LastError);
				return rc;
			}

			Marshal.WriteInt32 (data, (Int32)Marshal.OffsetOf (typeof (Data_LoadFromFile), "pages"), img.Pages);
			Marshal.WriteInt64 (data, (Int32)Marshal.OffsetOf (typeof (Data_LoadFromFile), "pictureFormat"), (Int64)img.Format);
			img.Progress (2, 1);
			return RC.OK;
		}

		/// <summary>A 16-bit-per-channel colour (0xAAAARRRRGGGGBBBB) as 0xAARRGGBB; all bits set is transparent (white).</summary>
		internal static UInt32 Color64 (UInt64 c)
		{
			if(c == UInt64.MaxValue)
				return 0x00FFFFFF;

			return (UInt32)((c >> 56) & 0xFF) << 24 | (UInt32)((c >> 40) & 0xFF) << 16 | (UInt32)((c >> 24) & 0xFF) << 8 | (UInt32)((c >> 8) & 0xFF);
		}

		/// <summary>A page of one colour (rows built once, then copied).</summary>
		internal static GPPage Filled (Int32 width, Int32 height, PixelType pt, uint[] palette, UInt32 color)
		{
			var row = new uint[width];
			for(Int32 x = 0; x < width; x++)
				row[x] = color;

			GPPage one = GPPage.FromArgb (row, width, 1, pt, palette);
			var page = new GPPage (width, height, pt, one.Palette);
			for(Int32 y = 0; y < height; y++)
				Buffer.BlockCopy (one.Data, 0, page.Data, y * page.Stride, page.Stride);
			return page;
		}

		static RC Create (GPImage img, IntPtr data)
		{
			var ci = Read<Data_CreateImage> (data);
			Data_MemoryPixmap m = ci.mpx;
			PixelType pt = GPPage.Norm ((PixelType)m.pixelType);

			if(pt == PixelType.PT_UNDEF || pt.PT_BitsPerPixel () != ((PixelType)m.pixelType).PT_BitsPerPixel ())
				return RC.EC_GDIPLUS_PFORMAT_UNSUPPORTED;
			if(m.width <= 0 || m.height <= 0)
				return RC.EC_ARG_INVALID;

			uint[] pal = m.palette != null && m.palette.Any (c => c != 0) ? m.palette : null;
			GPPage page;

			if(m.scan0 == IntPtr.Zero) {
				page = Filled (m.width, m.height, pt, pal, Color64 (ci.backgroundColor));
			}
			else {
				page = new GPPage (m.width, m.height, pt, pal);
				Int32 stride = m.stride > 0 ? m.stride : page.Stride;
				page.PutRows (m.scan0, stride, (Int32)Bytes (m.width, (UInt32)pt.PT_BitsPerPixel ()), m.height, 0, 0);
			}

			img.Dispose ();
			img.Page = page;
			img.Pages = 1;
			img.Cur = 0;
			img.Format = PictureFormat.PF_UNDEF;
			img.Orientation = 1;
			return RC.OK;
		}

		static void FillInfo (ref Data_GetInfo gi, GPImage img, GPPage p, Int32 idx)
		{
			gi.pageIdx = (IntPtr)idx;
			gi.pages = (IntPtr)img.Pages;
			gi.pictureFormat = img.Format == PictureFormat.PF_UNDEF ? UInt64.MaxValue : (UInt64)img.Format;
			gi.isEmpty = (Byte)(p == null ? 1 : 0);
			if(gi.pal == null || gi.pal.Length != 256)
				gi.pal = new UInt32[256];

			Int32[] angles = { 0, 0, 0, 180, 180, 90, 90, 270, 270 };
			gi.orientationTag = img.Orientation;
			gi.orientationAngle = angles[img.Orientation];
			gi.orientationHorMirror = (Byte)(img.Orientation == 2 || img.Orientation == 4 || img.Orientation == 5 || img.Orientation == 7 ? 1 : 0);
			gi.orientationVerMirror = 0;

			if(p == null) {
				gi.width = gi.height = IntPtr.Zero;
				gi.pixelType = (UInt32)PixelType.PT_UNDEF;
				return;
			}

			gi.width = (IntPtr)p.Width;
			gi.height = (IntPtr)p.Height;
			gi.pixelType = (UInt32)p.Type;
			gi.xres = p.XRes;
			gi.yres = p.YRes;
			Array.Clear (gi.pal, 0, 256);
			if(p.Palette != null)
				Array.Copy (p.Palette, gi.pal, Math.Min (256, p.Palette.Length));

			UInt32 cs = ((UInt32)p.Type >> 24) & 0x3F;
			gi.photometricInterpretation = p.Photometric >= 0 ? p.Photometric : cs == 1 ? 1 : cs == 2 ? 3 : cs == 5 ? 5 : 2;
			gi.bitsPerSample = p.Photometric >= 0 ? p.BitsPerSample : p.Type.PT_BitsPerSample ();
			gi.samplesPerPixel = p.Photometric >= 0 ? p.SamplesPerPixel : p.Type.PT_SamplesPerPixel ();
		}

		/// <summary>Info of the current page (pageIdx -1 or the current index) or of another page of the file.</summary>
		static RC GetInfo (GPImage img, IntPtr data)
		{
			var gi = Read<Data_GetInfo> (data);
			Int32 idx = (Int32)gi.pageIdx;
			GPPage p = img.Page;

			if(idx < 0 || idx == img.Cur) {
				idx = img.Cur;
			}
			else {
				if(idx >= img.Pages)
					return RC.INVALIDARG;
				p = img.Decode (idx);
			}

			FillInfo (ref gi, img, p, idx);
			Byte[] exif = img.Exif == IntPtr.Zero ? img.ExifBlock () : null;
			if(exif != null) {
				img.Exif = Marshal.AllocCoTaskMem (exif.Length);
				Marshal.Copy (exif, 0, img.Exif, exif.Length);
				img.ExifSize = exif.Length;
			}
			gi.meta.exif = img.Exif;
			gi.meta.exifSize = img.ExifSize;
			Marshal.StructureToPtr (gi, data, false);
			return RC.OK;
		}

		public static Int32 GetInfoFromFile (String filepath, IntPtr info)
		{
			using(var img = new GPImage ()) {
				try {
					img.Open (File.ReadAllBytes (filepath), false);
				}
				catch(FileNotFoundException) {
					return (Int32)RC.EC_FILE_NOT_FOUND;
				}
				catch(DirectoryNotFoundException) {
					return (Int32)RC.EC_FILE_NOT_FOUND;
				}
				catch(Exception) {
					return (Int32)RC.EC_GPI_IMGLOAD;
				}

				var gi = new Data_GetInfo (false);
				FillInfo (ref gi, img, img.Page, 0);
				Marshal.StructureToPtr (gi, info, false);
				return (Int32)RC.OK;
			}
		}

		static RC GetRawTile (GPImage img, IntPtr data)
		{
			var rt = Read<Data_GetRawTile> (data);
			Data_MemoryPixmap m = rt.mpx;
			PixelType pt = GPPage.Norm ((PixelType)m.pixelType);
			GPPage src = pt == PixelType.PT_UNDEF ? img.Page : img.Page.ConvertTo (pt);
			Int32 bpp = src.Bpp;
			Int32 stride = m.stride > 0 ? m.stride : (Int32)BytesAlign32 (m.width, (UInt32)bpp);

			if(m.scan0 == IntPtr.Zero)
				return RC.EC_ARG_INVALID;

			src.GetRows (m.scan0, stride, (Int32)Bytes (m.width, (UInt32)bpp), m.height, rt.x0 * bpp / 8, rt.y0);

			rt.mpx.palette = new UInt32[256];
			if(src.Palette != null)
				Array.Copy (src.Palette, rt.mpx.palette, Math.Min (256, src.Palette.Length));
			rt.mpx.pixelType = (UInt32)src.Type;
			Marshal.StructureToPtr (rt, data, false);
			return RC.OK;
		}

		static RC SetRawTile (GPImage img, IntPtr data)
		{
			var st = Read<Data_SetRawTile> (data);
			Data_MemoryPixmap m = st.mpx;
			PixelType pt = GPPage.Norm ((PixelType)m.pixelType);
			GPPage page = img.Page;

			if(m.scan0 == IntPtr.Zero || pt == PixelType.PT_UNDEF)
				return RC.EC_ARG_INVALID;

			Int32 bpp = pt.PT_BitsPerPixel ();
			Int32 stride = m.stride > 0 ? m.stride : (Int32)BytesAlign32 (m.width, (UInt32)bpp);
			Int32 rowBytes = (Int32)Bytes (m.width, (UInt32)bpp);

			if(pt == page.Type) {
				page.PutRows (m.scan0, stride, rowBytes, m.height, st.x0 * bpp / 8, st.y0);
				return RC.OK;
			}

			uint[] pal = m.palette != null && m.palette.Any (c => c != 0) ? m.palette : null;
			var tile = new GPPage (m.width, m.height, pt, pal);
			tile.PutRows (m.scan0, stride, rowBytes, m.height, 0, 0);
			tile = tile.ConvertTo (page.Type, GPPage.IsIndexed (page.Type) ? page.Palette : null);

			GCHandle h = GCHandle.Alloc (tile.Data, GCHandleType.Pinned);
			try {
				page.PutRows (h.AddrOfPinnedObject (), tile.Stride, (Int32)Bytes (tile.Width, (UInt32)page.Bpp), tile.Height, st.x0 * page.Bpp / 8, st.y0);
			}
			finally {
				h.Free ();
			}
			return RC.OK;
		}

		/// <summary>The pixel type a file format can hold that is nearest to pt.</summary>
		static PixelType ForFormat (PictureFormat pf, PixelType pt)
		{
			switch(pf) {
				case PictureFormat.PF_TIFF:
					return pt;
				case PictureFormat.PF_JPEG:
					return pt == PixelType.PT_32BPP_CMYK || pt == PixelType.CMYK64 ? PixelType.PT_32BPP_CMYK
						: pt == PixelType.PT_8BPP_GRAY || pt == PixelType.PT_16BPP_GRAY || pt == PixelType.PT_1BPP_GRAY ? PixelType.PT_8BPP_GRAY : PixelType.PT_RGB;
				case PictureFormat.PF_GIF:
					return GPPage.IsIndexed (pt) || pt == PixelType.PT_8BPP_GRAY ? pt : PixelType.PT_8BPP_INDEXED;
			}

			switch(pt) {
				case PixelType.PT_16BPP_GRAY: return PixelType.PT_8BPP_GRAY;
				case PixelType.PT_64BPP_RGBA: return PixelType.PT_32BPP_RGBA;
				case PixelType.PT_48BPP_RGB:
				case PixelType.PT_32BPP_CMYK:
				case PixelType.CMYK64:
				case PixelType.PT_32BPP_RGB: return PixelType.PT_RGB;
			}
			return pt;
		}

		/// <summary>
		/// A CMYK, gray or RGB page as a JPEG of 4, 1 or 3 components with the page's resolution (libgdiplus' encoder
		/// writes RGB only, with no density); CMYK gets the Adobe marker and is stored inverted, as Adobe's CMYK JPEGs
		/// hold it and readers expect.
		/// </summary>
		static void Jpeg (String path, GPPage p, Int32 quality)
		{
			Boolean cmyk = p.Type == PixelType.PT_32BPP_CMYK;
			Int32 n = cmyk ? 4 : p.Type == PixelType.PT_8BPP_GRAY ? 1 : 3;
			var c = new BitMiracle.LibJpeg.Classic.jpeg_compress_struct ();
			using(FileStream fs = File.Create (path)) {
				c.jpeg_stdio_dest (fs);
				c.Image_width = p.Width;
				c.Image_height = p.Height;
				c.Input_components = n;
				c.In_color_space = cmyk ? BitMiracle.LibJpeg.Classic.J_COLOR_SPACE.JCS_CMYK : n == 1 ? BitMiracle.LibJpeg.Classic.J_COLOR_SPACE.JCS_GRAYSCALE : BitMiracle.LibJpeg.Classic.J_COLOR_SPACE.JCS_RGB;
				c.jpeg_set_defaults ();
				c.jpeg_set_quality (quality, true);
				c.Write_JFIF_header = p.XRes > 0 && p.YRes > 0;
				c.Density_unit = BitMiracle.LibJpeg.Classic.DensityUnit.DotsInch;
				c.X_density = (Int16)Math.Round (p.XRes);
				c.Y_density = (Int16)Math.Round (p.YRes);
				c.jpeg_start_compress (true);
				var row = new Byte[n * p.Width];
				for(Int32 y = 0; y < p.Height; y++) {
					// RGB pages hold B, G, R
					for(Int32 i = 0; i < row.Length; i++)
						row[i] = cmyk ? (Byte)(255 - p.Data[y * p.Stride + i]) : p.Data[y * p.Stride + (n == 3 ? i + 2 - 2 * (i % 3) : i)];
					c.jpeg_write_scanlines (new[] { row }, 1);
				}
				c.jpeg_finish_compress ();
			}
		}

		/// <summary>The page's resolution (pixels per metre) into the PNG (a pHYs chunk after IHDR) or BMP (its header) libgdiplus wrote without it.</summary>
		static void WriteRes (String path, PictureFormat pf, GPPage p)
		{
			Byte[] BE (UInt32 v) => new[] { (Byte)(v >> 24), (Byte)(v >> 16), (Byte)(v >> 8), (Byte)v };
			UInt32 x = (UInt32)Math.Round (p.XRes / 0.0254), y = (UInt32)Math.Round (p.YRes / 0.0254);
			var b = new List<Byte> (File.ReadAllBytes (path));
			if(pf == PictureFormat.PF_BMP) {
				b.RemoveRange (38, 8);
				b.InsertRange (38, BitConverter.GetBytes (x).Concat (BitConverter.GetBytes (y)));
			}
			else {
				var chunk = new List<Byte> { 0, 0, 0, 9, (Byte)'p', (Byte)'H', (Byte)'Y', (Byte)'s' };
				chunk.AddRange (BE (x).Concat (BE (y)));
				chunk.Add (1);
				chunk.AddRange (BE (Utils.Compression.CRC.CRCUpdate (0, chunk.ToArray (), 4, 13)));
				b.InsertRange (33, chunk);
			}
			File.WriteAllBytes (path, b.ToArray ());
		}

		/// <summary>
		/// Writes pages firstPage.. (pagesNumber of them; the current page with its changes, the others as in the
		/// file) as TIFF, appending to the file with appendToFile; the other formats take the current page (GIF
		/// appends it as a frame with appendToFile).
		/// </summary>
		static RC Save (GPImage img, IntPtr data)
		{
			var s = Read<Data_SaveToFile> (data);
			String path = s.io.filepath;
			var pf = (PictureFormat)unchecked((Int32)s.pictureFormat);
			PixelType pt = s.pixelType == 0 ? img.Page.Type : GPPage.Norm ((PixelType)s.pixelType);

			if(path == null)
				return RC.EC_ARG_INVALID;
			if(pt == PixelType.PT_UNDEF)
				pt = img.Page.Type;
			pt = ForFormat (pf, pt);

			if(!img.Progress (0, 0))
				return RC.CancelledByUser;

			var pages = new List<Int32> { img.Cur };
			if(pf == PictureFormat.PF_TIFF && img.Pages > 1) {
				Int64 first = (Int64)Math.Min (s.firstPage, (UInt64)img.Pages);
				Int64 last = s.pagesNumber >= (UInt64)img.Pages ? img.Pages : Math.Min (img.Pages, first + (Int64)s.pagesNumber);
				pages.Clear ();
				for(Int64 k = first; k < last; k++)
					pages.Add ((Int32)k);
			}

			try {
				var outPages = new List<GPPage> ();
				foreach(Int32 k in pages) {
					GPPage p = k == img.Cur ? img.Page : img.Decode (k);
					GPPage o = p.ConvertTo (pt, GPPage.IsIndexed (pt) && pt == p.Type ? p.Palette : null);
					if(o == p)
						o = p.Shallow ();
					o.XRes = s.xres > 0 ? s.xres : p.XRes;
					o.YRes = s.yres > 0 ? s.yres : p.YRes;
					outPages.Add (o);
				}

				switch(pf) {
					case PictureFormat.PF_TIFF: {
							Int32 compression = s.formatDetails != IntPtr.Zero ? Marshal.ReadInt32 (s.formatDetails) : (Int32)TiffCompression.Flate;
							TiffWriter.Write (path, outPages, compression, s.appendToFile != 0, s.insertAtPos);
							break;
						}
					case PictureFormat.PF_JPEG: {
							Int64 quality = s.formatDetails != IntPtr.Zero ? Marshal.ReadInt32 (s.formatDetails, 4) : 85;
							Jpeg (path, outPages[0], (Int32)Math.Max (0, Math.Min (100, quality)));
							break;
						}
					case PictureFormat.PF_GIF:
						GifWriter.Write (path, outPages[0], s.appendToFile != 0);
						break;
					case PictureFormat.PF_PNG:
					case PictureFormat.PF_BMP:
						using(Bitmap bmp = outPages[0].ToBitmap ())
							bmp.Save (path, pf == PictureFormat.PF_PNG ? ImageFormat.Png : ImageFormat.Bmp);
						if(outPages[0].XRes > 0 && outPages[0].YRes > 0)
							WriteRes (path, pf, outPages[0]);
						break;
					default:
						return RC.FileFormatNotSupported;
				}
			}
			catch(Exception) {
				return RC.EC_GPI_SAVE;
			}

			img.Progress (2, 1);
			return RC.OK;
		}
	}
}
