using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using Utils;
using Utils.Gfx;
using static GPInterfaceNET.GPInterface;

namespace GPInterfaceNET
{
	/// <summary>
	/// Page operations of the engine. They work on 0xAARRGGBB pixels and store the result in the page's own pixel
	/// type (indexed pages keep their palette, colours mapped to the nearest entry).
	/// </summary>
	internal static partial class GPEngine
	{
		static GPPage Back (GPPage orig, uint[] px, Int32 width, Int32 height) =>
			GPPage.FromArgb (px, width, height, orig.Type, GPPage.IsIndexed (orig.Type) ? orig.Palette : null, orig.XRes, orig.YRes);

		static Byte Clamp (Double v) => v <= 0 ? (Byte)0 : v >= 255 ? (Byte)255 : (Byte)(v + 0.5);

		static Int32 Lum (UInt32 c) => (Int32)((((c >> 16) & 0xFF) * 299 + ((c >> 8) & 0xFF) * 587 + (c & 0xFF) * 114) / 1000);

		static InterpolationMode Interpolation (ScaleType st) =>
			st == ScaleType.ST_LINEAR ? InterpolationMode.HighQualityBilinear : st == ScaleType.ST_HERMIT ? InterpolationMode.HighQualityBicubic
			: InterpolationMode.NearestNeighbor;

		/// <summary>
		/// Scales the source region (srcReg*, -1: the whole page) to width x height; a side of -1 (or 0) follows the
		/// other one in proportion; with proportionally the result fits into width x height with the region's aspect ratio.
		/// </summary>
		static RC Scale (GPImage img, Data_Scale sc)
		{
			GPPage p = img.Page;
			Int32 sx = Math.Max (0, (Int32)sc.srcRegX), sy = Math.Max (0, (Int32)sc.srcRegY);
			Int32 sw = (Int32)sc.srcRegWidth, sh = (Int32)sc.srcRegHeight;
			if(sw <= 0 || sx + sw > p.Width) sw = p.Width - sx;
			if(sh <= 0 || sy + sh > p.Height) sh = p.Height - sy;
			if(sw <= 0 || sh <= 0)
				return RC.EC_ARG_INVALID;

			Int32 w = (Int32)sc.width, h = (Int32)sc.height;
			if(w <= 0 && h <= 0) {
				w = sw;
				h = sh;
			}
			else if(w <= 0) {
				w = (Int32)Math.Round ((Double)sw * h / sh);
			}
			else if(h <= 0) {
				h = (Int32)Math.Round ((Double)sh * w / sw);
			}
			else if(sc.proportionally != 0) {
				GfxExtensions.MakeProportionalSize (ref w, ref h, sw, sh);
			}
			w = Math.Max (1, w);
			h = Math.Max (1, h);

			if(w == p.Width && h == p.Height && sw == p.Width && sh == p.Height)
				return RC.OK;

			using(Bitmap src = p.ToBitmap ())
			using(var dst = new Bitmap (w, h, PixelFormat.Format32bppArgb))
			using(Graphics g = Graphics.FromImage (dst))
			using(var attrs = new ImageAttributes ()) {
				attrs.SetWrapMode (WrapMode.TileFlipXY);
				g.CompositingMode = CompositingMode.SourceCopy;
				g.InterpolationMode = Interpolation (sc.scaleType);
				g.PixelOffsetMode = PixelOffsetMode.Half;
				g.DrawImage (src, new Rectangle (0, 0, w, h), sx, sy, sw, sh, GraphicsUnit.Pixel, attrs);
				img.Page = Back (p, GPPage.BitmapToArgb (dst), w, h);
			}
			return RC.OK;
		}

		/// <summary>The page cut to (or padded with bg to) the rectangle x, y, w, h of its coordinates.</summary>
		static GPPage Cut (GPPage p, Int32 rx, Int32 ry, Int32 rw, Int32 rh, UInt32 bg)
		{
			uint[] src = p.ToArgb ();
			var dst = new uint[(Int64)rw * rh];
			for(Int64 i = 0; i < dst.Length; i++)
				dst[i] = bg;

			for(Int32 y = Math.Max (0, -ry); y < rh && ry + y < p.Height; y++)
				for(Int32 x = Math.Max (0, -rx); x < rw && rx + x < p.Width; x++)
					dst[(Int64)y * rw + x] = src[(Int64)(ry + y) * p.Width + rx + x];

			return Back (p, dst, rw, rh);
		}

