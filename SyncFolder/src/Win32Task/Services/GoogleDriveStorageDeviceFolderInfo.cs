/*
 * Presents one Google Drive folder through IStorageDeviceFolderInfo by wrapping a Drive API File
 * item and the DriveService used to query and change it. Listing methods send Files.List queries
 * that select this folder's non-trashed children by parent id, split them by the Drive folder MIME
 * type, and build child folder and file views that share the same DriveService and extend this
 * object's PathName. Time setters, Rename and Delete send Files.Update or Files.Delete requests
 * for the wrapped item's id. Failures are caught and reported through error codes or messages
 * rather than thrown to the caller.
 */
using Google.Apis.Drive.v3.Data;
using Google.Apis.Drive.v3;
using SyncFolder.Win32Task.Extensions;
using System;
using System.Collections.Generic;
using System.IO;
using File = Google.Apis.Drive.v3.Data.File;

namespace SyncFolder.Win32Task.Services
{
    public class GoogleDriveStorageDeviceFolderInfo : IStorageDeviceFolderInfo
    {
        /// <summary>
        /// The Drive metadata item for this folder; null means the folder does not exist, and most
        /// members dereference it without a null check.
        /// </summary>
        protected File _driveItem;
        private DriveService _driveService;
        public bool Exists { get; }
        public bool Error { get; }
        public StorageDeviceErrorCode ErrorCode { get; }
        public string ErrorMessage { get; set; }

        public string PathName { get; private set; }
        /// <summary>
        /// Returns an empty string rather than throwing when no Drive item is wrapped.
        /// </summary>
        public string FolderId => _driveItem == null ? "" : _driveItem.Id;

        public string Name => _driveItem.Name;

        public bool Hidden => false;

        public bool System => false;

        public bool ReparsePoint => false;

        public DateTime CreationTime
        {
            // A missing CreatedTime reads as one day after DateTime.MinValue instead of throwing;
            // the setter changes only the cached item and sends nothing to Drive.
            get => _driveItem.CreatedTime == null ? DateTime.MinValue.AddDays(1) : _driveItem.CreatedTime.Value;
            set => _driveItem.CreatedTime = value;
        }

        public DateTime CreationTimeUtc
        {
            // Takes the same value as CreationTime, fallback included, and applies
            // ToUniversalTime, so its Kind decides whether the value shifts: Utc stays as is,
            // Local or Unspecified is converted from local time.
            get => (_driveItem.CreatedTime == null ? DateTime.MinValue.AddDays(1) : _driveItem.CreatedTime.Value).ToUniversalTime();
            // Goes through the CreationTime setter, so this too changes only the cached item.
            set => CreationTime = value.ToLocalTime();
        }

        public DateTime LastWriteTime
        {
            // Same fallback as CreationTime when ModifiedTime is missing.
            get => _driveItem.ModifiedTime == null ? DateTime.MinValue.AddDays(1) : _driveItem.ModifiedTime.Value;
            set
            {
                // The cached item is updated first, so the getter returns the new value whether or
                // not the server update below succeeds.
                _driveItem.ModifiedTime = value;
                try
                {
                    // The request body carries only ModifiedTime, so the update sends just that
                    // field for the item identified by _driveItem.Id.
                    var file = new File
                    {
                        ModifiedTime = _driveItem.ModifiedTime
                    };
                    var request = _driveService.Files.Update(file, _driveItem.Id);
                    // A failed request is caught and dropped without setting Error or
                    // ErrorMessage.
                    request.Execute();
                }
                catch (Exception)
                {
                }
            }
        }

        public DateTime LastWriteTimeUtc
        {
            get => (_driveItem.ModifiedTime == null ? DateTime.MinValue.AddDays(1) : _driveItem.ModifiedTime.Value).ToUniversalTime();
            // Routes through the LastWriteTime setter, so setting the UTC value also sends the
            // change to Drive.
            set => LastWriteTime = value.ToLocalTime();
        }

        public bool IsRootFolder => false;

        /// <summary>
        /// Exists follows only from whether driveItem is null; isError and errorCode are stored as
        /// given and not checked against it, so a null item can come with Error false.
        /// </summary>
        public GoogleDriveStorageDeviceFolderInfo(string pathName, File driveItem, DriveService driveService, bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None, string errorMessage = null)
        {
            PathName = pathName;
            _driveItem = driveItem;
            _driveService = driveService;

            Exists = driveItem != null;
            Error = isError;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Asks Drive for non-trashed children of this folder and reports empty only when the
        /// returned page has no files. On any exception errCode becomes UnhandledException and the
        /// method still returns true, so callers must check errCode before trusting an empty
        /// result.
        /// </summary>
        public bool IsEmpty(out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    // In the Drive query language the quoted folder id is matched against each
                    // child's parents list, and trashed items are left out.
                    request.Q = "'" + _driveItem.Id + "' in parents and trashed = false";
                    // Restricts the search to the user's Drive space.
                    request.Spaces = "drive";
                    // Fields asks only for ids, names and the page token, which is all this check
                    // reads.
                    request.Fields = "nextPageToken, files(id, name)";
                    request.PageToken = pageToken;
                    var result = request.Execute();
                    if (result.Files.Count > 0)
                        return false;
                } while (pageToken != null);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return true;
        }

        /// <summary>
        /// Same query as IsEmpty plus a filter on the Drive folder MIME type; returns true once a
        /// child folder comes back. An exception yields false with errCode UnhandledException.
        /// </summary>
        public bool HasSubFolders(out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    request.Q = "'" + _driveItem.Id + "' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                    request.Spaces = "drive";
                    request.Fields = "nextPageToken, files(id, name)";
                    request.PageToken = pageToken;
                    var result = request.Execute();
                    if (result.Files.Count > 0)
                        return true;
                } while (pageToken != null);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return false;
        }

