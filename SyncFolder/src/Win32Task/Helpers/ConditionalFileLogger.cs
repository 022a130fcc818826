/*
 * Writes timestamped lines to a log file and rotates it by size, through a static facade.
 * ConditionalFileLogger owns one FileLogger and wraps Open and Log in a named, auto-reset wait
 * handle that starts signaled, so that callers using the same name take turns on the file.
 * EnableLogging(true) has to come before Open, because with logging off Open stores no path.
 * FileLogger catches and drops its own file errors.
 */
using System;
using System.IO;
using System.Threading;

namespace SyncFolder.Win32Task.Helpers
{
    public static class ConditionalFileLogger
    {
        /// <summary>
        /// This one instance holds the path, limits and enabled flag for every caller of the
        /// facade.
        /// </summary>
        private static FileLogger sLogger = new FileLogger();

        public static string FilePathName
        {
            get { return sLogger.FilePathName; }
        }

        public static bool LoggingEnabled
        {
            get { return sLogger.LoggingEnabled; }
        }

        public static void EnableLogging(bool loggingEnabled)
        {
            sLogger.LoggingEnabled = loggingEnabled;
        }

        public static void Open(string filePathName, ulong maxSize = 0, int maxBackups = 3)
        {
            // The handle starts signaled and auto-resets, so WaitOne lets one waiter through and
            // clears the signal, and Set hands the turn to the next waiter.
            using (var logAccessEvent = new EventWaitHandle(true, EventResetMode.AutoReset, "38124ZentaTor.SyncFolder#win32"))
            {
                logAccessEvent.WaitOne();
                sLogger.Open(filePathName, maxSize, maxBackups);
                logAccessEvent.Set();
            }
        }

        public static void Log(string text)
        {
            // This uses the same turn-taking as Open, so a write never overlaps an open or a
            // rotation.
            using (var logAccessEvent = new EventWaitHandle(true, EventResetMode.AutoReset, "38124ZentaTor.SyncFolder#win32"))
            {
                logAccessEvent.WaitOne();
                sLogger.Log(text);
                logAccessEvent.Set();
            }
        }
    }

    public class FileLogger
    {
        public string FilePathName { get; private set; }
        public bool LoggingEnabled { get; set; }

        private ulong _maxSize;
        private int _maxBackups;
        private SemaphoreSlim _logsSemaphore = new SemaphoreSlim(1);


        public void Open(string filePathName, ulong maxSize = 0, int maxBackups = 3)
        {
            // The path and limits are stored only while logging is enabled, and a maxSize of 0
            // turns rotation off in Log.
            if (LoggingEnabled)
            {
                FilePathName = filePathName;
                _maxSize = maxSize;
                _maxBackups = maxBackups;
                try
                {
                    // An existing file is kept and appended to, unlike Create, which truncates it.
                    if (!File.Exists(FilePathName))
                    {
                        using (var stream = File.Open(FilePathName, FileMode.Create))
                        {
                            stream.Close();
                        }
                    }
                }
                catch (Exception) { }
            }
        }

        /// <summary>
        /// This works like Open, but it always starts an empty file and by default rotates once the
        /// file passes 500000 bytes.
        /// </summary>
        public void Create(string filePathName, ulong maxSize = 500000, int maxBackups = 3)
        {
            if (LoggingEnabled)
            {
                FilePathName = filePathName;
                _maxSize = maxSize;
                _maxBackups = maxBackups;
                try
                {
                    using (var stream = File.Open(FilePathName, FileMode.Create))
                    {
                        stream.Close();
                    }
                }
                catch (Exception) { }
            }
        }

        public void Log(string text)
        {
            if (LoggingEnabled)
            {
                try
                {
                    FileInfo fi = new FileInfo(FilePathName);

                    // Nothing is written when the file is missing, so Open or Create must have
                    // made it first.
                    if (fi.Exists)
                    {
                        // Rotate logs
                        if (_maxSize != 0 && fi.Length > (long)_maxSize)
                        {
                            // delete oldest
                            if (File.Exists($"{FilePathName}.{_maxBackups}"))
                            {
                                File.Delete($"{FilePathName}.{_maxBackups}");
                            }

                            // Backups shift up by one, starting from the top: with maxBackups 3,
                            // .3 has just been deleted, then .2 becomes .3 and .1 becomes .2,
                            // which frees .1 for the current file.
                            for (int i = _maxBackups - 1; i > 0; i--)
                            {
                                string file = $"{FilePathName}.{i}";
                                if (File.Exists(file))
                                {
                                    string biggerFile = $"{FilePathName}.{i + 1}";
                                    // File.Move fails when the target exists, so any leftover file
                                    // is removed first.
                                    if (File.Exists(biggerFile))
                                    {
                                        File.Delete(biggerFile);
                                    }
                                    File.Move(file, biggerFile);
                                }
                            }

                            string lastFile = FilePathName + ".1";
                            // The loop has usually moved .1 away already, and clearing it keeps
                            // the Move below from hitting an existing target.
                            if (File.Exists(lastFile))
                            {
                                File.Delete(lastFile);
                            }
                            File.Move(FilePathName, lastFile);

                            // new logfile
                            using (var stream = File.Open(FilePathName, FileMode.Create))
                            {
                                stream.Close();
                            }
                        }

                        // Append to file
                        using (StreamWriter sw = File.AppendText(FilePathName))
                        {
                            // Each line starts with the local time to the millisecond, followed by
                            // the text.
                            sw.WriteLine(String.Format("{0:yyyy.MM.dd HH:mm:ss.fff} {1}", DateTime.Now, text));
                        }
                    }
                }
                catch (Exception)
                {

                }
            }
        }
    }
}
