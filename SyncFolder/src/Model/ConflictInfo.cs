/*
 * Groups the conflict items found for one task, identified by TaskID. Items starts as an empty
 * list.
 */
namespace SyncFolder.Model {
    using System.Collections.Generic;

    public class ConflictInfo {
        public string TaskID { get; set; }
        public List<ConflictItemInfo> Items { get; set; } = new List<ConflictItemInfo>();
    }
}
