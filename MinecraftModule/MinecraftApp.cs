/*
 * Presents the module's application to the panel. Text given to InjectOutput is pushed as a
 * ConsoleEntry message through the module's Messages, and GetJavaVersions searches the machine for
 * Java installs and labels each one. The only state is the module passed in, and Dispose releases
 * nothing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using ModuleShared;

namespace MinecraftModule
{
    /// <summary>
    /// The instance's application as the panel sees it: its console and the Java installs it can
    /// start with.
    /// </summary>
    public class MinecraftApp : IApplicationWrapper, IDisposable
    {
        public ModuleMain Module { get; }

        public MinecraftApp(ModuleMain module)
        {
            Module = module;
        }

        /// <summary>
        /// Type is always "Console"; only the source varies from call to call.
        /// </summary>
        public void InjectOutput(string source, string text) => Module.Messages.Push("ConsoleEntry", new ConsoleEntry { Source = source, Type = "Console", Contents = text });

        /// <summary>
        /// Path of each java executable found (Java.CustomPath, JAVA_HOME, then the usual install
        /// folders) to its folder name and the version its "release" file gives.
        /// </summary>
        public IDictionary<string, string> GetJavaVersions()
        {
            string exe = OperatingSystem.IsWindows() ? "java.exe" : "java";
            var result = new Dictionary<string, string>();
            // Skips empty, missing or already-listed paths, so the first search that finds a path
            // keeps its label and later searches cannot replace it.
            void Add(string javaPath)
            {
                if (string.IsNullOrEmpty(javaPath) || !File.Exists(javaPath) || result.ContainsKey(javaPath))
                    return;
                // Two folders up from the executable: "/usr/lib/jvm/jdk-17/bin/java" gives
                // "/usr/lib/jvm/jdk-17".
                string home = Path.GetDirectoryName(Path.GetDirectoryName(Path.GetFullPath(javaPath)));
                string release = Path.Combine(home, "release");
                // Takes the quoted value after JAVA_VERSION=, such as 17.0.2. With no match,
                // Groups[1].Value is empty, which the next line treats the same as a missing
                // release file.
                string version = File.Exists(release) ? Regex.Match(File.ReadAllText(release), "JAVA_VERSION=\"(.+?)\"").Groups[1].Value : "";
                // Labels a path as "jdk-17 (Java 17.0.2)", or just "jdk-17" when no version was
                // read.
                result[javaPath] = version == "" ? Path.GetFileName(home) : $"{Path.GetFileName(home)} (Java {version})";
            }
            Add(Module.Settings.Java.CustomPath);
            string javaHome = Environment.GetEnvironmentVariable("JAVA_HOME");
            if (!string.IsNullOrEmpty(javaHome))
                Add(Path.Combine(javaHome, "bin", exe));
            string programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var roots = OperatingSystem.IsWindows() ? new[] { "Java", "Eclipse Adoptium", "Microsoft", "Zulu", "Amazon Corretto" }.Select(d => Path.Combine(programFiles, d)) : new[] { "/usr/lib/jvm" };
            // Folders that are links are skipped, and the rest are read in name order.
            foreach (var root in roots.Where(Directory.Exists))
                foreach (var dir in new DirectoryInfo(root).EnumerateDirectories().Where(d => d.LinkTarget == null).OrderBy(d => d.Name))
                    Add(Path.Combine(dir.FullName, "bin", exe));
            return result;
        }

        public void Dispose()
        {
        }
    }
}
