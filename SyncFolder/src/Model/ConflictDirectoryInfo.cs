/*
 * Describes one conflicting folder by relative path, conflict status and UTC modification time,
 * and nests its conflicting files and subfolders so that a whole tree can be represented.
 */
namespace SyncFolder.Model {
    using System;
    using System.Collections.Generic;

    public class ConflictDirectoryInfo {
        public enum ConflictStatus {
            ModifiedInBothLocations,
            SingleInA,
            SingleInB
        }

        public string RelativePathName { get; set; }
        public ConflictStatus Status { get; set; }
        public DateTime ModifiedDateTimeUtc { get; set; }

        public List<ConflictFileInfo> Files { get; set; }
        public List<ConflictDirectoryInfo> Directories { get; set; }
    }
}
