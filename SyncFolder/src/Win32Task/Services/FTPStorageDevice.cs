/*
 * Connects to an FTP or FTPS server through FluentFTP and exposes it as an IStorageDevice, so
 * callers can list, download, upload, rename and delete items on it. Initialize must succeed
 * before any file operation. It loads the trusted certificate list, builds the client and routes
 * TLS certificate checks through _ftpClient_ValidateCertificate, whose verdict decides whether a
 * failed handshake is reported as CertificateError. Callers pass paths with backslashes, and each
 * method turns them into '/' before calling the server. Failures are not thrown back: they become
 * StorageDeviceErrorCode values, LastError text or info objects with Exists false.
 */
using FluentFTP;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.IO.Compression;
using System.Runtime.Serialization.Json;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using SyncFolder.Win32Task.Extensions;
using Windows.Storage;

namespace SyncFolder.Win32Task.Services
{
    public class FTPStorageDevice : IStorageDevice
    {
        /// <summary>
        /// Set by Initialize, replaced on each probe in GetTLSVersions and set to null by Close;
        /// every file operation uses whichever client is current, so it must be a connected,
        /// logged-in one.
        /// </summary>
        private FtpClient _ftpClient;
        /// <summary>
        /// Starts true in each Initialize and is set false only by the validation handler when the
        /// server's certificate is not in _trustedCerts; Initialize's catch blocks read it to
        /// choose CertificateError over other states.
        /// </summary>
        private bool _certTrusted;
        /// <summary>
        /// True only from the start of a TLS Initialize until the handler first runs or Connect
        /// returns; the handler consults the trusted list only while this is set and clears it at
        /// once, so a later validation on the same client keeps Accept false.
        /// </summary>
        private bool _certValidationPending;
        /// <summary>
        /// Loaded from trusted_certs.json; a certificate is accepted when an entry has the same
        /// host:port, compared ignoring case, and exactly the same thumbprint string.
        /// </summary>
        private List<TrustedCert> _trustedCerts = new List<TrustedCert>();

        /// <summary>
        /// Text of the latest failure from OpenRead, GetListing, GetDirObjectInfo and command
        /// errors in GetFileObjectInfo; CopyFile reads a source device's LastError when its
        /// OpenRead returns null, and folder info copies it after a failed listing.
        /// </summary>
        public string LastError { get; private set; }
        public string Name { get; private set; }
        public string AccountName { get; private set; }
        public int FTPConnectionMode { get; private set; }
        public CertificateDetails CertDetails { get; private set; }
        /// <summary>
        /// Server working directory right after login; GetRootDirectories lists from here and
        /// GetDirObjectInfo treats it and its ancestors as existing.
        /// </summary>
        public string FtpRootDirectory { get; private set; } = "";

        /// <summary>
        /// Last directory passed to SetWorkingDirectory by GetListing; reset to empty whenever a
        /// new client is created, so the first listing on it always changes directory.
        /// </summary>
        private string _workingDirectory = "";
        /// <summary>
        /// Probed in this order by GetTLSVersions; the names it returns come from
        /// SslProtocols.ToString, e.g. "Tls12".
        /// </summary>
        private SslProtocols[] _tlsProtocolsToCheck = { SslProtocols.Tls12, SslProtocols.Tls13 };

        public FTPStorageDevice(string name)
        {
            // Initialize later replaces this with the host, which folder info uses to build
            // display paths.
            Name = name;
        }

