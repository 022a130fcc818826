/*
 * Describes a folder as listed for browsing: its ID, parent path and name, dates, hidden, system
 * and inaccessible flags, whether it holds files or subfolders, and the names of its subfolders.
 */
namespace SyncFolder.Model {
    using System;
    using System.Collections.Generic;

    public class FolderInfo {
        public string FolderID { get; set; }
        public string ParentPathName { get; set; }
        public string Name { get; set; }
        /// <summary>
        /// Both dates stay at DateTime.MinValue until a value is assigned.
        /// </summary>
        public DateTime CreationDate { get; set; } = DateTime.MinValue;
        public DateTime ModificationDate { get; set; } = DateTime.MinValue;
        public bool IsHidden { get; set; }
        public bool IsSystem { get; set; }
        public bool IsUnaccessible { get; set; }
        public bool HasFiles { get; set; }
        public bool HasFolders { get; set; }
        public IList<string> SubFolders { get; set; } = new List<string>();
        public bool IsRoot { get; set; }
    }
}
