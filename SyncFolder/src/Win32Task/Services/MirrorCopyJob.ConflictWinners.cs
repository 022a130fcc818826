using System.Collections.Generic;
using System.IO;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        /// <summary>
        /// Picks, for each file modified at both locations (index 0 is A, index 1 is B), the
        /// version copied over the other: the newer one, or A's with CopyToOtherLocation. The
        /// chosen version's MustBeCopied gives the direction (true: A's goes to B, false: B's goes
        /// to A), and its OldName names the other version, which is the file saved by
        /// SaveConflictingFilesByRenaming. DontCopyAndReport copies nothing.
        /// </summary>
        private Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties> ExtractNewestFilesFromConflictFiles(
            List<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>[]> bothModifiedFiles, FileCopyMode copyMode)
        {
            var newestFiles = new Dictionary<string, Win32FilesAndFoldersCollector.FileBackupProperties>();
            if (copyMode == FileCopyMode.DontCopyAndReport)
            {
                return newestFiles;
            }

            foreach (var pair in bothModifiedFiles)
            {
                bool aIsNewest = copyMode == FileCopyMode.CopyToOtherLocation || pair[0].Value.ModifiedDateTimeUtc >= pair[1].Value.ModifiedDateTimeUtc;
                var newest = aIsNewest ? pair[0] : pair[1];
                newest.Value.MustBeCopied = aIsNewest;
                newest.Value.OldName = Path.GetFileName(aIsNewest ? pair[1].Key : pair[0].Key);
                newestFiles.Add(newest.Key, newest.Value);
            }

            return newestFiles;
        }

        /// <summary>
        /// Picks, for each folder modified at both locations (index 0 is A, index 1 is B), the
        /// newer version; its MustBeCopied gives the direction as for files.
        /// </summary>
        private Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties> ExtractNewestFoldersFromConflictFiles(
            List<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>[]> bothModifiedFolders)
        {
            var newestFolders = new Dictionary<string, Win32FilesAndFoldersCollector.FolderBackupProperties>();
            foreach (var pair in bothModifiedFolders)
            {
                bool aIsNewest = pair[0].Value.ModifiedDateTimeUtc >= pair[1].Value.ModifiedDateTimeUtc;
                var newest = aIsNewest ? pair[0] : pair[1];
                newest.Value.MustBeCopied = aIsNewest;
                newestFolders.Add(newest.Key, newest.Value);
            }

            return newestFolders;
        }
    }
}
