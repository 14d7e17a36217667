/*
 * Wraps a native image handle and sends each operation (create, load from a file or memory buffer,
 * page seek, scaling, painting, opacity, colorspace conversion, pixel readback, saving) through
 * GPInterface.ProcessImage as a task id plus an argument struct. A cached Data_GetInfo holds
 * width, height, pixel type and metadata pointers. Methods that may change the image reset that
 * cache, and the next read of Info, Width, Height or PixelType queries the native side again.
 * Clear destroys the native image and the callback holder; it runs before every Create, from
 * Dispose and from the finalizer. Pixel readback copies into pinned managed arrays held by
 * GpBitmapData, which the GetBitmap methods turn into System.Drawing bitmaps.
 */
using System;
using Utils;
using Utils.Gfx;
using static GPInterfaceNET.GPInterface;
using System.Drawing;
using System.Runtime.InteropServices;

namespace GPInterfaceNET
{
  public class GPImageWrapper : IDisposable
  {
    /// <summary>
    /// IntPtr.Zero here means no native image is attached; IsEmpty and the Width/Height/PixelType
    /// getters test for that value.
    /// </summary>
    public IntPtr Handle { get { return image; } }
    private IntPtr image = IntPtr.Zero; //when empty
    /// <summary>
    /// Created by the first SetCallback and kept in this field until Clear disposes it and sets it
    /// back to null.
    /// </summary>
    private Utils.UnmanagedCallbackHolder<GPInterface.GPCallback> cbh;
    /// <summary>
    /// These three load options are read by both LoadFromFile and LoadFromMemory at call time, so
    /// changing them affects only later loads.
    /// </summary>
    public bool AutoRotateByExifOrientationTag { get; set; } = true;
    public ColorProfileAction ColorProfileAction { get; set; } = ColorProfileAction.ConvertToSRGB;
    public bool LoadInNativeColorspace { get; set; } = false;

    /// <summary>
    /// Any existing image is destroyed first, so calling Create twice does not leave the first
    /// native image alive under this wrapper.
    /// </summary>
    public Utils.RC Create()
    { Clear();
      return GPInterface.CreateImage(out image);
    }//func Create


    /// <summary>
    /// The wrapper takes over the given handle: a later Clear, Dispose or finalizer destroys it
    /// unless DetachHandle runs first. A zero handle yields INVALIDARG and leaves the wrapper
    /// empty.
    /// </summary>
    public Utils.RC CreateFromHandle(IntPtr image)
    { Clear();
      this.image = image;
      return (this.image == IntPtr.Zero) ? Utils.RC.INVALIDARG : Utils.RC.OK;
    }//func CreateFromHandle

    /// <summary>
    /// Forgets the handle without destroying it, so the native image outlives Clear, Dispose and
    /// finalization and its owner must release it.
    /// </summary>
    public void DetachHandle() { image = IntPtr.Zero; }


    /// <summary>
    /// After a fresh Create, issues CreateFromMemoryPixmap with the requested size, the pixel type
    /// mapped from pf, backgroundColor and no source buffer (scan0 zero, stride -1).
    /// </summary>
    public Utils.RC Create(int width, int height, System.Drawing.Imaging.PixelFormat pf, ulong backgroundColor = 0)
    {
      Utils.RC rc = Create();
      if (rc.Failed()) return rc;

      GPInterface.Data_CreateImage cim = new Data_CreateImage
      {
        mpx = new Data_MemoryPixmap
        { width = width,
          height = height,
          stride = -1,
          pixelType = (uint)GPInterface.PixelFormat2PixelType(pf),
          scan0 = IntPtr.Zero
        },
        backgroundColor = backgroundColor
      };

      return GPInterface.ProcessImage(image, GPInterface.TaskId.CreateFromMemoryPixmap, cim, out _);
    }//func Create


    public bool IsEmpty() => image == IntPtr.Zero;

