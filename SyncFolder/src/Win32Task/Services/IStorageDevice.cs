using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace SyncFolder.Win32Task.Services
{
    /// <summary>
    /// Outcome of a storage device operation, the same set for every kind of device.
    /// </summary>
    public enum StorageDeviceErrorCode
    {
        None,
        UnhandledException,
        ItemNotFound,
        DeviceIsFull,
        ItemUnavailable,
        AccessDenied,
        Canceled,
        OperationCanceled,
        RequestRejected,
        SharingViolation,
        NameAlreadyExists,
        DeviceHasDisconnected,
        PathError,
        NotSupported,
        InvalidAuthenticationToken,
        FolderContainsInvalidItems,
        CopyFailed,
        Unauthenticated,
        ServiceNotAvailable,
        ReAuthenticationFailed,
        NotAllowed,
        DeviceNotConnected,
        WriteFailed,
        DeviceNotExist
    }

    /// <summary>
    /// Connection state of a remote device as sent to the host (as an int).
    /// </summary>
    public enum StorageDeviceConnectState
    {
        Disconnected,
        Connected,
        DeviceNotAvailable,
        AuthenticationError,
        AccountNotRegistered,
        AuthenticationRequired,
        UntrustedCertificate,
        UntrustedHostKey
    }

    public enum ConnectStatus
    {
        Connected,
        Failed,
        CanceledByUser,
        CouldNotAuthenticate
    }

    /// <summary>
    /// A place files are synced from or to: a local or network folder, a portable device or a
    /// server. Paths are the device's own. A device copies into itself from any other device.
    /// </summary>
    public interface IStorageDevice
    {
        bool HasMassStorageSupport { get; }
        /// <summary>True when the device can write a file of its own into a caller's stream.</summary>
        bool CanCopyToStream { get; }
        /// <summary>Largest file read in one OpenRead; 0 means no limit, larger files are read in parts.</summary>
        long MaxReadStreamLimit { get; }
        long PartialReadChunkSize { get; }
        string LastError { get; }
        string Name { get; }

        void Close();
        IStorageDeviceFolderInfo DirectoryCreate(string path, DateTime createdDateTime, DateTime modifiedDateTime);
        IStorageDeviceFolderInfo GetDirectory(string path);
        IStorageDeviceFileInfo GetFile(string filePathName);
        IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode);
        Stream OpenRead(string sourceFilePathName);
        /// <summary>Reads at most maxNumberOfOctets from startIndex on; used when MaxReadStreamLimit is set.</summary>
        Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets);
        /// <summary>Writes a file of this device into dstStream; used when CanCopyToStream is set.</summary>
        StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult);
        StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate,
            CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime);
    }

    public interface IStorageDeviceFolderInfo
    {
        bool Exists { get; }
        bool Error { get; }
        StorageDeviceErrorCode ErrorCode { get; }
        string ErrorMessage { get; }
        string PathName { get; }
        string Name { get; }
        bool Hidden { get; }
        bool System { get; }
        bool ReparsePoint { get; }
        bool IsRootFolder { get; }
        DateTime CreationTime { get; }
        DateTime CreationTimeUtc { get; set; }
        DateTime LastWriteTime { get; }
        DateTime LastWriteTimeUtc { get; set; }

        bool HasSubFolders(out StorageDeviceErrorCode errCode);
        bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode);
        /// <summary>Null on failure; files with unusable names go to invalidFilePathNames.</summary>
        IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFilePathNames, out StorageDeviceErrorCode errCode);
        IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode);
        StorageDeviceErrorCode Delete(bool recursive, out string errMsg);
        StorageDeviceErrorCode Rename(string newName, out string errorMessage);
        StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage);
    }

    public interface IStorageDeviceFileInfo
    {
        bool Exists { get; }
        bool Error { get; }
        StorageDeviceErrorCode ErrorCode { get; }
        string ErrorMessage { get; }
        string PathName { get; }
        string Name { get; }
        string Extension { get; }
        bool Hidden { get; }
        bool System { get; }
        bool IsReadOnly { get; set; }
        FileLengthInfo Length { get; }
        DateTime CreationTime { get; }
        DateTime CreationTimeUtc { get; }
        DateTime LastWriteTime { get; }
        DateTime LastWriteTimeUtc { get; }

        StorageDeviceErrorCode Delete(out string errorMessage);
        StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage);
    }
}