		/// <summary>
		/// x1y1mode 2: x0, y0 and the size x1 x y1; 1: the corners x0, y0 and x1, y1; 0: margins left x0, top y0,
		/// right x1, bottom y1 cut off. Parts outside the page are filled with backgroundColor.
		/// </summary>
		static RC CropSizeTo (GPImage img, Data_CropSizeTo c)
		{
			GPPage p = img.Page;
			Int32 x0 = (Int32)c.x0, y0 = (Int32)c.y0, x1 = (Int32)c.x1, y1 = (Int32)c.y1, rw, rh;

			switch(c.x1y1mode) {
				case 0: rw = p.Width - x0 - x1; rh = p.Height - y0 - y1; break;
				case 1: rw = x1 - x0; rh = y1 - y0; break;
				default: rw = x1; rh = y1; break;
			}

			if(rw <= 0 || rh <= 0)
				return RC.EC_ARG_INVALID;

			img.Page = Cut (p, x0, y0, rw, rh, Color64 (c.backgroundColor));
			return RC.OK;
		}

		/// <summary>Turns the page clockwise by angle degrees; other angles than multiples of 90 enlarge the page, filled with backgroundColor.</summary>
		static RC Rotate (GPImage img, Data_Rotate r)
		{
			GPPage p = img.Page;
			Double a = ((r.angle % 360) + 360) % 360;
			Int32 W = p.Width, H = p.Height;

			if(a == 0)
				return RC.OK;

			if(a == 90 || a == 180 || a == 270) {
				uint[] src = p.ToArgb ();
				var dst = new uint[src.Length];
				for(Int32 y = 0; y < H; y++)
					for(Int32 x = 0; x < W; x++) {
						UInt32 c = src[(Int64)y * W + x];
						if(a == 90) dst[(Int64)x * H + (H - 1 - y)] = c;
						else if(a == 180) dst[(Int64)(H - 1 - y) * W + (W - 1 - x)] = c;
						else dst[(Int64)(W - 1 - x) * H + y] = c;
					}

				Boolean swap = a != 180;
				GPPage q = Back (p, dst, swap ? H : W, swap ? W : H);
				if(swap) {
					q.XRes = p.YRes;
					q.YRes = p.XRes;
				}
				img.Page = q;
				return RC.OK;
			}

			Double rad = a * Math.PI / 180;
			Int32 nw = (Int32)Math.Ceiling (Math.Abs (W * Math.Cos (rad)) + Math.Abs (H * Math.Sin (rad)));
			Int32 nh = (Int32)Math.Ceiling (Math.Abs (W * Math.Sin (rad)) + Math.Abs (H * Math.Cos (rad)));

			using(Bitmap src = p.ToBitmap ())
			using(var dst = new Bitmap (nw, nh, PixelFormat.Format32bppArgb))
			using(Graphics g = Graphics.FromImage (dst)) {
				g.Clear (Color.FromArgb (unchecked((Int32)Color64 (r.backgroundColor))));
				g.InterpolationMode = r.interpolate != 0 ? InterpolationMode.HighQualityBilinear : InterpolationMode.NearestNeighbor;
				g.TranslateTransform (nw / 2f, nh / 2f);
				g.RotateTransform ((Single)a);
				g.TranslateTransform (-W / 2f, -H / 2f);
				g.DrawImage (src, 0, 0, W, H);
				img.Page = Back (p, GPPage.BitmapToArgb (dst), nw, nh);
			}
			return RC.OK;
		}

