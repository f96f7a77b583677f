// Stand-in for the panel's SDK (ModuleShared): web methods, their attributes, results, file services and the core API, written from their callers in this repository.
using System.Linq.Expressions;
using System.Reflection;

namespace ModuleShared;

/// <summary>A part's web API: its public [JSONMethod] methods.</summary>
public abstract class WebMethodsBase { }

[AttributeUsage(AttributeTargets.Method)]
public class JSONMethodAttribute(string description = null) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Method)]
public class RequiresPermissionsAttribute(params object[] permissions) : Attribute
{
    public RequiresPermissionsAttribute(string[] nodes) : this((object[])nodes) { }
    public object[] Permissions { get; } = permissions;
}

[AttributeUsage(AttributeTargets.Method)]
public class OptionalPermissionsAttribute(params object[] permissions) : Attribute { public object[] Permissions { get; } = permissions; }

[AttributeUsage(AttributeTargets.Parameter)]
public class ParameterDescriptionAttribute(string description) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Parameter)]
public class NotNullOrEmptyAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Method)]
public class ScheduleableTaskAttribute(string description) : Attribute { public string Description { get; } = description; }

[AttributeUsage(AttributeTargets.Event)]
public class ScheduleableEventAttribute(string description) : Attribute { public string Description { get; } = description; }

public class ActionResult
{
    public bool Status { get; init; }
    public string Reason { get; init; }
    public RunningTask RunningTask { get; init; }

    public static ActionResult Success => new() { Status = true };
    public static ActionResult Failure => new();
    public static ActionResult AccessDenied => AccessDeniedReason("Access denied.");
    public static ActionResult FailureReason(string reason) => new() { Reason = reason };
    public static ActionResult AccessDeniedReason(string reason) => new() { Reason = reason };

    public static implicit operator ActionResult(bool status) => new() { Status = status };
    public static implicit operator ActionResult(Exception e) => new() { Reason = e.Message };
    public static implicit operator ActionResult(RunningTask task) => new() { Status = true, RunningTask = task };
}

public class ActionResult<T> : ActionResult
{
    public T Result { get; init; }

    public static new ActionResult<T> Success(T result) => new() { Status = true, Result = result };
    public static new ActionResult<T> FailureReason(string reason) => new() { Reason = reason };

    public static implicit operator ActionResult<T>(T result) => Success(result);
}

/// <summary>The panel's direct transfer of a file by URL path.</summary>
public interface IVirtualFileService
{
    FileInfo GetFile(Uri FilePath, IWebSession session);
    bool SetFile(Uri FilePath, IWebSession session, Stream Data);
}

public interface IWSTransferHandler { }

public interface IVirtualDirectoryService
{
    IReadOnlyDictionary<string, DirectoryInfo> Directories { get; }
    bool ExclusiveMode { get; }
    DirectoryInfo GetDirectory(string name);
    DirectoryInfo GetDirectory(string name, string path);
    FileInfo GetFile(string name, string path);
}

/// <summary>Named folders outside the instance folder (name to path).</summary>
public class VirtualDirectoryService(IDictionary<string, string> directories, bool exclusiveMode = false) : IVirtualDirectoryService
{
    public IReadOnlyDictionary<string, DirectoryInfo> Directories { get; } = directories.ToDictionary(d => d.Key, d => new DirectoryInfo(d.Value));
    public bool ExclusiveMode { get; } = exclusiveMode;
    public DirectoryInfo GetDirectory(string name) => Directories.GetValueOrDefault(name);
    public DirectoryInfo GetDirectory(string name, string path) => GetDirectory(name) is { } root ? new DirectoryInfo(Path.Combine(root.FullName, path)) : null;
    public FileInfo GetFile(string name, string path) => GetDirectory(name) is { } root ? new FileInfo(Path.Combine(root.FullName, path)) : null;
}

/// <summary>The panel's core API as the host serves it: settings changed as the settings page does, and selection lists re-evaluated.</summary>
public class Core(IEnumerable<SettingStore> stores, IConfigSerializer config, IPluginMessagePusher messages, IApplicationWrapper app, IAMPInstanceInfo info)
{
    private (SettingStore Store, SettingSectionStore Section, FieldInfo Field) Find(string node) =>
        stores.SelectMany(s => s.Nodes().Where(n => n.Node == node).Select(n => (s, n.Section, n.Field))).FirstOrDefault();

    /// <summary>Converts the text to the setting's type, sets it, raises SettingModified and saves the store; a setting whose feature the licence lacks is refused.</summary>
    public ActionResult SetConfig(string node, string value)
    {
        var (store, section, field) = Find(node);
        if (store == null) return ActionResult.FailureReason($"Unknown setting {node}");
        if (field.GetCustomAttribute<RequiresFeaturesAttribute>() is { } requires && !info.LicencedFeatures.Contains(requires.Features))
            return ActionResult.FailureReason($"{node} requires the licence feature {requires.Features}");
        field.SetValue(section, ConfigSerializer.Parse(value, field.FieldType));
        var sectionField = store.GetType().GetField(node.Split('.')[^2]);
        var setting = Expression.Lambda<Func<object>>(Expression.Convert(Expression.Field(Expression.Field(Expression.Constant(store), sectionField), field), typeof(object)));
        store.NotifySettingModified(this, new SettingModifiedEventArgs(setting));
        config.Save(store);
        return ActionResult.Success;
    }

    /// <summary>Re-evaluates the setting's selection source and pushes the new list as "enumrefresh".</summary>
    public Dictionary<string, string> RefreshSettingValueList(string node)
    {
        var (store, _, field) = Find(node);
        var items = field?.GetCustomAttribute<StringSelectionSourceAttribute>()?.GetSelectionItems(store, app);
        if (items != null) messages.Push("enumrefresh", (node, items), 5);
        return items;
    }
}
