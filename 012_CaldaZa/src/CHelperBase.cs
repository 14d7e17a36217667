/*
 * Defines the abstract base that every helper derives from: each operation the task processor can
 * request is a virtual method that returns RC.NotImplemented, so a concrete helper overrides only
 * the operations it supports. FillHelperInfo is the one abstract member, so every helper must
 * describe itself. A helper must call InitHelperBase from its constructor before use, because that
 * call sets up logging through HelperNGBase and stores the global settings that overrides read.
 */
using System.Net.Mail;

using Utils;

namespace CaldaZa
{
  /// <summary>
  /// CHelperBase class.
  /// </summary>
  public abstract class CHelperBase : HelperNGBase
  {
    /// <summary>
    /// Global settings given to InitHelperBase; subclasses read values from it, such as the timeout
    /// used when running external programs.
    /// </summary>
    protected ITaskProc.CGlobalSettings globalSettings;
    /// <summary>
    /// Loading settings are not set here; an override stores the ls argument it receives, as
    /// ImageMagickHelper.ConvertFile does, so the field stays null until then.
    /// </summary>
    protected ITaskProc.CLoadingSettings loadingSettings;

    #region Public: helper interface implementation methods

    /// <summary>
    /// Abstract, so each helper must fill dataExchange with what it supports for a procedure and
    /// return an RC; a helper that supports nothing can return RC.NotImplemented.
    /// </summary>
    public abstract Utils.RC FillHelperInfo(Utils.AppsInfo appInfo, ITaskProc.CHelperInfo dataExchange, ITaskProc.CLoadingSettings ls);

    /// <summary>
    /// Methods that take dataExchange by ref let an override assign a new value that the caller
    /// then sees; the ones without ref can only change the object passed in.
    /// </summary>
    public virtual Utils.RC CalculateTotalPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CalculateColorPagesQuantity(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC FillColorInfoPageList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetPageSizes(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    /// <summary>
    /// Unlike the page-count methods above, this one takes dataExchange without ref, so an override
    /// reports results only by changing that object.
    /// </summary>
    public virtual Utils.RC GetNotEmptyPages(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetBarcodes(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetEmbeddedFilesList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetBookmarkList(ref ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetNormalizedPageRange(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC ExtractEmbeddedFiles(ref ITaskProc.Extract_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    /// <summary>
    /// HTTPHelper leaves this default in place; ImageMagickHelper overrides it to run an external
    /// converter.
    /// </summary>
    public virtual Utils.RC ConvertFile(ref ITaskProc.Convert_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC PrintFile(ref ITaskProc.Print_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC UploadSFTPItems(ITaskProc.SFTP_UploadItems_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    /// <summary>
    /// Overridden by HTTPHelper, which builds and posts a multipart form.
    /// </summary>
    public virtual Utils.RC UploadHTTPItems(ITaskProc.HTTP_Upload_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC UploadFTPItems(ITaskProc.FTP_UploadItems_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC SendSMTPMessages(ITaskProc.SMTP_SendMessages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    /// <summary>
    /// Two PrintFiles overloads differ only by the data exchange type, so the compiler picks one
    /// from the type of the argument.
    /// </summary>
    public virtual Utils.RC PrintFiles(ref ITaskProc.PrintList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC PrintFiles(ref ITaskProc.CombineAndPrintList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC OCRFile(ITaskProc.OCR_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetMessagesList(ITaskProc.IMAP_MessagesList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetPOP3Messages(ITaskProc.POP3_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetIMAPMessages(ITaskProc.IMAP_Messages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CheckConnection(ITaskProc.IMAP_CheckConnection_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CheckMailBoxSettings(ITaskProc.POP3_CheckMailBoxSettings_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CheckSMTPConnection(ITaskProc.SMTP_SendMessages_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CollageFilesList(ITaskProc.Collage_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC DeletePOP3Messages(ITaskProc.POP3_MessagesDelete_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC DoIMAPMessageActions(ITaskProc.IMAP_MessagesActions_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetDocumentIdMetadata(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetFileMetadata(ITaskProc.GetInfo_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetFilesList(ITaskProc.GetList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetFoldersList(ITaskProc.IMAP_FoldersList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetSFTPItems(ITaskProc.SFTP_Items_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetFTPItems(ITaskProc.FTP_Items_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetFTPItemsList(ITaskProc.FTP_ItemsList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetSFTPItemsList(ITaskProc.SFTP_ItemsList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetPOP3MessageInfoList(ITaskProc.POP3_MessageInfoList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC CombineFilesList(ref ITaskProc.Combine_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    /// <summary>
    /// SignFile is overloaded the same way, once for the PDF signing exchange and once for the
    /// general signing exchange.
    /// </summary>
    public virtual Utils.RC SignFile(ref ITaskProc.PDFSign_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC SignFile(ref ITaskProc.Sign_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    public virtual Utils.RC GetPrintProfilesList(ITaskProc.PrintProfilesList_DataExchange dataExchange, ITaskProc.CLoadingSettings ls)
    {
      return Utils.RC.NotImplemented;
    }

    #endregion

    /// <summary>
    /// Call once from the derived constructor. The helper name is usually the concrete type's name,
    /// so it appears in every log record. The printer abilities argument is accepted but not stored
    /// here.
    /// </summary>
    public virtual void InitHelperBase(string helperName, string helperFolder, ITaskProc.CGlobalSettings gs, CPrintersAbilities pa)
    {
      // The log file path comes from the global settings, so all helpers built with the same
      // settings write to the same log.
      this.InitHelperNG(helperName, helperFolder, gs.m_sLogFilePath);
      this.globalSettings = gs;
    }

    /// <summary>
    /// Static, so this one FilesInfo instance is shared by every helper in the process.
    /// </summary>
    public static FilesInfo m_FileInfo = new FilesInfo();
  }
}
