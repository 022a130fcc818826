/*
 * Exposes a Google Drive account as an IStorageDevice, mapping relative paths onto Drive folder
 * and file items. Open must run first: it authorizes, builds the DriveService that every other
 * member uses, and reads the account email. Close disposes that service and removes the temporary
 * download file. Path lookups go through GetDirectory, which walks the path one name at a time
 * with GetDriveItem queries and caches each resolved folder. GetFile, GetParentFolder and both
 * CopyFile methods resolve their parent folders through GetDirectory. Whole-file reads download
 * into memory or a temporary file, the nested stream fetches ranges chunk by chunk, and writes
 * upload through a chunked request whose chunk size depends on the file size.
 */
using Google.Apis.Auth.OAuth2;
using Google.Apis.Drive.v3;
using SyncFolder.Model;
using System;
using System.Collections.Generic;
using Google.Apis.Drive.v3.Data;
using System.IO;
using System.Threading;
using Google.Apis.Download;
using Google.Apis.Upload;
using File = System.IO.File;
using Path = System.IO.Path;
using Windows.Storage;
using Google.Apis.Requests;

namespace SyncFolder.Win32Task.Services
{
    public partial class GoogleDriveStorageDevice : IStorageDevice
    {
        /// <summary>
        /// Full Drive scope is requested, since the device lists, creates, updates and deletes
        /// items anywhere in the account.
        /// </summary>
        private static string[] _scopes = { DriveService.Scope.Drive };
        /// <summary>
        /// Both are set by Open and used by every request; _driveService is null again after Close.
        /// </summary>
        private UserCredential _credential;
        private DriveService _driveService;

        public bool HasMassStorageSupport { get { return false; } }
        public long MaxReadStreamLimit { get; }
        public long PartialReadChunkSize { get; }
        public string LastError { get; private set; }
        public string GoogleDriveRootDirectory { get; private set; } = "\\";
        public string Name { get; }
        public string AuthorizedUser { get; set; }
        public string AccountEmailAddress { get; private set; }
        public bool CanCopyToStream { get; } = true;
        /// <summary>
        /// Cache from relative paths (with the platform's separator) to resolved folder items. It is filled
        /// only by GetDirectory and is never invalidated, so a folder deleted or renamed remotely
        /// stays cached for the lifetime of this instance.
        /// </summary>
        private Dictionary<string, Google.Apis.Drive.v3.Data.File> _knownFolders = new Dictionary<string, Google.Apis.Drive.v3.Data.File>();


        public GoogleDriveStorageDevice(string name, string authorizedUser)
        {
            Name = name;
            AuthorizedUser = authorizedUser;
        }

