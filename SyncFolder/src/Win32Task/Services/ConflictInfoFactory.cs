/*
 * Builds the list of a sync task's conflicting folders and files, with modification times and
 * sizes from each location. It loads the task's saved TaskExecutionConflict record, opens storage
 * devices for both locations from the request's connection settings, and reads each conflict on
 * the side or sides where it lives. Conflicting folders are expanded into their files through
 * Win32FilesAndFoldersCollector using the task's filters. Conflicting files are added afterwards,
 * unless an item with the same relative path is already listed. Items that can't be read are
 * skipped instead of failing the whole call.
 */
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;



namespace SyncFolder.Win32Task.Services
{
    public class ConflictInfoFactory
    {
        /// <summary>
        /// Reported through the out parameter; any value other than None comes with a null result.
        /// </summary>
        public enum ConflictInfoError
        {
            None,
            DriveNotSpecified,
            DriveNotAvailable,
            NetworkShareNotAccessible,
            AccountNotRegisteredAnymore,
            TaskExecutionConflictMissing,
            DirectoryDoesntExist
        }

        /// <summary>
        /// Returns null with error set when the conflict record is missing or either location fails
        /// to open; otherwise returns a ConflictInfo that may hold no items. The token is only
        /// passed on to the collector.
        /// </summary>
        public ConflictInfo GetConflictInfo(ConflictFilesRequest request, out ConflictInfoError error, CancellationToken cancelToken)
        {
            error = ConflictInfoError.None;

            // Without a saved conflict record for this task ID there is nothing to list.
            var taskExecutionConflict = TaskExecutionConflict.Load(request.Task.ID);

            if (taskExecutionConflict == null)
            {
                error = ConflictInfoError.TaskExecutionConflictMissing;
                return null;
            }

            // Location A
            var pathA = request.Task.SourcePath;
            var driveLetterA = request.DriveLetterA;
            var driveTypeA = request.DriveTypeA;
            var deviceIdA = request.DeviceIdA;
            var serverNameA = request.ServerNameA;
            var serverPortA = request.ServerPortA;
            var userNameA = request.AccountNameA;
            var passwordA = request.PasswordA;
            var connectionModeA = request.FTPConnectionModeA;
            var tlsProtocolA = request.TLSProtocolA;
            var privKeyPathNameA = request.PrivKeyFilePathNameA;
            var privKeyPassphraseA = request.PrivKeyPassphraseA;

            // Location B
            var pathB = request.Task.DestinationPath;
            var driveLetterB = request.DriveLetterB;
            var driveTypeB = request.DriveTypeB;
            var deviceIdB = request.DeviceIdB;
            var serverNameB = request.ServerNameB;
            var serverPortB = request.ServerPortB;
            var userNameB = request.AccountNameB;
            var passwordB = request.PasswordB;
            var connectionModeB = request.FTPConnectionModeB;
            var tlsProtocolB = request.TLSProtocolB;
            var privKeyPathNameB = request.PrivKeyFilePathNameB;
            var privKeyPassphraseB = request.PrivKeyPassphraseB;


            StorageDeviceHelper.OpenError openError;
            int openErrorCode;
            string openErrorMessage;
            bool logoutFromDevice;

            // Both opens share the same out variables; B is opened only when A opened, so on a
            // failure they hold the failed location's results.
            var storageDeviceA = StorageDeviceHelper.OpenStorageDevice(pathA,
                driveLetterA, driveTypeA, deviceIdA, serverNameA, serverPortA, userNameA, passwordA, null,
                connectionModeA, tlsProtocolA, privKeyPathNameA, privKeyPassphraseA, out logoutFromDevice, 3, out openError, out openErrorCode, out openErrorMessage);

            var storageDeviceB = storageDeviceA == null ? null : StorageDeviceHelper.OpenStorageDevice(pathB,
                driveLetterB, driveTypeB, deviceIdB, serverNameB, serverPortB, userNameB, passwordB, null,
                connectionModeB, tlsProtocolB, privKeyPathNameB, privKeyPassphraseB, out logoutFromDevice, 3, out openError, out openErrorCode, out openErrorMessage);

            // The error cast relies on OpenError values lining up with ConflictInfoError.
            if (storageDeviceA == null || storageDeviceB == null)
            {
                error = (ConflictInfoError)openError;
                return null;
            }

            var conflictInfo = new ConflictInfo
            {
                TaskID = request.Task.ID
            };

            // Turns each task path into a device path for its drive letter and then into a DOS
            // device path for its drive type; every relative conflict path below is combined with
            // these roots.
            var pathARooted = StorageDeviceHelper.PathNameToDOSDevicePathName(StorageDeviceHelper.PathNameToStorageDevicePathName(pathA, driveLetterA), driveTypeA);
            var pathBRooted = StorageDeviceHelper.PathNameToDOSDevicePathName(StorageDeviceHelper.PathNameToStorageDevicePathName(pathB, driveLetterB), driveTypeB);

            foreach (TaskExecutionConflict.FolderConflict cFolder in taskExecutionConflict.ConflictFolders)
            {
                // A folder is read only from the location its record names: A when InLocA is set,
                // otherwise B, even when its status is ModifiedInBothLocations.
                var dir = cFolder.InLocA ? storageDeviceA.GetDirectory(System.IO.Path.Combine(pathARooted, cFolder.RelativePathName)) :
                                           storageDeviceB.GetDirectory(System.IO.Path.Combine(pathBRooted, cFolder.RelativePathName));

                // A folder that can't be read or no longer exists is logged and skipped, so
                // neither it nor its files are listed.
                if (dir.Error || !dir.Exists)
                {
                    var pathLoc = cFolder.InLocA ? pathARooted : pathBRooted;
                    ConditionalFileLogger.Log($"Can't get directory {pathLoc}, errorCode: {dir.ErrorCode}");
                    continue;
                }

                // Single folders get SingleInA or SingleInB depending on InLocA; all others get
                // ModifiedInBothLocations.
                var cStatus = cFolder.IsSingle ? cFolder.InLocA ? ConflictItemInfo.ConflictStatus.SingleInA : ConflictItemInfo.ConflictStatus.SingleInB : ConflictItemInfo.ConflictStatus.ModifiedInBothLocations;
                var cFolderItemInfo = new ConflictItemInfo { RelativePathName = cFolder.RelativePathName, Status = cStatus, IsFolder = true };
                conflictInfo.Items.Add(cFolderItemInfo);

                // Only the side that was read gets a timestamp; the other side's field is not set
                // here.
                if (cFolder.InLocA)
                {
                    cFolderItemInfo.ModifiedDateTimeUtcA = dir.LastWriteTimeUtc;
                }
                else
                {
                    cFolderItemInfo.ModifiedDateTimeUtcB = dir.LastWriteTimeUtc;
                }

                var folderPath = dir.PathName;
                // Index of the first character after the folder path and its separator, so the
                // collected names are relative to this folder, as the file items below expect. For
                // example "D:\Data" (7 characters) gives 8, and "D:\Data\" (8 characters) also
                // gives 8.
                var folderPathNameOffset = folderPath.EndsWith(@"\") ? folderPath.Length : (folderPath.Length + 1);

                // Output collections filled by the collector; only filesDict is read afterwards.
                var filesDict = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                var foldersDict = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                var folderPathNames = new List<string>();
                var filePathNames = new List<string>();
                var subFolderPathNames = new List<string>();
                var invalidFilesProperties = new List<InvalidFileProperties>();
                var symbolicLinks = new List<string>();

                StorageDeviceErrorCode collectorError;

                // Uses the task's own include and exclude filters, so the files listed match those
                // the sync would consider. Included file types are passed only when
                // FilesFilterMode is INCLUSIVE.
                var result = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(dir, folderPathNameOffset,
                    request.Task.IncludeAllRootFolders,
                    request.Task.IncludedRootSubFolderNames,
                    request.Task.ExcludeRootFiles,
                    request.Task.ExcludeHiddenFolders,
                    request.Task.ExcludeSystemFolders,
                    request.Task.DontCopyEmptyFolders,
                    request.Task.FilesFilterMode == SyncFilterModes.INCLUSIVE ? request.Task.IncludedFileTypes : null,
                    request.Task.ExcludedFileTypes,
                    request.Task.ExcludedSubFolderNames,
                    filesDict,
                    foldersDict,
                    subFolderPathNames,
                    folderPathNames,
                    filePathNames,
                    invalidFilesProperties,
                    symbolicLinks,
                    cancelToken,
                    out collectorError,
                    cFolder.InLocA,
                    null,
                    true);

                // When collection fails, the folder item stays listed without its files.
                if (result)
                {
                    // Same status as the folder, so each file collected inside it inherits that
                    // status.
                    var cStatusB = cFolder.IsSingle ? cFolder.InLocA ? ConflictItemInfo.ConflictStatus.SingleInA : ConflictItemInfo.ConflictStatus.SingleInB : ConflictItemInfo.ConflictStatus.ModifiedInBothLocations;

                    foreach (var cFileItem in filesDict)
                    {
                        // Joins the folder's relative path and the collector's key with a
                        // backslash, giving a path relative to the task root.
                        var cItemInfo = new ConflictItemInfo { RelativePathName = cFolder.RelativePathName + "\\" + cFileItem.Key, Status = cStatusB };

                        if (cFolder.InLocA)
                        {
                            cItemInfo.ModifiedDateTimeUtcA = cFileItem.Value.ModifiedDateTimeUtc;
                            cItemInfo.LengthA = cFileItem.Value.Length;
                        }
                        else
                        {
                            cItemInfo.ModifiedDateTimeUtcB = cFileItem.Value.ModifiedDateTimeUtc;
                            cItemInfo.LengthB = cFileItem.Value.Length;
                        }

                        conflictInfo.Items.Add(cItemInfo);
                    }
                }
            }

            // Runs after the folders, so files already listed under a conflicting folder are
            // caught by the duplicate check.
            foreach (TaskExecutionConflict.FileConflict cFile in taskExecutionConflict.ConflictFiles)
            {
                // Case-insensitive match on the whole relative path, scanning every item listed so
                // far, folders included.
                if (conflictInfo.Items.Any(i => i.RelativePathName.Equals(cFile.RelativePathName, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                var cStatus = cFile.IsSingle ? cFile.InLocA ? ConflictItemInfo.ConflictStatus.SingleInA : ConflictItemInfo.ConflictStatus.SingleInB : ConflictItemInfo.ConflictStatus.ModifiedInBothLocations;
                var cItemInfo = new ConflictItemInfo { RelativePathName = cFile.RelativePathName, Status = cStatus };
                IStorageDeviceFileInfo info;

                // Each case reads only the sides its status needs; a failed or missing read runs
                // continue, which moves to the next file of the foreach loop.
                switch (cStatus)
                {
                    case ConflictItemInfo.ConflictStatus.SingleInA:
                        info = storageDeviceA.GetFile(System.IO.Path.Combine(pathARooted, cFile.RelativePathName));
                        if (info.Error || !info.Exists) continue;
                        cItemInfo.ModifiedDateTimeUtcA = info.LastWriteTimeUtc;
                        cItemInfo.LengthA = info.Length.Length;
                        conflictInfo.Items.Add(cItemInfo);
                        break;

                    case ConflictItemInfo.ConflictStatus.SingleInB:
                        info = storageDeviceB.GetFile(System.IO.Path.Combine(pathBRooted, cFile.RelativePathName));
                        if (info.Error || !info.Exists) continue;
                        cItemInfo.ModifiedDateTimeUtcB = info.LastWriteTimeUtc;
                        cItemInfo.LengthB = info.Length.Length;
                        conflictInfo.Items.Add(cItemInfo);
                        break;

                    // Both sides must be readable; if B fails after A succeeded, the item is
                    // dropped even though its A fields were already set.
                    case ConflictItemInfo.ConflictStatus.ModifiedInBothLocations:
                        {
                            var infoA = storageDeviceA.GetFile(System.IO.Path.Combine(pathARooted, cFile.RelativePathName));
                            if (infoA.Error || !infoA.Exists) continue;
                            cItemInfo.ModifiedDateTimeUtcA = infoA.LastWriteTimeUtc;
                            cItemInfo.LengthA = infoA.Length.Length;

                            var infoB = storageDeviceB.GetFile(System.IO.Path.Combine(pathBRooted, cFile.RelativePathName));
                            if (infoB.Error || !infoB.Exists) continue;
                            cItemInfo.ModifiedDateTimeUtcB = infoB.LastWriteTimeUtc;
                            cItemInfo.LengthB = infoB.Length.Length;

                            conflictInfo.Items.Add(cItemInfo);
                        }
                        break;
                }
            }

            // Holds no items when the record listed nothing or every read failed.
            return conflictInfo;
        }
    }
}
