/*
 * Carries out file operations on a locally mounted drive through System.IO and reports failures as
 * StorageDeviceErrorCode values. HResultErrorCode maps exception HResults to those codes, and the
 * folder and file info classes call it too. Folder and file lookups return
 * MassStorageDeviceFolderInfo and MassStorageDeviceFileInfo objects that wrap the path. CopyFile
 * writes to this drive from any source device. A source that also has mass storage support is
 * copied by FileExt.CopyFileWithProgress, with retries on transient errors; any other source is
 * pulled through its own stream copy, one read stream, or a series of partial read streams.
 * Failures from reads and root listing are left in LastError.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Threading;
using SyncFolder.Win32Task.Extensions;
using FluentFTP;
using SyncFolder.Win32Task.Helpers;

namespace SyncFolder.Win32Task.Services
{
    public class MassStorageDevice : IStorageDevice
    {
        /// <summary>
        /// Buffer size for the manual copy loops in CopyFile; progress is reported once per Read
        /// call, and each call moves at most this many bytes.
        /// </summary>
        private const int cDefaultCopyBufferSize = 81920;

        /// <summary>
        /// Always true, so when this class is the source of a copy to another MassStorageDevice,
        /// CopyFile takes the Win32 copy path rather than a stream path.
        /// </summary>
        public Boolean HasMassStorageSupport { get { return true; } }

        public Boolean CanCopyToStream { get; } = false;
        /// <summary>
        /// Never assigned, so it stays 0; CopyFile treats a source limit of 0 as a choice of the
        /// single-stream read path.
        /// </summary>
        public long MaxReadStreamLimit { get; }
        public Int64 PartialReadChunkSize { get; }
        /// <summary>
        /// Set by GetRootDirectories and both OpenRead overloads when they fail, and never cleared
        /// on success, so it can still hold an older message.
        /// </summary>
        public String LastError { get; private set; }
        public String Name { get; }
        /// <summary>
        /// Number of extra attempts CopyFile makes after a transient failure on the Win32 copy
        /// path; the first attempt does not count against it.
        /// </summary>
        public int MaxCopyRetryCount { get; set; }

        /// <summary>
        /// name is used as it stands as the root prefix in GetRootDirectories, with a backslash
        /// appended.
        /// </summary>
        public MassStorageDevice(String name, int maxCopyRetryCount)
        {
            Name = name;
            MaxCopyRetryCount = maxCopyRetryCount;
        }

        /// <summary>
        /// Nothing to release: no handle or connection is kept between calls.
        /// </summary>
        public void Close() { }

        public IStorageDeviceFolderInfo DirectoryCreate(string path, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            MassStorageDeviceFolderInfo errorInfo;
            try
            {
                // CreateDirectory also succeeds when the folder already exists, so the timestamps
                // below are applied to an existing folder as well.
                var dirInfo = Directory.CreateDirectory(path);
                try
                {
                    dirInfo.CreationTime = createdDateTime;
                }
                catch (Exception) { }
                try
                {
                    dirInfo.LastWriteTime = modifiedDateTime;
                }
                catch (Exception) { }
                // A fresh info object is built from the path rather than from dirInfo, so its
                // Exists comes from a new lookup.
                return new MassStorageDeviceFolderInfo(path);
            }
            catch (Exception e)
            {
                ConditionalFileLogger.Log(string.Format("MassStorageDevice:DirectoryCreate - Exception {0} for {1}. {2}", e.HResult, path, e.Message));
                // With isError true, the info object skips building a DirectoryInfo, so it carries
                // only the path, code and message.
                errorInfo = new MassStorageDeviceFolderInfo(path, true, HResultErrorCode(e.HResult), e.Message);
            }

            return errorInfo;
        }

        public IStorageDeviceFolderInfo GetDirectory(String path)
        {
            // No check is made here; the info object's Exists, Error and ErrorCode tell the caller
            // whether the path is usable.
            return new MassStorageDeviceFolderInfo(path);
        }

        public IStorageDeviceFileInfo GetFile(String filePathName)
        {
            // Building the FileInfo here is not guarded, unlike in the one-argument
            // MassStorageDeviceFileInfo constructor, so an invalid path throws to the caller.
            var fileInfo = new FileInfo(filePathName);
            return new MassStorageDeviceFileInfo(filePathName, fileInfo);
        }

        public IEnumerable<IStorageDeviceFolderInfo> GetRootDirectories(out StorageDeviceErrorCode errCode)
        {
            IList<IStorageDeviceFolderInfo> allDirs = null;
            try
            {
                // The list is created before any listing starts, so on failure the caller gets a
                // non-null list with the folders gathered so far (possibly none), plus errCode and
                // LastError.
                allDirs = new List<IStorageDeviceFolderInfo>();
                // The device is named by its drive letter, e.g. "E:"; its root is "E:\".
                var rootInfo = new DirectoryInfo(Name + @"\");
                // TopDirectoryOnly limits the result to the root's direct children.
                var directories = rootInfo.GetDirectories("*", SearchOption.TopDirectoryOnly);
                foreach (var folder in directories)
                {
                    // NUL characters at either end are stripped before the name is compared and
                    // before the full path is stored; '.' and '..' are skipped.
                    var folderName = folder.Name.Trim('\0');
                    if((folderName != ".") && (folderName != ".."))
                    {
                        allDirs.Add(new MassStorageDeviceFolderInfo(folder.FullName.Trim('\0')));
                    }
                }
                errCode = StorageDeviceErrorCode.None;

            }
            catch (Exception e)
            {
                errCode = HResultErrorCode(e.HResult);
                LastError = e.Message;
            }

            return allDirs;
        }

        public Stream OpenRead(String sourceFilePathName)
        {
            try
            {
                // Returns null on failure rather than throwing and leaves the message in
                // LastError; CopyFile on the destination device reads it when it gets null.
                return File.OpenRead(sourceFilePathName);
            }
            catch (Exception e)
            {
                LastError = e.Message;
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
        /// The source decides the path. Mass storage sources use the Win32 copy with retries.
        /// Otherwise, a source that can copy to a stream writes into the destination file; a source
        /// with no limit, or a file smaller than its limit, is read through one stream; a larger
        /// file is read in chunks of MaxReadStreamLimit bytes. createdDateTime and modifiedDateTime
        /// are applied only on the stream paths, and only after a complete copy.
        /// </summary>
        public StorageDeviceErrorCode CopyFile(IStorageDevice srcDevice, String sourceFilePathName, String destinationFilePathName, long fileSize, Action<CopyProgress> progressDelegate, CancellationToken cancellationToken, out string errMsg, out int hResult, bool allowOverwrite, DateTime createdDateTime, DateTime modifiedDateTime)
        {
            // An existing destination is only replaced when allowOverwrite is set.
            if (!allowOverwrite && File.Exists(destinationFilePathName))
            {
                errMsg = "The file exists";
                hResult = 0;
                return StorageDeviceErrorCode.NameAlreadyExists;
            }
            if (srcDevice.HasMassStorageSupport)
            {
                // attemptCount is read by the progress callback, so each report carries the number
                // of the attempt in progress.
                int attemptCount = 1;
                {
                    // Check if the destination exists
                    int step = 1;
                    // step records which call threw (1 existence check, 2 reading attributes, 3
                    // clearing them) so the log line identifies it; the copy goes ahead either
                    // way.
                    FileAttributes fileAttributes = 0;
                    try
                    {
                        if (File.Exists(destinationFilePathName))
                        {
                            step = 2;
                            fileAttributes = File.GetAttributes(destinationFilePathName);
                            step = 3;
                            // Clearing the destination's attributes to Normal lets a read-only,
                            // hidden or system destination be overwritten; its former attributes
                            // are only logged, not restored.
                            File.SetAttributes(destinationFilePathName, FileAttributes.Normal);
                        }
                    }
                    catch(Exception e)
                    {
                        ConditionalFileLogger.Log(string.Format("MassStorageDevice.CopyFile [{0}, 0x{1:X8}] - Exception 0x{2:X8}: {3}", step, (int)fileAttributes, e.HResult, e.Message));
                    }
                    TransferResult res;
                    while (true)
                    {
                        // allowResume is passed as false on the first attempt and true on every
                        // later one.
                        bool allowResume = (attemptCount > 1);
                        res = FileExt.CopyFileWithProgress(sourceFilePathName, destinationFilePathName, (FileExt.TransferProgress progress) =>
                        {
                            if (progressDelegate != null)
                            {
                                progressDelegate.Invoke(new CopyProgress() { BytesCopied = progress.BytesTransferred, NumberOfAttempts = attemptCount });
                            }
                        }, cancellationToken, out hResult, out errMsg, allowResume);
                        // Only a Failed result whose hResult Win32Helper.IsTransientError accepts
                        // is retried; success, cancellation or any other error ends the loop at
                        // once.
                        if ((res != TransferResult.Failed) || !Win32Helper.IsTransientError(hResult))
                        {
                            break;
                        }
                        else if (attemptCount++ > MaxCopyRetryCount)
                        {
                            // The test uses attemptCount before its increment. With
                            // MaxCopyRetryCount 3, failures at attempts 1, 2 and 3 test 1, 2 and
                            // 3, none above 3, so attempts 2, 3 and 4 run; after attempt 4 fails,
                            // 4 > 3 ends the loop, four attempts in all.
                            break;
                        }
                    }

                    // A result that was not cancelled is judged by hResult alone: a non-zero value
                    // from the last attempt is mapped to an error code, and zero means success.
                    if (res != TransferResult.Cancelled)
                    {
                        if(hResult != 0)
                        {
                            return HResultErrorCode(hResult);
                        }
                        return StorageDeviceErrorCode.None;
                    }

                    return StorageDeviceErrorCode.Canceled;
                }
            }

            // The stream paths report success only through this flag; hResult is filled only when
            // the source's own stream copy sets it.
            bool success = false;
            errMsg = null;
            hResult = 0;
            try
            {
                if (srcDevice.CanCopyToStream)
                {
                    using (var fileStream = File.OpenWrite(destinationFilePathName))
                    {
                        // An existing, longer file would keep its tail: it is emptied first.
                        fileStream.SetLength(0);
                        // Seek not required. Copy from beginning
                        var errCode = srcDevice.CopyFile(sourceFilePathName, fileStream, progressDelegate, cancellationToken, out errMsg, out hResult);

                        // The stream is closed before the timestamps are set, so data flushed on
                        // close cannot move the last-write time past modifiedDateTime.
                        fileStream.Close();

                        if (errCode == StorageDeviceErrorCode.None)
                        {
                            File.SetCreationTime(destinationFilePathName, createdDateTime);
                            File.SetLastWriteTime(destinationFilePathName, modifiedDateTime);
                            success = true;
                        }
                    }
                }
                else
                {
                    // A limit of 0 means the source puts no cap on one read stream. The comparison
                    // is strict, so a file exactly MaxReadStreamLimit bytes long takes the chunked
                    // path as a single chunk.
                    if ((srcDevice.MaxReadStreamLimit == 0) || (fileSize < srcDevice.MaxReadStreamLimit))
                    {
                        using (var srcStream = srcDevice.OpenRead(sourceFilePathName))
                        {
                            if (srcStream != null)
                            {
                                srcStream.Seek(0, System.IO.SeekOrigin.Begin);
                                using (var fileStream = File.OpenWrite(destinationFilePathName))
                                {
                                    fileStream.SetLength(0);
                                    var buffer = new byte[cDefaultCopyBufferSize];
                                    int bytesRead;
                                    long totalBytesCopied = 0;
                                    while ((bytesRead = srcStream.Read(buffer, 0, buffer.Length)) != 0)
                                    {
                                        fileStream.Write(buffer, 0, bytesRead);
                                        // Cancellation is checked after each write, so the block
                                        // just read is still written. errMsg then becomes
                                        // non-null, which skips the timestamps and leaves success
                                        // false; the final return turns that into Canceled.
                                        if (cancellationToken.IsCancellationRequested)
                                        {
                                            errMsg = "Copy cancelled";
                                            break;
                                        }
                                        totalBytesCopied += bytesRead;
                                        if (progressDelegate != null)
                                        {
                                            progressDelegate.Invoke(new CopyProgress() { BytesCopied = totalBytesCopied, NumberOfAttempts = 1 });
                                        }
                                    }
                                    fileStream.Flush();
                                    fileStream.Close();
                                }
                                srcStream.Close();
                                // errMsg stays null only when the loop ran to the end of the
                                // stream.
                                if (errMsg == null)
                                {
                                    File.SetCreationTime(destinationFilePathName, createdDateTime);
                                    File.SetLastWriteTime(destinationFilePathName, modifiedDateTime);
                                    success = true;
                                }
                            }
                            else
                            {
                                // A null stream means the source's OpenRead failed; its LastError
                                // becomes the message and the copy counts as failed.
                                errMsg = srcDevice.LastError;
                            }
                        }
                    }
                    else
                    {
                        var readLength = srcDevice.MaxReadStreamLimit;
                        // Example: fileSize 10 with a limit of 4 gives 10 / 4 = 2 full chunks and
                        // a rest of 2. That makes 3 chunks, read at offsets 0, 4 and 8, the last
                        // asking for 2 bytes. With fileSize 8 the rest is 0, and two chunks of 4
                        // are read.
                        var numOfChunks = (int)(fileSize / readLength);
                        var restLength = fileSize % readLength;
                        if(restLength > 0)
                        {
                            numOfChunks++;
                        }

                        using (var fileStream = File.OpenWrite(destinationFilePathName))
                        {
                            fileStream.SetLength(0);
                            Int64 srcOffset = 0;
                            Int64 totalBytesCopied = 0;
                            for (int i = 0; i < numOfChunks; i++)
                            {
                                // Only the final chunk is shortened, and only when the size is not
                                // a whole multiple of the limit.
                                if((i == (numOfChunks-1)) && (restLength > 0))
                                {
                                    readLength = restLength;
                                }
                                // Each chunk is a separate partial read stream from the source,
                                // opened at srcOffset for readLength bytes and appended to the one
                                // destination stream.
                                using (var srcStream = srcDevice.OpenRead(sourceFilePathName, srcOffset, readLength))
                                {
                                    if(srcStream != null)
                                    {
                                        srcStream.Seek(0, System.IO.SeekOrigin.Begin);
                                        byte[] buffer = new byte[cDefaultCopyBufferSize];
                                        int bytesRead;
                                        while ((bytesRead = srcStream.Read(buffer, 0, buffer.Length)) != 0)
                                        {
                                            fileStream.Write(buffer, 0, bytesRead);
                                            if (cancellationToken.IsCancellationRequested)
                                            {
                                                errMsg = "Copy cancelled";
                                                break;
                                            }
                                            totalBytesCopied += bytesRead;
                                            if (progressDelegate != null)
                                            {
                                                progressDelegate.Invoke(new CopyProgress() { BytesCopied = totalBytesCopied });
                                            }
                                        }
                                        srcStream.Close();
                                    }
                                    else
                                    {
                                        errMsg = srcDevice.LastError;
                                        break;
                                    }
                                    
                                }
                                // A cancellation or a failed chunk open stops the chunk loop;
                                // srcOffset advances only after a complete chunk.
                                if(errMsg != null)
                                {
                                    break;
                                }
                                srcOffset += readLength;
                            }
                            fileStream.Flush();
                            fileStream.Close();
                            if (errMsg == null)
                            {
                                File.SetCreationTime(destinationFilePathName, createdDateTime);
                                File.SetLastWriteTime(destinationFilePathName, modifiedDateTime);
                                success = true;
                            }
                        }
                    }
                }
            }
            catch (FtpException fte)
            {
                // Exceptions from the source device or from file calls end the copy with their
                // message, and hResult keeps its last value.
                errMsg = fte.Message;
            }
            catch (Exception e)
            {
                errMsg = e.Message;
            }

            // Without success, a requested cancellation chooses Canceled over CopyFailed, whatever
            // caused the failure.
            if (!success)
            {
                if (!cancellationToken.IsCancellationRequested)
                {
                    return StorageDeviceErrorCode.CopyFailed;
                }

                return StorageDeviceErrorCode.Canceled;
            }

            return StorageDeviceErrorCode.None;
        }

        /// <summary>
        /// Shared with both info classes so that every HResult is translated the same way by
        /// Win32Helper.
        /// </summary>
        public static StorageDeviceErrorCode HResultErrorCode(int hResult)
        {
            return Win32Helper.HResultToErrorCode(hResult);
        }

    }
}
