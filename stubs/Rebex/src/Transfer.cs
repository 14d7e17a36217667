// Replaces the multi-file transfer logic of Rebex's Ftp and Sftp (written from the engine's callers, not
// from the maker's code): masks, traversal modes, copy or move, what to do with existing files.
// The single-file work is handed on to FluentFTP 55.1.0 (Ftp) and SSH.NET 2026.0.1 (Sftp) through RemoteFs.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Rebex.IO;

namespace Rebex.Net
{
    // The engine passes its own enums (ITaskProc.ETraversalMode, ETransferMethod, EMoveMode); they are
    // read by member name into these.
    internal enum TraversalMode { Recursive, NonRecursive, MatchFilesShallow, MatchFilesDeep }
    internal enum TransferMethod { Copy, Move }
    internal enum MoveMode { All, FilesOnly }

    internal sealed class RemoteEntry
    {
        internal string Name, Path;
        internal bool IsDirectory, IsFile, IsLink;
        internal long Length;
        internal DateTime? Modified;
    }

    /// <summary>What the transfer logic needs of a server; "" stands for the current directory.</summary>
    internal abstract class RemoteFs
    {
        internal abstract List<RemoteEntry> List(string dir);
        internal abstract void Download(string remotePath, string localPath, long offset, Action<long> progress);
        internal abstract void Upload(string localPath, string remotePath, long offset, Action<long> progress);
        /// <summary>The file's length, or null when there is no such file.</summary>
        internal abstract long? RemoteLength(string path);
        internal abstract bool DirectoryExists(string path);
        internal abstract void CreateDirectory(string path);
        internal abstract void DeleteFile(string path);
        internal abstract void DeleteDirectory(string path);
    }

    /// <summary>A file or folder on the server (FtpItem, SftpItem).</summary>
    public abstract class RemoteItem
    {
        internal RemoteItem(RemoteEntry e)
        {
            Name = e.Name;
            IsDirectory = e.IsDirectory;
            IsFile = e.IsFile;
            IsLink = e.IsLink;
            Length = e.Length;
            LastWriteTime = e.Modified;
        }

        public string Name { get; }
        public bool IsDirectory { get; }
        public bool IsFile { get; }
        public bool IsLink { get; }
        public long Length { get; }
        public DateTime? LastWriteTime { get; }
    }

    /// <summary>Progress of one file of a transfer (Ftp and Sftp).</summary>
    public abstract class TransferProgressEventArgs : EventArgs
    {
        internal TransferProgressEventArgs(string targetPath, long bytes, TransferProgressState state)
        {
            TargetPath = targetPath;
            CurrentFileBytesTransferred = bytes;
            TransferState = state;
        }

        public string TargetPath { get; }
        public long CurrentFileBytesTransferred { get; }
        public TransferProgressState TransferState { get; }
    }

    /// <summary>A file of a transfer that failed (Ftp and Sftp).</summary>
    public abstract class ProblemEventArgs : EventArgs
    {
        internal ProblemEventArgs(string remotePath, string localPath, Exception exception)
        {
            RemotePath = remotePath;
            LocalPath = localPath;
            Exception = exception;
        }

        public string RemotePath { get; }
        public string LocalPath { get; }
        public Exception Exception { get; }
    }

    internal sealed class Transfer
    {
        readonly RemoteFs _fs;
        readonly TraversalMode _mode;
        readonly TransferMethod _method;
        readonly ActionOnExistingFiles _action;
        readonly MoveMode _moveMode;
        readonly Action<string, long, TransferProgressState> _progress;
        readonly Action<string, string, Exception> _problem;
        readonly HashSet<string> _madeDirs = new HashSet<string>();
        DateTime _lastTick = DateTime.UtcNow;

        internal Transfer(RemoteFs fs, Enum traversalMode, Enum transferMethod, ActionOnExistingFiles action, Enum moveMode,
                          Action<string, long, TransferProgressState> progress, Action<string, string, Exception> problem)
        {
            _fs = fs;
            _mode = EnumArg.As(traversalMode, TraversalMode.Recursive);
            _method = EnumArg.As(transferMethod, TransferMethod.Copy);
            _action = action;
            _moveMode = EnumArg.As(moveMode, MoveMode.All);
            _progress = progress;
            _problem = problem;
        }

