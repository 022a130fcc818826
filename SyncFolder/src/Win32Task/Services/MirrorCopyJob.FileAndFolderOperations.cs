/*
 * Does the file-system work of a mirror run on two storage devices: copying aside files that are
 * about to be overwritten, restoring one folder through the collector and CopyFiles, renaming and
 * creating folders, and deleting files and folders that no longer belong. Conflict saving and
 * folder sync pick each entry's target from its IsLocA flag, which selects the destination root
 * and device when true and the source ones otherwise. The loops share the cancel token, the
 * _runSimulated switch, the run counters and the error flags with the rest of the job. They report
 * through OnCopyError, OnProgress, OnStateChange and OnFileCopyProgress. In the conflict-saving,
 * folder-renaming and folder-sync loops, a DeviceIsFull result stops further device work, and the
 * remaining entries are marked as failed instead of being attempted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        /// <summary>
        /// Saves the files to be saved by renaming
        /// </summary>
        /// <param name="sourceDOSDevicePath"></param>
        /// <param name="destinationDOSDevicePath"></param>
        /// <param name="filesToProcessDict"></param>
        private CopyResult SaveConflictingFilesByRenaming(string sourceDOSDevicePath,
                                                          string destinationDOSDevicePath,
                                                          Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesToProcessDict)
        {
            // Returns Success when nothing fails, when the run is simulated, or when no archived
            // version exists. Only entries whose other version already exists are touched, and the
            // Status of every other entry is left as it was.
            CopyResult copyResult = CopyResult.Success;

            if (!_runSimulated)
            {
                // Once set, every remaining entry is marked CopyRenameFailed and counted in
                // _nrOfFilesFailed without touching the device.
                bool giveUp = false;

                // Every winner's other version is saved, whichever way the winner goes (IsLocA).
                foreach (var file in filesToProcessDict)
                {
                    // A cancel request returns CancelledByUser, replacing any result set by
                    // earlier entries.
                    if (_cancelToken.IsCancellationRequested)
                    {
                        copyResult = CopyResult.CancelledByUser;
                        break;
                    }

                    if (!giveUp)
                    {
                        // The archived version sits beside the key's path under its OldName. For
                        // key "Docs\a.txt" with OldName "a.txt" and IsLocA true, the path is the
                        // destination root combined with "Docs\a.txt".
                        string relArchiveFileName = Path.Combine(Path.GetDirectoryName(file.Key), file.Value.OldName);
                        string absArchiveFileName = file.Value.IsLocA ? _destinationDOSDevicePath : _sourceDOSDevicePath;
                        absArchiveFileName = Path.Combine(absArchiveFileName, relArchiveFileName);

                        // Account, device and drive type follow the same IsLocA choice as the root
                        // path, so the log name and the copy all refer to the same side.
                        string accountName = file.Value.IsLocA ? _destinationAccountName : _sourceAccountName;
                        IStorageDevice storageDevice = file.Value.IsLocA ? _destinationStorageDevice : _sourceStorageDevice;
                        MirrorCopyOptions.LocationDriveType dstDriveType = file.Value.IsLocA ? _taskReq.Task.DestinationDriveType : _taskReq.Task.SourceDriveType;

                        StorageDeviceErrorCode savedFileError = StorageDeviceErrorCode.None;
                        string errMsg = "";
                        int hResult = 0;

                        // check if the file does not already exist: if yes, first save this one as <filename> - SFConflict - yyyymmdd-hhmmss.<filetype>

                        var archiveFileInfo = storageDevice.GetFile(absArchiveFileName);
                        // A null result or a missing file means there is nothing to preserve, so
                        // the entry is skipped without changing its status or the result.
                        if (archiveFileInfo != null && archiveFileInfo.Exists)
                        {
                            // The stamp is always 15 characters, 8 date digits, a dash and 6 time
                            // digits, so a file with OldName "report.docx" is saved as
                            // "report - SFConflict - " plus those 15 characters plus ".docx".
                            String conflictStamp = DateTime.Now.ToString("yyyyMMdd-HHmmss");
                            // The extension comes from the existing file and the base name from
                            // OldName. Both describe the same file, so the saved copy keeps its
                            // type.
                            String fileExtension = Path.GetExtension(archiveFileInfo.Name);
                            string conflictFileName = Path.GetFileNameWithoutExtension(file.Value.OldName) + " - SFConflict - " + conflictStamp + fileExtension;
                            // The copy goes to the same device and folder as the archived file,
                            // and the archived file itself stays in place. The trailing true and
                            // the file's creation and last-write times are passed along with the
                            // copy.
                            string absConflictFileName = Path.Combine(Path.GetDirectoryName(absArchiveFileName), conflictFileName);

                            // save it to the same storage device and storage device path

                            savedFileError = storageDevice.CopyFile(storageDevice, absArchiveFileName, absConflictFileName, archiveFileInfo.Length.Length,
                                                                    (progress) =>
                                                                    {
                                                                        // Percentage is bytes copied divided by the entry's
                                                                        // Length times 100, so 512 of 2048 bytes reports 25.
                                                                        OnFileCopyProgress?.Invoke(this, new FileCopyProgressEventArgs()
                                                                        {
                                                                            FilePathName = absArchiveFileName,
                                                                            PercentageCompleted = (int)((double)progress.BytesCopied / file.Value.Length * 100)
                                                                        });
                                                                    },
                                                                    _cancelToken, out errMsg, out hResult,
                                                                    true, archiveFileInfo.CreationTime, archiveFileInfo.LastWriteTime);

                            // An entry whose archived file exists ends as Success only when the
                            // copy returns no error; any error code marks it CopyRenameFailed.
                            if (savedFileError == StorageDeviceErrorCode.None)
                            {
                                file.Value.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success;
                            }
                            else
                            {
                                file.Value.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.CopyRenameFailed;

                                // The friendly path is used in the log and as the event source,
                                // while the conflict path is reported exactly as it was built.
                                string friendlyDosDevicePath = FriendlyDosDevicePathNameWithIStorageDevice(absArchiveFileName, accountName, storageDevice, dstDriveType);
                                ConditionalFileLogger.Log("Error " + savedFileError.ToString() + " when saving file '" + friendlyDosDevicePath + "' to " + absConflictFileName + ", message: " + errMsg);

                                // Only the first line of the error message, with trailing
                                // whitespace removed, goes into the event. A null or empty message
                                // becomes an empty string.
                                OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                                {
                                    Error = BackupError.RenameError,
                                    SourcePath = friendlyDosDevicePath,
                                    DestinationPath = absConflictFileName,
                                    Message = !string.IsNullOrEmpty(errMsg) ? errMsg.Split('\n')[0].TrimEnd() : ""
                                });

                                _nrOfFilesFailed++;

                                // Only a full or disconnected device stops the loop; after any
                                // other error the next entry is still tried.
                                if (savedFileError == StorageDeviceErrorCode.DeviceIsFull ||
                                    savedFileError == StorageDeviceErrorCode.DeviceHasDisconnected)
                                {
                                    giveUp = true;
                                    // A disconnected device is reported as DeviceHasDisconnected,
                                    // and this result replaces any OneOrMoreErrors set earlier.
                                    copyResult = savedFileError == StorageDeviceErrorCode.DeviceIsFull ? CopyResult.NotEnoughSpaceOnTarget : CopyResult.DeviceHasDisconnected;
                                }
                                else
                                {
                                    // This can only run while giveUp is false, so it never
                                    // replaces NotEnoughSpaceOnTarget or DeviceHasDisconnected.
                                    copyResult = CopyResult.OneOrMoreErrors;
                                }
                            }
                        }
                    }
                    else
                    {
                        // deal with it when we do the 'real' sync of files

                        file.Value.Status = Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.CopyRenameFailed;
                        _nrOfFilesFailed++;
                    }
                }
            }

            return copyResult;
        }

        private CopyResult RestoreFolder(string relativeFolderPath, bool isLocA, IStorageDevice srcStorageDevice, string srcDOSDevicePath, IStorageDevice dstStorageDevice, string dstDOSDevicePath,
                                                Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> restoredFiles,
                                                Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> restoredFolders)
        {
            // Collects the files and folders under one folder of the source mirror using the
            // task's filters, records them in the caller's restoredFiles and restoredFolders, then
            // copies the collected files. Returns OneOrMoreErrors without recording anything when
            // collection fails; otherwise it returns what CopyFiles returns.
            CopyResult result = CopyResult.Success;
            // Fresh collections are created for each call, so the collector only fills in what it
            // finds under this folder.
            Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesToCopyDict = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> foldersToSyncDict = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
            List<string> filesToDelete = new List<string>();
            List<string> subFoldersToDelete = new List<string>();
            List<string> conflictingFiles = new List<string>();
            List<InvalidFileProperties> invalidFileNames = new List<InvalidFileProperties>();
            List<string> invalidFolderNames = new List<string>();

            string absoluteFolderPath = Path.Combine(srcDOSDevicePath, relativeFolderPath);
            // Included file types are passed to the collector only in INCLUSIVE filter mode; in
            // any other mode it gets null for them.
            IStorageDeviceFolderInfo srcFolder = srcStorageDevice.GetDirectory(absoluteFolderPath);
            // The root length plus one separator is the offset that turns an absolute path into a
            // relative key. For "D:\Mirror" it is 10; for "D:\", which already ends in a
            // backslash, it is 3.
            int totalMirrorPathNameLength = srcDOSDevicePath.EndsWith("\\") ? srcDOSDevicePath.Length : srcDOSDevicePath.Length + 1; // don't take starting '\\' into account

            // restore the folder

            if (Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(srcFolder, totalMirrorPathNameLength,
                                                                                _taskReq.Task.IncludeAllRootFolders,
                                                                                _taskReq.Task.IncludedRootSubFolderNames,
                                                                                _taskReq.Task.ExcludeRootFiles,
                                                                                _taskReq.Task.ExcludeHiddenFolders,
                                                                                _taskReq.Task.ExcludeSystemFolders,
                                                                                _taskReq.Task.DontCopyEmptyFolders,
                                                                                _taskReq.Task.FilesFilterMode == SyncFilterModes.INCLUSIVE ? _taskReq.Task.IncludedFileTypes : null,
                                                                                _taskReq.Task.ExcludedFileTypes,
                                                                                _taskReq.Task.ExcludedSubFolderNames,
                                                                                filesToCopyDict,
                                                                                foldersToSyncDict,
                                                                                filesToDelete,
                                                                                subFoldersToDelete,
                                                                                conflictingFiles,
                                                                                invalidFileNames,
                                                                                invalidFolderNames,
                                                                                _cancelToken,
                                                                                out StorageDeviceErrorCode errorCode,
                                                                                isLocA,
                                                                                null,
                                                                                true))
            {
                // Collection succeeded, so the folder itself is recorded first with its UTC times.
                // HasChildren is true when at least one file or subfolder was collected.
                DateTime folderLastModifiedDate = srcFolder.LastWriteTimeUtc;
                DateTime folderCreatedDate = srcFolder.CreationTimeUtc;
                // With a root offset of 10, "D:\Mirror\Photos\2020" becomes the key "Photos\2020".
                string folderRelativePath = srcFolder.PathName.Substring(totalMirrorPathNameLength);
                // Add throws on an existing key, so this folder must not already be in
                // restoredFolders.
                restoredFolders.Add(folderRelativePath, new Win32FilesAndFoldersCollector.FolderBackupProperties()
                {
                    ModifiedDateTimeUtc = folderLastModifiedDate,
                    CreatedDateTimeUtc = folderCreatedDate,
                    HasChildren = (filesToCopyDict.Count() != 0 || foldersToSyncDict.Count() != 0),
                    IsLocA = isLocA
                });
                foreach (var folder in foldersToSyncDict)
                {
                    // Subfolders that are already recorded keep their existing properties and are
                    // not overwritten.
                    if (!restoredFolders.ContainsKey(folder.Key))
                    {
                        restoredFolders.Add(folder.Key, folder.Value);
                    }
                }
                foreach (var file in filesToCopyDict)
                {
                    // Files use Add, so a file key already in restoredFiles throws instead of
                    // being replaced.
                    restoredFiles.Add(file.Key, file.Value);
                }

                // copy the files

                OnStateChange?.Invoke(this, new StateEventArgs()
                {
                    Status = TaskBackupStatus.Copying,
                    NrOfFilesAtSource = _nrOfFilesAtSource,
                    NrOfFilesToCopy = filesToCopyDict.Count
                });

                // The collected files are copied with the task's history file types, and that
                // result becomes the result of this method.
                result = CopyFiles(filesToCopyDict, _taskReq.Task.HistoryFileTypes, null, true);
            }
            else
            {
                result = CopyResult.OneOrMoreErrors;
            }

            return result;
        }

        /// <summary>
        /// Renames one folder
        /// </summary>
        /// <param name="currentFullFolderPathName"></param>
        /// <param name="newFullFolderPathName"></param>
        /// <param name="folderStorageDevice"></param>
        /// <param name="errMsg"></param>
        private StorageDeviceErrorCode RenameFolder(string currentFullFolderPathName, string newFullFolderPathName, IStorageDevice folderStorageDevice, out string errMsg)
        {
            // First tries an in-place rename. If that fails, it moves the folder to a temporary
            // "__sf__" sibling and then to the new full path. Any failure, including an exception
            // mapped from its HResult, is logged and reported as a RenameError, and the last error
            // code is returned.
            errMsg = "";

            StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None;

            try
            {
                IStorageDeviceFolderInfo dstFolder = folderStorageDevice.GetDirectory(currentFullFolderPathName);
                if (dstFolder.Error)
                {
                    ConditionalFileLogger.Log($"Can't get directory {currentFullFolderPathName}, errorCode: {dstFolder.ErrorCode}");
                    errorCode = dstFolder.ErrorCode;
                    errMsg = dstFolder.ErrorMessage;
                }

                if (dstFolder != null)
                {
                    // Only the last path segment is used for the in-place rename, so this first
                    // step keeps the folder in its current parent.
                    string folderNewName = Path.GetFileName(newFullFolderPathName);

                    // renaming in 2 steps to make it most likely to succeed

                    errorCode = dstFolder.Rename(folderNewName, out errMsg);

                    if (errorCode != StorageDeviceErrorCode.None)
                    {
                        // For "D:\M\Old" the temporary path is "D:\M\Old__sf__". If the first move
                        // fails, the folder stays where it was. If the second move fails, it is
                        // left under this temporary name.
                        string tmpDestFolderPathName = $"{currentFullFolderPathName}__sf__";

                        errorCode = dstFolder.Move(tmpDestFolderPathName, out errMsg);
                        if (errorCode == StorageDeviceErrorCode.None)
                        {
                            // The moved folder is looked up again by its temporary path before the
                            // second move.
                            IStorageDeviceFolderInfo newDstFolder = folderStorageDevice.GetDirectory(tmpDestFolderPathName);
                            if (newDstFolder.Error)
                            {
                                ConditionalFileLogger.Log($"Can't get directory {tmpDestFolderPathName}, errorCode: {newDstFolder.ErrorCode}");
                                errorCode = newDstFolder.ErrorCode;
                                errMsg = newDstFolder.ErrorMessage;
                            }
                            else
                            {
                                errorCode = newDstFolder.Move(newFullFolderPathName, out errMsg);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // An exception from any step replaces the error code with one derived from its
                // HResult.
                errorCode = Win32Helper.HResultToErrorCode(ex.HResult);
                errMsg = ex.Message;
            }

            if (errorCode != StorageDeviceErrorCode.None)
            {
                ConditionalFileLogger.Log($"Can't rename folder '{currentFullFolderPathName}' to '{newFullFolderPathName}', errorCode: {errorCode}, errorMessage: {errMsg}");

                // The event sets only DestinationPath, with the first line of the message;
                // SourcePath stays unset.
                OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                {
                    Error = BackupError.RenameError,
                    DestinationPath = newFullFolderPathName,
                    Message = !string.IsNullOrEmpty(errMsg) ? errMsg.Split('\n')[0].TrimEnd() : ""
                });
            }

            return errorCode;
        }


        private void RenameFolders(IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> foldersToRenameList,
                                   IStorageDevice folderStorageDevice,
                                   string folderRootPath)
        {
            // In a real run, each entry is renamed from its old name to the name in its key, both
            // under folderRootPath. In a simulated run every entry is only counted.
            if (!_runSimulated)
            {
                bool giveUp = false;

                foreach (var folder in foldersToRenameList)
                {
                    if (_cancelToken.IsCancellationRequested)
                    {
                        // Cancellation stops the loop without marking the remaining entries.
                        break;
                    }

                    // Entries without an OldName, and all entries after the device reports full,
                    // are marked SyncFailed instead of being renamed.
                    if (!giveUp && !string.IsNullOrEmpty(folder.Value.OldName))
                    {
                        // For key "Photos\2020" with OldName "2020-old", the folder
                        // "root\Photos\2020-old" is renamed to "root\Photos\2020".
                        string oldFolderRelativePath = Path.Combine(Path.GetDirectoryName(folder.Key), folder.Value.OldName);
                        string oldFolderPathName = Path.Combine(folderRootPath, oldFolderRelativePath);

                        string newFolderRelativePath = folder.Key;
                        string newFolderPathName = Path.Combine(folderRootPath, newFolderRelativePath);

                        string errMsg = null;
                        var renameResult = RenameFolder(oldFolderPathName, newFolderPathName, folderStorageDevice, out errMsg);
                        // Errors other than DeviceIsFull have already been reported by
                        // RenameFolder, and the loop goes on. Such entries are neither counted nor
                        // marked SyncFailed.
                        if (renameResult != StorageDeviceErrorCode.None)
                        {
                            if (renameResult == StorageDeviceErrorCode.DeviceIsFull)
                            {
                                giveUp = true;
                            }
                        }
                        else
                        {
                            // _nrOfFoldersToRename counts successful renames in a real run and all
                            // entries in a simulated one.
                            _nrOfFoldersToRename++;
                        }
                    }
                    else
                    {
                        folder.Value.SyncFailed = true;
                    }
                }
            }
            else
            {
                _nrOfFoldersToRename += foldersToRenameList.Count();
            }
        }

        /// <summary>
        /// Synchronizes folders: creates them and adjusts the dates and created date and times if necessary
        /// </summary>
        /// <param name="foldersToProcessDict"></param>
        /// <param name="syncEmptyFoldersAlso"></param>
        /// <param name="skipDateTimeMismatch"></param>
        private void SyncFolders(IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> foldersToProcessDict,
                                 bool syncEmptyFoldersAlso,
                                 bool skipDateTimeMismatch)
        {
            // Creates each eligible folder on its target side, or rewrites the times of an
            // existing one, and reports progress as a percentage of all entries. A folder is
            // eligible when HasChildren is set or syncEmptyFoldersAlso is true; other folders are
            // only logged.
            DateTime started = DateTime.Now;
            int prevPercentageCompleted = -1;
            int errCount = 0;
            bool giveUp = false;

            // The counter is reset on every call, so afterwards it holds the count for this set of
            // folders only.
            _nrOfFoldersSynced = 0;
            // The count is taken once as the progress denominator. With no entries the loop never
            // runs, so no division by zero happens.
            int nrOfFoldersAtSource = foldersToProcessDict.Count();

            foreach (var folder in foldersToProcessDict)
            {
                if (_cancelToken.IsCancellationRequested)
                {
                    break;
                }

                if (!giveUp)
                {
                    // IsLocA true targets the destination root and device; otherwise the source
                    // ones are targeted.
                    string absoluteMirrorPathName = Path.Combine(folder.Value.IsLocA ? _destinationDOSDevicePath : _sourceDOSDevicePath, folder.Key);
                    IStorageDevice storageDevice = folder.Value.IsLocA ? _destinationStorageDevice : _sourceStorageDevice;

                    if (folder.Value.HasChildren || syncEmptyFoldersAlso)
                    {
                        // This stays true in a simulated run, so every eligible folder is counted
                        // as synced there without touching the device.
                        bool continueAfterError = true;

                        if (!_runSimulated)
                        {
                            StorageDeviceErrorCode syncErrorCode = StorageDeviceErrorCode.None;
                            string errMsg = null;

                            ConditionalFileLogger.Log($"Sync folder {absoluteMirrorPathName}");

                            try
                            {
                                var f = storageDevice.GetDirectory(absoluteMirrorPathName);
                                if (f.Error)
                                {
                                    ConditionalFileLogger.Log($"Can't get directory {absoluteMirrorPathName}, errorCode: {f.ErrorCode}");
                                    syncErrorCode = f.ErrorCode;
                                    errMsg = f.ErrorMessage;
                                }
                                else if (!f.Exists)
                                {
                                    // A missing folder is created with the stored UTC times
                                    // converted to local time.
                                    f = storageDevice.DirectoryCreate(absoluteMirrorPathName, folder.Value.CreatedDateTimeUtc.ToLocalTime(), folder.Value.ModifiedDateTimeUtc.ToLocalTime());
                                    if (f.Error)
                                    {
                                        ConditionalFileLogger.Log($"Can't create directory {absoluteMirrorPathName}, errorCode: {f.ErrorCode}");
                                        syncErrorCode = f.ErrorCode;
                                        errMsg = f.ErrorMessage;
                                    }
                                }
                                else if (!skipDateTimeMismatch) // update if they don't match
                                {
                                    // Both times are written whenever the folder exists and
                                    // skipDateTimeMismatch is false, without first comparing them.
                                    f.CreationTimeUtc = folder.Value.CreatedDateTimeUtc;
                                    f.LastWriteTimeUtc = folder.Value.ModifiedDateTimeUtc;
                                }
                            }
                            catch (Exception ex)
                            {
                                syncErrorCode = Win32Helper.HResultToErrorCode(ex.HResult);
                                errMsg = ex.Message;
                            }

                            if (syncErrorCode != StorageDeviceErrorCode.None)
                            {
                                ConditionalFileLogger.Log("Error " + syncErrorCode.ToString() + " when syncing folder '" + absoluteMirrorPathName + "', message: " + errMsg);

                                // DeviceIsFull stops all further folders. SharingViolation marks
                                // the folder failed, yet still counts it as synced and raises no
                                // event. Every other code is reported and counted as an error.
                                switch (syncErrorCode)
                                {

                                    case StorageDeviceErrorCode.DeviceIsFull:
                                        giveUp = true;
                                        continueAfterError = false;
                                        break;

                                    case StorageDeviceErrorCode.SharingViolation:
                                        break;

                                    default:
                                        continueAfterError = false;
                                        break;
                                }

                                folder.Value.SyncFailed = true;

                                if (!continueAfterError)
                                {
                                    // For the event only, the source path is built from the root
                                    // opposite to the target.
                                    string absSourcePath = Path.Combine(folder.Value.IsLocA ? _sourceDOSDevicePath : _destinationDOSDevicePath,
                                                                        folder.Key);

                                    OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                                    {
                                        Error = BackupError.CantSyncFolder,
                                        SourcePath = absSourcePath,
                                        DestinationPath = absoluteMirrorPathName,
                                        Message = !string.IsNullOrEmpty(errMsg) ? errMsg.Split('\n')[0].TrimEnd() : ""
                                            });
                                    errCount += 1;
                                    _syncFoldersError = true;
                                }
                            }
                        }

                        if (continueAfterError)
                        {
                            _nrOfFoldersSynced++;
                        }
                    }
                    else
                    {
                        ConditionalFileLogger.Log($"Don't sync folder {absoluteMirrorPathName}; it is empty");
                    }

                    if (!_runSimulated)
                    {
                        // Progress counts synced and failed folders together and fires only when
                        // the whole-number percentage rises. With 200 folders each one adds 0.5,
                        // so an event goes out every second folder.
                        double perc = (_nrOfFoldersSynced + errCount) / (double)nrOfFoldersAtSource * 100;

                        if ((int)perc > prevPercentageCompleted)
                        {
                            prevPercentageCompleted = (int)perc;
                            OnProgress?.Invoke(this, new ProgressEventArgs()
                            {
                                PercentageCompleted = prevPercentageCompleted
                            });
                        }
                    }
                }
                else
                {
                    // After giving up, each remaining folder is marked failed and counted as an
                    // error, without touching the device or raising progress.
                    folder.Value.SyncFailed = true;
                    errCount += 1;
                }
            }

            // Only the hours, minutes and seconds of the elapsed time are logged.
            TimeSpan elapsed = new TimeSpan(DateTime.Now.Ticks - started.Ticks);
            ConditionalFileLogger.Log($"Sync folders finished, took {elapsed.Hours}:{elapsed.Minutes}:{elapsed.Seconds} to finish");
        }

        /// <summary>
        /// Deletes the files, last step of the copy process
        /// </summary>
        /// <param name="filesToDelete"></param>
        /// <param name="storageDevice"></param>
        /// <param name="dirPath"></param>
        /// <param name="isLocA"></param>
        private void DeleteFiles(IEnumerable<string> filesToDelete, IStorageDevice storageDevice, string dirPath, bool isLocA)
        {
            // Deletes each relative file name under dirPath on the given device. Each success is
            // counted in the job totals and in the A or B counter chosen by isLocA.
            int nrOfFilesToDelete = filesToDelete.Count();
            int nrOfFilesDeleted = 0;

            if (!_runSimulated)
            {
                int prevPercentageCompleted = -1;
                int nrOfFilesFailed = 0;
                bool endInPathSep = dirPath.EndsWith("\\");

                foreach (var fn in filesToDelete)
                {
                    StorageDeviceErrorCode deleteErrorCode = StorageDeviceErrorCode.None;
                    string errMsg = null;

                    if (_cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Paths are joined with exactly one backslash whether or not dirPath already
                    // ends in one, so "D:\M" and "a.txt" give "D:\M\a.txt".
                    string absPathName = endInPathSep ? dirPath + fn : dirPath + "\\" + fn;

                    try
                    {
                        IStorageDeviceFileInfo f = storageDevice.GetFile(absPathName);
                        if (!f.Error)
                        {
                            // A file that no longer exists is neither counted as deleted nor
                            // reported as an error. An existing read-only file has its flag
                            // cleared before the delete is tried.
                            if (f.Exists)
                            {
                                if (f.IsReadOnly) // just to be sure, probably never will happen
                                {
                                    f.IsReadOnly = false;
                                }

                                deleteErrorCode = f.Delete(out errMsg);
                                if (deleteErrorCode == StorageDeviceErrorCode.None)
                                {
                                    _nrOfFilesDeleted++;
                                    if (isLocA)
                                    {
                                        _nrOfFilesDeletedLocA++;
                                    }
                                    else
                                    {
                                        _nrOfFilesDeletedLocB++;
                                    }
                                    nrOfFilesDeleted++;
                                }
                            }
                        }
                        else
                        {
                            // A lookup error is reported with an empty event message, because
                            // errMsg stays null on this path.
                            deleteErrorCode = f.ErrorCode;
                        }
                    }
                    catch (Exception ex)
                    {
                        deleteErrorCode = Win32Helper.HResultToErrorCode(ex.HResult);
                        // The exception message is prefixed with its HResult as eight upper-case
                        // hex digits.
                        errMsg = $"HResult: 0x{ex.HResult:X8} - {ex.Message}";
                    }

                    if (deleteErrorCode != StorageDeviceErrorCode.None)
                    {
                        ConditionalFileLogger.Log("Error " + deleteErrorCode.ToString() + " when deleting file '" + absPathName + "', message: " + errMsg);

                        OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                            {
                            Error = BackupError.CantDeleteFile,
                            DestinationPath = absPathName,
                            Message = !string.IsNullOrEmpty(errMsg) ? errMsg.Split('\n')[0].TrimEnd() : ""
                            });
                        nrOfFilesFailed = nrOfFilesFailed + 1;
                        // Delete errors do not stop the loop; they set _mirrorDeleteError for the
                        // rest of the job.
                        _mirrorDeleteError = true;
                    }

                    // Progress works as in SyncFolders, over deleted plus failed files, and fires
                    // only when the whole-number percentage rises.
                    double perc = (nrOfFilesDeleted + nrOfFilesFailed) / (double)nrOfFilesToDelete * 100;

                    if ((int)perc > prevPercentageCompleted)
                    {
                        prevPercentageCompleted = (int)perc;
                        OnProgress?.Invoke(this, new ProgressEventArgs()
                        {
                            PercentageCompleted = prevPercentageCompleted
                        });
                    }
                }
            }
            else
            {
                // A simulated run assigns the list count to _nrOfFilesDeleted rather than adding
                // it, and it leaves the per-location counters unchanged.
                _nrOfFilesDeleted = nrOfFilesToDelete;
            }
        }


        /// <summary>
        /// Deletes one folder
        /// </summary>
        /// <param name="subFolderPath"></param>
        /// <param name="storageDevice"></param>
        /// <param name="dirPath"></param>
        /// <param name="dontDeleteIfHasFiles"></param>
        private void DeleteFolder(string subFolderPath, IStorageDevice storageDevice, string dirPath, bool dontDeleteIfHasFiles)
        {
            // Joins the relative folder path to dirPath with a single backslash, as DeleteFiles
            // does, and deletes the folder. A folder that does not exist is left alone without
            // error.
            bool endInPathSep = dirPath.EndsWith("\\");
            string absSubFolderPath = endInPathSep ? dirPath + subFolderPath : dirPath + "\\" + subFolderPath;

            StorageDeviceErrorCode deleteErrorCode = StorageDeviceErrorCode.None;
            string errMsg = null;

            try
            {
                IStorageDeviceFolderInfo f = storageDevice.GetDirectory(absSubFolderPath);
                if (f.Error)
                {
                    ConditionalFileLogger.Log($"Can't get directory {absSubFolderPath}, errorCode: {f.ErrorCode}");
                    deleteErrorCode = f.ErrorCode;
                    errMsg = f.ErrorMessage;
                }
                else if (f.Exists)
                {
                    bool doDelete = true;

                    // When dontDeleteIfHasFiles is set, any file anywhere below the folder keeps
                    // the folder in place. An error from that check becomes the delete error, with
                    // no message text.
                    if (dontDeleteIfHasFiles)
                    {
                        // check if it still have files, in that case it should not be deleted

                        doDelete = !f.HasFiles(SearchOption.AllDirectories, out deleteErrorCode);
                    }
                    if (doDelete)
                    {
                        deleteErrorCode = f.Delete(true, out errMsg);
                    }
                }
            }
            catch (Exception ex)
            {
                deleteErrorCode = Win32Helper.HResultToErrorCode(ex.HResult); 
                errMsg = ex.Message;
            }

            if (deleteErrorCode != StorageDeviceErrorCode.None)
            {
                ConditionalFileLogger.Log("Error " + deleteErrorCode.ToString() + " when deleting folder '" + absSubFolderPath + "', message: " + errMsg);

                // Unlike the other events here, the message is prefixed with the error code in
                // brackets, such as "[DeviceIsFull] " plus the first line, or just
                // "[DeviceIsFull]" when there is no text.
                OnCopyError?.Invoke(this, new CopyErrorEventArgs()
                {
                    Error = BackupError.CantDeleteFolder,
                    DestinationPath = absSubFolderPath,
                    Message = !string.IsNullOrEmpty(errMsg) ? ("[" + deleteErrorCode.ToString() + "] " + errMsg.Split('\n')[0].TrimEnd()) : ("[" + deleteErrorCode.ToString() + "]")
                });
                _mirrorDeleteError = true;
            }
        }

        /// <summary>
        /// Deletes the folders, last step of the copy process
        /// </summary>
        /// <param name="subFoldersToDelete"></param>
        /// <param name="storageDevice"></param>
        /// <param name="dirPath"></param>
        /// <param name="dontDeleteIfHasFiles"></param>
        private void DeleteFolders(IEnumerable<string> subFoldersToDelete, IStorageDevice storageDevice, string dirPath, bool dontDeleteIfHasFiles)
        {
            // Deletes each listed folder through DeleteFolder in list order. A simulated run
            // neither deletes nor counts anything.
            if (!_runSimulated)
            {
                int prevPercentageCompleted = -1;
                int nrOfFoldersDeleted = 0;
                int nrOfFoldersToDelete = subFoldersToDelete.Count();

                foreach (var folder in subFoldersToDelete)
                {
                    if (_cancelToken.IsCancellationRequested)
                    {
                        break;
                    }

                    // Failures are logged and reported inside DeleteFolder, so the loop always
                    // goes on to the next folder.
                    DeleteFolder(folder, storageDevice, dirPath, dontDeleteIfHasFiles);

                    // Every attempt counts toward progress, whether or not it succeeded. With 3
                    // folders the events report 33, 66 and 100.
                    double perc = ++nrOfFoldersDeleted / (double)nrOfFoldersToDelete * 100;
                    if ((int)perc > prevPercentageCompleted)
                    {
                        prevPercentageCompleted = (int)perc;
                        OnProgress?.Invoke(this, new ProgressEventArgs()
                        {
                            PercentageCompleted = prevPercentageCompleted
                        });
                    }
                }
            }
        }

        private void DeleteResultFiles(string taskId)
        {
            // Removes the task's "-run.txt" and "-run.idx" files from _localFolderPath when they
            // exist; taskId "T1" gives "T1-run.txt" and "T1-run.idx". Exceptions from File.Delete
            // are not caught here and reach the caller.
            string fileResultPathname = _localFolderPath + "\\" + taskId + "-run.txt";
            string filePositionPathname = _localFolderPath + "\\" + taskId + "-run.idx";

            if (File.Exists(fileResultPathname))
            {
                File.Delete(fileResultPathname);
            }
            if (File.Exists(filePositionPathname))
            {
                File.Delete(filePositionPathname);
            }
        }
    }
}
