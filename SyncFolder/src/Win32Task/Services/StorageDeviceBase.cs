/*
 * Plain data holders shared by the storage device services: availability and open results, copy
 * progress, file length lookups and invalid file reports.
 */
using System.Security.Principal;
using PodcastUtilities;
using System.Security.AccessControl;

namespace SyncFolder.Win32Task.Services {
    public class StorageDeviceAvailabilityStatus {
        public bool Available { get; set; }
        public bool Error { get; set; }
        public string ErrorCode { get; set; }
    }

    public class StorageDeviceOpenResult {
        public ConnectStatus Status { get; set; }
        public string ErrorMessage { get; set; }
        public int ErrorCode { get; set; }
    }

    /// <summary>
    /// CopyFile fills in only BytesCopied, as a running total.
    /// </summary>
    public class CopyProgress {
        public long BytesCopied { get; set; }
        public long TotalLength { get; set; }
        public int NumberOfAttempts { get; set; }
    }

    public class FileLengthInfo {
        public long Length { get; set; }
        public bool Error { get; set; }
        /// <summary>
        /// ErrorCode gives the cause when Error is set.
        /// </summary>
        public StorageDeviceErrorCode ErrorCode { get; set; }
    }

    public class InvalidFileProperties {
        public enum InvalidFileError {
            InvalidFileName,
            DuplicateFile
        }
        public string FilePathName { get; set; }
        public InvalidFileError Error { get; set; }
    }
}
