/*
 * Presents one SFTP directory through IStorageDeviceFolderInfo, storing its path in backslash form
 * and its times as cached UTC values. Listing methods fetch the directory from the owning
 * SFTPStorageDevice with GetListing, keep regular files or directories other than '.' and '..',
 * optionally match names against a wildcard converted to a regex, and wrap the rest as SFTP file
 * or folder views sharing the same device. Setting LastWriteTimeUtc, Delete and Rename are carried
 * out through the device; a failed listing returns null and leaves a message in ErrorMessage.
 */
using Renci.SshNet.Sftp;
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SyncFolder.Win32Task.Services
{
    public class SFTPStorageDeviceFolderInfo : IStorageDeviceFolderInfo
    {
        private SFTPStorageDevice _sftpStorageDevice;
        /// <summary>
        /// Cached times; only the last write time is sent to the server when set.
        /// </summary>
        private DateTime _creationTimeUtc;
        private DateTime _lastWriteTimeUtc;

        public bool Exists { get; }
        public bool Error { get; }
        public StorageDeviceErrorCode ErrorCode { get; }
        public string ErrorMessage { get; set; }

        public string PathName { get; }

        public string Name => Path.GetFileName(PathName);

        public bool Hidden => false;

        public bool System => false;

        public bool ReparsePoint => false;

        public DateTime CreationTime => this.CreationTimeUtc.ToLocalTime();

        /// <summary>
        /// Setting changes only the cached value; nothing is sent to the server.
        /// </summary>
        public DateTime CreationTimeUtc { get => _creationTimeUtc; set => _creationTimeUtc = value; }

        public DateTime LastWriteTime => this.LastWriteTimeUtc.ToLocalTime();

        public DateTime LastWriteTimeUtc
        {
            get => _lastWriteTimeUtc;
            set
            {
                _lastWriteTimeUtc = value;

                // The cache is set first, then the new time is written to the server through the
                // device.
                _sftpStorageDevice.SetLastWriteDateTimeUtc(PathName, _lastWriteTimeUtc);
            }
        }

        /// <summary>
        /// Root when the path has no parent: "\" gives a null directory name and is root, while
        /// "\data" gives "\" and is not.
        /// </summary>
        public bool IsRootFolder => string.IsNullOrEmpty(Path.GetDirectoryName(PathName));

        public SFTPStorageDeviceFolderInfo(SFTPStorageDevice sftpStorageDevice, string pathName, DateTime creationTimeUtc, DateTime lastModifiedUtc)
        {
            _sftpStorageDevice = sftpStorageDevice;
            // Paths are stored with backslashes so Path.Combine and Path.GetFileName treat them as
            // Windows paths, e.g. /data/in becomes \data\in.
            PathName = pathName.Replace('/', '\\');
            _creationTimeUtc = creationTimeUtc;
            _lastWriteTimeUtc = lastModifiedUtc;
            Exists = true;
        }
        /// <summary>
        /// Builds a view of a folder that does not exist. ItemNotFound is treated as no error, so a
        /// missing folder gives Exists false with Error false, while any other code sets Error
        /// true.
        /// </summary>
        public SFTPStorageDeviceFolderInfo(SFTPStorageDevice sftpStorageDevice, string pathName, StorageDeviceErrorCode errorCode, string errorMessage)
        {
            _sftpStorageDevice = sftpStorageDevice;
            PathName = pathName.Replace('/', '\\');
            Exists = false;
            ErrorCode = errorCode == StorageDeviceErrorCode.ItemNotFound ? StorageDeviceErrorCode.None : errorCode;
            Error = ErrorCode != StorageDeviceErrorCode.None;
            ErrorMessage = errorMessage;
        }

        public bool HasSubFolders(out StorageDeviceErrorCode errCode)
        {
            errCode = StorageDeviceErrorCode.None;
            return false;
        }

        /// <summary>
        /// True when the listing holds any regular file. errCode is overwritten by each nested
        /// call, so after the loop it reflects the last subfolder checked; a null listing yields
        /// false with the code from GetListing.
        /// </summary>
        public bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode)
        {
            var listings = _sftpStorageDevice.GetListing(PathName, out errCode);
            if (listings != null)
            {
                if (listings.Any(i => i.IsRegularFile == true))
                    return true;
                // With AllDirectories, the files of the subfolders count as well.
                if (searchOption == SearchOption.AllDirectories)
                    foreach (var item in listings.Where(i => i.IsDirectory && i.Name != "." && i.Name != ".."))
                        if (new SFTPStorageDeviceFolderInfo(_sftpStorageDevice, item.FullName, item.LastWriteTimeUtc, item.LastWriteTimeUtc).HasFiles(searchOption, out errCode))
                            return true;
            }

            return false;
        }

        public IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFilePathNames, out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFileInfo> listFiles = null;
            try
            {
                // Only a pattern of exactly "*" skips filtering; a null pattern throws here and
                // ends in the catch.
                bool isPattern = !searchPattern.Equals("*");
                if (isPattern)
                {
                    // This turns a wildcard into a regex. Backslashes and regex metacharacters are
                    // escaped first, then each '*' becomes a lazy ".*?". For example, "a.b*"
                    // becomes "^a\.b.*?$". A '?' matches any one character.
                    searchPattern = searchPattern.Replace("\\", @"\\").RegexReplace(@"([+|{[()^$#.])", @"\$1").Replace("?", ".").Replace("*", ".*?");
                    // The anchors make the match cover the whole name, so "a*" accepts "abc" but
                    // not "cab".
                    searchPattern = "^" + searchPattern + "$";
                }
                var listings = _sftpStorageDevice.GetListing(PathName, out errCode);
                if (listings != null)
                {
                    // The list is created only when a listing came back, so a failed listing
                    // returns null, not an empty list.
                    listFiles = new List<IStorageDeviceFileInfo>();
                    char[] invalidFilePathChars = global::System.IO.Path.GetInvalidPathChars();
                    foreach (var item in listings)
                    {
                        if (item.IsRegularFile == true)
                        {
                            // Matching ignores case, so "*.TXT" also accepts "a.txt".
                            if (!isPattern || Regex.Match(item.Name, searchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase).Success)
                            {
                                if (item.Name.IndexOfAny(invalidFilePathChars) == -1)
                                {
                                    listFiles.Add(new SFTPStorageDeviceFileInfo(this._sftpStorageDevice, item, global::System.IO.Path.Combine(PathName, item.Name)));
                                }
                                else
                                {
                                    string pathName = this.ToFriendlyPathName(PathName);
                                    var fileName = item.Name.ReplaceChars(invalidFilePathChars, "?");
                                    invalidFilePathNames.Add(new InvalidFileProperties()
                                    {
                                        FilePathName = pathName + "/" + fileName,
                                        Error = InvalidFileProperties.InvalidFileError.InvalidFileName
                                    });
                                }
                            }
                        }
                    }
                }
                else
                {
                    // GetListing returned null; the device's LastError is kept for the caller.
                    this.ErrorMessage = _sftpStorageDevice.LastError;
                }
            }
            catch (Exception ex)
            {
                // The exception's HResult is mapped to a storage error code; the list built so
                // far, or null if it was not yet created, is returned.
                errCode = Win32Helper.HResultToErrorCode(ex.HResult);
                this.ErrorMessage = ex.Message;
            }
            return listFiles;
        }

        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> listFolders = null;
            try
            {
                bool isPattern = !searchPattern.Equals("*");
                if (isPattern)
                {
                    // Same wildcard-to-regex conversion as in GetFiles, anchored to the whole
                    // name.
                    searchPattern = searchPattern.Replace("\\", @"\\").RegexReplace(@"([+|{[()^$#.])", @"\$1").Replace("?", ".").Replace("*", ".*?");
                    searchPattern = "^" + searchPattern + "$";
                }
                var listings = _sftpStorageDevice.GetListing(this.PathName, out errCode);
                if (listings != null)
                {
                    listFolders = new List<IStorageDeviceFolderInfo>();
                    char[] invalidFilePathChars = global::System.IO.Path.GetInvalidPathChars();
                    foreach (var item in listings)
                    {
                        if (item.IsDirectory)
                        {
                            // Skips '.' and '..' so the folder itself and its parent are not
                            // returned as children.
                            if ((item.Name != ".") && (item.Name != ".."))
                            {
                                if (!isPattern || Regex.Match(item.Name, searchPattern, RegexOptions.Compiled | RegexOptions.IgnoreCase).Success)
                                {
                                    if (item.Name.IndexOfAny(invalidFilePathChars) == -1)
                                    {
                                        // The entry's write time fills both the creation time and
                                        // the last write time of the child view.
                                        listFolders.Add(new SFTPStorageDeviceFolderInfo(this._sftpStorageDevice, global::System.IO.Path.Combine(this.PathName, item.Name),
                                            item.LastWriteTimeUtc, item.LastWriteTimeUtc));
                                    }
                                    else
                                    {
                                        string pathName = this.ToFriendlyPathName(PathName);
                                        var folderName = item.Name.ReplaceChars(invalidFilePathChars, "?");
                                        invalidFolderPathNames.Add(pathName + "/" + folderName);
                                    }
                                }
                            }
                        }
                    }
                }
                else
                {
                    this.ErrorMessage = _sftpStorageDevice.LastError;
                }
            }
            catch (Exception ex)
            {
                errCode = Win32Helper.HResultToErrorCode(ex.HResult);
                this.ErrorMessage = ex.Message;
            }
            return listFolders;
        }

        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
            // Deletion, recursive or not, is left to the device.
            return _sftpStorageDevice.DeleteDirectory(recursive, PathName, out errMsg);
        }

        public StorageDeviceErrorCode Rename(string newName, out string errorMessage)
        {
            // This object's PathName is not updated after a rename.
            return _sftpStorageDevice.Rename(PathName, newName, out errorMessage);
        }

        public StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage)
        {
            // SFTP folders cannot be moved through this view; callers always get NotSupported and
            // a fixed message.
            errorMessage = "Move not supported";
            return StorageDeviceErrorCode.NotSupported;
        }

        private string ToFriendlyPathName(string pathName)
        {
            return "sftp://" + _sftpStorageDevice.Name + pathName.Replace('\\', '/');
        }
    }
}
