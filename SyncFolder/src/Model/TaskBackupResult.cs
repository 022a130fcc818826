/*
 * Tracks the run state and statistics of one sync task and its per-device sub-tasks. The
 * constructor marks a fresh result as Unknown and not executed before. Clear wipes the status,
 * times, progress and counters. SetPreparingForBackup and SetBackupPending switch to a run state
 * and save the prior status in LastStatus.
 */
using System;
using System.Collections.Generic;

namespace SyncFolder.Model {
    /// <summary>
    /// Start and finish times are nullable here, so a sub-task can have no time at all, unlike the
    /// task's own non-nullable times.
    /// </summary>
    public class SubTaskBackupResult {
        public string DeviceId { get; set; }
        public string DeviceDisplayName { get; set; }
        public TaskBackupStatus Status { get; set; }
        public DateTime? StartDateTime { get; set; }
        public DateTime? FinishDateTime { get; set; }
    }

    public class TaskBackupResult {
        /// <summary>
        /// NotExecutedBefore is set only here, and Clear does not touch it. Members not set here
        /// keep their defaults: zero counters, DateTime.MinValue times, and a NextScheduledDateTime
        /// of MinValue rather than the MaxValue that Clear assigns.
        /// </summary>
        public TaskBackupResult(string taskId) {
            TaskId = taskId;
            Status = TaskBackupStatus.Unknown;
            NotExecutedBefore = true;
            SubTaskResults = new List<SubTaskBackupResult>();
        }

        // called whenever the app is started before the task was executed in this session
        // this can only be called after the task was initialized
        public void Clear() {
            LastStatus = Status = TaskBackupStatus.Unknown;

            // new DateTime() is DateTime.MinValue. NextScheduledDateTime then takes MaxValue, the
            // same value GetNextScheduleDateTimeFromNow returns when scheduling is off.
            StartDateTime = FinishDateTime = new DateTime();

            NextScheduledDateTime = DateTime.MaxValue;

            // A new list replaces the old one instead of clearing it, so a reference held
            // elsewhere keeps the old entries.
            SubTaskResults = new List<SubTaskBackupResult>();

            Progress = ScanProgress = 0;

            ProgressIntervalTicks = 0;

            NrOfUnreportedFailures = 0;

            // Resets every counter in one chained assignment, so a new counter property must be
            // added here or it will survive a Clear. NotExecutedBefore, the portable-device flags
            // and PhotosVideosImportDeviceId are not reset.
            NrOfFilesKept = NrOfFilesToCopy = NrOfFilesToDelete = NrOfConflictFiles = NrOfFoldersToDelete =
                NrOfFoldersToRename = NrOfFoldersToSync = NrOfFilesAtSource = NrOfFilesAtDestination =
                NrOfFilesCopied = NrOfFilesCopiedLocA = NrOfFilesCopiedLocB = NrOfFilesFailed = NrOfUnAuthSrcFolders =
                NrOfFilesDeleted = NrOfFilesDeletedLocA = NrOfFilesDeletedLocB = 0;

            LastRunSimulated = false;
        }

        /// <summary>
        /// Saves the current status in LastStatus before switching, so calling this twice leaves
        /// LastStatus at PreparingBackup. Only the unauthorized-folder count, the conflict count
        /// and Progress are reset; ScanProgress and the file counters keep their values.
        /// </summary>
        public void SetPreparingForBackup(bool simulate) {
            LastStatus = this.Status;
            this.Status = TaskBackupStatus.PreparingBackup;

            NrOfUnAuthSrcFolders = 0;
            NrOfConflictFiles = 0;
            Progress = 0;
            LastRunSimulated = simulate;
        }

        /// <summary>
        /// Makes the same resets as SetPreparingForBackup, with PendingBackup as the new status.
        /// </summary>
        public void SetBackupPending(bool simulate) {
            LastStatus = this.Status;
            this.Status = TaskBackupStatus.PendingBackup;

            NrOfUnAuthSrcFolders = 0;
            NrOfConflictFiles = 0;
            Progress = 0;
            LastRunSimulated = simulate;
        }

        public string TaskId { get; set; }

        public TaskBackupStatus Status { get; set; }
        public DateTime StartDateTime { get; set; }

        public DateTime FinishDateTime { get; set; }

        public DateTime NextScheduledDateTime { get; set; }

        public TaskBackupStatus LastStatus { get; set; }

        public int NrOfUnreportedFailures { get; set; }

        public int ScanProgress { get; set; }

        public int Progress { get; set; }

        // set to the current tick count when progress has been updated for the last time (only when file sync is actually executing)
        // is resetted to 0 when a backup / restore is finished
        public long ProgressIntervalTicks { get; set; }

        public int NrOfUnAuthSrcFolders { get; set; }

        public int NrOfFilesToCopy { get; set; }

        public int NrOfFilesToDelete { get; set; }

        public int NrOfFoldersToDelete { get; set; }

        public int NrOfFoldersToRename { get; set; }

        public int NrOfFoldersToSync { get; set; }

        public int NrOfFilesAtSource { get; set; }

        public int NrOfFilesAtDestination { get; set; }

        public int NrOfFilesCopied { get; set; }

        public int NrOfFilesCopiedLocA { get; set; }

        public int NrOfFilesCopiedLocB { get; set; }

        public int NrOfFilesFailed { get; set; }

        public int NrOfFilesDeleted { get; set; }

        public int NrOfFilesDeletedLocA { get; set; }

        public int NrOfFilesDeletedLocB { get; set; }

        public int NrOfFilesKept { get; set; }

        public int NrOfConflictFiles { get; set; }

        public bool PortableSourceDeviceInserted { get; set; }

        public bool PortableDestinationDeviceInserted { get; set; }

        public string PhotosVideosImportDeviceId { get; set; }   // when executed as a result of a device insert event

        public List<SubTaskBackupResult> SubTaskResults { get; set; }

        public bool LastRunSimulated { get; set; }

        public bool NotExecutedBefore { get; set; }
    }
}
