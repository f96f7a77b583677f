// Stand-in for the panel (host): loads the parts into one instance and serves their web methods and the core API on the console.
// Start: dotnet run --project stubs/PanelHost -- [--instance <dir>] [--vds name=path ...]
// Then one command a line: "api <Area>.<Method> {json}" or "call <Target>.<Member> {json}".
using System.Reflection;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

var vds = new Dictionary<string, string>();
string instance = null;
for (int i = 0; i < args.Length - 1; i++)
{
    if (args[i] == "--instance") instance = args[++i];
    else if (args[i] == "--vds" && args[++i].Split('=', 2) is [var name, var path]) vds[name] = Path.GetFullPath(path);
}
if (instance != null) Directory.SetCurrentDirectory(Directory.CreateDirectory(instance).FullName);

var json = new JsonSerializerSettings { Converters = { new StringEnumConverter() }, ReferenceLoopHandling = ReferenceLoopHandling.Ignore, Error = (_, e) => e.ErrorContext.Handled = true };
void Print(string kind, object value) { lock (json) { Console.WriteLine($"{kind}: {JsonConvert.SerializeObject(value, json)}"); } }

ThreadPool.SetMinThreads(32, 32); // a server's worth of threads, so the module's blocking start-up work does not hold up the others
// The console session is the panel's administrator: it holds every permission.
AmpSession.Current = new AmpSession { SessionType = "Console", Permissions = { ["*"] = true } };
var log = Utilities.DefaultLogger;
var config = new ConfigSerializer();
var tasks = new RunningTasksManager();
tasks.TaskChanged += (_, task) => Print("task", task);
var features = new FeatureManager();
PluginMessagePusher Pusher(string source)
{
    var pusher = new PluginMessagePusher(source);
    pusher.Pushed += (_, m) => Print("push", m);
    return pusher;
}
var info = new InstanceInfo();
var services = new List<object> { log, config, new PlatformInfo(), tasks, features, info, new VirtualDirectoryService(vds) };

var mains = new Dictionary<string, object>();          // "ModuleMain", "<Part>.PluginMain"
var webMethods = new Dictionary<string, object>();     // area name -> web methods
var stores = new List<SettingStore>();
IApplicationWrapper app = null;

// Each part's main class is created with the services its constructor asks for.
object Create(Type type, string part)
{
    var ctor = type.GetConstructors().OrderByDescending(c => c.GetParameters().Length).First();
    return ctor.Invoke(ctor.GetParameters().Select(p => p.ParameterType == typeof(IPluginMessagePusher) ? Pusher(part)
        : services.FirstOrDefault(p.ParameterType.IsInstanceOfType) ?? throw new InvalidOperationException($"No service for {p.ParameterType.Name}")).ToArray());
}
Type Find(string part, string type)
{
    try { return Assembly.Load(part).GetType($"{part}.{type}"); }
    catch (FileNotFoundException) { return null; }
}

AppModule module = null;
if (Find("MinecraftModule", "ModuleMain") is { } moduleType)
{
    module = (AppModule)Create(moduleType, "MinecraftModule");
    (app, webMethods["MinecraftModule"]) = await module.InitAsync();
    mains["ModuleMain"] = module;
    stores.AddRange(module.SettingStores);
}
foreach (var part in new[] { "FileManagerPlugin", "steamcmdplugin", "LocalFileBackupPlugin" })
{
    if (Find(part, "PluginMain") is not { } type) { log.Warning($"{part} is not there"); continue; }
    const string apps = "Plugins/steamcmdplugin/apps.json";
    if (part == "steamcmdplugin" && !File.Exists(apps))
    {
        Directory.CreateDirectory(Path.GetDirectoryName(apps));
        File.Copy(Path.Combine(AppContext.BaseDirectory, apps), apps);
    }
    var plugin = (AMPPlugin)Create(type, part);
    plugin.Init(out var methods);
    if (methods != null) webMethods[part] = methods;
    mains[$"{part}.PluginMain"] = plugin;
    stores.AddRange(plugin.SettingStores);
}
if (module != null) await module.PostInitAsync();
var core = new CoreApi(new Core(stores, config, Pusher("Core"), app, info), mains, webMethods, module as IDefaultScheduleProvider);
webMethods["Core"] = core;
log.Info($"Loaded {string.Join(", ", mains.Keys)}; ready for commands.");

