/*
 * Wraps Win32 file calls so that failures come back as codes rather than exceptions.
 * CopyFileWithProgress runs CopyFileExW and turns each finished chunk into a TransferProgress for
 * the caller's callback. It also maps a CancellationToken onto the native cancel flag and returns
 * Success, Failed or Cancelled. The three directory listers share one pattern: build a search
 * path, walk entries with FindFirstFileW and FindNextFile, drop the dot entries, keep either files
 * or folders, then close the handle. Errors are reported through errorCode and errorMsg alongside
 * an empty list or a Failed result.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using SyncFolder.Win32Task.Helpers;

namespace SyncFolder.Win32Task.Services
{
    public static class FileExt
    {

        /// <summary>
        /// Handle value -1, which FindFirstFileW returns when it cannot open a search; the listers
        /// compare against it to choose their error branch.
        /// </summary>
        private static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

        /// <summary>
        /// Transfer Progress
        /// </summary>
        public class TransferProgress
        {
            /// <summary>
            /// BytesPerSecond is fixed here from the bytes given and the time since
            /// startedTimestamp, e.g. 2,000,000 bytes after 4 s gives 500,000. With no elapsed time
            /// the double division yields infinity, or NaN when the byte count is also 0.
            /// </summary>
            public TransferProgress(DateTime startedTimestamp, long bytesTransfered)
            {
                this.BytesTransferred = bytesTransfered;
                this.BytesPerSecond = this.BytesTransferred / DateTime.Now.Subtract(startedTimestamp).TotalSeconds;
            }

            public long Total { get; set; }
            public long Transferred { get; set; }
            /// <summary>
            /// Set from the native callback's bytesTransferred argument, not from Transferred;
            /// Fraction and Percentage are both based on this value.
            /// </summary>
            public long BytesTransferred { get; set; }
            public long StreamSize { get; set; }
            public string ProcessedFile { get; set; }

            public double BytesPerSecond { get; }
            /// <summary>
            /// Ratio of BytesTransferred to Total, e.g. 250 of 1000 gives 0.25 and a Percentage of
            /// 25. Because both operands are doubles, a Total of 0 gives infinity or NaN instead of
            /// throwing.
            /// </summary>
            public double Fraction { get { return (double)this.BytesTransferred / (double)this.Total; } }
            public double Percentage { get { return 100 * this.Fraction; } }

            public override string ToString()
            {
                return $"Total: {Total}, BytesTransferred: {BytesTransferred}, Percentage: {Percentage}";
            }
        }


        /// <summary>
        /// Same copy with no way to cancel; the overload below defines the result and error rules.
        /// </summary>
        public static TransferResult CopyFileWithProgress(string sourceFile, string destinationFile, Action<TransferProgress> progress, out int errorCode, out string errorMsg, bool isRestartable)
        {
            return CopyFileWithProgress(sourceFile, destinationFile, progress, CancellationToken.None, out errorCode, out errorMsg, isRestartable);
        }

        /// <summary>
        /// Copies synchronously on the calling thread; isRestartable selects COPY_FILE_RESTARTABLE.
        /// errorCode and errorMsg are filled only when the native call fails and the token was not
        /// cancelled; otherwise they stay 0 and empty.
        /// </summary>
        public static TransferResult CopyFileWithProgress(string sourceFile, string newFile, Action<TransferProgress> progress, CancellationToken cancellationToken, out int errorCode, out string errorMsg, bool isRestartable)
        {
            int pbCancel = 0;
            errorCode = 0;
            errorMsg = "";
            DateTime startTimestamp = DateTime.Now;

            NativeFileMethods.CopyProgressRoutine copyProgressFunc = null;
            if (progress != null)
            {
                // Built only when a progress callback is given; with null, CopyFileExW receives no
                // routine and nothing is reported.
                copyProgressFunc = new NativeFileMethods.CopyProgressRoutine((totalFileSize, totalBytesTransferred, streamSize, bytesTransferred, dwStreamNumber, dwCallbackReason, hSourceFile, hDestinationFile, lpData) =>
                {
                    TransferProgress transferProgress = new TransferProgress(startTimestamp, bytesTransferred)
                    {
                        Total = totalFileSize,
                        Transferred = totalBytesTransferred,
                        StreamSize = streamSize,
                        ProcessedFile = sourceFile
                    };

                    // Only CALLBACK_CHUNK_FINISHED reaches the caller, and other reasons just
                    // continue. An exception thrown by the caller's callback returns
                    // PROGRESS_STOP, which stops the native copy, so the method then returns
                    // Failed unless the token was cancelled.
                    try
                    {
                        if (dwCallbackReason == NativeFileMethods.CopyProgressCallbackReason.CALLBACK_CHUNK_FINISHED)
                            progress(transferProgress);

                        return NativeFileMethods.CopyProgressResult.PROGRESS_CONTINUE;
                    }
                    catch (Exception)
                    {
                        return NativeFileMethods.CopyProgressResult.PROGRESS_STOP;
                    }
                });
            }

            // A token already cancelled returns Cancelled before any file is touched, leaving the
            // out parameters at 0 and empty.
            if (cancellationToken.IsCancellationRequested)
                return TransferResult.Cancelled;

            // When the token is cancelled during the copy, this flips the flag that CopyFileExW
            // polls.
            // The registration is released when the copy returns.
            using var registration = cancellationToken.Register(() => { pbCancel = 1; });

            var copyFileFlags = isRestartable ? NativeFileMethods.CopyFileFlags.COPY_FILE_RESTARTABLE : NativeFileMethods.CopyFileFlags.COPY_FILE_NONE;
            var fileCopyStatus = NativeFileMethods.CopyFileExW(sourceFile, newFile, copyProgressFunc, IntPtr.Zero, ref pbCancel, copyFileFlags);

            // This is checked before the failure test, so cancellation wins. A copy stopped
            // through pbCancel, or even one that finished just as the token fired, is reported as
            // Cancelled with errorCode 0.
            if (cancellationToken.IsCancellationRequested)
                return TransferResult.Cancelled;

            if (!fileCopyStatus)
            {
                // Reads the last Win32 error left by CopyFileExW. The code is hex-formatted to
                // eight digits, e.g. 5 gives "Error: 0x00000005, " followed by the system text.
                errorCode = Marshal.GetLastWin32Error();
                errorMsg = String.Format("Error: 0x{0:X8}, {1}", errorCode, NativeWindowsErrorMethods.GetSystemMessage(errorCode));
            }

            if (!fileCopyStatus)
                return TransferResult.Failed;

            return TransferResult.Success;
        }

        /// <summary>
        /// Returns bare names of the non-directory entries directly inside pathName; subfolders are
        /// not searched. A failed FindFirstFileW gives an empty list with errorCode set, while an
        /// empty list with errorCode 0 means the search opened but found no files.
        /// </summary>
        public static List<string> DirectoryGetFileNames(string pathName, out int errorCode, out string errorMsg)
        {
            errorCode = 0;
            errorMsg = "";
            List<string> fileNames = new List<string>();

            var searchPath = pathName.StartsWith("\\\\") ? pathName + "\\*" : pathName + "/*";
            // Find the first file in the directory.
            NativeFileMethods.WIN32_FIND_DATA ffd;
            ffd = new NativeFileMethods.WIN32_FIND_DATA();
            // On success ffd already holds the first entry, which is why the loop below is a
            // do-while that handles it before calling FindNextFile.
            IntPtr hFind = NativeFileMethods.FindFirstFileW(searchPath, out ffd);

            if (INVALID_HANDLE_VALUE != hFind)
            {
                // List all the other files in the directory.
                do
                {
                    string fileName = ffd.cFileName;

                    // Skips . and .. and any entry whose directory attribute bit is set, so only
                    // files are kept.
                    if (!(fileName == "." || fileName == ".." || (ffd.dwFileAttributes & NativeFileMethods.FILE_ATTRIBUTE_DIRECTORY) != 0))
                        fileNames.Add(fileName);
                }
                while (NativeFileMethods.FindNextFile(hFind, out ffd) != false);

                // Any false from FindNextFile ends the loop, whatever its cause; that error is
                // never read, so errorCode stays 0. Closing the handle releases the search.
                NativeFileMethods.FindClose(hFind);
            }
            else
            {
                errorCode = Marshal.GetLastWin32Error();
                errorMsg = NativeWindowsErrorMethods.GetSystemMessage(errorCode);
            }
            return fileNames;
        }

        public static List<string> DirectoryGetFileNames(string dirPathName, string fileSearchPattern, out int errorCode, out string errorMsg)
        {
            errorCode = 0;
            errorMsg = "";
            List<string> fileNames = new List<string>();

            var searchPath = dirPathName.StartsWith("\\\\") ? dirPathName + "\\" + fileSearchPattern : dirPathName + "/" + fileSearchPattern;
            // Find the first file in the directory.
            NativeFileMethods.WIN32_FIND_DATA ffd;
            ffd = new NativeFileMethods.WIN32_FIND_DATA();
            IntPtr hFind = NativeFileMethods.FindFirstFileW(searchPath, out ffd);

            if (INVALID_HANDLE_VALUE != hFind)
            {
                // List all the other files in the directory.
                do
                {
                    string fileName = ffd.cFileName;

                    if (!(fileName == "." || fileName == ".." || (ffd.dwFileAttributes & NativeFileMethods.FILE_ATTRIBUTE_DIRECTORY) != 0))
                        fileNames.Add(fileName);
                }
                while (NativeFileMethods.FindNextFile(hFind, out ffd) != false);

                NativeFileMethods.FindClose(hFind);
            }
            else
            {
                errorCode = Marshal.GetLastWin32Error();
                errorMsg = NativeWindowsErrorMethods.GetSystemMessage(errorCode);
            }

            return fileNames;
        }

        /// <summary>
        /// Returns bare names of the subdirectories directly inside pathName, without . and ..,
        /// using the same error contract as DirectoryGetFileNames.
        /// </summary>
        public static List<string> DirectoryGetFolderNames(string pathName, out int errorCode, out string errorMsg)
        {
            errorCode = 0;
            errorMsg = "";
            List<string> folderNames = new List<string>();

            // Unlike the file listers, \* is appended to every path, UNC or not.
            var searchPath = pathName + "\\*";
            // Find the first file in the directory.
            NativeFileMethods.WIN32_FIND_DATA ffd;
            ffd = new NativeFileMethods.WIN32_FIND_DATA();
            IntPtr hFind = NativeFileMethods.FindFirstFileW(searchPath, out ffd);

            if (INVALID_HANDLE_VALUE != hFind)
            {
                // List all the other files in the directory.
                do
                {
                    string fileName = ffd.cFileName;
                    // Keeps only entries with the directory bit set, the reverse of the file
                    // filter.
                    if (fileName != "." && fileName != ".." && (ffd.dwFileAttributes & NativeFileMethods.FILE_ATTRIBUTE_DIRECTORY) == NativeFileMethods.FILE_ATTRIBUTE_DIRECTORY)
                        folderNames.Add(fileName);
                }
                while (NativeFileMethods.FindNextFile(hFind, out ffd) != false);

                NativeFileMethods.FindClose(hFind);
            }
            else
            {
                errorCode = Marshal.GetLastWin32Error();
                errorMsg = NativeWindowsErrorMethods.GetSystemMessage(errorCode);
            }

            return folderNames;
        }
    }
}