        static bool HasWildcard(string s) => s.IndexOfAny(new[] { '*', '?' }) >= 0;

        static Regex Mask(string pattern) =>
            new Regex("^" + Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);

        internal static string Combine(string dir, string name) =>
            string.IsNullOrEmpty(dir) ? name : dir.EndsWith("/") ? dir + name : dir + "/" + name;

        bool Deep => _mode == TraversalMode.Recursive || _mode == TraversalMode.MatchFilesDeep;

        /// <summary>"name (2).ext", "name (3).ext" ... the first that does not exist.</summary>
        static string Unique(string path, Func<string, bool> exists)
        {
            int slash = Math.Max(path.LastIndexOf('/'), path.LastIndexOf('\\'));
            int dot = path.LastIndexOf('.');
            if (dot <= slash + 1)
                dot = path.Length;
            for (int n = 2; ; n++)
            {
                string candidate = path.Substring(0, dot) + " (" + n + ")" + path.Substring(dot);
                if (!exists(candidate))
                    return candidate;
            }
        }

        void Tick(string target, long bytes)
        {
            if ((DateTime.UtcNow - _lastTick).TotalSeconds < 1)
                return;
            _lastTick = DateTime.UtcNow;
            _progress(target, bytes, TransferProgressState.DataBlockTransferred);
        }

        void Done(string target, long bytes)
        {
            _progress(target, bytes, TransferProgressState.FileTransferred);
            _progress(target, bytes, TransferProgressState.Finished);
        }

        Exception Fail(string remote, string local, Exception ex)
        {
            _problem(remote, local, ex);
            return ex;
        }

        // ---------------- download ----------------

        internal void Download(string remotePath, string localDir)
        {
            Directory.CreateDirectory(localDir);
            int slash = remotePath.LastIndexOf('/');
            string dir = slash < 0 ? "" : slash == 0 ? "/" : remotePath.Substring(0, slash);
            string pattern = remotePath.Substring(slash + 1);
            if (pattern.Length == 0)
                pattern = "*";

            if (HasWildcard(pattern))
            {
                DownloadMatching(dir, localDir, Mask(pattern));
                return;
            }
            RemoteEntry entry = _fs.List(dir).FirstOrDefault(e => e.Name == pattern);
            if (entry == null)
                throw Fail(remotePath, localDir, new FileNotFoundException("Remote path not found: '" + remotePath + "'."));
            if (entry.IsDirectory)
                DownloadTree(entry.Path, Path.Combine(localDir, entry.Name), Deep);
            else
                DownloadFile(entry, localDir);
        }

        void DownloadMatching(string dir, string localDir, Regex mask)
        {
            foreach (RemoteEntry e in _fs.List(dir))
            {
                if (e.IsDirectory)
                {
                    if (_mode == TraversalMode.Recursive && mask.IsMatch(e.Name))
                        DownloadTree(e.Path, Path.Combine(localDir, e.Name), true);
                    else if (_mode == TraversalMode.MatchFilesDeep)
                        DownloadMatching(e.Path, Path.Combine(localDir, e.Name), mask);
                }
                else if (e.IsFile && mask.IsMatch(e.Name))
                    DownloadFile(e, localDir);
            }
        }

        void DownloadTree(string dir, string localDir, bool deep)
        {
            Directory.CreateDirectory(localDir);
            foreach (RemoteEntry e in _fs.List(dir))
            {
                if (e.IsDirectory)
                {
                    if (deep)
                        DownloadTree(e.Path, Path.Combine(localDir, e.Name), true);
                }
                else if (e.IsFile)
                    DownloadFile(e, localDir);
            }
            if (_method == TransferMethod.Move && _moveMode == MoveMode.All)
            {
                try { _fs.DeleteDirectory(dir); } catch (Exception) { /* not empty: it stays */ }
            }
        }

