/*
 * Opens a file as a Word document through the supplied open function, then prepares it for the
 * caller. .mht and .mhtml files first get an encoding detected, and .xml files are converted to a
 * UTF-16 copy that is opened in place of the original. After a successful open, the document is
 * activated. It is closed again if activation reports an encrypted file. Loading settings for
 * spelling display, fields, comments, markup, revisions and plain-text font are applied in
 * separate guarded steps, so a failure in one step is logged without stopping the others.
 */
using Aspose.Words;
using Aspose.Words.Saving;
using Independentsoft.Pst;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;

namespace CaldaZa
{
    internal partial class WordHelper : CPrintingBase
    {
        Utils.RC OpenFile(string sFile, HashSet<string> saPassword, out dynamic wordDoc, bool bReadOnly, OpenFileFunc openFileFuncAddress)
        {
            wordDoc = null;
            string sFileToOpen = sFile;
            // Stays -1 for every extension except .mht and .mhtml, and is passed to the open
            // function unchanged.
            int nEncoding = -1;
            string sFileExt = FileTools.GetFileExt(sFile).ToLower();
            switch (sFileExt)
            {
                case ".mht":
                case ".mhtml":
                    nEncoding = MHTHelper.GetFileEncoding(sFile);
                    break;
                case ".xml":
                    string sTempFile = FileTools.CombinePath(m_helperFolder, FileTools.GetFileNameExt(sFile));
                    // The converted copy goes into m_helperFolder under the original name, made
                    // unique so existing files there are not overwritten.
                    sFileToOpen = FileTools.CreateUnicueFileName(ref sTempFile, false, 218);
                    string sError;
                    if (!Utils.XmlHelpers.ConvertToUtf16(sFile, sFileToOpen, out sError))
                    {
                        ErrorLog("Utils.XmlHelpers.ConvertToUtf16() failed: " + sError);
                        return Utils.RC.FCTO_FILE_CONVERSION_FAILED;
                    }
                    break;
            }

            // wordDoc is passed by ref so the open function can fill it; any result other than
            // S_OK returns at once, before activation.
            var res = openFileFuncAddress(sFileToOpen, saPassword, ref wordDoc, nEncoding, bReadOnly);
            if (res != Utils.RC.S_OK)
                return res;
            else
            {
                res = ActivateDocument(wordDoc);
                // The document was opened but must not be used: Saved is set and Close(0) is
                // called so it closes without saving, and the code is still returned so the caller
                // knows why.
                if (res == Utils.RC.FCTO_ENCRYPTED_FILE_CLOSE)
                {
                    try
                    {
                        wordDoc.Saved = true;
                        wordDoc.Close(0);
                    }
                    catch (Exception x)
                    {
                        LogException(x);
                    }
                    return res;
                }
                else if (res != Utils.RC.S_OK)
                {
                    return res;
                }
            }

            // None of the guarded settings blocks below can change the result; exceptions are only
            // logged.
            try
            {
                wordDoc.ShowGrammaticalErrors = false;
                wordDoc.ShowSpellingErrors = false;
                wordDoc.Saved = true;
            }
            catch (Exception ex)
            {
                LogException(ex);
            }

            try
            {
                wordDoc.ActiveWindow.Visible = false;
            }
            catch (Exception ex1)
            {
                LogException(ex1);
            }

            try
            {
                if ((bool)loadingSettings.GetValue("DOC.UpdateFields"))
                    wordDoc.Fields.Update();

                if ((bool)loadingSettings.GetValue("DOC.SkipComments"))
                {
                    // Comments are 1-based, and each deletion shifts later items down, so the loop
                    // runs from the end, for example 3, 2, 1 for three comments.
                    for (int i = wordDoc.Comments.Count; i >= 1; i--)
                    {
                        wordDoc.Comments.Item(i).Delete();
                    }
                }

                var eMarkupMode = (ITaskProc.EDOCMarkupMode)loadingSettings.GetValue("DOC.MarkupMode");
                // AsIs leaves the window's current markup mode untouched.
                if (ITaskProc.EDOCMarkupMode.AsIs != eMarkupMode)
                    wordDoc.ActiveWindow.View.MarkupMode = eMarkupMode;

                if ((bool)loadingSettings.GetValue("DOC.HideRevisions") == true)
                {
                    var objAW = wordDoc.ActiveWindow.View;
                    // Hiding revisions shows the final view with revision and comment marks off;
                    // otherwise the marks are switched back on.
                    objAW.RevisionsView = ITaskProc.EDOCRevisionsView.wdRevisionsViewFinal;
                    objAW.ShowRevisionsAndComments = false;
                }
                else
                {
                    var objAW = wordDoc.ActiveWindow.View;
                    objAW.ShowRevisionsAndComments = true;
                }
            }
            catch (Exception ex3)
            {
                LogException(ex3, sFile);
            }

            try
            {
                if (sFileExt == ".txt")
                {
                    decimal fTextFontSize = (decimal)(double)loadingSettings.GetValue("TEXT.FontSize");
                    Color cTextColor = (Color)loadingSettings.GetValue("TEXT.Color");
                    decimal fTextLineSpacing = (decimal)(double)loadingSettings.GetValue("TEXT.LineSpacing") * fTextFontSize;
                    CLogFont logFont = (CLogFont)loadingSettings.GetValue("TEXT.LogFont");
                    int italic = (int)logFont.nFlags & 0x40;
                    // A weight above 400 (normal) counts as bold, so 700 gives bold and 400 does
                    // not.
                    bool isBold = (int)logFont.nWeight > 400;

                    // The whole story is selected so that the font settings below reach all of the
                    // text.
                    wordDoc.Application.Selection.WholeStory();
                    wordDoc.Application.Selection.Font.Size = fTextFontSize;
                    // Word expects an OLE color integer, which ColorTranslator.ToOle produces from
                    // the settings color.
                    wordDoc.Application.Selection.Font.Color = ColorTranslator.ToOle(cTextColor);
                    wordDoc.Application.Selection.Font.Bold = isBold;

                    if (!string.IsNullOrEmpty(logFont?.sFaceName))
                        wordDoc.Application.Selection.Font.Name = logFont?.sFaceName;
                }
            }
            catch (Exception ex4)
            {
                LogException(ex4, sFile);
            }
            // Returned whenever the open and the activation succeeded, even if some of the
            // settings steps failed.
            return Utils.RC.S_OK;

        }
    }
}
