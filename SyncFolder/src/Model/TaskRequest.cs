namespace SyncFolder.Model {
    /// <summary>
    /// One task of an ExecJob or QueueJob request: the task's settings plus what the host knows
    /// only at run time (drive letters, credentials, removable media, the last status).
    /// </summary>
    public class TaskRequest {
        public MirrorCopyOptions Task { get; set; }

        public string SourceDriveLetter { get; set; }
        public string SourceAccountName { get; set; }
        public string SourcePassword { get; set; }
        public string PrivKeyPassphraseA { get; set; }
        public bool SourceIsRemovable { get; set; }

        public string DestinationDriveLetter { get; set; }
        public string DestinationAccountName { get; set; }
        public string DestinationPassword { get; set; }
        public string PrivKeyPassphraseB { get; set; }
        public bool DestinationIsRemovable { get; set; }

        public bool Simulate { get; set; }
        public bool IsBackgroundTaskRequest { get; set; }
        public bool NotifyWhenFinished { get; set; }
        public TaskBackupStatus PreviousBackupStatus { get; set; }
    }
}
