/*
 * Describes one conflicting file by relative path, conflict status, UTC modification time and
 * length. It is the leaf of the ConflictDirectoryInfo tree.
 */
namespace SyncFolder.Model {
    using System;

    public class ConflictFileInfo {
        public enum ConflictStatus {
            ModifiedInBothLocations,
            SingleInA,
            SingleInB
        }

        public string RelativePathName { get; set; }
        public ConflictStatus Status { get; set; }
        public DateTime ModifiedDateTimeUtc { get; set; }
        public long Length { get; set; }
    }
}
