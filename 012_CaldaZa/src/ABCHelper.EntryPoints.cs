/*
 * Public entry points of ABCHelper: each stores the loading settings and the data exchange's
 * macros wrapper on the instance, then passes the file to ProcessFile with a lambda that casts the
 * data exchange back and calls the matching internal routine. The settings must be stored first,
 * because internal routines such as PrintFileInternal_RF read loadingSettings. Rich-framework
 * printing builds a page list and a collage, fills per-page tray, colour and alignment tables, and
 * then lets the printer object pull pages through per-page callbacks that work from the shared
 * m_PRN_ fields set here. Signing adds a uniquely named signature field, commits it, and saves the
 * result to a generated path. FillHelperInfo reports the supported source types, destination types
 * and info modes, and can make the office formats depend on which office applications are
 * installed.
 */
using System;
using System.Collections.Generic;
using Utils;
using static CaldaZa.ITaskProc;
using System.Linq;
using WebSupergoo.ABCpdf10;
using System.Drawing.Imaging;
using System.Windows.Xps;
using System.Windows.Xps.Packaging;
using System.Drawing.Drawing2D;
using System.Drawing.Printing;
using XpsPackaging = System.Windows.Xps.Packaging;
using WpfXpsConvert = System.Windows.Xps;
using Tesseract;
using WebSupergoo.ABCpdf10.Objects;
using ABCAnnotations = WebSupergoo.ABCpdf10.Objects.Annotations;
using WebSupergoo.ABCpdf10.Operations;


namespace CaldaZa
{
    internal partial class ABCHelper : CPrintingBase
    {
        public static string m_sLicenseKey = "<ABCPDF_LICENSE_KEY>";


        /// <summary>
        /// Use Rich framework to print document
        /// </summary>
        /// <param name="abcDoc"></param>
        /// <param name="dataExchange"></param>
        /// <returns></returns>
        private RC PrintFileInternal_RF(Doc abcDoc, Print_DataExchange dataExchange)
        {
            LogMethodEntry();

            RC rc = RC.FC_TASKPROC_FAILED;

            // The page list is built from the document's page count, the range string, the reverse
            // flag (any nonzero value means reverse) and the selection mode, using the same
            // skip-repeated-pages setting as the per-page tables below; the binding, duplex and
            // remaining arguments are fixed.
            m_PRNpagesList = Common.GetPagesListFromRanges(abcDoc.PageCount, dataExchange.PrintSettings.sPageRange,
                dataExchange.PrintSettings.nReverseOrder == 0 ? false : true, dataExchange.PrintSettings.nPageRangeSelection,
                1, (bool)loadingSettings.GetValue("SkipRepeatedPages"), false, EBookletBinding.Left, Duplex.Simplex, 0);
            // A null list means the selection produced no pages, so the job stops here before any
            // printer work starts.
            if (m_PRNpagesList == null)
            {
                return RC.FC_TASKPROC_PRINT_PAGES_RANGE_IS_EMPTY;
            }

            m_PrintSettings = dataExchange.PrintSettings;

            // abcDoc is passed by ref and may come back as a different document, so the page count
            // and rendering settings below are taken from the returned document.
            rc = ABCDocumentToCollage(ref abcDoc, dataExchange);
            if (rc != RC.S_OK) return rc;

            // Per-job position and counters are reset, and the reported printed-page count starts
            // at zero so a failed job reports none.
            m_PRN_nActualPagesListPos = 0;
            m_PRN_nProcessedPagesCounter = 0;
            dataExchange.nPrintedPages = 0;

            m_PRN_abcDoc = abcDoc;
            // The total is read after the collage step, so it counts collage pages rather than
            // source pages.
            m_PRN_nTotalPageNum = m_PRN_abcDoc.PageCount;
            m_PRN_abcDoc.Rendering.DrawAnnotations = (bool)loadingSettings.GetValue("PDF.DrawAnnotations");
            // The tray, colour-mode and alignment tables are each sized to the total page count
            // and honour the same skip-repeated-pages flag as the page list.
            FillCustomTrayIDForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
            FillCustomColorModeForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));
            FillCustomAlignForPages(m_PRN_nTotalPageNum, (bool)loadingSettings.GetValue("SkipRepeatedPages"));

            // Progress is started with the number of selected pages; a false result means the
            // caller cancelled, and the job ends before anything is sent to the printer.
            if (!CHelperCallbackBase.StartGrainCallback(m_Callback, m_cbData, m_PRNpagesList.Count))
            {
                return RC.FC_TASKPROC_CANCELED;
            }

