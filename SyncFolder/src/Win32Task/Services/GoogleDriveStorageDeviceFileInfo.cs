/*
 * Wraps one Drive file item, or its absence, as an IStorageDeviceFileInfo, with Exists taken from
 * whether an item was passed. Name, Length and the time properties read the item directly, so they
 * are usable only when Exists is true. Delete and Rename act on the item's id through the
 * DriveService handed in by the device.
 */
using Google.Apis.Drive.v3;
using System;
using Drive = Google.Apis.Drive.v3;
using File = System.IO;

namespace SyncFolder.Win32Task.Services
{
    public class GoogleDriveStorageDeviceFileInfo : IStorageDeviceFileInfo
    {
        protected Google.Apis.Drive.v3.Data.File _driveItem;
        private DriveService _driveService;
        private bool _isReadOnly;
        /// <summary>
        /// The device passes a null item with isError set for failed lookups, along with a code
        /// that says why.
        /// </summary>
        public GoogleDriveStorageDeviceFileInfo(string pathName, Google.Apis.Drive.v3.Data.File driveItem, DriveService driveService, bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None, string errorMessage = null)
        {
            PathName = pathName;
            _driveItem = driveItem;
            _driveService = driveService;
            Exists = driveItem != null;
            Error = isError;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }
        public bool Exists { get; }

        public bool Error { get; }

        public StorageDeviceErrorCode ErrorCode { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Empty id when there is no item, so callers can read it without checking Exists first.
        /// </summary>
        public string FileId => _driveItem != null ? _driveItem.Id : "";

        public string PathName { get; }

        public string Name => _driveItem.Name;

        public bool Hidden => false;

        public bool System => false;

        public bool IsReadOnly { get => false; set => _isReadOnly = value; }

        public string Extension => File.Path.GetExtension(Name);

        /// <summary>
        /// Size is null for items with no stored content; their length is 0.
        /// </summary>
        public FileLengthInfo Length => new FileLengthInfo() { Length = _driveItem.Size ?? 0 };

        public DateTime CreationTime
        {
            get
            {
                // Items without a stored time report one day after DateTime.MinValue, which leaves
                // room for the time-zone shift in CreationTimeUtc; LastWriteTime uses the same
                // value.
                if (!_driveItem.CreatedTime.HasValue)
                {
                    return DateTime.MinValue.AddDays(1);
                }

                return _driveItem.CreatedTime.Value;
            }
        }

        public DateTime CreationTimeUtc => CreationTime.ToUniversalTime();

        public DateTime LastWriteTime
        {
            get
            {
                if (!_driveItem.ModifiedTime.HasValue)
                {
                    return DateTime.MinValue.AddDays(1);
                }

                return _driveItem.ModifiedTime.Value;
            }
        }

        public DateTime LastWriteTimeUtc => LastWriteTime.ToUniversalTime();

        /// <summary>
        /// Files.Delete in Drive v3 removes the item permanently rather than moving it to the
        /// trash.
        /// </summary>
        public StorageDeviceErrorCode Delete(out string errorMessage)
        {
            try
            {
                _driveService.Files.Delete(_driveItem.Id).Execute();
                errorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }
        /// <summary>
        /// Sends only the new name and the current modified time, so the update keeps the item's
        /// modification timestamp instead of letting the service set it to the time of the rename.
        /// </summary>
        public StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                var fileMetadata = new Google.Apis.Drive.v3.Data.File();
                fileMetadata.Name = newName;
                fileMetadata.ModifiedTime = _driveItem.ModifiedTime;
                _driveService.Files.Update(fileMetadata, _driveItem.Id).Execute();
                return StorageDeviceErrorCode.None;
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }
    }
}
