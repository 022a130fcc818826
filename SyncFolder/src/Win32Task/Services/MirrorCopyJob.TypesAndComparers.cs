/*
 * Holds the error event data, mode and result enums, and equality comparers used by the mirror
 * copy job, plus a path containment helper. The dictionary comparers match key/value pairs by
 * comparing keys without regard to case. Their hash codes come from the lowercased key, so keys
 * that are equal under the case-insensitive test land in the same bucket.
 */
using System;
using System.Collections.Generic;

namespace SyncFolder.Win32Task.Services
{
    public partial class MirrorCopyJob
    {
        public partial class CopyErrorEventArgs : EventArgs
        {
            public enum ErrorTrigger
            {
                Global,
                LocA,
                LocB
            }
            public string SourcePath { get; set; }
            public string DestinationPath { get; set; }

            public string FolderPath { get; set; }
            public string Message { get; set; }
            public int HResult { get; set; }
            public int Step { get; set; }
        }

        private enum FileFolderDeleteMode
        {
            KeepWhenModifiedAndReport,
            KeepWhenModifiedAndRestore
        }

        private enum FileCopyMode
        {
            DontCopyAndReport,
            CopyNewerWithRenameOlder,
            CopyNewer,
            CopyToOtherLocation
        }

        private enum CopyResult
        {
            Success,
            OneOrMoreErrors,
            NotEnoughSpaceOnTarget,
            CancelledByUser,
            DeviceHasDisconnected
        }

        private class FoldersDictionaryNameComparer : IEqualityComparer<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>>
        {
            public bool Equals(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> x, KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> y)
            {
                return x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> x)
            {
                // Lowercasing before hashing keeps this consistent with the case-insensitive
                // Equals: "Doc" and "DOC" give the same hash.
                return x.Key.ToLower().GetHashCode();
            }
        }

        private class FoldersDictionaryNameAndHasChildrenComparer : IEqualityComparer<KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties>>
        {
            /// <summary>
            /// Set once by the constructor and never changed afterwards, so one comparer instance
            /// behaves the same way for its whole life.
            /// </summary>
            private bool _checkHasChildren = false;

            public FoldersDictionaryNameAndHasChildrenComparer(bool checkHasChildren)
            {
                _checkHasChildren = checkHasChildren;
            }
            public bool Equals(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> x, KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> y)
            {
                bool hasSameName = x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase);
                // Only x's HasChildren is tested. With the check on, a childless x matches
                // nothing, not even a y with the same name, whatever y holds.
                if (_checkHasChildren && x.Value.HasChildren == false)
                {
                    return false;
                }
                return hasSameName;
            }

            public int GetHashCode(KeyValuePair<string, Win32FilesAndFoldersCollector.FolderBackupProperties> x)
            {
                // Hashes by name alone, like the plain name comparer, because HasChildren only
                // affects Equals.
                return x.Key.ToLower().GetHashCode();
            }
        }
        private class FilesDictionaryNameComparer : IEqualityComparer<KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties>>
        {
            public bool Equals(KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> x, KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> y)
            {
                return x.Key.Equals(y.Key, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(KeyValuePair<string, Win32FilesAndFoldersCollector.FileBackupProperties> x)
            {
                return x.Key.ToLower().GetHashCode();
            }
        }

        private class StringStartsWithComparer : IEqualityComparer<string>
        {
            public bool Equals(string x, string y)
            {
                // Prefix test rather than equality: x "Doc\a.txt" with y "Doc" gives true, but the
                // swapped pair gives false. "Docs\a.txt" also starts with "Doc".
                return x.StartsWith(y, StringComparison.OrdinalIgnoreCase);
            }

            public int GetHashCode(string x)
            {
                return x.ToLower().GetHashCode();
            }
        }

        /// <summary>
        /// True when the relative path is the folder or lies below it, regardless of case: "Doc"
        /// holds "Doc\a.txt" but not "Docs\a.txt".
        /// </summary>
        private static bool IsInFolder(string path, string folder)
        {
            // StartsWith guarantees path is at least as long as folder, and && short-circuits, so
            // path[folder.Length] is only read when it exists. For "Doc\a.txt" and "Doc", the
            // character at index 3 is '\\', so the result is true.
            return path.StartsWith(folder, StringComparison.OrdinalIgnoreCase) &&
                (path.Length == folder.Length || path[folder.Length] == '\\' || path[folder.Length] == '/');
        }
    }
}
