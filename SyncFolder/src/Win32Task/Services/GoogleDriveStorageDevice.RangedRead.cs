using System;
using System.IO;
using System.Net.Http.Headers;
using Google.Apis.Download;

namespace SyncFolder.Win32Task.Services
{
    public partial class GoogleDriveStorageDevice
    {
        /// <summary>
        /// Downloads at most maxNumberOfOctets of the file, from startIndex on, into memory and
        /// returns it rewound. Returns null on failure and leaves the reason in LastError.
        /// </summary>
        public Stream OpenRead(string sourceFilePathName, long startIndex, long maxNumberOfOctets)
        {
            GoogleDriveStorageDeviceFileInfo fileInfo = (GoogleDriveStorageDeviceFileInfo)GetFile(sourceFilePathName);
            if (!fileInfo.Exists)
            {
                LastError = "Can't open file";
                return null;
            }

            var stream = new MemoryStream();
            var progress = _driveService.Files.Get(fileInfo.FileId).DownloadRange(stream, new RangeHeaderValue(startIndex, startIndex + maxNumberOfOctets - 1));
            if (progress.Status != DownloadStatus.Completed)
            {
                LastError = progress.Exception?.Message;
                return null;
            }

            stream.Seek(0, SeekOrigin.Begin);
            return stream;
        }

        private partial class GoogleDriveStream
        {
            /// <summary>
            /// The stream only reads a drive file.
            /// </summary>
            public override void Write(byte[] buffer, int offset, int count)
            {
                throw new NotSupportedException();
            }
        }
    }
}