        void DownloadFile(RemoteEntry entry, string localDir)
        {
            Directory.CreateDirectory(localDir);
            string local = Path.Combine(localDir, entry.Name);
            long offset = 0;
            if (File.Exists(local))
            {
                switch (_action)
                {
                    case ActionOnExistingFiles.SkipAll:
                        return;
                    case ActionOnExistingFiles.ResumeIfPossible:
                        long have = new FileInfo(local).Length;
                        if (have == entry.Length)
                            return;
                        if (have < entry.Length)
                            offset = have;
                        break;
                    case ActionOnExistingFiles.Ask:
                        local = Unique(local, File.Exists);
                        break;
                }
            }
            try
            {
                _fs.Download(entry.Path, local, offset, n => Tick(local, n));
                Done(local, new FileInfo(local).Length);
                if (_method == TransferMethod.Move)
                    _fs.DeleteFile(entry.Path);
            }
            catch (Exception ex)
            {
                throw Fail(entry.Path, local, ex);
            }
        }

        // ---------------- upload ----------------

        internal void Upload(string localPath, string remoteDir)
        {
            string dir = Path.GetDirectoryName(localPath);
            if (string.IsNullOrEmpty(dir))
                dir = ".";
            string pattern = Path.GetFileName(localPath);
            if (pattern.Length == 0)
                pattern = "*";

            if (HasWildcard(pattern))
                UploadMatching(dir, remoteDir, Mask(pattern));
            else if (Directory.Exists(localPath))
                UploadTree(localPath, Combine(remoteDir, Path.GetFileName(localPath.TrimEnd('/', '\\'))), Deep);
            else if (File.Exists(localPath))
                UploadFile(localPath, remoteDir);
            else
                throw Fail(remoteDir, localPath, new FileNotFoundException("Local path not found: '" + localPath + "'.", localPath));
        }

        void UploadMatching(string dir, string remoteDir, Regex mask)
        {
            foreach (string file in Directory.GetFiles(dir))
                if (mask.IsMatch(Path.GetFileName(file)))
                    UploadFile(file, remoteDir);
            foreach (string sub in Directory.GetDirectories(dir))
            {
                string name = Path.GetFileName(sub);
                if (_mode == TraversalMode.Recursive && mask.IsMatch(name))
                    UploadTree(sub, Combine(remoteDir, name), true);
                else if (_mode == TraversalMode.MatchFilesDeep)
                    UploadMatching(sub, Combine(remoteDir, name), mask);
            }
        }

        void UploadTree(string dir, string remoteDir, bool deep)
        {
            EnsureDir(remoteDir);
            foreach (string file in Directory.GetFiles(dir))
                UploadFile(file, remoteDir);
            if (deep)
                foreach (string sub in Directory.GetDirectories(dir))
                    UploadTree(sub, Combine(remoteDir, Path.GetFileName(sub)), true);
            if (_method == TransferMethod.Move && _moveMode == MoveMode.All && !Directory.EnumerateFileSystemEntries(dir).Any())
                Directory.Delete(dir);
        }

        void EnsureDir(string remoteDir)
        {
            if (string.IsNullOrEmpty(remoteDir) || remoteDir == "/" || remoteDir == "." || !_madeDirs.Add(remoteDir))
                return;
            if (!_fs.DirectoryExists(remoteDir))
                _fs.CreateDirectory(remoteDir);
        }

        void UploadFile(string localPath, string remoteDir)
        {
            string remote = Combine(remoteDir, Path.GetFileName(localPath));
            long length = new FileInfo(localPath).Length;
            long offset = 0;
            try
            {
                EnsureDir(remoteDir);
                long? existing = _fs.RemoteLength(remote);
                if (existing.HasValue)
                {
                    switch (_action)
                    {
                        case ActionOnExistingFiles.SkipAll:
                            return;
                        case ActionOnExistingFiles.ResumeIfPossible:
                            if (existing.Value == length)
                                return;
                            if (existing.Value < length)
                                offset = existing.Value;
                            break;
                        case ActionOnExistingFiles.Ask:
                            remote = Unique(remote, p => _fs.RemoteLength(p).HasValue);
                            break;
                    }
                }
                _fs.Upload(localPath, remote, offset, n => Tick(remote, n));
                Done(remote, length);
                if (_method == TransferMethod.Move)
                    File.Delete(localPath);
            }
            catch (Exception ex)
            {
                throw Fail(remote, localPath, ex);
            }
        }
    }
}
