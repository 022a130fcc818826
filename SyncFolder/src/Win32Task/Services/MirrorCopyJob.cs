/*
 * Runs one backup task from start to finish and returns a TaskBackupResult holding the run's
 * counters. It resets per-run state, checks both locations and gathers their items, then does
 * either a two-way sync or one of the one-way modes (mirror, blind copy, cut-and-paste). StartJob
 * is the only public entry point, and each stage returns null to let the next one run or a result
 * that ends the chain. The private fields are state that the stages read and update in turn, so
 * StartJob resets them before any stage runs. Progress goes out through OnStateChange at each
 * phase change, and cancellation is checked between phases.
 */
using Microsoft.WindowsAPICodePack.Shell;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Windows.ApplicationModel.Resources;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        #region Constants

        private const string cSyncFolderHistType = ".sfhist";
        private const int cMaxSyncFolderHist = 11;

        #endregion

        #region Fields

        /// <summary>
        /// The request for the current run; its Task supplies the ID, sync type, drive types and
        /// options that are read throughout the job.
        /// </summary>
        private TaskRequest _taskReq;
        /// <summary>
        /// Copied from the request's Simulate flag; a simulated run never raises the
        /// delete-confirmation flag, and this class writes or removes cache files only on a real
        /// run.
        /// </summary>
        private bool _runSimulated;
        /// <summary>
        /// True when the task has not run before; on a real run this holds back destination
        /// deletions in one-way mirror mode until the user confirms.
        /// </summary>
        private bool _notExecutedBefore;
        private string _localFolderPath;
        /// <summary>
        /// Set when deletions were withheld on a first real run; it forces the
        /// DeleteItemsConfirmationRequired status and stops the restore cache from being written.
        /// </summary>
        private bool _requireConfirmationToDeleteItems;
        private int _nrOfFilesAtSource;
        private int _nrOfFilesAtDestination;
        /// <summary>
        /// Number of entries chosen for copying; when it is zero, the copy step is skipped and
        /// counted as a success.
        /// </summary>
        private int _nrOfFilesToBeCopied;
        private int _nrOfFilesCopied;
        private int _nrOfFilesCopiedLocA;
        private int _nrOfFilesCopiedLocB;
        private int _nrOfFilesRenamedLocA;
        private int _nrOfFilesRenamedLocB;
        private int _nrOfFilesFailed;
        private int _nrOfFilesDeleted;
        private int _nrOfFilesDeletedLocA;
        private int _nrOfFilesDeletedLocB;
        private int _nrOfFilesKept;
        /// <summary>
        /// Reported to callers as NrOfConflictFiles.
        /// </summary>
        private int _nrOfFilesNeedingAttention;
        private int _nrOfFoldersSynced;
        /// <summary>
        /// Recorded at the end of the one-way handler from the folder deletion list, whether those
        /// folders were deleted or only flagged for confirmation.
        /// </summary>
        private int _nrOfFoldersToDelete;
        private int _nrOfFoldersToRename;
        /// <summary>
        /// Both error flags are cleared at the start of each run, and either one turns an otherwise
        /// clean one-way run into PartialBackupWithErrors.
        /// </summary>
        private Boolean _mirrorDeleteError;
        private Boolean _syncFoldersError;
        private ResourceLoader _resourceManager;
        /// <summary>
        /// Checked between phases; a request seen at any check ends the run with
        /// BackupOperationCanceled.
        /// </summary>
        private CancellationToken _cancelToken;

        private bool _collectFilesAndFolderAtDestination;

        /// <summary>
        /// When set, StartJob logs out of the matching share path after all stages, whether the run
        /// succeeded, failed or was canceled.
        /// </summary>
        private bool _logoutFromSourceDrive;
        private string _sourceNetwShare;
        private string _sourceAccountName;
        private string _sourceDOSDevicePath;
        /// <summary>
        /// Closed at the end of StartJob when it is non-null.
        /// </summary>
        private IStorageDevice _sourceStorageDevice;
        private IStorageDeviceFolderInfo _sourceStorageDeviceFolderInfo;

        private bool _logoutFromDestinationDrive;
        private string _destinationAccountName;
        private string _destinationNetwShare;
        private string _destinationDOSDevicePath;
        private IStorageDevice _destinationStorageDevice;
        private IStorageDeviceFolderInfo _destinationStorageDeviceFolderInfo;

        //Files and folders
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _filesAtSource;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _foldersAtSource;
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _filesAtDestination;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _foldersAtDestination;
        private List<string> _conflictFilesToBeReported;
        private List<string> _unauthorizedAccessFoldersAtSource;
        private List<string> _unauthorizedAccessFoldersAtDestination;
        private List<string> _excludedFoldersAtLocA;
        /// <summary>
        /// Folders at A that hold excluded files; in cut-and-paste mode any source folder
        /// containing one of these is kept, not deleted.
        /// </summary>
        private List<string> _foldersContainingExcludedFilesAtLocA;
        private List<InvalidFileProperties> _invalidFilesAtLocA;
        private List<string> _invalidFoldersAtLocA;
        private List<string> _excludedFoldersAtLocB;
        /// <summary>
        /// Folders at B that hold excluded files; in one-way mirror mode, candidate destination
        /// folders are filtered against this list before deletion.
        /// </summary>
        private List<string> _foldersContainingExcludedFilesAtLocB;
        /// <summary>
        /// Any invalid file or folder at B blocks the restore cache, and invalid files at either
        /// location rule out a Success status.
        /// </summary>
        private List<InvalidFileProperties> _invalidFilesAtLocB;
        private List<string> _invalidFoldersAtLocB;

        //Backup history
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _prevFilesAtLocA;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _prevFoldersAtLocA;
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _prevFilesAtLocB;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _prevFoldersAtLocB;
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _filesRestoredAtA;
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> _filesRestoredAtB;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _foldersRestoredAtA;
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> _foldersRestoredAtB;

        #endregion

        #region Events

        public event EventHandler<CopyErrorEventArgs> OnCopyError;

        /// <summary>
        /// Raised at each phase change (preparing, matching, deleting files or folders, copying,
        /// syncing folders) with the counts known at that point.
        /// </summary>
        public event EventHandler<StateEventArgs> OnStateChange;

        public event EventHandler<ScanProgressEventArgs> OnScanProgress;

        public event EventHandler<ProgressEventArgs> OnProgress;

        public event EventHandler<FileCopyStartedEventArgs> OnFileCopyStarted;

        public event EventHandler<FileCopyProgressEventArgs> OnFileCopyProgress;

        #endregion

        #region Main

        /// <summary>
        /// Runs the task in taskReq and returns a result whose counters are always copied from the
        /// fields at the end, whichever stage produced it. notExecutedBefore decides whether
        /// first-run deletions are held for confirmation. localFolderPath is the folder where this
        /// job writes and removes its cache files.
        /// </summary>
        public TaskBackupResult StartJob(TaskRequest taskReq, bool notExecutedBefore, string localFolderPath, ResourceLoader resourceManager, CancellationToken cancelToken)
        {
            _taskReq = taskReq;
            _runSimulated = _taskReq.Simulate;
            _notExecutedBefore = notExecutedBefore;
            _localFolderPath = localFolderPath;
            _requireConfirmationToDeleteItems = false;

            // Counters and item lists are reset here so that a reused instance does not carry
            // totals or items from an earlier call into this run.
            _nrOfFilesAtSource = _nrOfFilesAtDestination = 0;
            _nrOfFilesToBeCopied = 0;
            _nrOfFilesCopied = _nrOfFilesCopiedLocA = _nrOfFilesCopiedLocB = 0;
            _nrOfFilesRenamedLocA = _nrOfFilesRenamedLocB = 0;
            _nrOfFilesFailed = 0;
            _nrOfFilesDeleted = _nrOfFilesDeletedLocA = _nrOfFilesDeletedLocB = 0;
            _nrOfFilesKept = 0;
            _nrOfFilesNeedingAttention = 0;
            _nrOfFoldersSynced = 0;
            _mirrorDeleteError = false;
            _syncFoldersError = false;

            _resourceManager = resourceManager;
            _cancelToken = cancelToken;

            // Logout flags and share paths are cleared so that the final logout acts only on
            // shares recorded during this run.
            _logoutFromSourceDrive = false;
            _sourceNetwShare = null;
            _destinationNetwShare = null;
            _logoutFromDestinationDrive = false;

            _filesAtSource = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            _foldersAtSource = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
            _excludedFoldersAtLocA = new List<string>();
            _foldersContainingExcludedFilesAtLocA = new List<string>();
            _invalidFilesAtLocA = new List<InvalidFileProperties>();
            _invalidFoldersAtLocA = new List<string>();

            _filesAtDestination = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            _foldersAtDestination = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
            _excludedFoldersAtLocB = new List<string>();
            _foldersContainingExcludedFilesAtLocB = new List<string>();
            _invalidFilesAtLocB = new List<InvalidFileProperties>();
            _invalidFoldersAtLocB = new List<string>();

            _unauthorizedAccessFoldersAtSource = new List<string>();
            _unauthorizedAccessFoldersAtDestination = new List<string>();
            _nrOfFoldersToDelete = 0;
            _nrOfFoldersToRename = 0;

            _conflictFilesToBeReported = new List<string>();

            TaskBackupResult result = null;

            // A token that is already canceled skips every stage; cleanup and the counter copy
            // below still run, and the freshly reset counters are reported as zeros.
            if (_cancelToken.IsCancellationRequested)
            {
                result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
            }
            else
            {
                OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.PreparingBackup });

                DeleteResultFiles(_taskReq.Task.ID);

                // Check excluded filters of location A (SourceFolder)
                result = DoLocationProtectionCheck(_taskReq.Task.SourceDevice, _taskReq.SourceDriveLetter, true);
                // Each check returns null to let the next one run; a non-null result ends the
                // chain and becomes the job result, with only its counters overwritten below.
                if (result == null)
                {
                    // Check excluded filters of location B (DestinationFolder)
                    result = DoLocationProtectionCheck(_taskReq.Task.DestinationDevice, _taskReq.DestinationDriveLetter, false);
                    if (result == null)
                    {
                        // Get all source files and folders
                        result = DoSourceChecks();
                        if (result == null)
                        {
                            // Get all destination files and folders
                            result = DoDestinationChecks();
                            // Once both sides pass their checks, bidirectional mirroring goes to
                            // the two-way handler; every other sync type, including one-way
                            // mirror, blind copy and cut-and-paste, goes to the one-way handler.
                            if (result == null)
                            {
                                // Execute the task
                                if (_taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorBiDirectional)
                                {
                                    result = Handle2WaySync();
                                }
                                else
                                {
                                    result = Handle1WaySyncOrCopy();
                                }
                            }
                        }
                    }
                }
            }

            // This cleanup runs on every path, including cancellation and failed checks, so shares
            // logged into and devices held by the job are released before returning.
            if (_logoutFromSourceDrive)
            {
                NetworkShareAccesser.LogoutFromNetworkSharePath(_sourceNetwShare);
            }

            if (_logoutFromDestinationDrive)
            {
                NetworkShareAccesser.LogoutFromNetworkSharePath(_destinationNetwShare);
            }

            if (_sourceStorageDevice != null)
            {
                _sourceStorageDevice.Close();
            }

            if (_destinationStorageDevice != null)
            {
                _destinationStorageDevice.Close();
            }

            // The stage result is overwritten with the field totals here, so stages do not have to
            // fill these counts themselves.
            result.NrOfFilesToCopy = _nrOfFilesToBeCopied;
            result.NrOfFilesAtSource = _nrOfFilesAtSource;
            result.NrOfFilesAtDestination = _nrOfFilesAtDestination;
            result.NrOfFilesCopied = _nrOfFilesCopied;
            result.NrOfFilesCopiedLocA = _nrOfFilesCopiedLocA;
            result.NrOfFilesCopiedLocB = _nrOfFilesCopiedLocB;
            result.NrOfFilesFailed = _nrOfFilesFailed;
            result.NrOfFilesDeleted = _nrOfFilesDeleted;
            result.NrOfFilesDeletedLocA = _nrOfFilesDeletedLocA;
            result.NrOfFilesDeletedLocB = _nrOfFilesDeletedLocB;
            result.NrOfFilesKept = _nrOfFilesKept;
            result.NrOfConflictFiles = _nrOfFilesNeedingAttention;
            result.NrOfFoldersToDelete = _nrOfFoldersToDelete;
            result.NrOfFoldersToRename = _nrOfFoldersToRename;
            // Only the number of source folders with unauthorized access is reported; the
            // destination list is not counted in the result.
            result.NrOfUnAuthSrcFolders = _unauthorizedAccessFoldersAtSource.Count;

            return result;
        }
        #endregion

        #region Mirror task

        /// <summary>
        /// Handles every sync type except bidirectional mirroring, in this order: collect items,
        /// match, delete at the destination (one-way mirror only), copy files, rename folders, sync
        /// or cut folders, save the restore cache, write result files, choose the status. Deletions
        /// happen before the copy, and a later failure or cancellation does not undo them. The
        /// folder counts are recorded at the end on every path, so early exits leave them at zero
        /// or at what had been computed.
        /// </summary>
        private TaskBackupResult Handle1WaySyncOrCopy()
        {
            TaskBackupResult result = null;

            // Stays null until the rename step is reached; the null check at the end then reports
            // zero renames for runs that stopped earlier.
            IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> renamedFolders = null;

            List<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> foldersToSync = new List<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>>();

            // The destination deletion lists are filled only in one-way mirror mode; in other
            // modes they stay empty and are passed empty to CreateResultFiles.
            List<string> filesToDelete = new List<string>();

            List<string> foldersToDelete = new List<string>();

            // The source deletion lists are filled only in cut-and-paste mode.
            List<string> sourceFilesToDelete = new List<string>();

            var sourceFoldersToDelete = new List<string>();

            //Collect all files and folders in Source
            result = CollectSourceItems();
            if (result == null)
            {
                //Collect all files and folders in Destination
                result = CollectDestinationItems();
                if (result == null)
                {
                    var filesToBeCopied = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                    var foldersToBeCopied = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();

                    OnStateChange?.Invoke(
                        this,
                        new StateEventArgs()
                        {
                            Status = TaskBackupStatus.Matching
                        }
                    );

                    ConditionalFileLogger.Log("Get all files and folders to be copied");

                    // Timestamps are always compared when either side is an FTP server; otherwise
                    // the task option decides. For example, an FTP source with
                    // DontCopyIfOnlyModifiedAttribChanged set to false still gives true.
                    bool compareTimeStamp = (_taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.FTPServer
                                             ||
                                             _taskReq.Task.SourceDriveType == MirrorCopyOptions.LocationDriveType.FTPServer)
                                                ? true
                                                : _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged;

                    // Folder comparison follows the same rule, with DontSyncModifiedAttribFolders
                    // as the fallback when neither side is an FTP server.
                    bool compareTimeStampFolders = (_taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.FTPServer
                                       ||
                                       _taskReq.Task.SourceDriveType == MirrorCopyOptions.LocationDriveType.FTPServer)
                                          ? true
                                          : _taskReq.Task.DontSyncModifiedAttribFolders;

                    // Fills filesToBeCopied and foldersToBeCopied from the collected source and
                    // destination items; the final argument is true only for blind-copy tasks.
                    Win32FilesAndFoldersCollector.
                        CollectNewAndModifiedFilesAndFolders(_filesAtSource,
                        _filesAtDestination, 
                        _foldersAtSource,
                        _foldersAtDestination,
                        filesToBeCopied,
                        foldersToBeCopied,
                        compareTimeStamp,
                        compareTimeStampFolders,
                        (_taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.BlindCopy)
                    );

                    // Checked once after matching; this method has not deleted or copied anything
                    // yet, so a cancel here leaves both locations as they were.
                    if (_cancelToken.IsCancellationRequested)
                    {
                        result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                    }
                    else
                    {
                        _nrOfFilesToBeCopied = filesToBeCopied.Count;

                        if (_taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorOneDirectional)
                        {
                            ConditionalFileLogger.Log("Get all files to be deleted");

                            // History handling is on only when the task lists at least one history
                            // file type; a null or empty list turns it off.
                            bool filesHistory = ((_taskReq.Task.HistoryFileTypes != null) && (_taskReq.Task.HistoryFileTypes.Count != 0));

                            // Passes the destination files first and the source files second,
                            // along with DeleteUnselectedFolders and the folders excluded at A,
                            // and receives the files to delete in filesToDelete.
                            GetFilesFromFirstNotMatchingSecond(_filesAtDestination,
                                                                _filesAtSource,
                                                                filesHistory,
                                                                _taskReq.Task.DeleteUnselectedFolders,
                                                                _excludedFoldersAtLocA,
                                                                filesToDelete
                                                         );

                            // An empty list skips both the first-run check and the DeletingFiles
                            // notice.
                            if (filesToDelete.Count != 0)
                            {
                                // On a first real run, destination deletions are not performed.
                                // The job only flags that confirmation is needed. That flag later
                                // makes the result DeleteItemsConfirmationRequired and keeps the restore
                                // cache from being written. A simulated run never raises the flag.
                                if (_notExecutedBefore == true && !_runSimulated)
                                {
                                    ConditionalFileLogger.Log(string.Format("Should delete {0} files but task hasn't not been executed before. Will warn the user", filesToDelete.Count));

                                    _requireConfirmationToDeleteItems = true;
                                }
                                else
                                {
                                    OnStateChange?.Invoke(
                                        this,
                                        new StateEventArgs()
                                        {
                                            Status = TaskBackupStatus.DeletingFiles,
                                            NrOfFilesAtSource = _nrOfFilesAtSource,
                                            NrOfFilesToCopy = _nrOfFilesToBeCopied,
                                            NrOfFilesToDelete = filesToDelete.Count
                                        }
                                    );

                                    ConditionalFileLogger.Log(string.Format("Deleting {0} files", filesToDelete.Count));

                                    // Deletes from the destination device and path; cut-and-paste
                                    // later uses the same method with the source device and path.
                                    DeleteFiles(filesToDelete, _destinationStorageDevice, _destinationDOSDevicePath, false);
                                }
                            }
                            else
                            {
                                ConditionalFileLogger.Log("No files to be deleted");
                            }

                            ConditionalFileLogger.Log("Get all folders to be deleted");

                            // Replaces the empty list created at the top with the destination root
                            // folders chosen for deletion.
                            foldersToDelete = GetRootFoldersFromDestinationNotExistingInSourceAndNotExcluded();

                            // Any candidate folder that holds, at any depth, a folder with
                            // excluded files at B is dropped. This keeps excluded files, and the
                            // folders around them, from being removed.
                            foldersToDelete = foldersToDelete.Where(f => !_foldersContainingExcludedFilesAtLocB.Any(b => IsInFolder(b, f))).ToList();

                            // Folders follow the same first-run rule as files: on a first real run
                            // they are kept and only the confirmation flag is set, which may
                            // already be true from the file step.
                            if (foldersToDelete.Count != 0)
                            {
                                if (_notExecutedBefore == true && !_runSimulated)
                                {
                                    ConditionalFileLogger.Log(string.Format("Should delete {0} folders but task hasn't not been executed before. Will warn the user", foldersToDelete.Count));

                                    _requireConfirmationToDeleteItems = true;
                                }
                                else
                                {
                                    OnStateChange?.Invoke(
                                            this,
                                            new StateEventArgs()
                                            {
                                                Status = TaskBackupStatus.DeletingFolders,
                                                NrOfFilesAtSource = _nrOfFilesAtSource,
                                                NrOfFilesToCopy = _nrOfFilesToBeCopied,
                                                NrOfFilesToDelete = filesToDelete.Count,
                                                NrOfFoldersToDelete = foldersToDelete.Count
                                            }
                                        );

                                    ConditionalFileLogger.Log(string.Format("Deleting {0} folders", foldersToDelete.Count));

                                    // Destination folders are removed here, before any file is
                                    // copied.
                                    DeleteFolders(foldersToDelete, _destinationStorageDevice, _destinationDOSDevicePath, true);
                                }
                            }
                            else
                            {
                                ConditionalFileLogger.Log("No folders to be deleted");
                            }
                        }

                        // Starts as Success so that a run with nothing to copy goes on to the
                        // folder steps.
                        CopyResult copyResult = CopyResult.Success;
                        if (_nrOfFilesToBeCopied != 0)
                        {
                            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.Copying, NrOfFilesAtSource = _nrOfFilesAtSource, NrOfFilesToCopy = _nrOfFilesToBeCopied });

                            ConditionalFileLogger.Log(string.Format("Copying {0} files", _nrOfFilesToBeCopied));

                            // The task's history file types are passed through to the copy; the
                            // third argument is null on this one-way path.
                            copyResult = CopyFiles(filesToBeCopied, _taskReq.Task.HistoryFileTypes, null);
                        }
                        else
                        {
                            ConditionalFileLogger.Log("No files must be copied");
                        }

                        // Running out of space and a disconnected device end the run with their
                        // own statuses; these paths do not remove cache files, and deletions
                        // already made above stay in place.
                        if (copyResult == CopyResult.NotEnoughSpaceOnTarget)
                        {
                            result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.NotEnoughSpaceOnTarget };
                        }
                        else
                        {
                            if (copyResult == CopyResult.DeviceHasDisconnected)
                            {
                                result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationInterrupted };
                            }
                            else
                            {
                                if (_cancelToken.IsCancellationRequested)
                                {
                                    // Cache files are removed only on a real run, the only kind on
                                    // which this method writes them; the path is the local folder,
                                    // a backslash, then the task ID.
                                    if (!_taskReq.Simulate)
                                    {
                                        // Clean-up cache files
                                        CacheFileHelper.DeleteCacheFiles(_localFolderPath + "\\" + _taskReq.Task.ID);
                                    }

                                    result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                }
                                else
                                {
                                    // A deferred query over foldersToBeCopied; each enumeration,
                                    // including Count() here and the count at the end, evaluates
                                    // it again.
                                    renamedFolders = foldersToBeCopied.Where(f => f.Value.MustBeRenamed);
                                    if (renamedFolders.Count() != 0)
                                    {
                                        // Folder renames run after all files are copied and before
                                        // the folder sync or cut-and-paste removal.
                                        RenameFolders(renamedFolders, _destinationStorageDevice, _destinationDOSDevicePath);
                                    }

                                    if (_cancelToken.IsCancellationRequested)
                                    {
                                        result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                    }
                                    else
                                    {
                                        // Folder sync applies only to one-way mirror and blind
                                        // copy; cut-and-paste takes the other branch, and any
                                        // remaining sync type does neither.
                                        if (_taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorOneDirectional ||
                                            _taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.BlindCopy)
                                        {
                                            //Sync folders
                                            ConditionalFileLogger.Log("Get all folders to be synchronized");

                                            bool copyEmptyFolders = !_taskReq.Task.DontCopyEmptyFolders;

                                            foreach (var folder in foldersToBeCopied)
                                            {
                                                // A folder is synced when empty folders are copied
                                                // and no destination key matches its key ignoring
                                                // case, or when it is flagged MustBeSynced in
                                                // one-way mirror mode; blind copy can only use the
                                                // first route. For example, with
                                                // DontCopyEmptyFolders false, a folder present at
                                                // the destination only in another letter case fails
                                                // the first test.
                                                if ((copyEmptyFolders && !_foldersAtDestination.Any(f => f.Key.Equals(folder.Key, StringComparison.OrdinalIgnoreCase))) ||
                                                    (folder.Value.MustBeSynced && _taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorOneDirectional))
                                                {
                                                    foldersToSync.Add(folder);
                                                }
                                            }

                                            int nrOfFoldersToSync = foldersToSync.Count();
                                            if (nrOfFoldersToSync != 0)
                                            {
                                                OnStateChange?.Invoke(
                                                    this,
                                                    new StateEventArgs()
                                                    {
                                                        Status = TaskBackupStatus.SyncingFolders,
                                                        NrOfFilesAtSource = _nrOfFilesAtSource,
                                                        NrOfFilesToCopy = _nrOfFilesToBeCopied,
                                                        NrOfFoldersToSync = nrOfFoldersToSync
                                                    }
                                                );

                                                ConditionalFileLogger.Log(string.Format("Synchronizing {0} folders", nrOfFoldersToSync));

                                                // The task's DontSyncModifiedAttribFolders value is
                                                // passed unchanged to SyncFolders as its third
                                                // argument.
                                                bool syncFolderAttrib = _taskReq.Task.DontSyncModifiedAttribFolders;

                                                SyncFolders(foldersToSync, !_taskReq.Task.DontCopyEmptyFolders, syncFolderAttrib);
                                            }
                                            else
                                            {
                                                ConditionalFileLogger.Log("No folders to be synchronized");
                                            }
                                        }
                                        else
                                        {
                                            if (_taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.CutPaste)
                                            {
                                                // A source file is removed only if it never needed
                                                // copying or its copy succeeded, so a file whose
                                                // copy did not succeed stays at the source. For
                                                // example, a file with MustBeCopied true and any
                                                // status other than Success is kept.
                                                var filesCut = _filesAtSource.Where(fp => !fp.Value.MustBeCopied || fp.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success);
                                                // Delete copied files and folders from source
                                                sourceFilesToDelete = new List<string>();
                                                foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> cutFile in filesCut)
                                                {
                                                    sourceFilesToDelete.Add(cutFile.Key);
                                                }

                                                // Source files go first; the source folders are
                                                // removed afterwards, once their files are gone.
                                                DeleteFiles(sourceFilesToDelete, _sourceStorageDevice, _sourceDOSDevicePath, true);

                                                // Source folders are removed only if their sync did
                                                // not fail. Folders that hold a folder
                                                // containing excluded files are also kept, so
                                                // excluded content is never deleted along with its
                                                // parent.
                                                var foldersCut = _foldersAtSource.Where(fp => !fp.Value.SyncFailed);

                                                sourceFoldersToDelete = new List<string>();
                                                foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> cutFolder in foldersCut)
                                                {
                                                    //Check if it contains excluded files
                                                    if (!_foldersContainingExcludedFilesAtLocA.Any(a => IsInFolder(a, cutFolder.Key)))
                                                    {
                                                        sourceFoldersToDelete.Add(cutFolder.Key);
                                                    }
                                                }

                                                // Removes the kept list of source folders, using the
                                                // same deletion method as the destination step, with
                                                // the source device and path.
                                                DeleteFolders(sourceFoldersToDelete, _sourceStorageDevice, _sourceDOSDevicePath, true);
                                            }
                                        }

                                        if (_cancelToken.IsCancellationRequested)
                                        {
                                            result = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                        }
                                        else
                                        {
                                            // The restore cache is written only on a real run with
                                            // no invalid files or folders at B and no pending
                                            // deletion confirmation; it holds the source-side
                                            // items.
                                            if (!_taskReq.Simulate)
                                            {
                                                if ((_invalidFilesAtLocB.Count == 0 && _invalidFoldersAtLocB.Count == 0) &&
                                                    _requireConfirmationToDeleteItems == false)
                                                {
                                                    // Save files and folders to be used by "Restore Backup" feature
                                                    CacheFileHelper.CreateFilesCacheFile(_filesAtSource, _localFolderPath + "\\" + _taskReq.Task.ID + "-files.cache");
                                                    // The two cache files are named from the task ID
                                                    // with the suffixes -files.cache and -dirs.cache
                                                    // inside the local folder.
                                                    CacheFileHelper.CreateFoldersCacheFile(_foldersAtSource, _localFolderPath + "\\" + _taskReq.Task.ID + "-dirs.cache");
                                                }
                                            }

                                            // Arguments used only by other flows are passed as
                                            // null, and lists for modes not in use are passed
                                            // empty.
                                            CreateResultFiles(_taskReq.Task,
                                                filesToBeCopied,
                                                null,
                                                foldersToSync,
                                                null,
                                                sourceFilesToDelete,
                                                sourceFoldersToDelete,
                                                filesToDelete,
                                                foldersToDelete,
                                                null,
                                                null,
                                                null,
                                                null,
                                                null,
                                                null,
                                                null,
                                                null);

                                            var status = TaskBackupStatus.Cancelling;
                                            // A pending deletion confirmation outranks any errors,
                                            // so a first real run with withheld deletions and
                                            // failed copies still reports
                                            // DeleteItemsConfirmationRequired.
                                            if (_requireConfirmationToDeleteItems == true)
                                            {
                                                status = TaskBackupStatus.DeleteItemsConfirmationRequired;
                                            }
                                            else
                                            {
                                                // Success needs no failed files, no delete or
                                                // folder-sync error and no invalid files at A or B;
                                                // invalid folders are not part of this test. For
                                                // example, one failed copy with nothing else wrong
                                                // gives PartialBackupWithErrors.
                                                if ((_nrOfFilesFailed == 0 && !_mirrorDeleteError && !_syncFoldersError &&
                                                     _invalidFilesAtLocA.Count == 0 && _invalidFilesAtLocB.Count == 0))
                                                {
                                                    status = TaskBackupStatus.Success;
                                                }
                                                else
                                                {
                                                    status = TaskBackupStatus.PartialBackupWithErrors;
                                                }
                                            }

                                            result = new TaskBackupResult(_taskReq.Task.ID) { Status = status };
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Both counts are recorded on every path, including early exits; renamedFolders is
            // still null before the rename step, which gives zero.
            _nrOfFoldersToDelete = foldersToDelete.Count;
            _nrOfFoldersToRename = renamedFolders != null ? renamedFolders.Count() : 0;

            return result;
        }

        #endregion
    }
}
