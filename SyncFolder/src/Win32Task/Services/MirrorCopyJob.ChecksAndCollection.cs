/*
 * Runs the checks and scans that come before copying in a mirror or merge job. It waits while a
 * USB volume stays locked, opens the source (A) and destination (B) storage devices, confirms
 * their folders exist, can create a destination subfolder named after the source, and lists the
 * files and folders on each side. Each method returns null to let the job go on, or a
 * TaskBackupResult whose status ends it, and most failure results also raise OnCopyError. The
 * source checks set _sourceDOSDevicePath and _sourceStorageDeviceFolderInfo, which the destination
 * checks and the scans read, so source checks come first, then destination checks, then the A-side
 * scan before the B-side scan.
 */
using Newtonsoft.Json;
using SyncFolder.Model;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        /// <summary>
        /// Waits for a locked USB volume to be unlocked before a location is used. It returns null
        /// when the volume can be used, BackupOperationCanceled on cancellation, and DeviceIsLocked
        /// after the wait runs out; isLocA selects which location the error event names.
        /// </summary>
        private TaskBackupResult DoLocationProtectionCheck(StorageDevice device, string volume, bool isLocA)
        {
            // A null device or any device type other than USB skips the check entirely and falls
            // through to return null.
            if (device != null && device.DeviceType == StorageDevice.StorageDeviceType.USB)
            {
                // Counts waiting time in steps of 5 seconds. The loop keeps going while the count
                // is at most 180, so it checks at 0, 5, …, 180 and sleeps 37 times: about 185
                // seconds before it gives up.
                int secondsWaited = 0;
                int bitLockerStatus;

                do
                {
                    // Only the status out value is used here; the method's return value is
                    // ignored.
                    BitLockerHelper.IsDeviceEncrypted(volume, out bitLockerStatus);

                    // A status of 2 keeps the loop waiting. Any other status returns null at once,
                    // so an unlocked volume passes on the first check.
                    if (bitLockerStatus == 2)
                    {
                        // The toast is tied to the zero count so the user is prompted once per
                        // check, not every 5 seconds.
                        if (secondsWaited == 0) // only give at start a balloon tip....
                            ToastNotificationHelper.ShowToastNotification(_resourceManager.GetString("Device") + " " + volume + " " + _resourceManager.GetString("InTask") + " '" + _taskReq.Task.Name + "' " + _resourceManager.GetString("IsLocked"), _resourceManager.GetString("DeviceUnlockPrompt"), null, null, "Ignore", true);

                        // Cancellation is only seen after the sleep, so a cancel request can take
                        // up to 5 seconds to end the wait.
                        Thread.Sleep(5000);

                        if (_cancelToken.IsCancellationRequested)
                        {
                            return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
                        }

                        secondsWaited += 5;
                    }
                    else
                    {
                        // Any status other than 2 is treated as usable, so the job continues with
                        // this location.
                        return null;
                    }
                } while (secondsWaited <= 180);

                // Reached only when the status stayed at 2 through every pass of the loop.
                if (OnCopyError != null)
                {
                    OnCopyError(this, new CopyErrorEventArgs() { TriggeredBy = isLocA ? CopyErrorEventArgs.ErrorTrigger.LocA : CopyErrorEventArgs.ErrorTrigger.LocB, Error = isLocA ? BackupError.LocationADeviceLocked : BackupError.LocationBDeviceLocked, ErrorCode = 0, Message = _resourceManager.GetString("DeviceIsLocked") });
                }
                // No status is stored between calls, so the next run waits the full time again if
                // the volume is still locked.
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.DeviceIsLocked };
            }

            return null;
        }

        /// <summary>
        /// Opens the source (A) storage device and checks that the source folder exists on it. On
        /// success it leaves _sourceStorageDevice, _sourceNetwShare, _sourceDOSDevicePath and
        /// _sourceStorageDeviceFolderInfo set for the destination checks and the scans; on failure
        /// it returns the status that stops the task.
        /// </summary>
        private TaskBackupResult DoSourceChecks()
        {
            // Stored in a field so later steps can use the account name without going back to the
            // request.
            _sourceAccountName = _taskReq.SourceAccountName;
            // This user-facing path is used only in the log line and in the error event when the
            // device cannot be opened.
            string sourcePath = FriendlySourcePathNameFromTask(_taskReq.Task, _taskReq.SourceAccountName);
            ConditionalFileLogger.Log("Open storage device for source/A location " + sourcePath);

            StorageDeviceHelper.OpenError error;
            int nrOfFTPDeviceErrorsEncountered;
            string internalErrorMessage;

            // Each device property falls back to null or 0 when the task has no SourceDevice, such
            // as a plain local folder, so OpenStorageDevice is called the same way for every kind
            // of location.
            string sourceDeviceId = _taskReq.Task.SourceDevice == null ? null : _taskReq.Task.SourceDevice.DeviceId;
            string deviceName = _taskReq.Task.SourceDevice == null ? null : _taskReq.Task.SourceDevice.Name;
            int deviceNrPort = _taskReq.Task.SourceDevice == null ? 0 : _taskReq.Task.SourceDevice.Port;
            string deviceAuthorizedUser = _taskReq.Task.SourceDevice == null ? null : _taskReq.Task.SourceDevice.AuthorizedUser;
            // Besides the device, the call reports whether a logout from the source drive is
            // needed later (kept in _logoutFromSourceDrive), an OpenError reason, and a count of
            // FTP device errors.
            _sourceStorageDevice = StorageDeviceHelper.OpenStorageDevice(_taskReq.Task.SourcePath, _taskReq.SourceDriveLetter, _taskReq.Task.SourceDriveType, sourceDeviceId, deviceName, deviceNrPort, _taskReq.SourceAccountName, _taskReq.SourcePassword, deviceAuthorizedUser, _taskReq.Task.SourceDevice == null ? 0 : _taskReq.Task.SourceDevice.FTPConnectionMode, _taskReq.Task.SourceDevice == null ? StorageDevice.TlsProtocol.LetOsDecide : _taskReq.Task.SourceDevice.TLSProtocol, _taskReq.Task.SourceDevice == null ? null : _taskReq.Task.SourceDevice.PrivKeyFilePathName, _taskReq.PrivKeyPassphraseA, out _logoutFromSourceDrive, _taskReq.Task.NrOfFileCopyRetries, out error, out nrOfFTPDeviceErrorsEncountered, out internalErrorMessage);

            // A null device means the open failed, and the OpenError value decides what is
            // reported.
            if (_sourceStorageDevice == null)
            {
                // These defaults stay in place for any OpenError the switch does not list, so
                // unknown reasons come out as UnexpectedError.
                BackupError errorVal = BackupError.UnexpectedError;
                TaskBackupResult taskResult = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.UnexpectedError };

                switch (error)
                {
                    case StorageDeviceHelper.OpenError.DriveNotSpecified: errorVal = BackupError.SourceDriveNotSpecified; taskResult.Status = TaskBackupStatus.SourceDriveNotSpecified; break;
                    case StorageDeviceHelper.OpenError.DriveNotAvailable: errorVal = BackupError.SourceDriveNotAvailable; taskResult.Status = TaskBackupStatus.SourceDriveNotAvailable; break;
                    // Network share access failures and unregistered accounts both give the task
                    // status SourceAccessNotAllowed; only the BackupError in the event tells them
                    // apart.
                    case StorageDeviceHelper.OpenError.NetworkShareNotAccessible: errorVal = BackupError.SourceNetworkShareNotAccessible; taskResult.Status = TaskBackupStatus.SourceAccessNotAllowed; break;
                    case StorageDeviceHelper.OpenError.AccountNotRegisteredAnymore: errorVal = BackupError.AccountNotRegisteredAnymoreOnSource; taskResult.Status = TaskBackupStatus.SourceAccessNotAllowed; break;
                    case StorageDeviceHelper.OpenError.UntrustedCertificate: errorVal = BackupError.UntrustedCertificate; taskResult.Status = TaskBackupStatus.UntrustedCertificate; break;
                    case StorageDeviceHelper.OpenError.UntrustedHostKey: errorVal = BackupError.UntrustedHostKey; taskResult.Status = TaskBackupStatus.UntrustedHostKey; break;
                    case StorageDeviceHelper.OpenError.TLSNotSupported: errorVal = BackupError.TLSNotSupported; taskResult.Status = TaskBackupStatus.TLSNotSupported; break;
                    case StorageDeviceHelper.OpenError.CouldNotAuthenticate: errorVal = BackupError.CouldNotAuthenticate; taskResult.Status = TaskBackupStatus.CouldNotAuthenticate; break;
                }

                // The event's ErrorCode carries the count of FTP device errors, not a system error
                // code.
                if (OnCopyError != null)
                    OnCopyError(this, new CopyErrorEventArgs() { TriggeredBy = CopyErrorEventArgs.ErrorTrigger.LocA, Error = errorVal, ErrorCode = nrOfFTPDeviceErrorsEncountered, SourcePath = sourcePath, Message = internalErrorMessage });

                return taskResult;
            }

            ConditionalFileLogger.Log("Source storage device successfully opened");

            // The task path is mapped onto the device using the drive letter. A UNC path starting
            // with \\ also records its share name, and other paths leave _sourceNetwShare null.
            string sourcePathNameOnDevice = PathNameHelper.PathNameToStorageDevicePathName(_taskReq.Task.SourcePath, _taskReq.SourceDriveLetter);
            _sourceNetwShare = sourcePathNameOnDevice.StartsWith(@"\\") ? PathNameHelper.GetNetworkShare(sourcePathNameOnDevice) : null;
            _sourceDOSDevicePath = PathNameHelper.PathNameToDOSDevicePathName(sourcePathNameOnDevice, _taskReq.Task.SourceDriveType);
            // The folder info is kept in a field because both scans start from it and build their
            // user-facing paths from its PathName.
            _sourceStorageDeviceFolderInfo = _sourceStorageDevice.GetDirectory(_sourceDOSDevicePath);
            // Error means the device could not be queried, which gives DeviceNotAccessible. A
            // folder that simply does not exist gives SourceFolderDoesNotExist.
            if (_sourceStorageDeviceFolderInfo.Error || !_sourceStorageDeviceFolderInfo.Exists)
            {
                ConditionalFileLogger.Log(string.Format("Can't get directory {0}, errorCode: {1}", _sourceDOSDevicePath, _sourceStorageDeviceFolderInfo.ErrorCode));
                if (OnCopyError != null)
                    OnCopyError(this, new CopyErrorEventArgs() { Error = _sourceStorageDeviceFolderInfo.Error ? BackupError.DeviceNotAccessible : BackupError.SourcePathNotAvailable, SourcePath = FriendlyDosDevicePathNameWithIStorageDevice(_sourceDOSDevicePath, _taskReq.SourceAccountName, _sourceStorageDevice, _taskReq.Task.SourceDriveType), TriggeredBy = CopyErrorEventArgs.ErrorTrigger.LocA, Message = _sourceStorageDeviceFolderInfo.ErrorMessage });
                // No folder is created on the source side; a missing source always stops the task.
                return new TaskBackupResult(_taskReq.Task.ID) { Status =_sourceStorageDeviceFolderInfo.Error ? TaskBackupStatus.DeviceNotAccessible : TaskBackupStatus.SourceFolderDoesNotExist };
            }

            return null;
        }

        /// <summary>
        /// Opens the destination (B) storage device and checks its folder. When
        /// CopyToTargetSubFolder is set, it moves to a subfolder named after the source folder and
        /// creates it if missing. It reads _sourceDOSDevicePath, so DoSourceChecks must have
        /// succeeded first, and it leaves _destinationStorageDeviceFolderInfo and
        /// _collectFilesAndFolderAtDestination set for the destination scan.
        /// </summary>
        private TaskBackupResult DoDestinationChecks()
        {
            _destinationAccountName = _taskReq.DestinationAccountName;
            // The user-facing destination path is extended later with the subfolder name so that
            // errors name the folder actually used.
            string destinationPath = FriendlyDestinationPathNameFromTask(_taskReq.Task, _taskReq.DestinationAccountName);

            ConditionalFileLogger.Log("Open storage device for destination/B location " + destinationPath);

            StorageDeviceHelper.OpenError error;
            int nrOfFTPDeviceErrorsEncountered;
            string internalErrorMessage;

            // A destination with no drive type but the MTP flag set is opened as an MTP device.
            // The derived type is also used for the DOS device path below.
            MirrorCopyOptions.LocationDriveType destDriveType = _taskReq.Task.DestinationDriveType;
            if (destDriveType == MirrorCopyOptions.LocationDriveType.Unspecified && _taskReq.Task.UseMTPOnDestination)
                destDriveType = MirrorCopyOptions.LocationDriveType.MTPDevice;

            // Each device property falls back to null or 0 when the task has no DestinationDevice,
            // as on the source side.
            string destinationDeviceId = _taskReq.Task.DestinationDevice == null ? null : _taskReq.Task.DestinationDevice.DeviceId;
            string deviceName = _taskReq.Task.DestinationDevice == null ? null : _taskReq.Task.DestinationDevice.Name;
            int deviceNrPort = _taskReq.Task.DestinationDevice == null ? 0 : _taskReq.Task.DestinationDevice.Port;
            string deviceAuthorizedUser = _taskReq.Task.DestinationDevice == null ? null : _taskReq.Task.DestinationDevice.AuthorizedUser;
            _destinationStorageDevice = StorageDeviceHelper.OpenStorageDevice(_taskReq.Task.DestinationPath, _taskReq.DestinationDriveLetter, destDriveType, destinationDeviceId, deviceName, deviceNrPort, _taskReq.DestinationAccountName, _taskReq.DestinationPassword, deviceAuthorizedUser, _taskReq.Task.DestinationDevice == null ? 0 : _taskReq.Task.DestinationDevice.FTPConnectionMode, _taskReq.Task.DestinationDevice == null ? StorageDevice.TlsProtocol.LetOsDecide : _taskReq.Task.DestinationDevice.TLSProtocol, _taskReq.Task.DestinationDevice == null ? null : _taskReq.Task.DestinationDevice.PrivKeyFilePathName, _taskReq.PrivKeyPassphraseB, out _logoutFromDestinationDrive, _taskReq.Task.NrOfFileCopyRetries, out error, out nrOfFTPDeviceErrorsEncountered, out internalErrorMessage);

            if (_destinationStorageDevice == null)
            {
                BackupError errorVal;
                // Every OpenError value either maps to a specific error below or falls through to
                // the default, so errorVal is always assigned before the event is raised.
                TaskBackupResult taskResult = new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.UnexpectedError };

                switch (error)
                {
                    case StorageDeviceHelper.OpenError.DriveNotSpecified: errorVal = BackupError.DestinationDriveNotSpecified; taskResult.Status = TaskBackupStatus.DestinationDriveNotSpecified; break;
                    case StorageDeviceHelper.OpenError.DriveNotAvailable: errorVal = BackupError.DestinationDriveNotAvailable; taskResult.Status = TaskBackupStatus.DestinationDriveNotAvailable; break;
                    // Network share access failures give DestinationAccessNotAllowed, while an
                    // unregistered account keeps its own status,
                    // AccountNotRegisteredAnymoreOnDestination.
                    case StorageDeviceHelper.OpenError.NetworkShareNotAccessible: errorVal = BackupError.DestinationNetworkShareNotAccessible; taskResult.Status = TaskBackupStatus.DestinationAccessNotAllowed; break;
                    case StorageDeviceHelper.OpenError.AccountNotRegisteredAnymore: errorVal = BackupError.AccountNotRegisteredAnymoreOnDestination; taskResult.Status = TaskBackupStatus.AccountNotRegisteredAnymoreOnDestination; break;
                    case StorageDeviceHelper.OpenError.UntrustedCertificate: errorVal = BackupError.UntrustedCertificate; taskResult.Status = TaskBackupStatus.UntrustedCertificate; break;
                    case StorageDeviceHelper.OpenError.UntrustedHostKey: errorVal = BackupError.UntrustedHostKey; taskResult.Status = TaskBackupStatus.UntrustedHostKey; break;
                    case StorageDeviceHelper.OpenError.TLSNotSupported: errorVal = BackupError.TLSNotSupported; taskResult.Status = TaskBackupStatus.TLSNotSupported; break;
                    case StorageDeviceHelper.OpenError.CouldNotAuthenticate: errorVal = BackupError.CouldNotAuthenticate; taskResult.Status = TaskBackupStatus.CouldNotAuthenticate; break;
                    default:  errorVal = BackupError.UnexpectedError; taskResult.Status = TaskBackupStatus.UnexpectedError; break;
                }

                // The event's ErrorCode carries the count of FTP device errors encountered while
                // opening.
                if (OnCopyError != null)
                    OnCopyError(this, new CopyErrorEventArgs() { TriggeredBy = CopyErrorEventArgs.ErrorTrigger.LocB, Error = errorVal, ErrorCode = nrOfFTPDeviceErrorsEncountered, DestinationPath = destinationPath });

                return taskResult;
            }

            ConditionalFileLogger.Log("Destination storage device successfully opened");

            string destinationPathNameOnDevice = PathNameHelper.PathNameToStorageDevicePathName(_taskReq.Task.DestinationPath, _taskReq.DestinationDriveLetter);
            // A UNC destination records its share name; any other path leaves
            // _destinationNetwShare null.
            _destinationNetwShare = destinationPathNameOnDevice.StartsWith(@"\\") ? PathNameHelper.GetNetworkShare(destinationPathNameOnDevice) : null;
            _destinationDOSDevicePath = PathNameHelper.PathNameToDOSDevicePathName(destinationPathNameOnDevice, destDriveType);
            IStorageDeviceFolderInfo folderInfo = _destinationStorageDevice.GetDirectory(_destinationDOSDevicePath);
            // This first check is on the configured destination folder itself, which must already
            // exist; only the auto subfolder below is ever created.
            if (folderInfo.Error || !folderInfo.Exists)
            {
                ConditionalFileLogger.Log(string.Format("Can't get directory {0}, step: 1, errorCode: {1}", _destinationDOSDevicePath, folderInfo.ErrorCode));
                if (OnCopyError != null)
                    OnCopyError(this, new CopyErrorEventArgs() { Error = folderInfo.Error ? BackupError.DeviceNotAccessible : BackupError.DestinationPathNotAvailable, DestinationPath = destinationPath, TriggeredBy = CopyErrorEventArgs.ErrorTrigger.LocB });
                return new TaskBackupResult(_taskReq.Task.ID) { Status = folderInfo.Error ? TaskBackupStatus.DeviceNotAccessible : TaskBackupStatus.DestinationFolderDoesNotExist };
            }

            // Defaults to scanning the destination. It is cleared only when a subfolder is created
            // below, because a new folder has nothing to list.
            _collectFilesAndFolderAtDestination = true;
            if (_taskReq.Task.CopyToTargetSubFolder)
            {
                // The subfolder takes the last part of the source path as its name. For example, a
                // source folder ending in "Photos" gives a subfolder "Photos" under the
                // destination. A drive root such as "E:\" gives "E".
                string sourceDeviceFolderName = new DirectoryInfo(_sourceDOSDevicePath).Name.TrimEnd('\\', '/', ':');
                ConditionalFileLogger.Log("Task is configured to copy to auto-created subfolder [" + sourceDeviceFolderName + "]");
                // Both the path on the device and the user-facing path get the subfolder name. For
                // example, destination "D:\Backup" with source "Photos" becomes
                // "D:\Backup\Photos".
                destinationPathNameOnDevice = Path.Combine(destinationPathNameOnDevice, sourceDeviceFolderName);
                destinationPath = Path.Combine(destinationPath, sourceDeviceFolderName); // not used by device, but required for user friendly information
                // For FTP and SFTP destinations the user-facing path is shown with forward
                // slashes. The check reads the task's drive type, not the MTP-adjusted one.
                if (_taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.FTPServer || _taskReq.Task.DestinationDriveType == MirrorCopyOptions.LocationDriveType.SFTPServer)
                    destinationPath = destinationPath.Replace('\\', '/');
                _destinationDOSDevicePath = PathNameHelper.PathNameToDOSDevicePathName(destinationPathNameOnDevice, destDriveType);
                // Here only a query error stops the task, because a missing subfolder is created
                // next.
                folderInfo = _destinationStorageDevice.GetDirectory(_destinationDOSDevicePath);
                if (folderInfo.Error)
                {
                    ConditionalFileLogger.Log(string.Format("Can't get directory {0}, step: 2, errorCode: {1}", _destinationDOSDevicePath, folderInfo.ErrorCode));
                    if (OnCopyError != null)
                        OnCopyError(this, new CopyErrorEventArgs() { Error = BackupError.DeviceNotAccessible, Message = folderInfo.ErrorMessage, DestinationPath = destinationPath, TriggeredBy = CopyErrorEventArgs.ErrorTrigger.LocB });
                    return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.DeviceNotAccessible };
                }

                if (!folderInfo.Exists)
                {
                    _collectFilesAndFolderAtDestination = false; // will be created soon...so no need to scan an empty folder
                    ConditionalFileLogger.Log("Must first create subfolder " + destinationPath);
                    // The new folder gets the current local time for both timestamps passed to
                    // DirectoryCreate.
                    folderInfo = _destinationStorageDevice.DirectoryCreate(_destinationDOSDevicePath, DateTime.Now, DateTime.Now);
                    // The folder info returned by the create call replaces the earlier lookup, so
                    // the field set below describes the new subfolder.
                    if (folderInfo.Error)
                    {
                        ConditionalFileLogger.Log(string.Format("Can't create directory {0}, errorCode: {1}", destinationPath, folderInfo.ErrorCode));
                        if (OnCopyError != null)
                            OnCopyError(this, new CopyErrorEventArgs() { Error = BackupError.CantCreateDestinationFolder, DestinationPath = destinationPath });
                        return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.CantCreateDestinationFolder };
                    }
                }

            }

            // Caller needed the dos device pathname of destination, in case user has entered a drive path and requested for creation of an auto subfolder
            _destinationStorageDeviceFolderInfo = folderInfo;

            // At this point _destinationStorageDeviceFolderInfo holds the configured destination
            // folder, or the subfolder when CopyToTargetSubFolder is set.
            return null;
        }

        // Called when performing a Mirror/Bi-directional synchronization between source device and destination device
        // In this method we collect the files and folder from the source device       
        private TaskBackupResult CollectSourceItems()
        {
            // The user-facing path is rebuilt from the folder info's PathName, so every message
            // names the scanned folder.
            string sourcePath = FriendlyDosDevicePathNameWithIStorageDevice(_sourceStorageDeviceFolderInfo.PathName, _taskReq.SourceAccountName, _sourceStorageDevice, _taskReq.Task.SourceDriveType);

            ConditionalFileLogger.Log("Scanning source folder " + sourcePath);
            // Listeners are told a source scan is starting before any files are counted.
            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.ScanningSourceFolder });

            // Fills the shared source collections: files, folders, unauthorized folders, excluded
            // folders, folders holding excluded files, and invalid files and folders. Each
            // progress count from the collector is passed on as an OnScanProgress event.
            bool result = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromSourceFolder(_taskReq.Task, _sourceStorageDeviceFolderInfo,
                                                                                               _filesAtSource, _foldersAtSource,
                                                                                               _unauthorizedAccessFoldersAtSource,
                                                                                               _excludedFoldersAtLocA, _foldersContainingExcludedFilesAtLocA,
                                                                                               _invalidFilesAtLocA, _invalidFoldersAtLocA,
                                                                                               count => OnScanProgress?.Invoke(this, new ScanProgressEventArgs() { NrOfFilesLocated = count }), _cancelToken,
                                                                                               out StorageDeviceErrorCode scanError);

            // Problem items are reported before the result is checked, so entries found before a
            // failed scan are still reported.
            ReportCopyErrorInvalidFiles(sourcePath, _invalidFilesAtLocA);
            ReportCopyErrorInvalidFolders(sourcePath, _invalidFoldersAtLocA);
            ReportCopyErrorUnauthorizedFolders(sourcePath, _unauthorizedAccessFoldersAtSource);

            // A failed scan raises CantScanFolder with the collector's error code and its last
            // error message, and ends the task.
            if (!result)
            {
                OnCopyError?.Invoke(this, new CopyErrorEventArgs() { Error = BackupError.CantScanFolder, FolderPath = sourcePath, ErrorCode = (int)scanError, Message = Win32FilesAndFoldersCollector.LastErrorMessage });
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.CantScanSourceFolder };
            }

            // The count is stored before the cancellation check, so it reflects what was collected
            // even on a cancelled run.
            _nrOfFilesAtSource = _filesAtSource.Count;

            // Cancellation is checked only after the whole scan and its reports, so a cancelled
            // scan still reports the problems it found.
            if (_cancelToken.IsCancellationRequested)
            {
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
            }

            return null;
        }

        // Called when performing a Mirror/Bi-directional synchronization between source device and destination device
        // In this method we collect the files and folder from the destination device
        private TaskBackupResult CollectDestinationItems()
        {
            // The user-facing path uses the folder chosen by DoDestinationChecks, which may be the
            // auto-created subfolder.
            string destinationPath = FriendlyDosDevicePathNameWithIStorageDevice(_destinationStorageDeviceFolderInfo.PathName, _taskReq.DestinationAccountName, _destinationStorageDevice, _taskReq.Task.DestinationDriveType);

            ConditionalFileLogger.Log("Scanning destination folder " + destinationPath);
            // The state event carries the source file count, so CollectSourceItems must have run
            // before this method.
            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.ScanningDestinationFolder, NrOfFilesAtSource = _nrOfFilesAtSource });

            // When the subfolder was just created the scan is skipped, the destination collections
            // are left as they are, and the method goes on to the cancel check and count.
            if (_collectFilesAndFolderAtDestination) // if false, no need to scan a destination folder that doesn't even exist .... 
            {
                // Cached listing data is requested for bi-directional sync or when the task always
                // scans the target. The cache files are found under the local folder path joined
                // with the task ID.
                bool includeInfoFromCacheFile = _taskReq.Task.SynchronizationType == MirrorCopyOptions.SyncType.MirrorBiDirectional || _taskReq.Task.AllwaysScanTarget;

                // Besides the scan error code, the collector reports through cacheError whether
                // reading the cache went wrong; that is reported separately below.
                bool result = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromDestinationFolder(_taskReq.Task, _destinationStorageDeviceFolderInfo,
                                                                                    _localFolderPath + "\\" + _taskReq.Task.ID,
                                                                                    _filesAtDestination, _foldersAtDestination,
                                                                                    _unauthorizedAccessFoldersAtDestination,
                                                                                    includeInfoFromCacheFile, _excludedFoldersAtLocB,
                                                                                    _foldersContainingExcludedFilesAtLocB, _invalidFilesAtLocB, _invalidFoldersAtLocB,
                                                                                    count => OnScanProgress?.Invoke(this, new ScanProgressEventArgs() { NrOfFilesLocated = count }), _cancelToken,
                                                                                    out StorageDeviceErrorCode scanError, out bool cacheError);

                // A cache problem is reported together with the listing problems, whatever the
                // scan result.
                ReportCacheFileError(destinationPath, cacheError);
                ReportCopyErrorInvalidFiles(destinationPath, _invalidFilesAtLocB);
                ReportCopyErrorInvalidFolders(destinationPath, _invalidFoldersAtLocB);
                ReportCopyErrorUnauthorizedFolders(destinationPath, _unauthorizedAccessFoldersAtDestination);

                // A failed scan raises CantScanFolder with the collector's error code and last
                // error message, and stops the task.
                if (!result)
                {
                    OnCopyError?.Invoke(this, new CopyErrorEventArgs() { Error = BackupError.CantScanFolder, FolderPath = destinationPath, ErrorCode = (int)scanError, Message = Win32FilesAndFoldersCollector.LastErrorMessage });
                    return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.CantScanDestinationFolder };
                }

            }

            // Unlike the source scan, cancellation is checked before the count is stored, so a
            // cancelled run leaves _nrOfFilesAtDestination unchanged.
            if (_cancelToken.IsCancellationRequested)
            {
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
            }

            // When the scan was skipped, this counts whatever _filesAtDestination already holds.
            _nrOfFilesAtDestination = _filesAtDestination.Count;

            return null;
        }

        // In this method we collect the files and folder from the source device before a Device Merge Synchronization takes place 
        private TaskBackupResult CollectItemsAtLocA(out bool cacheExists)
        {
            // Scans location A for a device merge sync and loads the A-side listing cached by an
            // earlier run. cacheExists tells the caller whether that cache was found, whatever the
            // scan outcome.
            string sourcePath = FriendlyDosDevicePathNameWithIStorageDevice(_sourceStorageDeviceFolderInfo.PathName, _taskReq.SourceAccountName, _sourceStorageDevice, _taskReq.Task.SourceDriveType);

            ConditionalFileLogger.Log("Scanning location A folder " + sourcePath);
            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.ScanningSourceFolder });

            // The previous-state dictionaries are created new on each call, so nothing from an
            // earlier run in this job is carried over.
            _prevFilesAtLocA = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            _prevFoldersAtLocA = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();

            // The A cache is read from the local folder path joined with the task ID and "-locA".
            // A load problem does not stop the scan; it is reported once the scan ends.
            cacheExists = CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(_localFolderPath + "\\" + _taskReq.Task.ID + "-locA", _prevFilesAtLocA, _prevFoldersAtLocA, true, out bool hasErrors);

            // Below code also sends the BackupError.CantScanFolder error event if path is invalid
            string sourceBaseFolderPath = _sourceStorageDeviceFolderInfo.PathName;
            // The prefix length includes one separator so relative item paths start after it. For
            // example, "C:\Data" (7 characters) gives 8, so "C:\Data\a.txt" becomes "a.txt", while
            // "C:\" already ends in a separator and gives 3.
            int sourceBaseFolderPathLength = sourceBaseFolderPath.EndsWith("\\") ? sourceBaseFolderPath.Length : sourceBaseFolderPath.Length + 1;
            // Included file types apply only when FilesFilterMode is INCLUSIVE. Excluded subfolder names
            // are passed as null when DeleteUnselectedFolders is set.
            bool result = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(_sourceStorageDeviceFolderInfo, sourceBaseFolderPathLength,
                                                                                         _taskReq.Task.IncludeAllRootFolders, _taskReq.Task.IncludedRootSubFolderNames,
                                                                                         _taskReq.Task.ExcludeRootFiles, _taskReq.Task.ExcludeHiddenFolders, _taskReq.Task.ExcludeSystemFolders,
                                                                                         _taskReq.Task.DontCopyEmptyFolders, _taskReq.Task.FilesFilterMode == SyncFilterModes.INCLUSIVE ? _taskReq.Task.IncludedFileTypes : null, _taskReq.Task.ExcludedFileTypes,
                                                                                         _taskReq.Task.DeleteUnselectedFolders ? null : _taskReq.Task.ExcludedSubFolderNames,
                                                                                         _filesAtSource, _foldersAtSource,
                                                                                         _unauthorizedAccessFoldersAtSource,
                                                                                         _excludedFoldersAtLocA, _foldersContainingExcludedFilesAtLocA,
                                                                                         _invalidFilesAtLocA, _invalidFoldersAtLocA,
                                                                                         _cancelToken, out StorageDeviceErrorCode scanError, true, null, true);
            // The cache problem and the listing problems are reported before the scan result is
            // checked.
            ReportCacheFileError(sourcePath, hasErrors);
            ReportCopyErrorInvalidFiles(sourcePath, _invalidFilesAtLocA);
            ReportCopyErrorInvalidFolders(sourcePath, _invalidFoldersAtLocA);
            ReportCopyErrorUnauthorizedFolders(sourcePath, _unauthorizedAccessFoldersAtSource);
            // A failed scan raises CantScanFolder with the collector's error code and message, and
            // stops the task with CantScanSourceFolder.
            if (!result)
            {
                OnCopyError?.Invoke(this, new CopyErrorEventArgs() { Error = BackupError.CantScanFolder, FolderPath = sourcePath, ErrorCode = (int)scanError, Message = Win32FilesAndFoldersCollector.LastErrorMessage });
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.CantScanSourceFolder };
            }

            // Cancellation is checked after the reports, so problems found before the cancel are
            // still raised.
            if (_cancelToken.IsCancellationRequested)
            {
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
            }

            // Stored only when the scan succeeded and was not cancelled.
            _nrOfFilesAtSource = _filesAtSource.Count;

            return null;
        }


        // Called when performing a Mirror/Bi-directional device synchronization between source device and destination device
        // In this method we collect the files and folder from the destination device
        private TaskBackupResult CollectItemsAtLocB(out bool cacheExists)
        {
            // Scans location B for a device merge sync and loads the B-side listing cached by an
            // earlier run. It mirrors CollectItemsAtLocA but uses the LocB root-folder settings,
            // while the hidden, system, empty-folder and file-type filters are shared with A.
            string destinationPath = FriendlyDosDevicePathNameWithIStorageDevice(_destinationStorageDeviceFolderInfo.PathName, _taskReq.DestinationAccountName, _destinationStorageDevice, _taskReq.Task.DestinationDriveType);

            ConditionalFileLogger.Log("Scanning location B folder " + destinationPath);
            // The state event carries the A-side file count, so CollectItemsAtLocA must run first.
            OnStateChange?.Invoke(this, new StateEventArgs() { Status = TaskBackupStatus.ScanningDestinationFolder, NrOfFilesAtSource = _filesAtSource.Count });

            // New dictionaries on each call keep earlier B-side state from leaking into this
            // comparison.
            _prevFilesAtLocB = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            _prevFoldersAtLocB = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();

            // The B cache comes from the file named with the task ID and "-locB". Its flag
            // argument is false, where the A side passes true.
            cacheExists = CacheFileHelper.LoadFilesAndFoldersFromCacheFiles(_localFolderPath + "\\" + _taskReq.Task.ID + "-locB", _prevFilesAtLocB, _prevFoldersAtLocB, false, out bool hasErrors);

            string destBaseFolderPath = _destinationStorageDeviceFolderInfo.PathName;
            // Same prefix rule as on side A: one separator is added unless the path already ends
            // in one, so "D:\Sync" (7 characters) gives 8.
            int destBaseFolderPathLength = destBaseFolderPath.EndsWith("\\") ? destBaseFolderPath.Length : destBaseFolderPath.Length + 1;

            // Below code also sends the BackupError.CantScanFolder error event if path is invalid
            bool result = Win32FilesAndFoldersCollector.CollectFilesAndFoldersFromFolder(_destinationStorageDeviceFolderInfo, destBaseFolderPathLength,
                                                                                         _taskReq.Task.IncludeAllRootFoldersLocB, _taskReq.Task.IncludedRootSubFolderNamesLocB,
                                                                                         _taskReq.Task.ExcludeRootFilesLocB, _taskReq.Task.ExcludeHiddenFolders, _taskReq.Task.ExcludeSystemFolders,
                                                                                         _taskReq.Task.DontCopyEmptyFolders,_taskReq.Task.FilesFilterMode == SyncFilterModes.INCLUSIVE ? _taskReq.Task.IncludedFileTypes : null, _taskReq.Task.ExcludedFileTypes,
                                                                                         _taskReq.Task.DeleteUnselectedFolders ? null : _taskReq.Task.ExcludedSubFolderNames,
                                                                                         _filesAtDestination, _foldersAtDestination,
                                                                                         _unauthorizedAccessFoldersAtDestination,
                                                                                         _excludedFoldersAtLocB, _foldersContainingExcludedFilesAtLocB,
                                                                                         _invalidFilesAtLocB, _invalidFoldersAtLocB,
                                                                                         _cancelToken, out StorageDeviceErrorCode scanError, false, null, true);
            // Cache and listing problems are reported whatever the scan result.
            ReportCacheFileError(destinationPath, hasErrors);
            ReportCopyErrorInvalidFiles(destinationPath, _invalidFilesAtLocB);
            ReportCopyErrorInvalidFolders(destinationPath, _invalidFoldersAtLocB);
            ReportCopyErrorUnauthorizedFolders(destinationPath, _unauthorizedAccessFoldersAtDestination);
            // A failed scan stops the task with CantScanDestinationFolder after raising
            // CantScanFolder with the collector's error details.
            if (!result)
            {
                OnCopyError?.Invoke(this, new CopyErrorEventArgs() { Error = BackupError.CantScanFolder, FolderPath = destinationPath, ErrorCode = (int)scanError, Message = Win32FilesAndFoldersCollector.LastErrorMessage });
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.CantScanDestinationFolder };
            }

            if (_cancelToken.IsCancellationRequested)
            {
                return new TaskBackupResult(_taskReq.Task.ID) { Status = TaskBackupStatus.BackupOperationCanceled };
            }

            // Stored only after a successful, uncancelled scan, matching the A side.
            _nrOfFilesAtDestination = _filesAtDestination.Count;

            return null;
        }
    }
}
