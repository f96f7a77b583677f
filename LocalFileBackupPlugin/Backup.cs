using System;
using Newtonsoft.Json;
using ModuleShared;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Details of a backup made by this module.
    /// </summary>
    public class BackupManifest
    {
        /// <summary>
        /// Unique ID of this Backup
        /// </summary>
        public Guid Id { get; set; } = Guid.NewGuid();

        /// <summary>
        /// If this Backup is linked to another, it'll provide its id here.
        /// </summary>
        public Guid? ParentManifest { get; set; }

        /// <summary>
        /// Name of the module that took this backup
        /// </summary>
        public string ModuleName { get; set; }

        /// <summary>
        /// Timestamp of when the backup was made
        /// </summary>
        public DateTime Timestamp { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Filenme of the backup
        /// </summary>
        [JsonIgnore]
        public string Filename { get => $"{Timestamp:yyyyMMdd-HHmmss}-{Id:N}.zip"; }

        /// <summary>
        /// Who took this backup, allongside the timestamp.
        /// </summary>
        public string TakenBy { get; set; }

        /// <summary>
        /// Flag to describe if a logged timestamp should be considered normal, or caused by an unscheduled event.
        /// </summary>
        public bool CreatedAutomatically { get; set; }

        /// <summary>
        /// A nice name for this backup
        /// </summary>
        public string Name { get; set; }

        /// <summary>
        /// If available, this'll be the description of the backup
        /// </summary>
        public string Description { get; set; }

        /// <summary>
        /// Reference to a secondary file that will provide extra-backup info that will allow post-restore processing
        /// </summary>
        public string META { get; set; }

        /// <summary>
        /// Number of bytes that the backup resulted with, useful for when it's always zipped.
        /// </summary>
        public long TotalSizeBytes { get; set; } = 0;

        /// <summary>
        /// Flag that describes the OS that it was taken from, when module and/or tool supports multiple OSes.
        /// </summary>
        public SupportedOS SourceOS { get; set; }


        /// <summary>
        /// This backup shouldn't count towards the storage limit imposed by the sub-capability.
        /// </summary>
        public bool Sticky { get; set; } = false;

        // storage

        /// <summary>
        /// Wether this backup is stored in the hosting system. Certain operations will be denied if this is set to FALSE.
        /// </summary>
        public bool StoredLocally { get; set; } = true;

        /// <summary>
        /// Wether it's been backed up to a remote service by over-riding plugins.
        /// </summary>
        public bool StoredRemotely { get; set; } = false;

        /// <summary>
        /// Remote handling plugins can store the ID of the remote store (s3 key, etc).
        /// </summary>
        public string RemoteStoreId { get; set; }

        /// <summary>
        /// Hash of contents of this backup
        /// </summary>
        public string HashSHA1 { get; set; }
    }

    /// <summary>
    /// Event data raised when a backup's status changes; all three values are set once in the
    /// constructor and are read-only afterwards.
    /// </summary>
    public class BackupStatusChangeEventArgs: EventArgs
    {
        /// <summary>
        /// Reason defaults to null, so handlers must allow a change that carries no explanation.
        /// </summary>
        public BackupStatusChangeEventArgs(BackupManifest Manifest, BackupAction Action, string Reason = null)
        {
            // Parameter names match the property names, so the "this." prefix is required; without
            // it each line would assign the parameter to itself and the properties would stay null
            // or default.
            this.Manifest = Manifest;
            this.Action = Action;
            this.Reason = Reason;
        }
        /// <summary>
        /// This is the same manifest reference the caller passed in, so a handler that edits its
        /// settable properties changes the caller's object too.
        /// </summary>
        public BackupManifest Manifest { get; }
        public BackupAction Action { get; }
        /// <summary>
        /// Null when no reason was given, for example "new BackupStatusChangeEventArgs(manifest,
        /// action)".
        /// </summary>
        public string Reason { get; }
    }
}
