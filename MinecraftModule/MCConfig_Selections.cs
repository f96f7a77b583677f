/*
 * Supplies the option lists for configuration dropdowns and fills empty settings with the first
 * entry of each list. Most sources read cached data from the update manager of the app, cast from
 * IApplicationWrapper; when the app is not a MinecraftApp or the cache is null, they return an
 * empty list or dictionary instead of null. The vanilla, Forge and NeoForge lists are sorted in
 * descending order with CompareVersionStrings, so their first entry is the one that comparer ranks
 * highest. The jar and world sources scan the configured server folder instead.
 * ApplySelectionDefaults ties these together by calling each source with this instance as the
 * context.
 */
using ModuleShared;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using static MinecraftModule.UpdateManager;

namespace MinecraftModule
{
    public partial class MCConfig
    {
        /// <summary>
        /// Lists only top-level .jar files, skipping any whose name contains "installer" in any
        /// case, behind a fixed "[Autoselect]" entry; a folder holding server.jar and
        /// forge-installer.jar yields "[Autoselect]" then "server.jar".
        /// </summary>
        public static List<string> JarSelectionSource(object context, IApplicationWrapper app)
        {
            // The context must be an MCConfig; any other object makes this cast throw.
            var settings = (MCConfig)context;
            var result = new List<string>() { "[Autoselect]" };
            // When the server folder does not exist, the placeholder is the only entry returned.
            if (Directory.Exists(settings.Minecraft.ServerPath))
                result.AddRange(new DirectoryInfo(settings.Minecraft.ServerPath).EnumerateFiles("*.jar").Where(f => !f.Name.Contains("installer", StringComparison.OrdinalIgnoreCase)).Select(f => f.Name));
            return result;
        }
        /// <summary>
        /// Keeps only populated modpack entries and maps each key's string form to its name, using
        /// "" when the name is null.
        /// </summary>
        public static IDictionary<string, string> NewFTBModpackSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.ModpacksCache?.Where(c => c.Value.Populated).ToDictionary(kvp => kvp.Key.ToString(), kvp => kvp.Value.Name ?? "") ?? new Dictionary<string, string>();
        public static List<string> FTBModpackSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.FTBModPacks?.Select(m => m.ToString()).ToList() ?? new List<string>();
        /// <summary>
        /// Sorting uses CompareVersionStrings from the statically imported UpdateManager rather
        /// than plain string order, and the list shows each entry's ToString rather than the id it
        /// was sorted by.
        /// </summary>
        public static List<string> MCVanillaVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.MinecraftVersionInfo?.versions?.OrderByDescending(v => v.id, Comparer<string>.Create(CompareVersionStrings)).Select(v => v.ToString()).ToList() ?? new List<string>();
        /// <summary>
        /// Sorts by the dictionary key but emits each value's ToString, so the displayed text need
        /// not equal the sort key; NeoForge below follows the same pattern.
        /// </summary>
        public static List<string> ForgeVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.ForgeVersionInfo?.number?.OrderByDescending(kvp => kvp.Key, Comparer<string>.Create(CompareVersionStrings)).Select(kvp => kvp.Value.ToString()).ToList() ?? new List<string>();
        public static List<string> NeoForgeVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.NeoForgeVersionInfo?.number?.OrderByDescending(kvp => kvp.Key, Comparer<string>.Create(CompareVersionStrings)).Select(kvp => kvp.Value.ToString()).ToList() ?? new List<string>();
        /// <summary>
        /// These lists are returned in the order held by the update manager, with no sorting here.
        /// </summary>
        public static List<string> SpigotVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.SpigotVersions ?? new List<string>();
        public static List<string> SpongeVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.SpongeVersions ?? new List<string>();
        public static List<string> PaperVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.PaperVersions ?? new List<string>();
        public static List<string> FoliaVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.FoliaVersions ?? new List<string>();
        public static List<string> VelocityVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.VelocityVersions ?? new List<string>();
        public static List<string> PurpurVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.PurpurVersions ?? new List<string>();

