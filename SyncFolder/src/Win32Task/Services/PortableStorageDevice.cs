/*
 * Adapts a portable device object to IStorageDevice. Folder and file lookups return info objects
 * that carry an error flag and a code from HResultErrorCode instead of throwing. Reading downloads
 * the whole file to one temporary file and opens that file. CopyFile pulls a stream from any
 * source IStorageDevice and writes it to this device in chunks, with progress reports and
 * cancellation. Partial reads and copying to a caller's stream report that they are not supported.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Windows.Storage;
using PodcastUtilities.PortableDevices;

namespace SyncFolder.Win32Task.Services
{
    public class PortableStorageDevice : IStorageDevice
    {
        private IDevice _device;
        public bool HasMassStorageSupport => false;
        /// <summary>
        /// These getter-only properties are never assigned, so they stay false and 0.
        /// </summary>
        public bool CanCopyToStream { get; }
        public long MaxReadStreamLimit { get; }
        public long PartialReadChunkSize { get; }
        public string LastError { get; private set; }
        public string Name { get; }
        private Dictionary<string, IStorageDeviceFolderInfo> _wpdFolders = new Dictionary<string, IStorageDeviceFolderInfo>();

        public PortableStorageDevice(IDevice device, string name)
        {
            _device = device;
            Name = name;
        }

        /// <summary>
        /// Empty: the IDevice handed to the constructor is not released here.
        /// </summary>
        public void Close()
        { }

        /// <summary>
        /// Failures never throw. A null device object gives an error folder with the code mapped
        /// from hResult, and an exception gives the mapped ex.HResult together with its message.
        /// </summary>
        public IStorageDeviceFolderInfo DirectoryCreate(string path, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            PortableStorageDeviceFolderInfo folder = null;
            try
            {
                int hResult;
                var deviceObject = _device.CreateFolderObjectFromPath(path, createdDateTime, modifiedDateTime, out hResult);
                if (deviceObject != null)
                    folder = new PortableStorageDeviceFolderInfo(path, deviceObject, false, StorageDeviceErrorCode.None, null);
                else
                    folder = new PortableStorageDeviceFolderInfo(path, null, true, HResultErrorCode(hResult), null);
            }
            catch (Exception ex)
            {
                folder = new PortableStorageDeviceFolderInfo(path, null, true, HResultErrorCode(ex.HResult), ex.Message);
            }
            return folder;
        }

        public IStorageDeviceFolderInfo GetDirectory(string path)
        {
            int hResult;
            var deviceObject = _device.GetDeviceObjectFromPath(path, out hResult);
            // A zero hResult counts as success even when deviceObject is null, so the returned
            // info can hold a null object without an error flag.
            if (deviceObject != null || hResult == 0)
            {
                return new PortableStorageDeviceFolderInfo(path, deviceObject, false, StorageDeviceErrorCode.None, null);
            }
            return new PortableStorageDeviceFolderInfo(path, null, true, HResultErrorCode(hResult), null);
        }

        public IStorageDeviceFileInfo GetFile(string filePathName)
        {
            int hResult;
            var deviceObject = _device.GetDeviceObjectFromPath(filePathName, out hResult);
            // The same success rule as GetDirectory applies: a zero hResult or a found object.
            if (deviceObject != null || hResult == 0)
            {
                return new PortableStorageDeviceFileInfo(filePathName, deviceObject, false, StorageDeviceErrorCode.None, null);
            }
            return new PortableStorageDeviceFileInfo(filePathName, null, true, HResultErrorCode(hResult), null);
        }

        /// <summary>
        /// Always returns a list, possibly empty. Only roots whose Id starts with lowercase "s" or
        /// "o", or with a drive such as "E:\", are kept. A null list with hResult 0 reports
        /// UnhandledException.
        /// </summary>
        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> folders = new List<IStorageDeviceFolderInfo>();
            int hResult;
            var dirs = _device.GetDeviceRootStorageObjects(out hResult);
            if (hResult == 0)
            {
                if (dirs != null)
                {
                    foreach (var dir in dirs)
                    {
                        if ((dir.Id.StartsWith("s")) || (dir.Id.StartsWith("o")) || StartsWithDrive(dir.Id))
                            folders.Add(new PortableStorageDeviceFolderInfo(dir.Name, dir, false, StorageDeviceErrorCode.None, null));
                    }
                    errCode = StorageDeviceErrorCode.None;
                }
                else
                    errCode = StorageDeviceErrorCode.UnhandledException;
            }
            else
                errCode = HResultErrorCode(hResult);
            return folders;
        }

        /// <summary>
        /// Every call downloads the whole file to the same local name, "mtpdownload", in the app's
        /// temporary folder and opens it; the caller owns and disposes the stream. Returns null on
        /// failure, with the message in LastError.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName)
        {
            try
            {
                var tempFolder = ApplicationData.Current.TemporaryFolder.Path;
                var localPathName = tempFolder + "\\mtpdownload";
                _device.DownloadFile(sourceFilePathName, localPathName);
                return File.OpenRead(localPathName);
            }
            catch (Exception ex)
            {
                LastError = ex.Message;
            }
            return null;
        }

        /// <summary>
        /// Not supported: MaxReadStreamLimit is 0, so callers read a file whole with OpenRead.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets)
        {
            LastError = "Partial reads are not supported";
            return null;
        }

        /// <summary>
        /// Not supported: CanCopyToStream is false.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(string sourceFilePathName, Stream dstStream, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult)
        {
            errMsg = null;
            hResult = 0;
            return StorageDeviceErrorCode.NotSupported;
        }

        /// <summary>
        /// The source length comes from the opened stream, not from fileSize, and it is passed to
        /// OpenWrite to size the target. A null source stream reports ItemUnavailable together with
        /// the source device's LastError.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, string sourceFilePathName, string destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            errMsg = "";
            hResult = 0;
            var err = StorageDeviceErrorCode.None;
            try
            {
                using (var stream = srcDevice.OpenRead(sourceFilePathName))
                {
                    if (stream != null)
                    {
                        long fileLen = stream.Length;
                        using (var dstStream = _device.OpenWrite(destinationFilePathName, fileLen, allowOverwrite, createdDateTime, modifiedDateTime, ref hResult))
                        {
                            if (hResult == 0)
                            {
                                // Copied in parts, so the progress is reported and a cancel stops
                                // the copy.
                                var buffer = new byte[81920];
                                int bytesRead;
                                long totalBytesCopied = 0;
                                while ((bytesRead = stream.Read(buffer, 0, buffer.Length)) != 0)
                                {
                                    // Cancellation is checked after each read and before writing,
                                    // so a cancelled copy leaves a partly written destination.
                                    // Flush still runs after the break.
                                    if (cancellationToken.IsCancellationRequested)
                                    {
                                        err = StorageDeviceErrorCode.Canceled;
                                        break;
                                    }
                                    dstStream.Write(buffer, 0, bytesRead);
                                    totalBytesCopied += bytesRead;
                                    // Only BytesCopied is filled in, as a running total;
                                    // TotalLength stays 0.
                                    progressDelegate?.Invoke(new CopyProgress() { BytesCopied = totalBytesCopied });
                                }
                                dstStream.Flush();
                            }
                            else
                                err = HResultErrorCode(hResult);
                        }
                    }
                    else
                    {
                        err = StorageDeviceErrorCode.ItemUnavailable;
                        errMsg = srcDevice.LastError;
                    }
                }
            }
            catch (Exception ex)
            {
                err = HResultErrorCode(ex.HResult);
                // For example, ex.HResult 0x80004005 has a low word of 0x4005, which matches no
                // case, so it maps to UnhandledException and the message becomes "0x80004005: "
                // followed by the exception text.
                errMsg = (err == StorageDeviceErrorCode.UnhandledException) ? string.Format("0x{0:X8}: {1}", ex.HResult, ex.Message) : ex.Message;
            }
            return err;
        }

        /// <summary>
        /// Exact whole values are matched first. After that, only the low 16 bits are compared,
        /// whatever the facility: 0x80070005 gives 5, which is AccessDenied, and 0x80070070 gives
        /// 112, which is DeviceIsFull.
        /// </summary>
        public static StorageDeviceErrorCode HResultErrorCode(int hResult)
        {
            switch ((uint)hResult)
            {
                case 0:
                    return StorageDeviceErrorCode.None;
                case 0x8007048f:
                case 0x800710d2:
                case 0x802a0002:
                    return StorageDeviceErrorCode.DeviceNotConnected;
            }
            switch (hResult & 0xffff)
            {
                case 5:
                    return StorageDeviceErrorCode.AccessDenied;
                case 32:
                case 33:
                    return StorageDeviceErrorCode.SharingViolation;
                case 39:
                case 112:
                    return StorageDeviceErrorCode.DeviceIsFull;
            }
            return StorageDeviceErrorCode.UnhandledException;
        }

        /// <summary>
        /// Only an uppercase letter, a colon and a backslash match. "E:" is too short, and "e:\" is
        /// rejected.
        /// </summary>
        public static bool StartsWithDrive(string id)
        {
            if (id.Length > 2)
            {
                var drive = id.Substring(0, 3);
                if (drive[0] >= 'A' && drive[0] <= 'Z' && drive[1] == ':' && drive[2] == '\\')
                    return true;
            }
            return false;
        }
    }
}
