namespace TaskLauncher.TaskProcessor.Communicator
{
    /// <summary> Print settings of TaskLauncher's print-list jobs ([Query] keys of PrintFileList). </summary>
    internal static class PrintSettings
    {
        /// <summary> [Query] PrintDocumentOnFrontSideInDuplex: when a document starts on the front side of a sheet. </summary>
        internal enum PrintDocumentOnFrontSideInDuplex
        {
            Auto = 0,
            Always = 1,
            ForFirstPageOnly = 2,
        }
    }

    /// <summary> [F_n] CoverPageType of an additional page of a print list: the tray it is taken from. </summary>
    internal enum CoverPageType
    {
        Cover = 0,
        CoverWithDate = 1,
        AttachmentCover = 2,
        Placeholder = 3,
        AttachmentFirstPage = 4,
        AttachmentFirstPageWithDate = 5,
        FolderCover = 6,
    }
}
