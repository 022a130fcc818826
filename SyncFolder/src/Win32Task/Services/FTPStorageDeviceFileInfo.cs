/*
 * Wraps one FluentFTP listing entry as an IStorageDeviceFileInfo. Name, size and times are read
 * from the listed item, while delete and rename are handed to the owning FTPStorageDevice by the
 * stored PathName. Getters that can fail clear Error first, and on an exception they set Error and
 * map the exception through FTPStorageDevice.ExceptionToErrorCode, so a caller checks Error after
 * each read. Hidden, System and IsReadOnly report false for every entry. A second constructor
 * builds an entry that stands for a file that could not be listed.
 */
using System;

namespace SyncFolder.Win32Task.Services
{
    public class FTPStorageDeviceFileInfo : IStorageDeviceFileInfo
    {
        /// <summary>
        /// The listed entry that Name, Length and the time properties read from; the error
        /// constructor leaves it null.
        /// </summary>
        FluentFTP.FtpListItem _fileItem;
        /// <summary>
        /// The device that carries out Delete and Rename for this entry.
        /// </summary>
        FTPStorageDevice _ftpStorageDevice;

        /// <summary>
        /// True only through the listing constructor; the error constructor leaves it false.
        /// </summary>
        public bool Exists { get; }
        /// <summary>
        /// Each getter that can fail resets this to false before reading, so it reflects the most
        /// recent read rather than the whole object.
        /// </summary>
        public bool Error { get; private set; }
        public StorageDeviceErrorCode ErrorCode { get; private set; }

        public string ErrorMessage { get; }
        public string Name
        {
            get
            {
                return _fileItem.Name;
            }
        }
        /// <summary>
        /// Always uses backslashes when taken from the FTP full name or from the error constructor,
        /// but a pathName passed to the listing constructor is kept exactly as given.
        /// </summary>
        public string PathName { get; }

        public bool Hidden
        {
            get
            {
                try
                {
                    Error = false;
                    return false;
                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    return false;
                }
            }
        }
        public bool System
        {
            get
            {
                try
                {
                    Error = false;
                    return false;
                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    return false;
                }
            }
        }
        public bool IsReadOnly
        {
            get
            {
                try
                {
                    Error = false;
                    return false;
                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    return false;
                }
            }
            set
            {
                try
                {
                    Error = false;
                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                }
            }
        }
        public string Extension
        {
            get
            {
                // Taken from Name, so "report.tar.gz" gives ".gz".
                return global::System.IO.Path.GetExtension(Name);
            }
        }

        public FileLengthInfo Length
        {
            get
            {
                try
                {
                    Error = false;
                    // On failure the returned FileLengthInfo carries Error, the mapped ErrorCode
                    // and a length of 0, so a caller can check either this object or the result.
                    return new FileLengthInfo()
                    {
                        Length = _fileItem.Size,
                    };
                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    return new FileLengthInfo()
                    {
                        Length = 0,
                        Error = true,
                        ErrorCode = ErrorCode
                    };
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
                    // When the listing gave no creation time, Created is DateTime.MinValue and the
                    // modification time stands in; going through LastWriteTime resets Error again.
                    return _fileItem.Created == DateTime.MinValue ? LastWriteTime : _fileItem.Created.ToLocalTime();
                }
                catch (Exception exc)
                {
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    Error = true;
                }
                // Fallback reached only after an exception: noon, 1 January 1970, with
                // DateTimeKind Unspecified.
                return new global::System.DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public DateTime CreationTimeUtc
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileItem.Created == DateTime.MinValue ? LastWriteTimeUtc : _fileItem.Created.ToUniversalTime();

                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                }
                // ToUniversalTime treats the unspecified fallback as local time, so this value is
                // shifted by the machine's UTC offset.
                return new global::System.DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        public DateTime LastWriteTime
        {
            get
            {
                try
                {
                    Error = false;
                    // ToLocalTime leaves a Local-kind value unchanged and converts Utc or
                    // Unspecified ones.
                    return _fileItem.Modified.ToLocalTime();

                }
                catch (Exception exc)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                }
                return new global::System.DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public DateTime LastWriteTimeUtc
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileItem.Modified.ToUniversalTime();

                }
                catch (Exception exc)
                {
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(exc);
                    Error = true;
                }
                return new global::System.DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        public FTPStorageDeviceFileInfo(FTPStorageDevice ftpStorageDevice, FluentFTP.FtpListItem fileItem, string pathName = null)
        {
            _ftpStorageDevice = ftpStorageDevice;
            _fileItem = fileItem;
            // Without an explicit pathName, the FTP full name becomes a backslash path, so
            // "/data/a.txt" becomes "\data\a.txt".
            PathName = pathName == null ? fileItem.FullName.Replace('/', '\\') : pathName;
            Exists = true;
            ErrorCode = StorageDeviceErrorCode.None;
        }

        /// <summary>
        /// Builds a placeholder for a file that could not be read: Exists stays false and ErrorCode
        /// is the errorCode passed, or ItemNotFound when None is passed (the file was not found).
        /// </summary>
        public FTPStorageDeviceFileInfo(string pathName, StorageDeviceErrorCode errorCode, string errorMessage)
        {
            this.PathName = pathName.Replace('/', '\\');
            // Error starts true, so callers that check Error before Exists treat the entry as
            // failed.
            this.Error = true;
            this.ErrorCode = errorCode == StorageDeviceErrorCode.None ? StorageDeviceErrorCode.ItemNotFound : errorCode;
            this.ErrorMessage = errorMessage;
        }

        public StorageDeviceErrorCode Delete(out string errorMessage)
        {
            // Works from PathName alone, so it does not need the listed item.
            return _ftpStorageDevice.DeleteFile(PathName, out errorMessage);
        }

        /// <summary>
        /// isCapitalizationRename is not used; every rename goes straight to the FTP device, within
        /// the file's folder.
        /// </summary>
        public StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage)
        {
            // The new name is joined to PathName's folder: "\data\a.txt" renamed to "b.txt"
            // targets "\data\b.txt".
            return _ftpStorageDevice.Rename(PathName, global::System.IO.Path.Combine(global::System.IO.Path.GetDirectoryName(PathName), newName), out errorMessage);
        }
    }
}