        /// <summary>
        /// The three Fabric lists are independent, so a chosen game, loader and installer version
        /// are not checked against each other.
        /// </summary>
        public static List<string> FabricMCVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.FabricMCVersions ?? new List<string>();
        public static List<string> FabricLoaderVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.FabricLoaderVersions ?? new List<string>();
        public static List<string> FabricInstallerVersionSelectionSource(object context, IApplicationWrapper app) => (app as MinecraftApp)?.Module.Updates.FabricInstallerVersions ?? new List<string>();

        /// <summary>
        /// Offers each direct subfolder of the server folder that holds a file named exactly
        /// "level.dat" as a world.
        /// </summary>
        public static List<string> WorldSelectionSource(object context, IApplicationWrapper app)
        {
            var settings = (MCConfig)context;
            var result = new List<string>();
            if (Directory.Exists(settings.Minecraft.ServerPath))
            {
                // Errors while reading folders are logged instead of thrown, so the caller still
                // gets a list.
                try
                {
                    result.AddRange(new DirectoryInfo(settings.Minecraft.ServerPath).EnumerateDirectories().Where(d => d.EnumerateFiles().Any(f => f.Name == "level.dat")).Select(d => d.Name));
                }
                catch (Exception e)
                {
                    Utilities.DefaultLogger.Error("Unable to update selection source for Minecraft world list.");
                    Utilities.DefaultLogger.WriteException(e);
                }
            }
            return result;
        }

        public static IEnumerable<string> WorldTypesSelectionSource(object context, IApplicationWrapper app)
        {
            return Enum.GetNames(typeof(WorldTypes));
        }

        /// <summary>
        /// Each enum name is lowercased invariantly, so these entries differ in case from the
        /// member names, unlike the world types list above.
        /// </summary>
        public static IEnumerable<string> GameModeSelectionSource(object context, IApplicationWrapper app) => Enum.GetNames(typeof(GameModes)).Select(n => n.ToLowerInvariant());

        /// <summary>
        /// Fills only settings that are null or empty, so values already chosen are kept. If the
        /// update caches are not yet loaded, the sources return empty collections and the settings
        /// become "".
        /// </summary>
        public void ApplySelectionDefaults(IApplicationWrapper app)
        {
            if (string.IsNullOrEmpty(Java.JavaVersion))
                Java.JavaVersion = (app as MinecraftApp)?.GetJavaVersions()?.FirstOrDefault().Key ?? "";
            if (string.IsNullOrEmpty(Minecraft.FTBModpack))
                Minecraft.FTBModpack = FTBModpackSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.FTBModpackNew))
                Minecraft.FTBModpackNew = NewFTBModpackSelectionSource(this, app)?.FirstOrDefault().Key ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificVersion))
                Minecraft.SpecificVersion = MCVanillaVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificSpigotVersion))
                Minecraft.SpecificSpigotVersion = SpigotVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificForgeVersion))
                Minecraft.SpecificForgeVersion = ForgeVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificNeoForgeVersion))
                Minecraft.SpecificNeoForgeVersion = NeoForgeVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificSpongeVersion))
                Minecraft.SpecificSpongeVersion = SpongeVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificPaperVersion))
                Minecraft.SpecificPaperVersion = PaperVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificFoliaVersion))
                Minecraft.SpecificFoliaVersion = FoliaVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificVelocityVersion))
                Minecraft.SpecificVelocityVersion = VelocityVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.SpecificPurpurVersion))
                Minecraft.SpecificPurpurVersion = PurpurVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.FabricMCVersion))
                Minecraft.FabricMCVersion = FabricMCVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.FabricLoaderVersion))
                Minecraft.FabricLoaderVersion = FabricLoaderVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            if (string.IsNullOrEmpty(Minecraft.FabricInstallerVersion))
                Minecraft.FabricInstallerVersion = FabricInstallerVersionSelectionSource(this, app)?.FirstOrDefault() ?? "";
            // The jar list always starts with "[Autoselect]", so an empty ServerJAR becomes that
            // placeholder even when jar files exist.
            if (string.IsNullOrEmpty(Minecraft.ServerJAR))
                Minecraft.ServerJAR = JarSelectionSource(this, app)?.FirstOrDefault() ?? "";
        }
    }
}