		/// <summary>flip 1: left-right, 2: top-bottom, 3: both.</summary>
		static RC Mirror (GPImage img, Int32 flip)
		{
			GPPage p = img.Page;
			Int32 W = p.Width, H = p.Height;
			uint[] src = p.ToArgb ();
			var dst = new uint[src.Length];

			for(Int32 y = 0; y < H; y++)
				for(Int32 x = 0; x < W; x++) {
					Int32 tx = (flip & 1) != 0 ? W - 1 - x : x, ty = (flip & 2) != 0 ? H - 1 - y : y;
					dst[(Int64)ty * W + tx] = src[(Int64)y * W + x];
				}

			img.Page = Back (p, dst, W, H);
			return RC.OK;
		}

		/// <summary>Scales the alpha of a page with alpha by alpha / 65535; pages without alpha stay as they are.</summary>
		static RC Opaque (GPImage img, UInt16 alpha)
		{
			GPPage p = img.Page;
			if(!p.Type.PT_HasAlpha ())
				return RC.OK;

			uint[] px = p.ToArgb ();
			for(Int64 i = 0; i < px.Length; i++)
				px[i] = (px[i] & 0x00FFFFFF) | (UInt32)((px[i] >> 24) * alpha / 65535) << 24;

			img.Page = Back (p, px, p.Width, p.Height);
			return RC.OK;
		}

		/// <summary>
		/// Fills (cmd 0), outlines (1) or fills and outlines (2) a rectangle; a negative width or height reaches to the
		/// page's edge; with unitInPercents the rectangle is in percents of the page size.
		/// </summary>
		static RC Painter (GPImage img, Data_Painter d)
		{
			GPPage p = img.Page;
			Double x = d.x, y = d.y, w = d.width, h = d.height;

			if(d.unitInPercents != 0) {
				x = x * p.Width / 100;
				y = y * p.Height / 100;
				if(w >= 0) w = w * p.Width / 100;
				if(h >= 0) h = h * p.Height / 100;
			}
			if(w < 0) w = p.Width - x;
			if(h < 0) h = p.Height - y;

			var rect = new RectangleF ((Single)x, (Single)y, (Single)w, (Single)h);

			using(Bitmap bmp = GPPage.ArgbBitmap (p.ToArgb (), p.Width, p.Height))
			using(Graphics g = Graphics.FromImage (bmp))
			using(var path = new GraphicsPath ()) {
				g.CompositingMode = CompositingMode.SourceCopy;
				if(d.roundRadius > 0) {
					Single rr = (Single)Math.Min (d.roundRadius * 2, Math.Min (w, h));
					path.AddArc (rect.X, rect.Y, rr, rr, 180, 90);
					path.AddArc (rect.Right - rr, rect.Y, rr, rr, 270, 90);
					path.AddArc (rect.Right - rr, rect.Bottom - rr, rr, rr, 0, 90);
					path.AddArc (rect.X, rect.Bottom - rr, rr, rr, 90, 90);
					path.CloseFigure ();
					g.SmoothingMode = SmoothingMode.AntiAlias;
				}
				else {
					path.AddRectangle (rect);
				}

				if(d.cmd == PainterCommand.FillRectangle || d.cmd == PainterCommand.Rectangle)
					using(var brush = new SolidBrush (Color.FromArgb (unchecked((Int32)Color64 (d.brushColor)))))
						g.FillPath (brush, path);

				if(d.cmd == PainterCommand.DrawRectangle || d.cmd == PainterCommand.Rectangle)
					using(var pen = new Pen (Color.FromArgb (unchecked((Int32)Color64 (d.penColor))), (Single)Math.Max (1, d.penWidth)))
						g.DrawPath (pen, path);

				img.Page = Back (p, GPPage.BitmapToArgb (bmp), p.Width, p.Height);
			}
			return RC.OK;
		}

