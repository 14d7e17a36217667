/*
 * Holds pixels copied from a native image: their size, stride, format, the managed array and the
 * pinned GCHandle that keeps Scan0 pointing into that array. Clear, Dispose and the finalizer free
 * the pin; after that Scan0 no longer stays fixed, while Data remains.
 */
using System;
using System.Runtime.InteropServices;

namespace GPInterfaceNET
{
  public class GpBitmapData : IDisposable
  {
    public int Width { get; set; }
    public int Height { get; set; }
    public int Stride { get; set; }
    public System.Drawing.Imaging.PixelFormat PixelFormat { get; set; }
    public IntPtr Scan0 { get; set; }
    public byte [] Data { get; set; }
    public GCHandle? gch; //null means not allocated
    
    public GpBitmapData()
      { Scan0 = IntPtr.Zero;
        Width = Height = Stride = 0; PixelFormat = System.Drawing.Imaging.PixelFormat.DontCare; Data = null; gch = null; }
    ~GpBitmapData() { Dispose(false); }


    public void Clear()
    {
      // gch is set to null after freeing, so later calls do nothing.
      if (gch?.IsAllocated == true)
      { gch?.Free(); gch = null; }
    }

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    protected virtual void Dispose(bool disposing) { Clear(); }
  }//class
}//namespace