        /// <summary>
        /// Authorizes with the client secrets stored next to the executable and a token store in
        /// the app's local data folder, keyed by AuthorizedUser, so a later Open for the same user
        /// reuses the saved token without a new sign-in. Any failure, including a missing secrets
        /// file or a rejected About request, is returned as CouldNotAuthenticate with the
        /// exception's HResult and message instead of being thrown.
        /// </summary>
        public AuthenticateRequestResult Open()
        {
            try
            {
                using (var stream = new FileStream(Path.Combine(AppContext.BaseDirectory, @"googledrive_credential.json"), FileMode.Open, FileAccess.Read))
                {
                    string credPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, "googledrivetoken.json");
                    // Blocks on the async authorization; the second FileDataStore argument makes
                    // credPath a full path rather than a folder name under the user's application
                    // data.
                    _credential = GoogleWebAuthorizationBroker.AuthorizeAsync(GoogleClientSecrets.Load(stream).Secrets, _scopes, AuthorizedUser, CancellationToken.None, new Google.Apis.Util.Store.FileDataStore(credPath, true)).Result;
                    Console.WriteLine("Credential file saved to: " + credPath);
                }
                // Google.Apis.Drive.v3 API service.
                _driveService = new DriveService(new Google.Apis.Services.BaseClientService.Initializer()
                {
                    HttpClientInitializer = _credential,
                    ApplicationName = "SyncFolder",
                    // Google's own address unless the setting names another Drive v3 service.
                    BaseUri = Environment.GetEnvironmentVariable("SYNCFOLDER_GOOGLEDRIVE_URI")
                });

                // An About request limited to the user field both proves the credential works and
                // supplies the account email.
                var req = _driveService.About.Get();
                req.Fields = "user";
                var result = req.Execute();
                AccountEmailAddress = result.User.EmailAddress;

                return new AuthenticateRequestResult() { AuthState = AuthenticateRequestResult.SignInState.Success };
            }
            catch (Exception ex)
            {
                return new AuthenticateRequestResult() { AuthState = AuthenticateRequestResult.SignInState.CouldNotAuthenticate, ErrorCode = ex.HResult, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Any stream that OpenRead returned for a large file should be closed before Close,
        /// because an open handle on the temp file makes File.Delete fail. After Close, members
        /// that use _driveService need a new Open.
        /// </summary>
        public void Close()
        {
            string fileName = Path.Combine(ApplicationData.Current.TemporaryFolder.Path, @"googledrive_download.tmp");
            if (File.Exists(fileName))
            {
                File.Delete(fileName);
            }

            if (_driveService != null)
            {
                _driveService.Dispose();
                _driveService = null;
            }
        }

        /// <summary>
        /// Creates every missing folder along path and returns the deepest one. The first loop
        /// follows existing folders, and the first name that cannot be resolved (not found or any
        /// lookup error) sets j. The second loop creates that folder and all below it, each under
        /// the previous result. Example: for "a\b\c" with only "a" present, j is 1, so "b" is
        /// created in "a" and "c" in the new "b". If every name exists, the existing last folder is
        /// returned with no create request. New folders are not added to _knownFolders.
        /// </summary>
        public IStorageDeviceFolderInfo DirectoryCreate(string path, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            // Callers join with "\\" and with Path.Combine, which uses "/" on Mono.
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            string[] splitPath = path.Split(Path.DirectorySeparatorChar);
            string parentId = "root";
            Google.Apis.Drive.v3.Data.File result = null;
            StorageDeviceErrorCode errCode;
            int j = splitPath.Length;
            for (int i = 0; i < splitPath.Length; i++)
            {
                var folder = GetDriveItem(parentId, splitPath[i], true, out errCode);
                if (errCode != StorageDeviceErrorCode.None)
                {
                    j = i;
                    break;
                }

                parentId = folder.Id;
                result = folder;
            }

            for (int i = j; i < splitPath.Length; i++)
            {
                string name = splitPath[i];
                Google.Apis.Drive.v3.Data.File folderMetaData = new Google.Apis.Drive.v3.Data.File();
                folderMetaData.MimeType = "application/vnd.google-apps.folder";
                folderMetaData.Name = name;
                folderMetaData.Parents = new List<string> { parentId };
                // The caller's times are stored on the new folder, so it carries the source's
                // timestamps rather than the creation time of the request.
                folderMetaData.CreatedTime = createdDateTime;
                folderMetaData.ModifiedTime = modifiedDateTime;
                try
                {
                    var request = _driveService.Files.Create(folderMetaData);
                    // Only these fields come back in the response, so the returned item lacks
                    // others such as its parents.
                    request.Fields = "id, name, modifiedTime, createdTime";
                    result = request.Execute();
                    parentId = result.Id;
                }
                catch (Exception ex)
                {
                    errCode = StorageDeviceErrorCode.RequestRejected;
                    LastError = ex.Message;
                    // A failed create returns an error folder info, and folders created by earlier
                    // iterations stay in place.
                    return new GoogleDriveStorageDeviceFolderInfo(path, null, _driveService, true, errCode);
                }
            }

            return new GoogleDriveStorageDeviceFolderInfo(path, result, _driveService);
        }

        /// <summary>
        /// Resolves a relative folder path to its Drive item. It uses _knownFolders for the whole
        /// path or, failing that, for the nearest cached ancestor. It then queries only the
        /// remaining names and caches each prefix as it resolves. j starts at the last segment and
        /// drops by one for each uncached ancestor, so it ends at the first segment below the
        /// cached ancestor, or at 0. Example: for "a\b\c" with only "a" cached, "a\b" misses and j
        /// becomes 1. "a" then hits, so "b" and "c" are queried from a's id, and "a\b" and "a\b\c"
        /// are cached.
        /// </summary>
        public IStorageDeviceFolderInfo GetDirectory(string path)
        {
            path = path.Replace('\\', Path.DirectorySeparatorChar);
            Google.Apis.Drive.v3.Data.File result = null;
            if (_knownFolders.ContainsKey(path))
            {
                result = _knownFolders[path];
            }
            else
            {
                string parentId = "root";
                string[] splitPath = path.Split(Path.DirectorySeparatorChar);
                int j = splitPath.Length - 1;

                string tmpPath = string.IsNullOrEmpty(path) ? null : Path.GetDirectoryName(path);
                while (!string.IsNullOrEmpty(tmpPath))
                {
                    if (_knownFolders.ContainsKey(tmpPath))
                    {
                        parentId = _knownFolders[tmpPath].Id;
                        break;
                    }

                    tmpPath = Path.GetDirectoryName(tmpPath);
                    j--;
                }

                for (int i = j; i < splitPath.Length; i++)
                {
                    result = GetDriveItem(parentId, splitPath[i], true, out var errCode);
                    if (errCode != StorageDeviceErrorCode.None)
                    {
                        // A missing folder gives a non-error info with ItemNotFound, while any
                        // other lookup failure is flagged as an error. Prefixes resolved before
                        // the failure stay cached.
                        return new GoogleDriveStorageDeviceFolderInfo(path, null, _driveService, errCode != StorageDeviceErrorCode.ItemNotFound, errCode);
                    }

                    parentId = result.Id;
                    // tmpPath is null or empty when no ancestor was cached, so the first resolved
                    // segment starts the cache key.
                    if (string.IsNullOrEmpty(tmpPath))
                    {
                        tmpPath = splitPath[i];
                    }
                    else
                    {
                        tmpPath += Path.DirectorySeparatorChar + splitPath[i];
                    }

                    _knownFolders.Add(tmpPath, result);
                }
            }

            return new GoogleDriveStorageDeviceFolderInfo(path, result, _driveService);
        }

        /// <summary>
        /// Resolves the parent folder through GetDirectory, then queries it for a non-folder item
        /// with the file name. errCode starts as ItemNotFound, so a missing parent reports that
        /// code. Every failure returns an info with the error flag set and no item.
        /// </summary>
        public IStorageDeviceFileInfo GetFile(string filePathName)
        {
            StorageDeviceErrorCode errCode = StorageDeviceErrorCode.ItemNotFound;
            string parentFolder = Path.GetDirectoryName(filePathName);
            var folderInfo = (GoogleDriveStorageDeviceFolderInfo)GetDirectory(parentFolder);
            if (folderInfo.Exists)
            {
                string fileName = Path.GetFileName(filePathName);
                var result = GetDriveItem(folderInfo.FolderId, fileName, false, out errCode);
                if (errCode == StorageDeviceErrorCode.None)
                {
                    return new GoogleDriveStorageDeviceFileInfo(filePathName, result, _driveService);
                }
            }

            return new GoogleDriveStorageDeviceFileInfo(filePathName, null, _driveService, true, errCode);
        }

        /// <summary>
        /// Lists the non-trashed folders directly under the Drive root page by page until no
        /// nextPageToken is returned, and each entry's path is just the folder name. If a request
        /// throws, the folders gathered from earlier pages are still returned, with
        /// UnhandledException and LastError set.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            IList<GoogleDriveStorageDeviceFolderInfo> result = new List<GoogleDriveStorageDeviceFolderInfo>();

            try
            {
                errCode = StorageDeviceErrorCode.None;
                LastError = null;
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    request.Q = "'root' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                    request.Spaces = "drive";
                    request.Fields = "nextPageToken, files(*)";
                    request.PageToken = pageToken;
                    var folders = request.Execute();
                    foreach (Google.Apis.Drive.v3.Data.File folder in folders.Files)
                    {
                        result.Add(new GoogleDriveStorageDeviceFolderInfo(folder.Name, folder, _driveService));
                    }
                    pageToken = folders.NextPageToken;

                } while (pageToken != null);
            }
            catch (Exception ex)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
                LastError = ex.Message;
            }