		/// <summary>Applies per-channel tables (red, green, blue) to the pixels, or to the palette of an indexed page.</summary>
		static RC Lut (GPImage img, Byte[] lr, Byte[] lg, Byte[] lb)
		{
			GPPage p = img.Page;
			UInt32 Map (UInt32 c) => (c & 0xFF000000) | (UInt32)lr[(c >> 16) & 0xFF] << 16 | (UInt32)lg[(c >> 8) & 0xFF] << 8 | lb[c & 0xFF];

			if(GPPage.IsIndexed (p.Type)) {
				for(Int32 i = 0; i < p.Palette.Length; i++)
					p.Palette[i] = Map (p.Palette[i]);
				return RC.OK;
			}

			uint[] px = p.ToArgb ();
			for(Int64 i = 0; i < px.Length; i++)
				px[i] = Map (px[i]);
			img.Page = Back (p, px, p.Width, p.Height);
			return RC.OK;
		}

		static Byte[] Table (Func<Int32, Double> f)
		{
			var t = new Byte[256];
			for(Int32 v = 0; v < 256; v++)
				t[v] = Clamp (f (v));
			return t;
		}

		static RC Grayscale (GPImage img)
		{
			GPPage p = img.Page;
			if(GPPage.IsIndexed (p.Type)) {
				for(Int32 i = 0; i < p.Palette.Length; i++) {
					UInt32 c = p.Palette[i], l = (UInt32)Lum (c);
					p.Palette[i] = (c & 0xFF000000) | l << 16 | l << 8 | l;
				}
				return RC.OK;
			}

			uint[] px = p.ToArgb ();
			for(Int64 i = 0; i < px.Length; i++) {
				UInt32 l = (UInt32)Lum (px[i]);
				px[i] = (px[i] & 0xFF000000) | l << 16 | l << 8 | l;
			}
			img.Page = Back (p, px, p.Width, p.Height);
			return RC.OK;
		}

		/// <summary>Black and white: pixels of luminance (over white) from threshold on become white, the others black; the page becomes 1-bit.</summary>
		static RC BinaryThreshold (GPImage img, Byte threshold)
		{
			GPPage p = img.Page;
			uint[] px = p.ToArgb ();
			for(Int64 i = 0; i < px.Length; i++)
				px[i] = Lum (GPPage.OverWhite (px[i])) >= threshold ? 0xFFFFFFFF : 0xFF000000;

			img.Page = GPPage.FromArgb (px, p.Width, p.Height, PixelType.PT_1BPP_GRAY, null, p.XRes, p.YRes);
			return RC.OK;
		}

		static Int32 Diff (UInt32 a, UInt32 b)
		{
			Int32 d = 0;
			for(Int32 s = 0; s < 32; s += 8)
				d = Math.Max (d, Math.Abs ((Int32)((a >> s) & 0xFF) - (Int32)((b >> s) & 0xFF)));
			return d;
		}

		/// <summary>Cuts off the border of backgroundColor (all bits set: the colour of the top-left pixel); tolerance in percent of a channel's range.</summary>
		static RC AutoCrop (GPImage img, Data_AutoCrop ac)
		{
			GPPage p = img.Page;
			uint[] px = p.ToArgb ();
			UInt32 bg = ac.backgroundColor == UInt64.MaxValue ? px[0] : Color64 (ac.backgroundColor);
			Double tol = ac.tolerance * 255 / 100;
			Int32 W = p.Width, H = p.Height, left = W, top = H, right = -1, bottom = -1;

			for(Int32 y = 0; y < H; y++)
				for(Int32 x = 0; x < W; x++)
					if(Diff (px[(Int64)y * W + x], bg) > tol) {
						left = Math.Min (left, x);
						right = Math.Max (right, x);
						top = Math.Min (top, y);
						bottom = Math.Max (bottom, y);
					}

			if(right < 0 || (left == 0 && top == 0 && right == W - 1 && bottom == H - 1))
				return RC.OK;

			img.Page = Cut (p, left, top, right - left + 1, bottom - top + 1, bg);
			return RC.OK;
		}

