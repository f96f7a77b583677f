namespace LocalFileBackupPlugin
{
    /// <summary>
    /// The status changes a backup goes through, carried by BackupStatusChangeEventArgs.
    /// </summary>
    public enum BackupAction
    {
        /// <summary>The backup was taken and stored locally.</summary>
        Created
    }
}
