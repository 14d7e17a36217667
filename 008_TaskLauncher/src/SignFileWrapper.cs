/*
 * Signs a PDF according to an INI request and reports the outcome. It reads the input path and
 * output settings from the "Query" section and signer data from each section whose name starts
 * with "SigningFileData_". Every signer is expanded over its page range and grouped by page. The
 * result is handed to tlc.tpImpl.SignFile as one exchange object. Errors return a specific RC and
 * fill errorDetails. Exceptions are logged, and the RC last held is returned.
 */
using System.Collections.Generic;
using CaldaZa;
using global::TaskProcessor.Communicator;
using Utils;

using CSignerData = CaldaZa.AsposePDFSigner.CSignerData;

namespace TaskLauncher
{
    class SignFileWrapper
    {
        readonly TLCore tlc;
        readonly TPLog log;

        internal SignFileWrapper()
        {
            tlc = TLCore.Instance;
            log = tlc.log;
        }

        /// <summary>
        /// On success the INI is emptied and refilled with only Result/Retcode, and its text
        /// becomes result; on any other code, result is left untouched.
        /// </summary>
        internal RC SignFile(IniFile ini, ref string result, ref string errorDetails)
        {
            RC rc = SignFile(ini, ref errorDetails);
            if (rc == RC.SignFile_OK)
            {
                ini.Clear();
                ini.SetInt("Result", "Retcode", (int)rc);
                result = ini.ToString();
            }
            return rc;
        }

