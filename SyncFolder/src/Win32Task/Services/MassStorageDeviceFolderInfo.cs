/*
 * Wraps a DirectoryInfo for one folder on a local drive and serves the folder side of the storage
 * device interface: attributes and timestamps, emptiness checks, listing of files and subfolders,
 * and delete, rename and move. Listing goes through FileExt helpers that return an HResult.
 * Entries whose names contain invalid path characters are not wrapped; they go to the caller's
 * list under a readable path built by ToFriendlyPathName. Failures become a StorageDeviceErrorCode
 * via MassStorageDevice.HResultErrorCode, and the text goes to ErrorMessage, which each operation
 * overwrites. The time getters and setters swallow exceptions, while the attribute getters let
 * them through.
 */
using SyncFolder.Win32Task.Extensions;
using SyncFolder.Win32Task.Helpers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyncFolder.Win32Task.Services
{
    public class MassStorageDeviceFolderInfo : IStorageDeviceFolderInfo
    {
        /// <summary>
        /// Null when the object was built with isError set, or when the DirectoryInfo constructor
        /// threw.
        /// </summary>
        protected DirectoryInfo _dirInfo;

        /// <summary>
        /// Read once at construction; false for error objects.
        /// </summary>
        public bool Exists { get; }
        /// <summary>
        /// Error and ErrorCode are fixed at construction; later failures update only ErrorMessage
        /// and the returned errCode.
        /// </summary>
        public bool Error { get; }
        public StorageDeviceErrorCode ErrorCode { get; }
        public String ErrorMessage { get; set; }
        public String PathName { get; private set; }

        public string Name => _dirInfo.Name;

        /// <summary>
        /// Unlike the time properties, these are not guarded, so a failed attribute read throws to
        /// the caller.
        /// </summary>
        public bool Hidden => _dirInfo.Attributes.HasFlag(FileAttributes.Hidden);
        public bool System => _dirInfo.Attributes.HasFlag(FileAttributes.System);
        public bool ReparsePoint => _dirInfo.Attributes.HasFlag(FileAttributes.ReparsePoint);

        public DateTime CreationTime 
        { 
            get
            {
                try
                {
                    return _dirInfo.CreationTime;
                }
                catch (Exception) { }
                // Fallback when the time cannot be read: noon on 1 January 1970, local time; the
                // Utc getters return the same value converted to UTC.
                return new DateTime(1970, 1, 1, 12, 0,0);

            }
            // Setters are best effort: a failure is dropped without touching ErrorMessage.
            set
            {
                try
                {
                    _dirInfo.CreationTime = value;
                }
                catch (Exception) {}
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                try
                {
                    return _dirInfo.CreationTimeUtc;
                }
                catch (Exception) { }
                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
            set
            {
                try
                {
                    _dirInfo.CreationTimeUtc = value;
                }
                catch (Exception) {}
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                try
                {
                    return _dirInfo.LastWriteTime;
                }
                catch (Exception) { }
                return new DateTime(1970, 1, 1, 12, 0, 0);
            }
            set
            {
                try
                {
                    _dirInfo.LastWriteTime = value;
                }
                catch (Exception) {}
            }
        }

        public DateTime LastWriteTimeUtc 
        {
            get
            {
                try
                {
                    return _dirInfo.LastWriteTimeUtc;
                }
                catch (Exception) { }
                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
            set
            {
                try
                {
                    _dirInfo.LastWriteTimeUtc = value;
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// True only when a parent exists and its Name is the empty string; a drive root such as
        /// C:\ has no parent, so it gives false.
        /// </summary>
        public Boolean IsRootFolder { get { return ((_dirInfo.Parent != null) && (_dirInfo.Parent.Name == "")); } }

        /// <summary>
        /// With isError false, the DirectoryInfo is built and Exists is read; a failure there turns
        /// the object into an error object and is logged. With isError true, as DirectoryCreate
        /// passes after a failure, the given code and message are kept and no DirectoryInfo is
        /// built.
        /// </summary>
        public MassStorageDeviceFolderInfo(String pathName, bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None, String errorMessage = null)
        {
            PathName = pathName;
            Error = isError;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
            if (!isError)
            {
                try
                {
                    _dirInfo = new DirectoryInfo(pathName);
                    Exists = _dirInfo.Exists;
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                    ErrorMessage = e.Message;
                    ConditionalFileLogger.Log(string.Format("MassStorageDeviceFolderInfo - Exception {0} when creating DirectoryInfo for {1}. {2}", e.HResult, pathName, e.Message));
                }
            }
        }

        public Boolean IsEmpty(out StorageDeviceErrorCode errCode)
        {
            try
            {
                errCode = StorageDeviceErrorCode.None;
                // Any() stops at the first entry, so a large folder is not fully enumerated. On
                // failure false is returned, and the caller can tell that apart from a non-empty
                // folder only through errCode.
                return !Directory.EnumerateFileSystemEntries(PathName).Any();
            }
            catch (Exception e)
            {
                errCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = e.Message;
            }

            return false;
        }

        public Boolean HasSubFolders(out StorageDeviceErrorCode errCode)
        {
            IEnumerable<String> dirsList = null;
            try
            {
                // dirsList stays null when the enumeration cannot be started, and the result is
                // then false.
                dirsList = Directory.EnumerateDirectories(this.PathName);
                errCode = StorageDeviceErrorCode.None;
                ErrorMessage = null;
            }
            catch (Exception e)
            {
                errCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = e.Message;
            }

            return (dirsList != null) && dirsList.Any<String>();
        }

        public Boolean HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode)
        {
            try
            {
                // searchOption decides whether files in subfolders count; Any() stops at the first
                // match.
                var filesList = _dirInfo.EnumerateFiles("*.*", searchOption);
                errCode = StorageDeviceErrorCode.None;
                ErrorMessage = null;
                return filesList.Any<FileInfo>();
            }
            catch (Exception e)
            {
                errCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = e.Message;
            }

            return false;
        }

        /// <summary>
        /// Returns null when the listing fails, with errCode set and an ErrorMessage made of the
        /// HResult as eight hex digits, a dash and the text. On success it returns a list, possibly
        /// empty, and errCode None.
        /// </summary>
        public IEnumerable<IStorageDeviceFileInfo> GetFiles(String searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFilePathNames, out StorageDeviceErrorCode errCode)
        {
            int hResult;
            string errMsg;
            IList<IStorageDeviceFileInfo> files = null;

            errMsg = ErrorMessage = null;
            errCode = StorageDeviceErrorCode.None;
            try
            {
                var fileNames = FileExt.DirectoryGetFileNames(PathName, searchPattern, out hResult, out errMsg);

                if (hResult == 0)
                {
                    var invalidChars = Path.GetInvalidPathChars();
                    files = new List<IStorageDeviceFileInfo>();

                    foreach (var fn in fileNames)
                    {
                        // A name holding any character from Path.GetInvalidPathChars is left out
                        // of the result and added to invalidFilePathNames, with each such
                        // character shown as '?'. For a PathName of \\?\C:\data, that entry is
                        // reported as C:\data\ followed by the cleaned name.
                        if (fn.IndexOfAny(invalidChars) == -1)
                        {
                            files.Add(new MassStorageDeviceFileInfo(Path.Combine(PathName, fn)));
                        }
                        else
                        {
                            var parentFriendlyPathName = ToFriendlyPathName(PathName);
                            var fileName = fn.ReplaceChars(invalidChars, "?");
                            invalidFilePathNames.Add(new InvalidFileProperties() { FilePathName = parentFriendlyPathName + "\\" + fileName, Error = InvalidFileProperties.InvalidFileError.InvalidFileName});
                        }
                    }

                }
                else
                {
                    errCode = MassStorageDevice.HResultErrorCode(hResult);
                    ErrorMessage = string.Format("0x{0:X8} - {1}", hResult, errMsg);
                }
            }
            catch (Exception e)
            {
                errCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = string.Format("0x{0:X8} - {1}", e.HResult, e.Message);
            }

            return files;
        }

        /// <summary>
        /// Works like GetFiles: null on failure, a list on success, and names with invalid path
        /// characters reported as plain strings with '?' in their place.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(String searchPattern, SearchOption searchOption, IList<String> invalidFolderPathNames, out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> dirs = null;
            try
            {
                int hResult;
                String errMsg;
                var folderNames = FileExt.DirectoryGetFolderNames(PathName, out hResult, out errMsg);

                if (hResult == 0)
                {
                    var invalidChars = Path.GetInvalidPathChars();
                    dirs = new List<IStorageDeviceFolderInfo>();
                    foreach (var fn in folderNames)
                    {
                        if (fn.IndexOfAny(invalidChars) == -1)
                        {
                            dirs.Add(new MassStorageDeviceFolderInfo(Path.Combine(PathName, fn)));
                        }
                        else
                        {
                            var parentFriendlyPathName = ToFriendlyPathName(PathName);
                            var folderName = fn.ReplaceChars(invalidChars, "?");
                            invalidFolderPathNames.Add(parentFriendlyPathName + "\\" + folderName);
                        }
                    }

                    // errCode is assigned on every branch, so the out parameter is always set
                    // before returning.
                    errCode = StorageDeviceErrorCode.None;
                }
                else
                {
                    errCode = MassStorageDevice.HResultErrorCode(hResult);
                    ErrorMessage = string.Format("0x{0:X8} - {1}", hResult, errMsg);
                }

            }
            catch (Exception e)
            {
                errCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = string.Format("0x{0:X8} - {1}", e.HResult, e.Message);
            }

            return dirs;
        }

        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
            FileAttributes attributes = 0;
            try
            {
                // A read-only attribute on the folder would block its deletion. Only this folder's
                // attributes are reset, not those of its contents; a failed delete puts them back.
                attributes = _dirInfo.Attributes;
                _dirInfo.Attributes = FileAttributes.Normal;
                _dirInfo.Delete(recursive);
                errMsg = null;
                ErrorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                // attributes stays 0 when reading it threw, and then nothing is put back; the old
                // value is restored only if the folder still exists.
                if (attributes != 0 && Directory.Exists(_dirInfo.FullName))
                {
                    try
                    {
                        _dirInfo.Attributes = attributes;
                    }
                    catch (Exception) { }
                }
                var invalidChars = Path.GetInvalidPathChars();
                // Characters invalid in paths are replaced with '?' in the message, and the same
                // text goes to both errMsg and ErrorMessage.
                ErrorMessage = errMsg = e.Message.ReplaceChars(invalidChars, "?");
                return MassStorageDevice.HResultErrorCode(e.HResult);
            }
        }

        public StorageDeviceErrorCode Rename(String newName, out String errorMessage)
        {
            // The new name is placed in the parent directory of PathName; Move does the work and
            // maps any failure.
            var destinationPathName = Path.GetDirectoryName(PathName) + @"\" + newName;
            return Move(destinationPathName, out errorMessage);
        }

        public StorageDeviceErrorCode Move(String destinationPathName, out String errorMessage)
        {
            try
            {
                // DirectoryInfo.MoveTo throws when the destination already exists, so that case
                // returns the code mapped from the exception's HResult.
                _dirInfo.MoveTo(destinationPathName);
                errorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return MassStorageDevice.HResultErrorCode(e.HResult);
            }
        }

        /// <summary>
        /// Turns a long-path form into the everyday form for messages. \\?\C:\data loses its prefix
        /// and becomes C:\data; \\?\UNC\srv\share becomes \\srv\share, with UNC replaced by a
        /// leading backslash.
        /// </summary>
        private String ToFriendlyPathName(String pathName)
        {
            // Only long-path names are changed; a plain share path such as "\\srv\share" stays.
            if (pathName.StartsWith(@"\\?\"))
            {
                // Substring(2) drops the two leading backslashes, and the next check removes the
                // remaining '?\'.
                var dosDevicePath = pathName.Substring(2);
                if (dosDevicePath.StartsWith(@"?\"))
                {
                    dosDevicePath = dosDevicePath.Substring(2);
                }
                if (dosDevicePath.StartsWith("UNC"))
                {
                    return @"\" + dosDevicePath.Substring(3);
                }
                else
                {
                    return dosDevicePath;
                }
            }

            return pathName;
        }
    }
}
