/*
 * Walks a directory tree and fills two dictionaries, one for files and one for folders, each keyed
 * by the path relative to the scanned root. While walking it applies file patterns, folder names
 * and attribute filters, and records unreadable, excluded and invalid items in the caller's lists.
 * The source and destination entry points set the static counter, callback and timer, which report
 * the running file count about once a second, then call the recursive walker. The destination
 * entry point can load its dictionaries from cache files instead of scanning. The remaining
 * methods compare two scanned sides, and their equality comparers also set MustBeRenamed,
 * MustBeCopied or MustBeSynced on the entries they compare.
 */
using SyncFolder.Model;
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Timers;
using System.Threading;
using System.Security;

namespace SyncFolder.Win32Task.Services
{
    /// <summary>
    /// Holds only static members, so the error text, file counter, callback and timer are shared by
    /// every call in the process.
    /// </summary>
    public class Win32FilesAndFoldersCollector
    {
        public class FolderBackupProperties
        {
            public DateTime CreatedDateTimeUtc { get; set; }
            public DateTime ModifiedDateTimeUtc { get; set; }
            /// <summary>
            /// Not set by the walker; while false, the MustBeCopied getter below returns true.
            /// </summary>
            public bool IsSingle { get; set; } = false;
            public bool SyncFailed { get; set; } = false;
            /// <summary>
            /// Set by the child walk when GetFiles or GetDirectories returns any entry, before
            /// filters run, so a folder whose only items are filtered out still reads true.
            /// </summary>
            public bool HasChildren { get; set; } = false;
            /// <summary>
            /// Set when this folder or any subfolder that was walked holds at least one file
            /// returned by GetFiles; the recursive call propagates it upward one level at a time.
            /// </summary>
            public bool HasFiles { get; set; } = false;
            public bool MustBeRenamed { get; set; }
            /// <summary>
            /// Set by FoldersDictionaryComparer when the two sides' modified times differ by more
            /// than 2 seconds.
            /// </summary>
            public bool MustBeSynced { get; set; }
            /// <summary>
            /// Holds only the final name component of the counterpart entry, not its relative path.
            /// </summary>
            public string OldName { get; set; }
            /// <summary>
            /// True for entries collected by the source scan and false for the destination scan.
            /// </summary>
            public bool IsLocA { get; set; }
            public bool RenamedByOtherLocation { get; set; }
            public bool IsOlderThanFolderInOtherLoc { get; set; }
            /// <summary>
            /// A folder that exists at one location only (IsSingle) is not copied to the other,
            /// unless set otherwise (a conflict winner: true for A's version, false for B's).
            /// </summary>
            public bool MustBeCopied { get { return _mustBeCopied ?? !IsSingle; } set { _mustBeCopied = value; } }
            /// <summary>
            /// Once MustBeCopied is assigned, the assigned value replaces the IsSingle-based
            /// default from then on.
            /// </summary>
            private bool? _mustBeCopied;
            public string PathName { get; set; }
        }

        public class FileBackupProperties
        {
            public enum FileCopyDirection
            {
                /// <summary>
                /// The explicit 0 makes this member the default value of the enum.
                /// </summary>
                FileAtA_CopyToB = 0,
                FileAtA_ReplaceByB,
                FileAtB_CopyToA,
                FileAtB_ReplaceByA
            }

            public enum CopyStatus
            {
                /// <summary>
                /// Being 0, this is the Status of every FileBackupProperties that has not been
                /// given another value.
                /// </summary>
                NotCopied = 0,
                Success,
                CopyRenameFailed
            }

            public DateTime ModifiedDateTimeUtc { get; set; }
            public DateTime CreatedDateTimeUtc { get; set; }
            public bool IsReadOnly { get; set; }
            public long Length { get; set; }
            public CopyStatus Status { get; set; }
            /// <summary>
            /// Set on the left entry by CollectModifiedAndExistInLeftAndRightFilesAndFolders, and
            /// on the compared entry by BothFilesAreIdentical, when the two keys differ only in
            /// case.
            /// </summary>
            public bool MustBeRenamed { get; set; }
            public bool MustBeCopied { get; set; }
            /// <summary>
            /// Set together with MustBeCopied when the modified times differ by more than the
            /// 2-second tolerance.
            /// </summary>
            public bool ModifiedIsDifferent { get; set; }
            /// <summary>
            /// Holds the counterpart's file name only, as returned by Path.GetFileName.
            /// </summary>
            public string OldName { get; set; }
            public bool IsLocA { get; set; }
            public bool IsOlderThanFileInOtherLoc { get; set; }
        }

        /// <summary>
        /// Cleared at the start of each public collect call and built up by AddToLastErrorMessage.
        /// Access-denied and unavailable folders go to unauthorizedFolders instead of this text.
        /// </summary>
        public static string LastErrorMessage { get; private set; }

        // Helper methods

        private static void AddToLastErrorMessage(string msg)
        {
            // Each message gets a leading space, and every message after the first is preceded by
            // a newline. For two messages M1 and M2 the result is " M1\n M2".
            if (LastErrorMessage == null) { LastErrorMessage = ""; }
            if (LastErrorMessage.Length != 0)
            {
                LastErrorMessage += "\n";
            }
            LastErrorMessage += " " + msg;
        }

