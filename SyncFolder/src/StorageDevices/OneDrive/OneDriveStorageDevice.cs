/*
 * Exposes a user's OneDrive as a storage device over Microsoft Graph, blocking on each async SDK
 * call through GetAwaiter().GetResult(). One of the Open overloads must succeed first, because it
 * stores the Graph client and the drive id that every later drive request uses. Lookups, folder
 * creation and uploads catch ODataError and ServiceException and turn them into
 * StorageDeviceErrorCode values through the two ExceptionToErrorCode overloads. GetDirectory and
 * CopyFile reopen and retry once when that code is InvalidAuthenticationToken. Files come in
 * through another device's OpenRead and go up by one PUT or an upload session, then get their
 * timestamps patched, while reads out of OneDrive are copied into memory, whole or one byte range
 * at a time.
 */
using Microsoft.Graph;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using SyncFolder.Win32Task.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

namespace SyncFolder.StorageDevices.OneDrive
{
    public class OneDriveStorageDevice : IStorageDevice
    {
        /// <summary>
        /// Null until an Open call reaches the Success state; every drive request below goes
        /// through this client.
        /// </summary>
        private GraphServiceClient _graphClient = null;
        /// <summary>
        /// Id of the signed-in user's own drive, read from Me.Drive during Open; every item path
        /// below is resolved against this drive's root.
        /// </summary>
        private String _driveId = null;
        private string _accessToken = null;
        private string _downloadUrl = null;

        /// <summary>
        /// 50 * 1024 * 1024 is 52,428,800 bytes; both values are fixed for this device.
        /// </summary>
        public long MaxReadStreamLimit { get; } = 50 * 1024 * 1024; // 50 MB
        public long PartialReadChunkSize { get; } = 50 * 1024 * 1024; // 50 MB

        /// <summary>
        /// Mass storage, WPD and zip creation are all reported as unsupported by fixed false
        /// values.
        /// </summary>
        public bool HasMassStorageSupport { get { return false; } }
        public bool IsWPDDevice { get { return false; } }

        public bool CanCreateZipFile { get { return false; } }

        /// <summary>
        /// Getter-only with no initializer, so it stays false; CopyFileToStream and
        /// CopyFileToStandardStorageDevice both throw NotImplementedException.
        /// </summary>
        public bool CanCopyToStream { get; }
        public bool CanCopyToStandardStorageDevice { get; }
        /// <summary>
        /// Set only by the ranged OpenRead when it fails and returns null; ExecCopyFile reads it
        /// from the source device to explain a missing stream.
        /// </summary>
        public String LastError { get; private set; }

        public string Name { get; }
        public string AccountName { get; }

        public OneDriveStorageDevice(string name, string accountName)
        {
            Name = name;
            AccountName = accountName;
        }

        /// <summary>
        /// Silent sign-in runs first when allowed; interactive sign-in runs only if it is allowed
        /// and silent was skipped or ended in AuthenticationRequired. With both flags false, a
        /// locally built Error result is returned. Only a Success state wires up the Graph client
        /// and drive id, and the drive lookup is not guarded, so its exceptions reach the caller.
        /// </summary>
        public AuthenticateRequestResult Open(bool allowSilent, bool allowInteractive)
        {
            AuthenticateRequestResult result = null;
            if (allowSilent)
            {
                result = OneDriveAuthenticationService.Instance.AuthenticateSilentAsync(AccountName).GetAwaiter().GetResult();

                ConditionalFileLogger.Log("OneDriveStorageDevice - AuthResult: " + result.AuthState.ToString());
            }
            if (allowInteractive && (result == null || result.AuthState == AuthenticateRequestResult.SignInState.AuthenticationRequired))
            {
                result = OneDriveAuthenticationService.Instance.AuthenticateInteractiveAsync().GetAwaiter().GetResult();

                ConditionalFileLogger.Log("OneDriveStorageDevice - AuthResult: " + result.AuthState.ToString());
            }
            if (result == null)
            {
                result = new AuthenticateRequestResult { AuthState = AuthenticateRequestResult.SignInState.Error, ErrorMessage = "Request not correctly formatted" };
            }

            _accessToken = result.AccessToken;
            if (result.AuthState == AuthenticateRequestResult.SignInState.Success)
            {
                _graphClient = OneDriveAuthenticationService.Instance.GraphClient;
                var drives = _graphClient.Me.Drive.GetAsync().GetAwaiter().GetResult();
                _driveId = drives.Id;
            }

            return result;
        }

