// Stand-in for the panel's SDK (ModuleShared): modules, plug-ins, features, messages, instance info and default schedules, written from their callers in this repository.
namespace ModuleShared;

/// <summary>A plug-in: created with the services its constructor asks for, then Init hands over its web methods.</summary>
public abstract class AMPPlugin
{
    public virtual void Init(out WebMethodsBase APIMethods) => APIMethods = null;
    public virtual IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();
    public virtual bool HasFrontendContent => false;
}

/// <summary>The instance's module: InitAsync hands over the application and its web methods, PostInitAsync runs after.</summary>
public abstract class AppModule
{
    public abstract Task<(IApplicationWrapper app, WebMethodsBase webMethods)> InitAsync();
    public virtual Task PostInitAsync() => Task.CompletedTask;
    public virtual IEnumerable<SettingStore> SettingStores => Enumerable.Empty<SettingStore>();
    public virtual bool HasFrontendContent => false;
}

public interface IApplicationWrapper { }

public interface IFeatureManager
{
    void RegisterFeature(object feature);
    T GetFeature<T>() where T : class;
}

/// <summary>Objects one part offers the others.</summary>
public class FeatureManager : IFeatureManager
{
    public List<object> Features { get; } = new();
    public void RegisterFeature(object feature) => Features.Add(feature);
    public T GetFeature<T>() where T : class => Features.OfType<T>().FirstOrDefault();
}

public enum LicenceFeatures { SteamUpdating, DownloadCredentials }

public interface IAMPInstanceInfo
{
    bool IsShared { get; }
    IReadOnlyCollection<LicenceFeatures> LicencedFeatures { get; }
}

/// <summary>The licence view is the licence server's answer; here there is none, so it holds no feature.</summary>
public class InstanceInfo : IAMPInstanceInfo
{
    public bool IsShared => false;
    public IReadOnlyCollection<LicenceFeatures> LicencedFeatures => Array.Empty<LicenceFeatures>();
}

public interface IPluginMessagePusher
{
    void Push(string message, object parameters = null, int? timeToLive = null, string client = null);
}

/// <summary>Hands each pushed message to the listeners of Pushed (the host prints them).</summary>
public class PluginMessagePusher(string source = null) : IPluginMessagePusher
{
    public event EventHandler<PushedMessage<object>> Pushed;
    public void Push(string message, object parameters = null, int? timeToLive = null, string client = null) =>
        Pushed?.Invoke(this, new PushedMessage<object> { Source = source, Message = message, Parameters = parameters });
}

public interface IDefaultScheduleProvider
{
    IEnumerable<DefaultScheduleSpec> GetDefaultSchedules();
}

public enum ScheduleEnabledState { Disabled, Enabled }

public class DefaultScheduleSpec
{
    public string Name { get; set; }
    public string Description { get; set; }
    public int[] MatchMinutes { get; set; }
    public int[] MatchHours { get; set; }
    public int[] MatchDays { get; set; }
    public int[] MatchMonths { get; set; }
    public ScheduleEntryDefinition[] Tasks { get; set; }
}

/// <summary>One task of a schedule: "Event.&lt;Part&gt;.&lt;Method&gt;" with its parameters as text.</summary>
public class ScheduleEntryDefinition
{
    public Guid Id { get; set; }
    public string TaskMethodName { get; set; }
    public Dictionary<string, string> ParameterMapping { get; set; }
    public ScheduleEnabledState EnabledState { get; set; }
}