        /// <summary>
        /// Incremented once for each file added to filesDict. The timer thread reads it while the
        /// walk is still writing it.
        /// </summary>
        private static int sFilesCount = 0;
        private static Action<int> sProgressCallback = null;
        /// <summary>
        /// The 1000 ms interval sets how often the progress callback fires during a scan.
        /// </summary>
        private static System.Timers.Timer sProgressTimer = new(interval: 1000);

        /// <summary>
        /// Scans the source side (isLocA true) with every root-level option from the task. The
        /// inclusive file list is passed only in INCLUSIVE mode; otherwise null turns that filter
        /// off.
        /// </summary>
        public static bool CollectFilesAndFoldersFromSourceFolder(MirrorCopyOptions task,
                                          IStorageDeviceFolderInfo rootFolderInfo,
                                          Dictionary<string, FileBackupProperties> filesDict,
                                          Dictionary<string, FolderBackupProperties> foldersDict,
                                          List<string> unauthorizedFolders,
                                          List<string> excludedFolders,
                                          List<string> foldersContainingExcludedFiles,
                                          List<InvalidFileProperties> invalidFilePathNames,
                                          List<string> invalidFolderPathNames,
                                          Action<int> progressCallback,
                                          CancellationToken cancelToken,
                                          out StorageDeviceErrorCode errCode)
        {
            LastErrorMessage = "";
            Win32FilesAndFoldersCollector.sFilesCount = 0;
            Win32FilesAndFoldersCollector.sProgressCallback = progressCallback;
            // The handler is attached on entry and detached before returning, so repeated calls do
            // not stack handlers on the shared timer.
            Win32FilesAndFoldersCollector.sProgressTimer.Elapsed += SProgressTimer_Elapsed;
            Win32FilesAndFoldersCollector.sProgressTimer.Start();
            var rootPath = rootFolderInfo.PathName;
            // Index where the relative part of each path starts. For "C:\Data" (length 7) it is 8,
            // so "C:\Data\sub\a.txt" becomes "sub\a.txt". For "C:\" the trailing backslash is
            // already counted, so it is 3.
            int relIdx = rootPath.EndsWith("\\") ? rootPath.Length : rootPath.Length + 1;
            var ok = CollectFilesAndFoldersFromFolder(rootFolderInfo,
                                                      relIdx,
                                                      task.IncludeAllRootFolders,
                                                      task.IncludedRootSubFolderNames,
                                                      task.ExcludeRootFiles,
                                                      task.ExcludeHiddenFolders,
                                                      task.ExcludeSystemFolders,
                                                      task.DontCopyEmptyFolders,
                                                      task.FilesFilterMode == SyncFilterModes.INCLUSIVE ? task.IncludedFileTypes : null,
                                                      task.ExcludedFileTypes,
                                                      task.ExcludedSubFolderNames,
                                                      filesDict,
                                                      foldersDict,
                                                      unauthorizedFolders,
                                                      excludedFolders,
                                                      foldersContainingExcludedFiles,
                                                      invalidFilePathNames,
                                                      invalidFolderPathNames,
                                                      cancelToken,
                                                      out errCode,
                                                      true,
                                                      null,
                                                      true);

            // Detaching and stopping take place after the walk returns, whether it succeeded or
            // failed.
            Win32FilesAndFoldersCollector.sProgressTimer.Elapsed -= SProgressTimer_Elapsed;
            Win32FilesAndFoldersCollector.sProgressTimer.Stop();
            return ok;
        }