        public AuthenticateRequestResult Initialize(string host, int port, string account, string password, int connectionMode, StorageDevice.TlsProtocol sslProtocol)
        {
            Name = host;
            AccountName = account;
            FTPConnectionMode = connectionMode;
            // Reset so only a certificate rejected by the handler during this attempt can turn a
            // TLS failure into CertificateError.
            _certTrusted = true;

            ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - Host: {host}, port: {port}, account: {account}, connectionMode: {connectionMode}, tlsProtocol: {sslProtocol.ToString()}");
            // Starts as Error and stays so when Connect returns without an open connection.
            var requestResult = new AuthenticateRequestResult { AuthState = AuthenticateRequestResult.SignInState.Error };

            try
            {
                // The list lives in the app's local data folder; when the file is absent, the list
                // held from before (empty at first) is kept.
                string trustedCertsJsonPath = ApplicationData.Current.LocalFolder.Path + @"\trusted_certs.json";
                if (File.Exists(trustedCertsJsonPath))
                {
                    ConditionalFileLogger.Log("FTPStorageDevice.Initialize - Extract trusted certificates list");
                    var certsListJsonSerializer = new DataContractJsonSerializer(typeof(List<TrustedCert>));
                    using (var fs = File.OpenRead(trustedCertsJsonPath))
                    {
                        _trustedCerts = (List<TrustedCert>)certsListJsonSerializer.ReadObject(fs);
                        fs.Close();
                    }
                    ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - File contains {_trustedCerts.Count} entries");
                }
                else
                {
                    ConditionalFileLogger.Log(@"FTPStorageDevice.Initialize - There is no trusted certificates list");
                }

                NetworkCredential credentials = new NetworkCredential(account, password);
                _ftpClient = new FtpClient(host, port, credentials);
                // New connection, so the cached working directory no longer applies.
                _workingDirectory = "";
                if (ConditionalFileLogger.LoggingEnabled)
                    _ftpClient.OnLogEvent = OnFTPLogEvent;

                _ftpClient.TimeZone = 2;
                _ftpClient.TimeConversion = FtpDate.ServerTime;

                // Mode 2 skips all TLS setup and connects as plain FTP; mode 0 uses explicit TLS
                // and any other value implicit TLS.
                if (FTPConnectionMode != 2)
                {
                    _certValidationPending = true;
                    _ftpClient.EncryptionMode = FTPConnectionMode == 0 ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Implicit;
                    // LetOsDecide leaves SslProtocols.None so the operating system picks the
                    // version; every other setting uses Tls12.
                    _ftpClient.SslProtocols = sslProtocol == StorageDevice.TlsProtocol.LetOsDecide ? SslProtocols.None : SslProtocols.Tls12;
                    _ftpClient.ValidateCertificate += _ftpClient_ValidateCertificate;
                }
                _ftpClient.DataConnectionType = FtpDataConnectionType.PASV;

                _ftpClient.Connect();
                // Reached only when Connect returns; clearing it means no later certificate check
                // on this client consults the trusted list.
                _certValidationPending = false;

                if (_ftpClient.IsConnected)
                {
                    requestResult.AuthState = AuthenticateRequestResult.SignInState.Success;
                    // Read after login, so it is the directory the server places this account in.
                    FtpRootDirectory = _ftpClient.GetWorkingDirectory();
                    ConditionalFileLogger.Log("FTPStorageDevice.Initialize - SUCCESS");
                }
                else
                {
                    ConditionalFileLogger.Log("FTPStorageDevice.Initialize - NOT CONNECTED");
                }
            }
            catch (FtpSecurityNotAvailableException e)
            {
                requestResult.AuthState = AuthenticateRequestResult.SignInState.TLSSecurityNotSupported;
                requestResult.ErrorCode = e.HResult;
                requestResult.ErrorMessage = e.Message;
                ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-1, ErrorCode: {e.HResult}, {e.Message}");
            }
            catch (FtpAuthenticationException e)
            {
                // A 421 completion code maps to ServiceNotAvailable; any other login rejection
                // maps to CouldNotAuthenticate.
                requestResult.AuthState = e.CompletionCode.Equals("421") ? AuthenticateRequestResult.SignInState.ServiceNotAvailable : AuthenticateRequestResult.SignInState.CouldNotAuthenticate;
                requestResult.ErrorCode = e.HResult;
                requestResult.ErrorMessage = e.Message;
                ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-2, ErrorCode: {e.HResult}, {e.Message}");
            }
            catch (AuthenticationException e)
            {
                // When the validation handler marked the certificate untrusted, the TLS failure is
                // reported as CertificateError so the UI can show CertDetails and offer to trust
                // it.
                requestResult.AuthState = _certTrusted ? AuthenticateRequestResult.SignInState.CouldNotAuthenticate : AuthenticateRequestResult.SignInState.CertificateError;
                requestResult.ErrorCode = e.HResult;
                requestResult.ErrorMessage = e.Message;
                ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-3, ErrorCode: {e.HResult}, {e.Message}");
            }
            catch (Exception e)
            {
                // Applies only to TLS modes. The mask keeps bits 8 to 23 of HResult, so 0x80131501
                // & 0xFFFF00 gives 0x131500 and matches. An untrusted certificate then gives
                // CertificateError; otherwise the result is TLSSecurityNotSupported.
                if (FTPConnectionMode != 2 && (e.HResult & 0xFFFF00) == 0x131500)
                {
                    requestResult.AuthState = _certTrusted ? AuthenticateRequestResult.SignInState.TLSSecurityNotSupported : AuthenticateRequestResult.SignInState.CertificateError;
                }
                else
                {
                    requestResult.AuthState = AuthenticateRequestResult.SignInState.Error;
                }
                requestResult.ErrorCode = e.HResult;
                requestResult.ErrorMessage = e.Message;
                ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-4, ErrorCode: {e.HResult}, {e.Message}");
            }
            return requestResult;
        }

