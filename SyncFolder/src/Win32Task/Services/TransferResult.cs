namespace SyncFolder.Win32Task.Services
{
    /// <summary>
    /// Outcome of FileExt.CopyFileWithProgress.
    /// </summary>
    public enum TransferResult
    {
        Success,
        Failed,
        Cancelled
    }
}
