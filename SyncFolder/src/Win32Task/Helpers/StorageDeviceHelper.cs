/*
 * Opens the storage backend for one sync location. OpenStorageDevice switches on the configured
 * drive type, checks or connects the matching device (a local or UNC folder, an MTP device,
 * OneDrive, Google Drive, or an FTP or SFTP server), and turns each failure into an OpenError plus
 * the backend's code and message. The static path helpers map a configured path onto the
 * location's drive letter, find the \\server\share part of a UNC path to log in to, and build the
 * \\?\ long-path form.
 */
using PodcastUtilities.PortableDevices;
using SyncFolder.Model;
using SyncFolder.StorageDevices.OneDrive;
using SyncFolder.Win32Task.Services;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using static SyncFolder.Model.AuthenticateRequestResult;

namespace SyncFolder.Win32Task.Helpers
{
    public class StorageDeviceHelper
    {
        /// <summary>
        /// Says why OpenStorageDevice returned null; None goes with an opened device, or with a
        /// drive type the switch does not handle.
        /// </summary>
        public enum OpenError
        {
            None = 0,
            DriveNotSpecified,
            DriveNotAvailable,
            NetworkShareNotAccessible,
            AccountNotRegisteredAnymore,
            CouldNotAuthenticate,
            UntrustedCertificate,
            UntrustedHostKey,
            TLSNotSupported,
        }

