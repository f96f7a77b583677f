/*
 * Runs the file manager plugin's web methods against real files. Each test gets its own temporary
 * folder holding a base folder, a folder mapped as the virtual directory "logs", and a settings
 * file naming the base folder; it then builds and initialises PluginMain and keeps the WebMethods
 * API and the one setting store. Every test starts with the static current session set to an admin
 * with every permission. To check refusals, a test switches that session or edits the store's
 * Security settings. Outcomes are checked on disk through helpers that resolve paths under the
 * base folder.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;
using Xunit;

namespace FileManagerPlugin.Tests;

public class WebMethodsTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so every test gets a fresh temporary folder and a
    /// plugin of its own.
    /// </summary>
    private readonly string dir = Directory.CreateTempSubdirectory("fm").FullName;
    private readonly string b, vd;
    private readonly PluginMain plugin;
    private readonly WebMethods fm;
    private readonly FileManagerSettingStore set;
    /// <summary>
    /// Shared by all tests: Without() with no names grants only the wildcard, which these tests
    /// treat as admin.
    /// </summary>
    private static readonly AmpSession Admin = Without();

    public WebMethodsTests()
    {
        b = Directory.CreateDirectory(Path.Combine(dir, "base")).FullName;
        vd = Directory.CreateDirectory(Path.Combine(dir, "vd")).FullName;
        // Gives the plugin its BasePath before PluginMain reads the config folder; P, W and R
        // assume that folder as the root of every relative path.
        File.WriteAllText(Path.Combine(dir, "FileManagerPlugin.kvp"), "FileManagerPlugin.FileManager.BasePath=" + b);
        plugin = new PluginMain(new ConsoleLogger(), new ConfigSerializer(dir), new PlatformInfo(), new RunningTasksManager(),
            new VirtualDirectoryService(new Dictionary<string, string> { ["logs"] = vd }));
        // The casts fail the constructor if Init hands back another API type or the plugin has
        // other than exactly one setting store.
        plugin.Init(out var api);
        fm = (WebMethods)api;
        set = (FileManagerSettingStore)plugin.SettingStores.Single();
        // Reset for every test, so tests that switch AmpSession.Current need not switch it back.
        AmpSession.Current = Admin;
    }

    public void Dispose()
    {
        plugin.Dispose();
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Grants "*" and then denies each named permission, so Without("DownloadFiles") allows
    /// everything but downloads; the tests rely on an explicit false outranking the wildcard.
    /// </summary>
    private static AmpSession Without(params string[] denied)
    {
        var s = new AmpSession { Permissions = { ["*"] = true } };
        foreach (var d in denied) s.Permissions[d] = false;
        return s;
    }

    /// <summary>
    /// Maps a path relative to the base folder, e.g. "sub/x" to base/sub/x.
    /// </summary>
    private string P(string rel) => Path.Combine(b, rel);
    /// <summary>
    /// Creates any missing parent folders first, so tests can write nested files in one call;
    /// returns the full path.
    /// </summary>
    private string W(string rel, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
        File.WriteAllText(P(rel), text);
        return P(rel);
    }
    private string R(string rel) => File.ReadAllText(P(rel));
    private static string B64(string s) => Convert.ToBase64String(Encoding.UTF8.GetBytes(s));
    private static string Text(string b64) => Encoding.UTF8.GetString(Convert.FromBase64String(b64));
    /// <summary>
    /// The path is appended as given, so escapes such as %20 or %2F reach the plugin undecoded.
    /// </summary>
    private static Uri U(string path) => new("http://localhost/" + path);
    private static Stream S(string s) => new MemoryStream(Encoding.UTF8.GetBytes(s));
    /// <summary>
    /// Polls for up to 10 seconds and fails the test if the task is still Ready; it returns the
    /// first other state it sees.
    /// </summary>
    private static TaskState Wait(ActionResult r)
    {
        Assert.True(SpinWait.SpinUntil(() => r.RunningTask.State != TaskState.Ready, 10000));
        return r.RunningTask.State;
    }

    [Fact]
    public void ListsVirtualDirectoriesFoldersFilesAndExclusions()
    {
        W("a.txt", "a");
        W("sub/x", "x");
        W(".backupExclude", "a.txt\nsu*");
        File.WriteAllText(Path.Combine(vd, "v.txt"), "v");
        // Virtual directories come first and folders next, each shown as D or F plus its name;
        // "su*" in the root exclusion file marks sub, but the exclusion file itself is not marked.
        var l = fm.GetDirectoryListing("").ToList();
        Assert.Equal(new[] { "Dlogs", "Dsub" }, l.Take(2).Select(e => e.ToString()));
        Assert.True(l[0].IsVirtualDirectory);
        Assert.True(l[1].IsExcludedFromBackups);
        Assert.True(l.Single(e => e.Filename == "a.txt").IsExcludedFromBackups);
        Assert.False(l.Single(e => e.Filename == ".backupExclude").IsExcludedFromBackups);
        Assert.Equal("Fv.txt", fm.GetDirectoryListing("__VDS__logs").Single().ToString());
        Assert.Equal("Fx", fm.GetDirectoryListing("sub").Single().ToString());
        // A trailing backslash names the same folder as "sub".
        Assert.Equal("Fx", fm.GetDirectoryListing("sub\\").Single().ToString());
    }

    [Fact]
    public async Task DownloadsByChunkAndDirect()
    {
        W("sub/d b.txt", "hello world");
        // Asking for 100 bytes from offset 6 of the 11-byte "hello world" yields just the 5 bytes
        // left, "world".
        var c = fm.GetFileChunk("sub/d b.txt", 6, 100);
        Assert.Equal(("world", 5), (Text(c.Base64Data), c.BytesLength));
        // A chunk that is not final leaves the target file untouched: the reads below still see
        // "hello world".
        Assert.True((await fm.WriteFileChunk("sub/d b.txt", B64("new"), 0, false)).Status);
        Assert.Equal("hello", Text(fm.ReadFileChunk("sub/d b.txt", 0, 5).Result));
        // With no length given, the read runs from offset 5 to the end of the file.
        Assert.Equal(" world", Text(fm.ReadFileChunk("sub/d b.txt", 5).Result));
        Assert.Equal(P("sub/d b.txt"), fm.GetFile(U("sub/d%20b.txt"), Admin).FullName);
        Assert.Null(fm.GetFile(U("sub/d%20b.txt"), Without("DownloadFiles")));
        // 5000 letters cycling a to z. Every third read takes the last 10 characters (offset
        // 4990), the rest take offset i*7 % 4990 (i=1 gives "hijklmnopq"), so 20000 parallel reads
        // of one file must each get their own slice.
        var text = string.Concat(Enumerable.Range(0, 5000).Select(i => (char)('a' + i % 26)));
        W("big.txt", text);
        Parallel.For(0, 20000, i =>
        {
            int at = i % 3 == 0 ? 4990 : i * 7 % 4990;
            Assert.Equal(text.Substring(at, 10), Text(fm.ReadFileChunk("big.txt", at, 10).Result));
        });
    }

    [Fact]
    public async Task UploadsByChunkAndDirect()
    {
        W("u.txt", "old");
        // The data-URL prefix is stripped; the call passed true replaces "old", and the call
        // passed false appends, giving "abcd".
        fm.AppendFileChunk("u.txt", "data:text/plain;base64," + B64("ab"), true);
        fm.AppendFileChunk("u.txt", "data:text/plain;base64," + B64("cd"), false);
        Assert.Equal("abcd", R("u.txt"));
        // The file appears only once the final chunk, "345" at offset 2, follows "12", giving
        // "12345".
        Assert.True((await fm.WriteFileChunk("w.txt", B64("12"), 0, false)).Status);
        Assert.False(File.Exists(P("w.txt")));
        Assert.True((await fm.WriteFileChunk("w.txt", B64("345"), 2, true)).Status);
        Assert.Equal("12345", R("w.txt"));
        // Resending "ab" at offset 0 overwrites instead of appending, and the new upload replaces
        // the longer "12345" outright, leaving "abc".
        Assert.True((await fm.WriteFileChunk("w.txt", B64("ab"), 0, false)).Status);
        Assert.True((await fm.WriteFileChunk("w.txt", B64("ab"), 0, false)).Status);
        Assert.True((await fm.WriteFileChunk("w.txt", B64("c"), 2, true)).Status);
        Assert.Equal("abc", R("w.txt"));
        W("s.txt", "longer old text");
        // A direct upload replaces the whole file, so none of the longer old text is left.
        Assert.True(fm.SetFile(U("s.txt"), Admin, S("direct")));
        Assert.Equal("direct", R("s.txt"));
        // Refused without UploadFiles, and no file is created.
        Assert.False(fm.SetFile(U("t.txt"), Without("UploadFiles"), S("x")));
        Assert.False(File.Exists(P("t.txt")));
    }

    [Fact]
    public void CreatesAndExtractsArchives()
    {
        W("arc/x.txt", "x");
        W("arc/in/y.txt", "y");
        // The archive is written beside the folder as arc.zip; with arc.zip already there, the
        // second call reports failure.
        Assert.Equal(TaskState.Completed, Wait(fm.CreateArchive("arc")));
        Assert.False(fm.CreateArchive("arc").Status);
        Directory.CreateDirectory(P("out"));
        Assert.Equal(TaskState.Completed, Wait(fm.ExtractArchive("arc.zip", "out")));
        // The archive holds the folder's contents, not the folder itself, so x.txt lands directly
        // in out.
        Assert.Equal("xy", R("out/x.txt") + R("out/in/y.txt"));
        // The Security setting blocks both extracting and creating archives, even for the admin
        // session.
        set.Security.AllowArchiveOperations = false;
        Assert.False(fm.ExtractArchive("arc.zip").Status);
        Assert.False(fm.CreateArchive("out").Status);
    }

    [Fact]
    public void RenamesAndCopiesFiles()
    {
        W("r.txt", "r");
        Directory.CreateDirectory(P("sub"));
        Assert.True(fm.RenameFile("r.txt", "s.txt").Status);
        Assert.True(fm.CopyFile("s.txt", "sub").Status);
        Assert.Equal("rr", R("s.txt") + R("sub/s.txt"));
        Assert.False(fm.RenameFile("s.txt", "sub/s.txt").Status);
        // Copying onto an existing file throws, while renaming onto one only reports failure.
        Assert.Throws<InvalidOperationException>(() => fm.CopyFile("s.txt", "sub"));
    }

    [Fact]
    public void TrashesFilesAndDirectoriesAndEmptiesTrash()
    {
        W("t/a.txt", "a");
        W("d/x", "x");
        Assert.True(fm.TrashFile("t/a.txt").Status);
        Assert.True(fm.TrashDirectory("d").Status);
        // Trashed items keep their relative path under .trash.
        Assert.Equal("ax", R(".trash/t/a.txt") + R(".trash/d/x"));
        Assert.False(fm.TrashFile("t/a.txt").Status);
        Assert.True(fm.EmptyTrash(".trash").Status);
        Assert.False(Directory.Exists(P(".trash")));
    }

    [Fact]
    public void CreatesAndRenamesDirectories()
    {
        Assert.True(fm.CreateDirectory("n").Status);
        Assert.False(fm.CreateDirectory("n").Status);
        // A folder whose parent does not exist is not created.
        Assert.False(fm.CreateDirectory("x/y").Status);
        Assert.True(fm.RenameDirectory("n", "m").Status);
        Assert.True(Directory.Exists(P("m")) && !Directory.Exists(P("n")));
    }

    [Fact]
    public void ChangesBackupExclusions()
    {
        W("sub/e.txt", "e");
        // Excluding the same folder twice still leaves a single "sub" line in the root exclusion
        // file.
        Assert.True(fm.ChangeExclusion("sub", true, true).Status);
        Assert.True(fm.ChangeExclusion("sub", true, true).Status);
        // A file's exclusion is written to the .backupExclude in its own folder, not to the root
        // one, which still holds only "sub".
        Assert.True(fm.ChangeExclusion("sub/e.txt", false, true).Status);
        Assert.Equal(new[] { "sub" }, File.ReadAllLines(P(".backupExclude")));
        Assert.True(fm.GetDirectoryListing("sub").Single(l => l.Filename == "e.txt").IsExcludedFromBackups);
        Assert.True(fm.ChangeExclusion("sub/e.txt", false, false).Status);
        Assert.Empty(File.ReadAllLines(P("sub/.backupExclude")));
        Assert.False(fm.ChangeExclusion("none.txt", false, true).Status);
    }

    [Fact]
    public void CalculatesMD5()
    {
        W("m.txt", "abc");
        // Lowercase hex of the MD5 digest of "abc".
        Assert.Equal("900150983cd24fb0d6963f7d28e17f72", fm.CalculateFileMD5Sum("m.txt").Result);
    }

    [Fact]
    public async Task DownloadsFromURL()
    {
        // A one-shot server on a free port: it reads request lines up to the blank one, sends a
        // 4-byte body and closes.
        var server = new TcpListener(IPAddress.Loopback, 0);
        server.Start();
        var serve = Task.Run(async () =>
        {
            using var client = await server.AcceptTcpClientAsync();
            var stream = client.GetStream();
            var reader = new StreamReader(stream);
            while (await reader.ReadLineAsync() != "") { }
            await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\ndata"));
        });
        var url = new Uri($"http://127.0.0.1:{((IPEndPoint)server.LocalEndpoint).Port}/files/sp%20ace.txt");
        Directory.CreateDirectory(P("dl"));
        // The download is awaited through the running task before the server task, and the escaped
        // name is saved unescaped as "sp ace.txt".
        Assert.Equal(TaskState.Completed, Wait(fm.DownloadFileFromURL(url, "dl")));
        await serve;
        server.Stop();
        Assert.Equal("data", R("dl/sp ace.txt"));
        Assert.False(fm.DownloadFileFromURL(url, "dl").Status);
        // A target folder that does not exist is not created.
        Assert.False(fm.DownloadFileFromURL(url, "none").Status);
    }

    [Fact]
    public void PathsOutsideTheBaseFolderAreRefused()
    {
        File.WriteAllText(Path.Combine(dir, "o.txt"), "o");
        W("a.txt", "a");
        // Every escape route is refused: "..", an absolute path outside, a sibling folder whose
        // name starts with the base name, ".." after a subfolder, and an encoded slash in a URL.
        Assert.Null(fm.GetFile("../o.txt"));
        Assert.Null(fm.GetFile(Path.Combine(dir, "o.txt")));
        Assert.Null(fm.GetFile(b + "2/o.txt"));
        Assert.Null(fm.GetDirectory("sub/../.."));
        Assert.Null(fm.GetFile(U("..%2Fo.txt"), Admin));
        // An out-of-base listing comes back empty rather than null.
        Assert.Empty(fm.GetDirectoryListing(".."));
        Assert.False(fm.CalculateFileMD5Sum("../o.txt").Status);
        Assert.False(fm.CreateDirectory("../n").Status);
        Assert.False(fm.RenameFile("a.txt", "../a.txt").Status);
        Assert.False(fm.RenameDirectory("", "../x").Status);
        // An absolute path inside the base folder is accepted.
        Assert.Equal(P("a.txt"), fm.GetFile(P("a.txt")).FullName);
    }

    [Fact]
    public void ConfigFilesNeedTheConfigPermission()
    {
        W("a.kvp", "k");
        AmpSession.Current = Without("ModifyAMPConfigFiles");
        // .kvp files and AMPConfig.conf, even in a subfolder, are hidden without
        // ModifyAMPConfigFiles.
        Assert.Null(fm.GetFile("a.kvp"));
        Assert.Null(fm.GetFile("sub/AMPConfig.conf"));
        // a.txt is never written here, so a non-null result means GetFile resolves paths that do
        // not exist yet; null means refused.
        Assert.NotNull(fm.GetFile("a.txt"));
        AmpSession.Current = new AmpSession();
        // A session with no permissions at all, not even "*", is refused too.
        Assert.Null(fm.GetFile("a.kvp"));
        AmpSession.Current = Admin;
        Assert.NotNull(fm.GetFile("a.kvp"));
    }

    [Fact]
    public void VirtualDirectoryPathsResolveInsideTheirRoot()
    {
        File.WriteAllText(Path.Combine(vd, "v.txt"), "v");
        File.WriteAllText(Path.Combine(dir, "o.txt"), "o");
        Assert.Equal(Path.Combine(vd, "v.txt"), fm.GetFile("__VDS__logs/v.txt", true).FullName);
        // An absolute path inside a virtual directory's folder is accepted, while ".." out of it
        // and an unknown virtual name are refused.
        Assert.NotNull(fm.GetFile(Path.Combine(vd, "v.txt")));
        Assert.Null(fm.GetFile("__VDS__logs/../o.txt"));
        Assert.Null(fm.GetFile("__VDS__none/v.txt"));
    }

    [Fact]
    public async Task ExtensionRestrictionsApplyToDownloadsAndUploads()
    {
        // Extensions are matched without the dot and without regard to case: "TXT" in the upload
        // list allows b.txt.
        set.Security.RestrictDownloadExtensions = set.Security.RestrictUploadExtensions = true;
        set.Security.DownloadableExtensions.Add("txt");
        set.Security.UploadableExtensions.Add("TXT");
        W("a.txt", "a");
        W("a.log", "l");
        W("noext", "n");
        // With downloads restricted, the listing hides both a.log and noext, which has no
        // extension at all.
        Assert.Equal(new[] { "a.txt" }, fm.GetDirectoryListing("").Where(l => !l.IsDirectory).Select(l => l.Filename));
        Assert.Null(fm.GetFileChunk("a.log", 0, 1));
        Assert.False(fm.ReadFileChunk("a.log", 0).Status);
        Assert.Null(fm.GetFile(U("a.log"), Admin));
        Assert.False((await fm.WriteFileChunk("b.log", B64("x"), 0, true)).Status);
        Assert.False(fm.SetFile(U("b.log"), Admin, S("x")));
        Assert.True(fm.SetFile(U("b.txt"), Admin, S("x")));
    }

    [Fact]
    public void RenameChangesAnExtensionOnlyWhenAllowed()
    {
        W("x.txt", "x");
        // Without ChangeFileExtension only a change of case (x.txt to y.TXT) is allowed; the
        // AllowExtensionChange setting then permits a real change even without that permission.
        AmpSession.Current = Without("ChangeFileExtension");
        Assert.False(fm.RenameFile("x.txt", "x.log").Status);
        Assert.True(fm.RenameFile("x.txt", "y.TXT").Status);
        set.Security.AllowExtensionChange = true;
        Assert.True(fm.RenameFile("y.TXT", "y.log").Status);
        set.Security.AllowExtensionChange = false;
        AmpSession.Current = Admin;
        // The admin, holding ChangeFileExtension, may change an extension with the setting off.
        Assert.True(fm.RenameFile("y.log", "z.txt").Status);
    }

    [Fact]
    public void TrashNameClashGetsASuffix()
    {
        W("c.txt", "1");
        fm.TrashFile("c.txt");
        W("c.txt", "2");
        // A name already in the trash gets ".0" appended: the second c.txt becomes c.txt.0, and
        // the recreated folder e becomes e.0.
        Assert.True(fm.TrashFile("c.txt").Status);
        Directory.CreateDirectory(P("e"));
        fm.TrashDirectory("e");
        W("e/f", "f");
        Assert.True(fm.TrashDirectory("e").Status);
        Assert.Equal("12f", R(".trash/c.txt") + R(".trash/c.txt.0") + R(".trash/e.0/f"));
    }

    [Fact]
    public async Task UploadLockBelongsToTheWritingSession()
    {
        // Both sessions have every permission, so only the upload lock tells them apart.
        AmpSession a = Without(), other = Without();
        AmpSession.Current = a;
        // The chunk is not final, so session a holds the upload lock on l.txt.
        await fm.WriteFileChunk("l.txt", B64("1"), 0, false);
        AmpSession.Current = other;
        // Another session can neither write to l.txt nor release its lock.
        Assert.False((await fm.WriteFileChunk("l.txt", B64("2"), 0, true)).Status);
        Assert.False(fm.ReleaseFileUploadLock("l.txt").Status);
        AmpSession.Current = a;
        Assert.True(fm.ReleaseFileUploadLock("l.txt").Status);
        AmpSession.Current = other;
        Assert.True((await fm.WriteFileChunk("l.txt", B64("2"), 0, true)).Status);
        // Once a releases its lock, other's upload succeeds; a's unfinished "1" is gone.
        Assert.Equal("2", R("l.txt"));
    }
}
