/*
 * Exposes an SFTP server through the sync engine's storage-device interface by wrapping an SSH.NET
 * SftpClient. Initialize must run first: it loads the saved list of trusted hosts, builds a client
 * that signs in with either a password or a private key, and checks the server's host key against
 * that list while Connect runs. The other methods turn backslash paths into forward-slash SFTP
 * paths and call the client. Failures are reported as StorageDeviceErrorCode values through
 * ExceptionToErrorCode, or as error-carrying folder and file info objects. Close disconnects the
 * client and discards it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using SyncFolder.Win32Task.Services;
using Renci.SshNet;
using Renci.SshNet.Common;
using Renci.SshNet.Sftp;
using File = System.IO.File;
using SyncFolder.Model;

namespace SyncFolder.Win32Task.Services
{
    public class SFTPStorageDevice : IStorageDevice
    {
        /// <summary>
        /// Null until Initialize runs and again after Close. The other methods use it without a
        /// null check, so calls made in those states fail inside their try blocks.
        /// </summary>
        private SftpClient _sftpClient;
        /// <summary>
        /// Known host/key pairs. The HostKeyReceived handler matches entries on the "host:port"
        /// string and on the colon-separated hex key.
        /// </summary>
        private List<TrustedHost> _trustedHosts = new List<TrustedHost>();
        /// <summary>
        /// Set to true at the start of each Initialize and cleared by the host-key handler when the
        /// key is unknown. The connection catch block reads it to tell a rejected host key from
        /// other failures.
        /// </summary>
        private bool _hostKeyTrusted;

        public bool HasMassStorageSupport => false;
        public bool CanCopyToStream { get; }
        public long MaxReadStreamLimit { get; }
        public long PartialReadChunkSize { get; }
        public string LastError { get; private set; }
        public string Name { get; private set; }
        /// <summary>
        /// Set to the server's working directory after a successful connect. GetRootDirectories
        /// lists from here.
        /// </summary>
        public string SftpRootDirectory { get; private set; } = "";
        /// <summary>
        /// Set, together with HostFingerprints, only when the received key is not trusted. HostKey,
        /// by contrast, is refreshed on every key received.
        /// </summary>
        public string HostKeyAlgorithm { get; private set; }
        public string HostKey { get; private set; }
        public string[] HostFingerprints { get; private set; }
        public string AccountName { get; private set; }

        public SFTPStorageDevice(string name)
        {
            Name = name;
        }
     
        #region Initialize
        public AuthenticateRequestResult Initialize(string host, int port, string account, string password, string privKeyFilePathName, string privKeyPassphrase)
        {
            // This replaces the name given to the constructor.
            Name = host; // temporary set name as host string
            AccountName = account;
            _hostKeyTrusted = true;
            // The result starts as Error, so a Connect that returns without IsConnected leaves it
            // as Error with no code or message.
            var requestResult = new AuthenticateRequestResult { AuthState = AuthenticateRequestResult.SignInState.Error };
            try
            {
                // The trusted list lives in the app's local data folder, which
                // Windows.Storage.ApplicationData provides.
                var trustedHostsPath = Windows.Storage.ApplicationData.Current.LocalFolder.Path + "\\trusted_hosts.json";
                if (File.Exists(trustedHostsPath))
                {
                    var serializer = new DataContractJsonSerializer(typeof(List<TrustedHost>));
                    using (FileStream stream = File.OpenRead(trustedHostsPath))
                    {
                        // Replaces the whole list. If the file is missing, the list already held,
                        // which is empty at first, is kept.
                        _trustedHosts = (List<TrustedHost>)serializer.ReadObject(stream);
                        stream.Close();                        
                    }
                }
                if (string.IsNullOrEmpty(privKeyFilePathName))
                {
                    _sftpClient = new SftpClient(host, port, account, password);
                }
                else
                {
                    // The key file is opened only while PrivateKeyFile reads it. An empty
                    // passphrase picks the constructor that takes no passphrase.
                    using (var stream = new FileStream(privKeyFilePathName, FileMode.Open, FileAccess.Read))
                    {
                        var key = string.IsNullOrEmpty(privKeyPassphrase) ? new PrivateKeyFile(stream) : new PrivateKeyFile(stream, privKeyPassphrase);
                        var authentication = new PrivateKeyAuthenticationMethod(account, key);
                        var connectionInfo = new ConnectionInfo(host, port, account, authentication);
                        _sftpClient = new SftpClient(connectionInfo);
                    }
                }
                // The handler must be attached before Connect, because the host key arrives during
                // the handshake.
                _sftpClient.HostKeyReceived += _sftpClient_HostKeyReceived;
                _sftpClient.Connect();
                if (_sftpClient.IsConnected)
                {
                    requestResult.AuthState = AuthenticateRequestResult.SignInState.Success;
                    SftpRootDirectory = _sftpClient.WorkingDirectory;
                }
            }
            catch (SshConnectionException e)
            {
                // A key the handler marks untrusted makes the connection fail with
                // SshConnectionException. The handler has cleared _hostKeyTrusted by then, so the
                // result is HostKeyError. Other connection failures keep _hostKeyTrusted true and
                // report Error.
                requestResult.AuthState = _hostKeyTrusted ? AuthenticateRequestResult.SignInState.Error : AuthenticateRequestResult.SignInState.HostKeyError;
                requestResult.ErrorCode = e.HResult;
                requestResult.ErrorMessage = e.Message;
            }
            catch (Exception ex)
            {
                requestResult.AuthState = AuthenticateRequestResult.SignInState.Error;
                requestResult.ErrorCode = ex.HResult;
                requestResult.ErrorMessage = ex.Message;
            }
            return requestResult;
        }

        /// <summary>
        /// Can be called more than once. The second call finds _sftpClient null and does nothing.
        /// </summary>
        public void Close()
        {
            if (_sftpClient != null)
            {
                if (_sftpClient.IsConnected)
                {
                    _sftpClient.Disconnect();
                }
                _sftpClient.Dispose();
                _sftpClient = null;
            }
        }

        private void _sftpClient_HostKeyReceived(object sender, HostKeyEventArgs e)
        {
            // Raw key bytes as uppercase hex joined by colons, for example bytes 0x0A and 0xFF
            // give "0A:FF". This is the form compared with TrustedHost.HostKey.
            HostKey = BitConverter.ToString(e.HostKey).Replace('-', ':');
            // Lookup key such as "host:22", built from the connection's host and port.
            var serverAddressAndPort = string.Format("{0}:{1}", _sftpClient.ConnectionInfo.Host, _sftpClient.ConnectionInfo.Port);
            // Both the address and the key must match. The same host with a different key is
            // treated as untrusted.
            if (_trustedHosts.Any(h => h.ServerAddressAndPort == serverAddressAndPort && h.HostKey == HostKey))
            {
                e.CanTrust = true;
                return;
            }
            e.CanTrust = false;
            _hostKeyTrusted = false;
            HostKeyAlgorithm = string.Format("{0} {1}", e.HostKeyName, e.KeyLength * 8);
            // Base64 of a SHA-256 over the raw key bytes, padding included.
            var sha256 = Convert.ToBase64String(new SHA256Managed().ComputeHash(e.HostKey));
            // MD5 fingerprint in lowercase hex with colons, unlike the uppercase HostKey.
            var md5 = BitConverter.ToString(e.FingerPrint).ToLower().Replace('-', ':');
            HostFingerprints = new string[] { "SHA-256: " + sha256, "MD5: " + md5 };
        }
        #endregion

        #region DirectoryCreate
        public IStorageDeviceFolderInfo DirectoryCreate(string pathName, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            // CreateDirectoryRecursively repeats this replacement at every level, because its own
            // parent paths come back from Path.GetDirectoryName.
            string sftpPath = pathName.Replace('\\', '/');   // SFTP use '/' as separator
            return CreateDirectoryRecursively(sftpPath, createdDateTime, modifiedDateTime);
        }

        /// <summary>
        /// Climbs toward the root until an existing directory is found, then creates each missing
        /// level on the way back. For example, "/a/b/c" with only "/a" existing creates "/a/b" and
        /// then "/a/b/c". A null parent, reached above the root, throws in Replace and comes back
        /// as an error info.
        /// </summary>
        private SFTPStorageDeviceFolderInfo CreateDirectoryRecursively(string pathName, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            SFTPStorageDeviceFolderInfo dirObject = null;
            try
            {
                // Path.GetDirectoryName returns backslash paths on Windows, so the parent path
                // from the previous level must be converted again.
                string dirPath = pathName.Replace('\\', '/');
                if (!_sftpClient.Exists(dirPath))
                {
                    string parentDirPath = Path.GetDirectoryName(pathName);
                    dirObject = CreateDirectoryRecursively(parentDirPath, createdDateTime, modifiedDateTime);
                    // If the parent could not be produced, this level is not created and the
                    // parent's error info is returned for it.
                    if (dirObject.Exists)
                    {
                        _sftpClient.CreateDirectory(dirPath);
                        // Only the modified time, converted to UTC, is applied; failures here are
                        // ignored.
                        SetLastWriteDateTimeUtc(dirPath, modifiedDateTime.ToUniversalTime());
                        dirObject = GetDirObjectInfo(pathName);
                    }
                }
                else
                {
                    dirObject = GetDirObjectInfo(pathName);
                }
            }
            catch (Exception e)
            {
                // Within directory creation a missing path maps to PathError rather than
                // ItemNotFound, and it gets a fixed message.
                var errCode = e is SftpPathNotFoundException ? StorageDeviceErrorCode.PathError : ExceptionToErrorCode(e);
                var msg = errCode == StorageDeviceErrorCode.PathError ? "Can't create directory for the given path" : e.Message;
                dirObject = new SFTPStorageDeviceFolderInfo(this, pathName, errCode, msg);
            }
            return dirObject;
        }
        #endregion

        #region GetDirectory
        public IStorageDeviceFolderInfo GetDirectory(string path)
        {
            return GetDirObjectInfo(path);
        }
        #endregion

        #region GetFile
        public IStorageDeviceFileInfo GetFile(string filePathName)
        {
            StorageDeviceErrorCode errorCode;
            var sftpFile = GetFileObjectInfo(filePathName, out errorCode);
            // A missing file, or a failed listing, gives a file info that wraps null, with
            // ItemNotFound or the listing's error.
            return new SFTPStorageDeviceFileInfo(this, sftpFile, null, errorCode == StorageDeviceErrorCode.None ? StorageDeviceErrorCode.ItemNotFound : errorCode);
        }
        #endregion

        #region GetRootDirectories
        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            // A lookup failure is not checked here. GetDirectories on the returned info reports
            // any error through errCode.
            var srcDirObject = GetDirectory(SftpRootDirectory);
            var filters = new List<string>(); // never mind errors - simply return no directory
            return srcDirObject.GetDirectories("*", SearchOption.TopDirectoryOnly, filters, out errCode);
        }
        #endregion

        #region OpenRead
        /// <summary>
        /// Returns null instead of throwing and leaves the message in LastError. CopyFile reads
        /// LastError from the source device when it gets null.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName)
        {
            var sftpPath = sourceFilePathName.Replace('\\', '/');
            try
            {
                return _sftpClient.OpenRead(sftpPath);
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return null;

        }

        public Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets)
        {
            throw new NotSupportedException();
        }
        #endregion

        #region CopyFile
        public StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, System.Threading.CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// Reads the source file from any device through its OpenRead and uploads it in one
        /// UploadFile call. It then sets the remote modified time.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, System.Threading.CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            errMsg = null;
            hResult = 0;
            var success = false;
            try
            {
                using (Stream remoteFileStream = srcDevice.OpenRead(sourceFilePathName))
                {
                    if (remoteFileStream != null)
                    {
                        var remotePath = destinationFilePathName.Replace('\\', '/');
                        // With allowOverwrite false, an existing destination makes UploadFile
                        // throw, and the copy reports CopyFailed.
                        _sftpClient.UploadFile(remoteFileStream, remotePath, allowOverwrite);
                        var attrs = _sftpClient.GetAttributes(remotePath);
                        // Sets LastWriteTime from modifiedDateTime as given, whereas
                        // SetLastWriteDateTimeUtc works with the UTC property.
                        attrs.LastWriteTime = modifiedDateTime;
                        _sftpClient.SetAttributes(remotePath, attrs);
                        success = true;
                        errMsg = "";
                    }
                    else
                    {
                        errMsg = srcDevice.LastError;
                    }
                }
            }
            catch (Exception e)
            {
                errMsg = e.Message;
            }
            // Success gives None. A failure whose message starts "The session is not open" gives
            // DeviceHasDisconnected, and any other failure gives CopyFailed.
            return !success ? (errMsg.StartsWith("The session is not open") ? StorageDeviceErrorCode.DeviceHasDisconnected : StorageDeviceErrorCode.CopyFailed) : StorageDeviceErrorCode.None;
        }
        #endregion

        #region ExceptionHandling
        public static StorageDeviceErrorCode ExceptionToErrorCode(Exception e)
        {
            // Only a connection-level failure or a message starting "The session is not open"
            // counts as a disconnect. Any other SSH error falls through to the test below.
            if (e is SshConnectionException || e.Message.StartsWith("The session is not open"))
            {
                return StorageDeviceErrorCode.DeviceHasDisconnected;
            }
            // Anything but a missing path becomes UnhandledException.
            if (e is SftpPathNotFoundException)
            {
                return StorageDeviceErrorCode.ItemNotFound;
            }
            return StorageDeviceErrorCode.UnhandledException;
        }
        #endregion

        #region GetFileInfoObject
        /// <summary>
        /// Reads the path's attributes and uses the UTC last-write time for both the created and
        /// modified values. Any failure becomes a folder info that carries the mapped code and
        /// message, so callers never get an exception from here.
        /// </summary>
        public SFTPStorageDeviceFolderInfo GetDirObjectInfo(string pathName)
        {
            try
            {
                var dirPath = pathName.Replace('\\', '/');
                var attrs = _sftpClient.GetAttributes(dirPath);
                return new SFTPStorageDeviceFolderInfo(this, pathName, attrs.LastWriteTimeUtc, attrs.LastWriteTimeUtc);
            }
            catch (Exception e)
            {
                var errCode = ExceptionToErrorCode(e);
                return new SFTPStorageDeviceFolderInfo(this, pathName, errCode, e.Message);
            }
        }

        /// <summary>
        /// Lists the parent directory and returns the regular file whose name matches exactly. A
        /// missing parent directory is turned into None, so null with None means "not found", while
        /// null with another code means the listing failed.
        /// </summary>
        public SftpFile GetFileObjectInfo(string pathName, out StorageDeviceErrorCode errorCode)
        {
            errorCode = StorageDeviceErrorCode.None;
            try
            {
                var dirPath = Path.GetDirectoryName(pathName);
                var fileName = Path.GetFileName(pathName);
                var dirObjects = _sftpClient.ListDirectory(dirPath.Replace('\\', '/'));
                return dirObjects.FirstOrDefault(i => i.IsRegularFile && i.Name == fileName);
            }
            catch (Exception e)
            {
                errorCode = ExceptionToErrorCode(e);
                if (errorCode == StorageDeviceErrorCode.ItemNotFound)
                    errorCode = StorageDeviceErrorCode.None;
            }
            return null;
        }
        #endregion

        #region GetChildItems
        /// <summary>
        /// Returns null on failure, with a code from ExceptionToErrorCode and a prefixed message in
        /// LastError. The listing comes straight from the server and can include "." and "..",
        /// which DeleteDirectory skips.
        /// </summary>
        public IEnumerable<SftpFile> GetListing(string pathName, out StorageDeviceErrorCode errorCode)
        {
            try
            {
                var list = _sftpClient.ListDirectory(pathName.Replace('\\', '/'));
                errorCode = StorageDeviceErrorCode.None;
                return list;
            }
            catch (Exception e)
            {
                errorCode = ExceptionToErrorCode(e);
                LastError = $"Received failure - Description: {e.Message}";
            }
            return null;
        }
        #endregion

        #region Rename
        /// <summary>
        /// newName is joined to the item's current parent, so the item is renamed in place. For
        /// example, "/data/a.txt" with "b.txt" becomes "\data\b.txt" through GetDirectoryName and
        /// Combine, and then "/data/b.txt".
        /// </summary>
        public StorageDeviceErrorCode Rename(string pathName, string newName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                var dirPath = Path.GetDirectoryName(pathName);
                var newPath = Path.Combine(dirPath, newName);
                _sftpClient.RenameFile(pathName.Replace('\\', '/'), newPath.Replace('\\', '/'));
                return StorageDeviceErrorCode.None;
            }
            catch (Exception ex)
            {
                errorMsg = ex.Message;
                return ExceptionToErrorCode(ex);
            }
        }
        #endregion

        #region DeleteFile
        public StorageDeviceErrorCode DeleteFile(string pathName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                _sftpClient.DeleteFile(pathName.Replace('\\', '/'));
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return ExceptionToErrorCode(e);
            }
        }
        #endregion

        #region DeleteDirectory
        /// <summary>
        /// When recursive, removes files and subdirectories depth-first before the directory
        /// itself, because the directory must be empty to delete.
        /// </summary>
        public StorageDeviceErrorCode DeleteDirectory(bool recursive, string pathName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                var dirPath = pathName.Replace('\\', '/');
                if (recursive)
                {
                    foreach (var item in _sftpClient.ListDirectory(dirPath))
                    {
                        if (item.Name != "." && item.Name != "..")
                        {
                            if (item.IsDirectory)
                            {
                                // The nested call's return code is not checked, and each nested
                                // call overwrites errorMsg. If anything is left behind, the final
                                // DeleteDirectory on this directory throws and that error is
                                // returned.
                                DeleteDirectory(true, item.FullName, out errorMsg);
                            }
                            else
                            {
                                _sftpClient.DeleteFile(item.FullName);
                            }
                        }
                    }
                }
                _sftpClient.DeleteDirectory(dirPath);
                return StorageDeviceErrorCode.None;

            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return ExceptionToErrorCode(e);
            }
        }
        #endregion

        #region SetLastWriteDateTimeUtc
        /// <summary>
        /// Reads the current attributes and writes back only the changed time. Any failure, such as
        /// a missing path, is swallowed, so callers get no sign that the time was not set.
        /// </summary>
        public void SetLastWriteDateTimeUtc(string pathName, DateTime lastWriteDateTimeUtc)
        {
            try
            {
                var dirPath = pathName.Replace('\\', '/');
                var attrs = _sftpClient.GetAttributes(dirPath);
                attrs.LastWriteTimeUtc = lastWriteDateTimeUtc;
                _sftpClient.SetAttributes(dirPath, attrs);
            }
            catch (Exception)
            {
                // ignored
            }
        }
        #endregion
    }
}
