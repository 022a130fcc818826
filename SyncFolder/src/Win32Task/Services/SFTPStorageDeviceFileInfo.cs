/*
 * Presents one SFTP file entry from SSH.NET through IStorageDeviceFileInfo, with the owning
 * SFTPStorageDevice carrying out remote delete and rename. The SftpFile from a directory listing
 * supplies name, length and write times, while hidden, system and read-only always read as false.
 * Each property getter first clears Error and, if reading throws, sets Error and an ErrorCode
 * mapped by FTPStorageDevice.ExceptionToErrorCode, so those two values reflect only the most
 * recent property read.
 */
using Renci.SshNet.Sftp;
using System;
using System.IO;

namespace SyncFolder.Win32Task.Services
{
    /// <summary>
    /// File view over an SSH.NET SftpFile. A null item gives Exists false with ItemNotFound (or the
    /// error passed in), and Name and the time getters then fail or fall back.
    /// </summary>
    public class SFTPStorageDeviceFileInfo : IStorageDeviceFileInfo
    {
        /// <summary>
        /// Listing entry behind Name, Length and the times; null when the file was not found.
        /// </summary>
        private SftpFile _fileItem;
        /// <summary>
        /// Device that performs Delete and Rename for this path.
        /// </summary>
        private SFTPStorageDevice _sftpStorageDevice;
        public bool Exists { get; }
        public bool Error { get; private set; }
        public StorageDeviceErrorCode ErrorCode { get; private set; }
        public string ErrorMessage { get; }

        public string PathName { get; }

        /// <summary>
        /// Throws NullReferenceException when no SftpFile is wrapped; Extension, built from Name,
        /// does the same.
        /// </summary>
        public string Name => _fileItem.Name;

        public bool Hidden
        {
            get
            {
                // Nothing in the try can throw, so the getter only clears Error and returns false.
                try
                {
                    Error = false;
                    return false;
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
                return false;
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
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
                return false;
            }
        }

        /// <summary>
        /// Always reads false; setting it sends nothing to the server and only clears Error.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                try
                {
                    Error = false;
                    return false;
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
                return false;
            }
            set
            {
                try
                {
                    Error = false;
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
            }
        }

        public string Extension => Path.GetExtension(Name);

        public FileLengthInfo Length
        {
            get
            {
                try
                {
                    Error = false;
                    // On failure a zero length is returned with Error and ErrorCode copied into
                    // the FileLengthInfo, so callers can tell a failed read from an empty file.
                    return new FileLengthInfo()
                    {
                        Length = _fileItem.Length
                    };
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                    return new FileLengthInfo()
                    {
                        Length = 0,
                        Error = true,
                        ErrorCode = ErrorCode,
                    };
                }
            }
        }

        public System.DateTime CreationTime
        {
            get
            {
                try
                {
                    Error = false;
                    // The creation time is the last write time; since LastWriteTime catches its
                    // own exceptions, a failed read shows up here as its noon 1 January 1970
                    // fallback.
                    return this.LastWriteTime;
                }
                catch (Exception ex)
                {
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                    Error = true;
                }
                return new DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public System.DateTime CreationTimeUtc
        {
            get
            {
                try
                {
                    Error = false;
                    return this.LastWriteTimeUtc;
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
                // ToUniversalTime treats this Unspecified fallback as local time, so the UTC
                // result depends on the machine's time zone.
                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        public System.DateTime LastWriteTime
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileItem.LastWriteTime;
                }
                catch (Exception ex)
                {
                    Error = true;
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                }
                return new DateTime(1970, 1, 1, 12, 0, 0);
            }
        }

        public System.DateTime LastWriteTimeUtc
        {
            get
            {
                try
                {
                    Error = false;
                    return _fileItem.LastWriteTimeUtc;
                }
                catch (Exception ex)
                {
                    ErrorCode = FTPStorageDevice.ExceptionToErrorCode(ex);
                    Error = true;
                }
                return new DateTime(1970, 1, 1, 12, 0, 0).ToUniversalTime();
            }
        }

        /// <summary>
        /// With an item, PathName defaults to the SFTP full name with '/' turned into '\', so
        /// /home/a.txt becomes \home\a.txt, and an explicit pathName takes precedence. Without an
        /// item, PathName stays null, so Delete and Rename would hand null to the device.
        /// </summary>
        public SFTPStorageDeviceFileInfo(SFTPStorageDevice sftpStorageDevice, SftpFile fileItem, string pathName = null, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.ItemNotFound)
        {
            _sftpStorageDevice = sftpStorageDevice;
            _fileItem = fileItem;

            if (fileItem != null)
            {
                PathName = pathName == null ? fileItem.FullName.Replace('/', '\\') : pathName;
                Exists = true;
                ErrorCode = StorageDeviceErrorCode.None;
            }
            else
            {
                Error = true;
                ErrorCode = errorCode;
                ErrorMessage = null;
            }
        }

        public StorageDeviceErrorCode Delete(out string errorMessage)
        {
            // Delegates to the device using PathName in the backslash form set by the constructor.
            return _sftpStorageDevice.DeleteFile(PathName, out errorMessage);
        }

        public StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage)
        {
            // Passes the current PathName and the new name to the device; this object's PathName
            // and Name are left unchanged.
            return _sftpStorageDevice.Rename(PathName, newName, out errorMessage);
        }
    }
}