		/// <summary>Gaussian blur (sigma) of the colour channels; alpha stays.</summary>
		static uint[] Blur (uint[] px, Int32 W, Int32 H, Double sigma)
		{
			Int32 r = Math.Max (1, (Int32)Math.Ceiling (3 * sigma));
			var k = new Double[2 * r + 1];
			Double sum = 0;
			for(Int32 i = -r; i <= r; i++)
				sum += k[i + r] = Math.Exp (-(i * i) / (2 * sigma * sigma));
			for(Int32 i = 0; i < k.Length; i++)
				k[i] /= sum;

			uint[] Pass (uint[] src, Boolean horizontal)
			{
				var dst = new uint[src.Length];
				for(Int32 y = 0; y < H; y++)
					for(Int32 x = 0; x < W; x++) {
						Double cr = 0, cg = 0, cb = 0;
						for(Int32 i = -r; i <= r; i++) {
							Int32 sx = horizontal ? Math.Min (W - 1, Math.Max (0, x + i)) : x, sy = horizontal ? y : Math.Min (H - 1, Math.Max (0, y + i));
							UInt32 c = src[(Int64)sy * W + sx];
							cr += k[i + r] * ((c >> 16) & 0xFF);
							cg += k[i + r] * ((c >> 8) & 0xFF);
							cb += k[i + r] * (c & 0xFF);
						}
						Int64 o = (Int64)y * W + x;
						dst[o] = (src[o] & 0xFF000000) | (UInt32)Clamp (cr) << 16 | (UInt32)Clamp (cg) << 8 | Clamp (cb);
					}
				return dst;
			}

			return Pass (Pass (px, true), false);
		}

		/// <summary>Unsharp mask: where a channel differs from its blurred value by at least threshold, the difference is added amount percent.</summary>
		static RC Sharpen (GPImage img, Data_Sharpen s)
		{
			GPPage p = img.Page;
			if(s.amount <= 0 || s.radius <= 0)
				return RC.OK;

			uint[] px = p.ToArgb ();
			uint[] bl = Blur (px, p.Width, p.Height, s.radius);
			Double amount = s.amount / 100.0;

			for(Int64 i = 0; i < px.Length; i++) {
				UInt32 c = px[i], b = bl[i], o = c & 0xFF000000;
				for(Int32 sh = 0; sh < 24; sh += 8) {
					Int32 v = (Int32)((c >> sh) & 0xFF), d = v - (Int32)((b >> sh) & 0xFF);
					o |= (UInt32)(Math.Abs (d) >= s.threshold ? Clamp (v + amount * d) : v) << sh;
				}
				px[i] = o;
			}

			img.Page = Back (p, px, p.Width, p.Height);
			return RC.OK;
		}

		static void Range (uint[] pxOrPal, Int32 shift, out Int32 min, out Int32 max)
		{
			min = 255;
			max = 0;
			foreach(UInt32 c in pxOrPal) {
				if((c >> 24) == 0)
					continue;
				Int32 v = shift < 0 ? Lum (c) : (Int32)((c >> shift) & 0xFF);
				min = Math.Min (min, v);
				max = Math.Max (max, v);
			}
		}

		static Byte[] Stretch (Int32 min, Int32 max) => max > min ? Table (v => (v - min) * 255.0 / (max - min)) : Table (v => v);

		/// <summary>Auto levels: each colour channel stretched from its own lowest to highest value over 0..255.</summary>
		static RC Levels (GPImage img)
		{
			uint[] src = GPPage.IsIndexed (img.Page.Type) ? img.Page.Palette : img.Page.ToArgb ();
			Range (src, 16, out Int32 r0, out Int32 r1);
			Range (src, 8, out Int32 g0, out Int32 g1);
			Range (src, 0, out Int32 b0, out Int32 b1);
			return Lut (img, Stretch (r0, r1), Stretch (g0, g1), Stretch (b0, b1));
		}

		/// <summary>Auto contrast stretches the luminance range over 0..255 (one table for all channels); else percent widens (or narrows) around the middle.</summary>
		static RC Contrast (GPImage img, Data_Contrast c)
		{
			Byte[] t;
			if(c.autoContrast != 0) {
				uint[] src = GPPage.IsIndexed (img.Page.Type) ? img.Page.Palette : img.Page.ToArgb ();
				Range (src, -1, out Int32 min, out Int32 max);
				t = Stretch (min, max);
			}
			else {
				Double f = (100.0 + c.percent) / 100.0;
				t = Table (v => (v - 127.5) * f + 127.5);
			}
			return Lut (img, t, t, t);
		}

