namespace SyncFolder.Model {
    /// <summary>
    /// Kind of a problem a task run reports through its copy error event; the task log gets one
    /// line for each.
    /// </summary>
    public enum BackupError {
        UnexpectedError,
        CantCreateDestinationFolder,
        CantDeleteFile,
        CantDeleteFolder,
        CantSyncFolder,
        CantScanFolder,
        CopyError,
        RenameError,
        SourceDriveNotSpecified,
        SourceDriveNotAvailable,
        SourcePathNotAvailable,
        SourceNetworkShareNotAccessible,
        DestinationDriveNotSpecified,
        DestinationDriveNotAvailable,
        DestinationPathNotAvailable,
        DestinationNetworkShareNotAccessible,
        AccountNotRegisteredAnymoreOnSource,
        AccountNotRegisteredAnymoreOnDestination,
        UntrustedCertificate,
        UntrustedHostKey,
        TLSNotSupported,
        CouldNotAuthenticate,
        DeviceNotAccessible,
        LocationADeviceLocked,
        LocationBDeviceLocked,
        FolderHasUnaccessibleItems,
        DeviceHasFilesWithInvalidNames,
        DeviceHasFoldersWithInvalidNames,
        CacheFileError
    }
}
