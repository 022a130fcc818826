/*
 * Stores the full configuration of one sync task (sync type, both locations with their devices and
 * credential flags, folder and file filters, retry limits and scheduling settings) and computes
 * when the task should run next. GetNextScheduleDateTimeFromNow reads IsEnabledForScheduling,
 * TimeIndex, StartTime and DayIndex, and returns DateTime.MaxValue when scheduling is off. For
 * daily, weekly and monthly schedules, a start less than 15 minutes away or already past moves to
 * the next occurrence. Interval schedules just add minutes to the current moment.
 */
namespace SyncFolder.Model {
    using System;
    using System.Collections.Generic;

    public class MirrorCopyOptions {

        /// <summary>
        /// Static defaults that are copied into NrOfFileCopyRetries and NrOfUnreportedTaskFailures
        /// when an instance is created. Changing them later affects only instances created
        /// afterwards.
        /// </summary>
        public static int cDefaultRetryCount = 5;
        public static int cDefaultNrOfUnreportedFailures = 10;

        public enum BackupStatus {
            Unitialized,
            Dormant,
            Pending,
            DoingBackup
        }

        public enum SyncType {
            BlindCopy,
            MirrorOneDirectional,
            PhotosVideosImport,
            MirrorBiDirectional,
            CutPaste
        }

        /// <summary>
        /// TimeIndex is cast to this enum, so member order decides which int selects which
        /// schedule: 0 is Daily and 4 is EveryQuarter.
        /// </summary>
        public enum ScheduleTime {
            Daily,
            Weekly,
            Monthly,
            EveryQuarter,
            EveryHalfHour,
            EveryHour,
            EveryTwoHours
        }

        public enum USBInsertAction {
            DoNothing = 0,
            ExecuteWithConfirmation = 1,
            Execute = 2
        }

        public static int[] cIntervalHours = {
            1, 3, 6, 12, 24,
        };

        public enum PortableDeviceDiscoveryAction {
            FindLabel,
            FindDriveLetter,            
            FindNone = 10
        }

        public enum LocationDriveType {
            Unspecified,
            LocalOrNetwork,
            MTPDevice,
            OneDrive,
            FTPServer,
            SFTPServer,
            GoogleDrive
        }

        public string Name { get; set; }
        public string ID { get; set; }
        public SyncType SynchronizationType { get; set; }

        public LocationDriveType SourceDriveType { get; set; }
        public StorageDevice SourceDevice { get; set; }
        public string SourcePath { get; set; }
        public string SourceFolderId { get; set; }
        public bool HasSourceCredential { get; set; }
        public bool HasPrivKeyPassphraseA { get; set; }

        public bool IncludeAllRootFolders { get; set; }
        public List<string> IncludedRootSubFolderNames { get; set; }

        public bool ExcludeRootFiles { get; set; }

        public LocationDriveType DestinationDriveType { get; set; }

        public StorageDevice DestinationDevice { get; set; }
        public string DestinationPath { get; set; }
        public string DestinationFolderId { get; set; }
        public string ChosenDestinationFolderToken { get; set; }
        public bool HasDestinationCredential { get; set; }
        public bool HasPrivKeyPassphraseB { get; set; }
        public bool CopyToTargetSubFolder { get; set; }
        public bool UseMTPOnDestination { get; set; }

        public string DestinationDriveAccountName { get; set; }

        public bool IncludeAllRootFoldersLocB { get; set; }
        public List<string> IncludedRootSubFolderNamesLocB { get; set; }

        public bool ExcludeRootFilesLocB { get; set; }

        public List<string> ExcludedSubFolderNames { get; set; }

        public bool ExcludeHiddenFolders { get; set; }
        public bool ExcludeSystemFolders { get; set; }

        // filterModeFiles
        public int FilesFilterMode { get; set; }
        public List<string> IncludedFileTypes { get; set; }
        public List<string> ExcludedFileTypes { get; set; }

        public int NrOfFileCopyRetries { get; set; } = cDefaultRetryCount;

        public int NrOfUnreportedTaskFailures { get; set; } = cDefaultNrOfUnreportedFailures;

        public DateTime UpdatedDateTime { get; set; } = DateTime.Now;
        public bool IsEnabledForScheduling { get; set; }
        public int DeviceInsertAction { get; set; }
        public bool IsEnabledForPlugin { get; set; }
        /// <summary>
        /// TimeIndex, StartTime and DayIndex drive GetNextScheduleDateTimeFromNow, which uses only
        /// the hours and minutes of StartTime. For weekly schedules DayIndex counts from Sunday =
        /// 0; for monthly schedules it is the day of the month minus one.
        /// </summary>
        public int TimeIndex { get; set; }
        public TimeSpan StartTime { get; set; }
        public int DayIndex { get; set; }
        public bool RunWithNextSchedule { get; set; }
        public bool AllwaysScanTarget { get; set; }        
        public bool DontCopyEmptyFolders { get; set; }
        public bool HideDeviceUnavailableError { get; set; }

