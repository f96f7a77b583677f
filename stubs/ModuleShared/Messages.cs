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

/// <summary>The session the current call runs in.</summary>
public class AmpSession
{
    private static readonly AsyncLocal<AmpSession> current = new();
    public static AmpSession Current { get => current.Value; set => current.Value = value; }
    public Guid? RemoteAuthToken { get; set; }
}