        /// <summary>
        /// Silent-only reopen, also used by the retry paths in GetDirectory and CopyFile. No
        /// interactive prompt is tried here, and AccountNotRegistered and AuthenticationRequired
        /// are both reported as CanceledByUser; any other non-success state becomes Failed, with
        /// the service's error code and message passed through.
        /// </summary>
        public StorageDeviceOpenResult Open()
        {
            AuthenticateRequestResult res = OneDriveAuthenticationService.Instance.AuthenticateSilentAsync(AccountName).GetAwaiter().GetResult();

            _accessToken = res.AccessToken;
            if (res.AuthState == AuthenticateRequestResult.SignInState.Success)
            {
                _graphClient = OneDriveAuthenticationService.Instance.GraphClient;
                var drives = _graphClient.Me.Drive.GetAsync().GetAwaiter().GetResult();
                _driveId = drives.Id;
                return new StorageDeviceOpenResult { Status = ConnectStatus.Connected };
            }

            bool isClosedByUser = (res.AuthState == AuthenticateRequestResult.SignInState.AccountNotRegistered || res.AuthState == AuthenticateRequestResult.SignInState.AuthenticationRequired);
            return new StorageDeviceOpenResult { Status = isClosedByUser ? ConnectStatus.CanceledByUser : ConnectStatus.Failed, ErrorCode = res.ErrorCode, ErrorMessage = res.ErrorMessage };
        }

        public void Close()
        {
            /*
             *  Graph service doesn't has a close/dispose
             */
        }
        /// <summary>
        /// Removes the stored account through the authentication service; it leaves this device's
        /// client and drive id as they are.
        /// </summary>
        public async Task<bool> RemoveAccountAsync(string accountName)
        {
            return await OneDriveAuthenticationService.Instance.RemoveAccountAsync(accountName);
        }

