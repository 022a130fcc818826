namespace SyncFolder.Model {
    /// <summary>
    /// Values of MirrorCopyOptions.FilesFilterMode: with INCLUSIVE only the included file types
    /// are synced, otherwise all but the excluded ones.
    /// </summary>
    public static class SyncFilterModes {
        public const int INCLUSIVE = 1;
    }
}
