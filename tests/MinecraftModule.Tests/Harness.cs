/*
 * Shared test plumbing: one local HTTP server answers every feed and plug-in request from an
 * in-memory map of paths to bodies, a logger keeps every line in memory, and a disposable instance
 * builds the module over a temporary folder. Building an instance resets the pages to their
 * defaults, writes the saved settings file, then creates the module. Init must run before App, Web
 * or Core are used. Tests run one at a time because they share the one server, its pages and the
 * static URLs it rewrites.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using ModuleShared;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MinecraftModule.Tests;

/// <summary>Serves small feeds in each project's shape, and a plug-in catalogue, on 127.0.0.1.</summary>
public sealed class FeedServer
{
    /// <summary>
    /// Created on first use. Its constructor points the module's static feed and plug-in URLs here,
    /// so every test in the process shares it.
    /// </summary>
    public static readonly FeedServer Shared = new();
    /// <summary>
    /// Keys are request paths without the leading slash, so a request for "/Paper/paper" looks up
    /// "Paper/paper". The map is concurrent because the listener reads it while tests change pages.
    /// </summary>
    public readonly ConcurrentDictionary<string, string> Pages = new();

    /// <summary>
    /// Reset copies these into Pages. A key ending in "/" answers a request for a feed's own URL,
    /// and the other keys answer paths below it.
    /// </summary>
    private static readonly Dictionary<string, string> Defaults = new()
    {
        ["Vanilla/"] = """{"latest":{"release":"1.21.4"},"versions":[{"id":"25w02a","type":"snapshot"},{"id":"1.21.4","type":"release"},{"id":"1.9","type":"release"},{"id":"1.10","type":"release"},{"id":"b1.7.3","type":"old_beta"}]}""",
        ["Forge/"] = """{"1.9":["1.9-12.16.1.1887"],"1.20.1":["1.20.1-47.2.0","1.20.1-47.10.1"]}""",
        ["NeoForge/"] = """{"isSnapshot":false,"versions":["20.4.80-beta","21.1.77"]}""",
        ["Spigot/"] = """<a href="1.8.8.json">1.8.8.json</a> <a href="4000.json">4000.json</a> <a href="1.21.4.json">1.21.4.json</a>""",
        ["Sponge/"] = """{"artifacts":{"1.20.6-11.0.0":{"recommended":true},"1.21.1-12.0.0":{"recommended":false}},"offset":0,"limit":50,"size":2}""",
        ["Paper/paper"] = """{"project_id":"paper","versions":["1.20.6","1.21.4"]}""",
        ["Paper/folia"] = """{"project_id":"folia","versions":["1.21.4"]}""",
        ["Paper/velocity"] = """{"project_id":"velocity","versions":["3.3.0-SNAPSHOT","3.4.0-SNAPSHOT"]}""",
        ["Purpur/"] = """{"project":"purpur","versions":["1.21.3","1.21.4"]}""",
        ["Fabric/game"] = """[{"version":"25w02a","stable":false},{"version":"1.21.4","stable":true}]""",
        ["Fabric/loader"] = """[{"separator":".","build":9,"version":"0.16.9","stable":true}]""",
        ["Fabric/installer"] = """[{"version":"1.0.1","stable":true}]""",
        ["FTB/"] = """<modpacks><modpack name="FTB Unleashed" dir="Unleashed" version="1.1.7"/></modpacks>""",
        ["FTBNew/all"] = """{"packs":[7,8],"total":2,"status":"success"}""",
        ["FTBNew/7"] = """{"id":7,"name":"FTB StoneBlock"}""",
        ["spiget/resources/123"] = """{"id":123,"name":"Essentials","tag":"Essentials","version":{"id":9}}""",
        ["spiget/resources/555"] = """{"id":555,"name":"WorldEdit","version":{"id":7},"file":{"type":".jar","size":1.5,"sizeUnit":"KB"}}""",
        ["spiget/resources/555/download"] = "JAR-CONTENT",
    };

    private FeedServer()
    {
        // Binding port 0 lets the OS pick a free port. The probe is stopped so the HttpListener
        // can take that port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        string url = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add(url);
        listener.Start();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                // A missing page gets a 404 with an empty body, which is how tests make a feed or
                // plug-in fail.
                c.Response.StatusCode = Pages.TryGetValue(c.Request.Url.AbsolutePath.TrimStart('/'), out var body) ? 200 : 404;
                await c.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body ?? ""));
                c.Response.Close();
            }
        });
        // ToList copies the keys first, since entries are reassigned inside the loop. Each feed
        // then becomes url + key + "/".
        foreach (var key in UpdateManager.FeedURLs.Keys.ToList())
            UpdateManager.FeedURLs[key] = url + key + "/";
        PluginManager.SpigetServerURI = url + "spiget/";
    }

    public static FeedServer Reset()
    {
        Shared.Pages.Clear();
        foreach (var p in Defaults) Shared.Pages[p.Key] = p.Value;
        return Shared;
    }
}

/// <summary>
/// Records every level, and exceptions as their full text. The lock is needed because the module
/// logs from background tasks.
/// </summary>
public sealed class ListLogger : ILogger
{
    public readonly List<string> Lines = new();
    private void Add(string m) { lock (Lines) Lines.Add(m); }
    public void Debug(string m) => Add(m);
    public void Info(string m) => Add(m);
    public void Warning(string m) => Add(m);
    public void Error(string m) => Add(m);
    public void Activity(string m) => Add(m);
    public void Developer(string m) => Add(m);
    public void WriteException(Exception ex) => Add(ex.ToString());
    public void WriteExceptionDebug(Exception ex) => Add(ex.ToString());
}

/// <summary>An instance folder with the module joined as the host joins it.</summary>
public sealed class Instance : IDisposable
{
    public readonly string Dir = Directory.CreateTempSubdirectory("mc").FullName;
    public readonly RunningTasksManager Tasks = new();
    public readonly PluginMessagePusher Messages = new("MinecraftModule");
    public readonly List<PushedMessage<object>> Pushed = new();
    public readonly ConfigSerializer Config;
    public readonly ModuleMain Module;
    public MinecraftApp App;
    public WebMethods Web;

    public string Server => Path.Combine(Dir, "Minecraft");
    public string Plugins => Path.Combine(Server, "plugins");
    public string Kvp => Path.Combine(Dir, "MinecraftModule.kvp");

    /// <summary>Writes the given "Node=value" lines as the saved settings, then builds the module.</summary>
    public Instance(params string[] settings)
    {
        // Runs before the module exists, so its first fetches see the default pages and not a
        // previous test's changes.
        FeedServer.Reset();
        Directory.CreateDirectory(Server);
        // The server path is always appended, so the module's server folder is the instance's
        // Minecraft subfolder whatever settings a test passes.
        File.WriteAllLines(Kvp, settings.Append($"MinecraftModule.Minecraft.ServerPath={Server}"));
        Messages.Pushed += (_, m) => { lock (Pushed) Pushed.Add(m); };
        Config = new ConfigSerializer(Dir);
        Module = new ModuleMain(new ListLogger(), Config, new PlatformInfo(), Tasks, Messages);
    }

    public async Task Init()
    {
        var (app, web) = await Module.InitAsync();
        App = (MinecraftApp)app;
        Web = (WebMethods)web;
        await Module.PostInitAsync();
    }

    public Core Core => new(Module.SettingStores, Config, Messages, App, new InstanceInfo());

    /// <summary>
    /// Reads each push's parameters as a (node, value) tuple. For example, an "enumrefresh" push
    /// gives the node name and its dictionary of choices.
    /// </summary>
    public List<(string Node, object Value)> Pushes(string message)
    {
        lock (Pushed) return Pushed.Where(m => m.Message == message).Select(m => m.Parameters).Cast<System.Runtime.CompilerServices.ITuple>().Select(t => ((string)t[0], t[1])).ToList();
    }

    /// <summary>
    /// Splits at the first '=' only, so "custom-key=x=y" gives key "custom-key" and value "x=y". A
    /// line without '=' or a repeated key makes this throw.
    /// </summary>
    public Dictionary<string, string> Properties() => File.ReadAllLines(Path.Combine(Server, "server.properties")).Select(l => l.Split('=', 2)).ToDictionary(p => p[0], p => p[1]);

    public static async Task Until(Func<bool> condition)
    {
        // Polls up to 200 times at 25 ms, about five seconds, then asserts once more so a timeout
        // fails as an assertion.
        for (int i = 0; i < 200 && !condition(); i++) await Task.Delay(25);
        Assert.True(condition());
    }

    public void Dispose()
    {
        // The module is disposed first so it lets go of its files. A folder still in use is left
        // behind instead of failing the test.
        Module.Dispose();
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
