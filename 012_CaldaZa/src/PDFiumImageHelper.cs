/*
 * Turns an image file into a PDF document through PDFium. Image2PDF reads the image's format,
 * rotation and size with GPInterface. An unrotated JPEG is placed directly on one page. Any other
 * image goes through GPImageWrapper, which writes each frame to a temporary JPEG that is appended
 * and then removed. Append2PDF adds one page sized in PDF units and stretches the JPEG over it.
 * The assembled document is saved to a generated path in the helper folder and reopened, so the
 * caller receives a document loaded from that file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using GPInterfaceNET;
using Patagames.Pdf;
using Patagames.Pdf.Net;
using Utils;
using static Utils.FileFormat.PDF;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{

  public class PDFiumImageHelper
  {
    /////////////////////////////////////////////////////////////////////////////

    /// <summary>
    /// Append2PDF
    /// </summary>
    /// <param name="pdfiumDoc"></param>
    /// <param name="sJPEGFilePath"></param>
    /// <param name="pageWidth"></param>
    /// <param name="pageHeight"></param>
    /// <param name="sLogFilePath"></param>
    /// <param name="gccb"></param>
    /// <returns></returns>
    /// <remarks>
    /// If pdfiumDoc is NULL then PdfDocument will be created.
    /// </remarks>
    public static RC Append2PDF(
      ref PdfDocument pdfiumDoc,
      string sJPEGFilePath,
      decimal pageWidth,
      decimal pageHeight,
      string sLogFilePath,
      Patagames.Pdf.Pdfium.GenerateContentCallback gccb)
    {

      // An empty path is rejected before any document is created, so pdfiumDoc is left exactly as
      // passed in.
      if (string.IsNullOrEmpty(sJPEGFilePath))
      {
        return RC.InvalidValue;
      }

      try
      {
        // http://forum.patagames.com/posts/t93-Convert-Page-to-bitmap-and-save-it
        // Convert it to a pdf so we can easly save the image in a pdf format.
        //
        // https://github.com/Patagames/PdfViewer/issues/2

        {
          // Lazy creation lets a caller pass null for the first page and the same reference for
          // later ones, building one multi-page document.
          if (pdfiumDoc == null)
          {
            pdfiumDoc = PdfDocument.CreateNew();
          }

          //  Integrate JPEG file
          FS_RECTF pageRect = new FS_RECTF(0, (float)pageHeight, (float)pageWidth, 0);

          PdfImageObject obj = PdfImageObject.Create(pdfiumDoc);
          obj.LoadJpegFile(Utils.LongFile.ReadAllBytes(sJPEGFilePath));

          // PDF draws an image into a unit square, so resetting to identity and then scaling by
          // width and height stretches it over the whole page; a 612 x 792 rectangle gives a page
          // of that size in points.
          obj.Matrix = new FS_MATRIX(1, 0, 0, 1, 0, 0);
          obj.Transform(pageRect.Width, 0, 0, pageRect.Height, 0, 0);

          // Inserting at Count appends, so the next line fetches the new page as the last one.
          pdfiumDoc.Pages.InsertPageAt(pdfiumDoc.Pages.Count, pageRect.Width, pageRect.Height);

          PdfPage page = pdfiumDoc.Pages[pdfiumDoc.Pages.Count - 1];
          // MediaBox and CropBox get the same rectangle, so the visible area is exactly the image.
          page.MediaBox = pageRect;
          page.CropBox = pageRect;

          page.PageObjects.Add(obj);

          // Regenerates the page content stream so the added image object is part of the page when
          // the document is saved.
          Patagames.Pdf.Pdfium.FPDFPage_GenerateContentEx(page.Handle, IntPtr.Zero, gccb, IntPtr.Zero);
        }

        return RC.NoError;
      }
      catch (System.Exception ex)
      {
        // If the document was created above before the exception, it stays in pdfiumDoc for the
        // caller.
        Logging.ErrorMsgToLog(sLogFilePath, "PDFiumImageHelper.Append2PDF() throws an exception: '" + ex.Message + "'");
      }

      return RC.ERROR_APP_WRAPPER;
    } // Append2PDF()

    /////////////////////////////////////////////////////////////////////////////

    public class CImageFileInfo
    {
      public string sFilePath;
      public Patagames.Pdf.FS_RECTF pageRect;   // Engineering units, 72 dpi
    }

    /// <summary>
    /// Create PDF from image
    /// </summary>
    /// <param name="sImageFile"></param>
    /// <param name="pdfiumDoc"></param>
    /// <param name="nPDFFileVersion"></param>
    /// <param name="sHelperFolder"></param>
    /// <param name="sLogFilePath"></param>
    /// <param name="mw"></param>
    /// <param name="gccb"></param>
    /// <param name="nJPEGQuality"></param>
    /// <returns></returns>
    /// <remarks>
    /// Multiframe images will be combined into single PDF.
    /// </remarks>
    public static RC Image2PDF(
      string sImageFile,
      ref PdfDocument pdfiumDoc,
      FileVersion nPDFFileVersion,
      string sHelperFolder,
      string sLogFilePath,
      MacrosWrapper mw,
      Patagames.Pdf.Pdfium.GenerateContentCallback gccb,
      int nJPEGQuality)
    {
      RC rc = RC.ProcessingRequired;

      // The caller's reference is cleared at once and set only after the final reload, so every
      // early return leaves it null.
      pdfiumDoc = null;
      // Collects the pages; Append2PDF creates it on its first call through the ref parameter.
      PdfDocument pdfiumDocTemp = null;

      List<CImageFileInfo> saImageFilesList=new List<CImageFileInfo>();

      try
      {
        // Get GPInterfaceNET 'Info' structure of the opened image file
        // --------------------------------
        GPInterfaceNET.GPInterface.Data_GetInfo info = new GPInterfaceNET.GPInterface.Data_GetInfo();
        GPInterfaceNET.GPInterface.Data_GetInfo? infoResult = info;
        rc = GPInterfaceNET.GPInterface.GetInfoFromFile(sImageFile, out infoResult);
        // The value is read before rc is checked, so a null result makes Value throw, and the
        // catch below turns that into ERROR_APP_WRAPPER.
        info = infoResult.Value;

        if (rc != RC.NoError)
        {
          return rc;
        }

        // Any rotation, or any format other than JPEG, sends the file through re-encoding; only an
        // unrotated JPEG is embedded as it is.
        if (info.orientationAngle != 0 ||
            info.pictureFormat != 0x4A504547ul)   // 'JPEG'
        {
          //  Convert image file by GPInterfaceNET::GPImageWrapper to JPEG and then process by PDFium

          using (GPInterfaceNET.GPImageWrapper imageWrapper = new GPInterfaceNET.GPImageWrapper())
          {
            // Create GPInterfaceNET wrapper
            // --------------------------------
            rc = imageWrapper.Create();

            if (rc != RC.NoError)
            {
              return rc;
            }

            // Load input file
            // --------------------------------
            rc = imageWrapper.LoadFromFile(sImageFile);

            if (rc != RC.NoError)
            {
              return rc;
            }

            // Same path settings as the final PDF below: the helper folder as target, the source
            // image as base and CreateNewFile for clashes.
            PathGeneratorInfo pgInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, sImageFile, "", 0, sHelperFolder, 0, "", "");

            string sJPEGFile = null;
            
            string sFileNameTemplate=FileTools.GetFileName(sImageFile) + ".jpg";
            
            if (!Common.GenerateFilePath(
              sFileNameTemplate,
              pgInfo,
              sLogFilePath,
              mw,
              ref sJPEGFile))
            {
              // A failed path generation ends with RC.NoError and pdfiumDoc still null, so callers
              // must check the document as well as the code.
              return RC.NoError;
            }

            // One temporary JPEG and one page per frame; the same path is reused because each JPEG
            // is removed right after it is appended.
            for (int i = 0; i < imageWrapper.Info.pages.ToInt32(); i++)
            {
              // Converting each page of 'sImageFile' (input filepath) into 'sJPEGFile' (temporary filepath).

              if (i > 0)
              {
                // Frame 0 is current after loading; later frames need a seek, and info is
                // refreshed so each frame's own resolution is used.
                rc = imageWrapper.SeekToPage(i);

                if (rc != RC.NoError)
                {
                  return rc;
                }

                info = imageWrapper.Info;
              }

              // Fresh settings for each frame: output path, JPEG format, YCbCr24 pixels, the
              // current frame's resolution and the caller's quality.
              Utils.IniFile iniGPImageWrapper = new Utils.IniFile();
              iniGPImageWrapper.SetString("Image", "OutFilepath", sJPEGFile);
              iniGPImageWrapper.SetInt("Image", "PictureFormat", (int)Utils.FileType.Jpeg);
              iniGPImageWrapper.SetInt("Image", "PixelType", (int)Utils.Gfx.PixelType.YCbCr24);
              iniGPImageWrapper.SetFloat("Image", "XRes", (decimal)info.xres);
              iniGPImageWrapper.SetFloat("Image", "YRes", (decimal)info.yres);
              iniGPImageWrapper.SetInt("Image", "JpegQuality", nJPEGQuality);

              rc = imageWrapper.SaveToFile(iniGPImageWrapper);

              if (rc != RC.NoError)
              {
                return rc;
              }

              // Page size uses the wrapper's current pixel size, not the size read from the file
              // before the loop.
              info.width = new IntPtr(imageWrapper.Width);
              info.height = new IntPtr(imageWrapper.Height);

              // Pixel size is turned into page units with the resolution passed through
              // DPItoValidValue, separately for each axis.
              decimal docWidth = Common.Pixels2PDF((decimal)info.width.ToInt32(), Common.DPItoValidValue((decimal)info.xres));
              decimal docHeight = Common.Pixels2PDF((decimal)info.height.ToInt32(), Common.DPItoValidValue((decimal)info.yres));

              rc = Append2PDF(
                ref pdfiumDocTemp,
                sJPEGFile,
                docWidth,
                docHeight,
                sLogFilePath,
                gccb);

              // The temporary JPEG is removed before rc is checked, so it is gone on success and
              // on failure.
              FileTools.RemoveFile(ref sJPEGFile);

              if (rc != RC.NoError)
              {
                // Leaving with the failing rc makes the check after the try block return it.
                break;
              }
            }
          }
        }
        else
        {
          //  Process JPEG file by PDFium

          decimal docWidth = Common.Pixels2PDF((decimal)info.width.ToInt32(), Common.DPItoValidValue((decimal)info.xres));
          decimal docHeight = Common.Pixels2PDF((decimal)info.height.ToInt32(), Common.DPItoValidValue((decimal)info.yres));

          saImageFilesList.Add(new CImageFileInfo() { sFilePath=sImageFile, pageRect = new Patagames.Pdf.FS_RECTF(0, (float)docHeight, (float)docWidth, 0) });

          // The original JPEG is embedded directly, with no temporary copy.
          rc = Append2PDF(
            ref pdfiumDocTemp,
            sImageFile,
            docWidth,
            docHeight,
            sLogFilePath,
            gccb);
        }
      }
      catch (System.Exception ex)
      {
        Logging.ErrorMsgToLog(sLogFilePath, "PDFiumImageHelper.Image2PDF('" + sImageFile + "') throws an exception: '" + ex.Message + "'");
        return RC.ERROR_APP_WRAPPER;
      }

      // Returns a failure from either branch; a document built so far is not handed to the caller.
      if (rc != RC.NoError)
      {
        return rc;
      }

      try
      {
        // If no frame was appended, pdfiumDocTemp is still null, Save throws and the catch reports
        // ERROR_APP_WRAPPER.
        string sOutputFilepath = null;
        PathGeneratorInfo pgInfo = new PathGeneratorInfo(ExistingFileActions.CreateNewFile, sImageFile, "", 0, sHelperFolder, 0, "", "");

        if (!Common.GenerateFilePath(
          FileTools.GetFileName(sImageFile) + ".pdf",
          pgInfo,
          sLogFilePath,
          mw,
          ref sOutputFilepath))
        {
          // As with the JPEG path, failing to generate the output path returns RC.NoError with
          // pdfiumDoc null.
          return RC.NoError;
        }

        // http://forum.patagames.com/posts/t43-Combine-pdf-with-pdfiumnet (see post №3)
        pdfiumDocTemp.Save(sOutputFilepath, Patagames.Pdf.Enums.SaveFlags.NoIncremental, 0);
        // The in-memory document is released after a full, non-incremental save, and the caller
        // receives the copy loaded back from disk.
        pdfiumDocTemp.Dispose();

        // Reopen the saved file so that callers may select pages from it.
        pdfiumDoc = PdfDocument.Load(sOutputFilepath);
      }
      catch (System.Exception ex)
      {
        // Save or reload failures are logged with the image path, and the caller's reference stays
        // null.
        Logging.ErrorMsgToLog(sLogFilePath, "PDFiumImageHelper.Image2PDF('" + sImageFile + "') throws an exception: '" + ex.Message + "'");
        return RC.ERROR_APP_WRAPPER;
      }

      return RC.NoError;
    } // Image2PDF()
  } // class PDFiumImageHelper
} // namespace CaldaZa
