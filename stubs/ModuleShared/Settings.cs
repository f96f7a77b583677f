// Stand-in for the panel's SDK (ModuleShared): setting stores, their attributes and the key=value serializer, written from their callers in this repository.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using Newtonsoft.Json;

namespace ModuleShared;

/// <summary>A store of settings: each public field of a SettingSectionStore type is a section, each public field of a section a setting.</summary>
public abstract class SettingStore
{
    internal string FileName;

    public event EventHandler<SettingModifiedEventArgs> SettingModified;

    public void NotifySettingModified(object sender, SettingModifiedEventArgs e) => SettingModified?.Invoke(sender, e);

    public IDictionary<string, SettingSectionStore> Sections => SectionFields.ToDictionary(f => f.Name, f => (SettingSectionStore)f.GetValue(this));

    public bool IsKnownSettingNode(string node) => Nodes().Any(n => n.Node == node);

    private IEnumerable<FieldInfo> SectionFields => GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => typeof(SettingSectionStore).IsAssignableFrom(f.FieldType));

    /// <summary>Every setting with its node name "namespace.section.setting".</summary>
    internal IEnumerable<(string Node, SettingSectionStore Section, FieldInfo Field)> Nodes() =>
        SectionFields.SelectMany(s => s.FieldType.GetFields(BindingFlags.Public | BindingFlags.Instance).Select(f => ($"{GetType().Namespace}.{s.Name}.{f.Name}", (SettingSectionStore)s.GetValue(this), f)));
}

public abstract class SettingSectionStore
{
    /// <summary>The server-file key (WebSetting.VariableName) and value of each tagged setting. Every tagged setting is shown on the settings page, so showHidden leaves none out.</summary>
    public IEnumerable<KeyValuePair<string, object>> GetTaggedValues(bool showHidden, bool serializableOnly) =>
        GetType().GetFields(BindingFlags.Public | BindingFlags.Instance).Where(f => !serializableOnly || !f.IsDefined(typeof(NonSerializedAttribute)))
            .Select(f => (Tag: f.GetCustomAttribute<WebSettingAttribute>()?.VariableName, Field: f)).Where(t => !string.IsNullOrEmpty(t.Tag))
            .Select(t => new KeyValuePair<string, object>(t.Tag, t.Field.GetValue(this)));
}

public class SettingInfo
{
    public string Tag { get; set; }
}

public class SettingModifiedEventArgs : EventArgs
{
    /// <summary>Built from the setting's field, e.g. () => Settings.Minecraft.ServerMOTD.</summary>
    public SettingModifiedEventArgs(Expression<Func<object>> setting)
    {
        var field = (MemberExpression)(setting.Body is UnaryExpression u ? u.Operand : setting.Body);
        var section = (MemberExpression)field.Expression;
        NodeName = $"{section.Expression.Type.Namespace}.{section.Member.Name}.{field.Member.Name}";
        NewValue = setting.Compile()();
        SettingInfo = new SettingInfo { Tag = field.Member.GetCustomAttribute<WebSettingAttribute>()?.VariableName };
    }

    public string NodeName { get; }
    public object NewValue { get; }
    public SettingInfo SettingInfo { get; }
}

public interface IConfigSerializer
{
    T Load<T>(bool saveIfMissing) where T : SettingStore, new();
    T Load<T>(string fileName) where T : SettingStore, new();
    void Save(SettingStore store);
}

/// <summary>Keeps each store in "&lt;namespace&gt;.kvp" (or the file name given) in the instance folder, one "Node=value" line per setting.</summary>
public class ConfigSerializer(string folder = null) : IConfigSerializer
{
    private string PathOf(SettingStore store) => Path.Combine(folder ?? "", store.FileName ?? store.GetType().Namespace + ".kvp");

    public T Load<T>(bool saveIfMissing) where T : SettingStore, new()
    {
        var store = Load<T>("");
        if (saveIfMissing && !File.Exists(PathOf(store))) Save(store);
        return store;
    }

    public T Load<T>(string fileName) where T : SettingStore, new()
    {
        var store = new T { FileName = string.IsNullOrEmpty(fileName) ? null : fileName };
        if (!File.Exists(PathOf(store))) return store;
        var nodes = store.Nodes().ToDictionary(n => n.Node);
        foreach (var kv in File.ReadAllLines(PathOf(store)).Select(l => l.Split('=', 2)))
        {
            if (kv.Length == 2 && nodes.TryGetValue(kv[0], out var n)) n.Field.SetValue(n.Section, Parse(kv[1], n.Field.FieldType));
        }
        return store;
    }

