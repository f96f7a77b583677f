using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using ModuleShared;

namespace LocalFileBackupPlugin
{
    /// <summary>
    /// Takes backups of the instance's files into its Backups folder.
    /// </summary>
    public sealed class PluginMain : AMPPlugin
    {
        /// <summary>
        /// The folder, under the instance folder, that holds each archive and its manifest.
        /// </summary>
        private const string BackupDir = "Backups";

        private readonly ILogger log;
        private readonly IPlatformInfo platform;

        public PluginMain(ILogger log, IPlatformInfo platform)
        {
            this.log = log;
            this.platform = platform;
        }

        /// <summary>
        /// Raised with BackupAction.Created once a backup's archive and manifest are saved.
        /// </summary>
        public event EventHandler<BackupStatusChangeEventArgs> BackupStatusChanged;

        /// <summary>
        /// Zips the instance folder (the current directory) into Backups, beside a manifest named
        /// like the archive.
        /// </summary>
        [ScheduleableTask("Take a backup of the instance's files")]
        public void TakeBackup(bool Local, bool S3, bool Sticky, bool DirtyOnly, bool BackupWhileRunning)
        {
            // BackupWhileRunning has no effect: nothing here tells the plug-in the app's state.
            // There is no remote store, so S3 only earns a warning.
            if (S3)
            {
                log.Warning("No remote store is available, so the backup is not stored remotely.");
            }

            // The local store is the only one, so without it there is nothing to do.
            if (!Local)
            {
                log.Warning("No backup taken: there is nowhere to store it.");
                return;
            }

            // The backups themselves and the file manager's trash are never backed up.
            var root = new DirectoryInfo(Directory.GetCurrentDirectory());
            var files = Collect(root, BackupDir, ".trash").ToList();
            var backups = Directory.CreateDirectory(Path.Combine(root.FullName, BackupDir));

            if (DirtyOnly && !ChangedSinceLastBackup(root, backups, files))
            {
                log.Info("No backup taken: no file changed since the last backup.");
                return;
            }

            // The task runs from a schedule, so the backup is taken automatically, by the scheduler.
            var manifest = new BackupManifest
            {
                ModuleName = GetType().Assembly.GetName().Name,
                TakenBy = "Scheduler",
                CreatedAutomatically = true,
                Sticky = Sticky,
                SourceOS = platform.OS
            };
            var archive = Path.Combine(backups.FullName, manifest.Filename);

            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                foreach (var file in files)
                {
                    zip.CreateEntryFromFile(file.FullName, EntryName(root, file));
                }
            }

            // Size and hash are taken from the finished archive, so they describe the stored file.
            manifest.TotalSizeBytes = new FileInfo(archive).Length;
            using (var stream = File.OpenRead(archive))
            {
                manifest.HashSHA1 = Convert.ToHexString(SHA1.HashData(stream));
            }

            // The manifest is saved beside the archive under the same name, so each finds the other.
            File.WriteAllText(Path.ChangeExtension(archive, ".json"), JsonConvert.SerializeObject(manifest, Formatting.Indented));
            log.Info($"Backup taken: {manifest.Filename}");
            BackupStatusChanged?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Created));
        }

        /// <summary>
        /// Whether a file was written after the newest backup, or the set of files differs from the
        /// one in its archive (a delete, move or rename keeps or leaves no newer write time).
        /// </summary>
        private static bool ChangedSinceLastBackup(DirectoryInfo root, DirectoryInfo backups, List<FileInfo> files)
        {
            // The newest manifest marks the last backup; with none, any file counts as changed.
            var last = backups.GetFiles("*.json")
                .Select(f => JsonConvert.DeserializeObject<BackupManifest>(File.ReadAllText(f.FullName)))
                .MaxBy(m => m.Timestamp);
            var newest = last?.Timestamp ?? DateTime.MinValue;

            if (files.Any(f => f.LastWriteTimeUtc > newest))
            {
                return true;
            }

            // The last archive's entries are the file set it saved; a missing archive saved none.
            var saved = new HashSet<string>();
            var lastArchive = last == null ? null : Path.Combine(backups.FullName, last.Filename);
            if (File.Exists(lastArchive))
            {
                using (var zip = ZipFile.OpenRead(lastArchive))
                {
                    saved.UnionWith(zip.Entries.Select(e => e.FullName));
                }
            }

            return !saved.SetEquals(files.Select(f => EntryName(root, f)));
        }

        /// <summary>
        /// A file's path in the archive: relative to the instance folder, with '/' separators.
        /// </summary>
        private static string EntryName(DirectoryInfo root, FileInfo file)
        {
            return Path.GetRelativePath(root.FullName, file.FullName).Replace('\\', '/');
        }

        /// <summary>
        /// The files to back up under dir. A folder's .backupExclude lists wildcard patterns of
        /// names in that folder to leave out; skip names more, for dir alone.
        /// </summary>
        private static IEnumerable<FileInfo> Collect(DirectoryInfo dir, params string[] skip)
        {
            var excludeFile = Path.Combine(dir.FullName, ".backupExclude");
            var patterns = File.Exists(excludeFile) ? File.ReadAllLines(excludeFile) : Array.Empty<string>();
            var rules = skip.Concat(patterns).Select(Wildcard.ToRegex).ToList();

            var kept = dir.GetFiles().Where(f => !rules.Any(r => r.IsMatch(f.Name)));

            // An excluded folder is left out whole; the others are searched with their own rules.
            var folders = dir.GetDirectories().Where(d => !rules.Any(r => r.IsMatch(d.Name)));
            return kept.Concat(folders.SelectMany(d => Collect(d)));
        }
    }
}
