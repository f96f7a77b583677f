/*
 * Keeps the version lists offered for each server type, refreshed from public feeds.
 * CheckForMinecraftUpdates starts one Fetch per feed plus FetchModpacks, then waits for all of
 * them. Each Fetch hands the downloaded text to a callback that parses it and replaces one
 * property, so a feed that fails leaves its property as it was, which is null if it never
 * succeeded. The string lists go through Newest, except FTBModPacks, which keeps the feed's order.
 * One static HttpClient serves every instance, and lastCheck limits how often a full refresh runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Xml.Linq;
using ModuleShared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MinecraftModule
{
    /// <summary>
    /// Fetches and caches the version lists the selection sources read, each from its project's
    /// public feed. Lists are kept newest first.
    /// </summary>
    public class UpdateManager
    {
        public class MinecraftVersion
        {
            public string id { get; set; }
            public string type { get; set; }
            public override string ToString() => id;
        }

        public class VersionManifest
        {
            public List<MinecraftVersion> versions { get; set; }
        }

        /// <summary>
        /// Version to the version itself.
        /// </summary>
        public class VersionNumbers
        {
            /// <summary>
            /// Built with ToDictionary, so a version listed twice in a feed throws inside Fetch and
            /// the previous map is kept.
            /// </summary>
            public Dictionary<string, string> number { get; set; }
        }

        public class ModpackEntry
        {
            public string Name { get; set; }
            /// <summary>
            /// Set to true only once the pack's detail fetch has stored its name; entries still
            /// false are fetched again on the next check.
            /// </summary>
            public bool Populated { get; set; }
        }

        /// <summary>
        /// Every feed address, in one place. Paper, Fabric and FTBNew are bases the project or
        /// list name is appended to.
        /// </summary>
        public static readonly Dictionary<string, string> FeedURLs = new()
        {
            ["Vanilla"] = "https://piston-meta.mojang.com/mc/game/version_manifest_v2.json",
            ["Forge"] = "https://files.minecraftforge.net/net/minecraftforge/forge/maven-metadata.json",
            ["NeoForge"] = "https://maven.neoforged.net/api/maven/versions/releases/net/neoforged/neoforge",
            ["Spigot"] = "https://hub.spigotmc.org/versions/",
            ["Sponge"] = "https://dl-api.spongepowered.org/v2/groups/org.spongepowered/artifacts/spongevanilla/versions?limit=50",
            ["Paper"] = "https://api.papermc.io/v2/projects/",
            ["Purpur"] = "https://api.purpurmc.org/v2/purpur",
            ["Fabric"] = "https://meta.fabricmc.net/v2/versions/",
            ["FTB"] = "https://dist.creeper.host/FTB2/static/modpacks.xml",
            ["FTBNew"] = "https://api.feed-the-beast.com/v1/modpacks/public/modpack/",
        };

        /// <summary>
        /// Static, so every UpdateManager shares one client, and each request carries this
        /// User-Agent.
        /// </summary>
        private static readonly HttpClient client = new HttpClient { DefaultRequestHeaders = { { "User-Agent", "MinecraftModule" } } };
        private readonly ILogger log;
        /// <summary>
        /// MinValue makes the first call fetch whatever force says.
        /// </summary>
        private DateTime lastCheck = DateTime.MinValue;

        public Action<string> OutputReceived { get; set; }

        public VersionManifest MinecraftVersionInfo { get; private set; }
        public VersionNumbers ForgeVersionInfo { get; private set; }
        public VersionNumbers NeoForgeVersionInfo { get; private set; }
        public List<string> SpigotVersions { get; private set; }
        public List<string> SpongeVersions { get; private set; }
        public List<string> PaperVersions { get; private set; }
        public List<string> FoliaVersions { get; private set; }
        public List<string> VelocityVersions { get; private set; }
        public List<string> PurpurVersions { get; private set; }
        public List<string> FabricMCVersions { get; private set; }
        public List<string> FabricLoaderVersions { get; private set; }
        public List<string> FabricInstallerVersions { get; private set; }
        public List<string> FTBModPacks { get; private set; }
        /// <summary>
        /// Starts empty and is swapped for a new dictionary each time the pack list is fetched.
        /// </summary>
        public Dictionary<int, ModpackEntry> ModpacksCache { get; private set; } = new();

        public UpdateManager(ILogger log, MCConfig config, IRunningTasksManager tasks, SupportedOS os)
        {
            this.log = log;
        }

        /// <summary>
        /// Numeric-aware: runs of digits compare as numbers, so "1.10" follows "1.9" and "1.20.1"
        /// follows "1.20".
        /// </summary>
        public static int CompareVersionStrings(string a, string b)
        {
            // Splits each string into alternating runs of digits and non-digits, with null
            // counting as empty; "1.10" gives 1, ".", 10.
            var x = Regex.Matches(a ?? "", @"\d+|\D+");
            var y = Regex.Matches(b ?? "", @"\d+|\D+");
            for (int i = 0; i < Math.Min(x.Count, y.Count); i++)
            {
                string p = x[i].Value, q = y[i].Value;
                // Two digit runs compare by length once leading zeros are stripped, so 10 beats 9.
                // Equal lengths, or any pair that is not two numbers, fall to an ordinal
                // comparison. For "1.10" against "1.9", the runs 1 and "." tie, then 10 against 9
                // gives 2 - 1 = 1.
                int c = char.IsDigit(p[0]) && char.IsDigit(q[0]) ? p.TrimStart('0').Length - q.TrimStart('0').Length : 0;
                if (c == 0)
                    c = string.CompareOrdinal(p.TrimStart('0'), q.TrimStart('0'));
                if (c != 0)
                    return Math.Sign(c);
            }
            // When all shared runs tie, the string with more runs sorts later; "007" and "7"
            // compare equal.
            return x.Count.CompareTo(y.Count);
        }

        /// <summary>
        /// Sorts newest first. The sort is stable, so versions that compare equal keep the feed's
        /// order.
        /// </summary>
        private static List<string> Newest(IEnumerable<string> versions) => versions.OrderByDescending(v => v, Comparer<string>.Create(CompareVersionStrings)).ToList();

        /// <summary>
        /// Names the setting fields that hold a server type's chosen version: three for Fabric, one
        /// for each other listed type, and none for any type not listed.
        /// </summary>
        public IEnumerable<string> VersionSettingFields(MCConfig.ServerType type) => type switch
        {
            MCConfig.ServerType.Official => new[] { "SpecificVersion" },
            MCConfig.ServerType.Spigot or MCConfig.ServerType.CraftBukkit => new[] { "SpecificSpigotVersion" },
            MCConfig.ServerType.Paper_Spigot => new[] { "SpecificPaperVersion" },
            MCConfig.ServerType.Purpur => new[] { "SpecificPurpurVersion" },
            MCConfig.ServerType.Folia => new[] { "SpecificFoliaVersion" },
            MCConfig.ServerType.Fabric => new[] { "FabricMCVersion", "FabricLoaderVersion", "FabricInstallerVersion" },
            MCConfig.ServerType.Forge => new[] { "SpecificForgeVersion" },
            MCConfig.ServerType.NeoForge => new[] { "SpecificNeoForgeVersion" },
            MCConfig.ServerType.Sponge => new[] { "SpecificSpongeVersion" },
            MCConfig.ServerType.VelocityProxy => new[] { "SpecificVelocityVersion" },
            MCConfig.ServerType.FeedTheBeast => new[] { "FTBModpack" },
            MCConfig.ServerType.FeedTheBestNew => new[] { "FTBModpackNew" },
            _ => Array.Empty<string>()
        };

        /// <summary>
        /// Fetches every list. A feed that fails is logged and its list stays as it was. Without
        /// force, a check made within the last hour is reused.
        /// </summary>
        public async Task CheckForMinecraftUpdates(bool force = false)
        {
            // Compares local time against the last start; a call within the hour returns at once
            // unless forced.
            if (!force && DateTime.Now - lastCheck < TimeSpan.FromHours(1))
                return;
            // Stamped before fetching, so a second call made while this one runs, or after every
            // feed failed, still waits out the hour.
            lastCheck = DateTime.Now;
            string paper = FeedURLs["Paper"], fabric = FeedURLs["Fabric"];
            // The Paper, Folia, Velocity and Purpur feeds all carry a "versions" array of strings.
            Func<string, List<string>> paperVersions = s => Newest(JObject.Parse(s)["versions"].Values<string>());
            // The Fabric feeds are arrays of objects; only those with stable set to true are kept,
            // by their version field.
            Func<string, List<string>> fabricVersions = s => Newest(JArray.Parse(s).Where(v => (bool)v["stable"]).Select(v => (string)v["version"]));
            // Each Fetch catches its own errors, so one failing feed does not stop the others.
            await Task.WhenAll(
                Fetch(FeedURLs["Vanilla"], s =>
                {
                    var manifest = JsonConvert.DeserializeObject<VersionManifest>(s);
                    manifest.versions.RemoveAll(v => v.type != "release");
                    // Assigned only after filtering, so readers never see the unfiltered manifest.
                    MinecraftVersionInfo = manifest;
                }),
                Fetch(FeedURLs["Forge"], s => ForgeVersionInfo = new VersionNumbers { number = JObject.Parse(s).Properties().SelectMany(p => p.Value.Values<string>()).ToDictionary(v => v) }),
                Fetch(FeedURLs["NeoForge"], s => NeoForgeVersionInfo = new VersionNumbers { number = JObject.Parse(s)["versions"].Values<string>().ToDictionary(v => v) }),
                Fetch(FeedURLs["Spigot"], s => SpigotVersions = Newest(Regex.Matches(s, @"href=""(\d+\.\d+[\w.-]*)\.json""").Select(m => m.Groups[1].Value))),
                Fetch(FeedURLs["Sponge"], s => SpongeVersions = Newest(((JObject)JObject.Parse(s)["artifacts"]).Properties().Select(p => p.Name))),
                Fetch(paper + "paper", s => PaperVersions = paperVersions(s)),
                Fetch(paper + "folia", s => FoliaVersions = paperVersions(s)),
                Fetch(paper + "velocity", s => VelocityVersions = paperVersions(s)),
                Fetch(FeedURLs["Purpur"], s => PurpurVersions = paperVersions(s)),
                Fetch(fabric + "game", s => FabricMCVersions = fabricVersions(s)),
                Fetch(fabric + "loader", s => FabricLoaderVersions = fabricVersions(s)),
                Fetch(fabric + "installer", s => FabricInstallerVersions = fabricVersions(s)),
                Fetch(FeedURLs["FTB"], s => FTBModPacks = XDocument.Parse(s).Root.Elements("modpack").Select(m => (string)m.Attribute("name")).ToList()),
                FetchModpacks());
        }

        /// <summary>
        /// Lists the pack ids, then fetches the details of each pack not yet populated, a few at
        /// a time.
        /// </summary>
        private async Task FetchModpacks()
        {
            string feed = FeedURLs["FTBNew"];
            Dictionary<int, ModpackEntry> cache = null;
            // Distinct keeps ToDictionary from throwing on a repeated id. Populated entries are
            // carried over from the old cache and the rest start empty; ids the feed no longer
            // lists drop out.
            await Fetch(feed + "all", s => cache = JObject.Parse(s)["packs"].Values<int>().Distinct().ToDictionary(id => id, id => ModpacksCache.TryGetValue(id, out var e) && e.Populated ? e : new ModpackEntry()));
            // The pack list failed, so the old cache stays and no details are fetched.
            if (cache == null)
                return;
            // At most eight detail requests run at once, so 20 unpopulated packs go in batches of
            // 8, 8 and 4. A pack whose request fails stays unpopulated and is retried on the next
            // check.
            foreach (var chunk in cache.Where(c => !c.Value.Populated).Chunk(8))
                await Task.WhenAll(chunk.Select(c => Fetch(feed + c.Key, s => (c.Value.Name, c.Value.Populated) = ((string)JObject.Parse(s)["name"], true))));
            // Published only after every batch, so readers see the old cache until then.
            ModpacksCache = cache;
        }

        private async Task Fetch(string url, Action<string> store)
        {
            try
            {
                // store runs inside the try, so a parse error in a callback is logged like a
                // download failure and its property is not assigned.
                store(await client.GetStringAsync(url));
            }
            catch (Exception ex)
            {
                log.Warning($"Unable to fetch the version list from {url}: {ex.Message}");
            }
        }
    }
}
