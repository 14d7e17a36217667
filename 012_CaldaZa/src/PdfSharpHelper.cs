/*
 * Converts an XPS or OpenXPS file to PDF with PdfSharp's XPS converter, rendering the pages one by
 * one into a new PdfDocument. ConvertFile accepts only PDF save settings. It asks
 * Common.GenerateFilePath for the output path, then tries XPSHelper.XPS2MSXPS on the source and
 * falls back to the original file when that returns nothing. Each outcome adds an entry to
 * saOutFilesList. FillHelperInfo advertises this single XPS/OXPS-to-PDF conversion.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Pdf;
using PdfSharp.Xps.XpsModel;

namespace CaldaZa
{
    public class PdfSharpHelper : CHelperBase
    {
        /////////////////////////////////////////////////////////////////////////
        // 
        //  Constructor - destructor
        // 
        /////////////////////////////////////////////////////////////////////////
        public PdfSharpHelper(string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
        {
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }
        public override void Dispose()
        {

        }

        /////////////////////////////////////////////////////////////////////////
        // 
        //  Convert
        // 
        /////////////////////////////////////////////////////////////////////////
        public override Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
        {
            LogMethodEntry();

            // A null extension means the save settings map to no known file type, so no work is
            // done.
            string fileExt = Common.GetFileExt(dataExchange.SaveSettings);
            if (fileExt == null)
                return Utils.RC.UNKNOWN_FILE_TYPE;
            // An exact type comparison, so a subclass of CPDFSaveSettings is rejected as
            // unsupported.
            if (dataExchange.SaveSettings.GetType() == typeof(ITaskProc.CPDFSaveSettings))
            {
                ITaskProc.CPDFSaveSettings PDFSaveSettings = (ITaskProc.CPDFSaveSettings)dataExchange.SaveSettings;
                PathGeneratorInfo pgInfo = new PathGeneratorInfo(PDFSaveSettings.nOverwriteExistingFile,
                                                                    dataExchange.sFile,
                                                                    fileExt,
                                                                    0,
                                                                    PDFSaveSettings.sOutFolder,
                                                                    0, // not used
                                                                    "", "");
                string outFile = null;
                // When no path is granted, a zero-length entry is recorded and the call still
                // reports OK without converting.
                if (!Common.GenerateFilePath(pgInfo, m_logFilepath, dataExchange.mw, ref outFile, 218))
                {
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(outFile, 0, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime(), -1));
                    return Utils.RC.OK; // Overwrite_existing_file = Don't overwrite
                }

                string filepath = XPSHelper.XPS2MSXPS(dataExchange.sFile, m_helperFolder);
                // An empty result from the XPS conversion means the source file is read directly.
                if (string.IsNullOrEmpty(filepath)) filepath = dataExchange.sFile;

                try
                {
                    using (PdfDocument pdf = new PdfDocument())
                    {
                        using (FileStream fs = new FileStream(filepath, FileMode.Open, FileAccess.Read))
                        {
                            using (XpsDocument doc = XpsDocument.Open(fs))
                            {
                                PdfSharp.Xps.XpsConverter conv = new PdfSharp.Xps.XpsConverter(pdf, doc);

                                // Only the first fixed document in the package is converted. A
                                // package with no documents yields 0 pages, and an empty PDF is
                                // still saved.
                                int pages = doc.Documents.ElementAtOrDefault(0)?.PageCount ?? 0;
                                for (int i = 0; i < pages; i++)
                                {
                                    // Each page is created, rendered from the XPS page with the
                                    // same index, and closed before moving to the next one.
                                    PdfPage page = conv.CreatePage(i);
                                    conv.RenderPage(page, i);
                                    page.Close();
                                }

                                pdf.Save(outFile);
                                pdf.Close();
                                doc.Close();
                            }
                        }
                    }
            
                    // The entry carries the saved file's size on disk with default dates and -1.
                    dataExchange.saOutFilesList.Add(new ITaskProc.CFileData(
                                    outFile,
                                    FileTools.GetFileLength(outFile),
                                    new DateTime(),
                                    dataExchange.mw.Clone(),
                                    0,
                                    new DateTime(),
                                    -1));
                    return Utils.RC.OK;
                }
                catch (Exception e)
                {
                    // Any failure while reading, rendering or saving is logged against the source
                    // file and reported as CONVERSION_FAILED, with no output entry added.
                    LogException(e, dataExchange.sFile);
                    return Utils.RC.CONVERSION_FAILED;
                }
            }
            else
            {
                return Utils.RC.SAVE_SETTINGS_NOT_SUPPORTED;
            }
        }

        /////////////////////////////////////////////////////////////////////////
        // 
        // FillHelperInfo
        // 
        /////////////////////////////////////////////////////////////////////////
        public override Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls)
        {
            // Only ConvertFile is described: Xps and OXps sources to Pdf output; any other
            // procedure ID is reported unsupported.
            if (dataExchange.procedureID == ITaskProc.EProcID.ConvertFile)
            {
                dataExchange.srcFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Xps, ITaskProc. EFileType.OXps };
                dataExchange.dstFilesList = new List<ITaskProc.EFileType>() { ITaskProc.EFileType.Pdf };

                return Utils.RC.OK;
            }
            else
                return Utils.RC.SPECIFIED_PROCEDURE_DOESNT_SUPPORTED;
        }
    }
}