string line;
while ((line = Console.ReadLine()) != null)
{
    var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
    if (words.Length < 2) continue;
    var dot = words[1].LastIndexOf('.');
    var (target, member) = (words[1][..Math.Max(dot, 0)], words[1][(dot + 1)..]);
    try
    {
        var value = words.Length > 2 ? JToken.Parse(words[2]) : null;
        if (words[0] == "api")
        {
            var methods = webMethods.GetValueOrDefault(target) ?? throw new InvalidOperationException($"No web methods for {target}");
            Print("result", await Host.Invoke(methods, member, value as JObject ?? new JObject(), m => m.IsDefined(typeof(JSONMethodAttribute)) || methods is CoreApi));
        }
        else if (words[0] == "call")
        {
            var obj = mains.GetValueOrDefault(target) ?? mains.FirstOrDefault(m => m.Key.EndsWith("." + target)).Value
                ?? features.Features.FirstOrDefault(f => f.GetType().Name == target) ?? throw new InvalidOperationException($"Nothing called {target}");
            var property = obj.GetType().GetProperty(member);
            if (property == null) Print("result", await Host.Invoke(obj, member, value as JObject ?? new JObject(), _ => true));
            else if (value == null) Print("result", property.GetValue(obj));
            else { property.SetValue(obj, value.ToObject(property.PropertyType)); Print("result", null); }
        }
        else Print("error", $"Unknown command {words[0]}: use api or call");
    }
    catch (Exception e)
    {
        Print("error", (e is TargetInvocationException { InnerException: { } inner } ? inner : e).Message);
    }
}
foreach (var main in mains.Values.Concat(webMethods.Values)) (main as IDisposable)?.Dispose();

static class Host
{
    /// <summary>Calls the public method of that name whose parameters the JSON object's properties name (by name, any case); awaits a task.</summary>
    public static async Task<object> Invoke(object target, string name, JObject args, Func<MethodInfo, bool> allowed)
    {
        var given = args.Properties().ToList();
        var method = target.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static)
            .Where(m => m.Name == name && allowed(m) && given.All(a => m.GetParameters().Any(p => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase)))
                && m.GetParameters().All(p => p.HasDefaultValue || given.Any(a => p.Name.Equals(a.Name, StringComparison.OrdinalIgnoreCase))))
            .FirstOrDefault() ?? throw new InvalidOperationException($"No method {name} taking ({string.Join(", ", given.Select(a => a.Name))})");
        var values = method.GetParameters().Select(p => args.GetValue(p.Name, StringComparison.OrdinalIgnoreCase) is { } v
            ? (p.ParameterType == typeof(string) && v.Type != JTokenType.String ? v.ToString(Formatting.None) : v.ToObject(p.ParameterType))
            : p.HasDefaultValue ? p.DefaultValue : null).ToArray();
        var result = method.Invoke(method.IsStatic ? null : target, values);
        if (result is not Task task) return result;
        await task;
        return method.ReturnType.IsGenericType ? task.GetType().GetProperty("Result").GetValue(task) : null;
    }
}

/// <summary>The "Core" area: settings, schedules, tasks and direct file transfer.</summary>
class CoreApi(Core core, Dictionary<string, object> mains, Dictionary<string, object> webMethods, IDefaultScheduleProvider schedules)
{
    public ActionResult SetConfig(string node, string value) => core.SetConfig(node, value);
    public Dictionary<string, string> RefreshSettingValueList(string node) => core.RefreshSettingValueList(node);
    public IEnumerable<DefaultScheduleSpec> GetSchedules() => schedules?.GetDefaultSchedules() ?? Enumerable.Empty<DefaultScheduleSpec>();

    /// <summary>Runs each task of a default schedule.</summary>
    public async Task<List<object>> RunSchedule(string Name)
    {
        var spec = GetSchedules().FirstOrDefault(s => s.Name == Name) ?? throw new InvalidOperationException($"No schedule {Name}");
        var results = new List<object>();
        foreach (var task in spec.Tasks) results.Add(await RunTask(task.TaskMethodName, JObject.FromObject(task.ParameterMapping ?? new())));
        return results;
    }

    /// <summary>"Event.&lt;Part&gt;.&lt;Method&gt;": that part's [ScheduleableTask] method, the parameters bound by name.</summary>
    public Task<object> RunTask(string Name, JObject Parameters = null)
    {
        var parts = Name.Split('.');
        var main = parts.Length == 3 && parts[0] == "Event" ? mains.FirstOrDefault(m => m.Value.GetType().Assembly.GetName().Name == parts[1]).Value : null;
        if (main == null) throw new InvalidOperationException($"No part for {Name}");
        return Host.Invoke(main, parts[2], Parameters ?? new JObject(), m => m.IsDefined(typeof(ScheduleableTaskAttribute)));
    }

    private IVirtualFileService Files => webMethods.Values.OfType<IVirtualFileService>().FirstOrDefault() ?? throw new InvalidOperationException("No file service is loaded");
    private static Uri UriOf(string path) => new("http://localhost/" + string.Join("/", path.Split('/').Select(Uri.EscapeDataString)));

    public object DirectDownload(string path) =>
        Files.GetFile(UriOf(path), AmpSession.Current) is { Exists: true } file ? new { file.FullName, file.Length, Base64 = Convert.ToBase64String(File.ReadAllBytes(file.FullName)) } : ActionResult.FailureReason("Not permitted or not found");

    /// <summary>Uploads the content as text, or as base64 when base64 is set.</summary>
    public bool DirectUpload(string path, string content, bool base64 = false)
    {
        using var data = new MemoryStream(base64 ? Convert.FromBase64String(content) : System.Text.Encoding.UTF8.GetBytes(content));
        return Files.SetFile(UriOf(path), AmpSession.Current, data);
    }
}