        /// <summary>
        /// Collects the destination side with isLocA false. When rescanFolder is false and the
        /// cache files load, it returns true without scanning and without starting the progress
        /// timer.
        /// </summary>
        public static bool CollectFilesAndFoldersFromDestinationFolder(MirrorCopyOptions task,
                                               IStorageDeviceFolderInfo folderInfo,
                                               string cacheFilePrefixPath,
                                               Dictionary<string, FileBackupProperties> filesDict,
                                               Dictionary<string, FolderBackupProperties> foldersDict,
                                               List<string> unauthorizedFolders,
                                               bool rescanFolder,
                                               List<string> excludedFolders,
                                               List<string> foldersContainingExcludedFiles,
                                               List<InvalidFileProperties> invalidFilePathNames,
                                               List<string> invalidFolderPathNames,
                                               Action<int> progressCallback,
                                               CancellationToken cancelToken,
                                               out StorageDeviceErrorCode errCode,
                                               out bool cacheError)
        {
            LastErrorMessage = "";
            errCode = StorageDeviceErrorCode.None;
            cacheError = false;
            // When the cache load fails, the method falls through to a full scan. Whatever the
            // loader wrote to cacheError is kept.
            if (!rescanFolder &&
                CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(cacheFilePrefixPath,
                                                      filesDict,
                                                      foldersDict,
                                                      false,
                                                      out cacheError))
                return true;

            Win32FilesAndFoldersCollector.sFilesCount = 0;
            Win32FilesAndFoldersCollector.sProgressCallback = progressCallback;
            Win32FilesAndFoldersCollector.sProgressTimer.Elapsed += SProgressTimer_Elapsed;
            Win32FilesAndFoldersCollector.sProgressTimer.Start();
            var rootPath = folderInfo.PathName;
            int relIdx = rootPath.EndsWith("\\") ? rootPath.Length : rootPath.Length + 1;
            // No root-folder selection, root-file exclusion, hidden or system filtering is applied
            // here. When DeleteExcludedItems is set, both file filter lists are null, and when
            // DeleteUnselectedFolders is set the folder exclusions are null, so the items those
            // options concern still appear in the destination dictionaries.
            var ok = CollectFilesAndFoldersFromFolder(folderInfo,
                                                      relIdx,
                                                      true,
                                                      null,
                                                      false,
                                                      false,
                                                      false,
                                                      false,
                                                      task.FilesFilterMode == SyncFilterModes.INCLUSIVE && !task.DeleteExcludedItems ? task.IncludedFileTypes : null,
                                                      task.DeleteExcludedItems ? null : task.ExcludedFileTypes,
                                                      task.DeleteUnselectedFolders ? null : task.ExcludedSubFolderNames,
                                                      filesDict,
                                                      foldersDict,
                                                      unauthorizedFolders,
                                                      excludedFolders,
                                                      foldersContainingExcludedFiles,
                                                      invalidFilePathNames,
                                                      invalidFolderPathNames,
                                                      cancelToken,
                                                      out errCode,
                                                      false,
                                                      null,
                                                      true);

            Win32FilesAndFoldersCollector.sProgressTimer.Elapsed -= SProgressTimer_Elapsed;
            Win32FilesAndFoldersCollector.sProgressTimer.Stop();
            return ok;
        }

        /// <summary>
        /// Runs on the timer's thread and passes the current file count to the callback, if one is
        /// set.
        /// </summary>
        private static void SProgressTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            sProgressCallback?.Invoke(sFilesCount);
        }

