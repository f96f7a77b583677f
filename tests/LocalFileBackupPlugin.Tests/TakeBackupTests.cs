/*
 * Runs TakeBackup on a temporary folder made the current directory, with world/level.dat always
 * present so there is something to archive. Every BackupStatusChanged event is recorded. Archives
 * are read back from the Backups folder and checked for which entries they hold, the manifest
 * saved beside them, and when a dirty-only backup is skipped. The first argument decides whether
 * anything is stored; with it false, no Backups folder or event appears.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using ModuleShared;
using Newtonsoft.Json;
using Xunit;

namespace LocalFileBackupPlugin.Tests;

// The plug-in backs up the current directory, so these tests run one at a time in one class.
public class TakeBackupTests : IDisposable
{
    /// <summary>
    /// A fresh folder for each test; the constructor then makes it the current directory before
    /// PluginMain is built.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("backup").FullName;
    private readonly List<BackupStatusChangeEventArgs> raised = new();
    private readonly PluginMain plugin;
    private readonly PlatformInfo platform = new();

    public TakeBackupTests()
    {
        Directory.SetCurrentDirectory(dir);
        plugin = new PluginMain(new ConsoleLogger(), platform);
        plugin.BackupStatusChanged += (_, e) => raised.Add(e);
        // Gives every backup at least one file, and the dirty-only test a file to rename and
        // touch.
        Write("world/level.dat", "w");
    }

    public void Dispose() => Directory.Delete(dir, true);

    private void Write(string name, string text)
    {
        var path = Path.Combine(dir, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, text);
    }

    /// <summary>
    /// Throws if no Backups folder exists, which is why the storage test checks Directory.Exists
    /// instead.
    /// </summary>
    private string[] Archives() => Directory.GetFiles(Path.Combine(dir, "Backups"), "*.zip");

    [Fact]
    public void BackupLeavesOutExcludedTrashAndBackups()
    {
        // The root rules drop the cache folder and the root secret.txt; logs/.backupExclude drops
        // *.log only within logs.
        Write(".backupExclude", "cache\nsecret.txt");
        Write("logs/.backupExclude", "*.log");
        Write("logs/latest.log", "l");
        Write("logs/keep.txt", "k");
        Write("cache/c.bin", "c");
        Write("secret.txt", "s");
        Write("world/secret.txt", "kept: the rule is for the root only");
        Write(".trash/old.txt", "t");
        Write("Backups/older.bin", "b");

        plugin.TakeBackup(true, false, false, false, true);

        using var zip = ZipFile.OpenRead(Archives().Single());
        // Sorted entry names, with forward slashes. The exclusion files themselves are kept, while
        // .trash and Backups are left out with no rule naming them.
        Assert.Equal(new[] { ".backupExclude", "logs/.backupExclude", "logs/keep.txt", "world/level.dat", "world/secret.txt" },
            zip.Entries.Select(e => e.FullName).Order());
    }

    [Fact]
    public void ManifestIsSavedBesideArchiveAndRaised()
    {
        plugin.TakeBackup(true, false, true, false, false);

        var archive = Archives().Single();
        var manifest = JsonConvert.DeserializeObject<BackupManifest>(File.ReadAllText(Path.ChangeExtension(archive, ".json")));
        // Eight digits, six digits and 32 lowercase hex characters; the manifest lies beside the
        // archive under the same name with .json.
        Assert.Matches(@"^\d{8}-\d{6}-[0-9a-f]{32}\.zip$", manifest.Filename);
        Assert.Equal(Path.GetFileName(archive), manifest.Filename);
        Assert.True(manifest.Sticky && manifest.StoredLocally && manifest.CreatedAutomatically);
        Assert.Equal(new FileInfo(archive).Length, manifest.TotalSizeBytes);
        // The SHA-1 of the whole archive in uppercase hex, as Convert.ToHexString writes it.
        Assert.Equal(Convert.ToHexString(SHA1.HashData(File.ReadAllBytes(archive))), manifest.HashSHA1);
        Assert.Equal(platform.OS, manifest.SourceOS);
        // Exactly one Created event, carrying the same manifest Id as the saved file.
        var e = Assert.Single(raised);
        Assert.Equal(BackupAction.Created, e.Action);
        Assert.Equal(manifest.Id, e.Manifest.Id);
    }

    [Fact]
    public void DirtyOnlySkipsUntilAFileOrTheFileSetChanges()
    {
        // The first dirty-only backup is made. The second finds nothing changed (the new archive
        // in Backups does not count) and is skipped.
        plugin.TakeBackup(true, false, false, true, false);
        plugin.TakeBackup(true, false, false, true, false);
        Assert.Single(Archives());

        // a rename keeps the file's write time: only the file set tells of it
        File.Move(Path.Combine(dir, "world/level.dat"), Path.Combine(dir, "world/level.dat_old"));
        plugin.TakeBackup(true, false, false, true, false);
        Assert.Equal(2, Archives().Length);

        // A write time a minute ahead counts as a change even with the file set unchanged.
        File.SetLastWriteTimeUtc(Path.Combine(dir, "world/level.dat_old"), DateTime.UtcNow.AddMinutes(1));
        plugin.TakeBackup(true, false, false, true, false);
        Assert.Equal(3, Archives().Length);
    }

    [Fact]
    public void LocalDecidesWhetherAnArchiveIsStored()
    {
        // Not stored locally: no Backups folder is made and no event is raised.
        plugin.TakeBackup(false, true, false, false, true);
        Assert.False(Directory.Exists(Path.Combine(dir, "Backups")));
        Assert.Empty(raised);
    }
}