    public void Save(SettingStore store)
    {
        var lines = store.Nodes().Select(n => (n.Node, n.Field, Value: n.Field.GetValue(n.Section)))
            .Where(n => !(n.Field.IsDefined(typeof(NoWriteIfFalseAttribute)) && false.Equals(n.Value) || n.Field.IsDefined(typeof(NoWriteIfZeroAttribute)) && 0.Equals(n.Value)
                || n.Field.IsDefined(typeof(NoWriteIfEmptyAttribute)) && string.IsNullOrEmpty(n.Value as string)))
            .Select(n => $"{n.Node}={Format(n.Value)}").ToList();
        lock (store) { File.WriteAllLines(PathOf(store), lines); }
    }

    private static string Format(object value) => value is string or IConvertible ? Convert.ToString(value, CultureInfo.InvariantCulture) : JsonConvert.SerializeObject(value);

    /// <summary>Turns a setting's text into the field's type.</summary>
    internal static object Parse(string text, Type type) =>
        type == typeof(string) ? text : type.IsEnum ? Enum.Parse(type, text, true)
        : typeof(IConvertible).IsAssignableFrom(type) ? Convert.ChangeType(text, type, CultureInfo.InvariantCulture) : JsonConvert.DeserializeObject(text, type);
}

public enum FormType { Password, UserPassword }

[Flags]
public enum SupportedStores { }

[AttributeUsage(AttributeTargets.Field)]
public class WebSettingAttribute : Attribute
{
    public WebSettingAttribute() { }
    public WebSettingAttribute(string name, string description, bool advanced = false) { Name = name; Description = description; Advanced = advanced; }
    public string Name { get; set; }
    public string Description { get; set; }
    public bool Advanced { get; }
    /// <summary>A category number (plug-ins) or "Name:icon" text (modules).</summary>
    public object Category { get; set; }
    public int Order { get; set; }
    public string Units { get; set; }
    public string Tags { get; set; }
    public string WidgetType { get; set; }
    public string Placeholder { get; set; }
    public string VariableName { get; set; }
    public FormType FormType { get; set; }
    public bool ServerStartOnly { get; set; }
    public bool ServerSleepOnly { get; set; }
}

[AttributeUsage(AttributeTargets.Field)]
public class StringSelectionSourceAttribute(Type source, string methodName, bool allowCustomValue = true, bool refreshOnOpen = false) : Attribute
{
    public bool AllowCustomValue { get; } = allowCustomValue;
    public bool RefreshOnOpen { get; } = refreshOnOpen;

    /// <summary>Calls the named static method (public or not) with (context, app); a list becomes value=value pairs.</summary>
    public Dictionary<string, string> GetSelectionItems(object context, IApplicationWrapper app)
    {
        var items = source.GetMethod(methodName, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic).Invoke(null, new[] { context, app });
        return items is IDictionary<string, string> d ? new(d) : ((IEnumerable<string>)items)?.Distinct().ToDictionary(i => i, i => i);
    }
}

[AttributeUsage(AttributeTargets.Field)]
public class InlineActionAttribute(string area, string method, string label) : Attribute
{
    public string Area { get; } = area;
    public string Method { get; } = method;
    public string Label { get; } = label;
    public string SettingName { get; set; }
    public bool Confirm { get; set; } = true;
}

[AttributeUsage(AttributeTargets.Field)]
public class ProvisionSettingAttribute(string name, string type, object defaultValue, string description = null, string group = null) : Attribute
{
    public string Name { get; } = name;
    public string Type { get; } = type;
    public object DefaultValue { get; } = defaultValue;
    public string Description { get; } = description;
    public string Group { get; } = group;
}

[AttributeUsage(AttributeTargets.Class)]
public class SettingsGroupNameAttribute(string name) : Attribute { public string Name { get; } = name; }

[AttributeUsage(AttributeTargets.Field)]
public class EnumDisplayNameAttribute(string name) : Attribute { public string Name { get; } = name; }

[AttributeUsage(AttributeTargets.Field)]
public class StoreEncryptedAttribute(bool encrypted) : Attribute { public bool Encrypted { get; } = encrypted; }

[AttributeUsage(AttributeTargets.Field)]
public class RequiresFeaturesAttribute(LicenceFeatures features) : Attribute { public LicenceFeatures Features { get; } = features; }

[AttributeUsage(AttributeTargets.Field)]
public class RelatedSettingAttribute(string setting) : Attribute { public string Setting { get; } = setting; }

[AttributeUsage(AttributeTargets.Field)]
public class ReservedPortRangeAttribute(int count) : Attribute { public int Count { get; } = count; }

[AttributeUsage(AttributeTargets.Field)]
public class NoWriteIfFalseAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field)]
public class NoWriteIfZeroAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Field)]
public class NoWriteIfEmptyAttribute : Attribute { }

[AttributeUsage(AttributeTargets.Enum)]
public class WriteAsStringAttribute : Attribute { }
