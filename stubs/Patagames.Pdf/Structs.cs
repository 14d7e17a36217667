// Replaces Patagames Pdfium.Net SDK (FS_* value types of namespace Patagames.Pdf), written from the
// engine's callers, not from the maker's code. Plain managed types; PDFium's C API receives their
// values (matrices, rectangles, colours, path points) through the replacement classes.
using System;
using Patagames.Pdf.Enums;

namespace Patagames.Pdf
{
    /// <summary>ARGB colour.</summary>
    public struct FS_COLOR
    {
        public int A, R, G, B;

        public FS_COLOR(int a, int r, int g, int b) { A = a; R = r; G = g; B = b; }

        public static FS_COLOR Transparent => new FS_COLOR(0, 255, 255, 255);
        public static FS_COLOR White => new FS_COLOR(255, 255, 255, 255);

        internal ulong ToArgb() => ((ulong)(uint)A << 24) | ((uint)R << 16) | ((uint)G << 8) | (uint)B;

        public static bool operator ==(FS_COLOR x, FS_COLOR y) => x.A == y.A && x.R == y.R && x.G == y.G && x.B == y.B;
        public static bool operator !=(FS_COLOR x, FS_COLOR y) => !(x == y);
        public override bool Equals(object obj) => obj is FS_COLOR c && c == this;
        public override int GetHashCode() => (int)ToArgb();
    }

    public struct FS_POINTF
    {
        public float X, Y;
        public FS_POINTF(float x, float y) { X = x; Y = y; }
    }

    public struct FS_SIZEF
    {
        public float Width, Height;
        public FS_SIZEF(float width, float height) { Width = width; Height = height; }
    }

    public struct FS_PATHPOINTF
    {
        public float X, Y;
        public PathPointFlags Flags;
        public FS_PATHPOINTF(float x, float y, PathPointFlags flags) { X = x; Y = y; Flags = flags; }
    }

    /// <summary>Rectangle in PDF space: top is above bottom.</summary>
    public struct FS_RECTF
    {
        public float left, top, right, bottom;

        public FS_RECTF(float left, float top, float right, float bottom)
        {
            this.left = left; this.top = top; this.right = right; this.bottom = bottom;
        }

        public float Width => right - left;
        public float Height => top - bottom;
    }

    /// <summary>Affine matrix [a b c d e f]; points map as x' = a*x + c*y + e, y' = b*x + d*y + f.</summary>
    public class FS_MATRIX
    {
        public float a, b, c, d, e, f;

        public FS_MATRIX() { }

        public FS_MATRIX(float a, float b, float c, float d, float e, float f)
        {
            this.a = a; this.b = b; this.c = c; this.d = d; this.e = e; this.f = f;
        }

        public void SetIdentity() { a = 1; b = 0; c = 0; d = 1; e = 0; f = 0; }

        /// <summary>Rotates by <paramref name="angle"/> radians about (x, y).</summary>
        public void Rotate(float angle, float x, float y, bool prepended = false)
        {
            float cos = (float)Math.Cos(angle), sin = (float)Math.Sin(angle);
            var r = new FS_MATRIX(cos, sin, -sin, cos, x - x * cos + y * sin, y - x * sin - y * cos);
            Concat(r, prepended);
        }

        public void Translate(float x, float y, bool prepended = false)
        {
            Concat(new FS_MATRIX(1, 0, 0, 1, x, y), prepended);
        }

        /// <summary>Appended: this is applied first, then m. Prepended: m first, then this.</summary>
        internal void Concat(FS_MATRIX m, bool prepended)
        {
            FS_MATRIX p = prepended ? m : this, q = prepended ? this : m;
            var r = new FS_MATRIX(
                p.a * q.a + p.b * q.c, p.a * q.b + p.b * q.d,
                p.c * q.a + p.d * q.c, p.c * q.b + p.d * q.d,
                p.e * q.a + p.f * q.c + q.e, p.e * q.b + p.f * q.d + q.f);
            a = r.a; b = r.b; c = r.c; d = r.d; e = r.e; f = r.f;
        }

        internal FS_POINTF TransformPoint(float x, float y) => new FS_POINTF(a * x + c * y + e, b * x + d * y + f);

        internal FS_RECTF TransformRect(FS_RECTF rc)
        {
            var p1 = TransformPoint(rc.left, rc.bottom); var p2 = TransformPoint(rc.right, rc.bottom);
            var p3 = TransformPoint(rc.left, rc.top); var p4 = TransformPoint(rc.right, rc.top);
            return new FS_RECTF(
                Math.Min(Math.Min(p1.X, p2.X), Math.Min(p3.X, p4.X)),
                Math.Max(Math.Max(p1.Y, p2.Y), Math.Max(p3.Y, p4.Y)),
                Math.Max(Math.Max(p1.X, p2.X), Math.Max(p3.X, p4.X)),
                Math.Min(Math.Min(p1.Y, p2.Y), Math.Min(p3.Y, p4.Y)));
        }

        internal Native.NativeMatrix ToNative() => new Native.NativeMatrix { a = a, b = b, c = c, d = d, e = e, f = f };
        internal static FS_MATRIX FromNative(Native.NativeMatrix m) => new FS_MATRIX(m.a, m.b, m.c, m.d, m.e, m.f);
    }
}
