/*
 * Flat record of one conflicting file or folder. It keeps the modification time and length for
 * location A and location B side by side, so both versions can be compared.
 */
namespace SyncFolder.Model {
    using System;
    public class ConflictItemInfo {
        public enum ConflictStatus {
            ModifiedInBothLocations,
            SingleInA,
            SingleInB
        }


        public bool IsFolder { get; set; }
        public string RelativePathName { get; set; }

        public ConflictStatus Status { get; set; }

        public DateTime ModifiedDateTimeUtcA { get; set; }

        public long LengthA { get; set; }

        public DateTime ModifiedDateTimeUtcB { get; set; }

        public long LengthB { get; set; }
    }
}
