/*
 * Holds the files and folders a two-way sync could not settle for one task, stored as JSON through
 * DataContractJsonSerializer. Load reads a task's saved set back by task id, Save writes the
 * current lists under TaskId, and Clear empties both lists in memory without touching the file.
 */
namespace SyncFolder.Model {
    using System.Collections.Generic;
    using System.IO;
    using System.Runtime.Serialization.Json;
    using Windows.Storage;

    /// <summary>
    /// The conflicts a two-way sync left for the user, kept per task in the local folder as
    /// "&lt;TaskId&gt;-conflicts.json" until they are resolved.
    /// </summary>
    public class TaskExecutionConflict {
        public class FileConflict {
            public string RelativePathName { get; set; }
            public bool IsSingle { get; set; }
            public bool InLocA { get; set; }
            public bool IsModified { get; set; }
        }

        public class FolderConflict {
            public string RelativePathName { get; set; }
            public bool IsSingle { get; set; }
            public bool InLocA { get; set; }
        }

        /// <summary>
        /// TaskId must be set before Save, since it names the file that Save writes.
        /// </summary>
        public string TaskId { get; set; }
        public List<FileConflict> ConflictFiles { get; set; } = new List<FileConflict>();
        public List<FolderConflict> ConflictFolders { get; set; } = new List<FolderConflict>();

        private static string FilePathName(string taskId) {
            // Load and Save for the same id reach the same file: an id "t1" gives the local folder
            // path followed by "\t1-conflicts.json".
            return ApplicationData.Current.LocalFolder.Path + "\\" + taskId + "-conflicts.json";
        }

        /// <summary>
        /// Null when the task has no saved conflicts.
        /// </summary>
        public static TaskExecutionConflict Load(string taskId) {
            var filePathName = FilePathName(taskId);
            if (!File.Exists(filePathName)) {
                return null;
            }
            using (var stream = File.OpenRead(filePathName)) {
                return (TaskExecutionConflict)new DataContractJsonSerializer(typeof(TaskExecutionConflict)).ReadObject(stream);
            }
        }

        public void Clear() {
            ConflictFiles.Clear();
            ConflictFolders.Clear();
        }

        public void Save() {
            // File.Create truncates an existing file, so saving after Clear leaves a file with
            // empty lists instead of removing it, and Load then returns an object rather than
            // null.
            using (var stream = File.Create(FilePathName(TaskId))) {
                new DataContractJsonSerializer(typeof(TaskExecutionConflict)).WriteObject(stream, this);
            }
        }
    }
}
