// Replaces Rebex.Net.Ftp and its item and event types (written from the engine's callers, not from the
// maker's code). Hands on to FluentFTP 55.1.0 (FTP, FTPS implicit and explicit); the multi-file logic is
// in Transfer.cs.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net;
using FluentFTP;
using Rebex.IO;

namespace Rebex.Net
{
    public class FtpSettings
    {
        public bool SslAcceptAllCertificates { get; set; }

        /// <summary>The engine's EMoveMode (All, FilesOnly): whether a move also removes emptied folders.</summary>
        public Enum MultiFileMoveMode { get; set; }
    }

    public class FtpItem : RemoteItem
    {
        internal FtpItem(RemoteEntry e) : base(e) { }
    }

    public class FtpItemCollection : ReadOnlyCollection<FtpItem>
    {
        internal FtpItemCollection(IList<FtpItem> items) : base(items) { }
    }

    public class FtpTransferProgressChangedEventArgs : TransferProgressEventArgs
    {
        internal FtpTransferProgressChangedEventArgs(string targetPath, long bytes, TransferProgressState state) : base(targetPath, bytes, state) { }
    }

    public class FtpProblemDetectedEventArgs : ProblemEventArgs
    {
        internal FtpProblemDetectedEventArgs(string remotePath, string localPath, Exception exception) : base(remotePath, localPath, exception) { }
    }

    public class Ftp : IDisposable
    {
        sealed class Fs : RemoteFs
        {
            readonly FtpClient _c;

            internal Fs(FtpClient c) { _c = c; }

            // a missing folder is an error, as on SFTP (FluentFTP lists it as empty)
            internal override List<RemoteEntry> List(string dir) =>
                (string.IsNullOrEmpty(dir) || _c.DirectoryExists(dir) ? _c.GetListing(string.IsNullOrEmpty(dir) ? _c.GetWorkingDirectory() : dir)
                  : throw new System.IO.IOException("List of '" + dir + "' failed: no such folder"))
                  .Select(i => new RemoteEntry
                  {
                      Name = i.Name,
                      Path = i.FullName,
                      IsDirectory = i.Type == FtpObjectType.Directory,
                      IsFile = i.Type == FtpObjectType.File,
                      IsLink = i.Type == FtpObjectType.Link,
                      Length = i.Size,
                      Modified = i.Modified == DateTime.MinValue ? (DateTime?)null : i.Modified,
                  })
                  .ToList();

            internal override void Download(string remotePath, string localPath, long offset, Action<long> progress)
            {
                FtpStatus status = _c.DownloadFile(localPath, remotePath, offset > 0 ? FtpLocalExists.Resume : FtpLocalExists.Overwrite,
                                                   FtpVerify.None, p => progress(p.TransferredBytes));
                if (status == FtpStatus.Failed)
                    throw new System.IO.IOException("Download of '" + remotePath + "' failed: " + _c.LastReply.Message);
            }

            internal override void Upload(string localPath, string remotePath, long offset, Action<long> progress)
            {
                FtpStatus status = _c.UploadFile(localPath, remotePath, offset > 0 ? FtpRemoteExists.Resume : FtpRemoteExists.Overwrite,
                                                 false, FtpVerify.None, p => progress(p.TransferredBytes));
                if (status == FtpStatus.Failed)
                    throw new System.IO.IOException("Upload of '" + remotePath + "' failed: " + _c.LastReply.Message);
            }

            internal override long? RemoteLength(string path) => _c.FileExists(path) ? _c.GetFileSize(path) : (long?)null;
            internal override bool DirectoryExists(string path) => _c.DirectoryExists(path);
            internal override void CreateDirectory(string path) => _c.CreateDirectory(path);
            internal override void DeleteFile(string path) => _c.DeleteFile(path);
            // Rebex removes an empty folder only (RMD); FluentFTP's DeleteDirectory removes its files and subfolders first
            internal override void DeleteDirectory(string path)
            {
                FtpReply reply = _c.Execute("RMD " + path);
                if (!reply.Success)
                    throw new System.IO.IOException("Remove of '" + path + "' failed: " + reply.Message);
            }
        }

        FtpClient _client;

        public FtpSettings Settings { get; } = new FtpSettings();

        /// <summary>The engine's EFtpTransferMode; FluentFTP transfers in stream mode only, so it is kept, not used.</summary>
        public Enum TransferMode { get; set; }

        public event EventHandler<FtpTransferProgressChangedEventArgs> TransferProgressChanged;
        public event EventHandler<FtpProblemDetectedEventArgs> ProblemDetected;

        string Reply => _client.LastReply.Code + " " + _client.LastReply.Message;

        /// <summary>FluentFTP opens the session together with the login (it sends commands that need a
        /// logged-in user right after the greeting), so this only takes the server and the security mode;
        /// the connection is made by Login. Returns an empty string.</summary>
        public string Connect(string serverName, int serverPort, SslMode security)
        {
            _client?.Dispose();
            _client = new FtpClient(serverName, serverPort);
            _client.Config.EncryptionMode = security == SslMode.Implicit ? FtpEncryptionMode.Implicit
                                          : security == SslMode.Explicit ? FtpEncryptionMode.Explicit
                                          : FtpEncryptionMode.None;
            return "";
        }

        /// <summary>Connects, sets up TLS for FTPS, logs in; returns the server's last reply.</summary>
        public string Login(string userName, string password)
        {
            _client.Config.ValidateAnyCertificate = Settings.SslAcceptAllCertificates;
            _client.Credentials = new NetworkCredential(userName, password);
            _client.Connect();
            return Reply;
        }

        public string GetCurrentDirectory() => _client.GetWorkingDirectory();

        public void ChangeDirectory(string path) => _client.SetWorkingDirectory(path);

        public FtpItemCollection GetList() => new FtpItemCollection(new Fs(_client).List("").Select(e => new FtpItem(e)).ToList());

        public bool DirectoryExists(string path) => _client.DirectoryExists(path);

        public void CreateDirectory(string path) => _client.CreateDirectory(path);

        public void RemoveDirectory(string path) => new Fs(_client).DeleteDirectory(path);

        Transfer NewTransfer(Enum traversalMode, Enum transferMethod, ActionOnExistingFiles action) =>
            new Transfer(new Fs(_client), traversalMode, transferMethod, action, Settings.MultiFileMoveMode,
                (target, bytes, state) => TransferProgressChanged?.Invoke(this, new FtpTransferProgressChangedEventArgs(target, bytes, state)),
                (remote, local, ex) => ProblemDetected?.Invoke(this, new FtpProblemDetectedEventArgs(remote, local, ex)));

        /// <summary>remotePath is a file, a folder or a mask ("dir/*.pdf"); traversalMode and transferMethod
        /// are the engine's ETraversalMode and ETransferMethod.</summary>
        public void Download(string remotePath, string localDirectoryPath, Enum traversalMode, Enum transferMethod, ActionOnExistingFiles actionOnExistingFiles) =>
            NewTransfer(traversalMode, transferMethod, actionOnExistingFiles).Download(remotePath, localDirectoryPath);

        public void Upload(string localPath, string remoteDirectoryPath, Enum traversalMode, Enum transferMethod, ActionOnExistingFiles actionOnExistingFiles) =>
            NewTransfer(traversalMode, transferMethod, actionOnExistingFiles).Upload(localPath, remoteDirectoryPath);

        public string Disconnect()
        {
            _client.Disconnect();
            return Reply;
        }

        public void Dispose() => _client?.Dispose();
    }
}
