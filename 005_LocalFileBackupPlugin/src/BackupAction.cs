namespace LocalFileBackupPlugin
{
    /// <summary>
    /// The status changes a backup goes through, carried by BackupStatusChangeEventArgs.
    /// </summary>
    public enum BackupAction
    {
        /// <summary>The backup was taken and stored locally.</summary>
        Created,
        /// <summary>The backup was copied to a remote store by an over-riding plugin.</summary>
        StoredRemotely,
        /// <summary>The backup's contents were put back, ready for post-restore processing.</summary>
        Restored,
        /// <summary>The backup was removed.</summary>
        Deleted
    }
}
