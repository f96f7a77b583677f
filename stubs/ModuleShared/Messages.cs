// Stand-in for the panel's SDK (ModuleShared): pushed messages, console entries and sessions, written from their callers in this repository.
namespace ModuleShared;

/// <summary>A message the panel pushes to its clients: who sent it, what kind, and its data.</summary>
public class PushedMessage<T>
{
    public string Source { get; set; }
    public string Message { get; set; }
    public T Parameters { get; set; }
}

/// <summary>One line of an application's console.</summary>
public class ConsoleEntry
{
    public DateTime Timestamp { get; set; } = DateTime.Now;
    public string Source { get; set; }
    public string Type { get; set; }
    public string Contents { get; set; }
    public override string ToString() => $"[{Source}] {Contents}";
}

public interface IWebSession
{
    bool HasPermission(object permission);
}

/// <summary>The session the current call runs in.</summary>
public class AmpSession : IWebSession
{
    private static readonly AsyncLocal<AmpSession> current = new();
    public static AmpSession Current { get => current.Value; set => current.Value = value; }
    public Guid? RemoteAuthToken { get; set; }
    public Guid SessionID { get; set; } = Guid.NewGuid();
    public string SessionType { get; set; }
    /// <summary>Granted (true) or denied (false) permissions by name (an enum member's name, or a node like "Core.AppManagement.UpdateApplication"); "*" answers for any other.</summary>
    public Dictionary<string, bool> Permissions { get; set; } = new();

    /// <summary>Granted, denied, or null when the session says nothing about it.</summary>
    public bool? PermissionState(object permission) =>
        Permissions.TryGetValue(permission.ToString(), out var state) || Permissions.TryGetValue("*", out state) ? state : null;

    public bool HasPermission(object permission) => PermissionState(permission) ?? false;
}