            return result;
        }
        /// <summary>
        /// Downloads the whole file and returns a stream positioned at its start, or returns null
        /// with LastError set if the file is missing or the download fails. Files under 2097152
        /// bytes (2 MiB) are held in memory. Larger ones go to one fixed file in the temporary
        /// folder, which FileMode.Create truncates on each call and Close deletes.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName)
        {
            GoogleDriveStorageDeviceFileInfo fileInfo = (GoogleDriveStorageDeviceFileInfo)GetFile(sourceFilePathName);
            if (!fileInfo.Exists)
            {
                LastError = "Can't open file";
                return null;
            }

            FilesResource.GetRequest request = _driveService.Files.Get(fileInfo.FileId);

            Stream stream;
            if (fileInfo.Length.Length < 2097152)
            {
                stream = new MemoryStream();
            }
            else
            {
                stream = new FileStream(Path.Combine(ApplicationData.Current.TemporaryFolder.Path, @"googledrive_download.tmp"), FileMode.Create, FileAccess.ReadWrite);
            }

            var progress = request.DownloadWithStatus(stream);
            if (progress.Status != DownloadStatus.Completed)
            {
                LastError = progress.Exception?.Message;
                stream.Close();
                return null;
            }
            // The download leaves the position at the end; rewinding lets the caller read from the
            // first byte.
            stream.Seek(0, SeekOrigin.Begin);

            return stream;
        }

