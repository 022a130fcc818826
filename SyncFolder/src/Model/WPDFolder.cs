namespace SyncFolder.Model {
    using System;

    /// <summary>
    /// A storage or folder on a portable device as listed for the host.
    /// </summary>
    public class WPDFolder {
        public string FolderID { get; set; }
        public string Name { get; set; }
        public bool IsHidden { get; set; }
        public bool IsSystem { get; set; }
        public int SubFoldersCount { get; set; }
        public DateTime CreationDate { get; set; }
        public DateTime ModificationDate { get; set; }
        public bool HasFiles { get; set; }
    }
}