        public void Close()
        {
            // Disconnects and disposes only a connected client, but the reference is cleared
            // either way, so Initialize must run again before any file operation.
            if (_ftpClient is object)
            { 
                if (_ftpClient.IsConnected)
                {
                    _ftpClient.Disconnect();
                    _ftpClient.Dispose();
                }
            }
            _ftpClient = null;
        }

        /// <summary>
        /// A protocol counts as supported when its probe connects or gets through the handshake and
        /// fails at login; a failed handshake, security-unavailable and other errors leave it out.
        /// This replaces _ftpClient, so Initialize must be called again before file operations.
        /// </summary>
        public List<string> GetTLSVersions(string host, int port, int connectionMode)
        {
            ConditionalFileLogger.Log($"FTPStorageDevice.CheckTLS - Host: {host}, port: {port}");
            var supportedProtocols = new List<string>();

            // Each protocol gets a fresh client with placeholder credentials and a handler that
            // accepts any certificate, since only the handshake is under test.
            foreach(SslProtocols protocol in _tlsProtocolsToCheck)
            {
                try
                {
                    _ftpClient = new FtpClient(host, port, "guest", "fakepw");
                    _workingDirectory = "";
                    if (ConditionalFileLogger.LoggingEnabled)
                        _ftpClient.OnLogEvent = OnFTPLogEvent;
                    _ftpClient.EncryptionMode = connectionMode == 0 ? FtpEncryptionMode.Explicit : FtpEncryptionMode.Implicit;
                    _ftpClient.SslProtocols = protocol;
                    _ftpClient.ValidateCertificate += (control, e) => { e.Accept = true; };
                    _ftpClient.DataConnectionType = FtpDataConnectionType.PASV;

                    _ftpClient.Connect();
                    // Connecting at all means the handshake with this protocol worked.
                    supportedProtocols.Add(protocol.ToString());
                }
                catch (FtpSecurityNotAvailableException e)
                {
                    ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-1, ErrorCode: {e.HResult}, {e.Message}");
                }
                catch (FtpAuthenticationException e)
                {
                    // A login rejection comes after a completed TLS handshake, so the protocol
                    // still counts as supported.
                    supportedProtocols.Add(protocol.ToString());
                    ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-2, ErrorCode: {e.HResult}, {e.Message}");
                }
                catch (AuthenticationException e)
                {
                    ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-3, ErrorCode: {e.HResult}, {e.Message}");
                }
                catch (Exception e)
                {
                    ConditionalFileLogger.Log($"FTPStorageDevice.Initialize - FAIL-4, ErrorCode: {e.HResult}, {e.Message}");
                }
            }
            return supportedProtocols;
        }

