/*
 * Builds an image canvas from horizontal bitmap stripes, with every setting read from an IniFile's
 * "Image" section. Create(IniFile) stores the ini and sizes the canvas from Width, Height and
 * StripePixelFormat. AddStripe and AddVariableHeightStripe lock a stripe bitmap's bits and copy
 * them into the canvas at a vertical offset with SetRawTile, and SaveToFile writes the result
 * using the same settings. Create(IniFile) must come first, since the other methods read the
 * stored ini.
 */
using static GPInterfaceNET.GPInterface;
using Utils;
using Utils.Gfx;
using System.Drawing;
using System.Drawing.Imaging;

namespace GPInterfaceNET
{
  public class StrippedImage : GPImageWrapper
  {
    private IniFile ini;

    /// <summary>
    /// Only this overload sets ini; the inherited Create overloads leave it unset.
    /// </summary>
    public Utils.RC Create(IniFile ini)
    { this.ini = ini;
      return Create(ini.GetInt("Image", "Width", 1), ini.GetInt("Image", "Height", 1), (PixelFormat) ini.GetInt("Image", "StripePixelFormat", (int)PixelFormat.Format24bppRgb), 0); 
    }//func Create


    /// <summary>
    /// With Height 100 and StripeHeight 30, nOfStripes = 3+1 = 4 and lastStripeHeight = 100%30 =
    /// 10, so stripe 3 lands at y0 90 with height 10.
    /// </summary>
    public Utils.RC AddStripe(int stripeIndex, Bitmap stripeBmp) //Adds as-is, without modification
    { int w = ini.GetInt("Image", "Width", 1), h = ini.GetInt("Image", "Height", 1), stripeHeight = ini.GetInt("Image", "StripeHeight", 1);
      int nOfStripes = h / stripeHeight + (h % stripeHeight > 0 ? 1 : 0);
      int lastStripeHeight = h % stripeHeight > 0 ? h % stripeHeight : stripeHeight;
      if (stripeIndex >= nOfStripes) return RC.INVALIDARG;

      bool isLastStripe = (stripeIndex == nOfStripes - 1);

      BitmapData bd = null;
      try
      {
        // Bits are locked in the bitmap's own format but passed as StripePixelFormat with the ini
        // width. The bitmap must therefore already use that format and be at least that wide.
        bd = stripeBmp.LockBits(new Rectangle(0, 0, stripeBmp.Width, stripeBmp.Height), ImageLockMode.ReadOnly, stripeBmp.PixelFormat);
        GPInterface.Data_SetRawTile s = new GPInterface.Data_SetRawTile
        {
          mpx = new GPInterface.Data_MemoryPixmap
          {
            width = w,
            height = isLastStripe ? lastStripeHeight : stripeHeight,
            stride = -1,
            pixelType = (uint)GPInterface.PixelFormat2PixelType((PixelFormat) ini.GetInt("Image", "StripePixelFormat", (int)PixelFormat.Format24bppRgb)),
            scan0 = bd.Scan0
          },
          //Specifies where the tile should be stored in the canvas.
          x0 = 0, y0 = stripeHeight * stripeIndex
        };
        return GPInterface.ProcessImage(Handle, GPInterface.TaskId.SetRawTile, s, out _);
      }
      catch { }
      finally { if (bd != null) stripeBmp.UnlockBits(bd); }

      return RC.EXTERNALEXCEPTION;
    }//func AddStripe


    public RC AddVariableHeightStripe(Bitmap stripeBmp, int stripePosY)
    {
      int w = ini.GetInt("Image", "Width", 1), h = ini.GetInt("Image", "Height", 1);
      // A stripe whose bottom passes the canvas height is rejected: with h 100, stripePosY 90 and
      // a height of 15, 105 > 100 gives INVALIDARG. A width different from the canvas is rejected
      // as well.
      if (stripePosY + stripeBmp.Height > h || w != stripeBmp.Width) return RC.INVALIDARG;

      BitmapData bd = null;
      try
      {
        bd = stripeBmp.LockBits(new Rectangle(0, 0, stripeBmp.Width, stripeBmp.Height), ImageLockMode.ReadOnly, stripeBmp.PixelFormat);

        PixelType finalPT = PixelFormat2PixelType((PixelFormat) ini.GetInt("Image", "StripePixelFormat", (int)PixelFormat.Format24bppRgb));
        PixelType sPT = PixelFormat2PixelType(stripeBmp.PixelFormat);
        // A bitmap reporting PT_32BPP_RGB is handled as PT_32BPP_RGBA, both for the comparison and
        // as the conversion source.
        if (sPT == PixelType.PT_32BPP_RGB) sPT = PixelType.PT_32BPP_RGBA;

        // When the formats differ, the locked bits are wrapped in a MemoryPixmap and converted to
        // the configured type. The converted buffer and height are sent, and the pixmap is
        // disposed by using once SetRawTile returns.
        if (finalPT != sPT)
        {
          using (MemoryPixmap mp = new MemoryPixmap(bd.Scan0, true,
            sPT, stripeBmp.Width, stripeBmp.Height, -1, (RGBA32[]) null)
          )
          {
            RC rc = mp.ConvertColorspace(out _, finalPT, 8, 256, 32639, true, true, false, false, false);
            if (rc.Failed()) return rc;
            GPInterface.Data_SetRawTile s = new GPInterface.Data_SetRawTile
            {
              mpx = new GPInterface.Data_MemoryPixmap
              {
                width = w,
                height = (int)mp.Height,
                stride = -1,
                pixelType = (uint)finalPT,
                scan0 = mp.Scan0
              },
              //Specifies where the tile should be stored in the canvas.
              x0 = 0, y0 = stripePosY
            };
            return GPInterface.ProcessImage(Handle, GPInterface.TaskId.SetRawTile, s, out _);
          }
        }
        else
        {
          GPInterface.Data_SetRawTile s = new GPInterface.Data_SetRawTile
          {
            mpx = new GPInterface.Data_MemoryPixmap
            {
              width = w,
              height = stripeBmp.Height,
              stride = -1,
              pixelType = (uint)finalPT,
              scan0 = bd.Scan0
            },
            //Specifies where the tile should be stored in the canvas.
            x0 = 0, y0 = stripePosY
          };
          return GPInterface.ProcessImage(Handle, GPInterface.TaskId.SetRawTile, s, out _);
        }
      }
      catch { }
      finally { if (bd != null) stripeBmp.UnlockBits(bd); }

      return RC.EXTERNALEXCEPTION;
    }

    /// <summary>
    /// Saves with the ini stored by Create(IniFile).
    /// </summary>
    public Utils.RC SaveToFile()
    {
      return SaveToFile(ini);
    }
  }
}
