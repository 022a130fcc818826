/*
 * Runs one two-way synchronisation of location A (the source device and path) and location B (the
 * destination) and returns the outcome as a TaskBackupResult. Each side's current listing is
 * compared with the listing saved by the previous run, which gives the new, modified and deleted
 * items at each side. Changes made at one side only are carried to the other, and items changed at
 * both sides are settled by the task's conflict setting. The phases run in a fixed order: collect,
 * match, delete folders, find deleted files, copy, rename folders, handle one-sided folders,
 * delete files, sync folders, then write caches, result files and conflicts. A null result means
 * "carry on", and the first non-null result ends the run; cancellation is checked between phases.
 */
using Microsoft.WindowsAPICodePack.Shell;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Threading.Tasks;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        /// <summary>
        /// Each phase reads the current and previous listings held in fields, which are used only
        /// after CollectItemsAtLocA and CollectItemsAtLocB have run. The nested "result == null"
        /// blocks work as an early exit: once a phase sets result, every later phase is skipped and
        /// that value is returned at the end. The three cancellation checks that return at once
        /// skip the cache writing, so the saved lists of the last completed run stay in place.
        /// </summary>
        private SyncFolder.Model.TaskBackupResult Handle2WaySync()
        {
            // Stays null while every phase succeeds. The first phase that fails or is cancelled
            // puts its status here.
            SyncFolder.Model.TaskBackupResult result = null;


            // Whether the caches of the last run exist at A and at B decides whether the folder
            // and file deletion phases run.
            result = CollectItemsAtLocA(out var cacheExistsAtA);
            if (result == null)  // if no error
            {
                // Deleted files and folders are computed only when both caches exist, because
                // otherwise there is no previous list to compare the current one with.
                result = CollectItemsAtLocB(out var cacheExistsAtB);
                if (result == null)    //if no error
                {
                    // Reports the Matching state before any comparison, so listeners see the run
                    // leave the collection phase even if nothing needs to change.
                    OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.Matching });

                    ConditionalFileLogger.Log("Get all files and folders modified at location A");

                    Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> modifiedFilesFromA = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                    Dictionary<String, Win32FilesAndFoldersCollector.FolderBackupProperties> modifiedFoldersFromA = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                    // Compares A's current files and folders with A's listing from the previous
                    // run and fills the two dictionaries with new and changed entries. Both task
                    // flags decide whether a change to attributes only counts as a modification.
                    Win32FilesAndFoldersCollector.CollectNewAndModifiedFilesAndFolders(_filesAtSource, _prevFilesAtLocA, _foldersAtSource, _prevFoldersAtLocA, modifiedFilesFromA, modifiedFoldersFromA, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged, _taskReq.Task.DontSyncModifiedAttribFolders);

                    ConditionalFileLogger.Log("Get all files and folders modified at location B");

                    Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> modifiedFilesFromB = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                    Dictionary<String, Win32FilesAndFoldersCollector.FolderBackupProperties> modifiedFoldersFromB = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                    // Does the same for B, using the destination listings and B's previous
                    // listing, with the same two flags so both sides are judged alike.
                    Win32FilesAndFoldersCollector.CollectNewAndModifiedFilesAndFolders(_filesAtDestination, _prevFilesAtLocB, _foldersAtDestination, _prevFoldersAtLocB, modifiedFilesFromB, modifiedFoldersFromB, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged, _taskReq.Task.DontSyncModifiedAttribFolders);


                    ConditionalFileLogger.Log("Get only modified files/folders at location A that are not also modified at location B");
                    var locA2BFilesToProcess = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                    Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> locA2BFoldersToProcess = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                    // Keeps the A-modified entries whose key is not also in B's modified set.
                    // These are changes made at A only, and they travel from A to B.
                    Win32FilesAndFoldersCollector.CollectLeftOnlyFilesAndFolders(modifiedFilesFromA, modifiedFilesFromB, modifiedFoldersFromA, modifiedFoldersFromB, locA2BFilesToProcess, locA2BFoldersToProcess);

                    ConditionalFileLogger.Log("Get only modified files/folders at location B that are not also modified at location A");
                    var locB2AFilesToProcess = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                    Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> locB2AFoldersToProcess = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                    // The same call with the arguments swapped gives the changes made at B only.
                    // These travel from B to A.
                    Win32FilesAndFoldersCollector.CollectLeftOnlyFilesAndFolders(modifiedFilesFromB, modifiedFilesFromA, modifiedFoldersFromB, modifiedFoldersFromA, locB2AFilesToProcess, locB2AFoldersToProcess);

                    var conflictFiles = new List<TaskExecutionConflict.FileConflict>();
                    var conflictFolders = new List<TaskExecutionConflict.FolderConflict>();
                    // Loads the conflicts saved for this task by an earlier run. When none are
                    // stored, Load returns null and both lists stay empty, so the later loops over
                    // conflictFiles do nothing.
                    var taskExecutionConflict = TaskExecutionConflict.Load(_taskReq.Task.ID);
                    if (taskExecutionConflict != null)
                    {
                        conflictFiles = taskExecutionConflict.ConflictFiles;
                        conflictFolders = taskExecutionConflict.ConflictFolders;
                    }

                    var foldersDeletedOnLocA = new List<string>();
                    var foldersDeletedOnLocB = new List<string>();
                    if ((cacheExistsAtA) && (cacheExistsAtB))
                    {
                        ConditionalFileLogger.Log("Get folders that were deleted at location A");
                        // A folder in A's previous listing that is missing from A's current
                        // listing counts as deleted at A. For example, a previous "Docs\Old" with
                        // no current entry is added to foldersDeletedOnLocA.
                        GetFoldersFromFirstNotMatchingSecond(_prevFoldersAtLocA, _foldersAtSource, true, null, true, foldersDeletedOnLocA);

                        ConditionalFileLogger.Log("Get folders that were deleted at location B");
                        // Same comparison for B. Both lists stay empty when either cache is
                        // missing, and the later folder and file filters depend on that.
                        GetFoldersFromFirstNotMatchingSecond(_prevFoldersAtLocB, _foldersAtDestination, true, null, true, foldersDeletedOnLocB);
                    }


                    var newTaskExecutionConflict = new TaskExecutionConflict { TaskId = _taskReq.Task.ID };
                    // Starts this run's conflict set from empty. It gathers modified conflicts,
                    // one-sided files and one-sided folders as the phases go, and is saved near
                    // the end.
                    newTaskExecutionConflict.Clear();

                    ConditionalFileLogger.Log("Get files/folders that are modified at both locations");

                    var bothModifiedFiles = new List<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>[]>();
                    var bothModifiedFolders = new List<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>[]>();

                    // Collects keys modified at both A and B as pairs of entries. This method
                    // treats index 0 as A's entry and index 1 as B's. Here the folder flag is
                    // passed as false, unlike the per-side collection above.
                    Win32FilesAndFoldersCollector.CollectModifiedAndExistInLeftAndRightFilesAndFolders(modifiedFilesFromA, modifiedFilesFromB, modifiedFoldersFromA, modifiedFoldersFromB, bothModifiedFiles, bothModifiedFolders, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged, false);


                    // The task stores the conflict action as a number, which is cast to
                    // FileCopyMode. It decides renaming, reporting and which newest files are
                    // copied.
                    var lastModFilesActionSelected = (FileCopyMode)_taskReq.Task.FilesModified2WaySyncAction;

                    // From each both-modified file pair this picks the version to keep. Later code
                    // reads MustBeCopied true as a copy going to B and false as a copy going to A.
                    Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> newestFilesFromConflictFiles = ExtractNewestFilesFromConflictFiles(bothModifiedFiles, lastModFilesActionSelected);

                    // Same selection for folders changed at both sides. The result is used for
                    // case renames, folder sync and both folder caches.
                    Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> newestFoldersFromConflictFolders = ExtractNewestFoldersFromConflictFiles(bothModifiedFolders);


                    // These stay null when either cache is missing, and later filters test for
                    // null instead of an empty list.
                    IEnumerable<String> foldersAllowedToDeleteAtA = null;
                    IEnumerable<String> foldersAllowedToDeleteAtB = null;

                    // Collects folders that exist at one location only. In report mode they become
                    // single-folder conflicts, and in restore mode they are copied back to the
                    // other side.
                    var singleFoldersAtA = new List<string>();
                    var singleFoldersAtB = new List<string>();

                    if ((cacheExistsAtA) && (cacheExistsAtB))
                    {

                        ConditionalFileLogger.Log("Get all folders to be deleted and to be kept (because of a previous or a new update)");

                        // Any entry in A's previous folder listing whose MustBeCopied is false
                        // starts as a one-sided folder at A.
                        foreach (var singleFolder in _prevFoldersAtLocA.Where(k => !k.Value.MustBeCopied))
                            singleFoldersAtA.Add(singleFolder.Key);

                        foreach (var file in locA2BFilesToProcess)
                        {
                            String pathName = Path.GetDirectoryName(file.Key);
                            // A file changed at A whose folder was deleted at B also makes that
                            // folder one-sided at A. For example, a changed "Docs\a.txt" with
                            // "Docs" deleted at B adds "Docs". The Contains test stops the same
                            // folder being added twice.
                            if ((foldersDeletedOnLocB.Any(x => x == pathName)) && (!singleFoldersAtA.Contains(pathName)))
                                singleFoldersAtA.Add(pathName);
                        }


                        foreach (var singleFolder in _prevFoldersAtLocB.Where(k => !k.Value.MustBeCopied))
                            singleFoldersAtB.Add(singleFolder.Key);

                        foreach (var file in locB2AFilesToProcess)
                        {
                            String pathName = Path.GetDirectoryName(file.Key);
                            // Mirror of the A case: the folder of a file changed at B that was
                            // deleted at A becomes one-sided at B.
                            if ((foldersDeletedOnLocA.Any(x => x == pathName)) && (!singleFoldersAtB.Contains(pathName)))
                                singleFoldersAtB.Add(pathName);
                        }

                        // Only delete folders at a location that do not have any files or modified subfolders to preserve
                        foldersAllowedToDeleteAtA = foldersDeletedOnLocB.Where(f => (bothModifiedFolders.All(y => y[1].Key != f)));
                        // Folders deleted at B are removed at A, except a folder whose key is B's
                        // entry in a both-modified pair. When DeleteUnselectedFolders is off,
                        // excluded folders are also dropped and the query is made into a list.
                        // Otherwise it stays a deferred query, and each Count() runs it again.
                        if (!_taskReq.Task.DeleteUnselectedFolders)
                            foldersAllowedToDeleteAtA = GetNonExcludedFoldersFrom(foldersAllowedToDeleteAtA, _taskReq.Task).ToList();


                        // Folders deleted at A are removed at B, except those matching A's entry
                        // in a both-modified pair, with the same exclusion rule.
                        foldersAllowedToDeleteAtB = foldersDeletedOnLocA.Where(f => (bothModifiedFolders.All(y => y[0].Key != f)));
                        if (!_taskReq.Task.DeleteUnselectedFolders)
                            foldersAllowedToDeleteAtB = GetNonExcludedFoldersFrom(foldersAllowedToDeleteAtB, _taskReq.Task).ToList();


                        // The combined count decides whether the folder deletion phase runs and is
                        // reported in its state event.
                        var nrOfFoldersToBeDeleted = foldersAllowedToDeleteAtA.Count() + foldersAllowedToDeleteAtB.Count();
                        if (nrOfFoldersToBeDeleted != 0)
                        {
                            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.DeletingFolders, NrOfFilesAtSource = _nrOfFilesAtSource, NrOfFilesToCopy = _nrOfFilesToBeCopied, NrOfFoldersToDelete = nrOfFoldersToBeDeleted, NrOfFoldersToRename = _nrOfFoldersToRename });

                            ConditionalFileLogger.Log(String.Format("Deleting {0} folders", nrOfFoldersToBeDeleted));

                            if (foldersAllowedToDeleteAtA.Count() != 0)
                                DeleteFolders(foldersAllowedToDeleteAtA, _sourceStorageDevice, _sourceDOSDevicePath, false);

                            // Deletes at the destination device the folders removed at A since the
                            // last run.
                            if (foldersAllowedToDeleteAtB.Count() != 0)
                                DeleteFolders(foldersAllowedToDeleteAtB, _destinationStorageDevice, _destinationDOSDevicePath, false);

                            // The count is stored in the field only when the deletion phase ran;
                            // otherwise the field keeps its earlier value.
                            _nrOfFoldersToDelete = foldersAllowedToDeleteAtA.Count() + foldersAllowedToDeleteAtB.Count();
                        }
                        else
                        {
                            ConditionalFileLogger.Log("No folders to be deleted");
                        }

                        // Cancellation during folder deletion ends the run here, before any file
                        // is found as deleted or copied.
                        if (_cancelToken.IsCancellationRequested)
                        {
                            result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                        }
                    }


                    if (result == null)
                    {
                        // History handling is wanted only when the task lists at least one history
                        // file type. A null list and an empty list both mean no history.
                        var wantHistoryFolder = (_taskReq.Task.HistoryFileTypes != null) && (_taskReq.Task.HistoryFileTypes.Count != 0);

                        // The task stores the deletion action as a number, which is cast to
                        // FileFolderDeleteMode. It decides reporting or restoring of one-sided
                        // items.
                        var lastDelFilesAndFoldersActionSelected = (FileFolderDeleteMode)_taskReq.Task.FilesFoldersDeleted2WaySyncAction;

                        var filesDeletedOnLocA = new List<string>();
                        var filesDeletedOnLocB = new List<string>();

                        // These stay empty unless report mode, set below, makes them aliases of
                        // the deleted-file lists.
                        var filesNotToCopyBecauseDeletedAtA = new List<string>();
                        var filesNotToCopyBecauseDeletedAtB = new List<string>();

                        if ((cacheExistsAtA) && (cacheExistsAtB))
                        {

                            ConditionalFileLogger.Log("Get all files to be deleted");

                            // Ignore files at locations that could not be accessed (_unauthorizedAccessFoldersAtSource/Destination)
                            List<String> ignoreFoldersAtSource = new List<String>();
                            // Strips the source device path prefix so each unreadable folder
                            // becomes a relative key, like the listing keys. Substring expects
                            // each entry to start with that prefix and throws if an entry is
                            // shorter than it.
                            foreach (var unauthorizedFolder in _unauthorizedAccessFoldersAtSource)
                                ignoreFoldersAtSource.Add(unauthorizedFolder.Substring(_sourceDOSDevicePath.Length));

                            // Files under excluded folders or unreadable folders are not counted
                            // as deleted, because their absence from the current listing does not
                            // show a deletion.
                            var ignoreDirectoriesAtLocA = _excludedFoldersAtLocA.Union(ignoreFoldersAtSource).ToList();
                            // Files in A's previous listing that are missing now, outside the
                            // ignored folders, count as deleted at A.
                            GetFilesFromFirstNotMatchingSecond(_prevFilesAtLocA, _filesAtSource, wantHistoryFolder, _taskReq.Task.DeleteUnselectedFolders, ignoreDirectoriesAtLocA, filesDeletedOnLocA);

                            foreach (var conflictFile in conflictFiles)
                            {
                                // A conflict from an earlier run whose file is no longer in A's
                                // current listing counts as deleted at A, even when it was not in
                                // the previous listing.
                                if (!_filesAtSource.Any(t => t.Key == conflictFile.RelativePathName))
                                    filesDeletedOnLocA.Add(conflictFile.RelativePathName);
                            }

                            List<String> ignoreFoldersAtDestination = new List<String>();
                            foreach (var unauthorizedFolder in _unauthorizedAccessFoldersAtDestination)
                                ignoreFoldersAtDestination.Add(unauthorizedFolder.Substring(_destinationDOSDevicePath.Length));

                            var ignoreDirectoriesAtLocB = _excludedFoldersAtLocB.Union(ignoreFoldersAtDestination).ToList();
                            // Same detection of deleted files for B, ignoring B's excluded folders
                            // and B's unreadable folders.
                            GetFilesFromFirstNotMatchingSecond(_prevFilesAtLocB, _filesAtDestination, wantHistoryFolder, _taskReq.Task.DeleteUnselectedFolders, ignoreDirectoriesAtLocB, filesDeletedOnLocB);

                            foreach (var conflictFile in conflictFiles)
                            {
                                // Previous conflict files missing from B's current listing count
                                // as deleted at B.
                                if (!_filesAtDestination.Any(t => t.Key == conflictFile.RelativePathName))
                                    filesDeletedOnLocB.Add(conflictFile.RelativePathName);
                            }

                            // In report mode, the deleted-file lists are assigned to these "not to
                            // copy" lists by reference, so both names refer to the same list.
                            if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndReport)
                            {
                                filesNotToCopyBecauseDeletedAtA = filesDeletedOnLocA;
                                filesNotToCopyBecauseDeletedAtB = filesDeletedOnLocB;
                            }

                            // Cancellation while finding deleted files ends the run before any
                            // copy.
                            if (_cancelToken.IsCancellationRequested)
                            {
                                result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                            }
                        }



                        if (result == null)
                        {
                            // With CopyNewerWithRenameOlder and DontCopyAndReport, each
                            // both-modified file is recorded again as a 'modified' conflict, so it
                            // appears in the saved conflicts and in the report.
                            if (lastModFilesActionSelected == FileCopyMode.CopyNewerWithRenameOlder || lastModFilesActionSelected == FileCopyMode.DontCopyAndReport)
                            {
                                foreach (var bothModifiedFile in bothModifiedFiles)
                                {
                                    if (bothModifiedFile[0].Value.MustBeCopied)   // (If TRUE then identical condition for Location B)
                                        newTaskExecutionConflict.ConflictFiles.Add(new TaskExecutionConflict.FileConflict { RelativePathName = bothModifiedFile[0].Key, IsModified = true });       // Add it as a 'modified' conflict file
                                }
                            }

                            // Only copy files to a location whose folder was not deleted at that location
                            var filesNotToCopyBecauseFolderDeletedAtB = locA2BFilesToProcess.Where(f => foldersDeletedOnLocB.Contains(Path.GetDirectoryName(f.Key)));

                            // Files changed at B whose folder was deleted at A are held back from
                            // copying to A.
                            var filesNotToCopyBecauseFolderDeletedAtA = locB2AFilesToProcess.Where(f => foldersDeletedOnLocA.Contains(Path.GetDirectoryName(f.Key)));


                            // "AtA" here means files at A that may be copied on to B. For example,
                            // a changed "Docs\a.txt" is left out when "Docs" was deleted at B.
                            var filesAllowedToCopyAtA = locA2BFilesToProcess.Where(f => (!filesNotToCopyBecauseFolderDeletedAtB.Any(k => k.Key == f.Key)));
                            // Files at B that may be copied on to A, leaving out those whose
                            // folder was deleted at A.
                            var filesAllowedToCopyAtB = locB2AFilesToProcess.Where(f => (!filesNotToCopyBecauseFolderDeletedAtA.Any(k => k.Key == f.Key)));

                            // Adds up the files to copy in both directions plus the chosen
                            // conflict versions. For example, 3 from A, 2 from B and 1 conflict
                            // file give 6.
                            _nrOfFilesToBeCopied = filesAllowedToCopyAtA.Count() + filesAllowedToCopyAtB.Count() + newestFilesFromConflictFiles.Count();

                            // Starts as Success, so with nothing to copy the later status checks
                            // and the Success test before the conflict copy all pass.
                            var copyResult = CopyResult.Success;

                            if (_nrOfFilesToBeCopied != 0)
                            {
                                OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.Copying, NrOfFilesAtSource = _nrOfFilesAtSource, NrOfFilesToCopy = _nrOfFilesToBeCopied });

                                ConditionalFileLogger.Log(String.Format("Copying and/or renaming {0} files", _nrOfFilesToBeCopied));

                                // Copies A's changes to B. Files deleted at B are passed as not to
                                // copy, which matters only in report mode because otherwise that
                                // list is empty.
                                if (filesAllowedToCopyAtA.Count() != 0)
                                    copyResult = CopyFiles(filesAllowedToCopyAtA, _taskReq.Task.HistoryFileTypes, filesNotToCopyBecauseDeletedAtB);
                                // The B-to-A copy is skipped after a cancel, a full target or a
                                // lost device. Other results still let it run, and it overwrites
                                // copyResult.
                                if ((copyResult != CopyResult.CancelledByUser) &&
                                    (copyResult != CopyResult.NotEnoughSpaceOnTarget) &&
                                    (copyResult != CopyResult.DeviceHasDisconnected))
                                {
                                    if (filesAllowedToCopyAtB.Count() != 0)
                                        copyResult = CopyFiles(filesAllowedToCopyAtB, _taskReq.Task.HistoryFileTypes, filesNotToCopyBecauseDeletedAtA);
                                }

                                // Delayed processing, so we give priority to the latest files we want to copy
                                //   (that come after the copy/move process for CopyNewerWithRenameOlder operation)
                                // - Copy the 'newer' version of a conflict file at location A 
                                //   to the 'older' version of the same file at location B

                                // - Copy the 'newer' version of a conflict file at location B 
                                //   to the 'older' version of the same file at location A
                                if ((copyResult != CopyResult.CancelledByUser) && (copyResult != CopyResult.NotEnoughSpaceOnTarget && (copyResult != CopyResult.DeviceHasDisconnected)) && (newestFilesFromConflictFiles.Count() != 0))
                                {
                                    if (lastModFilesActionSelected == FileCopyMode.CopyNewerWithRenameOlder)
                                    {
                                        // In rename mode the older versions are saved under new
                                        // names first, so the conflict copy that follows does not
                                        // overwrite them.
                                        copyResult = SaveConflictingFilesByRenaming(_sourceDOSDevicePath, _destinationDOSDevicePath, newestFilesFromConflictFiles);
                                    }

                                    // The conflict copy runs only while copyResult is Success.
                                    // This value includes the result of the earlier copies, so any
                                    // earlier non-success result also skips it.
                                    if (copyResult == CopyResult.Success)
                                        copyResult = CopyFiles(newestFilesFromConflictFiles, _taskReq.Task.HistoryFileTypes, null, true);
                                }
                            }
                            else
                            {
                                ConditionalFileLogger.Log("No files must be copied or renamed");
                            }

                            // Maps the copy outcome to a final status: a full target or a lost
                            // device each has its own status, and a cancel is checked next.
                            if (copyResult == CopyResult.NotEnoughSpaceOnTarget)
                            {
                                result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.NotEnoughSpaceOnTarget };
                            }
                            else if (copyResult == CopyResult.DeviceHasDisconnected)
                            {
                                result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationInterrupted };
                            }
                            else if (_cancelToken.IsCancellationRequested)
                            {
                                result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                            }
                            else
                            {
                                // Picks folders changed at A only whose key and PathName agree
                                // when case is ignored. They are renamed at B to match.
                                var modifiedFoldersOnlyForCapsRenameAtA = locA2BFoldersToProcess.Where(f => (f.Key.Equals(f.Value.PathName, StringComparison.OrdinalIgnoreCase)));
                                if (modifiedFoldersOnlyForCapsRenameAtA.Count() != 0)
                                {
                                    ConditionalFileLogger.Log(String.Format("Handle 'caps' rename of {0} folders in location A", modifiedFoldersOnlyForCapsRenameAtA.Count()));

                                    // Entries from A's side are renamed on the destination device,
                                    // so B takes A's spelling.
                                    RenameFolders(modifiedFoldersOnlyForCapsRenameAtA, _destinationStorageDevice, _destinationDOSDevicePath);
                                }

                                var modifiedFoldersOnlyForCapsRenameAtB = locB2AFoldersToProcess.Where(f => (f.Key.Equals(f.Value.PathName, StringComparison.OrdinalIgnoreCase)));
                                if (modifiedFoldersOnlyForCapsRenameAtB.Count() != 0)
                                {
                                    ConditionalFileLogger.Log(String.Format("Handle 'caps' rename of {0} folders in location B", modifiedFoldersOnlyForCapsRenameAtB.Count()));

                                    // Entries from B's side are renamed on the source device, so A
                                    // takes B's spelling.
                                    RenameFolders(modifiedFoldersOnlyForCapsRenameAtB, _sourceStorageDevice, _sourceDOSDevicePath);
                                }

                                var newestFoldersOnlyForCapsRenameAtBoth = newestFoldersFromConflictFolders.Where(f => (f.Key.Equals(f.Value.PathName, StringComparison.OrdinalIgnoreCase)));
                                if (newestFoldersOnlyForCapsRenameAtBoth.Count() != 0)
                                {
                                    ConditionalFileLogger.Log(String.Format("Handle 'caps' rename of {0} folders in both location A and B", newestFoldersOnlyForCapsRenameAtBoth.Count()));

                                    // For folders changed at both sides, MustBeCopied picks the
                                    // direction: true renames at B, false renames at A.
                                    RenameFolders(newestFoldersOnlyForCapsRenameAtBoth.Where(f => (f.Value.MustBeCopied)), _destinationStorageDevice, _destinationDOSDevicePath);
                                    RenameFolders(newestFoldersOnlyForCapsRenameAtBoth.Where(f => (!f.Value.MustBeCopied)), _sourceStorageDevice, _sourceDOSDevicePath);
                                }

                                // The count comes from the three queries, whether or not each
                                // rename step ran.
                                _nrOfFoldersToRename = modifiedFoldersOnlyForCapsRenameAtA.Count() + modifiedFoldersOnlyForCapsRenameAtB.Count() + newestFoldersOnlyForCapsRenameAtBoth.Count();


                                // Cancellation after renaming returns at once, before one-sided
                                // items, deletion and cache writing.
                                if (_cancelToken.IsCancellationRequested)
                                {
                                    result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                    return result;
                                }


                                // Restored items are tracked fresh for each run. RestoreFolder
                                // fills these dictionaries, and they later block deletions and
                                // feed the caches.
                                _filesRestoredAtA = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                                _filesRestoredAtB = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
                                _foldersRestoredAtA = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
                                _foldersRestoredAtB = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();

                                if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndReport)
                                {
                                    // In report mode each one-sided folder is recorded as a single
                                    // conflict, and nothing is copied.
                                    foreach (var singleFolder in singleFoldersAtA)
                                        newTaskExecutionConflict.ConflictFolders.Add(new TaskExecutionConflict.FolderConflict { RelativePathName = singleFolder, IsSingle = true, InLocA = true });

                                    foreach (var singleFolder in singleFoldersAtB)
                                        newTaskExecutionConflict.ConflictFolders.Add(new TaskExecutionConflict.FolderConflict { RelativePathName = singleFolder, IsSingle = true, InLocA = false });
                                }
                                else if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndRestore)
                                {
                                    foreach (var singleFolder in singleFoldersAtA)
                                    {
                                        // Copies a folder that exists only at A back to B,
                                        // recording the restored files and folders under B. A full
                                        // target or a lost device stops this loop; other results
                                        // are overwritten by the next folder.
                                        copyResult = RestoreFolder(singleFolder, true, _sourceStorageDevice, _sourceDOSDevicePath, _destinationStorageDevice, _destinationDOSDevicePath, _filesRestoredAtB, _foldersRestoredAtB);
                                        if ((copyResult == CopyResult.NotEnoughSpaceOnTarget) || (copyResult == CopyResult.DeviceHasDisconnected))
                                            break;
                                    }

                                    foreach (var singleFolder in singleFoldersAtB)
                                    {
                                        // Copies a folder that exists only at B back to A, with
                                        // the same stop rule.
                                        copyResult = RestoreFolder(singleFolder, false, _destinationStorageDevice, _destinationDOSDevicePath, _sourceStorageDevice, _sourceDOSDevicePath, _filesRestoredAtA, _foldersRestoredAtA);
                                        if ((copyResult == CopyResult.NotEnoughSpaceOnTarget) || (copyResult == CopyResult.DeviceHasDisconnected))
                                            break;
                                    }
                                }


                                // copyResult still holds the copy phase's value unless restore
                                // mode overwrote it. Any non-success result therefore ends the run
                                // here, as PartialBackupWithErrors unless it is a lost device or a
                                // full target, before files are deleted and caches written.
                                if (copyResult != CopyResult.Success)
                                {
                                    result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = copyResult == CopyResult.DeviceHasDisconnected ? TaskBackupStatus.BackupOperationInterrupted : copyResult == CopyResult.NotEnoughSpaceOnTarget ? TaskBackupStatus.NotEnoughSpaceOnTarget : TaskBackupStatus.PartialBackupWithErrors };
                                }
                                else
                                {
                                    if (_cancelToken.IsCancellationRequested)
                                    {
                                        result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                        return result;
                                    }

                                    // A file deleted at B is deleted at A unless it was restored
                                    // to B during this run or modified at A, so the change is not lost.
                                    var filesAllowedToDeleteAtA = filesDeletedOnLocB.Where(f => (_filesRestoredAtB.Keys.All(k => k != f)) && !locA2BFilesToProcess.ContainsKey(f));
                                    // A file deleted at A is deleted at B unless it was restored
                                    // to A in this run or changed at B.
                                    var filesAllowedToDeleteAtB = filesDeletedOnLocA.Where(f => (_filesRestoredAtA.Keys.All(k => k != f)) && !locB2AFilesToProcess.ContainsKey(f));

                                    // Files whose folder is already in the folder deletion list
                                    // are left out, since that folder was removed with its
                                    // contents. For example, "Docs\b.txt" is skipped when "Docs"
                                    // is in foldersAllowedToDeleteAtA.
                                    IEnumerable<String> deleteTheseFilesAtA = (foldersAllowedToDeleteAtA == null) ? filesAllowedToDeleteAtA : filesAllowedToDeleteAtA.Where(f => (foldersAllowedToDeleteAtA.All(k => k != Path.GetDirectoryName(f))));
                                    IEnumerable<String> deleteTheseFilesAtB = (foldersAllowedToDeleteAtB == null) ? filesAllowedToDeleteAtB : filesAllowedToDeleteAtB.Where(f => (foldersAllowedToDeleteAtB.All(k => k != Path.GetDirectoryName(f))));
                                    // These queries are deferred. Each Count() here and below runs
                                    // them again over the same lists.
                                    Int32 nrOfFilesToBeDeleted = deleteTheseFilesAtA.Count() + deleteTheseFilesAtB.Count();

                                    if (nrOfFilesToBeDeleted != 0)
                                    {
                                        OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.DeletingFiles, NrOfFilesAtSource = _nrOfFilesAtSource, NrOfFilesToCopy = _nrOfFilesToBeCopied, NrOfFilesToDelete = nrOfFilesToBeDeleted });

                                        ConditionalFileLogger.Log(String.Format("Deleting {0} files", nrOfFilesToBeDeleted));

                                        // Deletes at the source device the files removed at B.
                                        if (deleteTheseFilesAtA.Count() != 0)
                                            DeleteFiles(deleteTheseFilesAtA, _sourceStorageDevice, _sourceDOSDevicePath, true);

                                        // Deletes at the destination device the files removed at
                                        // A.
                                        if (deleteTheseFilesAtB.Count() != 0)
                                            DeleteFiles(deleteTheseFilesAtB, _destinationStorageDevice, _destinationDOSDevicePath, false);

                                    }
                                    else
                                    {
                                        ConditionalFileLogger.Log("No files to be deleted");
                                    }

                                    // Files that are not to be copied (in report mode also those deleted at
                                    // the other location) remain at their location only
                                    var uncopiedFilesAtA = locA2BFilesToProcess.Where(f => (!f.Value.MustBeCopied) || filesNotToCopyBecauseDeletedAtB.Contains(f.Key));
                                    // A file is kept at its side only when its MustBeCopied is
                                    // false or, in report mode, when the other side deleted it.
                                    var uncopiedFilesAtB = locB2AFilesToProcess.Where(f => (!f.Value.MustBeCopied) || filesNotToCopyBecauseDeletedAtA.Contains(f.Key));


                                    // In report mode each file kept at one side becomes a single
                                    // conflict, with InLocA set to the side that holds it.
                                    if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndReport)
                                    {
                                        foreach (var singleFile in uncopiedFilesAtA)
                                            newTaskExecutionConflict.ConflictFiles.Add(new TaskExecutionConflict.FileConflict { RelativePathName = singleFile.Key, IsSingle = true, InLocA = true });

                                        foreach (var singleFile in uncopiedFilesAtB)
                                            newTaskExecutionConflict.ConflictFiles.Add(new TaskExecutionConflict.FileConflict { RelativePathName = singleFile.Key, IsSingle = true, InLocA = false });
                                    }

                                    // Prepare to copy last empty folders from both locations

                                    var copyEmptyFolders = (!_taskReq.Task.DontCopyEmptyFolders);
                                    // With empty folders allowed, every changed folder is synced;
                                    // otherwise only entries marked MustBeCopied.
                                    var foldersToCopyAtA = locA2BFoldersToProcess.Where(k => (copyEmptyFolders || k.Value.MustBeCopied));
                                    var foldersToCopyAtB = locB2AFoldersToProcess.Where(k => (copyEmptyFolders || k.Value.MustBeCopied));

                                    // Counts folders for both directions plus the both-modified
                                    // folders, which decides whether the folder sync phase runs.
                                    Int32 nrOfFoldersToBeCopied = foldersToCopyAtA.Count() + foldersToCopyAtB.Count() + newestFoldersFromConflictFolders.Count;
                                    if (nrOfFoldersToBeCopied != 0)
                                    {
                                        OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.SyncingFolders, NrOfFilesAtSource = _nrOfFilesAtSource, NrOfFilesToCopy = _nrOfFilesToBeCopied, NrOfFoldersToSync = nrOfFoldersToBeCopied });

                                        ConditionalFileLogger.Log(String.Format("Synchronizing {0} folders", nrOfFoldersToBeCopied));


                                        // Copy next modified folders
                                        if (foldersToCopyAtA.Count() != 0)
                                            SyncFolders(foldersToCopyAtA, copyEmptyFolders, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged);

                                        if (foldersToCopyAtB.Count() != 0)
                                            SyncFolders(foldersToCopyAtB, copyEmptyFolders, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged);

                                        // The both-modified folders are synced in a separate call
                                        // after the one-sided ones.
                                        if (newestFoldersFromConflictFolders.Count != 0)
                                            SyncFolders(newestFoldersFromConflictFolders, copyEmptyFolders, _taskReq.Task.DontCopyIfOnlyModifiedAttribChanged);

                                    }
                                    else
                                    {
                                        ConditionalFileLogger.Log("No folders to be synchronized");
                                    }

                                    // Cancellation during folder sync returns before the counters,
                                    // caches and conflicts are written.
                                    if (_cancelToken.IsCancellationRequested)
                                    {
                                        result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                                        return result;
                                    }


                                    // Record the number of files and folders that remain to be copied/synched or that need attention
                                    _nrOfFilesKept = uncopiedFilesAtA.Count() + uncopiedFilesAtB.Count();
                                    // Every conflict file counts as needing attention: modified
                                    // conflicts and, in report mode, single files.
                                    _nrOfFilesNeedingAttention = newTaskExecutionConflict.ConflictFiles.Count;


                                    // Save last updated list of files and folders at each location, unless this is for simulation only

                                    if (!_taskReq.Simulate)
                                    {
                                        // Save last updated list of files at Location A

                                        Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> locAFiles = new Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties>();


                                        // A's new listing starts with files copied to A.
                                        // Dictionary.Add throws on a repeated key, so these groups
                                        // must not share keys.
                                        foreach (var file in filesAllowedToCopyAtB)
                                            locAFiles.Add(file.Key, file.Value);

                                        foreach (var file in newestFilesFromConflictFiles)
                                            locAFiles.Add(file.Key, file.Value);

                                        foreach (var file in _filesRestoredAtA)
                                            locAFiles.Add(file.Key, file.Value);

                                        // Then come A's current files not already added, minus
                                        // those deleted at A during this run.
                                        foreach (var file in _filesAtSource.Where(f => (!locAFiles.ContainsKey(f.Key)) && (!filesAllowedToDeleteAtA.Contains(f.Key))))
                                            locAFiles.Add(file.Key, file.Value);


                                        // The cache name joins the local folder, the task ID and a
                                        // fixed suffix. For ID 7 the file is "7-locA-files.cache",
                                        // which the next run reads as A's previous listing.
                                        CacheFileHelper.CreateFilesCacheFile(locAFiles, _localFolderPath + "\\" + _taskReq.Task.ID + "-locA-files.cache");


                                        // Save last updated list of files at Location B

                                        Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> locBFiles = new Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties>();


                                        // B's new listing starts with files copied from A to B,
                                        // again using Add, which throws on a repeated key.
                                        foreach (var file in filesAllowedToCopyAtA)
                                            locBFiles.Add(file.Key, file.Value);

                                        foreach (var file in newestFilesFromConflictFiles)
                                            locBFiles.Add(file.Key, file.Value);

                                        foreach (var file in _filesRestoredAtB)
                                            locBFiles.Add(file.Key, file.Value);

                                        // Then come B's current files not already listed, minus
                                        // those deleted at B.
                                        foreach (var file in _filesAtDestination.Where(f => (!locBFiles.ContainsKey(f.Key)) && (!filesAllowedToDeleteAtB.Contains(f.Key))))
                                            locBFiles.Add(file.Key, file.Value);


                                        CacheFileHelper.CreateFilesCacheFile(locBFiles, _localFolderPath + "\\" + _taskReq.Task.ID + "-locB-files.cache");

                                        {
                                            // A's folder listing is built in the same order:
                                            // folders synced to A, both-modified folders, then
                                            // folders restored at A.
                                            Dictionary<String, Win32FilesAndFoldersCollector.FolderBackupProperties> locAFolders = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();

                                            // Add folders that were 'kept' or that resulted from conflicting situations that had to be similarized, together with whether they must be deleted or not.
                                            foreach (var folder in foldersToCopyAtB)
                                                locAFolders.Add(folder.Key, folder.Value);

                                            foreach (var folder in newestFoldersFromConflictFolders)
                                                locAFolders.Add(folder.Key, folder.Value);

                                            foreach (var folder in _foldersRestoredAtA)
                                                locAFolders.Add(folder.Key, folder.Value);


                                            if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndReport)
                                            {
                                                foreach (var singleFolder in singleFoldersAtA)
                                                {
                                                    // In report mode, single-sided folders keep their
                                                    // previous entry, marked IsSingle, so the next run
                                                    // still knows they exist at one location only.
                                                    var foldersKept = _prevFoldersAtLocA.FirstOrDefault(k => k.Key == singleFolder);
                                                    // FirstOrDefault on a dictionary returns a pair with
                                                    // a null key when nothing matches. The null test
                                                    // skips a folder that has no previous entry.
                                                    if (foldersKept.Key != null)
                                                    {
                                                        // The previous entry is changed in place. Because
                                                        // Value is assigned a member directly,
                                                        // FolderBackupProperties is a class, so the object
                                                        // shared with _prevFoldersAtLocA gets IsSingle set
                                                        // too.
                                                        foldersKept.Value.IsSingle = true;
                                                        locAFolders.Add(foldersKept.Key, foldersKept.Value);
                                                    }
                                                }
                                            }

                                            // Add to the folders 'kept' that have no conflicts and are allowed to remain after this execution cycle
                                            foreach (var folder in _foldersAtSource)
                                            {
                                                // Current folders are kept unless they were just
                                                // deleted at A. A null list means no folder deletion
                                                // ran, so every current folder passes.
                                                if ((foldersAllowedToDeleteAtA == null) || (!foldersAllowedToDeleteAtA.Any(f => (f == folder.Key))))
                                                {
                                                    if (!locAFolders.Any(k => (k.Key == folder.Key)))
                                                        locAFolders.Add(folder.Key, folder.Value);
                                                }
                                            }

                                            // Written beside the file cache. The next run compares
                                            // A's folders with this listing.
                                            CacheFileHelper.CreateFoldersCacheFile(locAFolders, _localFolderPath + "\\" + _taskReq.Task.ID + "-locA-dirs.cache");
                                        }


                                        // Save last updated list of folders at Location B
                                        {
                                            // B's folder listing mirrors A's: folders synced to B,
                                            // both-modified folders, folders restored at B,
                                            // report-mode single folders, then the remaining
                                            // current folders.
                                            Dictionary<String, Win32FilesAndFoldersCollector.FolderBackupProperties> locBFolders = new Dictionary<String, Win32FilesAndFoldersCollector.FolderBackupProperties>();

                                            // Add folders that were 'kept' or that resulted from conflicting situations that had to be similarized, together with whether they must be deleted or not.
                                            foreach (var folder in foldersToCopyAtA)
                                                locBFolders.Add(folder.Key, folder.Value);

                                            foreach (var folder in newestFoldersFromConflictFolders)
                                                locBFolders.Add(folder.Key, folder.Value);

                                            foreach (var folder in _foldersRestoredAtB)
                                                locBFolders.Add(folder.Key, folder.Value);


                                            if (lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndReport)
                                            {
                                                foreach (var singleFolder in singleFoldersAtB)
                                                {
                                                    // Looks up B's previous entry for the one-sided
                                                    // folder. The null key check below skips a folder
                                                    // that has no previous entry.
                                                    var foldersKept = _prevFoldersAtLocB.FirstOrDefault(k => k.Key == singleFolder);
                                                    if (foldersKept.Key != null)
                                                    {
                                                        foldersKept.Value.IsSingle = true;
                                                        locBFolders.Add(foldersKept.Key, foldersKept.Value);
                                                    }
                                                }
                                            }

                                            // Add to the folders 'kept' that have no conflicts and are allowed to remain after this execution cycle
                                            foreach (var folder in _foldersAtDestination)
                                            {
                                                // Current B folders just deleted at B are left out;
                                                // all are kept when no folder deletion ran.
                                                if ((foldersAllowedToDeleteAtB == null) || (!foldersAllowedToDeleteAtB.Any(f => (f == folder.Key))))
                                                {
                                                    if (!locBFolders.Any(k => (k.Key == folder.Key)))
                                                        locBFolders.Add(folder.Key, folder.Value);
                                                }
                                            }

                                            // Written under B's folder cache name, which the next
                                            // run reads as B's previous folder listing.
                                            CacheFileHelper.CreateFoldersCacheFile(locBFolders, _localFolderPath + "\\" + _taskReq.Task.ID + "-locB-dirs.cache");
                                        }
                                    }


                                    // Save additional files and folders to show on user dialogue

                                    Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> filesCopiedToB = new Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties>();
                                    // The result lists are built even in simulation mode. Files
                                    // copied to B are A's changes plus the conflict versions
                                    // marked MustBeCopied.
                                    foreach (var file in filesAllowedToCopyAtA)
                                        filesCopiedToB.Add(file.Key, file.Value);

                                    foreach (var file in newestFilesFromConflictFiles.Where(f => (f.Value.MustBeCopied)))
                                        filesCopiedToB.Add(file.Key, file.Value);

                                    Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties> filesCopiedToA = new Dictionary<String, Win32FilesAndFoldersCollector.FileBackupProperties>();
                                    foreach (var file in filesAllowedToCopyAtB)
                                        filesCopiedToA.Add(file.Key, file.Value);

                                    // Files copied to A are B's changes plus the conflict versions
                                    // not marked MustBeCopied.
                                    foreach (var file in newestFilesFromConflictFiles.Where(f => (!f.Value.MustBeCopied)))
                                        filesCopiedToA.Add(file.Key, file.Value);

                                    List<String> keptFilesAtA = new List<String>();
                                    foreach (var file in uncopiedFilesAtA)
                                    {
                                        // Kept files do not include those held back because their
                                        // folder was deleted at the other side, since those are
                                        // passed to the result files separately.
                                        if (!filesNotToCopyBecauseFolderDeletedAtB.Any(k => k.Key == file.Key))
                                            keptFilesAtA.Add(file.Key);
                                    }

                                    List<String> keptFilesAtB = new List<String>();
                                    foreach (var file in uncopiedFilesAtB)
                                    {
                                        if (!filesNotToCopyBecauseFolderDeletedAtA.Any(k => k.Key == file.Key))
                                            keptFilesAtB.Add(file.Key);
                                    }

                                    // Renamed conflict files are passed only in rename mode, and
                                    // one-sided folders only in restore mode; otherwise null is
                                    // passed. Modified conflicts are taken from this run's
                                    // conflict set.
                                    CreateResultFiles(_taskReq.Task, filesCopiedToB, filesCopiedToA, foldersToCopyAtA, foldersToCopyAtB, filesAllowedToDeleteAtA, foldersAllowedToDeleteAtA, filesAllowedToDeleteAtB, foldersAllowedToDeleteAtB, filesNotToCopyBecauseFolderDeletedAtB, filesNotToCopyBecauseFolderDeletedAtA, keptFilesAtA, keptFilesAtB, lastModFilesActionSelected == FileCopyMode.CopyNewerWithRenameOlder ? newestFilesFromConflictFiles : null, newTaskExecutionConflict.ConflictFiles.Where(conflict => conflict.IsModified), lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndRestore ? singleFoldersAtA : null, lastDelFilesAndFoldersActionSelected == FileFolderDeleteMode.KeepWhenModifiedAndRestore ? singleFoldersAtB : null);

                                    // The conflict set is saved only when it holds files.
                                    // Folder-only conflicts from report mode are not written on
                                    // their own.
                                    if (newTaskExecutionConflict.ConflictFiles.Count != 0)
                                        newTaskExecutionConflict.Save();

                                    // A clean run with no failed files, no delete error and no
                                    // folder sync error is a Success. Any error gives
                                    // PartialBackupWithErrors.
                                    var taskStatus = (_nrOfFilesFailed == 0) && (!_mirrorDeleteError) && (!_syncFoldersError) ? TaskBackupStatus.Success : TaskBackupStatus.PartialBackupWithErrors;
                                    // Reached only when no earlier phase set result, so this is
                                    // the single place a run ends as Success.
                                    result = new SyncFolder.Model.TaskBackupResult(_taskReq.Task.ID)
                                    {
                                        Status = taskStatus
                                    };
                                }
                            }
                        }
                    }
                }
            }


            // Returns the first status set by a phase. When CollectItemsAtLocA or
            // CollectItemsAtLocB fails, that is the value they returned.
            return result;
        }
    }
}
