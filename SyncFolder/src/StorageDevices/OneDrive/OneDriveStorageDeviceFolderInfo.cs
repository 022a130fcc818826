/*
 * Represents one OneDrive folder as an IStorageDeviceFolderInfo, backed by a Microsoft Graph
 * DriveItem and its drive id. It answers questions about the folder by querying the folder's
 * children through the shared Graph client, blocking on each async call. GetFiles and
 * GetDirectories walk every page of children and wrap each file or subfolder in a new info object
 * whose path is this folder's path joined with the child's name. That lets a tree be explored one
 * level at a time. Failures come back as a StorageDeviceErrorCode, and the listing methods also
 * store a message in ErrorMessage.
 */
using Microsoft.Graph.Drives.Item.Items.Item.Children;
using Microsoft.Graph.Models;
using Microsoft.Graph.Models.ODataErrors;
using SyncFolder.Win32Task.Helpers;
using SyncFolder.Win32Task.Services;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace SyncFolder.StorageDevices.OneDrive
{
    // =====================================================================
    // Classe OneDriveStorageDeviceFolderInfo (IStorageDeviceFolderInfo)
    // =====================================================================
    public class OneDriveStorageDeviceFolderInfo : IStorageDeviceFolderInfo
    {
        /// <summary>
        /// Drive id and cached folder item. The item's Id addresses every Graph request, and the
        /// item also supplies Name and the timestamps. Both are protected, so subclasses can reach
        /// them.
        /// </summary>
        protected string _driveId;
        protected Microsoft.Graph.Models.DriveItem _driveItem;

        // --------------------------------------------
        // IStorageDeviceFolderInfo
        // --------------------------------------------
        public bool Exists { get; }

        public bool Error { get; }

        public StorageDeviceErrorCode ErrorCode { get; }

        /// <summary>
        /// Settable so GetFiles and GetDirectories can record the text of a failure. It keeps the
        /// constructor's message until one of them overwrites it.
        /// </summary>
        public string ErrorMessage { get; set; }

        /// <summary>
        /// Path completo dell'oggetto (es. "SyncFolder\Cartella interna\File.txt")
        /// </summary>
        public string PathName { get; private set; }

        /// <summary>
        /// Nome dell'oggetto (es. "File.txt")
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

        public bool ReparsePoint => false;

        /// <summary>
        /// Data di creazione (local time)
        /// </summary>
        public DateTime CreationTime
        {
            get
            {
                // Prefers the client-side times in the FileSystemInfo facet and falls back to the
                // item's own CreatedDateTime when that facet is absent. Value throws if the chosen
                // timestamp is null.
                DateTimeOffset? dato = (_driveItem.FileSystemInfo != null) ? _driveItem.FileSystemInfo.CreatedDateTime : _driveItem.CreatedDateTime;
                return dato.Value.LocalDateTime;
            }
            set
            {
                // Converts to UTC and delegates to CreationTimeUtc, so the change lands only in
                // the cached item. Nothing reaches OneDrive until LastWriteTimeUtc is set.
                CreationTimeUtc = value.ToUniversalTime();
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                // Uses the same source as CreationTime, converted to UTC: a stored 12:00 +02:00
                // reads back as 10:00 UTC.
                return ((_driveItem.FileSystemInfo != null) ? _driveItem.FileSystemInfo.CreatedDateTime : _driveItem.CreatedDateTime).Value.UtcDateTime;
            }
            set
            {
                // Writes to the same field the getter reads. new DateTimeOffset(value) takes its
                // offset from value.Kind. A Utc DateTime of 10:00 becomes 10:00 +00:00, while an
                // Unspecified one is treated as local time, so pass UTC values here.
                if (_driveItem.FileSystemInfo != null)
                    _driveItem.FileSystemInfo.CreatedDateTime = new DateTimeOffset(value);
                else
                    _driveItem.CreatedDateTime = new DateTimeOffset(value);
            }
        }

        /// <summary>
        /// Data ultima modifica (local time)
        /// </summary>
        public DateTime LastWriteTime
        {
            get
            {
                DateTimeOffset? dato = (_driveItem.FileSystemInfo != null) ? _driveItem.FileSystemInfo.LastModifiedDateTime : _driveItem.LastModifiedDateTime;
                return dato.Value.LocalDateTime;
            }
            set
            {
                // Converts to UTC and goes through the setter below, which also saves both times
                // to OneDrive.
                LastWriteTimeUtc = value.ToUniversalTime();
            }
        }
        public DateTime LastWriteTimeUtc
        {
            get
            {
                return ((_driveItem.FileSystemInfo != null) ? _driveItem.FileSystemInfo.LastModifiedDateTime : _driveItem.LastModifiedDateTime).Value.UtcDateTime;
            }
            set
            {
                // The cached item is updated first so the CreationTimeUtc and LastWriteTimeUtc
                // getters used below already return the new value.
                if (_driveItem.FileSystemInfo != null)
                    _driveItem.FileSystemInfo.LastModifiedDateTime = new DateTimeOffset(value);
                else
                    _driveItem.LastModifiedDateTime = new DateTimeOffset(value);

                // Both times are sent, so a creation time set earlier through CreationTime or
                // CreationTimeUtc reaches the server only here. To save both, set the creation
                // time first and then the write time. No exception from this PATCH is caught, so
                // Graph errors reach the caller of the setter.
                var fsInfo = new Microsoft.Graph.Models.FileSystemInfo
                {
                    CreatedDateTime     = new DateTimeOffset(this.CreationTimeUtc),
                    LastModifiedDateTime = new DateTimeOffset(this.LastWriteTimeUtc)
                };

                // The patch item carries only FileSystemInfo, so the folder's name and other
                // properties are left as they are.
                var updatedItem = new DriveItem
                {
                    FileSystemInfo = fsInfo
                };

                // Usa Microsoft.Graph.GraphServiceClient
                OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .PatchAsync(updatedItem).GetAwaiter().GetResult();
            }
        }

        public bool IsRootFolder => false;


        // --------------------------------------------
        // Costruttore
        // --------------------------------------------
        public OneDriveStorageDeviceFolderInfo(string pathName, string driveId, Microsoft.Graph.Models.DriveItem driveItem, 
                                               bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None,
                                               string errorMessage = null)
        {
            // Only stores the arguments without contacting Graph; Exists reflects nothing more
            // than whether a DriveItem was passed.
            this.PathName = pathName;
            _driveId = driveId;
            _driveItem = driveItem;
            this.Exists = (driveItem != null);
            this.Error = isError;
            this.ErrorCode = errorCode;
            this.ErrorMessage = errorMessage;
        }

        // --------------------------------------------
        // Metodi di IStorageDeviceFolderInfo
        // --------------------------------------------
        /// <summary>
        /// Controlla se la cartella su OneDrive è vuota.
        /// </summary>
        public bool IsEmpty(out StorageDeviceErrorCode errCode)
        {
            try
            {
                // Fetches only the first page of children, which is enough: an empty first page
                // means the folder has no children at all.
                var children = OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .Children
                    .GetAsync().GetAwaiter().GetResult();

                errCode = StorageDeviceErrorCode.None;
                return (children.Value.Count == 0);
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            // Reached only after a failure. The method then returns true, so callers must read
            // errCode before trusting the answer.
            return true;
        }

        /// <summary>
        /// Verifica se la cartella contiene sottocartelle.
        /// </summary>
        public bool HasSubFolders(out StorageDeviceErrorCode errCode)
        {
            try
            {
                // The filter keeps only items with a folder facet, and Top = 1 limits the reply to
                // at most one item. A single small response therefore tells whether any subfolder
                // exists. The ConsistencyLevel header is sent along with the filtered query.
                var children = OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .Children
                    .GetAsync((requestConfig) => {
                        requestConfig.QueryParameters.Filter = "folder ne null";
                        requestConfig.Headers.Add("ConsistencyLevel", "eventual");
                        requestConfig.QueryParameters.Top = 1;
                    }).GetAwaiter().GetResult();

                errCode = StorageDeviceErrorCode.None;
                return (children.Value.Count != 0);
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                string msg = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.HasSubFolders - " + msg);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.HasSubFolders - Exception: " + ex.Message);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Exception)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
            }
            // Reached only after a failure, which yields false; errCode is what tells this apart
            // from a folder with no subfolders.
            return false;
        }

        /// <summary>
        /// Verifica se questa cartella contiene dei file.
        /// </summary>
        public bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode)
        {
            // Delegates to GetFiles on the folder's direct children. On error the list it returned
            // is ignored and false comes back with errCode set.
            var items = GetFiles(null, SearchOption.TopDirectoryOnly, null, out errCode);
            if (errCode != StorageDeviceErrorCode.None)
                return false;
            return items.Count() != 0;
        }

        /// <summary>
        /// Ottiene la lista dei file in questa cartella.
        /// </summary>
        public IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, 
                                       IList<InvalidFileProperties> invalidFileNames, out StorageDeviceErrorCode errCode)
        {
            // Created before the try, so files gathered before a failure are still returned
            // alongside the error code. An empty list therefore means either no files or a failure
            // on the first request.
            IList<IStorageDeviceFileInfo> results = new List<IStorageDeviceFileInfo>();
            errCode = StorageDeviceErrorCode.None;

            ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetFiles - " + this.PathName + " (" + _driveItem.Id + ")");

            try
            {
                ChildrenRequestBuilder req = OneDriveAuthenticationService.Instance.GraphClient.Drives[_driveId].Items[_driveItem.Id].Children;

                // Top = 1 makes each page one item long. The PageIterator then follows each
                // next-page link until none is left, so every child is still visited, one request
                // per child. A folder with 3 children takes the first request plus 2 more.
                var childrenResponse = req.GetAsync((requestConfig) => {
                    requestConfig.QueryParameters.Top = 1;
                }).GetAwaiter().GetResult();

                // Usa il PageIterator per scorrere tutte le pagine dei risultati
                var pageIterator = Microsoft.Graph.PageIterator<DriveItem, DriveItemCollectionResponse>
                    .CreatePageIterator(OneDriveAuthenticationService.Instance.GraphClient,
                                        childrenResponse,
                                        // Passa una funzione che gestisce ogni item ricevuto
                                        (item) => {
                                            // Filtra per item di tipo file
                                            if (item.File != null)
                                            {
                                                // Reached only for children with a File facet;
                                                // folders are passed over but iteration continues.
                                                // global:: is needed because this class has a bool
                                                // property named System that would hide the System
                                                // namespace. For example, PathName SyncFolder and
                                                // child a.txt give SyncFolder\a.txt.
                                                string objectId = global::System.IO.Path.Combine(this.PathName, item.Name);
                                                results.Add(new OneDriveStorageDeviceFileInfo(objectId, _driveId, item));
                                            }
                                            // Restituisce true per continuare l'iterazione, false per fermarla
                                            return true;
                                        });

                // Avvia l'iterazione
                pageIterator.IterateAsync().GetAwaiter().GetResult();
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                string msg = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetFiles - " + msg);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
                this.ErrorMessage = msg;
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetFiles - Exception (Url: ???): " + ex.Message);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
                this.ErrorMessage = ex.Message;
            }
            catch (TaskCanceledException) // if the download task gets canceled
            {
                // Cancellation sets only the code; ErrorMessage keeps whatever text it had before.
                errCode = StorageDeviceErrorCode.Canceled;
            }
            catch (Exception ex)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
                this.ErrorMessage = ex.Message;
            }

            ConditionalFileLogger.Log($"OneDriveStorageDeviceFolderInfo.GetFiles - Got {results.Count} files");
            return results;
        }

        /// <summary>
        /// Ottiene la lista delle sottocartelle in questa cartella.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, 
                                             IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode)
        {
            // Stays null if the first children request fails, so callers must handle a null
            // result. Once that request succeeds, a later failure returns the subfolders gathered
            // so far.
            IList<IStorageDeviceFolderInfo> results = null;
            errCode = StorageDeviceErrorCode.None;

            ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetDirectories - " + this.PathName + " (" + _driveItem.Id + ")");

            try
            {
                ChildrenRequestBuilder childrenReq = OneDriveAuthenticationService.Instance.GraphClient.Drives[_driveId].Items[_driveItem.Id].Children;

                var childrenResponse = childrenReq.GetAsync((requestConfig) => {
                    // Filtering on the server with folder ne null means the callback below only
                    // receives folders, so it does no type check of its own.
                    requestConfig.QueryParameters.Filter = "folder ne null";
                    requestConfig.Headers.Add("ConsistencyLevel", "eventual");
                    requestConfig.QueryParameters.Top = 1;
                }).GetAwaiter().GetResult();

                results = new List<IStorageDeviceFolderInfo>();

                // Usa il PageIterator per scorrere tutte le pagine dei risultati
                var pageIterator = Microsoft.Graph.PageIterator<DriveItem, DriveItemCollectionResponse>
                .CreatePageIterator(OneDriveAuthenticationService.Instance.GraphClient,
                                    childrenResponse,
                    (item) => {
                        string subFolderPath = global::System.IO.Path.Combine(PathName, item.Name);

                        results.Add(new OneDriveStorageDeviceFolderInfo(subFolderPath, _driveId, item));
                        return true; // continua
                    },
                    (req) => {
                        // The configure lambda above shapes only the first request. This request
                        // configurator adds the ConsistencyLevel header to each follow-up page
                        // request as well.
                        req.Headers.Add("ConsistencyLevel", "eventual");
                        return req;
                    });
                pageIterator.IterateAsync().GetAwaiter().GetResult();

                ConditionalFileLogger.Log($"OneDriveStorageDeviceFolderInfo.GetDirectories - Found {results.Count} directories");
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                string msg = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetDirectories - " + msg);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
                this.ErrorMessage = msg;
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.GetDirectories - Exception (Url: ???): " + ex.Message);
                errCode = OneDriveStorageDevice.ExceptionToErrorCode(ex);
                this.ErrorMessage = ex.Message;
            }
            catch (TaskCanceledException) // if the download task gets canceled
            {
                errCode = StorageDeviceErrorCode.Canceled;
            }
            catch (Exception ex)
            {
                errCode = StorageDeviceErrorCode.UnhandledException;
                this.ErrorMessage = ex.Message;
            }
            return results;
        }

        /// <summary>
        /// Elimina la cartella (ed eventualmente ricorsivamente).
        /// </summary>
        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
            // Removes the folder with a single DELETE on its item id, blocking until Graph
            // answers; errors are mapped the same way as in the other methods.
            try
            {
                // Elimina la cartella su OneDrive
                OneDriveAuthenticationService
                    .Instance
                    .GraphClient
                    .Drives[_driveId]
                    .Items[_driveItem.Id]
                    .DeleteAsync().GetAwaiter().GetResult();

                errMsg = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Microsoft.Graph.Models.ODataErrors.ODataError ex)
            {
                errMsg = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.Delete - " + errMsg);
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.Delete - Exception: " + ex.Message);
                errMsg = ex.Message;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Exception ex)
            {
                errMsg = ex.Message;
                return StorageDeviceErrorCode.UnhandledException;
            }
        }

        /// <summary>
        /// Rinomina la cartella.
        /// </summary>
        public StorageDeviceErrorCode Rename(string newName, out string errorMessage)
        {
            // Sends a PATCH carrying only the new name. The cached item keeps the old Name, and
            // PathName is not recomputed, so both keep their old values after success.
            try
            {
                // Richiede il GraphServiceClient per modificare l'item
                var updatedItem = new DriveItem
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
                string msg = "Error (" + ex.Error.Code + "): " + ex.Error.Message;
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.Rename - " + msg);
                errorMessage = msg;
                return OneDriveStorageDevice.ExceptionToErrorCode(ex);
            }
            catch (Microsoft.Graph.ServiceException ex)
            {
                ConditionalFileLogger.Log("OneDriveStorageDeviceFolderInfo.Rename - Exception: " + ex.Message);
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
        /// Moving is not available on OneDrive; callers get NotSupported and nothing happens.
        /// </summary>
        public StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage)
        {
            errorMessage = "";
            return StorageDeviceErrorCode.NotSupported;
        }
    }
}
