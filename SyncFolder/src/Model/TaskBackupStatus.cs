using System.Text.RegularExpressions;

namespace SyncFolder.Model {
    /// <summary>
    /// State of a task run as the host sees it. The busy states come first, then the states of a
    /// run that ended well (up to Scheduled), then every state that needs the user's attention.
    /// </summary>
    public enum TaskBackupStatus {
        Unknown,
        PendingBackup,
        PreparingBackup,
        ScanningSourceFolder,
        ScanningDestinationFolder,
        Matching,
        DeletingFiles,
        DeletingFolders,
        Copying,
        SyncingFolders,
        Cancelling,
        Success,
        Scheduled,
        DeleteItemsConfirmationRequired,
        PartialBackupWithErrors,
        BackupOperationCanceled,
        BackupOperationInterrupted,
        UnexpectedError,
        SourceDriveNotSpecified,
        SourceDriveNotAvailable,
        SourceAccessNotAllowed,
        SourceFolderDoesNotExist,
        DestinationDriveNotSpecified,
        DestinationDriveNotAvailable,
        DestinationAccessNotAllowed,
        DestinationFolderDoesNotExist,
        AccountNotRegisteredAnymoreOnDestination,
        CantCreateDestinationFolder,
        CantScanSourceFolder,
        CantScanDestinationFolder,
        NotEnoughSpaceOnTarget,
        DeviceIsLocked,
        DeviceNotAccessible,
        UntrustedCertificate,
        UntrustedHostKey,
        TLSNotSupported,
        CouldNotAuthenticate
    }

    public static class TaskBackupStatusExtensions {
        public static bool IsBusyWithBackup(this TaskBackupStatus status) {
            return status >= TaskBackupStatus.PendingBackup && status <= TaskBackupStatus.Cancelling;
        }

        /// <summary>
        /// A location that was not there yet (a drive, share or device not yet connected) is
        /// worth one more try before the user is told.
        /// </summary>
        public static bool SchedularMustRetry(this TaskBackupStatus status) {
            switch (status) {
                case TaskBackupStatus.SourceDriveNotAvailable:
                case TaskBackupStatus.DestinationDriveNotAvailable:
                case TaskBackupStatus.SourceAccessNotAllowed:
                case TaskBackupStatus.DestinationAccessNotAllowed:
                case TaskBackupStatus.DeviceNotAccessible:
                case TaskBackupStatus.BackupOperationInterrupted:
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// The status name in words, e.g. "Source drive not available".
        /// </summary>
        public static string StatusToString(this TaskBackupStatus status) {
            var words = Regex.Replace(status.ToString(), "(?<=[a-z])(?=[A-Z])", " ").ToLowerInvariant();
            return char.ToUpperInvariant(words[0]) + words.Substring(1);
        }
    }
}
