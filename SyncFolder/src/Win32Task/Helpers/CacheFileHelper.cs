/*
 * Keeps one location's file and folder listing between runs as two '?'-separated text files,
 * <prefix>-files.cache and <prefix>-dirs.cache. The Create methods write entries sorted by path,
 * each date both as text and as DateTime.ToBinary. LoadFilesAndFoldersFromCacheFiles reads them
 * back into the caller's dictionaries, folders first so that each file and subfolder can flag its
 * parent's HasChildren. DeleteCacheFiles removes both files. Loading is all-or-nothing: a bad
 * record leaves both dictionaries cleared and false returned.
 */
using SyncFolder.Win32Task.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SyncFolder.Win32Task.Helpers
{
    internal static class CacheFileHelper
    {
        /// <summary>
        /// Needs both cache files to exist. If either is missing, a record can't be parsed or
        /// added, or reading throws, both dictionaries are cleared (entries the caller put in
        /// before included) and false is returned. cacheError is set only when a record could not
        /// be added or a file record failed to parse; a bad folder date throws to the outer catch,
        /// which returns false with cacheError still false. isLocA only picks the A or B label in
        /// log messages; every entry gets IsLocA false.
        /// </summary>
        public static bool LoadFilesAndFoldersFromCacheFiles(string cacheFilePrefixPath, Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesDict, Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> foldersDict, bool isLocA, out bool cacheError)
        {
            cacheError = false;
            string filesCacheFilePath = cacheFilePrefixPath + "-files.cache";
            string dirsCacheFilePath = cacheFilePrefixPath + "-dirs.cache";
            if (File.Exists(filesCacheFilePath) && File.Exists(dirsCacheFilePath))
            {
                try
                {

                    string locationLabel = isLocA ? "A" : "B";

                    // The readers and writers are disposed on every way out, a throw included.
                    using StreamReader dirsCacheReadStream = new StreamReader(dirsCacheFilePath);
                    string line;
                    while ((line = dirsCacheReadStream.ReadLine()) != null)
                    {
                        // Fields are path, modified text, created text, IsSingle, modified binary
                        // and created binary; '?' is not allowed in Windows file names, so
                        // record[0] is the whole path.
                        string[] record = line.Split('?');
                        string path = record[0];
                        // A record of three or fewer fields carries no IsSingle and counts as
                        // false.
                        bool isSingle = record.Length > 3 ? Convert.ToBoolean(record[3]) : false;
                        DateTime modifiedDateTimeUtc;
                        DateTime createdDateTimeUtc;
                        // Six-field records use the binary values, which round-trip ticks and
                        // DateTimeKind exactly; shorter ones parse the current-culture text, which
                        // has no fractions of a second. A record of exactly five fields throws on
                        // record[5], which the outer catch turns into a failed load.
                        if (record.Length > 4)
                        {
                            // Convert from binary date and time representation
                            long modifiedBinary = Convert.ToInt64(record[4]);
                            modifiedDateTimeUtc = DateTime.FromBinary(modifiedBinary);
                            long createdBinary = Convert.ToInt64(record[5]);
                            createdDateTimeUtc = DateTime.FromBinary(createdBinary);
                        }
                        else
                        {
                            // Convert from string date and time
                            modifiedDateTimeUtc = Convert.ToDateTime(record[1]);
                            createdDateTimeUtc = Convert.ToDateTime(record[2]);
                        }

                        try
                        {
                            // Dictionary.Add throws on a path already present, from a repeated
                            // line or an entry the caller added; the throw is logged and sets
                            // cacheError, and reading goes on so every bad record gets logged.
                            foldersDict.Add(path, new Win32FilesAndFoldersCollector.FolderBackupProperties
                            {
                                ModifiedDateTimeUtc = modifiedDateTimeUtc,
                                CreatedDateTimeUtc = createdDateTimeUtc,
                                IsSingle = isSingle,
                                IsLocA = false
                            });
                        }
                        catch (Exception ex)
                        {
                            ConditionalFileLogger.Log("Can't add folder " + path + " from " + locationLabel + " cache to foldersDict, error: " + ex.Message);
                            cacheError = true;
                        }

                        // Records are written sorted by path, and a parent path is a prefix of its
                        // child's, so it sorts first and is already in foldersDict here. The
                        // assignment below compiles only because FolderBackupProperties is a
                        // class, so the flag lands on the stored entry. A root, whose
                        // GetDirectoryName is null, or a folder whose parent is not cached matches
                        // nothing and gets the default pair.
                        string parentFolderPath = Path.GetDirectoryName(path);
                        var parentFolder = foldersDict.FirstOrDefault(f => f.Key == parentFolderPath);
                        if (!parentFolder.Equals(default(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>)))
                        {
                            parentFolder.Value.HasChildren = true;
                        }
                    }
                    dirsCacheReadStream.Close();

                    using StreamReader fileCacheReadStream = new StreamReader(filesCacheFilePath);
                    // Sorted files come mostly grouped by folder, so the parent lookup is redone
                    // only when the folder differs from the previous line's.
                    string lastFolderPath = "";
                    while ((line = fileCacheReadStream.ReadLine()) != null)
                    {
                        string[] record = line.Split('?');
                        string path = record[0];
                        try
                        {
                            DateTime modifiedDateTimeUtc;
                            // Fields are path, modified text, length and modified binary;
                            // four-field records use the binary date, shorter ones parse the text,
                            // and any parse error is caught below as a record failure.
                            if (record.Length > 3)
                            {
                                // Convert from binary date and time representation
                                long modifiedBinary = Convert.ToInt64(record[3]);
                                modifiedDateTimeUtc = DateTime.FromBinary(modifiedBinary);
                            }
                            else
                            {
                                // Convert from string date and time
                                modifiedDateTimeUtc = Convert.ToDateTime(record[1]);
                            }

                            filesDict.Add(path, new Win32FilesAndFoldersCollector.FileBackupProperties
                            {
                                ModifiedDateTimeUtc = modifiedDateTimeUtc,
                                Length = Convert.ToInt64(record[2]),
                                IsLocA = false
                            });
                        }
                        catch (Exception ex)
                        {
                            ConditionalFileLogger.Log("Can't add file " + path + " from " + locationLabel + " cache to filesDict, error: " + ex.Message);
                            cacheError = true;
                        }

                        string folderPath = Path.GetDirectoryName(path);
                        if (folderPath != lastFolderPath)
                        {
                            var folder = foldersDict.FirstOrDefault(f => f.Key == folderPath);
                            if (!folder.Equals(default(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>)))
                            {
                                folder.Value.HasChildren = true;
                            }
                            lastFolderPath = folderPath;
                        }
                    }
                    fileCacheReadStream.Close();
                    // A set cacheError falls through to the clearing below even though both files
                    // were read to the end.
                    if (!cacheError)
                    {
                        return true;
                    }
                }
                catch (Exception ex)
                {
                    // Also catches I/O errors opening or reading either file and folder records
                    // whose fields fail to parse.
                    ConditionalFileLogger.Log("Error reading cache file - Error: " + ex.Message);
                }
            }
            // Clearing on every failure path means a false return never leaves half-loaded
            // dictionaries.
            foldersDict.Clear();
            filesDict.Clear();
            return false;
        }

        /// <summary>
        /// Only files with status Success or NotCopied (no copy was needed) are written, so other files are absent from
        /// the next load. Failures are only logged; the caller is not told.
        /// </summary>
        public static void CreateFilesCacheFile(Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> filesDict, string cacheFilePathName)
        {
            try
            {
                ConditionalFileLogger.Log("Create files cache file " + cacheFilePathName);
                if (File.Exists(cacheFilePathName))
                {
                    File.Delete(cacheFilePathName);
                }
                using StreamWriter writeStream = new StreamWriter(cacheFilePathName);
                // Sorting by path keeps the files of one folder together for the loader's parent
                // lookup.
                foreach (var file in filesDict.OrderBy(f => f.Key))
                {
                    if (file.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.Success ||
                        file.Value.Status == Win32FilesAndFoldersCollector.FileBackupProperties.CopyStatus.NotCopied)
                    {
                        // Field 1 is the current-culture text of the date and field 3 its ToBinary
                        // value; the loader uses field 3 whenever a record has four fields.
                        writeStream.WriteLine(string.Format("{0}?{1}?{2}?{3}", file.Key, file.Value.ModifiedDateTimeUtc, file.Value.Length,
                            file.Value.ModifiedDateTimeUtc.ToBinary()));
                    }
                }
                writeStream.Close();
            }
            catch (Exception ex)
            {
                ConditionalFileLogger.Log("Exception '" + ex.Message + "' when creating the files cache file");
            }
        }

        /// <summary>
        /// Writes every folder when ignoreSyncFailed is true; otherwise folders with SyncFailed set
        /// are left out and so are missing from the next load. As with the files writer, failures
        /// are only logged, so after an error the cache file may be missing or partly written.
        /// </summary>
        public static void CreateFoldersCacheFile(Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> foldersDict, string cacheFilePathName, bool ignoreSyncFailed = false)
        {
            try
            {
                ConditionalFileLogger.Log("Create folders cache file " + cacheFilePathName);
                if (File.Exists(cacheFilePathName))
                {
                    File.Delete(cacheFilePathName);
                }

                using StreamWriter writeStream = new StreamWriter(cacheFilePathName);
                foreach (var folder in foldersDict.OrderBy(f => f.Key))
                {
                    if (ignoreSyncFailed || !folder.Value.SyncFailed)
                    {
                        // IsSingle is written as True or False, which Convert.ToBoolean reads
                        // back; the two binary dates at the end make the six-field record the
                        // loader reads exactly.
                        writeStream.WriteLine(string.Format("{0}?{1}?{2}?{3}?{4}?{5}", folder.Key, folder.Value.ModifiedDateTimeUtc, folder.Value.CreatedDateTimeUtc, folder.Value.IsSingle,
                            folder.Value.ModifiedDateTimeUtc.ToBinary(), folder.Value.CreatedDateTimeUtc.ToBinary()));
                    }
                }
                writeStream.Close();
            }
            catch (Exception ex)
            {
                ConditionalFileLogger.Log("Exception '" + ex.Message + "' when creating the folders cache file");
            }
        }

        /// <summary>
        /// Each file is deleted only if present, so a missing cache is not an error; exceptions
        /// from File.Delete are not caught here and reach the caller.
        /// </summary>
        public static void DeleteCacheFiles(string cacheFilePrefixPath)
        {
            string filesCacheFilePath = cacheFilePrefixPath + "-files.cache";
            if (File.Exists(filesCacheFilePath))
            {
                File.Delete(filesCacheFilePath);
            }
            string dirsCacheFilePath = cacheFilePrefixPath + "-dirs.cache";
            if (File.Exists(dirsCacheFilePath))
            {
                File.Delete(dirsCacheFilePath);
            }
        }
    }
}
