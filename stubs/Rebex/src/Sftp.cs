// Replaces Rebex.Net.Sftp, SshPrivateKey and the SFTP item and event types (written from the engine's
// callers, not from the maker's code). Hands on to SSH.NET 2026.0.1; the multi-file logic is in Transfer.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Rebex.IO;
using Renci.SshNet;
using Renci.SshNet.Sftp;

namespace Rebex.Net
{
    public class SshPrivateKey
    {
        readonly string _path, _password;

        public SshPrivateKey(string keyFile, string password)
        {
            _path = keyFile;
            _password = password;
        }

        internal PrivateKeyFile Open() =>
            string.IsNullOrEmpty(_password) ? new PrivateKeyFile(_path) : new PrivateKeyFile(_path, _password);
    }

    public class SftpSettings
    {
        /// <summary>The engine's EMoveMode (All, FilesOnly): whether a move also removes emptied folders.</summary>
        public Enum MultiFileMoveMode { get; set; }
    }

    public class SftpItem : RemoteItem
    {
        internal SftpItem(RemoteEntry e) : base(e) { }
    }

    public class SftpItemCollection : ReadOnlyCollection<SftpItem>
    {
        internal SftpItemCollection(IList<SftpItem> items) : base(items) { }
    }

    public class SftpTransferProgressChangedEventArgs : TransferProgressEventArgs
    {
        internal SftpTransferProgressChangedEventArgs(string targetPath, long bytes, TransferProgressState state) : base(targetPath, bytes, state) { }
    }

    public class SftpProblemDetectedEventArgs : ProblemEventArgs
    {
        internal SftpProblemDetectedEventArgs(string remotePath, string localPath, Exception exception) : base(remotePath, localPath, exception) { }
    }

    public class Sftp : IDisposable
    {
        sealed class Fs : RemoteFs
        {
            readonly SftpClient _c;

            internal Fs(SftpClient c) { _c = c; }

            internal override List<RemoteEntry> List(string dir) =>
                _c.ListDirectory(string.IsNullOrEmpty(dir) ? _c.WorkingDirectory : dir)
                  .Where(f => f.Name != "." && f.Name != "..")
                  .Select(f => new RemoteEntry
                  {
                      Name = f.Name,
                      Path = f.FullName,
                      IsDirectory = f.IsDirectory,
                      IsFile = f.IsRegularFile,
                      IsLink = f.IsSymbolicLink,
                      Length = f.Length,
                      Modified = f.LastWriteTime,
                  })
                  .ToList();

            static void Copy(Stream from, Stream to, long done, Action<long> progress)
            {
                var buffer = new byte[81920];
                int n;
                while ((n = from.Read(buffer, 0, buffer.Length)) > 0)
                {
                    to.Write(buffer, 0, n);
                    progress(done += n);
                }
            }

            internal override void Download(string remotePath, string localPath, long offset, Action<long> progress)
            {
                using (SftpFileStream remote = _c.OpenRead(remotePath))
                using (var local = new FileStream(localPath, offset > 0 ? FileMode.Append : FileMode.Create, FileAccess.Write))
                {
                    remote.Seek(offset, SeekOrigin.Begin);
                    Copy(remote, local, offset, progress);
                }
            }

            internal override void Upload(string localPath, string remotePath, long offset, Action<long> progress)
            {
                using (var local = File.OpenRead(localPath))
                using (SftpFileStream remote = _c.Open(remotePath, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write))
                {
                    local.Seek(offset, SeekOrigin.Begin);
                    remote.Seek(offset, SeekOrigin.Begin);
                    Copy(local, remote, offset, progress);
                }
            }

            internal override long? RemoteLength(string path)
            {
                if (!_c.Exists(path))
                    return null;
                SftpFileAttributes a = _c.GetAttributes(path);
                return a.IsDirectory ? (long?)null : a.Size;
            }

            internal override bool DirectoryExists(string path) => _c.Exists(path) && _c.GetAttributes(path).IsDirectory;
            internal override void CreateDirectory(string path) => _c.CreateDirectory(path);
            internal override void DeleteFile(string path) => _c.DeleteFile(path);
            internal override void DeleteDirectory(string path) => _c.DeleteDirectory(path);
        }

        string _host;
        int _port;
        SftpClient _client;

        public SftpSettings Settings { get; } = new SftpSettings();

        public event EventHandler<SftpTransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<SftpProblemDetectedEventArgs> ProblemDetected;

        /// <summary>SSH.NET opens the session together with the authentication, so the connection is
        /// made by Login.</summary>
        public void Connect(string serverName, int serverPort)
        {
            // Nothing is contacted here, so a wrong host or port only fails at Login, and
            // IsConnected stays false until then; Rebex's Connect opens the connection itself and
            // throws at that point.
            _host = serverName;
            _port = serverPort;
        }

        void Open(string userName, params AuthenticationMethod[] methods)
        {
            _client?.Dispose();
            _client = new SftpClient(new ConnectionInfo(_host, _port, userName, methods));
            _client.Connect();
        }

        public void Login(string userName, string password) =>
            Open(userName, new PasswordAuthenticationMethod(userName, password ?? ""));

        public void Login(string userName, string password, SshPrivateKey privateKey) =>
            Open(userName, new PasswordAuthenticationMethod(userName, password ?? ""),
                           new PrivateKeyAuthenticationMethod(userName, privateKey.Open()));

        public void Login(string userName, SshPrivateKey privateKey) =>
            Open(userName, new PrivateKeyAuthenticationMethod(userName, privateKey.Open()));

        public bool IsConnected => _client != null && _client.IsConnected;

        public string GetCurrentDirectory() => _client.WorkingDirectory;

        public void ChangeDirectory(string path) => _client.ChangeDirectory(path);

        public SftpItemCollection GetList() => GetList("");

        public SftpItemCollection GetList(string path) =>
            new SftpItemCollection(new Fs(_client).List(path).Select(e => new SftpItem(e)).ToList());

        public bool DirectoryExists(string path) => new Fs(_client).DirectoryExists(path);

        public void CreateDirectory(string path) => _client.CreateDirectory(path);

        public void RemoveDirectory(string path) => _client.DeleteDirectory(path);

        Transfer NewTransfer(Enum traversalMode, Enum transferMethod, ActionOnExistingFiles action) =>
            new Transfer(new Fs(_client), traversalMode, transferMethod, action, Settings.MultiFileMoveMode,
                (target, bytes, state) => TransferProgressChanged?.Invoke(this, new SftpTransferProgressChangedEventArgs(target, bytes, state)),
                (remote, local, ex) => ProblemDetected?.Invoke(this, new SftpProblemDetectedEventArgs(remote, local, ex)));

        /// <summary>remotePath is a file, a folder or a mask ("dir/*.pdf"); traversalMode and transferMethod
        /// are the engine's ETraversalMode and ETransferMethod.</summary>
        public void Download(string remotePath, string localDirectoryPath, Enum traversalMode, Enum transferMethod, ActionOnExistingFiles actionOnExistingFiles) =>
            NewTransfer(traversalMode, transferMethod, actionOnExistingFiles).Download(remotePath, localDirectoryPath);

        public void Upload(string localPath, string remoteDirectoryPath, Enum traversalMode, Enum transferMethod, ActionOnExistingFiles actionOnExistingFiles) =>
            NewTransfer(traversalMode, transferMethod, actionOnExistingFiles).Upload(localPath, remoteDirectoryPath);

        public void Disconnect() => _client?.Disconnect();

        public void Dispose() => _client?.Dispose();
    }
}