        /// <summary>
        /// Creates the path's last segment as a folder under its parent, with the given times
        /// converted to UTC. The conflictBehavior of rename has the service give the new folder a
        /// different name when that name is taken, and the returned info still carries the
        /// requested path while the drive item holds the name the service chose. Failures come back
        /// as an info flagged as error rather than as an exception.
        /// </summary>
        public IStorageDeviceFolderInfo DirectoryCreate(string path, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            OneDriveStorageDeviceFolderInfo dstFolder = null;

            try
            {
                string parentFolderPath = System.IO.Path.GetDirectoryName(path);
                string folderName = System.IO.Path.GetFileName(path);


                var driveItem = new DriveItem
                {
                    Name = folderName,
                    Folder = new Folder(),
                    FileSystemInfo = new Microsoft.Graph.Models.FileSystemInfo { CreatedDateTime = createdDateTime.ToUniversalTime(), LastModifiedDateTime = modifiedDateTime.ToUniversalTime() },
                    AdditionalData = new Dictionary<string, object>()
                    {
                        { "@microsoft.graph.conflictBehavior", "rename" }
                    }
                };

                var newFolder = _graphClient.Drives[_driveId].Root
                                .ItemWithPath(parentFolderPath).Children
                                .PostAsync(driveItem).GetAwaiter().GetResult();

                dstFolder = new OneDriveStorageDeviceFolderInfo(path, _driveId, newFolder, false, StorageDeviceErrorCode.None);
            }
            catch (ODataError odataError)
            {
                string err = "Error (" + odataError.Error.Code + "): " + odataError.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDevice.DirectoryCreate - " + err);
                dstFolder = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, true, ExceptionToErrorCode(odataError), err);
            }
            catch (ServiceException e)
            {
                ConditionalFileLogger.Log("OneDriveStorageDevice.DirectoryCreate - Exception: " + e.Message);
                dstFolder = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, true, ExceptionToErrorCode(e), e.Message);
            }
            catch (Exception e)
            {
                dstFolder = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, true, StorageDeviceErrorCode.UnhandledException, e.Message);
            }

            return dstFolder;
        }

        /// <summary>
        /// Retries only on InvalidAuthenticationToken, which only the ODataError mapping produces;
        /// a 401 ServiceException maps to Unauthenticated and gets no retry. The retry happens
        /// once, so a second token failure is returned as it is.
        /// </summary>
        public IStorageDeviceFolderInfo GetDirectory(string path)
        {
            OneDriveStorageDeviceFolderInfo folderInfo = ExecGetDirectory(path);
            if (folderInfo.ErrorCode == StorageDeviceErrorCode.InvalidAuthenticationToken)
            {
                ConditionalFileLogger.Log("OneDriveStorageDevice.GetDirectory - Try to re-authenticate");
                Close();
                // Close does nothing, so this replaces the client and drive id only when silent
                // sign-in succeeds; otherwise the old ones stay.
                var retOpen = Open();
                if (retOpen.Status != ConnectStatus.Connected)
                {
                    ConditionalFileLogger.Log("StorageDeviceHelper.GetDirectory - Re-Authentication failed: " + retOpen.ErrorMessage);
                    return new OneDriveStorageDeviceFolderInfo(path, _driveId, null, true, StorageDeviceErrorCode.ReAuthenticationFailed, retOpen.ErrorMessage);
                }
                else
                {
                    ConditionalFileLogger.Log("StorageDeviceHelper.GetDirectory - Re-Authentication success");
                    folderInfo = ExecGetDirectory(path);
                }
            }
            return folderInfo;
        }

        /// <summary>
        /// A missing item is not an error here: ItemNotFound yields an info with no drive item, no
        /// error flag and ErrorCode None, and nothing is logged, so callers can test whether a
        /// folder exists without seeing a failure. Any other failure keeps its mapped code and
        /// message.
        /// </summary>
        private OneDriveStorageDeviceFolderInfo ExecGetDirectory(string path)
        {
            OneDriveStorageDeviceFolderInfo folderInfo = null;

            try
            {
                var driveItem = _graphClient.Drives[_driveId].Root.ItemWithPath(path).GetAsync().GetAwaiter().GetResult();
                folderInfo = new OneDriveStorageDeviceFolderInfo(path, _driveId, driveItem, false, StorageDeviceErrorCode.None);
            }
            catch (ODataError odataError)
            {
                string err = "Error (" + odataError.Error.Code + "): " + odataError.Error.Message;
                StorageDeviceErrorCode errCode = ExceptionToErrorCode(odataError);
                bool isError = (errCode != StorageDeviceErrorCode.ItemNotFound);

                if (isError)
                    ConditionalFileLogger.Log("OneDriveStorageDevice.GetDirectory - " + err);
                folderInfo = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, isError, isError ? errCode : StorageDeviceErrorCode.None, isError ? err : null);
            }
            catch (ServiceException e)
            {
                StorageDeviceErrorCode errorCode = ExceptionToErrorCode(e);
                bool isNotFound = (errorCode == StorageDeviceErrorCode.ItemNotFound);

                if (!isNotFound)
                    ConditionalFileLogger.Log($"OneDriveStorageDevice.GetDirectory - Exception (Url: ???): " + e.Message);
                folderInfo = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, !isNotFound, !isNotFound ? errorCode : StorageDeviceErrorCode.None, !isNotFound ? e.Message : null);
            }
            catch (Exception e)
            {
                folderInfo = new OneDriveStorageDeviceFolderInfo(path, _driveId, null, true, StorageDeviceErrorCode.UnhandledException, e.Message);
            }

            return folderInfo;
        }

        /// <summary>
        /// Follows the same not-found rule as ExecGetDirectory, but every ODataError and
        /// ServiceException is logged, not-found ones included, and there is no re-authentication
        /// retry.
        /// </summary>
        public IStorageDeviceFileInfo GetFile(string filePathName)
        {
            OneDriveStorageDeviceFileInfo fileInfo = null;
            try
            {
                var driveItem = _graphClient.Drives[_driveId].Root.ItemWithPath(filePathName).GetAsync().GetAwaiter().GetResult();
                fileInfo = new OneDriveStorageDeviceFileInfo(filePathName, _driveId, driveItem, false, StorageDeviceErrorCode.None);
            }
            catch (ODataError odataError)
            {
                string err = "Error (" + odataError.Error.Code + "): " + odataError.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDevice.GetFile  - " + err);

                StorageDeviceErrorCode errorCode = ExceptionToErrorCode(odataError);
                bool isNotFound = (errorCode == StorageDeviceErrorCode.ItemNotFound);
                fileInfo = new OneDriveStorageDeviceFileInfo(filePathName, _driveId, null, !isNotFound, !isNotFound ? errorCode : StorageDeviceErrorCode.None, !isNotFound ? err : null);
            }
            catch (ServiceException e)
            {
                ConditionalFileLogger.Log($"OneDriveStorageDevice.GetFile - Exception (Url: ???): " + e.Message);

                StorageDeviceErrorCode errorCode = ExceptionToErrorCode(e);
                bool isNotFound = (errorCode == StorageDeviceErrorCode.ItemNotFound);
                fileInfo = new OneDriveStorageDeviceFileInfo(filePathName, _driveId, null, !isNotFound, !isNotFound ? errorCode : StorageDeviceErrorCode.None, !isNotFound ? e.Message : null);
            }
            catch (Exception e)
            {
                fileInfo = new OneDriveStorageDeviceFileInfo(filePathName, _driveId, null, true, StorageDeviceErrorCode.UnhandledException, e.Message);
            }
            return fileInfo;
        }

        /// <summary>
        /// Lists only the folders directly under the drive root, each wrapped under its bare name
        /// rather than a full path. On error, errCode is set and the list is returned as it stands:
        /// null if the failure came before paging began, or partly filled if it came during paging.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> results = null;
            errCode = StorageDeviceErrorCode.None;
            try
            {
                var rootFolder = _graphClient.Drives[_driveId].Root.GetAsync().GetAwaiter().GetResult();

                var childrenRequest = _graphClient.Drives[_driveId].Items[rootFolder.Id].Children;
                var children = childrenRequest.GetAsync(requestConfig => {
                    // The filter keeps items whose folder facet is set; the ConsistencyLevel
                    // eventual header goes with it and is added again to each follow-up page
                    // request below.
                    requestConfig.QueryParameters.Filter = "folder ne null";
                    requestConfig.Headers.Add("ConsistencyLevel", "eventual");
                    // Top = 1 asks for one item per page, so the page iterator makes roughly one
                    // request per folder; the item callback returns true so iteration runs to the
                    // last page.
                    requestConfig.QueryParameters.Top = 1;
                }).GetAwaiter().GetResult();

                results = new List<IStorageDeviceFolderInfo>();

                var pageIterator = Microsoft.Graph.PageIterator<DriveItem, DriveItemCollectionResponse>
                        .CreatePageIterator(_graphClient, children, (item) =>
                        {
                            results.Add(new OneDriveStorageDeviceFolderInfo(item.Name, _driveId, item, false, StorageDeviceErrorCode.None));
                            return true;
                        }, (req) =>
                        {
                            req.Headers.Add("ConsistencyLevel", "eventual");
                            return req;
                        });

                // Blocks until every page is read; only then is the list complete.
                pageIterator.IterateAsync().GetAwaiter().GetResult();
                errCode = StorageDeviceErrorCode.None;
            }
            catch (ODataError odataError)
            {
                string err = "Error (" + odataError.Error.Code + "): " + odataError.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDevice.GetRootDirectories - " + err);
                errCode = ExceptionToErrorCode(odataError);
            }
            catch (ServiceException e)
            {
                ConditionalFileLogger.Log("OneDriveStorageDevice.GetRootDirectories - Exception: " + e.Message);
                errCode = ExceptionToErrorCode(e);
            }
            catch (TaskCanceledException)
            {
                errCode = StorageDeviceErrorCode.Canceled;
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return results;
        }

        /// <summary>
        /// Returns the whole file as an in-memory stream at position 0. Unlike the ranged overload,
        /// nothing is caught here, so Graph errors reach the caller.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName)
        {
            var stream = _graphClient.Drives[_driveId].Root.ItemWithPath(sourceFilePathName).Content.GetAsync().GetAwaiter().GetResult();
            // The response stream can't seek, and the copy seeks the source, so the file (below
            // MaxReadStreamLimit) is read into memory first.
            var buffered = new MemoryStream();
            stream.CopyTo(buffered);
            buffered.Position = 0;
            return buffered;
        }

        /// <summary>
        /// Returns one byte range as an in-memory stream, or null with LastError set on any
        /// failure. The Range end is inclusive: startIndex 0 with maxNumberOfOctets 52,428,800
        /// sends bytes=0-52428799, and the next call passes startIndex 52,428,800. The range is
        /// fetched from the download URL with a plain HttpClient, not through the Graph client.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets)
        {
            try
            {
                if (startIndex == 0)
                {
                    var data = _graphClient.Drives[_driveId].Root.ItemWithPath(sourceFilePathName).GetAsync().GetAwaiter().GetResult();
                    // TryGetValue leaves urlvalue null when the key is absent, and _downloadUrl is
                    // then null as well.
                    data.AdditionalData.TryGetValue("@microsoft.graph.downloadUrl", out object urlvalue);
                    _downloadUrl = (string)urlvalue;
                }

                var webRequest = new HttpRequestMessage(HttpMethod.Get, _downloadUrl);
                webRequest.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(startIndex, startIndex + maxNumberOfOctets - 1);


                // An error answer (an expired URL, say) fails the read rather than passing its body
                // on as the file's data. The chunk is copied out so the response can be released.
                using var httpClient = new HttpClient();
                using var response = httpClient.SendAsync(webRequest).GetAwaiter().GetResult();
                response.EnsureSuccessStatusCode();
                var stream = new MemoryStream();
                response.Content.CopyToAsync(stream).GetAwaiter().GetResult();
                stream.Position = 0;

                return stream;
            }
            catch (ODataError odataError)
            {
                string err = "Error (" + odataError.Error.Code + "): " + odataError.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDevice.OpenRead - " + err);
                LastError = odataError.Error.Message;
            }
            catch (ServiceException e)
            {
                ConditionalFileLogger.Log("OneDriveStorageDevice.OpenRead - Exception: " + e.Message);
                LastError = e.Message;
            }
            catch (Exception e)
            {
                LastError = e.Message;
            }
            return null;
        }

        public StorageDeviceErrorCode CopyFileToStream(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            throw new NotImplementedException();
        }

        public StorageDeviceErrorCode CopyFileToStandardStorageDevice(string sourceFilePathName, string destinationFilePathName, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg)
        {
            throw new NotImplementedException();
        }

        /// <summary>
        /// This overload throws; uploads go through the overload that takes a source device.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            throw new NotImplementedException();
        }
        /// <summary>
        /// Wraps ExecCopyFile with one re-authentication retry on InvalidAuthenticationToken. If
        /// the silent reopen fails, ReAuthenticationFailed is returned with the reopen message in
        /// errMsg. The retry starts the copy over, so the source file is opened and read again from
        /// its start.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            StorageDeviceErrorCode res = ExecCopyFile(srcDevice, sourceFilePathName, destinationFilePathName, fileSize, progressDelegate, cancellationToken, out errMsg, out hResult, allowOverwrite, createdDateTime, modifiedDateTime);

            if (res == StorageDeviceErrorCode.InvalidAuthenticationToken)
            {
                ConditionalFileLogger.Log("OneDriveStorageDevice.CopyFile - Try to re-authenticate");
                Close();
                var retOpen = Open();
                if (retOpen.Status != ConnectStatus.Connected)
                {
                    ConditionalFileLogger.Log("StorageDeviceHelper.CopyFile - Re-Authentication failed: " + retOpen.ErrorMessage);
                    errMsg = retOpen.ErrorMessage;
                    return StorageDeviceErrorCode.ReAuthenticationFailed;
                }
                else
                {
                    ConditionalFileLogger.Log("StorageDeviceHelper.CopyFile - Re-Authentication success");
                    res = ExecCopyFile(srcDevice, sourceFilePathName, destinationFilePathName, fileSize, progressDelegate, cancellationToken, out errMsg, out hResult, allowOverwrite, createdDateTime, modifiedDateTime);
                }
            }
            return res;
        }

        /// <summary>
        /// Uploads the source device's stream to the destination path, then patches the times. step
        /// records how far the upload got for the logs: 1 before the upload session exists, 2 once
        /// it does, and 3 after the session upload returns; the small-file path stays at 1. Success
        /// is decided by the upload alone, so a failed timestamp patch leaves errMsg set while the
        /// result is still None.
        /// </summary>
        private StorageDeviceErrorCode ExecCopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            int step = 1;
            errMsg = "";
            hResult = 0;
            try
            {
                bool isSuccess = false;

                // The source returns the whole file, and the using block disposes that stream on
                // every path, thrown ones included.
                using (Stream stream = srcDevice.OpenRead(sourceFilePathName))
                {
                    // A null stream means the source could not open the file; the result then
                    // falls through to WriteFailed, or Canceled if cancellation was requested
                    // meanwhile.
                    if (stream != null)
                    {
                        long streamSize = stream.Length;
                        string itemId = null;

                        // 320 * 1024 is 327,680 bytes; smaller files go up in a single PUT of the
                        // content, and larger ones through an upload session.
                        if (streamSize < 320 * 1024)
                        {
                            /*
                             *  File is < 320 KB, we can upload it without session
                             */
                            var result = _graphClient.Drives[_driveId].Items["root"].ItemWithPath(destinationFilePathName).Content.PutAsync(stream).GetAwaiter().GetResult();

                            ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile - Upload complete (using stream), File: '{destinationFilePathName}', Length: {streamSize},  Item ID: {result.Id}");
                            isSuccess = true;
                            itemId = result.Id;
                        }
                        else
                        {

                            // The conflictBehavior of replace makes the session overwrite an
                            // existing file at the destination path.
                            var uploadSessionRequestBody = new Microsoft.Graph.Drives.Item.Items.Item.CreateUploadSession.CreateUploadSessionPostRequestBody()
                            {
                                Item = new DriveItemUploadableProperties
                                {
                                    AdditionalData = new Dictionary<string, object>()
                                    {
                                        { "@microsoft.graph.conflictBehavior", "replace" }
                                    }
                                },
                            };
                            var uploadSession = _graphClient.Drives[_driveId].Items["root"].ItemWithPath(destinationFilePathName).CreateUploadSession.PostAsync(uploadSessionRequestBody, null, cancellationToken).GetAwaiter().GetResult();
                            step = 2;
                            // The slice is always a whole multiple of 320 KiB, the unit Graph
                            // upload sessions expect. For example, 1,048,576 bytes gives 1,048,576
                            // / 327,680 = 3, plus 1 is 4, so slices are 1,310,720 bytes;
                            // 20,971,520 bytes gives 65, which exceeds 30 and becomes 6, so slices
                            // are 1,966,080 bytes.
                            int fragSizeInMo = (int)(streamSize / (320 * 1024)) + 1;

                            if (fragSizeInMo > 30)
                                fragSizeInMo = 6;
                            if (fragSizeInMo > 180)
                                fragSizeInMo = 180;
                            int maxSlice = fragSizeInMo * 320 * 1024;

                            var fileUploadTask = new LargeFileUploadTask<DriveItem>(uploadSession, stream, maxSlice);


                            // Each progress report forwards the bytes uploaded so far to
                            // progressDelegate; once cancellation is requested, the report also
                            // deletes the upload session on the server and blocks until that call
                            // returns.
                            IProgress<long> progress = new Progress<long>(prog =>
                            {
                                progressDelegate?.Invoke(new CopyProgress() { BytesCopied = prog });
                                if (cancellationToken.IsCancellationRequested)
                                {
                                    fileUploadTask.DeleteSessionAsync().GetAwaiter().GetResult();
                                }
                            });

                            // The value 3 is passed to the upload task as its try limit, and
                            // cancellationToken is passed along so the upload can stop.
                            var uploadResult = fileUploadTask.UploadAsync(progress, 3, cancellationToken).GetAwaiter().GetResult();
                            step = 3;
                            // An upload that returns without an exception but with UploadSucceeded
                            // false ends as WriteFailed, or as Canceled if cancellation was
                            // requested.
                            isSuccess = uploadResult.UploadSucceeded;
                            if (isSuccess)
                                itemId = uploadResult.ItemResponse.Id;

                            ConditionalFileLogger.Log(uploadResult.UploadSucceeded ?
                                $"OneDriveStorageDevice.CopyFile - Upload (using session) complete, File: '{destinationFilePathName}', Length: {streamSize}, Item ID: {uploadResult.ItemResponse.Id}" :
                                $"OneDriveStorageDevice.CopyFile - Upload (using session) failed (step: {step}), File: '{destinationFilePathName}', Length: {streamSize}"
                            );
                        }

                        // itemId stays null after a failed session upload, so the patch is
                        // skipped. The patch sends a file facet, the times in UTC and the file's
                        // own name. Only an ODataError from it is caught here; any other exception
                        // reaches the outer catches and turns a finished upload into a failure
                        // result.
                        if (itemId != null)
                        {
                            try
                            {
                                var updateFile = new DriveItem
                                {
                                    File = new FileObject(),
                                    FileSystemInfo = new Microsoft.Graph.Models.FileSystemInfo { CreatedDateTime = createdDateTime.ToUniversalTime(), LastModifiedDateTime = modifiedDateTime.ToUniversalTime() },
                                    Name = Path.GetFileName(destinationFilePathName),
                                };
                                _graphClient.Drives[_driveId].Items[itemId].PatchAsync(updateFile).GetAwaiter().GetResult();
                            }
                            catch (ODataError e)
                            {
                                errMsg = e.Error?.Message;
                                ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile  - PatchAsync for CreatedDateTime and LastModifiedDateTime failed - File: '{destinationFilePathName}', Error: {errMsg}");
                            }
                        }
                    }
                    else
                    {
                        errMsg = string.IsNullOrEmpty(srcDevice.LastError) ? "Source device - Can't create stream" : srcDevice.LastError;
                        ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile  - CopyFailed (S) - File: '{sourceFilePathName}', Length: {fileSize}, Error: {errMsg}");
                    }
                }
                return isSuccess ? StorageDeviceErrorCode.None : cancellationToken.IsCancellationRequested ? StorageDeviceErrorCode.Canceled : StorageDeviceErrorCode.WriteFailed;
            }
            catch (ODataError e)
            {
                // These catches return the mapped code with errMsg set; an ODataError coded
                // InvalidAuthenticationToken is what makes CopyFile reopen and retry.
                errMsg = "Error (" + e.Error.Code + "): " + e.Error.Message;
                ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile - Error (step: {step}) - File: '{destinationFilePathName}', Length: {fileSize},  {errMsg}");
                return ExceptionToErrorCode(e);
            }
            catch (ServiceException e)
            {
                errMsg = e.Message;
                ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile - Exception 2 (step: {step}) - File: '{destinationFilePathName}', Length: {fileSize}, Error: {e.Message}");
                return ExceptionToErrorCode(e);
            }
            catch (Exception e)
            {
                errMsg = e.Message;
                ConditionalFileLogger.Log($"OneDriveStorageDevice.CopyFile - Exception 3 (step: {step}) - File: {destinationFilePathName}, Length: {fileSize}, Error: {errMsg}");
                // A cancelled upload ends here with the token's exception.
                return cancellationToken.IsCancellationRequested ? StorageDeviceErrorCode.Canceled : StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Maps by HTTP status only: 409 and 405 both become NameAlreadyExists, 507 becomes
        /// DeviceIsFull, and any status not listed becomes UnhandledException. No status maps to
        /// InvalidAuthenticationToken, so a ServiceException never starts the re-authentication
        /// retries.
        /// </summary>
        static public StorageDeviceErrorCode ExceptionToErrorCode(ServiceException e)
        {
            switch (e.ResponseStatusCode)
            {
                case (int)HttpStatusCode.Unauthorized:
                    return StorageDeviceErrorCode.Unauthenticated;
                case (int)HttpStatusCode.Forbidden:
                    return StorageDeviceErrorCode.AccessDenied;
                case (int)HttpStatusCode.NotFound:
                    return StorageDeviceErrorCode.ItemNotFound;
                case (int)HttpStatusCode.Conflict:
                    return StorageDeviceErrorCode.NameAlreadyExists;
                case (int)HttpStatusCode.MethodNotAllowed:
                    return StorageDeviceErrorCode.NameAlreadyExists;
                case (int)HttpStatusCode.ServiceUnavailable:
                    return StorageDeviceErrorCode.ServiceNotAvailable;
                case 507: // Insufficient Storage
                    return StorageDeviceErrorCode.DeviceIsFull;
                default:
                    return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Maps the Graph error code string by exact, case-sensitive match; notAllowed joins
        /// nameAlreadyExists as NameAlreadyExists, and any code not listed becomes
        /// UnhandledException.
        /// </summary>
        static public StorageDeviceErrorCode ExceptionToErrorCode(ODataError e)
        {
            switch (e.Error.Code)
            {
                case "invalidRequest":
                    return StorageDeviceErrorCode.RequestRejected;
                case "accessDenied":
                    return StorageDeviceErrorCode.AccessDenied;
                case "itemNotFound":
                    return StorageDeviceErrorCode.ItemNotFound;
                case "nameAlreadyExists":
                    return StorageDeviceErrorCode.NameAlreadyExists;
                case "notAllowed":
                    return StorageDeviceErrorCode.NameAlreadyExists;
                case "serviceNotAvailable":
                    return StorageDeviceErrorCode.ServiceNotAvailable;
                case "quotaLimitReached":
                    return StorageDeviceErrorCode.DeviceIsFull;
                case "unauthenticated":
                    return StorageDeviceErrorCode.Unauthenticated;
                case "InvalidAuthenticationToken":
                    return StorageDeviceErrorCode.InvalidAuthenticationToken;
                default:
                    return StorageDeviceErrorCode.UnhandledException;
            }
        }
    }
}