    /// <summary>
    /// Only the first call builds the holder. Later calls reuse it and ignore the new clbFun and
    /// clbParam until Clear resets cbh to null.
    /// </summary>
    public Utils.RC SetCallback(GPInterface.GPCallback clbFun, object clbParam)
    {
      if (cbh == null) cbh = new Utils.UnmanagedCallbackHolder<GPInterface.GPCallback>(clbFun, clbParam);
      var caa = new GPInterface.Data_SetCallback { clbFun = cbh.Callback, clbParam = cbh.Pointer };
      return GPInterface.ProcessImage(image, GPInterface.TaskId.SetCallback, caa, out _);
    }//func SetCallback

    /// <summary>
    /// Invalidating the cached info here keeps a following Create from reporting the dimensions of
    /// the destroyed image.
    /// </summary>
    public void Clear() //Fast. Is called before each Create, so make it fast. Can be called multiple times.
    { if (image != IntPtr.Zero)
      { GPInterface.ProcessImage(image, GPInterface.TaskId.DestroyImage, null, out _); image = IntPtr.Zero; }
      cbh?.Dispose(); cbh = null;

      InvalidateInfo();
    }//func Clear


    ~GPImageWrapper() { Dispose(false); }
    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }//func Dispose

    protected virtual void Dispose(bool disposing) { Clear(); }


    /// <summary>
    /// The native image must already exist, from Create or CreateFromHandle, as FromFile arranges.
    /// A null or empty path returns INVALIDARG before any native call.
    /// </summary>
    public Utils.RC LoadFromFile(string filepath)
    { if (filepath.IsNullOrEmpty()) return Utils.RC.INVALIDARG;
      InvalidateInfo();

      var loadArgs = new Data_LoadFromFile(filepath)
      { autoRotateByExifOrientationTag = (byte) (AutoRotateByExifOrientationTag ? 1 : 0),
        colorProfileAction = (int)ColorProfileAction
      };
      // Native colorspace requests raw output. Otherwise sampleDepthBehavior is set to 2 instead,
      // so only one of the two fields is ever set here.
      if (LoadInNativeColorspace)
        loadArgs.makeRawOutput = 1;
      else
        loadArgs.sampleDepthBehavior = 2;

      return GPInterface.ProcessImage(image, GPInterface.TaskId.LoadFromFile, loadArgs, out _);
    }//func LoadFromFile


    /// <summary>
    /// The array is pinned so that its address stays fixed while the native loader reads it through
    /// io.buffer and io.bufferSize. The filepath is null, so the loader works from the buffer
    /// alone.
    /// </summary>
    public Utils.RC LoadFromMemory(byte[] filebuffer)
    { if (filebuffer.IsNullOrEmpty()) return Utils.RC.INVALIDARG;
      InvalidateInfo();

      GCHandle? h = null;
      try
      {
        h = GCHandle.Alloc(filebuffer, GCHandleType.Pinned);
        IntPtr buf = h?.AddrOfPinnedObject() ?? IntPtr.Zero;

        var loadArgs = new GPInterface.Data_LoadFromFile((string) null)
        { autoRotateByExifOrientationTag = (byte) (AutoRotateByExifOrientationTag ? 1 : 0),
          colorProfileAction = (int)ColorProfileAction
        };
        loadArgs.io.buffer = buf;
        loadArgs.io.bufferSize = (UIntPtr) (ulong) filebuffer.Length;
        if (LoadInNativeColorspace)
          loadArgs.makeRawOutput = 1;
        else
          loadArgs.sampleDepthBehavior = 2;

        // The finally block releases the pin once ProcessImage returns or throws. Any exception in
        // this block, including one from pinning, is reported as OUTOFMEMORY.
        return GPInterface.ProcessImage(image, GPInterface.TaskId.LoadFromFile, loadArgs, out _);
      }
      catch { return RC.OUTOFMEMORY; }
      finally { if (h?.IsAllocated == true) h?.Free(); }
    }//func LoadFromMemory