        internal RC SignFile(IniFile ini, ref string errorDetails)
        {
            // Starts at the zero value and is filled only by GetFileType through the ref argument.
            FileType ft = 0;
            List<int> pages = null;

            RC rc = RC.SignFile_UnkError;
            try
            {
                string filepath = ini.GetString("Query", "Filepath");
                if (filepath.IsNullOrEmpty())
                    return RC.SignFile_BadInputFile;

                // I. Validate/process input data

                if (tlc.fileInfo.GetFileType(filepath, ref ft) != RC.GetFileType_OK || ft != FileType.FileTypePDF)
                {
                    // The assignment inside the call both sets the out-going error text and logs
                    // it; the same pattern is used for every early return below.
                    log.Warning(errorDetails = "You can only sign PDF files!");
                    return RC.SignFile_ShallOnlySignPDF;
                }

                List<string> sections = ini.EnumSections("SigningFileData_");
                if (sections == null || sections.IsEmpty())
                {
                    log.Error(errorDetails = "No signature information available");
                    return RC.SignFile_NoData;
                }

                // The page count bounds the page-range parsing below, so a file whose count can't
                // be read is rejected before any signer data is examined.
                int pagesCount = tlc.Fiwr.FastGetPagesCount(filepath);
                if (pagesCount < 1)
                {
                    log.Error(errorDetails = "Unable to get file page count");
                    return RC.SignFile_Error;
                }

                // Carries everything the signing backend needs: the source file, save settings
                // that always cover all pages and overwrite existing output, the timestamp service
                // settings, and the per-page signer list filled in below.
                ITaskProc.Sign_DataExchange h = new ITaskProc.Sign_DataExchange
                {
                    sFile = filepath,
                    helperID = ITaskProc.EHelperID.Helper_SaveFiles,
                    mw = new MacrosWrapper { srcFilepath = filepath, outFileNameTemplate = "{SrcFileName}.{DstFileExt}" },
                    SaveSettings = new ITaskProc.CPDFSaveSettings
                    {
                        sPageRange = "all", // always process all pages
                        sOutFolder = ini.GetString("Query", "OutFolder"),
                        nOverwriteExistingFile = ITaskProc.ExistingFileActions.Overwrite
                    },
                    sTimeStampServerUrl = ini.GetString("Query", "tsa_timeStampServerUrl", "http://timestamp.digicert.com"),
                    sBasicAuthCredentials = ini.GetString("Query", "tsa_basicAuthCredentials"),
                    lstPagesToSign = new List<System.Tuple<int, List<CSignerData>>>(),
                    OnFirstSigning = OnFirstSigning
                };

                // grouping by page numbers

                var toSign = new Dictionary<int, List<System.Tuple<Tp_SignerData, Tp_SignerCustomAppearance>>>();

                foreach (string section in sections)
                {
                    // The custom appearance is read only when the signer data parsed, thanks to
                    // the short-circuit; either one failing aborts the whole request, even if
                    // other sections are valid.
                    Tp_SignerData sd = Tp_SignerData.FromIni(ini, section);
                    Tp_SignerCustomAppearance sca;

                    if (sd == null || ((sca = Tp_SignerCustomAppearance.FromIni(ini, section)) == null))
                    {
                        log.Error(errorDetails = "Invalid signing data");
                        return RC.SignFile_NoData;
                    }

                    // pages is reused across sections through ref, and a range that parses but
                    // yields no page is rejected the same as a malformed one.
                    if (!PageRangeWrapper.FromStringToIndexes(sd.pageRange, pagesCount, ref pages, true) || pages.IsNullOrEmpty())
                    {
                        log.Error(errorDetails = "Invalid page range: \"" + sd.pageRange + "\"");
                        return RC.SignFile_InvalidPageRange;
                    }

                    // Pages stay keyed by the parsed index. A signer listed for indexes 0 and 2,
                    // plus another for index 2, gives key 0 → [A] and key 2 → [A, B].
                    for (int i = 0; i < pages.Count; i++)
                    {
                        int page = pages[i];
                        if (!toSign.ContainsKey(page))
                            toSign[page] = new List<System.Tuple<Tp_SignerData, Tp_SignerCustomAppearance>>();
                        toSign[page].Add(new System.Tuple<Tp_SignerData, Tp_SignerCustomAppearance>(sd, sca));
                    }
                }

                // II. Execute main action
                foreach(var pagesId in toSign)
                {
                    // Each signer becomes its own entry holding a one-element list, so two signers
                    // on one page produce two entries with the same page number.
                    foreach(var sigData in pagesId.Value)
                    {
                        Tp_SignerData sd = sigData.Item1;
                        Tp_SignerCustomAppearance sca = sigData.Item2;

                        if (sca.signatureImage.FileExists())
                        {
                            using (System.Drawing.Image img = System.Drawing.Image.FromFile(sca.signatureImage))
                            {
                                double imgWidthPt = (double)Common.Pixels2PDF(img.Width, (decimal)img.HorizontalResolution);
                                double imgHeightPt = (double)Common.Pixels2PDF(img.Height, (decimal)img.VerticalResolution);
                            }
                        }

                        CSignerData sdata = new CSignerData();
                        sdata.m_SignerSettings.Assign(sd);
                        sdata.m_CustomAppearanceSettings.Assign(sca);

                        // Indexes are converted here by adding one, so key 2 is passed as page 3.
                        h.lstPagesToSign.Add(new System.Tuple<int, List<CSignerData>>(
                            pagesId.Key + 1, new List<CSignerData>(1) { sdata }));

                    }
                }

                rc = tlc.tpImpl.SignFile(ref h);

                if (rc == RC.SignFile_OK)
                    tlc.con.Ok("Signing Ok\n");
                else
                {
                    tlc.con.Error("Signing failed: \"" + rc.GetDescription() + "\"\n");
                    // Passes true for tpLogMustExists, so a missing helper log is reported as a
                    // warning when verbosity allows the append.
                    log.TryAppendFromTPHelperLog_IfVerbose(rc, true);
                }
            }
            catch (System.Exception e)
            {
                log.Error(e.ToString());
            }

            return rc;
        }

        /// <summary>
        /// Callback handed to the signing backend through OnFirstSigning; in non-standalone mode
        /// the invisible window is made active only when cnt is 0.
        /// </summary>
        void OnFirstSigning(int cnt)
        {
            if (!tlc.IsStandalone)
                tlc.tlapp.SetInvisibleWindowActive(cnt == 0);
        }
    }
}