        /// <summary>
        /// Any child whose MIME type is not the Drive folder type counts as a file, which includes
        /// native Google document types as well as uploaded files. An exception yields false with
        /// errCode UnhandledException.
        /// </summary>
        public bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    request.Q = "'" + _driveItem.Id + "' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false";
                    request.Spaces = "drive";
                    request.Fields = "nextPageToken, files(id, name)";
                    request.PageToken = pageToken;
                    var result = request.Execute();
                    if (result.Files.Count > 0)
                        return true;
                } while (pageToken != null);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return false;
        }

        /// <summary>
        /// Pages through all non-folder children with every field requested (files(*)) and wraps
        /// each usable one in a GoogleDriveStorageDeviceFileInfo whose path is PathName joined with
        /// the Drive name. If a request throws, errCode becomes UnhandledException and the returned
        /// list holds the entries read before the failure.
        /// </summary>
        public IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFilePathNames, out StorageDeviceErrorCode errCode)
        {
            IList<GoogleDriveStorageDeviceFileInfo> listFiles = new List<GoogleDriveStorageDeviceFileInfo>();
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    request.Q = "'" + _driveItem.Id + "' in parents and mimeType != 'application/vnd.google-apps.folder' and trashed = false";
                    request.Spaces = "drive";
                    request.Fields = "nextPageToken, files(*)";
                    request.PageToken = pageToken;
                    char[] invalidFilePathChars = global::System.IO.Path.GetInvalidFileNameChars();
                    var result = request.Execute();
                    foreach (var file in result.Files)
                    {
                        // Only names free of characters invalid in a file name become usable
                        // entries.
                        if (file.Name.IndexOfAny(invalidFilePathChars) == -1)
                        {
                            var fullName = global::System.IO.Path.Combine(this.PathName, file.Name);
                            // The child view shares this object's DriveService instance, so its
                            // own requests go through the same service.
                            listFiles.Add(new GoogleDriveStorageDeviceFileInfo(fullName, file, _driveService));
                        }
                        else
                        {
                            // Rejected names are reported with a backslash joining PathName and
                            // the name after ReplaceChars with '?'; invalidFilePathNames must be
                            // non-null here, or the throw ends in the catch with
                            // UnhandledException.
                            var fileName = file.Name.ReplaceChars(invalidFilePathChars, "?");
                            invalidFilePathNames.Add(new InvalidFileProperties()
                            {
                                FilePathName = this.PathName + "\\" + fileName,
                                Error = InvalidFileProperties.InvalidFileError.InvalidFileName
                            });
                        }
                    }
                    // A null NextPageToken means the last page was read and ends the loop.
                    pageToken = result.NextPageToken;
                } while (pageToken != null);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return listFiles;
        }

        /// <summary>
        /// Works like GetFiles but keeps only Drive folder MIME types and returns
        /// GoogleDriveStorageDeviceFolderInfo children, which can be listed the same way in turn;
        /// rejected names go to invalidFolderPathNames as plain strings.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode)
        {
            IList<GoogleDriveStorageDeviceFolderInfo> listFolders = new List<GoogleDriveStorageDeviceFolderInfo>();
            errCode = StorageDeviceErrorCode.None;
            try
            {
                string pageToken = null;
                do
                {
                    var request = _driveService.Files.List();
                    request.Q = "'" + _driveItem.Id + "' in parents and mimeType = 'application/vnd.google-apps.folder' and trashed = false";
                    request.Spaces = "drive";
                    request.Fields = "nextPageToken, files(*)";
                    request.PageToken = pageToken;
                    char[] invalidFilePathChars = global::System.IO.Path.GetInvalidFileNameChars();
                    var result = request.Execute();
                    foreach (var driveFolderItem in result.Files)
                    {
                        if (driveFolderItem.Name.IndexOfAny(invalidFilePathChars) == -1)
                        {
                            var fullName = global::System.IO.Path.Combine(this.PathName, driveFolderItem.Name);
                            listFolders.Add(new GoogleDriveStorageDeviceFolderInfo(fullName, driveFolderItem, _driveService));
                        }
                        else
                        {
                            var folderName = driveFolderItem.Name.ReplaceChars(invalidFilePathChars, "?");
                            invalidFolderPathNames.Add(this.PathName + "\\" + folderName);
                        }
                    }
                    pageToken = result.NextPageToken;
                } while (pageToken != null);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            return listFolders;
        }

        /// <summary>
        /// Files.Delete removes the item by id without moving it to the trash; on failure the
        /// exception message comes back in errMsg.
        /// </summary>
        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
            try
            {
                var request = _driveService.Files.Delete(_driveItem.Id);
                request.Execute();
                errMsg = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Sends the new name together with the ModifiedTime held in the cached item, so the
        /// request states the known modification time rather than leaving that field out. The
        /// cached _driveItem.Name is not changed, so Name on this object still returns the old
        /// name.
        /// </summary>
        public StorageDeviceErrorCode Rename(string newName, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                var file = new File
                {
                    Name = newName,
                    ModifiedTime = _driveItem.ModifiedTime
                };
                var request = _driveService.Files.Update(file, _driveItem.Id);
                request.Execute();
                return StorageDeviceErrorCode.None;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Drive folders cannot be moved through this view; callers always get NotSupported and a
        /// fixed message.
        /// </summary>
        public StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage)
        {
            errorMessage = "Move not supported";
            return StorageDeviceErrorCode.NotSupported;
        }
    }
}
