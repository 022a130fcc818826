/*
 * Defines the event-argument types a mirror copy job publishes and the helpers it uses after and
 * during a run. CreateResultFiles writes a text report of every planned or performed action, plus
 * a companion index holding the byte offset where each report line starts. It also turns storage
 * locations into readable paths for the report. Further helpers hash file contents, match names
 * against include, exclude and folder patterns, and raise OnCopyError for cache, invalid-name and
 * access problems. The report helpers read job state shared across the partial class, such as
 * _runSimulated, _resourceManager and the storage-device fields.
 */
#region Using directives

using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

using Windows.ApplicationModel.Resources;

using SyncFolder.Model;
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;

using Google.Apis.Drive.v3;
using FluentFTP;

#endregion

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        #region Class definitions

        /// <summary>
        /// Event data carrying a job status together with the item counts computed for the run.
        /// </summary>
        public class StateEventArgs : EventArgs
        {
            public TaskBackupStatus                 Status { get; set; }
            
            /// <summary>
            /// Count of files found at the source location.
            /// </summary>
            public int                              NrOfFilesAtSource { get; set; }
            /// <summary>
            /// Count of files selected for copying in this run.
            /// </summary>
            public int                              NrOfFilesToCopy { get; set; }

            /// <summary>
            /// Counts of files and folders selected for deletion.
            /// </summary>
            public int                              NrOfFilesToDelete { get; set; }
            public int                              NrOfFoldersToDelete { get; set; }

            /// <summary>
            /// Counts of folders selected for renaming and for syncing.
            /// </summary>
            public int                              NrOfFoldersToRename { get; set; }
            public int                              NrOfFoldersToSync { get; set; }
        }

        /// <summary>
        /// Event data for scan progress, reporting how many files have been located so far.
        /// </summary>
        public class ScanProgressEventArgs : EventArgs
        {
            public int                              NrOfFilesLocated { get; set; }
        }

        /// <summary>
        /// Event data for overall job progress, as a completion percentage.
        /// </summary>
        public class ProgressEventArgs : EventArgs
        {
            public int                              PercentageCompleted { get; set; }
        }
     
        /// <summary>
        /// Event data raised when copying of a single file begins.
        /// </summary>
        public class FileCopyStartedEventArgs : EventArgs
        {
            public string                           FilePathName { get; set; }
        }

        /// <summary>
        /// Event data for progress within one file copy, pairing the file path with its completion
        /// percentage.
        /// </summary>
        public class FileCopyProgressEventArgs : EventArgs
        {
            public string                           FilePathName { get; set; }
            public int                              PercentageCompleted { get; set; }
        }

        public partial class CopyErrorEventArgs : EventArgs
        {
            /// <summary>
            /// Error kind and numeric code; FolderPath and Message, set by the report helpers
            /// below, come from the other part of this partial class.
            /// </summary>
            public ErrorTrigger                     TriggeredBy { get; set; }
            public BackupError                      Error { get; set; }
            public int                              ErrorCode { get; set; }
        }

        #endregion

        #region Private fields

        /// <summary>
        /// Hash algorithm instances created once per job; the hashing helpers take the instance as
        /// a parameter, so one object can be reused across many files.
        /// </summary>
        private SHA256                              _sha256 = SHA256.Create();
        private MD5                                 _md5 = MD5.Create();

        #endregion

        #region Create result files helper methods

        /// <summary>
        /// Writes "&lt;ID&gt;-run.txt" and "&lt;ID&gt;-run.idx" in _localFolderPath. Sections
        /// appear in a fixed order and only when non-empty: simulation header, unhandled conflicts,
        /// files not copied, renamed conflicts, kept files, restored folders, copies in each
        /// direction, deletions at each side, then folder syncs. filesProcessedA2B,
        /// foldersToSyncA2B and the two filesAllowedToDelete lists are read without null checks, so
        /// callers must pass them. The remaining parameters may be null and are then skipped.
        /// </summary>
        private void CreateResultFiles(MirrorCopyOptions task, 
                Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesProcessedA2B, 
                Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesProcessedB2A,
                IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> foldersToSyncA2B,
                IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>> foldersToSyncB2A,
                IEnumerable<string> filesAllowedToDeleteAtA, IEnumerable<string> foldersToDeleteAtA, 
                IEnumerable<string> filesAllowedToDeleteAtB, IEnumerable<string> foldersToDeleteAtB,
                IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>> filesNotCopiedBecauseRootFolderDeletedAtB = null, 
                IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>> filesNotCopiedBecauseRootFolderDeletedAtA = null, 
                IEnumerable<string> filesKeptAtA = null, 
                IEnumerable<string> filesKeptAtB = null, 
                Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> conflictFilesRenamed = null,
                IEnumerable<TaskExecutionConflict.FileConflict> conflictFilesUnhandled = null,
                IEnumerable<string> foldersRestoredAtA = null, 
                IEnumerable<string> foldersRestoredAtB = null)
        {
            // The readable paths are computed outside the try block, so an exception from path
            // formatting reaches the caller instead of being logged here.
            string friendlySourceFolderPath = FriendlyDosDevicePathNameWithIStorageDevice(_sourceStorageDeviceFolderInfo.PathName, _sourceAccountName, 
                            _sourceStorageDevice, task.SourceDriveType);
            string friendlyDestinationFolderPath = FriendlyDosDevicePathNameWithIStorageDevice(_destinationStorageDeviceFolderInfo.PathName, _destinationAccountName, 
                                        _destinationStorageDevice, task.DestinationDriveType);

            try
            {               
                // Both files are named from the task ID, so each run overwrites the previous run's
                // report for the same task.
                string fileResultPathname = _localFolderPath + "\\" + task.ID + "-run.txt";
                string filePositionPathname = _localFolderPath + "\\" + task.ID + "-run.idx";

                ConditionalFileLogger.Log("Create task results file " + fileResultPathname);

                // Leftover files from an earlier run are removed before new writers are opened.
                if (File.Exists(fileResultPathname))
                {
                    File.Delete(fileResultPathname);
                }

                if (File.Exists(filePositionPathname))
                {
                    File.Delete(filePositionPathname);
                }

                // The index writer is opened first and wraps the report writer; each index line is
                // a decimal byte offset into the report.
                using (StreamWriter indexWriter = new System.IO.StreamWriter(filePositionPathname))
                {
                    using (StreamWriter writer = new System.IO.StreamWriter(fileResultPathname))
                    {
                        // Offsets are counted as UTF-8 bytes, which matches StreamWriter's default
                        // encoding for a path constructor (UTF-8 without a byte-order mark). The
                        // +2 per line assumes WriteLine emits the two-byte CRLF newline.
                        Encoding encoding = Encoding.UTF8;

                        // header length is 0 to real aligned to start of lines
                        int currentFilePosition = 0;
                        // The first index entry, 0, is the start of the first report line. After
                        // each written line, the running offset is appended, so entry k is the
                        // start of line k. Example: a line "  a.txt" is 7 bytes, so the next entry
                        // grows by 9.
                        indexWriter.WriteLine(currentFilePosition);

                        // In simulation mode a header line opens the report and gets its own index
                        // entry like any other line.
                        if (_runSimulated)
                        {
                            string line = _resourceManager.GetString("SimulationHeader");
                            writer.WriteLine(line);
                            // Non-ASCII characters count for more than one byte here. Example: "
                            // é" is 4 UTF-8 bytes, so the offset advances by 6, not 5.
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);
                        }

                        // Shared prefixes for section headers: one for file sections and one for
                        // folder sections.
                        string resultNext = _resourceManager.GetString("ResultNextFiles");
                        string resultFolderNext = _resourceManager.GetString("ResultNextFolders");
                    
                        // Unhandled conflicts come first. The header uses the "Sim" resource
                        // variant when the run is simulated, a pattern repeated for most sections
                        // below.
                        if ((conflictFilesUnhandled != null) && (conflictFilesUnhandled.Count() != 0))
                        {
                            string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesConflictReportSim" : "ResultFilesConflictReport") + " " + _resourceManager.GetString("AsConfigured");
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (TaskExecutionConflict.FileConflict f in conflictFilesUnhandled)
                            {
                                // Entries in plain list sections are indented with two spaces,
                                // unlike the status-marked copy entries further down.
                                line = "  " + f.RelativePathName;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // Files left uncopied because their root folder was deleted at the
                        // destination. The header names the source first, then the destination.
                        if ((filesNotCopiedBecauseRootFolderDeletedAtB != null) && (filesNotCopiedBecauseRootFolderDeletedAtB.Count() != 0))
                        {
                            string line = resultNext + " " + _resourceManager.GetString("ResultFilesNotCopied1") + " " + friendlySourceFolderPath + _resourceManager.GetString(_runSimulated ? "ResultFilesNotCopied2Sim" : "ResultFilesNotCopied2") + " " + friendlyDestinationFolderPath + " " + _resourceManager.GetString("AsConfigured");
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesNotCopiedBecauseRootFolderDeletedAtB)
                            {
                                line = "  " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // Same section for the opposite direction, with the source and destination
                        // paths swapped in the header.
                        if ((filesNotCopiedBecauseRootFolderDeletedAtA != null) && (filesNotCopiedBecauseRootFolderDeletedAtA.Count() != 0))
                        {
                            string line = resultNext + " " + _resourceManager.GetString("ResultFilesNotCopied1") + " " + friendlyDestinationFolderPath + _resourceManager.GetString(_runSimulated ? "ResultFilesNotCopied2Sim" : "ResultFilesNotCopied2") + " " + friendlySourceFolderPath + " " + _resourceManager.GetString("AsConfigured");
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesNotCopiedBecauseRootFolderDeletedAtA)
                            {
                                line = "  " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // Renamed conflict files are split by IsLocA into two sections. The IsLocA
                        // entries get a header naming the destination path, and the rest a header
                        // naming the source path.
                        if (conflictFilesRenamed != null)
                        {
                            IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>> filesWithConflictsAtSource = 
                                conflictFilesRenamed.Where(x => x.Value.IsLocA == true);

                            if (filesWithConflictsAtSource.Count() != 0) 
                            {
                                string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesConflictSim" : "ResultFilesConflict") + " " + friendlyDestinationFolderPath + " " + _resourceManager.GetString("AsConfigured");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesWithConflictsAtSource)
                                {
                                    // The first column is a status marker: a space when Status is
                                    // Success and "F" otherwise, followed by a space and the
                                    // relative path. Example: a failed "docs\a.txt" becomes "F
                                    // docs\a.txt".
                                    line = (f.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success ? " " : "F") + " " + f.Key;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }

                            IEnumerable<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>> filesWithConflictsAtDestination = 
                                conflictFilesRenamed.Where(x => x.Value.IsLocA == false);

                            if (filesWithConflictsAtDestination.Count() != 0) 
                            {
                                string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesConflictSim" : "ResultFilesConflict") + " " + friendlySourceFolderPath + " " + _resourceManager.GetString("AsConfigured");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesWithConflictsAtDestination)
                                {
                                    line = (f.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success ? " " : "F") + " " + f.Key;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }
                        }

                        // Kept-file sections are written only for bidirectional sync; other sync
                        // types ignore filesKeptAtA and filesKeptAtB.
                        if (task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorBiDirectional)
                        {
                            if ((filesKeptAtA != null) && (filesKeptAtA.Count() != 0))
                            {
                                // Files kept at A: the header names the destination path first and
                                // the source path second.
                                string line = resultNext + " " + _resourceManager.GetString("ResultFilesKeep1") + " " + friendlyDestinationFolderPath + ", " + _resourceManager.GetString(_runSimulated ? "ResultFilesKeepSim" : "ResultFilesKeep2") + " " + friendlySourceFolderPath + " " + _resourceManager.GetString("AsConfigured");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in filesKeptAtA)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }

                            // Files kept at B use the same wording with the two paths swapped.
                            if ((filesKeptAtB != null) && (filesKeptAtB.Count() != 0))
                            {
                                string line = resultNext + " " + _resourceManager.GetString("ResultFilesKeep1") + " " + friendlySourceFolderPath + ", " + _resourceManager.GetString(_runSimulated ? "ResultFilesKeepSim" : "ResultFilesKeep2") + " " + friendlyDestinationFolderPath + " " + _resourceManager.GetString("AsConfigured");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in filesKeptAtB)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }
                        }

                        // Folders restored at B are listed before those restored at A. The
                        // restored-at-B header puts the source path before the "last" phrase and
                        // the destination after it.
                        if ((foldersRestoredAtB != null) && (foldersRestoredAtB.Count() != 0))
                        {
                            string line = resultFolderNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFoldersRestoredSim" : "ResultFoldersRestored") + " " +
                                                    friendlySourceFolderPath + " " + _resourceManager.GetString("ResultFoldersRestoredLast") + "  " + friendlyDestinationFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (string f in foldersRestoredAtB)
                            {
                                line = "  " + f;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        if ((foldersRestoredAtA != null) && (foldersRestoredAtA.Count() != 0))
                        {
                            string line = resultFolderNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFoldersRestoredSim" : "ResultFoldersRestored") + " " + 
                                                    friendlyDestinationFolderPath + " " + _resourceManager.GetString("ResultFoldersRestoredLast") + "  " + friendlySourceFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (string f in foldersRestoredAtA)
                            {
                                line = "  " + f;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // Files copied from source to destination. This dictionary is always
                        // dereferenced, so an empty one is required rather than null.
                        if (filesProcessedA2B.Count != 0)
                        {
                            string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesCopySim" : "ResultFilesCopy") + " " + friendlySourceFolderPath + " " +
                                            _resourceManager.GetString("ResultFilesCopyTo") + " " + friendlyDestinationFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            // When every copied entry has ModifiedIsDifferent set, an extra
                            // CheckModifiedMismatch line follows the header. The Count guard above
                            // makes this impossible for an empty set. Example: 3 of 3 flagged adds
                            // the line; 2 of 3 does not.
                            if (filesProcessedA2B.Where(f => f.Value.ModifiedIsDifferent == true).Count() == filesProcessedA2B.Count)
                            {
                                line = _resourceManager.GetString("CheckModifiedMismatch");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesProcessedA2B)
                            {
                                line = (f.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success ? " " : "F") + " " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // The reverse copy direction; unlike A2B, this dictionary may be null.
                        if ((filesProcessedB2A != null) && (filesProcessedB2A.Count != 0))
                        {
                            string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesCopySim" : "ResultFilesCopy") + " " + friendlyDestinationFolderPath + " " +
                                            _resourceManager.GetString("ResultFilesCopyTo") + " " + friendlySourceFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            if (filesProcessedB2A.Where(f => f.Value.ModifiedIsDifferent == true).Count() == filesProcessedB2A.Count)
                            {
                                line = _resourceManager.GetString("CheckModifiedMismatch");
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> f in filesProcessedB2A)
                            {
                                line = (f.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success ? " " : "F") + " " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // Deletions at the source are listed only for bidirectional and cut-paste
                        // sync.
                        if ((task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorBiDirectional) || (task.SynchronizationType == MirrorCopyOptions.SyncType.CutPaste))
                        {
                            if (filesAllowedToDeleteAtA.Count() != 0)
                            {
                                string line = resultNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFilesDeleteSim" : "ResultFilesDelete") + " " + friendlySourceFolderPath;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in filesAllowedToDeleteAtA)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }

                            if ((foldersToDeleteAtA != null) && (foldersToDeleteAtA.Count() != 0))
                            {
                                string line = resultFolderNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFoldersDeleteSim" : "ResultFoldersDelete") + " " + friendlySourceFolderPath;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in foldersToDeleteAtA)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }
                        }

                        // Deletions at the destination are listed only for one-directional and
                        // bidirectional mirror sync.
                        if ((task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorOneDirectional) || (task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorBiDirectional))
                        {
                            if (filesAllowedToDeleteAtB.Count() != 0)
                            {
                                // Here the "Sim" wording is also chosen when
                                // _requireConfirmationToDeleteItems is set, not only in simulation
                                // mode.
                                string line = resultNext + " " + _resourceManager.GetString((_runSimulated || _requireConfirmationToDeleteItems) ? "ResultFilesDeleteSim" : "ResultFilesDelete") + " " + friendlyDestinationFolderPath;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in filesAllowedToDeleteAtB)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }

                            if ((foldersToDeleteAtB != null) && (foldersToDeleteAtB.Count() != 0))
                            {
                                string line = resultFolderNext + " " + _resourceManager.GetString((_runSimulated || _requireConfirmationToDeleteItems) ? "ResultFoldersDeleteSim" : "ResultFoldersDelete") + " " + friendlyDestinationFolderPath;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);

                                foreach (string f in foldersToDeleteAtB)
                                {
                                    line = "  " + f;
                                    writer.WriteLine(line);
                                    currentFilePosition += encoding.GetByteCount(line) + 2;
                                    indexWriter.WriteLine(currentFilePosition);
                                }
                            }
                        }

                        // Folder sync/rename sections close the report; the A2B header names the
                        // destination path, and the B2A header below names the source path.
                        if (foldersToSyncA2B.Count() != 0)
                        {
                            string line = resultFolderNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFoldersSyncRenameSim" : "ResultFoldersSyncRename") + " " + friendlyDestinationFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> f in foldersToSyncA2B)
                            {
                                line = "  " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        if ((foldersToSyncB2A != null) && (foldersToSyncB2A.Count() != 0))
                        {
                            string line = resultFolderNext + " " + _resourceManager.GetString(_runSimulated ? "ResultFoldersSyncRenameSim" : "ResultFoldersSyncRename") + " " + friendlySourceFolderPath;
                            writer.WriteLine(line);
                            currentFilePosition += encoding.GetByteCount(line) + 2;
                            indexWriter.WriteLine(currentFilePosition);

                            foreach (KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> f in foldersToSyncB2A)
                            {
                                line = "  " + f.Key;
                                writer.WriteLine(line);
                                currentFilePosition += encoding.GetByteCount(line) + 2;
                                indexWriter.WriteLine(currentFilePosition);
                            }
                        }

                        // The trailing empty line gets no index entry, so the last index value is
                        // the offset where this blank line begins.
                        writer.WriteLine();
                        writer.Close();
                    }
                }
            }
            catch (Exception e)
            {
                // Any failure while writing is logged and swallowed, so the run continues and the
                // report or index may be left partly written.
                ConditionalFileLogger.Log("Exception '" + e.Message + "' when creating the task results file");
            }
        }

        private string FriendlySourcePathNameFromTask(MirrorCopyOptions task, string accountName)
        {
            switch (task.SourceDriveType)
            {
                case MirrorCopyOptions.LocationDriveType.LocalOrNetwork:
                    return task.SourcePath;
                case MirrorCopyOptions.LocationDriveType.MTPDevice:
                    return task.SourceDevice.Name + @"\" + task.SourcePath;
                case MirrorCopyOptions.LocationDriveType.OneDrive:
                    return @"OneDrive\" + task.SourcePath;
                case MirrorCopyOptions.LocationDriveType.FTPServer:
                    // A connection mode equal to Explicit gives the "ftp" scheme; every other mode
                    // gives "ftps".
                    string ftpAccess = task.SourceDevice.FTPConnectionMode == (int)FtpEncryptionMode.Explicit ? "ftp" : "ftps";
                    // Backslashes become forward slashes. Unlike the destination variant, a
                    // trailing slash is kept.
                    return ftpAccess + "://" + accountName + "@" + task.SourceDevice.Name + task.SourcePath.Replace('\\', '/');
                case MirrorCopyOptions.LocationDriveType.SFTPServer:
                    return "sftp://" + accountName + "@" + task.SourceDevice.Name + task.SourcePath.Replace('\\', '/');
                // Drive types not listed give an empty string.
                default:
                    return "";
            }
        }

        /// <summary>
        /// Destination counterpart of the method above, with the same mapping per drive type.
        /// </summary>
        private string FriendlyDestinationPathNameFromTask(MirrorCopyOptions task, string accountName)
        {
            switch (task.DestinationDriveType)
            {
                case MirrorCopyOptions.LocationDriveType.LocalOrNetwork:
                    return task.DestinationPath;
                case MirrorCopyOptions.LocationDriveType.MTPDevice:
                    return task.DestinationDevice.Name + @"\" + task.DestinationPath;
                case MirrorCopyOptions.LocationDriveType.OneDrive:
                    return @"OneDrive\" + task.DestinationPath;
                case MirrorCopyOptions.LocationDriveType.FTPServer:
                    string ftpAccess = task.DestinationDevice.FTPConnectionMode == (int)FtpEncryptionMode.Explicit ? "ftp" : "ftps";
                    return ftpAccess + "://" + accountName + "@" + task.DestinationDevice.Name + task.DestinationPath.Replace('\\', '/').TrimEnd(new char[] { '/' });
                case MirrorCopyOptions.LocationDriveType.SFTPServer:
                    return "sftp://" + accountName + "@" + task.DestinationDevice.Name + task.DestinationPath.Replace('\\', '/').TrimEnd(new char[] { '/' });
                default:
                    return "";
            }
        }

        /// <summary>
        /// Formats a device-level path for the report. Paths starting with two backslashes are
        /// returned as DOS-style paths. Others are prefixed with the device name, or turned into an
        /// ftp/ftps/sftp URL for FTP and SFTP drive types.
        /// </summary>
        private string FriendlyDosDevicePathNameWithIStorageDevice(string pathName, string accountName, IStorageDevice device, MirrorCopyOptions.LocationDriveType driveType)
        {
            // Example: "\\?\C:\Data" loses "\\", then "?\", and is returned as "C:\Data".
            if (pathName.StartsWith(@"\\"))
            {
                string dosDevicePath = pathName.Substring(2);

                if (dosDevicePath.StartsWith(@"?\"))
                {
                    dosDevicePath = dosDevicePath.Substring(2);
                }
                
                if (!dosDevicePath.StartsWith(@"UNC"))
                {
                    return dosDevicePath;
                }

                // A long UNC path is rebuilt as a normal share path. Example: "\\?\UNC\srv\share"
                // becomes "UNC\srv\share" and then "\\srv\share".
                return @"\" + dosDevicePath.Substring(3);
            }

            // A single leading backslash is dropped so the device-name joins below don't double
            // it; a lone "\" becomes an empty path.
            if (pathName.StartsWith(@"\"))
            {
                pathName = (pathName.Length > 1) ? pathName.Substring(1) : "";
            }

            // FTP
            if (driveType == MirrorCopyOptions.LocationDriveType.FTPServer)
            {
                // The scheme is "ftps" only when the device is an FTPStorageDevice whose mode is
                // not Explicit. Any other device object gives "ftp", the reverse default of the
                // task-based methods above.
                FTPStorageDevice ftpDevice = device as FTPStorageDevice;
                string ftpAccess = (ftpDevice != null && ftpDevice.FTPConnectionMode != (int)FtpEncryptionMode.Explicit) ? "ftps" : "ftp";
                return ftpAccess + "://" + accountName + "@" + device.Name + @"/" + pathName.Replace('\\', '/');
            }

            // SFTP
            if (driveType == MirrorCopyOptions.LocationDriveType.SFTPServer)
            {
                return "sftp://" + accountName + "@" + device.Name + @"/" + pathName.Replace('\\', '/');
            }

            // Non-URL locations are shown as device name, backslash, then path. Example: device
            // "Phone" and path "DCIM" give "Phone\DCIM".
            return device.Name + @"\" + pathName;
        }

        #endregion

        #region Hashing helper methods

        /// <summary>
        /// Hashes the whole file through a read-only stream, giving a 32-byte digest. The stream is
        /// disposed even if hashing throws; a missing file makes OpenRead throw to the caller.
        /// </summary>
        private byte[] ComputeSha256HashOfFile(string filePathName, SHA256 sha256)
        {
            using (FileStream stream = File.OpenRead(filePathName))
            {
                return sha256.ComputeHash(stream);
            }
        }

        /// <summary>
        /// Same as the SHA-256 helper but returns the 16-byte MD5 digest.
        /// </summary>
        private byte[] ComputeMd5HashOfFile(string filePathName, MD5 md5)
        {
            using (FileStream stream = File.OpenRead(filePathName))
            {
                return md5.ComputeHash(stream);
            }
        }

        #endregion

        #region Match name to list of strings helper methods

        /// <summary>
        /// True when any pattern in the list matches. Patterns starting with "." are compared with
        /// the extension, which includes its dot; all others with the file name without folders.
        /// Example: ".txt" is compared with ".TXT" for "a\b\report.TXT".
        /// </summary>
        private bool MatchesList(List<string> list, string filePathName)
        {
            return list.Any((t) =>
            {
                if (t.StartsWith("."))
                    return Path.GetExtension(filePathName).Like(t, true);
                return Path.GetFileName(filePathName).Like(t, true);
            });
        }

        /// <summary>
        /// True when any backslash-separated segment of the relative folder path matches the
        /// pattern. Example: "Photos\Cache\tmp" matches "Cache", so nested folders under an
        /// excluded name match too.
        /// </summary>
        private bool MatchesFolderSpec(string folderName, string folderSpec)
        {
            return folderName.Split(new char[] { '\\' }).Any((sf) =>
            {
                return sf.Like(folderSpec, true);
            });
        }
        

        /// <summary>
        /// Removes folders matching any excluded sub-folder pattern. The result is a deferred LINQ
        /// chain that is evaluated when the caller enumerates it. Except also drops duplicate
        /// entries. With no exclusions, or an empty input, the list is returned unchanged.
        /// </summary>
        private IEnumerable<string> GetNonExcludedFoldersFrom(IEnumerable<string> list, MirrorCopyOptions task)
        {
            if (list.Count() != 0)
            { 
                if (task.ExcludedSubFolderNames != null && task.ExcludedSubFolderNames.Count != 0)
                {
                    foreach (string folderSpec in task.ExcludedSubFolderNames)
                    {
                        IEnumerable<string> matchingFolders = list.Where(f => MatchesFolderSpec(f, folderSpec));
                        // Each pattern wraps the previous result in another Except, so all
                        // patterns apply cumulatively.
                        list = list.Except(matchingFolders);
                    }
                }
            }

            return list;
        }

        #endregion

        #region Error handling helper methods

        /// <summary>
        /// Raises a CacheFileError event only when cacheError is true, then returns the flag
        /// unchanged, so the call can sit directly inside a caller's condition.
        /// </summary>
        private bool ReportCacheFileError(string parentPathName, bool cacheError)
        {
            if (cacheError == true)
            {
                OnCopyError?.Invoke(this,
                    new CopyErrorEventArgs
                    {
                        Error = BackupError.CacheFileError,
                        
                        FolderPath = parentPathName,
                        Message = @"Cache file contains invalid attributes. Please enable logging and report to SyncFolder support."
                    });
            }

            return cacheError;
        }

        /// <summary>
        /// Returns true and raises one DeviceHasFilesWithInvalidNames event when the list is
        /// non-empty; an empty list raises nothing. The message has one line per file.
        /// </summary>
        private bool ReportCopyErrorInvalidFiles(string parentPathName, List<InvalidFileProperties> invalidFiles)
        {
            bool error = invalidFiles.Count != 0;

            if (error)
            {
                StringBuilder errorText = new StringBuilder();

                foreach (InvalidFileProperties f in invalidFiles)
                {
                    // A newline is added before every entry except the first, so the message has
                    // no trailing newline.
                    if (errorText.Length != 0)
                    {
                        errorText.AppendLine();
                    }

                    // Each entry is "  D - path" for a DuplicateFile error and "  S - path" for
                    // any other error. Example: two files give "  D - a.txt" and "  S - b.txt" on
                    // separate lines.
                    string errorTypeText = f.Error == InvalidFileProperties.InvalidFileError.DuplicateFile ? "D" : @"S";
                    errorText.Append(@"  " + errorTypeText + @" - " + f.FilePathName);
                }

                // The null-conditional call skips raising when no handler is subscribed; the
                // return value is still true.
                OnCopyError?.Invoke(this,
                    new CopyErrorEventArgs
                    {
                        Error = BackupError.DeviceHasFilesWithInvalidNames,
                        
                        FolderPath = parentPathName,
                        Message = errorText.ToString()
                    });
            }

            return error;
        }

        /// <summary>
        /// Returns true and raises a DeviceHasFoldersWithInvalidNames event listing each folder on
        /// its own line, indented by two spaces; an empty list raises nothing.
        /// </summary>
        private bool ReportCopyErrorInvalidFolders(string parentPathName, List<string> invalidFolders)
        {
            bool error = invalidFolders.Count != 0;

            if (error)
            {
                StringBuilder errorText = new StringBuilder();

                foreach (string f in invalidFolders)
                {
                    if (errorText.Length != 0)
                    {
                        errorText.AppendLine();
                    }

                    errorText.Append(@"  " + f);
                }

                OnCopyError?.Invoke(this,
                    new CopyErrorEventArgs
                    {
                        Error = BackupError.DeviceHasFoldersWithInvalidNames,

                        FolderPath = parentPathName,
                        Message = errorText.ToString()
                    });
            }

            return error;
        }

        /// <summary>
        /// Same pattern for folders with inaccessible items: true and a FolderHasUnaccessibleItems
        /// event when the list is non-empty, otherwise false with no event.
        /// </summary>
        private bool ReportCopyErrorUnauthorizedFolders(string parentPathName, List<string> unauthorizedFolders)
        {
            bool error = unauthorizedFolders.Count != 0;

            if (error)
            {
                StringBuilder errorText = new StringBuilder();

                foreach (string f in unauthorizedFolders)
                {
                    if (errorText.Length != 0)
                    {
                        errorText.AppendLine();
                    }

                    errorText.Append(@"  " + f);
                }

                OnCopyError?.Invoke(this,
                    new CopyErrorEventArgs
                    {
                        Error = BackupError.FolderHasUnaccessibleItems,

                        FolderPath = parentPathName,
                        Message = errorText.ToString()
                    });
            }

            return error;
        }

        #endregion
    }
}