        private void _ftpClient_ValidateCertificate(FtpClient control, FtpSslValidationEventArgs e)
        {
            var x509Cert = (X509Certificate2)e.Certificate;
            if (x509Cert is null)
            {
                x509Cert = new X509Certificate2(e.Certificate);
            }

            // Rejected unless the trusted list says otherwise, and a certificate seen while no
            // check is pending stays rejected.
            e.Accept = false;

            if (_certValidationPending)
            {
                _certValidationPending = false;
                // Host and Port joined by a colon, the same form the trusted entries store in
                // ServerAddressAndPort.
                string serverAddressAndPort = $"{_ftpClient.Host}:{_ftpClient.Port}";
                ConditionalFileLogger.Log("FTPStorageDevice.ValidateCertificate - Checking certificate for $" + serverAddressAndPort + ", fingerprint: " + x509Cert.Thumbprint);

                if (_trustedCerts.FirstOrDefault(c => c.ServerAddressAndPort.Equals(serverAddressAndPort, StringComparison.OrdinalIgnoreCase) && c.Fingerprint == x509Cert.Thumbprint) is object)
                {
                    _certTrusted = true;
                    e.Accept = true;
                    ConditionalFileLogger.Log($"FTPStorageDevice.ValidateCertificate - Certificate found in TrustedCerts and accepted");
                }
                else
                {
                    // Untrusted: the handshake will fail, and CertDetails is filled so
                    // Initialize's caller can show this certificate.
                    _certTrusted = false;
                    ConditionalFileLogger.Log($"FTPStorageDevice.ValidateCertificate - Certificate not found");
                    CertDetails = new CertificateDetails
                    {
                        Subject = x509Cert.Subject,
                        Issuer = x509Cert.Issuer,
                        SerialNumber = x509Cert.GetSerialNumberString(),
                        FromDate = x509Cert.NotBefore,
                        ToDate = x509Cert.NotAfter,
                        Fingerprint = x509Cert.Thumbprint
                    };
                    // Stays "?" if reading the OID name itself throws; if only reading the key
                    // fails, the OID friendly name is shown with a note instead of key type and
                    // size.
                    string unknownEncAlg = "?";
                    try
                    {
                        unknownEncAlg = x509Cert.PublicKey.Oid.FriendlyName;
                        CertDetails.PubKeyAlgorithm = $"{x509Cert.PublicKey.Key.KeyExchangeAlgorithm} ({x509Cert.PublicKey.Key.KeySize} Bits)";
                    }
                    catch (Exception)
                    {
                        CertDetails.PubKeyAlgorithm = $"{unknownEncAlg} - Further info not extracted";
                    }

                    ConditionalFileLogger.Log($"FTPStorageDevice.ValidateCertificate - CertDetails configured for presentation to the UI");
                }
            }
        }

