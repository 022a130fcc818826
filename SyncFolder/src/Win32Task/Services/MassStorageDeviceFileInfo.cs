/*
 * Wraps a FileInfo for one file on a local drive and exposes its attributes, size and timestamps
 * to the storage device interface. The attribute, size and time members catch exceptions. Each one
 * clears Error first; on an exception it sets Error, and ErrorCode via
 * MassStorageDevice.HResultErrorCode, then returns a fallback value, so Error describes only the
 * most recent access. Delete and Rename return an error code plus a message instead of throwing.
 */
using System;
using System.IO;

namespace SyncFolder.Win32Task.Services
{
    public class MassStorageDeviceFileInfo : IStorageDeviceFileInfo
    {
        /// <summary>
        /// Replaced by Rename during a case-only rename, so later calls act on the current name.
        /// </summary>
        private FileInfo _fileInfo;

        /// <summary>
        /// Captured once at construction and not refreshed after Delete or Rename.
        /// </summary>
        public Boolean Exists { get; }
        /// <summary>
        /// Set by the one-argument constructor on failure and overwritten by each guarded getter or
        /// setter.
        /// </summary>
        public Boolean Error { get; private set; }
        public StorageDeviceErrorCode ErrorCode { get; private set; }
        /// <summary>
        /// Only the one-argument constructor sets it; the guarded members record a code but no
        /// message.
        /// </summary>
        public String ErrorMessage { get; }
        public String PathName { get; }
        public string Name => _fileInfo.Name;

        public Boolean Hidden
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.Attributes.HasFlag(FileAttributes.Hidden);
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }

                return false;
            }
        }

        public Boolean System
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.Attributes.HasFlag(FileAttributes.System);
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }

                return false;
            }
        }

        public Boolean IsReadOnly
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.IsReadOnly;
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }

                return false;
            }
            set
            {
                try
                {
                    Error = false;
                    _fileInfo.IsReadOnly = value;
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }
            }
        }

        public string Extension => _fileInfo.Extension;

        public FileLengthInfo Length
        {
            get
            {
                try
                {
                    Error = false;
                    // On failure, Length 0 comes back with the Error flag and code inside the
                    // FileLengthInfo itself, so the caller can tell it apart from an empty file.
                    return new FileLengthInfo { Length = _fileInfo.Length };
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                    return new FileLengthInfo { Length = 0, Error = true, ErrorCode = ErrorCode};
                }
            }
        }

        public DateTime CreationTime
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.CreationTime;
                }
                catch (Exception e)
                {
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                    Error = true;
                }

                // Fallback when the time cannot be read: noon on 1 January 1970, local time; the
                // Utc getters convert that same local value to UTC.
                return new DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.CreationTimeUtc;
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }

                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.LastWriteTime;
                }
                catch (Exception e)
                {
                    Error = true;
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                }

                return new DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public DateTime LastWriteTimeUtc 
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileInfo.LastWriteTimeUtc;
                }
                catch (Exception e)
                {
                    ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                    Error = true;
                }

                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        /// <summary>
        /// Any exception from building the FileInfo, such as one for a malformed path, is kept in
        /// the error fields instead of being thrown, and Exists is then false.
        /// </summary>
        public MassStorageDeviceFileInfo(String pathName)
        {
            PathName = pathName;
            try
            {
                _fileInfo = new FileInfo(pathName);
                Exists = _fileInfo.Exists;
            }
            catch (Exception e)
            {
                Exists = false;
                Error = true;
                ErrorCode = MassStorageDevice.HResultErrorCode(e.HResult);
                ErrorMessage = e.Message;
            }
        }

        /// <summary>
        /// Takes a FileInfo already built by the caller, as MassStorageDevice.GetFile does; no
        /// exception is caught here.
        /// </summary>
        public MassStorageDeviceFileInfo(String pathName, FileInfo fileInfo)
        {
            PathName = pathName;
            _fileInfo = fileInfo;
            Exists = fileInfo.Exists;
        }

        public StorageDeviceErrorCode Delete(out String errorMessage)
        {
            errorMessage = null;
            try
            {
                _fileInfo.Delete();
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return MassStorageDevice.HResultErrorCode(e.HResult);
            }
        }

        public StorageDeviceErrorCode Rename(String newName, Boolean isCapitalizationRename, out String errorMessage)
        {
            // The new name stays in the file's current directory.
            string destinationPathName = _fileInfo.DirectoryName + @"\" + newName;
            try
            {
                // A change of letter case alone is done as two moves through a temporary name
                // ending in .SF-Rename, because on a case-insensitive file system the old and new
                // names refer to the same entry. If the second move fails, the file stays under
                // the temporary name and the error is returned.
                if (isCapitalizationRename)
                {
                    var tempName = destinationPathName + ".SF-Rename";
                    _fileInfo.MoveTo(tempName);
                    // The FileInfo is rebuilt for the temporary path so the second MoveTo starts
                    // from there.
                    _fileInfo = new FileInfo(tempName);
                }
                _fileInfo.MoveTo(destinationPathName);
                errorMessage = null;
                return StorageDeviceErrorCode.None;
            }
            catch (Exception e)
            {
                errorMessage = e.Message;
                return MassStorageDevice.HResultErrorCode(e.HResult);
            }
        }
    }
}