        private partial class GoogleDriveStream : Stream
        {
            /// <summary>
            /// Read-only view of a Drive file that fetches byte ranges through the device's ranged
            /// OpenRead and keeps only the latest chunk in _chunkStream. _chunkFileOffset is where
            /// that chunk starts in the file, and _chunkFilePosition is the stream position.
            /// </summary>
            private string _filePathName;
            private GoogleDriveStorageDevice _device;
            /// <summary>
            /// Size of each chunk fetched by the loop in Read; the first chunk uses the device's
            /// PartialReadChunkSize instead.
            /// </summary>
            private int cMaxChunkSize = 60000;
            private bool _canWrite;
            private bool _isOpen;
            private long _length;
            private long _chunkFileOffset;
            private long _chunkFilePosition;
            private MemoryStream _chunkStream;

            /// <summary>
            /// Reading and seeking depend on the constructor having found the file.
            /// </summary>
            public override bool CanRead { get { return _isOpen; } }

            public override bool CanSeek { get { return _isOpen; } }

            public override bool CanWrite { get { return _canWrite; } }

            public override long Length => _length;

            /// <summary>
            /// The setter resets the position before seeking from the beginning, so the new
            /// position is just value.
            /// </summary>
            public override long Position { get { return _chunkFilePosition; } set { _chunkFilePosition = 0; Seek(value, SeekOrigin.Begin); } }

            /// <summary>
            /// Looks the file up once to learn its length; if the lookup fails, the stream stays
            /// closed with length 0.
            /// </summary>
            public GoogleDriveStream(string filePathName, GoogleDriveStorageDevice device)
            {
                _filePathName = filePathName;
                _device = device;
                var fileInfo = _device.GetFile(_filePathName);
                if (fileInfo.ErrorCode == StorageDeviceErrorCode.None)
                {
                    _length = fileInfo.Length.Length;
                    _isOpen = true;
                }
            }