        public bool ShutDownAfterExec { get; set; }

        public bool DontCopyIfOnlyModifiedAttribChanged { get; set; }
        public bool DontSyncModifiedAttribFolders { get; set; }
        public bool DeleteExcludedItems { get; set; }
        public bool DeleteUnselectedFolders { get; set; }
        public int FilesModified2WaySyncAction { get; set; }
        public int FilesFoldersDeleted2WaySyncAction { get; set; }
        public List<string> HistoryFileTypes { get; set; }
        public PortableDeviceDiscoveryAction PortableDeviceSwapDiscoveryAction { get; set; }

        /// <summary>
        /// Both locations default to LocalOrNetwork rather than the enum's first member,
        /// Unspecified.
        /// </summary>
        public MirrorCopyOptions() {
            SourceDriveType = LocationDriveType.LocalOrNetwork;
            DestinationDriveType = LocationDriveType.LocalOrNetwork;
        }

        /// <summary>
        /// Returns the local date and time of the next run. It returns DateTime.MaxValue when
        /// scheduling is disabled or when TimeIndex matches no ScheduleTime member.
        /// </summary>
        public DateTime GetNextScheduleDateTimeFromNow() {
            if (IsEnabledForScheduling) {

                var now = DateTime.Now;

                var time = (ScheduleTime)TimeIndex;

                switch (time) {
                    case ScheduleTime.Daily: {
                            var calcDate = new DateTime(now.Year, now.Month, now.Day, StartTime.Hours, StartTime.Minutes, 0);
                            var mins = StartTime.Hours * 60 + StartTime.Minutes;

                            // Applies a 15-minute margin before moving the run to tomorrow.
                            // Example: for a start of 08:00 (480) and now 07:50, 470 + 15 = 485 >=
                            // 480, so the run is tomorrow at 08:00; at 07:40, 455 < 480, so it is
                            // today.
                            if (now.Hour * 60 + now.Minute + 15 >= mins) {
                                return calcDate.AddDays(1);
                            }
                            return calcDate;
                        }
                    case ScheduleTime.Weekly: {
                            var calcDate = new DateTime(now.Year, now.Month, now.Day, StartTime.Hours, StartTime.Minutes, 0);

                            var dayNr = (int)now.DayOfWeek;
                            // DayOfWeek counts Sunday = 0 to Saturday = 6. Example: on Wednesday
                            // (3), DayIndex 5 gives 2 days, and DayIndex 1 gives 7 - 3 + 1 = 5
                            // days. DayIndex 3 gives 7 days.
                            var daysRemaining = dayNr < DayIndex ? DayIndex - dayNr : 7 - dayNr + DayIndex;

                            // On the scheduled weekday itself, today is kept only when the start
                            // is more than 15 minutes ahead; otherwise the full 7 days are added.
                            if (daysRemaining == 7) {
                                var mins = StartTime.Hours * 60 + StartTime.Minutes;

                                if (now.Hour * 60 + now.Minute + 15 < mins) {
                                    return calcDate;
                                }
                            }

                            return calcDate.AddDays(daysRemaining);
                        }
                    case ScheduleTime.Monthly: {
                            var calcDate = new DateTime(now.Year, now.Month, now.Day, StartTime.Hours, StartTime.Minutes, 0);
                            // DayIndex is zero-based, so DayIndex 0 means the 1st of the month.
                            var forDay = DayIndex + 1;

                            if (now.Day == forDay) {
                                var mins = StartTime.Hours * 60 + StartTime.Minutes;
                                if (now.Hour * 60 + now.Minute + 15 < mins) {
                                    return calcDate;
                                }
                            }

                            var monthDays = DateTime.DaysInMonth(now.Year, now.Month);
                            // Days are counted using the current month's length. Example: in a
                            // 31-day month on the 20th with forDay 5, 31 - 20 + 5 = 16 days, which
                            // lands on the 5th. On the 5th itself past the margin, 31 days are
                            // added.
                            var remainingDays = now.Day < forDay ? forDay - now.Day : monthDays - now.Day + forDay;

                            return calcDate.AddDays(remainingDays);
                        }
                    // Interval schedules ignore StartTime and DayIndex and count from the current
                    // moment, seconds included.
                    case ScheduleTime.EveryQuarter:
                        return now.AddMinutes(15);
                    case ScheduleTime.EveryHalfHour:
                        return now.AddMinutes(30);
                    case ScheduleTime.EveryHour:
                        return now.AddMinutes(60);
                    case ScheduleTime.EveryTwoHours:
                        return now.AddMinutes(120);
                }
            }

            return DateTime.MaxValue;
        }
    }
}
