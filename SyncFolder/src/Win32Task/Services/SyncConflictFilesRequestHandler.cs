/*
 * Applies the user's choices for sync conflicts of one task between two locations, A and B. Each
 * requested file is copied in its chosen direction, ignored files stay listed as conflicts, and
 * folders are only marked as resolved. RunAsync opens both storage devices and loads each
 * location's files-and-folders cache, then walks request.Items. Afterwards it saves the remaining
 * conflict list, the task's conflict count and, where the load allowed it, both caches. Errors go
 * to a per-task log file and are folded into one SyncResult, which is sent to the host as a
 * JobFinished message whether or not an exception was caught. Progress goes out as CopyProgress
 * messages through the context's background worker.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using SyncFolder.Model;
using SyncFolder.Services;
using SyncFolder.Win32Task.Helpers;
using Windows.ApplicationModel.Resources;
using Wamd = Windows.ApplicationModel.Resources;
using Wf = Windows.Foundation.Collections;

namespace SyncFolder.Win32Task.Services
{
    public class SyncConflictFilesRequestHandler
    {
        /// <summary>
        /// Supplies the background worker used for host messages and the type of message currently
        /// being sent.
        /// </summary>
        private Win32ApplicationContext _context;
        /// <summary>
        /// This and _taskErrorLogger are set at the start of RunAsync and used by the private
        /// helpers, so those helpers only work once RunAsync has begun.
        /// </summary>
        private ResourceLoader _resourceManager;
        private FileLogger _taskErrorLogger;

        public string ExitReason { get; private set; }

        /// <summary>
        /// The numeric value travels as the ReportProgress percentage, so the host tells messages
        /// apart by it: 1 for CopyProgress, 2 for JobFinished.
        /// </summary>
        public enum HostMessageType
        {
            None,
            CopyProgress,
            JobFinished,
        };

        public SyncConflictFilesRequestHandler(Win32ApplicationContext context)
        {
            _context = context;
        }

        public async Task RunAsync(SyncConflictsRequest request, System.Threading.CancellationToken cancelToken)
        {
            _resourceManager = Wamd::ResourceLoader.GetForViewIndependentUse();

            // For task id "T1" this gives LocalFolderPath + "\T1.sync-conflicts.log".
            string logFilePathName = Program.LocalFolderPath + "\\" + request.TaskId + ".sync-conflicts.log";
            _taskErrorLogger = new FileLogger()
            {
                LoggingEnabled = true
            };
            _taskErrorLogger.Create(logFilePathName, 0, 0);
            ConditionalFileLogger.Log("Created sync conflicts log file " + logFilePathName);

            // Starts at Success and is overwritten by each failure, so the last failure seen
            // decides the result.
            SyncConflictsRequest.SyncResult syncResult = SyncConflictsRequest.SyncResult.Success;
            try
            {
                TaskExecutionConflict taskExecutionConflict = TaskExecutionConflict.Load(request.TaskId);

                // A missing conflicts file ends the job with ConfictsFileMissing before any device
                // is opened.
                if (taskExecutionConflict == null)
                {
                    syncResult = SyncConflictsRequest.SyncResult.ConfictsFileMissing;
                }
                else
                {
                    StorageDeviceHelper.OpenError openError;
                    int errorCode;
                    string errorMessage;
                    bool logoutFromDeviceA;

                    // Opening fills openError, errorCode and errorMessage, but only openError is
                    // read later, when either device is missing.
                    IStorageDevice locAStorageDevice = StorageDeviceHelper.OpenStorageDevice(
                        request.PathA, request.DriveLetterA, MirrorCopyOptions.LocationDriveType.LocalOrNetwork, null, request.ServerNameA,
                        request.ServerPortA, request.AccountNameA, request.PasswordA, null,
                        request.FTPConnectionModeA, request.TLSProtocolA, request.PrivKeyFilePathNameA, request.PrivKeyPassphraseA,
                        out logoutFromDeviceA,
                        3, out openError, out errorCode, out errorMessage);
                    // Both path forms are computed even when A failed to open, because the log
                    // line below uses the device path.
                    string locAStorageDevicePathName = PathNameHelper.PathNameToStorageDevicePathName(request.PathA, request.DriveLetterA);
                    string locAShortPathName = PathNameHelper.PathNameToDOSDevicePathName(locAStorageDevicePathName, MirrorCopyOptions.LocationDriveType.LocalOrNetwork);
                    if (locAStorageDevice == null)
                    {
                        _taskErrorLogger.Log(_resourceManager.GetString("DriveANotAvailable") + ": " + locAStorageDevicePathName);
                    }

                    IStorageDevice locBStorageDevice = null;
                    bool logoutFromDeviceB = false;
                    // B is opened only when A opened, so when A fails, openError still holds A's
                    // error and becomes the result.
                    if (locAStorageDevice != null)
                    {
                        locBStorageDevice = StorageDeviceHelper.OpenStorageDevice(
                            request.PathB, request.DriveLetterB, MirrorCopyOptions.LocationDriveType.LocalOrNetwork, null, request.ServerNameB,
                            request.ServerPortB, request.AccountNameB, request.PasswordB, null,
                            request.FTPConnectionModeB, request.TLSProtocolB, request.PrivKeyFilePathNameB, request.PrivKeyPassphraseB,
                            out logoutFromDeviceB,
                            3, out openError, out errorCode, out errorMessage);
                    }
                    string locBStorageDevicePathName = PathNameHelper.PathNameToStorageDevicePathName(request.PathB, request.DriveLetterB);
                    string locBShortPathName = PathNameHelper.PathNameToDOSDevicePathName(locBStorageDevicePathName, MirrorCopyOptions.LocationDriveType.LocalOrNetwork);
                    if (locBStorageDevice == null)
                    {
                        // Also logged when B was never tried because A failed, so a failed A
                        // produces lines for both drives.
                        _taskErrorLogger.Log(_resourceManager.GetString("DriveBNotAvailable") + ": " + locBStorageDevicePathName);
                    }

                    if (locAStorageDevice != null && locBStorageDevice != null)
                    {
                        bool cacheError;
                        Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> locAFiles = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                        Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> locAFolders = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                        // The return value decides whether the updated lists are written back at
                        // the end; the cacheError value is overwritten by the second load
                        // and never read.
                        bool storeLocACache = CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(
                            Program.LocalFolderPath + "\\" + request.TaskId + "-locA", locAFiles, locAFolders, true, out cacheError);

                        Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> locBFiles = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                        Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> locBFolders = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                        // Like storeLocACache, this return value decides whether B's updated lists
                        // are written back after the loop.
                        bool storeLocBCache = CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(
                            Program.LocalFolderPath + "\\" + request.TaskId + "-locB", locBFiles, locBFolders, false, out cacheError);

                        // Holds the last destination folder that was found or created, so a run of
                        // files in one folder checks that folder only once.
                        string currentDestDir = null;
                        int copyItemIndex = 0;
                        // Starts at -1 so the first copied file reports progress even at 0%: with
                        // 300 items, file 1 gives 0.33, truncated to 0, which is still above -1.
                        int copyProgressPercentage = -1;
                        foreach (var item in request.Items)
                        {
                            // Ignored files are kept as, or added as, conflicts so they show up
                            // again; ignored folders change nothing.
                            if (item.Direction == SyncConflictItem.CopyDirection.Ignore)
                            {
                                if (!item.IsFolder)
                                {
                                    // Don't remove the file conflict item for folders, because other sub-folders or files items might still need
                                    // to be synced.
                                    var existingItem = taskExecutionConflict.ConflictFiles.FirstOrDefault(cf => cf.RelativePathName.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase));
                                    if (existingItem == null)
                                    {
                                        // A new entry counts as single, and sits in A when the
                                        // status is SingleInA and in B otherwise.
                                        taskExecutionConflict.ConflictFiles.Add(new TaskExecutionConflict.FileConflict()
                                        {
                                            InLocA = item.Status == ConflictItemInfo.ConflictStatus.SingleInA,
                                            IsSingle = true,
                                            RelativePathName = item.RelativePathName
                                        });
                                    }
                                }
                                continue;
                            }

                            // A folder item copies nothing: it leaves the conflict folder list,
                            // and its cache entry, if any, is marked not single.
                            if (item.IsFolder)
                            {
                                // Remove the folder from the conflict folders, so that it won't be added twice to the list
                                var existingFolder = taskExecutionConflict.ConflictFolders
                                    .FirstOrDefault(cf => cf.RelativePathName.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase));
                                if (existingFolder != null)
                                {
                                    taskExecutionConflict.ConflictFolders.Remove(existingFolder);
                                }

                                // The source side's cache is searched: CopyToA looks in B's
                                // folders, any other direction in A's. Here the key match is
                                // case-sensitive, unlike the conflict list lookups.
                                var folderCacheInfo = (item.Direction == SyncConflictItem.CopyDirection.CopyToA ? locBFolders : locAFolders)
                                    .FirstOrDefault(f => f.Key.Equals(item.RelativePathName));
                                // FirstOrDefault yields a default pair with a null key and value
                                // when nothing matches, so this comparison detects a miss. Setting
                                // IsSingle changes the object held in the dictionary.
                                if (!folderCacheInfo.Equals(default(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>)))
                                    folderCacheInfo.Value.IsSingle = false;
                                continue;
                            }
                            
                            bool ok = false;
                            // Any direction other than CopyToB copies from B to A. With CopyToB,
                            // A's short path "C:\A" and the item "x\f.txt", the source is
                            // C:\A\x\f.txt.
                            bool isCopyToB = item.Direction == SyncConflictItem.CopyDirection.CopyToB;
                            string sourceFilePathName = Path.Combine(isCopyToB ? locAShortPathName : locBShortPathName, item.RelativePathName);
                            var srcStorageDevice = isCopyToB ? locAStorageDevice : locBStorageDevice;
                            string destFilePathName = Path.Combine(isCopyToB ? locBShortPathName : locAShortPathName, item.RelativePathName);
                            IStorageDevice destStorageDevice = isCopyToB ? locBStorageDevice : locAStorageDevice;

                            // Null means the source could not be read or no longer exists; the
                            // helper has already logged it, and the item stays a conflict.
                            IStorageDeviceFileInfo sourceFileInfo = GetSourceFileInfo(sourceFilePathName, srcStorageDevice);
                            if (sourceFileInfo != null)
                            {
                                ok = true;

                                string destDirPath = Path.GetDirectoryName(destFilePathName);
                                // The comparison is case-sensitive, so the same folder spelled
                                // differently is checked again.
                                if (currentDestDir == null || !currentDestDir.Equals(destDirPath))
                                {
                                    string sourceDirPath = Path.GetDirectoryName(sourceFilePathName);
                                    bool folderCreated;
                                    // A missing destination folder is created with the source
                                    // folder's times, and folderCreated tells whether that
                                    // happened.
                                    var destinationFolderInfo = GetOrCreateDestinationFolderInfo(destDirPath, destStorageDevice, sourceDirPath, srcStorageDevice, out folderCreated);
                                    if (destinationFolderInfo != null)
                                    {
                                        currentDestDir = destDirPath;
                                        if (folderCreated)
                                        {
                                            // The folder was created at the destination, so it goes
                                            // into that location's cache, keyed by the file's
                                            // parent folder, unless the cache already holds it.
                                            var folderCache = isCopyToB ? locBFolders : locAFolders;
                                            // The file's parent folder relative to the location
                                            // root, so "docs\a.txt" gives "docs".
                                            string relPath = Path.GetDirectoryName(item.RelativePathName);
                                            if (!folderCache.ContainsKey(relPath))
                                            {
                                                folderCache.Add(relPath, new Win32FilesAndFoldersCollector.FolderBackupProperties()
                                                {
                                                    ModifiedDateTimeUtc = destinationFolderInfo.LastWriteTimeUtc,
                                                    CreatedDateTimeUtc = destinationFolderInfo.CreationTimeUtc,
                                                    IsSingle = false
                                                });
                                            }
                                        }
                                    }
                                    else
                                    {
                                        // The file is not copied and stays a conflict.
                                        // currentDestDir is left unchanged, so the next file tries
                                        // the folder again.
                                        ok = false;
                                        syncResult = SyncConflictsRequest.SyncResult.OneOrMoreCopyErrors;
                                    }
                                }

                                if (ok)
                                {
                                    string errMsg;
                                    int hResult;
                                    // The copy is given the source length and the source's local
                                    // creation and last write times.
                                    StorageDeviceErrorCode copyResult = destStorageDevice.CopyFile(srcStorageDevice,
                                        sourceFilePathName, destFilePathName, sourceFileInfo.Length.Length,
                                        null, cancelToken, out errMsg, out hResult, true, sourceFileInfo.CreationTime, sourceFileInfo.LastWriteTime);
                                    if (copyResult != StorageDeviceErrorCode.None)
                                    {
                                        ok = false;
                                        // The HRESULT and message go to the conditional log, while
                                        // the task log gets the localized copy error with both
                                        // paths.
                                        ConditionalFileLogger.Log(string.Format("Copy conflict file error '{0}', errorCode: {1}. {2}", sourceFilePathName, hResult, errMsg));
                                        string errStr = _resourceManager.GetString("CopyError") + ": " + sourceFilePathName + " => " + destFilePathName + ". " + errMsg;
                                        _taskErrorLogger.Log(errStr);
                                        syncResult = SyncConflictsRequest.SyncResult.OneOrMoreCopyErrors;

                                        // A full device ends the loop at once. The remaining items
                                        // are neither copied nor counted, but the conflict list,
                                        // result and caches are still saved after the loop.
                                        if (copyResult == StorageDeviceErrorCode.DeviceIsFull)
                                        {
                                            syncResult = SyncConflictsRequest.SyncResult.NotEnoughSpaceOnTarget;
                                            break;   // can't copy the rest
                                        }
                                    }
                                }
                            }
                            else
                            {
                                // A missing or unreadable source counts as a copy error.
                                syncResult = SyncConflictsRequest.SyncResult.OneOrMoreCopyErrors;
                            }

                            // After a successful copy the file exists on both sides with the
                            // source's length and time, so each cache gets or updates its entry.
                            if (ok)
                            {
                                // The match ignores case, so a conflict stored as "A.txt" is
                                // removed for the item "a.txt".
                                var existingItem = taskExecutionConflict.ConflictFiles.FirstOrDefault(cf => cf.RelativePathName.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase));
                                if (existingItem != null)
                                {
                                    taskExecutionConflict.ConflictFiles.Remove(existingItem);
                                }

                                // Reusing a key that differs only in case keeps one entry per
                                // file: a cached "Docs\A.txt" is updated rather than joined by
                                // "docs\a.txt".
                                string keyA = locAFiles.Keys.FirstOrDefault(k => k.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase)) ?? item.RelativePathName;
                                locAFiles[keyA] = new Win32FilesAndFoldersCollector.FileBackupProperties()
                                {
                                    Length = sourceFileInfo.Length.Length,
                                    ModifiedDateTimeUtc = sourceFileInfo.LastWriteTimeUtc
                                };
                                string keyB = locBFiles.Keys.FirstOrDefault(k => k.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase)) ?? item.RelativePathName;
                                locBFiles[keyB] = new Win32FilesAndFoldersCollector.FileBackupProperties()
                                {
                                    Length = sourceFileInfo.Length.Length,
                                    ModifiedDateTimeUtc = sourceFileInfo.LastWriteTimeUtc
                                };
                            }
                            else
                            {
                                // A failed file is added as a single conflict only when it is not
                                // listed yet; an existing entry keeps its fields.
                                var existingItem = taskExecutionConflict.ConflictFiles.FirstOrDefault(cf => cf.RelativePathName.Equals(item.RelativePathName, StringComparison.OrdinalIgnoreCase));
                                if (existingItem == null)
                                {
                                    taskExecutionConflict.ConflictFiles.Add(new TaskExecutionConflict.FileConflict()
                                    {
                                        InLocA = item.Status == ConflictItemInfo.ConflictStatus.SingleInA,
                                        IsSingle = true,
                                        RelativePathName = item.RelativePathName
                                    });
                                }
                            }

                            // Ignored and folder items leave the loop earlier, so only files are
                            // counted while the divisor counts every item: 4 files among 8 items
                            // end at 50%.
                            copyItemIndex++;

                            // While a CopyProgress message is still being sent, no new one is
                            // started; updates are dropped, not queued.
                            if (_context.SyncConflictFilesRequestCurrentlyBeingSentHostMessage != SyncConflictFilesRequestHandler.HostMessageType.CopyProgress)
                            {
                                // A message goes out only when the whole percentage rises; with
                                // 300 items that is about every third file.
                                double percentage = (double)copyItemIndex / (double)request.Items.Count * 100d;
                                if ((int)percentage > copyProgressPercentage)
                                {
                                    copyProgressPercentage = (int)percentage;

                                    var message = new Wf.ValueSet();
                                    message.Add("MsgType", "SyncConflictFilesCopyProgressIndication");
                                    message.Add("TaskId", request.TaskId);
                                    message.Add("Progress", copyProgressPercentage);

                                    SendMessageToHost(message, SyncConflictFilesRequestHandler.HostMessageType.CopyProgress);
                                }
                            }
                        }

                        // Saved even after a break, so resolved conflicts are kept when the target
                        // fills up.
                        taskExecutionConflict.Save();

                        // The stored task result is read back and its conflict count replaced with
                        // the number still listed.
                        TaskBackupResult backupResult = AppSettings.Instance.GetTaskBackupResult(request.TaskId, false);
                        backupResult.NrOfConflictFiles = taskExecutionConflict.ConflictFiles.Count;
                        AppSettings.Instance.UpdateTaskBackupResult(backupResult);

                        // Each location's files and folders caches are written back only when its
                        // load returned true.
                        if (storeLocACache)
                        {
                            CacheFileHelper.CreateFilesCacheFile(locAFiles, Program.LocalFolderPath + "\\" + request.TaskId + "-locA-files.cache");
                            CacheFileHelper.CreateFoldersCacheFile(locAFolders, Program.LocalFolderPath + "\\" + request.TaskId + "-locA-dirs.cache", true);
                        }
                        if (storeLocBCache)
                        {
                            CacheFileHelper.CreateFilesCacheFile(locBFiles, Program.LocalFolderPath + "\\" + request.TaskId + "-locB-files.cache");
                            CacheFileHelper.CreateFoldersCacheFile(locBFolders, Program.LocalFolderPath + "\\" + request.TaskId + "-locB-dirs.cache", true);
                        }
                    }
                    else
                    {
                        // Reached when either device failed to open; the open error's value is
                        // cast directly to a SyncResult.
                        syncResult = (SyncConflictsRequest.SyncResult)openError;
                    }
                }

                // Tells the caller how the job ended; an exception replaces it with
                // ExceptionInBackup.
                ExitReason = "SyncConflictFilesFinished";
            }
            catch (Exception exc)
            {
                ConditionalFileLogger.Log("Got exception in sync conflict files process. Exception: " + exc.Message);
                // The finished message below is sent in every case, and tells of the failure.
                syncResult = SyncConflictsRequest.SyncResult.OneOrMoreCopyErrors;
                ExitReason = "ExceptionInBackup";
            }

            var msg = new Wf.ValueSet();
            msg.Add("MsgType", "SyncConflictFilesJobFinished");
            // The SyncResult is sent as its integer value.
            msg.Add("Result", (int)syncResult);
            SendMessageToHost(msg, SyncConflictFilesRequestHandler.HostMessageType.JobFinished);
        }

        /// <summary>
        /// Returns the file info only when it could be read and exists. Otherwise it writes to both
        /// logs and returns null, and the caller treats null as a copy error.
        /// </summary>
        private IStorageDeviceFileInfo GetSourceFileInfo(string pathName, IStorageDevice storageDevice)
        {
            IStorageDeviceFileInfo fileInfo = storageDevice.GetFile(pathName);
            if (fileInfo.Error)
            {
                ConditionalFileLogger.Log(string.Format("Can't access file {0}, errorCode: {1}", pathName, fileInfo.ErrorCode));
                _taskErrorLogger.Log(_resourceManager.GetString("DriveANotAvailable") + ": " + pathName);
                return null;
            }
            else if (!fileInfo.Exists)
            {
                ConditionalFileLogger.Log(string.Format("Source file {0} doesn't exist, errorCode: {1}", pathName, fileInfo.ErrorCode));
                _taskErrorLogger.Log(_resourceManager.GetString("SourceFileNotAvailable") + ": " + pathName);
                return null;
            }
            return fileInfo;
        }

        /// <summary>
        /// Returns the destination folder's info, creating the folder with the source folder's
        /// creation and write times when it is missing. Null means the folder could not be checked,
        /// the source folder could not be read, or creation failed. folderCreated is true only when
        /// this call created it.
        /// </summary>
        private IStorageDeviceFolderInfo GetOrCreateDestinationFolderInfo(string destDirPath, IStorageDevice dstStorageDevice, string sourceDirPath, IStorageDevice srcStorageDevice, out bool folderCreated)
        {
            folderCreated = false;

            var destDirInfo = dstStorageDevice.GetDirectory(destDirPath);
            if (destDirInfo.Error)
            {
                ConditionalFileLogger.Log(string.Format("Can't check for existence of directory {0}, errorCode: {1}", destDirPath, destDirInfo.ErrorCode));
                _taskErrorLogger.Log(_resourceManager.GetString("DriveBNotAvailable") + ": " + destDirPath);
                return null;
            }
            else if (!destDirInfo.Exists)
            {
                var sourceDirInfo = srcStorageDevice.GetDirectory(sourceDirPath);
                if (sourceDirInfo.Error)
                {
                    // Only the conditional log records this case; the task log gets no line for
                    // it.
                    ConditionalFileLogger.Log(string.Format("Can't get directory {0}, errorCode: {1}", sourceDirPath, sourceDirInfo.ErrorCode));
                    return null;
                }
                destDirInfo = dstStorageDevice.DirectoryCreate(destDirPath, sourceDirInfo.CreationTime, sourceDirInfo.LastWriteTime);
                if (destDirInfo.Error)
                {
                    ConditionalFileLogger.Log(string.Format("Can't create directory {0}, errorCode: {1}", destDirPath, destDirInfo.ErrorCode));
                    _taskErrorLogger.Log(string.Format("{0} {1}: {2}, {3}", _resourceManager.GetString("CantCreateDestinationFolder"), destDirPath, destDirInfo.ErrorCode, destDirInfo.ErrorMessage));
                    return null;
                }
                folderCreated = true;
            }
            return destDirInfo;
        }

        /// <summary>
        /// ReportProgress carries the message type as the percentage and the ValueSet as user
        /// state, so both reach the host through the worker's ProgressChanged event.
        /// </summary>
        private void SendMessageToHost(Wf::ValueSet msg, HostMessageType msgType)
        {
            var bgWorker = _context.SyncConflictFilesBackgroundWorker;
            bgWorker.ReportProgress((int)msgType, msg);
        }
    }
}