		/// <summary>Gamma 1 + percent / 100 (brightens the middle tones).</summary>
		static RC Gamma (GPImage img, Int32 percent)
		{
			Double g = 1 + percent / 100.0;
			if(g <= 0)
				return RC.EC_ARG_INVALID;
			Byte[] t = Table (v => 255 * Math.Pow (v / 255.0, 1 / g));
			return Lut (img, t, t, t);
		}

		/// <summary>Adds percent of the full range (-100..100) to each channel.</summary>
		static RC Brightness (GPImage img, Int32 percent)
		{
			Byte[] t = Table (v => v + percent * 255 / 100.0);
			return Lut (img, t, t, t);
		}

		/// <summary>type 0: smoothing (3x3 mean), 1: noise removal (3x3 median) of the colour channels.</summary>
		static RC SmoothingNoise (GPImage img, Int32 type)
		{
			GPPage p = img.Page;
			Int32 W = p.Width, H = p.Height;
			uint[] px = p.ToArgb ();
			var dst = new uint[px.Length];
			var vals = new Int32[9];

			for(Int32 y = 0; y < H; y++)
				for(Int32 x = 0; x < W; x++) {
					Int64 o = (Int64)y * W + x;
					UInt32 res = px[o] & 0xFF000000;
					for(Int32 sh = 0; sh < 24; sh += 8) {
						Int32 n = 0;
						for(Int32 dy = -1; dy <= 1; dy++)
							for(Int32 dx = -1; dx <= 1; dx++) {
								Int32 sx = Math.Min (W - 1, Math.Max (0, x + dx)), sy = Math.Min (H - 1, Math.Max (0, y + dy));
								vals[n++] = (Int32)((px[(Int64)sy * W + sx] >> sh) & 0xFF);
							}
						Int32 v;
						if(type == 1) {
							Array.Sort (vals);
							v = vals[4];
						}
						else {
							Int32 sum = 0;
							foreach(Int32 a in vals) sum += a;
							v = (sum + 4) / 9;
						}
						res |= (UInt32)v << sh;
					}
					dst[o] = res;
				}

			img.Page = Back (p, dst, W, H);
			return RC.OK;
		}

		/// <summary>
		/// Pixels within tolerance (percent of a channel's range) of srccolor become targetcolor (exactReplace) or
		/// are shifted by targetcolor - srccolor; with asTransparent they become transparent (the page gets alpha).
		/// </summary>
		static RC ReplaceColor (GPImage img, Data_ReplaceColor r)
		{
			GPPage p = img.Page;
			UInt32 src = Color64 (r.srccolor) | 0xFF000000, target = Color64 (r.targetcolor);
			Double tol = r.tolerance * 255 / 100;
			uint[] px = p.ToArgb ();

			for(Int64 i = 0; i < px.Length; i++) {
				UInt32 c = px[i];
				if(Diff (c | 0xFF000000, src) > tol)
					continue;

				if(r.asTransparent != 0) {
					px[i] = c & 0x00FFFFFF;
				}
				else if(r.exactReplace != 0) {
					px[i] = (c & 0xFF000000) | (target & 0x00FFFFFF);
				}
				else {
					UInt32 o = c & 0xFF000000;
					for(Int32 sh = 0; sh < 24; sh += 8)
						o |= (UInt32)Clamp ((Int32)((c >> sh) & 0xFF) + (Int32)((target >> sh) & 0xFF) - (Int32)((src >> sh) & 0xFF)) << sh;
					px[i] = o;
				}
			}

			PixelType pt = r.asTransparent != 0 && !p.Type.PT_HasAlpha () ? PixelType.PT_32BPP_RGBA : p.Type;
			img.Page = GPPage.FromArgb (px, p.Width, p.Height, pt, GPPage.IsIndexed (pt) ? p.Palette : null, p.XRes, p.YRes);
			return RC.OK;
		}
	}
}
