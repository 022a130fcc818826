/*
 * Describes one OneDrive entry. MicrosoftGraphHelper fills only ItemID, Name and IsFolder, leaving
 * the flags, dates and content indicators at their defaults.
 */
namespace SyncFolder.Model {
    using System;

    public class OneDriveItem {
        public string ItemID { get; set; }
        public string Name { get; set; }
        public bool IsFolder { get; set; }
        public bool IsHidden { get; set; }
        public bool IsSystem { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public bool HasFolders { get; set; }
        public bool HasFiles { get; set; }
    }
}
