using System.IO.Compression;
using System.Security.Cryptography;
using ModuleShared;
using Newtonsoft.Json;

namespace LocalFileBackupPlugin
{
    public sealed class PluginMain : AMPPlugin
    {
        private const string BackupDir = "Backups";
        private readonly ILogger log;
        private readonly IPlatformInfo platform;

        public PluginMain(ILogger log, IPlatformInfo platform)
        {
            this.log = log;
            this.platform = platform;
        }

        public event EventHandler<BackupStatusChangeEventArgs> BackupStatusChanged;

        [ScheduleableTask("Take a backup of the instance's files")]
        public void TakeBackup(bool Local, bool S3, bool Sticky, bool DirtyOnly, bool BackupWhileRunning)
        {
            // BackupWhileRunning has no effect: nothing here tells the plug-in the app's state.
            if (S3) log.Warning("No remote store is available, so the backup is not stored remotely.");
            if (!Local)
            {
                log.Warning("No backup taken: there is nowhere to store it.");
                return;
            }
            var root = new DirectoryInfo(Directory.GetCurrentDirectory());
            var files = Collect(root, BackupDir, ".trash").ToList();
            var backups = Directory.CreateDirectory(Path.Combine(root.FullName, BackupDir));
            if (DirtyOnly)
            {
                var newest = backups.GetFiles("*.json").Select(f => JsonConvert.DeserializeObject<BackupManifest>(File.ReadAllText(f.FullName)).Timestamp).DefaultIfEmpty(DateTime.MinValue).Max();
                if (!files.Any(f => f.LastWriteTimeUtc > newest))
                {
                    log.Info("No backup taken: no file changed since the last backup.");
                    return;
                }
            }
            var manifest = new BackupManifest { ModuleName = GetType().Assembly.GetName().Name, TakenBy = "Scheduler", CreatedAutomatically = true, Sticky = Sticky, SourceOS = platform.OS };
            var archive = Path.Combine(backups.FullName, manifest.Filename);
            using (var zip = ZipFile.Open(archive, ZipArchiveMode.Create))
            {
                foreach (var f in files) zip.CreateEntryFromFile(f.FullName, Path.GetRelativePath(root.FullName, f.FullName).Replace('\\', '/'));
            }
            manifest.TotalSizeBytes = new FileInfo(archive).Length;
            using (var stream = File.OpenRead(archive)) manifest.HashSHA1 = Convert.ToHexString(SHA1.HashData(stream));
            File.WriteAllText(Path.ChangeExtension(archive, ".json"), JsonConvert.SerializeObject(manifest, Formatting.Indented));
            log.Info($"Backup taken: {manifest.Filename}");
            BackupStatusChanged?.Invoke(this, new BackupStatusChangeEventArgs(manifest, BackupAction.Created));
        }

        // A folder's .backupExclude lists wildcard patterns of names in that folder to leave out.
        private static IEnumerable<FileInfo> Collect(DirectoryInfo dir, params string[] skip)
        {
            var excludeFile = Path.Combine(dir.FullName, ".backupExclude");
            var rules = skip.Concat(File.Exists(excludeFile) ? File.ReadAllLines(excludeFile) : []).Select(Wildcard.ToRegex).ToList();
            return dir.GetFiles().Where(f => !rules.Any(r => r.IsMatch(f.Name)))
                .Concat(dir.GetDirectories().Where(d => !rules.Any(r => r.IsMatch(d.Name))).SelectMany(d => Collect(d)));
        }
    }
}