        /// <summary>
        /// Returns the opened device, or null with error set. errorCode and errorMessage are filled
        /// only by failures that carry them: share login, OneDrive, Google Drive, FTP and SFTP.
        /// logoutFromDevice tells the caller it holds a session to end later. It is true for a
        /// share mapped just for this call and for every FTP or SFTP success. A drive type the
        /// switch does not list returns null with error None.
        /// </summary>
        public static IStorageDevice OpenStorageDevice(string pathName, string driveLetter, MirrorCopyOptions.LocationDriveType driveType, string deviceId,
            string serverName, int serverPort, string accountName, string password, string authorizedUser, int ftpConnectionMode, StorageDevice.TlsProtocol sslProtocol, string privKeyFilePathName, string privKeyPassphrase,
            out bool logoutFromDevice, int maxCopyRetryCount, out OpenError error, out int errorCode, out string errorMessage)
        {
            logoutFromDevice = false;
            error = OpenError.None;
            errorCode = 0;
            errorMessage = null;
            IStorageDevice result = null;

            // A null result means no path was configured and an empty one means no drive letter;
            // the local case below reports them as DriveNotSpecified and DriveNotAvailable.
            string storageDevicePathName = PathNameToStorageDevicePathName(pathName, driveLetter);

            switch (driveType)
            {
                case MirrorCopyOptions.LocationDriveType.Unspecified:
                case MirrorCopyOptions.LocationDriveType.LocalOrNetwork:

                    if (string.IsNullOrEmpty(storageDevicePathName))
                    {
                        error = storageDevicePathName == null ? OpenError.DriveNotSpecified : OpenError.DriveNotAvailable;
                    }
                    else
                    {
                        // "E:\" for a drive letter ("/" on Mono), which Directory.Exists can probe.
                        // A path starting with \\ is checked by logging into its share instead.
                        string root = Path.GetPathRoot(storageDevicePathName);

                        if (!storageDevicePathName.StartsWith(@"\\") && !Directory.Exists(root))
                        {
                            error = OpenError.DriveNotAvailable;
                        }
                        else
                        {
                            bool proceed = true;
                            if (storageDevicePathName.StartsWith(@"\\"))
                            {
                                // Logs in to \\server\share only, not to the full path; only
                                // ErrorObtainingResource stops the open, and any other usage goes
                                // on to create the device.
                                NetworkShareAccesser.LoginNetworkShareResult loginResult = NetworkShareAccesser.LoginToNetworkShare(GetNetworkShare(storageDevicePathName), accountName, password);
                                if (loginResult.ResourceUsage == NetworkShareAccesser.LoginNetworkShareResult.NetworkResourceUsage.ErrorObtainingResource)
                                {
                                    error = OpenError.NetworkShareNotAccessible;
                                    errorCode = loginResult.ErrorCode;
                                    proceed = false;
                                }
                                if (loginResult.ResourceUsage == NetworkShareAccesser.LoginNetworkShareResult.NetworkResourceUsage.UseTemporaryResource)
                                {
                                    logoutFromDevice = true;
                                }
                            }
                            if (proceed)
                            {
                                // The device is built from the drive letter and the retry count,
                                // not from the full path.
                                result = new MassStorageDevice(driveLetter, maxCopyRetryCount);
                            }
                        }
                    }
                    break;

                case MirrorCopyOptions.LocationDriveType.MTPDevice:
                    ConditionalFileLogger.Log("Get all MTP devices");
                    // Enumerates every connected MTP device and looks for an exact match on the
                    // stored id; no match is reported as DriveNotAvailable.
                    IEnumerable<IDevice> mtpDevices = new DeviceManager().GetAllDevices();
                    ConditionalFileLogger.Log("Check if device " + deviceId + " is available");
                    IDevice device = mtpDevices.FirstOrDefault(d => d.Id == deviceId);
                    if (device == null)
                    {
                        ConditionalFileLogger.Log("MTP device is not available");
                        error = OpenError.DriveNotAvailable;
                    }
                    else
                    {
                        ConditionalFileLogger.Log("MTP device is available - Create PortableStorageDevice");
                        result = new PortableStorageDevice(device, device.Name);
                    }
                    break;

                case MirrorCopyOptions.LocationDriveType.OneDrive:
                    OneDriveStorageDevice oneDriveDevice = new OneDriveStorageDevice("OneDrive", accountName);
                    StorageDeviceOpenResult storageDeviceOpenResult = oneDriveDevice.Open();
                    // Only CouldNotAuthenticate is read as a lost account registration; any other
                    // state but Connected becomes DriveNotAvailable.
                    if (storageDeviceOpenResult.Status != ConnectStatus.Connected)
                    {
                        error = storageDeviceOpenResult.Status == ConnectStatus.CouldNotAuthenticate ? OpenError.AccountNotRegisteredAnymore : OpenError.DriveNotAvailable;
                        errorCode = storageDeviceOpenResult.ErrorCode;
                        errorMessage = storageDeviceOpenResult.ErrorMessage;
                    }
                    else
                    {
                        result = oneDriveDevice;
                    }
                    break;

                case MirrorCopyOptions.LocationDriveType.GoogleDrive:
                    GoogleDriveStorageDevice googleDriveDevice = new GoogleDriveStorageDevice("GoogleDrive", authorizedUser);
                    AuthenticateRequestResult googleAuthenticateResult = googleDriveDevice.Open();
                    // Any Google Drive state other than Success is reported as
                    // CouldNotAuthenticate.
                    if (googleAuthenticateResult.AuthState == SignInState.Success)
                    {
                        result = googleDriveDevice;
                    }
                    else
                    {
                        error = OpenError.CouldNotAuthenticate;
                        errorCode = googleAuthenticateResult.ErrorCode;
                        errorMessage = googleAuthenticateResult.ErrorMessage;
                    }
                    break;

                case MirrorCopyOptions.LocationDriveType.FTPServer:
                    FTPStorageDevice ftpStorageDevice = new FTPStorageDevice("FTP");
                    // On any state but Success the device is closed before the state is mapped;
                    // states not listed below become DriveNotAvailable.
                    AuthenticateRequestResult ftpAuthResult = ftpStorageDevice.Initialize(serverName, serverPort, accountName, password, ftpConnectionMode, sslProtocol);
                    if (ftpAuthResult.AuthState == SignInState.Success)
                    {
                        result = ftpStorageDevice;
                        logoutFromDevice = true;
                    }
                    else
                    {
                        ftpStorageDevice.Close();
                        switch (ftpAuthResult.AuthState)
                        {
                            case SignInState.AccountNotRegistered:
                            case SignInState.AuthenticationRequired:
                                error = OpenError.AccountNotRegisteredAnymore;
                                break;
                            case SignInState.CertificateError:
                                error = OpenError.UntrustedCertificate;
                                break;
                            case SignInState.TLSSecurityNotSupported:
                                error = OpenError.TLSNotSupported;
                                break;
                            case SignInState.CouldNotAuthenticate:
                                error = OpenError.CouldNotAuthenticate;
                                break;
                            default:
                                error = OpenError.DriveNotAvailable;
                                break;
                        }
                        errorCode = ftpAuthResult.ErrorCode;
                        errorMessage = ftpAuthResult.ErrorMessage;
                    }
                    break;

                case MirrorCopyOptions.LocationDriveType.SFTPServer:
                    SFTPStorageDevice sftpStorageDevice = new SFTPStorageDevice("SFTP");
                    // The device is given both the password and the private key file with its
                    // passphrase; a host key failure maps to UntrustedHostKey, and states not
                    // listed become DriveNotAvailable.
                    AuthenticateRequestResult sftpAuthResult = sftpStorageDevice.Initialize(serverName, serverPort, accountName, password, privKeyFilePathName, privKeyPassphrase);
                    if (sftpAuthResult.AuthState == SignInState.Success)
                    {
                        result = sftpStorageDevice;
                        logoutFromDevice = true;
                    }
                    else
                    {
                        switch (sftpAuthResult.AuthState)
                        {
                            case SignInState.AccountNotRegistered:
                            case SignInState.AuthenticationRequired:
                                error = OpenError.AccountNotRegisteredAnymore;
                                break;
                            case SignInState.HostKeyError:
                                error = OpenError.UntrustedHostKey;
                                break;
                            default:
                                error = OpenError.DriveNotAvailable;
                                break;
                        }
                        errorCode = sftpAuthResult.ErrorCode;
                        errorMessage = sftpAuthResult.ErrorMessage;
                    }
                    break;
            }
            return result;
        }