    public GPInterface.Data_GetInfo Info { get { RefreshInfo(); return iinfo; } }
    /// <summary>
    /// A width of zero marks the cache as stale. An image whose real width is zero is therefore
    /// queried again on every access.
    /// </summary>
    private void InvalidateInfo() => iinfo.width = IntPtr.Zero;
    private GPInterface.Data_GetInfo iinfo = new GPInterface.Data_GetInfo { width = IntPtr.Zero };
    private void RefreshInfo()
    {
      if (iinfo.width == IntPtr.Zero)
      {
        iinfo.pageIdx = (IntPtr) (-1); //read current info
        object x;
        // The cache is replaced only when the call returns OK and an object. Otherwise width stays
        // zero, so the next access retries.
        if (GPInterface.ProcessImage(image, GPInterface.TaskId.GetInfo, iinfo, out x) == RC.OK && x != null) iinfo = (GPInterface.Data_GetInfo)x;
      }
    }//func RefreshInfo

    /// <summary>
    /// An empty wrapper returns 0 without calling the native side.
    /// </summary>
    public int Width { get {
        if (IsEmpty()) return 0;
        RefreshInfo(); return (int) iinfo.width; } }
    public int Height { get {
        if (IsEmpty()) return 0;
        RefreshInfo(); return (int) iinfo.height; } }
    public PixelType PixelType { get {
        if (IsEmpty()) return PixelType.UNKNOWN;
        RefreshInfo(); return (PixelType) iinfo.pixelType; } }


    /// <summary>
    /// The cache is reset because another page can have a different size, pixel type and metadata.
    /// </summary>
    public Utils.RC SeekToPage(int pageIndex)
    {
      InvalidateInfo();

      var s = new GPInterface.Data_SeekToPage(pageIndex);
      object x;
      return GPInterface.ProcessImage(image, GPInterface.TaskId.SeekToPage, s, out x);
    }//func SeekToPage


    /// <summary>
    /// All settings come from the ini "Image" section, with defaults such as TIFF format and PT_RGB
    /// pixel type. rc stays EXTERNALEXCEPTION and is returned only when the try block throws, since
    /// the try block otherwise returns the ProcessImage result directly.
    /// </summary>
    public Utils.RC SaveToFile(IniFile ini)
    {IntPtr formatDetails = IntPtr.Zero; RC rc = RC.EXTERNALEXCEPTION;
      try
      {
        var saveArgs = new GPInterface.Data_SaveToFile(ini.GetString("Image", "OutFilepath", ""))
        { pictureFormat = (ulong) Utils.Func.ToPictureFormat((FileType) ini.GetInt("Image", "PictureFormat", (int)FileType.Tiff)),
          pixelType = (uint) ini.GetInt("Image", "PixelType", (int)PixelType.PT_RGB),
          xres = (float) ini.GetFloat("Image", "XRes", 92.0m), yres = (float) ini.GetFloat("Image", "YRes", 92.0m),
          dither = (byte) (ini.GetBool("Image", "Dithering", true) ? 1 : 0),
          appendToFile = (byte) (ini.GetBool("Image", "Append") ? 1 : 0),
        };

        // Metadata is passed only when its flag is set and the cached info holds a non-null
        // pointer. The pointer and size are shared from the loaded image, not copied into new
        // memory.
        if (ini.GetBool("Image", "SaveEXIF"))
        { RefreshInfo(); if (iinfo.meta.exif != IntPtr.Zero) { saveArgs.meta.exif = iinfo.meta.exif; saveArgs.meta.exifSize = iinfo.meta.exifSize; } }
        if (ini.GetBool("Image", "SaveICC"))
        { RefreshInfo(); if (iinfo.meta.icc  != IntPtr.Zero) { saveArgs.meta.icc  = iinfo.meta.icc;  saveArgs.meta.iccSize  = iinfo.meta.iccSize;  } }
        if (ini.GetBool("Image", "SaveIPTC"))
        { RefreshInfo(); if (iinfo.meta.iptc != IntPtr.Zero) { saveArgs.meta.iptc = iinfo.meta.iptc; saveArgs.meta.iptcSize = iinfo.meta.iptcSize; } }
        if (ini.GetBool("Image", "SaveXMP"))
        { RefreshInfo(); if (iinfo.meta.xmp  != IntPtr.Zero) { saveArgs.meta.xmp  = iinfo.meta.xmp;  saveArgs.meta.xmpSize  = iinfo.meta.xmpSize;  } }

        // Only JPEG, PNG and TIFF get a details struct, marshalled into unmanaged memory by
        // StructToPtr. Other formats set nothing here.
        switch ((PictureFormat) saveArgs.pictureFormat)
        {
          case PictureFormat.JPEG:
            saveArgs.formatDetails = Utils.Func.StructToPtr(new GPInterface.JPEG_Details(192) { quality = ini.GetInt("Image", "JpegQuality", 85) });
            break;
          case PictureFormat.PNG:
            saveArgs.formatDetails = Utils.Func.StructToPtr(new GPInterface.XNG_Details(5));
            break;
          case PictureFormat.TIFF:
            saveArgs.formatDetails = Utils.Func.StructToPtr(new GPInterface.TIFF_Details(ini.GetInt("Image", "TiffCompression", (int)TiffCompression.Flate)));
            break;
        }

        // The pointer is captured before the call so that the finally block can release it with
        // FreeHGlobal whether saving returns or throws.
        formatDetails = saveArgs.formatDetails;
        return GPInterface.ProcessImage(image, GPInterface.TaskId.SaveToFile, saveArgs, out _);
      }
      catch { }
      finally { if (formatDetails != IntPtr.Zero) Marshal.FreeHGlobal(formatDetails); }

      return rc;
    }//func SaveToFile


