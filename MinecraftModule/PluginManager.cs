/*
 * Builds the list of plugin jars in the server's plugins folder and fills it with metadata from
 * the Spiget API; it also proposes jar file names and deletes plugins. DiscoverPlugins clears
 * InstalledPlugins and rebuilds it while holding a one-slot semaphore. Jars named
 * {id}-v{version}[__part].jar are grouped by id, and each distinct positive id is looked up once
 * through GetPluginsByIds and GetPluginInfo. Any other jar is listed as an external plugin with a
 * negative id. ProposePluginFilename produces the same naming scheme, so RemovePlugin can locate a
 * file when no path was recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;
using System.Threading;
using ModuleShared;

namespace MinecraftModule
{

    public class PluginManager : IDisposable
    {
        /* A class built to enumerate and manipulate Minecraft server plugins
         * also discovers installed plugins
        */

        public class PluginEntry
        {   // Shared Fields
            /// <summary>
            /// Spiget resource id. Discovery gives external jars negative ids instead, starting at
            /// -1.
            /// </summary>
            public int id { get; set; }

            /// <summary>
            /// Built at read time from the current static SpigetServerURI. For example, id 123
            /// yields the base URI followed by resources/123/download.
            /// </summary>
            [JsonIgnore]
            public string DownloadURL { get { return $"{SpigetServerURI}resources/{id}/download"; } }

            /// <summary>
            /// Full path of the jar on disk, set by discovery. JsonIgnore keeps it out of API
            /// deserialization.
            /// </summary>
            [JsonIgnore]
            public string PluginFilename { get; set; }

            // Unique Fields
            public string name { get; set; }
            public int likes { get; set; }
            public string tag { get; set; }
            public int downloads { get; set; }
            /// <summary>
            /// Version number parsed from the file name. It is separate from the version object
            /// copied from the API.
            /// </summary>
            public int installedVersion { get; set; }
            public PluginFile file { get; set; } = new PluginFile();
            public PluginId author { get; set; } = new PluginId();
            public PluginId category { get; set; } = new PluginId();
            /// <summary>
            /// Defaults to a PluginId whose id is 0, so ProposePluginFilename on an entry never
            /// filled from the API yields "{id}-v0.jar".
            /// </summary>
            public PluginId version { get; set; } = new PluginId();
            public List<PluginId> versions { get; set; } = new List<PluginId>();
            public PluginIcon icon { get; set; } = new PluginIcon();
            public Dictionary<string, string> links { get; set; } = new Dictionary<string, string>();

        }

        public class PluginIcon
        {
            public string url { get; set; }
            public string data { get; set; }
        }


        public class PluginFile
        {
            public string type { get; set; }
            public float size { get; set; }
            public string sizeUnit { get; set; }
            public string url { get; set; }
        }

        public class PluginId
        {
            public int id { get; set; }
        }






        /// <summary>
        /// Read on every call for ServerPath, so a changed server path takes effect on the next
        /// call.
        /// </summary>
        private readonly MCConfig config;
        private readonly ILogger log;
        /// <summary>
        /// Every request and download URL is appended to this value as it is at call time, so it
        /// must end with a slash.
        /// </summary>
        public static string SpigetServerURI = "https://api.spiget.org/v2/";
        /// <summary>
        /// One HttpClient shared by all instances and all lookups.
        /// </summary>
        public static readonly HttpClient client = new HttpClient();
        const string PluginsRoot = "plugins";
        /// <summary>
        /// Initial and maximum count of 1, so only one DiscoverPlugins run fills the list at a
        /// time.
        /// </summary>
        private readonly SemaphoreSlim _installedPluginsSemaphore;

        public PluginManager(MCConfig MCConfig, ILogger log)
        {
            this.config = MCConfig;
            this.log = log;
            InstalledPlugins = [];
            _installedPluginsSemaphore = new SemaphoreSlim(1, 1);
        }

        /// <summary>
        /// Fetches one resource as JSON and deserializes it. Any failure, including an HTTP error
        /// status or unreadable JSON, is logged to the default logger and gives null.
        /// </summary>
        public static async Task<PluginEntry> GetPluginInfo(int id)
        {
            try
            {
                string uri = $"{SpigetServerURI}resources/{id}";
                string result = await client.GetStringAsync(uri);
                return JsonConvert.DeserializeObject<PluginEntry>(result);
            }
            catch (Exception e)
            {
                Utilities.DefaultLogger.WriteException(e);
                return null;
            }
        }

        public List<PluginEntry> InstalledPlugins { get; private set; }

        /// <summary>
        /// Example: id 42, version.id 7 and multiPart "Bukkit/1.x" give "42-v7__Bukkit1x.jar", a
        /// name the discovery pattern parses back to id 42 and version 7. Without filenamePartOnly,
        /// the name is joined under ServerPath/plugins.
        /// </summary>
        public string ProposePluginFilename(PluginEntry plugin, string multiPart = "", bool filenamePartOnly = false)
        {
            // Keeps only letters, digits, spaces and hyphens. A null or empty multiPart adds no
            // suffix at all.
            string multiJarPart = string.IsNullOrEmpty(multiPart) ? "" : "__" + Regex.Replace(multiPart, "[^a-zA-Z0-9 -]", "");
            string basename = $"{plugin.id}-v{plugin.version.id}{multiJarPart}.jar";
            if (filenamePartOnly)
                return basename;
            return Path.Combine(config.Minecraft.ServerPath, PluginsRoot, basename);
        }

        /// <summary>
        /// Same folder that DiscoverPlugins scans.
        /// </summary>
        public string PluginBasePath
        {
            get
            {
                return Path.Combine(config.Minecraft.ServerPath, PluginsRoot);
            }
        }


        /// <summary>
        /// Acts on the first entry with the given id. On an exception the entry stays listed and
        /// false is returned; a file that is already gone does not make File.Delete throw, so the
        /// entry is removed.
        /// </summary>
        public bool RemovePlugin(int id)
        {
            if (this.InstalledPlugins == null)
                return false;
            var plugin = this.InstalledPlugins.Find(p => p.id == id);
            if (plugin == null)
                return false;

            try
            {
                // Only fills the path when none was recorded, for example for an entry added
                // through AddInstalledPlugin.
                plugin.PluginFilename ??= ProposePluginFilename(plugin);
                log.Activity($"Deleting plugin {plugin.name} ({plugin.PluginFilename})");
                File.Delete(plugin.PluginFilename);
                this.InstalledPlugins.Remove(plugin);
                return true;
            }
            catch (Exception ex)
            {
                log.Error($"Unable to delete plugin: '{plugin.name}' - {ex}");
                return false;
            }
        }

        /// <summary>
        /// Appends as given, with no check for an existing entry with the same id.
        /// </summary>
        public void AddInstalledPlugin(PluginEntry p)
        {
            InstalledPlugins.Add(p);
        }

        /// <summary>
        /// Requests run one after another, each awaited before the next. Failed lookups are
        /// dropped, so the result can be shorter than the input.
        /// </summary>
        static async Task<List<PluginEntry>> GetPluginsByIds(IEnumerable<int> PluginIds)
        {
            List<PluginEntry> result = new List<PluginEntry>();

            foreach(int pluginId in PluginIds)
            {
                PluginEntry Plugin = await GetPluginInfo(pluginId);
                if (Plugin != null)
                {
                    result.Add(Plugin);
                }
            }
            return result;
        }

        /// <summary>
        /// Enumerates installed plugin files (Each Mod may contain multiple plugin jar files per platform)
        /// </summary>
        /// <returns></returns>
        public async Task DiscoverPlugins()
        {
            this.log.Debug("Checking for installed plugins and retrieving metadata. (async)");
            // Synchronization object to protect multithreaded access to InstalledPlugins: taken
            // before the list is cleared and released once it is filled, so concurrent runs take
            // turns instead of interleaving their entries.
            await _installedPluginsSemaphore.WaitAsync();

            try
            {
                // Rebuilt from scratch on every run. External jars are added during the scan,
                // managed ones only at the end.
                this.InstalledPlugins.Clear();

                string PluginStorePath = Path.Combine(config.Minecraft.ServerPath, PluginsRoot);

                // When the folder cannot be created, the run ends with an empty list; the finally
                // block still releases the semaphore.
                if (!Directory.Exists(PluginStorePath))
                {
                    try
                    {
                        Directory.CreateDirectory(PluginStorePath);
                    }
                    catch (Exception e)
                    {
                        this.log.Error("The Plugins directory does not exist, and it couldn't be created.");
                        this.log.WriteException(e);
                        return;
                    }
                }

                // First we need to build a list of all the unique plugin ids this will help control API usage
                Dictionary<int, PluginEntry> discoveredPlugins = new();

                //Corrected Scheme: {id}-v{version}.jar
                //Corrected Scheme: {id}-v{version}__{name}.jar

                DirectoryInfo d = new DirectoryInfo(PluginStorePath);

                IEnumerable<FileInfo> Files;
                try
                {
                    // Only the top level of the folder is scanned.
                    Files = d.GetFiles("*.jar");
                }
                catch (Exception e)
                {
                    this.log.Warning($"Unable to query list of installed plugins in {d.FullName}: {e.Message}");
                    return;
                }

                // Counts down from -1, so each external jar gets its own id, and none of these ids
                // are sent to the API.
                int nextExId = -1;
                // Oldest first, so for a repeated id the newest file's path and version are the
                // ones kept.
                foreach (string j in Files.OrderBy(f => f.CreationTime).Select(j => j.FullName))
                {
                    var basename = Path.GetFileNameWithoutExtension(j);
                    // "42-v7__Bukkit1x" gives group 1 "42", group 2 "7" and group 4 "Bukkit1x".
                    // "MyPlugin-v2" matches the pattern, but its id does not parse, so it is
                    // listed as external.
                    var m = Regex.Match(basename, @"^(.+?)[-_]v(.+?)(__(.+?))?$");

                    // Names that do not match the pattern, or whose id or version is not a number,
                    // are listed as external plugins.
                    if (!m.Success || !int.TryParse(m.Groups[1].Value, out var id) || !int.TryParse(m.Groups[2].Value, out var version))
                    {
                        var externalPlugin = new PluginEntry { id = nextExId, PluginFilename = j, name = basename + " (External Plugin)", tag = "Not managed by AMP" };
                        nextExId--;

                        this.InstalledPlugins.Add(externalPlugin);
                        continue;
                    }

                    // we are not guaranteed ordering until DiscoverPlugins() completes 
                    PluginEntry p = null;

                    // A repeated id reuses one entry, so each id appears once, pointing at the
                    // last jar processed.
                    if (discoveredPlugins.TryGetValue(id, out PluginEntry found))
                    {
                        p = found;
                        p.installedVersion = version;
                        p.PluginFilename = j;
                    }
                    else
                    {
                        p = new PluginEntry() { id = id, PluginFilename = j, installedVersion = version, };

                        discoveredPlugins.Add(id, p);
                    }
                }

                // Now we have a a complete list of all plugins discovered
                // we can query all the unique ids.

                var uniqueIds = discoveredPlugins.Where(p => p.Value.id > 0).Select(p => p.Key);

                // With no positive id, for example when only external jars exist, the run ends
                // here without any API request.
                if (!uniqueIds.Any())
                {
                    return;
                }

                // At this point a single DiscoverPlugins() call can only proceed to
                // the next point once all the plugins have been queried,
                // this should help against multiple simultaneous calls ballooning API usage.

                var remotePluginInfo = await GetPluginsByIds(uniqueIds);
                // Keeps only responses whose returned id matches a discovered key.
                var remotePluginsToProcess = remotePluginInfo.Where(p => discoveredPlugins.ContainsKey(p.id));

                // Now we can update our local store with the provided information
                foreach (var remote in remotePluginsToProcess)
                {
                    if (remote != null)
                    {
                        // API metadata is copied onto the local entry, while the id,
                        // PluginFilename and installedVersion taken from the file stay as they
                        // were.
                        discoveredPlugins[remote.id].name = remote.name;
                        discoveredPlugins[remote.id].tag = remote.tag;
                        discoveredPlugins[remote.id].version = remote.version;
                        discoveredPlugins[remote.id].versions = remote.versions;
                        discoveredPlugins[remote.id].icon = remote.icon;
                        discoveredPlugins[remote.id].author = remote.author;
                        discoveredPlugins[remote.id].category = remote.category;
                        discoveredPlugins[remote.id].downloads = remote.downloads;
                        discoveredPlugins[remote.id].likes = remote.likes;
                        discoveredPlugins[remote.id].file = remote.file;
                    }
                }

                // Entries whose lookup failed are still added, with only id, path and
                // installedVersion set.
                this.InstalledPlugins.AddRange(discoveredPlugins.Values);
                log.Debug("Finished plugin discovery.");
            }
            finally
            {
                // In finally, so early returns and exceptions also free the semaphore for the next
                // run.
                _installedPluginsSemaphore.Release();
            }
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        /// <summary>
        /// Only the semaphore is released here; the static HttpClient is left open for other
        /// instances.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                _installedPluginsSemaphore?.Dispose();

            }
        }
    }
}
