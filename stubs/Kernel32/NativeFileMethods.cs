// Replacement for the kernel32 file API that FileExt calls (CopyFileExW with its progress routine
// and cancel flag, FindFirstFileW/FindNextFile/FindClose), doing the same work with System.IO.
// Win32 paths are taken as kernel32 takes them: the \\?\ prefix is dropped and backslashes
// separate. Failures set the thread's last Win32 error, read back with Marshal.GetLastWin32Error.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace SyncFolder.Win32Task.Services
{
    internal static class NativeFileMethods
    {
        public const uint FILE_ATTRIBUTE_DIRECTORY = 0x10;

        private const int ERROR_FILE_NOT_FOUND = 2;
        private const int ERROR_PATH_NOT_FOUND = 3;
        private const int ERROR_INVALID_HANDLE = 6;
        private const int ERROR_NO_MORE_FILES = 18;
        private const int ERROR_REQUEST_ABORTED = 1235;
        private const int cChunkSize = 1024 * 1024;

        public enum CopyProgressResult : uint
        {
            PROGRESS_CONTINUE = 0,
            PROGRESS_CANCEL = 1,
            PROGRESS_STOP = 2,
            PROGRESS_QUIET = 3
        }

        public enum CopyProgressCallbackReason : uint
        {
            CALLBACK_CHUNK_FINISHED = 0,
            CALLBACK_STREAM_SWITCH = 1
        }

        [Flags]
        public enum CopyFileFlags : uint
        {
            COPY_FILE_NONE = 0,
            COPY_FILE_RESTARTABLE = 2
        }

        public delegate CopyProgressResult CopyProgressRoutine(long TotalFileSize, long TotalBytesTransferred, long StreamSize, long StreamBytesTransferred,
            uint dwStreamNumber, CopyProgressCallbackReason dwCallbackReason, IntPtr hSourceFile, IntPtr hDestinationFile, IntPtr lpData);

        public struct WIN32_FIND_DATA
        {
            public uint dwFileAttributes;
            public string cFileName;
        }

        private static readonly ConcurrentDictionary<IntPtr, IEnumerator<WIN32_FIND_DATA>> sFinds = new ConcurrentDictionary<IntPtr, IEnumerator<WIN32_FIND_DATA>>();
        private static long sNextFindHandle;

        /// <summary>
        /// Copies the file over any existing one from its start (a restartable copy starts over too), in chunks, calling the progress routine after each
        /// chunk and stopping once pbCancel is non-zero. The copy keeps the source's attributes and
        /// last write time, as CopyFileEx does.
        /// </summary>
        public static bool CopyFileExW(string lpExistingFileName, string lpNewFileName, CopyProgressRoutine lpProgressRoutine, IntPtr lpData, ref int pbCancel, CopyFileFlags dwCopyFlags)
        {
            var source = ToLocalPath(lpExistingFileName);
            var destination = ToLocalPath(lpNewFileName);
            try
            {
                var aborted = false;
                using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                using (var output = new FileStream(destination, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    var buffer = new byte[cChunkSize];
                    long copied = 0;
                    int read;
                    while (!aborted && (read = input.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        output.Write(buffer, 0, read);
                        copied += read;
                        var answer = lpProgressRoutine?.Invoke(input.Length, copied, input.Length, copied, 1, CopyProgressCallbackReason.CALLBACK_CHUNK_FINISHED, IntPtr.Zero, IntPtr.Zero, lpData)
                                     ?? CopyProgressResult.PROGRESS_CONTINUE;
                        aborted = pbCancel != 0 || answer == CopyProgressResult.PROGRESS_CANCEL || answer == CopyProgressResult.PROGRESS_STOP;
                    }
                }
                if (aborted)
                {
                    File.Delete(destination);
                    return Fail(ERROR_REQUEST_ABORTED);
                }
                File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
                File.SetAttributes(destination, File.GetAttributes(source));
                return true;
            }
            catch (Exception e)
            {
                return Fail(ErrorCodeOf(e));
            }
        }

        /// <summary>
        /// Starts listing the folder named before the last separator with the wildcard after it. The
        /// listing holds "." and "..", as it does on Windows for a folder that is not a drive root.
        /// </summary>
        public static IntPtr FindFirstFileW(string lpFileName, out WIN32_FIND_DATA lpFindFileData)
        {
            lpFindFileData = new WIN32_FIND_DATA();
            var path = ToLocalPath(lpFileName);
            var separator = path.LastIndexOf('/');
            var folder = separator <= 0 ? "/" : path.Substring(0, separator);
            var pattern = new Regex("^" + Regex.Escape(path.Substring(separator + 1)).Replace(@"\*", ".*").Replace(@"\?", ".") + "$", RegexOptions.IgnoreCase);
            var entries = new List<WIN32_FIND_DATA>();
            try
            {
                var info = new DirectoryInfo(folder);
                if (!info.Exists)
                    return InvalidHandle(ERROR_PATH_NOT_FOUND);
                entries.Add(new WIN32_FIND_DATA { dwFileAttributes = FILE_ATTRIBUTE_DIRECTORY, cFileName = "." });
                entries.Add(new WIN32_FIND_DATA { dwFileAttributes = FILE_ATTRIBUTE_DIRECTORY, cFileName = ".." });
                foreach (var entry in info.EnumerateFileSystemInfos())
                    entries.Add(new WIN32_FIND_DATA { dwFileAttributes = (uint)entry.Attributes, cFileName = entry.Name });
            }
            catch (Exception e)
            {
                return InvalidHandle(ErrorCodeOf(e));
            }
            entries.RemoveAll(e => !pattern.IsMatch(e.cFileName));
            var enumerator = (IEnumerator<WIN32_FIND_DATA>)entries.GetEnumerator();
            if (!enumerator.MoveNext())
                return InvalidHandle(ERROR_FILE_NOT_FOUND);
            lpFindFileData = enumerator.Current;
            var handle = new IntPtr(System.Threading.Interlocked.Increment(ref sNextFindHandle));
            sFinds[handle] = enumerator;
            return handle;
        }

        public static bool FindNextFile(IntPtr hFindFile, out WIN32_FIND_DATA lpFindFileData)
        {
            lpFindFileData = new WIN32_FIND_DATA();
            if (!sFinds.TryGetValue(hFindFile, out var enumerator))
                return Fail(ERROR_INVALID_HANDLE);
            if (!enumerator.MoveNext())
                return Fail(ERROR_NO_MORE_FILES);
            lpFindFileData = enumerator.Current;
            return true;
        }

        public static bool FindClose(IntPtr hFindFile)
        {
            return sFinds.TryRemove(hFindFile, out _) || Fail(ERROR_INVALID_HANDLE);
        }

        private static string ToLocalPath(string win32Path)
        {
            if (win32Path.StartsWith(@"\\?\UNC\"))
                win32Path = @"\\" + win32Path.Substring(8);
            else if (win32Path.StartsWith(@"\\?\"))
                win32Path = win32Path.Substring(4);
            return win32Path.Replace('\\', '/');
        }

        /// <summary>System.IO exceptions carry the Win32 error in the low word of their HResult.</summary>
        private static int ErrorCodeOf(Exception e) => e.HResult & 0xffff;

        private static IntPtr InvalidHandle(int error)
        {
            Fail(error);
            return new IntPtr(-1);
        }

        private static bool Fail(int error)
        {
            typeof(Marshal).GetMethod("SetLastWin32Error", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new object[] { error });
            return false;
        }
    }

    internal static class NativeWindowsErrorMethods
    {
        /// <summary>The system's text for a Win32 error code, as FormatMessage gives it.</summary>
        public static string GetSystemMessage(int errorCode)
        {
            return new System.ComponentModel.Win32Exception(errorCode).Message;
        }
    }
}
