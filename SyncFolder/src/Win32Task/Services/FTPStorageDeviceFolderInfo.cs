using FluentFTP;
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SyncFolder.Win32Task.Services
{
    public class FTPStorageDeviceFolderInfo : IStorageDeviceFolderInfo
    {
        /// <summary>
        /// Every listing, delete and rename goes through this device's connection.
        /// </summary>
        private FTPStorageDevice _ftpStorageDevice;
        private DateTime _creationTime, _lastWriteTime;

        public bool Exists { get; }
        public bool Error { get; }
        public StorageDeviceErrorCode ErrorCode { get; }
        public string ErrorMessage { get; set; }
        public string PathName { get; }
        public string Name => Path.GetFileName(PathName);
        public bool Hidden => false;
        public bool System => false;
        public bool ReparsePoint => false;

        public DateTime CreationTime
        {
            get
            {
                // A missing creation time falls back to the modification time.
                if (_creationTime == DateTime.MinValue)
                {
                    return LastWriteTime;
                }
                return _creationTime;
            }
            // Both setters go through the Utc forms, which store local time; ToLocalTime treats an
            // Unspecified-kind value as UTC and leaves a Local-kind value unchanged.
            set => CreationTimeUtc = value;
        }

        public DateTime CreationTimeUtc
        {
            get => _creationTime.ToUniversalTime();
            set => _creationTime = value.ToLocalTime();
        }

        public DateTime LastWriteTime
        {
            get => _lastWriteTime;
            set => LastWriteTimeUtc = value;
        }

        public DateTime LastWriteTimeUtc
        {
            get => _lastWriteTime.ToUniversalTime();
            set => _lastWriteTime = value.ToLocalTime();
        }

        /// <summary>
        /// Path.GetDirectoryName gives null for a root such as "\" and empty for a bare name, so
        /// only those count as root; "\docs" has the parent "\" and does not.
        /// </summary>
        public bool IsRootFolder => string.IsNullOrEmpty(Path.GetDirectoryName(PathName));

        public FTPStorageDeviceFolderInfo(FTPStorageDevice ftpStorageDevice, string pathName, DateTime creationTime, DateTime lastModified)
        {
            _ftpStorageDevice = ftpStorageDevice;
            // Stored with backslashes; the device converts back to '/' before each server call.
            PathName = pathName.Replace('/', '\\');
            CreationTime = creationTime;
            LastWriteTime = lastModified;
            Exists = true;
        }

        public FTPStorageDeviceFolderInfo(FTPStorageDevice ftpStorageDevice, string pathName, StorageDeviceErrorCode errorCode, string errorMessage, bool isError = false)
        {
            _ftpStorageDevice = ftpStorageDevice;
            PathName = pathName.Replace('/', '\\');
            Exists = false;
            // ItemNotFound is stored as None, so a missing folder shows Exists false with no error
            // code; isError marks real failures.
            ErrorCode = errorCode == StorageDeviceErrorCode.ItemNotFound ? StorageDeviceErrorCode.None : errorCode;
            ErrorMessage = errorMessage;
            Error = isError;
        }

        public bool HasSubFolders(out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            return false;
        }

        public bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            return false;
        }

        public IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFilePathNames, out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFileInfo> infoFiles = null;
            try
            {
                // "*" skips matching; any other pattern must match the whole name, ignoring case.
                bool hasPattern = !searchPattern.Equals("*");
                if (hasPattern)
                {
                    // Turns a wildcard into a regex: backslashes and special characters are
                    // escaped, then '*' becomes a lazy ".*?". For example "a*.txt" becomes
                    // "^a.*?\.txt$". '?' matches any one character.
                    searchPattern = searchPattern.Replace("\\", "\\\\").RegexReplace(@"([+|{[()^$#.])", "\\$1").Replace("?", ".").Replace("*", ".*?");
                    searchPattern = "^" + searchPattern + "$";
                }

                // A null result means the listing failed; errCode then carries GetListing's code,
                // and null is returned instead of an empty list.
                var files = _ftpStorageDevice.GetListing(PathName, out errCode);
                if (files is object)
                {
                    infoFiles = new List<IStorageDeviceFileInfo>();
                    char[] invalidPathChars = Path.GetInvalidPathChars();
                    foreach (var file in files)
                    {
                        if (file.Type == FtpFileSystemObjectType.File)
                        {
                            if (!hasPattern || Regex.Match(file.Name, searchPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled).Success)
                            {
                                if (file.Name.IndexOfAny(invalidPathChars) == -1)
                                {
                                    // Each entry gets its full backslash path under this folder.
                                    infoFiles.Add(new FTPStorageDeviceFileInfo(_ftpStorageDevice, file, Path.Combine(PathName, file.Name)));
                                }
                                else
                                {
                                    string fromDriveLabelToPath = ToFriendlyPathName(this.PathName);
                                    string fileNameWoInvalidChars = file.Name.ReplaceChars(invalidPathChars, "?");
                                    invalidFilePathNames.Add(new InvalidFileProperties { FilePathName = fromDriveLabelToPath + @"/" + fileNameWoInvalidChars, Error = InvalidFileProperties.InvalidFileError.InvalidFileName });
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Because infoFiles is created before the loop, an exception part way through
                // returns the entries gathered so far.
                errCode = e.HResult.HResultToErrorCode();
                this.ErrorMessage = e.Message;
            }
            return infoFiles;
        }

        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> infoFolders = null;
            try
            {
                bool hasPattern = !searchPattern.Equals("*");
                if (hasPattern)
                {
                    // Same wildcard-to-regex conversion as GetFiles.
                    searchPattern = searchPattern.Replace("\\", "\\\\").RegexReplace(@"([+|{[()^$#.])", "\\$1").Replace("?", ".").Replace("*", ".*?");
                    searchPattern = "^" + searchPattern + "$";
                }

                var folders = _ftpStorageDevice.GetListing(PathName, out errCode);
                if (folders is object)
                {
                    infoFolders = new List<IStorageDeviceFolderInfo>();
                    char[] invalidPathChars = Path.GetInvalidPathChars();
                    foreach (var folder in folders)
                    {
                        if (folder.Type == FtpFileSystemObjectType.Directory)
                        {
                            if (!hasPattern || Regex.Match(folder.Name, searchPattern, RegexOptions.IgnoreCase | RegexOptions.Compiled).Success)
                            {
                                if (folder.Name.IndexOfAny(invalidPathChars) == -1)
                                {
                                    // Listing dates are used as the server returned them, with now
                                    // as the fallback for missing ones.
                                    infoFolders.Add(new FTPStorageDeviceFolderInfo(_ftpStorageDevice, Path.Combine(PathName, folder.Name),
                                        folder.Created != DateTime.MinValue ? folder.Created : DateTime.Now,
                                        folder.Modified != DateTime.MinValue ? folder.Modified : DateTime.Now));
                                }
                                else
                                {
                                    string fromDriveLabelToPath = ToFriendlyPathName(this.PathName);
                                    string fileNameWoInvalidChars = folder.Name.ReplaceChars(invalidPathChars, "?");
                                    invalidFolderPathNames.Add(fromDriveLabelToPath + @"/" + fileNameWoInvalidChars);
                                }
                            }
                        }
                    }
                }
                else
                {
                    // After a failed listing, the device's LastError becomes this folder's
                    // ErrorMessage.
                    this.ErrorMessage = _ftpStorageDevice.LastError;
                }
            }
            catch (Exception e)
            {
                errCode = e.HResult.HResultToErrorCode();
                this.ErrorMessage = e.Message;
            }
            return infoFolders;
        }

        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
            return _ftpStorageDevice.DeleteDirectory(PathName, out errMsg);
        }

        public StorageDeviceErrorCode Rename(string newName, out string errorMessage)
        {
            // The new name stays in the same parent: "\a\b" renamed to "c" becomes "\a\c", sent to
            // the server as "/a/c".
            return _ftpStorageDevice.Rename(PathName, Path.Combine(Path.GetDirectoryName(PathName), newName), out errorMessage);
        }

        /// <summary>
        /// Moving is not available on FTP servers; callers get NotSupported and nothing happens.
        /// </summary>
        public StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage)
        {
            errorMessage = "";
            return StorageDeviceErrorCode.NotSupported;
        }

        private string ToFriendlyPathName(string pathName)
        {
            // Mode 2 is plain FTP and is shown as ftp, all other modes as ftps; the host part
            // comes from the device's Name, which Initialize sets to the host.
            string protocol = _ftpStorageDevice.FTPConnectionMode != 2 ? "ftps" : "ftp";
            return protocol + @"://" + _ftpStorageDevice.Name + @"/" + pathName.Replace('\\', '/');
        }
    }
}
