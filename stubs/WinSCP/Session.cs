// Stand-in for WinSCP's .NET assembly (not served by NuGet here): the Session calls that the
// connector makes, doing real FTP and explicit FTPS through FluentFTP and SFTP through SSH.NET.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using FluentFTP;
using Renci.SshNet;

namespace WinSCP
{
    public enum Protocol
    {
        Sftp,
        Ftp
    }

    public enum FtpSecure
    {
        None,
        Explicit
    }

    public enum TransferMode
    {
        Binary
    }

    public class TransferOptions
    {
        public TransferMode TransferMode { get; set; }
    }

    public class SessionOptions
    {
        public Protocol Protocol { get; set; }
        public FtpSecure FtpSecure { get; set; }
        public string HostName { get; set; }
        public int PortNumber { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
        public bool GiveUpSecurityAndAcceptAnySshHostKey { get; set; }
        public TimeSpan Timeout { get; set; } = TimeSpan.FromSeconds(15);
    }

    public class TransferOperationResult
    {
        internal Exception Fehler { get; set; }

        public void Check()
        {
            if (Fehler != null)
                throw new SessionRemoteException(Fehler.Message, Fehler);
        }
    }

    public class SessionRemoteException : Exception
    {
        public SessionRemoteException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>
    /// Holds only Name and IsDirectory. WinSCP's RemoteFileInfo also has FullName, Length,
    /// LastWriteTime and more.
    /// </summary>
    public class RemoteFileInfo
    {
        public string Name { get; set; }
        public bool IsDirectory { get; set; }
    }

    public class RemoteDirectoryInfo
    {
        public List<RemoteFileInfo> Files { get; } = new List<RemoteFileInfo>();
    }

    public class Session : IDisposable
    {
        FtpClient ftp;
        SftpClient sftp;

        public bool Opened => (ftp != null && ftp.IsConnected) || (sftp != null && sftp.IsConnected);

        /// <summary>
        /// This stub has no SshHostKeyFingerprint, so an SFTP host key is accepted only when
        /// GiveUpSecurityAndAcceptAnySshHostKey is set. WinSCP also accepts a key that matches a
        /// given fingerprint.
        /// </summary>
        public void Open(SessionOptions options)
        {
            int timeout = (int)options.Timeout.TotalMilliseconds;
            if (options.Protocol == Protocol.Sftp)
            {
                sftp = new SftpClient(options.HostName, options.PortNumber == 0 ? 22 : options.PortNumber, options.UserName, options.Password);
                sftp.ConnectionInfo.Timeout = options.Timeout;
                sftp.HostKeyReceived += (s, e) => e.CanTrust = options.GiveUpSecurityAndAcceptAnySshHostKey;
                // SSH.NET can wait past its Timeout in the version exchange; give up after Timeout as WinSCP does
                var verbindung = Task.Run(() => sftp.Connect());
                if (!((IAsyncResult)verbindung).AsyncWaitHandle.WaitOne(options.Timeout))
                {
                    sftp.Dispose();
                    sftp = null;
                    throw new TimeoutException("Zeitüberschreitung beim Verbindungsaufbau");
                }
                verbindung.GetAwaiter().GetResult();
            }
            else
            {
                ftp = new FtpClient(options.HostName, options.UserName, options.Password, options.PortNumber == 0 ? 21 : options.PortNumber);
                ftp.Config.EncryptionMode = options.FtpSecure == FtpSecure.Explicit ? FtpEncryptionMode.Explicit : FtpEncryptionMode.None;
                ftp.Config.ValidateAnyCertificate = true;
                ftp.Config.ConnectTimeout = timeout;
                ftp.Config.ReadTimeout = timeout;
                ftp.Config.DataConnectionConnectTimeout = timeout;
                ftp.Config.DataConnectionReadTimeout = timeout;
                ftp.Connect();
            }
        }

        public void Close()
        {
            ftp?.Disconnect();
            sftp?.Disconnect();
        }

        public void Dispose()
        {
            ftp?.Dispose();
            sftp?.Dispose();
            ftp = null;
            sftp = null;
        }

        /// <summary>True for a file or a folder.</summary>
        public bool FileExists(string path)
        {
            if (sftp != null)
                return sftp.Exists(path);
            return ftp.DirectoryExists(path) || ftp.FileExists(path);
        }

        /// <summary>A plain mkdir as in WinSCP: fails if the folder already exists.</summary>
        public void CreateDirectory(string path)
        {
            if (sftp != null)
                sftp.CreateDirectory(path);
            else
            {
                var antwort = ftp.Execute("MKD " + path);
                if (!antwort.Success)
                    throw new SessionRemoteException(antwort.ErrorMessage, null);
            }
        }

        public RemoteDirectoryInfo ListDirectory(string path)
        {
            var info = new RemoteDirectoryInfo();
            if (sftp != null)
                info.Files.AddRange(sftp.ListDirectory(path).Select(f => new RemoteFileInfo { Name = f.Name, IsDirectory = f.IsDirectory }));
            else
                info.Files.AddRange(ftp.GetListing(path).Select(f => new RemoteFileInfo { Name = f.Name, IsDirectory = f.Type == FtpObjectType.Directory }));
            return info;
        }

        public TransferOperationResult PutFiles(string localPath, string remotePath, bool remove = false, TransferOptions options = null)
        {
            return Uebertrage(() =>
            {
                if (sftp != null)
                    using (var stream = File.OpenRead(localPath))
                        sftp.UploadFile(stream, remotePath, true);
                else if (ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite) != FtpStatus.Success)
                    throw new IOException("Upload fehlgeschlagen: " + remotePath);
                if (remove)
                    File.Delete(localPath);
            });
        }

        /// <summary>
        /// Copies exactly one remote file to exactly the given local path. WinSCP's GetFiles also
        /// takes wildcards and whole folders, and it treats a local path that ends in a backslash
        /// as the target folder.
        /// </summary>
        public TransferOperationResult GetFiles(string remotePath, string localPath)
        {
            return Uebertrage(() =>
            {
                if (sftp != null)
                    using (var stream = File.Create(localPath))
                        sftp.DownloadFile(remotePath, stream);
                else if (ftp.DownloadFile(localPath, remotePath, FtpLocalExists.Overwrite) != FtpStatus.Success)
                    throw new IOException("Download fehlgeschlagen: " + remotePath);
            });
        }

        public void RemoveFile(string path)
        {
            if (sftp != null)
                sftp.DeleteFile(path);
            else
                ftp.DeleteFile(path);
        }

        static TransferOperationResult Uebertrage(Action uebertragung)
        {
            var result = new TransferOperationResult();
            try
            {
                uebertragung();
            }
            catch (Exception ex)
            {
                result.Fehler = ex;
            }
            return result;
        }
    }
}
