/*
 * Renders pages of a PDF into a CMYK image file, either a multi-page TIFF or a single JPEG, using
 * ABCpdf for rasterising and a GPImageWrapper for the JPEG step. The output type comes from the
 * target path, and any other type is rejected before the PDF is opened. For TIFF, each page in the
 * range is rendered straight into the target, and every page after the first is appended to it.
 * For JPEG, only the first page in range is rendered to a temporary TIFF. That TIFF is then
 * reloaded in its native colour space and re-saved as a CMYK JPEG with its ICC profile.
 */
using GPInterfaceNET;
using System;
using System.Collections.Generic;
using System.Linq;
using Utils;
using Utils.Gfx;
using ABCpdf10 = WebSupergoo.ABCpdf10;

namespace CaldaZa
{
    /// <summary>
    /// Used to convert cmyk tiff
    /// </summary>
    public static class ABCCMYKHelper
    {
        /// <summary>
        /// Convert pdf page to tiff in cmyk with embedded icc profile
        /// </summary>
        /// <param name="fromPdf">Input pdf file</param>
        /// <param name="to">Output file</param>
        /// <param name="resolution">Output file resolution</param>
        /// <param name="pageRange">Pages to use</param>
        /// <param name="saveAlpha">Save alpha channel</param>
        /// <param name="log">Logger</param>
        /// <param name="tempFolder">temporary folder to place files</param>
        /// <param name="externalIccProfile">Full path to external ICC profile</param>
        /// <returns>OK if success</returns>
        public static Utils.RC PDFToCMYK(string fromPdf, string to, string pageRange, double resolution, bool saveAlpha, string externalIccProfile, Utils.XmlLogger log, string tempFolder)
        {
            Utils.FileType outType = default(Utils.FileType);
            FilesInfo info = new FilesInfo();
            // The output type is worked out from the target path alone, so the extension of `to`
            // decides which of the two paths below is taken.
            info.GetFileType(to, ref outType, false);

            if (outType != FileType.Tiff && outType != FileType.Jpeg)
            {
                if (log != null)
                {
                    log.Error("Only TIFF or JPEG can be used for conversion from PDF");
                }
                return Utils.RC.eFileIOError;
            }

            GPImageWrapper gpiw = null;
            ABCpdf10.Doc doc = null;
            try
            {
                // The license is installed only when none is valid yet, and then checked again, so
                // a failed install returns eFailedToCreateHelper before any PDF work.
                if (!ABCpdf10.XSettings.LicenseValid)
                {
                    ABCpdf10.XSettings.InstallLicense(ABCHelper.m_sLicenseKey);
                }
                if (!ABCpdf10.XSettings.LicenseValid)
                {
                    if (log != null)
                    {
                        log.Error("SetLicense: XSettings.InstallLicense() failed!");
                    }
                    return Utils.RC.eFailedToCreateHelper;
                }

                doc = new ABCpdf10.Doc();
                doc.Read(fromPdf);
                List<Tuple<int, int>> pages = null;
                // The range text is resolved against the real page count, and a range that can't
                // be parsed is reported as eCorruptedFile.
                if (!PageRangeWrapper.FromString(pageRange, doc.PageCount, ref pages))
                {
                    return RC.eCorruptedFile;
                }

                // The temporary folder is created on every call, but the file inside it is only
                // written when the output is JPEG.
                string tempDir = LongPath.Combine(tempFolder, "pdf2cmyk");
                if (!tempDir.CreateFolder())
                {
                    return Utils.RC.eFailedToCreateDir;
                }

                // The temporary TIFF takes the input's base name, so two conversions of same-named
                // PDFs sharing one temp folder write the same path.
                string tempPath = LongPath.Combine(tempDir, LongPath.GetFileNameWithoutExtension(fromPdf) + ".tif");

                // The first rendered page must start a new file, and later pages are appended to
                // it. For range "2-3" of a 5-page PDF, page 2 creates the TIFF and page 3 is added
                // as its second frame.
                bool saveAppend = false;

                // Pages are numbered from 1, and pages outside the parsed range are skipped.
                for (int pg = 1; pg <= doc.PageCount; ++pg)
                {
                    if (!PageRangeWrapper.InRange(ref pages, pg))
                    {
                        continue;
                    }

                    doc.PageNumber = pg;
                    doc.Rendering.SaveAppend = saveAppend;
                    // One resolution value is used for both axes, so 300 gives a 300 by 300 dpi
                    // raster.
                    doc.Rendering.DotsPerInchX = resolution;
                    doc.Rendering.DotsPerInchY = resolution;
                    doc.Rendering.ColorSpace = ABCpdf10.XRendering.ColorSpaceType.CMYK;
                    doc.Rendering.SaveAlpha = saveAlpha;
                    doc.Rendering.BitsPerChannel = 8;
                    doc.Rendering.SaveCompression = ABCpdf10.XRendering.Compression.Deflate;
                    
                    // The external profile is only applied when a path is given; otherwise the
                    // renderer's default CMYK output profile is used.
                    if (!externalIccProfile.IsNullOrEmpty())
                    {
                        doc.Rendering.IccOutput = externalIccProfile;
                    }

                    // JPEG holds a single image, so the first in-range page goes to the temporary
                    // TIFF and the loop stops.
                    if (outType == FileType.Jpeg)
                    {
                        doc.Rendering.Save(tempPath);
                        break;
                    }

                    doc.Rendering.Save(to);
                    saveAppend = true;                    
                }

                if (outType == FileType.Jpeg)
                {
                    gpiw = new GPImageWrapper();
                    // Loading in the native colour space and leaving the profile untouched keeps
                    // the rendered CMYK pixels and embedded ICC data unchanged for the re-save.
                    gpiw.LoadInNativeColorspace = true;
                    gpiw.ColorProfileAction = ColorProfileAction.DoNotTouch;
                    gpiw.Create();

                    RC res = gpiw.LoadFromFile(tempPath);
                    if (res != RC.eOK)
                    {
                        return res;
                    }

                    // The save settings are passed as INI-style keys, which set the target path,
                    // JPEG format, 32-bit CMYK pixels, the same resolution and embedding of the
                    // ICC profile.
                    IniFile attrs = new IniFile();
                    attrs.SetString("Image", "OutFilepath", to);
                    attrs.SetInt("Image", "PictureFormat", (int)Utils.FileType.Jpeg);
                    attrs.SetInt("Image", "PixelType", (int)Utils.Gfx.PixelType.PT_32BPP_CMYK);
                    attrs.SetFloat("Image", "XRes", (decimal)resolution);
                    attrs.SetFloat("Image", "YRes", (decimal)resolution);
                    attrs.SetBool("Image", "SaveICC", true);

                    res = gpiw.SaveToFile(attrs);
                    if (res != RC.eOK)
                    {
                        return res;
                    }
                }

                return Utils.RC.eOK;
            }
            catch (Exception ex)
            {
                // Exceptions are only logged here, and control then falls through to the eFailure
                // return after the finally block.
                if (log != null)
                {
                    log.Error(ex.ToString());
                }
            }
            finally
            {
                // The finally block runs on every exit, including the early error returns, so both
                // native wrappers are released whichever path was taken.
                if (gpiw != null)
                {
                    gpiw.Dispose();
                }
                if (doc != null)
                {
                    doc.Dispose();
                }
            }
            return Utils.RC.eFailure;
        }
    }
}
