/*
 * Represents one OneDrive file as an IStorageDeviceFileInfo, backed by a Microsoft Graph DriveItem
 * and the id of the drive that holds it. Name, size, extension and the creation and modification
 * times are read straight from that cached item. Delete and Rename send one request each through
 * the shared client of OneDriveAuthenticationService and block until it finishes. Neither method
 * lets an exception escape: each returns a StorageDeviceErrorCode and passes a message through an
 * out parameter. Exists only records whether an item was supplied, so the members that read the
 * item are usable only when it is true.
 */
using Google.Apis.Drive.v3.Data;
using SyncFolder.Win32Task.Services;
using System;
using System.IO;
using System.IO.Compression;

namespace SyncFolder.StorageDevices.OneDrive
{
    // =====================================================================
    // Classe OneDriveStorageDeviceFileInfo (IStorageDeviceFileInfo)
    // =====================================================================
    public class OneDriveStorageDeviceFileInfo : IStorageDeviceFileInfo
    {
        /// <summary>
        /// Drive that owns the item; together with the item's Id it addresses the file in every
        /// Graph request.
        /// </summary>
        private string _driveId;
        /// <summary>
        /// Can be null, which makes Exists false; every member that reads it assumes it is set.
        /// </summary>
        private Microsoft.Graph.Models.DriveItem _driveItem;  // File di OneDrive
        private bool _isReadOnly = false;

        // --------------------------------------------
        // IStorageDeviceFileInfo
        // --------------------------------------------
        public bool Exists { get; }

        public bool Error { get; }

        public StorageDeviceErrorCode ErrorCode { get; }

        public string ErrorMessage { get; }

        /// <summary>
        /// Path completo del file (es. "SyncFolder\Cartella interna\File.txt")
        /// </summary>
        public string PathName { get; }

        /// <summary>
        /// Nome del file (es. "File.txt")
        /// </summary>
        public string Name => _driveItem.Name;

        /// <summary>
        /// Nascosto, non implementato su OneDrive
        /// </summary>
        public bool Hidden => false;

        /// <summary>
        /// Sistema, non implementato su OneDrive
        /// </summary>
        public bool System => false;

        /// <summary>
        /// Sola lettura, gestione "stub"
        /// </summary>
        public bool IsReadOnly
        {
            get => false;
            set => _isReadOnly = value;
        }

        /// <summary>
        /// Estensione (es. ".txt")
        /// </summary>
        public string Extension => Path.GetExtension(Name);

        /// <summary>
        /// Dimensione del file (in byte)
        /// </summary>
        public FileLengthInfo Length => new FileLengthInfo {
            Length = _driveItem.Size.Value
        };

        /// <summary>
        /// Data di creazione (local time)
        /// </summary>

        public DateTime CreationTime => CreationTimeUtc.ToLocalTime();

        /// <summary>
        /// Data di creazione (UTC)
        /// </summary>
        public DateTime CreationTimeUtc => _driveItem.FileSystemInfo.CreatedDateTime.Value.UtcDateTime;

        /// <summary>
        /// Data ultima modifica (local time)
        /// </summary>

        public DateTime LastWriteTime => LastWriteTimeUtc.ToLocalTime();

        /// <summary>
        /// Data ultima modifica (UTC)
        /// </summary>
        public DateTime LastWriteTimeUtc => _driveItem.FileSystemInfo.LastModifiedDateTime.Value.UtcDateTime;

        // --------------------------------------------
        // Costruttore
        // --------------------------------------------
        public OneDriveStorageDeviceFileInfo(string pathName, string driveId, Microsoft.Graph.Models.DriveItem driveItem,
                                             bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None,
                                             string errorMessage = null)
        {
            // No Graph call is made here: the error flag, code and message are stored exactly as
            // passed, whether or not driveItem is null.
            this.PathName = pathName;
            _driveId = driveId;
            _driveItem = driveItem;
            this.Exists = driveItem != null;
            this.Error = isError;
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        /// <summary>
        /// Deletes the file with one Graph DELETE on its item id. GetAwaiter().GetResult() blocks
        /// the caller and rethrows the original exception rather than an AggregateException, which
        /// is what lets the typed catch clauses below match it.
        /// </summary>
        public StorageDeviceErrorCode Delete(out string errorMessage)
        {
            try
            {
                // Elimina un file da OneDrive
                OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .DeleteAsync().GetAwaiter().GetResult();

                errorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                // ODataError carries the service's own error code and text, formatted here as
                // "Error (code): message"; turning it into a StorageDeviceErrorCode is left to
                // OneDriveStorageDevice.ExceptionToErrorCode.
                errorMessage = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                errorMessage = ex.Message;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Exception ex)
            {
                // Any failure not caught above maps to UnhandledException and keeps the
                // exception's own message.
                errorMessage = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Renames by PATCHing a DriveItem that holds only the new name, so no other property of
        /// the file is sent. The item keeps its id, so this object can still address it afterwards,
        /// but its cached Name and PathName keep the old values.
        /// </summary>
        public StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage)
        {
            try
            {
                // Rename del file su OneDrive
                var updatedItem = new Microsoft.Graph.Models.DriveItem
                {
                    Name = newName
                };

                OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .PatchAsync(updatedItem).GetAwaiter().GetResult();

                errorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                errorMessage = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                errorMessage = ex.Message;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Writes nothing into the archive and reports success, whatever archive or position is
        /// passed.
        /// </summary>
        public StorageDeviceErrorCode AddToArchive(ZipArchive archive, int pathStartingPos, out string ErrorMessage)
        {
            ErrorMessage = null;
            return StorageDeviceErrorCode.None;
        }
    }
}