    /// <summary>
    /// The wrapper is returned only when the load succeeded; otherwise the result is null and rc
    /// carries the load's result code.
    /// </summary>
    public static GPImageWrapper FromFile(string filepath, out RC rc)
    { var gpi = new GPImageWrapper(); gpi.Create();
      rc = gpi.LoadFromFile(filepath);
      return rc.Succeed() ? gpi : null;
    }//func FromFile

    public static GPImageWrapper FromMemory(byte [] bin, out RC rc)
    { var gpi = new GPImageWrapper(); gpi.Create();
      rc = gpi.LoadFromMemory(bin);
      return rc.Succeed() ? gpi : null;
    }//func FromMemory


    /// <summary>
    /// With setOpacity, an image without alpha is first converted to 32bpp ARGB when opacityPercent
    /// is below 100. Any alpha image is then scaled by Opaque: 50% gives 50*65535/100+0.5 = 32768.
    /// At 100% without alpha, no conversion or Opaque call happens.
    /// </summary>
    public Utils.RC GetBitmap(out Bitmap bitmap, bool setOpacity, int opacityPercent) //bitmap has to be disposed when no longer in use.
    { bitmap = null;
      GpBitmapData bd = null;
      if (IsEmpty()) return RC.NOT_INITIALIZED;
      RC rc = RC.EXTERNALEXCEPTION;

      try
      {
        if (setOpacity)
        { bool hasAlpha = ((PixelType) Info.pixelType).PT_HasAlpha();
          if (!hasAlpha && opacityPercent < 100)
          { rc = ConvertColorspace(System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            if (rc.Failed()) return rc;
            hasAlpha = true;
          }
          if (hasAlpha)
          { rc = Opaque((ushort)(opacityPercent * 65535.0 / 100.0 + 0.5));//ushort.MaxValue
            if (rc.Failed()) return rc;
          }
        }
        
        // The wrapped image itself is converted, so after this call it stays 32bpp ARGB and its
        // cached info is reset.
        rc = ConvertColorspace(System.Drawing.Imaging.PixelFormat.Format32bppArgb);
        if (rc.Failed()) return rc;
        rc = GetPageBitmapData(out bd, false); if (rc.Failed()) return rc;
        bitmap = Func.CreateBitmap(bd.Data, bd.Width, bd.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
      }
      catch { rc = RC.OBJECTDISPOSED; }
      finally { bd?.Dispose(); }
      
      return rc;
    }//func GetBitmap

    /// <summary>
    /// No conversion happens here: the bitmap format comes from the image's current pixel type
    /// through PixelType2SystemDrawingPixelFormat.
    /// </summary>
    public Utils.RC GetBitmap(out Bitmap bitmap) //bitmap has to be disposed when no longer in use.
    { bitmap = null;
      GpBitmapData bd = null;
      if (IsEmpty()) return RC.NOT_INITIALIZED;
      RC rc = RC.EXTERNALEXCEPTION;

      try
      {
        rc = GetPageBitmapData(out bd, false); if (rc.Failed()) return rc;
        bitmap = Func.CreateBitmap(bd.Data, bd.Width, bd.Height, Func.PixelType2SystemDrawingPixelFormat((PixelType) Info.pixelType));
      }
      catch { rc = RC.OBJECTDISPOSED; }
      finally { bd?.Dispose(); }

      return rc;
    }//func GetBitmap

    public Utils.RC GetBitmapStripe(out Bitmap bitmap, int y, int stripeHeight)
    { bitmap = null;
      GpBitmapData bd = null;
      if (IsEmpty()) return RC.NOT_INITIALIZED;
      // The stripe must lie inside the image. With Height 100, y 90 and stripeHeight 20, 90+20 =
      // 110 > 100, so the result is INVALIDARG.
      if (y < 0 || y + stripeHeight > Height) return RC.INVALIDARG;
      RC rc = RC.EXTERNALEXCEPTION;

      try
      {
        rc = GetStripeBitmapData(out bd, y, stripeHeight, false); if (rc.Failed()) return rc;
        bitmap = Func.CreateBitmap(bd.Data, bd.Width, stripeHeight, Func.PixelType2SystemDrawingPixelFormat((PixelType) Info.pixelType));
      }
      catch { rc = RC.OBJECTDISPOSED; }
      finally { bd?.Dispose(); }
      
      return rc;
    }//func GetBitmapStripe


    /// <summary>
    /// The cache is reset because scaling changes width and height.
    /// </summary>
    public Utils.RC Scale(int width, int height)
    {
      InvalidateInfo();

      var ss = new GPInterface.Data_Scale(width, height);
      object x;
      return GPInterface.ProcessImage(image, GPInterface.TaskId.Scale, ss, out x);
    }//func Scale


    /// <summary>
    /// Paints a FillRectangle command with brushColor, roundRadius 0 and width and height -1; it
    /// does not reset the cached info.
    /// </summary>
    public Utils.RC FillColor(UInt64 fillColor)
    { var p = new GPInterface.Data_Painter
      { cmd = PainterCommand.FillRectangle, roundRadius = 0, brushColor = fillColor, width = -1, height = -1, unitInPercents = 0 };
      object x;
      return GPInterface.ProcessImage(image, GPInterface.TaskId.Painter, p, out x);
    }//func FillColor

    /// <summary>
    /// alpha runs from 0 to 65535; GetBitmap derives it from a percentage.
    /// </summary>
    public Utils.RC Opaque(UInt16 alpha)
    { var op = new GPInterface.Data_Opaque { alpha = alpha };
      object x;
      return GPInterface.ProcessImage(image, GPInterface.TaskId.Opaque, op, out x);
    }//func Opaque

    public Utils.RC SmoothingNoise(int type = 0)
    { var sn = new GPInterface.Data_SmoothingNoise { type = type };
      object x;
      return GPInterface.ProcessImage(image, GPInterface.TaskId.SmoothingNoise, sn, out x);
    }//func SmoothingNoise

    /// <summary>
    /// Both overloads reset the cache and send the same ConvertColorspace task. They differ only in
    /// whether the target comes as a System.Drawing format or a PixelType.
    /// </summary>
    public Utils.RC ConvertColorspace(System.Drawing.Imaging.PixelFormat pf)
    {
      InvalidateInfo();

      GPInterface.Data_ConvertColorspace cc = new GPInterface.Data_ConvertColorspace(GPInterface.PixelFormat2PixelType(pf));
      object x;
      return GPInterface.ProcessImage(Handle, GPInterface.TaskId.ConvertColorspace, cc, out x);
    }//func ConvertColorspace

    public Utils.RC ConvertColorspace(PixelType pt)
    {
      InvalidateInfo();

      GPInterface.Data_ConvertColorspace cc = new GPInterface.Data_ConvertColorspace(pt);
      object x;
      return GPInterface.ProcessImage(Handle, GPInterface.TaskId.ConvertColorspace, cc, out x);
    }//func ConvertColorspace


    //Note that allocates as GCHandle.Alloc
    public Utils.RC GetPageBitmapData(out GpBitmapData pageBd, bool lockBits)
    { pageBd = null; // lockBits: rows aligned as in locked GDI bits
      // The stride comes from GetLineBytes, with lockBits selecting the locked-GDI row alignment,
      // and the buffer is stride × height bytes. The array is pinned so that scan0 can be handed
      // to the native side.
      var rt = new Data_GetRawTile();
      rt.mpx.width = Width;
      rt.mpx.height = Height;
      rt.mpx.stride = (int) GetLineBytes(rt.mpx.width, (PixelType) Info.pixelType, lockBits);
      rt.mpx.pixelType = Info.pixelType;
      byte[] ba = new byte[rt.mpx.stride * rt.mpx.height];
      GCHandle ghs = GCHandle.Alloc(ba, GCHandleType.Pinned);
      rt.mpx.scan0 = ghs.AddrOfPinnedObject();

      RC rc = GPInterface.ProcessImage(Handle, GPInterface.TaskId.GetRawTile, rt, out object x);
      // On failure the pin is freed here. On success it passes to the returned GpBitmapData, whose
      // Dispose frees it, so the caller must dispose the result.
      if (rc.Failed()) { if (ghs.IsAllocated) ghs.Free(); return rc; }

      pageBd = new GpBitmapData
        { Width = Width, Height = Height, Stride = rt.mpx.stride, PixelFormat = PixelType2PixelFormat((PixelType) Info.pixelType),
          Scan0 = rt.mpx.scan0, Data = ba, gch = ghs
        };
      return rc;
    }//func GetPageBitmapData

    //Note that allocates as GCHandle.Alloc
    public Utils.RC GetStripeBitmapData(out GpBitmapData pageBd, int y, int stripeHeight, bool gap)
    { pageBd = null;
      // Reads a full-width horizontal band starting at row y. gap plays the role that lockBits has
      // in GetPageBitmapData when the stride is computed.
      var rt = new Data_GetRawTile { x0 = 0, y0 = y };
      rt.mpx.width = Width;
      rt.mpx.height = stripeHeight;
      rt.mpx.stride = (int) GetLineBytes(rt.mpx.width, (PixelType) Info.pixelType, gap);
      rt.mpx.pixelType = Info.pixelType;
      byte [] ba = new byte[rt.mpx.stride * rt.mpx.height];
      GCHandle ghs = GCHandle.Alloc(ba, GCHandleType.Pinned);
      rt.mpx.scan0 = ghs.AddrOfPinnedObject();

      RC rc = GPInterface.ProcessImage(Handle, GPInterface.TaskId.GetRawTile, rt, out object x);
      if (rc.Failed()) { if (ghs.IsAllocated) ghs.Free(); return rc; }

      // Height is the stripe height, not the image height, and the pinned array passes to the
      // caller as in GetPageBitmapData.
      pageBd = new GpBitmapData
        { Width = Width, Height = stripeHeight, Stride = rt.mpx.stride, PixelFormat = PixelType2PixelFormat((PixelType) Info.pixelType),
          Scan0 = rt.mpx.scan0, Data = ba, gch = ghs
        };
      return rc;
    }//func GetStripeBitmapData
  }//class
}//namespace