        /// <summary>
        /// With driveLetter E:, C:\Folder becomes E:\Folder; ?: keeps the path; a null path gives
        /// null and an empty drive letter an empty string, which OpenStorageDevice reads as not
        /// specified and not available.
        /// </summary>
        public static string PathNameToStorageDevicePathName(string path, string driveLetter)
        {
            if (path == null)
            {
                return null;
            }
            else if (string.IsNullOrEmpty(driveLetter))
            {
                return "";
            }
            else if (!driveLetter.Equals("?:"))
            {
                //  C:\Folder to drv:\Folder
                return driveLetter + path.Substring(2);
            }
            else
            {
                return path;
            }
        }

        /// <summary>
        /// For \\srv\share\dir, the slash found from index 2 is at 5 and the next at 11, so
        /// \\srv\share is returned. No slash after the share returns the whole path, none after the
        /// host returns null, and a path containing \DavWWWRoot\ comes back unchanged.
        /// </summary>
        public static string GetNetworkShare(string uncPathName)
        {
            if (uncPathName.Contains(@"\DavWWWRoot\"))
            {
                return uncPathName;
            }

            int pos = uncPathName.IndexOf(@"\", 2);
            if (pos != -1)
            {
                // the host name is between the 2 first slash
                pos = uncPathName.IndexOf(@"\", pos + 1);
                if (pos == -1)
                {
                    return uncPathName;
                }
                return uncPathName.Substring(0, pos);
            }

            return null;
        }

        /// <summary>
        /// On Windows, \\srv\share\x becomes \\?\UNC\srv\share\x. MTP and OneDrive paths pass
        /// unchanged, and every other drive type, Google Drive and the servers included, gets the
        /// \\?\ prefix, so C:\x becomes \\?\C:\x.
        /// </summary>
        public static string PathNameToDOSDevicePathName(string pathName, MirrorCopyOptions.LocationDriveType driveType)
        {
            if (pathName.StartsWith(@"\\"))
            {
                // Network UNC path; Mono has no \\?\ namespace and takes the path that
                // MONO_IOMAP makes of it (\\srv\share is /srv/share).
                return Path.DirectorySeparatorChar == '\\' ? @"\\?\UNC\" + pathName.Substring(2) : Path.GetFullPath(pathName);
            }

            switch (driveType)
            {
                case MirrorCopyOptions.LocationDriveType.MTPDevice:
                case MirrorCopyOptions.LocationDriveType.OneDrive:
                    return pathName;

                default:
                    // Mono has no \\?\ namespace and takes long paths as they are.
                    return Path.DirectorySeparatorChar == '\\' ? @"\\?\" + pathName : pathName;
            }
        }
    }
}