            string sJobName = Common.GetPrintJobName(dataExchange);
            // Any result other than success from the printer object is returned unchanged.
            rc = m_PrintersAbilities.Print(dataExchange.PrintSettings, sJobName,
                CreateXPSForPrinting,     // Function will be called for every page
                SetPageSource);           // Function will be called for every page
            if (rc != RC.FC_TASKPROC_SUCCESS)
            {
                return rc;
            }

            // rc is already success at this point, so this block only copies the counter into
            // nPrintedPages; with zero processed pages the method still returns success and
            // reports zero printed pages.
            if (m_PRN_nProcessedPagesCounter > 0)
            {
                dataExchange.nPrintedPages = m_PRN_nProcessedPagesCounter;
                rc = RC.FC_TASKPROC_SUCCESS;
            }

            return rc;
        }


        /// <summary>
        /// Linear scan of the document's form fields that compares names without regard to case and
        /// returns the first match, or null when none matches.
        /// </summary>
        private Field FindFormField(Doc abcDoc, string sName)
        {
            foreach (Field field in abcDoc.Form.Fields)
            {
                if (String.Compare(field.Name, sName, true) == 0)
                {
                    return field;
                }
            }
            return null;
        }

        /// <summary>
        /// To generate unique name we need to add something like (1) to the name
        /// </summary>
        /// <param name="abcPDF"></param>
        /// <param name="sTemplate">name to be used as a template</param>
        /// <returns></returns>
        private string GenerateUniqueFieldName(Doc abcPDF, string sTemplate)
        {
            // Tries the template name first, then appends " (n)" with n rising from 1; for
            // example, if "Signature" and "Signature (1)" already exist, the result is "Signature
            // (2)". Each try rescans every form field.
            int i = 0;
            string sName = sTemplate;
            while (FindFormField(abcPDF, sName) != null)
            {
                ++i;
                sName = sTemplate + " (" + i.ToString() + ")";
            }
            return sName;
        }

        /// <summary>
        /// Does nothing when there is no signature or no URL; a malformed URL makes the Uri
        /// constructor throw, which ApplySign catches and logs.
        /// </summary>
        private void SetTimestampServiceUrl(Signature mSig, string sTimestampServiceUrl)
        {
            if (null == mSig || String.IsNullOrEmpty(sTimestampServiceUrl))
            {
                return;
            }
            mSig.TimestampServiceUrl = new Uri(sTimestampServiceUrl);
        }

        /// <summary>
        /// Returns false on null input or on any exception, which is logged. It returns true
        /// otherwise, including when cd is neither of the two handled types and no signature is
        /// added.
        /// </summary>
        private bool ApplySign(ref Doc abcDoc, CCertData cd)
        {
            if (null == abcDoc || null == cd)
            {
                return false;
            }

            try
            {
                // The target page is selected first so the signature rectangle is placed on the
                // page named in cd.
                abcDoc.PageNumber = cd.nPagesNo;
                // The rectangle is copied coordinate by coordinate from cd.rc, and its String form
                // is what AddSignature receives.
                XRect mRect = new XRect
                {
                    Left = cd.rc.Left,
                    Top = cd.rc.Top,
                    Right = cd.rc.Right,
                    Bottom = cd.rc.Bottom
                };
                // A unique name keeps the new signature from clashing with an existing field, and
                // it is the key used below to look the field up again.
                string sUniqFieldName = GenerateUniqueFieldName(abcDoc, "Signature");
                ABCAnnotations.InteractiveForm mForm = new ABCAnnotations.InteractiveForm(abcDoc);
                // The signature is added as a certifying one, with its validity shown.
                mForm.Certify = true;
                mForm.ShowSignatureValidity = true;
                Type mType = cd.GetType();
                // The types are compared exactly, so a subclass of either signature-data type
                // matches neither branch.
                if (mType == typeof(CImageSignatureData))
                {
                    CImageSignatureData imgData = (CImageSignatureData)cd;
                    // The image stays inside the using block until after CommitSignature, so it is
                    // disposed only once the signature has been committed.
                    using (XImage abcImg = new XImage())
                    {
                        abcImg.SetFile(imgData.sImagePath);
                        mForm.AddSignature(mRect.String, sUniqFieldName, imgData.xCert, true, abcImg, imgData.bLockPDF);
                        // The timestamp URL is set on the newly added field, found by its unique
                        // name, before the commit.
                        SetTimestampServiceUrl((Signature)abcDoc.Form[sUniqFieldName], cd.sTimestampServiceUrl);
                        mForm.CommitSignature();
                    }
                }
                else if (mType == typeof(CTextSignatureData))
                {
                    CTextSignatureData textData = (CTextSignatureData)cd;
                    mForm.AddSignature(mRect.String, sUniqFieldName, textData.xCert, true, textData.sReason, textData.sLocation, textData.bLockPDF);
                    SetTimestampServiceUrl((Signature)abcDoc.Form[sUniqFieldName], cd.sTimestampServiceUrl);
                    mForm.CommitSignature();
                }
            }
            catch (Exception ex)
            {
                LogException(ex);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Signs the document and saves it to a generated path; the rc default means a failed path
        /// generation is reported as a save failure.
        /// </summary>
        private RC SignFileInternal(Doc abcDoc, PDFSign_DataExchange dataExchange)
        {
            // Save modified PDF
            RC rc = RC.FC_TASKPROC_SAVE_PDF_FILE_FAILED;

            // Any failure in ApplySign, including an exception, is reported as a certificate-data
            // failure.
            if (!ApplySign(ref abcDoc, dataExchange.signData))
            {
                return RC.FC_TASKPROC_GET_CERT_DATA_FAILED;
            }

            // The output path is derived from the source file name with a .pdf extension in the
            // output folder, and the overwrite mode decides how an existing file is handled.
            PathGeneratorInfo mPGInfo = new PathGeneratorInfo(dataExchange.nOverwriteExistingFile,
                dataExchange.sFile, ".pdf", 0,
                dataExchange.sOutFolder, (int)0, "", "");

            string sDstPassword = dataExchange.sDstPassword;
            // The token "{*SrcPwd}", matched without regard to case, means the output reuses the
            // source document's password.
            if (String.Compare(sDstPassword, "{*SrcPwd}", true) == 0)
            {
                sDstPassword = m_sSrcPwdValue;
            }

            string sDstPath = null;
            // The PDF is saved only when a destination path could be generated.
            if (Common.GenerateFilePath(mPGInfo, m_logFilepath, dataExchange.mw, ref sDstPath, 218))
            {
                rc = SavePDFFile(abcDoc, sDstPath, sDstPassword, default(PdfConformance));
            }
            if (rc == RC.FC_TASKPROC_SUCCESS)
            {
                // Only a successful save adds the output file to the list, with its size, a
                // default timestamp and a copy of the macros wrapper.
                dataExchange.saOutFilesList.Add(new CFileData(sDstPath, FileTools.GetFileLength(sDstPath),
                    new DateTime(), dataExchange.mw.Clone()));
            }

            return rc;
        }

        public override RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper0 = dataExchange.mw;
            return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return ConvertFileInternal(a, (Convert_DataExchange)b);
                });
        }

        public override RC GetEmbeddedFilesList(ref GetInfo_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper0 = dataExchange.mw;
            return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return GetEmbeddedFilesListInternal(a, (GetInfo_DataExchange)b);
                });
        }

        public override RC ExtractEmbeddedFiles(ref Extract_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper0 = dataExchange.mw;
            return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return ExtractEmbeddedFilesInternal(a, (Extract_DataExchange)b);
                });
        }

        /// <summary>
        /// m_nPDFPrintMode picks the printing path: the rich framework uses PrintFileInternal_RF,
        /// and every other mode uses PrintFileInternal_PD.
        /// </summary>
        public override RC PrintFile(ref Print_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper0 = dataExchange.mw;
            if (m_nPDFPrintMode == EPDFPrintAPI.eRichFramework)
            {
                return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return PrintFileInternal_RF(a, (Print_DataExchange)b);
                });
            }
            else
            {
                return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return PrintFileInternal_PD(a, (Print_DataExchange)b);
                });
            }
        }
        
        /// <summary>
        /// Rejected at once; the settings and macros wrapper are not stored.
        /// </summary>
        public override RC CombineFilesList(ref Combine_DataExchange dataExchange, CLoadingSettings ls)
        {
            return RC.FC_TASKPROC_FUNCTION_IS_NOT_SUPPORTED;
        }

        /// <summary>
        /// Signing follows the same pattern as the other entry points, with SignFileInternal doing
        /// the work.
        /// </summary>
        public override RC SignFile(ref PDFSign_DataExchange dataExchange, CLoadingSettings ls)
        {
            loadingSettings = ls;
            m_MacrosWrapper0 = dataExchange.mw;
            return ProcessFile(dataExchange,
                (a, b) =>
                {
                    return SignFileInternal(a, (PDFSign_DataExchange)b);
                });
        }

        /// <summary>
        /// Every procedure in the case list below gets the same capability set; embedded-file
        /// extraction gets PDF as its only source type, and every other procedure is reported as
        /// unsupported.
        /// </summary>
        public override RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            switch (dataExchange.procedureID)
            {
                case EProcID.GetDocInfo:
                case EProcID.ConvertFile:
                case EProcID.Print:
                case EProcID.PageResize:
                case EProcID.PageRotate:
                case EProcID.PageAutoCrop:
                case EProcID.PageCropMargins:
                case EProcID.PrintAsImage:
                case EProcID.PrintDuplex:
                case EProcID.PrintSelectSrcTray:
                case EProcID.PrintSelectSrcTrayByPaperSize:
                case EProcID.PrintInGrayscale:
                case EProcID.PrintAsCollage:
                case EProcID.PrintPaperSizeID:
                case EProcID.PrintOnSeveralSrcTrays:
                case EProcID.PrintZoomLevel:
                case EProcID.PrintInColor:
                case EProcID.PrintToFile:
                    {
                        // ABCPdfHelper supports all these formats for conversion, 
                        // some of conversion features are turned ON depend on file extension of source file
                        Dictionary<EFileType, EFileType> dictSrcFiles = new Dictionary<EFileType, EFileType>();
                        AddItem2Dict(dictSrcFiles, EFileType.Pdf);
                        AddItem2Dict(dictSrcFiles, EFileType.Xps);
                        AddItem2Dict(dictSrcFiles, EFileType.OXps);
                        AddItem2Dict(dictSrcFiles, EFileType.Png);
                        AddItem2Dict(dictSrcFiles, EFileType.Gif);
                        AddItem2Dict(dictSrcFiles, EFileType.Tiff);
                        AddItem2Dict(dictSrcFiles, EFileType.Bmp);
                        AddItem2Dict(dictSrcFiles, EFileType.Jpeg);
                        AddItem2Dict(dictSrcFiles, EFileType.Wmf);
                        AddItem2Dict(dictSrcFiles, EFileType.Html);
                        AddItem2Dict(dictSrcFiles, EFileType.Mht);
                        AddItem2Dict(dictSrcFiles, EFileType.Psd);
                        AddItem2Dict(dictSrcFiles, EFileType.Ps);
                        AddItem2Dict(dictSrcFiles, EFileType.Swf);
                        AddItem2Dict(dictSrcFiles, EFileType.Text);

                        // Office formats are added per installed application. A Microsoft Office
                        // application counts only if its version is above 12.0, or equal to 12.0
                        // with service pack 2 or later; for example, 12.0 with SP1 is excluded and
                        // 15.0 is included.
                        if (dataExchange.checkInstalledApps)
                        {
                            AppsInfo.AppItemInfo wordAppInfo = appInfo.GetAppInfo(AppId.MicrosoftOfficeWord);
                            AppsInfo.AppItemInfo excelAppInfo = appInfo.GetAppInfo(AppId.MicrosoftOfficeExcel);
                            AppsInfo.AppItemInfo powerpointAppInfo = appInfo.GetAppInfo(AppId.MicrosoftOfficePowerPoint);
                            AppsInfo.AppItemInfo libreOfficeAppInfo = appInfo.GetAppInfo(AppId.LibreOffice);
                            if (wordAppInfo != null && AppStatus.eConsist == wordAppInfo.status)
                            {
                                if (new Version(12, 0) < wordAppInfo.version ||
                                    (new Version(12, 0) == wordAppInfo.version && wordAppInfo.servicePack >= 2))
                                {
                                    // Wpd is added only through Word in this branch; LibreOffice
                                    // does not add it.
                                    AddItem2Dict(dictSrcFiles, EFileType.Doc);
                                    AddItem2Dict(dictSrcFiles, EFileType.DocX);
                                    AddItem2Dict(dictSrcFiles, EFileType.Rtf);
                                    AddItem2Dict(dictSrcFiles, EFileType.Wpd);
                                    AddItem2Dict(dictSrcFiles, EFileType.Odt);
                                }
                            }
                            if (excelAppInfo != null && AppStatus.eConsist == excelAppInfo.status)
                            {
                                if (new Version(12, 0) < excelAppInfo.version ||
                                    (new Version(12, 0) == excelAppInfo.version && excelAppInfo.servicePack >= 2))
                                {
                                    AddItem2Dict(dictSrcFiles, EFileType.Xls);
                                    AddItem2Dict(dictSrcFiles, EFileType.XlsX);
                                    AddItem2Dict(dictSrcFiles, EFileType.Ods);
                                }
                            }
                            if (powerpointAppInfo != null && AppStatus.eConsist == powerpointAppInfo.status)
                            {
                                if (new Version(12, 0) < powerpointAppInfo.version ||
                                    (new Version(12, 0) == powerpointAppInfo.version && powerpointAppInfo.servicePack >= 2))
                                {
                                    AddItem2Dict(dictSrcFiles, EFileType.Ppt);
                                    AddItem2Dict(dictSrcFiles, EFileType.PptX);
                                }
                            }
                            // LibreOffice has no version check; its presence alone adds the
                            // OpenDocument and Microsoft Office formats.
                            if (libreOfficeAppInfo != null && AppStatus.eConsist == libreOfficeAppInfo.status)
                            {
                                AddItem2Dict(dictSrcFiles, EFileType.Odp);
                                AddItem2Dict(dictSrcFiles, EFileType.Ods);
                                AddItem2Dict(dictSrcFiles, EFileType.Odt);
                                AddItem2Dict(dictSrcFiles, EFileType.Doc);
                                AddItem2Dict(dictSrcFiles, EFileType.DocX);
                                AddItem2Dict(dictSrcFiles, EFileType.Rtf);
                                AddItem2Dict(dictSrcFiles, EFileType.Ppt);
                                AddItem2Dict(dictSrcFiles, EFileType.PptX);
                                AddItem2Dict(dictSrcFiles, EFileType.Xls);
                                AddItem2Dict(dictSrcFiles, EFileType.XlsX);
                            }
                        }
                        else
                        {
                            // Without the installed-apps check, every office format is reported as
                            // supported whatever is installed.
                            AddItem2Dict(dictSrcFiles, EFileType.Doc);
                            AddItem2Dict(dictSrcFiles, EFileType.DocX);
                            AddItem2Dict(dictSrcFiles, EFileType.Rtf);
                            AddItem2Dict(dictSrcFiles, EFileType.Wpd);
                            AddItem2Dict(dictSrcFiles, EFileType.Xls);
                            AddItem2Dict(dictSrcFiles, EFileType.XlsX);
                            AddItem2Dict(dictSrcFiles, EFileType.Ppt);
                            AddItem2Dict(dictSrcFiles, EFileType.PptX);
                            AddItem2Dict(dictSrcFiles, EFileType.Odp);
                            AddItem2Dict(dictSrcFiles, EFileType.Ods);
                            AddItem2Dict(dictSrcFiles, EFileType.Odt);
                        }

                        // Only the dictionary values are copied into a new source list, in the
                        // dictionary's enumeration order.
                        List<KeyValuePair<EFileType, EFileType>> lstSrcFiles = dictSrcFiles.ToList();
                        dataExchange.srcFilesList = new List<EFileType>();
                        foreach (KeyValuePair<EFileType, EFileType> pair in lstSrcFiles)
                        {
                            dataExchange.srcFilesList.Add(pair.Value);
                        }
                        // Destination types and info modes are fixed and do not depend on the
                        // installed applications.
                        dataExchange.dstFilesList = new List<EFileType>(new EFileType[]
                        {
                            EFileType.Pdf, EFileType.Xps, EFileType.Tiff,EFileType.Png,
                            EFileType.Jpeg, EFileType.Text
                        });
                        dataExchange.getInfoMode = new List<EGetInfoMode>(new EGetInfoMode[]
                        {
                            EGetInfoMode.GetBarcodes, EGetInfoMode.GetPages,EGetInfoMode.GetNotEmptyPages,
                            EGetInfoMode.GetEmbeddedFilesList, EGetInfoMode.GetColorPages
                        });

                        return RC.FC_TASKPROC_SUCCESS;
                    }
                case EProcID.ExtractEmbeddedFiles:
                    // For extraction only the source list is set; the destination list and info
                    // modes are left as they are.
                    dataExchange.srcFilesList = new List<EFileType>(1);
                    dataExchange.srcFilesList.Add(EFileType.Pdf);
                    return RC.FC_TASKPROC_SUCCESS;
                default:
                    return RC.FC_TASKPROC_FUNCTION_IS_NOT_SUPPORTED;
            }
        }
    }
}