        public IStorageDeviceFolderInfo DirectoryCreate(string pathName, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            FTPStorageDeviceFolderInfo ftpStorageDeviceFolderInfo;

            try
            {
                // Only the modification time is sent to the server; the creation time is kept in
                // the returned info alone.
                string safePath = pathName.Replace('\\', '/');
                _ftpClient.CreateDirectory(safePath);
                _ftpClient.SetModifiedTime(safePath, modifiedDateTime);
                ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, createdDateTime, modifiedDateTime);
            }
            catch (Exception e)
            {
                // ExceptionToErrorCode picks the code, and the caller gets an info object with
                // Exists false instead of an exception.
                ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, ExceptionToErrorCode(e), e.Message);
            }
            return ftpStorageDeviceFolderInfo;
        }

        public IStorageDeviceFolderInfo GetDirectory(string path)
        {
            return GetDirObjectInfo(path);
        }

        public IStorageDeviceFileInfo GetFile(string filePathName)
        {
            // A null item with errorCode None means the file is simply absent from its parent's
            // listing.
            var foundObj = GetFileObjectInfo(filePathName, out StorageDeviceErrorCode errorCode, out string errorMessage);
            if (foundObj is object)
            {
                return new FTPStorageDeviceFileInfo(this, foundObj);
            }
            else
            {
                return new FTPStorageDeviceFileInfo(filePathName, errorCode, errorMessage);
            }
        }

        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            // Lists the top-level folders of the login directory; names with invalid path
            // characters are gathered into a local list and not returned.
            IStorageDeviceFolderInfo rootDirObjInfo = GetDirectory(FtpRootDirectory);

            var invalidFolderPathNames = new List<string>();
            return rootDirObjInfo.GetDirectories("*", SearchOption.TopDirectoryOnly, invalidFolderPathNames, out errCode);
        }

        public Stream OpenRead(string sourceFilePathName)
        {
            try
            {
                // Each call downloads the whole file into this one temporary file, replacing the
                // previous download, and returns a read stream over it; a null return with
                // LastError set means failure.
                string localFilename = ApplicationData.Current.TemporaryFolder.Path + @"\ftpdownload";
                if (_ftpClient.DownloadFile(localFilename, sourceFilePathName.Replace('\\', '/')) == FtpStatus.Success)
                {
                    return File.OpenRead(localFilename);
                }
                else
                {
                    LastError = "Failure occurred while downloading from FTP server";
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return null;
        }

        /// <summary>
        /// Not supported: MaxReadStreamLimit is 0, so callers read a file whole with OpenRead.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets)
        {
            LastError = "Partial reads are not supported";
            return null;
        }

        /// <summary>
        /// Not supported: CanCopyToStream is false.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            errMsg = null;
            hResult = 0;
            return StorageDeviceErrorCode.NotSupported;
        }

        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize
            , Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult
            , bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            errMsg = null;
            hResult = 0;
            bool success = false;
            try
            {
                string safeDstPathname = destinationFilePathName.Replace('\\', '/');
                // Reads the whole source through its own device's OpenRead; a null stream means
                // that device failed, and its LastError becomes errMsg.
                using (Stream srcStream = srcDevice.OpenRead(sourceFilePathName))
                {
                    if (srcStream is object)
                    {
                        // A file that exists is kept unless allowOverwrite; that, or a failed
                        // upload, ends the copy as failed.
                        var status = _ftpClient.Upload(srcStream, safeDstPathname, allowOverwrite ? FtpRemoteExists.Overwrite : FtpRemoteExists.Skip, false);
                        if (status != FtpStatus.Success)
                            throw new FtpException($"Upload of {safeDstPathname}: {status}");
                        // The time is sent only when the server advertises MFMT, and is converted
                        // to UTC first.
                        if (_ftpClient.HasFeature(FtpCapability.MFMT))
                        {
                            var utcTime = modifiedDateTime.ToUniversalTime();
                            _ftpClient.SetModifiedTime(safeDstPathname, utcTime);
                        }
                        success = true;
                        errMsg = "";
                    }
                    else
                    {
                        errMsg = srcDevice.LastError;
                    }
                }
            }
            catch (FtpCommandException e)
            {
                // FtpCommandException derives from FtpException, so it must be caught first to
                // keep the server reply's own message.
                errMsg = e.Message;
            }
            catch (FtpException e)
            {
                // Covers the exception thrown above for a non-success status, which has no inner
                // exception and so reports its own message.
                errMsg = e.InnerException is object ? e.InnerException.Message : e.Message;
            }
            catch (Exception e)
            {
                errMsg = e.Message;
            }
            // Only a completed upload sets success; every other path returns CopyFailed with
            // errMsg describing it, and hResult stays 0.
            if (!success)
            {
                return StorageDeviceErrorCode.CopyFailed;
            }
            else
            {
                return StorageDeviceErrorCode.None;
            }
        }

        public static StorageDeviceErrorCode ExceptionToErrorCode(Exception e)
        {
            // Only the low 24 bits are compared: 0x80131500 gives 0x131500 and maps to
            // ItemNotFound, while 0x80131501 gives 0x131501 and falls to UnhandledException.
            if ((e.HResult & 0xFFFFFF) == 0x131500)
            {
                return StorageDeviceErrorCode.ItemNotFound;
            }

            return StorageDeviceErrorCode.UnhandledException;
        }

        public FTPStorageDeviceFolderInfo GetDirObjectInfo(string pathName)
        {
            FTPStorageDeviceFolderInfo ftpStorageDeviceFolderInfo = null;
            try
            {
                string safePath = pathName.Replace('\\', '/');
                // The root directory itself or an ancestor such as "/" for root "/home/x" is
                // reported as existing without asking the server.
                if ((FtpRootDirectory.TrimEnd('/') + "/").StartsWith(safePath.TrimEnd('/') + "/"))
                {
                    // The added '/' keeps a sibling such as "/home/xy" from matching root
                    // "/home/x"; the times are set to now since the server was not asked.
                    ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, DateTime.Now, DateTime.Now);
                }
                else
                {
                    // Lists the parent and looks for a directory entry with exactly this name:
                    // "\home\x\docs" lists "/home/x" and looks for "docs". Path.GetDirectoryName
                    // returns backslashes on Windows, hence the second Replace.
                    string parentPath = Path.GetDirectoryName(safePath).Replace('\\', '/');
                    string dirName = Path.GetFileName(pathName);
                    FtpListItem foundInfo = _ftpClient.GetListing(parentPath).FirstOrDefault(i => i.Type == FtpFileSystemObjectType.Directory && i.Name == dirName);
                    if (foundInfo is object)
                    {
                        // Missing dates (MinValue) fall back to now; the others are converted to
                        // local time.
                        ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, foundInfo.Created != DateTime.MinValue ? foundInfo.Created.ToLocalTime() : DateTime.Now, foundInfo.Modified != DateTime.MinValue ? foundInfo.Modified.ToLocalTime() : DateTime.Now);
                    }
                    else
                    {
                        // The constructor stores ItemNotFound as None, so absence shows as Exists
                        // false without an error.
                        ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, StorageDeviceErrorCode.ItemNotFound, "");
                    }
                }
            }
            catch (FtpCommandException e)
            {
                LastError = e.Message;
                StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.RequestRejected;
                if (e.CompletionCode == "550")  // File not available (e.g., file not found, no access)
                {
                    errorCode = StorageDeviceErrorCode.ItemUnavailable;
                }
                // Server rejections are flagged as errors: 550 maps to ItemUnavailable, and any
                // other completion code to RequestRejected.
                ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, errorCode, e.Message, true);
            }
            catch (Exception e)
            {
                LastError = e.Message;
                StorageDeviceErrorCode errorCode = ExceptionToErrorCode(e);
                // Other exceptions count as errors unless ExceptionToErrorCode calls them
                // ItemNotFound.
                ftpStorageDeviceFolderInfo = new FTPStorageDeviceFolderInfo(this, pathName, errorCode, e.Message, errorCode != StorageDeviceErrorCode.ItemNotFound);
            }

            return ftpStorageDeviceFolderInfo;
        }

        public FtpListItem GetFileObjectInfo(string pathName, out StorageDeviceErrorCode errorCode, out string errorMessage)
        {
            errorCode = StorageDeviceErrorCode.None;
            errorMessage = null;
            FtpListItem foundObj = null;
            try
            {
                string parentPath = Path.GetDirectoryName(pathName).Replace('\\', '/');
                string fileName = Path.GetFileName(pathName);
                // This is the same parent-listing lookup as GetDirObjectInfo, but it matches file
                // entries, so foundObj stays null when nothing matches.
                foundObj = _ftpClient.GetListing(parentPath).FirstOrDefault(i => i.Type == FtpFileSystemObjectType.File && i.Name == fileName);
            }
            catch (FtpCommandException e)
            {
                LastError = errorMessage = e.Message;
                errorCode = StorageDeviceErrorCode.RequestRejected;
                if (e.CompletionCode == "550")  // File not available (e.g., file not found, no access)
                {
                    errorCode = StorageDeviceErrorCode.ItemUnavailable;
                }
            }
            catch (FtpException e)
            {
                // Non-command FTP errors map to ItemUnavailable and, unlike command errors, leave
                // LastError unchanged.
                errorCode = StorageDeviceErrorCode.ItemUnavailable;
                errorMessage = e.Message;
            }
            catch (Exception e)
            {
                // An ItemNotFound exception becomes None with no message, so the caller sees the
                // same result as for an absent file.
                errorCode = ExceptionToErrorCode(e);
                if (errorCode == StorageDeviceErrorCode.ItemNotFound)
                {
                    errorCode = StorageDeviceErrorCode.None;
                }
                else
                {
                    errorMessage = e.Message;
                }
            }
            return foundObj;
        }

        public FtpListItem[] GetListing(string pathName, out StorageDeviceErrorCode errorCode)
        {
            try
            {
                // The last directory changed into is cached so repeated listings of one folder
                // skip the CWD command; a new connection resets it.
                if (!_workingDirectory.Equals(pathName))
                {
                    // Runs before the cache is updated, so a failed change leaves the cached path
                    // as it was.
                    _ftpClient.SetWorkingDirectory(pathName);
                    _workingDirectory = pathName;
                }
                // A null path lists the server's current directory, which is why the working
                // directory is set first.
                var foundObj = _ftpClient.GetListing(null, FtpListOption.NoPath);
                errorCode = StorageDeviceErrorCode.None;
                return foundObj;
            }
            catch (FtpCommandException e)
            {
                LastError = e.Message;
                if (e.CompletionCode == "550")  // File not available (e.g., file not found, no access)
                {
                    errorCode = StorageDeviceErrorCode.ItemUnavailable;
                }
                else
                {
                    errorCode = StorageDeviceErrorCode.RequestRejected;
                }
            }
            catch (Exception e)
            {
                LastError = e.Message;
                errorCode = ExceptionToErrorCode(e);
            }
            // Reached only after a failure; callers test the array for null.
            return null;
        }

        public StorageDeviceErrorCode Rename(string pathName, string newPathName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                // Backslash paths from folder info are converted, and ExceptionToErrorCode maps
                // failures; DeleteFile and DeleteDirectory follow the same pattern.
                string safePathName = pathName.Replace('\\', '/');
                string safeNewPathName = newPathName.Replace('\\', '/');
                _ftpClient.Rename(safePathName, safeNewPathName);
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return ExceptionToErrorCode(e);
            }
        }

        public StorageDeviceErrorCode DeleteFile(string pathName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                string safePathName = pathName.Replace('\\', '/');
                _ftpClient.DeleteFile(safePathName);
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return ExceptionToErrorCode(e);
            }
        }

        public StorageDeviceErrorCode DeleteDirectory(string pathName, out string errorMsg)
        {
            errorMsg = null;
            try
            {
                string safePathName = pathName.Replace('\\', '/');
                _ftpClient.DeleteDirectory(safePathName);
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMsg = e.Message;
                return ExceptionToErrorCode(e);
            }
        }

        public bool HasMassStorageSupport => false;
        /// <summary>
        /// These have no setter or initializer, so CanCopyToStream stays false and both limits stay
        /// 0; the stream CopyFile and partial OpenRead overloads report unsupported to match.
        /// </summary>
        public bool CanCopyToStream { get; }
        public long MaxReadStreamLimit { get; }
        public long PartialReadChunkSize { get; }

        /// <summary>
        /// Forwards FluentFTP log lines, hooked up only when logging was enabled at client
        /// creation; the trace level is ignored.
        /// </summary>
        private void OnFTPLogEvent(FtpTraceLevel ftpTraceLevel, string logMessage)
        {
            ConditionalFileLogger.Log($"--FluentFTP-- {logMessage}");
        }
    }
}
