// Stand-in for the panel's SDK (ModuleShared): logging, written from its callers in this repository.
namespace ModuleShared;

/// <summary>Text that is logged as it is, not looked up as a translation key.</summary>
public readonly struct RawString
{
    private readonly string value;
    private RawString(string value) => this.value = value;
    public static explicit operator RawString(string value) => new(value);
    public static implicit operator string(RawString raw) => raw.value;
    public override string ToString() => value;
}

public interface ILogger
{
    void Debug(string message);
    void Info(string message);
    void Warning(string message);
    void Error(string message);
    void Activity(string message);
    void Developer(string message);
    void WriteException(Exception ex);
    void WriteExceptionDebug(Exception ex);
}

/// <summary>Writes each line to the console with its level.</summary>
public class ConsoleLogger : ILogger
{
    private static readonly object sync = new();
    private static void Write(string level, string message) { lock (sync) { Console.Error.WriteLine($"[{level}] {message}"); } }
    public void Debug(string message) => Write("Debug", message);
    public void Info(string message) => Write("Info", message);
    public void Warning(string message) => Write("Warning", message);
    public void Error(string message) => Write("Error", message);
    public void Activity(string message) => Write("Activity", message);
    public void Developer(string message) => Write("Developer", message);
    public void WriteException(Exception ex) => Write("Error", ex.ToString());
    public void WriteExceptionDebug(Exception ex) => Write("Debug", ex.ToString());
}

public static class LoggerExtensions
{
    public static void Debug(this ILogger log, string format, params object[] args) => log.Debug(string.Format(format, args));
    public static void Info(this ILogger log, string format, params object[] args) => log.Info(string.Format(format, args));
    public static void Error(this ILogger log, string format, params object[] args) => log.Error(string.Format(format, args));
}
