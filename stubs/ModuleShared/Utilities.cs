// Stand-in for the panel's SDK (ModuleShared): utilities and extensions, written from their callers in this repository.
namespace ModuleShared;

public static partial class Utilities
{
    public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();
}

public static partial class Extensions
{
    /// <summary>Lets a task run on without being awaited; a fault is logged.</summary>
    public static void UnwrapTask(this Task task)
    {
        task.ContinueWith(t => Utilities.DefaultLogger.WriteExceptionDebug(t.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items) { action(item); }
    }
}

public static class CRC32
{
    public static uint Compute(byte[] data, int offset, int count) => System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, count));
}
