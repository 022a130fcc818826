/*
 * Wraps portable-device objects as the file and folder entries that the sync code reads through
 * IStorageDeviceFileInfo and IStorageDeviceFolderInfo. Each wrapper keeps the device object and a
 * path string built by its parent folder. Exists only tells whether an object was given, and most
 * properties read that object live. Folder listings create child wrappers whose paths extend the
 * parent's. Device result codes become StorageDeviceErrorCode values through
 * PortableStorageDevice.HResultErrorCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using PodcastUtilities.PortableDevices;

namespace SyncFolder.Win32Task.Services {
    public class PortableStorageDeviceFileInfo : IStorageDeviceFileInfo {
        /// <summary>
        /// Null when the entry does not exist; Name, Hidden, Length and the times read it directly,
        /// so use them only while Exists is true.
        /// </summary>
        private IDeviceObject _wpdFile = null;

        public bool Exists { get; private set; }
        public bool Error { get; private set; }
        public StorageDeviceErrorCode ErrorCode { get; private set; }
        public string ErrorMessage { get; private set; }
        public string PathName { get; private set; }

        public string Name { get { return _wpdFile.Name; } }

        public bool Hidden { get { return _wpdFile.IsHidden; } }

        public bool System { get { return _wpdFile.IsSystem; } }

        public bool IsReadOnly { 
            // The device's CanDelete flag is used as the inverse of read-only.
            get { return !_wpdFile.CanDelete; }
            set { _wpdFile.CanDelete = !value; }
        }

        public string Extension { get { return Path.GetExtension(_wpdFile.Name); } }

        public FileLengthInfo Length {
            get { return new FileLengthInfo { Length = _wpdFile.Length }; }
        }

        public DateTime CreationTime { 
            // A device that reports no creation date (DateTime.MinValue) gets its last write time
            // instead, so a missing creation date shows as the last write time here and in
            // CreationTimeUtc.
            get { return _wpdFile.CreationTime == DateTime.MinValue ? LastWriteTime : _wpdFile.CreationTime; }
        }

        public DateTime CreationTimeUtc {
            get { return CreationTime.ToUniversalTime(); }
        }

        public DateTime LastWriteTime { 
            get { return _wpdFile.LastWriteTime;  }
        }

        public DateTime LastWriteTimeUtc { 
            get { return _wpdFile.LastWriteTime.ToUniversalTime();  }
        }

        /// <summary>
        /// To describe a lookup that failed, pass a null object together with isError and an error
        /// code; the error fields are only stored and are not checked against the object.
        /// </summary>
        public PortableStorageDeviceFileInfo(string pathName, IDeviceObject wpdFile, bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None, string errorMessage = null)
        {
            PathName = pathName;
            _wpdFile = wpdFile;
            Exists = wpdFile != null;
            Error = isError;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public StorageDeviceErrorCode Delete(out string errorMessage)
        {
            errorMessage = null;
            _wpdFile.Delete(false);
            return StorageDeviceErrorCode.None;
        }

        public StorageDeviceErrorCode Rename(string newName, bool isCapitalizationRename, out string errorMessage)
        {
            errorMessage = "";
            // A false result from the device's Rename is reported as NotAllowed; the message is
            // empty in either case.
            bool success = _wpdFile.Rename(newName);
            return success ? StorageDeviceErrorCode.None : StorageDeviceErrorCode.NotAllowed;
        }
    }

    public class PortableStorageDeviceFolderInfo : IStorageDeviceFolderInfo {
        IDeviceObject _wpdFolder = null;
        public bool Exists { get; private set; }
        public bool Error { get; private set; }
        public StorageDeviceErrorCode ErrorCode { get; private set; }
        public string ErrorMessage { get; set; }
        public string PathName { get; private set; }

        public string Name { get { return _wpdFolder.Name; } }

        public bool Hidden { get {  return _wpdFolder.IsHidden; } }

        public bool System { get {  return _wpdFolder.IsSystem; } }

        public bool ReparsePoint { get { return false; }}

        public bool IsRootFolder { get { return false; } }

        public DateTime CreationTime { 
            get { return _wpdFolder.CreationTime == DateTime.MinValue ? LastWriteTime : _wpdFolder.CreationTime; }
            set { _wpdFolder.CreationTime = value; }
        }

        public DateTime CreationTimeUtc { 
            get { return CreationTime.ToUniversalTime(); }
            // The setters convert UTC to local time before storing, because the getters treat the
            // device object's times as local and convert them back with ToUniversalTime.
            set { _wpdFolder.CreationTime = value.ToLocalTime(); }
        }

        public DateTime LastWriteTime { 
            get { return _wpdFolder.LastWriteTime; }
            set { _wpdFolder.LastWriteTime = value; }
        }

        public DateTime LastWriteTimeUtc { 
            get { return _wpdFolder.LastWriteTime.ToUniversalTime(); }
            set { _wpdFolder.LastWriteTime = value.ToLocalTime(); }
        }

        public PortableStorageDeviceFolderInfo(string pathName, IDeviceObject wpdFolder, bool isError = false, StorageDeviceErrorCode errorCode = StorageDeviceErrorCode.None, string errorMessage = null)
        {
            _wpdFolder = wpdFolder;
            PathName = pathName;
            Exists = wpdFolder != null;
            Error = isError;
            ErrorCode = errorCode;
            ErrorMessage = errorMessage;
        }

        public bool HasSubFolders(out StorageDeviceErrorCode errCode) {
            int result;
            Int32 foldersCount = _wpdFolder.GetFoldersCount(out result);
            errCode = PortableStorageDevice.HResultErrorCode(result);
            // Any non-zero count means true; the device's result code is translated separately, so
            // callers should check errCode before trusting a false.
            return foldersCount != 0;
        }

        public bool HasFiles(SearchOption searchOption, out StorageDeviceErrorCode errCode) {
            int result;
            // The device call takes a top-level-only flag, so TopDirectoryOnly maps to true and
            // AllDirectories to false.
            bool hasFiles = _wpdFolder.HasFiles(searchOption == SearchOption.TopDirectoryOnly, out result);
            errCode = PortableStorageDevice.HResultErrorCode(result);
            return hasFiles;
        }

        public IEnumerable<IStorageDeviceFolderInfo> GetDirectories(string searchPattern, SearchOption searchOption, IList<string> invalidFolderPathNames, out StorageDeviceErrorCode errCode) {
            IList<IStorageDeviceFolderInfo> result = new List<IStorageDeviceFolderInfo>();

            int hResult;
            IEnumerable<IDeviceObject> folders = _wpdFolder.GetFolders(searchPattern, out hResult);
            errCode = PortableStorageDevice.HResultErrorCode(hResult);
            if (folders != null) {
                foreach (IDeviceObject wpdFolder in folders) {
                    // Each child's path is this PathName, a backslash and the child's name:
                    // "Card\DCIM" and "Camera" give "Card\DCIM\Camera".
                    result.Add (new PortableStorageDeviceFolderInfo(PathName + "\\" + wpdFolder.Name, wpdFolder));
                }
            }
            // When the device returns no list, the result is still an empty list and never null,
            // whatever errCode says.
            return result;
        }

        public IEnumerable<IStorageDeviceFileInfo> GetFiles(string searchPattern, SearchOption searchOption, IList<InvalidFileProperties> invalidFileNames, out StorageDeviceErrorCode errCode) {
            IList<IStorageDeviceFileInfo> result = null;
            int hResult;
            IEnumerable<IDeviceObject> files = _wpdFolder.GetFiles(searchPattern, out hResult);
            errCode = PortableStorageDevice.HResultErrorCode(hResult);
            // Unlike GetDirectories, this returns null unless the device gave both a list and a
            // zero result code, which matches the interface's null-on-failure rule; an empty
            // folder gives an empty list.
            if (files != null && hResult == 0) {
                result = new List<IStorageDeviceFileInfo>();
                foreach (IDeviceObject wpdFile in files) {
                    result.Add (new PortableStorageDeviceFileInfo(PathName + "\\" + wpdFile.Name, wpdFile));
                }
            }
            return result;
        }

        public StorageDeviceErrorCode Delete(bool recursive, out string errMsg)
        {
             // The recursive flag goes straight to the device, and the method returns None once
             // the call has returned.
             _wpdFolder.Delete(recursive);
            errMsg = null;
             return StorageDeviceErrorCode.None;
        }

        public StorageDeviceErrorCode Rename(string newName, out string errorMessage) {
            errorMessage = "";
            bool success = _wpdFolder.Rename(newName);
            return success ? StorageDeviceErrorCode.None : StorageDeviceErrorCode.NotAllowed;
        }

        public StorageDeviceErrorCode Move(string destinationPathName, out string errorMessage) {
            errorMessage = "";
            // Moving is not offered for device folders, so callers get NotSupported without the
            // device being touched.
            return StorageDeviceErrorCode.NotSupported;
        }
    }
}