            /// <summary>
            /// Nothing is written, so there is nothing to flush.
            /// </summary>
            public override void Flush()
            {
            }

            /// <summary>
            /// Only moves the position and fetches no data; Read works out where the new position
            /// falls relative to the cached chunk.
            /// </summary>
            public override long Seek(long offset, SeekOrigin origin)
            {
                switch (origin)
                {
                    case SeekOrigin.Begin:
                        _chunkFilePosition = offset;
                        break;

                    case SeekOrigin.Current:
                        _chunkFilePosition += offset;
                        break;

                    case SeekOrigin.End:
                        _chunkFilePosition = _length + offset;
                        break;
                }

                return _chunkFilePosition;
            }

            /// <summary>
            /// Changes only the recorded length, which Read uses to decide when the last chunk has
            /// been reached.
            /// </summary>
            public override void SetLength(long value)
            {
                _length = value;
            }

            /// <summary>
            /// Copies up to count bytes from the position, first from the cached chunk, then by
            /// fetching further chunks until count is met or a short chunk marks the end. Example:
            /// length 150000, a cached 60000-byte chunk at offset 60000, and position 100000.
            /// Reading 30000 copies the remaining 20000 bytes. It then fetches the chunk at 120000,
            /// which holds the last 30000 bytes and so is final, and copies 10000 more. The call
            /// returns 30000 and leaves the position at 130000.
            /// </summary>
            public override int Read(byte[] buffer, int offset, int count)
            {
                if (_chunkStream == null)
                {
                    _chunkFileOffset = _chunkFilePosition;
                    _chunkStream = (MemoryStream)_device.OpenRead(_filePathName, _chunkFilePosition, _device.PartialReadChunkSize);
                }

                // True when the cached chunk reaches the end of the file, so no further fetch is
                // needed.
                bool lastBufferLoaded = _chunkFileOffset + _chunkStream.Length >= _length;
                // Offset of the position inside the cached chunk; at or past the chunk's length,
                // nothing can be copied from it.
                int filePos = (int)(_chunkFilePosition - _chunkFileOffset);
                int bufferPos = offset;
                int totalCopied = 0;

                if (filePos < _chunkStream.Length)
                {
                    long bytesAvailableInChunk = _chunkStream.Length - filePos;
                    int bytesToCopy = (count < bytesAvailableInChunk ? count : (int)bytesAvailableInChunk);

                    // GetBuffer exposes the MemoryStream's backing array without copying; only its
                    // first Length bytes are data, and the bounds above stay within them.
                    Array.Copy(_chunkStream.GetBuffer(), filePos, buffer, bufferPos, bytesToCopy);
                    totalCopied += bytesToCopy;
                    bufferPos += bytesToCopy;
                    _chunkFilePosition += bytesToCopy;
                }

                while (!lastBufferLoaded && totalCopied < count)
                {
                    // The next chunk starts at the current file position. A chunk shorter than
                    // cMaxChunkSize is treated as the final one.
                    _chunkStream = (MemoryStream)_device.OpenRead(_filePathName, _chunkFilePosition, cMaxChunkSize);
                    _chunkFileOffset = _chunkFilePosition;
                    lastBufferLoaded = _chunkStream.Length < cMaxChunkSize;
                    int bytesToCopy = (count - totalCopied < (int)_chunkStream.Length ? count - totalCopied : (int)_chunkStream.Length);

                    Array.Copy(_chunkStream.GetBuffer(), 0, buffer, bufferPos, bytesToCopy);
                    totalCopied += bytesToCopy;
                    bufferPos += bytesToCopy;
                    _chunkFilePosition += bytesToCopy;
                }

                return totalCopied;
            }
        }