        /// <summary>
        /// Recursive walker for one folder: it adds its files, then each accepted subfolder
        /// followed by that subfolder's contents. It returns true when the final errCode is None or
        /// one of the three access-type codes, so such folders are skipped without stopping the
        /// scan.
        /// </summary>
        public static bool CollectFilesAndFoldersFromFolder(IStorageDeviceFolderInfo folderInfo,
                                                            int relativePathIdx,
                                                            bool includeAllRootFolders,
                                                            IList<string> tobeIncludedTopDirNames,
                                                            bool excludeRootFiles,
                                                            bool excludeHiddenFilesAndFolders,
                                                            bool excludeSystemFilesAndFolders,
                                                            bool excludeEmptyFolders,
                                                            IList<string> includedFilePatterns,
                                                            IList<string> excludedFilePatterns,
                                                            IList<string> tobeExcludedDirNames,
                                                            Dictionary<string, FileBackupProperties> filesDict,
                                                            Dictionary<string, FolderBackupProperties> foldersDict,
                                                            List<string> unauthorizedFolders,
                                                            List<string> excludedFolders,
                                                            List<string> foldersContainingExcludedFiles,
                                                            List<InvalidFileProperties> invalidFilePathNames,
                                                            List<string> invalidFolderPathNames,
                                                            CancellationToken cancelToken,
                                                            out StorageDeviceErrorCode errCode,
                                                            bool isLocA,
                                                            FolderBackupProperties parentFolderBackupProperties = null,
                                                            bool resetLastErrorMessage = true)
        {
            errCode = StorageDeviceErrorCode.None;
            if (resetLastErrorMessage)
                LastErrorMessage = "";

            // Records the current stage, 1 for files and 2 for subfolders, so the catch block can
            // report where the exception happened.
            int step = 1;
            try
            {

                // Lists only this folder's own files; deeper levels are reached through the
                // recursion below.
                var files = folderInfo.GetFiles("*",
                                                SearchOption.TopDirectoryOnly,
                                                invalidFilePathNames,
                                                out errCode);

                if (files != null && errCode == StorageDeviceErrorCode.None)
                {
                    // The parent entry is flagged from the raw listing, before any hidden, system
                    // or pattern filter is applied.
                    if (parentFolderBackupProperties != null && files.Count() > 0)
                    {
                        parentFolderBackupProperties.HasChildren = true;
                        parentFolderBackupProperties.HasFiles = true;
                    }
                    // Only the top-level call can pass true here, because the recursive call
                    // passes false, so only files sitting directly in the root are skipped.
                    if (!excludeRootFiles)
                    {
                        // Makes sure a folder is added to foldersContainingExcludedFiles at most
                        // once per call, however many of its files are excluded.
                        bool containsExcludedFile = false;
                        foreach (var fileInfo in files)
                        {
                            // Example: with index 8 and path "C:\Data\sub\a.txt", the key is
                            // "sub\a.txt".
                            string relativeFilePath = fileInfo.PathName.Substring(relativePathIdx);

                            // Cancellation only ends the loop and leaves errCode unchanged, so the
                            // call still returns true; callers have to learn of the cancellation
                            // from the token.
                            if (cancelToken.IsCancellationRequested) break;

                            if ((excludeHiddenFilesAndFolders && fileInfo.Hidden) ||
                                (excludeSystemFilesAndFolders && fileInfo.System))
                            {
                                continue;
                            }

                            // A pattern that starts with "." is matched against the extension. A
                            // pattern containing a backslash is matched against the relative path
                            // with a leading backslash, so "sub\a.txt" is compared as
                            // "\sub\a.txt". Any other pattern is matched against the bare file
                            // name.
                            if (excludedFilePatterns != null && excludedFilePatterns.Count > 0
                                && excludedFilePatterns.Any(p => p.StartsWith(".") ?
                                                                 fileInfo.Extension.Like(p, true) :
                                                                 p.Contains("\\") ?
                                                                 relativeFilePath.Insert(0,"\\").Like(p, true) :
                                                                 fileInfo.Name.Like(p, true)))
                            {
                                if (!containsExcludedFile)
                                {
                                    // Stores the folder part of the relative key, for example
                                    // "sub" for "sub\a.tmp".
                                    foldersContainingExcludedFiles.Add(Path.GetDirectoryName(relativeFilePath));
                                    containsExcludedFile = true;
                                }
                                continue;
                            }
                            // A null list disables this filter. A non-null empty list makes Any
                            // false for every file, so every file is skipped.
                            if (includedFilePatterns != null && !includedFilePatterns.Any(p => p.StartsWith(".") ?
                                                                 fileInfo.Extension.Like(p, true) :
                                                                 p.Contains("\\") ?
                                                                 relativeFilePath.Insert(0, "\\").Like(p, true) :
                                                                 fileInfo.Name.Like(p, true)))
                            {
                                continue;
                            }
                            // The Windows paging, swap and hibernation files are never collected,
                            // whatever the other options say.
                            if (fileInfo.System)
                            {
                                string fname = fileInfo.Name.ToLower();
                                if (fname == "pagefile.sys" || fname == "swapfile.sys" || fname == "hiberfil.sys")
                                    continue;
                            }
                            var fileLength = fileInfo.Length.Length;
                            var modifiedUtcTime = fileInfo.LastWriteTimeUtc;
                            try
                            {
                                // Dictionary.Add throws when the key is already present, and the
                                // catch below records that file as a DuplicateFile instead of
                                // aborting the walk.
                                filesDict.Add(relativeFilePath,
                                              new FileBackupProperties
                                              {
                                                  ModifiedDateTimeUtc = modifiedUtcTime,
                                                  CreatedDateTimeUtc = fileInfo.CreationTimeUtc,
                                                  Length = fileLength,
                                                  IsLocA = isLocA,
                                                  IsReadOnly = fileInfo.IsReadOnly
                                              });
                                Win32FilesAndFoldersCollector.sFilesCount++;
                            }
                            catch (Exception ex)
                            {
                                // Logs the failure with the side's letter and records the full
                                // path. The loop then moves on to the next file.
                                var loc = isLocA ? "A" : "B";
                                ConditionalFileLogger.Log($"Can't add file {relativeFilePath} to filesDict {loc}, error: {ex.Message}");
                                invalidFilePathNames.Add(new InvalidFileProperties
                                {
                                    FilePathName=fileInfo.PathName,
                                    Error= InvalidFileProperties.InvalidFileError.DuplicateFile
                                });
                            }
                        }
                    }
                    step = 2;
                    // Runs even when root files were skipped, and it replaces the errCode from
                    // GetFiles with its own.
                    var dirInfos = folderInfo.GetDirectories("*",
                                                             SearchOption.TopDirectoryOnly,
                                                             invalidFolderPathNames,
                                                             out errCode);
                    if (dirInfos != null && errCode == StorageDeviceErrorCode.None)
                    {
                        if (parentFolderBackupProperties != null && dirInfos.Count() > 0)
                        {
                            parentFolderBackupProperties.HasChildren = true;
                        }
                        foreach (var dirInfo in dirInfos)
                        {
                            string relativeDirPath = dirInfo.PathName.Substring(relativePathIdx);

                            if (cancelToken.IsCancellationRequested) break;

                            string dirName = dirInfo.Name;
                            // The selection of top-level folders applies only while
                            // includeAllRootFolders is false. The name must match exactly and
                            // case-sensitively. Because the recursive call passes true and null,
                            // this check affects the root level only.
                            if (!includeAllRootFolders &&
                                tobeIncludedTopDirNames != null &&
                                !tobeIncludedTopDirNames.Any(n => n.Equals(dirName)))
                            {
                                if (excludedFolders!=null)
                                    excludedFolders.Add(dirName);
                                continue;
                            }
                            // Folder exclusions apply at every depth. Names containing a backslash
                            // are matched against "\" plus the relative path, and other names
                            // against the folder name alone.
                            if (tobeExcludedDirNames != null &&
                                tobeExcludedDirNames.Count > 0 &&
                                tobeExcludedDirNames.Any(n => n.Contains("\\") ?
                                                              relativeDirPath.Insert(0, "\\").Like(n, true) :
                                                              dirName.Like(n, true)))
                            {
                                if (excludedFolders != null)
                                    excludedFolders.Add(dirName);
                                continue;
                            }
                            // Folders skipped here are not added to excludedFolders. Reparse
                            // points are skipped whatever the options, so junctions and symbolic
                            // links are never entered.
                            if ((excludeHiddenFilesAndFolders && dirInfo.Hidden) ||
                                (excludeSystemFilesAndFolders && dirInfo.System) ||
                                (dirInfo.ReparsePoint))
                            {
                                continue;
                            }
                            string lowerDirName = dirInfo.Name.ToLower();
                            // These Windows system and temporary folder names are skipped at any
                            // depth. The comparison uses the lowercased name.
                            if (lowerDirName == "system volume information" ||
                                lowerDirName == "$recycle.bin" ||
                                lowerDirName == "$windows.~bt" ||
                                lowerDirName == "$windows.~ws" ||
                                lowerDirName == "onedrivetemp")
                                continue;
                            // This second list is checked only for folders that report
                            // IsRootFolder.
                            if (dirInfo.IsRootFolder)
                            {
                                if (lowerDirName == "config.msi" ||
                                    lowerDirName == "documents and settings" ||
                                    lowerDirName == "program files" ||
                                    lowerDirName == "program files (x86)" ||
                                    lowerDirName == "programdata" ||
                                    lowerDirName == "recovery")
                                    continue;
                            }
                            var folderBackupProperties = new FolderBackupProperties
                            {
                                ModifiedDateTimeUtc = dirInfo.LastWriteTimeUtc,
                                CreatedDateTimeUtc = dirInfo.CreationTimeUtc,
                                IsLocA = isLocA,
                            };
                            try
                            {
                                // The folder is added before its contents, so its entry comes
                                // before its children. The same object is handed to the recursion,
                                // which sets HasChildren and HasFiles on it.
                                foldersDict.Add(relativeDirPath,
                                                folderBackupProperties);

                                // Root-only options are reset for deeper levels: all folders are
                                // included, there is no top-level name list, and files are not
                                // excluded. The accumulated error text is kept. The child's
                                // errCode overwrites this level's errCode.
                                var ok = CollectFilesAndFoldersFromFolder(dirInfo,
                                                                          relativePathIdx,
                                                                          true,
                                                                          null,
                                                                          false,
                                                                          excludeHiddenFilesAndFolders,
                                                                          excludeSystemFilesAndFolders,
                                                                          excludeEmptyFolders,
                                                                          includedFilePatterns,
                                                                          excludedFilePatterns,
                                                                          tobeExcludedDirNames,
                                                                          filesDict,
                                                                          foldersDict,
                                                                          unauthorizedFolders,
                                                                          excludedFolders,
                                                                          foldersContainingExcludedFiles,
                                                                          invalidFilePathNames,
                                                                          invalidFolderPathNames,
                                                                          cancelToken,
                                                                          out errCode,
                                                                          isLocA,
                                                                          folderBackupProperties,
                                                                          false);
                                // Passes a descendant's HasFiles up one more level, so the flag
                                // reaches every ancestor.
                                if (parentFolderBackupProperties != null && folderBackupProperties.HasFiles)
                                {
                                    parentFolderBackupProperties.HasFiles = true;
                                }
                                // A child that ended with a non-access error, such as
                                // UnhandledException, stops this loop. Its errCode then makes this
                                // call return false too, and each parent level breaks in the same
                                // way.
                                if (!ok) break;
                            }
                            catch (Exception ex)
                            {
                                // Also reached by any other exception thrown in this try block.
                                // The folder is recorded as invalid and the loop continues with
                                // its siblings.
                                var loc = isLocA ? "A" : "B";
                                ConditionalFileLogger.Log($"Can't add folder {relativeDirPath} to foldersDict {loc}, error: {ex.Message}");
                                invalidFolderPathNames.Add(dirInfo.PathName);
                            }
                        }
                    }
                    else
                    {
                        // Access-type failures only list the folder as unreadable, and the method
                        // still returns true. Any other code adds to LastErrorMessage and makes
                        // the method return false.
                        if (errCode == StorageDeviceErrorCode.AccessDenied ||
                            errCode == StorageDeviceErrorCode.ItemUnavailable ||
                            errCode == StorageDeviceErrorCode.FolderContainsInvalidItems)
                        {
                            unauthorizedFolders.Add(folderInfo.PathName);
                        }
                        else
                        {
                            AddToLastErrorMessage($"Error in GetDirectories for {folderInfo.PathName} - {folderInfo.ErrorMessage}");
                        }
                    }
                }
                else
                {
                    // Same handling as for GetDirectories. In this case no subfolder of this
                    // folder is visited.
                    if (errCode == StorageDeviceErrorCode.AccessDenied || 
                        errCode == StorageDeviceErrorCode.ItemUnavailable ||
                        errCode == StorageDeviceErrorCode.FolderContainsInvalidItems)
                    {
                        unauthorizedFolders.Add(folderInfo.PathName);
                    }
                    else
                    {
                        AddToLastErrorMessage($"Error in GetFiles for {folderInfo.PathName} - {folderInfo.ErrorMessage}");
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the first line of the exception message is kept, trimmed, so each entry in
                // LastErrorMessage stays on a single line.
                var lines = ex.Message.Split('\n');
                AddToLastErrorMessage($"Exception in CollectFilesAndFoldersFromFolder for {folderInfo.PathName} - step {step} - {lines[0].TrimEnd()}");
                errCode = StorageDeviceErrorCode.UnhandledException;
            }

            // The three access-type codes count as success, so an unreadable folder does not abort
            // the caller's scan.
            return errCode == StorageDeviceErrorCode.None ||
                   errCode == StorageDeviceErrorCode.AccessDenied ||
                   errCode == StorageDeviceErrorCode.ItemUnavailable ||
                   errCode == StorageDeviceErrorCode.FolderContainsInvalidItems;
        }

        /// <summary>
        /// Copies into filesDict and foldersDict every source entry that has no matching entry in
        /// the match dictionaries, or whose match is judged different. Matching is on the
        /// lowercased key, and the comparers set rename and copy flags as a side effect.
        /// </summary>
        public static void CollectNewAndModifiedFilesAndFolders(Dictionary<string, FileBackupProperties> sourceFilesDict,
                                                                Dictionary<string, FileBackupProperties> matchFilesDict,
                                                                Dictionary<string, FolderBackupProperties> sourceFoldersDict,
                                                                Dictionary<string, FolderBackupProperties> matchFoldersDict,
                                                                Dictionary<string, FileBackupProperties> filesDict,
                                                                Dictionary<string, FolderBackupProperties> foldersDict,
                                                                bool ignoreFileModifiedDateTime,
                                                                bool ignoreFolderModifiedDateTime,
                                                                bool ignoreIfOlderOrOnlyCaseChange = false)
        {
            // Except only calls Equals for pairs with the same hash, so only keys that are equal
            // when lowercased are compared. A source entry with no counterpart is kept without the
            // comparer ever setting its flags.
            foreach (var item in sourceFilesDict.Except(matchFilesDict, new FilesDictionaryComparer(ignoreFileModifiedDateTime, ignoreIfOlderOrOnlyCaseChange)))
            {
                filesDict.Add(item.Key, item.Value);
                // Entries that the comparer did not mark for copy or rename, such as new files,
                // are marked for copy. An entry marked only for renaming keeps MustBeCopied false.
                if (!item.Value.MustBeCopied && !item.Value.MustBeRenamed)
                {
                    item.Value.MustBeCopied = true;
                }
            }
            // Folders are selected the same way. Here the comparer can set MustBeSynced or
            // MustBeRenamed on the folder entries.
            foreach (var item in sourceFoldersDict.Except(matchFoldersDict, new FoldersDictionaryComparer(ignoreFolderModifiedDateTime, ignoreIfOlderOrOnlyCaseChange)))
            {
                foldersDict.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Collects the entries whose keys exist only on the left side. The key comparers decide on
        /// a case-insensitive basis, so keys that differ only in case count as present on both
        /// sides.
        /// </summary>
        public static void CollectLeftOnlyFilesAndFolders(Dictionary<string, FileBackupProperties> leftFilesList,
                                                          Dictionary<string, FileBackupProperties> rightFilesList,
                                                          Dictionary<string, FolderBackupProperties> leftFoldersList,
                                                          Dictionary<string, FolderBackupProperties> rightFoldersList,
                                                          Dictionary<string, FileBackupProperties> filesList,
                                                          Dictionary<string, FolderBackupProperties> foldersDict)
        {
            // The hash is taken from the full lowercased key and Equals compares the final name
            // component, so in effect two entries match when their full keys are equal ignoring
            // case.
            foreach (var item in leftFilesList.Except(rightFilesList, new FilesListKeyComparer()))
            {
                filesList.Add(item.Key,item.Value);
            }
            foreach (var item in leftFoldersList.Except(rightFoldersList, new FoldersDictionaryKeyComparer()))
            {
                foldersDict.Add(item.Key, item.Value);
            }
        }

        /// <summary>
        /// Pairs each left entry with the right entry whose key is equal ignoring case. File pairs
        /// are kept only when BothFilesAreIdentical returns false, while every folder pair is kept.
        /// Each pair is stored as a two-element array, left first.
        /// </summary>
        public static void CollectModifiedAndExistInLeftAndRightFilesAndFolders(Dictionary<string, FileBackupProperties> leftFilesDict,
                                                                                      Dictionary<string, FileBackupProperties> rightFilesDict,
                                                                                      Dictionary<string, FolderBackupProperties> leftFoldersDict,
                                                                                      Dictionary<string, FolderBackupProperties> rightFoldersDict,
                                                                                      List<KeyValuePair<string, FileBackupProperties>[]> filesList,
                                                                                      List<KeyValuePair<string, FolderBackupProperties>[]> foldersList,
                                                                                      bool ignoreModifiedDateTime,
                                                                                      bool ignoreIfOlderOrOnlyCaseChange)
        {

            // For every left item this scans the whole right dictionary, so the cost grows with
            // the product of the two sizes.
            var sourceFiles = leftFilesDict.Where(l => rightFilesDict.Any(r => (String.Compare(l.Key, r.Key, true) == 0)));
            foreach (var leftItem in sourceFiles)
            {
                var rightItem = rightFilesDict.FirstOrDefault(r => r.Key.Equals(leftItem.Key, StringComparison.OrdinalIgnoreCase));
                // FirstOrDefault returns a default pair with a null key when nothing matches; this
                // check skips that case.
                if (!rightItem.Equals(default(KeyValuePair<string, FileBackupProperties>)) && 
                    !BothFilesAreIdentical(leftItem, rightItem, ignoreIfOlderOrOnlyCaseChange, ignoreModifiedDateTime))
                {
                    // Uses a case-sensitive comparison: "Sub\A.txt" against "sub\a.txt" sets
                    // MustBeRenamed and OldName "a.txt". The call just above may already have set
                    // the same flags on the right entry.
                    leftItem.Value.MustBeRenamed = !leftItem.Key.Equals(rightItem.Key);
                    if (leftItem.Value.MustBeRenamed)
                    {
                        leftItem.Value.OldName = Path.GetFileName(rightItem.Key);
                    }
                    filesList.Add(new KeyValuePair<string, FileBackupProperties>[] { leftItem, rightItem});
                }
            }


            // Folder pairs are found by the same ignore-case key match, with no date or rename
            // check.
            var sourceDirFolders = leftFoldersDict.Where(l => rightFoldersDict.Any(r => (String.Compare(l.Key, r.Key, true) == 0)));
            foreach (var leftItem in sourceDirFolders)
            {
                var rightItem = rightFoldersDict.FirstOrDefault(r => r.Key.Equals(leftItem.Key, StringComparison.OrdinalIgnoreCase));
                if (!rightItem.Equals(default(KeyValuePair<string, FolderBackupProperties>)))
                {
                    foldersList.Add(new KeyValuePair<string, FolderBackupProperties>[] { leftItem, rightItem });
                }
            }
        }

        /// <summary>
        /// Decides whether y can stay as it is compared with x, and writes its findings onto
        /// y.Value as MustBeRenamed, OldName, MustBeCopied and ModifiedIsDifferent. It returns
        /// false when the keys differ ignoring case, when a size or time difference is found, or
        /// when y is marked for renaming.
        /// </summary>
        public static bool BothFilesAreIdentical(KeyValuePair<string, FileBackupProperties> x,
                                          KeyValuePair<string, FileBackupProperties> y,
                                          bool ignoreIfSourceOlderOrOnlyCaseChange,
                                          bool ignoreModifiedDateTime)
        {
            if (!x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            string xName = Path.GetFileName(x.Key);
            string yName = Path.GetFileName(y.Key);
            // Only the final name component is compared case-sensitively, so a case difference in
            // a parent folder name does not flag a rename here.
            if (!ignoreIfSourceOlderOrOnlyCaseChange && !yName.Equals(xName))
            {
                y.Value.MustBeRenamed = true;
                y.Value.OldName = xName;
            }
            // Positive when y is newer. Example: y written 3 seconds after x gives +3.
            var modifiedTimeDifference = new TimeSpan(y.Value.ModifiedDateTimeUtc.Ticks - x.Value.ModifiedDateTimeUtc.Ticks);
            // When ignoreIfSourceOlderOrOnlyCaseChange is true, sizes are compared only if y is
            // newer than x. A y that is older or equal in time is never flagged for its size.
            if (!ignoreIfSourceOlderOrOnlyCaseChange ||
                modifiedTimeDifference.TotalSeconds > 0)
            {
                if (x.Value.Length != y.Value.Length)
                {
                    y.Value.MustBeCopied = true;
                    return false;
                }
            }

            if (!ignoreModifiedDateTime)
            {
                if (!ignoreIfSourceOlderOrOnlyCaseChange ||
                    modifiedTimeDifference.TotalSeconds > 0)
                {
                    // Up to 2 seconds of difference in either direction is tolerated. A difference
                    // of 3 seconds flags a copy, while exactly 2 seconds does not.
                    if (Math.Abs(modifiedTimeDifference.TotalSeconds) > 2 /* seconds tolerance */)
                    {
                        y.Value.MustBeCopied = true;
                        y.Value.ModifiedIsDifferent = true;
                        return false;
                    }
                }
            }
            // Reads y's current flag, which may also hold a value set before this call, for
            // example by an earlier comparison of the same entry.
            return !y.Value.MustBeRenamed;
        }

        /// <summary>
        /// Lets Enumerable.Except use BothFilesAreIdentical with fixed options. Equals can change
        /// the entries it compares, so every run of the Except query can set flags.
        /// </summary>
        private class FilesDictionaryComparer : IEqualityComparer<KeyValuePair<string, FileBackupProperties>>
        {
            private bool _ignoreModifiedDateTime;
            private bool _ignoreIfOlderOrOnlyCaseChange;

            public FilesDictionaryComparer(bool ignoreModifiedDateTime, 
                                           bool ignoreIfOlderOrOnlyCaseChange)
            {
                _ignoreModifiedDateTime = ignoreModifiedDateTime;
                _ignoreIfOlderOrOnlyCaseChange = ignoreIfOlderOrOnlyCaseChange;
            }

            public bool Equals(KeyValuePair<string, FileBackupProperties> x,
                               KeyValuePair<string, FileBackupProperties> y)
            {
                return BothFilesAreIdentical(x,
                                             y,
                                             _ignoreIfOlderOrOnlyCaseChange,
                                             _ignoreModifiedDateTime);
            }

            /// <summary>
            /// Lowercasing the key makes keys that differ only in case fall into the same hash
            /// bucket, so Equals gets to compare them.
            /// </summary>
            public int GetHashCode(KeyValuePair<string, FileBackupProperties> x)
            {
                return x.Key.ToLower().GetHashCode();
            }
        }

        /// <summary>
        /// Compares folders the way BothFilesAreIdentical compares files, but without a size check.
        /// A time difference sets MustBeSynced instead of MustBeCopied.
        /// </summary>
        private class FoldersDictionaryComparer : IEqualityComparer<KeyValuePair<string, FolderBackupProperties>>
        {
            private bool _ignoreModifiedDateTime;
            private bool _ignoreIfOlderOrOnlyCaseChange;

            public FoldersDictionaryComparer(bool ignoreModifiedDateTime,
                                             bool ignoreIfOlderOrOnlyCaseChange)
            {
                _ignoreModifiedDateTime = ignoreModifiedDateTime;
                _ignoreIfOlderOrOnlyCaseChange = ignoreIfOlderOrOnlyCaseChange;
            }

            public bool Equals(KeyValuePair<string, FolderBackupProperties> x,
                               KeyValuePair<string, FolderBackupProperties> y)
            {
                if (!x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
                string xName = Path.GetFileName(x.Key);
                string yName = Path.GetFileName(y.Key);
                // A final name that differs only in case marks y for renaming, unless the ignore
                // option is set.
                if (!_ignoreIfOlderOrOnlyCaseChange && !yName.Equals(xName))
                {
                    y.Value.MustBeRenamed = true;
                    y.Value.OldName = xName;
                }
                if (!_ignoreModifiedDateTime)
                {
                    var modifiedTimeDifference = new TimeSpan(y.Value.ModifiedDateTimeUtc.Ticks - x.Value.ModifiedDateTimeUtc.Ticks);
                    // With the ignore option set, only a y that is newer than x by more than 2
                    // seconds counts as changed.
                    if (!_ignoreIfOlderOrOnlyCaseChange ||
                        modifiedTimeDifference.TotalSeconds > 0)
                    {
                        if (Math.Abs(modifiedTimeDifference.TotalSeconds) > 2 /* seconds tolerance */)
                        {
                            y.Value.MustBeSynced = true;
                            return false;
                        }
                    }
                }
                // As in the file comparison, an entry marked for renaming is reported as not
                // equal, so it passes through Except.
                return !y.Value.MustBeRenamed;
            }

            public int GetHashCode(KeyValuePair<string, FolderBackupProperties> x)
            {
                return x.Key.ToLower().GetHashCode();
            }
        }

        /// <summary>
        /// Key-only comparer for files: sizes, times and flags are ignored, and no entry is
        /// changed.
        /// </summary>
        private class FilesListKeyComparer : IEqualityComparer<KeyValuePair<string, FileBackupProperties>>
        {

            public bool Equals(KeyValuePair<string, FileBackupProperties> x,
                               KeyValuePair<string, FileBackupProperties> y)
            {
                // Only final names are compared here. The full-key hash keeps entries from
                // different folders that share a name from being compared at all.
                string xName = Path.GetFileName(x.Key);
                string yName = Path.GetFileName(y.Key);
                return xName.Equals(yName, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(KeyValuePair<string, FileBackupProperties> obj)
            {
                return obj.Key.ToLower().GetHashCode();
            }
        }

        /// <summary>
        /// Folder counterpart of FilesListKeyComparer: it matches on the lowercased key only and
        /// changes nothing.
        /// </summary>
        private class FoldersDictionaryKeyComparer : IEqualityComparer<KeyValuePair<string, FolderBackupProperties>>
        {

            public bool Equals(KeyValuePair<string, FolderBackupProperties> x,
                               KeyValuePair<string, FolderBackupProperties> y)
            {
                string xName = Path.GetFileName(x.Key);
                string yName = Path.GetFileName(y.Key);
                return xName.Equals(yName, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(KeyValuePair<string, FolderBackupProperties> obj)
            {
                return obj.Key.ToLower().GetHashCode();
            }
        }
    }
}
