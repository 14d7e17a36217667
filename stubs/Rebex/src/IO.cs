// Replaces Rebex.IO (written from the engine's callers, not from the maker's code).
// Plain enums used by the FTP and SFTP replacements, which hand the transfers on to FluentFTP and SSH.NET.
namespace Rebex.IO
{
    /// <summary>What a multi-file transfer does with a target that already exists.
    /// Ask has no one to ask here: the file is written under a new name ("name (2).ext").</summary>
    public enum ActionOnExistingFiles
    {
        Ask,
        OverwriteAll,
        SkipAll,
        ResumeIfPossible,
    }

    public enum TransferProgressState
    {
        /// <summary>Raised at most once a second while a file's data moves.</summary>
        DataBlockTransferred,
        /// <summary>Raised when a file has been written completely.</summary>
        FileTransferred,
        /// <summary>Raised right after FileTransferred for the same file (the FTP caller records files here).</summary>
        Finished,
    }
}