        /// <summary>
        /// Downloads a Drive file into the caller's stream and reports the bytes received so far
        /// while the download runs. Cancellation is checked in each progress callback. The catch
        /// reports OperationCanceled when the token is set and UnhandledException otherwise. A
        /// missing source returns ItemUnavailable without touching dstStream, and hResult stays 0.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            errMsg = null;
            hResult = 0;
            StorageDeviceErrorCode errCode = StorageDeviceErrorCode.None;

            GoogleDriveStorageDeviceFileInfo fileInfo = (GoogleDriveStorageDeviceFileInfo)GetFile(sourceFilePathName);
            if (!fileInfo.Exists)
            {
                LastError = "Can't open file";
                return StorageDeviceErrorCode.ItemUnavailable;
            }

            try
            {
                var request = _driveService.Files.Get(fileInfo.FileId);
                request.MediaDownloader.ProgressChanged += (IDownloadProgress progress) =>
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // Only in-progress updates are forwarded; completed and failed notifications
                    // do not reach progressDelegate.
                    if (progress.Status == DownloadStatus.Downloading)
                    {
                        progressDelegate?.Invoke(new CopyProgress() { BytesCopied = progress.BytesDownloaded });
                    }
                };

                var progress = request.DownloadWithStatus(dstStream);
                // A failed download, or a cancellation thrown in the callback, comes back as a
                // failed status.
                if (progress.Status == DownloadStatus.Failed)
                    throw progress.Exception;
            }
            catch (Exception ex)
            {
                errCode = cancellationToken.IsCancellationRequested ? StorageDeviceErrorCode.OperationCanceled : StorageDeviceErrorCode.UnhandledException;
                errMsg = ex.Message;
            }


            return errCode;
        }

        /// <summary>
        /// Uploads the file read from srcDevice into the destination's parent folder, which must
        /// already exist. A missing parent comes back as PathError from GetParentFolder, and
        /// nothing is uploaded. The new item gets the file name, the given created and modified
        /// times, and a MIME type taken from the extension. Errors while reading or uploading set
        /// LastError and return UnhandledException, while errMsg and hResult stay null and 0.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            errMsg = null;
            hResult = 0;
            StorageDeviceErrorCode errCode;
            var parentFolder = GetParentFolder(destinationFilePathName, out errCode);
            if (errCode == StorageDeviceErrorCode.None)
            {
                try
                {
                    using (Stream fileStream = srcDevice.OpenRead(sourceFilePathName))
                    {
                        string fileName = Path.GetFileName(destinationFilePathName);
                        Google.Apis.Drive.v3.Data.File meta = new Google.Apis.Drive.v3.Data.File() { Name = fileName, Parents = new List<string>() { parentFolder.FolderId }, CreatedTime = createdDateTime, ModifiedTime = modifiedDateTime };
                        string mimeType = GetMimeType(destinationFilePathName);
                        var request = _driveService.Files.Create(meta, fileStream, mimeType);

                        // Chunk size grows with the file to cut the number of requests: 2 MiB up
                        // to 20 MiB, 8 MiB above that, and 30 MiB above 60 MiB, each a multiple of
                        // 256 KiB as chunked Drive uploads require. Example: a 50 MiB file uses 8
                        // MiB chunks, so it is sent in seven chunks.
                        int chunkSize = 1024 * 1024 * 2;
                        if (fileSize > 20 * 1024 * 1024)
                        {
                            chunkSize = 1024 * 1024 * 8;
                        }

                        if (fileSize > 60 * 1024 * 1024)
                        {
                            chunkSize = 1024 * 1024 * 30;
                        }

                        request.ChunkSize = chunkSize;
                        // Reports bytes sent on every progress event. A cancelled token only
                        // records a message here, while UploadAsync itself observes the token.
                        request.ProgressChanged += (IUploadProgress progress) =>
                        {
                            if (cancellationToken.IsCancellationRequested)
                            {
                                LastError = "Google Drive - Upload cancelled";
                            }

                            progressDelegate?.Invoke(new CopyProgress() { BytesCopied = progress.BytesSent });
                        };

                        request.ResponseReceived += file =>
                        {
                        };

                        // Blocks on the async upload; a Failed status carries the exception, which
                        // is rethrown so the catch below records it.
                        var uploadProgress = request.UploadAsync(cancellationToken).GetAwaiter().GetResult();
                        if (uploadProgress.Status == UploadStatus.Failed)
                            throw uploadProgress.Exception;

                        fileStream.Close();
                    }
                }
                catch (Exception ex)
                {
                    errCode = StorageDeviceErrorCode.UnhandledException;
                    LastError = ex.Message;
                }
            }
            return errCode;
        }

        /// <summary>
        /// Looks up one child of parentId by exact name, limited to folders or to non-folders and
        /// excluding trashed items. It returns the first match from the first page, or null with
        /// ItemNotFound. Backslashes and single quotes are escaped for the query string, so Bob's
        /// becomes Bob\'s inside the quotes. Any request failure yields UnhandledException without
        /// setting LastError. When several items share the name, the service decides which one
        /// comes first.
        /// </summary>
        private Google.Apis.Drive.v3.Data.File GetDriveItem(string parentId, string itemName, bool isFolder, out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;

                var listRequest = _driveService.Files.List();
                string escapedItemName = itemName.Replace("\\", "\\\\").Replace("'", "\\'");
                listRequest.Q = isFolder
                ? $"name = '{escapedItemName}' and '{parentId}' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false"
                : $"name = '{escapedItemName}' and '{parentId}' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false";
                listRequest.Spaces = "drive";
                listRequest.Fields = "nextPageToken, files(*)";
                listRequest.PageToken = pageToken;
                var folders = listRequest.Execute();
                if (folders.Files.Count > 0)
                {
                    return folders.Files[0];
                }
                else
                {
                    errCode = StorageDeviceErrorCode.ItemNotFound;
                }
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }

            return null;
        }

        /// <summary>
        /// Resolves the folder that holds pathName and reports its absence as PathError instead of
        /// ItemNotFound, so callers can tell a missing parent from a missing item; other codes pass
        /// through unchanged.
        /// </summary>
        private GoogleDriveStorageDeviceFolderInfo GetParentFolder(string pathName, out StorageDeviceErrorCode errCode)
        {
            string parentFolderPath = Path.GetDirectoryName(pathName);
            var folderInfo = (GoogleDriveStorageDeviceFolderInfo)GetDirectory(parentFolderPath);
            errCode = folderInfo.ErrorCode == StorageDeviceErrorCode.ItemNotFound
                        ? StorageDeviceErrorCode.PathError
                        : folderInfo.ErrorCode;

            return folderInfo;
        }
        /// <summary>
        /// Takes the MIME type from the Content Type value under the extension's key in the Windows
        /// registry's HKEY_CLASSES_ROOT, falling back to application/octet-stream. It then maps
        /// audio/mp4, and the .m4p extension, to audio/x-m4a. Example: ".M4P" is lowered to ".m4p"
        /// and, with no registry type, yields audio/x-m4a.
        /// </summary>
        private static string GetMimeType(string fileName)
        {
            string mimeType = "application/octet-stream";
            string extension = Path.GetExtension(fileName).ToLower();
            Microsoft.Win32.RegistryKey regKey = Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(extension);

            if (regKey != null && regKey.GetValue("Content Type") != null)
            {
                mimeType = regKey.GetValue("Content Type").ToString();
            }

            switch (mimeType)
            {
                case "audio/mp4": mimeType = "audio/x-m4a"; break;
                case "application/octet-stream": mimeType = extension == ".m4p" ? "audio/x-m4a" : mimeType; break;
            }

            return mimeType;
        }
    }
}
