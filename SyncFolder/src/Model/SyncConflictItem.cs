/*
 * Records what to do with one conflicting file or folder (copy it to B, copy it to A, or ignore
 * it), together with its relative path and conflict status.
 */
namespace SyncFolder.Model {

    public class SyncConflictItem {
        public enum CopyDirection {
            CopyToB,
            CopyToA,
            Ignore
        }

        public bool IsFolder { get; set; }
        public string RelativePathName { get; set; }
        public CopyDirection Direction { get; set; }
        public ConflictItemInfo.ConflictStatus Status { get; set; }
    }
}
