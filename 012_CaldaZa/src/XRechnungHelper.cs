/*
 * Converts an XML file to HTML by running two XSLT stylesheets in a row through Saxon: the first
 * turns the source XML into an intermediate XML document, and the second renders that document as
 * HTML. FillHelperInfo declares Xml-to-Html support for the ConvertFile procedure. ConvertFile
 * reads the stylesheet paths from the loading settings, chains two SaxonXmlConverter calls and
 * writes the HTML to a path built by Common.GenerateFilePath. Each transform creates its own Saxon
 * Processor, so no Saxon state is kept between calls.
 */
using System;
using System.Xml;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Saxon.Api;
using Utils;
using static CaldaZa.ITaskProc;

namespace CaldaZa
{
    public class XRechnungHelper : CHelperBase
    {
        // *************************************************************
        // *************************************************************
        // ******************* CHelperBase methods *********************
        // *************************************************************
        // *************************************************************
        /// <summary>
        /// Konstruktor
        /// </summary>
        public XRechnungHelper(string helperFolder, CGlobalSettings gs, CPrintersAbilities pa)
        {
            // Registers the helper under its runtime type name, so a derived class registers under
            // its own name.
            InitHelperBase(GetType().Name, helperFolder, gs, pa);
        }

        // *************************************************************
        // *************************************************************
        // ******************* CHelperBase methods *********************
        // *************************************************************
        // *************************************************************
        public override Utils.RC FillHelperInfo(AppsInfo appInfo, CHelperInfo dataExchange, CLoadingSettings ls)
        {
            // For any other procedure the file type lists stay untouched and HELPER_LOADED is
            // returned instead of NO_ERROR.
            if (dataExchange.procedureID == EProcID.ConvertFile)
            {
                dataExchange.srcFilesList = new List<EFileType> { EFileType.Xml };
                dataExchange.dstFilesList = new List<EFileType> { EFileType.Html };
                return Utils.RC.NO_ERROR;
            }
            return Utils.RC.HELPER_LOADED;
        }

        public override void Dispose()
        {
        }

        public override Utils.RC ConvertFile(ref Convert_DataExchange dataExchange, CLoadingSettings ls)
        {
            LogMethodEntry();
            // A missing or empty folder setting makes both SaxonXmlConverter calls return null,
            // and the UTF-8 decode of that null result then throws ArgumentNullException.
            string xslFolderPath = (string)ls.GetValue("xRechnung.XslFolder");
            string xslFilePath_Xml = (string)ls.GetValue("xRechnung.Xsl2XRFile");
            string xslFilePath_Html = (string)ls.GetValue("xRechnung.Xsl2HTMLFile");
            byte[] xmlBytes = System.IO.File.ReadAllBytes(dataExchange.sFile);
            byte[] xsl2XrBytes = System.IO.File.ReadAllBytes(xslFilePath_Xml);
            byte[] xsl2HtmlBytes = System.IO.File.ReadAllBytes(xslFilePath_Html);            
            // The order matters: the second stylesheet reads the first one's output, and both
            // resolve relative references against the same folder.
            byte[] xr_res = SaxonXmlConverter(xmlBytes, xsl2XrBytes, xslFolderPath);
            byte[] html_res = SaxonXmlConverter(xr_res, xsl2HtmlBytes, xslFolderPath);
            // The bytes are decoded as UTF-8 whatever encoding the HTML stylesheet declares in its
            // output.
            string sHtmlText = System.Text.Encoding.UTF8.GetString(html_res);
            // Создать выходной путь
            CHTMLSaveSettings htmlSaveSettings = (CHTMLSaveSettings)dataExchange.SaveSettings;
            string sExt = Common.GetFileExt(htmlSaveSettings);            
            // With the Overwrite action, a file already present at the generated path is replaced.
            PathGeneratorInfo pgi = new PathGeneratorInfo(ExistingFileActions.Overwrite, dataExchange.sFile,
                                                        sExt, 0, htmlSaveSettings.sOutFolder, 0, "", "");
            string sResFilePath = null;
            // When path generation returns false, nothing is written, yet an entry with length 0
            // is still added and NO_ERROR is returned.
            if (!Common.GenerateFilePath(pgi, m_logFilepath, dataExchange.mw, ref sResFilePath, 2048))
            {
                dataExchange.saOutFilesList.Add(new CFileData(sResFilePath, 0L, new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
                return Utils.RC.NO_ERROR;
            }
            // This WriteAllText overload writes UTF-8 without a byte order mark.
            System.IO.File.WriteAllText(sResFilePath, sHtmlText);
            // The length is read back from disk after the write, unlike the zero used on the
            // skipped branch.
            dataExchange.saOutFilesList.Add(new CFileData(sResFilePath, FileTools.GetFileLength(sResFilePath), new DateTime(), dataExchange.mw.Clone(), 0, new DateTime()));
            return Utils.RC.NO_ERROR;
        }        
        // *************************************************************
        // *************************************************************
        // ************************ Private ************************
        // *************************************************************
        // *************************************************************
        private byte[] SaxonXmlConverter(byte[] xml, byte[] xsl, string sXSLSFolderPath)
        {
            // Null input or an empty folder makes the method return null instead of throwing.
            if (xml == null || xsl == null || string.IsNullOrEmpty(sXSLSFolderPath))
            {
                return null;
            }

            byte[] result = null;
            Processor processor = new Processor();
            XsltCompiler compiler = processor.NewXsltCompiler();
            // DTDs in the stylesheet are parsed, but with a null XmlResolver no external DTD or
            // entity is fetched.
            System.Xml.XmlReaderSettings settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Parse, XmlResolver = null };
            using (System.IO.MemoryStream xslStream = new System.IO.MemoryStream(xsl, false))
            {
                using (System.Xml.XmlReader xslReader = System.Xml.XmlReader.Create(xslStream, settings))
                {
                    // The trailing separator makes the Uri name a directory, so relative
                    // xsl:include or xsl:import paths resolve inside it. For example, "C:\xsl"
                    // becomes "C:\xsl\", and "common.xsl" resolves to "C:\xsl\common.xsl" rather
                    // than "C:\common.xsl".
                    compiler.BaseUri = new Uri(sXSLSFolderPath.EndsWith(Path.DirectorySeparatorChar.ToString()) || sXSLSFolderPath.EndsWith(Path.AltDirectorySeparatorChar.ToString())
                        ? sXSLSFolderPath : sXSLSFolderPath + Path.DirectorySeparatorChar);
                    // The stylesheet is compiled on every call, so each ConvertFile compiles both
                    // stylesheets again.
                    Xslt30Transformer transformer = compiler.Compile(xslReader).Load30();
                    using (System.IO.MemoryStream xmlStream = new System.IO.MemoryStream(xml, false))
                    {
                        using (System.IO.MemoryStream outputStream = new System.IO.MemoryStream())
                        {
                            // The serializer writes into outputStream, and ToArray copies the
                            // bytes only after the transform has finished.
                            transformer.Transform(xmlStream, processor.NewSerializer(outputStream));
                            result = outputStream.ToArray();
                        }
                    }
                }
            }

            return result;
        }        
    }
}
