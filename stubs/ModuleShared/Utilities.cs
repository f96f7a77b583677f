// Stand-in for the panel's SDK (ModuleShared): utilities and extensions, written from their callers in this repository.
using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace ModuleShared;

public static partial class Utilities
{
    public static ILogger DefaultLogger { get; set; } = new ConsoleLogger();

    public static IEnumerable<T> EnumerableFrom<T>(params T[] items) => items;

    public static class UnixUtils
    {
        public const string TAR = "tar";
    }

    /// <summary>Downloads to a file, reporting progress on the task; the task is ended only when endTask is set. False on failure.</summary>
    public static async Task<bool> DownloadFileWithProgressAsync(string uri, string targetFile, RunningTask task = null, bool endTask = true, string httpClientName = null)
    {
        try
        {
            using var client = new HttpClient();
            if (httpClientName != null) client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", httpClientName);
            using var response = await client.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? total = response.Content.Headers.ContentLength;
            if (task != null) task.IsIndeterminate = total == null;
            using (var source = await response.Content.ReadAsStreamAsync())
            using (var target = File.Create(targetFile))
            {
                var buffer = new byte[81920];
                long done = 0;
                int read;
                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;
                    if (task != null && total > 0) task.ProgressPercent = (int)(done * 100 / total.Value);
                }
            }
            if (endTask) task?.End(TaskState.Completed);
            return true;
        }
        catch (Exception e)
        {
            DefaultLogger.Warning($"Download of {uri} failed: {e.Message}");
            if (endTask) task?.End(TaskState.Failed, e.Message);
            return false;
        }
    }

    /// <summary>Extracts the entries the filter lets through (all by default), reporting each file written and the progress on the task.</summary>
    public static Task ExtractZipArchiveAsync(string archivePath, string destination, Func<ZipArchiveEntry, bool> filter = null, Action<string> extracted = null, Encoding entryNameEncoding = null, bool overwrite = true, bool deleteFile = false, RunningTask task = null) => Task.Run(() =>
    {
        using (var zip = ZipFile.Open(archivePath, ZipArchiveMode.Read, entryNameEncoding))
        {
            var root = Path.GetFullPath(destination);
            var entries = zip.Entries.Where(e => filter?.Invoke(e) ?? true).ToList();
            for (int i = 0; i < entries.Count; i++)
            {
                var path = Path.GetFullPath(Path.Combine(root, entries[i].FullName));
                if (!path.StartsWith(Path.TrimEndingDirectorySeparator(root) + Path.DirectorySeparatorChar)) throw new IOException($"{entries[i].FullName} lies outside {destination}");
                if (entries[i].FullName.EndsWith('/')) Directory.CreateDirectory(path);
                else
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                    entries[i].ExtractToFile(path, overwrite);
                    extracted?.Invoke(path);
                }
                if (task != null) task.ProgressPercent = (i + 1) * 100 / entries.Count;
            }
        }
        if (deleteFile) File.Delete(archivePath);
    });

    /// <summary>Runs a program to its end and returns its exit code; each output line goes to the handler and, if logOutput, to the debug log.</summary>
    public static async Task<int> RunUtilityAsync(string program, string arguments, string workingDirectory = null, Action<string> output = null, bool logOutput = true)
    {
        using var proc = new Process { StartInfo = new ProcessStartInfo(program, arguments) { WorkingDirectory = workingDirectory ?? "", RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false } };
        DataReceivedEventHandler handler = (_, e) =>
        {
            if (e.Data == null) return;
            output?.Invoke(e.Data);
            if (logOutput) DefaultLogger.Debug(e.Data);
        };
        proc.OutputDataReceived += handler;
        proc.ErrorDataReceived += handler;
        proc.Start();
        proc.BeginOutputReadLine();
        proc.BeginErrorReadLine();
        await proc.WaitForExitAsync();
        return proc.ExitCode;
    }

    public static int RunUtility(string program, string arguments, string workingDirectory = null) => RunUtilityAsync(program, arguments, workingDirectory).GetAwaiter().GetResult();

    private static readonly string[] SizeUnits = { "B", "KB", "MB", "GB", "TB" };

    /// <summary>A byte count in 1024 steps, e.g. 1536 gives "1.5 KB".</summary>
    public static string GetFriendlyFileSize(this double bytes, int decimals = 1)
    {
        int unit = 0;
        for (; Math.Abs(bytes) >= 1024 && unit < SizeUnits.Length - 1; unit++) bytes /= 1024;
        return $"{Math.Round(bytes, decimals)} {SizeUnits[unit]}";
    }

    public static string GetFriendlyFileSize(this long bytes) => GetFriendlyFileSize((double)bytes);
    public static string GetFriendlyFileSize(this float bytes) => GetFriendlyFileSize((double)bytes);

    /// <summary>A byte count as bits in 1000 steps, e.g. 125000 bytes gives "1 Mbit".</summary>
    public static string GetFriendlyFileSizeBitsFromBytes(this float bytes)
    {
        double bits = bytes * 8d;
        int unit = 0;
        for (; Math.Abs(bits) >= 1000 && unit < 4; unit++) bits /= 1000;
        return $"{Math.Round(bits, 1)} {new[] { "bit", "Kbit", "Mbit", "Gbit", "Tbit" }[unit]}";
    }
}

public static class StringExtensions
{
    public static string RegexReplace(this string input, string pattern, string replacement, RegexOptions options = RegexOptions.None) => Regex.Replace(input, pattern, replacement, options);
    public static bool IsMatch(this string input, string pattern) => Regex.IsMatch(input, pattern);
}

public static class Wildcard
{
    /// <summary>A whole-name pattern where * is any run of characters and ? one character.</summary>
    public static Regex ToRegex(string pattern) => new("^" + Regex.Escape(pattern).Replace("\\*", ".*").Replace("\\?", ".") + "$", RegexOptions.IgnoreCase);
}

/// <summary>A process the panel starts; the flags tell it how the program must be run.</summary>
public class AMPProcess : Process
{
    public bool Win32RequiresConsoleAssistant { get; set; }
    public bool LinuxRequiresBufferFix { get; set; }
    public bool SensitiveCommandLine { get; set; }
    public bool MetricsMontioring { get; set; }
}

public class EventArgs<T>(T value) : EventArgs
{
    public T Value { get; } = value;
}

public static partial class Extensions
{
    /// <summary>Waits for the task to finish; a fault is thrown to the caller (its callers catch it and then read the finished state).</summary>
    public static void UnwrapTask(this Task task) => task.GetAwaiter().GetResult();

    public static void WriteUTF8NT(this BinaryWriter writer, string value)
    {
        writer.Write(Encoding.UTF8.GetBytes(value ?? ""));
        writer.Write((byte)0);
    }

    public static string ReadUTF8NT(this BinaryReader reader)
    {
        var bytes = new List<byte>();
        for (byte b; (b = reader.ReadByte()) != 0;) bytes.Add(b);
        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    public static void BufferedCopyTo(this Stream source, Stream target) => source.CopyTo(target, 81920);

    public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
    {
        foreach (var item in items) { action(item); }
    }
}

public static class CRC32
{
    public static uint Compute(byte[] data, int offset, int count) => System.IO.Hashing.Crc32.HashToUInt32(new ReadOnlySpan<byte>(data, offset, count));
}
